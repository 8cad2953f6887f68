/*
 * Starts a skirmish, puts a new empty transport of the human player at its home colony, and opens
 * the loading panel for that position. It checks that the ship list lies inside the panel and the
 * Marines spinner inside the list, then sets the spinner to one and clicks OK. One Marine should
 * then have moved from the colony into the transport's cargo.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Armada2526.Campaign;
using Armada2526.CampaignUI;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.SharedUI;
using Xunit;

namespace Armada2526.Tests
{
	/// <summary>
	/// The Load transports panel (key L) laid out by data/XML/UI: an empty transport at the Skirmish home colony, whose
	/// Marines are offered as cargo in the panel's list.
	/// </summary>
	public class LoadTransportsPanelTests : IDisposable
	{
		public void Dispose()
		{
			// xUnit makes a new instance for each test and disposes it afterwards, so the skirmish
			// ends even when an assertion fails.
			CampaignScreen.EndCampaign();
		}

		[Fact]
		public void TheMarinesSpinnerLiesInsideTheListAndOkLoadsTheChosenMarines()
		{
			Colony colony = ProductionQueueViewerTests.StartSkirmishAndGetHomeColony();
			Player human = Game.players[0];
			Ship transport = new Ship(ShipType.Types.Find(t => t.Name == "Transport"), human, colony.Pos);
			Fleet.AssignToFleet(transport);
			GroundUnitType marines = GroundUnitType.Types.Find(t => t.Name == "Marines");
			int marinesAtColony = colony.GroundUnits.GetCount(marines);
			// With no Marines at the colony, the later check that one less remains would prove
			// nothing.
			Assert.True(marinesAtColony > 0);

			using (ShipLoadingPanel panel = new ShipLoadingPanel())
			{
				panel.LoadShips(human, colony.Pos);
				// The panel is never shown, so layout is forced here to give the list and its
				// spinners their laid-out bounds.
				panel.PerformLayout();
				ShipSelectionPanel list = panel.Controls.OfType<ShipSelectionPanel>().Single();
				list.PerformLayout();
				Assert.True(panel.ClientRectangle.Contains(list.Bounds));

				// Entries with no cargo list are skipped, and Single fails if the Marines are
				// offered zero times or more than once.
				ShipSelectionList.CargoOption option = list.ShipList.SelectMany(l => l.shipEntries)
					.Where(e => e.cargoList != null).SelectMany(e => e.cargoList)
					.Single(o => o.cargoItem.GroundUnit == marines);
				Assert.Same(list, option.spinner.Parent);
				Assert.True(list.ClientRectangle.Contains(option.spinner.Bounds));

				option.spinner.Value = 1;
				Control ok = panel.Controls.Cast<Control>().Single(c => "OkButton".Equals(c.Tag));
				// OnClick is protected, so it is invoked through reflection to raise Click the way
				// a real click would.
				typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(ok, new object[] { EventArgs.Empty });
			}

			Assert.Equal(marines, transport.Cargo.GroundUnit);
			Assert.Equal(marinesAtColony - 1, colony.GroundUnits.GetCount(marines));
		}
	}
}

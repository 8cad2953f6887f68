/*
 * Tests that the colony panel's production queue viewer and the campaign tab work on a started
 * Skirmish campaign. Each test builds its campaign through shared static game state, and Dispose
 * ends that campaign after every test so the next starts clean. One test fills a ship queue and
 * checks the viewer's hit-testing and tooltip, another clicks the tab's queues button, and the
 * last strips the human of colonies before asking for the next colony.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Armada2526.Campaign;
using Armada2526.CampaignUI;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Xunit;

namespace Armada2526.Tests
{
	/// <summary>
	/// A campaign started from the shipped Skirmish scenario the way the scenario screen starts one; the human player's
	/// home colony queues ships in a production facility and the colony panel's queue viewer shows that queue.
	/// </summary>
	public class ProductionQueueViewerTests : IDisposable
	{
		public void Dispose()
		{
			CampaignScreen.EndCampaign();
		}

		/// <summary>
		/// Internal so other tests can reuse it; campaign data must be loaded before the scenario
		/// can create the game.
		/// </summary>
		internal static Colony StartSkirmishAndGetHomeColony()
		{
			TestGame.EnsureStarted();
			Assert.True(DataManager.OnLoadCampaign());
			Scenario scenario = new Scenario(Armada.GetLastModablePath("Scenarios\\Campaigns\\Skirmish.xml"));
			Assert.True(scenario.CreateGame(null, Game.Difficulty.Normal, "Test"));
			return Colony.ColoniesOf(Game.players[0]).First();
		}

		[Fact]
		public void TheViewerListsTheColonyQueueInOrderOneIconApart()
		{
			Colony colony = StartSkirmishAndGetHomeColony();
			// Find returns null when no queue of the home colony builds ships, which the next
			// assert catches.
			ProductionQueue queue = colony.ProductionQueueList.Find(q => q.CanProduce(ProductionItem.ProductionCategory.Ship));
			Assert.NotNull(queue);
			ShipType[] ships = ShipType.Types.Where(t => queue.CanProduce(t)).ToArray();
			Assert.NotEmpty(ships);
			// Two entries even if only one ship type fits, since first and last are then the same
			// type.
			queue.Add(ships[0]);
			queue.Add(ships[ships.Length - 1]);

			ProductionQueueViewer viewer = new ProductionQueueViewer(queue);

			// Icons are 64x56, left to right in queue order with a one-pixel gap.
			Assert.Same(queue.GetItem(0), viewer.ItemAtPoint(new Point(0, 0)));
			Assert.Same(queue.GetItem(0), viewer.ItemAtPoint(new Point(63, 55)));
			// Item 0 spans x 0 to 63, so 64 is the gap; item 1 spans 65 to 128, leaving 130 past
			// the queue's end.
			Assert.Null(viewer.ItemAtPoint(new Point(64, 10)));
			Assert.Same(queue.GetItem(1), viewer.ItemAtPoint(new Point(65, 10)));
			Assert.Null(viewer.ItemAtPoint(new Point(130, 10)));
			Assert.Null(viewer.ItemAtPoint(new Point(10, 56)));

			string tip = ProductionQueueViewer.GetBaseTT(queue.GetItem(1), colony);
			Assert.StartsWith("<B>" + ships[ships.Length - 1].Name + "</B>", tip);
			Assert.Contains("<B>" + queue.GetItem(1).TimeLeft + "</B>", tip);
		}

		[Fact]
		public void TheCampaignTabOfAnOwnColonyHasAQueuesPageShowingTheProductionPanel()
		{
			CampaignScreen.StartSkirmish();
			Colony home = Game.UIPlayer.Capital;
			CampaignTab tab = Game.MainGamePanel.campaignTab;
			tab.OpenForSquare(home.Pos, CampaignTab.Page.Colony);

			// Single fails if the queues button is missing or appears twice under either tag.
			Control queues = tab.Controls.Cast<Control>().Single(c => "QueuesTabLast".Equals(c.Tag) || "QueuesTab".Equals(c.Tag));
			// OnClick is protected, so reflection raises Click as a mouse click would.
			typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(queues, new object[] { EventArgs.Empty });

			Assert.IsType<ProductionPanel>(tab.CurrentPage);
		}

		[Fact]
		public void NextColonyWhenThePlayerHoldsNoColonyLeavesTheTabOnTheColonyShown()
		{
			TestCampaign.Start();
			CampaignScreen.NewCampaignScreen();
			Player human = Game.players[0];
			Player ai = Game.players[1];
			Assert.Null(CampaignScreen.RunPaintingListUnderDialog(delegate
			{
				Game.BeginGame();
				CampaignScreen.PumpUntil(() => Game.UIPlayer == human);
			}));
			// Handing the capital over leaves the human with no colony for NextColony to find.
			human.Capital.ControllingPlayer = ai;
			Assert.Empty(Colony.ColoniesOf(human));
			CampaignTab tab = Game.MainGamePanel.campaignTab;
			tab.OpenForSquare(ai.Capital.Pos, CampaignTab.Page.Colony);

			// run apart, so a search that never ends fails the test instead of hanging it
			Thread next = new Thread(() => Game.MainGamePanel.NextColony(true)) { IsBackground = true };
			next.Start();
			Assert.True(next.Join(10000));
			Assert.Equal(ai.Capital.Pos, tab.Pos);
		}
	}
}

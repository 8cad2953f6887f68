using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Armada2526.CoreTypes;
using Cydato;
using Cydato.Forms;
using Xunit;

namespace Armada2526.Tests
{
	public class ShipViewerTests
	{
		/// <summary>
		/// The ship viewer's special abilities list names each ability of a ship, defence or ground unit by looking
		/// its capability name up in the string tables the game loads at start (CapabilityViewer.Paint).
		/// </summary>
		[Fact]
		public void EveryAbilityOfAMilitaryItemHasAName()
		{
			TestGame.EnsureStarted();
			IEnumerable<MilitaryProductionItem> items = ShipType.Types.Cast<MilitaryProductionItem>()
				.Concat(DefenceType.Types).Concat(GroundUnitType.Types);

			foreach (MilitaryProductionItem item in items)
			{
				foreach (Capability ca in item.Capabilities)
				{
					Assert.False(string.IsNullOrEmpty(StringDB.GetGlobal(ca.Ability.Name)), item.ID + ": " + ca.Ability.Name);
				}
			}
		}

		/// <summary>
		/// A damaged facility's icon is drawn grey with a red tint (FacilityViewer.DrawIcon).
		/// </summary>
		[Fact]
		public void ADamagedFacilitysIconIsTintedRed()
		{
			using (Bitmap icon = new Bitmap(4, 4), drawn = new Bitmap(4, 4))
			{
				using (Graphics g = Graphics.FromImage(icon))
					g.Clear(Color.White);
				using (Graphics g = Graphics.FromImage(drawn))
					UIHelper.DrawImageRedscale(g, icon, Point.Empty);
				Color c = drawn.GetPixel(2, 2);
				Assert.True(c.R > c.G && c.G == c.B && c.B > 0, c.ToString());
			}
		}
	}
}

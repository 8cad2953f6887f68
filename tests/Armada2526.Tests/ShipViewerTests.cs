using System.Collections.Generic;
using System.Linq;
using Armada2526.CoreTypes;
using Cydato;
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
	}
}

/*
 * Checks that the game started on the shipped data reaches the main menu, and that its loaded
 * ship, defence, facility, ground unit and technology data passes validation.
 */
using Armada2526.CoreTypes;
using Xunit;

namespace Armada2526.Tests
{
	public class StartupTests
	{
		[Fact]
		public void GameStartsOnTheShippedDataAndReachesTheMainMenu()
		{
			TestGame.EnsureStarted();

			Assert.True(TestGame.ReachedMainMenu);
		}

		[Fact]
		public void ShippedGameDataLoadsAndEachTypeValidates()
		{
			TestGame.EnsureStarted();

			ShipType.Validate();
			DefenceType.Validate();
			FacilityType.Validate();
			GroundUnitType.Validate();
			TechnologyItem.Validate();
			Assert.True(ShipType.Types.Count >= 3);
			// Each ship type must be the very instance FindByID returns for its own ID, so no two
			// types can share an ID.
			Assert.All(ShipType.Types, st => Assert.Same(st, ShipType.FindByID(st.ID)));
			Assert.True(Race.Races.Count >= 2);
			Assert.True(Faction.Factions.Count >= 2);
			Assert.NotEmpty(TechnologyItem.Items);
		}
	}
}

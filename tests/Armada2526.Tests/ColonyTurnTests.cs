using System;
using System.Linq;
using Armada2526.Campaign;
using Armada2526.CampaignAI;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Xunit;

namespace Armada2526.Tests
{
	/// <summary>
	/// A new two-player campaign, started through Game.CreateGame as the main menu starts one: a
	/// human (player 0) and a computer player (player 1), each on a normal home world best for its
	/// race with the colony its faction starts with, and a spare barren star; then the round begins.
	/// </summary>
	static class TestCampaign
	{
		public static Star Spare { get; private set; }

		public static void Start()
		{
			TestGame.EnsureStarted();

			NewGame ng = new NewGame();
			ng.sMap = new StarMap(20, 20);
			for (int i = 0; i < 2; i++)
			{
				NewGame.NewPlayer np = new NewGame.NewPlayer();
				np.aiPlayer = i > 0;
				np.startMoney = 1000;
				np.faction = Faction.Factions[i];
				np.homeStar = ng.sMap.CreateStarAt(3 + 12 * i, 3 + 12 * i);
				np.homeStar.planetType = Star.PlanetType.GetBestTypeForHabitat(np.faction.Race.Habitat);
				np.homeStar.Quality = Star.QualityType.Normal;
				ng.players.Add(np);
			}
			Spare = ng.sMap.CreateStarAt(5, 3);
			Spare.planetType = Star.PlanetType.items.Find(x => x.ID == "Barren");
			Spare.Quality = Star.QualityType.Normal;
			ng.sMap.FeatureGenerationComplete();

			Assert.True(Game.CreateGame(ng));
			// what the start of each round does before the players move
			AIPlayer.OnBeginRound();
		}
	}

	public class ColonyTurnTests
	{
		[Fact]
		public void GrowColoniesGrowsByHabitabilityHeadroomAndTaxButNotAColonyAtItsMaximum()
		{
			TestCampaign.Start();
			Player human = Game.players[0];
			Race race = human.Race;
			Colony home = human.Capital;
			home.TaxRate = Colony.TaxRates.High;
			Colony full = new Colony(human, TestCampaign.Spare.Pos, true);
			full.AddPopulation(race, full.MaximumPopulation + 5);
			int before = home.GetExactPopulation(race.Index);

			Colony.GrowColonies();

			// habitability in percent, times the squared share of room left, halved by high taxes
			float room = (home.MaximumPopulation - before / 100) / (float)home.MaximumPopulation;
			float rate = home.GetHabitability(race) / 100f * (room * room) * 0.5f;
			Assert.True(rate > 0);
			Assert.Equal(before + (int)(before * rate), home.GetExactPopulation(race.Index));
			Assert.Equal((full.MaximumPopulation + 5) * 100, full.GetExactPopulation(race.Index));
		}

		[Fact]
		public void DoProductionDeliversAQueuedFacilityOnceItsTimeIsSpent()
		{
			TestCampaign.Start();
			Player human = Game.players[0];
			Colony home = human.Capital;
			FacilityType mine = FacilityType.FindByID("Mine");
			ProductionQueue queue = home.ProductionQueueList.Find(q => q.CanProduce(mine));
			int money = human.Money;

			// paid for when it reaches the head of the queue
			queue.Add(mine);
			Assert.Equal(money - 40, human.Money);

			int turns = (int)Math.Ceiling(home.ConstructionTime(mine));
			for (int t = 1; t < turns; t++)
			{
				Colony.DoProduction();
			}
			Assert.Equal(1, queue.Count);
			Assert.DoesNotContain(home.Facilities, f => f.FacilityType == mine);

			Colony.DoProduction();
			Assert.Equal(0, queue.Count);
			Assert.Contains(home.Facilities, f => f.FacilityType == mine);
			Assert.Contains(human.Messages(), m => m is PMConstruction);
		}

		[Fact]
		public void DoProductionHoldsAnItemUntilItCanBePaidFor()
		{
			TestCampaign.Start();
			Player human = Game.players[0];
			Colony home = human.Capital;
			FacilityType mine = FacilityType.FindByID("Mine");
			ProductionQueue queue = home.ProductionQueueList.Find(q => q.CanProduce(mine));
			human.SpendMoney(ExpenseSummary.Category.FacilityProduction, human.Money);

			queue.Add(mine);
			for (int t = 0; t < 5; t++)
			{
				Colony.DoProduction();
			}
			Assert.Equal(0, human.Money);
			Assert.False(queue.GetItem(0).PaidFor);
			Assert.Equal(0f, queue.GetItem(0).TimeSpent);

			human.AddMoney(IncomeSummary.Source.Unknown, 100);
			Colony.DoProduction();
			Assert.Equal(60, human.Money);
			Assert.True(queue.GetItem(0).PaidFor);
			Assert.Equal(1f, queue.GetItem(0).TimeSpent);
		}

		[Fact]
		public void AQueueWithoutAFacilityTakesItemsAtTheirListedTimeAndCostFreeOfCharge()
		{
			TestCampaign.Start();
			FacilityType mine = FacilityType.FindByID("Mine");
			ProductionQueue queue = new ProductionQueue("Planned");

			queue.Add(mine);
			queue.Add(0, mine);

			Assert.Equal(2, queue.Count);
			Assert.Equal(mine.ConstructionTime, queue.GetItem(1).ProductionTime);
			Assert.Equal(mine.ConstructionCost, queue.GetItem(1).Cost);
			Assert.True(queue.GetItem(0).PaidFor);
		}

		[Fact]
		public void DefenceAndGroundRequestsAreSatisfiedOnlyOnceNoValueIsStillNeeded()
		{
			TestCampaign.Start();
			RequestBuildDefence wanted = new RequestBuildDefence(Game.players[1].Capital, 1, 100);
			RequestBuildDefence done = new RequestBuildDefence(Game.players[1].Capital, 1, 0);

			wanted.ReInitialize(true);
			done.ReInitialize(true);

			Assert.False(wanted.IsSatisfied());
			Assert.True(done.IsSatisfied());

			RequestBuildGroundUnits troopsWanted = new RequestBuildGroundUnits(Game.players[1].Capital.Pos, 1, 100);
			RequestBuildGroundUnits troopsDone = new RequestBuildGroundUnits(Game.players[1].Capital.Pos, 1, 0);
			troopsWanted.ReInitialize(true);
			troopsDone.ReInitialize(true);
			Assert.False(troopsWanted.IsSatisfied());
			Assert.True(troopsDone.IsSatisfied());
		}

		/// <summary>
		/// A request for one unit's value that bids on two items: once one is allocated to it, its bid on the other
		/// asks and bids for nothing more, so the production round neither allocates that one as well nor gives it
		/// to this request.
		/// </summary>
		[Fact]
		public void AnAllocationLeavesADefenceOrGroundRequestsOtherBidsAskingOnlyForWhatIsStillNeeded()
		{
			TestCampaign.Start();
			Colony home = Game.players[1].Capital;
			ColonyProductionRecord record = new ColonyProductionRecord(home);
			GroundUnitType troop = GroundUnitType.Types.First(home.CanProduce);
			DefenceType defence = DefenceType.Types.First(home.CanProduce);
			IProductionRequest[] requests = {
				new RequestBuildGroundUnits(home.Pos, 1, PolicyManager.GetValueOfGroundUnit(troop)),
				new RequestBuildDefence(home, 1, PolicyManager.GetValueOfDefence(defence)) };
			ProductionItem[] items = { troop, defence };

			for (int i = 0; i < 2; i++)
			{
				requests[i].ReInitialize(true);
				AIProductionItem first = new AIProductionItem(items[i], record), second = new AIProductionItem(items[i], record);
				requests[i].IsInterested(first);
				ProductionInterest otherBid = requests[i].IsInterested(second);
				Assert.Equal(1, otherBid.Number);

				requests[i].InformAllocated(first, true);
				Assert.Equal(0, otherBid.Number);
				Assert.Equal(0, otherBid.Value);
			}
		}

		[Fact]
		public void GenerateIncomeForAllPaysTaxesByPopulationRateAndOrderAndMineIncome()
		{
			TestCampaign.Start();
			Player human = Game.players[0];
			Colony home = human.Capital;
			Assert.Equal(8, home.TotalPopulation);
			home.AddFacility(FacilityType.FindByID("Mine"), null);
			home.TaxRate = Colony.TaxRates.High;

			// 8 people pay 10 each, half as much again at high taxes, and the mine gives 100
			int money = human.Money;
			Colony.GenerateIncomeForAll();
			Assert.Equal(money + 120 + 100, human.Money);

			// unrest takes a quarter of both
			home.PopulationState = Colony.PopulationStatus.Unrest;
			money = human.Money;
			Colony.GenerateIncomeForAll();
			Assert.Equal(money + 90 + 75, human.Money);

			// a riot pays nothing
			home.PopulationState = Colony.PopulationStatus.Riot;
			money = human.Money;
			Colony.GenerateIncomeForAll();
			Assert.Equal(money, human.Money);
		}

		[Fact]
		public void NanoDefenceCountersTheBioNanoInfection()
		{
			TestCampaign.Start();
			Player human = Game.players[0];
			Colony home = human.Capital;
			InfectionType sin = InfectionType.GetInfectionType(InfectionType.EffectType.BioNano, 0);
			human.Capabilities.Add(new Capability(CapabilityType.NanoDefence, 1));
			Assert.Equal(1, sin.GetCounterLevel(human, out CapabilityType counter));
			Assert.Same(CapabilityType.NanoDefence, counter);

			// half the colony infected spreads by 0.4 * (0.5 - 0.25), 10 points, and level 1 defence
			// takes 0.5 of the half, 25 points
			home.Infect(sin, 50, Game.players[1]);
			home.UpdateInfections();
			Assert.Equal(35f, home.Infections.Single(i => i.Type == sin).Amount, 3);
		}

		[Fact]
		public void ChargeUpkeepForAllChargesFacilitiesDefencesAndGroundUnitsByThePlanetsModifier()
		{
			TestCampaign.Start();
			Player human = Game.players[0];
			Colony outpost = new Colony(human, TestCampaign.Spare.Pos, true);
			outpost.AddPopulation(human.Race, 1);

			int money = human.Money;
			Colony.ChargeUpkeepForAll();
			int homeUpkeep = money - human.Money;
			Assert.True(homeUpkeep > 0);

			// each costs 1 a turn, one and a half on a barren world, rounded to 2
			outpost.AddFacility(FacilityType.FindByID("Research Lab"), null);
			outpost.Defences.Add(DefenceType.FindByID("Missile Base"), 2);
			outpost.GroundUnits.Add(GroundUnitType.FindByID("Marines"), 3);
			money = human.Money;
			Colony.ChargeUpkeepForAll();
			Assert.Equal(homeUpkeep + 2 + 2 * 2 + 3 * 2, money - human.Money);
		}
	}
}

/*
 * Decides the AI player's strategic mode and active strategy each turn, and turns them into
 * production requests and colony tax changes. DoTurn reads the previous mode in DetectMode so
 * thresholds have hysteresis, then keeps, specialises or replaces the current strategies, logs
 * them and adjusts taxes. GetProductionRequests fills the per-level "producible item" arrays, adds
 * minimum-force, production-capacity and fleet-HQ requests, then logs those arrays together with
 * the producer arrays. The two array families are shared state, so the debug output must run after
 * both FindUsefulLevels and the capacity step that counts producers.
 */
using System;
using System.Collections.Generic;

using Cydato;

using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.Campaign;
using Armada2526.DebugAndTest;

namespace Armada2526.CampaignAI
{
	[Serializable]
	class GlobalDirector
	{
		#region Local Types
		/// <summary>
		/// Modes returned by DetectMode; Num is never returned there and only marks the count of
		/// real modes.
		/// </summary>
		public enum StrategyMode
		{
			Normal,
			Opening,
			Survival,
			AllOutWar,
			PreparingForWar,

			Num
		}
		#endregion

		#region Constants
		/// <summary>
		/// Size of every per-level array, so valid levels are 0 to 3; a ProductionLevel or
		/// capability level of 4 or more would index past the end in AddToLevelIfProducable or
		/// CountProducers.
		/// </summary>
		const int numLevels = 4;
		#endregion

		#region Fields
		AIPlayer aiPlayer;
		Player player;

		/// <summary>
		/// Number of producible item types at each production level per category, rebuilt with
		/// fresh zeroed arrays on every GetProductionRequests call.
		/// </summary>
		int[] defenceLevels;
		int[] groundUnitLevels;
		int[] shipLevels;
		int[] facilityLevels;

		/// <summary>
		/// Number of the player's facilities able to produce at each level; a facility with
		/// capability level n counts toward every level from 0 to n.
		/// </summary>
		int[] defenceProducers;
		int[] groundUnitProducers;
		int[] shipProducers;
		int[] facilityProducers;

		/// <summary>
		/// Budget targets computed by CreateMinimumForceRequirements; on turn 1 that method returns
		/// early, so these keep their previous values (zero at start).
		/// </summary>
		public float shipsToBuild;
		public float groundToBuild;

		/// <summary>
		/// Strategies already used, never cleared, which lowers their score in SelectNewStrategy;
		/// only the first entry of currentStrategies becomes Strategy.
		/// </summary>
		List<AIStrategy> previousStrategies = new List<AIStrategy>();
		List<AIStrategy> currentStrategies;

		/// <summary>
		/// True when any of the player's victory point conditions is Booty.
		/// </summary>
		bool getVPsFromRaiding;

		/// <summary>
		/// First facility type with a FleetHQ level of at least 1 whose static requirements the
		/// player meets; null disables fleet HQ requests.
		/// </summary>
		FacilityType SupremeFleetHQBuilding;
		#endregion

		#region Constructors
		/// <summary>
		/// Starts in Opening with the Default strategy but an empty currentStrategies list, so the
		/// first DoTurn always runs SelectNewStrategy.
		/// </summary>
		public GlobalDirector(AIPlayer ai)
		{
			aiPlayer = ai;
			player = ai.Player;
			currentStrategies = new List<AIStrategy>();
			Strategy = AIStrategy.Default;
			StrategicMode = StrategyMode.Opening;
			getVPsFromRaiding = ai.Player.VictoryPointList.Exists(x => x.Condition == VictoryPoints.Area.Booty);

			// Looked up once here, so a type whose requirements become met later is never picked
			// up.
			SupremeFleetHQBuilding = FacilityType.Types.Find(x => 
				          x.Level(CapabilityType.FleetHQ) >= 1 
				       && x.StaticRequirements.Met(player));
		}
		#endregion

		#region Properties
		public AIStrategy Strategy { get; private set; }
		public bool ConsiderHappiness { get; private set;}
		/// <summary>
		/// Publicly settable, but DoTurn overwrites it each turn; its old value still matters
		/// because DetectMode uses it for hysteresis.
		/// </summary>
		public StrategyMode StrategicMode { get; set;}
		#endregion

		#region Methods
		public void DoTurn()
		{
			StrategyMode oldMode = StrategicMode;
			// The right side is evaluated before assignment, so DetectMode still sees last turn's
			// mode.
			StrategicMode = DetectMode();

			DoSettingsForMode();
			if (currentStrategies.Count == 0)
			{
				SelectNewStrategy();
				MakeCurrentStrategy();
			}
			else if (StrategicMode != oldMode)
			{
				// On a mode change each strategy is kept if it lists the new mode, else swapped
				// for a child strategy specialised for that mode, else for its non-Default base
				// type, else dropped.
				List<AIStrategy> newList = new List<AIStrategy>();

				// try to preserve the current strategies
				foreach (var st in currentStrategies)
				{
					if (st.Modes.Contains(StrategicMode))
					{
						newList.Add(st);
					}
					else
					{
						AIStrategy newStrategy = null;

						// try to see if there is another strategy that is this one specialised for the new mode
						if (st != AIStrategy.Default)
						{
							// Find returns the first matching child in list order, so list order
							// decides between several specialisations.
							newStrategy = AIStrategy.Strategies.Find(x => x.BaseType == st && x.Modes.Contains(StrategicMode));
						}

						if (newStrategy != null)
						{
							newList.Add(newStrategy);
						}
						// try to see if there is a base type that is this specialised for the new mode
						else if (st.BaseType != null && st.BaseType.Modes.Contains(StrategicMode) && st.BaseType != AIStrategy.Default)
						{
							newList.Add(st.BaseType);
						}
					}
				}

				currentStrategies = newList;

				// if we are left with no strategies, then select one
				if (currentStrategies.Count == 0)
				{
					SelectNewStrategy();
				}

				// MakeCurrentStrategy reads index 0; both branches above leave at least one entry.
				MakeCurrentStrategy();
			}

			// output debug info
			string modeString = "Mode = " + StrategicMode.ToString() + "\r\n";
			foreach (var st in currentStrategies)
			{
				modeString += st.Name + "\r\n";
			}
			Monitor.AppendAIInfo("Global Director", modeString);

			modeString = "";
			foreach (var st in previousStrategies)
			{
				modeString += st.Name + "\r\n";
			}
			Monitor.AppendAIInfo("Global Director\\Previous Strategies", modeString);

			// Tax management runs every turn whatever the mode or strategy.
			ManageTax();
		}

		public List<IProductionRequest> GetProductionRequests()
		{
			List<IProductionRequest> ls = new List<IProductionRequest>();

			// Must run first: the debug output reads the level arrays, and the capacity step reads
			// shipLevels, groundUnitLevels and facilityLevels.
			FindUsefulLevels();
			CreateMinimumForceRequirements(ls);
			CreateProductionCapacityRequests(ls);
			CreateGlobaFacilityRequests(ls);

			// Also reads the producer arrays, which CreateProductionCapacityRequests fills through
			// CountProducers.
			OutputProductionDebugInfo();
			return ls;
		}

		public bool ShouldRaid()
		{
			return Strategy.RaidActions;
		}
		#endregion

		#region Private Methods
		void FindUsefulLevels()
		{
			//count all levels of produceables we have
			defenceLevels = new int[numLevels];
			foreach (DefenceType typ in DefenceType.Types)
			{
				AddToLevelIfProducable(typ, defenceLevels);
			}

			shipLevels = new int[numLevels];
			foreach (ShipType typ in ShipType.Types)
			{
				AddToLevelIfProducable(typ, shipLevels);
			}

			groundUnitLevels = new int[numLevels];
			foreach (GroundUnitType typ in GroundUnitType.Types)
			{
				AddToLevelIfProducable(typ, groundUnitLevels);
			}

			facilityLevels = new int[numLevels];
			foreach (FacilityType typ in FacilityType.Types)
			{
				AddToLevelIfProducable(typ, facilityLevels);
			}
		}

		/// <summary>
		/// An item counts only if both its static and its production requirements are met for this
		/// player; it is added at its ProductionLevel index.
		/// </summary>
		bool AddToLevelIfProducable(ProductionItem pi, int[] levelCount)
		{
			if (!pi.StaticRequirements.Met(player))
			{
				return false;
			}

			if (!pi.ProductionRequirements.Met(player))
			{
				return false;
			}

			levelCount[pi.ProductionLevel]++;

			return true;
		}

		void CreateProductionCapacityRequests(List<IProductionRequest> ls)
		{
			CountProducers(Colony.ColoniesOf(player), out defenceProducers, out groundUnitProducers, out shipProducers, out facilityProducers);
			int totalPop = Colony.CountTotalPopAny(player);

			for (int level = 0; level < numLevels; level++)
			{
				int wantedNum;

				// Target producers per level from total population, e.g. 150 gives 1+1=2, 500
				// gives 3+300/150=5, 1100 gives 3+900/150=9, 2100 gives 9+(int)(31.6/10)=12; the
				// branches meet at 200 (3) and 1100 (9).
				if (totalPop <= 200)
				{
					wantedNum = 1 + totalPop / 100;
				}
				else if (totalPop <= 1100)
				{
					wantedNum = 3 + (totalPop - 200) / 150;
				}
				else 
				{
					wantedNum = 9 + (int)(Math.Sqrt(totalPop - 1100) / 10.0);
				}
				// Keeps the target at least one producer per level.
				Utils.ClampMin(ref wantedNum, 1);

				// build facilities for this level if needed
				int numFacilitiesRequested = 0;
				int numGroundUnitsRequested = 0;

				// Ship producers are requested only for levels where some ship type is currently
				// buildable.
				if (shipLevels[level] > 0)
				{
					if (shipProducers[level] < wantedNum)
					{
						numFacilitiesRequested = wantedNum - shipProducers[level];
						// E.g. level 0 with no producers and a target of 3: 3000+3000-0=6000,
						// doubled below to 12000 because there is no level-0 shipyard at all;
						// level 2 with one producer: 3000+2000-1000=4000.
						float prio = 3000 + numFacilitiesRequested * 1000 - level * 500;

						if (level == 0 && shipProducers[level] == 0)
						{
							prio *= 2f;
						}
						ls.Add(new RequestBuildFacilityWithCapability(CapabilityType.ProduceShips, level, numFacilitiesRequested, prio, false));
					}
				}

				if (groundUnitLevels[level] > 0)
				{
					if (groundUnitProducers[level] < wantedNum)
					{
						numGroundUnitsRequested = wantedNum - groundUnitProducers[level];
						// Ground factories rank lower than shipyards: level 1 with two missing
						// gives 2000+2000-250=3750.
						float prio = 2000 + numGroundUnitsRequested * 1000 - level * 250;
						ls.Add(new RequestBuildFacilityWithCapability(CapabilityType.ProduceGroundUnits, level, numGroundUnitsRequested, prio, false));
					}
				}


				// Facility builders wanted are half the missing shipyards rounded up, at least
				// one: 3 missing gives 2, 0 missing gives (0+1)/2=0, raised to 1; ground requests
				// do not change this.
				int wantedNumFacilities = (numFacilitiesRequested + 1) / 2;
				if (wantedNumFacilities < 1)
				{
					wantedNumFacilities = 1;
				}

				if (facilityLevels[level] > 0)
				{
					if (facilityProducers[level] < wantedNumFacilities)
					{
						int numFacilitiesRequested2 = wantedNumFacilities - facilityProducers[level];
						float prio = 3000 + numFacilitiesRequested2 * 1000 - level * 500;
						ls.Add(new RequestBuildFacilityWithCapability(CapabilityType.ProduceFacilities, level, numFacilitiesRequested2, prio, false));
					}
				}
			}
		}

		void CreateGlobaFacilityRequests(List<IProductionRequest> ls)
		{
			CreateSupremeFleetHQRequests(ls);
		}

		/// <summary>
		/// Requests a fleet HQ when fleets away from HQ colonies cost enough upkeep that the saving
		/// over Lookahead turns exceeds the HQ's construction cost.
		/// </summary>
		void CreateSupremeFleetHQRequests(List<IProductionRequest> ls)
		{
			if (SupremeFleetHQBuilding == null)
			{
				return;
			}

			// see if we already have a HQ building planned
			bool fleetHQRequested = false;

			foreach (var col in Colony.ColoniesOf(player))
			{
				// A FleetHQ level above -1 is treated as any HQ, and above 0 as the higher HQ; the
				// higher one anywhere ends the method.
				if (col.Facilities.Exists(x => x.FacilityType.Level(CapabilityType.FleetHQ) > -1))
				{
					if (col.Facilities.Exists(x => x.FacilityType.Level(CapabilityType.FleetHQ) > 0))
					{
						// we have this already built, dont need another
						return;
					}

					// we have an HQ facility planned, but with a normal HQ building
					fleetHQRequested = true;
				}
			}

			// count how many ships we have deployed in fleets somewhere
			int totalUpkeepOfFleets = 0;

			// Fleets parked at a colony with a FleetHQ-capable facility are skipped; only upkeep
			// of fleets elsewhere is summed.
			foreach (Fleet fleet in Fleet.FleetsOf(player))
			{
				Colony col = Colony.GetColonyAt(fleet.Pos);

				if (col != null)
				{
					if (col.Facilities.Exists(x => x.FacilityType.Has(CapabilityType.FleetHQ)))
					{
						continue;
					}
				}

				foreach (Ship ship in fleet)
				{
					totalUpkeepOfFleets += ship.Type.BaseUpkeep;
				}
			}

			if (totalUpkeepOfFleets == 0)
			{
				return;
			}

			// Desire is about one tenth of that upkeep; e.g. upkeep 500 gives desire near 50, and
			// with an HQ base upkeep of 20 the difference is 30.
			float desire = (float)totalUpkeepOfFleets * 0.100000024f;

			float upkeepDiff = desire - SupremeFleetHQBuilding.BaseUpkeep;

			if (upkeepDiff <= 0)
			{
				return;
			}

			// The per-turn difference is scaled by the strategy's Lookahead; e.g. 30 times 10 is
			// 300, which must exceed ConstructionCost and then serves as the request priority.
			upkeepDiff *= Strategy.Lookahead;

			if (upkeepDiff <= SupremeFleetHQBuilding.ConstructionCost)
			{
				return;
			}

			// A colony already has a level-0 HQ, so level 1 is asked for; otherwise level 0.
			if (fleetHQRequested)
			{
				// bump our priority for the HQ facility if we already have one of those planned
				ls.Add(new RequestBuildFacilityWithCapability(CapabilityType.FleetHQ, 1, 1, upkeepDiff, false));
			}
			else
			{
				ls.Add(new RequestBuildFacilityWithCapability(CapabilityType.FleetHQ, 0, 1, upkeepDiff, false));
			}
		}

		/// <summary>
		/// The out parameters shadow the fields of the same name; the caller passes the fields, so
		/// this replaces them with new arrays.
		/// </summary>
		void CountProducers(IEnumerable<Colony> cols, out int[] defenceProducers, out int[] groundUnitProducers, out int[] shipProducers, out int[] facilityProducers)
		{
			defenceProducers = new int[numLevels];
			groundUnitProducers = new int[numLevels];
			shipProducers = new int[numLevels];
			facilityProducers = new int[numLevels];

			//count how many facilities can produce each level of each type of item
			foreach (var col in cols)
			{
				foreach (var fac in col.Facilities)
				{
					FacilityType ft = fac.FacilityType;

					int level;
					level = ft.Capabilities.CapabilityLevel(CapabilityType.ProduceDefences);
					// A capability level of 2 increments indices 0, 1 and 2; a level of -1 skips
					// the loop.
					for (int i = 0; i <= level; ++i)
					{
						defenceProducers[i]++;
					}

					level = ft.Capabilities.CapabilityLevel(CapabilityType.ProduceGroundUnits);
					for (int i = 0; i <= level; ++i)
					{
						groundUnitProducers[i]++;
					}

					level = ft.Capabilities.CapabilityLevel(CapabilityType.ProduceShips);
					for (int i = 0; i <= level; ++i)
					{
						shipProducers[i]++;
					}

					level = ft.Capabilities.CapabilityLevel(CapabilityType.ProduceFacilities);
					for (int i = 0; i <= level; ++i)
					{
						facilityProducers[i]++;
					}
				}
			}
		}

		void CreateMinimumForceRequirements(List<IProductionRequest> ls)
		{
			// Turn 1 returns before the targets or requests are touched.
			if (Game.CurrentTurn == 1) // dont make any new fleets on first turn
			{
				return;
			}

			// see how much we can afford to build
			int budget = player.IncomeLastTurn.Total
					   - player.ExpensesLastTurn.GetTotal(ExpenseSummary.Category.DefenceUpkeep)
					   - player.ExpensesLastTurn.GetTotal(ExpenseSummary.Category.DefenceProduction)
					   - player.ExpensesLastTurn.GetTotal(ExpenseSummary.Category.FacilitiesUpkeep);
			// ignore ships upkeep and ground units upkeep and existing buildings production as these are that which we are managing

			// get the decision on what our military strength should be
			float shipProp, groundProp;
			// Shares of the budget for warship and ground-unit upkeep, highest in Survival and
			// AllOutWar and lowest in Opening, which asks for no ground units.
			if (StrategicMode == StrategyMode.Survival || StrategicMode == StrategyMode.AllOutWar)
			{
				shipProp = 0.70f;
				groundProp = 0.06f;
			}
			else if (StrategicMode == StrategyMode.PreparingForWar)
			{
				shipProp = 0.6f;
				groundProp = 0.06f;
			}
			else if (StrategicMode == StrategyMode.Opening)
			{
				shipProp = 0.2f;
				groundProp = 0f;
			}
			else
			{
				shipProp = 0.4f;
				groundProp = 0.03f;
			}

			// Largest shortfall against planned war targets, padded 10%: a target of 1000 becomes
			// 1100, and our 800 leaves 300.
			int minMilForceStrength = 0;
			int ourStrength = IntellManager.GetMilitaryStrength(player);
			foreach (Player warTarget in aiPlayer.Relations.PrepareToAttack)
			{
				int strength = IntellManager.GetMilitaryStrength(warTarget);
				strength += strength/10; // add 10% to the size of the target to give our troops a chance to not be out classed
				int shortfall = strength - ourStrength;
				if (minMilForceStrength < shortfall)
				{
					minMilForceStrength = shortfall;
				}
			}

			// An enemy in both lists is handled twice, which cannot change the result since only
			// the maximum is kept.
			List<Player> enemies = new List<Player>(Game.Diplomacy.GetActiveEnemyList(player));
			enemies.AddRange(aiPlayer.Relations.AttackThisTurn);

			foreach (Player enemy in enemies)
			{
				Relationship.DiplomaticStance stance = aiPlayer.Relations.GetStance(enemy);

				if (stance == Relationship.DiplomaticStance.SeekTerms || stance == Relationship.DiplomaticStance.OfferEqualPeace)
				{
					continue; // no need to build military for defence against this enemy
				}

				// The attack plans are not filtered by enemy, so any existing plan skips every
				// enemy here.
				AttackManager AM = aiPlayer.MilitaryManager.AttackManager;

				List<Plan> plans = AM.GetAttackPlans();

				if (plans.Count > 0)
				{
					continue; // no need to build military for defence, we are attacking already
				}

				int neededMilStrengthRough = 0;
				foreach (AttackManager.AttackTarget target in AM.AttackTargets)
				{
					Colony col = Colony.GetColonyAt(target.Pos);

					if (col == null) continue;
					if (col.ControllingPlayer != enemy) continue;

					// Each target of this enemy needs half its ground plus air requirement; the
					// largest, truncated to int, becomes this enemy's floor.
					float neededMilStrengthOneStep = (target.GroundAttackNeeded + target.AirToAirNeeded) * 0.5f;
					if (neededMilStrengthOneStep > neededMilStrengthRough)
					{
						neededMilStrengthRough = (int)neededMilStrengthOneStep; 
					}
				}

				if (minMilForceStrength < neededMilStrengthRough)
				{
					minMilForceStrength = neededMilStrengthRough;
				}
			}

			int upkeepOfShips = aiPlayer.ResourceManager.WarshipUpkeep;
			// E.g. budget 2000 in Normal mode gives 800, minus 500 current warship upkeep leaves
			// 300, then raised to minMilForceStrength if that is higher.
			shipsToBuild = budget * shipProp - upkeepOfShips;

			if (shipsToBuild < minMilForceStrength)
			{
				shipsToBuild = minMilForceStrength;
			}

			int upkeepOfGround = player.ExpensesLastTurn.GetTotal(ExpenseSummary.Category.GroundUnitUpkeep);
			groundToBuild = budget * groundProp - upkeepOfGround;

			if (shipsToBuild > 0)
			{
				ProportionSet ps = Strategy.ShipProportions;
				// Priority grows 30 per unit above a 10000 base, so 300 to build gives 19000.
				float prio = shipsToBuild * 30f + 10000f;

				var req = new RequestBuildShipsFromSet(player, ps, prio, shipsToBuild, false);
				req.AccountForExistingShipMix();
				ls.Add(req);
			}

			if (groundToBuild > 0)
			{
				// Ground units are biased toward position (0,0) with both distance limits at 1000.
				SPos home = new SPos(0, 0); // production bias
				var req = new RequestBuildGroundUnits(home, groundToBuild, groundToBuild);
				req.MaxDistance = 1000;
				req.WithinDistance = 1000;
				ls.Add(req);
			}

			string outputString = "Budget = " + budget + "\r\n";
					outputString += "Ship Proportion : " + shipProp + "\r\n";
					outputString += "Ground Proportion : " + groundProp + "\r\n";
					outputString += "Ships   Current : " + upkeepOfShips + " --> Needed : " + shipsToBuild + "\r\n";
					outputString += "Ground  Current : " + upkeepOfGround + " --> Needed : " + groundToBuild + "\r\n";
			Monitor.AppendAIInfo("Global Director\\Minimun Military", outputString);
		}

		/// <summary>
		/// Throws if called before both FindUsefulLevels and CountProducers have filled their
		/// arrays.
		/// </summary>
		void OutputProductionDebugInfo()
		{
			string str = "Defences    ";
			for (int i = 0; i < numLevels; ++i)
			{
				str += defenceLevels[i].ToString() + " ";
			}
			str += "\r\nGround Units ";
			for (int i = 0; i < numLevels; ++i)
			{
				str += groundUnitLevels[i].ToString() + " ";
			}
			str += "\r\nShips       ";
			for (int i = 0; i < numLevels; ++i)
			{
				str += shipLevels[i].ToString() + " ";
			}
			str += "\r\nFacilities  ";
			for (int i = 0; i < numLevels; ++i)
			{
				str += facilityLevels[i].ToString() + " ";
			}
			Monitor.AppendAIInfo("Global Director\\ProducableItems", str);

			str = "Defences    ";
			for (int i = 0; i < numLevels; ++i)
			{
				str += defenceProducers[i].ToString() + " ";
			}
			str += "\r\nGround Units ";
			for (int i = 0; i < numLevels; ++i)
			{
				str += groundUnitProducers[i].ToString() + " ";
			}
			str += "\r\nShips       ";
			for (int i = 0; i < numLevels; ++i)
			{
				str += shipProducers[i].ToString() + " ";
			}
			str += "\r\nFacilities  ";
			for (int i = 0; i < numLevels; ++i)
			{
				str += facilityProducers[i].ToString() + " ";
			}

			Monitor.AppendAIInfo("Global Director\\Producers", str);
		}

		void ManageTax()
		{
			// Below -1000 money taxes may rise; above 20000 they fall.
			bool needMoney = player.Money < -1000;
			bool haveTooMuchMoney = player.Money > 20000;

			foreach (Colony col in Colony.ColoniesOf(player))
			{
				// Human colonies without auto-manage are left to the player.
				if (player.Human && !col.AutoManage.Enabled)
				{
					continue; // planetary director should handle this
				}

				if (!aiPlayer.OrderOnThisMachine())
				{
					continue;
				}

				// Population states ordered after Unpopular always get Low tax, before any money
				// check.
				if (col.PopulationState > Colony.PopulationStatus.Unpopular)
				{
					col.TaxRate = Colony.TaxRates.Low;
					// Sets the rate locally and also queues an order for the change.
					Order.AddChangeTaxRateOrder(col, Colony.TaxRates.Low);
				}
				else if (needMoney)
				{
					// Only Calm colonies are raised to High when money is short.
					if (col.PopulationState == Colony.PopulationStatus.Calm)
					{
						col.TaxRate = Colony.TaxRates.High;
						Order.AddChangeTaxRateOrder(col, Colony.TaxRates.High);
					}
				}
				else if (haveTooMuchMoney)
				{
					col.TaxRate = Colony.TaxRates.Low;
					Order.AddChangeTaxRateOrder(col, Colony.TaxRates.Low);
				}
				else if (col.PopulationState <= Colony.PopulationStatus.Unpopular)
				{
					col.TaxRate = Colony.TaxRates.Medium;
					Order.AddChangeTaxRateOrder(col, Colony.TaxRates.Medium);
				}
			}
		}
		#endregion

		#region Strategy Selection
		StrategyMode DetectMode()
		{
			bool enemies = Game.Diplomacy.NumEnemies(player) > 0;

			if (enemies)
			{
				RelationshipManager.WarStrength war = new RelationshipManager.WarStrength(player);

				// The +1 keeps the ratios finite when our strength is zero.
				float EconomyRatio = (float)war.enemyTotalAgainstUsEc / (float)(war.ourStrengthEc + 1);
				float MilitaryRatio = (float)war.enemyTotalAgainstUsMil / (float)(war.ourStrengthMil + 1);

				// the thresholds are set as functions of current mode so that when we are near a threshold
				// it is easier to stay where we are than to change

				if (StrategicMode == StrategyMode.Survival)
				{
					// Staying in Survival needs both ratios above 1.5, entering it above 2; e.g.
					// 1800 against 999 gives 1.8, which keeps Survival but does not enter it.
					if (EconomyRatio > 1.5f && MilitaryRatio > 1.5f)
					{
						return StrategyMode.Survival;
					}
				}
				else
				{
					if (EconomyRatio > 2f && MilitaryRatio > 2f)
					{
						return StrategyMode.Survival;
					}
				}

				if (StrategicMode == StrategyMode.AllOutWar)
				{
					// Staying in AllOutWar needs only one ratio above 0.8, entering it needs both.
					if (EconomyRatio > 0.8f || MilitaryRatio > 0.8f)
					{
						return StrategyMode.AllOutWar;
					}
				}
				else
				{
					if (EconomyRatio > 0.8f && MilitaryRatio > 0.8f)
					{
						return StrategyMode.AllOutWar;
					}
				}

				if (StrategicMode == StrategyMode.PreparingForWar)
				{
					// Staying in PreparingForWar needs both above 0.4, entering it both above 0.5.
					if (EconomyRatio > 0.4f && MilitaryRatio > 0.4f)
					{
						return StrategyMode.PreparingForWar;
					}
				}
				else
				{
					if (EconomyRatio > 0.5f && MilitaryRatio > 0.5f)
					{
						return StrategyMode.PreparingForWar;
					}
				}
			}

			// Reached with no enemies or with weak ones; before turn 25 that means Opening.
			if (Game.CurrentTurn < 25)
			{
				return StrategyMode.Opening;
			}

			if (aiPlayer.Relations.PrepareToAttack.Count > 0 || aiPlayer.Relations.AttackThisTurn.Count > 0)
			{
				return StrategyMode.PreparingForWar;
			}

			return StrategyMode.Normal;
		}

		/// <summary>
		/// Archives the current strategies, then scores each suitable one from 1, doubled if named
		/// on the player's wish list and doubled again if never used, so scores are 1, 2 or 4.
		/// </summary>
		void SelectNewStrategy()
		{
			foreach (var st in currentStrategies)
			{
				if (!previousStrategies.Contains(st))
				{
					previousStrategies.Add(st);
				}
			}

			// lookup any strategies that are suitable for this mode
			List<AIStrategy> suitableStrategies = new List<AIStrategy>();
			foreach (var st in AIStrategy.Strategies)
			{
				if (st.SuitableFor(StrategicMode, true))
				{
					suitableStrategies.Add(st);
				}
			}

			// select one with these criteria:
			//		if it is on the AI wish list then select it
			//		if it has not been used recently then select it
			//		if it is suitable for the current mode then select it
			float bestMatch = 0;
			List<AIStrategy> bestMatches = new List<AIStrategy>();
			foreach (var st in suitableStrategies)
			{
				float match = 1;
				if (player.AIStrategies.Contains(st.Name))
				{
					match *= 2;
				}

				if (!previousStrategies.Contains(st))
				{
					match *= 2;
				}

				if (match > bestMatch)
				{
					bestMatch = match;
					bestMatches.Clear();
					bestMatches.Add(st);
				}
				else if (match == bestMatch)
				{
					bestMatches.Add(st);
				}
			}

			AIStrategy strategy;
			if (bestMatches.Count == 1)
			{
				strategy = bestMatches[0];
			}
			else if (bestMatches.Count == 0)
			{
				// With no suitable strategy the first strategy in the global list is used.
				strategy = AIStrategy.Strategies[0];
			}
			else
			{
				// Ties at the best score are broken at random.
				int randIndex = AIPlayer.NextAIRandom(bestMatches.Count);
				strategy = bestMatches[randIndex];
			}

			currentStrategies.Clear();
			currentStrategies.Add(strategy);
		}

		void MakeCurrentStrategy()
		{
			// Only the first current strategy drives Strategy.
			Strategy = currentStrategies[0];
		}

		void DoSettingsForMode()
		{
			// Happiness is ignored in Opening, Survival and AllOutWar, and considered in every
			// other mode.
			switch (StrategicMode)
			{
				case StrategyMode.Opening:
				case StrategyMode.Survival:
				case StrategyMode.AllOutWar:
					ConsiderHappiness = false;
					break;
				default:
					ConsiderHappiness = true;
					break;
			}
		}
		#endregion
	}
}

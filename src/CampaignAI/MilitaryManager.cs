/*
 * Runs the AI's per-turn military analysis and turns it into proposed actions and production
 * requests. DoTurn rebinds fleet planners to the player's current fleets. It then scans other
 * players' fleets to build a per-colony chain of threats ordered by arrival turn, and collapses
 * each chain into escalating ActionableThreats. For these it proposes defender-gathering actions,
 * plans ground-unit transport, and computes ship and static-defence needs. PostAllocation reads
 * how much strength was assigned to those proposals and stores each location's shortfall, which
 * the next DoTurn turns into ship requests. GetProductionRequests returns the defence builds,
 * per-location ship requests and assault-ship requests. threatList is transient: it is rebuilt and
 * cleared inside each DoTurn and recreated after deserialization.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using Cydato;

using Armada2526.Campaign;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.DebugAndTest;
using Armada2526.Battle;
using DifficultyLevels = Armada2526.CoreGame.Game.Difficulty;

#endregion

namespace Armada2526.CampaignAI
{
	/// <summary>
	/// Decides what production is needed for defence and what fleets should be assigned to placed.
	/// </summary>
	/// <remarks>
	/// Defence
	/// ------------------------------------
	/// Defence needed at a particular location is given by:
	/// 1. threat of enemy ships that will arrive before any newly built ships can arrive
	/// 2. union of the threats
	/// 3. minus value of the defence already present
	/// </remarks>
	[Serializable]
	internal class MilitaryManager
	{

		#region Constructors

		/// <summary>
		/// Stores the owning AI and its player, and creates the attack manager and empty per-turn
		/// lists; the remaining collections come from field initializers.
		/// </summary>
		public MilitaryManager(AIPlayer ap)
		{
			aiPlayer = ap;
			player = ap.Player;
			AttackManager = new AttackManager(ap);
			LocationThreatList = new List<LocationThreats>();
			assultShipProductionRequests = new List<IProductionRequest>();
		}

		#endregion // Constructors

		#region Static Fields

		/// <summary>
		/// Arrivals later than this many turns never become threats; the same constant sets the
		/// range of PriorityModifierForTime.
		/// </summary>
		private const int considerThreatesWithinTurns = 8;

		#endregion // Static Fields

		#region Properties

		public AttackManager AttackManager
		{
			get;
			private set;
		}

		public List<LocationThreats> LocationThreatList
		{
			get;
			private set;
		}

		#endregion // Properties

		#region Methods

		/// <summary>
		/// The order of steps matters: planners must be bound to fleets before threats are built,
		/// and MonitorThreats and FindProductionNeeded still read threatList, so it is cleared only
		/// at the very end.
		/// </summary>
		public void DoTurn()
		{
			AIPlayer.ReportProgress(StringDB.LOC[863]);
			AttackManager.UpdateAttackTargetList();
			List<AttackManager.AttackTarget> chancesWeight = new List<AttackManager.AttackTarget>(AttackManager.AttackTargets);

			// Every planner is unbound first, so a planner whose fleet has vanished or left the
			// map stays null and is dropped at the RemoveAll below.
			foreach (FleetPlanner fp in fleetPlanners)
			{
				fp.Fleet = null;
			}
			foreach (Fleet f in Fleet.FleetsOf(player))
			{
				if (!f.OnFleetMap)
					continue;

				// Planners are matched to fleets through the fleet's AiTag, so a planner follows
				// its fleet from turn to turn.
				FleetPlanner fm = fleetPlanners.Find(delegate(FleetPlanner x) { return x.AiTag == f.AiTag; });
				if (fm != null)
				{
					fm.Fleet = f;
				}
				else if (f.IsWaitingForOrders() && (f.NumShips >= 3)) // don't create a fleet manager for very small fleets
				{
					// A planner is created only for a fleet that is waiting for orders and has at
					// least 3 ships; any other unmatched fleet gets none.
					fm = new FleetPlanner(f);
					this.fleetPlanners.Add(fm);
				}
			}
			fleetPlanners.RemoveAll(delegate(FleetPlanner x) { return x.Fleet == null; });		// remove managers without fleets

			FindSpecificThreats();
			// Turns the raw per-position chains into one LocationThreats entry per threatened
			// colony; ProposeActionsForThreats and PostAllocation work from this list.
			LocationThreatList = ConsolidateThreats(threatList);
			AttackManager.DoTurn();

			ProposeActionsForThreats();

			MonitorThreats();

			MoveGroundUnits();

			FindProductionNeeded();
			threatList.Clear();
		}

		/// <summary>
		/// Runs after proposed actions have received strength. It advances the transport plans and
		/// drops finished ones, then records each threatened location's remaining shortfall for
		/// FindDefensiveShipsNeeded in the next DoTurn.
		/// </summary>
		public void PostAllocation()
		{
			AttackManager.PostAllocation();

			foreach (Plan p in transportPlans)
			{
				p.PostAllocation();
				p.Monitor("MilitaryManager\\Transport Plans");
			}

			transportPlans.RemoveAll(delegate(Plan x) { return x.Finished; });

			// request production of what is needed to combat the threats

			foreach (ProductionLocation pl in productionLocations)
			{
				// Every location is reset to zero first, so a location that is no longer
				// threatened asks for nothing and has its requests cleared on the next turn.
				pl.DefendersNeededThisTurn = 0;
			}

			foreach (LocationThreats lt in LocationThreatList)
			{
				float Needed = 0;
				foreach(ActionableThreat at in lt.Threats)
				{
					// Only the first threat of each turn group carries an Action, so each proposed
					// shortfall is counted once. Example: StrengthNeeded 300 with StrengthAssigned
					// 120 adds 180.
					if ((at.Action != null) && (at.Action.StrengthAssigned < at.Action.StrengthNeeded))
					{
						// only count the ships brought in if a ProposedAction has been resolved (biting on this threat)
						float defendersNeeded = at.Action.StrengthNeeded - at.Action.StrengthAssigned;
						Needed += defendersNeeded;
					}
				}

				// launch new requests       
				ProductionLocation pl = GetOrCreateProductionLocation(lt.Pos);

				pl.DefendersNeededThisTurn = Needed;
			}
		}

		/// <summary>
		/// Builds a new list each call from the stored colony-defence requests, every location's
		/// ship requests and the assault-ship requests.
		/// </summary>
		public List<IProductionRequest> GetProductionRequests()
		{
			List<IProductionRequest> ret = new List<IProductionRequest>();

			// add requests for construction of defence at colonies
			foreach (RequestBuildDefence req in defenceBuildRequests)
			{
				ret.Add(req);
			}

			// requests for defense ships by location
			foreach (ProductionLocation pl in productionLocations)
			{
				ret.AddRange(pl.ProductionRequests);
			}

			ret.AddRange(GetAssaultShipProductionRequests());

			return ret;
		}


		// ASSAULT SHIP PRODUCTION REQUESTS
		private List<IProductionRequest> assultShipProductionRequests;

		/// <summary>
		/// The target is one assault ship for every two transportable ground units, minus the ships
		/// already owned. Pending requests reduce the gap further, and new one-ship requests fill
		/// the rest. Example: 10 units and 3 ships leave a gap of 2; with no pending requests this
		/// gives up to two new requests at priority 8000.
		/// </summary>
		private IEnumerable<IProductionRequest> GetAssaultShipProductionRequests()
		{
			int unusedTransports = aiPlayer.ResourceManager.NumTransportableGroundUnits / 2
				- aiPlayer.ResourceManager.NumAssaultShips;

			if (unusedTransports <= 0)
			{
				// With no gap, every pending assault-ship request is withdrawn.
				assultShipProductionRequests.Clear();
				return assultShipProductionRequests;
			}

			// Drops requests whose StillRequired has fallen to zero or below; entries of other
			// request types are kept.
			assultShipProductionRequests.RemoveAll(delegate(IProductionRequest x)
				{
					return (x is RequestBuildAssaultShips) && !((x as RequestBuildAssaultShips).StillRequired > 0);
				});

			foreach (IProductionRequest req in assultShipProductionRequests)
			{
				if (req is RequestBuildAssaultShips)
				{
					unusedTransports -= (req as RequestBuildAssaultShips).StillRequired;
				}
			}

			if (unusedTransports <= 0)
			{
				return assultShipProductionRequests;
			}

			// The priority is set once from the remaining gap and shared by every request created
			// this call.
			float priority = unusedTransports * 4000;

			foreach (Colony c in Colony.ColoniesOf(player))
			{
				foreach (GroundUnitType gut in c.GroundUnits)
				{
					if (gut.Transportable)
					{
						// At most one request of one ship is made per colony, and only at colonies
						// that hold a transportable ground unit.
						RequestBuildAssaultShips request = new RequestBuildAssaultShips(c.Pos, 1, priority);
						assultShipProductionRequests.Add(request);
						unusedTransports--;
						break;
					}
				}
				// The gap is positive here and drops by exactly one per request, so it reaches
				// zero and stops the loop.
				if (unusedTransports == 0)
					break;
			}

			return assultShipProductionRequests;
		}


		/// <summary>
		/// Liberation is returned whenever it is offered. Every other offered option is scored, and
		/// the highest score above zero wins; the comparison is strict, so on a tie the option
		/// tested earlier stays. If nothing scores above zero the result is None.
		/// </summary>
		internal Armada2526.Campaign.AttackerColonyOptions.Action DecideColonyAction(Battle.Battle b, AttackerColonyOptions ato)
		{
			if (ato.canLiberate)
				return AttackerColonyOptions.Action.Liberate;

			float max = 0f;
			AttackerColonyOptions.Action act = AttackerColonyOptions.Action.None;
			Colony c = b.Colony;
			if (ato.canSubjugate)
			{
				// Medium tax is assumed only with XenoControl level 1 or higher and population
				// below three quarters of the maximum. Example: maximum 12, population 8 is below
				// 9, so Medium applies.
				Colony.TaxRates taxRates = Colony.TaxRates.Low;
				if ((player.Capabilities.CapabilityLevel(CapabilityType.XenoControl) >= 1) && (c.TotalPopulation < 3 * c.MaximumPopulation / 4))
					taxRates = Colony.TaxRates.Medium;
				// Tax and mine income are computed for a calm population and multiplied by the
				// strategy's Lookahead, like the upkeep below.
				float taxIncome = Rules.TaxIncome(c, player, Game.DifficultyLevel, null, taxRates, c.SystemQuality, Colony.PopulationStatus.Calm);
				taxIncome *= aiPlayer.GlobalDirector.Strategy.Lookahead;
				float mineIncome = Rules.GetTotalMineIncome(c, player, null, Colony.PopulationStatus.Calm);
				mineIncome *= aiPlayer.GlobalDirector.Strategy.Lookahead;
				float captureIncome = 0;
				// A facility counts at its full construction cost when the production manager says
				// capturing it would satisfy one of its requests.
				foreach(Facility f in b.Colony.Facilities)
				{
					if (aiPlayer.ProductionManager.CapturedFaciltySatisfiesRequest(f))
					{
						captureIncome += f.FacilityType.ConstructionCost;
					}
				}

				// The victory-point weights use the whole population for TotalPopulation, a third
				// of it for TotalHappyPopulation and a tenth of it for Assimilation.
				float victoryValue = 0;
				VictoryPoints vp;
				vp = player.VictoryPointList.Find(delegate(VictoryPoints x) { return x.Condition == VictoryPoints.Area.TotalPopulation; });
				if (vp != null)
				{
					victoryValue += vp.Multiplier * c.TotalPopulation;
				}

				vp = player.VictoryPointList.Find(delegate(VictoryPoints x) { return x.Condition == VictoryPoints.Area.TotalHappyPopulation; });
				if (vp != null)
				{
					victoryValue += vp.Multiplier * c.TotalPopulation * 0.33f;
				}

				vp = player.VictoryPointList.Find(delegate(VictoryPoints x) { return x.Condition == VictoryPoints.Area.Assimilation; });
				if (vp != null)
				{
					victoryValue += vp.Multiplier * c.TotalPopulation / 10;
				}


				// The upkeep of every facility over the Lookahead is subtracted, so a colony with
				// costly upkeep can score zero or below and lose to the other options.
				float upkeepCost = 0;
				foreach (Facility f in b.Colony.Facilities)
					upkeepCost += f.Upkeep;
				upkeepCost *= aiPlayer.GlobalDirector.Strategy.Lookahead;

				float val = taxIncome + mineIncome + captureIncome + victoryValue;

				val -= upkeepCost;

				if (val > max)
				{
					max = val;
					act = AttackerColonyOptions.Action.Subjugate;
				}
			}
			if (ato.canObliterate)
			{
				// Obliterate, Devastate and Exterminate each score the value of the people killed
				// plus half of the damage value.
				float kill = ValueEnemyKilled(c, ato.obliterateKilledPercent);
				float val = kill + ato.obliterateDamageValue/2;
				if (val > max)
				{
					max = val;
					act = AttackerColonyOptions.Action.Obliterate;
				}
			}
			if (ato.canContaminate)
			{
				// Contamination is scored as killing half the population, plus a quarter of the
				// construction cost of each facility.
				float killedValue = ValueEnemyKilled(c, 50);
				foreach (Facility f in b.Colony.Facilities)
					killedValue += f.FacilityType.ConstructionCost/4;
				if (killedValue > max)
				{
					max = killedValue;
					act = AttackerColonyOptions.Action.Contaminate;
				}
			}
			if (ato.canDevastate)
			{
				float kill = ValueEnemyKilled(c, ato.devastateKilledPercent);
				float val = kill + ato.devastateDamageValue/2;
				val += ato.devastateLootValue;
				// Loot is counted once directly and again times the Booty victory-point
				// multiplier, if the player has one.
				VictoryPoints vp = player.VictoryPointList.Find(delegate(VictoryPoints x) { return x.Condition == VictoryPoints.Area.Booty; });

				if (vp != null)
				{
					val += ato.devastateLootValue * vp.Multiplier;
				}
				if (val > max)
				{
					max = val;
					act = AttackerColonyOptions.Action.Devastate;
				}
			}
			if (ato.canExterminate)
			{
				float kill = ValueEnemyKilled(c, ato.eradicateKilledPercent);
				float val = kill + ato.exterminateDamageValue/2;
				if (val > max)
				{
					max = val;
					act = AttackerColonyOptions.Action.Exterminate;
				}
			}
			return act;
		}

		/// <summary>
		/// The value of killing p percent of the population: half of base value times Lookahead per
		/// person, plus the EnemyKilled victory multiplier per person. Example: population 20 and p
		/// 50 give 10 people killed.
		/// </summary>
		private float ValueEnemyKilled(Colony c, float p)
		{
			float number = c.TotalPopulation * p / 100;
			float retVal = number * PolicyManager.GetBasePopulationValue()*aiPlayer.GlobalDirector.Strategy.Lookahead / 2;
			VictoryPoints vp = player.VictoryPointList.Find(delegate(VictoryPoints x) { return x.Condition == VictoryPoints.Area.EnemyKilled; });
			if (vp != null)
			{
				retVal += number * vp.Multiplier;
			}
			return retVal;
		}

		/// <summary>
		/// Sums the unallocated strength of every threat listed at the colony's position and
		/// subtracts the colony's fixed defence. It returns true only if something is left; it
		/// returns false when no entry exists.
		/// </summary>
		public bool ThreatToColony(Colony c)
		{
			LocationThreats lt = LocationThreatList.Find(delegate(LocationThreats x) { return x.Pos == c.Pos; });
			if (lt == null)
				return false;
			float Needed = 0;
			foreach (ActionableThreat at in lt.Threats)
			{
				Needed += at.Strength - at.StrengthAllocated;
			}
			if (Needed <= 0)
				return false;

			float defence = PolicyManager.ColonyDefenceValue(c);
			Needed -= defence;
			return Needed > 0;
		}

		public float GetValueForBasePos(SPos pos)
		{
			float val = 0;

			// On difficulty level 0 bases are given no value at all.
			if (Game.DifficultyLevel == 0)		// easy
				return 0;
			List<Player> potentialEnemies = new List<Player>();

			RelationshipManager rm = aiPlayer.Relations;
			// Only players in one of the listed stances count as potential enemies for judging
			// nearby stars.
			foreach (Player enemy in rm.RealAndPotentialEnemies())
			{
				Relationship.DiplomaticStance stance = rm.GetStance(enemy);
				if (stance == Relationship.DiplomaticStance.Attack ||
					stance == Relationship.DiplomaticStance.PrepareToAttack ||
					stance == Relationship.DiplomaticStance.OfferEqualPeace ||
					stance == Relationship.DiplomaticStance.Crush ||
					stance == Relationship.DiplomaticStance.SeekTerms ||
					stance == Relationship.DiplomaticStance.OfferTerms)
				{
					potentialEnemies.Add(enemy);
				}
			}

			// Each star in range adds value as follows. A star believed owned by a potential enemy
			// adds 10% of its colony value (the higher of the two valuations), or 10 if it has no
			// colony. A star owned by anyone else adds 10. An unowned star adds 10 for each
			// potential enemy that can move there.
			foreach (Star s in AIHelper.NewStarsInRange(player, pos, player.MaxRange))
			{
				// An unowned star gives a null owner, which is not in potentialEnemies, so it
				// falls through to the last branch.
				Player owner = player.PlayerBelievedToOwnStar(s.Index);
				if (potentialEnemies.Contains(owner))
				{
					// Ooh, that base would come in handy
					if (s.Colony != null)
					{
						float nextValue = PolicyManager.ValueOfColony(s.Colony);
						float currentValue = PolicyManager.ValueOfColony(s.Colony, AIPlayer.Current.Player);
						float valueForDefence = Math.Max(nextValue, currentValue);
						val += valueForDefence * 0.1f;
					}
					else
						val += 10;		// even for an empty star
				}
				else if (owner != null)
					val += 10;
				else					// no owner
				{
					// Check if it would be useful for a base for future expansion
					foreach (Player enemy in potentialEnemies)
					{
						if (enemy.MovementMask.Allowed(s.Pos))
						{
							val += 10;
						}
					}
				}
			}

			// The total is scaled by Lookahead times 0.025, so a Lookahead of 40 leaves it
			// unchanged.
			float weight = this.aiPlayer.GlobalDirector.Strategy.Lookahead * 0.025f;

			val *= weight;

			return val;
		}

		#endregion // Methods

		#region Implementation

		/// <summary>
		/// locates star systems where enemy can do damage to our colonies
		/// </summary>
		/// <remarks>
		/// Identifies locations from which enemy fleets can attack
		/// a colony within the projection period.
		/// Generates a threat for each - this includes damage measure and
		/// time before it arrives.
		/// </remarks>
		private void FindSpecificThreats()
		{
			// Finds the other fleets that may attack our colonies and creates threats from them.
			// The trust thresholds are compared against trust in the fleet's owner: an AI fleet is
			// ignored when trust is at least threatTrust, a human fleet when trust is at least
			// friendlyThreatTrust. At peace on Normal or higher difficulty, friendlyThreatTrust is
			// float.MaxValue, so human fleets always pass the trust test.
			double threatTrust;
			double friendlyThreatTrust;
			if (aiPlayer.Relations.AtWar)
			{
				threatTrust = -1;
				friendlyThreatTrust = -0.5;
				if (Game.DifficultyLevel >= DifficultyLevels.Normal)
				{
					friendlyThreatTrust = 0.5;
				}
			}
			else
			{
				threatTrust = -0.3;
				friendlyThreatTrust = 0.3;
				if (Game.DifficultyLevel >= DifficultyLevels.Normal)
				{
					friendlyThreatTrust = float.MaxValue;
				}
			}

			foreach (Fleet f in Fleet.FleetList)
			{
				// Our own fleets, empty fleets and allied fleets are never threats.
				if (f.Player == player)
					continue;
				if (f.NumShips == 0)
					continue;
				if (Game.Diplomacy.Allied(player, f.Player))
					continue;
				if (!Game.Diplomacy.AtWar(player, f.Player))
				{
					Relationship.DiplomaticStance stance = aiPlayer.Relations.GetStance(f.Player);
					// A player not at war with us still counts as dangerous if we stand ready to
					// attack them or expect them to attack us; otherwise trust decides.
					if (stance == Relationship.DiplomaticStance.Attack ||
						stance == Relationship.DiplomaticStance.PrepareToAttack ||
						aiPlayer.Relations.ExpectedToAttack.Contains(f.Player))
					{
						// dangerous
					}
					else
					{
						if (f.Player.AI)
						{
							if (aiPlayer.Relations.GetTrust(f.Player) >= threatTrust)
								continue;
						}
						else
						{
							if (aiPlayer.Relations.GetTrust(f.Player) >= friendlyThreatTrust)
								continue;
						}
					}
				}

				// Fleets on unobserved squares are skipped; CountVisibleShips can also report
				// Unobserved, for example when no ships are visible to us.
				ScanMap.Info info = Game.TurnPlayerScanMap[f.Pos.X, f.Pos.Y];
				if (info == ScanMap.Info.Unobserved)
					continue;
				ScanMap hypermap = Game.TurnPlayerScanMap;
				int hyperLevel = hypermap.GetHypersenseLevel(f.Pos);

				int knownShips;
				int memoryShips;
				info = f.CountVisibleShips(player, info, hyperLevel, out knownShips, out memoryShips);
				if (info == ScanMap.Info.Unobserved)
					continue;

				bool isEnemyAttacking = false;
				Colony attackedColony = Colony.GetColonyAt(f.Destination);
				// A fleet whose destination is a colony we control always becomes a threat,
				// whatever the checks below would say.
				if (attackedColony != null && attackedColony.ControllingPlayer == player)
				{
					// someone in a fleet is actually heading our way!
					isEnemyAttacking = true;
				}

				if (isEnemyAttacking == false)
				{
					// Fleets not heading for us are ignored when we are crushing their owner or
					// already plan to attack their square. They are also ignored when the owner's
					// enemies there are stronger than the owner.
					if (aiPlayer.Relations.GetStance(f.Player) == Relationship.DiplomaticStance.Crush ||
						 AttackManager.HasPlanToAttack(f.Pos))
					{
						continue;
					}
					else
					{
						// Check the known enemy attack ships
						float ourStrength = SectorMap.GetPlayerStrength(f.Player, f.Pos);
						float enemyStrength = SectorMap.GetPlayerEnemyStrength(f.Player, f.Pos);
						if (enemyStrength > ourStrength)
						{
							// The fleet is not strong enough to launch an attack
							continue;
						}
					}
				}

				CreateThreatsForFleet(f);
			}
		}

		/// <summary>
		/// Strengths are computed once per fleet. Every colony of ours that the fleet's owner may
		/// move to and that is reachable within the threat window gets its own Threat.
		/// </summary>
		private void CreateThreatsForFleet(Fleet f)
		{
			float airStrength = CalculateFleetThreatStrengthAA(f);
			float gaStrength = CalculateFleetThreatStrengthGA(f);

			foreach (Colony targetCol in Colony.ColoniesOf(player))
			{
				if (!ColonyInReachOfPlayer(targetCol, f.Player))
					continue;

				// The path search is capped one turn past the window, so any result above it, or a
				// negative result, is skipped below.
				int turns = PathManager.GetTurns(f.Pos, targetCol.Pos, f.Player, f.MoveCaps, MovePath.MovementRestriction.None,
					considerThreatesWithinTurns + 1);

				if ((turns > considerThreatesWithinTurns) || (turns < 0))
					continue;

				// A fleet already at the colony is treated as arriving in 1 turn, which also keeps
				// PriorityModifierForTime at most 1.
				if (turns < 1)
					turns = 1;

				Threat t = new Threat(f, targetCol, turns, airStrength, gaStrength);
				AddThreat(t);
			}
		}

		/// <summary>
		/// threatList holds one head per target position. Each head starts a chain sorted by
		/// ascending Turns, with one node per distinct turn. A new threat with an equal turn adds
		/// its single source fleet to the existing node; the node's strength fields keep the values
		/// of the fleet that created it. Example: a chain 3→6 becomes 2→3→6 after adding a 2, 3→4→6
		/// after adding a 4, and a new 6 merges into the 6 node.
		/// </summary>
		private void AddThreat(Threat t)
		{
			Threat original = threatList.Find(delegate(Threat x) { return x.Pos == t.Pos; });
			if (original == null)
			{
				threatList.Add(t);
				return;
			}
			if (t.Turns == original.Turns)
			{
				original.Sources.Add(t.Sources[0]);
				return;
			}
			if (t.Turns < original.Turns)
			{
				// The earlier threat replaces the old head in place, so the list keeps one entry
				// per position.
				threatList[threatList.IndexOf(original)] = t;
				t.Next = original;
				return;
			}
			Threat link = original;
			for (; ; )
			{
				if (link.Turns == t.Turns)
				{
					link.Sources.Add(t.Sources[0]);
					return;
				}
				if (link.Next == null)
				{
					link.Next = t;
					return;
				}
				if (t.Turns < link.Next.Turns)
				{
					t.Next = link.Next;
					link.Next = t;
					return;
				}
				link = link.Next;
			}
		}

		private void ProposeActionsForThreats()
		{
			foreach (LocationThreats lts in LocationThreatList)
			{
				ProposeActionsForThreats(lts);
			}
		}

		/// <summary>
		/// Fixed defence counts only at a colony we control: its defences plus half of its
		/// ground-unit value. Each arrival-turn group's unallocated strength is reduced by the
		/// defenders already proposed for earlier groups and by the fixed defence. Example: groups
		/// of 500 then 800 with fixed 200 propose 300 and then 300.
		/// </summary>
		private void ProposeActionsForThreats(LocationThreats lts)
		{
			float Needed = 0;
			float fixedDefence = 0;

			Colony c = Colony.GetColonyAt(lts.Pos);
			if (c != null && c.ControllingPlayer == player)
			{
				fixedDefence = PolicyManager.ColonyDefenceValue(c) +		// fixed defences
					PolicyManager.ColonyGroundUnitValue(c) / 2;			// part of ground unit value
			}

			// Threats within one LocationThreats come from one chain, whose nodes have distinct
			// turns, so each group normally holds a single threat.
			List<List<ActionableThreat>> groups = Utils.Group<ActionableThreat>(lts.Threats, delegate(ActionableThreat x, ActionableThreat y) { return x.Turn == y.Turn; });
			foreach (List<ActionableThreat> islandGroup in groups)
			{
				float defendersNeeded = 0;
				foreach (ActionableThreat at in islandGroup)
				{
					float atDefNeeded = at.Strength - at.StrengthAllocated;
					if (atDefNeeded < 0)
						atDefNeeded = 0;
					defendersNeeded += atDefNeeded;
				}

				defendersNeeded -= Needed;
				if (defendersNeeded <= 0)
					continue;

				defendersNeeded -= fixedDefence;
				if (defendersNeeded <= 0)
					continue;

				ActionableThreat firstActionableThreat = islandGroup[0];			// they're all the same, using the most common condition

				ProposedGatherDefendersAction act = new ProposedGatherDefendersAction(lts.Pos,
					firstActionableThreat.Priority, defendersNeeded, firstActionableThreat.Turn);
				foreach (ActionableThreat at in islandGroup)
				{
					act.Threats.Add(at);
				}
				aiPlayer.AddProposedAction(act);
				// Only the first threat gets the action; PostAllocation reads the shortfall from
				// there.
				firstActionableThreat.Action = act;

				Needed += defendersNeeded;
			}
		}

		/// <summary>
		/// Makes one LocationThreats per chain head and walks its nodes from earliest to latest.
		/// Strength is accumulated per player across nodes, with co-belligerents merged, so a later
		/// node includes forces that arrived earlier. A node is recorded only when the largest
		/// combined strength exceeds the last recorded one, so recorded strengths rise with turn.
		/// </summary>
		private List<LocationThreats> ConsolidateThreats(List<Threat> threats)
		{
			List<LocationThreats> allowedThreats = new List<LocationThreats>();

			foreach (Threat t in threats)
			{
				List<PlayerThreat> bestPlayerThreat = new List<PlayerThreat>();
				float bestStrength = 0;
				LocationThreats lt = new LocationThreats(t.TargetColony);
				allowedThreats.Add(lt);
				float baseVal = PolicyManager.ValueOfColony(t.TargetColony);



				for (Threat current = t; current != null; current = current.Next)
				{
					List<PlayerThreat> currentPlayerThreat = GetPlayerThreats(current, 0);
					// we now have the strength of a threat for each player
					foreach (PlayerThreat cpt in currentPlayerThreat)
					{
						bool merge = true;
						foreach (PlayerThreat bpt in bestPlayerThreat)
						{
							// Strength belonging to the same player, or to players who fight
							// together, is added into one entry instead of competing.
							if (cpt.Player == bpt.Player || Game.Diplomacy.FightTogether(cpt.Player, bpt.Player))
							{
								// combine these 2 threats into one fleet
								bpt.Strength += cpt.Strength;
								merge = false;
								break;
							}
						}
						if (merge)
							bestPlayerThreat.Add(cpt);
					}

					// sort the threat list by strength
					bestPlayerThreat.Sort(delegate(PlayerThreat pt1, PlayerThreat pt2)
							{
							if (pt1.Strength == pt2.Strength)
								return 0;
							return pt1.Strength > pt2.Strength ? -1 : 1;
							});

					// Every node has at least one source fleet, so the sorted list is never empty
					// here.
					PlayerThreat largestThreat = bestPlayerThreat[0];

					if (largestThreat.Strength > bestStrength)
					{
						// The priority uses the colony value times the time modifier of the chain
						// head, not of the current node, so all entries for a colony share one
						// time factor.
						float value = baseVal * t.PriorityModifierForTime();
						bestStrength = largestThreat.Strength;
						ActionableThreat at = new ActionableThreat(current, bestStrength, value);
						lt.Threats.Add(at);
					}
				}
			}
			return allowedThreats;
		}

		/// <summary>
		/// Returns a list of PlayerThreat, where each item is a player attacking via a location.
		/// Upon completion, this should include the combination of all threats from any attacker.
		/// </summary>
		private List<PlayerThreat> GetPlayerThreats(Threat t, float basePriority)
		{
			// assumes that the threats themselves are not added up, ie chains passing through are not aggrogated
			List<PlayerThreat> ptl = new List<PlayerThreat>(t.Sources.Count);


			// group the fleets at this location by player
			for (int i = 0; i < t.Sources.Count; i++)
			{
				// Each source fleet whose player, or co-belligerent, is not yet listed starts an
				// entry. That entry adds up the air-to-air strength of this fleet and of every
				// later fleet from the same side. The only caller passes a basePriority of 0, so
				// every priority is 0 and the sort keeps no particular order.
				Fleet f = t.Sources[i];
				PlayerThreat pti = ptl.Find(delegate(PlayerThreat x) { return x.Player == f.Player || Game.Diplomacy.FightTogether(f.Player, x.Player); });

				if (pti == null)
				{
					float str = CalculateFleetThreatStrengthAA(f);
					for (int j = i + 1; j < t.Sources.Count; j++)	// add in any other fleets from this player
					{
						Fleet f2 = t.Sources[j];
						if (f2.Player == f.Player || Game.Diplomacy.FightTogether(f.Player, f2.Player))
						{
							str += CalculateFleetThreatStrengthAA(f2);
						}
					}

					float pri = basePriority;
					if (Game.Diplomacy.AtWar(player, f.Player) == false)
						pri /= 2;					// give a reset button for possible peace treaty
					PlayerThreat threat = new PlayerThreat(str, f.Player, pri);
					ptl.Add(threat);
				}
			}
			ptl.Sort(delegate(PlayerThreat pt1, PlayerThreat pt2)
			{
				if (pt1.Priority == pt2.Priority)
					return 0;
				return pt1.Priority > pt2.Priority ? 1 : -1;
			});
			return ptl;
		}

		/// <summary>
		/// Combined air-to-air strength of one player's side against one threat node.
		/// </summary>
		private class PlayerThreat
		{
			public float Priority;
			public float Strength;					// AA
			public Player Player;

			public PlayerThreat(float str, Player p, float pri)
			{
				Strength = str;
				Player = p;
				Priority = pri;
			}
		}

		/// <summary>
		/// Per-position holder of ship production requests that persists between turns.
		/// PostAllocation writes DefendersNeededThisTurn and FindDefensiveShipsNeeded reads it.
		/// </summary>
		[Serializable]
		private class ProductionLocation
		{
			public ProductionLocation(SPos pos)
			{
				Pos = pos;
				ProductionRequests = new List<IProductionRequest>();
			}

			public SPos Pos
			{
				get;
				private set;
			}

			public float DefendersNeededThisTurn
			{
				get;
				set;
			}

			public List<IProductionRequest> ProductionRequests
			{
				get;
				private set;
			}
		}

		/// <summary>
		/// One arrival-turn node of a chain of threats against a colony position; Next points to
		/// the next later arrival.
		/// </summary>
		public class Threat
		{
			public SPos Pos;
			public float AirStrength;
			public float GroundAttackStrength;
			public int Turns;							// turns for fleet
			public Colony TargetColony;
			public List<Fleet> Sources = new List<Fleet>();
			public Threat Next;

			public Threat(Fleet f, Colony targetCol, int turns, float fleetAirStrength, float fleetGAStrength)
			{
				Pos = targetCol.Pos;
				AirStrength = fleetAirStrength;
				GroundAttackStrength = fleetGAStrength;
				Turns = turns;
				Sources.Add(f);
				TargetColony = targetCol;
			}

			/// <summary>
			/// Counts the nodes after this one, so the head of a 3-node chain reports 2.
			/// </summary>
			public int NumLinked
			{
				get
				{
					int i = 0;
					for(Threat current = Next; current != null; current = current.Next)
					{
						i++;
					}
					return i;
				}
			}

			/// <summary>
			/// Maps arrival turns 1..8 onto 1 down to 0.5625. Example: Turns 8 gives timeFactor
			/// (9-8)/8 = 0.125, and (1+0.125)/2 = 0.5625.
			/// </summary>
			public float PriorityModifierForTime()
			{
				float timeFactor;
				timeFactor = ((float)MilitaryManager.considerThreatesWithinTurns + 1f - (float)Turns)/(float)MilitaryManager.considerThreatesWithinTurns;
				return (1f + timeFactor)/2;
			}
		}

		[Serializable]
		public class ActionableThreat
		{
			/// <summary>
			/// The proposed action is not saved, so after loading Action is null and PostAllocation
			/// skips the threat until a new action is proposed.
			/// </summary>
			[NonSerialized]
			ProposedGatherDefendersAction _action;

			public ActionableThreat(Threat t, float strength, float pri)
			{
				Strength = strength;
				Turn = t.Turns;
				Priority = pri;
				Pos = t.Pos;
			}

			public float Priority{ get;	private set; }

			public float Strength{ get;	private set; }

			public int Turn{ get; private set; }

			public float StrengthAllocated{ get; set; }

			public SPos Pos{ get; private set; }

			public ProposedGatherDefendersAction Action
			{
				get { return _action; }
				set { _action = value; }
			}
		}

		[Serializable]
		public class LocationThreats
		{
			public LocationThreats(Colony c)
			{
				Threats = new List<ActionableThreat>();
				Pos = c.Pos;
			}

			public List<ActionableThreat> Threats{ get; private set; }

			public SPos Pos{ get; private set; }

			public float BasePriority{ get; private set; }
		}

		#region On Serialize

		/// <summary>
		/// Deserialization does not run field initializers, so the non-serialized threatList is
		/// recreated here; the other two lists may also be null after loading and are recreated
		/// when missing.
		/// </summary>
		[OnDeserialized]
		void OnDeserialized(StreamingContext context)
		{
			threatList = new List<Threat>();
			if (assultShipProductionRequests == null)
				assultShipProductionRequests = new List<IProductionRequest>();
			if (transportPlans == null)
				transportPlans = new List<Plan>();
		}

		#endregion // On Serialize

		#region Data

		/// <summary>
		/// Rebuilt by FindSpecificThreats on every DoTurn and cleared at its end.
		/// </summary>
		[NonSerialized]
		private List<Threat> threatList = new List<Threat>();

		private AIPlayer aiPlayer;
		private Player player;

		private List<RequestBuildDefence> defenceBuildRequests = new List<RequestBuildDefence>();
		private List<ProductionLocation> productionLocations = new List<ProductionLocation>();
		private List<FleetPlanner> fleetPlanners = new List<FleetPlanner>();
		#endregion // Data

		#region Assign Ships

		/// <summary>
		/// Sums each ship's air-to-air value; GetPlayerThreats also uses it when it recomputes side
		/// strengths.
		/// </summary>
		public static float CalculateFleetThreatStrengthAA(Fleet f)
		{
			float val = 0;
			foreach (Ship s in f)
			{
				val += PolicyManager.GetValueAsAirToAir(s);
			}
			return val;
		}

		private float CalculateFleetThreatStrengthGA(Fleet f)
		{
			float val = 0;
			foreach (Ship s in f)
			{
				val += PolicyManager.GetValueAsGroundAttack(s);
			}
			return val;
		}

		/// <summary>
		/// Reach is judged only by the player's movement mask; distance is checked separately by
		/// the path-turn limit.
		/// </summary>
		private bool ColonyInReachOfPlayer(Colony targetCol, Player p)
		{
			return p.MovementMask.Allowed(targetCol.Pos);
		}
		#endregion // Assign Ships

		#region SituationMonitor class

		/// <summary>
		/// Reports every node of every chain, not only the heads.
		/// </summary>
		private void MonitorThreats()
		{
			foreach (Threat t in threatList)
			{
				MonitorThreat(t);
				for (Threat link = t.Next; link != null; link = link.Next)
				{
					MonitorThreat(link);
				}
			}
		}

		private void MonitorThreat(Threat t)
		{
			string branch = "Military\\Threats\\";
			// The entry name includes colony, arrival turn and ground-attack strength, so each
			// node gets its own entry under the Military\Threats branch.
			string name = "Threat to " + t.TargetColony.Name + " in " + t.Turns + " turns = " + t.GroundAttackStrength;
			string info = "Target " + t.TargetColony.Name + " at " + t.Pos.ToString() + "\r\n" + "ETA " + t.Turns + " turns\r\n";
			info += "Air Strength " + t.AirStrength + "  Ground Attack " + t.GroundAttackStrength + "\r\n";
			foreach (Fleet f in t.Sources)
			{
				info += "From " + f.NumShips + " ships of " + f.Player.ShortName + " at " + f.Pos.LocationName + "\r\n";
			}

			info += "Subesquent threats to this target: " + t.NumLinked;

			Monitor.AddAIInfo(branch + name, info);
		}
		#endregion // SituationMonitor class

		#region Requests for Production

		/// <summary>
		/// First drops locations that are no longer our colonies and strength requests already met,
		/// then adds defensive and offensive ship requests. It then sets each colony's
		/// static-defence target from a weight chosen by the neighbours' diplomatic stance,
		/// multiplied by the colony's value, plus incoming ground attack.
		/// </summary>
		private void FindProductionNeeded()
		{
			productionLocations.RemoveAll(delegate(ProductionLocation x)
				{
					Colony c = Colony.GetColonyAt(x.Pos);
					return c == null || c.ControllingPlayer != player;
				});

			foreach (ProductionLocation pl in productionLocations)
			{
				pl.ProductionRequests.RemoveAll(delegate(IProductionRequest x)
					{
						RequestBuildShipsByStrength r = x as RequestBuildShipsByStrength;
						return r != null ? r.StrengthNeeded <= 0 : false;
					});
			}

			FindDefensiveShipsNeeded();
			FindOffensiveShipsNeeded();

			defenceBuildRequests.RemoveAll(delegate(RequestBuildDefence x) { return x.ValueRequired <= 0f; });

			float defensesNeeded = FindMaxDefensesNeeded();

			foreach (Colony c in Colony.ColoniesOf(player))
			{
				float current = PolicyManager.ColonyDefenceValue(c);

				float capitalValue = PolicyManager.ValueOfColony(c);
				// Requests with ValueRequired at zero or below were removed above, so a colony
				// that still has a request is left alone until it is met.
				if (defenceBuildRequests.Exists(delegate(RequestBuildDefence x) { return x.Colony == c; }))
					continue;			// some requests already present

				float val;
				// The weight starts at 0 before turn 50, otherwise at 0.015, and is raised to the
				// highest weight required by any known player able to move to the colony.
				if (Game.CurrentTurn < 50)
					val = 0;				// start out without LRs; later produce some as they always absorb damage first
				else
					val = 0.015f;
				RelationshipManager rm = aiPlayer.Relations;
				// what we need to defend depends on enemies nearby
				foreach (Player p in Game.players)
				{
					if (p == player)
						continue;
					if (!Game.Diplomacy.IsKnown(player, p))
						continue;
					if (!p.MovementMask.Allowed(c.Pos))
						continue;
					Relationship.DiplomaticStance ds = rm.GetStance(p);
					float wpr;
					switch (ds)
					{
						case Relationship.DiplomaticStance.SeekTerms:
							wpr = 0.5f;
							break;
						case Relationship.DiplomaticStance.ContinueWar:
							wpr = 0.37f;
							break;
						case Relationship.DiplomaticStance.OfferEqualPeace:
						case Relationship.DiplomaticStance.Attack:
						case Relationship.DiplomaticStance.PrepareToAttack:
							wpr = 0.25f;
							break;
						case Relationship.DiplomaticStance.OfferTerms:
						case Relationship.DiplomaticStance.Weaken:
							wpr = 0.17f;
							break;
						case Relationship.DiplomaticStance.Crush:	// don't raid as the war is on their territory
							wpr = 0;
							break;
						default:
							if (Game.Diplomacy.Allied(player, p))
							{
								wpr = 0.025f;
							}
							else if (Game.Diplomacy.TurnsToKeepPeace(player, p) > 1)
							{
								wpr = 0.05f;
							}
							else
								wpr = 0.1f;
							break;
					}
					// A player expected to attack raises its weight to at least 0.33.
					if (rm.ExpectedToAttack.Contains(p) && wpr < 0.33f)
					{
						wpr = 0.33f;
					}
					if (val < wpr)
						val = wpr;

					if (!Game.Diplomacy.AtWar(player, p))
					{
						// not at war, use trust to impact on defence
						if (aiPlayer.Relations.GetTrust(p) < 0)
						{
							int pstr = IntellManager.GetMilitaryStrength(p);
							int mystr = IntellManager.GetMilitaryStrength(player);
							// At peace, a distrusted player with more than a third of our strength
							// raises the weight to at least 0.37. This applies only if the last
							// war between us was one we did not start, ended fewer than 40 turns
							// ago, and had Attack as its reason.
							if (pstr > mystr / 3)				// if it is actually a threat
							{
								// look the last war record
								// if they attacked or we warned them and then attacked
								WarRecord lwr = Game.Diplomacy.GetLastWarRecord(player, p);
								if (lwr != null && !lwr.WasAttacker)
								{
									if (Game.CurrentTurn - lwr.TurnFinished < 40 &&
										lwr.WarReason == Armada2526.Campaign.WarRecord.Reason.Attack &&
										val < 0.37f)
									{
										val = 0.37f;
									}
								}
							}
						}
					}

					if (p.Human && (Game.DifficultyLevel >= DifficultyLevels.Normal))
					{
						// Up the defence against humans regardless of trust or diplomacy
						// harder difficulties produce these results
						if (Game.Diplomacy.Allied(player, p))
						{
							if (val < 0.1f)
								val = 0.1f;
						}
						else
						{
							if (val < 0.2f)
								val = 0.2f;
						}
					}
				}

				if (c.Facilities.Exists(delegate(Facility x) { return x.FacilityType.Has(CapabilityType.ProduceShips) || x.FacilityType.Has(CapabilityType.ResearchNexus); })
					|| c == player.Capital)
				{
					// The 25% boost applies to the capital and to colonies with a ship-producing
					// or research-nexus facility.
					val *= 1.25f;		// if we have a ship factory, we should protect it at least a little bit
				}

				if (aiPlayer.GlobalDirector.StrategicMode != GlobalDirector.StrategyMode.Survival)
				{
					FinanceManager.SavingTypes savings = aiPlayer.FinanceManager.SavingsMode;
					if (savings == FinanceManager.SavingTypes.Extreme)
					{
						val *= 0.4f;
					}
					else if (savings == FinanceManager.SavingTypes.Deep)
					{
						val *= 0.65f;
					}
				}

				// factor to balance against the military needs of the AI
				val *= 0.9f;


				float defence = val * capitalValue;

				// Ground-attack strength of every node targeting this colony is added on top of
				// the weighted value.
				foreach (Threat current2 in threatList)
				{
					if (current2.TargetColony == c)
					{
						// take cognisance of gathering threats
						for (Threat t = current2; t != null; t = t.Next)
						{
							defence += t.GroundAttackStrength;
						}
					}
				}
				// The target is capped first by twice the strongest known ground attack, and then
				// by the colony's own value.
				if (defence > defensesNeeded)
				{
					defence = defensesNeeded;
				}
				// but do not build defence beyond that of the system value
				if (defence > capitalValue)
				{
					defence = capitalValue;
				}

				defence -= current;

				// A target below current defences hands ReduceDefenses the capped target itself.
				// Example: target 300 and current 500 give defence -200, and 300 is passed.
				if (defence <= 0)
				{
					if (current > 0)
						ReduceDefenses(c, defence + current);
				}
				else if (defence < 20)
				{
					// prevent the case where fleets stay at colonies hoping
					// the defences will eventually be sufficient and the attacker will never arrive
				}
				else
				{
					// reduce requirement to account for watching ships
					float space = 0;
					// Half of the air-to-air strength of our fleets on the colony's square is
					// subtracted from the need.
					foreach (Fleet f in Fleet.InSquare(player, c.Pos))
					{
						space += CalculateFleetThreatStrengthAA(f);
					}
					defence -= space / 2; // don't require defences if ships are in orbit - also acts as ether for damaged ships
					if (defence <= 0)
						continue;

					// Example: defence 300, current 100, val 0.28, capitalValue 2000 gives 420 +
					// 20 = 440, and weight (1 + 0.75)/2 = 0.875 brings it to 385.
					float value = 5 * defence * val;
					value += capitalValue / 100;

					float wt = defence / (defence + current);
					wt = (1 + wt) / 2;
					value *= wt;


					float maxWeight = 2 * defence - current;
					maxWeight += capitalValue / 100;
					if (maxWeight > 2 * defence + capitalValue / 100)
						maxWeight = 2 * defence + capitalValue / 100;
					Utils.ClampMin(ref maxWeight, 1f);

					float maxDefence = 3000f;
					// The request weight is capped at 3000 once the value has been computed from
					// the uncapped need.
					Utils.ClampMax(ref defence, maxDefence);

					float requestWeight = defence;

					defenceBuildRequests.Add(new RequestBuildDefence(c, value, requestWeight));
				}
			}
		}

		/// <summary>
		/// Only removes defences on colonies the AI manages, on the machine issuing this player's
		/// orders, while in a savings mode. It cuts a fraction of the surplus: 5% when Moderate,
		/// 10% when Deep, 25% otherwise. Each pass picks the defence type whose removable count
		/// saves the most upkeep.
		/// </summary>
		private void ReduceDefenses(Colony c, float defencesNeeded)
		{
			if ((player.Human == true) && (c.AutoManage.Enabled == false))
				return;

			// only robots can add or remove defences
			if (aiPlayer.OrderOnThisMachine() == false)
				return;

			if (aiPlayer.FinanceManager.SavingsMode == FinanceManager.SavingTypes.None)
				return;

			float curValue = PolicyManager.ColonyDefenceValue(c);
			float cutValue = curValue - defencesNeeded;
			if (aiPlayer.FinanceManager.SavingsMode == FinanceManager.SavingTypes.Moderate)
			{
				cutValue *= 0.05f;
			}
			else if (aiPlayer.FinanceManager.SavingsMode == FinanceManager.SavingTypes.Deep)
			{
				cutValue *= 0.1f;
			}
			else
			{
				cutValue *= 0.25f;
			}

			List<DefenceType> remainingDefences = new List<DefenceType>();
			foreach (DefenceType dt in c.Defences)
			{
				remainingDefences.Add(dt);
			}

			while (cutValue > 0)
			{
				DefenceType bestDefence = null;
				int maxUpkeepCut = 0;
				int cutNum = 0;
				foreach (DefenceType dt in remainingDefences)
				{
					float val = PolicyManager.GetValueOfDefence(dt);
					if (val == 0)
						continue;
					// Example: cut 100 with a type worth 40 gives num 2, capped at how many the
					// colony has.
					int num = (int)Math.Floor(cutValue/val);
					Utils.ClampMax(ref num, c.Defences.GetCount(dt));
					int upkeep = c.Upkeep(dt)*num;
					if (upkeep > maxUpkeepCut)
					{
						maxUpkeepCut = upkeep;
						bestDefence = dt;
						cutNum = num;
					}
				}
				// The loop ends when no remaining type saves any upkeep; each chosen type is
				// removed from the candidates, so it cannot run forever.
				if (bestDefence == null)
					break;
				Order.AddRemoveDefensesOrder(c, bestDefence, cutNum);
				cutValue -= cutNum * PolicyManager.GetValueOfDefence(bestDefence);
				remainingDefences.Remove(bestDefence);
			}
		}

		/// <summary>
		/// Takes the highest ground-attack strength among known other players, falls back to our
		/// own when that is 0, and doubles it. Example: 400 and 700 give 1400.
		/// </summary>
		private float FindMaxDefensesNeeded()
		{
			float maxDefence = 0;
			foreach (Player p in Game.players)
			{
				if (p == player)
					continue;
				if (!Game.Diplomacy.IsKnown(player, p))
					continue;
				int ourStr = IntellManager.GetGAStrength(p);
				if (ourStr > maxDefence)
				{
					maxDefence = ourStr;
				}
			}

			if (maxDefence == 0)
			{
				// don't know any other players
				maxDefence = IntellManager.GetGAStrength(player);
			}
			// let's make it expensive to put defence
			maxDefence *= 2;
			return maxDefence;
		}

		private ProductionLocation GetOrCreateProductionLocation(SPos pos)
		{
			ProductionLocation pl = productionLocations.Find(delegate(ProductionLocation x) { return x.Pos == pos; });
			if (pl == null)
			{
				pl = new ProductionLocation(pos);
				productionLocations.Add(pl);
			}
			return pl;
		}
		#endregion // Requests for Production

		#region Defensive Production
		/// <summary>
		/// For each location, the need is the recorded shortfall minus the colony's fixed defence,
		/// then minus pending defence-ship requests. With no need left, every request at the
		/// location is cleared, whatever its type. The need is capped at 10000, but the priority
		/// may be as high as a third of the colony's value. Example: a colony worth 45000 gets
		/// priority 15000.
		/// </summary>
		private void FindDefensiveShipsNeeded()
		{
			foreach (ProductionLocation pl in productionLocations)
			{
				Colony c = Colony.GetColonyAt(pl.Pos);
				float defenceNeeded = pl.DefendersNeededThisTurn;
				if (c != null)
					defenceNeeded -= PolicyManager.ColonyDefenceValue(c) + 
						PolicyManager.ColonyGroundUnitValue(c) / 2f;
				if (defenceNeeded <= 0)
				{
					// cancel any existing requests - they are no longer needed
					pl.ProductionRequests.Clear();
					continue;
				}
				foreach (IProductionRequest pr in pl.ProductionRequests)
				{
					RequestBuildDefenceShips rbds = pr as RequestBuildDefenceShips;
					if (rbds != null)
					{
						defenceNeeded -= rbds.StrengthNeeded;
					}
				}
				if (defenceNeeded <= 0)
					continue;

				// make the production limit no more than 10k
				if (defenceNeeded > 10000)
					defenceNeeded = 10000;

				// but priority is beyond bounds
				float priority = defenceNeeded;
				Colony targetCol = Colony.GetColonyAt(pl.Pos);
				if (targetCol != null)
				{
					// scale priority with "worth fighting for"
					priority = Math.Max(defenceNeeded, PolicyManager.ValueOfColony(targetCol) / 3);
				}

				RequestBuildDefenceShips rbds2 = new RequestBuildDefenceShips(player,
					pl.Pos, priority, defenceNeeded, false);
				pl.ProductionRequests.Add(rbds2);
			}
		}
		#endregion // Defensive Production

		#region Offensive Production

		/// <summary>
		/// For each planner with an attack target that is not already moving to it, requests the
		/// air-to-air and ground-attack shortfalls at the fleet's square, less any matching
		/// requests already pending there. A location at a square without a colony of ours lasts
		/// only until the next FindProductionNeeded removes it.
		/// </summary>
		private void FindOffensiveShipsNeeded()
		{
			foreach (FleetPlanner fp in fleetPlanners)
			{
				if (fp.AttackTarget == null || fp.MoveToTarget == true)
					continue;

				ProductionLocation pl = productionLocations.Find(delegate(ProductionLocation x) { return x.Pos == fp.Fleet.Pos; });
				if (pl == null)
				{
					pl = new ProductionLocation(fp.Fleet.Pos);
					productionLocations.Add(pl);
				}

				float strengthNeeded = fp.AttackTarget.AirToAirNeeded - fp.AirToAirStrength;
				foreach (IProductionRequest pr in pl.ProductionRequests)
				{
					RequestBuildAirSuperiorityShips rbass = pr as RequestBuildAirSuperiorityShips;
					if (rbass != null)
					{
						strengthNeeded -= rbass.StrengthNeeded;
					}
				}
				if (strengthNeeded > 0)
				{
					float prPri = fp.PriorityToKeepShips;

					RequestBuildAirSuperiorityShips rbd2 = new RequestBuildAirSuperiorityShips(
						player, pl.Pos, prPri, strengthNeeded, false);
					pl.ProductionRequests.Add(rbd2);
				}

				strengthNeeded = fp.AttackTarget.GroundAttackNeeded - fp.GroundAttackStrength;
				foreach (IProductionRequest pr in pl.ProductionRequests)
				{
					RequestBuildGroundAttackShips rbass = pr as RequestBuildGroundAttackShips;
					if (rbass != null)
					{
						strengthNeeded -= rbass.StrengthNeeded;
					}
				}
				if (strengthNeeded > 0)
				{
					float prPri = fp.PriorityToKeepShips;

					RequestBuildGroundAttackShips rbd2 = new RequestBuildGroundAttackShips(
						player, pl.Pos, prPri, strengthNeeded, false);
					pl.ProductionRequests.Add(rbd2);
				}
			}
		}

		#endregion // Offensive Production

		#region MoveGroundUnits
		/// <summary>
		/// Transport plans persist between turns; PostAllocation advances them and removes finished
		/// ones.
		/// </summary>
		private List<Plan> transportPlans = new List<Plan>();

		/// <summary>
		/// Existing plans are checked before new ones are made, so a source and target pair that
		/// already has a gathering plan is not planned twice.
		/// </summary>
		private void MoveGroundUnits()
		{
			ReviewExistingPlans();
			MakeGroundUnitMovementPlans();
			foreach (Plan p in transportPlans)
			{
				p.SetActions();
			}

			RemoveShipsFromNeutralColonies();
			GatherShipsToBaseShips();
		}

		private void ReviewExistingPlans()
		{
			List<Plan> toDelete = new List<Plan>();
			// Every entry is treated as a PlanTransport. Doomed plans are collected first and
			// removed after the loop, because the list cannot change while it is being enumerated.
			foreach (PlanTransport pl in transportPlans)
			{
				pl.CheckResources();
				if (pl.ShouldAbort())
				{
					toDelete.Add(pl);
				}
				else if (pl.CurrentPhase == PlanTransport.Phase.GatheringTransports)
				{
					// ensure that destroyed units are accounted for
					Colony origin = Colony.GetColonyAt(pl.Source);
					// While transports are still gathering, the amount is lowered to the units
					// still at the source; a plan left with nothing to move is deleted.
					if (pl.Cargo.CargoType == CargoItem.ItemType.GroundUnit)
					{
						int count = origin.GroundUnits.GetCount(pl.Cargo.GroundUnit);
						if (pl.Amount > count)
							pl.Amount = count;
					}
					if (pl.Amount == 0)
						toDelete.Add(pl);
				}
			}

			foreach (Plan pl in toDelete)
			{
				transportPlans.Remove(pl);
			}
		}

		private void MakeGroundUnitMovementPlans()
		{
			MoveCaps mc = new MoveCaps((int)aiPlayer.ResourceManager.AverageTransportSpeed, player.Capabilities.CapabilityLevel(CapabilityType.DustNavigation));

			foreach (Colony c in Colony.ColoniesOf(player))
			{
				bool hasTransports = false;
				foreach (GroundUnitType gut in c.GroundUnits)
				{
					if (gut.Transportable)
					{
						hasTransports = true;
						break;
					}
				}
				if (!hasTransports)
					continue;
				// A colony that is itself a concentration point keeps its units.
				if (aiPlayer.ConcPointManager.ConcPoints.Exists(delegate(ConcentrationPoint x) { return x.Pos == c.Pos; }))
					continue;

				Colony bestTarget = null;
				float bestScore = 0;
				foreach (ConcentrationPoint cp in aiPlayer.ConcPointManager.ConcPoints)
				{
					Colony col = cp.Colony;
					if (col == null)
						continue;

					int numTransportableGarrisoned = 0;
					foreach (GroundUnitType gut in col.GroundUnits)
					{
						if (gut.Transportable)
							numTransportableGarrisoned += col.GroundUnits.GetCount(gut);
					}
					// Score favours lightly garrisoned, nearby points; the division is integer
					// division. Example: 15 garrisoned gives 1000/25 = 40, and a time of 4 turns
					// makes it 8.
					float score = 1000 / (10 + numTransportableGarrisoned);
					float time = PathManager.GetTime(c.Pos, cp.Pos, player, mc, MovePath.MovementRestriction.NoUnstableWormholes, 12);
					// Points unreachable within the search limit of 12 are skipped.
					if (time == -1)
						continue;
					score /= 1 + time;
					if (score > bestScore)
					{
						bestScore = score;
						bestTarget = col;
					}
				}

				if (bestTarget == null)
					continue;

				foreach (GroundUnitType gut in c.GroundUnits)
				{
					if (gut.Transportable == false)
						continue;
					if (transportPlans.Exists(delegate(Plan x)
							{
								PlanTransport pt = x as PlanTransport;
								if (pt == null)
									return false;
								if (pt.Source != c.Pos || pt.Target != bestTarget.Pos)
									return false;
								return pt.Cargo.GroundUnit == gut && pt.CurrentPhase == PlanTransport.Phase.GatheringTransports;
							}))
						continue;

					// Each plan moves every unit of one type, and its priority rises with their
					// total construction cost.
					int numOnOriginPlanet = c.GroundUnits.GetCount(gut);
					float pri = 500;
					pri += gut.ConstructionCost * numOnOriginPlanet;
					PlanTransport pl = new PlanTransport(c.Pos, bestTarget.Pos, new CargoItem(gut), numOnOriginPlanet, pri);
					transportPlans.Add(pl);
				}
			}
		}
		#endregion // MoveGroundUnits

		#region RemoveShipsFromNeutralColonies
		/// <summary>
		/// Idle fleets sitting at a colony owned by a player at peace with us are proposed a move
		/// to their retreat destination at very low priority.
		/// </summary>
		private void RemoveShipsFromNeutralColonies()
		{
			foreach (Fleet f in Fleet.FleetsOf(player))
			{
				if (f.NumShips == 0)
					continue;
				if (f.IsWaitingForOrders() == false)
					continue;
				Colony col = Colony.GetColonyAt(f.Pos);
				if (col == null)
					continue;
				if (col.ControllingPlayer == player)
					continue;
				if (!Game.Diplomacy.AtPeace(col.ControllingPlayer, player))
					continue;

				MoveCaps mc = new MoveCaps(f.GetShips(), player);
				SPos target = BattleResolver.FindRetreatDestination(player, f.Pos, f.GetShips());
				int turns = PathManager.GetTurns(f.Pos, target, player, mc, MovePath.MovementRestriction.NoUnstableWormholes);
				ProposeCoordinatedMoveFromList pm = new ProposeCoordinatedMoveFromList(target, 0.0001f, turns, f.GetShips());
				AIPlayer.Current.AddProposedAction(pm);
			}
		}

		/// <summary>
		/// Fleets with a base ship whose destination is not a colony get a low-priority proposal to
		/// gather ships at that destination.
		/// </summary>
		private void GatherShipsToBaseShips()
		{
			foreach (Fleet f in Fleet.FleetsOf(player))
			{
				if (!f.HasBaseShip)
					continue;
				Colony col = Colony.GetColonyAt(f.Destination);
				if (col != null)
					continue;
				ProposedGatherShipsAction act = new ProposedGatherShipsAction(f.Destination, 0.001f, 0, int.MaxValue);
				AIPlayer.Current.AddProposedAction(act);
			}
		}
		#endregion // RemoveShipsFromNeutralColonies
		#endregion // Implementation
	}
}

/*
 * Runs a multi-turn AI attack on one colony as a phase machine: GatheringShips, Dispatch,
 * MovingToDestination, Attacking. Each turn SetActions clears ThisTurnsActions and registers new
 * proposals with AIPlayer.Current for the current phase. PostAllocation then runs after allocation
 * and moves the phase forward or to Aborting, based on whether the first proposal can proceed.
 * Every proposal shares CanProceed as its external test. That test only evaluates resources for
 * ThisTurnsActions[0] and hands the cached answer to the others. AddGroundUnitRequirements fills
 * the ground-unit batches and the loaded assault ships that DispatchGroundUnits later turns into
 * proposals.
 */
using System;
using System.Collections.Generic;
using Armada2526.Campaign;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Cydato;

namespace Armada2526.CampaignAI
{
	[Serializable]
	class PlanAttack : Plan
	{
		/// <summary>
		/// Without immediate dispatch, the gathering point is the AI player's colony that
		/// FindBestMin scores best by path turns to the target, using MoveCaps(4, 0) and avoiding
		/// unstable wormholes.
		/// </summary>
		public PlanAttack(Colony target,float priority, bool immediateDispatch, float airStrengthNeeded) : base(target.Pos, priority) 
		{
			TargetColony = target;
			// Recorded so ShouldAbort can drop the plan if the colony changes hands.
			TargetOwner = target.ControllingPlayer;
			ImmediateDispatch = immediateDispatch;
			AirToAirValueNeeded = airStrengthNeeded;
			if (!immediateDispatch)
			{
				Player p = AIPlayer.Current.Player;
				MoveCaps mc = new MoveCaps(4, 0);
				Colony c = AIUtils.FindBestMin<Colony>(Colony.ColoniesOf(p), delegate(Colony x) { return PathManager.GetTurns(x.Pos, Target, p, mc, MovePath.MovementRestriction.NoUnstableWormholes);});
				SourceSquare = c.Pos;
			}
		}

		public Colony TargetColony { get; private set; }
		public Player TargetOwner { get; private set; }
		public SPos SourceSquare  { get; protected set; }
		public Phase CurrentPhase { get; private set; }
		public bool ImmediateDispatch  { get; protected set; }
		public float AirToAirValueNeeded { get; protected set; }
		public float GroundAttackValueNeeded { get; set; }
		public int AttackTurn { get; set; }
		public bool IsRaid { get; set; }
		
		public override string PlanName  
		{
			get { return "Attack Colony At " + Target.LocationName + " From  " + (ImmediateDispatch? "Anywhere " : SourceSquare.LocationName); }
		}
		public override bool Aborted 
		{
			// Finished counts Aborting as well, so an aborted plan is both Aborted and Finished.
			get {return CurrentPhase == Phase.Aborting;}
		}
		public override bool Finished 
		{
			get {return CurrentPhase == Phase.Aborting || CurrentPhase == Phase.Finished;}
		}

		/// <summary>
		/// Filled by AddGroundUnitRequirements and read by DispatchGroundUnits, one
		/// load-and-dispatch proposal per entry.
		/// </summary>
		List<GroundUnitSet> GroundUnitSets = new List<GroundUnitSet>();
		/// <summary>
		/// Stays null until AddGroundUnitRequirements runs, which is why DispatchGroundUnits checks
		/// for null.
		/// </summary>
		List<Ship> LoadedAssaultShipList;

		/// <summary>
		/// One batch of Num ground units of one type to be loaded at Pos, with the cargo item built
		/// up front from the type.
		/// </summary>
		[Serializable]
		class GroundUnitSet
		{
			public GroundUnitType Type;
			public CargoItem Cargo;
			public SPos Pos;
			public int Num;

			public GroundUnitSet(SPos source, GroundUnitType gt, int num)
			{
				Type = gt;
				Pos = source;
				Num = num;
				Cargo = new CargoItem(gt);
			}
		}
		/// <summary>
		/// Covers strengthNeeded first with ground units from colonies under empty ships, then with
		/// ships that already carry cargo. It then lowers both air and ground requirements by
		/// reduceGAFactor times the fleet's totals, scaled by planned units over ship count, and
		/// clamps both at zero. Example: 4 ships with total air 20, factor 0.5 and 2 units planned
		/// lower the air need by 20*0.5*2/4 = 5.
		/// </summary>
		public void AddGroundUnitRequirements(float strengthNeeded, List<Ship> ships, float reduceGAFactor)
		{

			List<Ship> loadedShips = new List<Ship>();
			List<Ship> unLoadedShips = new List<Ship>();
			foreach (Ship s in ships)
			{
				if (s.Cargo == null)
					unLoadedShips.Add(s);
				else
					loadedShips.Add(s);
			}

			// Empty ships are grouped by square with the largest group first, so the biggest stack
			// of transports supplies units before smaller ones.
			List<List<Ship>> shipGroups = unLoadedShips.Group((s1,s2) => s1.Pos == s2.Pos);
			shipGroups.Sort((x,y) => -Comparer<int>.Default.Compare(x.Count,y.Count));
			
			int positionsUsed = 0;

			foreach (List<Ship> yl in shipGroups)
			{
				Colony c = Colony.GetColonyAt(yl[0].Pos);
				List<Pair<GroundUnitType,int>> guiList = c.GetTransportableGroundByValue();
				foreach (Pair<GroundUnitType,int> gte in guiList)
				{
					// Example: strength 10 and unit value 4 ask for 3 units; if the colony has
					// only 2, both are taken and strength drops to 10 - 8 = 2.
					int needed = Utils.DivideRoundingUp(strengthNeeded, PolicyManager.GetValueOfGroundUnit(gte.first)); 
					
					if (needed > gte.second)
						needed = gte.second;

					GroundUnitSet gs = new GroundUnitSet(c.Pos, gte.first, needed);
					GroundUnitSets.Add(gs);
					positionsUsed += needed;
					// Strength can go negative here, which ends both loops.
					strengthNeeded -= PolicyManager.GetValueOfGroundUnit(gte.first)*needed;
					if (strengthNeeded <= 0)
						break;
				}
				if (strengthNeeded <= 0)
					break;
			}
			LoadedAssaultShipList = new List<Ship>();
			foreach (Ship s in loadedShips)
			{
				// Tested before subtracting, so loaded ships are added one at a time until the
				// remaining strength is covered.
				if (strengthNeeded <= 0)
					break;
				strengthNeeded -= PolicyManager.GetValueOfGroundUnit(s.Cargo.GroundUnit);
				LoadedAssaultShipList.Add(s);
			}


			float totalAir = 0;
			float totalGround = 0;
			
			foreach (Ship s in ships)
			{
				totalAir += PolicyManager.GetMaxAirCombatValue(s.Type);
				totalGround += PolicyManager.GetMaxGroundAttackValue(s.Type);
			}

			// positionsUsed counts ground units planned, not ships loaded.
			AirToAirValueNeeded -= totalAir * reduceGAFactor * positionsUsed / ships.Count;
			GroundAttackValueNeeded -= totalGround * reduceGAFactor * positionsUsed / ships.Count;

			if (AirToAirValueNeeded < 0)
				AirToAirValueNeeded = 0;
			if (GroundAttackValueNeeded < 0)
				GroundAttackValueNeeded = 0;

		}
		
		
		/// <summary>
		/// The goto jumps let a phase change take effect in the same turn. inPosition is computed
		/// once, so Gathering and Dispatch cannot bounce back and forth. With immediate dispatch,
		/// Gathering always moves straight to Dispatch.
		/// </summary>
		public override void SetActions()
		{
			ThisTurnsActions.Clear();
			bool inPosition = ShipsInPosition(); 

			switch (CurrentPhase)
			{
				case Phase.GatheringShips:
					if (inPosition)
					{
					    CurrentPhase = Phase.Dispatch;
						goto case Phase.Dispatch;
					}
					GatherShips();
					break;
				case Phase.Dispatch:
					if (!inPosition)
					{
						CurrentPhase = Phase.GatheringShips;
						goto case Phase.GatheringShips;
					}
					DispatchShips();
					break;
				case Phase.MovingToDestination:
					if (AllShipsArrived())
					{
						CurrentPhase = Phase.Attacking;
						goto case Phase.Attacking;
					}
					ScheduleShips();
					break;
				case Phase.Attacking:
					KeepAssignedShips(true);
					break;
			}
		}

		/// <summary>
		/// Drops the plan if no ships remain, the target colony was replaced or changed owner, or
		/// there is no war and relations do not favour attacking. Before departure it also aborts
		/// if another player holds the source colony. After departure it aborts when ground attack
		/// is still needed but no assigned ship has ground attack or is an assault ship carrying a
		/// ground unit.
		/// </summary>
		public override bool ShouldAbort()
		{
			if (AssignedShips.Count == 0)
				return true;
			Colony c = Colony.GetColonyAt(Target);
			if (c == null)
				return true;
			if (c.ControllingPlayer != TargetOwner)
				return true;
			if (c != TargetColony)
				return true;
			if (!Game.Diplomacy.AtWar(AIPlayer.Current.Player, c.ControllingPlayer) && !AIPlayer.Current.Relations.ShouldAttack(c.ControllingPlayer))
				return true;

			if (CurrentPhase == Phase.GatheringShips || CurrentPhase == Phase.Dispatch)
			{
				if (!ImmediateDispatch)
				{
					c = Colony.GetColonyAt(SourceSquare);
					if (c != null && c.ControllingPlayer != AIPlayer.Current.Player)
						return true;
				}
			}
			if (GroundAttackValueNeeded > 0 && (CurrentPhase == Phase.MovingToDestination || CurrentPhase == Phase.Finished || CurrentPhase == Phase.Attacking))
			{
				foreach (Ship s in AssignedShips)
				{
					if (s.Type.GroundAttack > 0)
						return false;
					if (s.Cargo != null && s.Cargo.CargoType == CargoItem.ItemType.GroundUnit && s.Type.Has(CapabilityType.AssaultShip))
						return false;
				}
				return true;
				
			}
			return false;
		}

		/// <summary>
		/// Only Dispatch moves the phase forward here; the move out of Gathering happens in
		/// SetActions. An empty action list, or a first action that cannot proceed, sends the plan
		/// to Aborting. In MovingToDestination the ships are still remembered after an abort.
		/// </summary>
		public override void PostAllocation()
		{
			if (ThisTurnsActions.Count == 0)
			{
				CurrentPhase = Phase.Aborting;
				return;
			}
			switch (CurrentPhase)
			{

				case Phase.GatheringShips:
					if (!ThisTurnsActions[0].CanProceed())
					{
						CurrentPhase = Phase.Aborting;
						return;
					}
					RememberAssignedShips();
					break;
				case Phase.Dispatch:
					if (ThisTurnsActions[0].CanProceed())
					{
						CurrentPhase = Phase.MovingToDestination;
						RememberAssignedShips();
						break;
					}
					CurrentPhase = Phase.Aborting;
					break;
				case Phase.MovingToDestination:
					if (!ThisTurnsActions[0].CanProceed())
					{
						CurrentPhase = Phase.Aborting;
					}
					RememberAssignedShips();
					break;
				case Phase.Attacking:
					CheckFinishedAfterArrived();
					RememberAssignedShips();
					break;
			}
		}
		public override string GetMonitorString(string derivedInfo)
		{
			string s;
			if (ImmediateDispatch)
				s = "Immediate Dispatch:  Current Phase = " + CurrentPhase;
			else
				s = "Base = " + SourceSquare.LocationName + "  Current Phase = " + CurrentPhase;
		    return base.GetMonitorString(s+derivedInfo);
		}
		/// <summary>
		/// Empty here; called on each Attacking turn before the assigned ships are remembered.
		/// </summary>
		protected virtual void CheckFinishedAfterArrived()
		{
		}
		/// <summary>
		/// With immediate dispatch, a coordinated attack is proposed only while air or ground
		/// strength is still needed, plus any ground-unit moves; if neither applies, no actions are
		/// added and PostAllocation aborts. Otherwise a single escorted move from SourceSquare
		/// carries the combined air and ground need.
		/// </summary>
		protected virtual void DispatchShips()
		{
			if (ImmediateDispatch)
			{
				if (AirToAirValueNeeded > 0 || GroundAttackValueNeeded > 0)
				{
					// Turns left until the attack: AttackTurn 12 at turn 9 gives 3.
					ProposeCoordinatedAttackAction p = new ProposeCoordinatedAttackAction(Target, Priority, AirToAirValueNeeded, AttackTurn - Game.CurrentTurn, IsRaid);
					p.GroundAttackNeeded = GroundAttackValueNeeded;
					p.ExternalProceedTest = CanProceed;
					AIPlayer.Current.AddProposedAction(p);
					ThisTurnsActions.Add(p);
				}
				DispatchGroundUnits();
			}
			else
			{
				float valueNeeded = AirToAirValueNeeded + GroundAttackValueNeeded;
			
				ProposedMoveEscortsAction pma = new ProposedMoveEscortsAction(SourceSquare, Target, Priority, valueNeeded);
				pma.ExternalProceedTest = CanProceed;

				AIPlayer.Current.AddProposedAction(pma);
				ThisTurnsActions.Add(pma);
			}
			ProposedAction.MakeMutuallyDependent(ThisTurnsActions);

		}

		/// <summary>
		/// Already-loaded assault ships go in one move proposal that needs every one of them. Each
		/// planned batch gets a load-and-dispatch proposal that requires the AssaultShip capability
		/// and values ships as slow assault ships.
		/// </summary>
		protected void DispatchGroundUnits()
		{

			if (LoadedAssaultShipList != null && LoadedAssaultShipList.Count > 0)
			{

				ProposeCoordinatedMoveFromList p = new ProposeCoordinatedMoveFromList(Target, Priority, AttackTurn - Game.CurrentTurn, LoadedAssaultShipList);
				p.MaxShipsNeeded = LoadedAssaultShipList.Count;
				p.Valuer = new PolicyManager.ShipValuer((Ship x) => PolicyManager.GetShipPowerValue(x.Type, ShipCategory.AssaultShip, ShipSpeedCategory.Slow));
				p.ExternalProceedTest = CanProceed;

				AIPlayer.Current.AddProposedAction(p);
				ThisTurnsActions.Add(p);

			}
			foreach (GroundUnitSet gus in GroundUnitSets)
			{
				ProposeCoordinatedLoadAndDispatch p = new ProposeCoordinatedLoadAndDispatch(gus.Pos, Target, Priority, AttackTurn - Game.CurrentTurn, gus.Num, gus.Cargo);
				p.SetRequiredCapability(CapabilityType.AssaultShip, 0);
				p.Valuer = new PolicyManager.ShipValuer((Ship x) => PolicyManager.GetShipPowerValue(x.Type, ShipCategory.AssaultShip, ShipSpeedCategory.Slow));
				p.ExternalProceedTest = CanProceed;
				AIPlayer.Current.AddProposedAction(p);
				ThisTurnsActions.Add(p);
			}


		}
		/// <summary>
		/// Ships gather at SourceSquare with a minimum speed of 4. Importance is the target's
		/// defence value plus 100.
		/// </summary>
		protected virtual void GatherShips()
		{
			int travelTurns = 1000;
			float importance = PolicyManager.ColonyDefenceValue(TargetColony);
			importance += 100;
			ProposedGatherGroundAttackShipsAction propAction = new ProposedGatherGroundAttackShipsAction(SourceSquare, Priority, importance, travelTurns);
			propAction.MinSpeed = 4;
			propAction.ExternalProceedTest = CanProceed;
			AIPlayer.Current.AddProposedAction(propAction);
			ThisTurnsActions.Add(propAction);
		}



		/// <summary>
		/// Outside immediate dispatch, at least one ship must be assigned and every assigned ship
		/// must sit on SourceSquare.
		/// </summary>
		private bool ShipsInPosition()
		{
			if (ImmediateDispatch)
				return true;
			if (AssignedShips.Count == 0)
				return false;
			foreach(Ship s in AssignedShips)
			{
				if (s.Pos != SourceSquare)
					return false;
			}
			return true;
		}


		/// <summary>
		/// Ships whose fleets are busy are kept as they are, while idle ones are grouped by square
		/// and type. A group moves once its path length would land it on or after AttackTurn, and
		/// holds otherwise. Example: at turn 5 with AttackTurn 10, a 3-turn path (arriving at 8)
		/// holds and a 5-turn path (arriving at 10) moves. Groups with no path (-1) get no
		/// proposal.
		/// </summary>
		private void ScheduleShips()
		{
			float totalCost = 0;

			List<Ship> shipsToKeep = new List<Ship>();
			List<Ship> unstoppedShips = new List<Ship>();

			foreach (Ship s in AssignedShips)
			{
				if (s.Fleet.IsWaitingForOrders())
					unstoppedShips.Add(s);
				else
					shipsToKeep.Add(s);
				totalCost += s.Type.ConstructionCost;
			}
			// Priority is raised by the construction cost of all assigned ships, so a costlier
			// fleet in transit outbids other uses.
			float movingPriority = Priority + totalCost;
			if (shipsToKeep.Count > 0)
			{
				ProposedKeepShipsAction propAction = new ProposedKeepShipsAction(movingPriority, 0, shipsToKeep, Target);
				propAction.ExternalProceedTest = CanProceed;
				AIPlayer.Current.AddProposedAction(propAction);
				ThisTurnsActions.Add(propAction);
			}
			if (unstoppedShips.Count == 0)
				return;
			List<List<Ship>> posShips = unstoppedShips.Group((x,y) => x.Pos == y.Pos);
			foreach (List<Ship> ps in posShips)
			{
				List<List<Ship>> typShips = ps.Group ((x,y) => x.Type == y.Type);
				foreach (List<Ship> s in typShips)
				{
					Ship s0 = s[0];
					MoveCaps moveCaps = new MoveCaps(s0.Type, s0.ControlPlayer);
					MovePath.MovementRestriction mr = MovePath.MovementRestriction.NoUnstableWormholes;
					int turns = PathManager.GetTurns(s0.Pos, Target, s0.ControlPlayer, moveCaps, mr);
					if (turns != -1)
					{
						if (turns + Game.CurrentTurn >= AttackTurn)
						{
							ProposedMoveShipListAction propAction = new ProposedMoveShipListAction(movingPriority, s.Count, s, Target);
							propAction.ExternalProceedTest = CanProceed;
							AIPlayer.Current.AddProposedAction(propAction);
							ThisTurnsActions.Add(propAction);
						}
						else
						{
							ProposedKeepShipsAction propAction = new ProposedKeepShipsAction(movingPriority, 0, s, Target);
							propAction.MinimumShipsNeeded = s.Count;
							propAction.ExternalProceedTest = CanProceed;
							AIPlayer.Current.AddProposedAction(propAction);
							ThisTurnsActions.Add(propAction);
						}
					}
					
				}
			}
			KeepLoadedShipsLoaded(unstoppedShips, movingPriority);
			ProposedAction.MakeMutuallyDependent(ThisTurnsActions);
		}
		/// <summary>
		/// Idle ships carrying ground units get one keep-loaded proposal per square.
		/// </summary>
		protected void KeepLoadedShipsLoaded(List<Ship> ships, float priority)
		{
			List<Ship> assaultShips = new List<Ship>();
			foreach (Ship s in ships)
			{
				if (s.Cargo != null && s.Cargo.CargoType == CargoItem.ItemType.GroundUnit)
					assaultShips.Add(s);
			}
			if (assaultShips.Count == 0)
				return;
			
			List<List<Ship>> posShips = assaultShips.Group((x,y) => x.Pos == y.Pos);
							
			foreach (List<Ship> l in posShips)
			{
				ProposeKeepShipsLoadedAction a = new ProposeKeepShipsLoadedAction(priority, l[0].Pos, l );
				a.ExternalProceedTest = CanProceed;
				AIPlayer.Current.AddProposedAction(a);
				ThisTurnsActions.Add(a);
			}
		}



		/// <summary>
		/// Only the first action of the turn recomputes the answer, gathering ships from every ship
		/// action except unload actions. Every other action returns the cached okToProceed, so the
		/// first action's test must run before the others for their answer to be current.
		/// </summary>
		protected bool CanProceed(ProposedShipAction pa)
		{
			if (pa != ThisTurnsActions[0])
				return okToProceed;
			List<Ship> AllAssignedShips = new List<Ship>();

			foreach (ProposedAction paAction in  ThisTurnsActions)
			{
				ProposedShipAction p = paAction as ProposedShipAction;
				if (p != null && !(paAction  is ProposedUnloadShipsAction))
					AllAssignedShips.AddRange(p.AssignedShips);
			}

			okToProceed = HasSufficientResourcesToProceed (AllAssignedShips);
			return okToProceed;
		}

		
		/// <summary>
		/// Cache written by CanProceed; false until the first evaluation.
		/// </summary>
		private bool okToProceed;
		/// <summary>
		/// Fails when there are no ships or air value falls short. If ship ground attack alone is
		/// not enough, assault ships add their cargo's value, or, when empty at one of the player's
		/// colonies, the best transportable unit that fits. Example: need 10, ships give 6, cargo
		/// adds 3 and an empty ship's best fit adds 2, reaching 11.
		/// </summary>
		protected virtual bool HasSufficientResourcesToProceed(List<Ship> ships)
		{
			if (ships.Count == 0)
				return false;
			float airValues = ExpectedBattleResults.TotalAirValue(ships);
			if (airValues < AirToAirValueNeeded)
				return false;
			float groundValues = ExpectedBattleResults.TotalGroundAttackValue(ships);
			if (groundValues >= GroundAttackValueNeeded)
				return true;

			foreach (Ship s in ships)
			{
				if (s.Type.Has(CapabilityType.AssaultShip))
				{
					if (s.Cargo != null && s.Cargo.CargoType == CargoItem.ItemType.GroundUnit)
					{
						groundValues += PolicyManager.GetValueOfGroundUnit(s.Cargo.GroundUnit);
					}
					else
					{
						Colony c = Colony.GetColonyAt(s.Pos);
						if (c != null && c.ControllingPlayer == AIPlayer.Current.Player)
						{
							float bestGroundValue = 0;
							foreach(GroundUnitType gt in c.GroundUnits)
							{
								if (gt.Transportable && gt.TransportSize <= s.Type.TransportCapacity)
								{
									float curVal = PolicyManager.GetValueOfGroundUnit(gt);
									if (curVal > bestGroundValue)
										bestGroundValue = curVal;
								}
							}
							groundValues += bestGroundValue;
						}
					}
				}
			}
			if (groundValues >= GroundAttackValueNeeded)
				return true;

			return false;
		}



		/// <summary>
		/// Aborting is reported as both Aborted and Finished; Finished is reported only as
		/// Finished.
		/// </summary>
		public enum Phase {GatheringShips, Dispatch, MovingToDestination, Attacking, Finished, Aborting};
	}
}

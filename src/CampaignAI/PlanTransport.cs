using System;
using System.Collections.Generic;
using Armada2526.Campaign;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;

namespace Armada2526.CampaignAI {
    /// <summary>
    /// Complex Plan that distributes a limited amount of a single cargo
    /// resource from one colony to another.
    /// </summary>
    [Serializable()]
    class PlanTransport : Plan {
        public PlanTransport(SPos source, SPos destination, CargoItem ci, int amount, float priority)
            : base(destination, priority) {
            Source = source;
            Cargo = ci;
            Amount = amount;
            // Every plan starts by gathering transports at the source.
            CurrentPhase = Phase.GatheringTransports;
        }

        public enum Phase {
            GatheringTransports,
            Dispatch,
            MovingToDestination,
            Unloading,
            Finished,
            Aborting
        }

        //The source of the cargo (destination is stored in the base class)
        public SPos Source { get; protected set; }
        //The amount of cargo to transport
        public int Amount { get; set; }
        //The type of cargo to transport
        public CargoItem Cargo { get; protected set; }
        //Current phase
        public Phase CurrentPhase { get; protected set; }
        //Whether work has been completed or plan aborted.
        public override bool Finished {
            // Aborting counts as finished, so callers see an aborted plan as done as well as
            // aborted.
            get { return CurrentPhase == Phase.Aborting || CurrentPhase == Phase.Finished; }
        }
        //Whether work has been aborted
        public override bool Aborted {
            get { return CurrentPhase == Phase.Aborting; }
        }
        /// <summary>
        /// Returned the maximum number of transports allocated to
        /// the plan. If we allocate some more but then lose some,
        /// we only need the ones we currently have AND the ones
        /// we lost to accomplish out goals.  This helps prevent 
        /// transportation plans from 'chasing each other tail'.
        /// </summary>
        public int MaxTransportsAllocated { get; protected set; }
        /// <summary> If this plan was spawned off another fleet, it's copied here, 
        /// to help plan the eventual destination of the spawned fleet.</summary>
        public Fleet BaseFleet { get; set; }

        public override string PlanName {
            get {
                return "Transport From  " + Source.LocationName +
                       "To " + Target.LocationName +
                       " : " + Amount + " " + Cargo.ToString();
            }
        }

        public override string GetMonitorString(string derivedInfo) {
            string info = "Current Phase = " + CurrentPhase;
            return base.GetMonitorString(info + derivedInfo);
        }

        public override void SetActions() {
            ThisTurnsActions.Clear();
            // Position is checked before the switch, so both gathering and dispatch act on the
            // same snapshot.
            bool transportsInPosition = TransportsInPosition();
            switch (CurrentPhase) {
            case Phase.GatheringTransports:
                if (transportsInPosition) {
                    CurrentPhase = Phase.Dispatch;
                    // Falls straight into dispatch in the same turn once the transports are in
                    // place, rather than losing a turn.
                    goto case Phase.Dispatch;
                } else
                    GatherTransports();
                break;
            case Phase.Dispatch:
                // If transports leave or are lost after gathering, the plan drops back to
                // gathering instead of dispatching a partial group.
                if (!transportsInPosition) {
                    CurrentPhase = Phase.GatheringTransports;
                    GatherTransports();
                } else
                    LoadAndDispatchShips();
                break;
            case Phase.MovingToDestination:
                if (ShipsArrived()) {
                    CurrentPhase = Phase.Unloading;
                    // Unloading starts in the arrival turn itself.
                    goto case Phase.Unloading;
                } else
                    KeepAssignedShips();
                break;
            case Phase.Unloading:
                UnloadShips();
                break;
            }
        }

        public override void PostAllocation() {
            switch (CurrentPhase) {
            case Phase.GatheringTransports:
                CountTransports();
                // ThisTurnsActions[0] is the transport action added first by SetActions. These
                // phases rely on that order, and on the list never being empty here.
                if (!ThisTurnsActions[0].CanProceed())
                    CurrentPhase = Phase.Aborting;
                RememberAssignedShips();
                break;
            case Phase.Dispatch:
                CountTransports();
                if (ThisTurnsActions[0].CanProceed()) {
                    CurrentPhase = Phase.MovingToDestination;
                    //We've 'split-up' the detach move and load actions 
                    //of LoadAndDispatchShipsAction.  For clarity in other code, 
                    //we want to go back to 'one action == one transport type/client'
                    //arrangement, but we only want to adjourn combat turns 
                    //between the two different types of actions.
                    RememberAssignedShips();
                } else
                    CurrentPhase = Phase.Aborting;
                break;
            case Phase.MovingToDestination:
                if (!ThisTurnsActions[0].CanProceed())
                    CurrentPhase = Phase.Aborting;
                RememberAssignedShips();
                break;
            case Phase.Unloading:
                //Note that this class can't tell by itself whether we arrived too late
                //and need to abort.  Higher logic may have to abort this plan.
                //Or, if we really can do something at the target, 
                //we may want to try something else,
                //but still send the transports so they don't idle there.
                if (ThisTurnsActions.Count == 0)
                    CurrentPhase = Phase.Aborting;
                else
                    CurrentPhase = Phase.Finished;
                break;
            }
        }

        public override bool ShouldAbort() {
            Colony colony = Colony.GetColonyAt(Target);
            if (colony == null || colony.ControllingPlayer != AIPlayer.Current.Player)
                return true;
            // The source must still be ours only until the cargo has left it. Once the ships are
            // moving, only the destination matters.
            if (CurrentPhase == Phase.GatheringTransports ||
                CurrentPhase == Phase.Dispatch) {
                colony = Colony.GetColonyAt(Source);
                if (colony == null || colony.ControllingPlayer != AIPlayer.Current.Player)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Immediately gives the ships being tracked by this plan direct orders,
        /// instead of wading through the usual artificial issuing of orders and them
        /// immediately sending the ships out.
        /// </summary>
        public void ImmediateAssign(List<Ship> newShips) {
            List<int> newShipTags = new List<int>(newShips.Count);
            for (int i = 0; i < newShips.Count; i++)
                newShipTags.Add(newShips[i].GetOrderTag());
            Order.SwitchToImmediateOrders();
            Order.ClearOrders();
            // Only the first ship's position is checked, so every ship in newShips is assumed to
            // share it, and the list must not be empty.
            if (newShips[0].Pos == Source) {
                // Ships at the source are loaded and sent only if they start the plan or join
                // while it is moving. Arrivals during gathering wait for the normal cycle.
                if (AssignedShips.Count == 0 ||
                    CurrentPhase == Phase.MovingToDestination) {
                    Order.AddLoadOrder(Source, newShipTags, Cargo);
                    Order.AddMoveOrder(Target, newShipTags,
                        MovePath.MovementRestriction.NoUnstableWormholes, 0);
                    if (AssignedShips.Count == 0)
                        CurrentPhase = Phase.MovingToDestination;
                }
            } else {
                Order.AddMoveOrder(Source, newShipTags,
                    MovePath.MovementRestriction.NoUnstableWormholes, 0);
            }
            // Immediate mode is switched back to normal after execution, so later orders are not
            // issued immediately.
            Order.ExecuteOrders(true);
            Order.RevertToNormalOrders();
            AssignedShips.AddRange(newShips);
            // Ships assigned this way count toward the maximum straight away, outside
            // CountTransports.
            MaxTransportsAllocated += newShips.Count;
        }

        /// <summary>
        /// Checks to see if the transports have been gathered to begin the
        /// real operation
        /// </summary>
        protected virtual bool TransportsInPosition() {
            int shipsHere = 0;
            foreach (Fleet fleet in Fleet.InSquare(AIPlayer.Current.Player, Source)) {
                foreach (Ship ship in fleet) {
                    if (ship.Type.TransportCapacity > 0)
                        shipsHere++;
                }
            }
            if (AssignedShips.Count == 0) {
                // With no ships assigned yet, the plan proceeds with one ship per unit of Amount,
                // or with at least half of all our transports if some are present.
                if (shipsHere >= Amount)
                    return true;
                else if (shipsHere > 0 &&
                    shipsHere >= AIPlayer.Current.ResourceManager.TotalTransports / 2)
                    return true;
                else
                    return false;
            } else {
                // Once ships are assigned, all of them, not just transports, must be at the
                // source.
                foreach (Ship ship in AssignedShips)
                    if (ship.Pos != Source)
                        return false;
                return true;
            }
        }

        /// <summary>
        /// Gets enough transports to do the job.
        /// </summary>
        protected virtual void GatherTransports() {
            ProposedGatherTransportsAction getTransports =
                new ProposedGatherTransportsAction(1, 1, Amount, Source, Priority);
            AIPlayer.Current.AddProposedAction(getTransports, AutoManagePlan);
            ThisTurnsActions.Add(getTransports);
            float escortStrengthNeeded = CalcEscortStrengthNeeded();
            ProposeGatherEscortsAction escorts =
                new ProposeGatherEscortsAction(Source, Priority / 4, escortStrengthNeeded);
            escorts.MakeDependentOn(getTransports);
            escorts.MinSpeed = (int)AIPlayer.Current.ResourceManager.AverageTransportSpeed;
            AIPlayer.Current.AddProposedAction(escorts, AutoManagePlan);
            ThisTurnsActions.Add(escorts);
        }

        protected virtual float CalcEscortStrengthNeeded() {
            float totalValue = Priority;
            //Value transport cargo based on size AND value.
            int numTransports = Math.Min(Amount, AIPlayer.Current.ResourceManager.TotalTransports);
            int lookAhead = AIPlayer.Current.GlobalDirector.Strategy.Lookahead;
            totalValue += PolicyManager.GetCargoValue(Cargo, Amount, lookAhead);
            //Value transports themselves as potential 'plan damage'
            totalValue += numTransports * AIPlayer.Current.ResourceManager.AverageTransportValue;
            // Escort strength is a fifth of the total at stake. For example, 100 priority, 300
            // cargo value and 4 transports worth 50 each give 600, which needs 120 escort
            // strength.
            float escortValue = totalValue / 5;
            return escortValue;
        }

        protected virtual void LoadAndDispatchShips() {
            ProposedLoadAndDispatchAction loadShips =
                new ProposedLoadAndDispatchAction(Cargo, Amount, Source, Target, 1,
                Priority);
            AIPlayer.Current.AddProposedAction(loadShips, AutoManagePlan);
            ThisTurnsActions.Add(loadShips);
            float escortStrengthNeeded = CalcEscortStrengthNeeded();
            ProposedMoveEscortsAction escorts =
                new ProposedMoveEscortsAction(Source,
                Target, Priority / 2, escortStrengthNeeded);
            escorts.MakeDependentOn(loadShips);
            // Escorts are given one turn of slack over the transports' travel time. The travel
            // time can be Int32.MaxValue, and adding 1 to it overflows.
            escorts.MaxTurnLimit = TransportTurnsToDestination() + 1;
            AIPlayer.Current.AddProposedAction(escorts, AutoManagePlan);
            ThisTurnsActions.Add(escorts);
        }

        protected override void KeepAssignedShips() {
            List<Ship> loadedShips = new List<Ship>();
            List<Ship> emptyShips = new List<Ship>();
            /* We need the ships we assigned to stick around near the target
             * until they are needed.  Assign a fleet to guard them.  */
            foreach (Ship ship in AssignedShips) {
                if (ship.Cargo != null)
                    loadedShips.Add(ship);
                else
                    emptyShips.Add(ship);
            }
            ProposedKeepShipsAction loadedAction = null;
            if (loadedShips.Count > 0) {
                // Loaded and empty ships are kept in separate actions, so each action covers one
                // kind of transport.
                loadedAction = new ProposedKeepShipsAction(Priority, 0, loadedShips,
                Target);
                AIPlayer.Current.AddProposedAction(loadedAction, AutoManagePlan);
                ThisTurnsActions.Add(loadedAction);
            }
            if (emptyShips.Count > 0) {
                ProposedKeepShipsAction emptyAction =
                    new ProposedKeepShipsAction(Priority, 0, emptyShips,
                    Target);
                AIPlayer.Current.AddProposedAction(emptyAction, AutoManagePlan);
                ThisTurnsActions.Add(emptyAction);
                /*Make the empty guys join the loaded ones so that they move
                * together, not independently.*/
                if (loadedAction != null)
                    emptyAction.MakeDependentOn(loadedAction);
            }
        }

        /// <summary>
        /// Simply returns whether the ships have arrived at their destination in
        /// preparation for unloading.  This is checked by seeing whether each
        /// assigned ship has arrived yet.
        /// </summary>              
        protected virtual bool ShipsArrived() {
            bool arrived = true;
            foreach (Ship ship in AssignedShips) {
                // Only ships still carrying this plan's cargo hold up arrival. Empty ships and
                // ships with other cargo are ignored, and no assigned ships means arrived.
                if (ship.Cargo != null && ship.Cargo.Equals(Cargo) && ship.Pos != Target) {
                    arrived = false;
                    break;
                }
            }
            return arrived;
        }

        /// <summary>
        /// Assigns the ships to the Unload nextAction
        /// </summary>
        protected virtual void UnloadShips() {
            Colony colony = Colony.GetColonyAt(Target);
            if (colony == null || colony.ControllingPlayer != AIPlayer.Current.Player) {
                CurrentPhase = Phase.Aborting;
                return;
            }
            List<Ship> assignedWithTarget = new List<Ship>(AssignedShips.Count);
            foreach (Ship ship in AssignedShips) {
                if (ship.Cargo != null && ship.Pos == Target)
                    assignedWithTarget.Add(ship);
            }
            if (assignedWithTarget.Count != 0) {
                ProposedUnloadShipsAction uload = new ProposedUnloadShipsAction(Priority,
                    Target, assignedWithTarget);
                AIPlayer.Current.AddProposedAction(uload, AutoManagePlan);
                ThisTurnsActions.Add(uload);
            }
        }

        /// <summary>
        /// Handy for estimating the time for the transports we are
        /// planning to get.  Returns high number if we don't have
        /// any transports.
        /// </summary>
        protected int TransportTurnsToDestination() {
            Player player = AIPlayer.Current.Player;
            List<Ship> transports =
                new List<Ship>(AIHelper.EnumerateTransports(Source, player));
            if (transports.Count == 0)
                return Int32.MaxValue;
            MoveCaps moveCaps = new MoveCaps(transports, player);
            const MovePath.MovementRestriction restrict =
                MovePath.MovementRestriction.NoUnstableWormholes;
            int time = PathManager.GetTurns(Source, Target, player,
                moveCaps, restrict, 10f);
            if (time < 0)
                time = Int32.MaxValue;
            return time;
        }

        /// <summary>
        /// Counts the number of transports available on a given turn.
        /// </summary>
        protected void CountTransports() {
            int tCount = 0;
            foreach (ProposedAction prActn in ThisTurnsActions) {
                if (prActn is ProposedShipAction) {
                    ProposedShipAction prSActn = prActn as ProposedShipAction;
                    foreach (Ship ship in prSActn.AssignedShips) {
                        if (ship.Type.TransportCapacity > 0)
                            tCount++;
                    }
                }
            }
            //Based on the max number of ships we had, so we don't create a
            //'chasing each others tail' syndrome when we lose some ships.
            if (tCount > MaxTransportsAllocated)
                MaxTransportsAllocated = tCount;
        }
    }
}

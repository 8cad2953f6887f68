using System;
using System.Collections.Generic;
using Armada2526.Campaign;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;

namespace Armada2526.CampaignAI
{
    /// <summary>
    /// Colonize a given system -- a common task for the AI.
    /// A colonize plan will assign LoadColonyAndColonizeOrders
    /// to the commodity ship(s) selected, plus Escort and Keep
    /// orders to the escorts.
    /// </summary>
    [Serializable()]
    class PlanColonize : PlanTransport
    {
        #region Data members
        int _foundColonyLevel;              //< The type of ship necessary to found a colony
        bool _arkShipAllocated;
        #endregion

        #region Construction
        public PlanColonize(SPos source, SPos target, CargoItem ci, int pop, float priority)
                : base(source, target, ci, pop, priority)
        {
            FoundColonyLevel = CoreGame.Rules.FoundingLevelRequired(target, AIPlayer.Current.Player);
        }
        public int FoundColonyLevel { get { return _foundColonyLevel; } protected set { _foundColonyLevel = value; } }
        #endregion
        
        #region Properties
        public override string PlanName
        {
            get
            {
                return "Found Colony At " + Target.LocationName + " From  " + Source.LocationName + " : " + Amount + " " + Cargo.ToString();
            }
        }
        /// <summary>
        /// To avoid having the AI jump out and allocate ark-ship
        /// duty to a ship that is needed much later, we only
        /// allocate an ark ship once we have assembled the other items.
        /// </summary>
        public bool ArkShipAllocated { get { return _arkShipAllocated; } protected set { _arkShipAllocated = value; } }
        #endregion

        #region Virtual Function Overloading

        /// <summary>
        /// All plans will need some common post-allocation adjustments
        /// and checks.
        /// </summary>
        public override void PostAllocation()
        {
            #region PostAllocation()
            switch (CurrentPhase)
            {
                #region Post Gather

                case Phase.GatheringTransports:
                    CountTransports();
                    RememberAssignedShips();
                    // ThisTurnsActions[0] is the founding-ship gather action, added first in
                    // GatherTransports, so its outcome decides whether the whole plan can
                    // continue.
                    if (ThisTurnsActions[0].CanProceed() == false)
                    {
                        CurrentPhase = Phase.Aborting;
                        break;
                    }
                    
                    // Set only after a successful gather, so the ark ship is claimed once the rest
                    // of the group has been assembled.
                    ArkShipAllocated = true;
                    break;
                #endregion
                #region Post Dispatch
                case Phase.Dispatch:
                    CountTransports();
                    // ThisTurnsActions[0] is the ark move action added first in
                    // LoadAndDispatchShips; if it cannot proceed, the plan aborts rather than
                    // moving out without its founding ship.
                    if (ThisTurnsActions[0].CanProceed() == true)
                    {
                        CurrentPhase = Phase.MovingToDestination;
                        RememberAssignedShips();
                        ArkShipAllocated = true;
                    }
                    else
                    {
                        CurrentPhase = Phase.Aborting; ;
                    }
                    break;

                #endregion
                #region Post MovingToDestination

                case Phase.MovingToDestination:
                    if (ThisTurnsActions[0].CanProceed() == false)
                    {
                        CurrentPhase = Phase.Aborting;
                    }
                    // Assigned ships are remembered even when aborting, so the abort works on the
                    // current set.
                    RememberAssignedShips();
                    break;
                #endregion
                #region Post Unloading
                case Phase.Unloading:
                    // No actions this turn means UnloadShips neither founded a colony nor unloaded
                    // anything at the target.
                    if (ThisTurnsActions.Count == 0)
                    {
                        CurrentPhase = Phase.Aborting;
                    }
                    else if (ThisTurnsActions[0] is ProposedFoundColonyAction)
                    {
                        if (ThisTurnsActions[0].CanProceed() == false)
                        {
                            CurrentPhase = Phase.Aborting;
                        }
                        else
                        {
                            CurrentPhase = Phase.Finished;
                        }
                    }
                    else
                    {
                        CurrentPhase = Phase.Finished;
                    }
                    break;
                #endregion
            }
            #endregion
        }
        /// <summary>
        /// All plans have a method of determining if
        /// they should abort. If the target needs to
        /// be abandoned completely, or our table of available
        /// ships has been invalidated by capture/destruction
        /// then whatever at all is in the table should be aborted.
        /// </summary>
        /// <returns>True if we should abort</returns>
        public override bool ShouldAbort()
        {
            #region Do some basic checks first
            // Do some early sanity checks : make sure our source
            // and target are still under our control
            Star s = Game.sMap.GetStarAt(Target);
            // A target believed owned by another player ends the plan; an unowned target or one of
            // unknown ownership does not.
            if (s != null)
            {
                Player p = AIPlayer.Current.Player.PlayerBelievedToOwnStar(s.Index);
                if (p != null)
                {
                    if (p != AIPlayer.Current.Player)
                    {
                        return true;
                    }
                }
            }
            // The source colony matters only while ships are still being gathered there; after
            // dispatch, losing it no longer aborts the plan.
            if (CurrentPhase == Phase.GatheringTransports || CurrentPhase == Phase.Dispatch)
            {
                Colony c = Colony.GetColonyAt(Source);
                if (c == null || c.ControllingPlayer != AIPlayer.Current.Player)
                {
                    return true;
                }
            }
            // Once under way, losing every ship able to found at the required level makes the plan
            // pointless, so it aborts.
            if (CurrentPhase == Phase.MovingToDestination || CurrentPhase == Phase.Unloading)
            {
                // Do we still have an ARK ship?
                //
                bool found = false;
                foreach (Ship s1 in AssignedShips)
                {
                    if (s1.Type.Capabilities.CapabilityLevel(CapabilityType.FoundColony) >= FoundColonyLevel)
                    {
                        found = true;
                        break;
                    }
                }
                if (found == false)
                {
                    return true;
                }
            }
            #endregion
            return false;
        }
        /// <summary>
        /// Do we expect our transports to be in position for loading
        /// in the next-turn resolution phase
        /// </summary>
        /// <returns>True if we can expect to load up in the next resolution</returns>
        protected override bool TransportsInPosition()
        {
            // Ready to move out? We need to have a colonization ship,
            // and transports.
            //
            bool foundArk = false;
            int nonArkTransports = 0;
            int reqd = Amount;
            foreach (Fleet f in Fleet.InSquare(AIPlayer.Current.Player, Source))
            {
                foreach (Ship s in f)
                {
                    // The first qualifying founding ship is taken as the ark and is not also
                    // counted as a transport; any further founding-capable ships fall through to
                    // the transport test.
                    if (foundArk == false &&
                        s.Type.Capabilities.CapabilityLevel(CapabilityType.FoundColony) >= FoundColonyLevel)
                    {
                        foundArk = true;
                    }
                    else if (s.Type.TransportCapacity > 0)
                    {
                        nonArkTransports++;
                    }
                }
            }
            // Without a ship able to found the colony at the required level the group never counts
            // as ready, however many transports are present.
            if (foundArk == false) return false;
            // With nothing assigned yet, readiness is judged by numbers: enough transports for
            // Amount, or at least one transport and at least half the player's total. For example,
            // with 8 transports in total, 4 at the source is enough even if Amount is 6.
            if (AssignedShips.Count == 0)
            {
                if (nonArkTransports >= reqd) return true;
                if (nonArkTransports > 0 &&
                    nonArkTransports >= AIPlayer.Current.ResourceManager.TotalTransports / 2) return true;
                return false;
            }
            // Once ships are assigned, readiness only requires every assigned ship to be at the
            // source; the transport count is no longer checked.
            foreach (Ship s in AssignedShips) {
                if (s.Pos != Source) {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Subclasses may override for different behaviour, but
        /// here we assign to provide a single ark ship, plus
        /// transports and escorts, for this plan.
        /// </summary>
        protected override void GatherTransports()
        {
            // The founding ship is proposed first; the transport and escort gathers depend on it,
            // so they are only allocated when an ark ship is found.
            ProposedGatherShipsAction a = new ProposedGatherShipsAction(Source, Priority, 1, 1);
            a.SetCapabilityFilter(CapabilityType.FoundColony, FoundColonyLevel);
            
            AIPlayer.Current.AddProposedAction(a);
            ThisTurnsActions.Add(a);
            int r = Amount;
            ProposedGatherTransportsAction pt = null;
            // A zero or negative Amount gathers no transports, and the escorts then depend only on
            // the ark gather.
            if (r > 0)
            {
                pt = new ProposedGatherTransportsAction(1, 1, r, Source, Priority);
                AIPlayer.Current.AddProposedAction(pt);
                pt.MakeDependentOn(a);
                ThisTurnsActions.Add(pt);                
            }
            float rqd = CalcEscortStrengthNeeded();
            ProposeGatherEscortsAction gm = new ProposeGatherEscortsAction(Source, Priority, rqd);
            gm.MakeDependentOn(a);
            if (pt != null) gm.MakeDependentOn(pt);
            // Escorts slower than the average transport would fall behind the convoy.
            gm.MinSpeed = (int)AIPlayer.Current.ResourceManager.AverageTransportSpeed;
            AIPlayer.Current.AddProposedAction(gm);
            ThisTurnsActions.Add(gm);
        }
        /// <summary>
        /// Subclasses may override for different behaviour, but
        /// here we assign to provide some load-up and dispatch
        /// actions.
        /// </summary>
        protected override void LoadAndDispatchShips()
        {
            // The ark move comes first so that PostAllocation can test it as ThisTurnsActions[0].
            ProposeMoveArkShipAction a = new ProposeMoveArkShipAction(FoundColonyLevel, Source, Target, Priority);
            AIPlayer.Current.AddProposedAction(a);
            ThisTurnsActions.Add(a);
            int r = Amount;
            ProposedLoadAndDispatchAction pt = null;
            if (r > 0)
            {
                pt = new ProposedLoadAndDispatchAction(Cargo, r, Source, Target, 1, Priority);
                AIPlayer.Current.AddProposedAction(pt);
                pt.MakeDependentOn(a);
                ThisTurnsActions.Add(pt);
            }            
            float rqd = CalcEscortStrengthNeeded();
            ProposedMoveEscortsAction gm = new ProposedMoveEscortsAction(Source, Target, Priority, rqd);
            gm.MakeDependentOn(a);
            if (pt != null) gm.MakeDependentOn(pt);
            // Escorts get one turn more than the transports need to reach the target.
            gm.MaxTurnLimit = TransportTurnsToDestination()+1;
            AIPlayer.Current.AddProposedAction(gm);
            ThisTurnsActions.Add(gm);
        }
        /// <summary>
        /// Subclasses may override for different behaviour, but
        /// here we assign to provide division of the assigned
        /// ships into sensible piles for keeping/awaiting
        /// instructions from PostAllocation()
        /// </summary>
        protected override void KeepAssignedShips()
        {
            List<Ship> arks = new List<Ship>();
            List<Ship> transports = new List<Ship>();
            List<Ship> others = new List<Ship>();
            // Sort ships into piles
            foreach (Ship s in AssignedShips)
            {
                // The founding-capability test is done first, so an ark carrying cargo is held as
                // an ark, not as a transport.
                if (s.Type.Capabilities.CapabilityLevel(CapabilityType.FoundColony) >= FoundColonyLevel)
                {
                    arks.Add(s);
                    continue;
                }
                else if (s.Cargo != null)
                {
                    transports.Add(s);
                    continue;
                }
                others.Add(s);
            }
            // Put ships in hold, priority for arks, less priority
            // for transports.
            ProposedKeepShipsAction h1 = new ProposedKeepShipsAction(Priority, 1, arks, Target);
            AIPlayer.Current.AddProposedAction(h1);
            ThisTurnsActions.Add(h1);
            if (transports.Count > 0)
            {
                ProposedKeepShipsAction h2 = new ProposedKeepShipsAction(Priority, 0, transports, Target);
                AIPlayer.Current.AddProposedAction(h2);
                ThisTurnsActions.Add(h2);
                h2.MakeDependentOn(h1);
            }
            if (others.Count > 0)
            {
                ProposedKeepShipsAction h3 = new ProposedKeepShipsAction(Priority, 0, others, Target);
                AIPlayer.Current.AddProposedAction(h3);
                ThisTurnsActions.Add(h3);
                h3.MakeDependentOn(h1);
            }
        }
        /// <summary>
        /// Subclasses may override for different behaviour, but
        /// here we assign to provide some unload ship actions
        /// </summary>
        protected override void UnloadShips()
        {
            bool unloadingOurShips = false;
            Colony colony = Colony.GetColonyAt(Target);
            // A colony at the target owned by someone else means the target was taken first; the
            // plan aborts without proposing any actions.
            if (colony != null && colony.ControllingPlayer != AIPlayer.Current.Player)
            {
                // Uh oh. This must be a colonize plan where the target
                // has now been colonized, but somebody else - not
                // good! -- time to abort..
                CurrentPhase = Phase.Aborting;
                return;
            }
            ProposedFoundColonyAction foundColony = null;
            // A colony is founded only when the target is empty and the rules allow it at this
            // moment.
            if (colony == null && 
                Rules.FoundColonyRequirements.Met(Target, AIPlayer.Current.Player))
            {
                foundColony = new ProposedFoundColonyAction(Priority, Target, AIPlayer.Current.Player);
                AIPlayer.Current.AddProposedAction(foundColony);
                ThisTurnsActions.Add(foundColony);
                unloadingOurShips = true;
            }
            // Unloading is allowed into an existing colony of ours or one being founded this turn;
            // otherwise the plan drops back to waiting at the target.
            if (colony != null || unloadingOurShips)
            {
                // Colony established - allow them to unload
                List<Ship> haveCargo = new List<Ship>(AssignedShips.Count);
                foreach (Ship s in AssignedShips)
                {
                    if (s.Cargo == null) continue;
                    // Only ships that carry cargo and are already at the target are unloaded;
                    // stragglers are left for a later turn.
                    if (s.Pos != Target) continue;
                    haveCargo.Add(s);
                }
                if (haveCargo.Count > 0)
                {
                    ProposedUnloadShipsAction unloadAction = new ProposedUnloadShipsAction(Priority,
                        Target, haveCargo);
                    AIPlayer.Current.AddProposedAction(unloadAction);
                    ThisTurnsActions.Add(unloadAction);
                    // Unloading waits on the founding action when both are proposed in the same
                    // turn.
                    if (foundColony != null) unloadAction.MakeDependentOn(foundColony);
                }
            }
            else
            {
                // The requirements are not met yet, so the ships are held at the target and the
                // plan goes back to moving.
                CurrentPhase = Phase.MovingToDestination;
                KeepAssignedShips();
            }
        }
        #endregion
    }
}

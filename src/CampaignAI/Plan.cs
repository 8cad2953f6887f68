using System;
using System.Collections.Generic;

using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.CampaignAI;
using Armada2526.DebugAndTest;

namespace Armada2526.CampaignAI
{
    /// <summary>
    /// Saved with the game. Assigned ships are saved, but this turn's proposed actions are not.
    /// </summary>
    [Serializable]
    abstract class Plan
    {
        private float _priority;
        private SPos _target;
        private int _uniqueID;
        /// <summary>
        /// Static, so it is never part of a saved plan. It starts at 0 in each process unless it is
        /// set through NextUniqueID.
        /// </summary>
        private static int _nextUniqueID;

        /// <summary>
        /// Field initializers do not run when a plan is deserialized, so OnDeserialized gives this
        /// list a fresh empty instance.
        /// </summary>
        [NonSerialized]
        private List<ProposedAction> _thisTurnsActions = new List<ProposedAction>();
        private List<Ship> _assignedShips = new List<Ship>();

        public Plan(SPos target, float priority)
        {
            Priority = priority;
            Target = target;
            // Post-increment: the first plan gets ID 0 and leaves the counter at 1.
            _uniqueID = NextUniqueID++;
        }

        abstract public bool Finished { get; }
        abstract public bool Aborted { get; }       // tell when a plan has aborted itself under its own terms, so the AI can decide whether to make an alternative plan
        abstract public void SetActions();
        abstract public string PlanName { get; }

        public float Priority
        {
            get
            {
                return _priority;
            }
            set
            {
                _priority = value;
            }
        }
        public SPos Target
        {
            get
            {
                return _target;
            }
            // Protected, so only derived plans can retarget; everyone else can only read it.
            protected set
            {
                _target = value;
            }
        }
        public List<ProposedAction> ThisTurnsActions { get { return _thisTurnsActions; } }
        public List<Ship> AssignedShips { get { return _assignedShips; } }
        public int UniqueID { get { return _uniqueID; } }
        // AutoManagePlan plans are created by the AI code itself, as either part of Strategic Simulation, or as out of convenience
        // Non-AutoManage plans are player defined Targets
        public bool AutoManagePlan { get; set; }
        public static int NextUniqueID
        {
            get
            {
                return _nextUniqueID;
            }
            set
            {
                _nextUniqueID = value;
            }
        }

        // after all plans SetActions() have run and been considered in fleet assignment, we do a PostAllocation to adust our SetActions now we know we have a specific fleet allocation available
        // Use the _assignedShips fleet if it has any ships, else use the overall AI fleet
        virtual public void PostAllocation()
        {
        }

        virtual public string GetMonitorString(string derivedInfo)
        {
            string s = PlanName + "\r\n";
            s += "Priority " + Priority + "\r\n";

            s += "Target " + Target.LocationName + "\r\n";
            // Aborted is reported in preference to Finished when both are true.
            if (Aborted)
                s += "Aborted\r\n";
            else if (Finished)
                s += "Finished\r\n";

            s += "Proposed Actions " + ThisTurnsActions.Count + "\r\n";
            s += "Ships Assigned " + AssignedShips.Count + "\r\n";

            // add the derived class info
            s += derivedInfo;

            return s;
        }

        virtual public bool ShouldAbort()
        {
            return false;
        }
        virtual public void CheckResources()
        {
            // remove any assigned ships which have TaggedToDestroy
            AssignedShips.RemoveAll((s) => s.TaggedToDestroy);
        }
        /// <summary>
        /// Rebuilds the list from scratch. Only ship actions that can proceed count, and unload
        /// actions never do. A ship named in two qualifying actions is added twice.
        /// </summary>
        virtual protected void RememberAssignedShips()
        {
            AssignedShips.Clear();

            foreach (ProposedAction action in ThisTurnsActions)
            {
                if (action is ProposedShipAction && action.CanProceed() && !(action is ProposedUnloadShipsAction))
                {
                    ProposedShipAction psa = action as ProposedShipAction;
                    foreach (Ship ship in psa.AssignedShips)
                        AssignedShips.Add(ship);
                }
            }
        }
        /// <summary>
        /// True for an empty fleet, so a plan with no assigned ships counts as arrived.
        /// </summary>
        virtual protected bool AllShipsArrived()
        {
            foreach (Ship ship in AssignedShips)
            {
                if (ship.Pos != Target)
                    return false;
            }
            return true;
        }
        // we create a proposed action to hold our current positioning if we are going to wait for a while - so the assigner knows exactly what ships it needs to be aware of
        // By default, finish the keep with just one of the fleet - this ensures good progress on highly constrained turns
        // If you want to wait for the entire fleet to arrive, specify with an argument
        virtual protected void KeepAssignedShips(bool needAll)
        {
            // With needAll false the keep asks for one ship, even when AssignedShips is empty.
            int numNeeded = needAll ? AssignedShips.Count : 1;
            ProposedKeepShipsAction keep = new ProposedKeepShipsAction(Priority, numNeeded, AssignedShips, Target);
            // Registered with the AI player so the assigner sees it, and also kept in this plan's
            // own list so it shows in this turn's action count.
            AIPlayer.Current.AddProposedAction(keep);
            ThisTurnsActions.Add(keep);
        }
        virtual protected void KeepAssignedShips()
        {
            KeepAssignedShips(false);
        }

        // used to monitor plans
        public void Monitor(string node)
        {
            // For example, node "AI" and ID 7 give "AI\Plan 7 ", followed by the plan name and a
            // trailing space. This path keys the monitor entry.
            string address = node + "\\Plan " + UniqueID.ToString();
            address = address + " " + PlanName + " ";
            Armada2526.DebugAndTest.Monitor.AddAIInfo(address, GetMonitorString(""));
        }

        [System.Runtime.Serialization.OnDeserialized()]
        private void OnDeserialized(System.Runtime.Serialization.StreamingContext context)
        {
            _thisTurnsActions = new List<ProposedAction>();
        }
    }

    /* Notes on plans

    We delegate the assignment of ProposedShipsActions to Squadrons, to a later stage of overall ProposedAction processing, in Armada2526.AIPlayer.Process
    The later analysis will identify missing locations / quantities of ships needed, we don't try to allocate ships at this stage, though we may still
    wish to charge ahead if we already know we are optimistic. In other cases we may want to change our plans, if it is clear we can't draw future
    supply as we need, etc.

    The reasoning is twofold, first, a better and more global pool of allocation logic must be able to act within context of the entire AI mileau (ie. other plans)
    Secondly, by assigning squadrons to the ProposedShipactions later (recording the system location on that proposed action), we know what state the squadrons are at time of planning.
    In the planning stage, we can treat damaged ships as if they where repaired if we are going to have time to get them there, but later on, we may know we have no time to repair them before the
    battle, etc. This lets us plan better in the mid time-scale, and abort and readjust only for very immediate plan failures, and at the last 
    cost optimisation stage prior to deployment.

   */
}

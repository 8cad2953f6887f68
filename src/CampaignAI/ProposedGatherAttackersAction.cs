/*
 * Collects combat ships at a gathering point for a later attack, tracking air and ground-attack
 * value separately against needed totals. Ships join either by direct assignment or as shared
 * ships already serving another action. Shared ships must pass InterestedInSharedShip and
 * CamSharedShip and are then added or removed through AssignSharedShip and RemoveSharedShip. Both
 * paths add the ship type's maximum air and ground values to the assigned totals. ValueForAction
 * shrinks a ship's worth once a total passes 1.5 times its need, and NeedsShip never reports the
 * action as full.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cydato;
using Armada2526;
using Armada2526.CoreTypes;
using Armada2526.CoreGame;
using Armada2526.Campaign;

namespace Armada2526.CampaignAI
{
    class ProposedGatherAttackersAction : ProposedGatherShipsAction
    {
        /// <summary>
        /// Ships named by the caller as attackers. Any of them with non-zero value is wanted as a
        /// shared ship, and CamSharedShip lets them use the route check even when they come from a
        /// non-coordinated action.
        /// </summary>
        private List<Ship> attackerList;

        public ProposedGatherAttackersAction(SPos pos, float priority, float airStrengthNeeded, float groundAttackStrengthNeeded, List<Ship> asList) 
            : base(pos, priority, 1, 0)
        {
            AirStrengthNeeded = airStrengthNeeded;
            GroundAttackNeeded = groundAttackStrengthNeeded;
            // MaxTurnLimit of 10 bounds the path searches made for shared ships.
            Timescale = 3;
            MaxTurnLimit = 10;
            attackerList = asList;
        }

        public float AirStrengthNeeded { get; private set; }
        public float GroundAttackNeeded { get; private set; }

        public float AirStrengthAssigned { get; private set; }
        public float GroundAttackAssigned { get; private set; }

        public override string ActionName
        {
            get { return "Gather Attackers at " + Target.LocationName; }
        }

        public override string GetMonitorString(string derivedInfo)
        {
            string s = "Air Strength Value " + AirStrengthNeeded +
                ":  Assigned " + AirStrengthAssigned + "\r\n";
            s += "Ground Strength Value " + GroundAttackNeeded +
                ":  Assigned " + GroundAttackAssigned + "\r\n";
            return base.GetMonitorString(s + derivedInfo);
        }

        public override float ValueForAction(Ship s)
        {
            // Colony founders never count as attackers.
            if (s.Type.Capabilities.HasCapability(CapabilityType.FoundColony))
                return 0;

            float airStrength = PolicyManager.GetMaxAirCombatValue(s.Type);
            float groundAttack = PolicyManager.GetMaxGroundAttackValue(s.Type);

            // A zero need removes that kind of strength entirely, and past 1.5 times the need it
            // counts a third. With air needed 10 and 16 assigned, a ship of air 6 scores 2. Air is
            // cut only above 1.5 times its need, while ground is cut at exactly 1.5 times its need
            // as well.
            if (AirStrengthNeeded == 0)
                airStrength = 0;
            else if (AirStrengthAssigned > 1.5f * AirStrengthNeeded)
                airStrength /= 3.0f;

            if (GroundAttackNeeded == 0)
                groundAttack = 0;
            else if (GroundAttackAssigned >= 1.5f * GroundAttackNeeded)
                groundAttack /= 3.0f;

            float strength = airStrength + groundAttack;

            // A ship whose value as a slow transport exceeds its combat value scores 0; for
            // example, air 2, ground 0 and transport 5 gives 0.
            float transPower = PolicyManager.GetShipPowerValue(s.Type, ShipCategory.Transport, ShipSpeedCategory.Slow);
            if (transPower > strength)
                return 0;

            return strength;
        }

        public override bool HasSufficientResources()
        {
            return AirStrengthAssigned >= AirStrengthNeeded &&
                 GroundAttackAssigned >= GroundAttackNeeded; 
        }

        public override bool NeedsShip()
        {
            // by design this action never has all the ships it wants.
            return true;
        }

        /*  attack actions are supposed to happen slowly in order to allow us time to build up.
         *  So we will need a good length of time to build up.
         */
        public override bool AssignShip(Ship s)
        {
            AirStrengthAssigned += PolicyManager.GetMaxAirCombatValue(s.Type);
            GroundAttackAssigned += PolicyManager.GetMaxGroundAttackValue(s.Type);
            return base.AssignShip(s);
        }

        public override bool CanShareShips { get { return true; } }


        /// <summary>
        /// First filter for ships held by other actions; CamSharedShip then judges the ship against
        /// the action that holds it.
        /// </summary>
        public override bool InterestedInSharedShip(Ship s)
        {
            // if no use then not needed
            if (ValueForAction(s) == 0)
                return false;

            // if its one of ours use it
            if (attackerList.Contains(s))
                return true;

            // we can always take ships close to us
            MoveCaps caps = new MoveCaps(s);
            // Any route to Target within MaxTurnLimit turns is enough; -1 means no route was
            // found.
            int turns = PathManager.GetTurns(s.Pos, Target, s.ControlPlayer, caps, MoveRestrictions, MaxTurnLimit);
            if (turns == -1)
                return false;

            return true;
        }

        /// <summary>
        /// Decides whether a ship held by action sa may also serve here. Sharing ends once both
        /// totals reach 1.5 times their need. The held action's target is read from the known
        /// action types, and any other type is refused. A ship whose held action already targets
        /// this gathering point is accepted, and so is a ship from a coordinated action that is
        /// already at Target. Ships from coordinated actions or the attacker list are also accepted
        /// when a route from the held target to Target exists.
        /// </summary>
        public override bool CamSharedShip(Ship s, ProposedShipAction sa)
        {
            // A zero need counts as already reached here, because 1.5 times zero is met by any
            // assigned total.
            if (AirStrengthAssigned >= 1.5f * AirStrengthNeeded && GroundAttackAssigned >= 1.5f * GroundAttackNeeded)
                return false;

            // wasOne marks ships eligible for the route check below: those from coordinated
            // actions, or later those on the attacker list.
            SPos actionTarget = new SPos(0, 0);
            bool wasOne = false;
            if (sa is ProposeCoordinatedActionBase)
            {
                // for co-ordinated attacks we already know the target is OK
                if (s.Pos == Target)
                    return true;
                ProposeCoordinatedActionBase pc = sa as ProposeCoordinatedActionBase;
                actionTarget = pc.Target;
                wasOne = true;
            }
            else if (sa is ProposedGatherShipsAction)
            {
                ProposedGatherShipsAction pg = sa as ProposedGatherShipsAction;
                actionTarget = pg.Target;
            }
            else if (sa is ProposedMoveShipsAction)
            {
                ProposedMoveShipsAction pm = sa as ProposedMoveShipsAction;
                actionTarget = pm.Target;
            }
            else if (sa is ProposedKeepShipsAction)
            {
                ProposedKeepShipsAction pk = sa as ProposedKeepShipsAction;
                actionTarget = pk.Target;
            }
            else
                return false;


            if (actionTarget == Target)
                return true;

            if (wasOne == false)
                wasOne = attackerList.Contains(s);

            if (wasOne)
            {
                MoveCaps caps = new MoveCaps(s);

                // check turns needed to get from there to the gathering point
                int surveyTurns = PathManager.GetTurns(actionTarget, Target, s.ControlPlayer, caps, MoveRestrictions, MaxTurnLimit);
                if (surveyTurns != -1)
                    return true;
            }

            // on this action never allow normal ships
            return false;
        }

        /// <summary>
        /// Shared ships rank by this action's priority times their scaled value, so the same ship
        /// ranks lower once a total passes 1.5 times its need.
        /// </summary>
        public override float PriorityForSharedShip(Ship s, ProposedShipAction sa)
        {
            return Priority * ValueForAction(s);
        }

        public override void AssignSharedShip(Ship s, ProposedShipAction sa)
        {
            base.AssignSharedShip(s, sa);
            // Adds the same amounts as AssignShip, so shared and direct ships count alike;
            // RemoveSharedShip subtracts exactly these amounts again.
            AirStrengthAssigned += PolicyManager.GetMaxAirCombatValue(s.Type);
            GroundAttackAssigned += PolicyManager.GetMaxGroundAttackValue(s.Type);
        }

        public override void RemoveSharedShip(Ship s, ProposedShipAction sa)
        {
            base.RemoveSharedShip(s, sa);
            AirStrengthAssigned -= PolicyManager.GetMaxAirCombatValue(s.Type);
            GroundAttackAssigned -= PolicyManager.GetMaxGroundAttackValue(s.Type);
        }

        public override bool RecalcPrioritiesAfterSharedAssignment(Ship s)
        {
            // Shared assignments trigger recalculation under the same rule as direct ones.
            return RecalcPrioritiesAfterAssignment(s);
        }
    }
}

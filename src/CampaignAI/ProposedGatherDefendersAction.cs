/*
 * Gathers air combat strength at a defensive position, counting only each ship's maximum air
 * combat value. Ships join through the base gather logic or as shared ships from other actions.
 * Callers fill Threats with positions where any useful shared ship is accepted at once. Other
 * shared ships must reach the held action's target and then the defensive position within the
 * MaxTurnLimit set at construction. AssignSharedShip and RemoveSharedShip add and subtract the
 * ship's current value from StrengthAssigned.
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
    class ProposedGatherDefendersAction : ProposedGatherWarShipsAction
    {
        public ProposedGatherDefendersAction(SPos pos, float priority, float strengthNeeded, int turns) 
            : base(pos, priority, strengthNeeded, turns)
        {
            // The caller's turn budget caps every path search made for shared ships.
            MaxTurnLimit = turns;
            Threats = new List<MilitaryManager.ActionableThreat>();

        }

        public List<MilitaryManager.ActionableThreat> Threats { get; private set; }

        public override string ActionName
        {
            get { return "Gather Defenders at " + Target.LocationName; }
        }

        public override float ValueForAction(Ship s)
        {
            if (s.Type.Capabilities.HasCapability(CapabilityType.FoundColony))
                return 0;

            // Only air combat counts for defence; colony founders and ships better used as
            // transports score 0.
            float strength = PolicyManager.GetMaxAirCombatValue(s.Type);

            float transPower = PolicyManager.GetShipPowerValue(s.Type, ShipCategory.Transport, ShipSpeedCategory.Slow);
            if (transPower > strength)
                return 0;

            return strength;
        }

        public override bool HasSufficientResources()
        {
            return StrengthAssigned >= StrengthNeeded;
        }

        public override bool CanShareShips { get { return true; } }


       public override bool InterestedInSharedShip(Ship s)
        {
            if (ValueForAction(s) == 0)
                return false;

            // check for threats -- if against defined direct threat we're interested
            if (Threats.Exists(x => x.Pos == s.Destination))
                return true;

            // if not check that we could get to defensive position in limited time
            MoveCaps caps = new MoveCaps(s);
            int turns = PathManager.GetTurns(s.Pos, Target, s.ControlPlayer, caps, MoveRestrictions, MaxTurnLimit);
            if (turns == -1)
                return false;

            return true;
        }

        public override bool CamSharedShip(Ship s, ProposedShipAction sa)
        {
            // Sharing stops once assigned strength reaches twice the need.
            if (StrengthAssigned >= 2.0f * StrengthNeeded)
                return false;

            // Check that we are going to get to a location where this ship is neeed in time
            SPos actionTarget = new SPos(0, 0);
            int actionTurns = -1;
            if (sa is ProposeCoordinatedActionBase)
            {
                ProposeCoordinatedActionBase pc = sa as ProposeCoordinatedActionBase;
                actionTarget = pc.Target;
                // Coordinated actions carry their own turn count, which replaces a fresh path
                // search below.
                actionTurns = pc.TurnsToTarget;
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

            // threats always are of interest
            if (Threats.Exists(x => x.Pos == actionTarget))
                return true;

            MoveCaps caps = new MoveCaps(s);

            // get action turns unless they were calculated upstream
            // don't wish to penalise critical action for only sending one ship
            if (actionTurns == -1)
                actionTurns = PathManager.GetTurns(s.Pos, actionTarget, s.ControlPlayer, caps, MoveRestrictions, MaxTurnLimit);
            // With no route to the held target within the limit, the ship is refused.
            if (actionTurns == -1)
                return false;

            // dont care if critical action fails at this point
            if (actionTurns == MaxTurnLimit && actionTarget != Target)
                return false;

            // check turns needed to get from there to the defensive position
            int surveyTurns = PathManager.GetTurns(actionTarget, Target, s.ControlPlayer, caps, MoveRestrictions, MaxTurnLimit - actionTurns);
            if (surveyTurns == -1)
                return false;
            return true;
        }

        public override float PriorityForSharedShip(Ship s, ProposedShipAction sa)
        {
            float p = Priority * ValueForAction(s);
            // Past the need, priority is scaled by the need over three times the assigned
            // strength. For example, need 10, assigned 15, priority 2 and value 4 give 8 × 10/45,
            // about 1.78.
            if (StrengthAssigned > StrengthNeeded)
                p *= StrengthNeeded / (StrengthAssigned * 3.0f);
            return p; ;
        }

        public override void AssignSharedShip(Ship s, ProposedShipAction sa)
        {
            base.AssignSharedShip(s, sa);
            // Adds the same measure used for scoring, so colony founders and transport-like ships
            // add 0.
            StrengthAssigned += ValueForAction(s);
        }

        public override void RemoveSharedShip(Ship s, ProposedShipAction sa)
        {
            base.RemoveSharedShip(s, sa);
            StrengthAssigned -= ValueForAction(s);
        }

        public override bool RecalcPrioritiesAfterSharedAssignment(Ship s)
        {
            return RecalcPrioritiesAfterAssignment(s);
        }

    }
}

/*
 * Sends escort ships from a source to a target alongside the actions listed in DependsOn. Each
 * assigned ship adds its escort value to StrengthAssigned. The action keeps asking for ships until
 * it has twice the needed strength, and recalculates priorities once the need is met.
 * PriorityForShip lowers the score as strength passes the need, and keeps it below the scores of
 * the escorted actions.
 */
using System.Linq;
using Cydato;
using Armada2526;
using Armada2526.CoreTypes;
using Armada2526.CoreGame;
using Armada2526.Campaign;

namespace Armada2526.CampaignAI
{
    class ProposedMoveEscortsAction : ProposedMoveShipsAction
    {
        float _strengthNeeded;
        float _strenghtAssigned;

        public ProposedMoveEscortsAction(SPos from, SPos to, float priority, float strengthNeeded)
            :base(from, to, priority, 1, 0)
        { 
            _strengthNeeded = strengthNeeded;
            Valuer = ValuerEscort;
        }

        public float StrengthNeeded { get { return _strengthNeeded; } }
        public float StrengthAssigned { get { return _strenghtAssigned; } protected set { _strenghtAssigned = value; } }

        public override string ActionName
        {
            get { return "Move Escorts from " + Source.LocationName + " to " + Target.LocationName; }
        }

        public override string GetMonitorString(string derivedInfo)
        {
            string s = "Escort Value " + StrengthNeeded + "\r\n" +
                "Strength Assigned " + StrengthAssigned + "\r\n";
            return base.GetMonitorString(s + derivedInfo);
        }

        public override float PriorityForShip(Ship s)
        {
            float p = base.PriorityForShip(s);

            // Above the need, priority scales by the need over the assigned strength: need 10 with
            // 20 assigned halves it.
            if (StrengthAssigned > StrengthNeeded)
                p *= StrengthNeeded / StrengthAssigned;

            // this action needs to be of less priority than the Move/Survey that it escorts
            // so that other ships can see the good of going to that location
            foreach (ProposedAction pa in DependsOn)
            {
                if (pa is ProposedShipAction)
                {
                    float x = (pa as ProposedShipAction).PriorityForShip(s);
                    // Only escorted actions scoring above 1 cap the result, at one less than their
                    // score: a score of 6 caps this action at 5.
                    if (p > (x - 1) && x > 1)
                        p = x - 1;
                }
            }

            return p;
        }

        public override bool NeedsShip()
        {
            // cover shortfall
            return StrengthAssigned < 2.0f * StrengthNeeded;
        }


        public override bool AssignShip(Ship s)
        {
            // Uses the same escort value that ValueForAction reports.
            StrengthAssigned += PolicyManager.GetValueAsEscort(s);
            return base.AssignShip(s);
        }

        public override bool RecalcPrioritiesAfterAssignment(Ship s)
        {
            if (StrengthAssigned < StrengthNeeded)
                return false;
            return true;
        }

        public override bool HasSufficientResources()
        {
            return base.HasSufficientResources();
        }

        public override float ValueForAction(Ship s)
        {
            return PolicyManager.GetValueAsEscort(s);
        }

    }

}

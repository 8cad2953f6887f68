/*
 * Gathers ships for ground attack at a position, reusing the war-ship gathering base and changing
 * only the action name and the valuation: colony founders score 0, and every other ship scores its
 * PolicyManager ground-attack value.
 */
using System;
using Cydato;
using Armada2526;
using Armada2526.CoreTypes;
using Armada2526.CoreGame;
using Armada2526.Campaign;

namespace Armada2526.CampaignAI
{
    class ProposedGatherGroundAttackShipsAction : ProposedGatherWarShipsAction
    {
        public ProposedGatherGroundAttackShipsAction(SPos pos, float priority, float strengthNeeded, int turns) 
            : base(pos, priority, strengthNeeded, turns)
        {

        }

        public override string ActionName
        {
            get { return "Gather Ground Attack at " + Target.LocationName; }
        }

        public override float ValueForAction(Ship s)
        {
            if (s.Type.Capabilities.HasCapability(CapabilityType.FoundColony))
                return 0;

            return PolicyManager.GetValueAsGroundAttack(s);
        }
    }
}

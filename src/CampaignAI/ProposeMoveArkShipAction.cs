/*
 * Proposes moving one colony-founding ship from Source to Target. Candidates are filtered on
 * founding capability at the given level, and ships whose founding level is closer to that level
 * score higher.
 */
namespace Armada2526.CampaignAI
{
    using Armada2526.CoreGame;
    using Armada2526.CoreTypes;
    
    internal class ProposeMoveArkShipAction : ProposedMoveShipsAction
    {
        public ProposeMoveArkShipAction(int level, SPos source, SPos target, float priority)
            : base(source, target, priority, 1, 1)
        {
            this.SetCapabilityFilter(CapabilityType.FoundColony, level);
            this.level = level;
        }

        public override string ActionName
        {
            get
            {
                return "Move Ark Ship from " + this.Source.LocationName + " to " + this.Target.LocationName;
            }
        }

        public override float ValueForAction(Ship s)
        {
            int ftl = s.Type.Level(CapabilityType.FoundColony);
            // Each level above the required one costs 100 points, so spare higher-level ships are
            // kept for other uses; with level 2, a level-2 ship scores 1000 and a level-4 ship
            // scores 800.
            return 1000 - 100 * (ftl - level);
        }

        private int level;
        
    }  // end class ProposeMoveArkShipAction
}

using System;

namespace Armada2526.Battle.AI
{
    /// <summary>
    /// The only action offered to ship groups while the team retreats: every group heads for
    /// the nearest retreat portal. Ground groups cannot leave the planet.
    /// </summary>
    internal class ActionRetreat : BattleActionBase
    {
        public ActionRetreat()
        {
        }

        public override float PriorityForGroup(Group g)
        {
            return g.Ships.Count > 0 ? 1f : 0f;
        }

        protected override void BeginForGroup(Group g)
        {
            // A group already on its way keeps its place in the portal queues.
            if (!g.IsRetreating)
            {
                g.Retreat();
            }
        }
    }
}

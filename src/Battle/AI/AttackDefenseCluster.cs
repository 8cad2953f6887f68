/*
 * Offers one enemy defence cluster as a target. Each group's worth comes from AttackPriority, fed
 * with the group's ground attack and the summed attack and defence of the cluster's items, and
 * Begin hands the cluster to each allocated group.
 */
using System;
using SlimDX;

namespace Armada2526.Battle.AI
{
    /// <summary>
    /// Sends ship groups or ground groups against one cluster of enemy defences.
    /// </summary>
    internal class AttackDefenseCluster : BattleActionBase
    {
        public AttackDefenseCluster(DefenceCluster target)
        {
            Target = target;
        }

        public DefenceCluster Target { get; private set; }

        public override float PriorityForGroup(Group g)
        {
            // An emptied cluster or a group with no ships is worth nothing, so the controller
            // never allocates the group here.
            if (Target.Items.Count == 0 || g.Ships.Count == 0)
            {
                return 0f;
            }

            float distance = (g.Formation.Center - Target.Center).Length();
            // Ship groups are weighed by their ground attack, not their air attack, and the
            // cluster sums are counted again on every call.
            return AttackPriority(g.AIData, g.AIData.TotalGroundAttack, AllocatedGroundAttack,
                ClusterAttack(), ClusterDefense(), distance);
        }

        public override float PriorityForGroup(GroundGroup g)
        {
            if (Target.Items.Count == 0 || g.Units.Count == 0)
            {
                return 0f;
            }

            float distance = (GroundGroup.CalcCenter(g.Units) - Target.Center).Length();
            return AttackPriority(g.AIData, g.AIData.TotalGroundAttack, AllocatedGroundAttack,
                ClusterAttack(), ClusterDefense(), distance);
        }

        protected override void BeginForGroup(Group g)
        {
            g.IsRetreating = false;
            g.ClusterToAttack = Target;
        }

        protected override void BeginForGroup(GroundGroup g)
        {
            g.ClusterToAttack = Target;
        }

        protected override bool SameAs(BattleActionBase previous)
        {
            AttackDefenseCluster a = previous as AttackDefenseCluster;
            // Matching the target as well means the keep bonus applies only when the group stays
            // on this same cluster, not on any cluster attack.
            return a != null && a.Target == Target;
        }

        private int ClusterAttack()
        {
            int attack = 0;
            foreach (BDefence d in Target.Items)
            {
                // A defence counts both its attack and its ground attack: two defences with 4 + 2
                // and 0 + 5 give 11.
                attack += d.Type.Attack + d.Type.GroundAttack;
            }
            return attack;
        }

        private int ClusterDefense()
        {
            int defense = 0;
            foreach (BDefence d in Target.Items)
            {
                defense += d.Defense;
            }
            return defense;
        }
    }
}

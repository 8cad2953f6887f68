/*
 * Offers one enemy ship group as a target, weighing air attack on both sides of the allocation.
 * Begin sets the target on each allocated group and clears its retreat.
 */
using System;
using SlimDX;

namespace Armada2526.Battle.AI
{
    /// <summary>
    /// Sends ship groups against one enemy ship group.
    /// </summary>
    internal class AttackEnemyGroup : BattleActionBase
    {
        public AttackEnemyGroup(Group target)
        {
            Target = target;
        }

        public Group Target { get; private set; }

        public override float PriorityForGroup(Group g)
        {
            if (Target.Ships.Count == 0 || g.Ships.Count == 0)
            {
                return 0f;
            }

            float distance = (g.Formation.Center - Target.Formation.Center).Length();
            // The target's threat counts its air and ground attack together, while only the air
            // attack of this group and of groups already allocated counts towards manning.
            return AttackPriority(g.AIData, g.AIData.TotalAirAttack, AllocatedAirAttack,
                Target.AIData.TotalAirAttack + Target.AIData.TotalGroundAttack,
                Target.AIData.TotalDefense, distance);
        }

        protected override void BeginForGroup(Group g)
        {
            g.IsRetreating = false;
            g.GroupToAttack = Target;
        }

        protected override bool SameAs(BattleActionBase previous)
        {
            AttackEnemyGroup a = previous as AttackEnemyGroup;
            return a != null && a.Target == Target;
        }
    }
}

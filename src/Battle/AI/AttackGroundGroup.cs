/*
 * Offers one enemy ground group as a target to ship groups and ground groups alike. Each kind is
 * weighed by its ground attack through AttackPriority, and Begin hands the target to every
 * allocated group of either kind.
 */
using System;
using SlimDX;

namespace Armada2526.Battle.AI
{
    /// <summary>
    /// Sends ship groups or ground groups against one enemy ground group. One action object may
    /// be offered to both kinds of group, so both share the allocated strength.
    /// </summary>
    internal class AttackGroundGroup : BattleActionBase
    {
        public AttackGroundGroup(GroundGroup target)
        {
            Target = target;
        }

        public GroundGroup Target { get; private set; }

        public override float PriorityForGroup(Group g)
        {
            if (Target.Units.Count == 0 || g.Ships.Count == 0)
            {
                return 0f;
            }

            float distance = (g.Formation.Center - GroundGroup.CalcCenter(Target.Units)).Length();
            // For a ship group the target's threat counts its air and ground attack; for a ground
            // group, below, only its ground attack counts.
            return AttackPriority(g.AIData, g.AIData.TotalGroundAttack, AllocatedGroundAttack,
                Target.AIData.TotalAirAttack + Target.AIData.TotalGroundAttack,
                Target.AIData.TotalDefense, distance);
        }

        public override float PriorityForGroup(GroundGroup g)
        {
            if (Target.Units.Count == 0 || g.Units.Count == 0)
            {
                return 0f;
            }

            float distance = (GroundGroup.CalcCenter(g.Units) - GroundGroup.CalcCenter(Target.Units)).Length();
            // AllocatedGroundAttack also holds the strength of ship groups already given this
            // action, so a ground group sees the target as manned by them too.
            return AttackPriority(g.AIData, g.AIData.TotalGroundAttack, AllocatedGroundAttack,
                Target.AIData.TotalGroundAttack, Target.AIData.TotalDefense, distance);
        }

        protected override void BeginForGroup(Group g)
        {
            g.IsRetreating = false;
            g.GroundGroupToAttack = Target;
        }

        protected override void BeginForGroup(GroundGroup g)
        {
            // Unlike ship groups, ground groups are only given the target; no retreat flag is
            // cleared.
            g.GroundGroupToAttack = Target;
        }

        protected override bool SameAs(BattleActionBase previous)
        {
            AttackGroundGroup a = previous as AttackGroundGroup;
            return a != null && a.Target == Target;
        }
    }
}

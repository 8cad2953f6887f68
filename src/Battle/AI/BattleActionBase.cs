using System;
using System.Collections.Generic;
using SlimDX;

namespace Armada2526.Battle.AI
{
    /// <summary>
    /// One thing the AI of a team may give its groups to do in the coming round. The group
    /// controller asks each action how much it is worth to each group (PriorityForGroup, 0 or
    /// below meaning not at all), gives actions to groups one at a time (Allocate), and then
    /// starts every action on the groups it got (Begin).
    /// </summary>
    internal abstract class BattleActionBase
    {
        /// <summary>
        /// A group already doing the same thing as last round values it this much more, so groups
        /// do not flip between actions of nearly equal worth.
        /// </summary>
        protected const float KeepActionBonus = 1.2f;

        /// <summary>
        /// Attack strength wanted against each point of the target's defence before the action
        /// counts as fully manned.
        /// </summary>
        protected const float Overkill = 1.5f;

        /// <summary>
        /// Distances are measured against this: at this distance a target is worth half as much
        /// as one right beside the group.
        /// </summary>
        protected const float HalfWorthDistance = 10000f;

        /// <summary>
        /// Once enough strength is allocated, further groups see only this share of the worth.
        /// </summary>
        protected const float MannedShare = 0.1f;

        protected BattleActionBase()
        {
            Groups = new List<Group>();
            GroundGroups = new List<GroundGroup>();
        }

        /// <summary>
        /// The ship groups given this action.
        /// </summary>
        public List<Group> Groups { get; private set; }

        /// <summary>
        /// The ground groups given this action.
        /// </summary>
        public List<GroundGroup> GroundGroups { get; private set; }

        public int AllocatedAirAttack { get; private set; }

        public int AllocatedGroundAttack { get; private set; }

        public int AllocatedDefense { get; private set; }

        public virtual float PriorityForGroup(Group g)
        {
            return 0f;
        }

        public virtual float PriorityForGroup(GroundGroup g)
        {
            return 0f;
        }

        public virtual void Allocate(Group g)
        {
            Groups.Add(g);
            AddStrength(g.AIData);
            g.AIData.Allocated = true;
            g.AIData.CurrentAction = this;
        }

        public virtual void Allocate(GroundGroup g)
        {
            GroundGroups.Add(g);
            AddStrength(g.AIData);
            g.AIData.Allocated = true;
            g.AIData.CurrentAction = this;
        }

        /// <summary>
        /// Gives the order to every group allocated to this action.
        /// </summary>
        public void Begin()
        {
            foreach (Group g in Groups)
            {
                BeginForGroup(g);
            }
            foreach (GroundGroup g in GroundGroups)
            {
                BeginForGroup(g);
            }
        }

        protected abstract void BeginForGroup(Group g);

        protected virtual void BeginForGroup(GroundGroup g)
        {
        }

        /// <summary>
        /// True if the group was doing this same action in the last round.
        /// </summary>
        protected virtual bool SameAs(BattleActionBase previous)
        {
            return previous != null && previous.GetType() == GetType();
        }

        /// <summary>
        /// The common worth of attacking a target: nearer targets, targets that hit hard and
        /// targets the group can beat are worth more. Once the allocated attack reaches the
        /// wanted share of the target's defence, only a small share of the worth is left.
        /// </summary>
        protected float AttackPriority(AIGroupData g, int ourAttack, int allocatedAttack,
            int targetAttack, int targetDefense, float distance)
        {
            if (ourAttack <= 0)
            {
                return 0f;
            }

            float nearness = HalfWorthDistance / (HalfWorthDistance + distance);
            // How much of the target's defence this group alone can match, 0 to 1.
            float beatable = Math.Min(1f, ourAttack / (Overkill * (targetDefense + 1)));
            // How dangerous the target is compared with how much it can take from us.
            float threat = 1f + targetAttack / (float)(targetAttack + g.TotalDefense + 1);

            float priority = nearness * (0.5f + 0.5f * beatable) * threat;

            if (allocatedAttack >= Overkill * targetDefense)
            {
                priority *= MannedShare;
            }

            if (SameAs(g.CurrentAction))
            {
                priority *= KeepActionBonus;
            }

            return priority;
        }

        private void AddStrength(AIGroupData d)
        {
            AllocatedAirAttack += d.TotalAirAttack;
            AllocatedGroundAttack += d.TotalGroundAttack;
            AllocatedDefense += d.TotalDefense;
        }
    }
}

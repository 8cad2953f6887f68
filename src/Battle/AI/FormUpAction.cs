using System;
using System.Collections.Generic;
using SlimDX;

namespace Armada2526.Battle.AI
{
    /// <summary>
    /// Gathers the ship groups that have nothing better to do side by side at their common
    /// centre, facing the enemy. Worth little, so any real attack is chosen before it.
    /// </summary>
    internal class FormUpAction : BattleActionBase
    {
        /// <summary>
        /// The worth of forming up, below that of any reachable attack.
        /// </summary>
        private const float FormUpPriority = 0.05f;

        /// <summary>
        /// Gap left between neighbouring groups in the line.
        /// </summary>
        private const float GroupGap = 600f;

        /// <summary>
        /// A group whose move target is already this near its place is not given a new order.
        /// </summary>
        private const float CloseEnough = 1000f;

        private bool placed;
        private Dictionary<Group, Vector3> places = new Dictionary<Group, Vector3>();
        private Vector3 facing;

        public FormUpAction()
        {
        }

        public override float PriorityForGroup(Group g)
        {
            if (g.Ships.Count == 0)
            {
                return 0f;
            }

            float priority = FormUpPriority;
            if (SameAs(g.AIData.CurrentAction))
            {
                priority *= KeepActionBonus;
            }
            return priority;
        }

        protected override void BeginForGroup(Group g)
        {
            if (!placed)
            {
                PlaceGroups();
            }

            Vector3 place;
            if (!places.TryGetValue(g, out place))
            {
                return;
            }

            g.ClearAllTargets();
            g.IsRetreating = false;
            if ((g.Formation.TargetPos - place).Length() > CloseEnough)
            {
                g.Formation.MoveTo(place, facing, true);
            }
        }

        /// <summary>
        /// Lines the groups up across the facing, in the order they already stand, centred on
        /// the average of their centres.
        /// </summary>
        private void PlaceGroups()
        {
            placed = true;
            if (Groups.Count == 0)
            {
                return;
            }

            BattleTeam team = Groups[0].Team;
            facing = -team.HomeDir;
            facing.Z = 0;
            facing.Normalize();
            Vector3 side = Vector3.Cross(facing, new Vector3(0, 0, 1));
            side.Normalize();

            Vector3 center = Vector3.Zero;
            foreach (Group g in Groups)
            {
                center += g.Formation.Center;
            }
            center /= (float)Groups.Count;
            center.Z = 0;

            List<Group> ordered = new List<Group>(Groups);
            ordered.Sort((a, b) => Vector3.Dot(a.Formation.Center - center, side).CompareTo(
                Vector3.Dot(b.Formation.Center - center, side)));

            float totalWidth = GroupGap * (ordered.Count - 1);
            foreach (Group g in ordered)
            {
                totalWidth += g.Formation.CalculateSize().Y;
            }

            float along = -totalWidth / 2;
            foreach (Group g in ordered)
            {
                float width = g.Formation.CalculateSize().Y;
                places[g] = center + side * (along + width / 2);
                along += width + GroupGap;
            }
        }
    }
}

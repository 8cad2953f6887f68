using System;
using System.Collections.Generic;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;

namespace Armada2526.Battle
{
    /// <summary>
    /// Fights a battle without showing it. The battlefield is one axis: the attacker (team 0)
    /// comes from the negative side, the defender (team 1) holds the positive side, and at a
    /// colony the defender's orbit and ground lie beyond its ships. Every unit belongs to the
    /// target group of its team and zone; groups have a position and a length on the axis, and
    /// weapons fire at enemy groups within their range (see Weapon.FindTargetAutoResolve). Ship
    /// groups close in on the enemy round by round until it is in range.
    /// </summary>
    class AutoResolver
    {
        /// <summary>
        /// Units with the same role stand together. The zone is also the index of the group in
        /// the target group arrays; zones 7 and 8 lie inside the defender's defences.
        /// </summary>
        public enum Zone
        {
            Rear,
            LongRange,
            MainLine,
            Strike,
            Fighters,
            Bombard,
            Assault,
            Orbit,
            Ground,
            Num
        }

        /// <summary>
        /// The units of one team in one zone.
        /// </summary>
        public class TargetGroup
        {
            public TargetGroup(int team, Zone zone, float pos)
            {
                Team = team;
                Zone = zone;
                Pos = pos;
                Targets = new List<MilitaryObject>();
            }

            public int Team { get; private set; }

            public Zone Zone { get; private set; }

            public List<MilitaryObject> Targets { get; private set; }

            /// <summary>
            /// Position on the battle axis.
            /// </summary>
            public float Pos { get; set; }

            /// <summary>
            /// How far the group spreads along the axis.
            /// </summary>
            public float Length { get; set; }

            /// <summary>
            /// Where the group stood when its team began to retreat.
            /// </summary>
            public float? RetreatStart { get; set; }

            public void Add(MilitaryObject mo)
            {
                Targets.Add(mo);
                mo.ARTargetGroup = this;
            }

            public void Remove(MilitaryObject mo)
            {
                Targets.Remove(mo);
                if (mo.ARTargetGroup == this)
                {
                    mo.ARTargetGroup = null;
                }
            }
        }

        #region Constants

        /// <summary>
        /// One combat round; every unit gets one chance to pick a target per round.
        /// </summary>
        public const float RoundTime = 1f;

        /// <summary>
        /// Starting distance of each zone from the centre line, on the team's own side.
        /// </summary>
        private static readonly float[] StartDistance = { 6000f, 4000f, 3000f, 2500f, 2000f, 3500f, 6000f, 0f, 0f };

        /// <summary>
        /// Where the defender's orbital defences and the planet surface lie.
        /// </summary>
        public const float OrbitPos = 8000f;
        public const float GroundPos = 9000f;

        /// <summary>
        /// A retreating group leaves the battle after falling back this far.
        /// </summary>
        public const float RetreatDistance = 10000f;

        /// <summary>
        /// Ships of a group stand this many times their width apart along the axis, as in a close
        /// line abreast.
        /// </summary>
        private const float WidthSpacing = 2.5f;

        #endregion

        private Battle battle;
        private TargetGroup[][] groups;
        private bool[] retreating = new bool[2];

        public AutoResolver()
        {
            TargetGroups = new TargetGroup[2][];
            JamChance = new double[2];
            ContaminationAttackList = new List<BShip>();
        }

        #region Properties

        /// <summary>
        /// For each team, the groups of the other team, indexed by zone.
        /// </summary>
        public TargetGroup[][] TargetGroups { get; private set; }

        /// <summary>
        /// For each team, the chance that its jamming turns aside an enemy tracking missile.
        /// </summary>
        public double[] JamChance { get; private set; }

        /// <summary>
        /// Attacking ships that reached the planet able to contaminate it.
        /// </summary>
        public List<BShip> ContaminationAttackList { get; private set; }

        #endregion

        #region Public methods

        /// <summary>
        /// Fights the battle to its end. When the clock runs out first, the battle ends as a
        /// draw.
        /// </summary>
        public void Resolve(Battle b)
        {
            battle = b;
            CreateTargetGroups();

            while (!b.Over)
            {
                UpdateRound(RoundTime);
                b.UpdateAutoResolve(RoundTime);

                if (!b.Over && b.TimeLeft <= 0)
                {
                    b.Over = true;
                    b.Results.SetResult(-1);
                }
            }
        }

        /// <summary>
        /// Every ship group of the team starts falling back; ships leave once their group has
        /// fallen back RetreatDistance. Defences and ground units stay.
        /// </summary>
        public void BeginRetreat(BattleTeam team)
        {
            retreating[team.Index] = true;
            if (groups == null)
            {
                return;
            }
            foreach (TargetGroup g in groups[team.Index])
            {
                if (IsShipZone(g.Zone) && g.RetreatStart == null)
                {
                    g.RetreatStart = g.Pos;
                }
            }
        }

        /// <summary>
        /// The ship flees the battle at once.
        /// </summary>
        public void RetreatSingleShip(BShip s)
        {
            if (s.ARTargetGroup != null)
            {
                s.ARTargetGroup.Remove(s);
            }
            s.DoRetreat();
        }

        /// <summary>
        /// How much the team's best psi booster raises its psi attacks.
        /// </summary>
        public float GetPsiBoost(int team)
        {
            int level = -1;
            foreach (BShip s in battle.Teams[team].Ships)
            {
                if (!s.OutOfAction)
                {
                    level = Math.Max(level, s.Type.Level(CapabilityType.PsiBoost));
                }
            }
            return Rules.GetPsiBoostModifier(level);
        }

        #endregion

        #region Set up

        private void CreateTargetGroups()
        {
            groups = new TargetGroup[2][];
            for (int team = 0; team < 2; team++)
            {
                // The attacker's side of the axis is negative.
                float side = team == 0 ? -1f : 1f;
                groups[team] = new TargetGroup[(int)Zone.Num];
                for (int z = 0; z < (int)Zone.Num; z++)
                {
                    float pos = side * StartDistance[z];
                    if (z == (int)Zone.Orbit)
                    {
                        pos = OrbitPos;
                    }
                    else if (z == (int)Zone.Ground)
                    {
                        pos = GroundPos;
                    }
                    groups[team][z] = new TargetGroup(team, (Zone)z, pos);
                }
            }
            TargetGroups[0] = groups[1];
            TargetGroups[1] = groups[0];

            foreach (BShip s in battle.Ships)
            {
                if (!s.Attached)
                {
                    groups[s.Team][(int)ZoneOf(s)].Add(s);
                }
            }
            foreach (BDefence d in battle.Defences)
            {
                Zone z = d.DefenceType.Location == DefenceType.DeploymentLocation.Orbital ? Zone.Orbit : Zone.Ground;
                groups[d.Team][(int)z].Add(d);
            }
            foreach (BGroundUnit gu in battle.GroundUnits)
            {
                if (gu.Landed)
                {
                    groups[gu.Team][(int)Zone.Ground].Add(gu);
                }
            }

            for (int team = 0; team < 2; team++)
            {
                if (retreating[team])
                {
                    BeginRetreat(battle.Teams[team]);
                }
            }
            UpdateGroupLengths();
            UpdateJamChances();
        }

        private Zone ZoneOf(BShip s)
        {
            if (s.CanMakeContaminationAttack || s.ShipType.Has(CapabilityType.Asteroid))
            {
                return Zone.Assault;
            }
            if (s.IsFighter)
            {
                return Zone.Fighters;
            }
            if (s.Type.Attack == 0)
            {
                return s.Type.GroundAttack > 0 ? Zone.Bombard : Zone.Rear;
            }
            foreach (WeaponSet ws in s.WeaponSets)
            {
                if (ws.LongRange)
                {
                    return Zone.LongRange;
                }
            }
            return s.Type.Attack > s.Type.Defence ? Zone.Strike : Zone.MainLine;
        }

        private static bool IsShipZone(Zone z)
        {
            return z != Zone.Orbit && z != Zone.Ground;
        }

        #endregion

        #region Rounds

        private void UpdateRound(float time)
        {
            if (!battle.RetreatAllowed && battle.TimeElapsed > Battle.MinRetreatTime)
            {
                battle.RetreatAllowed = true;
            }

            RemoveDeparted();

            for (int team = 0; team < 2; team++)
            {
                foreach (TargetGroup g in groups[team])
                {
                    if (g.Targets.Count == 0 || !IsShipZone(g.Zone))
                    {
                        continue;
                    }
                    if (g.RetreatStart != null)
                    {
                        FallBack(g, time);
                    }
                    else if (g.Zone == Zone.Assault)
                    {
                        MakeAssaultRun(g, time);
                    }
                    else
                    {
                        CloseIn(g, time);
                    }
                }
            }

            UpdateGroupLengths();
            UpdateJamChances();
        }

        /// <summary>
        /// Drops destroyed, surrendered and departing units from their groups.
        /// </summary>
        private void RemoveDeparted()
        {
            for (int team = 0; team < 2; team++)
            {
                foreach (TargetGroup g in groups[team])
                {
                    for (int i = g.Targets.Count - 1; i >= 0; i--)
                    {
                        MilitaryObject mo = g.Targets[i];
                        if (mo.OutOfAction || mo.Retreating || mo.Retreated)
                        {
                            g.Remove(mo);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Moves a ship group towards the nearest enemy group it can hurt, and stops once that
        /// group is within the range at which all its weapons of that kind reach (its longest
        /// range for a long range group). It never moves past the enemy group. A group that can
        /// hurt nothing stays where it is.
        /// </summary>
        private void CloseIn(TargetGroup g, float time)
        {
            bool air, ground;
            AttackKinds(g, out air, out ground);

            TargetGroup nearest = null;
            float nearestDist = float.MaxValue;
            foreach (TargetGroup e in groups[1 - g.Team])
            {
                if (e.Targets.Count == 0)
                {
                    continue;
                }
                bool space = e.Targets[0].IsSpaceObject;
                if ((space && !air) || (!space && !ground))
                {
                    continue;
                }
                float d = Math.Abs(e.Pos - g.Pos);
                if (d < nearestDist)
                {
                    nearestDist = d;
                    nearest = e;
                }
            }
            if (nearest == null)
            {
                return;
            }

            float range = EngageRange(g, nearest.Targets[0].IsSpaceObject);
            if (nearestDist <= range)
            {
                return;
            }

            float step = Math.Min(GroupSpeed(g) * time, nearestDist - range);
            g.Pos += Math.Sign(nearest.Pos - g.Pos) * step;
        }

        /// <summary>
        /// Planet assault ships head straight for the defender's orbit. Those that get there
        /// able to contaminate are noted for the aftermath.
        /// </summary>
        private void MakeAssaultRun(TargetGroup g, float time)
        {
            if (!battle.FightAtColony || g.Team != 0)
            {
                CloseIn(g, time);
                return;
            }

            if (g.Pos < OrbitPos)
            {
                g.Pos = Math.Min(OrbitPos, g.Pos + GroupSpeed(g) * time);
            }
            if (g.Pos >= OrbitPos)
            {
                foreach (MilitaryObject mo in g.Targets)
                {
                    BShip s = mo as BShip;
                    if (s != null && s.CanMakeContaminationAttack && !ContaminationAttackList.Contains(s))
                    {
                        ContaminationAttackList.Add(s);
                    }
                }
            }
        }

        /// <summary>
        /// Moves a retreating group back towards its own side; once it has gone RetreatDistance
        /// its ships leave the battle.
        /// </summary>
        private void FallBack(TargetGroup g, float time)
        {
            float away = g.Team == 0 ? -1f : 1f;
            g.Pos += away * GroupSpeed(g) * time;

            if (Math.Abs(g.Pos - g.RetreatStart.Value) >= RetreatDistance)
            {
                List<MilitaryObject> leaving = new List<MilitaryObject>(g.Targets);
                foreach (MilitaryObject mo in leaving)
                {
                    BShip s = mo as BShip;
                    if (s != null)
                    {
                        g.Remove(s);
                        s.DoRetreat();
                    }
                }
            }
        }

        /// <summary>
        /// A group moves at the speed of its slowest ship.
        /// </summary>
        private static float GroupSpeed(TargetGroup g)
        {
            float speed = float.MaxValue;
            foreach (MilitaryObject mo in g.Targets)
            {
                speed = Math.Min(speed, mo.MaxSpeed);
            }
            return speed == float.MaxValue ? 0f : speed;
        }

        private static void AttackKinds(TargetGroup g, out bool air, out bool ground)
        {
            air = ground = false;
            foreach (MilitaryObject mo in g.Targets)
            {
                foreach (WeaponSet ws in mo.WeaponSets)
                {
                    foreach (Weapon w in ws.Weapons)
                    {
                        air |= w.AirAttack > 0;
                        ground |= w.GroundAttack > 0;
                    }
                }
            }
        }

        /// <summary>
        /// The distance at which the group stops to fight targets of one kind: the shortest range
        /// among its weapons of that kind, or the longest for a long range group.
        /// </summary>
        private static float EngageRange(TargetGroup g, bool space)
        {
            float shortest = float.MaxValue;
            float longest = 0;
            foreach (MilitaryObject mo in g.Targets)
            {
                foreach (WeaponSet ws in mo.WeaponSets)
                {
                    foreach (Weapon w in ws.Weapons)
                    {
                        if ((space ? w.AirAttack : w.GroundAttack) <= 0)
                        {
                            continue;
                        }
                        shortest = Math.Min(shortest, w.Range);
                        longest = Math.Max(longest, w.Range);
                    }
                }
            }
            if (longest == 0)
            {
                return 0;
            }
            return g.Zone == Zone.LongRange ? longest : shortest;
        }

        private void UpdateGroupLengths()
        {
            for (int team = 0; team < 2; team++)
            {
                foreach (TargetGroup g in groups[team])
                {
                    float length = 0;
                    foreach (MilitaryObject mo in g.Targets)
                    {
                        length += mo.Width * WidthSpacing;
                    }
                    g.Length = length;
                }
            }
        }

        /// <summary>
        /// Each team jams with its best jamming unit still in action.
        /// </summary>
        private void UpdateJamChances()
        {
            for (int team = 0; team < 2; team++)
            {
                int level = -1;
                bool any = false;
                foreach (TargetGroup g in groups[team])
                {
                    foreach (MilitaryObject mo in g.Targets)
                    {
                        if (mo.Type.Has(CapabilityType.Jamming))
                        {
                            any = true;
                            level = Math.Max(level, mo.Type.Level(CapabilityType.Jamming));
                        }
                    }
                }
                JamChance[team] = any ? Rules.GetJammingChance(level) : 0;
            }
        }

        #endregion
    }
}

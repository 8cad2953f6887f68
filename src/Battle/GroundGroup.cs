/*
 * Manages a set of ground units as one group that moves in formation, shares one attack target and
 * reports combined status. Formation moves run GetNumberOfRows, CreateSlots, CalcFacingAngle,
 * SetSlotPositions and AssignUnitsToSlots in that order, then either order units to their slots or
 * place them directly. Update runs every frame: it prunes landing units, approaches whichever
 * target is set and every half second refreshes the moving, firing and under-fire flags for the
 * group list. Static helpers place freshly landed units into a nearby group of their team or start
 * a new one.
 */
#region Using Directives

using System;
using System.Collections.Generic;

using SlimDX;

using Armada2526;
using Armada2526.SlimDX;
using Armada2526.D3DGraphics;

using Armada2526.Battle.AI;
using Armada2526.Battle.UI;
using Armada2526.Battle.Graphix;

using Cydato;

#endregion

namespace Armada2526.Battle
{
    class GroundGroup
    {
        /// <summary>
        /// One cell of the formation grid. offset is its local 2D position, with rows running
        /// toward negative Y. pos is the world position SetSlotPositions derives from it, and unit
        /// is filled by AssignUnitsToSlots. blocked marks columns left empty so that a short row
        /// sits roughly centred.
        /// </summary>
        public class FormationSlot
        {
            public Vector2 offset;
            public Vector3 pos;
            public BGroundUnit unit;
            public int row;
            public int column;
            public bool blocked;

            public FormationSlot(Vector2 v, int r, int c)
            {
                offset = v;
                row = r;
                column = c;
            }
        }

        public List<BGroundUnit> Units { get; private set; }

        public BattleTeam Team { get; private set; }

        bool _selected;
        /// <summary>
        /// Setting selection pushes the same value to every current member; units added later keep
        /// their own flag.
        /// </summary>
        public bool Selected
        {
            get { return _selected; }

            set
            {
                _selected = value;

                foreach (BGroundUnit u in Units)
                    u.Selected = value;
            }
        }

        public bool AiControl
        { get; set; }

        public int SelectionNumber
        { get; set; }

        /// <summary>
        /// The three target fields are kept mutually exclusive: a non-null target assigned through
        /// any setter clears the other two, and Update pursues whichever remains. Unlike the other
        /// two setters, this one neither compares with the old value nor clears weapon targets.
        /// </summary>
        DefenceCluster _clusterToAttack;
        public DefenceCluster ClusterToAttack
        {
            get { return _clusterToAttack; }
            set
            {
                _clusterToAttack = value;

                if (value != null)
                {
                    _concentrationToAttack = null;
                    _groundGroupToAttack = null;
                }
            }
        }

        Concentration _concentrationToAttack;
        public Concentration ConcentrationToAttack
        {
            get { return _concentrationToAttack; }
            set
            {
                if (_concentrationToAttack != value)
                {
                    _concentrationToAttack = value;

                    if (value != null)
                    {
                        ClusterToAttack = null;
                        _groundGroupToAttack = null;

                        // Weapon targets are dropped only on a real change of target, so
                        // reassigning the same concentration leaves current firing alone.
                        ClearTargets();
                    }
                }
            }
        }

        GroundGroup _groundGroupToAttack;
        public GroundGroup GroundGroupToAttack
        {
            get { return _groundGroupToAttack; }
            set
            {
                if (value != _groundGroupToAttack)
                {
                    _groundGroupToAttack = value;

                    if (value != null)
                    {
                        _concentrationToAttack = null;
                        _clusterToAttack = null;

                        ClearTargets();
                    }
                }
            }
        }

        /// <summary>
        /// World position of the last ordered move, null until MoveTo, DeployTo or an attack
        /// approach sets it. Attack and landing logic measure from Dest in preference to the
        /// current centre, so a group already travelling is judged by where it will arrive.
        /// </summary>
        public Vector3? Dest
        { get; protected set; }

        /// <summary>
        /// Smallest of the members' longest weapon ranges (see CalcWeaponRange); it sets how close
        /// the attack routines approach.
        /// </summary>
        public float WeaponRange
        { get; protected set; }

        public bool IsMoving
        { get; set; }

        public bool UnderFire
        { get; set; }

        public bool Firing
        { get; set; }

        public bool Concealed
        { get; set; }

        public int LandingGroup
        { get; set; }

        public List<BGroundUnit> LandingUnits
        { get; protected set; }

        public AIGroupData AIData
        { get; private set; }

        /// <summary>
        /// Distances between formation rows and columns, recomputed on every AddUnits call.
        /// </summary>
        float rowSpacing;
        float colSpacing;

        /// <summary>
        /// Status flags are refreshed once per half second rather than every frame.
        /// </summary>
        const float statusUpdateTime = 0.5f;
        float timeSinceStatusUpdate;

        /// <summary>
        /// unitList must hold at least one unit, since the team is read from the first member.
        /// AIData is created before AddUnits because AddUnits registers each unit with it.
        /// </summary>
        public GroundGroup(List<BGroundUnit> unitList)
        {
            AIData = new AIGroupData(this);
            Units = new List<BGroundUnit>(unitList.Count);
            AddUnits(unitList);

            Team = Battle.Current.Teams[Units[0].Team];

            // A random starting phase in [0, 0.5) spreads the status refreshes of groups created
            // in the same frame over different frames.
            timeSinceStatusUpdate = (float)(Battle.Current.Rand.NextDouble() * statusUpdateTime);
        }

        public void AddUnits(List<BGroundUnit> newUnits)
        {
            // Spacing restarts at 200 by 250 and grows to 2.5 times the largest length or width
            // among the units passed in this call; members added earlier are not reconsidered.
            // Example: a unit of length 120 raises both spacings to 300.
            colSpacing = 200;
            rowSpacing = 250;

            foreach (BGroundUnit u in newUnits)
            {
                // A unit is first taken out of whatever group holds it, including this one, and
                // the Contains check then adds it here, so it is listed only once.
                if (u.Group != null)
                    u.Group.Remove(u);

                if (!Units.Contains(u))
                {
                    Units.Add(u);
                    u.Group = this;
                    AIData.AddGroundUnit(u);
                }

                if (colSpacing < u.Length * 2.5f)
                    colSpacing = u.Length * 2.5f;

                if (colSpacing < u.Width * 2.5f)
                    colSpacing = u.Width * 2.5f;

                if (rowSpacing < u.Length * 2.5f)
                    rowSpacing = u.Length * 2.5f;
            }

            WeaponRange = CalcWeaponRange(Units);
            CheckConcealed();
        }

        public void RemoveAll()
        {
            foreach (BGroundUnit u in Units)
                u.Group = null;

            Units.Clear();
            AIData.RemoveAll();
        }

        /// <summary>
        /// When the last unit is gone, WeaponRange keeps its previous value rather than being
        /// computed over an empty list; the group list is refreshed only for the active team.
        /// </summary>
        public void Remove(BGroundUnit u)
        {
            Units.Remove(u);
            u.Group = null;

            MainBattlePanel p = Battle.Current.MainBattlePanel;
            if (p != null && Team == p.ActiveTeam)
                p.groupList.UpdateGroup(this);

            if (Units.Count > 0)
                WeaponRange = CalcWeaponRange(Units);

            AIData.RemoveGroundUnit(u);
        }

        /// <summary>
        /// Landed and out-of-action units leave LandingUnits, and the list becomes null once it is
        /// empty. Only one attack routine runs per frame: cluster first, then ground group, then
        /// concentration.
        /// </summary>
        public void Update(float t)
        {
            if (LandingUnits != null)
            {
                LandingUnits.RemoveAll(x => x.Landed || x.OutOfAction);

                if (LandingUnits.Count == 0)
                    LandingUnits = null;
            }

            if (ClusterToAttack != null)
                DoAttackCluster();
            else if (GroundGroupToAttack != null)
                DoAttackGroundGroup();
            else if (ConcentrationToAttack != null)
                DoAttackConcentration();

            // UpdateStatus subtracts the period instead of zeroing, so leftover time carries over
            // and the average stays at one refresh per half second.
            timeSinceStatusUpdate += t;
            if (timeSinceStatusUpdate >= statusUpdateTime)
                UpdateStatus();
        }

        /// <summary>
        /// A manual move drops a cluster target; the attack routines call MoveToInLine directly and
        /// set Dest themselves so that their target survives.
        /// </summary>
        public void MoveTo(Vector3 pos, Vector3? dir)
        {
            MoveToInLine(this, pos, dir, Units);
            Dest = pos;

            ClusterToAttack = null;
        }

        public void DeployTo(Vector3 pos, Vector3 dir)
        {
            DeployToInLine(this, pos, dir, Units);
            Dest = pos;
        }

        /// <summary>
        /// With no units, min stays at float.MaxValue and max at float.MinValue, giving an inverted
        /// box.
        /// </summary>
        public void GetBoundingBox(out Vector3 min, out Vector3 max)
        {
            min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            max = new Vector3(float.MinValue, float.MinValue, float.MinValue);

            foreach (BGroundUnit u in Units)
            {
                Vector3 p = u.Pos3;
                if (p.X < min.X)
                    min.X = p.X;
                if (p.Y < min.Y)
                    min.Y = p.Y;
                if (p.Z < min.Z)
                    min.Z = p.Z;

                if (p.X > max.X)
                    max.X = p.X;
                if (p.Y > max.Y)
                    max.Y = p.Y;
                if (p.Z > max.Z)
                    max.Z = p.Z;
            }
        }

        public void RemoveFromGrid()
        {
            foreach (BGroundUnit u in Units)
                MilitaryObject.Colgrid.RemoveObject(u, u.Pos3, u.Radius);
        }

        /// <summary>
        /// Runs the same slot layout as MoveToInLine but moves nothing. It only reports where each
        /// occupied slot would be, as proxies sized by that unit's length and width.
        /// </summary>
        public List<Formation.Proxy> GetProxies(Vector3 target, Vector3 dir)
        {
            int nextRowLength;
            int nextNumRows;
            GetNumberOfRows(Units, out nextRowLength, out nextNumRows);

            List<FormationSlot> slots = CreateSlots(this, Units, nextNumRows, nextRowLength);

            CalcCenter(Units);
            float angle = CalcFacingAngle(dir);
            SetSlotPositions(slots, target, angle);
            AssignUnitsToSlots(slots, target, angle, Units);

            List<Formation.Proxy> proxies = new List<Formation.Proxy>();

            foreach (FormationSlot s in slots)
            {
                if (s.unit != null)
                {
                    Formation.Proxy p = new Formation.Proxy(null, s.pos, dir);
                    p.XSize = s.unit.Length;
                    p.YSize = s.unit.Width;

                    proxies.Add(p);
                }
            }

            return proxies;
        }

        /// <summary>
        /// Distance from the first to the last column centre of a full row before jitter; for
        /// example 8 columns at colSpacing 300 give 2100.
        /// </summary>
        public float GetWidth()
        {
            int rowLength;
            int numRows;
            GetNumberOfRows(Units, out rowLength, out numRows);

            float width = colSpacing * (rowLength - 1);
            return width;
        }

        /// <summary>
        /// The group counts as concealed only if every member is; an empty group counts as
        /// concealed.
        /// </summary>
        public void CheckConcealed()
        {
            bool concealed = true;
            foreach (BGroundUnit gu in Units)
                if (!gu.Concealed)
                    concealed = false;

            if (Concealed != concealed)
                Concealed = concealed;
        }

        /// <summary>
        /// A landed unit first tries the group carrying its landing tag. If that group's Dest, or
        /// its centre when it has none, is over 5000 away (compared squared against 25,000,000),
        /// the nearest same-team group is tried under the same limit. Failing both, a new group is
        /// made with the team's AI flag and the tag's still-landing units. If no group has the tag
        /// at all, tooFar stays false and a new group is made without searching for the nearest.
        /// </summary>
        public static void AddLandedUnitToGroup(BGroundUnit g)
        {
            GroundGroup closestGroup = Battle.Current.GroundGroups.Find(x => x.LandingGroup == g.LandingGroup);

            bool tooFar = false;

            if (closestGroup != null)
            {
                Vector3 pos = closestGroup.Dest ?? CalcBoundingSphere(closestGroup.Units).Center;
                Vector3 toGroup = pos - g.Pos3;
                if (toGroup.LengthSquared() > (5000 * 5000))
                {
                    closestGroup = null;
                    tooFar = true;
                }
            }

            if (tooFar)
            {
                closestGroup = FindNearesetGroup(g);

                if (closestGroup != null)
                {
                    Vector3 pos = closestGroup.Dest ?? CalcBoundingSphere(closestGroup.Units).Center;
                    if ((pos - g.Pos3).LengthSquared() > (5000 * 5000))
                        closestGroup = null;
                }
            }

            List<BGroundUnit> units = new List<BGroundUnit>();
            units.Add(g);

            if (closestGroup == null)
            {
                closestGroup = Battle.Current.CreateGroup(units, Battle.Current.Teams[g.Team]);
                closestGroup.AiControl = Battle.Current.Teams[g.Team].AI;
                closestGroup.SetLandingUnits(g.LandingGroup);
            }
            else
                closestGroup.AddUnits(units);
        }

        /// <summary>
        /// Groups of other teams and empty groups score float.MaxValue so that any real candidate
        /// beats them; distance is measured to Dest when set, else to the bounding-sphere centre.
        /// </summary>
        public static GroundGroup FindNearesetGroup(BGroundUnit gu)
        {
            BattleTeam team = Battle.Current.Teams[gu.Team];

            GroundGroup closest = Cydato.AIUtils.FindBestMin(Battle.Current.GroundGroups, x =>
                {
                    if (x.Team != team || x.Units.Count == 0)
                        return float.MaxValue;
                    
                    Vector3 pos = x.Dest ?? CalcBoundingSphere(x.Units).Center;
                    return (pos - gu.Pos3).LengthSquared();
                });

            return closest;
        }

        static int nextLandingGroupTag;
        /// <summary>
        /// Hands out increasing tags, starting at 0, from one static counter shared by all groups.
        /// </summary>
        public static int GetNextLandingGroupTag()
        {
            return nextLandingGroupTag++;
        }

        /// <summary>
        /// Collects this team's units with tag lg that still have a parent ship which is not
        /// attached and are neither landed nor out of action. Update removes them as they land.
        /// Existing entries are kept and new matches are appended.
        /// </summary>
        public void SetLandingUnits(int lg)
        {
            LandingGroup = lg;

            if (LandingUnits == null)
                LandingUnits = new List<BGroundUnit>();

            foreach (BGroundUnit u in Battle.Current.GroundUnits)
            {
                if (!u.Landed && !u.OutOfAction && u.ParentShip != null &&
                    u.LandingGroup == lg && u.Team == Team.Index && !u.ParentShip.Attached)
                    LandingUnits.Add(u);
            }
        }

        /// <summary>
        /// Returns the member with the smallest squared distance to p.
        /// </summary>
        public BGroundUnit GetNearestTo(Vector3 p)
        {
            return Cydato.AIUtils.FindBestMin<BGroundUnit>(Units,
                d => (d.Pos3 - p).LengthSquared());
        }

        public void ClearAllTargets()
        {
            _clusterToAttack = null;
            _groundGroupToAttack = null;
            _concentrationToAttack = null;
        }

        /// <summary>
        /// Halts a moving group short of its destination. If the centre is already within 500 of
        /// Dest, nothing changes; otherwise the group is re-sent 500 along the line toward Dest.
        /// Example: a centre 2000 from Dest gets a new target 500 from the centre, snapped to the
        /// surface. Going through MoveTo also drops any cluster target.
        /// </summary>
        public void Stop()
        {
            if (!IsMoving || !Dest.HasValue)
                return;

            GetNearestTo(Dest.Value);
            Vector3 center = CalcCenter(Units);
            
            Vector3 toDest = Dest.Value - center;
            if (toDest.LengthSquared() < (500 * 500))
                return;

            toDest.Normalize();

            Vector3 newDest = center + (toDest * 500);
            newDest = PlanetRenderer.GetNearestPoint(newDest);
            MoveTo(newDest, null);
        }

        /// <summary>
        /// Only a null weapon or one with nonzero GroundAttack gets a list. A ground-group target
        /// wins over a cluster, and with only a concentration target the result is null.
        /// </summary>
        public List<MilitaryObject> GetPreferredTargets(Weapon w)
        {
            List<MilitaryObject> mos = null;

            if (w == null || w.GroundAttack != 0)
            {
                if (GroundGroupToAttack != null)
                {
                    mos = new List<MilitaryObject>();

                    foreach (BGroundUnit u in GroundGroupToAttack.Units)
                        mos.Add(u);
                }
                else if (ClusterToAttack != null)
                {
                    mos = new List<MilitaryObject>();

                    foreach (BDefence d in ClusterToAttack.Items)
                        mos.Add(d);
                }
            }

            return mos;
        }

        /// <summary>
        /// Without dir, the formation faces along the vector from the current centre to pos. Each
        /// assigned unit is sent to its slot and told to face that same way when not firing.
        /// </summary>
        public static void MoveToInLine(GroundGroup g, Vector3 pos, Vector3? dir,
            List<BGroundUnit> Units)
        {
            int numRows;
            int rowLength;
            GetNumberOfRows(Units, out rowLength, out numRows);

            List<FormationSlot> slots = CreateSlots(g, Units, numRows, rowLength);
            Vector3 center = CalcCenter(Units);

            Vector3 v;
            if (dir != null)
                v = dir.Value;
            else
                v = pos - center;

            float angle = CalcFacingAngle(v);

            SetSlotPositions(slots, pos, angle);
            AssignUnitsToSlots(slots, pos, angle, Units);

            foreach (FormationSlot s in slots)
            {
                if (s.unit != null)
                {
                    s.unit.MoveTo(s.pos);

                    s.unit.FaceWhenNotFiring = v;
                }
            }
        }

        /// <summary>
        /// Angle about Z that turns local +Y onto moveVec: a vector along +Y gives pi/2 - pi/2 = 0,
        /// and one along +X gives -pi/2.
        /// </summary>
        static float CalcFacingAngle(Vector3 moveVec)
        {
            float angle = (float)(Math.Atan2(moveVec.Y, moveVec.X) - (Math.PI / 2));
            return angle;
        }

        /// <summary>
        /// Row r sits r*rowSpacing toward negative Y, and its columns start at
        /// -colSpacing*(rowLength/2) and advance in colSpacing steps. In a short row the surplus
        /// columns are blocked at both edges, with the odd one at the high end. Example: rowLength
        /// 8 with 3 units left gives preRows 5, blocking columns 0, 1 and 5 to 7 and leaving 2 to
        /// 4. Each row thus has exactly numInRow free slots.
        /// </summary>
        static List<FormationSlot> CreateSlots(GroundGroup g, List<BGroundUnit> Units,
            int numRows, int rowLength)
        {
            List<FormationSlot> slots = new List<FormationSlot>(numRows * rowLength);

            int numRemaining = Units.Count;

            Vector2 v = new Vector2(0, 0);

            for (int r = 0; r < numRows; r++)
            {
                int numInRow;
                if (numRemaining >= rowLength)
                    numInRow = rowLength;
                else
                    numInRow = numRemaining;

                int preRows = rowLength - numInRow;

                Vector2 v2 = v;
                v2.X -= g.colSpacing * (rowLength / 2);

                for (int c = 0; c < rowLength; c++)
                {
                    FormationSlot slot = new FormationSlot(v2, r, c);
                    slots.Add(slot);
                    if (c < preRows / 2 || c >= rowLength - ((preRows + 1) / 2))
                        slot.blocked = true;

                    v2.X += g.colSpacing;
                }

                numRemaining -= numInRow;

                v.Y -= g.rowSpacing;
            }

            // Jitter is a third of what each gap leaves beyond 100; with rowSpacing 250 each slot
            // shifts by up to 50 either way in Y.
            float yJitter = (g.rowSpacing - 100) / 3;
            float xJitter = (g.colSpacing - 100) / 3;
            JitterSlotPositions(slots, xJitter, yJitter);

            return slots;
        }

        /// <summary>
        /// Rows hold 8 by default. If that would need more than 10 rows, the grid turns roughly
        /// square with 1 + floor(sqrt(count)) columns; for example 100 units give 11 columns.
        /// </summary>
        static void GetNumberOfRows(List<BGroundUnit> Units, out int rowLength, out int numRows)
        {
            rowLength = 8;
            numRows = Utils.DivideRoundingUp(Units.Count, rowLength);

            if (numRows > 10)
            {
                rowLength = 1 + (int)(Math.Sqrt(Units.Count));
                numRows = Utils.DivideRoundingUp(Units.Count, rowLength);
            }
        }

        /// <summary>
        /// Adds a uniform offset in [-jitter, +jitter) on each axis from the battle's shared
        /// Random, so layouts differ between calls.
        /// </summary>
        public static void JitterSlotPositions(List<FormationSlot> slots, float xJitter, float yJitter)
        {
            Random rand = Battle.Current.Rand;
            foreach (FormationSlot s in slots)
            {
                s.offset.X += (float)(((xJitter * rand.NextDouble()) * 2) - xJitter);
                s.offset.Y += (float)(((yJitter * rand.NextDouble()) * 2) - yJitter);
            }
        }

        /// <summary>
        /// Assignment is greedy: in list order, each unit takes the nearest slot that is neither
        /// blocked nor taken, so slot.pos must already be set by SetSlotPositions. Earlier units
        /// get first pick, which can leave later units with distant slots.
        /// </summary>
        public static void AssignUnitsToSlots(List<FormationSlot> slots, Vector3 pos,
            float angle, List<BGroundUnit> Units)
        {
            foreach (BGroundUnit u in Units)
            {
                List<FormationSlot> f = slots;
                FormationSlot slot = Cydato.AIUtils.FindBestMin<FormationSlot>(f,
                    x =>
                    {
                        bool b = x.blocked || x.unit != null;
                        if (!b)
                            return (x.pos - u.Pos3).LengthSquared();
                        else
                            return float.MaxValue;
                    });

                slot.unit = u;
            }
        }

        /// <summary>
        /// Builds one transform per call: rotate the local grid by angle about Z, then apply a yaw
        /// and pitch derived from the unit direction from PlanetRenderer.Origin to pos, then
        /// translate to pos. With SlimDX row vectors the leftmost matrix applies first. Each
        /// transformed point is then snapped to the surface with GetNearestPoint.
        /// </summary>
        public static void SetSlotPositions(List<FormationSlot> slots, Vector3 pos,
            float angle)
        {
            Matrix r1 = Matrix.RotationZ(angle);

            Vector3 diff = pos - PlanetRenderer.Origin;
            diff.Normalize();
            double yaw = Math.Asin(-diff.X);
            double pitch = Math.Asin(diff.Y * Math.Cos(yaw));
            
            Matrix r = Matrix.RotationYawPitchRoll((float)yaw, (float)pitch, 0);
            r = r1 * r * Matrix.Translation(pos);

            foreach (FormationSlot s in slots)
            {
                Vector3 v = new Vector3(s.offset, 0);
                v = Vector3.TransformCoordinate(v, r);

                v = PlanetRenderer.GetNearestPoint(v);

                s.pos = v;
            }
        }

        /// <summary>
        /// The plain mean of member positions may lie off the surface, so it is snapped back. The
        /// list must not be empty: dividing by a count of zero yields NaN components.
        /// </summary>
        public static Vector3 CalcCenter(List<BGroundUnit> units)
        {
            Vector3 v = Vector3.Zero;
            foreach (BGroundUnit u in units)
                v += u.Pos3;

            v /= units.Count;

            v = PlanetRenderer.GetNearestPoint(v);
            return v;
        }

        /// <summary>
        /// A single unit gets a fixed radius of 1 around its position; two or more use
        /// BoundingSphere.FromPoints.
        /// </summary>
        public static BoundingSphere CalcBoundingSphere(List<BGroundUnit> units)
        {
            if (units.Count == 1)
                return new BoundingSphere(units[0].Pos3, 1);

            Vector3[] points = new Vector3[units.Count];
            for (int i = 0; i < units.Count; i++)
                points[i] = units[i].Pos3;

            return BoundingSphere.FromPoints(points);
        }

        /// <summary>
        /// Each unit contributes its longest weapon range, and the group takes the smallest of
        /// these. Example: weapons of 800 and 1200 on one unit and 600 on another give 600. Unarmed
        /// units are skipped, and with none armed the result stays float.MaxValue.
        /// </summary>
        public static float CalcWeaponRange(List<BGroundUnit> units)
        {
            float min = float.MaxValue;

            foreach (BGroundUnit u in units)
            {
                float minRange = float.MinValue;

                foreach (WeaponSet ws in u.WeaponSets)
                {
                    foreach (Weapon w in ws.Weapons)
                    {
                        if (w.Range > minRange)
                            minRange = w.Range;
                    }
                }

                if (minRange != float.MinValue && minRange < min)
                    min = minRange;
            }

            return min;
        }

        /// <summary>
        /// The group moves only when out of reach. Effective range is WeaponRange less the group's
        /// own radius, floored at 100, and distance runs from Dest (or the centre) to the
        /// concentration's edge. Example: WeaponRange 1000 and radius 300 give 700. A concentration
        /// of radius 200 whose centre is 1200 away is 1000 out of reach, so the group heads for the
        /// point 900 from that centre, on the group's side. An empty concentration keeps the target
        /// but does nothing.
        /// </summary>
        void DoAttackConcentration()
        {
            Concentration c = ConcentrationToAttack;
            if (c.Count == 0)
                return;

            BoundingSphere sphere = CalcBoundingSphere(Units);
            float range = WeaponRange - sphere.Radius;
            if (range < 100)
                range = 100;

            Vector3 pos = Dest ?? sphere.Center;

            float dist = (c.Center - pos).Length() - c.Radius;
            if (dist > range)
            {
                Vector3 dir = sphere.Center - c.Center;
                dir.Normalize();
                Vector3 dest = c.Center + (dir * (range + c.Radius));

                MoveToInLine(this, dest, null, Units);
                Dest = dest;
            }
        }

        /// <summary>
        /// Uses the same approach rule as concentrations but measures to the single defence nearest
        /// the group centre, with no target radius. An emptied cluster is dropped as the target.
        /// </summary>
        void DoAttackCluster()
        {
            if (ClusterToAttack.Items.Count == 0)
            {
                ClusterToAttack = null;
                return;
            }

            BoundingSphere sphere = CalcBoundingSphere(Units);
            float range = WeaponRange - sphere.Radius;
            if (range < 100)
                range = 100;

            Vector3 pos = Dest ?? sphere.Center;

            BDefence d = ClusterToAttack.GetNearestTo(sphere.Center);
            Vector3 groupCenter = d.Pos3;
            float dist = (groupCenter - pos).Length();
            if (dist > range)
            {
                Vector3 dir = sphere.Center - groupCenter;
                dir.Normalize();
                Vector3 dest = groupCenter + (dir * range);

                MoveToInLine(this, dest, null, Units);
                Dest = dest;
            }
        }

        /// <summary>
        /// Like DoAttackCluster, but closes on the enemy unit nearest the group centre, and drops
        /// the target once that group has no units.
        /// </summary>
        void DoAttackGroundGroup()
        {
            if (GroundGroupToAttack.Units.Count == 0)
            {
                GroundGroupToAttack = null;
                return;
            }

            BoundingSphere sphere = CalcBoundingSphere(Units);
            float range = WeaponRange - sphere.Radius;
            if (range < 100)
                range = 100;

            Vector3 pos = Dest ?? sphere.Center;

            BGroundUnit u = GroundGroupToAttack.GetNearestTo(sphere.Center);
            Vector3 groupCenter = u.Pos3;
            float dist = (groupCenter - pos).Length();
            if (dist > range)
            {
                Vector3 dir = sphere.Center - groupCenter;
                dir.Normalize();
                Vector3 dest = groupCenter + (dir * range);

                MoveToInLine(this, dest, null, Units);
                Dest = dest;
            }
        }

        /// <summary>
        /// Places units at once instead of ordering moves. It builds the same slot layout as
        /// CreateSlots inline and faces dir. For each slot, dir is projected with
        /// Helper.ProjectToPlane against the vector from the planet origin,
        /// Formation.GetFreeDeploymentPosition picks the point, and PositionOnPlanet puts the unit
        /// there.
        /// </summary>
        public static void DeployToInLine(GroundGroup g, Vector3 pos, Vector3 dir,
            List<BGroundUnit> Units)
        {
            int numRows;
            int rowLength;
            GetNumberOfRows(Units, out rowLength, out numRows);

            List<FormationSlot> slots = new List<FormationSlot>(numRows * rowLength);

            int numRemaining = Units.Count;

            Vector2 v = new Vector2(0, 0);

            for (int r = 0; r < numRows; r++)
            {
                int numInRow;
                if (numRemaining >= rowLength)
                    numInRow = rowLength;
                else
                    numInRow = numRemaining;

                int preRows = rowLength - numInRow;

                Vector2 v2 = v;
                v2.X -= g.colSpacing * (rowLength / 2);

                for (int c = 0; c < rowLength; c++)
                {
                    FormationSlot slot = new FormationSlot(v2, r, c);
                    slots.Add(slot);
                    if (c < preRows / 2 || c >= rowLength - ((preRows + 1) / 2))
                        slot.blocked = true;

                    v2.X += g.colSpacing;
                }

                numRemaining -= numInRow;

                v.Y -= g.rowSpacing;
            }

            float yJitter = (g.rowSpacing - 100) / 3;
            float xJitter = (g.colSpacing - 100) / 3;
            JitterSlotPositions(slots, xJitter, yJitter);

            float angle = (float)(Math.Atan2(
                dir.Y,
                dir.X) - (Math.PI / 2));

            SetSlotPositions(slots, pos, angle);
            AssignUnitsToSlots(slots, pos, angle, Units);

            foreach (FormationSlot s in slots)
            {
                if (s.unit != null)
                {
                    Vector3 p = s.pos;
                    Vector3 planetToPos = p - PlanetRenderer.Origin;

                    Vector3 projectedDir = Helper.ProjectToPlane(dir, planetToPos);

                    p = Formation.GetFreeDeploymentPosition(s.unit, p, projectedDir);

                    s.unit.PositionOnPlanet(p, projectedDir);
                }
            }
        }

        /// <summary>
        /// A group is moving if any member moves, and firing or under fire if any member fired or
        /// was hit within the last second of battle time. The group list is redrawn only when one
        /// of these flags changed.
        /// </summary>
        void UpdateStatus()
        {
            timeSinceStatusUpdate -= statusUpdateTime;

            bool refreshNeededNow = false;

            double time = Battle.Current.TimeElapsed;

            bool moving = false;
            foreach (BGroundUnit u in Units)
            {
                if (u.IsMoving)
                {
                    moving = true;
                    break;
                }
            }

            if (moving != IsMoving)
            {
                IsMoving = moving;
                refreshNeededNow = true;
            }

            bool firing = false;
            bool underFire = false;

            foreach (BGroundUnit u in Units)
            {
                if (time - u.LastFireTime < 1)
                    firing = true;

                if (time - u.LastUnderFireTime < 1)
                    underFire = true;
            }

            if (Firing != firing)
            {
                Firing = firing;
                refreshNeededNow = true;
            }

            if (UnderFire != underFire)
            {
                UnderFire = underFire;
                refreshNeededNow = true;
            }

            if (refreshNeededNow)
            {
                MainBattlePanel panel = MainBattlePanel.Current;
                panel.groupList.UpdateGroup(this);
            }
        }

        /// <summary>
        /// Drops the current target of every weapon set of every member, so weapons choose afresh
        /// after the group target changes.
        /// </summary>
        void ClearTargets()
        {
            foreach (BGroundUnit u in Units)
            {
                foreach (WeaponSet ws in u.WeaponSets)
                    ws.ClearTarget();
            }
        }
    }
}

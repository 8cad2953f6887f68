using System;
using System.Collections.Generic;
using System.Diagnostics;
using SlimDX;

namespace Armada2526.Battle
{
    /// <summary>
    /// The base of every space formation. It keeps the formation's own copy of its ships, sorts
    /// them into lines and gives each one a slot. A slot is a parametric position on one line;
    /// the subclasses turn that parameter into a place in space (ParamToPosAbs) and move the
    /// ships there. Angles follow the negated atan2 convention: a facing vector is (cos, -sin).
    /// </summary>
    abstract class Formation
    {
        #region Nested types

        /// <summary>
        /// Close, Loose and Open are stepped through by their integer values (0 to 2) in the
        /// battle panel, so their order must stay. Touching is tighter than Close but is not
        /// offered by the panel.
        /// </summary>
        public enum FormationSpacing
        {
            Close,
            Loose,
            Open,
            Touching
        }

        /// <summary>
        /// Ordered from worst to best, so suitabilities compare with &lt; and &gt;.
        /// </summary>
        public enum Suitability
        {
            NOT_SUITABLE,
            SUITABLE,
            PREFFERRED
        }

        /// <summary>
        /// One place in the formation: a parametric offset on a line, and the ship filling it (null
        /// while empty). PathPosition is the parameter at which the ship's current path starts.
        /// </summary>
        public class Slot
        {
            public BShip Ship;
            public int Line;
            public float ParametricOffset;
            public float PathPosition;

            public Slot()
            {
            }

            public override string ToString()
            {
                return "Line " + Line + " at " + ParametricOffset;
            }
        }

        /// <summary>
        /// Where one unit would stand if the formation were placed at a point: used to draw move
        /// markers before an order is given. XSize is the unit's length and YSize its width.
        /// </summary>
        public class Proxy
        {
            public BShip Ship;
            public Vector3 Pos;
            public Vector3 Dir;
            public float XSize;
            public float YSize;

            public Proxy(BShip ship, Vector3 pos, Vector3 dir)
            {
                Ship = ship;
                Pos = pos;
                Dir = dir;
                if (ship != null)
                {
                    XSize = ship.Length;
                    YSize = ship.Width;
                }
            }
        }

        #endregion

        #region Fields

        /// <summary>
        /// Number of points tested along each line when measuring distances and sizes.
        /// </summary>
        private const int PointsToTest = 16;

        /// <summary>
        /// Free deployment positions are looked for on this many rings around the wanted spot.
        /// </summary>
        private const int DeploymentRings = 20;

        private static TraceSwitch traceSwitch = new TraceSwitch("Formation", "Battle formation placement");

        private int _numLines = 1;
        private FormationSpacing _spacing = FormationSpacing.Close;

        /// <summary>
        /// False for a formation that only works out positions (see GetProxies): it then assigns
        /// slots but gives the ships no paths and does not move them.
        /// </summary>
        protected bool touchShips = true;

        #endregion

        #region Constructors

        protected Formation()
        {
            Ships = new List<BShip>();
            Slots = new List<Slot>();
            KeyShips = new BShip[_numLines];
            ShipsPerLine = new int[_numLines];
        }

        protected Formation(List<BShip> shipList)
            : this()
        {
            AddShips(shipList);
        }

        /// <summary>
        /// Makes an empty formation of the given Formation subclass.
        /// </summary>
        public static Formation Create(Type formationType)
        {
            return (Formation)Activator.CreateInstance(formationType);
        }

        #endregion

        #region Properties

        /// <summary>
        /// The formation's own list; the group keeps a separate one.
        /// </summary>
        public List<BShip> Ships { get; private set; }

        public List<Slot> Slots { get; private set; }

        /// <summary>
        /// The ship each line keeps pace with, indexed by line; null while a line has none.
        /// </summary>
        protected BShip[] KeyShips { get; private set; }

        /// <summary>
        /// How many ships SortShipsIntoLines put in each line.
        /// </summary>
        protected int[] ShipsPerLine { get; private set; }

        public Vector3 Center { get; protected set; }

        public Vector3 TargetPos { get; protected set; }

        public float Dir { get; protected set; }

        public float TargetDir { get; protected set; }

        public Vector3 Dir3
        {
            get { return new Vector3((float)Math.Cos(Dir), -(float)Math.Sin(Dir), 0); }
        }

        public Vector3 TargetDir3
        {
            get { return new Vector3((float)Math.Cos(TargetDir), -(float)Math.Sin(TargetDir), 0); }
        }

        /// <summary>
        /// Setting a new value lets the formation re-sort its ships.
        /// </summary>
        public int NumLines
        {
            get { return _numLines; }
            set
            {
                if (value != _numLines)
                {
                    _numLines = value;
                    NumLinesChanged();
                }
            }
        }

        public FormationSpacing Spacing
        {
            get { return _spacing; }
            set
            {
                if (value != _spacing)
                {
                    _spacing = value;
                    SpacingChanged();
                }
            }
        }

        /// <summary>
        /// Whether ships of this formation hold their flight level, which flattens their paths.
        /// </summary>
        public virtual bool UseFlightLevel
        {
            get { return true; }
        }

        /// <summary>
        /// X is the depth along the facing, Y the width across it.
        /// </summary>
        public virtual Vector2 Dimensions
        {
            get
            {
                Vector3 min, max;
                LocalExtents(out min, out max);
                return new Vector2(max.X - min.X, max.Y - min.Y);
            }
        }

        public abstract int MaxLinesAllowed { get; }

        public abstract int MinLinesAllowed { get; }

        /// <summary>
        /// Parameters on a line run from 0 to NumSegments.
        /// </summary>
        protected abstract int NumSegments { get; set; }

        #endregion

        #region Abstract and virtual members

        public abstract string FormationName();

        /// <summary>
        /// Sorts the ships into lines, makes the slots and fills them.
        /// </summary>
        public abstract void Initialize();

        /// <summary>
        /// Called once per frame by the group.
        /// </summary>
        public abstract void Update();

        /// <summary>
        /// Places the formation and its ships at once, centred on pos and facing dir.
        /// </summary>
        public abstract void Deploy(Vector3 pos, Vector3 dir);

        public abstract void MoveTo(Vector3 target, bool moveFormed);

        public abstract void MoveTo(Vector3 target, Vector3 finalFacing, bool moveFormed);

        /// <summary>
        /// The absolute position of parameter p on line ln.
        /// </summary>
        protected abstract Vector3 ParamToPosAbs(float p, int ln);

        /// <summary>
        /// The point of the formation's lines nearest to p, testing pointsToTest points per line
        /// where a line is not straight.
        /// </summary>
        protected abstract Vector3 ClosestPointTo(Vector3 p, int pointsToTest);

        /// <summary>
        /// Works out the sizes of the lines once the ships are sorted into them.
        /// </summary>
        protected abstract void SetSizeData();

        protected abstract Suitability ShipSuitableForLine(BShip s, int line);

        protected abstract void SpacingChanged();

        protected abstract void ShipsAdded();

        protected abstract void ShipsRemoved(int line);

        protected abstract void NumLinesChanged();

        protected abstract void TargetDirChanged();

        /// <summary>
        /// The size of line 1 and up relative to line 0; bigger lines take more ships.
        /// </summary>
        protected virtual float LineSizeRatio(int line)
        {
            return 1f;
        }

        public virtual Vector3 GetShipUpVector(BShip s)
        {
            return new Vector3(0, 0, -1);
        }

        /// <summary>
        /// The formation counts as moving while it drifts or turns, or while a ship still looks for
        /// its slot.
        /// </summary>
        public virtual bool IsMoving()
        {
            if (Center != TargetPos || Dir != TargetDir)
                return true;
            foreach (BShip s in Ships)
                if (s.Slot == null)
                    return true;
            return false;
        }

        /// <summary>
        /// Holds the formation where it is now.
        /// </summary>
        public virtual void Stop()
        {
            TargetPos = Center;
            TargetDir = Dir;
        }

        /// <summary>
        /// The facing the formation would take to move to target: straight at it, or the present
        /// facing when the target is nearer than half the formation's width unless forceMove.
        /// </summary>
        protected virtual Vector3 GetDirIfMovedTo(Vector3 target, bool flip, bool forceMove)
        {
            Vector3 d = target - Center;
            d.Z = 0;
            if (d == Vector3.Zero || (!forceMove && d.Length() < Dimensions.Y * 0.5f))
                return Dir3;

            d.Normalize();
            if (flip)
                d = -d;
            return d;
        }

        #endregion

        #region Ships

        /// <summary>
        /// Ships already in the formation are skipped. The first ships added place the formation
        /// where they are and facing their average heading.
        /// </summary>
        public void AddShips(List<BShip> newShips)
        {
            bool wasEmpty = Ships.Count == 0;

            foreach (BShip s in newShips)
            {
                if (Ships.Contains(s))
                    continue;

                Ships.Add(s);
                s.Slot = null;
                if (touchShips)
                    s.UseFlightLevel = UseFlightLevel;
            }

            if (Ships.Count == 0)
                return;

            if (wasEmpty)
            {
                PlaceAtShips();
                Initialize();
            }
            else
            {
                ShipsAdded();
            }
        }

        public void RemoveShip(BShip s)
        {
            if (!Ships.Remove(s))
                return;

            int line = s.Line;
            if (s.Slot != null)
            {
                s.Slot.Ship = null;
                s.Slot = null;
            }

            for (int i = 0; i < KeyShips.Length; i++)
                if (KeyShips[i] == s)
                    KeyShips[i] = null;

            if (line >= 0 && line < ShipsPerLine.Length && ShipsPerLine[line] > 0)
                ShipsPerLine[line]--;

            ShipsRemoved(line);
        }

        public void RemoveAll()
        {
            ClearSlots();
            Ships.Clear();
            Slots.Clear();
            ClearKeyShips();
            ShipsPerLine = new int[NumLines];
        }

        #endregion

        #region Orders

        public void SetNewDirection(float dir)
        {
            TargetDir = dir;
            TargetDirChanged();
        }

        /// <summary>
        /// Places the ships again at the formation's target, used while deploying after a change
        /// of lines or spacing. The ships are taken off the collision grid first, since Deploy
        /// puts them back.
        /// </summary>
        public void Redeploy()
        {
            if (touchShips && Battle.Current != null && Battle.Current.MObjectGrid != null)
            {
                foreach (BShip s in Ships)
                    Battle.Current.MObjectGrid.RemoveObject(s, s.Pos3, s.Radius);
            }
            Deploy(TargetPos, TargetDir3);
        }

        /// <summary>
        /// Where each ship would stand if the formation were deployed at target facing dir (or
        /// facing from its centre to target when dir is null). Works on a copy of the formation
        /// and leaves every ship's slot and line as they were.
        /// </summary>
        public List<Proxy> GetProxies(Vector3 target, Vector3? dir)
        {
            Vector3 facing = dir ?? GetDirIfMovedTo(target, false, true);
            if (facing == Vector3.Zero)
                facing = TargetDir3;

            List<Proxy> proxies = new List<Proxy>(Ships.Count);
            if (Ships.Count == 0)
                return proxies;

            Slot[] oldSlots = new Slot[Ships.Count];
            int[] oldLines = new int[Ships.Count];
            for (int i = 0; i < Ships.Count; i++)
            {
                oldSlots[i] = Ships[i].Slot;
                oldLines[i] = Ships[i].Line;
            }

            Formation copy = Create(GetType());
            copy.touchShips = false;
            copy._numLines = _numLines;
            copy._spacing = _spacing;
            copy.KeyShips = new BShip[_numLines];
            copy.Ships.AddRange(Ships);
            copy.Deploy(target, facing);

            foreach (BShip s in copy.Ships)
            {
                if (s.Slot != null)
                    proxies.Add(new Proxy(s, copy.ParamToPosAbs(s.Slot.ParametricOffset, s.Slot.Line), facing));
            }

            for (int i = 0; i < Ships.Count; i++)
            {
                Ships[i].Slot = oldSlots[i];
                Ships[i].Line = oldLines[i];
            }

            return proxies;
        }

        #endregion

        #region Measures

        /// <summary>
        /// The average position of the ships, or the formation centre when it has none.
        /// </summary>
        public Vector3 CalculateCenter()
        {
            if (Ships.Count == 0)
                return Center;

            Vector3 sum = Vector3.Zero;
            foreach (BShip s in Ships)
                sum += s.Pos3;
            return sum / (float)Ships.Count;
        }

        /// <summary>
        /// The box around the ships' positions. With no ships min stays at float.MaxValue and max
        /// at float.MinValue.
        /// </summary>
        public void BoundingBox(out Vector3 min, out Vector3 max)
        {
            min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            max = new Vector3(float.MinValue, float.MinValue, float.MinValue);

            foreach (BShip s in Ships)
            {
                min = Vector3.Minimize(min, s.Pos3);
                max = Vector3.Maximize(max, s.Pos3);
            }
        }

        /// <summary>
        /// X is the depth along the facing, Y the width across it and Z the height.
        /// </summary>
        public Vector3 CalculateSize()
        {
            Vector3 min, max;
            LocalExtents(out min, out max);
            Vector2 dims = Dimensions;
            return new Vector3(dims.X, dims.Y, max.Z - min.Z);
        }

        /// <summary>
        /// The gap between the nearest points of the two formations. retarget is set when the
        /// other formation already reaches into this one, so closing in further is pointless.
        /// </summary>
        public float DistanceFrom(Formation other, out bool retarget)
        {
            Vector3 theirs = other.ClosestPointTo(Center, PointsToTest);
            Vector3 ours = ClosestPointTo(theirs, PointsToTest);

            retarget = (theirs - Center).LengthSquared() < (ours - Center).LengthSquared();
            return (theirs - ours).Length();
        }

        /// <summary>
        /// The longest braking distance among the ships at their present speeds.
        /// </summary>
        public static float CalcStopDistance(List<BShip> ships)
        {
            float max = 0;
            foreach (BShip s in ships)
            {
                if (s.Acceleration <= 0)
                    continue;
                float v = s.CurrentSpeed;
                float d = v * v / (2 * s.Acceleration);
                if (d > max)
                    max = d;
            }
            return max;
        }

        /// <summary>
        /// The nearest spot to pos, stepping out sideways and back by the object's radius on
        /// widening rings, where the object can stand without touching anything already placed.
        /// Returns pos itself when it is free or when no free spot is found.
        /// </summary>
        public static Vector3 GetFreeDeploymentPosition(MilitaryObject mo, Vector3 pos, Vector3 dir)
        {
            CollisionGrid grid = MilitaryObject.Colgrid;
            if (grid == null || grid.CanMoveTo(mo, pos, dir))
                return pos;

            Vector3 forward = dir;
            forward.Normalize();
            Vector3 side = Vector3.Cross(forward, new Vector3(0, 0, 1));
            if (side.LengthSquared() < 0.0001f)
                side = Vector3.Cross(forward, new Vector3(1, 0, 0));
            side.Normalize();

            float step = mo.Radius > 0 ? mo.Radius : 100f;

            for (int ring = 1; ring <= DeploymentRings; ring++)
            {
                float d = ring * step;
                Vector3[] offsets =
                {
                    side * d,
                    -side * d,
                    -forward * d,
                    (side - forward) * d,
                    (-side - forward) * d,
                    forward * d
                };

                foreach (Vector3 offset in offsets)
                {
                    Vector3 p = pos + offset;
                    if (grid.CanMoveTo(mo, p, dir))
                        return p;
                }
            }
            return pos;
        }

        #endregion

        #region Lines and slots (for subclasses)

        /// <summary>
        /// Puts every ship in a line. Ships holding a slot stay in its line; the others are placed
        /// so that each line gets a share of the ships in proportion to its size, and each ship
        /// goes where it is preferred, else where it is suitable, else wherever room is left.
        /// </summary>
        protected void SortShipsIntoLines()
        {
            int lines = NumLines;
            ShipsPerLine = new int[lines];
            if (lines <= 0)
                return;

            int[] capacity = LineCapacities(Ships.Count);

            List<BShip> toPlace = new List<BShip>();
            foreach (BShip s in Ships)
            {
                if (s.Slot != null && s.Slot.Line < lines)
                {
                    s.Line = s.Slot.Line;
                    ShipsPerLine[s.Line]++;
                }
                else
                {
                    toPlace.Add(s);
                }
            }

            int[] room = new int[lines];
            for (int i = 0; i < lines; i++)
                room[i] = Math.Max(0, capacity[i] - ShipsPerLine[i]);

            Suitability[] passes = { Suitability.PREFFERRED, Suitability.SUITABLE, Suitability.NOT_SUITABLE };
            foreach (Suitability wanted in passes)
            {
                int k = 0;
                while (k < toPlace.Count)
                {
                    BShip s = toPlace[k];
                    int best = -1;
                    for (int line = 0; line < lines; line++)
                    {
                        if (room[line] <= 0)
                            continue;
                        if (ShipSuitableForLine(s, line) < wanted)
                            continue;
                        // Among the lines that will do, the one with most room left is taken.
                        if (best == -1 || room[line] > room[best])
                            best = line;
                    }

                    if (best == -1)
                    {
                        k++;
                        continue;
                    }

                    s.Line = best;
                    room[best]--;
                    ShipsPerLine[best]++;
                    toPlace.RemoveAt(k);
                }
            }
        }

        /// <summary>
        /// Splits n ships over the lines by their LineSizeRatio; ships left over by rounding go to
        /// the front lines first.
        /// </summary>
        private int[] LineCapacities(int n)
        {
            int lines = NumLines;
            float[] weight = new float[lines];
            float total = 0;
            for (int i = 0; i < lines; i++)
            {
                weight[i] = i == 0 ? 1f : LineSizeRatio(i);
                total += weight[i];
            }

            int[] capacity = new int[lines];
            int given = 0;
            for (int i = 0; i < lines; i++)
            {
                capacity[i] = (int)Math.Floor(n * weight[i] / total);
                given += capacity[i];
            }
            for (int i = 0; given < n; i = (i + 1) % lines)
            {
                capacity[i]++;
                given++;
            }
            return capacity;
        }

        /// <summary>
        /// Makes ShipsPerLine slots on each line, spread evenly over the line's parameters.
        /// </summary>
        protected void CreateEmptySlots()
        {
            for (int line = 0; line < ShipsPerLine.Length; line++)
            {
                int n = ShipsPerLine[line];
                for (int k = 0; k < n; k++)
                {
                    Slot sl = new Slot();
                    sl.Line = line;
                    sl.ParametricOffset = (k + 0.5f) * NumSegments / n;
                    Slots.Add(sl);
                }
            }
        }

        /// <summary>
        /// Spreads the slots of each line evenly again after slots were added or removed, keeping
        /// their order along the line.
        /// </summary>
        protected void RespaceSlots()
        {
            for (int line = 0; line < NumLines; line++)
            {
                List<Slot> onLine = Slots.FindAll(x => x.Line == line);
                int n = onLine.Count;
                // A stable sort by offset, so slots with the same offset keep their list order.
                List<KeyValuePair<int, Slot>> ordered = new List<KeyValuePair<int, Slot>>(n);
                for (int i = 0; i < n; i++)
                    ordered.Add(new KeyValuePair<int, Slot>(i, onLine[i]));
                ordered.Sort((a, b) =>
                {
                    int c = a.Value.ParametricOffset.CompareTo(b.Value.ParametricOffset);
                    return c != 0 ? c : a.Key.CompareTo(b.Key);
                });

                for (int k = 0; k < n; k++)
                    ordered[k].Value.ParametricOffset = (k + 0.5f) * NumSegments / n;
            }
        }

        /// <summary>
        /// Empties every slot and takes every ship out of its slot; the slots themselves stay.
        /// </summary>
        protected void ClearSlots()
        {
            foreach (Slot sl in Slots)
                sl.Ship = null;
            foreach (BShip s in Ships)
                s.Slot = null;
        }

        protected void ClearKeyShips()
        {
            KeyShips = new BShip[Math.Max(0, NumLines)];
        }

        protected void TraceInfo(string message)
        {
            Trace.WriteLineIf(traceSwitch.TraceInfo, FormationName() + ": " + message);
        }

        protected void TraceVerbose(string message)
        {
            Trace.WriteLineIf(traceSwitch.TraceVerbose, FormationName() + ": " + message);
        }

        #endregion

        #region Private

        /// <summary>
        /// Puts the formation where its ships are, facing their average heading.
        /// </summary>
        private void PlaceAtShips()
        {
            Center = CalculateCenter();
            TargetPos = Center;

            Vector3 facing = Vector3.Zero;
            foreach (BShip s in Ships)
                facing += s.Dir3;
            facing.Z = 0;
            if (facing != Vector3.Zero)
                Dir = -(float)Math.Atan2(facing.Y, facing.X);
            TargetDir = Dir;
        }

        /// <summary>
        /// The box, in the formation's own axes about its centre, around its lines and the ships
        /// on them: X along the facing, Y across it, Z up.
        /// </summary>
        private void LocalExtents(out Vector3 min, out Vector3 max)
        {
            min = Vector3.Zero;
            max = Vector3.Zero;
            if (Ships.Count == 0)
                return;

            min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            max = new Vector3(float.MinValue, float.MinValue, float.MinValue);

            Vector3 forward = Dir3;
            Vector3 side = new Vector3((float)Math.Sin(Dir), (float)Math.Cos(Dir), 0);

            float halfLength = 0, halfWidth = 0, halfHeight = 0;
            foreach (BShip s in Ships)
            {
                halfLength = Math.Max(halfLength, s.Length / 2);
                halfWidth = Math.Max(halfWidth, s.Width / 2);
                halfHeight = Math.Max(halfHeight, s.Height / 2);
            }

            for (int line = 0; line < NumLines; line++)
            {
                if (line < ShipsPerLine.Length && ShipsPerLine[line] == 0)
                    continue;

                for (int i = 0; i <= PointsToTest; i++)
                {
                    Vector3 rel = ParamToPosAbs((float)i * NumSegments / PointsToTest, line) - Center;
                    Vector3 local = new Vector3(Vector3.Dot(rel, forward), Vector3.Dot(rel, side), rel.Z);
                    min = Vector3.Minimize(min, local);
                    max = Vector3.Maximize(max, local);
                }
            }

            if (min.X > max.X)
            {
                min = Vector3.Zero;
                max = Vector3.Zero;
            }

            Vector3 pad = new Vector3(halfLength, halfWidth, halfHeight);
            min -= pad;
            max += pad;
        }

        #endregion
    }
}

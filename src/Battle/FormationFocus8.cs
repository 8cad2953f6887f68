/*
 * Runs a formation whose ships all follow one fixed spline of fourteen points. Each line gets its
 * own copy of the spline, turned about the formation center by an equal share of a full circle and
 * moved up or down in Z by a multiple of lineDepth. The static constructor works out the path
 * length and bounds once, and every instance hands them to the base class through the overridden
 * properties. The line count is fixed at the ship count, capped at ten. Each Update runs the base
 * update first, then nudges the speed of every key ship to keep it level with the first key ship
 * on the path.
 */
using System;
using System.Collections.Generic;
using SlimDX;

namespace Armada2526.Battle {
    class FormationFocus8 : FormationSingleSpline {
        static Vector3[] _points;
        static float _pathLength;
        static Vector3 _minBounds;
        static Vector3 _maxBounds;
        /// <summary>
        /// Z spacing between stacked line pairs; SetSizeData and SetResizeData recompute it from
        /// the tallest ship.
        /// </summary>
        float lineDepth;

        public FormationFocus8() {
        }
        public FormationFocus8(List<BShip> shipList) : base(shipList) {
        }
        
        /// <summary>
        /// Runs once, before the first use of the type, so every instance shares the same points,
        /// length and bounds.
        /// </summary>
        static FormationFocus8() {
            _points = new Vector3[] {
                new Vector3(0f, 0f, 100f),
                new Vector3(500f, 166f, 0f),
                new Vector3(900f, 333f, 0f),
                new Vector3(1600f, 100f, -300f),
                new Vector3(1600f, -100f, -300f),
                new Vector3(900f, -333f, 0f),
                new Vector3(660f, -220f, 0f),
                new Vector3(0f, 0f, 400f),
                new Vector3(-660f, 220f, 0f),
                new Vector3(-900f, 333f, 0f), 
                new Vector3(-1600f, 100f, -300f),
                new Vector3(-1600f, -100f, -300f),
                new Vector3(-900f, -1000f, 0f),
                new Vector3(-500f, -500f, 0f)
            };
            float pl;
            Vector3 min;
            Vector3 max;
            CalculatePathLengthAndBounds(_points, out pl, out min, out max);
            _pathLength = pl;
            _minBounds = min;
            _maxBounds = max;
        }

        protected override Vector3[] Points {
            get {
                return _points;
            }
        }

        protected override float PathLength {
            get {
                return _pathLength;
            }
        }

        protected override Vector3 MinBounds {
            get {
                return _minBounds;
            }
        }

        protected override Vector3 MaxBounds {
            get {
                return _maxBounds;
            }
        }

        /// <summary>
        /// One line per ship, at most ten; an empty ship list still gives 1. For example, 14 ships
        /// give 10 and 3 ships give 3. MinLinesAllowed returns the same value, so the line count
        /// cannot be changed.
        /// </summary>
        public override int MaxLinesAllowed {
            get {
                int maxLines = Math.Min(Ships.Count, 10);
                if (maxLines == 0) {
                    maxLines = 1;
                }
                return maxLines;
            }
        }
        public override int MinLinesAllowed {
            get {
                return MaxLinesAllowed;
            }
        }

        public override string FormationName() {
            return "Formation Focus 8";
        }

        /// <summary>
        /// A swap is refused only when both ships have already started their loop; if either one
        /// has not, the swap is allowed.
        /// </summary>
        protected override bool CanSwap(int s1, int s2) {
            if (Ships[s1].Mover.LoopStarted
             && Ships[s2].Mover.LoopStarted) {
                return false;
            }
            return true;
        }


        /// <summary>
        /// This matches MaxLinesAllowed except when there are no ships, where it gives 0 instead of
        /// 1.
        /// </summary>
        public override void Initialize() {
            // Need to have setNumLines without recalc or reset
            NumLines = Math.Min(Ships.Count, 10);
            base.Initialize();
        }

        protected override Vector3 ParamToPosAbs(float p, int ln) {
            Vector3 pos = base.ParamToPosAbs(p, ln);
            double wotheta = ln * Math.PI * 2 / NumLines;
            float x = pos.X - Center.X;
            float y = pos.Y - Center.Y;
            double sintheta = Math.Sin(wotheta);
            double costheta = Math.Cos(wotheta);
            float partx = (float)(costheta * x + (sintheta * y));
            float party = (float)(costheta * y - (sintheta * x));
            float partz = pos.Z;
            if ((ln & 1) == 1) {
                partz -= (ln / 2) * lineDepth;
            } else {
                partz += (ln / 2) * lineDepth;
            }

            return new Vector3(partx + Center.X, party + Center.Y, partz);
        }




        /// <summary>
        /// lineDepth is refreshed from the current ships before the base sizing step runs.
        /// </summary>
        protected override void SetSizeData() {
            // find the z depth used by all the lines
            lineDepth = CalcLineDepth();
            base.SetSizeData();
        }


        protected override void SetResizeData() {
            lineDepth = CalcLineDepth();
            base.SetResizeData();
        }




        /// <summary>
        /// Measures how far each key ship is from the first key ship along the path, allowing for
        /// the difference between each ship's slot offset and its path position. Positive means the
        /// ship lags behind. A lagging ship speeds up, up to 110% of its line speed; a ship ahead
        /// slows down, down to 90%. Within 0.1 of the target, the speed is set back to the line
        /// speed.
        /// </summary>
        public override void Update() {
            base.Update();
            // KeyShips must hold at least one entry; if the first entry is null, no ship is
            // adjusted.
            BShip firstShip = KeyShips[0];
            if (firstShip == null) return;

            foreach (BShip b in KeyShips) {
                if( b == null || b == firstShip ) continue;

                float posDiff = firstShip.Mover.ParametricPosition
                                    - b.Mover.ParametricPosition;

                posDiff -= firstShip.Slot.ParametricOffset - firstShip.Slot.PathPosition;
                posDiff += b.Slot.ParametricOffset - b.Slot.PathPosition;

                // Wraps the difference into about half the path either way, so the ship takes the
                // shorter way round. With NumSegments 14, a difference of 12 becomes -2.
                if (posDiff > NumSegments / 2) posDiff -= NumSegments;
                if (posDiff < -NumSegments / 2) posDiff += NumSegments;

                if (Math.Abs(posDiff) > 0.1) {
                    // 10% speed up
                    if( posDiff > 0 && b.Mover.Speed < LineSpeed[b.Line] * 1.1f ) {
                        b.Mover.SpeedUp(0.1f);
                    }
                    if( posDiff < 0 && b.Mover.Speed > LineSpeed[b.Line] * 0.9f ) {
                        b.Mover.SlowDown(0.1f);
                    }
                } else {
                    b.Mover.Speed = LineSpeed[b.Line];
                }
            }
        }



        /// <summary>
        /// Returns the tallest ship's height plus a 50 unit gap. Heights 30 and 80 give 130; with
        /// no ships the result is 50.
        /// </summary>
        protected float CalcLineDepth() {
            float lineDepth = 0;
            foreach (BShip ship in Ships) {
                if (ship.Height > lineDepth) {
                    lineDepth = ship.Height;
                }
            }
            lineDepth += 50.0f;
            return lineDepth;
        }
    }
}

/*
 * Abstract formation that keeps its slot layout fixed around a center and tops up gaps one at a
 * time. Reset rebuilds the line sorting, size data and empty slots. Reorder and MoveToUnformed
 * then pair ships with slots through AssignShipsToSlots and give each ship a path to its slot.
 * EmptySlots is the shared queue of vacant slots: ShipsRemoved and Update add to it, and each
 * Update call takes at most one slot from its front. Subclasses supply Length, ParamToTargetPosAbs
 * and UpdateCenterAndFacing, which Update and Stop call before they read Center or Dir.
 */
using System;
using System.Collections.Generic;
using SlimDX;
using System.IO;
using Color = System.Drawing.Color;

using Cydato;

namespace Armada2526.Battle
{
    /// <summary>
    /// A formation whose position does not move. Allows ships to exit the formation and move around individually.
    /// When the formation moves, ships find a new slot in the formation to fill.
    /// </summary>
    abstract class StaticFormation : Formation
    {
        #region struct SlotDistance
        /// <summary>
        /// Holds, for one slot, the nearest and second-nearest unassigned ships on that slot's
        /// line, with their squared distances; dist1 is never greater than dist2.
        /// </summary>
        private class SlotDistance
        {
            public BShip ship1;
            public BShip ship2;
            public float dist1;
            public float dist2;

            public SlotDistance()
            {
                // MaxValue marks "no candidate yet", so any real distance replaces it in
                // CreateSlotDistanceStruct.
                dist1 = dist2 = float.MaxValue;
            }
        }
        #endregion

        private int _numSegments = 1;
        protected override int NumSegments { get { return _numSegments; } set { _numSegments = value; } }

        protected abstract float Length { get; }

        /// <summary>
        /// Queue of vacant slots that Update fills from the front; a slot that cannot be filled yet
        /// goes back to the end, so the queue rotates.
        /// </summary>
        protected List<Slot> EmptySlots = new List<Slot>();

        public StaticFormation() { }

        public StaticFormation(List<BShip> shipList)
            : base(shipList) { }

        public override int MinLinesAllowed { get { return 1; } }


        #region public methods

        public override bool IsMoving()
        {
            foreach (BShip s in Ships)
                if (!s.Mover.ReachedPathEnd && !s.MoveBlocked)
                    return true;
            return false;
        }

        #endregion

        #region protected methods

        protected override Suitability ShipSuitableForLine(BShip s, int line)
        {
            if (NumLines == 1)
                return Suitability.SUITABLE;

            bool canBeSupport = s.ShipType.TransportCapacity > 0;
            bool noAttack = s.Type.Attack == 0;
            bool attackShip = s.Type.Attack > s.Type.Defence;

            // Support-capable or unarmed ships are preferred here, attack-heavy ships are
            // acceptable, and balanced or defensive ships are rejected.
            if (line >= NumLines / 2)
            {
                if (canBeSupport || noAttack)
                    return Suitability.PREFFERRED;

                if (attackShip)
                    return Suitability.SUITABLE;

                return Suitability.NOT_SUITABLE;
            }

            if (line == 1)
            {
                if (canBeSupport || noAttack)
                    return Suitability.SUITABLE;

                if (attackShip)
                    return Suitability.PREFFERRED;

                return Suitability.SUITABLE;
            }

            if (canBeSupport || noAttack)
                return Suitability.NOT_SUITABLE;

            if (attackShip)
                return Suitability.NOT_SUITABLE;

            return Suitability.PREFFERRED;
        }

        public override void Initialize()
        {
            Reset();

            Reorder();
        }

        /// <summary>
        /// Tries to replace an empty slot with the closest ship, accounting for empty space ahead of the formation
        /// </summary>
        public override void Update()
        {
            // Refreshes the center and facing before slot positions are computed from them.
            UpdateCenterAndFacing();

            if (EmptySlots.Count == 0)
                return;

            // Takes the oldest vacancy; it is re-added below if no ship can move into it now.
            Slot empty = EmptySlots[0];
            EmptySlots.Remove(empty);

            Vector3 slotPos = ParamToTargetPosAbs(empty.ParametricOffset, empty.Line);

            // Scores each ship by distance to the vacant slot, lowest wins. Ships in a
            // lower-numbered line are excluded. Same-line ships are excluded if their slot is
            // nearer the line's middle (offset 0.5) or on the other side of it. Otherwise their
            // distance is multiplied by four, so free ships and ships from higher lines are
            // favoured.
            BShip best = AIUtils.FindBestMin(Ships, s =>
            {
                float d = (float)Math.Abs((s.Pos3 - slotPos).Length());

                if (s.Slot != null)
                {
                    if (s.Slot.Line < empty.Line)
                        return float.MaxValue;

                    if (s.Slot.Line == empty.Line)
                    {
                        // Example: with the gap at 0.8, a ship at 0.9 (0.4 from the middle) may
                        // move in, but a ship at 0.6 (0.1 from the middle) may not. Ships
                        // therefore drift toward the middle and gaps drift outward.
                        if (Math.Abs(s.Slot.ParametricOffset - 0.5) < Math.Abs(empty.ParametricOffset - 0.5))
                            return float.MaxValue;

                        if (Math.Sign(s.Slot.ParametricOffset - 0.5) != Math.Sign(empty.ParametricOffset - 0.5))
                            return float.MaxValue;

                        d *= 4;
                    }
                }

                return d;
            });

            if (best != null)
            {
                // A ship that fired less than 15 time units ago or is still travelling is left
                // alone. The slot goes back on the queue for a later call.
                if (Battle.Current.TimeElapsed - best.LastFireTime < 15 ||
                    !best.Mover.ReachedPathEnd)
                {
                    EmptySlots.Add(empty);
                    return;
                }

                // The ship's old slot becomes a new vacancy, so one gap can ripple outward across
                // several Update calls.
                if (best.Slot != null)
                {
                    best.Slot.Ship = null;
                    EmptySlots.Add(best.Slot);
                }

                best.Slot = empty;
                best.Line = empty.Line;
                empty.Ship = best;

                best.ClearPath();
                best.Path.AddSplinePoint(slotPos, 0, 0);
                // Builds the facing vector as (cos, -sin, 0), the same angle convention Deploy
                // uses when it derives Dir from a vector.
                best.Path.FinalDirection = new Vector3((float)Math.Cos(TargetDir), -(float)Math.Sin(TargetDir), 0);
                best.Path.InitializeNodes(best.Pos3, best.Dir3);
                best.Mover.Reset();
            }
        }

        protected override void SpacingChanged()
        {
            Reorder();
        }

        protected override void ShipsAdded()
        {
            Reorder();
        }

        protected override void ShipsRemoved(int line)
        {
            // The line argument is ignored; every shipless slot not already queued is added once,
            // so repeated removals do not duplicate entries.
            foreach (Slot s in Slots)
                if (s.Ship == null && !EmptySlots.Contains(s))
                    EmptySlots.Add(s);
        }

        protected override void NumLinesChanged()
        {
            Reorder();
        }

        protected override void TargetDirChanged()
        {
            // Snaps the current facing to the new target facing before rebuilding slots, so slot
            // positions use the new direction at once.
            Dir = TargetDir;
            Reorder();
        }

        public override void Deploy(Vector3 pos, Vector3 dirVec)
        {
            Center = pos;
            TargetPos = Center;

            // Negating atan2 matches the (cos, -sin) convention used elsewhere, so (cos Dir, -sin
            // Dir) points along dirVec.
            Dir = -(float)Math.Atan2(dirVec.Y, dirVec.X);
            TargetDir = Dir;

            // Repeats Reset's sequence; slots must be cleared and rebuilt before ships can be
            // placed in them.
            ClearSlots();
            EmptySlots.Clear();

            ClearKeyShips();

            SortShipsIntoLines();
            SetSizeData();

            Slots.Clear();
            CreateEmptySlots();

            Slot s;
            Vector3 thisSlotPos;
            Vector3 dir;
            foreach (BShip b in Ships)
            {
                if (touchShips)
                    b.ClearPath();

                // Each ship takes the vacant slot on its own line that is closest to the center,
                // in Ships order.
                s = FindNearestEmptySlot(Center, b.Line);
                b.Slot = s;
                s.Ship = b;

                thisSlotPos = ParamToPosAbs(s.ParametricOffset, b.Line);
                // Ships are repositioned and their paths cleared only when touchShips is set;
                // otherwise only the slot bookkeeping changes.
                if (touchShips)
                {
                    dir = dirVec;
                    dir.Normalize();

                    thisSlotPos = GetFreeDeploymentPosition(b, thisSlotPos, dir);

                    b.SetInitialPosAndDir(thisSlotPos, dir);
                    b.Mover.Reset();
                }
            }
        }
       
        public override void Stop()
        {
            UpdateCenterAndFacing();
            float stopDistance = CalcStopDistance(Ships);

            Vector3 dir = Dir3;
            dir.Normalize();

            // First target: the stopping distance plus 100 straight ahead of the center, flattened
            // to Z = 0.
            Vector3 forward = dir * (stopDistance + 100);
            forward.Z = 0;

            Vector3 newTarget = Center + forward;
            newTarget.Z = 0;
            MoveToUnformed(newTarget, false);

            // Finds the largest distance, plus 100, among ships whose slot now lies behind them
            // (negative dot with their heading). Ships 900 or more from their slot are ignored by
            // the dist < 1000 test.
            float max = 0;
            foreach (BShip s in Ships)
            {
                if (s.Slot != null)
                {
                    Vector3 target = ParamToTargetPosAbs(s.Slot.ParametricOffset, s.Slot.Line);
                    Vector3 vec = target - s.Pos3;
                    if (Vector3.Dot(vec, s.Dir3) < 0)
                    {
                        float dist = vec.Length() + 100;
                        if (dist < 1000 && dist > max)
                            max = dist;
                    }
                }
            }

            // If any ship would have to turn back, the target is pushed further ahead by that
            // amount. Example: stopDistance 400 and a slot 300 behind a ship gives max 400, so the
            // second target is 900 ahead.
            if (max > 0)
            {
                forward = dir * (stopDistance + 100 + max);
                forward.Z = 0;

                newTarget = Center + forward;
                newTarget.Z = 0;
                MoveToUnformed(newTarget, false);
            }
        }

        public override Vector3 GetShipUpVector(BShip s)
        {
            // A roll-control delegate overrides the up vector until the mover has completed
            // ResumeUseFlightLevelSegement segments. It is then cleared, but its value is still
            // returned for that call.
            if (s.RollControl != null)
            {
                Vector3 res = s.RollControl();
                if (s.Mover.SegmentsCompleted >= s.Mover.ResumeUseFlightLevelSegement)
                    s.RollControl = null;
                return res;
            }
            else
                return base.GetShipUpVector(s);
        }

        #endregion

        #region private methods

        protected void Reset()
        {
            // Order matters: slots and the vacancy queue are cleared before ships are sorted into
            // lines and sizes are set, and only then are empty slots recreated.
            ClearSlots();
            EmptySlots.Clear();

            ClearKeyShips();

            SortShipsIntoLines();
            SetSizeData();

            Slots.Clear();
            CreateEmptySlots();
        }

        /// <summary>
        /// Returns the unoccupied slot on the given line whose position is closest to p by squared
        /// distance, or null if that line has no free slot.
        /// </summary>
        protected Slot FindNearestEmptySlot(Vector3 p, int line)
        {
            Slot closest = null;
            float minD = float.MaxValue;

            Vector3 sp;
            Vector3 diff;
            float dist;

            foreach (Slot s in Slots)
            {
                if (s.Ship == null && s.Line == line)
                {
                    sp = ParamToPosAbs(s.ParametricOffset, s.Line);
                    diff = Vector3.Subtract(sp, p);
                    dist = diff.LengthSquared();

                    if (dist < minD)
                    {
                        minD = dist;
                        closest = s;
                    }
                }
            }

            return closest;
        }

        protected virtual void MoveToUnformed(Vector3 target, bool newFacing)
        {
            Vector3 dir;
            Vector3 diff = target - Center;

            // With newFacing the target facing is taken from the center-to-target displacement;
            // otherwise the existing TargetDir is kept.
            if (newFacing)
            {
                dir = diff;
                TargetDir = -(float)Math.Atan2(dir.Y, dir.X);
            }
            else
            {
                dir = new Vector3(
                    (float)Math.Cos(TargetDir),
                    -(float)Math.Sin(TargetDir), 0);
            }

            dir.Normalize();

            TargetPos = target;
            ClearSlots();
            EmptySlots.Clear();

            // Assignment measures distances to target positions, because the formation is about to
            // move.
            AssignShipsToSlots(true);

            for (int i = 0; i < Ships.Count; i++) 
            {
                BShip s = Ships[i];
                s.ClearPath();
                if (s.Slot != null)
                {
                    Vector3 shipPos = ParamToTargetPosAbs(s.Slot.ParametricOffset, s.Line);
                    Vector3 diffShip = shipPos - s.Pos3;
                    float lenSq = diffShip.LengthSquared();
                    diffShip.Normalize();

                    Vector3 sDir = s.Dir3;
                    sDir.Normalize();

                    float dot = Vector3.Dot(diffShip, sDir);

                    // A ship facing away from a slot more than 1500 away, and flying nearly level
                    // (|Z| of heading under 0.1), turns with a half loop instead of a wide spline.
                    if (dot < 0 && lenSq > (1500 * 1500) && Math.Abs(sDir.Z) < 0.1f) // behind
                    {
                        s.TurnAndMoveToHalfLoop(shipPos, 500, 0);
                        s.Path.FinalDirection = dir;
                        s.UseFlightLevel = false;
                    }
                    else if (lenSq < (500 * 500))
                    {
                        s.Path.AddLinePoint(shipPos);
                        s.Path.FinalDirection = dir;
                        // want to stay where ship is facing
                        s.Mover.Speed = s.MaxSpeed;
                        s.Mover.FixDirection = true;
                    }
                    else
                    {
                        s.Path.AddSplinePoint(shipPos);
                        s.Path.FinalDirection = dir;
                        s.Mover.Speed = s.MaxSpeed;
                    }

                    // If the approach direction is more than about 37 degrees off the final facing
                    // (cosine under 0.8), a spiral turning point is appended after the slot.
                    float dirDot = Vector3.Dot(diffShip, dir);
                    if (dirDot < 0.8f)
                    {
                        // right is the turn axis; down is one unit perpendicular to both the
                        // approach and the axis, and midp is that offset from the slot.
                        Vector3 right = Vector3.Cross(diffShip, dir);
                        Vector3 down = Vector3.Cross(diffShip, right);
                        down.Normalize();
                        Vector3 midp = shipPos + down;

                        float ang = (float)Math.Acos(dirDot);
                        // Turn time is the angle over the ship's rotation rate. The angle's sign
                        // is flipped when the axis points up, so the rotation about right goes the
                        // right way.
                        float time = (float)(ang / s.MaxRotationSpeed);
                        if (right.Z > 0)
                            ang = -ang;

                        Vector3 endPoint = shipPos + Vector3.TransformCoordinate(down, Matrix.RotationAxis(right, ang));

                        s.Path.AddSpiralPoint(endPoint, right, midp, true, time);
                    }
                }
            }
        }

        /// <summary>
        /// Moves ships to match up with a moved formation
        /// </summary>
        protected void MoveTo(Vector3 targetPos, float targetDir, bool moveFormed)
        {
            // Turns the angle into a facing vector with the same (cos, -sin) convention and defers
            // to the vector overload.
            double sin = Math.Sin(targetDir);
            double cos = Math.Cos(targetDir);

            Vector3 target = new Vector3((float)cos, -(float)sin, 0);

            MoveTo(targetPos, target, moveFormed);
        }

        protected void Reorder()
        {
            Reset();

            double sin = Math.Sin(Dir);
            double cos = Math.Cos(Dir);

            Vector3 dirVec = new Vector3((float)cos, -(float)sin, 0);

            // Center is saved and, if the target is more than 5000 away, moved temporarily 5000
            // toward it. ParamToPosAbs then gives an intermediate waypoint; the original Center is
            // restored at the end.
            Vector3 o = Center;
            bool add = false;
            if ((Center - TargetPos).Length() > 5000)
            {
                Vector3 diff = TargetPos - Center;
                diff.Normalize();
                Center = Center + diff * 5000;
            }
            else
                add = true;

            // Slots are paired using ParamToPosAbs positions, because useTarget is false.
            AssignShipsToSlots(false);

            if (touchShips)
            {
                foreach (BShip s in Ships)
                {
                    s.ClearPath();

                    Slot sl = s.Slot;
                    Vector3 position = ParamToPosAbs(sl.ParametricOffset, s.Line);
                    Vector3 target = ParamToTargetPosAbs(sl.ParametricOffset, s.Line);

                    // A negative dot means the intermediate point is behind the ship.
                    float prod = Vector3.Dot(position - s.Pos3, s.Dir3);
                    bool dif = prod < 0;

                    // The two-point path through the waypoint is used only when the target was far
                    // (add false), the waypoint lies ahead and differs from the ship's position;
                    // otherwise the ship splines straight to its target.
                    if (position != s.Pos3 && !dif && !add)
                    {
                        s.Path.AddSplinePoint(position);
                        if (position != target)
                            s.Path.AddSplinePoint(target, 0, 0);
                        s.Mover.SetSegmentVelocities();
                    }
                    else if (target != s.Pos3)
                        s.Path.AddSplinePoint(target);

                    s.Path.FinalDirection = dirVec;
                }
            }
            Center = o;
        }

        #region assignments
        /// <summary>
        /// Greedy pairing: each round fills the vacant slot with the largest gap between its
        /// second-nearest and nearest candidate, giving that slot its nearest ship. Example: slot A
        /// with 100 and 900 (gap 800) is filled before slot B with 50 and 60 (gap 10). A slot with
        /// a single candidate has a gap near MaxValue and goes first.
        /// </summary>
        protected void AssignShipsToSlots(bool useTarget)
        {
            SlotDistance[] sds = new SlotDistance[Slots.Count];

            int ii;
            for (ii = 0; ii < Slots.Count; ii++) 
                sds[ii] = CreateSlotDistanceStruct(Slots[ii], useTarget);

            int slotsLeft = Slots.Count;

            while (slotsLeft > 0)
            {
                float best = float.MinValue;
                int id = -1;
                int i;
                for (i = 0; i < Slots.Count; i++)
                {
                    if (Slots[i].Ship == null)
                    {
                        // dist1 never exceeds dist2, so calc is never negative; a slot with no
                        // candidate gives MaxValue - MaxValue = 0.
                        float calc = sds[i].dist2 - sds[i].dist1;

                        if (calc > best)
                        {
                            best = calc;
                            id = i;
                        }
                    }
                }

                BShip s = sds[id].ship1;

                // Stops once the chosen slot has no candidate ship left on its line.
                if (s == null)
                    return;

                Slots[id].Ship = s;
                s.Slot = Slots[id];
                s.Line = s.Slot.Line;

                slotsLeft--;
                // The assigned ship now has a slot and is no longer a candidate. Every vacant slot
                // that listed it as first or second choice is recomputed.
                for(i = 0; i < Slots.Count; i++)
                    if (Slots[i].Ship == null)
                        if (sds[i].ship1 == s || sds[i].ship2 == s)
                            sds[i] = CreateSlotDistanceStruct(Slots[i], useTarget);
            }
        }

        private SlotDistance CreateSlotDistanceStruct(Slot sl, bool useTarget)
        {
            SlotDistance sd = new SlotDistance();

            Vector3 target;
            float dist;

            foreach (BShip s in Ships)
            {
                if (s.Slot == null && s.Line == sl.Line)
                {
                    // Only ships without a slot and on the slot's own line are candidates;
                    // useTarget picks the target layout over the current one.
                    target = (useTarget) ? ParamToTargetPosAbs(sl.ParametricOffset, sl.Line) : ParamToPosAbs(sl.ParametricOffset, sl.Line);

                    dist = (target - s.Pos3).LengthSquared();

                    // A new nearest ship pushes the old nearest into second place; otherwise the
                    // ship may replace only the second.
                    if (sd.ship1 == null || dist < sd.dist1)
                    {
                        sd.dist2 = sd.dist1;
                        sd.ship2 = sd.ship1;
                        sd.ship1 = s;
                        sd.dist1 = dist;
                    }
                    else if (sd.ship2 == null || dist < sd.dist2)
                    {
                        sd.dist2 = dist;
                        sd.ship2 = s;
                    }
                }
            }

            return sd;
        }
        #endregion

        #endregion

        /// <summary>
        /// Gives the slot position in the layout the formation is moving toward, for a parametric
        /// offset along a line.
        /// </summary>
        protected abstract Vector3 ParamToTargetPosAbs(float p, int ln);

        /// <summary>
        /// Called before slot positions are read in Update and Stop, to bring Center and facing up
        /// to date.
        /// </summary>
        protected abstract void UpdateCenterAndFacing();
    }
}

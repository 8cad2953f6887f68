using System;
using System.Collections.Generic;
using SlimDX;
using Cydato;

namespace Armada2526.Battle
{
    /// <summary>
    /// A BPath is a Bee-controlled path in the battlefield
    /// You add points of various types
    /// Once the points are added, you then create some bees to control how they follow the path
    /// Add optional speeds and target arrival times to these points
    /// A path doesn't have any knowledge of its controller
    /// </summary>
    class BPath
    {
        private LinkedList<ISegment> _points = new LinkedList<ISegment>();
        private LinkedListNode<ISegment> _loopNode;
        private Vector3 _finalDirection;
        private Vector3 startPos;
        private Vector3 startFacing;

        public BPath()
        {
        }

        #region public properties
        public Vector3 FinalDirection
        {
            get { return _finalDirection; }
            set
            {
                _finalDirection = value;
                _finalDirection.Normalize();
            }
        }

        public bool Loops
        {
            get { return LoopNode != null; }
        }

        /// <summary>
        /// returns the starting position of the path
        /// </summary>
        public Vector3 PathStart
        {
            // Both ends of the path throw on an empty path.
            get { return Points.First.Value.End; }
        }

        public int NumPoints
        {
            get { return Points.Count; }
        }

        public bool NodesInitialized { get; private set; }
        #endregion

        #region Points Selectors

        public Vector3 EndPoint
        {
            get { return Points.Last.Value.End; }
        }

        #endregion

        #region Points Creation

        /// <summary>
        /// Wipes out all the path info (destroying and bees too)
        /// </summary>
        public void ClearPath()
        {
            LoopNode = null;
            Points.Clear();
            NodesInitialized = false;
        }

        public void AddSplinePoint(Vector3 p)
        {
            AddSplinePoint(p, 0);
        }

        public void AddSplinePoint(Vector3 p, float timeAllowed)
        {
            AddSplinePoint(p, timeAllowed, -1);
        }

        public void AddSplinePoint(Vector3 p, float timeAllowed, float finalSpeed)
        {
            Points.AddLast(new SplineSeg(p, timeAllowed, finalSpeed));
            NodesInitialized = false;
        }

        public void AddLinePoint(Vector3 p)
        {
            AddLinePoint(p, 0);
        }

        public void AddLinePoint(Vector3 p, float timeAllowed)
        {
            AddLinePoint(p, timeAllowed, -1);
        }

        public void AddLinePoint(Vector3 p, float timeAllowed, float finalSpeed)
        {
            Points.AddLast(new LineSeg(p, timeAllowed, finalSpeed));
            NodesInitialized = false;
        }

        public void AddSpiralPoint(Vector3 p, Vector3 axis, Vector3 pivot, bool clockwise, float timeAllowed)
        {
            AddSpiralPoint(p, axis, pivot, clockwise, timeAllowed, -1);
        }

        public void AddSpiralPoint(Vector3 p, Vector3 axis, Vector3 pivot, bool clockwise, float timeAllowed, float finalSpeed)
        {
            Points.AddLast(new SpiralSeg(p, timeAllowed, finalSpeed, axis, pivot, clockwise));
            NodesInitialized = false;
        }

        public void LoopToNode(int n)
        {
            LinkedListNode<ISegment> node = Points.First;

            // If n runs past the end of the list, the loop point is left as it was.
            while (n > 0)
            {
                if (node == null) return;
                node = node.Next;
                n--;
            }

            LoopNode = node;
        }

        public void SetLoopToStart()
        {
            LoopToNode(0);
        }
        #endregion

        #region Path Creation
        /// <summary>
        /// Assumes newPoints has at least NumPoints entries, in path order. All control points are
        /// rebuilt afterward from the stored start.
        /// </summary>
        public void UpdateEndPoints(Vector3[] newPoints)
        {
            int i = 0;
            for (LinkedListNode<ISegment> n = Points.First; n != null; n = n.Next)
            {
                n.Value.End = newPoints[i++];
            }
            InitializeNodes();
        }

        public void InitializeNodes(Vector3 startPos, Vector3 startFacing)
        {
            this.startPos = startPos;
            this.startFacing = startFacing;

            if (Points.Count == 0) return;
            
            // currentNode and currentPriorPrior will be null if its the first node after the ship
            LinkedListNode<ISegment> currentNode;
            LinkedListNode<ISegment> currentPrior = Points.First;
            LinkedListNode<ISegment> currentFollowing = currentPrior.Next;
            
            bool hasLooped = false;
            LinkedListNode<ISegment> currentPriorPrior = null;
            currentNode = null;
            while (currentPrior != null)
            {
                Vector3 point;
                Vector3 priorPoint;
                Vector3 fp;
                Vector3 offset;
                Vector3 direction;

                // Each spline is a Catmull-Rom segment from the previous end to this End. The
                // outer control points are the previous-previous end and the following end. At the
                // ends of the path, points are extrapolated along the facing or the final
                // direction by half the chord.
                if (currentPrior.Value.GetType() == typeof(SplineSeg))
                {
                    point = currentPrior.Value.End;
                    priorPoint = currentNode != null ? currentNode.Value.End : startPos;

                    if (currentPriorPrior != null)
                    {
                        if (currentNode.Value is SplineSeg)
                        {
                            fp = currentPriorPrior.Value.End;
                        }
                        else
                        {
                            // After a line or spiral, the control point is mirrored along the
                            // incoming direction so the spline leaves the previous segment
                            // tangentially.
                            offset = priorPoint - currentPriorPrior.Value.End;
                            offset.Normalize();
                            fp = point - offset * (point - priorPoint).Length() * 0.5f;
                        }
                    }
                    else
                    {
                        // For the first segment, the outer control point is put half the chord
                        // behind the target along the ship's facing, so the curve starts in line
                        // with the ship.
                        startFacing.Normalize();
                        if (currentNode == null)
                            fp = point - startFacing * (point - priorPoint).Length() * 0.5f;
                        else
                            fp = startPos;
                    }
                    Vector3 sp;
                    if (currentFollowing != null)
                        sp = currentFollowing.Value.End;
                    else
                    {
                        direction = FinalDirection;
                        sp = priorPoint + direction * (point - priorPoint).Length() * 0.5f;
                    }
                    (currentPrior.Value as SplineSeg).SetPoints(fp, priorPoint, sp);

                }
                else
                {
                    Vector3 linePriorPoint = currentNode != null ? currentNode.Value.End : startPos;
                    currentPrior.Value.SetStart(linePriorPoint);
                }

                // On a looping path, the walk wraps past the last node. It stops once the loop
                // node's neighbours have been recomputed with wrapped control points.
                if (hasLooped == true && currentPriorPrior == LoopNode) break;
                currentPriorPrior = currentNode;
                currentNode = currentPrior;
                currentPrior = currentFollowing;
                // Advancing past the last node wraps currentFollowing to LoopNode, so the closing
                // splines bend toward the loop's start.
                if (currentFollowing != null)
                {
                    currentFollowing = currentFollowing.Next;
                    if (currentFollowing == null && LoopNode != null)
                    {
                        currentFollowing = LoopNode;
                        hasLooped = true;
                    }
                }
            }
            NodesInitialized = true;
        }

        public void InitializeNodes()
        {
            InitializeNodes(startPos, startFacing);
        }

        public void AdjustFinalSplines()
        {
            // For a desired final direction of dest and end of a:
            // ...(d0)--- c, |---b(d1)---a --[dest]
            LinkedListNode<ISegment> a = Points.Last;
            SplineSeg sA;
            Vector3 c;
            LinkedListNode<ISegment> b = Points.Last.Previous;
            
            // adjust B so that it is a spline
            if (b.Value is SplineSeg)
            {
                sA = b.Value as SplineSeg;
                sA.SetPoints(sA.p0, sA.p1, a.Value.End);
            }
            sA = a.Value as SplineSeg;
            Vector3 direction = FinalDirection;
            direction.Normalize();

            // The exit control point is placed well beyond the second-to-last end along
            // FinalDirection, at twice that segment's length, so the last spline leaves heading
            // that way.
            c = b.Value.End + b.Value.Length * 2 * direction;
            
            Vector3 p1;
            if (b.Value is SplineSeg)
            {
                p1 = (b.Value as SplineSeg).p1;
            }
            else
            {
                // When b is not a spline, a tangent control point is built back from b's end
                // tangent.
                p1 = sA.End - b.Value.EndTangent * b.Value.Length;
            }
            sA.SetPoints(p1, b.Value.End, c);
        }

        /// <summary>
        /// Walks backward from the last node and gives each earlier node the highest speed from
        /// which the next target speed is still reachable. It stops at the first node without a set
        /// FinalSpeed.
        /// </summary>
        public void SetSegmentVelocities(float maxSpeed, float acceleration)
        {
            LinkedListNode<ISegment> node = Points.Last;
            LinkedListNode<ISegment> prior;

            while ((prior = node.Previous) != null)
            {
                if (node.Value.FinalSpeed < 0) return;
                
                // at this point we're dealing with the last node, go back from there
                float finalSpeed = node.Value.FinalSpeed;
                // This solves a/2*t^2 + v_end*t - len = 0 for the braking time, then adds it back
                // to get the entry speed. For example, with acceleration 2, end speed 0 and length
                // 16: t = 4 and the entry speed is 8.
                float a = acceleration * 0.5f;
                float b = finalSpeed;
                float c = -node.Value.Length;

                // required start speed for desired final speed and length
                float requiredTime = (float)Utils.SmallestPositiveQuadraticRoot(a, b, c);
                float requiredSpeed = finalSpeed + acceleration * requiredTime;

                if (requiredSpeed > maxSpeed) requiredSpeed = maxSpeed;

                // A prior target is only lowered, never raised, so both constraints hold.
                if (prior.Value.FinalSpeed < 0 || prior.Value.FinalSpeed > requiredSpeed)
                    prior.Value.FinalSpeed = requiredSpeed;

                node = prior;
            }
        }

        /// <summary>
        /// times must have at least NumPoints entries.
        /// </summary>
        public void SetMinTimes(float[] times)
        {
            LinkedListNode<ISegment> node = Points.First;
            int i = 0;
            while (node != null)
            {
                node.Value.TimeAllowed = times[i++];
                node = node.Next;
            }
        }

        #endregion

        #region private properties
        private LinkedList<ISegment> Points
        {
            get { return _points; }
        }

        private LinkedListNode<ISegment> LoopNode
        {
            get { return _loopNode; }
            set { _loopNode = value; }
        }
        #endregion

        #region internal classes

        public interface ISegment
        {
            Vector3 End { get; set; }

            float TimeAllowed { get; set; }

            float FinalSpeed { get; set; }

            float Length { get; }

            float Turn { get;  }

            Vector3 EndTangent { get; }

            void SetStart(Vector3 start);

            Vector3 GetPoint(float t);
        }

        class SplineSeg : ISegment
        {
            private Vector3 _point;
            private float _finalSpeed;
            private float _timeAllowed;
            private float _length;
            private float _turn;

            public Vector3 p0, p1, p3;

            public SplineSeg(Vector3 p, float t, float fs)
            {
                _point = p;
                _timeAllowed = t;
                _finalSpeed = fs;
            }

            #region ISegment Members
            public Vector3 End
            {
                get
                {
                    return _point;
                }
                set
                {
                    _point = value;
                }
            }

            public Vector3 EndTangent
            {
                get
                {
                    Vector3 tangent = p3 - p1;
                    tangent.Normalize();
                    return tangent;
                }
            }

            public float FinalSpeed 
            {
                get
                {
                    return _finalSpeed;
                }
                set
                {
                    _finalSpeed = value;
                }
            }

            public float TimeAllowed
            {
                get
                {
                    return _timeAllowed;
                }
                set
                {
                    _timeAllowed = value;
                }
            }

            public float Length
            {
                get
                {
                    return _length;
                }
            }

            public float Turn
            {
                get
                {
                    return _turn;
                }
            }

            public void SetStart(Vector3 start) { }

            public Vector3 GetPoint(float t)
            {
                return Vector3.CatmullRom(p0, p1, End, p3, t);
            }
            #endregion

            public void SetPoints(Vector3 p0, Vector3 p1, Vector3 p3)
            {
                this.p0 = p0;
                this.p1 = p1;
                this.p3 = p3;
                _length = CalcLength(p0, p1, End, p3);
                Vector3 current = End - p0;
                Vector3 future = p3 - p1;
                this._turn = Armada2526.SlimDX.Helper.AngleBetween(current, future);
            }

            private void CalcLength()
            {
                _length = CalcLength(p0, p1, End, p3);
            }
            
            // for certain computed lengths at higher angular values, a single split
            // doesn't produce a good enough approximation
            // so the curve is split again until the estimate settles
            private float CalcLength(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3)
            {
                Vector3 splitPoint = Vector3.CatmullRom(p0, p1, p2, p3, 0.5f);

                float p1p2, splitp1, splitp2;
                float p1p2b;
                p1p2 = (p2 - p1).Length();
                splitp1 = (p1 - splitPoint).Length();
                splitp2 = (p2 - splitPoint).Length();
                if (p1p2 != 0)
                    p1p2b = (splitp1 + splitp2)/p1p2;
                else
                    p1p2b = 0;

                if ((p1p2b >= 0.9f && p1p2b < 1.1f) || p1p2 < 1)
                    return splitp1 + splitp2;

                float result;
                splitp1 = CalcLength(p0, p1, splitPoint, p2);
                splitp2 = CalcLength(p1, splitPoint, p2, p3);
                result = splitp1 + splitp2;
                return result;
            }
        }

        class LineSeg : ISegment
        {
            private Vector3 _point;
            private float _timeAllowed;
            private float _finalSpeed;
            private float _length;
            private Vector3 start;

            public LineSeg(Vector3 p, float t, float fs)
            {
                _point = p;
                _timeAllowed = t;
                _finalSpeed = fs;
            }

            #region ISegment Members

            public Vector3 End
            {
                get
                {
                    return _point;
                }
                set
                {
                    _point = value;
                }
            }

            public Vector3 EndTangent
            {
                get
                {
                    Vector3 tangent = currentLine;
                    tangent.Normalize();
                    return tangent;
                }
            }

            public float TimeAllowed
            {
                get
                {
                    return _timeAllowed;
                }
                set
                {
                    _timeAllowed = value;
                }
            }

            public float FinalSpeed
            {
                get
                {
                    return _finalSpeed;
                }
                set
                {
                    _finalSpeed = value;
                }
            }

            public float Length 
            { 
                get
                {
                    return _length;
                } 
            }

            public float Turn
            {
                get { return 0; }
            }

            Vector3 currentLine;

            public void SetStart(Vector3 p)
            {
                _length = (End - p).Length();
                start = p;
                currentLine = End - start;
            }

            public Vector3 GetPoint(float t)
            {
                return start + currentLine * t;
            }
            #endregion
        }

        class SpiralSeg : ISegment
        {
            private Vector3 _point;
            private float _timeAllowed;
            private float _finalSpeed;
            private float _length;
            private Vector3 startOffset;
            private float angularDelta;
            private float radiusDelta;

            public SpiralSeg(Vector3 p, float t, float fs, Vector3 axis, Vector3 pv, bool cw)
            {
                _point = p;
                _timeAllowed = t;
                _finalSpeed = fs;

                RotationAxis = axis;
                PivotPoint = pv;
                Clockwise = cw;
            }

            #region ISegment Members

            public Vector3 End
            {
                get
                {
                    return _point;
                }
                set
                {
                    _point = value;
                }
            }

            public Vector3 EndTangent
            {
                get
                {
                    Vector3 tangent = Vector3.Cross(RotationAxis, End - PivotPoint);
                    if (Clockwise) 
                        tangent = -tangent;
                    tangent.Normalize();
                    return tangent;
                }
            }

            public float TimeAllowed
            {
                get
                {
                    return _timeAllowed;
                }
                set
                {
                    _timeAllowed = value;
                }
            }

            public float FinalSpeed
            {
                get
                {
                    return _finalSpeed;
                }
                set
                {
                    _finalSpeed = value;
                }
            }

            public float Length 
            {
                get
                {
                    return _length;
                }
            }

            public float Turn
            {
                get { return angularDelta; }
            }

            public Vector3 PivotPoint { get; private set; }

            public Vector3 RotationAxis { get; private set; }

            public bool Clockwise { get; private set; }
            
            public void SetStart(Vector3 start)
            {
                // Radius changes linearly with t, relative to the start radius, and the angle runs
                // through angularDelta. A zero start radius divides by zero.
                Vector3 starting = start - PivotPoint;
                Vector3 ending = (End - PivotPoint);

                float startRadius = starting.Length();
                float endRadius = ending.Length();

                startOffset = starting;
                radiusDelta = (endRadius - startRadius) / startRadius;

                float angle = Vector3.Dot(starting, ending) / (startRadius * endRadius);

                angle = Utils.Clamp(angle, -1, 1);

                angularDelta = (float)Math.Acos(angle);

                Vector3 cross = Vector3.Cross(starting, ending);

                // The acos angle is at most pi. The cross product's side and the turning direction
                // decide whether to take the other way around (2*pi minus the angle) and the sign.
                // Clockwise rotation gives a negative angle.
                if (Vector3.Dot(cross, RotationAxis) < 0)
                {
                    // negative direction
                    if (Clockwise)
                        angularDelta = -angularDelta;
                    else
                        angularDelta = 2.0f * (float)Math.PI - angularDelta;
                }
                else
                {
                    if (Clockwise)
                        angularDelta = -(2.0f * (float)Math.PI - angularDelta);
                }

                // Length is approximated as angle times the mean radius. Its sign is removed
                // because clockwise angles are negative.
                _length = angularDelta * (startRadius + endRadius) / 2;


                if (_length < 0)
                    _length = -Length;
            }

            public Vector3 GetPoint(float t)
            {
                float angle = t * angularDelta;
                Vector3 offset = startOffset * (1 + radiusDelta * t);
                Matrix m;

                m = Matrix.RotationAxis(RotationAxis, angle);
                offset = Vector3.TransformCoordinate(offset, m);
                return offset + PivotPoint;
            }

            #endregion
        }

        public class PathBee
        {
            private LinkedListNode<ISegment> _next;
            private float _speed;
            private LinkedListNode<ISegment> _currentDestNode;
            private int _segmentsCompleted;
            private int _loopsCompleted;
            private bool _loopStarted;

            private BPath Path;
            private BattleObject controlledObject;

            private bool initialized;

            // The following vars are for the segment data
            private double positionOnSegment;
            private double segTraverseSpeed;
            private double parametricAcceleration;
            private double parametricDeceleration;

            private bool finishedSeg;
            private double carryTime;

            private float maxSpeed;
            private float maxAcceleration;
            private float turnRate;

            public PathBee(BPath path, MilitaryObject bo)
            {
                Path = path;
                controlledObject = bo;
                Reset();

                // these two values cannot be changed while a path is active
                maxSpeed = bo.MaxSpeed;
                // Speed is the cap used by every profile. Changing it mid-path with SpeedUp or
                // SlowDown also rescales the active segment.
                Speed = maxSpeed;

                maxAcceleration = bo.Acceleration;
                turnRate = bo.MaxRotationSpeed;
            }

            public Vector3 Pos { get; private set; }

            public Vector3 Dir { get; private set; }

            public float Speed { get { return _speed; } set { _speed = value; } }

            public bool ReachedPathEnd 
            { 
                get { return finishedSeg && Next == null; } 
            }

            public int SegmentsCompleted 
            {
                get { return _segmentsCompleted; }
                protected set { _segmentsCompleted = value; }
            }

            public int LoopsCompleted 
            {
                get { return _loopsCompleted; }
                protected set { _loopsCompleted = value; }
            }

            public bool LoopStarted 
            {
                get { return _loopStarted; }
                protected set { _loopStarted = value; }
            }

            public float ParametricPosition
            {
                get { return (float)SegmentsCompleted + (float)positionOnSegment; }
            }

            public int ResumeUseFlightLevelSegement { get; set; }

            public bool FixDirection { get; set; }

            /// <summary>
            /// reinitializes all of the bee's values, but not the path itself
            /// </summary>
            public void Reset()
            {
                _currentDestNode = null;
                finishedSeg = true;
                positionOnSegment = 0;
                SegmentsCompleted = 0;
                LoopsCompleted = 0;
                LoopStarted = false;
                carryTime = 0;
                Next = null;

                Pos = controlledObject.Pos3;
                Dir = controlledObject.Dir3;

                ResumeUseFlightLevelSegement = 0;

                initialized = false;

                FixDirection = false;
            }

            /// <summary>
            /// Instructs the bee to move along the path for what timeInterval is indicated
            /// </summary>
            /// <param name="timeInterval"></param>
            /// <returns>an indicator of whether or not there is anymore interpolation that can be done</returns>
            public virtual bool UpdatePosition(float timeInterval)
            {
                // single time initialize
                if (!initialized)
                    Initialize();

                // The path is finished: the last segment is done and there is no next node, and a
                // loop would always provide one.
                if (finishedSeg && Next == null)
                    return false;

                // before we begin, save all the current vars to hold in case we need to reverse the update
                SaveVarsBeforeUpdate();

                Vector3 newPos;
                bool resAvail = GetNextPosition(timeInterval, out newPos);
                
                if(resAvail == false)
                    return false;
                
                Vector3 heading = new Vector3(newPos.X - Pos.X, newPos.Y - Pos.Y, newPos.Z - Pos.Z);
                Pos = new Vector3(newPos.X, newPos.Y, newPos.Z);
                if (!FixDirection)
                {
                    // The facing is left unchanged on the final step, so a bee that stops at the
                    // end keeps its last heading.
                    if (!finishedSeg || Next != null)
                        Dir = heading;
                }
                
                return true;
            }

            /// <summary>
            /// changes the speed in a percentage over its current speed
            /// returns boolean if it worked (it fails if the bee is already at max speed)
            /// note the traversal rate of the current segment is scaled by the same factor
            /// </summary>
            /// <param name="f"></param>
            /// <returns></returns>
            public bool SpeedUp(float f)
            {
                // These calls only apply while a segment is active. The traversal rate is scaled
                // by the same factor so the current segment's motion matches the new speed.
                if (CurrentDestNode == null) return false;

                if (Speed == maxSpeed) return false;

                float newSpeed = Speed * (1 + f);

                if (newSpeed > maxSpeed) newSpeed = maxSpeed;

                Speed = newSpeed;

                segTraverseSpeed *= 1 + f;

                return true;
            }

            public void SlowDown(float f)
            {
                if (CurrentDestNode == null) return;

                float newSpeed = Speed - Speed * f;

                Speed = newSpeed;

                segTraverseSpeed *= 1 - f;
            }

            /// <summary>
            /// A utility function that allows you to join a path after the nearest point on a path
            /// </summary>
            public void JoinPathAfterNearest()
            {
                Initialize();

                LinkedListNode<ISegment> closest = null;
                float closestDist = float.MaxValue;
                int index = 0;
                int clIndex = 0;

                bool looped = false;
                bool isLooped = false;

                Vector3 startPos = controlledObject.Pos3;

                for (LinkedListNode<ISegment> n = Path.Points.First; n != null; n = n.Next)
                {
                    if (n == Path.LoopNode) looped = true;

                    Vector3 sub = Vector3.Subtract(n.Value.End, startPos);
                    float distance = sub.LengthSquared();

                    if (distance < closestDist)
                    {
                        closestDist = distance;
                        closest = n;
                        clIndex = index;
                        isLooped = looped;
                    }

                    index++;
                }

                // The bee joins at the node after the closest one, so it never moves backward to a
                // point it is already next to.
                if (GetNextNode(closest) != null)
                    closest = GetNextNode(closest);

                // set it up so that initial starting direction is the same as the current direction
                SplineSeg z = new SplineSeg(closest.Value.End, 0, (float)Speed);
                float len = (closest.Value.End - controlledObject.Pos3).Length();

                Vector3 start = controlledObject.Pos3;
                Vector3 direction = controlledObject.Dir3;
                direction.Normalize();
                Vector3 p0 = closest.Value.End - direction * len * 2;
                Vector3 p2 = start + closest.Value.EndTangent * len * 2;
                z.SetPoints(p0, start, p2);

                LinkedListNode<ISegment> nStart = new LinkedListNode<ISegment>(z);

                CurrentDestNode = nStart;
                Next = GetNextNode(closest);

                // It is set one less than the node index because completing this temporary segment
                // increments the count.
                SegmentsCompleted = clIndex - 1;

                finishedSeg = false; // we're in the middle of a segment now
                positionOnSegment = 0;
                LoopsCompleted = 0;
                LoopStarted = isLooped;
                timeOnSeg = 0;

                float currentSpeed = controlledObject.CurrentSpeed;

                // The entry speed is capped at MaxSpeed, since the profile solver assumes Speed is
                // the ceiling.
                if (currentSpeed > (controlledObject as MilitaryObject).MaxSpeed)
                    currentSpeed = (controlledObject as MilitaryObject).MaxSpeed;

                SetParametricSpeed(currentSpeed);
            }

            /// <summary>
            /// Causes segment velocities to be calculated (used when resuming from a pause)
            /// </summary>
            public void SetSegmentVelocities()
            {
                if (!Path.NodesInitialized)
                    Path.InitializeNodes(controlledObject.Pos3, controlledObject.Dir3);
                Path.SetSegmentVelocities(Speed, maxAcceleration);
            }

            /// <summary>
            /// Simulates the profile for every segment to estimate per-segment and total times
            /// without moving the bee. Reset undoes the walk afterward. It does not end on a path
            /// that loops, because Next never becomes null.
            /// </summary>
            public float[] WalkPathGetTimes(out float totalTime)
            {
                float[] times = new float[Path.Points.Count];
                totalTime = 0;
                int i = 0;

                // this method will mess up any current pathwalking we are doing
                // so the bee is reset at the end, as if we hadn't walked yet

                Initialize();

                double prev = controlledObject.CurrentSpeed;
                do
                {
                    if (Next != null)
                    {
                        if (CurrentDestNode != null && CurrentDestNode.Value.Length != 0)
                            segTraverseSpeed = prev / CurrentDestNode.Value.Length;
                        GotoNextNode();
                    }

                    // get the starting speed
                    double startSpeed = prev + accelTime * maxAcceleration * Math.Sign(parametricAcceleration);

                    double timeSeg2 = expectedTime - decelTime;
                    // get target speed
                    double speedDiff = startSpeed + timeSeg2 * maxAcceleration * Math.Sign(parametricDeceleration);

                    double tTime = expectedTime;
                    totalTime += (float)tTime;
                    times[i] = (float)tTime;
                    prev = speedDiff;
                    i++;
                } while (Next != null);
                
                Reset();
                return times;
            }

            /// <summary>
            /// Restores the state saved before the last UpdatePosition. Segment-level fields are
            /// restored only if a segment change happened during that update. It works once per
            /// save.
            /// </summary>
            internal void RevertPos()
            {
                if (!positionSaved) return;

                positionOnSegment = svd_positionOnSegment;
                segTraverseSpeed = svd_segTraverseSpeed;
                timeOnSeg = svd_timeOnSeg;
                finishedSeg = svd_finishedSeg;
                Pos = svd_Pos;
                Dir = svd_Dir;
                // if we never did a segment transition since the last save, it makes no sense to load all of these,
                // and we don't have to since a segment transition is the only time they could have changed anyway
                if (segVarsSaved)
                {
                    parametricAcceleration = svd_parametricAcceleration;
                    parametricDeceleration = svd_parametricDeceleration;
                    accelTime = svd_accelTime;
                    decelTime = svd_decelTime;
                    expectedTime = svd_expectedTime;
                    carryTime = svd_carryTime;
                    Next = svd_next;
                    CurrentDestNode = svd_CurrentDestNode;
                    SegmentsCompleted = svd_SegmentsCompleted;
                    LoopsCompleted = svd_LoopsCompleted;
                    LoopStarted = svd_LoopStarted;
                }
                positionSaved = false;
            }
            #region protected methods

            /// <summary>
            /// At the end of the list, this wraps to the loop node if there is one. It returns null
            /// only on a path that does not loop.
            /// </summary>
            public LinkedListNode<ISegment> GetNextNode(LinkedListNode<ISegment> n)
            {
                LinkedListNode<ISegment> next = n.Next;
                if (next == null && Path.LoopNode != null)
                    next = Path.LoopNode;
                return next;
            }
            #endregion
            #region private utility methods
            protected void SetParametricSpeed(float startSpeed)
            {
                if (CurrentDestNode == null) return;

                double len = CurrentDestNode.Value.Length;
                // Segments shorter than 0.01 are crossed immediately. The huge traversal rate ends
                // them in the first step, and dividing by len is avoided.
                if (len < 0.01)
                {
                    accelTime = decelTime = 0;
                    expectedTime = 0;
                    segTraverseSpeed = float.MaxValue;
                    return;
                }

                double destSpeed = CurrentDestNode.Value.FinalSpeed;
                // if this is the end, come to a full stop
                if (destSpeed < 0)
                {
                    // A negative FinalSpeed means no target was set. The bee stops at the end of a
                    // path without a loop, and otherwise keeps its current Speed.
                    if (Next == null) destSpeed = 0;
                    else destSpeed = Speed;
                }

                if (destSpeed > Speed) destSpeed = Speed;

                // The acceleration profile is solved as a symmetric ramp that accelerates and then
                // decelerates to destSpeed, using the quadratic a*t^2 + b*t + c = 0. If the
                // resulting time is shorter than the pure speed change, the segment is too short
                // for that profile, and a single ramp over the whole length is used instead.
                double speedDelta = destSpeed - startSpeed;
                double deltaTime = speedDelta / maxAcceleration;
                double a = 3 * maxAcceleration / 8;
                double b = startSpeed + deltaTime * maxAcceleration / 4;
                double c = -((deltaTime * deltaTime * maxAcceleration) / 8) - len;

                // if we can't get enough distance to go from the starting speed to the ending speed, we
                // only accelerate or decelerate over the whole segment
                double time;
                time = Utils.SmallestPositiveQuadraticRoot(a, b, c);
                if (time < Math.Abs(deltaTime))
                {
                    // can't fit a triangle so we must be a rectangle
                    if (deltaTime < 0)
                    {
                        time = Utils.SmallestPositiveQuadraticRoot(-maxAcceleration * 0.5f, startSpeed, -len);
                        // The root is NaN when the bee would stop before covering len. In that
                        // case the full speed-change time is used.
                        if (double.IsNaN(time)) time = -deltaTime;
                        destSpeed = startSpeed - time * maxAcceleration;
                        deltaTime = -time;
                    }
                    else
                    {
                        time = Utils.SmallestPositiveQuadraticRoot(maxAcceleration * 0.5f, startSpeed, -len);
                        if (double.IsNaN(time)) time = deltaTime;
                        destSpeed = startSpeed + time * maxAcceleration;
                        deltaTime = time;
                    }
                }

                // This splits the total time into the acceleration and deceleration parts. For
                // example, time = 4 and deltaTime = 2 gives 3 s of acceleration and 1 s of
                // deceleration.
                accelTime = (time + deltaTime) / 2;
                decelTime = (time - deltaTime) / 2;
                
                // heavy adjustment needed - let's figure out where we'd cap first
                double peakBeforeCapSpeed = startSpeed + accelTime * maxAcceleration;
                // The peak may not exceed Speed. Acceleration stops at the cap, and deceleration
                // is shortened to fit the remaining time.
                if (peakBeforeCapSpeed > Speed)
                {
                    accelTime = (Speed - startSpeed) / maxAcceleration;
                    if (accelTime < 0) accelTime = 0;
                    peakBeforeCapSpeed = startSpeed + accelTime * maxAcceleration;

                    // the decel time will be the end of the line, or, if it left us no room to decel in our prior step,
                    // it will be the rest of the line we have left
                    decelTime = (peakBeforeCapSpeed - destSpeed) / maxAcceleration;
                    if (decelTime > time - accelTime) decelTime = time - accelTime;
                    if (decelTime < 0) decelTime = 0;
                }

                // calculate how long the ship has to move at a constant velocity
                double accelSpeed = (startSpeed + peakBeforeCapSpeed) / 2 * accelTime;
                double decelSpeed = (destSpeed + peakBeforeCapSpeed) / 2 * decelTime;
                // Cruise time is whatever length remains after the two ramps, each measured as
                // average speed times duration, divided by the peak speed.
                double cruiseTime = (len - accelSpeed - decelSpeed) / peakBeforeCapSpeed;

                // don't allow them to go backwards
                if (cruiseTime < 0) cruiseTime = 0;

                time = cruiseTime + accelTime + decelTime;

                // Speeds are converted to segment fractions per second so that GetNextPosition can
                // work in parametric t from 0 to 1.
                segTraverseSpeed = startSpeed / len;
                parametricAcceleration = maxAcceleration / len;
                parametricDeceleration = -parametricAcceleration;
                
                // now figure out how fast we should need to be going for the carryover and timeAllowed criteria
                // when you specify time, you should include the carry over as a time cost because we need
                // to be able to see how we can get all the time we want to get to our goal
                double minTime = CurrentDestNode.Value.TimeAllowed;
                // A nonzero time allowance also absorbs time owed from earlier segments that
                // arrived late.
                if (minTime != 0) minTime += carryTime;

                // make sure its always possible to turn around
                double turnTime = Math.Abs(CurrentDestNode.Value.Turn) / turnRate;
                if (turnTime > minTime) minTime = turnTime;

                // if the current time estimate is less than what we want at a minimum, we have to decelerate
                // to reduce the rate of travel (reduce our average speed), we do that with our successive guesses
                // into the reduceaccelerationforminimumtime method
                if (minTime != 0 && minTime > time)
                {
                    // A negative accelTime or decelTime coming back from the search means the ramp
                    // runs the other way. The value is flipped to positive and the sign of the
                    // matching parametric rate is flipped instead.
                    accelTime = ReduceAccelerationForMinTime(accelTime, ref decelTime, startSpeed, minTime, ref time);
                    if (accelTime < 0)
                    {
                        accelTime = -accelTime;
                        parametricAcceleration = -parametricAcceleration;
                    }

                    if (decelTime < 0)
                    {
                        decelTime = -decelTime;
                        parametricDeceleration = -parametricDeceleration;
                    }
                }
                else
                {
                    carryTime = 0;  // we didn't have to give any time because we didn't have to dilly dally to fulfill the target time
                }

                // pass back the decel time separately
                // so that its always after the accel time
                decelTime = time - decelTime;
                if (decelTime < 0) decelTime = 0;

                expectedTime = time;
            }

            private double ReduceAccelerationForMinTime(double accelTime, ref double decelTime, double startSpeed, double minTime, ref double bestTime)
            {
                // return immediately if we cannot possibly exceed our min time
                if (bestTime < 0.1) return accelTime;

                double len = CurrentDestNode.Value.Length;

                double inc = bestTime * 0.01;
                if (inc < 0.001 * bestTime) inc = 0.01 * bestTime;
                // This is the lower bound for accelTime: braking for longer would take the bee
                // below 1% of its start speed.
                double stopSpeed = -startSpeed * 0.99 / maxAcceleration; // acceleration must be this number or greater (lowest negative number)


                // Each pass shortens acceleration (or extends deceleration) by inc, about 1% of
                // the estimate, until the travel time reaches minTime. It keeps whichever of the
                // last two guesses lands closer to minTime.
                while (true)
                {
                    double newAccelTime, newDecelTime;
                    if (accelTime > stopSpeed)
                    {
                        newAccelTime = accelTime - inc;
                        newDecelTime = decelTime - inc;
                        // okay so short line segments are screwing this up - let's go ahead and avoid some of those problems
                        if (newAccelTime >= 0.0f && newDecelTime < 0.0f)
                            newDecelTime = 0;
                        if (newAccelTime < stopSpeed) newAccelTime = stopSpeed;
                    }
                    else // just turn around and decelerate alittle more
                    {
                        newAccelTime = accelTime;
                        newDecelTime = decelTime + inc;
                        // Deceleration can only grow until it reaches zero; the loop stops at that
                        // point.
                        if (newDecelTime > 0) break;
                    }

                    // need to calc where our road to the maxspeed crosses the graph
                    double endSpeed = startSpeed + newAccelTime * maxAcceleration;
                    double startDecelSpeed = endSpeed - newDecelTime * maxAcceleration;
                    double accelSpeed = (startSpeed + endSpeed) / 2 * Math.Abs(newAccelTime);
                    double decelSpeed = (startDecelSpeed + endSpeed) / 2 * Math.Abs(newDecelTime);
                    double cruiseLength = len - accelSpeed - decelSpeed;
                    if (cruiseLength < 0) cruiseLength = 0;

                    double time = cruiseLength / endSpeed;

                    time += Math.Abs(newAccelTime) + Math.Abs(newDecelTime);
                    if (time > minTime) // exactly on or slightly longer than target
                    {
                        // if the desired is further than the previous pass, then use this one since the decel is
                        // more likely to be far more realistic
                        if (minTime - bestTime < time - minTime) break;

                        accelTime = newAccelTime;
                        decelTime = newDecelTime;
                        bestTime = time;
                        break;
                    }

                    accelTime = newAccelTime;
                    decelTime = newDecelTime;
                    bestTime = time;
                }

                // Any time still missing is carried into the next segment's allowance.
                if (bestTime < minTime)
                    carryTime = minTime - bestTime;
                else
                {
                    carryTime = 0;
                }

                return accelTime;
            }

            /// <summary>
            /// This is the same travel-time formula as the one inside the search loop, with
            /// separate acceleration and deceleration rates.
            /// </summary>
            private static float GetTime(float length, float startSpeed, float accelTime, float decelTime, float accel1, float accel2)
            {
                // need to calc where our road to the maxspeed crosses the graph
                float endSpeed = startSpeed + accelTime * accel1;
                float startDecelSpeed = endSpeed - decelTime * accel2;
                float accelSpeed = (startSpeed + endSpeed) / 2 * accelTime;
                float decelSpeed = (startDecelSpeed + endSpeed) / 2 * decelTime;
                float cruiseLength = (length - accelSpeed - decelSpeed) / endSpeed;

                float time = cruiseLength + accelTime + decelTime;
                return time;
            }

            double timeOnSeg;
            double accelTime;
            double decelTime;
            /// <summary>
            /// used to track the time it should take to get to the target
            /// </summary>
            double expectedTime;

            private bool segVarsSaved;
            private bool positionSaved;
            private double svd_positionOnSegment;
            private double svd_segTraverseSpeed;
            private double svd_parametricAcceleration;
            private double svd_parametricDeceleration;
            private double svd_accelTime;
            private double svd_decelTime;
            private double svd_timeOnSeg;
            private double svd_expectedTime;
            private double svd_carryTime;

            private bool svd_finishedSeg;

            private LinkedListNode<ISegment> svd_next;

            private LinkedListNode<ISegment> svd_CurrentDestNode;

            private Vector3 svd_Pos;

            private Vector3 svd_Dir;

            private int svd_SegmentsCompleted;

            private int svd_LoopsCompleted;

            private bool svd_LoopStarted;

            // moves the ship forward by time seconds
            // it will calculate up to how the last partial segment eats up forward motion
            // it will also decel automatically as it approaches the end of the segment
            // returns what was the new position during the iteration
            private bool GetNextPosition(double time, out Vector3 newPos)
            {
                newPos = Vector3.Zero;

                if (time < 0.0001) return false;

                if (finishedSeg)
                {
                    if (Next == null)
                        return false;
                    GotoNextNode();
                }

                // each pass through will have a leftover time, we run that leftover time before returning the result
                // our timing has to be as accurate as possible, as step will be different based on the phase
                double leftover = 0;
                double accel;

                // The phase is picked from timeOnSeg. Before accelTime the bee accelerates, after
                // decelTime it decelerates, and in between it cruises. decelTime here is the
                // absolute start time of deceleration, not a duration; SetParametricSpeed converts
                // it.
                if (timeOnSeg < accelTime)
                {
                    accel = parametricAcceleration;
                    // if the next point is after the end of the accel phase, limit the time to the remaining accel time
                    if (timeOnSeg + time > accelTime)
                    {
                        leftover = timeOnSeg + time - accelTime;
                        time -= leftover;
                    }

                }
                else if (timeOnSeg + time > decelTime)
                {
                    accel = parametricDeceleration;
                    // if the end of this time would end beyond the start of the deceleration phase,
                    // run the cruise up to the start of the deceleration phase
                    if (timeOnSeg < decelTime)
                    {
                        leftover = timeOnSeg + time - decelTime;
                        time -= leftover;
                        accel = 0;
                    }
                }
                else
                    accel = 0;

                // A phase boundary can leave a zero-length slice. A tiny step is spent here and
                // taken back out of leftover so that total time is kept.
                if (time == 0)
                {
                    time = 0.0001f;
                    leftover -= time;
                }
                
                // Distance covered this step in segment-fraction units: s = v*t + a*t^2/2, with v
                // and a already divided by the segment length. For example, on a 200-unit segment
                // at 20 units/s with no acceleration, a 0.5 s step advances the position by 0.05.
                double timePercentFraction = segTraverseSpeed * time + accel * time * time * 0.5f;

                // The step would overrun the segment end, so only the time needed to reach exactly
                // 1 is used. The rest is added to leftover and spent on the next segment.
                if (timePercentFraction + positionOnSegment > 1)
                {
                    double diff = 1 - positionOnSegment;
                    double newTime;
                    if (accel == 0) // bypass the quadratic when there's no acceleration
                    {
                        newTime = (diff / segTraverseSpeed);
                    }
                    else
                        newTime = Utils.SmallestPositiveQuadraticRoot(accel * 0.5f, segTraverseSpeed, -diff);

                    double lo = time - newTime;
                    time = newTime;
                    leftover += lo;
                    positionOnSegment = 1;
                    finishedSeg = true;
                }
                else
                {
                    positionOnSegment += timePercentFraction;
                    if (positionOnSegment == 1)
                        finishedSeg = true;
                }

                // this accounts for where we are in the accel/cruise/decel phase
                timeOnSeg += time;
                // this is the new speed due to acceleration (or in the case of the last segment, deceleration)
                segTraverseSpeed += accel * time;

                // we fix two problems: 1. jumping before deceleration phase starts. 2: restarting if we stop
                // on a last segment
                if (segTraverseSpeed <= 0 && accel <= 0)
                {
                    positionOnSegment = 1;
                    finishedSeg = true;
                    // revert the speed so it doesn't say zero, because its not
                    segTraverseSpeed -= accel * time;
                }

                // Leftover time is spent by recursing into the next phase or segment. At the end
                // of a path without a loop, the bee snaps to the final point instead.
                if (leftover > 0.001)
                {
                    if (finishedSeg && Next == null)
                    {
                        newPos = CurrentDestNode.Value.End;
                        return true;
                    }

                    return GetNextPosition(leftover, out newPos);
                }

                newPos = CurrentDestNode.Value.GetPoint((float)positionOnSegment);
                return true;
            }

            private void GotoNextNode()
            {
                // save the state of our vars so we can try stepping back later
                if(!segVarsSaved)
                    SaveVarsForSegment();

                float prev;
                if (CurrentDestNode != null)
                {
                    // The exit speed of the finished segment becomes the entry speed of the next
                    // one. A segment shorter than 0.01 has no usable rate, so the object's current
                    // speed is used.
                    float length = CurrentDestNode.Value.Length;
                    if (length >= 0.01)
                        prev = (float)(segTraverseSpeed * length);
                    else
                        prev = controlledObject.CurrentSpeed;

                    SegmentsCompleted++;

                    if (ResumeUseFlightLevelSegement == SegmentsCompleted)
                    {
                        (controlledObject as BShip).UseFlightLevel = true;
                    }

                    // Reaching the loop node restarts the segment count. LoopsCompleted is
                    // incremented only on the second and later passes, because the first arrival
                    // just starts the loop.
                    if (CurrentDestNode == Path.LoopNode)
                    {
                        if (LoopStarted) LoopsCompleted++;
                        LoopStarted = true;
                        SegmentsCompleted = 0;
                    }
                }
                else
                    prev = controlledObject.CurrentSpeed;

                CurrentDestNode = Next;
                Next = GetNextNode(Next);

                positionOnSegment = 0;
                finishedSeg = false;
                timeOnSeg = 0;

                SetParametricSpeed(prev);
            }

            private void Initialize()
            {
                // Each call points Next back to the first node. Nodes are built from the object's
                // current pose only if they have not been built already.
                if (Path.Points.Count > 0)
                    Next = Path.Points.First;

                initialized = true;

                if (!Path.NodesInitialized)
                    Path.InitializeNodes(controlledObject.Pos3, controlledObject.Dir3);
            }

            /// <summary>
            /// The per-step state is saved for RevertPos. Clearing segVarsSaved lets the first
            /// segment change in this update capture the segment state.
            /// </summary>
            private void SaveVarsBeforeUpdate()
            {
                svd_positionOnSegment = positionOnSegment;
                svd_segTraverseSpeed = segTraverseSpeed;
                svd_timeOnSeg = timeOnSeg;
                svd_finishedSeg = finishedSeg;
                svd_Pos = Pos;
                svd_Dir = Dir;

                segVarsSaved = false;
                positionSaved = true;
            }

            private LinkedListNode<ISegment> Next
            {
                get { return _next; }
                set { _next = value; }
            }

            private LinkedListNode<ISegment> CurrentDestNode
            {
                get { return _currentDestNode; }
                set { _currentDestNode = value; }
            }

            private void SaveVarsForSegment()
            {
                svd_parametricAcceleration = parametricAcceleration;
                svd_parametricDeceleration = parametricDeceleration;
                svd_accelTime = accelTime;
                svd_decelTime = decelTime;
                svd_expectedTime = expectedTime;
                svd_carryTime = carryTime;
                svd_next = _next;
                svd_CurrentDestNode = _currentDestNode;
                svd_SegmentsCompleted = SegmentsCompleted;
                svd_LoopsCompleted = LoopsCompleted;
                svd_LoopStarted = LoopStarted;

                segVarsSaved = true;
            }
            #endregion
        }
        #endregion
    }
}

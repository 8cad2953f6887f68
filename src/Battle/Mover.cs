using System;
using SlimDX;
using Cydato;
using Armada2526.Battle;
using Armada2526.Battle.Graphix;

namespace Armada2526.Battle
{
    /// <summary>
    /// A simple interpolation between two position
    /// </summary>
    class LinearMover : IMover
    {
        /// <summary>
        /// Moves in a straight line: speeds up at acc, holds vel, then slows down at acc.
        /// </summary>
        public LinearMover( Vector3 start, Vector3 targetPos, float vel, float acc)
        {
            StartPos = start;
            TargetPos = targetPos;

            acceleration = acc;
            steadySpeed = vel;

            moveVec = targetPos - start;
            moveVec.Normalize();

            float dist = (targetPos- start).Length();

            // sf = 1/2 * a * t^2
            // therefore t = sqrt( 2 * s/a)
            // a different method used in the battle, because we cant acclerate and
            // decellerate fully - we don't have enough distance

            steadyTime = (dist / vel) - (vel / acc);

            if( steadyTime > 0)
            {
                accelTime = vel / acc;
                decelTime = accelTime;
            }
            else
            {
                steadyTime = 0;
                // If the distance is too short to reach full speed, half of it is used to speed
                // up: s/2 = a*t*t/2, so t = sqrt(s/a).
                accelTime = (float)Math.Sqrt( dist / acc);
                decelTime = accelTime;
            }

            RequiredTime = steadyTime + accelTime + decelTime;
        }

        public Vector3 Pos
        {
            get;
            set;
        }

        public Vector3 StartPos
        {
            get;
            set;
        }

        public Vector3 TargetPos
        {
            get;
            set;
        }

        public bool Finished
        {
            get;
            set;
        }
        public float Time
        {
            get;
            set;
        }
        public float RequiredTime
        {
            get;
            set;
        }

        public void UpdatePosition( float timeInterval)
        {
            Time += timeInterval;
            // Clamping Time keeps the final position at the target, not past it.
            if( Time >= RequiredTime)
            {
                Time = RequiredTime;
                Finished = true;
            }

            float accelTimeUsed = 0;
            float steadyTimeUsed = 0;
            float decelTimeUsed = 0;

            if( Time < accelTime)
            {
                accelTimeUsed = Time;
            }
            else if( Time < accelTime + steadyTime)
            {
                accelTimeUsed = accelTime;
                steadyTimeUsed = Time - accelTimeUsed;
            }
            else
            {
                accelTimeUsed = accelTime;
                steadyTimeUsed = steadyTime;
                decelTimeUsed = Time - (accelTimeUsed + steadyTimeUsed);
            }

            float dist = accelTimeUsed * accelTimeUsed * acceleration / 2;
            dist += steadyTimeUsed * steadySpeed;
            // if it is the first turn, deceltime is 0, so this harmless
            dist += decelTimeUsed * (accelTime * acceleration) 
                - (decelTimeUsed * decelTimeUsed * acceleration / 2);

            Pos = StartPos + moveVec * dist;
            // A zero-length move gives NaN from Normalize, so the position stays at the start.
            if( float.IsNaN( Pos.X))
            {
                Pos = StartPos;
            }
        }

        Vector3 moveVec;
        // movement consists of three phases - accellerate, steady and decellerate
        float accelTime;
        float decelTime;
        float steadyTime;
        float acceleration;
        float steadySpeed;
    }

    /// <summary>
    /// Moves along a circular arc around the planet, through a midpoint raised to 16000 +
    /// centerHeight from the planet's origin.
    /// </summary>
    class CurveMover : IMover
    {
        public CurveMover( MilitaryObject obj, Vector3 targetPos, float centerHeight, float speed)
        {
            StartPos = obj.Pos3;
            TargetPos = targetPos;

            float startDist = PlanetRenderer.Distance( obj.Pos3);
            float endDist = (targetPos - PlanetRenderer.Origin).Length();

            // create a mid point that is the correct dist from planet
            // and on a line between start and end points
            Vector3 midpoint = (StartPos + targetPos) / 2;
            Vector3 fromPlanet2 = midpoint - PlanetRenderer.Origin;
            fromPlanet2.Normalize();
            double radius = PlanetRenderer.Radius + centerHeight;
            midpoint = PlanetRenderer.Origin + fromPlanet2 * (float)(radius);

            // find rotation center (solve using Pythagorus)
            Vector3 startToEnd = (targetPos + StartPos) / 2 - StartPos;
            Vector3 startToMid = midpoint - StartPos;

            float midMag = startToEnd.Length();
            // Pythagoras: the distance from the chord's middle to the raised midpoint.
            float startToMidDist2 = startToMid.LengthSquared() - midMag * midMag;
            float startToMidDist = 0;

            // as far as I can tell, this would only occur if the midpoint is very wrong
            // this occurs when both, the start and objects are at the top upper sides
            // of the planet. Force planet midpoint to be in that plane
            if( startToMidDist2 <= 1f)
            {
                Vector3 xy = targetPos - PlanetRenderer.Origin;
                Vector3 xyproj = Vector3.Cross( xy, fromPlanet2);
                Vector3 se2 = targetPos - StartPos;
                Vector3 midpointSide = Vector3.Cross( xyproj, se2);
                midpointSide.Normalize();
                float midOffset = 10f;
                midpoint = (StartPos + targetPos) / 2 + midpointSide * midOffset;
                startToMid = midpoint - StartPos;
                startToMidDist2 = startToMid.LengthSquared() - midMag * midMag;
            }

            startToMidDist = (float)Math.Sqrt( startToMidDist2);

            // This is the circle radius through the chord ends and the midpoint: r = (h² + d²) /
            // (2d), where h is the half chord and d is the height.
            float halfdist = (midMag * midMag + startToMidDist * startToMidDist) / (2 * startToMidDist);

            // create rotations
            Plane ps = new Plane( StartPos, midpoint, targetPos);
            rotationAxis = ps.Normal;

            Vector3 vv = Vector3.Cross( rotationAxis, startToEnd);
            vv.Normalize();

            rotationCenter = midpoint + vv * halfdist;

            startOffset = StartPos - rotationCenter;

            Vector3 endOffset = targetPos - rotationCenter;
            // This is the cosine of the angle swept between start and end around the rotation
            // center.
            float realCos = Vector3.Dot( startOffset, endOffset) / (halfdist * halfdist);

            angle =(float) Math.Acos( realCos);
            
            double minTime = halfdist * angle / (Math.PI * 2);
            parametricSpeed = (float)(speed / minTime);
            // this seems to be due to a very close start and target - don't know why it occurs
            if( float.IsNaN( parametricSpeed))
            {
                parametricSpeed = 0.01f;
            }

            parametricPos = 0;
            Pos = StartPos;
            
            RequiredTime = 1f / parametricSpeed;
        }

        /** The pos of the object at the moment
         */
        public Vector3 Pos
        {
            get;
            set;
        }

        public Vector3 StartPos
        {
            get;
            set;
        }

        public Vector3 TargetPos
        {
            get;
            set;
        }

        public bool Finished
        {
            get;
            set;
        }

        public float Time
        {
            get;
            set;
        }
        public float RequiredTime
        {
            get;
            set;
        }

        public void UpdatePosition( float timeInterval)
        {
            Time += timeInterval;
            if( Time >= RequiredTime)
            {
                Time = RequiredTime;
                Finished = true;
            }

            // Once the arc is complete, Pos no longer changes, even if Time is still below
            // RequiredTime.
            if( parametricPos >= 1)
            {
                return;
            }

            parametricPos += timeInterval * parametricSpeed;
            Cydato.Utils.ClampMax( ref parametricPos, 1f);

            Matrix m = Matrix.RotationAxis( rotationAxis, parametricPos * angle);
            Vector3 v1 = Vector3.TransformCoordinate( startOffset, m);
            v1 = v1 + rotationCenter;
            Vector3 compare = Pos;
            Pos = v1;
            // this seems to be due to a very close start and target - don't know why it occurs
            if( float.IsNaN( Pos.X))
            {
                Pos = compare;
            }

        }

        Vector3 rotationCenter;
        Vector3 rotationAxis;
        Vector3 startOffset;

        float parametricPos;
        float parametricSpeed; // designed for left to right travel at 1 radian
        float angle;
    }
}

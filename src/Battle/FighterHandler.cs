/*
 * Gives the world-space points that a carried craft follows when taking off from, rolling on,
 * approaching or landing on its platform at one numbered slot. The constructor reads four named
 * info vectors for that index from the platform's mesh set. It keeps each one as a local start
 * point plus a direction scaled by its length. GetPosition picks the segment for the craft's
 * current action, interpolates along it, and transforms the result with the platform's current
 * world matrix, so the path follows the platform as it moves.
 */
using System;
using Armada2526.D3DGraphics;
using SlimDX;

namespace Armada2526.Battle
{
    internal class FighterHandler
    {
        public FighterHandler(MilitaryObject owner, int index)
        {
            Platform = owner;
            Index = index;
            InfoVector iv;
            iv = owner.Type.MeshSet.GetInfoVector("runway", index);
            RunwayPos = iv.Pos;
            RunwayVector = iv.Dir * iv.Length;

            iv = owner.Type.MeshSet.GetInfoVector("takeoff", index);
            TakeOffPos = iv.Pos;
            TakeOffVector = iv.Dir * iv.Length;

            iv = owner.Type.MeshSet.GetInfoVector("landing", index);
            LandingPos = iv.Pos;
            LandingVector = iv.Dir * iv.Length;

            iv = owner.Type.MeshSet.GetInfoVector("approach", index);
            ApproachPos = iv.Pos;
            ApproachVector = iv.Dir * iv.Length;
        }
        public MilitaryObject Platform
        {
            get;
            private set;
        }
        public int Index
        {
            get;
            private set;
        }

        public Vector3 LandingVector
        {
            get;
            private set;
        }

        public Vector3 LandingPos
        {
            get;
            private set;
        }

        public Vector3 ApproachVector
        {
            get;
            private set;
        }

        public Vector3 ApproachPos
        {
            get;
            private set;
        }

        public Vector3 RunwayVector
        {
            get;
            private set;
        }

        public Vector3 RunwayPos
        {
            get;
            private set;
        }

        public Vector3 TakeOffVector
        {
            get;
            private set;
        }

        public Vector3 TakeOffPos
        {
            get;
            private set;
        }
        public BShip ShipLanding
        {
            get;set;
        }
        public BShip ShipTakingOff
        {
            get;set;
        }


        /// <summary>
        /// A param of 0 gives the segment start and 1 gives its end. With TakeOffPos (0,0,10), a
        /// unit direction (0,0,1) and length 50, param 0.5 gives local (0,0,35) before the world
        /// transform. Any other action leaves p at zero, which yields the platform's own origin in
        /// world space.
        /// </summary>
        public Vector3 GetPosition(BShip.SpecialAction state, float param)
        {
            Vector3 p = Vector3.Zero;
            switch (state)
            {
                case BShip.SpecialAction.TakingOff:
                    p = TakeOffPos + TakeOffVector * param;
                    break;
                case BShip.SpecialAction.OnRunway:
                    p = RunwayPos + RunwayVector * param;
                    break;
                case BShip.SpecialAction.LandingOnShip:
                    p = LandingPos + LandingVector * param;
                    break;
                case BShip.SpecialAction.ApproachingShip:
                    p = ApproachPos + ApproachVector * param;
                    break;
            }
            Vector3 result = Vector3.TransformCoordinate(p, Platform.ToWorldMatrix);
            return result;
        }

    }
}

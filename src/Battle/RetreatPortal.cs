/*
 * Runs a retreat point in a battle. Each portal hands one ship at a time from its waiting list to
 * BeginRetreat, always taking the nearest eligible ship. Update drives it every frame: while idle
 * it searches once per second, and when its current ship has retreated or died it searches again
 * straight away. RetreatPortalSet builds one portal per given position.
 */
using SlimDX;
using System.Collections.Generic;

using Armada2526.D3DGraphics;
using Armada2526.CoreGame;
using Cydato;

namespace Armada2526.Battle
{
    class RetreatPortal
    {
        const float searchTime = 1.0f; // every second check for new ships to exfil to this portal
        const float MaxRetreatDistance = 5000.0f;
        /// <summary>
        /// Squared so the search can compare LengthSquared values without a square root; 5000
        /// becomes 25,000,000.
        /// </summary>
        const float MaxRetreatDistance2 = MaxRetreatDistance * MaxRetreatDistance;

        /// <summary>
        /// Counts idle time only, and every search resets it.
        /// </summary>
        float timeSinceLastSearch = 0.0f;

        public RetreatPortal(Vector3 pos)
        {
            Pos = pos;
            // Registers a 3000-unit looping billboard with the current battle's renderer, so
            // Battle.Current must exist before a portal is built.
            TextureElement te = Battle.ImageManager.GetTextureElement("Retreat Battle");
            ContinuousBillboardExplosion cb = new ContinuousBillboardExplosion(pos, 3000.0f, te);
            Battle.Current.VERendererPWP.Add(cb);
            QueuedShips = new List<BShip>();
        }

        public void Update(float time)
        {
            if (CurrentShip == null)
            {
                // look for someone to exfil
                timeSinceLastSearch += time;
                // With searchTime 1.0 and frames of 0.4 s, the third frame triggers a search (1.2
                // > 1.0).
                if (timeSinceLastSearch > searchTime)
                {
                    FindNextShipToRetreat();
                }
            }
            else
            {
                if (CurrentShip.Retreated || CurrentShip.Dead)
                {
                    // no longer needs this portal
                    CurrentShip = null;
                    // look for a new ship immediately in case something else wants to retreat
                    FindNextShipToRetreat();
                }
            }
        }

        /// <summary>
        /// Where it is drawn in the scene
        /// </summary>
        public Vector3 Pos { get; private set; }

        /// <summary>
        /// Ship currently being exfilterated
        /// </summary>
        public BShip CurrentShip { get; private set; }

        /// <summary>
        /// Ships waiting in line
        /// </summary>
        public List<BShip> QueuedShips { get; private set; }

        private void FindNextShipToRetreat()
        {
            timeSinceLastSearch = 0.0f;
            // Ships that went out of action while waiting are dropped from the list, not just
            // skipped.
            QueuedShips.RemoveAll(x => x.OutOfAction);
            BShip nextShip = null;
            float closestDist = float.MaxValue;
            foreach (BShip ship in QueuedShips)
            {
                float dist2 = (ship.Pos3 - Pos).LengthSquared();
                // Ships beyond range stay queued for a later search, and >= lets the earlier ship
                // keep an equal distance. Example: ships at 3000 and 6000 units give 9e6 and 36e6,
                // so only the first is eligible.
                if (dist2 > MaxRetreatDistance2 || dist2>=closestDist) continue;
                nextShip = ship;
                closestDist = dist2;
            }
            if (nextShip != null)
            {
                CurrentShip = nextShip;
                nextShip.BeginRetreat(this);
                QueuedShips.Remove(nextShip);
            }
        }
    }



    class RetreatPortalSet
    {
        public RetreatPortalSet(Vector3[] positions)
        {
            Portals = new List<RetreatPortal>(positions.Length);
            foreach (Vector3 pos in positions)
            {
                RetreatPortal rp = new RetreatPortal(pos);
                Portals.Add(rp);
            }
        }
        public List<RetreatPortal> Portals { get; private set; }
    }
}

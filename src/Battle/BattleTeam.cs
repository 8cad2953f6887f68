/*
 * Sets up one side of a battle, holds its ships, defences and ground units, and drives that side's
 * AI controller and retreat portals. The constructor fixes the side's role: index 0 is the
 * attacker. It also sets the deployment X limit and the fighter fly time from the player's
 * capabilities. InitialDeployment groups the defences into DefenceCluster objects in the battle's
 * shared Clusters list, places and deploys them, then hands over to the TeamController. During the
 * fight, Update ticks any opened retreat portals and then the controller. The Add and Remove
 * methods keep the lists and the orbital/ground defence counters in step.
 */
using System;
using System.Collections.Generic;
using SlimDX;
using Armada2526.Campaign;
using Armada2526.CoreGame;
using Armada2526.Battle.AI;
using Armada2526.Battle.Graphix;
using Armada2526.CoreTypes;

namespace Armada2526.Battle
{
    class BattleTeam
    {
        #region Data

        /// <summary>
        /// Owning player; the constructor reads its AI flag and capabilities.
        /// </summary>
        private Player _player;
        private List<BShip> _ships = new List<BShip>();
        private List<BDefence> _defences = new List<BDefence>();
        /// <summary>
        /// Ground units already on the planet. Targets yields these, but not units still carried in
        /// ships.
        /// </summary>
        private List<BGroundUnit> _landedgroundUnits = new List<BGroundUnit>();
        private List<BGroundUnit> _groundUnitsInShips = new List<BGroundUnit>();
        /// <summary>
        /// True only for team index 0; it decides which side of DeploymentXLimit counts as inside
        /// the deployment area.
        /// </summary>
        private bool _attacker;
        /// <summary>
        /// Facing angle in radians about the Z axis; HomeDir is derived from it once, in the
        /// constructor.
        /// </summary>
        private double _dir;
        /// <summary>
        /// Built against Battle.Current, so a battle must be current before any team is
        /// constructed.
        /// </summary>
        private TeamController _aiController;

        /// <summary>
        /// Set once in the constructor from the ExtendedFighterRange capability.
        /// </summary>
        public readonly float FighterFlyTime;
        #endregion

        #region Constructor
        public BattleTeam(Player p, int index, double dir)
        {
            _player = p;
            Index = index;
            _attacker = (index == 0);
            _dir = dir;
            // Rotates the unit X axis by dir about Z: dir 0 gives (1,0,0) and dir π gives
            // (-1,0,0).
            HomeDir = Vector3.TransformCoordinate(new Vector3(1, 0, 0), Matrix.RotationZ((float)dir));

            
            _aiController = new TeamController(Battle.Current, this);
            AI = p.AI;

            // At a colony the limits are offsets from the planet origin: the attacker gets
            // Origin.X - 25000 and the defender Origin.X - 17000. Away from a colony they are
            // fixed at -9000 and 9000.
            if (Battle.Current.FightAtColony)
            {
                if (_attacker)
                {
                    DeploymentXLimit = PlanetRenderer.Origin.X - 16000f - 9000f;
                }
                else
                {
                    DeploymentXLimit = PlanetRenderer.Origin.X - 16000f - 1000f;
                }
            }
            else
            {
                if (_attacker)
                {
                    DeploymentXLimit = -9000;
                }
                else
                {
                    DeploymentXLimit = 9000;
                }
            }

            //allow it to venture as far as possible at the sensor limit
            if (Player.Capabilities.HasCapability(CapabilityType.ExtendedFighterRange))
            {
                FighterFlyTime = 160f;  //5000 / 50 mph = 100, plus maximum sensors range of 60 seconds
            }
            else
            {
                FighterFlyTime = 110f; //50 mph with regular sensors
            }
        }
        #endregion

        #region Properties and References
        public Player Player
        {
            get { return _player; }
        }

        public int Index { get; private set; }

        public bool Attacker
        {
            get { return _attacker; }
        }

        /// <summary>
        /// Setting Dir changes only _dir; HomeDir keeps the value computed in the constructor.
        /// </summary>
        public double Dir
        {
            get { return _dir; }
            set 
            { 
                _dir = value;
            }
        }

        public Vector3 HomeDir { get; private set; }

        public List<BShip> Ships
        {
            get { return _ships; }
        }

        public List<BDefence> Defences
        {
            get { return _defences; }
        }

        /// <summary>
        /// Kept in step by AddDefence and RemoveDefence; any location other than Orbital counts
        /// toward NumGroundDefences.
        /// </summary>
        public int NumOrbitalDefences { get; set; }

        public int NumGroundDefences { get; set; }

        public List<BGroundUnit> LandedGroundUnits
        {
            get { return _landedgroundUnits; }
        }

        public List<BGroundUnit> GroundUnitsInShips
        {
            get { return _groundUnitsInShips; }
        }

        public TeamController AIController
        {
            get { return _aiController; }
        }

        public bool AI { get; set; }

        /// <summary>
        /// Attackers must stay below this X and defenders above it; see InDeploymentBounds.
        /// </summary>
        public float DeploymentXLimit { get; private set; }

        /// <summary>
        /// Null until OpenRetreatPortals runs, and Update skips portals while it is null.
        /// </summary>
        public RetreatPortalSet RetreatPortals { get; private set; }

        #endregion

        #region Methods

        public void AddShip(BShip s)
        {
            Ships.Add(s);
        }

        /// <summary>
        /// Counts the defence by its type's location, so Central and Regular defences both raise
        /// NumGroundDefences.
        /// </summary>
        public void AddDefence(BDefence d)
        {
            Defences.Add(d);
            if (d.DefenceType.Location == DefenceType.DeploymentLocation.Orbital)
            {
                NumOrbitalDefences++;
            }
            else
            {
                NumGroundDefences++;
            }
        }

        /// <summary>
        /// Files the unit by its Landed flag at the time of the call.
        /// </summary>
        public void AddGroundUnit(BGroundUnit g)
        {
            if (g.Landed)
                LandedGroundUnits.Add(g);
            else
                GroundUnitsInShips.Add(g);
        }

        /// <summary>
        /// Defences are clustered and deployed first, then ground units, and only then does the AI
        /// controller deploy.
        /// </summary>
        public void InitialDeployment()
        {
            DeployDefences();
            DeployGroundUnits();
            AIController.Deploy();
        }

        /// <summary>
        /// Portals are updated before the AI controller, so the controller sees this tick's portal
        /// state.
        /// </summary>
        public void Update(float time)
        {
            if (RetreatPortals != null)
            {
                foreach (RetreatPortal rp in RetreatPortals.Portals)
                {
                    rp.Update(time);
                }
            }

            AIController.Update(time);
        }

        public void UpdateAutoResolve(float time)
        {
            AIController.UpdateAutoResolve(time);
        }

        public void RemoveShip(BShip s)
        {
            Ships.Remove(s);
        }

        /// <summary>
        /// Decrements a counter whether or not d was in the list, so the counts match only for
        /// defences that were added with AddDefence.
        /// </summary>
        public void RemoveDefence(BDefence d)
        {
            Defences.Remove(d);

            if (d.DefenceType.Location == DefenceType.DeploymentLocation.Orbital)
            {
                NumOrbitalDefences--;
            }
            else
            {
                NumGroundDefences--;
            }
        }

        /// <summary>
        /// Picks the list from the unit's current Landed flag, so the flag must match the list the
        /// unit is in.
        /// </summary>
        public void RemoveGroundUnit(BGroundUnit gu)
        {
            if (gu.Landed)
                LandedGroundUnits.Remove(gu);
            else
                GroundUnitsInShips.Remove(gu);
        }

        /// <summary>
        /// Moves the unit from the ship list to the landed list and then tells the AI controller
        /// about it.
        /// </summary>
        public void LandGroundUnit(BGroundUnit gu)
        {
            GroundUnitsInShips.Remove(gu);
            LandedGroundUnits.Add(gu);

            AIController.LandUnit(gu);
        }

        /// <summary>
        /// Worked example away from a colony: the attacker's limit is -9000, so X = -10000 is
        /// inside and X = -8000 is not. For the defender the limit is 9000 and the test is X &gt;
        /// 9000.
        /// </summary>
        public bool InDeploymentBounds(Vector3 pos)
        {
            if (Attacker)
            {
                return pos.X < DeploymentXLimit;
            }

            return pos.X > DeploymentXLimit;
        }

        /// <summary>
        /// Places three portals on a circle of radius 49000 at height 1000, at -60°, 0° and +60°.
        /// Team 1's portals sit on the +X side, e.g. (24500, -42435, 1000), (49000, 0, 1000) and
        /// (24500, 42435, 1000); any other index mirrors them to -X. Calling it again replaces the
        /// set.
        /// </summary>
        public void OpenRetreatPortals()
        {
            Vector3[] points = new Vector3[3];
            double angle;

            //create 3 portals, based on player location
            if (Index == 1)
            {
                angle = -Math.PI / 3;
                points[0] = new Vector3((float)(49000d * Math.Cos(angle)), (float)(49000d * Math.Sin(angle)), 1000);
                points[1] = new Vector3(49000f, 0, 1000);
                angle = Math.PI / 3;
                points[2] = new Vector3((float)(49000d * Math.Cos(angle)), (float)(49000d * Math.Sin(angle)), 1000);
            }
            else
            {
                angle = -Math.PI / 3;
                points[0] = new Vector3((float)(-49000d * Math.Cos(angle)), (float)(49000d * Math.Sin(angle)), 1000);
                points[1] = new Vector3(-49000f, 0, 1000);
                angle = Math.PI / 3;
                points[2] = new Vector3((float)(-49000d * Math.Cos(angle)), (float)(49000d * Math.Sin(angle)), 1000);
            }

            RetreatPortals = new RetreatPortalSet(points);
        }

        /// <summary>
        /// Lazily yields ships, then defences, then landed ground units. Changing any of these
        /// lists while a caller is still enumerating makes List throw InvalidOperationException.
        /// </summary>
        internal IEnumerable<MilitaryObject> Targets()
        {
            foreach (BShip s in Ships)
            {
                yield return s;
            }
            foreach (BDefence d in Defences)
            {
                yield return d;
            }
            foreach (BGroundUnit g in LandedGroundUnits)
            {
                yield return g;
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Sorts the team's defences into area-shield clusters, sun beams, and central, orbital and
        /// regular groups. It tops up the central group from the regular defences and creates
        /// enough regular clusters. It then spreads sun beams and regular defences over those
        /// clusters and gives each regular cluster a jittered slot on a ring. Finally it deploys
        /// every cluster in the battle's list.
        /// </summary>
        private void DeployDefences()
        {
            // nothing to do
            if (Defences.Count == 0) return;

            Battle b = Battle.Current;

            List<BDefence> orbNormalDefs = new List<BDefence>();
            List<BDefence> central = new List<BDefence>();
            List<BDefence> normalDefs = new List<BDefence>();
            List<BDefence> sunbeamDefs = new List<BDefence>();
            DefenceCluster areaShield = null;
            // Each area-shield defence gets its own cluster, which becomes that cluster's
            // CentralItem. The one with the highest Defence value is marked Central and the others
            // stay Regular; on a tie the earlier one keeps Central because the comparison is
            // strict.
            foreach (BDefence def in Defences)
            {
                if (def.DefenceType.Has(CapabilityType.AreaShield))
                {
                    DefenceCluster cluster = new DefenceCluster();
                    b.Clusters.Add(cluster);
                    cluster.DeploymentLocation = DefenceType.DeploymentLocation.Regular;
                    cluster.Add(def);

                    cluster.CentralItem = def;
                    if (areaShield == null)
                    {
                        areaShield = cluster;
                        cluster.DeploymentLocation = DefenceType.DeploymentLocation.Central;
                    }
                    else if (def.DefenceType.Defence > areaShield.CentralItem.DefenceType.Defence)
                    {
                        areaShield.DeploymentLocation = DefenceType.DeploymentLocation.Regular;
                        areaShield = cluster;
                        cluster.DeploymentLocation = DefenceType.DeploymentLocation.Central;
                    }
                }
                else if (def.DefenceType.ID == "Sun Beam")
                {
                    // Sun beams are kept apart so that each one can anchor its own cluster below.
                    sunbeamDefs.Add(def);
                }
                else
                    switch (def.DefenceType.Location)
                    {
                        case DefenceType.DeploymentLocation.Central:
                            central.Add(def);
                            break;

                        case DefenceType.DeploymentLocation.Orbital:
                            orbNormalDefs.Add(def);
                            break;

                        case DefenceType.DeploymentLocation.Regular:
                            normalDefs.Add(def);
                            break;
                    }
            }

            // Central holds at least 10 defences, or a sixth of the regular ones if that is more.
            // With 30 regular and 2 central, central_max is 10 and 8 are moved, leaving 22
            // regular. If central already exceeds the cap, moveCount is negative and nothing
            // moves.
            int central_max = Math.Max((normalDefs.Count / 6), 10);
            int moveCount = Math.Min(central_max - central.Count, normalDefs.Count);
            for (int i = 0; i < moveCount; i++)
            {
                central.Add(normalDefs[0]);
                normalDefs.RemoveAt(0);
            }

            // Without an area shield, a plain Central cluster is made to hold the central
            // defences; this method assigns it no CentralItem.
            if (central.Count > 0 && areaShield == null)
            {
                DefenceCluster cluster = new DefenceCluster();
                cluster.DeploymentLocation = DefenceType.DeploymentLocation.Central;
                Battle.Current.Clusters.Add(cluster);
                areaShield = cluster;
            }
            if (areaShield != null)
            {
                // The central cluster sits at latitude π/2 and longitude 0, apart from the ring of
                // regular slots.
                areaShield.SetPosition(Math.PI / 2, 0);
                foreach (BDefence def in central)
                {
                    areaShield.Add(def);
                }

                // Only a central cluster whose CentralItem is set takes a sun beam here, so a
                // plain central cluster gets none.
                if(areaShield.CentralItem != null && sunbeamDefs.Count > 0)
                {
                    areaShield.Add(sunbeamDefs[0]);
                    sunbeamDefs.Remove(sunbeamDefs[0]);
                    areaShield.HasSunbeam = true;
                }
            }


            // Num of clusters needed = min(8, one per 10 normal defences), plus central
            int numClusters = (normalDefs.Count + 9) / 10;

            // With 22 regular defences, (22 + 9) / 10 gives 3 clusters. A central cluster adds
            // one, and the total is raised to at least the number of sun beams, counting one for
            // the central cluster. With 3 sun beams and a central cluster, sunbeamCount is 4 and
            // the total stays 4.
            if (numClusters > 8)
            {
                numClusters = 8;
            }

            int sunbeamCount = sunbeamDefs.Count;
            if (areaShield != null)
            {
                sunbeamCount++;
                numClusters++;
            }

            if (numClusters < sunbeamCount)
            {
                numClusters = sunbeamCount;
            }

            // Subtracts every cluster already in the battle's list, including the area-shield
            // clusters made above, so only the shortfall is created.
            int numClustersToAdd = numClusters - b.Clusters.Count;

            if (numClustersToAdd > 0)
            {
                for (int i = 0; i < numClustersToAdd; i++)
                {
                    DefenceCluster dclust = new DefenceCluster();
                    dclust.DeploymentLocation = DefenceType.DeploymentLocation.Regular;
                    Battle.Current.Clusters.Add(dclust);
                }
            }

            // Number of non-central clusters; each one needs a ring position.
            int handledClusters = b.Clusters.Count;
            if (areaShield != null)
            {
                handledClusters--;  // 1 of them is central
            }



            int sunbeamAdded = 0;

            // distribute the defences
            int clustCount = 0;
            // Each Regular cluster takes one sun beam while any are left, and that sun beam
            // becomes its CentralItem if it has none.
            foreach (DefenceCluster dclust in b.Clusters)
            {
                if (dclust.DeploymentLocation == DefenceType.DeploymentLocation.Regular)
                {
                    if (sunbeamDefs.Count > 0)
                    {
                        if (dclust.CentralItem == null)
                        {
                            dclust.CentralItem = sunbeamDefs[0];
                        }

                        dclust.Add(sunbeamDefs[0]);
                        sunbeamDefs.Remove(sunbeamDefs[0]);
                        dclust.HasSunbeam = true;
                        sunbeamAdded++;
                    }

                    if (handledClusters > 0)
                    {
                        // Dividing what is left by the clusters still to fill spreads any
                        // remainder toward the end. With 22 defences over 3 clusters: 22/3 = 7,
                        // then 15/2 = 7, then 8/1 = 8.
                        int clsize = normalDefs.Count / (handledClusters - clustCount);
                        for (int i = 0; i < clsize; i++)
                        {
                            dclust.Add(normalDefs[0]);
                            normalDefs.Remove(normalDefs[0]);
                        }
                        clustCount++;
                    }
                }
            }

            Cydato.Pair<double, double>[] pos = new Cydato.Pair<double, double>[handledClusters];

            for (int i = 0; i < handledClusters; i++)
            {
                DefenceCluster dc = new DefenceCluster();
                // Latitude is π/3 ± π/20. Longitude is spaced 2π/handledClusters apart with ± π/24
                // jitter and then mirrored as 2π - longitude. With 4 slots the base longitudes 0,
                // π/2, π, 3π/2 become 2π, 3π/2, π, π/2.
                double newLat = (Math.PI / 3) + (Battle.Current.Rand.NextDouble() * Math.PI / 10) - (Math.PI / 20);
                double newLong = (i * ((2 * Math.PI) / handledClusters)) + (Battle.Current.Rand.NextDouble() * Math.PI / 12) - (Math.PI / 24);

                // convert it to absolute coord and back, as if it orbits the other way.
                newLong = (2 * Math.PI) - newLong;
                pos[i] = new Cydato.Pair<double, double>(newLat, newLong);
            }

            bool[] taken = new bool[handledClusters];
            // Sun-beam clusters take consecutive slots centred on the middle of the ring. With 4
            // slots and 2 sun beams, counter starts at 1 and they take slots 1 and 2.
            int counter = handledClusters / 2 - sunbeamAdded / 2;
            foreach (DefenceCluster dclust in b.Clusters)
            {
                if (dclust.DeploymentLocation == DefenceType.DeploymentLocation.Regular && dclust.HasSunbeam)
                {
                    dclust.SetPosition(pos[counter].first, pos[counter].second);
                    taken[counter++] = true;
                }
            }

            int index = 0;
            // The remaining Regular clusters fill the first free slots in list order, skipping
            // slots already taken by sun-beam clusters.
            foreach (DefenceCluster dclust in b.Clusters)
            {
                if (dclust.DeploymentLocation == DefenceType.DeploymentLocation.Regular)
                {
                    if (dclust.HasSunbeam)
                        continue;

                    while (taken[index])
                    {
                        index++;
                    }

                    dclust.SetPosition(pos[index].first, pos[index].second);
                    taken[index++] = true;
                }
            }

            // Orbital defences form one cluster, which gets no ring slot.
            if (orbNormalDefs.Count > 0)
            {
                DefenceCluster orb = new DefenceCluster(DefenceType.DeploymentLocation.Orbital, orbNormalDefs);
                Battle.Current.Clusters.Add(orb);
            }

            // Deploys every cluster in the battle's list, including the central and orbital ones.
            foreach (DefenceCluster dclust in b.Clusters)
            {
                dclust.Deploy();
            }
        }

        private void DeployGroundUnits()
        {
            int gUnitNum = 0;
            foreach (BGroundUnit gu in LandedGroundUnits)
            {
                gUnitNum++;
            }
            if (gUnitNum == 0)
                return;

            int clustCount = 0;
            foreach (DefenceCluster clust in Battle.Current.Clusters)
            {
                if (clust.DeploymentLocation != DefenceType.DeploymentLocation.Orbital)
                    clustCount++;
            }
        }

        private void DeployGroundUnitsInCircle(List<BGroundUnit> guList, double lat, double lng, double radius)
        {
            Vector3 center = new Vector3();
            center = Battle.Current.PlanetRenderer.PolarToCartesian(lat, lng);
            Matrix posToCart = Matrix.RotationX( -(float)(Math.PI / 2 - lat))
                * Matrix.RotationZ((float)(Math.PI / 2 + lng));

            int numCircles = 1;
            if(radius > 1000)
            {
                numCircles = ((int)radius + 999) / 1000;
            }

            int doneUnits = 0;
            for (int num = 0; num < numCircles; num++)
            {
                double cradius = numCircles > 1 ? 1000 + num * 250 : radius;
                int chunk = (guList.Count - doneUnits) / (numCircles - num);

                for (int i = 0; i < chunk; i++)
                {
                    double angle = 2 * Math.PI * i / chunk;
                    double circleX = cradius * Math.Cos(angle);
                    double circleY = cradius * Math.Sin(angle);
                    double circleZ = 0;

                    Vector3 unitPos = new Vector3((float)circleX, (float)circleY, (float)circleZ);
                    unitPos = Vector3.TransformCoordinate(unitPos, posToCart);
                    unitPos = unitPos + center;
                    Vector3 diff = unitPos - PlanetRenderer.Origin;
                    diff.Normalize();
                    diff *= PlanetRenderer.Radius;
                    unitPos = diff + PlanetRenderer.Origin;

                    guList[doneUnits++].PositionOnPlanet(unitPos);
                }
            }
        }
        #endregion
    }
}

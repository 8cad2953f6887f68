/*
 * Groups the AI's attack targets under staging points, each tied to a position and possibly to a
 * colony or a base ship. Candidates are level-1 teleports when the player has any; otherwise they
 * are colonies, base-ship destinations, stars and both mouths of each wormhole. A target goes to
 * the candidate with the highest CalcPriority. A new colony or base ship can take targets it
 * reaches faster from existing points. When a point is removed, its targets are sent through
 * AddTarget again. DoTurn refreshes the base-ship list and drops points whose ship is tagged for
 * destruction or has changed destination.
 */
using System;
using System.Collections.Generic;
using Armada2526.CoreGame;
using Armada2526.Campaign;
using Cydato;
using static Armada2526.Campaign.MovePath;
using Armada2526.CoreTypes;
using Armada2526.DebugAndTest;
using System.Runtime.Serialization;

namespace Armada2526.CampaignAI {
    [Serializable]
    class ConcentrationPointManager {
        public ConcentrationPointManager(AIPlayer aip) {
            aiPlayer = aip;
            player = aip.Player;
            ConcPoints = new List<ConcentrationPoint>();
            moveRestrictions = MovementRestriction.NoUnstableWormholes;
            // Movement for turn estimates excludes unstable wormholes and uses the player's
            // dust-navigation level.
            moveCaps = new MoveCaps(4, player.Capabilities.CapabilityLevel(CapabilityType.DustNavigation));
        }

        public List<ConcentrationPoint> ConcPoints { get; private set; }

        public void DoTurn() {
            UpdateBaseShips();
        }

        /// <summary>
        /// Ship points are listed under the ship type ID joined to the position; other points are
        /// listed under the location name.
        /// </summary>
        public void Monitor() {
            string path = "Conc Point Manager";
            string val = "Points " + ConcPoints.Count;
            Armada2526.DebugAndTest.Monitor.AddAIInfo(path, val);
            foreach (ConcentrationPoint cp in ConcPoints) {
                string cppath;
                if (cp.Ship == null) {
                    cppath = path + @"\" + cp.Pos.LocationName;
                } else {
                    cppath = path + @"\" + cp.Ship.Type.ID + cp.Pos;
                }
                string cpval = "Targets " + cp.Targets.Count + "\r\n";
                foreach (AttackManager.AttackTarget targ in cp.Targets) {
                    cpval += "Target " + targ.Pos.LocationName + "   Pri " + targ.Priority + "\r\n";
                }
                Armada2526.DebugAndTest.Monitor.AddAIInfo(cppath, cpval);
            }
        }

        /// <summary>
        /// Every candidate is scored against this one target. If no best candidate is found, the
        /// target is left unassigned.
        /// </summary>
        public void AddTarget(AttackManager.AttackTarget target) {
            Pair<SPos, object> best = AIUtils.FindBestMax<Pair<SPos, object>>(ConcPointCandidates(), delegate(Pair<SPos, object> x) {
                return CalcPriority(x, target);
            });
            if (best == null) {
                return;
            }
            ConcentrationPoint cp = FindOrCreateCP(best);
            cp.Targets.Add(target);
        }

        /// <summary>
        /// Takes the target out of the first point that lists it and stops searching.
        /// </summary>
        public void TargetRemoved(AttackManager.AttackTarget target) {
            foreach (ConcentrationPoint cp in ConcPoints) {
                if (cp.Targets.Contains(target)) {
                    cp.Targets.Remove(target);
                    if (cp.Targets != null) {
                        break;  // only ever in one target list
                    }
                    ConcPoints.Remove(cp);
                    break;
                }
            }
        }

        /// <summary>
        /// The colony's point is dropped and its targets are redistributed over the remaining
        /// candidates.
        /// </summary>
        public void ColonyRemoved(Colony c) {
            ConcentrationPoint cp = ConcPoints.Find(delegate(ConcentrationPoint x) {
                return x.Colony == c;
            });
            if (cp != null) {
                RemoveCP(cp);
            }
        }

        public void ColonyAdded(Colony c) {
            Pair<SPos, object> p = new Pair<SPos, object>(c.Pos, c);
            NewCPCandidate(p);
        }

        public float CalcPriority(Colony c, AttackManager.AttackTarget target) {
            return CalcPriority(c.Pos, target);
        }

        public float CalcPriority(ConcentrationPoint pt, AttackManager.AttackTarget target) {
            return CalcPriority(pt.Pos, target);
        }
        
        public float CalcPriority(Pair<SPos, object> data, AttackManager.AttackTarget target) {
            return CalcPriority(data.first, target);
        }

        /// <summary>
        /// Same position scores 100; otherwise the score is 100 divided by travel turns, with the
        /// search limited to maxTurnsToConsider+1. For example, 4 turns gives 25 and 1 turn gives
        /// 100, a tie with being on the spot. When no route is found (-1), Single.MinValue ranks
        /// the candidate below any reachable one.
        /// </summary>
        public float CalcPriority(SPos p, AttackManager.AttackTarget target) {
            if (p == target.Pos) {
                return 100;
            }
            int turns = PathManager.GetTurns(p, target.Pos, player, moveCaps, moveRestrictions, maxTurnsToConsider+1);
            if (turns == -1) {
                return Single.MinValue;
            }
            return 100f / turns;
        }

        /// <summary>
        /// For each existing point, a target moves to the new candidate only if its priority is
        /// strictly higher there. For example, a target 6 turns away (16.7) moves to a candidate 3
        /// turns away (33.3). Targets sitting exactly at the candidate's position stay where they
        /// are. All moved targets share one new point.
        /// </summary>
        private void NewCPCandidate(Pair<SPos, object> newC) {
            ConcentrationPoint newCP = null;
            foreach (ConcentrationPoint cp in ConcPoints) {
                List<AttackManager.AttackTarget> removed = null;
                foreach (AttackManager.AttackTarget target in cp.Targets) {
                    if (target.Pos == newC.first) {
                        continue;
                    }
                    if (CalcPriority(newC, target) > CalcPriority(cp, target)) {
                        if (newCP == null) {
                            newCP = new ConcentrationPoint(newC);
                        }
                        newCP.Targets.Add(target);
                        if (removed == null) {
                            removed = new List<AttackManager.AttackTarget>();
                        }
                        removed.Add(target);
                    }
                }
                // Removal happens after the inner loop because changing cp.Targets while
                // enumerating it would throw.
                if (removed != null) {
                    foreach (AttackManager.AttackTarget target in removed) {
                        cp.Targets.Remove(target);
                    }
                }
            }
            // Also drops any point that was already empty. The new point is added only if it
            // gained at least one target.
            ConcPoints.RemoveAll(delegate(ConcentrationPoint x) { return x.Targets.Count == 0; });
            if (newCP != null) {
                ConcPoints.Add(newCP);
            }
        }

        /// <summary>
        /// Lazy iterator: when any level-1 teleport is found, only teleports are yielded, each
        /// paired with the colony at its position or whatever GetColonyAt returns. Base ships are
        /// offered at their destination, not at their current position.
        /// </summary>
        private IEnumerable<Pair<SPos, object>> ConcPointCandidates() {
            bool hasTeleportAccess = false;
            foreach (Teleport tp in player.Teleports) {
                if (tp.Level == 1) {
                    hasTeleportAccess = true;
                    yield return new Pair<SPos, object>(tp.Pos, Colony.GetColonyAt(tp.Pos));
                }
            }
            if (hasTeleportAccess) {
                yield break;
            }
            foreach (Colony c in Armada2526.CoreGame.Colony.ColoniesOf(player)) {
                yield return new Pair<SPos, object>(c.Pos, c);
            }
            foreach (Ship s in baseShips) {
                yield return new Pair<SPos, object>(s.Destination, s);
            }
            foreach (Star s in uninhabitedStarList) {
                yield return new Pair<SPos, object>(s.Pos, s);
            }
            foreach (Wormhole wm in wormholeList) {
                yield return new Pair<SPos, object>(wm.Mouth1, wm);
                yield return new Pair<SPos, object>(wm.Mouth2, wm);
            }
        }

        /// <summary>
        /// Colony and ship candidates are matched by object identity, and all others by position.
        /// Two ships heading to the same place therefore get separate points.
        /// </summary>
        private ConcentrationPoint FindOrCreateCP(Pair<SPos, object> data) {
            ConcentrationPoint cp;
            if (data.second is Colony) {
                cp = ConcPoints.Find(delegate(ConcentrationPoint x) { return x.Colony == data.second; });
            } else if (data.second is Ship) {
                cp = ConcPoints.Find(delegate(ConcentrationPoint x) { return x.Ship == data.second; });
            } else {
                cp = ConcPoints.Find(delegate(ConcentrationPoint x) { return x.Pos == data.first; });
            }
            if (cp == null) {
                cp = new ConcentrationPoint(data);
                ConcPoints.Add(cp);
            }
            return cp;
        }

        /// <summary>
        /// The point leaves ConcPoints before its targets are re-added, so FindOrCreateCP cannot
        /// hand them back to it.
        /// </summary>
        private void RemoveCP(ConcentrationPoint pt) {
            List<AttackManager.AttackTarget> targ = pt.Targets;
            ConcPoints.Remove(pt);
            foreach (AttackManager.AttackTarget target in targ) {
                AddTarget(target);
            }
        }
        
        /// <summary>
        /// The list is rebuilt from the player's fleets every turn.
        /// </summary>
        private void UpdateBaseShips() {
            baseShips.Clear();
            foreach(Fleet fleet in Fleet.FleetsOf(player)) {
                foreach(Ship ship in fleet) {
                    if (ship.Type.Has(CapabilityType.BaseShip)) {
                        baseShips.Add(ship);
                    }
                }
            }
            // Stale points are collected first, because RemoveCP changes ConcPoints.
            List<ConcentrationPoint> stale = new List<ConcentrationPoint>();
            foreach (ConcentrationPoint cp in ConcPoints) {
                if (cp.Ship != null) {
                    if (cp.Ship.TaggedToDestroy) {
                        stale.Add(cp);
                    }
                    else if (cp.Pos != cp.Ship.Destination) {
                        stale.Add(cp);
                    }
                }
            }
            foreach (ConcentrationPoint cp in stale) {
                RemoveCP(cp);
            }

            // A base ship without a point is offered at its current position; later turns mark
            // that point stale if the position differs from the ship's destination.
            foreach (Ship s in baseShips) {
                if (!ConcPoints.Exists(delegate(ConcentrationPoint x) { return x.Ship == s; })) {
                    NewCPCandidate(new Pair<SPos, object>(s.Pos, s));
                }
            }
        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context) {
            // If the star list comes back null after loading, all three lists are recreated empty.
            if (uninhabitedStarList == null) {
                uninhabitedStarList = new List<Star>();
                wormholeList = new List<Wormhole>();
                baseShips = new List<Ship>();
            }
        }

        /// <summary>
        /// Turn horizon for CalcPriority; the path search is asked for one turn more than this.
        /// </summary>
        const int maxTurnsToConsider = 12;

        private AIPlayer aiPlayer;
        private Player player;
        private List<Star> uninhabitedStarList = new List<Star>();
        private MoveCaps moveCaps;
        private MovementRestriction moveRestrictions;
        private List<Wormhole> wormholeList = new List<Wormhole>();
        private List<Ship> baseShips = new List<Ship>();
    }

    [Serializable]
    class ConcentrationPoint {
        public ConcentrationPoint(Colony c) : this(new Pair<SPos, object>(c.Pos, c)) {
        }

        public ConcentrationPoint(Pair<SPos, object> data) {
            Pos = data.first;
            if (data.second is Colony) {
                Colony = data.second as Colony;
            }
            if (data.second is Ship) {
                Ship = data.second as Ship;
            }
            Targets = new List<AttackManager.AttackTarget>();
        }

        public SPos Pos { get; private set; }
        public Colony Colony { get; private set; }
        public Ship Ship { get; private set; }
        public List<AttackManager.AttackTarget> Targets {get; private set;}
    }
}

/*
 * Plans routes for ships across a grid star map and replays them step by step. A route is a list
 * of Move steps from a start square plus up to two teleport landing squares; the instance GetPath
 * and GetTime walk those steps and price each one with TimeNeeded from the dust level and the
 * ship's MoveCaps. The static GetPath tries a greedy straight walk first and falls back to a grid
 * A* search. Separate searches route through explored wormholes or a player's teleports, calling
 * PathManager for the plain legs between jumps. All static methods share one StarMap, a
 * closed-node array and a Stats block, so InitForNewMap must run before any path is built.
 */
using System;
using System.Collections.Generic;
using Armada2526.CoreTypes;
using Armada2526.CoreGame;
using Armada2526.DebugAndTest;
using Cydato;

namespace Armada2526.Campaign
{
    /// <summary>
    /// Holds one planned route: its endpoints, the owning player, the capabilities and restrictions
    /// it was planned with, and the ordered steps. Each step is replayed from Start through
    /// StepFromPosition or the two teleport squares.
    /// </summary>
    [Serializable]
    class MovePath
    {
        //represents individual steps on a move path
        public enum Move : byte { None, 
                                  NorthWest, North, NorthEast, East, 
                                  SouthEast, South, SouthWest, West, 
                                  UseWormhole, UseTeleport, UseTeleport2 };

        /// <summary>
        /// Bit flags that are combined with | and tested with &amp;. Each value is a distinct power
        /// of two, so several can be passed together, as the searches do with NoTeleports |
        /// NoWormholes.
        /// </summary>
        public enum MovementRestriction { None = 0, NoWormholes = 1, NoUnstableWormholes = 2,
                                          NoTeleports = 4, IgnoreMoveMask = 8 }

        private SPos _start;
        private SPos _end;
        private Player _player;
        private MoveCaps _moveCaps;
        private MovementRestriction _restrictions;
        /// <summary>
        /// The route's moves in order; other code appends to this list directly through Steps.
        /// </summary>
        private List<Move> _steps;
        private bool _isSimple;
        /// <summary>
        /// Shared by every static method for dust, wormhole and map-size lookups; it stays null
        /// until InitForNewMap is called.
        /// </summary>
        private static StarMap sMap;

        internal MovePath(SPos start, SPos end, Player p, MoveCaps caps, MovementRestriction mre)
        {
            _start = start;
            _end = end;
            _player = p;
            _moveCaps = caps;
            _restrictions = mre;
            // The capacity is only a starting size taken from the Manhattan distance: start (2,3)
            // to end (7,1) reserves 5 + 2 = 7 entries, and the list still grows if a route needs
            // more.
            int dx = Math.Abs(start.X - end.X);
            int dy = Math.Abs(start.Y - end.Y);
            int numSteps = dx + dy; //max # squares in a path
            _steps = new List<Move>(numSteps);
        }

        public SPos Start
        {
            get { return _start; }
        }

        public SPos End
        {
            get { return _end; }
        }

        public Player Player
        {
            get { return _player; }
        }

        public MoveCaps MoveCaps
        {
            get { return _moveCaps; }
            // Settable, and GetPath and GetTime read it on every call rather than caching times,
            // so changing it re-prices the same steps.
            set { _moveCaps = value; }
        }

        public MovementRestriction Restrictions
        {
            get { return _restrictions; }
        }

        public List<Move> Steps
        {
            get { return _steps; }
        }

        public bool IsSimple
        {
            get { return _isSimple; }
        }


        //for paths containing teleports, these hold the square the ship should go to when moving through
        //the teleport.
        public SPos TeleportLocation { get; set; }
        /// <summary>
        /// Read only for a UseTeleport2 step, which a route gets when a first teleport hands off to
        /// a level 1 teleport that then sends the ship to the destination or next to it.
        /// </summary>
        public SPos TeleportLocation2 { get; set; }


        /// <summary>
        /// Gets the next square a ship would end up at if it started at pos and made move n in _steps.
        /// </summary>
        public SPos GetNextSquare(SPos pos, int n)
        {
            // n indexes _steps. Teleport steps are not resolved here and leave pos unchanged, so
            // GetPath and GetTime read TeleportLocation themselves before calling this.
            return StepFromPosition(pos, _steps[n]);
        }

        /// <summary>
        /// Returns the subset of this path that a ship moving at the given speed will move through in the amount
        /// of time specified. Note that if the time is greater than the number of hexes in the path permits the
        /// returned path will contain all hexes in the path.
        /// </summary>
        /// Step is the next step the ship should perform. The code adds each hex that's entered to the path it
        /// returns. As such, if a ship with spare speed moves into a dust cloud, it will stop and enough time
        /// to fill to the dust cloud step. If that step uses all the ship's movement then Step will point to 
        /// Step+1. Similarly for wormholes.
        /// Start is the square the ship starts at. It will be updated to the latest square in the path the ship
        /// (taking a normal move) will move through. Again note that if the ship doesn't rest or make another
        /// move to the route calculated by this method when it is invoked next it may well go past where it 
        /// should have been until a new route is calculated.
        /// Carried Time is any time the ship is carrying with it from the previous path pathing step.
        /// On a subsequent calls to this function the time for the previous path will be restored and will accumulate
        /// to allow it to be used. Not that when doing rough-shape orders the routines outside GetPath must calculate
        /// enough time to complete the maneuver as fast as the ship can. IE it should be given the minimum of remaining
        /// full move time and remaining time needed to finish the maneuver.
        public List<SPos> GetPath(float time, ref int step, ref SPos start, ref float carriedTime)
        {
            // The returned list always begins with the square the ship is on, even when no step
            // can be afforded, so it holds one more entry than the steps taken.
            List<SPos> ret = new List<SPos>();
            ret.Add(start);
            // Leftover time from an earlier call is added before spending. Time 0.5 plus carried
            // 0.1, with steps costing 0.25 each, buys two steps, leaves 0.1, and stops before the
            // third.
            time += carriedTime;
            while (time > 0.0f && step < _steps.Count)
            {
                SPos nextPos;
                if (_steps[step] == Move.UseTeleport)
                {
                    nextPos = TeleportLocation;
                }
                else if (_steps[step] == Move.UseTeleport2)
                {
                    nextPos = TeleportLocation2;
                }
                else
                {
                    nextPos = GetNextSquare(start, step);
                }
                // Cost is looked up for the square being entered, so a move into heavy dust is
                // charged by that square's dust level.
                float needed = MovePath.TimeNeeded(nextPos, _steps[step], this.MoveCaps);

                // A step is taken only when it can be paid in full; there is no partial progress
                // into a square.
                if (time >= needed)
                {
                    time -= needed;
                    start = nextPos;
                    step++;
                    ret.Add(nextPos);
                }
                else
                {
                    // carriedTime is written only here. If the loop ends because time ran out
                    // exactly or every step was used, it keeps the value that was passed in.
                    carriedTime = time;
                    break;
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns the time needed to move along the path.
        /// </summary>
        public float GetTime()
        {
            // Replays the route from Start with the same step resolution and per-step pricing as
            // the instance GetPath, so the total is what walking every step costs.
            SPos pos = Start;
            float t = 0.0f;
            for (int n = 0; n < Steps.Count; n++)
            {
                if (_steps[n] == Move.UseTeleport)
                {
                    pos = TeleportLocation;
                }
                else if (_steps[n] == Move.UseTeleport2)
                {
                    pos = TeleportLocation2;
                }
                else
                {
                    pos = GetNextSquare(pos, n);
                }
                t += MovePath.TimeNeeded(pos, _steps[n], this.MoveCaps);
            }
            return t;
        }

        public MovePath Clone()
        {
            // The copy gets a new step list filled from this one, so appending steps to either
            // route leaves the other unchanged.
            MovePath m = new MovePath(_start, _end, _player, _moveCaps, _restrictions);
            m._isSimple = _isSimple;
            m._steps.AddRange(_steps);
            m.TeleportLocation = this.TeleportLocation;
            m.TeleportLocation2 = this.TeleportLocation2;
            return m;
        }

        public static MovePath GetPath(SPos start, SPos end, Player p, MoveCaps caps, MovementRestriction mre, float maxTime)
        {
            // The greedy walk comes first. It returns null on dust it cannot ignore, on a square
            // outside the movement mask, or on a None move, and only then is A* run.
            MovePath path = GetSimplePath(start, end, p, caps, mre, maxTime);
            if (path == null)
            {
                var astarpath = CreathPathNormalAStar(start, end, p, caps, mre, maxTime);
                if (astarpath != null)
                {
                    path = new MovePath(start, end, p, caps, mre);
                    // GetMovePath appends the A* squares, converted to moves, onto the fresh route
                    // and returns it. If A* finds nothing, the result stays null.
                    path = astarpath.GetMovePath(path);
                }
            }
            else
            {
                // GetSimplePath returns a partial route once its running time passes maxTime, so
                // the full route time is checked again here and an over-long route is rejected.
                // With maxTime at float.MaxValue no check is made.
                if (maxTime != float.MaxValue && path.GetTime() > maxTime) return null;
                // The simple route was built with a null player and no restrictions, so the
                // caller's values are stored now.
                path._player = p;
                path._restrictions = mre;
            }
            return path;
        }

        /// <summary>
        /// Returns the square that results from applying the given move to the square pos.
        /// </summary>
        private static SPos StepFromPosition(SPos pos, Move mv)
        {
            // Y grows southward: North is Y-1, South is Y+1, and each diagonal changes both
            // coordinates by one.
            switch (mv)
            {
                case Move.East: return new SPos(pos.X + 1, pos.Y);
                case Move.West: return new SPos(pos.X - 1, pos.Y);
                case Move.North: return new SPos(pos.X, pos.Y - 1);
                case Move.South: return new SPos(pos.X, pos.Y + 1);
                case Move.SouthEast: return new SPos(pos.X + 1, pos.Y + 1);
                case Move.SouthWest: return new SPos(pos.X - 1, pos.Y + 1);
                case Move.NorthEast: return new SPos(pos.X + 1, pos.Y - 1);
                case Move.NorthWest: return new SPos(pos.X - 1, pos.Y - 1);
                case Move.None: return pos;
                case Move.UseWormhole:
                    // The ship must stand on a mouth. With no wormhole here the move leaves it in
                    // place; otherwise it exits at whichever mouth it did not enter.
                    Wormhole w = sMap.GetWormholeAt(pos.X, pos.Y);
                    if (w == null) return pos;
                    if (w.Mouth1 == pos) return w.Mouth2;
                    return w.Mouth1;
                // Teleport targets are stored on the route and cannot be derived from the move, so
                // these and any other value return pos unchanged.
                case Move.UseTeleport: //unspecified teleport targets
                default: return pos;
            }
        }

        /// <summary>
        /// Picks the single move that heads from start toward end.
        /// </summary>
        private static Move DirectionToMoveIn(SPos start, SPos end)
        {
            int dx = end.X - start.X;
            int dy = end.Y - start.Y;
            //check 2 cases of stupid targets - directly due east and directly due south
            if (Math.Abs(dx) > Math.Abs(dy * 2))
            {
                // Reached when the horizontal gap is more than twice the vertical one, e.g. dx 5,
                // dy 2 (5 > 4), so the move is straight East or West.
                if (dx <= 0) return Move.West;
                else return Move.East;
            }
            else if (Math.Abs(dy) > Math.Abs(dx * 2))
            {
                // Same test for the vertical axis: dx 1, dy 3 gives 3 > 2 and a straight North or
                // South move.
                if (dy <= 0) return Move.North;
                else return Move.South;
            }
            // Only the signs are kept from here on, so dx and dy are each -1, 0 or 1.
            if (dx != 0) dx = dx > 0 ? 1 : -1;
            if (dy != 0) dy = dy > 0 ? 1 : -1;
            // On rows with even Y a diagonal with positive dx is cut to one axis, and on odd rows
            // the same happens for negative dx. Both values are ±1 at that point, so the Abs
            // comparison is false and dx is zeroed: dx 3, dy 2 from an even row gives South rather
            // than SouthEast.
            if ((start.Y & 0x01) == 0)
            {
                //odd columns are offset, changing dx affects dy
                if (Math.Abs(dy) > 0 && dx > 0)
                {
                    if (Math.Abs(dx) > Math.Abs(dy)) dy = 0;
                    else dx = 0;
                }
            }
            else
            {
                if (Math.Abs(dy) > 0 && dx < 0)
                {
                    if (Math.Abs(dx) > Math.Abs(dy)) dy = 0;
                    else dx = 0;
                }
            }
            return DxDyToMove(dx, dy); //convert our bearing into a direction
        }

        /// <summary>
        /// Maps the signs of a delta to a move, with dy &gt; 0 meaning South. Only signs matter, so
        /// (1,-1) and (3,-2) both give NorthEast, and (0,0) gives None.
        /// </summary>
        private static Move DxDyToMove(int dx, int dy)
        {
            if (dx == 0)
            {
                if (dy > 0) return Move.South;
                if (dy < 0) return Move.North;
                return Move.None;
            }
            if (dx > 0)
            {
                if (dy > 0) return Move.SouthEast;
                if (dy < 0) return Move.NorthEast;
                return Move.East;
            }
            //offsetting by dy also causes change in x
            if (dy > 0) return Move.SouthWest;
            if (dy < 0) return Move.NorthWest;
            return Move.West;
        }

        /// <summary>
        /// Returns the cost of entering pos with the given move, in the same units as maxTime. A
        /// wormhole transit costs the caps' transit cost and each teleport a flat 1.0.
        /// </summary>
        internal static float TimeNeeded(SPos pos, Move step, MoveCaps caps)
        {
            if (step == MovePath.Move.UseWormhole)
            {
                return caps.GetWormholeTransitCost();
            } 
            if(step == Move.UseTeleport || step == Move.UseTeleport2) {
                return 1.0f;
            }
            StarMap.DustLevel dl = sMap.GetDustLevel(pos);
            int speed = caps.Speed;
            // Just under 1/speed, so speed clear moves fit inside 1.0: at speed 4 each clear
            // square costs 0.249975 and four of them cost 0.9999.
            float movePerTurn = 0.9999f / speed;
            switch (dl)
            {
                // In heavy dust, navigation level 0 roughly doubles the cost with a cap of 1.0
                // (speed 4 gives 0.499975), level 1 moves at full speed, and -1 or any other level
                // costs 1.0.
                case StarMap.DustLevel.Heavy:
                    switch (caps.DustNavigationLevel)
                    {
                        case -1: return 1.0f;
                        case 0: return Math.Min(1.0f, 1.9999f / speed);
                        case 1: return movePerTurn;
                        default: return 1.0f;
                    }
                case StarMap.DustLevel.Light:
                    switch (caps.DustNavigationLevel)
                    {
                        // In light dust only level -1 pays extra, slightly over twice the clear
                        // cost and capped at 1.0 (speed 4 gives 0.500025); levels 0 and 1 move at
                        // full speed.
                        case -1: return Math.Min(1.0f, 2.0001f / speed);
                        case 0:
                        case 1: return movePerTurn;
                        default: return 1.0f;
                    }
                case StarMap.DustLevel.None: return movePerTurn;
                default: return movePerTurn;
            }
        }
        /// <summary>
        /// Walks greedily from start with DirectionToMoveIn, one move per loop. It returns null
        /// whenever the straight walk is not usable, so the caller can run A* instead.
        /// </summary>
        private static MovePath GetSimplePath(SPos start, SPos end, Player p, MoveCaps caps, MovementRestriction mre, float maxTime)
        {
            SPos pos = start;
            float time = 0.0f;
            MovePath ret = new MovePath(start, end, null, caps, MovementRestriction.None);
            while (pos != end)
            {
                Move step = DirectionToMoveIn(pos, end);
                if (step == Move.None) return null;

                // Checks are made on the square being left. Any dust there stops the attempt
                // unless the ship's dust navigation level is exactly 1.
                if (sMap.GetDustLevel(pos) != StarMap.DustLevel.None && caps.DustNavigationLevel != 1) return null;
                // The movement mask is skipped only when IgnoreMoveMask is among the restrictions.
                if ((mre & MovementRestriction.IgnoreMoveMask) == 0 && !p.MovementMask.Allowed(pos)) return null;

                ret._steps.Add(step);
                // Time is summed only when a limit is given, charging each move by the dust at pos
                // before the move. Once over the limit the partial route is returned, and
                // GetPath's full GetTime check rejects it.
                if (maxTime != float.MaxValue)
                {
                    time += TimeNeeded(pos, step, caps);
                    if (time > maxTime) return ret;
                }
                pos = StepFromPosition(pos, step);
            }
            stats.totalPlainPathSegments++;
            return ret;
        }

        //assumes move area of start and dest is Allowed by player with MovementMask
        public static AStarPath CreathPathNormalAStar(SPos start, SPos dest, Player player, MoveCaps caps, MovementRestriction mre, float maxTime)
        {
            // Grid A* over single-square moves. Open nodes are AStarPath chains kept in a linked
            // list sorted by cost plus estimate, and a square is closed by stamping it in
            // closedNodes with this search's closedTag.
            int w = sMap.Width;
            int h = sMap.Height;
            int tickStart = Environment.TickCount;
            int numOpened = 1;
            bool ignoreMoveMask = (mre & MovementRestriction.IgnoreMoveMask) == MovementRestriction.IgnoreMoveMask;

            bool doneMoveAreaCheck = false;
            if (Math.Abs(start.X - dest.X) > 12 || Math.Abs(start.Y - dest.Y) > 12)
            { //if within cardinal distane then guaranteed not crossing move areas
                // Far-apart pairs are checked up front. Squares in different move areas cannot be
                // joined, so the search ends with null unless the mask is ignored.
                if (player.MovementMask.GetMoveArea(start) != player.MovementMask.GetMoveArea(dest) && !ignoreMoveMask) return null;
                doneMoveAreaCheck = true;
            }
            AStarPath current = null;
            AStarPath completed = null;
            AStarPath head = new AStarPath(start);
            // open always points at the head, the cheapest queued path; the start node keeps the
            // default priority 0.
            AStarPath open = head;
            while(open != null)
            {
                current = open;
                open = open.NextInQueue;
                // A square can be queued several times by different paths. Only the first one
                // popped is expanded; later copies are skipped because the square already carries
                // this search's tag.
                if (closedNodes[current.LastStep.X, current.LastStep.Y] == closedTag) continue;
                // The goal test is made at dequeue, so the first path to dest taken from the
                // sorted list is the one returned.
                if (current.LastStep == dest)
                {
                    completed = current;
                    break;
                }
                closedNodes[current.LastStep.X, current.LastStep.Y] = closedTag;
                SPos end = current.LastStep;
                // A neighbour equal to the previous square is skipped so a path never steps
                // straight back. For the start node PenultimateStep is the start itself.
                SPos nopath = current.PenultimateStep;
                foreach (SPos n in end.Neighbours(w, h))
                {
                    if (n == nopath) continue;
                    if (!ignoreMoveMask && !player.MovementMask.Allowed(n)) continue;
                    // Each neighbour is priced as an ordinary move into n, so dust on the entered
                    // square counts; this search never uses wormholes or teleports.
                    float timeToEnter = TimeNeeded(n, Move.None, caps);
                    AStarPath newPath = current.AddStep(n, timeToEnter);

                    float costToEnd = AStarEstimate(n, dest, caps);

                    // Paths whose cost plus straight-line estimate exceeds maxTime are never
                    // queued, so a tight limit both prunes the search and can leave it with no
                    // route.
                    if (newPath.TotalCost + costToEnd <= maxTime)
                    {
                        // When the list has emptied, the new path becomes the head directly and
                        // its priority is set by hand, since Enqueue must be called on an existing
                        // head.
                        if(open == null)
                        {
                            open = newPath;
                            newPath.PriorityInQueue = newPath.TotalCost + costToEnd;
                        } else
                        {
                            open = open.Enqueue(newPath, newPath.TotalCost + costToEnd);
                        }
                        numOpened++;
                    }
                }
                // For close pairs the move-area test is put off until more than 1000 paths have
                // been queued. If the areas differ at that point, the search stops with no result.
                if (!doneMoveAreaCheck && numOpened > 1000)
                {
                    if (player.MovementMask.GetMoveArea(start) != player.MovementMask.GetMoveArea(dest)) break;
                    doneMoveAreaCheck = true;
                }
            }
            // Moving to a fresh tag unmarks every square at once. The byte wraps from 255 to 0,
            // the value a cleared cell holds, so then the array is cleared and the tag restarts at
            // 1.
            closedTag++;
            if (closedTag == 0) ResetClosedNodes();
            // Environment.TickCount counts milliseconds; these totals and maxima feed
            // UpdateDiagnostics.
            int timeTaken = Environment.TickCount - tickStart;
            stats.totalAStarTime += timeTaken;
            if (timeTaken > stats.maxAStarTime) stats.maxAStarTime = timeTaken;
            stats.totalAStarNodes += numOpened;
            if (numOpened > stats.maxAStarNodesOpened) stats.maxAStarNodesOpened = numOpened;
            stats.totalAStarSegments++;
            return completed;
        }

        private static void ResetClosedNodes()
        {
            // Runs only when the tag wraps. Clearing every cell means no stamp left by an earlier
            // search can match the new tag 1.
            for (int n = 0; n < sMap.Width; n++)
                for (int m = 0; m < sMap.Height; m++)
                    closedNodes[n, m] = 0;
            closedTag = 1;
        }

        /// <summary>
        /// Per-square stamp of the search that closed the square; InitForNewMap sizes it to the
        /// map.
        /// </summary>
        private static byte[,] closedNodes = null;
        private static byte closedTag = 1;

        /// <summary>
        /// Searches a graph whose nodes are the start, wormhole exit mouths and dest. Each edge is
        /// a plain leg priced by PathManager.GetTime without wormholes or teleports, sometimes
        /// followed by a wormhole transit, and the cheapest total is expanded first.
        /// </summary>
        public static AStarPath CreathPathWormAStar(SPos start, SPos dest, Player p, MoveCaps caps, MovementRestriction mre, float maxTime)
        {
            float wormTime = caps.GetWormholeTransitCost();
            int w = sMap.Width;
            int h = sMap.Height;
            int tickStart = Environment.TickCount;
            int numOpened = 1;

            AStarPath current = null;
            AStarPath completed = null;
            int speed = caps.Speed;
            bool ignoreMoveMask = (mre & MovementRestriction.IgnoreMoveMask) == MovementRestriction.IgnoreMoveMask;

            // Closed nodes are kept in a plain list checked by equality. The open set is ordered
            // by total cost alone, with no estimate added.
            List<SPos> closed = new List<SPos>();
            PriorityQueue<float, AStarPath> open = new PriorityQueue<float, AStarPath>();
            open.Enqueue(0.0f, new AStarPath(start));
            while (!open.IsEmpty)
            {
                current = open.Dequeue();
                if (closed.Contains(current.LastStep)) continue;
                if (current.LastStep == dest)
                {
                    completed = current;
                    break;
                }
                closed.Add(current.LastStep);
                SPos end = current.LastStep;
                foreach (Wormhole wh in sMap.Wormholes)
                {
                    // From any node but the start, a wormhole with a mouth on the current square
                    // is not considered, and this includes the one just exited.
                    if ((end == wh.Mouth1 || end == wh.Mouth2) && end != start) continue;
                    // Only explored wormholes are used. Unstable ones are skipped when
                    // NoUnstableWormholes is set, and both mouths must pass the movement mask
                    // unless it is ignored.
                    if (!p.WormholeExplored(wh)) continue;
                    if (wh.Unstable && Utils.BitSet((int)mre, (int)MovementRestriction.NoUnstableWormholes)) continue;
                    if (!ignoreMoveMask)
                    {
                        if (!(p.MovementMask.Allowed(wh.Mouth1) && p.MovementMask.Allowed(wh.Mouth2))) continue;
                    }
                    // Contains checks whether any square on the path so far is a mouth of this
                    // wormhole, so each wormhole appears at most once per path; the start node is
                    // exempt.
                    if (end == start || !current.Contains(wh))
                    {
                        // Either mouth can be the entry: mouth 0 leads to mouth 1, and the
                        // reverse.
                        for (int wn = 0; wn < 2; wn++)
                        {
                            SPos mouth = wh.GetMouth(wn);
                            // A cheap distance-based figure is checked against maxTime first, so
                            // the costlier PathManager.GetTime call is made only for entries that
                            // might fit.
                            float costToWh = StarMap.DistanceInSquares(end, mouth) / speed;
                            costToWh += wormTime;
                            costToWh += current.TotalCost;
                            if (costToWh > maxTime) continue;
                            // The leg's own limit is what remains after the time so far and the
                            // transit. An unlimited search stays unlimited instead of subtracting
                            // from float.MaxValue.
                            float maxTimeForPath = (maxTime == float.MaxValue) ? maxTime : (maxTime - current.TotalCost - wormTime);
                            float pathTime = PathManager.GetTime(end, mouth, p, caps, MovementRestriction.NoTeleports | MovementRestriction.NoWormholes, maxTimeForPath);
                            if (pathTime < 0) continue; //get time failed - dest unreachable for whatever reason
                            if (pathTime + wormTime + current.TotalCost > maxTime) continue;
                            // Two nodes are added: a Path step to the entry mouth and a Wormhole
                            // step to the other mouth. GetMovePathEx later expands these into
                            // moves followed by UseWormhole.
                            AStarPath pathToWh = current.AddStep(mouth, pathTime, AStarPath.StepType.Path);
                            AStarPath pathThroughWh = pathToWh.AddStep(wh.GetOtherMouth(mouth), wormTime, AStarPath.StepType.Wormhole);
                            open.Enqueue(pathThroughWh.TotalCost, pathThroughWh);
                            numOpened++;
                        }
                    }
                }
                // Every expanded node also tries a direct plain leg to dest. That candidate is
                // queued like the others and is returned only if it is popped first.
                float costToEnd = StarMap.DistanceInSquares(end, dest) / speed;
                costToEnd += current.TotalCost;
                if (costToEnd <= maxTime)
                {
                    float maxTimeForPath = (maxTime == float.MaxValue) ? maxTime : (maxTime - current.TotalCost);
                    float pathTime = PathManager.GetTime(end, dest, p, caps, MovementRestriction.NoTeleports | MovementRestriction.NoWormholes, maxTimeForPath);
                    if (pathTime >= 0)
                    {
                        if (pathTime + current.TotalCost <= maxTime) //total time includes time to reach wormhole
                        {
                            AStarPath newPath = current.AddStep(dest, pathTime, AStarPath.StepType.Path);
                            open.Enqueue(newPath.TotalCost, newPath);
                            numOpened++;
                        }
                    }
                }
            }
            int timeTaken = Environment.TickCount - tickStart;
            stats.totalWHStarTime += timeTaken;
            if (timeTaken > stats.maxWHStarTime) stats.maxWHStarTime = timeTaken;
            stats.totalWHStarNodes += numOpened;
            if (numOpened > stats.maxWHStarNodesOpened) stats.maxWHStarNodesOpened = numOpened;
            stats.totalWHStarSegments++;
            if (completed != null) stats.whPathsFound++;
            return completed;
        }

        /// <summary>
        /// Tries each of the player's teleports as the first hop and keeps the cheapest way to
        /// dest. maxTime is tightened to each better total, so later candidates must match or beat
        /// it.
        /// </summary>
        public static MovePath CreathPathTeleportAStar(SPos start, SPos dest, Player p, MoveCaps caps, MovementRestriction mre, float maxTime)
        {
            // A player with no teleports gets null at once.
            if (p.Teleports.Count == 0) return null;
            int speed = caps.Speed;
            Teleport fromSq = null;
            Teleport toSq = null;
            foreach (Teleport tp in p.Teleports) //search all possible combinations of teleport squares
            {
                // The walk to the first teleport may use wormholes but not teleports; a negative
                // time means it cannot be reached.
                float timeToTP = PathManager.GetTime(start, tp.Pos, p, caps, mre | MovementRestriction.NoTeleports, maxTime);
                if (timeToTP < 0.0f) //can't reach first teleport
                    continue;
                // Using the teleport costs a flat 1.0, matching TimeNeeded for teleport steps.
                timeToTP += 1.0f;
                if (timeToTP > maxTime)
                    continue; //getting to the first teleport, plus the teleport, takes too long

                // A level 0 teleport sends the ship to another of the player's teleports, tp2, and
                // the rest of the trip is priced from there.
                if (tp.Level == 0)
                { //starting teleport, check for squares the destination teleport as well
                    foreach (Teleport tp2 in p.Teleports)
                    {
                        if (tp == tp2)
                            continue;
                        float maxTimeLeft = maxTime == float.MaxValue ? maxTime : maxTime - timeToTP;
                        float timeBetweenTeleports;
                        // A level 1 tp2 can jump again straight to dest: no cost if tp2 already is
                        // dest, else 1.0 for the second jump plus any walk from the adjacent
                        // square when dest blocks teleports. A level 0 tp2 means walking from it
                        // to dest.
                        if (tp2.Level == 1)
                        {
                            if (tp2.Pos == dest)
                                timeBetweenTeleports = 0.0f;
                            else
                                timeBetweenTeleports = 1.0f + OpenTeleportToDestTime(tp2.Pos, dest, p, caps, mre);
                        }
                        else
                        {
                            timeBetweenTeleports = PathManager.GetTime(tp2.Pos, dest, p, caps,
                                mre | MovementRestriction.NoTeleports, maxTimeLeft);
                        }
                        if (timeBetweenTeleports < 0.0f)
                            continue;
                        // The test is strict, so a later pair with exactly the same total also
                        // passes and replaces the earlier choice.
                        if ((timeToTP + timeBetweenTeleports) > maxTime)
                            continue;
                        //new best teleport combination found
                        fromSq = tp;
                        toSq = tp2;
                        // maxTime now holds the best total found and every later candidate is
                        // measured against it; a first pair costing 6.0 makes a later 7.5 pair
                        // fail here.
                        maxTime = timeToTP + timeBetweenTeleports;
                    }
                }
                else
                {
                    // A level 1 source jumps the ship straight to dest, or next to it when dest
                    // blocks teleports, so only the walk from that landing square is added.
                    float walkTime = OpenTeleportToDestTime(tp.Pos, dest, p, caps, mre);
                    if (walkTime < 0.0f || timeToTP + walkTime > maxTime)
                        continue;
                    fromSq = tp;
                    // A level 1 source is taken once it reaches the destination in time, replacing
                    // any earlier choice, and toSq is not set for it.
                    maxTime = timeToTP + walkTime;
                }
            }
            MovePath complete = null;
            if (fromSq != null)
            {
                // The route is assembled from the chosen teleports: a plain leg to fromSq, a
                // UseTeleport step, then whatever leg the teleport levels call for.
                complete = new MovePath(start, dest, p, caps, mre);
                // This leg excludes teleports, so the assembled route contains only the chosen
                // jumps.
                MovePath piece = PathManager.GetPath(start, fromSq.Pos, p, caps, mre | MovementRestriction.NoTeleports);
                complete.Steps.AddRange(piece.Steps);
                complete.Steps.Add(MovePath.Move.UseTeleport);
                if (fromSq.Level == 0)
                {
                    // UseTeleport lands on toSq. From a level 0 toSq the ship walks on; from a
                    // level 1 toSq it may jump again.
                    complete.TeleportLocation = toSq.Pos;
                    if (toSq.Level == 0)
                    {
                        MovePath piece2 = PathManager.GetPath(toSq.Pos, dest, p, caps,mre | MovementRestriction.NoTeleports);
                        complete.Steps.AddRange(piece2.Steps);
                    } else
                    {
                        // No second jump is added when toSq already is the destination.
                        if (dest != toSq.Pos)
                        {
                            complete.Steps.Add(MovePath.Move.UseTeleport2);
                            // When the destination blocks teleports, the ship lands on an adjacent
                            // square and walks the rest. Both feature blocks and colony shields
                            // are checked, matching the timing.
                            if (TeleportToSquareBlocked(dest, p))
                            {
                                SPos loc2 = GetNearestAllowedTeleportSquare(dest, toSq.Pos);
                                complete.TeleportLocation2 = loc2;
                                MovePath piece2 = PathManager.GetPath(loc2, dest, p, caps, mre | MovementRestriction.NoTeleports);
                                complete.Steps.AddRange(piece2.Steps);
                            }
                            else
                            {
                                complete.TeleportLocation2 = dest;
                            }
                        }
                    }
                }
                else
                {
                    if (TeleportToSquareBlocked(dest, p))
                    {
                        // The landing square is the neighbour of dest on the side facing the
                        // source teleport, and the walk from there is appended.
                        SPos loc = GetNearestAllowedTeleportSquare(dest, fromSq.Pos);
                        complete.TeleportLocation = loc;
                        MovePath piece2 = PathManager.GetPath(loc, dest, p, caps, mre | MovementRestriction.NoTeleports);
                        complete.Steps.AddRange(piece2.Steps);
                    }
                    else
                    {
                        complete.TeleportLocation = dest;
                    }
                }
                stats.teleportPathsFound++;
            }
            return complete;
        }

        /// <summary>
        /// Must be called before any path is built. It sets the shared map, sizes the closed-node
        /// array to the map, and restarts the tag and the statistics.
        /// </summary>
        public static void InitForNewMap(StarMap map)
        {
            sMap = map;
            closedNodes = new byte[sMap.Width, sMap.Height];
            closedTag = 1;
            stats = new Stats();
        }

        /// <summary>
        /// Formats the counters into four text blocks for Monitor. Averages are per search and stay
        /// 0 until at least one search of that kind has run, which avoids dividing by zero.
        /// </summary>
        public static void UpdateDiagnostics()
        {
            string info;

            float averageNodesAStar = 0;
            float averageTimeAStar = 0;
            if (stats.totalAStarSegments > 0)
            {
                averageNodesAStar = (float)stats.totalAStarNodes / (float)stats.totalAStarSegments;
                averageTimeAStar = (float)stats.totalAStarTime / (float)stats.totalAStarSegments;
            }
            info = "Total A* Segments " + stats.totalAStarSegments + "\r\nAverage A* Time   " + averageTimeAStar +
                " ms\r\nMax A* Time       " + stats.maxAStarTime + " ms\r\nTotal Nodes       " + stats.totalAStarNodes +
                "\r\nAverage Nodes     " + averageNodesAStar + "\r\nMax A* Nodes      " + stats.maxAStarNodesOpened + "\r\n\r\n";
            Monitor.SetPathingInfo("A*", info);

            averageNodesAStar = 0;
            averageTimeAStar = 0;
            if (stats.totalWHStarSegments > 0)
            {
                averageNodesAStar = (float)stats.totalWHStarNodes / (float)stats.totalWHStarSegments;
                averageTimeAStar = (float)stats.totalWHStarTime / (float)stats.totalWHStarSegments;
            }
            info = "Total WH Segments " + stats.totalWHStarSegments + "\r\nAverage WH Time   " + averageTimeAStar + " ms\r\nMax WH Time       " + stats.maxWHStarTime + " ms\r\nTotal WH Nodes    " +
                stats.totalWHStarNodes + "\r\nAverage WH Nodes  " + averageNodesAStar + "\r\nMax WH Nodes      " + stats.maxWHStarNodesOpened + "\r\nWH Paths Found    " + stats.whPathsFound + "\r\n\r\n";
            Monitor.SetPathingInfo("Wormhole", info);

            info = "Simple Paths Created " + stats.totalPlainPathSegments + "\r\n";
            Monitor.SetPathingInfo("Simple Paths", info);

            info = "Teleport Paths Created " + stats.teleportPathsFound + "\r\n";
            Monitor.SetPathingInfo("Teleports", info);
        }

        #region A* calculation routines

        /// <summary>
        /// Straight-line squares divided by speed, e.g. 8 squares at speed 4 gives 2.0.
        /// </summary>
        private static float AStarEstimate(SPos n, SPos dest, MoveCaps caps)
        {
            int dx = StarMap.DistanceInSquares(n, dest);
            return dx / (float)caps.Speed;
        }

        /// <summary>
        /// Takes the pair that AIUtils.FindBestMin picks by its second value, removes it from the
        /// list and returns its path.
        /// </summary>
        private static AStarPath DequeueBest(List<Pair<AStarPath, float>> open)
        {
            Pair<AStarPath, float> result = AIUtils.FindBestMin(open, delegate(Pair<AStarPath, float> x)
            {
                return x.second;
            });
            open.Remove(result);
            return result.first;
        }

        #endregion

        #region Astar paths using teleports

        /// <summary>
        /// Returns 0 when teleports may land on dest. Otherwise it returns the walking time from
        /// the adjacent landing square, which is negative if PathManager.GetTime cannot find that
        /// walk.
        /// </summary>
        private static float OpenTeleportToDestTime(SPos tpPos, SPos dest, Player p, MoveCaps caps, MovementRestriction mre)
        {
            if (!TeleportToSquareBlocked(dest, p))
                return 0.0f;
            SPos newDest = GetNearestAllowedTeleportSquare(dest, tpPos);
            float ret = PathManager.GetTime(newDest, dest, p, caps, mre | MovementRestriction.NoTeleports, float.MaxValue);
            return ret;
        }

        //finds a square adjacent to dest that isn't blocked for teleporting purposes
        private static SPos GetNearestAllowedTeleportSquare(SPos dest, SPos tpPos)
        {
            // Moves one square from dest toward tpPos, preferring the Y axis: tp (3,2) and dest
            // (5,6) give (5,5). X is used only when the rows match, and a tpPos equal to dest
            // gives X+1.
            SPos newDest = dest;
            if (tpPos.Y < dest.Y) newDest.Y--;
            else if (tpPos.Y > dest.Y) newDest.Y++;
            else if (tpPos.X < dest.X) newDest.X--;
            else newDest.X++;
            return newDest;
        }

        /// <summary>
        /// True when dest holds a star with a discovered TeleportBlock effect, or, for a non-null
        /// player, a teleport-shielded colony that player does not control. A square without a star
        /// is never blocked.
        /// </summary>
        private static bool TeleportToSquareBlocked(SPos dest, Player p)
        {
            //ret should = isTeleportBlockedForAny(dest) || TeleportBlockedForAllyOf[dest] && dest is not owned by attacker
            Star starDest = Game.sMap.GetStarAt(dest);
            if (starDest == null) return false;
            if (starDest.DiscoveredFeatures.Exists(delegate(SystemFeature x)
            {
                return x.Effects.Exists(delegate(SystemFeature.Effect y)
                {
                    return y.Type == SystemFeature.EffectType.TeleportBlock;
                });
            }))
                return true; //teleports into the square are blocked
            if (p != null)
            {
                Colony c = Colony.GetColonyAt(dest);
                if (c != null && c.TeleportShielded && c.ControllingPlayer != p)
                {
                    return true;
                }
            }
            return false;
        }

        #endregion
        /// <summary>
        /// Shared counters read by UpdateDiagnostics; InitForNewMap replaces them with a fresh set.
        /// </summary>
        public static Stats stats = new Stats();

        //represents an A* path - each linked list node is a step with all steps conected straight to the start of the path. Path length, 
        //total cost to reach this point and (in wormhole pathfinding) what type of movement lead to this step on the path can be queried
        //from each node in a list.
        public class AStarPath : System.Collections.IEnumerable
        {
            /// <summary>
            /// Counts nodes back to the start, including the start itself, so a path that has taken
            /// three steps reports 4.
            /// </summary>
            public int NumSteps
            {
                get {
                    int n = 1;
                    AStarPath cur = previousSteps;
                    while(cur != null)
                    {
                        n++;
                        cur = cur.previousSteps;
                    }
                    return n;
                }
            }
            private SPos _lastStep;
            private float _totalCost;
            private StepType _type;
            /// <summary>
            /// Link toward the start, set only in the constructor, so many open paths can share one
            /// prefix.
            /// </summary>
            private AStarPath previousSteps;
            /// <summary>
            /// Link in the sorted open list used by CreathPathNormalAStar; it is separate from the
            /// links back toward the start.
            /// </summary>
            private AStarPath _nextInQueue;
            private float _priorityInQueue;

            public AStarPath(SPos p) : this(p, null, 0.0f, StepType.Normal)
            {
            }

            private AStarPath(SPos p, AStarPath prev, float totalCost, StepType type)
            {
                _lastStep = p;
                previousSteps = prev;
                _totalCost = totalCost;
                _type = type;
            }

            /// <summary>
            /// Returns a new node one step further with the cost added. This node is left as it is,
            /// which lets several branches grow from it.
            /// </summary>
            public AStarPath AddStep(SPos p, float cost)
            {
                return new AStarPath(p, this, _totalCost + cost, StepType.Normal);
            }

            public AStarPath AddStep(SPos p, float cost, StepType type)
            {
                return new AStarPath(p, this, _totalCost + cost, type);
            }

            /// <summary>
            /// Yields squares from the last step back to the start, the reverse of travel order.
            /// </summary>
            public System.Collections.IEnumerator GetEnumerator()
            {
                AStarPath cur = this;
                while(cur != null)
                {
                    yield return cur.LastStep;
                    cur = cur.previousSteps;
                }
            }

            /// <summary>
            /// Rebuilds moves by differencing consecutive squares from the end backward, then
            /// reversing them. A jump of more than one square on either axis counts as a wormhole
            /// transit; squares (4,4) then (5,3) give dx 1, dy -1, which is NorthEast.
            /// </summary>
            public MovePath GetMovePath(MovePath p)
            {
                List<Move> moveList = new List<Move>();
                SPos current = this.LastStep;
                AStarPath cur = previousSteps;
                while (cur != null)
                {
                    int dx = current.X - cur.LastStep.X;
                    int dy = current.Y - cur.LastStep.Y;
                    if (Math.Abs(dx) > 1 || Math.Abs(dy) > 1)
                    {
                        moveList.Add(Move.UseWormhole);
                    }
                    else
                    {
                        moveList.Add(MovePath.DxDyToMove(dx, dy));
                    }
                    current = cur.LastStep;
                    cur = cur.previousSteps;
                }
                moveList.Reverse();
                p.Steps.AddRange(moveList);
                return p;
            }

            /// <summary>
            /// Expands a path built by the wormhole search by each node's StepType: Normal nodes
            /// become one move, Path nodes are planned again with PathManager.GetPath without
            /// wormholes or teleports, and Wormhole nodes add UseWormhole. The first node is the
            /// start and adds nothing.
            /// </summary>
            public MovePath GetMovePathEx(MovePath p)
            {
                List<AStarPath> steps = new List<AStarPath>(this.NumSteps);
                AStarPath cur = this;
                do
                {
                    steps.Add(cur);
                    cur = cur.previousSteps;
                } while (cur != null);
                steps.Reverse();
                for (int n = 1; n < steps.Count; n++)
                {
                    cur = steps[n];
                    switch (cur.Type)
                    {
                        case StepType.Normal:
                            {
                                SPos last = cur.previousSteps.LastStep;
                                int dx = cur.LastStep.X - last.X;
                                int dy = cur.LastStep.Y - last.Y;
                                p.Steps.Add(MovePath.DxDyToMove(dx, dy));
                            }
                            break;
                        case StepType.Path:
                            {
                                SPos last = cur.previousSteps.LastStep;
                                MovePath mp = PathManager.GetPath(last, cur.LastStep, p.Player, p.MoveCaps, MovementRestriction.NoTeleports | MovementRestriction.NoWormholes);
                                p.Steps.AddRange(mp.Steps);
                            }
                            break;
                        case StepType.Wormhole:
                            p.Steps.Add(Move.UseWormhole);
                            break;
                        case StepType.Teleport:
                            p.Steps.Add(Move.UseWormhole);
                            break;
                    }
                }
                return p;
            }

            /// <summary>
            /// Checks every node from this one back to the start for either mouth of w.
            /// </summary>
            public bool Contains(Wormhole w)
            {
                AStarPath cur = this;
                while (cur != null)
                {
                    if (cur.LastStep == w.Mouth1 || cur.LastStep == w.Mouth2)
                        return true;
                    cur = cur.previousSteps;
                }
                return false;
            }

            public SPos LastStep
            {
                get { return _lastStep; }
            }

            /// <summary>
            /// The start node has no predecessor, so for it this returns the start square itself.
            /// </summary>
            public SPos PenultimateStep
            {
                get
                {
                    if (previousSteps != null)
                        return previousSteps.LastStep;
                    return _lastStep;
                }
            }

            public float TotalCost
            {
                get { return _totalCost; }
            }

            public StepType Type
            {
                get { return _type; }
            }

            public AStarPath NextInQueue
            {
                get { return _nextInQueue; }
            }

            public float PriorityInQueue
            {
                get { return _priorityInQueue; }
                set { _priorityInQueue = value; }
            }

            /// <summary>
            /// Must be called on the current head. It inserts newPath before the first node whose
            /// priority is equal or higher, so the newest of equal priorities comes first, and
            /// returns the head, which is newPath when it goes in front.
            /// </summary>
            public AStarPath Enqueue(AStarPath newPath, float priority)
            {
                newPath._priorityInQueue = priority;
                AStarPath prev = null;
                AStarPath cur = this;
                do
                {
                    if (priority <= cur._priorityInQueue)
                    {
                        // this is the spot, insert newPath after prev
                        if (prev == null)
                        {
                            // p was the head
                            newPath._nextInQueue = cur;
                            return newPath;
                        }
                        else
                        {
                            // insert newPath after prev, which is before cur
                            prev._nextInQueue = newPath;
                            newPath._nextInQueue = cur;
                            return this;
                        }
                    }
                    prev = cur;
                    cur = cur._nextInQueue;
                } while (cur != null);
                // end of list
                // append to the end
                prev._nextInQueue = newPath;
                return this;
            }

            /// <summary>
            /// Path marks a leg to be planned again and Wormhole a transit; Normal is what
            /// single-square AddStep calls produce.
            /// </summary>
            public enum StepType { Normal, Wormhole, Teleport, Path }
        }

        /// <summary>
        /// Min-priority queue built on SortedDictionary. Each distinct priority keys a FIFO queue,
        /// so equal priorities come out in insertion order.
        /// </summary>
        private class PriorityQueue<P, V>
        {
            private System.Collections.Generic.SortedDictionary<P, Queue<V>> list = new System.Collections.Generic.SortedDictionary<P, Queue<V>>();
            public void Enqueue(P priority, V value)
            {
                Queue<V> q;
                if (!list.TryGetValue(priority, out q))
                {
                    q = new Queue<V>();
                    list.Add(priority, q);
                }
                q.Enqueue(value);
            }
            public V Dequeue()
            {
                // The first entry of the sorted dictionary has the smallest key. The queue must
                // not be empty here, which is why callers check IsEmpty first.
                System.Collections.Generic.SortedDictionary<P, Queue<V>>.Enumerator enumerator = list.GetEnumerator();
                enumerator.MoveNext();
                System.Collections.Generic.KeyValuePair<P, Queue<V>> pair = enumerator.Current;
                V ret = pair.Value.Dequeue();
                // Empty buckets are removed, so IsEmpty can rely on the dictionary count.
                if (pair.Value.Count == 0) list.Remove(pair.Key);
                return ret;
            }

            public bool IsEmpty
            {
                get { return list.Count == 0; }
            }
        }

        /// <summary>
        /// Times are milliseconds from Environment.TickCount, node counts are paths queued, and
        /// segments are search calls.
        /// </summary>
        [Serializable]
        public class Stats
        {
            public int totalAStarTime = 0;
            public int maxAStarTime = 0;
            public int totalAStarNodes = 0;
            public int maxAStarNodesOpened = 0;
            public int totalAStarSegments = 0;
            public int totalWHStarTime = 0;
            public int maxWHStarTime = 0;
            public int totalWHStarNodes = 0;
            public int maxWHStarNodesOpened = 0;
            public int totalWHStarSegments = 0;
            public int whPathsFound = 0;
            public int totalPlainPathSegments = 0;
            public int teleportPathsFound = 0;
        }
    }
}

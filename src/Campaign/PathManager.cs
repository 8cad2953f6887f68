/*
 * Finds movement paths between map positions for a player and remembers both found paths and
 * failed searches in two static dictionaries, which InitForNewMap must create before any lookup or
 * purge. GetPath checks the failed-search cache against the caller's time limit, then the
 * found-path cache, and otherwise runs a normal search followed by a teleport search and a
 * wormhole search, each bounded by the best time found so far. The winner is cached, and a failure
 * is recorded with the time limit it was searched under. EndTurn trims the caches by age, and the
 * Purge methods drop entries by player, restriction flag or end square. Every request updates the
 * Stats counters that UpdateDiagnostics formats.
 */
using System;
using System.Collections.Generic;
using Cydato;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.DebugAndTest;

namespace Armada2526.Campaign
{
     static class PathManager
     {

         /// <summary>
         /// Returns null when no path within maxTime exists. Entries in the found-path cache are
         /// keyed without maxTime, while not-found entries remember the largest limit that failed.
         /// </summary>
         static public MovePath GetPath(SPos start, SPos end, Player p, MoveCaps caps, MovePath.MovementRestriction mre, float maxTime)
         {
             // If a search with maxTime 12 failed before, a request with maxTime 10 returns null
             // at once, but a request with 15 goes on to search again.
             if (CheckNotFoundPathCache(start, end, p, caps, mre, maxTime))
             {
                 ++stats.totalPathsNotFound;
                 return null;
              }

             // Environment.TickCount is in milliseconds, so the time recorded below covers the
             // cache lookup as well as any searches.
             int startTime = Environment.TickCount;

             // Counted for every request that gets past the not-found check, whether it ends as a
             // cache hit, a new path or a failure.
             ++stats.totalPathsServed;
             MovePath path = GetPathFromCache(start, end, p, caps, mre);
             if (path != null) 
                 ++stats.totalPathsFromCache ;
             else
             {
                 // path normal movement - note that the tranporter path may be better
                 path = MovePath.GetPath(start, end, p, caps, mre, maxTime);
                 // If the normal path takes 8.0, later searches must finish under 7.999, so an
                 // alternative that only ties it is not taken. With no normal path, the
                 // alternatives get the caller's full limit.
                 float newMaxTime = path != null ? path.GetTime() - 0.001f : maxTime;   // can't be better than this path for our purposes - use a little fudge factor
                 
                 // try transporter path
                 if (!Utils.BitSet((int)mre, 4))
                 {
                     // Runs only when bit 4 of the restriction value is clear. Any result was
                     // bounded by newMaxTime, so it replaces the current path outright and
                     // tightens the bound for the wormhole search.
                     MovePath transPath = MovePath.CreathPathTeleportAStar(start, end, p, caps, mre, newMaxTime);
                     if (transPath != null)
                     {
                         path = transPath;
                         newMaxTime = path.GetTime() - 0.001f;
                     }
                 }
                 if (!Utils.BitSet((int)mre, 1))
                 {
                     // Runs only when bit 1 of the restriction value is clear. Its result is an
                     // AStarPath, so a fresh MovePath is built and filled by GetMovePathEx before
                     // it replaces the current best.
                     MovePath.AStarPath wormholePath = MovePath.CreathPathWormAStar(start, end, p, caps, mre, newMaxTime);
                     if (wormholePath != null)
                     {
                         path = new MovePath(start, end, p, caps, mre);
                         wormholePath.GetMovePathEx(path);
                     }
                 }
                 // A null result is ignored here and is recorded in the not-found cache below
                 // instead.
                 CachePath(path);
              }

             if (path == null)
             {
                 ++stats.totalPathsNotFound;
                 // Stores maxTime so later requests for the same key with the same or a smaller
                 // limit return null without searching.
                 CacheNotFoundPath(start, end, p, caps, mre, maxTime);
             }

             int ticks = Environment.TickCount - startTime;
             stats.totalTimeTaken += ticks;
             if (ticks > stats.maxTimeTaken)
                 stats.maxTimeTaken = ticks;

             if (path != null)
             {
                 stats.totalPathSteps += path.Steps.Count;
                 if (path.Steps.Count > stats.maxPathSteps)
                     stats.maxPathSteps = path.Steps.Count;
             }

             return path;
         }

         /// <summary>
         /// Leaves the search unbounded by passing float.MaxValue as the limit.
         /// </summary>
         static public MovePath GetPath(SPos start, SPos end, Player p, MoveCaps caps, MovePath.MovementRestriction mre)
         {
            return GetPath(start, end, p, caps, mre, float.MaxValue);
         }

         /// <summary>
         /// Returns -1 when no path is found within maxTime.
         /// </summary>
         static public float GetTime(SPos start, SPos end, Player p, MoveCaps caps, MovePath.MovementRestriction mre, float maxTime)
         {
             MovePath path = GetPath(start, end, p, caps, mre, maxTime);
             if (path != null) return path.GetTime();
             return -1;
         }


         /// <summary>
         /// Rounds any part turn up, so a path time of 3.2 gives 4. Returns -1 when no path is
         /// found.
         /// </summary>
         static public int GetTurns(SPos start, SPos end, Player p, MoveCaps caps, MovePath.MovementRestriction mre, float maxTime)
         {
             MovePath path = GetPath(start, end, p, caps, mre, maxTime);
             if (path != null) return (int)Math.Ceiling(path.GetTime());
             return -1;
         }

        static public int GetTurns(SPos start, SPos end, Player p, MoveCaps caps, MovePath.MovementRestriction mre)
        {
           return GetTurns(start, end, p, caps, mre, float.MaxValue);
        }
         
         #region Path Cache

         /// <summary>
         /// PruneCache starts trimming once pathCache holds this many entries.
         /// </summary>
         const int maxCacheItems = 20000;
         const int maxNotFoundCacheItems = 20000;

         /// <summary>
         /// Identifies one request by start, end, player index, movement caps and restrictions. The
         /// time limit is not part of the key, so searches under different limits share one entry.
         /// </summary>
         class PathCacheKey
         {
             private SPos _start;
             private SPos _end;
             private byte _playerIndex;
             private MoveCaps _moveCaps;
             private MovePath.MovementRestriction _restrictions;

             public PathCacheKey(MovePath mp)
                 : this(mp.Start, mp.End, mp.Player, mp.MoveCaps, mp.Restrictions)
             {
             }

             public PathCacheKey(SPos start, SPos end, Player p, MoveCaps caps, MovePath.MovementRestriction mre)
             {
                 _start = start;
                 _end = end;
                 // Only the index is kept, and PurgePlayerPaths matches entries by comparing it.
                 _playerIndex = (byte)p.Index;
                 _restrictions = mre;
                 _moveCaps = caps;
             }

             public SPos Start { get { return _start; } }

             public SPos End { get { return _end; } }

             public byte PlayerIndex { get { return _playerIndex; } }

             public MoveCaps MoveCaps { get { return _moveCaps; } }

             public MovePath.MovementRestriction Restrictions { get { return _restrictions; } }

             public override int GetHashCode()
             {
                 // Packs the coordinates into shifted fields and ORs them together with the speed.
                 // Larger values overlap into neighbouring fields, which only causes collisions
                 // for Equals to sort out. Player and restrictions are left out, so keys that
                 // differ only in those land in the same bucket.
                 return _start.X << 25 | _start.Y << 18 | _end.X << 11 | _end.Y << 4 | this.MoveCaps.Speed;
             }

             public override bool Equals(object obj)
             {
                 // Requires the exact runtime type, so a subclass instance never compares equal.
                 if (obj == null || obj.GetType() != GetType())
                     return false;
                 PathCacheKey pck = obj as PathCacheKey;
                 if (_start != pck._start || _end != pck._end)
                     return false;
                 if (_playerIndex != pck._playerIndex)
                     return false;

                 if (_restrictions != pck._restrictions)
                     return false;
                 if (!pck._moveCaps.Equals(_moveCaps))
                     return false;
                 return true;
             }


         }

         /// <summary>
         /// Wraps a cached path with the turn it was last used, which PruneCache compares against
         /// its age cutoff.
         /// </summary>
         class PathCacheValue
         {
             private MovePath _path;
             private UInt16 _lastUsed;
             private float _cost;


             public PathCacheValue(MovePath mp)
             {
                 _path = mp;
                 // The cast keeps only the low 16 bits of the turn number.
                 _lastUsed = (UInt16)Game.CurrentTurn;
                 _cost = 1.0f;
             }

             #region Accessors
             public SPos Start
             {
                 get { return _path.Start; }
             }

             public SPos End
             {
                 get { return _path.End; }
             }

             public Player Player
             {
                 get { return _path.Player; }
             }

             public MoveCaps MoveCaps
             {
                 get { return _path.MoveCaps; }
             }

             public MovePath.MovementRestriction Restrictions
             {
                 get { return _path.Restrictions; }
             }

             public MovePath Path
             {
                 get { return _path; }
             }

             public UInt16 LastUsed
             {
                 get { return _lastUsed; }
                 set { _lastUsed = value; }
             }

             public float Cost
             {
                 get { return _cost; }
             }

             public bool IsSimple { get { return _path.IsSimple; } }
             #endregion
         }
         #endregion

         #region Class Stats

         /// <summary>
         /// Running counters for every request. Times are in milliseconds taken from
         /// Environment.TickCount.
         /// </summary>
         [Serializable()]
         public class Stats
         {
             public int totalPathsServed;
             public int totalPathsNotFound;
             public int totalTimeTaken;
             public int maxTimeTaken;

             public int totalPathSteps;
             public int maxPathSteps;

             public int totalPathsFromCache;
             public int totalCachePrunes;
         }

         /// <summary>
         /// InitForNewMap replaces this with a fresh instance, which resets all counters.
         /// </summary>
         public static Stats stats = new Stats();
         #endregion
         #region Cache Manipulation


           // Storage for found paths
          static Dictionary<PathCacheKey, PathCacheValue> pathCache;
          // storage for not found paths (dict: A-->timed searched
          static Dictionary<PathCacheKey, float> notFoundPathCache;

         #region GlobalFunctions
         /// <summary>
         /// Must run before GetPath or any Purge method, because both caches stay null until then.
         /// Calling it again discards every cached path and failure.
         /// </summary>
         public static void InitForNewMap()
         {                  
             int approxPathsPerPlayer = 22000;
             pathCache = new Dictionary<PathCacheKey, PathCacheValue>(approxPathsPerPlayer);

             int approxNotFoundPathsPerPlayer = 22000;
             notFoundPathCache = new Dictionary<PathCacheKey,float>(approxNotFoundPathsPerPlayer);

             stats = new Stats();
         }

         /// <summary>
         /// Pruning happens only here, once per turn, and not while paths are being requested.
         /// </summary>
         public static void EndTurn()
         {
             PruneCache();
         }

         /// <summary>
         /// Both averages divide by totalPathsServed and fall back to 0 while it is zero. The null
         /// checks let this run before InitForNewMap has created the caches.
         /// </summary>
         public static void UpdateDiagnostics()
         {
             string s = "Total Paths Served\t" + stats.totalPathsServed + "\r\n";
             s += "Total Paths Not Found\t" + stats.totalPathsNotFound + "\r\n";

             float avgTime = 0;
             if (stats.totalPathsServed != 0)
                 avgTime = (float)stats.totalTimeTaken / (float)stats.totalPathsServed;

             s +=  "Average Time Taken " + avgTime + " ms\r\n";

             s += "Longest Time Taken " + stats.maxTimeTaken + " ms\r\n";

             float avgLength = 0;
             if (stats.totalPathsServed != 0)
                  avgLength = (float)stats.totalPathSteps / (float)stats.totalPathsServed;
             s += "Average Path Steps " + avgLength + "\r\n";
             s += "Longest Path       " + stats.maxPathSteps + "\r\n";

             s += "Paths Served From Cache " + stats.totalPathsFromCache + "\r\n";
             if (notFoundPathCache != null)
                 s += "Paths in not found Cache " + notFoundPathCache.Count + "\r\n";
             if (pathCache != null)
                 s += "Paths in Cache " + pathCache.Count + "\r\n";

             s += "Cache Prunes " + stats.totalCachePrunes + "\r\n";

             Monitor.SetPathingInfo("", s);

             MovePath.UpdateDiagnostics();
         }
         #endregion

         #region Purging 

         /// <summary>
         /// Keys are collected first and removed afterwards, because removing from a Dictionary
         /// while enumerating its Keys throws InvalidOperationException. The same list is cleared
         /// and reused for the not-found cache.
         /// </summary>
         public static void PurgePlayerPaths(Player p)
         {
             List<PathCacheKey> keysToRemove = new List<PathCacheKey>(5000);

             int playerInd = p.Index;
             foreach (PathCacheKey pck in pathCache.Keys)
             {
                 if (pck.PlayerIndex == playerInd)
                     keysToRemove.Add(pck);
             }
             foreach (PathCacheKey pck in keysToRemove)
                 pathCache.Remove(pck);

             keysToRemove.Clear();
             foreach (PathCacheKey pck in notFoundPathCache.Keys)
             {
                 if (pck.PlayerIndex == playerInd)
                     keysToRemove.Add(pck);
             }
             foreach (PathCacheKey pck in keysToRemove)
                 notFoundPathCache.Remove(pck);
         }

         /// <summary>
         /// Drops this player's entries whose searches were allowed to use wormholes, found and
         /// not-found alike, so those searches run again. Entries searched with NoWormholes set are
         /// kept.
         /// </summary>
         public static void PurgeWormholePaths(Player p)
         {
             List<PathCacheKey> keysToRemove = new List<PathCacheKey>(5000);

             int playerInd = p.Index;
             foreach (PathCacheKey pck in pathCache.Keys)
             {
                 if (pck.PlayerIndex == playerInd)
                    if ((pck.Restrictions & MovePath.MovementRestriction.NoWormholes) == 0)
                        keysToRemove.Add(pck);
             }
             foreach (PathCacheKey pck in keysToRemove)
                 pathCache.Remove(pck);

             keysToRemove.Clear();
             foreach (PathCacheKey pck in notFoundPathCache.Keys)
             {
                 if (pck.PlayerIndex == playerInd)
                     if ((pck.Restrictions & MovePath.MovementRestriction.NoWormholes) == 0)
                         keysToRemove.Add(pck);
             }
             foreach (PathCacheKey pck in keysToRemove)
                 notFoundPathCache.Remove(pck);
         }

         /// <summary>
         /// Drops this player's entries whose searches were allowed to teleport, in both caches,
         /// and keeps those searched with NoTeleports set.
         /// </summary>
         public static void PurgeTeleportPaths(Player p) 
         {
             List<PathCacheKey> keysToRemove = new List<PathCacheKey>(5000);

             int playerInd = p.Index;
             foreach (PathCacheKey pck in pathCache.Keys)
             {
                 if (pck.PlayerIndex == playerInd)
                     if ((pck.Restrictions & MovePath.MovementRestriction.NoTeleports) == 0)
                         keysToRemove.Add(pck);
             }
             foreach (PathCacheKey pck in keysToRemove)
                 pathCache.Remove(pck);

             keysToRemove.Clear();
             foreach (PathCacheKey pck in notFoundPathCache.Keys)
             {
                 if (pck.PlayerIndex == playerInd)
                     if ((pck.Restrictions & MovePath.MovementRestriction.NoTeleports) == 0)
                         keysToRemove.Add(pck);
             }
             foreach (PathCacheKey pck in keysToRemove)
                 notFoundPathCache.Remove(pck);
         }

         /// <summary>
         /// Applies to every player. Only entries ending at pos whose searches allowed teleports
         /// are removed.
         /// </summary>
         public static void PurgeTeleportPathsToSquare(SPos pos)
         {
             List<PathCacheKey> keysToRemove = new List<PathCacheKey>(5000);
             // only want to delete paths ending in our position
             foreach (PathCacheKey pck in pathCache.Keys)
             {
                 if (pck.End == pos)
                    if ((pck.Restrictions & MovePath.MovementRestriction.NoTeleports) == 0)
                        keysToRemove.Add(pck);
             }
             foreach (PathCacheKey pck in keysToRemove)
                 pathCache.Remove(pck);

             keysToRemove.Clear();
             foreach (PathCacheKey pck in notFoundPathCache.Keys)
             {
                 if (pck.End == pos)
                     if ((pck.Restrictions & MovePath.MovementRestriction.NoTeleports) == 0)
                         keysToRemove.Add(pck);
             }
             foreach (PathCacheKey pck in keysToRemove)
                 notFoundPathCache.Remove(pck);

         }
         #endregion
         #region PathCache


         /// <summary>
         /// Dictionary.Add throws on an existing key. GetPath calls this only after a cache miss
         /// for the same key, so the key is absent.
         /// </summary>
         static void CachePath(MovePath mp)
         {
             if (mp == null) return;
             PathCacheValue pcv = new PathCacheValue(mp.Clone());
             PathCacheKey pck = new PathCacheKey(mp);
             pathCache.Add(pck, pcv);
         }

         /// <summary>
         /// Keeps the largest failed limit per key. If 10 is stored, a new failure at 15 raises it
         /// to 15, while a failure at 5 leaves 10, which already covers it in
         /// CheckNotFoundPathCache.
         /// </summary>
         static void CacheNotFoundPath(SPos start, SPos end, Player p, MoveCaps caps, MovePath.MovementRestriction mre, float maxTime)
         {
             PathCacheKey pck = new PathCacheKey(start, end, p, caps, mre);
             float oldMaxTime;
             if (notFoundPathCache.TryGetValue(pck, out oldMaxTime))
             {
                 if (maxTime > oldMaxTime)
                 {
                     notFoundPathCache.Remove(pck);
                     notFoundPathCache.Add(pck, maxTime);
                 }
             }
             else
                 notFoundPathCache.Add(pck, maxTime);
         }

         /// <summary>
         /// A hit refreshes LastUsed to the current turn so that PruneCache keeps the entry, and
         /// the caller receives pcv.Path.Clone().
         /// </summary>
         static MovePath GetPathFromCache(SPos start, SPos end, Player p, MoveCaps caps, MovePath.MovementRestriction mre)
         {
             PathCacheKey pck = new PathCacheKey(start, end, p, caps, mre);

             Campaign.PathManager.PathCacheValue pcv = null;
             pathCache.TryGetValue(pck, out pcv);

             if (pcv != null)
             {
                 pcv.LastUsed = (UInt16)Game.CurrentTurn;

                 return pcv.Path.Clone();
             }

             return null;
         }


         /// <summary>
         /// Returns true only when an earlier search for the same key failed under a limit at least
         /// as large as maxTime.
         /// </summary>
         static bool CheckNotFoundPathCache(SPos start, SPos end, Player p, MoveCaps caps, MovePath.MovementRestriction mre, float maxTime)
         {
             PathCacheKey pck = new PathCacheKey(start, end, p, caps, mre);
             float estMaxTime;
             if (notFoundPathCache.TryGetValue(pck, out estMaxTime))
                 if (estMaxTime >= maxTime) return true;
             return false;
         }

         /// <summary>
         /// Nothing happens below 20000 entries. At exactly 20000, the loop does not run, but the
         /// not-found cache is still cleared and the prune is counted. Above 20000, passes remove
         /// entries unused for 30 turns, then 20, 10, 9 and so on down to 1, stopping once the
         /// count is at or under 20000 or the window reaches 0. At turn 100, the first pass removes
         /// entries with LastUsed at or below 70, and the next removes those at or below 80.
         /// </summary>
         private static void PruneCache()
         {
             if (pathCache.Count < maxCacheItems)
                 return;

             // prune according to age
             int unusedTurns = 30;
             while (pathCache.Count > maxCacheItems)
             {
                 // remove paths not used for X turns
                 int oldestTurnSurvived = Game.CurrentTurn - unusedTurns;
                 List<PathCacheKey> toRemove = new List<PathCacheKey>();
                 foreach (PathCacheKey key in pathCache.Keys)
                 {
                     PathCacheValue val = pathCache[key];
                     if (val.LastUsed <= oldestTurnSurvived)
                         toRemove.Add(key);
                 }

                 foreach (PathCacheKey key in toRemove)
                     pathCache.Remove(key);

                 if (unusedTurns > 10)
                     unusedTurns -= 10;
                 else
                 {
                     --unusedTurns;
                     if (unusedTurns == 0) break;
                 }
             }

             // The whole not-found cache is emptied on every prune that gets past the size check.
             notFoundPathCache.Clear();

             ++stats.totalCachePrunes;

         }
         #endregion
         #endregion
     }
}

using System;
using System.Collections;
using System.Collections.Generic;
using Armada2526.CoreTypes;
using System.Diagnostics;
using Array = System.Array;
using System.Drawing;

using Cydato;
using Armada2526.CoreGame;
using Armada2526.Editor;

namespace Armada2526.Campaign
{
    [Serializable]
    class StarMap
    {
        #region Public class structure

        enum defaultSizes { WIDTH = 40, HEIGHT = 30}


        public enum DustLevel {
            None=0, Light, Heavy, NumLevels
        }
        #endregion

        #region Core structures

        List<Star> starList; //List of all stars on the map
        List<Wormhole> wormholeList; //List of all Wormholes on the map
        List<StarMapBackgroundItem> backgroundItems;

        List<SPos> _scanBlockedSquares;
        int _nextStarNumber =1;

        int[,] indexMap; //Mapping co-ordinates to star index

        ushort _width, _height;

        string _name = StringDB.LOC[843];
        bool _edited;
        #endregion

        #region Constructor methods
        public StarMap() : this((ushort)40,(ushort)30)
        {
            /* Create a 40 * 30 star map*/
        }
        /// <summary>
        /// Make a new star map of the given size
        /// </summary>
        public StarMap(ushort w, ushort h) {
            _width = w;
            _height = h;

            indexMap = new int[Width, Height];
            starList = new List<Star>();
            wormholeList = new List<Wormhole>();
            backgroundItems = new List<StarMapBackgroundItem>();

        }
        #endregion

        #region Retrieval methods for getting star or object at a specific position
        /// <summary>
        /// Get the star at specified point.  Return null if none
        /// There will only be one star at a position, as they are placed onto
        /// a useful co-ordinate
        /// </summary>
        /// <param name="x">X coord, null is returned if out of range</param>
        /// <param name="y">Y coord, null is returned if out of range</param>
        /// <returns></returns>
        public Star GetStarAt(int x, int y)
        {
            if (x < 0 || x >= Width || y < 0 || y >= Height) return null;
            int i = indexMap[x, y];
            if ((i & (int)ObjectBits.IndexTypeMask) != (int)ObjectBits.Star)
                return null;
            return starList[i & (int)ObjectBits.IndexMask];
        }
        /// <summary>
        /// Get the star at specified point.  Return null if none
        /// There will only be one star at a position, as they are placed onto
        /// a useful co-ordinate
        /// </summary>
        /// <param name="s">Position on map to check for star</param>
        /// <returns></returns>
        public Star GetStarAt(SPos s)
        {
            return GetStarAt(s.X, s.Y);
        }
        /// <summary>
        /// For a given position return the index of the star at it
        /// </summary>
        /// <param name="pos">A position on the star map</param>
        /// <returns>Index of star there, or -1 if no star</returns>
        public int GetStarIndexAt(SPos pos)
        {
            int i = indexMap[pos.X, pos.Y];
            if ((i & (int)ObjectBits.IndexTypeMask) != (int)ObjectBits.Star) 
                return -1;
            return (i & (int)ObjectBits.IndexMask);
        }
        /// <summary>
        /// Find a star with a certain name
        /// </summary>
        /// <param name="s">Name of the star to search for</param>
        /// <returns>The star object, or null if not found</returns>
        public Star FindStarByName(string s)
        {
            return starList.Find(delegate(Star x) {
                return x.name == s;
            });
        }  
        /// <summary>
        /// Get the nearest star to a certain position.  First check for an
        /// exact match, then start searching.
        /// </summary>
        /// <param name="s">The co-ordinates to search from</param>
        /// <param name="range">Search out this far</param>
        /// <returns>The nearest star in range, or null if none are there</returns>
        public Star GetNearestStar(SPos s, int range) {

            Star ret = GetStarAt(s);
            if (ret != null) return ret;

            // No match, do square search out to range
            int minDist2 = range * range; // Return with 0 when distance2 <= this

            for (int y = s.Y - range; y <= s.Y + range; y++) { // for all yes
                for (int x = s.X - range; x <= s.X + range; x++) { // all the x es
                    int dx = x - s.X;
                    int dy = y - s.Y;
                    int distance2 = dx * dx + dy * dy; // squared distance to the point
                    if (distance2 <= minDist2) {
                        // Is it a point on the map?
                        if (OnMap(new SPos(x, y))) {
                            //  It must have a star on it:
                            if (GetStarAt(x, y) != null) {
                                // We have a new best candidate
                                ret = GetStarAt(x, y);
                                minDist2 = distance2;
                            }
                        }
                    }
                }
            }
            return ret;
        }
        /// <summary>
        /// Get the star with a certain index
        /// </summary>
        /// <param name="i">Index of the star to get</param>
        /// <returns>The star at that index in the star list</returns>
        public Star GetStar(int i) {
            return starList[i];
        }
        /// <summary>
        /// Is a point on the map?
        /// </summary>
        /// <param name="sq">The point to test</param>
        /// <returns>True if it's on the map</returns>
        public bool OnMap(SPos sq)
        {
            if (sq.X < 0 || sq.Y < 0) return false;
            else if (sq.X >= Width || sq.Y >= Height) return false;
            else return true;
        }
        public bool OnMap(Point sq) { return OnMap(new SPos(sq.X, sq.Y)); }

        public bool IsSquareClear(SPos p) { return (GetObjectType(p) == ObjectBits.NoObject); }
        #endregion

        #region Retrieval methods for getting wormholes at a specific position
        /// <summary>
        /// Get the wormhole with a mouth at the specified point
        /// </summary>
        /// <param name="x">X coordinate of the mouth</param>
        /// <param name="y">Y coordinate of the mouth</param>
        /// <returns>The wormhole, or null if there's none there</returns>
        public Wormhole GetWormholeAt(int x, int y) {
            if (x < 0 || x >= Width || y < 0 || y >= Height) return null;
            int i = indexMap[x, y];
            if ((i & (int)ObjectBits.IndexTypeMask) != (int)ObjectBits.WormHole) return null;
            return wormholeList[i & (int)ObjectBits.IndexMask];
        }

        /// <summary>
        /// Get the wormhole with a mouth at the specified point
        /// </summary>
        /// <param name="p">Position of the mouth</param>
        /// <returns>The wormhole, or null if there's none there</returns>
        public Wormhole GetWormholeAt(SPos p)
        {
            return GetWormholeAt(p.X, p.Y);
        }

        #endregion

        #region Retrieval methods for getting areas of dust etc

        /// <summary>
        /// Get the level of dust at a position on the map
        /// </summary>
        /// <param name="pos">The position</param>
        /// <returns>The level</returns>
        public DustLevel GetDustLevel(SPos pos) {
            if ((indexMap[pos.X, pos.Y] & (int)ObjectBits.Dust) == 0) 
                return DustLevel.None;
            else if ((indexMap[pos.X, pos.Y] & ((int)ObjectBits.HeavyDust)) != 0)
                return DustLevel.Heavy;
            else return DustLevel.Light;
        }
        #endregion

        #region Methods for changing the map

        /// <summary>
        /// Clear the map, so we can start from fresh
        /// </summary>
        public void ClearMap() {
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++) indexMap[x, y] = 0;
            starList.Clear();
            wormholeList.Clear();
            backgroundItems.Clear();
            _nextStarNumber = 1;
            Edited = true;
        }

        /// <summary>
        /// Add a star ot the map
        /// </summary>
        /// <param name="s"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        public void AddStar(Star s, int x, int y)  {
            if (s == null) throw new ArgumentNullException("s");
            if (!OnMap(new Point(x, y))) 
                throw new ArgumentException("An attempt was made to add a star with co-ordinates outside the star map");
            if (GetObjectType(x,y) != ObjectBits.NoObject) throw new ArgumentNullException("Attempting to add a star at a position where an object already exists");
            SetObject(x, y, ObjectBits.Star, starList.Count);
            starList.Add(s);
            s.xPos = x;
            s.yPos = y;

        }


        /// <summary>
        /// Create a star at a certain position on the map and return it
        /// </summary>
        /// <param name="x">x coordinate to make the star</param>
        /// <param name="y">y coordinate to make the star</param>
        /// <returns>The newly created star</returns>
        public Star CreateStarAt(int x, int y) {
            Star s = new Star(starList.Count);
            s.name = "Star " + nextStarNumber;    // default name
            nextStarNumber++;
            AddStar(s, x, y);
            return s;
        }

        /// <summary>
        /// Remove a star from the map at a certain position
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        public void RemoveStarAt(int x, int y) {
            if (!OnMap(new Point(x, y))) 
                throw new ArgumentException("An attempt was made to remove a star with co-ordinates outside the star map");
            if (GetObjectType(x, y) != ObjectBits.Star) return;
            int i = GetObjectIndex(x, y);
            starList.RemoveAt(i);
            // We have messed up the indexes on the other stars.  Fix them up:
            for (int id = i; id < starList.Count; id++) {
                starList[id].Index -= 1;
            }
            SetObject(x, y, ObjectBits.NoObject, 0);    // null
            for (int ix = 0; ix < _width; ix++) {
                for (int iy = 0; iy < _height; iy++) {
                    if (GetObjectType(ix, iy) == ObjectBits.Star) {
                        int itemIndex = GetObjectIndex(ix, iy);
                        if (itemIndex > i) {
                            SetObject(ix, iy, ObjectBits.Star, itemIndex-1);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Add a wormhole given the co-ordinates and stability values
        /// </summary>
        /// <param name="p1">Position of wormhole mouth 1</param>
        /// <param name="p2">Position of wormhole mouth 2</param>
        /// <param name="level">Stabilized</param>
        /// <param name="unstable">Unstable</param>
        public void AddWormhole(SPos p1, SPos p2, int level, bool unstable){

            Wormhole wh = new Wormhole(p1, p2, wormholeList.Count, level, unstable);
            AddWormhole(wh);
        }
        /// <summary>
        /// Add a wormhole given a wormhole object (editor mode)
        /// </summary>
        /// <param name="wh">The wormhole object</param>
        public void AddWormhole(Wormhole wh) {
            SPos pos1 = wh.Mouth1;
            SPos pos2 = wh.Mouth2;
            int i = wormholeList.Count;
            wormholeList.Add(wh);
            SetObject(pos1.X, pos1.Y, ObjectBits.WormHole, i);
            SetObject(pos2.X, pos2.Y, ObjectBits.WormHole, i);
        }


        /// <summary>
        /// Remove a wormhole from the map
        /// </summary>
        /// <param name="w">The wormhole to remove</param>
        public void RemoveWormhole(Wormhole w) {
            int i = GetObjectIndex(w.Mouth1);
            wormholeList.Remove(w);
            SetObject(w.Mouth1.X, w.Mouth1.Y, ObjectBits.NoObject, 0);
            SetObject(w.Mouth2.X, w.Mouth2.Y, ObjectBits.NoObject, 0);
            for (int ix = 0; ix < _width; ix++) {
                for (int iy = 0; iy < _height; iy++) {
                    if (GetObjectType(ix, iy) == ObjectBits.WormHole) {
                        int itemIndex = GetObjectIndex(ix, iy);
                        if (itemIndex > i) {
                            SetObject(ix, iy, ObjectBits.WormHole, itemIndex-1);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Add a blueprint for a nebula or similar to the background of the map
        /// </summary>
        /// <param name="te"></param>
        /// <param name="pos"></param>
        public void AddBackgroundItem(TextureElement te, SPos pos, float depth, float scale)
        {
            StarMapBackgroundItem bmi = new StarMapBackgroundItem(te, pos, depth, scale);
            backgroundItems.Add(bmi);
        }

        /// <summary>
        /// Add a background image which is a dust cloud.  The way it works is that
        /// the image is scanned for patterns of complete transparency and when such
        /// are found, it places dust on the corresponding locations on the GalaxyMap
        /// starMap.
        /// </summary>
        public void AddDustArea(TextureElement te, SPos pos)
        {
            StarMapBackgroundItem bmi = new StarMapBackgroundItem(te, pos, 1.0f, 0.5f);
            backgroundItems.Add(bmi);
            SetDustDensityOnMap(bmi);
        }

        static List<DustAreaDescription> dustAreaDescriptions = new List<DustAreaDescription>();

        /// <summary>
        /// When we remove dust, we reset the map, then put all dusty areas back onto
        /// the map.
        /// </summary>
        /// <param name="bi">The dust item to remove</param>
        public void RemoveDustArea(StarMapBackgroundItem bi)
        {
            backgroundItems.Remove(bi);
            DustAreaDescription da = GetDustDensityMap(bi.TextureElement);
            SPos p = bi.Pos;
            byte[,] b = ((p.Y & 1) == 1) ? da.OddLineDensity : da.EvenLineDensity;
            for (int y = 0; y <= b.GetUpperBound(1); y++)
            {
                int dx = 0;
                if (p.Y.IsEven() && y.IsOdd())
                    dx = -1;
                for (int x = 0; x <= b.GetUpperBound(0); x++)
                {
                    SPos pt = new SPos(x + p.X + dx, y + p.Y);
                    if (OnMap(pt))
                        SetDustLevel(pt, DustLevel.None);
                }
            }
            // Re-add all dust items (so they can overlap)
            foreach (StarMapBackgroundItem bi_ in BackgroundItems)
            {
                if (bi_.IsDust)
                    SetDustDensityOnMap(bi_);
            }
        }

        private DustAreaDescription GetDustDensityMap(TextureElement te)
        {
            DustAreaDescription da = dustAreaDescriptions.Find(delegate(DustAreaDescription d1) { return d1.TextureElement == te; });
            if (da == null) {
                da = new DustAreaDescription(te);
                dustAreaDescriptions.Add(da);
            }
            return da;
        }

        private void SetDustDensityOnMap(StarMapBackgroundItem bi)
        {
            DustAreaDescription da = GetDustDensityMap(bi.TextureElement);
            SPos p = bi.Pos;
            // Line up all dust stuff at same offset to grid, even if the items are different positions
            byte[,] b = ((p.Y & 1) == 1) ? da.OddLineDensity : da.EvenLineDensity; 

            for (int y = 0; y <= b.GetUpperBound(1); y++)
            {
                int dx = 0;
                if (p.Y.IsEven() && y.IsOdd())
                    dx = -1;    // Can't be bothered with calculating this inside
                for (int x = 0; x <= b.GetUpperBound(0); x++)
                {
                    int v=b[x,y];
                    DustLevel d;
                    if (v < 128) { if (v < 64) d = DustLevel.None; else d= DustLevel.Light; }
                    else d=DustLevel.Heavy;
                    SPos pt = new SPos(x + p.X + dx, y + p.Y);
                    if ((d!=DustLevel.None) && OnMap(pt))
                        SetDustLevel(pt, d);
                }
            }
        }

        #endregion

        #region Set start positions and additional properties

        /// <summary>
        /// For a list of players, create potential good start positions
        /// </summary>
        /// <param name="players">An array of players</param>
        /// <param name="forceNormal">Force the start position to be Normal</param>
        /// <returns>An array of stars, one for each player with a start position, and null for those that don't</returns>
        public Star[] CreateRandomStartPositions(List<NewGame.NewPlayer> players, bool forceNormal)
        {
            Random rand = Armada.GameRandom;
            int numStarts = 0;
            foreach (NewGame.NewPlayer p in players) {
                if (p.faction.HomePlanet && !p.faction.StartDormant && p.faction.Colonies[0].RandomStartPos)
                    numStarts++;
            }
            if (numStarts == 0) {
                // Nothing requires randomisation
                return new Star[players.Count];
            }

            int NUM_ATTEMPTS = 1000 / numStarts;
            Star[] bestArray = null;
            double bestScore = double.MinValue;

            for (int attempt = 0; attempt < NUM_ATTEMPTS; attempt++)
            {
                Star[] candArray = CreateCandidateStartPositions(players, rand, forceNormal);
                if (candArray == null) return null; // Can't make a valid map

                double candScore = EvaluateStartingPosition(candArray, players); // computationally expensive...
                if (candScore > bestScore && candArray != null)
                {
                    
                    bestScore = candScore;
                    bestArray = candArray;
                }
            }

            Trace.Assert(bestArray != null, StringDB.LOC[842]);
            return bestArray;
        }


        /// <summary>
        /// Evaluation function for a starting position array to allow us to
        /// choose the best set of start positions.  
        /// Evaluates to +Inf if no impact, falling to zero when positions are 
        /// very close
        /// </summary>
        class ScoreHelper
        {
            public Star star;
            public int nearestPlayer;
            public int distance;
            public int secondDistance;

            public ScoreHelper(Star s, int player, int d)
            {
                star = s;
                nearestPlayer = player; distance = d; secondDistance = int.MaxValue;
            }
        }
        private double EvaluateStartingPosition(Star[] position, List<NewGame.NewPlayer> players)
        {
            int numPlayers = players.Count;
            List<ScoreHelper> st = new List<ScoreHelper>();

            // Which of the empty planets are closest to which players?
            foreach (Star s in starList) {
                if (s.planetType.isValid && s.Colony==null) {
                    if (!Array.Exists<Star>(position, delegate(Star x) { return x == s; })) // Not already a home planet

                    {
                        ScoreHelper ms = null;
                        // Find the nearest player
                        for (int i=0; i<position.Length; i++)
                        {
                            
                            if (position[i]!=null) {
                                // Find the closest star
                                Star p = position[i];
                                int d = MovementDistance(p.Pos, s.Pos);
                                if (d <= 24) {

                                    if (ms == null) { ms = new ScoreHelper(s, i, d); st.Add(ms); }
                                    else if (d < ms.distance) {

                                        ms.nearestPlayer = i;
                                        ms.secondDistance = ms.distance;
                                        ms.distance = d;
                                    }
                                    else if (d < ms.secondDistance) {
                                        ms.secondDistance = d;
                                    }

                                }
                            }
                        }
                    }
                }
            }

            double minScore = double.MaxValue;
            double maxScore = double.MinValue;
            // Get the worst score for any player (the minimum)
            for (int p = 0; p<position.Length; p++)
            {
                if (position[p] != null) {
                    double playerScore = 0;

                    // Score the production score of the player's home planet
                    Star ps = position[p];
                    HabitatType h = players[p].faction.Race.Habitat;
                    double h1 = 1 + ps.planetType.GetAverageHabitability(h);

                    switch (ps.Quality) {
                        case Star.QualityType.Poor: h1 /= 2; break;
                        case Star.QualityType.Rich: h1 *= 2; break;
                        case Star.QualityType.VeryRich: h1 *= 3; break;
                    }
                    playerScore += h1 * 2;   // Our home star
                    foreach (ScoreHelper ms in st) 
                    {
                        if (ms.nearestPlayer == p) {
                            double h2 = 2 * (1 + ms.star.planetType.GetAverageHabitability(h));
                            switch (ms.star.Quality) {
                                case Star.QualityType.Poor: h2 /= 2; break;
                                case Star.QualityType.Rich: h2 *= 2; break;
                                case Star.QualityType.VeryRich: h2 *= 3; break;
                            }

                            int id = (ms.distance+3)/4;
                            h2 /= id;
                            
                            if (ms.secondDistance != int.MaxValue) {
                                // Compare distance to our planet vs the nearest enemy planet
                                float ratio = 1 - (float)(ms.distance) / (float)ms.secondDistance;
                                if (ratio < 0.3f) // linear scale starting at 33%, and zero at 0%
                                    h2 = h2 * ratio;
                            }

                            playerScore += h2;          // And planets close by
                        }
                    }

                    // Now move a few stars away to make sure we don't cluster too much
                    foreach (Star s in position) {
                        if (s!=position[p] && s!=null) {
                            // Distance from player star
                            int d = MovementDistance(position[p].Pos, s.Pos);
                            if (d < 16)
                                playerScore *= d / 16f;
                        }
                    }

                    
                    if (playerScore > maxScore) maxScore = playerScore;
                    if (playerScore < minScore) minScore = playerScore;
                }
            }

            double ret = (minScore * minScore) / maxScore;
            return ret;
        }

        /// <summary>
        /// Create a potential starting position for each player, trying first to
        /// get the one they requested if it's free
        /// </summary>
        /// <param name="players">The list of NewPlayers for the game</param>
        /// <param name="rand">Random number generator</param>
        /// <param name="forceNormal">Force to have Normal star quality</param>
        /// <returns></returns>
        private Star[] CreateCandidateStartPositions(List<NewGame.NewPlayer> players, Random rand, bool forceNormal)
        {

            int numPlayers = players.Count;
            Star[] starArray = new Star[numPlayers]; // One for each player
            for (int i = 0; i < numPlayers; i++) {
                NewGame.NewPlayer p = players[i];
                if (!p.faction.StartDormant && p.faction.HomePlanet && !p.faction.Colonies[0].RandomStartPos)
                    starArray[i] = GetStarAt(p.faction.Colonies[0].GetPos());
            }
            for (int j = 0; j < numPlayers; j++) {
                if (!players[j].faction.StartDormant && players[j].faction.HomePlanet && starArray[j] == null) {
                    // Find one to be happy with for this lot
                    const int maximumLargenessRequired = 5;
                    HabitatType h = players[j].faction.Race.Habitat;
                    // only get non-null star types
                    List<Star> starOK = new List<Star>();
                    foreach (Star s in starList) {
                        if (s.planetType.isValid && s.Colony == null) {
                            if (s.Quality == Star.QualityType.Normal || !forceNormal) {
                                if (s.planetType.GetAverageHabitability(h) > maximumLargenessRequired) {   // 1/4 are better than this
                                    starOK.Add(s);
                                }
                            }
                        }
                    }
                    bool contends; // Check an arbitrary rejection criteria 
                    do {
                        if (starOK.Count == 0) return null;
                        int index = rand.Next(starOK.Count);
                        Star star = starOK[index];
                        starArray[j] = star;
                        contends = false;
                        // If any of the players had already chosen this star, choose another
                        for (int k = 0; k < numPlayers; k++) {
                            if (k != j && starArray[k] == star) {
                                contends = true;
                                starOK.Remove(star);
                                break;
                            }
                        }
                    } while (contends);
                }
            }
            return starArray;
        }


        /// <summary>
        /// Set random items after loading a map file
        /// </summary>
        public void GenerateRandomItems()
        {
            Random rand = Armada.GameRandom;

            RandomList<uint> rl = StarMapGenerator.GetStarTypePicklist(rand);
            foreach (Star s in starList) {

                if (s.starType.random) StarMapGenerator.SetRandomStarType(s, rl);
                if (s.planetType.random) StarMapGenerator.SetRandomPlanetType(s, rand);
                if (s.Quality == Star.QualityType.Random) 
                    StarMapGenerator.SetRandomQuality(s, rand);
                if (s.asteroidBelt == Star.TriState.RANDOM) StarMapGenerator.SetRandomAsteroidBelt(s, rand);
                if (s.ortCloud == Star.TriState.RANDOM) StarMapGenerator.SetRandomOrtCloud(s, rand);

            }
            SystemFeature.SetRandomFeatures(Stars());
        }
        #endregion

        #region Support methods

        /// <summary>
        /// Work out the movement distance of a ship moving between squares
        /// </summary>
        /// <param name="origin">Its origin position</param>
        /// <param name="destination">Its destination</param>
        /// <returns>It's movement distance</returns>
        public int MovementDistance(SPos origin, SPos destination)
        {
            
            return StarMap.DistanceInSquares(origin,destination);

        }

        /// <summary>
        /// Trace: the index in the star list of each star is stored in its object so that it only takes one memory access
        /// to find it.  This is critical as some of the star array access code is in the inner loop of the path-finding.
        /// If this star doesn't match the one requested on the map, trace a warning.  This ought to remain turned on for a bit until
        /// it is certain there are no issues
        /// </summary>
        public void VerifyMap() {
            for (int i = 0; i < starList.Count; i++) {
                Star s = starList[i];
                Trace.Assert(s.Index == i, "Star has wrong index at pos " + i + " in star list");
                Trace.Assert(GetObjectIndex(s.Pos.X, s.Pos.Y) == s.Index, "Wrong index on map for " + s.name);
                if (s.Index != i) s.Index = i; // Fix it
            }
        }

        /// <summary>
        /// Tell the starmap that star feature generation has been completed.
        /// </summary>
        public void FeatureGenerationComplete()
        {
            if (_scanBlockedSquares == null) _scanBlockedSquares = new List<SPos>();
            _scanBlockedSquares.Clear();
            foreach (Star s in starList)
            {
                foreach (SystemFeature f in s.DiscoveredFeatures)
                    foreach (SystemFeature.Effect e in f.Effects)
                    {
                        if (e.Type == SystemFeature.EffectType.Dust)
                            SetDustLevel(s.Pos, DustLevel.Heavy);
                        else if (e.Type == SystemFeature.EffectType.ScanBlock)
                            _scanBlockedSquares.Add(s.Pos);
                    }
                if (s.starType.ScanBlocker)
                    _scanBlockedSquares.Add(s.Pos);
            }
        }

        #endregion

        #region Properties


        public ushort Width {
            get { return _width; }
            set{_width=value;}
        }

        public ushort Height {
            get { return _height; }
            set { _height = value; }
        }

        /// <summary>
        /// For naming purposes, add a star (Star 4) and keep track of the numbers
        /// </summary>
        public int nextStarNumber {
            get { return _nextStarNumber; }
            set { _nextStarNumber = value; }
        }

        /// <summary>
        /// Get or set the name of the map
        /// </summary>
        public string Name {
            get { return _name; }
            set { _name = value; }
        }
        /// <summary>
        /// Indicate whether the map has been edited
        /// </summary>
        public bool Edited {
            get { return _edited; }
            set { _edited = value; }
        }

        /// <summary>
        /// Return number of stars in map
        /// </summary>
        public int NumStars {
            get { return starList.Count; }
        }

        /// <summary>
        /// Get the list of background items (nebula etc)
        /// </summary>
        public List<StarMapBackgroundItem> BackgroundItems {
            get { return backgroundItems; }
        }
        /// <summary>
        /// Get the list of wormholes
        /// </summary>
        public List<Wormhole> Wormholes {
            get { return wormholeList; }
        }

        /// <summary>
        /// Get a list of squares that have been scan-blocked by discovered effects
        /// </summary>
        public List<SPos> ScanBlockedSquares {
            get { 
                if (_scanBlockedSquares==null) FeatureGenerationComplete();
                return _scanBlockedSquares; }
        }
        #endregion

        #region Methods for retrieving blocks of items
        /// <summary>
        /// Return the stars in a certain rectangle
        /// </summary>
        /// <param name="r">Rectangle to search</param>
        /// <returns>IEnumerator to get all the stars</returns>
        public IEnumerable StarsInRectangle(Rectangle r) {
            if (r.X < 0) r.X = 0;
            if (r.Y < 0) r.Y = 0;
            if (r.Right > Width) r.Width -= r.Right - Width;
            if (r.Bottom > Height) r.Height -= r.Bottom - Height;
            for (int i = r.X; i < r.X +r.Width; i++) {
                for (int j = r.Y; j < r.Y + r.Height; j++) {
                    int obj = indexMap[i, j];
                    if ((obj & (int)ObjectBits.IndexTypeMask) == (int)ObjectBits.Star)
                        yield return starList[obj & (int)ObjectBits.IndexMask];
                }
            }
        }

        /// <summary>
        /// Return all the stars
        /// </summary>
        /// <returns>IEnumerator to get all the stars</returns>
        public IEnumerable<Star> Stars() {
            foreach (Star s in starList) {
                yield return s;
            }
        }
        /// <summary>
        /// Return the wormholes in a certain rectangle
        /// </summary>
        /// <param name="r">Rectangle to search</param>
        /// <returns>IEnumerator to get the wormholes</returns>
        public IEnumerable WormholesInRectangle(Rectangle r)
        {
            if (r.X < 0) r.X = 0;
            if (r.Y < 0) r.Y = 0;
            if (r.Right > Width) r.Width -= r.Right - Width;
            if (r.Bottom > Height) r.Height -= r.Bottom - Height;
            for (int i = r.X; i < r.X + r.Width; i++)
            {
                for (int j = r.Y; j < r.Y + r.Height; j++)
                {
                    int obj = indexMap[i, j];
                    if ((obj & (int)ObjectBits.IndexTypeMask) == (int)ObjectBits.WormHole)
                        yield return wormholeList[obj & (int)ObjectBits.IndexMask];
                }
            }
        }
        #endregion

        #region Star Map Object Bits
        enum ObjectBits
        {
            FlagMask=0x7 << 28,
            Dust=3<<28,
            LightDust=1<<28,
            HeavyDust=2<<28,
            NoObject=0x0,
            Star=0x1 << 24,
            WormHole=0x2 << 24,
            IndexTypeMask=0xf000000,
            IndexMask=0xffffff,
            
        }
        #endregion

        #region distance in squares routine
        /// <summary>
        /// Get the distance between two squares on a map.  Rows are offset alternately, so
        /// when the squares are an odd number of rows apart the horizontal distance is
        /// corrected by one depending on the row of the start square and the direction of travel.
        /// </summary>
        /// <param name="p1">The square the ship is in</param>
        /// <param name="p2">The destination move square</param>
        /// <returns>The movement distance the ship must use to go from A-> square along the most direct path</returns>
        public static int DistanceInSquares(SPos p1, SPos p2)
        {
            int dij = Math.Abs(p2.X - p1.X);
            int dji = Math.Abs(p2.Y - p1.Y);
            dij -= (dji / 2);
            // If the squares being compared aren't in general alignment, then we need to compensate for sub-octile issues:
            if ((dji & 1) == 1)
            {
                if ((p1.Y & 1) == 1)
                {
                    if (p2.X > p1.X) dij -= 1;
                }
                else
                {
                    if (p2.X < p1.X) dij -= 1;
                }
            }
            if (dij < 0) dij = 0;
            return dij + dji;
        }
        #endregion

        #region Class member methods

        /// <summary>
        /// Load a map from the file system and return into StarMap object
        /// </summary>
        /// <param name="fileName">Name of the starMap file</param>
        /// <returns>A StarMap object for use by the game</returns>
        public static StarMap LoadMap(string fileName)
        {
            System.IO.Stream fd;
            StarMap ret = null;
            try {
                fd = System.IO.File.OpenRead(fileName);
            }
            catch (Exception)
            {
                return null;
            }

            try {
                System.Runtime.Serialization.IFormatter bf = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                bf.Binder = Cydato.GameDataBinder.Instance;
                ret = (StarMap)bf.Deserialize(fd);
            }
            catch {
                ret = null;		// In case it was corrupted as it was loading
            }
            finally {
                fd.Close();
            }

            return ret;
        }
        #endregion

        #region Internal methods to access star map raw values
        private int GetObjectIndex(int x, int y)
        {
            return (indexMap[x, y] & (int)ObjectBits.IndexMask);
        }

        private int GetObjectIndex(SPos p)
        {
            return (indexMap[p.X, p.Y] & (int)ObjectBits.IndexMask);
        }

        private void SetObject(int x, int y, ObjectBits objectType, int index)
        {
            int flags = indexMap[x, y] & 0x70000000;        // Preserve flags
            indexMap[x, y] = flags | (int)objectType | index;
        }
        private ObjectBits GetObjectType(int x, int y)
        {
            return (ObjectBits)(indexMap[x, y] & (int)ObjectBits.IndexTypeMask);
        }
        private ObjectBits GetObjectType(SPos p)
        {
            return (ObjectBits)(indexMap[p.X, p.Y] & (int)ObjectBits.IndexTypeMask);
        }


        /// <summary>
        /// Set the dust level at a position on the map
        /// </summary>
        /// <param name="p">The desired position</param>
        /// <param name="level">The dust level</param>
        private void SetDustLevel(SPos p, DustLevel level) {
            indexMap[p.X, p.Y] &= ~(int)ObjectBits.Dust;
            switch (level) {
                case DustLevel.Heavy:
                    indexMap[p.X, p.Y] |= (int)ObjectBits.HeavyDust;
                    break;
                case DustLevel.Light:
                    indexMap[p.X, p.Y] |= (int)ObjectBits.LightDust;
                    break;
                case DustLevel.None: break;
               
            }
        }

        #endregion
    }
}

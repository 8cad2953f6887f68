/*
 * Lets a user pick an algorithm, a density and a random-planets option in a modal dialog, then
 * fills the StarMap given to the constructor with stars, scenery, dust, wormholes and system
 * features. Generate clears the map and fills the shared probs grid with a per-square star chance:
 * border and background values first, then the algorithm's chance inside the borders. It then
 * scans that grid placing stars, zeroing chances near each new one. Scenery and dust then spend a
 * per-pass area budget, wormholes join clear squares, and features come last. The density setter
 * recomputes the probabilities, so density must be set, as SetDefaultParams does, before Generate.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.Campaign;
using Armada2526.CampaignUI;

namespace Armada2526.Editor
{
	/// <summary>
	/// Edits the StarMap passed in place; it keeps no copy, so every Generate call overwrites that
	/// map's contents.
	/// </summary>
	internal class StarMapGenerator : System.Windows.Forms.Form
	{
        private System.Windows.Forms.RadioButton radioButton1;
        private System.Windows.Forms.RadioButton radioButton2;
        private System.Windows.Forms.RadioButton radioButton3;
        private System.Windows.Forms.RadioButton radioButton4;
        private System.Windows.Forms.RadioButton radioButton5;
        private System.Windows.Forms.RadioButton radioButton6;
        private System.Windows.Forms.RadioButton radioButton7;
        private System.Windows.Forms.RadioButton radioButton8;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Button button2;
        private System.Windows.Forms.CheckBox randomPlanetsCheckBox;

        private int _xBorder;
        private int _yBorder;
        private float _backProb;
        private float _borderBackProb;
        private float _starProb;
        private Algorithm _algorithm;
        private Density _density;
        private bool _randomPlanets;

        /// <summary>
        /// FIRST and LAST are aliases of real values, not extra members, so a switch on them lands
        /// in the VERY_SPARSE or VERY_DENSE case.
        /// </summary>
        public enum Density {VERY_SPARSE, SPARSE, NORMAL, DENSE, VERY_DENSE, FIRST = VERY_SPARSE, LAST = VERY_DENSE};
        /// <summary>
        /// As with Density, FIRST and LAST alias CONSTANT and DENSE_IN_CENTRE2.
        /// </summary>
        public enum Algorithm {CONSTANT, DENSE_IN_CENTRE, DENSE_IN_CENTRE2, FIRST = CONSTANT, LAST = DENSE_IN_CENTRE2};

        StarMap sMap;
        /// <summary>
        /// Width and height are read once in the constructor and size the probs grid, so the grid
        /// matches the map's size at that moment.
        /// </summary>
        int width;
        int height;
        Random rand;
        /// <summary>
        /// Per-square star chance indexed [x, y], allocated once and rebuilt on every Generate
        /// call.
        /// </summary>
        float[,] probs;
        /// <summary>
        /// Star type picklist built by SetDefaultParams from the non-random star types;
        /// AddRandomStar picks from it for each new star.
        /// </summary>
        Cydato.RandomList<uint> sList;

        
        
        // Generator rules
        double wormholeDensity;    // wormholes per square
        /// <summary>
        /// GenerateWormholes rejects a second endpoint whose DistanceInSquares from the first is
        /// below this.
        /// </summary>
        int minWormholeLength;    // minimum in squares
        // end


        
        private System.ComponentModel.IContainer components;

        public StarMapGenerator(StarMap s)
        {
            // Controls must exist before ShowAndGenerate copies the current settings into them.
            InitializeComponent();

            sMap = s;
            width = sMap.Width;
            height = sMap.Height;
            rand = new Random();
            probs = new float[width, height];

            // Runs after width, height and rand are set, because the border sizes derive from the
            // map size and the picklist uses rand.
            SetDefaultParams();
        }

        public void SetDefaultParams()
        {
            // Borders are a twentieth of the map, capped at 5: a 60-wide map gets 3, a 200-wide
            // map 5, and a map under 20 wide gets 0.
            xBorder = Math.Min(5, width/20);
            yBorder = Math.Min(5, height/20);
            algorithm = Algorithm.CONSTANT;
            // Goes through the density setter, which calls SetDensities and so fills starProb,
            // backProb and borderBackProb.
            density =  Density.NORMAL;
            sList = GetStarTypePicklist(rand);
            wormholeDensity = 0.0006;
            minWormholeLength = 15;
        }

        /// <summary>
        /// Two passes over the star types: the first counts those not flagged random to size the
        /// list, the second adds each one's index with its creationChance. Types flagged random
        /// never enter the list.
        /// </summary>
        public static Cydato.RandomList<uint> GetStarTypePicklist(Random starRand)
        {
            int nstars = 0;
            // Count them
            foreach (Star.StarType st in Star.StarType.items)
            {
                if (!st.random)
                {
                    ++nstars;
                }
            }

            Cydato.RandomList<uint> rList = new Cydato.RandomList<uint>(nstars, starRand);

            foreach (Star.StarType st in Star.StarType.items)
            {
                if (!st.random)
                {
                    rList.AddItem(st.index, st.creationChance);
                }
            }
            return rList;
        }

        /// <summary>
        /// Copies the current algorithm, density and random-planets setting into the controls,
        /// shows the form modally, and regenerates only if it was not cancelled.
        /// </summary>
        public void ShowAndGenerate()
        {
            // Set up form
            switch (algorithm)
            {
            case Algorithm.CONSTANT:
                radioButton1.Checked = true;
                break;
            case Algorithm.DENSE_IN_CENTRE:
                radioButton2.Checked = true;
                break;
            case Algorithm.DENSE_IN_CENTRE2:
                radioButton3.Checked = true;
                break;
            }

            switch (density)
            {
            case Density.VERY_SPARSE:
                radioButton4.Checked = true;
                break;
            case Density.SPARSE:
                radioButton5.Checked = true;
                break;
            case Density.NORMAL:
                radioButton6.Checked = true;
                break;
            case Density.DENSE:
                radioButton7.Checked = true;
                break;
            case Density.VERY_DENSE:
                radioButton8.Checked = true;
                break;
            }

            randomPlanetsCheckBox.Checked = randomPlanets;

            DialogResult r;
            // Show form
            try
            {
                this.Enabled = true;
                r = ShowDialog();
            }
            catch { r = DialogResult.Cancel; }

            if (r == DialogResult.Cancel) return;

            // Set up params
            density = radioButton4.Checked? Density.VERY_SPARSE:
                      radioButton5.Checked? Density.SPARSE:
                      radioButton6.Checked? Density.NORMAL:
                      radioButton7.Checked? Density.DENSE:
                      radioButton8.Checked? Density.VERY_DENSE:
                        Density.NORMAL;

            // With no algorithm button checked, CONSTANT is used.
            algorithm = radioButton1.Checked? Algorithm.CONSTANT:
                        radioButton2.Checked? Algorithm.DENSE_IN_CENTRE:
                        radioButton3.Checked? Algorithm.DENSE_IN_CENTRE2:
                        Algorithm.CONSTANT;

            randomPlanets = randomPlanetsCheckBox.Checked;

            // Generate
            Generate();
        }

        public void Generate()
        {
            // The order below matters. SetBackgroundProbs must come first because the dense-centre
            // algorithms add onto its values while CONSTANT overwrites them. Stars come from the
            // finished grid, and wormholes are searched after stars and scenery are placed, so the
            // clear-square test sees them.
            sMap.ClearMap();
            SetBackgroundProbs();

            switch (algorithm)
            {
                case Algorithm.CONSTANT:
                    ConstantAlgorithm();
                    break;
                case Algorithm.DENSE_IN_CENTRE:
                    DenseInCentreAlgorithm();
                    break;
                case Algorithm.DENSE_IN_CENTRE2:
                    DenseInCentre2Algorithm();
                    break;
            }

            GenerateFromProbs();

            GenerateBackgroundItems();

            GenerateWormholes();

            // Features are assigned after all stars exist, over the full star list.
            SystemFeature.SetRandomFeatures(sMap.Stars());
        }

        public static void SetRandomQuality(Star s, Random rand)
        {
            // Reads s.starType, so the star's type has to be chosen first, as AddRandomStar does.
            uint q = s.starType.QualityChanceList.Pick();

            s.Quality = (Star.QualityType)q;
        }

        public static void SetRandomAsteroidBelt(Star s, Random rand)
        {
            // rand.Next(100) yields 0 to 99, so the chance acts as a percentage. A chance of 30
            // gives YES for 30 of the 100 values, 0 never does, and 100 or more always does.
            s.asteroidBelt = (rand.Next(100) < s.starType.asteroidBeltChance)? Star.TriState.YES : Star.TriState.NO;
        }

        public static void SetRandomOrtCloud(Star s, Random rand)
        {
            s.ortCloud = (rand.Next(100) < s.starType.ortCloudChance)? Star.TriState.YES : Star.TriState.NO;
        }

        public static void SetRandomPlanetType(Star s, Random rand)
        {
            // Like SetRandomQuality, this depends on the star type already being set.
            uint pt = s.starType.planetCreationChanceList.Pick();

            s.planetTypeIndex = (int)pt;
        }


        public static void SetRandomStarType(Star s, Cydato.RandomList<uint> rList)
        {
            s.starTypeIndex = (int)rList.Pick();
        }

        public static string DensityName(Density d)
        {
            // Names come from the localized string table. Any other value, such as a cast integer,
            // returns "Unknown".
            switch (d)
            {
                case Density.VERY_SPARSE:   return Cydato.StringDB.LOC[185];
                case Density.SPARSE:        return Cydato.StringDB.LOC[183];
                case Density.NORMAL:        return Cydato.StringDB.LOC[182];
                case Density.DENSE:         return Cydato.StringDB.LOC[181];
                case Density.VERY_DENSE:    return Cydato.StringDB.LOC[184];
                default:                    return "Unknown";
            }
        }

        public static string AlgorithmName(Algorithm a)
        {
            switch (a)
            {
                case Algorithm.CONSTANT:        return Cydato.StringDB.LOC[186];
                case Algorithm.DENSE_IN_CENTRE: return Cydato.StringDB.LOC[187];
                case Algorithm.DENSE_IN_CENTRE2: return Cydato.StringDB.LOC[188];
                default:                        return "Unknown";
            }
        }

        public int xBorder
        {
            get
            {
                return _xBorder;
            }
            set
            {
                _xBorder = value;
            }
        }

        public int yBorder
        {
            get
            {
                return _yBorder;
            }
            set
            {
                _yBorder = value;
            }
        }

        public float backProb
        {
            get
            {
                return _backProb;
            }
            set
            {
                _backProb = value;
            }
        }

        public float borderBackProb
        {
            get
            {
                return _borderBackProb;
            }
            set
            {
                _borderBackProb = value;
            }
        }

        public float starProb
        {
            get
            {
                return _starProb;
            }
            set
            {
                _starProb = value;
            }
        }

        public Algorithm algorithm
        {
            get
            {
                return _algorithm;
            }
            set
            {
                _algorithm = value;
            }
        }

        /// <summary>
        /// The only property with a side effect: setting it rewrites starProb, backProb and
        /// borderBackProb through SetDensities.
        /// </summary>
        public Density density
        {
            get
            {
                return _density;
            }
            set
            {
                _density = value;
                SetDensities();
            }
        }
        
        public bool randomPlanets
        {
            get
            {
                return _randomPlanets;
            }
            set
            {
                _randomPlanets = value;
            }
        }

        //=====================
        // Protected methods
        //=====================

        protected void SetBackgroundProbs()
        {
            // Fills every square. With height 100 and yBorder 5, rows 0–4 and 96–99 get
            // borderBackProb. Other rows get borderBackProb in the first and last xBorder columns
            // and backProb between them.
            for (int y = 0; y < height; ++y)
            {
                if (y < yBorder || y > height - yBorder)
                {
                    for (int x = 0; x < width; ++x)
                    {
                        probs[x, y] = borderBackProb;
                    }
                }
                else
                {
                    int x = 0;
                    for (; x < xBorder; ++x)
                    {
                        probs[x, y] = borderBackProb;
                    }
                    for (; x < width - xBorder; ++x)
                    {
                        probs[x, y] = backProb;
                    }
                    for (; x < width; ++x)
                    {
                        probs[x, y] = borderBackProb;
                    }
                }
            }
        }

        //----------------------
        // Everything depends in
        // a beautiful way on
        // this one..
        protected void GenerateFromProbs()
        {
            // Currently only generates downwards
            for (int y = 0; y < height; ++y)
            {
                // Scans rows top to bottom, left to right. ReduceProbabilities only zeroes squares
                // to the right or below, so each suppression reaches squares not yet visited.
                for (int x = 0; x < width; ++x)
                {
                    double r = rand.NextDouble();
                    // r is in [0, 1), so a square with chance 0.026 gets a star about 26 times in
                    // 1000, and a zeroed square never does.
                    if (r < probs[x, y])
                    {
                        AddRandomStar(x, y, sList);

                        ReduceProbabilities(x, y);
                    }
                }
            }
        }
        //--------------------------

        protected void ReduceProbabilities(int x, int y)
        {
            // Zeroes the six squares to the right on the same row, x+1 to x+6.
            SPos p = new SPos(x+1, y);

            // Right
            for (int ii = 0; ii < 6; ++ii)
            {
                SetProbs(p, 0.0f);
                ++p.X;
            }

            // Bottom 2
            if (Cydato.Utils.IsEven(y))
            {
                SPos p2 = new SPos(x-1, y+1);
                SPos p3 = new SPos(x, y+1);

                for (int ii = 0; ii < 3; ++ii)
                {
                    SetProbs(p2, 0.0f);
                    SetProbs(p3, 0.0f);
                    ++p2.Y;
                    ++p3.Y;
                    ++p3.X;
                    SetProbs(p2, 0.0f);
                    SetProbs(p3, 0.0f);
                    ++p2.Y;
                    ++p3.Y;
                    --p2.X;
                }
            }
            else
            {
                // The odd-row mirror: the cursors start at x and x+1 on row y+1 and spread out
                // over the same six rows.
                SPos p2 = new SPos(x, y+1);
                SPos p3 = new SPos(x+1, y+1);

                for (int ii = 0; ii < 3; ++ii)
                {
                    SetProbs(p2, 0.0f);
                    SetProbs(p3, 0.0f);
                    ++p2.Y;
                    ++p3.Y;
                    --p2.X;
                    SetProbs(p2, 0.0f);
                    SetProbs(p3, 0.0f);
                    ++p2.Y;
                    ++p3.Y;
                    ++p3.X;
                }
            }

            // Also zeroes the column directly below at rows y+2, y+4 and y+6.
            p = new SPos(x, y+2);
            for (int ii = 0; ii < 3; ++ii)
            {
                SetProbs(p, 0.0f);
                p.Y += 2;
            }
        }

        /// <summary>
        /// The OnMap check lets ReduceProbabilities step past any edge without indexing outside
        /// probs.
        /// </summary>
        protected void SetProbs(SPos p, float val)
        {
            if (sMap.OnMap(p))
            {
                probs[p.X, p.Y] = val;
            }
        }

        protected void AddRandomStar(int x, int y, Cydato.RandomList<uint> rList)
        {
            // The star type is always a concrete pick from rList; only planet details depend on
            // randomPlanets.
            Star s = sMap.CreateStarAt(x, y);
            s.starTypeIndex = (int)rList.Pick();


            if (randomPlanets)
            {
                // Planet type
                foreach (Star.PlanetType pt in Star.PlanetType.items)
                {
                    if (pt.random)
                    {
                        s.planetTypeIndex = (int)pt.index;
                        break;
                    }
                }
                // Quality
                s.Quality = Star.QualityType.Random;
                // Asteroidbelt
                s.asteroidBelt = Star.TriState.RANDOM;
                // Ort
                s.ortCloud = Star.TriState.RANDOM;
            }
            else
            {
                // Planet type
                SetRandomPlanetType(s, rand);
                // Quality
                SetRandomQuality(s, rand);
                // Asteroidbelt
                SetRandomAsteroidBelt(s, rand);
                // Ort
                SetRandomOrtCloud(s, rand);
            }
        }

        protected void SetDensities()
        {
            // starProb feeds the algorithms inside the borders, while backProb and borderBackProb
            // feed SetBackgroundProbs. For NORMAL, an inner square under CONSTANT gets 0.026 and a
            // border square 0.002. A value outside the enum leaves all three unchanged.
            switch (_density)
            {
            case Density.VERY_SPARSE:
                {
                    starProb = 0.01f;
                    backProb = 0.002f;
                    borderBackProb = 0.001f;
                    break;
                }
            case Density.SPARSE:
                {
                    starProb = 0.017f;
                    backProb = 0.004f;
                    borderBackProb = 0.002f;
                    break;
                }
            case Density.NORMAL:
                {
                    starProb = 0.026f;
                    backProb = 0.006f;
                    borderBackProb = 0.002f;
                    break;
                }
            case Density.DENSE:
                {
                    starProb = 0.036f;
                    backProb = 0.006f;
                    borderBackProb = 0.003f;
                    break;
                }
            case Density.VERY_DENSE:
                {
                    starProb = 0.048f;
                    backProb = 0.007f;
                    borderBackProb = 0.006f;
                    break;
                }
            }
        }

        protected void GenerateWormholes()
        {
            // The count ranges from half to double the expected count. On a 100×100 map at 0.0006
            // per square, 6 are expected: min 3, max 12. Next's upper bound is exclusive, hence
            // the +1, giving 3 to 12 inclusive.
            int wormholesMin = (int)((width*height*wormholeDensity)*0.5);
            int wormholesMax = (int)((width*height*wormholeDensity)*2.0);
            // Casting truncates, so maps under about 834 squares get a maximum of 0 and no
            // wormholes.
            if (wormholesMax == 0) return;
            int count = rand.Next(wormholesMin, wormholesMax+1);

            for (int i = 0; i < count; ++i)
            {
                SPos p1, p2 = new SPos(0,0);
                
                // find first
                p1 = p2;
                bool success = false;
                // Retries random squares until IsSquareClear accepts one.
                while (!success)
                {
                    p1.X = rand.Next(width);
                    p1.Y = rand.Next(height);
                    success = sMap.IsSquareClear(p1);
                }
                // find second
                success = false;
                while (!success)
                {
                    p2.X = rand.Next(width);
                    p2.Y = rand.Next(height);
                    success = sMap.IsSquareClear(p2);

                    // A clear square is still rejected when it lies closer to p1 than
                    // minWormholeLength.
                    if (StarMap.DistanceInSquares(p1, p2) < minWormholeLength)
                    {
                        success = false;
                    }
                }

                // Add the wormhole
                int col = rand.Next(0, 3);
                // col is 0, 1 or 2, and hh is true with a probability of about one in four.
                bool hh = rand.NextDouble() > 0.75;
                sMap.AddWormhole(p1, p2, col, hh);
            }
        }

        protected void GenerateBackgroundItems()
        {
            // Passes run in GenerationPass.Items order, so later passes test overlap and spacing
            // against items placed by earlier ones. Only the pass named "DUST" uses the dust
            // placer.
            foreach (GenerationPass gp in GenerationPass.Items)
            {
                if (gp.Name == "DUST")
                {
                    GenerateDust(gp);
                }
                else
                {
                    GenerateBackgroundItems(gp);
                }
            }
        }

        protected void GenerateBackgroundItems(GenerationPass gp)
        {
            // Squared to 0.25, this scales areaCoverage, the pixel area that counts as one unit of
            // budget. With 16×16-pixel squares that is 256 × 0.25 = 64.
            float densMul = 0.5f;   // Global density scale
            densMul *= densMul;

            // Percentage of area coverage
            float areaCoverage = StarMapViewer.SmallSquareSize.Width*StarMapViewer.SmallSquareSize.Height;
            areaCoverage *= densMul;

            // Relative parallax factors at which we stop looking at objects
            int pCullX = 1600 / StarMapViewer.SmallSquareSize.Width;
            int pCullY = 1200 / StarMapViewer.SmallSquareSize.Height;
            int mapWX = sMap.Width+gp.Border*2;
            int mapWY = sMap.Height+gp.Border*2;

            // Make a copy of the background element list
            List<BackgroundGraphicElement> eList = new List<BackgroundGraphicElement>(Armada.imageManager.backgroundElements);
                        
            // Remove non random elements and those of other passes

            eList.RemoveAll(
                delegate(BackgroundGraphicElement _b)
                {
                    return !_b.UseInRandom;
                }
            );
            eList.RemoveAll(
                delegate(BackgroundGraphicElement _b)
                {
                    return _b.Pass != gp.Name;
                }
            );
             
            // The pass's budget is the bordered map area times its Coverage fraction. Each
            // placement subtracts its cost until the budget runs out or no elements remain.
            int availableArea = (int)(((mapWX)*(mapWY))*gp.Coverage);
            int badAttempts = 0;
            
            // While we still have area to cover and space to cover it with
            while (availableArea > 0 && eList.Count > 0)
            {
                // pick one at random..
                int n = rand.Next(eList.Count);
                BackgroundGraphicElement be = eList[n];
                SPos bp = new SPos(0, 0);
                
                bool success = false;
                
                // Attempt this header a few times
                for (int at = 0; at < 10; ++at)
                {
                    // Get the element size
                    int bsw = (be.Width)/StarMapViewer.SmallSquareSize.Width;
                    int bsh = (be.Height)/StarMapViewer.SmallSquareSize.Height;
                    
                    int flowX = rand.Next(mapWX)+gp.Border;
                    int flowY = rand.Next(mapWY)+gp.Border;
                    
                    // Find a random position
                    bp = new SPos(flowX, flowY);
                                
                    // Find a random depth and scale
                    float s_d = (float)((be.MaxDepth-be.MinDepth)*rand.NextDouble()+be.MinDepth);
                    float s_s = (float)((be.MaxScale-be.MinScale)*rand.NextDouble()+be.MinScale);
                    if (!be.ScaleWithDepth) s_s *= s_d;

                    // Position is location + centre
                    bp.X -= (int)(s_s*bsw/2.0f);
                    bp.Y -= (int)(s_s*bsh/2.0f);
                    
                    // Push off or check each element
                    bool _postok = true;
                    
                    foreach (StarMapBackgroundItem bg in sMap.BackgroundItems)
                    {
                        // don't bump into other scenery
                        if (bg.TextureElement is BackgroundGraphicElement)
                        {
                            // Overlap is only tested against items of the same pass, and not at
                            // all when the pass allows overlaps.
                            if (!gp.AllowOverlaps && (bg.TextureElement as BackgroundGraphicElement).Pass == gp.Name && bg.Overlaps(be, bp, s_d, s_s))
                            {
                                // we rigged
                                _postok = false;
                                break;
                            }
                        }
                        // don't come close to other copies of the same scenery
                        if (bg.TextureElement == be)
                        {
                            // For spacing, the existing copy's extent is scaled by its own Scale,
                            // while the new element's extent uses the unscaled bsw and bsh.
                            int _bw = (int)(be.Width*bg.Scale)/StarMapViewer.SmallSquareSize.Width;
                            int _bh = (int)(be.Height*bg.Scale)/StarMapViewer.SmallSquareSize.Height;
                            // Set the max depth
                            float _parallaxAdjust = Math.Max(s_d, bg.Depth);
                            // determine squares difference
                            float diffx;
                            if (bp.X < bg.Pos.X) diffx = bg.Pos.X - (bp.X+bsw); else diffx = bp.X - (_bw+bg.Pos.X);
                            diffx /= _parallaxAdjust;
                                
                            float diffy;
                            if (bp.Y < bg.Pos.Y) diffy = bg.Pos.Y - (bp.Y+bsh); else diffy = bp.Y - (_bh+bg.Pos.Y);
                            diffy /= _parallaxAdjust;

                            // sort of bounded rectangle
                            if (diffy < pCullY && diffx < pCullX)
                            {
                                // ahem...
                                _postok = false;
                                break;
                            }
                        }
                    }
                    // Add if possible
                    if (_postok)
                    {
                        sMap.AddBackgroundItem(be, bp, s_d, s_s);
                        // Take the area off the available list
                        // Scale by the element area/area coverage
                        float ascale = be.Width*be.Height*s_s*s_s;
                        
                        // and by the depth...
                        ascale = (int)((ascale)/((areaCoverage)*s_d*s_d));
                        availableArea -= (int)(ascale);
                        // A unique element leaves the candidate list after one placement, so it
                        // appears at most once per pass.
                        if (be.Unique)
                        {
                            eList.Remove(be);
                        }
                        success = true;
                        break;
                    }
                
                }

                if (!success)
                {
                    ++badAttempts;
                }
                // We can fail sometimes
                if (badAttempts > 20)
                {
                    // give up
                    return;
                }
            }
            
            
        }

        /// <summary>
        /// Works like the scenery pass, but dust keeps a fixed scale of 0.5 and depth 1. Candidates
        /// are filtered by UserInfo text, and the spacing gap is not divided by depth.
        /// </summary>
        protected void GenerateDust(GenerationPass gp)
        {
            // density multiplier
            float densMul = 0.5f;
            float eMul = 0.5f; // Element scale multiplier
            densMul *= densMul;

            // Percentage of area coverage
            float areaCoverage = StarMapViewer.SmallSquareSize.Width*StarMapViewer.SmallSquareSize.Height;
            areaCoverage *= densMul;

            // Relative parallax factors at which we stop looking at objects
            int pCullX = 1600 / StarMapViewer.SmallSquareSize.Width;
            int pCullY = 1200 / StarMapViewer.SmallSquareSize.Height;
            int mapWX = sMap.Width+gp.Border*2;
            int mapWY = sMap.Height+gp.Border*2;

            // Make a copy of the background element list
            List<Cydato.TextureElement> eList = new List<Cydato.TextureElement>(Armada.imageManager.dustElements);
            // Remove useless ones
            eList.RemoveAll(
                delegate(Cydato.TextureElement _b)
                {
                    // Elements whose UserInfo contains "NoRandom" are never placed by this pass.
                    return _b.UserInfo.Contains("NoRandom");
                }
            );
            
            int availableArea = (int)(((mapWX)*(mapWY))*gp.Coverage);
            int badAttempts = 0;
            
            // While we still have area to cover and space to cover it with
            while (availableArea > 0 && eList.Count > 0)
            {
                // pick one at random..
                int n = rand.Next(eList.Count);
                Cydato.TextureElement de = eList[n];
                
                        
                bool success = false;
                
                SPos dp = new SPos(0, 0);
                // Attempt this header a few times
                for (int at = 0; at < 10; ++at)
                {
                    // Get the element size
                    int bsw = (int)(de.Width*eMul)/StarMapViewer.SmallSquareSize.Width;
                    int bsh = (int)(de.Height*eMul)/StarMapViewer.SmallSquareSize.Height;

                    // Find a random position
                    int flowX = rand.Next(mapWX)+gp.Border;
                    int flowY = rand.Next(mapWY)+gp.Border;
                    
                    dp = new SPos(flowX, flowY);
                    
                    // Position is location + centre
                    dp.X -= bsw/2;
                    dp.Y -= bsh/2;

                    // Find a random depth and scale
                    float s_d = 1;
                    float s_s = eMul;
                    
                    // Push off or check each element
                    bool _postok = true;
                    foreach (StarMapBackgroundItem d in sMap.BackgroundItems)
                    {
                        Cydato.TextureElement _bt = d.TextureElement;
                        // don't bump into other dust
                        if (!gp.AllowOverlaps && d.TextureElement.UserInfo.Contains("Dust"))
                        {
                            if (d.Overlaps (de, dp, s_d, eMul))
                            {
                                // we rigged
                                _postok = false;
                                break;
                            }
                        }
                        // don't come close to other copies of the same scenery
                        if (d.TextureElement == de)
                        {
                            
                            // determine squares difference
                            float diffx;
                            if (dp.X < d.Pos.X) diffx = d.Pos.X - (dp.X+bsw); else diffx = dp.X - ((int)((_bt.Width*s_s)/StarMapViewer.SmallSquareSize.Width)+d.Pos.X);
                                
                            float diffy;
                            if (dp.Y < d.Pos.Y) diffy = d.Pos.Y - (dp.Y+bsh); else diffy = dp.Y - ((int)(_bt.Height*s_s/StarMapViewer.SmallSquareSize.Height)+d.Pos.Y);
                            
                            // sort of rectangle
                            if (diffy < pCullY && diffx < pCullX)
                            {
                                // ahem...
                                _postok = false;
                                break;
                            }
                        }
                    }
                    // Add if possible
                    if (_postok)
                    {
                        // Dust goes in through AddDustArea with only element and position; the
                        // local depth and scale are used only for the overlap test.
                        sMap.AddDustArea(de, dp);
                        // Take the area off the available list
                        // Scale by the element area/area coverage
                        int ascale = de.Width*de.Height;
                        // The 0.25 factor cancels against the one inside areaCoverage, so the cost
                        // is the element's full-size area in squares. A 256×256 element on 16×16
                        // squares costs 256.
                        ascale = (int)(ascale*densMul/(areaCoverage*s_d));
                        availableArea -= (int)(ascale);
                        // Uniqueness for dust comes from a "Unique" marker in UserInfo, not from a
                        // field.
                        if (de.UserInfo.Contains("Unique"))
                        {
                            eList.Remove(de);
                        }
                        success = true;
                        break;
                    }
                
                }

                if (!success)
                {
                    ++badAttempts;
                }
                // We can fail sometimes
                if (badAttempts >= 20)
                {
                    // give up
                    return;
                }
            }
        }

        //---------------------------
        // Algorithms
        //---------------------------

        private void ConstantAlgorithm()
        {
            // Overwrites the inner area, so backProb from SetBackgroundProbs survives only where
            // these loops do not reach.
            for (int y = yBorder; y < height - yBorder; ++y)
            {
                for (int x = xBorder; x < width - xBorder; ++x)
                {
                    probs[x, y] = starProb;
                }
            }
        }

        private void DenseInCentre2Algorithm()
        {
            // Half the map diagonal, with the squares halved in integer arithmetic first. A 100×80
            // map gives sqrt(2500 + 1600) ≈ 64.
            double maxdist = Math.Sqrt(width*width/4+height*height/4);

            for (int y = yBorder; y < height - yBorder; ++y)
            {
                for (int x = xBorder; x < width - xBorder; ++x)
                {
                    double newprob;
                    double xp = x-(width/2);
                    double yp = y-(height/2);
                    double d = Math.Sqrt(xp*xp+yp*yp);
                    // di is 1 at the centre and 0 at half-diagonal distance. The added chance
                    // 2·starProb·di² + starProb/2·di is 2.5·starProb at the centre and
                    // 0.75·starProb at di = 0.5, on top of backProb.
                    double di = (maxdist-d)/maxdist;
                    double d2 = di*di;
                    newprob = starProb*2.0f*d2 + starProb/2.0f*di;
                    probs[x, y] += (float)newprob;
                }
            }
        }

        private void DenseInCentreAlgorithm()
        {
            double maxdist = Math.Sqrt(width*width/4+height*height/4);

            for (int y = yBorder; y < height - yBorder; ++y)
            {
                for (int x = xBorder; x < width - xBorder; ++x)
                {
                    double newprob;
                    double xp = x-(width/2);
                    double yp = y-(height/2);
                    double d = Math.Sqrt(xp*xp+yp*yp);

                    // Linear falloff added onto backProb: 2·starProb at the centre, starProb at
                    // half of maxdist, and 0 at the corners. For NORMAL the centre becomes 0.052 +
                    // 0.006.
                    newprob = starProb*2.0f*((maxdist-d)/maxdist);

                    probs[x, y] += (float)newprob;
                }
            }
        }
        
        //------------------------------
        // Initialize, set up
        //------------------------------
	
		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Components are released only on an explicit dispose, not from a finalizer.
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		
		#region VC#
		
		/// <summary>
		/// Erforderliche Methode für die Designerunterstützung. Der Inhalt der Methode darf
		/// nicht mit dem Code-Editor geändert werden.
		/// </summary>
		private void InitializeComponent()
		{
            this.radioButton1 = new System.Windows.Forms.RadioButton();
            this.radioButton2 = new System.Windows.Forms.RadioButton();
            this.radioButton3 = new System.Windows.Forms.RadioButton();
            this.radioButton4 = new System.Windows.Forms.RadioButton();
            this.radioButton5 = new System.Windows.Forms.RadioButton();
            this.radioButton6 = new System.Windows.Forms.RadioButton();
            this.radioButton7 = new System.Windows.Forms.RadioButton();
            this.radioButton8 = new System.Windows.Forms.RadioButton();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.button1 = new System.Windows.Forms.Button();
            this.button2 = new System.Windows.Forms.Button();
            this.randomPlanetsCheckBox = new System.Windows.Forms.CheckBox();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            // 
            // radioButton1
            // 
            this.radioButton1.AutoSize = true;
            this.radioButton1.Location = new System.Drawing.Point(6, 32);
            this.radioButton1.Name = "radioButton1";
            this.radioButton1.Size = new System.Drawing.Size(81, 21);
            this.radioButton1.TabIndex = 0;
            this.radioButton1.Text = "Uniform";
            this.radioButton1.UseVisualStyleBackColor = true;
            // 
            // radioButton2
            // 
            this.radioButton2.AutoSize = true;
            this.radioButton2.Location = new System.Drawing.Point(6, 59);
            this.radioButton2.Name = "radioButton2";
            this.radioButton2.Size = new System.Drawing.Size(116, 21);
            this.radioButton2.TabIndex = 1;
            this.radioButton2.Text = "Dense Centre";
            this.radioButton2.UseVisualStyleBackColor = true;
            // 
            // radioButton3
            // 
            this.radioButton3.AutoSize = true;
            this.radioButton3.Location = new System.Drawing.Point(6, 89);
            this.radioButton3.Name = "radioButton3";
            this.radioButton3.Size = new System.Drawing.Size(149, 21);
            this.radioButton3.TabIndex = 2;
            this.radioButton3.Text = "Very Dense Centre";
            this.radioButton3.UseVisualStyleBackColor = true;
            // 
            // radioButton4
            // 
            this.radioButton4.AutoSize = true;
            this.radioButton4.Location = new System.Drawing.Point(24, 32);
            this.radioButton4.Name = "radioButton4";
            this.radioButton4.Size = new System.Drawing.Size(107, 21);
            this.radioButton4.TabIndex = 3;
            this.radioButton4.Text = "Very Sparse";
            this.radioButton4.UseVisualStyleBackColor = true;
            // 
            // radioButton5
            // 
            this.radioButton5.AutoSize = true;
            this.radioButton5.Location = new System.Drawing.Point(24, 59);
            this.radioButton5.Name = "radioButton5";
            this.radioButton5.Size = new System.Drawing.Size(74, 21);
            this.radioButton5.TabIndex = 4;
            this.radioButton5.Text = "Sparse";
            this.radioButton5.UseVisualStyleBackColor = true;
            // 
            // radioButton6
            // 
            this.radioButton6.AutoSize = true;
            this.radioButton6.Location = new System.Drawing.Point(24, 86);
            this.radioButton6.Name = "radioButton6";
            this.radioButton6.Size = new System.Drawing.Size(74, 21);
            this.radioButton6.TabIndex = 5;
            this.radioButton6.Text = "Normal";
            this.radioButton6.UseVisualStyleBackColor = true;
            // 
            // radioButton7
            // 
            this.radioButton7.AutoSize = true;
            this.radioButton7.Location = new System.Drawing.Point(24, 113);
            this.radioButton7.Name = "radioButton7";
            this.radioButton7.Size = new System.Drawing.Size(70, 21);
            this.radioButton7.TabIndex = 6;
            this.radioButton7.Text = "Dense";
            this.radioButton7.UseVisualStyleBackColor = true;
            // 
            // radioButton8
            // 
            this.radioButton8.AutoSize = true;
            this.radioButton8.Location = new System.Drawing.Point(24, 140);
            this.radioButton8.Name = "radioButton8";
            this.radioButton8.Size = new System.Drawing.Size(103, 21);
            this.radioButton8.TabIndex = 7;
            this.radioButton8.Text = "Very Dense";
            this.radioButton8.UseVisualStyleBackColor = true;
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.radioButton8);
            this.groupBox1.Controls.Add(this.radioButton7);
            this.groupBox1.Controls.Add(this.radioButton6);
            this.groupBox1.Controls.Add(this.radioButton5);
            this.groupBox1.Controls.Add(this.radioButton4);
            this.groupBox1.Location = new System.Drawing.Point(183, 28);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(183, 180);
            this.groupBox1.TabIndex = 8;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Density";
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.radioButton3);
            this.groupBox2.Controls.Add(this.radioButton2);
            this.groupBox2.Controls.Add(this.radioButton1);
            this.groupBox2.Location = new System.Drawing.Point(18, 28);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(159, 123);
            this.groupBox2.TabIndex = 9;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Algorithm";
            // 
            // button1
            // 
            this.button1.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.button1.Location = new System.Drawing.Point(219, 238);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(131, 37);
            this.button1.TabIndex = 10;
            this.button1.Text = "OK";
            this.button1.UseVisualStyleBackColor = true;
            // 
            // button2
            // 
            this.button2.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.button2.Location = new System.Drawing.Point(51, 238);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(129, 37);
            this.button2.TabIndex = 11;
            this.button2.Text = "Cancel";
            this.button2.UseVisualStyleBackColor = true;
            // 
            // randomPlanetsCheckBox
            // 
            this.randomPlanetsCheckBox.AutoSize = true;
            this.randomPlanetsCheckBox.Location = new System.Drawing.Point(24, 187);
            this.randomPlanetsCheckBox.Name = "randomPlanetsCheckBox";
            this.randomPlanetsCheckBox.Size = new System.Drawing.Size(134, 21);
            this.randomPlanetsCheckBox.TabIndex = 12;
            this.randomPlanetsCheckBox.Text = "Random Planets";
            this.randomPlanetsCheckBox.UseVisualStyleBackColor = true;
            // 
            // StarMapGenerator
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(401, 298);
            this.Controls.Add(this.randomPlanetsCheckBox);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "StarMapGenerator";
            this.Text = "Map Generator";
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
		#endregion

    }
}

/*
 * Loads star names from XML into a static list and uses them to name the stars of a new map. Names
 * tied to a star type go to random unnamed stars of that type. The remaining unnamed stars are cut
 * into spatial groups, and each group is named from a constellation name, which is a list entry
 * with a null type, plus a prefix from a table or a number. ReadDefinitions must fill the list
 * before NameAllStars is called.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Drawing;


namespace Armada2526.CoreGame
{
    class StarName
    {
        #region StarName Types

        private string _name;
        private Star.StarType _type;

        public StarName(string name, Star.StarType type)
        {
            _name = name;
            _type = type;
        }

        public string Name
        {
            get { return _name; }
        }
        public Star.StarType Type
        {
            get { return _type; }
        }

        #endregion


        #region Fun With Names

        static List<StarName> starNameList = new List<StarName>();
        /// <summary>
        /// Reads consecutive StarName elements at the starting depth and appends each to the static
        /// list. It stops at the first start element with another name, or when skipping non-start
        /// nodes reaches a different depth. A type of "Constellation" is stored as a null type.
        /// </summary>
        public static void ReadDefinitions(XmlReader xr)
        {
            if (xr.Name != "StarName")
                xr.ReadToFollowing("StarName");
            int baseDepth = xr.Depth;
            while (true)
            {
                while (!xr.IsStartElement() && xr.Depth == baseDepth)
                    xr.Read();
                if (xr.Name != "StarName")
                    break;
                string name = xr.GetAttribute("Name");
                string type = xr.GetAttribute("Type");
                Star.StarType st = null;
                if (type != "Constellation")
                {
                    st = Star.StarType.GetFromID(type);
                    System.Diagnostics.Trace.Assert(st != null, Cydato.StringDB.LOC[1136] + type);
                }
                StarName sn = new StarName(name, st);
                starNameList.Add(sn);
                // Moves past the current element so that the next loop pass can find the following
                // sibling.
                xr.Read();
            }
        }


        /// <summary>
        /// Type names are assigned first so that the constellation pass only sees stars that still
        /// lack a non-default name.
        /// </summary>
        public static void NameAllStars(Campaign.StarMap sm)
        {
            Random rand = Armada.GameRandom;
            
            NameStarsByType(sm, rand);

            NameStarsByConstellation(sm, rand);
    }


        static string[] greekLetters = {Cydato.StringDB.LOC[1137], Cydato.StringDB.LOC[1138], Cydato.StringDB.LOC[1139], Cydato.StringDB.LOC[1140], Cydato.StringDB.LOC[1141], 
                                        Cydato.StringDB.LOC[1142], Cydato.StringDB.LOC[1143], Cydato.StringDB.LOC[1144], Cydato.StringDB.LOC[1145], Cydato.StringDB.LOC[1146],
                                        Cydato.StringDB.LOC[1147], Cydato.StringDB.LOC[1148], Cydato.StringDB.LOC[1149], Cydato.StringDB.LOC[1150], Cydato.StringDB.LOC[1151], 
                                        Cydato.StringDB.LOC[1152], Cydato.StringDB.LOC[1153], Cydato.StringDB.LOC[1154], Cydato.StringDB.LOC[1155], Cydato.StringDB.LOC[1156], 
                                        Cydato.StringDB.LOC[1157], Cydato.StringDB.LOC[1158], Cydato.StringDB.LOC[1159], Cydato.StringDB.LOC[1160]};

        /// <summary>
        /// Values of n from 0 to 23 take the matching entry of the 24-entry table, and n = 24 gives
        /// "24 " followed by baseName.
        /// </summary>
        public static string MakeConstellationName(string baseName, int n)
        {
            // pick off the greek letters first, then do the numbers after
            if (n < greekLetters.Length)  
                return greekLetters[n] + " " + baseName;
            return  n.ToString() + " " + baseName;
        }


        /// <summary>
        /// For each star type, every name of that type goes to a distinct random unnamed star of
        /// that type until either the stars or the names run out. With 3 such stars and 5 names,
        /// only the first 3 names are used.
        /// </summary>
        private static void NameStarsByType(Campaign.StarMap sm, Random rand)
        {
             // handle named stars due to their types
            foreach (Star.StarType st in Star.StarType.items)
            {
                // get a list of all the stars of this type in the map
                LinkedList<Star> starsOfType = new LinkedList<Star>();
                foreach (Star s in sm.Stars())
                    if (s.starType == st && !s.HasNonDefaultName)
                        starsOfType.AddFirst(s);
                
                // get a list of names that are of the given type:
                List<string> startList = new List<string>();
                foreach (StarName sn in starNameList)
                    if (sn.Type == st)
                        startList.Add(sn.Name);

                // name the minimum number of stars
                int starCount = starsOfType.Count;
                foreach (string name in startList)
                {
                    if (starCount == 0)
                        break;
                    // The index falls in [0, starCount), and the loop below walks the linked list
                    // that many nodes. The chosen node is then removed, so no star is picked
                    // twice.
                    int i = rand.Next(starCount);

                    LinkedListNode<Star> linkedStar = starsOfType.First;
                    while (i-- > 0) 
                    {
                        linkedStar = linkedStar.Next;
                    }

                    Star s = linkedStar.Value;
                    s.name = name;
                    s.HasNonDefaultName = true;
                    --starCount;

                    starsOfType.Remove(linkedStar);
                }
            }
        }


        #region Name Stars By Constellations


        private static void NameStarsByConstellation(Campaign.StarMap sm, Random rand)
        {
            // We want to break the map into roughly equal squares for our constellations
            int numStars = 0;
            foreach (Star s in sm.Stars())
                if (!s.HasNonDefaultName)
                    ++numStars;
            // One constellation per five unnamed stars, with at least one, so 23 unnamed stars
            // give 4. Fewer constellation names may be available, and the loop takes the first
            // ones in list order.
            int numConsts = numStars / 5;
            if (numConsts < 1)  numConsts = 1;

            List<string> constNames = new List<string>() ;
            foreach (StarName sn in starNameList)
                if (sn.Type == null)
                {
                    constNames.Add(sn.Name);
                    if (constNames.Count >= numConsts) 
                        break;                    
                }


            // Ok, now we have a list somtimes huge list of constellations we need to sliver up our starry map
            List<List<Star>> constellations = GroupStarsIntoConstellations(sm, constNames.Count);

            // and now we name 'em
            for (int i = 0; i < constellations.Count; ++i)
            {
                List<Star> stars = constellations[i];
                string nm = constNames[i];
                // j indexes the stars and l the prefix. When a generated name already exists in
                // starNameList, l advances until it finds an unused name, so later stars continue
                // from that higher prefix.
                for (int j = 0, l = 0; j < stars.Count; ++j, ++l)
                {
                    string sName;
                    while (true)
                    {
                        sName = MakeConstellationName(nm, l);
                        if (starNameList.Find(delegate(StarName sn) { return sn.Name == sName; }) == null)
                            break;
                        ++l;
                    }
                    stars[j].name = sName;
                    stars[j].HasNonDefaultName = true;
                }
            }
        }

        /// <summary>
        /// Tiles the map into squares whose area is roughly Width*Height/n and scans them column by
        /// column. For a 100x100 map with n = 4, squareSize is 2500, side is 50, and the tiles form
        /// a 2x2 grid. The collected stars are then split in order into n runs, so stars from the
        /// same or adjacent tiles end up together.
        /// </summary>
        private static List<List<Star>> GroupStarsIntoConstellations(Campaign.StarMap sm, int n)
        {

            int squareSize = (sm.Width * sm.Height)/n;
            int side = (int)Math.Sqrt(squareSize);
            
            // and now cut up the map
            List<Star> starlist = new List<Star>(sm.NumStars);

            int numHorSquares = Math.Max(1, sm.Width/side);
            int numVertSquares = Math.Max(1, sm.Height / side);
            
            for (int i = 0; i < numHorSquares; ++i)
            {
                for (int j = 0; j < numVertSquares; ++j)
                {
                    int x = i*side;
                    int y = j*side;
                    int w = side;
                    int h = side;
                    // The last column and row stretch to the map edge so that no leftover strip is
                    // skipped. A width of 110 with side 50 gives two columns, the second 60 wide.
                    if (i == numHorSquares - 1)
                        w = sm.Width - x;
                    if (j == numVertSquares - 1)
                        h = sm.Height - y;

                    Rectangle rect = new Rectangle(x, y, w, h);
                    foreach (Star s in sm.StarsInRectangle(rect))
                        if (!s.HasNonDefaultName)
                            starlist.Add(s);                    
                }
            }

            // starlist now contains a big list of all our unnamed stars
            List<List<Star>> constellations = new List<List<Star>>(n);
            int pos = 0;
            for (int i = 0; i < n; ++i)
            {
                // Each group takes the remaining stars divided by the remaining groups, so every
                // star is used. With 10 stars and n = 3, the runs are 3, 3 and 4.
                int numStars =  (starlist.Count-pos)/(n-i);
                List<Star> cl = new List<Star>(numStars);
                constellations.Add(cl);
                for (int j = 0; j < numStars; ++j)
                {
                    cl.Add(starlist[pos++]);
                }
            }
            
            return constellations;

        }
        #endregion
        #endregion
    }
}

namespace Armada2526.Campaign {
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Xml.Serialization;

    using CoreTypes;
    using CoreGame;
    using Cydato;

    /// <summary>
    /// Visibility grid for one player; each byte packs a scan level in the low six bits and
    /// hypersense level plus one in the top two bits.
    /// </summary>
    [Serializable]
    class ScanMap {
        // player that this ScanMap is for
        Player _player;
        // allocate mask bits for scan info
        const int LevelMask =    0x003F; // 0000 0000 0011 1111
        /// <summary>
        /// Hypersense occupies bits 6 and 7, so at most level 3 fits once stored as level plus one.
        /// </summary>
        const int HypersenseShift = 6; // number of bits of the byte occupied by info
        const int HyperenseMask =   0x00C0; // 0000 0000 1100 0000

        // convenience: point to the map class
        StarMap sMap;
        int width, height;
        byte[,] scanData;

        /// <summary>
        /// The grid is sized once from the map; a map whose size later changes would not be
        /// covered.
        /// </summary>
        public ScanMap(StarMap s) {
            sMap = s;
            _player = null;
            // necessity: allocate scan data array -- and init to 0
            scanData = new byte[sMap.Width, sMap.Height];
            width = sMap.Width;
            height = sMap.Height;
        }
        
        /// <summary>
        /// Rebuilds the grid from scratch for the given player, keeping the highest level any
        /// source reaches in each square.
        /// </summary>
        public void DoScanForPlayer(Player p) {            
            // the player that this scan map is for
            _player = p;
            // optimization: zero out the data before we do a scan
            // reports can overlap and we need to take the max
            // so we can't just move past squares that have already been scanned
            // instead we need to reset the entire map every time we scan
            // slow in the worst case but usually not too bad
            for (int x = 0; x < width; x++) {
                for (int y = 0; y < height; y++) {
                    scanData[x,y] = 0;
                }
            }
            
            // Stored as level plus one so zero in the top bits means no hypersense; a capability
            // of -1 becomes 0 and skips the hypersense scans.
            int hypersenseLevel = p.Capabilities.CapabilityLevel(CapabilityType.Hypersense) + 1;
            // search two fields -- intersection of long-range field and
            // three-or-greater population colonies
            // note that everything short-range (level 3 and greater) is also long-range
            int hypersenseShortRange = (hypersenseLevel == 2) 
                ? 15
                : (hypersenseLevel == 1)
                    ? 8
                    : 0;

            // do a scan from each player colony/starbase position
            foreach(Colony c in Colony.ColoniesOf(p)) {
                // first scan from the colony's position to record presence of a colony
                // scan strength is equivalent to an open-area starbase
                // good chance to defeat a space-based fleet (unless it is all cloaked)
                if (sMap.ScanBlockedSquares.Contains(c.Pos) == false) {
                    // With no functioning scan facility the colony still reports BaseLevel on its
                    // own square, at range zero.
                    int dangerRange = 0;
                    byte dangerLevel = (byte)(Info.BaseLevel + 0);
                    foreach (Facility f in c.Facilities) {
                        int scanCapability = f.FacilityType.Capabilities.CapabilityLevel(CapabilityType.Scan);
                        if (scanCapability >= 0 && f.Functioning) {
                            dangerRange = Rules.ScanDistance(scanCapability);
                            dangerLevel = (byte)((int)Info.BaseLevel + scanCapability);
                            break;
                        }
                        // facilities are stored in descending quality of scan, so we can stop at the first functioning one
                        // (if any of them are functioning, then just avoid the ones that aren't)
                    }
                    // Long range is twice the short range, for example short 3 gives full strength
                    // to 3 squares and decay out to 6.
                    ScanFromPoint(c.Pos, dangerLevel, dangerRange, dangerRange*2, 0);
                }
                // hypersense field
                if (hypersenseLevel > 0 && c.GetPopulation(p.Race) >= 3) {
                    // Only hypersense level 1 gets a range here (8) at PlayerOnly strength; level
                    // 2 gets 15 squares at BaseLevel, and higher levels get range 0.
                    if (hypersenseLevel == 1) {
                        ScanFromPoint(c.Pos, (byte)Info.PlayerOnly, hypersenseShortRange, hypersenseShortRange, hypersenseLevel);
                    } else {
                        ScanFromPoint(c.Pos, (byte)(Info.BaseLevel+0), hypersenseShortRange, hypersenseShortRange, hypersenseLevel);
                    }
                }
            }
            // and from each fleet position
            foreach (Fleet f in Fleet.FleetsOf(p)) {
                // determine shortest ship-sensor range of the fleet
                int shortRange = 1;
                // Despite the name, this takes the level of the best sensor in the fleet, not an
                // average.
                byte averageSensorLevel = (byte)(Info.BaseLevel + 0);
                int bestSensorLevel = -1;
                foreach (Ship s in f) {
                    int intermediateRange = s.Type.Capabilities.CapabilityLevel(CapabilityType.Scan);
                    if (intermediateRange > bestSensorLevel) {
                        shortRange = Rules.ShipScanDistance(intermediateRange);
                        averageSensorLevel =  (byte)( (int)Info.BaseLevel + intermediateRange );
                        bestSensorLevel = intermediateRange;
                    }
                }
                // and then scan from each fleet
                if (bestSensorLevel != -1 && sMap.ScanBlockedSquares.Contains(f.Pos) == false) {
                    // A fleet with no sensors, or sitting on a scan-blocked square, still marks
                    // its own square at BaseLevel via the branch below.
                    ScanFromPoint(f.Pos, averageSensorLevel, shortRange, shortRange*2, 0);
                } else {
                    // recognize that there's at least a ship here, even if you can't tell anything else
                    ScanFromPoint(f.Pos, (byte)(Info.BaseLevel + 0), 0, 0, 0);
                }
            }
            
            // Keeps only the two hypersense bits, so blocked squares lose their scan level but
            // keep hypersense.
            byte mask = 0x03 << HypersenseShift;
            // mask out any scan info from the scan-blocked squares
            foreach (SPos blocked in sMap.ScanBlockedSquares) {
                // Must run after all colony and fleet scans and before nano-spies, which are
                // allowed to show through blockage.
                scanData[blocked.X, blocked.Y] &= mask;
            }

            // Nano-spies: scan as if at MaxLevel
            foreach (CovertAgent ca in p.CovertAgents) {
                if (ca.Type == CovertAgent.AgentType.NanoSpy) {
                    // Applied last so it is not masked by blocked squares; full MaxLevel on the
                    // colony square, decaying to 1 one square away.
                    ScanFromPoint(ca.Colony.Pos, (byte)Info.MaxLevel, 0, 1, 0);
                }
            }
        }

        /// <summary>
        /// Returns -1 for a square with no hypersense, undoing the plus-one encoding.
        /// </summary>
        public int GetHypersenseLevel(SPos s) {
            int hypersenseLevel = (scanData[s.X, s.Y] & (int)HyperenseMask);
            hypersenseLevel >>= HypersenseShift;
            return hypersenseLevel - 1;
        }

        public Player Player {
            get { return _player; }
        }

        /// <summary>
        /// Raises levels only, never lowers them, so the order of calls does not change the result
        /// except for the blocked-square mask.
        /// </summary>
        protected void ScanFromPoint(SPos p, byte level, int shortRange, int longRange, int hypersenseLevel) {
            // hypersenseLevel must be 0 to 3; larger values spill out of the byte when cast.
            byte shiftedHypersense = (byte)(hypersenseLevel << HypersenseShift);
            // The scan box is clipped to the map, so sources near an edge stay in bounds.
            int x1 = Math.Max(0, p.X - longRange);
            int x2 = Math.Min(width-1, p.X + longRange);
            int y1 = Math.Max(0, p.Y - longRange);
            int y2 = Math.Min(height-1, p.Y + longRange);
            // from short range, return full value.
            // from long range, linearly decay.
            try {
                for(int x = x1; x <= x2; x++) {
                    for(int y = y1; y <= y2; y++) {
                        // compute # of squares
                        int dist = StarMap.DistanceInSquares(new SPos(x, y), p);
                        // interpolate
                        byte interpLevel = 0;
                        if (dist <= shortRange) {
                            interpLevel = level;
                        } else if (dist <= longRange) {
                            // Linear falloff from full level at shortRange towards 1 at longRange;
                            // for level 6, short 3, long 6 and distance 5, factor is 1/3 and the
                            // result is 1 + (int)(5/3) = 2.
                            float factor = 1.0f - ((float)dist - (float)(shortRange))/((float)longRange-(float)shortRange);
                            // Any square inside long range gets at least 1, PresenceOnly, so
                            // contacts there are never fully unseen.
                            int highlevel = 1 + (int)((float)(level-1) * factor);
                            interpLevel = (byte)highlevel;
                        } 
                        // The level and hypersense fields are updated separately so raising one
                        // never clears the other.
                        if ((scanData[x, y] & LevelMask) < interpLevel) {
                            scanData[x, y] = (byte)(interpLevel | (scanData[x, y] & HyperenseMask));
                        }
                        if (shiftedHypersense > (scanData[x, y] & HyperenseMask)) {
                            scanData[x, y] = (byte)((scanData[x, y] & LevelMask) | shiftedHypersense);
                        }
                    }
                }
            } catch (Exception) {
            }
        }

        public ScanMap.Info this[int x, int y] {
            get { return (ScanMap.Info)(byte)(scanData[x, y] & LevelMask); }
            // Writes the whole byte and so overwrites the hypersense bits too.
            protected set { scanData[x, y] = (byte)value; }
        }

        public ScanMap.Info this[SPos p] {
            get { return (ScanMap.Info)(byte)(scanData[p.X, p.Y] & LevelMask); }
        }

        /// <summary>
        /// The last three values mirror the bit-layout constants above and are not visibility
        /// levels.
        /// </summary>
        public enum Info : byte {
            Unobserved = 0,
            PresenceOnly = 1,
            PlayerOnly = 2,
            RoughSize = 3, // distinguishes "a couple" from "a bunch"; don't know exactly...
            BaseLevel = 4,
            MaxLevel = 8,
            ShowAll = 9,
            LevelMask = 63,
            HypersenseShift = 6,
            HyperenseMask = 192,
        };

        /// <summary>
        /// Updates which player the given player believes owns each star in sensor range, adding
        /// discovery messages when ownership turns out different.
        /// </summary>
        public static void ScanForColonies(Player p) {
            int scanLevel =  p.Capabilities.CapabilityLevel(CapabilityType.PlanetScanning);
            // Players without planet scanning learn nothing about colonies.
            if (scanLevel == -1) return;

            // set the range of probe searching   
            List<Pair<SPos, int>> scannerList = new List<Pair<SPos, int>>();
            foreach (Colony c in Colony.ColoniesOf(p)) {
                foreach (Facility f in c.Facilities) {
                    if (f.Functioning == false) continue;
                    int scanCapability = f.CapabilityLevel(CapabilityType.Scan);
                    if (scanCapability != -1) {
                        int shortRange = Rules.ScanDistance(scanCapability);
                        scannerList.Add(new Pair<SPos,int>(c.Pos,shortRange));
                    }
                }
            }
            foreach (Fleet f in Fleet.FleetsOf(p)) {
                // determine shortest ship-sensor range of the fleet
                int bestSensorLevel = -1;
                foreach (Ship s in f) {
                    int intermediateRange = s.Type.Level(CapabilityType.Scan);
                    if (intermediateRange > bestSensorLevel) {
                        bestSensorLevel = intermediateRange;
                    }
                }
                // and then scan from each fleet
                if (bestSensorLevel != -1 && Game.sMap.ScanBlockedSquares.Contains(f.Pos) == false) {
                    int shortRange = Rules.ScanDistance(bestSensorLevel);
                    scannerList.Add(new Pair<SPos, int>(f.Pos, shortRange));
                }
            }
            // With no sensors there is no bounding box to search.
            if (scannerList.Count == 0) return;

            int minX = int.MaxValue;
            int minY = int.MaxValue;
            int maxX = int.MinValue;
            int maxY = int.MinValue;
            foreach (Pair<SPos, int> ssrPair in scannerList) {
                SPos p1 = ssrPair.first;
                int shortRange = ssrPair.second;
                int testMinX = p1.X - (shortRange);
                if (testMinX < minX) minX = testMinX;
                int testMaxX = p1.X + (shortRange);
                if (testMaxX > maxX) maxX = testMaxX;
                int testMinY = p1.Y - (shortRange);
                if (testMinY < minY) minY = testMinY;
                int testMaxY = p1.Y + (shortRange);
                if (testMaxY > maxY) maxY = testMaxY;
            }
            // Bounding box of all scanner squares, so only stars that could be in range are
            // examined; width and height include both edges.
            Rectangle wh = new Rectangle(minX, minY, maxX - minX + 1, maxY - minY + 1);
            // for each square
            foreach (Star s in Game.sMap.StarsInRectangle(wh)) {

                // manageable special: control of planet assumed to stay the same
                // unless overridden by active scanning action. so don't have to look
                // for new hidden colonies every turn.
                bool colonySearch = false;

                // first, scan at always-available in-range level 1 -- to see what's out there
                if (p.TurnStarObserved(s.Index) == -1) {
                    // never seen before -- observe for first time
                    colonySearch = true;
                } else if (scanLevel >= 1) {
                    // have seen it before. see if there are new colonies that might be hidden
                    Colony lookForNewHiddenColony = Colony.GetColonyAt(s.Pos);
                    // Stars seen before are rescanned only if the known owner differs from the
                    // actual, non-hidden colony owner, which keeps the per-turn cost low.
                    if (lookForNewHiddenColony != null && lookForNewHiddenColony.HiddenFromScan() == false
                        && lookForNewHiddenColony.ControllingPlayer != p
                        && p.PlayerBelievedToOwnStar(s.Index) != lookForNewHiddenColony.ControllingPlayer) {
                        // check for hidden colony
                        colonySearch = true;
                    }
                }
                if (colonySearch == false) continue;
                // check for blockage
                if (Game.sMap.ScanBlockedSquares.Contains(s.Pos)) continue;
                // then check to see if the system is actually close enough to be in range
                bool inRange = false;
                foreach (Pair<SPos, int> ssrPair in scannerList) {
                    int dist =  StarMap.DistanceInSquares(ssrPair.first, s.Pos);
                    int sr = ssrPair.second;
                    if (dist <= sr) {
                        inRange = true;
                        break;
                    }
                }
                if (inRange) {                    
                    // do the scan proper: only get back level 1 data
                    Player colonyPlayer = p.PlayerBelievedToOwnStar(s.Index);
                    // improve the level to 2 (and possibly 3, if level 3 capability is present)
                    if (scanLevel >= 1) {
                        // colony may be different -- then tell the player
                        Colony c = Colony.GetColonyAt(s.Pos);
                        // Hidden colonies leave the believed owner as it was; an empty star clears
                        // a stale owner.
                        if (c != null && !c.HiddenFromScan()) {
                            if (colonyPlayer != c.ControllingPlayer) {
                                p.AddPlayerMessage(new PMColonyDiscovered(c));
                            }                            
                            colonyPlayer = c.ControllingPlayer;
                        } else if (c == null && colonyPlayer != null) {
                            colonyPlayer = null;
                        }                          
                    }
                    p.SetStarKnowledge(s.Index, colonyPlayer, Game.CurrentTurn, false);
                }
            }
        }

        /// <summary>
        /// Turns exact counts into a vague description when part of a contact group is only partly
        /// seen.
        /// </summary>
        public static string ReportShipNumbers(int fullyVisible, int partlyVisible) {
            // nothing seen at all
            if (fullyVisible + partlyVisible == 0) {
                return StringDB.LOC[834]; // "no contacts"
            }

            // if most are in, then it's pretty clear
            if (partlyVisible == 0 || partlyVisible < (fullyVisible / 10)) {
                if (fullyVisible != 1) {
                    return string.Format (
                      StringDB.LOC[836], fullyVisible); // "{0} ships sighted"
                }else {
                    return StringDB.LOC[835]; // "one ship sighted "
                }
            }
            // otherwise, emote a little
            int totalCount = fullyVisible + partlyVisible;

            if (totalCount < 6) {
                return string.Format (
                  StringDB.LOC[837], 6); // "Less than {0} ships"
            } else if (totalCount < 14) {
                return string.Format (
                  StringDB.LOC[838], 10); // "More than 10 ships"
            } else if (totalCount < 36) {
                return
                  StringDB.LOC[839] + // "More than "
                  25 +
                  StringDB.LOC[840]; // " ships"
            } else if (totalCount < 64) {
                return string.Format (
                  StringDB.LOC[838], 50); // "More than 50 ships"
            } else {
                return string.Format (
                  StringDB.LOC[841], (totalCount+50) / 100 * 100); // "Over {0} ships"
            }
        }
    }
}

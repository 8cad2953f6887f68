/*
 * Builds the fleet markers drawn in one star-map square. For a viewing player, square and zoom
 * level, it sorts the fleets there into up to four symbols: own moving, own stationary, enemy, and
 * neutral or one combined foreign symbol. It also records one TrailData per contributing fleet.
 * The static constructor loads per-zoom layout from panel descriptors into numFleetPositions and
 * FleetSymbol's static tables, which every later size and position calculation reads. Each Create
 * method scans fleets, picks a size index from the visible ship total, a symbol set and a frame
 * from GetFleetFrame, then appends to symbols. FleetSymbol builds its tool-tip text on demand, and
 * SetAnimDataForFleet fills animation data for one fleet with the same sizing rules.
 */
using System.Collections.Generic;
using System.Drawing;
using Cydato.Forms;
using Cydato;

using Armada2526.Campaign;
using Armada2526.CoreTypes;
using Armada2526.Sound;
using Armada2526.SharedUI;
using Armada2526.CoreGame;

using Info = Armada2526.Campaign.ScanMap.Info;

namespace Armada2526.CampaignUI
{
    class SquareFleetView
    {
        /// <summary>
        /// Slot values double as the second index of FleetSymbol.fleetAreas, so their order must
        /// match InitFromDescrioptor: Own 0, OwnHome 1, Enemy 2, Neutral 3.
        /// </summary>
        public enum Slot { Own, OwnHome, Enemy, Neutral };
        /// <summary>
        /// Four entries suffice because the constructor creates at most two own symbols plus either
        /// one combined foreign symbol or one enemy and one neutral symbol; only the first
        /// numSymbols entries are filled.
        /// </summary>
        public FleetSymbol[] symbols = new FleetSymbol[4];
        /// <summary>
        /// Each entry's slotIndex is the value numSymbols had while its fleet was counted, which is
        /// the index in symbols of the symbol that fleet belongs to.
        /// </summary>
        public List<TrailData> trails = new List<TrailData>();
        const int defaultFacingIndex = 0;


        public int numSymbols = 0;
        CoreGame.Player player;
        int zoomLevel;
        int numFleetSizes;
        SPos pos;
        /// <summary>
        /// UnknownFleet is the enum's zero value, so a FleetSymbol whose ttType is never assigned
        /// reports the unknown-fleet text.
        /// </summary>
        public enum ToolTipType { UnknownFleet, NeutralFleets, EnemyFleets, MixedFleets, PlayerFleet, };
        Rectangle rect;
        /// <summary>
        /// Compared with 0 to mean nothing in the square is detected; forced to ShowAll when fog of
        /// war is off.
        /// </summary>
        Campaign.ScanMap.Info scanLevel;
        int hypersenseLevel;

        /// <summary>
        /// One icon-size count per zoom level; the initializer length must equal the number of zoom
        /// levels, so that range spans five levels. These arrays are indexed directly by zoomLevel
        /// starting at 0.
        /// </summary>
        static int[] numIcons = new int[(StarMapViewer.MAX_ZOOM_LEVEL - StarMapViewer.MIN_ZOOM_LEVEL + 1)] { 5, 5, 5, 5, 5 };
        /// <summary>
        /// Filled once by the static constructor; below 3 there is no home slot, and above 3 a
        /// separate neutral slot exists.
        /// </summary>
        static int[] numFleetPositions;

        /// <summary>
        /// When false, unknown-fleet and own-fleet symbols keep the default ttType; enemy, neutral
        /// and mixed symbols set it regardless.
        /// </summary>
        bool createToolTip;

        public SquareFleetView(Player p, SPos pos, Rectangle r, int zoomLevel)
            : this(p, pos, r, zoomLevel, false) { }
        /// <summary>
        /// Runs once before first use and loads descriptors "StarSystemZoom0", "StarSystemZoom1"
        /// and so on; maxLevel is the level count minus one, so the inclusive loop covers every
        /// level.
        /// </summary>
        static SquareFleetView()
        {
            int maxLevel = (StarMapViewer.MAX_ZOOM_LEVEL - StarMapViewer.MIN_ZOOM_LEVEL + 1) - 1;
            numFleetPositions = new int[maxLevel + 1];
            PanelDescriptor[] panels = new PanelDescriptor[maxLevel + 1];
            for (int l = 0; l <= maxLevel; ++l)
            {
                PanelDescriptor pd = PanelDescriptor.GetDescriptor("StarSystemZoom" + l);
                panels[l] = pd;
                numFleetPositions[l] = pd.GetValue("NumFleetPositions");
                FleetSymbol.InitFromDescrioptor(pd, l);
            }
        }

        public SquareFleetView(Player p, SPos pos, Rectangle r, int zoomLevel, bool createToolTip)
        {
            this.pos = pos;
            this.player = p;
            this.zoomLevel = zoomLevel;
            this.rect = r;
            this.createToolTip = createToolTip;
            this.numFleetSizes = numIcons[zoomLevel];

            // With no viewing player there is no scan map to filter by, so every fleet is merged
            // into one symbol without fog checks.
            if (p == null)
            {
                CreateNoPlayerSymbols();
                return;
            }

            hypersenseLevel = Game.UIPlayerScanMap.GetHypersenseLevel(pos);
            scanLevel = Game.UIPlayerScanMap[pos.X, pos.Y];
            // With fog of war off, everything in the square counts as fully scanned.
            if (!Game.FogOfWar)
                scanLevel = Campaign.ScanMap.Info.ShowAll;

            // Fewer than 3 positions means no home slot exists, so moving and stationary own
            // fleets share one symbol in the Own slot.
            if (numFleetPositions[zoomLevel] < 3)
                CreatePlayerSymbol(Fleet.FleetAction.Any, Slot.Own);
            else
            {
                CreatePlayerSymbol(Fleet.FleetAction.Moving, Slot.Own);
                CreatePlayerSymbol(Fleet.FleetAction.NotMoving, Slot.OwnHome);
            }

            // A zero scan level means nothing foreign here is visible to the player, so no foreign
            // symbol is built.
            if (scanLevel != 0)
            {
                // With three or fewer positions there is no neutral slot, and at presence-only
                // detail owners can't be told apart, so all foreign fleets merge into one symbol
                // in the Enemy slot.
                if (numFleetPositions[zoomLevel] <= 3 || scanLevel == Info.PresenceOnly)
                    this.CreateNonPlayerSymbol(Slot.Enemy);
                else
                {
                    // The enemy symbol is built first so the neutral symbol can take the Enemy
                    // slot when no enemy symbol was created.
                    bool haveEnemyFleets = this.CreateEnemySymbol();
                    Slot s = Slot.Enemy;
                    if (haveEnemyFleets)
                        s = Slot.Neutral;
                    CreateNeutralSymbol(s);
                }
            }
        }


        /// <summary>
        /// Merges every visible foreign fleet whose owner is not identified as at war into one
        /// symbol in the given slot; returns false and adds nothing when no such fleet is visible.
        /// </summary>
        private bool CreateNeutralSymbol(Slot slot)
        {
            if (scanLevel == 0)
                return false;
            int numShips = 0;
            int numExtended = 0;
            Player firstPlayer = null;
            bool foundOtherPlayer = false;
            bool allUnknown = true;
            bool haveNeutralFleets = false;
            int frameIndex = -1;
            foreach (Fleet f in Fleet.InSquare(player, pos, Fleet.FleetRelation.NotOwn))
            {
                int num, numEx;
                Info detail = f.CountVisibleShips(player, scanLevel, hypersenseLevel, out num, out numEx);
                if (detail != 0)
                {
                    // The owner and war status are used only for fleets seen beyond presence. A
                    // presence-only fleet is counted even if its owner is at war, and it leaves
                    // allUnknown set.
                    if (detail > Info.PresenceOnly)
                    {
                        if (Game.Diplomacy.AtWar(player, f.Player))
                            continue;
                        if (firstPlayer == null)
                            firstPlayer = f.Player;
                        else if (f.Player != firstPlayer)
                            foundOtherPlayer = true;
                        allUnknown = false;
                    }
                    numShips += num;
                    numExtended += numEx;
                    haveNeutralFleets = true;
                    // numSymbols is only incremented after the loop, so here it already equals the
                    // index the new symbol will take.
                    trails.Add(new TrailData(f, detail, numSymbols, num + numEx, zoomLevel));
                    frameIndex = GetFleetFrame(f, slot, frameIndex);
                }
            }

            if (!haveNeutralFleets)
                return false;

            int numTotal = numShips + numExtended;
            int i;
            // A fleet can be detected while its ship counts stay hidden; the middle size index is
            // then used, e.g. 5 sizes give (5 + 1) / 2 = 3.
            if (numTotal == 0)
                i = (numFleetSizes + 1) / 2;
            else
                i = Fleet.FleetSizeIconForShip(numTotal, numFleetSizes);

            FleetSymbol sym = new FleetSymbol(pos);
            if (allUnknown)         // No fleet we have any info on
            {
                sym.SetSymbol(PlayerSymbolSet.genericUnknown, i, zoomLevel);
                if (createToolTip)
                    sym.ttType = ToolTipType.UnknownFleet;
            }
            else if (foundOtherPlayer)      // Mixed neutral fleets, none being us nor at war
            {
                sym.SetSymbol(PlayerSymbolSet.genericNeutral, i, zoomLevel);
                sym.ttType = ToolTipType.NeutralFleets;
            }
            else                                // All neutrals above are the same owner
            {
                // firstPlayer is non-null here, because allUnknown is cleared only in the branch
                // that sets firstPlayer.
                sym.SetSymbol(firstPlayer.Symbols, i, zoomLevel);
                sym.ttType = ToolTipType.NeutralFleets;
            }
            sym.SetSymbolBounds(slot, rect, zoomLevel);
            sym.Frame = frameIndex;
            symbols[numSymbols++] = sym;
            return true;
        }


        /// <summary>
        /// Needs at least PlayerOnly detail for the square because an enemy symbol must identify
        /// the owner; returns false when no enemy fleet reaches that level.
        /// </summary>
        private bool CreateEnemySymbol()
        {
            if (scanLevel < Info.PlayerOnly)
                return false;
            int numShips = 0;
            int numExtended = 0;
            Player firstPlayer = null;
            bool foundOtherPlayer = false;
            bool haveEnemyFleets = false;
            int frameIndex = -1;
            foreach (Fleet f in Fleet.InSquare(player, pos, Fleet.FleetRelation.Enemy))
            {
                int num, numEx;
                Info detail = f.CountVisibleShips(player, scanLevel, hypersenseLevel, out num, out numEx);
                // Fleets seen at lower detail add no count and no trail here.
                if (detail >= Info.PlayerOnly)
                {
                    numShips += num;
                    numExtended += numEx;
                    haveEnemyFleets = true;
                    if (firstPlayer == null)
                        firstPlayer = f.Player;
                    else if (f.Player != firstPlayer)
                        foundOtherPlayer = true;
                    trails.Add(new TrailData(f, detail, numSymbols, num + numEx, zoomLevel));
                    frameIndex = GetFleetFrame(f, Slot.Enemy, frameIndex);
                }
            }

            if (!haveEnemyFleets)
                return false;

            int numTotal = numShips + numExtended;
            int i;
            if (numTotal == 0)
                i = (numFleetSizes + 1) / 2;
            else
                i = Fleet.FleetSizeIconForShip(numTotal, numFleetSizes);

            FleetSymbol sym = new FleetSymbol(pos);
            // Several enemy owners share the generic enemy set; a single owner is drawn with its
            // own symbols.
            if (foundOtherPlayer)
            {
                sym.SetSymbol(PlayerSymbolSet.genericEnemy, i, zoomLevel);
                sym.ttType = ToolTipType.EnemyFleets;
            }
            else
            {
                sym.SetSymbol(firstPlayer.Symbols, i, zoomLevel);
                sym.ttType = ToolTipType.EnemyFleets;
            }
            sym.SetSymbolBounds(Slot.Enemy, rect, zoomLevel);
            sym.Frame = frameIndex;
            symbols[numSymbols++] = sym;
            return true;
        }


        /// <summary>
        /// Used when slots are few or detail is presence-only, and merges every visible foreign
        /// fleet, at war or not, into one symbol.
        /// </summary>
        private bool CreateNonPlayerSymbol(Slot slot)
        {
            if (scanLevel == 0)
                return false;
            int numShips = 0;
            int numExtended = 0;
            Player firstPlayer = null;
            bool foundOtherPlayer = false;
            bool allUnknown = true;
            bool haveOtherFleets = false;
            bool warFleet = false;
            int frameIndex = -1;
            foreach (Fleet f in Fleet.InSquare(player, pos, Fleet.FleetRelation.NotOwn))
            {
                int num, numEx;
                Info detail = f.CountVisibleShips(player, scanLevel, hypersenseLevel, out num, out numEx);
                if (detail != 0)
                {
                    if (detail > Info.PresenceOnly)
                    {
                        // warFleet matters only when owners are mixed: it picks the generic enemy
                        // set over the generic neutral one.
                        if (Game.Diplomacy.AtWar(player, f.Player))
                            warFleet = true;
                        if (firstPlayer == null)
                            firstPlayer = f.Player;
                        else if (f.Player != firstPlayer)
                            foundOtherPlayer = true;
                        allUnknown = false;
                    }
                    numShips += num;
                    numExtended += numEx;
                    haveOtherFleets = true;
                    trails.Add(new TrailData(f, detail, numSymbols, num + numEx, zoomLevel));
                    frameIndex = GetFleetFrame(f, slot, frameIndex);
                }
            }

            if (!haveOtherFleets)
                return false;

            int numTotal = numShips + numExtended;
            int i;
            if (numTotal == 0)
                i = (numFleetSizes + 1) / 2;
            else
                i = Fleet.FleetSizeIconForShip(numTotal, numFleetSizes);

            FleetSymbol sym = new FleetSymbol(pos);
            if (allUnknown)
            {
                sym.SetSymbol(PlayerSymbolSet.genericUnknown, i, zoomLevel);
                if (createToolTip)
                    sym.ttType = ToolTipType.UnknownFleet;
            }
            else if (foundOtherPlayer)
            {
                sym.ttType = ToolTipType.MixedFleets;
                if (warFleet)
                    sym.SetSymbol(PlayerSymbolSet.genericEnemy, i, zoomLevel);
                else
                    sym.SetSymbol(PlayerSymbolSet.genericNeutral, i, zoomLevel);
            }
            else
            {
                // A single identified owner keeps its own symbols even when at war.
                sym.SetSymbol(firstPlayer.Symbols, i, zoomLevel);
                sym.ttType = ToolTipType.MixedFleets;
            }
            sym.SetSymbolBounds(slot, rect, zoomLevel);
            sym.Frame = frameIndex;
            symbols[numSymbols++] = sym;
            return true;
        }


        /// <summary>
        /// Sums the player's fleets that match the requested action; returns false if their total
        /// ship count is zero.
        /// </summary>
        private bool CreatePlayerSymbol(Fleet.FleetAction action, Slot slot)
        {
            int ships = 0;
            int frameIndex = -1;

            foreach (Fleet f in Fleet.InSquare(player, pos))
            {
                if (f.MatchesAction(action))
                {
                    ships += f.NumShips;

                    // Own fleets are fully known, so trails use ShowAll and the real ship count.
                    trails.Add(new TrailData(f, Info.ShowAll, numSymbols, f.NumShips, zoomLevel));
                    frameIndex = GetFleetFrame(f, slot, frameIndex);
                }
            }

            if (ships == 0)     // No ships found
                return false;

            // The total is positive here, so no middle-size fallback is needed.
            int i = Fleet.FleetSizeIconForShip(ships, numFleetSizes);
            FleetSymbol sym = new FleetSymbol(pos);
            sym.SetSymbol(player.Symbols, i, zoomLevel);
            sym.SetSymbolBounds(slot, rect, zoomLevel);
            sym.Frame = frameIndex;
            symbols[numSymbols++] = sym;
            if (createToolTip)
            {
                sym.ttType = ToolTipType.PlayerFleet;
            }
            return true;
        }


        /// <summary>
        /// Merges every fleet in the square regardless of owner; it uses the generic neutral set if
        /// owners differ, otherwise the single owner's symbols.
        /// </summary>
        private bool CreateNoPlayerSymbols()
        {
            int ships = 0;
            bool haveOtherPlayer = false;
            CoreGame.Player firstPlayer = null;
            int frameIndex = -1;

            foreach (Fleet f in Fleet.InSquare(pos))
            {
                ships += f.NumShips;
                if (firstPlayer == null)
                    firstPlayer = f.Player;
                else if (f.Player != firstPlayer)
                    haveOtherPlayer = true;
                trails.Add(new TrailData(f, Info.ShowAll, numSymbols, f.NumShips, zoomLevel));
                // The frame is computed as for the Own slot, so at a star it is 9, though the
                // symbol is placed in the Enemy slot.
                frameIndex = GetFleetFrame(f, Slot.Own, frameIndex);
            }

            if (ships == 0)     // No ships found
                return false;

            int i = Fleet.FleetSizeIconForShip(ships, numFleetSizes);
            FleetSymbol sym = new FleetSymbol(pos);
            // MixedFleets leads ToolTipText to GetNoPlayerTT when there is no viewing player.
            sym.ttType = ToolTipType.MixedFleets;
            if (haveOtherPlayer)
                sym.SetSymbol(PlayerSymbolSet.genericNeutral, i, zoomLevel);
            else
                sym.SetSymbol(firstPlayer.Symbols, i, zoomLevel);
            sym.SetSymbolBounds(Slot.Enemy, rect, zoomLevel);
            sym.Frame = frameIndex;
            symbols[numSymbols++] = sym;
            return true;
        }


        /// <summary>
        /// Sets the animation data for a fleet symbol
        /// </summary>
        internal static void SetAnimDataForFleet(Fleet f, Fleet.AnimationData an)
        {
            Player player = Game.UIPlayer;
            int numShips = 0;
            int numExtended = 0;
            Campaign.ScanMap.Info detail;
            // Only fleets of other players are filtered, and only under fog with a viewing player;
            // in every other case the fleet is shown fully.
            if (player != null && (f.Player != player) && Game.FogOfWar)
            {
                // Both the last free-space position and the current position are checked; the
                // fleet stays visible if either one is scanned.
                detail = Game.TurnPlayerScanMap[f.LastFreeSpacePos];
                an.ScanLevel = Game.TurnPlayerScanMap[f.Pos];
                if (an.ScanLevel == 0 && detail == 0)
                {
                    an.Visible = false;
                    return;
                }
                an.Visible = true;

                if (player != null)
                {
                    int hypersenseLevel = Game.TurnPlayerScanMap.GetHypersenseLevel(f.LastFreeSpacePos);
                    detail = f.CountVisibleShips(player, detail, hypersenseLevel, out numShips, out numExtended);
                    hypersenseLevel = Game.TurnPlayerScanMap.GetHypersenseLevel(f.Pos);
                    // This second call overwrites the counts from the first, so ship numbers
                    // reflect the current position.
                    an.ScanLevel = f.CountVisibleShips(player, an.ScanLevel, hypersenseLevel, out numShips, out numExtended);
                    if (an.ScanLevel == 0 && detail == 0)
                    {
                        an.Visible = false;
                        return;
                    }
                    // The fleet is shown at the better detail of its two positions.
                    if (an.ScanLevel < detail)
                        an.ScanLevel = detail;
                }
                else
                {
                    numShips = f.NumShips;
                }
            }
            else
            {
                an.Visible = true;
                an.ScanLevel = Info.ShowAll;
                numShips = f.NumShips;
            }
            PlayerSymbolSet symbol;
            // At presence-only detail the owner is hidden, so the generic unknown colors and
            // symbols are used.
            if (an.ScanLevel == Info.PresenceOnly)
                symbol = PlayerSymbolSet.genericUnknown;
            else
                symbol = f.Player.Symbols;
            an.PrimaryColor = symbol.PrimaryColor;
            an.SecondaryColor = symbol.SecondaryColor;
            an.FleetSymbol = symbol.FleetSymbol;
            an.FleetSymbol_NC = symbol.FleetSymbol_NC;
            // numExtended stays 0 outside the fog branch, so there only NumShips counts.
            int num = numShips + numExtended;
            int i;
            // A fixed five sizes are used here, matching numIcons; a zero total gives the middle
            // index (5 + 1) / 2 = 3.
            if (num == 0)
                i = (5 + 1) / 2;
            else
                i = Fleet.FleetSizeIconForShip(num, 5);
            an.SizeIndex = i;
            // A fleet at its last free-space position gets the square's frame (fixed star frames
            // or facing); otherwise it uses GetFacingIndex(false).
            if (f.Pos == f.LastFreeSpacePos)
            {
                Slot s;
                if (f.Player == Game.UIPlayer)
                    s = Slot.Own;
                else
                    s = Slot.Enemy;
                an.Frame = GetFleetFrame(f, s, -1);
            }
            else
                an.Frame = f.GetFacingIndex(false);
        }

        /// <summary>
        /// Maps a ship count to a size index with the icon count of the given zoom level.
        /// </summary>
        internal static int GetSizeIndex(int numShips, int zoomLevel)
        {
            return Fleet.FleetSizeIconForShip(numShips, numIcons[zoomLevel]);
        }


        /// <summary>
        /// Folds one fleet into a symbol's frame, where dirIndex is the frame so far and -1 means
        /// none yet. In a square with a star the frame is fixed by slot: 8 for OwnHome, 9 for Own,
        /// 10 for others. Otherwise it is the facing index: facings 2 then 2 give 2, while 2 then 6
        /// give 0. Once 0, every later fleet keeps it at 0.
        /// </summary>
        private static int GetFleetFrame(Fleet f, Slot slot, int dirIndex)
        {
            if (Game.sMap.GetStarAt(f.Pos) != null)
            {
                if (slot == Slot.OwnHome)
                    return 8;
                if (slot == Slot.Own)
                    return 9;
                else
                    return 10;
            }
            int num = f.GetFacingIndex(true);
            if (dirIndex == -1)
                return num;
            else if (num != dirIndex)
                return 0;       // Flight line can't represent multiple different fleets, show forward only
            return num;
        }

        /// <summary>
        /// One drawn marker: screen bounds, animation frame, symbol set, scale and the square it
        /// belongs to. ToolTipText reads the square's fleets live, so its text reflects the time of
        /// the request.
        /// </summary>
        public class FleetSymbol: IAutoToolTip
        {
            /// <summary>
            /// Rectangles per [zoom, slot], relative to the square. The OwnHome and Neutral entries
            /// are only loaded for levels with enough positions; otherwise they stay empty.
            /// </summary>
            public static Rectangle[,] fleetAreas = new Rectangle[(StarMapViewer.MAX_ZOOM_LEVEL - StarMapViewer.MIN_ZOOM_LEVEL + 1), 4];
            public Rectangle bounds;
            public int Frame;
            public PlayerSymbolSet symbol;
            public float sizeModifier;
            /// <summary>
            /// Scale factors per [sizeIndex, zoom]; row 0 holds the Huge value down to row 4
            /// holding Tiny.
            /// </summary>
            public static float[,] sizeModifiers = new float[5, (StarMapViewer.MAX_ZOOM_LEVEL - StarMapViewer.MIN_ZOOM_LEVEL + 1)];
            public ToolTipType ttType;
            public SPos pos;

            public FleetSymbol(SPos p)
            {
                this.pos = p;
            }

            /// <summary>
            /// SetSymbol must run first because it sets sizeModifier; at the default 0 the symbol
            /// would get zero size.
            /// </summary>
            internal void SetSymbolBounds(Slot slot, Rectangle pos, int zoomLevel)
            {
                bounds.Size = CalcSymbolSize(zoomLevel, sizeModifier);
                bounds.Location = CalcSlotLocation(slot, bounds.Size, zoomLevel);
                bounds.Location = new Point(bounds.Location.X + pos.X, bounds.Location.Y + pos.Y);
            }

            /// <summary>
            /// Centers the symbol in its slot area: an area at X 10 with width 40 and a symbol 20
            /// wide gives X = 10 + (40 - 20) / 2 = 20.
            /// </summary>
            internal static Point CalcSlotLocation(Slot slot, Size symSz, int zoomLevel)
            {
                Point p = fleetAreas[zoomLevel, (int)slot].Location;
                p.X += (fleetAreas[zoomLevel, (int)slot].Width - symSz.Width) / 2;
                p.Y += (fleetAreas[zoomLevel, (int)slot].Height - symSz.Height) / 2;
                return p;
            }

            /// <summary>
            /// Always scales the Own area, so symbols of equal size index are equally large in
            /// every slot; e.g. width 40 * 0.75 = 30, with fractions truncated.
            /// </summary>
            internal static Size CalcSymbolSize(int zoomLevel, float sizeModifier)
            {
                Size sz = new Size(
                    (int)(fleetAreas[zoomLevel, 0].Width * sizeModifier),
                    (int)(fleetAreas[zoomLevel, 0].Height * sizeModifier));
                return sz;
            }

            internal static Size CalcSymbolSizeFromIndex(int zoomLevel, int sizeIndex)
            {
                // Same result as CalcSymbolSize, with the modifier looked up from the size index.
                float sizeModifier = sizeModifiers[sizeIndex , zoomLevel];
                Size sz = new Size(
                    (int)(fleetAreas[zoomLevel, 0].Width * sizeModifier),
                    (int)(fleetAreas[zoomLevel, 0].Height * sizeModifier));
                return sz;
            }

            public void SetSymbol(PlayerSymbolSet ss, int index, int zoomLevel)
            {
                // Only the size and symbol set are stored; bounds stay stale until SetSymbolBounds
                // is called.
                sizeModifier = sizeModifiers[index, zoomLevel];
                this.symbol = ss;
            }

            /// <summary>
            /// Loads one zoom level's slot rectangles and size factors; the slot indices used here
            /// must match the Slot enum values.
            /// </summary>
            internal static void InitFromDescrioptor(PanelDescriptor pd, int level)
            {
                int numFleetPositions = pd.GetValue("NumFleetPositions");
                fleetAreas[level, 2] = pd.GetArea("EnemyFleetArea");
                fleetAreas[level, 0] = pd.GetArea("OwnFleetArea");
                if (numFleetPositions > 2)
                    fleetAreas[level, 1] = pd.GetArea("HomeFleetArea");
                if (numFleetPositions > 3)
                    fleetAreas[level, 3] = pd.GetArea("NeutralFleetArea");

                sizeModifiers[0, level] = pd.GetValueF("FleetSizeHuge");
                sizeModifiers[1, level] = pd.GetValueF("FleetSizeLarge");
                sizeModifiers[2, level] = pd.GetValueF("FleetSizeMedium");
                sizeModifiers[3, level] = pd.GetValueF("FleetSizeSmall");
                sizeModifiers[4, level] = pd.GetValueF("FleetSizeTiny");
            }
            /// <summary>
            /// Text is rebuilt on every read and wrapped at 50 characters; the setter discards any
            /// value.
            /// </summary>
            public string ToolTipText
            {
                get
                {
                    string text;
                    switch (ttType)
                    {
                        case ToolTipType.EnemyFleets:
                            text = OtherPlayerFleetsTT(true, false);
                            break;
                        case ToolTipType.NeutralFleets:
                            text = OtherPlayerFleetsTT(false, true);
                            break;
                        case ToolTipType.MixedFleets:
                            text = OtherPlayerFleetsTT(true, true);
                            break;
                        case ToolTipType.PlayerFleet:
                            text = PlayerFleetsToolTip();
                            break;
                        case ToolTipType.UnknownFleet:
                            text = Cydato.StringDB.LOC[607];
                            break;
                        default:
                            text = "### Unknown tool tip type " + ttType + " ###";
                            break;
                    }
                    text = TaggedTextRenderer.WrapString(text, 50);
                    return text;
                }
                set { }
            }
            /// <summary>
            /// Two passes list the viewing player's fleets: first those not waiting for orders,
            /// each with its turns to destination, then those waiting for orders.
            /// </summary>
            private string PlayerFleetsToolTip()
            {
                Player p = Game.UIPlayer;
                string r = Cydato.StringDB.LOC[608];

                for (int i = 0; i < 2; ++i)
                {
                    foreach (Fleet f in Fleet.InSquare(p, this.pos))
                    {
                        if (f.IsWaitingForOrders() == (i == 1))
                        {
                            string where;
                            string what = f.GetActionDescription(true, out where);
                            r += "<HS>" + what + where + "\n";
                            r += f.GetBreakdownString(true);
                            if (!f.IsWaitingForOrders())
                                r += string.Format(Cydato.StringDB.LOC[1678], f.GetTurnsToDestination());
                        }
                    }
                }

                r += Cydato.StringDB.LOC[609];
                return r;
            }

            /// <summary>
            /// Lists non-own fleets filtered by the flags: war status picks showEnemy, otherwise
            /// showNeutral. Each line is color-tagged, with one color for war, one for allied and
            /// one for other neutral owners.
            /// </summary>
            private string OtherPlayerFleetsTT(bool showEnemy, bool showNeutral)
            {
                string pre;
                Player player = Game.UIPlayer;
                if (player == null)
                    return GetNoPlayerTT();

                string fleetInfoTxt = "";

                int numShips, numExtended;
                foreach (Fleet f in Fleet.InSquare(pos))
                {
                    if (f.Player != player)
                    {
                        if (Game.Diplomacy.AtWar(player, f.Player))
                        {
                            if (!showEnemy)
                                continue;
                            pre = "<Color ff8080>";
                        }
                        else
                        {
                            if (!showNeutral)
                                continue;
                            if (Game.Diplomacy.Allied(player, f.Player))
                                pre = "<Color 80ff80>";
                            else
                                pre = "<Color ffff80>";
                        }

                        Info detail = f.CountVisibleShips(player, Game.UIPlayerScanMap[pos],
                            Game.UIPlayerScanMap.GetHypersenseLevel(pos), out numShips, out numExtended);
                        // Base-level detail, or no fog, shows the full breakdown; PlayerOnly shows
                        // the owner with a localized suffix; lower detail shows only the reported
                        // ship numbers.
                        if (detail >= Info.BaseLevel || !Game.FogOfWar)
                        {
                            fleetInfoTxt = fleetInfoTxt + pre + f.Player.FleetPhrase + "</Color>\n";
                            fleetInfoTxt += f.GetBreakdownString(false);
                        }
                        else if (detail == Info.PlayerOnly)
                        {
                            fleetInfoTxt = fleetInfoTxt + pre + f.Player.FleetPhrase + "</Color>" + Cydato.StringDB.LOC[611];
                        }
                        else
                        {
                            fleetInfoTxt = fleetInfoTxt + pre + f.Player.FleetPhrase + "</Color> "
                                + Campaign.ScanMap.ReportShipNumbers(numShips, numExtended) + "\n";
                        }
                    }
                }

                return fleetInfoTxt;
            }

            /// <summary>
            /// With no viewing player, details are listed only when fog is off; under fog the tip
            /// is empty.
            /// </summary>
            private string GetNoPlayerTT()
            {
                if (Game.FogOfWar)
                    return "";

                string result = "";

                string where;
                foreach (Fleet f in Fleet.InSquare(pos))
                {
                    string what = f.GetActionDescription(true, out where);
                    result += f.Player.FleetPhrase + "\n";
                    result = result + "<HS>" + what + where + "\n";
                    result += f.GetBreakdownString(true);
                }

                return result;
            }
        }

        /// <summary>
        /// Trail drawing data for one fleet: its scan detail, the index of its symbol and a width
        /// derived from its own ship count.
        /// </summary>
        public class TrailData
        {
            public float width;
            public Fleet fleet;
            public Info scanLevel;
            public int slotIndex;

            public TrailData(Fleet f, Info scanLevel, int slot, int numShips, int zoomLevel)
            {
                this.fleet = f;
                this.scanLevel = scanLevel;
                this.slotIndex = slot;
                // Sizes always use five icons here, regardless of the zoom level's numIcons entry.
                int sizeIndex = Fleet.FleetSizeIconForShip(numShips, 5);
                this.width = GetTrailWidth(zoomLevel, sizeIndex);
            }
            public static float GetTrailWidth(int zoomLevel, int sizeIndex)
            {
                // Width is the Own area width at this zoom times the size factor, e.g. 40 * 0.5 =
                // 20.
                return FleetSymbol.fleetAreas[zoomLevel, 0].Width * FleetSymbol.sizeModifiers[sizeIndex, zoomLevel];
            }
        }
    }

}

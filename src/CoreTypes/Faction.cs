/*
 * Loads faction definitions from the base Factions XML and any mod add files into the static
 * Factions list, then fills in missing symbol sets, checks them for duplicates and counts the
 * distinct rebel factions. Each Faction element either carries its own Data element (race, symbol,
 * rebel faction, elimination rule) or names an earlier faction to copy from, with flags that clear
 * inherited parts; child elements then add colonies, fleets, techs, capabilities, AI strategies,
 * victory points, cash and belief, and localized strings finally override the names. StartColony
 * and StartFleet keep the parsed starting setup and later build colonies and ships for a Player.
 * Generic factions act as per-race templates that CreateGenericFaction clones with a Roman numeral
 * suffix. Because parsing looks up races, ship types, technologies, facilities, defences and
 * ground units, and copy sources in Factions itself, those tables must be filled first and a copy
 * source must be defined earlier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Armada2526.CoreGame;
using System.Diagnostics;
using Armada2526.Campaign;
using Cydato;
using Armada2526;

namespace Armada2526.CoreTypes
{
    /// <summary>
    /// One faction definition; loaded instances live in the static Factions list, and those marked
    /// Generic serve as templates rather than directly used definitions.
    /// </summary>
    [Serializable]
    class Faction
    {
        /// <summary>
        /// Set at the end of the XML constructor to the short name as written in the data, before
        /// localization can replace ShortName, so it stays usable as the key prefix for the "
        /// Fleet", " Desc", " Full" and " Short" string lookups.
        /// </summary>
        public string ID { get; protected set; }
        public string FullName { get; protected set; }
        public string ShortName { get; protected set; }
        public string FleetPhrase { get; protected set; }
        /// <summary>
        /// Used by CreateGenericFaction as the stem for numbered copies; when null the race name
        /// plus " Faction" is used instead.
        /// </summary>
        public string GenericBaseName { get; protected set; }
        public string Description { get; private set; }
        public Race Race { get; private set; }
        /// <summary>
        /// Index into the player symbol sets; -1 marks "not yet assigned" and is replaced by
        /// AssignSymbols or AssignSymbolsToGenericFactions.
        /// </summary>
        public int SymbolSet { get; private set; }
        /// <summary>
        /// When not null, StartColony.Create gives every colony it builds for this faction this
        /// name, after any name taken from the Colony element.
        /// </summary>
        public string OverrideHomeColonyName { get; private set; }
        public string ColonyNameSet { get; private set; }
        public bool Generic { get; private set; }
        public bool StartDormant { get; private set; }
        public bool StartFrozen { get; private set; }
        /// <summary>
        /// Resolved through FindFactionByName, so it may hold a full name, short name or ID; an
        /// empty value is ignored by CheckRebelFactions.
        /// </summary>
        public string RebelFactionName { get; private set; }
        /// <summary>
        /// Keeps its default of NoPopulation when no recognized Elimination value is read or
        /// inherited.
        /// </summary>
        public EliminationType EliminateOn { get; private set; }
        /// <summary>
        /// True as soon as at least one start colony is defined, whether read directly or inherited
        /// from a copy source.
        /// </summary>
        public bool HomePlanet { get { return Colonies.Count > 0; } }
        public int StartingCash { get; private set; }
        public string Belief { get; private set; }
        /// <summary>
        /// Only set to true by CreateGenericFaction; when true, StartColony.Create passes rename to
        /// every new colony and ignores names from the data.
        /// </summary>
        public bool AllColonyNamesRandom { get; private set; }

        /// <summary>
        /// Filled with the race's capabilities in the Data branch, or replaced through the setter
        /// by a new list built from the source faction in CopyDataFromFaction; Capability elements
        /// then add to it.
        /// </summary>
        private CapabilityList _capabilities = new CapabilityList(2);
        public CapabilityList Capabilities { get { return _capabilities; } 
            protected set { _capabilities = value; } }

        public List<string> AIStrategies { get; private set; }

        public VictoryPointList VictoryPointList { get; private set; }

        public List<StartColony> Colonies { get; private set; }
        public List<StartFleet> Fleets { get; private set; }
        public List<TechnologyItem> Technologies { get; private set; }

        /// <summary>
        /// Every loaded definition in load order; replaced definitions from mod add files are
        /// removed and the new one appended at the end.
        /// </summary>
        public static List<Faction> Factions { get; private set; }
        public static int NumRebelFactions { get; private set; }
        /// <summary>
        /// Symbol sets left for ordinary factions once the distinct rebel factions are set aside,
        /// e.g. 12 sets and 2 rebel factions give 10; only meaningful after CheckRebelFactions has
        /// run.
        /// </summary>
        public static int MaxFactions { get { return PlayerSymbolSet.NumSymbolSets - NumRebelFactions;} }

        /// <summary>
        /// Values are set from the Elimination attribute by SetEliminateOn, whose strings match
        /// these names exactly.
        /// </summary>
        public enum EliminationType { NoPopulation, NoBaseShips, DormantNoPopulation }

        static Faction()
        { 
            Factions = new List<Faction>(108); 
        }

        /// <summary>
        /// Reads the base file first with reload off, then each mod add file with reload on so its
        /// factions replace earlier ones of the same FullName. AssignSymbols must run before
        /// TestSymbols, because TestSymbols indexes an array by SymbolSet and the -1 placeholders
        /// would be out of range; CheckRebelFactions runs last so rebel names resolve against the
        /// final list.
        /// </summary>
        public static void ReadDefinitionData()
        {
            XmlReader xr = DataManager.OpenModableXMLReader(@"XML\Factions.xml");
            ReadDefinitionsFromFile(xr, false);
            DataManager.CloseXMLReader(xr);

            foreach (XmlReader xrdlc in DataManager.GetModAddFiles(@"XML\Factions_Add.xml"))
            {
                ReadDefinitionsFromFile(xrdlc, true);
                DataManager.CloseXMLReader(xrdlc);
            }

            AssignSymbols();
            TestSymbols();

            CheckRebelFactions();
        }

        /// <summary>
        /// Expects the reader on the Factions root element and builds one Faction per consecutive
        /// Faction sibling, then consumes the closing root tag.
        /// </summary>
        private static void ReadDefinitionsFromFile(XmlReader xr, bool reload)
        {
            xr.ReadStartElement("Factions");

            while (xr.IsStartElement("Faction")) //read faction names in
            {
                Faction f = new Faction(xr);
                if (reload)
                {
                    // Removal happens before the new faction is added, so it never removes itself;
                    // the match uses FullName as it stands after construction, which may already
                    // be the localized full name.
                    Factions.RemoveAll(x => { return x.FullName == f.FullName; });
                }
                Factions.Add(f);
                xr.ReadToNextSibling("Faction"); //make sure we go onto the next faction element - could have one left over due to YesNo elements
            }

            xr.ReadEndElement();
        }

        /// <summary>
        /// Returns a new list, in definition order, of every faction not marked StartDormant;
        /// generic templates are not filtered out here.
        /// </summary>
        public static List<Faction> GetActiveStartingFactions()
        {
            List<Faction> l = new List<Faction>();

            foreach (Faction f in Factions)
            {
                if (!f.StartDormant) l.Add(f);
            }
            return l;
        }

        /// <summary>
        /// Copy constructor used by CreateGenericFaction. Identity fields come straight from f,
        /// while race, name set, rebel faction, elimination rule, cash, belief and all lists come
        /// from CopyDataFromFaction, which looks the source up again in Factions by f.FullName; it
        /// is given no reader, so a failed lookup reports no file position.
        /// </summary>
        public Faction(Faction f)
        {
            AIStrategies = new List<string>();
            VictoryPointList = new VictoryPointList();
            this.Colonies = new List<StartColony>();
            this.Fleets = new List<StartFleet>();
            this.Technologies = new List<TechnologyItem>();

            ID = f.ID;
            FullName = f.FullName;
            ShortName = f.ShortName;
            this.ID = f.ID;
            this.FleetPhrase = f.FleetPhrase;
            this.Description = f.Description;
            this.SymbolSet = f.SymbolSet;
            this.OverrideHomeColonyName = f.OverrideHomeColonyName;
            this.Generic = f.Generic;
            this.StartDormant = f.StartDormant;
            CopyDataFromFaction(f.FullName, null);
        }

        /// <summary>
        /// Parses one Faction element: attributes Name, Generic, StartDormant and StartFrozen, then
        /// a first child with the short name, adjective and generic base, an optional Description,
        /// then either Data or an inheritance element, then any number of item elements.
        /// </summary>
        public Faction(XmlReader xr)
        {
            AIStrategies = new List<string>();
            VictoryPointList = new VictoryPointList();
            this.Colonies = new List<StartColony>();
            this.Fleets = new List<StartFleet>();
            this.Technologies = new List<TechnologyItem>();

            FullName = xr.GetAttribute("Name");
            string gs = xr.GetAttribute("Generic");
            if (!string.IsNullOrEmpty(gs)) Generic = bool.Parse(gs);

            string sds = xr.GetAttribute("StartDormant");
            if (!string.IsNullOrEmpty(sds)) StartDormant = bool.Parse(sds);

            string sfs = xr.GetAttribute("StartFrozen");
            if (!string.IsNullOrEmpty(sfs)) StartFrozen = bool.Parse(sfs);

            // Steps past the Faction start tag to its first child; that child's name is not
            // checked, only its ShortName, Adjective and GenericBase attributes are read.
            xr.Read();
            DataManager.ReadToNextStartElement(xr);

            ShortName = xr.GetAttribute("ShortName");
            FleetPhrase = xr.GetAttribute("Adjective");
            GenericBaseName = xr.GetAttribute("GenericBase");

            // Moves on to the second child, which decides between an inline Description and going
            // straight to Data or the inheritance element.
            xr.Read();
            DataManager.ReadToNextStartElement(xr);

            if (xr.Name == "Description")
            {
                // The description text sits in an element nested inside Description: the reader
                // steps into it, reads its text trimmed, then steps past the closing Description
                // tag to the next sibling.
                DataManager.ReadToNextStartElement(xr);
                this.Description = xr.ReadElementString().Trim();
                xr.Read(); //end Description
                DataManager.ReadToNextStartElement(xr);
            }
            else
            {
                // Without an inline description the localized "<ShortName> Desc" string is
                // required, and the assert fires when it is missing.
                Description = StringDB.GetGlobal(ShortName + " Desc");
                Trace.Assert(Description != null, string.Format(StringDB.LOC[1232], FullName));
            }

            // A Data element gives a complete definition; Symbol is mandatory here, since
            // int.Parse throws on a missing attribute.
            if (xr.Name == "Data")
            {
                SymbolSet = int.Parse(xr.GetAttribute("Symbol"));
                ColonyNameSet = xr.GetAttribute("NameSet");
                string raceName = xr.GetAttribute("Race");
                // The race must already be loaded in Race.Races; an unknown name stops loading
                // with a ValidationException naming the faction and race.
                Race = Race.Races.Find(x => { return x.Name == raceName; });
                if (Race == null) throw new DataManager.ValidationException(StringDB.LOC[1233] + FullName, StringDB.LOC[1234] + raceName);
                Capabilities.AddList(Race.Capabilities);

                // The element after Data carries RebelFaction and Elimination; its name is not
                // checked, and a missing Elimination leaves the default.
                xr.Read();
                DataManager.ReadToNextStartElement(xr);
                RebelFactionName = xr.GetAttribute("RebelFaction");

                string elim = xr.GetAttribute("Elimination");
                SetEliminateOn(elim);

                xr.Read();
            }
            else
            {
                string factionName = xr.GetAttribute("Faction");
                CopyDataFromFaction(factionName, xr);

                string cs = xr.GetAttribute("NewCapabilities");
                if (!string.IsNullOrEmpty(cs) && bool.Parse(cs))
                {
                    // Capabilities are rebuilt from the race, which was itself inherited from the
                    // source faction, dropping capabilities the source added on top of its race.
                    this.Capabilities.Clear();
                    this.Capabilities.AddList(this.Race.Capabilities);
                }
                string asts = xr.GetAttribute("NewAIStrategies");
                if (!string.IsNullOrEmpty(asts) && bool.Parse(asts)) AIStrategies.Clear();
                string vcs = xr.GetAttribute("NewVictoryConditions");
                if (!string.IsNullOrEmpty(vcs) && bool.Parse(vcs)) this.VictoryPointList.Clear();
                string sis = xr.GetAttribute("NewStartItems");
                if (!string.IsNullOrEmpty(sis) && bool.Parse(sis))
                {
                    Colonies.Clear();
                    Fleets.Clear();
                }
                string ts = xr.GetAttribute("NewTech");
                if (!string.IsNullOrEmpty(ts) && bool.Parse(ts)) this.Technologies.Clear();

                // SymbolSet is not copied from the source and its default of 0 would count as a
                // real set, so -1 marks it for AssignSymbols unless a Symbol attribute is given.
                SymbolSet = -1;
                string s = xr.GetAttribute("Symbol");
                if (!string.IsNullOrEmpty(s))
                {
                    SymbolSet = int.Parse(s);
                }
                s = xr.GetAttribute("NameSet");
                if (!string.IsNullOrEmpty(s))
                {
                    ColonyNameSet = s;
                }
                s = xr.GetAttribute("HomePlanet");
                if (!string.IsNullOrEmpty(s))
                {
                    OverrideHomeColonyName = s;
                }
                xr.Read();
                DataManager.ReadToNextStartElement(xr);
                // The optional OverrideType element changes rebel and elimination settings;
                // RebelFaction is checked only for null, so an empty value clears an inherited
                // rebel faction.
                if (xr.Name == "OverrideType")
                {
                    s = xr.GetAttribute("RebelFaction");
                    if (s != null) RebelFactionName = s;
                    s = xr.GetAttribute("Elimination");
                    if (!string.IsNullOrEmpty(s))
                    {
                        SetEliminateOn(s);
                    }
                    xr.Read();
                }
            }

            // Colony, Fleet, Tech, Capability, Strategy and VictoryPoints entries accumulate on
            // top of anything inherited, while StartingCash and Belief keep the last value read;
            // any other element name aborts loading with the reader's position.
            while (DataManager.ReadToNextStartElement(xr))     //do until we hit the start of next element
            {
                if (xr.IsStartElement())
                {
                    if (xr.Name == "Colony")
                    {
                        // Start items get this faction so population without a Race attribute
                        // defaults to its race, which is already set by either branch above.
                        StartColony c = new StartColony(xr, this);
                        Colonies.Add(c);
                    }
                    else if (xr.Name == "Fleet")
                    {
                        StartFleet c = new StartFleet(xr, this);
                        Fleets.Add(c);
                    }
                    else if (xr.Name == "Tech")
                    {
                        // Technologies are looked up by ID; an unknown ID raises an assert naming
                        // it.
                        string s = xr.GetAttribute("Item");
                        TechnologyItem ti = TechnologyItem.IDToItem(s);
                        Trace.Assert(ti != null, StringDB.LOC[1235] + s);
                        Technologies.Add(ti);
                    }
                    else if (xr.Name == "Capability")
                    {
                        Capabilities.AddCapability(xr, CapabilityType.SuitableFor.Player);
                    }
                    else if (xr.Name == "Strategy")
                    {
                        AIStrategies.Add(xr.GetAttribute("Name"));
                    }
                    else if (xr.Name == "VictoryPoints")
                    {
                        // Area and Multiplier are required, Param is optional and defaults to 0,
                        // e.g. Multiplier="3" Param="0.5" adds VictoryPoints(area, 3, 0.5).
                        VictoryPoints.Area a = VictoryPoints.NameToArea(xr.GetAttribute("Area"));
                        int m = int.Parse(xr.GetAttribute("Multiplier"));
                        string sx = xr.GetAttribute("Param");
                        float x = 0;
                        if (!string.IsNullOrEmpty(sx)) x = DataManager.ParseFloat(sx);
                        VictoryPointList.Add(new VictoryPoints(a, m, x));
                    }
                    else if (xr.Name == "StartingCash")
                    {
                        StartingCash = int.Parse(xr.GetAttribute("Amount"));
                    }
                    else if (xr.Name == "Belief")
                    {
                        Belief = xr.GetAttribute("Name");
                    }
                    else
                    {
                        throw new DataManager.DataLoadingException(StringDB.LOC[1236] + xr.Name, xr);
                    }
                }
                // Steps past the current element so the next ReadToNextStartElement finds the
                // following sibling.
                xr.Read();

            }

            // look for localized name
            this.ID = this.ShortName;
            // ID was fixed to the data short name on the previous line, so these keys stay stable
            // even after ShortName is replaced below. The fleet phrase string is formatted with an
            // empty argument, filling its placeholder with nothing; CreateGenericFaction fills the
            // same placeholder with a numeral suffix.
            string s2 = StringDB.GetGlobal(this.ID + " Fleet");
            if (s2 == null && Properties.Settings.Default.DebugLocalization) Trace.Assert(true, "No fleet phrase translation found " + this.ID);
            if (s2 != null) this.FleetPhrase = string.Format(s2, "");
            string s3 = StringDB.GetGlobal(this.ID + " Desc");
            if (s3 == null && Properties.Settings.Default.DebugLocalization) Trace.Assert(false, "No description translation found " + this.ID);
            if (s3 != null) this.Description = s3;
            string s4 = StringDB.GetGlobal(this.ID + " Full");
            if (s4 == null && Properties.Settings.Default.DebugLocalization) Trace.Assert(false, "No full name translation found " + this.ID);
            if (s4 != null) this.FullName = s4;
            string s5 = StringDB.GetGlobal(this.ID + " Short");
            if (s5 == null && Properties.Settings.Default.DebugLocalization) Trace.Assert(false, "No short name translation found " + this.ID);
            if (s5 != null) this.ShortName = s5;
        }

        /// <summary>
        /// Finds the source by full name, short name or ID, taking the first match in list order,
        /// and throws DataLoadingException when none matches. Lists are appended to rather than
        /// replaced, and the constructors call this while they are still empty, so the result
        /// mirrors the source; the appended StartColony, StartFleet and other entries are the
        /// source's own objects, while Capabilities is a new list built from the source's. Names,
        /// description and SymbolSet are not taken from the source.
        /// </summary>
        private void CopyDataFromFaction(string name, XmlReader xr)
        {
            Faction sf = Factions.Find(x => { return x.FullName == name || x.ShortName == name || x.ID == name; });
            if (sf == null) throw new DataManager.DataLoadingException(StringDB.LOC[1237] + name, xr);
            Race = sf.Race;
            ColonyNameSet = sf.ColonyNameSet;
            RebelFactionName = sf.RebelFactionName;
            EliminateOn = sf.EliminateOn;
            StartingCash = sf.StartingCash;
            Belief = sf.Belief;
            Capabilities = new CapabilityList(sf.Capabilities);
            VictoryPointList.AddRange(sf.VictoryPointList);
            AIStrategies.AddRange(sf.AIStrategies);
            Colonies.AddRange(sf.Colonies);
            Fleets.AddRange(sf.Fleets);
            Technologies.AddRange(sf.Technologies);

        }

        /// <summary>
        /// Unknown or null strings match no case and leave EliminateOn unchanged, so the default or
        /// an inherited value stays in place.
        /// </summary>
        private void SetEliminateOn(string val)
        {
            switch (val)
            {
                case "NoPopulation":
                    EliminateOn = EliminationType.NoPopulation;
                    break;
                case "NoBaseShips":
                    EliminateOn = EliminationType.NoBaseShips;
                    break;
                case "DormantNoPopulation":
                    EliminateOn = EliminationType.DormantNoPopulation;
                    break;
            }
        }

        /// <summary>
        /// Starting fleet parsed from a Fleet element; Create resolves where it appears and
        /// CreateAt spawns its ships.
        /// </summary>
        [Serializable]
        public class StartFleet
        {
            /// <summary>
            /// Each entry holds a ship type, how many to build and an optional cargo template.
            /// </summary>
            private List<StartShip> Ships = new List<StartShip>();
            public string StartPosName;
            public SPos? StartPos;
            public bool RandomStartPos;
            /// <summary>
            /// Total ships over all Ship elements, e.g. one with Number="3" and one without Number
            /// gives 4.
            /// </summary>
            public int NumShips;

            public StartFleet(XmlReader xr, Faction f)
            {
                string s = xr.GetAttribute("RandomPos");
                if (!string.IsNullOrEmpty(s)) RandomStartPos = bool.Parse(s);
                s = xr.GetAttribute("Star");
                if (!string.IsNullOrEmpty(s)) StartPosName = s;
                s = xr.GetAttribute("Colony");
                if (!string.IsNullOrEmpty(s)) StartPosName = s;
                // Coordinates must come as a pair: X without Y throws, while Y alone is ignored.
                // X="12" Y="30" gives SPos(12, 30), which Create prefers over any name.
                s = xr.GetAttribute("X");
                if (!string.IsNullOrEmpty(s))
                {
                    int x = int.Parse(s);
                    s = xr.GetAttribute("Y");
                    if (string.IsNullOrEmpty(s)) throw new DataManager.DataLoadingException("X start pos provided but no Y", xr);
                    int y = int.Parse(s);
                    StartPos = new SPos(x, y);
                }
                xr.Read();
                while (DataManager.ReadToNextStartElement(xr))
                {
                    if (xr.Name == "Ship")
                    {
                        StartShip ss = new StartShip();
                        s = xr.GetAttribute("Type");
                        ss.type = ShipType.Types.Find(x => { return x.ID == s; });
                        if (ss.type == null) throw new DataManager.DataLoadingException(StringDB.LOC[1239] + s, xr);
                        string sNumber = xr.GetAttribute("Number");
                        // A missing Number means a single ship.
                        ss.number = string.IsNullOrEmpty(sNumber) ? 1 : int.Parse(sNumber);
                        NumShips += ss.number;
                        s = xr.GetAttribute("Cargo");
                        if (!string.IsNullOrEmpty(s))
                        {
                            // "Population" cargo uses the faction's race unless a Race attribute
                            // names another; any other value is tried first as a defence type ID,
                            // then as a ground unit type ID, and throws if neither matches.
                            if (s == "Population")
                            {
                                Race r = f.Race;
                                string rs = xr.GetAttribute("Race");
                                if (!string.IsNullOrEmpty(rs))
                                {
                                    r = Race.FindByName(rs);
                                    if (r == null) throw new DataManager.DataLoadingException("Unknown cargo race " + rs, xr);
                                }
                                ss.cargo = new CargoItem(r);
                            }
                            else
                            {
                                DefenceType dt = DefenceType.FindByID(s);
                                if (dt != null)
                                {
                                    ss.cargo = new CargoItem(dt);
                                }
                                else
                                {
                                    GroundUnitType gut = GroundUnitType.FindByID(s);
                                    if (gut != null)
                                    {
                                        ss.cargo = new CargoItem(gut);
                                    }
                                    else throw new DataManager.DataLoadingException(StringDB.LOC[1240] + s, xr);
                                }
                            }
                        }
                        Ships.Add(ss);
                    }
                    else
                    {
                        throw new DataManager.DataLoadingException("Unknown data element in Fleet " + xr.Name, xr);
                    }
                    xr.Read();
                }
            }

            /// <summary>
            /// Counts ships carrying population cargo, one per ship built: a Ship element with
            /// Number="3" and Cargo="Population" adds 3 regardless of how much population each
            /// carries.
            /// </summary>
            public int GetPopulation()
            {
                int p = 0;
                foreach (StartShip ss in Ships)
                {
                    if (ss.cargo != null && ss.cargo.CargoType == CargoItem.ItemType.Population) p += ss.number;
                }
                return p;
            }

            public void Create(Player p)
            {
                SPos pos;
                if (StartPos.HasValue)
                {
                    pos = StartPos.Value;
                }
                else if (StartPosName != null)
                {
                    if (StartPosName == "@Home")
                    {
                        pos = p.Capital.Pos;
                    }
                    else
                    {
                        Star s = Game.sMap.FindStarByName(StartPosName);
                        if (s != null) pos = s.Pos;
                        else
                        {
                            Colony c = Colony.FindByName(StartPosName);
                            if (c != null) pos = c.Pos;
                            else throw new ArgumentException(StringDB.LOC[1241] + StartPosName);
                        }
                    }
                }
                else throw new ArgumentException(StringDB.LOC[1242]);

                CreateAt(p, pos);
            }

            /// <summary>
            /// Builds ss.number separate ships per entry, assigns each to a fleet through
            /// Fleet.AssignToFleet, and gives each its own new CargoItem built from the template.
            /// </summary>
            public void CreateAt(Player p, SPos pos)
            {
                foreach (StartShip ss in Ships)
                {
                    for (int i = 0; i < ss.number; i++)
                    {
                        Ship s = new Ship(ss.type, p, pos);
                        Fleet.AssignToFleet(s);
                        if (ss.cargo != null) s.Cargo = new CargoItem(ss.cargo);
                    }
                }
            }

            [Serializable]
            class StartShip
            {
                public ShipType type;
                public CargoItem cargo;
                public int number;
            }
        }

        /// <summary>
        /// Starting colony parsed from a Colony element; Create builds it for a player once the
        /// home star is known.
        /// </summary>
        [Serializable]
        public class StartColony
        {
            /// <summary>
            /// Race and count pairs in file order, applied to the new colony by Create.
            /// </summary>
            private List<Pair<Race, int>> population = new List<Pair<Race, int>>();
            private List<StartItem> items = new List<StartItem>();
            /// <summary>
            /// Null when the Colony element has no Name, which makes Create ask the Colony
            /// constructor to rename.
            /// </summary>
            private string Name;
            public string StartPosName;
            public SPos? StartPos;
            public bool RandomStartPos;
            /// <summary>
            /// Sum of every Population Number, e.g. entries of 5 and 2 give 7.
            /// </summary>
            public int TotalPopulation;

            /// <summary>
            /// Population requires Number, while Building, Defense and GroundUnit default Number to
            /// 1; a Building with Number="0" marks an upgrade handled in Create, and its optional
            /// Owner is kept by name until creation.
            /// </summary>
            public StartColony(XmlReader xr, Faction f)
            {
                Name = xr.GetAttribute("Name");
                string sr = xr.GetAttribute("RandomPos");
                if (!string.IsNullOrEmpty(sr)) RandomStartPos = bool.Parse(sr);
                sr = xr.GetAttribute("Star");
                if (!string.IsNullOrEmpty(sr)) StartPosName = sr;
                sr = xr.GetAttribute("X");
                if (!string.IsNullOrEmpty(sr))
                {
                    int x = int.Parse(sr);
                    sr = xr.GetAttribute("Y");
                    if (string.IsNullOrEmpty(sr)) throw new DataManager.DataLoadingException("X start pos provided but no Y", xr);
                    int y = int.Parse(sr);
                    StartPos = new SPos(x, y);
                }
                xr.Read();
                while (DataManager.ReadToNextStartElement(xr))
                {
                    if (xr.Name == "Population")
                    {
                        Race r = f.Race;
                        string s = xr.GetAttribute("Race");
                        if (!string.IsNullOrEmpty(s))
                        {
                            r = Race.FindByName(s);
                            if (r == null) throw new DataManager.DataLoadingException(StringDB.LOC[1243] + s, xr);
                        }
                        int np = int.Parse(xr.GetAttribute("Number"));
                        population.Add(new Pair<Race,int>(r, np));
                        TotalPopulation += np;
                    }
                    else if (xr.Name == "Building")
                    {
                        string s = xr.GetAttribute("Type");
                        FacilityType b = FacilityType.FindByID(s);
                        if (b == null) throw new DataManager.DataLoadingException(StringDB.LOC[1244] + s, xr);
                        string sNumber = xr.GetAttribute("Number");
                        int n = string.IsNullOrEmpty(sNumber) ? 1 : int.Parse(sNumber);
                        StartItem si = new StartItem();
                        si.Category = ProductionItem.ProductionCategory.Facility;
                        si.ItemType = b;
                        si.Number = n;
                        si.ownerName = xr.GetAttribute("Owner");
                        items.Add(si);
                    }
                    else if (xr.Name == "Defense")
                    {
                        string s = xr.GetAttribute("Type");
                        DefenceType b = DefenceType.FindByID(s);
                        if (b == null) throw new DataManager.DataLoadingException(StringDB.LOC[1245] + s, xr);
                        string sNumber = xr.GetAttribute("Number");
                        int n = string.IsNullOrEmpty(sNumber) ? 1 : int.Parse(sNumber);
                        StartItem si = new StartItem();
                        si.Category = ProductionItem.ProductionCategory.Defence;
                        si.ItemType = b;
                        si.Number = n;
                        items.Add(si);
                    }
                    else if (xr.Name == "GroundUnit")
                    {
                        string s = xr.GetAttribute("Type");
                        GroundUnitType gut = GroundUnitType.FindByID(s);
                        if (gut == null) throw new DataManager.DataLoadingException(StringDB.LOC[1246] + s, xr);
                        string sNumber = xr.GetAttribute("Number");
                        int n = string.IsNullOrEmpty(sNumber) ? 1 : int.Parse(sNumber);
                        StartItem si = new StartItem();
                        si.Category = ProductionItem.ProductionCategory.GroundUnit;
                        si.ItemType = gut;
                        si.Number = n;
                        items.Add(si);
                    }
                    else
                    {
                        throw new DataManager.DataLoadingException("Unknown data element in Colony " + xr.Name, xr);
                    }
                    xr.Read();
                }
            }

            /// <summary>
            /// Returns explicit coordinates, else the named star's position (asserting that it
            /// exists), else (-1, -1), which Create takes to mean the player's home star.
            /// </summary>
            public SPos GetPos()
            {
                if (StartPos.HasValue)
                {
                    return StartPos.Value;
                }
                else if (StartPosName != null)
                {
                    Star s = Game.sMap.FindStarByName(StartPosName);
                    Trace.Assert(s != null, StringDB.LOC[1247] + StartPosName);
                    return s.Pos;
                }
                else return new SPos(-1, -1);
            }

            /// <summary>
            /// The colony is named by the Colony constructor when it has no name or the faction
            /// wants random names; OverrideHomeColonyName then wins over either, and each name set
            /// by hand is marked used in NameSet. The first colony created for a player becomes
            /// both Capital and OriginalHome. Population is added before items, and items are
            /// applied in file order.
            /// </summary>
            public void Create(Player p, NewGame.NewPlayer ng)
            {
                bool rename = this.Name == null || p.Faction.AllColonyNamesRandom;
                SPos pos = GetPos();
                if (pos.X < 0) pos = ng.homeStar.Pos;
                Colony c = new Colony(p, pos, rename);
                if (!rename)
                {
                    c.Name = this.Name;
                    NameSet.MarkUsedIfName(c.Name);
                }
                if (p.Faction.OverrideHomeColonyName != null)
                {
                    c.Name = p.Faction.OverrideHomeColonyName;
                    NameSet.MarkUsedIfName(c.Name);
                }
                if (p.Capital == null)
                {
                    p.Capital = c;
                    p.OriginalHome = c;
                }

                foreach (Pair<Race, int> pair in population)
                {
                    c.AddPopulation(pair.first, pair.second);
                }

                foreach (StartItem it in items)
                {
                    switch (it.Category)
                    {
                        case ProductionItem.ProductionCategory.Facility:
                            Player pl = null;
                            if (it.ownerName != null)
                            {
                                // Owners are matched by player FullName, so the players must
                                // already exist in Game.players; without an Owner attribute the
                                // facility has no owner.
                                pl = Game.players.Find(x => { return x.FullName == it.ownerName; });
                                Trace.Assert(pl != null, "Unknown building owner " + it.ownerName);
                            }
                            // Number 0 upgrades an existing facility chain. Given C upgrading B
                            // and B upgrading A, with an A present: ft2 = C finds no B, so it
                            // steps back to B; A exists, so B is built by upgrade and ft2 returns
                            // to C; assuming that upgrade leaves a B, C is then built and the loop
                            // ends because ft2 equals ft.
                            if (it.Number == 0) //upgrade to facility
                            {
                                FacilityType ft = it.ItemType as FacilityType;
                                FacilityType ft2 = ft;
                                while (true) //allow for having multiple levels of upgrade at the same location, in the inverse order
                                {
                                    if (c.Facilities.Exists(x => ft2.Upgrades == x.FacilityType))
                                    {
                                        c.UpgradeFacility(ft2, null);
                                        if (ft2 == ft) break;
                                        ft2 = ft;
                                    }
                                    else
                                    {
                                        ft2 = ft2.Upgrades;
                                        Trace.Assert(ft2 != null, "Unable to add " + ft.ID + " as upgrade at " + c.Name);
                                    }
                                }
                            }
                            else
                            {
                                for (int i = 0; i < it.Number; i++)
                                {
                                    c.AddFacility(it.ItemType as FacilityType, pl);
                                }
                            }
                            break;
                        case ProductionItem.ProductionCategory.GroundUnit:
                            // Ground units and defences are added as counts, so Number="4" adds
                            // four of that type in one call.
                            c.GroundUnits.Add(it.ItemType as GroundUnitType, it.Number);
                            break;
                        case ProductionItem.ProductionCategory.Defence:
                            c.Defences.Add(it.ItemType as DefenceType, it.Number);
                            break;
                    }
                }
            }

            [Serializable]
            class StartItem
            {
                public ProductionItem ItemType;
                public ProductionItem.ProductionCategory Category;
                public int Number;
                public string ownerName;
            }
        }

        /// <summary>
        /// First marks every fixed set as taken, then gives each unassigned faction, in list order,
        /// the lowest free set at or above the last one handed out. With sets 0 and 2 fixed, two
        /// unassigned factions get 1 and 3; a faction stays at -1 if no set is free.
        /// </summary>
        private static void AssignSymbols()
        {
            bool[] taken = new bool[PlayerSymbolSet.NumSymbolSets];
            foreach (Faction f in Factions)
            {
                if (f.SymbolSet != -1) taken[f.SymbolSet] = true;
            }

            int j = 0;
            foreach (Faction f in Factions)
            {
                if (f.SymbolSet == -1)
                {
                    for (int i = j; i < PlayerSymbolSet.NumSymbolSets; i++)
                    {
                        if (!taken[i])
                        {
                            f.SymbolSet = i;
                            taken[i] = true;
                            j = i + 1;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same scheme for a separate list of factions, such as copies from CreateGenericFaction:
        /// sets used by loaded factions and by the list itself are both marked taken, and only
        /// factions in the given list are changed.
        /// </summary>
        public static void AssignSymbolsToGenericFactions(List<Faction> generics)
        {
            bool[] taken = new bool[PlayerSymbolSet.NumSymbolSets];
            foreach (Faction f in Factions)
            {
                if (f.SymbolSet != -1) taken[f.SymbolSet] = true;
            }
            foreach (Faction f2 in generics)
            {
                if (f2.SymbolSet != -1) taken[f2.SymbolSet] = true;
            }
            int j = 0;
            foreach (Faction f in generics)
            {
                if (f.SymbolSet == -1)
                {
                    for (int i = j; i < PlayerSymbolSet.NumSymbolSets; i++)
                    {
                        if (!taken[i])
                        {
                            f.SymbolSet = i;
                            taken[i] = true;
                            j = i + 1;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Collects every faction whose set was already seen earlier in the list; every SymbolSet
        /// must be a valid index by now.
        /// </summary>
        private static void TestSymbols()
        {
            bool[] taken = new bool[PlayerSymbolSet.NumSymbolSets];
            List<Faction> violations = new List<Faction>();
            foreach (Faction f in Factions)
            {
                if (taken[f.SymbolSet]) violations.Add(f);
                taken[f.SymbolSet] = true;
            }
            Trace.Assert(violations.Count == 0, StringDB.LOC[1238] + violations);
        }

        /// <summary>
        /// Matches full name, short name or ID and returns the first hit in list order, or null
        /// when none matches.
        /// </summary>
        public static Faction FindFactionByName(string s)
        {
            return Factions.Find(x => { return x.FullName == s || x.ShortName == s || x.ID == s; });
        }

        /// <summary>
        /// Counts distinct rebel factions, so three factions naming the same rebel count it once;
        /// this count feeds MaxFactions.
        /// </summary>
        private static void CheckRebelFactions()
        {
            List<Faction> list = new List<Faction>();
            foreach (Faction f in Factions)
            {
                if (!string.IsNullOrEmpty(f.RebelFactionName))
                {
                    Faction rf = FindFactionByName(f.RebelFactionName);
                    if (!list.Contains(rf)) list.Add(rf);
                }
            }
            NumRebelFactions = list.Count;
        }

        /// <summary>
        /// Clones the race's generic template and names it with a Roman numeral suffix, e.g. num 4
        /// gives " IV" appended to GenericBaseName. The fleet phrase uses the template ID's
        /// localized " Fleet" format with the suffix as its argument, else the template phrase plus
        /// the suffix. Generic is cleared so the copy is not itself taken as a template, and
        /// SymbolSet -1 leaves it for AssignSymbolsToGenericFactions. The copy is not added to
        /// Factions.
        /// </summary>
        public static Faction CreateGenericFaction(Race r, int num)
        {
            Faction f = GetGenericFaction(r);
            Faction f2 = new Faction(f);
            string nsn = " " + Cydato.Utils.IntToRoman((uint)num);
            string baseName = f.GenericBaseName;
            if (baseName == null) baseName = r.Name + " Faction";
            f2.FullName = baseName + nsn;
            f2.ShortName = baseName + nsn;
            string fleetName = StringDB.GetGlobal(f2.ID + " Fleet");
            if (fleetName != null)
            {
                f2.FleetPhrase = string.Format(fleetName, nsn);
            }
            else
            {
                f2.FleetPhrase = f.FleetPhrase + nsn;
            }
            
            f2.OverrideHomeColonyName = null;
            f2.Generic = false;
            f2.SymbolSet = -1;
            f2.AllColonyNamesRandom = true;

            return f2;
            
        }

        /// <summary>
        /// Returns the first faction in list order that is marked Generic and has this exact race,
        /// or null when there is none.
        /// </summary>
        public static Faction GetGenericFaction(Race r)
        {
            foreach(Faction f in Factions)
            {
                if (f.Generic && f.Race == r) return f;
            }
            return null;
        }
    }
}

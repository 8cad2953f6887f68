#define TRACE

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml;
using Armada2526.CoreGame;

namespace Armada2526.CoreTypes {
    /// <summary>
    /// Represents a Facility Type
    /// </summary>
    [Serializable()]
    class FacilityType : ProductionItem, System.Runtime.Serialization.ISerializable {
        /// <summary>
        /// Creates new Facility Type
        /// </summary>
        public FacilityType(string name, int index)
            : base(name) {
            _index = index;
            Category = ProductionCategory.Facility;
        }

        /// <summary>
        /// Returns unique Index number for this facility type
        /// </summary>
        public int Index {
            get { return _index; }
        }

        /// <summary>
        /// Returns Facility this Facility upgrades, or null.
        /// </summary>
        public FacilityType Upgrades {
            get { return _upgrades; }
        }

        /// <summary>
        /// Returns Facility Types This one upgrades to
        /// </summary>
        public List<FacilityType> UpgradesTo {
            get { return _upgradesTo; }
        }

        /// <summary>
        /// Returns Max number of this Facility Allowed in a colony, 
        /// or 0 for unlimited.
        /// </summary>
        public int MaxAllowed {
            get { return _maxAllowed; }
        }

        /// <summary>
        /// Whether facility is destructable in combat
        /// </summary>
        public bool Destructable { get; set; }

        /// <summary>
        /// Returns whether this facility does any kind of production.
        /// </summary>
        public bool DoesProduction { get; private set; }

        /// <summary>
        /// Filename of Picture.
        /// </summary>
        public string PictureName { get; private set; }

        /// <summary>
        /// Returns List of all Types
        /// </summary>
        public static List<FacilityType> Types {
            get { return _facilityTypes; }
        }

        /// <summary>
        /// Returns the trade mission facility (or the first if there are 
        /// multiple ones - this doesn't really make sense and isn't supported)
        /// or null if not found.
        /// </summary>
        public static FacilityType TradeMission {
            get { return _tradeMission; }
        }

        /// <summary>
        /// Returns the relay station facility used by IronMan games (
        /// or the first one if there are multiple, 
        /// a configuration not really suppored)
        /// or null if not found.
        /// </summary>
        public static FacilityType RelayStation {
            get { return _relayStation; }
        }

        /// <summary>
        /// Returns all research capabilities in this facility type.
        /// This is cached by the function from the info in the 
        /// base class so that it only does this lookup once.
        /// </summary>
        public CapabilityList ResearchCapabilities {
            get {
                // The research list is built on first access and cached. It is never rebuilt, even
                // if the definitions are reloaded later.
                if (_researchCaps == null) {
                    _researchCaps = new CapabilityList(1);
                    foreach (Capability cap in Capabilities)
                        if (cap.Ability is ResearchArea.ResearchCapabilityType)
                            _researchCaps.Add(cap);
                    Trace.Assert(_researchCaps.Count < 2,
                        "Multiple research capabilities not currently supported");
                }
                return _researchCaps;
            }
        }

        /// <summary>
        /// Returns whether this Facility is an upgrade to the base Facility Type.
        /// </summary>
        public bool IsUpgradeTo(FacilityType baseType) {
            // The walk starts at this type but compares each step's parent, so a type is not an
            // upgrade to itself. A cycle in the data would loop forever.
            for (FacilityType upgrade = this; upgrade.Upgrades != null;
                upgrade = upgrade.Upgrades) {
                if (upgrade.Upgrades == baseType)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns Facility's Description
        /// </summary>
        /// <param name="c">The colony the facility is being built at
        /// or already exists in.</param>
        /// <param name="exists">true if facility already exists.</param>
        public string SpecialAbilitiesToolTip(Colony c, bool exists) {
            string ToolTip = "";
            if (Has(CapabilityType.MineIncome))
                ToolTip += Cydato.StringDB.LOC[1219]
                    + Rules.GetMineIncome(Level(CapabilityType.MineIncome)
                    , c.Star, c.ControllingPlayer) + "</B>\n";
            if (Has(CapabilityType.AsteroidMineIncome))
                ToolTip += Cydato.StringDB.LOC[1219]
                    + Rules.GetAsteroidMineIncome(Level(CapabilityType.AsteroidMineIncome)
                    , c.Star, c.ControllingPlayer) + "</B>\n";
            if (Has(CapabilityType.CometMineIncome))
                ToolTip += Cydato.StringDB.LOC[1219]
                    + Rules.GetCometMineIncome(Level(CapabilityType.CometMineIncome)
                    , c.Star, c.ControllingPlayer) + "</B>\n";
            if (Has(CapabilityType.ReduceProductionCosts)) {
                // The 0.00001 nudges the value up before the int cast truncates, so a modifier
                // such as 0.8 stored as 0.79999 still shows 20% rather than 19%.
                int perc = (int)((1.0 + 0.00001 - Rules.ProductionCostModifier
                    (Level(CapabilityType.ReduceProductionCosts))) * 100);
                ToolTip += Cydato.StringDB.LOC[1220] + perc + "</B>%\n";
            }
            if (Has(CapabilityType.ReduceShipCosts))
                ToolTip += Cydato.StringDB.LOC[1221]
                    + (int)((1.0 + 0.00001 - Rules.ShipCostModifier
                    (Level(CapabilityType.ReduceShipCosts))) * 100) + "</B>%\n";
            if (Has(CapabilityType.Pollution))
                ToolTip += Cydato.StringDB.LOC[1222]
                    + (Level(CapabilityType.Pollution) + 1) + "</Color>\n";
            if (Has(CapabilityType.Entertainment))
                ToolTip += Cydato.StringDB.LOC[1223]
                    + (Level(CapabilityType.Entertainment) + 1) + "</B>\n";
            if (Has(CapabilityType.Security))
                ToolTip += Cydato.StringDB.LOC[1224]
                    + (Level(CapabilityType.Security) + 1) + "</B>\n";
            if (Has(CapabilityType.WeatherControl)) {
                // Capability levels are stored one below the displayed amount, so level 2 shows
                // and applies as 3.
                int baseHabChange = Level(CapabilityType.WeatherControl) + 1;
                //We have to look at the change if we were building the facility
                //and the change from it's current value if we are viewing
                //an existing colony.
                if (exists)
                    baseHabChange = -baseHabChange;
                // The string at index 1225 is a format string and receives the rate as its first
                // argument.
                float perRate =
                    Rules.GetBaseRateChangeForHabitabilityChange(baseHabChange,
                    c);
                ToolTip += String.Format(Cydato.StringDB.LOC[1225],
                    perRate);
                ToolTip += Cydato.StringDB.LOC[1223]
                    + (Level(CapabilityType.WeatherControl) + 1) + "</B>\n";
            }
            if (Has(CapabilityType.Terraforming)) {
                //It's possible that adding this to the colony could result 
                //in turning an uninhabitable colony to inhabitable, which  
                //could have a big effect on the modifier, so we have to re-calculate
                //the terraforming value.
                int terraformAmt = Level(CapabilityType.Terraforming) + 1;
                int oldTerraforming;
                int newTerraforming;
                //Either calc the how it looks if we are adding this facility
                //or how it looks if we are removing the facility.
                if (exists) {
                    newTerraforming = c.GetUnmodifiedTerraforming();
                    oldTerraforming = newTerraforming - terraformAmt;
                } else {
                    oldTerraforming = c.GetUnmodifiedTerraforming();
                    newTerraforming = oldTerraforming + terraformAmt;
                }
                // Both ends go through the system-feature modifier before the difference is taken.
                // Taking the difference of raw values would miss any nonlinear step the modifier
                // applies.
                oldTerraforming = SystemFeature.CalcModifiedTerraforming
                    (c.SystemFeatures, oldTerraforming);
                newTerraforming =
                    SystemFeature.CalcModifiedTerraforming(c.SystemFeatures,
                    newTerraforming);
                // With raw 3 before and 5 after, the delta is modified(5) - modified(3), not
                // simply 2.
                int delta = newTerraforming - oldTerraforming;
                //Now finally convert into a target per-turn CB change
                float perRate = Rules.GetBaseRateChangeForHabitabilityChange(
                    delta, c);
                ToolTip += string.Format
                    (Cydato.StringDB.LOC[1225], perRate);
                ToolTip += Cydato.StringDB.LOC[1223]
                    + delta + "</B>\n";
            }
            if (Has(CapabilityType.Scan))
                ToolTip += Cydato.StringDB.LOC[1226]
                    + Rules.ScanDistance(Level(CapabilityType.Scan)) + "</B>\n";

            // The index i is shared between ResearchCapabilities and c.ResearchModifiers, so both
            // arrays must stay in the same order and have matching length.
            for (int i = 0; i < ResearchArea.ResearchCapabilities.Length; i++) {
                ResearchArea.ResearchCapabilityType cap =
                    ResearchArea.ResearchCapabilities[i];
                if (Has(cap)) {
                    // The research bonus uses Level directly, not Level + 1 as the other
                    // capabilities do above.
                    float bonus = c.ResearchModifiers[i] * Level(cap);
                    ToolTip += Cydato.StringDB.LOC[1227] + bonus +
                        "</B>\n";
                }
            }
            if (Has(CapabilityType.FleetHQ)) {
                int level = Level(CapabilityType.FleetHQ);
                // Rounding here, instead of truncating, keeps a modifier such as 0.85 from showing
                // as 14.
                int modifier = (int)Math.Round(
                    (1 - Rules.FleetHQCostModifier(level)) * 100);
                ToolTip += string.Format(
                         Cydato.StringDB.LOC[1969], modifier)
                         + "\n";
                // At level 1 a second line shows a fixed 10% figure, computed as round((1 - 0.9) *
                // 100). The float arithmetic needs the rounding to land on 10.
                if (level == 1) {
                    modifier = (int)Math.Round(
                              (1 - 0.9f) * 100);
                    ToolTip += string.Format(
                        Cydato.StringDB.LOC[1970], modifier)
                        + "\n";
                }
            }
            if (Has(CapabilityType.Unhappiness))
                ToolTip += string.Format(Cydato.StringDB.LOC[1971],
                    Level(CapabilityType.Unhappiness) + 1) + "\n";
            return ToolTip;
        }

        /// <summary>
        /// Reads facility types from an XML file. 
        /// Called at the beginning of the game.
        /// </summary>
        public static void ReadDefinitionData() {
            // The base file is read first with reload false, so every type it defines is appended
            // and gets the next index.
            XmlReader xr = DataManager.OpenModableXMLReader("XML\\FacilityTypes.xml");
            ReadDefinitionsFromFile(xr, false);
            DataManager.CloseXMLReader(xr);
            // Add files are read with reload true, so an entry with an existing name overwrites
            // that type in place and keeps its index. A new name is appended.
            foreach (XmlReader xr2 in DataManager.GetModAddFiles("XML\\FacilityTypes_Add.xml")) {
                ReadDefinitionsFromFile(xr2, true);
                DataManager.CloseXMLReader(xr2);
            }
            //Set facility upgrade pointers
            //We have to do this in a second pass so that we can support 
            //loading a new version of lower level tech and having 
            //upgrades that refer to them.  
            //It also makes error checking if we can't find the named target more convenient.
            //Clear our link lists for possibly reloading
            foreach (FacilityType ft in _facilityTypes) {
                ft._upgradesTo.Clear();
            }
            // The links are resolved only after every file is read, so an upgrade can name a type
            // defined in a later add file.
            foreach (FacilityType ft in _facilityTypes) {
                // An Upgrades attribute of "None" means no base. Any other value must match an ID
                // or loading throws.
                if (ft.upgradeName != "None") {
                    FacilityType baseType = FindByID(ft.upgradeName);
                    if (baseType == null)
                        throw new DataManager.DataLoadingException
                            (Cydato.StringDB.LOC[1228] + ft.upgradeName, xr);
                    ft._upgrades = baseType;
                    baseType.UpgradesTo.Add(ft);
                }
            }
        }

        /// <summary>
        /// This function is written such that it can reload the same file
        /// row after row, just updating values instead of adding new ones.
        /// </summary>
        private static void ReadDefinitionsFromFile(XmlReader xr, bool reload) {
            xr.ReadStartElement("FacilityTypes");
            while (xr.IsStartElement("FacilityType")) {
                string name = xr.GetAttribute("Name");
                FacilityType ft = null;
                if (reload)
                    ft = _facilityTypes.Find(x => x.ID == name);
                if (ft == null) {
                    // The index is the list position at creation, so indexes stay dense and follow
                    // load order.
                    ft = new FacilityType(name, _facilityTypes.Count);
                    _facilityTypes.Add(ft);
                }
                // Int32.Parse and Boolean.Parse throw if these attributes are missing or
                // malformed, so each FacilityType element must carry Level, MaxAllowed and
                // Destructable.
                ft.ProductionLevel = Int32.Parse(xr.GetAttribute("Level"));
                ft._maxAllowed = Int32.Parse(xr.GetAttribute("MaxAllowed"));
                ft.Destructable = Boolean.Parse(xr.GetAttribute("Destructable"));
                ft.upgradeName = xr.GetAttribute("Upgrades");
                // The element's own depth is saved so that the loop below reads only its
                // descendants.
                int depth = xr.Depth;
                xr.Read();
                // Children other than Picture or Capability are passed to the base reader. An
                // element that nothing claims aborts the load.
                while (xr.Depth > depth) {
                    if (xr.IsStartElement()) {
                        if (xr.Name == "Picture")
                            ft.PictureName = xr.GetAttribute("File");
                        else if (xr.Name == "Capability")
                            ft.Capabilities.AddCapability(xr, CapabilityType.SuitableFor.Facility);
                        else if (!ft.ReadXMLElement(xr))
                            throw new DataManager.DataLoadingException
                                ("Unknown child element " + xr.Name, xr);
                    }
                    xr.Read();
                }
                // When no plural is given, the ID is used as the plural.
                if (ft.Plural == null)
                    ft.Plural = ft.ID;
                ft.LookUpUnsetText();
                ft.DoesProduction = 
                     ft.Capabilities.HasCapability(CapabilityType.ProduceDefences)
                  || ft.Capabilities.HasCapability(CapabilityType.ProduceGroundUnits)
                  || ft.Capabilities.HasCapability(CapabilityType.ProduceFacilities)
                  || ft.Capabilities.HasCapability(CapabilityType.ProduceShips);
                // Only the first trade mission and relay station found are kept; later ones are
                // ignored.
                if ((_tradeMission == null) && ft.Has(CapabilityType.TradeMission))
                    _tradeMission = ft;
                if ((_relayStation == null) && ft.Has(CapabilityType.Relay))
                    _relayStation = ft;
                xr.ReadToNextSibling("FacilityType");
            }
            xr.ReadEndElement();
        }

        /// <summary>
        /// Loads in graphics for facility types that support them.
        /// </summary>
        public static void LoadGraphics() {
            ImageManager im = Armada.imageManager;
            foreach (FacilityType ft in _facilityTypes) {
                string loadName = Cydato.StringDB.LOC[1229] + ft.Name;
                string iconName = ft.ProductionIconName;
                // An unset icon name falls back to a name built from the type's name. A file that
                // fails to load falls back to the shared default icon.
                if (iconName == null || iconName == "")
                    iconName = productionIconDir + ft.Name + "_prod.png";
                ft.ProductionIcon = im.LoadFile(iconName);
                if (ft.ProductionIcon == null) {
                    iconName = productionIconDir + "Default_Prod.png";
                    loadName = Cydato.StringDB.LOC[1230] + ft.Name;
                    ft.ProductionIcon = im.LoadFile(iconName, loadName);
                }
            }
        }

        /// <summary>
        /// Returns a facility type by its unique string ID.
        /// </summary>
        public static FacilityType FindByID(string id) {
            return _facilityTypes.Find(ft => ft.ID == id);
        }

        /// <summary>
        /// Check for internal consistency, considering full set
        /// of data as loaded, such as checking references to other items.
        /// Normally shouldn't find errors, because the tech tree is generated
        /// consistent, but may be a problem when users or community
        /// questers mod.
        /// </summary>
        public static void Validate() {
            foreach (FacilityType ft in Types) {
                try {
                    ft.ProductionRequirements.ValidateAll();
                    ft.StaticRequirements.ValidateAll();
                } catch (DataManager.ValidationException ex) {
                    ex.Location = Cydato.StringDB.LOC[1231] + ft.Name + " " + ex.Location;
                    // The facility name is prefixed to the location before the exception is
                    // rethrown.
                    throw ex;
                }
            }
        }

        public override void GetObjectData(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) {
            // Only the ID is serialized, through a proxy, so a loaded game resolves back to the
            // shared instance from the type table.
            DatabaseProxy.SerializeProxy(info, ID, DatabaseProxy.DBObject.FacilityType);
        }

        private int _index;
        private FacilityType _upgrades;
        private List<FacilityType> _upgradesTo = new List<FacilityType>();
        private int _maxAllowed;
        private static List<FacilityType> _facilityTypes = new List<FacilityType>(100);
        private static FacilityType _tradeMission;
        private static FacilityType _relayStation;
        private CapabilityList _researchCaps;
        private string upgradeName;
        private static string productionIconDir = @"Art\Facilities\Production\";
    }
}

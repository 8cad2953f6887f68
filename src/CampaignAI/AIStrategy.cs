/*
 * Loads named AI strategy definitions from XML into a shared static list and keeps them for lookup
 * by name. Each strategy holds per-capability weight arrays, tech hints, accepted strategy modes,
 * ship proportions, research preferences and a few scalar settings. ReadDefinitionData reads the
 * main file and then every mod add file. For each Strategy element, ReadDefinitionsFromFile
 * creates a strategy or reuses one by name, can seed it from a named base strategy, and then
 * overlays each child element onto it. readThisPass records which strategies a pass has already
 * touched, and the first strategy ever added becomes Default.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.Xml;
using System.Diagnostics;
using Armada2526;
using Armada2526.CoreTypes;
using Cydato;

namespace Armada2526.CampaignAI
{
    /// <summary>
    /// Serializable through a custom GetObjectData, so a saved stream carries only a reference by
    /// name, not the strategy's data.
    /// </summary>
    [Serializable]
    class AIStrategy : ISerializable
    {
        /// <summary>
        /// The five capability arrays are sized to CapabilityType.Types.Count and indexed by a
        /// capability's position in that list. ResearchPrefs has eight slots, indexed by position
        /// in ResearchArea.AreaNames when parsed. Core, RaidActions, Lookahead and ResearchRate
        /// start at their defaults of false and zero.
        /// </summary>
        public AIStrategy(string name)
        {
            Name = name;
            CapBaseValues = new float[CapabilityType.Types.Count];
            CapLevelMultipliers = new float[CapabilityType.Types.Count];
            CapCustomModifiers1 = new float[CapabilityType.Types.Count];
            CapCustomModifiers2 = new float[CapabilityType.Types.Count];
            CapCustomModifiers3 = new float[CapabilityType.Types.Count];
            TechHints = new Dictionary<string, float>();
            Modes = new List<GlobalDirector.StrategyMode>();
            ShipProportions = new ProportionSet();
            ResearchPrefs = new float[8];
        }

        /// <summary>
        /// The base values are copied before BaseType is set, so PrepareToReload can later copy
        /// them again. Modes and Core are not copied from the base.
        /// </summary>
        public AIStrategy(string name, AIStrategy baseType)
            : this(name)
        {
            InitFromOther(baseType);
            BaseType = baseType;
        }

        public string Name { get; private set; }
        public float[] CapBaseValues { get; private set; }
        public float[] CapLevelMultipliers { get; private set; }
        public float[] CapCustomModifiers1 { get; private set; }
        public float[] CapCustomModifiers2 { get; private set; }
        public float[] CapCustomModifiers3 { get; private set; }
        public Dictionary<string, float> TechHints { get; private set; }
        public bool Core { get; private set; }
        public List<GlobalDirector.StrategyMode> Modes { get; private set; }
        public bool RaidActions { get; private set; }
        public int Lookahead { get; private set; }
        public float ResearchRate { get; private set; }
        /// <summary>
        /// The field is readonly, but its contents are overwritten by InitFromOther, the parser and
        /// NormalizeResearchPrefs.
        /// </summary>
        public readonly float[] ResearchPrefs;
        public ProportionSet ShipProportions { get; private set; }

        /// <summary>
        /// Defines an overlay for strategy reload, this is null for 
        /// root strategies
        /// </summary>
        public AIStrategy BaseType { get; private set;}

        /// <summary>
        /// A core request needs Core set and a listed mode; a non-core request needs only the mode.
        /// For example, (Normal, true) on a non-core strategy listing Normal returns false, while
        /// (Normal, false) returns true.
        /// </summary>
        public bool SuitableFor(GlobalDirector.StrategyMode mode, bool coreStrategy)
        {
            if (coreStrategy && !Core)
                return false;
            return Modes.Contains(mode);
        }

        /// <summary>
        /// The reload flag applies only to the main file. Mod add files are always read with reload
        /// true, so entries matching an existing name overlay it instead of tripping the duplicate
        /// assertion.
        /// </summary>
        public static void ReadDefinitionData(bool reload)
        {
            // Cleared first so the reset-on-first-entry rule in ReadDefinitionsFromFile starts
            // fresh for every call.
            readThisPass.Clear();
            // Read the base definition
            XmlReader xr = DataManager.OpenModableXMLReader("XML" + "\\" + "AIStrategy.xml");
            ReadDefinitionsFromFile(xr, reload);
            DataManager.CloseXMLReader(xr);
            // Now the mods
            foreach (XmlReader mod in DataManager.GetModAddFiles("XML" + "\\" + "AIStrategy_Add.xml"))
            {
                ReadDefinitionsFromFile(mod, true);
                DataManager.CloseXMLReader(mod);
            }
         }

        /// <summary>
        /// Expects a Strategies root followed by Strategy elements, and handles one Strategy
        /// element per loop pass.
        /// </summary>
        private static void ReadDefinitionsFromFile(XmlReader xr, bool reload)
        {
            // Skip the strategies start tag
            xr.ReadStartElement("Strategies");
            while (!xr.EOF && !xr.IsStartElement("Strategy")) xr.Read();
            while (xr.IsStartElement("Strategy"))
            {
                // If this is an addition by mod, find the inheritable before
                // adding new element.
                String name = xr.GetAttribute("Name");
                AIStrategy basis = null;
                String baseName = xr.GetAttribute("Base");
                if (!string.IsNullOrEmpty(baseName))
                {
                    // Find searches only strategies already in the list, so a base must be defined
                    // earlier in this file or in a file read before it.
                    basis = Strategies.Find(x => x.Name == baseName);
                    Trace.Assert(basis != null, StringDB.LOC[0x355] + baseName);
                }

                AIStrategy strategy = null;
                // Without reload, strategy stays null here and a new one is always created below.
                if (reload)
                {
                    // Locate existing version
                    strategy = Strategies.Find(x => x.Name == name);
                    // Only its first entry in this pass goes back to the base values, so a mod
                    // add file overlays what the main file set instead of dropping it.
                    if (strategy != null && !readThisPass.Contains(strategy))
                        strategy.PrepareToReload();
                }

                if (strategy == null)
                {
                    // A newly created name must not already exist; otherwise the assertion fires
                    // and a second entry with the same name is still added.
                    Trace.Assert(!Strategies.Exists(x => x.Name == name), StringDB.LOC[0x356] + name);
                    if (basis == null)
                        strategy = new AIStrategy(name);
                    else
                        strategy = new AIStrategy(name, basis);

                    // The first strategy ever added becomes Default whatever its name; the
                    // assertion only reports the mismatch.
                    if (Strategies.Count == 0)
                    {
                        Trace.Assert(name.ToLower() == "default", "Expecting first strategy to be default. Using as default anyway");
                        Default = strategy;
                    }
                    Strategies.Add(strategy);
                }
                // Recorded so that later entries with this name in the same pass overlay it
                // without resetting it again.
                readThisPass.Add(strategy);
                // Core is required on every Strategy element, because bool.Parse throws if the
                // attribute is missing or is not true or false.
                strategy.Core = bool.Parse(xr.GetAttribute("Core"));

                // Properties
                xr.Read();
                // Each pass handles one child element and advances with xr.Read; the loop stops
                // when the helper reports no further start element.
                for (bool readon = DataManager.ReadToNextStartElement(xr);
                    readon; readon = DataManager.ReadToNextStartElement(xr))
                {
                    if (xr.Name == "Capability")
                    {
                        String capName = xr.GetAttribute("Item");
                        int index = CapabilityType.Types.FindIndex(x => x.Name == capName);
                        Trace.Assert(index >= 0, StringDB.LOC[0x357] + capName);
                        if (index >= 0)
                        {
                            // Base and Level are always overwritten. Mod1 to Mod3 are optional,
                            // and a missing one keeps its earlier value, which is zero or the
                            // value copied from the base.
                            strategy.CapBaseValues[index] = DataManager.ParseFloat(xr.GetAttribute("Base"));
                            strategy.CapLevelMultipliers[index] = DataManager.ParseFloat(xr.GetAttribute("Level"));
                            string temp = xr.GetAttribute("Mod1");
                            if (temp != null)
                                strategy.CapCustomModifiers1[index] = DataManager.ParseFloat(temp);
                            temp = xr.GetAttribute("Mod2");
                            if (temp != null)
                                strategy.CapCustomModifiers2[index] = DataManager.ParseFloat(temp);
                            temp = xr.GetAttribute("Mod3");
                            if (temp != null)
                                strategy.CapCustomModifiers3[index] = DataManager.ParseFloat(temp);
                        }
                        xr.Read();
                    }
                    else if (xr.Name == "Tech")
                    {
                        String item = xr.GetAttribute("Item");
                        float value = DataManager.ParseFloat(xr.GetAttribute("Value"));
                        // Removing before adding lets a later entry for the same tech replace the
                        // earlier value instead of throwing on a duplicate key.
                        if (strategy.TechHints.ContainsKey(item))
                            strategy.TechHints.Remove(item);
                        strategy.TechHints.Add(item, value);
                        xr.Read();
                    }
                    else if (xr.Name == "Mode")
                    {
                        String modeName = xr.GetAttribute("Name");
                        GlobalDirector.StrategyMode mode = GlobalDirector.StrategyMode.Num;
                        // Only modes from Normal through PreparingForWar are accepted. Unknown names are
                        // dropped silently, and Num is used as a "not found" marker.
                        for (GlobalDirector.StrategyMode i = GlobalDirector.StrategyMode.Normal; i <= GlobalDirector.StrategyMode.PreparingForWar; i++)
                        {
                            // Matching is exact and case-sensitive against the enum member names.
                            if (i.ToString() == modeName)
                            {
                                mode = i;
                                break;
                            }
                        }
                        // Modes are appended, so an entry with a known mode name adds that mode
                        // alongside any listed before.
                        if (mode != GlobalDirector.StrategyMode.Num)
                            strategy.Modes.Add(mode);
                        xr.Read();
                    }
                    else if (xr.Name == "Lookahead")
                    {
                        strategy.Lookahead = int.Parse(xr.GetAttribute("Value"));
                        xr.Read();
                    }
                    else if (xr.Name == "ResearchRate")
                    {
                        strategy.ResearchRate = DataManager.ParseFloat(xr.GetAttribute("Value"));
                        xr.Read();
                    }
                    else if (xr.Name == "ShipProportion")
                    {
                        String cat = xr.GetAttribute("Category");
                        String speed = xr.GetAttribute("Speed");
                        float amount = DataManager.ParseFloat(xr.GetAttribute("Amount"));
                        // Enum.Parse throws on a null or unknown name. The catch reports it and
                        // skips that proportion entry, and parsing of the other children
                        // continues.
                        try
                        {
                            ShipCategory category = (ShipCategory)Enum.Parse(typeof(ShipCategory), cat);
                            ShipSpeedCategory speedCat = (ShipSpeedCategory)Enum.Parse(typeof(ShipSpeedCategory), speed);
                            strategy.ShipProportions.Add(category, speedCat, amount);
                        }
                        catch
                        {
                            Trace.Assert(false, StringDB.LOC[0x358] + cat + " " + speed);
                        }
                        xr.Read();
                    }
                    else if (xr.Name == "Actions")
                    {
                        strategy.RaidActions = bool.Parse(xr.GetAttribute("Raid"));
                        xr.Read();
                    }
                    else if (xr.Name == "ResearchPref")
                    {
                        String area = xr.GetAttribute("Area");
                        float modifier = DataManager.ParseFloat(xr.GetAttribute("Modifier"));
                        // The index is the area's position in AreaNames; an unknown area gives -1,
                        // and that entry is skipped.
                        int areaID = Array.IndexOf<string>(ResearchArea.AreaNames, area);
                        Trace.Assert(areaID != -1, "Unknown research area " + area);
                        if (areaID != -1)
                            strategy.ResearchPrefs[areaID] = modifier;
                        xr.Read();
                    }
                    else
                    {
                        Trace.Assert(false, StringDB.LOC[0x359] + xr.Name);
                        xr.Read();
                    }
                }
                // Runs once per Strategy element, after all its children, so the stored
                // preferences are always normalized.
                strategy.NormalizeResearchPrefs();
                // Moves past the Strategy end element before looking for the next sibling.
                xr.Read();

                // If finished, return
                if (!DataManager.ReadToNextStartElement(xr))
                    return;
            }
        }

        /// <summary>
        /// Called on root node in hierarchy before loading attributes on reload
        /// </summary>
        private void PrepareToReload()
        {
            // First reinit any copy from base type we have started as
            if (BaseType != null)
                InitFromOther(BaseType);
        }

        /// <summary>
        /// Arrays are copied element by element into this strategy's own arrays, and
        /// ShipProportions is rebuilt from the other set, so the two strategies share no arrays.
        /// TechHints are merged: keys from the other strategy are added or overwritten, and keys
        /// only this strategy has are kept.
        /// </summary>
        private void InitFromOther(AIStrategy other)
        {
            Array.Copy(other.CapBaseValues, CapBaseValues, CapBaseValues.Length);
            Array.Copy(other.CapLevelMultipliers, CapLevelMultipliers, CapLevelMultipliers.Length);
            Array.Copy(other.CapCustomModifiers1, CapCustomModifiers1, CapCustomModifiers1.Length);
            Array.Copy(other.CapCustomModifiers2, CapCustomModifiers2, CapCustomModifiers2.Length);
            Array.Copy(other.CapCustomModifiers3, CapCustomModifiers3, CapCustomModifiers3.Length);
            Lookahead = other.Lookahead;
            ResearchRate = other.ResearchRate;
            ShipProportions = new ProportionSet(other.ShipProportions);
            RaidActions = other.RaidActions;
            foreach (string key in other.TechHints.Keys)
                TechHints[key] = other.TechHints[key];
            for (int i = 0; i < ResearchPrefs.Length; i++)
                ResearchPrefs[i] = other.ResearchPrefs[i];
        }

        /// <summary>
        /// Zero entries, meaning unset, become 1, and then every entry is scaled so the preferences
        /// sum to the slot count, giving a mean of 1. For example, 2 in the first slot and 0
        /// elsewhere becomes 2 and seven 1s with a total of 9. The scale is 8/9, giving about 1.78
        /// for the first slot and about 0.89 for the rest.
        /// </summary>
        private void NormalizeResearchPrefs()
        {
            float preTot = 0.0f;
            for (int i = 0; i < ResearchPrefs.Length; i++)
            {
                if (ResearchPrefs[i] == 0.0f)
                    ResearchPrefs[i] = 1.0f;
                preTot += ResearchPrefs[i];
            }
            float mod = (float)ResearchPrefs.Length / preTot;
            for (int i = 0; i < ResearchPrefs.Length; i++)
                ResearchPrefs[i] = ResearchPrefs[i] * mod;
        }

        /// <summary>
        /// Shared by every lookup and by the parser, which searches it by name when resolving bases
        /// and reloads.
        /// </summary>
        public static List<AIStrategy> Strategies = new List<AIStrategy>();
        // the strategies read so far by the current ReadDefinitionData
        static List<AIStrategy> readThisPass = new List<AIStrategy>();
        /// <summary>
        /// Set only when the first strategy is added to an empty list.
        /// </summary>
        public static AIStrategy Default;

        # region Serialization
        /// <summary>
        /// Only Name is written, through DatabaseProxy and tagged as an AIStrategy, so none of the
        /// weights or settings are stored in the stream.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            DatabaseProxy.SerializeProxy(info, Name, DatabaseProxy.DBObject.AIStrategy);
        }
        # endregion
    }
}

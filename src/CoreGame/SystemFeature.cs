/*
 * Loads system-feature definitions from XML into the static Features list, then rolls which
 * features each star gets, weighting each feature's base chance by planet-type, star-type and
 * quality multipliers. ReadDefinitions must run first: the constructor takes its sort index from
 * the list being filled, and every static helper iterates Features. Colony code combines the
 * effect factors of a star's features through the sum and product helpers, and
 * DoSystemFeaturesEffectsForAll applies flare and ship-loss effects of discovered features each
 * time it is called. Serialization stores only the ID through DatabaseProxy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Xml;
using Cydato;
using Armada2526.Campaign;
using System.Runtime.Serialization;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.Properties;
using SPos = Armada2526.CoreTypes.SPos;

namespace Armada2526.CoreGame
{
    [Serializable]
    internal class SystemFeature : ISerializable
    {
        /// <summary>
        /// Cap on features with MoonGroup 0 (general and background features) that
        /// SetRandomFeatures gives one star; each non-zero moon group allows only one.
        /// </summary>
        public const int MaxGeneralFeatures = 4;

        #region Effect Subclass

        public class Effect
        {
            /// <summary>
            /// Stays -1 unless Type is ResearchBonus, when it holds the area index resolved from
            /// Target; CalcResearchModifier matches effects on this index.
            /// </summary>
            public readonly int ResearchAreaIndex = -1;
            public Effect(EffectType t, string target, float factor)
            {
                Type = t;
                Target = target;
                Factor = factor;
                if (Type == EffectType.ResearchBonus)
                {
                    ResearchAreaIndex = ResearchArea.GetArea(Target);
                }
            }

            public EffectType Type { get; private set; }
            public string Target { get; private set; }
            public float Factor { get; private set; }

            public string Description
            {
                get
                {
                    // The format string is keyed by the enum name, e.g. "EF Cash Desc". The switch
                    // then decides which of Factor and Target fill its placeholders.
                    string text = StringDB.GetGlobal("EF " + Type.ToString() + " Desc");
                    switch (Type)
                    {
                        case EffectType.Happiness:
                        case EffectType.TerraformingModifier:
                        case EffectType.Cash:
                            return String.Format(text, Factor);
                        case EffectType.ResearchBonus:
                            return String.Format(text, Target, Factor);
                        case EffectType.TourismBonus:
                        case EffectType.GrowthBonus:
                        case EffectType.Religion:
                        case EffectType.PollutionModifier:
                        case EffectType.EradicationModifier:
                            return String.Format(text, Factor);
                        case EffectType.TradeItem:
                        case EffectType.FreeTech:
                            return String.Format(text, Target);
                        case EffectType.FreeItems:
                            // FreeItems puts Factor in {0} and Target in {1}, the reverse order of
                            // ResearchBonus.
                            return String.Format(text, Factor, Target);
                        case EffectType.TeleportBlock:
                        case EffectType.RandomDamage:
                        case EffectType.RandomFlareDamage:
                        case EffectType.PrimativeRandomDamage:
                        case EffectType.Flares:
                        case EffectType.ScanBlock:
                        case EffectType.RandomShipDestroyed:
                        case EffectType.Dust:
                            return text;
                        default:
                            // Every declared EffectType has a case above, so only a value outside
                            // the enum reaches here.
                            return "Unknown effect ";
                    }
                }
            }
        }

        #endregion

        #region Modifier subclass

        /// <summary>
        /// Scales a feature's chance on stars that match one criterion: a planet type, a star type
        /// or a quality. The item "any" sets a fallback multiplier for types without their own
        /// modifier.
        /// </summary>
        public class Modifier
        {
            public Modifier(string type, string item, float multiplier)
            {
                Multiplier = multiplier;
                // The lower-cased copy is used only for the "none" and "any" keywords; type
                // lookups compare the original item case-insensitively.
                string lit = item.ToLower();
                if (type == "Planet Type")
                {
                    if (lit == "none")
                    {
                        // "none" selects the planet-type entry whose isValid is false, so systems
                        // without a valid planet type can get their own multiplier.
                        PlanetType = Star.PlanetType.items.Find(delegate(Star.PlanetType x) { return x.isValid == false; });
                    }
                    else if (lit == "any")
                    {
                        // PlanetType stays null here; SetRandomFeatures uses this Multiplier for
                        // every planet type that has no explicit modifier.
                        AnyPlanetType = true;
                    }
                    else
                    {
                        // If the assert does not stop execution, Find returns null. With no Any
                        // flag and no Quality, the modifier then matches none of the branches in
                        // SetRandomFeatures and has no effect.
                        Trace.Assert(Star.PlanetType.items.Exists(delegate(Star.PlanetType x) { return String.Compare(x.ID, item, true) == 0; }), "Planet type not found " + item);
                        PlanetType = Star.PlanetType.items.Find(delegate(Star.PlanetType x) { return String.Compare(x.ID, item, true) == 0; });
                    }
                }
                else if (type == "Star Type")
                {
                    if (lit == "any")
                    {
                        AnyStarType = true;
                    }
                    else
                    {
                        Trace.Assert(Star.StarType.items.Exists(delegate(Star.StarType x) { return String.Compare(x.ID, item, true) == 0; }), "Planet type not found " + item);
                        StarType = Star.StarType.items.Find(delegate(Star.StarType x) { return String.Compare(x.ID, item, true) == 0; });
                    }
                }
                else if (type == "Quality")
                {
                    // Quality is nullable so that SetRandomFeatures can tell a quality modifier
                    // from a planet or star modifier.
                    Quality = Star.GetQualityFromName(item);
                }
                else
                {
                    // The modifier keeps default values, so SetRandomFeatures ignores it.
                    Trace.Assert(false, "Unknown Modifier type " + type);
                }
            }

            public Star.PlanetType PlanetType { get; private set; }
            public Star.StarType StarType { get; private set; }
            public Star.QualityType? Quality { get; private set; }
            public float Multiplier { get; private set; }
            public bool AnyPlanetType { get; private set; }
            public bool AnyStarType { get; private set; }
        }
        #endregion

        #region Enums

        /// <summary>
        /// Read from the Display element. Colony visibility requires a Discovery chance and forbids
        /// a Group; System and Survey require a Group.
        /// </summary>
        public enum DiscoveryType
        {
            System,
            Survey,
            Colony,
        }

        public enum EffectType
        {
            TradeItem,
            TourismBonus,
            ResearchBonus,
            GrowthBonus,
            Happiness,
            Religion,
            PollutionModifier,
            EradicationModifier,
            TerraformingModifier,
            FreeItems,
            FreeTech,
            Cash,
            TeleportBlock,
            RandomDamage,
            RandomFlareDamage,
            PrimativeRandomDamage,
            Flares,
            ScanBlock,
            RandomShipDestroyed,
            Dust,
        }
        #endregion

        /// <summary>
        /// Cache filled on first access to Icon.
        /// </summary>
        private Bitmap _icon;

        /// <summary>
        /// Set only by SetTextureElements, and only for moon and background features; otherwise
        /// null.
        /// </summary>
        [NonSerialized]
        private TextureElement _textureElement;

        /// <summary>
        /// Index in the definition list plus weights from the effects: 0x100000 per TradeItem,
        /// 0x40000 per ResearchBonus, 0x10000 per GrowthBonus or Happiness. E.g. the feature at
        /// index 3 with one ResearchBonus gets 3 + 0x40000 = 262147, so effect weights outrank list
        /// position.
        /// </summary>
        public readonly int SortOrder;
        /// <summary>
        /// Optional key used instead of ID when looking up name and description strings.
        /// </summary>
        string localization;

        /// <summary>
        /// Expects the reader on a Feature start element. It reads the attributes, steps into the
        /// children and handles each Modifier, Effect or Display element until no start element
        /// follows, then reads past the end so ReadDefinitions sees the next Feature.
        /// </summary>
        private SystemFeature(XmlReader xr)
        {
            Effects = new List<Effect>();
            Modifiers = new List<Modifier>();

            ID = xr.GetAttribute("Name");
            localization = xr.GetAttribute("Localization");
  
            BaseChance = DataManager.ParseFloat(xr.GetAttribute("Chance"));
            // Features is the list ReadDefinitions is filling, so its count is this feature's
            // index.
            SortOrder = Features.Count;
            xr.Read();
            while (xr.IsStartElement())
            {
                if (xr.Name == "Modifier")
                {
                    string type = xr.GetAttribute("Type");
                    string item = xr.GetAttribute("Item");
                    string multiplier = xr.GetAttribute("Multiplier");
                    // A missing Multiplier gives 0, which makes the computed chance 0 for matching
                    // stars, so the feature is never placed there.
                    float mult = 0f; ;
                    if (!String.IsNullOrEmpty(multiplier))
                    {
                        mult = DataManager.ParseFloat(multiplier);
                    }
                    Modifiers.Add(new Modifier( type, item, mult));
                    xr.Read();                    
                }
                else if (xr.Name == "Effect")
                {
                    string type = xr.GetAttribute("Type");
                    string item = xr.GetAttribute("Item");
                    string factor = xr.GetAttribute("Factor");
                    float fac = 0f;
                    if (!String.IsNullOrEmpty(factor))
                    {
                        fac = DataManager.ParseFloat(factor);
                    }
                    // Throws DataLoadingException for an unrecognised type name, which aborts
                    // loading.
                    EffectType enType = GetEffectFromString(type);
                    Effect ef = new Effect(enType, item, fac);
                    Effects.Add(ef);
                    // Each qualifying effect adds its weight, so a feature with two TradeItem
                    // effects gains 0x200000.
                    if (ef.Type == EffectType.TradeItem)
                    {
                        SortOrder += 0x100000;
                    }
                    else if (ef.Type == EffectType.ResearchBonus)
                    {
                        SortOrder += 0x40000;
                    }
                    else if (ef.Type == EffectType.GrowthBonus || ef.Type == EffectType.Happiness)
                    {
                        SortOrder += 0x10000;
                    }
                    xr.Read();
                }
                else if (xr.Name == "Display")
                {
                    // Enum.Parse is case-sensitive and throws if the attribute is missing or
                    // unknown.
                    Visibility = (DiscoveryType)Enum.Parse(typeof(DiscoveryType), xr.GetAttribute("Visibility"));
                    string group = xr.GetAttribute("Group");
                    Trace.Assert(group != null || Visibility == DiscoveryType.Colony, "Group expected in effect");
                    Trace.Assert(group == null || Visibility != DiscoveryType.Colony, "Group given for discovery type colony");
                    if (!String.IsNullOrEmpty(group))
                    {
                        // MoonGroup later indexes a five-slot counter in SetRandomFeatures, so
                        // groups are expected to be 1 to 4.
                        MoonGroup = Int32.Parse(group);
                    }
                    else
                    {
                        MoonGroup = 0;
                    }
                    string discoveryChance = xr.GetAttribute("Discovery");
                    Trace.Assert((discoveryChance == null) || (Visibility == DiscoveryType.Colony), "Discovery chance given when visibility != colony");
                    Trace.Assert((discoveryChance != null) || (Visibility != DiscoveryType.Colony), "No discovery chance given for effect");
                    if (!String.IsNullOrEmpty(discoveryChance))
                    {
                        DiscoveryChance = DataManager.ParseFloat(discoveryChance);
                    }
                    else
                    {
                        DiscoveryChance = 0f;
                    }

                    string iconName = xr.GetAttribute("Icon");
                    // For general features the icon is a plain image name. For moon groups it
                    // names a texture element kept in TEName, and IconName gets an "@" prefix.
                    if (MoonGroup == 0)
                    {
                        IconName = iconName;
                    }
                    else
                    {
                        TEName = iconName;
                        IconName = "@" + iconName;
                    }
                    // A Background attribute moves the group number to BackgroundGroup and resets
                    // MoonGroup to 0. The feature then counts toward the general cap, yet only one
                    // per BackgroundGroup is placed, and its icon becomes the texture's first
                    // frame.
                    if (xr.GetAttribute("Background") != null)
                    {
                        TEName = xr.GetAttribute("Background");
                        IsBackground = true;
                        BackgroundGroup = MoonGroup;
                        MoonGroup = 0;
                        IconName = "@" + TEName + "_Frame0";
                    }
                    xr.Read();
                }
                else
                {
                    Trace.Assert(false, "Unknown element in SystemFeature " + xr.Name);
                    xr.Read();
                }
            }
            // Consumes the Feature end tag.
            xr.Read();
            // False when no Display element gave an icon name; any icon, plain or prefixed, makes
            // it true.
            PersistantFeature = (!String.IsNullOrEmpty(IconName));
            SetLocalizedText();
        }

        public string ID { get; private set; }
        public string Name { get; private set; }
        public string Description { get; private set; }
        public float BaseChance { get; private set; }
        public DiscoveryType Visibility { get; private set; }
        public string TEName { get; private set; }
        public string IconName { get; private set; }
        public bool IsBackground { get; private set; }
        public Bitmap Icon 
        {
            get
            {
                // Loaded once on first access and reused; the call fails for a feature whose
                // IconName is null.
                if (_icon == null)
                {
                    _icon = Armada.imageManager.LoadFile(IconName);
                }
                return _icon;
            }
        }
        public TextureElement TextureElement 
        {
            get
            {
                return _textureElement;
            }
        }

        public float DiscoveryChance { get; private set; }
        public int MoonGroup { get; private set; }
        public int BackgroundGroup { get; private set; }
        public List<Effect> Effects { get; private set; }
        public List<Modifier> Modifiers { get; private set; }
        public bool PersistantFeature { get; private set; }
        /// <summary>
        /// Moon and background features are placed directly into a star's DiscoveredFeatures; all
        /// others start undiscovered.
        /// </summary>
        public bool DefaultsToDiscovered { get { return MoonGroup != 0 || IsBackground; }  }

        #region Static Variables
        /// <summary>
        /// Null until ReadDefinitions runs; each later call replaces the list.
        /// </summary>
        public static List<SystemFeature> Features { get; private set; }
        #endregion

        #region Static Functions

        public static EffectType GetEffectFromString(string name) 
        {
            // Names must match exactly, including case. Some use spaces ("Trade Item") and others
            // do not ("FreeItems"). Anything else throws.
            switch (name)
            {
                case "Trade Item":
                    return EffectType.TradeItem;
                case "Tourism Bonus":
                    return EffectType.TourismBonus;
                case "Research Bonus":
                    return EffectType.ResearchBonus;
                case "Growth Bonus":
                    return EffectType.GrowthBonus;
                case "Happiness":
                    return EffectType.Happiness;
                case "Religion":
                    return EffectType.Religion;
                case "Pollution Modifier":
                    return EffectType.PollutionModifier;
                case "Eradication Modifier":
                    return EffectType.EradicationModifier;
                case "Terraforming Modifier":
                    return EffectType.TerraformingModifier;
                case "FreeItems":
                    return EffectType.FreeItems;
                case "FreeTech":
                    return EffectType.FreeTech;
                case "Cash":
                    return EffectType.Cash;
                case "TeleportBlock":
                    return EffectType.TeleportBlock;
                case "RandomDamage":
                    return EffectType.RandomDamage;
                case "RandomFlareDamage":
                    return EffectType.RandomFlareDamage;
                case "PrimativeRandomDamage":
                    return EffectType.PrimativeRandomDamage;
                case "Flares":
                    return EffectType.Flares;
                case "ScanBlock":
                    return EffectType.ScanBlock;
                case "RandomShipDestroyed":
                    return EffectType.RandomShipDestroyed;
                case "Dust":
                    return EffectType.Dust;
                default:
                    throw new DataManager.DataLoadingException("Unknown effect type " + name, 0, 0);
            }
        }

        public static void ReadDefinitions(XmlReader xr)
        {
            // Rebuilds the list from scratch. Each constructor call consumes one Feature element,
            // so the loop stops at the first sibling that is not a Feature.
            Features = new List<SystemFeature>();
            while (xr.IsStartElement("Feature"))
            {
                SystemFeature sf = new SystemFeature(xr);
                Features.Add(sf);
            }
            
        }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// First builds per-feature multiplier tables for every planet type, star type and quality.
        /// Then, for each star not yet set, it rolls every feature in list order, subject to group
        /// caps and exclusion rules. Each star is processed at most once.
        /// </summary>
        public static void SetRandomFeatures(IEnumerable<Star> starList)
        {
            double[,] pMultipliers = new double[Features.Count, Star.PlanetType.items.Count];
            double[,] sMultipliers = new double[Features.Count, Star.StarType.items.Count];
            // Qualities are indexed by the enum's integer value, with five slots; quality
            // multipliers default to 1 because they have no "any" fallback.
            double[,] qMultipliers = new double[Features.Count, 5];
            for (int i = 0; i < Features.Count; i++)
            {
                SystemFeature sf = Features[i];
                for (int j = 0; j < Star.PlanetType.items.Count; j++)
                {
                    // MinValue marks "no specific modifier"; after the modifier pass it is
                    // replaced by the "any" multiplier, or by 1 when there is none.
                    pMultipliers[i, j] = double.MinValue;
                }
                for (int j = 0; j < Star.StarType.items.Count; j++)
                {
                    sMultipliers[i, j] = double.MinValue;
                }
                for (int j = 0; j < 5; j++)
                {
                    qMultipliers[i, j] = 1d;
                }
                double anyP = 1d;
                double anyS = 1d;
                // A later modifier of the same kind overwrites an earlier one, and the if-chain
                // assigns each modifier to exactly one table.
                foreach (Modifier m in sf.Modifiers)
                {
                    if (m.AnyPlanetType)
                    {
                        anyP = m.Multiplier;
                    }
                    else if (m.AnyStarType)
                    {
                        anyS = m.Multiplier;
                    }
                    else if (m.StarType != null)
                    {
                        sMultipliers[i, m.StarType.index] = m.Multiplier;
                    }
                    else if (m.PlanetType != null)
                    {
                        pMultipliers[i, m.PlanetType.index] = m.Multiplier;
                    }
                    else if (m.Quality.HasValue)
                    {
                        qMultipliers[i, (int)m.Quality.Value] = m.Multiplier;
                    }
                    
                }
                /* Setup the multipliers for all star and planet types */
                for (int j = 0; j < Star.PlanetType.items.Count; j++)
                {
                    if (pMultipliers[i, j] == double.MinValue)
                    {
                        pMultipliers[i, j] = anyP;
                    }
                }
                for (int j = 0; j < Star.StarType.items.Count; j++)
                {
                    if (sMultipliers[i, j] == double.MinValue)
                    {
                        sMultipliers[i, j] = anyS;
                    }
                }
            }

            foreach (Star star in starList)
            {
                // Stars whose planet type, star type or quality is still random are skipped and
                // remain unset, so a later call can fill them once these are resolved.
                if (star.featuresSet == false && star.planetType.random == false && star.starType.random == false && star.Quality != Star.QualityType.Random)
                {
                    star.featuresSet = true;
                    star.DiscoveredFeatures.Clear();
                    star.UndiscoveredFeatures.Clear();
                    // Slot 0 counts general and background features up to MaxGeneralFeatures;
                    // slots 1 to 4 each allow one feature from that moon group.
                    int[] moonGroupsAdded = new int[5];

                    for (int i = 0; i < Features.Count; i++)
                    {
                        SystemFeature sf = Features[i];
                        if (sf.MoonGroup == 0)
                        {
                            if (moonGroupsAdded[0] >= MaxGeneralFeatures)
                            {
                                continue;
                            }
                        }
                        else if (moonGroupsAdded[sf.MoonGroup] >= 1)
                        {
                            continue;
                        }
                         
                        // Only one background per BackgroundGroup. Backgrounds always go to
                        // DiscoveredFeatures, so checking that list is enough.
                        if (sf.IsBackground && star.DiscoveredFeatures.Exists(delegate(SystemFeature x) 
                            {
                                return (x.IsBackground && x.BackgroundGroup == sf.BackgroundGroup);
                            
                            }))
                        {
                            continue;
                        }
                        else if (sf.Effects.Exists(delegate(Effect x) { return x.Type == EffectType.PollutionModifier; }))
                        {
                            if (star.DiscoveredFeatures.Exists(delegate(SystemFeature x)
                            {
                                return x.Effects.Exists(delegate(Effect y) { return y.Type == EffectType.PollutionModifier; });
                            }))
                            {
                                continue;
                            }
                            else if (star.UndiscoveredFeatures.Exists(delegate(SystemFeature x)
                            {
                                return x.Effects.Exists(delegate(Effect y) { return y.Type == EffectType.PollutionModifier; });
                            }))
                            {
                                continue;
                            }
                        }
                        // BaseChance is a percentage. E.g. BaseChance 20, planet multiplier 0.5,
                        // star multiplier 1 and quality multiplier 2 give 0.2 × 0.5 × 1 × 2 = 0.2,
                        // a 20% roll.
                        double chance = sf.BaseChance / 100f;
                        chance *= pMultipliers[i, star.planetType.index];
                        chance *= sMultipliers[i, star.starType.index];
                        chance *= qMultipliers[i, (int)star.Quality];
                        // Excluded features skip the draw, so no random number is consumed for
                        // them; adding or zeroing multipliers shifts the GameRandom sequence for
                        // later rolls.
                        if (chance <= 0d)
                        {
                            continue;
                        }
                        if (Armada.GameRandom.NextDouble() < chance)
                        {
                            if (sf.DefaultsToDiscovered)
                            {
                                star.DiscoveredFeatures.Add(sf);
                            }
                            else
                            {
                                star.UndiscoveredFeatures.Add(sf);
                            }
                            // The group counter rises whichever list the feature went into.
                            moonGroupsAdded[sf.MoonGroup]++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Needs Features loaded and the image manager ready. It resolves the texture element named
        /// by TEName for every moon and background feature.
        /// </summary>
        public static void SetTextureElements()
        {
            foreach (SystemFeature sf in Features)
            {
                if (sf.MoonGroup != 0 || sf.IsBackground)
                {
                    sf._textureElement = Armada.imageManager.GetTextureElement(sf.TEName);
                }
            }
        }

        /// <summary>
        /// Returns TEName for moon and background features in definition order; for a background
        /// this is the Background attribute, not the Icon.
        /// </summary>
        public static List<string> GetMoonNames()
        {
            List<string> names = new List<string>();
            foreach (SystemFeature sf in Features)
            {
                if (sf.MoonGroup != 0 || sf.IsBackground)
                {
                    names.Add(sf.TEName);
                }
            }
            return names;
        }
        #region Functions to handle effects
        internal static int CalcModifiedPollution(List<SystemFeature> fList, int rawValue)
        {
            // Zero is returned unchanged without scanning the features.
            if (rawValue == 0)
            {
                return rawValue;
            }
            float mul = MultiplyModifiers(fList, EffectType.PollutionModifier);
            // Product of all PollutionModifier factors, floored. E.g. raw 7 with two 0.5 factors
            // gives 7 × 0.25 = 1.75, which floors to 1. With no such effects the product is 1 and
            // the value is unchanged.
            int modPol = (int)Math.Floor(rawValue * mul);
            return modPol;
        }

        internal static int CalcModifiedTerraforming(List<SystemFeature> fList, int rawValue)
        {
            if (rawValue == 0)
            {
                return rawValue;
            }
            // The summed bonus is capped at rawValue and then added. E.g. raw 3 with sum 5 gives 3
            // + 3 = 6; raw 10 with sum 2.7 uses the float Math.Min and truncates to 2, giving 12.
            float terraMod = SumModifiers(fList, EffectType.TerraformingModifier);
            int modPol = (int)Math.Min(rawValue, terraMod);
            return modPol + rawValue;
        }

        /// <summary>
        /// Multiplies the factors of ResearchBonus effects whose area index equals ra, e.g. 1.2 and
        /// 1.5 give 1.8. It returns 1 when none match or the list is empty.
        /// </summary>
        internal static float CalcResearchModifier(List<SystemFeature> fList, int ra)
        {
            float mul = 1f;
            foreach (SystemFeature sf in fList)
            {
                    foreach (Effect ef in sf.Effects)
                    {
                        if (ef.Type == EffectType.ResearchBonus && ef.ResearchAreaIndex == ra)
                        {
                            mul *= ef.Factor;
                        }
                    }
            }
            return mul;
        }

        /// <summary>
        /// Adds the Factor of every matching effect across all features; an empty list or no match
        /// gives 0.
        /// </summary>
        internal static float SumModifiers(List<SystemFeature> fList, EffectType effect)
        {
            float total = 0f;
            foreach (SystemFeature sf in fList)
            {
                foreach (Effect ef in sf.Effects)
                {
                    if (ef.Type == effect)
                    {
                        total += ef.Factor;
                    }
                }
            }
            return total;
        }

        /// <summary>
        /// Multiplies the Factor of every matching effect; an empty list or no match gives 1, the
        /// neutral value callers rely on.
        /// </summary>
        internal static float MultiplyModifiers(List<SystemFeature> fList, EffectType effect)
        {
            float total = 1f;
            foreach (SystemFeature sf in fList)
            {
                foreach (Effect ef in sf.Effects)
                {
                    if (ef.Type == effect)
                    {
                        total *= ef.Factor;
                    }
                }
            }
            return total;
        }

        /// <summary>
        /// Every functioning facility with no Owner rolls independently against chance. Damaged
        /// facilities are listed in a message to the colony's controlling player, sent only if at
        /// least one was hit.
        /// </summary>
        public static void DoRandomDamage(Colony c, float chance, string mesHeader)
        {
            {
                var damagedFacilities = new List<Facility>();
                foreach (Facility fac in c.Facilities)
                {
                    if (fac.Functioning && fac.Owner == null)
                    {
                        if (Armada.GameRandom.NextDouble() < chance)
                        {
                            damagedFacilities.Add(fac);
                            c.DamageFacility(fac);
                        }
                    }
                }

                if (damagedFacilities.Count > 0)
                {
                    string mes = StringDB.LOC[1806] + "\n";
                    for (int i = 0; i < damagedFacilities.Count; i++)
                    {
                        string fName = damagedFacilities[i].FacilityType.Name;
                        // Names go two per line: indices 0 and 1 share a line, a ",\n" precedes
                        // index 2, index 3 follows it with ", ", and so on.
                        if (i == 0)
                        {
                            mes += fName;
                        }
                        else if (i % 2 == 0)
                        {
                            mes += ",\n" + fName;
                        }
                        else
                        {
                            mes += ", " + fName;
                        }
                    }
                    PMLocationEvent pm = new PMLocationEvent(mesHeader, mes, c.Pos);
                    c.ControllingPlayer.AddPlayerMessage(pm);
                }
            }
        }

        /// <summary>
        /// Counts the ships in fleets at pos that are not waiting for orders, picks one uniformly,
        /// then walks the same fleets subtracting their sizes to find it. E.g. fleets of 3 and 2
        /// with shipNum 4: 4 ≥ 3 leaves 1, so the second fleet's ship 1 is chosen. Both passes must
        /// see the same fleets in the same order.
        /// </summary>
        public static void DestroyRandomShip(SPos pos, string mesHeader)
        {
            int numShips = 0;
            foreach (Fleet f in Fleet.InSquare(pos))
            {
                if (!f.IsWaitingForOrders())
                {
                    numShips += f.NumShips;
                }
            }

            {
                Ship splode = null;
                int shipNum = Armada.NextGameRandom(numShips);
                foreach (Fleet f in Fleet.InSquare(pos))
                {
                    if (!f.IsWaitingForOrders())
                    {
                        if (shipNum >= f.NumShips)
                        {
                            shipNum -= f.NumShips;
                        }
                        else
                        {
                            splode = f.GetShips()[shipNum];
                            break;
                        }
                    }
                }
                splode.Destroy();
                PMLocationEvent pm = new PMLocationEvent(mesHeader, splode.Type.Name, pos);
                splode.ControlPlayer.AddPlayerMessage(pm);
            }
        }

        /// <summary>
        /// Runs over every star's discovered features only; undiscovered features have no effect
        /// here.
        /// </summary>
        public static void DoSystemFeaturesEffectsForAll()
        {
            foreach (Star s in Game.sMap.Stars())
            {
                foreach (SystemFeature sf in s.DiscoveredFeatures)
                {
                    foreach (Effect e in sf.Effects)
                    {
                        switch (e.Type)
                        {
                            case EffectType.Flares:
                                // FlareActive is re-rolled on every call against Factor. A second
                                // Flares feature on the same star overwrites the first result.
                                s.FlareActive = Armada.GameRandom.NextDouble() < e.Factor;
                                if (s.FlareActive)
                                {
                                    Colony c = Colony.GetColonyAt(s.Pos);
                                    if (c != null)
                                    {
                                        // Damage chance comes from a RandomFlareDamage effect on
                                        // the same feature; a feature without one flares
                                        // harmlessly.
                                        Effect df = sf.Effects.Find(delegate(Effect x) { return x.Type == EffectType.RandomFlareDamage; });
                                        if (df != null)
                                        {
                                            DoRandomDamage(c, df.Factor, StringDB.LOC[1803]);
                                        }
                                    }
                                }
                                break;
                            case EffectType.RandomShipDestroyed:
                                int numShips = 0;
                                foreach (Fleet f in Fleet.InSquare(s.Pos))
                                {
                                    if (!f.IsWaitingForOrders())
                                    {
                                        numShips += f.NumShips;
                                    }
                                }
                                // Chance grows with the ship count. E.g. 10 ships with Factor 0.01
                                // give 0.1, and a result of 1 or more always fires. With no ships
                                // the chance is 0, and NextDouble is never below 0, so
                                // DestroyRandomShip is only reached when ships exist.
                                float chance = numShips * e.Factor;
                                if (Armada.GameRandom.NextDouble() < chance)
                                {
                                    DestroyRandomShip(s.Pos, StringDB.LOC[1807]);
                                }
                                break;
                        }
                    }
                }
            }

        }
        #endregion
        #endregion

        #region Set text
        void SetLocalizedText()
        {
            // Falls back to ID when no Localization attribute was given; the keys are "SF " + key
            // and "SF " + key + " Desc".
            string locStr = localization ?? ID;
            Name = StringDB.GetGlobal("SF " + locStr);
            Description = StringDB.GetGlobal("SF " + locStr + " Desc");
            // Missing strings get a visible placeholder and an assert in debug-localization mode,
            // and an empty string otherwise. An empty description has no placeholders, so it skips
            // formatting.
            if (Description == null)
            {
                if (Settings.Default.DebugLocalization)
                {
                    Trace.Assert(false, "Description missing " + ID);
                    Description = "### Descirption Missing ###";
                }
                else
                {
                    Description = "";
                }
            }
            if (Name == null)
            {
                if (Settings.Default.DebugLocalization)
                {
                    Trace.Assert(false, "Name missing " + ID);
                    Name = "### Name Missing ###";
                }
                else
                {
                    Name = "";
                }
            }
            // Counts every '{' in the description; each one stands for one placeholder, so
            // "{0:F0}" counts once.
            int valueCount = 0;
            int index = 0;
            do
            {
                index = Description.IndexOf('{', index);
                if (index != -1)
                {
                    valueCount++;
                    index++;
                }
            }
            while (index != -1);
            float[] targetEffects = new float[4];
            for (int i = 0; i < valueCount; i++)
            {
                // Placeholder i takes its value from Effects[i], so the effects in the XML must
                // follow the placeholder order.
                Effect effect = Effects[i];
                switch (effect.Type)
                {
                    case EffectType.TourismBonus:
                    case EffectType.ResearchBonus:
                    case EffectType.GrowthBonus:
                        // Multipliers show as percentage gains, e.g. Factor 1.25 shows 25.
                        // Pollution and eradication show as reductions, e.g. 0.8 shows 20.
                        targetEffects[i] = (effect.Factor - 1f) * 100f;
                        break;
                    case EffectType.Happiness:
                    case EffectType.TerraformingModifier:
                    case EffectType.Cash:
                        targetEffects[i] = effect.Factor;
                        break;
                    case EffectType.PollutionModifier:
                    case EffectType.EradicationModifier:
                        targetEffects[i] = (1f-effect.Factor) * 100f;
                        break;
                    case EffectType.FreeItems:
                    case EffectType.FreeTech:
                        targetEffects[i] = 0;
                        break;
                    default:
                        targetEffects[i] = effect.Factor;
                        break;
                }
            }
            // Only one to four placeholders are filled; with none the description is left as read.
            switch (valueCount)
            {
                case 1:
                    Description = String.Format(Description, targetEffects[0]);
                    break;
                case 2:
                    Description = String.Format(Description, targetEffects[0], targetEffects[1]);
                    break;
                case 3:
                    Description = String.Format(Description, targetEffects[0], targetEffects[1], targetEffects[2]);
                    break;
                case 4:
                    Description = String.Format(Description, targetEffects[0], targetEffects[1], targetEffects[2], targetEffects[3]);
                    break;

            }
        }
        #endregion

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Writes only the ID, tagged as a SystemFeature, through DatabaseProxy; no other field
            // of this object is stored here.
            DatabaseProxy.SerializeProxy(info, ID, DatabaseProxy.DBObject.SystemFeature);
        }
    }
}

/*
 * Builds a registry of named capability kinds, each with the entity kinds it may attach to (a
 * bit-flag set) and a maximum level. Each static instance registers itself in the shared _types
 * list as it is constructed, and gets an Index equal to its position there, so Types holds them in
 * declaration order. Static field initializers run in textual order and then the static
 * constructor runs, which makes every instance available before CustomBattleCapabilities is
 * filled. StringToType resolves a display name back to its instance; the constructor uses it for
 * bonus links, and serialization writes only the name through DatabaseProxy.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Armada2526.CoreTypes
{
    /// <summary>
    /// Capabilities which can be assigned to ships, defences, facilities, ground units, races or players
    /// </summary>
    [Serializable]
    internal class CapabilityType : ISerializable
    {
        /// <summary>
        /// Each value is a distinct power of two, so a capability can list several kinds at once
        /// and the SuitableFor… properties test one bit with &amp;. RaceAndPlayer is 16 | 32 = 48.
        /// Any is 0x7fffffff, which sets every bit of a non-negative int and so includes every flag
        /// above.
        /// </summary>
        [Flags]
        public enum SuitableFor
        {
            None = 0,
            Ship = 1,
            Defence = 2,
            Facility = 4,
            GroundUnit = 8,
            Race = 16,
            Player = 32,
            RaceAndPlayer = Race | Player,
            Any = 0x7fffffff
        }

        /// <summary>
        /// This must stay declared above the static instances below. Static initializers run in
        /// textual order, and each instance's constructor calls _types.Add, so the list has to
        /// exist before the first of them is built. The initial capacity of 100 only presizes the
        /// list; more entries still fit.
        /// </summary>
        private static List<CapabilityType> _types = new List<CapabilityType>(100);

        /// <summary>
        /// Each field both defines and registers a type: the constructor appends it to _types, so
        /// FoundColony gets Index 0, LandingPod 1, and so on down the list. The third argument is
        /// MaxLevel. Every declaration here passes null for bonusTo, so BonusTo stays null for all
        /// of them. Lookups by StringToType match the quoted string, not the field name, so
        /// "FoundColony" (no space) and "Contamination Attack" (with a space) must be requested
        /// exactly as written.
        /// </summary>
        public static CapabilityType FoundColony = new CapabilityType("FoundColony", SuitableFor.Ship, 4, null);
        public static CapabilityType LandingPod = new CapabilityType("LandingPod", SuitableFor.Ship, 2, null);
        public static CapabilityType Fighter = new CapabilityType("Fighter", SuitableFor.Ship, 2, null);
        public static CapabilityType ContaminationAttack = new CapabilityType("Contamination Attack", SuitableFor.Ship, 0, null);
        public static CapabilityType SporeAttack = new CapabilityType("Spore Attack", SuitableFor.Ship, 0, null);
        public static CapabilityType BaseShip = new CapabilityType("Base Ship", SuitableFor.Ship, 0, null);
        /// <summary>
        /// Two flags are combined here, giving Ship | Defence = 3, so both SuitableForShips and
        /// SuitableForDefences return true for this type.
        /// </summary>
        public static CapabilityType FighterCarrier = new CapabilityType("Fighter Carrier", SuitableFor.Ship | SuitableFor.Defence, 99, null);
        public static CapabilityType FighterRegeneration = new CapabilityType("Fighter Regeneration", SuitableFor.Ship, 99, null);
        public static CapabilityType RoidRoller = new CapabilityType("Roid Roller", SuitableFor.Ship, 0, null);
        public static CapabilityType Asteroid = new CapabilityType("Asteroid", SuitableFor.Ship, 0, null);
        public static CapabilityType PsiBoost = new CapabilityType("Psi Boost", SuitableFor.Ship, 1, null);
        public static CapabilityType AssaultShip = new CapabilityType("Assault Ship", SuitableFor.Ship, 1, null);
        /// <summary>
        /// The level cap is 100, the largest in the list. Other types use 99 or small counts such
        /// as 1 to 4, and 0 appears on many types.
        /// </summary>
        public static CapabilityType InitialPopulation = new CapabilityType("Initial Population", SuitableFor.Ship, 100, null);
        public static CapabilityType Survey = new CapabilityType("Survey", SuitableFor.Ship, 0, null);
        public static CapabilityType CovertLanding = new CapabilityType("Covert Landing", SuitableFor.Ship, 0, null);
        public static CapabilityType TradeShip = new CapabilityType("TradeShip", SuitableFor.Ship, 0, null);
        public static CapabilityType Militia = new CapabilityType("Militia", SuitableFor.GroundUnit, 0, null);
        public static CapabilityType CovertOps = new CapabilityType("CovertOps", SuitableFor.GroundUnit, 0, null);
        public static CapabilityType SabotageAttack = new CapabilityType("SabotageAttack", SuitableFor.GroundUnit, 0, null);
        public static CapabilityType DefenseAttackBonus = new CapabilityType("DefenseAttackBonus", SuitableFor.GroundUnit, 0, null);
        public static CapabilityType AreaShield = new CapabilityType("Area Shield", SuitableFor.Defence, 1, null);
        public static CapabilityType Jamming = new CapabilityType("Jamming", SuitableFor.Defence | SuitableFor.Ship, 2, null);
        public static CapabilityType ProduceShips = new CapabilityType("Produce Ships", SuitableFor.Facility, 4, null);
        public static CapabilityType ProduceDefences = new CapabilityType("Produce Defences", SuitableFor.Facility, 4, null);
        public static CapabilityType ProduceFacilities = new CapabilityType("Produce Facilities", SuitableFor.Facility, 4, null);
        public static CapabilityType ProduceGroundUnits = new CapabilityType("Produce GroundUnits", SuitableFor.Facility, 4, null);
        public static CapabilityType Teleport = new CapabilityType("Teleport", SuitableFor.Facility, 1, null);
        public static CapabilityType Decontamination = new CapabilityType("Decontamination", SuitableFor.Facility, 0, null);
        public static CapabilityType Relay = new CapabilityType("Relay", SuitableFor.Facility, 0, null);
        public static CapabilityType TradeMission = new CapabilityType("Trade Mission", SuitableFor.Facility, 0, null);
        public static CapabilityType Temple = new CapabilityType("Temple", SuitableFor.Facility, 0, null);
        public static CapabilityType Entertainment = new CapabilityType("Entertainment", SuitableFor.Facility, 10, null);
        public static CapabilityType Security = new CapabilityType("Security", SuitableFor.Facility, 10, null);
        public static CapabilityType Pollution = new CapabilityType("Pollution", SuitableFor.Facility, 10, null);
        public static CapabilityType WeatherControl = new CapabilityType("Weather Control", SuitableFor.Facility, 2, null);
        public static CapabilityType Terraforming = new CapabilityType("Terraforming", SuitableFor.Facility, 2, null);
        public static CapabilityType DomesticImport = new CapabilityType("Domestic Import", SuitableFor.Facility, 0, null);
        public static CapabilityType Export = new CapabilityType("Export", SuitableFor.Facility, 1, null);
        /// <summary>
        /// Ship | RaceAndPlayer = 1 | 48 = 49, so this type passes the ship test and the player
        /// test.
        /// </summary>
        public static CapabilityType DustNavigation = new CapabilityType("Dust Navigation", SuitableFor.Ship | SuitableFor.RaceAndPlayer, 2, null);
        public static CapabilityType DiscoverWormholes = new CapabilityType("Discover Wormholes", CapabilityType.SuitableFor.RaceAndPlayer, 2, null);
        public static CapabilityType UseWormholes = new CapabilityType("Use Wormholes", CapabilityType.SuitableFor.RaceAndPlayer, 2, null);
        public static CapabilityType ExtendedMoveRange = new CapabilityType("Extended Move Range", CapabilityType.SuitableFor.RaceAndPlayer, 1, null);
        public static CapabilityType MoveToDeepSpace = new CapabilityType("Move To Deep Space", CapabilityType.SuitableFor.RaceAndPlayer, 0, null);
        public static CapabilityType OrderInTransit = new CapabilityType("Order In Transit", CapabilityType.SuitableFor.RaceAndPlayer, 0, null);
        public static CapabilityType BioAttack = new CapabilityType("Bio Attack", CapabilityType.SuitableFor.RaceAndPlayer, 1, null);
        public static CapabilityType NanoAttack = new CapabilityType("Nano Attack", CapabilityType.SuitableFor.RaceAndPlayer, 1, null);
        public static CapabilityType BioNanoAttack = new CapabilityType("BioNano Attack", CapabilityType.SuitableFor.RaceAndPlayer, 0, null);
        public static CapabilityType CoversionVirus = new CapabilityType("Conversion Virus", CapabilityType.SuitableFor.RaceAndPlayer, 0, null);
        public static CapabilityType SeedVirus = new CapabilityType("Seed Virus", CapabilityType.SuitableFor.RaceAndPlayer, 0, null);
        public static CapabilityType ReligiousVirus = new CapabilityType("Religious Virus", CapabilityType.SuitableFor.RaceAndPlayer, 0, null);
        public static CapabilityType BioDefence = new CapabilityType("Bio Defence", CapabilityType.SuitableFor.RaceAndPlayer, 1, null);
        public static CapabilityType NanoDefence = new CapabilityType("Nano Defence", CapabilityType.SuitableFor.RaceAndPlayer, 1, null);
        public static CapabilityType TradeAcumen = new CapabilityType("Trade Acumen", CapabilityType.SuitableFor.RaceAndPlayer, 1, null);
        public static CapabilityType SourceAlienRelics = new CapabilityType("Source Alien Relics", CapabilityType.SuitableFor.RaceAndPlayer, 0, null);
        public static CapabilityType CryoAdapted = new CapabilityType("Cryo Adapted", SuitableFor.Race, 0, null);
        public static CapabilityType Pirate = new CapabilityType("Pirate", SuitableFor.RaceAndPlayer, 0, null);
        public static CapabilityType LowGrowthRate = new CapabilityType("Low Growth Rate", SuitableFor.Race, 9, null);
        public static CapabilityType HighGrowthRate = new CapabilityType("High Growth Rate", SuitableFor.Race, 9, null);
        public static CapabilityType LowIncome = new CapabilityType("Low Income", SuitableFor.RaceAndPlayer, 9, null);
        public static CapabilityType Xenophobic = new CapabilityType("Xenophobic", SuitableFor.RaceAndPlayer, 3, null);
        public static CapabilityType BiologicalImmunity = new CapabilityType("Biological Immunity", SuitableFor.Race, 0, null);
        public static CapabilityType PsychicImmunity = new CapabilityType("Psychic Immunity", SuitableFor.Race, 0, null);
        public static CapabilityType NanoVulnerable = new CapabilityType("Nano Vulnerable", SuitableFor.Race, 0, null);
        public static CapabilityType NaturalMiner = new CapabilityType("Natural Miner", SuitableFor.RaceAndPlayer, 0, null);
        public static CapabilityType Trader = new CapabilityType("Trader", SuitableFor.RaceAndPlayer, 0, null);
        public static CapabilityType Orderly = new CapabilityType("Orderly", SuitableFor.RaceAndPlayer, 9, null);
        public static CapabilityType Disorderly = new CapabilityType("Disorderly", SuitableFor.RaceAndPlayer, 9, null);
        public static CapabilityType NoBureaucracy = new CapabilityType("No Bureaucracy", SuitableFor.RaceAndPlayer, 0, null);
        public static CapabilityType Warlike = new CapabilityType("Warlike", SuitableFor.RaceAndPlayer, 0, null);
        public static CapabilityType Selfish = new CapabilityType("Selfish", SuitableFor.RaceAndPlayer, 0, null);
        public static CapabilityType NaturalSpies = new CapabilityType("Natural Spies", SuitableFor.RaceAndPlayer, 9, null);
        public static CapabilityType PoorSpies = new CapabilityType("Poor Spies", SuitableFor.RaceAndPlayer, 9, null);
        public static CapabilityType Robust = new CapabilityType("Robust", SuitableFor.RaceAndPlayer, 0, null);
        public static CapabilityType PollutionImmune = new CapabilityType("Pollution Immune", SuitableFor.RaceAndPlayer, 0, null);
        public static CapabilityType NonExportableCulture = new CapabilityType("Non Exportable Culture", SuitableFor.RaceAndPlayer, 0, null);
        public static CapabilityType MineralLover = new CapabilityType("Mineral Lover", SuitableFor.RaceAndPlayer, 9, null);
        public static CapabilityType Scan = new CapabilityType("Scan", SuitableFor.Ship | SuitableFor.Facility, 4, null);
        public static CapabilityType Hypersense = new CapabilityType("Hypersense", SuitableFor.RaceAndPlayer, 1, null);
        public static CapabilityType Stealth = new CapabilityType("Stealth", SuitableFor.Ship | SuitableFor.RaceAndPlayer, 4, null);
        public static CapabilityType PleaForMercy = new CapabilityType("Plea For Mercy", SuitableFor.Player, 0, null);
        public static CapabilityType XenoControl = new CapabilityType("Xeno Control", SuitableFor.Player, 1, null);
        public static CapabilityType Assimilation = new CapabilityType("Assimilation", SuitableFor.Player, 0, null);
        public static CapabilityType PsychicAttack = new CapabilityType("Psychic Attack", SuitableFor.Player, 4, null);
        public static CapabilityType Concentration = new CapabilityType("Concentration", SuitableFor.Player, 1, null);
        public static CapabilityType PsychicDefense = new CapabilityType("Psychic Defense", SuitableFor.Player, 4, null);
        public static CapabilityType MineIncome = new CapabilityType("Mine Income", SuitableFor.Facility, 2, null);
        public static CapabilityType AsteroidMineIncome = new CapabilityType("Asteroid Mine Income", SuitableFor.Facility, 0, null);
        public static CapabilityType CometMineIncome = new CapabilityType("Comet Mine Income", SuitableFor.Facility, 0, null);
        public static CapabilityType ReduceProductionCosts = new CapabilityType("Reduce Production Costs", SuitableFor.Facility, 2, null);
        public static CapabilityType ReduceShipCosts = new CapabilityType("Reduce Ship Costs", SuitableFor.Facility, 0, null);
        public static CapabilityType ResearchCenter = new CapabilityType("ResearchCenter", SuitableFor.Facility, 0, null);
        public static CapabilityType ResearchNexus = new CapabilityType("ResearchNexus", SuitableFor.Facility, 0, null);
        public static CapabilityType NanoSpies = new CapabilityType("NanoSpies", SuitableFor.RaceAndPlayer, 0, null);
        public static CapabilityType ExtremeOps = new CapabilityType("ExtremeOps", SuitableFor.RaceAndPlayer, 0, null);
        public static CapabilityType SecretSensing = new CapabilityType("SecretSensing", SuitableFor.RaceAndPlayer, 0, null);
        public static CapabilityType SpyDetection = new CapabilityType("SpyDetection", SuitableFor.RaceAndPlayer, 0, null);
        public static CapabilityType Anonymity = new CapabilityType("Anonymity", SuitableFor.RaceAndPlayer, 0, null);
        public static CapabilityType PlanetScanning = new CapabilityType("Planet Scanning", SuitableFor.RaceAndPlayer, 1, null);
        public static CapabilityType ColonyStealth = new CapabilityType("Colony Stealth", SuitableFor.RaceAndPlayer, 0, null);
        public static CapabilityType PsiPower = new CapabilityType("Psi Power", SuitableFor.RaceAndPlayer, 2, null);
        public static CapabilityType Charm = new CapabilityType("Charm", SuitableFor.RaceAndPlayer, 0, null);
        public static CapabilityType Gaia = new CapabilityType("Gaia", SuitableFor.RaceAndPlayer, 99, null);
        public static CapabilityType NanoIntelligence = new CapabilityType("Nano Intelligence", SuitableFor.RaceAndPlayer, 2, null);
        public static CapabilityType FastWormholes = new CapabilityType("Fast Wormholes", SuitableFor.RaceAndPlayer, 0, null);
        public static CapabilityType RandomJump = new CapabilityType("Random Jump", SuitableFor.RaceAndPlayer, 0, null);
        public static CapabilityType StasisShield = new CapabilityType("Stasis Shield", SuitableFor.RaceAndPlayer, 0, null);
        public static CapabilityType ShieldRegeneration = new CapabilityType("Shield Regeneration", SuitableFor.RaceAndPlayer, 0, null);
        public static CapabilityType ImprovedShields = new CapabilityType("Improved Shields", SuitableFor.RaceAndPlayer, 1, null);
        public static CapabilityType ExtendedFighterRange = new CapabilityType("Extended Fighter Range", SuitableFor.RaceAndPlayer, 0, null);
        public static CapabilityType AntimatterWarheads = new CapabilityType("Antimatter Warheads", SuitableFor.RaceAndPlayer, 1, null);
        public static CapabilityType ExtraBeamRange = new CapabilityType("Extra Beam Range", SuitableFor.RaceAndPlayer, 0, null);
        public static CapabilityType PowerBeams = new CapabilityType("Power Beams", SuitableFor.RaceAndPlayer, 1, null);
        public static CapabilityType BrightBeams = new CapabilityType("Bright Beams", SuitableFor.RaceAndPlayer, 1, null);
        public static CapabilityType SuperDiamond = new CapabilityType("Super Diamond", SuitableFor.RaceAndPlayer, 0, null);
        public static CapabilityType FleetHQ = new CapabilityType("Fleet HQ", CapabilityType.SuitableFor.Facility, 1, null);
        public static CapabilityType TeleportShield = new CapabilityType("Teleport Shield", CapabilityType.SuitableFor.Facility, 0, null);
        public static CapabilityType CydatoForge = new CapabilityType("Cydato Forge", CapabilityType.SuitableFor.Facility, 0, null);
        public static CapabilityType PenalColony = new CapabilityType("Penal Colony", CapabilityType.SuitableFor.Facility, 0, null);
        public static CapabilityType Unhappiness = new CapabilityType("Unhappiness", CapabilityType.SuitableFor.Facility, 99, null);
        public static CapabilityType SupremeFleetHQ = new CapabilityType("SupremeFleetHQ", CapabilityType.SuitableFor.Facility, 0, null);

        /// <summary>
        /// This is a public, mutable static list. The static constructor fills it once with
        /// thirteen of the types above, in the order added there. Because it holds the same
        /// instances as Types, identity comparison against the static fields works on its entries.
        /// </summary>
        public static List<CapabilityType> CustomBattleCapabilities;
        /// <summary>
        /// The static constructor body runs only after all static field initializers, so every
        /// field referenced below is already constructed and registered and none of the Add calls
        /// receives null.
        /// </summary>
        static CapabilityType()
        {
            CustomBattleCapabilities = new List<CapabilityType>();

            CustomBattleCapabilities.Add(PsychicAttack);
            CustomBattleCapabilities.Add(Concentration);
            CustomBattleCapabilities.Add(PsychicDefense);
            CustomBattleCapabilities.Add(RandomJump);
            CustomBattleCapabilities.Add(StasisShield);
            CustomBattleCapabilities.Add(ShieldRegeneration);
            CustomBattleCapabilities.Add(ImprovedShields);
            CustomBattleCapabilities.Add(ExtendedFighterRange);
            CustomBattleCapabilities.Add(AntimatterWarheads);
            CustomBattleCapabilities.Add(ExtraBeamRange);
            CustomBattleCapabilities.Add(PowerBeams);
            CustomBattleCapabilities.Add(BrightBeams);
            CustomBattleCapabilities.Add(SuperDiamond);

        }

        /// <summary>
        /// Every field is set once in the constructor and exposed through getter-only properties,
        /// so an instance does not change after creation.
        /// </summary>
        private string _name;
        private SuitableFor _suitability;
        /// <summary>
        /// This holds a resolved reference rather than a name. It stays null when no bonus name is
        /// given or when the name is not yet registered.
        /// </summary>
        private CapabilityType _bonusTo;
        private int _maxLevel;

        /// <summary>
        /// Name uniqueness is not checked. A duplicate name is still added, and StringToType will
        /// then return whichever instance was registered first. bonusTo is resolved immediately
        /// through StringToType, so it can only point to a type constructed earlier. A later or
        /// unknown name leaves _bonusTo null without any error.
        /// </summary>
        public CapabilityType(string name, SuitableFor suitability, int maxLevel, string bonusTo)
        {
            _name = name;
            _suitability = suitability;
            _maxLevel = maxLevel;
            if (bonusTo != null)
            {
                _bonusTo = StringToType(bonusTo);
            }
            // Index is taken from Count before the Add, so it is the zero-based position this
            // instance will occupy in Types. For example, with 5 types already registered, the new
            // one gets Index 5.
            this.Index = _types.Count;
            _types.Add(this);
        }


        /// <summary>
        /// Name of capability, which should be unique
        /// </summary>
        public string Name
        {
            get { return _name; }
        }

        /// <summary>
        /// The private setter is only called from the constructor, so Index stays equal to the
        /// instance's position in Types for as long as nothing else edits that list.
        /// </summary>
        public int Index { get; private set; }

        /// <summary>
        /// Possible types the capability may be associated with
        /// </summary>
        public SuitableFor Suitability
        {
            get { return _suitability; }
        }

        /// <summary>
        /// true if this type may be applied to a ship
        /// </summary>
        public bool SuitableForShips
        {
            // The test passes if the Ship bit is set in any combination. For example, Jamming has
            // Defence | Ship = 3, and 3 & 1 = 1 is non-zero, so the result is true.
            get { return ((_suitability & SuitableFor.Ship) != 0); }
        }

        /// <summary>
        /// true if this type may be applied to a defence
        /// </summary>
        public bool SuitableForDefences
        {
            get { return ((_suitability & SuitableFor.Defence) != 0); }
        }

        /// <summary>
        /// true if this type may be applied to facilities
        /// </summary>
        public bool SuitableForFacilities
        {
            // Scan (Ship | Facility = 5) passes this test, and so does its ship test: 5 & 4 = 4
            // and 5 & 1 = 1.
            get { return ((_suitability & SuitableFor.Facility) != 0); }
        }

        /// <summary>
        /// true if this type may be applied to a ground unit
        /// </summary>
        public bool SuitableForGroundUnits
        {
            get { return ((_suitability & SuitableFor.GroundUnit) != 0); }
        }

        /// <summary>
        /// true if this type may be applied to a player
        /// </summary>
        public bool SuitableForPlayer
        {
            // RaceAndPlayer types pass this test as well, since 48 & 32 = 32. Types flagged only
            // Race (16) do not, because 16 & 32 = 0.
            get { return ((_suitability & SuitableFor.Player) != 0); }
        }

        /// <summary>
        /// Capability this one is a bonus to (or null)
        /// </summary>
        public CapabilityType BonusTo
        {
            get { return _bonusTo; }
        }

        /// <summary>
        /// true if this capability is a bonus to another one
        /// </summary>
        private bool IsBonus
        {
            // The result is derived from _bonusTo, so it is true only when a bonus name given to
            // the constructor was found by StringToType at that time.
            get { return _bonusTo != null; }
        }

        /// <summary>
        /// Number of levels this capability supports e.g. Cloak 2 (2 is the level)
        /// </summary>
        public int MaxLevel
        {
            // This is the value passed to the constructor unchanged. Many types carry 0 here, and
            // nothing in this class limits or validates the range.
            get { return _maxLevel; }
        }

        /// <summary>
        /// All the constructed types
        /// </summary>
        public static List<CapabilityType> Types
        {
            // This returns the live registry list itself, not a copy. Adding, removing or
            // reordering entries through it affects StringToType, and it also breaks the match
            // between each Index and the instance's list position.
            get { return _types; }
        }

        /// <summary>
        /// Convert the given string name to a CapabilityType object
        /// </summary>
        /// <param name="s">Name, in Xml text, of the type</param>
        /// <returns>CapabilityType (or null if cannot be found)</returns>
        public static CapabilityType StringToType(string s)
        {
            // The search is linear in registration order and uses string ==, which is an exact,
            // case-sensitive ordinal comparison. The first match wins. For example, "Psi Boost"
            // returns PsiBoost, while "PsiBoost" or "psi boost" return null. Callers must handle
            // the null result.
            foreach (CapabilityType type in _types)
            {
                if (type.Name == s)
                {
                    return type;
                }
            }
            return null;
        }

        /// <summary>
        /// Only the Name is written, tagged with DatabaseProxy.DBObject.CapabilityType. The
        /// serialized form therefore refers to the capability by its name string, and changing a
        /// quoted name changes what is written for that type.
        /// </summary>
        public void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            DatabaseProxy.SerializeProxy(info, this.Name, DatabaseProxy.DBObject.CapabilityType);
        }

    }

}

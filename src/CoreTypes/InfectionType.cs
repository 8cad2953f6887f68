/*
 * Defines the fixed catalogue of infection kinds and the rules for choosing among them. The static
 * constructor fills a shared list with seven types. The constructor derives spread rate, time
 * factor, virulence and required attack capability from each effect and level. Lookups find a type
 * by ID or name, or by effect and level. GetUsableInfections keeps, per effect, the highest level
 * the player's capabilities reach and drops plain bio and nano types once BioNano is available.
 * The colony overload then filters that list with CanInfect.
 */
#region

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Serialization;
using Armada2526.CoreGame;
using Cydato;

#endregion

namespace Armada2526.CoreTypes
{
    [Serializable]
    internal class InfectionType
    {
        /// <summary>
        /// Filled once by the static constructor. Lookups and GetUsableInfections scan it in this
        /// order.
        /// </summary>
        public static readonly List<InfectionType> Types = new List<InfectionType>();

        /// <summary>
        /// IDs are fixed strings, while display names come from StringDB, so ID stays the stable
        /// key for matching.
        /// </summary>
        static InfectionType()
        {
            Types.Add(new InfectionType("Xeno Plague", StringDB.LOC[1248], 0, EffectType.Biological));
            Types.Add(new InfectionType("Smart Plague", StringDB.LOC[1249], 1, EffectType.Biological));
            Types.Add(new InfectionType("Agent Gray", StringDB.LOC[1250], 0, EffectType.NanoAttack));
            Types.Add(new InfectionType("Agent White", StringDB.LOC[1251], 1, EffectType.NanoAttack));
            Types.Add(new InfectionType("S.I.N", StringDB.LOC[1252], 0, EffectType.BioNano));
            Types.Add(new InfectionType("Assimilation", StringDB.LOC[1730], 0, EffectType.Conversion));
            Types.Add(new InfectionType("Seed Virus", StringDB.LOC[2026], 0, EffectType.Seed));
        }

        protected InfectionType(string id, string n, int l, EffectType et)
        {
            ID = id;
            Name = n;
            Level = l;
            Effect = et;
            // Level is assigned before this switch because the rates below are computed from it.
            switch (et)
            {
                case EffectType.Biological:
                    // Example: Smart Plague (level 1) gets SpreadRate 0.35 and TimeFactor 7.
                    SpreadRate = 0.3f + Level*0.05f;
                    TimeFactor = 5 + 2*Level;
                    VirulenceVsPopulation = 1f;
                    VirulenceVsThings = 0f;
                    Capability = CapabilityType.BioAttack;
                    break;
                case EffectType.NanoAttack:
                    SpreadRate = 0.3f + Level*0.05f;
                    TimeFactor = 7 + 2*Level;
                    VirulenceVsPopulation = 0.8f;
                    VirulenceVsThings = 1f;
                    Capability = CapabilityType.NanoAttack;
                    break;
                case EffectType.BioNano:
                    // BioNano has fixed values with no level term.
                    SpreadRate = 0.4f;
                    TimeFactor = 12;
                    VirulenceVsPopulation = 1f;
                    VirulenceVsThings = 1f;
                    Capability = CapabilityType.BioNanoAttack;
                    break;
                case EffectType.Conversion:
                    SpreadRate = 0.2f + Level*0.05f;
                    TimeFactor = 8;
                    VirulenceVsPopulation = 1f;
                    VirulenceVsThings = 1f;
                    Capability = CapabilityType.CoversionVirus;
                    break;
                case EffectType.Seed:
                    SpreadRate = 0.2f + Level*0.05f;
                    TimeFactor = 8;
                    VirulenceVsPopulation = 1f;
                    VirulenceVsThings = 1f;
                    Capability = CapabilityType.SeedVirus;
                    break;
                default:
                    // Any other effect value trips the assertion and leaves the rates at their
                    // defaults.
                    Trace.Assert(false, StringDB.LOC[1253] + et);
                    break;
            }
        }

        public string ID { get; private set; }

        public string Name { get; private set; }
        public int Level { get; private set; }
        public EffectType Effect { get; private set; }

        public float SpreadRate { get; private set; }
        public int TimeFactor { get; private set; }
        public float VirulenceVsPopulation { get; private set; }
        public float VirulenceVsThings { get; private set; }

        public CapabilityType Capability { get; private set; }

        public enum EffectType
        {
            Biological,
            NanoAttack,
            BioNano,
            Conversion,
            Seed
        }

        //can this infection be used by the player against the colony?
        internal bool CanInfect(Player p, Colony c)
        {
            switch (Effect)
            {
                //check if there is at least one susceptible race
                case EffectType.Biological:
                    // True as soon as one race with population lacks BiologicalImmunity.
                    foreach (var r in Race.Races)
                        if (c.GetPopulation(r) > 0 && !r.Capabilities.HasCapability(CapabilityType.BiologicalImmunity))
                            return true;
                    return false;

                case EffectType.NanoAttack:
                case EffectType.BioNano:
                    return true;

                    //can't affect self, or colonies with no enemies
                case EffectType.Conversion:
                    // A player cannot convert colonies held by their own race, and there must be
                    // some other race present to convert.
                    if (p.Race == c.ControllingPlayer.Race) return false;
                    foreach (var r in Race.Races)
                        if (c.GetPopulation(r) > 0 && p.Race != r) return true;
                    return false;

                    //can attack habitable, valid planets not dominated by the attacker's race that have room left
                case EffectType.Seed:
                    if (p.Race == c.ControllingPlayer.Race) return false;
                    if (c.LargestRace == p.Race) return false;
                    // Seeding needs base habitability above 1 for the attacker's race, a valid
                    // star planet type, and population below the maximum.
                    if (c.GetBaseHabitability(p.Race) <= 1) return false;
                    if (c.Star == null || !c.Star.planetType.isValid) return false;
                    if (c.TotalPopulation < c.MaximumPopulation) return true;
                    return false;
            }
            // Reached only for an effect value outside the cases above.
            return false;
        }

        internal static object StringToType(string objectName)
        {
            // Matches on either ID or display name and returns null when nothing matches.
            return Types.Find(x => x.ID == objectName || x.Name == objectName);
        }

        internal static InfectionType GetInfectionType(EffectType effectType, int lvl)
        {
            // Returns null for a combination not in the list, such as BioNano level 1.
            return Types.Find(x => x.Effect == effectType && x.Level == lvl);
        }

        //the level of counter measures the player has
        internal int GetCounterLevel(Player player, out CapabilityType counterType)
        {
            // The mapping matches Infection.GetCounterMeasureRate. Conversion and Seed leave
            // counterType null and return -1.
            counterType = null;
            var level = -1;
            switch (Effect)
            {
                case EffectType.Biological:
                    counterType = CapabilityType.BioDefence;
                    break;
                case EffectType.NanoAttack:
                    counterType = CapabilityType.NanoDefence;
                    break;
                case EffectType.BioNano:
                    counterType = CapabilityType.NanoDefence;
                    break;
                case EffectType.Conversion:
                    break;
                case EffectType.Seed:
                    break;
            }

            if (counterType != null) level = player.Capabilities.CapabilityLevel(counterType);
            return level;
        }

        internal static List<InfectionType> GetUsableInfections(Player p, bool sporeAttack)
        {
            var ret = new List<InfectionType>();
            foreach (var it in Types)
            {
                // Example: a player with attack capability level 1 qualifies for both levels 0 and
                // 1 of that effect.
                if (p.Capabilities.CapabilityLevel(it.Capability) >= it.Level)
                {
                    // A type is skipped if a higher level of the same effect is already kept.
                    // Otherwise it replaces any lower level, so one type per effect remains.
                    if (!ret.Exists(x => x.Effect == it.Effect && x.Level > it.Level))
                    {
                        // Spore attacks are limited to Biological types, so BioNano never appears
                        // and bio types survive the step below.
                        if (!sporeAttack || it.Effect == EffectType.Biological)
                        {
                            ret.RemoveAll(x => x.Effect == it.Effect && x.Level < it.Level);
                            ret.Add(it);
                        }
                    }
                }
            }
            //bioNanos replace plain bio and nano infections
            if (ret.Exists(x => x.Effect == EffectType.BioNano))
            {
                // Once BioNano is usable, it replaces both plain Biological and NanoAttack types.
                ret.RemoveAll(x => x.Effect == EffectType.Biological);
                ret.RemoveAll(x => x.Effect == EffectType.NanoAttack);
            }
            return ret;
        }

        //for colony interface
        internal static List<InfectionType> GetUsableInfections(Player p, Colony c, bool sporeAttack)
        {
            var ret = new List<InfectionType>();
            // The capability-based list is narrowed to types that CanInfect allows against this
            // colony.
            var it = GetUsableInfections(p, sporeAttack);
            foreach (var i in it)
                if (i.CanInfect(p, c)) ret.Add(i);
            return ret;
        }

        [OnDeserialized]
        private void OnDeserialised(StreamingContext context)
        {
            // Objects deserialized without an ID take their Name as ID, so ID-based lookups still
            // find them.
            if (ID == null) ID = Name;
        }
    }
}

/*
 * Keeps a set of ability/level pairs and turns each pair into display text. When entries go
 * through this class's Add, each ability appears at most once. Entries arrive from XML elements
 * via AddCapability, from another list via AddList, or through the copy constructor, and all of
 * these paths go through Add, which merges duplicates by keeping the higher level. Lookups scan
 * the list and report -1 when an ability is absent, so that level 0 still counts as present.
 * Capability.Description maps each ability, and for some of them the level as well via Rules
 * modifiers, to a localized string from StringDB.
 */
using System;
using System.Collections.Generic;

using Armada2526.CoreGame;
using Cydato;


namespace Armada2526.CoreTypes
{
    /// <summary>
    /// Serializable list of Capability entries; the one-entry-per-ability rule holds only for
    /// entries added through the members declared here.
    /// </summary>
    [Serializable]
    internal class CapabilityList : List<Capability>
    {
        /// <summary>
        /// Only sets the initial capacity of the underlying list; the list itself starts empty.
        /// </summary>
        public CapabilityList(int reserve)
            : base(reserve)
        {
        }
        /// <summary>
        /// Builds an independent copy in which each entry is a new Capability, so a later in-place
        /// level raise through Add in one list never changes the other.
        /// </summary>
        public CapabilityList(CapabilityList oldList )
        {
            foreach (Capability c in oldList)
            {
                // Goes through the hiding Add below, so if oldList held two entries for one
                // ability, the copy keeps a single entry at the higher level.
                Add(new Capability(c.Ability, c.Level));
            }
        }
        /// <summary>
        /// -1 if the ability isn't in the list.
        /// </summary>
        /// <param name="ct"></param>
        /// <returns></returns>
        public int CapabilityLevel(CapabilityType ct)
        {
            // Linear scan that returns the first match; with entries added through Add there is at
            // most one per ability, so the first match is the only one.
            foreach (Capability c in this)
            {
                if (c.Ability == ct)
                {
                    return c.Level;
                }
            }
            // Uses a negative sentinel instead of 0 because 0 is a real level; several abilities
            // in Description have their own text for level 0.
            return -1;
        }
        public bool HasCapability(CapabilityType ct)
        {
            // Compares with >= 0 so that an ability held at level 0 counts as present: a level-0
            // entry gives 0 and therefore true, while an absent ability gives -1 and therefore
            // false.
            return CapabilityLevel(ct) >= 0;
        }
        /// <summary>
        /// Reads one XML element with Name and Level attributes and merges it into the list;
        /// suitableFor is the flag mask of contexts the caller is loading for.
        /// </summary>
        public void AddCapability(System.Xml.XmlReader xr, CapabilityType.SuitableFor suitableFor)
        {
            string name = xr.GetAttribute("Name");
            // int.Parse throws if the Level attribute is missing or is not an integer, so such an
            // element stops loading with that exception and not with a DataLoadingException.
            int shipClass = int.Parse(xr.GetAttribute("Level"));
            CapabilityType ct = CapabilityType.StringToType(name);
            // An unknown name is reported as a data-loading error that carries the reader, so the
            // message can point at the element being read.
            if (ct == null)
            {
                throw new DataManager.DataLoadingException(StringDB.LOC[1213] + name, xr);
            }
            // Bitwise AND of the two flag masks: the ability is accepted if it shares at least one
            // suitability flag with the requested context, and zero overlap means it cannot be
            // used here.
            if ((ct.Suitability & suitableFor) == 0x00)
            {
                throw new DataManager.DataLoadingException(StringDB.LOC[1214] + name + StringDB.LOC[1215] +suitableFor, xr);
            }
            // Added through the merging Add, so if the data repeats an ability, the higher of the
            // two levels is kept.
            Add(new Capability(ct, shipClass));
        }
        /// <summary>
        /// Hides List.Add and does not override it, so calls made through a List&lt;Capability&gt;
        /// reference, or base methods such as AddRange and Insert, skip this merge. An existing
        /// entry for the same ability is raised in place to the larger level and never lowered:
        /// Scan 1 followed by Scan 3 leaves one Scan 3 entry, and Scan 3 followed by Scan 1 also
        /// leaves Scan 3.
        /// </summary>
        public new void Add(Capability newCap)
        {
            foreach (Capability c in this)
            {
                if (c.Ability == newCap.Ability)
                {
                    if (newCap.Level > c.Level)
                    {
                        c.Level = newCap.Level;
                    }
                    return;
                }
            }
            // Stores a new Capability instead of newCap itself, so the caller's object is never
            // shared and later in-place level raises do not reach it.
            base.Add(new Capability(newCap.Ability, newCap.Level));
        }
        /// <summary>
        /// Merges the other list into this one, keeping the maximum level for each ability; other
        /// is only read and is not changed.
        /// </summary>
        public void AddList(CapabilityList other)
        {
            foreach (Capability c in other)
            {
                Add(c);
            }
        }
    }

    /// <summary>
    /// One ability paired with a level. The ability is fixed after construction because its setter
    /// is protected, while Level stays publicly writable, which CapabilityList.Add relies on to
    /// raise levels in place.
    /// </summary>
    [Serializable]
    internal class Capability
    {
        private CapabilityType _ability;
        private int _level;

        public Capability(CapabilityType ct, int level)
        {
            Ability = ct;
            Level = level;
        }
        
        public CapabilityType Ability
        {
            get
            {
                return _ability;
            }

            protected set
            {
                _ability = value;
            }
        }

        public int Level
        {
            get
            {
                return _level;
            }

            set
            {
                _level = value;
            }
        }

        /// <summary>
        /// Chooses the text by comparing Ability with each known CapabilityType in turn, and the
        /// first matching branch wins. Abilities with no branch fall through to a placeholder built
        /// from the ability's name.
        /// </summary>
        public string Description
        {
            get
            {
                if (Ability == CapabilityType.DustNavigation)
                {
                    // Level 0 has its own text and every other level shares the second one; Level
                    // is not range-checked.
                    if (Level == 0)
                    {
                        return StringDB.LOC[1161];
                    }
                    else
                    {
                        return StringDB.LOC[1162];
                    }
                }
                else if (Ability == CapabilityType.DiscoverWormholes)
                {
                    return StringDB.LOC[1163];
                }
                else if (Ability == CapabilityType.UseWormholes)
                {
                    return StringDB.LOC[1164];
                }
                else if ( Ability == CapabilityType.ExtendedMoveRange )
                {
                    if (Level == 0)
                    {
                        return StringDB.LOC[1165];
                    }
                    else
                    {
                        return StringDB.LOC[1166];
                    }
                }
                else if (Ability == CapabilityType.MoveToDeepSpace)
                {
                    return StringDB.LOC[1167];
                }
                else if (Ability == CapabilityType.CryoAdapted)
                {
                    return StringDB.LOC[1168];
                }
                else if (Ability == CapabilityType.Pirate)
                {
                    return StringDB.LOC[1169];
                }
                else if ( Ability == CapabilityType.LowGrowthRate )
                {
                    // Penalty modifiers are factors below 1 and are shown as the percentage
                    // removed: a modifier of 0.75 gives (1 - 0.75) * 100 = 25. The (int) cast
                    // truncates, so 24.99 would display as 24.
                    float intensity = Rules.LowGrowthRateModifier(Level);
                    intensity = (1-intensity)*100;
                    return string.Format(StringDB.LOC[1170], (int)intensity);
                }
                else if (Ability == CapabilityType.HighGrowthRate)
                {
                    // Bonus modifiers are factors above 1 and are shown as the percentage added:
                    // 1.2 gives (1.2 - 1) * 100 = 20, which is also truncated by the cast.
                    float intensity = Rules.HighGrowthRateModifier(Level);
                    intensity = (intensity - 1) * 100;
                    return string.Format(StringDB.LOC[1171], (int)intensity);
                }
                else if (Ability == CapabilityType.LowIncome)
                {
                    float intensity = Rules.LowIncomeModifier(Level);
                    intensity = (1 - intensity) * 100;
                    return string.Format(StringDB.LOC[1172], (int)intensity);
                }
                else if (Ability == CapabilityType.Xenophobic)
                {
                    // Levels 3, 2 and 1 each have their own text; level 0 and any value outside 1
                    // to 3 share the last one.
                    if (Level == 3)
                    {
                        return StringDB.LOC[1173];
                    }
                    else if (Level == 2)
                    {
                        return StringDB.LOC[1174];
                    }
                    else if (Level == 1)
                    {
                        return StringDB.LOC[1175];
                    }
                    else
                    {
                        return StringDB.LOC[1176];
                    }
                }
                else if (Ability == CapabilityType.BiologicalImmunity)
                {
                    return StringDB.LOC[1177];
                }
                else if (Ability == CapabilityType.PsychicImmunity)
                {
                    return StringDB.LOC[1178];
                }
                else if (Ability == CapabilityType.NanoVulnerable)
                {
                    return StringDB.LOC[1179];
                }
                else if (Ability == CapabilityType.NaturalMiner)
                {
                    float intensity = Rules.NaturalMineModifier(Level);
                    intensity = (intensity - 1) * 100;
                    return string.Format(StringDB.LOC[1180], (int)intensity);
                }
                else if (Ability == CapabilityType.Hypersense)
                {
                    return (StringDB.LOC[1181]);
                }
                else if (Ability == CapabilityType.Trader)
                {
                    return StringDB.LOC[1183];
                }
                else if (Ability == CapabilityType.TradeAcumen)
                {
                    float intensity = Rules.TradeAcumenModifier(Level);
                    // Unlike the percentage branches above, this fraction is passed without
                    // scaling: a modifier of 1.15 is formatted as 0.15, so how it appears depends
                    // on the format string.
                    intensity -= 1;
                    return string.Format(StringDB.LOC[1184], intensity);
                }
                else if (Ability == CapabilityType.SourceAlienRelics)
                {
                    return StringDB.LOC[1185];
                }
                else if (Ability == CapabilityType.Orderly)
                {
                    return StringDB.LOC[1186];
                }
                else if (Ability == CapabilityType.Disorderly)
                {
                    return StringDB.LOC[1187];
                }
                else if (Ability == CapabilityType.Warlike)
                {
                    return StringDB.LOC[1188];
                }
                else if (Ability == CapabilityType.NoBureaucracy)
                {
                    return StringDB.LOC[1189];
                }
                else if (Ability == CapabilityType.InitialPopulation)
                {
                    return StringDB.LOC[1190] + Level;
                }
                else if (Array.IndexOf(ResearchArea.ReseachBonuses, Ability) != -1)
                {
                    // Research bonuses are matched by membership in a table of ability types, not
                    // by one comparison each; entry 8 of that table has its own text and every
                    // other entry shares a common one.
                    float intensity = Rules.ResearchBonusModifier(Level);
                    intensity = (intensity - 1) * 100;
                    if (Ability == ResearchArea.ReseachBonuses[8])
                    {
                        return string.Format(StringDB.LOC[1191], (int)intensity);
                    }
                    return string.Format(StringDB.LOC[1192], (int)intensity);
                }
                else if (Array.IndexOf(ResearchArea.ReseachPenalties, Ability) != -1)
                {
                    // Follows the same pattern as the bonus table, but shows the percentage
                    // removed; again only entry 8 gets its own text.
                    float intensity = Rules.ResearchPenaltyModifier(Level);
                    intensity = (1 - intensity) * 100;
                    if (Ability == ResearchArea.ReseachPenalties[8])
                    {
                        return string.Format(StringDB.LOC[1193], (int)intensity);
                    }
                    return string.Format(StringDB.LOC[1194], (int)intensity);
                }
                else if (Ability == CapabilityType.FoundColony)
                {
                    return StringDB.LOC[1195];
                }
                else if (Ability == CapabilityType.LandingPod)
                {
                    return StringDB.LOC[1196];
                }
                else if (Ability == CapabilityType.Fighter)
                {
                    return StringDB.LOC[1197];
                }
                else if (Ability == CapabilityType.ContaminationAttack)
                {
                    return StringDB.LOC[1198];
                }
                else if (Ability == CapabilityType.SporeAttack)
                {
                    return StringDB.LOC[1199];
                }
                else if (Ability == CapabilityType.BaseShip)
                {
                    return StringDB.LOC[1200];
                }
                else if (Ability == CapabilityType.FighterCarrier)
                {
                    // The level is shown plus one, so level 0 reads as 1 and level 2 reads as 3.
                    return string.Format(StringDB.LOC[1201], Level + 1);
                }
                else if ( Ability == CapabilityType.FighterRegeneration )
                {
                    return string.Format(StringDB.LOC[1202], Level + 1);
                }
                else if (Ability == CapabilityType.RoidRoller)
                {
                    return StringDB.LOC[1203];
                }
                else if (Ability == CapabilityType.Asteroid)
                {
                    return StringDB.LOC[1204];
                }
                else if (Ability == CapabilityType.PsiBoost)
                {
                    return StringDB.LOC[1205];
                }
                else if (Ability == CapabilityType.AssaultShip)
                {
                    return StringDB.LOC[1206];
                }
                else if (Ability == CapabilityType.Militia)
                {
                    return StringDB.LOC[1207];
                }
                else if (Ability == CapabilityType.AreaShield)
                {
                    return StringDB.LOC[1208];
                }
                else if ( Ability == CapabilityType.Scan )
                {
                    return string.Format(StringDB.LOC[1211], Rules.ShipScanDistance(Level));
                }
                else if (Ability == CapabilityType.CoversionVirus)
                {
                    return StringDB.LOC[1731];
                }
                else if (Ability == CapabilityType.Assimilation)
                {
                    return StringDB.LOC[1735];
                }
                else if (Ability == CapabilityType.SeedVirus)
                {
                    return StringDB.LOC[2033];
                }
                else if (Ability == CapabilityType.Survey)
                {
                    return StringDB.LOC[2036];
                }
                else if (Ability == CapabilityType.DefenseAttackBonus)
                {
                    // Rounded before the cast, not truncated, so a modifier of 1.1 shows 10 even
                    // if floating-point error makes the product 9.9999.
                    int percentageBonus = (int)System.Math.Round((Rules.DefenseAttackModifier(Level) - 1) * 100);
                    return string.Format(StringDB.LOC[2037], percentageBonus);
                }
                else if (Ability == CapabilityType.Jamming)
                {
                    return string.Format(StringDB.LOC[2038], Rules.GetJammingRange(Level)); 
                }
                else if (Ability == CapabilityType.CovertOps)
                {
                    return StringDB.LOC[2039];
                }
                else if (Ability == CapabilityType.CovertLanding)
                {
                    return StringDB.LOC[2040];
                }
                else if (Ability == CapabilityType.Stealth)
                {
                    return StringDB.LOC[2041];
                }
                else if (Ability == CapabilityType.SabotageAttack)
                {
                    return StringDB.LOC[2042];
                }
                else if (Ability == CapabilityType.TradeShip)
                {
                    return StringDB.LOC[2043];
                }
                else if (Ability == CapabilityType.Charm)
                {
                    return StringDB.LOC[2069];
                }
				else if (Ability == CapabilityType.NonExportableCulture)
				{
					return StringDB.LOC[2071];
				}
				else if (Ability == CapabilityType.PollutionImmune)
				{
					return StringDB.LOC[2070];
				}
				else if (Ability == CapabilityType.Selfish)
				{
					// Like TradeAcumen, the remaining modifier branches format raw fractions: a
					// tax modifier of 0.9 is passed as 0.1, and a spying bonus of 1.25 is passed
					// as 0.25.
					float selfishness = Rules.SelfishTaxModifier(Level);
					selfishness = 1.0f - selfishness;
					return string.Format(StringDB.LOC[2072], selfishness);
				}
				else if (Ability == CapabilityType.NaturalSpies)
				{
					float spies = Rules.GetSpyingBonusModifier(Level);
					spies -= 1.0f;
					return string.Format(StringDB.LOC[2073], spies);
				}
				else if (Ability == CapabilityType.PoorSpies)
				{
					float markup = Rules.GetSpyingPenaltyModifier(Level);
					markup = 1.0f - markup;
					return string.Format(StringDB.LOC[2074], markup);
				}
				else if (Ability == CapabilityType.XenoControl)
				{
					// Level 0 and every other level get separate texts.
					if(Level == 0)
					{
						return StringDB.LOC[2075];
					}
					else
					{
						return StringDB.LOC[2076];
					}
				}
				else if (Ability == CapabilityType.MineralLover)
				{
					float modifier = Rules.GetMineralGrowthModifier(Level);
					modifier -= 1.0f; 
					return string.Format(StringDB.LOC[2077], modifier);
				}
				else if (Ability == CapabilityType.Robust)
				{
					float modifier = Rules.GetRobustnessModifier(Level);
					modifier = 1.0f - modifier; 
					return string.Format(StringDB.LOC[2078], modifier);
				}

				// Fallback for any ability not matched above; this text is built from Ability.Name
				// and does not come from StringDB.
				return "#### Need Capability Description for " + Ability.Name + " ###";
            }
        }

        public override string ToString()
        {
            // Produces the ability name, a localized separator, then the numeric level; for
            // example, a Scan entry at level 2 ends in 2.
            return Ability.Name + StringDB.LOC[1212] + Level;
        }

    }
}

/*
 * Collects the game's balance formulas as stateless static functions that turn races, colonies,
 * stars and capability levels into multipliers, ranges and incomes. Growth runs from
 * BaseGrowthRate through the population-pressure, tax and pollution factors in CalcGrowthRate, and
 * CalcGrowthOverTime repeats that turn by turn. TaxIncome and GetTotalMineIncome chain their own
 * quality, order and capability multipliers in the same way. Many capability functions treat a
 * level of -1 as the capability being absent, usually returning a neutral 1.0. Beyond their
 * arguments they read game state such as Game.sMap, Game.Prefs and Race.Races.
 */
using System;
using Armada2526.CoreTypes;
using Armada2526.Campaign;

namespace Armada2526.CoreGame
{
    internal static class Rules
    {
        public const int MaxFacilitiesPerColony = 16;
        public const int MaxProductionFacilitiesPerColony = 8;
        public const int MaxDefences = 300;
        public const int MaxGroundUnits = 150;
        public const int MinHypersensePopulation = 3;
        /// <summary>
        /// Besides scaling income under unrest, this 0.75 is reused as the Poor-system tax factor,
        /// the Rich-system production cost factor and the XenoControl level-0 tax factor, so
        /// changing it moves all four.
        /// </summary>
        public const float ColonyUnrestIncomeModifier = 0.75f;
        public const float BaseTaxPerPopulation = 10.0f;
        /// <summary>
        /// This 0.9 is also the starting point of the LowGrowthRate, LowIncome, Selfish,
        /// ResearchPenalty, Robustness and SpyingPenalty formulas and the level-1 production cost
        /// factor, so a change here shifts each of them.
        /// </summary>
        public const float SupremeFleetHQCostModifier = 0.9f;
        public const int DefaultMaxTradeRouteLength = 6;
        public const float TradeQuantityModifier = 4.0f;
        public const float CustomDuesProportion = 0.33f;
        public const int SpyCost = 400;
        public const int SpyUpkeep = 50;
        public const float LongRangeWeaponRange = 25000.0f;
        public const float GroundAttackKillRate = 0.067f;
        public const float CombatIntensityModifier = 0.55f;
        public const float StasisShieldTime = 10.0f;

        /// <summary>
        /// One shared, mutable list, checked in order by Requirements.Evaluate, which stops at the
        /// first failure; RequireColony(false) fails when a colony already occupies the square.
        /// Adding to this list changes the founding rule for every caller.
        /// </summary>
        static public Requirements FoundColonyRequirements = new Requirements()
        {
            new RequireStar(true),
            new RequireColony(false),
            new RequireColonyShip(),
            new RequireNoInterferingPlayer()
        };

        #region Colony Functionality
        /// <summary>
        /// A summary function for growth rate of a race with a certain level of overpopulation
        /// at the medium tax rate
        /// </summary>
        /// <param name="r">Race</param>
        /// <param name="tp">Total Population</param>
        /// <param name="hab">Habitability</param>
        /// <param name="max">Maximum Population</param>
        /// <param name="pollution">Level of Pollution</param>
        /// <returns>Growth Rate</returns>
        static public float CalcGrowthRate(Race r, int tp, uint hab, int max, int pollution)
        {
            // Medium tax gives a TaxGrowthModifier of 1, so this overload yields the untaxed
            // growth shape; CalcGrowthOverTime relies on it.
            return CalcGrowthRate(r, tp, hab, max, Colony.TaxRates.Medium, pollution);
        }

        /// <summary>
        /// A summary function for growth rate of a race with a given tax rate
        /// </summary>
        /// <param name="r">Race</param>
        /// <param name="tp">Total Population</param>
        /// <param name="hab">Habitability</param>
        /// <param name="max">Maximum Population</param>
        /// <param name="taxRate">Tax Rate</param>
        /// <param name="pollution">Level of Pollution</param>
        /// <returns>Growth Rate</returns>
        static public float CalcGrowthRate(Race r, int tp, uint hab, int max, Colony.TaxRates taxRate, int pollution)
        {
            // The rate is a product of independent factors: base (habitability and growth traits),
            // population pressure, tax and pollution, so any zero factor, such as a full colony,
            // stops growth. Example: hab 80, no traits, tp 50 of max 100, Low tax, pollution 5
            // gives 0.8 * 0.25 * 1.25 * 0.7 = 0.175.
            float grate = BaseGrowthRate(r, hab);

            //Calculate the population growth rate using the Overpopulation Formula
            float rret = (grate * PopulationPreasureGrowthModifier(tp, max));

            //Calculate the fraction of that growth due to the tax rate
            rret *= TaxGrowthModifier(taxRate);

            //A race might have pollution immunity
            if (!r.Capabilities.HasCapability(CapabilityType.PollutionImmune))
            {
                // Skipped entirely for PollutionImmune races, whatever the pollution level.
                rret *= PollutionGrowthrowthModifier(pollution);
            }

            return rret;
        }

        /// <summary>
        /// Base Growth rate given habitability
        /// </summary>
        /// <param name="r">Race</param>
        /// <param name="hab">Habitability</param>
        /// <returns></returns>
        static public float BaseGrowthRate(Race r, uint hab)
        {
            // habitability percentage is the multiplier
            float grate = hab / 100.0f;
            // Both growth traits can apply together and multiply. Example: hab 50 with
            // LowGrowthRate level 1 gives 0.5 * 0.8 = 0.4.
            if (r.Capabilities.HasCapability(CapabilityType.LowGrowthRate))
            {
                grate *= LowGrowthRateModifier(
                    r.Capabilities.CapabilityLevel(CapabilityType.LowGrowthRate));
            }

            if (r.Capabilities.HasCapability(CapabilityType.HighGrowthRate))
            {
                grate *= HighGrowthRateModifier(
                    r.Capabilities.CapabilityLevel(CapabilityType.HighGrowthRate));
            }

            return grate;
        }

        static public float PopulationPreasureGrowthModifier(int tp, int max)
        {
            // Fraction of headroom left below the cap, squared, so growth slows sharply near the
            // cap. Example: tp 50 of max 100 gives 0.5 squared, 0.25. At or over max the result is
            // zero, so growth stops. A max of zero
            // gives a float infinity or NaN rather than an exception.
            float popFactorSup = (float)(max - tp) / (float)max;
            // Clamping keeps overpopulated colonies at zero growth instead of letting the negative
            // value square back into positive growth.
            if (popFactorSup < 0)
            {
                popFactorSup = 0;
            }
            float pfsSqd = popFactorSup * popFactorSup;
            return pfsSqd;
        }

        /// <summary>
        /// Growth multiplier that runs inverse to tax: lower tax grows faster. Unknown rates fall
        /// back to the Medium factor of 1.
        /// </summary>
        static public float TaxGrowthModifier(Colony.TaxRates rate)
        {
            switch (rate)
            {
                case Colony.TaxRates.Medium:
                    return 1f;
                case Colony.TaxRates.High:
                    return 0.50f;
                case Colony.TaxRates.Low:
                    return 1.25f;
                default:
                    return 1;
            }
        }

        /// <summary>
        /// Pollution up to 2 has no effect; each point above costs 10% of growth, and the cap at 12
        /// floors the factor at 0. Example: 5 gives 1 - 3 * 0.1 = 0.7; 20 is treated as 12 and
        /// gives 0.
        /// </summary>
        static public float PollutionGrowthrowthModifier(int amount)
        {
            if (amount <= 2)
                return 1;
            if (amount > 12)
                amount = 12;
            amount = amount - 2;
            return 1.0f - (amount * 0.10f);
        }
        #endregion
        #region Colony Planning
        /// <summary>
        /// Mostly this function is meant to aid in colony planning, about what a
        /// colony will look like in the future.
        /// </summary>
        static public int CalcGrowthOverTime(int turns, Race r, int tp, 
            uint hab, int max, int pollution, float modifier)
        {
            // Population and cap are scaled by 100 so per-turn growth smaller than one whole unit
            // still accumulates in the integer. Example: tp 10, max 20, hab 100, no traits or
            // pollution, modifier 1, one turn: 1000 * 0.25 = 250 is added, giving 1250, so 12 - 10
            // = 2 is returned.
            int currPop = tp * 100;
            int currMax = max * 100;
            for (int i = 0; i < turns; i++)
            {
                // The scaled values are passed as tp and max; only their ratio matters to the
                // pressure factor, so scaling leaves the rate unchanged.
                float rate = currPop * CalcGrowthRate(r, currPop, hab, currMax, pollution);
                // The fractional part of each turn's growth is dropped by the int cast.
                currPop += (int)(rate * modifier);
            }
            // Returns only the gain over the starting population, in whole units, not the final
            // population.
            return currPop / 100 - tp;
        }

        /// <summary>
        /// The founding level defaults to 3. It comes from the planet type for the player's race
        /// habitat when the star has a valid planet type, and it is 5 where no star exists at the
        /// position; a star with an invalid planet type keeps 3.
        /// </summary>
        static public int FoundingLevelRequired(SPos s, Player p)
        {
            int reqlevel = 3;
            Star sys = Game.sMap.GetStarAt(s);
            if (sys != null && sys.planetType.isValid)
            {
                reqlevel = sys.planetType.GetFoundingLevel(p.Race.Habitat);
            }
            if (sys == null)
            {
                reqlevel = 5;
            }
            return reqlevel;
        }
        /// <summary>
        /// Two slots are free, and each 7 population adds one. Example: pop 20 gives 2 + 2 = 4. The
        /// MaxFacilitiesPerColony cap is not applied here.
        /// </summary>
        static public int FacilitySlotsForPopulation(int pop)
        {
            return 2 + pop / 7;
        }
        /// <summary>
        /// Inverse of FacilitySlotsForPopulation: 4 facilities need (4 - 2) * 7 = 14 population,
        /// the least pop that gives 4 slots.
        /// </summary>
        static public int PopNeededForFacilities(int numFacs)
        {
            if (numFacs <= 2)
            {
                return 0;
            }
            // numFacs >= 3, pop needed is positive.
            return (numFacs - 2) * 7;
        }
        // How much population is needed to get another facility
        // slot? This is 7 - (tp % 7) unless maxed out, then it's -1.
        internal static int GetPopNeededForNextFreeSlot(int p)
        {
            // At 98 population the slots reach 16, the cap, and no further slot can be gained.
            if(FacilitySlotsForPopulation(p) >= MaxFacilitiesPerColony)
            {
                return -1;
            }
            // Distance to the next multiple of 7. Example: p 20 gives 1; p 21, already on a
            // boundary, gives a full 7 because the next slot comes at 28.
            int pneeded = 7 - (p % 7);
            return pneeded;
        }

        #endregion
        #region Capabilities
        /// <summary>
        /// Level 0 gives 0.9, and each further level removes 0.1, so level 2 gives 0.7.
        /// </summary>
        static public float LowGrowthRateModifier(int level)
        {
            return SupremeFleetHQCostModifier - (0.1f * level);
        }
        /// <summary>
        /// Level 0 gives 1.1 and level 2 gives 1.3.
        /// </summary>
        static public float HighGrowthRateModifier(int level)
        {
            return 1.1f + (0.1f * level);
        }
        /// <summary>
        /// -1 means the trait is absent; level 0 gives 1.1.
        /// </summary>
        static public float GetMineralGrowthModifier(int level)
        {
            if (level == -1)
            {
                return 1.0f;
            }
            return 1.1f + (level * 0.1f);
        }
        #endregion
        #region Habitability
        /// <summary>
        /// Measures the change in base growth rate for the colony's largest race. Amount below zero
        /// subtracts the new rate from the current one, otherwise the current from the new, so a
        /// loss and a gain of the same size give the same sign. Example: hab 60, amount -10, no
        /// traits: 0.6 - 0.5 = 0.1.
        /// </summary>
        public static float GetBaseRateChangeForHabitabilityChange(int amount,
            Colony c)
        {
            Race race = c.LargestRace;

            float currBaseRate = BaseGrowthRate(race, c.GetHabitability(race));
            float newBaseRate;
            if (amount < 0)
            {
                // Widening to long lets a negative amount be added before converting back to uint.
                newBaseRate = BaseGrowthRate(race, (uint)((long)c.GetHabitability(race) + (amount)));
                return currBaseRate - newBaseRate;
            }
            else
            {
                newBaseRate = BaseGrowthRate(race, (uint)((long)c.GetHabitability(race) + (amount)));
                return newBaseRate - currBaseRate;
            }
        }
        #endregion
        #region Economic Functions
        /// <summary>
        /// Colonies beyond ten add a growing overhead fraction, and the star-count term is at least
        /// 20. Example: 30 colonies, 100 stars: f = max(12, 20) = 20, n = 20 / 50 = 0.4, times the
        /// Bureaucracy preference, then capped at 0.35.
        /// </summary>
        internal static float CalcBureaucracy(int numColonies, int numStars)
        {
            if (numColonies <= 10)
            {
                return 0;
            }
            int f = numStars / 8;
            if (f < 20)
            {
                f = 20;
            }
            float x = numColonies + f;
            float n = (numColonies - 10f) / x;
            n *= Game.Prefs.Bureaucracy;
            if (n > 0.35f)
            {
                n = 0.35f;
            }
            return n;
        }
        /// <summary>
        /// Levels 0, 1 and 2 give 100, 200 and 400; any other level gives 0, which no multiplier
        /// can raise. A null player skips the NaturalMiner check, but s is dereferenced. Example:
        /// level 1, Rich, NaturalMiner level 0: 200 * 1.2 * 1.3 = 312.
        /// </summary>
        public static float GetMineIncome(int level, Star s, Player p)
        {
            float inc = 0;

            if (level == 0)
            {
                inc = 100;
            }
            else if (level == 1)
            {
                inc = 200;
            }
            else if (level == 2)
            {
                inc = 400;
            }
            if (p != null && p.Capabilities.HasCapability(CapabilityType.NaturalMiner))
            {
                inc *= NaturalMineModifier(
                    p.Capabilities.CapabilityLevel(CapabilityType.NaturalMiner));
            }

            inc *= SystemQualityMineModifier(s.Quality);

            return inc;
        }
        /// <summary>
        /// Only level 0 has a base value, 200; other levels give 0. The multipliers match
        /// GetMineIncome.
        /// </summary>
        public static float GetAsteroidMineIncome(int level, Star s, Player p)
        {
            float ainc = 0;

            if (level == 0)
            {
                ainc = 200;
            }

            if (p != null && p.Capabilities.HasCapability(CapabilityType.NaturalMiner))
            {
                ainc *= NaturalMineModifier(p.Capabilities.CapabilityLevel(CapabilityType.NaturalMiner));
            }

            ainc *= SystemQualityMineModifier(s.Quality);

            return ainc;
        }
        /// <summary>
        /// Same as the asteroid case, with a level-0 base of 400.
        /// </summary>
        public static float GetCometMineIncome(int level, Star s, Player p)
        {
            float cinc = 0;

            if (level == 0)
            {
                cinc = 400;
            }

            if (p != null && p.Capabilities.HasCapability(CapabilityType.NaturalMiner))
            {
                cinc *= NaturalMineModifier(p.Capabilities.CapabilityLevel(CapabilityType.NaturalMiner));
            }

            cinc *= SystemQualityMineModifier(s.Quality);

            return cinc;
        }
        /// <summary>
        /// Only level 0 raises mining, to 1.2; negative levels and levels above 0 give 1.0.
        /// </summary>
        public static float NaturalMineModifier(int level)
        {
            if (level < 0)
            {
                return 1.0f;
            }
            if (level == 0)
            {
                return 1.2f;
            }
            return 1.0f;
        }
        /// <summary>
        /// Sums mining income across working facilities; each capability of a facility type counts
        /// on its own, so one facility can feed several types. perType, when given, needs at least
        /// three entries (0 planet mines, 1 asteroid, 2 comet) and is added to, not reset, so the
        /// caller must zero it first.
        /// </summary>
        public static float GetTotalMineIncome(Colony c, Player p, float[] perType,
            Colony.PopulationStatus order)
        {
            // Relies on the PopulationStatus order: Riot and anything declared after it yield no
            // income.
            if (order >= Colony.PopulationStatus.Riot)
            {
                return 0;
            }

            float orderFactor = 1;

            if (order == Colony.PopulationStatus.Unrest)
            {
                orderFactor = ColonyUnrestIncomeModifier;
            }

            float rvalue = 0;

            Star sys = c.Star;

            foreach (Facility f in c.Facilities)
            {
                // Facilities that are not functioning earn nothing.
                if (!f.Functioning)
                {
                    continue;
                }

                foreach (Capability cap in f.FacilityType.Capabilities)
                {
                    if (cap.Ability == CapabilityType.MineIncome)
                    {
                        int level = cap.Level;
                        float income = GetMineIncome(level, sys, p);

                        income *= orderFactor;

                        if (perType != null)
                        {
                            perType[0] += income;
                        }
                        rvalue += income;
                    }
                    else if (cap.Ability == CapabilityType.AsteroidMineIncome)
                    {
                        int level = cap.Level;
                        float income = GetAsteroidMineIncome(level, sys, p);

                        income *= orderFactor;

                        if (perType != null)
                        {
                            perType[1] += income;
                        }
                        rvalue += income;
                    }
                    else if(cap.Ability == CapabilityType.CometMineIncome)
                    {
                        int level = cap.Level;
                        float income = GetCometMineIncome(level, sys, p);

                        income *= orderFactor;

                        if (perType != null)
                        {
                            perType[2] += income;
                        }
                        rvalue += income;
                    }
                }
            }
            return rvalue;
        }
        /// <summary>
        /// Tax is 10 per unit of population for each race, scaled by one combined multiplier,
        /// rmult, built from tax rate, system quality, LowIncome, unrest and AI difficulty. p must
        /// not be null here. perRace, when given, must hold Race.Races.Count entries and is
        /// overwritten per index, with 0 for races without population. Example: 5 pop of the
        /// player's race, High tax, Rich system, human, no traits: 50 * 1.5 * 1.2 = 90.
        /// </summary>
        public static float TaxIncome(Colony c, Player p, Game.Difficulty dif,
            float[] perRace, Colony.TaxRates taxRate,
            Star.QualityType q, Colony.PopulationStatus order)
        {

            // As with mining, Riot or worse yields nothing.
            if (order >= Colony.PopulationStatus.Riot)
            {
                return 0;
            }

            // Start with the rate modifier.
            float rmult = GetTaxRateModifier(taxRate);

            // Modify with the system quality.
            rmult *= SystemQualityTaxModifier(q);

            // Global effect of low income technology.
            if (p.Capabilities.HasCapability(CapabilityType.LowIncome))
            {
                rmult *= LowIncomeModifier(
                    p.Capabilities.CapabilityLevel(CapabilityType.LowIncome));
            }

            if (order == Colony.PopulationStatus.Unrest)
            {
                rmult *= ColonyUnrestIncomeModifier;
            }

            rmult *= DifficultyTaxIncomeModifier(dif, p.Human);

            // exfinc applies to foreign races according to the player's XenoControl level. mtnMod
            // is the fixed level -1 factor of 0.5, used for PsychicImmunity races whatever the
            // player's level.
            float exfinc = XenoControlTaxModifier(p.Capabilities.CapabilityLevel(
                CapabilityType.XenoControl));
            float mtnMod = XenoControlTaxModifier(-1);
            float rvalue = 0;

            for (int i = 0; i < Race.Races.Count; i++)
            {
                int pop = c.GetPopulation(i);
                
                float tax = 0;
                if (pop > 0)
                {
                    // The player's own race pays full tax, reduced only by Selfish.
                    if (i == p.Race.Index)
                    {
                        tax = pop * 10;
                        if (p.Capabilities.HasCapability(CapabilityType.Selfish))
                        {
                            tax *= SelfishTaxModifier(p.Capabilities.CapabilityLevel(CapabilityType.Selfish));
                        }
                    }
                    else if (Race.Races[i].Capabilities.HasCapability(
                       CapabilityType.PsychicImmunity))
                    {
                        tax = pop * 10 * mtnMod;
                    }
                    else
                    {
                        tax = pop * 10 * exfinc;
                    }
                }
                // Modify by the rate for the player.
                tax *= rmult;
                if (perRace != null)
                {
                    perRace[i] = tax;
                }
                rvalue += tax;
            }

            return rvalue;
        }
        /// <summary>
        /// Level 0 gives 0.9 and level 1 gives 0.8.
        /// </summary>
        static public float LowIncomeModifier(int level)
        {
            return SupremeFleetHQCostModifier - (0.1f * level);
        }
        static public float SelfishTaxModifier(int level)
        {
            return SupremeFleetHQCostModifier - (0.1f * level);
        }
        /// <summary>
        /// Level 0 gives 1.15 and level 1 gives 1.3; level -1 gives the neutral 1.0.
        /// </summary>
        static public float TradeAcumenModifier(int level)
        {
            return 1.0f + (0.15f * (level + 1));
        }
        /// <summary>
        /// Income multiplier whose direction is opposite to TaxGrowthModifier: High tax earns 1.5
        /// but halves growth.
        /// </summary>
        public static float GetTaxRateModifier(Colony.TaxRates rate)
        {
            switch (rate)
            {
                case Colony.TaxRates.High:
                    return 1.5f;
                case Colony.TaxRates.Medium:
                    return 1;
                case Colony.TaxRates.Low:
                    return 0.3f;
                default:
                    break;
            }
            return 1;
        }
        /// <summary>
        /// Poor systems earn 0.75 through the shared unrest constant; unlisted qualities earn 1.
        /// </summary>
        public static float SystemQualityTaxModifier(Star.QualityType q)
        {
            switch (q)
            {
                case Star.QualityType.VeryRich:
                    return 1.3f;
                case Star.QualityType.Rich:
                    return 1.2f;
                case Star.QualityType.Normal:
                    return 1.0f;
                case Star.QualityType.Poor:
                    return ColonyUnrestIncomeModifier;
                default:
                    break;
            }
            return 1;
        }
        /// <summary>
        /// Mining reacts more strongly to quality than tax does: 1.5 down to 0.5, against 1.3 down
        /// to 0.75.
        /// </summary>
        static public float SystemQualityMineModifier(Star.QualityType q)
        {
            switch (q)
            {
                case Star.QualityType.VeryRich:
                    return 1.5f;
                case Star.QualityType.Rich:
                    return 1.3f;
                case Star.QualityType.Normal:
                    return 1.0f;
                case Star.QualityType.Poor:
                    return 0.5f;
                default:
                    break;
            }
            return 1;
        }
        /// <summary>
        /// Level -1 gives 0.5, level 0 gives 0.75, and any higher level gives 1.0.
        /// </summary>
        public static float XenoControlTaxModifier(int l)
        {
            if (l < 0)
            {
                return 0.5f;
            }
            if (l == 0)
            {
                return ColonyUnrestIncomeModifier;
            }
            return 1f;
        }
        #endregion
        #region Production Functions
        /// <summary>
        /// A cost multiplier, so lower is cheaper: levels 0, 1 and 2 give 0.95, 0.9 and 0.8, and
        /// other levels leave the cost unchanged.
        /// </summary>
        static public float ProductionCostModifier(int level)
        {
            float m = 1.0f;

            if (level == 0)
            {
                m = 0.95f;
            }
            else if (level == 1)
            {
                m = SupremeFleetHQCostModifier;
            }
            else if (level == 2)
            {
                m = 0.80f;
            }
            return m;
        }
        /// <summary>
        /// Only level 0 discounts, to 0.8.
        /// </summary>
        static public float ShipCostModifier(int level)
        {
            float m = 1;
            if (level == 0)
            {
                m = 0.8f;
            }
            return m;
        }
        /// <summary>
        /// A cost factor, so it runs opposite to the income tables: VeryRich halves the cost, and
        /// Poor raises it to 1.8.
        /// </summary>
        static public float SystemQualityProductionCostModifier(Star.QualityType q)
        {
            switch (q)
            {
                case Star.QualityType.VeryRich:
                    return 0.50f;
                case Star.QualityType.Rich:
                    return ColonyUnrestIncomeModifier;
                case Star.QualityType.Normal:
                    return 1.0f;
                case Star.QualityType.Poor:
                    return 1.8f;
                default:
                    break;
            }
            return 1.0f;
        }
        #endregion
        #region Research Functions
        /// <summary>
        /// Negative levels mean no bonus; level 0 gives 1.1 and level 2 gives 1.3.
        /// </summary>
        static internal float ResearchBonusModifier(int bonusLevel)
        {
            if (bonusLevel < 0)
            {
                return 1.0f;
            }
            return 1.10f + (0.1f * bonusLevel);
        }
        /// <summary>
        /// Level 0 gives 0.9. From about level 9 the value reaches 0 and is clamped there, so the
        /// factor is never negative.
        /// </summary>
        static internal float ResearchPenaltyModifier(int penaltyLevel)
        {
            if (penaltyLevel < 0)
            {
                return 1.0f;
            }

            float base_rtn = SupremeFleetHQCostModifier - (0.1f * penaltyLevel);

            if (base_rtn < 0.0f)
            {
                base_rtn = 0.0f;
            }
            return base_rtn;
        }

        #endregion
        #region System Feature Functions
        /// <summary>
        /// Table for levels -1 to 4; anything outside it, including higher levels, gives 0.
        /// </summary>
        static public int ScanDistance(int level)
        {
            switch (level)
            {
                case -1:
                    return 0;
                case 0:
                    return 4;
                case 1:
                    return 7;
                case 2:
                    return 11;
                case 3:
                    return 16;
                case 4:
                    return 22;
            }
            return 0;
        }
        /// <summary>
        /// Same shape as ScanDistance but shorter at each level; for example, level 2 gives 7
        /// against 11.
        /// </summary>
        static public int ShipScanDistance(int level)
        {
            switch (level)
            {
                case -1:
                    return 0;
                case 0:
                    return 2;
                case 1:
                    return 4;
                case 2:
                    return 7;
                case 3:
                    return 11;
                case 4:
                    return 16;
            }
            return 0;
        }
        /// <summary>
        /// Levels above 0 return int.MaxValue, so any range comparison passes.
        /// </summary>
        static public int MoveRangeForLevel(int level)
        {
            if (level == -1)
            {
                return 15;
            }
            if (level == 0)
            {
                return 22;
            }
            return int.MaxValue;
        }
        /// <summary>
        /// The checks run from veto to allowances. The movement mask can reject any square, and
        /// MoveToDeepSpace then allows every square the mask allows. Otherwise only stars, wormhole
        /// mouths the player knows and colonies the player believes it owns qualify.
        /// </summary>
        static public bool IsValidMoveTarget(Player p, SPos s)
        {
            if (!p._movementMask.Allowed(s))
            {
                return false;
            }
            if (p.Capabilities.HasCapability(CapabilityType.MoveToDeepSpace))
            {
                return true;
            }

            // Special case for systems
            if (Game.sMap.GetStarAt(s) != null)
            {
                return true;
            }
            Wormhole wh = Game.sMap.GetWormholeAt(s.X, s.Y);
            if (wh != null)
            {
                // Each mouth is accepted only if the player knows that particular end, index 0 or
                // 1.
                if (s == wh.Mouth1 && p.WormholeMouthKnown(wh, 0))
                {
                    return true;
                }
                if (s == wh.Mouth2 && p.WormholeMouthKnown(wh, 1))
                {
                    return true;
                }
            }

            Colony c = Colony.GetColonyAt(s);
            if (c != null)
            {
                // Goes by PlayerBelievedToOwnStar, not by ControllingPlayer.
                if (p.PlayerBelievedToOwnStar(c) != null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Level 0 gives 1.4 and level 1 gives 1.8; all other levels give 1.0.
        /// </summary>
        static public float GetPsiBoostModifier(int level)
        {
            switch (level)
            {
                case 0:
                    return 1.40f;
                case 1:
                    return 1.80f;
                default:
                    return 1.0f;
            }
        }
        // This one has two levels.
        static public float AreaShieldRadius(int level)
        {
            if (level == 0)
            {
                return 1500.0f;
            }
            if (level == 1)
            {
                return 2500.0f;
            }
            return 0.0f;
        }
        /// <summary>
        /// Any level other than -1 gives the same 0.8 discount.
        /// </summary>
        static public float FleetHQCostModifier(int level)
        {
            if (level == -1)
            {
                return 1.0f;
            }
            return 0.8f;
        }
        #endregion
        #region Combat Structure Functionality
        /// <summary>
        /// An attacker advantage adds 20% per level of difference, and a defender advantage removes
        /// 15% per level. Example: 3 vs 1 gives 1.4; 1 vs 3 gives 0.7.
        /// </summary>
        static public float GetPsiPowerAdjustment(int attLev, int defLev)
        {
            if (attLev == defLev)
            {
                return 1.0f;
            }
            if (attLev > defLev)
            {
                return 1.0f + (attLev - defLev) * 0.20f;
            }
            return 1.0f - (defLev - attLev) * 0.15f;
        }

        /// <summary>
        /// Same shape as the psi adjustment with 25% and 20% steps: 3 vs 1 gives 1.5, and 1 vs 3
        /// gives 0.6.
        /// </summary>
        static public float GetNanoIntelligenceAdjustment(int attLev, int defLev)
        {
            if (attLev == defLev)
            {
                return 1.0f;
            }
            if (attLev > defLev)
            {
                return 1.0f + (attLev - defLev) * 0.25f;
            }
            return 1.0f - ((defLev - attLev) * 0.20f);
        }
        #endregion
        #region Difficulty Functions
        /// <summary>
        /// Only human players pay more for technology: 1.2 on Hard and 1.4 on VeryHard.
        /// </summary>
        public static float DifficultyTechCostModifier(Game.Difficulty d, bool forHuman)
        {
            if (!forHuman)
            {
                return 1.0f;
            }
            switch (d)
            {
                case Game.Difficulty.Easy:
                case Game.Difficulty.Normal:
                    return 1.0f;
                case Game.Difficulty.Hard:
                    return 1.2f;
                case Game.Difficulty.VeryHard:
                    return 1.4f;
            }
            return 1.0f;
        }
        /// <summary>
        /// Humans gain 2 on Easy and lose 1 on Hard and VeryHard; AI players gain 2 only on
        /// VeryHard.
        /// </summary>
        public static int DifficultySecurityBonus(Game.Difficulty d, bool forHuman)
        {
            if (forHuman)
            {
                switch (d)
                {
                    case Game.Difficulty.Easy:
                        return 2;
                    case Game.Difficulty.Normal:
                        return 0;
                    case Game.Difficulty.Hard:
                    case Game.Difficulty.VeryHard:
                        return -1;
                }
            }
            else
            {
                switch (d)
                {
                    case Game.Difficulty.Easy:
                    case Game.Difficulty.Normal:
                    case Game.Difficulty.Hard:
                        return 0;
                    case Game.Difficulty.VeryHard:
                        return 2;
                }
            }
            return 0;
        }
        /// <summary>
        /// Harder difficulty raises AI tax income, to 1.3 on Hard and 1.6 on VeryHard; humans
        /// always get 1.0.
        /// </summary>
        public static float DifficultyTaxIncomeModifier(Game.Difficulty d, bool forHuman)
        {
            if (forHuman)
            {
                return 1.0f;
            }

            switch (d)
            {
                case Game.Difficulty.Easy:
                case Game.Difficulty.Normal:
                    return 1.0f;
                case Game.Difficulty.Hard:
                    return 1.3f;
                case Game.Difficulty.VeryHard:
                    return 1.6f;
            }
            return 1.0f;
        }
        /// <summary>
        /// The two sides mirror each other: humans lose strength as difficulty rises while AI
        /// players gain it. For example, Hard gives humans 0.85 and AI 1.15.
        /// </summary>
        public static float DifficultyCombatModifier(Game.Difficulty d, bool forHuman)
        {
            if (forHuman)
            {
                switch (d)
                {
                    case Game.Difficulty.Easy:
                        return 1.15f;
                    case Game.Difficulty.Normal:
                        return 1.0f;
                    case Game.Difficulty.Hard:
                        return 0.85f;
                    case Game.Difficulty.VeryHard:
                        return 0.8f;
                }
            }
            else
            {
                switch (d)
                {
                    case Game.Difficulty.Easy:
                        return 0.85f;
                    case Game.Difficulty.Normal:
                        return 1.0f;
                    case Game.Difficulty.Hard:
                        return 1.15f;
                    case Game.Difficulty.VeryHard:
                        return 1.2f;
                }
            }
            return 1.0f;
        }
        #endregion
        #region Weapon Capabilities
        /// <summary>
        /// -1 gives the base 0.04, and each level adds 0.01, so level 0 gives 0.05.
        /// </summary>
        static public float ShieldUpdateRate(int level)
        {
            if (level == -1)
                return 0.04f;
            return 0.04f + (level + 1) * .01f;
        }
        /// <summary>
        /// Level 0 gives 1.2 and level 2 gives 1.6.
        /// </summary>
        static public float GetShieldModifier(int level)
        {
            if (level == -1)
                return 1;
            return 1.0f + (.2f * (level + 1));
        }
        /// <summary>
        /// The level-0 branch and the general formula agree at 1.3; level 1 gives 1.5.
        /// </summary>
        static public float BeamUpgradeModifier(int level)
        {
            if (level == -1)
                return 1;
            if (level == 0)
                return 1.3f;
            return 1.3f + (level * .2f);
        }
        static public float WarheadUpgradeModifier(int level)
        {
            if (level == -1)
                return 1;
            if (level == 0)
                return 1.3f;
            return 1.3f + (level * .2f);
        }
        /// <summary>
        /// There is no -1 case: level 0 gives 10000, and each level adds 10000.
        /// </summary>
        static public int GetJammingRange(int level)
        {
            return 10000 + level * 10000;
        }
        /// <summary>
        /// Level 0 gives 0.2, and each level adds 0.05.
        /// </summary>
        static public double GetJammingChance(int level)
        {
            return .20 + (level * .05);
        }
        /// <summary>
        /// Shares its formula with BeamRangeModidier: level 0 gives 1.3 and level 1 gives 1.45.
        /// </summary>
        static public float DefenseAttackModifier(int level)
        {
            if (level == -1)
                return 1;
            return 1.3f + level * .15f;
        }
        static public float BeamRangeModidier(int level)
        {
            if (level == -1)
                return 1;
            return 1.3f + level * .15f;
        }
        static public float GetRobustnessModifier(int level)
        {
            if (level == -1)
                return 1;
            return SupremeFleetHQCostModifier - level * .1f;
        }
        #endregion
        #region Spying
        /// <summary>
        /// Level 0 doubles, and each further level adds one more multiple.
        /// </summary>
        static public float SpyDetectionModifier(int level)
        {
            if (level == -1)
                return 1;
            return 2 + level;
        }
        static public float SecretSensingModifier(int level)
        {
            if (level == -1)
                return 1;
            return 2 + level;
        }
        static public double SecretSensingChance(int level)
        {
            // A probability: 0 without the capability, 0.1 at level 0 and 0.16 at level 2.
            if (level == -1)
                return 0;
            return .1 + level * .03;
        }
        static public float GetSpyingBonusModifier(int level)
        {
            if (level == -1)
                return 1;
            return 1.1f + level * .1f;
        }
        static public float GetSpyingPenaltyModifier(int level)
        {
            if (level == -1)
                return 1;
            return SupremeFleetHQCostModifier - level * .1f;
        }
        #endregion
    }
}

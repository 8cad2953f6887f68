/*
 * Scores how content a colony's population is. ColonyPopularityFactors is a one-shot snapshot: its
 * constructor runs the colony, player and evolving calculations in that order, then sums every
 * factor property into Total, and nothing changes afterwards. ColonyPoliticalFactors holds
 * counters that stay with the colony (space fever, tax resentment, recent transfer and conquest).
 * Each Update call decays or grows them, and CalcEvolvingFactors reads two of them to turn them
 * into popularity points.
 */
using System;
using System.Linq;
using Armada2526.CoreTypes;
using Cydato;

namespace Armada2526.CoreGame
{
    [Serializable]
    class ColonyPopularityFactors
    {
        public ColonyPopularityFactors(Colony c)
        {
            CalcColonyFactors(c);
            CalcPlayerFactors(c);
            CalcEvolvingFactors(c);

            // Total adds every factor property; a factor that none of the three calculations set
            // contributes 0.
            Total = WellBeing + SparsePopulation + Endorsements;
            Total += ReligiousConflict + MixedRaces + AlienController;
            Total += Bureaucracy + Xemophobia + EnemyAgitation;
            Total += FactionRelations + LackOfPayment + Tech;
            Total += FactionCharacteristics + CurrentTaxes;
            Total += SpaceFever + HelpWithWarEffort + WarWeariness;
            Total += Jealousy + Piracy + AttackedPopInConquest;
            Total += LackOfProfits + LackOfSecurity + Taxes;
        }

        void CalcEvolvingFactors(Colony c)
        {
            // Space fever counts only when the colony's largest race is the controller's own race;
            // the stored value is divided by 10 through DivideRoundingUp.
            if (c.PoliticalFactors.SpaceFever > 0 && c.LargestRace == c.ControllingPlayer.Race)
            {
                SpaceFever = c.PoliticalFactors.SpaceFever.DivideRoundingUp(10);
            }

            if (c.PoliticalFactors.TaxResentment > 0)
            {
                // Integer division truncates, so resentment under 20 costs nothing and, for
                // example, 52 gives -2.
                Taxes = -c.PoliticalFactors.TaxResentment / 20;
            }
        }


        /// <summary>
        /// Orderly and Disorderly apply only when the colony's largest race is the controller's own
        /// race; otherwise caps stays null and FactionCharacteristics stays 0.
        /// </summary>
        void CalcPlayerFactors(Colony c)
        {
            Race race = c.LargestRace;

            CapabilityList caps = null;
            if (race == c.ControllingPlayer.Race)
                caps = c.ControllingPlayer.Capabilities;

            if (caps != null)
            {
                int level = caps.CapabilityLevel(CapabilityType.Orderly);
                // A negative level skips the adjustment; otherwise Orderly adds level + 1 (level 0
                // adds 1) and Disorderly subtracts level + 1 the same way.
                if (level >= 0)
                    FactionCharacteristics += level + 1;
                level = caps.CapabilityLevel(CapabilityType.Disorderly);
                if (level >= 0)
                    FactionCharacteristics -= level + 1;
            }
        }

        void CalcColonyFactors(Colony c)
        {
            WellBeing = new Colony.ColonyWellBeing(c).Total;
            if (WellBeing > 3)
                WellBeing = 3; //can't have more than 3 pop points due to well being

            // Fraction of capacity in use; below 0.3 the shortfall is scaled by 20 and truncated,
            // so 10% full gives (0.3 - 0.1) * 20 = 4 and an empty colony gives 6.
            float fracFull = c.TotalPopulation / (float)c.MaximumPopulation;
            if (fracFull < 0.3f)
            {
                SparsePopulation = (int)((0.3f - fracFull) * 20);
            }
            if (c.TotalPopulation > 0)
            {

                // The XenoControl level picks the weights in the loop below: negative, 0 and 1
                // each have their own, and 2 or more adds nothing except for races with
                // PsychicImmunity.
                int xenoControl = c.ControllingPlayer.Capabilities.CapabilityLevel(CapabilityType.XenoControl);
                
                //mixed races
                float fracMajor = c.GetPopulation(c.LargestRace.Index) / (float)c.TotalPopulation;
                float fracMinor = 1 - fracMajor;
                // Share of non-majority population times 8, truncated: a 75% majority leaves 0.25
                // * 8 = 2, so -2 before the XenoControl adjustment further down.
                MixedRaces = -(int)(fracMinor * 8);

                //Xeno/alien, summed over all pops
                float xemophobia = 0;
                float alienController = 0;
                int playerXeno = c.ControllingPlayer.Capabilities.CapabilityLevel(CapabilityType.Xenophobic);

                // Every race other than the controller's own that has population here is weighed;
                // the Xenophobic level used is the higher of that race's and the controlling
                // player's.
                for (int i = 0; i < Race.Races.Count; ++i)
                {
                    if (i != c.ControllingPlayer.Race.Index)
                    {
                        int pop = c.GetPopulation(i);
                        if(pop > 0)
                        {
                            int thisXeno = Race.Races[i].Capabilities.CapabilityLevel(CapabilityType.Xenophobic);
                            int level = Math.Max(thisXeno, playerXeno);
                            // Races with PsychicImmunity, or any race when the player has no
                            // XenoControl, take the heaviest weights: (level + 1) * 2 xenophobia
                            // and 5 alien-controller points per population unit.
                            if (Race.Races[i].Capabilities.HasCapability(CapabilityType.PsychicImmunity) || xenoControl < 0)
                            {
                                if (level >= 0) xemophobia += ((level + 1) * 2) * pop;
                                alienController += 5 * pop;
                            }
                            else if (xenoControl == 0)
                            {
                                // With XenoControl level 0 the weights drop to (level + 1) * 1.5
                                // and 3; at level 1 only the xenophobia term remains.
                                if (level >= 0) xemophobia += ((level + 1) * 1.5f) * pop;
                                alienController += 3 * pop;
                            }
                            else if (xenoControl == 1)
                            {
                                if (level >= 0) xemophobia += (level + 1) * pop;
                            }
                        }
                    }
                }
                // Both sums are averaged over the whole population and negated. Example: 10
                // population, 2 of them another race, no XenoControl, highest Xenophobic level 0
                // gives xemophobia 4 and alienController 10, so Xemophobia = -(4 / 10) = 0 and
                // AlienController = -1.
                Xemophobia = -(((int)xemophobia) / c.TotalPopulation);
                AlienController = -(int)(alienController / c.TotalPopulation);

                // XenoControl level 0 halves the mixed-race penalty, with integer division so -3
                // becomes -1; level 1 removes it.
                if (xenoControl == 0)
                {
                    MixedRaces /= 2;
                }
                else if (xenoControl == 1)
                {
                    MixedRaces = 0;
                }
            }

            //taxes - current not expected
            if (c.TaxRate == Colony.TaxRates.None)
            {
                // No tax gives +3, High gives -2, and any other rate leaves CurrentTaxes at 0.
                CurrentTaxes = 3;
            }
            else if (c.TaxRate == Colony.TaxRates.High)
            {
                CurrentTaxes = -2;
            }

            // The value is negated and scaled by 10, and the cast truncates toward zero, so a
            // bureaucracy of 0.25 gives -2.
            Bureaucracy = (int)(-c.ControllingPlayer.Bureaucracy * 10);
        }



        /// <summary>
        /// All factors are set only inside the constructor's calculations; the private setters keep
        /// them read-only to callers.
        /// </summary>
        public int Total { get; private set; }
        public int WellBeing { get; private set; }
        public int SparsePopulation { get; private set; }
        public int Endorsements { get; private set; }
        public int ReligiousConflict { get; private set; }
        public int MixedRaces { get; private set; }
        public int AlienController { get; private set; }
        public int Xemophobia { get; private set; }
        public int Bureaucracy { get; private set; }
        public int EnemyAgitation { get; private set; }
        public int FactionRelations { get; private set; }
        public int LackOfPayment { get; private set; }
        public int Tech { get; private set; }
        public int FactionCharacteristics { get; private set; }
        public int CurrentTaxes { get; private set; }
        public int SpaceFever { get; private set; }
        public int HelpWithWarEffort { get; private set; }
        public int WarWeariness { get; private set; }
        public int Jealousy { get; private set; }
        public int Piracy { get; private set; }
        public int AttackedPopInConquest { get; private set; }
        public int LackOfProfits { get; private set; }
        public int LackOfSecurity { get; private set; }
        public int Taxes { get; private set; }
    }

    /// <summary>
    /// Counters kept per colony; the constructor only records the owning colony, and every counter
    /// starts at 0.
    /// </summary>
    [Serializable]
    class ColonyPoliticalFactors
    {
        public ColonyPoliticalFactors(Colony c)
        {
            Colony = c;
        }

        /// <summary>
        /// Each call lowers SpaceFever and RecentTransfer by 5 and RecentConquest by 10, never
        /// below 0, then moves TaxResentment according to the colony's current tax rate.
        /// </summary>
        public void Update()
        {
            if (SpaceFever > 0)
            {
                SpaceFever -= 5;
                if (SpaceFever < 0)
                    SpaceFever = 0;
            }

            if (RecentTransfer > 0)
            {
                RecentTransfer -= 5;
                if (RecentTransfer < 0)
                    RecentTransfer = 0;
            }

            if (RecentConquest > 0)
            {
                RecentConquest -= 10;
                if (RecentConquest < 0)
                    RecentConquest = 0;
            }

            switch (Colony.TaxRate)
            {
                case Colony.TaxRates.Low:
                    // Low taxes ease resentment by 2 per call, floored at 0.
                    if (TaxResentment > 0)
                    {
                        TaxResentment -= 2;
                        if (TaxResentment < 0)
                            TaxResentment = 0;
                    }
                    break;
                case Colony.TaxRates.Medium:
                    // Medium eases it by 1 and runs only while it is above 0, so it stops at
                    // exactly 0.
                    if (TaxResentment > 0)
                    {
                        TaxResentment -= 1;
                    }
                    break;
                case Colony.TaxRates.High:
                    // High taxes add 4 per call only while resentment is under 50, so from 0 it
                    // climbs 4, 8, and so on up to 48, then 52, and holds there; rates without a
                    // case leave it unchanged.
                    if (TaxResentment < 50)
                    {
                        TaxResentment += 4;
                        if (TaxResentment > 100)
                            TaxResentment = 100;
                    }
                    break;
            }
        }


        public Colony Colony { get; private set; }
        public int SpaceFever { get; set; }
        public int TaxResentment { get; set; }
        public int RecentTransfer { get; set; }
        public int RecentConquest { get; set; }
    }
}

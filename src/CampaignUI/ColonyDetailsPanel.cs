/*
 * Builds and fills a scrollable breakdown of one colony's finances, well-being, popularity,
 * security, growth and infections. The constructor creates the scroll panel and every heading
 * once. `OpenForColony` binds the colony and fills the view, and each later selection of the tab
 * rebuilds the figures. Each `Create*Details` method clears its heading, recomputes its numbers
 * from game rules and colony state, and adds a line item per contributing factor. Minor headings
 * (tax, mining, imports, exports, pollution, growth factors) are nested inside the major headings.
 * `FillDetails` then hands the seven major headings to the scroll panel in a fixed order.
 */
using System;
using System.Collections.Generic;
using Armada2526.CoreTypes;
using Armada2526.CoreGame;
using Armada2526.Campaign;
using Cydato;
using Cydato.Forms;
using Armada2526.SharedUI;

namespace Armada2526.CampaignUI
{
    /// <summary>
    /// A campaign tab that shows the detail breakdown for whichever colony was last passed to
    /// `OpenForColony`.
    /// </summary>
    class ColonyDetailsPanel : CampaignTabBase
    {
        /// <summary>
        /// The colony being shown. It stays null until `OpenForColony` runs, and `PanelTitle` and
        /// every fill method dereference it.
        /// </summary>
        Colony colony;
        /// <summary>
        /// Holds the list of major headings. It must exist before any heading is built, because
        /// each `DetailsHeading` is given it.
        /// </summary>
        DescriptorScrollPanel scrollPanel;
        /// <summary>
        /// Major headings, each one placed at the top level of the scroll panel's item list by
        /// `FillDetails`.
        /// </summary>
        DetailsHeading incomeHeading;
        DetailsHeading expensesHeading,
            wellBeingHeading,
            politicsHeading,
            securityHeading,
            growthHeading,
            infectionHeading;

        /// <summary>
        /// Minor headings that are only ever nested inside a major heading, never placed in the
        /// top-level list.
        /// </summary>
        DetailsHeading
            taxHeading,
            mineHeading,
            growthFactorsHeading;

        DetailsHeading
            pollutionHeading,
            importsHeading,
            exportsHeading;


        /// <summary>
        /// Layout descriptor shared by every `DetailLineItem` created in this panel.
        /// </summary>
        PanelDescriptor itemPD;

        /// <summary>
        /// `CreateControls` must run before `CreateMajorAndMinorHeaders`, since the headings take
        /// `scrollPanel` and would otherwise receive null.
        /// </summary>
        public ColonyDetailsPanel()
            : base("DetailsTab")
        {
            CreateControls();
            CreateMajorAndMinorHeaders();
        }


        /// <summary>
        /// The colony is stored before anything else so that the title and the fill methods can
        /// read it.
        /// </summary>
        public void OpenForColony(Colony c)
        {
            colony = c;
            
            // `AddStandardControls` is called before `AddControls`, so the scroll panel is added
            // to `Controls` after whatever the standard call adds.
            AddStandardControls(true);

            // `FillDetails` runs here as well as on selection, so the panel has content as soon as
            // it opens.
            AddControls();
            FillDetails();
        }

       

        /// <summary>
        /// Reads `colony.Name` directly, so it must not be queried before `OpenForColony` has set a
        /// colony.
        /// </summary>
        protected override string PanelTitle
        {
            get { return colony.Name; }
        }


        /// <summary>
        /// Recomputes every figure each time the tab becomes selected, so the view tracks game
        /// state that changed while another tab was showing. Deselection does no work.
        /// </summary>
        protected override void OnSelectedChanged()
        {
            base.OnSelectedChanged();

            if (Selected)
                FillDetails();
        }



        void AddControls()
        {
            // Layout is suspended around the add so the control is laid out once at
            // `ResumeLayout`.
            SuspendLayout();
            Controls.Add(scrollPanel);
            ResumeLayout();
        }
        void CreateControls()
        {
            scrollPanel = new DescriptorScrollPanel("DetailsTab\\ScrollPanel");
            // The position comes from the panel's descriptor rather than being computed in code.
            scrollPanel.Location = Descriptor.GetPoint("ScrollPanelPos");
        }
        void CreateMajorAndMinorHeaders()
        {
            // All minor headings share this one descriptor, while each major heading has its own
            // named sub-panel.
            PanelDescriptor minorD = Descriptor.GetSubPanel("Minor Heading");

            itemPD = Descriptor.GetSubPanel("Line Item");

            incomeHeading = new DetailsHeading(scrollPanel, Descriptor.GetSubPanel("IncomeHeading"), StringDB.LOC[288]);
            expensesHeading = new DetailsHeading(scrollPanel, Descriptor.GetSubPanel("ExpensesHeading"), StringDB.LOC[289]);
            wellBeingHeading = new DetailsHeading(scrollPanel, Descriptor.GetSubPanel("WellBeingHeading"), StringDB.LOC[290], true);
            politicsHeading = new DetailsHeading(scrollPanel, Descriptor.GetSubPanel("PopularityHeading"), StringDB.LOC[291], true);
            securityHeading = new DetailsHeading(scrollPanel, Descriptor.GetSubPanel("SecurityHeading"), StringDB.LOC[292]);
            growthHeading = new DetailsHeading(scrollPanel, Descriptor.GetSubPanel("GrowthHeading"), StringDB.LOC[293], true);
            infectionHeading = new DetailsHeading(scrollPanel, Descriptor.GetSubPanel("InfectionHeading"), StringDB.LOC[278]);
            // Minor headings are created here with the same `scrollPanel` owner but are only ever
            // attached through a major heading's `Add`.
            taxHeading = new DetailsHeading(scrollPanel, minorD, StringDB.LOC[294]);
            mineHeading = new DetailsHeading(scrollPanel, minorD, StringDB.LOC[295]);
            importsHeading = new DetailsHeading(scrollPanel, minorD, StringDB.LOC[1785]);
            exportsHeading = new DetailsHeading(scrollPanel, minorD, StringDB.LOC[1786]);
            growthFactorsHeading = new DetailsHeading(scrollPanel, minorD, StringDB.LOC[297]);
            pollutionHeading = new DetailsHeading(scrollPanel, minorD, StringDB.LOC[314], true);
        }

        /// <summary>
        /// Each `Create*` call clears and refills its heading before that heading is appended. A
        /// new list is built on every call and assigned whole, so the scroll panel never keeps
        /// headings from an earlier fill.
        /// </summary>
        void FillDetails()
        {
            List<IViewableListItem> lines = new List<IViewableListItem>();
            CreateIncomeDetails();
            lines.Add(incomeHeading);
            CreateExpenseDetails();
            lines.Add(expensesHeading);
            CreateWellBeingDetails();
            lines.Add(wellBeingHeading);
            CreatePopularityDetails();
            lines.Add(politicsHeading);
            CreateSecurityDetails();
            lines.Add(securityHeading);
            CreateGrowthDetails();
            lines.Add(growthHeading);
            CreateInfectionDetails();
            lines.Add(infectionHeading);

            // Replacing `ItemList` is what makes the scroll panel show the rebuilt headings.
            scrollPanel.ItemList = lines;
        }
        /// <summary>
        /// The tax and mining sub-headings are cleared here, because they are re-added to
        /// `incomeHeading` further down on every fill.
        /// </summary>
        void CreateIncomeDetails()
        {
            incomeHeading.Clear();
            taxHeading.Clear();
            mineHeading.Clear();

            //Tax Income.
            float[] raceback = new float[Race.Races.Count];

            // `raceback` has one slot per entry in `Race.Races` and is read back below as per-race
            // tax. Index i pairs with `Race.Races[i]`. The total is cast to int, truncating any
            // fraction.
            int colTax = (int)Rules.TaxIncome(
                colony,
                colony.ControllingPlayer,
                Game.DifficultyLevel,
                raceback,
                colony.TaxRate,
                colony.SystemQuality,
                colony.PopulationState);

            // Three slots that are read back below as mining amounts. Index 0 and index 1 each get
            // their own label, and any higher index shares a third label.
            float[] miningBack = new float[3];
            int colMine = (int)Rules.GetTotalMineIncome(colony, colony.ControllingPlayer, miningBack,
                colony.PopulationState);

            // Trade Income.
            int colTrade = Trade.TotalCustomsForColony(colony);
            // Trade income is customs plus exports. `CreateTradeDetails` calls the same two
            // functions to build the matching import and export sub-headings.
            colTrade += Trade.TotalExportsForColony(colony);

            // The heading total is the sum of the three truncated ints. Because each race line is
            // truncated separately, the visible tax lines may not add up exactly to `colTax`.
            int incomeTotal = colTax + colMine + colTrade;
            incomeHeading.Amount = incomeTotal;

            taxHeading.Amount = colTax;
            for (int i = 0; i < raceback.Length; i++)
            {
                // Truncation decides visibility. With `raceback` = {12.7, 0.4}, one line showing
                // 12 is added, and the 0.4 race becomes 0 and is skipped.
                if ((int)raceback[i] > 0)
                {
                    DetailLineItem line = new DetailLineItem(itemPD, Race.Races[i].Name, (int)raceback[i]);
                    taxHeading.Add(line);
                }
            }

            // The tax sub-heading is always added, even when it has no lines. The mining
            // sub-heading below is added only when mining income is positive.
            incomeHeading.Add(taxHeading);

            if (colMine > 0)
            {
                mineHeading.Amount = colMine;
                for (int i = 0; i < miningBack.Length; i++)
                    if ((int)miningBack[i] > 0)
                    {
                        string type;
                        // Maps the mining slot index to its label. Every index of 2 or more falls
                        // to the default label.
                        switch (i)
                        {
                            case 0: type = StringDB.LOC[298];
                                break;
                            case 1: type = StringDB.LOC[299];
                                break;
                            default: type = StringDB.LOC[300];
                                break;
                        }
                        DetailLineItem line = new DetailLineItem(itemPD, type, (int)miningBack[i]);
                        mineHeading.Add(line);
                    }
                incomeHeading.Add(mineHeading);
            } //end mining.

            // Called last so the import and export sub-headings appear after tax and mining inside
            // the income heading.
            CreateTradeDetails();

        }
        /// <summary>
        /// Only positive expense components get a line, while the heading amount always carries the
        /// full total.
        /// </summary>
        void CreateExpenseDetails()
        {
            expensesHeading.Clear();
            int total = 0;

            // The facility, defence, ground-unit and bureaucracy figures all come from one
            // `ColonyExpenses` snapshot taken at this moment.
            Colony.ColonyExpenses ce = new Colony.ColonyExpenses(colony);

            if (ce.FacilityUpkeep > 0)
            {
                DetailLineItem line = new DetailLineItem(itemPD, StringDB.LOC[302], ce.FacilityUpkeep);
                expensesHeading.Add(line);
            }
            if (ce.DefenceUpkeep > 0)
            {
                DetailLineItem line = new DetailLineItem(itemPD, StringDB.LOC[303], ce.DefenceUpkeep);
                expensesHeading.Add(line);
            }
            if (ce.GroundUnitUpkeep > 0)
            {
                DetailLineItem line = new DetailLineItem(itemPD, StringDB.LOC[304], ce.GroundUnitUpkeep);
                expensesHeading.Add(line);
            }
            if (ce.Bureaucracy > 0)
            {
                DetailLineItem line = new DetailLineItem(itemPD, StringDB.LOC[305], ce.Bureaucracy);
                expensesHeading.Add(line);
            }
            int fleetUpkeep = 0;
            // Looked up once, outside the loops, because it is the same for every ship being
            // costed.
            bool supremeHQExists = colony
                .ControllingPlayer.HasSupremeFleetHQ();

            // Fleet upkeep is charged for every ship in the controlling player's fleets located on
            // the colony's own square.
            foreach (Fleet f in Fleet.InSquare(colony.ControllingPlayer, colony.Pos))
            {
                foreach (Ship s in f)
                {
                    fleetUpkeep += colony.Upkeep(s.Type, supremeHQExists);
                }
            }

            if (fleetUpkeep > 0)
            {
                DetailLineItem line = new DetailLineItem(itemPD, StringDB.LOC[306], fleetUpkeep);
                expensesHeading.Add(line);
            }
            // Fleet upkeep is added to `ce.Total` here rather than taken from `ColonyExpenses`, so
            // the heading includes it.
            total = ce.Total;
            total += fleetUpkeep;
            expensesHeading.Amount = total;
        }
        void CreateWellBeingDetails()
        {
            Colony.ColonyWellBeing cwb = new Colony.ColonyWellBeing(colony);

            wellBeingHeading.Clear();
            wellBeingHeading.Amount = cwb.Total;

            // The environment line is always added, even when zero. Every other well-being factor
            // appears only when non-zero.
            DetailLineItem line = new DetailLineItem(itemPD, StringDB.LOC[307], cwb.Environment, true);
            wellBeingHeading.Add(line);

            if (cwb.WeatherControl != 0)
            {
                line = new DetailLineItem(itemPD, StringDB.LOC[308], cwb.WeatherControl, true);
                wellBeingHeading.Add(line);
            }
            if (cwb.Terraforming != 0)
            {
                line = new DetailLineItem(itemPD, StringDB.LOC[309], cwb.Terraforming, true);
                wellBeingHeading.Add(line);
            }
            if (cwb.Religion != 0)
            {
                line = new DetailLineItem(itemPD, StringDB.LOC[310], cwb.Religion, true);
                wellBeingHeading.Add(line);
            }
            if (cwb.TradeBonus != 0)
            {
                line = new DetailLineItem(itemPD, StringDB.LOC[311], cwb.TradeBonus, true);
                wellBeingHeading.Add(line);
            }
            if (cwb.Entertainment != 0)
            {
                line = new DetailLineItem(itemPD, StringDB.LOC[312], cwb.Entertainment, true);
                wellBeingHeading.Add(line);
            }
            if (cwb.Overpopulation != 0)
            {
                line = new DetailLineItem(itemPD, StringDB.LOC[313], cwb.Overpopulation, true);
                wellBeingHeading.Add(line);
            }
            if (cwb.Gaia != 0)
            {
                line = new DetailLineItem(itemPD, StringDB.LOC[1968], cwb.Gaia, true);
                wellBeingHeading.Add(line);
            }
            if (cwb.Infection != 0)
            {
                line = new DetailLineItem(itemPD, StringDB.LOC[278], cwb.Infection, true);
                wellBeingHeading.Add(line);
            }
            if (cwb.Security != 0)
            {
                line = new DetailLineItem(itemPD, StringDB.LOC[315], cwb.Security, true);
                wellBeingHeading.Add(line);
            }
            if (cwb.NaturalFeatures != 0)
            {
                line = new DetailLineItem(itemPD, StringDB.LOC[1769], cwb.NaturalFeatures, true);
                wellBeingHeading.Add(line);
            }
            // Pollution becomes its own sub-heading under well-being, and that sub-heading is
            // cleared and added only when `cwb.Pollution` is non-zero.
            if (cwb.Pollution != 0)
            {
                pollutionHeading.Clear();
                pollutionHeading.Amount = cwb.Pollution;

                int buildPoll = 0;
                foreach (Facility f in colony.Facilities)
                {
                    if (f.Functioning &&
                        f.HasCapability(CapabilityType.Pollution))
                    {
                        // A functioning facility contributes its pollution capability level plus
                        // one. A level-0 facility counts as 1 and a level-2 facility as 3.
                        int buildingValue = f.CapabilityLevel(CapabilityType.Pollution) + 1;
                        buildPoll += buildingValue;

                        // The facility's line shows its contribution negated, so that the lines
                        // are signed like the heading amount.
                        pollutionHeading.Add(new DetailLineItem(itemPD, f.FacilityType.Name, -buildingValue, true));
                    }
                }
                // The remainder line makes the lines sum to the heading. With facility values 1
                // and 3 (`buildPoll` 4) and `cwb.Pollution` of -6, `polTotal` is -2, and -1, -3
                // and -2 add up to -6. When the remainder is zero, no line is added.
                int polTotal = buildPoll + cwb.Pollution;
                if (polTotal != 0)
                {
                    line = new DetailLineItem(itemPD, StringDB.LOC[1767], polTotal, true);
                    pollutionHeading.Add(line);
                }

                // Attached after its lines are built, as the last entry under well-being.
                wellBeingHeading.Add(pollutionHeading);
            }
        }

        /// <summary>
        /// For `WellBeing`, `FactionCharacteristics` and `CurrentTaxes`, the sign picks between two
        /// different labels. Every other factor has one label and appears only when non-zero.
        /// </summary>
        void CreatePopularityDetails()
        {
            ColonyPopularityFactors cpf = new ColonyPopularityFactors(colony);

            politicsHeading.Clear();

            // The heading shows `cpf.Total` as given and does not re-sum the lines.
            politicsHeading.Amount = cpf.Total;

            if (cpf.WellBeing > 0)
            {
                DetailLineItem line = new DetailLineItem(itemPD, StringDB.LOC[290], cpf.WellBeing, true);
                politicsHeading.Add(line);
            }
            else if (cpf.WellBeing < 0)
            {
                DetailLineItem line = new DetailLineItem(itemPD, StringDB.LOC[316], cpf.WellBeing, true);
                politicsHeading.Add(line);
            }
            if (cpf.FactionCharacteristics > 0)
            {
                DetailLineItem line = new DetailLineItem(itemPD, StringDB.LOC[317], cpf.FactionCharacteristics, true);
                politicsHeading.Add(line);
            }
            else if (cpf.FactionCharacteristics < 0)
            {
                DetailLineItem line = new DetailLineItem(itemPD, StringDB.LOC[318], cpf.FactionCharacteristics, true);
                politicsHeading.Add(line);
            }
            if (cpf.SpaceFever != 0)
            {
                DetailLineItem line = new DetailLineItem(itemPD, StringDB.LOC[319], cpf.SpaceFever, true);
                politicsHeading.Add(line);
            }
            if (cpf.SparsePopulation != 0)
            {
                DetailLineItem line = new DetailLineItem(itemPD, StringDB.LOC[320], cpf.SparsePopulation, true);
                politicsHeading.Add(line);
            }
            if (cpf.Tech != 0)
            {
                DetailLineItem line = new DetailLineItem(itemPD, StringDB.LOC[321], cpf.Tech, true);
                politicsHeading.Add(line);
            }
            if (cpf.CurrentTaxes > 0)
            {
                DetailLineItem line = new DetailLineItem(itemPD, StringDB.LOC[322], cpf.CurrentTaxes, true);
                politicsHeading.Add(line);
            }
            else if (cpf.CurrentTaxes < 0)
            {
                DetailLineItem line = new DetailLineItem(itemPD, StringDB.LOC[323], cpf.CurrentTaxes, true);
                politicsHeading.Add(line);
            }
            if (cpf.Taxes != 0)
            {
                DetailLineItem line = new DetailLineItem(itemPD, StringDB.LOC[324], cpf.Taxes, true);
                politicsHeading.Add(line);
            }
            if (cpf.Bureaucracy != 0)
            {
                DetailLineItem line = new DetailLineItem(itemPD, StringDB.LOC[305], cpf.Bureaucracy, true);
                politicsHeading.Add(line);
            }
            if (cpf.AlienController != 0)
            {
                DetailLineItem line = new DetailLineItem(itemPD, StringDB.LOC[325], cpf.AlienController, true);
                politicsHeading.Add(line);
            }
            if (cpf.MixedRaces != 0)
            {
                DetailLineItem line = new DetailLineItem(itemPD, StringDB.LOC[326], cpf.MixedRaces, true);
                politicsHeading.Add(line);
            }
            if (cpf.Xemophobia != 0)
            {
                DetailLineItem line = new DetailLineItem(itemPD, StringDB.LOC[327], cpf.Xemophobia, true);
                politicsHeading.Add(line);
            }
            if (cpf.AttackedPopInConquest != 0)
            {
                DetailLineItem line = new DetailLineItem(itemPD, StringDB.LOC[328], cpf.AttackedPopInConquest, true);
                politicsHeading.Add(line);
            }
            if (cpf.FactionRelations != 0)
            {
                DetailLineItem line = new DetailLineItem(itemPD, StringDB.LOC[329], cpf.FactionRelations, true);
                politicsHeading.Add(line);
            }
            if (cpf.Endorsements != 0)
            {
                DetailLineItem line = new DetailLineItem(itemPD, StringDB.LOC[330], cpf.Endorsements, true);
                politicsHeading.Add(line);
            }
            if (cpf.HelpWithWarEffort != 0)
            {
                DetailLineItem line = new DetailLineItem(itemPD, StringDB.LOC[331], cpf.HelpWithWarEffort, true);
                politicsHeading.Add(line);
            }
            if (cpf.WarWeariness != 0)
            {
                DetailLineItem line = new DetailLineItem(itemPD, StringDB.LOC[332], cpf.WarWeariness, true);
                politicsHeading.Add(line);
            }
            if (cpf.EnemyAgitation != 0)
            {
                DetailLineItem line = new DetailLineItem(itemPD, StringDB.LOC[333], cpf.EnemyAgitation, true);
                politicsHeading.Add(line);
            }
            if (cpf.Jealousy != 0)
            {
                DetailLineItem line = new DetailLineItem(itemPD, StringDB.LOC[334], cpf.Jealousy, true);
                politicsHeading.Add(line);
            }
            if (cpf.ReligiousConflict != 0)
            {
                DetailLineItem line = new DetailLineItem(itemPD, StringDB.LOC[335], cpf.ReligiousConflict, true);
                politicsHeading.Add(line);
            }
            if (cpf.LackOfPayment != 0)
            {
                DetailLineItem line = new DetailLineItem(itemPD, StringDB.LOC[336], cpf.LackOfPayment, true);
                politicsHeading.Add(line);
            }
            if (cpf.LackOfProfits != 0)
            {
                DetailLineItem line = new DetailLineItem(itemPD, StringDB.LOC[337], cpf.LackOfProfits, true);
                politicsHeading.Add(line);
            }
            if (cpf.LackOfSecurity != 0)
            {
                DetailLineItem line = new DetailLineItem(itemPD, StringDB.LOC[336], cpf.LackOfSecurity, true);
                politicsHeading.Add(line);
            }
            if (cpf.Piracy != 0)
            {
                DetailLineItem line = new DetailLineItem(itemPD, StringDB.LOC[338], cpf.Piracy, true);
                politicsHeading.Add(line);
            }

        }
        /// <summary>
        /// Security lines pass false as the last `DetailLineItem` argument, where the well-being
        /// and popularity lines pass true.
        /// </summary>
        void CreateSecurityDetails()
        {
            Colony.SecurityState ss = new Colony.SecurityState(colony);

            securityHeading.Clear();

            securityHeading.Amount = ss.Total;

            // Each security component appears only when non-zero, while `ss.Total` is always shown
            // on the heading.
            if (ss.GroundUnits != 0)
            {
                DetailLineItem line = new DetailLineItem(itemPD, StringDB.LOC[339], ss.GroundUnits, false);
                securityHeading.Add(line);
            }
            if (ss.SecurityBuildings != 0)
            {
                DetailLineItem line = new DetailLineItem(itemPD, StringDB.LOC[340], ss.SecurityBuildings, false);
                securityHeading.Add(line);
            }
            if (ss.FleetsNearby != 0)
            {
                DetailLineItem line = new DetailLineItem(itemPD, StringDB.LOC[341], ss.FleetsNearby, false);
                securityHeading.Add(line);
            }
            if (ss.RecentConquest != 0)
            {
                DetailLineItem line = new DetailLineItem(itemPD, StringDB.LOC[342], ss.RecentConquest, false);
                securityHeading.Add(line);
            }
            if (ss.RecentTransfer != 0)
            {
                DetailLineItem line = new DetailLineItem(itemPD, StringDB.LOC[343], ss.RecentTransfer, false);
                securityHeading.Add(line);
            }
        }

        void CreateGrowthDetails()
        {
            growthHeading.Clear();

            // Returning early leaves the heading with no lines and avoids dividing by
            // `TotalPopulation` below when it is zero.
            if (colony.TotalPopulation == 0)
                return;

            float popGrowthRateAvg = 0;
            int count = 0;

            // One line per race with population in the colony. Each race's rate is multiplied by
            // 100 for display with two decimals and a percent sign.
            for (int i = 0; i < Race.Races.Count; i++)
            {
                Race r = Race.Races[i];
                if (colony.GetPopulation(i) > 0)
                {
                    float growthRate = colony.GrowthRate(r);
                    // Accumulates a population-weighted sum, so larger races dominate the average.
                    popGrowthRateAvg += growthRate * colony.GetPopulation(i);
                    count++;
                    string formatString = r.Name;
                    DetailLineItem line = new DetailLineItem(itemPD, formatString, growthRate * 100, false);
                    line.FormatString = "{0:F2}%";
                    growthHeading.Add(line);
                }
            }
            // Example: 1000 at 0.02 plus 3000 at 0.04 gives 20 + 120 = 140, and 140 / 4000 is
            // 0.035, shown as "3.50%".
            growthHeading.Amount = 100 * popGrowthRateAvg / colony.TotalPopulation; //Average  over all races.
            growthHeading.FormatString = "{0:F2}%";

            // The growth-factors sub-heading is cleared and re-added to `growthHeading` on each
            // fill. Its own format is set to empty, while each of its lines sets its own format.
            growthFactorsHeading.Clear();
            growthHeading.Add(growthFactorsHeading);
            growthFactorsHeading.FormatString = "";

            // Lists the base growth rate for each populated race, computed from that race's base
            // habitability.
            for (int i = 0; i < Race.Races.Count; i++)
            {
                Race r = Race.Races[i];
                if (colony.GetPopulation(i) > 0)
                {
                    float baseGrowthRate = Rules.BaseGrowthRate(r, colony.GetBaseHabitability(r));
                    DetailLineItem line = new DetailLineItem(itemPD, StringDB.LOC[344] + r.Name, baseGrowthRate * 100);
                    line.FormatString = "{0:F2}%";
                    growthFactorsHeading.Add(line);
                }
            }

            // The habitability-based factors below are computed only for the largest race and are
            // not repeated per race.
            Race largestRace = colony.LargestRace;
            uint worldHab = (uint)colony.GetHabitability(largestRace);
            // `worldHabamt` is the habitability added on top of base, and `dGrowth` is the growth
            // rate gained from that added habitability.
            uint worldHabamt = worldHab - colony.GetBaseHabitability(largestRace);
            float dGrowth = Rules.BaseGrowthRate(largestRace, colony.GetHabitability(largestRace)) - Rules.BaseGrowthRate(largestRace, colony.GetBaseHabitability(largestRace));

            foreach (Facility f in colony.Facilities)
            {
                if (f.Functioning)
                {
                    int level = -1;
                    string tag = null;
                    if (f.FacilityType.Has(CapabilityType.WeatherControl))
                    {
                        level = f.FacilityType.Level(CapabilityType.WeatherControl) + 1;
                        tag = StringDB.LOC[308];
                        // Each functioning weather-control facility gets a share of `dGrowth` in
                        // proportion to its level against the total added habitability. With
                        // `dGrowth` 0.03, `worldHabamt` 3 and level 1, the share is 0.01, shown as
                        // "+ 1.00%".
                        float dWeather = (dGrowth * level) / worldHabamt;
                        DetailLineItem line = new DetailLineItem(itemPD,
                            tag, dWeather * 100);
                        line.FormatString = "+ {0:F2}%";

                        growthFactorsHeading.Add(line);
                    }
                }
            }

            // Terraforming is shown the same way as weather control, as its proportional share of
            // the added habitability's growth.
            if (colony.Terraforming != 0)
            {
                float dGaia = (dGrowth * colony.Terraforming) / worldHabamt;
                DetailLineItem line = new DetailLineItem(itemPD, StringDB.LOC[309], dGaia * 100);
                line.FormatString = "+ {0:F2}%";

                growthFactorsHeading.Add(line);
            }

            // The additive percentages above are followed by multipliers shown as "x n.nn". The
            // population pressure and tax multipliers are always listed, and the growth modifier
            // is listed only when it differs from 1.
            float multiplier = colony.GetPopulationPressureModifier();
            {
                DetailLineItem line = new DetailLineItem(itemPD,
                    StringDB.LOC[345], multiplier);
                line.FormatString = "x {0:F2}";
                growthFactorsHeading.Add(line);

                line = new DetailLineItem(itemPD,
                    StringDB.LOC[346], Rules.TaxGrowthModifier(colony.TaxRate));
                line.FormatString = "x {0:F2}";
                growthFactorsHeading.Add(line);

                float gMod = colony.GrowthModifier;
                if (gMod != 1.0f)
                {
                    line = new DetailLineItem(itemPD,
                        StringDB.LOC[1770], gMod);
                    line.FormatString = "x {0:F2}";
                    growthFactorsHeading.Add(line);
                }
            }

            // The mineral multiplier applies only when the largest race has this capability and
            // the system has a feature with a trade-item effect targeting "Gems" or "Rare
            // Minerals".
            if (largestRace.Capabilities.HasCapability(CapabilityType.MineralLover))
            {
                // The two predicates differ only in the target name they match. Either match is
                // enough to add the line.
                System.Predicate<SystemFeature> containsGemsOrRareEffect = delegate(SystemFeature x)
                {
                    return x.Effects.Exists(delegate(SystemFeature.Effect y) { return y.Type == SystemFeature.EffectType.TradeItem && y.Target == "Gems"; });
                };

                System.Predicate<SystemFeature> containsGemsOrRareEffect2 = delegate(SystemFeature x)
                {
                    return x.Effects.Exists(delegate(SystemFeature.Effect y) { return y.Type == SystemFeature.EffectType.TradeItem && y.Target == "Rare Minerals"; });
                };

                List<SystemFeature> sfList = colony.SystemFeatures;
                if (sfList.Exists(containsGemsOrRareEffect) ||
                    sfList.Exists(containsGemsOrRareEffect2))
                {
                    float mineralLover = Rules.GetMineralGrowthModifier(largestRace.Capabilities.CapabilityLevel(CapabilityType.MineralLover));
                    DetailLineItem line = new DetailLineItem(itemPD, StringDB.LOC[2086], mineralLover);
                    line.FormatString = "x {0:F2}";

                    growthFactorsHeading.Add(line);
                }
            }

            // The pollution multiplier line is skipped when the colony has no pollution or when
            // the largest race is immune.
            if (colony.Pollution > 0 && !largestRace.Capabilities.HasCapability(CapabilityType.PollutionImmune))
            {
                DetailLineItem line = new DetailLineItem(itemPD,
                    StringDB.LOC[347], Rules.PollutionGrowthrowthModifier(colony.Pollution));
                line.FormatString = "x {0:F2}";
                growthFactorsHeading.Add(line);
            }
        }

        void CreateInfectionDetails()
        {
            infectionHeading.Clear();

            // The heading amount is the number of infections, not their total. Each line shows one
            // infection's amount as a one-decimal percentage.
            infectionHeading.Amount = colony.Infections.Count;
            foreach (Infection i in colony.Infections)
            {
                DetailLineItem line = new DetailLineItem(itemPD, i.Type.Name, i.Amount);
                line.FormatString = "{0:F1}%";
                infectionHeading.Add(line);
            }
        }

        void CreateTradeDetails()
        {
            // The imports sub-heading is cleared and nested in income only when customs are
            // positive, and its amount repeats the customs figure already counted in `colTrade`.
            int importTotal = Trade.TotalCustomsForColony(colony);

            if (importTotal > 0)
            {
                importsHeading.Clear();
                incomeHeading.Add(importsHeading);

                importsHeading.Amount = importTotal;

                foreach (TradeRoute tr in colony.ImportTradeRoutes)
                {
                    foreach (TradeRoute.ItemRecord it in tr.CurrentTrade)
                    {
                        // Each import line is labelled with the source location's name as the UI
                        // player knows it, then the item name, and shows the item's customs value.
                        string itemName = Game.UIPlayer.NameForLocation(tr.SourceSquare) + " : " + it.Item.Name;
                        DetailLineItem line = new DetailLineItem(itemPD, itemName, it.CustomsValue);
                        importsHeading.Add(line);
                    }
                }
            }

            // The exports sub-heading follows the same rule as imports and is added only when
            // export income is positive.
            int exportTotal = Trade.TotalExportsForColony(colony);

            if (exportTotal > 0)
            {
                exportsHeading.Clear();
                incomeHeading.Add(exportsHeading);

                exportsHeading.Amount = exportTotal;

                foreach (TradeRoute tr in colony.ExportTradeRoutes)
                {
                    foreach (TradeRoute.ItemRecord it in tr.CurrentTrade)
                    {
                        // Each export line is labelled with the destination's name and the item
                        // name, and shows the trade value rather than the customs value.
                        string itemName = tr.Destination.Name + " : " + it.Item.Name;
                        DetailLineItem line = new DetailLineItem(itemPD, itemName, it.TradeValue);
                        exportsHeading.Add(line);
                    }
                }
            }
        }

        
    }
}

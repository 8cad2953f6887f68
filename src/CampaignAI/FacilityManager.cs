/*
 * Scores candidate facility builds for each colony of one AI-controlled player and removes
 * polluting facilities from colonies in unrest. GetProductionRequests is the main path: it
 * refreshes the look-ahead, the open-teleport flag and the export tallies, then values every
 * facility type per colony by summing capability-specific Value methods and subtracting pollution
 * and build costs. For each colony it emits at most one RequestBuildFacilities, for the
 * best-scoring type or for the facility-producer upgrade that type needs. The Value helpers read
 * the shared lookAhead, hasOpenTeleport and export counters, so they give correct results only
 * after GetProductionRequests has set them for the current call. DoTurn is separate and only
 * queues facility removals.
 */
using System;
using System.Collections.Generic;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.Campaign;
using static Armada2526.Campaign.Trade;
using Cydato;

namespace Armada2526.CampaignAI
{
    /// <summary>
    /// Holds per-player AI state that GetProductionRequests refreshes at the start of each call and
    /// the Value helpers then read.
    /// </summary>
    [Serializable]
    class FacilityManager
    {
        /// <summary>
        /// Owning AI; reached for the global director's happiness flag, relations, military threat
        /// data and concentration points.
        /// </summary>
        AIPlayer aiPlayer;
        /// <summary>
        /// The player whose colonies are evaluated and on whose behalf requests and orders are
        /// made.
        /// </summary>
        Player player;
        GlobalDirector gd;

        /// <summary>
        /// True when any of the player's colonies lists the Cydato trade item among its special
        /// exports; set by CheckExports and read by ValueDomesticImport.
        /// </summary>
        bool potentialCydatoExports = false;
        /// <summary>
        /// True when any colony's special export items include one with HappinessBonus; set by
        /// CheckExports.
        /// </summary>
        bool potentialHappinessExports = false;
        // For export if we already have one of an item in a category, it's not as important to get another
        int[] potentialExportersInCategory = new int[4];
        /// <summary>
        /// Per category, the number of special export items whose colony's MaxExportLevel already
        /// reaches the item's ExportLevel; ValueExport pays most for categories where this is zero.
        /// Indexed by the same four-value category cast used for potentialExportersInCategory.
        /// </summary>
        int[] actualExportersInCategory = new int[4];

        /// <summary>
        /// Strategy look-ahead copied at the start of GetProductionRequests; used by
        /// ValueDomesticImport, CostOfPollution, ValuePollutionReduction, ValueForGrowth and
        /// ValueFleetHQ. ValueMineIncone and ValueReduceShipCosts read their own local copy
        /// instead.
        /// </summary>
        int lookAhead;

        public FacilityManager(AIPlayer ai)
        {
            aiPlayer = ai;
            player = ai.Player;
            gd = ai.GlobalDirector;
        }

        /// <summary>
        /// Per-turn upkeep: gives every colony a chance to shed one polluting facility via
        /// RemoveFacilitiesForUnrest.
        /// </summary>
        public void DoTurn()
        {
            foreach (Colony c in Colony.ColoniesOf(player))
            {
                RemoveFacilitiesForUnrest(c);
            }
        }

        /// <summary>
        /// Returns at most one build request per colony, with the winning score as its priority.
        /// Colonies with no facility able to produce facilities are skipped, as are colonies where
        /// no type scores above zero and none is already queued.
        /// </summary>
        public List<IProductionRequest> GetProductionRequests()
        {
            List<IProductionRequest> requests = new List<IProductionRequest>();

            // Must come before any Value call below, since several of them multiply by this field.
            lookAhead = gd.Strategy.Lookahead;

            // Cached for the colony loop so ValueTeleportShield does not rescan the player's
            // teleports for every type.
            hasOpenTeleport = player.Teleports.Exists(x => x.Level == 1);
            // Must run before the colony loop: ValueExport and ValueDomesticImport read the
            // per-category counters and the cydato/happiness flags that CheckExports rebuilds
            // from scratch.
            CheckExports();
            foreach (Colony c in Colony.ColoniesOf(player))
            {
                // AI players always value with Balanced; a human player's auto-managed colony uses
                // the strategy chosen for it.
                Colony.AutoManager.Strategy strategy = Colony.AutoManager.Strategy.Balanced;
                if (player.Human && c.AutoManage.Enabled)
                    strategy = c.AutoManage.CurrentStrategy;

                // Can be zero; new types that do not upgrade an existing facility are then skipped
                // further down.
                int numberOfSlotsAvailable = Rules.FacilitySlotsForPopulation(c.TotalPopulation) - c.Facilities.Count;

                // Scores each facility by its ProduceFacilities level plus one, so a facility
                // lacking the capability (level -1) scores 0 and loses to any producer.
                Facility bestExistingFacilityProducer = Cydato.AIUtils.FindBestMax(c.Facilities, 
                                                                                       delegate(Facility f) { return f.FacilityType.Level(CapabilityType.ProduceFacilities) + 1; });
                // A winner with level -1 means the colony has no producer at all, so nothing can
                // be built here.
                if (bestExistingFacilityProducer == null || bestExistingFacilityProducer.FacilityType.Level(CapabilityType.ProduceFacilities) == -1)
                    continue;

                int facilityProductionLevel = bestExistingFacilityProducer.FacilityType.Level(CapabilityType.ProduceFacilities);
                int bestProductionLevel = facilityProductionLevel;

                FacilityType upgradeFacilityProducer = null;
                // Each direct upgrade is compared with the existing level, not with the best found
                // so far, so the last qualifying entry in UpgradesTo is the one kept. Only
                // upgrades the colony can currently produce qualify.
                foreach (FacilityType f in bestExistingFacilityProducer.FacilityType.UpgradesTo)
                {
                    if (f.Level(CapabilityType.ProduceFacilities) > facilityProductionLevel)
                    {
                        if (c.CanProduceFacility(f))
                        {
                            bestProductionLevel = f.Level(CapabilityType.ProduceFacilities);
                            upgradeFacilityProducer = f;
                        }
                    }
                }
                FacilityType upgradeFacilityProducer2 = upgradeFacilityProducer;
                // Walks further along the upgrade chain from that upgrade, taking at each step the
                // first upgrade that beats the best level so far. This only raises
                // bestProductionLevel, used as the ceiling for which types count as buildable;
                // upgradeFacilityProducer itself stays the first-step upgrade that gets requested.
                while (upgradeFacilityProducer2 != null)
                {
                    FacilityType nextUpgrade = upgradeFacilityProducer2; upgradeFacilityProducer2 = null;
                    foreach (FacilityType f2 in nextUpgrade.UpgradesTo)
                    {
                        if (f2.Level(CapabilityType.ProduceFacilities) > bestProductionLevel)
                        {
                            bestProductionLevel = f2.Level(CapabilityType.ProduceFacilities);
                            upgradeFacilityProducer2 = f2; break;
                        }
                    }
                }

                List<Pair<FacilityType, float>> list = new List<Pair<FacilityType, float>>();
                foreach (FacilityType ft in FacilityType.Types)
                {
                    // A type already queued is given a flat score of twice its construction cost
                    // and skips the valuation below, so queued work stays competitive with new
                    // candidates.
                    int numberInProduction = 0;
                    float firstUpgradeBonus = 0;

                    foreach (FacilityType f in c.FacilitiesInProduction())
                    {
                        if (f == ft)
                        {
                            numberInProduction++;
                            firstUpgradeBonus = ft.ConstructionCost * 2;
                        }
                    }

                    // A null Upgrades marks a type that replaces nothing and so needs a free slot;
                    // upgrades of existing facilities reuse their slot.
                    if (ft.Upgrades == null && numberOfSlotsAvailable == 0)
                        continue;

                    // Candidates are judged against the highest reachable producer level, so types
                    // needing a better producer are included and later charged for it. Setting
                    // numberInProduction to 1 marks the type for adding to the list if it survives
                    // the cost checks.
                    if (c.CanProduceFacility(ft, bestProductionLevel) && numberInProduction == 0)
                    {
                        numberInProduction = 1;

                        if (ft.Capabilities.HasCapability(CapabilityType.MineIncome) ||
                            ft.Capabilities.HasCapability(CapabilityType.AsteroidMineIncome) ||
                            ft.Capabilities.HasCapability(CapabilityType.CometMineIncome))
                            firstUpgradeBonus += ValueMineIncone(c, ft, strategy);

                        if (ft.Capabilities.HasCapability(CapabilityType.Teleport))
                            firstUpgradeBonus += ValueTeleport(c, ft, strategy);

                        if (ft.Capabilities.HasCapability(CapabilityType.Scan))
                            firstUpgradeBonus += ValueScan(c, ft, strategy);

                        if (ft.Capabilities.HasCapability(CapabilityType.Decontamination))
                            firstUpgradeBonus += ValueDecontamination(c, ft, strategy);

                        if (ft.Capabilities.HasCapability(CapabilityType.ReduceProductionCosts))
                            firstUpgradeBonus += ValueReduceProductionCosts(c, ft, strategy);

                        if (ft.Capabilities.HasCapability(CapabilityType.ReduceShipCosts))
                            firstUpgradeBonus += ValueReduceShipCosts(c, ft, strategy);

                        if (ft.Capabilities.HasCapability(CapabilityType.Relay))
                            firstUpgradeBonus += ValueRelay(c, ft, strategy);

                        if (ft.Capabilities.HasCapability(CapabilityType.Terraforming))
                            firstUpgradeBonus += ValueTerraforming(c, ft, strategy);

                        if (ft.Capabilities.HasCapability(CapabilityType.WeatherControl))
                            firstUpgradeBonus += ValueWeatherControl(c, ft, strategy);

                        if (ft.Capabilities.HasCapability(CapabilityType.Security))
                            firstUpgradeBonus += ValueSecurity(c, ft, strategy);

                        if (ft.Capabilities.HasCapability(CapabilityType.Entertainment))
                            firstUpgradeBonus += ValueEntertainment(c, ft, strategy);

                        if (ft.Has(CapabilityType.DomesticImport))
                            firstUpgradeBonus += ValueDomesticImport(c, ft, strategy);

                        if (ft.Has(CapabilityType.FleetHQ))
                            firstUpgradeBonus += ValueFleetHQ(c, ft, strategy);

                        if (ft.Has(CapabilityType.TeleportShield))
                            firstUpgradeBonus += ValueTeleportShield(c, ft, strategy);

                        // A type without Export is still credited with the export value of its
                        // first upgrade that has it, so the intermediate step toward an exporter
                        // is not scored as worthless.
                        if (ft.Has(CapabilityType.Export))
                            firstUpgradeBonus += ValueExport(c, ft, strategy);
                        else
                        {
                            FacilityType exportUpgrade = ft.UpgradesTo.Find(x => x.Has(CapabilityType.Export));
                            if (exportUpgrade != null)
                                firstUpgradeBonus += ValueExport(c, exportUpgrade, strategy);
                        }

                        if (ft.Capabilities.HasCapability(CapabilityType.Pollution))
                            firstUpgradeBonus -= CostOfPollution(c, ft, strategy);
                        // Credited only when the type raises pollution relative to the facility it
                        // upgrades; ValuePollutionReduction depends on Upgrades being non-null
                        // here.
                        if (ft.Upgrades != null && ft.Level(CapabilityType.Pollution) < ft.Upgrades.Level(CapabilityType.Pollution))
                        {
                            firstUpgradeBonus += ValuePollutionReduction(c, ft, strategy);
                        }

                        // Net value after build cost; only types with a positive remainder stay as
                        // candidates.
                        firstUpgradeBonus -= c.CostToProduce(ft);
                        if (firstUpgradeBonus <= 0)
                            continue;

                        bool upgradeTooExpensive = false;
                        // Drops the type if any existing facility's type reports IsUpgradeTo for
                        // it.
                        foreach (Facility f in c.Facilities)
                        {
                            if (f.FacilityType.IsUpgradeTo(ft))
                            {
                                upgradeTooExpensive = true;
                                break;
                            }
                        }

                        if (upgradeTooExpensive)
                            continue;
                    }

                    if (numberInProduction != 0)
                        list.Add(new Pair<FacilityType, float>(ft, firstUpgradeBonus));
                }

                if (list.Count == 0)
                    continue;

                // Counts candidates that need a better facility producer than the colony has. The
                // producer upgrade's cost is shared among them: with a cost of 300 and three such
                // candidates, each score drops by 100.
                int numberNeeded = Utils.Count(list, delegate(Pair<FacilityType, float> bi) { return bi.first.ProductionLevel > facilityProductionLevel; });
                if (numberNeeded > 0)
                {
                    int costPerFacilityProducer = c.CostToProduce(upgradeFacilityProducer) / numberNeeded;
                    foreach (Pair<FacilityType, float> ftb in list)
                        if (ftb.first.ProductionLevel > facilityProductionLevel)
                            ftb.second -= costPerFacilityProducer;
                }
                // Sorts by descending score so list[0] is the best candidate.
                list.Sort(delegate(Pair<FacilityType, float> x, Pair<FacilityType, float> y) { return -Comparer<float>.Default.Compare(x.second, y.second); });

                // When the winner needs a better producer, the producer upgrade is requested
                // instead, carrying the winner's score as its priority.
                if (list[0].first.ProductionLevel > facilityProductionLevel)
                {
                    RequestBuildFacilities buildRequest = new RequestBuildFacilities(c.Pos, upgradeFacilityProducer, 1, list[0].second, true);
                    requests.Add(buildRequest);
                }
                else
                {
                    RequestBuildFacilities buildRequest = new RequestBuildFacilities(c.Pos, list[0].first, 1, list[0].second, true);
                    requests.Add(buildRequest);
                }
            }
            return requests;
        }

        /// <summary>
        /// Values export capability by looking at this colony's special export items that ft or any
        /// later upgrade could export. Each item earns 2000 if no colony actually exports its
        /// category yet, 1000 if one does, and nothing otherwise. The strategy argument is not
        /// used.
        /// </summary>
        float ValueExport(Colony c, FacilityType ft, Colony.AutoManager.Strategy strategy)
        {
            float value = 0;

            int currentLevel = ft.Level(CapabilityType.Export);
            int maxLevel = GetMaxExportLevelOfUpgrade(ft);

            List<TradeItem> localExports = new List<TradeItem>();
            foreach (TradeItem ti in c.SpecialExportItems)
                if (currentLevel == ti.ExportLevel || (ti.ExportLevel > currentLevel && ti.ExportLevel <= maxLevel))
                    localExports.Add(ti);

            foreach (TradeItem ti in localExports)
            {
                if (actualExportersInCategory[(int)ti.Category] == 0)
                    value += 2000;
                else if (actualExportersInCategory[(int)ti.Category] == 1)
                    value += 1000;
            }

            // Added after the category scoring, so the race item only earns the trade-mission
            // bonus below.
            if (currentLevel == 0 && Trade.RaceItems[player.Race.Index] != null)   // at level zero the race item can still be exported
                localExports.Add(Trade.RaceItems[player.Race.Index]);

            // if there's a trade mission we can export any special items we can but others can't    
            foreach (Facility trader in player.ForeignFacilities)
            {
                // Each foreign trade mission whose host is not under a general embargo with this
                // player pays 1000 per exportable item that its colony neither imports nor exports
                // itself and that is not embargoed between the two players.
                if (trader.FacilityType.Has(CapabilityType.TradeMission) && !Game.Diplomacy.EitherHasGeneralEmbargo(player, trader.Colony.ControllingPlayer))
                {
                    foreach (TradeItem ti in localExports)
                        if (!trader.Colony.ImportItems.Contains(ti) && !trader.Colony.SpecialExportItems.Contains(ti) && !Game.Diplomacy.Embargoed(player, trader.Colony.ControllingPlayer, ti))
                            value += 1000;

                }
            }

            return value;
        }

        /// <summary>
        /// Depth-first search over the UpgradesTo tree, returning the highest Export level found in
        /// ft or anything it eventually upgrades to. Relies on the upgrade chains ending.
        /// </summary>
        int GetMaxExportLevelOfUpgrade(FacilityType ft)
        {
            int maxExportLevel = ft.Level(CapabilityType.Export);
            foreach (FacilityType u in ft.UpgradesTo)
            {
                int thisExportLevel = GetMaxExportLevelOfUpgrade(u);
                if (thisExportLevel > maxExportLevel)
                    maxExportLevel = thisExportLevel;
            }
            return maxExportLevel;
        }
        /// <summary>
        /// Values domestic imports as the trade budget of categories that other colonies can
        /// supply, plus small bonuses, all scaled by lookAhead. Relies on CheckExports having
        /// filled the player-wide counters and flags.
        /// </summary>
        float ValueDomesticImport(Colony c, FacilityType ft, Colony.AutoManager.Strategy strategy)
        {
            // Upgrading a facility that already has DomesticImport adds nothing new, so the
            // upgrade is valued at zero.
            if (ft.Upgrades != null && ft.Upgrades.Has(CapabilityType.DomesticImport))
                return 0;

            int[] expInCat = new int[4];
            bool cydato = false;
            bool happiness = false;
            foreach (TradeItem ti in c.SpecialExportItems)
            {
                expInCat[(int)ti.Category]++;
                if (ti == Trade.Cydato)
                    cydato = true;
                if (ti.HappinessBonus)
                    happiness = true;
            }

            int totalBudget = 0;
            for (int n = 0; n < 4; n++)
            {
                // A category counts only when the player has more special export items in it than
                // this colony holds, meaning another colony could supply it. For example, three
                // items player-wide against one here adds that category's base budget.
                if (potentialExportersInCategory[n] > expInCat[n])
                    totalBudget += (int)Trade.GetBaseBudget(c, (TradeItemCategory)n);
            }

            float bonus = 0;
            // Cydato imports are worth 200 only to colonies with a queue that can build ships.
            if (!cydato && potentialCydatoExports)
            {
                if (c.ProductionQueueList.Exists(x => x.CanProduce(ProductionItem.ProductionCategory.Ship)))
                    bonus = 200;
            }

            // Happiness-bonus imports matter only when this colony offers none itself, another
            // colony does, and the population is not Calm.
            if (!happiness && potentialHappinessExports && c.PopulationState != Colony.PopulationStatus.Calm)
                bonus += 200;

            float value = totalBudget + bonus;

            // Scales the per-turn value over the strategy's look-ahead horizon.
            value *= lookAhead;

            return value;
        }

        /// <summary>
        /// Rebuilds the export counters and flags from zero over all the player's colonies; the
        /// reset keeps counts from earlier calls from piling up.
        /// </summary>
        void CheckExports()
        {
            potentialCydatoExports = potentialHappinessExports = false;
            for (int n = 0; n < 4; n++)
            {
                potentialExportersInCategory[n] = 0;
                actualExportersInCategory[n] = 0;
            }
            foreach (Colony c in Colony.ColoniesOf(player))
            {
                foreach (TradeItem ti in c.SpecialExportItems)
                {
                    potentialExportersInCategory[(int)ti.Category]++;
                    // An item counts as actually exported only when its colony's export capacity
                    // reaches the item's required level.
                    if (c.MaxExportLevel >= ti.ExportLevel)
                        actualExportersInCategory[(int)ti.Category]++;
                    if (ti == Trade.Cydato)
                        potentialCydatoExports = true;
                    if (ti.HappinessBonus)
                        potentialHappinessExports = true;
                }
            }

        }

        /// <summary>
        /// Returns the loss from the extra pollution ft adds over the facility it replaces: lost
        /// population growth over lookAhead plus lost public order and happiness value. Returns
        /// zero when ft pollutes no more than its predecessor.
        /// </summary>
        float CostOfPollution(Colony c, FacilityType ft, Colony.AutoManager.Strategy strategy)
        {
            // Levels are shifted by one so that an absent capability (-1) counts as zero. For
            // example, level 2 replacing level 0 gives 3 - 1 = 2 extra pollution.
            int pollution = ft.Level(CapabilityType.Pollution) + 1;
            if (ft.Upgrades != null)
                pollution -= ft.Upgrades.Level(CapabilityType.Pollution) + 1;

            if (pollution <= 0)
                return 0;

            Race largestRace = c.LargestRace;
            uint habValue = c.GetHabitability(largestRace);
            // Growth is computed twice for the largest race, with current and with
            // feature-adjusted new pollution; the difference is the population lost over
            // lookAhead.
            float originalGrowth = Rules.CalcGrowthOverTime(lookAhead, largestRace, c.TotalPopulation, habValue, c.MaximumPopulation, c.Pollution, c.GetGrowthModifier(largestRace));
            int unmodifiedPollution = c.GetUnmodifiedPollution() + pollution;
            int modifiedPollution = SystemFeature.CalcModifiedPollution(c.SystemFeatures, unmodifiedPollution);
            float newGrowth = Rules.CalcGrowthOverTime(lookAhead, largestRace, c.TotalPopulation, habValue, c.MaximumPopulation, modifiedPollution, c.GetGrowthModifier(largestRace));

            float populationLoss = originalGrowth - newGrowth;
            float value = PolicyManager.GetValueOfPopulation(lookAhead) * populationLoss;
            if (strategy == Colony.AutoManager.Strategy.Growth)
                value *= 2;

            // Passing the increase minus one makes the level + 1 factor in these helpers equal to
            // the pollution increase. The true flag lets Unpopular colonies count here, unlike the
            // facility-level callers.
            float reducedValueForPublicOrderWithPollution = ValueForPublicOrder(modifiedPollution - c.Pollution - 1, c, true);
            float reducedValueForFacilitiesWithPollution = ValueForHappiness(modifiedPollution - c.Pollution - 1, c);
            float totalAdditionalValue = value + reducedValueForPublicOrderWithPollution + reducedValueForFacilitiesWithPollution;

            return totalAdditionalValue;
        }

        /// <summary>
        /// Mirror of CostOfPollution for a type that pollutes less than the facility it replaces.
        /// The caller guarantees Upgrades is non-null here. The result is weighted by 1.5.
        /// </summary>
        float ValuePollutionReduction(Colony c, FacilityType ft, Colony.AutoManager.Strategy strategy)
        {
            int pollution = ft.Level(CapabilityType.Pollution) + 1;
            // Negative here, since ft pollutes less than its predecessor; adding it below lowers
            // the colony's pollution, so newGrowth exceeds originalGrowth.
            int pollutionDifference = pollution - (ft.Upgrades.Level(CapabilityType.Pollution) + 1);
            if (pollutionDifference == 0)
                return 0;

            Race largestRace = c.LargestRace;
            uint habValue = c.GetHabitability(largestRace);
            float originalGrowth = Rules.CalcGrowthOverTime(lookAhead, largestRace, c.TotalPopulation, habValue, c.MaximumPopulation, c.Pollution, c.GetGrowthModifier(largestRace));
            int unmodifiedPollution = c.GetUnmodifiedPollution() + pollutionDifference;
            int modifiedPollution = SystemFeature.CalcModifiedPollution(c.SystemFeatures, unmodifiedPollution);
            float newGrowth = Rules.CalcGrowthOverTime(lookAhead, largestRace, c.TotalPopulation, habValue, c.MaximumPopulation, modifiedPollution, c.GetGrowthModifier(largestRace));
            float populationLoss = newGrowth - originalGrowth;
            float value = PolicyManager.GetValueOfPopulation(lookAhead) * populationLoss;
            if (strategy == Colony.AutoManager.Strategy.Growth)
                value *= 2;

            float reducedValueForPublicOrderWithPollution = ValueForPublicOrder(c.Pollution - modifiedPollution - 1, c, true);
            float reducedValueForFacilitiesWithPollution = ValueForHappiness(c.Pollution - modifiedPollution - 1, c);
            float totalAdditionalValue = value + reducedValueForPublicOrderWithPollution + reducedValueForFacilitiesWithPollution;
            totalAdditionalValue *= 1.5f;

            return totalAdditionalValue;

        }

        /// <summary>
        /// Values the entertainment gained over the replaced facility as public order plus
        /// happiness. Passing level - 1 makes the helpers' level + 1 factor equal to the level
        /// difference, so level 1 replacing level 0 gives a factor of 1.
        /// </summary>
        float ValueEntertainment(Colony c, FacilityType ft, Colony.AutoManager.Strategy strategy)
        {
            int level = ft.Level(CapabilityType.Entertainment) + 1;
            if (ft.Upgrades != null)
                level -= ft.Upgrades.Level(CapabilityType.Entertainment) + 1;

            float firstUpgradeBonus = ValueForPublicOrder(level - 1, c, false);

            float happinessValue = ValueForHappiness(level - 1, c);

            firstUpgradeBonus += happinessValue;

            return firstUpgradeBonus;
        }

        /// <summary>
        /// Unlike the entertainment and terraforming helpers, this uses ft's own Security level
        /// rather than the gain over a replaced facility, and halves the value under the Growth
        /// strategy.
        /// </summary>
        float ValueSecurity(Colony c, FacilityType ft, Colony.AutoManager.Strategy strategy)
        {
            float firstUpgradeBonus = ValueForPublicOrder(ft.Level(CapabilityType.Security), c, false);

            if (strategy == Colony.AutoManager.Strategy.Growth)
                firstUpgradeBonus /= 2;

            return firstUpgradeBonus;
        }

        /// <summary>
        /// Converts a public-order improvement into a value: zero for Calm colonies, and zero for
        /// Unpopular ones unless countForUnpopular is set. Otherwise it is a share of the colony's
        /// value times level + 1; for example, a colony worth 900 in Unrest at level 0 yields 300.
        /// </summary>
        float ValueForPublicOrder(int level, Colony c, bool countForUnpopular)
        {
            if (c.PopulationState == Colony.PopulationStatus.Calm)
                return 0;
            if (!countForUnpopular && c.PopulationState == Colony.PopulationStatus.Unpopular)
                return 0;

            float firstUpgradeBonus = PolicyManager.ValueOfColony(c, player);

            if (c.PopulationState == Colony.PopulationStatus.Unrest)
                firstUpgradeBonus /= 3;
            else if (c.PopulationState == Colony.PopulationStatus.Unpopular)
                firstUpgradeBonus /= 7;
            else
                firstUpgradeBonus /= 2;

            firstUpgradeBonus *= level + 1;
            return firstUpgradeBonus;

        }

        /// <summary>
        /// Values the terraforming gained over the replaced facility as public order, growth and
        /// happiness, with growth doubled under Growth or Income strategies.
        /// </summary>
        float ValueTerraforming(Colony c, FacilityType ft, Colony.AutoManager.Strategy strategy)
        {
            int level = ft.Level(CapabilityType.Terraforming) + 1;
            if (ft.Upgrades != null)
                level -= ft.Upgrades.Level(CapabilityType.Terraforming) + 1;

            float firstUpgradeBonus = ValueForPublicOrder(level - 1, c, false);

            float growthValue = ValueForGrowth(level - 1, c);

            if (strategy == Colony.AutoManager.Strategy.Growth || strategy == Colony.AutoManager.Strategy.Income)
                growthValue *= 2;

            float happinessValue = ValueForHappiness(level - 1, c);

            firstUpgradeBonus += growthValue + happinessValue;

            return firstUpgradeBonus;
        }

        /// <summary>
        /// Same formula as ValueTerraforming, applied to the WeatherControl capability.
        /// </summary>
        float ValueWeatherControl(Colony c, FacilityType ft, Colony.AutoManager.Strategy strategy)
        {
            int level = ft.Level(CapabilityType.WeatherControl) + 1;
            if (ft.Upgrades != null)
                level -= ft.Upgrades.Level(CapabilityType.WeatherControl) + 1;

            float firstUpgradeBonus = ValueForPublicOrder(level - 1, c, false);

            float growthValue = ValueForGrowth(level - 1, c);

            if (strategy == Colony.AutoManager.Strategy.Growth || strategy == Colony.AutoManager.Strategy.Income)
                growthValue *= 2;

            float happinessValue = ValueForHappiness(level - 1, c);

            firstUpgradeBonus += growthValue + happinessValue;

            return firstUpgradeBonus;
        }

        /// <summary>
        /// Values happiness through the player's happy-population victory conditions only; zero
        /// when the global director ignores happiness. Total happy population counts the whole
        /// colony, while own happy population counts only the player's race.
        /// </summary>
        float ValueForHappiness(int level, Colony c)
        {
            if (!aiPlayer.GlobalDirector.ConsiderHappiness)
                return 0;

            float happyValue = 0;
            foreach (VictoryPoints vp in player.VictoryPointList)
            {
                if (vp.Condition == VictoryPoints.Area.TotalHappyPopulation)
                    happyValue += PolicyManager.GetBasePopulationValue() * vp.Multiplier * c.TotalPopulation;
                if (vp.Condition == VictoryPoints.Area.OwnHappyPopulation)
                    happyValue += PolicyManager.GetBasePopulationValue() * vp.Multiplier * c.GetPopulation(player.Race);
            }

            // this is a slight fudge, happiness is worth only 1/3 as much for public order stuff
            // this saves us having to use different functions for ValueForPublicOrder and ValueScan
            happyValue /= 3;

            return happyValue * (level + 1);
        }

        /// <summary>
        /// Values raising the largest race's habitability by level + 1 as the extra population
        /// grown over lookAhead, priced by PolicyManager.
        /// </summary>
        float ValueForGrowth(int level, Colony c)
        {
            Race largestRace = c.LargestRace;
            uint habValue = c.GetHabitability(largestRace);
            float originalGrowth = Rules.CalcGrowthOverTime(lookAhead, largestRace, c.TotalPopulation, habValue, c.MaximumPopulation, c.Pollution, c.GetGrowthModifier(largestRace));
            float newGrowth = Rules.CalcGrowthOverTime(lookAhead, largestRace, c.TotalPopulation, (uint)(habValue + level + 1), c.MaximumPopulation, c.Pollution, c.GetGrowthModifier(largestRace));
            float populationGain = newGrowth - originalGrowth;
            float growthValue = PolicyManager.GetValueOfPopulation(lookAhead) * populationGain;
            return growthValue;
        }

        /// <summary>
        /// Values a relay by the stars it would newly bring into range. A star believed unowned
        /// with a valid planet adds 500 plus 500 times its average habitability for the player's
        /// habitat. A star owned by a player the AI should attack adds a quarter of the colony
        /// there, if one exists.
        /// </summary>
        float ValueRelay(Colony c, FacilityType ft, Colony.AutoManager.Strategy strategy)
        {
            float value = 0;
            foreach (Star s in AIHelper.NewStarsInRange(player, c.Pos, player.MaxRange))
            {
                Player starOwner = player.PlayerBelievedToOwnStar(s.Index);
                if (starOwner == null)
                {
                    if (s.planetType.isValid)
                        value += 500 + 500 * s.planetType.GetAverageHabitability(player.Race.Habitat);
                }
                else
                {
                    if (aiPlayer.Relations.ShouldAttack(starOwner))
                    {
                        Colony enemyColony = Colony.GetColonyAt(s.Pos);
                        if (enemyColony != null)
                            value += PolicyManager.ValueOfColony(enemyColony) / 4;
                    }
                }
            }

            return value;
        }

        /// <summary>
        /// Starts from a tenth of the colony's value, raised by half for a level-1 teleport, then
        /// scaled by distance and strategy.
        /// </summary>
        float ValueTeleport(Colony c, FacilityType ft, Colony.AutoManager.Strategy strategy)
        {
            float value = PolicyManager.ValueOfColony(c);
            value /= 10;
            int level = ft.Capabilities.CapabilityLevel(CapabilityType.Teleport);
            if (level == 1)
                value *= 1.5f;

            // reduce the value if the colony is close to an existing teleporter
            {
                SPos p = c.Pos;
                // Only the single nearest teleport is checked; if it has a different level, no
                // reduction applies.
                Teleport closestTeleport = Cydato.AIUtils.FindBestMin<Teleport>(player.Teleports, delegate(Teleport x) { return Game.sMap.MovementDistance(p, x.Pos); });
                if (closestTeleport != null && closestTeleport.Level == level)
                {
                    int dist = Game.sMap.MovementDistance(p, closestTeleport.Pos);
                    // Scales linearly within 25 movement units: a same-level teleport 10 units
                    // away leaves 10/25, that is 40%, of the value.
                    if (dist < 25)
                        value = value * dist / 25;
                }
            }

            if (strategy == Colony.AutoManager.Strategy.Military || strategy == Colony.AutoManager.Strategy.Defence)
                value *= 1.5f;

            if (strategy == Colony.AutoManager.Strategy.Income)
                value *= 0.75f;

            return value;
        }

        /// <summary>
        /// Values ship-cost reduction from the construction cost of ship-producing facilities
        /// present or queued at the colony, times the share saved, halved, then scaled by
        /// look-ahead and by 1.5 under Military.
        /// </summary>
        float ValueReduceShipCosts(Colony c, FacilityType ft, Colony.AutoManager.Strategy strategy)
        {
            int totalCost = 0;
            foreach (FacilityType f in c.FacilitiesExistingOrInProduction())
            {
                if (f.Has(CapabilityType.ProduceShips))
                    totalCost += f.ConstructionCost;
            }

            float percentSaved = Rules.ShipCostModifier(ft.Level(CapabilityType.ReduceShipCosts));
            float saving = totalCost * (1 - percentSaved);

            saving /= 2;    // divide by two to ignore ships destroyed
            // Reads the look-ahead directly instead of using the field, and shadows it here.
            int lookAhead = gd.Strategy.Lookahead;
            saving *= lookAhead;

            if (strategy == Colony.AutoManager.Strategy.Military)
                saving *= 1.5f;

            return saving;
        }

        /// <summary>
        /// Values a production-cost reduction as the saved share of a fifth of the colony's value;
        /// strategy is not used.
        /// </summary>
        float ValueReduceProductionCosts(Colony c, FacilityType ft, Colony.AutoManager.Strategy strategy)
        {
            float valueOfColony = PolicyManager.ValueOfColony(c) / 5;
            float percentSaved = Rules.ProductionCostModifier(ft.Level(CapabilityType.ReduceProductionCosts));
            float saving = valueOfColony * (1 - percentSaved);
            return saving;
        }

        /// <summary>
        /// Values decontamination from the colony's infection report: the cost of damage plus the
        /// lost population's base value. Returns zero without infections or a report.
        /// </summary>
        float ValueDecontamination(Colony c, FacilityType ft, Colony.AutoManager.Strategy strategy)
        {
            if (c.Infections.Count == 0)
                return 0;
            if (c.InfectionReport == null)
                return 0;

            float saving = c.InfectionReport.costOfDamage;

            saving += PolicyManager.GetBasePopulationValue() * c.InfectionReport.population;

            int numberOfFacilitiesThatReduceBioterrorCosts = 0;
            foreach (FacilityType f in c.FacilitiesExistingOrInProduction())
            {
                if (f.Has(CapabilityType.Decontamination))
                    numberOfFacilitiesThatReduceBioterrorCosts++;
            }

            // The saving is shared among the decontamination facilities present or queued, so each
            // extra one adds less.
            if (numberOfFacilitiesThatReduceBioterrorCosts > 0)
                saving /= numberOfFacilitiesThatReduceBioterrorCosts;

            if (strategy == Colony.AutoManager.Strategy.Growth)
                saving *= 2;

            return saving;
        }

        /// <summary>
        /// Starts from twice the construction cost and, when the turn scan map belongs to this
        /// player, scales it by how far scan coverage near the colony falls below a target. Four
        /// probe points plus nearby threatened colonies add up the shortfall.
        /// </summary>
        float ValueScan(Colony c, FacilityType ft, Colony.AutoManager.Strategy strategy)
        {
            float value = ft.ConstructionCost * 2;

            // Without this player's scan map the coverage cannot be checked, so the unscaled base
            // value is returned.
            if (Game.TurnPlayerScanMap.Player != player)
                return value;

            int scanLevel = CalcBestScanLevelAtColony(c, ft);
            int scanDist = Rules.ScanDistance(scanLevel);

            // Target coverage value for a probed square; each probe adds its shortfall below this.
            int lowerLimit = 4 + scanLevel;
            int squaresToScan = 0;

            SPos squarePos = c.Pos;
            // The four probes sit on the axes, scanDist - 1 squares from the colony; probes that
            // fall off the map add nothing.
            squarePos.X -= scanDist - 1;
            if (Game.sMap.OnMap(squarePos))
            {
                byte square = (byte)Game.TurnPlayerScanMap[squarePos];
                if (square < lowerLimit)
                    squaresToScan += (lowerLimit - square);
            }
            squarePos = c.Pos;
            squarePos.X += scanDist - 1;
            if (Game.sMap.OnMap(squarePos))
            {
                byte square = (byte)Game.TurnPlayerScanMap[squarePos];
                if (square < lowerLimit)
                    squaresToScan += (lowerLimit - square);
            }
            squarePos = c.Pos;
            squarePos.Y += scanDist - 1;
            if (Game.sMap.OnMap(squarePos))
            {
                byte square = (byte)Game.TurnPlayerScanMap[squarePos];
                if (square < lowerLimit)
                    squaresToScan += (lowerLimit - square);
            }
            squarePos = c.Pos;
            squarePos.Y -= scanDist - 1;
            if (Game.sMap.OnMap(squarePos))
            {
                byte square = (byte)Game.TurnPlayerScanMap[squarePos];
                if (square < lowerLimit)
                    squaresToScan += (lowerLimit - square);
            }

            // now also add in all squares threatened by enemies

            int threatenedSquareDist = scanDist * 3 / 2;
            List<Player> threatenedPlayers = new List<Player>(aiPlayer.Relations.RealAndPotentialEnemies());
            foreach (Player threat in threatenedPlayers)
            {
                List<Colony> threatenedColonies = new List<Colony>(threat.AIPlayer.IntellManager.ColoniesUnderThreat(player));
                foreach (Colony threatenedColony in threatenedColonies)
                    if (Game.sMap.MovementDistance(c.Pos, threatenedColony.Pos) < threatenedSquareDist)
                    {
                        byte square = (byte)Game.TurnPlayerScanMap[threatenedColony.Pos];
                        if (square < lowerLimit)
                            squaresToScan += (lowerLimit - square);
                    }
            }

            // The divisor is the largest shortfall the four probes can add. For example, with scan
            // level 1 the target is 5, and probe values 0, 5, 3 and 5 give 7/20 = 0.35. Threatened
            // colonies can push the ratio above 1.
            float perc = (float)squaresToScan / (4 * lowerLimit);
            value *= perc;

            if (strategy == Colony.AutoManager.Strategy.Defence || strategy == Colony.AutoManager.Strategy.Military)
                value *= 1.5f;

            return value;
        }

        /// <summary>
        /// Returns the highest Scan level reachable from ft through upgrades whose production
        /// requirements the colony meets, recursing down each such chain.
        /// </summary>
        int CalcBestScanLevelAtColony(Colony c, FacilityType ft)
        {
            int level = ft.Level(CapabilityType.Scan);
            foreach (FacilityType t in ft.UpgradesTo)
            {
                if (t.ProductionRequirements.Met(c.Pos, player))
                {
                    int thisLevel = CalcBestScanLevelAtColony(c, t);
                    if (thisLevel > level)
                        level = thisLevel;
                }
            }
            return level;
        }

        /// <summary>
        /// Values mining as per-turn income over look-ahead. Regular mine income is counted as the
        /// gain over the replaced facility, while asteroid and comet income is counted in full.
        /// </summary>
        float ValueMineIncone(Colony c, FacilityType ft, Colony.AutoManager.Strategy strategy)
        {
            float value = 0;
            int level = ft.Capabilities.CapabilityLevel(CapabilityType.MineIncome);
            if (level >= 0)
            {
                value = Rules.GetMineIncome(level, c.Star, c.ControllingPlayer);
                if (ft.Upgrades != null)
                {
                    int upgradeLevel = ft.Upgrades.Capabilities.CapabilityLevel(CapabilityType.MineIncome);
                    if (upgradeLevel >= 0)
                        value -= Rules.GetMineIncome(upgradeLevel, c.Star, c.ControllingPlayer);
                }
            }


            level = ft.Capabilities.CapabilityLevel(CapabilityType.AsteroidMineIncome);
            if (level >= 0)
                value += Rules.GetAsteroidMineIncome(level, c.Star, c.ControllingPlayer);

            level = ft.Capabilities.CapabilityLevel(CapabilityType.CometMineIncome);
            if (level >= 0)
                value += Rules.GetCometMineIncome(level, c.Star, c.ControllingPlayer);


            int lookAhead = gd.Strategy.Lookahead;

            // A colony under military threat counts only half the horizon, so mines there are
            // worth less.
            if (aiPlayer.MilitaryManager.ThreatToColony(c))
                lookAhead /= 2;

            value *= lookAhead;

            float returnValue = value;

            if (strategy == Colony.AutoManager.Strategy.Income)
                returnValue *= 1.3f;

            return returnValue;
        }

        /// <summary>
        /// Zero unless the player has a level-1 teleport or the colony itself has a teleport
        /// facility. Otherwise it is half of whatever part of the colony's value its current
        /// defence does not already cover.
        /// </summary>
        private float ValueTeleportShield(Colony c, FacilityType ft, Colony.AutoManager.Strategy strategy)
        {
            if (!hasOpenTeleport)
                if (!c.Facilities.Exists(delegate(Facility x) { return x.HasCapability(CapabilityType.Teleport); }))
                    return 0;

            float value = PolicyManager.ValueOfColony(c, c.ControllingPlayer);
            value -= PolicyManager.ColonyDefenceValue(c);

            if (value < 0)
                return 0;
            value /= 2;
            return value;
        }

        /// <summary>
        /// Values only level-0 fleet HQs placed at the AI's concentration points, as the upkeep
        /// saved on the controlling player's ships in that square over lookAhead.
        /// </summary>
        private float ValueFleetHQ(Colony c, FacilityType ft, Colony.AutoManager.Strategy strategy)
        {
            if (ft.Level(CapabilityType.FleetHQ) != 0)
                return 0;

            // only put it in concentration points
            if (!aiPlayer.ConcPointManager.ConcPoints.Exists(delegate(ConcentrationPoint x) { return x.Pos == c.Pos; }))
                return 0;

            int cost = 0;
            foreach (Fleet f in Fleet.InSquare(c.ControllingPlayer, c.Pos))
                foreach (Ship s in f)
                    cost += s.Type.BaseUpkeep;

            float percentSaved = Rules.FleetHQCostModifier(ft.Level(CapabilityType.FleetHQ));

            float saved = (1 - percentSaved) * cost;

            saved *= lookAhead;

            return saved;
        }

        private bool CanUseFacilityProduction(Colony c, FacilityType ft)
        {
            int level = ft.Capabilities.CapabilityLevel(CapabilityType.ProduceFacilities);
            foreach (FacilityType ftFound in FacilityType.Types)
            {
                if (ftFound.ProductionLevel == level &&
                    ftFound.StaticRequirements.Met(c.Pos, player) &&
                    ftFound.ProductionRequirements.Met(c.Pos, player))
                {
                    if (ftFound.Upgrades != null && !c.Facilities.Exists(delegate(Facility y) { return y.FacilityType == ftFound.Upgrades; }))
                        continue;

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Set at the start of GetProductionRequests and read by ValueTeleportShield.
        /// </summary>
        bool hasOpenTeleport;

        /// <summary>
        /// Issues at most one removal order, for the colony's highest-pollution facility, when the
        /// colony is Unpopular or worse. Recently conquered or transferred colonies, infected
        /// colonies and colonies already queueing terraforming, weather control, entertainment or
        /// security facilities are left alone.
        /// </summary>
        private void RemoveFacilitiesForUnrest(Colony c)
        {
            // Relies on the PopulationStatus ordering, where values below Unpopular are the calmer
            // states.
            if (c.PopulationState < Colony.PopulationStatus.Unpopular)
                return;

            if (player.Human && !c.AutoManage.Enabled)
                return;

            if (c.PoliticalFactors.RecentConquest > 0 || c.PoliticalFactors.RecentTransfer > 0)
                return;

            if (c.Infections.Count > 0)
                return;

            foreach (ProductionQueue pq in c.ProductionQueueList)
                foreach (ProductionQueueItem i in pq)
                {
                    FacilityType facilityProduced = i.Item as FacilityType;
                    if (facilityProduced != null)
                        if (facilityProduced.Has(CapabilityType.Terraforming) || 
                            facilityProduced.Has(CapabilityType.WeatherControl) || 
                            facilityProduced.Has(CapabilityType.Entertainment) ||
                            facilityProduced.Has(CapabilityType.Security))
                            return;
                }

            // Facility producers score -1 so they are never chosen unless nothing else exists; a
            // chosen facility with level -1 means nothing here pollutes.
            Facility best = Cydato.AIUtils.FindBestMax(c.Facilities, delegate(Facility x) { return x.FacilityType.Has(CapabilityType.ProduceFacilities) ? -1 : x.FacilityType.Level(CapabilityType.Pollution); });
            if (best == null || best.FacilityType.Level(CapabilityType.Pollution) == -1)
                return;

            // The order is only issued when it is placed on this machine.
            if (AIPlayer.Current.OrderOnThisMachine())
                Order.AddRemoveBuildingOrder(player, best); 
        }
    }
}

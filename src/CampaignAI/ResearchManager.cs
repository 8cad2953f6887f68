/*
 * Drives the AI's research each turn. DoTurn takes the capability weights and tech hints from the
 * current strategy, scores each research area by what its technologies are worth and how far its
 * points fall short, then orders the removal of research facilities beyond what the savings mode
 * allows. GetProductionRequests turns those area scores into requests to build research
 * facilities. AllocateResearch starts items in idle areas and, for AI or auto-managed players,
 * directs general points to the area that gains most from them. Areas 0 to 6 are regular, 7 is
 * skunkworks, and slot 8 of the nine-slot arrays is the general pool. GetProductionRequests reads
 * pointsNeeded and areaValue, which stay null until DoTurn has run.
 */
using System;
using System.Collections.Generic;
using Armada2526.Campaign;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.DebugAndTest;
using Cydato;

namespace Armada2526.CampaignAI
{
    [Serializable]
    internal class ResearchManager
    {
        /// <summary>
        /// Lambda signatures used inside CostToDevelopItem: the turn cost of spending a number of
        /// points in one area, and the cheapest way to develop one technology.
        /// </summary>
        delegate float CostDelegate(int ra, int points);
        delegate TechnologyItem.DevelopmentOption CheapestOptionDelegate(TechnologyItem ti);

        // members

        private AIPlayer aiPlayer;
        private Player player;
        /// <summary>
        /// Per area 0 to 7, the summed ValueToOwn of the available items plus the current one;
        /// rebuilt by CalcGetResearchAreaValues.
        /// </summary>
        private float[] totals;
        private float[] best; // per area
        private TechnologyItem[] bestItem; // per area
        /// <summary>
        /// Per area, the summed points needed by those same items, each item's points truncated to
        /// int before adding; zero means nothing is left to research there, and
        /// DeleteUnNeededResearch then caps the area at zero.
        /// </summary>
        private int[] totalPoints;
        /// <summary>
        /// Target points per area after scaling by the strategy's ResearchRate. Slot 8 holds the
        /// largest of areas 0 to 7, and slot 7 also has the average of the other seven areas added
        /// to it.
        /// </summary>
        private int[] pointsNeeded; // per area
        private float[] areaValue; // values are probably not on same scale in different areas
        /// <summary>
        /// One multiplier per area 0 to 7, drawn once and kept across turns, that scales each
        /// area's score so otherwise identical strategies still rank areas differently.
        /// </summary>
        private float[] randomResearchPrefs;

        // functions

        public ResearchManager(AIPlayer ai)
        {
            aiPlayer = ai;
            player = ai.Player;
            // Zero-filled placeholders with one slot per capability type; DoTurn replaces them
            // with the strategy's arrays, so valuations made before the first turn see zero
            // weights.
            CapBaseValues = new float[CapabilityType.Types.Count];
            CapLevelMultipliers = new float[CapabilityType.Types.Count];
            CapCustomModifiers1 = new float[CapabilityType.Types.Count];
            CapCustomModifiers2 = new float[CapabilityType.Types.Count];
            CapCustomModifiers3 = new float[CapabilityType.Types.Count];

            TechHints = new Dictionary<string, float>();

            SetRandomResearchPreferences();
        }

        public void DoTurn()
        {
            AIStrategy strat = aiPlayer.GlobalDirector.Strategy;

            // Arrays are reference types, so the strategy's arrays are shared rather than copied,
            // and later changes the strategy makes to them show here at once.
            CapBaseValues = strat.CapBaseValues;
            CapLevelMultipliers = strat.CapLevelMultipliers;
            CapCustomModifiers1 = strat.CapCustomModifiers1;
            CapCustomModifiers2 = strat.CapCustomModifiers2;
            CapCustomModifiers3 = strat.CapCustomModifiers3;

            TechHints = strat.TechHints;

            // Order matters: DeleteUnNeededResearch reads the totalPoints and pointsNeeded that
            // CalcGetResearchAreaValues has just rebuilt.
            CalcGetResearchAreaValues();
            DeleteUnNeededResearch();
        }

        public List<IProductionRequest> GetProductionRequests()
        {
            List<IProductionRequest> requests = new List<IProductionRequest>();
            SPos pos = new SPos(0,0);
            // Requests are centred on the capital, or on position (0,0) when the player has no
            // capital.
            if (player.Capital != null)
            {
                pos = player.Capital.Pos;
            }

            // One facility type can yield several requests, one for each research capability it
            // carries, each valued as that area's score times the usable level.
            foreach (FacilityType ft in FacilityType.Types)
            {
                // Runs over all nine slots, so general-pool capability in slot 8 is valued with
                // areaValue[8] and pointsNeeded[8], which hold the maxima over the areas.
                for (int i = 0; i <= 8; i++)
                {
                    CapabilityType ct = ResearchArea.ResearchCapabilities[i];
                    if (ft.Capabilities.HasCapability(ct))
                    {
                        int level = ft.Capabilities.CapabilityLevel(ct);
                        int pointsNeeded = this.pointsNeeded[i];
                        // A level above the target is cut down to the target, unless a nexus
                        // overshoots by more than a quarter of it or a center by more than a
                        // third, in which case this area is skipped. Example: with a target of 40,
                        // a nexus at level 52 overshoots by 12 > 10 and is skipped, while one at
                        // level 48 overshoots by 8 and is valued as 40.
                        if (level > pointsNeeded)
                        {
                            if ((ft.Capabilities.HasCapability(CapabilityType.ResearchNexus) && (level - pointsNeeded > pointsNeeded / 4)) ||
                                (ft.Capabilities.HasCapability(CapabilityType.ResearchCenter) && (level - pointsNeeded > pointsNeeded / 3)))
                            {
                                continue;
                            }
                            level = pointsNeeded;
                        }
                        float value = level * areaValue[i];
                        if (value > 0)
                        {
                            RequestBuildFacilities rr = new RequestBuildFacilities(pos, ft, 1, value, false);
                            rr.MaxDistance = 5000;
                            rr.WithinDistance = rr.MaxDistance;
                            requests.Add(rr);
                        }
                    }
                }
            }

            return requests;
        }

        public void AllocateResearch()
        {
            float[] costsPerTurn;
            // The out argument receives the per-area research points from functioning facilities,
            // not costs, and the returned cost array is not kept. Below, a zero entry therefore
            // means the area has no points of its own.
            CalcCostPerResearchTurn(out costsPerTurn);
            // Set when some area already has an item that either runs only on general points (no
            // own points) or has a general-pool proportion above zero.
            bool researchingAllWithSomething = false;
            for (int i = 0; i < 8; i++)
            {
                if (player.Research[i].CurrentItem != null)
                {
                    if (costsPerTurn[i] == 0)
                    {
                        researchingAllWithSomething = true;
                    }
                    else if (player.Research[i].Proportion > 0)
                    {
                        researchingAllWithSomething = true;
                    }
                }
            }

            // if any are set to zero wait
            // note this won't necessarily continue waiting forever
            // if we're broke we won't fund research but then again we won't get an income
            float bestMatch = 0;
            TechnologyItem bestAllRes = null;
            int bestIndex = 0;
            string info = null;
            for (int i = 0; i < 8; i++)
            {
                ResearchArea ra = player.Research[i];
                if (ra.CurrentItem == null)
                {
                    // An idle area with no own points waits while another area is already running
                    // on the general pool or holds a proportion of it.
                    if ( (costsPerTurn[i] == 0) && researchingAllWithSomething)
                    {
                        continue;
                    }
                    // Skunkworks does not pick from the ranked list: when it has own points,
                    // ResearchArea starts a new skunkworks item and an order announces it; without
                    // own points, nothing happens here.
                    if( i == 7)
                    {
                        if(player.Research[i].CurrentItem == null && costsPerTurn[i] != 0 
                            && aiPlayer.OrderOnThisMachine())
                        {
                            ResearchArea.StartNewSkunkworksItem(player, costsPerTurn[i]);
                            ResearchInstance ri = player.Research[7].CurrentItem;
                            if (ri != null)
                            {
                                Order.AddNewSkunkworksItem(player, ri.Item);
                                Monitor.AddAIInfo("Research\\Started " + ri.Item.Name, GetBestResearchItemDebug(i));
                            }
                        }
                    }
                    else
                    {
                        TechnologyItem ti = GetBestResearchItem(i);
                        if (ti != null)
                        {
                            // Areas with their own points start their best item at once; areas
                            // without them only compete, by value per point, for the single
                            // general-pool start below.
                            if (costsPerTurn[i] != 0)
                            {
                                if (aiPlayer.OrderOnThisMachine())
                                {
                                    player.Research[i].SetCurrentItem(ti);
                                    Order.AddStartTechResearchOrder(player, i, ti);
                                    Monitor.AddAIInfo("Research\\Started " + ti.Name, GetBestResearchItemDebug(i));
                                }
                            }
                            else
                            {
                                /* If we only have one thing in research and we're not in the general pool and that thing 
                                 * is the best thing presently researched then a no brainer hold off and set general pool to 100%
                                 * But what if the current project is very costly and other projects will be concluded much more
                                 * quickly? Obviously set one of the pools to 100% to adopt the new project*/
                                float priorityOfNew = PriorityToStartItem(ti, i);
                                // Among idle areas with no own points, the best value-per-point
                                // item is picked.
                                if (priorityOfNew > bestMatch)
                                {
                                    bestMatch = priorityOfNew;
                                    bestAllRes = ti;
                                    bestIndex = i;
                                }
                                info = info + GetBestResearchItemDebug(i) + "\n\r";
                            }
                        }
                    }
                }
            }

            // limitation: if we're already in a general pool we won't invest in a project not in a general
            // if we don't do this then needs to check we weren't already in the general pool
            // in which case switch it to the new pool
            if (bestAllRes != null && !researchingAllWithSomething && aiPlayer.OrderOnThisMachine())
            {
                // At most one idle area with no own points is started per call, and only when no
                // other area is already using the general pool.
                player.Research[bestIndex].SetCurrentItem(bestAllRes);
                Monitor.AddAIInfo("Research\\Started GR " + bestAllRes.Name, info);
                Order.AddStartTechResearchOrder(player, bestIndex, bestAllRes);
            }

            // Human players who do not auto-manage keep their own general-pool proportions.
            if (player.AutoManageResearch || !player.Human)
            {
                AllocateGeneralResearchPoints(costsPerTurn);
            }
        }

        public void SelectResearchItem(ResearchArea rArea, int areaIndex)
        {
            // Picks by the same value-per-point rule as the automatic starts, but only sets the
            // item locally and issues no order.
            TechnologyItem ti = GetBestResearchItem(areaIndex);
            if (ti != null)
            {
                player.Research[areaIndex].SetCurrentItem(ti);
            }
        }

        private TechnologyItem GetBestResearchItem(int areaIndex)
        {
            List<TechnologyItem> tis = TechnologyItem.GetAvailableItems(player, areaIndex);
            // Ranks items by PriorityToStartItem, i.e. value per research point; callers treat a
            // null result as nothing to start.
            TechnologyItem ti = AIUtils.FindBestMax(tis, x => PriorityToStartItem(x, areaIndex));

            return ti;
        }

        private string GetBestResearchItemDebug(int areaIndex)
        {
            string s = "";
            List<TechnologyItem> tis = TechnologyItem.GetAvailableItems(player, areaIndex);
            foreach (TechnologyItem ti in tis)
            {
                float f = ValueToOwn(ti);
                float p = ti.PointsNeeded(player, areaIndex);
                string next = ti.Name + "\t Value " + f + "\t Points " + p + "\t Ratio " + (f / p).ToString() + "\r\n";
                s = s + next;
            }
            return s;
        }

        public float CostToDevelopItem(TechnologyItem ti)
        {
            float[] pointsAvailable;
            // Here the return value holds the per-area costs and the out parameter the points, and
            // both are passed to the workhorse overload.
            float[] costsPerTurn = CalcCostPerResearchTurn(out pointsAvailable);

            float earliest = CostToDevelopItem(ti, pointsAvailable, costsPerTurn);
            return earliest;
        }

        public float ValueToOwn(TechnologyItem ti)
        {
            float value = 0;
            int numColPlans = aiPlayer.PopulationManager.NumColonizationPlans;
            bool needToExpand = false;
            // Fewer than two colonization plans counts as needing to expand, which switches on
            // extra modifiers for colony founding and wormhole capabilities.
            if (numColPlans < 2)
            {
                needToExpand = true;
            }

            foreach(Capability cap in ti.Capabilities)
            {
                value += ValueCapability(cap, needToExpand);
            }

            foreach (ProductionItem item in ti.LeadsToItem)
            {
                value += ValueItem(item, needToExpand);
            }

            // Each follow-on technology not yet owned adds a third of its own full value, itself
            // computed through its follow-ons. Example: capabilities worth 10, items worth 20 and
            // one unowned follow-on worth 30 give 10 + 20 + 9.9 = 39.9.
            foreach (TechnologyItem eti in ti.LeadsToTech)
            {
                if (!player.HasTechnology(eti))
                {
                    value += (ValueToOwn(eti) * 0.33f);
                }
            }

            if (TechHints.TryGetValue(ti.Name, out float hv))
            {
                value += hv;
            }

            // A zero total is raised to 1 so the item can still become an area's best in
            // CalcGetResearchAreaValues, where best starts at 0; negative totals pass through
            // unchanged.
            if (value == 0)
            {
                value = 1;
            }

            return value;
        }

        public float ValueItem(ProductionItem pi, bool needToExpand)
        {
            float value;

            // Facilities count only through their capabilities. Other items start from their
            // construction cost, multiplied by 5 when they have no capabilities or by 2 when they
            // do. Example: a cost of 100 gives 500 without capabilities, or 200 plus the
            // capability values with them.
            if (pi is FacilityType)
            {
                value = 0;
            }
            else
            {
                value = pi.ConstructionCost;
                if (pi.Capabilities.Count == 0)
                {
                    // need to make it visible if one has no actualy benefit (Give Tax credit, subsdtize science, increase supporrt level)
                    value *= 5;
                }
                else
                {
                    // because if it has an actual advantage over conventional systems
                    // train it to use it
                    value *= 2;
                }

                if (pi is ShipType si)
                {
                    value += ShipTypeHintValues(si);
                }

            }

            foreach (Capability cap in pi.Capabilities)
            {
                value += ValueCapability(cap, needToExpand);
            }

            // Halved when the item costs more than twice last turn's total income and also more
            // than the cash in hand.
            if (pi.ConstructionCost > 2 * player.IncomeLastTurn.Total && pi.ConstructionCost > player.Money)
            {
                value /= 2; // only use it for defence not an attack ship
            }
            return value;
        }

        private float ShipTypeHintValues(ShipType si)
        {
            float v = 0;
            // Ships costing under 500 are scored with the SmallShip hint keys and others with the
            // Ship keys; every role is rated at slow speed.
            if (si.ConstructionCost < 500)
            {
                v += GetRoleHintValue("SmallShip GroundAttack", si, ShipCategory.GroundAttack, ShipSpeedCategory.Slow);
                v += GetRoleHintValue("SmallShip AirAttack", si, ShipCategory.AirAttack, ShipSpeedCategory.Slow);
                v += GetRoleHintValue("SmallShip AirCombat", si, ShipCategory.AirCombat, ShipSpeedCategory.Slow);
            }
            else
            {
                v += GetRoleHintValue("Ship GroundAttack", si, ShipCategory.GroundAttack, ShipSpeedCategory.Slow);
                v += GetRoleHintValue("Ship AirAttack", si, ShipCategory.AirAttack, ShipSpeedCategory.Slow);
                v += GetRoleHintValue("Ship AirCombat", si, ShipCategory.AirCombat, ShipSpeedCategory.Slow);
            }

            return v;
        }

        private float GetRoleHintValue(string hintName, ShipType si, ShipCategory shipCategory, ShipSpeedCategory speed)
        {
            float value;

            // The result is the ship's power for the role times the matching hint; no positive
            // power, or no such hint, gives 0.
            value = PolicyManager.GetShipPowerValue(si, shipCategory, speed);
            if (value > 0f)
            {
                bool got = TechHints.TryGetValue(hintName, out float hintValue);
                if (got)
                {
                    value *= hintValue;
                    return value;
                }
            }

            return 0f;
        }

        private float[] CalcCostPerResearchTurn(out float[] pointsAvailable)
        {
            // Nine slots: areas 0 to 7 plus the general pool at 8. A facility with several
            // research capabilities adds its level to each of those areas, and adds its full
            // upkeep plus a twentieth of its construction cost to each of their costs. Facilities
            // that are not functioning count for neither.
            pointsAvailable = new float[9];
            float[] costsPerTurn = new float[9];

            foreach (Colony col in Colony.ColoniesOf(player))
            {
                foreach (Facility fac in col.Facilities)
                {
                    if (fac.Functioning)
                    {
                        for (int i = 0; i < ResearchArea.ResearchCapabilities.Length; i++)
                        {
                            int level = fac.CapabilityLevel(ResearchArea.ResearchCapabilities[i]);
                            if (level > 0)
                            {
                                pointsAvailable[i] += level;
                                costsPerTurn[i] += fac.Upkeep + (fac.FacilityType.ConstructionCost / 20);
                            }
                        }
                    }
                }
            }

            return costsPerTurn;
        }

        /// <summary>
        /// workhorse for cost assessment.
        /// </summary>
        private float CostToDevelopItem(TechnologyItem ti, float[] pointsAvailable, float[] costsPerTurn)
        {
            // Cost of spending points in an area: the number of turns is the points divided by own
            // plus general points, rounded up, and each turn charges both the area's cost and the
            // general pool's cost. Example: 100 points with 30 own and 20 general points take 2
            // turns, so costs of 10 and 5 give 30. With no points at all the cost is
            // float.MaxValue.
            var costCalc = new CostDelegate(
                (int ra, int points) =>
                {
                    float cost = float.MaxValue;                // default is infinite cost
                    float earliestInArea = pointsAvailable[ra] + pointsAvailable[8];
                    if (earliestInArea > 0)
                    {
                        int ect = Utils.DivideRoundingUp(points, earliestInArea);
                        cost = (ect * costsPerTurn[ra]) + (ect * costsPerTurn[8]);
                    }
                    return cost;
                });

            // Picks the development option whose area makes it cheapest, using costCalc.
            var cheapestOption = new CheapestOptionDelegate(
                (TechnologyItem tech) => 
                {
                    return AIUtils.FindBestMin(tech.DevelopmentOptions, (TechnologyItem.DevelopmentOption op) =>
                    {
                        return costCalc(op.AreaIndex, op.PointsRequired);
                    });
                });

            float result = 0;

            // Follows a single chain. After paying for the current tech's cheapest option, it
            // moves to that option's prerequisite with the lowest cost of its own, so only that
            // one prerequisite is added at each step. The walk ends when no prerequisite is
            // returned.
            TechnologyItem current = ti;
            while (current != null)
            {
                TechnologyItem.DevelopmentOption develop = cheapestOption(current);
                if (develop == null)
                {
                    // this tech can never be developed with this player lineage without acquiring a leader
                    return float.MaxValue;
                }
                else
                {
                    result += costCalc(develop.AreaIndex, develop.PointsRequired);
                    List<TechnologyItem> prerequisites = develop.Prerequisites;
                    current = AIUtils.FindBestMin(prerequisites, (TechnologyItem pre) => 
                    {
                        TechnologyItem.DevelopmentOption op = cheapestOption(pre);
                        if( op == null)
                        {
                            return float.MaxValue;
                        }
                        else
                        {
                            return costCalc(op.AreaIndex, op.PointsRequired);
                        }
                    });
                }
            }
            return result;
        }
        
        private float ValueCapability(Capability cap, bool needToExpand)
        {
            /* PolicyManager sets the base and level multipliers to zero for things that we don't evaluate here
                * if those things are in a tech then they're considered and this is a bug. At least from a development point
                * of view though it is nice to have them roll through this logic - it could always have a special pass that 
                * check they're zero before coming here*/
            float value = 0;
            int count = 0;
            CapabilityType capType = cap.Ability;
            int capIndex = capType.Index;
            int capLevel = cap.Level;
            // FoundColony counts free, valid planets in range that this race founds at exactly the
            // capability's level. Having none in range, having more than two, and needing to
            // expand each apply their own multiplier to the base value.
            if (capType == CapabilityType.FoundColony)
            {
                value = CapBaseValues[capIndex];
                count = CountPlanetsInRangeNeedLevel(cap.Level);

                if (count == 0)
                {
                    value *= CapCustomModifiers1[capIndex]; // modifier for first colonized planet at the needed level
                }

                if (count > 2)
                {
                    value *= CapCustomModifiers2[capIndex]; // penalty for already having sufficient colonized planets
                }

                if (needToExpand)
                {
                    value *= CapCustomModifiers3[capIndex]; // bonus for needing to expand
                }
            }
            else if (capType == CapabilityType.Teleport)
            {
                // Example: with 4 colonies and level 2 the value is base + 2 × level multiplier +
                // 3 × modifier 1; a single colony adds no bonus.
                foreach (Colony col in Colony.ColoniesOf(player))
                {
                    count++; //colony count for determining extra bonus
                }
                value = CapBaseValues[capIndex] + (CapLevelMultipliers[capIndex] * capLevel);
                value += (Math.Max(0, count - 1) * CapCustomModifiers1[capIndex]); // extra bonus for shipyards should toe this line
            }
            else if (capType == CapabilityType.DustNavigation)
            {
                // Sums the values of the colonies lying in dust, multiplies by modifier 1 and then
                // by level + 1, and adds the base. Example: two dusty colonies worth 10 and 5,
                // with modifier 2 and level 1, give 15 × 2 × 2 + base = 60 + base.
                foreach (Colony col in Colony.ColoniesOf(player))
                {
                    if (Game.sMap.GetDustLevel(col.Pos) != 0)
                    {
                        value += PolicyManager.ValueOfColony(col);
                    }
                }
                value = value * CapCustomModifiers1[capIndex];  // bonus for actually having colonies in the dust
                value = value * (capLevel+1);
                value = value + CapBaseValues[capIndex];
            }
            else if (capType == CapabilityType.DiscoverWormholes)
            {
                value = CapBaseValues[capIndex]+ (CapLevelMultipliers[capIndex] * capLevel);
                if (needToExpand)
                {
                    value = value * CapCustomModifiers1[capIndex];
                }
            }
            else if (capType == CapabilityType.UseWormholes)
            {
                // Counts wormholes of exactly this level with at least one mouth known; if there
                // are none, the value is 0 whatever the base.
                foreach (Wormhole w in Game.sMap.Wormholes)
                {
                    if (w.Level == cap.Level)
                    {
                        if (player.WormholeMouthKnown(w, 0) || player.WormholeMouthKnown(w, 1))
                        {
                            count++;
                        }
                    }
                }
                value = count * CapBaseValues[capIndex];
                if (needToExpand)
                {
                    value = value * CapCustomModifiers1[capIndex]; // bonus for not having wormholes yet
                }
            }
            else if (capType == CapabilityType.BioDefence)
            {
                // Quartered when the player already has BiologicalImmunity.
                value = CapBaseValues[capIndex] + (capLevel * CapLevelMultipliers[capIndex]);
                if (player.Capabilities.HasCapability(CapabilityType.BiologicalImmunity))
                {
                    value = value / 4;
                }
            }
            else
            {
                value = CapBaseValues[capIndex] + (capLevel * CapLevelMultipliers[capIndex]);
            }

            return value;
        }

        int CountPlanetsInRangeNeedLevel(int level)
        {
            int count = 0;
            foreach (Star star in AIHelper.StarsInRange(player))
            {
                // Only valid planets with no colony count, and their founding level for the
                // player's habitat must equal the given level exactly.
                if (star.planetType.isValid && Colony.GetColonyAt(star.Pos) == null)
                {
                    if (star.planetType.GetFoundingLevel(player.Race.Habitat) == level)
                    {
                        count++;  // for teleporting and research
                    }
                }
            }
            return count;
        }

        void CalcGetResearchAreaValues()
        {
            try
            {
                // Fresh arrays each turn. If any later step throws, the catch swallows the
                // exception and the arrays keep whatever was filled before the failure, with the
                // rest left at zero or null.
                totals = new float[8];
                best = new float[8];
                bestItem = new TechnologyItem[8];
                totalPoints = new int[8];
                pointsNeeded = new int[9];
                areaValue = new float[9];

                int[] pointsPerTurn = ResearchArea.GetRawResearchCapabilities(player);
                float[] researchSaving = new float[8];
                // totalPointsDeep holds the points each area has, which are compared below with
                // the points it needs.
                float[] totalPointsDeep = ResearchArea.CalculateFinalReseachPoints(player, pointsPerTurn, researchSaving);

                for (int i = 0; i < 8; i++)
                {
                    // Copies the available list so the current item can be added without altering
                    // the source, which lets an ongoing project count toward its area.
                    List<TechnologyItem> tis = new List<TechnologyItem>(TechnologyItem.GetAvailableItems(player, i));
                    if (player.Research[i].CurrentItem != null)
                    {
                        tis.Add(player.Research[i].CurrentItem.Item);
                    }
                    foreach (TechnologyItem ti in tis)
                    {
                        float value = ValueToOwn(ti);
                        float initial = ti.PointsNeeded(player, i);
                        totals[i] += value;
                        totalPoints[i] += (int)initial;
                        if (value > best[i])
                        {
                            best[i] = value;
                            bestItem[i] = ti;
                        }
                    }
                }

                float rp = aiPlayer.GlobalDirector.Strategy.ResearchRate;

                for (int i = 0; i < 8; i++)
                {
                    // The target is the remaining work scaled by ResearchRate, truncated to int.
                    int points = (int)(totalPoints[i] * rp);
                    pointsNeeded[i] = points;
                    // Shortfall fraction: (needed - have) / needed, or 0 when nothing is needed.
                    // Example: needed 100 and have 60 give 0.4; with totals 50 and best 20 the
                    // score is 0.4 × 60 = 24, which is then multiplied by ResearchRate and both
                    // preferences. Having more than needed makes the score negative, and it is
                    // clamped to 0 below.
                    float chanceInGeneral = points > 0 ? (points - totalPointsDeep[i]) / points : 0; // expect price rise withnin basket
                    float value = totals[i] + (best[i] / 2);
                    chanceInGeneral = chanceInGeneral * value;

                    chanceInGeneral = chanceInGeneral * rp;

                    chanceInGeneral = chanceInGeneral * randomResearchPrefs[i];
                    chanceInGeneral = chanceInGeneral * aiPlayer.GlobalDirector.Strategy.ResearchPrefs[i];

                    if (chanceInGeneral < 0)
                    {
                        chanceInGeneral = 0;
                    }
                    areaValue[i] = chanceInGeneral;
                    // Slot 8 tracks the best area score and the largest target, and both are taken
                    // before skunkworks receives its extra share below.
                    if (chanceInGeneral > areaValue[8])
                    {
                        areaValue[8] = chanceInGeneral;
                    }
                    if (points > pointsNeeded[8])
                    {
                        pointsNeeded[8] = points;
                    }
                }

                float newgeneral = 0;
                float machine = 0;
                for (int i = 0; i < 8; i++)
                {
                    if (i != 7) // exclude skunkworks
                    {
                        newgeneral += areaValue[i];
                        machine += pointsNeeded[i];
                    }
                }
                // Skunkworks (area 7) gets the average score and target of the other seven areas
                // on top of its own, with the score scaled by its two preferences.
                newgeneral = newgeneral / 7;
                newgeneral = newgeneral * randomResearchPrefs[7];
                newgeneral = newgeneral * aiPlayer.GlobalDirector.Strategy.ResearchPrefs[7];
                areaValue[7] += newgeneral;
                pointsNeeded[7] += (int)(machine / 7f);

                string se = "";
                for (int i = 0; i < 8; i++)
                {
                    se = se + ResearchArea.AreaNames[i]
                        + "Total " + totals[i] + "  Points " + totalPoints[i] + "\r\n";
                    if (bestItem[i] != null)
                    {
                        se = se + "    Best " + bestItem[i].Name + "   " + best[i] + "\r\n";
                    }
                    se = se + "    Needed " + pointsNeeded[i] + "    Have " + totalPointsDeep[i]
                        + "   New value " + areaValue[i] + "\r\n";
                }
                Monitor.AddAIInfo("Research\\Areas", se);

            }
            catch (Exception)
            {
            }
        }

        private void SetRandomResearchPreferences()
        {
            randomResearchPrefs = new float[8];
            for (int i = 0; i < randomResearchPrefs.Length; i++)
            {
                // Each area's multiplier is NextDouble shifted up by 0.5, and it stays fixed for
                // this manager from turn to turn.
                randomResearchPrefs[i] = (float)(Armada.GameRandom.NextDouble( ) + 0.5);
            }
        }

        /// <summary>
        /// eliminate facilities from the areas we don't plan to continue research in 
        /// </summary>
        private int DeleteUnNeededResearch()
        {
            // A frozen AI orders no removals.
            if (player.AIPlayer.Frozen)
            {
                return 0;
            }

            var savings = aiPlayer.FinanceManager.SavingsMode;
            int[] maxAreaPoints = new int[9];
            bool actualDeletion = false;
            for (int i = 0; i < 8; i++)
            {
                // An area with no remaining items is capped at zero, which makes all of its
                // facilities candidates for removal.
                if (totalPoints[i] == 0)
                {
                    maxAreaPoints[i] = 0;
                    continue;
                }
                // Savings mode sets each area's cap: Extreme gives 0, Deep half the target,
                // Moderate one and a half times the target, and otherwise the cap is unlimited.
                // Example: a target of 40 gives 20 under Deep and 60 under Moderate.
                switch (savings)
                {
                    case FinanceManager.SavingTypes.Extreme:
                        maxAreaPoints[i] = 0;
                        break;
                    case FinanceManager.SavingTypes.Deep:
                        maxAreaPoints[i] = pointsNeeded[i] / 2;
                        actualDeletion = true;
                        break;
                    case FinanceManager.SavingTypes.Moderate:
                        maxAreaPoints[i] = pointsNeeded[i] * 3 / 2;
                        actualDeletion = true;
                        break;
                    case FinanceManager.SavingTypes.None:
                    default:
                        maxAreaPoints[i] = int.MaxValue;
                        actualDeletion = true;
                        break;
                }
            }
            // actualDeletion stays false only when every area is either empty or under Extreme
            // savings, and then the general pool is capped at zero too. Otherwise the general pool
            // and skunkworks are both left uncapped, which replaces skunkworks' own cap.
            if(!actualDeletion)
            {
                // this means everyone else will be zeroed. 
                maxAreaPoints[8] = 0;
            }
            else
            {
                maxAreaPoints[8] = int.MaxValue;
                maxAreaPoints[7] = int.MaxValue;
            }

            int[] capabilities = ResearchArea.GetRawResearchCapabilities(player);
            List<Facility>[] fl = new List<Facility>[9];
            foreach(Colony col in Colony.ColoniesOf(player))
            {
                foreach (Facility fac in col.Facilities)
                {
                    foreach (Capability cf in fac.FacilityType.ResearchCapabilities)
                    {
                        int i = ((ResearchArea.ResearchCapabilityType)cf.Ability).Area;
                        // A facility becomes a candidate in an area whose cap is below the
                        // player's current raw points there, or is zero; a facility with several
                        // research capabilities can enter several lists.
                        if (maxAreaPoints[i] < capabilities[i] || maxAreaPoints[i] == 0)
                        {
                            if (fl[i] == null)
                            {
                                fl[i] = new List<Facility>();
                            }
                            fl[i].Add(fac);
                        }
                    }
                }
            }

            List<Facility> finalList = new List<Facility>();
            for (int i = 0; i < 9; i++)
            {
                if (fl[i] != null)
                {

                    CapabilityType areaCap = ResearchArea.ResearchCapabilities[i];
                    // Highest level first, so the cap is filled by the strongest facilities and
                    // the weaker ones are removed.
                    fl[i].Sort(delegate (Facility x, Facility y)
                    {
                        return Comparer<int>.Default.Compare(y.FacilityType.Level(areaCap), x.FacilityType.Level(areaCap));
                    });
                    foreach (Facility fac in fl[i])
                    {
                        int faclevel = fac.FacilityType.Level(ResearchArea.ResearchCapabilities[i]);
                        // A facility may be removed if the player is an AI, if its colony is
                        // auto-managed, or if it serves a regular area that has no items left and
                        // a zero cap.
                        bool okay = player.AI || fac.Colony.AutoManage.Enabled || (i != 8 && (totalPoints[i] == 0 && maxAreaPoints[i] == 0));
                        if (faclevel > maxAreaPoints[i] && okay != false)
                        {
                            finalList.Add(fac);
                        }
                        else
                        {
                            // Every facility that is not removed, including one that may not be
                            // removed, uses up the cap, which can then go negative. Example: a cap
                            // of 10 with removable levels 8, 5 and 3 keeps the 8, leaving 2, and
                            // removes the 5 and the 3.
                            maxAreaPoints[i] -= faclevel;
                        }
                    }
                }
            }
            // Returns the summed upkeep of all facilities chosen for removal; the removal orders
            // are only sent when OrderOnThisMachine is true.
            int upkeepSavings = 0;
            foreach (Facility fac in finalList)
            {
                upkeepSavings += fac.Upkeep;
                if (aiPlayer.OrderOnThisMachine())
                {
                    Order.AddRemoveBuildingOrder(player, fac);
                }
            }
            return upkeepSavings;
        }


        // this is needed for ai games running older saved games where
        // the new randomResearchPrefs values aren't set
        [System.Runtime.Serialization.OnDeserialized]
        void OnDeserialized(System.Runtime.Serialization.StreamingContext context)
        {
            if(randomResearchPrefs == null)
            {
                SetRandomResearchPreferences();
            }
        }

        /*
         * Allocation (as distinct from start) is done per turn for several reasons:
         * We want the player to be able to interrupt the values
         * the project being researched has determined by chance
         * might become wrong during changes players cause
         * e.g. a famous person (e.g. Darwin) is shot in the making
         * planetary invasions eliminate facilities that could otherwise house research
         * we lose money or gain money. We need to know which projects to defund
         *  which to prioritise in case we regain funds
         * for many other reasons as well
         * The basic idea is that if we've assigned an entire pool
         * to a project and another project is x times quicker than the one being
         * currently researched then all the research effort gets switched to the
         * new one.
         * This is a first version of what will hopefully become a solid and robust
         * approach in the future.
         * */
        void AllocateGeneralResearchPoints(float[] points)
        {
            // which stays -1 when no area gains from the general pool, and then every area's
            // proportion is set to 0.
            int which = -1;
            float bestChance = 0f;

            for (int i = 0; i < 8; i++)
            {
                ResearchArea ra = player.Research[i];
                if (ra.CurrentItem != null)
                {
                    ResearchInstance ri = ra.CurrentItem;
                    // Turns to finish using only own points versus own plus general points, each
                    // taken as 100 when its divisor is zero. Example: 120 points needed with 20
                    // own and 40 general points gives 6 turns against 2, so the chance is 4 times
                    // the item's value.
                    int months  = 100;
                    if (points[i] > 0)
                    {
                        months = Utils.DivideRoundingUp((double)(ri.PointsNeeded), points[i]);
                    }
                    int monthsGenPoints = 100;
                    if (points[i] + points[8] > 0)
                    {
                     monthsGenPoints = Utils.DivideRoundingUp((double)(ri.PointsNeeded), (points[i] + points[8]));
                    }

                    if (monthsGenPoints < months)
                    {
                        float chance = ( months - monthsGenPoints) * ValueToOwn(ri.Item);
                        if (chance > bestChance)
                        {
                            bestChance = chance;
                            which = i;
                        }
                    }
                }
            }

            for (int i = 0; i < 8; i++)
            {
                // When OrderOnThisMachine holds, the chosen area gets proportion 90 and all others
                // 0, each set locally and sent as an order.
                int val = (i == which) ? 90 : 0;
                if (aiPlayer.OrderOnThisMachine())
                {
                    player.Research[i].Proportion = val;
                    Order.AddSetResearchProportionOrder(player, i, val);
                }
            }
        }

        private float PriorityToStartItem(TechnologyItem ti, int areaIndex)
        {
            // Value per research point in this area; a higher result means more worth for the
            // effort spent.
            return ValueToOwn(ti) / ti.PointsNeeded( player, areaIndex);
        }

        /// <summary>
        /// separate value contribution because it is sometimes not appropriately zero when an actual effect should be considered
        /// </summary>
        public Dictionary<string, float> TechHints { get; private set; }

        /// <summary>
        /// Indexed by CapabilityType.Index; replaced by the strategy's arrays on every DoTurn.
        /// </summary>
        float[] CapBaseValues { get; set; } //CapabilityType.Types.Count elements
        float[] CapLevelMultipliers { get; set; } //CapabilityType.Types.Count elements
        float[] CapCustomModifiers1 { get; set; } //CapabilityType.Types.Count elements
        float[] CapCustomModifiers2 { get; set; } //CapabilityType.Types.Count elements
        float[] CapCustomModifiers3 { get; set; } //CapabilityType.Types.Count elements
    }
}

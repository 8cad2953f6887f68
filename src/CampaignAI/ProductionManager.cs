/*
 * Plans an empire's construction each turn by matching what its colonies can build against
 * requests gathered from the population, military, facility, research and global managers.
 * DoProduction first weighs items already sitting in production queues, removing unwanted ones for
 * computer players. It then lists each colony's buildable items that some request wants and
 * greedily picks the most valuable within construction and upkeep budgets. ColonyProductionRecord
 * simulates each colony's queue times and free facility slots, so every pick raises the delay of
 * later ones in that colony. Only items that can start this turn become real orders, after which
 * requesters are told to complete and monitor.
 */
using System;
using System.Collections.Generic;
using Armada2526.CoreTypes;
using Armada2526.CoreGame;
using Armada2526.Campaign;
using Armada2526.DebugAndTest;
using Cydato;

namespace Armada2526.CampaignAI
{
    [Serializable]
    internal class ProductionManager
    {
        protected AIPlayer aiPlayer;
        protected Player player;
        protected FinanceManager financeManager;

        /// <summary>
        /// Deserializing a Serializable type does not run field initializers, so these
        /// non-serialized per-turn lists are recreated in OnDeserialized; only the request list is
        /// saved with the object.
        /// </summary>
        [NonSerialized]
        private List<AIProductionItem> _productionList = new List<AIProductionItem>();
        private List<IProductionRequest> _productionRequests = new List<IProductionRequest>();
        [NonSerialized]
        private List<AIProductionItem> _allocatedForProduction = new List<AIProductionItem>();
        [NonSerialized]
        private List<ColonyProductionRecord> _colonyProductionRecords = new List<ColonyProductionRecord>();

        public ProductionManager(AIPlayer aip)
        {
            aiPlayer = aip;
            player = aip.Player;
            financeManager = aip.FinanceManager;
        }
        private List<AIProductionItem> ProductionList
        {
            get { return _productionList; }
        }
        private List<IProductionRequest> ProductionRequests
        {
            get { return _productionRequests; }
        }
        private List<AIProductionItem> AllocatedForProduction
        {
            get { return _allocatedForProduction; }
        }
        private List<ColonyProductionRecord> ColonyProductionRecords
        {
            get { return _colonyProductionRecords; }
        }

        /// <summary>
        /// Requires AIPlayer.Current to be this manager's player, because GetProductionRequests
        /// reads the managers through it. For a local human, or a human in a PBEM game, the work is
        /// wrapped between SwitchToImmediateOrders and ExecuteOrders. In PBEM the orders are also
        /// cleared before reverting.
        /// </summary>
        public void DoProduction()
        {
            bool doOrders = false;
            if (player.LocalHuman || Game.MultiplayerType == Game.GameType.PBEM && player.Human)
            {
                doOrders = true;
            }
            if (doOrders)
            {
                Order.SwitchToImmediateOrders();
            }
            // All four lists are rebuilt from scratch on each call, so nothing planned last turn
            // carries over.
            ProductionRequests.Clear();
            ProductionList.Clear();
            ColonyProductionRecords.Clear();
            AllocatedForProduction.Clear();

            GetProductionRequests();
            foreach (IProductionRequest ipr in ProductionRequests)
            {
                ipr.ReInitialize(true);
            }
            // Items already queued are weighed first, so requesters account for them before any
            // new item is chosen.
            AllocateItemsInProduction();
            AllocateProduction();
            // Discards the queue times and slot counts accumulated while planning, returning each
            // record to the colony's real state before orders go out.
            foreach (ColonyProductionRecord cpr in ColonyProductionRecords)
            {
                cpr.ReInit();
            }
            if (aiPlayer.OrderOnThisMachine())
            {
                foreach (AIProductionItem api in AllocatedForProduction)
                {
                    api.UpdateDelay();
                    // Only allocations that can start within the coming turn are ordered; later
                    // ones served only as planning reservations.
                    if (api.Delay < 1)
                    {
                        api.OrderProduction();
                    }
                }
            }
            foreach (IProductionRequest ipr in ProductionRequests)
            {
                ipr.ProductionComplete();
            }
            foreach (IProductionRequest ipr in ProductionRequests)
            {
                ipr.Monitor();
            }
            foreach (IProductionRequest ipr in ProductionRequests)
            {
                ipr.ReInitialize(true);
            }
            
            if (doOrders)
            {
                Order.ExecuteOrders(true);
                if (Game.MultiplayerType == Game.GameType.PBEM)
                {
                    Order.ClearOrders();
                }
                Order.RevertToNormalOrders();
            }
        }
        /// <summary>
        /// Sets AIPlayer.Current to this player and leaves it set. Every request interested in the
        /// finished item is notified, with the flag true only for the most interested one.
        /// </summary>
        public void ItemProduced(Colony c, ProductionQueue pq, ProductionQueueItem pi)
        {
            AIPlayer.Current = aiPlayer;
            ColonyProductionRecord cpr = new ColonyProductionRecord(c);
            AIProductionItem api = new AIProductionItem(pq, pi, cpr);

            foreach (IProductionRequest ipr in ProductionRequests)
            {
                ProductionInterest pint = ipr.IsInterested(api);
                if (pint != null)
                    api.ProductionInterests.Add(pint);
            }
            if (api.ProductionInterests.Count > 0)
            {
                IProductionRequest mir = api.MostInterestedRequester;
                foreach (ProductionInterest pi2 in api.ProductionInterests)
                {
                    pi2.Requester.ItemProduced(api, pi2.Requester == mir);
                }
            }
        }
        public bool CanBuildAnywhere(ProductionItem pi)
        {
            foreach (Colony c in Colony.ColoniesOf(player))
            {
                if (c.CanProduce(pi))
                    return true;

            }
            return false;
        }
        /// <summary>
        /// Asks whether any current request would want this facility's type at the facility's
        /// colony. AIPlayer.Current is swapped in for the checks and the previous value is restored
        /// afterwards.
        /// </summary>
        public bool CapturedFaciltySatisfiesRequest(Facility f)
        {
            bool capturedFaciltySatisfiesRequest = false;
            AIPlayer old = AIPlayer.Current;
            AIPlayer.Current = aiPlayer;

            ColonyProductionRecord cpr = new ColonyProductionRecord(f.Colony);
            AIProductionItem api = new AIProductionItem((ProductionItem)f.FacilityType, cpr);

            foreach (IProductionRequest ipr in ProductionRequests)
            {
                ProductionInterest pint = ipr.IsInterested(api);
                if (pint != null)
                {
                    capturedFaciltySatisfiesRequest = true;
                    break;
                }
            }
            AIPlayer.Current = old;
            return capturedFaciltySatisfiesRequest;
        }

        private void AllocateProduction()
        {
            CreateProductionItemList();
            AllocateProductionItems();
        }
        private void CreateProductionItemList()
        {
            foreach (Colony c in Colony.ColoniesOf(player))
            {
                ColonyProductionRecord cpr = new ColonyProductionRecord(c);
                ColonyProductionRecords.Add(cpr);

                List<ProductionItem> itemList = c.GetConstructableItems(ProductionItem.ProductionCategory.Facility);
                AddItemsFromList(cpr, itemList, ProductionItem.ProductionCategory.Facility);

                itemList = c.GetConstructableItems(ProductionItem.ProductionCategory.Ship);
                AddItemsFromList(cpr, itemList, ProductionItem.ProductionCategory.Ship);

                itemList = c.GetConstructableItems(ProductionItem.ProductionCategory.Defence);
                AddItemsFromList(cpr, itemList, ProductionItem.ProductionCategory.Defence);

                itemList = c.GetConstructableItems(ProductionItem.ProductionCategory.GroundUnit);
                AddItemsFromList(cpr, itemList, ProductionItem.ProductionCategory.GroundUnit);
            }
        }

        /// <summary>
        /// Value function used by FindBestMax to rank items already in production.
        /// </summary>
        static AIUtils.PriorityDelegate<AIProductionItem> calPri = (AIProductionItem x) => { return x.CalculateValue(); };
        /// <summary>
        /// Greedy allocator. Each pass scans all candidates, skips those that break a slot or
        /// budget rule, and allocates the one with the highest positive value, then charges the
        /// budgets and updates interests. Items valued at zero or less are never chosen. The loop
        /// ends only when no candidate qualifies, which relies on budgets falling and requesters
        /// losing interest as allocations are made.
        /// </summary>
        private void AllocateProductionItems()
        {
            // Local copies, so spending here does not alter the finance manager's figures.
            int constructionBudget = financeManager.ConsturctionBudget;
            int upkeepIncreaceBudget = financeManager.UpkeepIncreaseBudget;
            while (true)
            {
                AIProductionItem best = null;
                float bestValue = 0f;
                foreach (AIProductionItem api in ProductionList)
                {
                    if (api.Item.Category == ProductionItem.ProductionCategory.Facility)
                    {
                        FacilityType ft = api.Item as FacilityType;
                        // A new facility needs a free slot in the simulated record, and a new
                        // production facility also needs room for a production building; upgrades
                        // skip both checks.
                        if (ft.Upgrades == null && api.ColonyRecord.FacilitySlots == 0 ||
                            ft.Upgrades == null && ft.DoesProduction && !api.ColonyRecord.Colony.SpaceToAddProductionBuilding(true))
                        {
                            continue;
                        }
                    }
                    if (api.StartThisTurn)
                    {
                        // Items that could start now must fit the remaining construction budget
                        // and have upkeep within the remaining upkeep budget.
                        if (((player.Human && api.Cost > constructionBudget) || api.Cost > constructionBudget) ||
                            !(api.ColonyRecord.Colony.Upkeep(api.Item) <= upkeepIncreaceBudget))
                        {
                            continue;
                        }
                    }
                    else
                    {
                        // Delayed items are tested on upkeep only, scaled through OffsetForFuture
                        // for their delay in turns.
                        if (financeManager.OffsetForFuture(api.ColonyRecord.Colony.Upkeep(api.Item), (int)api.Delay)
                            > upkeepIncreaceBudget)
                        {
                            continue;
                        }
                    }
                    float v = api.CalculateValue();
                    if (v > bestValue)
                    {
                        bestValue = v; best = api;
                    }
                }
                if (best == null)
                {
                    return;
                }
                else
                {
                    // A fresh copy is recorded so that best can stay a candidate and be picked
                    // again while requests still want it.
                    AIProductionItem newAPI = new AIProductionItem(best.Item, best.ColonyRecord);
                    AllocatedForProduction.Add(newAPI);
                    // Delay is truncated, so 0.6 turns counts as 0 and the full cost and upkeep
                    // are charged. A delay of 2.5 becomes 2, and both amounts are passed through
                    // OffsetForFuture.
                    int delay = (int)best.Delay;
                    if (delay == 0)
                    {
                        constructionBudget -= best.Cost;
                        upkeepIncreaceBudget -= best.ColonyRecord.Colony.Upkeep(best.Item);
                    }
                    else
                    {
                        constructionBudget -= financeManager.OffsetForFuture(best.Cost, delay);
                        upkeepIncreaceBudget -= financeManager.OffsetForFuture(best.ColonyRecord.Colony.Upkeep(best.Item), delay);
                    }
                    // Books the item on the colony's fastest queue, lengthening its projected time
                    // and using a slot for a new facility. It then refreshes the delay of every
                    // candidate at that colony, so later picks see the busier queue.
                    best.ColonyRecord.AddItemForProduction(best.Item);
                    foreach (AIProductionItem api in ProductionList)
                    {
                        if (api.ColonyRecord == best.ColonyRecord)
                        {
                            api.UpdateDelay();
                        }
                    }
                    IProductionRequest mir = best.MostInterestedRequester;
                    foreach (ProductionInterest pi in best.ProductionInterests)
                    {
                        pi.Requester.InformAllocated(best, pi.Requester == mir);
                    }
                    // Update Interests
                    List<IProductionRequest> reqs = new List<IProductionRequest>();
                    foreach (ProductionInterest pi in best.ProductionInterests)
                    {
                        reqs.Add(pi.Requester);
                    }
                    // Interests are re-queried after the requesters were informed. A requester
                    // that is no longer interested drops out, and an item nobody wants leaves the
                    // candidate list.
                    best.ProductionInterests.Clear();
                    foreach (IProductionRequest pr in reqs)
                    {
                        ProductionInterest pint = pr.IsInterested(best);
                        if (pint != null)
                        {
                            best.ProductionInterests.Add(pint);
                        }
                    }
                    if (best.ProductionInterests.Count == 0)
                    {
                        ProductionList.Remove(best);
                    }
                }
            }
        }
        /// <summary>
        /// For human players, the colony's auto-manage switches decide whether this category may be
        /// built at all; computer players skip those checks. An item becomes a candidate only if
        /// some colony queue can make it and at least one request is interested. New facilities,
        /// but not upgrades, also need free space.
        /// </summary>
        private void AddItemsFromList(ColonyProductionRecord c, List<ProductionItem> itemList, ProductionItem.ProductionCategory productionCategory)
        {
            Colony.AutoManager autoManager;
            if (player.Human)
            {
                autoManager = c.Colony.AutoManage;
                if (!autoManager.Enabled)
                {
                    return;
                }
                if (productionCategory == ProductionItem.ProductionCategory.Defence && !autoManager.BuildDefences)
                {
                    return;
                }
                if (productionCategory == ProductionItem.ProductionCategory.Facility && !autoManager.BuildFacilities)
                {
                    return;
                }
                if (productionCategory == ProductionItem.ProductionCategory.GroundUnit && !autoManager.BuildGroundUnits)
                {
                    return;
                }
                if (productionCategory == ProductionItem.ProductionCategory.Ship && !autoManager.BuildShips)
                {
                    return;
                }
            }
            foreach (ProductionItem pi in itemList)
            {
                if (productionCategory == ProductionItem.ProductionCategory.Facility &&
                    !c.Colony.SpaceToAddFacility(true) && (pi as FacilityType).Upgrades == null)
                {
                    continue;
                }
                if (!c.Colony.HasProductionQueueToProduce(pi, true))
                {
                    continue;
                }
                AIProductionItem api = new AIProductionItem(pi, c);
                foreach (IProductionRequest ipr in ProductionRequests)
                {
                    ProductionInterest pint = ipr.IsInterested(api);
                    if (pint != null)
                        api.ProductionInterests.Add(pint);
                }
                if (api.ProductionInterests.Count > 0)
                {
                    ProductionList.Add(api);
                }
            }
        }
        /// <summary>
        /// Weighs what is already queued in functioning queues. Unpaid items, and paid items that
        /// no request wants, are set aside as unwanted. Wanted items are reported to their
        /// requesters in order of value, highest first, using interests found before any of them
        /// was reported. For computer players ordering on this machine, each unwanted item is
        /// logged, and it is removed from its queue if it is unpaid or if at least half its
        /// production time remains.
        /// </summary>
        private void AllocateItemsInProduction()
        {
            List<AIProductionItem> itemsInProduction = new List<AIProductionItem>();
            List<AIProductionItem> updateList = new List<AIProductionItem>();
            foreach (Colony c in Colony.ColoniesOf(player))
            {
                // This record is attached only to the items built here and is not added to
                // ColonyProductionRecords.
                ColonyProductionRecord cpr = new ColonyProductionRecord(c);

                foreach (ProductionQueue pq in c.ProductionQueueList)
                {
                    if (pq.Functioning)
                    {
                        foreach (ProductionQueueItem pqi in pq)
                        {
                            AIProductionItem api = new AIProductionItem(pq, pqi, cpr);
                            // Delay here is the queue's own time until this entry starts.
                            api.Delay = pq.TimeUntilProductionStarts(pqi);
                            if (!pqi.PaidFor)
                            {
                                updateList.Add(api);
                                continue;
                            }
                            foreach (IProductionRequest ipr in ProductionRequests)
                            {
                                ProductionInterest pint = ipr.IsInterested(api);
                                if (pint != null)
                                    api.ProductionInterests.Add(pint);
                            }
                            if (api.ProductionInterests.Count > 0)
                            {
                                itemsInProduction.Add(api);
                            }
                            else
                            {
                                updateList.Add(api);
                            }
                        }
                    }
                }
            }
            while (itemsInProduction.Count > 0)
            {
                AIProductionItem best = AIUtils.FindBestMax(itemsInProduction, calPri);
                        
                if (best == null)
                    break;

                IProductionRequest mir = best.MostInterestedRequester;
                foreach (ProductionInterest pi in best.ProductionInterests)
                {
                    pi.Requester.InformAllocated(best, pi.Requester == mir);
                }
                itemsInProduction.Remove(best);
            }
            // Anything left because FindBestMax returned null joins the unwanted items.
            updateList.AddRange(itemsInProduction);

            if (!player.Human && aiPlayer.OrderOnThisMachine())
            {
                foreach (AIProductionItem api in updateList)
                {
                    string line = api.Item.Name + " at " + api.ColonyRecord.Colony.Name;
                    bool stopIt = false;
                    ProductionQueueItem pqi = api.ProductionQueueItem;
                    // With ProductionTime 10, a TimeLeft of 5 meets the half and is stopped, while
                    // a TimeLeft of 4 is left to finish.
                    if (!pqi.PaidFor)
                    {
                        stopIt = true;
                    }
                    else if (pqi.TimeLeft >= (pqi.ProductionTime / 2f))
                    {
                        stopIt = true;
                    }
                    if (stopIt)
                    {
                        Order.AddRemoveFromProductionQueueOrder(api.ColonyRecord.Colony, api.ProductionQueue.UniqueID,
                            api.ProductionQueueItem.UniqueID);
                        if (!pqi.PaidFor)
                        {
                            line += " ----- Not Paid For";
                        }
                        else
                        {
                            line += " ---- Production Stopped";
                        }
                    }
                    Monitor.AppendAIInfo(@"ProductionRequests\Unwanted", line);
                }
            }

            foreach (IProductionRequest ipr in ProductionRequests)
            {
                ipr.ReInitialize(false);
            }
        }

        /// <summary>
        /// Reads the managers of AIPlayer.Current, not aiPlayer. Their order here fixes the order
        /// in which requests are asked about each item.
        /// </summary>
        private void GetProductionRequests()
        {
            List<IProductionRequest> ipr = AIPlayer.Current.PopulationManager.GetProductionRequests();
            ProductionRequests.AddRange(ipr);

            ipr = AIPlayer.Current.MilitaryManager.GetProductionRequests();
            ProductionRequests.AddRange(ipr);
            
            ipr = AIPlayer.Current.FacilityManager.GetProductionRequests();
            ProductionRequests.AddRange(ipr);

            ipr = AIPlayer.Current.ResearchManager.GetProductionRequests();
            ProductionRequests.AddRange(ipr);

            ipr = AIPlayer.Current.GlobalDirector.GetProductionRequests();
            ProductionRequests.AddRange(ipr);
        }
        /// <summary>
        /// Recreates the non-serialized lists, which deserialization leaves null.
        /// </summary>
        [System.Runtime.Serialization.OnDeserialized()]
        private void OnDeserialized(System.Runtime.Serialization.StreamingContext context)
        {
            _productionList = new List<AIProductionItem>();
            _allocatedForProduction = new List<AIProductionItem>();
            _colonyProductionRecords = new List<ColonyProductionRecord>();
        }
    }

    /// <summary>
    /// Snapshot of one colony used for planning: each production queue paired with its projected
    /// turns until empty, plus the free facility slots. Planned items raise these figures without
    /// touching the colony, and ReInit restores them from the live colony.
    /// </summary>
    [Serializable]
    internal class ColonyProductionRecord
    {
        private Colony _colony;
        private int _facilitySlots;
        /// <summary>
        /// Pair must be a reference type for the updates to second inside foreach to compile.
        /// </summary>
        private List<Pair<ProductionQueue, float>> Queues = new List<Pair<ProductionQueue, float>>();

        public ColonyProductionRecord(Colony c)
        {
            _colony = c;
            FacilitySlots = c.NumFacilitySlots;
            foreach (ProductionQueue pq in c.ProductionQueueList)
            {
                float timeToEmpty = pq.TurnsUntilQueueEmpty();
                Queues.Add(new Pair<ProductionQueue, float>(pq, timeToEmpty));
            }
        }

        public Colony Colony
        {
            get { return _colony; }
        }
        public int FacilitySlots
        {
            get
            {
                return _facilitySlots;
            }
            set
            {
                _facilitySlots = value;
            }
        }

        /// <summary>
        /// Adds the item's construction time to the chosen queue's projected time. If pq matches no
        /// queue, for example null when nothing can build the item, no queue changes, but a new
        /// facility still takes a slot.
        /// </summary>
        public void AddItemForProduction(ProductionItem pi, ProductionQueue pq)
        {
            foreach (Pair<ProductionQueue, float> p in Queues)
            {
                if (p.first == pq)
                {
                    p.second += Colony.ConstructionTime(pi);
                }
            }
            if (pi.Category == ProductionItem.ProductionCategory.Facility &&
                (pi as FacilityType).Upgrades == null)
            {
                FacilitySlots -= 1;
            }
        }
        public void AddItemForProduction(ProductionItem pi)
        {
            AddItemForProduction(pi, FastestQueueToBuild(pi));
        }

        /// <summary>
        /// Returns the functioning queue able to build the item with the lowest projected time,
        /// keeping the first one on ties, or null if there is none.
        /// </summary>
        public ProductionQueue FastestQueueToBuild(ProductionItem pi)
        {
            ProductionQueue fastest = null;
            float bestTime = int.MaxValue;
            foreach (Pair<ProductionQueue, float> p in Queues)
            {
                ProductionQueue pq = p.first;
                if (pq.Functioning)
                {
                    if (pq.CanProduce(pi))
                    {
                        float f = p.second;
                        if (f < bestTime)
                        {
                            fastest = pq;
                            bestTime = f;
                        }
                    }
                }
            }
            return fastest;
        }
        /// <summary>
        /// Same search as FastestQueueToBuild but returns the time; when no queue can build the
        /// item, the result is int.MaxValue as a float.
        /// </summary>
        public float DelayToBuild(ProductionItem pi)
        {
            float bestTime = int.MaxValue;
            foreach (Pair<ProductionQueue, float> p in Queues)
            {
                ProductionQueue pq = p.first;
                if (pq.Functioning)
                {
                    if (pq.CanProduce(pi))
                    {
                        float f = p.second;
                        if (f < bestTime)
                        {
                            bestTime = f;
                        }
                    }
                }
            }
            return bestTime;
        }
        public void ReInit()
        {
            FacilitySlots = Colony.NumFacilitySlots;
            foreach (Pair<ProductionQueue, float> p in Queues)
            {
                p.second = p.first.TurnsUntilQueueEmpty();
            }
        }

    }
}

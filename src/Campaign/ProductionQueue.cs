using System;
using System.Collections.Generic;
using Armada2526.CoreTypes;
using Armada2526.CoreGame;
using Armada2526.CampaignUI;

namespace Armada2526.Campaign
{
    // a queue of items to produce, with timing and a source for resources
    [Serializable]
    class ProductionQueue : IEnumerable<ProductionQueueItem>
    {
        /// <summary>
        /// Null for queues built from a name only; several members then skip every cost, capability
        /// and population check.
        /// </summary>
        Facility _facility;
        string _name;

        List<ProductionQueueItem> _items = new List<ProductionQueueItem>();
        int _uniqueID;

        public ProductionQueue(string s)
        {
            _name = s;
        }

        public ProductionQueue(Facility f)
        {
            _name = null;
            _facility = f;
            // Also used as the save/load tag, so it must stay unique among this player's tags,
            // which items draw from too.
            _uniqueID = f.Colony.ControllingPlayer.GetUniqueColonyTag(); // produce a number, guaranteed unique for this player, to tag this to for save/load
        }

        public Facility Facility
        {
            get { return _facility; }
            protected set { _facility = value; }
        }

        public string Name
        {
            get
            {
                // Named queues keep their own name; facility queues show the facility type's name.
                if (_name == null) return _facility.FacilityType.Name;
                return _name;
            }
            protected set { _name = value; }
        }

        // return the number of items in the queue
        public int Count
        {
            get { return Items.Count; }
        }

        // access the underlying (private) list of production items
        protected List<ProductionQueueItem> Items
        {
            get { return _items; }
        }

        // queues without a facility always function
        // otherwise a queue functions if the facility it is attached to functions
        public bool Functioning
        {
            get { if (Facility == null) return true; return Facility.Functioning; }
        }

        public int UniqueID
        {
            get { return _uniqueID; }
        }

        // empty the queue
        public void Clear()
        {
            Items.Clear();
        }

        // append an item to the queue
        public void Add(ProductionItem pi)
        {            
            // Time and cost are fixed when queued, so later changes to colony rates do not affect
            // items already waiting.
            ProductionQueueItem pqi = new ProductionQueueItem(pi, TurnsToProduce(pi), Cost(pi), Facility == null ? null : Facility.Colony.ControllingPlayer);
            Add(pqi);
        }

        // add an item in position 'n'
        public void Add(int n, ProductionItem pi)
        {
            ProductionQueueItem pqi = new ProductionQueueItem(pi, TurnsToProduce(pi), Cost(pi), Facility == null ? null : Facility.Colony.ControllingPlayer);
            Add(n, pqi);
        }

        public void Add(ProductionQueueItem pqi)
        {
            Items.Add(pqi);
            // Every change to the queue order re-runs payment, so newly reachable items near the
            // head get charged at once.
            PayForHeadItems();
        }

        public void Add(int n, ProductionQueueItem pqi)
        {
            // An index at or past the end appends instead of throwing.
            if (n < Items.Count) Items.Insert(n, pqi); else Items.Add(pqi);
            PayForHeadItems();
        }

        public void Remove(ProductionQueueItem pqi)
        {
            Items.Remove(pqi);
            PayForHeadItems();
        }

        public void RemoveWithPossibleRefund(ProductionQueueItem pqi)
        {
            // Removing first lets the later PayForHeadItems charge the items that move up into the
            // one-turn window.
            Remove(pqi); // remove item from queue before any refund

            if (pqi.PaidFor && Facility != null)
            {
                // Money comes back only if no work was spent; population always comes back once
                // paid, even for partly built items.
                if (pqi.TimeSpent == 0) Facility.Colony.ControllingPlayer.SpendMoney(pqi.Item.ProductionExpenseCategory, -pqi.Cost);
                if (pqi.Item.ConstructionPopulation != 0) Facility.Colony.AddPopulation(Facility.Colony.ControllingPlayer.Race, pqi.Item.ConstructionPopulation);            
            }

            PayForHeadItems();
        }

        public void Move(ProductionQueueItem pqi, int newPos)
        {
            Items.Remove(pqi);
            // Position is taken after removal, so moving down by one lands where the next item
            // was; a position past the end appends.
            if (newPos < Items.Count) Items.Insert(newPos, pqi); else Items.Add(pqi);
            PayForHeadItems();
        }

        // index of pqi in queue, -1 if it does not exist
        public int IndexOf(ProductionQueueItem pqi)
        {
            return Items.IndexOf(pqi);
        }

        // item at a given index in the queue
        public ProductionQueueItem GetItem(int index)
        {
            return Items[index];
        }

        public ProductionQueueItem GetItemWithID(int id)
        {
            return Items.Find(x => x.UniqueID == id);
        }

        // check if the queue has the capability level for the production category
        public bool CanProduce(ProductionItem.ProductionCategory pc)
        {
            // A queue without a facility can build anything.
            if (_facility == null) return true;
            // else

            switch (pc)
            {
                case ProductionItem.ProductionCategory.Defence: return _facility.HasCapability(CapabilityType.ProduceDefences);
                case ProductionItem.ProductionCategory.GroundUnit: return _facility.HasCapability(CapabilityType.ProduceGroundUnits);
                case ProductionItem.ProductionCategory.Facility: return _facility.HasCapability(CapabilityType.ProduceFacilities);
                case ProductionItem.ProductionCategory.Ship: return _facility.HasCapability(CapabilityType.ProduceShips);

                // Unknown categories assert in debug builds and report false in release builds.
                default: System.Diagnostics.Debug.Assert(false, "CanProduce Category check: Unexpected category"); return false;
            }
        }

        // check both the category capability and the level capability, given a production item
        public bool CanProduce(ProductionItem pi)
        {
            if (_facility == null) return true;
            // else

            int level = pi.ProductionLevel;

            switch (pi.Category)
            {
                case ProductionItem.ProductionCategory.Defence: return _facility.CapabilityLevel(CapabilityType.ProduceDefences) >= level;
                case ProductionItem.ProductionCategory.GroundUnit: return _facility.CapabilityLevel(CapabilityType.ProduceGroundUnits) >= level;
                case ProductionItem.ProductionCategory.Facility: return _facility.CapabilityLevel(CapabilityType.ProduceFacilities) >= level;
                case ProductionItem.ProductionCategory.Ship: return _facility.CapabilityLevel(CapabilityType.ProduceShips) >= level;

                default: System.Diagnostics.Debug.Assert(false, "CanProduce Category check: Unexpected category"); return false;
            }
        }

        // the time that will elapse between now and when the item will be completed
        public float TimeUntilItemCanBeProduced(ProductionItem pi)
        {
            // Assumes the item is appended at the end; items already queued all finish first.
            return TurnsUntilQueueEmpty() + TurnsToProduce(pi);
        }

        // the time in turns that will elapse before the given item gets any production spent on it
        public float TimeUntilProductionStarts(ProductionQueueItem item)
        {
            float time = 0;
            foreach (ProductionQueueItem pqi in Items)
            {
                // If the item is not in the queue, the total covers every item before subtracting
                // its time spent.
                if (pqi == item) break;
                time += pqi.TimeLeft;
            }
            // the item can already have some time spent on it, so remove that
            time -= item.TimeSpent;
            return time;
        }

        // the time in turns it takes to produce the given item at this queue
        public float TurnsToProduce(ProductionItem pi)
        {
            if (Facility == null) return pi.ConstructionTime;
            // else
            
            return Facility.Colony.ConstructionTime(pi);
        }

        // the financial cost of producing the given item at this queue
        public int Cost(ProductionItem pi)
        {            
            if (Facility == null) return pi.ConstructionCost;
            // else

            return Facility.Colony.CostToProduce(pi);
        }

        // how many turns of production are on all items in the queue
        public float TurnsUntilQueueEmpty()
        {
            float t = 0;
            foreach (ProductionQueueItem pqi in Items) t += pqi.TimeLeft;
            return t;
        }

        // produce each item in the queue, each for up to time amount of time

        // useColony is a fudge to allow things under construction to continue being constructed by a colony,
        // after being moved to a new queue (defences under construction after colony conquered)
        public bool AdvanceTime(float time, Colony useColony)
        {
            Colony col = useColony;
            // Throws if both useColony and the facility are null.
            if (col == null) col = _facility.Colony;

            bool produced = false;
            // Leftover time carries over, so several short items can finish in one call: 1 turn
            // covers items of 0.4 and 0.5 and puts 0.1 into the third.
            while (time > 0 && Items.Count > 0)
            {
                ProductionQueueItem pqi = Items[0];
                if (!pqi.PaidFor)
                {
                    PayFor(pqi);
                    // An item that still cannot be afforded blocks everything behind it; no later
                    // item is skipped ahead.
                    if (!pqi.PaidFor) break;
                }
                if (pqi.TimeLeft <= time) // if this item is completed in this time period, add it to 'produced' list and advance to the next item
                {
                    time -= pqi.TimeLeft;
                    // Clamped to exactly the production time so float drift cannot leave a sliver
                    // of time left over.
                    pqi.TimeSpent = pqi.ProductionTime;

                    // if it's produced correctly (it should be), message & production manager update
                    pqi.Produced = col.ProduceItem(pqi.Item, this);
                    if (pqi.Produced)
                    {
                        col.ControllingPlayer.AddPlayerMessage(new PMConstruction(col, pqi.Item));

                        if (pqi.Item is ShipType)
                        {
                            PlayerStatSet s = col.ControllingPlayer.Stats;
                            // The last entry in the stat set holds the current turn's figures.
                            s[s.Count - 1].ShipsProduced += 1;
                        }

                        // let the controlling player's production manager work out what to do with the produced item
                        col.ControllingPlayer.AIPlayer.ProductionManager.ItemProduced(col, this, pqi);
                    }

                    produced |= pqi.Produced;
                    // Removed even when ProduceItem fails, so a failed item is lost rather than
                    // retried.
                    Items.Remove(pqi);
                }
                else
                {
                    pqi.TimeSpent += time;
                    break;
                }
            }

            return produced;
        }

        // pay for as much of the production queue as we can
        public void PayForHeadItems()
        {
            // the maximum number of turns we can advance production is 1
            float time = 1.0f;
            // Only items that start within the next turn are paid for. With items of 0.5, 0.3 and
            // 2 turns, all three get paid because time is still above 0 when the third is reached.
            foreach (ProductionQueueItem pqi in this)
            {
                if (time <= 0.0f) break; // stop when we run out of time
                if (!pqi.PaidFor)
                {
                    PayFor(pqi);
                    if (!pqi.PaidFor) break; // stop when we can't afford to pay for queue items
                }
                // The head item's time already spent is excluded, so partly built items use less
                // of the window.
                time -= pqi.TimeLeft;
            }
        }

        // add in expected production expenses this turn
        internal void AddExpectedExpensesThisTurn(ExpenseSummary exp)
        {
            // the maximum number of turns we can advance production is 1
            float time = 1.0f;
            // Uses the same one-turn window as PayForHeadItems, so the estimate matches what will
            // be charged.
            foreach (ProductionQueueItem pqi in this)
            {
                if (time <= 0.0f) break; // stop when we run out of time
                if (!pqi.PaidFor)
                {
                    // Categories outside these four add no expense.
                    switch (pqi.Item.Category)
                    {
                        case ProductionItem.ProductionCategory.Defence:
                            exp.Add(ExpenseSummary.Category.DefenceProduction, pqi.Cost);
                            break;

                        case ProductionItem.ProductionCategory.GroundUnit:
                            exp.Add(ExpenseSummary.Category.GroundUnitProduction, pqi.Cost);
                            break;

                        case ProductionItem.ProductionCategory.Facility:
                            exp.Add(ExpenseSummary.Category.FacilityProduction, pqi.Cost);
                            break;

                        case ProductionItem.ProductionCategory.Ship:
                            exp.Add(ExpenseSummary.Category.ShipProduction, pqi.Cost);
                            break;
                    }
                }
                time -= pqi.TimeLeft;
            }
        }

        // returns true if the queue contains the given item
        internal bool ContainsItem(ProductionItem item)
        {
            return Items.Exists(x => x.Item == item);
        }

        internal static void OnLoadGame()
        {
        }

        // try to pay for the item's production if we haven't done so already
        // if we can't afford it, nothing happens
        void PayFor(ProductionQueueItem pqi)
        {
            if (pqi.PaidFor) return;
            // else

            if (Facility != null)
            {
                bool haveFunds = Facility.Colony.ControllingPlayer.CanAfford(pqi.Cost);
                // Requires at least one more than the needed population, so building never empties
                // the colony of the owner's race.
                bool havePopulation = pqi.Item.ConstructionPopulation == 0 || !(Facility.Colony.GetPopulation(Facility.Colony.ControllingPlayer.Race) < pqi.Item.ConstructionPopulation + 1);

                if (haveFunds && havePopulation)
                {
                    // spend the money, and the population if the item needs any
                    Facility.Colony.ControllingPlayer.SpendMoney(pqi.Item.ProductionExpenseCategory, pqi.Cost);

                    if (pqi.Item.ConstructionPopulation > 0)
                        Facility.Colony.RemovePopulation(Facility.Colony.ControllingPlayer.Race, pqi.Item.ConstructionPopulation);

                    pqi.PaidFor = true;
                }
            }
            else
            {
                // Queues without a facility never charge anything.
                pqi.PaidFor = true;
            }
        }

        #region IEnumerable<ProductionQueueItem> Members

        IEnumerator<ProductionQueueItem> IEnumerable<ProductionQueueItem>.GetEnumerator()
        {
            foreach (ProductionQueueItem pqi in Items)
                yield return pqi;
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            foreach (ProductionQueueItem pqi in Items)
                yield return pqi;
        }

        #endregion
    }

    // an item in the production queue and the time used on it
    [Serializable]
    class ProductionQueueItem
    {
        ProductionItem _item;
        float _productionTime;
        float _timeSpent;
        bool _paidFor;
        int _cost;
        int _uniqueID;

        public ProductionQueueItem(ProductionItem p, float time, int cost, Player owner)
        {
            _item = p;
            _timeSpent = 0;
            _productionTime = time;
            _cost = cost;
            // Items of a queue without a facility have no owner and keep ID 0, as the queue does.
            if (owner != null) _uniqueID = owner.GetUniqueColonyTag();
        }

        // production item represented
        public ProductionItem Item { get { return _item; } }

        // fraction completed
        public float AmountCompleted { get { return _timeSpent / _productionTime; } }

        public float TimeLeft { get { return _productionTime - _timeSpent; } }
        public float ProductionTime { get { return _productionTime; } protected set { _productionTime = value; } }

        public float TimeSpent { get { return _timeSpent; } set { _timeSpent = value; } }

        public bool PaidFor { get { return _paidFor; } set { _paidFor = value; } }

        public int Cost { get { return _cost; } }

        public int UniqueID { get { return _uniqueID; } }

        public bool Produced
        {
            // Set only once an item finishes, by AdvanceTime.
            get; set;
        }
    }
}

/*
 * Holds the AI's view of one production candidate at a colony: its cost, construction time, delay
 * before building, and the requests interested in it. The constructors read cost, time and colony
 * position once. They also mark whether the item is already queued, and in that case keep the
 * queue and queue entry. The AI then weighs the item through CalculateValue and
 * MostInterestedRequester, checks StartThisTurn, and calls OrderProduction to issue the order and
 * record the chosen queue. AIProductionRecordItem adds a settable count.
 */
using System;
using System.Collections.Generic;
using Armada2526.CoreTypes;
using Armada2526.Campaign;
using Armada2526.CoreGame;

// Part of the AI species behaviour

namespace Armada2526.CampaignAI
{
    [Serializable]    
    class AIProductionItem
    {
        ProductionItem _item;
        ColonyProductionRecord _colonyRecord;
        bool _inProduction;
        int _cost;
        float _constructionTime;
        /// <summary>
        /// Set from ColonyRecord.DelayToBuild by UpdateDelay, or directly through the Delay setter.
        /// </summary>
        float _delay; // how long it will take
        List<ProductionInterest> _productionInterests = new List<ProductionInterest>();
        SPos _pos; // position of the colony responsible for building it
        ProductionQueue _productionQueue;
        ProductionQueueItem _productionQueueItem;

        // New item, computing delays etc.
        public AIProductionItem(ProductionItem pi, ColonyProductionRecord c, bool inProduction)
        {
            _item = pi;
            _colonyRecord = c;
            _inProduction = inProduction;
            _cost = c.Colony.CostToProduce(pi);
            _constructionTime = c.Colony.ConstructionTime(pi);
            _pos = c.Colony.Pos;
            // Runs after _colonyRecord and _item are set, since UpdateDelay reads both through
            // properties.
            UpdateDelay();
        }
        // not currently in production
        public AIProductionItem(ProductionItem pi, ColonyProductionRecord c) : this(pi, c, false)
        {
        }

        // already in production
        public AIProductionItem(ProductionQueue pq, ProductionQueueItem pqi, ColonyProductionRecord c)
            : this(pqi.Item, c, true)
        {
            // Set after the chained constructor, which leaves both fields null for items not yet
            // in production.
            _productionQueue = pq;
            _productionQueueItem = pqi;
        }
        public ProductionItem Item 
        {
            get
            {
                return _item;
            }
        }
        public ColonyProductionRecord ColonyRecord
        {
            get
            {
                return _colonyRecord;
            }

        }
        public bool InProduction
        {
            get
            {
                return _inProduction;
            }            
        }
        public int Cost 
        {
            get
            {
                return _cost;
            }
        }
        public float ConstructionTime
        {
            get
            {
                return _constructionTime;
            }
        }
        public float Delay
        {
            get
            {
                return _delay;
            }
            set
            {
                _delay = value;
            }
        }
        public List<ProductionInterest> ProductionInterests
        {
            get
            {
                return _productionInterests;
            }
        }
        public SPos Pos
        {
            get
            {
                return _pos;
            }
        }
        public ProductionQueue ProductionQueue
        {
            get
            {
                return _productionQueue;
            }
        }
        public ProductionQueueItem ProductionQueueItem
        {
            get
            {
                return _productionQueueItem;
            }
        }
        public bool StartThisTurn
        {
            get
            {
                // True for any delay below one, e.g. 0.5 starts now while 1.0 waits.
                return _delay < 1.0f;
            }
        }
        // should only really use this once per production round, it's pretty slow
        public IProductionRequest MostInterestedRequester
        {
            get
            {
                // Starting at zero means an interest with value zero or less is never chosen, so
                // the result is null when no value is positive.
                float maxVal = 0.0f;
                IProductionRequest maxPr = null;
                foreach (ProductionInterest pint in ProductionInterests)
                {
                    if (pint.Exclusive)
                    {
                        if (pint.Value > maxVal)
                        {
                            maxVal = pint.Value;
                            maxPr = pint.Requester;
                        }
                    }
                }
                // An exclusive interest wins over any larger non-exclusive one: exclusive 3 beats
                // non-exclusive 10.
                if (maxPr != null) return maxPr;

                // Haven't found an exclusive item - try again with all interests
                foreach (ProductionInterest pint in ProductionInterests)
                {
                    // maxVal is still zero here, since reaching this pass means no exclusive
                    // interest exceeded it.
                    if (pint.Value > maxVal)
                    {
                        maxVal = pint.Value;
                        maxPr = pint.Requester;
                    }
                }
                return maxPr; // might be null, may be some otherwise fulfilled interests
            }
        }
        public void OrderProduction()
        {            
            // The colony record picks the queue. That queue is used for the order and for the
            // record's own bookkeeping, and is kept so ProductionQueue reports where the item
            // went.
            ProductionQueue pq = ColonyRecord.FastestQueueToBuild(Item);
            Order.AddQueueForProductionOrder(ColonyRecord.Colony, pq.UniqueID, Item);
            ColonyRecord.AddItemForProduction(Item, pq);
            _productionQueue = pq;
        }
        // Currently identical for both classes, so is declared here
        public float CalculateValue()
        {
            float val = 0.0f;
            foreach (ProductionInterest interest in ProductionInterests)
            {
                // Interests with a Number of zero or less add nothing; e.g. values 2 and 5 with
                // numbers 1 and 0 give 2.
                if (interest.Number > 0)
                {
                    val += interest.Value;
                }
            }
            return val;
        }
        public void UpdateDelay()
        {
            // The constructors call this once; the delay only changes again when this is called or
            // through the Delay setter.
            _delay = ColonyRecord.DelayToBuild(Item);
        }
    }

    [Serializable]
    class AIProductionRecordItem : AIProductionItem
    {
        int _number;
        
        public AIProductionRecordItem(ProductionItem pi, ColonyProductionRecord c) :
            base(pi, c)
        {
        }
        public int Number
        {
            get
            {
                return _number;
            }
            set
            {
                _number = value;
            }
        }
    }
}

/*
 * Bookkeeping shared by AI production requests: it records which item units have been allocated to
 * the request and which are already queued, grouped by colony and timing band, and keeps a list of
 * production interests. InformAllocated grows the two record lists, ReInitialize clears them
 * before a fresh evaluation, and Monitor renders them through GetMonitorString into the debug
 * monitor. Derived classes supply the type name and IsInterested, and may override the
 * satisfaction, removal and notification hooks, whose defaults return true or do nothing.
 */
using System.Collections.Generic;

namespace Armada2526.CampaignAI
{
    [System.Serializable]
    abstract class ProductionRequestBase : IProductionRequest
    {
        /// <summary>
        /// Units assigned to this request but not yet in a production queue; each record stands for
        /// one item at one colony in one timing band, with Number counting its units.
        /// </summary>
        readonly List<AIProductionRecordItem> _allocated = new List<AIProductionRecordItem>();
        readonly List<AIProductionRecordItem> _inProduction = new List<AIProductionRecordItem>();
        readonly List<ProductionInterest> _piList = new List<ProductionInterest>();
        /// <summary>
        /// Each instance takes the static counter's current value and advances it by one, so IDs
        /// follow creation order within a process.
        /// </summary>
        readonly int _uniqueID;
        readonly bool _exclusive;
        public static int nextUniqueID;
        public abstract string RequestTypeName { get; }

        public ProductionRequestBase(bool exlusive)
        {
            _exclusive = exlusive;
            _uniqueID = nextUniqueID++;
        }

        public List<AIProductionRecordItem> Allocated => _allocated;
        public List<AIProductionRecordItem> InProduction => _inProduction;
        public List<ProductionInterest> PIList => _piList;
        public int UniqueID => _uniqueID;
        public bool Exclusive => _exclusive;

        public virtual string GetMonitorString(string derivedInfo)
        {
            string s = Exclusive ? "Exclusive" : "Non Exclusive";
            s += " Interests expressed " + PIList.Count + "\r\n";
            foreach (AIProductionRecordItem pri in InProduction)
            {
                s += "    In Production: " + pri.Number + " * " + pri.Item.Name + "\r\n";
            }
            foreach (AIProductionRecordItem pri in Allocated)
            {
                // Example: Delay 3 with ConstructionTime 2 gives 3 <= 3, so the line is labelled
                // This Turn; a Delay of 3.5 would be labelled Later.
                s += pri.Delay <= 1f + pri.ConstructionTime ? "    This Turn:  " : "    Later:         ";
                s += pri.Number + " * " + pri.Item.Name + "\r\n";
            }
            s += derivedInfo;

            return s;
        }

        public virtual void ReInitialize(bool forgetAllocated)
        {
            // so we can reevaluate whether to build from scratch
            Allocated.Clear();
            // and to let interests know they have to start again
            PIList.Clear();
            // in case ai is restarting and the things allocated have already beenput into prod queues
            if (forgetAllocated)
            {
                InProduction.Clear();
            }
        }

        public virtual bool IsSatisfied()
        {
            return true;
        }

        public virtual bool RemoveOrModify()
        {
            return true;
        }

        public virtual void ProductionComplete()
        {
        }

        /// <summary>
        /// Acts only when the allocation is for this request; the item's InProduction flag picks
        /// which list is searched and, if needed, extended.
        /// </summary>
        public virtual void InformAllocated(AIProductionItem aip, bool forThis)
        {
            if (forThis)
            {
                AIProductionRecordItem pri = null;
                if (aip.InProduction)
                {
                    pri = FindProductionRecord(InProduction, aip);
                }
                else
                {
                    pri = FindProductionRecord(Allocated, aip);
                }

                if (pri == null)
                {
                    pri = new AIProductionRecordItem(aip.Item, aip.ColonyRecord);
                    pri.Delay = aip.Delay;
                    if (aip.InProduction)
                    {
                        InProduction.Add(pri);
                    }
                    else
                    {
                        Allocated.Add(pri);
                    }
                }
                // Reached for both found and new records, so repeated notices for the same item,
                // colony and timing band add up in one record.
                pri.Number++;
            }
        }

        public virtual void ItemProduced(AIProductionItem aip, bool forThis)
        {
        }

        public void Monitor()
        {
            string title = "ProductionRequests\\" + RequestTypeName + " ID " + UniqueID + (Exclusive ? " Exclusive" : "");
            DebugAndTest.Monitor.AddAIInfo(title, GetMonitorString(""));
        }

        public abstract ProductionInterest IsInterested(AIProductionItem aip);

        protected AIProductionRecordItem FindProductionRecord(List<AIProductionRecordItem> list, AIProductionItem aip)
        {
            // Two delays match when both lie below 1 plus the item's ConstructionTime, or both lie
            // at or above it. With ConstructionTime 2, delays of 1 and 2.5 match each other but
            // not a delay of 3.
            AIProductionRecordItem pri = list.Find(x => (aip.ColonyRecord == x.ColonyRecord) &&
                (aip.Delay < (1f + aip.ConstructionTime)) == (x.Delay < (1f + aip.ConstructionTime)) &&
                x.Item == aip.Item);
            return pri;
        }
    }
}

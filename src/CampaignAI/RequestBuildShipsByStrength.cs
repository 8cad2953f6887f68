using System;
using Armada2526.CampaignAI;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;

namespace Armada2526.CampaignAI {
    /// <summary>
    /// This class abstracts a request to build ships which have a priority given and
    /// whose sought value is given by their strength instead of their count.
    /// </summary>
    [Serializable]
    internal abstract class RequestBuildShipsByStrength : ProductionRequestBase {

        /// <summary>
        /// The proportion required tracker.
        /// </summary>
        protected float valueStillRequired;

        /// <summary>
        /// The proportion required tracker.
        /// </summary>
        protected float valueNotInProduction;

        /// <summary>
        /// Decendants calculate the number and value here.
        /// </summary>
        /// <param name="api">Ship calculation is for.</param>
        /// <param name="num">Returns the number of this ship to produce.</param>
        /// <returns>The calculated value.</returns>
        protected abstract float CalcValueAndNumber(AIProductionItem api, out int num);

        /// <summary>
        /// Sees whether an item is the right one to build for this request.
        /// </summary>
        /// <param name="api">The item.</param>
        /// <returns>True if it is the right item.</returns>
        protected abstract bool MatchShip(AIProductionItem api);

        /// <summary>
        /// We don't know what is driving the strength requirements, but it should be
        /// either attack, defence or transport power.
        /// </summary>
        /// <param name="st">The ship type we are considering.</param>
        /// <returns>The power that driving the strength requirements.</returns>
        protected abstract float GetValue(ShipType st);

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="priority">The "value" of this item; i.e what you would be prepared to part with to buy it.</param>
        /// <param name="strengthNeeded">The strength for ships of "priority" required to complete the request.</param>
        /// <param name="exlusive">True if no other ships may be allocated to this request.</param>
        public RequestBuildShipsByStrength(float priority, float strengthNeeded, bool exlusive)
                : base(exlusive) {
            StrengthNeeded = strengthNeeded;
            valueStillRequired = strengthNeeded;
            valueNotInProduction = strengthNeeded;
            Priority = priority;
        }

        /// <summary>
        /// The strength of ships required to fulfil the request.
        /// </summary>
        public float StrengthNeeded { get; set; }

        /// <summary>
        /// The calulated value that we should have to produce this ship.
        /// </summary>
        public float Priority { get; set; }

        /// <summary>
        /// This kicks in if we've specified a particular ProportionSet for the ships 
        /// to be built from. A null value just disables this feature.
        /// </summary>
        public ProportionTracker PropTracker { get; set; }

        public override ProductionInterest IsInterested(AIProductionItem api) {
            // The public call stores the interest; RequestBuildShipsAt uses store=false so that it
            // can filter before storing.
            return IsInterested(api, true);
        }

        protected virtual ProductionInterest IsInterested(AIProductionItem api, bool store) {

            // Expected to fail most of the time, so check it first.
            if (api.Item.Category != ProductionItem.ProductionCategory.Ship)
                return null;

            if (!MatchShip(api))
                return null;

            int num;
            float value = CalcValueAndNumber(api, out num);
            // The value from CalcValueAndNumber is checked before Priority is added, so Priority
            // cannot revive an item worth zero.
            if (value == 0 || num == 0)
                return null;
            float v = Bid(api, value);

            // Return it.
            ProductionInterest pi = new ProductionInterest(api, this, num, v, true);
            if (store)
                PIList.Add(pi);
            return pi;
        }

        /// <summary>
        /// What the request offers for the item, given its value.
        /// </summary>
        private float Bid(AIProductionItem api, float value) {
            float v = Priority + value;                // How much we say we want it for.

            // Does it match the mix?
            if (PropTracker != null) {
                ShipType st = api.Item as ShipType;
                int setIndex = PropTracker.GetBestPowerWeightedIndex(st);
                float m = PropTracker.ModifierForSetItem(setIndex, st);
                // The mix modifier multiplies the whole bid, Priority included.
                v *= m;
            }
            return v;
        }

        /// <summary>
        /// Call to inform that a product was allocated to this or some other request.
        /// </summary>
        /// <param name="api">The item number and colony involved.</param>
        /// <param name="forThis">True if it was allocated to this request rather than some other request.</param>
        public override void InformAllocated(AIProductionItem api, bool forThis)
        {
            base.InformAllocated(api, forThis);
            // A non-exclusive request also counts ships allocated to other requests, and adds them
            // to its proportion tracker.
            if (forThis || !Exclusive) {
                valueStillRequired -= GetValue(api.Item as ShipType);
                if (api.InProduction)
                    valueNotInProduction -= GetValue(api.Item as ShipType);
                if (PropTracker != null)
                    PropTracker.Add(api.Item as ShipType);
                int num;
                float value;
                foreach (ProductionInterest pi in PIList) {
                    value = CalcValueAndNumber(pi.AIProductionItem, out num);
                    if (value == 0 || num == 0) {
                        pi.Value = 0;
                        pi.Number = 0;
                    } else {
                        // The re-score makes the same bid as IsInterested, mix modifier included.
                        pi.Value = Bid(pi.AIProductionItem, value);
                        pi.Number = num;
                    }
                }
            }
        }

        /// <summary>
        /// Only call this after allocation has occurred and you want to reset the request
        /// so it can be used again.
        /// </summary>
        /// <param name="forgetAllocated">True to reset evening if some products in production were allocated.</param>
        public override void ReInitialize(bool forgetAllocated)
        {
            base.ReInitialize(forgetAllocated);
            if (forgetAllocated) {
                valueStillRequired = StrengthNeeded;
                valueNotInProduction = StrengthNeeded;
                // The mix totals, start totals included, are cleared along with the counters.
                if (PropTracker != null)
                    PropTracker.ClearTotals();
            } else {
                // valueNotInProduction is kept, so repeated reinitialisation without forgetting
                // reuses it.
                valueStillRequired = valueNotInProduction;
            }
        }

        /// <summary>
        /// Call to inform that a product has been produced.
        /// </summary>
        /// <param name="aip">The item number and colony involved.</param>
        /// <param name="forThis">True if it was produced because of this request rather than some other request.</param>
        public override void ItemProduced(AIProductionItem aip, bool forThis) {
            base.ItemProduced(aip, forThis);
            // A non-exclusive request counts every produced ship, even ones produced for another
            // request, unlike the defence requests.
            if (forThis || !Exclusive)
                StrengthNeeded -= GetValue(aip.Item as ShipType);
        }

        /// <summary>
        /// The type of request this is for printing in the monitor
        /// </summary>
        public override string RequestTypeName
        {
            get { return "Build Ships"; }
        }

        /// <summary>
        /// Gets the string for printing request info in the monitor.
        /// </summary>
        /// <returns>The string with the information.</returns>
        public override string GetMonitorString(string derivedInfo) {
            string s = "Priority " + Priority + "\r\n";
            s += "Strength Required " + StrengthNeeded + "\r\n";
            return base.GetMonitorString(s + derivedInfo);
        }
    }
}

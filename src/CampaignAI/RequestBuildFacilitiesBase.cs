using System;

namespace Armada2526.CampaignAI {
    /// <summary>
    /// This is abstract because there are two versions of it that are distinguised
    /// by allocating for a ship category or ship mission.
    /// </summary>
    [Serializable]
    internal abstract class RequestBuildFacilitiesBase : ProductionRequestBase {

        /// <summary>
        /// The number of ships that we need to build.
        /// If we don't need to worry from whence these numbers come ignore them.
        /// </summary>
        protected int numberRequied;

        /// <summary>
        /// The number of ships required that are not in production.
        /// </summary>
        protected int numberNotInProduction;

        /// <summary>
        /// Decendants calculate the number and value here.
        /// </summary>
        /// <param name="pi">Ship calculation is for.</param>
        /// <param name="num">Returns the number of this ship to produce.</param>
        /// <returns>The calculated value.</returns>
        protected abstract float CalcValueAndNumber(AIProductionItem pi, out int num);

        #region Constructors

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="num">Ships of the category to build.</param>
        /// <param name="value">Base value of the product.</param>
        /// <param name="exclusive">True if other idle facilities can't be allocated to this request.</param>
        public RequestBuildFacilitiesBase(int num, float value, bool exclusive)
                : base(exclusive)
        {
            Number = num;
            Value = value;
            // Both counters start at Number; InformAllocated counts them down and ReInitialize
            // restores numberRequied from one of them.
            numberRequied = Number;
            numberNotInProduction = Number;
            return;
        }
        #endregion Constructors


        #region Properties

        /// <summary>
        /// The number of ships that we need to build.
        /// If we don't need to worry from whence these numbers come ignore them.
        /// </summary>
        public int Number {
            get;
            private set;
        }

        /// <summary>
        /// The request's base priority.
        /// Eg If this is to repair a shield we need the priority of shield repairs.
        /// </summary>
        public float Value {
            get;
            private set;
        }
        #endregion Properties


        #region Methods

        /// <summary>
        /// Call to inform that a product was allocated to this or some other request.
        /// </summary>
        /// <param name="api">The item number and colony involved.</param>
        /// <param name="forThis">True if it was allocated to this request rather than some other request.</param>
        public override void InformAllocated(AIProductionItem api, bool forThis)
        {
            base.InformAllocated(api, forThis);
            // A non-exclusive request counts allocations made to other requests as well, so the
            // same stock can satisfy several requests at once.
            if (forThis || !Exclusive) {
                numberRequied--;
                // Only items already in production reduce this count, so ReInitialize(false) keeps
                // asking for the rest.
                if (api.InProduction) {
                    numberNotInProduction--;
                }
                int num;
                float value;
                // After each allocation every stored interest is re-scored, so interests stop
                // bidding once numberRequied reaches zero.
                foreach (ProductionInterest pi in PIList) {
                    value = CalcValueAndNumber(pi.AIProductionItem, out num);
                    // A zero value or count clears both fields together, so no interest is left
                    // with a value but no number.
                    if (value == 0 || num == 0) {
                        pi.Value = 0;
                        pi.Number = 0;
                    } else {
                        pi.Value = value;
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
            // numberNotInProduction is not reset here, so with forgetAllocated false a later
            // reinitialize uses the same carried-over count.
            if (forgetAllocated) {
                numberRequied = Number;
            } else {
                // Allocations that were not yet in production are forgotten and asked for again;
                // those in production stay counted as done.
                numberRequied = numberNotInProduction;
            }
        }
        #endregion Methods
    }
}

using System;
using Armada2526.CampaignAI;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;

namespace Armada2526.CampaignAI {

    /// <summary>
    /// This request is to build some defences at the given colony.
    /// The value given for defences must take on an increasing list of values depending on how strategic
    /// it is to add another unit to the defences.
    /// </summary>
    [Serializable]
    internal class RequestBuildDefence : ProductionRequestBase {

        #region Fields

        /// <summary>
        /// We will try to use this many categories of defences.
        /// </summary>
        const int numTypes = 6;

        /// <summary>
        /// The value left to produce to satisfy this request.
        /// </summary>
        float valueStillNeeded;

        /// <summary>
        /// The value already in production which we will not
        /// need to ask for if we get to continue with this request.
        /// </summary>
        float valueInProduction;

        /// <summary>
        /// The value of all of the current colony defences by type.
        /// </summary>
        float[] typeTotal = new float[numTypes];

        /// <summary>
        /// The optimum proportion of each type for this colony.
        /// </summary>
        float[] typeTarget = new float[numTypes];

        /// <summary>
        /// The modifier we will apply to bias the values based on the
        /// proportions. These are calculated by an ad hoc scheme here.
        /// </summary>
        float[] typeModifier = new float[numTypes];
        #endregion Fields


        #region Constructors

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="c">The colony that needs more defences.</param>
        /// <param name="pri">The value the AI places on next unit of defence.</param>
        /// <param name="value">The number of ships of Pri that will complete the request,
        /// may be set to zero if PB is to be ignored.</param>
        public RequestBuildDefence(Colony c, float pri, float value)
                : base(true)
        {
            // Colony must be set before the counting steps below read its defences.
            Colony = c;
            ValueRequired = value;
            Priority = pri;
            // Order matters: the modifiers depend on both the totals and the target proportions.
            CountExistingDefenses();
            SetTargetProportions();
            SetModifiers();
            return;
        }
        #endregion Constructors


        #region Properties

        /// <summary>
        /// The colony that needs more defences.
        /// </summary>
        public Colony Colony { get; protected set; }

        /// <summary>
        /// The value required to complete this request.
        /// </summary>
        public float ValueRequired { get; protected set; }

        /// <summary>
        /// The current calculated overall priority for defences.
        /// </summary>
        public float Priority { get; protected set; }

        public override string RequestTypeName {
            get { return "Build Defence"; }
        }
        #endregion Properties


        #region Methods

        public override ProductionInterest IsInterested(AIProductionItem aip) {

            // The Pos check that follows only allows defences built at this colony itself.
            if (!(aip.Item is DefenceType))
                return null;

            // Must be our colony!
            if (aip.Pos != Colony.Pos)
                return null;

            // Returns null if there are no value defences required.
            if (valueStillNeeded <= 0)
                return null;

            // The cast cannot fail after the type check above.
            float value = PolicyManager.GetValueOfDefence(aip.Item as DefenceType);

            // What do we tell them to do?
            int num = Cydato.Utils.DivideRoundingUp((int)Math.Ceiling(valueStillNeeded), value);

            // What value does it have to them?
            float v = Priority + value;

            // Now adjust the value by the current proportion for this type.
            DefenceType d = aip.Item as DefenceType;
            // Defence types below their target proportion get up to 4 times the value;
            // over-represented types get less.
            v *= typeModifier[GetTypeForItem(d)];

            if (v == 0)
                return null;

            // Return it, kept in PIList so that later allocations re-score it.
            ProductionInterest pi = new ProductionInterest(aip, this, num, v, Exclusive);
            PIList.Add(pi);
            return pi;
        }

        /// <summary>
        /// Call to inform that a product was allocated to this or some other request.
        /// </summary>
        /// <param name="aip">The item number and colony involved.</param>
        /// <param name="forThis">True if it was allocated to this request rather than some other request.</param>
        public override void InformAllocated(AIProductionItem aip, bool forThis)
        {
            base.InformAllocated(aip, forThis);
            if (forThis) {
                // Exclusive only, so allocations to other requests are ignored here.
                float value = PolicyManager.GetValueOfDefence(aip.Item as DefenceType);
                valueStillNeeded -= value;
                if (aip.InProduction)
                    valueInProduction += value;
                AddItemToTotals(aip.Item as DefenceType, 1);
                // The running totals include planned allocations, so each new pick moves the mix
                // toward its targets before the next bid.
                SetModifiers();
                // Each stored interest is re-scored as IsInterested scores it; once the request is
                // met it neither asks nor bids, so it cannot win an item another request needs.
                foreach (ProductionInterest pi in PIList) {
                    if (valueStillNeeded <= 0) {
                        pi.Value = 0;
                        pi.Number = 0;
                    } else {
                        DefenceType d = pi.AIProductionItem.Item as DefenceType;
                        value = PolicyManager.GetValueOfDefence(d);
                        pi.Number = Cydato.Utils.DivideRoundingUp((int)Math.Ceiling(valueStillNeeded), value);
                        pi.Value = (Priority + value) * typeModifier[GetTypeForItem(d)];
                    }
                }
            }
            return;
        }

        /// <summary>
        /// Gets the string for printing request info in the monitor.
        /// </summary>
        /// <param name="derivedInfo">Derived class information to be tagged onto the end of the string.</param>
        /// <returns>A string that describes the request.</returns>
        public override string GetMonitorString(string derivedInfo) {
            string s = "At " + Colony.Name + "\r\n";
            s += "Required " + ValueRequired + "   Priority " + Priority + "\r\n";
            // Only the first three of the six categories are shown.
            string s2 = string.Format("Target Proportions   Shields = {0:F2}   Orbital = {1:F2}   Other ={2:F2}", typeTarget[0], typeTarget[1], typeTarget[2]);
            s += s2 + "\r\n";
            return base.GetMonitorString(s + derivedInfo);
        }

        /// <summary>
        /// Use this to decide whether this request has been given all the value
        /// it needs to be fulfilled.
        /// </summary>
        /// <returns>True once no value is still needed.</returns>
        public override bool IsSatisfied()
        {
            return valueStillNeeded <= 0;
        }

        /// <summary>
        /// Only call this after allocation has occurred and you want to reset the request
        /// so it can be used again.
        /// </summary>
        /// <param name="forgetAllocated">True to reset evening if some products in production were allocated.</param>
        public override void ReInitialize(bool forgetAllocated)
        {
            // Note we never reset the colony defence states because new defences might have been built.
            // Nor do we reset the required value, because we want to wait till the new defences are
            // actually built before recalculating.
            base.ReInitialize(forgetAllocated);
            // Without forgetAllocated the totals keep the earlier allocations, so the mix still
            // counts units in production.
            if (forgetAllocated) {
                valueInProduction = 0;

                // Note we do not reset the ValueRequired
                // Reset the proportions.
                CountExistingDefenses();
                SetTargetProportions();
                SetModifiers();
            }
            // ValueRequired only falls in ItemProduced, so units in production are subtracted here
            // to avoid ordering them twice.
            valueStillNeeded = ValueRequired - valueInProduction;
        }

        /// <summary>
        /// Call to inform that a product has been produced.
        /// </summary>
        /// <param name="aip">The item number and colony involved.</param>
        /// <param name="forThis">True if it was produced because of this request rather than some other request.</param>
        public override void ItemProduced(AIProductionItem aip, bool forThis) {
            base.ItemProduced(aip, forThis);
            if (forThis) {
                // Only produced units lower the lasting requirement; allocations change only the
                // per-round counters.
                ValueRequired -= PolicyManager.GetValueOfDefence(aip.Item as DefenceType);
            }
        }
        #endregion Methods


        #region Private methods

        /// <summary>
        /// Counts the existing colony defences.
        /// </summary>
        private void CountExistingDefenses() {
            for (int i = 0; i < numTypes; i++)
                typeTotal[i] = 0;
            int num;
            foreach (DefenceType d in Colony.Defences)
            {
                // GetCount gives the number of units of type d, so the total is weighted by count.
                num = Colony.Defences.GetCount(d); ;
                AddItemToTotals(d, num);
            }
        }

        /// <summary>
        /// Adds the construction cost of the given facility to the required totals.
        /// </summary>
        /// <param name="dt">The facility.</param>
        /// <param name="num">The number of that facility.</param>
        private void AddItemToTotals(DefenceType dt, int num) {
            // Totals are measured in construction cost, not in unit count.
            typeTotal[GetTypeForItem(dt)] += (dt.ConstructionCost * num);
        }

        /// <summary>
        /// Sets the target proportions. The formula is a bit fiddly.
        /// </summary>
        private void SetTargetProportions() {

            // Count the max base cost of each type of defence available.
            int[] totalCosts = new int[numTypes];
            foreach (DefenceType d in DefenceType.Types)
                if (Colony.CanProduce(d)) {
                    int t = GetTypeForItem(d);
                    // The highest cost in each category stands for it; categories the colony
                    // cannot build stay at 0 and get a target of 0.
                    if (d.ConstructionCost > totalCosts[t])
                        totalCosts[t] = d.ConstructionCost;
                }

            // Specify the assock. rel. values for each type.
            float[] costMods = new float[numTypes] { 15, 25, 33, 20, 15, 8 };

            // Calculate the target proportions.
            // Sqrt the cost to reduce emphasis on costlier defences then
            // scale the result by the proportions above for each category.
            float t2 = 0;
            for (int i = 0; i < numTypes; i++) {
                // E.g. a most expensive shield costing 100 gives a weight of 15 * 10 = 150 before
                // normalising.
                costMods[i] *= (float)Math.Sqrt(totalCosts[i]);
                t2 += costMods[i];
            }
            // If nothing can be built, the earlier targets are kept, and they are all zero on the
            // first call.
            if (t2 == 0)
                return;
            for (int i = 0; i < numTypes; i++)
                typeTarget[i] = costMods[i] / t2;
        }

        /// <summary>
        /// Sets the modifiers used in calculating the priorities. These are arrived
        /// at by an ad hoc rule.
        /// </summary>
        private void SetModifiers() {
            float totalTotal = 0;
            for (int i = 0; i < numTypes; i++)
                totalTotal += typeTotal[i];
            // With no defences yet, every type is weighted equally.
            if (totalTotal == 0) {
                for (int i = 0; i < numTypes; i++)
                    typeModifier[i] = 1;
                return;
            }
            for (int i = 0; i < numTypes; i++) {
                float t = typeTotal[i] / totalTotal;
                // A share of half the target or less is capped at 2, which also avoids dividing by
                // a zero share.
                if (t * 2.0f <= typeTarget[i])
                    typeModifier[i] = 2;
                else
                    typeModifier[i] = typeTarget[i] / t;
                // Increase significance
                typeModifier[i] *= typeModifier[i];
            }
        }

        /// <summary>
        /// Gets the type index for a given defence.
        /// </summary>
        /// <param name="dt">The defence.</param>
        /// <returns>The index of D in those types we are tracking.</returns>
        private int GetTypeForItem(DefenceType dt) {
            // Order decides categories that overlap: shield beats carrier, jamming, ground attack
            // and orbital.
            if (dt.Has(CapabilityType.AreaShield))
                return 0;
            if (dt.Has(CapabilityType.FighterCarrier))
                return 3;
            if (dt.Has(CapabilityType.Jamming))
                return 4;
            if (dt.GroundAttack > 0)
                return 5;
            if (dt.Location == DefenceType.DeploymentLocation.Orbital)
                return 1;
            return 2;
        }

        /// <summary>
        /// Patches saves from before the 1.0.2 release where typeTotal, etc. did
        /// not exist.
        /// </summary>
        /// <param name="context">Not used.</param>
        [System.Runtime.Serialization.OnDeserialized]
        void OnDeserializedMethod(System.Runtime.Serialization.StreamingContext context) {
            // Fields that are missing from older serialized data come back null; arrays shorter
            // than numTypes are padded with zeros.
            if (typeTotal == null) {
                typeTotal = new float[numTypes];
                typeTarget = new float[numTypes];
                typeModifier = new float[numTypes];
            } else if (typeTotal.Length < numTypes) {
                Array.Resize<float>(ref typeTotal, numTypes);
                Array.Resize<float>(ref typeTarget, numTypes);
                Array.Resize<float>(ref typeModifier, numTypes);
            }
        }
        #endregion Private methods
    }
}

using System;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;

namespace Armada2526.CampaignAI {

    /// <summary>
    /// This request builds a facility that has the given capability.
    /// </summary>
    [Serializable]
    internal class RequestBuildFacilityWithCapability : RequestBuildFacilitiesBase {

        #region Constructors

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="ct">The capability we want.</param>
        /// <param name="level">The level of capability.</param>
        /// <param name="num">Ships of the category to build.</param>
        /// <param name="value">Base value of the product.</param>
        /// <param name="exclusive">True if no other ships may be allocated to this request.</param>
        public RequestBuildFacilityWithCapability(CapabilityType ct, int level, int num, float value, bool exclusive)
            : base(num, value, exclusive) {
            CapabilityType = ct;
            Level = level;
            return;
        }
        #endregion Constructors


        #region Properties

        /// <summary>
        /// The CapabilityType we are after.
        /// </summary>
        public CapabilityType CapabilityType { get; private set; }

        /// <summary>
        /// The level of capability required.
        /// </summary>
        public int Level { get; private set; }
        #endregion Properties


        #region Methods

        #region Overriden methods

        public override ProductionInterest IsInterested(AIProductionItem api) {

            // Expected to fail most of the time, so check it first.
            if (api.Item.Category != ProductionItem.ProductionCategory.Facility)
                return null;
            // The category check above ensures the cast works; an exact level match is required,
            // so a higher level is rejected too.
            FacilityType f = api.Item as FacilityType;
            if (f.Capabilities.CapabilityLevel(CapabilityType) != Level)
                return null;
            int num;
            float value = CalcValueAndNumber(api, out num);
            // Unlike RequestBuildFacilities, a negative value still passes this check.
            if (value == 0 || num == 0)
                return null;
            ProductionInterest pi = new ProductionInterest(api, this, num, value, Exclusive);
            PIList.Add(pi);
            return pi;
        }

        /// <summary>
        /// The type of request this is for printing in the monitor
        /// </summary>
        public override string RequestTypeName
        {
            get { return "Build Facility Capability"; }
        }

        /// <summary>
        /// Gets the string for printing request info in the monitor.
        /// </summary>
        /// <returns>The string with the information.</returns>
        public override string GetMonitorString(string derivedInfo) {
            string s;
            s = "Capability " + CapabilityType.Name + Level + " x " + Number + "\r\n";
            s += "Value " + Value + "\r\n";
            return base.GetMonitorString(s + derivedInfo);
        }

        /// <summary>
        /// Decendants calculate the number and value here.
        /// </summary>
        /// <param name="api">Facility calculation is for.</param>
        /// <param name="num">Returns the number of this type to produce.</param>
        /// <returns>The calculated value.</returns>
        protected override float CalcValueAndNumber(AIProductionItem api, out int num) {
            num = 0;

            // Before handling check that this is the right item!
            // Set numberRequired to -1 to stop further allocation, not to 0!
            if (numberRequied <= 0)
                return 0;

            float value = Value;

            // Now factor the colony building cost effectiveness into the value
            Colony c = api.ColonyRecord.Colony;
            int cost = c.CostToProduce(api.Item);
            if (cost != api.Item.ConstructionCost)
                value += (api.Item.ConstructionCost - cost);

            // Now factor in modifiers.
            // Get the most efficient facility that is producing ships, and only once
            // per colony per turn or the modifiers don't combine properly.
            if (CapabilityType == CapabilityType.ProduceDefences || CapabilityType == CapabilityType.ProduceGroundUnits) {
                // Non-functioning facilities score float.MinValue, so a working one is always
                // preferred when one exists.
                Facility fac = Cydato.AIUtils.FindBestMax<Facility>(c.Facilities, f => {
                    return f.Functioning ? f.FacilityType.Level(CapabilityType.ReduceProductionCosts) : float.MinValue;
                });
                if (fac != null) {
                    float mod = Rules.ProductionCostModifier(fac.FacilityType.Level(CapabilityType.ReduceProductionCosts));
                    // Dividing by the production cost modifier raises the value of colonies whose
                    // best facility reduces costs, as far as the modifier falls below 1.
                    value /= mod;
                }
                // Applied even when no facility was found.
                value /= Rules.SystemQualityProductionCostModifier(c.SystemQuality);
            }
            if (CapabilityType == CapabilityType.ProduceShips) {

                // Get the most efficient facility that is producing ships, and only once
                // per colony per turn
                Facility fac = Cydato.AIUtils.FindBestMax<Facility>(c.Facilities, f => {
                    return f.Functioning ? f.FacilityType.Level(CapabilityType.ReduceShipCosts) : float.MinValue;
                });
                if (fac != null) {
                    float mod = Rules.ProductionCostModifier(fac.FacilityType.Level(CapabilityType.ReduceShipCosts));
                    value /= mod;
                }
                value /= Rules.SystemQualityProductionCostModifier(c.SystemQuality);

                // Add a bit if military
                if (c.AutoManage.Enabled && c.AutoManage.CurrentStrategy == Colony.AutoManager.Strategy.Military)
                    value *= 2;

                // If more than two facs producing ships, reduce output.
                int shipyards = 0;
                foreach (Facility f in c.Facilities)
                    if (f.FacilityType.Has(CapabilityType.ProduceShips))
                        shipyards++;
                // The value is spread across existing shipyards, e.g. four shipyards give a factor
                // of 2/4 = 0.5, so new ones are discouraged.
                if (shipyards > 2)
                    value *= 2.0f / shipyards;
            } else if (CapabilityType is ResearchArea.ResearchCapabilityType) {
                // Scales the value by the colony's modifier for the research area the capability
                // belongs to.
                value *= c.ResearchModifiers[(CapabilityType as ResearchArea.ResearchCapabilityType).Area];
            }
            // Number is returned whole, as in RequestBuildFacilities.
            num = Number;
            return value;
        }
        #endregion Overriden methods
        #endregion Methods
    }
}

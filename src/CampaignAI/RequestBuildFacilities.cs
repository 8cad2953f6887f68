using System;
using Armada2526.CampaignAI;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;

namespace Armada2526.CampaignAI {
    /// <summary>
    /// This request is for a number of facilities of the same type.
    /// </summary>
    [Serializable]
    internal class RequestBuildFacilities : RequestBuildFacilitiesBase {

        #region Fields

        /// <summary>
        /// The position of the ships to be built.
        /// </summary>
        SPos _pos;

        /// <summary>
        /// Ships within this distance of Pos will count fully.
        /// </summary>
        int _withinDistance;

        /// <summary>
        /// Ships beyond this distance will never be built.
        /// </summary>
        int _maxDistance;

        /// <summary>
        /// The type of facility to be built.
        /// </summary>
        FacilityType facType;
        #endregion Fields


        #region Constructors

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="pos">Where you want the ship to end up</param>
        /// <param name="ft">The type of facility to build.</param>
        /// <param name="num">Ships of the category to build.</param>
        /// <param name="value">Base value of the product.</param>
        /// <param name="exlusive">True if no other ships may be allocated to this request.</param>
        public RequestBuildFacilities(SPos pos, FacilityType ft, int num, float value, bool exlusive)
                : base(num, value, exlusive)
        {
            _pos = pos;
            facType = ft;
        }
        #endregion Constructors


        #region Properties

        /// <summary>
        /// Where you want the ships to end up.
        /// </summary>
        public SPos Pos
        {
            get { return _pos; }
        }

        /// <summary>
        /// Ships within this distance are always valid for this request.
        /// </summary>
        public int WithinDistance
        {
            get { return _withinDistance; }
            set { _withinDistance = value; }
        }

        /// <summary>
        /// Ships beyond this distance are never valid for this request.
        /// </summary>
        public int MaxDistance
        {
            get { return _maxDistance; }
            set { _maxDistance = value; }
        }
        #endregion Properties


        #region Methods

        #region Overriden methods:

        public override ProductionInterest IsInterested(AIProductionItem api) {

            // Expected to fail most of the time, so check it first.
            if (api.Item.Category != ProductionItem.ProductionCategory.Facility)
                return null;

            // Check this is the right facility.
            if ((object)api.Item != (object)facType)
                return null;
            int num;
            float value = CalcValueAndNumber(api, out num);
            // Negative values are rejected here as well as zero, because the distance factor can
            // push the value below zero.
            if (value <= 0 || num == 0)
                return null;
            ProductionInterest pi = new ProductionInterest(api, this, num, value, Exclusive);
            // Stored so InformAllocated can re-score this interest after later allocations.
            PIList.Add(pi);
            return pi;
        }

        /// <summary>
        /// The type of request this is for printing in the monitor
        /// </summary>
        public override string RequestTypeName
        {
            get { return "Build Facilities"; }
        }

        /// <summary>
        /// Gets the string for printing request info in the monitor.
        /// </summary>
        /// <returns>The string with the information.</returns>
        public override string GetMonitorString(string derivedInfo) {
            string s;
            s = "At " + Pos.LocationName + " " + facType.Name + " x " + Number + "\r\n";
            s += "Value " + Value + "\r\n";
            return base.GetMonitorString(s + derivedInfo);
        }

        /// <summary>
        /// Decendants calculate the number and value here.
        /// </summary>
        /// <param name="api">Facility calculation is for.</param>
        /// <param name="num">Returns the number of this ship to produce.</param>
        /// <returns>The calculated value.</returns>
        protected override float CalcValueAndNumber(AIProductionItem api, out int num) {
            num = 0;

            // Before handling check that this is the right ship!
            // Set numberRequired to -1 to stop further allocation, not to 0!
            if (numberRequied <= 0)
                return 0;

            // If we should not build facilities so far away that they cannot get to the target
            // in one turn, then return no value.
            int dist = Game.sMap.MovementDistance(api.Pos, Pos);
            // With MaxDistance at 0 (the default), only items with a movement distance of 0 pass.
            if (dist > MaxDistance)
                return 0;

            // Now calculate the value.
            float value = Value;

            // Now adjust for distance
            if (dist > WithinDistance)
                value *= ((float)MaxDistance - (float)dist) / (MaxDistance + 1f - WithinDistance);

            // Now adjust for items that are not yet started
            if (api.Delay > 1)
                value /= (1 + api.Delay / api.Item.ConstructionTime);

            // Now factor the colony building cost effectiveness into the value
            Colony c = api.ColonyRecord.Colony;
            int cost = c.CostToProduce(api.Item);
            if (cost != api.Item.ConstructionCost)
                value += (api.Item.ConstructionCost - cost);

            if (c.AutoManage.Enabled && c.AutoManage.CurrentStrategy == Colony.AutoManager.Strategy.Research) {
                // If this assignment will aid in reseach, then make it more desirable:
                foreach (Capability ct in api.Item.Capabilities)
                    if (Array.Find<ResearchArea.ResearchCapabilityType>(ResearchArea.ResearchCapabilities, x => { return (object)x == (object)ct.Ability; }) != null)
                        value *= 2;
            }
            // The full requested Number is returned, not the remainder; numberRequied only acts as
            // the on/off gate.
            num = Number;
            return value;
        }
        #endregion Overriden methods
        #endregion Methods
    }
}

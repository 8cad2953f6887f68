using System;
using Armada2526.CampaignAI;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Cydato;

namespace Armada2526.CampaignAI {

    /// <summary>
    /// This request is to build some ground units at the given colony.
    /// The value for defences are chosen by a single value.
    /// </summary>
    [Serializable]
    internal class RequestBuildGroundUnits : ProductionRequestBase {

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
        /// Constructor.
        /// </summary>
        /// <param name="pos">Where the ground units are needed.</param>
        /// <param name="pri">The value the AI places on next unit of defence.</param>
        /// <param name="value">The number of ships of Pri that will complete the request,
        /// may be set to zero if PB is to be ignored.</param>
        public RequestBuildGroundUnits(SPos pos, float pri, float value)
                : base(true)
        {
            Pos = pos;
            ValueRequired = value;
            Priority = pri;
            // MaxDistance of 0 means only units built at Pos qualify, until a caller raises it.
            MaxDistance = 0;
            WithinDistance = 1;
            return;
        }

        /// <summary>
        /// Where the defence must go.
        /// </summary>
        public SPos Pos { get; protected set; }

        /// <summary>
        /// The value required to complete this request.
        /// </summary>
        public float ValueRequired { get; protected set; }

        /// <summary>
        /// The current calculated overall priority for defences.
        /// </summary>
        public float Priority { get; protected set; }

        /// <summary>
        /// The maximum distance away that an allocated unit may be from the target.
        /// </summary>
        public int MaxDistance { get; set; }

        /// <summary>
        /// The distance within which a unit is worth the full value.
        /// </summary>
        public int WithinDistance { get; set; }

        public override string RequestTypeName {
            get { return "Build Ground Units"; }
        }

        public override ProductionInterest IsInterested(AIProductionItem aip) {

            if (!(aip.Item is GroundUnitType))
                return null;

            // If too far away then no good.
            if (aip.Pos != Pos && Game.sMap.MovementDistance(aip.Pos, Pos) > MaxDistance)
                return null;

            // Returns null if there are no value defences required.
            if (valueStillNeeded <= 0)
                return null;

            // The type check above ensures the cast works.
            float value = PolicyManager.GetValueOfGroundUnit(aip.Item as GroundUnitType);

            // What do we tell them to do?
            int num = Utils.DivideRoundingUp((int)Math.Ceiling(valueStillNeeded), value);

            // What value does it have to them?
            float v = Priority + value;

            // Return it.
            ProductionInterest pi = new ProductionInterest(aip, this, num, v, Exclusive);
            // Kept in PIList, so later allocations re-score it.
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
                // Only allocations to this request count, whether or not it is exclusive.
                float value = PolicyManager.GetValueOfGroundUnit(aip.Item as GroundUnitType);
                valueStillNeeded -= value;
                if (aip.InProduction)
                    valueInProduction += value;
                // Each stored interest now asks only for what is still needed; once the request is
                // met it neither asks nor bids, so it cannot win an item another request needs.
                foreach (ProductionInterest pi in PIList) {
                    if (valueStillNeeded <= 0) {
                        pi.Value = 0;
                        pi.Number = 0;
                    } else {
                        pi.Number = Utils.DivideRoundingUp((int)Math.Ceiling(valueStillNeeded),
                            PolicyManager.GetValueOfGroundUnit(pi.AIProductionItem.Item as GroundUnitType));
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
            string s = "At " + Pos.LocationName + "\r\n";
            s += "Required " + ValueRequired + "   Priority " + Priority + "\r\n";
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
            if (forgetAllocated)
                valueInProduction = 0;
            // In-production value is subtracted because ValueRequired only falls once units are
            // actually produced.
            valueStillNeeded = ValueRequired - valueInProduction;
        }

        /// <summary>
        /// Call to inform that a product has been produced.
        /// </summary>
        /// <param name="aip">The item number and colony involved.</param>
        /// <param name="forThis">True if it was produced because of this request rather than some other request.</param>
        public override void ItemProduced(AIProductionItem aip, bool forThis) {
            base.ItemProduced(aip, forThis);
            if (forThis)
                ValueRequired -= PolicyManager.GetValueOfGroundUnit(aip.Item as GroundUnitType);
        }
    }
}

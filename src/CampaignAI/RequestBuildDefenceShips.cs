using System;
using Armada2526.Campaign;
using Armada2526.CampaignAI;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;

namespace Armada2526.CampaignAI {

    /// <summary>
    /// This class is for requests to build a batch of ships to act in a defensive capacity.
    /// Ships are of various classes and given different proportions of overall strength for defence.
    /// </summary>
    /// <remarks>
    /// This request has a priority that is added to any calculated by the ProductionAllocator.
    /// It also need not be exclusive to this request: some ships for defence may be built at a colony
    /// even if this request is unsatisfied.
    /// </remarks>
    [Serializable]
    internal class RequestBuildDefenceShips : RequestBuildShipsAt {

        private static ProportionSet standardProportionSet;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="p">The player the ships are for.</param>
        /// <param name="pos">Where you want the ship to end up</param>
        /// <param name="priority">The "value" of this item; i.e what you would be prepared to part with to buy it.</param>
        /// <param name="strengthNeeded">The strength for ships of "priority" required to complete the request.</param>
        /// <param name="exclusive">True if no other ships may be allocated to this request.</param>
        public RequestBuildDefenceShips(Player p, SPos pos, float priority, float strengthNeeded, bool exclusive)
                : base(pos, priority, strengthNeeded, exclusive) {
            // standardProportionSet is built by the static constructor before any instance exists.
            PropTracker = new ProportionTracker(standardProportionSet, p);
            // Existing ships count toward the defence mix from the start.
            PropTracker.CreateStartTotals(p.AIPlayer.ResourceManager.ExistingShipPowerValues);
        }

        static RequestBuildDefenceShips() {
            ProportionSet ps = new ProportionSet();
            ps.Add(ShipCategory.AirAttack, ShipSpeedCategory.Slow, 10);
            ps.Add(ShipCategory.Carrier, ShipSpeedCategory.Slow, 7);
            ps.Add(ShipCategory.AirCombat, ShipSpeedCategory.Slow, 15);
            ps.Add(ShipCategory.StandOffAirAttack, ShipSpeedCategory.Slow, 4);
            standardProportionSet = ps;
        }
        /// <summary>
        /// The type of request this is for printing in the monitor
        /// </summary>
        public override string RequestTypeName {
            get { return "Build Defence Ships"; }
        }

        /// <summary>
        /// Checks whether this ship is a match for the request.
        /// </summary>
        /// <param name="api">The proposed ship and colony.</param>
        /// <returns>True if the ship matches.</returns>
        protected override bool MatchShip(AIProductionItem api) {
            ShipType st = api.Item as ShipType;
            float value = GetValue(st);
            // With the integer division a ship of cost 11 needs a value of at least 5.
            return value >= st.ConstructionCost / 2;
        }

        /// <summary>
        /// We want the stongest ship in a category, but what is "strongest" if multiple categories satisfy?
        /// Note this must match the calculated attack value that the player ordinarily uses for the AI
        /// (not the default for ShipType). The rule is: the "other" category with the greatest
        /// absolute attack power should count for AS.
        /// </summary>
        /// <param name="st">The type of ship we are considering.</param>
        /// <returns>The attack value in the runtime game context.</returns>
        protected override float GetValue(ShipType st) {
            // Covers calls made before the constructor sets PropTracker; it then falls back to the
            // construction cost.
            if (PropTracker == null)
                return st.ConstructionCost;
            return PropTracker.GetBestPower(st);
        }
    }
}

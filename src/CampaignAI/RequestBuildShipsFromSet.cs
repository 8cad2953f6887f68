using System;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;

namespace Armada2526.CampaignAI {

    /// <summary>
    /// This class is for requests to build ships that are valid by some delegate rule rather then
    /// by mission, category or colony. The request must provide the priority and total strength it
    /// wants, and the strength of each ship is calculated by the concrete derivitive.
    /// The ships can be built anywhere.
    /// </summary>
    [Serializable]
    internal class RequestBuildShipsFromSet : RequestBuildShipsByStrength {

        /// <summary>
        /// A delegate which decides whether a ship is a valid selection for this request.
        /// </summary>
        public ShipMatchDelegate MatchDelegate;

        private Player player;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="p">The player the ships are for.</param>
        /// <param name="set">The proportions of ship categories to build.</param>
        /// <param name="priority">The "value" of this item; i.e.nwhat you would be you prepared to part with to buy it.</param>
        /// <param name="amount">The strength of ships of "priority" required to complete the request.</param>
        /// <param name="exclusive">True if no other ships may be allocated to this request.</param>
        public RequestBuildShipsFromSet(Player p, ProportionSet set, float priority, float amount,
            bool exclusive)
            : base(priority, amount, exclusive) {
            PropTracker = new ProportionTracker(set, p);
            player = p;
            // By default a ship matches only if its power for its best category is more than half
            // its construction cost.
            MatchDelegate = x => { return GetValue(x) > (x.ConstructionCost / 2); };
        }

        public void AccountForExistingShipMix() {
            // Seeds the mix with ships that already exist, so the tracker builds toward the target
            // instead of from zero.
            PropTracker.CreateStartTotals(player.AIPlayer.ResourceManager.ExistingShipPowerValues);
        }

        protected override float CalcValueAndNumber(AIProductionItem api, out int num) {
            num = 0;

            // Before handling check that AVC is still not satisfied!
            // Set valueStillRequired to -1 to stop further allocation, not to 0!
            if (valueStillRequired < 0)
                return 0;

            ShipType st = api.Item as ShipType;
            float value = GetValue(st);

            // How many do we need to satisfy?
            num = Cydato.Utils.DivideRoundingUp((int)valueStillRequired, value);
            // Returns the raw power with no distance or delay scaling, since these ships may be
            // built anywhere.
            return value;
        }

        /// <summary>
        /// Checks whether this ship is a match for the request.
        /// </summary>
        /// <param name="api">The proposed ship and colony.</param>
        /// <returns>True if the ship matches.</returns>
        protected override bool MatchShip(AIProductionItem api) {
            return MatchDelegate(api.Item as ShipType);
        }

        /// <summary>
        /// We want the stongest ship in a category, but what is "strongest" if multiple categories satisfy?
        /// We apply the following rule: the "other" category with the greatest power relative to the
        /// "standard ship" of that category is desemed to be the closest fit. The rules for power functions
        /// are queried through a delegate. Standard ships are supplied by default.
        /// </summary>
        /// <param name="st">The type of ship we are considering.</param>
        /// <returns>The calculated value.</returns>
        protected override float GetValue(ShipType st) {
            // The ship is valued by the single category index that suits it best.
            int index = PropTracker.GetBestPowerWeightedIndex(st);
            float power = PropTracker.GetPowerForIndex(st, index);
            return power;
        }

        /// <summary>
        /// The type of request this is for printing in the monitor
        /// </summary>
        public override string RequestTypeName {
            get { return "Build Ship From Set"; }
        }

        /// <summary>
        /// Gets the string for printing request info in the monitor.
        /// </summary>
        /// <returns>The string with the information.</returns>
        public override string GetMonitorString(string derivedInfo) {
            string s = "";
            foreach (ProportionSet.CategoryProportion cp in PropTracker.PropSet.Items) {
                s += String.Format("{0:s} {1:F2}   ", cp.category.ToString(), cp.proportion);
            }
            s += "\r\n";
            return base.GetMonitorString(s + derivedInfo);
        }
    }
}

using System;
using Armada2526.Campaign;
using Armada2526.CampaignAI;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Cydato;

namespace Armada2526.CampaignAI {
    /// <summary>
    /// This class is for requests to build ships at a given location within a given number of turns.
    /// </summary>
    [Serializable]
    internal abstract class RequestBuildShipsAt : RequestBuildShipsByStrength {

        /// <summary>
        /// A field, not a property; derived classes read it directly.
        /// </summary>
        protected SPos Pos;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="pos">Where you want the ship to end up</param>
        /// <param name="priority">The "value" of this item; i.e. what you would be you prepared to part with to buy it.</param>
        /// <param name="strengthNeeded">The strength of ships of "priority" required to complete the request.</param>
        /// <param name="exclusive">True if no other ships may be allocated to this request.</param>
        public RequestBuildShipsAt(SPos pos, float priority, float strengthNeeded, bool exclusive)
                : base(priority, strengthNeeded, exclusive) {
            Pos = pos;
            MaxTurns = 6;
            WithinTurns = 1;
        }
        #region Properties

        /// <summary>
        /// Ships beyond this distance are never valid for this request.
        /// </summary>
        public int MaxTurns { get; set; }

        /// <summary>
        /// Ships with less than this number of turns to get there will count fully.
        /// </summary>
        public int WithinTurns { get; set; }
        #endregion Properties


        #region Overriden methods:

        protected override float CalcValueAndNumber(AIProductionItem api, out int num) {
            num = 0;

            // Before handling check that this is the right ship!
            // Set numberRequired to -1 to stop further allocation, not to 0!
            if (valueStillRequired < 0)
                return 0;

            // Now check it is the right kind of ship.
            ShipType st = api.Item as ShipType;

            // If we should not build ships so far away that they cannot get to the target
            // in one turn, then return no value.
            int turns = TurnsToTarget(api);
            // A negative turn count is treated as unreachable within MaxTurns.
            if (turns < 0)
                return 0;
            // Build delay is added, so the limit applies to the total time before arrival.
            turns += (int)api.Delay;
            if (turns > MaxTurns)
                return 0;

            // Now calculate the value.
            float value = GetValue(st);
            float v = value;

            // Now adjust for distance
            if (turns > WithinTurns)
                v *= ((float)MaxTurns - (float)turns) / (MaxTurns + 1f - WithinTurns);

            // How many do we need to satisfy?
            num = Utils.DivideRoundingUp((int)valueStillRequired, value);
            return v;
        }
        #endregion Overriden methods

        #region Methods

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
            string s;
            s = "At " + Pos.LocationName + "\r\n";
            return base.GetMonitorString(s + derivedInfo);
        }

        public override ProductionInterest IsInterested(AIProductionItem api) {

            // store=false so only interests that pass the distance check below reach PIList.
            ProductionInterest pi = base.IsInterested(api, false);
            if (pi == null)
                return null;

            // Check that it's close enough
            int dist = TurnsToTarget(api);
            // Unlike CalcValueAndNumber, this check leaves out build delay.
            if (dist > MaxTurns || dist < 0)
                return null;

            PIList.Add(pi);
            return pi;
        }

        /// <summary>
        /// Gets the approximate number of turns till we can be there.
        /// </summary>
        /// <param name="api">The proposed production item.</param>
        /// <returns>The approximate number of turns.</returns>
        protected int TurnsToTarget(AIProductionItem api) {
            Player p = AIPlayer.Current.Player;
            int speed = (api.Item as ShipType).Speed;
            int dust = p.Capabilities.CapabilityLevel(CapabilityType.DustNavigation);
            MoveCaps mc = new MoveCaps(speed, dust);
            // The search is capped at MaxTurns and avoids unstable wormholes; the result uses this
            // player's dust navigation level.
            int num = PathManager.GetTurns(api.Pos, Pos, AIPlayer.Current.Player,
                mc, MovePath.MovementRestriction.NoUnstableWormholes, MaxTurns);
            return num;
        }

        #endregion Methods
    }
}

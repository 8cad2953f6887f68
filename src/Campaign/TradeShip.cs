/*
 * Tracks, for each player, the ships that export trade goods. They are kept in a static array of
 * lists indexed by player index, which InitForNewGame creates or OnGameLoad restores before any
 * other static member runs. NewShip wraps a ship, files it under its controlling player and
 * refreshes its routes. ShipDestroyed and ControlChanged unfile it, flag each route destination
 * for trade recalculation and disconnect its routes. UpdateMovers is polled to notice position
 * changes, re-check route range and refresh route paths. GetSaveData returns the live array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;

namespace Armada2526.Campaign
{
    [Serializable]
    class TradeShip
    {
        public readonly Ship Ship;
        /// <summary>
        /// Fixed at construction, so a change of owner is handled by ControlChanged building a new
        /// wrapper rather than by changing this field.
        /// </summary>
        public readonly Player Player;

        /// <summary>
        /// Last position seen by UpdateMovers; comparing it with Ship.Pos is how movement is
        /// detected.
        /// </summary>
        public SPos Pos { get; private set; }

        public readonly List<TradeRoute> ExportTradeRoutes = new List<TradeRoute>();
        public readonly List<Trade.TradeItem> ExportItems = new List<Trade.TradeItem>();

        private TradeShip(Ship s)
        {
            Ship = s;
            Player = s.ControlPlayer;
            Pos = s.Pos;
            // The race's item slot may be null when the race has no item of its own, and nothing
            // is added then.
            if (Trade.RaceItems[Player.Race.Index] != null) ExportItems.Add(Trade.RaceItems[Player.Race.Index]);
            if (Player.Capabilities.HasCapability(CapabilityType.SourceAlienRelics))
                ExportItems.Add(Trade.AlienRelics);
        }

        /// <summary>
        /// Filters the exports for one colony. An item is dropped if the colony already lists it as
        /// a special export, or if it belongs to the colony owner's race. An item with a null Race
        /// passes the race test for every colony.
        /// </summary>
        internal List<Trade.TradeItem> GetExportItems(Colony dest)
        {
            List<Trade.TradeItem> ret = new List<Trade.TradeItem>();
            foreach (Trade.TradeItem ti in ExportItems)
            {
                if(!dest.SpecialExportItems.Contains(ti))
                    if(ti.Race == null || dest.ControllingPlayer.Race != ti.Race) ret.Add(ti);
            }
            return ret;
        }

        public void SetPos(SPos newPos) { Pos = newPos; }


        private static List<TradeShip>[] tradeShips;

        public static void InitForNewGame()
        {
            // One list per player slot, so Game.players must already hold every player when this
            // runs.
            tradeShips = new List<TradeShip>[Game.players.Count];
            for (int i = 0; i < Game.players.Count; i++) tradeShips[i] = new List<TradeShip>();
        }

        public static IEnumerable<TradeShip> ShipsOf(Player p)
        {
            foreach (TradeShip ts in tradeShips[p.Index]) yield return ts;
        }

        public static IEnumerable<TradeShip> AllShips()
        {
            for (int pi = 0; pi < tradeShips.Length; pi++) foreach (TradeShip ts in tradeShips[pi]) yield return ts;
        }

        /// <summary>
        /// The new wrapper has no routes yet, so UpdateRoutes here only flags foreign trade-mission
        /// colonies for recalculation.
        /// </summary>
        public static void NewShip(Ship s) { TradeShip ts = new TradeShip(s); tradeShips[s.ControlPlayer.Index].Add(ts); ts.UpdateRoutes(); }
        
        public static void ShipDestroyed(Ship s)
        {
            TradeShip ts = tradeShips[s.ControlPlayer.Index].Find(x => x.Ship == s);
            if (ts == null) return;
            tradeShips[s.ControlPlayer.Index].Remove(ts);
            // Destinations are flagged before the disconnect loop, while the routes still name
            // them.
            foreach (TradeRoute tr in ts.ExportTradeRoutes) Trade.MarkForRecalc(tr.Destination);
            // Iterates over a copy so that Disconnect may alter ExportTradeRoutes without breaking
            // the enumeration.
            List<TradeRoute> list = new List<TradeRoute>(ts.ExportTradeRoutes);
            foreach (TradeRoute tr in list) tr.Disconnect();
        }

        public static void ControlChanged(Ship s, Player oldOwner)
        {
            // Searched under the old owner's index, because the ship's ControlPlayer already names
            // the new owner.
            TradeShip ts = tradeShips[oldOwner.Index].Find(x => x.Ship == s);
            if (ts == null) return;
            tradeShips[oldOwner.Index].Remove(ts);
            foreach (TradeRoute tr in ts.ExportTradeRoutes) Trade.MarkForRecalc(tr.Destination);
            List<TradeRoute> list = new List<TradeRoute>(ts.ExportTradeRoutes);
            foreach (TradeRoute tr in list) tr.Disconnect();
            // Re-registers the ship under its new owner, rebuilding the export items from that
            // player's race and capabilities.
            NewShip(s);
        }

        public static void UpdateMovers()
        {
            for (int i = 0; i < tradeShips.Length; i++)
            {
                foreach (TradeShip ts in tradeShips[i])
                {
                    if (ts.Pos != ts.Ship.Pos)
                    {
                        ts.Pos = ts.Ship.Pos;
                        ts.UpdateRoutes();
                        foreach (TradeRoute tr in ts.ExportTradeRoutes) tr.UpdatePath();
                    }
                }
            }
        }

        internal static void OnGameLoad(List<TradeShip>[] loadedData)
        {
            if (loadedData == null) InitForNewGame();
            else tradeShips = loadedData;
        }

        internal static List<TradeShip>[] GetSaveData() { return tradeShips; }

        /// <summary>
        /// Drops routes whose destination is out of range and flags every current destination, kept
        /// or dropped, for recalculation.
        /// </summary>
        private void UpdateRoutes()
        {
            List<TradeRoute> removeList = new List<TradeRoute>();
            foreach (TradeRoute tr in ExportTradeRoutes)
            {
                if (!Trade.InTradeRange(this, tr.Destination)) { removeList.Add(tr); Trade.MarkForRecalc(tr.Destination); }
                else Trade.MarkForRecalc(tr.Destination); //Trade must be recalced for any colony we have a route to
            }
            foreach (TradeRoute tr in removeList) tr.Disconnect();
            foreach (Facility ff in Player.ForeignFacilities) //We need to mark a trade recalc for all colonies we know about with trade missions that dont have a route to 
            {                                                 //us yet (because we may have moved into range so they could just have gotten a faster route that overrides our).
                // Only working trade-mission facilities count, and only where neither side has a
                // general embargo on the other.
                if (ff.HasCapability(CapabilityType.TradeMission) && ff.Functioning && !Game.Diplomacy.EitherHasGeneralEmbargo(Player, ff.Colony.ControllingPlayer))
                    if (!ExportTradeRoutes.Exists(x => x.Destination == ff.Colony)) Trade.MarkForRecalc(ff.Colony);
            }
        }
    }
}

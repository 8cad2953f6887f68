/*
 * Models a trade route from either a source colony or a source ship to a destination colony, with
 * the items it may carry and records of what is being traded. The constructors set either
 * SourceColony or SourceShip and leave the other null, and later members branch on whether
 * SourceColony is null. Connect registers the route with both ends and Disconnect removes it.
 * UpdatePath looks for a movement path and refreshes Length and the domestic-discounted
 * ModifiedLength, and UpdateAvailableItems refills the item list from the source. RouteOpen and
 * CanTrade decide whether trade may flow given war, embargo, unrest and enemy fleets, and
 * CalcTourismModifier scales tourism trade.
 */
using System;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;

namespace Armada2526.Campaign
{
    [Serializable]
    class TradeRoute
    {
        /// <summary>
        /// The colony where the trade route starts, as an item may not be able to be traded from a Colony
        /// to the Destination Colony, but they may be able to be traded from the colony to a ship, which
        /// then moves to the Destination.
        /// </summary>
        public Colony SourceColony;
        /// <summary>
        /// The ship where the trade route starts, when it does not start at a colony.
        /// </summary>
        public readonly TradeShip SourceShip;
        /// <summary>
        /// Where the trade route will end.
        /// </summary>
        public readonly Colony Destination;
        /// <summary>
        /// The items that can be traded on this route
        /// </summary>
        public readonly System.Collections.Generic.List<Trade.TradeItem> AvailableItems;
        /// <summary>
        /// True when the source and destination share a controlling player at construction; it
        /// shortens ModifiedLength and reduces tourism.
        /// </summary>
        public readonly bool Domestic;
        public readonly Player SourcePlayer;

        /// <summary>
        /// CurrentTrade is listed in the tooltip; this class reads both lists but never adds to
        /// them.
        /// </summary>
        public readonly System.Collections.Generic.List<ItemRecord> CurrentTrade = new System.Collections.Generic.List<ItemRecord>();
        public readonly System.Collections.Generic.List<ItemRecord> PreviousTrade = new System.Collections.Generic.List<ItemRecord>();
        /// <summary>
        /// Read only in OnDeserialized, which moves any value it holds into SourceColony and then
        /// clears it.
        /// </summary>
        private Colony Source;

        [Serializable()]
        public class ItemRecord
        {
            public readonly Trade.TradeItem Item;
            public readonly int TradeValue;
            public readonly int CustomsValue;

            public ItemRecord(Trade.TradeItem ti, int val, int customs)
            {
                Item = ti;
                TradeValue = val;
                CustomsValue = customs;
            }
        }

        public TradeRoute(Colony from, Colony to, float time, System.Collections.Generic.List<Trade.TradeItem> items)
        {
            SourceColony = from;
            Destination = to;
            Length = time;
            SourcePlayer = from.ControllingPlayer;
            AvailableItems = new System.Collections.Generic.List<Trade.TradeItem>();
            AvailableItems.AddRange(items);
            Domestic = from.ControllingPlayer == to.ControllingPlayer;
            UpdateModifierLength();
        }

        public TradeRoute(TradeShip ts, Colony to, float time, System.Collections.Generic.List<Trade.TradeItem> items)
        {
            SourceShip = ts;
            Destination = to;
            Length = time;
            SourcePlayer = ts.Player;
            AvailableItems = new System.Collections.Generic.List<Trade.TradeItem>();
            AvailableItems.AddRange(items);
            Domestic = ts.Player == to.ControllingPlayer;
            UpdateModifierLength();
        }

        public float Length { get; private set; }
        public float ModifiedLength { get; private set; }
        public SPos SourceSquare
        {
            get
            {
                // A ship-sourced route uses the ship's current position, so the source square
                // follows the ship.
                if (SourceColony == null)
                    return (SourceShip.Pos);
                else
                    return (SourceColony.Pos);
            }
        }

        public MovePath Path { get; set; }

        public bool CanTrade(Trade.TradeItem ti)
        {
            // The embargo is checked only when the destination's current controller differs from
            // the source player.
            if (SourcePlayer != Destination.ControllingPlayer &&
                Game.Diplomacy.Embargoed(SourcePlayer, Destination.ControllingPlayer, ti))
                return false;
            // Tourism is refused whenever its modifier is exactly 0, for example when the source
            // colony's state is beyond Calm or when liking is below -0.5.
            if (ti == Trade.Tourism && CalcTourismModifier() == 0)
                return false;

            return true;
        }


        /// <summary>
        /// Returns false at the first blocking condition. These are: war between the two players,
        /// turmoil at a source colony, a general embargo by either side, or any fleet at the source
        /// square or the destination that is at war with either player.
        /// </summary>
        public bool RouteOpen()
        {
            if (Game.Diplomacy.AtWar(Destination.ControllingPlayer, SourcePlayer))
                return false;
            if (SourceColony != null && SourceColony.PopulationState == Colony.PopulationStatus.Turmoil)
                return false;
            if (Game.Diplomacy.EitherHasGeneralEmbargo(SourcePlayer, Destination.ControllingPlayer))
                return false;

            foreach (Fleet f in Fleet.InSquare(SourceSquare))
            {
                if (Game.Diplomacy.AtWar(f.Player, Destination.ControllingPlayer))
                    return false;
                if (Game.Diplomacy.AtWar(f.Player, SourcePlayer))
                    return false;
            }

            foreach (Fleet f in Fleet.InSquare(Destination.Pos))
            {
                if (Game.Diplomacy.AtWar(f.Player, Destination.ControllingPlayer))
                    return false;
                if (Game.Diplomacy.AtWar(f.Player, SourcePlayer))
                    return false;
            }


            return true;
        }

        public void UpdatePath()
        {
            // The first search keeps the standard trade movement restrictions, and the second
            // retries while ignoring the movement mask. If both fail, Path is null and Length and
            // ModifiedLength keep their previous values.
            Path = PathManager.GetPath(SourceSquare,
                                                      Destination.Pos,
                                                      SourcePlayer, Trade.standardTradeCaps,
                                                       Trade.standardMoveRestrictions);
            if (Path == null)
                Path = PathManager.GetPath(SourceSquare,
                                                          Destination.Pos,
                                                          SourcePlayer, Trade.standardTradeCaps,
                                                           Trade.standardMoveRestrictions | MovePath.MovementRestriction.IgnoreMoveMask);
            if (Path != null)
            {
                Length = Path.GetTime();
                UpdateModifierLength();
            }
        }

        public string GetDescriptionForToolTip(Player p)
        {
            string txt;
            // With a player, both ends are named as that player knows those locations; without
            // one, the source colony's name or a StringDB fallback for ship sources is used.
            if (p != null)
                txt = string.Format(Cydato.StringDB.LOC[1780], p.NameForLocation(SourceSquare), p.NameForLocation(Destination.Pos)) + "\n";
            else
            {
                string name = (SourceColony == null) ? Cydato.StringDB.LOC[1783] : SourceColony.Name;
                txt = string.Format(Cydato.StringDB.LOC[1780], name, Destination.Name) + "\n";
            }

            // Each current trade item adds an indented line with its trade and customs values;
            // when nothing is traded, a single StringDB line is shown instead.
            if (CurrentTrade.Count == 0)
                txt += Cydato.StringDB.LOC[1781];
            else
            {
                foreach (ItemRecord ir in CurrentTrade)
                {
                    string name = ir.Item.Name;
                    string availables = string.Format(Cydato.StringDB.LOC[1782], name, ir.TradeValue, ir.CustomsValue);
                    txt += "  " + availables + "\n";
                }
            }

            return txt;
        }

        /// <summary>
        /// Reverses Connect by removing the route from the destination's import list and from the
        /// export list of whichever source it has.
        /// </summary>
        public void Disconnect()
        {
            Destination.ImportTradeRoutes.Remove(this);
            if (SourceColony != null)
                SourceColony.ExportTradeRoutes.Remove(this);
            else
                SourceShip.ExportTradeRoutes.Remove(this);
        }

        public void Connect()
        {
            Destination.ImportTradeRoutes.Add(this);
            if (SourceColony != null)
                SourceColony.ExportTradeRoutes.Add(this);
            else
                SourceShip.ExportTradeRoutes.Add(this);
        }

        public void UpdateAvailableItems()
        {
            // The list is cleared first, so items the source no longer exports to this destination
            // drop out.
            AvailableItems.Clear();
            if (SourceColony != null)
                AvailableItems.AddRange(SourceColony.GetExportItems(Destination));
            else
                AvailableItems.AddRange(SourceShip.GetExportItems(Destination));
        }

        /// <summary>
        /// Multiplies factors, starting from 1. Example: a foreign route with liking 0.1, an enemy
        /// allowed in the source square and pollution 4 gives 1 × 0.6 × 0.25 × 0.5 = 0.075, which
        /// is then multiplied by the colony's TourismModifier.
        /// </summary>
        public float CalcTourismModifier()
        {
            // Tourism gets decreased for:
            // Other player's territory,
            // Neighbouring races that like you less
            // Pollution

            float mod = 1.0f;
            Player dp = Destination.ControllingPlayer;
            // Any source colony state beyond Calm ends tourism outright.
            if (SourceColony != null && SourceColony.PopulationState > Colony.PopulationStatus.Calm)
                return 0;

            if (Domestic)
                mod *= 0.33f;
            else
            {
                double liking = dp.AIPlayer.Relations.GetLiking(SourcePlayer);
                // Else, liking relationship starts to matter
                if (liking < -.5)
                    return 0;

                // Liking between -0.5 and 0.5 scales tourism linearly from 0 to 1, so liking 0
                // halves it; liking of 0.5 or more leaves it unchanged.
                if (liking < .50)
                    mod *= (float)(liking + .5);
            }

            // Only one 0.25 penalty applies, however many enemies may enter the source square.
            foreach (Player p in Armada2526.CoreGame.Game.Diplomacy.GetEnemyList(SourcePlayer))
                if (p.MovementMask.Allowed(SourceSquare))
                {
                    mod *= .25f;
                    break;
                }

            if (SourceColony != null)
            {
                int poll = SourceColony.Pollution;
                // Pollution up to 2 has no effect; above that the factor is 2/poll, so pollution 5
                // gives 0.4.
                if (poll > 2)
                    mod *= 2f / poll;
                mod *= SourceColony.TourismModifier;
            }
            
            return mod;
        }


        private void UpdateModifierLength()
        {
            // A domestic route counts 67% of its travel time, so Length 10 gives ModifiedLength
            // 6.7.
            if (Domestic)
                ModifiedLength = Length * 0.67f;
            else
                ModifiedLength = Length;
        }

        [System.Runtime.Serialization.OnDeserialized()]
        void OnDeserialized(System.Runtime.Serialization.StreamingContext context)
        {

            if (Source != null)
            {
                SourceColony = Source;
                Source = null;
            }

        }
    }
}

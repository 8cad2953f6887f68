/*
 * Defines the kinds of item a player can put on one side of a diplomatic negotiation: a
 * technology, permission to build, ships, an attack, ending or imposing an embargo, and exporting
 * a trade good. Each class gives the UI its text and tooltip. Its Enable decides whether the item
 * may be added, given what the negotiation's ItemsOffered and ItemsDemanded lists already hold.
 * GetItemInstance or an editor dialog turns the item into a concrete instance. In most classes a
 * demand means the Listener gives and the Proposer receives, and an offer means the reverse.
 * Static helpers list the colonies, fleet positions, trade goods or players that may be used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Armada2526.Campaign;
using static Armada2526.Campaign.Trade;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.Diplomacy.UI;
using Cydato;
using Cydato.Forms;

namespace Armada2526.Diplomacy
{
    /// <summary>
    /// Offers or demands one technology. It allows several per negotiation, but not the same
    /// technology twice on one side.
    /// </summary>
    class OfferTechnology : OfferItemBase
    {
        public TechnologyItem Item { get; set; }

        public OfferTechnology(Negotiation neg, bool demand, TechnologyItem ti)
            :base(neg, demand)
        {
            Item = ti;
        }

        public override string Text => Item.Name;

        public override string ToolTipText
        {
            get
            {
                string text = Item.ShortDescription;
                return text;
            }
        }

        protected override Type InstanceType => typeof(InstanceGiveTechnology);
        protected override bool AllowedOnBothSides => true;
        protected override bool AllowMoreThanOne => true;

        public override OfferItemInstance GetItemInstance()
        {
            // As a demand the Listener hands the technology to the Proposer. As an offer the
            // Proposer hands it to the Listener.
            Player actuallySender = IsDemand ? Negotiation.Listener : Negotiation.Proposer;
            Player actuallyReceiver = IsDemand ? Negotiation.Proposer : Negotiation.Listener;
            return new InstanceGiveTechnology(Item, actuallySender, actuallyReceiver);
        }

        public override bool Enable(Negotiation neg, bool asDemand)
        {
            // Only the list for the side being added to is searched. The same technology may
            // therefore appear once as an offer and once as a demand.
            List<OfferItemInstance> items = asDemand ? neg.ItemsDemanded : neg.ItemsOffered;
            OfferItemInstance ii = items.Find(x =>
                x is InstanceGiveTechnology technology && technology.Item == Item);
            if (ii != null)
            {
                return false;
            }
            return base.Enable(neg, asDemand);
        }
    }

    /// <summary>
    /// A building to offer
    /// </summary>
    class OfferAllowBuilding : OfferItemBase
    {
        /// <summary>
        /// The facility type that the receiving side would be allowed to build on the giver's
        /// colonies.
        /// </summary>
        public FacilityType BuildingType { get; private set; }

        public OfferAllowBuilding(Negotiation neg, bool demand, FacilityType ft)
            :base(neg, demand)
        {
            BuildingType = ft;
        }

        public override string Text => string.Format(StringDB.LOC[1380], BuildingType.Name);
        public override string ToolTipText
        {
            get
            {
                string text;
                // Demand and offer use different texts. Only the first matching capability is
                // described, checked in the order Relay, then trade mission, then temple. Only the
                // demand text adds construction cost and upkeep.
                if (IsDemand)
                {
                    text = string.Format(StringDB.LOC[1381], BuildingType.Name);
                    if (BuildingType.Has(CapabilityType.Relay))
                    {
                        text += StringDB.LOC[1382];
                    }
                    else if (BuildingType.Has(CapabilityType.TradeMission))
                    {
                        text += StringDB.LOC[1383];
                    }
                    else if (BuildingType.Has(CapabilityType.Temple))
                    {
                        text += StringDB.LOC[1384];
                    }
                    text += StringDB.LOC[1385] + BuildingType.ConstructionCost + StringDB.LOC[1386] + 
                        BuildingType.BaseUpkeep + StringDB.LOC[1387];
                }
                else
                {
                    text = string.Format(StringDB.LOC[1388], BuildingType.Name);
                    if (BuildingType.Has(CapabilityType.Relay))
                    {
                        text += StringDB.LOC[1389];
                    }
                    else if (BuildingType.Has(CapabilityType.TradeMission))
                    {
                        text += StringDB.LOC[1390];
                    }
                    else if (BuildingType.Has(CapabilityType.Temple))
                    {
                        text += StringDB.LOC[1391];
                    }
                }
                // The finished text is wrapped by TaggedTextRenderer with a width of 50.
                text = TaggedTextRenderer.WrapString(text, 50);
                return text;
            }
        }

        protected override Type InstanceType => typeof(InstanceBuildBuilding);
        protected override bool AllowedOnBothSides => true;
        protected override bool AllowMoreThanOne => true;

        protected override ItemEditorDlgBase GetEditorInstance()
        {
            // Receiver is passed as the builder and Giver as the target, so the colonies listed
            // belong to the Giver. The editor receives the same list that Enable checks.
            List<Colony> available = GetAllowedLocations(Receiver, Giver, BuildingType,
                Negotiation);
            return new EditorBuilding(Negotiation, IsDemand, BuildingType, available);
        }

        public override bool Enable(Negotiation neg, bool asDemand)
        {
            // Locations come from this item's own Receiver, Giver and Negotiation rather than from
            // the neg and asDemand arguments. The item is disabled when no colony qualifies.
            List<Colony> available = GetAllowedLocations(Receiver, Giver, BuildingType, Negotiation);
            if (available.Count == 0)
            {
                return false;
            }
            return base.Enable(neg, asDemand);
        }

        /// <summary>
        /// The colonies of the target where the builder could build a building given the current
        /// negotiations. If the builder is the proposer, they can only build where they believe
        /// the target owns the planet and can reach it with movement. A colony needs a free slot,
        /// no such building of the builder's yet, and none already in the negotiation.
        /// </summary>
        public static List<Colony> GetAllowedLocations(Player builder, Player target, FacilityType ft,
            Negotiation neg)
        {
            List<Colony> available = [];
            foreach (Colony col in Colony.ColoniesOf(target))
            {
                // Only a builder who is the Proposer is held to belief and movement. A Listener
                // builder passes this check for every colony of the target.
                if (builder != neg.Proposer || (builder.PlayerBelievedToOwnStar(col) == target && 
                    builder.MovementMask.Allowed(col.Pos)))
                {
                    // The colony needs at least one free facility slot. A colony with 3 facilities
                    // and 3 slots is skipped.
                    if (col.Facilities.Count < col.NumFacilitySlots)
                    {
                        List<Facility> cfs = col.Facilities;
                        // Only a building of the same type owned by the builder blocks the colony.
                        // The same type owned by someone else does not.
                        if (!cfs.Exists(x => x.FacilityType == ft && x.Owner == builder))
                        {
                            // Matches any pending build of this type at this colony, whichever
                            // side it sits on. Both lists are checked, so one colony cannot be
                            // promised twice.
                            System.Predicate<OfferItemInstance> pred = x =>
                                x is InstanceBuildBuilding building
                                && building.BuildingType == ft && building.Colony == col;
                            if (!neg.ItemsDemanded.Exists(pred) && !neg.ItemsOffered.Exists(pred))
                            {
                                available.Add(col);
                            }
                        }
                    }
                }
            }
            return available;
        }
    }

    /// <summary>
    /// Ships to offer from the Giver player at a location.
    /// </summary>
    class OfferShips : OfferItemBase
    {
        /// <summary>
        /// The map position of the giver's fleet. At most one ship item per position is allowed on
        /// each side.
        /// </summary>
        private SPos Pos;

        public OfferShips(Negotiation neg, bool demand, SPos pos)
            :base(neg, demand)
        {
            Pos = pos;
        }

        /// <summary>
        /// The location is named as the UI player knows it, not as either negotiating player does.
        /// </summary>
        public override string Text => string.Format(StringDB.LOC[1392], Game.UIPlayer.NameForLocation(Pos));
        public override string ToolTipText => StringDB.LOC[1393];

        protected override Type InstanceType => typeof(InstanceGiveShips);
        protected override bool AllowedOnBothSides => true;
        protected override bool AllowMoreThanOne => true;

        protected override ItemEditorDlgBase GetEditorInstance()
        {
            List<Ship> available = new();
            return new EditorGiveShips(Negotiation, IsDemand, Pos, available);
        }

        public override bool Enable(Negotiation neg, bool asDemand)
        {
            // A second ship item at the same position on the same side is refused. The other
            // side's list is not searched.
            List<OfferItemInstance> items = asDemand ? neg.ItemsDemanded : neg.ItemsOffered;
            OfferItemInstance ii = items.Find(x =>
                x is InstanceGiveShips firstShip && firstShip.Pos == Pos);
            if (ii != null)
            {
                return false;
            }
            return base.Enable(neg, asDemand);
        }

        /// <summary>
        /// Locations of the giver's fleets waiting for orders that the receiver can move to.
        /// As a demand, the receiver must be able to identify the ships there; as a gift involving
        /// a human player, the fleet must be within the receiver's range of one of their colonies.
        /// </summary>
        public static List<SPos> GetAllowedLocations(Player giver, Player receiver, Negotiation neg,
            bool asDemand)
        {
            List<SPos> loc = [];
            foreach (Fleet f in Fleet.FleetsOf(giver))
            {
                // Only fleets waiting for orders count, and the receiver's movement mask must
                // allow their position.
                if (f.IsWaitingForOrders())
                {
                    if (receiver.MovementMask.Allowed(f.Pos))
                    {
                        bool fine = false;
                        if (asDemand)
                        {
                            // Starts true, so a demand between two computer players that are
                            // neither the UI player nor the turn player needs no scan check.
                            bool fineWithEnc = true;
                            Campaign.ScanMap sm = null;
                            // The cached scan maps are reused for the UI player and the turn
                            // player. A fresh scan is built only when a human is involved and
                            // neither cached map fits the receiver.
                            if (receiver == Game.UIPlayer)
                            {
                                sm = Game.UIPlayerScanMap;
                            }
                            else if (receiver == Game.TurnPlayer)
                            {
                                sm = Game.TurnPlayerScanMap;
                            }
                            else if(receiver.Human || giver.Human)
                            {
                                sm = new ScanMap(Game.sMap);
                                sm.DoScanForPlayer(receiver);
                            }
                            if (sm != null)
                            {
                                ScanMap.Info infoWas = f.CountVisibleShips(receiver,
                                    sm[f.Pos], sm.GetHypersenseLevel(f.Pos), out int numVisibleShips,
                                    out _);
                                // The demand needs identity-level scan information on every ship
                                // of the fleet.
                                fineWithEnc = infoWas >= ScanMap.Info.BaseLevel
                                    && numVisibleShips == f.NumShips;
                            }
                            fine = fineWithEnc;
                        }
                        else if(giver.Human || receiver.Human)
                        {
                            // A gift involving a human must sit within the receiver's MaxRange, by
                            // movement distance, of a colony that the giver believes the receiver
                            // owns. One such colony is enough.
                            foreach (Colony col in Colony.ColoniesOf(receiver))
                            {
                                if (giver.PlayerBelievedToOwnStar(col) == receiver &&
                                    Game.sMap.MovementDistance(col.Pos, f.Pos) <= receiver.MaxRange)
                                {
                                    fine = true;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            // Gifts between two computer players need no range check.
                            fine = true;
                        }

                        // Several fleets at one position produce a single entry.
                        if (fine && !loc.Contains(f.Pos))
                        {
                            loc.Add(f.Pos);
                        }
                    }
                }
            }
            return loc;
        }
    }

    /// <summary>
    /// A demand or offer that the Giver attacks another player.
    /// </summary>
    class OfferToAttack : OfferItemBase
    {
        /// <summary>
        /// The player to be attacked. The item is refused when the same target is already listed on
        /// the side being added to.
        /// </summary>
        private Player Target;

        public OfferToAttack(Negotiation neg, bool demand, Player target)
            :base(neg, demand)
        {
            Target = target;
        }

        public override string Text => string.Format(StringDB.LOC[1394], Target.ShortName);
        public override string ToolTipText => StringDB.LOC[1395];

        protected override Type InstanceType => typeof(InstanceAgreeAttack);
        protected override bool AllowedOnBothSides => true;
        protected override bool AllowMoreThanOne => true;

        public override bool Enable(Negotiation neg, bool asDemand)
        {
            List<OfferItemInstance> items = asDemand ? neg.ItemsDemanded : neg.ItemsOffered;
            OfferItemInstance ii = items.Find(x =>
                x is InstanceAgreeAttack agree && agree.Target == Target);
            if (ii != null)
            {
                return false;
            }
            return base.Enable(neg, asDemand);
        }

        public override OfferItemInstance GetItemInstance()
        {
            // The sides come straight from Giver and Receiver, with no IsDemand switch here.
            return new InstanceAgreeAttack(Target, 10, Giver, Receiver);
        }

        /// <summary>
        /// Attackable targets: known to both the attacker and the other player, not allied with
        /// the attacker and not already at war with them.
        /// </summary>
        public static List<Player> ListTargets(Player attacker, Player other)
        {
            List<Player> targs = [];
            foreach (Player pl in Game.players)
            {
                // Being at war is tested as AtWar(pl, attacker) only. A player already at war with
                // the other negotiator but not with the attacker still qualifies.
                if (pl != attacker && pl != other && Game.Diplomacy.IsKnown(attacker,
                    pl) && Game.Diplomacy.IsKnown(other, pl) &&
                    !Game.Diplomacy.Allied(attacker, pl) && !Game.Diplomacy.AtWar(pl, attacker))
                {
                    targs.Add(pl);
                }
            }

            return targs;
        }
    }

    /// <summary>
    /// Asks for or offers the end of a general embargo between the two negotiators.
    /// </summary>
    class OfferEndEmbargo : OfferItemBase
    {
        public OfferEndEmbargo(Negotiation neg, bool demand)
            :base(neg, demand)
        { }

        public override string Text => StringDB.LOC[2014];
        public override string ToolTipText => StringDB.LOC[2015];

        protected override Type InstanceType => typeof(InstanceEndEmbargo);
        /// <summary>
        /// AllowMoreThanOne is not overridden here, so the base class setting applies.
        /// </summary>
        protected override bool AllowedOnBothSides => true;

        /// <summary>
        /// Enablement depends only on whether the relevant general embargo exists. There is no
        /// duplicate search, and base.Enable is not called. As a demand it needs the Listener's
        /// embargo on the Proposer, and as an offer the Proposer's on the Listener.
        /// </summary>
        public override bool Enable(Negotiation neg, bool asDemand)
        {
            if (asDemand)
            {
                return Game.Diplomacy.HasGeneralEmbargo(neg.Listener, neg.Proposer);
            }
            return Game.Diplomacy.HasGeneralEmbargo(neg.Proposer, neg.Listener);
        }

        public override OfferItemInstance GetItemInstance()
        {
            // The embargo that gets lifted belongs to the player who imposed it: the Listener for
            // a demand, the Proposer for an offer.
            if (IsDemand)
            {
                return new InstanceEndEmbargo(20, Negotiation.Listener, Negotiation.Proposer);
            }
            return new InstanceEndEmbargo(20, Negotiation.Proposer, Negotiation.Listener);
        }
    }

    class OfferExportItem : OfferItemBase
    {
        /// <summary>
        /// The trade good whose export is asked for or offered.
        /// </summary>
        private TradeItem Item;

        public OfferExportItem(Negotiation neg, bool demand, TradeItem item)
            :base(neg, demand)
        {
            Item = item;
        }

        public override string Text => string.Format(StringDB.LOC[2012], Item.Name);
        public override string ToolTipText => StringDB.LOC[2013];

        protected override Type InstanceType => typeof(InstanceExportItem);
        protected override bool AllowedOnBothSides => true;
        protected override bool AllowMoreThanOne => true;

        public override bool Enable(Negotiation neg, bool asDemand)
        {
            List<OfferItemInstance> items = asDemand ? neg.ItemsDemanded : neg.ItemsOffered;
            OfferItemInstance ii = items.Find(x =>
                x is InstanceExportItem item && item.Item == Item);
            if (ii != null)
            {
                return false;
            }

            // Here a demand treats the Listener as receiver and the Proposer as sender, which is
            // the reverse of how GetItemInstance orders the players.
            Player receiver = asDemand ? neg.Listener : neg.Proposer;
            Player sender = asDemand ? neg.Proposer : neg.Listener;

            // A general embargo in either direction between the two disables the item outright.
            if (Game.Diplomacy.EitherHasGeneralEmbargo(receiver, sender))
            {
                return false;
            }

            // Goods that are not embargoed return true directly and skip base.Enable. Only
            // embargoed goods reach the base check.
            if (!Game.Diplomacy.Embargoed(receiver, sender, Item))
            {
                return true;
            }
            return base.Enable(neg, asDemand);
        }

        public override OfferItemInstance GetItemInstance()
        {
            if (IsDemand)
            {
                return new InstanceExportItem(Item, 20, Negotiation.Listener, Negotiation.Proposer);
            }
            return new InstanceExportItem(Item, 20, Negotiation.Proposer, Negotiation.Listener);
        }

        /// <summary>Embargoed trade items that player could export to other:
        /// player needs a trade mission at one of other's colonies, and a colony
        /// with sufficient export level linked to a trade mission in range.
        /// </summary>
        internal static List<TradeItem> GetPotentialItems(Player player, Player other)
        {
            List<TradeItem> toConsider = [];

            // they have to have a trader, else why try?!
            if (!player.ForeignFacilities.Exists(x => x.Colony.ControllingPlayer == other &&
                x.FacilityType.Has(CapabilityType.TradeMission)))
            {
                return toConsider;
            }

            // Candidates are limited to the player's available export goods that the player
            // currently embargoes toward the other.
            List<TradeItem> adjustableItems = Trade.GetAvailableExportItems(player);
            foreach (TradeItem ti in adjustableItems)
            {
                if (Game.Diplomacy.Embargoed(player, other, ti))
                {
                    // Allowed goods are either those with no race, or those of the player's race
                    // when the other player's race differs.
                    if (ti.Race == null || (ti.Race == player.Race && ti.Race != other.Race))
                    {
                        // list all the planets possessed by-the sender
                        bool foundColP = false;
                        foreach (Colony col in Colony.ColoniesOf(player))
                        {
                            // if it has sufficient potential export value
                            if (col.MaxExportLevel >= ti.ExportLevel)
                            {
                                // and has a trader nearby => final condition = link to receiver
                                List<Facility> cfs = player.ForeignFacilities;
                                // The colony must list the item as an export to the mission's
                                // colony, one of the other player's, and be in trade range of it.
                                if (cfs.Exists(x => x.FacilityType.Has(CapabilityType.TradeMission)
                                    && x.Colony.ControllingPlayer == other
                                    && col.GetExportItems(x.Colony).Contains(ti)
                                    && Trade.InTradeRange(col, x.Colony)))
                                {
                                    foundColP = true;
                                    break;
                                }
                            }
                        }

                        // One qualifying colony is enough. Each good is added at most once because
                        // the candidate list holds it only once.
                        if (foundColP)
                        {
                            toConsider.Add(ti);
                        }
                    }
                }
            }

            return toConsider;
        }
    }

    /// <summary>
    /// Asks for or offers a joint embargo against a third player.
    /// </summary>
    class OfferEmbargo : OfferItemBase
    {
        private Player Target;

        public OfferEmbargo(Negotiation neg, bool demand, Player target)
            :base(neg, demand)
        {
            Target = target;
        }

        public override string Text => string.Format(StringDB.LOC[2020], Target.ShortName);
        public override string ToolTipText => StringDB.LOC[2021];

        protected override Type InstanceType => typeof(InstanceEmbargo);
        protected override bool AllowMoreThanOne => true;
        protected override bool AllowedOnBothSides => true;

        public override bool Enable(Negotiation neg, bool asDemand)
        {
            // Both lists are checked for duplicates, whichever side is being added to: the
            // embargo binds both players alike.
            List<OfferItemInstance> items = neg.ItemsDemanded;
            OfferItemInstance ii = items.Concat(neg.ItemsOffered).FirstOrDefault(x =>
                x is InstanceEmbargo emb && emb.Target == Target);
            if (ii != null)
            {
                return false;
            }
            return base.Enable(neg, asDemand);
        }

        public override OfferItemInstance GetItemInstance()
        {
            // The instance always lists the Proposer before the Listener, whether the item is a
            // demand or an offer.
            return new InstanceEmbargo(Target, 20, Negotiation.Proposer, Negotiation.Listener);
        }

        /// <summary>
        /// Candidates for an embargo: known to both players, not at war with both of them, not
        /// under a general embargo from both of them, and a trading partner of either.
        /// </summary>
        internal static List<Player> ListTargets(Player player, Player other)
        {
            List<Player> others = [];
            // Both partner lists are built once, before looping over every player.
            List<Player> ourPartners = Trade.GetTradingPartners(player);
            List<Player> theirPartners = Trade.GetTradingPartners(other);
            foreach (Player pl in Game.players)
            {
                if (pl != player && pl != other && Game.Diplomacy.IsKnown(player, pl)
                    && Game.Diplomacy.IsKnown(other, pl))
                {
                    // A player is excluded only when it is at war with both negotiators. War with
                    // just one of them still qualifies.
                    if (!Game.Diplomacy.AtWar(pl,player) || !Game.Diplomacy.AtWar(pl, other))
                    {
                        // Likewise, a player is excluded only when both negotiators already hold a
                        // general embargo against it.
                        if (!Game.Diplomacy.HasGeneralEmbargo(player, pl) || !Game.Diplomacy
                            .HasGeneralEmbargo(other, pl))
                        {
                            // The candidate must currently trade with at least one of the two.
                            if (ourPartners.Contains(pl) || theirPartners.Contains(pl))
                            {
                                others.Add(pl);
                            }
                        }
                    }
                }
            }

            return others;
        }
    }
}

/*
 * Holds one round of a diplomatic offer between two players: the items one side offers and
 * demands, a derived status and an offer style. A reply is built with the copying constructor,
 * which swaps the roles and the two item lists and links back through Previous, so a conversation
 * is a chain read backwards from the latest offer. Changes to the items go through Update, which
 * first derives Status from the list contents and then clears Gift or resets OfferStyle when they
 * no longer fit that status. Conclude ends the exchange, either executing the items or, on a
 * refused ultimatum, starting a war.
 */
using System;
using System.Collections.Generic;
using Armada2526.CoreGame;
using Armada2526.Campaign;
using Cydato;

namespace Armada2526.Diplomacy
{
    [Serializable]
    class Negotiation
    {
        /// <summary>
        /// The proposer's index in Game.players; only the index is held as a field, not the Player
        /// object.
        /// </summary>
        int _proposerIndex;
        int _listenerIndex;

        /// <summary>
        /// A fresh offer starts with three empty lists, so the closing Update sets Status to
        /// Unititialized and leaves OfferStyle at Normal and Gift false.
        /// </summary>
        public Negotiation(Player proposer, Player receiver)
        {
            Proposer = proposer;
            Listener = receiver;

            ItemsOffered = new List<OfferItemInstance>();
            ItemsDemanded = new List<OfferItemInstance>();
            KeyItems = new List<OfferItemInstance>();

            Update();
        }

        // counter-offer constructor: the roles and the offered/demanded items are swapped
        public Negotiation(Negotiation old)
        {
            Previous = old;
            Proposer = old.Listener;
            Listener = old.Proposer;
            Message = old.Message;

            // KeyItems is the same list object as in the old offer, so every reply built this way
            // shares one list with the offers before it.
            KeyItems = old.KeyItems;

            ItemsOffered = new List<OfferItemInstance>();
            ItemsDemanded = new List<OfferItemInstance>();

            // Items are moved by reference, not copied: what the other side demanded is now
            // offered by this side, and what it offered is now demanded.
            foreach (OfferItemInstance oi in old.ItemsDemanded)
            {
                ItemsOffered.Add(oi);
            }
            foreach (OfferItemInstance oi in old.ItemsOffered)
            {
                ItemsDemanded.Add(oi);
            }

            OfferStyle = OfferStyleType.Normal;
            // The style comes from two offers back, which was made by this same proposer; e.g. A
            // threatens, B replies, and A's next reply starts as Threat. With only one earlier
            // offer it stays Normal, and Update may still reset it.
            if (Previous != null && Previous.Previous != null)
            {
                OfferStyle = Previous.Previous.OfferStyle;
            }

            Update();
        }
        
        // players are stored by index and looked up in Game.players on access

        public Player Proposer
        {
            get { return Game.players[_proposerIndex]; }
            // The setter keeps only value.Index, so value must not be null.
            set { _proposerIndex = value.Index; }
        }
        public Player Listener
        {
            get { return Game.players[_listenerIndex]; }
            set { _listenerIndex = value.Index; }
        }
        public Negotiation Previous { get; set; }

        public List<OfferItemInstance> ItemsOffered { get; private set; }
        public List<OfferItemInstance> ItemsDemanded { get; private set; }
        public List<OfferItemInstance> KeyItems { get; private set; }

        public StatusType Status { get; private set; }
        public OfferStyleType OfferStyle { get; set; }
        /// <summary>
        /// Normal when there is no earlier offer.
        /// </summary>
        public OfferStyleType PreviousStyle
        {
            get
            {
                if (Previous == null)
                    return OfferStyleType.Normal;
                else
                    return Previous.OfferStyle;
            }
        }
        public bool Gift { get; set; }
        /// <summary>
        /// Walks Previous to the first offer of the chain and returns its proposer; with no
        /// Previous it is the current Proposer.
        /// </summary>
        public Player OriginalProposer
        {
            get
            {
                Player p = Proposer;
                for (Negotiation n = Previous; n != null; n = n.Previous)
                {
                    p = n.Proposer;
                }
                return p;
            }
        }
        /// <summary>
        /// Because the roles swap each round, the original listener is whichever of the current
        /// pair is not the original proposer.
        /// </summary>
        public Player OriginalListener
        {
            get
            {
                if (OriginalProposer == Proposer)
                    return Listener;
                else
                    return Proposer;
            }
        }
        /// <summary>
        /// Counts the earlier offers and halves with integer division: two earlier offers (three in
        /// total) give 1, one earlier offer gives 0.
        /// </summary>
        public int NumRounds
        {
            get
            {
                int count = 0;
                for (Negotiation n = Previous; n != null; n = n.Previous)
                    count++;

                return count / 2;
            }
        }

        public string Message { get; set; }

        /// <summary>
        /// The copy shares Previous and the same item instances, and takes Status directly instead
        /// of recomputing it; KeyItems and Message are not carried over, so the copy has an empty
        /// KeyItems list and no Message.
        /// </summary>
        public Negotiation Clone()
        {
            Negotiation n = new Negotiation(this.Proposer, this.Listener);
            n.ItemsDemanded.AddRange(this.ItemsDemanded);
            n.ItemsOffered.AddRange(this.ItemsOffered);
            n.OfferStyle = this.OfferStyle;
            n.Status = this.Status;
            n.Previous = this.Previous;
            n.Gift = this.Gift;
            return n;
        }


        /// <summary>
        /// SetStatus must run before UpdateStyle, since the Gift and style checks read the freshly
        /// derived Status.
        /// </summary>
        public void Update()
        {
            SetStatus();
            UpdateStyle();
        }

        public string GetSendText()
        {
            return Speech.GetSendText(Proposer, Status, OfferStyle);
        }

        /// <summary>
        /// Both sides' AI relations are told the outcome before any item executes; Proposer and
        /// Listener must both have an AIPlayer.
        /// </summary>
        public void Conclude(bool accepted)
        {
            Response.ResponseType r = accepted ? Response.ResponseType.Accept : Response.ResponseType.Decline;
            Listener.AIPlayer.Relations.NegotiationConcluded(this, r);
            Proposer.AIPlayer.Relations.NegotiationConcluded(this, r);
            if (accepted)
            {
                // Every offered item executes; demanded items marked MutualObligation are not
                // executed from this list.
                foreach (OfferItemInstance oi in ItemsOffered)
                {
                    oi.Execute(this);
                }

                foreach (OfferItemInstance oi in ItemsDemanded)
                {
                    if (!oi.MutualObligation)
                        oi.Execute(this);
                }

                // test for secret stolen in these negotiation interations
                CovertAgent.TestSecretStolenInNegotiation(Proposer, Listener);
                CovertAgent.TestSecretStolenInNegotiation(Listener, Proposer);

            }
            else
            {
                // test for ultimatum
                bool ultimatum = false;
                Player declarer = null;
                Player declaree = null;

                // A refused ultimatum means war. If this offer was the ultimatum, its proposer
                // declares; if this offer answered an ultimatum, the earlier proposer, now the
                // Listener, declares.
                if (OfferStyle == OfferStyleType.Ultimatum)
                {
                    Game.Diplomacy.DeclareWar(Proposer, Listener, null, WarRecord.Reason.Ultimatum);
                    ultimatum = true;
                    declarer = Proposer;
                    declaree = Listener;
                }
                else if (Previous != null && Previous.OfferStyle == OfferStyleType.Ultimatum)
                {
                    Game.Diplomacy.DeclareWar(Listener, Proposer, null, WarRecord.Reason.Ultimatum);
                    ultimatum = true;
                    declarer = Listener;
                    declaree = Proposer;
                }
                // Each side is notified with the other's name, and the remaining players are
                // informed of the new war.
                if (ultimatum)
                {
                    declarer.AddPlayerMessage(new PMDiplomaticNotification(StringDB.LOC[1338], string.Format(StringDB.LOC[1339], declaree.FullName)));
                    declaree.AddPlayerMessage(new PMDiplomaticNotification(StringDB.LOC[1340], string.Format(StringDB.LOC[1341], declarer.FullName)));
                    Game.Diplomacy.InformOtherParties(declarer, declaree, null);
                }

            }
        }

        /// <summary>
        /// Removing from both lists does no harm when the item is in only one. The rest are then
        /// rechecked, false for offered and true for demanded, and dropped if no longer allowed,
        /// before Update recomputes the status.
        /// </summary>
        public void DeleteItem(OfferItemInstance oi)
        {
            ItemsOffered.Remove(oi);
            ItemsDemanded.Remove(oi);

            // make sure the rest of the offer makes sense
            ItemsOffered.RemoveAll(delegate(OfferItemInstance x) { return !x.AllowedInOffer(this, false); });
            ItemsDemanded.RemoveAll(delegate(OfferItemInstance x) { return !x.AllowedInOffer(this, true); });

            Update();
        }
        /// <summary>
        /// Replaces the first match in each list; if old is in neither list nothing changes, but
        /// Update still runs.
        /// </summary>
        public void ReplaceItem(OfferItemInstance old, OfferItemInstance nw)
        {
            int oi = ItemsOffered.IndexOf(old);
            if (oi >= 0)
            {
                ItemsOffered[oi] = nw;
            }
            int di = ItemsDemanded.IndexOf(old);
            if (di >= 0)
            {
                ItemsDemanded[di] = nw;
            }

            Update();
        }

        #region Private Methods

        /// <summary>
        /// The checks run in order, so an empty offer is caught first and a single opinion demand
        /// before the general demand case. Example: nothing offered and two demands gives Demand
        /// when Gift is set, otherwise AskingPrice.
        /// </summary>
        void SetStatus()
        {
            if (ItemsOffered.Count == 0 && ItemsDemanded.Count == 0)
            {
                Status = StatusType.Unititialized;
            }
            else if (ItemsOffered.Count == 0 && ItemsDemanded.Count == 1 && ItemsDemanded[0].IsOpinion())
            {
                Status = StatusType.AskingOpinion;
            }
            else if (ItemsOffered.Count > 0 && ItemsDemanded.Count == 0)
            {
                // giving gifts or asking for offers
                if (Gift)
                    Status = StatusType.Gift;
                else
                    Status = StatusType.AskingForOffer;
            }
            else if (ItemsDemanded.Count > 0 && ItemsOffered.Count == 0)
            {
                // demading gifts or asking for prices
                if (Gift)
                    Status = StatusType.Demand;
                else
                    Status = StatusType.AskingPrice;
            }
            else
                Status = StatusType.Trade;
        }
        /// <summary>
        /// Gift survives only for Gift and Demand status. Favor, Threat and Ultimatum are kept only
        /// while Status is Demand or Trade and otherwise fall back to Normal; e.g. a Threat left
        /// with only offered items becomes Normal.
        /// </summary>
        void UpdateStyle()
        {
            if (Status != StatusType.Gift && Status != StatusType.Demand)
                Gift = false;

            switch (OfferStyle)
            {
                case OfferStyleType.Favor:
                    if (Status != StatusType.Demand && Status != StatusType.Trade)
                        OfferStyle = OfferStyleType.Normal;
                    break;
                case OfferStyleType.Threat :
                case OfferStyleType.Ultimatum:
                    if (Status != StatusType.Demand && Status != StatusType.Trade)
                        OfferStyle = OfferStyleType.Normal;
                    break;
            }
        }

        #endregion

        /// <summary>
        /// Normal is the first member and so is the enum's default value.
        /// </summary>
        public enum OfferStyleType
        {
            Normal,
            Favor,
            Threat,
            Ultimatum
        }

        public enum StatusType
        {
            Unititialized,
            AskingOpinion,
            AskingForOffer,
            AskingPrice,
            Trade,
            Gift,
            Demand,
            Num
        }
    }
}

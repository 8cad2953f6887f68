/*
 * Models the agreements that bind a giver to a receiver after a negotiation, with one subclass per
 * kind of deal. The base class stamps each obligation with its start turn and a tag from the
 * giver, and draws it as a single line of text in a list, using two text styles shared by all
 * instances. Subclasses override EndOfRoundUpdate to count down turns, move money, or check war
 * and embargo state, and they end a deal only by setting Expired. On completion or breach most of
 * them adjust how far the receiver's AI trusts or likes the giver.
 */
using System;
using System.Collections.Generic;
using Armada2526.CoreGame;
using Cydato;

namespace Armada2526.Diplomacy
{
    [Serializable]
    abstract class ObligationBase : Cydato.Forms.IViewableListItem
    {
        /// <summary>
        /// Taken from the giver at construction, so giver must be non-null; being readonly, it
        /// stays fixed for the obligation's life.
        /// </summary>
        readonly public int UniqueTag;

        public ObligationBase(Player giver, Player receiver, Negotiation neg)
        {
            Giver = giver;
            Receiver = receiver;
            Negotiation = neg;
            // StartTurn records the turn of creation; ObligationKeepPeace uses it to measure how
            // long the deal lasted.
            StartTurn = Game.CurrentTurn;
            UniqueTag = Giver.GetUniqueDiplomacyTag();

            InitStaticData();
        }

        public Player Giver { get; private set; }
        public Player Receiver { get; private set; }
        public Negotiation Negotiation { get; private set; }
        

        public bool Highlighted { get; set; }
        public bool Expired { get; set; }
        public int StartTurn { get; private set; }

        public ObligationBase RecipricalObligation { get; set; } // this is set if there is a paired obligation

        /// <summary>
        /// The base version does nothing; each subclass decides in its override when the deal
        /// expires.
        /// </summary>
        public virtual void EndOfRoundUpdate()
        {
        }
        /// <summary>
        /// By default an obligation should be cancelled at war and may be cancelled; five of the
        /// subclasses here override CanCancel to return false.
        /// </summary>
        public virtual bool CancelIfAtWar()
        {
            return true;
        }
        public virtual bool CanCancel()
        {
            return true;
        }
        
        #region IViewableListItem members

        /// <summary>
        /// These styles are shared by every obligation and, being static, are not part of the
        /// serialized data.
        /// </summary>
        static Armada2526.SharedUI.CommonUI.TextStyle normalStyle;
        static Armada2526.SharedUI.CommonUI.TextStyle highStyle;

        abstract protected string Text { get; }

        /// <summary>
        /// Static fields are not restored by deserialization, so the styles are loaded again after
        /// a load.
        /// </summary>
        [System.Runtime.Serialization.OnDeserialized()]
        void OnDeserialized(System.Runtime.Serialization.StreamingContext context)
        {
            InitStaticData();
        }

        /// <summary>
        /// Loads both styles once, keyed on normalStyle being null; both are set together, so the
        /// one check covers both.
        /// </summary>
        void InitStaticData()
        {
            if (normalStyle == null)
            {
                normalStyle = Armada2526.SharedUI.CommonUI.GetTextStyle("AgreementItem");
                highStyle = Armada2526.SharedUI.CommonUI.GetTextStyle("AgreementItem_Highlight");
            }
        }

        /// <summary>
        /// Row height comes from the normal font even when the row is drawn highlighted.
        /// </summary>
        public int Height { get { return normalStyle.font.Height; } }
        /// <summary>
        /// No child controls: Controls is null and PositionControls does nothing.
        /// </summary>
        public System.Collections.Generic.IEnumerable<System.Windows.Forms.Control> Controls { get { return null; } }
        public void PositionControls(System.Drawing.Rectangle r)
        {
        }
        /// <summary>
        /// Text is drawn at the rectangle's top-left corner in the highlight or the normal style.
        /// </summary>
        public void Paint(System.Drawing.Graphics g, System.Drawing.Rectangle r)
        {
            if (Highlighted)
                g.DrawString(Text, highStyle.font, highStyle.brush, new System.Drawing.Point(r.X, r.Y));
            else
                g.DrawString(Text, normalStyle.font, normalStyle.brush, new System.Drawing.Point(r.X, r.Y));
        }

        #endregion
    }

    [Serializable]
    class ObligationRegularPayment : ObligationBase
    {
        /// <summary>
        /// Rounds already paid; compared with NumTurns to decide when the agreement ends.
        /// </summary>
        int turnsPaid;

        public ObligationRegularPayment(int amount, int numTurns, Player giver, Player receiver, Negotiation neg)
            :base(giver, receiver, neg)
        {
            Amount = amount;
            NumTurns = numTurns;
        }

        public int Amount { get; private set; }
        public int NumTurns { get; private set; }

        protected override string Text
        {
            get
            {
                int turnsLeft = NumTurns - turnsPaid;
                // NumTurns 0 selects a separate text without a turns-left count; otherwise
                // turnsLeft is NumTurns minus turnsPaid.
                return StringDB.LOC[1342] + Amount + (NumTurns == 0 ? StringDB.LOC[1343] : StringDB.LOC[1344] + turnsLeft + StringDB.LOC[1345]);
            }
        }

        public override void EndOfRoundUpdate()
        {
            // need to do a check if we are still at peace - this will be the case even on the turn war is declared
            // obligations are dealt with before war is implemented.
            if (Game.Diplomacy.AtWar(Giver, Receiver))
            {
                // At war the obligation ends without paying this round and without any trust
                // change.
                Expired = true;
                return;
            }
            // move money
            Giver.SpendMoney(Campaign.ExpenseSummary.Category.Diplomacy, Amount);
            Receiver.AddMoney(Campaign.IncomeSummary.Source.Diplomacy, Amount);

            turnsPaid++;

            // NumTurns 0 never enters this branch, so such a payment only ends through the war
            // check above.
            if (NumTurns > 0 && turnsPaid >= NumTurns)
            {
                // we are just expired
                Expired = true;
                // The total is compared with the giver's projected income: 10 turns of 50 is 500,
                // so income 400 gives a Small trust gain, 800 a VSmall gain (500 > 400), and 1200
                // none. ExpectedIncome is read after the final payment.
                int decreedAmount = NumTurns * Amount;

                // the easier way to do this is to compare amount paid with a forward projection of the giver's income, assuming the next interval is
                // peace time. It is a reasonable way to do it, since deciding the size of the payment for the AIs is a lot harder.
                int expectedIncome = Giver.ExpectedIncome();

                if (decreedAmount > expectedIncome)
                {
                    Receiver.AIPlayer.Relations.IncreaseTrust(Giver, CampaignAI.Feeling.Small);
                }
                else if (decreedAmount > expectedIncome / 2)
                {
                    Receiver.AIPlayer.Relations.IncreaseTrust(Giver, CampaignAI.Feeling.VSmall);
                }
            }

            base.EndOfRoundUpdate();
        }

    }

    [Serializable]
    class ObligationKeepPeace : ObligationBase
    {
        public ObligationKeepPeace(Player p1, Player p2, int numTurns, Negotiation neg) : base(p1, p2, neg)
        {
            NumTurns = numTurns;
            TurnsLeft = NumTurns;
        }
        public int NumTurns { get; private set; }
        public int TurnsLeft { get; private set; }

        protected override string Text
        {
            get
            {
                return string.Format(StringDB.LOC[1346], TurnsLeft);
            }
        }

        public override bool CanCancel()
        {
            return false;
        }

        public override void EndOfRoundUpdate()
        {
            // TurnsLeft drops every round, and expiry by count needs it to reach exactly 0.
            TurnsLeft--;
            if (TurnsLeft == 0)
                Expired = true;

            // The deal also ends early when TurnsToKeepPeace for the pair exceeds the turns left.
            if (Game.Diplomacy.TurnsToKeepPeace(Giver, Receiver) > TurnsLeft)
                Expired = true;

            // Trust rises whenever Expired is set at this point: Small if at least 19 turns have
            // passed since the start, e.g. started on turn 5 and ending on turn 24, otherwise
            // VSmall.
            if (Expired)
            {
                if (Game.CurrentTurn - StartTurn >= 19)
                {
                    Receiver.AIPlayer.Relations.IncreaseTrust(Giver, CampaignAI.Feeling.Small);
                }
                else
                {
                    Receiver.AIPlayer.Relations.IncreaseTrust(Giver, CampaignAI.Feeling.VSmall);
                }
            }

            base.EndOfRoundUpdate();
        }
    }

    [Serializable]
    class ObligationNonAggression : ObligationKeepPeace
    {
        /// <summary>
        /// Same countdown, expiry and trust rules as ObligationKeepPeace; only the displayed text
        /// differs.
        /// </summary>
        public ObligationNonAggression(Player p1, Player p2, int numTurns, Negotiation neg) : base(p1, p2, numTurns, neg)
        {
        }

        protected override string Text
        {
            get
            {
                return string.Format(StringDB.LOC[1347], TurnsLeft);
            }
        }

        public override bool CanCancel()
        {
            return false;
        }
    }

    [Serializable]
    class ObligationDefensiveAlliance : ObligationBase
    {
        public ObligationDefensiveAlliance(Player p1, Player p2, int numTurns, Negotiation neg)
            : base(p1, p2, neg)
        {
            NumTurns = numTurns;
            TurnsLeft = NumTurns;
        }
        public int NumTurns { get; private set; }
        public int TurnsLeft { get; private set; }

        protected override string Text
        {
            get
            {
                return string.Format(StringDB.LOC[1348], TurnsLeft);
            }
        }

        /// <summary>
        /// Uses &lt;= 0, so a deal made with 0 or 1 turns ends on its first update; expiry brings
        /// no trust change.
        /// </summary>
        public override void EndOfRoundUpdate()
        {
            TurnsLeft--;
            if (TurnsLeft <= 0)
                Expired = true;

            base.EndOfRoundUpdate();
        }
    }

    [Serializable]
    class ObligationAttack : ObligationBase
    {
        public ObligationAttack(Player p1, Player p2, Player target, int byTurn, Negotiation neg)
            : base(p1, p2, neg)
        {
            Target = target;
            BeforeTurn = byTurn;
        }

        public Player Target {get; private set;}
        public int BeforeTurn { get; private set; }

        protected override string Text
        {
            get
            {
                return string.Format(StringDB.LOC[1349], Target.ShortName, BeforeTurn);
            }
        }

        public override bool CanCancel()
        {
            return false;
        }

        /// <summary>
        /// Checks run in order and the first match wins: war between the two parties ends the deal
        /// with no trust change, war with the target counts as fulfilment, and reaching BeforeTurn
        /// without it is a breach.
        /// </summary>
        public override void EndOfRoundUpdate()
        {
            base.EndOfRoundUpdate();

            if (Game.Diplomacy.AtWar(Giver, Receiver))
                Expired = true;
            else if (Game.Diplomacy.AtWar(Giver, Target))
            {
                // we have been overtaken by events
                Expired = true;
                Receiver.AIPlayer.Relations.IncreaseTrust(Giver, CampaignAI.Feeling.Small);
            }
            else if ( Game.CurrentTurn == BeforeTurn)
            {
                // the turn is up - if we are not at war, then we have reneged on the deal
                Expired = true;
                // A breach costs trust and liking with the receiver plus global trust, and the
                // giver is sent a notice.
                Receiver.AIPlayer.Relations.ReduceTrust(Giver, CampaignAI.Feeling.Medium);
                Receiver.AIPlayer.Relations.ReduceLiking(Giver, CampaignAI.Feeling.Small);
                Game.Diplomacy.ReduceGlobalTrust(Giver, CampaignAI.Feeling.Small);
                string title = StringDB.LOC[1350];
                string msg = string.Format(StringDB.LOC[1351], Target.ShortName) + StringDB.LOC[1352];

                Giver.AddPlayerMessage(new PMDiplomaticNotification(title, msg));
            }
            else if ((BeforeTurn - Game.CurrentTurn) <= 3)
            {
                // it is coming up - warn the person involved
                string title = StringDB.LOC[1353];
                // Example with BeforeTurn 20: the giver is warned on turns 17, 18 and 19, and turn
                // 20 brings the breach.
                string msg = string.Format(StringDB.LOC[1354], Target.ShortName, BeforeTurn) + StringDB.LOC[1355];
                Giver.AddPlayerMessage(new PMDiplomaticNotification(title, msg));

            }
        }
    }

    [Serializable]
    class ObligationTrade : ObligationBase
    {
        /// <summary>
        /// A null Item selects the other text and skips the item-specific embargo check.
        /// </summary>
        public Armada2526.Campaign.Trade.TradeItem Item;
        private int Turns;

        public ObligationTrade(Player giver, Player receiver, Negotiation neg, Armada2526.Campaign.Trade.TradeItem item, int turns)
            : base(giver, receiver, neg)
        {
            Item = item;
            Turns = turns;
        }

        protected override string Text
        {
            get
            {
                if (Item == null)
                    return string.Format(StringDB.LOC[2019], Turns);
                else
                    return string.Format(StringDB.LOC[2018], Item.Name, Turns);
            }
        }

        public override void EndOfRoundUpdate()
        {
            base.EndOfRoundUpdate();
            bool bCheck = false;
            // Any embargo from the giver on the receiver, general or on this Item, breaks the deal
            // at once with trust and liking penalties.
            if (Game.Diplomacy.HasGeneralEmbargo(Giver, Receiver))
            {
                bCheck = true;
            }
            else if (Item != null)
            {
                if (Game.Diplomacy.Embargoed(Giver, Receiver, Item))
                {
                    bCheck = true;
                }
            }
            if (bCheck)
            {
                Expired = true;
                Receiver.AIPlayer.Relations.ReduceTrust(Giver, CampaignAI.Feeling.Medium);
                Receiver.AIPlayer.Relations.ReduceLiking(Giver, CampaignAI.Feeling.Small);
            }

            // The countdown runs even after a breach, but the completion bonus is given only if
            // the deal has not already expired.
            Turns--;
            if (Turns <= 0)
            {
                if (!Expired)
                {
                    Receiver.AIPlayer.Relations.IncreaseTrust(Giver, CampaignAI.Feeling.Small);
                }
                Expired = true;
            }
        }

        public override bool CanCancel()
        {
            return false;
        }
    }

    [Serializable]
    class ObligationEmbargo : ObligationBase
    {
        public Player Target;
        private int Turns;

        public ObligationEmbargo(Player giver, Player receiver, Negotiation neg, Player target, int turns)
            : base(giver, receiver, neg)
        {
            Target = target;
            Turns = turns;
        }

        protected override string Text
        {
            get
            {
                return string.Format(StringDB.LOC[2022], Turns, Target.ShortName);
            }
        }

        public override void EndOfRoundUpdate()
        {
            base.EndOfRoundUpdate();
            // The giver must keep a general embargo on the target at every update, starting with
            // the first; the check comes before the countdown, so a lapse on the last round still
            // counts as a breach and blocks the bonus.
            if (!Game.Diplomacy.HasGeneralEmbargo(Giver, Target))
            {
                Expired = true;
                Receiver.AIPlayer.Relations.ReduceTrust(Giver, CampaignAI.Feeling.Medium);
                Receiver.AIPlayer.Relations.ReduceLiking(Giver, CampaignAI.Feeling.Small);
            }

            // Example with turns 3: three updates with the embargo in place end the deal on the
            // third, with a Small trust gain.
            Turns--;
            if (Turns <= 0)
            {
                if (!Expired)
                {
                    Receiver.AIPlayer.Relations.IncreaseTrust(Giver, CampaignAI.Feeling.Small);
                }
                Expired = true;
            }
        }

        public override bool CanCancel()
        {
            return false;
        }
    }
}

/*
 * Defines the terms that can be placed in a diplomatic negotiation. Each term is a serializable
 * item with a giving and a receiving player. The abstract base stores both players by index, so a
 * loaded item reconnects to the game's player list only when it is first read. The base also
 * paints the item in a list, builds its tooltip and refuses most terms while the two sides are at
 * war. Each subclass supplies its text, a Compare against other items and, optionally, an editor
 * dialog. Its Execute applies the term once the deal is accepted.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using Cydato;
using Cydato.Forms;
using Armada2526.CoreGame;

namespace Armada2526.Diplomacy
{
    /// <summary>
    /// Base for every negotiable term. Compare returns NEquiv when the two items are of different
    /// types, and otherwise ranks this item against the other one.
    /// </summary>
    [Serializable]
    abstract class OfferItemInstance : IViewableListItem, SharedUI.IAutoToolTip
    {
        /// <summary>
        /// Cached reference only, not saved. After loading it is null, and the Giver getter
        /// rebuilds it from _giverIndex.
        /// </summary>
        [NonSerialized]
        Player _giver;

        /// <summary>
        /// The saved key for the giver. It is written every time Giver is assigned, so it always
        /// matches the last player set.
        /// </summary>
        int _giverIndex;
        [NonSerialized]
        Player _receiver;

        int _receiverIndex;

        /// <summary>
        /// Shared by all instances and loaded once in the static constructor. Paint switches
        /// between this style and hiStyle according to Highlighted.
        /// </summary>
        protected static SharedUI.CommonUI.TextStyle normalStyle;
        protected static SharedUI.CommonUI.TextStyle hiStyle;

        /// <summary>
        /// Assigns through the properties rather than the fields, so the saved indices are recorded
        /// too. A null player throws here, because the setter reads .Index.
        /// </summary>
        public OfferItemInstance(Player giver, Player receiver)
        {
            this.Giver = giver;
            this.Receiver = receiver;
        }

        static OfferItemInstance()
        {
            normalStyle = SharedUI.CommonUI.GetTextStyle("DipInstanceOfferItem");
            hiStyle = SharedUI.CommonUI.GetTextStyle("DipInstanceOfferItemHighlighted");
        }


        public Player Giver
        {
            get
            {
                // it avoids serialised object cross-referencing problems if we hook back up to objects
                // in Game.Class only when we need to, based on saved key values.
                if (_giver == null)
                {
                    // Relies on _giverIndex still being a valid position in CoreGame.Game.players
                    // when the item is first read after loading.
                    _giver = CoreGame.Game.players[_giverIndex];
                }
                return _giver;
            }
            set
            {
                // The field is set first, and its Index is then copied into the saved key.
                _giver = value;
                _giverIndex = _giver.Index;
            }
        }

        public Player Receiver
        {
            get
            {
                // it avoids serialised object cross-referencing problems if we hook back up to objects
                // in Game.Class only when we need to, based on saved key values.
                if (_receiver == null)
                {
                   // Same lazy reconnection as Giver, using the saved receiver index.
                   _receiver = CoreGame.Game.players[_receiverIndex];
                }
               return _receiver;
            }
            set
            {
                _receiver = value;
                _receiverIndex = _receiver.Index;
            }
        }

        /// <summary>
        /// Set by the list display. It only chooses which text style Paint uses.
        /// </summary>
        public bool Highlighted { get; set; }


        public abstract void Execute(Negotiation neg);

        /// <summary>
        /// True for terms that bind both sides. OfferPanel lists these under a single shared header
        /// instead of splitting them into offered and demanded.
        /// </summary>
        public virtual bool MutualObligation { get { return false; } }

        public virtual bool AllowedWhileAtWar { get { return false; } }

        public abstract Comparison Compare(OfferItemInstance other);

        /// <summary>
        /// Returns false only when the term is not allowed at war, the proposer and listener are at
        /// war, and the offered list contains no InstanceMakePeace. In every other case it returns
        /// true.
        /// </summary>
        public virtual bool AllowedInOffer(Negotiation neg, bool isDemand)
        {

            if(!AllowedWhileAtWar)
                if(CoreGame.Game.Diplomacy.AtWar(neg.Proposer, neg.Listener))
                {
                    // Only ItemsOffered is searched, and the type must match exactly. A peace item
                    // in the demanded list does not unlock the other terms.
                    bool makePeace = neg.ItemsOffered.Exists(delegate(OfferItemInstance x){return x.GetType() == typeof(InstanceMakePeace);});
                    
                    if(!makePeace)
                        return false;
                   
                }

            return true;
        }

        public virtual bool IsOpinion() { return false; }

        public virtual UI.ItemEditorDlgBase GetEditorInstance(Negotiation neg)
        {
            return null;
        }

        /// <summary>
        /// Sized from the normal font even when the item is highlighted.
        /// </summary>
        public virtual int Height { get { return normalStyle.font.Height; } }

        /// <summary>
        /// Null means the item has no embedded controls to position.
        /// </summary>
        public virtual System.Collections.Generic.IEnumerable<Control> Controls { get { return null; } }

        public virtual void PositionControls(Rectangle r) { }

        /// <summary>
        /// Draws the text from the top-left corner of r, with no wrapping or clipping.
        /// </summary>
        public virtual void Paint(Graphics g, Rectangle r)
        {
            if (Highlighted)
                g.DrawString(Text, hiStyle.font, hiStyle.brush, new Point(r.X, r.Y));
            else
                g.DrawString(Text, normalStyle.font, normalStyle.brush, new Point(r.X, r.Y));
        }
        public abstract string Text { get; }

        #region IAutoToolTip Members

        /// <summary>
        /// Worked out again on every read. Anything assigned to the setter is discarded.
        /// </summary>
        public string ToolTipText 
        { 
            get { return GetToolTip(); } 
            set { }
        }

        protected abstract string GetToolTip();

        /// <summary>
        /// canEdit chooses which click hint is appended. The title passed to FormatToolTip is
        /// always empty.
        /// </summary>
        protected string MakeToolTip(string text, bool canEdit)
        {
            string clickSnippet;

            if (canEdit)
                clickSnippet = Cydato.StringDB.LOC[1396];
            else
                clickSnippet = Cydato.StringDB.LOC[1397];

            return SharedUI.CommonUI.FormatToolTip("", text, clickSnippet);
        }

        #endregion
    }

        
    /// <summary>
    /// One-way sharing of map knowledge from the giver to the receiver. Any two items of this type
    /// compare Equal.
    /// </summary>
    [Serializable]
    class InstanceMapInformation : OfferItemInstance
    {

        public InstanceMapInformation(Player giver, Player receiver)
            : base(giver, receiver)
        {
        }

        public override string Text
        {
            get
            {
                return Cydato.StringDB.LOC[1360];
            }
        }

        public override void Execute(Negotiation neg)
        {
            // Star observations are copied before observations are refreshed from the giver.
            Receiver.CopyStarObservationInfo(Giver);
            Receiver.UpdateObservationsFromPlayer(Giver);
        }

        protected override string GetToolTip()
        {
            return MakeToolTip(Cydato.StringDB.LOC[1398], false);
        }

        public override Comparison Compare(OfferItemInstance other)
        {
            if (other.GetType() != this.GetType())
                return Comparison.NEquiv;
            return Comparison.Equal;
        }
    }


    /// <summary>
    /// A request for one player's opinion. Execute has no effect, and IsOpinion marks it so callers
    /// can tell it apart from the other terms.
    /// </summary>
    [Serializable]
    class InstancePlayerOpinion : OfferItemInstance
    {
        [NonSerialized]
        Player _target;

        /// <summary>
        /// Saved key for Target, rebuilt lazily in the same way as the giver and receiver.
        /// </summary>
        int _targetIndex;

        public InstancePlayerOpinion(Player target, Player giver, Player receiver)
            : base(giver, receiver)
        {
            this.Target = target;
        }

        public Player Target
        {
            get
            {
                if (_target == null)
                {
                    _target = CoreGame.Game.players[_targetIndex];
                }
                return _target;
            }
            set { _target = value; _targetIndex = _target.Index; }
        }

        public override string Text
        {
            get
            {
                // get the opinion of us by the target, so we add theirName'sOpinion
                return String.Format(Cydato.StringDB.LOC[1399], Target.FullName);
            }
        }

        public override bool IsOpinion()
        {
            return true;
        }

        public override void Execute(Negotiation neg) { }

        protected override string GetToolTip()
        {
            return MakeToolTip(Cydato.StringDB.LOC[1400], true);
        }

        public override Comparison Compare(OfferItemInstance other)
        {
            if (other.GetType() != this.GetType())
                return Comparison.NEquiv;

            // Items about different targets cannot be ranked. The targets are compared by
            // reference.
            if ((other as InstancePlayerOpinion).Target != Target)
                return Comparison.NEquiv;

            return Comparison.Equal;
        }
    }


    /// <summary>
    /// A one-off transfer of money, made when Execute runs.
    /// </summary>
    [Serializable]
    class InstanceSinglePayment : OfferItemInstance
    {

        public InstanceSinglePayment(int amount, Player giver, Player receiver)
            : base(giver, receiver)
        {
            this.Amount = amount;
        }

        public int Amount { get; private set; }

        public override string Text
        {
            get { return String.Format(Cydato.StringDB.LOC[1401], Amount); }
        }

        public override void Execute(Negotiation neg)
        {
            // Both players are looked up again by Index. The amount is booked as a diplomacy
            // expense for the giver and as diplomacy income for the receiver.
            CoreGame.Game.players[(int)Giver.Index].SpendMoney(Campaign.ExpenseSummary.Category.Diplomacy, Amount);
            CoreGame.Game.players[(int)Receiver.Index].AddMoney(Campaign.IncomeSummary.Source.Diplomacy, Amount);
        }

        public override UI.ItemEditorDlgBase GetEditorInstance(Negotiation neg)
        {
            // The editor is told whether the proposer is the one receiving this payment.
            return new UI.EditorSinglePayment(neg, Receiver == neg.Proposer, this);
        }

        /// <summary>
        /// Greater means this payment is larger. For example, this 100 against another 50 gives
        /// Greater, and this 50 against another 100 gives Less.
        /// </summary>
        public override Comparison Compare(OfferItemInstance other)
        {
            if (other.GetType() != this.GetType())
                return Comparison.NEquiv;

            int otherAmount = (other as InstanceSinglePayment).Amount;
            if (otherAmount < Amount)
                return Comparison.Greater;
            else if (otherAmount == Amount)
                return Comparison.Equal;
            else  // o > i
                return Comparison.Less;
        }

        protected override string GetToolTip()
        {
            return MakeToolTip(Cydato.StringDB.LOC[1402], true);
        }

    }


    /// <summary>
    /// A recurring payment. Execute does not move money itself; it registers an
    /// ObligationRegularPayment with the diplomacy state.
    /// </summary>
    [Serializable]
    class InstanceRegularPayment : OfferItemInstance
    {
        public InstanceRegularPayment(int amount, int numTurns, Player giver, Player receiver)
            : base(giver, receiver)
        {
            this.Amount = amount;
            this.NumTurns = numTurns;
        }

        public int Amount { get; private set; }
        public int NumTurns { get; private set; }

        public override string Text
        {
            get
            {
                string description = String.Format(Cydato.StringDB.LOC[1403], Amount);

                // A NumTurns of zero or less uses the text without a turn count.
                if (NumTurns >= 1)
                    description += Cydato.StringDB.LOC[1404] + NumTurns + Cydato.StringDB.LOC[1345];
                else
                    description += Cydato.StringDB.LOC[1405];

                return description;
            }
        }

        public override void Execute(Negotiation neg)
        {
            ObligationRegularPayment op = new ObligationRegularPayment(Amount, NumTurns, Giver, Receiver, neg);
            CoreGame.Game.Diplomacy.AddObligation(op);
        }

        public override UI.ItemEditorDlgBase GetEditorInstance(Negotiation neg)
        {
            return new UI.EditorRegularPayment(neg, Receiver == neg.Proposer, this);
        }

        /// <summary>
        /// When both Amount and NumTurns differ, the items cannot be ranked. For example, 100 for 3
        /// turns against 50 for 5 turns gives NEquiv.
        /// </summary>
        public override Comparison Compare(OfferItemInstance other)
        {
            if (other.GetType() != this.GetType())
                return Comparison.NEquiv;

            int otherAmount = (other as InstanceRegularPayment).Amount;
            int otherNum = (other as InstanceRegularPayment).NumTurns;

            if (otherAmount == Amount && otherNum == NumTurns)
                return Comparison.Equal;

            else if (otherAmount == Amount)
            {
                // With equal amounts, the payment with more turns compares Greater, matching the
                // Amount rule below; zero turns means no time limit and beats any length.
                if (otherNum != 0 && (NumTurns == 0 || NumTurns > otherNum))
                    return Comparison.Greater;
                // This branch also covers the case where the other payment has 0 turns and this
                // one has a positive count.
                return Comparison.Less;
            }
            else if (otherNum == NumTurns)
            {
                // This branch also covers the case where both sides have 0 turns.
                if (Amount > otherAmount)
                    return Comparison.Greater;
                return Comparison.Less;
            }
            return Comparison.NEquiv;
        }

        protected override string GetToolTip()
        {
            return MakeToolTip(Cydato.StringDB.LOC[1406], true);
        }

    }


    /// <summary>
    /// A peace treaty. Because it is allowed while at war, its presence in ItemsOffered lets the
    /// other terms pass AllowedInOffer.
    /// </summary>
    [Serializable]
    class InstanceMakePeace : OfferItemInstance
    {
        public InstanceMakePeace(int numTurns, Player giver, Player receiver)
            : base(giver, receiver)
        {
            this.NumTurns = numTurns;
        }

        public int NumTurns { get; private set; }


        public override string Text
        {
            get { return String.Format(Cydato.StringDB.LOC[1407], NumTurns); }
        }

        public override void Execute(Negotiation neg)
        {
            // Peace is set and the event is raised before the keep-peace obligations are added.
            CoreGame.Game.Diplomacy.SetToPeace(Giver, Receiver);
            CoreGame.GameEventManager.PeaceMade(Giver, Receiver, NumTurns);

            // One obligation is created for each direction. Each holds the other as its
            // reciprocal, and the links are made before either obligation is added.
            ObligationKeepPeace op1 = new ObligationKeepPeace(Giver, Receiver, NumTurns, neg);
            ObligationKeepPeace op2 = new ObligationKeepPeace(Receiver, Giver, NumTurns, neg);
            op1.RecipricalObligation = op2;
            op2.RecipricalObligation = op1;
            CoreGame.Game.Diplomacy.AddObligation(op1);
            CoreGame.Game.Diplomacy.AddObligation(op2);
        }
        public override bool MutualObligation { get { return true; } }
        public override bool AllowedWhileAtWar { get { return true; } }

        public override UI.ItemEditorDlgBase GetEditorInstance(Negotiation neg)
        {
            return new UI.EditorMakePeace(neg, Receiver == neg.Proposer, this);
        }

        /// <summary>
        /// A longer duration compares Greater. For example, this 10 turns against another 5 gives
        /// Greater.
        /// </summary>
        public override Comparison Compare(OfferItemInstance other)
        {
            if (other.GetType() != this.GetType()) return Comparison.NEquiv;
            if ((other as InstanceMakePeace).NumTurns > this.NumTurns) return Comparison.Less;
            if ((other as InstanceMakePeace).NumTurns < this.NumTurns) return Comparison.Greater;
            return Comparison.Equal;
        }
        protected override string GetToolTip()
        {
            return MakeToolTip(Cydato.StringDB.LOC[1408], true);
        }
    }


    /// <summary>
    /// A mutual non-aggression pact. It is not allowed at war, so while the sides are at war it
    /// needs an InstanceMakePeace among the offered items.
    /// </summary>
    [Serializable]
    class InstanceNonAggression : OfferItemInstance
    {
        public InstanceNonAggression(int numTurns, Player giver, Player receiver)
            : base(giver, receiver)
        {
            this.NumTurns = numTurns;
        }

        public int NumTurns { get;private set; }

        public override string Text
        {
            get { return String.Format(Cydato.StringDB.LOC[1409], NumTurns); }
        }

        public override void Execute(Negotiation neg)
        {
            // Reciprocal obligations are built as in InstanceMakePeace. Here the event is raised
            // after both obligations have been added.
            ObligationNonAggression oa1 = new ObligationNonAggression(Giver, Receiver, NumTurns, neg);
            ObligationNonAggression oa2 = new ObligationNonAggression(Receiver, Giver, NumTurns, neg);
            oa1.RecipricalObligation = oa2;
            oa2.RecipricalObligation = oa1;
            CoreGame.Game.Diplomacy.AddObligation(oa1);
            CoreGame.Game.Diplomacy.AddObligation(oa2);
            CoreGame.GameEventManager.NonAggressionPact(Giver, Receiver, NumTurns);
        }

        public override bool MutualObligation { get { return true; } }

        public override UI.ItemEditorDlgBase GetEditorInstance(Negotiation neg)
        {
            return new UI.EditorNonAggression(neg, Receiver == neg.Proposer, this);
        }

        public override Comparison Compare(OfferItemInstance other)
        {
            if (other.GetType() != this.GetType()) return Comparison.NEquiv;
            if ((other as InstanceNonAggression).NumTurns > this.NumTurns) return Comparison.Less;
            if ((other as InstanceNonAggression).NumTurns < this.NumTurns) return Comparison.Greater;
            return Comparison.Equal;
        }
        protected override string GetToolTip()
        {
            return MakeToolTip(Cydato.StringDB.LOC[1410], true);
        }
    }


    /// <summary>
    /// This term has no effect when executed, offers no editor, and any two items of this type
    /// compare Equal.
    /// </summary>
    [Serializable]
    class InstanceLeaveTerritory : OfferItemInstance
    {

        public InstanceLeaveTerritory(Player giver, Player receiver)
            : base(giver, receiver)
        {
        }

        public override string Text
        {
            get
            {
                return Cydato.StringDB.LOC[1370];
            }
        }

        public override void Execute(Negotiation neg)
        {
        }

        public override Comparison Compare(OfferItemInstance other)
        {
            if (other.GetType() != this.GetType())
                return Comparison.NEquiv;
            return Comparison.Equal;
        }
        protected override string GetToolTip()
        {
            return MakeToolTip(Cydato.StringDB.LOC[1411], false);
        }
    }
}

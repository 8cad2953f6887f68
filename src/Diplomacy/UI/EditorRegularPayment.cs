/*
 * Edits a per-turn payment. One spinner sets the amount, another sets the number of turns, and a
 * "forever" box stands for zero turns. When the local UI player is the giver, the amount is capped
 * at their cash plus last turn's income, and the money labels are filled in; otherwise no cap
 * applies and those labels are blank. An existing offer is loaded into the controls, with its
 * amount cut to the cap. GetItemInstance turns the controls back into an InstanceRegularPayment,
 * and OnLayout places each control from the descriptor.
 */
using System;

namespace Armada2526.Diplomacy.UI
{
    using System.Windows.Forms;
    using Cydato;
    using Cydato.Forms;
    using Armada2526.CoreGame;
    using Armada2526.CoreTypes;

    /// <summary>
    /// Dialog box for specifying a 'regular payment'
    /// </summary>
    class EditorRegularPayment : ItemEditorDlgBase
    {
        #region private variables

        private Label label1 = new ClearLabel();
        private Label label2 = new ClearLabel();
        private Label label3 = new ClearLabel();
        private Label currentAmount = new ClearLabel();
        private Label currentIncome = new ClearLabel();
        private Label money1 = new ClearLabel();
        private Label money2 = new ClearLabel();
        private NumericUpDown amountSpinner = new NumericUpDown();
        private NumericUpDown turnsSpinner = new NumericUpDown();
        private CheckBox forever = new CheckBox();

        #endregion

        #region Constructor

        public EditorRegularPayment(Negotiation neg, bool asDemand, OfferItemInstance currentValue)
            : base(neg, asDemand, "EditorRegularPayment", StringDB.LOC[1531])
        {
            SuspendLayout();
            label1.Text = StringDB.LOC[1532];
            label2.Text = StringDB.LOC[1533];
            label3.Text = StringDB.LOC[1534];

            int amount;
            if (Giver == Game.UIPlayer)
            {
                // When the local player is the giver, the cap is the giver's cash plus the
                // giver's income last turn; for example $1,000 cash and $250 income allow at most
                // $1,250 per turn.
                amount = Giver.Money + Giver.IncomeLastTurn.Total;
                amountSpinner.Maximum = amount;
                currentAmount.Text = StringDB.LOC[1535];
                currentIncome.Text = StringDB.LOC[1536];
                money1.Text = "$" + amount;
                // This label shows this turn's income total, while the cap above uses last turn's.
                money2.Text = "$" + Giver.IncomeThisTurn.Total;
            }
            else
            {
                currentAmount.Text = money1.Text = "";
                currentIncome.Text = money2.Text = "";
                // For another giver the amount is limited only by the int range.
                amountSpinner.Maximum = int.MaxValue;
            }
            // The amount's Minimum stays at the NumericUpDown default of zero.
            amountSpinner.Increment = 50;
            // Raising Minimum to 2 also lifts the spinner's default Value of 0 up to 2.
            turnsSpinner.Minimum = 2;
            turnsSpinner.Maximum = 99;
            turnsSpinner.Increment = 1;

            if (currentValue != null)
            {
                InstanceRegularPayment irp = currentValue as InstanceRegularPayment;
                // Zero turns encodes "forever". The turns spinner is disabled but keeps its value.
                if (irp.NumTurns == 0)
                {
                    forever.Checked = true;
                    turnsSpinner.Enabled = false;
                }
                else
                {
                    // A stored NumTurns outside 2 to 99 would make NumericUpDown throw.
                    turnsSpinner.Value = irp.NumTurns;
                }
                amount = irp.Amount;
                // Clamping is needed because an out-of-range Value throws. An earlier offer of
                // $2,000 against a $1,250 cap loads as $1,250.
                if (amount > amountSpinner.Maximum)
                    amount = (int)amountSpinner.Maximum;
                amountSpinner.Value = amount;
            }

            label1.Font = label2.Font = label3.Font = Descriptor.GetTextStyle("Text").font;
            label1.ForeColor = label2.ForeColor = label3.ForeColor = Descriptor.GetTextStyle("Text").color;
            currentAmount.Font = currentIncome.Font = Descriptor.GetTextStyle("Text").font;
            currentAmount.ForeColor = currentIncome.ForeColor = Descriptor.GetTextStyle("Text").color;
            money1.Font = money2.Font = Descriptor.GetTextStyle("Money").font;
            money1.ForeColor = money2.ForeColor = Descriptor.GetTextStyle("Money").color;
            amountSpinner.Font = turnsSpinner.Font = Descriptor.GetTextStyle("Spinner").font;
            amountSpinner.ForeColor = turnsSpinner.ForeColor = Descriptor.GetTextStyle("Spinner").color;

            Controls.Add(label1);
            Controls.Add(label2);
            Controls.Add(label3);
            Controls.Add(currentAmount);
            Controls.Add(currentIncome);
            Controls.Add(money1);
            Controls.Add(money2);
            Controls.Add(amountSpinner);
            Controls.Add(turnsSpinner);
            Controls.Add(forever);
            ResumeLayout();

            // The handler is attached after loading, so the initial forever state is applied
            // directly above rather than through the event.
            forever.CheckedChanged += new EventHandler(forever_CheckedChanged);
        }

        private void forever_CheckedChanged(object sender, EventArgs e)
        {
            // The turn count only matters when the payment is not permanent.
            turnsSpinner.Enabled = !forever.Checked;
        }

        #endregion

        #region ItemEditorDlgBase methods

        public override OfferItemInstance GetItemInstance()
        {
            // A zero amount gives no item.
            if (amountSpinner.Value <= 0 || turnsSpinner.Value <= 0)
                return null;
            if (amountSpinner.Value > amountSpinner.Maximum)
                amountSpinner.Value = amountSpinner.Maximum;
            if (turnsSpinner.Value > turnsSpinner.Maximum)
                turnsSpinner.Value = turnsSpinner.Maximum;
            // A permanent payment is sent as zero turns, the same encoding read back in the
            // constructor.
            int numTurns = forever.Checked ? 0 : (int)turnsSpinner.Value;
            return new InstanceRegularPayment((int)amountSpinner.Value, numTurns, Giver, Receiver);
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            label1.Size = Descriptor.GetArea("Label1").Size;
            label1.Location = Descriptor.GetArea("Label1").Location;
            label2.Size = Descriptor.GetArea("Label2").Size;
            label2.Location = Descriptor.GetArea("Label2").Location;
            label3.Size = Descriptor.GetArea("Label3").Size;
            label3.Location = Descriptor.GetArea("Label3").Location;
            currentAmount.Size = Descriptor.GetArea("CurrentAmount").Size;
            currentAmount.Location = Descriptor.GetArea("CurrentAmount").Location;
            currentIncome.Size = Descriptor.GetArea("CurrentIncome").Size;
            currentIncome.Location = Descriptor.GetArea("CurrentIncome").Location;
            money1.Size = Descriptor.GetArea("Money1").Size;
            money1.Location = Descriptor.GetArea("Money1").Location;
            money2.Size = Descriptor.GetArea("Money2").Size;
            money2.Location = Descriptor.GetArea("Money2").Location;
            amountSpinner.Size = Descriptor.GetArea("AmountSpinner").Size;
            amountSpinner.Location = Descriptor.GetArea("AmountSpinner").Location;
            turnsSpinner.Size = Descriptor.GetArea("TurnsSpinner").Size;
            turnsSpinner.Location = Descriptor.GetArea("TurnsSpinner").Location;
            // The tick box has a fixed 20 by 20 size; only its position comes from the descriptor.
            forever.Size = new System.Drawing.Size(20, 20);
            forever.Location = Descriptor.GetPoint("ForeverTickBox");
        }

        #endregion

    }
}

/*
 * Dialog for entering the cash amount of a single payment in a negotiation, as an offer or as a
 * demand. The constructor caps the spinner at the giver's money when the giver is the UI player,
 * shows that balance, and preloads any value being edited, clamped to that cap. GetItemInstance
 * turns the spinner value into a payment item, or into null for a zero amount. Fonts, colours,
 * sizes and positions all come from the dialog's descriptor, and OnLayout applies the positions on
 * each layout pass.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Armada2526.CoreGame;
using Cydato;
using Cydato.Forms;

namespace Armada2526.Diplomacy.UI
{
    /// <summary>
    /// UI for entering the amount of a single cash payment.
    /// </summary>
    internal class EditorSinglePayment : ItemEditorDlgBase
    {
        //UI Elements
        private Label instructions = new ClearLabel();
        private Label currentAmount = new ClearLabel();
        private Label money = new ClearLabel();
        private NumericUpDown amountSpinner = new NumericUpDown();

        /// <summary>
        /// The base class gets the descriptor key "EditorSinglePayment" and a localized title, and
        /// supplies Giver, Receiver and Descriptor to the code below.
        /// </summary>
        public EditorSinglePayment(Negotiation neg, bool asDemand, OfferItemInstance currentValue)
            : base(neg, asDemand, "EditorSinglePayment", StringDB.LOC[1537])
        {
            SuspendLayout();
            instructions.Text = StringDB.LOC[1538];

            // Only the local player's own money is known and can serve as a limit.
            if (Giver == Game.UIPlayer)
            {
                // Reads the giver's money. Debt is shown as $0, so Maximum never goes negative.
                int playersMoney = Giver.Money;
                if (playersMoney < 0)
                {
                    playersMoney = 0;
                }
                amountSpinner.Maximum = playersMoney;
                currentAmount.Text = StringDB.LOC[1539];
                money.Text = "$" + playersMoney.ToString();
            }
            else
            {
                // When someone else gives, their funds are neither shown nor used as a cap, so the
                // labels stay empty and any positive int can be entered.
                currentAmount.Text = "";
                money.Text = "";
                amountSpinner.Maximum = int.MaxValue;
            }

            // Arrow clicks step in hundreds; typed values need not be multiples of 100.
            amountSpinner.Increment = 100;
            if (currentValue != null)
            {
                // currentValue is cast to the single-payment type, since this editor only edits
                // that kind of item.
                InstanceSinglePayment v = currentValue as InstanceSinglePayment;
                int a = v.Amount;
                // Setting a NumericUpDown Value above its Maximum throws, so a stored amount
                // bigger than the current cap is clamped; for example, 5000 against a balance of
                // 3000 shows 3000.
                if (a > amountSpinner.Maximum)
                {
                    a = (int)amountSpinner.Maximum;
                }
                amountSpinner.Value = a;
            }

            // Each style lookup runs again for font and for colour; "Money" gives the balance its
            // own style separate from the label text.
            instructions.Font = Descriptor.GetTextStyle("Text").font;
            instructions.ForeColor = Descriptor.GetTextStyle("Text").color;
            currentAmount.Font = Descriptor.GetTextStyle("Text").font;
            currentAmount.ForeColor = Descriptor.GetTextStyle("Text").color;
            money.Font = Descriptor.GetTextStyle("Money").font;
            money.ForeColor = Descriptor.GetTextStyle("Money").color;

            amountSpinner.Font = Descriptor.GetTextStyle("Spinner").font;
            amountSpinner.ForeColor = Descriptor.GetTextStyle("Spinner").color;

            
            Controls.Add(money);
            Controls.Add(currentAmount);
            Controls.Add(instructions);
            // Layout is suspended while controls are added, so ResumeLayout triggers a single
            // OnLayout that places them all.
            Controls.Add(amountSpinner);
            ResumeLayout();
        }

        /// <summary>
        /// Get the chosen value for the OfferItem.
        /// </summary>
        /// <returns>The chosen value.</returns>
        public override OfferItemInstance GetItemInstance()
        {
            // A zero amount means no payment, so no item is produced.
            if (amountSpinner.Value <= 0)
            {
                return null;
            }
            if (amountSpinner.Value > amountSpinner.Maximum)
            {
                amountSpinner.Value = amountSpinner.Maximum;
            }
            return new InstanceSinglePayment((int)amountSpinner.Value, Giver, Receiver);
        }

        /// <summary>
        /// Sizes and locations are read from the descriptor's named areas on every layout pass,
        /// after the base layout has run.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);

            instructions.Size = Descriptor.GetArea("Text").Size;
            instructions.Location = Descriptor.GetArea("Text").Location;
            amountSpinner.Size = Descriptor.GetArea("Box").Size;
            amountSpinner.Location = Descriptor.GetArea("Box").Location;
            currentAmount.Size = Descriptor.GetArea("Amount").Size;
            currentAmount.Location = Descriptor.GetArea("Amount").Location;
            money.Size = Descriptor.GetArea("Money").Size;
            money.Location = Descriptor.GetArea("Money").Location;
        }
    }
}

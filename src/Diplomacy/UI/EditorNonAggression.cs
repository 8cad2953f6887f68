/*
 * Editors that set a treaty's length in turns from a spinner limited to 2 to 100 that starts at
 * 20. The labels are styled from the panel descriptor and placed in OnLayout. EditorMakePeace
 * reuses the same controls under its own panel name and text, and GetItemInstance builds a peace
 * item instead of a non-aggression item.
 */
namespace Armada2526.Diplomacy.UI
{
    using System.Windows.Forms;
    using Cydato;
    using Cydato.Forms;

    class EditorNonAggression : ItemEditorDlgBase
    {
        /// <summary>
        /// This chains to the general constructor with the default panel name and title.
        /// </summary>
        public EditorNonAggression(Negotiation neg, bool asDemand, InstanceNonAggression currentValue)
            : this(neg, asDemand, currentValue, "EditorNonAggression", Cydato.StringDB.LOC[1527])
        {
        }

        protected Label instructions = new ClearLabel();
        protected NumericUpDown amountSpinner = new NumericUpDown();

        public EditorNonAggression(Negotiation neg, bool asDemand, InstanceNonAggression currentValue, string panelName, string title)
            : base(neg, asDemand, panelName, title)
        {
            SuspendLayout();
            instructions.Text = StringDB.LOC[1528];
            amountSpinner.Maximum = 100;
            amountSpinner.Minimum = 2;
            amountSpinner.Increment = 1;
            // NumericUpDown throws if Value is set outside Minimum to Maximum, so an existing
            // NumTurns must lie within 2 to 100.
            amountSpinner.Value = 20;
            if (currentValue != null)
                amountSpinner.Value = currentValue.NumTurns;
            Controls.Add(instructions);
            Controls.Add(amountSpinner);

            instructions.Font = Descriptor.GetTextStyle("Text").font;
            instructions.ForeColor = Descriptor.GetTextStyle("Text").color;
            amountSpinner.Font = Descriptor.GetTextStyle("Spinner").font;
            amountSpinner.ForeColor = Descriptor.GetTextStyle("Spinner").color;
            ResumeLayout();
        }

        public override OfferItemInstance GetItemInstance()
        {
            // A value below the minimum gives no item; one above the maximum is clamped to it
            // first.
            if (amountSpinner.Value < amountSpinner.Minimum)
                return null;
            if (amountSpinner.Value > amountSpinner.Maximum)
                amountSpinner.Value = amountSpinner.Maximum;
            return new InstanceNonAggression((int)amountSpinner.Value, Giver, Receiver);
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            // Areas are read again on every layout pass, so positions follow the descriptor.
            instructions.Size = Descriptor.GetArea("InstructionArea").Size;
            instructions.Location = Descriptor.GetArea("InstructionArea").Location;
            amountSpinner.Size = Descriptor.GetArea("SpinnerArea").Size;
            amountSpinner.Location = Descriptor.GetArea("SpinnerArea").Location;
        }
    }

    class EditorMakePeace : EditorNonAggression
    {
        public EditorMakePeace(Negotiation neg, bool asDemand, InstanceMakePeace currentValue)
            : base(neg, asDemand, null, "EditorPeace", Cydato.StringDB.LOC[1529])
        {
            if (currentValue != null)
                amountSpinner.Value = currentValue.NumTurns;
            instructions.Text = StringDB.LOC[1530];
        }

        public override OfferItemInstance GetItemInstance()
        {
            if (amountSpinner.Value < amountSpinner.Minimum)
                return null;
            if (amountSpinner.Value > amountSpinner.Maximum)
                amountSpinner.Value = amountSpinner.Maximum;
            return new InstanceMakePeace((int)amountSpinner.Value, Giver, Receiver);
        }
    }
}

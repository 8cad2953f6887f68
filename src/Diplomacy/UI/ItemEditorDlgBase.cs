/*
 * Abstract base for dialogs that edit a single item of a negotiation offer. It keeps the
 * negotiation and a demand flag, and works out from that flag which player gives the item and
 * which receives it. When shown, it centres itself on its parent. It paints the panel title using
 * the title style and area that the two-button base dialog reads from its descriptor. Subclasses
 * build the resulting item through GetItemInstance.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Cydato;
using Cydato.Forms;
using Armada2526.CoreGame;

namespace Armada2526.Diplomacy.UI
{
    abstract class ItemEditorDlgBase : SharedUI.TwoButtonDescriptorDialog
    {
        protected string panelTitle;

        public abstract OfferItemInstance GetItemInstance();




        public ItemEditorDlgBase(Negotiation neg, bool isDemand, string panelName, string title)
            :base(panelName)
        {
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            UpdateStyles();


            Negotiation = neg;
            Owner = Armada.Form;
            IsDemand = isDemand;
            panelTitle = title;

            Owner = Armada.Form;
        }



        public Negotiation Negotiation { get; protected set; }
        public bool IsDemand { get; private set; }

        /// <summary>
        /// For an ordinary offer the proposer gives the item; for a demand the roles swap and the
        /// listener gives it. Receiver is always the other player.
        /// </summary>
        public Player Giver
        {
            get
            {
                if (!IsDemand)
                    return Negotiation.Proposer;
                else
                    return Negotiation.Listener;
            }
        }

        public Player Receiver
        {
            get
            {
                if (!IsDemand)
                    return Negotiation.Listener;
                else
                    return Negotiation.Proposer;
            }
        }


        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);

            if (Visible)
                CenterToParent();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // titleStyle and titleArea are filled in TwoButtonDescriptorDialog.OnLoad, so this
            // drawing relies on that load step having run.
            e.Graphics.DrawString(panelTitle, titleStyle.font, titleStyle.brush, titleArea, SharedUI.DescriptorDialog.centredFormat);
        }
    }
}

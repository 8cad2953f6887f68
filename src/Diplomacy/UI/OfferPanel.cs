using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Diagnostics;
using Cydato;
using Cydato.Forms;
using static Cydato.Forms.ListViewerPanel;

namespace Armada2526.Diplomacy.UI
{
    /// <summary>
    /// Panel inside the negotiation dialog that lists the terms of one offer, shows the help text
    /// when there are none, and holds the send, accept, decline, counter and new buttons. Its
    /// parent must be a NegotiationDialog, since every button handler casts to it.
    /// </summary>
    class OfferPanel : SharedUI.DescriptorPanel
    {
        //  Status    DemandedByUs     OfferedByUs       Debug Box
        //  ... Name =========
        //  >>> Name xxxxxxxxxxxxxxxxxxxx
        //
        //  
        // send box  other controls        Help Box

        // whether we want to show the techregression data, for debugging/AI developemnt
        public static bool ShowDebugValues = false;

        Point sendDescriptionPos;   // where to draw the text above the send button
        SharedUI.CommonUI.TextStyle sendTextStyle;

        bool showSendDescription;
        String sendDescriptionText;
        static String helpText = Cydato.StringDB.LOC[1596] +
                                 Cydato.StringDB.LOC[1597] +
                                 Cydato.StringDB.LOC[1598];
        OfferDetailsPanel offerDetails;

        SharedUI.ImageButton sendButton;
        SharedUI.ImageButton declineButton;
        SharedUI.ImageButton acceptButton;
        SharedUI.ImageButton counterButton;
        SharedUI.ImageButton newButton;

        Negotiation negotiation;
        Response response;

        List<IViewableListItem> itemList = new List<IViewableListItem>();

        bool initialised = false;
        bool showHelpText;

	    public OfferPanel() : base("NegotiationDialog\\OfferPanel")
        {            
            // send button description
            sendDescriptionPos = Descriptor.GetPoint("SendTextPos");
            sendTextStyle = Descriptor.GetTextStyle("SendTextStyle");
            // sendButton tooltip
            sendButton = Descriptor.CreateButton("SendButton");
            sendButton.ToolTipText = Cydato.StringDB.LOC[1588];

            offerDetails = new OfferDetailsPanel();
            offerDetails.ItemList = itemList;

            // tooltip for accept button
            acceptButton = Descriptor.CreateButton("AcceptButton");
            acceptButton.ToolTipText = Cydato.StringDB.LOC[1589];

            // tooltip for decline button
            declineButton= Descriptor.CreateButton("DeclineButton");
            declineButton.ToolTipText = Cydato.StringDB.LOC[1590];

            // counterButton tooltip
            counterButton = Descriptor.CreateButton("CounterButton");
            counterButton.ToolTipText = Cydato.StringDB.LOC[1591];
            // newButton tooltip
            newButton= Descriptor.CreateButton("NewButton");
            newButton.ToolTipText = Cydato.StringDB.LOC[1592];
            newButton.Width = 200;
            
            // Layout is suspended while the child controls are added so OnLayout runs once after
            // all of them exist.
            this.SuspendLayout();

            this.Controls.Add(offerDetails);
            this.Controls.Add(sendButton);
            this.Controls.Add(acceptButton);
            this.Controls.Add(declineButton);
            this.Controls.Add(counterButton);
            this.Controls.Add(newButton);

            // Every button starts hidden; NewNegotiaiton and NewResponse decide which ones appear.
            sendButton.Hide();
            acceptButton.Hide();
            declineButton.Hide();
            counterButton.Hide();
            newButton.Hide();
            

            this.ResumeLayout();

            sendButton.Click += new EventHandler(sendButton_Click);
            newButton.Click += new EventHandler(newButton_Click);
            acceptButton.Click += new EventHandler(acceptButton_Click);
            declineButton.Click += new EventHandler(declineButton_Click);
            counterButton.Click += new EventHandler(counterButton_Click);

            offerDetails.MouseClick += new MouseEventHandler(offerDetails_MouseClick);

            // OnLayout checks this flag, because adding controls can raise layout before the
            // buttons have been created.
            initialised = true;

            showHelpText = true;
            // A fresh panel has no terms, so the details list stays hidden and the help text is
            // drawn instead.
            offerDetails.Hide();
        }

        /// <summary>
        /// Starts editing a negotiation. When showSend is false the panel is read-only: no send
        /// button, no send text, and items cannot be clicked to edit or delete.
        /// </summary>
        public void NewNegotiaiton(Negotiation neg, bool showSend)
        {
            negotiation = neg;

            // Fills the list before the buttons are set, because NegotiationUpdated also decides
            // whether the details panel or the help text is visible.
            NegotiationUpdated();
            declineButton.Hide();
            acceptButton.Hide();
            counterButton.Hide();
            newButton.Hide();

            sendButton.Visible = showSend;
            showSendDescription = showSend;
            offerDetails.EnableHighlighting = showSend;

            Refresh();
        }

        public void NewResponse(Response r, bool allowNew)
        {
            // if this is a new response then show the response buttons
            response = r;

            offerDetails.Show();
            showHelpText = false;
            sendButton.Hide();
            showSendDescription = false;

            Refresh();

            // This clears the list the details panel holds at this moment. For a counter offer
            // FillDetailsFromNegotiation then gives it a new list; for any other answer the panel
            // stays visible but empty.
            offerDetails.ItemList.Clear();

            // Only a counter offer carries terms to show and act on. Other answers, except End,
            // can only lead to a new negotiation, and End leaves no buttons at all.
            if (response.Answer == Response.ResponseType.Counter)
            {
                declineButton.Show();

                //If the counteroffer is: being gifted to us or mutually beneficial then show the accept button
                Negotiation cOffer = response.CounterOffer;
                // Accept is offered only for a gift or a two-sided exchange. A counter that only
                // offers, or only demands, can be declined or countered but not accepted.
                if (cOffer.Gift || 
                    (cOffer.ItemsOffered.Count > 0 && cOffer.ItemsDemanded.Count > 0))
                   acceptButton.Show();
                else
                    acceptButton.Hide();


                //Only allow further counter offers if we are not just accepting a gift
                if (!cOffer.Gift)
                    counterButton.Show();
                else
                    counterButton.Hide();

                newButton.Hide();

                FillDetailsFromNegotiation(response.CounterOffer);
            }
            else if (response.Answer != Response.ResponseType.End)
            {
                declineButton.Hide();
                acceptButton.Hide();
                counterButton.Hide();

                if (allowNew)
                    newButton.Show();
                else
                    newButton.Hide();
            }
            else
            {
                declineButton.Hide();
                acceptButton.Hide();
                counterButton.Hide();
                newButton.Hide();
            }

            // Items in a response are read-only, so clicking them must not open editors or delete
            // terms.
            offerDetails.EnableHighlighting = false;
        }

        /// <summary>
        /// Rebuilds the list and the send text after the negotiation's terms change. The
        /// negotiation must already have been set by NewNegotiaiton.
        /// </summary>
        public void NegotiationUpdated()
        {
            FillDetailsFromNegotiation(negotiation);
            sendDescriptionText = negotiation.GetSendText();
            Refresh();

            // if the negotiation is uninitialised (i.e. empty) then disable the send button
            sendButton.Enabled = !(negotiation.Status == Negotiation.StatusType.Unititialized);

            // The help text and the terms list are never both visible: any offered or demanded
            // item shows the list.
            if (negotiation.ItemsDemanded.Count > 0 || negotiation.ItemsOffered.Count > 0)
            {
                // if there are some terms then show the terms window
                offerDetails.Show();
                showHelpText = false;
            }
            else
            {
                // if not, then hide the terms window and show the help text
                offerDetails.Hide();
                showHelpText = true;
            }
        }


        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);

            // layout can be called before we're finished initialising, so dont bother until then
            if (!initialised)
                return;

            sendButton.Location = Descriptor.GetPoint("SendButtonPos");

            offerDetails.Location = Descriptor.GetArea("DetailsPanelArea").Location;

            newButton.Location = Descriptor.GetPoint("NewButtonPos");
            declineButton.Location = Descriptor.GetPoint("DeclineButtonPos");
            counterButton.Location = Descriptor.GetPoint("CounterButtonPos");
            acceptButton.Location = Descriptor.GetPoint("AcceptButtonPos");
        }


        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            // draw the send-description in the top left hand corner
            if (showSendDescription)
                e.Graphics.DrawString(sendDescriptionText, sendTextStyle.font, sendTextStyle.brush, sendDescriptionPos);

            // if there are no items then display the help text
            if (showHelpText)
            {
                Rectangle r = Descriptor.GetArea("HelpTextArea");
                SharedUI.CommonUI.TextStyle ts = Descriptor.GetTextStyle("HelpTextStyle");
                // leftFormat is not declared in this class.
                e.Graphics.DrawString(helpText, ts.font, ts.brush, r, leftFormat);
            }

        }


        void sendButton_Click(object sender, EventArgs e)
        {
            // note that this cast should be safe because we only created this panel from a NegotiationDialog
            NegotiationDialog nd = this.Parent as NegotiationDialog;

            // Send is disabled before the dialog sends, so a second click cannot send the same
            // offer twice.
            sendButton.Enabled = false;
            nd.Send();
        }

        void counterButton_Click(object sender, EventArgs e)
        {
            // note that this cast should be safe because we only created this panel from a NegotiationDialog
            NegotiationDialog nd = this.Parent as NegotiationDialog;

            nd.OpenForCounter(response.CounterOffer);
        }

        void acceptButton_Click(object sender, EventArgs e)
        {
            Response accept;
            // The speech line is built from the counter offer's proposer and style, so this
            // handler needs a response with a counter offer. The buttons that call it are only
            // shown for one.
            String talk = Speech.GetPlayerEndsNeg(response.CounterOffer.Proposer, Response.ResponseType.Accept,
                 response.CounterOffer.OfferStyle);
            accept = new Response(Response.ResponseType.Accept,talk);
            // When both sides are human players, no AI replies. The proposer is sent the result as
            // a player message instead.
            if (negotiation.Proposer.Human && negotiation.Listener.Human)
            {
                negotiation.Message = Speech.AcceptOffer(negotiation.Listener, Speech.Hint.None);
                negotiation.Proposer.AddPlayerMessage(new Armada2526.CoreGame.PMNegotiation(accept,negotiation));
            }
            // note that this cast should be safe because we only created this panel from a NegotiationDialog
            NegotiationDialog nd = this.Parent as NegotiationDialog;
            nd.OpenForResponse(accept);
        }

        void declineButton_Click(object sender, EventArgs e)
        {
           Response decline;
           String talk = Speech.GetPlayerEndsNeg(response.CounterOffer.Proposer, Response.ResponseType.Decline,
                 response.CounterOffer.OfferStyle);
           decline = new Response(Response.ResponseType.Decline,talk);
           if (negotiation.Proposer.Human && negotiation.Listener.Human)
           {
                negotiation.Message = Speech.DeclineOffer(negotiation.Listener, Speech.Hint.None);
                negotiation.Proposer.AddPlayerMessage(new Armada2526.CoreGame.PMNegotiation(decline, negotiation));
           }
           // note that this cast should be safe because we only created this panel from a NegotiationDialog
           NegotiationDialog nd = this.Parent as NegotiationDialog;
           nd.OpenForResponse(decline);
        }

        void newButton_Click(object sender, EventArgs e)
        {
            // note that this cast should be safe because we only created this panel from a NegotiationDialog
            NegotiationDialog nd = this.Parent as NegotiationDialog;
            // A new negotiation starts from the parties of the original proposal, not from whoever
            // made the last counter.
            nd.OpenForNew(negotiation.OriginalProposer, negotiation.OriginalListener);
        }


        /// <summary>
        /// Builds the display list in this order: mutual terms under their own header, then
        /// one-sided offers, then one-sided demands, with the debug table last. It replaces the
        /// details panel's list each time rather than changing it in place.
        /// </summary>
        private void FillDetailsFromNegotiation(Negotiation neg)
        {
            List<IViewableListItem> itemList = new List<IViewableListItem>();

            // first assemble all the items which are part of every offer
            if (neg.ItemsOffered.FindAll(delegate(OfferItemInstance x){return x.MutualObligation;}).Count != 0)
            {
                // Mutual items such as peace and non-aggression bind both sides, so they are
                // listed once under a shared header and left out of the offered and demanded
                // sections.
                itemList.Add(new StringItem(Cydato.StringDB.LOC[1593], 
                    SharedUI.CommonUI.DipInstanceHeader.font, SharedUI.CommonUI.DipInstanceHeader.color));
                itemList.AddRange(neg.ItemsOffered.FindAll(delegate(OfferItemInstance x) { return x.MutualObligation; }));
                itemList.Add(new Spacer(15));
            }

		    bool addspacer = false;
		    uint stringn;
            // we dont want to display detail of things we WILL offer them, because
            // it reverses the normal notation e.g. if we demand a treaty and OFFER 100 credits
            // this might be understood to mean we will offer you 100 credits and DEMAND a treaty
 		    if (neg.ItemsOffered.Exists(delegate(OfferItemInstance x) { return !x.MutualObligation; }))
            {
  		        // the description is reversed so writing these formula is easier
                stringn = (neg.Proposer == CoreGame.Game.UIPlayer) ? (uint)1595 : (uint)1594;
                // Headers 1594 and 1595 swap depending on whether the player looking at the screen
                // is the proposer. The same offered items are then labelled from that viewer's
                // side.
                itemList.Add(new StringItem(Cydato.StringDB.LOC[stringn],
                SharedUI.CommonUI.DipInstanceHeader.font, SharedUI.CommonUI.DipInstanceHeader.color));
                foreach (OfferItemInstance oi in neg.ItemsOffered)
                {
                    if (!oi.MutualObligation)
                    {
                        itemList.Add(oi);
                    }
                }
			    addspacer = true;
            }

            // same as above except for demands
            if (neg.ItemsDemanded.Exists(delegate(OfferItemInstance x) { return !x.MutualObligation; }))
            {
                    // The spacer goes only between two sections, so a list with just demands does
                    // not start with a gap.
                    if (addspacer)
                        itemList.Add(new Spacer(15));
                    stringn = (neg.Proposer == CoreGame.Game.UIPlayer) ? (uint)1594 : (uint)1595;
	                itemList.Add(new StringItem(Cydato.StringDB.LOC[stringn],
                      SharedUI.CommonUI.DipInstanceHeader.font, SharedUI.CommonUI.DipInstanceHeader.color));
                    foreach (OfferItemInstance odi in neg.ItemsDemanded)
                    {
                        if (!odi.MutualObligation)
                        {
                            itemList.Add(odi);
                        }
                    }
                }

            // The debug table is appended to the details panel's current list, so the new list is
            // assigned to the panel first. Assigning it only at the end would make
            // AddDebugCostDetails write into the old list and skip the new one.
            if (ShowDebugValues)
            {
                itemList.Add(new Spacer(20));
                AddDebugCostDetails(neg);
            }

	        offerDetails.ItemList = itemList;
        }


        /// <summary>
        /// Right-click deletes the clicked term and left-click edits it. Headers, spacers and
        /// clicks while highlighting is off are ignored.
        /// </summary>
        void offerDetails_MouseClick(object sender, MouseEventArgs e)
        {
            if (!offerDetails.EnableHighlighting)
                return;

            OfferItemInstance item = offerDetails.ItemUnderMouse as OfferItemInstance;
            if (item == null)
                return;

            if (e.Button == MouseButtons.Right)
            {
                // delete the selected item instance
                negotiation.DeleteItem(item);

                // note that this cast should be safe because we only created this panel from a NegotiationDialog
                NegotiationDialog nd = this.Parent as NegotiationDialog;
                nd.NegotiationUpdated();
            }
            else if (e.Button == MouseButtons.Left)
            {
                // Items with no editor, such as map information and territory withdrawal, return
                // null and cannot be edited.
                ItemEditorDlgBase dlg = item.GetEditorInstance(negotiation);
                if (dlg == null)
                    return;
                DialogResult dr = dlg.ShowDialog();
                if (dr == DialogResult.OK)
                {
                    // if it returns OK, the dialog has created a new item Instance to replace the current
                    OfferItemInstance newItem = dlg.GetItemInstance();
                    // The edited term comes back as a new instance and replaces the old one. A
                    // null result leaves the term unchanged.
                    if (newItem != null)
                        negotiation.ReplaceItem(item, newItem);
                }

                // ShowDialog does not dispose the form, so it is disposed here on both the OK and
                // cancel paths.
                dlg.Dispose();

                // note that this cast should be safe because we only created this panel from a NegotiationDialog
                NegotiationDialog nd = this.Parent as NegotiationDialog;
                nd.NegotiationUpdated();
            }
         }

        /// <summary>
        /// Debug table of each term's AI cost and value for both players. Both players must have an
        /// AIPlayer, or the lookups fail.
        /// </summary>
        private void AddDebugCostDetails(Negotiation neg)
        {
            SharedUI.CommonUI.TextStyle normal = SharedUI.CommonUI.GetTextStyle("DipOfferItem");
            SharedUI.CommonUI.TextStyle hi = SharedUI.CommonUI.GetTextStyle("DipOfferItemHighlighted");
            List<IViewableListItem> itemList = offerDetails.ItemList;

            float totalOfferedCost = 0;
            float totalDemandedCost = 0;
            float totalOfferedValue = 0;
            float totalDemandedValue = 0;

            // first display the details of us giving them things - but swap the demanded/offered labels
            foreach (OfferItemInstance oi in neg.ItemsOffered)
            {
                string title = oi.Text;
                // The text is padded to 20 so that Substring(0, 20) below cannot throw on short
                // names; longer names are cut to 20 characters.
                title = title.PadRight(20);
                float cost = neg.Proposer.AIPlayer.Relations.GetItemCost(oi, false);
                // An offered item costs the proposer and is valued by the listener, so its value
                // is added to the listener's total. Demanded items below reverse both roles.
                float value = neg.Listener.AIPlayer.Relations.GetItemValue(oi, true);
                string text = String.Format("{0,-26:G} {1,8:F}            {2,8:F}", title.Substring(0, 20), cost, value);
                itemList.Add(new StringItem(text, hi.font, normal.color));
                totalOfferedCost += cost;
                totalDemandedValue += value;
            }

            // and then display the details of us demanding things from them
            foreach (OfferItemInstance odi in neg.ItemsDemanded)
            {
                string title = odi.Text;
                title = title.PadRight(20);
                float cost = neg.Listener.AIPlayer.Relations.GetItemCost(odi, true);
                float value = neg.Proposer.AIPlayer.Relations.GetItemValue(odi, false);
                string text = String.Format("{0,-34:G} {1,8:F}    {2,8:F}", title.Substring(0, 20), value, cost);
                itemList.Add(new StringItem(text, hi.font, normal.color));
                totalDemandedCost += cost;
                totalOfferedValue += value;
            }

            // display the totals
            itemList.Add(new Spacer(15));
            string totals1 = "Total Cost To Prop  " + totalOfferedCost;
            string totals2 = "Total Value To Prop " + totalOfferedValue;
            string totals3 = "Total Cost To List  " + totalDemandedCost;
            string totals4 = "Total Value To List " + totalDemandedValue;

            itemList.Add(new StringItem(totals1, hi.font, normal.color));
            itemList.Add(new StringItem(totals2, hi.font, normal.color));
            itemList.Add(new StringItem(totals3, hi.font, normal.color));
            itemList.Add(new StringItem(totals4, hi.font, normal.color));
        }
    }
}

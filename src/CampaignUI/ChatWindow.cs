/*
 * Runs a campaign chat panel: a scrolling list of past messages, a one-line input box, and a
 * recipient picker made of a combo box of remote human players and an all tick box. Pressing Enter
 * sends the typed text through AddMessage, which adds a formatted sender line and word-wrapped
 * message lines to the scroll list; in LAN games the text is also sent over the network. The
 * handlers of the tick box and the combo box keep the two choices mutually exclusive. The combo is
 * rebuilt from Game.players each time the window is shown, and GetSelectedPlayer maps a combo
 * index back to a player by repeating the same filter over the same list.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Armada2526.SharedUI;
using static Armada2526.SharedUI.CommonUI;
using Cydato;
using Cydato.Forms;
using System.Drawing;
using Armada2526.CoreGame;

namespace Armada2526.CampaignUI {
    class ChatWindow : DescriptorPanel {

        TextBox newMessageArea;
        DescriptorScrollPanel textArea;
        ComboBox playerSelection;
        ImageTickBox allButton;

        TextStyle publicMessageTS;
        TextStyle privateMessageTS;

        TextStyle senderNamePublicTS;
        TextStyle senderNamePrivateTS;

        TextStyle ownNamePublicTS;
        TextStyle ownNamePrivateTS;

        /// <summary>
        /// Width handed to the wrapper for each message.
        /// </summary>
        int wrapWidth;

        public ChatWindow()
            : base("Chat Window") {
            SuspendLayout();

            textArea = new DescriptorScrollPanel("Chat Window\\TextPanel");
            textArea.Location = Descriptor.GetPoint("TextPanelPos");
            textArea.ItemList = new List<Cydato.Forms.IViewableListItem>();
            Controls.Add(textArea);

            newMessageArea = new TextBox();
            newMessageArea.Multiline = false;
            newMessageArea.ReadOnly = false;
            newMessageArea.Bounds = Descriptor.GetArea("NewMessageArea");
            newMessageArea.KeyPress += new KeyPressEventHandler(newMessageArea_KeyPress);
            TextStyle s = Descriptor.GetTextStyle("NewMessageStyle");
            newMessageArea.Font = s.font;
            newMessageArea.ForeColor = s.color;
            ColorSet c=Descriptor.GetColor("NewMessageBackColor");
            newMessageArea.BackColor = c.color;
            newMessageArea.BorderStyle = BorderStyle.None;
            Controls.Add(newMessageArea);


            playerSelection = new ComboBox();
            playerSelection.Bounds = Descriptor.GetArea("PlayerSelectionArea");
            TextStyle t = Descriptor.GetTextStyle("PlayerSelectionTextStyle");
            playerSelection.Font = t.font;
            playerSelection.ForeColor = t.color;
            ColorSet d = Descriptor.GetColor("PlayerSelectionBackColor");
            playerSelection.BackColor = d.color;
            playerSelection.SelectedIndexChanged += new EventHandler(playerSelection_SelectedIndexChanged);
            Controls.Add(playerSelection);

            allButton = Descriptor.CreateTickBox("AllButton");
            allButton.Location = Descriptor.GetPoint("AllButtonPos");
            allButton.ToolTipText = StringDB.LOC[1930];
            // The window starts addressed to everyone.
            allButton.Selected = true;
            allButton.Click += new EventHandler(allButton_Click);
            Controls.Add(allButton);

            publicMessageTS = Descriptor.GetTextStyle("PublicMessageStyle");
            privateMessageTS = Descriptor.GetTextStyle("PrivateMessageStyle");

            senderNamePublicTS = Descriptor.GetTextStyle("SenderPublicStyle");
            senderNamePrivateTS = Descriptor.GetTextStyle("SenderPrivateStyle");

            ownNamePublicTS = Descriptor.GetTextStyle("OwnPublicStyle");
            ownNamePrivateTS = Descriptor.GetTextStyle("OwnPrivateStyle");

            wrapWidth = Descriptor.GetValue("WrapWidth");

            ResumeLayout();
        }

        /// <summary>
        /// Adds one message: a sender line, then one list item per wrapped line. It then scrolls to
        /// the end and shows the window if it is hidden. A null from is treated as the local
        /// player.
        /// </summary>
        public void AddMessage(Player from, Player to,string message, bool privateMessage) {

            #region determine message sender
            string senderName;
            // Local sender: own contact name, or "Self". A private message to a known player
            // appends that player's name, a private one with to null gets no suffix, and a public
            // one appends the string-table entry 1936.
            if (from == null || from.LocalHuman) {
                if (from != null && from.ContactInfo != null) {
                    senderName = from.ContactInfo.Name;
                }
                else {
                    senderName = "Self";
                }
                if (privateMessage) {
                    if (to != null) {
                        if (to.ContactInfo != null) {
                            senderName = senderName + " @ " + to.ContactInfo.Name + " (" + to.ShortName + ")";
                        }
                        else {
                            senderName = senderName + " @ " + to.ShortName;
                        }
                    }
                }
                else {
                    senderName = senderName + " @" + StringDB.LOC[1936];
                }
            }
            else {
                // Remote sender: contact name with the short name in brackets, or just the short
                // name when there is no contact info.
                if (from.ContactInfo == null) {
                    senderName = from.ShortName;
                }
                else {
                    senderName = from.ContactInfo.Name + " (" + from.ShortName + ")";
                }

                if (privateMessage) {
                    senderName = senderName + " " + StringDB.LOC[1929];
                }
                else {
                    senderName = senderName + " @ " + StringDB.LOC[1936];
                }
            }
            #endregion
            TextStyle senderTS;
            // The style follows the same local-or-remote split and the private flag, which gives
            // four sender styles.
            if (from == null || from.LocalHuman) {
                senderTS = privateMessage ? ownNamePrivateTS : ownNamePublicTS;
            }
            else {
                senderTS = privateMessage ? senderNamePrivateTS : senderNamePublicTS;
            }

            
            Cydato.Forms.ListViewerPanel.StringItem senderString = new Cydato.Forms.ListViewerPanel.StringItem(senderName, senderTS.font, senderTS.color);
            textArea.ItemList.Add(senderString);

            // The wrapped text is split on '\n' below, so each line becomes its own list item.
            string wrapped = Cydato.Forms.TaggedTextRenderer.WrapString(message, wrapWidth);
            var messageTS = privateMessage ? privateMessageTS : publicMessageTS;
            int lastBreak = 0;
            // Example: "ab\ncd" gives "ab" (ind 2, after which lastBreak is 3), then "cd" once no
            // further newline is found. A trailing newline yields an empty last item, and an empty
            // message yields one empty item.
            while (true) {
                int ind = wrapped.IndexOf('\n', lastBreak);
                if (ind == -1) {
                    string str = wrapped.Substring(lastBreak, wrapped.Length - lastBreak
                        );
                    var si = new Cydato.Forms.ListViewerPanel.StringItem(str, messageTS.font, messageTS.color);
                    textArea.ItemList.Add(si);
                    break;
                }
                else {
                    string str = wrapped.Substring(lastBreak, ind - lastBreak);
                    var si = new Cydato.Forms.ListViewerPanel.StringItem(str, messageTS.font, messageTS.color);
                    textArea.ItemList.Add(si);
                    lastBreak = ind + 1;
                }
            }

            // Scrolls so the newest line is visible.
            textArea.PositionAtEnd();

            if (!Visible) {
                Show();
            }
        }

        /// <summary>
        /// True only while the input box has keyboard focus.
        /// </summary>
        public bool HasFocus() {
            return newMessageArea.Focused;
        }

        /// <summary>
        /// The tick is toggled here by hand. Turning it on clears the combo selection; that sets
        /// SelectedIndex to -1, which the combo handler ignores, so the tick stays on.
        /// </summary>
        void allButton_Click(object sender, EventArgs e) {
            allButton.Selected = !allButton.Selected;
            if (allButton.Selected) {
                playerSelection.SelectedIndex = -1;
            }
        }

        /// <summary>
        /// Enter sends. Here from holds the chosen recipient and stays null when the message goes
        /// to everyone.
        /// </summary>
        void newMessageArea_KeyPress(object sender, KeyPressEventArgs e) {
            if (e.KeyChar == '\r') {
                string message = newMessageArea.Text;
                Player from = null;
                if (!allButton.Selected) {
                    from = GetSelectedPlayer();
                }
                // Sending needs a chosen recipient or the all tick; otherwise a failure sound
                // plays and the text is kept.
                if (from != null || allButton.Selected) {
                    // The UI player is the sender, and the message is private exactly when the all
                    // tick is off.
                    AddMessage(Game.UIPlayer, from, message, !allButton.Selected);
                    if (Game.MultiplayerType == Game.GameType.LAN) {
                        PBEM.CampaignNetworkHandler.SendChatMessage(from, message);
                    }
                    // Marking the key handled stops the text box from processing the Enter itself;
                    // the input is then cleared.
                    e.Handled = true;
                    newMessageArea.Clear();
                }
                else {
                    Armada2526.Sound.Sound2D.PlayUI("CampaignMoveFail");
                }
            }
        }

        /// <summary>
        /// Picking a player clears the all tick; a cleared selection (index -1) leaves the tick as
        /// it is.
        /// </summary>
        void playerSelection_SelectedIndexChanged(object sender, EventArgs e) {
            if (playerSelection.SelectedIndex != -1) {
                allButton.Selected = false;
            }
        }

        /// <summary>
        /// Both labels are right-aligned to their descriptor points: the measured width is
        /// subtracted from X, so a 40-pixel label at X 200 is drawn from X 160.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            base.OnPaint(e);
            TextStyle labelTextStyle = Descriptor.GetTextStyle("LabelText");
            Point labelP = Descriptor.GetPoint("ToLabelPos");
            string labelText = StringDB.LOC[1932];
            int w;
            w = (int)g.MeasureString(labelText, labelTextStyle.font).Width;
            labelP.X -= w;
            g.DrawString(labelText, labelTextStyle.font, labelTextStyle.brush, labelP);
            labelP = Descriptor.GetPoint("AllLabelPos");
            labelText = StringDB.LOC[1931];
            w = (int)g.MeasureString(labelText, labelTextStyle.font).Width;
            labelP.X -= w;
            g.DrawString(labelText, labelTextStyle.font, labelTextStyle.brush, labelP);
        }
        /// <summary>
        /// Rebuilds the recipients on every show, so the list matches the current players.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e) {
            base.OnVisibleChanged(e);
            if (Visible) {
                ReinitPlayerList();
            }
        }

        /// <summary>
        /// Lists only human players that are not local, then reselects the previous choice by
        /// matching its display name; if no name matches, nothing is reselected.
        /// </summary>
        private void ReinitPlayerList() {
            string selStr = playerSelection.SelectedItem as string;
            int selInd = -1;
            playerSelection.Items.Clear();
            foreach (var v in Game.players) {
                if (!v.LocalHuman && v.Human) {
                    string name = GetSelectionName(v);
                    if (name == selStr)
                    {
                        // If several entries share the display name, the last one wins.
                        selInd = playerSelection.Items.Count;
                    }
                    playerSelection.Items.Add(name);
                }
            }
            if (selInd != -1) {
               playerSelection.SelectedIndex= selInd;
            }
        }

        /// <summary>
        /// Display text is the contact name, or "AI" when there is no contact info, followed by " :
        /// " and the short name.
        /// </summary>
        private string GetSelectionName(Player p) {
            string r = p.ContactInfo != null ? p.ContactInfo.Name : "AI";
            r = r + " : " + p.ShortName;
            return r;
        }

        /// <summary>
        /// Walks Game.players with the same filter as ReinitPlayerList and counts the index down,
        /// so it relies on the players keeping the order and membership they had when the list was
        /// built.
        /// </summary>
        private Player GetSelectedPlayer() {
            if (playerSelection.SelectedIndex == -1) {
                return null;
            }
            int ind = playerSelection.SelectedIndex;
            foreach (var v in Game.players) {
                if (v.LocalHuman || !v.Human) {
                    continue;
                }
                if (ind == 0) {
                    return v;
                }
                else {
                    --ind;
                }
            }
            return null;
        }

        /// <summary>
        /// Feeds sample messages through AddMessage: a long remote public message with an explicit
        /// newline to exercise wrapping, a remote private one, and a local private and a local
        /// public one.
        /// </summary>
        private void Test() {

            var other = Game.players.Find(x => !x.LocalHuman && x.Human);
            string mess = "This is a long message that will test the wordwrap system for wrapping words within the window and testing if it works properly like it should, or whether there are nasty bugs that need to be fixed\nThis should be on a new line too";
            AddMessage(other, null, mess, false);
            AddMessage(other, null, "This is a private message", true);
            var from = Game.players.Find(x => x.LocalHuman);
            AddMessage(from, null, "This is you sending a private message", true);
            AddMessage(from, null, "and a public one", false);
        }
    }
}

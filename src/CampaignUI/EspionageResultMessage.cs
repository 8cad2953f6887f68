/*
 * Shows the result of an espionage action as a dialog laid out by the "EspionageResultMessage"
 * descriptor: a title, a message, and optionally a player's portrait and name, a technology name
 * and an agent image. The constructor turns the player and technology indexes into objects, with
 * -1 meaning none, and adds an OK button. A second button, which opens details of the technology,
 * is added only when a technology was found. OnPaint redraws every part from the stored fields on
 * each repaint, and OnVisibleChanged centres the dialog whenever it is shown.
 */
#region Using directives

using Armada2526.SharedUI;
using System;
using System.Windows.Forms;
using System.Drawing;

#endregion

namespace Armada2526.CampaignUI
{
    // simple message dialog to display the Espionage result

    internal class EspionageResultMessage : DescriptorDialog
    {
        #region Fields

        private string title;
        private string message;
        private Armada2526.CoreGame.Player player;
        private Armada2526.CoreTypes.TechnologyItem techItem;
        private Bitmap agentBM;

        private ImageButton okButton, techButton;

        #endregion

        #region Constructor

        public EspionageResultMessage(string title, string message, int playerIndex, int techIndex, Bitmap agentBitMap)
            : base("EspionageResultMessage")
        {
            this.title = title;
            this.message = message;
            this.agentBM = agentBitMap;

            // An index of -1 leaves player null, and OnPaint then skips the portrait and name; any
            // other value indexes Game.players directly.
            if (playerIndex != -1)
                this.player = Armada2526.CoreGame.Game.players[playerIndex];

            // With -1, techItem stays null, so neither the tech button nor the tech name appears.
            if (techIndex != -1)
                this.techItem = Armada2526.CoreTypes.TechnologyItem.Items[techIndex];


            okButton = Descriptor.CreateButton("OkButton");
            okButton.Location = Descriptor.GetPoint("OkButtonPos");
            okButton.DialogResult = DialogResult.OK;
            okButton.ToolTipText = Cydato.StringDB.LOC[918];
            this.Controls.Add(okButton);

            // techButton is created and wired only here, so it stays null for dialogs without a
            // technology; its click handler can therefore rely on techItem being set.
            if (this.techItem != null)
            {
                techButton = Descriptor.CreateButton("TechButton");
                techButton.Location = Descriptor.GetPoint("TechButtonPos");
                techButton.Click += new EventHandler(techButton_Click);
                techButton.ToolTipText = Cydato.StringDB.LOC[1684];
                this.Controls.Add(techButton);
            }

            // Owning the dialog to the main game form gives CenterToParent in OnVisibleChanged a
            // parent to centre on.
            this.Owner = Armada.Form;
        }

        /// <summary>
        /// Technologies with no MilitaryItem open a NewTechDialog; military ones open the ship
        /// viewer with the UI player's capabilities. Any exception is swallowed, so a failure just
        /// leaves this dialog open and unchanged.
        /// </summary>
        void techButton_Click(object sender, EventArgs e)
        {
            Armada2526.Sound.Sound2D.PlayUI("DefaultOpenPanel");
            try
            {
                if (this.techItem.MilitaryItem == null)
                {
                    NewTechDialog dlg = new NewTechDialog(this.techItem);
                    dlg.ShowDialog();
                    // A form shown with ShowDialog is not disposed when it closes, so it is
                    // released here explicitly.
                    dlg.Dispose();
                }
                else
                {
                    Armada2526.SharedUI.ShipViewerPanel.Show(this.techItem.MilitaryItem, Armada2526.CoreGame.Game.UIPlayer.Capabilities);
                }
            }
            catch { }
        }

        #endregion

        #region From DescriptorDialog Base

        /// <summary>
        /// Draws in this order: title, player portrait and name, message, tech name, agent icon.
        /// Every area and text style is looked up by key on every paint, and later items are drawn
        /// over earlier ones where areas overlap.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            Graphics g = e.Graphics;

            Rectangle titleRect = Descriptor.GetArea("TitleArea");
            CommonUI.TextStyle textStyle = Descriptor.GetTextStyle("TitleStyle");

            g.DrawString(
                this.title,
                textStyle.font,
                textStyle.brush,
                titleRect, centredFormat);

            if (this.player != null)
            {
                Rectangle playerIconRect = Descriptor.GetArea("PlayerHeadArea");
                g.DrawImage(this.player.Race.Picture, playerIconRect);

                Rectangle playerNameRect = Descriptor.GetArea("PlayerNameArea");
                textStyle = Descriptor.GetTextStyle("PlayerNameStyle");

                g.DrawString(
                    this.player.FullName,
                    textStyle.font,
                    textStyle.brush,
                    playerNameRect, centredFormat);
            }

            Rectangle messageTextRect = Descriptor.GetArea("MessageArea");
            textStyle = Descriptor.GetTextStyle("MessageStyle");

            g.DrawString(
                this.message,
                textStyle.font,
                textStyle.brush,
                messageTextRect, centredFormat);

            if (this.techItem != null)
            {
                Rectangle techNameRect = Descriptor.GetArea("TechNameArea");
                textStyle = Descriptor.GetTextStyle("TechNameStyle");

                g.DrawString(
                    this.techItem.Name,
                    textStyle.font,
                    textStyle.brush,
                    techNameRect, centredFormat);
            }

            // The agent bitmap is optional; when it is null, no icon is drawn.
            if (this.agentBM != null)
            {
                Rectangle agentIconRect = Descriptor.GetArea("AgentIconArea");
                g.DrawImage(this.agentBM, agentIconRect);
            }
        }


        /// <summary>
        /// Centring runs each time the dialog becomes visible, not only the first time.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);

            if (this.Visible)
            {
                this.CenterToParent();
            }
        }
        #endregion

    }


}

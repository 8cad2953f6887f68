/*
 * Shows the current turn number over a background bitmap and holds two buttons, one that ends the
 * player's turn and one that toggles the zoom view. The constructor reads positions and text
 * styles from the "EndTurnPanel" descriptor and wires both click handlers. NewPlayer must be
 * called whenever the turn or phase changes, because it is the only place the end-turn button's
 * enabled state is updated. An end-turn click first looks for blocking messages; if any exist, the
 * message list and a modal notice are shown and the turn is not ended. SetGraphic switches the
 * window region and background when the zoom viewer is shown or hidden.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

using Cydato;
using Cydato.Forms;

namespace Armada2526.CampaignUI
{
    class EndTurnPanel : Armada2526.SharedUI.DescriptorPanel, Armada2526.SharedUI.IAutoToolTip
    {
        Armada2526.SharedUI.ImageButton endTurnButton;
        Armada2526.SharedUI.ImageButton zoomViewExpanderButton;

        Point turnTextPos;
        Point turnNumberPos;
        Armada2526.SharedUI.CommonUI.TextStyle turnTextStyle;
        Armada2526.SharedUI.CommonUI.TextStyle turnNumberStyle;

        Bitmap graphicBM;

        public EndTurnPanel()
            : base("EndTurnPanel")
        {
            // OnPaint draws graphicBM, so the constructor loads a background up front, assuming
            // the zoom viewer starts visible.
            SetGraphic(true);

            turnTextPos = Descriptor.GetPoint("TurnTextPos");
            turnNumberPos = Descriptor.GetPoint("TurnNumberPos");
            turnTextStyle = Descriptor.GetTextStyle("TurnTextStyle");
            turnNumberStyle = Descriptor.GetTextStyle("TurnNumberStyle");

            endTurnButton = new Armada2526.SharedUI.RoundImageButton("@EndTurnButton", "@EndTurnButton_Glow", null, @"Art\UI\EndTurnButton_Blank.png");
            endTurnButton.Location = Descriptor.GetPoint("EndTurnButtonPos");
            Controls.Add(endTurnButton);
            endTurnButton.ToolTipText = StringDB.LOC[383];
            endTurnButton.Tag = "End Turn";

            zoomViewExpanderButton = Descriptor.CreateButton("ZoomViewExpanderButton");
            zoomViewExpanderButton.Location = Descriptor.GetPoint("ZoomViewExpanderButtonPos");
            zoomViewExpanderButton.ToolTipText = StringDB.LOC[384];
            Controls.Add(zoomViewExpanderButton);

            this.endTurnButton.Click += new EventHandler(endTurnButton_Click);
            this.zoomViewExpanderButton.Click += new EventHandler(zoomViewExpanderButton_Click);
        }

        public void NewPlayer()
        {
			// want (Game.UIPlayer != null && Game.UIPlayer == Game.TurnPlayer && Game.CurrentPhase == Game.GamePhase.PlayerTurn)
			bool enabled = ((Armada2526.CoreGame.Game.UIPlayer != null)
                && (Armada2526.CoreGame.Game.UIPlayer == Armada2526.CoreGame.Game.TurnPlayer)
                && (Armada2526.CoreGame.Game.CurrentPhase == Armada2526.CoreGame.Game.GamePhase.PlayerTurn));
            // The button is enabled only when a UI player exists, it is the turn player, and the
            // phase is PlayerTurn. It is updated and repainted only when that result differs from
            // its current state, so repeated calls with an unchanged state cause no redraw.
            if (enabled != endTurnButton.Enabled)
            {
                endTurnButton.Enabled = enabled;
                endTurnButton.Invalidate();
            }
        }

        /// <summary>
        /// When true, the panel uses its own descriptor region and the lower background image. When
        /// false, it uses the "NoZoomViewer" sub-panel region and the full background image.
        /// Invalidate then repaints with the new image.
        /// </summary>
        public void SetGraphic(bool zoomViewerVisible)
        {
            if (zoomViewerVisible)
            {
                Descriptor.SetRegion(this);
                graphicBM = Armada.imageManager.LoadFile(@"Art\UI\EndTurnPanel_Dark_Lower.png");
            }
            else
            {
                Descriptor.GetSubPanel("NoZoomViewer").SetRegion(this);
                graphicBM = Armada.imageManager.LoadFile(@"Art\UI\EndTurnPanel_Dark.png");
            }
            Invalidate();
        }

        private void endTurnButton_Click(object sender, EventArgs e)
        {
            bool containsBlockingMessages = false;
            // Each message's IsBlocking is ORed in, so a single blocking message is enough to
            // prevent the turn from ending.
            foreach (Armada2526.CoreGame.PlayerMessageBase message in Armada2526.CoreGame.Game.UIPlayer.Messages()) containsBlockingMessages |= message.IsBlocking;

            if (containsBlockingMessages)
            {
                // The list viewer is switched to Messages mode with the blocking message
                // highlighted, so the player can see what to resolve before the notice appears.
                Armada2526.CoreGame.Game.MainGamePanel.listViewer.HighlightBlockingMessage = true;
                Armada2526.CoreGame.Game.MainGamePanel.listViewer.Mode = ListViewer.DisplayMode.Messages;
                Armada2526.CoreGame.Game.MainGamePanel.listViewer.Visible = true;
                string message = StringDB.LOC[385];
                Armada2526.SharedUI.NotificationDialog.ShowModal(StringDB.LOC[386], message);
            }
            else
            {
                // In the tutorial?  If so, then there needs to be a check for
                // whether or not the movement has been completed in the control
                // stage, as this could interfere with that objective.
                if (Armada2526.CoreGame.Game.IsTutorial && !Armada2526.HelpAndAdvice.Tutorial.CanEndTurn()) return;

                // End the player's turn.
                Armada2526.CoreGame.Game.EndPlayerTurn();
            }
        }

        private void zoomViewExpanderButton_Click(object sender, EventArgs e)
        {
            Armada.Form.UI.ToggleZoomView();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.DrawImage(graphicBM, Point.Empty);
            // The turn number is read each time the panel paints, so the displayed value changes
            // only after the panel is invalidated.
            g.DrawString(Cydato.StringDB.LOC[(int)Cydato.StringDB.Common.Turn], turnTextStyle.font, turnTextStyle.brush, turnTextPos);
            string turnNum = Armada2526.CoreGame.Game.CurrentTurn.ToString();
            g.DrawString(turnNum, turnNumberStyle.font, turnNumberStyle.brush, turnNumberPos);
        }

        #region IAutoToolTip Members

        public string ToolTipText
        {
            // The tooltip is rebuilt on each read from a localized string followed by TurnLimit
            // wrapped in bold tags. The empty setter discards any assigned value.
            get { return Cydato.StringDB.LOC[1743] + " <B>" + Armada2526.CoreGame.Game.TurnLimit + "</B>"; }
            set { }
        }

        #endregion
    }

}

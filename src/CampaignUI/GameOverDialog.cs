/*
 * Shows the end of the game for one player: their name, large symbol, rank by victory points, VP
 * total and the symbols of up to five leading players. The continue and exit buttons close the
 * dialog with Cancel and OK. Rank and the leaders are worked out once in the constructor from
 * PlayerStats.GetPlayersRankedByVp, while OnPaint redraws all text and images from descriptor
 * positions on every paint. Each leader's symbol rectangle is registered with a ToolTipAreaManager
 * under that player's full name, and GetSubArea passes hover points to it. The dialog's own
 * ToolTipText is always null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Armada2526.SharedUI;
using CommonUI = Armada2526.SharedUI.CommonUI;

namespace Armada2526.CampaignUI
{
    class GameOverDialog : DescriptorDialog, ISubControlToolTip, IAutoToolTip
    {
        private CoreGame.Player player;

        private ImageButton continueGame, exitGame;
        private ImageButton chartsButton;
        private AlienHeadViewer headViewer;
        private int rank;
        /// <summary>
        /// Slots are indexed by ranking position. An inactive player leaves a null gap, so the
        /// players after it keep their own positions instead of shifting up.
        /// </summary>
        private CoreGame.Player[] topPlayers = new CoreGame.Player[5];
        private ToolTipAreaManager ttManager = new ToolTipAreaManager();

        public GameOverDialog(CoreGame.Player p)
            : base("GameOverDialog")
        {
            player = p;

            #region Initialise UI Elements
            this.SuspendLayout();
            this.continueGame = this.Descriptor.CreateButton("ContinueGameButton");
            this.continueGame.Location = this.Descriptor.GetPoint("ContinueGameButtonPos");
            // Giving the buttons a DialogResult lets them close the modal dialog without click
            // handlers.
            this.continueGame.DialogResult = DialogResult.Cancel;
            this.continueGame.ToolTipText = Cydato.StringDB.LOC[415];
            this.Controls.Add(continueGame);

            this.exitGame = this.Descriptor.CreateButton("ExitGameButton");
            this.exitGame.Location = this.Descriptor.GetPoint("ExitGameButtonPos");
            this.exitGame.DialogResult = DialogResult.OK;
            this.exitGame.ToolTipText = Cydato.StringDB.LOC[416];
            this.Controls.Add(exitGame);

            this.chartsButton = this.Descriptor.CreateButton("ChartsButton");
            this.chartsButton.Location = this.Descriptor.GetPoint("ChartsButtonPos");
            this.chartsButton.ToolTipText = Cydato.StringDB.LOC[417];
            this.chartsButton.Click += chartsButton_Click;
            this.Controls.Add(chartsButton);

            headViewer = new AlienHeadViewer();
            headViewer.Player = p;
            headViewer.Location = this.Descriptor.GetPoint("HeadPanelPos");
            headViewer.Size = headViewer.PreferredSize;
            headViewer.NextAnimation = AlienHeadViewer.Animations.Greet;
            this.Controls.Add(headViewer);
            this.ResumeLayout();
            #endregion

            List<CoreGame.Player> scorePlayers = Armada2526.Campaign.PlayerStats.GetPlayersRankedByVp();
            // IndexOf is zero-based, so the increment gives a 1-based rank: index 2 becomes rank
            // 3. A player missing from the list gets -1 + 1 = 0.
            rank = scorePlayers.IndexOf(p);
            rank++;

            ttManager.Clear();
            // Only the first five ranked players are considered, and the loop stops early when
            // there are fewer; with three players, slots 3 and 4 stay null.
            for (int i = 0; i < 5; i++)
            {
                if (i >= scorePlayers.Count) break;
                CoreGame.Player pl = scorePlayers[i];
                // An inactive player is skipped but still uses up its slot index.
                if (pl.Active == false) continue;
                topPlayers[i] = pl;
                Point position = Descriptor.GetPoint("LeadingPlayerPos" + (i + 1));
                // The tooltip rectangle matches the spot and size where OnPaint draws the small
                // symbol unscaled.
                ttManager.Add(pl.FullName, new Rectangle(position, pl.Symbols.SmallSymbol.Size));

            }

        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (this.Visible) CenterToParent();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            Graphics g = e.Graphics;
            #region Paint Title
            CommonUI.TextStyle ts = Descriptor.GetTextStyle("TitleStyle");
            Rectangle titleArea = Descriptor.GetArea("TitleArea");
            e.Graphics.DrawString(Cydato.StringDB.LOC[418], ts.font, ts.brush, titleArea, centredFormat);
            #endregion

            #region Paint Message
            string message = Cydato.StringDB.LOC[419];
            ts = Descriptor.GetTextStyle("MessageStyle");
            Rectangle messageArea = Descriptor.GetArea("MessageArea");
            e.Graphics.DrawString(message, ts.font, ts.brush, messageArea, centredFormat);
            #endregion
            #region Paint Player Name
            ts = Descriptor.GetTextStyle("NameStyle");
            Rectangle nameArea = Descriptor.GetArea("NameArea");
            e.Graphics.DrawString(player.FullName, ts.font, ts.brush, nameArea, centredFormat);

            Point psp = Descriptor.GetPoint("PlayerSymbolPos");
            // The large symbol is drawn at its natural size at the descriptor point.
            g.DrawImage(player.Symbols.LargeSymbol, psp.X, psp.Y);
            #endregion

            #region Paint Rank
            ts = Descriptor.GetTextStyle("RankStyle");
            RectangleF rankArea = Descriptor.GetAreaF("RankArea");
            string rankText = rank.ToString();
            g.DrawString(rankText, ts.font, ts.brush, rankArea, centredFormat);

            CommonUI.TextStyle labelStyle1 = Descriptor.GetTextStyle("PlayerRankLabelStyle");
            Point rankLabelPos = Descriptor.GetPoint("RankLabelPos");
            g.DrawString(Cydato.StringDB.LOC[420], labelStyle1.font, labelStyle1.brush, rankLabelPos);
            #endregion

            #region Paint VPs
            ts = Descriptor.GetTextStyle("VPStyle");
            RectangleF vpArea = Descriptor.GetAreaF("VPArea");
            // The VP total is read at each paint, unlike rank, which is fixed when the dialog is
            // constructed.
            string vpText = player.VictoryPointList.GetTotal().ToString();
          
            g.DrawString(vpText, ts.font, ts.brush, vpArea, centredFormat);

            CommonUI.TextStyle labelStyle2 = Descriptor.GetTextStyle("LabelStyle");
            Point vpLabelPos = Descriptor.GetPoint("VPLabelPos");
            g.DrawString(Cydato.StringDB.LOC[421], labelStyle2.font, labelStyle2.brush, vpLabelPos);

            // Null slots left by inactive or missing players are skipped, so they draw nothing but
            // keep their positions.
            for (int i = 0; i < 5; i++)
            {
                if (topPlayers[i] != null)
                {
                    Point position = Descriptor.GetPoint("LeadingPlayerPos" + (i + 1));
                    Bitmap playerIcon = topPlayers[i].Symbols.SmallSymbol;
                    // Drawing unscaled keeps the image within the SmallSymbol.Size rectangle
                    // registered for its tooltip.
                    g.DrawImageUnscaled(playerIcon, position.X, position.Y);
                }
            }
            Point leadingLabelPos = Descriptor.GetPoint("LeadingPlayersLabelPos");
            string leadingLabelText = Cydato.StringDB.LOC[422];
            g.DrawString(leadingLabelText, labelStyle2.font, labelStyle2.brush, leadingLabelPos);

            #endregion

        }

        private void chartsButton_Click(object sender, EventArgs e)
        {
            // Opens the shared report dialog for this dialog's player rather than for the current
            // UI player.
            CoreGame.Game.MainGamePanel.reportDialog.OpenForPlayer(player, false);
        }
        #region ISubControlToolTip Members

        public IAutoToolTip GetSubArea(Point p)
        {
            // Hit-testing is handed to ttManager, which holds only the leader symbol rectangles
            // added in the constructor.
            return ttManager.GetSubArea(p);
        }

        #endregion

        #region IAutoToolTip Members

        public string ToolTipText
        {
            get
            {
                // Returning null and discarding assigned values leaves tooltips to the sub-areas
                // alone.
                return null;
            }
            set
            {
            }
        }
        #endregion
    }
}

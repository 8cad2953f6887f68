/*
 * Builds the dialog shown when a player is eliminated, with two variants picked by
 * showForEliminated and, within each, a message picked by whether the player's race still has
 * population in any colony. The constructor adds a close button that returns OK and, in the
 * eliminated-player variant only, a charts button that opens the report dialog for that player. It
 * also adds a head panel that starts the viewer's Sad animation. OnPaint draws a background
 * picture, then the title, message, player name and large symbol. All positions and styles come
 * from descriptor lookups.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Armada2526.CoreGame;
using Armada2526.SharedUI;

namespace Armada2526.CampaignUI
{
    class PlayerEliminatedDialog : DescriptorDialog
    {
        private string message, title;
        Player player;
        ImageButton closeButton, chartsButton;
        Bitmap pic;
        HeadPanel headPanel;

        /// <summary>
        /// showForEliminated also picks the descriptor name passed to the base, so every later
        /// lookup such as CloseButtonPos resolves against that variant's layout.
        /// </summary>
        public PlayerEliminatedDialog(Player p, bool showForEliminated )
            : base(showForEliminated ? "PlayerEliminatedDialog" : "OtherEliminatedDialog" )
        {
            player = p;

            // Stays true unless some colony has population above zero for p.Race. The loop stops
            // at the first such colony, and an empty colony list leaves it true.
            bool noColonies = true;
            foreach (Colony c in Colony.Colonies)
                if (c.GetPopulation( p.Race ) > 0)
                {
                    noColonies = false;
                    break;
                }




            if (showForEliminated)
            {
                title = Cydato.StringDB.LOC[532];

                if (noColonies)
                    message = Cydato.StringDB.LOC[533];
                else
                    message = Cydato.StringDB.LOC[534];
            }

            else
            {
                title = Cydato.StringDB.LOC[535];

                if (noColonies)
                    message = Cydato.StringDB.LOC[536];
                else
                    message = Cydato.StringDB.LOC[537];
            }



            closeButton = Descriptor.CreateButton("CloseButton");
            closeButton.Location = Descriptor.GetPoint("CloseButtonPos");
            closeButton.DialogResult = DialogResult.OK;
            closeButton.ToolTipText = Cydato.StringDB.LOC[258];
            Controls.Add(closeButton);

            // In the other variant chartsButton stays null and no click handler is attached.
            if (showForEliminated)
            {
                chartsButton = Descriptor.CreateButton("ChartsButton");
                chartsButton.Location = Descriptor.GetPoint("ChartsButtonPos");
                chartsButton.ToolTipText = Cydato.StringDB.LOC[540];
                chartsButton.Click += new EventHandler(chartsButton_Click);
                Controls.Add(chartsButton);
            }

            // The picture is loaded once, from the path that Armada.GetExpansionOrBasePath
            // resolves, and kept for every repaint.
            pic = new Bitmap( Armada.GetExpansionOrBasePath("Art\\UI\\PlayerEliminated.jpg") );


            headPanel = new HeadPanel(player);
            headPanel.Location = Descriptor.GetPoint("HeadPanelPos");
            Controls.Add(headPanel);
            // Sad is queued before the completion handler is attached. The handler only acts on
            // Breathe, so finishing Sad leaves the panel visible.
            headPanel.HeadViewer.NextAnimation = AlienHeadViewer.Animations.Sad;
            headPanel.HeadViewer.AnimationCompleted +=
                    new AlienHeadViewer.AnimFinishedDelegate(HeadViewer_AnimationFinished);
        }


        private void HeadViewer_AnimationFinished(AlienHeadViewer.Animations x)
        {
            if (x == AlienHeadViewer.Animations.Breathe)
                headPanel.Hide();
        }


        private void chartsButton_Click(object sender, EventArgs e)
        {
            Game.MainGamePanel.reportDialog.OpenForPlayer(player, false );
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Rectangle r = Descriptor.GetArea("PictureArea");
            // Drawn before base.OnPaint, so anything the base paints lands over the picture, while
            // the texts and symbol drawn afterwards land on top.
            e.Graphics.DrawImage(pic, r);

            base.OnPaint(e);

            CommonUI.TextStyle ts = Descriptor.GetTextStyle("TitleStyle");
            Rectangle rect = Descriptor.GetArea("TitleArea");
            e.Graphics.DrawString(title, ts.font, ts.brush, rect, centredFormat);

            ts = Descriptor.GetTextStyle("MessageStyle");
            rect = Descriptor.GetArea("MessageArea");
            e.Graphics.DrawString(message, ts.font, ts.brush, rect, centredFormat);

            ts = Descriptor.GetTextStyle("NameStyle");
            rect = Descriptor.GetArea("NameArea");
            e.Graphics.DrawString(player.FullName, ts.font, ts.brush, rect, centredFormat);

            Point p = Descriptor.GetPoint("PlayerSymbolPos1");
            e.Graphics.DrawImage(player.Symbols.LargeSymbol, p);
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            // Recentres on the parent every time the dialog becomes visible; hiding it does
            // nothing extra.
            base.OnVisibleChanged(e);

            if (this.Visible)
                CenterToParent();
        }


        class HeadPanel : DescriptorPanel
        {
            public AlienHeadViewer HeadViewer;

            /// <summary>
            /// Always uses the nested PlayerEliminatedDialog\HeadPanel descriptor, whichever
            /// variant the outer dialog uses.
            /// </summary>
            public HeadPanel(Player p)
                : base("PlayerEliminatedDialog\\HeadPanel")
            {
                HeadViewer = new AlienHeadViewer();
                HeadViewer.Player = p;
                HeadViewer.Location = Descriptor.GetPoint("HeadPos");
                // Size is taken from PreferredSize after Player is assigned, so it reflects the
                // viewer set up for that player.
                HeadViewer.Size = HeadViewer.PreferredSize;

                Controls.Add(HeadViewer);
            }
        }
    }
}

/*
 * Base tab page for campaign screens that creates next and previous colony buttons from the
 * descriptor when it is built, but puts them on screen only when a subclass calls
 * AddStandardControls(true). The two buttons ask the main game panel to step through colonies, and
 * a left click inside the title area selects and scrolls to the campaign tab's position square.
 * Painting draws only the panel title, and InitToolTips resets the tooltip manager before
 * registering a single title-area tip.
 */
using System;
using Armada2526.SharedUI;
using System.Drawing;
using Cydato;
using Armada2526.CoreGame;
using System.Windows.Forms;
using Armada2526.CoreTypes;

namespace Armada2526.CampaignUI
{
    abstract class CampaignTabBase : ArmadaTabPage
    {
        ImageButton nextColonyButton;
        ImageButton previousColonyButton;

        public CampaignTabBase(string descriptorName)
            : base(descriptorName)
        {
            // Both buttons are created and wired even if they are never shown; AddStandardControls
            // decides whether they join Controls.
            nextColonyButton = Descriptor.CreateButton("NextColonyButton");
            nextColonyButton.Location = Descriptor.GetPoint("NextColonyButtonPos");
            nextColonyButton.ToolTipText = StringDB.LOC[275];
            nextColonyButton.Click += new EventHandler(nextColonyButton_Click);

            previousColonyButton = Descriptor.CreateButton("PreviousColonyButton");
            previousColonyButton.Location = Descriptor.GetPoint("PreviousColonyButtonPos");
            previousColonyButton.ToolTipText = StringDB.LOC[276];            
            previousColonyButton.Click += new EventHandler(previousColonyButton_Click);

            // Replaces the placeholder tooltip text that ArmadaTabPage starts with.
            ToolTipText = null;
        }

        // add colony navigation buttons
        protected void AddStandardControls(bool colonyButtons)
        {
            if (colonyButtons)
            {
                Controls.Add(nextColonyButton);
                Controls.Add(previousColonyButton);
            }
        }

        protected void InitToolTips()
        {
            // Clearing first means repeated calls do not stack duplicate title tips.
            ttManager.Clear();
            Rectangle titleArea = Descriptor.GetArea("TitleArea");
            ttManager.Add(StringDB.LOC[1672], titleArea, "CampaiagnTabBase");
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            // DrawTitle moves the cursor's Y down by the title height, but nothing is drawn below
            // the title here, so a throwaway point is passed.
            Point fakeCursor = Point.Empty;
            DrawTitle(e.Graphics, ref fakeCursor);
        }

        void previousColonyButton_Click(object sender, EventArgs e)
        {
            // Same call as the next button, with false instead of true.
            Game.MainGamePanel.NextColony(false);
        }

        void nextColonyButton_Click(object sender, EventArgs e)
        {
            Game.MainGamePanel.NextColony(true);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
 	         base.OnMouseClick(e);

             if (e.Button == MouseButtons.Left)
             {
                 // Hit test uses the same descriptor area the title is drawn in.
                 if (Descriptor.GetArea("TitleArea").Contains(e.Location))
                 {
                     SPos p = Game.MainGamePanel.campaignTab.Pos;
                     Game.MainGamePanel.SelectedSquare = p;
                     Game.MainGamePanel.EnsureSquareOnScreen(p);
                 }
             }
        }
    }
}

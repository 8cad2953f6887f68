/*
 * Two loading screens with the same layout, one for the campaign and one for battles. Each sets
 * its own background image, adds a progress bar with a maximum of 110 placed from the descriptor,
 * and takes the next tip of its kind once, at construction. On every paint it draws the tip title,
 * the tip text and the LOC[81] label, using the descriptor's text styles and areas. The two
 * screens differ only in the image file and the tip source.
 */
using System.Windows.Forms;
using System.Drawing;
using Armada2526.HelpAndAdvice;
using Cydato;
using Armada2526.SharedUI;

namespace Armada2526.FrontEnd {
    internal class CampaignLoadingScreen : LoadingScreen {
        GradientProgressBar progressBar;
        string tipText;
        string tipTitle;

        public CampaignLoadingScreen( string descriptorName, ArmadaFullScreenControl fs, LoadingScreenLoader loader )
            : base( descriptorName, fs, loader ) {
            string bgi = Armada.GetLastModablePath("Art\\UI\\campaignLoadingScreen.jpg");
            FSControl.BackgroundImage = new Bitmap(bgi);
            
            string name = Descriptor.Name + "\\ProgressBar";
            progressBar = new GradientProgressBar(name);
            progressBar.Location = Descriptor.GetPoint("ProgressBarPos");
            progressBar.MaxValue = 110;
            Controls.Add(progressBar);
            // The tip is picked once here, so later repaints keep showing the same tip.
            TipOfTheDay tot = TipOfTheDay.GetNextCampaignTip();
            tipTitle = tot.Title;
            tipText = tot.Text;
        }

        /// <summary>
        /// The base paints first, so the text lands on top of the background. Title and text wrap
        /// inside their descriptor rectangles, while the label is drawn at a single point with no
        /// bounds.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            // Tip title
            CommonUI.TextStyle ts = Descriptor.GetTextStyle("TipTitleText");
            Rectangle r = Descriptor.GetArea("TipTitleArea");
            e.Graphics.DrawString(tipTitle, ts.font, ts.brush, r, DescriptorPanel.leftFormat );

            // Tip text
            ts = Descriptor.GetTextStyle("TipText");
            r = Descriptor.GetArea("TipArea");
            e.Graphics.DrawString(tipText, ts.font, ts.brush, r, DescriptorPanel.leftFormat );

            //"Tip of the Day:"
            ts = Descriptor.GetTextStyle("TipLabelText");
            Point pt = Descriptor.GetPoint("TipLabelPos");
            e.Graphics.DrawString(StringDB.LOC[81], ts.font, ts.brush, pt);
        }
    }

    /// <summary>
    /// Identical to CampaignLoadingScreen except for the battle background image and the use of
    /// battle tips.
    /// </summary>
    internal class BattleLoadingScreen : LoadingScreen {
        GradientProgressBar progressBar;
        string tipText;
        string tipTitle;

        public BattleLoadingScreen( string descriptorName, ArmadaFullScreenControl fs, LoadingScreenLoader loader )
            : base( descriptorName, fs, loader ) {
            string bgi = Armada.GetLastModablePath("Art\\UI\\battleLoadingScreen.jpg");
            FSControl.BackgroundImage = new Bitmap(bgi);

            string name = Descriptor.Name + "\\ProgressBar";
            progressBar = new GradientProgressBar(name);
            progressBar.Location = Descriptor.GetPoint("ProgressBarPos");
            progressBar.MaxValue = 110;
            Controls.Add(progressBar);
            TipOfTheDay tot = TipOfTheDay.GetNextBattleTip();
            tipTitle = tot.Title;
            tipText = tot.Text;
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            // Tip title
            CommonUI.TextStyle ts = Descriptor.GetTextStyle("TipTitleText");
            Rectangle r = Descriptor.GetArea("TipTitleArea");
            e.Graphics.DrawString(tipTitle, ts.font, ts.brush, r, DescriptorPanel.leftFormat );

            // Tip text
            ts = Descriptor.GetTextStyle("TipText");
            r = Descriptor.GetArea("TipArea");
            e.Graphics.DrawString(tipText, ts.font, ts.brush, r, DescriptorPanel.leftFormat );

            //"Tip of the Day:"
            ts = Descriptor.GetTextStyle("TipLabelText");
            Point pt = Descriptor.GetPoint("TipLabelPos");
            e.Graphics.DrawString(StringDB.LOC[81], ts.font, ts.brush, pt);
        }
    }
}

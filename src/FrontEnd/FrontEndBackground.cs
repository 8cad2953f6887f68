/*
 * Provides the shared front-end backdrop: a stretched menu image that can keep one control
 * centered after every layout pass. MainMenuBackground adds two logos stacked in the bottom-right
 * corner, a centered LOC[79] line and a LOC[80] line with the product version along the bottom,
 * and the names of active mod folders at the top left. When its screen opens, it also disposes any
 * current battle.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using Cydato;
using Armada2526.SharedUI;
using Armada2526.HelpAndAdvice;
using Armada2526.CoreGame;
using Armada2526.CampaignUI;
using Armada2526.Battle;


namespace Armada2526.FrontEnd {
    // A collection of convenience methods and defaults
    // Lets us put the center of attention in one place.

    class FrontEndBackground : FEBase {
        /// <summary>
        /// Only one control is tracked; a later AddCenteredControl replaces this reference, but the
        /// earlier control stays in Controls.
        /// </summary>
        private Control centeredControl = null;

        public FrontEndBackground() {
            BackgroundImage = Armada.imageManager.LoadFile("Art\\UI\\menu_game_01.jpg");
            BackgroundImageLayout = ImageLayout.Stretch;
            TransitionEffect = Transition.Effects.Default;
        }

        internal void AddCenteredControl(Control cc) {
            centeredControl = cc;
            this.Controls.Add(cc);
        }

        // Reposition the centered control
        protected override void OnLayout(LayoutEventArgs levent) {
            base.OnLayout(levent);
            PositionCenteredControl();
        }

        /// <summary>
        /// Uses integer centering. For a 200-wide control on an 800-wide background, x is
        /// (800-200)/2 = 300.
        /// </summary>
        private void PositionCenteredControl() {
            if (centeredControl == null) {
                return;
            }
            int x = (Width - centeredControl.Width) / 2;
            int y = (Height - centeredControl.Height) / 2;
            centeredControl.Location = new Point(x, y);
        }
    }

    // The main menu lives here -- for lack of a better place.


    class MainMenuBackground : FrontEndBackground {
        private Bitmap ixtatoLogo;
        private Bitmap icebergLogo;

        public MainMenuBackground() {
            ixtatoLogo = new Bitmap(Armada.GetLastModablePath("Art\\UI\\Logos\\Ixtato Games Logo.png"));
            ixtatoLogo.SetResolution(Armada.imageManager.dpX, Armada.imageManager.dpY);
            icebergLogo = new Bitmap(Armada.GetLastModablePath("Art\\UI\\Logos\\Iceberg_logo.png"));
            icebergLogo.SetResolution(Armada.imageManager.dpX, Armada.imageManager.dpY);
        }

        /// <summary>
        /// Disposes the current battle on the way back to the main menu and clears the reference,
        /// so the next opening does not dispose it again.
        /// </summary>
        protected override void OnScreenOpening(Armada2526.SharedUI.ArmadaFullScreenControl previous) {
            base.OnScreenOpening(previous);

            // Specified dispose, they accumulate
            if (Battle.Battle.Current != null) {
                Battle.Battle.Current.Dispose();
                Battle.Battle.Current = null;
            }
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);

            Graphics g = e.Graphics;

            // The second logo sits 10 px from the right and bottom edges. The first logo sits
            // above it with a 10 px gap, centered over it; a 100-wide lower logo and a 60-wide
            // upper one shift the upper logo right by 20.
            Point logoPosition = new Point(this.Width - icebergLogo.Width - 10, this.Height - icebergLogo.Height - 10);
            g.DrawImage(icebergLogo, logoPosition);

            Point nLogoPosition = logoPosition;
            nLogoPosition.Y -= ixtatoLogo.Height + 10;
            nLogoPosition.X += (icebergLogo.Width - ixtatoLogo.Width) / 2;
            g.DrawImage(ixtatoLogo, nLogoPosition);

            string text = StringDB.LOC[79];
            CommonUI.TextStyle ts = CommonUI.FrontEndCopyrightText;
            float y = Height - 30;
            float x = Width / 2 - g.MeasureString(text, ts.font).Width / 2;
            g.DrawString(text, ts.font, ts.brush, new PointF(x, y));

            text = StringDB.LOC[80] + Application.ProductVersion;
            x = 10;
            y = Height - 30;
            g.DrawString(text, ts.font, ts.brush, new PointF(x, y));
            
            // Folder names are joined with " & ", so folders A and B show as "Mods: A & B"; no
            // line is drawn when there are no mods.
            if (Armada.modFolders.Count > 0) {
                text = "Mods: ";
                foreach (string modFolder in Armada.modFolders) {
                    text += System.IO.Path.GetFileName(modFolder);
                    if (Armada.modFolders.IndexOf(modFolder) != Armada.modFolders.Count - 1) {
                        text += " & ";
                    }
                }
                x = 10;
                y = 10;
                g.DrawString(text, ts.font, ts.brush, new PointF(x, y));
            }
        }
    }
}

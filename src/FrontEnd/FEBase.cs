/*
 * Provides the base full-screen control for front-end menu screens. It sets the double-buffered
 * user-paint style and background and keeps an ordered list of menu buttons. On every layout pass
 * it stacks those buttons vertically centred at x=100. Menu music starts only when arriving from a
 * screen that is not a front-end screen. A static helper gives text buttons a transparent flat
 * look.
 */
using System.Collections.Generic;
using Armada2526.SharedUI;
using System.Windows.Forms;
using System.Drawing;
using Armada2526.Sound;

namespace Armada2526.FrontEnd
{
    class FEBase : ArmadaFullScreenControl
    {
        /// <summary>
        /// Holds the buttons in display order, top to bottom.
        /// </summary>
        List<Button> menuButtons = new List<Button>();

        public FEBase()
        {
            SetBaseFormStyle();
        }

        protected void SetBaseFormStyle()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);

            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            SetStyle(ControlStyles.UserPaint, true);
            UpdateStyles();
            Text = "Armada 2526";
            BackColor = CommonUI.FEBackground;
        }

        protected void AddMenuButton(Button b)
        {
            // Adding to both the list and Controls makes the button part of the layout and shows
            // it on screen.
            MenuButtons.Add(b);
            Controls.Add(b);
        }

        /// <summary>
        /// Each button is sized to its preferred size, with a gap of half its own height below each
        /// one but the last. For three 40-high buttons: 120 + 20 + 20 = 160, and a 600 client
        /// height gives tops at 220, 280 and 340.
        /// </summary>
        protected virtual void LayoutMenu()
        {
            if(menuButtons.Count == 0)
            {
                return;
            }
            menuButtons[0].CreateGraphics();
            foreach (Button b in MenuButtons)
            {
                b.Size = b.PreferredSize;
            }
            int height = 0;
            foreach (Button b in menuButtons)
            {
                height += b.Height;
            }
            int spacers = 0;
            for(int i = 0; i < menuButtons.Count - 1;i++)
            {
                spacers += menuButtons[i].Height / 2;
            }
            int margin = 0;
            int totalHeigt = height + spacers + margin;
            // If the menu is taller than the client area the margin goes negative and the first
            // button starts above the top edge.
            int vMargin = (ClientSize.Height - totalHeigt);
            vMargin /= 2;
            int leftEdge = 100;
            Point nextLoc = new Point(leftEdge, vMargin);
            foreach (Button b in menuButtons)
            {
                b.Location = nextLoc;
                nextLoc.Y += b.Height;
                nextLoc.Y += b.Height / 2;
            }
             

        }

        /// <summary>
        /// Laying out again on each pass keeps the menu centred when the control is resized.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            LayoutMenu();
        }

        protected override void OnScreenOpening(ArmadaFullScreenControl previous)
        {
            base.OnScreenOpening(previous);
            // Moving between two front-end screens leaves the current menu music playing.
            if (!(previous is FEBase))
            {
                SoundManager.StartMusicSet("Menus", 0);
            }
        }

        #region Properties
        public List<Button> MenuButtons
        {
            get { return menuButtons; }
            set { menuButtons = value; }
        }
        #endregion
        #region static methods

        public static TextButton SetTextButtonStyles(TextButton b)
        {
            b.ForeColor = CommonUI.FEMenuTextColor;
            b.HighlighColor = CommonUI.FEMenuTextHighColor;
            // Zero alpha makes the button transparent, and matching the hover and pressed colours
            // stops a box from showing. The same button is returned so calls can be chained.
            b.BackColor = Color.FromArgb(0, Color.White);
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = b.BackColor;
            b.FlatAppearance.MouseDownBackColor = b.BackColor;
            b.Font = CommonUI.FEMenuTextFont;
            return b;
        }
        #endregion
    }
}

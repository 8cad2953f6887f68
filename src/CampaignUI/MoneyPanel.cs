/*
 * Shows the UI player's money in a campaign panel that switches between an expanded and a
 * collapsed layout, each with its own panel descriptor. The Expanded setter swaps region, text
 * styles and money position between the main Descriptor and the SmallPanel sub-descriptor, then
 * resizes and re-lays out. OnLayout and OnPaint read the same flag to place buttons and draw. Four
 * buttons open reports, statistics, diplomacy or technology screens, but only while the main game
 * panel is in its Any interface mode.
 */
using System;
using Cydato;
using System.Drawing;
using System.Windows.Forms;
using Armada2526.CoreGame;
using static Armada2526.SharedUI.CommonUI;
using Armada2526.SharedUI;

namespace Armada2526.CampaignUI
{
    class MoneyPanel : DescriptorPanel
    {
        private bool _expanded;
        private ImageButton statsButton;
        private ImageButton diplomacyButton;
        private ImageButton techButton;
        private ImageButton moneyButton;
        PanelDescriptor smallPanel;
        Point symbolPos;
        Point moneyPos;
        TextStyle positiveStyle;
        TextStyle negativeStyle;
        /// <summary>
        /// Guards OnLayout until all four buttons exist.
        /// </summary>
        bool initialised = false;

        public MoneyPanel() : base("MoneyPanel")
        {
            // the collapsed state uses the small panel descriptor
            smallPanel = Descriptor.GetSubPanel("SmallPanel");
            // Loaded here because the collapsed state draws this panel's background directly in
            // OnPaint.
            smallPanel.LoadGraphics();

            this.SuspendLayout();
            statsButton = Descriptor.CreateButton("StatsButton");
            Controls.Add(statsButton);
            statsButton.ToolTipText = StringDB.LOC[469];
            statsButton.Click += statsButton_Click;

            diplomacyButton = Descriptor.CreateButton("DiplomacyButton");
            Controls.Add(diplomacyButton);
            diplomacyButton.ToolTipText = StringDB.LOC[470];
            diplomacyButton.Click += diplomacyButton_Click;

            techButton = Descriptor.CreateButton("TechButton");
            Controls.Add(techButton);
            techButton.ToolTipText = StringDB.LOC[471];
            techButton.Click += techButton_Click;

            moneyButton = Descriptor.CreateButton("MoneyButton");
            Controls.Add(moneyButton);
            moneyButton.ToolTipText = StringDB.LOC[472];
            moneyButton.Click += moneyButton_Click;
            
            symbolPos = Descriptor.GetPoint("SymbolPos");

            // _expanded starts false, so this assignment passes the change check and loads the
            // expanded region, styles and money position. Its OnLayout call returns early because
            // initialised is still false.
            Expanded = true;
            // Set before ResumeLayout so any layout from there on positions the buttons.
            initialised = true;
            this.ResumeLayout();
        }

        void moneyButton_Click(object sender, EventArgs e)
        {
            // Clicks are ignored while another interface mode is active.
            if (Game.MainGamePanel.InterfaceMode == MainGamePanel.InterfaceModeEnum.Any)
            {
                // The flag picks which report view OpenReports shows; the stats button passes
                // false.
                Game.MainGamePanel.OpenReports(true);
            }
        }
        void statsButton_Click(object sender, EventArgs e)
        {
            if (Game.MainGamePanel.InterfaceMode == MainGamePanel.InterfaceModeEnum.Any)
            {
                Game.MainGamePanel.OpenReports(false);
            }
        }

        void diplomacyButton_Click(object sender, EventArgs e)
        {
            if (Game.MainGamePanel.InterfaceMode == MainGamePanel.InterfaceModeEnum.Any)
            {
                Game.MainGamePanel.OpenDiplomacy();
            }
        }

        void techButton_Click(object sender, EventArgs e)
        {
            if (Game.MainGamePanel.InterfaceMode == MainGamePanel.InterfaceModeEnum.Any)
            {
                Game.MainGamePanel.OpenTechnology();
            }
        }

        public bool Expanded
        {
            get { return _expanded; }
            set
            {
                // Setting the same value does nothing: no reload, resize or repaint.
                if (value != _expanded)
                {
                    this._expanded = value;
                    if (_expanded)
                    {
                        Descriptor.SetRegion(this);
                        positiveStyle = Descriptor.GetTextStyle("Positive");
                        negativeStyle = Descriptor.GetTextStyle("Negative");
                        moneyPos = Descriptor.GetPoint("MoneyTextPos");
                    }
                    else
                    {
                        // Region can't be [unchanged/reset], it's instead set to "set this region 
                        // to nothing". Bit of a bug mismatch between what you'd think from the Control class.
                        if (smallPanel == null || smallPanel.Outline == null)
                        {
                            // With no small-panel outline, a null region leaves the control
                            // unclipped.
                            this.Region = null;
                        }
                        else
                        {
                            smallPanel.SetRegion(this);
                        }
                        positiveStyle = smallPanel.GetTextStyle("Positive");
                        negativeStyle = smallPanel.GetTextStyle("Negative");
                        moneyPos = smallPanel.GetPoint("MoneyTextPos");
                    }
                    // Resizes to the new state's descriptor size before laying out and repainting.
                    Size = PreferredSize;
                    OnLayout(new LayoutEventArgs(null, ""));
                    Invalidate();
                }
            }
        }
        public Size PreferredSize
        {
            get
            {
                if (!Expanded)
                {
                    if (smallPanel == null)
                    {
                        // Used only when the sub-panel lookup gave null.
                        return new Size(230, 26); // good result for medium size dialog
                    }
                    return smallPanel.Size;
                }
                else
                {
                    return Descriptor.Size;
                }
            }
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            if (_expanded)
            {
                // main panel
                base.OnPaint(e);
            }
            else
            {
                // moddable descriptor was changed from Descriptor to smallPanel for collapsed state
                smallPanel.DrawBackground(e.Graphics);
            }

            Player player = Game.UIPlayer;
            if (player != null)
            {
                string moneyString = player.Money.ToString();
                // Zero counts as positive; -50 uses the negative style.
                TextStyle st = player.Money >= 0 ? positiveStyle : negativeStyle;
                e.Graphics.DrawString(moneyString, st.font, st.brush, moneyPos);
                if (Expanded)
                {
                    // The large symbol is drawn only when expanded; the collapsed layout shows the
                    // amount alone.
                    e.Graphics.DrawImage(player.Symbols.LargeSymbol, symbolPos);
                }
            }
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            if (!initialised)
            {
                return;
            }
            if (Expanded)
            {
                // The money button is never hidden, so it is the only button left in the collapsed
                // state, placed from the small panel.
                diplomacyButton.Show();
                techButton.Show();
                statsButton.Show();
                diplomacyButton.Location = Descriptor.GetPoint("DiplomacyButtonPos");
                techButton.Location = Descriptor.GetPoint("TechButtonPos");
                moneyButton.Location = Descriptor.GetPoint("MoneyButtonPos");
                statsButton.Location = Descriptor.GetPoint("StatsButtonPos");
            }
            else
            {
                diplomacyButton.Hide();
                techButton.Hide();
                statsButton.Hide();
                moneyButton.Location = smallPanel.GetPoint("MoneyButtonPos");
            }
        }
    }
}

/*
 * Edits game options in a dialog that writes straight into Settings.Default as each control
 * changes, with no separate apply step. The constructor builds the buttons and tick boxes, the two
 * scroll-speed sliders and the bureaucracy combo box, then copies the current settings into them.
 * The defaults button overwrites several settings and copies them back into the controls. Only the
 * defaults button and the star map slider also call UpdateGameWithChanges, which pushes changes
 * into a running main game screen. Closing just sets the dialog result to OK.
 */
using Armada2526;
using Armada2526.CampaignUI;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.Properties;
using Armada2526.SharedUI;
using System.Windows.Forms;
using System.Drawing;
using Cydato;

namespace Armada2526.SharedUI
{
    class GameOptionsDialog : DescriptorDialog
    {
        ImageButton closeButton;
        ImageButton defaultsButton;
        /// <summary>
        /// Vertical bars used as sliders whose value is ten minus the stored scroll modifier, so a
        /// higher bar value means a smaller modifier.
        /// </summary>
        Cydato.Forms.CustomVScrollBar starMapScrollSpeed;
        Cydato.Forms.CustomVScrollBar battleMapScrollSpeed;
        ImageTickBox autoUnloadGround;
        ImageTickBox autoUnloadDefenses;
        ImageTickBox autoUnloadPopulation;
        ImageTickBox showNegotiationBalance;
        ImageTickBox fastFleetAnimation;
        /// <summary>
        /// Its three entries map by index to Bureaucracy values 0.0, 0.5 and 1.0.
        /// </summary>
        ComboBox bureaucracyBox;

        public GameOptionsDialog() : base("GameOptionsDialog")
        {
            // Layout is suspended while all controls are created and added, then resumed once.
            SuspendLayout();
            InitButtons();
            InitSliders();
            InitComboBoxes();
            // Runs after InitComboBoxes has attached its handler, so setting SelectedIndex here
            // also fires bureaucracyBox_SelectedIndexChanged and writes the matching value back to
            // Settings.Default.Bureaucracy.
            SetControlValues();
            ResumeLayout();
        }

        void SetControlValues()
        {
            // The cast truncates before the inversion: a modifier of 3.7 becomes 3, giving a bar
            // value of 7.
            starMapScrollSpeed.Value = 10 - (int)Settings.Default.ScrollSpeedModifier;
            battleMapScrollSpeed.Value = 10 - (int)Settings.Default.BattleScrollSpeedModifier;
            autoUnloadGround.Selected = Settings.Default.AutoUnloadGround;
            autoUnloadDefenses.Selected = Settings.Default.AutoUnloadDefenses;
            autoUnloadPopulation.Selected = Settings.Default.AutoUnloadPop;
            showNegotiationBalance.Selected = Settings.Default.ShowNegotiationBalance;
            fastFleetAnimation.Selected = Settings.Default.FastFleetAnimation;

            // Exact float comparisons: only 0.0 and 0.5 select the first two entries, and any
            // other value, say 0.75, shows the third entry, whose handler then stores 1.0 in its
            // place.
            if (Settings.Default.Bureaucracy == 0.0f)
                bureaucracyBox.SelectedIndex = 0;
            else if (Settings.Default.Bureaucracy == 0.5f)
                bureaucracyBox.SelectedIndex = 1;
            else
                bureaucracyBox.SelectedIndex = 2;
        }

        void InitButtons()
        {
            closeButton = Descriptor.CreateButton("CloseButton");
            closeButton.Location = Descriptor.GetPoint("CloseButtonPos");
            closeButton.ToolTipText = StringDB.LOC[881];
            closeButton.Click += new System.EventHandler(closeButton_Click);
            Controls.Add(closeButton);

            defaultsButton = Descriptor.CreateButton("DefaultButton");
            defaultsButton.Location = Descriptor.GetPoint("DefaultButtonPos");
            defaultsButton.ToolTipText = StringDB.LOC[882];
            defaultsButton.Click += new System.EventHandler(defaultsButton_Click);
            Controls.Add(defaultsButton);

            // Each tick box's Click handler flips its Selected state and copies it into the
            // matching setting.
            autoUnloadGround = Descriptor.CreateTickBox("AutoUnloadGround");
            autoUnloadGround.Location = Descriptor.GetPoint("AutoUnloadGroundPos");
            autoUnloadGround.ToolTipText = StringDB.LOC[883];
            autoUnloadGround.Click += new System.EventHandler(autoUnloadGround_Click);
            Controls.Add(autoUnloadGround);

            autoUnloadDefenses = Descriptor.CreateTickBox("AutoUnloadDefenses");
            autoUnloadDefenses.Location = Descriptor.GetPoint("AutoUnloadDefensesPos");
            autoUnloadDefenses.ToolTipText = StringDB.LOC[884];
            autoUnloadDefenses.Click += new System.EventHandler(autoUnloadDefeneses_Click);
            Controls.Add(autoUnloadDefenses);

            autoUnloadPopulation = Descriptor.CreateTickBox("AutoUnloadPopulation");
            autoUnloadPopulation.Location = Descriptor.GetPoint("AutoUnloadPopulationPos");
            autoUnloadPopulation.ToolTipText = StringDB.LOC[885];
            autoUnloadPopulation.Click += new System.EventHandler(autoUnloadPopulation_Click);
            Controls.Add(autoUnloadPopulation);

            showNegotiationBalance = Descriptor.CreateTickBox("ShowNegotiationBalance");
            showNegotiationBalance.Location = Descriptor.GetPoint("ShowNegotiationBalancePos");
            showNegotiationBalance.ToolTipText = StringDB.LOC[886];
            showNegotiationBalance.Click += new System.EventHandler(showNegotiationBalance_Click);
            Controls.Add(showNegotiationBalance);

            fastFleetAnimation = Descriptor.CreateTickBox("FastFleetAnimation");
            fastFleetAnimation.Location = Descriptor.GetPoint("FastFleetAnimationPos");
            fastFleetAnimation.ToolTipText = StringDB.LOC[887];
            fastFleetAnimation.Click += new System.EventHandler(fastFleetAnimation_Click);
            Controls.Add(fastFleetAnimation);
        }

        void InitSliders()
        {
            starMapScrollSpeed = Descriptor.CreateVScrollBar();
            Rectangle area = Descriptor.GetArea("StarMapScrollSliderArea");
            starMapScrollSpeed.Location = area.Location;
            starMapScrollSpeed.Size = new Size(starMapScrollSpeed.Width, area.Height);
            // With a maximum of 10 and steps of 1, each click moves the modifier by exactly one
            // whole unit.
            starMapScrollSpeed.Maximum = 10;
            starMapScrollSpeed.LargeChange = 1;
            starMapScrollSpeed.SmallChange = 1;
            starMapScrollSpeed.Scroll += new System.Windows.Forms.ScrollEventHandler(starMapScrollSpeed_Scroll);
            Controls.Add(starMapScrollSpeed);

            battleMapScrollSpeed = Descriptor.CreateVScrollBar();
            area = Descriptor.GetArea("BattleMapScrollSliderArea");
            battleMapScrollSpeed.Location = area.Location;
            battleMapScrollSpeed.Size = new Size(battleMapScrollSpeed.Width, area.Height);
            battleMapScrollSpeed.Maximum = 10;
            battleMapScrollSpeed.LargeChange = 1;
            battleMapScrollSpeed.SmallChange = 1;
            battleMapScrollSpeed.Scroll += new System.Windows.Forms.ScrollEventHandler(battleMapScrollSpeed_Scroll);
            Controls.Add(battleMapScrollSpeed);
        }

        /// <summary>
        /// A plain ComboBox styled with the descriptor's font, text colour and background colour
        /// rather than a descriptor-built control.
        /// </summary>
        void InitComboBoxes()
        {
            bureaucracyBox = new ComboBox();
            bureaucracyBox.FlatStyle = FlatStyle.Flat;
            Rectangle area = Descriptor.GetArea("BureaucracyBox");
            bureaucracyBox.Location = area.Location;
            bureaucracyBox.Size = area.Size;
            CommonUI.TextStyle style = Descriptor.GetTextStyle("BureaucracyBoxStyle");
            bureaucracyBox.Font = style.font;
            bureaucracyBox.ForeColor = style.color;
            bureaucracyBox.BackColor = Descriptor.GetColor("BureaucracyBoxColor").color;
            Controls.Add(bureaucracyBox);

            bureaucracyBox.Items.Add(StringDB.LOC[888]);
            bureaucracyBox.Items.Add(StringDB.LOC[889]);
            bureaucracyBox.Items.Add(StringDB.LOC[890]);
            // The handler is attached after the items exist, so SetControlValues can choose an
            // entry and have the setting written back.
            bureaucracyBox.SelectedIndexChanged += new System.EventHandler(bureaucracyBox_SelectedIndexChanged);
        }

        /// <summary>
        /// Centres the dialog over its parent every time it is shown, not just the first time.
        /// </summary>
        protected override void OnVisibleChanged(System.EventArgs e)
        {
            base.OnVisibleChanged(e);

            if (Visible)
                CenterToParent();
        }

        /// <summary>
        /// All labels are drawn here rather than held as controls, each in its own descriptor area
        /// with the same centred format.
        /// </summary>
        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            base.OnPaint(e);

            Graphics g = e.Graphics;
            CommonUI.TextStyle title = Descriptor.GetTextStyle("TitleStyle");
            string text = StringDB.LOC[891];
            RectangleF titleArea = Descriptor.GetAreaF("TitleArea");
            g.DrawString(text, title.font, title.brush, titleArea, centredFormat);

            CommonUI.TextStyle labelStyle = Descriptor.GetTextStyle("LabelStyle");

            text = StringDB.LOC[892];
            RectangleF labelRect = Descriptor.GetAreaF("StarMapScrollTextPos");
            g.DrawString(text, labelStyle.font, labelStyle.brush, labelRect, centredFormat);

            text = StringDB.LOC[893];
            labelRect = Descriptor.GetAreaF("BattleMapScrollTextPos");
            g.DrawString(text, labelStyle.font, labelStyle.brush, labelRect, centredFormat);

            text = StringDB.LOC[894];
            labelRect = Descriptor.GetAreaF("AutoUnloadHeadingLabelPos");
            g.DrawString(text, labelStyle.font, labelStyle.brush, labelRect, centredFormat);

            text = StringDB.LOC[895];
            labelRect = Descriptor.GetAreaF("AutoUnloadGroundLabelPos");
            g.DrawString(text, labelStyle.font, labelStyle.brush, labelRect, centredFormat);

            text = StringDB.LOC[896];
            labelRect = Descriptor.GetAreaF("AutoUnloadDefensesLabelPos");
            g.DrawString(text, labelStyle.font, labelStyle.brush, labelRect, centredFormat);

            text = StringDB.LOC[897];
            labelRect = Descriptor.GetAreaF("AutoUnloadPopulationLabelPos");
            g.DrawString(text, labelStyle.font, labelStyle.brush, labelRect, centredFormat);

            text = StringDB.LOC[898];
            labelRect = Descriptor.GetAreaF("ShowNegotiationBalanceLabelPos");
            g.DrawString(text, labelStyle.font, labelStyle.brush, labelRect, centredFormat);

            text = StringDB.LOC[899];
            labelRect = Descriptor.GetAreaF("FastFleetAnimationLabelPos");
            g.DrawString(text, labelStyle.font, labelStyle.brush, labelRect, centredFormat);

            text = StringDB.LOC[900];
            labelRect = Descriptor.GetAreaF("BureaucracyLabelPos");
            g.DrawString(text, labelStyle.font, labelStyle.brush, labelRect, centredFormat);
        }

        /// <summary>
        /// Has effect only while the current full-screen panel is a MainGamePanel; otherwise the
        /// settings wait until something else reads them.
        /// </summary>
        void UpdateGameWithChanges()
        {
            if (Armada.Form.currentFullScreen is MainGamePanel)
            {
                MainGamePanel parent = Armada.Form.currentFullScreen as MainGamePanel;
                // Tells the star map viewer to pick up the changed settings.
                parent.sMapViewer.SettingsChanged();

                // Game.Prefs is replaced with a fresh PlayerGamePrefs only when MultiplayerType is
                // 0 or hot seat.
                if (Game.MultiplayerType == 0 || Game.MultiplayerType == Game.GameType.HotSeat)
                    Game.Prefs = new PlayerGamePrefs();
            }
        }

        /// <summary>
        /// Bureaucracy is not among the values reset, so SetControlValues leaves the combo box on
        /// its current entry.
        /// </summary>
        void defaultsButton_Click(object sender, System.EventArgs e)
        {
            // A modifier of 3.0 shows as 7 on each slider (10 - 3).
            Settings.Default.BattleScrollSpeedModifier = 3.0f;
            Settings.Default.ScrollSpeedModifier = 3.0f;
            Settings.Default.AutoUnloadGround = false;
            Settings.Default.AutoUnloadDefenses = true;
            Settings.Default.AutoUnloadPop = true;
            Settings.Default.ShowNegotiationBalance = true;
            Settings.Default.FastFleetAnimation = false;
            // Refreshes the controls from the new settings; tick boxes only get their Selected
            // state set and their Click handlers do not run.
            SetControlValues();
            UpdateGameWithChanges();
        }

        /// <summary>
        /// Only sets the dialog result; each change has already been written to Settings.Default as
        /// it was made.
        /// </summary>
        void closeButton_Click(object sender, System.EventArgs e)
        {
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Unlike the star map slider, this updates the setting but does not call
        /// UpdateGameWithChanges.
        /// </summary>
        void battleMapScrollSpeed_Scroll(object sender, System.Windows.Forms.ScrollEventArgs e)
        {
            Settings.Default.BattleScrollSpeedModifier = 10 - battleMapScrollSpeed.Value;
        }

        /// <summary>
        /// Inverts the bar value back into a modifier: a bar value of 7 stores 3, then pushes the
        /// change into a running game.
        /// </summary>
        void starMapScrollSpeed_Scroll(object sender, System.Windows.Forms.ScrollEventArgs e)
        {
            Settings.Default.ScrollSpeedModifier = 10 - starMapScrollSpeed.Value;
            UpdateGameWithChanges();
        }

        void showNegotiationBalance_Click(object sender, System.EventArgs e)
        {
            // The handler toggles the box itself and then stores the new state.
            showNegotiationBalance.Selected = !showNegotiationBalance.Selected;
            Settings.Default.ShowNegotiationBalance = showNegotiationBalance.Selected;
        }

        void fastFleetAnimation_Click(object sender, System.EventArgs e)
        {
            fastFleetAnimation.Selected = !fastFleetAnimation.Selected;
            Settings.Default.FastFleetAnimation = fastFleetAnimation.Selected;
        }

        void autoUnloadGround_Click(object sender, System.EventArgs e)
        {
            autoUnloadGround.Selected = !autoUnloadGround.Selected;
            Settings.Default.AutoUnloadGround = autoUnloadGround.Selected;
        }

        void autoUnloadPopulation_Click(object sender, System.EventArgs e)
        {
            autoUnloadPopulation.Selected = !autoUnloadPopulation.Selected;
            Settings.Default.AutoUnloadPop = autoUnloadPopulation.Selected;
        }

        void autoUnloadDefeneses_Click(object sender, System.EventArgs e)
        {
            autoUnloadDefenses.Selected = !autoUnloadDefenses.Selected;
            Settings.Default.AutoUnloadDefenses = autoUnloadDefenses.Selected;
        }

        /// <summary>
        /// Maps the selected entry back to its Bureaucracy value, the inverse of the mapping in
        /// SetControlValues.
        /// </summary>
        void bureaucracyBox_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            switch (bureaucracyBox.SelectedIndex)
            {
            case 0:
                Settings.Default.Bureaucracy = 0.0f;
                break;
            case 1:
                Settings.Default.Bureaucracy = 0.5f;
                break;
            case 2:
                Settings.Default.Bureaucracy = 1.0f;
                break;
            // Any index outside 0 to 2, including -1 when nothing is selected, falls back to 1.0.
            default:
                Settings.Default.Bureaucracy = 1.0f;
                break;
            }
        }
    }
}

using System;
using System.Windows.Forms;
using System.Drawing;
using Cydato;
using Cydato.Forms;
using Armada2526.SharedUI;

namespace Armada2526.Battle.UI
{
    /// <summary>
    /// The battle clock in the corner of the battle screen, with the pause and end battle buttons.
    /// While deploying it shows the button that ends deployment instead of the clock; once the
    /// battle is ending the end battle button is switched off.
    /// </summary>
    class TimerPanel : DescriptorPanel
    {
        MainBattlePanel mainBattlePanel;

        ImageButton PauseButton;
        ImageButton EndBattleButton;
        ImageButton EndDeploymentButton;

        int timeLeft;
        bool paused;
        bool deploying = true;

        /// <summary>
        /// Button positions and the clock's area and style come from the panel descriptor; each
        /// button's images are the given name with "_Frame0" and "_Frame1" appended.
        /// </summary>
        public TimerPanel(MainBattlePanel mb)
            : base("TimerPanel")
        {
            mainBattlePanel = mb;
            PanelDescriptor descr = Descriptor;

            AddButton(ref PauseButton, "@Pause", descr.GetPoint("PausePos"), mb.SC_Pause);
            AddButton(ref EndBattleButton, "@EndBattle", descr.GetPoint("EndBattlePos"), mb.SC_EndBattle);
            AddButton(ref EndDeploymentButton, "@EndDeployment", descr.GetPoint("EndDeploymentPos"), null);

            // The battle cannot be ended while it is still being deployed.
            EndBattleButton.Enabled = false;

            descr.UseBackgroundImage(this);
        }

        /// <summary>
        /// Whole seconds left on the battle clock.
        /// </summary>
        public int TimeLeft
        {
            get { return timeLeft; }
            set
            {
                if (value != timeLeft)
                {
                    timeLeft = value;
                    Invalidate();
                }
            }
        }

        public void UpdatePauseStatus(bool isPaused)
        {
            paused = isPaused;
            PauseButton.Selected = isPaused;
            Invalidate();
        }

        /// <summary>
        /// Deployment is over: the clock replaces the deployment button.
        /// </summary>
        public void EndDeployment()
        {
            deploying = false;
            EndDeploymentButton.Hide();
            EndBattleButton.Enabled = true;
            Invalidate();
        }

        /// <summary>
        /// The battle is being brought to its end, so it cannot be ended again or paused.
        /// </summary>
        public void EndBattle()
        {
            EndBattleButton.Enabled = false;
            PauseButton.Enabled = false;
            Invalidate();
        }

        /// <summary>
        /// The tooltip is the shortcut's name, then its key in parentheses.
        /// </summary>
        private void AddButton(ref ImageButton but, string imageName, Point pos, KeyBinding shortcut)
        {
            but = new ImageButton(imageName + "_Frame0", imageName + "_Frame1");
            but.Location = pos;
            if (shortcut != null)
                but.ToolTipText = StringDB.GetGlobal(shortcut.Name) + "\n(" + shortcut.KeyName + ")";
            Controls.Add(but);
            but.Click += new EventHandler(ButtonHandler);
        }

        private void ButtonHandler(object sender, EventArgs e)
        {
            if (sender == PauseButton)
                mainBattlePanel.Pause();
            else if (sender == EndBattleButton)
                mainBattlePanel.ExpediteBattleEnd();
            else if (sender == EndDeploymentButton)
                mainBattlePanel.EndDeployment();
        }

        /// <summary>
        /// Draws the clock as minutes and seconds; while paused it is drawn in the paused style.
        /// Nothing is drawn while deploying.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            if (deploying)
                return;

            int seconds = Math.Max(0, timeLeft);
            string text = string.Format("{0}:{1:00}", seconds / 60, seconds % 60);

            Rectangle area = Descriptor.GetArea("TimeArea");
            CommonUI.TextStyle style = Descriptor.GetTextStyle(paused ? "PausedStyle" : "TimeStyle");
            e.Graphics.DrawString(text, style.font, style.brush, area, DescriptorPanel.centredFormat);
        }
    }
}

/*
 * Small advisor panel with three buttons: one opens the game options menu, one toggles the advice
 * speech window through Advisor, and one shows the advice history dialog. SpeechWindowShown and
 * SpeechWindowHidden keep the toggle button's tooltip in step with the speech window. Hiding the
 * panel also hides that window.
 */
using System;
using System.Windows.Forms;
using Armada2526.SharedUI;
using Cydato;

namespace Armada2526.HelpAndAdvice
{
	class AdvisorControl:DescriptorPanel
	{
		ImageButton menuButton; //menu button
		ImageButton expandButton; //expand button
		ImageButton optionsButton; //advice history button

		public AdvisorControl()
			:base("AdvisorControl")
		{
			SuspendLayout();

			menuButton = Descriptor.CreateButton("MenuButton");
			menuButton.Location = Descriptor.GetPoint("MenuButtonPos");
			menuButton.ToolTipText = StringDB.LOC[220];
			menuButton.Click += new EventHandler(menuButton_Click);
			Controls.Add(menuButton);

			expandButton = Descriptor.CreateButton("HideSpeechButton");
			expandButton.Location = Descriptor.GetPoint("HideSpeechButtonPos");
			expandButton.ToolTipText = StringDB.LOC[221];  // show explanation
			expandButton.Click += new EventHandler(expandButton_Click);
			Controls.Add(expandButton);

			optionsButton = Descriptor.CreateButton("AdivsorOptionsButton");
			optionsButton.Location = Descriptor.GetPoint("AdivsorOptionsPos");
			optionsButton.ToolTipText = StringDB.LOC[222]; //advice history
			optionsButton.Click += new EventHandler(optionsButton_Click);
			Controls.Add(optionsButton);

			ResumeLayout();
		}

        public void SpeechWindowShown()
        {
            
            expandButton.ToolTipText = StringDB.LOC[223]; //hide explanation
        }

        /// <summary>
        /// Besides swapping the tooltip back, this also passes the hidden state on to Advisor.
        /// </summary>
        public void SpeechWindowHidden()
        {
            
            expandButton.ToolTipText = StringDB.LOC[221]; // show explanation
            Advisor.SpeechWindowHidden();
        }

        /// <summary>
        /// When this panel is hidden, any visible speech window is hidden with it, so it is not
        /// left on screen alone.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (!Visible)
            {
                if (Advisor.SpeechWindow != null && Advisor.SpeechWindow.Visible)
                    Advisor.SpeechWindow.Hide();
            }
        }


		/// <summary>
		/// The history dialog is modal, owned by the main form, and closed once ShowDialog returns.
		/// </summary>
		void optionsButton_Click(object sender, EventArgs e)
		{
			AdviceHistoryPanel ahp = new AdviceHistoryPanel();
			ahp.ShowDialog(Armada.Form);
			ahp.Close();
		}

		void expandButton_Click(object sender, EventArgs e)
		{
            Advisor.ToggleAdviceWindow();
		}

		/// <summary>
		/// Does nothing unless the panel's direct parent is the main game panel.
		/// </summary>
		void menuButton_Click(object sender, EventArgs e)
		{
			if (Parent is CampaignUI.MainGamePanel)
				CoreGame.Game.MainGamePanel.ShowOptionsMenu();

		}


	}
}

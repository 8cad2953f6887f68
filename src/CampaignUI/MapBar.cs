/*
 * Builds a strip of image buttons whose images and positions come from the "MapBar" layout
 * descriptor. The scan, move-limit and grid buttons are toggles. Each starts from the saved
 * setting, flips its own Selected flag when clicked, and passes the new value to the main form's
 * UI. The public ...Changed methods only set a button's look and tooltip, so other code can resync
 * a button without triggering a map update. The minimap button toggles the minimap. In LAN games
 * an extra chat button toggles the main game panel's chat window.
 */
using System.Windows.Forms;

using Armada2526.CoreGame;
using Armada2526.SharedUI;

using Cydato;

namespace Armada2526.CampaignUI
{
	/// <summary>
	/// Bar of map display toggles: scan range, move limits, grid, minimap and chat.
	/// </summary>
	internal class MapBar : DescriptorPanel
	{
		#region Lifecycle
		public MapBar()
			: base("MapBar")
		{
            try {
			dbCount++;
            // Make the buttons.
			showScanButton = Descriptor.CreateButton("ShowScanButton");
			showScanButton.Location = Descriptor.GetPoint("ShowScanButtonPos");
			// This runs before the click handler is attached below, so it only sets the button's
			// selected look and tooltip from the saved setting. It does not tell the map UI
			// anything.
			ShowScanChanged(Properties.Settings.Default.ShowScan);
			Controls.Add(showScanButton);
                dbCount++;

			showMoveLimitsButton = Descriptor.CreateButton("ShowMoveLimitsButton");
			showMoveLimitsButton.Location = Descriptor.GetPoint("ShowMoveLimitsButtonPos");
			ShowMoveLimitsChanged(Properties.Settings.Default.ShowMoveRange);
			Controls.Add(showMoveLimitsButton);

                dbCount++;
                showGridButton = Descriptor.CreateButton("ShowGridButton");
			showGridButton.Location = Descriptor.GetPoint("ShowGridButtonPos");
			ShowGridChanged(Properties.Settings.Default.ShowGrid);
			Controls.Add(showGridButton);
                dbCount++;

                miniMapExpanderButton = Descriptor.CreateButton("MiniMapPopUpButton");
				miniMapExpanderButton.Location = Descriptor.GetPoint("MiniMapPopUpButtonPos");
				miniMapExpanderButton.ToolTipText = StringDB.LOC[457];
				Controls.Add(miniMapExpanderButton);
                dbCount++;

                // Hook up the events.
                showScanButton.Click += new System.EventHandler(showScanButton_Click);
				showMoveLimitsButton.Click += new System.EventHandler(showMoveLimitsButton_Click);
				showGridButton.Click += new System.EventHandler(showGridButton_Click);
				miniMapExpanderButton.Click += new System.EventHandler(miniMapExpanderButton_Click);
                dbCount++;

                // In any other game type chatButton stays null, so code that touches it must check
                // for null first.
                if (Game.MultiplayerType == Game.GameType.LAN)
				{
					chatButton = Descriptor.CreateButton("ChatButton");
					chatButton.Location = Descriptor.GetPoint("ChatButtonPos");
					chatButton.ToolTipText = StringDB.LOC[1935];
					chatButton.Click += new System.EventHandler(chatButton_Click);
					Controls.Add(chatButton);
                    dbCount++;
                }
            }
                catch
            {
                throw;
            }
        }
        #endregion

		#region Events
		/// <summary>
		/// This sets the selected state and the matching on/off tooltip without calling the map UI.
		/// The constructor uses it for the initial state, and being public it lets other code
		/// resync the button.
		/// </summary>
		public void ShowScanChanged(bool value)
		{
			showScanButton.Selected = value;
			showScanButton.ToolTipText = (value ? StringDB.LOC[458] : StringDB.LOC[459]);
		}

		public void ShowMoveLimitsChanged(bool value)
		{
			showMoveLimitsButton.Selected = value;
			showMoveLimitsButton.ToolTipText = (value ? StringDB.LOC[460] : StringDB.LOC[461]);
		}

		public void ShowGridChanged(bool value)
		{
			showGridButton.Selected = value;
			showGridButton.ToolTipText = (value ? StringDB.LOC[462] : StringDB.LOC[463]);
		}

        /// <summary>
        /// The minimap button keeps no Selected state of its own; each click just asks the main
        /// form's UI to toggle the minimap.
        /// </summary>
        private void miniMapExpanderButton_Click(object sender, System.EventArgs e)
        {
                Armada.Form.UI.ToggleMinimap();
        }

		private void selectedExpanderButton_Click(object sender, System.EventArgs e)
		{
			Armada.Form.UI.ToggleSelected();
		}

		private void showMoveLimitsButton_Click(object sender, System.EventArgs e)
		{
			// The button is flipped first and its new state is then passed on, so after every
			// click the button and the map display agree.
			showMoveLimitsButton.Selected = !showMoveLimitsButton.Selected;
			Armada.Form.UI.ShowMoveLimits(showMoveLimitsButton.Selected);
		}

		private void showScanButton_Click(object sender, System.EventArgs e)
		{
			showScanButton.Selected = !showScanButton.Selected;
			Armada.Form.UI.ShowScannedRegion(showScanButton.Selected);
		}

		private void showGridButton_Click(object sender, System.EventArgs e)
		{
			showGridButton.Selected = !showGridButton.Selected;
			Armada.Form.UI.ShowGrid(showGridButton.Selected);
		}

		private void chatButton_Click(object sender, System.EventArgs e)
		{
			// When there is no main game panel the click does nothing.
			if (Game.MainGamePanel != null)
			{
				Game.MainGamePanel.ToggleChatWindow();
			}
		}
		#endregion

        #region Events
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
        }
        #endregion

        #region Private Members
        private ImageButton showScanButton;
		private ImageButton showGridButton;
		private ImageButton showMoveLimitsButton;
		private ImageButton miniMapExpanderButton;
		private ImageButton chatButton;
        /// <summary>
        /// The constructor increments this once per construction stage, so it reaches 6 in non-LAN
        /// games and 7 in LAN games.
        /// </summary>
        private int dbCount;
        #endregion
    }
}

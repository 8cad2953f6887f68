using System;
using System.Drawing;
using System.Windows.Forms;

using Armada2526.SharedUI;
using Armada2526.CoreGame;
using Armada2526.PBEM;

using Cydato;

namespace Armada2526.FrontEnd
{
	internal class MultiPlayerMenu : FrontEndControlBase
	{
		/// <summary>
		/// ImageButton to host a new PBEM game.
		/// </summary>
		private ImageButton hostPBEMButton;

		/// <summary>
		/// ImageButton to host a new LAN game.
		/// </summary>
		private ImageButton hostLANButton;

		/// <summary>
		/// ImageButton to continue a PBEM game.
		/// </summary>
		private ImageButton continuePBEMButton;

		/// <summary>
		/// ImageButton to join an existing LAN game.
		/// </summary>
		private ImageButton joinLANButton;

		/// <summary>
		/// ImageButton to load an existing LAN game.
		/// </summary>
		private ImageButton loadLANButton;

		/// <summary>
		/// ImageButton to play a hot seat game.
		/// </summary>
		private ImageButton hotSeatButton;

		/// <summary>
		/// ImageButton to configure multiplayer settings.
		/// </summary>
		private ImageButton settingsButton;

		/// <summary>
		/// ImageButton to go back to the main menu.
		/// </summary>
		private ImageButton backButton;

		public MultiPlayerMenu(ArmadaFullScreenControl fs)
			: base("MultiPlayerMenu", StringDB.LOC[1937], fs)
		{
			// Layout is suspended so that adding the eight buttons triggers a single layout pass
			// at ResumeLayout.
			SuspendLayout();

			// Host New PBEM Button
			this.hostPBEMButton = Descriptor.CreateButton("Host New PBEM Button");
			this.hostPBEMButton.Location = Descriptor.GetPoint("Host New PBEM Button Pos");
			this.hostPBEMButton.ToolTipText = StringDB.LOC[1815];
			this.hostPBEMButton.Click += new EventHandler(this.hostPBEMButton_Click);
			this.Controls.Add(this.hostPBEMButton);

			// Host New LAN Button
			this.hostLANButton = Descriptor.CreateButton("Host New LAN Button");
			this.hostLANButton.Location = Descriptor.GetPoint("Host New LAN Button Pos");
			this.hostLANButton.ToolTipText = StringDB.LOC[1816];
			this.hostLANButton.Click += new EventHandler(this.hostLANButton_Click);
			this.Controls.Add(this.hostLANButton);

			// Continue PBEM Button
			this.continuePBEMButton = Descriptor.CreateButton("Continue PBEM Button");
			this.continuePBEMButton.Location = Descriptor.GetPoint("Continue PBEM Button Pos");
			this.continuePBEMButton.ToolTipText = StringDB.LOC[1817];
			this.continuePBEMButton.Click += new EventHandler(this.continuePBEMButton_Click);
			this.Controls.Add(this.continuePBEMButton);

			// Join LAN Button
			this.joinLANButton = Descriptor.CreateButton("Join LAN Button");
			this.joinLANButton.Location = Descriptor.GetPoint("Join LAN Button Pos");
			this.joinLANButton.ToolTipText = StringDB.LOC[1818];
			this.joinLANButton.Click += new EventHandler(this.joinLANButton_Click);
			this.Controls.Add(this.joinLANButton);

			// Load LAN Button
			this.loadLANButton = Descriptor.CreateButton("Load LAN Button");
			this.loadLANButton.Location = Descriptor.GetPoint("Load LAN Button Pos");
			this.loadLANButton.ToolTipText = StringDB.LOC[1920];
			this.loadLANButton.Click += new EventHandler(this.loadLANButton_Click);
			this.Controls.Add(this.loadLANButton);

			// Hot Seat Button
			this.hotSeatButton = Descriptor.CreateButton("Hot Seat Button");
			this.hotSeatButton.Location = Descriptor.GetPoint("Hot Seat Button Pos");
			this.hotSeatButton.ToolTipText = StringDB.LOC[1819];
			this.hotSeatButton.Click += new EventHandler(this.hotSeatButton_Click);
			this.Controls.Add(this.hotSeatButton);

			// Settings Button
			this.settingsButton = Descriptor.CreateButton("Settings Button");
			this.settingsButton.Location = Descriptor.GetPoint("Settings Button Pos");
			this.settingsButton.ToolTipText = StringDB.LOC[1820];
			this.settingsButton.Click += new EventHandler(this.settingsButton_Click);
			this.Controls.Add(this.settingsButton);

			// Back Button
			this.backButton = Descriptor.CreateButton("Back Button");
			this.backButton.Location = Descriptor.GetPoint("Back Button Pos");
			this.backButton.ToolTipText = StringDB.LOC[28];
			this.backButton.Click += new EventHandler(this.backButton_Click);
			this.Controls.Add(this.backButton);

			ResumeLayout();
		}

		private void loadLANButton_Click(object sender, EventArgs e)
		{
			// The PBEM folders are created before the dialog so it has somewhere to browse. The
			// dialog's result is not used here.
			Armada.CreatePBEMFolders();

			try
			{
				LoadLANDialog dialog = new LoadLANDialog();
				DialogResult result = dialog.ShowDialog();
				dialog.Close();

				// Any exception from the dialog is swallowed and the menu stays where it is.
				if (result != DialogResult.OK)
					return;
			}
			catch (Exception)
			{
				return;
			}
		}

		private void hotSeatButton_Click(object sender, EventArgs e)
		{
			// Prepare the creation menus for a hotseat game.
			StartNewGame(Game.GameType.HotSeat);
		}

		private void backButton_Click(object sender, EventArgs e)
		{
			// Back to previous menu.
			FSControl.GotoNextScreen(true);
		}

		private void settingsButton_Click(object sender, EventArgs e)
		{
			MultiplayerSettingsDialog dialog = new MultiplayerSettingsDialog();
			dialog.ShowDialog();
			dialog.Close();
		}

		/// <summary>
		/// Called when the user wants to join an existing LAN game.
		/// </summary>
		private void joinLANButton_Click(object sender, EventArgs e)
		{
			// The settings are checked before any folders are created, unlike hosting a PBEM game,
			// which creates the folders first.
			if (MultiplayerSettings.SettingsValidForLAN())
			{
				Armada.CreatePBEMFolders();

				FrontEndBackground background = new FrontEndBackground();
				JoinLANGame joinLAN = new JoinLANGame(background);

				background.AddCenteredControl(joinLAN);
				// The new screen's NextScreen points back to this full-screen control, which lets
				// the flow return here.
				background.NextScreen = FSControl;
				FSControl.GotoScreen(background, false);
			}
			else
			{
				MessageBox.Show(StringDB.LOC[1842], StringDB.LOC[1841]);
			}
		}

		private void continuePBEMButton_Click(object sender, EventArgs e)
		{
			Armada.CreatePBEMFolders();

			try
			{
				LoadMPGameDialog dialog = new LoadMPGameDialog(LoadMPGameDialog.DisplayMode.PBEM);
				DialogResult result = dialog.ShowDialog();
				dialog.Close();

				if (result != DialogResult.OK)
					return;
			}
			catch (Exception)
			{
				return;
			}
		}

		private void hostLANButton_Click(object sender, EventArgs e)
		{
			if (MultiplayerSettings.SettingsValidForLAN())
			{
				Armada.CreatePBEMFolders();

				// Prepare the creation menus for a LAN game.
				StartNewGame(Game.GameType.LAN);
			}
			else
			{
				MessageBox.Show(StringDB.LOC[1842], StringDB.LOC[1841]);
			}
		}

		private void hostPBEMButton_Click(object sender, EventArgs e)
		{
			// Here the folders are created even when the settings later turn out to be invalid.
			Armada.CreatePBEMFolders();

			if (MultiplayerSettings.SettingsValidForPBEM())
			{
				// Prepare the creation menus for a PBEM game.
				StartNewGame(Game.GameType.PBEM);
			}
			else
			{
				MessageBox.Show(StringDB.LOC[1840], StringDB.LOC[1841]);
			}
		}

		/// <summary>
		/// Steps through the process of creating a new game.
		/// </summary>
		private void StartNewGame(Game.GameType gameType)
		{
			FrontEndBackground background = new FrontEndBackground();
			// The game type passed in decides what kind of game the scenario selection goes on to
			// create.
			SelectScenarioControl selScenarioControl =
				new SelectScenarioControl(background, gameType);

			background.AddCenteredControl(selScenarioControl);
			background.NextScreen = FSControl;
			FSControl.GotoScreen(background, false);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);

			Graphics g = e.Graphics;

			// The PBEM Label
			SharedUI.CommonUI.TextStyle labelTextStyle = Descriptor.GetTextStyle("LabelStyle");
			Point labelPos = Descriptor.GetPoint("PBEMLabelPos");
			// The labels are drawn on every paint, since they are not controls.
			g.DrawString(StringDB.LOC[1938], labelTextStyle.font, labelTextStyle.brush, labelPos);

			// The Network Label
			labelPos = Descriptor.GetPoint("NetworkLabelPos");
			g.DrawString(StringDB.LOC[1939], labelTextStyle.font, labelTextStyle.brush, labelPos);
		}
	}
}

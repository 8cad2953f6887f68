/*
 * Builds a modal in-game menu of seven image buttons laid out by the CampaignEscapeMenu
 * descriptor, all sharing one click handler that tells them apart by sender. The constructor
 * disables buttons from global game state. When orders cannot be given, load, save and game
 * options are disabled. LAN disables load and game options. PBEM also disables save, and disables
 * quit when the UI player's email differs from the host's. Return, load and save close the menu
 * with OK and quit closes it with Abort, while the option buttons open their dialog and leave the
 * menu open.
 */
using System;
using System.Windows.Forms;
using Armada2526.SharedUI;
using Cydato.Forms;

namespace Armada2526.CampaignUI
{
	internal class CampaignEscapeMenu : DescriptorDialog
	{
		private ImageButton returnButton, quitButton;
		private ImageButton loadButton, saveButton;
		private ImageButton graphicsButton, soundButton, gameButton;

		public CampaignEscapeMenu()
			: base("CampaignEscapeMenu")
		{
			returnButton = this.Descriptor.CreateButton("ReturnButton");
			returnButton.Location = this.Descriptor.GetPoint("ReturnButtonPos");
			returnButton.ToolTipText = Cydato.StringDB.LOC[263];
			returnButton.Click += new EventHandler(Button_Click);
			this.Controls.Add(returnButton);

			quitButton = this.Descriptor.CreateButton("QuitButton");
			quitButton.Location = this.Descriptor.GetPoint("QuitButtonPos");
			quitButton.ToolTipText = Cydato.StringDB.LOC[264];
			quitButton.Click += new EventHandler(Button_Click);
			this.Controls.Add(quitButton);

			loadButton = this.Descriptor.CreateButton("LoadButton");
			loadButton.Location = this.Descriptor.GetPoint("LoadButtonPos");
			loadButton.ToolTipText = Cydato.StringDB.LOC[265];
			loadButton.Click += new EventHandler(Button_Click);
			// This block mainly swaps the load tooltip to explain the disabled state; the
			// multiplayer block further down disables load again anyway.
			if (CoreGame.Game.MultiplayerType == CoreGame.Game.GameType.PBEM || CoreGame.Game.MultiplayerType == CoreGame.Game.GameType.LAN)
			{
				loadButton.Enabled = false;
				loadButton.ToolTipText = Cydato.StringDB.LOC[1924];//save/load are disabled during multiplayer games
			}
			this.Controls.Add(loadButton);

			saveButton = this.Descriptor.CreateButton("SaveButton");
			saveButton.Location = this.Descriptor.GetPoint("SaveButtonPos");
			saveButton.ToolTipText = Cydato.StringDB.LOC[266];
			saveButton.Click += new EventHandler(Button_Click);
			// Only PBEM disables save here; in LAN, save stays enabled and shows a warning on
			// click instead.
			if (CoreGame.Game.MultiplayerType == CoreGame.Game.GameType.PBEM)
			{
				saveButton.Enabled = false;
				// The PBEM explanation is wrapped at 50 characters before being used as the
				// tooltip.
				string tooltip = TaggedTextRenderer.WrapString(Cydato.StringDB.LOC[1891], 50);
				saveButton.ToolTipText = tooltip; //save/load are disabled during multiplayer games
			}
			this.Controls.Add(saveButton);

			graphicsButton = this.Descriptor.CreateButton("GraphicOptionsButton");
			graphicsButton.Location = this.Descriptor.GetPoint("GraphicOptionsButtonPos");
			graphicsButton.ToolTipText = Cydato.StringDB.LOC[267];
			graphicsButton.Click += new EventHandler(Button_Click);
			this.Controls.Add(graphicsButton);

			soundButton = this.Descriptor.CreateButton("SoundOptionsButton");
			soundButton.Location = this.Descriptor.GetPoint("SoundOptionsButtonPos");
			soundButton.ToolTipText = Cydato.StringDB.LOC[268];
			soundButton.Click += new EventHandler(Button_Click);
			this.Controls.Add(soundButton);

			gameButton = this.Descriptor.CreateButton("GameOptionsButton");
			gameButton.Location = this.Descriptor.GetPoint("GameOptionsButtonPos");
			gameButton.ToolTipText = Cydato.StringDB.LOC[269];
			gameButton.Click += new EventHandler(Button_Click);
			this.Controls.Add(gameButton);

			//disable some buttons if there are no orders that can be given
			if (CoreGame.Game.CanGiveOrders == false)
			{
				loadButton.Enabled = false;
				saveButton.Enabled = false;
				gameButton.Enabled = false;
			}


			// This block and the orders check above only ever set Enabled to false, so a button
			// stays enabled only if neither check disables it.
			if (CoreGame.Game.MultiplayerType == CoreGame.Game.GameType.LAN || CoreGame.Game.MultiplayerType == CoreGame.Game.GameType.PBEM)
			{
				loadButton.Enabled = false; // cannot load in multiplayer
				gameButton.Enabled = false; // no need to mess with game options mid-game
				
				// Only PBEM reaches the host check, and a null UIPlayer skips it and leaves quit
				// enabled.
				if (CoreGame.Game.MultiplayerType == CoreGame.Game.GameType.PBEM)
				{
					// cannot manually save in PBEM
					saveButton.Enabled = false;

					// The game host has the power to create the game in the first place
					// as well as the power to cancel it if the other players drift away
					if (CoreGame.Game.UIPlayer != null &&
						CoreGame.Game.HostEmail != CoreGame.Game.UIPlayer.ContactInfo.EmailAddress)
					{
						// A PBEM player whose email does not match the host's cannot quit from this menu.
						quitButton.Enabled = false;
					}
				}
			}
		}

		private void Button_Click(object sender, EventArgs e)
		{
			if (sender == returnButton)
			{
				// Setting DialogResult on a modal form closes it; the caller tells return from
				// quit by OK versus Abort.
				this.DialogResult = DialogResult.OK;
			}
			else if (sender == quitButton)
			{
				this.DialogResult = DialogResult.Abort;
			}
			else if (sender == loadButton)
			{
				// OK is set before the load dialog opens, so the menu closes with OK whatever
				// happens during loading. Exceptions raised while the load dialog is shown are
				// caught and ignored, and finally closes it either way.
				this.DialogResult = DialogResult.OK;
				SharedUI.LoadGameDialog form = new SharedUI.LoadGameDialog();
				try
				{
					form.ShowDialog();
				}
				catch (Exception)
				{
				}
				finally
				{
					form.Close();
				}
			}
			else if (sender == saveButton)
			{
				// The notice appears only in LAN, when the UI player has at least one pending
				// order. It does not stop the save dialog, which opens next in every case.
				if (CoreGame.Game.MultiplayerType == CoreGame.Game.GameType.LAN && CoreGame.Game.UIPlayer != null)
				{
					// Display a warning if the player has uncommited orders
					System.Collections.Generic.List<CoreGame.Order> orders =
						CoreGame.Order.GetPlayerOrders(CoreGame.Game.UIPlayer);
					if (orders.Count > 0)
					{
						SharedUI.NotificationDialog.ShowModal(
							Cydato.StringDB.LOC[1925],
							Cydato.StringDB.LOC[1926]);
					}
				}
				
				SharedUI.SaveGameDialog form = new SaveGameDialog();
				form.ShowDialog();
				form.Close();
				// OK is set only after the save dialog returns, so the menu closes once saving is
				// done.
				this.DialogResult = DialogResult.OK;
			}
			else if (sender == graphicsButton)
			{
				// The option dialogs leave DialogResult untouched, so the menu stays open after
				// they close.
				SharedUI.GraphicOptionsDialog form = new GraphicOptionsDialog();
				form.ShowDialog();
				form.Close();
			}
			else if (sender == soundButton)
			{
				SharedUI.SoundOptionsDialog form = new SoundOptionsDialog();
				form.ShowDialog();
				form.Close();
			}
			else if (sender == gameButton)
			{
				SharedUI.GameOptionsDialog form = new GameOptionsDialog();
				form.ShowDialog();
				form.Close();
			}
		}

		protected override void OnVisibleChanged(EventArgs e)
		{
			base.OnVisibleChanged(e);
			// The menu is re-centred on its parent every time it becomes visible.
			if (this.Visible) CenterToParent();
		}
	}
}

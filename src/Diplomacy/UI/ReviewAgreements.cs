/*
 * Shows a modal dialog listing the diplomatic obligations between two players and lets the viewing
 * player cancel the ones they gave. OpenForPlayers stores both players, clears the hover and
 * selection state, builds the list and shows the dialog. Hovering highlights only obligations the
 * viewing player gave that can still be cancelled. A left click turns the hovered obligation into
 * the selection and enables the cancel button. Cancelling applies the change, records an order and
 * rebuilds the list; mouseItem and itemSelected are shared by all three handlers.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Cydato;
using Cydato.Forms;
using Armada2526.SharedUI;
using Armada2526.CoreGame;
using static Armada2526.SharedUI.CommonUI;

namespace Armada2526.Diplomacy.UI
{
	internal class ReviewAgreements : ReviewAgreementsBase
	{
		/***********  Operators ************/
		public ReviewAgreements() : base("ReviewAgreementsDialog")
		{
			cancelAgreementButton = Descriptor.CreateButton("CancelAgreementButton");
			cancelAgreementButton.ToolTipText = StringDB.LOC[1599];
			cancelAgreementButton.Click += new EventHandler(cancelAgreementButton_Click);
			cancelAgreementButton.Location = Descriptor.GetPoint("CancelAgreementButtonPos");
			Controls.Add(cancelAgreementButton);

			reviewPanel.MouseItemChanged += new ListViewerPanel.ItemUnderMouseChangeDelegate(reviewPanel_MouseItemChanged);
			reviewPanel.MouseClick += new MouseEventHandler(reviewPanel_MouseClick);
		}

		public void OpenForPlayers(Armada2526.CoreGame.Player p, Armada2526.CoreGame.Player otherPlayer)
		{
			// Both players must be set before CreateItemList and ShowDialog, since building the
			// list and the base class painting both read them.
			player = p;
			other = otherPlayer;

			itemSelected = mouseItem = null;
			cancelAgreementButton.Enabled = false;

			CreateItemList();
			CenterToParent();
			ShowDialog();
		}
		void CreateItemList()
		{
			// The first list holds what the player gives the other side, the second what is owed
			// to the player. Each section gets a header only when it has entries, and the spacer
			// appears only when both do. Example: two given and none owed yields one header
			// followed by two rows.
			List<ObligationBase> player2Other = Game.Diplomacy.GetObligationsTo(player,other);
			List<ObligationBase> other2Player = Game.Diplomacy.GetObligationsOwed(player,other);
			
			List<IViewableListItem> items = new List<IViewableListItem>();
			// show the promises our player has made
			if (player2Other.Count > 0)
			{
				items.Add(new ListViewerPanel.StringItem(StringDB.LOC[1523],agreementHeaderStyle.font,agreementHeaderStyle.color));
				foreach (ObligationBase ob in player2Other)
				{
					items.Add(ob);
				}
			}
			if (other2Player.Count > 0)
			{
				if (player2Other.Count > 0)
				{
					items.Add(new ListViewerPanel.Spacer(10));
				}
				items.Add(new ListViewerPanel.StringItem(StringDB.LOC[1524],agreementHeaderStyle.font,agreementHeaderStyle.color));
				foreach (ObligationBase ob in other2Player)
				{
					items.Add(ob);
				}
			}
			// set the items into the Viewer
			reviewPanel.ItemList = items;
		}

		private void reviewPanel_MouseItemChanged(ListViewerPanel lvp, ListViewerPanel.MouseItemChangeEvent e)
		{
			IViewableListItem vli = reviewPanel.ItemUnderMouse;
			if (vli == mouseItem)
			{
				return;
			}
			// remove the highlight of any old item and reset it
			if (mouseItem != null && mouseItem != itemSelected)
			{
				mouseItem.Highlighted = false;
			}
			if (vli is ObligationBase)
			{
				ObligationBase ob = vli as ObligationBase;
				// Obligations given by someone else or no longer cancellable clear mouseItem, so a
				// click on them does nothing.
				if (ob.Giver == player && ob.CanCancel())
				{
					ob.Highlighted = true;
					mouseItem = ob;
				}
				else
				{
					mouseItem = null;
				}
			}
			else
			{
				mouseItem = null;
			}
			reviewPanel.Refresh();
		}

		private void reviewPanel_MouseClick(object sender, MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Left && mouseItem != null)
			{
				// The previous selection loses its highlight and is redrawn, so only one row shows
				// as selected.
				if (itemSelected != null)
				{
					itemSelected.Highlighted = false;
					reviewPanel.InvalidateList(itemSelected);
				}
				itemSelected = mouseItem;
				cancelAgreementButton.Enabled = true;
			}
		}
		
		protected void cancelAgreementButton_Click(object sender, EventArgs e)
		{
			if (itemSelected == null) return;
			// make the DB changes
			Game.Diplomacy.CancelObligation(itemSelected);
			//order stuff
			Order.AddCancelObligation(itemSelected);

			// The list is rebuilt from Diplomacy after the cancel, then the selection is cleared
			// and the button stays disabled until another pick.
			CreateItemList();
			itemSelected = null;
			cancelAgreementButton.Enabled = false;
		}

		ImageButton cancelAgreementButton;
		
		ObligationBase itemSelected; // item the user has clicked on
		ObligationBase mouseItem; // item the user has the mouse pointer over
	}

}

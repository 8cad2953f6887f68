/*
 * Lets the player choose how many ships to scrap from each of their fleets in one square.
 * PreparePanel must be called before the dialog is shown. It rebuilds the controls, makes a
 * selection list for each fleet that is waiting for orders and not autocontrolled, and attaches a
 * PlusMinus to each ship-type entry. When no fleet qualifies, it shows two message lines instead.
 * Pressing OK destroys the chosen ships and issues one scrap order listing their tags.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Cydato;
using Cydato.Forms;
using Armada2526.CoreTypes;
using Armada2526.CoreGame;
using Armada2526.Campaign;
using Armada2526.SharedUI;

namespace Armada2526.CampaignUI
{
	class DeleteShipsDialog : DescriptorDialog
	{
		protected ShipSelectionPanel shipSelectionPanel = new ShipSelectionPanel();
		
		protected Player player;
		protected SPos pos;
		protected List<ShipSelectionList> masterShipList;

		protected ImageButton okButton;
		protected ImageButton cancelButton;
			
		/// <summary>
		/// The buttons are only created here; PreparePanel adds them after clearing Controls, so
		/// repeated calls do not duplicate them.
		/// </summary>
		public DeleteShipsDialog()
			: base("ScrapShipsDialog")
		{
			okButton = Descriptor.CreateButton("OkButton");
			okButton.Location = Descriptor.GetPoint("OkButtonPos");
			okButton.ToolTipText = StringDB.LOC[379];
			okButton.Click += new EventHandler(okButton_Click);

			cancelButton = Descriptor.CreateButton("CancelButton");
			cancelButton.Location = Descriptor.GetPoint("CancelButtonPos");
			cancelButton.ToolTipText = StringDB.LOC[234];
			cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
		}

		public void PreparePanel(Player p, SPos pos)
		{
			player = p;
			this.pos = pos;

			Controls.Clear();
			Controls.Add(okButton);
			Controls.Add(cancelButton);
			Controls.Add(shipSelectionPanel);
			CreateShipLists();
			// Must follow CreateShipLists, because it walks the list that call builds.
			CreateCustomControls();

			shipSelectionPanel.ShipList = masterShipList;

			if (masterShipList.Count == 0)
			{
				CommonUI.TextStyle style = CommonUI.defaultTextStyle;
				shipSelectionPanel.ItemList.Add(new ListViewerPanel.StringItem(StringDB.LOC[380], style.font, style.color));
				shipSelectionPanel.ItemList.Add(new ListViewerPanel.StringItem(StringDB.LOC[381], style.font, style.color));
				shipSelectionPanel.ItemListChanged();
			}

			CenterToParent();
		}

		protected void CreateCustomControls()
		{
			foreach (ShipSelectionList entry in masterShipList)
			{
				foreach (ShipSelectionList.ShipListEntry sEntry in entry.shipEntries)
				{
					PlusMinus pm = new PlusMinus();
					sEntry.control = pm;
					// The count cannot exceed the number of that type originally listed for the
					// fleet.
					pm.Maximum = sEntry.originalNum;
				}
			}
		}

		protected void CreateShipLists()
		{
			masterShipList = new List<ShipSelectionList>();

			foreach (Fleet f in Fleet.InSquare(player, pos))
			{
				if (f.IsWaitingForOrders() && !f.Autocontrolled)
				{
					ShipSelectionList sl = new ShipSelectionList(f, false, false);
					sl.AddShipsForScrapping(f);
					// Fleets with no scrappable entries are left out, so an empty masterShipList
					// means nothing in the square can be scrapped.
					if (sl.shipEntries.Count > 0)
					{
						masterShipList.Add(sl);
						sl.Expanded = true;
					}
				}
			}
		}

		protected override void OnLayout(LayoutEventArgs levent)
		{
			base.OnLayout(levent);

			Rectangle panelRect = Descriptor.GetArea("ScrollPanel");
			shipSelectionPanel.Size = panelRect.Size;
			shipSelectionPanel.Location = panelRect.Location;
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);

			Graphics g = e.Graphics;
			CommonUI.TextStyle titleStyle = Descriptor.GetTextStyle("TitleStyle");
			RectangleF titleRect = Descriptor.GetAreaF("TitleArea");
			titleRect.Height -= 2;
			g.DrawString(StringDB.LOC[382], titleStyle.font, titleStyle.brush, titleRect, centredFormat);
		}

		void okButton_Click(object sender, System.EventArgs e)
		{
			DeleteShips();
			DialogResult = System.Windows.Forms.DialogResult.OK;
		}

		/// <summary>
		/// For each entry, walks the fleet's linked ship list and destroys up to the chosen number
		/// of ships of that type that carry no cargo. The walk stops early if fewer such ships
		/// exist. The next ship is read before the current one is destroyed, and its order tag is
		/// collected first, so all tags reach the single scrap order.
		/// </summary>
		void DeleteShips()
		{
			List<int> tags = new List<int>();
			foreach (ShipSelectionList sl in masterShipList)
			{
				foreach (ShipSelectionList.ShipListEntry sEntry in sl.shipEntries)
				{
					PlusMinus pm = sEntry.control;
					int toDelete = pm.Value;
					Ship s = sl.fleet.FirstShip;
					while (s != null && toDelete > 0)
					{
						if (s.Type == sEntry.shipType && s.Cargo == null)
						{
							Ship temp = s;
							s = s.NextShip;
							tags.Add(temp.GetOrderTag());
							temp.Destroy();
							toDelete--;
						}
						else
						{
							s = s.NextShip;
						}
					}
				}
			}

			Order.AddScrapShipsOrder(tags);
			Game.MainGamePanel.UpdateListViewContents(false);
		}
	}
}

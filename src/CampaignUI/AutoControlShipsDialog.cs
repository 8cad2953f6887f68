using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Armada2526.CoreGame;
using Armada2526.Campaign;
using Armada2526.SharedUI;
using System.Media;
using Armada2526.HelpAndAdvice;
using Cydato;
using Armada2526.CoreTypes;

namespace Armada2526.CampaignUI
{
	class AutoControlShipsDialog : DescriptorDialog
	{
		protected Player player;
		protected SPos pos;
		protected List<ShipSelectionList> masterShipList;

		protected ImageButton okButton;
		protected ImageButton cancelButton;

		/// <summary>
		/// One panel is kept for the dialog's lifetime and reused by every PreparePanel call.
		/// </summary>
		protected ShipSelectionPanel shipSelectionPanel = new ShipSelectionPanel();

		public AutoControlShipsDialog()
			: base("AutoControlShipsDialog")
		{
			okButton = Descriptor.CreateButton("OkButton");
			okButton.Location = Descriptor.GetPoint("OkButtonPos");
            okButton.ToolTipText = StringDB.LOC[233];
			okButton.Click += new EventHandler(okButton_Click);

			cancelButton = Descriptor.CreateButton("CancelButton");
			cancelButton.Location = Descriptor.GetPoint("CancelButtonPos");
            cancelButton.ToolTipText = StringDB.LOC[234];
			cancelButton.DialogResult = DialogResult.Cancel;
		}

		public void PreparePanel(Player p, SPos pos)
		{
			this.player = p;
			this.pos = pos;

			// Clearing first keeps repeated PreparePanel calls from adding the same controls
			// twice.
			Controls.Clear();
			Controls.Add(okButton);
			Controls.Add(cancelButton);
			Controls.Add(shipSelectionPanel);

			// The lists must exist before CreateCustomControls, which attaches a PlusMinus to each
			// entry.
			CreateShipLists();
			CreateCustomControls();

			shipSelectionPanel.ShipList = masterShipList;

			CenterToParent();
			Advisor.OpenAutoControlDialog(pos);
		}

		/// <summary>
		/// Add the PlusMinuses to the ship entries.
		/// </summary>
		protected void CreateCustomControls()
		{
			foreach (ShipSelectionList ssl in masterShipList)
			{
				foreach (ShipSelectionList.ShipListEntry entry in ssl.shipEntries)
				{
					PlusMinus pm = new PlusMinus();

					entry.control = pm;

					// The maximum is the original number
					pm.Maximum = entry.originalNum;
				}
			}
		}

		/// <summary>
		/// Initialise the ShipSelectionList. Only checks waiting fleets.
		/// </summary>
		protected void CreateShipLists()
		{
			masterShipList = new List<ShipSelectionList>();

			foreach (Fleet f in Fleet.InSquare(player, pos))
			{
				// Only fleets that are waiting for orders and not already autocontrolled are
				// offered.
				if (f.IsWaitingForOrders() && !f.Autocontrolled)
				{
					// Create the list
					ShipSelectionList ssl = new ShipSelectionList(f, false, false);
					ssl.AddShipsForAutoControl(f);

					// If any ships were added, add it to the list.
					if (ssl.shipEntries.Count > 0)
					{
						masterShipList.Add(ssl);
						ssl.Expanded = true;
					}
				}
			}
		}

		protected override void OnLayout(LayoutEventArgs levent)
		{
			base.OnLayout(levent);

			Rectangle r = Descriptor.GetArea("ScrollPanel");
			shipSelectionPanel.Size = r.Size;
			shipSelectionPanel.Location = r.Location;
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);

			Graphics g = e.Graphics;
			CommonUI.TextStyle style = Descriptor.GetTextStyle("TitleStyle");
			RectangleF r = Descriptor.GetAreaF("TitleArea");
			r.Height -= 2;
			g.DrawString(StringDB.LOC[235], style.font, style.brush, r, centredFormat);
		}

		#region Closure

		private void okButton_Click(object sender, EventArgs e)
		{
			SetControlledShips();

			DialogResult = DialogResult.OK;
		}

		private void SetControlledShips()
		{
			List<Ship> allShips = new List<Ship>();

			foreach (ShipSelectionList ssl in masterShipList)
			{
				foreach (ShipSelectionList.ShipListEntry sle in ssl.shipEntries)
				{
					PlusMinus pm = sle.control;
					int remainingAmount = pm.Value;
					
					// Loop over ships
					Ship s = ssl.fleet.FirstShip;

					// This walks the fleet's linked ship chain and takes up to the chosen count of
					// cargo-free ships of the entry's type. If fewer match, fewer are taken and
					// the rest of the count is ignored.
					while (s != null && remainingAmount > 0)
					{
						// Now see if it's the right type
						if (s.Type == sle.shipType && (s.Cargo==null))
						{
							// It is!
							allShips.Add(s);
							s = s.NextShip;
							remainingAmount--;
						}
						else
							s = s.NextShip;
					}
				}
			}

            // Make into a list
            List<Ship> shipsToBeAuto = new List<Ship>();

            // Create a List of ints for an order
            List<int> orderShipList = new List<int>();


            // Now go through that List and make the ships auto controlled.
            // Easy.
            foreach (Ship s in allShips)
            {
                // Ships already under auto control are skipped, so they get no second order or
                // transport assignment. Each ship leaves its fleet before the flag changes and is
                // reassigned after it.
                if (s.AutoControlled == false)
                {
                    s.Fleet.RemoveShip(s);
                    s.AutoControlled = true;
                    Fleet.AssignToFleet(s);

                    // We also need to create the auto control order.
                    shipsToBeAuto.Add(s);
                    orderShipList.Add(s.GetOrderTag());
                }
            }

            // Create the order here
            Order.AddAutoControlShipsOrder(orderShipList, true);

            // Inform the AI of the changed ships here
            if (shipsToBeAuto.Count > 0)
                Game.UIPlayer.AIPlayer.PopulationManager.ImmediateAssignTransports(shipsToBeAuto);

            // Fleets are combined only after every ship has been reassigned, so one pass merges
            // all of them.
            Fleet.CombineFleets(pos);

            // Go through the fleets that are in square - fix their paths if need be.
            foreach (Fleet f in Fleet.InSquare(Game.UIPlayer, pos))
            {
                // Only autocontrolled fleets that lack a path and are away from their destination
                // get a new path. Every fleet's drawn path is refreshed anyway.
                if (f.Path == null && f.Autocontrolled && f.Pos != f.Destination)
                    f.SetPath();
				Game.MainGamePanel.sMapViewer.UpdateFleetPath(f);
            }
			// This runs after the loop so paths of fleets emptied by the merge are dropped.
			Game.MainGamePanel.sMapViewer.RemoveUnneededFleetPaths();
            Game.MainGamePanel.UpdateListViewContents(false);
        }

		#endregion
	}
}

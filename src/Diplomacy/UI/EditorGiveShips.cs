/*
 * Edits a diplomacy offer item in which the giver hands over ships at one map square. The
 * constructor collects the giver's fleets at that square that are waiting for orders, groups their
 * ships into selection entries and gives each entry a plus/minus counter, preset from the ship
 * list passed in. GetItemInstance turns the counter values back into real ships drawn from the
 * same pool.
 */
using System;
using System.Collections.Generic;

using System.Windows.Forms;

using static Cydato.StringDB;
using Cydato.Forms;
using static Armada2526.DataManager;

using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.Campaign;
using Armada2526.CampaignUI;
using Armada2526.SharedUI;

namespace Armada2526.Diplomacy.UI
{
	class EditorGiveShips : ItemEditorDlgBase
	{
		
		SPos Pos;
		List<Ship> Ships;
		
		/// <summary>
		/// ships holds ships that are already part of the offer. They only preset the counters and
		/// are not added to the pool.
		/// </summary>
		public EditorGiveShips(Negotiation neg, bool asDemand, SPos pos, List<Ship> ships)
			: base(neg, asDemand, "EditorGiveShips",String.Empty)
		{
			Pos = pos;
			Ships = ships;

			shipPanel = new ShipSelectionPanel();

			System.Drawing.Rectangle r = Descriptor.GetArea( "ShipPanelArea" );
			shipPanel.Bounds = r;

			CreateShipList();
			
			Controls.Add(shipPanel);
		}

		/// <summary>
		/// Takes up to the counter's value of matching ships for each entry. Each ship taken is
		/// removed from selectableShips, so no later entry can use it again. Returns null when no
		/// ship is chosen.
		/// </summary>
		public override OfferItemInstance GetItemInstance()
		{
			List<Ship> ships = new List<Ship>();

			foreach(ShipSelectionList.ShipListEntry se in shipList.shipEntries)
			{
				for(int i = se.control.Value; i > 0; i--)
				{
					Ship full = selectableShips.Find(x=>se.CanAddToEntry(x));
					// Stops early when there are fewer matching ships left than the counter asks
					// for.
					if( full == null )
						break;
					ships.Add(full);
					selectableShips.Remove(full);
				}
			}

			if(ships.Count == 0)
				return null;
			
			return new InstanceGiveShips(ships, Pos, Giver, Receiver);
		}

		void CreateShipList()
		{
			shipList = new ShipSelectionList(Giver, false);

			selectableShips = new List<Ship>();

			// Only fleets waiting for orders add ships, so ships that are moving or busy can't be
			// offered.
			foreach(Fleet fleet in Fleet.InSquare(Giver, Pos))
				if(fleet.IsWaitingForOrders())
				{
					shipList.AddShipsFromFleet(fleet, false);
					foreach(Ship sp in fleet)
						selectableShips.Add(sp);
				}

			foreach(ShipSelectionList.ShipListEntry se in shipList.shipEntries)
			{
				PlusMinus pm = new PlusMinus();
				se.control = pm;
				pm.ValueChanged += new EventHandler(pm_ValueChanged);
				// The counter's ceiling is the number of ships the entry was built with.
				se.control.Maximum = se.originalNum;

				// The preset counts ships from the existing offer that fit this entry. For
				// example, two matching ships in Ships set the counter to 2.
				int num = 0;
				foreach(Ship ship in Ships)
					if(se.CanAddToEntry(ship))
						num++;
				se.control.Value = num;
			}

			shipList.Expanded = true;
			List<IViewableListItem> list = new List<IViewableListItem>(1);
			list.Add(shipList);
			shipPanel.ItemList = list;
		}

		void pm_ValueChanged(object sender, EventArgs e)
		{
		}

		ShipSelectionPanel shipPanel;
		ShipSelectionList shipList;
		List<Ship > selectableShips;
	}
}

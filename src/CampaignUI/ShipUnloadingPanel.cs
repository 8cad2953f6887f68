/*
 * A panel for choosing how many ships from each fleet entry to unload at a colony, which then
 * sends one unload order. UnloadShips prepares the base panel and then builds a list that pairs
 * each ship entry with a Colony.UnloadOption. Each time a PlusMinus value changes, the colony
 * recomputes the maximum for every entry. Clicking OK unloads the selected number of ships from
 * each entry, collects their order tags and adds a single unload order.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.SharedUI;

namespace Armada2526.CampaignUI
{
    /// <summary>
    /// Summary description for ShipUnloadingPanel.
    /// </summary>
    class ShipUnloadingPanel : LoadUnloadBase
	{
        /// <summary>
        /// Links a ship list entry to the colony-side unload option that mirrors the entry's cargo
        /// and its current selection.
        /// </summary>
        private class UnloadPanelInfo
        {
            public ShipSelectionList.ShipListEntry se;
            public Colony.UnloadOption ul;

            public UnloadPanelInfo(ShipSelectionList.ShipListEntry sl, Colony.UnloadOption cul)
            {
                se = sl;
                ul = cul;
                ul.item = se.cargo;
                // The maximum starts at 0 so that it only holds what the colony fills in.
                ul.maximum = 0;
                if (se.control != null)
                    ul.selected = se.control.Value;
            }
        }
        private List<UnloadPanelInfo> unloadList;
        /// <summary>
        /// Holds the same UnloadOption objects as unloadList, in the same order, so the colony
        /// updates the options the panel reads back.
        /// </summary>
        private List<Colony.UnloadOption> unloadOptionList;

		public ShipUnloadingPanel() :
            base()
        {
			this.okButton.Click += new System.EventHandler(this.okButton_Click);
		}

		public void UnloadShips(Player p, SPos pos)
		{
			// Must run before CreateUnloadingList, which reads masterShipList.
			PreparePanel(p, pos);
			CreateUnloadingList();
		}

		protected override void CreateShipLists()
		{
			CreateShipLists(false);
		}


        protected override void CreateCustomControls()
        {
            foreach (ShipSelectionList ssl in masterShipList)
            {
                foreach (ShipSelectionList.ShipListEntry se in ssl.shipEntries)
                {
                    PlusMinus pm = new PlusMinus();
                    // Each entry gets its own PlusMinus, and any change to it recomputes every
                    // entry's maximum.
                    se.control = pm;
                    pm.ValueChanged += new EventHandler(pm_ValueChanged);
                }
            }
        }

        private void okButton_Click(object sender, System.EventArgs e)
		{
            // Ships are unloaded before DialogResult is set.
            UnloadShips();
			this.DialogResult = DialogResult.OK;
		}

		private void UnloadShips()
		{
			List<int> tagList = new List<int>();
			Colony m = Colony.GetColonyAt(this.pos);

			foreach (ShipSelectionList ssl in masterShipList)
			{
				foreach (ShipSelectionList.ShipListEntry se in ssl.shipEntries)
				{
					Ship ship = ssl.fleet.FirstShip;
					// The scan restarts at the fleet's first ship for each entry and takes ships
					// that CanAddToEntry accepts until the control's count is used up or the fleet
					// ends. With a count of 2, the first two accepted ships are unloaded.
					for (int shipCount = se.control.Value; ship != null && shipCount > 0; ship = ship.NextShip)
					{
						if (se.CanAddToEntry(ship) == true)
						{
							tagList.Add(ship.GetOrderTag());
							m.UnoadShip(ship);
							shipCount--;
						}
					}
				}
			}

			// A single order covers every tagged ship, even when the tag list is empty.
			Order.AddUnloadOrder(m.Pos, tagList);
		}

		private void CreateUnloadingList()
		{
            this.unloadList = new List<UnloadPanelInfo>();
            this.unloadOptionList = new List<Colony.UnloadOption>();
            foreach (ShipSelectionList ssl in masterShipList)
            {
                foreach (ShipSelectionList.ShipListEntry se in ssl.shipEntries)
                {
                    Colony.UnloadOption x = new Colony.UnloadOption();
                    unloadOptionList.Add(x);
                    UnloadPanelInfo uinfo = new UnloadPanelInfo(se, x);
                    unloadList.Add(uinfo);
                }
            }
            this.SetUnloadMaximums();
		}

		private void pm_ValueChanged(object sender, EventArgs e)
		{
            this.SetUnloadMaximums();
        }

        private void SetUnloadMaximums()
        {
            // update selected
            foreach (UnloadPanelInfo uinfo in unloadList)
            {
                if(uinfo.se.control != null)
                    uinfo.ul.selected = uinfo.se.control.Value;
            }
            // grab max
            Colony c = Colony.GetColonyAt(this.pos);
            c.SetUnloadMaximums(this.unloadOptionList);
            // update ui            
            foreach (UnloadPanelInfo uinfo in unloadList)
            {
                // For example, if the colony reports 3, the selection is 2 and originalNum is 4,
                // then min(5, 4) gives 4.
                int max = Math.Min(uinfo.ul.maximum + uinfo.ul.selected, uinfo.se.originalNum);
                uinfo.se.control.Maximum = max;                
            }
        }

		protected override string PanelTitle
		{
			get { return Cydato.StringDB.LOC[395]; }
		}
	}
}

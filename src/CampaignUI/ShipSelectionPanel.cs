using System;
using System.Collections.Generic;
using System.Drawing;
using Armada2526.SharedUI;
using Cydato.Forms;

namespace Armada2526.CampaignUI
{
    /// <summary>
    /// Scrolling list of ShipSelectionLists (fleets with their ship entries) over the background
    /// of the panel holding it. Opening or closing one of the lists re-lays the whole panel.
    /// </summary>
    class ShipSelectionPanel : ListViewerPanel
    {
        List<ShipSelectionList> shipList;

        public ShipSelectionPanel()
            : base(new ArmadaVScrollBar())
        {
            BackColor = Color.Transparent;
        }

        /// <summary>
        /// Shows the given lists, in order, skipping empty slots. The item list is a new list, so
        /// lines added to ItemList afterwards do not change the caller's list.
        /// </summary>
        public List<ShipSelectionList> ShipList
        {
            get { return shipList; }
            set
            {
                if (shipList != null)
                {
                    foreach (ShipSelectionList sl in shipList)
                    {
                        if (sl != null)
                            sl.ExpansianChanged -= new EventHandler(shipList_ExpansianChanged);
                    }
                }
                shipList = value;
                List<IViewableListItem> items = new List<IViewableListItem>();
                if (shipList != null)
                {
                    foreach (ShipSelectionList sl in shipList)
                    {
                        if (sl == null)
                            continue;
                        sl.ExpansianChanged += new EventHandler(shipList_ExpansianChanged);
                        items.Add(sl);
                    }
                }
                ItemList = items;
            }
        }

        void shipList_ExpansianChanged(object sender, EventArgs e)
        {
            ItemListChanged();
        }
    }
}

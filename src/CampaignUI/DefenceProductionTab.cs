/*
 * A production tab titled "Defences" that lists only the defence items the chosen colony can
 * build, and accepts only production queues that can produce defence items.
 */
using System.Collections.Generic;
using System.Windows.Forms;

using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Cydato;
using Armada2526.SharedUI;
using Armada2526.Campaign;

namespace Armada2526.CampaignUI {
    class DefenceProductionTab : ProductionTabBase {
        public DefenceProductionTab() {
            Text = "Defences";
        }

        /// <summary>
        /// Keeps the colony before building the list from its defence items.
        /// </summary>
        public override void OpenForColony(Colony c) {
            colony = c;
            List<ProductionItem> pl = c.GetConstructableItems(ProductionItem.ProductionCategory.Defence);
            CreateItemList(pl);
        }

        internal override bool CanUseProductionQueue(ProductionQueue pq) {
            return pq.CanProduce(ProductionItem.ProductionCategory.Defence);
        }

    }
}

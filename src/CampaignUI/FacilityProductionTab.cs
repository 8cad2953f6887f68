/*
 * Production tab titled Facilities that, when opened for a colony, records that colony and fills
 * its item list with the facility-category items the colony can construct; it accepts a production
 * queue only when that queue can produce facilities.
 */
using SlimDX;
using SlimDX.Direct3D9;
using DrawingPoint = System.Drawing.Point;
using DrawingRectangle = System.Drawing.Rectangle;

using Armada2526.Campaign;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.SharedUI;

namespace Armada2526.CampaignUI
{
    class FacilityProductionTab : ProductionTabBase
    {
        public FacilityProductionTab()
        {
            Text = "Facilities";
        }

        public override void OpenForColony(Colony c)
        {
            colony = c;
            CreateItemList(c.GetConstructableItems(
                ProductionItem.ProductionCategory.Facility));
        }

        internal override bool CanUseProductionQueue(ProductionQueue pq)
        {
            return pq.CanProduce(ProductionItem.ProductionCategory.Facility);
        }
    }
}

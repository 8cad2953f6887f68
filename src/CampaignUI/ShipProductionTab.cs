/*
 * Production tab limited to ships: it lists the colony's constructable ship items and accepts only
 * production queues that can produce ships, while everything else comes from ProductionTabBase.
 */
#region Using Directives

using System.Windows.Forms;

using Cydato;
using Armada2526.CoreTypes;
using Armada2526.Campaign;
using Armada2526.CoreGame;

#endregion

namespace Armada2526.CampaignUI
{
  class ShipProductionTab : ProductionTabBase
  {
    public ShipProductionTab()
      : base()
    {
      Text = "Ships";
    }

    public override void OpenForColony(Colony c)
    {
      colony = c;
      CreateItemList(c.GetConstructableItems(ProductionItem.ProductionCategory.Ship));
    }

    internal override bool CanUseProductionQueue(ProductionQueue pq)
    {
      return pq.CanProduce(ProductionItem.ProductionCategory.Ship);
    }
  }
}

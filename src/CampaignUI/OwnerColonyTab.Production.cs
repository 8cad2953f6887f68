/*
 * A scrolling grid of production icons for one production queue. InitForQueue gathers every item
 * that the queue's facility, its colony and the queue itself allow, and sorts them by cost.
 * CreateItemList wraps each item with its local price, whether it is enabled, a reason when it is
 * not, and whether the player can afford it. LayoutItems splits these wrappers into fixed-height
 * rows that the base list viewer scrolls and paints. Hit testing through GetItemAtPoint drives the
 * rich tooltip, which lists price, build time, upkeep and the reason an item is greyed out.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.Campaign;
using Armada2526.SharedUI;
using Cydato;
using Cydato.Forms;

namespace Armada2526.CampaignUI
{
    class ProductionItemPanel : DescriptorScrollPanel, IAutoToolTip
    {
		public ProductionItemPanel() : base("OwnerColonyTab\\ProductionModePanel\\ProductionPanel")
		{
            ToolTipText = "Left click on an icon\nto produce it";
			// The two badge bitmaps are static, so they are loaded on the first construction and
			// shared by every later panel.
			if(cantAffordBM == null)
			{
				cantAffordBM = Armada.imageManager.LoadFile(@"Art\UI\NoMoneyIcon.png");
				upgradeBM = Armada.imageManager.LoadFile(@"Art\UI\Upgrade.png");
			}
			ScrollBarSeparation = 2;
		}
		
		public ProductionQueueViewer Viewer
		{get; private set;}

		public ProductionQueue Queue
		{get; private set;}
		
		public Colony Colony
		{get; private set;}
		
		/// <summary>
		/// Current wrapped items in display order; InitForQueue rebuilds this list and LayoutItems
		/// reads it.
		/// </summary>
		protected List<ProductionPanelItem> items = new List<ProductionPanelItem>();
        
		public class ProductionPanelItem
        {
            public ProductionItem item;
            public int price;
            public bool enabled;
			public string toolTipText;
			public bool canAfford;

			/// <summary>
			/// Value comparison over every displayed field. CompareItems uses it to tell whether a
			/// rebuilt list would look different from the current one.
			/// </summary>
			public override bool Equals(object obj)
			{
				if(obj == null || obj.GetType() != typeof(ProductionPanelItem)) return false;
				
				ProductionPanelItem p = obj as ProductionPanelItem;
				if(item != p.item ||
				   price != p.price ||
				   enabled != p.enabled ||
				   canAfford != p.canAfford ||
				   toolTipText != p.toolTipText) return false;
				
				return true;
			}
			public override int GetHashCode()
			{
				return base.GetHashCode();
			}
			
			public void Paint(Graphics g, Point p)
			{
				// Disabled items are drawn in greyscale but keep their badges.
				if(enabled) g.DrawImage(item.ProductionIcon, p);
				else UIHelper.DrawImageGreyscale(g,item.ProductionIcon, p);
				
				// Facility types that carry upgrades get the upgrade badge at the icon's
				// bottom-left corner.
				if(item as FacilityType != null && (item as FacilityType).Upgrades != null)
				{
					Point upgradeP = new Point(p.X, p.Y + iconHeight - upgradeBM.Height);
					g.DrawImageUnscaled(upgradeBM, upgradeP);
				}
				
				if(!canAfford)
				{
					// The no-money badge sits at the bottom-right corner. For example, a 16×16
					// badge on the 64×56 icon cell is drawn at offset (48, 40).
					Point grayoutP = new Point(p.X + iconWidth - cantAffordBM.Width,  p.Y + iconHeight - cantAffordBM.Height);
					g.DrawImageUnscaled(cantAffordBM, grayoutP);
				}
			}
        }
		
		

		protected string noItemText = "";

		/// <summary>
		/// With reInit true, the candidate list is rebuilt from the previously stored Queue and
		/// Colony rather than from pqv. When it matches the current list item for item, the call
		/// returns early and nothing is stored or redrawn. With reInit false, the Queue and Colony
		/// must come from pqv, so the first call has to pass false.
		/// </summary>
		public void InitForQueue(ProductionQueueViewer pqv, bool reInit)
		{
			if(reInit)
			{
				List<ProductionItem> pil1 = GetProducableItems();
				if(CompareItems(CreateItemList(pil1), items))
				{
					//No Change
					return;
				}
			}

			Viewer = pqv;
			Queue = pqv.Queue;
			Colony = Queue.Facility.Colony;
			List<ProductionItem> pil = GetProducableItems();
            items = CreateItemList(pil);
			// The old rows are dropped before layout so that no stale rows are shown while
			// LayoutItems builds new ones.
			ItemList = new List<IViewableListItem>();
			LayoutItems();
			this.Invalidate();
		}
		
		protected List<ProductionPanelItem> CreateItemList(List<ProductionItem> pil)
		{
			List<ProductionPanelItem> ppl = new List<ProductionPanelItem>();
			foreach(ProductionItem pi in pil)
			{
				ProductionPanelItem ppi = new ProductionPanelItem();
				ppi.item = pi;
				// Price comes from the colony, so it can differ from the item's base
				// ConstructionCost. ColorPrice shows that difference in the tooltip.
				ppi.price = Colony.CostToProduce(pi);
				ppi.enabled = true;
				if(pi.Category == ProductionItem.ProductionCategory.Facility)
				{
					FacilityType ft = pi as FacilityType;

					// Facility types with upgrades skip the slot checks, so only new buildings are
					// limited by space.
					if(ft.Upgrades == null)
					{
						if(!Colony.SpaceToAddFacility(true))
                    	{
                    	    ppi.enabled = false;
                    	    // Reaching the rule maximum means no building can ever be added. Below
                    	    // that maximum, the colony's current slot count is what limits it, so
                    	    // the message points to population instead.
                    	    if(Colony.NumFacilitySlots == Rules.MaxFacilitiesPerColony) ppi.toolTipText = "No more buildings may be added";
                    	    else ppi.toolTipText = "No space for more buildings\nIncrease the population";
                    	}
                    	else if(ft.DoesProduction && !Colony.SpaceToAddProductionBuilding(true))
                    	{
                    	    ppi.enabled = false;
                    	    ppi.toolTipText = "No space for more production buildings";
                    	}
                	}
				}
				if(pi.Category == ProductionItem.ProductionCategory.Defence)
				{
					if(!Colony.CanAddDefence(true))
					{
                    	    ppi.enabled = false;
                    	    ppi.toolTipText = "No more defenses may be added";
                    }
				}
				if(pi.Category == ProductionItem.ProductionCategory.GroundUnit)
				{
					if(!Colony.CanAddGroundUnit(true))
					{
                    	    ppi.enabled = false;
                    	    ppi.toolTipText = "No more ground units may be added";
                    }
				}
				
				// Affordability is worked out separately from enabled, so a disabled item can also
				// carry the no-money badge.
				ppi.canAfford = Game.UIPlayer.CanAfford(ppi.price);

                ppl.Add(ppi);
			}
			return ppl;
		}
		
		/// <summary>
		/// The comparison depends on order: the same items in a different order count as a change.
		/// </summary>
		private bool CompareItems(List<ProductionPanelItem> items1, List<ProductionPanelItem> items2)
		{
			if(items1.Count != items2.Count) return false;
			if(items1.Count == 0) return true;
			
			for(int i = 0; i < items1.Count; ++i)
			{
				if(!items1[i].Equals(items2[i])) return false;
			}
			return true;
		}
		
		/// <summary>
		/// Items fill rows left to right, iconsPerRow to a row. For example, a 200-pixel inner
		/// width gives 200 / 64 = 3 per row, so 7 items become rows of 3, 3 and 1. A width under 64
		/// gives 0, which starts a new row for every item.
		/// </summary>
		public void LayoutItems()
		{
			itemRows = new List<ItemRow>();
			List<IViewableListItem> itemList = new List<IViewableListItem>();
			
			
			int innerRectangleWidth = this.innerRectangle.Width;
			int iconsPerRow = innerRectangleWidth / iconWidth;
			
			ItemRow row = null;
			foreach(ProductionPanelItem ppi in items)
			{
				if(row == null || row.Items.Count >= iconsPerRow)
				{
					row = new ItemRow();
					itemRows.Add(row);
					itemList.Add(row);
				}
				
				row.Add(ppi);
			}
			ItemList = itemList;
			// Assigning ItemList can change the inner width, for example when a scroll bar
			// appears. In that case the layout is redone, and it stops once the width stays the
			// same.
			if(innerRectangleWidth != this.innerRectangle.Width) LayoutItems();
		}
		
		List<ItemRow> itemRows = new List<ItemRow>();
		
		/// <summary>
		/// One horizontal strip of icons that works as a single list entry for the scroll viewer.
		/// It has no child controls and always has the height of one icon.
		/// </summary>
		class ItemRow : IViewableListItem
		{
			public void Add(ProductionPanelItem ppi)
			{
				Items.Add(ppi);
			}
			
			public List<ProductionPanelItem> Items = new List<ProductionPanelItem>();
			
			#region IViewableListItem Members

			public int Height
			{
				get {return iconHeight;}
			}

			public IEnumerable<Control> Controls
			{
				get {return null;}
			}

			public void PositionControls(Rectangle r)
			{
			}

			public void Paint(Graphics g, Rectangle r)
			{
				for(int i = 0; i < Items.Count; ++i)
				{
					// Icons are placed at fixed iconWidth steps from the row's left edge, the same
					// steps GetItemAtPoint divides by.
					Items[i].Paint(g, new Point(r.X + i * iconWidth, r.Y));
				}
			}

			#endregion
		}
		
		/// <summary>
		/// The row comes from ItemUnderMouse, so p.Y is ignored and p must be the current mouse
		/// position. The column is p.X / iconWidth; for example, X = 130 gives index 2. Empty space
		/// beyond the last icon in the row returns null.
		/// </summary>
		public ProductionPanelItem GetItemAtPoint(Point p)
		{
			ItemRow row = ItemUnderMouse as ItemRow;
			if(row == null) return null;
			
			int iconIndex = p.X / iconWidth;
			if(iconIndex >= row.Items.Count) return null;
			
			return row.Items[iconIndex];
		}

		public const int iconWidth = 64;
		public const int iconHeight = 56;
		static Bitmap cantAffordBM;
		static Bitmap upgradeBM;

		
		protected override void OnLayout(LayoutEventArgs levent)
		{
		    
		    base.OnLayout (levent);
		}

		protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
			Graphics g = e.Graphics;

            // When there is nothing to produce, noItemText is drawn inside the client area, inset
            // by 10 pixels on each side.
            if(items.Count == 0)
            {
                RectangleF r = new RectangleF(PointF.Empty, this.ClientSize);
                r.Inflate(-10, -10);
                g.DrawString(noItemText, CommonUI.PanelTxt.font, CommonUI.PanelTxt.brush, r);
            }
        }
		
		/// <summary>
		/// Each category is only considered when the facility's level for the matching capability
		/// is 0 or higher. An item must then pass both the colony check and the queue check.
		/// </summary>
		private List<ProductionItem> GetProducableItems()
		{
			List<ProductionItem> pi = new List<ProductionItem>();
			Facility f = Queue.Facility;
            if(f.CapabilityLevel(CapabilityType.ProduceFacilities) >= 0)
			{
			foreach(FacilityType ft in FacilityType.Types)
			{
				if(Colony.CanProduceFacility(ft))
				{
					if(Queue.CanProduce(ft))
					{
					    pi.Add(ft);
					}
				}
			}
			}
            if (f.CapabilityLevel(CapabilityType.ProduceShips) >= 0)
			foreach(ShipType st in ShipType.Types)
			{
				if(Colony.CanProduce(st))
				{
					if(Queue.CanProduce(st))
					{
					    pi.Add(st);
					}
				}
			}
            if (f.CapabilityLevel(CapabilityType.ProduceDefences) >= 0)
			foreach(DefenceType dt in DefenceType.Types)
			{
				if(Colony.CanProduce(dt))
				{
					if(Queue.CanProduce(dt))
					{
					    pi.Add(dt);
					}
				}
			}
            if (f.CapabilityLevel(CapabilityType.ProduceGroundUnits) >= 0)
			foreach(GroundUnitType gt in GroundUnitType.Types)
			{
				if(Colony.CanProduce(gt))
				{
					if(Queue.CanProduce(gt))
					{
						pi.Add(gt);
					}
				}
			}
			// The comparison result is negated, so the most expensive items come first.
			pi.Sort(delegate(ProductionItem x, ProductionItem y)
			                      {return -Comparer<int>.Default.Compare(x.ConstructionCost, y.ConstructionCost);});
			return pi;
		}
		
        #region IAutoToolTip Members

		string _toolTipText;
        public override string ToolTipText
        {
        	// The tooltip is built fresh from the cursor position each time it is read. When the
        	// cursor is not over an icon, the stored text set in the constructor is returned.
        	get
        	{
    			Point p1 = this.PointToClient(Cursor.Position);
	        		
                ProductionPanelItem ppi = GetItemAtPoint(p1);

                if(ppi != null)
                {
                    string header = ppi.item.Name;
                    // Each localized label opens a bold span that the literal "</B>" closes after
                    // the value.
                    string body = Cydato.StringDB.LOC[547] + ColorPrice(ppi.price, ppi.item.ConstructionCost) + "</B>"
                        + Cydato.StringDB.LOC[548] + ppi.item.ConstructionTime + "</B>"
                        + Cydato.StringDB.LOC[549] + Colony.Upkeep(ppi.item) + "</B>";

                    // The population line is only added for items that use population to build.
                    if(ppi.item.ConstructionPopulation != 0) body += Cydato.StringDB.LOC[550] + ppi.item.ConstructionPopulation + "</B>";

                    if(ppi.item as FacilityType != null)
                    {
                        FacilityType ft = ppi.item as FacilityType;
                        body += "\n" + ft.SpecialAbilitiesToolTip(Colony, false);
                    }

                    body += "\n" + ppi.item.Description;

                    string footer = "";
                    // Footer priority: a disabled item shows its reason, an enabled item it can't
                    // afford shows the no-money text, and any other item shows the default footer.
                    if(ppi.enabled) footer = Cydato.StringDB.LOC[551];
                    if(!ppi.enabled) footer = ppi.toolTipText;
                    else if(!ppi.canAfford) footer = Cydato.StringDB.LOC[552];
                    
                    return CommonUI.FormatToolTip(header, body, footer);
                }
                return _toolTipText;
            }
            set
            {
                _toolTipText = value;
            }
        }
        #endregion

		/// <summary>
		/// The cost is wrapped in warning tags when it is above the reference and in good tags when
		/// it is below. For example, 120 against 100 is shown as a warning and 80 against 100 as
		/// good; an equal cost is left plain.
		/// </summary>
		public static string ColorPrice(int cost, int referenceCost)
		{
			if(cost == referenceCost) return cost.ToString();
			if(cost > referenceCost) return string.Concat(CommonUI.TagWarnOpen, cost, CommonUI.TagWarnClose);
			return string.Concat(CommonUI.TagGoodOpen, cost, CommonUI.TagGoodClose);
		}
    }
}

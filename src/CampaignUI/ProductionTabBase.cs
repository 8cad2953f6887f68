/*
 * Shows a colony's production choices as a grid of icons on a tab page. A subclass's OpenForColony
 * must set the colony field before it calls CreateItemList, because the item list and the help
 * text are both built from that colony. CreateItemList turns each ProductionItem into a cell with
 * a price, an enabled flag and a reason text, then picks the empty-grid message. LayoutItems gives
 * each cell a grid position on every layout pass. OnPaint draws the cells with greyscale and badge
 * overlays, and the ToolTipText getter hit-tests the cursor against the same cells.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using Cydato;
using Cydato.Forms;
using Armada2526.CoreTypes;
using Armada2526.CoreGame;
using Armada2526.Campaign;
using Armada2526.SharedUI;

namespace Armada2526.CampaignUI
{
	abstract class ProductionTabBase : TabPage, IAutoToolTip
	{
		/// <summary>
		/// One grid cell: pos is written by LayoutItems, price and enabled by CreateItemList, and
		/// toolTipText holds the reason shown when the cell is disabled.
		/// </summary>
		public class ProductionTabItem
		{
            public ProductionItem item;
            public Point pos;
            public int price;
            public bool enabled;
            public string toolTipText;
        }

		/// <summary>
		/// The client area inset by one pixel on each side; LayoutItems starts the first row at its
		/// corner.
		/// </summary>
		protected Rectangle innerRectangle = Rectangle.Empty;
		/// <summary>
		/// List order is grid order, and also decides which cell GetItemAtPoint returns first.
		/// </summary>
		protected List<ProductionTabItem> items = new List<ProductionTabItem>(100);
		/// <summary>
		/// Drawn only when items is empty; CreateHelpText sets it after every rebuild.
		/// </summary>
		protected string noItemText = "";
		/// <summary>
		/// Cell size used for layout, hit testing and badge placement; icons themselves are drawn
		/// at their own size.
		/// </summary>
		protected Size iconSize = new Size(64, 56);
		protected Colony colony;
		protected Bitmap cantAffordBM;
		protected Bitmap upgradeBM;
        String _toolTipText;
		public ProductionTabBase()
		{
			BorderStyle = BorderStyle.None;
			BackgroundImage = Armada.imageManager.LoadFile(CommonUI.BigPanelBackgroundImage);
			BackgroundImageLayout = ImageLayout.Center;
			SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
			SetStyle(ControlStyles.AllPaintingInWmPaint, true);
			UpdateStyles();
			ToolTipText = StringDB.LOC[572];
            // Computed here as well, so innerRectangle is not Empty before the first resize event.
            SetInnerRectangle();
			cantAffordBM = Armada.imageManager.LoadFile(@"Art\UI\NoMoneyIcon.png");
			upgradeBM = Armada.imageManager.LoadFile(@"Art\UI\Upgrade.png");
		}

		/// <summary>
		/// Implementations must assign colony before calling CreateItemList or CreateHelpText,
		/// since both read it.
		/// </summary>
		public abstract void OpenForColony(Colony c);

		protected override void OnResize(EventArgs eventargs)
		{
			SetInnerRectangle();
			base.OnResize(eventargs);
		}

        protected void SetInnerRectangle()
        {
            // For example, a 200x100 client area gives (1,1,198,98).
            innerRectangle = ClientRectangle;
            innerRectangle.X += 1;
            innerRectangle.Width -= 2;
            innerRectangle.Y += 1;
            innerRectangle.Height -= 2;
        }

		protected override void OnLayout(System.Windows.Forms.LayoutEventArgs levent)
		{
			// Only positions are recomputed here; nothing is invalidated, so a repaint must come
			// from elsewhere.
			base.OnLayout(levent);
			LayoutItems();
		}
		
		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			// Each cell is drawn as the icon, then the upgrade badge at bottom-left, then the
			// can't-afford badge at bottom-right, so the badges sit on top of the icon.
			foreach (ProductionTabItem pti in items)
			{
				if (pti.enabled)
				{
                    e.Graphics.DrawImage(pti.item.ProductionIcon, pti.pos);
				}
				else
				{
					UIHelper.DrawImageGreyscale(e.Graphics, pti.item.ProductionIcon as Bitmap, pti.pos);
				}
				// Only facility types with non-null Upgrades get the badge; its y is pos.Y + 56
				// minus the badge height.
				if (pti.item is FacilityType && (pti.item as FacilityType).Upgrades != null)
				{
					Point p = new Point(pti.pos.X, pti.pos.Y + iconSize.Height - upgradeBM.Height);
					e.Graphics.DrawImageUnscaled(upgradeBM, p);
				}
				// Affordability is checked against the UI player on every paint, separately from
				// enabled, so a cell can be enabled yet still carry the badge.
				if (!Game.UIPlayer.CanAfford(pti.price))
				{
					// With a 16x16 badge and a cell at (65,1), the badge lands at (65+64-16,
					// 1+56-16) = (113,41).
					Point p = new Point(pti.pos.X + iconSize.Width - cantAffordBM.Width, pti.pos.Y + iconSize.Height - cantAffordBM.Height);
					e.Graphics.DrawImageUnscaled(cantAffordBM, p);
				}
			}
			if (items.Count == 0)
			{
				// Text fills the client area less 10 pixels on each side and is wrapped by
				// DrawString.
				RectangleF rectf = new RectangleF(PointF.Empty, ClientSize);
				rectf.Inflate(-10f, -10f);
				e.Graphics.DrawString(noItemText, CommonUI.PanelTxt.font, CommonUI.PanelTxt.brush, rectf);
			}
		}

		/// <summary>
		/// Rebuilds items from scratch. Every item starts enabled, and two checks can disable it.
		/// New cells have no position until the next LayoutItems call, because nothing here lays
		/// out or invalidates.
		/// </summary>
		protected void CreateItemList(List<ProductionItem> pil)
		{
			items.Clear();
			foreach (ProductionItem pit in pil)
			{
				ProductionTabItem item = new ProductionTabItem();
				item.item = pit;
				item.price = colony.CostToProduce(pit);
				item.enabled = true;

				// Facility types whose Upgrades is non-null skip the slot check entirely.
				if (pit.Category == ProductionItem.ProductionCategory.Facility)
				{
					FacilityType fit = pit as FacilityType;
					if (fit.Upgrades == null)
					{
						// If we are out of space for the facility.
						if (!colony.SpaceToAddFacility(true))
						{
							item.enabled = false;
							// The message depends on whether the colony already has the
							// rule-maximum number of slots or is out of space for another reason.
							if (colony.NumFacilitySlots == Rules.MaxFacilitiesPerColony)
								item.toolTipText = StringDB.LOC[573];
							else
								item.toolTipText = StringDB.LOC[574];
						}
					}
				}

				// This runs for every item after the facility check, so when both checks fail this
				// reason replaces the slot message.
				if (!colony.HasProductionQueueToProduce(item.item, true))
				{
					item.enabled = false;
					item.toolTipText = StringDB.LOC[575];
				}

				items.Add(item);
			}
			CreateHelpText();
		}

		/// <summary>
		/// Clears the message when there are items. Otherwise it picks one of two messages by
		/// whether any of the colony's queues passes CanUseProductionQueue; blah becomes true at
		/// the first such queue and the loop stops.
		/// </summary>
		protected void CreateHelpText()
		{
			if (items.Count > 0)
			{
				noItemText = "";
				return;
			}
			bool blah = false;
			List<ProductionQueue> pql = colony.ProductionQueueList;
			foreach (ProductionQueue pq in pql)
			{
				if (CanUseProductionQueue(pq))
				{
					blah = true;
					break;
				}
			}
			if (!blah)
			{
				noItemText = StringDB.LOC[576];
			}
			else
			{
				noItemText = StringDB.LOC[577];
			}

		}

        /// <summary>
        /// The subclass's filter deciding which production queues count for this tab.
        /// </summary>
        internal abstract bool CanUseProductionQueue(ProductionQueue pq);
		

		/// <summary>
		/// Fills rows left to right, with itemsPerRow = Width / 64 by integer division. With Width
		/// 200 that gives 3 per row: positions (1,1), (65,1), (129,1), then the fourth wraps to
		/// (0,57).
		/// </summary>
		public void LayoutItems()
		{
			int itemsPerRow = Width / iconSize.Width;
			Point pos = new Point(innerRectangle.X, innerRectangle.Y);
			int i = 0;
			foreach (ProductionTabItem pti in items)
			{
				pti.pos = pos;
				pos.X += iconSize.Width;
				i++;
				if (i == itemsPerRow)
				{
					i = 0;
					pos.X = 0;
					pos.Y += iconSize.Height;
				}
			}
		}

		public ProductionTabItem GetItemAtPoint(Point p)
		{
			foreach (ProductionTabItem pti in items)
			{
				// Bounds are half-open, so a point on a shared edge belongs to the right or lower
				// cell.
				if (p.X >= pti.pos.X && p.X < pti.pos.X + iconSize.Width && p.Y >= pti.pos.Y && p.Y < pti.pos.Y + iconSize.Height)
					return pti;
			}
			// Null means the point is over no cell, for example blank space or an empty grid.
			return null;
		}

        /// <summary>
        /// The getter hit-tests the current cursor and builds bold-tagged text wrapped at 50 by
        /// TaggedTextRenderer. Over empty space it returns the stored fallback. The setter changes
        /// only that fallback.
        /// </summary>
        public string ToolTipText
        {
            get
            {
                Point mousePos = this.PointToClient(Cursor.Position);
                ProductionTabItem p = GetItemAtPoint(mousePos);
                if (p != null)
                {
                    string str = "<B>" + p.item.Name + "</B>\nCost <B>" + p.item.ConstructionCost + "</B> Turns <B>" 
						+ p.item.ConstructionTime + "</B>";
                    // Enabled cells show the description and a click hint; disabled ones show the
                    // reason set in CreateItemList.
                    if (p.enabled)
                    {
                        str += "\n" + p.item.Description;
                        str += "\nLeft click to add to production queue";
                    }
                    else
                    {
                        str += "\n" + p.toolTipText;
                    }
                    return TaggedTextRenderer.WrapString(str, 50);
                }
                return _toolTipText;
            }
			set { _toolTipText = value; }
        }
    }
}

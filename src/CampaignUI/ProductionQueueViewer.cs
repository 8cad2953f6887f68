/*
 * Draws a production queue as a horizontal row of fixed-size icons and lets the user reorder,
 * insert or remove items with the mouse. Painting, hit-testing and tooltips all walk the queue in
 * the same left-to-right layout: each slot is one icon wide plus a one-pixel separator, starting
 * at the border offset, so OnPaint and ItemAtPoint must stay in step. A left press remembers the
 * item under the cursor; moving outside a small screen rectangle starts DoDragDrop. Drops inside
 * the same viewer move the item and issue a move order, drops from another viewer insert the item,
 * and the source viewer then removes its copy and issues a removal order.
 */
namespace Armada2526.CampaignUI {
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Windows.Forms;

    using Campaign;
    using CoreGame;
    using CoreTypes;
    using SharedUI;
    using Cydato;

    class ProductionQueueViewer : UserControl, IAutoToolTip {
        const int borderWidth = 0;
        const int separatorWidth = 1;
        ProductionQueue _queue;
        /// <summary>
        /// Kept in screen coordinates, because both OnMouseDown and OnMouseMove measure it against
        /// Cursor.Position.
        /// </summary>
        Rectangle dragRectangle;
        /// <summary>
        /// Null when the left press did not land on an icon; no drag can start then.
        /// </summary>
        ProductionQueueItem dragItem;
        /// <summary>
        /// True only while DoDragDrop is running, so ToolTipText can stay silent during a drag.
        /// </summary>
        bool dragInProgress;
        
        int[] cuts = new int[] { 2, 4, 2, 4 };

        /// <summary>
        /// Every slot has this size; drawing, hit-testing and GetPreferredSize all depend on it.
        /// </summary>
        static Size iconSize = new Size(64, 56);
        protected static Bitmap cantAffordBM = Armada.imageManager.LoadFile("Art\\UI\\NoMoneyIcon.png");
        protected static Bitmap upgradeBM = Armada.imageManager.LoadFile("Art\\UI\\Upgrade.png");
        protected static Bitmap paidForBM = Armada.imageManager.LoadFile("Art\\UI\\PaidIcon.png");

        public ProductionQueueViewer(ProductionQueue pq) {
            _queue = pq;

            this.SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            this.SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            this.SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            this.SetStyle(ControlStyles.UserPaint, true);
            this.UpdateStyles();
            // A fully transparent back colour is only accepted because
            // SupportsTransparentBackColor was set above.
            this.BackColor = Color.FromArgb(0, 0, 0, 0);
            
            this.AllowDrop = true;
            // Asking for two icons' width yields one: (128 + 1) / 65 is 1, so the minimum is 64 by
            // 56.
            this.MinimumSize = GetPreferredSize(new Size(iconSize.Width * 2, iconSize.Height));
        }

        public ProductionQueue Queue {
            get { return _queue; }
        }

        public static void DrawItem(ProductionQueueItem pqi, Graphics g, Rectangle r, bool drawMoneyIcons) {
            // Overlay badges are scaled by the ratio of the target width to 64; OnPaint passes
            // iconSize, so the scale there is 1.
            float scaleDown = (float)r.Width / (float)iconSize.Width;
            g.DrawImage(pqi.Item.ProductionIcon, r);
            if (pqi.Item is FacilityType && (pqi.Item as FacilityType).Upgrades != null) {
                // we've got an upgrade
                // blit the upgrade button on the icon
                Size s = new Size((int)(upgradeBM.Width * scaleDown), (int)(upgradeBM.Height * scaleDown));
                // The upgrade badge sits bottom-left; the money badges below sit bottom-right.
                Point p = new Point(r.X, r.Y + r.Height - s.Height);
                Rectangle rect = new Rectangle(p, s);
                g.DrawImage(upgradeBM, rect);
            }
            if (drawMoneyIcons) {
                // Only unpaid items can show the can't-afford badge and only paid ones the paid
                // badge, so the two never overlap.
                if (!pqi.PaidFor && !Game.UIPlayer.CanAfford(pqi.Cost)) {
                    Size s = new Size((int)(cantAffordBM.Width * scaleDown), (int)(cantAffordBM.Height * scaleDown));
                    Point p = new Point(r.X + r.Width - s.Width, r.Y + r.Height - s.Height);
                    g.DrawImage(cantAffordBM, new Rectangle(p, s));                    
                }
                if (pqi.PaidFor && pqi.TimeSpent == 0.0f) {
                    Size s = new Size((int)(paidForBM.Width * scaleDown), (int)(paidForBM.Height * scaleDown));
                    Point p = new Point(r.X + r.Width - s.Width, r.Y + r.Height - s.Height);
                    g.DrawImage(paidForBM, new Rectangle(p, s));
                }
            }
            if (pqi.TimeSpent > 0) {
                // blit the "work has been done" border
                Rectangle heightRect = new Rectangle(r.Location, r.Size);
                // The work-done bar fills from the bottom: with height 56, AmountCompleted 0.5 and
                // scale 1 it is 28 pixels high and moved down by 28.
                heightRect.Height = (int)((float)heightRect.Height * pqi.AmountCompleted * scaleDown);
                heightRect.Y += r.Height - heightRect.Height;
                g.FillRectangle(CommonUI.PQWorkDone.brush, heightRect);
            }
        }

        internal static string GetBaseTT(ProductionQueueItem pqi, Colony c) {
            // The price is coloured by comparing the item's current cost with its base
            // construction cost.
            string price = ProductionItemPanel.ColorPrice(pqi.Cost, pqi.Item.ConstructionCost);
            string helpText = "<B>" + pqi.Item.Name + "</B>" + StringDB.LOC[565]
                + "<B>" + price + "</B>";
            // The population line is added only for items that consume population.
            if (pqi.Item.ConstructionPopulation != 0) {
                helpText += StringDB.LOC[566] // ". Takes "
                + pqi.Item.ConstructionPopulation + "</B>\n";
            }
            helpText += StringDB.LOC[567] + "<B>"
                + pqi.TimeLeft + "</B>";
            if (pqi.Item is FacilityType) {
                FacilityType ft = pqi.Item as FacilityType;
                // Facility abilities are described for the given colony, so the same item can read
                // differently per colony.
                helpText += "\n" + ft.SpecialAbilitiesToolTip(c, false);
            }
            return helpText;
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            Point point = new Point(borderWidth, borderWidth);
            foreach (ProductionQueueItem pqi in Queue) {
                Rectangle dest = new Rectangle(point, iconSize);
                DrawItem(pqi, g, dest, true);
                point.X += iconSize.Width + separatorWidth;
            }
        }

        protected override void OnResize(EventArgs e) {
            base.OnResize(e);
        }

        public override Size GetPreferredSize(Size proposedSize) {
            // some custom stuff: round proposed width to a whole number of icons with separators between them
            int wp = separatorWidth;
            // The proposed height is ignored; height is always one icon.
            int hp = proposedSize.Width;
            // Counts how many icons fit when n icons need n widths plus n-1 separators: a proposed
            // width of 200 gives (200 + 1) / 65 = 3, so the result is 3 * 64 + 2 = 194.
            int wd = (hp + wp) / (iconSize.Width + wp);
            hp = wd * iconSize.Width + (wd - 1) * wp;
            int ndf = iconSize.Height;
            return new Size(hp, ndf);
        }
        // behavior from here on...
        protected override void OnMouseDown(MouseEventArgs e) {
            if (e.Button == MouseButtons.Left) {
                // make it easier to start a drag with a slightly larger area
                Point screenPoint = Cursor.Position;
                // The start area is the system drag size centred on the press, so tiny jitters do
                // not begin a drag.
                Size dragSize = SystemInformation.DragSize;
                dragRectangle = new Rectangle(screenPoint.X - dragSize.Width / 2,
                    screenPoint.Y - dragSize.Height / 2, dragSize.Width, dragSize.Height);
                // select the item from the queue that was clicked
                dragItem = ItemAtPoint(this.PointToClient(screenPoint));
            } else if (e.Button == MouseButtons.Right) {
                // right-click == remove from queue
                ProductionQueueItem removeItem = ItemAtPoint(e.Location);
                if (removeItem != null) {
                    bool verify = true;
                    // Only items that are paid for and already have work done ask for
                    // confirmation; others are removed at once.
                    if (removeItem.PaidFor && removeItem.TimeSpent != 0) {
                        verify = ConfirmationDialog.Show(StringDB.LOC[568], // "Partially-paid-for item",
                            StringDB.LOC[569]); 
                            // "Removing an item that has already been started will cause its progress to be lost. Proceed?"
                    }
                    if (verify) {
                        // The local queue changes first, then an order is queued so the game state
                        // matches.
                        Queue.RemoveWithPossibleRefund(removeItem);
                        // issue the order
                        CoreGame.Order.AddRemoveFromProductionQueueOrder(Queue.Facility.Colony, Queue.UniqueID, removeItem.UniqueID);
                        this.Invalidate();
                    }
                }
            }
            base.OnMouseDown(e);
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            if ((e.Button & MouseButtons.Left) == MouseButtons.Left
                && !dragRectangle.Contains(Cursor.Position) && dragItem != null) {
                // if the mouse moves outside the rectangle, start a drag
                dragInProgress = true;
                // DoDragDrop blocks until the drop ends, so dragInProgress is true for the whole
                // drag.
                DragDropEffects dde = DoDragDrop(dragItem, DragDropEffects.Move);
                // Move comes back only when another viewer took the item; a drop on this viewer
                // sets the effect to None, so nothing is removed here.
                if (dde == DragDropEffects.Move) {
                    Queue.Remove(dragItem);
                    // issue the order
                    CoreGame.Order.AddRemoveFromProductionQueueOrder(Queue.Facility.Colony, Queue.UniqueID, dragItem.UniqueID);
                    // Clearing the item stops further mouse moves from starting a second drag.
                    dragItem = null;
                    this.Invalidate();
                }
                dragInProgress = false;
            }
            base.OnMouseMove(e);
        }

        public ProductionQueueItem ItemAtPoint(Point p) {
            Point point = new Point(borderWidth, borderWidth);
            foreach (ProductionQueueItem pqi in Queue) {
                // Points on a separator pixel or beyond the last icon match nothing and return
                // null.
                if (p.X >= point.X && p.X < point.X + iconSize.Width
                    && p.Y >= point.Y && p.Y < point.Y + iconSize.Height) {
                    return pqi;
                }
                point.X += iconSize.Width + separatorWidth;
            }
            return null;
        }

        protected override void OnGiveFeedback(GiveFeedbackEventArgs gfbevent) {
            gfbevent.UseDefaultCursors = true;
            base.OnGiveFeedback(gfbevent);
        }

        protected override void OnQueryContinueDrag(QueryContinueDragEventArgs qcdevent) {
            // Escape aborts the drag, so DoDragDrop returns without Move and the source keeps the
            // item.
            if (qcdevent.EscapePressed) {
                qcdevent.Action = DragAction.Cancel;
            }
            base.OnQueryContinueDrag(qcdevent);
        }

        protected override void OnDragEnter(DragEventArgs drgevent) {
            if (drgevent.Data.GetDataPresent(typeof(ProductionQueueItem))) {
                ProductionQueueItem dragged = (ProductionQueueItem)drgevent.Data.GetData(typeof(ProductionQueueItem));
                // Move is only offered when this queue can produce the item; otherwise the effect
                // is left as it was.
                if (Queue.CanProduce(dragged.Item)) {
                    drgevent.Effect = DragDropEffects.Move;
                }
            }
            base.OnDragEnter(drgevent);
        }

        protected override void OnDragOver(DragEventArgs drgevent) {
            if (drgevent.Data.GetDataPresent(typeof(ProductionQueueItem))) {
                ProductionQueueItem dragged = (ProductionQueueItem)drgevent.Data.GetData(typeof(ProductionQueueItem));
                // Repeated on every drag-over so the offered effect follows the cursor.
                if (Queue.CanProduce(dragged.Item)) {
                    drgevent.Effect = DragDropEffects.Move;
                }
            }
            base.OnDragOver(drgevent);
        }

        protected override void OnDragDrop(DragEventArgs drgevent) {
            if (drgevent.Data.GetDataPresent(typeof(ProductionQueueItem))) {
                // insertion: add it BEFORE this point
                Point screenPoint = this.PointToClient(new Point(drgevent.X, drgevent.Y));
                ProductionQueueItem dropAt = ItemAtPoint(screenPoint);
                ProductionQueueItem moving = (ProductionQueueItem)drgevent.Data.GetData(typeof(ProductionQueueItem));
                // if the moving one is being dragged, just move it -- prevent the issue generation
                // effect in the parent only
                if (moving == dragItem) {
                    int dropIndex;
                    if (dropAt == null) {
                        // Dropping past the last icon or on a separator targets the end of the
                        // queue.
                        dropIndex = Queue.Count;
                    } else {
                        dropIndex = Queue.IndexOf(dropAt);
                    }
                    // issue the order
                    CoreGame.Order.AddMoveInProductionQueueOrder(
                        Queue.Facility.Colony, Queue.UniqueID, moving.UniqueID,
                        Queue.UniqueID, dropIndex);
                    Queue.Move(moving, dropIndex);
                    // None tells the source OnMouseMove not to remove the item it just moved.
                    drgevent.Effect = DragDropEffects.None;
                } else {
                    if (dropAt == null) {
                        // No order is issued in this branch; the source viewer issues the removal
                        // after the drop returns Move.
                        Queue.Add(moving);
                    } else {
                        int dropIndex = Queue.IndexOf(dropAt);
                        Queue.Add(dropIndex, moving);
                    }
                }
                this.Invalidate();
            } else {
                // Data that is not a queue item is refused.
                drgevent.Effect = DragDropEffects.None;
            }
            base.OnDragDrop(drgevent);
        }

        public string ToolTipText {
            get {
                if (dragInProgress) {
                    // No tooltip while dragging, since the cursor no longer describes a hovered
                    // item.
                    return null;
                }
                Point screenPoint = this.PointToClient(System.Windows.Forms.Cursor.Position);
                ProductionQueueItem pqi = ItemAtPoint(screenPoint);
                if (pqi != null) {
                    string helpText = GetBaseTT(pqi, Queue.Facility.Colony)
                        + StringDB.LOC[570]; //"\n\nClick here and drag to move the item within the queue, or right-click to remove it.";
                    return helpText;
                }
                // Over empty space the tooltip explains how to add items.
                return StringDB.LOC[571]; // "Drag an item here from the list to the left to add it to the production queue.";
            }
            // Assignments are ignored; the text is always computed from the cursor position.
            set {}
        }
    }
}

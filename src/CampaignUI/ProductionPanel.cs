/*
 * Shows one colony's production: a viewer and name label for each of the colony's production
 * queues, plus a tab control holding ship, defence and facility build tabs. Clicking an enabled
 * build item adds it to the queue the colony picks as fastest, then reopens every build tab and
 * repaints everything. OnLayout stacks, centred, only the queue viewers the active build tab can
 * use, and pins the tab control near the bottom. The initialising flag mutes tab-selection events
 * while OpenForColony repopulates controls, and activeTabPage persists between openings so the
 * last chosen tab comes back.
 */
using System;
using System.Collections.Generic;
using Armada2526.SharedUI;
using System.Windows.Forms;
using System.Drawing;
using Cydato;
using Armada2526.CoreGame;
using Armada2526.Campaign;
using Armada2526.CoreTypes;

namespace Armada2526.CampaignUI
{
    class ProductionPanel : ArmadaTabPage
    {
        /// <summary>
        /// Each viewer is paired with its label so OnLayout can show, hide and place them together
        /// and a click can find the viewer for a queue.
        /// </summary>
        List<Pair<ProductionQueueViewer, Label>> pqvList = new List<Pair<ProductionQueueViewer, Label>>();

        Colony colony;

        // production items tab control
        TabControl ProductionTab = new TabControl();
        ShipProductionTab shipProductionTab = new ShipProductionTab();
        DefenceProductionTab defenceProductionTab = new DefenceProductionTab();
        FacilityProductionTab facilityProductionTab = new FacilityProductionTab();

        /// <summary>
        /// True only while OpenForColony runs, so Selected events raised while tabs are re-added
        /// and SelectedTab is set are ignored.
        /// </summary>
        bool initialising = false;
        ProductionTabBase activeTabPage;

        public ProductionPanel()
            : base("ProductionTab")
        {
            Text = "Production";


            // hook up click handling for production items
            shipProductionTab.Click += new EventHandler(ProductionTab_Click);
            defenceProductionTab.Click += new EventHandler(ProductionTab_Click);
            facilityProductionTab.Click += new EventHandler(ProductionTab_Click);
            ProductionTab.Selected += new TabControlEventHandler(ProductionTab_Selected);

            // Default build tab until the user picks another; it is kept across OpenForColony
            // calls.
            activeTabPage = shipProductionTab;            
        }

        public void OpenForColony(Colony c)
        {
            initialising = true;
            colony = c;
            
            SuspendLayout();
            // Drops the previous colony's viewers and labels; the tab control is re-added after
            // the queue loop.
            Controls.Clear();
            pqvList.Clear();

            // add visible controls
            ProductionQueueViewer pqv;
            Label l;
            foreach (ProductionQueue pq in colony.ProductionQueueList)
            {
                pqv = new ProductionQueueViewer(pq);
                l = new Label();
                l.Text = pq.Name;
                l.Font = CommonUI.PQLabelTxt.font;
                l.ForeColor = CommonUI.PQLabelTxt.color;
                // FromArgb(0) has alpha zero, so the label background is transparent.
                l.BackColor = Color.FromArgb(0);

                pqvList.Add(new Pair<ProductionQueueViewer, Label>(pqv, l));
                Controls.Add(pqv);
                Controls.Add(l);

                // Hidden at first; OnLayout shows only the queues the active tab can use.
                pqv.Hide();
                l.Hide();

                // A right click or a drop on a viewer can change what the queues hold, so both
                // handlers refresh the panel.
                pqv.MouseDown += new MouseEventHandler(pqv_MouseDown);
                pqv.DragDrop += new DragEventHandler(pqv_DragDrop);
            }

            Controls.Add(ProductionTab);
            ProductionTab.Controls.Clear();

            shipProductionTab.OpenForColony(colony);
            ProductionTab.Controls.Add(shipProductionTab);

            defenceProductionTab.OpenForColony(colony);
            ProductionTab.Controls.Add(defenceProductionTab);

            facilityProductionTab.OpenForColony(colony);
            ProductionTab.Controls.Add(facilityProductionTab);

            // Restores the last chosen build tab; any Selected event this raises is ignored
            // because initialising is still true.
            ProductionTab.SelectedTab = activeTabPage;

            // Passing true runs the pending layout now, which shows and positions viewers for
            // activeTabPage.
            ResumeLayout(true);

            Invalidate();

            initialising = false;
        }

        void pqv_DragDrop(object sender, DragEventArgs e)
        {
            InvalidateWholePanel();
        }

        void pqv_MouseDown(object sender, MouseEventArgs e)
        {
            // A right click gives the same full refresh of build tabs and panel as adding an item.
            if (e.Button == MouseButtons.Right)
            {
                foreach (ProductionTabBase ptb in ProductionTab.Controls)
                {
                    ptb.OpenForColony(colony);
                    ptb.LayoutItems();
                    ptb.Invalidate();
                }

                InvalidateWholePanel();
            }
        }
        
        private void ProductionTab_Click(object sender, EventArgs e)
        {
            // Stays null if the sender is none of the three tabs, so the guard below returns.
            ProductionTabBase.ProductionTabItem pti = null;

            if (sender == shipProductionTab)
            {
                // Cursor.Position is in screen coordinates; PointToClient converts it to the tab's
                // own coordinates for hit testing.
                Point p = shipProductionTab.PointToClient(Cursor.Position);
                pti = shipProductionTab.GetItemAtPoint(p);
            }
            else if (sender == defenceProductionTab)
            {
                Point p = defenceProductionTab.PointToClient(Cursor.Position);
                pti = defenceProductionTab.GetItemAtPoint(p);
            }
            else if (sender == facilityProductionTab)
            {
                Point p = facilityProductionTab.PointToClient(Cursor.Position);
                pti = facilityProductionTab.GetItemAtPoint(p);
            }
            
            if (pti == null || !pti.enabled) return;

            // The colony chooses the queue; the loop below maps it back to its viewer by reference
            // comparison.
            ProductionQueue pq = colony.FastestQueueToBuild(pti.item);

            // get the matching queue viewer
            // generally, this is very slow - but colonies don't generally
            // have more than a handful of production queues ATM, so it doesn't
            // matter much.
            // Also, performance on this is irrelevant - it makes no difference
            // to game play, it's just GUI

            ProductionQueueViewer pqv = null;
            foreach (Pair<ProductionQueueViewer, Label> pair in pqvList)
            {                                
                if (pair.first.Queue == pq)
                {
                    pqv = pair.first;
                    break;
                }
            }

            // add it to the queue
            pqv.Queue.Add(pti.item);
            pqv.Invalidate();

            {
                // Every build tab is rebuilt so its enabled items and costs are current.
                foreach (ProductionTabBase ptb in ProductionTab.Controls)
                {
                    ptb.OpenForColony(colony);
                    ptb.LayoutItems();
                    ptb.Invalidate();
                }
                
                InvalidateWholePanel();
            }
        }

        void ProductionTab_Selected(object sender, TabControlEventArgs e)
        {
            if (initialising) return;

            // if they are not the same object (but there is one), trigger a layout
            if (activeTabPage != e.TabPage && e.TabPage != null)
            {
                // The cast holds because OpenForColony adds only the three build tabs to
                // ProductionTab.
                activeTabPage = ((ProductionTabBase)e.TabPage);

                // replicate WM_SHOWWINDOW behaviuor
                LayoutEventArgs lea = new LayoutEventArgs(activeTabPage, "Visible");
                // Calling OnLayout directly re-runs the stacking so viewers are shown or hidden
                // for the new tab.
                this.OnLayout(lea);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            Graphics g = e.Graphics;
            Point cursor = new Point(innerRectangle.X, innerRectangle.Y);

            DrawTitle(g, ref cursor);

            Font f = CommonUI.PanelTxt.font;

            // The balance comes from Game.UIPlayer, not from the colony's owner.
            string message = "Current Balance <B>" + Game.UIPlayer.Money + " </B>GC";

            // Text sits 20 pixels from the left, with its top one font height plus 2 pixels above
            // the panel's bottom edge.
            Point p = new Point(20, Height - f.Height - 2);
            CommonUI.TxRendererPanel.DrawText(g, message, p);
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);

            // With the default titleRegionHeight of 32, the first label starts at y = 36.
            int top = titleRegionHeight + 4;
            int width = innerRectangle.Width - 8;
            foreach (Pair<ProductionQueueViewer, Label> pair in pqvList)
            {
                ProductionQueueViewer pqv = pair.first;
                Label l = pair.second;

                if (activeTabPage.CanUseProductionQueue(pqv.Queue))
                {
                    pqv.Show();
                    l.Show();
                }
                else
                {
                    // hide queues that can't be used by the active production tab

                    pqv.Hide();
                    l.Hide();
                    continue;
                }

                Size size = new Size(width, pqv.MinimumSize.Height);
                pqv.Size = pqv.GetPreferredSize(size);

                // Centres the viewer within innerRectangle, since its preferred width can be
                // narrower than the offered width.
                int left = innerRectangle.X + (innerRectangle.Width - pqv.Width) / 2;                

                l.Size = l.PreferredSize;
                l.Location = new Point(left + 10, top);
                // The viewer overlaps its label by 4 pixels: a 20-pixel label at y = 36 puts the
                // viewer at 52, and the next label at 52 plus the viewer height plus 4.
                top += l.Height - 4;

                pqv.Location = new Point(left, top);
                top += pqv.Height + 4;
            }

            

            // s2 adds 8 to the width and 30 to the height, giving 328 by 254, placed 4 pixels from
            // the left with its bottom 60 pixels above innerRectangle.Bottom.
            Size s = new Size(320, (224));
            Size s2 = new Size(s.Width + 8, s.Height + 30);
            Point p = new Point (4, innerRectangle.Bottom - s2.Height - 60);
            ProductionTab.Size = s2;
            ProductionTab.Location = p;
        }

        protected override string PanelTitle
        {
            // Needs OpenForColony to have set colony before the title is drawn.
            get { return colony.Name + " Production"; }
        }

        private void InvalidateWholePanel()
        {
            // Invalidate() on the panel does not repaint child controls, so each one is
            // invalidated as well.
            this.Invalidate();
            foreach (Control c in this.Controls)
            {
                c.Invalidate();
            }
        }
    }
}

/*
 * A modal browser that lays out, for one player, the technologies whose static requirements that
 * player meets, as trees in one panel per research area inside a scrolling list. Each
 * OpenForPlayer call rebuilds eight AreaPanels, and each technology's development options go to
 * the panel for their area. Each panel then places its entries on a row and column grid, makes an
 * icon button per entry and computes linking lines from the final grid positions. The scroll panel
 * then sizes, positions and paints each panel through IViewableListItem. Icon size and line pens
 * are static and are set by the dialog constructor from its descriptor, so every panel and line
 * built afterwards shares them.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;

using Cydato.Forms;
using SlimDX.Direct3D9;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.SharedUI;
using Armada2526.Sound;

namespace Armada2526.CampaignUI
{
    internal class TechnologyBrowser : DescriptorDialog
    {
        /// <summary>
        /// Pixel gaps between icon cells; a cell step is the icon size plus the gap, and ySpacing
        /// is also the length of the horizontal stubs in dependency lines.
        /// </summary>
        const int xSpacing = 32;
        const int ySpacing = 16;
        /// <summary>
        /// Static so the nested panel and line classes can read them; each constructor overwrites
        /// the defaults with the descriptor's IconSize area.
        /// </summary>
        static int iconWidth = 32, iconHeight = 32;
        Player player;

        ImageButton closeButton;
        CustomVScrollBar scrollBar;
        DescriptorScrollPanel scrollPanel;

        /// <summary>
        /// Indexed by research area 0 to 7 and recreated on every refresh.
        /// </summary>
        AreaPanel[] panels = new AreaPanel[8];

        public TechnologyBrowser() : base("TechBrowser")
        {
            Color dep = Descriptor.GetColor("LineColor1").color;
            Color eq = Descriptor.GetColor("LineColor2").color;
            // Sets the static pens that every LinkingLine paints with, so it must run before any
            // panel is painted.
            LinkingLine.MakePens(dep, eq);

            Rectangle r = Descriptor.GetArea("IconSize");
            iconWidth = r.Width;
            iconHeight = r.Height;

            InitUI();
        }

        public void OpenForPlayer(Player vp)
        {
            // The player must be stored before RefreshContents, because the panels filter
            // technologies and prerequisites by this player's requirements and owned technologies.
            player = vp;
            RefreshContents();
            CenterToParent();
            try
            {
                ShowDialog();
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// Controls are created once here, while AddControls attaches them again on every refresh.
        /// </summary>
        void InitUI()
        {
            closeButton = Descriptor.CreateButton("Close");
            closeButton.DialogResult = DialogResult.OK;
            closeButton.ToolTipText = Cydato.StringDB.LOC[258];
            closeButton.Location = Descriptor.GetPoint("CloseButtonPos");

            Rectangle scrollBarArea = Descriptor.GetArea("ScrollBarArea");
            scrollBar = Descriptor.CreateVScrollBar();
            scrollBar.Height = scrollBarArea.Height;
            scrollBar.Location = scrollBarArea.Location;
            scrollBar.Hide();

            Rectangle scrollPanelArea = Descriptor.GetArea("ScrollPanelArea");
            scrollPanel = new DescriptorScrollPanel("TechBrowser\\ScrollPanel", scrollBar);
            scrollPanel.Location = scrollPanelArea.Location;
            scrollPanel.FixedPositionScrollBar = true;
        }

        void AddControls()
        {
            this.SuspendLayout();
            // Clearing first keeps repeated refreshes from adding the same children twice; Suspend
            // and Resume batch the layout work.
            this.Controls.Clear();
            this.Controls.Add(closeButton);
            this.Controls.Add(scrollBar);
            this.Controls.Add(scrollPanel);
            this.ResumeLayout();
        }

        /// <summary>
        /// Builds fresh panels, fills them, lays each one out, then hands the visible ones to the
        /// scroll panel.
        /// </summary>
        private void RefreshContents()
        {
            PanelDescriptor pd = Descriptor.GetSubPanel("AreaPanel");
            List<IViewableListItem> list = new List<IViewableListItem>(8);

            for (int i = 0; i < 8; i++)
            {
                panels[i] = new AreaPanel(i, player, pd);
                // The panel for index 7 is built, filled and organized like the others but left
                // out of the list, so only areas 0 to 6 are displayed.
                if (i != 7)
                {
                    list.Add(panels[i]);
                }
            }

            foreach (TechnologyItem ti in TechnologyItem.Items)
            {
                // A technology that passes its static requirements adds one entry per development
                // option, so options in two areas put it in two panels, and two options in one
                // area give two entries in that panel, linked through firstVersion.
                if (ti.StaticRequirements.Met(player))
                {
                    foreach (TechnologyItem.DevelopmentOption op in ti.DevelopmentOptions)
                    {
                        panels[op.AreaIndex].AddItem(ti, op);
                    }
                }
            }

            foreach (AreaPanel panel in panels)
            {
                panel.OrganizeItems();
            }

            scrollPanel.ItemList = list;
            AddControls();
        }

        /// <summary>
        /// The layout and drawing for one research area: entries go into ordered rows as they are
        /// added, then OrganizeItems assigns grid cells, buttons and lines, and the
        /// IViewableListItem members place and paint the result.
        /// </summary>
        class AreaPanel : IViewableListItem
        {
            PanelDescriptor descriptor;
            Player player;
            int area;
            List<ItemEntry> items; // all the technologies to be displayed in this panel
            List<LinkingLine> lines; // the lines used to display links between items
            List<Row> rows; // a collection of all the items in a row

            List<Control> controls; // the controls to be displayed when this panel is displayed

            // local copies of some controls for use when drawn
            Rectangle iconPanelArea;
            /// <summary>
            /// The file name is built from the one-based area number, so area 0 loads the name
            /// ending in 1.
            /// </summary>
            Bitmap areaIcon;
            /// <summary>
            /// The descriptor's panel height is the floor that Height never goes below.
            /// </summary>
            int minHeight;
            string localizedName;

            /// <summary>
            /// Centres text both ways; it is created once in the static constructor and shared by
            /// all panels for the title.
            /// </summary>
            static StringFormat centred;


            public AreaPanel(int area, Player viewingPlayer, PanelDescriptor pd)
            {
                player = viewingPlayer;
                this.area = area;
                localizedName = Cydato.StringDB.GetGlobal("RA " + ResearchArea.AreaNames[area]);
                descriptor = pd;
                iconPanelArea = pd.GetArea("IconPanel");
                minHeight = descriptor.Size.Height;
                rows = new List<Row>();
                items = new List<ItemEntry>();
                lines = new List<LinkingLine>();
                areaIcon = Armada.imageManager.LoadFile("@ResearchAreaSymbol" + (area + 1).ToString());
            }

            static AreaPanel()
            {
                centred = new StringFormat();
                centred.Alignment = StringAlignment.Center;
                centred.LineAlignment = StringAlignment.Center;
            }

            internal void AddItem(TechnologyItem ti, TechnologyItem.DevelopmentOption op)
            {
                ItemEntry ie = new ItemEntry(ti, op);
                AddItem(ie, op);
            }

            /// <summary>
            /// Decides which row the entry joins and where in that row. firstVersion is the first
            /// existing entry for the same technology. The determining prerequisite is the first
            /// prerequisite that has an option in this area and meets the player's static
            /// requirements. An entry found for that prerequisite makes the new item its child; an
            /// entry whose determining prerequisite is this technology, or which the new item
            /// already lists as a dependent, makes the new item its parent. Example: rows [[A]] and
            /// B needs A, giving [[A,B]]; then C also needs A, and since A already has B, C gets a
            /// new row: [[A,B],[C]].
            /// </summary>
            private void AddItem(ItemEntry newItem, TechnologyItem.DevelopmentOption op)
            {
                TechnologyItem ti = newItem.item;
                // see if there is a previous level of this item
                newItem.firstVersion = items.Find(delegate(ItemEntry x) { return object.ReferenceEquals(x.item, ti); });
                items.Add(newItem);

                TechnologyItem determingPreReq = null;
                // A null option marks a prerequisite-only entry from EnsurePrerequisites; such
                // entries get no determining prerequisite and can only be placed as parents or in
                // a new row.
                if (op != null && op.Prerequisites.Count > 0)
                {
                    foreach (TechnologyItem t in op.Prerequisites)
                    {
                        List<TechnologyItem.DevelopmentOption> devops = t.DevelopmentOptions;
                        // The break means the first qualifying prerequisite in list order wins, so
                        // reordering Prerequisites changes the tree layout.
                        if (devops.Exists(delegate(TechnologyItem.DevelopmentOption x) { return x.AreaIndex == area; }) && t.StaticRequirements.Met(player))
                        {
                            determingPreReq = t;
                            break;
                        }
                    }
                }
                newItem.determingPreReq = determingPreReq;

                bool added = false;
                for (int i = 0; i < rows.Count; i++)
                {
                    Row r = rows[i];
                    for (int j = 0; j < r.items.Count; j++)
                    {
                        ItemEntry current = r.items[j];
                        if (object.ReferenceEquals(determingPreReq, current.item))
                        {
                            // this item has this item as its prereq => is child so needs new line to be added
                            if (current.dependents.Count == 0)
                            {
                                // The first child stays in the parent's row directly to its right,
                                // which keeps a single chain on one line.
                                r.items.Insert(j + 1, newItem);
                            }
                            else // put it in a new row
                            {
                                r = new Row();
                                rows.Insert(i + 1, r);
                                r.items.Add(newItem); 
                            }
                            // The child link is recorded in both directions so that later layout
                            // passes and lines can walk the graph either way.
                            current.dependents.Add(newItem);
                            newItem.dependsOn.Add(current);
                            added = true;
                            break;
                        }
                        else if (object.ReferenceEquals(current.determingPreReq, ti) || newItem.dependents.Contains(current))
                        {
                            // this item is the parent of the current item
                            bool parentInRow = false;
                            foreach (ItemEntry pre in current.dependsOn)
                            {
                                if (pre.row == current.row)
                                {
                                    parentInRow = true;
                                }
                            }
                            // A current entry that already has a parent in its row pushes the new
                            // parent into a row below; otherwise the parent is inserted just
                            // before it. No links are added in this branch; EnsurePrerequisites
                            // adds them when it walks current's prerequisites.
                            if (parentInRow)
                            {
                                r = new Row();
                                rows.Insert(i+1, r);
                                r.items.Add(newItem);
                            }
                            else
                            {
                                r.items.Insert(j, newItem);
                            }
                            added = true;
                            break;
                        }
                    }
                    // Leaving the outer loop too ensures each entry is placed in exactly one row.
                    if (added) break;
                }
                if (!added)
                {
                    // this is a new parent, so needs to go in an entirely new row
                    Row r = new Row();
                    rows.Add(r);
                    r.items.Add(newItem);
                }
            }

            /// <summary>
            /// The order matters: missing prerequisites must be added while placement still works
            /// on list order, rows and columns are numbered only after consolidation, columns are
            /// adjusted before rows are merged, and buttons and lines need the final grid.
            /// </summary>
            internal void OrganizeItems()
            {
                EnsurePrerequisites();
                ConsilidateShortRows();

                for (int i = 0; i < rows.Count; i++)
                {
                    for (int j = 0; j < rows[i].items.Count; j++)
                    {
                        // Row and column start as list indices; later passes change col alone, so
                        // col need not equal the list position afterwards.
                        rows[i].items[j].row = i;
                        rows[i].items[j].col = j;
                    }
                }
                ShiftColumns();
                MoveUpRows();


                controls = new List<Control>();
                foreach (Row r in rows)
                {
                    foreach (ItemEntry ie in r.items)
                    {
                        TechnologyIconButton pb = new TechnologyIconButton(ie.item);
                        pb.Size = new Size(iconWidth, iconHeight);
                        controls.Add(pb);
                        ie.button = pb;
                        string unmetPrerequisites = ie.item.GetUnmetPrerequisites(player, area);
                        // An empty string from GetUnmetPrerequisites means nothing is missing; any
                        // other text greys the icon and is shown in the tooltip.
                        pb.Greyed = unmetPrerequisites != "";

                        string addFacilities = Cydato.StringDB.LOC[647];

                        // A null option marks a prerequisite-only entry whose home tree is
                        // elsewhere, so its tooltip names the area of the technology's first
                        // development option.
                        if (ie.option == null)
                        {
                            int otherArea = ie.item.DevelopmentOptions[0].AreaIndex;
                            string showOtherTree = ie.item.ShortDescription + Cydato.StringDB.LOC[648]
                                + ResearchArea.AreaNames[otherArea] + "\n";
                            pb.ToolTipText = CommonUI.FormatToolTip(ie.item.Name, showOtherTree, addFacilities);
                        }
                        else if (unmetPrerequisites != "")
                        {
                            string description = ie.item.ShortDescription;
                            description += Cydato.StringDB.LOC[649] + unmetPrerequisites;
                            pb.ToolTipText = CommonUI.FormatToolTip(ie.item.Name, description, addFacilities);
                        }
                        else
                        {
                            pb.ToolTipText = CommonUI.FormatToolTip(ie.item.Name, ie.item.ShortDescription, addFacilities);
                        }

                        if (ie.option == null)
                        {
                            pb.Greyed = true;
                            // Prerequisite-only icons are greyed and drawn at three quarters size,
                            // for example 32 by 32 becomes 24 by 24, and PositionControls centres
                            // them in the full cell.
                            pb.Size = new Size(iconWidth * 3 / 4, iconHeight * 3 / 4);
                        }
                        // Owned technologies get a tick and a gold border; everything else gets a
                        // silver border.
                        if (player.HasTechnology(ie.item))
                        {
                            pb.DrawTick = true;
                            pb.DrawBorder = TechnologyIconButton.BorderStyle.Gold;
                        }
                        else
                        {
                            pb.DrawBorder = TechnologyIconButton.BorderStyle.Silver;
                        }
                        pb.MouseUp += icon_MouseUp;
                    }
                }
                CreateLines();
            }

            /// <summary>
            /// Adds a dependency line from each entry to each of its dependents, and an equivalence
            /// line from each later version to its firstVersion. Prerequisite-only entries get no
            /// equivalence line.
            /// </summary>
            private void CreateLines()
            {
                foreach (ItemEntry ie in items)
                {
                    foreach (ItemEntry child in ie.dependents)
                    {
                        lines.Add(new LinkingLine(ie, child, rows, LinkingLine.LineStyle.Dependency));
                    }
                    if (ie.firstVersion != null && ie.option != null)
                    {
                        lines.Add(new LinkingLine(ie, ie.firstVersion, rows, LinkingLine.LineStyle.Equivilence));
                    }
                }
            }

            /// <summary>
            /// Adjusts only col values, in three passes: line up versions and apply minimum level
            /// columns, push every dependent to the right of its prerequisite, then realign
            /// versions for rows with no links to other rows.
            /// </summary>
            private void ShiftColumns()
            {
                // attempt to get equivilent techs in neighbouring rows to line up

                foreach (ItemEntry ie in items)
                {
                    if (ie.firstVersion != null)
                    {
                        // Only for versions in adjacent rows; the whole row moves by the
                        // difference, for example an entry at col 1 with its first version at col
                        // 3 moves its row right by 2.
                        if (Math.Abs(ie.row - ie.firstVersion.row) == 1)
                        {
                            int diff = ie.firstVersion.col - ie.col;
                            ShiftRow(rows[ie.row], 0, diff);
                        }
                    }

                    // force non 1st ups to at least have the same column as their level
                    int level = (int)Math.Ceiling(ie.item.DevelopmentOptions[0].Level) - 1;
                    // Level is the ceiling of the first option's level minus one, so level 2.5
                    // gives 2 and an entry at col 0 shifts itself and the cells after it right by
                    // 2.
                    if (ie.col < level)
                    {
                        // shift all cells at or beyond the point the item is in the right column
                        // this tends to keep the lines looking better
                        int shift = level - ie.col;
                        ShiftRow(rows[ie.row], ie.col, shift);
                    }
                }

                // Repeats until no dependent sits at or left of its prerequisite. Example:
                // prerequisite at col 3 and dependent at col 2 give a shift of 2 from col 2, which
                // puts the dependent at col 4.
                bool changed = true;
                while (changed)
                {
                    changed = false;
                    foreach (ItemEntry ie in items)
                    {
                        foreach (ItemEntry par in ie.dependents)
                        {
                            if (par.col <= ie.col)
                            {
                                int shift = 1 + ie.col - par.col;
                                int start = par.col;
                                ShiftRow(rows[par.row], start, shift);
                                changed = true;
                            }
                        }
                    }
                }
                foreach (ItemEntry ie in items)
                {
                    if (ie.firstVersion != null)
                    {
                        // Skipping rows linked to other rows keeps this realignment from undoing
                        // the dependency ordering enforced above.
                        if (Math.Abs(ie.row - ie.firstVersion.row) == 1 && !rowHasExternalDepenencies(rows[ie.row]))
                        {
                            int diff = ie.firstVersion.col - ie.col;
                            ShiftRow(rows[ie.row], 0, diff);
                        }
                    }
                }
            }

            /// <summary>
            /// Returns true as soon as any entry in the row has a prerequisite or dependent whose
            /// row differs from its own.
            /// </summary>
            private bool rowHasExternalDepenencies(Row row)
            {
                foreach (ItemEntry ie in row.items)
                {
                    foreach (ItemEntry pp in ie.dependsOn)
                    {
                        if (pp.row != ie.row) return true;
                    }
                    foreach (ItemEntry child in ie.dependents)
                    {
                        if (child.row != ie.row) return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Adds shift to every entry at or beyond startCol without changing list order; a
            /// negative shift with startCol 0 moves the whole row left.
            /// </summary>
            private void ShiftRow(Row row, int startCol, int shift)
            {
                foreach (ItemEntry ie in row.items)
                {
                    if (ie.col >= startCol)
                    {
                        ie.col += shift;
                    }
                }
            }

            /// <summary>
            /// For each option's prerequisites that the player meets, links to the first existing
            /// entry for that technology, or creates a prerequisite-only entry when none exists.
            /// New entries are collected and placed after the loop because the items list cannot
            /// change while it is being enumerated.
            /// </summary>
            private void EnsurePrerequisites()
            {
                List<ItemEntry> newItems = new List<ItemEntry>();
                foreach (ItemEntry ie in items)
                {
                    if (ie.option != null)
                    {
                        foreach (TechnologyItem pre in ie.option.Prerequisites)
                        {
                            if (pre.StaticRequirements.Met(player))
                            {
                                ItemEntry existingPrereqItem = items.Find(delegate(ItemEntry x) { return object.ReferenceEquals(x.item, pre); });
                                if (existingPrereqItem == null)
                                {
                                    ItemEntry newone = new ItemEntry(pre, null);
                                    ie.dependsOn.Add(newone);
                                    newone.dependents.Add(ie);

                                    newItems.Add(newone);
                                }
                                else if (!ie.dependsOn.Contains(existingPrereqItem))
                                {
                                    ie.dependsOn.Add(existingPrereqItem);
                                    existingPrereqItem.dependents.Add(ie);
                                }
                            }
                        }
                    }
                }

                // add in prereq only items
                foreach (ItemEntry ie in newItems)
                {
                    // The new entry already lists its dependent, so AddItem places it as a parent
                    // next to that dependent.
                    AddItem(ie, null);
                }
            }

            /// <summary>
            /// Moves every one-entry row with no links into a single row at the end, keeping their
            /// original order.
            /// </summary>
            private void ConsilidateShortRows()
            {
                Row popInRow = new Row(); // for single cells that are not parents or children

                // 1st consilidate unconnected items into one row
                for (int i = 0; i < rows.Count; i++)
                {
                    Row row = rows[i];
                    if (row.items.Count == 1 && row.items[0].dependents.Count == 0 && row.items[0].dependsOn.Count == 0)
                    {
                        popInRow.items.AddRange(row.items);
                        rows.Remove(row);
                        // Removing the row moves the next one into index i, so i is stepped back
                        // to examine it.
                        i--; // correct list i to continue with subsequent items
                    }
                }
                // tack the new row onto the end
                if (popInRow.items.Count > 0)
                {
                    rows.Add(popInRow);
                }
            }

            /// <summary>
            /// Merges row i into the row above when their column ranges do not overlap, using each
            /// row's first and last entries as its lowest and highest columns. Example: upper cols
            /// 3 to 5 and lower cols 0 to 1 give 1 &lt; 3, so the lower entries go in front at
            /// positions 0 and 1; lower cols 7 to 8 would be appended instead.
            /// </summary>
            private void MoveUpRows()
            {
                for (int i = 1; i < rows.Count; i++)
                {
                    bool moved = false;
                    Row prev = rows[i];
                    Row up = rows[i - 1];
                    int prevHighInd = prev.items[prev.items.Count - 1].col;
                    int upLowInd = up.items[0].col;
                    if (prevHighInd < upLowInd)
                    {
                        // insert items to column sorted position to up row
                        for (int j = 0; j < prev.items.Count; j++)
                        {
                            prev.items[j].row--;
                            up.items.Insert(j, prev.items[j]);
                        }
                        moved = true;
                    }
                    else
                    {
                        int upHighInd = up.items[up.items.Count - 1].col;
                        int prevLowInd = prev.items[0].col;
                        if (prevLowInd > upHighInd)
                        {
                            for (int j = 0; j < prev.items.Count; j++)
                            {
                                prev.items[j].row--;
                                up.items.Add(prev.items[j]);
                            }
                            moved = true;
                        }
                    }

                    // After a merge, every later row's entries move up one row, and i is stepped
                    // back so the row that now follows is checked against the merged row.
                    if (moved)
                    {
                        // shift all subsequent items up
                        for (int j = i + 1; j < rows.Count; j++)
                        {
                            foreach (ItemEntry ie in rows[j].items)
                            {
                                ie.row--;
                            }
                        }
                        // remove old row, adjust i
                        rows.Remove(prev);
                        i--;
                    }
                }
            }

            /// <summary>
            /// Finds the entry owning the clicked button; a right click opens a modal
            /// NewTechDialog, disposed afterwards, for a technology with no military item, or
            /// otherwise the ship viewer with the UI player's capabilities.
            /// </summary>
            void icon_MouseUp(object sender, MouseEventArgs e)
            {
                TechnologyIconButton pb = null;
                foreach (ItemEntry ie in items)
                {
                    if (ie.button == sender)
                    {
                        pb = ie.button;
                        break;
                    }
                }
                if (e.Button == MouseButtons.Right)
                {
                    Sound2D.PlayUI("DefaultOpenPanel");
                    if (pb.Item.MilitaryItem == null)
                    {
                        NewTechDialog nfd = new NewTechDialog(pb.Item);
                        nfd.ShowDialog();
                        nfd.Dispose();
                    }
                    else
                    {
                        ShipViewerPanel.Show(pb.Item.MilitaryItem, Game.UIPlayer.Capabilities);
                    }
                }
            }

            #region IViewableListItem Members

            public int Height
            {
                // Example: icon panel at Y 20, three rows, 32-pixel icons and the 16-pixel gap
                // give 20 + 3 × 48 = 164, raised to minHeight if that is larger.
                get { return Math.Max(minHeight, iconPanelArea.Y + rows.Count * (iconHeight + ySpacing)); }
            }

            public IEnumerable<Control> Controls { get { return controls; } }

            /// <summary>
            /// Uses the same cell arithmetic as LinkingLine plus the icon panel and list offsets,
            /// so buttons land on the lines. Smaller buttons are centred in the cell, for example a
            /// 24-pixel button in a 32-pixel cell moves by 4.
            /// </summary>
            public void PositionControls(Rectangle r)
            {
                foreach (Row row in rows)
                {
                    foreach (ItemEntry ie in row.items)
                    {
                        int x = ie.col * (iconWidth + xSpacing) + iconPanelArea.X + r.X;
                        int y = ie.row * (iconHeight + ySpacing) + iconPanelArea.Y + r.Y;
                        x += (iconWidth - ie.button.Width) / 2;
                        y += (iconHeight - ie.button.Height) / 2;
                        ie.button.Location = new Point(x, y);
                    }
                }
            }

            /// <summary>
            /// Draws the rounded background inset by the outline offset on every side, a vertically
            /// centred name panel with title and area symbol, then the lines shifted by the icon
            /// panel origin to match PositionControls.
            /// </summary>
            public void Paint(Graphics g, Rectangle r)
            {
                CommonUI.ColorSet backSet = descriptor.GetColor("BackgroundColor");
                CommonUI.ColorSet outSet = descriptor.GetColor("OutlineColor");
                Point outOffset = descriptor.GetPoint("OutlineOffset");
                Pen outPen = new Pen(outSet.brush, 2);

                Rectangle r2 = r;
                r2.Width -= 2 * outOffset.X;
                r2.Height -= 2 * outOffset.Y;
                r2.Offset(outOffset);

                UIHelper.FillRoundedRectangle(g, r2, 15, backSet.brush);
                UIHelper.DrawRoundedRectangle(g, r2, 15, outPen);

                PanelDescriptor pd = descriptor.GetSubPanel("NamePanel");
                Rectangle namePanelLocation = new Rectangle(descriptor.GetPoint("NamePanelPos"), pd.Size);
                namePanelLocation.Offset(r.Location);
                namePanelLocation.Y = (r.Height - namePanelLocation.Height) / 2 + r.Y;
                pd.DrawBackground(g, namePanelLocation);

                CommonUI.TextStyle ts = pd.GetTextStyle("TitleText");
                RectangleF titleArea = pd.GetArea("TitleArea");
                titleArea.Offset(namePanelLocation.Location);
                g.DrawString(localizedName, ts.font, ts.brush, titleArea, centred);

                Rectangle symbolArea = pd.GetArea("SymbolArea");
                symbolArea.Offset(namePanelLocation.Location);
                g.DrawImage(areaIcon, symbolArea);

                Rectangle r3 = r;
                r3.Offset(iconPanelArea.Location);
                foreach (LinkingLine ll in lines)
                {
                    ll.Paint(g, r3);
                }
            }

            #endregion
        }

        /// <summary>
        /// One placed technology cell; row and col are set in OrganizeItems, and dependsOn and
        /// dependents are kept as mirror images of each other.
        /// </summary>
        class ItemEntry
        {
            public TechnologyItem item;
            public TechnologyItem.DevelopmentOption option;
            // first version is used to connect in increasing level sequence
            public ItemEntry firstVersion;
            public int row;
            public int col;
            public TechnologyIconButton button;
            // determing prereq is used for packing in techs needing only this item to connect
            public TechnologyItem determingPreReq;
            public List<ItemEntry> dependsOn = new List<ItemEntry>();
            public List<ItemEntry> dependents = new List<ItemEntry>();

            public ItemEntry(TechnologyItem ti, TechnologyItem.DevelopmentOption op)
            {
                item = ti;
                option = op;
            }
        }

        /// <summary>
        /// An ordered row of entries; list order is the left-to-right order, while col holds the
        /// drawn column.
        /// </summary>
        class Row
        {
            public List<ItemEntry> items = new List<ItemEntry>();

            public Row() { }
        }

        /// <summary>
        /// A polyline in icon panel coordinates, computed once from the entries' final row and col
        /// and offset only when painted.
        /// </summary>
        class LinkingLine
        {
            public static Pen depPen, eqPen;
            public enum LineStyle 
            {
                Dependency, // a line connecting an item to its prerequisite item
                Equivilence, // a line connecting an item to (or from) its first version of that item
                LeadInOut, // a line from an item connecting to nothign either side (to fill out links)
            }
            public LineStyle Style { get; set; }
            public List<Point> Points { get; set; }

            public LinkingLine(ItemEntry start, ItemEntry end, List<Row> rows, LineStyle style)
            {
                Style = style;
                Points = new List<Point>();
                if (style == LineStyle.Equivilence)
                {
                    MakeEquivilenceLine(start, end, rows);
                }
                else
                {
                    MakeDependencyLine(start, end, rows);
                }
            }

            /// <summary>
            /// Runs from the right edge middle of the start icon to one pixel left of the end icon.
            /// Each end is offset 3 pixels per index among the fanned links. Same row gives a
            /// straight segment; the next column gives a stub, a vertical and an entry. Further
            /// columns route through the gap between rows, for example (48 / 2 - 2) = 22 pixels
            /// down with 32-pixel icons and a 16-pixel gap.
            /// </summary>
            private void MakeDependencyLine(ItemEntry start, ItemEntry end, List<Row> rows)
            {
                // Equal rows give -1, so fanning goes upward in that case.
                int dir = end.row > start.row ? 1 : -1;

                Point from = new Point((start.col * (iconWidth + xSpacing)) + iconWidth, (start.row * (iconHeight + ySpacing)) + iconHeight / 2);
                Point to = new Point((end.col * (iconWidth + xSpacing)) - 1, (end.row * (iconHeight + ySpacing)) + iconHeight / 2);

                // move each end point an offset to fan multiple lines out
                int ind = start.dependents.IndexOf(end);
                if (ind != -1)
                {
                    from.Y += 3 * ind * dir;
                }
                ind = end.dependsOn.IndexOf(start);
                if (ind != -1)
                {
                    to.Y -= 3 * ind * dir;
                }

                Points.Add(from);
                if (start.row == end.row)
                {
                    Points.Add(to);
                    return;
                }

                if (start.col == end.col - 1)
                {
                    Point p1 = new Point(from.X + ySpacing, from.Y);
                    Point p2 = new Point(p1.X, to.Y);
                    Points.Add(p1);
                    Points.Add(p2);
                    Points.Add(to);
                    return;
                }
                Point p3 = new Point(from.X + ySpacing, from.Y);
                Point p4 = new Point(p3.X, from.Y + ((iconHeight + ySpacing) / 2 - 2) * dir);
                Point p5 = new Point(to.X - ySpacing, p4.Y);
                Point p6 = new Point(p5.X, to.Y);
                Points.Add(p3);
                Points.Add(p4);
                Points.Add(p5);
                Points.Add(p6);
                Points.Add(to);
            }

            /// <summary>
            /// Connects the facing edges of two versions at the icon centres. Example: start row 0
            /// and end row 1 with 32-pixel icons give from Y 32 and to Y 47; different columns bend
            /// at half the gap, Y 40.
            /// </summary>
            private void MakeEquivilenceLine(ItemEntry start, ItemEntry end, List<Row> rows)
            {
                int dir = end.row > start.row ? 1 : -1;
                Point from = new Point((start.col * (iconWidth + xSpacing)) + iconWidth / 2, 
                    (start.row * (iconHeight + ySpacing)) + (dir == 1 ? iconHeight : -1));
                Point to = new Point((end.col * (iconWidth + xSpacing)) + iconWidth / 2, 
                    (end.row * (iconHeight + ySpacing)) + (dir == -1 ? iconHeight : -1) ); 

                Points.Add(from);

                if (start.col == end.col)
                {
                    Points.Add(to);
                    return;
                }

                Point p1 = new Point(from.X, from.Y + (dir * ySpacing / 2));
                Point p2 = new Point(to.X, p1.Y);
                Points.Add(p1);
                Points.Add(p2);
                Points.Add(to);
            }

            public static void MakePens(Color dep, Color eq)
            {
                depPen = new Pen(dep, 2f);
                eqPen = new Pen(eq, 3f);
            }

            /// <summary>
            /// Draws each consecutive pair of points as a segment after moving both by the panel
            /// origin in r.
            /// </summary>
            public void Paint(Graphics g, Rectangle r)
            {
                Pen p;
                if (Style == LineStyle.Dependency)
                {
                    p = depPen;
                }
                else if (Style == LineStyle.Equivilence)
                {
                    p = eqPen;
                }
                else
                {
                    p = new Pen(Color.DarkOrange, 2);
                }
                for (int i = 0; i < this.Points.Count - 1; i++)
                {
                    Point st = Points[i];
                    Point en = Points[i + 1];
                    st.Offset(r.Location);
                    en.Offset(r.Location);
                    g.DrawLine(p, st, en);
                }
            }
        }
    }
}

/*
 * Shows the battle's ship groups and ground groups as a scrollable list of rows, and turns clicks
 * on those rows into selection changes and camera moves. GroupList keeps gvList, the same list
 * object handed to its DescriptorScrollPanel, so adding, removing, clearing or sorting entries
 * changes what the panel draws. Structural changes call ItemListChanged, while plain redraws use
 * Invalidate or InvalidateList. The four sort buttons share one click handler that picks a
 * comparison, and every comparison first orders by AI control and then puts ship groups before
 * ground groups. Each row is a nested GroupViewer that wraps one group and paints its background,
 * selection number, unit icons and status icons from a descriptor. It also remembers which status
 * icons it last drew, so its tooltip lookup can describe them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using SlimDX;
using Cydato.Forms;
using Cydato;
using Armada2526.CoreTypes;
using Armada2526.SharedUI;
using static Armada2526.SharedUI.CommonUI;

namespace Armada2526.Battle.UI
{
    /// <summary>
    /// Panel laid out from the "GroupList" descriptor: it holds a scroll panel for the rows and
    /// four sort buttons placed at descriptor points, and it paints a stretched border bitmap next
    /// to an outlined area.
    /// </summary>
    class GroupList : DescriptorPanel
    {
        DescriptorScrollPanel displayPanel;
        /// <summary>
        /// Receives the Select and UnSelect calls made by row clicks; double-click centering goes
        /// through MainBattlePanel.Current instead.
        /// </summary>
        MainBattlePanel mb;

        ImageButton sortLeftRight;
        ImageButton sortTopBottom;
        ImageButton sortByType;
        ImageButton sortBySelectionNumber;

        /// <summary>
        /// The very list the scroll panel displays (assigned as its ItemList), so every change here
        /// is a change to the visible rows; it only ever holds GroupViewer instances, which the
        /// casts below rely on.
        /// </summary>
        List<IViewableListItem> gvList = new List<IViewableListItem>();

        /// <summary>
        /// Static, so the bitmap is fetched once by the first GroupList constructed and shared by
        /// all later ones.
        /// </summary>
        static Bitmap groupListBorder;

        public GroupList(MainBattlePanel mb) : base("GroupList") 
        {
            this.mb = mb;

            displayPanel = new DescriptorScrollPanel("GroupList\\ScrollPanel");
            displayPanel.ItemList = gvList;
            this.Controls.Add(displayPanel);

            // Single clicks drive selection, double clicks center the camera, and hover changes
            // flip the row's UnderMouse flag.
            displayPanel.MouseClick += new MouseEventHandler(displayPanel_MouseClick);
            displayPanel.MouseDoubleClick += new MouseEventHandler(displayPanel_DoubleClick);
            displayPanel.MouseItemChanged += new ListViewerPanel.ItemUnderMouseChangeDelegate(displayPanel_MouseItemChanged);

            PanelDescriptor pd = Descriptor;

            // Every sort button is wired to the same SortButton_Click, which tells them apart by
            // comparing the sender reference.
            sortLeftRight = new ImageButton("@SortLeftRight_Frame0", "@SortLeftRight_Frame1");
            this.Controls.Add(sortLeftRight);
            sortLeftRight.Location = pd.GetPoint("SortLeftRightPos");
            sortLeftRight.Click += new EventHandler(SortButton_Click);
            sortLeftRight.ToolTipText = StringDB.LOC[1638];

            sortTopBottom = new ImageButton("@SortTopBottom_Frame0", "@SortTopBottom_Frame1");
            this.Controls.Add(sortTopBottom);
            sortTopBottom.Location = pd.GetPoint("SortUpDownPos");
            sortTopBottom.Click += new EventHandler(SortButton_Click);
            sortTopBottom.ToolTipText = StringDB.LOC[1639];

            sortByType = new ImageButton("@SortByType_Frame0", "@SortByType_Frame1");
            this.Controls.Add(sortByType);
            sortByType.Location = pd.GetPoint("SortByTypePos");
            sortByType.Click += new EventHandler(SortButton_Click);
            sortByType.ToolTipText = StringDB.LOC[1640];

            sortBySelectionNumber = new ImageButton("@SortByNumber_Frame0", "@SortByNumber_Frame1");
            this.Controls.Add(sortBySelectionNumber);
            sortBySelectionNumber.Location = pd.GetPoint("SortBySelectionPos");
            sortBySelectionNumber.Click += new EventHandler(SortButton_Click);
            sortBySelectionNumber.ToolTipText = StringDB.LOC[1641];

            // Loaded only when still null, so constructing further lists reuses the bitmap.
            if (groupListBorder == null)
            {
                groupListBorder = Battle.ImageManager.GetImage("@groupListBorder");
            }
        }

        /// <summary>
        /// Appends a row at the end without re-sorting and without a duplicate check; adding the
        /// same group twice yields two rows.
        /// </summary>
        public void AddGroup(Group g)
        {
            gvList.Add(new GroupViewer(g));
            displayPanel.ItemListChanged();
        }

        public void AddGroup(GroundGroup g)
        {
            gvList.Add(new GroupViewer(g));
            displayPanel.ItemListChanged();
        }

        /// <summary>
        /// Looks up the row by reference to its Group; only the first match is removed, and an
        /// absent group changes nothing and skips the list refresh.
        /// </summary>
        public void RemoveGroup(Group g)
        {
            IViewableListItem item = gvList.Find(x => (x as GroupViewer).Group == g);
            if (item != null)
            {
                gvList.Remove(item);
                displayPanel.ItemListChanged();
            }
        }

        public void RemoveGroup(GroundGroup g)
        {
            IViewableListItem item = gvList.Find(x => (x as GroupViewer).GroundGroup == g);
            if (item != null)
            {
                gvList.Remove(item);
                displayPanel.ItemListChanged();
            }
        }

        /// <summary>
        /// Empties the shared list and tells the panel its item count changed, leaving zero rows.
        /// </summary>
        public void Clear()
        {
            gvList.Clear();
            displayPanel.ItemListChanged();
        }

        /// <summary>
        /// Repaints only the matching row; groups not in the list are ignored.
        /// </summary>
        public void UpdateGroup(Group g)
        {
            IViewableListItem item = gvList.Find(x => (x as GroupViewer).Group == g);
            if (item != null)
            {
                displayPanel.InvalidateList(item);
            }
        }

        public void UpdateGroup(GroundGroup g)
        {
            IViewableListItem item = gvList.Find(x => (x as GroupViewer).GroundGroup == g);
            if (item != null)
            {
                displayPanel.InvalidateList(item);
            }
        }

        /// <summary>
        /// Repaints the whole panel without changing list contents or order.
        /// </summary>
        public void UpdateAllGroups()
        {
            displayPanel.Invalidate();
        }

        /// <summary>
        /// Collects only rows that wrap a ship Group, skipping ground-group rows; the capacity of
        /// gvList.Count is an upper bound, not the final size.
        /// </summary>
        public List<Group> GetGroupList()
        {
            List<Group> gl = new List<Group>(gvList.Count);
            foreach (IViewableListItem i in gvList)
            {
                GroupViewer gv = i as GroupViewer;
                if (gv.Group != null)
                {
                    gl.Add(gv.Group);
                }
            }

            return gl;
        }

        /// <summary>
        /// Mirror of GetGroupList that collects only rows wrapping a GroundGroup.
        /// </summary>
        public List<GroundGroup> GetGroundGroupList()
        {
            List<GroundGroup> gl = new List<GroundGroup>(gvList.Count);
            foreach (IViewableListItem i in gvList)
            {
                GroupViewer gv = i as GroupViewer;
                if (gv.GroundGroup != null)
                {
                    gl.Add(gv.GroundGroup);
                }
            }

            return gl;
        }

        /// <summary>
        /// Keeps the scroll panel's width but stretches its height to the bottom of this panel,
        /// leaving room for the bottom border and the outline's corner cut.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);

            int mouseBottomOffest = Descriptor.GetValue("BottomBorderSize");
            mouseBottomOffest += Descriptor.GetValue("OutlineCornerCut");

            Point p = Descriptor.GetPoint("ScrollPanelPos");
            // Guards against layout running before the constructor has assigned displayPanel.
            if (displayPanel != null)
            {
                // Example: Height 400, ScrollPanelPos.Y 30, BottomBorderSize 10 and
                // OutlineCornerCut 6 give a scroll panel height of 400 - 30 - 16 = 354.
                displayPanel.Size = new Size(displayPanel.Width, Height - p.Y - mouseBottomOffest);
                displayPanel.Location = p;
            }
        }

        /// <summary>
        /// Draws the border bitmap stretched to the panel's height, then outlines the remaining
        /// client area with clipped corners.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            Point p = Descriptor.GetPoint("BorderGraphicPos");
            Rectangle area = new Rectangle(p, groupListBorder.Size);
            // Only the height is stretched; the width stays the bitmap's own, which is also the
            // amount the outline is later shifted by.
            area.Height = Height - p.Y - Descriptor.GetValue("BorderGraphicBottom");

            e.Graphics.DrawImage(groupListBorder, area);

            int cut = Descriptor.GetValue("OutlineCornerCut");

            Rectangle rf = this.ClientRectangle;

            //Make sure we outline around the attached picture
            rf.Width -= area.Width;
            rf.X += area.Width;

            // The cut size is passed for two of the four corner arguments and zero for the other
            // two, so only those corners are clipped.
            Point[] points = UIHelper.CreateClippedCornerPoints(rf, cut, 0, 0, cut);
            UIHelper.OutlineCutRectangle(e.Graphics, points, Descriptor.GetColor("OutlineColor").pen);
        }


        //---------------------------------------------------------------------------
        // Sorting Buttons
        //---------------------------------------------------------------------------

        static bool sortByAIControl = true;

        /// <summary>
        /// Chooses a comparison from the clicked button and sorts gvList in place; the order holds
        /// until the next sort click, and rows added afterwards are simply appended.
        /// </summary>
        void SortButton_Click(object sender, EventArgs e)
        {
            Comparison<IViewableListItem> c = null;
            if (sender == sortLeftRight)
            {
                c = CompareByXPosition;
            }
            else if (sender == sortTopBottom)
            {
                c = CompareByYPosition;
            }
            else if (sender == sortByType)
            {
                c = CompareByType;
            }
            else if (sender == sortBySelectionNumber)
            {
                c = CompareBySelectionKey;
            }


            // Sorting reorders but does not change the item count, so a repaint is enough here
            // instead of ItemListChanged.
            gvList.Sort(c);
            displayPanel.Invalidate();
        }

        /// <summary>
        /// Orders player-controlled rows before AI ones, ships before ground groups, then rows with
        /// a nonzero selection number in ascending order, with number 0 last.
        /// </summary>
        static int CompareBySelectionKey(IViewableListItem first, IViewableListItem second)
        {
            GroupViewer f = first as GroupViewer;
            GroupViewer s = second as GroupViewer;

            int fk, sk;
            fk = f.Group != null ? f.Group.SelectionNumber : f.GroundGroup.SelectionNumber;
            sk = s.Group != null ? s.Group.SelectionNumber : s.GroundGroup.SelectionNumber;

            int result = CompareByAIControl(f, s);
            if (result != 0) return result;


            // Ship groups come before ground groups whenever the AI-control step ties; the
            // position and type comparisons use the same rule.
            if (f.GroundGroup == null && s.GroundGroup != null) return -1;
            if (f.GroundGroup != null && s.GroundGroup == null) return 1;

            // Example: selection numbers 3, 0 and 1 sort as 1, 3, 0, because a zero number is
            // pushed after any nonzero one before the numeric comparison.
            if (fk > 0 && sk == 0)
            {
                return -1;
            }
            else if (fk == 0 && sk > 0)
            {
                return 1;
            }
            else
            {
                if (fk > sk)
                {
                    return 1;
                }
                else if (fk < sk)
                {
                    return -1;
                }
            }

            return 0;
        }

        /// <summary>
        /// Compares the minimum corner of each group's bounding box on Y and places the larger Y
        /// first, which gives a descending order.
        /// </summary>
        static int CompareByYPosition(IViewableListItem first, IViewableListItem second)
        {
            GroupViewer f = first as GroupViewer;
            GroupViewer s = second as GroupViewer;

            int result = CompareByAIControl(f, s);
            if (result != 0) return result;

            if (f.GroundGroup == null && s.GroundGroup != null) return -1;
            if (f.GroundGroup != null && s.GroundGroup == null) return 1;


            Vector3 min1, min2, garbage;
            if (f.Group != null)
            {
                f.Group.Formation.BoundingBox(out min1, out garbage);
            }
            else
            {
                f.GroundGroup.GetBoundingBox(out min1, out garbage);
            }

            if (s.Group != null)
            {
                s.Group.Formation.BoundingBox(out min2, out garbage);
            }
            else
            {
                s.GroundGroup.GetBoundingBox(out min2, out garbage);
            }


            // Example: min Y of 50 against 20 returns -1, so the group at 50 is listed first.
            if (min1.Y < min2.Y)
            {
                return 1;
            }
            else if (min1.Y > min2.Y)
            {
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// Same box lookup as the Y comparison, but ascending on the minimum X: the smaller X is
        /// listed first.
        /// </summary>
        static int CompareByXPosition(IViewableListItem first, IViewableListItem second)
        {
            GroupViewer f = first as GroupViewer;
            GroupViewer s = second as GroupViewer;

            int result = CompareByAIControl(f, s);
            if (result != 0) return result;

            if (f.GroundGroup == null && s.GroundGroup != null) return -1;
            if (f.GroundGroup != null && s.GroundGroup == null) return 1;

            Vector3 min1, min2, garbage;

            if (f.Group != null)
            {
                f.Group.Formation.BoundingBox(out min1, out garbage);
            }
            else
            {
                f.GroundGroup.GetBoundingBox(out min1, out garbage);
            }

            if (s.Group != null)
            {
                s.Group.Formation.BoundingBox(out min2, out garbage);
            }
            else
            {
                s.GroundGroup.GetBoundingBox(out min2, out garbage);
            }

            if (min1.X > min2.X)
            {
                return 1;
            }
            else if (min1.X < min2.X)
            {
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// Compares groups by their most numerous unit type: higher construction cost first, then
        /// higher type Index, then larger head count.
        /// </summary>
        static int CompareByType(IViewableListItem first, IViewableListItem second)
        {
            GroupViewer f = first as GroupViewer;
            GroupViewer s = second as GroupViewer;

            int result = CompareByAIControl(f, s);
            if (result != 0) return result;

            if (f.GroundGroup == null && s.GroundGroup != null) return -1;
            if (f.GroundGroup != null && s.GroundGroup == null) return 1;


            // Each composition is sorted by count, descending, so element 0 is the type with the
            // most units; among tied counts, which type comes first is not fixed, because
            // List.Sort is unstable.
            List<Pair<MilitaryProductionItem, int>> ff = f.GetCompositionByType();
            List<Pair<MilitaryProductionItem, int>> ss = s.GetCompositionByType();

            // An empty group sorts before the other; two empty groups compare equal.
            if (ff.Count == 0) return ss.Count == 0 ? 0 : -1;
            if (ss.Count == 0) return 1;

            MilitaryProductionItem fo = ff[0].first;
            MilitaryProductionItem so = ss[0].first;

            // Example: if the first group's leading type costs 500 and the other's costs 300, this
            // returns -1 and the costlier group is listed first.
            if (fo.ConstructionCost > so.ConstructionCost) return -1;
            if (fo.ConstructionCost < so.ConstructionCost) return 1;

            int fi, si;

            // Both rows are of the same kind here, because the ship-versus-ground check above
            // already returned otherwise, so both leading types are the same class.
            if (fo is ShipType)
            {
                fi = (fo as ShipType).Index;
                si = (so as ShipType).Index;
            }
            else
            {
                fi = (fo as GroundUnitType).Index;
                si = (so as GroundUnitType).Index;
            }

            if (fi > si) return -1;
            if (fi < si) return 1;

            // The same leading type with more units of it sorts first.
            if (ff[0].second > ss[0].second)
            {
                return -1;
            }
            else if (ff[0].second < ss[0].second)
            {
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Pushes AI-controlled groups after player-controlled ones; it always does so while the
        /// static sortByAIControl flag is true, and returns 0 to skip this step when it is false.
        /// </summary>
        static int CompareByAIControl(GroupViewer first, GroupViewer second)
        {
            if (!sortByAIControl) 
                return 0;

            bool f = first.Group != null ? first.Group.AiControl : first.GroundGroup.AiControl;
            bool s = second.Group != null ? second.Group.AiControl : second.GroundGroup.AiControl;

            if (f && !s)
            {
                return 1;
            }
            else if (!f && s)
            {
                return -1;
            }

            return 0;
        }

        #region Click / Hover Handling for List

        /// <summary>
        /// Acts on a left single click over a row; if Ctrl is held and the group is already
        /// selected, it is deselected, otherwise it is selected with the Ctrl state passed along.
        /// </summary>
        void displayPanel_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                IViewableListItem item = displayPanel.ItemUnderMouse;

                GroupViewer gv = item as GroupViewer;
                if (gv != null)
                {
                    if (e.Clicks == 1)
                    {
                        // Reads the live keyboard modifier state rather than anything in the mouse
                        // event.
                        bool control = (Control.ModifierKeys & Keys.Control) == Keys.Control;
                        if (gv.Group != null)
                        {
                            if (gv.Group.Selected && control)
                            {
                                mb.UnSelect(gv.Group);
                            }
                            else
                            {
                                mb.Select(gv.Group, control);
                            }
                        }

                        // Checked separately from Group, but each row wraps only one kind, so at
                        // most one of the two branches acts.
                        if (gv.GroundGroup != null)
                        {
                            if (gv.GroundGroup.Selected && control)
                            {
                                mb.UnSelect(gv.GroundGroup);
                            }
                            else
                            {                    
                                mb.Select(gv.GroundGroup, control);
                            }
                        }
                    }
                }

                // Runs after any left click, even one over no row, so selection highlights
                // repaint.
                displayPanel.Invalidate();
            }
        }

        /// <summary>
        /// A left double-click on a row moves the battle view to the group's center, skipping
        /// clicks that land on no row.
        /// </summary>
        void displayPanel_DoubleClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                IViewableListItem item = displayPanel.ItemUnderMouse;
                if (item == null) return;

                GroupViewer gv = item as GroupViewer;
                if (e.Clicks == 2)
                {
                    if (gv.Group != null)
                    {
                        // Ship groups use their formation's computed center, while ground groups
                        // use the center of a bounding sphere built from their units.
                        Vector3 center = gv.Group.Formation.CalculateCenter();
                        MainBattlePanel.Current.CenterOnPos(center);
                    }
                    else
                    {
                        Vector3 center = GroundGroup.CalcBoundingSphere(gv.GroundGroup.Units).Center;
                        MainBattlePanel.Current.CenterOnPos(center);
                    }
                }
            }
        }

        /// <summary>
        /// Keeps each row's UnderMouse flag in step with the hovered item and repaints just the row
        /// that was left and the row that was entered.
        /// </summary>
        void displayPanel_MouseItemChanged(ListViewerPanel lvp, ListViewerPanel.MouseItemChangeEvent e)
        {
            if (e.oldItem != null)
            {
                GroupViewer gv = e.oldItem as GroupViewer;
                gv.UnderMouse = false;
                lvp.InvalidateList(e.oldItem);
            }

            if (e.newItem != null)
            {
                GroupViewer gv = e.newItem as GroupViewer;
                gv.UnderMouse = true;
                lvp.InvalidateList(e.newItem);
            }
        }

        #endregion

        /// <summary>
        /// A list row wrapping exactly one group: the public constructors set either Group or
        /// GroundGroup and leave the other null, and most members branch on which one is set.
        /// </summary>
        class GroupViewer : IViewableListItem, ISubControlToolTip, IAutoToolTip
        {
            public Group Group
            {
                get;
                private set;
            }

            public GroundGroup GroundGroup
            {
                get;
                private set;
            }

            /// <summary>
            /// Set only by the hover handler; Paint uses it to choose the under-mouse background
            /// when the group is not selected.
            /// </summary>
            bool _underMouse;
            public bool UnderMouse
            {
                get
                {
                    return _underMouse;
                }
                set
                {
                    _underMouse = value;
                }
            }

            /// <summary>
            /// Both public constructors chain to the private one, so descriptors and shared icons
            /// are ready before the group is assigned.
            /// </summary>
            public GroupViewer(Group g) : this()
            {
                Group = g;
            }

            public GroupViewer(GroundGroup g) : this()
            {
                GroundGroup = g;
            }

            PanelDescriptor descriptor;
            PanelDescriptor selectedPD;
            PanelDescriptor groundGroupPD;
            PanelDescriptor aiControlPD;
            PanelDescriptor underMousePD;

            /// <summary>
            /// Loads the row descriptor and its four background sub-panels per instance, and loads
            /// the shared icons and hit rectangles once.
            /// </summary>
            private GroupViewer()
            {
                descriptor = PanelDescriptor.GetDescriptor("GroupListItem");

                selectedPD = descriptor.GetSubPanel("SelectedBackground");
                groundGroupPD = descriptor.GetSubPanel("GroundUnitBackground");
                aiControlPD = descriptor.GetSubPanel("AIControlBackground");
                underMousePD = descriptor.GetSubPanel("UnderMouseBackground");

                // mixedUnitIcon doubles as the flag for all the static bitmaps and rectangles,
                // which are filled together on the first row created.
                if (mixedUnitIcon == null)
                {
                    mixedUnitIcon = Battle.ImageManager.GetImage("@MixedUnitIcon");
                    aiControlIcon = Battle.ImageManager.GetImage("@aiControlIcon");
                    retreatingActionIcon = Battle.ImageManager.GetImage("@retreatingActionIcon");
                    movingActionIcon = Battle.ImageManager.GetImage("@movingActionIcon");
                    underFireIcon = Battle.ImageManager.GetImage("@underFireIcon");
                    firingIcon = Battle.ImageManager.GetImage("@firingIcon");

                    // These rectangles are built from descriptor points without a row offset, so
                    // they are row-local; GetSubArea needs a row-relative point for them to line
                    // up with what Paint draws.
                    UnitIconArea1 = new Rectangle(descriptor.GetPoint("UnitIcon1Pos"), mixedUnitIcon.Size);
                    UnitIconArea2 = new Rectangle(descriptor.GetPoint("UnitIcon2Pos"), mixedUnitIcon.Size);
                    ActionIconArea1 = new Rectangle(descriptor.GetPoint("ActionIconPos"), movingActionIcon.Size);

                    firingArea = new Rectangle(descriptor.GetPoint("FiringIconPos"), firingIcon.Size);
                    underFireArea = new Rectangle(descriptor.GetPoint("UnderFireIconPos"), underFireIcon.Size);
                }
            }

            /// <summary>
            /// Every row takes the same height from the descriptor, whatever its group contains.
            /// </summary>
            public int Height
            {
                get
                {
                    return descriptor.Size.Height;
                }
            }

            #region IViewableListItem Members

            /// <summary>
            /// Rows host no child controls; everything is drawn in Paint.
            /// </summary>
            public IEnumerable<Control> Controls
            {
                get { return null; }
            }

            public void PositionControls(Rectangle r)
            {
            }

            /// <summary>
            /// Draws one row into r: a background chosen by state, the selection number, up to two
            /// unit icons with counts, an action icon, and under-fire and firing icons, recording
            /// the status icons it drew for the tooltip lookup.
            /// </summary>
            public void Paint(Graphics g, Rectangle r)
            {
                #region Draw Background
		
                // A group with no ships or units draws nothing at all, which also keeps
                // composition[0] below from indexing an empty list.
                if ((Group != null && Group.Ships.Count == 0) || (GroundGroup != null && GroundGroup.Units.Count == 0)) return;

                bool selected = Group != null ? Group.Selected : GroundGroup.Selected;
                bool aiControl = Group != null ? Group.AiControl : GroundGroup.AiControl;
                int selectionKey = Group != null ? Group.SelectionNumber : GroundGroup.SelectionNumber;

                // Background priority is selected, then under mouse, then AI control, then ground
                // group, then the plain row descriptor.
                PanelDescriptor bgPD = descriptor;
                if (selected)
                {
                    bgPD = selectedPD;
                }
                else if (UnderMouse)
                {
                    bgPD = underMousePD;
                }
                else if (aiControl)
                {
                    bgPD = aiControlPD;
                }
                else if (GroundGroup != null)
                {
                    bgPD = groundGroupPD;
                }

                // A fully transparent background colour (ARGB 0) skips the fill, so only the
                // descriptor's own background drawing runs.
                if (bgPD.Background.ToArgb() != 0x00000000)
                {
                    g.FillRectangle(new SolidBrush(bgPD.Background), r);
                }

                bgPD.DrawBackground(g, r);

                #endregion

                if (selectionKey != 0)
                {
                    string selectionKeyString;
                    // Selection number 10 is shown as "0"; other nonzero numbers print as they
                    // are.
                    if (selectionKey == 10)
                    {
                        selectionKeyString = "0";
                    }
                    else
                    {
                        selectionKeyString = selectionKey.ToString();
                    }

                    TextStyle format = descriptor.GetTextStyle("GroupNumberStyle");
                    Point p;
                    p = descriptor.GetPoint("GroupNumberPos");
                    p.Offset(r.Location);
                    g.DrawString(selectionKeyString, format.font, format.brush, p);
                }

                // Recomputed on every paint from the group's current members, sorted by count,
                // descending.
                List<Pair<MilitaryProductionItem, int>> composition = GetCompositionByType();


                TextStyle numberFormat = descriptor.GetTextStyle("UnitNumberStyle");

                Point iconPos;

                iconPos = descriptor.GetPoint("UnitIcon1Pos");
                iconPos.Offset(r.Location);
                Bitmap ic = composition[0].first.Icon;
                g.DrawImage(ic, iconPos);
                
                iconPos = descriptor.GetPoint("UnitNumber1Pos");
                iconPos.Offset(r.Location);
                g.DrawString(composition[0].second.ToString(), numberFormat.font, numberFormat.brush, iconPos);
                

                // Example: 5 of type A, 3 of B and 2 of C show A with 5 and then the mixed icon
                // with 3 + 2 = 5; with only A and B, the second slot shows B's own icon and 3.
                if (composition.Count > 1)
                {
                    int secondCount;
                    if (composition.Count == 2)
                    {
                        ic = composition[1].first.Icon;
                        secondCount = composition[1].second;
                    }
                    else
                    {
                        ic = mixedUnitIcon;
                        secondCount = 0;
                        for (int i = 1; i < composition.Count; i++)
                        {
                            secondCount += composition[i].second;
                        }
                    }

                    iconPos = descriptor.GetPoint("UnitIcon2Pos");
                    iconPos.Offset(r.Location);
                    g.DrawImage(ic, iconPos);

                    iconPos = descriptor.GetPoint("UnitNumber2Pos");
                    iconPos.Offset(r.Location);
                    g.DrawString(secondCount.ToString(), numberFormat.font, numberFormat.brush, iconPos);
                }

                bool moving = Group != null ? Group.IsMoving : GroundGroup.IsMoving;
                // Only ship groups can show the retreating icon; for ground groups the value is
                // always false.
                bool retreating = Group != null ? Group.IsRetreating : false;
                // Chosen with the priority AI control, retreating, moving, and kept in a field so
                // GetSubArea can tell which action icon is showing.
                action1BM = null;
                if (aiControl)
                {
                    action1BM = aiControlIcon;
                }
                else if (retreating)
                {
                    action1BM = retreatingActionIcon;
                }
                else if (moving)
                {
                    action1BM = movingActionIcon;
                }

                if (action1BM != null)
                {
                    iconPos = descriptor.GetPoint("ActionIconPos");
                    iconPos.Offset(r.Location);
                    g.DrawImage(action1BM, iconPos);
                }


                // underFireBM and firingBM are set or cleared on each paint, so their tooltips
                // appear only while the icon was drawn last time.
                bool underfire = Group != null ? Group.UnderFire : GroundGroup.UnderFire;
                if (underfire)
                {
                    underFireBM = underFireIcon;
                    iconPos = underFireArea.Location;
                    iconPos.Offset(r.Location);
                    g.DrawImage(underFireBM, iconPos);
                }
                else
                {
                    underFireBM = null;
                }

                bool firing = Group != null ? Group.Firing : GroundGroup.Firing;
                if (firing)
                {
                    firingBM = firingIcon;
                    iconPos = firingArea.Location;
                    iconPos.Offset(r.Location);
                    g.DrawImage(firingBM, iconPos);
                }
                else
                {
                    firingBM = null;
                }

                
            }

            #endregion

            static Bitmap mixedUnitIcon;
            static Bitmap aiControlIcon;
            static Bitmap retreatingActionIcon;
            static Bitmap movingActionIcon;
            static Bitmap underFireIcon;
            static Bitmap firingIcon;

            static Rectangle UnitIconArea1;
            static Rectangle UnitIconArea2;
            static Rectangle ActionIconArea1;
            static Rectangle underFireArea;
            static Rectangle firingArea;

            Bitmap action1BM;
            Bitmap underFireBM;
            Bitmap firingBM;

            /// <summary>
            /// Counts members by type into pairs of type and count, then sorts the pairs by count,
            /// descending.
            /// </summary>
            public List<Pair<MilitaryProductionItem, int>> GetCompositionByType()
            {
                List<Pair<MilitaryProductionItem, int>> composition = new List<Pair<MilitaryProductionItem, int>>();
                if (Group != null)
                {
                    foreach (BShip s in Group.Ships)
                    {
                        // Linear search by type reference: the first unit of a type adds a pair
                        // with count 1, and later units increment that pair.
                        Pair<MilitaryProductionItem, int> units = composition.Find(x => x.first == s.ShipType);
                        if (units == null)
                        {
                            units = new Pair<MilitaryProductionItem, int>(s.ShipType, 1);
                            composition.Add(units);
                        }
                        else
                        {
                            units.second++;
                        }
                    }
                }
                if (GroundGroup != null)
                {
                    foreach (BGroundUnit u in GroundGroup.Units)
                    {
                        Pair<MilitaryProductionItem, int> units = composition.Find(x => x.first == u.Type);
                        if (units == null)
                        {
                            units = new Pair<MilitaryProductionItem, int>(u.Type, 1);
                            composition.Add(units);
                        }
                        else
                        {
                            units.second++;
                        }
                    }
                }

                // List.Sort is unstable, so types with equal counts may come out in any order.
                composition.Sort(
                   delegate(Pair<MilitaryProductionItem, int> f, Pair<MilitaryProductionItem, int> s)
                   {
                       if (f.second > s.second)
                       {
                           return -1;
                       }
                       else if (f.second < s.second)
                       {
                           return 1;
                       }
                       return 0;
                   }
                    );

                return composition;
            }
            /// <summary>
            /// Example: 3 units give "3: " plus the plural name, while 1 unit uses the singular
            /// Name.
            /// </summary>
            string UnitDescription(MilitaryProductionItem item, int n)
            {
                string suffix = item.Name;
                if (n > 1)
                {
                    suffix = item.Plural;
                }
                return n.ToString() + ": " + suffix;
            }

            #region ISubControlToolTip Members

            /// <summary>
            /// Maps a row-local point to a tooltip: the first icon describes the leading type, the
            /// second icon lists every other type, and the status areas describe the icons recorded
            /// by the last Paint.
            /// </summary>
            public IAutoToolTip GetSubArea(Point p)
            {
                string tip = null;

                if (UnitIconArea1.Contains(p))
                {
                    List<Pair<MilitaryProductionItem, int>> composition = GetCompositionByType();
                    if (composition.Count > 0)
                    {
                        tip = UnitDescription(composition[0].first, composition[0].second);
                    }

                    
                }
                else if (UnitIconArea2.Contains(p))
                {
                    List<Pair<MilitaryProductionItem, int>> composition = GetCompositionByType();
                    if (composition.Count > 1)
                    {
                        tip = "";
                        // Joins one description per remaining type with newlines, with no newline
                        // after the last entry.
                        for (int i = 1; i < composition.Count; i++)
                        {
                            tip += UnitDescription(composition[i].first, composition[i].second);
                            if (i != composition.Count - 1)
                            {
                                tip += "\n";
                            }
                        }
                    }
                    
                }
                else if (ActionIconArea1.Contains(p))
                {
                    // Depends on Paint having run, since action1BM is only assigned there; before
                    // the first paint it is null and no action tip is given.
                    if (action1BM == aiControlIcon)
                    {
                        tip = StringDB.LOC[1642];
                    }
                    else if (action1BM == retreatingActionIcon)
                    {
                        tip = StringDB.LOC[1643];
                    }

                    if (action1BM == movingActionIcon)
                    {
                        tip = StringDB.LOC[1644];
                    }
                }
                else if (underFireArea.Contains(p))
                {
                    if (underFireBM != null)
                    {
                        tip = StringDB.LOC[1645];
                    }
                }
                else if (firingArea.Contains(p))
                {
                    if (firingBM != null)
                    {
                        tip = StringDB.LOC[1646];
                    }
                }

                // Returns this row as the tooltip source with its text set, or null when the point
                // hits no area or the area has nothing to describe.
                if (tip != null)
                {
                    ToolTipText = tip;
                    return this;
                }

                return null;
            }

            /// <summary>
            /// Written by GetSubArea just before it returns this row.
            /// </summary>
            public string ToolTipText { get; set; }

            #endregion
        }
    }
}

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Cydato.Forms
{
    /// <summary>
    /// A vertical list of IViewableListItems drawn one under the other, scrolled by a custom
    /// scroll bar. It keeps track of the item under the mouse (descending into containers),
    /// highlights mouseable items and raises MouseItemChanged when that item changes.
    /// Scroll values are in pixels.
    /// </summary>
    internal class ListViewerPanel : BufferedPanel
    {
        public delegate void ItemUnderMouseChangeDelegate(ListViewerPanel lvp, MouseItemChangeEvent e);

        public class MouseItemChangeEvent : EventArgs
        {
            public IViewableListItem oldItem;
            public IViewableListItem newItem;

            public MouseItemChangeEvent(IViewableListItem oldItem, IViewableListItem newItem)
            {
                this.oldItem = oldItem;
                this.newItem = newItem;
            }
        }

        public event ItemUnderMouseChangeDelegate MouseItemChanged;

        protected CustomVScrollBar scrollBar;
        /// <summary>
        /// The area the items are drawn in: the client area less the scroll bar, when the bar
        /// is shown inside the panel.
        /// </summary>
        protected Rectangle innerRectangle;

        private List<IViewableListItem> _itemList;
        private List<Control> itemControls = new List<Control>();
        private bool _fixedPositionScrollBar;
        private int _scrollBarSeparation;
        private int totalHeight;
        private Point mousePos = new Point(-1, -1);

        public ListViewerPanel(CustomVScrollBar sb)
        {
            scrollBar = sb;
            scrollBar.Value = 0;
            scrollBar.Hide();
            scrollBar.Scroll += new ScrollEventHandler(scrollBar_Scroll);
            // A bar the owner has already put on its own panel stays there.
            if (scrollBar.Parent == null)
                Controls.Add(scrollBar);
            innerRectangle = ClientRectangle;
        }

        /// <summary>
        /// The items shown. Setting a list (even the same one again) rebuilds the view and
        /// scrolls back to the top.
        /// </summary>
        public List<IViewableListItem> ItemList
        {
            get { return _itemList; }
            set
            {
                _itemList = value;
                scrollBar.Value = 0;
                ItemListChanged();
            }
        }

        public IViewableListItem ItemUnderMouse
        {
            get;
            protected set;
        }

        /// <summary>
        /// When true the scroll bar is placed by the owner of the panel (in the panel's parent),
        /// and the panel only shows, hides and sets it up.
        /// </summary>
        public bool FixedPositionScrollBar
        {
            get { return _fixedPositionScrollBar; }
            set
            {
                _fixedPositionScrollBar = value;
                if (value)
                {
                    if (scrollBar.Parent == this)
                        Controls.Remove(scrollBar);
                }
                else if (!Controls.Contains(scrollBar))
                    Controls.Add(scrollBar);
                ItemListChanged();
            }
        }

        /// <summary>
        /// Gap in pixels between the items and a scroll bar shown inside the panel.
        /// </summary>
        public int ScrollBarSeparation
        {
            get { return _scrollBarSeparation; }
            set
            {
                _scrollBarSeparation = value;
                ItemListChanged();
            }
        }

        public int ScrollPos
        {
            get { return scrollBar.Value; }
            set
            {
                scrollBar.Value = ClampScroll(value);
                LayoutItems();
            }
        }

        public void MakeSingleBuffered()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer, false);
            UpdateStyles();
        }

        /// <summary>
        /// To be called after the items of ItemList (or their heights) changed: the child
        /// controls, the scroll bar and the item under the mouse are brought up to date.
        /// </summary>
        public void ItemListChanged()
        {
            // Controls of items that left the list are taken off the panel, those of new
            // items put on it.
            List<Control> newControls = new List<Control>();
            if (_itemList != null)
            {
                foreach (IViewableListItem item in _itemList)
                {
                    IEnumerable<Control> cl = item.Controls;
                    if (cl == null)
                        continue;
                    foreach (Control c in cl)
                        newControls.Add(c);
                }
            }
            SuspendLayout();
            foreach (Control c in itemControls)
            {
                if (!newControls.Contains(c))
                    Controls.Remove(c);
            }
            foreach (Control c in newControls)
            {
                if (!Controls.Contains(c))
                    Controls.Add(c);
            }
            itemControls = newControls;
            if (!_fixedPositionScrollBar && !Controls.Contains(scrollBar))
                Controls.Add(scrollBar);

            if (_itemList != null)
            {
                foreach (IViewableListItem item in _itemList)
                {
                    IContainerListItem cli = item as IContainerListItem;
                    if (cli != null)
                        cli.ShowHideControls(true);
                }
            }
            ResumeLayout(false);

            LayoutItems();
            CheckItemUnderMouse(CurrentMousePoint());
        }

        /// <summary>
        /// Rebuilds the list and scrolls so its last item shows at the bottom.
        /// </summary>
        public void PositionAtEnd()
        {
            ItemListChanged();
            scrollBar.Value = ClampScroll(totalHeight);
            LayoutItems();
            CheckItemUnderMouse(CurrentMousePoint());
        }

        /// <summary>
        /// Repaints the area of one item only.
        /// </summary>
        public void InvalidateList(IViewableListItem item)
        {
            if (item == null)
                return;
            Point p = GetItemPostion(item);
            if (p.Y == int.MinValue)
                return;
            Invalidate(new Rectangle(innerRectangle.X, p.Y, innerRectangle.Width, item.Height));
        }

        /// <summary>
        /// Top-left corner of an item (also one inside a container) in client coordinates, or
        /// int.MinValue in both coordinates when the item is not in the list.
        /// </summary>
        public Point GetItemPostion(IViewableListItem item)
        {
            if (_itemList != null)
            {
                int y = innerRectangle.Y - scrollBar.Value;
                foreach (IViewableListItem i in _itemList)
                {
                    if (i == item)
                        return new Point(innerRectangle.X, y);
                    BaseExpandingContainer bec = i as BaseExpandingContainer;
                    if (bec != null)
                    {
                        Point offset;
                        if (bec.GetItemOffset(item, out offset))
                            return new Point(innerRectangle.X + offset.X, y + offset.Y);
                    }
                    else
                    {
                        IContainerListItem cli = i as IContainerListItem;
                        if (cli != null && cli.Contains(item))
                            return new Point(innerRectangle.X, y);
                    }
                    y += i.Height;
                }
            }
            return new Point(int.MinValue, int.MinValue);
        }

        /// <summary>
        /// Finds the item under the last known mouse position and, if it changed, calls
        /// OnMouseItemChanged.
        /// </summary>
        protected virtual void CheckItemUnderMouse()
        {
            IViewableListItem item = null;
            Point pt = mousePos;
            if (_itemList != null && ClientRectangle.Contains(pt) && innerRectangle.Contains(pt))
            {
                int y = innerRectangle.Y - scrollBar.Value;
                foreach (IViewableListItem i in _itemList)
                {
                    int h = i.Height;
                    if (pt.Y >= y && pt.Y < y + h)
                    {
                        item = i;
                        // Inside a container the point is made relative to its top-left; a miss
                        // (the header, say) leaves the container itself under the mouse.
                        IContainerListItem cli = i as IContainerListItem;
                        if (cli != null)
                        {
                            IViewableListItem sub = cli.GetItemAtPos(new Point(pt.X - innerRectangle.X, pt.Y - y));
                            if (sub != null)
                                item = sub;
                        }
                        break;
                    }
                    y += h;
                }
            }

            if (item != ItemUnderMouse)
            {
                IViewableListItem oldItem = ItemUnderMouse;
                ItemUnderMouse = item;
                OnMouseItemChanged(item, oldItem);
            }
        }

        private Point CurrentMousePoint()
        {
            return IsHandleCreated ? PointToClient(MousePosition) : new Point(-1, -1);
        }

        private void CheckItemUnderMouse(Point p)
        {
            mousePos = p;
            CheckItemUnderMouse();
        }

        /// <summary>
        /// Moves the highlight of mouseable items and raises MouseItemChanged.
        /// </summary>
        protected virtual void OnMouseItemChanged(IViewableListItem newItem, IViewableListItem oldItem)
        {
            IMouseableListItem oldMouseable = oldItem as IMouseableListItem;
            if (oldMouseable != null)
            {
                oldMouseable.Highlight = false;
                InvalidateList(oldItem);
            }
            IMouseableListItem newMouseable = newItem as IMouseableListItem;
            if (newMouseable != null)
            {
                newMouseable.Highlight = true;
                InvalidateList(newItem);
            }

            if (MouseItemChanged != null)
                MouseItemChanged(this, new MouseItemChangeEvent(oldItem, newItem));
        }

        private int ClampScroll(int v)
        {
            int max = totalHeight - innerRectangle.Height;
            if (v > max)
                v = max;
            if (v < 0)
                v = 0;
            return v;
        }

        /// <summary>
        /// Works out the total height, shows or hides the scroll bar (which changes the inner
        /// rectangle) and positions the child controls of the items.
        /// </summary>
        private void LayoutItems()
        {
            totalHeight = 0;
            if (_itemList != null)
            {
                foreach (IViewableListItem item in _itemList)
                    totalHeight += item.Height;
            }

            Rectangle client = ClientRectangle;
            bool needBar = totalHeight > client.Height;
            innerRectangle = client;
            if (needBar && !_fixedPositionScrollBar)
            {
                innerRectangle.Width -= scrollBar.Width + _scrollBarSeparation;
                scrollBar.Location = new Point(client.Right - scrollBar.Width, client.Top);
                scrollBar.Height = client.Height;
            }

            if (needBar)
            {
                scrollBar.Maximum = totalHeight;
                scrollBar.LargeChange = Math.Max(1, innerRectangle.Height);
                int small = (_itemList.Count > 0) ? _itemList[0].Height : 1;
                scrollBar.SmallChange = Math.Max(1, Math.Min(small, innerRectangle.Height));
                scrollBar.Value = ClampScroll(scrollBar.Value);
                scrollBar.Show();
            }
            else
            {
                scrollBar.Value = 0;
                scrollBar.Hide();
            }

            if (_itemList != null)
            {
                int y = innerRectangle.Y - scrollBar.Value;
                foreach (IViewableListItem item in _itemList)
                {
                    int h = item.Height;
                    item.PositionControls(new Rectangle(innerRectangle.X, y, innerRectangle.Width, h));
                    y += h;
                }
            }
            Invalidate();
        }

        void scrollBar_Scroll(object sender, ScrollEventArgs e)
        {
            LayoutItems();
            CheckItemUnderMouse(CurrentMousePoint());
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            if (scrollBar != null)
                LayoutItems();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (_itemList == null)
                return;

            Graphics g = e.Graphics;
            Region oldClip = g.Clip;
            g.SetClip(innerRectangle, System.Drawing.Drawing2D.CombineMode.Intersect);
            int y = innerRectangle.Y - scrollBar.Value;
            foreach (IViewableListItem item in _itemList)
            {
                int h = item.Height;
                Rectangle r = new Rectangle(innerRectangle.X, y, innerRectangle.Width, h);
                if (r.IntersectsWith(e.ClipRectangle))
                    item.Paint(g, r);
                y += h;
                if (y > innerRectangle.Bottom)
                    break;
            }
            g.Clip = oldClip;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            CheckItemUnderMouse(e.Location);
            base.OnMouseMove(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            CheckItemUnderMouse(e.Location);
            base.OnMouseDown(e);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            // Handlers of MouseClick read ItemUnderMouse, so it is brought up to the click point.
            CheckItemUnderMouse(e.Location);
            base.OnMouseClick(e);
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            CheckItemUnderMouse(e.Location);
            base.OnMouseDoubleClick(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            CheckItemUnderMouse(new Point(-1, -1));
            base.OnMouseLeave(e);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            if (scrollBar.Visible)
            {
                int lines = e.Delta / SystemInformation.MouseWheelScrollDelta;
                scrollBar.Value = ClampScroll(scrollBar.Value - lines * scrollBar.SmallChange);
            }
            base.OnMouseWheel(e);
        }

        /// <summary>
        /// One line of text in a single font and colour.
        /// </summary>
        public class StringItem : IViewableListItem
        {
            public string Text;
            Font font;
            SolidBrush brush;

            public StringItem(string s, Font f, Color c)
            {
                Text = s;
                font = f;
                brush = new SolidBrush(c);
            }

            public int Height { get { return font.Height; } }
            public IEnumerable<Control> Controls { get { return null; } }
            public void PositionControls(Rectangle r) { }
            public void Paint(Graphics g, Rectangle r)
            {
                g.DrawString(Text, font, brush, r.Location);
            }
        }

        /// <summary>
        /// One line of tagged text (bold, italic...) drawn by a TaggedTextRenderer.
        /// </summary>
        public class TaggedTextItem : IViewableListItem
        {
            public string Text;
            TaggedTextRenderer renderer;

            public TaggedTextItem(string s, TaggedTextRenderer ttr)
            {
                Text = s;
                renderer = ttr;
            }

            public int Height { get { return renderer.GetTallestFontHeight(); } }
            public IEnumerable<Control> Controls { get { return null; } }
            public void PositionControls(Rectangle r) { }
            public void Paint(Graphics g, Rectangle r)
            {
                renderer.DrawText(g, Text, r.Location);
            }
        }

        /// <summary>
        /// Empty space of a given height.
        /// </summary>
        public class Spacer : IViewableListItem
        {
            int height;

            public Spacer(int h)
            {
                height = h;
            }

            public int Height { get { return height; } }
            public IEnumerable<Control> Controls { get { return null; } }
            public void PositionControls(Rectangle r) { }
            public void Paint(Graphics g, Rectangle r) { }
        }

        /// <summary>
        /// A separator bitmap, centred across the row.
        /// </summary>
        public class GraphicSpacer : IViewableListItem
        {
            Bitmap bitmap;

            public GraphicSpacer(Bitmap bm)
            {
                bitmap = bm;
            }

            public int Height { get { return bitmap.Height; } }
            public IEnumerable<Control> Controls { get { return null; } }
            public void PositionControls(Rectangle r) { }
            public void Paint(Graphics g, Rectangle r)
            {
                g.DrawImageUnscaled(bitmap, r.X + (r.Width - bitmap.Width) / 2, r.Y);
            }
        }

        /// <summary>
        /// A header that shows its child items below it while Expanded. Subclasses paint the
        /// header and put its controls in HeaderControls.
        /// </summary>
        public abstract class BaseExpandingContainer : IContainerListItem
        {
            protected ListViewerPanel parent;
            protected List<Control> HeaderControls = new List<Control>();
            protected List<IViewableListItem> items = new List<IViewableListItem>();
            private bool expanded;
            private bool shown = true;

            public BaseExpandingContainer(ListViewerPanel parent)
            {
                this.parent = parent;
            }

            protected abstract int HeaderHeight { get; }
            protected abstract void PaintHeader(Graphics g, Rectangle r);

            /// <summary>
            /// Opening or closing shows or hides the child controls and re-lays the whole list.
            /// </summary>
            public bool Expanded
            {
                get { return expanded; }
                set
                {
                    if (expanded == value)
                        return;
                    expanded = value;
                    ShowHideControls(shown);
                    if (parent != null)
                        parent.ItemListChanged();
                }
            }

            public IContainerListItem Container { get; set; }

            public int Count { get { return items.Count; } }

            public void Add(IViewableListItem item)
            {
                items.Add(item);
            }

            public void Clear()
            {
                items.Clear();
            }

            /// <summary>
            /// The header controls follow show; child controls only show while expanded too.
            /// </summary>
            public void ShowHideControls(bool show)
            {
                shown = show;
                foreach (Control c in HeaderControls)
                    c.Visible = show;
                bool showChildren = show && expanded;
                foreach (IViewableListItem item in items)
                {
                    IContainerListItem cli = item as IContainerListItem;
                    if (cli != null)
                        cli.ShowHideControls(showChildren);
                    else if (item.Controls != null)
                    {
                        foreach (Control c in item.Controls)
                            c.Visible = showChildren;
                    }
                }
            }

            public IViewableListItem GetItemAtPos(Point p)
            {
                int y = HeaderHeight;
                if (p.Y < y || !expanded)
                    return null;
                foreach (IViewableListItem item in items)
                {
                    int h = item.Height;
                    if (p.Y >= y && p.Y < y + h)
                    {
                        IContainerListItem cli = item as IContainerListItem;
                        if (cli != null)
                        {
                            IViewableListItem sub = cli.GetItemAtPos(new Point(p.X, p.Y - y));
                            if (sub != null)
                                return sub;
                        }
                        return item;
                    }
                    y += h;
                }
                return null;
            }

            public bool Contains(IViewableListItem it)
            {
                foreach (IViewableListItem item in items)
                {
                    if (item == it)
                        return true;
                    IContainerListItem cli = item as IContainerListItem;
                    if (cli != null && cli.Contains(it))
                        return true;
                }
                return false;
            }

            /// <summary>
            /// Offset of a shown descendant from the container's top-left.
            /// </summary>
            internal bool GetItemOffset(IViewableListItem it, out Point offset)
            {
                offset = Point.Empty;
                if (!expanded)
                    return false;
                int y = HeaderHeight;
                foreach (IViewableListItem item in items)
                {
                    if (item == it)
                    {
                        offset = new Point(0, y);
                        return true;
                    }
                    BaseExpandingContainer bec = item as BaseExpandingContainer;
                    Point sub;
                    if (bec != null && bec.GetItemOffset(it, out sub))
                    {
                        offset = new Point(sub.X, y + sub.Y);
                        return true;
                    }
                    y += item.Height;
                }
                return false;
            }

            #region IViewableListItem Members

            public int Height
            {
                get
                {
                    int h = HeaderHeight;
                    if (expanded)
                    {
                        foreach (IViewableListItem item in items)
                            h += item.Height;
                    }
                    return h;
                }
            }

            /// <summary>
            /// The header controls and those of every child, so the panel holds them all.
            /// </summary>
            public IEnumerable<Control> Controls
            {
                get
                {
                    List<Control> all = new List<Control>(HeaderControls);
                    foreach (IViewableListItem item in items)
                    {
                        if (item.Controls != null)
                            all.AddRange(item.Controls);
                    }
                    return all;
                }
            }

            public virtual void PositionControls(Rectangle r)
            {
                if (!expanded)
                    return;
                int y = r.Y + HeaderHeight;
                foreach (IViewableListItem item in items)
                {
                    int h = item.Height;
                    item.PositionControls(new Rectangle(r.X, y, r.Width, h));
                    y += h;
                }
            }

            public void Paint(Graphics g, Rectangle r)
            {
                PaintHeader(g, new Rectangle(r.X, r.Y, r.Width, HeaderHeight));
                if (!expanded)
                    return;
                int y = r.Y + HeaderHeight;
                foreach (IViewableListItem item in items)
                {
                    int h = item.Height;
                    item.Paint(g, new Rectangle(r.X, y, r.Width, h));
                    y += h;
                }
            }

            #endregion
        }
    }
}

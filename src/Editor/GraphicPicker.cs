/*
 * Bordered panel in the star map editor that lists pickable items for the current edit mode inside
 * a scrolling ListViewerPanel. Background and Dust modes show texture thumbnails, filtered to
 * large or small by FilterLargeItems and scaled by one shared zoom. Star and Wormholes modes show
 * fixed localized text items. Changing Mode or FilterLargeItems rebuilds the list and disposes the
 * old items. Left-clicking a thumbnail makes it the single selection and reports its texture
 * element to the parent StarMapEditor.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using Cydato;
using Cydato.Forms;
using Armada2526.SharedUI;

namespace Armada2526.Editor
{
    class GraphicPicker : UserControl
    {
        private ArmadaVScrollBar scrollBar = new ArmadaVScrollBar();

        /// <summary>
        /// One-pixel insets that leave room for the border drawn in OnPaint.
        /// </summary>
        private const int leftBorder = 1;
        private const int rightBorder = 1;
        private const int topBorder = 1;
        private const int bottomBorder = 1;
        ImageManager imageManager;
        /// <summary>
        /// Area inside the border, recomputed in OnResize. The list view is sized to fill it.
        /// </summary>
        Rectangle innerRectangle;
        TextureElementViewer _selectedItem = null;
        bool _filterLargeItems = true;
        StarMapEditor.EditMode _mode;

        ListViewerPanel listView;

        public GraphicPicker(ImageManager im)
        {
            this.imageManager = im;

            BorderStyle = BorderStyle.None;

            // UserPaint and Opaque mean the background is not erased for this control. OnPaint
            // draws only the border, and the list view covers the interior.
            this.SetStyle(ControlStyles.UserPaint
                | ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint, true);
            this.UpdateStyles();

            // Setting Size raises OnResize before listView exists, which is why OnResize checks
            // for null. It also computes innerRectangle for the next lines: 230x400 gives
            // (1,1,228,398).
            this.Size = this.MaximumSize = PreferredSize;


            listView = new ListViewerPanel(scrollBar);
            listView.MakeSingleBuffered();
            listView.Location = new Point(leftBorder, topBorder);
            listView.Size = new Size(innerRectangle.Width, innerRectangle.Height);

            // Builds the list for the initial Mode, which is the default value of _mode.
            MakeListOfGraphics();


            Controls.Add(listView);
            BackColor = Color.Black;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Items that implement IDisposable are disposed here before the base control is
                // disposed.
                List<IViewableListItem> list = listView.ItemList;
                if (list != null)
                {
                    foreach (IViewableListItem item in list)
                    {
                        if (item is IDisposable)
                            ((IDisposable)item).Dispose();
                    }
                }
            }
            base.Dispose(disposing);
        }

        public TextureElementViewer SelectedItem
        {
            get { return _selectedItem; }
            protected set { _selectedItem = value; }
        }


        public StarMapEditor.EditMode Mode
        {
            get { return _mode; }
            set
            {
                // The list is rebuilt only on an actual change, so setting the same mode again
                // keeps the current selection and items.
                if (_mode != value)
                {
                    _mode = value;
                    MakeListOfGraphics();
                    Invalidate();
                }
            }
        }

        public bool FilterLargeItems
        {
            get { return _filterLargeItems; }
            set
            {
                if (_filterLargeItems != value)
                {
                    _filterLargeItems = value;
                    MakeListOfGraphics();
                    Invalidate();
                }
            }
        }

        
        /// <summary>
        /// Fixed size, which the constructor also uses as MaximumSize. The declaration hides
        /// Control.PreferredSize rather than overriding it.
        /// </summary>
        public Size PreferredSize
        {
            get { return new Size(230,400); }
        }


        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;

            Rectangle r = ClientRectangle;
            // DrawRectangle covers width+1 by height+1 pixels, so the size is shrunk by one to
            // keep the right and bottom edges inside the client area.
            r.Width -= 1;
            r.Height -= 1;
            g.DrawRectangle(CommonUI.ListViewerBorder.pen, r);
        }

        protected override void OnResize(EventArgs e)
        {
            innerRectangle = new Rectangle(leftBorder, topBorder, Width - leftBorder - rightBorder, Height - topBorder - bottomBorder);

            if (listView != null)
            {
                listView.Location = new Point(leftBorder, topBorder);
                listView.Size = new Size(innerRectangle.Width, innerRectangle.Height);
            }

            base.OnResize(e);
        }

        protected void MakeListOfGraphics()
        {
            // Old items are disposed before the list is replaced further down.
            List<IViewableListItem> items = listView.ItemList;
            if (items != null)
            {
                foreach (IViewableListItem item in items)
                {
                    if (item is IDisposable)
                        ((IDisposable)item).Dispose();
                }
            }


            //pick the right graphics for the editing mode
            System.Predicate<TextureElement> predicate = null;
            List<TextureElement> elements = new List<TextureElement>();
            // Star and Wormholes modes fill the list with text items and return early, skipping
            // the zoom step. Any mode not listed leaves elements empty, which produces an empty
            // list.
            switch (Mode)
            {
                case StarMapEditor.EditMode.Background:
                case StarMapEditor.EditMode.Dust:
                    if (FilterLargeItems)
                        predicate = FilterLarge;
                    else
                        predicate = FilterSmall;

                    if (Mode == StarMapEditor.EditMode.Dust)
                    {
                        // Dust elements are excluded when their UserInfo contains "NoRandom".
                        // Background elements are kept only when UseInRandom is set.
                        elements.AddRange(Utils.Filter(imageManager.dustElements, delegate(TextureElement x) { return !x.UserInfo.Contains("NoRandom"); }));

                    }
                    else
                    {
                        foreach (BackgroundGraphicElement te in imageManager.backgroundElements)
                        {
                            if (te.UseInRandom)
                                elements.Add(te);
                        } 
                    }
                    break;
                case StarMapEditor.EditMode.Star:
                    AddGraphicsStarMode();
                    return;
                case StarMapEditor.EditMode.Wormholes:
                    AddGraphicsWormholeMode();
                    return;
            }

            // The large or small filter is applied after the mode's elements are gathered.
            if (predicate != null)
                elements = elements.FindAll(predicate);

            //work out the correct mini-zoom-level to make them all fit in the panel
            float zoom = 1f;
            foreach (TextureElement te in elements)
            {
                //try shrinking the image to fit its width to the panel's width
                float candidateZoom = (float)ClientRectangle.Width / (float)te.Width;

                //we don't want to expand small images
                if (candidateZoom < 1f && candidateZoom < zoom)
                {
                    zoom = candidateZoom;
                }
            }

            //Make the viewers
            List<IViewableListItem> newitems = new List<IViewableListItem>();
            foreach (TextureElement te in elements)
            {
                TextureElementViewer tev = new TextureElementViewer(te);
                tev.GraphicScale = zoom;
                // The viewer spans the width inside the borders, and its height is the scaled
                // texture height: 300 high at zoom 0.5 gives 150.
                tev.Size = new Size(ClientRectangle.Width - leftBorder - rightBorder, (int)((float)te.Height * zoom));
                newitems.Add(tev);

                tev.MouseClick += new MouseEventHandler(Item_MouseClick);
            }

            listView.ItemList = newitems;

        }

        private void AddGraphicsStarMode()
        {
            Font font = CommonUI.PanelBrightTxt.font;
            Color color = CommonUI.PanelBrightTxt.color;

            List<IViewableListItem> newItems = new List<IViewableListItem>();
            newItems.Add(new ListViewerPanel.StringItem(StringDB.LOC[153], font, color));
            newItems.Add(new ListViewerPanel.StringItem(StringDB.LOC[154], font, color));
            newItems.Add(new ListViewerPanel.StringItem(StringDB.LOC[155], font, color));
            newItems.Add(new ListViewerPanel.StringItem(StringDB.LOC[156], font, color));
            newItems.Add(new ListViewerPanel.StringItem(StringDB.LOC[157], font, color));
            newItems.Add(new ListViewerPanel.StringItem(StringDB.LOC[158], font, color));
            newItems.Add(new ListViewerPanel.StringItem(StringDB.LOC[159], font, color));
            newItems.Add(new ListViewerPanel.StringItem(StringDB.LOC[160], font, color));
            newItems.Add(new ListViewerPanel.StringItem(StringDB.LOC[161], font, color));
            listView.ItemList = newItems;
        }

        private void AddGraphicsWormholeMode()
        {
            Font font = CommonUI.PanelBrightTxt.font;
            Color color = CommonUI.PanelBrightTxt.color;

            List<IViewableListItem> newItems = new List<IViewableListItem>();
            newItems.Add(new ListViewerPanel.StringItem(StringDB.LOC[162], font, color));
            newItems.Add(new ListViewerPanel.StringItem(StringDB.LOC[163], font, color));
            newItems.Add(new ListViewerPanel.StringItem(StringDB.LOC[154], font, color));
            newItems.Add(new ListViewerPanel.StringItem(StringDB.LOC[155], font, color));
            newItems.Add(new ListViewerPanel.StringItem(StringDB.LOC[156], font, color));
            newItems.Add(new ListViewerPanel.StringItem(StringDB.LOC[157], font, color));
            newItems.Add(new ListViewerPanel.StringItem(StringDB.LOC[158], font, color));
            newItems.Add(new ListViewerPanel.StringItem(StringDB.LOC[159], font, color));
            newItems.Add(new ListViewerPanel.StringItem(StringDB.LOC[160], font, color));
            listView.ItemList = newItems;
        }

        /// <summary>
        /// Large means more than 300 pixels in either dimension, so a 300x300 element counts as
        /// small.
        /// </summary>
        private bool FilterLarge(TextureElement te)
        {
            return te.Width > 300 || te.Height > 300;
        }

        private bool FilterSmall(TextureElement te)
        {
            return !FilterLarge(te);
        }

        /// <summary>
        /// Only left clicks change the selection. The previous viewer is deselected first so that
        /// exactly one stays marked. The control must be hosted directly by a StarMapEditor, or the
        /// Parent cast throws.
        /// </summary>
        void Item_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                if (SelectedItem != null)
                    SelectedItem.Selected = false;

                SelectedItem = (TextureElementViewer)sender;

                if (SelectedItem != null)
                {
                    SelectedItem.Selected = true;
                    ((StarMapEditor)Parent).BackgroundGraphicSelected(SelectedItem.Element);
                }
                else
                    ((StarMapEditor)Parent).BackgroundGraphicSelected(null);
            }
        }
    }
}

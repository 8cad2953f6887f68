/*
 * Fixed-size star map viewers that show a single-star zoom view framed by a border bitmap. The
 * named panel descriptor supplies the size, the map draw area and the window region. OnPaint lets
 * the base class render the map, then overlays the border and the square coordinates under the
 * view centre. RefreshInternal repaints immediately through a Graphics taken from the window
 * handle, with the border skipped for that pass. The two subclasses differ only in the descriptor
 * they name.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DWORD = System.UInt32;

using Cydato;
using Cydato.Forms;
using Armada2526.SharedUI;

namespace Armada2526.CampaignUI
{
    abstract class ZoomStarMapViewerBase : StarMapViewerDX
    {
        Bitmap borderBM = null;
        PanelDescriptor descriptor = null;
        bool drawBorder = true;

        public ZoomStarMapViewerBase(Armada2526.Campaign.StarMap sm, string panelName, string descriptorName)
            : base(sm, ViewMode.GameSingleStarZoom, null)
        {
            descriptor = PanelDescriptor.GetDescriptor(descriptorName);
            mapDrawArea = descriptor.GetArea("DrawArea");
            Size = PreferredSize;
            // Setting the minimum and maximum sizes to the descriptor size locks the control at
            // that size.
            MinimumSize = MaximumSize = PreferredSize;
            borderBM = Armada.imageManager.LoadFile(panelName);
            scrollPos = mapDrawArea.Location;
            descriptor.SetRegion(this);
        }

        public Size PreferredSize
        {
            get { return descriptor.Size; }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;

            base.OnPaint(e);

            if (drawBorder)
            {
                g.DrawImageUnscaled(borderBM, new Point(0, 0));
            }

            if (!DrawBlank)
            {
                // The label shows the square under the control's centre and is anchored to the
                // bottom-right, 29 px in from the right and 9 px up from the bottom. Its rounded
                // background is 2 px wider on each side. For example, with Width 200 and a text
                // width of 50, drawPos.X is 121, the rectangle starts at X 119 and is 54 px wide.
                Point squarePos = PointToSquare(new Point(Width / 2, Height / 2));
                string txt = "x:" + squarePos.X + " y:" + squarePos.Y;
                SizeF size = g.MeasureString(txt, CommonUI.SquareCoords.font);
                Point drawPos = new Point((int)(Width - 29 - size.Width), (int)(Height - 9 - size.Height));
                Rectangle r = new Rectangle(drawPos.X - 2, drawPos.Y, (int)(size.Width + 4), (int)size.Height);
                UIHelper.FillRoundedRectangle(g, r, 7, CommonUI.SquareCoordsBackground.brush);
                g.DrawString(txt, CommonUI.SquareCoords.font, CommonUI.SquareCoords.brush, drawPos);
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // The draw area is re-read from the descriptor after each resize, so it always follows
            // the descriptor rather than the new size.
            mapDrawArea = descriptor.GetArea("DrawArea");
        }

        protected override void RefreshInternal()
        {
            // drawBorder is cleared only for this direct paint, so the border bitmap is skipped,
            // and it is set again once the paint returns.
            drawBorder = false;
            using (Graphics g = Graphics.FromHwnd(this.Handle))
            {
                PaintEventArgs e = new PaintEventArgs(g, this.ClientRectangle);
                this.OnPaint(e);
            }
            drawBorder = true;
        }
    }

    /// <summary>
    /// Uses the "SelectedStarMapViewer" descriptor and the same border art as ZoomStarViewer.
    /// </summary>
    class SelectedStarViewer : ZoomStarMapViewerBase
    {
        public SelectedStarViewer(Armada2526.Campaign.StarMap sm)
            : base(sm, @"Art\UI\EndTurnPanel_Dark_Upper.png", "SelectedStarMapViewer")
        {
        }
    }

    class ZoomStarViewer : ZoomStarMapViewerBase
    {
        public ZoomStarViewer(Armada2526.Campaign.StarMap sm)
            : base(sm, @"Art\UI\EndTurnPanel_Dark_Upper.png", "ZoomStarMapViewer")
        {
        }
    }
}

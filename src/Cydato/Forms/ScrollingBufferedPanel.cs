namespace Cydato.Forms
{
    using System;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Windows.Forms;

    /// <summary>
    /// A double-buffered panel that doesn't have scrollbars
    /// and is a pretty ellipse
    /// </summary>
    internal class ScrollingBufferedPanel : BufferedPanel
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ScrollingBufferedPanel"/> class.
        /// </summary>
        public ScrollingBufferedPanel()
        {
            AutoScroll = false;
            HScroll = false;
            VScroll = false;
            // Setting the scroll flags alone can leave the bars shown; the scroll state bits are
            // cleared as well.
            SetScrollState(ScrollStateHScrollVisible, false);
            SetScrollState(ScrollStateVScrollVisible, false);
        }

        /// <summary>
        /// Raises the <see cref="E:System.Windows.Forms.Control.Paint"/> event.
        /// </summary>
        /// <param name="e">A <see cref="T:System.Windows.Forms.PaintEventArgs"/> that contains the event data.</param>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
        }

        /// <summary>
        /// Raises the PaintBackground event.
        /// </summary>
        /// <param name="e">A PaintEventArgs containing the event data.</param>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            base.OnPaintBackground(e);
        }

        protected override void OnResize(EventArgs eventargs)
        {
            base.OnResize(eventargs);
            // The clip region is rebuilt on every resize so the ellipse follows the new size. The
            // inset of 10 on each side makes a 200×100 client give a 180×80 ellipse.
            GraphicsPath gp = new GraphicsPath();
            Rectangle r = ClientRectangle;
            r.Inflate(-10, -10);  // borders, but don't pack everything in to make it nicer
            gp.AddEllipse(r); 
            // Areas outside the ellipse are not drawn and take no mouse input.
            Region = new Region(gp);
        }
    }

}

/*
 * A scroll bar control whose geometry comes from a subclass and whose behaviour lives here. The
 * subclass supplies the arrow, thumb and shaft lengths and fills the five region rectangles in
 * SetRegions, which runs again whenever size, Maximum, LargeChange or Value changes. Mouse
 * handlers hit-test those rectangles into overRegion (hover) and mouseDownRegion (pressed).
 * Pressing an arrow or the shaft steps Value and starts a one-shot timer that keeps stepping while
 * the button stays down. Dragging the thumb converts pixel movement into value units. The mouse
 * code keeps Value within 0 to Maximum - LargeChange, and every change raises OnScroll and
 * repaints.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Timers;

namespace Cydato.Forms
{
    public abstract class CustomScrollBar : UserControl
    {
        /// <summary>
        /// Listed in order along the bar, from the decreasing end to the increasing end.
        /// </summary>
        protected enum ScrollBarRegion { None, DecArrow, DecShaft, Thumb, IncShaft, IncArrow };

        /// <summary>
        /// With the defaults Maximum 100 and LargeChange 100, the thumb fills the shaft and the
        /// mouse can only move Value between 0 and 0.
        /// </summary>
        private int _maximum = 100;
        private int _largeChange = 100;
        private int _smallChange = 1;
        private int _value;
        private int _scrollInterval = 100;
        /// <summary>
        /// overRegion is the hovered region. mouseDownRegion is the region pressed with the left
        /// button, reset to None on release. mouseDownOffset is the distance from the thumb's start
        /// to the grab point along the axis.
        /// </summary>
        protected ScrollBarRegion overRegion;
        protected ScrollBarRegion mouseDownRegion;
        protected int mouseDownOffset;
        private Rectangle _decArrowRectangle;
        private Rectangle _incArrowRectangle;
        private Rectangle _incShaftRectangle;
        private Rectangle _decShaftRectangle;
        private Rectangle _thumbRectangle;

        /// <summary>
        /// Used as a one-shot repeat timer: each tick restarts it, which gives auto-repeat while
        /// the button is held.
        /// </summary>
        System.Timers.Timer ticker = new System.Timers.Timer();

        public CustomScrollBar()
        {
            this.SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            this.SetStyle(ControlStyles.Opaque, false);
            this.SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            this.SetStyle(ControlStyles.Selectable, false);
            this.UpdateStyles();
            ticker.Interval = ScrollInterval;
            // Elapsed is marshalled onto the control's UI thread, so TickHandler can safely read
            // and change the control.
            ticker.SynchronizingObject = this;
            ticker.Elapsed += new ElapsedEventHandler(TickHandler);
            // Because the timer does not auto-reset, a tick never overlaps the previous one;
            // TickHandler decides whether to start it again.
            ticker.AutoReset = false;
        }

        public int Maximum
        {
            get { return _maximum; }
            // Thumb size and position both scale with Maximum, so the regions are rebuilt before
            // the repaint.
            set
            {
                if (value != _maximum)
                {
                    _maximum = value;
                    SetRegions();
                    this.Invalidate();
                }
            }
        }

        public int LargeChange
        {
            get { return _largeChange; }
            set
            {
                if (value != _largeChange)
                {
                    _largeChange = value;
                    SetRegions();
                    this.Invalidate();
                }
            }
        }

        public int SmallChange
        {
            get { return _smallChange; }
            // Step size affects no geometry, so nothing is recomputed or repainted.
            set
            {
                _smallChange = value;
            }
        }

        public int Value
        {
            get { return _value; }
            // No clamping happens here; callers clamp. The old value is captured for
            // ScrollEventArgs before assignment. Regions are rebuilt before OnScroll so handlers
            // see the new thumb, and Refresh repaints at once. The event always reports
            // VerticalScroll, whatever the orientation.
            set
            {
                if (_value != value)
                {
                    ScrollEventArgs se = new ScrollEventArgs(ScrollEventType.ThumbPosition, _value, value, ScrollOrientation.VerticalScroll);
                    _value = value;
                    SetRegions();
                    OnScroll(se);
                    this.Refresh();
                }
            }
        }

        public int ScrollInterval
        {
            get { return _scrollInterval; }
            // Takes effect on the timer immediately, including mid-repeat.
            set
            {
                _scrollInterval = value;
                ticker.Interval = value;
            }
        }

        protected Rectangle DecArrowRectangle
        {
            get { return _decArrowRectangle; }
            set { _decArrowRectangle = value; }
        }
        protected Rectangle IncArrowRectangle
        {
            get { return _incArrowRectangle; }
            set { _incArrowRectangle = value; }
        }
        protected Rectangle IncShaftRectangle
        {
            get { return _incShaftRectangle; }
            set { _incShaftRectangle = value; }
        }
        protected Rectangle DecShaftRectangle
        {
            get { return _decShaftRectangle; }
            set { _decShaftRectangle = value; }
        }
        protected Rectangle ThumbRectangle
        {
            get { return _thumbRectangle; }
            set { _thumbRectangle = value; }
        }

        protected abstract int EndArrowLength { get; }
        protected abstract int MinThumbLength { get; }
        protected abstract Orientation Orientation { get; }
        protected abstract int ShaftLength { get; }
        /// <summary>
        /// Must fill all five region rectangles; it is called from OnResize and from the Maximum,
        /// LargeChange and Value setters.
        /// </summary>
        protected abstract void SetRegions();

        protected override void OnResize(EventArgs e)
        {
            SetRegions();
            base.OnResize(e);
        }

        /// <summary>
        /// Updates hover and, during a thumb drag, moves Value by the pointer's pixel distance from
        /// the grab point, rescaled to value units. Because it is measured from the current thumb
        /// each time, repeated moves settle where the grab point is under the pointer.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            ScrollBarRegion old = overRegion;
            overRegion = GetRegionFromPoint(e.Location);
            if (mouseDownRegion == ScrollBarRegion.Thumb)
            {
                int moveBy;
                if (this.Orientation == Orientation.Vertical)
                    moveBy = e.Location.Y - ThumbRectangle.Y - mouseDownOffset;
                else
                    moveBy = e.Location.X - this.ThumbRectangle.X - mouseDownOffset;
                // Example: with shaft 200 and Maximum 1000, a 10-pixel move gives 10 * 1000 / 200
                // = 50 value units.
                moveBy = (int)((float)moveBy * (float)Maximum / this.ShaftLength);
                int newValue = Value + moveBy;
                if (newValue < 0)
                    newValue = 0;
                // The upper clamp is applied last, so it takes precedence whenever Maximum -
                // LargeChange is below zero.
                if (newValue > Maximum - LargeChange)
                    newValue = Maximum - LargeChange;
                if (newValue != Value)
                    Value = newValue;
            }
            // Only repaints on hover change, since the Value setter already refreshes on movement.
            if (old != overRegion)
                Refresh();
            base.OnMouseMove(e);
        }

        /// <summary>
        /// Arrows step by SmallChange and the shaft by LargeChange, clamped to the same range as
        /// dragging. Pressing the thumb only records the grab offset. Repeat starts only when the
        /// first step changed Value, so pressing at a limit does not start the timer.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                mouseDownRegion = GetRegionFromPoint(e.Location);
                int newValue = Value;
                switch (mouseDownRegion)
                {
                    case ScrollBarRegion.DecArrow:
                        newValue -= SmallChange;
                        if (newValue < 0)
                            newValue = 0;
                        break;
                    case ScrollBarRegion.IncArrow:
                        newValue += SmallChange;
                        if (newValue > Maximum - LargeChange)
                            newValue = Maximum - LargeChange;
                        break;
                    case ScrollBarRegion.DecShaft:
                        newValue -= LargeChange;
                        if (newValue < 0)
                            newValue = 0;
                        break;
                    case ScrollBarRegion.IncShaft:
                        newValue += LargeChange;
                        if (newValue > Maximum - LargeChange)
                            newValue = Maximum - LargeChange;
                        break;
                    case ScrollBarRegion.Thumb:
                        if (Orientation == Orientation.Vertical)
                            mouseDownOffset = e.Location.Y - ThumbRectangle.Y;
                        else
                            mouseDownOffset = e.Location.X - ThumbRectangle.X;
                        break;
                }
                // No change happens for the thumb, for None, or at a limit; the repaint still
                // shows the pressed look.
                if (newValue != Value)
                {
                    Value = newValue;
                    ticker.Start();
                }
                else
                    Refresh();
            }
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                ScrollBarRegion old = mouseDownRegion;
                // Clearing the pressed region also stops any drag, and stopping the timer ends
                // auto-repeat.
                mouseDownRegion = ScrollBarRegion.None;
                if (old != mouseDownRegion)
                    Refresh();
                ticker.Stop();
            }
            base.OnMouseUp(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            ScrollBarRegion old = overRegion;
            // Only hover is cleared; mouseDownRegion stays, so a held press or drag survives the
            // pointer leaving.
            overRegion = ScrollBarRegion.None;
            if (old != ScrollBarRegion.None)
                Refresh();
            base.OnMouseLeave(e);
        }

        /// <summary>
        /// One repeat step. It returns without restarting when the top-level window has no focus or
        /// nothing steppable is pressed, and that ends the repeat. When the pointer is off the
        /// pressed region it restarts without stepping, so repeat resumes when the pointer returns.
        /// For a shaft press this pauses once the thumb reaches the pointer.
        /// </summary>
        private void TickHandler(object sender, ElapsedEventArgs e)
        {
            if (!this.TopLevelControl.ContainsFocus)
                return;

            // Thumb drags are driven by OnMouseMove, not by the timer.
            if (mouseDownRegion == ScrollBarRegion.None || mouseDownRegion == ScrollBarRegion.Thumb)
                return;

            // Hover is refreshed from the live cursor here, because no mouse-move event may arrive
            // while the button is held still.
            overRegion = GetRegionFromPoint(PointToClient(MousePosition));
            if (mouseDownRegion != overRegion)
            {
                ticker.Start();
                return;
            }

            int newValue = Value;
            switch (mouseDownRegion)
            {
                case ScrollBarRegion.DecArrow:
                    newValue -= SmallChange;
                    if (newValue < 0)
                        newValue = 0;
                    break;
                case ScrollBarRegion.IncArrow:
                    newValue += SmallChange;
                    if (newValue > Maximum - LargeChange)
                        newValue = Maximum - LargeChange;
                    break;
                case ScrollBarRegion.DecShaft:
                    newValue -= LargeChange;
                    if (newValue < 0)
                        newValue = 0;
                    break;
                case ScrollBarRegion.IncShaft:
                    newValue += LargeChange;
                    if (newValue > Maximum - LargeChange)
                        newValue = Maximum - LargeChange;
                    break;
            }
            if (newValue != Value)
                Value = newValue;
            ticker.Start();
        }

        /// <summary>
        /// Sizes the thumb as LargeChange's share of Maximum, rounded up and clamped to the range
        /// MinThumbLength to ShaftLength. Example: shaft 200, Maximum 1000, LargeChange 100 gives
        /// 0.2 * 100 = 20, raised to 30 if MinThumbLength is 30.
        /// </summary>
        protected int ThumbSizeInPixels()
        {
            float pixelsPerValue = (float)this.ShaftLength / this.Maximum;

            int thumbSizeInPixels = (int)Math.Ceiling(this.LargeChange * pixelsPerValue);
            if (thumbSizeInPixels < this.MinThumbLength)
                thumbSizeInPixels = this.MinThumbLength;
            if (thumbSizeInPixels > this.ShaftLength)
                thumbSizeInPixels = this.ShaftLength;
            return thumbSizeInPixels;
        }

        /// <summary>
        /// Offset of the thumb from the shaft start: Value scaled to pixels and rounded up, then
        /// kept within the room left beside the thumb. With the figures above and Value 900: 180,
        /// capped at 200 - 30 = 170.
        /// </summary>
        protected int ThumbPositionInPixels()
        {
            float pixelsPerValue = (float)this.ShaftLength / this.Maximum;

            int n = (int)Math.Ceiling(this.Value * pixelsPerValue);
            int s = ThumbSizeInPixels();
            if (n > ShaftLength - s)
                n = ShaftLength - s;
            // This lower clamp comes last, so it wins when the thumb is longer than the shaft.
            if (n < 0)
                n = 0;
            return n;
        }

        /// <summary>
        /// The thumb is tested first, then the arrows, then the shafts; the first rectangle
        /// containing the point wins, and None means outside them all.
        /// </summary>
        protected ScrollBarRegion GetRegionFromPoint(Point p)
        {
            Rectangle r = ThumbRectangle;
            if (r.Contains(p))
                return ScrollBarRegion.Thumb;
            r = this.IncArrowRectangle;
            if (r.Contains(p))
                return ScrollBarRegion.IncArrow;
            r = this.DecArrowRectangle;
            if (r.Contains(p))
                return ScrollBarRegion.DecArrow;
            r = this.IncShaftRectangle;
            if (r.Contains(p))
                return ScrollBarRegion.IncShaft;
            r = this.DecShaftRectangle;
            if (r.Contains(p))
                return ScrollBarRegion.DecShaft;
            return ScrollBarRegion.None;
        }
    }
}

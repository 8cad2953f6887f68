/*
 * A button that tracks its own pressed and hover state and, on click, plays a sound and notifies
 * the marker arrow and the advisor. The mouse handlers keep Pressed and MouseOverControl in step
 * with the left button, and each property setter repaints only when its value actually changes.
 */
using System;
using System.Windows.Forms;
using Armada2526.CoreTypes;
using Armada2526.Sound;
using Armada2526.HelpAndAdvice;

namespace Armada2526.SharedUI
{
    class CustomButton: Button
    {
        private bool _pressed, _mouseOverControl;

        public CustomButton()
            : base()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.Opaque, false);
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            // Non-selectable, so clicking the button does not take keyboard focus.
            SetStyle(ControlStyles.Selectable, false);
            UpdateStyles();
            
            ClickSound = "DefaultButton";
        }
        protected override void OnMouseEnter(EventArgs e)
        {
            MouseOverControl = true;
            
            // Entering with the left button already held, as when dragging back onto the button,
            // shows it pressed again after OnMouseLeave cleared it.
            if(((MouseButtons & MouseButtons.Left) != 0) && !Pressed)
            {
                Pressed = true;
                Invalidate();
            }

            base.OnMouseEnter(e);
        }
        protected override void OnMouseLeave(EventArgs e)
        {
            if (MouseOverControl || Pressed)
            {
                MouseOverControl = false;
                Pressed = false;
                Invalidate();
            }

            base.OnMouseLeave(e);
        }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                Pressed = true;
                Invalidate();
            }
            base.OnMouseDown(e);
        }
        protected override void OnMouseUp(MouseEventArgs mevent)
        {
            if (mevent.Button == MouseButtons.Left)
            {
                Pressed = false;
                Invalidate();
            }
            base.OnMouseUp(mevent);
        }
        protected override void OnClick(EventArgs e)
        {
            Sound2D.PlayUI(ClickSound);
            MarkerArrow.ButtonClicked(this);
            // The advisor is given the control's Tag as a string.
            Advisor.ButtonPressed((string)Tag);

            base.OnClick(e);
        }

        public bool Pressed { get { return _pressed; } set { if (value != _pressed) { _pressed = value; Invalidate(); } } }
        public bool MouseOverControl { get { return _mouseOverControl; } set { if (value != _mouseOverControl) { _mouseOverControl = value; Invalidate(); } } }
        public string ClickSound { get; set; }
    }
}

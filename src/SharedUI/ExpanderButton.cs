/*
 * Runs an owner-drawn toggle that flips Expanded when the left button is pressed and released
 * inside it. It draws one of four bitmaps, chosen by the expanded state and whether the pointer is
 * over it. The named texture element's frame count decides how many distinct images exist; states
 * with no frame of their own reuse one. The mouse handlers keep mouseOverButton and
 * mouseDownOnButton up to date and repaint only when these change. ValueChanged fires after every
 * change of Expanded, whether it comes from a click or from code.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.CompilerServices;
using Cydato;

namespace Armada2526.SharedUI {
    /// <summary>
    /// Similar to a check box, but looks like a plus/minus button <br></br>
    /// Has Expanded, PreferredSize, and ValueChanged
    /// </summary>
    class ExpanderButton : UserControl {
        private bool _expanded = false;
        private EventHandler ValueChangedEvent = null;

        /// <summary>
        /// Fallback size, used only when there is no unexpanded bitmap.
        /// </summary>
        private Size _preferredSize = new Size(22, 22);

        private Bitmap expandedBM;
        private Bitmap unexpandedBM;
        private Bitmap expandedBM_H;
        private Bitmap unexpandedBM_H;

        protected bool mouseDownOnButton;
        protected bool mouseOverButton;

        public ExpanderButton() : this("DefaultExpanderButton") {
        }

        public ExpanderButton(string name) {
          
            // Double-buffered user painting; not selectable, so a click does not take focus.
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.Opaque, false);
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            SetStyle(ControlStyles.UserPaint, true);
            UpdateStyles();

            TextureElement te = Armada.imageManager.GetTextureElement(name);
            
            // Frame count 1 gives one image for every state. A count of 2 or 3 gives separate
            // normal and hover images, and expanded looks the same as unexpanded. A count of 4, or
            // any other count including 0, loads all four frames.
            switch (te.FrameCount) {
                case 1: // Neither expanded or hightlighted
                    unexpandedBM = Armada.imageManager.GetImage("@" + name);
                    unexpandedBM_H = unexpandedBM;
                    expandedBM = unexpandedBM;
                    expandedBM_H = unexpandedBM_H;
                    break;

                case 2:
                case 3: // Highlighted, but not expanded
                    unexpandedBM = Armada.imageManager.GetImage("@" + name + "_Frame0");
                    unexpandedBM_H = Armada.imageManager.GetImage("@" + name + "_Frame1");
                    expandedBM = unexpandedBM;
                    expandedBM_H = unexpandedBM_H;
                    break;

                case 4:
                default:
                    unexpandedBM = Armada.imageManager.GetImage("@" + name + "_Frame0");
                    unexpandedBM_H = Armada.imageManager.GetImage("@" + name + "_Frame1");
                    expandedBM = Armada.imageManager.GetImage("@" + name + "_Frame2");
                    expandedBM_H = Armada.imageManager.GetImage("@" + name + "_Frame3");
                    break;
            }
            
            // A fully transparent color, so OnPaint skips the background fill.
            BackColor = Color.FromArgb(0);
            Size = PreferredSize;
        }

        /// <summary>
        /// Setting the value it already has does nothing; a real change repaints first and then
        /// raises ValueChanged.
        /// </summary>
        public bool Expanded {
            get {
                return _expanded;
            }
            set {
                if (value != _expanded) {
                    _expanded = value;
                    Refresh();
                    OnValueChanged(new EventArgs());
                }
            }
        }

        public Size PreferredSize {
            get {
                if (unexpandedBM != null) {
                    return unexpandedBM.Size;
                }
                return _preferredSize;
            }
        }

        /// <summary>
        /// Adding and removing handlers lock on the instance, so subscribers on different threads
        /// do not lose each other's changes.
        /// </summary>
        public event EventHandler ValueChanged {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add {
                ValueChangedEvent += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove {
                ValueChangedEvent -= value;
            }
        }

        /// <summary>
        /// Fills the background only when BackColor is not fully transparent, then stretches the
        /// chosen bitmap over the client area.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;

            if (BackColor.A != 0) {
                SolidBrush backBrush = new SolidBrush(BackColor);
                g.FillRectangle(backBrush, this.ClientRectangle);
            }

            Bitmap bg;

            if (mouseOverButton) {
                if (Expanded) {
                    bg = expandedBM_H;
                }
                else {
                    bg = unexpandedBM_H;
                }
            } else {
                if (Expanded) {
                    bg = expandedBM;
                }
                else {
                    bg = unexpandedBM;
                }
            }

            g.DrawImage(bg, this.ClientRectangle);

        }

        /// <summary>
        /// The press is recorded here; OnMouseClick toggles only if it is still set.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) {
            if (e.Button == MouseButtons.Left) {
                mouseDownOnButton = true;
                Refresh();
            }
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e) {
            if (e.Button == MouseButtons.Left) {
                bool refresh = mouseDownOnButton;
                mouseDownOnButton = false;
                if (refresh) {
                    Refresh();
                }
            }
            base.OnMouseUp(e);
        }

        protected override void OnMouseEnter(EventArgs e) {
            Point p = PointToClient(MousePosition);
            CheckButtonHighlight(p);
            base.OnMouseEnter(e);
        }

        /// <summary>
        /// Leaving clears the press as well, so dragging out and back in and then releasing does
        /// not toggle.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) {
            bool r = mouseOverButton || mouseDownOnButton;
            mouseOverButton = mouseDownOnButton = false;
            if (r) {
                Refresh();
            }
            base.OnMouseLeave(e);
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            CheckButtonHighlight(e.Location);
            base.OnMouseMove(e);
        }

        /// <summary>
        /// Repaints only when the pointer crosses into or out of the client area, not on every
        /// move.
        /// </summary>
        protected void CheckButtonHighlight(Point p) {
            bool refresh = false;
            if (ClientRectangle.Contains(p)) {
                if (!mouseOverButton) {
                    refresh = true;
                }
                mouseOverButton = true;
            } else {
                if (mouseOverButton) {
                    refresh = true;
                }
                mouseOverButton = false;
            }
            if (refresh) {
                Refresh();
            }
        }

        /// <summary>
        /// WinForms raises MouseClick before MouseUp, so mouseDownOnButton still reflects the press
        /// at this point.
        /// </summary>
        protected override void OnMouseClick(MouseEventArgs e) {
            if (e.Button == MouseButtons.Left) {
                Point p = e.Location;
                if (ClientRectangle.Contains(p) && mouseDownOnButton) {
                    Expanded = !Expanded;
                }
            }
            base.OnMouseClick(e);
        }

        /// <summary>
        /// Invokes the handlers only when at least one is subscribed.
        /// </summary>
        protected void OnValueChanged(EventArgs e) {
            if (ValueChangedEvent != null) {
                ValueChangedEvent(this, e);
            }
        }

        
    }



}

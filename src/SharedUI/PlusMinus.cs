/*
 * A numeric spinner control that draws a background image with a minus button at the left, a plus
 * button at the right and the current value centred between them. The mouse handlers set hover and
 * press flags for each button, and OnPaint reads those flags to choose the normal, highlight or
 * pressed bitmap. A left click on a button that was also pressed there moves Value by Increment,
 * clamped to Minimum or Maximum. A right click jumps straight to that bound. Setting Value
 * repaints the control and raises ValueChanged, and a click that actually changes the value plays
 * ClickSound. The button bitmaps are static and shared by every instance.
 */
namespace Armada2526.SharedUI {
    using System;
    using System.Drawing;
    using System.Drawing.Text;
    using System.Windows.Forms;

    internal class PlusMinus : UserControl, IAutoToolTip {
        private int _minimum;
        private int _maximum = 100;
        private int _increment = 1;
        private int _value;
        private EventHandler _valueChangedHandler;
        private Color _outlineColor = CommonUI.PanelControlOutlineColor;
        private CommonUI.TextStyle textStyle;
        /// <summary>
        /// Each button has its own hover, left-press and right-press flags, so either mouse button
        /// can show the pressed image.
        /// </summary>
        protected bool mouseDownOnPlus;
        protected bool mouseOverPlus;
        protected bool rightMouseDownOnPlus;
        protected bool mouseDownOnMinus;
        protected bool mouseOverMinus;
        protected bool rightMouseDownOnMinus;
        /// <summary>
        /// These starting rectangles are placeholders; OnResize replaces both of them from the
        /// bitmap width and the client size.
        /// </summary>
        protected Rectangle plusRect = new Rectangle(60, 0, 24, 24);
        protected Rectangle minusRect = new Rectangle(0, 0, 24, 24);
        /// <summary>
        /// The first instance to be constructed loads these, while plusButtonBM is still null.
        /// Every later instance reuses them.
        /// </summary>
        private static Bitmap plusButtonBM;
        private static Bitmap plusButtonHighlightBM;
        private static Bitmap plusButtonPressedBM;
        private static Bitmap minusButtonBM;
        private static Bitmap minusButtonHighlightBM;
        private static Bitmap minusButtonPressedBM;
        private static Bitmap backgroundBM;

        public PlusMinus() {
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            SetStyle(ControlStyles.UserPaint, true);
            UpdateStyles();

            BackColor = Color.Transparent;

            textStyle = CommonUI.PlusMinusNumberStyle;

            if (plusButtonBM == null) {
                string preFix = "@PlusMinus_";
                plusButtonBM = Armada.imageManager.LoadFile(preFix + "Plus");
                plusButtonHighlightBM = Armada.imageManager.LoadFile(preFix + "PlusMouseOver");
                plusButtonPressedBM = Armada.imageManager.LoadFile(preFix + "PlusPressed");
                minusButtonBM = Armada.imageManager.LoadFile(preFix + "Minus");
                minusButtonHighlightBM = Armada.imageManager.LoadFile(preFix + "MinusMouseOver");
                minusButtonPressedBM = Armada.imageManager.LoadFile(preFix + "MinusPressed");
                backgroundBM = Armada.imageManager.LoadFile(preFix + "Base");
            }

            // PreferredSize and OnResize both read the bitmaps, so this must run after they are
            // loaded.
            Size = PreferredSize;

            ClickSound = "SpinnerButton";
        }

        public int Minimum {
            get { return _minimum; }
            set { _minimum = value; }
        }

        public int Maximum {
            get { return _maximum; }
            set { _maximum = value; }
        }

        public int Increment {
            get { return _increment; }
            set { _increment = value; }
        }

        public int Value {
            get { return _value; }
            // The setter applies no Minimum/Maximum clamp; only OnMouseClick clamps. Refresh
            // repaints at once, before any ValueChanged handler runs, and the event fires even
            // when the new value equals the old one.
            set {
                _value = value;
                Refresh();

                EventArgs e = new EventArgs();
                OnValueChanged(e);
            }
        }

        public Color OutlineColor {
            get { return _outlineColor; }
            set { _outlineColor = value; }
        }

        public string ClickSound { get; set; }

        public Size PreferredSize {
            // The background bitmap's dimensions, so the constructor sizes the control to fit its
            // artwork.
            get { return backgroundBM.Size; }
        }

        public event EventHandler ValueChanged {
            add { _valueChangedHandler += value; }
            remove { _valueChangedHandler -= value; }
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            // If there is no background bitmap and BackColor stays at its default Transparent
            // (alpha 0), the control draws no background at all.
            if (BackColor.A != 0 || backgroundBM != null) {
                if (backgroundBM != null)
                    g.DrawImage(backgroundBM, ClientRectangle);
                else {
                    Rectangle bounds = ClientRectangle;
                    SolidBrush backgroundBrush = new SolidBrush(BackColor);
                    g.FillRectangle(backgroundBrush, bounds);
                }
            }

            Bitmap bmp;
            // The pressed image needs both hover and a press. If the pointer is dragged off a held
            // button, that button falls back to its normal image while the press flag stays set.
            if (mouseOverPlus) {
                if (mouseDownOnPlus || rightMouseDownOnPlus)
                    bmp = plusButtonPressedBM;
                else
                    bmp = plusButtonHighlightBM;
            } else
                bmp = plusButtonBM;
            g.DrawImage(bmp, plusRect);

            if (mouseOverMinus) {
                if (mouseDownOnMinus || rightMouseDownOnMinus)
                    bmp = minusButtonPressedBM;
                else
                    bmp = minusButtonHighlightBM;
            } else
                bmp = minusButtonBM;
            g.DrawImage(bmp, minusRect);


            string text = Value.ToString();
            SizeF textSize = g.MeasureString(text, textStyle.font);
            // Centres the value text. For example, with a width of 84 and a text width of 20, x =
            // (84 - 20) / 2 = 32.
            PointF textLoc = new PointF((Width - textSize.Width) / 2, (Height - textSize.Height) / 2);
            g.DrawString(text, textStyle.font, textStyle.brush, textLoc);
        }


        protected override void OnMouseDown(MouseEventArgs e) {
            if (e.Button == MouseButtons.Left) {
                // The plus button is tested first, so a point inside both rectangles counts as
                // plus.
                if (plusRect.Contains(e.Location)) {
                    mouseDownOnPlus = true;
                    Refresh();
                } else if (minusRect.Contains(e.Location)) {
                    mouseDownOnMinus = true;
                    Refresh();
                }
            } else if (e.Button == MouseButtons.Right) {
                if (plusRect.Contains(e.Location)) {
                    rightMouseDownOnPlus = true;
                    Refresh();
                } else if (minusRect.Contains(e.Location)) {
                    rightMouseDownOnMinus = true;
                    Refresh();
                }
            }

            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e) {
            if (e.Button == MouseButtons.Left) {
                // The control repaints only if a button was actually pressed, so releases
                // elsewhere cost nothing.
                bool refresh = mouseDownOnPlus || mouseDownOnMinus;
                mouseDownOnPlus = mouseDownOnMinus = false;
                if (refresh)
                    Refresh();
            } else if (e.Button == MouseButtons.Right) {
                bool refresh = rightMouseDownOnPlus || rightMouseDownOnMinus;
                rightMouseDownOnPlus = rightMouseDownOnMinus = false;
                if (refresh)
                    Refresh();
            }

            base.OnMouseUp(e);
        }

        protected override void OnMouseEnter(EventArgs e) {
            // EventArgs carries no location, so the screen cursor position is converted to client
            // coordinates. This lets a button light up on entry, before any move event.
            CheckButtonHighlight(PointToClient(Cursor.Position));

            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e) {
            bool refresh = mouseOverPlus || mouseOverMinus || mouseDownOnPlus || mouseDownOnMinus;
            // Leaving the control clears every flag, which cancels a held press, so releasing the
            // mouse outside the control cannot step the value.
            mouseOverPlus = mouseOverMinus = mouseDownOnPlus = mouseDownOnMinus = false;
            rightMouseDownOnPlus = rightMouseDownOnMinus = false;
            if (refresh)
                Refresh();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            CheckButtonHighlight(e.Location);

            base.OnMouseMove(e);
        }

        /// <summary>
        /// Updates both hover flags from a client point. It repaints only when a flag flips, not on
        /// every mouse move.
        /// </summary>
        protected void CheckButtonHighlight(Point p) {
            bool refresh = false;

            if (plusRect.Contains(p)) {
                if (!mouseOverPlus)
                    refresh = true;
                mouseOverPlus = true;
            } else {
                if (mouseOverPlus)
                    refresh = true;
                mouseOverPlus = false;
            }

            if (minusRect.Contains(p)) {
                if (!mouseOverMinus)
                    refresh = true;
                mouseOverMinus = true;
            } else {
                if (mouseOverMinus)
                    refresh = true;
                mouseOverMinus = false;
            }

            if (refresh)
                Refresh();
        }

        protected override void OnMouseClick(MouseEventArgs e) {
            int oldVal = Value;

            if (e.Button == MouseButtons.Left) {
                Point p = e.Location;
                // The press flag from OnMouseDown is required, so a press that began outside this
                // button and was released over it does nothing. Worked clamp: Value 98, Increment
                // 5 and Maximum 100 give 103, which becomes 100.
                if (plusRect.Contains(p) && mouseDownOnPlus) {
                    int val = Value + Increment;
                    if (val > Maximum)
                        val = Maximum;
                    Value = val;
                } else if (minusRect.Contains(p) && mouseDownOnMinus) {
                    int val = Value - Increment;
                    if (val < Minimum)
                        val = Minimum;
                    Value = val;
                }
            } else if (e.Button == MouseButtons.Right) {
                Point p = e.Location;
                if (plusRect.Contains(p) && rightMouseDownOnPlus) {
                    Value = Maximum;
                } else if (minusRect.Contains(p) && rightMouseDownOnMinus) {
                    Value = Minimum;
                }
            }

            // At a bound the setter still runs and raises ValueChanged, but the sound plays only
            // when the value really moved.
            if (oldVal != Value) {
                Sound.Sound2D.PlayUI(ClickSound);
            }

            base.OnMouseClick(e);
        }

        protected override void OnResize(EventArgs e) {
            // Buttons are as wide as the plus bitmap and two pixels shorter than the client
            // height, inset by one pixel. For example, an 84x24 client gives plusRect (59, 1, 24,
            // 22) and minusRect (1, 1, 24, 22).
            Size sz = new Size(plusButtonBM.Width, ClientSize.Height - 2);
            plusRect = new Rectangle(ClientSize.Width - sz.Width - 1, (ClientSize.Height - sz.Height) / 2, sz.Width, sz.Height);
            minusRect = new Rectangle(1, (ClientSize.Height - sz.Height) / 2, sz.Width, sz.Height);

            base.OnResize(e);
        }

        protected void OnValueChanged(EventArgs e) {
            // The handler field is null until a subscriber adds one, so the check stops an empty
            // event from throwing.
            if (_valueChangedHandler != null)
                _valueChangedHandler(this, e);
        }

        /// <summary>
        /// Returns a localized string chosen by which button the pointer is over, with a third
        /// string for the value area. Assignments are ignored.
        /// </summary>
        public string ToolTipText {
            get {

                if (mouseOverPlus) {
                    return Cydato.StringDB.LOC[926];
                } else if (mouseOverMinus) {
                    return Cydato.StringDB.LOC[927];
                } else {
                    return Cydato.StringDB.LOC[928];
                }
            }
            set { }
        }
    }
}

/*
 * Custom-painted WinForms buttons built on CustomButton. PanelCutButton clips the control's Region
 * to a rectangle with cut corners and rebuilds that region whenever its size or corner cuts
 * change. It paints a fill, a 3D outline and centred text according to the hover, pressed and
 * enabled state; PanelOkButton and PanelCancelButton only preset its size, text, corners and
 * dialog result. ImageButton draws one of several bitmaps by state, RoundImageButton clips it to
 * an ellipse, and RepeatingImageButton raises MouseHeld repeatedly while the button is held.
 */
using System.Drawing;
using System.Windows.Forms;
using System;
using Armada2526.DebugAndTest;
using Cydato.Forms;

namespace Armada2526.SharedUI
{
    internal class PanelCutButton : CustomButton , IAutoToolTip
    {
        private string _toolTipText;
        /// <summary>
        /// Four cut sizes, passed in order to the UIHelper region and outline builders. Replacing
        /// the array through CornerCuts rebuilds the region, but editing its elements in place does
        /// not.
        /// </summary>
        private int[] _cornerCuts = new int[] { 4, 4, 4, 4 };
        private int _borderWidth = 3;
        private Color _backHighlightColor = Color.FromArgb(0xff, 0x81, 0x8B, 0xd1);

        public PanelCutButton()
        {
            int[] corners = this.CornerCuts;
            this.Region = UIHelper.CreateClippedCornerRegion(this, corners[0], corners[1], corners[2], corners[3]);
            // Opaque keeps WinForms from painting the background first, since OnPaint fills the
            // whole client rectangle itself.
            SetStyle(ControlStyles.Opaque, true);
            this.UpdateStyles();
            this.ForeColor = Color.White;
            this.BackColor = Color.FromArgb(255, 99, 107, 161);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // The clipped region depends on the control's size, so it is rebuilt and the control
            // repainted on every resize.
            SetCornerCuts();
        }

        protected void SetCornerCuts()
        {
            int[] c = this.CornerCuts;
            this.Region = UIHelper.CreateClippedCornerRegion(this, c[0], c[1], c[2], c[3]);
            Invalidate();
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brush br;

            // The highlight colour replaces the back colour while the pointer is over the button;
            // it is drawn even when disabled, underneath the grey overlay.
            if (this.MouseOverControl)
                br = new SolidBrush(this.BackHighlightColor);
            else
                br = new SolidBrush(this.BackColor);

            g.FillRectangle(br, this.ClientRectangle);
            br.Dispose();

            if (!this.Enabled)
            {
                // A grey at alpha 80 over the fill dims the button when disabled, rather than
                // using a separate colour.
                br = new SolidBrush(Color.FromArgb(80, 128, 128, 128));
                g.FillRectangle(br, this.ClientRectangle);
                br.Dispose();
            }

            int[] c = this.CornerCuts;
            Point[] pts = UIHelper.CreateClippedCornerPoints(this.ClientRectangle, c[0], c[1], c[2], c[3]);
            // Pressed draws half the border width using integer division. With BorderWidth 4 this
            // is the regular 3D outline at width 2; at 2 or less it is the indented variant at
            // width 1. Hover and rest use the full width, with 255 and 200 respectively as the
            // last argument.
            if (this.Pressed)
            {
                if (this.BorderWidth > 2)
                    UIHelper.OutlineCutRectangle3D(g, pts, this.BorderWidth / 2, 255);
                else
                    UIHelper.OutlineCutRectangle3DIndent(g, pts, this.BorderWidth / 2, 255);
            }
            else if (this.MouseOverControl)
                UIHelper.OutlineCutRectangle3D(g, pts, this.BorderWidth, 255);
            else
                UIHelper.OutlineCutRectangle3D(g, pts, this.BorderWidth, 200);

            SizeF sz = g.MeasureString(this.Text, this.Font);
            Brush tbrush = new SolidBrush(this.ForeColor);
            // Centres the measured text in the control; the offsets go negative when the text is
            // larger than the button.
            PointF textpt = new PointF((this.Width - sz.Width) / 2f, (this.Height - sz.Height) / 2f);
            g.DrawString(this.Text, this.Font, tbrush, textpt);
            tbrush.Dispose();
        }

        /// <summary>
        /// Derived buttons set this in their constructors, and the setter rebuilds the region
        /// immediately.
        /// </summary>
        protected virtual int[] CornerCuts
        {
            get { return _cornerCuts; }
            set
            {
                _cornerCuts = value;
                SetCornerCuts();
            }
        }
        /// <summary>
        /// This setter and BackHighlightColor's both invalidate, so a change shows on the next
        /// paint.
        /// </summary>
        public int BorderWidth
        {
            get { return _borderWidth; }
            set
            {
                _borderWidth = value;
                this.Invalidate();
            }
        }
        public Color BackHighlightColor
        {
            get { return _backHighlightColor; }
            set
            {
                _backHighlightColor = value;
                this.Invalidate();
            }
        }

        #region IAutoToolTip Members

        public string ToolTipText
        {
            get
            {
                return _toolTipText;
            }
            set
            {
                _toolTipText = value;
            }
        }

        #endregion
    }

    /// <summary>
    /// OK variant with a fixed 54x40 minimum size, a larger font, a 4-pixel border and DialogResult
    /// set to OK.
    /// </summary>
    internal class PanelOkButton : PanelCutButton
    {
        public PanelOkButton()
        {
            Size s = new Size(54, 40);
            this.MinimumSize = s;
            this.Size = s;
            this.Text = "OK";
            BorderWidth = 4;
            this.Font = CommonUI.PanelBigButtonFont;
            this.ForeColor = Color.FromArgb(255, 240, 240, 255);
            int[] c = new int[] { 8, 8, 12, 8};
            CornerCuts = c;
            this.DialogResult = DialogResult.OK;
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
        }
    }
    /// <summary>
    /// Cancel variant, wider than the OK button and with a larger fourth corner cut.
    /// </summary>
    internal class PanelCancelButton : PanelCutButton
    {
        public PanelCancelButton()
        {
            Size s = new Size(84, 30);
            this.MinimumSize = s;
            this.Size = s;
            this.Text = "Cancel";
            BorderWidth = 4;
            int[] c = new int[] { 8, 8, 8, 22 };
            CornerCuts = c;
            this.DialogResult = DialogResult.Cancel;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e); 
        }
    }

    internal class ImageButton : CustomButton, IAutoToolTip
    {
        protected Bitmap imageBM;
        protected Bitmap mouseOverBM;
        protected Bitmap pressedBM;
        protected Bitmap disabledBM;
        protected Bitmap selectedBM;
        private bool _selected = false;
        private string _toolTipText;

        public ImageButton(string imageName, string mouseOver)
            : this(imageName, mouseOver, null, null)
        {
        }
        /// <summary>
        /// Missing state images fall back down a chain. With no mouse-over image, the normal one is
        /// used; with no pressed image, the mouse-over one is used (and so possibly the normal
        /// one). With no disabled image, the normal image is drawn in greyscale, and the selected
        /// state always shows the pressed image. The control is sized to the normal image.
        /// </summary>
        public ImageButton(string imageName, string mouseOver, string pressed, String disabled)
        {
            // Needs to be done manually apparently in some circumstances.
            this.SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            this.UpdateStyles();
            this.BackColor = Color.Transparent;
            imageBM = Armada.imageManager.LoadFile(imageName);
            if (mouseOver != null)
                mouseOverBM = Armada.imageManager.LoadFile(mouseOver);
            else
                mouseOverBM = imageBM;
            if (pressed != null)
                pressedBM = Armada.imageManager.LoadFile(pressed);
            else
                pressedBM = mouseOverBM;
            if (disabled != null)
                disabledBM = Armada.imageManager.LoadFile(disabled);
            else
                disabledBM = null;
            selectedBM = pressedBM;
            Size = imageBM.Size;
        }
        public bool Selected
        {
            get { return _selected; }
            set
            {
                // Repaints only when the value actually changes.
                if (_selected != value)
                {
                    _selected = value;
                    Invalidate();
                }
            }
        }
        /// <summary>
        /// When enabled, the state precedence is pressed, then hover, then selected, then normal.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Point pt = new Point(0, 0);
            if (this.Enabled)
                if (Pressed)
                    g.DrawImage(pressedBM, pt);
                else if (MouseOverControl)
                    g.DrawImage(mouseOverBM, pt);
                else if (_selected)
                    g.DrawImage(selectedBM, pt);
                else
                    g.DrawImage(imageBM, pt);
            else
            {
                if (disabledBM == null)
                    UIHelper.DrawImageGreyscale(g, imageBM, pt);
                else
                    g.DrawImage(disabledBM, pt);
            }
        }

        #region IAutoToolTip Members

        /// <summary>
        /// Returns a fixed text when none has been set.
        /// </summary>
        public string ToolTipText
        {
            get
            {
                if (_toolTipText != null)
                    return _toolTipText;
                else
                    return "Press Me";
            }
            set
            {
                _toolTipText = value;
            }
        }

        #endregion
    }
    internal class RoundImageButton : ImageButton
    {
        public RoundImageButton(string imageName, string mouseOver)
            : this(imageName, mouseOver, null, null)
        {
        }
        /// <summary>
        /// The ellipse uses ClientRectangle as the base constructor sized it to the normal image,
        /// so the drawn and clickable area is the ellipse inscribed in that image.
        /// </summary>
        public RoundImageButton(string imageName, string mouseOver, string pressed, String disabled)
            : base(imageName, mouseOver, pressed, disabled)
        {
            System.Drawing.Drawing2D.GraphicsPath graphicsPath = new System.Drawing.Drawing2D.GraphicsPath();
            graphicsPath.AddEllipse(ClientRectangle);
            Region roundRegion = new System.Drawing.Region(graphicsPath);
            this.Region = roundRegion;
        }
    }
    internal class RepeatingImageButton : ImageButton
    {
        public const int DefaultRepeatInterval = 60;
        /// <summary>
        /// SynchronizingObject is set to this control below, so Elapsed is marshalled onto the
        /// control's UI thread and MouseHeld handlers can work with controls.
        /// </summary>
        private System.Timers.Timer ticker = new System.Timers.Timer();
        public RepeatingImageButton(string imageName, string mouseOver)
            : this(imageName, mouseOver, null, null)
        {
        }
        public RepeatingImageButton(string imageName, string mouseOver, string pressed, String disabled)
            : base(imageName, mouseOver, pressed, disabled)
        {
            RepeatInterval = DefaultRepeatInterval;
            // The interval is copied from RepeatInterval once, here in the constructor.
            ticker.Interval = RepeatInterval;
            ticker.SynchronizingObject = this;
            ticker.Elapsed += new System.Timers.ElapsedEventHandler(ticker_Elapsed);
            // With AutoReset off, each tick fires once and the handler restarts the timer, so the
            // next interval only begins after the handlers have run and ticks cannot pile up.
            ticker.AutoReset = false;
        }

        public int RepeatInterval { get; set; }

        public event MouseEventHandler MouseHeld;

        /// <summary>
        /// Raises MouseHeld once immediately on press, then starts the repeat timer with the same
        /// event arguments.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            repeatEvent = e;
            if (MouseHeld != null)
                MouseHeld(this, repeatEvent);
            ticker.Start();

        }
        /// <summary>
        /// Releasing the button, leaving the control or losing focus all stop the timer and clear
        /// the stored arguments.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs mevent)
        {
            ticker.Stop();
            repeatEvent = null;
            base.OnMouseUp(mevent);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            ticker.Stop();
            repeatEvent = null;
            base.OnMouseLeave(e);
        }
        protected override void OnLeave(EventArgs e)
        {
            ticker.Stop();
            repeatEvent = null;
            base.OnLeave(e);
        }
        private void ticker_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // A tick delivered after the timer was stopped finds no stored arguments and returns
            // without firing or restarting.
            if (repeatEvent == null)
                return;
            if (MouseHeld != null)
                MouseHeld(this, repeatEvent);
            ticker.Start();
        }
        private MouseEventArgs repeatEvent;
    }
}

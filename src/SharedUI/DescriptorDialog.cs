/*
 * A borderless dialog form takes its size, background colour, window shape and background drawing
 * from a PanelDescriptor found by name when the dialog is built. The descriptor's graphics are
 * loaded once, on the first OnLoad. A custom tool tip is created each time the dialog becomes
 * visible and is disposed when it hides, and the close sound plays on hiding only if a
 * DialogResult was set. A one-shot ShowAdvice delegate runs on the next activation while the
 * dialog is visible. Subclasses override the key preview hooks, and F12 toggles mute in every
 * dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;

namespace Armada2526.SharedUI
{
    class DescriptorDialog : Form
    {
        /// <summary>
        /// This flag stops the descriptor's graphics from loading again if OnLoad runs more than
        /// once.
        /// </summary>
        private bool initialised = false;

        protected CustomToolTip toolTip;

		/// <summary>
		/// Standard format to draw UI strings
		/// </summary>
		protected static StringFormat centredFormat, rightFormat, leftFormat;

		/// <summary>
		/// These formats are shared by all dialogs. The centred one aligns on both axes, while the
		/// right and left ones set only horizontal alignment.
		/// </summary>
		static DescriptorDialog()
		{
			centredFormat = new StringFormat();
			centredFormat.Alignment = StringAlignment.Center;
			centredFormat.LineAlignment = StringAlignment.Center;

			rightFormat = new StringFormat();
			rightFormat.Alignment = StringAlignment.Far;

			leftFormat = new StringFormat();
			leftFormat.Alignment = StringAlignment.Near;
		}

        public DescriptorDialog(string descriptorName)
        {
            DescriptorName = descriptorName;
            // With UserPaint, AllPaintingInWmPaint and double buffering, all drawing happens in
            // OnPaint into an off-screen buffer, without a separate background erase.
            this.SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            this.SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            this.SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            this.SetStyle(ControlStyles.UserPaint, true);
            this.UpdateStyles();

            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.Manual;
            this.ShowInTaskbar = false;
            this.ShowIcon = false;


            // Need to set size and region with information from the descriptor
            Descriptor = PanelDescriptor.GetDescriptor(this.DescriptorName);

            PanelDescriptor descriptor = this.Descriptor;
            BackColor = descriptor.Background;
            Size = descriptor.Size;
            SetRegion();

            CloseSound = "DefaultClosePanel";
            // The main game form becomes the owner, so CenterOnScreen centres over it and the
            // dialog stays above it.
            Owner = (Form)Armada.Form;

            // KeyPreview lets the form's handlers see keys before the focused child control does.
            this.KeyPreview = true;
            this.KeyPress += OnPreviewKeyPress;
            this.KeyDown += OnPreviewKeyDown;
            this.KeyUp += OnPreviewKeyUp;
        }

        public string CloseSound
        {
            get;
            set;
        }

        public void CenterOnScreen()
        {
            // With the owner at (100,50) sized 1024x768 and this dialog 400x300, the new location
            // is (100+312, 50+234) = (412,284). Without an owner, the dialog is centred in the
            // primary screen's working area instead.
            Point newLoc;

            if (Owner != null)
            {
                Point p = Owner.Location;
                newLoc = new Point(p.X + (Owner.Width - this.Width) / 2,
					Owner.Location.Y + (Owner.Height - this.Height) / 2);
            }
            else
            {
				Rectangle wa = Screen.PrimaryScreen.WorkingArea;
                newLoc = new Point(wa.X + (wa.Width - this.Width) / 2,
					wa.Y + (wa.Height - this.Height) / 2);
            }

            Location = newLoc;
        }

        /// <summary>
        /// Gets the name of the PanelDescriptor that describes this panel
        /// </summary>
        public string DescriptorName
        {
            get;
            private set;
        }
        /// <summary>
        /// Gets the corresponding PanelDescriptor object to set the appearance of the panel
        /// </summary>
        protected PanelDescriptor Descriptor
        {
            get;
            private set;
        }

        /// <summary>
        /// Sets the window region of this panel, using information from the PanelDescriptor
        /// </summary>
        protected void SetRegion()
        {
            if (Descriptor == null)
                return;

            Descriptor.SetRegion(this);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (!initialised)
            {
                PanelDescriptor descriptor = this.Descriptor;
                descriptor.LoadGraphics();
                initialised = true;
            }
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);

            // The tool tip is rebuilt whenever it is missing. Hiding stops, removes and disposes
            // it and sets the field to null, so each showing starts with a fresh one.
            if (toolTip == null)
            {
                toolTip = new CustomToolTip(this);
                this.Controls.Add(toolTip);
                toolTip.BringToFront();
                toolTip.Hide();
            }

            if (this.Visible) toolTip.Start();
            else
            {
                toolTip.Stop();
                this.Controls.Remove(toolTip);
                toolTip.Dispose();
                toolTip = null;

                // The close sound needs a DialogResult other than None, so hiding the dialog
                // without a result stays silent.
                if (this.DialogResult != DialogResult.None &&
                    CloseSound != null) Sound.Sound2D.PlayUI(CloseSound);
            }
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            // Scrolling in the main game UI stops whenever a dialog takes focus.
            if (Armada.Form.UI != null) Armada.Form.UI.StopScrolling();
            if (this.Visible && ShowAdvice != null)
            {
                // The field is cleared before the call, so the advice runs only once. A delegate
                // that act assigns itself is kept for the next activation.
                ActivateAdviseDelegate act = ShowAdvice;
                this.ShowAdvice = null;
                act();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Base painting is not called, so the descriptor's background is the only drawing the
            // dialog itself does.
            if (Descriptor != null)
                Descriptor.DrawBackground(e.Graphics);
        }

        protected virtual void OnPreviewKeyUp(object sender, KeyEventArgs e)
        {
            // F12 flips the global mute on key release and marks the key handled.
            if (e.KeyCode == Keys.F12) // toggle music
            {
                Sound.SoundManager.Mute = !Sound.SoundManager.Mute;
                e.Handled = true;
            }
        }

        /// <summary>
        /// This hook does nothing here; subclasses override it to react to key presses before child
        /// controls do.
        /// </summary>
        protected virtual void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {

        }

        protected virtual void OnPreviewKeyPress(object sender, KeyPressEventArgs e)
        {

        }

        /// <summary>
        /// ShowAdvice holds a one-shot callback that OnActivated runs and clears.
        /// </summary>
        protected delegate void ActivateAdviseDelegate();
        protected ActivateAdviseDelegate ShowAdvice;
    }
}

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Armada2526.SharedUI
{
	/// <summary>
	/// Base for the game's borderless dialogs. The form region is clipped to cut corners, and an
	/// optional OK/Cancel pair is pinned to the bottom corners.
	/// </summary>
	internal class ArmadaDialog : Form
	{
		#region Member Vars

		/// <summary>
		/// A standard OK button as used in our UI dialogs
		/// </summary>
		protected PanelOkButton okButton;
		
		/// <summary>
		/// A standard Cancel button as used in our UI dialogs
		/// </summary>
		protected PanelCancelButton cancelButton;

		/// <summary>
		/// Our custom in-window window tooltip
		/// </summary>
		protected CustomToolTip toolTip;

		/// <summary>
		/// The inner rectangle of the dialog, minus the clipped corners (if applicable)
		/// </summary>
		protected Rectangle innerRectangle;


		/// <summary>
		/// Used for painting strings
		/// </summary>
		protected StringFormat centredFormat;

		#endregion

		#region Construction and Destruction

		/// <summary>
		/// Generic constructor -- Makes a standard sized dialog box, with full-length OK and Cancel buttons
		/// </summary>
		public ArmadaDialog() : this(new Size(450,300), true)
		{
		}

		/// <summary>
		/// Four offsets passed in order to CreateClippedCornerRegion on every resize. Null means no
		/// clipping: the region is reset to the full rectangle.
		/// </summary>
		private int[] _cornerClips = new int[]{12, 22, 12, 22};


		/// <summary>
		/// Constructor that takes a size and an optional flag for standard buttons
		/// </summary>
		public ArmadaDialog(Size sz, bool standardButtons)
		{
			// Layout is suspended so that setting Size and adding the buttons does not lay out the
			// form part-way through construction.
			this.SuspendLayout();
			this.SetStyle(ControlStyles.AllPaintingInWmPaint, true);
			this.SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
			this.SetStyle(ControlStyles.SupportsTransparentBackColor, true);
			this.SetStyle(ControlStyles.UserPaint, true);
			UpdateStyles();

			// Set up our form style
			this.FormBorderStyle = FormBorderStyle.None;
			this.StartPosition = FormStartPosition.Manual;

			// Setup a strinformat for later use
			centredFormat = new StringFormat();
			centredFormat.Alignment = StringAlignment.Center;
			centredFormat.LineAlignment = StringAlignment.Center;

			// Setting Size raises OnResize, which builds the clipped region and innerRectangle
			// before OnLayout places any buttons.
			this.Size = sz;

			if (standardButtons == true)
			{
				// Create our bottom buttons
				okButton = new PanelOkButton();
				cancelButton = new PanelCancelButton();

				this.Controls.Add(okButton);
				this.Controls.Add(cancelButton);

				cancelButton.Click += new EventHandler(cancelButton_Click);

				// Setup our dialog results
				cancelButton.DialogResult = DialogResult.Cancel;
				// Clicking a button that has a DialogResult closes a modal ShowDialog with that
				// result, so no click handler is needed to close.
				okButton.DialogResult = DialogResult.OK;
			}

			// Donn't show in task bar, don't show an icon
			this.ShowInTaskbar = false;
			this.ShowIcon = false;

			this.ResumeLayout();
		}

		#endregion

		/// <summary>
		/// Centers the dialog on the screen
		/// </summary>
		public void CenterOnScreen()
		{
			// If we have an owner, use the owners center
			Point p;
			if (this.Owner != null)
			{
				Point ptOwner = this.Owner.Location;
				// Centres on the owner's bounds. For example, an owner at X=100 and 800 wide with
				// a 450-wide dialog gives X = 100 + 175 = 275.
				p = new Point(ptOwner.X + (this.Owner.Width - this.Width) / 2,
					this.Owner.Location.Y + (this.Owner.Height - this.Height) / 2);
			}
			else
			{
				// No owner. Use the middle of the main screen.
				Rectangle r = Screen.PrimaryScreen.WorkingArea;
				p = new Point(r.X + (r.Width - this.Width) / 2,
					r.Y + (r.Height - this.Height) / 2);
			}

			this.Location = p;
		}


		/// <summary>
		/// Gets or sets the corner clip offsets.  Bascially, set these to larger than 22 for the default graphics,
		/// or around 16 for the "clip the hell out of everything" style
		/// </summary>
		public int[] CornerClips
		{
			get { return _cornerClips; }
			set
			{
				_cornerClips = value;
				// Assigning the offsets applies them at once instead of waiting for the next
				// resize.
				ClipCorners();
			}
		}

		/// <summary>
		/// Clip the corners of the dialog
		/// </summary>
		protected void ClipCorners()
		{
			if (_cornerClips != null)
			{
				// Clip the corners
				this.Region = Cydato.Forms.UIHelper.CreateClippedCornerRegion(this, _cornerClips[0], _cornerClips[1], _cornerClips[2], _cornerClips[3]);
			}
			else
			{
				// Otherwise, make sure we're using the full rectangle
				this.Region = null;
			}

			// Regardless of corner clip, the inner rectangle is the client rectnagle
			innerRectangle = this.ClientRectangle;
		}

		#region Event Handlers

		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			
			ClipCorners();
		}

		/// <summary>
		/// Set the locations of the ok button
		/// </summary>
		protected override void OnLayout(LayoutEventArgs levent)
		{
			base.OnLayout (levent);

			// Both buttons are null when the dialog was built without standard buttons.
			if (okButton != null)
				okButton.Location = new Point(innerRectangle.Width - okButton.Width - 4,
					innerRectangle.Height - okButton.Height - 4);

			if (cancelButton != null)
				cancelButton.Location = new Point(4,
					innerRectangle.Height - cancelButton.Height - 4);
		}


		protected override void OnVisibleChanged(EventArgs e)
		{
			base.OnVisibleChanged (e);
			
			// When visibility changes, make sure our tooltip is reset
			// Check for add the first time
			if (toolTip == null)
			{
				// The tooltip is created on first show and torn down on hide, so it exists only
				// while the dialog is visible and is rebuilt on every show.
				toolTip = new CustomToolTip(this);
				this.Controls.Add(toolTip);
				toolTip.BringToFront();
			}
			
			if (this.Visible == true)
			{
				toolTip.Start();
			}
			else
			{
				toolTip.Stop();
				this.Controls.Remove(toolTip);
				toolTip.Dispose();
				toolTip = null;
			}
		}

		private void cancelButton_Click(object sender, EventArgs e)
		{

		}

		#endregion
	}
}

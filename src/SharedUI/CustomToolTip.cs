/*
 * Shows a hover tooltip over a form once the cursor has come to rest. A timer samples the cursor
 * every tenth of a second on the UI thread. Once the cursor stays put, ShowToolTip asks the form's
 * control tree, deepest visible control first, for an IAutoToolTip, sizes this control to its text
 * and places it beside the cursor. Movement or a pressed mouse button hides it again. Painting and
 * the window region use the same cut-corner shape, and ToolTipStringHolder lets a bare string act
 * as a tooltip source.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Timers;

using CommonUI = Armada2526.SharedUI.CommonUI;

using Cydato.Forms;

namespace Armada2526.SharedUI
{
	class CustomToolTip : UserControl
	{
		/// <summary>
		/// Fires every 100 ms; SynchronizingObject makes TickHandler run on this control's UI
		/// thread, so it can touch Cursor, Visible and Location directly.
		/// </summary>
		protected System.Timers.Timer ticker = new System.Timers.Timer();

		/// <summary>
		/// Counts consecutive ticks the cursor has stayed within 2 pixels; 0 hides the tooltip and
		/// anything above 1 shows it.
		/// </summary>
		protected int cursorStillCount = 0;

		protected Point lastCursorPos = Point.Empty;

		Form form;

		TaggedTextRenderer txtRenderer;

		/// <summary>
		/// Corner cut sizes, passed in the same order to the outline in OnPaint and the clipping
		/// region in OnResize so the border and the window shape agree.
		/// </summary>
		protected int[] cuts = new int[] {6, 12, 6, 12};



		public CustomToolTip(Form f)
		{
			this.form = f;
			this.SetStyle(ControlStyles.AllPaintingInWmPaint, true);
			this.SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
			this.SetStyle(ControlStyles.UserPaint, true);
			this.UpdateStyles();

			this.BackColor = Color.Black;
			this.Size = new Size(300, 50);
			this.Location = new Point(0, 0);

			this.Font = CommonUI.ToolTipTxt.font;
			txtRenderer = new TaggedTextRenderer(CommonUI.ToolTipTxt.font, CommonUI.ToolTipTxt.color);
			txtRenderer.BoldColor = CommonUI.ToolTipBoldTxt.color;
			txtRenderer.BoldFont = CommonUI.ToolTipBoldTxt.font;
			txtRenderer.ItalicColor = CommonUI.ToolTipItalicTxt.color;
			txtRenderer.ItalicFont = CommonUI.ToolTipItalicTxt.font;

			ticker.Interval = 100; // a tenth of a second
			ticker.SynchronizingObject = this;
			ticker.Elapsed += new ElapsedEventHandler(TickHandler);
			// The ticker runs from construction on; Stop pauses it and Start resumes it.
			ticker.Start();
		}

		public void Start()
		{
			ticker.Start();
		}

		public void Stop()
		{
			ticker.Stop();
			if (this.Visible)
				this.Hide();
		}

		void TickHandler(object sender, ElapsedEventArgs e)
		{
			// see if the cursor hasn't moved
			Point cursorPos = Cursor.Position;

			// Manhattan distance in screen pixels; moving 1 px right and 1 px down gives 2, which
			// still counts as still.
			int delta = Math.Abs(lastCursorPos.X - cursorPos.X) + Math.Abs(lastCursorPos.Y - cursorPos.Y);

			// Timeline: a tick with movement sets the count to 0, the next still tick sets 1, and
			// the one after sets 2 and shows the tip, about 200 to 300 ms after the cursor stops.
			if (delta > 2)
			{
				lastCursorPos = cursorPos;
				cursorStillCount = 0;
			}
			else
			{
				cursorStillCount += 1;
			}

			// Holding any mouse button keeps the count at zero, so no tooltip appears during a
			// click or drag, and an open one is hidden.
			if (Control.MouseButtons != MouseButtons.None)
				cursorStillCount = 0;

			// sort out tool tip visibility
			if (cursorStillCount == 0 && this.Visible == true)
				this.Hide();
			else if (cursorStillCount > 1 && this.Visible == false)
				ShowToolTip();
		}

		public void ShowToolTip()
		{
			// asks our parent what it wants us to display
			IAutoToolTip tt = GetToolTipItem();

			// With no control claiming the cursor, or with empty text, nothing changes, and a tip
			// that is already visible keeps its old text and place.
			if (tt == null)
				return;

			string s = tt.ToolTipText;

			if (string.IsNullOrEmpty(s))
				return;

			this.Text = s;

			// Sizing comes before placement because SetLocationNearCursor uses the new Width and
			// Height to decide whether to flip.
			SizeToText();
			SetLocationNearCursor();
			// sort out visibility
			if (this.Visible == false)
				this.Show();

			this.Invalidate();
		}

		public void SetLocationNearCursor()
		{
			if (this.Parent == null)
				return;

			Point topLeft = this.Parent.PointToClient(Cursor.Position);
			// Example: parent client width 800, tip width 300, cursor at x 600 gives 610 + 300 =
			// 910, which overflows, so X becomes 600 - 300 - 10 = 290, left of the cursor; a
			// result below zero is clamped to the edge.
			Point newTopLeft = new Point(topLeft.X + 10, topLeft.Y + 10);
			Rectangle bounds = this.Parent.ClientRectangle;

			if ((newTopLeft.X + this.Width) > bounds.Right)
			{
				newTopLeft.X = topLeft.X - this.Width - 10;
				if (newTopLeft.X < 0)
					newTopLeft.X = 0;
			}

			if ((newTopLeft.Y + this.Height) > bounds.Bottom)
			{
				newTopLeft.Y = topLeft.Y - this.Height - 10;
				if (newTopLeft.Y < 0)
					newTopLeft.Y = 0;
			}

			this.Location = newTopLeft;
		}

		public void ShowAtCursor()
		{
			this.Location = Cursor.Position;
			if (this.Visible == false)
				this.Show();
		}

		public IAutoToolTip GetToolTipItem()
		{
			Point ptAbs = Cursor.Position;
			// Only the owning form can supply a tooltip, and only while it is visible, active and
			// under the cursor.
			if (form.Visible == false)
				return null;
			if (form.Bounds.Contains(ptAbs) == false)
				return null;
			if (form != Form.ActiveForm)
				return null;

			// Children are searched before the form itself and in Controls order, so the first,
			// most deeply nested match wins.
			foreach (Control c in form.Controls)
			{
				IAutoToolTip t = GetToolTipItem(c, ptAbs);
				if (t != null)
					return t;
			}
			if (form is IAutoToolTip)
			{
				// ISubControlToolTip lets one control return a different tooltip item for each
				// area within it, looked up by client coordinates.
				if (form is ISubControlToolTip)
					return ((ISubControlToolTip)form).GetSubArea(form.PointToClient(ptAbs));
				else
					return (IAutoToolTip)form;
			}

			return null;
		}

		private IAutoToolTip GetToolTipItem(Control ctl, Point p)
		{
			if (ctl.Visible == false)
				return null;
			// logically, just checking ctl bounds is what we'd like to do but in the real world,
			//  checking parent first is easier - we check further sum-bounding down the control chain
			if (ctl.Bounds.Contains(ctl.Parent.PointToClient(p)) == false)
				return null;
			// Recursion reaches children only when the point lies inside this control, so each
			// level narrows the search.
			foreach (Control t in ctl.Controls)
			{
				IAutoToolTip tt = GetToolTipItem(t, p);
				if (tt != null)
					return tt;
			}

			if (ctl is IAutoToolTip)
			{
				if (ctl is ISubControlToolTip)
					return ((ISubControlToolTip)ctl).GetSubArea(ctl.PointToClient(p));
				else
					return (IAutoToolTip)ctl;
			}

			return null;
		}

		protected void SizeToText()
		{
			Graphics g = this.CreateGraphics();
			Size size = txtRenderer.MeasureText(g, this.Text);
			g.Dispose();
			// Adds 20 px to the width and 10 px to the height; OnPaint centres the text, which
			// leaves 10 px at each side and 5 px at the top and bottom.
			this.Size = new Size(size.Width + 20, size.Height + 10);
		}

		// we paint our control ourselves
		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics g = e.Graphics;

			Point[] pts = UIHelper.CreateClippedCornerPoints(this.ClientRectangle,
				cuts[0], cuts[1], cuts[2], cuts[3]);

			UIHelper.OutlineCutRectangle(g, pts, CommonUI.ToolTipBorder.pen);

			Size s = txtRenderer.MeasureText(g, this.Text);


			Point ptStart = new Point((this.Width - s.Width) / 2, (this.Height - s.Height) / 2);
			txtRenderer.DrawText(g, this.Text, ptStart);
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			// Every resize, including the one from SizeToText, rebuilds the region so the window
			// is clipped to the cut-corner outline.
			this.Region = UIHelper.CreateClippedCornerRegion(this, cuts[0], cuts[1], cuts[2], cuts[3]);
		}
	}

	/// <summary>
	/// Allows an ordinary string to be used as a tooltip
	/// </summary>
	class ToolTipStringHolder : IAutoToolTip
	{
		string _toolTipString;
		public ToolTipStringHolder(string s) { _toolTipString = s; }

		/// <summary>
		/// The setter ignores assigned values, so the text stays as given at construction.
		/// </summary>
		public string ToolTipText { get { return _toolTipString; } set { } }
	}
}

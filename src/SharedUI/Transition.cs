/*
 * Plays a screen transition. The form's current client area is captured into a bitmap and shown by
 * a full-size overlay, and a centred hole is grown in the overlay until it covers the whole area,
 * revealing what the form now draws underneath. A one-shot timer drives each step and restarts
 * itself until the hole is complete. It then hides the overlay, frees the bitmap and raises
 * TransitionComplete. One shared instance is obtained through Get.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Timers;


namespace Armada2526.SharedUI
{
	class Transition : UserControl
	{
		public event EventHandler TransitionComplete;
		System.Timers.Timer ticker = new System.Timers.Timer();
		Pen borderPen = new Pen(Color.White);

		private Transition()
		{
			this.Dock = DockStyle.Fill;
			this.BackColor = Color.Purple;
			ticker.Interval = 50;
			ticker.SynchronizingObject = this;
			ticker.Elapsed += new ElapsedEventHandler(ticker_Elapsed);
			// One-shot ticks: ticker_Elapsed restarts the timer itself, so the next step is
			// scheduled only after the current one has finished.
			ticker.AutoReset = false;

			this.SetStyle(ControlStyles.AllPaintingInWmPaint, true);
			this.SetStyle(ControlStyles.Opaque, true);
			this.SetStyle(ControlStyles.UserPaint, true);
			this.UpdateStyles();

		}
		void ticker_Elapsed(object sender, ElapsedEventArgs e)
		{
			progress += 0.05f;
			// The size check ends the transition first: starting at 0.1 and growing by 1.3 each
			// tick, size reaches about 1.06 on the ninth tick, roughly 450 ms in, while progress
			// is only 0.45.
			size *= 1.3f;
			if (progress >= 1.0f || size >= 1.0f)
			{
				this.Hide();
				sourceBM.Dispose();
				sourceBM = null;
				Armada.Form.Update(); // forced refresh; needed for some reason under Wine/Crossover Mac
				if (TransitionComplete != null)
					TransitionComplete(this, new EventArgs());
			}
			else
			{
				UpdateTransition();
				ticker.Start();
			}
		}

		public enum Effects { None, Default };

		public void Start(Control c, Effects effect)
		{
			CaptureSourceScreen();

			// When capture fails, nothing is shown and the timer is not started, so
			// TransitionComplete is not raised for this call.
			if (sourceBM != null)
			{
				progress = 0.0f;
				size = 0.1f;
				UpdateTransition();
				this.Show();
				ticker.Start();
				painted = false;
			}
		}

		[DllImport("gdi32.dll")]
		private static extern bool BitBlt(IntPtr hdcDest, int nXDest,
			int nYDest, int nWidth, int nHeight, IntPtr hdcSrc,
			int nXSrc, int nYSrc, int dwRop);


		public void CaptureSourceScreen()
		{
			try
			{
				Form f = Armada.Form;
				sourceBM = new Bitmap(f.ClientRectangle.Width, f.ClientRectangle.Height);
				// GDI's BitBlt is not there under Mono, so the form draws its client area into the
				// bitmap itself.
				f.DrawToBitmap(sourceBM, f.ClientRectangle);
			}
			catch
			{
				sourceBM = null; // some problem or other - screw transitions
			}
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			// The bitmap is drawn only on the first paint after Start; later paints only redraw
			// the white border around the hole.
			if (sourceBM != null && painted == false)
				e.Graphics.DrawImageUnscaled(sourceBM, new Point(0, 0));
			painted = true;
			Rectangle inner = holeRect; inner.Inflate(2, 2);
			e.Graphics.DrawRectangle(borderPen, inner);
		}

		void UpdateTransition()
		{
			float gapSize = 1.0f - size;

			oldHole = holeRect;
			holeRect = this.ClientRectangle;
			// Example: width 800 and size 0.5 give a gap of 0.5, so the hole starts 200 px in and
			// is 400 px wide.
			holeRect.X += (int)(this.Width * gapSize / 2.0f);
			holeRect.Width = (int)(this.Width * size);
			holeRect.Y += (int)(this.Height * gapSize / 2.0f);
			holeRect.Height = (int)(this.Height * size);

			Region r = new Region(holeRect);
			// The overlay's region is everything except the hole, so the form shows through the
			// hole.
			r.Complement(this.ClientRectangle);

			this.Region = r;

			Rectangle inner = holeRect;
			inner.Inflate(2, 2); // pen width

			Rectangle area = inner;

			// The four invalidated strips are the bands between the old hole and the new
			// border-inflated hole, on the left, right, top and bottom, so the form repaints only
			// the newly uncovered area.
			area.Width = oldHole.X - inner.X;
			Armada.Form.Invalidate(area);

			area.X = oldHole.Right;
			area.Width = inner.Right - oldHole.Right;
			Armada.Form.Invalidate(area);

			area = inner; area.Height = oldHole.Y - inner.Y;
			Armada.Form.Invalidate(area);

			area.Y = oldHole.Bottom;
			area.Height = inner.Bottom - oldHole.Bottom;
			Armada.Form.Invalidate(area);
		}
		float progress;
		float size;
		bool painted;
		Rectangle holeRect;
		Rectangle oldHole;

		Bitmap sourceBM;

		//  singleton
		private static Transition instance;
		/// <summary>
		/// Creates the single instance on first call; the private constructor keeps any other code
		/// from making another.
		/// </summary>
		public static Transition Get()
		{
			if (instance == null)
				instance = new Transition();
			return instance;
		}
	}
}

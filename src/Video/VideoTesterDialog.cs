/*
 * Test dialog that plays a Theora video onto a double-buffered panel using the native VideoDecoder
 * functions. Play opens the stream, reads its format and allocates one unmanaged RGB buffer, then
 * starts a WinForms timer at the frame interval and shows the dialog modally. Each tick decodes
 * the next frame into that buffer and wraps it in a new Bitmap for the panel to paint. OnClosed
 * stops the timer and releases the stream, the bitmap and the buffer.
 */
namespace Video
{
	using System;
	using System.Drawing;
	using System.Windows.Forms;
	using System.IO;
	using System.Runtime.InteropServices;
	
	internal class VideoTesterDialog : Form
	{
		/// <summary>
		/// Black area that OnPaint fills; the panel is centered inside it.
		/// </summary>
		System.Drawing.Rectangle videoArea = new Rectangle(10, 5, 800, 600);

		#region User Control subclass
		//doublebuffered panel derived from UserControl
		private class VideoPanel : System.Windows.Forms.UserControl
		{
			public Bitmap Bitmap;

			public VideoPanel()
			{
				// Opaque with all painting in WM_PAINT skips the background erase, so the panel
				// draws only the frame, double buffered.
				SetStyle(ControlStyles.AllPaintingInWmPaint, true);
				SetStyle(ControlStyles.Opaque, true);
				SetStyle(ControlStyles.UserPaint, true);
				SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
				UpdateStyles();
			}

			protected override void OnPaint(PaintEventArgs e)
			{
				if (Bitmap != null)
				{
					e.Graphics.DrawImageUnscaled(Bitmap, Point.Empty);
				}
			}
		}
		#endregion

		#region Members
		private Button closeButton;
		private VideoPanel videoPanel;
		private IntPtr videoHandle;
		private VideoDecoder.TheoraInfo info;
		private System.Drawing.Bitmap frameBM;
		/// <summary>
		/// Holds width*height*3 bytes and is reused for every frame; frameBM reads its pixels
		/// directly from this memory.
		/// </summary>
		private IntPtr frameRGBBuffer;
		#endregion

		private Timer ticker;
		private bool finished;

		public VideoTesterDialog()
		{
			this.Size = new Size(820, 768);
			this.BackColor = Color.DarkBlue;

			CreateControls();
			ticker = new Timer();
		}

		public void Play(string fileName)
		{
			OpenVideo(fileName);

			// A zero numerator starts no timer, so the panel stays blank. Example: 25/1 fps gives
			// a 40 ms interval.
			if (info.fps_numerator != 0)
			{
				ticker.Interval = (int)(1000 * info.fps_denominator / info.fps_numerator);
				ticker.Tick += new EventHandler(ticker_Tick);
				ticker.Start();
			}

			CenterToParent();
			// ShowDialog blocks until the dialog closes.
			ShowDialog();
			Close();
		}

		private void ticker_Tick(object sender, EventArgs e)
		{
			if (!finished)
			{
				Int32 nFrames = VideoDecoder.ReadNextFrame(videoHandle);

				// Zero frames marks the end of the stream; later ticks do nothing and the last
				// frame stays on screen.
				if (nFrames != 0)
				{
					VideoDecoder.ConvertFrameToRGB888(videoHandle, frameRGBBuffer);

					// The old bitmap shares frameRGBBuffer with the new one, so it is disposed
					// before the new one wraps the freshly converted data. The stride is width*3
					// bytes for 24-bit pixels.
					if (frameBM != null)
					{
						frameBM.Dispose();
					}
					frameBM = new Bitmap((int)info.width, (int)info.height,
						(int)info.width * 3, System.Drawing.Imaging.PixelFormat.Format24bppRgb,
						frameRGBBuffer);

					videoPanel.Bitmap = frameBM;
					videoPanel.Invalidate();
					// Update repaints at once instead of waiting for the message queue.
					videoPanel.Update();
				}
				else
				{
					finished = true;
				}
			}
		}

		private void OpenVideo(string filename)
		{
			bool fileOpen = System.IO.File.Exists(filename);
			
			videoHandle = VideoDecoder.OpenVideoStream(filename);

			// A zero handle means the open failed; then no buffer is allocated and the panel keeps
			// its default size.
			if (videoHandle.ToInt64() != 0)
			{
				IntPtr temp = VideoDecoder.GetTheoraInfo(videoHandle);
				info = (VideoDecoder.TheoraInfo)Marshal.PtrToStructure(temp, typeof(VideoDecoder.TheoraInfo));

				frameRGBBuffer = Marshal.AllocHGlobal((int)(info.width * info.height) * 3);

				videoPanel.Size = new System.Drawing.Size((int)info.width, (int)info.height);
				// Example: a 640x480 video in the 800x600 area gives (80,60), which the offset by
				// (10,5) turns into (90,65).
				Point centerPos = new Point((videoArea.Width - videoPanel.Width) / 2, (videoArea.Height - videoPanel.Height) / 2);
				centerPos.Offset(videoArea.Location);
				videoPanel.Location = centerPos;
			}
		}

		private void CreateControls()
		{
			closeButton = new Button();
			closeButton.Text = "Close";
			closeButton.DialogResult = DialogResult.OK;
			closeButton.Location = new Point(this.Width - 100, this.Height - 80);
			this.Controls.Add(closeButton);

			videoPanel = new VideoPanel();

			this.Controls.Add(videoPanel);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			e.Graphics.FillRectangle(Brushes.Black, videoArea);
		}

		protected override void OnClosed(EventArgs e)
		{
			ticker.Stop();
			// Cleanup happens only when a stream opened. The bitmap is disposed before the buffer
			// is freed because its pixels live in that buffer.
			if (videoHandle.ToInt64() != 0)
			{
				VideoDecoder.CloseVideoStream(videoHandle);
				if (frameBM != null)
				{
					frameBM.Dispose();
				}
				Marshal.FreeHGlobal(frameRGBBuffer);
				frameRGBBuffer = IntPtr.Zero;
				frameBM = null;
				videoHandle = IntPtr.Zero;
			}
			base.OnClosed(e);
		}
	}
}

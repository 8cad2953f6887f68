/*
 * Plays a video by running a background decoder that fills a ring of unmanaged RGB buffers, while
 * a one-shot timer on the control's thread shows those buffers in order. Two byte flags per slot
 * pass ownership back and forth. The decoder waits until a slot's consumed flag is 1, converts a
 * frame into it, then sets its ready flag. The timer shows a ready frame and sets consumed back to
 * 1. Play opens the file and resets the ring before starting both loops. Close cancels the worker,
 * waits for its completion, then frees the buffers.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using Armada2526;

namespace Video
{
	class VideoPanel : UserControl
	{
		protected System.Timers.Timer ticker = new System.Timers.Timer();

		EventHandler videoFinished;
		float dpX;
		float dpY;
		IntPtr videoHandle = IntPtr.Zero;
		VideoDecoder.TheoraInfo info = null;

		Bitmap frameBM = null;
		IntPtr[] frameRGBBuffer = null;
		int tickRate = 33;

		BackgroundWorker decodeWorker = null;

		// Used to indicate which buffers contain new frames
		byte[] frameReady = null;
		// Used to indicate whether a ready frame has been copied to a bitmap yet
		byte[] frameConsumed = null;

		// We keep track of the buffer data to decrease the likelyhood of needing to
		// wait on shared memory (if we open up too many buffers we have a greater
		// chance of the data changing while accessing the buffer (though the chance
		// of that seems to be quite slim)
		int numBuffers;
		int nextToDisplay;
		int nextToDecode;
		int framesDecoded;
		int framesDisplayed;

		bool decodeFinished = false;

		public string CurrentFile { get; private set; }
		public bool Finished { get; private set; }

		/// <summary>
		/// numBuffers must be at least 1, because both ring indices advance modulo it.
		/// </summary>
		public VideoPanel( int numBuffers )
		{
			this.SetStyle( ControlStyles.AllPaintingInWmPaint, true );
			this.SetStyle( ControlStyles.Opaque, true );
			this.SetStyle( ControlStyles.UserPaint, true );
			this.UpdateStyles();
			// Elapsed then runs on the control's thread, so the handler can touch frameBM and call
			// Refresh directly. With AutoReset off, each tick must restart the timer itself.
			ticker.SynchronizingObject = this;
			ticker.Elapsed += new ElapsedEventHandler( ticker_Elapsed );
			ticker.AutoReset = false;

			dpX = Armada.imageManager.dpX;
			dpY = Armada.imageManager.dpY;


			decodeWorker = new BackgroundWorker();
			decodeWorker.DoWork += new DoWorkEventHandler( decodeWorker_DoWork );
			decodeWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler( decodeWorker_RunWorkerCompleted );
			decodeWorker.WorkerSupportsCancellation = true;

			frameReady = new byte[numBuffers];
			frameConsumed = new byte[numBuffers];
			frameRGBBuffer = new IntPtr[numBuffers];
			this.numBuffers = numBuffers;
		}

		void decodeWorker_DoWork( object sender, DoWorkEventArgs e )
		{
			decodeFinished = false;

			while (!decodeFinished)
			{
				if (decodeWorker.CancellationPending == true)
				{
					e.Cancel = true;
					break;
				}

				int frame = VideoDecoder.ReadNextFrame( videoHandle );

				// Read next frame
				if (frame == 0)
				{
					break;
				}

				// Check to see if the next buffer is free
				while (Thread.VolatileRead( ref frameConsumed[nextToDecode] ) != 1)
				{
					Thread.Sleep( 1 );

					if (decodeWorker.CancellationPending == true)
					{
						break;
					}
				}

				if (decodeWorker.CancellationPending == true)
				{
					e.Cancel = true;
					break;
				}

				// Ready is cleared before the conversion, so the display side never picks up a
				// half-written slot. Ready is set again only after consumed has been cleared.
				Thread.VolatileWrite( ref frameReady[nextToDecode], (byte)0 );
				VideoDecoder.ConvertFrameToRGB888( videoHandle, frameRGBBuffer[nextToDecode] );

				Thread.VolatileWrite( ref frameConsumed[nextToDecode], (byte)0 );
				Thread.VolatileWrite( ref frameReady[nextToDecode], (byte)1 );

				// Select next buffer to copy into
				nextToDecode = (nextToDecode + 1) % numBuffers;

				framesDecoded++;
			}

			if (decodeWorker.CancellationPending == true)
			{
				e.Cancel = true;
			}
		}

		/// <summary>
		/// decodeFinished is what Close's wait loop polls. VideoFinished is raised only on a
		/// natural end, not after a cancel or an error.
		/// </summary>
		void decodeWorker_RunWorkerCompleted( object sender, RunWorkerCompletedEventArgs e )
		{
			decodeFinished = true;

			if (videoFinished != null && e.Cancelled == false && e.Error == null)
			{
				videoFinished( this, new EventArgs() );
			}
		}

		public void Play( string fileName )
		{
			Play( fileName, 1.0f );
		}

		public void Play( string fileName, float speedUp )
		{
			if (videoHandle.ToInt64() != 0)
			{
				Close();
			}

			CurrentFile = fileName;
			OpenVideo( fileName );
			Finished = false;

			if (info != null && info.fps_numerator != 0)
			{
				// A rate of 30000/1001 gives 1001*1000/30000, truncated to 33 ms per frame. A
				// speedUp of 2 halves that to 16 ms.
				tickRate = (int)((info.fps_denominator * 1000) / (info.fps_numerator));
				tickRate = (int)(tickRate / speedUp);
				ticker.Interval = tickRate;
				nextToDecode = nextToDisplay = 0;
				int i = 0;
				for (i = 0; i < numBuffers; i++)
				{
					// Every slot starts consumed and not ready, so the decoder may fill all of
					// them before the first frame is shown.
					frameConsumed[i] = 1;
					frameReady[i] = 0;
				}
				framesDecoded = framesDisplayed = 0;
				decodeWorker.RunWorkerAsync();
				ticker.Start();
			}
			else
			{
				// No worker is started when the open failed or the rate numerator is zero. Setting
				// the flag here keeps a later Close from waiting forever.
				decodeFinished = true;
			}
		}

		public void Close()
		{
			Finished = true;
			ticker.Stop();

			if (CurrentFile != null)
			{
				decodeWorker.CancelAsync();

				// DoEvents lets the completion handler, which sets decodeFinished, run on this
				// thread while the loop waits.
				while (decodeFinished == false)
				{
					Thread.Sleep( 1 );
					Application.DoEvents();
				}
			}

			decodeWorker.Dispose();

			if (videoHandle.ToInt64() != 0)
			{
				VideoDecoder.CloseVideoStream( videoHandle );
				videoHandle = IntPtr.Zero;

				if (frameBM != null)
				{
					frameBM.Dispose();
				}

				for (int i = 0; i < numBuffers; i++)
				{
					Marshal.FreeHGlobal( frameRGBBuffer[i] );
				}

				frameBM = null;
			}
		}

		public event EventHandler VideoFinished
		{
			[MethodImpl( MethodImplOptions.Synchronized )]
			add
			{
				videoFinished += value;
			}
			[MethodImpl( MethodImplOptions.Synchronized )]
			remove
			{
				videoFinished -= value;
			}
		}

		void ticker_Elapsed( object sender, ElapsedEventArgs e )
		{
			if (Finished == false)
			{
				int tickCountb4 = Environment.TickCount;

				Thread.VolatileRead( ref frameReady[nextToDisplay] );

				// See if a frame is ready
				if (Thread.VolatileRead( ref frameReady[nextToDisplay] ) == 1 && framesDisplayed < framesDecoded)
				{
					if (frameBM != null)
					{
						frameBM.Dispose();
					}

					// The bitmap wraps the unmanaged slot directly with a row stride of width*3,
					// so 640 pixels make 1920 bytes per row. The slot memory must outlive frameBM,
					// which is why Close disposes the bitmap before freeing the buffers.
					frameBM = new Bitmap( (int)info.width, (int)info.height, (int)info.width * 3, PixelFormat.Format24bppRgb, frameRGBBuffer[nextToDisplay] );
					frameBM.SetResolution( Armada.imageManager.dpX, Armada.imageManager.dpY );

					Refresh();

					// Tell the decoder it's free to copy to this buffer again
					Thread.VolatileWrite( ref frameConsumed[nextToDisplay], (byte)1 );

					// Select next buffer to display
					nextToDisplay = (nextToDisplay + 1) % numBuffers;

					framesDisplayed++;

					int tickCountafter = Environment.TickCount;


					// Subtracts the time spent showing this frame. With a tickRate of 33 and 10 ms
					// spent, the next tick comes in 23 ms. If 33 ms or more were spent, the next
					// tick comes at once.
					if (tickCountafter - tickCountb4 >= tickRate)
					{
						ticker.Interval = 1;
					}
					else
					{
						ticker.Interval = tickRate - (tickCountafter - tickCountb4);
					}

					ticker.Start();
				}
				else
				{
					// Frame wasn't ready, try again in 0-ish milliseconds
					ticker.Interval = 1;
					ticker.Start();
				}
			}
			else
			{
				if (decodeFinished == true)
				{
					Finished = true;
				}
			}
		}

		protected override void OnPaint( PaintEventArgs e )
		{
			// A black fill covers the time before the first frame and after Close.
			if (frameBM == null || Finished)
			{
				e.Graphics.FillRectangle( Brushes.Black, this.ClientRectangle );
			}
			else
			{
				e.Graphics.DrawImage( frameBM, this.ClientRectangle );
			}
		}


		void OpenVideo( string fileName )
		{
			// Make sure the file exists
			bool exists = System.IO.File.Exists( fileName );

			if (exists == false)
			{
				// A missing file fails here, before any decoder handle is opened.
				throw new ArgumentException( "File does not exist " + fileName );
			}

			videoHandle = VideoDecoder.OpenVideoStream( fileName );

			// A zero handle means the open failed, so no buffers are allocated. Each buffer holds
			// width*height*3 bytes, so 320x240 needs 230400 bytes.
			if (videoHandle.ToInt64() != 0)
			{
				IntPtr infoIntPtr = VideoDecoder.GetTheoraInfo( videoHandle );
				info = (VideoDecoder.TheoraInfo)Marshal.PtrToStructure( infoIntPtr, typeof( VideoDecoder.TheoraInfo ) );

				// Create buffers for the frame data
				for (int i = 0; i < numBuffers; i++)
				{
					frameRGBBuffer[i] = Marshal.AllocHGlobal( (int)(info.width * info.height) * 3 );
				}
			}

			// Setup the drawing stuff
			frameBM = null;
		}
	}
}

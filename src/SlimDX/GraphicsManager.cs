using System;
using System.Diagnostics;
using SlimDX;
using SlimDX.Direct3D9;
using SlimDX.SampleFramework;
using Window = System.Windows.Forms.Form;
namespace Armada2526.SlimDX
{
	class GraphicsManager : Sample
	{

		#region constructor

		/// <summary>
		/// Class constructor. Initializes Direct3D.
		/// </summary>
		/// <param name="w">the application window</param>
		public GraphicsManager( Window w, bool windowoed, int width, int height )
		{
			// Failed Direct3D calls return result codes instead of throwing. Object tracking must
			// be on for ObjectTable.ReportLeaks in OnDeviceReset to report anything.
			global::SlimDX.Configuration.ThrowOnError = false;
			global::SlimDX.Configuration.EnableObjectTracking = true;
			Initialize( w, windowoed, width, height );

		}
		#endregion

		protected override void OnMainLoop( EventArgs e )
		{
		}
		/// <summary>
		/// What to do when Direct3D device has been reset
		/// </summary>
		protected override void OnDeviceReset( EventArgs e )
		{
			Trace.WriteLine( ObjectTable.ReportLeaks() );
			base.OnDeviceReset( e );
			// Images are reloaded only after the base class has reset the device, so they are
			// created against the new device.
			Armada.imageManager.OnDeviceReset();
		}



		/// <summary>
		/// What to do when Direct3D device has been lost
		/// </summary>
		protected override void OnDeviceLost( EventArgs e )
		{
			// Images are released before the base class handles the loss, so no device resources
			// stay alive while the device is lost.
			Armada.imageManager.OnDeviceLost();
			base.OnDeviceLost( e );
		}
	}
}

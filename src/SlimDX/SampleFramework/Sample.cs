using System;
using System.Windows.Forms;
using SlimDX.Direct3D9;

namespace SlimDX.SampleFramework
{
    /// <summary>
    /// The render loop: owns the Direct3D device of the game's window, runs the Windows Forms
    /// message loop and calls OnMainLoop whenever the loop falls idle. A lost device is reported
    /// through OnDeviceLost and, once it can be reset, OnDeviceReset resets it.
    /// </summary>
    abstract class Sample : IDisposable
    {
        // One Direct3D object serves every device; DisposeD3D releases it when the program ends.
        static Direct3D direct3D;

        Form window;
        PresentParameters presentParameters;
        bool deviceLost;

        /// <summary>
        /// The Direct3D device, created by Initialize.
        /// </summary>
        public Device Device { get; private set; }

        /// <summary>
        /// Creates the device for the window, with a back buffer of width x height.
        /// </summary>
        protected void Initialize(Form window, bool windowed, int width, int height)
        {
            this.window = window;
            if (direct3D == null)
                direct3D = new Direct3D();

            presentParameters = new PresentParameters();
            presentParameters.BackBufferWidth = width;
            presentParameters.BackBufferHeight = height;
            presentParameters.BackBufferFormat = Format.X8R8G8B8;
            presentParameters.Windowed = windowed;
            presentParameters.DeviceWindowHandle = window.Handle;
            presentParameters.SwapEffect = SwapEffect.Discard;
            presentParameters.EnableAutoDepthStencil = true;
            presentParameters.AutoDepthStencilFormat = Format.D24S8;

            Device = new Device(direct3D, 0, DeviceType.Hardware, window.Handle, CreateFlags.HardwareVertexProcessing, presentParameters);
        }

        /// <summary>
        /// Runs the message loop until the window closes or the thread's loop is ended.
        /// </summary>
        public void Run()
        {
            Application.Idle += OnApplicationIdle;
            try
            {
                Application.Run(window);
            }
            finally
            {
                Application.Idle -= OnApplicationIdle;
            }
        }

        void OnApplicationIdle(object sender, EventArgs e)
        {
            if (Device == null || window.IsDisposed)
                return;

            Result state = Device.TestCooperativeLevel();
            if (state == ResultCode.DeviceLost)
            {
                // Lost devices cannot be reset yet; resources are released once.
                if (!deviceLost)
                {
                    deviceLost = true;
                    OnDeviceLost(EventArgs.Empty);
                }
                return;
            }
            if (state == ResultCode.DeviceNotReset)
            {
                if (!deviceLost)
                {
                    deviceLost = true;
                    OnDeviceLost(EventArgs.Empty);
                }
                OnDeviceReset(EventArgs.Empty);
                return;
            }

            OnMainLoop(EventArgs.Empty);
        }

        /// <summary>
        /// Called on each idle pass of the message loop while the device is usable.
        /// </summary>
        protected virtual void OnMainLoop(EventArgs e)
        {
        }

        /// <summary>
        /// Called once when the device is lost.
        /// </summary>
        protected virtual void OnDeviceLost(EventArgs e)
        {
        }

        /// <summary>
        /// Resets the device with the settings it was created with.
        /// </summary>
        protected virtual void OnDeviceReset(EventArgs e)
        {
            if (Device.Reset(presentParameters) == ResultCode.Success)
                deviceLost = false;
        }

        /// <summary>
        /// Releases the device.
        /// </summary>
        public void Dispose()
        {
            if (Device != null)
            {
                Device.Dispose();
                Device = null;
            }
        }

        /// <summary>
        /// Releases the Direct3D object, after every device has been disposed.
        /// </summary>
        public static void DisposeD3D()
        {
            if (direct3D != null)
            {
                direct3D.Dispose();
                direct3D = null;
            }
        }
    }
}

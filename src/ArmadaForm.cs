using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using Armada2526.CampaignUI;
using Armada2526.DebugAndTest;
using Armada2526.FrontEnd;
using Armada2526.Properties;

namespace Armada2526.SharedUI
{
	/// <summary>
	/// The game's main window. It holds the one full-screen control that is showing (front end,
	/// campaign or battle), passes on the load progress to whoever listens, and drives the regular
	/// callbacks that animate the game.
	/// </summary>
	class ArmadaForm : Form
	{
		/// <summary>
		/// The full-screen control now showing; GotoScreen sets it.
		/// </summary>
		public ArmadaFullScreenControl currentFullScreen;

		/// <summary>
		/// Raised for each step of loading; progress bars add the amount to what they show.
		/// </summary>
		public event ProgressBarTickHandler ProgressBarTick;

		CommandConsole console;
		Monitor monitor;
		Timer regularEventsTimer;

		public ArmadaForm()
		{
			Text = Application.ProductName;
			Icon = Resources.SN_Icon;
			BackColor = Color.Black;
			// The form sees every key first, so the screens' handlers on its key events get the
			// keys whatever child control has the focus.
			KeyPreview = true;
		}

		#region Start up

		/// <summary>
		/// Sizes the window from the settings, builds the console, the monitor and the main menu,
		/// and starts the regular callbacks. Game data must be loaded first.
		/// </summary>
		public void InitStartComponents()
		{
			SuspendLayout();

			FullScreen = Settings.Default.Fullscreen;
			if (FullScreen)
			{
				Rectangle r = Screen.GetBounds(this);
				FormBorderStyle = FormBorderStyle.None;
				StartPosition = FormStartPosition.Manual;
				Location = r.Location;
				Size = r.Size;
				WindowState = FormWindowState.Maximized;
				TopMost = Settings.Default.FullScreenTopMost;
			}
			else
			{
				FormBorderStyle = FormBorderStyle.FixedSingle;
				MaximizeBox = false;
				StartPosition = FormStartPosition.Manual;
				Location = Settings.Default.ScreenPos;
				Size = Settings.Default.ScreenSize;
			}

			// The transition covers the screens while they change, so it is added first and stays
			// on top of the screens added after it.
			Transition transition = Transition.Get();
			Controls.Add(transition);
			transition.Hide();

			console = new CommandConsole();
			console.Location = new Point(0, 0);
			console.Visible = false;
			Controls.Add(console);

			// Game and AI code report to the monitor whether or not it is shown.
			monitor = new Monitor();
			if (Settings.Default.ShowMonitor)
				monitor.Show();

			MainMenuBackground background = new MainMenuBackground();
			MainMenuControl menu = new MainMenuControl(background);
			background.AddCenteredControl(menu);
			MainMenuScreen = background;
			Controls.Add(background);
			currentFullScreen = background;

			ResumeLayout();

			regularEventsTimer = new Timer();
			regularEventsTimer.Interval = 10;
			regularEventsTimer.Tick += new EventHandler(regularEventsTimer_Tick);
			regularEventsTimer.Start();
		}

		void regularEventsTimer_Tick(object sender, EventArgs e)
		{
			Armada.RegularEvents.Update();
		}

		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);
			Armada.CloseSplashScreen();
			Activate();
		}

		#endregion

		#region Progress

		/// <summary>
		/// Moves every listening progress bar on by amount.
		/// </summary>
		public void TickProgress(float amount)
		{
			if (ProgressBarTick != null)
				ProgressBarTick(amount);
		}

		#endregion

		#region Console, activation and task bar

		/// <summary>
		/// True while the command console is open and takes the keys.
		/// </summary>
		public bool ConsoleActive()
		{
			return console != null && console.Visible;
		}

		/// <summary>
		/// Ctrl+` opens and closes the command console; every other key goes on to the screens.
		/// </summary>
		protected override void OnKeyDown(KeyEventArgs e)
		{
			if (console != null && e.KeyCode == Keys.Oemtilde && e.Control)
			{
				console.Visible = !console.Visible;
				if (console.Visible)
					console.BringToFront();
				e.Handled = true;
				e.SuppressKeyPress = true;
				return;
			}
			base.OnKeyDown(e);
		}

		protected override void OnActivated(EventArgs e)
		{
			Active = true;
			FlashInTaskBar(false);
			base.OnActivated(e);
		}

		protected override void OnDeactivate(EventArgs e)
		{
			Active = false;
			base.OnDeactivate(e);
		}

		[StructLayout(LayoutKind.Sequential)]
		struct FLASHWINFO
		{
			public uint cbSize;
			public IntPtr hwnd;
			public uint dwFlags;
			public uint uCount;
			public uint dwTimeout;
		}

		[DllImport("user32.dll")]
		static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

		const uint FLASHW_STOP = 0;
		const uint FLASHW_TRAY = 2;
		const uint FLASHW_TIMERNOFG = 12;

		/// <summary>
		/// Flashes the window's task bar button until the window comes to the front, or stops the
		/// flashing. Only Windows has a task bar button to flash.
		/// </summary>
		public void FlashInTaskBar(bool flash)
		{
			if (Environment.OSVersion.Platform != PlatformID.Win32NT || !IsHandleCreated)
				return;

			FLASHWINFO info = new FLASHWINFO();
			info.cbSize = (uint)Marshal.SizeOf(typeof(FLASHWINFO));
			info.hwnd = Handle;
			info.dwFlags = flash ? FLASHW_TRAY | FLASHW_TIMERNOFG : FLASHW_STOP;
			info.uCount = uint.MaxValue;
			info.dwTimeout = 0;
			FlashWindowEx(ref info);
		}

		#endregion

		#region Closing

		/// <summary>
		/// Closing the window ends the game: the window position is kept for the next start.
		/// </summary>
		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			base.OnFormClosing(e);
			if (e.Cancel)
				return;

			if (regularEventsTimer != null)
				regularEventsTimer.Stop();
			if (!FullScreen && WindowState == FormWindowState.Normal)
				Settings.Default.ScreenPos = Location;
		}

		/// <summary>
		/// Once the window has closed the settings are saved and the message loop ends.
		/// </summary>
		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			base.OnFormClosed(e);
			Armada.Quit();
		}

		#endregion

		#region Properties

		/// <summary>
		/// The main menu screen, built once at start up; screens return to it when they finish.
		/// </summary>
		public static ArmadaFullScreenControl MainMenuScreen { get; private set; }

		/// <summary>
		/// The campaign or editor screen that the map, zoom and list buttons talk to.
		/// </summary>
		public IUIInterface UI { get; set; }

		/// <summary>
		/// True when the game fills the screen; edge scrolling only works then.
		/// </summary>
		public bool FullScreen { get; private set; }

		/// <summary>
		/// True while this window is the active one.
		/// </summary>
		public bool Active { get; private set; }

		#endregion
	}
}

using System;
using System.IO;
using System.Windows.Forms;
using Armada2526.SharedUI;

namespace Armada2526.Tests
{
	/// <summary>
	/// Starts the game once for the whole test run, through Armada.Main on the shipped data folder, the way a player
	/// starts it. When the main menu is showing, it quits the way the menu's Quit button does. The game data stays
	/// loaded for the tests that need it.
	/// </summary>
	static class TestGame
	{
		public static readonly string DataFolder = Path.GetFullPath(Path.Combine(
			Path.GetDirectoryName(typeof(TestGame).Assembly.Location), "..", "..", "..", "..", "..", "data"));

		static bool started;

		public static bool ReachedMainMenu { get; private set; }

		public static void EnsureStarted()
		{
			if (started)
				return;
			started = true;

			DateTime giveUp = DateTime.Now.AddSeconds(120);
			EventHandler onIdle = null;
			onIdle = delegate
			{
				ArmadaForm form = Armada.Form;
				if (form != null && form.Visible && form.currentFullScreen != null &&
					form.currentFullScreen == ArmadaForm.MainMenuScreen && form.currentFullScreen.Visible)
				{
					ReachedMainMenu = true;
				}
				if (ReachedMainMenu || DateTime.Now > giveUp)
				{
					Application.Idle -= onIdle;
					if (ReachedMainMenu)
					{
						Armada.Quit();
					}
					else
					{
						// A start that failed or hung: the message box it left open is closed with the rest.
						foreach (Form f in Application.OpenForms)
							f.BeginInvoke(new MethodInvoker(f.Close));
						Application.ExitThread();
					}
				}
			};
			Application.Idle += onIdle;
			Armada.Main(new[] { "-d", DataFolder });
			Directory.SetCurrentDirectory(DataFolder);
		}
	}
}

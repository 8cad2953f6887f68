using System;
using System.Reflection;
using System.Windows.Forms;
using Armada2526.Properties;
using Armada2526.SharedUI;
using Armada2526.Sound;
using Cydato.Forms;
using Xunit;

namespace Armada2526.Tests
{
	public class OptionsTests
	{
		const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;

		/// <summary>
		/// The sound options dialog writes the master volume into the settings, the game saves them as it quits,
		/// and the next start reads them back from disk into the sound manager.
		/// </summary>
		[Fact]
		public void MasterVolumeSavedOnQuitIsReadBackAtTheNextStart()
		{
			TestGame.EnsureStarted();
			float old = Settings.Default.MasterVolume;
			try
			{
				// the slider 54 steps down from the top of its 90
				SoundOptionsDialog dialog = new SoundOptionsDialog();
				CustomVScrollBar slider = (CustomVScrollBar)typeof(SoundOptionsDialog).GetField("masterVolume", Hidden).GetValue(dialog);
				slider.Value = 54;
				typeof(SoundOptionsDialog).GetMethod("masterVolume_Scroll", Hidden).Invoke(dialog, new object[] { slider, null });
				dialog.Close();
				// quit from inside a message loop, as the menu's Quit button does, so the loop takes its quit message
				EventHandler quit = null;
				quit = delegate { Application.Idle -= quit; Armada.Quit(); };
				Application.Idle += quit;
				Application.Run();
				// unsaved, so gone at the next start
				Settings.Default.MasterVolume = 0.9f;

				Settings.Default.Reload();
				SoundManager.Initialize();
				Assert.Equal(0.4f, SoundManager.MasterVolume, 4);
			}
			finally
			{
				SoundManager.Close();
				Settings.Default.PropertyChanged -= SoundManager.PropertyChanged;
				Settings.Default.MasterVolume = old;
				Settings.Default.Save();
			}
		}
	}
}

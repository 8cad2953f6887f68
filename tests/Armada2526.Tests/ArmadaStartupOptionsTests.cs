/*
 * Runs the game's private command-line handler through reflection and checks the static settings
 * it changes. xUnit builds a new instance for each test, so the field initializers snapshot those
 * statics just before the test runs. Dispose then writes them back, so every test starts from the
 * same state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Xunit;

namespace Armada2526.Tests
{
	/// <summary>
	/// The command line as Armada.Main hands it to Armada.ProcessCommandLie. The static fields the options set are
	/// put back after each test.
	/// </summary>
	public class ArmadaStartupOptionsTests : IDisposable
	{
		readonly List<string> modFolders = new List<string>(Armada.modFolders);
		readonly string saveGameBaseName = Armada.SaveGameBaseName;
		readonly string baseGameFolder = Armada.baseGameFolder;
		readonly string language = Armada.Language;
		readonly string currentDirectory = Directory.GetCurrentDirectory();
		/// <summary>
		/// A fresh Guid in "N" form gives each test object its own folder name, so runs never share
		/// one.
		/// </summary>
		readonly string tempFolder = Path.Combine(Path.GetTempPath(), "tc_options_" + Guid.NewGuid().ToString("N"));

		public void Dispose()
		{
			Armada.modFolders.Clear();
			Armada.modFolders.AddRange(modFolders);
			typeof(Armada).GetProperty("SaveGameBaseName").SetValue(null, saveGameBaseName);
			Armada.baseGameFolder = baseGameFolder;
			Armada.Language = language;
			// The current directory goes back first because the first test makes the temporary
			// folder current, and that folder is deleted next.
			Directory.SetCurrentDirectory(currentDirectory);
			if (Directory.Exists(tempFolder))
			{
				Directory.Delete(tempFolder);
			}
		}

		static bool ProcessCommandLine(params string[] args)
		{
			MethodInfo m = typeof(Armada).GetMethod("ProcessCommandLie", BindingFlags.NonPublic | BindingFlags.Static);
			return (bool)m.Invoke(null, new object[] { args });
		}

		[Fact]
		public void OptionsSetFolderModsSaveRootLanguageAndBaseGameFolder()
		{
			Directory.CreateDirectory(tempFolder);
			Armada.modFolders.Clear();

			// The folder is wrapped in quotes, one option name is in capitals, the mods are split
			// by a semicolon and an unknown option comes last. The asserts expect the save root to
			// keep only its trailing space, while the base folder loses both spaces.
			bool ok = ProcessCommandLine("-d", "\"" + tempFolder + "\"", "-MODS", "First;Second", "-sr", " Campaign1 ",
				"-lang", "de", "-basegamedir", " /opt/base ", "-unknown");

			Assert.True(ok);
			Assert.Equal(Path.GetFullPath(tempFolder), Path.GetFullPath(Directory.GetCurrentDirectory()));
			Assert.Equal(new[] { "First", "Second" }, Armada.modFolders);
			Assert.Equal("Campaign1 ", Armada.SaveGameBaseName);
			Assert.Equal("de", Armada.Language);
			Assert.Equal("/opt/base", Armada.baseGameFolder);

			// "en" and "default" go back to the English text.
			Assert.True(ProcessCommandLine("-lang", "default"));
			Assert.Equal("", Armada.Language);
		}

		/// <summary>
		/// Each row either ends on an option with no value after it or names a folder that does not
		/// exist. The last row fails even though "-sr" got its value.
		/// </summary>
		[Theory]
		[InlineData("-d")]
		[InlineData("-d", "/no/such/folder/tc_options")]
		[InlineData("-mods")]
		[InlineData("-sr")]
		[InlineData("-sr", "Save", "-basegamedir")]
		public void AMissingValueOrAFolderThatCannotBeOpenedStopsTheStart(params string[] args)
		{
			Assert.False(ProcessCommandLine(args));
		}
	}
}

/*
 * Tests that a temporary folder set as the only entry of Armada.modFolders is read by the game. It
 * checks that a mod's campaign file shows up in New Game's scenario list, that an empty strategy
 * add file is read through without hanging, and that a mod's add file merges with its main
 * strategy file. Each test fills the shared static mod folder list itself, and Dispose puts the
 * saved list back and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml;
using Armada2526.CampaignAI;
using Armada2526.CoreGame;
using Armada2526.FrontEnd;
using Cydato.Forms;
using Xunit;

namespace Armada2526.Tests
{
	/// <summary>
	/// A mod given with "-mods": New Game's scenario list as SelectScenarioControl fills it.
	/// </summary>
	public class ModFolderTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so this copy holds the mod folders as they
		/// were before that test changed them.
		/// </summary>
		readonly List<string> modFolders = new List<string>(Armada.modFolders);
		/// <summary>
		/// A fresh GUID-named folder per test, so test runs never share or collide on mod files.
		/// </summary>
		readonly string mod = Path.Combine(Path.GetTempPath(), "tc_mod_" + Guid.NewGuid().ToString("N"));

		public void Dispose()
		{
			Armada.modFolders.Clear();
			Armada.modFolders.AddRange(modFolders);
			// Guarded because a test can fail before it creates the folder, and deleting a missing
			// directory throws.
			if (Directory.Exists(mod))
			{
				Directory.Delete(mod, true);
			}
		}

		[Fact]
		public void NewGameListsTheScenariosInTheModsCampaignFolder()
		{
			TestGame.EnsureStarted();
			string campaigns = Path.Combine(mod, "Scenarios", "Campaigns");
			Directory.CreateDirectory(campaigns);
			File.Copy(Path.Combine(TestGame.DataFolder, "Scenarios", "Campaigns", "Skirmish.xml"), Path.Combine(campaigns, "Mod Skirmish.xml"));
			Armada.modFolders.Clear();
			Armada.modFolders.Add(mod);

			SelectScenarioControl control = new SelectScenarioControl(new FrontEndBackground(), Game.GameType.SinglePlayer);

			ListViewerPanel list = (ListViewerPanel)typeof(SelectScenarioControl)
				.GetField("scenarioList", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(control);
			SelectScenarioControl.ScenarioFileLine line = list.ItemList.OfType<SelectScenarioControl.ScenarioFileLine>()
				.Single(l => l.FileName == "Mod Skirmish.xml");
			// The line's path must be the mod's campaigns folder, not the game's data folder.
			Assert.Equal(campaigns, line.FilePath);
			Assert.False(line.user);
		}

		[Fact]
		public void AModsStrategyFileWithNoStrategiesIsReadToItsEnd()
		{
			TestGame.EnsureStarted();
			string xml = Path.Combine(mod, "XML");
			Directory.CreateDirectory(xml);
			File.WriteAllText(Path.Combine(xml, "AIStrategy_Add.xml"), "<Strategies/>");
			Armada.modFolders.Clear();
			Armada.modFolders.Add(mod);
			// Counted first, so the final check shows that the empty file added no strategy.
			int strategies = AIStrategy.Strategies.Count;

			// Read as AIStrategy.ReadDefinitionData reads each mod's file; on its own thread, so a reader stuck at the
			// end of the file fails the test instead of hanging the run.
			MethodInfo read = typeof(AIStrategy).GetMethod("ReadDefinitionsFromFile", BindingFlags.NonPublic | BindingFlags.Static);
			Exception thrown = null;
			Thread reading = new Thread(delegate()
			{
				try
				{
					foreach (XmlReader xr in DataManager.GetModAddFiles("XML\\AIStrategy_Add.xml"))
					{
						read.Invoke(null, new object[] { xr, true });
						DataManager.CloseXMLReader(xr);
					}
				}
				catch (Exception e)
				{
					// An exception on this worker thread would not fail the test, so it is kept
					// here and asserted null on the test thread.
					thrown = e;
				}
			});
			// A background thread does not keep the process alive if the reader never returns.
			reading.IsBackground = true;
			reading.Start();
			Assert.True(reading.Join(TimeSpan.FromSeconds(10)));
			Assert.Null(thrown);
			Assert.Equal(strategies, AIStrategy.Strategies.Count);
		}

		[Fact]
		public void AModsStrategyAddFileKeepsWhatTheMainFileSetOnAStrategyWithABase()
		{
			TestGame.EnsureStarted();
			Assert.True(DataManager.OnLoadCampaign());
			string xml = Path.Combine(mod, "XML");
			Directory.CreateDirectory(xml);
			// The main file sets Lookahead on a strategy with a Base, and the add file sets only
			// ResearchRate, so both values must survive the merge.
			File.WriteAllText(Path.Combine(xml, "AIStrategy.xml"), "<Strategies xmlns='Armada2526'><Strategy Name='TcCautious' Base='Default' Core='false'>"
				+ "<Lookahead Value='7'/></Strategy></Strategies>");
			File.WriteAllText(Path.Combine(xml, "AIStrategy_Add.xml"), "<Strategies xmlns='Armada2526'><Strategy Name='TcCautious' Core='false'>"
				+ "<ResearchRate Value='0.25'/></Strategy></Strategies>");
			Armada.modFolders.Clear();
			Armada.modFolders.Add(mod);
			try
			{
				// the mod's main file, then its add file, read as a reload of the strategies reads them
				AIStrategy.ReadDefinitionData(true);

				AIStrategy cautious = AIStrategy.Strategies.Single(s => s.Name == "TcCautious");
				Assert.Equal(7, cautious.Lookahead);
				Assert.Equal(0.25f, cautious.ResearchRate);
			}
			finally
			{
				// Strategies is a static list, so the added strategy is removed to keep it out of
				// later tests.
				AIStrategy.Strategies.RemoveAll(s => s.Name == "TcCautious");
			}
		}
	}
}

/*
 * Checks the game's data-path lookups against files under TestGame.DataFolder or in mod folders
 * made in the temp folder. Each test may replace Armada.modFolders. Dispose restores the list
 * saved at construction and deletes every mod folder that MakeMod created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Armada2526.Tests
{
	/// <summary>
	/// Data paths as the code writes them (with backslashes), looked up through the mod folders and the working-folder
	/// cache that Armada.Main builds on the shipped data folder.
	/// </summary>
	public class PathTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so this copy is taken before that test
		/// changes the list.
		/// </summary>
		readonly List<string> modFolders = new List<string>(Armada.modFolders);
		readonly List<string> madeMods = new List<string>();

		public void Dispose()
		{
			Armada.modFolders.Clear();
			Armada.modFolders.AddRange(modFolders);
			foreach (string mod in madeMods)
			{
				// Deleting recursively also removes the placeholder files inside.
				Directory.Delete(mod, true);
			}
		}

		static string Shipped(params string[] parts)
		{
			return Path.Combine(TestGame.DataFolder, Path.Combine(parts));
		}

		string MakeMod(params string[] files)
		{
			// The Guid in "N" form gives a unique folder name, so mods from different tests and
			// runs never share files.
			string mod = Path.Combine(Path.GetTempPath(), "tc_mod_" + Guid.NewGuid().ToString("N"));
			madeMods.Add(mod);
			foreach (string f in files)
			{
				string path = Path.Combine(mod, f);
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				// These tests check only the paths that the lookups return, so the file content
				// does not matter.
				File.WriteAllText(path, "<x/>");
			}
			return mod;
		}

		[Fact]
		public void BackslashDataPathsResolveToTheShippedFiles()
		{
			TestGame.EnsureStarted();
			// With no mods listed, no mod folder can take precedence over the shipped files.
			Armada.modFolders.Clear();

			// GetFullPath lets the comparison succeed whether the lookup returns a relative path
			// or an absolute one.
			Assert.Equal(Shipped("XML", "ShipTypes.xml"), Path.GetFullPath(Armada.GetLastModablePath("XML\\ShipTypes.xml")));
			Assert.Equal(Shipped("Art", "UI", "NoMoneyIcon.png"), Path.GetFullPath(Armada.GetExpansionOrBasePath("Art\\UI\\NoMoneyIcon.png")));
			Assert.Equal(Shipped("Art", "TextureDescriptors", "CommonUI.xml"),
				Path.GetFullPath(Armada.GetLastModablePath("Art\\TextureDescriptors\\CommonUI.xml")));
			Assert.Equal(Shipped("Scenarios", "Campaigns"), Path.GetFullPath(Armada.GetLastModableFolderPath("Scenarios\\Campaigns")));
		}

		[Fact]
		public void TheLastModFolderWithTheFileWinsElseTheShippedFile()
		{
			TestGame.EnsureStarted();
			string first = MakeMod(Path.Combine("XML", "ShipTypes.xml"), Path.Combine("Art", "UI", "NoMoneyIcon.png"));
			string second = MakeMod(Path.Combine("XML", "ShipTypes.xml"));
			Armada.modFolders.Clear();
			// Both mods hold ShipTypes.xml and only the first holds NoMoneyIcon.png, so each file
			// is looked up in the last listed mod that has it.
			Armada.modFolders.AddRange(new[] { first, second });

			Assert.Equal(second, Armada.FindLastModFolderWithFile("XML\\ShipTypes.xml"));
			Assert.Equal(first, Armada.FindLastModFolderWithFile("Art\\UI\\NoMoneyIcon.png"));
			// Races.xml is in neither mod, so no folder is found, and GetLastModablePath falls
			// back to the shipped file.
			Assert.Null(Armada.FindLastModFolderWithFile("XML\\Races.xml"));

			Assert.Equal(Path.Combine(second, "XML", "ShipTypes.xml"), Armada.GetLastModablePath("XML\\ShipTypes.xml"));
			Assert.Equal(Path.Combine(first, "Art", "UI", "NoMoneyIcon.png"), Armada.GetLastModablePath("Art\\UI\\NoMoneyIcon.png"));
			Assert.Equal(Shipped("XML", "Races.xml"), Path.GetFullPath(Armada.GetLastModablePath("XML\\Races.xml")));
			// The command-line order of the mods is kept.
			Assert.Equal(new[] { first, second }, Armada.modFolders);
		}
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Armada2526.Campaign;
using Armada2526.CampaignAI;
using Armada2526.CampaignUI;
using Armada2526.CoreGame;
using Armada2526.SharedUI;
using Xunit;

namespace Armada2526.Tests
{
	/// <summary>
	/// A campaign saved on the human's turn with a fleet-arrived message and colony-attacked messages in both players' lists,
	/// loaded as Main menu -> Load does in a game just started (Game.LoadGame, a new campaign screen, Game.ResumeGame).
	/// </summary>
	public class SaveLoadTests : IDisposable
	{
		public void Dispose()
		{
			CampaignScreen.EndCampaign();
		}

		[Fact]
		public void ASaveHoldingFleetArrivedAndLocationMessagesLoadsAndListsThemOnTheTurnItResumes()
		{
			TestCampaign.Start();
			CampaignScreen.NewCampaignScreen();
			Player human = Game.players[0];
			Assert.Null(CampaignScreen.RunPaintingListUnderDialog(delegate
			{
				Game.BeginGame();
				CampaignScreen.PumpUntil(() => Game.UIPlayer == human);
			}));
			Fleet fleet = Fleet.FleetsOf(human).Cast<Fleet>().First();
			human.AddPlayerMessage(new PMFleetArrived(fleet.GetShips(), TestCampaign.Spare.Pos));
			// the computer player's contamination of the human's colony tells the human through a location message
			AttackerColonyOptions.DoContaminate(human.Capital, Game.players[1], new List<Ship>(), true, null);
			// and the human's contamination of the computer player's capital tells the computer player
			AttackerColonyOptions.DoContaminate(Game.players[1].Capital, human, new List<Ship>(), true, null);
			string file = Path.Combine(Path.GetTempPath(), "SaveLoadTests.2526sav");
			Assert.True(Game.SaveGame(file));
			CampaignScreen.EndCampaign();
			Game.sMap = null; // as in a game just started

			Game.LoadGame(file);
			File.Delete(file);
			CampaignScreen.NewCampaignScreen();
			Exception thrown = CampaignScreen.RunPaintingListUnderDialog(Game.ResumeGame);

			Assert.Null(thrown);
			Assert.Equal(Game.GamePhase.PlayerTurn, Game.CurrentPhase);
			Assert.Same(Game.players[0], Game.UIPlayer);
			ListViewer list = Game.MainGamePanel.listViewer;
			Assert.True(list.Visible);
			Assert.Contains(list.Controls.OfType<DescriptorScrollPanel>().Single().ItemList, m => m is PMFleetArrived);
			Assert.Contains(list.Controls.OfType<DescriptorScrollPanel>().Single().ItemList, m => m is PMLocationEvent);
			CampaignScreen.Paint(list);
		}

		/// <summary>
		/// A computer player's ship request, which keeps its match rule as a delegate to its own method, reads back, and a
		/// file that holds a type the game never saves is refused before that type is built.
		/// </summary>
		[Fact]
		public void GameDataReadsOnlyTheGamesOwnTypesAndTheirDelegates()
		{
			TestCampaign.Start();
			var request = new RequestBuildShipsFromSet(Game.players[1], AIStrategy.Default.ShipProportions, 1, 1, false);
			var stream = new MemoryStream();
			new BinaryFormatter().Serialize(stream, request);
			stream.Position = 0;
			var formatter = new BinaryFormatter() { Binder = Cydato.GameDataBinder.Instance };
			Assert.NotNull(((RequestBuildShipsFromSet)formatter.Deserialize(stream)).MatchDelegate);

			string file = Path.Combine(Path.GetTempPath(), "SaveLoadTestsForeign.2526sav");
			using (FileStream fs = File.Create(file))
				new BinaryFormatter().Serialize(fs, new DirectoryInfo(Path.GetTempPath()));
			Assert.Throws<SerializationException>(() => Game.LoadGame(file));
			File.Delete(file);
		}
	}
}

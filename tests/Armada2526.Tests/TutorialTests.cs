using System;
using System.Linq;
using System.Reflection;
using Armada2526.Campaign;
using Armada2526.CoreGame;
using Armada2526.HelpAndAdvice;
using Xunit;

namespace Armada2526.Tests
{
	/// <summary>
	/// The shipped tutorial scenario started the way the main menu's Tutorial button starts it, on the human player's
	/// first turn (as Game.BeginRound and BeginPlayerTurn leave it, without the turn dialog), with the advisor's speech
	/// window put in place the way the campaign screen does; End Turn asks Tutorial.CanEndTurn as EndTurnPanel does.
	/// </summary>
	public class TutorialTests : IDisposable
	{
		static readonly PropertyInfo currentTurn = typeof(Game).GetProperty("CurrentTurn");
		static readonly FieldInfo uiPlayer = typeof(Game).GetField("_uiPlayer", BindingFlags.NonPublic | BindingFlags.Static);
		readonly int turnBefore = Game.CurrentTurn;

		public TutorialTests()
		{
			TestGame.EnsureStarted();
			Assert.True(DataManager.OnLoadCampaign());
			Scenario scenario = new Scenario(Armada.GetLastModablePath("Scenarios\\Campaigns\\Tutorial.xml"));
			Assert.True(scenario.CreateGame(null, Game.Difficulty.Easy, "Tutorial"));
			currentTurn.SetValue(null, 1);
			uiPlayer.SetValue(null, Game.players[0]);
			AdvisorTests.PutInPlace();
		}

		public void Dispose()
		{
			AdvisorTests.TakeAway();
			uiPlayer.SetValue(null, null);
			currentTurn.SetValue(null, turnBefore);
			typeof(Game).GetProperty("IsTutorial").SetValue(null, false);
			Game.EndGame();
			Game.IsCampaign = false;
		}

		[Fact]
		public void EndTurnOnTurnOneIsRefusedWithAdviceUntilTheColonyFleetIsSentFromEarthToProximaCentauri()
		{
			Assert.False(Tutorial.CanEndTurn());

			Assert.True(Advisor.SpeechWindow.Visible);
			Assert.Equal("C_T1_ERR1", Advisor.SpeechWindow.CurrentItem.ID);
			Assert.Contains("Proxima Centauri", Advisor.SpeechWindow.CurrentItem.Text);

			// the starting fleet (corvettes and ark ships) at Earth, ordered to the star the advice names
			Fleet fleet = Fleet.FleetsOf(Game.UIPlayer).Cast<Fleet>().Single();
			fleet.Destination = Game.sMap.FindStarByName("Proxima Centauri").Pos;

			Assert.True(Tutorial.CanEndTurn());
		}

		/// <summary>
		/// The fifth round starts although the player holds no colony at Proxima Centauri; with no colony there to put
		/// it at, no spare ark ship is given.
		/// </summary>
		[Fact]
		public void TheFifthRoundStartsWhenThePlayerHoldsNoColonyAtProximaCentauri()
		{
			currentTurn.SetValue(null, 5);
			int fleets = Fleet.FleetsOf(Game.UIPlayer).Cast<Fleet>().Count();

			Assert.False(Tutorial.StartRound());

			Assert.Equal(fleets, Fleet.FleetsOf(Game.UIPlayer).Cast<Fleet>().Count());
		}
	}
}

using System;
using System.Linq;
using Armada2526.Campaign;
using Armada2526.CoreGame;
using Xunit;

namespace Armada2526.Tests
{
	/// <summary>
	/// The human's first turn of a Skirmish campaign against a computer player ended as the End Turn button ends it:
	/// Game's end-of-round phases carry out the orders the computer player gave on its turn, and turn 2 begins.
	/// </summary>
	public class EndTurnTests : IDisposable
	{
		public void Dispose()
		{
			CampaignScreen.EndCampaign();
		}

		[Fact]
		public void EndingTheTurnCarriesOutTheComputerPlayersOrdersAndBeginsTurnTwo()
		{
			CampaignScreen.StartSkirmish();
			Player human = Game.UIPlayer;
			Player ai = Game.players.Single(p => p.AI);
			Colony aiHome = ai.Capital;
			// the computer player's production order waits for the end of the round
			Assert.All(aiHome.ProductionQueueList, q => Assert.Equal(0, q.Count));
			int humanMoney = human.Money;
			int aiMoney = ai.Money;

			CampaignScreen.EndTurn();

			Assert.Equal(2, Game.CurrentTurn);
			Assert.Equal(Game.GamePhase.PlayerTurn, Game.CurrentPhase);
			Assert.Same(human, Game.UIPlayer);
			// the item the computer player queued has had a turn's work
			Assert.Contains(aiHome.ProductionQueueList, q => q.Count == 1 && q.GetItem(0).TimeSpent == 1f);
			Assert.NotEqual(humanMoney, human.Money);
			Assert.NotEqual(aiMoney, ai.Money);
			Assert.True(human.Research.Any(r => r.CurrentItem != null && r.CurrentItem.Points > 0));
			Assert.True(ai.Research.Any(r => r.CurrentItem != null && r.CurrentItem.Points > 0));
		}
	}
}

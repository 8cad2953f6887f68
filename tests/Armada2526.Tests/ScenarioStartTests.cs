using System;
using System.Linq;
using Armada2526.Campaign;
using Armada2526.CoreGame;
using Armada2526.SharedUI;
using Xunit;

namespace Armada2526.Tests
{
	/// <summary>
	/// A single-player campaign started from the shipped Skirmish scenario through the scenario screen, as New Game ->
	/// Skirmish -> OK does: the loading screen, SelectScenarioControl's loader, the campaign screen and the first round.
	/// </summary>
	public class ScenarioStartTests : IDisposable
	{
		public void Dispose()
		{
			CampaignScreen.EndCampaign();
		}

		[Fact]
		public void TheSkirmishScenarioStartsOnTurnOneWithTheHumansColonyAndFleet()
		{
			CampaignScreen.StartSkirmish();

			Player human = Game.UIPlayer;
			Assert.Equal(1, Game.CurrentTurn);
			Assert.Equal(Game.GamePhase.PlayerTurn, Game.CurrentPhase);
			Assert.Same(human, Game.TurnPlayer);
			Assert.False(human.AI);
			Assert.NotEmpty(Colony.ColoniesOf(human));
			Assert.NotEmpty(Fleet.FleetsOf(human).Cast<Fleet>());
			Assert.Same(Game.MainGamePanel, Armada.Form.UI);
		}
	}
}

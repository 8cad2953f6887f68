using System;
using System.IO;
using System.Linq;
using System.Xml;
using Armada2526.Campaign;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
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

		[Fact]
		public void AStartFleetCountsThePopulationOfEveryShipItCreates()
		{
			CampaignScreen.StartSkirmish();
			Player human = Game.UIPlayer;
			XmlReader xr = XmlReader.Create(new StringReader("<Fleet Star='@Home'><Ship Type='Ark Ship' Cargo='Population' Number='2'/></Fleet>"));
			xr.MoveToContent();
			Faction.StartFleet start = new Faction.StartFleet(xr, human.Faction);
			Func<int> carried = () => Fleet.FleetsOf(human).Cast<Fleet>().Sum(f => f.GetShips().Count(s => s.Cargo != null && s.Cargo.CargoType == CargoItem.ItemType.Population));
			int before = carried();

			start.Create(human);

			Assert.Equal(carried() - before, start.GetPopulation());
		}
	}
}

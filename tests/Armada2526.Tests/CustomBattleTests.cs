using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Armada2526.Battle;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.FrontEnd;
using Xunit;

namespace Armada2526.Tests
{
	public class CustomBattleTests
	{
		static void Call(ChooseForcesControl cfc, string method, params object[] args)
		{
			typeof(ChooseForcesControl).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(cfc, args);
		}

		static CustomBattleData LoadShippedScenario()
		{
			TestGame.EnsureStarted();
			Ship.InitShips();
			DataManager.OnSetupCustomBattle();
			Game.CreateBattleGame();
			PlayerSymbolSet.ResetUsedSymbols();
			CustomBattleData setup = new CustomBattleData(Path.Combine("Scenarios", "Battles", "CustomBattleDefault.xml"));
			return setup;
		}

		/// <summary>
		/// The shipped custom battle loaded as the custom battle screen loads a scenario, its forces made into a
		/// battle by the choose-forces screen's OK button, and fought unwatched (the battle view needs the graphics
		/// device, gone once TestGame has quit).
		/// </summary>
		[Fact]
		public void ShippedScenarioSetUpThroughChooseForcesIsFoughtToAWinner()
		{
			CustomBattleData setup = LoadShippedScenario();

			ChooseForcesControl cfc = new ChooseForcesControl(new FrontEndBackground(), setup);
			// the attacker spends the 360 points left on frigates, then OK
			Call(cfc, "BuyItem", ShipType.FindByID("Frigate"), 4);
			Call(cfc, "InitBattle");

			Assert.Equal(new[] { "Terrans", "Aquans" }, setup.players.Select(p => p.Faction.ID));
			Assert.Same(setup.players[0], setup.primaryAttacker);
			Assert.Equal(8, setup.ships.Count(s => s.ControlPlayer == setup.players[0]));
			Assert.Equal(3, setup.ships.Count(s => s.ControlPlayer == setup.players[1]));
			Assert.Same(setup.players[1], setup.colony.ControllingPlayer);
			Assert.Equal(1, setup.colony.Defences.GetCount(DefenceType.FindByID("Missile Base")));

			Game.players = setup.players;
			// a fixed seed, as the campaign seeds the game random before its battles, so the fight is the same each run
			Armada.GameRandom = new Random(0);
			Battle.Battle b = new Battle.Battle(setup, new AutoResolver());
			Assert.Equal(1, b.Defences.Count);
			b.AutoResolver.Resolve(b);
			Assert.Equal(BattleResults.Status.Won, b.Results.CurrentStatus);
			Assert.True(b.Results.AttackerWon);
			Assert.Empty(b.Teams[1].Ships);
			Assert.All(b.Defences, d => Assert.True(d.OutOfAction));
		}

		/// <summary>
		/// The attacker's Marines go aboard the attacker's own Transport, not onto the defender's smaller Dropship.
		/// </summary>
		[Fact]
		public void AttackingTroopsBoardTheirOwnSidesTransport()
		{
			CustomBattleData setup = LoadShippedScenario();

			ChooseForcesControl cfc = new ChooseForcesControl(new FrontEndBackground(), setup);
			Call(cfc, "SelectItem", 0, ShipType.FindByID("Transport"), 1);
			Call(cfc, "SelectItem", 0, GroundUnitType.FindByID("Marines"), 1);
			Call(cfc, "SelectItem", 2, ShipType.FindByID("Dropship"), 1);
			Call(cfc, "InitBattle");

			Ship loaded = Assert.Single(setup.ships, s => s.Cargo != null);
			Assert.Same(setup.players[0], loaded.ControlPlayer);
			Assert.Equal("Transport", loaded.Type.ID);
		}
	}
}

using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Threading.Tasks;
using Xunit;
using SlimDX;
using Armada2526.Battle;
using Armada2526.Campaign;
using Armada2526.CampaignUI;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Cydato.Forms;

namespace Armada2526.Tests
{
	/// <summary>
	/// Battles set up as the game sets up a custom battle (players, their ships, the game's player list) and fought
	/// unwatched, as Campaign/BattleResolver.AutoResolve does: a watched battle needs the graphics device, which is
	/// gone once TestGame has quit the game.
	/// </summary>
	public class BattleTests
	{
		/// <summary>
		/// A battle between two AI players, the attacker flying the first list of ship types and the defender the
		/// second, and setUp given the battle's set-up before the battle is made from it.
		/// </summary>
		static Battle.Battle StartUnwatchedBattle(string[] attackerShips, string[] defenderShips, System.Action<NewBattle> setUp = null)
		{
			TestGame.EnsureStarted();
			Game.CreateBattleGame();
			Ship.InitShips();

			NewBattle nb = new NewBattle();
			string[][] fleets = { attackerShips, defenderShips };
			for (int i = 0; i < 2; i++)
			{
				Player p = new Player(new NewGame.NewPlayer() { aiPlayer = true, faction = Faction.Factions[i] }, i);
				nb.players.Add(p);
				if (i == 0)
				{
					nb.attackers.Add(p);
					nb.primaryAttacker = p;
				}
				else
				{
					nb.primaryDefender = p;
				}
				foreach (string id in fleets[i])
				{
					nb.ships.Add(new Ship(ShipType.Types.Find(x => x.ID == id), p, new SPos(0, 0)));
				}
			}
			nb.starType = Star.StarType.DefaultBattleStarType;
			Game.players = new List<Player>(nb.players);
			setUp?.Invoke(nb);

			return new Battle.Battle(nb, new AutoResolver());
		}

		[Fact]
		public void BeamWeaponFiresOnlyAtAnEnemyInRangeAndDamagesItsShield()
		{
			Battle.Battle b = StartUnwatchedBattle(new[] { "Corvette" }, new[] { "Scout" });
			BShip corvette = b.Teams[0].Ships[0];
			BShip scout = b.Teams[1].Ships[0];
			Weapon laser = corvette.WeaponSets.SelectMany(ws => ws.Weapons).First(w => w is BeamWeapon);
			int laserIndex = corvette.Type.Weapons.FindIndex(w => w.Type == laser.Type);

			// Attack 4 against ships, scaled down for the skipped combat rounds.
			Assert.Equal(corvette.Type.Weapons[laserIndex].Attack * 0.55f, laser.AirAttack, 4);

			AutoResolver.TargetGroup own = new AutoResolver.TargetGroup(0, AutoResolver.Zone.MainLine, 0);
			own.Add(corvette);
			AutoResolver.TargetGroup enemy = new AutoResolver.TargetGroup(1, AutoResolver.Zone.MainLine, laser.Range + 500);
			enemy.Add(scout);
			AutoResolver.TargetGroup[] targets = { enemy };

			// Out of range the weapon never picks the scout, however often it tries (it fires in one try of ten).
			for (int i = 0; i < 200; i++)
			{
				Assert.Null(laser.FindTargetAutoResolve(targets));
			}

			enemy.Pos = laser.Range - 500;
			BattleObject target = null;
			for (int i = 0; i < 500 && target == null; i++)
			{
				target = laser.FindTargetAutoResolve(targets);
			}
			Assert.Same(scout, target);

			Assert.True(laser.Fire(target));
			laser.Update(0.25f);
			Assert.Equal(0.25f * laser.AirAttack, scout.energyInShield, 3);
			Assert.True(laser.IsFiring);

			// The pulse lasts 0.5 s: the second quarter second still hits, then the beam stops and reloads.
			laser.Update(0.25f);
			Assert.Equal(0.5f * laser.AirAttack, scout.energyInShield, 3);
			Assert.False(laser.IsFiring);
			Assert.False(laser.ReadyToFire);
			Assert.False(scout.OutOfAction);
		}

		[Fact]
		public void WeaponsHitDefencesWithTheGroundStrengthScaledForTheSkippedRounds()
		{
			Battle.Battle b = StartUnwatchedBattle(new[] { "Corvette" }, new[] { "Scout" });
			BShip corvette = b.Teams[0].Ships[0];
			Weapon laser = corvette.WeaponSets.SelectMany(ws => ws.Weapons).First(w => w is BeamWeapon);

			// The corvette has no defence attack bonus: ground attack 2, scaled down like the attack against ships.
			Assert.Equal(2 * 0.55f, laser.GroundAttack, 4);
			Assert.Equal(laser.GroundAttack, laser.DefenseAttack, 4);
		}

		[Fact]
		public void ShipDestroyedByAHitLeavesItsGroupFormationAndTeam()
		{
			Battle.Battle b = StartUnwatchedBattle(new[] { "Corvette", "Corvette", "Corvette" }, new[] { "Scout" });
			Group g = b.CreateGroup(new List<BShip>(b.Teams[0].Ships), b.Teams[0]);
			BShip victim = g.Ships[1];
			Formation.Slot victimSlot = victim.Slot;
			BShip killer = b.Teams[1].Ships[0];
			Weapon laser = killer.WeaponSets[0].Weapons[0];

			// Many times the shield's strength: the first roll past four times its defence is sure to break it.
			victim.ResolveAttack(victim.Defense * 1e6f, laser, killer);
			Assert.True(victim.OutOfAction);
			Assert.Same(killer, victim.KilledBy);
			Assert.Equal(MilitaryObject.DestructionCauses.Ship, victim.CauseOfDestruction);
			Assert.Equal(1, b.Results.TeamSummary[0].destroyed);
			Assert.Equal(1, b.Results.TeamSummary[1].kills);

			b.UpdateAutoResolve(0.25f);
			Assert.Equal(2, g.Ships.Count);
			Assert.DoesNotContain(victim, g.Ships);
			Assert.Null(victim.Group);
			Assert.DoesNotContain(victim, g.Formation.Ships);
			Assert.Null(victim.Slot);
			Assert.Null(victimSlot.Ship);
			Assert.All(g.Ships, s => Assert.Same(s, s.Slot.Ship));
			Assert.DoesNotContain(victim, b.Teams[0].Ships);
			Assert.DoesNotContain(victim, b.Ships);
			Assert.Contains(victim, b.DepartingObjects);
			Assert.False(victim.Dead);

			// Dead once it has been departing for more than 0.4 s.
			b.UpdateAutoResolve(0.25f);
			Assert.False(victim.Dead);
			b.UpdateAutoResolve(0.25f);
			Assert.True(victim.Dead);
			Assert.Contains(victim, b.DepartedObjects);
		}

		[Fact]
		public void LineAbreastPutsEachShipInItsOwnSlotOnTheLineThatSuitsIt()
		{
			Battle.Battle b = StartUnwatchedBattle(new[] { "Transport", "Corvette", "Transport", "Corvette" }, new[] { "Scout" });
			Group g = b.CreateGroup(new List<BShip>(b.Teams[0].Ships), b.Teams[0]);
			Formation f = g.Formation;
			Assert.IsType<FormationLineAbreast>(f);

			f.NumLines = 2;

			// Warships take the front line, transports the rear one; each line's slots spread evenly along it.
			Assert.Equal(4, f.Slots.Count);
			foreach (BShip s in g.Ships)
			{
				Assert.NotNull(s.Slot);
				Assert.Same(s, s.Slot.Ship);
				Assert.Equal(s.Slot.Line, s.Line);
				Assert.Equal(s.Type.ID == "Transport" ? 1 : 0, s.Line);
			}
			Assert.Equal(4, g.Ships.Select(s => s.Slot).Distinct().Count());
			for (int line = 0; line < 2; line++)
			{
				float[] offsets = g.Ships.Where(s => s.Line == line).Select(s => s.Slot.ParametricOffset).OrderBy(x => x).ToArray();
				Assert.Equal(new[] { 0.25f, 0.75f }, offsets);
			}

			// Deployed facing +Y at a point, each ship stands on its slot: lines run across the facing, line 1
			// behind line 0 by the depth of the ships and a gap of twice the front line's longest ship.
			Vector3 target = new Vector3(2000, -3000, 0);
			List<Formation.Proxy> proxies = f.GetProxies(target, new Vector3(0, 1, 0));
			Assert.Equal(4, proxies.Count);
			foreach (Formation.Proxy p in proxies)
			{
				BShip s = p.Ship;
				List<BShip> onLine = g.Ships.Where(x => x.Line == s.Line).ToList();
				float lineLength = onLine.Average(x => x.Width) * 2.5f * onLine.Count;
				float front = g.Ships.Where(x => x.Line == 0).Max(x => x.Length);
				float rear = g.Ships.Where(x => x.Line == 1).Max(x => x.Length);
				float depth = s.Line == 0 ? -front / 2 : -front / 2 - (front + rear) / 2 - front * 2;
				float across = (s.Slot.ParametricOffset - 0.5f) * lineLength;
				Assert.Equal(target.X - across, p.Pos.X, 2);
				Assert.Equal(target.Y + depth, p.Pos.Y, 2);
				Assert.Equal(new Vector3(0, 1, 0), p.Dir);
			}
		}

		[Fact]
		public void FigureEightDeploysEachShipAtItsOwnSlotOnTheLoop()
		{
			Battle.Battle b = StartUnwatchedBattle(new[] { "Corvette", "Corvette", "Corvette" }, new[] { "Scout" });
			Group g = b.CreateGroup(new List<BShip>(b.Teams[0].Ships), b.Teams[0]);
			g.SetNewFormation(new FormationFigure8());
			// Deploying puts the ships on the collision grid that a watched battle makes.
			MilitaryObject.Colgrid = new CollisionGrid();
			try
			{
				g.Formation.Deploy(new Vector3(2000, -3000, 0), new Vector3(0, 1, 0));
			}
			finally
			{
				MilitaryObject.Colgrid = null;
			}

			// Each ship's loop starts at its slot's offset, so the three start spread along the loop.
			Assert.All(g.Ships, s => Assert.Equal(s.Slot.ParametricOffset, s.Slot.PathPosition));
			Assert.Equal(3, g.Ships.Select(s => s.Path.PathStart).Distinct().Count());
		}

		[Fact]
		public void GroupListSortByTypeCountsTwoEmptyGroupsEqualAndPutsThemFirst()
		{
			Battle.Battle b = StartUnwatchedBattle(new[] { "Corvette", "Corvette", "Corvette" }, new[] { "Scout" });
			List<Group> groups = b.Teams[0].Ships.ToList().Select(s => b.CreateGroup(new List<BShip> { s }, b.Teams[0])).ToList();
			groups[0].RemoveAll();
			groups[1].RemoveAll();

			// The rows of the battle's group list and the comparer its sort-by-type button sorts them with.
			System.Type row = typeof(Battle.UI.GroupList).GetNestedType("GroupViewer", BindingFlags.NonPublic);
			object[] rows = groups.Select(g => System.Activator.CreateInstance(row, g)).ToArray();
			MethodInfo byType = typeof(Battle.UI.GroupList).GetMethod("CompareByType", BindingFlags.NonPublic | BindingFlags.Static);
			System.Func<int, int, int> compare = (i, j) => (int)byType.Invoke(null, new[] { rows[i], rows[j] });

			Assert.Equal(0, compare(0, 1));
			Assert.Equal(0, compare(1, 0));
			Assert.Equal(-1, compare(0, 2));
			Assert.Equal(1, compare(2, 1));
		}

		[Fact]
		public void EachBattleKeyRunsOneActionAndCtrlLLoosensTheSpacing()
		{
			NewBattle setup = null;
			StartUnwatchedBattle(new[] { "Corvette" }, new[] { "Scout" }, nb => setup = nb);
			// The battle screen, as a watched battle makes it on the graphics device.
			CampaignScreen.EnsureDevice();
			Battle.Battle b = new Battle.Battle(setup, null);
			Battle.UI.MainBattlePanel mb = new Battle.UI.MainBattlePanel(b);
			try
			{
				Assert.Empty(mb.KeyShortcuts.GroupBy(k => k.Shortcut).Where(k => k.Count() > 1).Select(k => k.Key));
				Assert.Equal("Looser Spacing", Assert.Single(mb.KeyShortcuts, k => k.Shortcut == (Keys.L | Keys.Control)).Name);
			}
			finally
			{
				Armada.RegularEvents.Remove((Cydato.RegularCallback.Callback)System.Delegate.CreateDelegate(
					typeof(Cydato.RegularCallback.Callback), mb, "RegularEventCallback"));
				mb.Dispose();
				b.Dispose();
				MilitaryObject.Colgrid = null;
			}
		}

		[Fact]
		public void MarinesAboardADropshipAtAColonyGoIntoTheBattleAndLetTheAttackerTakeIt()
		{
			Battle.Battle b = StartUnwatchedBattle(new[] { "Corvette", "Dropship" }, new string[0], nb =>
			{
				nb.colony = new Colony(nb.primaryDefender, nb.pos, false);
				nb.colony.AddPopulation(nb.primaryDefender.Race, 3);
				nb.ships[1].Cargo = new CargoItem(GroundUnitType.FindByID("Marines"));
			});
			b.AutoResolver.Resolve(b);

			Assert.True(b.Results.AttackerWon);
			Assert.Equal("Marines", Assert.Single(b.Teams[0].GroundUnitsInShips).GroundUnitType.ID);
			// The corvette's bombardment alone is far too weak for a colony of three.
			string tip;
			Assert.True(AttackerColonyOptions.CanSubjugate(b, out tip));
		}

		[Fact]
		public void HomelessFightersDockOnlyOnACarrierOfTheirOwnPlayer()
		{
			Battle.Battle b = StartUnwatchedBattle(new[] { "Corvette" }, new[] { "Frigate" });
			BShip carrier = b.Teams[0].Ships[0];
			ShipType fighterType = ShipType.Types.Find(x => x.ID == "Scout");
			// Neither type is a carrier or fighter in the data, so the abilities are lent for this test.
			carrier.ShipType.Capabilities.Add(new Capability(CapabilityType.FighterCarrier, 1));
			fighterType.Capabilities.Add(new Capability(CapabilityType.Fighter, 0));
			try
			{
				// One fighter of the carrier's player and one of an ally on the same side, neither docked.
				Player ally = new Player(new NewGame.NewPlayer() { aiPlayer = true, faction = Faction.Factions[0] }, 2);
				BShip own = new BShip(fighterType, carrier.Player, 0, carrier.Player.Capabilities);
				BShip allied = new BShip(fighterType, ally, 0, ally.Capabilities);
				foreach (BShip f in new[] { own, allied })
				{
					b.Ships.Add(f);
					b.Teams[0].AddShip(f);
					b.Results.AddObject(f);
				}

				// The carrier has room for two, but takes only its own player's fighter; the ally's has nowhere to go.
				Assert.True(Task.Run(() => b.ReturnAllFightersToMothership(0)).Wait(10000));
				Assert.Same(own, Assert.Single(carrier.AttachedShips));
				Assert.True(own.Attached);
				Assert.False(allied.Attached);
				Assert.Empty(b.Teams[1].Ships[0].AttachedShips);
			}
			finally
			{
				carrier.ShipType.Capabilities.RemoveAll(c => c.Ability == CapabilityType.FighterCarrier);
				fighterType.Capabilities.RemoveAll(c => c.Ability == CapabilityType.Fighter);
			}
		}

		[Fact]
		public void AutoResolverGivesTheBattleToTheStrongerSide()
		{
			string[] strong = { "Frigate", "Frigate", "Frigate", "Frigate", "Frigate", "Frigate" };
			string[] weak = { "Scout", "Scout" };

			Battle.Battle b = StartUnwatchedBattle(strong, weak);
			b.AutoResolver.Resolve(b);
			Assert.True(b.Over);
			Assert.Equal(BattleResults.Status.Won, b.Results.CurrentStatus);
			Assert.Equal(0, b.Results.Winner);
			Assert.True(b.Results.AttackerWon);
			Assert.Empty(b.Teams[1].Ships);

			b = StartUnwatchedBattle(weak, strong);
			b.AutoResolver.Resolve(b);
			Assert.Equal(BattleResults.Status.Won, b.Results.CurrentStatus);
			Assert.Equal(1, b.Results.Winner);
			Assert.False(b.Results.AttackerWon);
			Assert.Empty(b.Teams[0].Ships);
		}

		[Fact]
		public void ClickingTheNoBattlesLineOfTheResolveBattlesPanelSelectsNothing()
		{
			CampaignScreen.EnsureDevice();
			Assert.True(DataManager.OnLoadCampaign());
			using (BattleResolutionPanel panel = new BattleResolutionPanel())
			{
				// with no battles the list shows one line of text saying so
				panel.Open(new List<BattleResolver.PendingBattleDescription>());
				ListViewerPanel list = panel.Controls.OfType<ListViewerPanel>().Single();
				IViewableListItem line = Assert.Single(list.ItemList);
				Assert.IsType<ListViewerPanel.StringItem>(line);

				typeof(Control).GetMethod("OnMouseClick", BindingFlags.Instance | BindingFlags.NonPublic)
					.Invoke(list, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 5, 2, 0) });
				Assert.Same(line, list.ItemUnderMouse);
			}
		}
	}
}

/*
 * Builds the front-end menu screen and sends each button to a flow that opens a dialog or creates
 * a game, battle or editor and hands control to the next screen. The new-game, load and test paths
 * share one order of steps: set up the game state, create the panel, register it on Game, point
 * its NextScreen back at this menu, switch to it, make it the form's UI, then start or resume.
 * CreateNewGameData turns the new-game dialog into player and map data, adding generated and rebel
 * factions where needed. When the menu becomes visible again, any battle still held in
 * Battle.Current is disposed.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using Armada2526.SharedUI;
using Armada2526.Campaign;
using Armada2526.Editor;
using Armada2526.CampaignUI;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.Battle;
using Armada2526.Battle.UI;
using Cydato;

namespace Armada2526.FrontEnd
{
    /// <summary>
    /// Our main menu
    /// </summary>
	internal class MainMenu : FEBase
	{
		#region Constructor
		/// <summary>
		/// SuspendLayout and ResumeLayout wrap the six AddMenuButton calls so the layout is
		/// recalculated once rather than for each button.
		/// </summary>
		public MainMenu()
		{
			SuspendLayout();

            TextButton mb = FEBase.SetTextButtonStyles(new TextButton());
			mb.Text = "New Game";
			AddMenuButton(mb);
			mb.Click += NewButtonHandler;

			TextButton tb = FEBase.SetTextButtonStyles(new TextButton());
			tb.Text = "Space Battle";
			AddMenuButton(tb);
			tb.Click += BattleButtonHandler;

            TextButton lb = FEBase.SetTextButtonStyles(new TextButton());
			lb.Text = "Load Game";
			AddMenuButton(lb);
			lb.Click += LoadButtonHandler;

            TextButton eb = FEBase.SetTextButtonStyles(new TextButton());
			eb.Text = "Scenario Editor";
			AddMenuButton(eb);
			eb.Click += EditorButtonHandler;

            TextButton op = FEBase.SetTextButtonStyles(new TextButton());
			op.Text = "Options";
			AddMenuButton(op);
			op.Click += OptionButtonHandler;

            TextButton quit = FEBase.SetTextButtonStyles(new TextButton());
			quit.Text = "Quit";
			AddMenuButton(quit);
			quit.Click += QuitButtonHandler;

            ResumeLayout();

			BackgroundImage = Armada.imageManager.LoadFile("Art\\UI\\menu_game_01.jpg");

			BackgroundImageLayout = ImageLayout.Stretch;

			TransitionEffect = Transition.Effects.Default;
		}
		#endregion


		#region Event Handlers
		/// <summary>
		/// Clear any battle
		/// </summary>
		/// <param name="e"></param>
		protected override void OnVisibleChanged(EventArgs e)
		{
			base.OnVisibleChanged(e);

			// Battle.Current is reached through the type, so a battle left from the battle screen
			// stays there until cleared; it is disposed and set to null only when the menu is
			// being shown, not when it is hidden.
			if (Visible && Battle.Battle.Current != null)
			{
				Battle.Battle.Current.Dispose();
				Battle.Battle.Current = null;
			}
		}

        private void QuitButtonHandler(object sender, EventArgs e)
        {
            Armada.Form.Close();
        }

        private void NewButtonHandler(object sender, EventArgs e)
		{
			NewGame newGame = null;

			NewSPGameDialog ngd = new NewSPGameDialog();

			try
			{
				// Cancel returns quietly. Any exception from the dialog or from building the game
				// data is swallowed and also just returns, and a null result from
				// CreateNewGameData is turned into an exception so it follows the same path.
				DialogResult dr = ngd.ShowDialog();
				
				if (dr == DialogResult.Cancel) return;

				newGame = CreateNewGameData(ngd);

				if (newGame == null) throw new Exception();
			}
			catch (Exception)
			{
				return;
			}
		
			// SetupTestGame1 runs after CreateGame and before the panel exists; BeginGame runs
			// last, after the panel is registered on Game and set as the form's UI.
			Game.CreateGame(newGame);

			Game.SetupTestGame1();

			MainGamePanel mgp = new MainGamePanel();
			Game.MainGamePanel = mgp;
			mgp.NextScreen = this;

			GotoScreen(mgp);

			Armada.Form.UI = mgp;

			Game.BeginGame();
		}

		private void BattleButtonHandler(object sender, EventArgs e)
		{
			TestBattleStart();
		}

		private void LoadButtonHandler(object sender, EventArgs e)
		{
			LoadGameDialog lgd;
			DialogResult result;

			try
			{
				lgd = new LoadGameDialog();
				// The dialog is closed before its result is checked, and only OK continues; a
				// thrown exception returns without changing screen.
				result = lgd.ShowDialog();
				lgd.Close();
				if (result != DialogResult.OK)
					return;
			}
			catch (Exception)
			{
				return;
			}
			MainGamePanel mgp = new MainGamePanel();
			Game.MainGamePanel = mgp;
			mgp.NextScreen = this;

			GotoScreen(mgp);

			Armada.Form.UI = mgp;

			// ResumeGame is called instead of CreateGame and BeginGame; this method does not build
			// the game state it resumes.
			Game.ResumeGame();
		}

		private void EditorButtonHandler(object sender, EventArgs e)
		{
			// IsCampaign is cleared before DataManager.OnLoadCampaign runs, so that call sees a
			// non-campaign game.
			Game.IsCampaign = false;
			DataManager.OnLoadCampaign();
			StarMapEditor sme = new StarMapEditor();
			sme.NextScreen = this;

			GotoScreen(sme);

			Armada.Form.UI = sme;
		}

		private void OptionButtonHandler(object sender, EventArgs e)
		{
			SoundOptionsDialog sod = new SoundOptionsDialog();
			sod.ShowDialog();
			sod.Close();
		}
		#endregion


		#region Debugging Test Functions
		/// <summary>
		/// Initialize a test game for quick singleplayer testing
		/// </summary>
		private void TestGameStart()
		{
			// Ten players are created, only index 0 human, each with 10000 cash and the faction at
			// its own index, so Faction.Factions needs at least ten entries.
			NewGame newGame = new NewGame();

			newGame.GameType = Game.GameType.SinglePlayer;

			//initialize players in new game
			int numPlayers = 10;
			for (int i = 0; i < numPlayers; i++)
			{
				NewGame.NewPlayer np = new NewGame.NewPlayer();

				np.aiPlayer = (i < 1 ? false : true);

				np.startMoney = 10000;

				np.faction = Faction.Factions[i];

				newGame.players.Add(np);
			}

			//loop until a valid start config is found
			int safe = 0;
			// Up to ten 60x60 maps are generated. The loop stops at the first map on which start
			// positions are found, and the last generated map stays in newGame.sMap.
			Star[] starPos = null;
			do
			{
				//load or generate a map
				StarMap sMap = new StarMap(60, 60);

				StarMapGenerator smg = new StarMapGenerator(sMap);
				smg.algorithm = StarMapGenerator.Algorithm.DENSE_IN_CENTRE2;
				smg.randomPlanets = false;
				smg.density = StarMapGenerator.Density.NORMAL;
				smg.Generate();

				StarName.NameAllStars(sMap);

				newGame.sMap = sMap;

				//randomly assign starting positions to players
				starPos = sMap.CreateRandomStartPositions(
					newGame.players, false);

				safe++;

			} while (starPos == null && safe < 10);

			// After ten failures the test game is dropped without any message.
			if (starPos == null)
			{
				//can't find the specified number of start stars
				return;
			}
			
			//set start stars
			for (int i = 0; i < numPlayers; i++)
			{
				newGame.players[i].homeStar = starPos[i];
			}

			Game.CreateGame(newGame);

			Game.SetupTestGame1();

			MainGamePanel mgp = new MainGamePanel();
			Game.MainGamePanel = mgp;
			mgp.NextScreen = this;

			GotoScreen(mgp);

			Armada.Form.UI = mgp;

			Game.BeginGame();
		}

		/// <summary>
		/// Test battle start
		/// </summary>
		private void TestBattleStart()
		{
			// The battle source is chosen in priority order. If a default ship type is set, the
			// file is skipped and CreateTestBattle builds a single-type battle. Otherwise the
			// default battle file is loaded if it exists. If loading fails or the file is absent,
			// the built-in test battle is used.
			Game.CreateBattleGame();

			Ship.InitShips();
			
			NewBattle newBattle = null;
			bool useDefaultBattle = (NewBattle.defaultShipType != null);
			string battleFile = NewBattle.defaultFileName;
			if (useDefaultBattle == false
				&& File.Exists(battleFile))
			{
				try
				{
					newBattle = new NewBattle(battleFile);
				}
				catch (DataManager.DataLoadingException e)
				{
					// A load error is reported through a failed Trace.Assert with the file name
					// and, for data errors, the message and line number. newBattle stays null, so
					// the built-in battle is used afterwards.
					string message = e.message
						+ Cydato.StringDB.LOC[82] + e.lineNumber;

					Trace.Assert(false,
						Cydato.StringDB.LOC[83] + battleFile + "\n" + message);
				}
				catch (Exception e)
				{
                    Trace.Assert(false, Cydato.StringDB.LOC[83] + battleFile + "\n" + e);
				}
			}

			if (newBattle == null)
			{
				newBattle = CreateTestBattle();
			}

			// The panel is attached to the battle and its NextScreen set before switching screens,
			// and BeginBattle runs last.
			Battle.Battle b = new Battle.Battle(newBattle, null);

			Battle.UI.MainBattlePanel mbp
				= new Battle.UI.MainBattlePanel(b);
			b.MainBattlePanel = mbp;
			mbp.NextScreen = this;

			GotoScreen(mbp);

			b.BeginBattle();
		}

		/// <summary>
		/// Create a battle
		/// </summary>
		/// <returns></returns>
		private NewBattle CreateTestBattle()
		{
			// Handling the default ship type here means TestBattleStart needs only one fallback
			// call.
			if (NewBattle.defaultShipType != null)
			{
				return CreateSingleShipTypeBattle();
			}
			
			NewBattle newBattle = new NewBattle();

			// Four players: player 1 is human and the rest are AI. Even indices (0 and 2) are
			// attackers, with 0 the primary attacker and 1 the primary defender.
			int numPlayers = 4;
			Player[] players = new Player[numPlayers];

			//init players
			for (int i = 0; i < numPlayers; i++)
			{
				Player p = new Player(
					new NewGame.NewPlayer()
					{
						aiPlayer = (i != 1),
						faction = Faction.Factions[i]
					}, i);

				players[i] = p;
				newBattle.players.Add(p);

				if ((i & 0x1) == 0x0)
				{
					newBattle.attackers.Add(p);
				}

				if (i == 0)
				{
					newBattle.primaryAttacker = p;
				}
				if (i == 1)
				{
					newBattle.primaryDefender = p;
				}
			}

			//create a selection of ships for each player
			foreach (Player p in players)
			{
				foreach (ShipType st in ShipType.Types)
				{
					// Attackers get one ship of every ship type and the others two, all at
					// SPos(0,0); with N ship types that is 2N for the attackers plus 4N for the
					// others, 6N ships in all.
					int num = (newBattle.attackers.Contains(p) ? 1 : 2);
					for (int j = 0; j < num; j++)
					{
						Ship s = new Ship(st, p, new SPos(0, 0));
						newBattle.ships.Add(s);
					}
				}
			}

			//star and planet details
			newBattle.planetType = null;
			newBattle.starType = Star.StarType.DefaultBattleStarType;
			newBattle.planetType = Star.PlanetType.DefaultBattlePlanetType;

			//put a colony in the middle
			newBattle.colony = new Colony(
				newBattle.players[1], newBattle.pos, false);

			// The colony belongs to players[1], the primary defender, sits at the battle position,
			// and gets eight of every defence type and every ground unit type.
			foreach (DefenceType dt in DefenceType.Types)
			{
				newBattle.colony.Defences.Add(dt, 8);
			}

			foreach (GroundUnitType gt in GroundUnitType.Types)
			{
				newBattle.colony.GroundUnits.Add(gt, 8);
			}

			return newBattle;
		}

		private NewBattle CreateSingleShipTypeBattle()
		{
			NewBattle newBattle = new NewBattle();

			// Two players: 0 is the human primary attacker and 1 the AI primary defender. Each
			// gets NewBattle.defaultShipNumber ships of defaultShipType, and no colony or planet
			// type is set.
			int numPlayers = 2;
			Player[] players = new Player[numPlayers];

			//init players
			for (int i = 0; i < numPlayers; i++)
			{
				Player p = new Player(
					new NewGame.NewPlayer()
					{
						aiPlayer = (i != 0),
						faction = Faction.Factions[i]
					}, i);

				players[i] = p;
				newBattle.players.Add(p);

				if ((i & 0x1) == 0x0)
				{
					newBattle.attackers.Add(p);
				}

				if (i == 0)
				{
					newBattle.primaryAttacker = p;
				}
				if (i == 1)
				{
					newBattle.primaryDefender = p;
				}
			}

			//create a selection of ships for each player
			foreach (Player p in players)
			{
				for (int j = 0; j < NewBattle.defaultShipNumber; j++)
				{
					Ship s = new Ship(
						NewBattle.defaultShipType, p, new SPos(0, 0));
					newBattle.ships.Add(s);
				}
			}

			//star and planet details
			newBattle.planetType = null;
			newBattle.starType = Star.StarType.DefaultBattleStarType;

			return newBattle;
		}

		private void InitializeComponent()
		{
			this.SuspendLayout();
			// 
			// MainMenu
			// 
			this.Name = "MainMenu";
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Returns null when start positions cannot be found or the map file fails to load;
		/// NewButtonHandler treats null as failure.
		/// </summary>
		private NewGame CreateNewGameData(NewSPGameDialog ngd)
		{
			NewGame newGame = new NewGame();

			newGame.GameType = Game.GameType.SinglePlayer;

			//set up the players in the game
			List<Faction> availableFactions = Faction.GetActiveStartingFactions();

			int speciesCounter = 0;
			int[] numSpeciesUsed = new int[Race.Races.Count];
			List<Faction> newFactions = new List<Faction>();

			int numPlayers = ngd.NumPlayers;
			for (int i = 0; i < numPlayers; i++)
			{
				NewGame.NewPlayer po = new NewGame.NewPlayer();

				po.aiPlayer = (i < 1 ? false : true);

				// Active starting factions are used in list order, then generic factions are made
				// round-robin over Race.Races. startNameNumber is the number of factions that race
				// already got here plus 2: with 3 active factions, 3 races and 7 players, players
				// 3-5 get races 0-2 with number 2 and player 6 gets race 0 with number 3.
				if (i < availableFactions.Count)
				{
					po.faction = availableFactions[i];
				}
				//use the existing faction list first, and then generate new factions
				else
				{
					int startNameNumber = numSpeciesUsed[speciesCounter] + 2;
					po.faction = Faction.CreateGenericFaction(
						Race.Races[speciesCounter], startNameNumber);
					newFactions.Add(po.faction);

					numSpeciesUsed[speciesCounter]++;
					speciesCounter = (speciesCounter + 1) % Race.Races.Count;
				}

				po.startMoney = po.faction.StartingCash;

				newGame.players.Add(po);
			}

			//assign symbols to the generated factions
			if (newFactions.Count > 0)
			{
				// Symbols are assigned in one call to all generated factions together, and only
				// when at least one was created.
				Faction.AssignSymbolsToGenericFactions(newFactions);
			}

			//Special:
			//Add special rebel factions that aren't on the players list but are
			//referenced by a faction that is on the players list
			List<Faction> rebelFactions = new List<Faction>();
			foreach (NewGame.NewPlayer po in newGame.players)
			{
				Faction pof = po.faction;
				// A rebel faction is added once even if several players name it, and not at all if
				// a player already has it; names that FindFactionByName cannot resolve are
				// skipped.
				if (!string.IsNullOrEmpty(pof.RebelFactionName))
				{
					Faction rebel = Faction.FindFactionByName(pof.RebelFactionName);

					if (rebel != null && rebelFactions.Contains(rebel) == false
						&& newGame.players.Exists( x => (x.faction == rebel)) == false)
					{
						rebelFactions.Add(rebel);
					}
				}
			}

			//add rebel factions to the list
			foreach (Faction f in rebelFactions)
			{
				// Rebel players are appended after the dialog's players as AI with no starting
				// cash, so indices 0..numPlayers-1 still match the dialog's players.
				NewGame.NewPlayer po = new NewGame.NewPlayer();
				po.aiPlayer = true;
				po.startMoney = 0;
				po.faction = f;

				newGame.players.Add(po);				
			}
	
            //load or generate a map
            Star[] starPos = null;
			// A random map uses the dialog's size cast to ushort and gets up to ten attempts. A
			// loaded map gets one attempt, and a load exception or a null map returns null. In
			// both cases start positions are requested for the full player list, rebels included.
			if (ngd.RandomMap)
			{
				int safe = 0;
				do
				{
                    Size mapSize = ngd.MapSize;
					StarMap sMap = new StarMap(
						(ushort)mapSize.Width, (ushort)mapSize.Height);

					StarMapGenerator smg = new StarMapGenerator(sMap);
					smg.algorithm = StarMapGenerator.Algorithm.DENSE_IN_CENTRE2;
					smg.randomPlanets = false;
					smg.density = StarMapGenerator.Density.NORMAL;
					smg.Generate();

					StarName.NameAllStars(sMap);

					newGame.sMap = sMap;
					
					//randomly assign starting positions to players
					starPos = sMap.CreateRandomStartPositions(
						newGame.players, false);

					safe++;

				} while (starPos == null && safe < 10);
				
				if (starPos == null)
				{
					//can't find the specified number of start stars
					return null;
				}
			}
			else
			{
				try
				{
					newGame.sMap = StarMap.LoadMap(ngd.FullMapPath);
					newGame.sMap.GenerateRandomItems();
				}
				catch
				{
					return null;
				}

				if (newGame.sMap == null)
				{
					return null;
				}
				
				starPos = newGame.sMap.CreateRandomStartPositions(newGame.players, false);
				if (starPos == null)
				{
					//can't find the specified number of start stars
					return null;
				}
			}

			//set start stars
			for (int i = 0; i < numPlayers; i++)
			{
				// Only the first numPlayers entries get a home star; rebel players appended above
				// get none here, though the whole list was passed to CreateRandomStartPositions.
				newGame.players[i].homeStar = starPos[i];
			}

			return newGame;
		}
    }
}

/*
 * Builds the front-end main menu and starts each top-level flow from it. The constructor makes
 * seven descriptor-defined buttons, each with a position, a localized tooltip and a click handler.
 * Most handlers wrap a new control in a FrontEndBackground and switch to it through FSControl. The
 * space battle and tutorial paths pass a loader delegate to a loading screen, which later calls
 * StartCustomBattle or LoadScenario. The static helpers set up a standalone test battle, either
 * loaded from a file or generated in code.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Drawing;

using static Cydato.StringDB;
using static Armada2526.DataManager;

using Armada2526.Campaign;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.SharedUI;

namespace Armada2526.FrontEnd
{
	class MainMenuControl : FrontEndControlBase
	{
		public MainMenuControl(ArmadaFullScreenControl fs) : base("MainMenu", "", fs)
		{
			// Layout is held back until all buttons are added, so the form is laid out once.
			SuspendLayout();

			newGameButton = Descriptor.CreateButton("New Game Button");
			newGameButton.Location = Descriptor.GetPoint("ButtonPos1");
			newGameButton.ToolTipText = LOC[85];
			newGameButton.Click+=new EventHandler(newGameButton_Click);
			Controls.Add(newGameButton);

			tutorialButton = Descriptor.CreateButton("Tutorial Button");
			tutorialButton.Location = Descriptor.GetPoint("ButtonPos2");
			tutorialButton.ToolTipText = LOC[86];
			tutorialButton.Click+=new EventHandler(tutorialButton_Click);
			Controls.Add(tutorialButton);

			loadGameButton = Descriptor.CreateButton("Load Button");
			loadGameButton.Location = Descriptor.GetPoint("ButtonPos3");
			loadGameButton.ToolTipText = LOC[87];
			loadGameButton.Click+=new EventHandler(loadGameButton_Click);
			Controls.Add(loadGameButton);

			OptionsButton = Descriptor.CreateButton("Options Button");
			OptionsButton.Location = Descriptor.GetPoint("ButtonPos4");
			OptionsButton.ToolTipText = LOC[88];
			OptionsButton.Click+=new EventHandler(OptionsButton_Click);
			Controls.Add(OptionsButton);

			SpaceBattleButton = Descriptor.CreateButton("Space Battle Button");
			SpaceBattleButton.Location = Descriptor.GetPoint("ButtonPos5");
			SpaceBattleButton.ToolTipText = LOC[89];
			SpaceBattleButton.Click+=new EventHandler(SpaceBattleButton_Click);
			Controls.Add(SpaceBattleButton);

			QuitButton = Descriptor.CreateButton("Quit Button");
			QuitButton.Location = Descriptor.GetPoint("ButtonPos6");
			QuitButton.ToolTipText = LOC[90];
			QuitButton.Click += new EventHandler(QuitButton_Click);
			Controls.Add(QuitButton);

			MPButton = Descriptor.CreateButton("MP Button");
			MPButton.Location = Descriptor.GetPoint("MPButtonPos");
			MPButton.ToolTipText = LOC[1813];
			MPButton.Click += new EventHandler(MPButton_Click);
			Controls.Add(MPButton);

			ResumeLayout();
		}

		/// <summary>
		/// The dialog is closed after ShowDialog returns. Any exception it throws is ignored, so
		/// the menu stays usable.
		/// </summary>
		private void loadGameButton_Click(object sender, EventArgs e)
		{
			try
			{
				LoadGameDialog dialog = new LoadGameDialog();
				DialogResult dr = dialog.ShowDialog();
				dialog.Close();
				if(dr != DialogResult.OK)
					return;
			}
			catch(Exception)
			{}
		}

		private void QuitButton_Click(object sender, EventArgs e)
		{
			Armada.Form.Close();
		}

		/// <summary>
		/// Only sets up a loading screen here. The real work happens when the loading screen calls
		/// StartCustomBattle.
		/// </summary>
		private void SpaceBattleButton_Click(object sender, EventArgs e)
		{
			FrontEndBackground bg = new FrontEndBackground();
			string bgFilename = Armada.GetLastModablePath("Art\\UI\\battleLoadingScreen.jpg");
			bg.BackgroundImage = new Bitmap(bgFilename);

			LoadingScreen ls = new BattleLoadingScreen(
				"BattleLoadingScreen",
				bg,
				new LoadingScreenLoader(StartCustomBattle)
				);

			bg.AddCenteredControl(ls);
			FSControl.GotoScreen(bg, false);
		}

		private void OptionsButton_Click(object sender, EventArgs e)
		{
			FrontEndBackground bg = new FrontEndBackground();
			OptionsMenuControl control = new OptionsMenuControl(bg);
			bg.AddCenteredControl(control);
			// Setting NextScreen to this menu makes the options screen come back here when it is
			// left.
			bg.NextScreen = FSControl;
			FSControl.GotoScreen(bg, false);
		}

		private void tutorialButton_Click(object sender, EventArgs e)
		{
			FrontEndBackground bg = new FrontEndBackground();
			// The tutorial is an ordinary scenario file, loaded with no extra data at Easy
			// difficulty.
			string path = Path.Combine("Scenarios", "Campaigns", "Tutorial.xml");
			Scenario scen = new Scenario(path);
			LoadingScreenLoader loader = new LoadingScreenLoader(
				delegate(LoadingScreen lc) {
					SelectScenarioControl.LoadScenario(
						scen, null, Game.Difficulty.Easy, lc); }
				);
			FrontEndBackground bg1 = new FrontEndBackground();
			LoadingScreen ls = new CampaignLoadingScreen(
				"CampaignLoadingScreen",
				bg1,
				loader
				);
			bg1.AddCenteredControl(ls);
			FSControl.GotoScreen(bg1, false);
		}

		private void newGameButton_Click(object sender, EventArgs e)
		{
			FrontEndBackground bg = new FrontEndBackground();
			SelectScenarioControl control = new SelectScenarioControl(
				bg, Game.GameType.SinglePlayer );
			bg.AddCenteredControl(control);
			bg.NextScreen = FSControl;
			FSControl.GotoScreen(bg, false);
		}

		private void MPButton_Click(object sender, EventArgs e)
		{
			FrontEndBackground bg = new FrontEndBackground();
			MultiPlayerMenu mp = new MultiPlayerMenu(bg);
			bg.AddCenteredControl(mp);
			bg.NextScreen = FSControl;
			FSControl.GotoScreen(bg, false);
		}

		/// <summary>
		/// A file is read only when no default ship type is set, because a set type selects the
		/// generated single-type battle. If loading fails, Trace.Assert(false) reports the file and
		/// the error, newBattle stays null, and the code falls back to a generated battle.
		/// </summary>
		public static void TestBattleStart(LoadingScreen ls)
		{
			Battle.NewBattle newBattle = null;

			bool manyTypes = (Battle.NewBattle.defaultShipType == null);

			string NewBattleFile = Battle.NewBattle.defaultFileName;
			if(manyTypes && File.Exists(NewBattleFile))
			{
				try
				{
					newBattle = new Battle.NewBattle(NewBattleFile);
				}
				catch(DataLoadingException dle)
				{
					string message = dle.message + LOC[82] + dle.lineNumber;
					System.Diagnostics.Trace.Assert(false, LOC[83] + NewBattleFile + "\n" + message);
				}
				catch(Exception e)
				{
					System.Diagnostics.Trace.Assert(false, LOC[83] + NewBattleFile + "\n" + e);
				}
			}

			if(newBattle == null)
				newBattle = CreateTestBattle();

			Battle.Battle battle = new Battle.Battle(newBattle, null);

			Battle.UI.MainBattlePanel panel = new Battle.UI.MainBattlePanel(battle);

			battle.MainBattlePanel = panel;

			// When the battle panel is left, play goes back to the main menu.
			panel.NextScreen = ArmadaForm.MainMenuScreen;

			Armada.Form.TickProgress(10);
			ls.FSControl.GotoScreen(panel, true);
			// The battle starts only after its panel has been shown.
			battle.BeginBattle();
		}

		/// <summary>
		/// Needs at least four entries in Faction.Factions. Player 1 is human and players 0, 2 and
		/// 3 are AI. Players with even indices (0 and 2) attack, player 0 is the primary attacker
		/// and player 1 the primary defender.
		/// </summary>
		private static Battle.NewBattle CreateTestBattle()
		{
			// One ship type or all?
			if(Battle.NewBattle.defaultShipType != null)
				return CreateSingleShipTypeBattle();

			Battle.NewBattle newBattle = new Battle.NewBattle();

			int numPlayers = 4;
			Player[] players = new Player[numPlayers];

			for(int i = 0; i < numPlayers; i++)
			{
				NewGame.NewPlayer np = new NewGame.NewPlayer();
				np.aiPlayer = (i != 1);
				np.faction = Faction.Factions[i];
				Player newPlayer = new Player(np, i);

				players[i] = newPlayer;
				newBattle.players.Add(newPlayer);
				if((i & 1) == 0)
					newBattle.attackers.Add(newPlayer);

				if(i==0)
					newBattle.primaryAttacker = newPlayer;

				if(i==1)
					newBattle.primaryDefender = newPlayer;
			}

			foreach(Player plr in players)
				foreach(ShipType shipType in ShipType.Types)
				{
					// Attackers get one ship of every type and defenders get two. With 10 types
					// that is 10 + 20 + 10 + 20 = 60 ships.
					int numShips = newBattle.attackers.Contains(plr) ? 1: 2;

					for(int i = 0; i < numShips; i++)
					{
						Ship newShip = new Ship(shipType, plr, new SPos(0,0));
						newBattle.ships.Add(newShip);
					}
				}

			newBattle.planetType = null;
			newBattle.starType = Star.StarType.DefaultBattleStarType;

			newBattle.planetType = Star.PlanetType.DefaultBattlePlanetType;

			// The defender's colony gets 8 of every defence type and 8 of every ground unit type,
			// so all ground and defence combat paths come into play.
			newBattle.colony = new Colony(newBattle.players[1], newBattle.pos,false);

			foreach(DefenceType dType in DefenceType.Types)
				newBattle.colony.Defences.Add(dType, 8);

			foreach(GroundUnitType gType in GroundUnitType.Types)
				newBattle.colony.GroundUnits.Add(gType, 8);

			return newBattle;
		}

		/// <summary>
		/// Player 0 is the human attacker and player 1 the AI defender. Each side gets
		/// defaultShipNumber ships of defaultShipType. No colony is created.
		/// </summary>
		private static Battle.NewBattle CreateSingleShipTypeBattle()
		{
			Battle.NewBattle newBattle = new Battle.NewBattle();

			int numPlayers = 2;
			Player[] players = new Player[numPlayers];

			for(int i = 0; i < numPlayers; i++)
			{
				NewGame.NewPlayer np = new NewGame.NewPlayer();
				np.aiPlayer = (i != 0);
				np.faction = Faction.Factions[i];
				Player newPlayer = new Player(np, i);

				players[i] = newPlayer;
				newBattle.players.Add(newPlayer);
				if((i & 1) == 0)
					newBattle.attackers.Add(newPlayer);

				if(i==0)
					newBattle.primaryAttacker = newPlayer;

				if(i==1)
					newBattle.primaryDefender = newPlayer;
			}

			foreach(Player plr in players)
				for(int i = 0; i < Battle.NewBattle.defaultShipNumber; i++)
				{
					Ship newShip = new Ship(Battle.NewBattle.defaultShipType, plr, new SPos(0, 0));
					newBattle.ships.Add(newShip);
				}

			newBattle.planetType = null;
			newBattle.starType = Star.StarType.DefaultBattleStarType;

			return newBattle;
		}

		/// <summary>
		/// Runs on the loading screen. Ship data and custom-battle setup must come before the
		/// battle game is created, and the setup screen leads back to the main menu.
		/// </summary>
		public static void StartCustomBattle(LoadingScreen ls)
		{
			Ship.InitShips();

			DataManager.OnSetupCustomBattle();

			Game.CreateBattleGame();
		
			FrontEndBackground bg = new FrontEndBackground();
			string bgFilename = Armada.GetLastModablePath("Art\\UI\\battleLoadingScreen.jpg");
			bg.BackgroundImage = new Bitmap(bgFilename);
			CustomBattleControl control = new CustomBattleControl(bg);
			bg.AddCenteredControl(control);
			bg.NextScreen = ArmadaForm.MainMenuScreen;
			ls.FSControl.GotoScreen(bg, true);
		}

	        private ImageButton newGameButton;
	        private ImageButton tutorialButton;
	        private ImageButton OptionsButton;
	        private ImageButton SpaceBattleButton;
	        private ImageButton QuitButton;
	        private ImageButton loadGameButton;
	        private ImageButton MPButton;
	}
}

/*
 * Front-end screen where the player chooses which of a scenario's factions take part, whether each
 * one is human or AI, and the difficulty, then starts the game. CreatePlayerList builds one
 * NewPlayer per faction and one PlayerLine per player in the same order. Index lookups rely on the
 * players list and playerPanel.ItemList staying parallel. The human and AI click handlers flip
 * aiPlayer, and while the multiplayer box is clear they keep a single human. OK builds the next
 * screen and hands it LoadGame, which reads the active players and difficulty only when loading
 * actually runs.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;
using Cydato;
using Cydato.Forms;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.SharedUI;
using static Armada2526.SharedUI.CommonUI;
using Armada2526.CampaignUI;
using Armada2526.Campaign;
using static Armada2526.Campaign.NewGame;

namespace Armada2526.FrontEnd
{
	class SelectPlayersControl : FrontEndControlBase
	{
		ImageButton okButton;
		ImageButton backButton;
		DescriptorScrollPanel playerPanel;
		AlienHeadViewer headViewer;
		DescriptorScrollPanel abilitiesArea;
		DescriptorScrollPanel vpArea;
		ScrollableTextPanel descriptionArea;
		ImageTickBox multiPlayerBox;
		ComboBox difficultyBox;

		Scenario currentScenario;
		/// <summary>
		/// Parallel to playerPanel.ItemList: entry i here is the player behind line i.
		/// </summary>
		List<NewGame.NewPlayer> players;
		NewGame.NewPlayer selectedPlayer;

		public SelectPlayersControl(ArmadaFullScreenControl fs, Scenario scen)
			: base("SelectScenarioPlayers", StringDB.LOC[114], fs)
		{
			currentScenario = scen;
			this.SuspendLayout();

			okButton = Descriptor.CreateButton("OKButton");
			okButton.Location = Descriptor.GetPoint("OkButtonPos");
			okButton.ToolTipText = StringDB.LOC[115];
			okButton.Click += new EventHandler(okButton_Click);
			Controls.Add(okButton);

			backButton = Descriptor.CreateButton("BackButton");
			backButton.Location = Descriptor.GetPoint("BackButtonPos");
			backButton.ToolTipText = StringDB.LOC[116];
			backButton.Click += new EventHandler(backButton_Click);
			Controls.Add(backButton);

			SharedUI.CommonUI.TextStyle boxStyle = Descriptor.GetTextStyle("BoxStyle");
			SharedUI.CommonUI.ColorSet boxColor = Descriptor.GetColor("BoxColor");

			difficultyBox = new ComboBox();
			difficultyBox.Bounds = Descriptor.GetArea("DifficultyBox");
			difficultyBox.Font = boxStyle.font;
			difficultyBox.ForeColor = boxStyle.color;
			difficultyBox.BackColor = boxColor.color;
			difficultyBox.FlatStyle = FlatStyle.Flat;
			// LoadGame and CreateGame cast SelectedIndex straight to Difficulty, so the order of
			// the items here decides which difficulty each entry means.
			CustomGameControl.FillDifficultyBox(difficultyBox);
			Controls.Add(difficultyBox);

			multiPlayerBox = Descriptor.CreateTickBox("MulitplayerTickBox");
			multiPlayerBox.Location = Descriptor.GetPoint("MultiplayerTickBoxPos");
			multiPlayerBox.ToolTipText = StringDB.LOC[60];
            // The box starts ticked only when the game type chosen on the scenario screen is
            // HotSeat.
            multiPlayerBox.Selected = SelectScenarioControl.GameType == CoreGame.Game.GameType.HotSeat;
			Controls.Add(multiPlayerBox);

			playerPanel = new DescriptorScrollPanel("FactionListPanel");
			playerPanel.Location = Descriptor.GetPoint("FactionListPanelPos");
			// Must run before the head viewer and SetSelectedPlayer below, which read players[0].
			// That read requires the scenario to have at least one faction.
			CreatePlayerList();
			Controls.Add(playerPanel);

			headViewer = new AlienHeadViewer();
			headViewer.Race = players[0].faction.Race;
			headViewer.Location = Descriptor.GetPoint("AlienHeadPos");
			headViewer.Size = headViewer.PreferredSize;
			Controls.Add(headViewer);

			descriptionArea = new ScrollableTextPanel("FactionDescriptionPanel");
			descriptionArea.Location = Descriptor.GetPoint("FactionDescriptionPanelPos");
			Controls.Add(descriptionArea);

			abilitiesArea = new DescriptorScrollPanel("AbilitiesPanel");
			abilitiesArea.Location = Descriptor.GetPoint("AblityPanelPos");
			Controls.Add(abilitiesArea);

			vpArea = new DescriptorScrollPanel("VPPanel");
			vpArea.Location = Descriptor.GetPoint("VPPanelPos");
			Controls.Add(vpArea);

			multiPlayerBox.Click += new EventHandler(multiPlayerBox_Click);
			playerPanel.MouseClick += new MouseEventHandler(playerPanel_MouseClick);
			this.ResumeLayout();
			// Selecting the first faction also fills the description, abilities and victory point
			// panels.
			SetSelectedPlayer(players[0]);
		}

		/// <summary>
		/// Only a left click on a PlayerLine changes the selection. Clicks on empty panel space are
		/// ignored.
		/// </summary>
		void playerPanel_MouseClick(object sender, MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Left)
			{
				CustomGameControl.PlayerLine line = playerPanel.ItemUnderMouse as CustomGameControl.PlayerLine;
				if (line != null)
				{
					SetSelectedPlayer(line.player);
				}
			}
		}

		void backButton_Click(object sender, EventArgs e)
		{
			FSControl.GotoNextScreen(true);
		}
		void okButton_Click(object sender, EventArgs e)
		{
			// Each branch hands LoadGame to the next screen as its loader. The LAN host also gets
			// CreateGame.
			Control startControl;
			FrontEndBackground fe = new FrontEndBackground();
			if (currentScenario.GameType == CoreGame.Game.GameType.PBEM)
			{
				List<NewGame.NewPlayer> activePlayers = GetActivePlayers();

				startControl = new SelectPBEMPlayers(fe, activePlayers, new LoadingScreenLoader(LoadGame));
				fe.NextScreen = FSControl;
			}
			else if (currentScenario.GameType == CoreGame.Game.GameType.LAN)
			{
				string title = string.Format(StringDB.LOC[1897], currentScenario.Name);
				List<NewGame.NewPlayer> activePlayers = GetActivePlayers();
				startControl = new HostLANGame(fe, activePlayers, new LoadingScreenLoader(LoadGame), title, new CreateGameDelegate(CreateGame), false);
				fe.NextScreen = FSControl;
			}
			else
			{
				startControl = new CampaignLoadingScreen("CampaignLoadingScreen", fe, new LoadingScreenLoader(LoadGame));
			}
			fe.AddCenteredControl(startControl);
			FSControl.GotoScreen(fe, false);
		}

		void multiPlayerBox_Click(object sender, EventArgs e)
		{
			multiPlayerBox.Selected = !multiPlayerBox.Selected;
			int minHumanPlayers = 0;
			foreach (IViewableListItem li in playerPanel.ItemList)
			{
				CustomGameControl.PlayerLine pl = li as CustomGameControl.PlayerLine;
				if (!pl.player.aiPlayer)
				{
					if (minHumanPlayers == 0)
					{
						minHumanPlayers++;
					}
					else
					{
						pl.player.aiPlayer = true;
						pl.ControlChanged();
					}
				}
			}
			playerPanel.ItemListChanged();
		}

		/// <summary>
		/// Clicking a human player's control turns that player into AI.
		/// </summary>
		void humanControl_Click(object sender, EventArgs e)
		{
			if (!multiPlayerBox.Selected)
			{
				int humanCount = 0;
				foreach (NewGame.NewPlayer np in players)
				{
					if (!np.aiPlayer)
					{
						humanCount++;
					}
				}
				// With the multiplayer box clear and exactly one human, the click is ignored, so
				// single-player keeps its human. When the box is ticked there is no such limit.
				if (humanCount == 1)
				{
					return;
				}
			}
			// Matches the line by reference against the clicked control. The cast assumes every
			// item in the panel is a PlayerLine.
			IViewableListItem line = playerPanel.ItemList.Find(delegate(IViewableListItem x)
			{
				return (x as CustomGameControl.PlayerLine).humanControl == sender;
			});
			CustomGameControl.PlayerLine pl = line as CustomGameControl.PlayerLine;
			pl.player.aiPlayer = true;
			pl.ControlChanged();
			playerPanel.ItemListChanged();
			SetSelectedPlayer(pl.player);
		}

		/// <summary>
		/// Turns the clicked player human. With the multiplayer box clear, every other human is
		/// switched to AI, so exactly one human remains.
		/// </summary>
		void aiControl_Click(object sender, EventArgs e)
		{
			IViewableListItem line = playerPanel.ItemList.Find(delegate(IViewableListItem x)
			{
				return (x as CustomGameControl.PlayerLine).aiControl == sender;
			});
			CustomGameControl.PlayerLine pl = line as CustomGameControl.PlayerLine;
			pl.player.aiPlayer = false;
			pl.ControlChanged();
			if (!multiPlayerBox.Selected)
			{
				foreach (NewGame.NewPlayer np in players)
				{
					if (!np.aiPlayer && np != pl.player)
					{
						np.aiPlayer = true;
						// The position in players is used as the panel index, which holds only
						// while the two lists stay parallel.
						int i = players.IndexOf(np);
						CustomGameControl.PlayerLine opl = (playerPanel.ItemList[i] as CustomGameControl.PlayerLine);
						opl.ControlChanged();
					}
				}
			}
			playerPanel.ItemListChanged();
			SetSelectedPlayer(pl.player);
			// Set after SetSelectedPlayer, so the animation plays for the newly shown race.
			headViewer.NextAnimation = AlienHeadViewer.Animations.Select;
		}

		/// <summary>
		/// Toggles whether the faction takes part. The tooltip follows the new state, and
		/// GetActivePlayers reads this tick when the game starts. The player's human or AI setting
		/// is left unchanged.
		/// </summary>
		void activeBox_Click(object sender, EventArgs e)
		{
			ImageTickBox itb = sender as ImageTickBox;
			itb.Selected = !itb.Selected;
			if (itb.Selected)
			{
				itb.ToolTipText = StringDB.LOC[78];
			}
			else
			{
				itb.ToolTipText = StringDB.LOC[117];
			}
			IViewableListItem line = playerPanel.ItemList.Find(delegate(IViewableListItem x)
			{
				return (x as CustomGameControl.PlayerLine).activeBox == sender;
			});
			(line as CustomGameControl.PlayerLine).ControlChanged();
		}

		/// <summary>
		/// The four section labels are drawn directly, with their positions and style read from the
		/// descriptor on each paint.
		/// </summary>
		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			Graphics g = e.Graphics;
			SharedUI.CommonUI.TextStyle labelStyle = Descriptor.GetTextStyle("LabelStyle");
			Point p = Descriptor.GetPoint("DifficultyLabelPos");
			g.DrawString(StringDB.LOC[48], labelStyle.font, labelStyle.brush, p);
			p = Descriptor.GetPoint("DescriptionLabelPos");
			g.DrawString(StringDB.LOC[65], labelStyle.font, labelStyle.brush, p);
			p = Descriptor.GetPoint("AbilitiesLabelPos");
			g.DrawString(StringDB.LOC[66], labelStyle.font, labelStyle.brush, p);
			p = Descriptor.GetPoint("VPLabelPos");
			g.DrawString(StringDB.LOC[67], labelStyle.font, labelStyle.brush, p);
		}

		/// <summary>
		/// Runs from the loading screen. If the scenario cannot load, that screen switches back to
		/// FSControl.NextScreen.
		/// </summary>
		void LoadGame(LoadingScreen ls)
		{
			List<NewGame.NewPlayer> players = GetActivePlayers();
			CoreGame.Game.Difficulty difficulty = (CoreGame.Game.Difficulty)difficultyBox.SelectedIndex;
			bool canLoad = SelectScenarioControl.LoadScenario(currentScenario, players, difficulty, ls);
			if (!canLoad)
			{
				ls.FSControl.GotoScreen(FSControl.NextScreen, true);
			}
		}

		private bool CreateGame()
		{
			List<NewGame.NewPlayer> players = GetActivePlayers();
			CoreGame.Game.Difficulty difficulty = (CoreGame.Game.Difficulty)difficultyBox.SelectedIndex;
			// The game name comes from the shared value set on the scenario selection screen.
			bool canLoad = currentScenario.CreateGame(players, difficulty, SelectScenarioControl.GameName);
			return canLoad;
		}

		/// <summary>
		/// Keeps panel order, which is faction order. Returns an empty list if every active box is
		/// clear.
		/// </summary>
		List<NewGame.NewPlayer> GetActivePlayers()
		{
			List<NewGame.NewPlayer> li = new List<NewGame.NewPlayer>();
			foreach (IViewableListItem ivl in playerPanel.ItemList)
			{
				CustomGameControl.PlayerLine pl = ivl as CustomGameControl.PlayerLine;
				if (pl.activeBox.Selected)
				{
					li.Add(pl.player);
				}
			}
			return li;
		}

		void CreatePlayerList()
		{
			// Resets symbol tracking so each visit to this screen starts with no symbols in use.
			PlayerSymbolSet.ResetUsedSymbols();
			players = new List<NewGame.NewPlayer>();
			foreach (Faction f in currentScenario.Factions)
			{
				NewPlayer np = new NewPlayer();
				np.faction = f;
				np.aiPlayer = true;
				np.startMoney = f.StartingCash;
				// A SymbolSet of -1 means the faction names no set. Such players stay null until
				// the fallback pass below.
				if (f.SymbolSet != -1)
				{
					np.SymbolSet = new PlayerSymbolSet(f.SymbolSet, f.Race);
				}
				np.aiStartFrozen = f.StartFrozen;
				players.Add(np);
			}
			// The first faction starts as the only human, and all others start as AI.
			players[0].aiPlayer = false;
			//for the custom files without enough symbols specifed we have to add in the extra in the line below
			foreach (NewPlayer np in players)
			{
				// This runs after every explicit set has been created, so the fallback indices are
				// chosen only once those exist.
				if (np.SymbolSet == null)
				{
					np.SymbolSet = new PlayerSymbolSet(PlayerSymbolSet.GetFirstUnusedIndex(), np.faction.Race);
				}
			}
			// HotSeat and SinglePlayer scenarios both pass true to each PlayerLine.
			bool hotSeat = currentScenario.GameType == CoreGame.Game.GameType.HotSeat || currentScenario.GameType == CoreGame.Game.GameType.SinglePlayer;
			PanelDescriptor pd = PanelDescriptor.GetDescriptor("FactionListPanel\\PlayerSelectionLine");
			List<IViewableListItem> llvw = new List<IViewableListItem>();
			foreach (NewGame.NewPlayer player in players)
			{
				CustomGameControl.PlayerLine pl = new CustomGameControl.PlayerLine(pd, player, false, hotSeat);
				llvw.Add(pl);
				// A line may lack either control, so only the ones that exist are hooked.
				if (pl.aiControl != null)
				{
					pl.aiControl.Click += new EventHandler(aiControl_Click);
				}
				if (pl.humanControl != null)
				{
					pl.humanControl.Click += new EventHandler(humanControl_Click);
				}
				pl.activeBox.Click += new EventHandler(activeBox_Click);
			}
			// Built in the same order as players, which gives the parallel indexing used
			// elsewhere.
			playerPanel.ItemList = llvw;
		}

		/// <summary>
		/// Fills the head viewer, the description text, and the abilities and victory point lists
		/// for one faction.
		/// </summary>
		void SetPlayerDetails(NewGame.NewPlayer np)
		{
			Faction f = np.faction;
			headViewer.Race = f.Race;
			int totPop = 0, totShips = 0;
			// Population sums the colonies and the fleets, while ships count only the fleets. Two
			// colonies of 500 and 300 plus one fleet of population 50 with 4 ships gives 850 and
			// 4.
			foreach (Faction.StartColony sc in f.Colonies)
			{
				totPop += sc.TotalPopulation;
			}
			foreach (Faction.StartFleet sf in f.Fleets)
			{
				totPop += sf.GetPopulation();
				totShips += sf.NumShips;
			}
			// N0 prints the cash with group separators and no decimals, for example 12500 as
			// 12,500 under a culture that uses commas.
			string s = StringDB.LOC[68] + string.Format("{0:N0}", f.StartingCash) + "</B>";
			s += StringDB.LOC[69] + totPop + "</B>";
			s += StringDB.LOC[70] + totShips + "</B>";
			s += "\n  " + StringDB.LOC[1746] + "  <B>" + CoreGame.Star.PlanetType.GetBestTypeForHabitat(f.Race.Habitat).ScreenName + "</B>";
			// Extra text is appended only for a faction without a home planet.
			if (!f.HomePlanet)
			{
				s += StringDB.LOC[71];
			}
			descriptionArea.SetText(f.Description + s);

			// Both detail lists are rebuilt from scratch on every selection.
			PanelDescriptor detPD = PanelDescriptor.GetDescriptor(abilitiesArea.DescriptorName + "\\Item");
			List<IViewableListItem> llvw = new List<IViewableListItem>();
			foreach (Capability cp in f.Capabilities)
			{
				llvw.Add(new CampaignUI.Reports.CapabilityViewer(detPD, cp));
			}
			abilitiesArea.ItemList = llvw;

			PanelDescriptor vpPD = PanelDescriptor.GetDescriptor(vpArea.DescriptorName + "\\Item");
			List<IViewableListItem> llvw2 = new List<IViewableListItem>();
			foreach (VictoryPoints vp in f.VictoryPointList)
			{
				CampaignUI.Reports.VictoryPointsViewer vpv = new CampaignUI.Reports.VictoryPointsViewer(vpPD, vp, false);
				llvw2.Add(vpv);
			}
			vpArea.ItemList = llvw2;
		}

		/// <summary>
		/// Clears the old highlight by index, then highlights the new player and shows that
		/// player's details. Passing null clears the selection and leaves the detail panels
		/// unchanged.
		/// </summary>
		private void SetSelectedPlayer(NewGame.NewPlayer np)
		{
			if (selectedPlayer != null)
			{
				int i = players.IndexOf(selectedPlayer);
				CustomGameControl.PlayerLine pl = (playerPanel.ItemList[i] as CustomGameControl.PlayerLine);
				pl.Selected = false;
			}
			selectedPlayer = np;
			if (np != null)
			{
				int i = players.IndexOf(selectedPlayer);
				CustomGameControl.PlayerLine pl = (playerPanel.ItemList[i] as CustomGameControl.PlayerLine);
				pl.Selected = true;
				SetPlayerDetails(np);
			}
			playerPanel.ItemListChanged();
		}

		public override IAutoToolTip GetSubArea(Point p)
		{
			// Items in the victory point panel are checked before abilities. The result is null
			// when neither panel has an item under the mouse.
			IAutoToolTip result = vpArea.ItemUnderMouse as IAutoToolTip;
			if (result != null)
			{
				return result;
			}
			result = abilitiesArea.ItemUnderMouse as IAutoToolTip;
			if (result != null)
			{
				return result;
			}
			return result;
		}
	}
}

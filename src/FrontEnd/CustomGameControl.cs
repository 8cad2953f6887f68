/*
 * Builds the custom-game setup screen, where the user picks the player count, turn limit,
 * difficulty, research-cost rate and map, then gives each player a faction (or leaves it random)
 * and a human or AI controller. Every player edit flows through the same helpers: the used array
 * and reservedSymbols track which factions and symbol sets are taken, SetPlayerToFaction and
 * SetFactionUnused claim and release them, and RecreatePlayerList rebuilds the PlayerLine rows
 * that hold the per-player buttons. The rows are built from players in the same order, so a
 * player's index in players is also its row index in playerPanel.ItemList. On OK, the settings are
 * saved, random players are resolved to concrete factions, and control passes to a loading,
 * play-by-email or LAN-host screen that later calls LoadGame or CreateGame to build the NewGame
 * data and start play.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Armada2526.Campaign;
using Armada2526.CampaignUI;
using Armada2526.CampaignUI.Reports;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.SharedUI;
using Cydato;
using Cydato.Forms;
using NewPlayer = Armada2526.Campaign.NewGame.NewPlayer;

namespace Armada2526.FrontEnd
{
	class CustomGameControl : FrontEndControlBase
	{
		/// <summary>
		/// Research-cost multipliers in the same order as the research-rate combo box entries, so a
		/// combo index reads its value straight from this array. The entry at index 0 is 0 and is
		/// labelled random in its comment.
		/// </summary>
		static float[]      techCostModifiers =
	    {
            0,          // on, but random
            1,          // normal
            (float)0.5,   // low
            0.666667f,   // medium-low
            (float)0.8,   // medium
            (float)1.25,  // medium-high
            1.5f,       // high

            2,          // extreme
            2.5f,        // crazy
            3.3333f,     // very crazy
            5,			   // completely crazy
            10,     // ridiculous
        };

		/// <summary>
		/// The players being configured, in display order. A null faction on a player means its
		/// faction will be chosen at random when OK is pressed.
		/// </summary>
		List<NewPlayer> players = new List<NewPlayer>();
		/// <summary>
		/// One flag per entry of Faction.Factions, by the same index. True means the faction is
		/// held by a player or cannot be handed out, so the pickers skip it.
		/// </summary>
		bool[] used;
		/// <summary>
		/// Symbol sets reserved for factions that ask for a fixed symbol, indexed by symbol-set
		/// number. A null slot means that number is not reserved.
		/// </summary>
		PlayerSymbolSet[] reservedSymbols;
		/// <summary>
		/// Layout descriptor shared by every PlayerLine row.
		/// </summary>
		PanelDescriptor playerLinePD;
		/// <summary>
		/// The player whose details are shown on the right. Its row is found by its index in
		/// players.
		/// </summary>
		NewPlayer selectedPlayer;

        /// <summary>
        /// Decides which screen OK moves to, and whether the rows get AI and human buttons.
        /// </summary>
        Game.GameType gameType;

        // controls views
        ImageButton backButton;
		ImageButton okButton;
		ImageButton randomButton;
		MapControl mapControl;
        DescriptorScrollPanel playerPanel;
		NumericUpDown numPlayersBox;
        NumericUpDown turnLimitBox;
        ComboBox difficultyBox;
        ComboBox techRateBox;
        ImageTickBox multiPlayerBox;
		ImageTickBox forceNormalTickBox;
		AlienHeadViewer headViewer;
	    DescriptorScrollPanel abilitiesArea;
	    DescriptorScrollPanel vpArea;
	    ScrollableTextPanel descriptionArea;

        /// <summary>
        /// The order matters here. The used flags and the reserved symbols must exist before
        /// FillPlayerPanel assigns factions, and players[0] must exist before the head viewer reads
        /// its race.
        /// </summary>
        public CustomGameControl(ArmadaFullScreenControl fs, Game.GameType gt): base("CustomGame", StringDB.LOC[57], fs)
		{
			gameType = gt;

			// Dormant factions start out marked as taken, so no picker ever offers them.
			used = new bool[Faction.Factions.Count];
        
			int			x;
			for (x = 0; x < Faction.Factions.Count; x++)
			{
				Faction	f = Faction.Factions[x];

				if (f.StartDormant)
					used[x] = true;
			}

			InitSymbols();

			playerLinePD = PanelDescriptor.GetDescriptor("FactionListPanel\\PlayerSelectionLine");

			this.SuspendLayout();

            okButton = Descriptor.CreateButton("OKButton");
			okButton.Location = Descriptor.GetPoint("OkButtonPos");
			okButton.ToolTipText = StringDB.LOC[58];
			okButton.Click += new System.EventHandler(okButton_Click);
			Controls.Add(okButton);

            backButton = Descriptor.CreateButton("BackButton");
			backButton.Location = Descriptor.GetPoint("BackButtonPos");
			backButton.ToolTipText = StringDB.LOC[59];
			backButton.Click += new System.EventHandler(backButton_Click);
			Controls.Add(backButton);

			CommonUI.TextStyle	style = Descriptor.GetTextStyle("BoxStyle");
			CommonUI.ColorSet	color = Descriptor.GetColor("BoxColor");

			// The saved player count must lie within Minimum and Maximum, because NumericUpDown
			// throws when Value is set outside that range. This is why both limits are set first.
			numPlayersBox = new NumericUpDown();
			numPlayersBox.Bounds = Descriptor.GetArea("NumPlayersBox");
			numPlayersBox.Font = style.font;
			numPlayersBox.ForeColor = style.color;
			numPlayersBox.BackColor = color.color;
			numPlayersBox.BorderStyle = BorderStyle.FixedSingle;
			numPlayersBox.Maximum = Faction.MaxFactions;
			numPlayersBox.Minimum = 2;
			numPlayersBox.Value = Properties.Settings.Default.CGNumPlayers;
			Controls.Add(numPlayersBox);

            turnLimitBox = new NumericUpDown();
            turnLimitBox.Bounds = Descriptor.GetArea("TurnLimitBox");
			turnLimitBox.Font = style.font;
			turnLimitBox.ForeColor = style.color;
			turnLimitBox.BackColor = color.color;
			turnLimitBox.BorderStyle = BorderStyle.FixedSingle;
            turnLimitBox.Maximum = 1000000;
            turnLimitBox.Minimum = 10;
			turnLimitBox.Value = Properties.Settings.Default.CGTunrLimit;
			Controls.Add(turnLimitBox);

            difficultyBox = new ComboBox();
            difficultyBox.Bounds = Descriptor.GetArea("DifficultyBox");
			difficultyBox.Font = style.font;
			difficultyBox.ForeColor = style.color;
			difficultyBox.BackColor = color.color;
			difficultyBox.FlatStyle = FlatStyle.Flat;
			FillDifficultyBox(difficultyBox);
			Controls.Add(difficultyBox);

			techRateBox = new ComboBox();
			techRateBox.Bounds = Descriptor.GetArea("ResearchRateBox");
			techRateBox.Font = style.font;
			techRateBox.ForeColor = style.color;
			techRateBox.BackColor = color.color;
			techRateBox.FlatStyle = FlatStyle.Flat;
			FillTechRateBox(techRateBox);
			Controls.Add(techRateBox);

            multiPlayerBox = Descriptor.CreateTickBox("MulitplayerTickBox");
			multiPlayerBox.Location = Descriptor.GetPoint("MultiplayerTickBoxPos");
			multiPlayerBox.ToolTipText = StringDB.LOC[60];
			// The initial state comes from the scenario screen's game type, so it is ticked only
			// for hot-seat games.
			multiPlayerBox.Selected = (SelectScenarioControl.GameType == Game.GameType.HotSeat);
			Controls.Add(multiPlayerBox);

			forceNormalTickBox = Descriptor.CreateTickBox("ForceNormalTickBox");
			forceNormalTickBox.Location = Descriptor.GetPoint("ForceNormalTickBoxPos");
			forceNormalTickBox.ToolTipText = StringDB.LOC[2054];
			forceNormalTickBox.Selected = Properties.Settings.Default.CGForceNormalHomeWorlds;
			Controls.Add(forceNormalTickBox);

			randomButton = Descriptor.CreateButton("RandomButton");
			randomButton.Location = Descriptor.GetPoint("RandomButtonPos");
			randomButton.ToolTipText = StringDB.LOC[1741];
			randomButton.Click += new EventHandler(randomButton_Click);
			Controls.Add(randomButton);

			mapControl = new MapControl();
			mapControl.Location = Descriptor.GetPoint("MapPanelPos");
			Controls.Add(mapControl);

            playerPanel = new DescriptorScrollPanel("FactionListPanel");
			playerPanel.Location = Descriptor.GetArea("FactionListPanelArea").Location;
			playerPanel.Size = Descriptor.GetArea("FactionListPanelArea").Size;
			FillPlayerPanel();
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

			// These handlers are attached only after the initial values are set, so loading the
			// saved settings does not fire numPlayersBox_ValueChanged or the toggles.
			numPlayersBox.ValueChanged += new EventHandler(numPlayersBox_ValueChanged);
			multiPlayerBox.Click += new EventHandler(multiPlayerBox_Click);
			playerPanel.MouseClick += new MouseEventHandler(playerPanel_MouseClick);
            forceNormalTickBox.Click += new EventHandler(forceNormalTickBox_Click);

            ResumeLayout();

            // Shows the details for the first player without selecting its row.
            SetPlayerDetails(players[0]);
		}

        /// <summary>
        /// The click flips the tick box's state here in the handler.
        /// </summary>
        private void forceNormalTickBox_Click(object sender, EventArgs e)
        {
	        forceNormalTickBox.Selected = !forceNormalTickBox.Selected;
        }

	    /// <summary>
	    /// Fills the box with four difficulty names. A saved index of 4 or more falls back to index
	    /// 1.
	    /// </summary>
	    public static void FillDifficultyBox(ComboBox db)
		{
			db.Items.Add(StringDB.LOC[43]);
			db.Items.Add(StringDB.LOC[44]);
			db.Items.Add(StringDB.LOC[45]);
			db.Items.Add(StringDB.LOC[46]);

			if (Properties.Settings.Default.CGDifficulty < db.Items.Count)
				db.SelectedIndex = Properties.Settings.Default.CGDifficulty;
			else
				db.SelectedIndex = 1;
		}

		/// <summary>
		/// Adds one label per entry of techCostModifiers and selects the entry closest to the saved
		/// multiplier. For example, a saved 0.7 gives differences of 0.2 to 0.5, 0.033 to 0.666667
		/// and 0.1 to 0.8, so index 3 is chosen.
		/// </summary>
		public static void FillTechRateBox(ComboBox tr)
		{
			for(int i = 0; i < techCostModifiers.Length; i++)
			{
			    tr.Items.Add(StringDB.LOC[1716 + i]);
			}

			float CheckModifier = Properties.Settings.Default.TechCostModifier;

			// Find which index to use
			int selectedIndex = 0;
			float leastDifference = float.MaxValue;
			for(int i = 0; i < techCostModifiers.Length; i++)
			{
			    float		difference = Math.Abs(techCostModifiers[i] - CheckModifier);

			    // The strict comparison means that on a tie, the earlier index wins.
			    if (difference < leastDifference)
			    {
			        leastDifference = difference;
			        selectedIndex = i;
                }
            }

			//Apply coresponding index to selectedIndex
			tr.SelectedIndex = selectedIndex;
		}

		/// <summary>
		/// A left click on a row selects that row's player. Clicks that are not over a PlayerLine
		/// are ignored.
		/// </summary>
		void playerPanel_MouseClick(object sender, MouseEventArgs e)
		{
			if( e.Button == MouseButtons.Left)
			{
                PlayerLine      pl = playerPanel.ItemUnderMouse as PlayerLine;

				if (pl != null)
					SetSelectedPlayer(pl.player);
			}
		}

		private void backButton_Click(object sender, EventArgs e)
		{
			FSControl.GotoNextScreen(true);
		}
                
		/// <summary>
		/// Random players must receive real factions before any of the next screens see the players
		/// list. The same list object is passed to the PBEM and LAN screens.
		/// </summary>
		private void okButton_Click(object sender, EventArgs e)
		{
			SaveSettings();
			CreateRandomFactions();
			FrontEndBackground		background = new FrontEndBackground();

			SelectPBEMPlayers	pbp;
            CampaignLoadingScreen   cls;
            HostLANGame       hlg;

			switch(gameType)
			{
				// Single-player, hot-seat and any other type go straight to the loading screen,
				// which calls LoadGame.
				default:
	                cls = new CampaignLoadingScreen(
                        "CampaignLoadingScreen",
                        background,
                        new LoadingScreenLoader(LoadGame));

                    background.AddCenteredControl(cls);

					FSControl.GotoScreen(background, false);
					break;

				case Game.GameType.PBEM:
					pbp = new SelectPBEMPlayers(background, players, new LoadingScreenLoader(LoadGame));
					background.AddCenteredControl(pbp);

					// Points the background back at this screen's owner, for when the PBEM or LAN
					// screen moves on.
					background.NextScreen = FSControl;

					FSControl.GotoScreen(background, false);
					break;

				// The LAN host also receives CreateGame directly, so it can build the game itself.
				case Game.GameType.LAN:
                    Size mapSize = mapControl.GetMapSize();
                    string description = string.Format(StringDB.LOC[1896], mapSize.Width, mapSize.Height);

                    hlg = new HostLANGame(background, players,
                        new LoadingScreenLoader(LoadGame),
                        description,
                        new CreateGameDelegate(CreateGame),
                        false);

					background.AddCenteredControl(hlg);

					background.NextScreen = FSControl;

					FSControl.GotoScreen(background, false);
					break;
			}
		}

		/// <summary>
		/// Clamps the value, then resizes players to match it. Shrinking from 5 to 3 releases the
		/// factions and symbols of players 3 and 4 and keeps players 0 to 2. Growing adds AI
		/// players, each with the first free faction. The rows are rebuilt in both cases.
		/// </summary>
		private void numPlayersBox_ValueChanged(object sender, EventArgs e)
		{
			if (numPlayersBox.Value > numPlayersBox.Maximum)
				numPlayersBox.Value = numPlayersBox.Maximum;

			if (numPlayersBox.Value < numPlayersBox.Minimum)
				numPlayersBox.Value = numPlayersBox.Minimum;
    
			if (numPlayersBox.Value < players.Count)
			{
				int			i = (int)numPlayersBox.Value;
				int			j;

				// Random players hold no faction and no symbol of their own, so only players with
				// a faction are released.
				for (j = i; j < players.Count; j++)
				{
					Faction		f = players[j].faction;

					if (f != null)
						SetFactionUnused(f, players[j].SymbolSet.Index);
				}

				List<NewPlayer>	newPlayers = new List<NewPlayer>();
               
				for (int k = 0; k < (int)numPlayersBox.Value; k++)
					newPlayers.Add(players[k]);

				players = newPlayers;

				// This clears the selection if the selected player was removed. Its row no longer
				// exists, so SetSelectedPlayer finds no index and skips it.
				if (selectedPlayer != null && !players.Contains(selectedPlayer))
					SetSelectedPlayer(null);

				// make the first player human if there are no more human players
				EnsureHumanPlayer();
			}
			else
			{
				// This runs when growing or when the count is unchanged. With no change, the count
				// is 0 and nothing is added.
				int			count = (int)numPlayersBox.Value - players.Count;

				for (int i = 0; i < count; i++)
					AddNewPlayer();
			}
            RecreatePlayerList();
		}

		/// <summary>
		/// Flips the multiplayer tick, then leaves only the first human row human and turns every
		/// later human row to AI, whichever way the tick went.
		/// </summary>
		private void multiPlayerBox_Click(object sender, EventArgs e)
		{
			multiPlayerBox.Selected = !multiPlayerBox.Selected;

			int		count = 0;

            foreach (PlayerLine pl in playerPanel.ItemList)
	        {
                if (!pl.player.aiPlayer)
                {
					if (count == 0)
						count++;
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
		/// Moves this row's player to the previous choice in the pseudo-index space: the real
		/// factions first, then one generic slot per race. For example, with 10 factions and 5
		/// races, a player on faction 0 wraps to slot 14, which is a generic faction of race 4.
		/// </summary>
		void previousFaction_Click(object sender, EventArgs e)
		{
			// The total count of pseudo-indexes, real factions plus one generic slot per race.
			int		factionCount = Faction.Factions.Count + Race.Races.Count;

	        IViewableListItem item = playerPanel.ItemList.Find(delegate(IViewableListItem x) { return (x as PlayerLine).previousFaction == sender; });
		    PlayerLine	pl = item as PlayerLine;

			if (pl.player.faction == null)
				return;
            
			Faction		newFac = null;
			// The old faction stays marked as used while the search runs, so the search can never
			// pick it again.
			int			index = GetFactionPseudoIndex(pl.player.faction);

			index--;

			if (index < 0)
				index = factionCount - 1;

			// first search the factions
			if (index < Faction.Factions.Count)
			{
				// Walks down to the nearest faction not yet taken. If every earlier faction is
				// taken, index ends at -1 and the code falls through to the race slots.
				while (index >= 0)
				{
					if (!used[index])
					{
						newFac = Faction.Factions[index];
						used[index] = true;
						break;
					}
					index--;
				}
			}

			if (newFac == null)
			{
				// When the downward walk runs past faction 0, it wraps to the last race's generic
				// slot.
				if (index < 0)
					index = Faction.Factions.Count + Race.Races.Count - 1;
                
				Race	r = Race.Races[index - Faction.Factions.Count];

				newFac = CreateGenericFactionForRace(r);
			}

			// The old faction and its symbol are freed only after the new one is claimed.
			if (pl.player.faction != null)
				SetFactionUnused(pl.player.faction, pl.player.SymbolSet.Index);

			SetPlayerToFaction(pl.player, newFac);

			playerPanel.ItemListChanged();

			SetSelectedPlayer(pl.player);
		}

		/// <summary>
		/// This is the mirror of previousFaction_Click. It walks up through the free real factions.
		/// Once it runs past the last one, index equals Faction.Factions.Count, which selects the
		/// generic faction of race 0.
		/// </summary>
		void nextFaction_Click(object sender, EventArgs e)
		{
			int		factionCount = Faction.Factions.Count + Race.Races.Count;

			IViewableListItem item = playerPanel.ItemList.Find(delegate(IViewableListItem x) { return (x as PlayerLine).nextFaction == sender; });
			PlayerLine	pl = item as PlayerLine;

			if (pl.player.faction == null)
				return;
            
			Faction		newFac = null;
			int			index = GetFactionPseudoIndex(pl.player.faction);

			// From the last race slot, the index wraps back to faction 0.
			index++;

			if (index == factionCount)
				index = 0;

			// first search the factions
			if (index < Faction.Factions.Count)
			{
				while (index < Faction.Factions.Count)
				{
					if (!used[index])
					{
						newFac = Faction.Factions[index];
						used[index] = true;
						break;
					}
					index++;
				}
			}

			if (newFac == null)
			{
				Race	r = Race.Races[index - Faction.Factions.Count];

				newFac = CreateGenericFactionForRace(r);
			}

			SetFactionUnused(pl.player.faction, pl.player.SymbolSet.Index);

			SetPlayerToFaction(pl.player, newFac);

			playerPanel.ItemListChanged();

			SetSelectedPlayer(pl.player);
		}
            
		/// <summary>
		/// The human button is visible when the player is human. Clicking it hands the player to
		/// the AI. Without the multiplayer tick, the click is refused if this is the only human.
		/// </summary>
		void humanControl_Click(object sender, EventArgs e)
		{
			if (!multiPlayerBox.Selected)
			{
				int		humanCount = 0;

				foreach (NewPlayer np in players)
				{
					if (!np.aiPlayer)
						humanCount++;
				}

				if (humanCount == 1)
					return;
			}

            // The row is found by matching the clicked button against each row's humanControl.
            IViewableListItem item = playerPanel.ItemList.Find(delegate(IViewableListItem x) { return (x as PlayerLine).humanControl == sender; });
            PlayerLine  pl = item as PlayerLine;

            pl.player.aiPlayer = true;

            pl.ControlChanged();
			playerPanel.ItemListChanged();

            SetSelectedPlayer(pl.player);
		}
		
		/// <summary>
		/// The AI button is visible when the player is AI. Clicking it makes the player human.
		/// Without the multiplayer tick, every other human is turned back to AI, so only one human
		/// remains.
		/// </summary>
		void aiControl_Click(object sender, EventArgs e)
		{
            IViewableListItem item = playerPanel.ItemList.Find(delegate(IViewableListItem x) { return (x as PlayerLine).aiControl == sender; });
            PlayerLine  pl = item as PlayerLine;

            pl.player.aiPlayer = false;

            pl.ControlChanged();

			if (!multiPlayerBox.Selected)
			{
				foreach (NewPlayer np in players)
				{
					if (!np.aiPlayer && np != pl.player)
					{
						np.aiPlayer = true;

                        // Row index equals player index, because RecreatePlayerList builds the
                        // rows in players order.
                        int			i = players.IndexOf(np);
                        PlayerLine	npl = playerPanel.ItemList[i] as PlayerLine;

						npl.ControlChanged();
					}
				}
			}

			playerPanel.ItemListChanged();

			SetSelectedPlayer(pl.player);
			headViewer.NextAnimation = AlienHeadViewer.Animations.Select;
		}

		/// <summary>
		/// The random-off button is shown while the player is random. Clicking it gives the player
		/// the first free faction.
		/// </summary>
		void randomOff_Click(object sender, EventArgs e)
		{
            IViewableListItem item = playerPanel.ItemList.Find(delegate(IViewableListItem x) { return (x as PlayerLine).randomOff == sender; });
			PlayerLine	pl = item as PlayerLine;

			if (pl.player.faction == null)
				SetPlayerToFirstFreeFaction(pl.player);

			playerPanel.ItemListChanged();

			pl.ControlChanged();

			SetSelectedPlayer(pl.player);
		}

		/// <summary>
		/// Makes the player random: its faction and symbol are released and its faction is set to
		/// null.
		/// </summary>
		void randomOn_Click(object sender, EventArgs e)
		{
		    IViewableListItem item = playerPanel.ItemList.Find(delegate(IViewableListItem x) { return (x as PlayerLine).randomOn == sender; });
			PlayerLine	pl = item as PlayerLine;

			if (pl.player.faction != null)
				SetFactionUnused(pl.player.faction, pl.player.SymbolSet.Index);

			SetPlayerToFaction(pl.player, null);

			playerPanel.ItemListChanged();

			pl.ControlChanged();

			SetSelectedPlayer(pl.player);
		}

		/// <summary>
		/// Makes every AI player random and leaves human players' factions alone. The rows are then
		/// rebuilt.
		/// </summary>
		void randomButton_Click(object sender, EventArgs e)
		{
			// remove the factions from any artificial players
			for (int i = 0; i < players.Count; i++)
			{
				if (players[i].aiPlayer)
				{
					if (players[i].faction != null)
						SetFactionUnused(players[i].faction, players[i].SymbolSet.Index);
					
					SetPlayerToFaction(players[i], null);
				}
			}

            // The selected row is looked up by index before the rebuild, because the rebuild
            // creates new rows that are all unselected.
            int index = playerPanel.ItemList.FindIndex(delegate(IViewableListItem x) { return (x as PlayerLine).Selected; });
            RecreatePlayerList();
            if (index != -1)
            {
                SetSelectedPlayer((playerPanel.ItemList[index] as PlayerLine).player);
            }

		}

		/// <summary>
		/// Draws the static field labels straight onto the control, at the points given by the
		/// descriptor.
		/// </summary>
		protected override void OnPaint(PaintEventArgs e)
		{
			Point			p;

			base.OnPaint(e);
			Graphics		g = e.Graphics;

			CommonUI.TextStyle	labelstyle = Descriptor.GetTextStyle("LabelStyle");

            p = Descriptor.GetPoint("NumPlayersLabelPos");
			g.DrawString(StringDB.LOC[61], labelstyle.font, labelstyle.brush, p);

            Rectangle rect = Descriptor.GetArea("ForceNormalLabelArea");
            g.DrawString(StringDB.LOC[2053], labelstyle.font, labelstyle.brush, rect);

            p = Descriptor.GetPoint("TurnLimitLabelPos");
			g.DrawString(StringDB.LOC[63], labelstyle.font, labelstyle.brush, p);

			p = Descriptor.GetPoint("DifficultyLabelPos");
			g.DrawString(StringDB.LOC[48], labelstyle.font, labelstyle.brush, p);

            p = Descriptor.GetPoint("ResearchRateLabelPos");
			g.DrawString(StringDB.LOC[64], labelstyle.font, labelstyle.brush, p);

			p = Descriptor.GetPoint("DescriptionLabelPos");
			g.DrawString(StringDB.LOC[65], labelstyle.font, labelstyle.brush, p);

			p = Descriptor.GetPoint("AbilitiesLabelPos");
			g.DrawString(StringDB.LOC[66], labelstyle.font, labelstyle.brush, p);

			p = Descriptor.GetPoint("VPLabelPos");
			g.DrawString(StringDB.LOC[67], labelstyle.font, labelstyle.brush, p);
		}
                    
        /// <summary>
        /// Creates one AI player per unit of the player count, then makes player 0 the human.
        /// </summary>
        private void FillPlayerPanel()
        {
			for (int i = 0; i < numPlayersBox.Value; i++)
				AddNewPlayer();

            // make the player 0 human
			players[0].aiPlayer = false;
			RecreatePlayerList();
        }

		private void AddNewPlayer()
		{
			NewPlayer	np = new NewPlayer();
			np.aiPlayer = true;
			players.Add(np);

			SetPlayerToFirstFreeFaction(np);
        }

		/// <summary>
		/// Gives np the lowest-indexed faction that is not taken and marks it as taken. If every
		/// faction is taken, np gets a generic faction for the race that is used least by the
		/// existing generic factions.
		/// </summary>
		void SetPlayerToFirstFreeFaction(NewPlayer np)
		{
			int		temp = 0;

			while (temp < used.Length && used[temp])
				temp++;

			Faction		newFac = null;

			if (temp == used.Length)
			{
				// create a generic faction
				int[]		raceCount = new int[Race.Races.Count];
            
				foreach (NewPlayer n in players)
				{
					// Checks that no player holds a frozen-start faction.
					Debug.Assert(!(n.faction != null && n.faction.StartFrozen));

					// Players whose faction is not in Faction.Factions hold generic factions. They
					// are counted per race.
					if (n.faction != null && !Faction.Factions.Contains(n.faction))
						raceCount[n.faction.Race.Index]++;
				}

				// The per-race counts serve as the key for AIUtils.FindBestMin.
				Race		bestRace = AIUtils.FindBestMin(Race.Races, delegate(Race r) { return raceCount[r.Index]; });
				newFac = CreateGenericFactionForRace(bestRace);
			}
			else
			{
				newFac = Faction.Factions[temp];
				used[temp] = true;
			}

			SetPlayerToFaction(np, newFac);
		}

        /// <summary>
        /// Replaces every row with a new PlayerLine and hooks the buttons on each new row. The
        /// third argument is always true, so every row has faction and random buttons. The local
        /// forCustom becomes showControlButtons, so AI and human buttons exist only for
        /// single-player and hot-seat games.
        /// </summary>
        private void RecreatePlayerList()
        {
            bool forCustom = gameType == Game.GameType.SinglePlayer || gameType == Game.GameType.HotSeat;

            List<IViewableListItem> pLines = new List<IViewableListItem>();

            foreach (NewPlayer player in players)
            {
				PlayerLine	pl = new PlayerLine(playerLinePD, player, true, forCustom);
                pLines.Add(pl);
				// The AI and human buttons are null when they were not created, either for PBEM or
				// LAN, or for frozen or dormant factions.
				if (pl.aiControl != null)
					pl.aiControl.Click += new EventHandler(aiControl_Click);
                if (pl.humanControl != null)
                    pl.humanControl.Click += new EventHandler(humanControl_Click);
                pl.nextFaction.Click += new EventHandler(nextFaction_Click);
                pl.previousFaction.Click += new EventHandler(previousFaction_Click);
                pl.randomOn.Click += new EventHandler(randomOn_Click);
                pl.randomOff.Click += new EventHandler(randomOff_Click);
            }

            playerPanel.ItemList = pLines;
        }

		/// <summary>
		/// Clears every symbol set marked as used, then reserves the fixed symbol of each faction
		/// that asks for one. This stops SetPlayerToFaction from handing that symbol to anyone
		/// else.
		/// </summary>
		void InitSymbols()
		{
			PlayerSymbolSet.ResetUsedSymbols();

			// Has room for symbol-set numbers 0 to 121. A faction's SymbolSet must fall in that
			// range.
			reservedSymbols = new PlayerSymbolSet[122];
            
			foreach (Faction f in Faction.Factions)
			{
				// Create a Symbol Set for every faction that wants a specific symbol so that nobody else can get them
				if (f.SymbolSet != -1)
					reservedSymbols[f.SymbolSet] = new PlayerSymbolSet(f.SymbolSet, f.Race);
			}
		}

	    /// <summary>
	    /// Builds the NewGame from the screen's values and the players, adds the rebel factions,
	    /// and generates the map. It returns null when the map control produces no map. Every
	    /// player must already hold a faction, because f.RebelFactionName is read for each one.
	    /// </summary>
	    NewGame CreateNewGameData()
		{
			NewGame		ng = new NewGame();

			ng.GameName = SelectScenarioControl.GameName;
			ng.GameType = SelectScenarioControl.GameType;

            int humanCount = 0;
            foreach (NewPlayer np in players)
            {
                if (!np.aiPlayer)
                    humanCount++;
            }

			ng.GameType = SelectScenarioControl.GameType;
	        ng.GameName = SelectScenarioControl.GameName;

			ng.TurnLimit = (int)turnLimitBox.Value;
			ng.Difficulty = (Game.Difficulty)(difficultyBox.SelectedIndex);
			// A research-rate entry must be selected, since SelectedIndex indexes the array
			// directly.
			ng.TechCostModifier = techCostModifiers[techRateBox.SelectedIndex];

			ng.forceNormalHomePlanets = forceNormalTickBox.Selected;

			// add the players with factions to the game
			foreach (NewPlayer np in players)
				ng.players.Add(np);

			// add rebel factions to the game
			List<Faction>		rebelFactions = new List<Faction>();

			// Collects each distinct rebel faction named by a player's faction, unless some player
			// already plays that faction.
			foreach (NewPlayer np in ng.players)
			{
				Faction			f = np.faction;

				if (!string.IsNullOrEmpty(f.RebelFactionName))
				{
					Faction			rf = Faction.FindFactionByName(f.RebelFactionName);

					Debug.Assert(rf != null);

					if (rf != null && !rebelFactions.Contains(rf) && ng.players.Exists(delegate(NewPlayer x) { return x.faction == rf; }) == false)
						rebelFactions.Add(rf);
				}
			}

			// we might want to add colonies of those rebel factions on the map,
			//  but there aren't that many rebel factions at the moment, so skip this for now

			foreach (Faction rf in rebelFactions)
			{
				// Each rebel faction joins the game as an AI player with no starting money.
				NewPlayer		np = new NewPlayer();
				np.aiPlayer = true;
				np.startMoney = 0;
				np.faction = rf;

				ng.players.Add(np);
			}

			// CreateMap fills ng.sMap. A null map makes this method return null, so CreateGame
			// reports failure.
			mapControl.CreateMap(ng);

			if (ng.sMap == null)
				return null;

			return ng;
		}

		/// <summary>
		/// Assigning null makes the player random and leaves its money and symbol untouched.
		/// Otherwise the player takes the faction's starting cash, plus either the faction's
		/// reserved symbol or the first unused symbol set.
		/// </summary>
		void SetPlayerToFaction(NewPlayer np, Faction newFac)
		{
			np.faction = newFac;

			if (newFac != null)
			{
				np.startMoney = newFac.StartingCash;

				// This is the path for a faction with no fixed symbol, or one whose reserved slot
				// is empty.
				if (newFac.SymbolSet == -1 || reservedSymbols[newFac.SymbolSet] == null)
				{
					// find a new symbol set
					int		symbolIndex = PlayerSymbolSet.GetFirstUnusedIndex();

					if (symbolIndex != -1)
						np.SymbolSet = new PlayerSymbolSet(symbolIndex, newFac.Race);
					else
						reservedSymbols[np.SymbolSet.Index] = null;
				}
				else
				{
					// find the one this faction wants
					np.SymbolSet = reservedSymbols[newFac.SymbolSet];
				}
			}
		}

		/// <summary>
		/// Frees a real faction for the pickers again. Generic factions are not in the list, so
		/// they are skipped. The symbol set goes back to the shared pool only if it is not a
		/// reserved one.
		/// </summary>
		void SetFactionUnused(Faction fac, int symSet)
		{
			if (Faction.Factions.Contains(fac))
			{
				int			index = Faction.Factions.IndexOf(fac);
				used[index] = false;
			}

			if (reservedSymbols[symSet] == null)
				PlayerSymbolSet.SetUnused(symSet);
		}

		/// <summary>
		/// Creates a generic faction for race r whose FullName no player already has. It starts at
		/// two colonies and adds one each time the name is taken. For example, if another player
		/// holds the two-colony version, this returns the three-colony one.
		/// </summary>
		Faction CreateGenericFactionForRace(Race r)
		{
			// try factions with two colonies at first
			int			colS = 2;
			Faction		newFac;

			while (true)
			{
				newFac = Faction.CreateGenericFaction(r, colS);

				// make sure nobody else already has the faction
				if (!players.Exists(delegate(NewPlayer x) { return x.faction != null && x.faction.FullName == newFac.FullName; }))
					break;

				// if this is taken (i.e. both the regular and emperor faction),
				//  do it again with one more homeworld
				colS++;
			}

			return newFac;
		}

		/// <summary>
		/// Maps a real faction to its index in Faction.Factions, and a generic faction to
		/// Faction.Factions.Count plus its race index. These are the positions that the next and
		/// previous buttons step through.
		/// </summary>
		int GetFactionPseudoIndex(Faction faction)
		{
			bool			isFaction = Faction.Factions.Contains(faction);
			int				index;

			if (isFaction)
				index = Faction.Factions.IndexOf(faction);
			else
				index = faction.Race.Index + Faction.Factions.Count;
            
			return index;
		}

        /// <summary>
        /// Fills the head viewer, description, abilities and victory-point panels for np's faction.
        /// A random player blanks all of them.
        /// </summary>
        private void SetPlayerDetails(NewPlayer np)
        {
            Faction faction = np.faction;
            if (faction == null)
            {
                headViewer.Blanked = true;
                descriptionArea.SetText("");
                abilitiesArea.ItemList = new List<IViewableListItem>();
                vpArea.ItemList = new List<IViewableListItem>();
				return;
            }
			headViewer.Race = faction.Race;
            headViewer.Blanked = false;

            // The population shown is the total of the start colonies' TotalPopulation plus each
            // start fleet's GetPopulation. The ship count is the sum of NumShips over the fleets.
            int pCount = 0;
            int fleetCount = 0;

            foreach (Faction.StartColony sc in faction.Colonies)
                pCount += sc.TotalPopulation;

            foreach (Faction.StartFleet sf in faction.Fleets)
            {
                pCount += sf.GetPopulation();
                fleetCount += sf.NumShips;
            }

            // Each figure is appended after its localized label and closed with a bold end tag.
            // The cash is formatted with thousands separators.
            string descString = StringDB.LOC[68] + string.Format("{0:N0}", faction.StartingCash) + "</B>";

            descString += StringDB.LOC[69] + pCount + "</B>";
            descString += StringDB.LOC[70] + fleetCount + "</B>";
			descString += "\n  " + StringDB.LOC[1746] + "  <B>" + CoreGame.Star.PlanetType.GetBestTypeForHabitat(faction.Race.Habitat).ScreenName + "</B>";

            // One more localized note is appended when the faction has no home planet.
            if (!faction.HomePlanet)
                descString += StringDB.LOC[71];
            descriptionArea.SetText((faction.Description + descString));

            PanelDescriptor abilitiesPd = PanelDescriptor.GetDescriptor(abilitiesArea.DescriptorName + "\\Item");

            List<IViewableListItem> listItems = new List<IViewableListItem>();

            foreach (Capability cap in faction.Capabilities)
            {
                listItems.Add(new CapabilityViewer(abilitiesPd, cap));
            }

            abilitiesArea.ItemList = listItems;

            PanelDescriptor vpPd = PanelDescriptor.GetDescriptor(vpArea.DescriptorName + "\\Item");

            List<IViewableListItem> victoryPoints = new List<IViewableListItem>();

            foreach (VictoryPoints vp in faction.VictoryPointList)
            {
                VictoryPointsViewer vpv = new VictoryPointsViewer(vpPd, vp, false);
                victoryPoints.Add(vpv);
            }
            vpArea.ItemList = victoryPoints;
        }

        /// <summary>
        /// Unselects the previous player's row if that player is still in the list, then selects
        /// np's row and shows its details. Passing null only clears the selection. This must run
        /// after any list rebuild, because rows are found by player index.
        /// </summary>
        private void SetSelectedPlayer(NewPlayer np)
        {
			if (selectedPlayer != null)
            {
                int x = players.IndexOf(selectedPlayer);
                if (x != -1)
                {
                    PlayerLine lastPl = playerPanel.ItemList[x] as PlayerLine;
                    lastPl.Selected = false;
                }
            }
            selectedPlayer = np;
			if (np != null)
			{
                int x = players.IndexOf(selectedPlayer);
				PlayerLine	pl = playerPanel.ItemList[x] as PlayerLine;
				pl.Selected = true;
				SetPlayerDetails(np);
			}
			playerPanel.ItemListChanged();
		}

		/// <summary>
		/// If no player is human, player 0 is made human.
		/// </summary>
		void EnsureHumanPlayer()
		{
			// make sure we have at least one human player
			foreach (NewPlayer np in players)
			{
				if (!np.aiPlayer)
					return;
			}
            
			players[0].aiPlayer = false;
		}

		/// <summary>
		/// Loader callback run by the loading screen. The campaign data is prepared first, and the
		/// game is built and started on success. On failure, an error is shown and the screen
		/// returns.
		/// </summary>
		void LoadGame(LoadingScreen ls)
		{
			DataManager.OnLoadCampaign();

			bool		gameCreated = CreateGame();

			Armada.Form.TickProgress(10);

			if (gameCreated)
			{
				TransitionToStarMap();
				Game.BeginGame();
			}
			else
			{
				ErrorAndReturn(StringDB.LOC[73]);
			}
		}
        /// <summary>
        /// Any exception thrown while building the NewGame or creating the game is swallowed and
        /// reported as false. The LAN host calls this same method.
        /// </summary>
        private bool CreateGame()
        {
            bool returnValue = false;

            try
            {
                NewGame ng = CreateNewGameData();
                if (ng != null)
                {
                    returnValue = Game.CreateGame(ng);
                }
            }
            catch { }

            return returnValue;
        }
        
        /// <summary>
        /// Stores the multiplier value, not the combo index. FillTechRateBox later maps the value
        /// back to the nearest entry.
        /// </summary>
        void SaveSettings()
		{
			Properties.Settings.Default.CGNumPlayers = (int)numPlayersBox.Value;
			Properties.Settings.Default.CGMultiplayer = multiPlayerBox.Selected;
			Properties.Settings.Default.CGDifficulty = difficultyBox.SelectedIndex;
            Properties.Settings.Default.CGTunrLimit = (int)turnLimitBox.Value;
			Properties.Settings.Default.TechCostModifier = techCostModifiers[techRateBox.SelectedIndex];

			Properties.Settings.Default.CGForceNormalHomeWorlds = forceNormalTickBox.Selected;

			mapControl.SaveSettings();
		}

		/// <summary>
		/// Resolves each random player to a concrete faction. First, every faction that is not
		/// generic or has no colonies is marked as taken, so only untaken generic factions with
		/// colonies stay in the pool.
		/// </summary>
		void CreateRandomFactions()
		{
			// find the original, emperor factions, if any
			int			availableFactions = 0;

			// availableFactions ends up as the number of flags still false.
			for (int i = 0; i < used.Length; i++)
			{
				// don't use the generic, or unused emperors factions
				if (!Faction.Factions[i].Generic || Faction.Factions[i].Colonies.Count == 0)
					used[i] = true;

				// count the factions that are still available for random choice
				if (!used[i])
					availableFactions++;
			}
            
			// go through each race and find out which emperor or original faction are usable
			List<Faction>	availableEmperorsOriginal = new List<Faction>();

			// For each race, this keeps the first generic faction in Faction.Factions that has
			// colonies. It is the fallback list used once the pool is empty.
			foreach (Race r in Race.Races)
			{
				Faction facObject = Faction.Factions.Find(delegate(Faction f) { return f.Race == r && f.Generic; });

				// don't use unused generic factions (with no planets or only very little)
				if (facObject != null && facObject.Colonies.Count != 0)
				{
					// index here doesn't work as usual, as we search all generic races instead of only the requested ones
					int		index = Faction.Factions.IndexOf(facObject);
					availableEmperorsOriginal.Add(facObject);
				}
			}
            
			for (int i = 0; i < players.Count; i++)
			{
				if (players[i].faction == null)
				{
					// either choose an original faction or an emperor/original faction
					int			rndMax;

					// While free factions remain, the draw covers only them. Otherwise it covers
					// the fallback race list.
					if (availableFactions > 0)
						rndMax = availableFactions;
					else
						rndMax = availableEmperorsOriginal.Count;

                    int r = Armada.NextGameRandom(rndMax);

					// Counts down through the free flags to the r-th one. For example, with flags
					// taken, free, taken, free and r = 1, the first free index is passed over and
					// index 3 is picked.
					if (r < availableFactions)
					{
						// count down to the matching faction
						int		fIndex = -1;

						for (int j = 0; j < used.Length; j++)
						{
							if (!used[j])
							{
								if (r == 0)
								{
									fIndex = j;
									break;
								}
								else
									r--;
							}
						}

						SetPlayerToFaction(players[i], Faction.Factions[fIndex]);
						used[fIndex] = true;
						availableFactions--;
					}
					else
					{
						// This turns r into a position in availableEmperorsOriginal, and the
						// player gets a new generic faction of that race.
						r -= availableFactions;

						Race		race = availableEmperorsOriginal[r].Race;
                        
                        // create the generic faction
 						Faction		newFac = CreateGenericFactionForRace(race);

						SetPlayerToFaction(players[i], newFac);
					}
				}
			}
		}

		/// <summary>
		/// Supplies the tooltip source under the mouse. The victory-point panel is checked first,
		/// then the abilities panel. It returns null when neither has an item there.
		/// </summary>
		public override IAutoToolTip GetSubArea(System.Drawing.Point p)
		{
            IAutoToolTip atp = vpArea.ItemUnderMouse as IAutoToolTip;
            if (atp != null)
                return atp;
            atp = abilitiesArea.ItemUnderMouse as IAutoToolTip;
            if (atp != null)
                return atp;
            return atp;
		}
        #region Nested type: PlayerLine
        /// <summary>
        /// One row of the player list. It owns the buttons for its player and exposes them through
        /// Controls. It also positions and paints the row inside the rectangle the panel gives it.
        /// </summary>
        public class PlayerLine : ISelectableListItem
        {
            public ImageButton aiControl;
            public ImageButton humanControl;
            public ImageButton nextFaction;
            public ImageButton previousFaction;
            public ImageButton randomOn;
            public ImageButton randomOff;
            public ImageTickBox activeBox;

            public NewPlayer player;

            PanelDescriptor descriptor;
            /// <summary>
            /// When true, the row gets the faction and random buttons. When false, it gets an
            /// active tick box.
            /// </summary>
            bool forCustom;
            /// <summary>
            /// False for frozen or dormant factions. For those, no AI or human buttons are created.
            /// </summary>
            bool canControl;
			bool showControlButtons;
            List<Control> controlList = new List<Control>();

            public PlayerLine(PanelDescriptor pd, NewPlayer np, bool forCustom, bool showControlButtons)
            {
                descriptor = pd;
                player = np;
                this.forCustom = forCustom;
				this.showControlButtons = showControlButtons;

                // A random player has no faction yet, so it is treated as controllable.
                if (np.faction != null)
                    canControl = !(np.faction.StartFrozen || np.faction.StartDormant);
                else
                    canControl = true;

				CreateControls();
				ControlChanged();
			}

            /// <summary>
            /// The AI and human buttons are created only when the player is controllable and the
            /// screen asks for them. Any button not created stays null, which is why the other
            /// members check these flags before touching them.
            /// </summary>
            private void CreateControls()
            {
                if (canControl && showControlButtons)
                {
                    aiControl = descriptor.CreateButton("AIControlButton");
                    aiControl.ToolTipText = CommonUI.FormatToolTip(StringDB.LOC[74], "", StringDB.LOC[75]);
                    controlList.Add(aiControl);

                    humanControl = descriptor.CreateButton("HumanControlButton");
                    humanControl.ToolTipText = CommonUI.FormatToolTip(StringDB.LOC[76], "", StringDB.LOC[77]);
                    controlList.Add(humanControl);
                    if (player.aiPlayer)
                        humanControl.Hide();
                    else
                        aiControl.Hide();
                }

                if (forCustom)
                {
                    nextFaction = descriptor.CreateButton("NextButton");
                    nextFaction.ToolTipText = StringDB.LOC[39];
                    controlList.Add(nextFaction);

                    previousFaction = descriptor.CreateButton("PreviousButton");
                    previousFaction.ToolTipText = StringDB.LOC[39];
                    controlList.Add(previousFaction);

                    randomOn = descriptor.CreateButton("RandomOnButton");
                    randomOn.ToolTipText = StringDB.LOC[1738];
                    controlList.Add(randomOn);

                    randomOff = descriptor.CreateButton("RandomOffButton");
                    randomOff.ToolTipText = StringDB.LOC[1739];
                    controlList.Add(randomOff);
                }
                else
                {
                    activeBox = descriptor.CreateTickBox("ActiveTickBox");
                    activeBox.ToolTipText = StringDB.LOC[78];
                    activeBox.Selected = true;
                    controlList.Add(activeBox);
                }
            }

			/// <summary>
			/// Syncs the buttons with the player's state. An AI player shows the AI button and a
			/// human shows the human button. A random player shows random-off and disables the
			/// faction-stepping buttons.
			/// </summary>
			public void ControlChanged()
			{
				if (player.aiPlayer)
				{
					if (canControl && showControlButtons)
					{
						aiControl.Show();
						humanControl.Hide();
					}

					if (activeBox != null)
						activeBox.Enabled = true;
				}
				else
				{
					if (canControl && showControlButtons)
					{
						aiControl.Hide();
						humanControl.Show();
					}

					if (activeBox != null)
						activeBox.Enabled = false;
				}

				// When the row has AI and human buttons, the active tick enables or disables both
				// together. Otherwise the tick itself is left enabled.
				if (activeBox != null)
				{
					// disable/re-enable the ability of the player on or off
                    if (canControl && showControlButtons)
                    {
                        if (activeBox.Selected)
                            aiControl.Enabled = humanControl.Enabled = true;
                        else
                            aiControl.Enabled = humanControl.Enabled = false;
                    }
                    else
                        activeBox.Enabled = true;
                }


				if (randomOn != null)
				{
					if (player.faction == null)
					{
						randomOn.Hide();
						randomOff.Show();

						nextFaction.Enabled = false;
						previousFaction.Enabled = false;
					}
					else
					{
						randomOn.Show();
						randomOff.Hide();

						nextFaction.Enabled = true;
						previousFaction.Enabled = true;
					}
				}
			}

			public bool Selected { get; set; }
			public bool Highlight { get; set; }
			/// <summary>
			/// Each row's height comes from the shared descriptor.
			/// </summary>
			public int			Height { get { return descriptor.Size.Height; } }
			public IEnumerable<Control> Controls {  get { return controlList; } }

			/// <summary>
			/// Places the buttons at descriptor offsets within row rectangle r.
			/// </summary>
			public void PositionControls(Rectangle r)
			{
				// positon the control buttons
				Point		p = descriptor.GetPoint("ControlButtonPos");
				p.Offset(r.Location);

                // The AI and human buttons share one spot, since only one of them is visible at a
                // time.
                if (canControl && showControlButtons)
                {
                    aiControl.Location = p;
                    humanControl.Location = p;
                }

				// position the random/ai buttons
				if (forCustom)
				{
					p = descriptor.GetPoint("PreviousButtonPos");
					p.Offset(r.Location);
					previousFaction.Location = p;

					p = descriptor.GetPoint("NextButtonPos");
					p.Offset(r.Location);
					nextFaction.Location = p;

					// Random-on and random-off also share a spot, for the same reason.
					p = descriptor.GetPoint("RandomButtonPos");
					p.Offset(r.Location);
					randomOff.Location = p;
					randomOn.Location = p;
				}
				else
				{
					p = descriptor.GetPoint("ActiveTickBoxPos");
					p.Offset(r.Location);
					activeBox.Location = p;
				}
			}

			/// <summary>
			/// Draws the row background. A faction player gets its symbol, race picture and faction
			/// name. A random player gets the random label and the random flag icon.
			/// </summary>
			public void Paint(Graphics g, Rectangle r)
			{
					descriptor.DrawBackground(g, r);

				// display name
				CommonUI.TextStyle		style;

				// The name style is chosen in priority order: the selected style wins over the
				// highlight style, which wins over the normal style.
				if (Selected)
					style = descriptor.GetTextStyle("SelectedNameStyle");
				else if (Highlight)
					style = descriptor.GetTextStyle("HighlightNameStyle");
				else
					style = descriptor.GetTextStyle("NameStyle");

				if (player.faction != null)
				{
					// draw the symbol
					Bitmap		symbol = player.SymbolSet.SmallSymbol;

					Point		p = descriptor.GetPoint("SymbolPos");
					p.Offset(r.Location);
					g.DrawImage(symbol, p);

					Rectangle	rect = descriptor.GetArea("HeadPos");
					rect.Offset(r.Location);
					g.DrawImage(player.faction.Race.Picture, rect);

					p = descriptor.GetPoint("NamePos");
					p.Offset(r.Location);
					g.DrawString(player.faction.FullName, style.font, style.brush, p);
				}
				else
				{
					Point		p = descriptor.GetPoint("NamePos");
					p.Offset(r.Location);
					g.DrawString(StringDB.LOC[1740], style.font, style.brush, p);

					Bitmap		tex = Armada.imageManager.LoadFile("@Random Flags Icon");
					p = descriptor.GetPoint("SymbolPos");
					p.Offset(r.Location);
					g.DrawImage(tex, p);
				}
			}
		}
		#endregion
	}
}

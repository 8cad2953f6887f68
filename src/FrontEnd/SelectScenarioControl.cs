/*
 * Front-end screen that lists scenario XML files and starts a game from the chosen one. Files come
 * from the built-in campaigns folder and the user scenario folder. A click loads the file into a
 * Scenario to fill the description and info panels and enable OK. OK, a double click or
 * LoadNamedScenario then call BeginGame, which opens either the player setup screen or a loading
 * screen. That loading screen calls back into LoadGame and the static LoadScenario, which builds
 * the game and swaps in the main game panel. GameName and GameType are static, so they are shared
 * with the other screens that start games.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.IO;


using Armada2526.SharedUI;
using static Armada2526.SharedUI.CommonUI;
using Armada2526.Campaign;
using Armada2526.CampaignUI;

using Game = Armada2526.CoreGame.Game;
using Cydato.Forms;
using Cydato;

namespace Armada2526.FrontEnd
{
	class SelectScenarioControl : FrontEndControlBase
	{
		#region private data members

		DescriptorScrollPanel scenarioList;
		DescriptorScrollPanel infoPanel;
		ScrollableTextPanel descriptionPanel;
		ImageButton backButton, okButton, customGameButton;

        TaggedTextRenderer infoTextRenderer;

		ScenarioFileLine selectedLine;
		Scenario currentScenario;

		#endregion

		/// <summary>
		/// Passed to Scenario.CreateGame by LoadScenario; it stays null unless other code sets it.
		/// </summary>
		public static string GameName = null;
		/// <summary>
		/// Set by every constructor call and copied onto each Scenario this screen loads.
		/// </summary>
		public static Game.GameType GameType;

		public SelectScenarioControl( ArmadaFullScreenControl fs, Game.GameType gt )
			: base("SelectScenario", StringDB.LOC[114], fs)
		{
            GameType = gt;
            this.SuspendLayout();

			okButton = Descriptor.CreateButton( "OKButton" );
			okButton.Location = Descriptor.GetPoint( "OkButtonPos" );
			okButton.ToolTipText = StringDB.LOC[118];
			okButton.Click += new EventHandler( okButton_Click );
			// OK stays disabled until SelectItem loads a scenario without error.
			okButton.Enabled = false;
			Controls.Add(okButton );

			backButton = Descriptor.CreateButton( "BackButton" );
			backButton.Location = Descriptor.GetPoint( "BackButtonPos" );
			backButton.ToolTipText = StringDB.LOC[31];
			backButton.Click += new EventHandler( backButton_Click );
			this.Controls.Add( backButton );

			customGameButton = Descriptor.CreateButton( "CustomGameButton" );
			customGameButton.Location = Descriptor.GetPoint( "CustomGameButtonPos" );
			customGameButton.ToolTipText = StringDB.LOC[119];
			customGameButton.Click += new EventHandler( customGameButton_Click );
			this.Controls.Add( customGameButton );

			scenarioList = new DescriptorScrollPanel("SelectScenario\\ListPanel");
			scenarioList.Location = Descriptor.GetPoint("ListPanelPos");
			// Filled before the panel is added, so the list is complete when it is first shown.
			FillScenarioList();
			this.Controls.Add( scenarioList );

			descriptionPanel = new ScrollableTextPanel("SelectScenario\\DescriptionPanel");
			descriptionPanel.Location = Descriptor.GetPoint("DescriptionPanelPos");
			Controls.Add( descriptionPanel );

			infoPanel = new DescriptorScrollPanel("SelectScenario\\InfoPanel");
			infoPanel.Location = Descriptor.GetPoint("InfoPanelPos");
			Controls.Add( infoPanel);
			PanelDescriptor infoPanelD = Descriptor.GetSubPanel("InfoPanel");
			TextStyle normalStyle = infoPanelD.GetTextStyle("TextStyle");
			TextStyle boldStyle = infoPanelD.GetTextStyle("BoldStyle");
            // Info lines are tagged text, and the bold style here renders their tagged parts.
            infoTextRenderer = new TaggedTextRenderer(normalStyle.font, normalStyle.color);
            infoTextRenderer.BoldFont = boldStyle.font;
            infoTextRenderer.BoldColor = boldStyle.color;

			scenarioList.MouseClick += new MouseEventHandler( scenarioList_MouseClick );
			scenarioList.MouseDoubleClick += new MouseEventHandler( scenarioList_MouseDoubleClick );
			this.ResumeLayout();
		}

		/// <summary>
		/// loads the named scenario and begins the game
		/// </summary>
		/// <param name="name"></param>
		public void LoadNamedScenario(string name)
		{
			// Skips the list and its error handling: the scenario is built from the name and
			// started at once.
			currentScenario = new Scenario(name);
			currentScenario.GameType = GameType;
			BeginGame();
		}

        /// <summary>
        /// Shared loader: callers pass the players from setup, or null when no setup screen is
        /// used. On success it clears campaign data, builds the game, installs a new main game
        /// panel whose next screen is the main menu, and starts the game. On failure it shows a
        /// modal error and returns false so the caller can go back.
        /// </summary>
        public static bool LoadScenario( Scenario scen, List<Campaign.NewGame.NewPlayer> players, Game.Difficulty difficulty, LoadingScreen ls )
		{
			DataManager.OnLoadCampaign();

			bool success = scen.CreateGame(players, difficulty, GameName );

            if (success)
            {
				MainGamePanel MP = new MainGamePanel();
                Game.MainGamePanel = MP;
				MP.NextScreen = SharedUI.ArmadaForm.MainMenuScreen;

				Armada.Form.TickProgress(10f);
                ls.FSControl.GotoScreen(MP, true);
                Armada.Form.UI = MP;
                Game.BeginGame();

                return true;
            }
            else
            {
                string title = StringDB.LOC[72];
                string text = StringDB.LOC[120];

                NotificationDialog.ShowModal(title, text);

                return false;
            }
        }

		#region helper methods

		private void scenarioList_MouseDoubleClick(object sender, MouseEventArgs e)
		{
			// Acts on currentScenario, which the click before the double click sets through
			// SelectItem.
			BeginGame();
		}


		void scenarioList_MouseClick(object sender, MouseEventArgs e)
		{
			object obj = scenarioList.ItemUnderMouse;

			// Clicks on empty space or on non-scenario items give null here and are ignored.
			ScenarioFileLine sfl = obj as ScenarioFileLine;

			if( sfl != null )
			{
				SelectItem( sfl );
			}
		}

		private void customGameButton_Click(object sender, EventArgs e)
		{
			FrontEndBackground back = new FrontEndBackground();
			CustomGameControl c = new CustomGameControl( back, GameType );
			back.AddCenteredControl( c );
			// Setting NextScreen to this screen's host lets the custom game screen return here.
			back.NextScreen = this.FSControl;
			this.FSControl.GotoScreen( back, false );
		}

		private void backButton_Click(object sender, EventArgs e)
		{
			FSControl.GotoNextScreen( true );
		}

		private void okButton_Click(object sender, EventArgs e)
		{
			BeginGame();
		}

		protected override void OnPaint( PaintEventArgs e )
		{
			base.OnPaint(e);

			Graphics g = e.Graphics;

			// The three panel titles are drawn on each paint, not held as label controls.
			TextStyle labelStyle = Descriptor.GetTextStyle("LabelStyle");

			Point p = Descriptor.GetPoint("ScenerioLabelPos");
			g.DrawString(StringDB.LOC[114], labelStyle.font, labelStyle.brush, p);

			p = Descriptor.GetPoint("InfoLabelPos");
			g.DrawString(StringDB.LOC[121], labelStyle.font, labelStyle.brush, p);

			p = Descriptor.GetPoint("DescriptionLabelPos");
			g.DrawString(StringDB.LOC[65], labelStyle.font, labelStyle.brush, p);
		}

		private void FillScenarioList()
		{
			PanelDescriptor listPanelD = PanelDescriptor.GetDescriptor("SelectScenario\\ListPanel");

			List<IViewableListItem> lineList = new List<IViewableListItem>();

			string search = "*.xml";

			string path = "Scenarios\\Campaigns";
			// Resolves the campaigns folder through the mod lookup, so a mod's scenarios can take
			// the place of the built-in ones.
			path = Armada.GetLastModableFolderPath( path );

			DirectoryInfo dir = new DirectoryInfo( path );

			FileSystemInfo[] files = dir.GetFileSystemInfos( search );

			ScenarioFileLine fl;

			foreach( FileSystemInfo file in files )
			{
				// The false flag marks built-in scenarios; user ones are flagged true and get a
				// prefix when painted.
				fl = new ScenarioFileLine( listPanelD, path, file.Name, false );
				lineList.Add( fl );
			}

			// Any failure reading the user folder, such as the folder not existing, is swallowed,
			// so the list then shows only the built-in scenarios.
			try
			{
				path = Armada2526.Armada.UserScenarioPath + Path.DirectorySeparatorChar;
				dir = new DirectoryInfo( path );
				files = dir.GetFileSystemInfos(search);

				foreach (FileSystemInfo file in files)
				{
					fl = new ScenarioFileLine(listPanelD, path, file.Name, true);
					lineList.Add(fl);
				}
			}
			catch {}

			scenarioList.ItemList = lineList;
		}

		private void SelectItem( ScenarioFileLine fl )
		{
			// Clears the old selection first, so at most one line shows as selected.
			if( selectedLine != null )
			{
				selectedLine.Selected = false;

			}

			selectedLine = fl;
			fl.Selected = true;

			if( fl != null )
			{
				string path = Path.Combine( fl.FilePath, fl.FileName );

				try
				{
					// Parses the file now, so description and info reflect it before the user
					// commits. A parse failure falls to the catch, which shows an error and
					// disables OK.
					currentScenario = new Scenario(path);
					currentScenario.GameType = GameType;
					descriptionPanel.SetText( currentScenario.Description );

					SetInfo();

					okButton.Enabled = true;
				}
				catch
				{
					string err = StringDB.LOC[122];
					descriptionPanel.SetText(err);
					currentScenario = null;
					okButton.Enabled = false;
				}
			}
			else
			{
				descriptionPanel.SetText("");
				currentScenario = null;
				okButton.Enabled = false;
			}
		}

		private void SetInfo()
		{
			List<IViewableListItem> items = new List<IViewableListItem>();
			// Builds three info lines: faction count, turn limit, and either the map name or the
			// random map size.
			int factionCount = currentScenario.Factions.Count;

			ListViewerPanel.TaggedTextItem numPlayersLine = new ListViewerPanel.TaggedTextItem(StringDB.LOC[123] + factionCount + "</B>", infoTextRenderer);
			items.Add(numPlayersLine);

			int turnLimit = currentScenario.TurnLimit;
			ListViewerPanel.TaggedTextItem turnLimitLine = new ListViewerPanel.TaggedTextItem(StringDB.LOC[1742] + turnLimit + "</B>", infoTextRenderer);
			items.Add(turnLimitLine);

            // A null map name means a random map, so its width and height are shown instead.
            if( currentScenario.MapName == null)
			{
				string mapSizeText = StringDB.LOC[124] + currentScenario.RandomMapWidth + StringDB.LOC[125] + currentScenario.RandomMapHeight + "</B>";
				var boldedSize = new ListViewerPanel.TaggedTextItem( mapSizeText, infoTextRenderer );
				items.Add( boldedSize );
			}
			else
			{
				ListViewerPanel.TaggedTextItem mapLine = new ListViewerPanel.TaggedTextItem(StringDB.LOC[126] + currentScenario.MapName + "</B>", infoTextRenderer );
				items.Add(mapLine);

			}

			infoPanel.ItemList = items;
		}

		private void BeginGame()
		{
			// With no loaded scenario, OK and double click do nothing.
			if( currentScenario != null )
			{
				// Scenarios that ask for setup go to player selection first; others load straight
				// away with default players.
				if( currentScenario.ShowSetupScreen)
				{
					FrontEndBackground back = new FrontEndBackground();

					SelectPlayersControl spc = new SelectPlayersControl(back, currentScenario);
                    back.AddCenteredControl(spc);
					back.NextScreen = this.FSControl;
					this.FSControl.GotoScreen( back, false );
				}
				else
				{
					FrontEndBackground back = new FrontEndBackground();
					// The loading screen runs LoadGame as its loader callback.
					CampaignLoadingScreen cls = new CampaignLoadingScreen("CampaignLoadingScreen", back, new LoadingScreenLoader(LoadGame));
					back.AddCenteredControl( cls );
					this.FSControl.GotoScreen( back, false );
				}
			}
		}

		private void LoadGame( LoadingScreen ls )
		{
			// Null players and Normal difficulty, since this path has no setup screen to choose
			// them.
			bool OK = LoadScenario( currentScenario, null, Game.Difficulty.Normal, ls );

			if( !OK )
			{
                // On failure, returns from the loading screen to this selection screen.
                ls.FSControl.GotoScreen( this.FSControl, true );
			}
		}

		#endregion

		#region ScenarioFileLine class

		/// <summary>
		/// One row in the scenario list, holding the file's folder, name and whether it came from
		/// the user folder.
		/// </summary>
		public class ScenarioFileLine : ISelectableListItem, IMouseableListItem, IViewableListItem
		{
			public string FileName;
			public string FilePath;
			public string NoExtensionName;
			public bool user;

			PanelDescriptor descriptor;

			int height;

			public ScenarioFileLine( PanelDescriptor pd, string path, string file, bool user)
			{
				descriptor = pd;

				FileName = file;
				FilePath = path;
				this.user = user;

				NoExtensionName = Path.GetFileNameWithoutExtension(file);

				if( leftAligned == null )
				{
					leftAligned = new StringFormat();
					leftAligned.Alignment = StringAlignment.Near;
				}

				// Row height is the highlight font height plus one pixel.
				height = descriptor.GetTextStyle("HighlightTextStyle").font.Height + 1;
			}

			#region ISelectableListItem Members

            public bool Selected { get; set; }
            public bool Highlight { get; set; }

			#endregion

			#region IViewableListItem Members

			public int Height
			{
				get { return height; }
			}

			public System.Collections.Generic.IEnumerable<System.Windows.Forms.Control> Controls
			{
				get { return null; }
			}

			public void PositionControls(Rectangle r) { }

			public void Paint(Graphics g, Rectangle r)
			{
				Brush background = null;

				// A highlighted row takes the highlight background even when it is also selected.
				if( this.Highlight )
				{
					background = descriptor.GetColor("HighlightBackground").brush;
				}
				else if( this.Selected )
				{
					background = descriptor.GetColor("SelectedBackground").brush;
				}

				if( background != null )
				{
					g.FillRectangle( background, r );
				}

				TextStyle textStyle;
				// Highlighted and selected rows share one text style, so only the background tells
				// them apart.
				if (Highlight || Selected)
				{
					textStyle = descriptor.GetTextStyle("HighlightTextStyle");
				}
				else
				{
					textStyle = descriptor.GetTextStyle("TextStyle");
				}

				RectangleF rf = r;

				string text = this.NoExtensionName;

				if (this.user == true)
				{
					// User scenarios get a localized prefix before the name without extension.
					text = StringDB.LOC[127] + text;
				}

				g.DrawString(text, textStyle.font, textStyle.brush, rf, leftAligned);

			}
			#endregion

			#region static area

			/// <summary>
			/// Shared by all rows; the first row constructed creates it.
			/// </summary>
			static StringFormat leftAligned;

			#endregion
		}

		#endregion
	}
}

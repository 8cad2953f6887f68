/*
 * Provides modal file-picker dialogs for saving and loading games and for saving custom battle
 * setups. The base panel lists the files with one extension in one folder. It sorts them by name
 * or newest-first date, tracks a single selected line and rebuilds the list after a sort change or
 * delete, keeping the selection by matching file names. The save dialog proposes a file name and
 * writes the game or copies the LAN autosave, while the custom battle dialog writes setup data as
 * xml instead. The load dialog passes the chosen path through a static field to a loading-screen
 * callback that loads the game and switches screens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Drawing;

using Cydato;
using Cydato.Forms;
using static Armada2526.SharedUI.CommonUI;
using Armada2526.CampaignUI;
using Armada2526.CoreGame;
using Armada2526.FrontEnd;

namespace Armada2526.SharedUI
{
	/// <summary>
	/// Base dialog whose subclasses can change the folder, the file extension, the title and what
	/// clicking or double-clicking a line does.
	/// </summary>
	class LoadSaveGamePanel : DescriptorDialog
	{
		protected string Title;

		protected DirectoryInfo dirInfo;
		protected DescriptorScrollPanel scrollPanel;

		protected ImageButton sortByNameButton, sortByDateButton, deleteButton, cancelButton;
		protected PanelDescriptor spDescriptor;

		/// <summary>
		/// The one highlighted line, or null; the delete, load and save actions all act on this
		/// item.
		/// </summary>
		protected FileLine selectedItem = null;

		protected enum SortTypes { ByName = 0, ByDate = 1 };
		/// <summary>
		/// Static, so the sort choice is shared by every dialog instance; each constructor reseeds
		/// it from the saved settings.
		/// </summary>
		protected static SortTypes sort;

		public LoadSaveGamePanel(string descriptorName)
			: base(descriptorName)
		{
			SuspendLayout();

			// An int in settings that matches neither enum value sorts by neither branch in
			// UpdateFileList, leaving directory order.
			sort = (SortTypes)Properties.Settings.Default.FileSortType;

			deleteButton = Descriptor.CreateButton("DeleteButton");
			deleteButton.Location = Descriptor.GetPoint("DeleteButtonPos");
			deleteButton.ToolTipText = StringDB.LOC[907];
			deleteButton.Click += new EventHandler(deleteButton_Click);
			deleteButton.Enabled = false;
			Controls.Add(deleteButton);

			cancelButton = Descriptor.CreateButton("CancelButton");
			cancelButton.Location = Descriptor.GetPoint("CancelButtonPos");
			cancelButton.ToolTipText = StringDB.LOC[908];
			cancelButton.Click += new EventHandler(cancelButton_Click);
			Controls.Add(cancelButton);

			sortByNameButton = Descriptor.CreateButton("SortByNameButton");
			sortByNameButton.Location = Descriptor.GetPoint("SortByNameButtonPos");
			sortByNameButton.ToolTipText = StringDB.LOC[909];
			sortByNameButton.Click += new EventHandler(sortButton_Click);
			Controls.Add(sortByNameButton);

			sortByDateButton = Descriptor.CreateButton("SortByDateButton");
			sortByDateButton.Location = Descriptor.GetPoint("SortByDateButtonPos");
			sortByDateButton.ToolTipText = StringDB.LOC[910];
			sortByDateButton.Click += new EventHandler(sortButton_Click);
			Controls.Add(sortByDateButton);

			spDescriptor = Descriptor.GetSubPanel("FillListPanel");
			scrollPanel = new DescriptorScrollPanel("LoadSaveBase\\FillListPanel");
			scrollPanel.Location = Descriptor.GetPoint("FillListPanelPos");
			scrollPanel.MouseClick += new MouseEventHandler(scrollPanel_MouseClick);
			Controls.Add(scrollPanel);

			ResumeLayout();

			// Runs during base construction, before any subclass constructor body, so overrides of
			// folderPath and FileExtension here can use only state that already exists; it also
			// sets dirInfo, which SetDefaultFilename later reads.
			UpdateFileList();
		}

		protected virtual void UpdateFileList()
		{
			// The selected name is kept so the same file is reselected after the rebuild; if that
			// file no longer exists, selectedItem stays null.
			string selected = selectedItem == null ? null : selectedItem.name;
			selectedItem = null;

			dirInfo = new DirectoryInfo(folderPath);
			string extension = "*." + FileExtension;
			FileSystemInfo[] files = dirInfo.GetFileSystemInfos(extension);

			List<IViewableListItem> list = new List<IViewableListItem>();
			foreach (FileSystemInfo f in files)
			{
				FileLine fl = new FileLine(
					f.Name,
					f.LastWriteTime,
					spDescriptor);

				list.Add(fl);

				if (selected == f.Name)
				{
					selectedItem = fl;
					fl.Selected = true;
				}
			}

			if (sort == SortTypes.ByName)
			{
				list.Sort(delegate(IViewableListItem x, IViewableListItem y)
				{
					// Culture-aware string comparison of full file names, extension included.
					return (x as FileLine).name.CompareTo((y as FileLine).name);
				});
			}
			else if (sort == SortTypes.ByDate)
			{
				list.Sort(delegate(IViewableListItem x, IViewableListItem y)
				{
					// Negated so a file written later sorts before an older one.
					return -(x as FileLine).date.CompareTo((y as FileLine).date);
				});
			}

			scrollPanel.ItemList = list;
		}

		protected virtual void scrollPanel_MouseClick(object sender, MouseEventArgs e)
		{
			// Clicking empty space yields null, which clears the selection and disables delete.
			FileLine fl = scrollPanel.ItemUnderMouse as FileLine;

			if (selectedItem != null)
			{
				selectedItem.Selected = false;
			}
			selectedItem = fl;
			if (selectedItem != null)
			{
				selectedItem.Selected = true;
			}
			deleteButton.Enabled = (selectedItem != null);
			scrollPanel.Invalidate();
		}

		private void sortButton_Click(object sender, EventArgs e)
		{
			// Clicking the already active sort button still stores the setting but skips the
			// rebuild.
			SortTypes oldSort = sort;
			if (sender == sortByNameButton)
			{
				sort = SortTypes.ByName;
			}
			else
			{
				sort = SortTypes.ByDate;
			}
			Properties.Settings.Default.FileSortType = (int)sort;
			if (sort != oldSort)
			{
				UpdateFileList();
			}
		}

		protected virtual void cancelButton_Click(object sender, EventArgs e)
		{
			DialogResult = DialogResult.Cancel;
		}

		protected virtual void deleteButton_Click(object sender, EventArgs e)
		{
			if (selectedItem == null)
			{
				return;
			}
			// Deletes without confirmation; clearing selectedItem first means the refresh does not
			// look for the deleted name.
			string fileName = Path.Combine(folderPath, selectedItem.name);
			File.Delete(fileName);
			selectedItem = null;
			UpdateFileList();
		}

		protected override void OnVisibleChanged(EventArgs e)
		{
 			base.OnVisibleChanged(e);
			if (Visible)
			{
				CenterToParent();
			}
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			TextStyle style = Descriptor.GetTextStyle("TitleStyle");
			RectangleF textArea = Descriptor.GetAreaF("TitleArea");
			// Title is assigned by subclass constructors after this base constructor, and it is
			// read on every paint.
			e.Graphics.DrawString(Title, style.font, style.brush, textArea, centredFormat);
		}

		protected virtual string folderPath
		{
			get
			{
				return Armada.SaveGamePath;
			}
		}

		protected virtual string FileExtension
		{
			get
			{
				return "2526sav";
			}
		}

		/// <summary>
		/// One list row showing a file's name without extension at the left and its short date at
		/// the right, with background and text style chosen by selection state.
		/// </summary>
		protected class FileLine : ISelectableListItem, IMouseableListItem, IViewableListItem
		{
			public string name;
			public DateTime date;
			TextStyle nStyle;
			TextStyle hStyle;
			Brush highBackgroundBrush, selectedBackgroundBrush;

			/// <summary>
			/// Shared by all rows and created by the first FileLine built; centered uses Near
			/// alignment, so the name starts at the left edge of the same rectangle whose right
			/// edge holds the date.
			/// </summary>
			static StringFormat centered;
			static StringFormat rightAligned;

			string displayString;

			/// <summary>
			/// For example, a file "Alpha.2526sav" is shown as "Alpha", while name keeps the full
			/// "Alpha.2526sav" for path building.
			/// </summary>
			public FileLine(string fname, DateTime fdate, PanelDescriptor pd)
				: this(fname, Path.GetFileNameWithoutExtension(fname), fdate, pd)
			{
			}

			public FileLine(string fname, string display, DateTime fdate, PanelDescriptor pd)
			{
				name = fname;
				displayString = display;
				date = fdate;
				nStyle = pd.GetTextStyle("TextStyle");
				hStyle = pd.GetTextStyle("HighlightTextStyle");
				highBackgroundBrush = pd.GetColor("HighlightBackground").brush;
				selectedBackgroundBrush = pd.GetColor("SelectedBackground").brush;

				if (centered == null)
				{
					centered = new StringFormat();
					centered.Alignment = StringAlignment.Near;
					rightAligned = new StringFormat();
					rightAligned.Alignment = StringAlignment.Far;
				}
			}

			public bool Selected { get; set; }
			public bool Highlight { get; set; }

			public int Height
			{
				// Row height comes from the highlight font, so rows stay the same height whichever
				// style is drawn.
				get { return hStyle.font.Height + 1; }
			}

			public IEnumerable<Control> Controls
			{
				get { return null; }
			}
			public void PositionControls(Rectangle r)
			{
			}

			public void Paint(Graphics g, Rectangle r)
			{
				// Highlight is checked first, so a row that is both highlighted and selected gets
				// the highlight background.
				if (Highlight)
				{
					g.FillRectangle(highBackgroundBrush, r);
				}
				else if (Selected)
				{
					g.FillRectangle(selectedBackgroundBrush, r);
				}

				TextStyle style = ((Highlight || Selected) ? hStyle : nStyle);
				RectangleF floatR = r;
				g.DrawString(displayString, style.font, style.brush, floatR, centered);
				string dateString = date.ToShortDateString();
				g.DrawString(dateString, style.font, style.brush, floatR, rightAligned);
			}
		}
	}

	class SaveGameDialog : LoadSaveGamePanel
	{
		ImageButton saveButton;
		protected TextBox textBox;

		public SaveGameDialog()
			: base("SaveGameDialog")
		{
			Title = StringDB.LOC[911];

			saveButton = Descriptor.CreateButton("SaveButton");
			saveButton.Location = Descriptor.GetPoint("SaveButtonPos");
			saveButton.ToolTipText = StringDB.LOC[912];
			saveButton.Click += new EventHandler(saveButton_Click);
			Controls.Add(saveButton);

			textBox = new System.Windows.Forms.TextBox();
			textBox.Bounds = Descriptor.GetArea("FileNameArea");
			TextStyle style = Descriptor.GetTextStyle("FileNameText");
			textBox.Font = style.font;
			textBox.ForeColor = style.color;
			textBox.BackColor = Descriptor.GetColor("FileNameBackground").color;
			textBox.KeyPress += new KeyPressEventHandler(textBox_KeyPress);
			Controls.Add(textBox);

			// Depends on dirInfo having been set by UpdateFileList in the base constructor.
			SetDefaultFilename();

			scrollPanel.MouseDoubleClick += new MouseEventHandler(scrollPanel_MouseDoubleClick);
		}

		void textBox_KeyPress(object sender, KeyPressEventArgs e)
		{
			// Enter in the name box saves immediately.
			if (e.KeyChar == '\r')
			{
				Save();
			}
		}

		void scrollPanel_MouseDoubleClick(object sender, MouseEventArgs e)
		{
			// The first click of the double-click has already copied the line's name into the text
			// box, so this saves over that file.
			if (e.Button == MouseButtons.Left && selectedItem != null)
			{
				Save();
			}
		}

		protected override void scrollPanel_MouseClick(object sender, MouseEventArgs e)
		{
			base.scrollPanel_MouseClick(sender, e);
			if (selectedItem == null) return;

			textBox.Text = Path.GetFileNameWithoutExtension(selectedItem.name);
		}

		/// <summary>
		/// When the game has no file name, this builds one from scenario, multiplayer flag and
		/// player, then adds a "G&lt;n&gt; " prefix if needed and a turn suffix. Otherwise it
		/// refreshes the turn number in a name that ends in " T &lt;digits&gt;".
		/// </summary>
		protected virtual void SetDefaultFilename()
		{
			string fileName = Game.FileName;

			if (string.IsNullOrEmpty(fileName))
			{
				// Construct default file name
				string baseName = Armada.SaveGameBaseName;
				if (Game.ScenarioName != null)
				{
					baseName += Game.ScenarioName + " ";
				}
				if (Game.MultiPlayer)
				{
					baseName += "MP ";
				}
				if (Game.UIPlayer != null)
				{
					baseName += Game.UIPlayer.ShortName + " ";
				}
				// Lists every file in the folder, whatever its extension.
				FileInfo[] files = dirInfo.GetFiles();
				// On turn 5, if any file already starts with the base name, g=2 tries base+"G2 ",
				// then "G3 ", and so on; the first unused prefix gives, for example, base+"G2 T
				// 5". The loop ends because the file array is finite.
				for (int g = 1; ; g++)
				{
					if (g >= 2)
					{
						fileName = baseName + "G" + g + " ";
					}
					else
					{
						fileName = baseName;
					}
					if (!Array.Exists(files,
						delegate(FileInfo x)
						{
							return x.Name.StartsWith(fileName);
						}))
					{
						break;
					}
				}
				// Add turn suffix
				fileName += "T " + Game.CurrentTurn;
			}
			else
			// Game was loaded from a file, so just increment the turn suffix
			{
				// remove number suffix
				string rootName = fileName;
				// For a name like "Alpha T 12", the digits are stripped to "Alpha T ", and on turn
				// 15 the name becomes "Alpha T 15"; a name like "MyGame3" loses its digits here
				// but is left unchanged because it does not end in " T ".
				while (rootName.Length > 0 && Char.IsDigit(rootName[rootName.Length - 1]))
				{
					rootName = rootName.Remove(rootName.Length - 1);
				}
				// add turn number if we're looking at a default filename
				if (rootName.EndsWith(" T "))
				{
					fileName = rootName + Game.CurrentTurn;
				}
			}

			textBox.Text = fileName;
		}

		void saveButton_Click(object sender, EventArgs e)
		{
			Save();
		}

		protected virtual void Save()
		{
			string fileName = Path.Combine(folderPath, textBox.Text);
			// The extension check ignores case, so typing "Foo.2526SAV" does not add a second
			// extension.
			if (!fileName.ToLower().EndsWith(".2526sav"))
			{
				fileName += ".2526sav";
			}
			// Stores the typed name without folder or extension; SetDefaultFilename reads it back
			// on the next save.
			Game.FileName = textBox.Text;
			// For LAN games, the existing autosave is copied to the target after any old file
			// there is deleted; if no autosave exists, no file is written, but the dialog still
			// closes with OK.
			if (Game.MultiplayerType == Game.GameType.LAN)
			{
				string autoSaveFile = Game.GetAutoSaveFileName();
				if (File.Exists(autoSaveFile))
				{
					if (File.Exists(fileName))
					{
						File.Delete(fileName);
					}
					File.Copy(autoSaveFile, fileName);
				}
			}
			else
			{
				Game.SaveGame(fileName);
			}

			DialogResult = DialogResult.OK;
		}

		/// <summary>
		/// LAN saves live in a separate folder, and because the base constructor lists files
		/// through this override, the list shows that folder.
		/// </summary>
		protected override string folderPath
		{
			get 
			{
				if (Game.MultiplayerType != Game.GameType.LAN)
				{
					return Armada.SaveGamePath;
				}
				return Armada.LANSavePath;
			}
		}
	}

	class LoadGameDialog : LoadSaveGamePanel
	{
		/// <summary>
		/// Static so the static LoadingCallback can read the path chosen by whichever dialog
		/// instance started the load.
		/// </summary>
		protected static string gameToLoad;
		private ImageButton loadButton;

		public LoadGameDialog()
			: this("LoadGameDialog")
		{
		}

		protected LoadGameDialog(string descriptorName)
			: base(descriptorName)
		{
			Title = StringDB.LOC[913];

			loadButton = Descriptor.CreateButton("LoadButton");
			loadButton.Location = Descriptor.GetPoint("LoadButtonPos");
			loadButton.ToolTipText = StringDB.LOC[914];
			loadButton.Click += new EventHandler(loadButton_Click);
			loadButton.Enabled = false;
			Controls.Add(loadButton);

			scrollPanel.MouseDoubleClick += new MouseEventHandler(scrollPanel_MouseDoubleClick);
		}

		void scrollPanel_MouseDoubleClick(object sender, MouseEventArgs e)
		{
			// Unlike the save dialog, any mouse button can trigger the load.
			if (selectedItem != null)
			{
				LoadGame();
			}
		}

		protected override void scrollPanel_MouseClick(object sender, MouseEventArgs e)
		{
			base.scrollPanel_MouseClick(sender, e);
			loadButton.Enabled = (selectedItem != null);
		}

		private void loadButton_Click(object sender, EventArgs e)
		{
			if (selectedItem == null)
			{
				return;
			}

			LoadGame();
		}

		protected virtual void LoadGame()
		{
			LoadGame(LoadingCallback);
		}

		protected void LoadGame(LoadingScreenLoader callback)
		{
			// The dialog result is set before the screen switch; the actual load happens later,
			// when the loading screen invokes the callback.
			DialogResult = DialogResult.OK;

			gameToLoad = Path.Combine(folderPath, selectedItem.name);
			FrontEndBackground background = new FrontEndBackground();
			CampaignLoadingScreen ls = new CampaignLoadingScreen("CampaignLoadingScreen", background, callback);
			background.AddCenteredControl(ls);
			Armada.Form.currentFullScreen.GotoScreen(background, false);
		}

		/// <summary>
		/// Invoked by the loading screen. Any exception during load or screen setup shows a failure
		/// notice and returns to the main menu.
		/// </summary>
		static void LoadingCallback(LoadingScreen ls)
		{
			try
			{
				DataManager.OnLoadCampaign();

				string saveFileName = gameToLoad;
				Game.LoadGame(saveFileName);
				SetupAndTransitionToGameScreen(ls);

				Game.ResumeGame();
			}
			catch
			{
				string prompt = StringDB.LOC[(int)StringDB.Menus.LoadFailed];
				string reason = StringDB.LOC[(int)StringDB.Menus.LoadFailedBody];
				if (Game.MultiplayerType == Game.GameType.PBEM)
				{
					// In a PBEM game with no local human player, a different failure message
					// replaces the generic body.
					if (Game.players.Find(x => x.LocalHuman) == null)
					{
						reason = StringDB.LOC[2091];
					}
				}
				NotificationDialog.ShowModal(prompt, reason);
				ls.FSControl.GotoScreen(ArmadaForm.MainMenuScreen, true);
			}
		}

		protected static void SetupAndTransitionToGameScreen(LoadingScreen ls)
		{
			MainGamePanel mcp;
			// Reuses an existing main game panel rather than building a new one for each load.
			if (Game.MainGamePanel != null)
			{
				mcp = Game.MainGamePanel;
			}
			else
			{
				mcp = new MainGamePanel();
				Game.MainGamePanel = mcp;
			}
			mcp.NextScreen = ArmadaForm.MainMenuScreen;

			Armada.Form.TickProgress(10);
			ls.FSControl.GotoScreen(mcp, true);
			Armada.Form.UI = mcp;
		}
	}

	class SaveCustomBattleSetupDialog : SaveGameDialog
	{
		CustomBattleData setup;

		public SaveCustomBattleSetupDialog(CustomBattleData dat)
		{
			Title = StringDB.LOC[917];
			setup = dat;
			SetDefaultFilename();
		}

		protected override void SetDefaultFilename()
		{
			// The SaveGameDialog constructor calls this before setup is assigned, so the first
			// call returns here and the constructor of this class calls it again once setup is
			// set.
			if (setup == null) return;

			string fileName = setup.Name;

			if (string.IsNullOrEmpty(fileName))
			{
				// Construct default file name
				string baseName = Armada.SaveGameBaseName;
				// Uses the factions at indexes 0 and 2. The base has no trailing space, so a clash
				// gives, for example, "... vs XG2 ", and no turn suffix is added.
				baseName += setup.Factions[0].faction.ShortName + " vs " + setup.Factions[2].faction.ShortName;
				FileInfo[] files = dirInfo.GetFiles();
				for (int g = 1; ; g++)
				{
					if (g >= 2)
					{
						fileName = baseName + "G" + g + " ";
					}
					else
					{
						fileName = baseName;
					}
					if (!Array.Exists(files,
						delegate(FileInfo x)
						{
							return x.Name.StartsWith(fileName);
						}))
					{
						break;
					}
				}
			}

			textBox.Text = fileName;
		}

		protected override void Save()
		{
			// Updating setup.Name means a later save of the same setup offers this name directly.
			setup.Name = textBox.Text;
			string fileName = Path.Combine(Armada.UserCustomBattlePath, textBox.Text);
			if (!fileName.ToLower().EndsWith(".xml"))
			{
				fileName += ".xml";
			}
			// Writes to the custom battle folder with an .xml extension, bypassing both the game
			// save and the LAN copy path.
			setup.Save(fileName);

			DialogResult = DialogResult.OK;
		}

		protected override string folderPath
		{
			get
			{
				return Armada.UserCustomBattlePath;
			}
		}

		protected override string FileExtension
		{
			get
			{
				return "xml";
			}
		}
	}
}

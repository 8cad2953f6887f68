/*
 * Builds the custom-battle setup screen, with combo boxes, numeric fields and tick boxes for
 * battle settings, four faction slots with attacker/defender AI-or-human toggles, and a scrollable
 * list of scenario XML files. The shared CustomBattleData in setup carries the state: InitSetup
 * seeds its attacker and defender factions, the faction cycle buttons edit its Factions array,
 * LoadScenario replaces it with a file's contents, and CopySettingsToSetup writes the current
 * control values into it before GotoChooseForces hands it to ChooseForcesControl. Most user edits
 * are written to Settings.Default so the controls start from the same values next time. The
 * justLoaded flag stops the handlers that check it from writing those settings while LoadScenario
 * pushes a scenario's values into the controls.
 */
using static Armada2526.Campaign.NewGame;
using Armada2526.CoreGame;
using static Armada2526.CoreGame.Star;
using Armada2526.CoreTypes;
using Armada2526.FrontEnd;
using Armada2526.Properties;
using Armada2526.SharedUI;
using Armada2526.Sound;
using Cydato;
using Cydato.Forms;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Point = System.Drawing.Point;

namespace Armada2526.FrontEnd
{
    internal class CustomBattleControl : FrontEndControlBase
    {
        /// <summary>
        /// Construction order matters: the setting controls must exist before FillScenarioBox and
        /// LoadScenario read them, and the AI/human buttons must exist before InitSetup calls
        /// SetControlAttacker.
        /// </summary>
        public CustomBattleControl(ArmadaFullScreenControl fs)
            : base("CreateCustomBattle", StringDB.LOC[30], fs)
        {
            // setup
            noStarName = StringDB.LOC[55];
            noPlanetName = StringDB.LOC[56];

            this.SuspendLayout();

            // buttons
            nextButton = Descriptor.CreateButton("NextButton");
            nextButton.Location = Descriptor.GetPoint("NextButtonPos");
            nextButton.ToolTipText = StringDB.LOC[0];
            nextButton.Click += new EventHandler(nextButton_Click);
            Controls.Add(nextButton);

            backButton = Descriptor.CreateButton("BackButton");
            backButton.Location = Descriptor.GetPoint("BackButtonPos");
            backButton.ToolTipText = StringDB.LOC[31];
            backButton.Click += new EventHandler(backButton_Click);
            Controls.Add(backButton);

            loadButton = Descriptor.CreateButton("LoadButton");
            loadButton.Location = Descriptor.GetPoint("LoadButtonPos");
            loadButton.ToolTipText = StringDB.LOC[32];
            loadButton.Click += new EventHandler(loadButton_Click);
            // Stays disabled until a scenario line has been single-clicked, so the load button is
            // never used while selectedScenario is unset.
            loadButton.Enabled = false;
            Controls.Add(loadButton);

            // controls
            scenarioPanel = new DescriptorScrollPanel("CreateCustomBattle\\FillListPanel");
            scenarioPanel.Location = Descriptor.GetPoint("ListPanelPos");
            Controls.Add(scenarioPanel);
            // events
            scenarioPanel.MouseDoubleClick += new MouseEventHandler(scenarioPanel_MouseDoubleClick);
            scenarioPanel.MouseClick += new MouseEventHandler(scenarioPanel_MouseClick);

            CreateSettingControls();

            CreatePlayerSelectionControls();

            // Must run after CreatePlayerSelectionControls because it ends in SetControlAttacker,
            // which shows and hides the AI/human buttons created there.
            InitSetup();

            FillScenarioBox();

            this.ResumeLayout();
        }

        #region Event Handling

        /// <summary>
        /// Only a click that lands on a scenario line changes the selection; a click on empty panel
        /// space keeps the previous selection and the load button state.
        /// </summary>
        private void scenarioPanel_MouseClick(object sender, MouseEventArgs e)
        {
            SelectScenarioControl.ScenarioFileLine sfl = scenarioPanel.ItemUnderMouse as SelectScenarioControl.ScenarioFileLine;

            if (sfl != null)
            {
                selectedScenario = sfl;
                loadButton.Enabled = true;
            }
        }

        /// <summary>
        /// In WinForms a double-click also raises MouseClick first, so selectedScenario normally
        /// already holds the line under the mouse when this runs.
        /// </summary>
        private void scenarioPanel_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            LoadScenario();
        }

        /// <summary>
        /// Replaces setup with the data read from the selected file, pushes its values into the
        /// controls, then goes straight on to the force selection screen. Any exception on that
        /// path, including one from the next screen's construction, is caught, reported to the
        /// user, and setup is put back to the object held before the load.
        /// </summary>
        private void LoadScenario()
        {
            // save the current working setup
            CustomBattleData backup = setup;

            try
            {
                // Symbol bookkeeping is cleared before the file is parsed so the loaded players
                // can claim symbols without clashing with those taken by InitSetup.
                PlayerSymbolSet.ResetUsedSymbols();
                string path = Path.Combine(selectedScenario.FilePath, selectedScenario.FileName);
                setup = new CustomBattleData(path);
                // While true, the setting handlers that check this flag leave Settings.Default
                // unchanged, so loading a scenario does not overwrite the user's saved
                // preferences.
                justLoaded = true;

                // set UI to new scenario's values
                int index;
                // IndexOf returns -1 when the name is not in the box, and SelectedIndex = -1
                // clears the selection, so CopySettingsToSetup later finds no matching type.
                if (setup.starType != null)
                    index = starTypeBox.Items.IndexOf(setup.starType.Name);
                else
                    index = starTypeBox.Items.IndexOf(noStarName);
                starTypeBox.SelectedIndex = index;

                if (setup.planetType != null)
                    index = planetTypeBox.Items.IndexOf(setup.planetType.ScreenName);
                else
                    index = planetTypeBox.Items.IndexOf(noPlanetName);
                planetTypeBox.SelectedIndex = index;

                // A zero limit in the file leaves the field at its current value. A nonzero value
                // outside the field's 1000 to 1000000 range makes NumericUpDown throw, which lands
                // in the catch below.
                if (setup.PointLimitAttacker != 0)
                    pointLimitBoxAttacker.Value = setup.PointLimitAttacker;
                if (setup.PointLimitDefender != 0)
                    pointLimitBoxDefender.Value = setup.PointLimitDefender;
                // The stored tech limit is used directly as the index into the tech level box,
                // whose entries are the levels 0 up to the highest level found.
                techLevelBox.SelectedIndex = setup.TechLimit;
                timeLimitBox.Selected = setup.TimeLimit;
                deployTickBox.Selected = setup.Deploy;
                // Cleared before leaving the screen so that later edits made here by the user are
                // saved again.
                justLoaded = false;

                // consistent with single player start game logic GotoPrep_Click
                GotoChooseForces();
            }
            catch
            {
                // The catch takes every exception type, so a missing file, bad XML or out-of-range
                // value all end here with the same message.
                Sound2D.PlaySFX("CampaignMoveFail");
                NotificationDialog.Show(StringDB.LOC[35], StringDB.LOC[36]);
                // just to make sure...
                setup = backup;
                justLoaded = false;
            }
        }

        /// <summary>
        /// CopySettingsToSetup must run first so the next screen receives the values currently
        /// shown in the controls rather than stale ones in setup.
        /// </summary>
        private void GotoChooseForces()
        {
            CopySettingsToSetup();

            FrontEndBackground background = new FrontEndBackground();
            // get a modable background image
            string path = Armada.GetLastModablePath("Art\\UI\\battleLoadingScreen.jpg");
            background.BackgroundImage = new Bitmap(path);
            ChooseForcesControl cfc = new ChooseForcesControl(background, setup);
            background.AddCenteredControl(cfc);

            // The full-screen control is set as the background's next screen before switching to
            // it.
            background.NextScreen = FSControl;
            FSControl.GotoScreen(background, false);
        }

        /// <summary>
        /// Moves the control values into setup and replaces any null per-player item or technology
        /// list with an empty one so later screens can add to them. Difficulty is taken from the
        /// combo box index cast to Game.Difficulty, so the box order must match that enum.
        /// </summary>
        private void CopySettingsToSetup()
        {
            // make sure the lists are initialized
            setup.PointLimitAttacker = (int)pointLimitBoxAttacker.Value;
            setup.PointLimitDefender = (int)pointLimitBoxDefender.Value;
            setup.TechLimit = techLevelBox.SelectedIndex;
            setup.TimeLimit = timeLimitBox.Selected;
            setup.Deploy = deployTickBox.Selected;

            // Loaded scenarios or the default data may leave some of these slots null.
            for (int i = 0; i < setup.selectedItems.Length; i++)
            {
                if (setup.selectedItems[i] == null)
                    setup.selectedItems[i] = new List<Pair<MilitaryProductionItem, int>>();
            }

            for (int i = 0; i < setup.technologies.Length; i++)
            {
                if (setup.technologies[i]==null)
                    setup.technologies[i] = new List<TechnologyItem>();
            }

            // set Planet-/StarType from User Settings
            setup.planetType = PlanetType.items.Find(x => x.ScreenName == (string)planetTypeBox.SelectedItem);
            // When the no-star or no-planet entry is selected, or nothing is selected after a
            // load, Find returns null and the battle gets no star or planet type.
            setup.starType = StarType.items.Find(x => x.Name == (string)starTypeBox.SelectedItem);

            // set control from user settings
            setup.ControlAttacker = Settings.Default.CBControlAttacker;

            // set difficulty in battle setup
            setup.Difficulty = 
                (Game.Difficulty)difficultyBox.SelectedIndex;
        }

        private void loadButton_Click(object sender, EventArgs e)
        {
            LoadScenario();
        }

        #endregion

        #region Controls Creation

        /// <summary>
        /// All boxes share one text style and colour set from the descriptor. Each field starts
        /// from its saved Settings.Default value, so the previous session's choices reappear.
        /// </summary>
        private void CreateSettingControls()
        {
            CommonUI.TextStyle ts = Descriptor.GetTextStyle("BoxStyle");
            CommonUI.ColorSet cs = Descriptor.GetColor("BoxColor");

            // creation of ComboBox for difficulty
            difficultyBox = new ComboBox();
            difficultyBox.Bounds = Descriptor.GetArea("DifficultyBox");
            difficultyBox.Font = ts.font;
            difficultyBox.ForeColor = ts.color;
            difficultyBox.BackColor = cs.color;
            difficultyBox.FlatStyle = FlatStyle.Flat;
            // The box is filled before its handler is attached, so the initial selection does not
            // raise a write to the settings.
            FillDifficultyBox(difficultyBox);
            difficultyBox.SelectedIndexChanged += 
                    new EventHandler(difficultyBox_SelectedIndexChanged);
            Controls.Add(difficultyBox);

            // creation of ComboBox for planet type
            planetTypeBox = new ComboBox();
            planetTypeBox.Bounds = Descriptor.GetArea("PlanetTypeBox");
            planetTypeBox.Font = ts.font;
            planetTypeBox.ForeColor = ts.color;
            planetTypeBox.BackColor = cs.color;
            planetTypeBox.FlatStyle = FlatStyle.Flat;
            // Unlike the difficulty box, this handler is attached before filling, so the initial
            // selection fires it and loads the planet preview bitmap; it also writes the chosen
            // name back to the settings.
            planetTypeBox.SelectedIndexChanged +=
                    new EventHandler(planetTypeBox_SelectedIndexChanged);
            FillPlanetTypeBox(planetTypeBox);
            Controls.Add(planetTypeBox);

            // creation of ComboBox for star type
            starTypeBox = new ComboBox();
            starTypeBox.Bounds = Descriptor.GetArea("StarTypeBox");
            starTypeBox.Font = ts.font;
            starTypeBox.ForeColor = ts.color;
            starTypeBox.BackColor = cs.color;
            starTypeBox.FlatStyle = FlatStyle.Flat;
            // Attached before filling for the same reason as the planet box: the initial selection
            // loads the star preview bitmap.
            starTypeBox.SelectedIndexChanged +=
                    new EventHandler(starTypeBox_SelectedIndexChanged);
            FillStarTypeBox(starTypeBox);
            Controls.Add(starTypeBox);

            // creation of ComboBox for tech level
            techLevelBox = new ComboBox();
            techLevelBox.Bounds = Descriptor.GetArea("TechLevelBox");
            techLevelBox.Font = ts.font;
            techLevelBox.ForeColor = ts.color;
            techLevelBox.BackColor = cs.color;
            techLevelBox.FlatStyle = FlatStyle.Flat;
            FillTechLevelBox(techLevelBox);
            techLevelBox.SelectedIndexChanged +=
                    new EventHandler(techLevelBox_SelectedIndexChanged);
            Controls.Add(techLevelBox);

            // creation of NumericUpDown field for point limit
            pointLimitBoxAttacker = new NumericUpDown();
            pointLimitBoxAttacker.Bounds =
                                        Descriptor.GetArea("PointLimitBox1");
            pointLimitBoxAttacker.Font = ts.font;
            pointLimitBoxAttacker.ForeColor = ts.color;
            pointLimitBoxAttacker.BackColor = cs.color;
            pointLimitBoxAttacker.BorderStyle = BorderStyle.FixedSingle;
            // Values step in thousands between 1000 and 1000000; assigning a Value outside that
            // range throws, including a saved setting outside it.
            pointLimitBoxAttacker.Maximum = 1000000;
            pointLimitBoxAttacker.Minimum = 1000;
            pointLimitBoxAttacker.Increment = 1000;
            pointLimitBoxAttacker.Value = Settings.Default.CBPointLimitAttacker;
            pointLimitBoxAttacker.ValueChanged +=
                    new EventHandler(pointLimitBoxAttacker_ValueChanged);
            Controls.Add(pointLimitBoxAttacker);

            // creation of NumericUpDown field for point limit
            pointLimitBoxDefender = new NumericUpDown();
            pointLimitBoxDefender.Bounds =
                                        Descriptor.GetArea("PointLimitBox2");
            pointLimitBoxDefender.Font = ts.font;
            pointLimitBoxDefender.ForeColor = ts.color;
            pointLimitBoxDefender.BackColor = cs.color;
            pointLimitBoxDefender.BorderStyle = BorderStyle.FixedSingle;
            pointLimitBoxDefender.Maximum = 1000000;
            pointLimitBoxDefender.Minimum = 1000;
            pointLimitBoxDefender.Increment = 1000;
            pointLimitBoxDefender.Value = Settings.Default.CBPointLimitDefender;
            pointLimitBoxDefender.ValueChanged +=
                    new EventHandler(pointLimitBoxDefender_ValueChanged);
            Controls.Add(pointLimitBoxDefender);

            // timelimit box
            timeLimitBox = Descriptor.CreateTickBox("TimeLimitTickBox");
            timeLimitBox.Location = Descriptor.GetPoint("TimeLimitTickBoxPos");
            timeLimitBox.ToolTipText = StringDB.LOC[37];
            timeLimitBox.Selected = Settings.Default.CBTimeLimit;
            timeLimitBox.Click += new EventHandler(timeLimitBox_Click);
            Controls.Add(timeLimitBox);

            // deployment box
            deployTickBox = Descriptor.CreateTickBox("DeployTickBox");
            deployTickBox.Location = Descriptor.GetPoint("DeployTickBoxPos");
            deployTickBox.ToolTipText = StringDB.LOC[38];
            deployTickBox.Selected = Settings.Default.CBDeployment;
            deployTickBox.Click += new EventHandler(deployTickBox_Click);
            Controls.Add(deployTickBox);
        }

        /// <summary>
        /// The tick box does not toggle itself; the handler flips Selected and stores it. These
        /// tick handlers write the setting without checking justLoaded, since only user clicks
        /// reach them.
        /// </summary>
        private void deployTickBox_Click(object sender, EventArgs e)
        {
            // first mouse click always = is pressed
            deployTickBox.Selected = !deployTickBox.Selected;
            Settings.Default.CBDeployment = deployTickBox.Selected;
        }

        private void timeLimitBox_Click(object sender, EventArgs e)
        {
            // first mouse click always = is pressed
            timeLimitBox.Selected = !timeLimitBox.Selected;
            Settings.Default.CBTimeLimit = timeLimitBox.Selected;
        }

        /// <summary>
        /// Saved only for user edits; LoadScenario changes to the value raise this too but are
        /// skipped through justLoaded.
        /// </summary>
        private void pointLimitBoxDefender_ValueChanged(object sender, EventArgs e)
        {
            if (!justLoaded)
            {
                Settings.Default.CBPointLimitDefender = (int)pointLimitBoxDefender.Value;
            }
        }

        private void pointLimitBoxAttacker_ValueChanged(object sender, EventArgs e)
        {
            if (!justLoaded)
            {
                Settings.Default.CBPointLimitAttacker = (int)pointLimitBoxAttacker.Value;
            }
        }

        /// <summary>
        /// The same justLoaded guard applies to the tech level and difficulty boxes.
        /// </summary>
        private void techLevelBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (!justLoaded)
            {
                Settings.Default.CBTechLevel = techLevelBox.SelectedIndex;
            }
        }

        private void difficultyBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (!justLoaded)
            {
                Settings.Default.CBDifficulty = difficultyBox.SelectedIndex;
            }
        }

        /// <summary>
        /// Slot order 0 attacker, 1 attacker ally, 2 defender, 3 defender ally matches both the
        /// button arrays and setup.Factions, which the cycle handlers rely on when mapping a button
        /// back to its slot.
        /// </summary>
        private void CreatePlayerSelectionControls()
        {
            for (int i = 0; i < 4; i++)
            {
                // create faction select
                // buttons
                string prefix = "Attacker";
                switch (i)
                {
                    case 1:
                        prefix = "AttackerAlly";
                        break;

                    case 2:
                        prefix = "Defender";
                        break;

                    case 3:
                        prefix = "DefenderAlly";
                        break;
                }



                // One shared click handler per direction serves all four slots; it finds the slot
                // by searching the button array for the sender.
                ImageButton prev = Descriptor.CreateButton("PreviousFactionButton");
                prev.Location = Descriptor.GetPoint(prefix + "PrevFacButtonPos");
                prev.ToolTipText = StringDB.LOC[39];
                prev.Click += new EventHandler(prevButton_Click);
                Controls.Add(prev);
                // Stored by slot index so prevButton_Click can map the clicked button back to its
                // slot.
                prevFacButtons[i] = prev;

                ImageButton next = Descriptor.CreateButton("NextFactionButton");
                next.Location = Descriptor.GetPoint(prefix + "NextFacButtonPos");
                next.ToolTipText = StringDB.LOC[39];
                next.Click += new EventHandler(nextFacButton_Click);
                Controls.Add(next);
                nextFacButtons[i] = next;
            }

            // buttons to define wether battle should be computer or human controlled
            attackerAIButton = Descriptor.CreateButton("AIControlButton");
            attackerAIButton.Location =
                Descriptor.GetPoint("AttackerControlButtonPos");
            attackerAIButton.ToolTipText = StringDB.LOC[40];
            attackerAIButton.Click += new EventHandler(attackerAIButton_Click);
            Controls.Add(attackerAIButton);

            // Placed at the same point as the attacker AI button; SetControlAttacker keeps exactly
            // one of the two visible, so they act as a single toggle.
            attackerHumanButton = Descriptor.CreateButton("HumanControlButton");
            attackerHumanButton.Location = Descriptor.GetPoint("AttackerControlButtonPos");
            attackerHumanButton.ToolTipText = StringDB.LOC[41];
            attackerHumanButton.Click += new EventHandler(attackerHumanButton_Click);
            Controls.Add(attackerHumanButton);

            // buttons to define wether battle should be computer or human controlled
            defenderAIButton = Descriptor.CreateButton("AIControlButton");
            defenderAIButton.Location = Descriptor.GetPoint("DefenderControlButtonPos");
            defenderAIButton.ToolTipText = StringDB.LOC[40];
            defenderAIButton.Click += new EventHandler(defenderAIButton_Click);
            Controls.Add(defenderAIButton);

            defenderHumanButton = Descriptor.CreateButton("HumanControlButton");
            defenderHumanButton.Location = Descriptor.GetPoint("DefenderControlButtonPos");
            defenderHumanButton.ToolTipText = StringDB.LOC[41];
            defenderHumanButton.Click += new EventHandler(defenderHumanButton_Click);
            Controls.Add(defenderHumanButton);
        }

        /// <summary>
        /// The box lists levels 0 up to the highest development option level of any technology. For
        /// example, a highest level of 3 gives four entries and index 3 is the top level.
        /// </summary>
        static private void FillTechLevelBox(ComboBox tb)
        {
            // determine maximum tech level
            int maxlevel = 0;
            foreach (TechnologyItem ti in TechnologyItem.Items)
            {
                foreach (TechnologyItem.DevelopmentOption tdo in
                         ti.DevelopmentOptions)
                {
                    if (tdo.Level > maxlevel)
                        maxlevel = (int)tdo.Level;
                }
            }

            for (int i = 0; i <= maxlevel; i++)
                tb.Items.Add(StringDB.LOC[42] + i);

            // A saved index past the end is clamped to the top level; with four entries a saved 7
            // selects index 3.
            if (Settings.Default.CBTechLevel < tb.Items.Count)
                tb.SelectedIndex = Settings.Default.CBTechLevel;
            else
                tb.SelectedIndex = tb.Items.Count - 1;
        }

        /// <summary>
        /// Four entries in a fixed order; their index is cast straight to Game.Difficulty in
        /// CopySettingsToSetup.
        /// </summary>
        static private void FillDifficultyBox(ComboBox db)
        {
            db.Items.Add(StringDB.LOC[43]);
            db.Items.Add(StringDB.LOC[44]);
            db.Items.Add(StringDB.LOC[45]);
            db.Items.Add(StringDB.LOC[46]);

            // A saved index past the four entries falls back to the second one, index 1.
            if (Settings.Default.CBDifficulty < db.Items.Count)
                db.SelectedIndex = Settings.Default.CBDifficulty;
            else
                db.SelectedIndex = 1;
        }

        /// <summary>
        /// Random star types are left out, and the no-star entry is appended last, so it is never
        /// index 0 while at least one type is listed.
        /// </summary>
        static private void FillStarTypeBox(ComboBox sb)
        {
            foreach (StarType st in StarType.items)
            {
                if (!st.random)
                    sb.Items.Add(st.Name);
            }

            sb.Items.Add(noStarName);
            int index = sb.Items.IndexOf(Settings.Default.CBStarType);
            // An unknown saved name selects the first entry.
            if (index != -1)
                sb.SelectedIndex = index;
            else
                sb.SelectedIndex = 0;
        }

        /// <summary>
        /// Planet types are listed only when neither random nor marked invalid; the no-planet entry
        /// again goes last.
        /// </summary>
        static private void FillPlanetTypeBox(ComboBox sb)
        {
            foreach (PlanetType pt in PlanetType.items)
            {
                if (!pt.random && pt.isValid)
                    sb.Items.Add(pt.ScreenName);
            }

            sb.Items.Add(noPlanetName);

            int index = sb.Items.IndexOf(Settings.Default.CBPlanetType);
            if (index != -1)
                sb.SelectedIndex = index;
            else
                sb.SelectedIndex = 0;
        }

        /// <summary>
        /// Builds one NewPlayer per generic faction, in Faction.Factions order, and that list is
        /// what the faction cycle buttons step through. At least two generic factions are needed,
        /// because the attacker and defender slots take the first two; the ally slots keep whatever
        /// the new CustomBattleData holds.
        /// </summary>
        private void InitSetup()
        {
            // helper
            PlayerSymbolSet.ResetUsedSymbols();

            foreach (Faction fa in Faction.Factions)
            {
                if (fa.Generic)
                {
                    NewPlayer player = new NewPlayer();
                    player.faction = fa;

                    // A faction symbol set of -1 means none is fixed, so the first unused symbol
                    // index is taken instead.
                    if (fa.SymbolSet == -1)
                    {
                        int num = PlayerSymbolSet.GetFirstUnusedIndex();
                        player.SymbolSet = new PlayerSymbolSet(num,
                                                               fa.Race);
                    }

                    else
                    {
                        player.SymbolSet =
                            new PlayerSymbolSet(fa.SymbolSet, fa.Race);
                    }

                    players.Add(player);
                }
            }

            // Slot 0 is the attacker and slot 2 the defender; OnPaint draws these two without a
            // null check, so they must stay filled.
            setup.Factions[0] = players[0];
            setup.Factions[2] = players[1]; // default values

            // set up user defined setting values
            SetControlAttacker(Settings.Default.CBControlAttacker);
        }

        /// <summary>
        /// Lists built-in battles from the last modable scenarios folder, minus the default
        /// campaign battle file, sorted oldest first by last write time when sortByDate is set and
        /// by name otherwise. User battles from the user folder follow, with the last custom and
        /// last campaign battle files moved to the top.
        /// </summary>
        private void FillScenarioBox()
        {
            PanelDescriptor pd = PanelDescriptor.GetDescriptor("CreateCustomBattle\\FillListPanel");
            List<IViewableListItem> items = new List<IViewableListItem>();

            string pattern = "*.xml";
            string dir = "Scenarios\\Battles";
            dir = Armada.GetLastModableFolderPath(dir);
            DirectoryInfo info = new DirectoryInfo(dir);

            FileSystemInfo[] files = info.GetFileSystemInfos(pattern);

            // quick and dirty way to exclude default campaign battle from the
            // list
            List<FileSystemInfo> fileList = new List<FileSystemInfo>(files);
            // The default file is removed by exact file name, so a renamed copy would still
            // appear.
            fileList.RemoveAll(x => { return x.Name == "CustomBattleDefault.xml"; });
            
            // sort list
            if(sortByDate)
                fileList.Sort((x,y) => { return Comparer<DateTime>.Default.Compare(x.LastWriteTimeUtc, y.LastWriteTimeUtc); });
            else
                fileList.Sort((x,y) => { return Comparer<string>.Default.Compare(x.Name, y.Name); });

            // Built-in lines get false as their last argument, the same value used below for the
            // two last-battle files.
            foreach (FileSystemInfo file in fileList)
            {
                SelectScenarioControl.ScenarioFileLine sfl = 
                    new SelectScenarioControl.ScenarioFileLine(pd, dir, 
                                            file.Name, false);
                items.Add(sfl);
            }

            // add user provided battles
            try
            {
                // Any failure reading the user folder, for example when it does not exist, is
                // swallowed, leaving only the built-in battles.
                dir = Armada.UserCustomBattlePath + Path.DirectorySeparatorChar;
                info = new DirectoryInfo(dir);
                FileSystemInfo[] userFiles = info.GetFileSystemInfos(pattern);
                // pre-create the last custombattle for easy retrieval
                foreach (FileSystemInfo file in userFiles)
                {
                    // Each match is inserted at position 0, so if both files exist the one
                    // enumerated later ends up first.
                    if (file.Name == "LastCustomBattle.xml" || file.Name ==
                        "LastCampaignBattle.xml")
                    {
                        SelectScenarioControl.ScenarioFileLine sfl =
                               new SelectScenarioControl.ScenarioFileLine(pd, dir,
                                                       file.Name, false);
                        items.Insert(0, sfl);
                    }

                    else
                    {
                        // Other user files are appended after the built-in battles and marked with
                        // true.
                        SelectScenarioControl.ScenarioFileLine sfl =
                               new SelectScenarioControl.ScenarioFileLine(pd, dir,
                                                       file.Name, true);
                        items.Add(sfl);
                    }
                }
            }
            catch
            {
            }

            scenarioPanel.ItemList = items;
        }

        /// <summary>
        /// True means the human plays the attacker: the attacker shows its human button and the
        /// defender its AI button, and false shows the reverse. Clicking whichever button is
        /// visible on either side flips the value, because the four click handlers pass the
        /// opposite of the current state.
        /// </summary>
        private void SetControlAttacker(bool yes)
        {
            if (yes)
            {
                attackerHumanButton.Show();
                attackerAIButton.Hide();
                defenderAIButton.Show();
                defenderHumanButton.Hide();
            }
            else
            {
                attackerHumanButton.Hide();
                attackerAIButton.Show();
                defenderAIButton.Hide();
                defenderHumanButton.Show();
            }

            // Also runs from InitSetup, where it writes back the value it was just given from the
            // settings.
            if (!justLoaded)
            {
                Settings.Default.CBControlAttacker = yes;
            }

        }
        #endregion

        /// <summary>
        /// Draws the labels, the chosen faction names and small symbols, and the star and planet
        /// previews, all at positions read from the descriptor.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            Graphics g = e.Graphics;

            CommonUI.TextStyle ts;
            Point p;

            // labels of everything
            // first labels for the settings fields
            ts = Descriptor.GetTextStyle("LabelStyle");
            p = Descriptor.GetPoint("EnvironmentLabelPos");
            g.DrawString(StringDB.LOC[47], ts.font, ts.brush, p);

            p = Descriptor.GetPoint("DifficultyLabelPos");
            g.DrawString(StringDB.LOC[48], ts.font, ts.brush, p);

            p = Descriptor.GetPoint("TechLevelLabelPos");
            g.DrawString(StringDB.LOC[49], ts.font, ts.brush, p);

            p = Descriptor.GetPoint("PointLimitLabelPos1");
            g.DrawString(StringDB.LOC[50], ts.font, ts.brush, p);

            p = Descriptor.GetPoint("PointLimitLabelPos2");
            g.DrawString(StringDB.LOC[51], ts.font, ts.brush, p);

            p = Descriptor.GetPoint("TimeLimitLabelPos");
            g.DrawString(StringDB.LOC[52], ts.font, ts.brush, p);

            p = Descriptor.GetPoint("DeployLabelPos");
            g.DrawString(StringDB.LOC[53], ts.font, ts.brush, p);

            // now get player names and symbols
            p = Descriptor.GetPoint("PlayersLabelPos");
            g.DrawString(StringDB.LOC[54], ts.font, ts.brush, p);

            ts = Descriptor.GetTextStyle("PlayerNameStyle");

            p = Descriptor.GetPoint("AttackerNamePos");
            // Slots 0 and 2 are drawn without a null check; the cycle handlers never set them to
            // null.
            g.DrawString(setup.Factions[0].faction.FullName, ts.font, ts.brush, p);

            Rectangle r = Descriptor.GetArea("AttackerSymbolArea");
            p = r.Location;
            g.DrawImage(setup.Factions[0].SymbolSet.SmallSymbol, p);

            // Ally slots can be empty, shown by leaving their name and symbol out.
            if (setup.Factions[1] != null)
            {
                p = Descriptor.GetPoint("AttackerAllyNamePos");
                g.DrawString(setup.Factions[1].faction.FullName, ts.font, ts.brush, p);

                r = Descriptor.GetArea("AttackerAllySymbolArea");
                p = r.Location;
                g.DrawImage(setup.Factions[1].SymbolSet.SmallSymbol, p);
            }

            p = Descriptor.GetPoint("DefenderNamePos");
            g.DrawString(setup.Factions[2].faction.FullName, ts.font, ts.brush, p);

            r = Descriptor.GetArea("DefenderSymbolArea");
            p = r.Location;
            g.DrawImage(setup.Factions[2].SymbolSet.SmallSymbol, p);

            if (setup.Factions[3] != null)
            {
                p = Descriptor.GetPoint("DefenderAllyNamePos");
                g.DrawString(setup.Factions[3].faction.FullName, ts.font,
                             ts.brush, p);

                r = Descriptor.GetArea("DefenderAllySymbolArea");
                p = r.Location;
                g.DrawImage(setup.Factions[3].SymbolSet.SmallSymbol, p);
            }

            // The preview bitmaps are null when the no-star or no-planet entry is selected, and
            // then nothing is drawn there.
            r = Descriptor.GetArea("StarTypeArea");
            if (starTypeBM != null)
                g.DrawImage(starTypeBM, r);
            r = Descriptor.GetArea("PlanetTypeArea");
            if (planetTypeBM != null)
                g.DrawImage(planetTypeBM, r);
        }

        #region Event handler
        private void nextButton_Click(object sender, EventArgs e)
        {
            GotoChooseForces();
        }

        private void backButton_Click(object sender, EventArgs e)
        {
            // Leaves the screen without applying any settings to a battle.
            FSControl.GotoNextScreen(true);
        }

        /// <summary>
        /// Defender human and attacker AI buttons both hand control to the attacker side; the other
        /// two take it away.
        /// </summary>
        private void defenderHumanButton_Click(object sender, EventArgs e)
        {
            SetControlAttacker(true);
        }

        private void defenderAIButton_Click(object sender, EventArgs e)
        {
            SetControlAttacker(false);
        }

        private void attackerHumanButton_Click(object sender, EventArgs e)
        {
            SetControlAttacker(false);
        }

        private void attackerAIButton_Click(object sender, EventArgs e)
        {
            SetControlAttacker(true);
        }

        /// <summary>
        /// Steps a slot forward through the players list, where index -1 stands for an empty slot.
        /// The main slots 0 and 2 skip -1 and can never become empty. A candidate is rejected only
        /// when the partner slot on the same side holds it, so the same faction may fight on both
        /// sides.
        /// </summary>
        private void nextFacButton_Click(object sender, EventArgs e)
        {
            int buttonPtr = -1;
            int i;

            for (i = 0; i < nextFacButtons.Length; i++)
            {
                if (nextFacButtons[i] == sender)
                {
                    buttonPtr = i;
                    break;
                }
            }

            // IndexOf returns -1 for an empty ally slot, so the search starts as if from the empty
            // position.
            int ptr = players.IndexOf(setup.Factions[buttonPtr]);
            int comparePtr = ptr;
            bool success;

            do
            {
                // Past the last player the index wraps to -1. With three players a main slot at 2
                // goes to -1, which the check below moves on to 0.
                comparePtr++;
                if (comparePtr > players.Count - 1)
                    comparePtr = -1;

                if (comparePtr == -1)
                {
                    // skip this in case allies are selected
                    if (buttonPtr == 0 || buttonPtr == 2)
                    {
                        comparePtr++;
                    }
                }

                // Back at the starting index means every candidate was tried or rejected, so
                // nothing changes.
                if (comparePtr == ptr)
                    break;

                // check if faction is already taken
                success = true;
                // Empty is never blocked by another slot; only a real player is checked against
                // the partner slot.
                if (comparePtr != -1)
                {
                    for (int k = 0; k < setup.Factions.Length; k++)
                    {
                        // Only pairs 0 with 1 and 2 with 3 fail. For example, with an empty
                        // attacker ally and the attacker on players[0], candidate 0 is rejected
                        // and players[1] is taken.
                        if (k != buttonPtr && setup.Factions[k] ==
                            players[comparePtr])
                        {
                            if (buttonPtr == 0 && k==1) 
                                success = false;

                            if (buttonPtr == 1 && k==0)
                                success = false;

                            if (buttonPtr == 2 && k==3)
                                success = false;
                    
                            if (buttonPtr == 3 && k==2)
                                success = false;

                            if (!success) break;
                        }
                    }
                }
            }
            while (!success);

            // A full cycle ends here without touching the slot or repainting.
            if (comparePtr == ptr)
                return;
            if (comparePtr == -1)
            {
                setup.Factions[buttonPtr] = null;
            }
            else
                setup.Factions[buttonPtr] = players[comparePtr];
            // Repaint so OnPaint shows the new faction name and symbol.
            Invalidate();
        }

        /// <summary>
        /// Mirror of nextFacButton_Click stepping backwards, with the same -1 empty slot,
        /// partner-slot rule and stop on returning to the start.
        /// </summary>
        private void prevButton_Click(object sender, EventArgs e)
        {
            int buttonPtr = -1;
            int i;

            for (i = 0; i < prevFacButtons.Length; i++)
            {
                if (prevFacButtons[i] == sender)
                {
                    buttonPtr = i;
                    break;
                }
            }

            int ptr = players.IndexOf(setup.Factions[buttonPtr]);
            int comparePtr = ptr;
            bool success;

            do
            {
                comparePtr--;

                // From -1 the next step is -2, which wraps to the last player; for an empty ally
                // slot the search therefore starts from the end.
                if (comparePtr < -1)
                    comparePtr = players.Count - 1;

                // A main slot moving down from index 0 jumps straight to the last player instead
                // of becoming empty.
                if (comparePtr == -1)
                {
                    // skip this in case allies are selected
                    if (buttonPtr == 0 || buttonPtr == 2)
                    {
                        comparePtr = players.Count - 1;
                    }
                }

                // wrapped around to original
                if (comparePtr == ptr)
                    break;

                // check if faction is already taken
                success = true;
                if (comparePtr != -1)
                {
                    for (int k = 0; k < setup.Factions.Length; k++)
                    {
                        if (k != buttonPtr && setup.Factions[k] ==
                            players[comparePtr])
                        {
                            if (buttonPtr == 0 && k == 1)
                                success = false;

                            if (buttonPtr == 1 && k == 0)
                                success = false;

                            if (buttonPtr == 2 && k == 3)
                                success = false;

                            if (buttonPtr == 3 && k == 2)
                                success = false;

                            if (!success) break;
                        }
                    }
                }
            }
            while (!success);

            if (comparePtr == ptr)
                return;
            if (comparePtr == -1)
            {
                setup.Factions[buttonPtr] = null;
            }
            else
                setup.Factions[buttonPtr] = players[comparePtr];
            Invalidate();
        }

        /// <summary>
        /// Saves the chosen planet name unless a scenario load is in progress, then loads the
        /// preview bitmap for the matching planet type, or clears it when the no-planet entry
        /// matches none.
        /// </summary>
        private void planetTypeBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (!justLoaded)
            {
                Settings.Default.CBPlanetType = (string)planetTypeBox.SelectedItem;
            }

            // Matching is by screen name, so each listed name must belong to a single planet type
            // for the preview to be the right one.
            PlanetType pt = PlanetType.items.Find(x => x.ScreenName == (string)planetTypeBox.SelectedItem);

            if (pt == null)
            {
                Invalidate();
                planetTypeBM = null;
                return;
            }

            // The preview texture is the first frame of the type's texture element; for an element
            // named X the image key is @X_Frame0.
            string txname = "@" + pt.TextureElementName + "_Frame0";
            planetTypeBM = Armada.imageManager.LoadFile(txname);
            Invalidate();
        }

        /// <summary>
        /// Same flow as the planet handler but for star types, matched by Name.
        /// </summary>
        private void starTypeBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (!justLoaded)
            {
                Settings.Default.CBStarType = (string)starTypeBox.SelectedItem;
            }

            StarType st = StarType.items.Find(x => x.Name ==
                                           (string)starTypeBox.SelectedItem);

            if (st == null)
            {
                Invalidate();
                starTypeBM = null;
                return;
            }

            string txname = "@" + st.TextureElementName + "_Frame0";
            starTypeBM = Armada.imageManager.LoadFile(txname);
            Invalidate();
        }
        #endregion

        #region field data

        /// <summary>
        /// Indexed by the faction slot, 0 attacker, 1 attacker ally, 2 defender, 3 defender ally.
        /// </summary>
        private ImageButton[] prevFacButtons = new ImageButton[4];
        private ImageButton[] nextFacButtons = new ImageButton[4];

        private ImageButton nextButton;
        private ImageButton backButton;
        private ComboBox difficultyBox;
        private ComboBox starTypeBox;
        private ComboBox planetTypeBox;
        private ComboBox techLevelBox;
        private NumericUpDown pointLimitBoxAttacker;
        private NumericUpDown pointLimitBoxDefender;
        private ImageTickBox timeLimitBox;
        private ImageTickBox deployTickBox;
        private ImageButton attackerAIButton;
        private ImageButton attackerHumanButton;
        private ImageButton defenderAIButton;
        private ImageButton defenderHumanButton;

        private ImageButton loadButton;

        private DescriptorScrollPanel scenarioPanel;

        private Bitmap planetTypeBM;
        private Bitmap starTypeBM;

        /// <summary>
        /// Static so the static fill methods can append these entries; the constructor assigns them
        /// again with the same strings.
        /// </summary>
        static string noStarName = StringDB.LOC[55];
        static string noPlanetName = StringDB.LOC[56];

        /// <summary>
        /// Set only during LoadScenario to keep its control updates from being saved as user
        /// preferences.
        /// </summary>
        private bool justLoaded;
        /// <summary>
        /// Fixed at true here, so the built-in battles are listed by last write time.
        /// </summary>
        private bool sortByDate = true;

        /// <summary>
        /// Replaced by LoadScenario on success and restored from its backup on failure; the same
        /// object is passed on to ChooseForcesControl.
        /// </summary>
        private CustomBattleData setup = new CustomBattleData();
        /// <summary>
        /// One entry per generic faction; the faction cycle handlers store indexes into this list
        /// and put its entries into setup.Factions.
        /// </summary>
        private List<NewPlayer> players = new List<NewPlayer>();

        /// <summary>
        /// Null until a scenario line is clicked; LoadScenario builds the file path from its folder
        /// and file name.
        /// </summary>
        private SelectScenarioControl.ScenarioFileLine selectedScenario;
        #endregion
    }

}

/*
 * Runs a debug command console inside a user control: named commands are registered with a help
 * text and a handler, and pressing Enter runs the line the caret is on. ProcessCommandString picks
 * the registered name that is the longest prefix of that line and passes the rest to the handler,
 * whose bool result decides whether the line joins the recent list. That list is kept in the
 * second combo box under a placeholder at index 0 and written to RecentCommands.txt in the config
 * data folder after each success. The category and item combo boxes only append names to the text
 * box. The handlers read and change global game state, and they consume their argument text
 * through helpers like GetPlayer and GetInt.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Windows.Forms;
using Armada2526.CoreGame;
using Armada2526;
using Armada2526.CoreTypes;
using Armada2526.Battle;
using System.IO;
using Armada2526.D3DGraphics;
using Armada2526.Diplomacy;
using Armada2526.Battle.UI;
using Armada2526.Campaign;
using static Armada2526.CoreGame.Star;
using Armada2526.SharedUI;
using Armada2526.PBEM;

namespace Armada2526.DebugAndTest
{
    public partial class CommandConsole : UserControl
    {
        /// <summary>
        /// Pairs a typed command name with its help text and handler; ToString returns the name so
        /// comboBox1 can list Command objects directly, and its selection handler tells them apart
        /// from the placeholder string by type.
        /// </summary>
        private class Command
        {
            public string Name;
            public string HelpText;
            /// <summary>
            /// Receives the argument text after the command name has been cut off and trimmed, and
            /// returns whether the command worked; only a true result puts the line into the recent
            /// list.
            /// </summary>
            public ConsoleCommandMethod Method;

            public Command(string name, string help, ConsoleCommandMethod func)
            {
                Name = name;
                HelpText = help;
                Method = func;
            }

            public override string ToString()
            {
                return Name;
            }
        }

        /// <summary>
        /// Every registered command in registration order; lookup scans them all for the longest
        /// matching name, so order only matters when two names have the same length, and then the
        /// earlier one wins.
        /// </summary>
        List<Command> commands = new List<Command>();

        public CommandConsole()
        {
            InitializeComponent();

            //Add commands
            comboBox1.Items.Add("Select A Command");
            // Both placeholders must be at index 0 before anything else is added, because the
            // recent-list code treats index 0 as the placeholder: it saves from index 1 and
            // inserts new lines at index 1.
            comboBox2.Items.Add("Select Recent");

            // Loaded entries go straight after the placeholder, in the file's order, which is
            // newest first as saved.
            LoadRecentCommands();
            InitCategorySelector();
            // Commands appear in comboBox1 in this order because that box is not sorted.
            AddCommand("Help", "", Help);
            AddCommand("Add", "Name of item to add at current location", Add);
            AddCommand("AddCapability", "Capability name and level", AddCapability);
            AddCommand("AddMoney", "NameOfPlayer Amount", AddMoney);
            AddCommand("AddSecret", "Spy | NanoSpy | Name of ground unit", AddSecret);
            AddCommand("AddTech", "NameOfPlayer Tech", AddTech);
            AddCommand("AIControl", "NameOfPlayer", AIControl);
            AddCommand("AutoResolve", "NameOfBattleFile : If not given uses default", AutoResolve);
            AddCommand("BattleAI", "On\\Off", BattleAI);
            AddCommand("Control", "NameOfPlayerToControl", Control);
            AddCommand("DoReports", "Saves reports to disk", DoReports);
            AddCommand("Infect", "Infects selected colony: agentname amount", Infect);
            AddCommand("Kill", "Kill player. Suicide if no player given:", Kill);
            AddCommand("ListAllCapabilities", "No arguments", ListAllCapabilities);
            AddCommand("NewColony", "Starts a new colony at the current location", NewColony);
            AddCommand("OutputText", "Saves item text to disk", OutputText);
            AddCommand("SetAILiking", "p1 p2 value. Sets the value for p1 liking p2", SetAILiking);
            AddCommand("SetAITrust", "p1 p2 value. Sets the value for p1 trusting p2", SetAITrust);
            AddCommand("SetBattlePlanet", "Name of planet type", SetBattlePlanet);
            AddCommand("SetBattleStar", "Name of star type", SetBattleStar);
            AddCommand("SetBattleType", "ShipType number", SetBattleType);
            AddCommand("SetPublicOrder", "0-5: Set public order at the selected colony", SetPublicOrder);
            AddCommand("SetRelations", "p1 p2 rel: Set relations between p1 and p2. rel can be \"W P NA or DA\" for war, peace, non aggr or defensive alliance", SetRelations);            
            AddCommand("Setting", "Set a config setting. SettingName Value", Setting);
            AddCommand("ShowAIRelations", "p1 p2 Shows what p1 thinks of p2. If no p2 then shows reltions to all", ShowAIRelations);
            AddCommand("TestAlienHeadAnimations", "Opens testing dialog for given race", TestAlienHeadAnimations);
            AddCommand("TestDialogs", "Opens testing dialog", TestDialogs);
            AddCommand("TestIcons", "Opens dialog to show all production icons", TestIcons);
            AddCommand("TestMovementBorders", "Toggles test display for movement boundaries", TestMovementBorders);
            AddCommand("TestPS", "Name. Starts a test of the particle system", TestPS);
            AddCommand("TestVideo", "Plays a video in the test dialog", TestVideo);            
            AddCommand("View", "S D or G or Name of ship, defence, or ground unit", View);
            AddCommand("SetMPProfile", "Profile Number", SetMPProfile);

            // The Enter key is handled in code here rather than in the designer, and it is what
            // runs commands.
            textBox1.KeyPress += new KeyPressEventHandler(textBox1_KeyPress);
            // Index 0 is a string, not a Command, so the selection handlers fired by these
            // assignments append nothing.
            comboBox1.SelectedIndex = 0;
            comboBox2.SelectedIndex = 0;
        }        

        /// <summary>
        /// Moves focus to the text box each time the console is shown, so typing goes straight into
        /// it.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible)
            {
                textBox1.Focus();
            }
        }

        /// <summary>
        /// Handles only the Enter key; marking it handled stops the multiline box from adding its
        /// own line break, so output is added by NewLine and PrintLine instead. A blank or
        /// whitespace-only line is ignored without any output.
        /// </summary>
        void textBox1_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar != '\r')
            {
                return;
            }
            e.Handled = true;
            string line = GetCurrentLine();
            line = line.Trim();
            if (line == "")
            {
                return;
            }
            // Prints its own output and error text; the result only decides whether the line is
            // remembered.
            bool success = ProcessCommandString(line);

            // Moves the line to the top of the recent list so that each line appears once.
            // Example: with [placeholder, "AddMoney X 5", "Help"], running "Help" removes the old
            // entry and gives [placeholder, "Help", "AddMoney X 5"].
            if (success)
            {
                //need to remove any old instance of this command from recently
                //used commands
                object existingItem = null;
                foreach (object item in comboBox2.Items)
                {
                    if (line == item as string)
                    {
                        existingItem = item;
                        break;
                    }
                }
                if (existingItem != null)
                {
                    comboBox2.Items.Remove(existingItem);
                }
                // Index 1 is the first slot under the placeholder, so the newest line is always
                // first.
                comboBox2.Items.Insert(1, line);

                // The file is rewritten after every successful command, so the list survives a
                // restart.
                SaveRecentCommands();
            }
        }

        /// <summary>
        /// Saves at most 19 lines, the entries at indices 1 up to number - 1, joined by CRLF with
        /// no trailing line break. Example: 25 items gives number 20 and saves indices 1 to 19;
        /// only the placeholder gives an empty file. Any write failure is swallowed, and the
        /// console carries on without saving.
        /// </summary>
        void SaveRecentCommands()
        {
            string output = "";
            int number = Math.Min(20, comboBox2.Items.Count);
            for (int i = 1; i < number; i++)
            {
                output += comboBox2.Items[i];
                if (i != number - 1)
                {
                    output += "\r\n";
                }
            }
            try
            {
                string fileName = Path.Combine(Armada.ConfigDataPath, "RecentCommands.txt");
                File.WriteAllText(fileName, output);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Appends each line of the file after the placeholder; a missing or unreadable file leaves
        /// the list with just the placeholder. It must run after the placeholder has been added.
        /// </summary>
        void LoadRecentCommands()
        {
            string fileName = Path.Combine(Armada.ConfigDataPath, "RecentCommands.txt");
            try
            {
                string[] lines = File.ReadAllLines(fileName);
                foreach (string s in lines)
                {
                    comboBox2.Items.Add(s);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Finds the command by prefix on the raw line, so arguments need no separator. Example:
        /// "AddMoney X 5" matches both "Add" and "AddMoney"; the longer name wins and the handler
        /// gets "X 5". Because the match is a prefix, "Helpme" still runs Help with "me" as its
        /// argument.
        /// </summary>
        bool ProcessCommandString(string line)
        {
            Command realCommand = null;
            foreach (Command c in commands)
            {
                if (line.StartsWith(c.Name))
                {
                    if (realCommand == null ||
                        c.Name.Length > realCommand.Name.Length)
                    {
                        realCommand = c;
                    }
                }
            }
            // With no match the line is not passed to any handler, and false keeps it out of the
            // recent list.
            if (realCommand == null)
            {
                NewLine();
                PrintLine("Unknown Command\n");
                return false;
            }
            // Cuts off exactly the matched name and trims, so the handler sees only the arguments.
            line = line.Substring(realCommand.Name.Length);
            line = line.Trim();
            // A lone "?" prints the help text instead of running the command; it counts as
            // success, so "Name ?" is also stored as recent.
            if (line == "?")
            {
                NewLine();
                PrintLine(realCommand.HelpText);
                return true;
            }
            // Any exception from a handler ends here as "Command Failed" with a false result. This
            // is how parse failures in GetInt, int.Parse and missing game state reach the user.
            try
            {
                // The line break comes first so the output starts below the typed command.
                NewLine();
                bool success = realCommand.Method(line);
                return success;
            }
            catch
            {
                PrintLine("Command Failed");
                return false;
            }
        }            

        void textBox1_TextChanged(object sender, EventArgs e)
        {

        }        

        /// <summary>
        /// Only hides the control; its text, recent list and selections stay as they are for the
        /// next time it is shown.
        /// </summary>
        void button1_Click(object sender, EventArgs e)
        {
            Hide();
        }
        

        /// <summary>
        /// Writes the chosen command's help text on one line and its name plus a space on the next,
        /// so the user types the arguments after it. Resetting to index 0 lets the same command be
        /// chosen again, and the reset does not append anything because the placeholder is not a
        /// Command.
        /// </summary>
        private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            object obj = comboBox1.SelectedItem;
            if (obj is Command)
            {
                Command command = obj as Command;
                textBox1.AppendText(command.HelpText + "\r\n");
                textBox1.AppendText(command.Name + " ");
                comboBox1.SelectedIndex = 0;
                textBox1.Focus();
            }
        }

        private void label3_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Ignoring index 0 keeps the placeholder out of the text and also stops the reset at the
        /// end from appending again. The stored line is appended at the end of the text, ready to
        /// be run with Enter.
        /// </summary>
        private void comboBox2_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (comboBox2.SelectedIndex == 0)
            {
                return;
            }
            string command = comboBox2.SelectedItem as string;
            textBox1.AppendText(command);
            textBox1.Focus();
            comboBox2.SelectedIndex = 0;
        }

        /// <summary>
        /// Adds a leading space so that picked names become separate words after a command name.
        /// Unlike the other combo boxes it is not reset to the placeholder, so the chosen item
        /// stays shown.
        /// </summary>
        private void Selector_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (Selector.SelectedIndex == 0)
            {
                return;
            }
            string item = Selector.SelectedItem as string;
            textBox1.AppendText(" " + item);
            textBox1.Focus();            
        }

        /// <summary>
        /// Fills Selector with the names in the newly chosen category.
        /// </summary>
        private void CategorySelector_SelectedIndexChanged(object sender, EventArgs e)
        {
            string cat = CategorySelector.SelectedItem as string;
            FillSelector(cat);
        }

        /// <summary>
        /// Registers a command for typed lookup and shows it in comboBox1. Names are matched as
        /// prefixes, so a new name that begins another one is only chosen when the longer one does
        /// not match. For two equal names the first one registered always wins.
        /// </summary>
        public void AddCommand(string name, string helpText, ConsoleCommandMethod function)
        {
            Command command = new Command(name, helpText, function);
            commands.Add(command);
            comboBox1.Items.Add(command);
        }

        /// <summary>
        /// Text is always appended at the end of the text box, wherever the caret is.
        /// </summary>
        public void Print(string text)
        {
            textBox1.AppendText(text);
        }

        /// <summary>
        /// Uses CRLF, the line break that GetCurrentLine searches for.
        /// </summary>
        public void PrintLine(string text)
        {
            textBox1.AppendText(text);
            textBox1.AppendText("\r\n");
        }

        public void NewLine()
        {
            textBox1.AppendText("\r\n");
        }

        /// <summary>
        /// Returns the text of the caret's line, up to the next CRLF or the end of the text.
        /// Example: with Text "Help\r\nAdd X" and the caret on the second line, firstChar is 6, no
        /// CRLF follows, so the result is "Add X". A caret on an empty last line gives firstChar
        /// equal to TextLength and returns "".
        /// </summary>
        public string GetCurrentLine()
        {
            string all = textBox1.Text;
            string line = "";
            int firstChar = textBox1.GetFirstCharIndexOfCurrentLine();
            if (firstChar < textBox1.TextLength)
            {
                //There is some text so is not a new line that is up
                int nextNewLine = all.IndexOf("\r\n", firstChar);
                if (nextNewLine != -1)
                {
                    //there is a newline at end. 
                    //need to take substring
                    line = all.Substring(firstChar, nextNewLine - firstChar);
                }
                else
                {
                    line = all.Substring(firstChar);
                }
            }
            return line;
        }

        /// <summary>
        /// Takes the player named at the start of args, checking each player's FullName and then
        /// ShortName, in the order of Game.players; the first player that matches wins, not the
        /// longest name. On a match, args loses the name and is trimmed through the ref, so calls
        /// can be chained: "A B 0.5" gives player A, then player B, and leaves "0.5". On no match,
        /// args is left as it was. A null Game.players makes the foreach throw, which ends as
        /// "Command Failed".
        /// </summary>
        internal Player GetPlayer(ref string args)
        {
            Player player = null;
            foreach (Player p in Game.players)
            {
                if (args.StartsWith(p.FullName))
                {
                    args = args.Substring(p.FullName.Length);
                    args = args.Trim();
                    player = p;
                    break;
                }
                if (args.StartsWith(p.ShortName))
                {
                    args = args.Substring(p.ShortName.Length);
                    args = args.Trim();
                    player = p;
                    break;
                }
            }
            if (player == null)
            {
                PrintLine("Unknown player");
            }
            return player;
        }

        /// <summary>
        /// Reads an optional minus sign and then digits from the start of args, parses them, and
        /// leaves the trimmed rest in args. Example: "-25 rest" stops at index 3, returns -25 and
        /// leaves "rest". Empty args makes args[0] throw; no digits, a lone "-", or a value out of
        /// int range makes int.Parse throw. Each of these ends as "Command Failed".
        /// </summary>
        public int GetInt(ref string args)
        {
            int number = 0;
            if (args[0] == '-')
            {
                number++;
            }
            while (number < args.Length)
            {
                char c = args[number];
                if (c >= '0' && c <= '9')
                {
                    number++;
                }
                else
                {
                    break;
                }
            }
            int r = int.Parse(args.Substring(0, number));
            args = args.Substring(number);
            args = args.Trim();
            return r;
        }

        /// <summary>
        /// Finds the longest ID that starts args, across ship, defence and ground unit types. On
        /// equal length the earlier list wins, because the comparison is strictly greater. args is
        /// not changed; callers cut off prodItem.ID.Length themselves. Returns null when nothing
        /// matches.
        /// </summary>
        internal MilitaryProductionItem GetMilitaryItem(string args)
        {
            MilitaryProductionItem prodItem = null;
            foreach (ShipType t in ShipType.Types)
            {
                if (args.StartsWith(t.ID))
                {
                    if (prodItem == null ||
                        t.ID.Length > prodItem.ID.Length)
                    {
                        prodItem = t;
                    }

                }
            }
            foreach (DefenceType d in DefenceType.Types)
            {
                if (args.StartsWith(d.ID))
                {
                    if (prodItem == null ||
                        d.ID.Length > prodItem.ID.Length)
                    {
                        prodItem = d;
                    }
                }
            }
            foreach (GroundUnitType g in GroundUnitType.Types)
            {
                if (args.StartsWith(g.ID))
                {
                    if (prodItem == null ||
                        g.ID.Length > prodItem.ID.Length)
                    {
                        prodItem = g;
                    }
                }
            }
            return prodItem;
        }            
        
        /// <summary>
        /// Rebuilds Selector as the placeholder at index 0 followed by the sorted names of the
        /// category, and selects the placeholder. A null or unknown category matches no case and
        /// leaves only the placeholder.
        /// </summary>
        void FillSelector(string itemType)
        {
            Selector.Items.Clear();
            List<string> items = new List<string>();
            switch (itemType)
            {
                case "Ship Types":
                    foreach (ShipType t in ShipType.Types)
                    {
                        items.Add(t.ID);
                    }
                    break;                
                case "Ground Unit Types":
                    foreach (GroundUnitType t in GroundUnitType.Types)
                    {
                        items.Add(t.ID);
                    }
                    break;                
                case "Defence Types":
                    foreach (DefenceType d in DefenceType.Types)
                    {
                        items.Add(d.ID);
                    }
                    break;
                case "Races":
                    foreach (Race r in Race.Races)
                    {
                        items.Add(r.Name);
                    }
                    break;
                case "Players":
                    // The "Players" and "Colonies" entries check for null because those
                    // collections only exist once a game is loaded.
                    if (Game.players != null)
                    {
                        foreach (Player p in Game.players)
                        {
                            items.Add(p.FullName);
                        }
                    }
                    break;
                case "Capabilities":
                    foreach (CapabilityType ct in CapabilityType.Types)
                    {
                        items.Add(ct.Name);
                    }                    
                    break;
                case "Technologies":
                    foreach (TechnologyItem ti in TechnologyItem.Items)
                    {
                        items.Add(ti.Name);
                    }
                    break;
                case "Star Types":
                    foreach (StarType st in StarType.items)
                    {
                        items.Add(st.Name);
                    }
                    break;
                case "Planet Types":
                    foreach (PlanetType pt in PlanetType.items)
                    {
                        items.Add(pt.ScreenName);
                    }
                    break;
                case "Colonies":
                    if (Colony.Colonies != null)
                    {
                        foreach (Colony c in Colony.Colonies)
                        {
                            items.Add(c.Name);
                        }
                    }
                    break;
                case "Infections":
                    foreach (InfectionType it in InfectionType.Types)
                    {
                        items.Add(it.ID);
                    }
                    break;
                case "Facilities":
                    foreach (FacilityType f in FacilityType.Types)
                    {
                        items.Add(f.ID);
                    }
                    break;
                // Scenario names come from two relative folders resolved against the working
                // directory; the same folders are searched by SetBattleType, so a listed name can
                // be passed to it. A missing ..\config folder is ignored.
                case "Battle Scenarios":
                    {
                        string[] names = Directory.GetFiles("Scenarios\\Battles\\", "*.xml");
                        foreach (string name in names)
                        {
                            items.Add(Path.GetFileNameWithoutExtension(name));
                        }
                        try
                        {
                            names = Directory.GetFiles("..\\config\\", "*.xml");
                            foreach (string name in names)
                            {
                                items.Add(Path.GetFileNameWithoutExtension(name));
                            }
                        }
                        catch
                        {
                        }
                    }
                    break;
                case "Settings":
                    // Lists the names of the application settings, which the Setting command
                    // matches as prefixes.
                    SettingsPropertyValueCollection settings = Properties.Settings.Default.PropertyValues;
                    foreach (SettingsPropertyValue setting in settings)
                    {
                        items.Add(setting.Name);
                    }
                    break;
            }
            items.Sort();
            Selector.Items.Add("Select an Item");
            foreach (string item in items)
            {
                Selector.Items.Add(item);
            }
            Selector.SelectedIndex = 0;
        }

        /// <summary>
        /// CategorySelector is sorted, so it shows the categories alphabetically whatever the order
        /// they are added in. Nothing is selected afterwards, so SelectedItem is null and
        /// FillSelector leaves Selector with only its placeholder until a category is chosen.
        /// </summary>
        void InitCategorySelector()
        {
            CategorySelector.Items.Add("Battle Scenarios");
            CategorySelector.Items.Add("Facilities");
            CategorySelector.Items.Add("Races");
            CategorySelector.Items.Add("Players");
            CategorySelector.Items.Add("Capabilities");
            CategorySelector.Items.Add("Technologies");
            CategorySelector.Items.Add("Star Types");
            CategorySelector.Items.Add("Planet Types");
            CategorySelector.Items.Add("Colonies");
            CategorySelector.Items.Add("Infections");
            CategorySelector.Items.Add("Defence Types");
            CategorySelector.Items.Add("Ground Unit Types");
            CategorySelector.Items.Add("Ship Types");
            CategorySelector.Items.Add("Settings");

            FillSelector(CategorySelector.SelectedItem as string);
            Selector.SelectedIndex = 0;
        }

        #region Commands
        /// <summary>
        /// Hands the named player to human control; any text after the name is ignored.
        /// </summary>
        bool Control(string args)
        {
            Player pl = GetPlayer(ref args);
            if (pl != null)
            {
                Game.ChangePlayerAiControl(pl, false);
                PrintLine(pl.ShortName + " under human control");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Hands the named player to AI control; any text after the name is ignored.
        /// </summary>
        bool AIControl(string args)
        {
            Player pl = GetPlayer(ref args);
            if (pl != null)
            {
                Game.ChangePlayerAiControl(pl, true);
                PrintLine(pl.ShortName + " under AI control");
                return true;
            }
            return false;
        }

        bool Help(string args)
        {
            PrintLine("Select a command from the command box, then type in whatever paramaters are needed");
            PrintLine("and press return");
            PrintLine("Or just type in a command");
            PrintLine("Type the name of the command followed by a ? for help");
            return true;
        }

        /// <summary>
        /// Needs a player name and then a whole number. A positive amount is added as income from
        /// an unknown source; zero or a negative one is spent as an expense instead, so -30 spends
        /// 30. A missing number makes GetInt throw and ends as "Command Failed".
        /// </summary>
        bool AddMoney(string args)
        {
            Player pl = GetPlayer(ref args);
            if (pl != null)
            {
                int amount = GetInt(ref args);
                if (amount > 0)
                {
                    pl.AddMoney(Campaign.IncomeSummary.Source.Unknown, amount);
                }
                else
                {
                    pl.SpendMoney(Campaign.ExpenseSummary.Category.Unknown, -amount);
                }
                PrintLine("Money Added");
                return true;
            }
            PrintLine("Unknown Player");
            return false;            
        }

        /// <summary>
        /// Founds a colony for the UI player on the selected square with 1 population of that
        /// player's race. It needs empty arguments, a campaign, a square on the map, no colony
        /// there yet, and a UI player. Outside a campaign it fails with no message.
        /// </summary>
        bool NewColony(string args)
        {
            if (args != "")
            {
                PrintLine("No arguments needed for this command");
                return false;
            }
            if (!Game.IsCampaign)
            {
                return false;
            }
            SPos sp = Game.MainGamePanel.SelectedSquare;
            if (!Game.sMap.OnMap(sp))
            {
                PrintLine("No square selected");
                return false;
            }
            if (Colony.GetColonyAt(sp) != null)
            {
                PrintLine("Colony already exists here");
                return false;
            }
            if (Game.UIPlayer == null)
            {
                PrintLine("No player selected");
                return false;
            }
            Colony colony = new Colony(Game.UIPlayer, sp, true);
            colony.AddPopulation(Game.UIPlayer.Race, 1);
            PrintLine("Colony Founded");
            return true;
        }

        /// <summary>
        /// Adds an item at the selected square. Facilities are checked first, so text that starts
        /// with a facility ID never reaches the ship, defence or ground unit lookup.
        /// </summary>
        bool Add(string args)
        {
            SPos sp = Game.MainGamePanel.SelectedSquare;
            if (!Game.sMap.OnMap(sp))
            {
                PrintLine("No square selected");
                return false;
            }
            FacilityType facType = FindLongestItemNameMatch(args, FacilityType.Types);
            if (facType != null)
            {
                // An optional player after the facility ID becomes the facility's player. If the
                // name is not recognised, GetPlayer prints "Unknown player" and the facility is
                // still added with no player.
                args = args.Substring(facType.ID.Length).Trim();
                Player pl = null;
                if (args.Length != 0)
                {
                    pl = GetPlayer(ref args);
                }
                Colony colony = Colony.GetColonyAt(sp);
                if (colony == null)
                {
                    PrintLine("Need a colony to add a facility");
                    return false;
                }
                colony.AddFacility(facType, pl);
                if (pl != null)
                {
                    PrintLine(facType.ID + " added for " + pl.ShortName);
                }
                else
                {
                    PrintLine(facType.ID + " added");
                }                
                // Repaints the main panel and the campaign tab so that the new item shows at once.
                Game.MainGamePanel.Invalidate();
                Game.MainGamePanel.campaignTab.Invalidate();
                return true;
            }

            MilitaryProductionItem prodItem = GetMilitaryItem(args);
            if (prodItem == null)
            {
                PrintLine("Unknown Item");
                return false;
            }
            // This trims off the ID that the item was matched by. The count is parsed from what
            // remains, and anything that does not parse falls back to 1.
            args = args.Substring(prodItem.ID.Length);
            args = args.Trim();
            int number = 1;
            if (!int.TryParse(args, out number))
            {
                number = 1;
            }
            ShipType shipType = prodItem as ShipType;
            if (shipType != null)
            {
                // The ships' owner is the UI player if they already have a fleet on the square,
                // otherwise the owner of the first fleet there, and otherwise the UI player. Each
                // ship is created on its own and then placed in a fleet.
                Player player = null;
                //Check if player owns fleet already
                if (Fleet.FirstFleetAt(Game.UIPlayer, sp) != null)
                {
                    player = Game.UIPlayer;
                }
                if (player == null)
                {
                    //Not player, check if there exists
                    //fleet of anyone there
                    Fleet existingFleet = Fleet.GetFirstFleetAt(sp.X, sp.Y);
                    if (existingFleet != null)
                    {
                        player = existingFleet.Player;
                    }
                    else
                    {
                        //If not make a fleet for the player
                        player = Game.UIPlayer;
                    }
                }
                
                for (int i = 0; i < number; i++)
                {
                    Ship ship = new Ship(shipType, player, sp);
                    Fleet.AssignToFleet(ship);
                }
                PrintLine(number + " ship(s) added for " + player.ShortName);
                return true;
            }
            DefenceType defType = prodItem as DefenceType;
            Colony col;
            if (defType != null)
            {
                col = Colony.GetColonyAt(sp);
                if (col == null)
                {
                    PrintLine("Need a colony to add a defence");
                    return false;
                }
                // Defences and ground units go into the colony's stock by count, whoever controls
                // the colony.
                col.Defences.Add(defType, number);
                PrintLine(number + " " + defType.Name + " added");
                Game.MainGamePanel.Invalidate();
                Game.MainGamePanel.campaignTab.Invalidate();
                return true;
            }
            GroundUnitType guType = prodItem as GroundUnitType;
            if (guType != null)
            {
                Colony colony = Colony.GetColonyAt(sp);
                if (colony == null)
                {
                    PrintLine("Need a colony to add a ground unit");
                    return false;
                }
                colony.GroundUnits.Add(guType, number);
                PrintLine(number + " " + guType.Name + " added");
                Game.MainGamePanel.Invalidate();
                Game.MainGamePanel.campaignTab.Invalidate();
                return true;
            }

            PrintLine("Unknown Item Type");
            return false;
        }

        /// <summary>
        /// Returns the item in list whose ID is the longest prefix of args, or null. On equal
        /// length the earlier item stays, because the comparison is strictly less than. Like
        /// GetMilitaryItem, args is not changed.
        /// </summary>
        T FindLongestItemNameMatch<T>(string args, IEnumerable<T> list) 
            where T : ProductionItem
        {
            T longestMatch = null;
            foreach (T t in list)
            {
                if (args.StartsWith(t.ID))
                {
                    if (longestMatch == null ||
                        longestMatch.ID.Length < t.ID.Length)
                    {
                        longestMatch = t;
                    }
                }
            }
            return longestMatch;
        }

        /// <summary>
        /// Gives the UI player a capability, then optionally a level. The capability is the first
        /// one in the list whose name starts args, not the longest.
        /// </summary>
        bool AddCapability(string args)
        {
            if (Game.UIPlayer == null)
            {
                PrintLine("Can only use when a player is active");
                return false;
            }
            CapabilityType ct = null;
            ct = CapabilityType.Types.Find(delegate(CapabilityType x)
            {
                return args.StartsWith(x.Name);
            });
            if (ct == null)
            {
                PrintLine("Unknwon capability");
                return false;
            }
            args = args.Substring(ct.Name.Length);
            args.Trim();
            int level = 0;
            // int.Parse accepts the leading space left after the name, so "Name 3" gives level 3;
            // empty text keeps level 0 and other text prints "Unknown Level".
            if (args.Length > 0)
            {
                try
                {
                    level = int.Parse(args);
                }
                catch
                {
                    PrintLine("Unknown Level");
                    return false;
                }
            }
            // Levels above the maximum are lowered to it. Example: MaxLevel 3 with "Name 7" asks
            // for level 3.
            if (level > ct.MaxLevel)
            {
                level = ct.MaxLevel;
            }
            // Refused when the player's current level is already at least the requested one, so
            // only an increase is added.
            if (Game.UIPlayer.Capabilities.CapabilityLevel(ct) >= level)
            {
                PrintLine("Player has this capability already");
                return false;
            }
            Game.UIPlayer.Capabilities.Add(new Capability(ct, level));
            PrintLine("Capability " + ct.Name + " Level " + level +
                " addded for " + Game.UIPlayer.FullName);

            return true;
        }

        /// <summary>
        /// Prints each capability type with its maximum level and suitability; any arguments are
        /// ignored.
        /// </summary>
        public bool ListAllCapabilities(string args)
        {
            foreach (CapabilityType t in CapabilityType.Types)
            {
                PrintLine(t.Name + " Max Level " + t.MaxLevel + " " + t.Suitability);
            }
            return true;
        }

        /// <summary>
        /// Needs the exact race name, and case counts. The tester dialog is modal and is disposed
        /// once it closes.
        /// </summary>
        public bool TestAlienHeadAnimations(string args)
        {
            Race race = Race.Races.Find(delegate(Race x)
            {
                return x.Name == args;
            });
            if (race == null)
            {
                PrintLine("Unknown Race");
                return false;
            }
            AlienHeadTester h = new AlienHeadTester(race);
            h.ShowDialog();
            h.Dispose();
            return true;
        }        

        /// <summary>
        /// Reads two players and then a number. The value is written into p1's AI relationship
        /// record indexed by p2's Index, then read back and printed. Text that ParseDouble cannot
        /// read prints "Invalid value".
        /// </summary>
        public bool SetAITrust(string args)
        {
            Player p1 = GetPlayer(ref args);
            if (p1 == null)
            {
                return false;
            }
            Player p2 = GetPlayer(ref args);
            if (p2 == null)
            {
                return false;
            }
            double val;
            try
            {
                val = DataManager.ParseDouble(args);
            }
            catch
            {
                PrintLine("Invalid value");
                return false;
            }
            Game.players[p1.Index].AIPlayer.Relations.Relationships[p2.Index].Trust = val;
            PrintLine("New value is " + Game.players[p1.Index].AIPlayer.Relations.Relationships[p2.Index].Trust);
            return true;
        }

        /// <summary>
        /// With a second player, prints p1's trust and liking for that player. With only p1, prints
        /// a line for every player in the game, p1 included.
        /// </summary>
        public bool ShowAIRelations(string args)
        {
            Player p1 = GetPlayer(ref args);
            if (p1 == null)
            {
                return false;
            }

            if (args.Length != 0)
            {
                Player p2 = GetPlayer(ref args);
                if (p2 == null)
                {
                    return false;
                }
                double trust = Game.players[p1.Index].AIPlayer.Relations.Relationships[p2.Index].Trust;
                double likes = Game.players[p1.Index].AIPlayer.Relations.Relationships[p2.Index].Likes;
                PrintLine("Trusts : " + trust + "   Likes : " + likes);
            }
            else
            {
                foreach (Player p in Game.players)
                {
                    double trust = Game.players[p1.Index].AIPlayer.Relations.Relationships[p.Index].Trust;
                    double likes = Game.players[p1.Index].AIPlayer.Relations.Relationships[p.Index].Likes;
                    PrintLine(p.ShortName + "   Trusts : " + trust + "   Likes : " + likes);
                }
            }

            return true;
        }

        /// <summary>
        /// Same parsing and indexing as SetAITrust, but it writes the Likes value.
        /// </summary>
        public bool SetAILiking(string args)
        {
            Player p1 = GetPlayer(ref args);
            if (p1 == null)
            {
                return false;
            }
            Player p2 = GetPlayer(ref args);
            if (p2 == null)
            {
                return false;
            }
            double val;
            try
            {
                val = DataManager.ParseDouble(args);
            }
            catch
            {
                PrintLine("Invalid value");
                return false;
            }
            Game.players[p1.Index].AIPlayer.Relations.Relationships[p2.Index].Likes = val;
            PrintLine("New value is " + Game.players[p1.Index].AIPlayer.Relations.Relationships[p2.Index].Likes);
            return true;
        }

        public bool ShowAILiking(string args)
        {
            Player p1 = GetPlayer(ref args);
            if (p1 == null)
            {
                return false;
            }

            if (args.Length != 0)
            {
                Player p2 = GetPlayer(ref args);
                if (p2 == null)
                {
                    return false;
                }
                PrintLine("New value is " + Game.players[p1.Index].AIPlayer.Relations.Relationships[p2.Index].Likes);
            }
            else
            {
                foreach (Player p in Game.players)
                {
                    PrintLine("Likes " + p.ShortName + " : " + Game.players[p1.Index].AIPlayer.Relations.Relationships[p.Index].Likes);
                }
            }
            return true;
        }

        /// <summary>
        /// The player is optional; with empty args the dialog is opened with a null player. It runs
        /// modally.
        /// </summary>
        bool TestDialogs(string args)
        {
            Player pl = null;
            if (args != "") 
            {
                pl = GetPlayer(ref args);
                if (pl == null)
                {
                    PrintLine("Unknown Player");
                    return false;
                }
            }
            DialogTester d = new DialogTester(pl);
            d.ShowDialog();
            return true;
        }

        /// <summary>
        /// Reads two players and then a status, which is upper-cased, so "w" and "war" both mean
        /// war.
        /// </summary>
        bool SetRelations(string args)
        {
            Player first = GetPlayer(ref args);
            if (first == null)
            {
                return false;
            }
            Player second = GetPlayer(ref args);
            if (second == null)
            {
                return false;
            }

            args = args.Trim().ToUpper();

            if (args == "W" || args == "WAR")
            {
                //Declare War
                Game.Diplomacy.DeclareWar(first, second, null, WarRecord.Reason.TestAndDebug);
                PrintLine("Now at war");
                return true;
            }
            else if (args == "P" || args == "PEACE")
            {
                Game.Diplomacy.SetToPeace(first, second);
                PrintLine("Now at Peace");
                return true;
            }
            else if (args == "NA")
            {
                // Each pact is a pair of obligations, one in each direction, linked to each other
                // before both are added. The pair runs for 1000 turns, and the pact event is
                // raised afterwards.
                ObligationBase ob1 = new ObligationNonAggression(first, second, 1000, null);
                ObligationBase ob2 = new ObligationNonAggression(second, first, 1000, null);
                ob1.RecipricalObligation = ob2;
                ob2.RecipricalObligation = ob1;
                Game.Diplomacy.AddObligation(ob1);
                Game.Diplomacy.AddObligation(ob2);
                GameEventManager.NonAggressionPact(first, second, 1000);
                PrintLine("Now have Non Aggression Pact for 1000 turns");
                return true;
            }
            else if (args == "DA")
            {
                // A defensive alliance also creates the non-aggression pair first, then a second
                // linked pair for the alliance with its own event.
                ObligationBase ob1 = new ObligationNonAggression(first, second, 1000, null);
                ObligationBase ob2 = new ObligationNonAggression(second, first, 1000, null);
                ob1.RecipricalObligation = ob2;
                ob2.RecipricalObligation = ob1;
                Game.Diplomacy.AddObligation(ob1);
                Game.Diplomacy.AddObligation(ob2);
                GameEventManager.NonAggressionPact(first, second, 1000);
                ObligationBase ob3 = new ObligationDefensiveAlliance(first, second, 1000, null);
                ObligationBase ob4 = new ObligationDefensiveAlliance(second, first, 1000, null);
                ob3.RecipricalObligation = ob4;
                ob4.RecipricalObligation = ob3;
                Game.Diplomacy.AddObligation(ob3);
                Game.Diplomacy.AddObligation(ob4);
                GameEventManager.DefencePact(first, second);
                PrintLine("Now have Defensive Alliance for 1000 turns");
                return true;
            }
            else
            {
                // An unrecognised status is printed but the command still returns true, so the
                // line goes into the recent list.
                PrintLine("Unknown status " + args);
                return true;
            }
        }

        /// <summary>
        /// Looks up the whole argument as an ID first; then "" or S, D and G in either case replace
        /// it with the first ship, defence or ground unit type. The campaign data load runs before
        /// the viewer opens.
        /// </summary>
        bool View(string args)
        {
            MilitaryProductionItem item = GetMilitaryItem(args);
            if (args == "" || args == "s" || args == "S")
            {
                item = ShipType.Types[0];
            }
            if (args == "d" || args == "D")
            {
                item = DefenceType.Types[0];
            }
            if (args == "g" || args == "G")
            {
                item = GroundUnitType.Types[0];
            }
            if (item == null)
            {
                PrintLine("Unknown Item");
                return false;
            }
            DataManager.OnLoadCampaign();
            ShipViewerPanel.Show(item, null);
            return true;
        }

        /// <summary>
        /// Sets the default battle planet to the planet type whose screen name equals the argument,
        /// ignoring case.
        /// </summary>
        bool SetBattlePlanet(string args)
        {
            string lower = args.ToLower();
            foreach (PlanetType type in PlanetType.items)
            {
                if (type.ScreenName.ToLower() == lower)
                {
                    PlanetType.DefaultBattlePlanetType = type;
                    PrintLine("Battle planet = " + type.ScreenName);
                    return true;
                }
            }
            PrintLine("Unknown planet type");
            return false;
        }

        /// <summary>
        /// Empty args clears the default star, which the message calls deep space; otherwise the
        /// name is matched exactly, ignoring case.
        /// </summary>
        bool SetBattleStar(string args)
        {
            if (args == "")
            {
                StarType.DefaultBattleStarType = null;
                PrintLine("Battle star = deep space");
                return true;
            }
            string lower = args.ToLower();
            foreach (StarType type in StarType.items)
            {
                if (type.Name.ToLower() == lower)
                {
                    StarType.DefaultBattleStarType = type;
                    PrintLine("Battle star = " + type.Name);
                    return true;
                }
            }
            PrintLine("Unknown star type");
            return false;
        }

        /// <summary>
        /// Empty args clears the default ship type. Otherwise a scenario file is looked for at
        /// Scenarios\Battles\args, then with ".xml" added, then the same two names under ..\config,
        /// and the first one that exists becomes the battle file.
        /// </summary>
        bool SetBattleType(string args)
        {
            if (args == "")
            {
                NewBattle.defaultShipType = null;
                PrintLine("Default Battle Set");
                return true;
            }
            bool useScenario = false;
            string scenarioFile = "Scenarios\\Battles\\" + args;
            if (File.Exists(scenarioFile))
            {
                useScenario = true;
            }
            else
            {
                scenarioFile = "Scenarios\\Battles\\" + args + ".xml";
                if (File.Exists(scenarioFile))
                {
                    useScenario = true;
                }                
            }
            if (!useScenario)
            {
                scenarioFile = "..\\config\\" + args;
                if (File.Exists(scenarioFile))
                {
                    useScenario = true;
                }
                else
                {
                    scenarioFile = "..\\config\\" + args + ".xml";
                    if (File.Exists(scenarioFile))
                    {
                        useScenario = true;
                    }
                }
            }
            

            if (useScenario)
            {
                NewBattle.defaultFileName = scenarioFile;
                PrintLine("Battle will use file " + scenarioFile);
                return true;
            }

            // Without a file, args must start with a ship type ID; a defence or ground unit ID
            // gives null here and is rejected.
            ShipType shipType = GetMilitaryItem(args) as ShipType;
            if (shipType == null)
            {
                PrintLine("Unknwon ship type");
                return false;
            }
            int number = 0;
            args = args.Substring(shipType.ID.Length);
            args = args.TrimStart();
            try
            {
                number = int.Parse(args);
            }
            catch
            {
            }
            // A missing, unreadable, zero or negative count becomes 10. Example: "ID 25" uses 25,
            // while "ID" alone uses 10.
            if (number <= 0)
            {
                number = 10;
            }
            NewBattle.defaultShipType = shipType;
            NewBattle.defaultShipNumber = number;
            PrintLine("Battle will use " + number + " " + shipType.Plural);
            return true;
        }

        /// <summary>
        /// Opens the icon test dialog modally, owned by the main game form.
        /// </summary>
        bool TestIcons(string args)
        {
            IconTestDialog iTest = new IconTestDialog();
            iTest.Owner = Armada.Form;
            iTest.ShowDialog();
            iTest.Close();
            return true;
        }

        /// <summary>
        /// After the player name, the rest must equal a technology ID exactly. The technology is
        /// recorded as invented.
        /// </summary>
        bool AddTech(string args)
        {
            Player pl = GetPlayer(ref args);
            if (pl == null)
            {
                PrintLine("Unknown Player");
                return false;
            }
            TechnologyItem tech = TechnologyItem.Items.Find(delegate(TechnologyItem x)
            {
                return x.ID == args;
            });
            if (tech == null)
            {
                PrintLine("Unknown Technology");
                return false;
            }
            pl.AddTechnology(tech, Player.InventionRecord.InventionMethod.Invented);
            PrintLine("Tech added");
            return true;
        }

        /// <summary>
        /// Runs a battle from a file without showing it and goes straight to the results screen. An
        /// empty argument uses the last custom battle. The game is made a battle game (which resets the
        /// symbols) and the ships are reset before the battle is built, so that earlier state does not
        /// carry over; the battle's players become the game's players, as in a custom battle.
        /// </summary>
        bool AutoResolve(string args)
        {
            string fileName = args;
            if (args == "")
            {                
                // With no argument, the last custom battle saved in the user's custom battle
                // folder is used.
                fileName = Path.Combine(Armada.UserCustomBattlePath, "LastCustomBattle.xml");
            }

            Game.CreateBattleGame();
            Ship.InitShips();

            NewBattle newBattle = new NewBattle(fileName);
            // The game's player list becomes a new list holding the battle's players.
            Game.players = new List<Player>(newBattle.players);
            AutoResolver autoResolver = new AutoResolver();
            Battle.Battle battle = new Battle.Battle(newBattle, autoResolver);
            autoResolver.Resolve(battle);

            BattleResultsScreen results = new BattleResultsScreen();
            results.ResultsPanel.Results = battle.Results;
            // The results screen goes back to the screen that was showing when it closes.
            results.NextScreen = Armada.Form.currentFullScreen;
            Armada.Form.currentFullScreen.GotoScreen(results, false);    
            return true;
        }

        /// <summary>
        /// The test only starts if a particle system descriptor has exactly this name.
        /// </summary>
        bool TestPS(string args)
        {                        
            if(!ParticleSystemManager.Systems.Exists(delegate(ParticleSystemDescriptor x)
                {
                return x.Name == args;
                }))
            {
                PrintLine("Unknown particle system");
                return false;
            }

            Battle.Battle.TestParticleSystem(args);
            return true;
        }        

        /// <summary>
        /// Writes the four report sets in this order; any arguments are ignored.
        /// </summary>
        bool DoReports(string args)
        {
            Reports.WeaponsReport();
            Reports.PolicyMakerReports();
            Reports.TechReports();
            Reports.ShipCostReports();
            PrintLine("Reports Saved");
            return true;
        }

        bool OutputText(string args)
        {
            Reports.SaveTextForLocalization();
            PrintLine("Text Output");
            return true; 
        }

        /// <summary>
        /// Only "on" or "off" are accepted, in any case. The flag is stored the other way round, as
        /// AIDisabled.
        /// </summary>
        bool BattleAI(string args)
        {
            bool newVal;
            string lower = args.Trim().ToLower();
            if (lower == "off")
            {
                newVal = false;
            }
            else if (lower == "on")
            {
                newVal = true;
            }
            else
            {
                PrintLine("Must be on or off");
                return false;
            }
            Battle.Battle.AIDisabled = !newVal;
            PrintLine("Battle AI " + (newVal ? "On" : "Off"));
            return true;
        }

        /// <summary>
        /// Infects the colony on the selected square. The infection type is the first one in the
        /// list whose ID starts args, not the longest.
        /// </summary>
        bool Infect(string args)
        {
            SPos square = Game.MainGamePanel.SelectedSquare;
            if (!Game.sMap.OnMap(square))
            {
                PrintLine("No square selected");
                return false;
            }            
            Colony colony = Colony.GetColonyAt(square);
            if (colony == null)
            {
                PrintLine("No colony at selected square");
                return false;
            }

            InfectionType type = null;
            foreach (InfectionType t in InfectionType.Types)
            {
                if (args.StartsWith(t.ID))
                {
                    type = t;
                    break;
                }
            }

            if (type == null)
            {
                PrintLine("No such infection");
                return false;
            }
            // This cuts off the ID that was matched, and the result of Trim is discarded.
            args = args.Substring(type.ID.Length);
            args.Trim();
            // Text that ParseFloat cannot read leaves the amount at 0, which the check below
            // rejects. Amounts above 100 are also rejected.
            float amount = 0;
            try
            {
                amount = DataManager.ParseFloat(args);
            }
            catch
            {
            }
            if (amount == 0 || amount > 100)
            {
                PrintLine("Amount must be > 0 and <= 100");
                return false;
            }
            colony.Infect(type, amount, null);
            PrintLine(colony.Name + " infected");
            return true;
        }

        /// <summary>
        /// With no arguments, lists all settings. Otherwise the first setting whose name starts
        /// args is set to the rest of the text, parsed for uint, int, bool, float or string. A
        /// string setting takes the rest as it is, even if empty. The value changes only in memory;
        /// nothing here calls Save.
        /// </summary>
        bool Setting(string args)
        {
            if (string.IsNullOrEmpty(args))
            {
                ShowAllSettings();
                return true;
            }
            
            bool done = false;
            bool valid = false;
         
            SettingsPropertyValueCollection settings = Properties.Settings.Default.PropertyValues;
            foreach (SettingsPropertyValue setting in settings)
            {
                if (args.StartsWith(setting.Name))
                {
                    args = args.Substring(setting.Name.Length);
                    args = args.Trim();
                    if (setting.Property.PropertyType == typeof(uint))
                    {
                        uint v;
                        valid = uint.TryParse(args, out v);
                        if (valid)
                        {                            
                            setting.PropertyValue = v;
                            PrintLine(setting.Name + " set to " + args);
                            done = true;
                        }
                    }
                    else if (setting.Property.PropertyType == typeof(int))
                    {
                        int v;
                        valid = int.TryParse(args, out v);
                        if (valid)
                        {
                            setting.PropertyValue = v;
                            PrintLine(setting.Name + " set to " + args);
                            done = true;
                        }
                    }
                    else if (setting.Property.PropertyType == typeof(bool))
                    {
                        bool v;
                        valid = bool.TryParse(args, out v);
                        if (valid)
                        {
                            setting.PropertyValue = v;
                            PrintLine(setting.Name + " set to " + args);
                            done = true;
                        }
                    }
                    else if (setting.Property.PropertyType == typeof(string))
                    {
                        valid = true;
                        setting.PropertyValue = args;
                        PrintLine(setting.Name + " set to " + args);
                        done = true;
                    }
                    else if (setting.Property.PropertyType == typeof(float))
                    {
                        float v;
                        valid = float.TryParse(args, out v);
                        if (valid)
                        {
                            setting.PropertyValue = v;
                            PrintLine(setting.Name + " set to " + args);
                            done = true;
                        }
                    }
                    else
                    {
                        PrintLine("Can't set properties of this type");
                        return false;
                    }
                    if (done)
                    {
                        // A successful change is passed on to the sound manager as a property
                        // change named after the setting.
                        Sound.SoundManager.PropertyChanged(this, new PropertyChangedEventArgs(setting.Name));
                        return true;
                    }                    
                    else
                    {
                        PrintLine("Incorrect value");
                        return false;
                    }                    
                }
            }
            PrintLine("Unknown setting name");
            return false;
        }

        /// <summary>
        /// Prints every setting's name and current value, one per line.
        /// </summary>
        void ShowAllSettings()
        {
            PrintLine("Current Settings");
            SettingsPropertyValueCollection settings = Properties.Settings.Default.PropertyValues;
            foreach (SettingsPropertyValue setting in settings)
            {
                PrintLine(String.Format("{0:G30}", setting.Name) + "= "
                    + setting.PropertyValue.ToString());
            }
        }

        /// <summary>
        /// Passes the whole argument to the video tester dialog as what to play.
        /// </summary>
        bool TestVideo(string args)
        {
            Video.VideoTesterDialog d = new Video.VideoTesterDialog();
            d.Play(args);
            return true;
        }

        /// <summary>
        /// Switches the test movement-border drawing on or off in the map viewer, with no output.
        /// </summary>
        bool TestMovementBorders(string args)
        {
            Game.MainGamePanel.sMapViewer.DrawTestMovementBorders = !Game.MainGamePanel.sMapViewer.DrawTestMovementBorders;
            return true;
        }

        /// <summary>
        /// The argument must be a plain integer; anything else makes int.Parse throw, which ends as
        /// "Command Failed". Values 0 to 5 are cast directly to PopulationStatus. Any value other
        /// than 0 also sends a public order message to the controlling player.
        /// </summary>
        bool SetPublicOrder(string args)
        {
            SPos sp = Game.MainGamePanel.SelectedSquare;
            if (!Game.sMap.OnMap(sp))
            {
                PrintLine("No square selected");
                return false;
            }
            Colony col = Colony.GetColonyAt(sp);
            if (col == null)
            {
                PrintLine("No colony at selected square");
                return false;
            }
            int status = int.Parse(args);
            if (status < 0 || status > 5)
            {
                PrintLine("Value must be in range 0 to " + 5);
                return false;
            }
            col.PopulationState = (Colony.PopulationStatus)status;
            PrintLine("State set to " + col.PopulationState);
            if (status != 0)
            {
                col.ControllingPlayer.AddPlayerMessage(new PMPublicOrderEvent(
                    col.PopulationState.ToString(), "New state set from command console",
                    col));
            }
            return true;
        }

        /// <summary>
        /// Selects a multiplayer profile by number, then prints the player name read from the
        /// settings after the change.
        /// </summary>
        bool SetMPProfile(string args)
        {
            int n = int.Parse(args.Trim());
            MultiplayerSettings.ProfileNumber = n;
            PrintLine("Profile set to " + n + " " + MultiplayerSettings.Settings.PlayerName);
            return true;
        }

        /// <summary>
        /// Places a covert agent of the UI player at the colony on the selected square, which must
        /// belong to another player. "spy" and "nanospy" create those agents; any other text must
        /// equal a ground unit ID, ignoring case.
        /// </summary>
        bool AddSecret(string args)
        {
            if (Game.UIPlayer == null)
            {
                PrintLine("No current Player");
                return false;
            }
            SPos square = Game.MainGamePanel.SelectedSquare;
            if (!Game.sMap.OnMap(square))
            {
                PrintLine("No square selected");
                return false;
            }
            Colony colony = Colony.GetColonyAt(square);
            if (colony == null)
            {
                PrintLine("No Colony Selected");
                return false;
            }
            if (colony.ControllingPlayer == Game.UIPlayer)
            {
                PrintLine("Can't create secret at own colony");
                return false;
            }
            string toUse = args.Trim().ToLower();
            if (toUse == "spy")
            {
                CovertAgent.CreateSpy(Game.UIPlayer, colony);
                PrintLine("Spy created");
            }
            else if (toUse == "nanospy")
            {
                CovertAgent.CreateNanoAgents(Game.UIPlayer, colony);
                PrintLine("Nano Spy created");
            }
            else
            {
                GroundUnitType guType =
                    GroundUnitType.Types.Find(delegate(GroundUnitType x)
                    {
                        return x.ID.ToLower() == toUse;
                    });
                if (guType == null)
                {
                    PrintLine("Unknown agent type");
                    return false;
                }
                CovertAgent.CreateCovertUnit(Game.UIPlayer, colony, guType);
                PrintLine("Covert unit created");
            }            
            return true;
        }

        /// <summary>
        /// Destroys all of a player's colonies and then adds a suicide order for them. With no
        /// name, and also with text that names no player, it falls back to the UI player.
        /// </summary>
        bool Kill(string args)
        {
            Player pl = GetPlayer(ref args);
            if (pl == null)
            {
                pl = Game.UIPlayer;
            }
            if (pl == null)
            {
                PrintLine("No player given, and no UI player");
                return false;
            }
            // The colonies are copied into a new list first, so the loop works on a fixed set even
            // if Destroy changes the collection they came from.
            List<Colony> coloniesToKill = new List<Colony>(Colony.ColoniesOf(pl));
            foreach (Colony col in coloniesToKill)
            {
                col.Destroy();
            }
            Order.AddSuicideOrder(pl);
            PrintLine(pl.FullName + " terminated with moderate prejudice");
            return true;
        }



        #endregion        
    }
}

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Net;
using Cydato.Forms;
using Cydato;
using Cydato.Network;
using Armada2526.SharedUI;
using Armada2526.PBEM;
using static Armada2526.Campaign.NewGame;
using Armada2526.CoreGame;

namespace Armada2526.FrontEnd
{
    /// <summary>
    /// This control lets the player create a new LAN game which they host
    /// </summary>
	internal class HostLANGame : FrontEndControlBase
	{
        private ImageButton startButton;
        private ImageButton backButton;
        private ImageButton hostPreviousFaction;
        private ImageButton hostNextFaction;

        private DescriptorScrollPanel playerPanel;
        private TextBox gameNameBox;

        // to link into the dud stuff
        private static List<NewPlayer> activeFactions;
        private LoadingScreenLoader loadCallback;
        private int gameID;
        private string gameDescription; // short string to impart information
                                        // when people search for games (like the
                                        // tech level setting)
        private RegularCallback netWorkCallback;
        CreateGameDelegate CreateGame;
        bool resumeGame;

        /// <param name="resume">true if this is being used to resume a game rather than create a new one</param>
        public HostLANGame(ArmadaFullScreenControl fs, List<NewPlayer> players, LoadingScreenLoader ldc, string description, CreateGameDelegate cgd, bool resume)
            : base("HostLANGame", StringDB.LOC[1893], fs)
		{
            // Static so the nested PlayerLine can read faction data in Paint; each new host screen
            // replaces it.
            activeFactions = players;
            loadCallback = ldc;
            gameDescription = description;
            CreateGame = cgd;
            resumeGame = resume;
            SuspendLayout();

            startButton = Descriptor.CreateButton("OKButton");
            startButton.Location = Descriptor.GetPoint("OkButtonPos");
            startButton.Click += new EventHandler(startButton_Click);
            Controls.Add(startButton);

            backButton = Descriptor.CreateButton("BackButton");
            backButton.Location = Descriptor.GetPoint("BackButtonPos");
            backButton.ToolTipText = StringDB.LOC[116]; // going back
            backButton.Click += new EventHandler(backButton_Click);
            this.Controls.Add(backButton);

            hostPreviousFaction = Descriptor.CreateButton("HostPreviousFactionButton");
            hostPreviousFaction.Location = Descriptor.GetPoint("HostPreviousFactionButtonPos");
            hostPreviousFaction.ToolTipText = StringDB.LOC[1825]; // change faction
            hostPreviousFaction.Click += new EventHandler(hostPreviousFaction_Click);
            this.Controls.Add(hostPreviousFaction);

            hostNextFaction = Descriptor.CreateButton("HostNextFactionButton");
            hostNextFaction.Location = Descriptor.GetPoint("HostNextFactionButtonPos");
            hostNextFaction.ToolTipText = StringDB.LOC[1825]; // change faction
            hostNextFaction.Click += new EventHandler(hostNextFaction_Click);
            this.Controls.Add(hostNextFaction);


            playerPanel = new DescriptorScrollPanel(Descriptor.Name + "\\PlayerPanel");
            playerPanel.Location = Descriptor.GetPoint("PlayerPanelPos");
            playerPanel.ItemList = new List<IViewableListItem>();
            
            Controls.Add(playerPanel);

            // create the game name box
            // stolen from SelectScenarioControl, more or less
            CommonUI.TextStyle textboxstyle = Descriptor.GetTextStyle("TextBoxStyle");
            CommonUI.ColorSet bgTextbox = Descriptor.GetColor("TextBoxBackground");
            gameNameBox = new TextBox();
            gameNameBox.Font = textboxstyle.font;
            gameNameBox.ForeColor = textboxstyle.color;
            gameNameBox.BackColor = bgTextbox.color;
            gameNameBox.BorderStyle = BorderStyle.FixedSingle;
            gameNameBox.Bounds = Descriptor.GetArea("GameNameBoxArea");
            if( resume ) {
                gameNameBox.Text = Game.GameName;
            }
            else {
                gameNameBox.Text = StringDB.LOC[2052]; // default game name: something like "local game from <user machine>"
            }
            Controls.Add(gameNameBox);

            ResumeLayout();

            // Random ID that every game message carries; incoming messages with a different ID are
            // ignored.
            gameID = Armada.GraphicsRandom.Next(); // create a new transaction ID for this game
            

            LANHelper.StartServer();
            // create a callback to deal with the IP traffic
            netWorkCallback = new RegularCallback(MessageServicer, 100);
            Armada.RegularEvents.Add( netWorkCallback);

            SetStartButtonStatus();
        }
	

        /// <summary>
        /// process incoming game join requests
        /// </summary>
        private bool MessageServicer(int time, RegularCallback cb) {
		    // Once the server has been stopped there is nothing to read.
		    if( LANHelper.Server == null) {
                return false;
            }

                // this is absolutely the cleanest way I've got to do this
                 // technically, this will read all messages that can possibly be read
                NetIncomingMessage msg = null;
                bool shouldExit = false;
                // Drains every queued message in one tick; stops when the queue is empty or when
                // HandleMessage asks to stop.
                while (!shouldExit) {
                    msg = LANHelper.Server.ReadMessage();
                    if (msg == null) {
                        break;
                    }
                    switch (msg.MessageType) {
                        case NetIncomingMessageType.VerboseDebugMessage:
                        case NetIncomingMessageType.DebugMessage:
                        case NetIncomingMessageType.WarningMessage:
                        case NetIncomingMessageType.ErrorMessage:
                            // Diagnostic messages are read and then discarded.
                            msg.ReadString();
                            break;
                        case NetIncomingMessageType.DiscoveryRequest:
                            string dummy = msg.ReadString();
                            // Only requests with the expected prefix get an answer, and an empty
                            // game name keeps the game hidden from searches.
                            if( dummy.StartsWith("Armada 2526 Supernova Discovery") && gameNameBox.Text != "") { 
                                SendDiscoveryResponse(msg.SenderEndpoint);
                            }
                            break;
                        case NetIncomingMessageType.Data:
                            // someone is connecting to the game
                            shouldExit = HandleMessage(msg);
                            break;
		            }
			        // Every message read is recycled, whatever its type, so msg must not be used
			        // after this line.
			        LANHelper.Server.Recycle(msg);
                }

                return false;
        }

        private bool HandleMessage(NetIncomingMessage msg) {
		    // The first int is the message type; any type not listed below is ignored.
		    LANHelper.MessageType type = (LANHelper.MessageType) msg.ReadInt32();
		    switch(type) {
		    case LANHelper.MessageType.RequestJoin:
			    RespondToJoinRequest(msg);
			    break;
		    case LANHelper.MessageType.Drop:
            // if the players already got this message, they should handle it by first
            // removing the player, then changing the host faction back to player control
			    RespondToDrop(msg);
			    break;           
		    case LANHelper.MessageType.RequestAllocatePlayer:
                RespondToRequestAllocate(msg);
			    break;
		    }

		    return false;
	    }

        /// <summary>
        /// Payload order is game ID, player name, requested faction index. An index of -1 means no
        /// choice, to be filled randomly at start.
        /// </summary>
        private void RespondToRequestAllocate(NetIncomingMessage msg) {
		    int dummy = msg.ReadInt32();
		    if( dummy != gameID ) {
			    return;
		    }
            string playerName = msg.ReadString();
		    int index = msg.ReadInt32();

		    // check to make sure the index is not already taken by another player or the host
		    bool allow = true;
		    // A request for an index outside the list, or one held by the host or by any player
		    // line, becomes -1 instead of being rejected.
		    if( index != -1) {
			    if( index < 0 || index >= activeFactions.Count ) {
				    allow = false;
			    }
			    if( index == hostFactionIndex) {
				    allow = false;
			    }
			    foreach( PlayerLine pl in EnumeratePlayerLines() ) {
				    if( pl.FactionIndex == index ) {
					    allow = false;
				    }
			    }
		    }
		    if( !allow ) {
			    index = -1;
		    }

            // find the line that controls the specific player, assign the correct index
		    PlayerLine line = null;
		    foreach(PlayerLine pl in EnumeratePlayerLines() ) {
			    if( pl.Name == playerName ) {
				    line = pl;
				    break;
			    }
		    }
		    // An unknown player name changes nothing, and nothing is broadcast.
		    if( line == null ) {
			    return;
		    }
            line.FactionIndex = index;
		    playerPanel.Invalidate();

            // inform the other players that the player has changed their faction
            NetOutgoingMessage m = LANHelper.Server.CreateMessage();
            m.Write((int)LANHelper.MessageType.AllocatePlayer);
            m.Write(gameID);
            m.Write(line.Name);
            m.Write(index);
            // Sent to everyone, including the requester, who learns the result this way, possibly
            // -1.
            SendToAll(m, NetDeliveryMethod.ReliableOrdered, null);

            SetStartButtonStatus();
        }

        private void RespondToDrop(NetIncomingMessage msg) {
            // check the ID
            int id = msg.ReadInt32();
            if (id != gameID)
                return;
            string name = msg.ReadString();
            PlayerLine whoToDrop = null;
            foreach (PlayerLine pl in EnumeratePlayerLines()) {
                if (pl.Name == name) {
                    whoToDrop = pl;
                    break;
                }
            }
            if (whoToDrop != null) {
                // kicked is false, so the leaver gets no direct message, only the general
                // broadcast.
                DropPlayer(whoToDrop, false);
            }
            // reset the game start status
            SetStartButtonStatus();
        }

        /// <summary>
        /// Any exception is swallowed, so a malformed request gets no reply at all.
        /// </summary>
        private void RespondToJoinRequest(NetIncomingMessage msg) {
            // interpret the message
            try {
                // there are a couple of situations to guard against:
                // 1 - the player in this control has pressed the back button without
                //     having joined the game
                // 2 - the player has pressed the back button, but had previously joined
                //     the game (so this should, I think, be treated like a drop.
                // 3 - the player has not pressed the back button when joining a game,
                //     but the host has already opened a game (the fault could lie with
                //     someone who hasn't done something, in other words)
                // 4 - the player has tried to connect to the wrong game? 

                bool fail = false;
                // check the size of the game
                int playerCount = playerPanel.ItemList.Count + 1; // host is added manually
                // The host counts as a player. Example: with 4 unfrozen factions, 2 joined lines
                // give 3 < 4, so one more is accepted; at 3 lines, 4 >= 4 is denied. Players never
                // outnumber open factions.
                if (playerCount >= activeFactions.FindAll(x => !x.aiStartFrozen).Count) {
                    fail = true;
                }
                // check that the ID is correct
                uint id;
                if (!fail) {
                    // The ID is only read when the capacity check passed.
                    id = msg.ReadUInt32();
                    if (id != gameID)
                        fail = true;
                }
                // check the name is unused
                string playerName = msg.ReadString();
                // Names must be unique, including the host's, because player lines are looked up
                // by name.
                if (playerName == MultiplayerSettings.Settings.PlayerName) {
                    fail = true;
                }
                if (!fail) {
                    foreach (PlayerLine player in EnumeratePlayerLines()) {
                        if (player.Name == playerName) {
                            fail = true;
                            break;
                        }
                    }
                }

                // don't save to the playerpanel, construct a fail message, inform the
                // connection and disconnect it
                if (fail) {
                    // A denial is a JoinDenied message followed by a disconnect; the player is not
                    // added to the panel.
                    NetOutgoingMessage m = LANHelper.Server.CreateMessage();
                    m.Write((int)LANHelper.MessageType.JoinDenied);
                    LANHelper.Server.SendMessage(m, msg.SenderConnection, NetDeliveryMethod.ReliableOrdered);
                    msg.SenderConnection.Disconnect("Bye");
                    return;
                }
                else {
                    AddPlayer(playerName, msg.SenderConnection);
                }

            }
            catch (Exception) {
            }

        }

        void AddPlayer(string newPlayerName, NetConnection conc) {
            // save the name to the playerpanel
            PanelDescriptor playerLineDescriptor = Descriptor.GetSubPanel("PlayerLine");
            PlayerLine pl = new PlayerLine(playerLineDescriptor, newPlayerName, conc);
            pl.RemoveButton.Click += new EventHandler(RemoveButton_Click);


            // dig up some information about the player and add it to the panel
            playerPanel.ItemList.Add(pl);
            // Assigning the property again after the in-place Add runs its setter a second time;
            // every list change here is followed by this.
            playerPanel.ItemList = playerPanel.ItemList;

            // need to send a reply to the client, telling them that workd
            NetOutgoingMessage msgReply = LANHelper.Server.CreateMessage();
            // Layout: type, game ID, faction count, then for each faction its full name, symbol
            // index and frozen flag, in this order.
            msgReply.Write((int)LANHelper.MessageType.JoinAccepted);
            msgReply.Write(gameID);
            msgReply.Write(activeFactions.Count);
            foreach (NewPlayer np in activeFactions) {
                msgReply.Write(np.faction.FullName);
                msgReply.Write(np.SymbolSet.Index);
                msgReply.Write(np.aiStartFrozen);
            }
            LANHelper.Server.SendMessage(msgReply, conc, NetDeliveryMethod.ReliableOrdered);

            // the host should also pass down which faction they are using and their own name
            NetOutgoingMessage newMessage = LANHelper.Server.CreateMessage();
            // Tells the newcomer about the host, with the host's current faction index (-1 if
            // none).
            newMessage.Write((int)LANHelper.MessageType.PlayerJoined);
            newMessage.Write(gameID);
            newMessage.Write(MultiplayerSettings.Settings.PlayerName);
            newMessage.Write(hostFactionIndex);
            LANHelper.Server.SendMessage(newMessage, conc, NetDeliveryMethod.ReliableOrdered);

            // The newcomer is already in the panel, so filtering by name sends them each existing
            // player.
            foreach( PlayerLine line in EnumeratePlayerLines() ) {
                if (line.Name != newPlayerName) {
				    SendPlayerJoinedMessage(line, conc);
			    } 
            }
            // Announces the newcomer to each existing player.
            foreach (PlayerLine line in EnumeratePlayerLines()) {
                if (line.Name != newPlayerName) {
                    SendPlayerJoinedMessage(pl, line.Connection);
                }
            }
            SetStartButtonStatus(); 
        }

        void SendPlayerJoinedMessage(PlayerLine p, NetConnection conc) {
            NetOutgoingMessage newMessage = LANHelper.Server.CreateMessage();
            newMessage.Write((int)LANHelper.MessageType.PlayerJoined);
            newMessage.Write(gameID);
            newMessage.Write(p.Name);
            newMessage.Write(p.FactionIndex);
            LANHelper.Server.SendMessage(newMessage, conc, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Skips panel items that are not PlayerLines.
        /// </summary>
        IEnumerable<PlayerLine> EnumeratePlayerLines() {
            foreach (IViewableListItem i in playerPanel.ItemList) {
                PlayerLine pl = i as PlayerLine;
                if (pl != null) {
                    yield return pl;
                }
            }
        }

        #region remove player buttons

        void RemoveButton_Click(object sender, EventArgs e) {
            PlayerLine destroy = null;
            foreach (PlayerLine pl in EnumeratePlayerLines()) {
                if (pl.RemoveButton == sender) {
                    destroy = pl;
                    break;
                }
            }
            DropPlayer(destroy, true);
        }

        void DropPlayer(PlayerLine toDrop, bool kicked) {
            // drop a player from the game - tell them that they've been dropped,
            // change their control (i.e. tell the host to take their faction),
            // and inform the other remaining players of who's missing

            playerPanel.ItemList.Remove(toDrop);
            playerPanel.ItemList = playerPanel.ItemList;

            if (kicked) {
                NetOutgoingMessage m1 = LANHelper.Server.CreateMessage();
                m1.Write((int)LANHelper.MessageType.Drop);
                m1.Write(gameID);
                m1.Write(toDrop.Name);
                LANHelper.Server.SendMessage(m1, toDrop.Connection, NetDeliveryMethod.ReliableOrdered);
            }

            NetOutgoingMessage m2 = LANHelper.Server.CreateMessage();
            m2.Write((int)LANHelper.MessageType.Drop);
            m2.Write(gameID);
            m2.Write(toDrop.Name);
            SendToAll(m2, NetDeliveryMethod.ReliableOrdered, null);

            SetStartButtonStatus();
        }

        void SendToAll(NetOutgoingMessage msg, NetDeliveryMethod method, PlayerLine exclude) {
            List<NetConnection> ncs = new List<NetConnection>();
            foreach (PlayerLine pl in EnumeratePlayerLines()) {
                if (pl != exclude) {
                    ncs.Add(pl.Connection);
                }
            }
            // Sent on channel 0.
            LANHelper.Server.SendMessage(msg, ncs, method, 0);
        }

        #endregion

        private void SendDiscoveryResponse(IPEndPoint endPoint) {
            // prepare a reply that tells the player who attempted to connect
            // about the game, so that they can be added to the  list
            
            IPEndPoint sendAddress = new IPEndPoint(endPoint.Address, 2303);

            // Counts joined lines plus one for the host.
            int playerCount = playerPanel.ItemList.Count + 1; // add one for the host
            LANHelper.GameDiscoveryInfo gameInfo = new LANHelper.GameDiscoveryInfo(gameNameBox.Text, gameID, activeFactions.Count, playerCount, gameDescription);
            
            NetOutgoingMessage msgReply = LANHelper.Server.CreateMessage();
            gameInfo.WriteToMessage(msgReply);

            LANHelper.Server.SendDiscoveryResponse(msgReply, sendAddress);
        }
        /// <summary>
        /// if there are fewer players in the game than there are slots open, disable the
        /// OK button
        /// </summary>
        void SetStartButtonStatus() {
            // more than one player checked in must be active, because each player
            // is evaluated before it is added to the active players
            if (playerPanel.ItemList.Count == 0) {
                // Starting needs at least one joined player and a non-empty game name; the host's
                // faction is not checked here.
                startButton.ToolTipText = StringDB.LOC[1908];
                startButton.Enabled = false;
                return;
            }            
            if( gameNameBox.Text.Length == 0) {
                startButton.ToolTipText = StringDB.LOC[1909];
                startButton.Enabled = false;
                return;
            }
            // looks like everything worked
            startButton.ToolTipText = StringDB.LOC[1894];
            startButton.Enabled = true;
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            // through the panels, draw the number of players in the game
            // and some information on how they're configured, so that the host
            // knows what's going on

            Graphics g = e.Graphics;
            CommonUI.TextStyle ts = Descriptor.GetTextStyle("LabelText");
            Point location = Descriptor.GetPoint("PlayersLabelPos");
            g.DrawString(StringDB.LOC[1822], ts.font, ts.brush, location);
            location = Descriptor.GetPoint("HostLabelPos");
            g.DrawString(StringDB.LOC[1823], ts.font, ts.brush, location);
            location = Descriptor.GetPoint("GameNameLabelPos");
            g.DrawString(StringDB.LOC[1830], ts.font, ts.brush, location);

            // host label
            ts = Descriptor.GetTextStyle("HostNameText");
            location = Descriptor.GetPoint("HostDetailsPos");
            string label = MultiplayerSettings.Settings.PlayerName;
            g.DrawString(label, ts.font, ts.brush, location);
            
            location = Descriptor.GetPoint("HostFactionSymbolPos");
            System.Drawing.Bitmap factionSymbol;
            // -1 means the host has no faction yet; it is shown with the random symbol, nudged by
            // (-2, +5) into place.
            if (hostFactionIndex != -1) {
                factionSymbol = activeFactions[hostFactionIndex].SymbolSet.SmallSymbol;
            }
            else {
                factionSymbol = Armada.imageManager.LoadFile("@Random open_Button_Frame0");
                location.X -= 2;
                location.Y += 5;
            }
            g.DrawImage(factionSymbol, location);

            ts = Descriptor.GetTextStyle("HostFactionNameText");
            location = Descriptor.GetPoint("HostFactionNamePos");
            label = hostFactionIndex == -1 ? StringDB.LOC[1703] : activeFactions[hostFactionIndex].faction.FullName;
            g.DrawString(label, ts.font, ts.brush, location);      
            
        }



        class PlayerLine : IViewableListItem {
            PanelDescriptor descriptor;
            public ImageButton RemoveButton;
            public string Name;
            /// <summary>
            /// -1 means no faction chosen yet; SetRandomFactions fills it in when the game starts.
            /// </summary>
            public int FactionIndex = -1;
            public NetConnection Connection;

            List<Control> controls = new List<Control>();

            public PlayerLine(PanelDescriptor pd, string name, NetConnection connection) {
                descriptor = pd;
                Name = name;
                Connection = connection;
                this.RemoveButton = pd.CreateButton("RemoveButton");
                RemoveButton.Location = pd.GetPoint("RemoveButtonPos");
                RemoveButton.ToolTipText = StringDB.LOC[1829];
                controls.Add(RemoveButton);
            }

            #region IViewableListItem Members

            public int Height {
                get { return descriptor.Size.Height; }
            }

            public IEnumerable<Control> Controls {
                get { return controls; }
            }

            /// <summary>
            /// The button position from the descriptor is relative to the row, so it is offset by
            /// the row's location.
            /// </summary>
            public void PositionControls(Rectangle r) {
                Point p = descriptor.GetPoint("RemoveButtonPos");
                p.Offset(r.Location);
                RemoveButton.Location = p;
            }

            public void Paint(Graphics g, Rectangle r) {
                descriptor.DrawBackground(g, r);
                // need to draw the name, faction and start positions - etc
                // those will all be save inside the player
                CommonUI.TextStyle ts = descriptor.GetTextStyle("PlayerNameText");
                Point p = descriptor.GetPoint("PlayerNamePos");
                p.Offset(r.Location);
                g.DrawString(Name, ts.font, ts.brush, p);

                // need to draw the current faction symbol...
                p = descriptor.GetPoint("FactionSymbolPos");
                p.Offset(r.Location);
                Bitmap b;
                // default to one provided by the theme
                if (FactionIndex != -1)
                    b = activeFactions[FactionIndex].SymbolSet.SmallSymbol;
                else {
                    b = Armada.imageManager.LoadFile("@Random open_Button_Frame0");
                    p.X -= 2;
                    p.Y += 5;
                }
                g.DrawImage(b, p);

                ts = descriptor.GetTextStyle("FactionNameText");
                p = descriptor.GetPoint("FactionNamePos");
                p.Offset(r.Location);
                string fname = FactionIndex == -1 ? StringDB.LOC[1703] : activeFactions[FactionIndex].faction.FullName;
                g.DrawString(fname, ts.font, ts.brush, p);
                
            }
            #endregion
        }

        #region general button presses
        void startButton_Click(object sender, EventArgs e) {
            // Removed before the loading screen appears, so no join or allocation messages are
            // handled while the game loads.
            Armada.RegularEvents.Remove(netWorkCallback); // for some reason this callback isn't removed
            // automatically
                    FrontEndBackground fsStart = new FrontEndBackground();
        CampaignLoadingScreen ls = new CampaignLoadingScreen("CampaignLoadingScreen", fsStart, LoadGame);
                fsStart.AddCenteredControl (ls);          
        FSControl.GotoScreen(fsStart, false);
        }
        
        void LoadGame(LoadingScreen ls) {
          // set the random assigned factions and then load the game
            SetRandomFactions();

            // got to save the loaded information quickly just in case the game doesn't
            // save it (happens for some scenario names)
            SelectScenarioControl.GameName = gameNameBox.Text;
            // load the game, not unlike DudClicker_Click 
            DataManager.OnLoadCampaign();
            Armada.Form.TickProgress(10);
            bool gameOk = CreateGame();
            if (gameOk) {
                // fix the faction assignements
                FixupPlayers();

                // serialize the game and send it to all the players
                // create a save game using the helper, serialize it with a binaryformatter
                // and then send it out
                Game.GameSaveHelper helper = new Game.GameSaveHelper();
                System.IO.MemoryStream ms1 = new System.IO.MemoryStream();
                System.Runtime.Serialization.Formatters.Binary.BinaryFormatter f =
                    new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                // The whole save is serialized into one byte array and sent to every joined player
                // in the GameStarted message.
                f.Serialize(ms1, helper);
                byte[] output = ms1.ToArray();
                ms1.Close();

                NetOutgoingMessage msg = LANHelper.Server.CreateMessage();
                msg.Write((int)LANHelper.MessageType.GameStarted);
                msg.Write(gameID);
                msg.Write(output);
                SendToAll(msg, NetDeliveryMethod.ReliableOrdered, null);

                // The network handler is started before the star map and the game begin.
                CampaignNetworkHandler.Start(gameID, MultiplayerSettings.Settings.PlayerName);
                TransitionToStarMap();
                if (resumeGame) {
                    Game.ResumeLANGame();
                }
                else {
                    Game.BeginGame();
                }
	        }
            else {
                // On failure the server is stopped and the player is returned to the main screen
                // with an error.
                LANHelper.StopServer();
                ErrorAndReturnToMain(StringDB.LOC[73]);
            }
        }

        private void FixupPlayers() {
            // set everyone to AI except for the host and
            // any other affected players
            foreach (Player p in Armada2526.CoreGame.Game.players) {
                // All players start as AI; only the host and the joined lines are switched back to
                // human.
                p.AI = true;
            }
            // Assumes Game.players uses the same indices as activeFactions.
            Armada2526.CoreGame.Game.players[hostFactionIndex].AI = false;

            // set the host's network information
            Armada2526.CoreGame.Game.players[hostFactionIndex].ContactInfo = new RemotePlayer(MultiplayerSettings.Settings.PlayerName, null);

            foreach (PlayerLine l in EnumeratePlayerLines()) {
                Armada2526.CoreGame.Game.players[l.FactionIndex].AI = false;
                RemotePlayer p = new RemotePlayer(l.Name, l.Connection);
                Armada2526.CoreGame.Game.players[l.FactionIndex].ContactInfo = p;
            }
        }
        #endregion
        #region misc controls (navigation, etc.)
            /// <summary>
            /// Allocates a faction to all players on the server who need such an allocation
            /// </summary>
        void SetRandomFactions() {
                // The free pool is every unfrozen faction minus those already held by the host or
                // a player line.
                List<NewPlayer> freePlayers = new List<NewPlayer>();
                for (int i = 0; i < activeFactions.Count; i++) {
                    if (!activeFactions[i].aiStartFrozen) {
                        freePlayers.Add(activeFactions[i]);
                    }
                }
                if (this.hostFactionIndex != -1) {
                    freePlayers.Remove(activeFactions[hostFactionIndex]);
                }
                foreach (PlayerLine pl in EnumeratePlayerLines()) {
                    if (pl.FactionIndex != -1) {
                        freePlayers.Remove(activeFactions[pl.FactionIndex]);
                    }
                }

                int choice;
                // The host is assigned first, then the lines in panel order. Example: unfrozen 0,
                // 1, 3 with the host on 1 leaves the pool {0, 3} for the unassigned lines.
                if (hostFactionIndex == -1) {
                    choice = Armada.NextGameRandom(freePlayers.Count);
                    hostFactionIndex = activeFactions.IndexOf(freePlayers[choice]);
                    freePlayers.RemoveAt(choice);
                }
                foreach (PlayerLine l in EnumeratePlayerLines()) {
                    if (l.FactionIndex == -1) {
                        choice = Armada.NextGameRandom(freePlayers.Count);
                        l.FactionIndex = activeFactions.IndexOf(freePlayers[choice]);
                        freePlayers.RemoveAt(choice);
                    }
                }
        }

        void backButton_Click(object sender, EventArgs e) {
            // tell the clients that the game is closing down
            NetOutgoingMessage msg = LANHelper.Server.CreateMessage();
            msg.Write((int)LANHelper.MessageType.GameAborted);
            msg.Write(gameID);
            SendToAll(msg, NetDeliveryMethod.ReliableOrdered, null);

            Armada.RegularEvents.Remove(netWorkCallback);
            LANHelper.StopServer();
            FSControl.GotoNextScreen(true);
        }

        int hostFactionIndex = -1;
        /// <summary>
        /// Steps upward through free factions. After the last one it returns -1 (random), and the
        /// next press starts again from 0. Example with free factions 0 and 2: -1, 0, 2, -1.
        /// </summary>
        void hostNextFaction_Click(object sender, EventArgs e) {
            int newIndex = GetNextFreeFaction(hostFactionIndex);
            hostFactionIndex = newIndex;
            Invalidate(); // force a redraw of the panel so the faction is updated
            SendNewHostFaction();
            SetStartButtonStatus();
        }

        void hostPreviousFaction_Click(object sender, EventArgs e) {
            int newIndex = GetPreviousFreeFaction(hostFactionIndex);
            hostFactionIndex = newIndex;
            Invalidate(); // force a redraw of the panel so the faction is updated
            SendNewHostFaction();
            SetStartButtonStatus();
        }

        /// <summary>
        /// Reuses AllocatePlayer under the host's name so clients update the host's row the same
        /// way as any player's.
        /// </summary>
        private void SendNewHostFaction() {
            // don't forget to send out the status to all the connected players
            NetOutgoingMessage msg = LANHelper.Server.CreateMessage();
            msg.Write((int)LANHelper.MessageType.AllocatePlayer);
            msg.Write(gameID);
            msg.Write(MultiplayerSettings.Settings.PlayerName);
            msg.Write(hostFactionIndex);
            SendToAll(msg, NetDeliveryMethod.ReliableOrdered, null);
        }

        private int GetNextFreeFaction(int startIndex) {
            for (int i = startIndex + 1; i < activeFactions.Count; i++) {
                if( hostFactionIndex != i && !playerPanel.ItemList.Exists(x =>  (x as PlayerLine).FactionIndex == i) // no player is using the selection
                    && activeFactions[i].aiStartFrozen == false) {
                    return i;
                }
            }
           
            return -1;

        }
        private int GetPreviousFreeFaction(int startIndex) {
            if (startIndex == -1)
                startIndex = activeFactions.Count; // pretend like it's at the end of the list for the host
            for (int i = startIndex - 1; i >= 0; i--) {
                if (hostFactionIndex != i && !playerPanel.ItemList.Exists(x => (x as PlayerLine).FactionIndex == i) // no player is using the selection
                    && activeFactions[i].aiStartFrozen == false) {
                    return i;
                }
            }
            return -1;

        }
        #endregion
    }
}

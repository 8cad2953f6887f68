/*
 * Shows a screen that lists LAN games found by discovery and lets the player join one. The
 * constructor starts the LAN client and registers two regular callbacks. DiscoveryPinger sends
 * discovery requests, purges stale game rows and times out a pending join. MessageServicer drains
 * incoming messages, turning discovery responses into GameLine rows and join replies into
 * FailedToJoin or JoinedGame. A double click sends a join request and records it in
 * attemptingToJoin, the state that gates the other handlers. On acceptance, or when Back is
 * pressed, the callbacks are removed before the screen changes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Net;
using Armada2526.SharedUI;
using Armada2526.PBEM;
using Armada2526.CoreTypes;
using Armada2526.Sound;
using Cydato;
using Cydato.Network;
using Cydato.Forms;

namespace Armada2526.FrontEnd
{
    class JoinLANGame : FrontEndControlBase
    {
        ImageButton backButton;
        ImageButton cancelJoinButton;

        DescriptorScrollPanel gamePanel;
        
        string statusString;

        /// <summary>
        /// Both callbacks are created together in StartMessageHandling and removed together in
        /// StopMessageHandling.
        /// </summary>
        RegularCallback netWorkCallback;
        RegularCallback discoveryCallback;

        /// <summary>
        /// Non-null only while a join request is pending. AttemptToJoin sets it and JoinedGame or
        /// FailedToJoin clears it. While it is set, a second double click does not start another
        /// join.
        /// </summary>
        LANHelper.GameDiscoveryInfo attemptingToJoin;
        DateTime joinStartTime;


        /// <summary>
        /// Text that parses as an IP address is passed to discovery as an extra host to ping; any
        /// other text, including the initial prompt, is passed as null.
        /// </summary>
        TextBox hostIPBox;

        /// <summary>
        /// One row in the game list for each discovered game. timeStamp is renewed on every
        /// discovery response for that game, and PurgeOldEntries removes rows by it.
        /// </summary>
        class GameLine : IViewableListItem
        {
            public LANHelper.GameDiscoveryInfo gameInfo;
            PanelDescriptor descriptor;
            public DateTime timeStamp;

            public GameLine(PanelDescriptor pd, LANHelper.GameDiscoveryInfo info)
            {
                gameInfo = info;
                descriptor = pd;
                timeStamp = DateTime.Now;
            }

            #region IViewableListItem Members

            public int Height
            {
                get { return descriptor.Size.Height; }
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
                CommonUI.TextStyle ts = descriptor.GetTextStyle("TextStyle");
                string mp = "(" + gameInfo.currentPlayers + " / " + gameInfo.maxPlayers + ")";

                Point p = descriptor.GetPoint("PlayerInfoPos");
                p.Offset(r.Location);
                g.DrawString(mp, ts.font, ts.brush, p);

                string name ;

                // A host on a different product version is shown by host name with a notice
                // instead of the game details. AttemptToJoin also refuses such games.
                if (gameInfo.productVersion != Application.ProductVersion)
                {
                    name = gameInfo.hostName + " " + StringDB.LOC[1898];
                }
                else
                {
                    name = String.Format(StringDB.LOC[1899], gameInfo.gameName, gameInfo.hostName)
                        + "  :  " + gameInfo.gameDescription;
                }

                p = descriptor.GetPoint("GameNamePos");
                p.Offset(r.Location);
                g.DrawString(name, ts.font, ts.brush, p);
                
            }

            #endregion
        }


        public JoinLANGame(ArmadaFullScreenControl fs)
            :base("JoinLANGame", StringDB.LOC[1895], fs)
        {
            SuspendLayout();

            backButton = Descriptor.CreateButton("BackButton");
            backButton.Location = Descriptor.GetPoint("BackButtonPos");
            backButton.ToolTipText = StringDB.LOC[116]; //back
            backButton.Click += new EventHandler(backButton_Click);
            Controls.Add(backButton);

            cancelJoinButton = Descriptor.CreateButton("CancelJoinButton");
            cancelJoinButton.Location = Descriptor.GetPoint("CancelJoinButtonPos");
            cancelJoinButton.ToolTipText = StringDB.LOC[1903]; // cancel join
            cancelJoinButton.Click += new EventHandler(cancelJoinButton_Click);
            Controls.Add(cancelJoinButton);

            cancelJoinButton.Visible = false;

            gamePanel = new DescriptorScrollPanel(Descriptor.Name + "\\GamePanel");
            gamePanel.Location = Descriptor.GetPoint("GamePanelPos");
            gamePanel.ItemList = new List<IViewableListItem>();
            gamePanel.DoubleClick += new EventHandler(gamePanel_DoubleClick);
            Controls.Add(gamePanel);

            CreateHostIPBox();


            statusString = Cydato.StringDB.LOC[1902]; // searching for games
            
            ResumeLayout();

            // The client is started before the callbacks are registered. Both callbacks return
            // early and stay registered while LANHelper.Client is null.
            LANHelper.StartClient();
            StartMessageHandling();

        }

        private void CreateHostIPBox()
        {
            CommonUI.TextStyle ts = Descriptor.GetTextStyle("TextBoxStyle");
            CommonUI.ColorSet cs = Descriptor.GetColor("TextBoxBackground");
            hostIPBox = new TextBox();
            hostIPBox.Font = ts.font;
            hostIPBox.ForeColor = ts.color;
            hostIPBox.BackColor = cs.color;
            hostIPBox.BorderStyle = BorderStyle.FixedSingle;
            hostIPBox.Bounds = Descriptor.GetArea("HostIPBoxArea");
            hostIPBox.Text = Cydato.StringDB.LOC[2068];//"Host IP"
            Controls.Add(hostIPBox);
        }


        public void StartMessageHandling()
        {
            netWorkCallback = new RegularCallback(MessageServicer, 100);
            Armada.RegularEvents.Add(netWorkCallback);

            // An interval of 1 ms makes the first discovery go out on the first update.
            // DiscoveryPinger then raises the interval to 5000 ms for every later ping.
            discoveryCallback = new RegularCallback(DiscoveryPinger, 1);
            Armada.RegularEvents.Add(discoveryCallback);
        }

        void StopMessageHandling()
        {
            Armada.RegularEvents.Remove(netWorkCallback);
            Armada.RegularEvents.Remove(discoveryCallback);
        }

        /// <summary>
        /// Sends a discovery request, purges stale rows and checks a pending join for a timeout.
        /// Since this runs about every 5 seconds, the 20 second limit is only checked on a ping,
        /// and it compares the Seconds part of the elapsed TimeSpan. Returning false keeps the
        /// callback registered.
        /// </summary>
        bool DiscoveryPinger(int time, RegularCallback cb)
        {
            if (LANHelper.Client == null) return false;

            IPAddress toPing = null;
            
            if (!IPAddress.TryParse(hostIPBox.Text, out toPing))
                toPing = null;

            
            LANHelper.Client.DiscoverLocalPeers(2302, toPing, "Armada 2526 Supernova Discovery");
            cb.TimeInterval = 5000;
            PurgeOldEntries();

            if (attemptingToJoin != null)
            {
                if ((DateTime.Now - joinStartTime).Seconds > 20)
                {
                    FailedToJoin(false);
                }
            }

            return false;
        }

        /// <summary>
        /// Drains the queued messages on each 100 ms tick. Log-type messages are read and
        /// discarded, discovery responses update the game list, and data messages go to
        /// HandleMessage. When HandleMessage returns true the loop ends and any further queued
        /// messages are left unread. Every message that is read, including the last one, is handed
        /// back with Recycle.
        /// </summary>
        bool MessageServicer(int time, RegularCallback cb)
        {
            if (LANHelper.Client == null) return false;

            NetIncomingMessage im;
            bool stopmessages = false;
            while (!stopmessages)
            {
                im = LANHelper.Client.ReadMessage();
                if (im == null) break;

                switch (im.MessageType)
                {
                    case NetIncomingMessageType.VerboseDebugMessage:
                    case NetIncomingMessageType.DebugMessage:
                    case NetIncomingMessageType.WarningMessage:
                    case NetIncomingMessageType.ErrorMessage:
                        string s = im.ReadString();
                        break;
                    case NetIncomingMessageType.DiscoveryResponse:  //update a list of games.
                        RespondToDiscovery(im);
                        break;
                    case NetIncomingMessageType.Data:
                        stopmessages = HandleMessage(im);
                        break;

                }


                LANHelper.Client.Recycle(im);  //it's good for you
            }

            return false;
        }

        /// <summary>
        /// Only responses with the matching product name are kept. A game is identified by host
        /// address plus game id. A match only replaces the info and the timestamp. A new id from a
        /// known host first removes every row from that host, so the new game replaces the old one.
        /// Any exception while parsing drops the message in the empty catch.
        /// </summary>
        private void RespondToDiscovery(NetIncomingMessage msg)
        {
            try
            {
                LANHelper.GameDiscoveryInfo info = new LANHelper.GameDiscoveryInfo(msg);
                if ((String)info.productName != "Armada 2526 Supernova") return;

                // see if we already know this one
                GameLine toRefresh = null;
                foreach (IViewableListItem vli in gamePanel.ItemList)
                {
                    GameLine gli = vli as GameLine;
                    if (gli.gameInfo.hostIP.Address.Equals(info.hostIP.Address) &&
                        gli.gameInfo.gameId == info.gameId)
                    {
                        toRefresh = gli;
                        break;
                    }
                }

                if (toRefresh != null) // don't need to update the line, just the timestamp.
                {
                    toRefresh.gameInfo = info;
                    toRefresh.timeStamp = DateTime.Now;
                }
                else // insert a new line
                {
                    IPAddress ep = info.hostIP.Address;
                    gamePanel.ItemList.RemoveAll(delegate(IViewableListItem x) 
                    {
                        GameLine gli = x as GameLine; 
                        return  gli.gameInfo.hostIP.Address.Equals(ep); 
                    });

                    PanelDescriptor pd = Descriptor.GetSubPanel("GameLine");
                    GameLine gl = new GameLine(pd, info);
                    gamePanel.ItemList.Add(gl);
                }
                // Called on both the refresh and the insert path so the panel re-reads its list.
                gamePanel.ItemListChanged();
            }
            catch 
            {
            }
        }

        /// <summary>
        /// The first Int32 of a data message picks the handler. Other message types return false
        /// and keep MessageServicer reading.
        /// </summary>
        bool HandleMessage(NetIncomingMessage msg)
        {
            bool stopmessages = false;
            LANHelper.MessageType mt = (LANHelper.MessageType)msg.ReadInt32();
            switch (mt)
            {
                case LANHelper.MessageType.JoinDenied:
                    FailedToJoin(false);
                    break;
                case LANHelper.MessageType.JoinAccepted:
                    stopmessages = JoinedGame(msg);
                    break;
            }

            return stopmessages;
        }

        /// <summary>
        /// Ignores an acceptance when no join is pending or its game id differs from the one
        /// requested. Each faction entry is read as a string, an Int32 and a Boolean, in that
        /// order.
        /// </summary>
        bool JoinedGame(NetIncomingMessage msg)
        {
            if (attemptingToJoin == null)
                return false;
            int incomingGameId = msg.ReadInt32();
            if (attemptingToJoin.gameId != incomingGameId)
                return false;

            int numFactions = msg.ReadInt32();
            // every faction entry takes at least one byte, so the count cannot exceed the message size
            if (numFactions < 0 || numFactions > msg.LengthBytes)
            {
                FailedToJoin(false);
                return false;
            }
            List<FactionDetails> fd = new List<FactionDetails>(numFactions);
            for (int I = 0; I < numFactions; I++)
            {
                string name = msg.ReadString();
                int    sym  = msg.ReadInt32();
                bool   useable    = msg.ReadBoolean();

                FactionDetails f = new FactionDetails(name, sym, useable);
                fd.Add(f);
            }

            // now the server tells us which factions are locked or available.  Disconnected AI's factions are available.

            // Stop listening
            StopMessageHandling();

            // The lobby is built before attemptingToJoin is cleared, because it takes the pending
            // game info. Returning true ends MessageServicer's loop after the screen change.
            FrontEndBackground feb = new FrontEndBackground();
            JoinLANLobby fj = new JoinLANLobby(feb, fd, attemptingToJoin); // JoinLANLobby isn't the best name, because it either joins or hosts a game
            attemptingToJoin = null;
            cancelJoinButton.Visible = false;
            statusString = Cydato.StringDB.LOC[1902];
            feb.AddCenteredControl(fj);
            feb.NextScreen = FSControl;
            FSControl.GotoScreen(feb, false);
            return true;
        }

        /// <summary>
        /// Clears the pending join and disconnects from the server. userCancelled only chooses the
        /// status text and whether the failure sound plays. Invalidate repaints the status line.
        /// </summary>
        void FailedToJoin(bool userCancelled)
        {
            attemptingToJoin = null;
            cancelJoinButton.Visible = false;
            if (userCancelled)
                statusString = Cydato.StringDB.LOC[1902]; // searching for games
            else
            {
                statusString = Cydato.StringDB.LOC[1905]; // failed to join
                Sound2D.PlaySFX("CampaignMoveFail");
            }
            LANHelper.DisconnetFromServer();
            Invalidate();
        }


        /// <summary>
        /// Removes rows when the Seconds part of their age is over 15.
        /// </summary>
        private void PurgeOldEntries()
        {
            DateTime cur = DateTime.Now;
            gamePanel.ItemList.RemoveAll(delegate(IViewableListItem x)
            {
                GameLine gl = x as GameLine;
                return (cur - gl.timeStamp).Seconds > 15;
            }); 
        }


        /// <summary>
        /// Stops both callbacks and the LAN client before leaving the screen.
        /// </summary>
        void backButton_Click(object sender, EventArgs e)
        {
            StopMessageHandling();
            LANHelper.StopClient();
            FSControl.GotoNextScreen(true);
        }


        /// <summary>
        /// Only one join can be pending at a time. The sound reports whether the request could be
        /// sent, not whether the host accepted it.
        /// </summary>
        void gamePanel_DoubleClick(object sender, EventArgs e)
        {
            IViewableListItem ili = gamePanel.ItemUnderMouse;
            if (ili == null) return;
            GameLine gl = ili as GameLine;
            if(gl == null)return;

            if (attemptingToJoin != null) return; // already trying to join
            bool foundGame = AttemptToJoin(gl.gameInfo);  // connect
            if (foundGame)
            {
                Sound2D.PlaySFX("DefaultButton");
            }
            else
            {
                Sound2D.PlaySFX("CampaignMoveFail");
            }
        }


        /// <summary>
        /// Returns true once the join request is sent, not when the host accepts it; the reply
        /// comes later through MessageServicer. The request holds a request code, the game id and
        /// the player name and is sent reliably. joinStartTime starts the timeout that
        /// DiscoveryPinger checks.
        /// </summary>
        private bool AttemptToJoin(LANHelper.GameDiscoveryInfo gInfo)
        {
            if (gInfo.productVersion != Application.ProductVersion) return false; // otherwise crash

            LANHelper.ConnectToServer(gInfo.hostIP);
            NetConnection nConn = LANHelper.ConnectionToServer;
            if (nConn == null) return false;
            
            NetOutgoingMessage netMessage = LANHelper.Client.CreateMessage();
            netMessage.Write(0);  // 0 = asking to join
            netMessage.Write(gInfo.gameId);
            netMessage.Write(MultiplayerSettings.Settings.PlayerName);
            LANHelper.SendMessageRelaible(netMessage);

            attemptingToJoin = gInfo;
            joinStartTime = DateTime.Now;
            statusString = Cydato.StringDB.LOC[1904]; 
            cancelJoinButton.Visible = true;
            Invalidate();
            return true;
        }

        void cancelJoinButton_Click(object sender, EventArgs e)
        {
            FailedToJoin(true);
        }


        #region Paint
        /// <summary>
        /// Draws the two fixed labels and statusString. Status changes call Invalidate so the new
        /// text is drawn here.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            CommonUI.TextStyle ts = Descriptor.GetTextStyle("LabelText"); //normal label style

            Point p = Descriptor.GetPoint("GamesLabelPos");
            g.DrawString(Cydato.StringDB.LOC[1900], ts.font, ts.brush, p); // current games:
            p = Descriptor.GetPoint("StatusLabelPos");
            g.DrawString(Cydato.StringDB.LOC[1901], ts.font, ts.brush, p); // current status:

            ts = Descriptor.GetTextStyle("StatusText"); 
            p = Descriptor.GetPoint("StatusTextPos");
            g.DrawString(statusString, ts.font, ts.brush, p);
        }

        #endregion
        /// <summary>
        /// Faction entry passed on to JoinLANLobby. The constructor sets CanPick to the negation of
        /// its third argument and leaves SymbolSet unset.
        /// </summary>
        public class FactionDetails
        {
            public string Name;
            public int SymbolIndex;
            public bool CanPick;
            public PlayerSymbolSet SymbolSet;

            public FactionDetails(string name, int sym, bool locked)
            {
                Name = name;
                SymbolIndex = sym;
                CanPick = !locked;
            }

        }
    }
}

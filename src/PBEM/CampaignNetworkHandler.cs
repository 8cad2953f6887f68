/*
 * Runs a turn-based multiplayer campaign over a LAN in a star layout: the host relays orders,
 * drops, chat and battle choices to clients, and clients send only to the host. Start must run
 * first. It chooses host or client mode by whether LANHelper.Server exists, registers a polling
 * callback and sizes the per-player state arrays. The message handlers fill those arrays, and the
 * public phase methods re-arm them through SetExpectFromAll or SetExpectFromHost and read them
 * through CountPending, GatherReceivedOrders and GetPlayersWaitedFor. When PendingOrdersCount
 * drops to zero during a waiting phase, the polling handler advances the game phase. At end of
 * round the host checks the clients' sync data, broadcasts a fresh random seed and sends a full
 * game snapshot if a check fails.
 */
using System;
using System.IO;
using System.Collections.Generic;

using SlimDX.DirectInput;
using SlimDX.Windows;

using System.Runtime.Serialization.Formatters.Binary;

using Armada2526.SharedUI;
using Armada2526.Campaign;
using Armada2526.CoreGame;
using Armada2526.DebugAndTest;

using Cydato;


using Cydato.Network;

namespace Armada2526.PBEM
{
    static class CampaignNetworkHandler
    {
        /// <summary>
        /// Sync slots per player in syncInfoReceived: slot 0 takes SyncInfo payloads and slot 1
        /// takes SyncInfo2 (end-of-round) payloads.
        /// </summary>
        const int numSyncInfoTypes = 2;

        /// <summary>
        /// The game type we're running right now. 1= Host, 0=Joining.
        /// </summary>
        public static bool IsHost;
        
        /// <summary>
        /// Written right after the message type in every outgoing message; both handlers ignore
        /// incoming messages whose ID differs from this value.
        /// </summary>
        public static int GameID;
        public static string LocalPlayerName;
        public static int LocalPlayerIndex;
        public static int HostPlayerIndex;
        public static bool Connected;
        /// <summary>
        /// Remote players still awaited in the current wait, recomputed by CountPending and reset
        /// by SetExpectFromAll or SetExpectFromHost. During order processing on the host it counts
        /// outstanding completion notices rather than orders.
        /// </summary>
        public static int PendingOrdersCount;
        /// <summary>
        /// True while the local side waits on remote players; cleared when the host finishes or
        /// confirms the step.
        /// </summary>
        public static bool NeedToWait;
        static RegularCallback netWorkCallback;
        static BinaryFormatter formatter;

        /// <summary>
        /// Each array below is indexed by player index and allocated in Start; a null
        /// ordersReceived slot means nothing has arrived yet for that player.
        /// </summary>
        static List<Order>[] ordersReceived;
        static bool[] expectingOrders;
        static bool[] endRoundReceived;
        /// <summary>
        /// Raw sync payloads per [player, slot], kept until the matching check reads and clears
        /// them.
        /// </summary>
        static byte[,][] syncInfoReceived;

        /// <summary>
        /// Eleven values filled by StoreCheckRandom (index 0 to 10). Clients send all of them in
        /// order inside SyncInfo2, and the host compares them one by one with its own copy in
        /// CheckEORSyncInfo.
        /// </summary>
        static int[] checkRandoms = new int[11];

        #region Public UI interface

        /// <summary>
        /// Precondition: Game.players is filled and both the settings name and hostName match some
        /// player's ContactInfo.Name. FindPlayerWithName returns null otherwise, and reading .Index
        /// then throws.
        /// </summary>
        public static void Start(int gameID, string hostName)
        {
            GameID = gameID;
            
            // Host mode is decided only by whether a server is running; the chosen handler is
            // polled through RegularCallback with an argument of 100.
            if (LANHelper.Server != null)
            {
                netWorkCallback = new RegularCallback(HostMessageHandler, 100);
                IsHost = true;
            }
            else
            {
                netWorkCallback = new RegularCallback(ClientMessageHandler, 100);
                IsHost = false;
            }
            Armada.RegularEvents.Add(netWorkCallback);

            LocalPlayerName = MultiplayerSettings.Settings.PlayerName;
            Player p = FindPlayerWithName(LocalPlayerName);
            LocalPlayerIndex = p.Index;
            HostPlayerIndex = FindPlayerWithName(hostName).Index;
            Connected = true;

            formatter = new BinaryFormatter();
            // The binder makes deserialization of incoming orders resolve types through
            // GameDataBinder.
            formatter.Binder = Cydato.GameDataBinder.Instance;
            // Arrays are sized to the player count at start, so player indexes must stay within
            // that count for the rest of the game.
            ordersReceived = new List<Order>[Game.players.Count];
            endRoundReceived = new bool[Game.players.Count];
            expectingOrders = new bool[Game.players.Count];
            syncInfoReceived = new byte[Game.players.Count, numSyncInfoTypes][];
        }

        public static void Stop()
        {
            Connected = false;
            // The callback is removed before the network object is stopped, so no poll runs
            // against a stopped server or client.
            Armada.RegularEvents.Remove(netWorkCallback);
            if (IsHost)
            {
                LANHelper.StopServer();
            }
            else
            {
                LANHelper.StopClient();
            }
        }

        // The local player currently clicked on the 'Quit Game' (ShippingMap congrats) button.
        public static void QuitGame()
        {            
            // The host tells every client the game is aborted, then clears Connected so its own
            // handler stops reading, and pauses 2 ms before Stop shuts the server down.
            if (IsHost)
            {
                NetOutgoingMessage om = LANHelper.Server.CreateMessage();
                om.Write((int)LANHelper.MessageType.GameAborted);
                om.Write(GameID);
                SendToAll(om, null);
                Connected = false;
                System.Threading.Thread.Sleep(2);
            }
            else
            {
                // A client sends Drop only while still connected. Drop carries the player's name
                // instead of an index, which is the layout HandleHostMessage reads for that type.
                if (Connected)
                {
                    NetOutgoingMessage om = LANHelper.Client.CreateMessage();
                    om.Write((int)LANHelper.MessageType.Drop);
                    om.Write(GameID);
                    om.Write(LocalPlayerName);
                    LANHelper.SendMessageRelaible(om);
                }
            }
            
            Stop();
        }

        /// <summary>
        /// Called at the end of the local player's turn to send their orders.
        /// </summary>
        public static void EndTurn()
        {
            if (!Connected)
                return;

            // On the host, each active AI player's orders go out in a separate Orders message
            // before the local player's, because clients never produce AI orders themselves.
            if (IsHost)
            {
                // Local is host, will also send A.I orders.
                foreach (Player player in Game.players)
                {
                    if (player.AI && player.Active)
                    {
                        SendOrders(player.Index);
                    }
                }
            }

            // On the host this is broadcast directly; on a client it goes to the host, which
            // relays it through RetransmitOrders.
            SendOrders(LocalPlayerIndex);            
        }

        /// <summary>
        /// Called when all local players are ready to monitor for new orders.
        /// </summary>
        public static void StartTurn()
        {
            // Re-arms expectation for every remote human, so the polling handler can advance once
            // all their orders arrive.
            SetExpectFromAll();
        }

        /// <summary>
        /// Called frequently to check if there's new orders.
        /// </summary>
        public static void GatherReceivedOrders()
        {            
            // A player's stored orders are consumed if that player is expected, is AI, or the
            // phase is WaitingForPostBattle, which is when the host's battle results arrive. Each
            // order is fixed up before Order.AddOrders. The slot is then cleared and expectation
            // dropped, so a second call never applies the same list twice.
            for (int player = 0; player < Game.players.Count; player++)
            {
                // If an A.I player and waiting for battle results.
                if (expectingOrders[player] || Game.players[player].AI
                            || Game.CurrentPhase == Game.GamePhase.WaitingForPostBattle)
                {
                    if (ordersReceived[player] != null)
                    {
                        List<Order> playerOrders = ordersReceived[player];
                        foreach (Order o in playerOrders)
                        {
                            o.FixupAfterDeserialization();
                        }

                        Order.AddOrders(playerOrders);
                        expectingOrders[player] = false;
                        ordersReceived[player] = null;
                    }
                }
            }
        }

        public static void EndRound()
        {
            // The host ends the round now if no end-round notices are outstanding. Otherwise it
            // sets NeedToWait, and the EndRound case in HandleHostMessage completes the round when
            // the last notice arrives during WaitingForStartTurn.
            if (IsHost)
            {
                if (CountPendingEndOfTurns() == 0)
                {
                    CheckEORSyncInfo();
                    SendEndOfRound();                                     
                    NeedToWait = false;
                }
                else
                {
                    NeedToWait = true;
                }
            }
            else
            {
                // Sync data goes out before the EndRound notice, so that when the notice completes
                // the round the host's CheckEORSyncInfo finds it in syncInfoReceived.
                SendEoRSyncInfo();
                // Host will send us back an end round message when all are ready.
                NetOutgoingMessage om = LANHelper.CreateMessage();
                om.Write((int)LANHelper.MessageType.EndRound);
                om.Write(GameID);
                om.Write(LocalPlayerIndex);
                LANHelper.SendMessageRelaible(om);
                NeedToWait = true;
            }
        }

        public static void PreOrderProcessing()
        {
            // Only the host re-arms here, so that each client's OrderProcessingComplete notice
            // clears one expectation and counts PendingOrdersCount down.
            if (IsHost)
            {
                SetExpectFromAll();                
            }
            NeedToWait = true;
        }

        public static void PlayerBattlesCompleted()
        {
            if (!Connected)
                return;
            // Battle-phase orders follow the same path as turn orders: host broadcast, or client
            // to host then relay.
            SendOrders(LocalPlayerIndex);
        }

        public static void PreBattle()
        {
            SetExpectFromAll();
        }

        public static void PostBattle()
        {
            // The host broadcasts every order as the battle results and then waits on all clients.
            // A client waits only for that one host message, which GatherReceivedOrders accepts in
            // WaitingForPostBattle.
            if (IsHost)
            {
                SendBattleResults();
                SetExpectFromAll();
            }
            else
            {
                SetExpectFromHost();
            }
        }

        public static bool HasSendOrders(Player p)
        {
            int pIndex = p.Index;
            // Returns false only for a player who is expected, not dropped and has nothing stored;
            // dropped or unexpected players count as having sent.
            if (expectingOrders[pIndex] && !Game.players[pIndex].ContactInfo.Dropped
                        && ordersReceived[pIndex] == null)
            {
                return false;
            }
            return true;
        }

        public static void OrderProcessingComplete()
        {
            if (!Connected)
                return;
            if (IsHost)
            {
                // If some clients have not reported yet, nothing happens here; the
                // OrderProcessingComplete case in HandleHostMessage finishes the step when the
                // count reaches zero in WaitOrderProcessingComplete.
                if (PendingOrdersCount == 0)
                {
                    SendOrderProcessingComplete();
                    NeedToWait = false;
                    // Re-arms expectations right away so the next wait starts from a full count.
                    SetExpectFromAll();
                }
            }
            else
            {
                // Host is expecting order processing complete from all players.
                // host will send game to resume processing when all ready.
                NetOutgoingMessage om = LANHelper.CreateMessage();
                om.Write((int)LANHelper.MessageType.OrderProcessingComplete);
                om.Write(GameID);
                om.Write(LocalPlayerIndex);
                LANHelper.SendMessageRelaible(om);                
            }
        }

        public static List<Player> GetPlayersWaitedFor()
        {
            List<Player> players = new List<Player>();
            // Order-waiting phases use the same test as CountPending; every other phase uses the
            // end-round test from CountPendingEndOfTurns.
            if (Game.CurrentPhase == Game.GamePhase.WaitingForOthers
              || Game.CurrentPhase == Game.GamePhase.WaitingForBattles)
            {
                for (int i = 0; i < Game.players.Count; i++)
                {
                    if (expectingOrders[i] && !Game.players[i].ContactInfo.Dropped
                        && ordersReceived[i] == null)
                    {
                        players.Add(Game.players[i]);
                    }
                }
            }
            else
            {
                for (int i = 0; i < Game.players.Count; i++)
                {
                    if (expectingOrders[i] && !Game.players[i].ContactInfo.Dropped
                        && !endRoundReceived[i])
                    {
                        players.Add(Game.players[i]);
                    }
                }
            }
			return players;
        }

        public static void StoreCheckRandom(int index, int rand)
        {
            // index must lie in 0..10, the fixed size of checkRandoms.
            checkRandoms[index] = rand;
        }

        /* Chat Message */

        public static void SendChatMessage(Player to, string message)
        {
            // A null recipient means broadcast. The host delivers directly on channel 1; a client
            // always sends to the host, which relays through HandleChatMessage. Chat uses channel
            // 1, and game traffic uses the default channel 0.
            bool broadcast = (to == null);

            NetOutgoingMessage om = CreateChatMessage(LocalPlayerIndex, to, message);

            if (IsHost)
            {
                if (broadcast)
                {
                    SendToAll(om, null, 1);
                }
                else
                {
                    // A private message to a dropped player is silently not sent.
                    if (!to.ContactInfo.Dropped)
                        LANHelper.Server.SendMessage(om, to.ContactInfo.Connection, NetDeliveryMethod.ReliableOrdered, 1);
                }
            }
            else
            {
                LANHelper.SendMessageRelaible(om, 1);
            }
        }

        public static void SendBattleChoice(int BattleIndex, int side,
                    BattleResolver.BattleAction action, Player sender)
        {
            NetOutgoingMessage om = LANHelper.CreateMessage();
            om.Write((int)LANHelper.MessageType.BattleChoice);
            om.Write(GameID);
            om.Write(LocalPlayerIndex);
            om.Write(BattleIndex);
            om.Write(side);
            om.Write((int)action);
            // The host excludes sender, so a client whose choice is being relayed does not get its
            // own choice back.
            if (IsHost)
            {
                SendToAll(om, sender);
            }
            else
            {
                LANHelper.SendMessageRelaible(om);
            }
        }

        #endregion
        #region Host game handling

        // Host: RegularCallback for processing all net messages
        static bool HostMessageHandler(int time, RegularCallback cb)
        {
            // Drains the incoming queue until it is empty or HandleHostMessage returns true. True
            // means the last awaited orders just arrived, so the loop stops and the phase can
            // advance before later messages are read.
            if (LANHelper.Server == null || !Connected)
                return false;

            NetIncomingMessage im;
            bool donetoos = false;

            while (!donetoos)
            {
                im = LANHelper.Server.ReadMessage();
                if (im == null)
                    break;

                switch (im.MessageType)
                {
                    case NetIncomingMessageType.VerboseDebugMessage:
                    case NetIncomingMessageType.DebugMessage:
                    case NetIncomingMessageType.WarningMessage:
                    case NetIncomingMessageType.ErrorMessage:
                        string ss = im.ReadString();
                        // Library diagnostic messages are only logged to the monitor.
                        Monitor.AddNetworkMessage(im.MessageType + " " + ss);
                        break;

                    case NetIncomingMessageType.Data:
                        donetoos = HandleHostMessage(im);
                        break;
                }                

                // Allways remember to recycle (return) the incoming messages
                LANHelper.Server.Recycle(im);
            }

            // Example: two clients expected, so PendingOrdersCount goes 2 to 1 to 0 as their
            // Orders arrive, and then the game leaves WaitingForOthers or WaitingForBattles.
            if (PendingOrdersCount == 0)
            {
                if (Game.CurrentPhase == Game.GamePhase.WaitingForOthers
                    || Game.CurrentPhase == Game.GamePhase.WaitingForBattles)
                {
                    Game.AdvancePhase();
                }
            }

            // No, don't put away this regular callback.
            return false;
        }

        static bool HandleHostMessage(NetIncomingMessage msg)
        {
            // Layout: message type, game ID, then the sender's name for Drop or the sender's index
            // otherwise, then the payload.
            LANHelper.MessageType mt = (LANHelper.MessageType)msg.ReadInt32();
            int messageGameID = msg.ReadInt32();

            // A message for a game we're no longer playing.
            if (messageGameID != GameID)
                return false;

            Player sender = null;

            int senderIndex = -1;
            if (mt == LANHelper.MessageType.Drop)
            {
                string senderName = msg.ReadString();
                sender = FindPlayerWithName(senderName);
                // Reading .Index throws if no player has that name.
                senderIndex = sender.Index;
            }
            else
            {
                senderIndex = msg.ReadInt32();
                // The index comes from the message and is used directly into Game.players, so it
                // must be within range.
                sender = Game.players[senderIndex];
            }

            Monitor.AddNetworkMessage("IN:" + msg.SequenceChannel.ToString() + "  " + mt + " from player " + senderIndex);            
            
            bool handled = false;

            switch (mt)
            {
                case LANHelper.MessageType.Drop:
                    PlayerDropped(sender);
                    RetransmitPlayerDrop(sender);
                    break;

                case LANHelper.MessageType.Orders:
                    // The orders take the rest of the message. The raw bytes are kept so they can
                    // be relayed unchanged to the other clients.
                    int len = msg.LengthBytes - msg.PositionInBytes;
                    byte[] orderBytes = msg.ReadBytes(len);
                    List<Order> orders = ReadOrders(orderBytes);

                    PlayerOrdersReceived(senderIndex, orders);

                    // Relayed to everyone except the original sender.
                    RetransmitOrders(senderIndex, orderBytes);

                    // Game phase will be waiting for all orders, if this is last, it advances.
                    if (PendingOrdersCount == 0)
                    {
                        handled = true;
                    }

                    break;

                case LANHelper.MessageType.EndRound:
                    // The flag is recorded in any phase. If the host has not reached
                    // WaitingForStartTurn yet, its own EndRound call later finds the count already
                    // reduced.
                    endRoundReceived[senderIndex] = true;
                    // Don't send game turn complete until all players are sent this.
                    if (Game.CurrentPhase == Game.GamePhase.WaitingForStartTurn)
                    {
                        int wait = CountPendingEndOfTurns();
                        if (wait == 0)
                        {
                            CheckEORSyncInfo();
                            SendEndOfRound();
                            Game.AdvancePhase();
                        }
                    }
                    break;

                case LANHelper.MessageType.OrderProcessingComplete:
                    // During order processing, expectingOrders tracks who has not yet reported
                    // completion, so clearing it counts the sender as done.
                    expectingOrders[senderIndex] = false;
                    CountPending();
                    if (PendingOrdersCount == 0 && Game.CurrentPhase
                                == Game.GamePhase.WaitOrderProcessingComplete)
                    {
                        SendOrderProcessingComplete();
                        NeedToWait = false;
                        Game.AdvancePhase();
                    }
                    break;

                case LANHelper.MessageType.SyncInfo:
                    len = msg.LengthBytes - msg.PositionInBytes;
                    byte[] syncinfo = msg.ReadBytes(len);
                    // Stored until CheckAIOrderSyncInfo reads and clears it.
                    syncInfoReceived[senderIndex, 0] = syncinfo;
                    break;

                case LANHelper.MessageType.SyncInfo2:
                    len = msg.LengthBytes - msg.PositionInBytes;
                    byte[] syncinfo2 = msg.ReadBytes(len);
                    // Stored until CheckEORSyncInfo parses and clears it at the end of the round.
                    syncInfoReceived[senderIndex, 1] = syncinfo2;
                    break;

                case LANHelper.MessageType.Chat:
                    HandleChatMessage(senderIndex, msg);
                    break;

                case LANHelper.MessageType.BattleChoice:
                    HandleBattleChoice(senderIndex, msg);
                    break;
            }
            // The waiting indicator is refreshed after every game message, whatever its type.
            Game.MainGamePanel.MPWaitingIndicator.UpdateView();
            return handled;
        }
        #endregion
        #region Client game handling
        // RegularCallback for client.
        static bool ClientMessageHandler(int time, RegularCallback cb)
        {
            // Works like the host handler but reads from the client connection; every game message
            // here comes from the host.
            if (LANHelper.Client == null || !Connected)
                return false;

            NetIncomingMessage im;

            bool stopProcessing = false;

            while (!stopProcessing)
            {
                im = LANHelper.Client.ReadMessage();

                if (im == null)
                    break;

                switch (im.MessageType)
                {
                    case NetIncomingMessageType.VerboseDebugMessage:
                    case NetIncomingMessageType.DebugMessage:
                    case NetIncomingMessageType.WarningMessage:
                    case NetIncomingMessageType.ErrorMessage:
                        string ss = im.ReadString();
                        Monitor.AddNetworkMessage(im.MessageType+ " " + ss);
                        break;

                    case NetIncomingMessageType.StatusChanged:
                        // A connect can send this a couple of times, only want to deal with final.
                        if (LANHelper.ConnectionToServer != null && LANHelper.ConnectionToServer.Status
                            != NetConnectionStatus.Connected)
                        {
                            NotifyDropped();
                            stopProcessing = true;
                        }
                        Monitor.AddNetworkMessage("Status Changed " + im.ReadString());
                        break;

                    case NetIncomingMessageType.Data:
                        stopProcessing = HandleClientMessage(im);
                        break;
                }
                
                LANHelper.Client.Recycle(im);

                // Once Connected is false after a drop or an abort, Stop removes this callback and
                // closes the client.
                if (!Connected)
                {
                    Stop();
                }
            }
            // Unlike the host, the client also advances from WaitingForPostBattle, because there
            // it waits for the host's battle results.
            if (PendingOrdersCount == 0)
            {
                if (Game.CurrentPhase == Game.GamePhase.WaitingForOthers
                    || Game.CurrentPhase == Game.GamePhase.WaitingForBattles
                    || Game.CurrentPhase == Game.GamePhase.WaitingForPostBattle)
                {
                    Game.AdvancePhase();
                }
            }

            // No, don't stop this regular handler.
            return false;
        }

        static bool HandleClientMessage(NetIncomingMessage msg)
        {
            LANHelper.MessageType mt = (LANHelper.MessageType)msg.ReadInt32();
            // Layout: type, then game ID. No sender index is in the common header, so each case
            // reads its own fields.
            int messageGameID = msg.ReadInt32();

            // A message for a game we're no longer playing.
            if (messageGameID != GameID)
                return false;
            int senderIndex = -1;

            Monitor.AddNetworkMessage("IN:" + msg.SequenceChannel.ToString() + "  " + mt);            

            bool stop = false;

            switch (mt)
            {
                case LANHelper.MessageType.PlayerDropped:
                    string dropName = msg.ReadString();
                    // Our own name means the host removed this client, so processing stops and the
                    // player is notified.
                    if (dropName == LocalPlayerName)
                    {
                        // 'They' dropped us from the game.
                        stop = true;
                        NotifyDropped();                        
                    }
                    else
                    {
                        // Someone else dropped.
                        PlayerDropped(FindPlayerWithName(dropName));
                    }
                    break;
                
                case LANHelper.MessageType.GameAborted:
                    stop = true;
                    AbortGame();
                    break;

                case LANHelper.MessageType.Orders:
                    // The index is the player who issued the orders, not the host that relayed
                    // them.
                    int sender = msg.ReadInt32();
                    List<Order> orders = ReadOrders(msg);
                    PlayerOrdersReceived(sender, orders);
                    if (PendingOrdersCount == 0)
                    {
                        stop = true;
                    }
                    break;
                
                case LANHelper.MessageType.EndRound:
                    msg.ReadInt32(); // 0 for local, but won't be received.
                    // The host drew this value and reseeded its own generator with it. Reseeding
                    // here, and copying seed1 and seed2, makes both sides' random sequences start
                    // the same for the next round.
                    int ran = msg.ReadInt32();
                    Armada.GameRandom = new Random(ran);
                    Game.seed1 = msg.ReadInt32();
                    Game.seed2 = msg.ReadInt32();
                    Monitor.AddNetworkMessage("============================");
                    Game.AdvancePhase();
                    break;
                
                case LANHelper.MessageType.OrderProcessingComplete:
                    NeedToWait = false;
                    Game.AdvancePhase();
                    break;

                /* Chat Message */
                case LANHelper.MessageType.Chat:
                    senderIndex = msg.ReadInt32();
                    HandleChatMessage(senderIndex, msg);
                    break;
                case LANHelper.MessageType.BattleChoice:
                    senderIndex = msg.ReadInt32();
                    HandleBattleChoice(senderIndex, msg);
                    break;
                // Replaces the local game state with the host's snapshot after a failed sync
                // check.
                case LANHelper.MessageType.Resync:
                    HandleResync(msg);
                    break;
            }

            Game.MainGamePanel.MPWaitingIndicator.UpdateView();
            return stop;
        }
        #endregion
        #region Common methods

        /// <summary>
        /// Stores the list and recounts pending players. During BattleResolution the orders are
        /// applied at once: switch to immediate orders, gather every stored slot (not only pi),
        /// execute, clear, then revert, so the immediate set stays separate from normal orders.
        /// </summary>
        private static void PlayerOrdersReceived(int pi, List<Order> orders)
        {
            ordersReceived[pi] = orders;
            CountPending();

            // Update the battle resolution screen if needed.
            if (Game.CurrentPhase == Game.GamePhase.BattleResolution)
            {
                Order.SwitchToImmediateOrders();
                GatherReceivedOrders();
                Order.ExecuteOrders(false); // we're not done yet.
                Order.ClearOrders();
                Order.RevertToNormalOrders();

                if (Game.MainGamePanel.battleResolutuionPanel.Visible)
                {
                    Game.MainGamePanel.battleResolutuionPanel.RemotePlayerFinished(Game.players[pi]);
                }
            }
        }

        /// <summary>
        /// Example: four players, one local and one AI, so two remote humans are expected. After
        /// one sends orders, the count is 1.
        /// </summary>
        static void CountPending()
        {
            PendingOrdersCount = 0;
            for (int i = 0; i < Game.players.Count; i++)
            {
                if (expectingOrders[i] && !Game.players[i].ContactInfo.Dropped
                    && ordersReceived[i] == null)
                {
                    PendingOrdersCount++;
                }
            }
        }

        // Retransmit to All players except the orginal sender
        private static void RetransmitOrders(int pi, byte[] orderBytes)
        {
            Player p = Game.players[pi];
            NetOutgoingMessage om = LANHelper.CreateMessage();
            om.Write((int)LANHelper.MessageType.Orders);
            om.Write(GameID);
            om.Write(pi);
            om.Write(orderBytes);
            SendToAll(om, p);
        }

        static List<Order> ReadOrders(NetIncomingMessage msg)
        {
            // The orders take every byte left after the header fields already read.
            int len = msg.LengthBytes - msg.PositionInBytes;
            byte[] orderBytes = msg.ReadBytes(len);
            return ReadOrders(orderBytes);
        }

        /// <summary>
        /// If deserialization throws, the exception is swallowed and an empty list is returned.
        /// </summary>
        static List<Order> ReadOrders(byte[] rawBytes)
        {
            List<Order> orders = new List<Order>();
            MemoryStream ms = null; ;
            try
            {
                ms = new MemoryStream(rawBytes);
                orders = (List<Order>)formatter.Deserialize(ms);
            }
            catch (Exception)
            {
            }
            finally
            {
                ms.Close();
            }
            return orders;
        }

        #region Connection handling

        /// <summary>
        /// Clearing Connected makes ClientMessageHandler call Stop after this message. Zeroing the
        /// count ends any wait on orders.
        /// </summary>
        private static void AbortGame()
        {
            Connected = false;
            PendingOrdersCount = 0;
            NotificationDialog.Show(StringDB.LOC[1912], StringDB.LOC[1913]);
        }

        /// <summary>
        /// A modal notice is shown first. The game then leaves any phase that waits on remote
        /// players, since no more messages will arrive.
        /// </summary>
        private static void NotifyDropped()
        {
            Connected = false;
            PendingOrdersCount = 0;
            NeedToWait = false;
            NotificationDialog.ShowModal(StringDB.LOC[1912], StringDB.LOC[1914]);

            Game.GamePhase phase = Game.CurrentPhase;
            if (phase == Game.GamePhase.WaitingForBattles
                || phase == Game.GamePhase.WaitingForOthers
                || phase == Game.GamePhase.WaitingForStartTurn
                || phase == Game.GamePhase.WaitOrderProcessingComplete)
            {
                Game.AdvancePhase();
            }
        }

        /// <summary>
        /// Uses the PlayerDropped type that clients handle, as opposed to the Drop type clients
        /// send. The dropped player is excluded.
        /// </summary>
        static void RetransmitPlayerDrop(Player dp)
        {
            // Retransmit to everyone else in game.
            NetOutgoingMessage om = LANHelper.Server.CreateMessage();
            om.Write((int)LANHelper.MessageType.PlayerDropped);
            om.Write(GameID);
            om.Write(dp.ContactInfo.Name);
            SendToAll(om, dp);
        }

        /// <summary>
        /// Game traffic defaults to channel 0.
        /// </summary>
        static void SendToAll(NetOutgoingMessage msg, Player exclude)
        {
            SendToAll(msg, exclude, 0);
        }

        // Send All uses the recipient list vs send to all connections.
        static void SendToAll(NetOutgoingMessage msg, Player exclude, int channel)
        {
            String sm = "To Players ";
            List<NetConnection> connTo = new List<NetConnection>();
            foreach (Player p in Game.players)
            {
                if (p != exclude)
                {
                    if (p.Index != LocalPlayerIndex && !p.AI
                        && p.ContactInfo != null)
                    {
                        if (!p.Eliminated || p.Index == HostPlayerIndex)
                        {
                            if (!p.ContactInfo.Dropped
                                && p.ContactInfo.Connection != null)
                            {
                                connTo.Add(p.ContactInfo.Connection);
                                sm += ":" + p.Index + " ";
                            }
                        }
                    }
                }
            }
            LANHelper.Server.SendMessage(msg, connTo, NetDeliveryMethod.ReliableOrdered, channel);
        }
        
        /// <summary>
        /// Marks the player dropped and posts a notice to the local player. It then stops expecting
        /// them and recounts, so a wait that was held up by them can finish.
        /// </summary>
        private static void PlayerDropped(Player dp)
        {
            dp.ContactInfo.Dropped = true;
            string reason = dp.FullNameOrContactName + "\n" + StringDB.LOC[1916];
            PMNetworkMessage pmm = new PMNetworkMessage(StringDB.LOC[1915], dp.ContactInfo.Name, reason);
            Game.players[LocalPlayerIndex].AddPlayerMessage(pmm);
            expectingOrders[dp.Index] = false;
            CountPending();
        }

        /// <summary>
        /// Returns the first player whose contact name matches, or null if none matches.
        /// </summary>
        private static Player FindPlayerWithName(string name)
        {
            foreach (Player p in Game.players)
            {
                if (p.ContactInfo != null && p.ContactInfo.Name == name)
                {
                    return p;
                }
            }
            return null;
        }

        #endregion

        #endregion
        #region End of Round

        /// <summary>
        /// Serializes with the shared formatter, the same one ReadOrders uses to read the bytes
        /// back.
        /// </summary>
        private static byte[] GetOrdersAsBytes(List<Order> orders)
        {
            MemoryStream ms = new MemoryStream();
            formatter.Serialize(ms, orders);
            byte[] orderBytes = ms.GetBuffer();
            ms.Close();
            return orderBytes;
        }

        /*  End of Round  */
        
        static void SendEndOfRound()
        {
            NetOutgoingMessage om = LANHelper.CreateMessage();
            om.Write((int)LANHelper.MessageType.EndRound);
            om.Write(GameID);
            om.Write(LocalPlayerIndex);
            int round = Armada.GameRandom.Next();
            om.Write(round);
            Armada.GameRandom = new Random(round);
            om.Write(Game.seed1);
            om.Write(Game.seed2);
            SendToAll(om, null);
            Monitor.AddNetworkMessage("============================");
        }

        static int CountPendingEndOfTurns()
        {
            // Counts expected, non-dropped players whose EndRound notice has not arrived.
            int count = 0;
            for (int i = 0; i < Game.players.Count; i++)
            {
                if (expectingOrders[i] && !Game.players[i].ContactInfo.Dropped
                                     && !endRoundReceived[i])
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Every slot's expectation is cleared first. Only remote humans who are alive (or are the
        /// host) and not dropped are re-armed, and a null ContactInfo counts as not dropped.
        /// Re-arming also clears their stored orders and end-round flag. The local player and AI
        /// players are never expected.
        /// </summary>
        static void SetExpectFromAll()
        {
            PendingOrdersCount = 0;
            for (int i = 0; i < Game.players.Count; i++)
            {
                expectingOrders[i] = false;
                if (i != LocalPlayerIndex)
                {
                    Player p = Game.players[i];
                    if (!p.AI)
                    {
                        if (!p.Eliminated || p.Index == HostPlayerIndex)
                        {
                            if (p.ContactInfo == null || !p.ContactInfo.Dropped)
                            {
                                PendingOrdersCount++;
                                expectingOrders[i] = true;
                                ordersReceived[i] = null;
                                endRoundReceived[i] = false;
                            }
                        }
                    }
                }
            }
        }

        // Clients expect orders and notifications only from host.
        static void SetExpectFromHost()
        {            
            // Only the host's slot is armed; other slots keep their current values, and exactly
            // one message is awaited.
            expectingOrders[HostPlayerIndex] = true;
            ordersReceived[HostPlayerIndex] = null;
            endRoundReceived[HostPlayerIndex] = false;
            PendingOrdersCount = 1;
        }

        /// <summary>
        /// Sent under the host's index. A client accepts it in WaitingForPostBattle through
        /// GatherReceivedOrders.
        /// </summary>
        static void SendBattleResults()
        {
            // Player null, gets orders from all.
            List<Order> orders = Order.GetPlayerOrders(null);
            byte[] orderBytes = GetOrdersAsBytes(orders);

            NetOutgoingMessage om = LANHelper.CreateMessage();
            om.Write((int)LANHelper.MessageType.Orders);
            om.Write(GameID);
            om.Write(LocalPlayerIndex);
            om.Write(orderBytes);
            SendToAll(om, null);
        }

        #endregion
        #region Sync Error Checking

        /// <summary>
        /// Client only: sends the AI sync bytes with the SyncInfo type, which the host stores in
        /// slot 0.
        /// </summary>
        static void SendAIOrderSyncInfo()
        {
            if (IsHost)
                return;

            // Clients send sync data with their orders.
            byte[] syncInfoBytes = Order.GetAISyncBytes();
            NetOutgoingMessage om = LANHelper.CreateMessage();
            om.Write((int)LANHelper.MessageType.SyncInfo);
            om.Write(GameID);
            om.Write(LocalPlayerIndex);
            om.Write(syncInfoBytes);
            LANHelper.SendMessageRelaible(om);
        }

        /// <summary>
        /// Client only. After the header the payload is the eleven checkRandoms values, then three
        /// length-prefixed blocks for fleets, colonies and the local player. CheckEORSyncInfo must
        /// read them in this exact order.
        /// </summary>
        static void SendEoRSyncInfo()
        {
            if (IsHost)
                return;
            // Clients send sync data with their orders.
            byte[] syncInfoBytes = Order.GetAISyncBytes();
            NetOutgoingMessage om = LANHelper.CreateMessage();
            om.Write((int)LANHelper.MessageType.SyncInfo2);
            om.Write(GameID);
            om.Write(LocalPlayerIndex);
            
            foreach (int random in checkRandoms)
                om.Write(random);
            
            byte[] fleetSyncInfo = Fleet.GetSyncCheckInfo();
            om.Write(fleetSyncInfo.Length);
            om.Write(fleetSyncInfo);

            byte[] colonySyncInfo = Colony.GetSyncCheckInfo();
            om.Write(colonySyncInfo.Length);
            om.Write(colonySyncInfo);

            byte[] playerSyncInfo = Game.players[LocalPlayerIndex].GetSyncCheckInfo();
            om.Write(playerSyncInfo.Length);
            om.Write(playerSyncInfo);

            LANHelper.SendMessageRelaible(om);
        }

        /// <summary>
        /// Each received slot-0 payload is checked and cleared. The first failure shows a notice
        /// and returns, leaving any later players' slots unread.
        /// </summary>
        static void CheckAIOrderSyncInfo()
        {
            for (int i = 0; i < Game.players.Count; i++)
            {
                // no info received.
                if (syncInfoReceived[i, 0] == null)
                    continue;

                bool result = Order.CheckAISyncInfo(syncInfoReceived[i, 0]);
                syncInfoReceived[i, 0] = null;
                if (!result)
                {
                    NotificationDialog.Show(StringDB.LOC[1912], StringDB.LOC[1917]);
                    return;
                }
            }
        }

        /// <summary>
        /// Parses each client's slot-1 payload in the order SendEoRSyncInfo wrote it. Once a
        /// mismatch sets result false, the remaining sections are skipped and the loop stops.
        /// </summary>
        static void CheckEORSyncInfo()
        {
            bool result = true;

            for (int i = 0; i < Game.players.Count; i++)
            {
                // no info received.
                if (syncInfoReceived[i, 1] == null)
                    continue;

                MemoryStream ms = new MemoryStream(syncInfoReceived[i,1]);
                BinaryReader reader = new BinaryReader(ms);
                for (int j = 0; j < checkRandoms.Length; j++)
                {
                    int p = reader.ReadInt32();
                    if (checkRandoms[j] != p)
                    {
                        result = false;
                    }
                }

                if (result)
                {
                    int length = reader.ReadInt32();
                    byte[] fleetSyncInfo = reader.ReadBytes(length);
                    result = Fleet.CheckSyncData(fleetSyncInfo);
                }
                if (result)
                {
                    int length = reader.ReadInt32();                    
                    byte[] colonySyncInfo = reader.ReadBytes(length);
                    Colony col;
                    result = Colony.CheckSyncData(colonySyncInfo, out col);
                }
                if (result)
                {
                    int length = reader.ReadInt32();
                    byte[] playerSyncInfo = reader.ReadBytes(length);
                    // The player block is compared against Game.players[i], the sending client's
                    // own player.
                    result = Game.players[i].CheckSyncData(playerSyncInfo);
                }

                reader.Close();
                ms.Close();

                if (!result)
                    break;
            }

            // Every slot-1 entry is cleared whether or not its check ran, so stale data never
            // carries into the next round.
            for (int i = 0; i < Game.players.Count; i++)
            {
                syncInfoReceived[i, 1] = null;
            }

            if (!result)
            {
                // On mismatch the host broadcasts a full snapshot, which clients apply in
                // HandleResync.
                SendGameToResync();
            }
        }
        #endregion
        #region Network Messages

        static void SendOrders(int playerIndex)
        {
            // The orders belong to the given player index, which lets the host send AI orders
            // under each AI's own index.
            List<Order> orders = Order.GetPlayerOrders(Game.players[playerIndex]);
            byte[] orderBytes = GetOrdersAsBytes(orders);

            NetOutgoingMessage om = LANHelper.CreateMessage();
            om.Write((int)LANHelper.MessageType.Orders);
            om.Write(GameID);
            om.Write(playerIndex);
            om.Write(orderBytes);

            if (IsHost)
            {
                SendToAll(om, null);
            }
            else
            {
                LANHelper.SendMessageRelaible(om);
            }
        }

        /// <summary>
        /// Called only on the host, after all completion notices are in; clients advance their
        /// phase when this arrives.
        /// </summary>
        static void SendOrderProcessingComplete()
        {
            // Local is host, obviously :)            
            NetOutgoingMessage om = LANHelper.CreateMessage();
            om.Write((int)LANHelper.MessageType.OrderProcessingComplete);
            om.Write(GameID);
            om.Write(LocalPlayerIndex);
            SendToAll(om, null);
        }

        static void HandleBattleChoice(int senderIndex, NetIncomingMessage msg)
        {
            // Field order after the sender index: battle index, side, then the action as an int.
            int BattleIndex = msg.ReadInt32();            
            int side = msg.ReadInt32();
            BattleResolver.BattleAction action = 
                (BattleResolver.BattleAction)msg.ReadInt32();
            Game.BattleResolver.LANBattleActionReceived(BattleIndex, side, action);

            // Host, will then re-send the action.
            if (IsHost)
            {
                // The host applies the choice locally and then relays it, excluding the client
                // that sent it.
                SendBattleChoice(BattleIndex, side, action, Game.players[senderIndex]);
            }
        }

        static void SendGameToResync()
        {
            
            Game.GameSaveHelper gsh = new Game.GameSaveHelper();
            MemoryStream stream = new MemoryStream();
            // A separate local formatter is used for the snapshot, not the shared orders
            // formatter. ToArray returns exactly the written bytes.
            BinaryFormatter formatter = new BinaryFormatter();
            
            formatter.Serialize(stream, gsh);
            byte[] data = stream.ToArray();
            stream.Close();

            NetOutgoingMessage om = LANHelper.Server.CreateMessage();
            om.Write((int)LANHelper.MessageType.Resync);
            om.Write(GameID);
            om.Write(data);
            SendToAll(om, null);
        }

        static void HandleResync(NetIncomingMessage msg)
        {
            int len = msg.LengthBytes - msg.PositionInBytes;
            // An empty payload is ignored.
            if (len > 0)
            {
                byte[] data = msg.ReadBytes(len);
                Game.ResyncGame(data);
            }
        }

        #endregion
        #region Chat Message Handling.

        /// <summary>
        /// Layout: type, game ID, sender index, recipient index (or -1 for broadcast), then the
        /// text.
        /// </summary>
        static NetOutgoingMessage CreateChatMessage(int fromIndex, Player to, string message)
        {
            // -1 toIndex is a broadcast message.
            bool broadcast = (to == null);

            NetOutgoingMessage om = LANHelper.CreateMessage();
            om.Write((int)LANHelper.MessageType.Chat);
            om.Write(GameID);
            om.Write(fromIndex);
            if (!broadcast)
                om.Write(to.Index);
            else
                om.Write((int)-1);
            om.Write(message);

            return om;
        }

        /// <summary>
        /// Host-side relay. A broadcast goes to everyone except the original sender; a private
        /// message goes only to its recipient, and only if that recipient has not dropped.
        /// </summary>
        static void TransmitChatMessage(int fromIndex, Player to, string message)
        {
            // -1 toIndex is a broadcast message.
            bool broadcast = (to == null);

            NetOutgoingMessage om = CreateChatMessage(fromIndex, to, message);

            if (broadcast)
            {
                SendToAll(om, Game.players[fromIndex], 1);
            }
            else
            {
                if (!to.ContactInfo.Dropped)
                    LANHelper.Server.SendMessage(om, to.ContactInfo.Connection, NetDeliveryMethod.ReliableOrdered, 1);
            }
        }

        /// <summary>
        /// The message is shown locally if it is a broadcast or is addressed to the local player.
        /// The host relays anything not addressed only to itself. Example: client 2 writes to
        /// player 3, so the host (player 0) does not display it and forwards it to player 3.
        /// </summary>
        static void HandleChatMessage(int fromIndex, NetIncomingMessage msg)
        {
            int toIndex = msg.ReadInt32();
            string message = msg.ReadString();

            bool broadcast = (toIndex == -1);
            Player to = broadcast ? null : Game.players[toIndex];

            if (broadcast || toIndex == LocalPlayerIndex)
            {
                if (Game.MainGamePanel != null && Game.MainGamePanel.chatWindow != null)
                {
                    Player from = Game.players[fromIndex];
                    Game.MainGamePanel.chatWindow.AddMessage(from, to, message, !broadcast);
                }
            }

            if (IsHost)
            {
                if (broadcast || toIndex != LocalPlayerIndex)
                {
                    TransmitChatMessage(fromIndex, to, message);
                }
            }
        }

        #endregion
    }
}

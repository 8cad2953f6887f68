using System;
using System.Net;
using Cydato.Network;
using System.Windows.Forms;
using Armada2526.DebugAndTest;

namespace Armada2526.PBEM
{
	/// <summary>
	/// Single class to hold all LAN Networking constants.
	/// </summary>
	internal static class LANHelper
	{
		static public NetServer Server = null;
		static public NetClient Client = null;
		static public NetConnection ConnectionToServer = null;
		/// <summary>
		/// The host listens on ServerPort and joining clients bind ClientPort, so both cannot run
		/// on one machine unless these ports differ.
		/// </summary>
		public const int ServerPort = 2302;
		public const int ClientPort = 2303;
		public const string GameIdentifier = "Armada 2526 Supernova";

		/// <summary>
		/// Values go over the wire as numbers, so reordering or inserting entries breaks
		/// compatibility between peers.
		/// </summary>
		public enum MessageType
		{
			RequestJoin=0,			//Client to Server
			JoinAccepted,			//ServerToClient
			JoinDenied,				//ServerToClient
			RequestAllocatePlayer,	// From Client to Server
			AllocatePlayer,			//ID, indexSent,indexSaved,name
			GameStarted,			//ServerToAll, all details sent separately i.e sides, players
			GameAborted,			//ServerToAll
			PlayerDropped,			//ServerToAll, Player ID
			PlayerJoined,			//Player ID etc sent separately


			Drop,					//Client to server - Bye, or a force from HOst           
			Orders,					//The full set of encoded orders
			OrderProcessingComplete,//Order processing is complete, use sanity check to ensure all players in sync
			EndRound,				//All down, proceed to next turn
			SyncInfo,				//Used to set stuff so that load of a saved game can work correctl!
			SyncInfo2,				//Used to send VP wins

			Chat,					//Chat Message

			BattleChoice,			//Here is my battle choice for a particular system
			Resync,					//What is your sync code?
		}

		/// <summary>
		/// Game listing sent during LAN discovery. WriteToMessage and the message-reading
		/// constructor must keep the same field order and types.
		/// </summary>
		public class GameDiscoveryInfo
		{
			public const string DiscoveryString = GameIdentifier + " Discovery";

			public readonly string productName;
			public readonly string productVersion;
			public readonly string gameName;
			public readonly string hostName;
			public readonly string gameDescription;
			public readonly int gameId;
			public readonly int maxPlayers;
			public readonly int currentPlayers;
			public readonly IPEndPoint hostIP;

			public GameDiscoveryInfo(string name, int id, int maxPlayers, int current, string description)
			{
				productName = GameIdentifier;
				productVersion = Application.ProductVersion;
				gameId = id;
				gameName = name;
				hostName = MultiplayerSettings.Settings.PlayerName;
				this.maxPlayers = maxPlayers;
				this.currentPlayers = current;
				this.gameDescription = description;
				// The host's address is not serialized; a receiver takes it from the sender of the
				// message.
				hostIP = null;
			}
			public GameDiscoveryInfo(NetIncomingMessage msg)
			{
				productName = msg.ReadString();
				productVersion = msg.ReadString();
				gameId = msg.ReadInt32();
				gameName = msg.ReadString();
				hostName = msg.ReadString();
				maxPlayers = msg.ReadInt32();
				currentPlayers = msg.ReadInt32();
				gameDescription = msg.ReadString();
				hostIP = msg.SenderEndpoint;
			}
			public void WriteToMessage(NetOutgoingMessage msg)
			{
				msg.Write(productName);
				msg.Write(productVersion);
				msg.Write(gameId);
				msg.Write(gameName);
				msg.Write(hostName);
				msg.Write(maxPlayers);
				msg.Write(currentPlayers);
				msg.Write(gameDescription);
			}
		}
		public static void StartServer()
		{
			NetPeerConfiguration config = new NetPeerConfiguration(GameIdentifier);
			config.Port = ServerPort;
			Server = new NetServer(config);
			Server.Start();
			DebugAndTest.Monitor.AddNetworkMessage("Server Started");
		}
		public static void StopServer()
		{
			if (Server != null)
			{
				// Dropping the reference lets StartServer build a new server, and makes
				// CreateMessage fall back to the client.
				Server.Shutdown("Bye");
				Server = null;
				Monitor.AddNetworkMessage("Server Stopped");
			}
		}
		public static void StartClient()
		{
			NetPeerConfiguration config = new NetPeerConfiguration(GameIdentifier);
			config.Port = LANHelper.ClientPort;
			Client = new NetClient(config);
			Client.Start();
			DebugAndTest.Monitor.AddNetworkMessage("Client Started");
		}
		public static void StopClient()
		{
			if (Client != null)
			{
				if (ConnectionToServer != null) ConnectionToServer.Disconnect("Bye");
				Client.Shutdown("Bye");
				Client = null;
				Monitor.AddNetworkMessage("Client Stopped");
			}
		}
		public static void ConnectToServer(IPEndPoint host)
		{
			if (ConnectionToServer != null)
			{
				ConnectionToServer.Disconnect("Bye");
			}
			//Overwrite the port
			IPEndPoint ep = new IPEndPoint(host.Address, ServerPort);
			NetConnection c= Client.Connect(ep);
			ConnectionToServer = c;
			if (c != null) Monitor.AddNetworkMessage("Connected to server " + c.RemoteEndpoint.ToString());
		}
		public static void DisconnetFromServer()
		{
			if (ConnectionToServer != null)
			{
				ConnectionToServer.Disconnect("Bye");
			}
			ConnectionToServer = null;
			Monitor.AddNetworkMessage("Disconnected From Server");
		}
		public static void SendMessageToServer(NetOutgoingMessage msg,NetDeliveryMethod method,int channel)
		{
			// Needs a running client and a current connection; both come from StartClient and
			// ConnectToServer.
			Client.SendMessage(msg, ConnectionToServer,method,channel);
		}
		public static void SendMessageRelaible(NetOutgoingMessage msg)
		{
			SendMessageRelaible(msg, 0);
		}
		public static void SendMessageRelaible(NetOutgoingMessage msg, int channel)
		{
			SendMessageToServer(msg,NetDeliveryMethod.ReliableOrdered,channel);
		}
		/// <summary>
		/// A host builds messages from its server, everyone else from the client, so one side must
		/// already be started.
		/// </summary>
		public static NetOutgoingMessage CreateMessage()
		{
			if (Server != null)
				return Server.CreateMessage();
			else
				return Client.CreateMessage();
		}
	}
}

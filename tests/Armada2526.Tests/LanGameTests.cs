using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.Serialization;
using Armada2526.Campaign;
using Armada2526.CampaignUI;
using Armada2526.CoreGame;
using Armada2526.FrontEnd;
using Armada2526.PBEM;
using Armada2526.SharedUI;
using Cydato;
using Cydato.Network;
using Xunit;

namespace Armada2526.Tests
{
	public class LanGameTests
	{
		const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;

		static object Field(object o, string name)
		{
			return o.GetType().GetField(name, Hidden | BindingFlags.Public).GetValue(o);
		}

		static void Call(object o, string name, params object[] args)
		{
			o.GetType().GetMethod(name, Hidden).Invoke(o, args);
		}

		/// <summary>
		/// Runs the game's regular callbacks, as its main loop does, until done or ten seconds have passed.
		/// </summary>
		static bool PumpUntil(Func<bool> done)
		{
			DateTime giveUp = DateTime.Now.AddSeconds(10);
			while (!done() && DateTime.Now < giveUp)
			{
				Armada.RegularEvents.Update();
				Thread.Sleep(20);
			}
			return done();
		}

		/// <summary>
		/// Host and joiner in one process on 127.0.0.1: the host screen's server and the join screen's client
		/// (the host's ports differ from the joiner's). The joiner finds the game by its address, joins, and the
		/// host lists it; in the game the joiner's end of turn sends its orders, which the host carries out.
		/// </summary>
		[Fact]
		public void JoinerFoundOnLoopbackIsSeenByTheHostAndItsTurnOrdersReachIt()
		{
			TestCampaign.Start();
			string ownName = MultiplayerSettings.Settings.PlayerName;
			Game.GameType gameType = Game.MultiplayerType;
			try
			{
				MultiplayerSettings.Settings.PlayerName = "Host";
				HostLANGame host = new HostLANGame(new FrontEndBackground(), Game.players.Select(p =>
					new NewGame.NewPlayer() { faction = p.Faction, SymbolSet = p.Symbols }).ToList(), null, "", null, false);
				JoinLANGame joiner = new JoinLANGame(new FrontEndBackground());
				((TextBox)Field(joiner, "hostIPBox")).Text = "127.0.0.1";
				DescriptorScrollPanel games = (DescriptorScrollPanel)Field(joiner, "gamePanel");
				Assert.True(PumpUntil(() => games.ItemList.Count == 1));

				// a double click on the game, by the joiner's name
				MultiplayerSettings.Settings.PlayerName = "Guest";
				Call(joiner, "AttemptToJoin", Field(games.ItemList[0], "gameInfo"));
				MultiplayerSettings.Settings.PlayerName = "Host";
				DescriptorScrollPanel lines = (DescriptorScrollPanel)Field(host, "playerPanel");
				Assert.True(PumpUntil(() => lines.ItemList.Count == 1 && Field(joiner, "attemptingToJoin") == null));
				Assert.Equal("Guest", Field(lines.ItemList[0], "Name"));

				// the host starts the game (the campaign it made stands in for the scenario's)
				Armada.RegularEvents.Remove((RegularCallback)Field(host, "netWorkCallback"));
				Game.MultiplayerType = Game.GameType.LAN;
				Call(host, "SetRandomFactions");
				Call(host, "FixupPlayers");
				// the campaign screen, but for its map views, which need the graphics device that went when TestGame quit
				MainGamePanel screen = (MainGamePanel)FormatterServices.GetUninitializedObject(typeof(MainGamePanel));
				GC.SuppressFinalize(screen);
				screen.MPWaitingIndicator = new LANWaitingIndicator();
				Game.MainGamePanel = screen;
				Player guest = Game.players.Single(p => p.ContactInfo.Name == "Guest");
				CampaignNetworkHandler.Start((int)Field(host, "gameID"), "Host");
				CampaignNetworkHandler.StartTurn();
				Assert.Equal(1, CampaignNetworkHandler.PendingOrdersCount);

				// on the joiner's machine (the network handler is static, so it is switched to the joiner's side for
				// the end of its turn): an order, then the end of its turn
				Order.AddChangeTaxRateOrder(guest.Capital, Colony.TaxRates.High);
				CampaignNetworkHandler.IsHost = false;
				CampaignNetworkHandler.LocalPlayerIndex = guest.Index;
				CampaignNetworkHandler.EndTurn();
				CampaignNetworkHandler.IsHost = true;
				CampaignNetworkHandler.LocalPlayerIndex = 1 - guest.Index;
				Order.ClearOrders();

				Assert.True(PumpUntil(() => CampaignNetworkHandler.PendingOrdersCount == 0));
				CampaignNetworkHandler.GatherReceivedOrders();
				Assert.NotEqual(Colony.TaxRates.High, guest.Capital.TaxRate);
				Order.ExecuteOrders(false);
				Assert.Equal(Colony.TaxRates.High, guest.Capital.TaxRate);
			}
			finally
			{
				CampaignNetworkHandler.Connected = false;
				LANHelper.StopClient();
				LANHelper.StopServer();
				Order.ClearOrders();
				Game.MainGamePanel = null;
				Game.MultiplayerType = gameType;
				MultiplayerSettings.Settings.PlayerName = ownName;
			}
		}

		/// <summary>
		/// With no host address typed, the join screen searches the whole network; its Back button then stops the
		/// search and the client, which closes the client's sockets.
		/// </summary>
		[Fact]
		public void BackFromAJoinScreenSearchingTheWholeNetworkStopsItsClient()
		{
			TestGame.EnsureStarted();
			JoinLANGame joiner = new JoinLANGame(new FrontEndBackground());
			Assert.True(PumpUntil(() => ((RegularCallback)Field(joiner, "discoveryCallback")).TimeInterval == 5000));
			Call(joiner, "StopMessageHandling");
			LANHelper.StopClient();
			Assert.Null(LANHelper.Client);
		}

		/// <summary>
		/// With no host address the search is broadcast on the local network, where a listener on its port gets it.
		/// </summary>
		[Fact]
		public void ASearchWithNoHostAddressIsBroadcastOnTheLocalNetwork()
		{
			using (UdpClient listener = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
			{
				listener.Client.ReceiveTimeout = 5000;
				NetClient client = new NetClient(new NetPeerConfiguration("test"));
				client.DiscoverLocalPeers(((IPEndPoint)listener.Client.LocalEndPoint).Port, null, "search");
				IPEndPoint from = null;
				Assert.Equal("search", System.Text.Encoding.ASCII.GetString(listener.Receive(ref from)));
				client.Shutdown("");
			}
		}

		/// <summary>
		/// A player at the far end of a connection leaves: the connection's receive thread ends instead of spinning.
		/// </summary>
		[Fact]
		public void AConnectionStopsReceivingWhenItsFarEndCloses()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			TcpClient far = new TcpClient();
			far.Connect((IPEndPoint)listener.LocalEndpoint);
			NetConnection near = new NetConnection(listener.AcceptSocket(), new Peer(new NetPeerConfiguration("test")));
			listener.Stop();
			far.Close();
			try
			{
				Assert.True(((Thread)Field(near, "listeneryServiceThread")).Join(5000));
			}
			finally
			{
				near.Disconnect("");
			}
		}
	}
}

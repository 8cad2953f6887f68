using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Cydato;
using Cydato.Forms;
using Cydato.Network;
using Armada2526.SharedUI;
using Armada2526.PBEM;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;

namespace Armada2526.FrontEnd
{
	/// <summary>
	/// The lobby of a LAN game this player has joined: shows the host and the other players with
	/// their factions, lets the player pick a faction, and starts the campaign when the host sends
	/// the game. The client side of HostLANGame.
	/// </summary>
	class JoinLANLobby : FrontEndControlBase
	{
		private ImageButton backButton;
		private ImageButton previousFaction;
		private ImageButton nextFaction;

		private DescriptorScrollPanel playerPanel;

		private static List<JoinLANGame.FactionDetails> factions;
		private LANHelper.GameDiscoveryInfo gameInfo;
		private RegularCallback netWorkCallback;
		private int hostFactionIndex = -1;
		private PlayerLine ownLine;
		private byte[] gameBytes;

		public JoinLANLobby(ArmadaFullScreenControl fs, List<JoinLANGame.FactionDetails> fd, LANHelper.GameDiscoveryInfo info)
			: base("JoinLANLobby", info.gameName, fs)
		{
			factions = fd;
			gameInfo = info;
			foreach (JoinLANGame.FactionDetails f in factions)
			{
				// The symbols are only shown here; the game sent by the host brings its own sets.
				PlayerSymbolSet.SetUnused(f.SymbolIndex);
				f.SymbolSet = new PlayerSymbolSet(f.SymbolIndex, null);
			}

			SuspendLayout();

			backButton = Descriptor.CreateButton("BackButton");
			backButton.Location = Descriptor.GetPoint("BackButtonPos");
			backButton.ToolTipText = StringDB.LOC[116]; // going back
			backButton.Click += new EventHandler(backButton_Click);
			Controls.Add(backButton);

			previousFaction = Descriptor.CreateButton("PreviousFactionButton");
			previousFaction.Location = Descriptor.GetPoint("PreviousFactionButtonPos");
			previousFaction.ToolTipText = StringDB.LOC[1825]; // change faction
			previousFaction.Click += new EventHandler(previousFaction_Click);
			Controls.Add(previousFaction);

			nextFaction = Descriptor.CreateButton("NextFactionButton");
			nextFaction.Location = Descriptor.GetPoint("NextFactionButtonPos");
			nextFaction.ToolTipText = StringDB.LOC[1825]; // change faction
			nextFaction.Click += new EventHandler(nextFaction_Click);
			Controls.Add(nextFaction);

			playerPanel = new DescriptorScrollPanel(Descriptor.Name + "\\PlayerPanel");
			playerPanel.Location = Descriptor.GetPoint("PlayerPanelPos");
			playerPanel.ItemList = new List<IViewableListItem>();
			Controls.Add(playerPanel);

			// The host tells every player about the others but not about themselves.
			ownLine = new PlayerLine(Descriptor.GetSubPanel("PlayerLine"), MultiplayerSettings.Settings.PlayerName);
			playerPanel.ItemList.Add(ownLine);
			playerPanel.ItemListChanged();

			ResumeLayout();

			// The host's first messages may already be waiting; they are read on the next tick.
			netWorkCallback = new RegularCallback(MessageServicer, 100);
			Armada.RegularEvents.Add(netWorkCallback);
		}

		#region Messages from the host

		private bool MessageServicer(int time, RegularCallback cb)
		{
			if (LANHelper.Client == null)
				return false;

			NetIncomingMessage msg;
			bool stopMessages = false;
			while (!stopMessages)
			{
				msg = LANHelper.Client.ReadMessage();
				if (msg == null)
					break;

				switch (msg.MessageType)
				{
					case NetIncomingMessageType.VerboseDebugMessage:
					case NetIncomingMessageType.DebugMessage:
					case NetIncomingMessageType.WarningMessage:
					case NetIncomingMessageType.ErrorMessage:
						msg.ReadString();
						break;
					case NetIncomingMessageType.Data:
						stopMessages = HandleMessage(msg);
						break;
				}
				LANHelper.Client.Recycle(msg);
			}
			return false;
		}

		/// <summary>
		/// Returns true once the lobby is left, so no further messages are read here.
		/// </summary>
		private bool HandleMessage(NetIncomingMessage msg)
		{
			LANHelper.MessageType type = (LANHelper.MessageType)msg.ReadInt32();
			// Every lobby message carries the game's ID next.
			if (msg.ReadInt32() != gameInfo.gameId)
				return false;

			switch (type)
			{
				case LANHelper.MessageType.PlayerJoined:
				case LANHelper.MessageType.AllocatePlayer:
					SetPlayerFaction(msg.ReadString(), msg.ReadInt32());
					break;
				case LANHelper.MessageType.Drop:
					return RespondToDrop(msg.ReadString());
				case LANHelper.MessageType.GameAborted:
					ReturnToGameList();
					return true;
				case LANHelper.MessageType.GameStarted:
					gameBytes = msg.ReadBytes(msg.LengthBytes - msg.PositionInBytes);
					StartGame();
					return true;
			}
			return false;
		}

		/// <summary>
		/// Records the faction of the host or of a player, adding players not seen before.
		/// </summary>
		private void SetPlayerFaction(string name, int index)
		{
			if (name == gameInfo.hostName)
			{
				hostFactionIndex = index;
				Invalidate();
				return;
			}

			PlayerLine line = FindLine(name);
			if (line == null)
			{
				line = new PlayerLine(Descriptor.GetSubPanel("PlayerLine"), name);
				playerPanel.ItemList.Add(line);
			}
			line.FactionIndex = index;
			playerPanel.ItemListChanged();
		}

		/// <summary>
		/// A player has left; if it is this player, the host has removed them from the game.
		/// </summary>
		private bool RespondToDrop(string name)
		{
			if (name == ownLine.Name)
			{
				ReturnToGameList();
				return true;
			}
			PlayerLine line = FindLine(name);
			if (line != null)
			{
				playerPanel.ItemList.Remove(line);
				playerPanel.ItemListChanged();
			}
			return false;
		}

		private PlayerLine FindLine(string name)
		{
			foreach (IViewableListItem i in playerPanel.ItemList)
			{
				PlayerLine pl = i as PlayerLine;
				if (pl != null && pl.Name == name)
					return pl;
			}
			return null;
		}

		#endregion

		#region Starting the game

		private void StartGame()
		{
			Armada.RegularEvents.Remove(netWorkCallback);

			FrontEndBackground fsStart = new FrontEndBackground();
			CampaignLoadingScreen ls = new CampaignLoadingScreen("CampaignLoadingScreen", fsStart, LoadGame);
			fsStart.AddCenteredControl(ls);
			FSControl.GotoScreen(fsStart, false);
		}

		/// <summary>
		/// Builds the game the host sent, in the same state as the host's, and joins its turns.
		/// </summary>
		void LoadGame(LoadingScreen ls)
		{
			DataManager.OnLoadCampaign();
			Armada.Form.TickProgress(10);
			bool gameOk = Game.CreateGame(gameBytes);
			if (gameOk)
			{
				CampaignNetworkHandler.Start(gameInfo.gameId, gameInfo.hostName);
				TransitionToStarMap();
				// A new game has not begun yet; a saved one carries on where it stopped.
				if (Game.CurrentPhase == Game.GamePhase.BeforeStart)
				{
					Game.BeginGame();
				}
				else
				{
					Game.ResumeLANGame();
				}
			}
			else
			{
				LANHelper.StopClient();
				ErrorAndReturnToMain(StringDB.LOC[73]);
			}
		}

		#endregion

		#region Buttons

		void backButton_Click(object sender, EventArgs e)
		{
			// Tell the host this player is leaving, as the host does when it drops a player.
			NetOutgoingMessage msg = LANHelper.Client.CreateMessage();
			msg.Write((int)LANHelper.MessageType.Drop);
			msg.Write(gameInfo.gameId);
			msg.Write(ownLine.Name);
			LANHelper.SendMessageRelaible(msg);

			ReturnToGameList();
		}

		/// <summary>
		/// Leaves the game and goes back to the list of games, which starts searching again.
		/// </summary>
		private void ReturnToGameList()
		{
			Armada.RegularEvents.Remove(netWorkCallback);
			LANHelper.DisconnetFromServer();
			if (FSControl.NextScreen != null)
			{
				foreach (Control c in FSControl.NextScreen.Controls)
				{
					JoinLANGame jg = c as JoinLANGame;
					if (jg != null)
						jg.StartMessageHandling();
				}
			}
			FSControl.GotoNextScreen(true);
		}

		void nextFaction_Click(object sender, EventArgs e)
		{
			for (int i = ownLine.FactionIndex + 1; i < factions.Count; i++)
			{
				if (IsFree(i))
				{
					RequestFaction(i);
					return;
				}
			}
			RequestFaction(-1);
		}

		void previousFaction_Click(object sender, EventArgs e)
		{
			// -1, a random faction, comes after the last one.
			int start = ownLine.FactionIndex == -1 ? factions.Count : ownLine.FactionIndex;
			for (int i = start - 1; i >= 0; i--)
			{
				if (IsFree(i))
				{
					RequestFaction(i);
					return;
				}
			}
			RequestFaction(-1);
		}

		/// <summary>
		/// A faction can be picked when the host allows it and neither the host nor another player
		/// has it.
		/// </summary>
		private bool IsFree(int index)
		{
			if (!factions[index].CanPick || index == hostFactionIndex)
				return false;
			PlayerLine owner = playerPanel.ItemList.Find(x => (x as PlayerLine).FactionIndex == index) as PlayerLine;
			return owner == null;
		}

		/// <summary>
		/// The host checks the choice and tells every player, this one included, which faction it
		/// gave.
		/// </summary>
		private void RequestFaction(int index)
		{
			NetOutgoingMessage msg = LANHelper.Client.CreateMessage();
			msg.Write((int)LANHelper.MessageType.RequestAllocatePlayer);
			msg.Write(gameInfo.gameId);
			msg.Write(ownLine.Name);
			msg.Write(index);
			LANHelper.SendMessageRelaible(msg);
		}

		#endregion

		#region Paint

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);

			Graphics g = e.Graphics;
			CommonUI.TextStyle ts = Descriptor.GetTextStyle("LabelText");
			Point location = Descriptor.GetPoint("PlayersLabelPos");
			g.DrawString(StringDB.LOC[1822], ts.font, ts.brush, location);
			location = Descriptor.GetPoint("HostLabelPos");
			g.DrawString(StringDB.LOC[1823], ts.font, ts.brush, location);
			location = Descriptor.GetPoint("GameNameLabelPos");
			g.DrawString(StringDB.LOC[1830], ts.font, ts.brush, location);

			ts = Descriptor.GetTextStyle("GameNameText");
			location = Descriptor.GetPoint("GameNamePos");
			g.DrawString(gameInfo.gameName, ts.font, ts.brush, location);

			ts = Descriptor.GetTextStyle("HostNameText");
			location = Descriptor.GetPoint("HostDetailsPos");
			g.DrawString(gameInfo.hostName, ts.font, ts.brush, location);

			location = Descriptor.GetPoint("HostFactionSymbolPos");
			g.DrawImage(FactionSymbol(hostFactionIndex, ref location), location);

			ts = Descriptor.GetTextStyle("HostFactionNameText");
			location = Descriptor.GetPoint("HostFactionNamePos");
			g.DrawString(FactionName(hostFactionIndex), ts.font, ts.brush, location);
		}

		/// <summary>
		/// The faction's symbol, or the random symbol for -1, which is drawn slightly offset.
		/// </summary>
		private static Bitmap FactionSymbol(int index, ref Point p)
		{
			if (index != -1)
				return factions[index].SymbolSet.SmallSymbol;
			p.X -= 2;
			p.Y += 5;
			return Armada.imageManager.LoadFile("@Random open_Button_Frame0");
		}

		private static string FactionName(int index)
		{
			return index == -1 ? StringDB.LOC[1703] : factions[index].Name;
		}

		#endregion

		/// <summary>
		/// One player of the game and the faction the host has given them.
		/// </summary>
		class PlayerLine : IViewableListItem
		{
			PanelDescriptor descriptor;
			public string Name;
			public int FactionIndex = -1;

			public PlayerLine(PanelDescriptor pd, string name)
			{
				descriptor = pd;
				Name = name;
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
				descriptor.DrawBackground(g, r);

				CommonUI.TextStyle ts = descriptor.GetTextStyle("PlayerNameText");
				Point p = descriptor.GetPoint("PlayerNamePos");
				p.Offset(r.Location);
				g.DrawString(Name, ts.font, ts.brush, p);

				p = descriptor.GetPoint("FactionSymbolPos");
				p.Offset(r.Location);
				g.DrawImage(FactionSymbol(FactionIndex, ref p), p);

				ts = descriptor.GetTextStyle("FactionNameText");
				p = descriptor.GetPoint("FactionNamePos");
				p.Offset(r.Location);
				g.DrawString(FactionName(FactionIndex), ts.font, ts.brush, p);
			}

			#endregion
		}
	}
}

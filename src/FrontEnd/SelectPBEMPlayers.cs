/*
 * Lets the host of a play-by-email game pick their own faction, add one row per human opponent
 * (name, Gmail address and an optional notify address), and name the game, with any faction left
 * open chosen at random. Each row's faction is cycled through the slots not held by the host or
 * another row. The host's choice lives in hostFactionIndex and each row's in its FactionIndex,
 * where -1 means random. OK runs in a fixed order: validate, resolve random factions, mark human
 * players and attach their contact details, save the contact list, then open the campaign loading
 * screen.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;


using Cydato;
using Cydato.Forms;
using Armada2526;
using Armada2526.SharedUI;
using static Armada2526.SharedUI.CommonUI;
using static Armada2526.Campaign.NewGame;
using Armada2526.PBEM;

using MailBee.SmtpMail;
using MailBee.Pop3Mail;
using MailBee.Mime;

namespace Armada2526.FrontEnd
{
	class SelectPBEMPlayers : FrontEndControlBase
	{
		private ImageButton okButton;
		private ImageButton backButton;
		private ImageButton addPlayerButton;
		private ImageButton hostPreviousFaction;
		private ImageButton hostNextFaction;
		private DescriptorScrollPanel playerPanel;
		private TextBox gameNameBox;
		private ListBox previousPlayers;
		
		/// <summary>
		/// Index into activeFactions for the host, or -1 for a random faction that
		/// SetRandomFactions resolves when OK is pressed.
		/// </summary>
		private int hostFactionIndex = -1;
		
		/// <summary>
		/// Static so that the nested PlayerLine, which holds no reference to this screen, can read
		/// faction symbols and names in its Paint. Each new instance of the screen replaces it.
		/// </summary>
		private static List<NewPlayer> activeFactions;
		
		LoadingScreenLoader loadCallback;

		/// <summary>
		/// The title and tooltips come from StringDB.LOC. Every control is placed from positions
		/// and areas named in the panel descriptor, inside a single SuspendLayout/ResumeLayout
		/// pair.
		/// </summary>
		public SelectPBEMPlayers(ArmadaFullScreenControl fs, List<NewPlayer> players, LoadingScreenLoader ldc) :
			base("SelectPBEMPlayers", StringDB.LOC[1814], fs)
		{
			activeFactions = players;
			loadCallback = ldc;
			
			SuspendLayout();

			okButton = Descriptor.CreateButton("OKButton");
			okButton.Location = Descriptor.GetPoint("OkButtonPos");
			okButton.ToolTipText = StringDB.LOC[115];
			okButton.Click += new EventHandler(okButton_Click);
			Controls.Add(okButton);
			
			backButton = Descriptor.CreateButton("BackButton");
			backButton.Location = Descriptor.GetPoint("BackButtonPos");
			backButton.ToolTipText = StringDB.LOC[116];
			backButton.Click += new EventHandler(backButton_Click);
			Controls.Add(backButton);
			
			addPlayerButton = Descriptor.CreateButton("AddPlayerButton");
			addPlayerButton.Location = Descriptor.GetPoint("AddPlayerButtonPos");
			addPlayerButton.ToolTipText = StringDB.LOC[1821];
			addPlayerButton.Click += new EventHandler(addPlayerButton_Click);
			Controls.Add(addPlayerButton);
			
			hostPreviousFaction = Descriptor.CreateButton("HostPreviousFactionButton");
			hostPreviousFaction.Location = Descriptor.GetPoint("HostPreviousFactionButtonPos");
			hostPreviousFaction.ToolTipText = StringDB.LOC[1825];
			hostPreviousFaction.Click += new EventHandler(hostPreviousFaction_Click);
			Controls.Add(hostPreviousFaction);
			
			hostNextFaction = Descriptor.CreateButton("HostNextFactionButton");
			hostNextFaction.Location = Descriptor.GetPoint("HostNextFactionButtonPos");
			hostNextFaction.ToolTipText = StringDB.LOC[1825];
			hostNextFaction.Click += new EventHandler(hostNextFaction_Click);
			Controls.Add(hostNextFaction);
			
			// The row panel is given an empty list here, and AddPlayer adds a PlayerLine to it for
			// each opponent.
			playerPanel = new DescriptorScrollPanel(Descriptor.Name + @"\PlayerPanel");
			playerPanel.Location = Descriptor.GetPoint("PlayerPanelPos");
			playerPanel.ItemList = new List<IViewableListItem>();
			Controls.Add(playerPanel);
			
			TextStyle ts = Descriptor.GetTextStyle("TextBoxStyle");
			ColorSet tbBackground = Descriptor.GetColor("TextBoxBackground");
			
			gameNameBox = new TextBox();
			gameNameBox.Font = ts.font;
			gameNameBox.ForeColor = ts.color;
			gameNameBox.BackColor = tbBackground.color;
			gameNameBox.BorderStyle = BorderStyle.FixedSingle;
			gameNameBox.Bounds = Descriptor.GetArea("GameNameBoxArea");
			Controls.Add(gameNameBox);
			
			previousPlayers = new ListBox();
			previousPlayers.Font = ts.font;
			previousPlayers.ForeColor = ts.color;
			previousPlayers.BackColor = tbBackground.color;
			previousPlayers.BorderStyle = BorderStyle.FixedSingle;
			previousPlayers.Bounds = Descriptor.GetArea("PreviousPlayersBoxArea");
			previousPlayers.SelectedIndexChanged += new EventHandler(previousPlayers_SelectedIndexChanged);
			Controls.Add(previousPlayers);
			
			// The previously saved contacts fill the pick list, in the order they are stored.
			// SavePreviousPlayerDetails sorts that list newest first.
			foreach(MultiplayerSettings.PreviousPlayer p in MultiplayerSettings.Settings.Contacts)
				previousPlayers.Items.Add(p);

			ResumeLayout();
		}
		
		/// <summary>
		/// Draws the fixed labels and the host line. The host's name and Gmail address come from
		/// the saved multiplayer settings and cannot be edited on this screen.
		/// </summary>
		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			Graphics g = e.Graphics;
			
			TextStyle labelStyle = Descriptor.GetTextStyle("LabelText");
			Point textPos = Descriptor.GetPoint("PlayersLabelPos");
			g.DrawString(StringDB.LOC[1822], labelStyle.font, labelStyle.brush, textPos);
			textPos = Descriptor.GetPoint("HostLabelPos");
			g.DrawString(StringDB.LOC[1823], labelStyle.font, labelStyle.brush, textPos);
			textPos = Descriptor.GetPoint("GameNameLabelPos");
			g.DrawString(StringDB.LOC[1830], labelStyle.font, labelStyle.brush, textPos);
			textPos = Descriptor.GetPoint("PreviousPlayersLabelPos");
			g.DrawString(StringDB.LOC[1861], labelStyle.font, labelStyle.brush, textPos);

			TextStyle textStyle = Descriptor.GetTextStyle("HostNameText");
			textPos = Descriptor.GetPoint("HostDetailsPos");
			string details = MultiplayerSettings.Settings.PlayerName + " (" + MultiplayerSettings.Settings.GMail + ")";
			g.DrawString(details, textStyle.font, textStyle.brush, textPos);
			textPos = Descriptor.GetPoint("HostFactionSymbolPos");
			
			Bitmap symbol;
			if(hostFactionIndex != -1)
			{
				symbol = activeFactions[hostFactionIndex].SymbolSet.SmallSymbol;
			}
			else
			{
				// A random faction shows a generic button image instead of a faction symbol,
				// nudged 2 pixels left and 5 pixels down.
				symbol = Armada.imageManager.LoadFile(@"@Random open_Button_Frame0");
				textPos.X -= 2;
				textPos.Y += 5;
			}
			g.DrawImage(symbol, textPos);
			
			textStyle = Descriptor.GetTextStyle("HostFactionNameText");
			textPos = Descriptor.GetPoint("HostFactionNamePos");
			string factionName = hostFactionIndex == -1 ? StringDB.LOC[1703] : activeFactions[hostFactionIndex].faction.FullName;
			g.DrawString(factionName, textStyle.font, textStyle.brush, textPos);
		}
		
		/// <summary>
		/// Picking a saved contact adds a prefilled row, but only while there is room for another
		/// opponent and no row already has exactly that name.
		/// </summary>
		void previousPlayers_SelectedIndexChanged(object sender, EventArgs e)
		{
			if(previousPlayers.SelectedIndex != -1)
			{
				MultiplayerSettings.PreviousPlayer player = previousPlayers.Items[previousPlayers.SelectedIndex] as MultiplayerSettings.PreviousPlayer;
				if(playerPanel.ItemList.Count < activeFactions.Count - 1 && !playerPanel.ItemList.Exists(x => (x as PlayerLine).NameBox.Text == player.Name))
				{
					AddPlayer(player);
				}
			}
		}

		void backButton_Click(object sender, EventArgs e)
		{
			FSControl.GotoNextScreen(true);
		}

		/// <summary>
		/// The order matters. SetPlayerDetails indexes activeFactions with hostFactionIndex and
		/// each row's FactionIndex, so SetRandomFactions must run first to replace every -1.
		/// </summary>
		void okButton_Click(object sender, EventArgs e)
		{
			string error = VerifyAllFactionsSet();
			
			if(error != null)
			{
				MessageBox.Show(error, StringDB.LOC[1849]);
				return;
			}
			
			SetRandomFactions();
			
			SetPlayerDetails();
			
			SavePreviousPlayerDetails();
			
			FrontEndBackground fb = new FrontEndBackground();
				
			CampaignLoadingScreen csl = new CampaignLoadingScreen("CampaignLoadingScreen", fb, loadCallback);
				
			fb.AddCenteredControl(csl);
			FSControl.GotoScreen(fb, false);
		}
		
		void addPlayerButton_Click(object sender, EventArgs e)
		{
			AddPlayer(null);
		}
		
		/// <summary>
		/// Each new row takes its layout from the "PlayerLine" sub-panel and starts on a random
		/// faction (-1).
		/// </summary>
		void AddPlayer(MultiplayerSettings.PreviousPlayer contact)
		{
			PanelDescriptor pd = Descriptor.GetSubPanel("PlayerLine");
			PlayerLine pl = new PlayerLine(pd);
			playerPanel.ItemList.Add(pl);
			
			pl.RemoveButton.Click += new EventHandler(RemoveButton_Click);
			pl.NextFactionButton.Click += new EventHandler(NextFactionButtton_Click);
			pl.PreviousFactionButton.Click += new EventHandler(PreviousFactionButton_Click);

			// The list was changed in place, so it is assigned back to the property to make the
			// panel's setter run with the new contents.
			playerPanel.ItemList = playerPanel.ItemList;
			
			// At most Count - 1 opponents are allowed, because the host holds one faction. With 4
			// factions, the add button turns off once 3 rows exist.
			if(playerPanel.ItemList.Count >= activeFactions.Count -1)
			{
				addPlayerButton.Enabled = false;
			}
			
			// if passed preset info, populate fields with it
			if(contact != null)
			{
				pl.NameBox.Text = contact.Name;
				pl.AddressBox.Text = contact.EmailAddress;
				pl.NotifyAddressBox.Text = contact.NotifyAddrees;
			}
		}
		
		/// <summary>
		/// Finds the row whose button raised the event by comparing references. The faction
		/// handlers and the remove handler below all work this way.
		/// </summary>
		void PreviousFactionButton_Click(object sender, EventArgs e)
		{
			PlayerLine pl = null;
			foreach(IViewableListItem iv in playerPanel.ItemList)
			{
				PlayerLine tpl = iv as PlayerLine;
				if(tpl != null && tpl.PreviousFactionButton == sender)
				{
					pl = tpl;
					break;
				}
			}
			
			// From -1 this starts at the last free faction. Stepping past index 0 returns -1, so
			// the row goes back to random.
			pl.FactionIndex = GetPreviousFreeFaction(pl.FactionIndex);
			playerPanel.Refresh();
		}
		
		void NextFactionButtton_Click(object sender, EventArgs e)
		{
			PlayerLine pl = null;
			foreach(IViewableListItem iv in playerPanel.ItemList)
			{
				PlayerLine tpl = iv as PlayerLine;
				if(tpl != null && tpl.NextFactionButton == sender)
				{
					pl = tpl;
					break;
				}
			}
			
			pl.FactionIndex = GetNextFreeFaction(pl.FactionIndex);
			playerPanel.Refresh();
		}

		
		/// <summary>
		/// Removing a row frees its faction for the others and re-enables adding once there is room
		/// again.
		/// </summary>
		void RemoveButton_Click(object sender, EventArgs e)
		{
			PlayerLine pl = null;
			foreach(IViewableListItem iv in playerPanel.ItemList)
			{
				PlayerLine tpl = iv as PlayerLine;
				if(tpl != null && tpl.RemoveButton == sender)
				{
					pl = tpl;
					break;
				}
			}
			
			playerPanel.ItemList.Remove(pl);
			playerPanel.ItemList = playerPanel.ItemList;
			
			if(playerPanel.ItemList.Count < activeFactions.Count -1)
			{
				addPlayerButton.Enabled = true;
			}
		}

		
		void hostNextFaction_Click(object sender, EventArgs e)
		{
			int res = GetNextFreeFaction(hostFactionIndex);
			
			hostFactionIndex = res;
			
			Invalidate();

		}
		
		/// <summary>
		/// Returns the first index above startIndex held by neither the host nor any row, or -1
		/// when none is left. Example with 4 factions, the host on 1 and a row on 2: from -1 it
		/// returns 0, from 0 it skips 1 and 2 and returns 3, and from 3 it returns -1.
		/// </summary>
		int GetNextFreeFaction(int startIndex)
		{
			for(int i = startIndex + 1; i < activeFactions.Count; ++i)
			{
				if(hostFactionIndex != i)
				{
					// The cast assumes every panel item is a PlayerLine. The caller's own row
					// never matches, since the scan starts past its current index.
					if(!playerPanel.ItemList.Exists(x => (x as PlayerLine).FactionIndex == i))
					{
						return i;
					}
				}
			}
			return -1;
		}
		int GetPreviousFreeFaction(int startIndex)
		{
			// Treating -1 as Count makes the downward scan begin at the last faction, so stepping
			// back from random wraps to the end.
			if(startIndex == -1)
				startIndex = activeFactions.Count;
			
			for(int i = startIndex - 1; i >= 0; --i)
			{
				if(hostFactionIndex != i)
				{
					if(!playerPanel.ItemList.Exists(x => (x as PlayerLine).FactionIndex == i))
					{
						return i;
					}
				}
			}
			return -1;
		}
		void hostPreviousFaction_Click(object sender, EventArgs e)
		{
			int res = GetPreviousFreeFaction(hostFactionIndex);
			
			hostFactionIndex = res;
			
			Invalidate();
		}
		
		/// <summary>
		/// First marks every faction as AI, then marks the host and each row's faction human and
		/// attaches their contact details. Any faction with no row stays AI.
		/// </summary>
		void SetPlayerDetails()
		{
			foreach(NewPlayer np in activeFactions)
				np.aiPlayer = true;
			
			activeFactions[hostFactionIndex].aiPlayer = false;
			
			RemotePlayer host = new RemotePlayer(MultiplayerSettings.Settings.PlayerName, MultiplayerSettings.Settings.GMail, MultiplayerSettings.Settings.NotifyAddress);
			
			activeFactions[hostFactionIndex].ContactInfo = host;
			
			foreach(IViewableListItem iv in playerPanel.ItemList)
			{
				PlayerLine pl = iv as PlayerLine;
				
				activeFactions[pl.FactionIndex].aiPlayer = false;
				
				// Addresses are trimmed and lowercased here as they are in VerifyAllFactionsSet,
				// but the name is stored as typed.
				RemotePlayer p = new RemotePlayer(	pl.NameBox.Text,
				                                  	pl.AddressBox.Text.Trim().ToLower(),
				                                  	pl.NotifyAddressBox.Text.Trim().ToLower());
				
				activeFactions[pl.FactionIndex].ContactInfo = p;
			}
			
			// The stored game name is the typed name followed by " by " and the host's player
			// name.
			SelectScenarioControl.GameName = gameNameBox.Text + @" by " + MultiplayerSettings.Settings.PlayerName;
		}

		/// <summary>
		/// Returns the first error message found, or null. All rows are checked in order before the
		/// game name. A name is required, the Gmail address must be non-empty and pass
		/// VerifyGmailAddress, and the notify address is optional but must pass VerifyEmailAddress
		/// when it is given.
		/// </summary>
		string VerifyAllFactionsSet()
		{
			foreach(IViewableListItem iv in playerPanel.ItemList)
			{
				PlayerLine pl = iv as PlayerLine;
				if(pl.NameBox.Text == "")
					return StringDB.LOC[1846];
				string addr = pl.AddressBox.Text.Trim().ToLower();
				if(addr == "")
					return string.Format(StringDB.LOC[1847], pl.NameBox.Text);
				if(!EmailHelper.VerifyGmailAddress(addr))
					return string.Format(StringDB.LOC[1847], pl.NameBox.Text);

				string notifyAddr = pl.NotifyAddressBox.Text.Trim().ToLower();
				if(notifyAddr != "" && !EmailHelper.VerifyEmailAddress(notifyAddr))
					return string.Format(StringDB.LOC[1848], pl.NameBox.Text);
			}
			if(gameNameBox.Text == "")
				return StringDB.LOC[1845];
			return null;
		}
		
		/// <summary>
		/// Gives the host, and then each line still on -1, a random faction not already taken,
		/// preferring those not marked aiStartFrozen. The host is resolved first, so the opponents draw
		/// from what remains after it.
		/// </summary>
		void SetRandomFactions()
		{
			// The eligible pool is worked out once, before any choice is made, and each pick is
			// removed from it so the same faction is never drawn twice.
			List<NewPlayer>	work = GetUntakenFactions().FindAll(x => !x.aiStartFrozen);
			
			if(hostFactionIndex == -1)
			{
				// If every eligible faction is already taken, any untaken faction is used instead.
				if(work.Count == 0)
					work = GetUntakenFactions();
				int rand = Armada.NextGameRandom(work.Count);
				hostFactionIndex = activeFactions.IndexOf(work[rand]);
				work.RemoveAt(rand);
			}
			
			// Example: factions A (aiStartFrozen), B and C, the host on random, one row holding C
			// and one on random. The pool is {B}, so the host gets B. The pool is now empty, so
			// the random row falls back to the untaken factions, which is just {A}.
			foreach(IViewableListItem iv in playerPanel.ItemList)
			{
				PlayerLine pl = iv as PlayerLine;
				if(pl.FactionIndex == -1)
				{
					if(work.Count == 0)
						work = GetUntakenFactions();
					int	rand = Armada.NextGameRandom(work.Count);
					pl.FactionIndex = activeFactions.IndexOf(work[rand]);
					work.RemoveAt(rand);
				}
			}
		}
		
		
		/// <summary>
		/// Lists, in index order, the factions held neither by the host nor by any row. Because
		/// SetRandomFactions updates hostFactionIndex and FactionIndex as it assigns, each call
		/// reflects the choices made so far.
		/// </summary>
		private List<NewPlayer> GetUntakenFactions()
		{
			List<NewPlayer> free = new List<NewPlayer>();
			for(int i = 0; i < activeFactions.Count; ++i)
				if(hostFactionIndex != i && !playerPanel.ItemList.Exists(x => (x as PlayerLine).FactionIndex == i))
					free.Add(activeFactions[i]);
			return free;
		}
		
		/// <summary>
		/// Contacts are matched on their exact name. A match has its addresses and LastGameStart
		/// updated, and an unmatched name is added as a new contact.
		/// </summary>
		void SavePreviousPlayerDetails()
		{
			List<MultiplayerSettings.PreviousPlayer> contacts = MultiplayerSettings.Settings.Contacts;

			foreach(IViewableListItem iv in playerPanel.ItemList)
			{
				PlayerLine pl = iv as PlayerLine;
				
				MultiplayerSettings.PreviousPlayer pp = MultiplayerSettings.Settings.Contacts.Find(x => x.Name == pl.NameBox.Text);

				if(pp == null)
				{
					pp = new MultiplayerSettings.PreviousPlayer(pl.NameBox.Text, pl.AddressBox.Text.Trim().ToLower(),
					                       pl.NotifyAddressBox.Text.Trim().ToLower());
					contacts.Add(pp);
				}
				else
				{
					pp.EmailAddress = pl.AddressBox.Text.Trim().ToLower();
					pp.NotifyAddrees = pl.NotifyAddressBox.Text.Trim().ToLower();
					pp.LastGameStart = DateTime.Now;
				}
				
			}
			
			// Negating the comparison sorts newest LastGameStart first, so recent opponents head
			// the pick list next time.
			contacts.Sort( (x,y) => -DateTime.Compare(x.LastGameStart, y.LastGameStart));
			
			MultiplayerSettings.SaveSettings();
		}
		
		/// <summary>
		/// One opponent row in the scroll panel. It owns its buttons and text boxes, and the panel
		/// positions and paints it through IViewableListItem.
		/// </summary>
		class PlayerLine : IViewableListItem
		{
			public ImageButton RemoveButton;
			public ImageButton NextFactionButton;
			public ImageButton PreviousFactionButton;
			public TextBox NameBox;
			public TextBox AddressBox;
			public TextBox NotifyAddressBox;
			
			/// <summary>
			/// An index into the outer activeFactions list, or -1 for a random faction.
			/// </summary>
			public int FactionIndex = -1;
			
			List<Control> controls = new List<Control>();
			
			PanelDescriptor descriptor;

			/// <summary>
			/// The constructor gives the text boxes only their sizes. Their locations are set later
			/// in PositionControls, relative to the rectangle the panel gives the row.
			/// </summary>
			public PlayerLine(PanelDescriptor pd)
			{
				descriptor = pd;
				
				PreviousFactionButton = pd.CreateButton("PreviousFactionButton");
				PreviousFactionButton.Location = pd.GetPoint("PreviousFactionButtonPos");
				PreviousFactionButton.ToolTipText = StringDB.LOC[1825];
				controls.Add(PreviousFactionButton);
				
				NextFactionButton = pd.CreateButton("NextFactionButtton");
				NextFactionButton.Location = pd.GetPoint("NextFactionButttonPos");
				NextFactionButton.ToolTipText = StringDB.LOC[1825];
				controls.Add(NextFactionButton);
				
				RemoveButton = pd.CreateButton("RemoveButton");
				RemoveButton.Location = pd.GetPoint("RemoveButtonPos");
				RemoveButton.ToolTipText = StringDB.LOC[1829];
				controls.Add(RemoveButton);
				
				TextStyle ts = descriptor.GetTextStyle("TextBoxStyle");
				ColorSet tbBackground = descriptor.GetColor("TextBoxBackground");
				
				NameBox = new TextBox();
				NameBox.Font = ts.font;
				NameBox.ForeColor = ts.color;
				NameBox.BackColor = tbBackground.color;
				NameBox.BorderStyle = BorderStyle.FixedSingle;
				NameBox.Size = descriptor.GetArea("NameBoxArea").Size;
				controls.Add(NameBox);

				AddressBox = new TextBox();
				AddressBox.Font = ts.font;
				AddressBox.ForeColor = ts.color;
				AddressBox.BackColor = tbBackground.color;
				AddressBox.BorderStyle = BorderStyle.FixedSingle;
				AddressBox.Size = descriptor.GetArea("AddressBoxArea").Size;
				controls.Add(AddressBox);
				
				NotifyAddressBox = new TextBox();
				NotifyAddressBox.Font = ts.font;
				NotifyAddressBox.ForeColor = ts.color;
				NotifyAddressBox.BackColor = tbBackground.color;
				NotifyAddressBox.BorderStyle = BorderStyle.FixedSingle;
				NotifyAddressBox.Size = descriptor.GetArea("NotifyAddressBoxArea").Size;
				controls.Add(NotifyAddressBox);

			}

			#region IViewableListItem Members

			/// <summary>
			/// Every row has the same height, taken from the sub-panel descriptor.
			/// </summary>
			public int Height
			{
				get { return descriptor.Size.Height; }
			}

			public IEnumerable<Control> Controls
			{
				get { return controls; }
			}

			/// <summary>
			/// Offsets each descriptor position by the row rectangle's origin, so the same layout
			/// is reused for every row at any scroll position.
			/// </summary>
			public void PositionControls(Rectangle r)
			{
				Point pos = descriptor.GetPoint("RemoveButtonPos");
				pos.Offset(r.Location);
				RemoveButton.Location = pos;
				pos = descriptor.GetPoint("NextFactionButttonPos");
				pos.Offset(r.Location);
				NextFactionButton.Location = pos;
				pos = descriptor.GetPoint("PreviousFactionButtonPos");
				pos.Offset(r.Location);
				PreviousFactionButton.Location = pos;
				Rectangle rd = descriptor.GetArea("NameBoxArea");
				rd.Offset(r.Location);
				NameBox.Location = rd.Location;
				rd = descriptor.GetArea("AddressBoxArea");
				rd.Offset(r.Location);
				AddressBox.Location = rd.Location;
				rd = descriptor.GetArea("NotifyAddressBoxArea");
				rd.Offset(r.Location);
				NotifyAddressBox.Location = rd.Location;
			}

			/// <summary>
			/// Paints the background, the labels and the faction symbol and name at positions
			/// relative to the row rectangle. It uses the same random-faction image and offsets as
			/// the host line in OnPaint.
			/// </summary>
			public void Paint(Graphics g, Rectangle r)
			{
				descriptor.DrawBackground(g, r);

				TextStyle ls = descriptor.GetTextStyle("LabelText");
				Point textPoint = descriptor.GetPoint("NamesLabelPos");
				textPoint.Offset(r.Location);
				g.DrawString(StringDB.LOC[1826], ls.font, ls.brush, textPoint);
				textPoint = descriptor.GetPoint("GmailLabelPos");
				textPoint.Offset(r.Location);
				g.DrawString(StringDB.LOC[1827], ls.font, ls.brush, textPoint);
				textPoint = descriptor.GetPoint("NotifyLabelPos");
				textPoint.Offset(r.Location);
				g.DrawString(StringDB.LOC[1828], ls.font, ls.brush, textPoint);
				
				textPoint = descriptor.GetPoint("FactionSymbolPos");
				textPoint.Offset(r.Location);
				
				Bitmap symbol = null;
				if(FactionIndex != -1)
				{
					symbol = activeFactions[FactionIndex].SymbolSet.SmallSymbol;
				}
				else
				{
					symbol = Armada.imageManager.LoadFile(@"@Random open_Button_Frame0");
					textPoint.X -= 2;
					textPoint.Y += 5;
				}
				g.DrawImage(symbol, textPoint);
				
				ls = descriptor.GetTextStyle("FactionNameText");
				textPoint = descriptor.GetPoint("FactionNamePos");
				textPoint.Offset(r.Location);
				string factionName = FactionIndex == -1 ? StringDB.LOC[1703] : activeFactions[FactionIndex].faction.FullName;
				g.DrawString(factionName, ls.font, ls.brush, textPoint);
			}

			#endregion
		}
	}
}

/*
 * Shows a battle's outcome: a title and subtitle chosen from the result, each side's lead player
 * name and symbol, two rows of column headers, and two scrolling lists of rows, one per team.
 * Setting Results passes the same BattleResults to both lists, which build their rows with team
 * indices 0 and 1. Headers and rows share column positions: the outer static columnTabs holds
 * descriptor points, and each list turns their X values into positions relative to itself whenever
 * it moves. Any key press, or the close button when CloseClicked has no handlers, moves the parent
 * full-screen control on.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Cydato;
using Cydato.Forms;

using Armada2526.SharedUI;
using Armada2526.CoreGame;

namespace Armada2526.Battle.UI
{
	internal class BattleResultsPanel : DescriptorPanel
	{
		BattleResults _results;
		ImageButton closeButton;
		ResultsByTypePanel[] resultPanels;
		/// <summary>
		/// Offset from the first team's layout to the second's, applied to the second list's
		/// position and the second player's name and symbol; the second header row uses only its Y.
		/// </summary>
		Point panel2Offset;
		/// <summary>
		/// Static, so every instance shares these descriptor points; the nested list derives its
		/// own relative tabs from their X values.
		/// </summary>
		static Point[] columnTabs;
		/// <summary>
		/// When set, OnPaint draws an outline one pixel inside the client area.
		/// </summary>
		public bool DrawOutline;
		public BattleResultsPanel() : base("BattleResultsPanel")
		{
			// Layout stays suspended while the children are created and added, so OnLayout places
			// them when ResumeLayout runs.
			this.SuspendLayout();

			resultPanels = new ResultsByTypePanel[2];
			resultPanels[0] = new ResultsByTypePanel();
			resultPanels[1] = new ResultsByTypePanel();

			resultPanels[0].ScrollBarSeparation = 3;
			resultPanels[1].ScrollBarSeparation = 3;

			Controls.Add(resultPanels[0]);
			Controls.Add(resultPanels[1]);

			closeButton = Descriptor.CreateButton("CloseButton");
			Controls.Add(closeButton);
			closeButton.Click += new EventHandler(okButton_Click);
			closeButton.ToolTipText = StringDB.LOC[1606];//"Return to Main Menu"

			panel2Offset = Descriptor.GetPoint("Panel2Offset");



			// Entry 0 is the type column; entries 1 to 4 are the centres of the numeric columns.
			// The header labels stand over entries 0 to 3.
			if (columnTabs == null)
			{
				// Only the first instance to reach this loads the points; later instances reuse
				// them.
				columnTabs = new Point[5];
				columnTabs[0] = Descriptor.GetPoint("HeaderCol1");
				columnTabs[1] = Descriptor.GetPoint("HeaderCol2");
				columnTabs[2] = Descriptor.GetPoint("HeaderCol3");
				columnTabs[3] = Descriptor.GetPoint("HeaderCol4");
				columnTabs[4] = Descriptor.GetPoint("HeaderCol5");
			}

			ResumeLayout();
		}
		public BattleResults Results
		{
			get { return _results; }
			// Every assignment makes both lists rebuild their rows. OnPaint reads Results without
			// a null check, so it must be set before the panel is first painted.
			set
			{
				_results = value;
				resultPanels[0].SetResults(_results, 0);
				resultPanels[1].SetResults(_results, 1);
			}
		}
		/// <summary>
		/// When this has no handlers, the close button calls Exit instead.
		/// </summary>
		public event EventHandler CloseClicked;

		private class ResultsByTypePanel : DescriptorScrollPanel
		{
			/// <summary>
			/// Shared by both lists and rewritten in OnLocationChanged, so it holds the values for
			/// whichever list moved last.
			/// </summary>
			internal static int[] columnTabs = new int[5];
			static Bitmap headerSpacerBM;
			static Bitmap ownHeaderGraphic, allyHeaderGraphic;

			public ResultsByTypePanel()
				: base("BattleResultsPanel\\ScrollPanel")
			{
				// The three bitmaps are loaded once, by the first list created, and reused by all
				// later lists.
				if (headerSpacerBM == null)
				{
					headerSpacerBM = Battle.ImageManager.LoadFile("@BattleResultSeparator");
					ownHeaderGraphic = Battle.ImageManager.LoadFile("@BattleMainPlayerHeader");
					allyHeaderGraphic = Battle.ImageManager.LoadFile("@BattleMainAllyHeader");
				}
			}
			/// <summary>
			/// Builds team t's rows in order: a totals row, a separator graphic, then each player's
			/// ship-type rows, then a group of surrendered types if the other team had any.
			/// Assigning ItemList replaces any earlier rows.
			/// </summary>
			public void SetResults(BattleResults br, int t)
			{
				System.Collections.Generic.List<IViewableListItem> itemlist = new List<IViewableListItem>();

				SummaryItem sumItem = new SummaryItem(br.TeamSummary[t], Descriptor.GetSubPanel("HeaderPanel"));
				itemlist.Add(sumItem);
				itemlist.Add(new ListViewerPanel.GraphicSpacer(headerSpacerBM));

				// The lead player (attacker for t = 0, defender for t = 1) comes first even if it
				// owns no row; other owners follow in the order they first appear in the team's
				// summaries.
				List<Player> playerOrder = new List<Player>();
				playerOrder.Add(t == 0 ? br.Attacker : br.Defender);
				foreach (BattleResults.SummaryByObjectType si in br.SummaryByTypeAndPlayer[t])
				{
					if (!playerOrder.Contains(si.owningPlayer))
						playerOrder.Add(si.owningPlayer);
				}
				for (int p = 0; p < playerOrder.Count; p++)
				{
					// Headers appear only when the team has more than one player; every player
					// after the first gets the ally colour.
					if (playerOrder.Count > 1)
					{
						PlayerHeader header = new PlayerHeader(playerOrder[p].FullName, p > 0, Descriptor.GetSubPanel("PlayerHeaderPanel"));
						itemlist.Add(header);
					}

					foreach (BattleResults.SummaryByObjectType si in br.SummaryByTypeAndPlayer[t])
					{
						if (si.owningPlayer == playerOrder[p])
						{
							ShipTypeItem sti = new ShipTypeItem(si, Descriptor.GetSubPanel("ItemPanel"));
							itemlist.Add(sti);
						}
					}
				}
				// Surrenders come from the opposing team: for t = 0 both the total check and the
				// rows use team 1, and only types with a non-zero surrendered count are listed.
				if (br.TeamSummary[1 - t].surrendered > 0)
				{
					PlayerHeader header = new PlayerHeader(StringDB.LOC[1618], true, Descriptor.GetSubPanel("PlayerHeaderPanel"));
					itemlist.Add(header);

					foreach (BattleResults.SummaryByObjectType si in br.SummaryByTypeAndPlayer[1 - t])
					{
						if (si.surrendered > 0)
						{
							SurrenderedShipTypeItem sti = new SurrenderedShipTypeItem(si, Descriptor.GetSubPanel("ItemPanel"));
							itemlist.Add(sti);
						}
					}
				}


				ItemList = itemlist;
			}
			/// <summary>
			/// Turns the outer tab X values into coordinates relative to this list: a tab at 320
			/// with the list at X 20 gives 300.
			/// </summary>
			protected override void OnLocationChanged(EventArgs e)
			{
				base.OnLocationChanged(e);
                for (int i = 0; i < columnTabs.Length; i++)
                {
                    columnTabs[i] = BattleResultsPanel.columnTabs[i].X - this.Location.X;
                }
            }
        }
		
		/// <summary>
		/// One ship-type row: the name (plural when more than one started) and the initial,
		/// surviving, destroyed and kills counts under the five tabs. It has no child controls, so
		/// PositionControls does nothing.
		/// </summary>
		class ShipTypeItem : IViewableListItem
		{
			protected BattleResults.SummaryByObjectType summary;
			protected PanelDescriptor descriptor;
			public ShipTypeItem(BattleResults.SummaryByObjectType st, PanelDescriptor pd)
			{
				summary = st;
				descriptor = pd;
			}
			public int Height { get { return descriptor.Size.Height; } }
			public IEnumerable<Control> Controls { get { return null; } }
			public void PositionControls(Rectangle r) { }
			public virtual void Paint(Graphics g, Rectangle r)
			{
				Point basePos = descriptor.GetPoint("TextOffset");
				basePos.Y += r.Y;

				string[] items = new string[5];
				items[0] = summary.initial > 1 ? summary.type.Plural : summary.type.Name;

				if (summary.cargo != null)
				{
					// parameters refers to the items array itself, so this appends the cargo text
					// to items[0].
					string[] parameters;
					parameters = items;
					parameters[0] = parameters[0] + " " + summary.cargo.ToString();
				}
				items[1] = summary.initial.ToString();
				items[2] = summary.surviving.ToString();
				items[3] = summary.destroyed.ToString();
				items[4] = summary.kills.ToString();

				// Only the name column uses TotalStyle; after it is drawn the loop switches to
				// TextStyle for the counts.
				CommonUI.TextStyle ts = descriptor.GetTextStyle("TotalStyle");
				for (int i = 0; i < 5; i++)
				{
					DrawItem(items[i], g, ts, basePos, i);
					if (i == 0)
						ts = descriptor.GetTextStyle("TextStyle");
				}
			}
			/// <summary>
			/// Column 0 is left-aligned at its tab plus the TextOffset X. Other columns are centred
			/// on their tab: a 40-pixel-wide string at tab 300 starts at 280.
			/// </summary>
			protected void DrawItem(string s, Graphics g, CommonUI.TextStyle ts, Point basePos, int tabPos)
			{
				PointF pos = basePos;
				pos.X = ResultsByTypePanel.columnTabs[tabPos];
				if (tabPos != 0)
				{
					SizeF sz = g.MeasureString(s, ts.font);
					pos.X -= sz.Width * 0.5f;
				}
				else
					pos.X += basePos.X;
				g.DrawString(s, ts.font, ts.brush, pos);
			}
		}
		/// <summary>
		/// Row for a surrendered ship type: the name is chosen by the surrendered count, which is
		/// drawn alone in column 2.
		/// </summary>
		class SurrenderedShipTypeItem : ShipTypeItem
		{
			public SurrenderedShipTypeItem(BattleResults.SummaryByObjectType st, PanelDescriptor pd) : base(st, pd) { }
			public override void Paint(Graphics g, Rectangle r)
			{
				Point basePos = descriptor.GetPoint("TextOffset");
				basePos.Y += r.Y;

				string item = summary.surrendered > 1 ? summary.type.Plural : summary.type.Name;

				if (summary.cargo != null)
				{
					item = item + " " + summary.cargo.ToString();
				}

				CommonUI.TextStyle ts = descriptor.GetTextStyle("TotalStyle");
				DrawItem(item, g, ts, basePos, 0);

				ts = descriptor.GetTextStyle("TextStyle");
				string item2 = summary.surrendered.ToString();
				DrawItem(item2, g, ts, basePos, 2);

			}
		}
		/// <summary>
		/// Team totals row: fills and draws its background, then the localised total label and four
		/// counts, placed as DrawItem places ship rows.
		/// </summary>
		class SummaryItem : IViewableListItem
		{
			BattleResults.Summary summary;
			PanelDescriptor descriptor;
			public SummaryItem(BattleResults.Summary s, PanelDescriptor pd)
			{
				summary = s;
				descriptor = pd;
			}
			public int Height { get { return descriptor.Size.Height; } }
			public IEnumerable<Control> Controls { get { return null; } }
			public void PositionControls(Rectangle r) { }

			public void Paint(Graphics g, Rectangle r)
			{
				g.FillRectangle(descriptor.BackgroundColorSet.brush, r);
				descriptor.DrawBackground(g, r);

				Point basePos = descriptor.GetPoint("TextOffset");
				basePos.Y += r.Y;
				string[] items = new string[5];
				items[0] = StringDB.LOC[1619];//"Total";
				items[1] = summary.initial.ToString();
				items[2] = summary.surviving.ToString();
				items[3] = summary.destroyed.ToString();
				items[4] = summary.kills.ToString();

				CommonUI.TextStyle ts = descriptor.GetTextStyle("TotalStyle");
				for (int i = 0; i < 5; i++)
				{
					PointF pos = basePos;
					pos.X = ResultsByTypePanel.columnTabs[i];
					if (i != 0)
					{
						SizeF sz = g.MeasureString(items[i], ts.font);
						pos.X -= sz.Width * 0.5f;
					}
					else
						pos.X += basePos.X;
					g.DrawString(items[i], ts.font, ts.brush, pos);
					if (i == 0)
						ts = descriptor.GetTextStyle("TextStyle");
				}
			}
		}
		/// <summary>
		/// Group header: fills the row with the ally or main-player colour and draws the name at
		/// TextOffset from the row's corner.
		/// </summary>
		class PlayerHeader : IViewableListItem
		{
			PanelDescriptor descriptor;
			string name;
			bool isAlly;
			public PlayerHeader(string s, bool ally, PanelDescriptor pd)
			{
				name = s;
				isAlly = ally;
				descriptor = pd;
			}
			public int Height { get { return descriptor.Size.Height; } }
			public IEnumerable<Control> Controls { get { return null; } }
			public void PositionControls(Rectangle r) { }
			public void Paint(Graphics g, Rectangle r)
			{
				Brush b = isAlly ? descriptor.GetColor("AllyColor").brush : descriptor.GetColor("MainPlayerColor").brush;
				g.FillRectangle(b, r);
				Point basePos = descriptor.GetPoint("TextOffset");
				basePos.Offset(r.Location);

				CommonUI.TextStyle ts = descriptor.GetTextStyle("TextStyle");
				g.DrawString(name, ts.font, ts.brush, basePos);
			}
		}
		
		
		/// <summary>
		/// Only four headers are defined, for columns 0 to 3 of the five tabs; the kills column
		/// has none. OnPaint draws exactly these four, each aligned as its column's rows are.
		/// </summary>
		private static string[] headerStrings = new string[]
			{	StringDB.LOC[1614],//"Type",
				StringDB.LOC[1615],//"Initial",
				StringDB.LOC[1616],//"Surviving",
				StringDB.LOC[1617]//"Destroyed",
			};

		/// <summary>
		/// Paints only the fixed parts; the two lists paint their own rows.
		/// </summary>
		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			Graphics g = e.Graphics;

			Font f;
			Brush b;
			Rectangle r;

			if (DrawOutline)
			{
				r = ClientRectangle;
				r.Inflate(-1, -1);
				g.DrawRectangle(Pens.AntiqueWhite, r);
			}

			CommonUI.TextStyle ts;
			// The win style is used only for a won campaign battle that the UI player won; every
			// other result uses the lose style.
			if (Results.CurrentStatus == BattleResults.Status.Won && Game.IsCampaign && Results.WinningPlayer == Game.UIPlayer)
				ts = Descriptor.GetTextStyle("WinTitleText");
			else
				ts = Descriptor.GetTextStyle("LoseTitleText");
			f = ts.font;
			b = ts.brush;
			string s;
			string s2 = "";
			// A win names the winner, and a colony battle adds a subtitle: conquest if the
			// attacker won, otherwise one of two messages depending on whether team 1's lead
			// player is AI. With no win, no survivors on either side gives the all-destroyed
			// message and an empty subtitle; anything else is a draw.
			if (Results.CurrentStatus == BattleResults.Status.Won)
			{
				s = string.Format(StringDB.LOC[1607],//"Congratulations, {0} won!", 
					Results.WinningPlayer.FullName);
				if (Results.ColonyBattle)
				{
					if (Results.AttackerWon)
						s2 = StringDB.LOC[1608];//"The colony has been conquered";
					else if (!Game.players[Results.TeamPlayerIndices[1]].AI)
						s2 = StringDB.LOC[1609];//"The colony survived and the attack has been repelled";
					else
						s2 = StringDB.LOC[1610];//"The colony retains its independence!";
				}
			}
			else if (Results.TeamSummary[0].surviving == 0 && Results.TeamSummary[1].surviving == 0)
			{
				s = StringDB.LOC[1611];//"The battle ended with all units destroyed.";
				s2 = "";
			}
			else
			{
				s = StringDB.LOC[1612];//"The battle was a draw.";
				s2 = StringDB.LOC[1613];//"Neither side is victorious!";
			}
			RectangleF rf = Descriptor.GetAreaF("TitleArea");
			g.DrawString(s, f, b, rf, centredFormat);

			ts = Descriptor.GetTextStyle("SubtitleText");
			f = ts.font;
			b = ts.brush;
			RectangleF rf2 = Descriptor.GetAreaF("SubtitleArea");
			g.DrawString(s2, f, b, rf2, centredFormat);

			ts = Descriptor.GetTextStyle("PlayerNameText");
			Point p = Descriptor.GetPoint("PlayerNamePos");
			// Team 0's lead player is drawn at the descriptor positions; team 1's is drawn at the
			// same positions shifted by panel2Offset.
			Player player = Game.players[Results.TeamPlayerIndices[0]];
			g.DrawString(player.FullName, ts.font, ts.brush, p);

			Point psym = Descriptor.GetPoint("PlayerSymbolPos");
			g.DrawImageUnscaled(player.Symbols.LargeSymbol, psym);

			p.Offset(panel2Offset);
			psym.Offset(panel2Offset);
			player = Game.players[Results.TeamPlayerIndices[1]];
			g.DrawString(player.FullName, ts.font, ts.brush, p);
			g.DrawImageUnscaled(player.Symbols.LargeSymbol, psym);

			ts = Descriptor.GetTextStyle("HeaderText");
			for (int t = 0; t < 2; t++)
			{
				// The Type header is left-aligned at its tab; the others are centred on theirs, as
				// the rows are.
				int yoff = t == 0 ? 0 : panel2Offset.Y;
				for (int i = 0; i < 4; i++)
				{
					SizeF sz = g.MeasureString(headerStrings[i], ts.font);
					PointF p2 = columnTabs[i];
					p2.Y += yoff;
					if (i != 0)
						p2.X -= sz.Width * 0.5f;
					g.DrawString(headerStrings[i], ts.font, ts.brush, p2);
				}
			}
		}
		protected override void OnLayout(LayoutEventArgs e)
		{
			base.OnLayout(e);
			// resultPanels is still null in any layout pass that runs before the constructor
			// assigns it.
			if (resultPanels != null)
			{
				Point p = Descriptor.GetPoint("ScrollPanelPos");
				resultPanels[0].Location = p;
				p.Offset(panel2Offset);
				resultPanels[1].Location = p;

				closeButton.Location = Descriptor.GetPoint("CloseButtonPos");
			}
		}
		/// <summary>
		/// Any key at all leaves the screen.
		/// </summary>
		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);
			Exit();
		}
		private void Exit()
		{
			ArmadaFullScreenControl af = this.Parent as ArmadaFullScreenControl;
			af.GotoNextScreen(false);
		}
		/// <summary>
		/// A subscriber to CloseClicked takes over closing; with none, the screen advances
		/// directly.
		/// </summary>
		private void okButton_Click(object sender, EventArgs e)
		{
			if (CloseClicked != null)
				CloseClicked(this, new EventArgs());
			else
				Exit();
		}
	}
}

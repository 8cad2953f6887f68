/*
 * Builds a campaign report tab for one player. The constructor ranks the player by victory points,
 * then creates an animated head viewer, a text panel for the faction description, and two
 * scrolling lists: victory point entries and faction capabilities. OnPaint draws the name, symbol,
 * rank, VP total and section labels directly, at positions looked up by key in the tab's
 * descriptor. VictoryPointsViewer and CapabilityViewer are the list rows: they create no child
 * controls, paint themselves into the row rectangle the panel hands them, and supply wrapped
 * tooltip text, which GetSubArea returns for the row under the mouse.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using Armada2526.CoreGame;
using Cydato.Forms;
using static Armada2526.SharedUI.CommonUI;
using Cydato;
using Armada2526.Campaign;
using Armada2526.CoreTypes;
using static Cydato.Forms.ListViewerPanel;

namespace Armada2526.CampaignUI.Reports
{
	class PlayerScreen : SharedUI.ArmadaTabPage, SharedUI.ISubControlToolTip
	{
		Player player;
		SharedUI.AlienHeadViewer playerHead;
		SharedUI.ScrollableTextPanel playerDescriptionPanel;
		SharedUI.DescriptorScrollPanel saPanel;
		SharedUI.DescriptorScrollPanel vpPanel;
		/// <summary>
		/// 1-based position in the victory point ranking, where 1 is the leader; set once in the
		/// constructor and not refreshed while the tab exists.
		/// </summary>
		int playerRank;
	
		public PlayerScreen(Player p)
			: base("PlayerReportTab")
		{
			this.player = p;
			// IndexOf is 0-based, so the increment that follows turns it into a display rank; a
			// player missing from the ranking gets -1 and therefore rank 0.
			playerRank = PlayerStats.GetPlayersRankedByVp().IndexOf(p);
			playerRank++;
			// Runs after the rank is known; playerHead, which OnVisibleChanged uses, exists only
			// from this call on.
			AddControls();
		}

		protected override string PanelTitle
		{
			get
			{
				return StringDB.LOC[733];
			}
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			Graphics g = e.Graphics;

			// Every style, area and point below comes from the descriptor by key, so moving an
			// element means editing the descriptor entry rather than this method.
			TextStyle labelStyle = Descriptor.GetTextStyle("LabelStyle");
			TextStyle nameStyle = Descriptor.GetTextStyle("PlayerNameText");
			RectangleF nameArea = Descriptor.GetAreaF("PlayerNameArea");
			e.Graphics.DrawString(player.FullName, nameStyle.font, nameStyle.brush, nameArea, SharedUI.DescriptorPanel.centredFormat);
			Point playerSymbolPos = Descriptor.GetPoint("PlayerSymbolPos");
			g.DrawImageUnscaled(player.Symbols.LargeSymbol, playerSymbolPos);

			TextStyle rankStyle = Descriptor.GetTextStyle("RankStyle");
			RectangleF rankArea = Descriptor.GetAreaF("RankArea");
			string rankStr = playerRank.ToString();
			g.DrawString(rankStr, rankStyle.font, rankStyle.brush, rankArea, SharedUI.DescriptorPanel.centredFormat);

			TextStyle rankLabelStyle = Descriptor.GetTextStyle("PlayerRankLabelStyle");
			Point rankLabelPos = Descriptor.GetPoint("RankLabelPos");
			g.DrawString(StringDB.LOC[734], rankLabelStyle.font, rankLabelStyle.brush, rankLabelPos);

			TextStyle vpTotalStyle = Descriptor.GetTextStyle("VPStyle");
			RectangleF vpArea = Descriptor.GetAreaF("VPArea");
			// The total is recomputed from the player's victory point list on every paint.
			string vpStr = player.VictoryPointList.GetTotal().ToString();
			g.DrawString(vpStr, vpTotalStyle.font, vpTotalStyle.brush, vpArea, SharedUI.DescriptorPanel.centredFormat);

			Point vpLabelPos = Descriptor.GetPoint("VPLabelPos");
			g.DrawString(StringDB.LOC[735], labelStyle.font, labelStyle.brush, vpLabelPos);
			Point vpPanelLabelPos = Descriptor.GetPoint("VPDetailsScoreLabelPos");
			g.DrawString(StringDB.LOC[736], labelStyle.font, labelStyle.brush, vpPanelLabelPos);
			Point saPanelLabelPos = Descriptor.GetPoint("SpecialAbilitiesLabelPos");
			g.DrawString(StringDB.LOC[737], labelStyle.font, labelStyle.brush, saPanelLabelPos);
			Point vpDescLabelPos = Descriptor.GetPoint("VPDetailsLabelPos");
			g.DrawString(StringDB.LOC[738], labelStyle.font, labelStyle.brush, vpDescLabelPos);
		}

		protected override void OnVisibleChanged(EventArgs e)
		{
			base.OnVisibleChanged(e);
			// playerHead is null until AddControls has run, so visibility changes before then do
			// nothing.
			if (this.Visible && playerHead != null)
			{
				// The leader gets the Win animation and every other rank, including 0 for an
				// unranked player, gets Greet; the request repeats each time the tab becomes
				// visible.
				if (playerRank == 1)
				{
					playerHead.NextAnimation = SharedUI.AlienHeadViewer.Animations.Win;
				}
				else
				{
					playerHead.NextAnimation = SharedUI.AlienHeadViewer.Animations.Greet;
				}
			}
		}


		void AddControls()
		{
			// Layout is suspended while the four child controls are positioned and added, and
			// resumed once all are in place.
			SuspendLayout();
			playerHead = new SharedUI.AlienHeadViewer();
			playerHead.Player = this.player;
			Rectangle area = Descriptor.GetArea("PlayerHeadArea");
			playerHead.Location = area.Location;
			playerHead.Size = area.Size;
			Controls.Add(playerHead);

			playerDescriptionPanel = new SharedUI.ScrollableTextPanel("PlayerReportTab\\DescriptionPanel");
			playerDescriptionPanel.Location = Descriptor.GetPoint("DescriptionPanelPos");
			string txt = player.Faction.Description;
			// Appends a tagged line with a localized label and the screen name of the planet type
			// GetBestTypeForHabitat picks for the race's habitat; a newline and a space follow on
			// the next line.
			txt += "\n<HS><HS>" + StringDB.LOC[1746] + "  <B>" + Star.PlanetType.GetBestTypeForHabitat(player.Race.Habitat).ScreenName + "</B>";
			txt += "\n ";
			playerDescriptionPanel.SetText(txt);
			Controls.Add(playerDescriptionPanel); 

			saPanel = new SharedUI.DescriptorScrollPanel("PlayerReportTab\\SpecialAbilitiesPanel");
			saPanel.Location = Descriptor.GetPoint("SpecialAbilitiesPanelPos");
			// The panel's item list is filled before the panel joins Controls.
			InitSpecialAbilitiesPanel();
			Controls.Add(saPanel);

			vpPanel = new SharedUI.DescriptorScrollPanel("PlayerReportTab\\VictoryPointPanel");
			vpPanel.Location = Descriptor.GetPoint("VictoryPointPanelPos");
			InitVPPanel();
			Controls.Add(vpPanel);

			ResumeLayout();
		}

		void InitVPPanel()
		{
			SharedUI.PanelDescriptor pd = Descriptor.GetSubPanel("VPItem");
			List<IViewableListItem> items = new List<IViewableListItem>();
			// One row per entry, all sharing the VPItem sub-panel layout; passing true makes every
			// row paint its whole-game score.
			foreach (VictoryPoints vp in player.VictoryPointList)
			{
				VictoryPointsViewer vpv = new VictoryPointsViewer(pd, vp, true);
				items.Add(vpv);
			}
			// Assigning ItemList replaces the panel's contents; an empty VP list leaves the panel
			// empty.
			vpPanel.ItemList = items;		
		}

		void InitSpecialAbilitiesPanel()
		{
			SharedUI.PanelDescriptor pd = Descriptor.GetSubPanel("SpecialAbilityItem");
			List<IViewableListItem> items = new List<IViewableListItem>();
			// One row per faction capability, in the order the faction lists them.
			foreach (Capability c in player.Faction.Capabilities)
			{
				CapabilityViewer cv = new CapabilityViewer(pd, c);
				items.Add(cv);
			}
			saPanel.ItemList = items;
		}

		/// <summary>
		/// The point argument is not used; each panel's ItemUnderMouse decides. The VP panel is
		/// checked first, and null comes back when neither row under the mouse offers a tooltip.
		/// </summary>
		public override SharedUI.IAutoToolTip GetSubArea(Point p)
		{
			SharedUI.IAutoToolTip atp = vpPanel.ItemUnderMouse as SharedUI.IAutoToolTip;
			if (atp != null) return atp;
			atp = saPanel.ItemUnderMouse as SharedUI.IAutoToolTip;
			if (atp != null) return atp;
			return atp;
		}

	}

	/// <summary>
	/// List row for one VictoryPoints entry; showPoints decides whether the score column is drawn.
	/// </summary>
	class VictoryPointsViewer : IViewableListItem, SharedUI.IAutoToolTip
	{
		SharedUI.PanelDescriptor descriptor;
		VictoryPoints vp;
		bool showPoints;

		public VictoryPointsViewer(SharedUI.PanelDescriptor pd, VictoryPoints v, bool sp)
		{
			descriptor = pd;
			this.vp = v;
			this.showPoints = sp;
		}

		public int Height
		{
			get
			{
				return descriptor.Size.Height;
			}
		}

		public IEnumerable<Control> Controls
		{
			get
			{
				// Null tells the list panel the row owns no child controls, which is why
				// PositionControls has nothing to do.
				return null;
			}
		}

		public void PositionControls(Rectangle r)
		{
		}

		public void Paint(Graphics g, Rectangle r)
		{
			SharedUI.CommonUI.TextStyle ts = descriptor.GetTextStyle("NameStyle");
			Point p = descriptor.GetPoint("NamePos");
			// Descriptor positions are relative to the row, so each is shifted by the row
			// rectangle's top-left corner before drawing.
			p.Offset(r.Location);
			g.DrawString(vp.Name, ts.font, ts.brush, p);

			ts = descriptor.GetTextStyle("MultiplierStyle");
			p = descriptor.GetPoint("MultiplierPos");
			p.Offset(r.Location);
			// The multiplier is inserted through a localized format string rather than
			// concatenated.
			string str = string.Format(StringDB.LOC[739], vp.Multiplier);
			g.DrawString(str, ts.font, ts.brush, p);

			if (showPoints)
			{
				SharedUI.CommonUI.TextStyle sts = descriptor.GetTextStyle("ScoreStyle");
				Rectangle rs = descriptor.GetArea("ScoreArea");
				rs.Offset(r.Location);
				string score = vp.ScoredWholeGame.ToString();
				// The score is right-aligned inside ScoreArea so the numbers line up across rows.
				g.DrawString(score, sts.font, sts.brush, rs,SharedUI.DescriptorPanel.rightFormat);
			}
		}

		#region IToolTip Members


		public string ToolTipText
		{
			get
			{
				// The entry's tooltip is wrapped with a width of 50 on every read; the setter
				// discards assignments, so the text always follows the underlying entry.
				string txt = vp.ToolTip;
				txt = TaggedTextRenderer.WrapString(txt, 50);
				return txt;
			}
			set
			{
			}
		}

		#endregion
	}

	/// <summary>
	/// List row for one faction capability, showing its localized name and, for levelled abilities,
	/// its level.
	/// </summary>
	class CapabilityViewer : IViewableListItem , SharedUI.IAutoToolTip
	{
		SharedUI.PanelDescriptor descriptor;
		Capability cap;

		public CapabilityViewer(SharedUI.PanelDescriptor pd, Capability c)
		{
			this.descriptor = pd;
			this.cap = c;
		}

		public int Height
		{
			get
			{
				return descriptor.Size.Height;
			}
		}

		public IEnumerable<Control> Controls
		{
			get
			{
				return null;
			}
		}

		public void PositionControls(Rectangle r)
		{
		}

		public void Paint(Graphics g, Rectangle r)
		{
			string name = StringDB.GetGlobal(cap.Ability.Name);
			// Only abilities with MaxLevel above zero get a level suffix; Level is 0-based, so
			// level 0 is shown as 1 after the localized separator.
			if (cap.Ability.MaxLevel > 0)
			{
				name += StringDB.LOC[740] + (cap.Level + 1);
			}
			SharedUI.CommonUI.TextStyle ts = descriptor.GetTextStyle("NameStyle");
			Point p = descriptor.GetPoint("NamePos");
			p.Offset(r.Location);
			g.DrawString(name, ts.font, ts.brush, p);
		}

		#region IToolTip Members


		public string ToolTipText
		{
			get
			{
				// Tooltip is the capability description wrapped with a width of 50; assignments
				// are ignored.
				string txt = cap.Description;
				txt = TaggedTextRenderer.WrapString(txt, 50);
				return txt;
			}
			set
			{
			}
		}

		#endregion
	}

}

/*
 * Modal dialog where the player reviews trade totals with another player and sets embargoes,
 * either on all trade or per trade item. CreateTradeItems builds headed rows of export and customs
 * totals in both directions, a general embargo line, then one tick-box line per eligible item.
 * Each tick-box click updates Diplomacy, records an order, recalculates dirty trade routes and
 * refreshes the map's routes. RefreshContents then rebuilds the list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Cydato;
using Cydato.Forms;
using Armada2526.SharedUI;
using static Armada2526.SharedUI.CommonUI;
using Armada2526.CoreGame;
using Armada2526.CampaignUI;
using Armada2526.Campaign;

namespace Armada2526.Diplomacy.UI
{
	internal class TradePolicyDialog : ReviewAgreementsBase
	{
		public TradePolicyDialog() : base("SetTradePoliciesDialog") {}

		public void OpenForPlayers(Armada2526.CoreGame.Player p, Armada2526.CoreGame.Player otherPlayer)
		{
			player = p;
			other = otherPlayer;

			List<IViewableListItem> items = new List<IViewableListItem>();
			CreateTradeItems(items);
			reviewPanel.ItemList = items;
			CenterToParent();
			ShowDialog();
		}
		private void CreateTradeItems(List<IViewableListItem> items)
		{
			// exports to them
			PanelDescriptor tradeItemSubPanel = Descriptor.GetSubPanel("TradeItemLine");
			PanelDescriptor lineItemSubPanel = Descriptor.GetSubPanel("Line Item");
			TextStyle headerStyle = Descriptor.GetTextStyle("HeaderText");
			items.Add(new ListViewerPanel.StringItem(StringDB.LOC[1789],headerStyle.font,headerStyle.color));
			// Totals in the player-to-other direction come first; the same two calls with the
			// arguments swapped give the other side's rows.
			int exportsTo = Trade.GetTotalExportsTo(player,other);
			items.Add(new DetailLineItem(lineItemSubPanel,StringDB.LOC[1791],exportsTo));
			// customs from them
			int customsFrom = Trade.GetTotalCustomsFrom(player,other);
			items.Add(new DetailLineItem(lineItemSubPanel,StringDB.LOC[1792],customsFrom));
			items.Add(new ListViewerPanel.Spacer(6));
			// exports from them
			items.Add(new ListViewerPanel.StringItem(StringDB.LOC[1790],headerStyle.font,headerStyle.color));
			int exportsFrom = Trade.GetTotalExportsTo(other,player);
			items.Add(new DetailLineItem(lineItemSubPanel,StringDB.LOC[1791],exportsFrom));
			// customs from you
			int customsTo = Trade.GetTotalCustomsFrom(other,player);
			items.Add(new DetailLineItem(lineItemSubPanel,StringDB.LOC[1792],customsTo));
			items.Add(new ListViewerPanel.Spacer(10));
			// add general trade policy controls
			TradePolicyLine allTradePolicyLine = new TradePolicyLine(tradeItemSubPanel,StringDB.LOC[1793]);
			items.Add(allTradePolicyLine);
			items.Add(new ListViewerPanel.Spacer(10));
			allTradePolicyLine.tickBox.Click += new EventHandler(totalEmabargo_Click); 
			bool hasGeneralEmbargo = Game.Diplomacy.HasGeneralEmbargo(player,other);
			allTradePolicyLine.tickBox.Selected = hasGeneralEmbargo;
			// Tooltips follow the current embargo state, so they are recomputed on every rebuild.
			allTradePolicyLine.tickBox.ToolTipText = hasGeneralEmbargo ? StringDB.LOC[1795] : StringDB.LOC[1796];
			// show trades in which the player has a source
			items.Add(new ListViewerPanel.StringItem(StringDB.LOC[1794],headerStyle.font,headerStyle.color));
			items.Add(new ListViewerPanel.Spacer(4));

			foreach (Trade.TradeItem item in Trade.Items)
			{
				CoreTypes.Race r = item.Race;
				// An item is listed when its race is not the other player's and it is either
				// raceless or of the player's own race. If both players share a race, that race's
				// items are left out and only raceless ones remain.
				if (r != other.Race && (r == null || r == player.Race))
				{
					Trade.HasSource(player,item);
					int h = Trade.GetExportsToPlayer(player,other,item); // # of this item exported to the other player from the player
					TradePolicyLine line = new TradePolicyLine(tradeItemSubPanel,item,h);
					items.Add(line);
					line.tickBox.Click += new EventHandler(tickBox_Click); 
					line.tickBox.Selected = Game.Diplomacy.Embargoed(player,other,item);
					line.tickBox.ToolTipText = (line.tickBox.Selected) ? StringDB.LOC[1797] : StringDB.LOC[1798];
				}
			}
		}
		private void tickBox_Click(object sender, System.EventArgs e)
		{
			// find the button
			TradePolicyLine tp = null;
			// Finds the policy line that owns the clicked tick box by comparing each line's box
			// with sender.
			foreach (IViewableListItem vli in reviewPanel.ItemList)
			{
				tp = vli as TradePolicyLine;
				if (tp != null && tp.tickBox == sender) break;
			}
			if (tp == null) return;

			// The tick box is flipped here by hand before the change is applied to Diplomacy and
			// recorded as an order.
			bool newValue = !(tp.tickBox.Selected);
			tp.tickBox.Selected = newValue;
			Game.Diplomacy.SetEmbargo(player,other,tp.Item,newValue);
			Order.AddSetTradePolicy(player,other,tp.Item,newValue);
			Trade.RecalcDirtyRoutes();
			Game.MainGamePanel.sMapViewer.RefreshTradeRoutes();
			RefreshContents();
		}
		private void totalEmabargo_Click(object sender, EventArgs e)
		{
			bool newValue = !((sender as ImageTickBox).Selected);
			Game.Diplomacy.SetGeneralEmbargo(player,other,newValue);
			// The general embargo is recorded with a null item, whereas per-item lines pass their
			// own Trade.TradeItem.
			Order.AddSetTradePolicy(player,other,null,newValue);
			Trade.RecalcDirtyRoutes();
			Game.MainGamePanel.sMapViewer.RefreshTradeRoutes();
			RefreshContents();
		}
		private void RefreshContents()
		{
			// The same list instance is cleared and refilled. The saved scroll offset is then
			// restored so the view stays where it was after the rebuild.
			int scroll = reviewPanel.ScrollPos;
			List<IViewableListItem> items = reviewPanel.ItemList;
			items.Clear();
			CreateTradeItems(items);
			reviewPanel.ItemList = items;
			reviewPanel.ScrollPos = scroll;
		}
		/// <summary>
		/// One list row holding an embargo tick box. The item constructor shows a label and the
		/// exported amount; the string constructor shows only the text and leaves Item null.
		/// </summary>
		private class TradePolicyLine : IViewableListItem
		{
			public TradePolicyLine(PanelDescriptor pd, Trade.TradeItem item, int amount)
			{
				descriptor = pd;
				Item = item;
				value = amount;
				showValue = true;
				itemText = Item.Name;
				tickBox = pd.CreateTickBox("EmbargoTickBox");
				controls.Add(tickBox);
			}
			public TradePolicyLine(PanelDescriptor pd, string s)
			{
				descriptor = pd;
				showValue = false;
				itemText = s;
				tickBox = pd.CreateTickBox("EmbargoTickBox");
				controls.Add(tickBox);
			}
			/******* Methods of Interface *** IViewableListItem *****/
			public int Height { get { return descriptor.Size.Height; } }
			
			public System.Collections.Generic.IEnumerable<System.Windows.Forms.Control> Controls { get { return controls; } }
			
			public void PositionControls(Rectangle r)
			{
				Point p = descriptor.GetPoint("EmbargoTickBoxPos");
				// Descriptor points are relative to the row, so they are offset by the row's
				// rectangle on every placement.
				p.Offset(r.Location);
				tickBox.Location = p;
			}

			public void Paint(Graphics g, Rectangle r)
			{
				descriptor.DrawBackground(g,r);
				TextStyle ts = descriptor.GetTextStyle("TextStyle");
				Point p = descriptor.GetPoint("ItemNamePos");
				p.Offset(r.Location);
				g.DrawString(itemText,ts.font,ts.brush,p);
				if (showValue)
				{
					ts = descriptor.GetTextStyle("LabelStyle");
					p = descriptor.GetPoint("LabelPos");
					p.Offset(r.Location);
					string s = StringDB.LOC[1787];
					g.DrawString(s,ts.font,ts.brush,p);
					SizeF sz = g.MeasureString(s,ts.font);
					// The number is drawn 5 pixels past the measured label width.
					p.X += (int)sz.Width + 5;
					ts = descriptor.GetTextStyle("NumberText");
					s = $"{value}";
					g.DrawString(s,ts.font,ts.brush,p);
				}	
			}
			/**** Public properties ****/

			public readonly ImageTickBox tickBox;
			public readonly Trade.TradeItem Item;
			
			/**** Private Properties and Methods ****/
			
			PanelDescriptor descriptor;
			int value;
			bool showValue;
			string itemText;
			List<Control> controls = new List<Control>();
		}
	}
}

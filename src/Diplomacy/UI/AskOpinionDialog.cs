/*
 * Groups a negotiation's offers into categories and shows them in a scrolling panel, and provides
 * a dialog in which the UI player asks an AI player for its opinion of a third player. For the
 * panel, InitForPlayer must run before NegotiationUpdated, because the enable checks read the
 * Negotiation and IsDemand it stores. The mouse hit-test resolves either a category header or an
 * offer inside it, and that result drives both highlighting and the tooltip. The dialog's OK
 * button switches between choosing a player and showing the painted answer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Cydato;
using Cydato.Forms;
using Armada2526.SharedUI;
using Armada2526.CoreGame;

namespace Armada2526.Diplomacy.UI
{
	internal class ItemSelectionPanel : DescriptorScrollPanel, IAutoToolTip
	{
		public ItemSelectionPanel()
			: base("NegotiationDialog\\ItemPanel")
		{
			ItemList = new List<IViewableListItem>();
		}

		public bool IsDemand { get; private set; }

		public Player Player { get; private set; }

		public Negotiation Negotiation { get; private set; }

		/// <summary>
		/// Sorts every offer by its exact runtime type into one of nine categories, then keeps only
		/// the non-empty categories as the top-level list.
		/// </summary>
		public void InitForPlayer(Negotiation neg, bool isDemand)
		{
			Negotiation = neg;
			IsDemand = isDemand;

			OfferList ol = OfferList.Create(neg, isDemand, true);

			var peaceCat = new ItemCategory(StringDB.LOC[1540], Descriptor);
			var moneyCat = new ItemCategory(StringDB.LOC[1541], Descriptor);
			var coloniesCat = new ItemCategory(StringDB.LOC[1542], Descriptor);
			var techCat = new ItemCategory(StringDB.LOC[1543], Descriptor);
			var mapInfoCat = new ItemCategory(StringDB.LOC[1544], Descriptor);
			var shipsCat = new ItemCategory(StringDB.LOC[1545], Descriptor);
			var buildingCat = new ItemCategory(StringDB.LOC[1546], Descriptor);
			var otherCat = new ItemCategory(StringDB.LOC[1547], Descriptor);
			var missionCat = new ItemCategory(StringDB.LOC[2011], Descriptor);
			foreach (OfferItemBase o in ol)
			{
				Type t = o.GetType();
				// Type equality is exact, so subclasses of these offer types match no branch.
				// Types matched by no branch are dropped, and OfferEmbargo is filed with the peace
				// items.
				if (t == typeof(OfferPeace) || t == typeof(OfferDefensiveAlliance) ||
					t == typeof(OfferNonAggression) || t == typeof(OfferToAttack))
					peaceCat.Items.Add(o);
				else if (t == typeof(OfferMoney) || t == typeof(OfferRegularPayment))
					moneyCat.Items.Add(o);
				else if (t == typeof(OfferMapInfo) || t == typeof(OfferOpinion))
					mapInfoCat.Items.Add(o);
				else if (t == typeof(OfferColony))
					coloniesCat.Items.Add(o);
				else if (t == typeof(OfferLeaveTerritory))
					otherCat.Items.Add(o);
				else if (t == typeof(OfferTechnology))
					techCat.Items.Add(o);
				else if (t == typeof(OfferAllowBuilding))
					buildingCat.Items.Add(o);
				else if (t == typeof(OfferShips))
					shipsCat.Items.Add(o);
				else if (t == typeof(OfferEndEmbargo) || t == typeof(OfferExportItem))
					missionCat.Items.Add(o);
				else if (t == typeof(OfferEmbargo))
					peaceCat.Items.Add(o);
			}

			// The display order differs from the construction order above: the mission category
			// comes before the other category.
			List<IViewableListItem> list = new List<IViewableListItem>();
			ConditionallyAddItems(list, peaceCat);
			ConditionallyAddItems(list, moneyCat);
			ConditionallyAddItems(list, coloniesCat);
			ConditionallyAddItems(list, techCat);
			ConditionallyAddItems(list, mapInfoCat);
			ConditionallyAddItems(list, shipsCat);
			ConditionallyAddItems(list, buildingCat);
			ConditionallyAddItems(list, missionCat);
			ConditionallyAddItems(list, otherCat);

			ItemList = list;
			EnableDisableItems();
		}

		public void Clear()
		{
			ItemList.Clear();
			Controls.Clear();
			ItemListChanged();
		}

		public void NegotiationUpdated()
		{
			EnableDisableItems();
			Refresh();
		}

		protected override void CheckItemUnderMouse()
		{
			// The walk starts at minus the scroll value so that item tops are in client
			// coordinates. With a scroll of 30, a first item 50 high spans -30 to 20, so a mouse
			// at y=10 hits it.
			if (ItemList == null)
				return;

			Point pt = PointToClient(MousePosition);
			IViewableListItem item = null;
			if (ClientRectangle.Contains(pt))
			{
				int y = -scrollBar.Value;
				foreach (IViewableListItem i in ItemList)
				{
					int h = i.Height;
					if (pt.Y >= y && pt.Y < y + h)
					{
						item = i;

						ItemCategory itemCat = item as ItemCategory;
						if (itemCat == null)
							break;

						// The point is made relative to the category's top. When it falls on no
						// offer, such as on the header, the category itself stays the item under
						// the mouse.
						IViewableListItem item2 = itemCat.ItemAtPoint(new Point(pt.X, pt.Y - y));
						if (item2 == null)
							break;

						item = item2;
						break;
					}
					y += h;
				}
			}

			// The change handler is only raised when the item under the mouse actually changes.
			if (item != ItemUnderMouse)
			{
				IViewableListItem oldItem = ItemUnderMouse;
				ItemUnderMouse = item;
				OnMouseItemChanged(item, oldItem);
			}
		}

		protected override void OnMouseItemChanged(IViewableListItem newItem, IViewableListItem oldItem)
		{
			bool refresh = false;

			// The old offer is always un-highlighted, but a new offer is highlighted only if it is
			// enabled, so disabled offers never light up.
			if (oldItem is OfferItemBase)
			{
				OfferItemBase oldOffer = oldItem as OfferItemBase;
				oldOffer.Highlighted = false;
				refresh = true;
			}

			if (newItem is OfferItemBase)
			{
				OfferItemBase offer = newItem as OfferItemBase;

				if (offer.Enabled)
				{
					offer.Highlighted = true;
					refresh = true;
				}
			}

			if (refresh)
				Refresh();

			base.OnMouseItemChanged(newItem, oldItem);
		}

		protected void ConditionallyAddItems(List<IViewableListItem> items, ItemCategory ic)
		{
			// Empty categories are never shown. A category with 3 items starts expanded, while one
			// with 4 or more starts collapsed.
			if (ic.Items.Count == 0)
				return;

			items.Add(ic);
			ic.ExpanderButton.ValueChanged += ExpanderButton_ValueChanged;
			ic.ExpanderButton.Expanded = (ic.Items.Count < 4);
		}

		/// <summary>
		/// Recomputes Enabled for offers at the top level and for offers nested in categories,
		/// using the stored negotiation and side.
		/// </summary>
		protected void EnableDisableItems()
		{
			foreach (IViewableListItem iv in ItemList)
			{
				if (iv is OfferItemBase)
				{
					OfferItemBase oib = iv as OfferItemBase;
					oib.Enabled = oib.Enable(Negotiation, IsDemand);
				}
				else if (iv is ItemCategory)
				{
					ItemCategory ic = iv as ItemCategory;
					foreach (OfferItemBase oib in ic.Items)
					{
						oib.Enabled = oib.Enable(Negotiation, IsDemand);
					}
				}
			}
		}


		private void ExpanderButton_ValueChanged(object sender, EventArgs e)
		{
			// Expanding or collapsing changes a category's height, so layout is forced before
			// repainting.
			OnLayout(new LayoutEventArgs(this, ""));
			Refresh();
		}

		#region IAutoToolTip Members

		public override string ToolTipText
		{
			get
			{
				// Category headers and empty space get the generic hint; only offers supply their
				// own text.
				if (ItemUnderMouse == null || !(ItemUnderMouse is OfferItemBase))
					return StringDB.LOC[1548];

				OfferItemBase offer = ItemUnderMouse as OfferItemBase;
				return offer.ToolTipText;
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		#endregion
	}



	internal class AskOpinionDialog : ItemEditorDlgBase
	{
		public AskOpinionDialog(Player ap)
			:
			base(null, true, "EditorOpinion", StringDB.LOC[1519])
		{
			askedPlayer = ap;

			SuspendLayout();

			txt.Text = StringDB.LOC[1520];
			txt.Font = Descriptor.GetTextStyle("Text").font;
			txt.ForeColor = Descriptor.GetTextStyle("Text").color;
			Controls.Add(txt);

			// Only players the UI player knows are offered, excluding the asked player and the UI
			// player itself. Entries are full names, which are matched back to players on OK.
			foreach (Player player in Game.players)
			{
				if (player != ap && player != Game.UIPlayer && Game.Diplomacy.IsKnown(Game.UIPlayer, player))
					box.Items.Add(player.FullName);
			}
			box.Font = Descriptor.GetTextStyle("ComboBox").font;
			box.ForeColor = Descriptor.GetTextStyle("ComboBox").color;
			Controls.Add(box);

			ResumeLayout();
		}

		private string answer;
		private bool showAnswerMode = false;
		private Label txt = new ClearLabel();
		private ComboBox box = new ComboBox();
		/// <summary>
		/// Counts questions asked in this dialog; from the fourth one on, the asked player refuses.
		/// </summary>
		private int count;
		Player askedPlayer;

		/// <summary>
		/// In answer mode, OK returns to the chooser. Otherwise it asks about the selected player
		/// and switches to answer mode; with nothing selected it does nothing except repaint.
		/// </summary>
		void okButton_Click(object sender, EventArgs e)
		{
			if (showAnswerMode)
			{
				showAnswerMode = false;
				SetControlsForMode();
			}
			else
			{
				Player p = null;
				if (box.SelectedItem != null)
					p = Game.players.Find(x => x.FullName == box.SelectedItem.ToString());
				if (p != null)
				{
					count++;
					// A fourth question gets a fixed refusal, lowers the asked player's liking of
					// the UI player, and disables OK, so the dialog stays on that answer.
					if (count > 3)
					{
						answer = StringDB.LOC[1521];
						askedPlayer.AIPlayer.Relations.ReduceLiking(Game.UIPlayer, CampaignAI.Feeling.VSmall);
						okButton.Enabled = false;
					}
					else
					{
						// When GiveOpinion returns false, OK is disabled and the returned answer
						// stays on screen.
						bool ok = askedPlayer.AIPlayer.Relations.GiveOpinion(Game.UIPlayer, p, out answer);
						if (!ok)
							okButton.Enabled = false;
					}

					showAnswerMode = true;
					SetControlsForMode();
				}
			}

			Invalidate();
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);

			// Setting DialogResult to None keeps OK from closing the dialog, so the click handler
			// can toggle modes instead.
			okButton.DialogResult = DialogResult.None;
			okButton.Click += new EventHandler(okButton_Click);
			// With no players to ask, the dialog opens straight into answer mode with a fixed
			// message and OK disabled.
			if (box.Items.Count == 0)
			{
				okButton.Enabled = false;
				showAnswerMode = true;
				answer = Cydato.StringDB.LOC[1522];
				SetControlsForMode();
			}
		}

		public override OfferItemInstance GetItemInstance()
		{
			return null;
		}

		protected override void OnLayout(LayoutEventArgs levent)
		{
			base.OnLayout(levent);

			txt.Size = Descriptor.GetArea("Text").Size;
			txt.Location = Descriptor.GetArea("Text").Location;
			box.Size = Descriptor.GetArea("Box").Size;
			box.Location = Descriptor.GetArea("Box").Location;
		}

		private void SetControlsForMode()
		{
			if (showAnswerMode)
			{
				box.Hide();
				txt.Hide();
			}
			else
			{
				box.Show();
				txt.Show();
			}
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);

			// The answer is painted, centred in its area, only while the chooser controls are
			// hidden.
			if (showAnswerMode)
			{
				var ts = Descriptor.GetTextStyle("AnswerStyle");
				Rectangle area = Descriptor.GetArea("AnswerArea");
				e.Graphics.DrawString(answer, ts.font, ts.brush, area, DescriptorDialog.centredFormat);
			}
		}
	}
}

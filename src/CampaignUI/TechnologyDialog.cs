/*
 * Shows a modal research screen with eight area panels, each steering one research area of a
 * campaign player. TechnologyDialog computes research points for all areas and passes them to
 * every AreaPanel through Update; each panel then rebuilds its item icons and current-item button
 * and repaints. User actions in a panel, such as moving the share slider, picking or stopping an
 * item, or starting a Skunkworks item, change the player's research state and queue a matching
 * Order. Each such action then calls the dialog's UpdatePanels, so every panel is recomputed.
 * OpenForPlayer must run first, because it gives each panel the player that Update reads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using Armada2526.CoreTypes;
using Armada2526.CoreGame;
using System.Windows.Forms;
using Armada2526.SharedUI;
using Armada2526.Sound;
using Cydato.Forms;
using Cydato;

namespace Armada2526.CampaignUI
{
	class TechnologyDialog : DescriptorDialog
	{
		/// <summary>
		/// Panel for one research area. Area 7 uses the Skunkworks layout: it has no share slider
		/// and no item icons, and instead offers a button that starts a new item.
		/// </summary>
		class AreaPanel : DescriptorPanel
		{
			const int iconsPerRow = 3;
			const int numIconRows = 2;
			/// <summary>
			/// Six icon slots are visible at once, and iconScrollBar scrolls by whole rows of
			/// three.
			/// </summary>
			const int numDisplayIcons = iconsPerRow * numIconRows;

			CustomVScrollBar slider;
			CustomVScrollBar iconScrollBar;
			Player player;
			/// <summary>
			/// Points this area receives per turn, as passed in by the dialog; they drive the turn
			/// estimates, the indicator bar and the greying of the current item.
			/// </summary>
			float totalPoints;
			float generalPoints;
			TechnologyDialog parent;

			Size iconSize;
			Point[] iconPoints = new Point[numDisplayIcons];
			/// <summary>
			/// Rebuilt on every Update and null until the first one, so AddControls, PositionIcons
			/// and ib_MouseUp rely on Update having run.
			/// </summary>
			List<TechnologyIconButton> IconButtons = null;
			TechnologyIconButton currentItemButton;
			Bitmap indicator;
			Bitmap areaIcon;
			ImageButton newSkunkItemButton;
			string localizedName;

			public AreaPanel(int area, TechnologyDialog parent, string panelName) : base(panelName)
			{
				Area = area;
				localizedName = StringDB.GetGlobal("RA " + ResearchArea.AreaNames[area]);
				this.parent = parent;
				PanelDescriptor d = Descriptor;

				// Slider
				slider = d.CreateVScrollBar();
				slider.Scroll += new ScrollEventHandler(slider_Scroll);
				Rectangle r = d.GetArea("ScrollBarArea");
				slider.Location = r.Location;
				slider.Size = new Size(slider.Width, r.Height);
				// Slider values run opposite to the area's research proportion: Value = (Maximum -
				// LargeChange) - Proportion. With these settings a proportion of 30 puts the thumb
				// at 60, and Value 0 means a proportion of 90.
				slider.Maximum = 100;
				slider.LargeChange = 10;
				slider.SmallChange = 3;
				slider.Value = 0;

				// Icon Scroll Bar
				PanelDescriptor p = d.GetSubPanel("ScrollBarPanel");
				iconScrollBar = p.CreateVScrollBar();
				iconScrollBar.Scroll += new ScrollEventHandler(iconScrollBar_Scroll);
				r = d.GetArea("IconScrollBarArea");
				iconScrollBar.Location = r.Location;
				iconScrollBar.Size = new Size(iconScrollBar.Width, r.Height);

				// Button positions
				Rectangle ir = d.GetArea("IconArea");
				iconSize = ir.Size;
				// Slot 0 comes from the IconArea rectangle, whose size is also used for every
				// icon; the other five slots come from named points and are filled by slot index n
				// in PositionIcons.
				iconPoints[0] = ir.Location;
				iconPoints[1] = d.GetPoint("IconPos2");
				iconPoints[2] = d.GetPoint("IconPos3");
				iconPoints[3] = d.GetPoint("IconPos4");
				iconPoints[4] = d.GetPoint("IconPos5");
				iconPoints[5] = d.GetPoint("IconPos6");

				indicator = Armada.imageManager.LoadFile("@TechIndicator");
				areaIcon = Armada.imageManager.LoadFile("@ResearchAreaSymbol" + (area + 1).ToString());

				//Specialized Stuff
				if (Area == 7)
				{
					newSkunkItemButton = Descriptor.CreateButton("NewItemButton");
					newSkunkItemButton.Location = Descriptor.GetPoint("NewItemButtonPos");
				}
			}
			public int Area { get; private set; }

			public void OpenNew(Player vp)
			{
				player = vp;

				// Each opening starts the icon list at its first row.
				iconScrollBar.Value = 0;

				if (newSkunkItemButton != null)
				{
					ResearchInstance ri = player.Research[Area].CurrentItem;
					// With no current item, or with a secret one, the button is disabled and the
					// method returns early.
					if (ri == null)
					{
						newSkunkItemButton.ToolTipText = "";
						newSkunkItemButton.Enabled = false;
						return;
					}
					if (ri.IsSecret)
					{
						newSkunkItemButton.ToolTipText = StringDB.LOC[651];
						newSkunkItemButton.Enabled = false;
						return;
					}

					// Button is enabled
					newSkunkItemButton.ToolTipText = StringDB.LOC[652];
					newSkunkItemButton.Enabled = true;
					// Removing the handler before adding it keeps exactly one attached, even
					// though OpenNew runs every time the dialog opens.
					newSkunkItemButton.Click -= new System.EventHandler(newSkunkItemButton_Click);
					newSkunkItemButton.Click += new System.EventHandler(newSkunkItemButton_Click);
				}
			}

			/// <summary>
			/// Called by the dialog's UpdatePanels after any change. The buttons must be rebuilt
			/// before AddControls places them.
			/// </summary>
			public void Update(float tp, float gp)
			{
				totalPoints = tp;
				generalPoints = gp;

				// Sets the thumb from the stored proportion, using the inverse of the mapping in
				// slider_Scroll.
				slider.Value = (slider.Maximum - slider.LargeChange) - player.Research[Area].Proportion;
				CreateIconButtons();
				CreateCurrentItemButton();

				AddControls();
				Invalidate();
			}

			void slider_Scroll(object sender, ScrollEventArgs e)
			{
				// Applies the new share locally at once, records it as an order, and then
				// recomputes every panel through the dialog.
				player.Research[Area].Proportion = (slider.Maximum - slider.LargeChange) - slider.Value;
				Order.AddSetResearchProportionOrder(player, Area, player.Research[Area].Proportion);
				parent.UpdatePanels();
			}

			void iconScrollBar_Scroll(object sender, ScrollEventArgs e)
			{
				PositionIcons();
			}

			protected override void OnPaint(PaintEventArgs e)
			{
				base.OnPaint(e);
				Graphics g = e.Graphics;
				RectangleF textRec = Descriptor.GetAreaF("TitleArea");
				CommonUI.TextStyle textStyle = Descriptor.GetTextStyle("TitleText");
				g.DrawString(localizedName, textStyle.font, textStyle.brush, textRec, centredFormat);

				CommonUI.TextStyle style = Descriptor.GetTextStyle("PointsText");
				Point p = Descriptor.GetPoint("PointsPos");
				// Shown with two decimals, so 12.5 shows as 12.50.
				string s = string.Format("{0:F2}", totalPoints);
				g.DrawString(s, style.font, style.brush, p);

				// Current Item
				PointF v = Descriptor.GetPointF("CurrentItemNamePos");
				if (currentItemButton != null)
				{
					CommonUI.TextStyle ts = Descriptor.GetTextStyle("CurrentItemText");
					string name = currentItemButton.Item.Name;
					// A secret current item shows a fixed localized name instead of its real one.
					if (currentItemButton.Secret) name = StringDB.LOC[653];
					SizeF size = g.MeasureString(name, ts.font);
					// Shifts left by half the text width so the name is centred on the configured
					// point.
					v.X -= size.Width / 2;
					g.DrawString(name, ts.font, ts.brush, v);
				}
				else
				{
					string msg = StringDB.LOC[654];
					CommonUI.TextStyle ts = Descriptor.GetTextStyle("LabelText");
					SizeF size = g.MeasureString(msg, ts.font);
					v.X -= size.Width / 2;
					g.DrawString(msg, ts.font, ts.brush, v);
				}

				// Indicator bar
				Rectangle bar = Descriptor.GetArea("IndicatorBar");
				// The fill height is this area's points relative to the dialog's maxAreaPoints,
				// which UpdatePanels keeps at 20 or more. For example, a 100-pixel bar with 5
				// points out of 20 fills 25 pixels, moved down 75 so the fill rises from the
				// bottom.
				float indicatorHeight = (totalPoints / parent.maxAreaPoints);
				int height = (int)(bar.Height * indicatorHeight);
				bar.Y += (bar.Height - height);
				bar.Height = height;
				g.FillRectangle(Descriptor.GetColor("BarColor").brush, bar);

				// Indicator
				g.DrawImage(indicator, Descriptor.GetPoint("IndicatorPos"));

				// Skunkworks text
				if (Area == 7)
				{
					CommonUI.TextStyle ts = Descriptor.GetTextStyle("SkunkTextStyle");
					Rectangle r = Descriptor.GetArea("SkunkTextArea");
					string text;
					// The Skunkworks message depends only on whether this area receives any
					// points.
					if (totalPoints == 0)
						text = StringDB.LOC[655];
					else
						text = StringDB.LOC[656];

					g.DrawString(text, ts.font, ts.brush, r, DescriptorPanel.centredFormat);
				}
			}
			void AddControls()
			{
				SuspendLayout();
				// Clearing and re-adding every control keeps the panel in step with the freshly
				// built buttons. The slider is left out for Skunkworks, and the icon scroll bar
				// appears only when there are more than six icons.
				Controls.Clear();
				if(Area != 7)
					Controls.Add(slider);
				if (IconButtons.Count > numDisplayIcons)
					Controls.Add(iconScrollBar);
				PositionIcons();

				if (currentItemButton != null)
				{
					Rectangle r = Descriptor.GetArea("CurrentItemArea");
					currentItemButton.Size = r.Size;
					currentItemButton.Location = r.Location;
					Controls.Add(currentItemButton);
				}

				if (newSkunkItemButton != null) Controls.Add(newSkunkItemButton);

				ResumeLayout();
			}

			void CreateIconButtons()
			{
				CommonUI.TextStyle ts = Descriptor.GetTextStyle("NumTurnsText");

				// Remembers the previous count so the scroll position survives updates that keep
				// the same number of items.
				int oldIconCount = IconButtons != null ? IconButtons.Count : 0;

				IconButtons = new List<TechnologyIconButton>();

				// Skunkworks has no items in it all the time.
				if (Area == 7)
					return;

				List<TechnologyItem> itemsToDisplay = TechnologyItem.GetItemsToDisplay(player, Area);
				foreach (TechnologyItem ti in itemsToDisplay)
				{
					TechnologyIconButton ib = new TechnologyIconButton(ti);
					ib.Size = iconSize;
					// An icon is greyed when ChoiceEnabled rejects its item, and greyed icons get
					// a tooltip listing any unmet prerequisites.
					ib.Greyed = !ChoiceEnabled(ti);
					ib.MouseUp += new MouseEventHandler(ib_MouseUp);
					IconButtons.Add(ib);

					if (ib.Greyed)
					{
						string header = StringDB.LOC[647];
						string text = ti.ShortDescription;
						string unmetPrereqs = ti.GetUnmetPrerequisites(player, Area);
						if (unmetPrereqs != "")
						{
							text += StringDB.LOC[649] + unmetPrereqs;
						}
						ib.ToolTipText = CommonUI.FormatToolTip(ti.Name, text, header);
					}
					else
					{
						string header = StringDB.LOC[657];
						ib.ToolTipText = CommonUI.FormatToolTip(ti.Name, ti.ShortDescription, header);
					}

					// How long does it take to complete the current points with the
					// currently calculated rate of research
					float remainingPoints = ti.PointsNeeded(player, Area);
					List<ResearchInstance> riList = player.Research[Area].StartedItems;
					ResearchInstance foundRi = riList.Find(x => (x.Item == ti));
					if (foundRi != null && foundRi.PointsNeeded - foundRi.Points < remainingPoints)
					{
						remainingPoints = foundRi.PointsNeeded - foundRi.Points;
					}
					// With zero points no turn count is set, so there is no division by zero.
					if (totalPoints > 0)
					{
						int numTurns = Utils.DivideRoundingUp(remainingPoints, totalPoints);
						ib.NumTurns = numTurns;
						ib.TextStyle = ts;
					}

					// Completion bar for this item (assuming it is in progress)
					if (foundRi != null && foundRi.PointsNeeded > 0)
					{
						// Fraction complete for the icon's fill, so 15 of 40 gives 0.375; it is
						// skipped when PointsNeeded is zero to avoid dividing by it.
						ib.ColorAmount = (foundRi.Points) / foundRi.PointsNeeded;
					}
				}
				if (IconButtons.Count > numDisplayIcons)
				{
					// The scroll maximum is the number of rows, so 7 icons need 3 rows.
					int n = Utils.DivideRoundingUp(IconButtons.Count, iconsPerRow);
					iconScrollBar.Maximum = n;
					iconScrollBar.LargeChange = 2;
					iconScrollBar.SmallChange = 1;

					// Reset scroll bar position if we added or removed items
					if (IconButtons.Count != oldIconCount)
					{
						iconScrollBar.Value = 0;
					}
				}
				else
				{
					// With six or fewer icons every one fits, so the view is pinned to the first
					// row.
					iconScrollBar.Value = 0;
				}
			}

			void PositionIcons()
			{
				foreach (var item in IconButtons)
					Controls.Remove(item);

				{
					int j, n;
					// Shows up to six buttons starting at the scrolled row; for example, Value 1
					// places items 3 onward into slots 0 onward. The loop also stops at the end of
					// the list.
					for (j = iconScrollBar.Value * iconsPerRow, n = 0; j < IconButtons.Count && n < numDisplayIcons; n++, j++)
					{
						Controls.Add(IconButtons[j]);
						IconButtons[j].Location = iconPoints[n];
					}
				}
			}
			void CreateCurrentItemButton()
			{
				// Cleared first so an area with no current item ends up without a button, which
				// OnPaint and AddControls check for.
				currentItemButton = null;
				ResearchInstance ri = player.Research[Area].CurrentItem;

				if (ri == null) return;

				TechnologyItem ti = ri.Item;

				currentItemButton = new TechnologyIconButton(ti);
				currentItemButton.HighlightOnMouseOver = false;
				if (ri.IsSecret)
				{
					string tt = StringDB.LOC[658];
					currentItemButton.ToolTipText = tt;
					currentItemButton.Secret = true;
				}
				else
				{
					string header = StringDB.LOC[1685];
					string tt = CommonUI.FormatToolTip(ti.Name, ti.ShortDescription, header);
					currentItemButton.ToolTipText = tt;
				}

				if (ri.PointsNeeded > 0)
				{
					currentItemButton.ColorAmount = (ri.Points) / ri.PointsNeeded;
				}
				// The current item's button is shown greyed when the area receives no points.
				if (totalPoints == 0)
				{
					currentItemButton.Greyed = true;
				}

				currentItemButton.TextStyle = Descriptor.GetTextStyle("NumTurnsText");
				float remainingPoints = ri.PointsNeeded - ri.Points;
				if (totalPoints > 0)
				{
					int numTurns = Utils.DivideRoundingUp(remainingPoints, totalPoints);
					currentItemButton.NumTurns = numTurns;
				}
				currentItemButton.MouseUp += new MouseEventHandler(ib_MouseUp);
			}

			/// <summary>
			/// Shared by all icon buttons and the current-item button; it finds which one was
			/// clicked by comparing each with the sender.
			/// </summary>
			void ib_MouseUp(object sender, MouseEventArgs e)
			{
				TechnologyIconButton ib = null;
				foreach (TechnologyIconButton ib2 in IconButtons)
				{
					if (ib2 == sender)
					{
						ib = ib2;
						break;
					}
				}
				if (sender == currentItemButton) ib = currentItemButton;

				if (e.Button == MouseButtons.Left)
				{
					// Stop and Start Titles
					if (ib != currentItemButton && !ib.Greyed)
					{
						TechnologyItem ti = ib.Item;
						player.Research[Area].SetCurrentItem(ti);
						Order.AddStartTechResearchOrder(player, Area, ti);
						parent.UpdatePanels();
					}
					else if (ib == currentItemButton && (!player.Research[Area].CurrentItem.IsSecret))
					{
						player.Research[Area].StopCurrentItem();
						Order.AddCancelTechResearchOrder(Area);
						parent.UpdatePanels();
					}
				}
				else if (e.Button == MouseButtons.Right)
				{
					// A right click opens details: a technology dialog for plain items, or the
					// ship viewer when the item has a military item. Secret items show nothing.
					if (ib.Secret) return;
					Sound2D.PlayUI("DefaultOpenPanel");
					if (ib.Item.MilitaryItem == null)
					{
						// Open a dialog with the technology item details.
						NewTechDialog td = new NewTechDialog(ib.Item);
						td.ShowDialog();
						td.Dispose();
					}
					else
					{
						ShipViewerPanel.Show(ib.Item.MilitaryItem, Game.UIPlayer.Capabilities);
					}
				}
				return;
			}

			void newSkunkItemButton_Click(object obj, EventArgs e)
			{
				// Starts the item with this area's points, then reads back the newly current item
				// to put into the order, so these two calls must stay in this order. The button
				// then gets the same tooltip and disabled state that OpenNew gives a secret
				// current item.
				ResearchArea.StartNewSkunkworksItem(player, totalPoints);
				Order.AddNewSkunkworksItem(player, player.Research[7].CurrentItem.Item);
				newSkunkItemButton.ToolTipText = StringDB.LOC[651];
				newSkunkItemButton.Enabled = false;
				parent.UpdatePanels();
			}

			/// <summary>
			/// An item is offered only if it can be researched here and no area already has it as
			/// its current, non-secret item.
			/// </summary>
			bool ChoiceEnabled(TechnologyItem ti)
			{
				if (!ti.CanResearch(player, Area)) return false;

				foreach (ResearchArea a in player.Research)
				{
					if (a.CurrentItem != null && a.CurrentItem.Item == ti && (!a.CurrentItem.IsSecret))
					{
						return false;
					}
				}

				return true;
			}
		};

		Player player;
		ImageButton closeButton;
		ImageButton browseButton;
		AreaPanel[] areaPanels;
		Point[] areaPanelPositions = new Point[8];
		/// <summary>
		/// Raw points per area from ResearchArea. Entry 8 is the general pool that UpdatePanels
		/// shares out.
		/// </summary>
		int[] rawResearchPoints;
		/// <summary>
		/// Largest points total across the eight areas, never below 20; AreaPanel.OnPaint scales
		/// its bar against it.
		/// </summary>
		float maxAreaPoints = 1;

		static DescriptorDialog.ActivateAdviseDelegate abv;

		public TechnologyDialog()
			: base("TechnologyDialog")
		{
			InitUI();
		}

		public void OpenForPlayer(Player vp)
		{
			player = vp;
			RefreshContents();
			CenterToParent();

			// Exceptions from showing the dialog are caught and ignored, so the Campaign music set
			// is restored in every case.
			try
			{
				SoundManager.StartMusicSet("Technology", 0);
				// The advice callback is set only when the dialog is not already shown.
				if (!Visible)
				{
					ShowAdvice = delegate()
					{
						HelpAndAdvice.Advisor.TechPanelOpened();
					};
				}
				ShowDialog();

			}
			catch (Exception)
			{
			}
			SoundManager.StartMusicSet("Campaign", 0);
		}

		void InitUI()
		{
			closeButton = Descriptor.CreateButton("Close");
			closeButton.DialogResult = DialogResult.OK;
			closeButton.ToolTipText = StringDB.LOC[659];
			closeButton.Location = Descriptor.GetPoint("CloseButtonPos");

			browseButton = Descriptor.CreateButton("BrowseButton");
			browseButton.ToolTipText = StringDB.LOC[650];
			browseButton.Location = Descriptor.GetPoint("BrowseButtonPos");
			browseButton.Click += new EventHandler(browseButton_Click);

			areaPanelPositions[0] = Descriptor.GetPoint("PanelPos1");
			areaPanelPositions[1] = Descriptor.GetPoint("PanelPos2");
			areaPanelPositions[2] = Descriptor.GetPoint("PanelPos3");
			areaPanelPositions[3] = Descriptor.GetPoint("PanelPos4");
			areaPanelPositions[4] = Descriptor.GetPoint("PanelPos5");
			areaPanelPositions[5] = Descriptor.GetPoint("PanelPos6");
			areaPanelPositions[6] = Descriptor.GetPoint("PanelPos7");
			areaPanelPositions[7] = Descriptor.GetPoint("PanelPos8");

			areaPanels = new AreaPanel[8];
			// Panels 0 to 3 use the left layout, 4 to 6 the right layout, and panel 7 the
			// Skunkworks layout. Each panel's index is also its research area index.
			for (int i = 0; i < 8; i++)
			{
				string panelName = i < 4 ? "TechnologyDialog\\AreaPanel_Left" : "TechnologyDialog\\AreaPanel_Right";
				if (i == 7)
				{
					panelName = "TechnologyDialog\\AreaPanel_Skunkworks";
				}
				areaPanels[i] = new AreaPanel(i, this, panelName);
				areaPanels[i].Location = areaPanelPositions[i];
			}
		}

		void browseButton_Click(object obj, EventArgs e)
		{
			TechnologyBrowser bd = new TechnologyBrowser();
			bd.Owner = this.Owner;
			bd.OpenForPlayer(player);
		}

		/// <summary>
		/// OpenNew must run on every panel before UpdatePanels, because Update reads the player
		/// that OpenNew stores.
		/// </summary>
		void RefreshContents()
		{
			rawResearchPoints = ResearchArea.GetRawResearchCapabilities(player);
			foreach (AreaPanel p in areaPanels)
				p.OpenNew(player);

			UpdatePanels();
			AddControls();
		}

		void AddControls()
		{
			SuspendLayout();
			Controls.Clear();
			Controls.Add(closeButton);
			Controls.Add(browseButton);

			for (int i = 0; i < areaPanels.Length; i++)
				Controls.Add(areaPanels[i]);
			ResumeLayout();
		}

		void UpdatePanels()
		{
			// General research is allocated first because the final per-area points are computed
			// from it.
			float[] generalPoints = ResearchArea.AllocateGeneralResearch(player, rawResearchPoints[8]);
			float[] seriesPoints = ResearchArea.CalculateFinalReseachPoints(player, rawResearchPoints, generalPoints);

			// Calculate max total points
			maxAreaPoints = 0;
			for (int i = 0; i < 8; i++)
			{
				float pts = seriesPoints[i] + generalPoints[i];
				if (pts > maxAreaPoints)
					maxAreaPoints = pts;
			}
			// A floor of 20 keeps the bars in proportion when every area is small, and it prevents
			// division by zero in OnPaint.
			if (maxAreaPoints < 20)
				maxAreaPoints = 20;
			for (int i = 0; i < areaPanels.Length; i++)
			{
				AreaPanel ap = areaPanels[i];
				// Each panel receives its own series points as its total, along with its share of
				// the general points.
				ap.Update(seriesPoints[i], generalPoints[i]);
			}
		}
		protected override void OnPreviewKeyPress(object sender, KeyPressEventArgs e)
		{
			base.OnPreviewKeyPress(sender, e);
			// Pressing t closes the dialog with an OK result, as the Close button does.
			if (e.KeyChar == 't')
				this.DialogResult = DialogResult.OK;
		}
	}
}

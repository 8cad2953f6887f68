/*
 * Shows a dialog that lays out facility upgrade trees for one colony, with one group of rows per
 * root facility type and one column per level. CreateBaseSets builds a header group for the root
 * type that produces facilities. It then builds a group for each other root type the colony could
 * build if tech were ignored. From the widest column contents it computes column start offsets,
 * shares that one array with every group, and hands the groups to the scroll panel. Each
 * BuildingLine expands its type into rows of upgrade chains and creates one viewer per entry.
 * PositionControls places those viewers and records the connector and outline geometry that Paint
 * later draws.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using Cydato;
using Cydato.Forms;
using Armada2526.SharedUI;
using Armada2526.CoreTypes;
using Armada2526.CoreGame;

namespace Armada2526.CampaignUI
{
	class BuildingBrowser : DescriptorDialog
	{
		ImageButton closeButton;
		DescriptorScrollPanel scrollPanel;
		CustomVScrollBar scrollBar;

		/// <summary>
		/// Highest ProduceFacilities level found among all facility types; the column arrays in
		/// CreateBaseSets are sized maxLevel + 1 so that levels 0 to maxLevel can each be indexed.
		/// </summary>
		int maxLevel;
		Colony colony;
		/// <summary>
		/// Groups in display order: the header group first, then the other root types in
		/// FacilityType.Types order.
		/// </summary>
		List<BuildingLine> lines = new List<BuildingLine>();

		public BuildingBrowser(Colony c)
			: base("BuildingBrowserDialog")
		{
			colony = c;
			SuspendLayout();

			closeButton = Descriptor.CreateButton("Close");
			closeButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			closeButton.ToolTipText = StringDB.LOC[258];
			closeButton.Location = Descriptor.GetPoint("CloseButtonPos");
			Controls.Add(closeButton);

			Rectangle sbRect = Descriptor.GetArea("ScrollBarArea");
			scrollBar = Descriptor.CreateVScrollBar();
			scrollBar.Height = sbRect.Height;
			scrollBar.Location = sbRect.Location;
			scrollBar.Hide();
			Controls.Add(scrollBar);

			Rectangle area = Descriptor.GetArea("ScrollPanelArea");
			scrollPanel = new DescriptorScrollPanel("BuildingBrowserDialog\\ScrollPanel", scrollBar);
			scrollPanel.Location = area.Location;
			scrollPanel.FixedPositionScrollBar = true;
			Controls.Add(scrollPanel);

			// Must run after scrollPanel is created, because it ends by assigning the panel's item
			// list.
			CreateBaseSets();
			ResumeLayout();
		}

		void CreateBaseSets()
		{
			PanelDescriptor setDescriptor = Descriptor.GetSubPanel("BuildingSet");
			PanelDescriptor baseDescriptor = Descriptor.GetSubPanel("HeaderBuildingSet");

			maxLevel = 0;
			foreach (FacilityType ft in FacilityType.Types)
			{
				if (ft.Level(CapabilityType.ProduceFacilities) > maxLevel)
					maxLevel = ft.Level(CapabilityType.ProduceFacilities);
			}

			BuildingLine bl;

			// The header root is the first type that produces facilities and upgrades from
			// nothing; if none exists, Find yields null and the BuildingLine constructor cannot
			// read it.
			FacilityType baseType = FacilityType.Types.Find(x =>
				x.Has(CapabilityType.ProduceFacilities) && x.Upgrades == null);
			BuildingLine line = new BuildingLine(baseType, baseDescriptor, colony);
			lines.Add(line);

			// Requirements are checked excluding tech, so roots that are blocked only by research
			// still get a group (their viewers are grayed later).
			foreach (FacilityType ft in FacilityType.Types)
			{
				if (ft.Upgrades == null && ft != baseType 
					&& ft.StaticRequirements.Met(colony.Pos, colony.ControllingPlayer) 
					&& ft.ProductionRequirements.MetExcludingTech(colony.Pos, colony.ControllingPlayer))
				{
					bl = new BuildingLine(ft, setDescriptor, colony);
					lines.Add(bl);
				}
			}

			// lineMaxes[level] is the largest number of entries any single row puts in that
			// column, across all groups; only levels below maxLevel are filled, since only they
			// set the start of a following column.
			int[] lineMaxes = new int[maxLevel + 1];
			for (int level = 0; level < maxLevel; level++)
			{
				foreach (BuildingLine blTemp in lines)
				{
					int temp = blTemp.GetMaxNum(level);
					if (temp > lineMaxes[level])
						lineMaxes[level] = temp;
				}
			}

			int itemWidth = setDescriptor.GetValue("ItemWidth");
			int leftMargin = setDescriptor.GetValue("LeftMargin");
			int sepWidth = leftMargin;

			// Worked example: itemWidth 70, leftMargin 10, lineMaxes {2, 1}, maxLevel 2 gives
			// lineStarts {10, 10 + 140 + 20 = 170, 170 + 70 + 20 = 260}.
			int[] lineStarts = new int[maxLevel + 1];
			int left = 0;
			lineStarts[0] = left + leftMargin;
			for (int curLine = 1; curLine <= maxLevel; curLine++)
			{
				int lineWidth = lineMaxes[curLine - 1] * itemWidth;
				lineWidth += leftMargin + sepWidth;
				lineStarts[curLine] = lineStarts[curLine - 1] + lineWidth;
			}

			List<IViewableListItem> itemList = new List<IViewableListItem>();

			foreach (BuildingLine blCor in lines)
			{
				// Every group shares the same array, so columns line up across the whole list; it
				// must be set before PositionControls or Paint index it.
				blCor.levelLeftStarts = lineStarts;
				itemList.Add(blCor);
			}

			scrollPanel.ItemList = itemList;

			return;
		}

		protected override void OnActivated(EventArgs e)
		{
			base.OnActivated(e);

			CenterToParent();
		}

		class BuildingLine : IViewableListItem
		{
			/// <summary>
			/// Connectors and outlines use this fixed icon size, not the descriptor's ItemWidth and
			/// ItemHeight.
			/// </summary>
			const int iconWidth = 64;
			const int iconHeight = 56;

			public FacilityType baseType;
			public int[] levelLeftStarts;

			PanelDescriptor descriptor;
			Colony colony;

			/// <summary>
			/// Each inner list is one row: a chain of types in which each entry is the first
			/// qualifying upgrade of the entry before it.
			/// </summary>
			List<List<FacilityType>> lines = new List<List<FacilityType>>();
			/// <summary>
			/// Viewers in the same row-major order as lines; PositionControls relies on this order
			/// when it takes them by running index.
			/// </summary>
			List<Control> controls = new List<Control>();

			/// <summary>
			/// Consecutive pairs of segment endpoints, relative to the group's top-left; Paint
			/// offsets them by the group's rectangle.
			/// </summary>
			List<Point> conPoints = new List<Point>();
			List<Rectangle> rectList = new List<Rectangle>();
			
			int topMargin;
			int bottomMargin;
			int lineHeight;
			int itemWidth;
			int leftMargin;

			Pen sepPen;
			Pen conPen;
			Pen recPen;

			bool headerSet;

			public BuildingLine(FacilityType ft, PanelDescriptor pd, Colony c)
			{
				baseType = ft;
				descriptor = pd;
				colony = c;
				// A type that produces facilities marks the header group, which draws a title
				// instead of column separators.
				headerSet = ft.Has(CapabilityType.ProduceFacilities);

				topMargin = pd.GetValue("TopMargin");
				bottomMargin = pd.GetValue("BottomMargin");
				itemWidth = pd.GetValue("ItemWidth");
				lineHeight = pd.GetValue("ItemHeight");
				leftMargin = pd.GetValue("LeftMargin");
				sepPen = pd.GetColor("ColumnLineColor").pen;

				conPen = pd.GetColor("ConnectingLineColor").pen;
				recPen = pd.GetColor("OutlineColor").pen;

				List<FacilityType> firstList = new List<FacilityType>();
				lines.Add(firstList);
				firstList.Add(ft);
				// The rows must be complete before CreateControls walks them to build the viewers.
				ExtendLine(firstList);
				CreateControls();
			}

			/// <summary>
			/// Counts, per row, the entries whose display column equals level and returns the
			/// largest count; a row holding two upgrades in the same column gives 2.
			/// </summary>
			public int GetMaxNum(int level)
			{
				int max = 0;

				foreach (List<FacilityType> line in lines)
				{
					int count = 0;
					foreach (FacilityType ft in line)
					{
						if (DisplayCol(ft) == level)
							count++;
					}
					if (count > max)
						max = count;
				}

				return max;
			}

			/// <summary>
			/// Recursively grows a row: the first upgrade (index 0), if it qualifies, extends this
			/// row, and every other qualifying upgrade starts a new row only after this row is
			/// finished. Example: A upgrades to {B, C} and B upgrades to {D, E}; this yields rows
			/// [A, B, D], [E], [C].
			/// </summary>
			void ExtendLine(List<FacilityType> line1)
			{
				FacilityType lastType = line1[line1.Count - 1];
				List<FacilityType> branchedTypes = new List<FacilityType>();
				for (int i = 0; i < lastType.UpgradesTo.Count; i++)
				{
					FacilityType ft = lastType.UpgradesTo[i];
					if (ft.StaticRequirements.Met(colony.Pos, colony.ControllingPlayer) 
						&& ft.ProductionRequirements.MetExcludingTech(colony.Pos, colony.ControllingPlayer))
					{
						if (i == 0)
						{
							line1.Add(ft);
							ExtendLine(line1);
						}
						else
							branchedTypes.Add(ft);
					}
				}

				foreach (FacilityType ft in branchedTypes)
				{
					List<FacilityType> newLine = new List<FacilityType>();
					lines.Add(newLine);
					newLine.Add(ft);
					ExtendLine(newLine);
				}
			}

			void CreateControls()
			{
				foreach (List<FacilityType> listType in lines)
				{
					foreach (FacilityType ft in listType)
					{
						BrowserItemViewer fv = new BrowserItemViewer(ft, colony);
						fv.MouseClick += new MouseEventHandler(fv_MouseClick);
						controls.Add(fv);

						// The viewer is grayed when the full production requirements, including
						// tech, are not met, even though the type passed the check that excludes
						// tech.
						if (!ft.ProductionRequirements.Met(colony.Pos, colony.ControllingPlayer))
							fv.Grayed = true;
					}
				}
			}

			/// <summary>
			/// A right click opens the info dialog for the clicked type; a left click is left to
			/// the viewer.
			/// </summary>
			void fv_MouseClick(object sender, MouseEventArgs e)
			{
				if (e.Button == MouseButtons.Right)
				{
					FacilityViewer fv = sender as FacilityViewer;
					BuildingInfoDialog.Show(fv.FacType, colony);
				}
			}

			/// <summary>
			/// Walks each row from its first entry and follows the qualifying index-0 upgrade, the
			/// same rule ExtendLine uses, so the walk visits exactly that row's entries. Along the
			/// way it records one outline per entry plus horizontal connectors to the next entry
			/// and elbow connectors down to branch rows.
			/// </summary>
			void CreateConnectingLines()
			{
				for (int i = 0; i < lines.Count; i++)
				{
					FacilityType ft = lines[i][0];
					int index = DisplayCol(ft);
					int left = levelLeftStarts[index] + leftMargin;
					int top = i * lineHeight + topMargin;

					while (ft != null)
					{
						int maxLine = 0;
						FacilityType next = null;
						for (int j = 0; j < ft.UpgradesTo.Count; j++)
						{
							FacilityType ug = ft.UpgradesTo[j];
							if (ug.StaticRequirements.Met(colony.Pos, colony.ControllingPlayer)
								 && ug.ProductionRequirements.MetExcludingTech(colony.Pos, colony.ControllingPlayer))
							{
								int toLeft = levelLeftStarts[DisplayCol(ug)] + leftMargin;
								// When the next entry stays in the same column, it sits one
								// itemWidth to the right (see PositionControls), so the connector
								// must end there.
								if (DisplayCol(ug) == DisplayCol(ft))
									toLeft += itemWidth;

								if (j == 0)
								{
									Point p1 = new Point(left + iconWidth, top + iconHeight / 2);
									Point p2 = new Point(toLeft - 1, top + iconHeight / 2);
									conPoints.Add(p1);
									conPoints.Add(p2);
									maxLine = toLeft;
									next = ug;
								}
								else
								{
									// A branch always begins its own row (ExtendLine), so its row
									// index is found by matching the first entry of each row.
									int belowIndex = lines.FindIndex(ln => ln[0] == ug);
									int startTop = belowIndex * lineHeight + topMargin;
									Point p1 = new Point(left + iconWidth / 2, top + iconHeight);
									Point p2 = new Point(p1.X, startTop + iconHeight / 2);
									conPoints.Add(p1);
									conPoints.Add(p2);
									Point p3 = new Point(toLeft - 1, p2.Y);
									// p2 is added twice because Paint draws consecutive pairs, and
									// the vertical and horizontal parts of the elbow are separate
									// segments.
									conPoints.Add(p2);
									conPoints.Add(p3);
								}
							}
						}

						Rectangle r = new Rectangle(left, top, iconWidth, iconHeight);
						rectList.Add(r);
						// maxLine holds the next entry's left edge, or 0 when there is none; in
						// that case next is null and the loop ends.
						left = maxLine;
						ft = next;
					}
				}
			}

			/// <summary>
			/// Column for a type: its ProduceFacilities level, or its ProductionLevel when that
			/// capability level is -1.
			/// </summary>
			int DisplayCol(FacilityType ft)
			{
				int col = ft.Level(CapabilityType.ProduceFacilities);
				if (col == -1)
					col = ft.ProductionLevel;
				return col;
			}

			#region IViewableListItem Members

			public int Height
			{
				get
				{
					// One lineHeight per row plus both margins; for example, 3 rows of 60 with
					// margins 8 and 12 gives 200.
					int h = topMargin + bottomMargin + (lineHeight * lines.Count);
					return h;
				}
			}

			public IEnumerable<Control> Controls
			{
				get
				{
					return controls;
				}
			}

			/// <summary>
			/// Places viewers row by row: X jumps to the column start whenever the display column
			/// changes and otherwise advances by itemWidth, while Y advances by lineHeight per row.
			/// It then fills the connector and outline lists that Paint uses.
			/// </summary>
			public void PositionControls(Rectangle r)
			{
				int n = 0;
				Point start = new Point(0, topMargin);
				start.Offset(r.Location);

				foreach (List<FacilityType> lft in lines)
				{
					int lastType = -1;
					foreach (FacilityType ft in lft)
					{
						if (DisplayCol(ft) != lastType)
						{
							start.X = levelLeftStarts[DisplayCol(ft)] + leftMargin;
							lastType = DisplayCol(ft);
						}
						Control c = controls[n++];
						c.Location = start;

						start.X += itemWidth;
					}
					start.Y += lineHeight;
				}

				CreateConnectingLines();
			}

			public void Paint(Graphics g, Rectangle r)
			{
				descriptor.DrawBackground(g, r);

				if (!headerSet)
				{
					// Separators are drawn at each column start except the first, for non-header
					// groups only.
					for (int i = 1; i < levelLeftStarts.Length; i++)
					{
						Point p1 = new Point(levelLeftStarts[i], r.Y);
						Point p2 = new Point(p1.X, r.Bottom);
						g.DrawLine(sepPen, p1, p2);
					}
				}

				for (int j = 0; j < conPoints.Count; j += 2)
				{
					Point p1 = conPoints[j];
					Point p2 = conPoints[j + 1];
					p1.Offset(r.Location);
					p2.Offset(r.Location);
					g.DrawLine(conPen, p1, p2);
				}

				foreach (Rectangle rr in rectList)
				{
					Rectangle outline = rr;
					outline.Offset(r.Location);
					g.DrawRectangle(recPen, outline);
				}

				if (headerSet)
				{
					CommonUI.TextStyle style = descriptor.GetTextStyle("TextStyle");
					Point titlePos = descriptor.GetPoint("TextPos");
					titlePos.Offset(r.Location);
					g.DrawString(StringDB.LOC[1673], style.font, style.brush, titlePos);
				}
			}
			#endregion
		}

		class BrowserItemViewer : FacilityViewer
		{
			/// <summary>
			/// The colony's cost for this type, taken once when the viewer is created.
			/// </summary>
			int price;

			public BrowserItemViewer(FacilityType ft, Colony c)
				: base(ft, null, c)
			{
				price = c.CostToProduce(ft);
			}

			public override string ToolTipText
			{
				get
				{
					FacilityType ft = FacType;
					string name = ft.Name;

					// ColorPrice receives both the colony's price and the type's base construction
					// cost; the population part is added only when it is non-zero.
					string productionLine =
					StringDB.LOC[547] + ProductionItemPanel.ColorPrice(price, ft.ConstructionCost) + "</B>" + StringDB.LOC[548] + ft.ConstructionTime + "</B>" + StringDB.LOC[549] + Colony.Upkeep(ft) + "</B>";

					if (ft.ConstructionPopulation != 0)
						productionLine = productionLine + StringDB.LOC[550] + ft.ConstructionPopulation + "</B>";

					string toolTip = productionLine;
					toolTip += "\n" + ft.SpecialAbilitiesToolTip(Colony, false);
					toolTip += "\n" + ft.Description;

					string tt;
					// When production requirements fail, Evaluate supplies the explanation text
					// that is appended.
					if (!ft.ProductionRequirements.Evaluate(Colony.Pos, Colony.ControllingPlayer, out tt))
						toolTip += "\n<HS><HS>" + tt;

					string clickStatement = StringDB.LOC[1675];

					return CommonUI.FormatToolTip(name, toolTip, clickStatement);
				}
				// Assignments are ignored; the text is always rebuilt from the facility type and
				// colony.
				set
				{
				}
			}
		}

	}
}

/*
 * Shows one colony in the campaign screen, either to the player who owns it or to a player who can
 * see it directly or only through a stored ColonyObservation. OpenForColony sets the shared state
 * (colony, observation, ownerView, directView). It then rebuilds the child viewers for facilities,
 * defences, ground units and ships, lays them out and chooses one of three display modes. Normal
 * mode shows the production summary, automanage and tax controls; Production mode shows the queue
 * of the selected facility; ForeignView shows the owner and covert agent controls. Most click
 * handlers change game state locally, record a matching Order, and then rebuild the affected
 * controls, tooltip areas and paint.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using Armada2526.Campaign;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.HelpAndAdvice;
using Armada2526.SharedUI;

using Cydato;
using Cydato.Forms;

namespace Armada2526.CampaignUI
{
	/// <summary>
	/// Campaign tab for a single colony. Child controls are swapped in and out as the mode changes,
	/// and OnPaint draws everything that is not a child control from the panel descriptor.
	/// </summary>
	internal class OwnerColonyPanel : CampaignTabBase
	{
		#region Constants

		/// <summary>
		/// The facility area is a 4 by 4 grid. Slot index n maps to row n / 4 and column n % 4, so
		/// slot 13 is row 3, column 1. The bottom row (slots 12 to 15) is filled first by
		/// facilities that have a production queue.
		/// </summary>
		private const int FacilitySlots = 16;
		/// <summary>
		/// Column count used by every index-to-position conversion for the facility grid:
		/// LayoutFacilities, DrawFacilitySlots and SlotIndexToRect.
		/// </summary>
		private const int FacilityCols = 4;
		// the items for the slots are stored in an array
		// and arranged into the slots later to make a layout
		// method easier to write
		private object[] slots;

		/// <summary>
		/// Eight cells (2 columns by 4 rows) are visible at once. The same value is the scroll bar
		/// maximum and the threshold above which the defence and ground scroll bar is shown.
		/// </summary>
		private const int DefenceSlots = 8; // per page
		private const int DefenceCols = 2;
		/// <summary>
		/// Only viewers whose scrolled row falls in the range 0 to DefenceRows - 1 are shown; all
		/// others are hidden.
		/// </summary>
		private const int DefenceRows = 4;

		#endregion

		#region Instance Variables

		/// <summary>
		/// The colony being shown. It is replaced on every OpenForColony, and all child controls
		/// are rebuilt from it.
		/// </summary>
		private Colony colony;
		/// <summary>
		/// Null when the player sees the colony directly. Otherwise the population, owner,
		/// facilities, defences and ground units are read from this snapshot instead of the live
		/// colony.
		/// </summary>
		private ColonyObservation observation;
		/// <summary>
		/// True when the UI player controls the colony. Only then do the Normal and Production
		/// modes, the rename button and population policy clicks apply.
		/// </summary>
		private bool ownerView; // is showing a colony the player owns
		/// <summary>
		/// Set from observation == null in OpenForColony. Income, growth, infection, population
		/// status and ship numbers are drawn only when this is true.
		/// </summary>
		private bool directView; // does the player have direct visibility (colony is in the same square as one of their ships)

		// The building slots and def/ground scrollbar.
		private List<FacilityViewer> facilityViewers = new List<FacilityViewer>(FacilitySlots);
		/// <summary>
		/// Capacities are initial sizes only. The lists are cleared and refilled each time the
		/// viewers are recreated.
		/// </summary>
		private List<DefenceViewer> defenceViewers = new List<DefenceViewer>(DefenceType.Types.Count);
		private List<GroundUnitViewer> groundUnitViewers = new List<GroundUnitViewer>(GroundUnitType.Types.Count);
		/// <summary>
		/// Also the size of one grid cell, so slot positions are multiples of it. For example, slot
		/// 5 sits at (64, 56) from FacilityAreaPos.
		/// </summary>
		private Size facilityIconSize = new Size(64, 56);
		private Size defenceIconSize = new Size(64, 56);
		/// <summary>
		/// Ship icons occupy the top of each FirstShipArea cell; the count text is drawn in the
		/// rest of the cell below the icon.
		/// </summary>
		private Size shipIconSize = new Size(32, 32);
		/// <summary>
		/// Its Value is subtracted from the row index in LayoutDefenceAndGround, so scrolling moves
		/// both defence and ground unit viewers.
		/// </summary>
		private CustomVScrollBar defGroundScrollBar; // scrolls through the defences and ground units

		// other panel controls
		private ImageButton loadButton;
		private ImageButton unLoadButton;
		private ImageButton deleteButton;
		private ImageButton deleteButton2;
		private ImageButton renameButton;
		private ImageButton clearRallyButton;
		private ImageButton buildingBrowserButton;
		private ImageButton addSpyButton;
		private ImageButton removeSpyButton;
		private ImageButton landCovertUnitButton;
		private ImageButton removeCovertUnitButton;
		/// <summary>
		/// Built once by CreateNormalModeControls when empty, then removed and re-added as the mode
		/// switches, so the same button instances survive across colonies.
		/// </summary>
		private List<Control> normalModeControls = new List<Control>();
		/// <summary>
		/// Rebuilt in part on each SetProductionMode: a new queue viewer replaces the previous one
		/// for the newly selected facility.
		/// </summary>
		private List<Control> productionModeControls = new List<Control>();
		private Bitmap moneyBM;
		private Bitmap freeSlotBM;
		private Bitmap blockedSlotBM;
		private Bitmap otherShipsBM;
		private Bitmap amDefencesBM;
		private Bitmap amGroundBM;
		private Bitmap amShipBM;
		private Bitmap amFacilitysBM;
		private ImageButton AMStrategyButton;
		private Bitmap spyIconBM;
		private Bitmap nanoSpyIconBM;

		private ImageTickBox AMEnableButton;
		private ImageTickBox AMShipButton;
		private ImageTickBox AMDefenceButton;
		private ImageTickBox AMGroundButton;
		private ImageTickBox AMFacilityButton;
		private CustomVScrollBar taxScrollBar;
		private ProductionQueueViewer prodQueueViewer;
		private ProductionItemPanel productionItemPanel;

		// ship quantities for the ship icons at the top right of the colony view
		List<int> shipNumbers;
		/// <summary>
		/// Set by CreateShipControls when ships remain beyond the individually shown types; the
		/// extra count is then the last entry in shipNumbers.
		/// </summary>
		bool drawOtherShipsIcon;

		// current display mode
		private enum DisplayMode { Normal, Production, ForeignView, }

		// state stuff
		private FacilityViewer selectedFV;
		/// <summary>
		/// After any click handler runs, at most one of selectedFV, selectedDefence and
		/// selectedGroundUnit is non-null. deleteButton_Click relies on this to decide what to
		/// delete.
		/// </summary>
		private DefenceViewer selectedDefence;
		private GroundUnitViewer selectedGroundUnit;
		/// <summary>
		/// Normal and Production apply only to owned colonies; ForeignView is set for every other
		/// colony and is not left until the panel is reopened.
		/// </summary>
		DisplayMode currentMode;
		/// <summary>
		/// Guard read by taxScrollBar_Scroll so that a programmatic change of the scroll bar value
		/// does not issue a tax order.
		/// </summary>
		private bool ignoreTaxScroll;

		// current production area for owned colonies plus production switching stuff
		private ProductionQueueItem[] productionSummaryItems;
		/// <summary>
		/// Eight rectangles in a horizontal row, paired index by index with productionSummaryItems.
		/// They are used for drawing, tooltips and right-click lookup.
		/// </summary>
		private Rectangle[] productionSummaryAreas;

		#endregion

		#region Population Policies

		/// <summary>
		/// A box with a filled background, a title band across the top, and an icon area below it.
		/// All three rectangles are derived from Bounds, BorderWidth, the margins and TitleHeight.
		/// </summary>
		protected class IconBox : IAutoToolTip
		{
			Rectangle _bounds;

			string _toolTipText;

			int _titleHeight = 22;
			int _borderWidth = 1;

			Brush _backBrush = CommonUI.IconBoxBackground.brush;
			Brush _titleBrush = CommonUI.IconBoxTitleBackground.brush;
			Pen _borderPen = CommonUI.IconBoxBorder.pen;

			/// <summary>
			/// Corner cut sizes in the order top-left, top-right, bottom-right, bottom-left.
			/// CornerCuts returns this same array, so changes through it or SetCornerCuts affect
			/// later Draw calls.
			/// </summary>
			int[] _cornerCuts = { 4, 8, 2, 2 };

			int _titleMargin = 1;
			int _iconMargin = 1;

			public IconBox()
			{
			}

			public Rectangle Bounds
			{
				get		{  return _bounds; }
				set		{  _bounds = value; }
			}

			public int TitleHeight
			{
				get		{  return _titleHeight; }
				set		{  _titleHeight = value; }
			}

			public int BorderWidth
			{
				get		{  return _borderWidth; }
				set		{  _borderWidth = value; }
			}

			public Brush BackBrush
			{
				get		{  return _backBrush; }
				set		{  _backBrush = value; }
			}

			public Brush TitleBrush
			{
				get		{  return _titleBrush; }
				set		{  _titleBrush = value; }
			}

			public Pen BorderPen
			{
				get		{  return _borderPen; }
				set		{  _borderPen = value; }
			}

			public int[] CornerCuts
			{
				get		{  return _cornerCuts; }
			}

			public int TitleMargin
			{
				get		{  return _titleMargin; }
				set		{  _titleMargin = value; }
			}

			public int IconMargin
			{
				get		{  return _iconMargin; }
				set		{  _iconMargin = value; }
			}

			/// <summary>
			/// Title area inside the border and margin. For Bounds (0,0,100,80) with border 1,
			/// margin 1 and title height 22, the result is X 2, Y 2, Width 96, Height 22 - 2 - 2 =
			/// 18.
			/// </summary>
			public Rectangle TitleRectangle
			{
				get
				{
					Rectangle r = _bounds;
					r.X += BorderWidth + TitleMargin;
					r.Width -= BorderWidth * 2 + TitleMargin * 2;
					r.Y += BorderWidth + TitleMargin;
					r.Height = TitleHeight - BorderWidth * 2 - TitleMargin * 2;
					return r;
				}
			}

			/// <summary>
			/// Same arithmetic as TitleRectangle, in floating point, for text drawing calls that
			/// take a RectangleF.
			/// </summary>
			public RectangleF TitleRectangleF
			{
				get
				{
					RectangleF r = new RectangleF(_bounds.X, _bounds.Y, _bounds.Width, _bounds.Height);
					r.X += BorderWidth + TitleMargin;
					r.Width -= BorderWidth * 2 + TitleMargin * 2;
					r.Y += BorderWidth + TitleMargin;
					r.Height = TitleHeight - BorderWidth * 2 - TitleMargin * 2;
					return r;
				}
			}

			/// <summary>
			/// Area below the title. For Bounds (0,0,100,80) with border 1, icon margin 1 and title
			/// height 22, the result is X 2, Width 96, Y 1 + 22 + 1 = 24, Height 80 - (2 + 22 + 2)
			/// = 54.
			/// </summary>
			public Rectangle IconRectangle
			{
				get
				{
					Rectangle r = _bounds;
					r.X += BorderWidth + IconMargin;
					r.Width -= BorderWidth * 2 + IconMargin * 2;
					r.Y += BorderWidth + TitleHeight + IconMargin;
					r.Height -= BorderWidth * 2 + TitleHeight + IconMargin * 2;
					return r;
				}
			}

			public string ToolTipText
			{
				get		{  return _toolTipText; }
				set		{  _toolTipText = value; }
			}

			/// <summary>
			/// Fills the whole clipped shape first, then paints the title band over it. The outline
			/// is drawn only when BorderWidth is exactly 1.
			/// </summary>
			public void Draw(Graphics g)
			{
				Point[] p = UIHelper.CreateClippedCornerPoints(_bounds, _cornerCuts[0], _cornerCuts[1], _cornerCuts[2], _cornerCuts[3]);
				g.FillPolygon(_backBrush, p);
				Rectangle r = _bounds;
				r.Height = TitleHeight + BorderWidth;
				// The title band is TitleHeight + BorderWidth tall and has no bottom cuts, so its
				// lower edge is straight where it meets the body.
				Point[] p2 = UIHelper.CreateClippedCornerPoints(r, _cornerCuts[0], _cornerCuts[1], 0, 0);
				g.FillPolygon(_titleBrush, p2);

				if (BorderWidth == 1)
				{
					g.DrawLines(_borderPen, p);
					// DrawLines does not close the shape, so the last segment from p[7] back to
					// p[0] is drawn separately. This indexing needs the corner point array to hold
					// at least eight points.
					g.DrawLine(_borderPen, p[7], p[0]);
				}
			}

			/// <summary>
			/// Writes into the existing array, so a caller holding the array from CornerCuts sees
			/// the new values.
			/// </summary>
			public void SetCornerCuts(int tl, int tr, int br, int bl)
			{
				_cornerCuts[0] = tl;
				_cornerCuts[1] = tr;
				_cornerCuts[2] = br;
				_cornerCuts[3] = bl;
			}
		}

		#endregion
		
		/// <summary>
		/// The ctor runs once per panel. Later calls to OpenForColony reuse the controls and
		/// bitmaps created here.
		/// </summary>
		public OwnerColonyPanel() : base("OwnerColonyTab")
		{
			Text = StringDB.LOC[473]; // "Colony";

			// Must be set before CreateStandardUIItems, which copies this text into both delete
			// buttons' tooltips. The field is static, so every construction writes it again.
			DisabledDeleteButtonText = StringDB.LOC[531]; // "Select a building/defence/unit to enable this."

			// Creates the scroll bar, delete, rename and building browser controls that
			// OpenForColony and SetProductionMode add to Controls later.
			CreateStandardUIItems();

			// Icons are loaded once here and reused on every repaint and for every colony.
			moneyBM = Armada.imageManager.LoadFile("@MoneyIcon_Frame0");
			freeSlotBM = Armada.imageManager.LoadFile("@FreeProductionSlot");
			blockedSlotBM = Armada.imageManager.LoadFile("@BlockedProductionSlot");
			otherShipsBM = Armada.imageManager.LoadFile("@OtherShipTypes");
			amDefencesBM = Armada.imageManager.LoadFile("@AMDefences");
			amGroundBM = Armada.imageManager.LoadFile("@AMGround");
			amShipBM = Armada.imageManager.LoadFile("@AMShip");
			amFacilitysBM = Armada.imageManager.LoadFile("@AMFacility");
			spyIconBM = Armada.imageManager.LoadFile("@SpyIcon");
			nanoSpyIconBM = Armada.imageManager.LoadFile("@NanoSpyIcon");

			// Allocates the summary arrays that FillProductionSummaryItems writes into, so it must
			// run before the first SetNormalMode.
			CreateProductionSummaryAreas();
		}

		/// <summary>
		/// Opens this panel for the given colony. The player MUST have some form of visibility
		/// of the colony that qualifies for opening, including observing the colony through a covert
		/// operations unit (eg, spies). This means the colony may or may not be owned by the calling
		/// player.
		/// </summary>
		public void OpenForColony(Colony c, ColonyObservation obs)
		{
			// Reset the tooltip state that was left from the previously shown colony.
			InitToolTips();

			SuspendLayout();

			colony = c;
			observation = obs;
			// Ownership is judged against the player using the UI, not against any stored
			// observer.
			ownerView = (c.ControllingPlayer == Game.UIPlayer);
			directView = observation == null;

			// set initial state things for reopening this panel
			selectedFV = null;
			selectedDefence = null;
			selectedGroundUnit = null;

			// clear the existing controls as they might still be here from the last colony that was viewed
			Controls.Clear();

			// initialize the def/ground scrollbar
			defGroundScrollBar.Maximum = DefenceSlots;
			defGroundScrollBar.LargeChange = DefenceSlots / 2;
			defGroundScrollBar.SmallChange = 1;
			defGroundScrollBar.Value = 0;
			int n = colony.Defences.NumTypes + colony.GroundUnits.NumTypes;
			defGroundScrollBar.Visible = (n > DefenceSlots);

			Controls.Add(defGroundScrollBar);

			// deletion stuff
			deleteButton.Enabled = false;
			deleteButton2.Enabled = false;
			// Owners get both delete buttons and rename. A non-owner gets the facility delete
			// button only if the UI player owns at least one facility inside this colony.
			if (ownerView)
			{
				Controls.Add(deleteButton);
				Controls.Add(deleteButton2);
				Controls.Add(renameButton);
			}
			else
			{
				if (colony.Facilities.Exists(delegate(Facility f) { return f.Owner == Game.UIPlayer; }))
				{
					Controls.Add(deleteButton);
				}
			}

			// create the controls based on the view the player has and add them to the panel
			AddStandardControls(ownerView);
			CreateFacilityControls();
			CreateDefenceAndGroundControls();
			CreateShipControls();

			// layout the facilities, defences and ground units
			LayoutFacilities();
			// Uses the scroll bar value that was reset to zero above.
			LayoutDefenceAndGround();

			if (ownerView)
			{
				// set panel to normal mode
				SetNormalMode();

				// update the ui control variables
				UpdateAutomanageControls();
				// Runs after SetNormalMode because the tax scroll bar is created there. Passing
				// true keeps the value change from issuing a tax order.
				SetTaxScrollBarValue(true);
			}
			else
			{
				// Foreign view replaces the normal and production controls with covert agent
				// buttons and their tooltip areas.
				SetForeignViewMode();
			}

			// setup the tooltips and things
			CreateSubAreas();

			// Layout was suspended while the controls were added so it runs once here.
			ResumeLayout();

			// force a full repaint
			Invalidate();
		}

		#region Event handlers

		/// <summary>
		/// Opens the building browser for this colony as a modal dialog. Any exception raised while
		/// showing it is caught and ignored, so the panel stays usable.
		/// </summary>
		private void buildingBrowserButton_Click(object sender, EventArgs e)
		{
			try
			{
				BuildingBrowser dlg = new BuildingBrowser(colony);
				dlg.ShowDialog();
				dlg.Close();
			}
			catch
			{
			}
		}

		/// <summary>
		/// Handles facility viewer clicks. A single left click toggles selection of that viewer; a
		/// right click opens building information for its type.
		/// </summary>
		private void fv_MouseClick(object sender, MouseEventArgs e)
		{
			// handle left mouse clicks
			if (e.Button == MouseButtons.Left && e.Clicks == 1)
			{
				// select/deselect stuff
				DisplayMode oldMode = currentMode;

				// Only one kind of item can be selected, so any defence or ground unit selection
				// is dropped first.
				selectedGroundUnit = null;
				selectedDefence = null;
				DeselectAllExcept(sender);
				FacilityViewer fv = sender as FacilityViewer;
				// Clicking the currently selected viewer again is treated as deselection.
				if (fv != selectedFV) // selected
				{
					if (ownerView)
					{
						// Assign population if unassigned
						if (!fv.Facility.PopulationAssigned)
						{
							colony.AssignPopulation(fv.Facility);
							Order.AddAssignPopulationOrder(colony.ControllingPlayer, fv.Facility);
						}

						// Open Production Screen if has Production Queue
						if (fv.Facility.ProductionQueue != null)
						{
							currentMode = DisplayMode.Production;
						}
						else
						{
							currentMode = DisplayMode.Normal;
						}
					}
					selectedFV = fv;
				}
				else // unselecting
				{
					selectedFV = null;
					if (ownerView)
					{
						currentMode = DisplayMode.Normal;
					}
				}
				// If the mode stays Production but a different facility was picked,
				// SetProductionMode runs again to build a queue viewer for the new facility.
				if (currentMode != oldMode)
				{
					ChangeMode(currentMode);
				}
				else if (currentMode == DisplayMode.Production)
				{
					SetProductionMode();
				}

				// delete button
				deleteButton.Enabled = selectedFV != null && CanRemoveBuilding(selectedFV.Facility);
				if (deleteButton.Enabled)
				{
					deleteButton.ToolTipText = StringDB.LOC[474];
				}
				else
				{
					deleteButton.ToolTipText = DisabledDeleteButtonText;
				}
				// The defence delete button is cleared because facility and defence selection
				// exclude each other.
				deleteButton2.Enabled = false;
				deleteButton2.ToolTipText = DisabledDeleteButtonText;

				// repaint the panel
				InvalidateWholePanel();

				// Tutorial
				if (currentMode == DisplayMode.Production)
				{
					// Production mode is reached here only through a selection, so selectedFV is
					// non-null at this point.
					Advisor.ProductionBuildingSelected(selectedFV.Facility);
				}
			}
				// handle right clicks
			else if (e.Button == MouseButtons.Right)
			{
				// Uses FacType so the info dialog works from the viewer's type.
				FacilityViewer fv = sender as FacilityViewer;
				BuildingInfoDialog.Show(fv.FacType, colony);
			}
		}

		/// <summary>
		/// Returns whether the UI player may demolish this facility. A facility with the
		/// ProduceFacilities capability is kept unless another facility in the colony has at least
		/// the same level. For example, if the only level 2 producer sits beside level 1 producers,
		/// it cannot be removed. Otherwise removal is allowed if the UI player owns the facility or
		/// owns the colony.
		/// </summary>
		private bool CanRemoveBuilding(Facility facility)
		{
			if (facility.FacilityType.Has(CapabilityType.ProduceFacilities))
			{
				int fl = facility.FacilityType.Level(CapabilityType.ProduceFacilities);
				if (!facility.Colony.Facilities.Exists(delegate(Facility x) { return x.FacilityType.Level(CapabilityType.ProduceFacilities) >= fl && x != facility; }))
				{
					return false;
				}
			}
			if (facility.Owner == Game.UIPlayer)
			{
				return true;
			}
			if (ownerView)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Handles defence and ground unit viewer clicks, which are wired up only in owner view. A
		/// left click toggles selection; a right click opens the ship viewer for the unit's item.
		/// </summary>
		private void dguv_MouseClick(object sender, MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Left && e.Clicks == 1)
			{
				// Select/deselect stuff
				selectedFV = null;
				DeselectAllExcept(sender);
				if (sender is DefenceViewer)
				{
					DefenceViewer dv = sender as DefenceViewer;
					if (dv != selectedDefence) // selected
					{
						selectedDefence = dv;
					}
					else // deselected
					{
						// On deselection the viewer's Selected flag is cleared explicitly, because
						// DeselectAllExcept skips the sender.
						selectedDefence.Selected = false;
						selectedDefence = null;
					}

					selectedGroundUnit = null;
				}
				else if (sender is GroundUnitViewer)
				{
					GroundUnitViewer gv = sender as GroundUnitViewer;
					if (gv != selectedGroundUnit) // selected
					{
						selectedGroundUnit = gv;
					}
					else // deselected
					{
						selectedGroundUnit.Selected = false;
						selectedGroundUnit = null;
					}

					selectedDefence = null;
				}

				// delete button
				deleteButton2.Enabled = selectedDefence != null || selectedGroundUnit != null;
				if (deleteButton2.Enabled)
				{
					deleteButton2.ToolTipText = StringDB.LOC[475];
				}
				else
				{
					deleteButton2.ToolTipText = DisabledDeleteButtonText;
				}
				deleteButton.Enabled = false;
				deleteButton.ToolTipText = DisabledDeleteButtonText;

				// return to normal mode
				if (currentMode != DisplayMode.Normal)
				{
					ChangeMode(DisplayMode.Normal);
				}
			}
			else if (e.Button == MouseButtons.Right)
			{
				// show the ship panel
				ShipViewerPanel.Show((sender as MilitaryItemViewer).Item as MilitaryProductionItem, colony, colony.ControllingPlayer.Capabilities);
			}
		}

		/// <summary>
		/// Uses the shared unload dialog from the main game panel. After the modal dialog closes,
		/// facility population is rechecked and the whole colony panel is refreshed, since
		/// unloading can change population.
		/// </summary>
		private void unLoadButton_Click(object sender, EventArgs e)
		{
			ShipUnloadingPanel dlg = Game.MainGamePanel.shipUnloadPanel;
			dlg.UnloadShips(Game.UIPlayer, colony.Pos);
			dlg.ShowDialog();
			colony.CheckPopulationForFacilities();
			Game.MainGamePanel.campaignTab.RefreshOwnerColonyPanel();
		}

		/// <summary>
		/// Same flow as unloading, using the shared load dialog for the UI player's ships at this
		/// colony's position.
		/// </summary>
		private void loadButton_Click(object sender, EventArgs e)
		{
			ShipLoadingPanel dlg = Game.MainGamePanel.shipLoadPanel;
			dlg.LoadShips(Game.UIPlayer, colony.Pos);
			dlg.ShowDialog();
			colony.CheckPopulationForFacilities();
			Game.MainGamePanel.campaignTab.RefreshOwnerColonyPanel();
		}

		/// <summary>
		/// Clears the rally point locally, disables the button because there is nothing left to
		/// clear, and records the order.
		/// </summary>
		private void ClearRallyButton_Click(object sender, EventArgs e)
		{
			colony.RallyPoint = null;
			clearRallyButton.Enabled = false;
			Order.AddClearRallyPoint(colony);
		}

		/// <summary>
		/// A left click on an enabled item appends it to the displayed queue. A right click shows
		/// information for a facility type or a military item.
		/// </summary>
		private void productionItemPanel_MouseClick(object sender, MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Left)
			{
				// see if we bought something
				int money = Game.UIPlayer.Money;

				// get the item that was clicked
				ProductionItemPanel.ProductionPanelItem ppi = productionItemPanel.GetItemAtPoint(e.Location);

				// if its empty or insufficient money then don't buy it
				if (ppi != null && ppi.enabled)
				{
					// add it to the production queue
					Advisor.ProductionItemQueued(prodQueueViewer.Queue.Facility, ppi.item);
					prodQueueViewer.Queue.Add(ppi.item);
					prodQueueViewer.Invalidate();

					// add an order for the item being queued
					Order.AddQueueForProductionOrder(colony, prodQueueViewer.Queue.UniqueID, ppi.item);

					// Re-initialises the item panel for the changed queue so each item's enabled
					// state is recomputed.
					productionItemPanel.InitForQueue(prodQueueViewer, true);

					if (Game.UIPlayer.Money != money)
					{
						InvalidateMoneyArea();
						Game.MainGamePanel.RedrawMoney();
					}

					// recreate subareas if the item was a facility
					if (ppi.item.ConstructionPopulation > 0)
					{
						CreateSubAreas();
						Invalidate();
					}
				}
			}
			else if (e.Button == MouseButtons.Right)
			{
				// get the item that was clicked
				ProductionItemPanel.ProductionPanelItem ppi = productionItemPanel.GetItemAtPoint(e.Location);

				if (ppi != null)
				{
					if (ppi.item is FacilityType)
					{
						BuildingInfoDialog.Show(ppi.item as FacilityType, colony);
					}
					else if (ppi.item is MilitaryProductionItem)
					{
						ShipViewerPanel.Show(ppi.item as MilitaryProductionItem, colony, colony.ControllingPlayer.Capabilities);
					}
				}
			}
		}

		/// <summary>
		/// After a right button press in the queue viewer, the item panel, money display, tooltip
		/// areas and panel are refreshed to match the queue's current state.
		/// </summary>
		private void prodQueueViewer_MouseDown(object sender, MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Right)
			{
				productionItemPanel.InitForQueue(prodQueueViewer, true);
				productionItemPanel.Invalidate();
				InvalidateMoneyArea();
				Game.MainGamePanel.RedrawMoney();
				CreateSubAreas();
				Invalidate();
			}
		}

		/// <summary>
		/// A drop in the queue viewer can reorder items, so the panel and its two child viewers are
		/// repainted and the money display redrawn.
		/// </summary>
		private void prodQueueViewer_DragDrop(object sender, DragEventArgs e)
		{
			InvalidateWholePanel();
			Game.MainGamePanel.RedrawMoney();
		}

		/// <summary>
		/// Shared by both delete buttons. What is deleted depends on which of selectedFV,
		/// selectedDefence and selectedGroundUnit is set, checked in that order.
		/// </summary>
		private void deleteButton_Click(object sender, EventArgs e)
		{
			// a facility has been selected for deletion
			if (selectedFV != null)
			{
				Facility f = selectedFV.Facility;
				bool delete;
				// Unowned facilities, facilities owned by the colony owner and facilities owned by
				// the UI player all use the same demolition prompt.
				if (f.Owner == null || f.Owner == colony.ControllingPlayer)
				{
					delete = ConfirmationDialog.Show(StringDB.LOC[476], StringDB.LOC[477] + f.FacilityType.Name + StringDB.LOC[478]); // "Demolition", "Are you sure you wish to demolish the " + f.FacilityType.Name + ".");
				}
				else if (f.Owner == Game.UIPlayer)
				{
					delete = ConfirmationDialog.Show(StringDB.LOC[476], StringDB.LOC[477] + f.FacilityType.Name + StringDB.LOC[478]); // "Demolition", "Are you sure you wish to demolish the " + f.FacilityType.Name + ".");
				}
				else
				{
					string msg;
					// For a facility owned by a third player, the prompt names that player, and
					// its wording depends on whether they are at war with the colony owner.
					if (Game.Diplomacy.AtWar(f.Owner, colony.ControllingPlayer))
					{
						msg = string.Format(StringDB.LOC[479], f.Owner.ShortName); // "After we take this colony, are you sure you wish to demolish this facility for the " + f.Owner.ShortName + " people.";
					}
					else
					{
						msg = string.Format(StringDB.LOC[480], f.Owner.ShortName); // "Are you sure you wish to demolish this facility for the " + f.Owner.ShortName + " people.";
					}
					delete = ConfirmationDialog.Show(StringDB.LOC[476], msg); // "Demolition", msg);
				}

				if (delete)
				{
					// remove the facility
					Order.AddRemoveBuildingOrder(Game.UIPlayer, f);
					colony.RemoveFacility(f, false);

					FacilitiesChanged();

					if (ownerView)
					{
						// The selected facility no longer exists, so an owner's panel returns to
						// Normal mode instead of showing its queue.
						SetNormalMode();
					}

					// recalc routes
					if (f.HasCapability(CapabilityType.DomesticImport) || f.HasCapability(CapabilityType.Export) || f.HasCapability(CapabilityType.TradeMission))
					{
						Trade.RecalcDirtyRoutes();
						Game.MainGamePanel.sMapViewer.UpdateTradeRoutes();
					}
				}
			}
				// a defence has been selected for deletion
			else if (selectedDefence != null)
			{
				// Removes a single unit of the selected type. For example, a count of 3 becomes 2.
				// The type's viewer is then rebuilt with the new count.
				colony.Defences.Remove(selectedDefence.Type as DefenceType, 1);

				Order.AddRemoveDefensesOrder(colony, selectedDefence.Type as DefenceType, 1);

				DefencesAndGroundUnitsChanged();
			}
				// a ground unit has been selected for deletion
			else if (selectedGroundUnit != null)
			{
				colony.GroundUnits.Remove(selectedGroundUnit.Type as GroundUnitType, 1);

				Order.AddRemoveGroundUnits(colony, selectedGroundUnit.Type as GroundUnitType, 1);

				DefencesAndGroundUnitsChanged();
			}

			// deactivate both buttons
			deleteButton.Enabled = false;
			deleteButton2.Enabled = false;
			deleteButton.ToolTipText = DisabledDeleteButtonText;
			deleteButton2.ToolTipText = DisabledDeleteButtonText;
		}

		/// <summary>
		/// Renames through a modal dialog that is disposed by the using block. The name is accepted
		/// if no colony in Colony.Colonies has it, or the colony that has it is this one. An empty
		/// name is ignored without a message.
		/// </summary>
		private void renameButton_Click(object sender, EventArgs e)
		{
			using (NameColonyDialog dlg = new NameColonyDialog(colony))
			{
				DialogResult dr = dlg.ShowDialog();
				if (dr == DialogResult.OK)
				{
					string newName = dlg.NewName;
					Colony c = Colony.Colonies.Find(delegate(Colony x) { return x.Name == newName; });
					if (c == null || c == colony)
					{
						if (!String.IsNullOrEmpty(newName))
						{
							colony.Name = newName;
							Order.AddRenameColonyOrder(colony, newName);
							Invalidate();
						}
					}
					else
					{
						// the name has been used already
						NotificationDialog.Show(StringDB.LOC[481], StringDB.LOC[482]); // "Not Allowed", "Sorry but this name is already used for another one of your colonies."
						return;
					}
				}
			}
		}

		/// <summary>
		/// Each automanage toggle flips one flag, then sends all four flags in a single order, so
		/// the order always carries the complete set.
		/// </summary>
		private void AMFacilityButton_Click(object sender, EventArgs e)
		{
			colony.AutoManage.BuildFacilities = !colony.AutoManage.BuildFacilities;
			Colony.AutoManager m = colony.AutoManage;

			Order.AddSetAutoManageItemsOrder(colony, m.BuildShips, m.BuildDefences, m.BuildGroundUnits, m.BuildFacilities);

			UpdateAutomanageControls();
		}

		private void AMGroundButton_Click(object sender, EventArgs e)
		{
			colony.AutoManage.BuildGroundUnits = !colony.AutoManage.BuildGroundUnits;
			Colony.AutoManager m = colony.AutoManage;
			
			Order.AddSetAutoManageItemsOrder(colony, m.BuildShips, m.BuildDefences, m.BuildGroundUnits, m.BuildFacilities);

			UpdateAutomanageControls();
		}

		private void AMShipButton_Click(object sender, EventArgs e)
		{
			colony.AutoManage.BuildShips = !colony.AutoManage.BuildShips;
			Colony.AutoManager m = colony.AutoManage;

			Order.AddSetAutoManageItemsOrder(colony, m.BuildShips, m.BuildDefences, m.BuildGroundUnits, m.BuildFacilities);

			UpdateAutomanageControls();
		}

		private void AMDefenceButton_Click(object sender, EventArgs e)
		{
			colony.AutoManage.BuildDefences = !colony.AutoManage.BuildDefences;
			Colony.AutoManager m = colony.AutoManage;

			Order.AddSetAutoManageItemsOrder(colony, m.BuildShips, m.BuildDefences, m.BuildGroundUnits, m.BuildFacilities);

			UpdateAutomanageControls();
		}

		/// <summary>
		/// Cycles the strategy by incrementing the enum value and wrapping to Balanced after
		/// Growth. For example, Growth + 1 is greater than Growth, so it becomes Balanced. This
		/// relies on the enum order between those two values. Only a repaint is needed because the
		/// strategy name is drawn in OnPaint.
		/// </summary>
		private void AMStrategyButton_Click(object sender, EventArgs e)
		{
			Colony.AutoManager.Strategy strat = colony.AutoManage.CurrentStrategy;
			++strat;
			if (strat > Colony.AutoManager.Strategy.Growth)
			{
				strat = Colony.AutoManager.Strategy.Balanced;
			}
			colony.AutoManage.CurrentStrategy = strat;
			Order.AddSetAutoManagePolicyOrder(colony, strat);

			Invalidate();
		}

		/// <summary>
		/// Toggles automanagement and refreshes the dependent tick boxes, which are disabled while
		/// it is off.
		/// </summary>
		private void AMEnableButton_Click(object sender, EventArgs e)
		{
			colony.AutoManage.Enabled = !colony.AutoManage.Enabled;
			Order.AddSetAutoManageOrder(colony, colony.AutoManage.Enabled);

			UpdateAutomanageControls();

			// show the new colony image in the list view, as red indicates it has manual production
			Game.MainGamePanel.RedrawListView();
		}

		/// <summary>
		/// Converts the scroll bar position to a tax rate. The bar is inverted relative to the
		/// enum: with Maximum 3, Value 0 gives rate 2 and Value 2 gives rate 0.
		/// SetTaxScrollBarValue applies the reverse mapping.
		/// </summary>
		private void taxScrollBar_Scroll(object sender, ScrollEventArgs e)
		{
			if (ignoreTaxScroll)
			{
				return;
			}
			// change the tax rate
			int delta = taxScrollBar.Maximum - taxScrollBar.Value - 1;
			colony.TaxRate = (Colony.TaxRates)delta;
			Order.AddChangeTaxRateOrder(colony, colony.TaxRate);

			// Tooltip areas are rebuilt after the tax change, then the panel is repainted.
			CreateSubAreas();

			Invalidate();

			// tutorial stuff
			Advisor.TaxRateChanged(colony);
		}

		/// <summary>
		/// Opens the ship viewer for the clicked ship type. No colony is passed; the capabilities
		/// come from the colony's controlling player.
		/// </summary>
		private void mvs_MouseClick(object sender, MouseEventArgs e)
		{
			MicroViewShip v = sender as MicroViewShip;
			ShipViewerPanel.Show(v.itemType, null, colony.ControllingPlayer.Capabilities);
		}

		#region Def/Ground scroll bar event handlers

		/// <summary>
		/// Scrolling only repositions and shows or hides the existing viewers; none are recreated.
		/// </summary>
		private void defGroundScrollBar_Scroll(object sender, ScrollEventArgs e)
		{
			LayoutDefenceAndGround();
		}

		#endregion

		#endregion

		#region Drawing stuff

		/// <summary>
		/// The background is drawn before base.OnPaint so the base panel frame paints over it. The
		/// colony statistics follow, then the panel for the current mode.
		/// </summary>
		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics g = e.Graphics;
			PanelDescriptor pd = Descriptor;

			#region Background pictures

			ColonyViewHelper.DrawBackgroundPics(g, pd, colony, observation);

			#endregion

			base.OnPaint(e);

			// move the draw point down by the border
			Point drawPoint = new Point(innerRectangle.X, innerRectangle.Y);

			DrawTitle(g, ref drawPoint);
			DrawPopulation(g);
			DrawGrowth(g);
			DrawQuality(g);
			DrawIncome(g);
			DrawInfection(g);
			DrawPopulationStatus(g);
			ColonyViewHelper.DrawSystemFeatures(g, pd, colony, observation);
			DrawFacilitySlots(g);
			DrawShipNumbers(g);

			// draw the mode panel
			CommonUI.TextStyle ts = pd.GetTextStyle("LabelText");
			Font f = ts.font;
			Brush b = ts.brush;
			Point modePos = pd.GetPoint("ModePanelPos");

			// normal mode controls etc
			PanelDescriptor modePanel;
			if (currentMode == DisplayMode.Normal)
			{
				#region Normal mode

				modePanel = pd.GetSubPanel("NormalModePanel");
				Rectangle modeRectangle = new Rectangle(modePos, modePanel.Size);
				modePanel.DrawBackground(g, modeRectangle);

				#region Production summary

				// items
				for (int n = 0; n < productionSummaryItems.Length; ++n)
				{
					if (productionSummaryItems[n] != null)
					{
						ProductionQueueViewer.DrawItem(productionSummaryItems[n], g, productionSummaryAreas[n], false);
					}
				}

				// labels
				drawPoint = modePanel.GetPoint("CurrentProductionLabelPos");
				drawPoint.Offset(modePos);
				g.DrawString(StringDB.LOC[484], f, b, drawPoint); // "Current Item"

				#endregion

				#region Automanage

				DrawAutomanager(g, modeRectangle, modePanel);

				#endregion

				#region Tax rate

				DrawTax(g, modeRectangle, modePanel);

				#endregion

				#endregion
			}
			else if (currentMode == DisplayMode.Production)
			{
				#region Production Mode

				modePanel = pd.GetSubPanel("ProductionModePanel");
				Rectangle modeRectangle = new Rectangle(modePos, modePanel.Size);
				modePanel.DrawBackground(g, modeRectangle);

				// facility icon
				Rectangle area;
				// The producer icon is drawn only while a facility is selected.
				if (selectedFV != null)
				{
					area = modePanel.GetArea("ProducerIconArea");
					area.Offset(modePos);
					g.DrawImage(selectedFV.Facility.FacilityType.ProductionIcon, area);
				}

				// labels
				drawPoint = modePanel.GetPoint("ProdItemsLabelPos");
				drawPoint.Offset(modePos);
				DrawLabelRJ(g, StringDB.LOC[485], ts, drawPoint);

				drawPoint = modePanel.GetPoint("ProdQueueLabelPos");
				drawPoint.Offset(modePos);
				g.DrawString(StringDB.LOC[486], f, b, drawPoint);

				// money
				Point moneyPos = modePanel.GetArea("MoneyArea").Location;
				moneyPos.Offset(modePos);
				// The money text style switches to a separate style when the player's money is
				// negative.
				CommonUI.TextStyle tsMoney = modePanel.GetTextStyle(Game.UIPlayer.Money >= 0 ? "MoneyText" : "NegativeMoneyText");
				string sMoney = Game.UIPlayer.Money.ToString();
				g.DrawString(sMoney, tsMoney.font, tsMoney.brush, moneyPos);

				// money icon
				drawPoint = modePanel.GetPoint("MoneyIconPos");
				drawPoint.Offset(modePos);
				g.DrawImage(moneyBM, drawPoint);

				#endregion
			}
			else if (currentMode == DisplayMode.ForeignView)
			{
				DrawForeignObservationPanel(g, modePos);
			}
		}

		/// <summary>
		/// Centres the text horizontally in r at r.Y. For r.X 10, r.Width 100 and a text width of
		/// 40, it draws at x = 10 + 30 = 40.
		/// </summary>
		private void DrawLabel(Graphics g, string s, CommonUI.TextStyle ts, Rectangle r)
		{
			int width = (int)g.MeasureString(s, ts.font).Width;
			var left = r.X + (r.Width - width) / 2;
			g.DrawString(s, ts.font, ts.brush, new PointF(left, r.Y));
		}

		/// <summary>
		/// Right-aligns the text so it ends at p.X. A text width of 50 at p.X 200 starts at x 150.
		/// </summary>
		private void DrawLabelRJ(Graphics g, string s, CommonUI.TextStyle ts, Point p)
		{
			int width = (int)g.MeasureString(s, ts.font).Width;
			var left = p.X - width;
			g.DrawString(s, ts.font, ts.brush, new PointF(left, p.Y));
		}

		/// <summary>
		/// Draws the foreign view panel: the owner's race picture and name, when the colony was
		/// observed, the observer if another player made the observation, and an icon for each kind
		/// of covert agent the UI player has here.
		/// </summary>
		private void DrawForeignObservationPanel(Graphics g, Point modePos)
		{
			PanelDescriptor modePanel;
			Rectangle area;
			modePanel = Descriptor.GetSubPanel("ObservationModePanel");
			Rectangle modeRectangle = new Rectangle(modePos, modePanel.Size);
			modePanel.DrawBackground(g, modeRectangle);

			// Race Image
			Player owner = observation == null ? colony.ControllingPlayer : observation.Owner;
			area = modePanel.GetArea("OwnerPictureArea");
			area.Offset(modePos);
			g.DrawImage(owner.Race.Picture, area);

			// Labels
			CommonUI.TextStyle textStyle = modePanel.GetTextStyle("LabelStyle");
			area = modePanel.GetArea("OwnerLabelArea");
			area.Offset(modePos);
			g.DrawString(StringDB.LOC[487], textStyle.font, textStyle.brush, area, DescriptorPanel.centredFormat); // "Colony Owner"

			// Owner labels
			textStyle = modePanel.GetTextStyle("OwnerNameStyle");
			area = modePanel.GetArea("OwnerNameArea");
			area.Offset(modePos);
			g.DrawString(owner.FullName, textStyle.font, textStyle.brush, area, DescriptorPanel.centredFormat);

			// Turn
			string lastSeen;
			if (observation == null)
			{
				lastSeen = StringDB.LOC[488]; // "Observed This Turn";
			}
			else
			{
				lastSeen = String.Format(StringDB.LOC[489], observation.Turn); // "Observed On Turn " + observation.Turn;
			}
			textStyle = modePanel.GetTextStyle("TurnStyle");
			area = modePanel.GetArea("TurnArea");
			area.Offset(modePos);
			g.DrawString(lastSeen, textStyle.font, textStyle.brush, area, DescriptorPanel.centredFormat);

			// Observer
			if (observation != null && observation.Obeserver != Game.UIPlayer)
			{
				area = modePanel.GetArea("ObserverPictureArea");
				area.Offset(modePos);
				g.DrawImage(observation.Obeserver.Race.Picture, area);
			}

			// Get Agents
			List<CovertAgent> agents = CovertAgent.GetPlayerAgents(Game.UIPlayer, colony);

			// Spy
			if (agents.Exists(delegate(CovertAgent x) { return x.Type == CovertAgent.AgentType.Spy; }))
			{
				area = modePanel.GetArea("SpyIconArea");
				area.Offset(modePos);
				g.DrawImage(spyIconBM, area);
			}

			// NanoSpy
			if (agents.Exists(delegate(CovertAgent x) { return x.Type == CovertAgent.AgentType.NanoSpy; }))
			{
				area = modePanel.GetArea("NanoSpyIconArea");
				area.Offset(modePos);
				g.DrawImage(nanoSpyIconBM, area);
			}

			// Covert Unit
			if (agents.Exists(delegate(CovertAgent x) { return x.Type == CovertAgent.AgentType.CovertUnit; }))
			{
				// Covert units are shown as a single icon taken from the first one found, with the
				// total count beside it. For example, three units draw one icon and the number 3.
				area = modePanel.GetArea("CovertUnitIconArea");
				area.Offset(modePos);
				int n = 0;
				Bitmap bm = null;
				foreach (CovertAgent a in agents)
				{
					if (a.Type == CovertAgent.AgentType.CovertUnit)
					{
						++n;
						if (bm == null)
						{
							bm = a.UnitType.ProductionIcon;
						}
					}
				}
				if (bm != null)
				{
					g.DrawImage(bm, area);
				}
				textStyle = modePanel.GetTextStyle("NumberStyle");
				Point unitNumberPos = modePanel.GetPoint("UnitNumberPos");
				unitNumberPos.Offset(modePos);
				g.DrawString(n.ToString(), textStyle.font, textStyle.brush, unitNumberPos);
			}
		}

		/// <summary>
		/// Infection data comes from the live colony, so it is drawn only with direct visibility.
		/// </summary>
		private void DrawInfection(Graphics g)
		{
			if (!directView)
			{
				return;
			}

			ColonyViewHelper.DrawInfections(g, Descriptor, colony);
		}

		/// <summary>
		/// Draws the automanage title, the current strategy name and the four item icons, then the
		/// population policy symbols. Any strategy value not listed falls back to the default
		/// label.
		/// </summary>
		private void DrawAutomanager(Graphics g, Rectangle r, PanelDescriptor pd)
		{
			// title
			CommonUI.TextStyle ts = pd.GetTextStyle("AMText");
			Point p = pd.GetPoint("AMTextPos");
			p.Offset(r.Location);
			DrawLabelRJ(g, StringDB.LOC[490], ts, p); // "Automanage"

			// strategy
			ts = pd.GetTextStyle("AMStrategyText");
			p = pd.GetPoint("AMStrategyTextPos");
			p.Offset(r.Location);
			string s;
			switch (colony.AutoManage.CurrentStrategy)
			{
				case Colony.AutoManager.Strategy.Balanced:
				{
					s = StringDB.LOC[491]; // "Balanced";
					break;
				}
				case Colony.AutoManager.Strategy.Defence:
				{
					s = StringDB.LOC[492]; // "Defence";
					break;
				}
				case Colony.AutoManager.Strategy.Income:
				{
					s = StringDB.LOC[493]; // "Income";
					break;
				}
				case Colony.AutoManager.Strategy.Military:
				{
					s = StringDB.LOC[494]; // "Military";
					break;
				}
				case Colony.AutoManager.Strategy.Research:
				{
					s = StringDB.LOC[495]; // "Research";
					break;
				}
				case Colony.AutoManager.Strategy.Growth:
				{
					s = StringDB.LOC[496]; // "Growth";
					break;
				}
				default:
				{
					s = StringDB.LOC[497]; // "Unknown";
					break;
				}
			}
			g.DrawString(s, ts.font, ts.brush, p);

			// autobuild choices
			p = pd.GetPoint("AMDefencesIconPos");
			p.Offset(r.Location);
			g.DrawImage(amDefencesBM, p);
			p = pd.GetPoint("AMGroundIconPos");
			p.Offset(r.Location);
			g.DrawImage(amGroundBM, p);
			p = pd.GetPoint("AMShipsIconPos");
			p.Offset(r.Location);
			g.DrawImage(amShipBM, p);
			p = pd.GetPoint("AMFacilitiesIconPos");
			p.Offset(r.Location);
			g.DrawImage(amFacilitysBM, p);

			DrawPopulationPolicy(g, r, pd);
		}

		/// <summary>
		/// Draws four population policy symbols with a cross over each one that is disabled. Own
		/// race symbols use the UI player's race, which is the colony owner because this is drawn
		/// only in owner Normal mode.
		/// </summary>
		private void DrawPopulationPolicy(Graphics g, Rectangle r, PanelDescriptor pd)
		{
			Colony.AutoManager am = colony.AutoManage;

			// own immigration
			Rectangle area = pd.GetArea("OwnRaceImmigrationArea");
			area.Offset(r.Location);
			g.DrawImage(Game.UIPlayer.Race.PopulationSymbol, area);
			if (!am.ImmigrationOwnRace)
			{
				g.DrawImage(Race.PopulationCross, area);
			}

			// other immigration
			area = pd.GetArea("OtherRaceImmigrationArea");
			area.Offset(r.Location);
			g.DrawImage(Race.GenericPopulationSymbol, area);
			if (!am.ImmigrationOtherRace)
			{
				g.DrawImage(Race.PopulationCross, area);
			}

			// own emigration
			area = pd.GetArea("OwnRaceEmmigrationArea");
			area.Offset(r.Location);
			g.DrawImage(Game.UIPlayer.Race.PopulationSymbol, area);
			if (!am.EmmigrationOwnRace)
			{
				g.DrawImage(Race.PopulationCross, area);
			}

			// other emigration
			area = pd.GetArea("OtherRaceEmmigrationArea");
			area.Offset(r.Location);
			g.DrawImage(Race.GenericPopulationSymbol, area);
			if (!am.EmmigrationOtherRace)
			{
				g.DrawImage(Race.PopulationCross, area);
			}
		}

		/// <summary>
		/// Income and expenses are computed from the live colony, so nothing is drawn without
		/// direct visibility.
		/// </summary>
		private void DrawIncome(Graphics g)
		{
			if (!directView)
			{
				return;
			}

			int colonyIncome = colony.GetIncome();
			int colonyExpenses = colony.GetTotalExpenses();
			ColonyViewHelper.DrawIncome(g, Descriptor, colonyIncome);
			ColonyViewHelper.DrawExpenses(g, Descriptor, colonyExpenses);
		}

		/// <summary>
		/// Draws each ship count in the part of its FirstShipArea cell below the icon. For r.Y 100,
		/// a cell height of 48 and an icon height of 32, entry 1 is drawn at y 180 in a 16 pixel
		/// high box.
		/// </summary>
		private void DrawShipNumbers(Graphics g)
		{
			if (!directView)
			{
				return;
			}

			Rectangle r = Descriptor.GetArea("FirstShipArea");

			// fill in the ship quantity for each icon
			CommonUI.TextStyle ts = Descriptor.GetTextStyle("ShipNumberText");
			RectangleF screenRectangle = new RectangleF(r.X, 0, r.Width, r.Height - shipIconSize.Height);
			for (int n = 0; n < shipNumbers.Count; ++n)
			{
				string s = shipNumbers[n].ToString();
				screenRectangle.Y = r.Y + n * r.Height + shipIconSize.Height;
				g.DrawString(s, ts.font, ts.brush, screenRectangle, DescriptorPanel.centredFormat);
			}

			// The other ships icon sits in the fourth cell, index 3, matching the at most three
			// individual types that CreateShipControls shows when this icon is needed.
			if (drawOtherShipsIcon)
			{
				Rectangle shipRectangle = new Rectangle(r.Location, shipIconSize);
				shipRectangle.Y += 3 * r.Height;
				g.DrawImage(otherShipsBM, shipRectangle);
			}
		}

		/// <summary>
		/// Only bitmap markers for free or blocked slots are drawn here; facility viewers are child
		/// controls that paint themselves.
		/// </summary>
		private void DrawFacilitySlots(Graphics g)
		{
			Point p = Descriptor.GetPoint("FacilityAreaPos");
			for (int n = 0; n < slots.Length; ++n)
			{
				Bitmap bm = slots[n] as Bitmap;
				if (bm != null)
				{
					int row = n / FacilityCols;
					int col = n - row * FacilityCols;
					Point p2 = new Point(col * facilityIconSize.Width, row * facilityIconSize.Height);
					p2.Offset(p);
					g.DrawImage(bm, p2);
				}
			}
		}

		private void DrawPopulation(Graphics g)
		{
			// Population per race comes from the live colony or from the observation, matching how
			// the owner is chosen below.
			int[] racePops = directView ? ColonyViewHelper.GetPopulationByRace(colony) : ColonyViewHelper.GetPopulationByRace(observation);
			Player owner;
			if (directView)
			{
				owner = colony.ControllingPlayer;
			}
			else
			{
				owner = observation.Owner;
			}
			ColonyViewHelper.DrawPopulation(g, Descriptor, racePops, owner, colony.MaximumPopulation);
		}

		private void DrawGrowth(Graphics g)
		{
			if (!directView)
			{
				return;
			}

			ColonyViewHelper.DrawGrowthRate(g, Descriptor, colony.GrowthRate());
		}

		private void DrawQuality(Graphics g)
		{
			ColonyViewHelper.DrawStarPlanetAndQuality(g, Descriptor, colony);
		}

		/// <summary>
		/// The tax labels use the separate TaxPanel descriptor, offset by the normal mode panel's
		/// TaxPanelPos, which is the same origin CreateTaxControls uses for the scroll bar.
		/// </summary>
		private void DrawTax(Graphics g, Rectangle r, PanelDescriptor pd)
		{
			Point p = pd.GetPoint("TaxPanelPos");
			p.Offset(r.Location);

			PanelDescriptor pd2 = Descriptor.GetSubPanel("TaxPanel");

			CommonUI.TextStyle ts = pd2.GetTextStyle("TitleText");
			Rectangle r2 = pd2.GetArea("TitleArea");
			r2.Offset(p);
			DrawLabel(g, StringDB.LOC[294], ts, r2); // "Tax Rate"

			// Draw labels
			ts = pd2.GetTextStyle("LabelText");
			Point p2 = pd2.GetPoint("LowLabelPos");
			p2.Offset(p);
			g.DrawString(StringDB.LOC[498], ts.font, ts.brush, p2); // "Low"
			p2 = pd2.GetPoint("HighLabelPos");
			p2.Offset(p);
			g.DrawString(StringDB.LOC[499], ts.font, ts.brush, p2);// "High"
		}

		/// <summary>
		/// Population status is read from the live colony, so it is drawn only with direct
		/// visibility.
		/// </summary>
		private void DrawPopulationStatus(Graphics g)
		{
			if (!directView)
			{
				return;
			}

			ColonyViewHelper.DrawPopulationStatus(g, Descriptor, colony);
		}

		#endregion

		protected override void OnLayout(LayoutEventArgs levent)
		{
			base.OnLayout(levent);
		}

		/// <summary>
		/// Rebuilds slots from the current viewers. Facilities without a queue fill slots from
		/// index 0 upward. The first four producing facilities fill the bottom row (12 to 15) from
		/// left to right, and any further ones fill backwards from slot 11. With 3 normal and 5
		/// producing facilities, the result is slots 0 to 2, 12 to 15 and 11. Empty slots then
		/// receive markers.
		/// </summary>
		private void LayoutFacilities()
		{
			// get the facilities still under construction
			List<FacilityViewer> productionFvs = new List<FacilityViewer>();
			List<FacilityViewer> normalFvs = new List<FacilityViewer>();
			foreach (FacilityViewer fv in facilityViewers)
			{
				// Observed viewers have no Facility, so they are always placed among the
				// non-producing ones.
				if ((fv.Facility != null) && (fv.Facility.ProductionQueue != null))
				{
					productionFvs.Add(fv);
				}
				else
				{
					normalFvs.Add(fv);
				}
			}

			// fill in the slots
			slots = new object[FacilitySlots];

			// put the non producing facilities at the top
			int n = 0;
			foreach (FacilityViewer fv in normalFvs)
			{
				slots[n++] = fv;
			}

			// put the producing facilities at the bottom
			n = 0;
			foreach (FacilityViewer fv in productionFvs)
			{
				if (n < FacilityCols)
				{
					slots[FacilitySlots + n - FacilityCols] = fv;
				}
				else
				{
					slots[FacilitySlots - 1 - n] = fv;
				}
				++n;
			}

			// position the viewers
			Point p = Descriptor.GetPoint("FacilityAreaPos");
			for (n = 0; n < FacilitySlots; ++n)
			{
				if (slots[n] != null)
				{
					int row = n / FacilityCols;
					int col = n - row * FacilityCols;
					FacilityViewer fv = slots[n] as FacilityViewer;
					fv.Location = new Point(p.X + col * facilityIconSize.Width, p.Y + row * facilityIconSize.Height);
				}
			}

			// change the facility slot markers
			CreateSlotMarkers();
		}

		/// <summary>
		/// Places the defence viewers, then the ground unit viewers, on a grid two cells wide,
		/// shifted up by the scroll bar value.
		/// </summary>
		private void LayoutDefenceAndGround()
		{
			// work out where the items go - defences first, then ground units
			int totalDefences = colony.Defences.NumTypes + colony.GroundUnits.NumTypes;

			// work out the layout and where we are up to with the scroll bar
			bool oneColumn = (totalDefences > DefenceSlots) || ((colony.Defences.NumTypes <= DefenceRows) && (colony.GroundUnits.NumTypes <= DefenceRows));

			Point p = Descriptor.GetPoint("DefenceAreaPos");
			int x, y;
			x = 0;
			// Starting y at the negated scroll value hides the first Value rows. With Value 2,
			// items at rows 0 and 1 get negative y and are hidden.
			y = -defGroundScrollBar.Value;
			foreach (DefenceViewer v in defenceViewers)
			{
				if ((y < 0) || (y >= DefenceRows))
				{
					v.Hide();
				}
				else
				{
					v.Location = new Point(p.X + x * defenceIconSize.Width, p.Y + y * defenceIconSize.Height);
					v.Show();
				}

				if (oneColumn)
				{
					++y;
				}
				else
				{
					++x;
					if (x >= DefenceCols)
					{
						x = 0;
						++y;
					}
				}
			}

			// In one column layout the ground units restart at the top of the second column with
			// the same scroll offset.
			if (oneColumn)
			{
				x = 1;
				y = -defGroundScrollBar.Value;
			}

			foreach (GroundUnitViewer v in groundUnitViewers)
			{
				if ((y < 0) || (y >= DefenceRows))
				{
					v.Hide();
				}
				else
				{
					v.Location = new Point(p.X + x * defenceIconSize.Width, p.Y + y * defenceIconSize.Height);
					v.Show();
				}

				if (oneColumn)
				{
					++y;
				}
				else
				{
					++x;
					if (x >= DefenceCols)
					{
						x = 0;
						++y;
					}
				}
			}
		}

		protected override string PanelTitle
		{
			get
			{
				return colony.Name;
			}
		}

		/// <summary>
		/// When this tab becomes selected, the colony is added once to the list of colonies viewed
		/// this turn, and the list view is redrawn only on that first addition. The advisor message
		/// depends on whether the colony is owned, seen directly or only observed.
		/// </summary>
		protected override void OnSelectedChanged()
		{
			base.OnSelectedChanged();

			if (Selected)
			{
				Invalidate();

				if (!Game.MainGamePanel.ColoniesViewedThisTurn.Contains(colony))
				{
					Game.MainGamePanel.ColoniesViewedThisTurn.Add(colony);
					Game.MainGamePanel.RedrawListView();
				}

				// advisor
				if (ownerView)
				{
					Advisor.OpenOwnColony(colony);
				}
				else if (directView)
				{
					Advisor.OpenOtherPlayerColony(colony);
				}
				else
				{
					Advisor.OpenColonyObservation(colony);
				}
			}
		}

		protected override void OnMouseClick(MouseEventArgs e)
		{
			base.OnMouseClick(e);

			// production summary clicks
			Point p = e.Location;
			// In Normal mode, a right click on a production summary area opens information for
			// that item. The method returns on the first area hit even if it is empty.
			if (e.Button == MouseButtons.Right)
			{
				if (currentMode == DisplayMode.Normal)
				{
					for (int n = 0; n < productionSummaryAreas.Length; ++n)
					{
						if (productionSummaryAreas[n].Contains(p))
						{
							if (productionSummaryItems[n] != null)
							{
								ProductionItem ppi = productionSummaryItems[n].Item;
								if (ppi is FacilityType)
								{
									BuildingInfoDialog.Show(ppi as FacilityType, colony);
								}
								else if (ppi is MilitaryProductionItem)
								{
									ShipViewerPanel.Show(ppi as MilitaryProductionItem, colony, colony.ControllingPlayer.Capabilities);
								}
							}
							
							return;
						}
					}
				}
			}
			else if (e.Button == MouseButtons.Left)
			{
				// Population policy
				if (ownerView)
				{
					if (currentMode == DisplayMode.Normal)
					{
						PanelDescriptor pd = Descriptor.GetSubPanel("NormalModePanel");
						Point modePosition = Descriptor.GetPoint("ModePanelPos");
						bool anythingChanged = false;

						// own immigration
						Rectangle popPolicyArea = pd.GetArea("OwnRaceImmigrationArea");
						popPolicyArea.Offset(modePosition);
						if (popPolicyArea.Contains(p))
						{
							colony.AutoManage.ImmigrationOwnRace = !colony.AutoManage.ImmigrationOwnRace;
							anythingChanged = true;
						}

						// other immigration
						popPolicyArea = pd.GetArea("OtherRaceImmigrationArea");
						popPolicyArea.Offset(modePosition);
						if (popPolicyArea.Contains(p))
						{
							colony.AutoManage.ImmigrationOtherRace = !colony.AutoManage.ImmigrationOtherRace;
							anythingChanged = true;
						}

						// own emigration
						popPolicyArea = pd.GetArea("OwnRaceEmmigrationArea");
						popPolicyArea.Offset(modePosition);
						if (popPolicyArea.Contains(p))
						{
							colony.AutoManage.EmmigrationOwnRace = !colony.AutoManage.EmmigrationOwnRace;
							anythingChanged = true;
						}

						// other emigration
						popPolicyArea = pd.GetArea("OtherRaceEmmigrationArea");
						popPolicyArea.Offset(modePosition);
						if (popPolicyArea.Contains(p))
						{
							colony.AutoManage.EmmigrationOtherRace = !colony.AutoManage.EmmigrationOtherRace;
							anythingChanged = true;
						}

						// if any setting has changed, redraw the colony view, recreate tooltip areas and send order
						if (anythingChanged)
						{
							CreatePopulationControlSubAreas();
							Colony.AutoManager am = colony.AutoManage;
							Order.AddSetPopulationPoliciesOrder(colony, am.ImmigrationOwnRace, am.ImmigrationOtherRace, am.EmmigrationOwnRace, am.EmmigrationOtherRace);
							Invalidate(new Rectangle(modePosition, pd.Size));
						}
					}
				}
			}
		}

		#region Misc UI setup

		/// <summary>
		/// Old viewers must be removed from Controls before CreateDefenceAndGroundControls clears
		/// the lists; otherwise they would remain as children with no reference left to remove
		/// them.
		/// </summary>
		private void DefencesAndGroundUnitsChanged()
		{
			SuspendLayout();

			// deselect anything still selected
			selectedDefence = null;
			selectedGroundUnit = null;

			// remove old controls
			foreach (DefenceViewer dv in defenceViewers)
			{
				Controls.Remove(dv);
			}
			foreach (GroundUnitViewer gv in groundUnitViewers)
			{
				Controls.Remove(gv);
			}

			// create new controls
			CreateDefenceAndGroundControls();
			LayoutDefenceAndGround();

			ResumeLayout();
			// Forces a layout pass after layout resumes so the new controls are arranged at once.
			OnLayout(new LayoutEventArgs(this, ""));

			InvalidateWholePanel();
		}

		/// <summary>
		/// Same rebuild sequence as for defences. LayoutFacilities also rebuilds slots and the slot
		/// markers with their tooltips.
		/// </summary>
		private void FacilitiesChanged()
		{
			SuspendLayout();

			// deselect anything still selected
			selectedFV = null;

			// remove old controls
			foreach (FacilityViewer fv in facilityViewers)
			{
				Controls.Remove(fv);
			}

			// create new controls
			CreateFacilityControls();
			LayoutFacilities();

			ResumeLayout();
			OnLayout(new LayoutEventArgs(this, ""));

			InvalidateWholePanel();
		}

		// This allows only 1 facility, defence or ground unit to be selected at any one time.
		private void DeselectAllExcept(object sender)
		{
			// The sender is left alone; each click handler decides its selection state.
			foreach (FacilityViewer fv in facilityViewers)
			{
				if (fv != sender && fv.Selected)
				{
					fv.Selected = false;
				}
			}
			foreach (DefenceViewer dv in defenceViewers)
			{
				if (dv != sender && dv.Selected)
				{
					dv.Selected = false;
				}
			}
			foreach (GroundUnitViewer gv in groundUnitViewers)
			{
				if (gv != sender && gv.Selected)
				{
					gv.Selected = false;
				}
			}
		}

		/// <summary>
		/// Called once from the ctor. These controls are kept for the life of the panel and added
		/// to Controls as the view requires.
		/// </summary>
		private void CreateStandardUIItems()
		{
			// def/ground scroll bar stuff
			defGroundScrollBar = Descriptor.CreateVScrollBar();
			defGroundScrollBar.Location = Descriptor.GetArea("ScrollBarArea").Location;
			defGroundScrollBar.Height = Descriptor.GetArea("ScrollBarArea").Height;
			defGroundScrollBar.Scroll += new ScrollEventHandler(defGroundScrollBar_Scroll);

			// delete button
			deleteButton = Descriptor.CreateButton("DeleteButton");
			deleteButton.Location = Descriptor.GetPoint("DeleteButtonPos");
			deleteButton.Click += new EventHandler(deleteButton_Click);
			deleteButton.ToolTipText = DisabledDeleteButtonText;

			deleteButton2 = Descriptor.CreateButton("DeleteButton");
			deleteButton2.Location = Descriptor.GetPoint("DeleteButton2Pos");
			// Both delete buttons use the same handler, which chooses what to delete from the
			// current selection.
			deleteButton2.Click += new EventHandler(deleteButton_Click);
			deleteButton2.ToolTipText = DisabledDeleteButtonText;

			// rename button
			renameButton = Descriptor.CreateButton("RenameButton");
			renameButton.Location = Descriptor.GetPoint("RenameButtonPos");
			renameButton.Click += new EventHandler(renameButton_Click);
			renameButton.ToolTipText = StringDB.LOC[500];

			// moved here because there is only 1 instance and it will never be enabled in foreign view
			PanelDescriptor modePanel = Descriptor.GetSubPanel("ProductionModePanel");
			// Positioned from the production mode sub-panel, offset by ModePanelPos, because it is
			// shown only in Production mode.
			buildingBrowserButton = modePanel.CreateButton("BuildingBrowserButton");
			Point pos = modePanel.GetPoint("BuildingBrowserButtonPos");
			pos.Offset(Descriptor.GetPoint("ModePanelPos"));
			buildingBrowserButton.Location = pos;
			buildingBrowserButton.Click += new EventHandler(buildingBrowserButton_Click);
			buildingBrowserButton.ToolTipText = StringDB.LOC[1671];
		}

		/// <summary>
		/// Rebuilds every tooltip area tagged "population". What is included depends on directView,
		/// ownerView and currentMode, so this must run after the mode is set.
		/// </summary>
		private void CreateSubAreas()
		{
			ttManager.ClearTaggedAreas("population");

			// population stuff
			int[] racePops = directView ? ColonyViewHelper.GetPopulationByRace(colony) : ColonyViewHelper.GetPopulationByRace(observation);
			// The owner is chosen the same way as in DrawPopulation so the tooltip matches the
			// drawn figures.
			Player owner = directView ? colony.ControllingPlayer : observation.Owner;
			string popTT = ColonyViewHelper.CreatePopulationToolTip(racePops, owner, directView, colony);
			Rectangle popArea = Descriptor.GetArea("PopulationIconArea");
			ttManager.Add(popTT, popArea, "population");
			
			// growth is only shown with direct visibility
			if (directView)
			{
				string growthTT = ColonyViewHelper.CreateGrowthRateToolTip(colony);
				Rectangle growthTTArea = Descriptor.GetArea("GrowthIconArea");
				ttManager.Add(growthTT, growthTTArea, "population");

				// infection only shown with direct visibility
				if (colony.Infections.Count > 0)
				{
					string infectionTT = ColonyViewHelper.CreateInfectionToolTip(colony);
					Rectangle infectionTTArea = Descriptor.GetArea("InfectionIconArea");
					ttManager.Add(infectionTT, infectionTTArea, "population");
				}
			}

			// population status only shown with direct visibility
			if (directView && colony.PopulationState != Colony.PopulationStatus.Calm)
			{
				string popPolicyTT = ColonyViewHelper.CreatePublicOrderToolTip(colony, ownerView);
				Rectangle popPolicyArea = Descriptor.GetArea("PopulationStatusIconArea");
				ttManager.Add(popPolicyTT, popPolicyArea, "population");
			}

			string planetTT = ColonyViewHelper.CreatePlanetToolTip(colony);
			Rectangle planetArea = Descriptor.GetArea("PlanetIconArea");
			ttManager.Add(planetTT, planetArea, "population");

			string starTT = ColonyViewHelper.CreateStarToolTip(colony);
			Rectangle starArea = Descriptor.GetArea("StarIconArea");
			ttManager.Add(starTT, starArea, "population");

			string qualityTT = ColonyViewHelper.CreateSystemQualityToolTip(colony);
			Rectangle qualityArea = Descriptor.GetArea("QualityIconArea");
			ttManager.Add(qualityTT, qualityArea, "population");

			ColonyViewHelper.CreateSystemFeatureTooltips(ttManager, Descriptor, colony, observation, "population");

			// The observer tooltip is added only in foreign view, when the observation came from a
			// player other than the UI player, matching the picture drawn in
			// DrawForeignObservationPanel.
			if (currentMode == DisplayMode.ForeignView && observation != null && observation.Obeserver != Game.UIPlayer)
			{
				// area and tt
				Rectangle observerArea = Descriptor.GetSubPanel("ObservationModePanel").GetArea("ObserverPictureArea");
				observerArea.Offset(Descriptor.GetPoint("ModePanelPos"));
				string tt = String.Format(StringDB.LOC[501], observation.Obeserver.ShortName);
				ttManager.Add(tt, observerArea, "population");
			}

			// population policy tooltips for player owned colonies while in normal mode only
			if (ownerView && currentMode == DisplayMode.Normal)
			{
				CreatePopulationControlSubAreas();
			}
		}

		/// <summary>
		/// Uses its own tag so the policy tooltips can be refreshed alone after a toggle in
		/// OnMouseClick. Each tooltip offers the opposite of the current setting. An enabled policy
		/// pairs a click to block it with blockedMessage; a disabled policy pairs a click to allow
		/// it with statusMessage. Both immigration areas share one title, and both emigration areas
		/// share another.
		/// </summary>
		private void CreatePopulationControlSubAreas()
		{
			string tag = "ppTag";
			ttManager.ClearTaggedAreas(tag);

			string clickMessage;
			string actionMessage;
			string statusMessage = StringDB.LOC[502];
			string blockedMessage = StringDB.LOC[503];

			PanelDescriptor pd = Descriptor.GetSubPanel("NormalModePanel");
			Point modePosition = Descriptor.GetPoint("ModePanelPos");

			// own immigration
			Rectangle popPolicyArea = pd.GetArea("OwnRaceImmigrationArea");
			popPolicyArea.Offset(modePosition);
			if (colony.AutoManage.ImmigrationOwnRace)
			{
				clickMessage = StringDB.LOC[504]; // "Block own race immigration.";
				actionMessage = blockedMessage;
			}
			else
			{
				clickMessage = StringDB.LOC[505]; // "Allow own race immigration.";
				actionMessage = statusMessage;
			}
			string s = CommonUI.FormatToolTip(StringDB.LOC[506], clickMessage, actionMessage);
			ttManager.Add(s, popPolicyArea, tag);

			// other immigration
			popPolicyArea = pd.GetArea("OtherRaceImmigrationArea");
			popPolicyArea.Offset(modePosition);
			if (colony.AutoManage.ImmigrationOtherRace)
			{
				clickMessage = StringDB.LOC[507]; // "Block other race immigration.";
				actionMessage = blockedMessage;
			}
			else
			{
				clickMessage = StringDB.LOC[508]; // Allow other race immigration.";
				actionMessage = statusMessage;
			}
			s = CommonUI.FormatToolTip(StringDB.LOC[506], clickMessage, actionMessage);
			ttManager.Add(s, popPolicyArea, tag);

			// own emigration
			popPolicyArea = pd.GetArea("OwnRaceEmmigrationArea");
			popPolicyArea.Offset(modePosition);
			if (colony.AutoManage.EmmigrationOwnRace)
			{
				clickMessage = StringDB.LOC[509]; // "Block own race emigration.";
				actionMessage = blockedMessage;
			}
			else
			{
				clickMessage = StringDB.LOC[510]; // "Allow own race emigration.";
				actionMessage = statusMessage;
			}
			s = CommonUI.FormatToolTip(StringDB.LOC[511], clickMessage, actionMessage);
			ttManager.Add(s, popPolicyArea, tag);

			// other emigration
			popPolicyArea = pd.GetArea("OtherRaceEmmigrationArea");
			popPolicyArea.Offset(modePosition);
			if (colony.AutoManage.EmmigrationOtherRace)
			{
				clickMessage = StringDB.LOC[512]; // "Block other race emigration.";
				actionMessage = blockedMessage;
			}
			else
			{
				clickMessage = StringDB.LOC[513]; // "Allow other race emigration."
				actionMessage = statusMessage;
			}
			s = CommonUI.FormatToolTip(StringDB.LOC[511], clickMessage, actionMessage);
			ttManager.Add(s, popPolicyArea, tag);
		}

		/// <summary>
		/// Builds one viewer per defence type and one per ground unit type, each with its count,
		/// from the live colony when seen directly or from the observation otherwise. Only owners
		/// get click handlers and selectable viewers.
		/// </summary>
		private void CreateDefenceAndGroundControls()
		{
			CommonUI.TextStyle ts = Descriptor.GetTextStyle("DefenceNumberStyle");

			defenceViewers.Clear();
			groundUnitViewers.Clear();
			ProductionItemCollection<DefenceType> defs;
			ProductionItemCollection<GroundUnitType> ground;
			if (directView)
			{
				defs = colony.Defences;
				ground = colony.GroundUnits;
			}
			else
			{
				defs = observation.GetDefences();
				ground = observation.GetGroundUnits();
			}

			foreach (DefenceType dt in defs)
			{
				// The count comes from the same collection as the list of types.
				DefenceViewer dv = new DefenceViewer(dt, defs.GetCount(dt), colony);
				dv.TextStyle = ts;
				Controls.Add(dv);
				defenceViewers.Add(dv);

				// event stuff
				if (ownerView)
				{
					dv.MouseClick += new MouseEventHandler(dguv_MouseClick);
					dv.Selectable = true;
				}
			}

			foreach (GroundUnitType gut in ground)
			{
				GroundUnitViewer gv = new GroundUnitViewer(gut, ground.GetCount(gut), colony);
				gv.TextStyle = ts;
				Controls.Add(gv);
				groundUnitViewers.Add(gv);

				// event stuff
				if (ownerView)
				{
					gv.MouseClick += new MouseEventHandler(dguv_MouseClick);
					gv.Selectable = true;
				}
			}
		}

		/// <summary>
		/// With direct visibility, one viewer is created per facility. It is clickable in owner
		/// view or when the UI player owns that facility; otherwise it is not selectable. Observed
		/// colonies get viewers built from type and owner pairs, with no click handler and no
		/// Facility.
		/// </summary>
		private void CreateFacilityControls()
		{
			facilityViewers.Clear();

			if (directView)
			{
				foreach (Facility facility in colony.Facilities)
				{
					FacilityViewer fv = new FacilityViewer(facility);
					Controls.Add(fv);
					facilityViewers.Add(fv);

					if (ownerView || facility.Owner == Game.UIPlayer)
					{
						fv.MouseClick += new MouseEventHandler(fv_MouseClick);
					}
					else
					{
						fv.Selectable = false;
					}

					fv.ShowTrade = true;
				}
			}
			else
			{
				List<Pair<FacilityType, Player>> fs = observation.GetFacilityTypes();
				foreach (Pair<FacilityType,Player> p in fs)
				{
					FacilityType type = p.first;
					FacilityViewer fv = new FacilityViewer(type, p.second, colony);
					Controls.Add(fv);
					facilityViewers.Add(fv);
				}
			}
		}

		/// <summary>
		/// Puts bitmap markers into the empty slots. For an owner, the first NumFacilitySlots minus
		/// the facility count empty slots become free. For example, 10 slots with 7 facilities
		/// gives 3 free markers. Every other empty slot gets a blocked marker. Non-owners see no
		/// free slots, and blocked slots get a tooltip only for owners.
		/// </summary>
		private void CreateSlotMarkers()
		{
			ttManager.ClearTaggedAreas("slots");

			// The blocked slot tooltip tells the owner the population needed before another slot
			// is freed.
			int popNeeded = Rules.GetPopNeededForNextFreeSlot(colony.TotalPopulation);

			// free slots
			int n = 0;
			int unassigned = ownerView ? colony.NumFacilitySlots - colony.Facilities.Count : 0;

			while (unassigned > 0)
			{
				// get to the first empty slot
				while (slots[n] != null)
				{
					++n;
				}

				// assign it an empty slot marker
				slots[n] = freeSlotBM;

				ttManager.Add(StringDB.LOC[514], SlotIndexToRect(n), "slots"); // "This production slot is free for new construction."

				--unassigned;
			}

			// blocked slots
			for (n = 0; n < slots.Length; ++n)
			{
				if (slots[n] == null) // no facility here so put a blocked slot marker here
				{
					slots[n] = blockedSlotBM;
					if (ownerView)
					{
						string s = StringDB.LOC[515] + String.Format(StringDB.LOC[516], popNeeded); // "This facility location cannot be used."
						ttManager.Add(s, SlotIndexToRect(n), "slots");
					}
				}
			}
		}

		/// <summary>
		/// Converts a slot index to its on-screen rectangle using the same row and column
		/// arithmetic as DrawFacilitySlots. For example, index 6 is row 1, column 2, which is
		/// offset (128, 56) from FacilityAreaPos.
		/// </summary>
		private Rectangle SlotIndexToRect(int i)
		{
			Point p = Descriptor.GetPoint("FacilityAreaPos");
			int row = i / FacilityCols;
			int col = i - row * FacilityCols;
			Point p2 = new Point(col * facilityIconSize.Width, row * facilityIconSize.Height);
			p2.Offset(p);
			Rectangle r = new Rectangle(p2, facilityIconSize);
			return r;
		}

		/// <summary>
		/// Builds the ship icons for the UI player's fleets in the colony square, grouped by ship
		/// type and sorted by count, largest first. Up to four types get their own icon. With more
		/// than four, the first three are shown and the rest are counted under the other ships
		/// icon.
		/// </summary>
		private void CreateShipControls()
		{
			if (!directView)
			{
				return;
			}

			// find the different ship types
			shipNumbers = new List<int>();
			drawOtherShipsIcon = false;

			List<Ship> ships = new List<Ship>();
			foreach (Fleet f in Fleet.InSquare(Game.UIPlayer, colony.Pos))
			{
				foreach (Ship s in f)
				{
					ships.Add(s);
				}
			}

			List<Pair<Ship,int>> distinctShips = Utils.CountTypes(ships, delegate(Ship x, Ship y) { return x.Type == y.Type; } );
			// The comparison returns 1 when x has the smaller count, which puts larger counts
			// first.
			distinctShips.Sort(delegate(Pair<Ship, int> x, Pair<Ship, int> y) { return x.second < y.second ? 1 : x.second == y.second ? 0 : -1; });

			Rectangle firstShipArea = Descriptor.GetArea("FirstShipArea");
			int n = distinctShips.Count;
			if (distinctShips.Count > 4)
			{
				// we need to draw the question mark box too for left over ship types
				n = 3;
			}
			for (int x = 0; x < n; ++x)
			{
				MicroViewShip mvs = new MicroViewShip(distinctShips[x].first.Type);
				mvs.Location = new Point(firstShipArea.X, firstShipArea.Y + x * firstShipArea.Height);
				Controls.Add(mvs);
				mvs.MouseClick += new MouseEventHandler(mvs_MouseClick);

				shipNumbers.Add(distinctShips[x].second);
			}

			// The leftover is all ships minus those counted in the shown icons. For counts 5, 3,
			// 2, 2 and 1, the first three are shown and 13 - 10 = 3 go to the other ships icon.
			int leftOver = ships.Count;
			foreach (int num in shipNumbers)
			{
				leftOver -= num;
			}

			// draw the otherships icon
			if (leftOver > 0)
			{
				drawOtherShipsIcon = true;
				shipNumbers.Add(leftOver);
				Rectangle r = new Rectangle(firstShipArea.Location, shipIconSize);
				r.Y += 3 * firstShipArea.Height;
				ttManager.Add(StringDB.LOC[517], r); // "Other ship types."
			}
		}

		/// <summary>
		/// Called once through CreateNormalModeControls. The bar has Maximum 3 and moves one step
		/// at a time, and its value is set before the Scroll handler is attached.
		/// </summary>
		private void CreateTaxControls()
		{
			PanelDescriptor pd = Descriptor.GetSubPanel("NormalModePanel");
			Point modePos = pd.GetPoint("TaxPanelPos");
			modePos.Offset(Descriptor.GetPoint("ModePanelPos"));
			PanelDescriptor pd2 = Descriptor.GetSubPanel("TaxPanel");

			// scroll bar
			taxScrollBar = pd2.CreateVScrollBar();
			Rectangle area = pd2.GetArea("ScrollBarArea");
			taxScrollBar.Location = new Point(area.X + modePos.X, area.Y + modePos.Y);
			taxScrollBar.Size = new Size(taxScrollBar.Width, area.Height);
			taxScrollBar.Maximum = 3;
			taxScrollBar.LargeChange = 1;
			taxScrollBar.SmallChange = 1;
			SetTaxScrollBarValue(true);
			taxScrollBar.Scroll += new ScrollEventHandler(taxScrollBar_Scroll);
		}

		/// <summary>
		/// Sets the bar to 2 - rate, the reverse of taxScrollBar_Scroll. For example, rate 0 gives
		/// Value 2. The guard is raised only for the assignment and always reset to false
		/// afterwards.
		/// </summary>
		private void SetTaxScrollBarValue(bool ignoreChange)
		{
			ignoreTaxScroll = ignoreChange;
			taxScrollBar.Value = 3 - (int)colony.TaxRate - 1;
			ignoreTaxScroll = false;
		}

		/// <summary>
		/// Any mode other than Production goes to Normal; ForeignView is set only through
		/// SetForeignViewMode.
		/// </summary>
		private void ChangeMode(DisplayMode newMode)
		{
			currentMode = newMode;
			if (newMode == DisplayMode.Production)
			{
				SetProductionMode();
			}
			else
			{
				SetNormalMode();
			}
		}

		/// <summary>
		/// Swaps the production controls for the normal mode controls, creating the latter only the
		/// first time. It then refreshes button states and the production summary, which reads
		/// slots, so LayoutFacilities must have run first.
		/// </summary>
		private void SetNormalMode()
		{
			currentMode = DisplayMode.Normal;

			// remove production stuff
			SuspendLayout();
			foreach (Control c in productionModeControls)
			{
				Controls.Remove(c);
			}

			// add normal stuff
			if (normalModeControls.Count == 0)
			{
				CreateNormalModeControls();
			}
			foreach (Control c in normalModeControls)
			{
				Controls.Add(c);
			}
			ResumeLayout();

			#region Update normal mode button states

			// Button states are recomputed on each entry because fleets and the rally point may
			// have changed since the last time.
			loadButton.Enabled = Fleet.CanLoadShips(Game.UIPlayer, colony.Pos);
			unLoadButton.Enabled = Fleet.CanUnloadShips(Game.UIPlayer, colony.Pos);
			clearRallyButton.Enabled = colony.RallyPoint != null;

			#endregion

			FillProductionSummaryItems();
			CreateProductionSummaryToolTips();

			Invalidate();
		}

		/// <summary>
		/// Requires a selected facility that has a production queue. A new queue viewer is built
		/// for that queue each time and replaces the previous one in productionModeControls; the
		/// item panel is created once and re-initialised for the queue.
		/// </summary>
		private void SetProductionMode()
		{
			currentMode = DisplayMode.Production;
			PanelDescriptor pd = Descriptor.GetSubPanel("ProductionModePanel");
			Point modePos = Descriptor.GetPoint("ModePanelPos");

			// remove normal mode stuff
			SuspendLayout();

			foreach (Control c in normalModeControls)
			{
				Controls.Remove(c);
			}
			// Production controls are removed too, so the old queue viewer leaves Controls before
			// it is replaced.
			foreach (Control c in productionModeControls)
			{
				Controls.Remove(c);
			}

			// production queue
			if (prodQueueViewer != null)
			{
				productionModeControls.Remove(prodQueueViewer);
			}
			prodQueueViewer = new ProductionQueueViewer(selectedFV.Facility.ProductionQueue);
			Rectangle area = pd.GetArea("ProductionQueueArea");
			prodQueueViewer.Location = new Point(area.X + modePos.X, area.Y + modePos.Y);
			prodQueueViewer.Size = area.Size;
			productionModeControls.Add(prodQueueViewer);
			prodQueueViewer.MouseDown += new MouseEventHandler(prodQueueViewer_MouseDown);
			prodQueueViewer.DragDrop += new DragEventHandler(prodQueueViewer_DragDrop);

			// production panel
			if (productionItemPanel == null)
			{
				productionItemPanel = new ProductionItemPanel();
				Point pos = pd.GetPoint("ProductionItemPanelPos");
				productionItemPanel.Location = new Point(pos.X + modePos.X, pos.Y + modePos.Y);
				productionModeControls.Add(productionItemPanel);
				productionItemPanel.MouseClick += new MouseEventHandler(productionItemPanel_MouseClick);
			}
			productionItemPanel.InitForQueue(prodQueueViewer, false);

			// building browser
			productionModeControls.Add(buildingBrowserButton);

			foreach (Control c in productionModeControls)
			{
				Controls.Add(c);
			}

			ResumeLayout();

			Invalidate();
		}

		/// <summary>
		/// Foreign view uses the covert agent controls instead of the normal or production
		/// controls.
		/// </summary>
		private void SetForeignViewMode()
		{
			currentMode = DisplayMode.ForeignView;
			CreateAgentControlsAndAreas();
		}

		/// <summary>
		/// Rebuilds the covert agent buttons and their tooltip areas from the UI player's current
		/// agents in this colony. It is called again after every agent change so the buttons match
		/// the new state.
		/// </summary>
		private void CreateAgentControlsAndAreas()
		{
			PanelDescriptor pd = Descriptor.GetSubPanel("ObservationModePanel");
			Point modePos = Descriptor.GetPoint("ModePanelPos");

			// create buttons appropriate to the owner and what the player observing the colony has
			Point drawPos;

			// Work out what agents the player has in the colony.
			// This determines which buttons to show and what tool tips the tool tip areas will have.
			List<CovertAgent> playerAgents = CovertAgent.GetPlayerAgents(Game.UIPlayer, colony);

			// Remove the buttton controls - the buttons will be recreated if required.
			Controls.Remove(addSpyButton);
			Controls.Remove(removeSpyButton);
			Controls.Remove(landCovertUnitButton);
			Controls.Remove(removeCovertUnitButton);
			ttManager.ClearTaggedAreas("Covert");

			#region Spy

			string t2;
			Rectangle tagArea;
			// With a spy present, a withdraw button is shown. Otherwise an add button is shown,
			// disabled when CanCreateSpy fails, with a tooltip chosen by whether the player has at
			// least Rules.SpyCost.
			if (playerAgents.Exists(delegate(CovertAgent x) { return x.Type == CovertAgent.AgentType.Spy; }))
			{
				// Player has a spy in the colony - add button to withdraw it.
				removeSpyButton = pd.CreateButton("RemoveSpyButton");
				drawPos = pd.GetPoint("SpyButtonPos");
				drawPos.Offset(modePos);
				removeSpyButton.Location = drawPos;
				removeSpyButton.ToolTipText = StringDB.LOC[1951]; // "Withdraw Agent";
				removeSpyButton.Click += new EventHandler(removeSpyButton_Click);
				Controls.Add(removeSpyButton);
				t2 = StringDB.LOC[1952] + "\n" + StringDB.LOC[1953] + "  <B>" + 50 + "</B>";
			}
			else
			{
				// Player doesn't have a spy in the colony - add button to buy one if possible.
				addSpyButton = pd.CreateButton("AddSpyButton");
				drawPos = pd.GetPoint("SpyButtonPos");
				drawPos.Offset(modePos);
				addSpyButton.Location = drawPos;
				addSpyButton.Click += new EventHandler(addSpyButton_Click);
				if (CovertAgent.CanCreateSpy(Game.UIPlayer, colony))
				{
					// Player is able to make a spy
					string t = StringDB.LOC[1954] + "\n" + StringDB.LOC[1955] + "  <B>" + 400 + "</B>  " + StringDB.LOC[1953] + "  <B>" + 50 + "</B>";
					addSpyButton.ToolTipText = t;
				}
				else
				{
					// Player is unable to make a spy
					addSpyButton.Enabled = false;
					if (Game.UIPlayer.Money >= Rules.SpyCost)
					{
						addSpyButton.ToolTipText = StringDB.LOC[1956];
					}
					else
					{
						addSpyButton.ToolTipText = StringDB.LOC[1957];
					}
				}
				Controls.Add(addSpyButton);
				t2 = StringDB.LOC[1958];
			}
			tagArea = pd.GetArea("SpyIconArea");
			tagArea.Offset(modePos);
			ttManager.Add(t2, tagArea, "Covert");

			#endregion

			#region Covert Unit

			// Both covert unit buttons are always created. Landing is enabled only when
			// CanLandCovertUnit allows it, and recall only when a covert unit is present.
			landCovertUnitButton = pd.CreateButton("LandCovertUnitButton");
			drawPos = pd.GetPoint("LandCovertUnitButtonPos");
			drawPos.Offset(modePos);
			landCovertUnitButton.Location = drawPos;
			landCovertUnitButton.Click += new EventHandler(landCovertUnitButton_Click);
			Controls.Add(landCovertUnitButton);

			removeCovertUnitButton = pd.CreateButton("RemoveCovertUnitButton");
			drawPos = pd.GetPoint("RemoveCovertUnitButtonPos");
			drawPos.Offset(modePos);
			removeCovertUnitButton.Location = drawPos;
			removeCovertUnitButton.Click += new EventHandler(removeCovertUnitButton_Click);
			Controls.Add(removeCovertUnitButton);

			if (CovertAgent.CanLandCovertUnit(Game.UIPlayer, colony))
			{
				// Player has stealth ships that can land covert units and they are in this system.
				landCovertUnitButton.ToolTipText = StringDB.LOC[1959]; // "Land a covert first contact team so we can learn all we can by covert means.";
			}
			else
			{
				// Player cannot land covert unit
				landCovertUnitButton.Enabled = false;
				landCovertUnitButton.ToolTipText = StringDB.LOC[1960]; // "You have no covert teams ready to land";
			}

			string s2;

			if (playerAgents.Exists(delegate(CovertAgent x) { return x.Type == CovertAgent.AgentType.CovertUnit; }))
			{
				// Player has covert units in this colony
				removeCovertUnitButton.ToolTipText = StringDB.LOC[1961]; // "Recall covert agents and espionage ships.";
				// The tooltip shows the number of covert units here and the sum of their unit
				// types' BaseUpkeep.
				int totalUpkeep = 0;
				int unitCount = 0;
				foreach (CovertAgent ca in playerAgents)
				{
					if (ca.Type == CovertAgent.AgentType.CovertUnit)
					{
						++unitCount;
						totalUpkeep += ca.UnitType.BaseUpkeep;
					}
				}
				string t = String.Format(StringDB.LOC[1963], unitCount) + "\n" + StringDB.LOC[1964] + "  <B>" + totalUpkeep + "</B>";
				s2 = t;
			}
			else
			{
				removeCovertUnitButton.ToolTipText = StringDB.LOC[1962];// "We have no covert unit in this system.";
				removeCovertUnitButton.Enabled = false;
				s2 = StringDB.LOC[1965]; // "Land a covert first contact unit so we can learn about inhabited worlds without revealing ourselves.";
			}

			tagArea = pd.GetArea("CovertUnitIconArea");
			tagArea.Offset(modePos);
			ttManager.Add(s2, tagArea, "Covert");


			#endregion

			#region NanoSpy

			string s;
			// The nano spy area gets a tooltip in either case; only its text depends on whether a
			// nano spy is present.
			if (playerAgents.Exists(delegate(CovertAgent x) { return x.Type == CovertAgent.AgentType.NanoSpy; }))
			{
				s = StringDB.LOC[1966]; // "Nanobot spies are observing this colony.";
			}
			else
			{
				s = StringDB.LOC[1967]; // "Nanospy bots are being briefed on how to cross the void of space without being detected.";
			}
			tagArea = pd.GetArea("NanoSpyIconArea");
			tagArea.Offset(modePos);
			ttManager.Add(s, tagArea, "Covert");

			#endregion
			
			Invalidate(); // because the SpyIcon is over the buttons and the tool tip button highlights. faster to do this because the buttons are already drawn.
		}

		/// <summary>
		/// Records the order, removes the covert unit locally and rebuilds the agent controls.
		/// </summary>
		private void removeCovertUnitButton_Click(object sender, EventArgs e)
		{
			// Add the order.
			Order.AddRemoveAgentOrder(colony, Game.UIPlayer, CovertAgent.AgentType.CovertUnit);

			// Remove the appropriate agent.
			CovertAgent.RemoveAgent(colony, Game.UIPlayer, CovertAgent.AgentType.CovertUnit);
			
			// Recalculate controls.
			CreateAgentControlsAndAreas();
		}

		/// <summary>
		/// Searches the UI player's non-retreating fleets in the colony square for the first ship
		/// with CovertLanding that carries a ground unit with CovertOps. The order records that
		/// ship, and the unit is then landed from it.
		/// </summary>
		private void landCovertUnitButton_Click(object sender, EventArgs e)
		{
			// Determine the player.
			Player who = Game.UIPlayer;
		
			// Retrieve the covert unit from any stealth ships owned by this player in the colony.
			Ship covertShip = null;
			foreach (Fleet f in Fleet.InSquare(who, colony.Pos))
			{
				if (!f.Retreating)
				{
					foreach (Ship ship in f)
					{
						if (ship.Type.Has(CapabilityType.CovertLanding) && ship.Cargo != null && ship.Cargo.CargoType == CargoItem.ItemType.GroundUnit && ship.Cargo.GroundUnit.Has(CapabilityType.CovertOps))
						{
							// found a covert unit on a stealth ship
							covertShip = ship;
							// Stops at the first matching ship; the check after the inner loop
							// also ends the fleet loop.
							break;
						}
					}
					if (covertShip != null)
					{
						break;
					}
				}
			}
		
			// Add the order.
			Order.AddCreateAgentOrder(colony, Game.UIPlayer, CovertAgent.AgentType.CovertUnit, covertShip);
		
			// Land the covert unit.
			CovertAgent.LandCovertUnit(covertShip, colony);

			// Recalculate controls.
			CreateAgentControlsAndAreas();
		}

		/// <summary>
		/// Records the order, creates the spy, charges Rules.SpyCost under the CovertOps expense
		/// category, and redraws the money display.
		/// </summary>
		private void addSpyButton_Click(object sender, EventArgs e)
		{
			// Add the order.
			Order.AddCreateAgentOrder(colony, Game.UIPlayer, CovertAgent.AgentType.Spy, null);
			
			// Add the new spy to the collection.
			CovertAgent.CreateSpy(Game.UIPlayer, colony);
			Game.UIPlayer.SpendMoney(ExpenseSummary.Category.CovertOps, Rules.SpyCost);
			Game.MainGamePanel.RedrawMoney();

			// Recalculate controls.
			CreateAgentControlsAndAreas();
		}

		/// <summary>
		/// Same sequence as removing a covert unit, for the UI player's spy.
		/// </summary>
		private void removeSpyButton_Click(object sender, EventArgs e)
		{
			// Add the order.
			Order.AddRemoveAgentOrder(colony, Game.UIPlayer, CovertAgent.AgentType.Spy);

			// Remove the appropriate agent.
			CovertAgent.RemoveAgent(colony, Game.UIPlayer, CovertAgent.AgentType.Spy);

			// Recalculate controls.
			CreateAgentControlsAndAreas();
		}

		/// <summary>
		/// Creates the normal mode buttons, tick boxes, tax scroll bar and rally button once,
		/// positioned in the normal mode sub-panel and offset by ModePanelPos. The four automanage
		/// item tick boxes share one style.
		/// </summary>
		private void CreateNormalModeControls()
		{
			PanelDescriptor pd = Descriptor.GetSubPanel("NormalModePanel");
			Point modePos = Descriptor.GetPoint("ModePanelPos");

			// load and unload buttons
			loadButton = pd.CreateButton("LoadButton");
			Point p = pd.GetPoint("LoadButtonPos");
			p.Offset(modePos);
			loadButton.Location = p;
			loadButton.Click += new EventHandler(loadButton_Click);
			loadButton.ToolTipText = StringDB.LOC[394];
			normalModeControls.Add(loadButton);

			unLoadButton = pd.CreateButton("UnloadButton");
			p = pd.GetPoint("UnloadButtonPos");
			p.Offset(modePos);
			unLoadButton.Location = p;
			unLoadButton.Click += new EventHandler(unLoadButton_Click);
			unLoadButton.ToolTipText = StringDB.LOC[395];
			normalModeControls.Add(unLoadButton);

			// automanage stuff
			AMEnableButton = pd.CreateTickBox("AMEnableButton");
			p = pd.GetPoint("AMEnablePos");
			p.Offset(modePos);
			AMEnableButton.Location = p;
			AMEnableButton.Click += new EventHandler(AMEnableButton_Click);
			normalModeControls.Add(AMEnableButton);

			AMStrategyButton = pd.CreateButton("AMStrategyButton");
			p = pd.GetPoint("AMStrategyButtonPos");
			p.Offset(modePos);
			AMStrategyButton.Location = p;
			AMStrategyButton.Click += new EventHandler(AMStrategyButton_Click);
			AMStrategyButton.ToolTipText = StringDB.LOC[518];
			normalModeControls.Add(AMStrategyButton);

			// automanage tick boxes
			AMDefenceButton = pd.CreateTickBox("AMItemEnableButton");
			p = pd.GetPoint("AMDefencesButtonPos");
			p.Offset(modePos);
			AMDefenceButton.Location = p;
			AMDefenceButton.Click += new EventHandler(AMDefenceButton_Click);
			normalModeControls.Add(AMDefenceButton);

			AMShipButton = pd.CreateTickBox("AMItemEnableButton");
			p = pd.GetPoint("AMShipsButtonPos");
			p.Offset(modePos);
			AMShipButton.Location = p;
			AMShipButton.Click += new EventHandler(AMShipButton_Click);
			normalModeControls.Add(AMShipButton);

			AMGroundButton = pd.CreateTickBox("AMItemEnableButton");
			p = pd.GetPoint("AMGroundUnitsButtonPos");
			p.Offset(modePos);
			AMGroundButton.Location = p;
			AMGroundButton.Click += new EventHandler(AMGroundButton_Click);
			normalModeControls.Add(AMGroundButton);

			AMFacilityButton = pd.CreateTickBox("AMItemEnableButton");
			p = pd.GetPoint("AMFaclilitiesButtonPos");
			p.Offset(modePos);
			AMFacilityButton.Location = p;
			AMFacilityButton.Click += new EventHandler(AMFacilityButton_Click);
			normalModeControls.Add(AMFacilityButton);

			CreateTaxControls();
			normalModeControls.Add(taxScrollBar);

			clearRallyButton = pd.CreateButton("ClearRallyButton");
			p = pd.GetPoint("ClearRallyButtonPos");
			p.Offset(modePos);
			clearRallyButton.Location = p;
			clearRallyButton.Click += new EventHandler(ClearRallyButton_Click);
			clearRallyButton.ToolTipText = StringDB.LOC[519];
			normalModeControls.Add(clearRallyButton);
		}

		/// <summary>
		/// Each non-empty summary entry gets a tooltip built from the queue item's base text,
		/// covering the same area it is drawn in.
		/// </summary>
		private void CreateProductionSummaryToolTips()
		{
			ttManager.ClearTaggedAreas("CurrentItems");

			for (int n = 0; n < productionSummaryItems.Length; ++n)
			{
				if (productionSummaryItems[n] != null)
				{
					ProductionQueueItem item = productionSummaryItems[n];
					string tt = ProductionQueueViewer.GetBaseTT(item, colony) + StringDB.LOC[520];
					ttManager.Add(tt, productionSummaryAreas[n], "CurrentItems");
				}
			}
		}

		/// <summary>
		/// Lays out eight equal areas in a row from FirstCurrentProductionItemArea. For X 20 and
		/// Width 40, they start at 20, 60, 100 and so on up to 300.
		/// </summary>
		private void CreateProductionSummaryAreas()
		{
			productionSummaryItems = new ProductionQueueItem[8];
			productionSummaryAreas = new Rectangle[8];
			Rectangle area;
			PanelDescriptor pd = Descriptor.GetSubPanel("NormalModePanel");
			Point modePos = Descriptor.GetPoint("ModePanelPos");

			area = pd.GetArea("FirstCurrentProductionItemArea");
			area.Offset(modePos);
			int i = 0;
			while (i < 8)
			{
				productionSummaryAreas[i] = area;
				++i;
				area.X += area.Width;
			}
		}

		/// <summary>
		/// Entries 0 to 3 read slots 12 to 15, the bottom row. Entries 4 to 7 read slots 8 to 11,
		/// so a fifth producing facility in slot 11 appears as entry 7. Each entry is the first
		/// item of that facility's queue, or null when there is no queue or it is empty.
		/// </summary>
		private void FillProductionSummaryItems()
		{
			for (int n = 0; n < 8; ++n)
			{
				productionSummaryItems[n] = null;
				object o = (n < 4) ? slots[FacilitySlots + n - 4] : slots[FacilitySlots + n - 12];

				FacilityViewer fv = o as FacilityViewer;
				if (fv != null)
				{
					if (fv.Facility.ProductionQueue != null)
					{
						if (fv.Facility.ProductionQueue.Count > 0)
						{
							productionSummaryItems[n] = fv.Facility.ProductionQueue.GetItem(0); 
						}
					}
				}
			}
		}

		/// <summary>
		/// The queue viewer and item panel are separate controls, so they are invalidated in
		/// addition to the panel.
		/// </summary>
		private void InvalidateWholePanel()
		{
			Invalidate();
			if (prodQueueViewer != null)
			{
				prodQueueViewer.Invalidate();
			}
			if (productionItemPanel != null)
			{
				productionItemPanel.Invalidate();
			}
		}

		/// <summary>
		/// Repaints only the money figure in the production mode panel.
		/// </summary>
		private void InvalidateMoneyArea()
		{
			Point modePos = Descriptor.GetPoint("ModePanelPos");
			Rectangle r = Descriptor.GetSubPanel("ProductionModePanel").GetArea("MoneyArea");
			r.Offset(modePos);
			Invalidate(r);
		}

		/// <summary>
		/// Syncs the automanage controls with the colony. The item tick boxes keep showing their
		/// stored flags but are disabled while automanagement is off. The normal mode controls must
		/// already exist.
		/// </summary>
		private void UpdateAutomanageControls()
		{
			bool enabled = colony.AutoManage.Enabled;
			AMEnableButton.Selected = enabled;
			string tt = TaggedTextRenderer.WrapString(StringDB.LOC[521], 50); // "Resumes automatic production management for this colony, including queueing defences, ground units, ships and facilities for this colony as outlined by the Automanage policy."
			AMEnableButton.ToolTipText = enabled ? tt : StringDB.LOC[522]; // "Turn off automanagement... "

			AMStrategyButton.Enabled = enabled;

			AMDefenceButton.Enabled = enabled;
			AMDefenceButton.Selected = colony.AutoManage.BuildDefences;
			AMDefenceButton.ToolTipText = colony.AutoManage.BuildDefences ? StringDB.LOC[523] : StringDB.LOC[524]; // "Queueing of defences is enabled." :  "Queueing of defences is disabled."
			AMShipButton.Enabled = enabled;
			AMShipButton.Selected = colony.AutoManage.BuildShips;
			AMShipButton.ToolTipText = colony.AutoManage.BuildShips ? StringDB.LOC[525] : StringDB.LOC[526]; // "Queueing of ships is enabled." :  "Queueing of ships is disabled."
			AMGroundButton.Enabled = enabled;
			AMGroundButton.Selected = colony.AutoManage.BuildGroundUnits;
			AMGroundButton.ToolTipText = colony.AutoManage.BuildGroundUnits ? StringDB.LOC[527] : StringDB.LOC[528]; // "Queueing of ground units is enabled." :  "Queueing of ground units is disabled."
			AMFacilityButton.Enabled = enabled;
			AMFacilityButton.Selected = colony.AutoManage.BuildFacilities;
			AMFacilityButton.ToolTipText = colony.AutoManage.BuildFacilities ? StringDB.LOC[529] : StringDB.LOC[530]; // "Queueing of facilities is enabled." :  "Queueing of facilities is disabled."
		}

		/// <summary>
		/// Static text shared by all instances and written by the ctor. It is used for both delete
		/// buttons whenever nothing deletable is selected.
		/// </summary>
		private static string DisabledDeleteButtonText;

		#endregion
	}
}

/*
 * Builds the fleet tab for one map square. OpenForSquare records the player and square, rebuilds
 * the child controls, and fills the ship selection panel with lists of the square's ships: the
 * player's own fleets first, then other players' visible ships. Buttons are then attached to the
 * player's own fleet lists. Their click handlers find the list by the sending button, issue orders
 * for the affected ships and ask the parent CampaignTab to refresh. The found-colony button is
 * enabled according to the colony requirements; when clicked, it picks a ship, records the order,
 * performs the action and switches the parent tab to the colony page.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Armada2526.Campaign;
using Armada2526.CoreGame;
using static Armada2526.CoreGame.Rules;
using Armada2526.CoreTypes;
using Armada2526.SharedUI;
using Cydato;
using Cydato.Forms;

namespace Armada2526.CampaignUI
{
	class FleetViewPanel : CampaignTabBase
	{
		protected Player player;
		protected SPos pos;
		/// <summary>
		/// Rebuilt on each CreateShipLists call; the button handlers search it by sender to find
		/// the list and fleet that a button belongs to.
		/// </summary>
		protected List<ShipSelectionList> masterShipList;
		protected ShipSelectionPanel shipSelectionPanel = new ShipSelectionPanel();
		/// <summary>
		/// Stays false until the constructor finishes, so OnLayout calls made before then leave the
		/// panel bounds alone.
		/// </summary>
		private bool initialized;
		protected ImageButton newColonyButton;

		public FleetViewPanel()
			: base("FleetViewTab")
		{
			newColonyButton = Descriptor.CreateButton("FoundColonyButton");
			newColonyButton.Location = Descriptor.GetPoint("FoundColonyButttonPos");
			newColonyButton.Click += new EventHandler(newColonyButton_Click);

			initialized = true;
		}

		public void OpenForSquare(Player p, SPos pos)
		{
			player = p;
			this.pos = pos;

			Colony colony = Colony.GetColonyAt(pos);
			// True only when a colony exists at the square and the UI player controls it.
			bool showShipScrappingOptions = colony != null && colony.ControllingPlayer == Game.UIPlayer;

			// Clearing first lets repeated calls replace the previous square's controls rather
			// than add to them.
			Controls.Clear();

			AddStandardControls(showShipScrappingOptions);

			Controls.Add(newColonyButton);
			ConfigureNewColonyButton();

			Controls.Add(shipSelectionPanel);
			CreateShipLists();
			// Buttons are attached to the lists built just above, so the lists must exist before
			// this call.
			CreateShipSelectionControls();
			shipSelectionPanel.ShipList = masterShipList;
		}

		/// <summary>
		/// Own fleets come first. A fleet waiting for orders and not autocontrolled is inserted at
		/// the front with a special title, so fleets A (moving) then B (waiting) end up as B, A.
		/// Other players follow, each getting at most one list, which is created only when one of
		/// its fleets is seen beyond presence level.
		/// </summary>
		protected void CreateShipLists()
		{
			masterShipList = new List<ShipSelectionList>();

			ShipSelectionList ownPlayerShips;

			foreach (Fleet fleet in Fleet.InSquare(player, pos))
			{
				ownPlayerShips = new ShipSelectionList(fleet, true);
				if (fleet.IsWaitingForOrders() && !fleet.Autocontrolled)
				{
					ownPlayerShips.title = StringDB.LOC[390];
					masterShipList.Insert(0, ownPlayerShips);
				}
				else
				{
					masterShipList.Add(ownPlayerShips);
				}
			}

			// Other players

			ScanMap.Info squareInfo;
			// Without fog of war the square counts as fully seen; the hypersense level is still
			// read from the UI player's scan map.
			if (Game.FogOfWar)
			{
				squareInfo = Game.UIPlayerScanMap[pos];
			}
			else
			{
				squareInfo = ScanMap.Info.ShowAll;
			}
			int hypersenseLevel = Game.UIPlayerScanMap.GetHypersenseLevel(pos);

			// On an unobserved square only the player's own fleets are listed.
			if (squareInfo == ScanMap.Info.Unobserved) return;

			bool unknownEnemyPresenceOnly = false;

			// Pass 0 keeps only players at war with the panel's player, and pass 1 keeps only the
			// others, so enemy lists come before other players' lists.
			for (int pass = 0; pass < 2; ++pass)
				foreach (Player p in Game.players)
				{
					if (p == player) continue;

					if (pass == 0)
					{
						if (!Game.Diplomacy.AtWar(p, player)) continue;
					}
					else
					{
						if (Game.Diplomacy.AtWar(p, player)) continue;
					}

					int ships = 0;
					int huge = 0;
					bool enemyShipsFound = false;

					ShipSelectionList shipsToList = null;

					foreach (Fleet fleet in Fleet.InSquare(p, pos))
					{
						int visible;
						ScanMap.Info info = fleet.CountVisibleShips(player, squareInfo, hypersenseLevel, out visible, out huge);

						if (info == ScanMap.Info.Unobserved) continue;

						// A presence-only fleet adds nothing to its owner's list but switches on
						// the shared unknown list built after the loop.
						if (info == ScanMap.Info.PresenceOnly)
						{
							unknownEnemyPresenceOnly = true;
						}
						else
						{
							if (shipsToList == null)
							{
								shipsToList = new ShipSelectionList(p, true);
								shipsToList.title = p.FullName;
								masterShipList.Add(shipsToList);
								if (Game.Diplomacy.AtWar(p, player))
								{
									shipsToList.type = ShipSelectionList.ListType.Enemy;
								}
								else
								{
									shipsToList.type = ShipSelectionList.ListType.OtherPlayer;
								}
							}

							// At PlayerOnly level no ships are added. At any other level the
							// fleet's visible ships are added and its huge count joins the
							// unknown-ship total.
							if (info == ScanMap.Info.PlayerOnly)
							{
								enemyShipsFound = true;
							}
							else
							{
								ships += huge;
								enemyShipsFound = false;
								shipsToList.AddVisibleShipsFromFleet(fleet, player, squareInfo, hypersenseLevel);
							}
						}
					}

					// The flag reflects the last listed fleet. If that fleet was seen only at
					// player level, an unknown entry with count 0 is added; otherwise a positive
					// total is used, for example huge counts 2 and 3 from two fleets give an entry
					// of 5.
					if (enemyShipsFound)
					{
						shipsToList.AddUnknownShipsEntry(0);
					}
					else if (ships > 0)
					{
						shipsToList.AddUnknownShipsEntry(ships);
					}
				}

			// One ownerless list stands for every presence-only sighting from any player, shown as
			// a single unknown entry.
			if (unknownEnemyPresenceOnly)
			{
				ShipSelectionList unknownList = new ShipSelectionList((Fleet)null, false, true);
				unknownList.title = StringDB.LOC[408];
				masterShipList.Add(unknownList);

				unknownList.type = ShipSelectionList.ListType.OtherPlayer;
				unknownList.AddUnknownShipsEntry(0);
			}
		}

		/// <summary>
		/// The first matching ship with FoundColony level 4 wins at once. Otherwise a ship whose
		/// fleet is waiting for orders beats one whose fleet isn't, and among equals the lower
		/// construction cost wins. For example, a moving ship costing 50 followed by a waiting ship
		/// costing 80 gives the 80 ship. Returns null when no ship matches.
		/// </summary>
		Ship ShipToFoundColony()
		{
			Ship ship = null;

			RequireColonyShip rcs = Armada2526.CoreGame.Rules.FoundColonyRequirements.FirstType<RequireColonyShip>();

			List<Ship> fleetShips = rcs.GetListOfMatchingShips(pos, player);

			foreach (Ship s in fleetShips)
			{
				if (s.Type.Level(CapabilityType.FoundColony) == 4)
				{
					ship = s;
					break;
				}

				if (ship == null)
				{
					ship = s;
				}
				else if (ship.Fleet.IsWaitingForOrders() && !s.Fleet.IsWaitingForOrders())
				{
					continue;
				}
				else if (!ship.Fleet.IsWaitingForOrders() && s.Fleet.IsWaitingForOrders())
				{
					ship = s;
				}
				else if (ship.Type.ConstructionCost > s.Type.ConstructionCost)
				{
					ship = s;
				}
			}

			return ship;
		}

		protected override void OnLayout(LayoutEventArgs levent)
		{
			base.OnLayout(levent);

			// Skipped until construction ends; after that, each layout pass repositions the ship
			// panel from the descriptor area.
			if (!initialized) return;

			shipSelectionPanel.Bounds = Descriptor.GetArea("FleetDisplayArea");
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
		}

		void newColonyButton_Click(object sender, EventArgs e)
		{
			// The button is disabled before the order is issued.
			newColonyButton.Enabled = false;

			Ship ship = ShipToFoundColony();

			List<int> param = new List<int>();
			// The chosen ship's order tag is the only order parameter.
			param.Add(ship.GetOrderTag());

			Order.AddFoundColonyOrder(pos, param);
			GameAction.FoundColony(pos, ship);

			// After the order is recorded and the action is applied, the colony at the square is
			// looked up for the advisor, and the parent tab reopens on the colony page.
			Armada2526.HelpAndAdvice.Advisor.ColonyFounded(Colony.GetColonyAt(pos));

			((CampaignTab)Parent).OpenForSquare(pos, CampaignTab.Page.Colony);
			Game.MainGamePanel.UpdateListViewContents(false);
			Game.MainGamePanel.UpdateMiniMap();
		}

		void ab_Click(object sender, EventArgs e)
		{
			AutoControlShipsDialog dlg = new AutoControlShipsDialog();
			dlg.PreparePanel(player, pos);

			DialogResult result = dlg.ShowDialog();

			// Any result other than Cancel refreshes the parent's owner colony panel.
			if (result != DialogResult.Cancel)
			{
				((CampaignTab)Parent).RefreshOwnerColonyPanel();
			}
		}

		void cancel_ab_Click(object sender, EventArgs e)
		{
			// The list is matched by its autoButton. Each ship leaves the autocontrolled fleet, is
			// marked manual and is reassigned to a fleet, and its tag is collected so that a
			// single order with false covers all of them.
			ShipSelectionList ssl = masterShipList.Find(x => x.autoButton == sender);
			Fleet af = ssl.fleet;

			List<Ship> ships = af.GetShips();
			List<int> paramInts = new List<int>();

			foreach (Ship s in ships)
			{
				af.RemoveShip(s);
				s.AutoControlled = false;
				Fleet.AssignToFleet(s);
				paramInts.Add(s.GetOrderTag());
			}

			Order.AddAutoControlShipsOrder(paramInts, false);

			((CampaignTab)Parent).RefreshOwnerColonyPanel();
		}

		void sb_Click(object sender, EventArgs e)
		{
			DeleteShipsDialog dlg = new DeleteShipsDialog();
			dlg.PreparePanel(player, pos);

			DialogResult result = dlg.ShowDialog();

			if (result != DialogResult.Cancel)
			{
				((CampaignTab)Parent).RefreshOwnerColonyPanel();
			}
		}

		void sb_StopButtonClick(object sender, EventArgs e)
		{
			List<int> paramInts = new List<int>();
			// Matched by allButton. When no list matches, the cancel-move order still goes out
			// with an empty tag list.
			ShipSelectionList ssl = masterShipList.Find(x => x.allButton == sender);
			if (ssl != null)
			{
				ssl.fleet.CancelMovement();
				List<Ship> ships = ssl.fleet.GetShips();

				foreach (Ship s in ships)
				{
					s.AutoControlled = false;
					paramInts.Add(s.GetOrderTag());
				}
				ssl.fleet.Autocontrolled = false;
				Game.MainGamePanel.sMapViewer.UpdateFleetPath(ssl.fleet);
				// After movement is cancelled and autocontrol is cleared, the fleets on the square
				// are combined.
				Fleet.CombineFleets(pos);
			}

			Order.AddCancelMoveOrder(paramInts);
			((CampaignTab)Parent).RefreshOwnerColonyPanel();
		}

		void ConfigureNewColonyButton()
		{
			string errorDescription;

			// Evaluated for Game.UIPlayer; on failure the requirement's error text becomes the
			// tooltip.
			if (FoundColonyRequirements.Evaluate(pos, Game.UIPlayer, out errorDescription))
			{
				newColonyButton.Enabled = true;
				newColonyButton.ToolTipText = StringDB.LOC[413];
			}
			else
			{
				newColonyButton.Enabled = false;
				newColonyButton.ToolTipText = errorDescription;
			}
		}

		/// <summary>
		/// Each list is expanded, and only the panel player's own fleets get buttons. The two
		/// button slots never clash: scrap needs a fleet waiting for orders and stop needs one that
		/// isn't, while auto needs a fleet that isn't autocontrolled and cancel-auto needs one that
		/// is.
		/// </summary>
		private void CreateShipSelectionControls()
		{
			foreach (ShipSelectionList ssl in masterShipList)
			{
				ssl.Expanded = true;

				Fleet fleet = ssl.fleet;
				if (fleet != null && fleet.Player == player)
				{
					if (fleet.CanScrapShips(pos) & fleet.IsWaitingForOrders() && !fleet.Autocontrolled)
					{
						ImageButton sb = Descriptor.CreateButton("ScrapShipsButton");
						ssl.allButton = sb;
						sb.Click += new EventHandler(sb_Click);
						sb.ToolTipText = StringDB.LOC[409];
					}
					if (fleet.IsWaitingForOrders() && !fleet.Autocontrolled && fleet.HasShipsThatCanBeAutocontrolled())
					{
						ImageButton ab = Descriptor.CreateButton("AutoButton");
						ssl.autoButton = ab;
						ab.Click += new EventHandler(ab_Click);
						String tt = StringDB.LOC[410];
						ab.ToolTipText = TaggedTextRenderer.WrapString(tt, 50);
					}
					if (fleet.Autocontrolled && fleet.PlayerCanChangeOrders(player))
					{
						ImageButton cab = Descriptor.CreateButton("CancelAutoButton");
						ssl.autoButton = cab;
						cab.Click += new EventHandler(cancel_ab_Click);
						cab.ToolTipText = StringDB.LOC[411];
					}
					if (!fleet.IsWaitingForOrders() && fleet.PlayerCanChangeOrders(player))
					{
						ImageButton sb = Descriptor.CreateButton("StopButton");
						ssl.allButton = sb;
						sb.Click += new EventHandler(sb_StopButtonClick);
						sb.ToolTipText = StringDB.LOC[412];
					}
				}
			}
		}

		protected override string PanelTitle
		{
			// Returns the colony name when the UI player believes someone owns the star, otherwise
			// the star's name, and otherwise a fallback string.
			get
			{
				Colony colony = Colony.GetColonyAt(pos);
				if (colony != null && Game.UIPlayer.PlayerBelievedToOwnStar(colony) != null)
				{
					return colony.Name;
				}
				else
				{
					Star star = Game.sMap.GetStarAt(pos);
					if (star != null)
					{
						return star.name;
					}
				}
				return StringDB.LOC[414];
			}
		}

		protected override void OnSelectedChanged()
		{
			base.OnSelectedChanged();
			if (Selected)
			{
				// The square is recorded and the list view is redrawn only the first time the tab
				// is selected this turn; the advisor is notified on every selection.
				if (!Game.MainGamePanel.FleetsViewedThisTurn.Contains(pos))
				{
					Game.MainGamePanel.FleetsViewedThisTurn.Add(pos);
					Game.MainGamePanel.RedrawListView();
				}
				Armada2526.HelpAndAdvice.Advisor.OpenFleetTab(pos);
			}
		}
	}
}

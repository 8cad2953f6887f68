/*
 * Shows a panel of ten buttons that each summarise part of the UI player's empire or known galaxy
 * as rows of icons with counts. Clicking an icon narrows a separate ListViewer to the matching
 * fleets, colonies or system positions. A button click goes through SetMode, which clears the
 * viewer and the button highlights, then calls one builder. The builder tallies objects into pair
 * lists or a ProductionItemCollection, sorts them and packs them into item lines of up to four
 * entries, which replace listPanel.ItemList. Mouse moves mark one icon per line as highlighted. A
 * click reads that icon and uses currentMode to decide how to filter the viewer, with Get* helpers
 * repeating the builders' selection rules.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Cydato;
using Armada2526.SharedUI;
using System.Windows.Forms;
using Armada2526.Campaign;
using Armada2526.CoreTypes;
using Armada2526.CoreGame;
using Cydato.Forms;
using Armada2526;
using static Armada2526.SharedUI.CommonUI;
using Armada2526.Sound;
using Armada2526.CampaignAI;

namespace Armada2526.CampaignUI
{
	/// <summary>
	/// Layout, button images and positions come from the "FinderPanel" descriptor. The panel owns
	/// its scroll list and buttons, but it only steers the ListViewer it is given.
	/// </summary>
	class FinderPanel:DescriptorPanel
	{
		/// <summary>
		/// Has one value per button plus None. The value chooses which builder fills the list and
		/// which branch of listPanel_MouseClick may act on a clicked entry.
		/// </summary>
		public enum Mode
		{
			ShipTypes,DefenseTypes,GroundUnitTypes,FacilityTypes,
			UninhabitedSystems,UnexploredSystems,Production,
			ForeignBuildings,Resources,Players,None
		};
		/// <summary>
		/// Read by listPanel_MouseClick, so an entry only acts in the context of the mode whose
		/// builder created it.
		/// </summary>
		private Mode currentMode;
		/// <summary>
		/// The line that last received MouseMoveInItem. It is kept so its highlight can be cleared
		/// with MouseLeave when the pointer moves to another line or leaves the list.
		/// </summary>
		private ItemLineBase currentMousePIL;

		private DescriptorScrollPanel listPanel;
		private ImageButton shipButton;
		private ImageButton defenseButton;
		private ImageButton groundButton;
		private ImageButton buildingButton;
		private ImageButton uninhabitedButton;
		private ImageButton unexploredButton;
		private ImageButton productionButton;
		private ImageButton foreignBuildingButton;
		private ImageButton resourcesButton;
		private ImageButton playerButton;
		/// <summary>
		/// Supplied by the caller and not created here. This panel only sets its filters,
		/// SystemList and Mode, and asks it to update.
		/// </summary>
		private ListViewer viewer;

		public FinderPanel(ListViewer controlledViewer):base("FinderPanel")
		{
			viewer = controlledViewer;
			SuspendLayout();
			// Each builder replaces its ItemList as a whole. The three mouse handlers wired below
			// read its ItemUnderMouse to find the hovered line.
			listPanel = new DescriptorScrollPanel("FinderPanel\\ScrollPanel");
			listPanel.Location = Descriptor.GetPoint("ScrollPanelPos");
			Controls.Add(listPanel);
			listPanel.MouseClick +=new MouseEventHandler(listPanel_MouseClick);
			listPanel.MouseMove += new MouseEventHandler(listPanel_MouseMove);
			listPanel.MouseLeave += new EventHandler(listPanel_MouseLeave);


			// Must run before any SetMode call, because SetMode dereferences every button field.
			CreateButtons();
			// Starting in None selects no button and leaves the list empty until the first button
			// click.
			currentMode = Mode.None;
			ResumeLayout();
		}
		/// <summary>
		/// Resets shared state first, then dispatches to the builder for newMode. Builders rely on
		/// this reset for the button highlights and the viewer filters.
		/// </summary>
		private void SetMode(Mode newMode)
		{
			currentMode = newMode;
			// The old lines are about to be discarded, so the remembered hover line is dropped
			// without being sent MouseLeave.
			currentMousePIL = null;
			// Clears any filter or system list set by an earlier icon click, so the viewer does
			// not keep showing a subset that belonged to the previous list.
			viewer.SetBlankFilters();
			viewer.UpdateContents(true);
			// Every button is cleared here and each builder selects only its own, so one button
			// stays selected, or none for Mode.None.
			shipButton.Selected=false;
			defenseButton.Selected=false;
			groundButton.Selected=false;
			buildingButton.Selected=false;
			uninhabitedButton.Selected=false;
			unexploredButton.Selected=false;
			productionButton.Selected=false;
			foreignBuildingButton.Selected=false;
			resourcesButton.Selected=false;
			playerButton.Selected=false;
			switch (newMode)
			{
				case Mode.ShipTypes:
					SetShipTypeMode();
					break;
				case Mode.DefenseTypes:
					SetDefenseTypeMode();
					break;
				case Mode.GroundUnitTypes:
					SetGroundTypeMode();
					break;
				case Mode.FacilityTypes:
					SetFacilityTypeMode();
					break;
				case Mode.UninhabitedSystems:
					SetUninhabitedMode();
					break;
				case Mode.UnexploredSystems:
					SetUnexploredMode();
					break;
				case Mode.Production:
					SetProduction();
					break;
				case Mode.ForeignBuildings:
					SetForeignBuildings();
					break;
				case Mode.Resources:
					SetResources();
					break;
				case Mode.Players:
					SetPlayers();
					break;
				// None has no builder and simply shows an empty list.
				case Mode.None:
					listPanel.ItemList = new List<IViewableListItem>();
					break;
			}
		}
		/// <summary>
		/// Counts system features by Name over observed stars in range. Features on the UI player's
		/// own colonies always count. On uncolonised stars, a feature needs Survey visibility plus
		/// a surveyed star, or some other visibility, and Colony-visible features are left out. For
		/// example, a feature on two own colonies and one surveyed empty star gets a count of 3.
		/// </summary>
		private void SetResources()
		{
			currentMode = Mode.Resources;
			resourcesButton.Selected=true;
			Player locale = Game.UIPlayer;
			List<Pair<SystemFeature,int>> featureList = new List<Pair<SystemFeature,int>>();
			bool isSurveyed;
			Colony col;
			Pair<SystemFeature,int> p;
			foreach (Star star in AIHelper.StarsInRange(locale))
			{
				// A result of -1 marks a never-observed star; SetUnexploredMode uses the same test
				// the other way round.
				if (locale.TurnStarObserved(star.Index) != -1)
				{
					isSurveyed = locale.Surveyed(star.Index);
					col = Colony.GetColonyAt(star.Pos);
					// A colony held by another player matches neither this branch nor the col ==
					// null branch, so its star adds nothing.
					if (col != null && col.ControllingPlayer == locale)
					{
						foreach (SystemFeature sf in col.SystemFeatures)
						{
							// Features are merged by Name, not by reference, so separate objects
							// with the same name share one count. The first one found supplies the
							// icon and tooltip.
							p = featureList.Find(delegate(Pair<SystemFeature, int> x) { return x.first.Name == sf.Name; });
							if (p == null)
							{
								p = new Pair<SystemFeature, int>(sf, 0);
								featureList.Add(p);
							}
							p.second++;
						}
					}
					else if (col == null)
					{
						foreach (SystemFeature sf in star.DiscoveredFeatures)
						{
							// Survey-visible features count only once the star is surveyed. Every
							// other visibility passes this test.
							if (sf.Visibility != SystemFeature.DiscoveryType.Survey ||
								isSurveyed)
							{
								// Features visible only through a colony are not counted on
								// uncolonised stars.
								if (sf.Visibility != SystemFeature.DiscoveryType.Colony)
								{
									p = featureList.Find(delegate(Pair<SystemFeature, int> x) { return x.first.Name == sf.Name; });
									if (p == null)
									{
										p = new Pair<SystemFeature, int>(sf, 0);
										featureList.Add(p);
									}
									p.second++;
								}
							}
						}
					}
				}
			}
			// Negating the comparison sorts by SortOrder from highest to lowest. The counts play
			// no part in the order.
			featureList.Sort(delegate(Pair<SystemFeature, int> x, Pair<SystemFeature, int> y) { return -Comparer<int>.Default.Compare(x.first.SortOrder, y.first.SortOrder); });
			PanelDescriptor pd = Descriptor.GetSubPanel("SystemLine");

			List<IViewableListItem> itemList = new List<IViewableListItem>();
			SystemItemLine pil = null;
			foreach (Pair<SystemFeature, int> pai in featureList)
			{
				// A new line starts whenever the last one is full. With maxItems 4, nine entries
				// become three lines of 4, 4 and 1.
				if (pil == null || pil.IsFull)
				{
					pil = new SystemItemLine(pd, listPanel);
					itemList.Add(pil);
				}
				pil.AddItem(pai.first, pai.second);
			}
			listPanel.ItemList = itemList;
		}

		/// <summary>
		/// Lists every other active player that the UI player knows, or all of them when fog of war
		/// is off. Each comes with the number of stars the UI player believes that player owns,
		/// sorted by that number from high to low.
		/// </summary>
		private void SetPlayers()
		{
			currentMode = Mode.Players;
			playerButton.Selected = true;
			Player locale = Game.UIPlayer;
			// With no UI player the method returns after selecting the button, without assigning
			// listPanel.ItemList.
			if (locale == null)
				return;
			List<Pair<Player, int>> playerList = new List<Pair<Player, int>>();
			foreach (Player opp in Game.players)
			{
				if (opp != locale && opp.Active)
				{
					if (Game.Diplomacy.IsKnown(locale, opp) || !Game.FogOfWar)
					{
						// The count is based on the UI player's belief, not actual ownership.
						// GetPlayerStars uses the same call, so a click lists exactly the stars
						// behind this number.
						int starsOwned = locale.GetStarsBelievedOwnedByPlayer(opp).Count;
						Pair<Player, int> p = new Pair<Player, int>(opp, starsOwned);
						playerList.Add(p);
					}

				}
			}
			playerList.Sort(delegate(Pair<Player, int> x, Pair<Player, int> y) { return -Comparer<int>.Default.Compare(x.second, y.second); });
			PanelDescriptor pd = Descriptor.GetSubPanel("SystemLine");
			List<IViewableListItem> itemList = new List<IViewableListItem>();
			SystemItemLine pil = null;
			foreach (Pair<Player, int> pai in playerList)
			{
				if (pil == null || pil.IsFull)
				{
					pil = new SystemItemLine(pd, listPanel);
					itemList.Add(pil);
				}
				string tt = pai.first.FullName;
				pil.AddItem(pai.first, pai.second,tt);
			}
			listPanel.ItemList = itemList;

		}
		/// <summary>
		/// Groups the UI player's ForeignFacilities by the player controlling each facility's
		/// colony, compared by reference. For example, three facilities at one player's colonies
		/// and one at another's give counts 3 and 1, shown in that order.
		/// </summary>
		private void SetForeignBuildings()
		{
			currentMode = Mode.ForeignBuildings;
			foreignBuildingButton.Selected = true;
			List<Pair<Player, int>> buildingList = new List<Pair<Player, int>>();
			foreach (Facility f in Game.UIPlayer.ForeignFacilities)
			{
				Pair<Player, int> p = buildingList.Find(delegate(Pair<Player, int> x) { return x.first == f.Colony.ControllingPlayer; });
				if (p == null)
				{
					p = new Pair<Player, int>(f.Colony.ControllingPlayer, 0);
					buildingList.Add(p);
				}
				p.second++;
			}
			buildingList.Sort(delegate(Pair<Player, int> x, Pair<Player, int> y) { return -Comparer<int>.Default.Compare(x.second, y.second); });
			PanelDescriptor pd = Descriptor.GetSubPanel("SystemLine");

			List<IViewableListItem> itemList = new List<IViewableListItem>();
			SystemItemLine pil = null;
			foreach (Pair<Player, int> pai in buildingList)
			{
				if (pil == null || pil.IsFull)
				{
					pil = new SystemItemLine(pd, listPanel);
					itemList.Add(pil);
				}
				string tt = pai.first.FullName;
				pil.AddItem(pai.first, pai.second, tt);
			}
			listPanel.ItemList = itemList;
		}
		/// <summary>
		/// Every entry in every production queue of every own colony adds 1 under its Item. For
		/// example, two queues each holding one item of the same kind give that item a count of 2.
		/// </summary>
		private void SetProduction()
		{
			currentMode = Mode.Production;
			productionButton.Selected = true;
			ProductionItemCollection<ProductionItem> pic = new ProductionItemCollection<ProductionItem>();
			foreach (Colony c in Colony.ColoniesOf(Game.UIPlayer))
			{
				foreach (ProductionQueue pq in c.ProductionQueueList)
				{
					foreach (ProductionQueueItem pqi in pq)
					{
						pic.Add(pqi.Item, 1);
					}
				}
			}
			// Sorting is done by the collection itself, from the largest count down, before the
			// lines are packed.
			pic.SortByNumberDescending();
			PanelDescriptor pd = Descriptor.GetSubPanel("ProductionLine");
			List<IViewableListItem> itemList = new List<IViewableListItem>();
			ProdItemLine pil = null;
			foreach (ProductionItem pt in pic)
			{
				if (pil == null || pil.IsFull)
				{
					pil = new ProdItemLine(pd, listPanel);
					// Used as the format string in ProdItemLine.ToolTipText, where it is filled
					// with the item's name or plural.
					pil.ToolTipBase = StringDB.LOC[1667];
					itemList.Add(pil);
				}
				pil.AddItem(pt, pic.GetCount(pt));
			}
			listPanel.ItemList = itemList;
		}
		/// <summary>
		/// Shows never-observed stars in range grouped by star type. Unexplored wormholes follow,
		/// grouped by Level. Only the star groups are sorted by count; the wormhole groups keep the
		/// order in which each level first appears in Game.sMap.Wormholes.
		/// </summary>
		private void SetUnexploredMode()
		{
			currentMode = Mode.UnexploredSystems;
			unexploredButton.Selected = true;
			List<Pair<Star.StarType, int>> sysList = new List<Pair<Star.StarType, int>>();
			foreach (Star s in AIHelper.StarsInRange(Game.UIPlayer))
			{
				// The reverse of the observed test used by the other system modes: only stars with
				// no recorded observation turn are counted.
				if (Game.UIPlayer.TurnStarObserved(s.Index) == -1)
				{
					Pair<Star.StarType, int> p = sysList.Find(delegate(Pair<Star.StarType, int> x) { return x.first == s.starType; });
					if (p == null)
					{
						p = new Pair<Star.StarType, int>(s.starType, 0);
						sysList.Add(p);
					}
					p.second++;
				}
			}
			sysList.Sort(delegate(Pair<Star.StarType, int> x, Pair<Star.StarType, int> y) { return -Comparer<int>.Default.Compare(x.second, y.second); });
			PanelDescriptor pd = Descriptor.GetSubPanel("SystemLine");

			List<IViewableListItem> itemList = new List<IViewableListItem>();
			SystemItemLine pil = null;
			foreach (Pair<Star.StarType, int> pai in sysList)
			{
				if (pil == null || pil.IsFull)
				{
					pil = new SystemItemLine(pd, listPanel);
					itemList.Add(pil);
				}
				string tt = pai.first.Name+"\n"+StringDB.LOC[1670];
				pil.AddItem(pai.first, pai.second, tt);
			}
			List<Pair<Wormhole, int>> whList = new List<Pair<Wormhole, int>>();
			foreach (Wormhole wh in Game.sMap.Wormholes)
			{
				if (!Game.UIPlayer.WormholeExplored(wh))
				{
					// Each known mouth counts separately, so a wormhole with both mouths known
					// adds 2. GetWormholes matching this returns two positions for it.
					if (Game.UIPlayer.WormholeMouthKnown(wh, 0))
					{
						// Grouped by Level. The first wormhole of each level supplies the icon and
						// size description for the whole group.
						Pair<Wormhole, int> p = whList.Find(delegate(Pair<Wormhole, int> w) { return w.first.Level == wh.Level; });
						if (p == null)
						{
							p = new Pair<Wormhole, int>(wh, 0);
							whList.Add(p);
						}
						p.second++;
					}
					if (Game.UIPlayer.WormholeMouthKnown(wh, 1))
					{
						Pair<Wormhole, int> p = whList.Find(delegate(Pair<Wormhole, int> w) { return w.first.Level == wh.Level; });
						if (p == null)
						{
							p = new Pair<Wormhole, int>(wh, 0);
							whList.Add(p);
						}
						p.second++;
					}
				}
			}
			// pil is not reset, so wormhole entries first fill any space left on the last star
			// line, and one line may mix both kinds.
			foreach (Pair<Wormhole, int> pai in whList)
			{
				if (pil == null || pil.IsFull)
				{
					pil = new SystemItemLine(pd, listPanel);
					itemList.Add(pil);
				}
				// The tooltip pairs the size description with the same localized line that follows
				// star and planet tooltips.
				string tt = pai.first.GetSizeDescription() + "\n" + StringDB.LOC[1670];		
				pil.AddItem(pai.first, pai.second,tt);
			}
			listPanel.ItemList = itemList;
		}
		/// <summary>
		/// Counts observed stars in range that the UI player believes nobody owns, twice: once by
		/// planet type and once by quality. Each such star appears in both groups, so the shown
		/// numbers add up to twice the star count. Planet groups are sorted by count; quality
		/// groups keep first-seen order.
		/// </summary>
		private void SetUninhabitedMode()
		{
			currentMode = Mode.UninhabitedSystems;
			uninhabitedButton.Selected = true;
			List<Pair<Star.PlanetType, int>> planetMap = new List<Pair<Star.PlanetType, int>>();
			List<Pair<Star.QualityType, int>> systemMap = new List<Pair<Star.QualityType, int>>();
			foreach (Star s in AIHelper.StarsInRange(Game.UIPlayer))
			{
				// Both tests must pass. GetUnInhabitedSystems repeats them, so a click lists
				// exactly the stars behind the count.
				if (Game.UIPlayer.PlayerBelievedToOwnStar(s.Index) == null)
					if (Game.UIPlayer.TurnStarObserved(s.Index) != -1)
					{
						Pair<Star.PlanetType, int> p = planetMap.Find(delegate(Pair<Star.PlanetType, int> x) { return x.first == s.planetType; });
						if (p == null)
						{
							p = new Pair<Star.PlanetType, int>(s.planetType, 0);
							planetMap.Add(p);
						}
						p.second++;
						Pair<Star.QualityType, int> q = systemMap.Find(delegate(Pair<Star.QualityType, int> x) { return x.first == s.Quality; });
						if (q == null)
						{
							q = new Pair<Star.QualityType, int>(s.Quality, 0);
							systemMap.Add(q);
						}
						q.second++;
					}
			}
			planetMap.Sort(delegate(Pair<Star.PlanetType, int> x, Pair<Star.PlanetType, int> y) { return -Comparer<int>.Default.Compare(x.second, y.second); });
			PanelDescriptor pd = Descriptor.GetSubPanel("SystemLine");

			List<IViewableListItem> itemList = new List<IViewableListItem>();
			SystemItemLine pil = null;
			foreach (Pair<Star.PlanetType,int> pai in planetMap)
			{
				if (pil == null ||pil.IsFull)
				{
					pil = new SystemItemLine(pd,listPanel);
					itemList.Add(pil);
				}
				string tt;
				// An invalid planet type gets a generic label here, and SystemLineEntry gives it a
				// generic icon as well.
				if (pai.first.isValid)
				{
					tt = pai.first.ScreenName + "\n" + StringDB.LOC[1670];
				}
				else
				{
					tt = StringDB.LOC[1669] + "\n" + StringDB.LOC[1670];
				}
				pil.AddItem(pai.first, pai.second, tt);
			}
			// As with wormholes, quality entries continue on the last planet line rather than
			// starting a fresh one.
			foreach (Pair<Star.QualityType, int> pai in systemMap)
			{
				if (pil == null || pil.IsFull)
				{
					pil = new SystemItemLine(pd, listPanel);
					itemList.Add(pil);
				}
				string tt = Star.GetLocQualityName(pai.first) + "\n" + StringDB.LOC[1670];
				pil.AddItem(pai.first, pai.second, tt);
			}

			listPanel.ItemList = itemList;
		}
		/// <summary>
		/// Each facility in each own colony adds 1 under its FacilityType, so the count is the
		/// number of buildings of that type.
		/// </summary>
		private void SetFacilityTypeMode()
		{
			currentMode = Mode.FacilityTypes;
			buildingButton.Selected = true;
			ProductionItemCollection<Armada2526.CoreTypes.FacilityType> pic = new ProductionItemCollection<FacilityType>();
			foreach (Colony c in Colony.ColoniesOf(Game.UIPlayer))
				foreach (Facility f in c.Facilities)
					pic.Add(f.FacilityType, 1);
			pic.SortByNumberDescending();
			PanelDescriptor pd = Descriptor.GetSubPanel("ProductionLine");
			List<IViewableListItem> itemList = new List<IViewableListItem>();
			ProdItemLine pil = null;
			foreach (FacilityType pt in pic)
			{
				if (pil == null || pil.IsFull)
				{
					pil = new ProdItemLine(pd,listPanel);
					pil.ToolTipBase = StringDB.LOC[1667];
					itemList.Add(pil);
				}
				pil.AddItem(pt, pic.GetCount(pt));
			}
			listPanel.ItemList = itemList;
		}

		/// <summary>
		/// Sums ground unit counts per type across own colonies. The UI player's covert agents are
		/// counted by type; agent types other than Spy and CovertUnit are ignored. If any agents
		/// exist, one extra system-style line with their entries is appended after the unit lines.
		/// </summary>
		private void SetGroundTypeMode()
		{
			currentMode = Mode.GroundUnitTypes;
			groundButton.Selected = true;
			ProductionItemCollection<GroundUnitType> pic = new ProductionItemCollection<GroundUnitType>();
			foreach (Colony c in Colony.ColoniesOf(Game.UIPlayer))
			{
				// Each colony is asked for its own count of every type it holds. Passing that
				// count to Add sums it across colonies, so 3 at one colony and 2 at another show
				// as 5.
				foreach (GroundUnitType pt in c.GroundUnits)
					pic.Add(pt, c.GroundUnits.GetCount(pt));
			}
			int spys = 0;
			int infils = 0;
			foreach (CovertAgent covAgent in Game.UIPlayer.CovertAgents)
			{
				if (covAgent.Type == CovertAgent.AgentType.CovertUnit)
					infils++;
				if(covAgent.Type == CovertAgent.AgentType.Spy)
					spys++;
			}
			pic.SortByNumberDescending();
			PanelDescriptor pd = Descriptor.GetSubPanel("ProductionLine");
			List<IViewableListItem> itemList = new List<IViewableListItem>();
			ProdItemLine pil = null;
			foreach (GroundUnitType pt in pic)
			{
				if (pil == null || pil.IsFull)
				{
					pil = new ProdItemLine(pd, listPanel);
					pil.ToolTipBase = StringDB.LOC[1667];
					itemList.Add(pil);
				}
				pil.AddItem(pt, pic.GetCount(pt));
			}
			// At most two agent entries exist, so a single fresh line with capacity four always
			// holds them.
			if (spys > 0 || infils > 0)
			{
				PanelDescriptor pdSys = Descriptor.GetSubPanel("SystemLine");
				// Uses the "SystemLine" layout because agents are shown through SystemLineEntry,
				// whose click branch lists colony positions rather than filtering colonies.
				SystemItemLine sil = new SystemItemLine(pdSys,listPanel);
				itemList.Add(sil);

				if (spys > 0)
				{
					string tt = StringDB.LOC[2035];
					sil.AddItem(CovertAgent.AgentType.Spy, spys, tt);
				}
				if (infils > 0)
				{
					string tt = StringDB.LOC[2034];
					sil.AddItem(CovertAgent.AgentType.CovertUnit, infils, tt);
				}

			}
			listPanel.ItemList = itemList;
		}
		private void SetDefenseTypeMode()
		{
			currentMode = Mode.DefenseTypes;
			defenseButton.Selected = true;
			// Works like ground units: each colony's own count per defence type is summed across
			// colonies.
			ProductionItemCollection<DefenceType> pic = new ProductionItemCollection<DefenceType>();
			foreach (Colony c in Colony.ColoniesOf(Game.UIPlayer))
				foreach (DefenceType pt in c.Defences)
					pic.Add(pt, c.Defences.GetCount(pt));
			pic.SortByNumberDescending();
			PanelDescriptor pd = Descriptor.GetSubPanel("ProductionLine");

			List<IViewableListItem> itemList = new List<IViewableListItem>();
			ProdItemLine pil = null;
			foreach (DefenceType pt in pic)
			{
				if (pil == null || pil.IsFull)
				{
					pil = new ProdItemLine(pd, listPanel);
					pil.ToolTipBase = StringDB.LOC[1667];
					itemList.Add(pil);
				}
				pil.AddItem(pt, pic.GetCount(pt));
			}

			listPanel.ItemList = itemList;
		}
		/// <summary>
		/// Collects every ship from the UI player's fleets, splits them into groups with
		/// Ship.FinderGrouper, and shows one icon per group with the group size, largest groups
		/// first.
		/// </summary>
		private void SetShipTypeMode()
		{
			currentMode = Mode.ShipTypes;
			shipButton.Selected = true;
			List<Ship> allShips = new List<Ship>();
			foreach (Fleet f in Fleet.FleetsOf(Game.UIPlayer))
			{
				allShips.AddRange(f.GetShips());
			}
			List<List<Ship>> shipList = Utils.Group<Ship>(allShips,Ship.FinderGrouper);
			// Sorted by group size, largest first. Groups of equal size keep no guaranteed order.
			shipList.Sort(delegate(List<Ship> x, List<Ship> y) { return -Comparer<int>.Default.Compare(x.Count, y.Count); });
			PanelDescriptor pd = Descriptor.GetSubPanel("ProductionLine");
			List<IViewableListItem> itemList = new List<IViewableListItem>();
			ProdItemLine pil = null;
			foreach (List<Ship> shipLot in shipList)
			{
				{
					if (pil == null || pil.IsFull)
					{
						pil = new ProdItemLine(pd, listPanel);
						pil.ToolTipBase = StringDB.LOC[1666];
						itemList.Add(pil);
					}
					// The first ship's Type stands for its whole group, both for the icon and for
					// the ShipType the click handler filters fleets by.
					pil.AddItem(shipLot[0].Type, shipLot.Count);
				}
			}
			listPanel.ItemList = itemList;
		}
		/// <summary>
		/// Creates every mode button from descriptor entries of the same base name. Each gets a
		/// localized tooltip and a click handler that only forwards its mode to SetMode.
		/// </summary>
		private void CreateButtons()
		{
			shipButton = Descriptor.CreateButton("ShipButton");
			shipButton.Location=Descriptor.GetPoint("ShipButtonPos");
			shipButton.ToolTipText = StringDB.LOC[1658];
			shipButton.Click +=new EventHandler(shipButton_Click);
			Controls.Add(shipButton);
			defenseButton = Descriptor.CreateButton("DefenseButton");
			defenseButton.Location=Descriptor.GetPoint("DefenseButtonPos");
			defenseButton.ToolTipText = StringDB.LOC[1659];
			defenseButton.Click +=new EventHandler(defenseButton_Click);
			Controls.Add(defenseButton);
			groundButton = Descriptor.CreateButton("GroundButton");
			groundButton.Location=Descriptor.GetPoint("GroundButtonPos");
			groundButton.ToolTipText = StringDB.LOC[1660];
			groundButton.Click +=new EventHandler(groundButton_Click);
			Controls.Add(groundButton);
			buildingButton = Descriptor.CreateButton("BuildingButton");
			buildingButton.Location=Descriptor.GetPoint("BuildingButtonPos");
			buildingButton.ToolTipText = StringDB.LOC[1661];
			buildingButton.Click +=new EventHandler(buildingButton_Click);
			Controls.Add(buildingButton);
			uninhabitedButton = Descriptor.CreateButton("UninhabitedButton");
			uninhabitedButton.Location=Descriptor.GetPoint("UninhabitedButtonPos");
			uninhabitedButton.ToolTipText = StringDB.LOC[1662];
			uninhabitedButton.Click +=new EventHandler(uninhabitedButton_Click);
			Controls.Add(uninhabitedButton);
			unexploredButton = Descriptor.CreateButton("UnexploredButton");
			unexploredButton.Location=Descriptor.GetPoint("UnexploredButtonPos");
			unexploredButton.ToolTipText = StringDB.LOC[1663];
			unexploredButton.Click +=new EventHandler(unexploredButton_Click);
			Controls.Add(unexploredButton);
			productionButton = Descriptor.CreateButton("ProductionButton");
			productionButton.Location=Descriptor.GetPoint("ProductionButtonPos");
			productionButton.ToolTipText = StringDB.LOC[1665];
			productionButton.Click +=new EventHandler(productionButton_Click);
			Controls.Add(productionButton);
			foreignBuildingButton = Descriptor.CreateButton("ForeignBuildingButton");
			foreignBuildingButton.Location=Descriptor.GetPoint("ForeignBuildingButtonPos");
			foreignBuildingButton.ToolTipText = StringDB.LOC[1664];
			foreignBuildingButton.Click +=new EventHandler(foreignBuildingButton_Click);
			Controls.Add(foreignBuildingButton);

			resourcesButton = Descriptor.CreateButton("ResourcesButton");
			resourcesButton.Location = Descriptor.GetPoint("ResourcesButtonPos");
			resourcesButton.ToolTipText = StringDB.LOC[1995];
			resourcesButton.Click+= new EventHandler(resourcesButton_Click);
			Controls.Add(resourcesButton);

			playerButton = Descriptor.CreateButton("PlayerButton");
			playerButton.Location = Descriptor.GetPoint("PlayerButtonPos");
			playerButton.ToolTipText = StringDB.LOC[1994];
			playerButton.Click +=new EventHandler(playerButton_Click);
			Controls.Add(playerButton);
		}

		/// <summary>
		/// Returns the positions of stars that pass the same unowned and observed tests as
		/// SetUninhabitedMode and have the given planet type.
		/// </summary>
		private List<SPos> GetUnInhabitedSystems(Star.PlanetType planetType)
		{
			List<SPos> retVal = new List<SPos>();
			foreach (Star s in AIHelper.StarsInRange(Game.UIPlayer))
			{
				if (Game.UIPlayer.PlayerBelievedToOwnStar(s.Index) == null)
					if (Game.UIPlayer.TurnStarObserved(s.Index) != -1)
						if (s.planetType == planetType)
						{
							retVal.Add(s.Pos);
						}
			}
			return retVal;
		}
		/// <summary>
		/// Uses the same tests as the planet-type overload, but matches on star quality instead.
		/// </summary>
		private List<SPos> GetUnInhabitedSystems(Star.QualityType quality)
		{
			List<SPos> retVal = new List<SPos>();
			foreach (Star s in AIHelper.StarsInRange(Game.UIPlayer))
			{
				if (Game.UIPlayer.PlayerBelievedToOwnStar(s.Index) == null)
					if (Game.UIPlayer.TurnStarObserved(s.Index) != -1)
						if (s.Quality == quality)
						{
							retVal.Add(s.Pos);
						}
			}
			return retVal;
		}
		/// <summary>
		/// Returns the positions of never-observed stars in range with the given star type,
		/// matching the star part of SetUnexploredMode.
		/// </summary>
		private List<SPos> GetUnexploredSystems(Star.StarType starType)
		{
			List<SPos> retVal = new List<SPos>();
			foreach (Star s in AIHelper.StarsInRange(Game.UIPlayer))
			{
				if (Game.UIPlayer.TurnStarObserved(s.Index) == -1)
				{
					if (s.starType == starType)
						retVal.Add(s.Pos);
				}
			}
			return retVal;
		}
		/// <summary>
		/// Adds one position per matching facility, so a colony holding several of that player's
		/// facilities appears once per facility.
		/// </summary>
		private List<SPos> GetForeignBuildings(Player p)
		{
			List<SPos> retVal = new List<SPos>();
			foreach (Facility f in Game.UIPlayer.ForeignFacilities)
			{
				if (f.Colony.ControllingPlayer == p)
				{
					retVal.Add(f.Colony.Pos);
				}
			}
			return retVal;
		}


		/// <summary>
		/// Returns the position of each agent's colony, one per agent of the given type.
		/// </summary>
		private List<SPos> GetAgents(CovertAgent.AgentType agentType)
		{
			List<SPos> retVal = new List<SPos>();
			foreach (CovertAgent covAgent in Game.UIPlayer.CovertAgents)
			{
				if (covAgent.Type == agentType)
				{
					retVal.Add(covAgent.Colony.Pos);
				}
			}
			return retVal;
		}
		/// <summary>
		/// Uses the same star and feature rules as SetResources, but collects star positions
		/// instead of counts. The break after a match makes each star appear at most once.
		/// </summary>
		private List<SPos> GetResources(SystemFeature feature)
		{
			List<SPos> retVal = new List<SPos>();
			Player locale = Game.UIPlayer;
			Player player = locale;
			bool isSurveyed;
			Colony col;
			foreach (Star star in AIHelper.StarsInRange(locale))
			{
				if (locale.TurnStarObserved(star.Index) != -1)
				{
					isSurveyed = locale.Surveyed(star.Index);
					col = Colony.GetColonyAt(star.Pos);
					if (col != null && col.ControllingPlayer == player)
					{
						foreach (SystemFeature sf in col.SystemFeatures)
						{
							if (sf.Name == feature.Name)
							{
								retVal.Add(star.Pos);
								// Stops after the first match so a star is not added twice for
								// features that share a name.
								break;
							}
						}
					}
					else if (col == null)
					{
						foreach (SystemFeature sf in star.DiscoveredFeatures)
						{
							if (sf.Visibility != SystemFeature.DiscoveryType.Survey ||
								isSurveyed)
							{
								if (sf.Visibility != SystemFeature.DiscoveryType.Colony)
								{
									if (sf.Name == feature.Name)
									{
										retVal.Add(star.Pos);
										break;
									}
								}
							}
						}
					}
				}
			}
			return retVal;
		}
		/// <summary>
		/// Converts the indices of stars the UI player believes p owns into map positions, using
		/// the same call SetPlayers counts with.
		/// </summary>
		private List<SPos> GetPlayerStars(Player p)
		{
			List<SPos> retVal = new List<SPos>();
			List<int> stars = Game.UIPlayer.GetStarsBelievedOwnedByPlayer(p);
			foreach (int i in stars)
			{
				retVal.Add(Game.sMap.GetStar(i).Pos);
			}
			return retVal;
		}
		/// <summary>
		/// Returns every known mouth of unexplored wormholes at the given level. Mouth index 0
		/// gives Mouth1 and index 1 gives Mouth2, matching the per-mouth count in
		/// SetUnexploredMode.
		/// </summary>
		private List<SPos> GetWormholes(int level)
		{
			List<SPos> retVal = new List<SPos>();
			foreach (Wormhole wh in Game.sMap.Wormholes)
			{
				if (wh.Level == level && !Game.UIPlayer.WormholeExplored(wh))
				{
					if(Game.UIPlayer.WormholeMouthKnown(wh,0))
						retVal.Add(wh.Mouth1);
					if(Game.UIPlayer.WormholeMouthKnown(wh,1))
						retVal.Add(wh.Mouth2);
				}
			}
			return retVal;
		}
		/// <summary>
		/// Like every button handler below, this only passes its mode to SetMode.
		/// </summary>
		private void playerButton_Click(object sender, EventArgs e)
		{
			SetMode(Mode.Players);
		}
		private void resourcesButton_Click(object sender, EventArgs e)
		{
			SetMode(Mode.Resources);
		}
		private void foreignBuildingButton_Click(object sender, EventArgs e)
		{
			SetMode(Mode.ForeignBuildings);
		}
		private void productionButton_Click(object sender, EventArgs e)
		{
			SetMode(Mode.Production);
		}
		private void unexploredButton_Click(object sender, EventArgs e)
		{
			SetMode(Mode.UnexploredSystems);
		}
		private void uninhabitedButton_Click(object sender, EventArgs e)
		{
			SetMode(Mode.UninhabitedSystems);
		}
		private void buildingButton_Click(object sender, EventArgs e)
		{
			SetMode(Mode.FacilityTypes);
		}
		private void groundButton_Click(object sender, EventArgs e)
		{
			SetMode(Mode.GroundUnitTypes);
		}
		private void defenseButton_Click(object sender, EventArgs e)
		{
			SetMode(Mode.DefenseTypes);
		}
		private void shipButton_Click(object sender, EventArgs e)
		{
			SetMode(Mode.ShipTypes);
		}
		/// <summary>
		/// Acts only on a left click over an icon that MouseMoveInItem has highlighted. Each branch
		/// also checks currentMode, so an entry acts only in its own mode. Production lines set a
		/// fleet or colony filter delegate; system lines set an explicit SystemList of positions.
		/// </summary>
		private void listPanel_MouseClick(object sender, MouseEventArgs e)
		{
			// Other mouse buttons are ignored entirely, with no sound and no change to the viewer.
			if (e.Button != MouseButtons.Left)
				return;
			IViewableListItem mousedItem = listPanel.ItemUnderMouse;
			if (mousedItem is ProdItemLine)
			{
				ProdItemLine pil = mousedItem as ProdItemLine;
				// This is null when no icon is highlighted, for example when the pointer is in a
				// gap between icons, and then the click does nothing.
				ProductionItem pi = pil.ItemUnderMouse;
				if (pi == null)
					return;
				Sound2D.PlayUI("SpinnerButton");
				if (pi is ShipType && currentMode == Mode.ShipTypes)
				{
					// The delegate captures pi. The viewer then keeps only fleets containing at
					// least one ship of that type.
					viewer.FleetFilter = delegate(Fleet x) { return x.Contains(pi as ShipType); };
					// If the viewer is already showing fleets, only UpdateContents applies the new
					// filter. Otherwise only Mode is assigned. Every branch below follows the same
					// pattern.
					if (viewer.Mode != ListViewer.DisplayMode.Fleets)
						viewer.Mode = ListViewer.DisplayMode.Fleets;
					else
						viewer.UpdateContents(true);
				}
				else if (pi is DefenceType && currentMode == Mode.DefenseTypes)
				{
					viewer.ColonyFilter = delegate(Colony x) { return x.Defences.GetCount(pi as DefenceType) > 0; };
					if (viewer.Mode != ListViewer.DisplayMode.Colonies)
						viewer.Mode = ListViewer.DisplayMode.Colonies;
					else
						viewer.UpdateContents(true);
				}
				else if (pi is GroundUnitType && currentMode == Mode.GroundUnitTypes)
				{
					viewer.ColonyFilter = delegate(Colony x) { return x.GroundUnits.GetCount(pi as GroundUnitType) > 0; };
					if (viewer.Mode != ListViewer.DisplayMode.Colonies)
						viewer.Mode = ListViewer.DisplayMode.Colonies;
					else
						viewer.UpdateContents(true);
				}
				else if (pi is FacilityType && currentMode == Mode.FacilityTypes)
				{
					// A colony passes if any of its facilities has exactly this FacilityType
					// instance.
					viewer.ColonyFilter = delegate(Colony x) { return x.Facilities.Exists(delegate(Facility f) { return f.FacilityType == pi; }); };
					if (viewer.Mode != ListViewer.DisplayMode.Colonies)
						viewer.Mode = ListViewer.DisplayMode.Colonies;
					else
						viewer.UpdateContents(true);
				}
				else if (currentMode == Mode.Production)
				{
					// This branch takes any ProductionItem kind. A colony passes if any of its
					// production queues contains the item.
					viewer.ColonyFilter = delegate(Colony x) { return x.ProductionQueueList.Exists(delegate(ProductionQueue pq) { return pq.ContainsItem(pi); }); };
					if (viewer.Mode != ListViewer.DisplayMode.Colonies)
						viewer.Mode = ListViewer.DisplayMode.Colonies;
					else
						viewer.UpdateContents(true);
				}
			}
			else if (mousedItem is SystemItemLine)
			{
				SystemItemLine sil = mousedItem as SystemItemLine;
				// This is the SystemLineEntry at the line's highlighted index, or null when no
				// icon is highlighted.
				SystemLineEntry sle = sil.ItemUnderMouse;
				if (sle == null)
					return;
				Sound.Sound2D.PlayUI("SpinnerButton");
				// Each SystemLineEntry constructor sets only one identifying field, so the field
				// tests tell entry kinds apart. Player entries serve both ForeignBuildings and
				// Players and are separated only by currentMode.
				if (sle.starType != null && currentMode == Mode.UnexploredSystems)
				{
					viewer.SystemList = GetUnexploredSystems(sle.starType);
					if (viewer.Mode != ListViewer.DisplayMode.Systems)
						viewer.Mode = ListViewer.DisplayMode.Systems;
					else
						viewer.UpdateContents(true);
				}
				else if (sle.planetType != null && currentMode == Mode.UninhabitedSystems)
				{
					viewer.SystemList = GetUnInhabitedSystems(sle.planetType);
					if (viewer.Mode != ListViewer.DisplayMode.Systems)
						viewer.Mode = ListViewer.DisplayMode.Systems;
					else
						viewer.UpdateContents(true);
				}
				else if (sle.player != null && currentMode == Mode.ForeignBuildings)
				{
					viewer.SystemList = GetForeignBuildings(sle.player);
					if (viewer.Mode != ListViewer.DisplayMode.Systems)
						viewer.Mode = ListViewer.DisplayMode.Systems;
					else
						viewer.UpdateContents(true);
				}
				else if (sle.player != null && currentMode == Mode.Players)
				{
					viewer.SystemList = GetPlayerStars(sle.player);
					if (viewer.Mode != ListViewer.DisplayMode.Systems)
						viewer.Mode = ListViewer.DisplayMode.Systems;
					else
						viewer.UpdateContents(true);
				}

				else if (sle.systemQuality != null && currentMode == Mode.UninhabitedSystems)
				{
					// systemQuality is nullable so that an unset value can be told from a real
					// quality; .Value is read only after the null check.
					viewer.SystemList = GetUnInhabitedSystems(sle.systemQuality.Value);
					if (viewer.Mode != ListViewer.DisplayMode.Systems)
						viewer.Mode = ListViewer.DisplayMode.Systems;
					else
						viewer.UpdateContents(true);
				}
				else if (sle.isWormhole && currentMode == Mode.UnexploredSystems)
				{
					// A wormhole entry carries only a flag and a level, so the click lists every
					// unexplored wormhole mouth of that level.
					viewer.SystemList = GetWormholes(sle.level);
					if (viewer.Mode != ListViewer.DisplayMode.Systems)
						viewer.Mode = ListViewer.DisplayMode.Systems;
					else
						viewer.UpdateContents(true);
				}
				else if (sle.systemFeature != null && currentMode == Mode.Resources)
				{
					viewer.SystemList = GetResources(sle.systemFeature);
					if (viewer.Mode != ListViewer.DisplayMode.Systems)
						viewer.Mode = ListViewer.DisplayMode.Systems;
					else
						viewer.UpdateContents(true);
				}
                else if (sle.agent != null && currentMode == Mode.GroundUnitTypes)
				{
					// agent is nullable like systemQuality. Spy and covert-unit entries both land
					// here and differ only in the type passed on.
					viewer.SystemList = GetAgents(sle.agent.Value);
					if (viewer.Mode != ListViewer.DisplayMode.Systems)
						viewer.Mode = ListViewer.DisplayMode.Systems;
					else
						viewer.UpdateContents(true);
				}
			}
		}
		/// <summary>
		/// Tracks one hovered line at a time. When the pointer moves onto a different line, the
		/// previous line gets MouseLeave to clear its highlight. The current line then works out
		/// which icon, if any, is under the pointer.
		/// </summary>
		private void listPanel_MouseMove(object sender, MouseEventArgs e)
		{
			IViewableListItem il = listPanel.ItemUnderMouse;
			if (il is ItemLineBase)
			{
				ItemLineBase pil = il as ItemLineBase;
				if (pil != currentMousePIL)
				{
					if (currentMousePIL != null)
						currentMousePIL.MouseLeave();
					currentMousePIL = pil;
				}
				pil.MouseMoveInItem();
			}
			else
			{
				if (currentMousePIL != null)
					currentMousePIL.MouseLeave();
				currentMousePIL = null;
			}
		}

		/// <summary>
		/// Leaving the scroll panel clears the highlight of the last hovered line and forgets it.
		/// </summary>
		private void listPanel_MouseLeave(object sender, EventArgs e)
		{
			if (currentMousePIL != null)
				currentMousePIL.MouseLeave();
			currentMousePIL = null;
		}
		/// <summary>
		/// One icon on a SystemItemLine: an image, a tooltip and one identifying field. Each
		/// constructor fills the field for its kind, which listPanel_MouseClick tests to choose a
		/// branch. Quality and agent are nullable value types so an unset value is distinguishable.
		/// </summary>
		private class SystemLineEntry
		{
			public Bitmap bm;
			public string toolTip;
			public Star.StarType starType;
			public Star.PlanetType planetType;
			public Star.QualityType? systemQuality;
			public SystemFeature systemFeature;
			public bool isWormhole;
			public int level;
			public Player player;
			public CovertAgent.AgentType? agent;
			public SystemLineEntry(Star.StarType st, string tt)
			{
				toolTip = tt;
				starType = st;
				// Builds the image name from the star type's texture element. Planet types below
				// use the same pattern.
				string pmTexture = "@" + st.TextureElementName + "_Frame0";
				bm = Armada.imageManager.LoadFile(pmTexture);
			}
			public SystemLineEntry(Star.PlanetType pt, string tt)
			{
				toolTip = tt;
				planetType = pt;
				string tex;
				if (pt.isValid)
				{
					tex = "@" + pt.TextureElementName + "_Frame0";
				}
				else
				{
					tex = "@NoPlanetIcon";
				}
				bm = Armada.imageManager.LoadFile(tex);
			}
			public SystemLineEntry(Player p, string tt)
			{
				toolTip = tt;
				player = p;
				// Player entries reuse the player's small symbol bitmap rather than loading an
				// image by name.
				bm = p.Symbols.SmallSymbol;
			}
			public SystemLineEntry(Star.QualityType q, string tt)
			{
				toolTip = tt;
				systemQuality = q;
				string pmTexture = Star.GetQualityIconName(q);
				bm = Armada.imageManager.LoadFile(pmTexture);
			}
			public SystemLineEntry(Wormhole w, string tt)
			{
				toolTip = tt;
				bm = w.GetBitmap();
				// Only the level and a flag are stored, not the wormhole itself, which is enough
				// for GetWormholes.
				level = w.Level;
				isWormhole = true;
			}
			public SystemLineEntry(SystemFeature sf)
			{
				// Feature entries take their tooltip straight from the feature Name; this is the
				// one constructor without a tooltip parameter.
				toolTip = sf.Name;
				systemFeature = sf;
				bm = sf.Icon;
			}
            public SystemLineEntry(CovertAgent.AgentType at, string tt)
			{
				toolTip = tt;
				agent = at;
                switch (at)
                {
                    case CovertAgent.AgentType.Spy:
                        bm = Armada.imageManager.LoadFile("@SpyIcon");
                        break;
                    case CovertAgent.AgentType.CovertUnit:
                        // Uses the icon of the first ground unit type found with the CovertOps
                        // capability.
                        bm = (GroundUnitType.Types.Find(delegate(GroundUnitType x) { return x.Has(CapabilityType.CovertOps); })).Icon;
                        break;
                    // Any agent type other than Spy and CovertUnit falls back to a separate fixed
                    // icon.
                    default:
                        bm = Armada.imageManager.LoadFile("@NanoSpyIcon");
                        break;
                }
			}
		}
		/// <summary>
		/// A row of up to four SystemLineEntry icons with counts beneath. Each AddItem appends to
		/// items and to the base itemCounts together, so index j in one list matches index j in the
		/// other. The overloads differ only in which SystemLineEntry constructor they call.
		/// </summary>
		private class SystemItemLine:ItemLineBase
		{
			private List<SystemLineEntry> items = new List<SystemLineEntry>();
			private Pen highLightPen;
			public SystemItemLine(PanelDescriptor pd, ListViewerPanel cnt):base(pd,cnt)
			{
				maxItems = 4;
				// Highlighting on this line draws an outline with the descriptor's pen, not the
				// fill brush that the base class loads.
				highLightPen = descriptor.GetColor("HighlightColor").pen;
			}

			public override bool IsFull
			{
				get { return items.Count >= maxItems; }
			}

			public override int NumItems
			{
				get { return items.Count; }
			}

			public void AddItem(Star.StarType st, int num, string tt)
			{
				SystemLineEntry sle = new SystemLineEntry(st,tt);
				items.Add(sle);
				itemCounts.Add(num);
			}
			public void AddItem(Star.PlanetType pt, int num, string tt)
			{
				SystemLineEntry sle = new SystemLineEntry(pt,tt);
				items.Add(sle);
				itemCounts.Add(num);
			}
			internal void AddItem(Player p, int num, string tt)
			{
				SystemLineEntry sle = new SystemLineEntry(p,tt);
				items.Add(sle);
				itemCounts.Add(num);
			}
			internal void AddItem(Star.QualityType q, int num, string tt)
			{
				SystemLineEntry sle = new SystemLineEntry(q,tt);
				items.Add(sle);
				itemCounts.Add(num);
			}
			internal void AddItem(Wormhole wh, int num, string tt)
			{
				SystemLineEntry sle = new SystemLineEntry(wh, tt);
				items.Add(sle);
				itemCounts.Add(num);
			}
			internal void AddItem(SystemFeature sf, int num)
			{
				SystemLineEntry sle = new SystemLineEntry(sf);
				items.Add(sle);
				itemCounts.Add(num);
			}
            internal void AddItem(CovertAgent.AgentType ca, int num, string tt)
			{
				SystemLineEntry sle = new SystemLineEntry(ca,tt);
				items.Add(sle);
				itemCounts.Add(num);
			}
			/// <summary>
			/// highlightedItem is kept by MouseMoveInItem either as -1 or as an index below
			/// NumItems, so the lookup stays inside items.
			/// </summary>
			public SystemLineEntry ItemUnderMouse
			{
				get
				{
					if (highlightedItem == -1)
					{
						return null;
					}
					return items[highlightedItem];
				}
			}

			/// <summary>
			/// Records drawPos so later hit tests can turn cursor positions into line-local
			/// coordinates. Icons are laid out left to right in steps of itemWidth from
			/// firstItemPos, and counts in the same steps from numberPos. With itemWidth 40, icons
			/// start at offsets 0, 40, 80 and 120.
			/// </summary>
			public override void Paint(Graphics g, Rectangle r)
			{
				drawPos = r.Location;
				Rectangle iconRect = new Rectangle(firstItemPos, itemSize);
				iconRect.Offset(r.Location);
				Point numPoint = numberPos;
				numPoint.Offset(r.Location);
				for (int j = 0; j < items.Count; j++)
				{
					Bitmap bm = items[j].bm;
					g.DrawImage(bm,iconRect);
					// The outline is drawn after the icon, so it sits on top of the image.
					if (highlightedItem == j)
					{
						g.DrawRectangle(highLightPen, iconRect);
					}
					iconRect.X += itemWidth;
				}
				foreach (int n in itemCounts)
				{
					g.DrawString(n.ToString(), numStyle.font, numStyle.brush, numPoint);
					numPoint.X += itemWidth;
				}
			}
			/// <summary>
			/// Hit-tests the live cursor position with the same geometry as MouseMoveInItem,
			/// without using highlightedItem. It returns an empty string over gaps, and the setter
			/// ignores values.
			/// </summary>
			public override string ToolTipText
			{
				get
				{
					Point pt = container.PointToClient(Cursor.Position);
					pt.X -= drawPos.X;
					pt.Y -= drawPos.Y;
					Rectangle iconRect = new Rectangle(firstItemPos, itemSize);
					for (int j = 0; j < items.Count; j++)
					{
						if (iconRect.Contains(pt))
						{
							return items[j].toolTip;
						}
						iconRect.X += itemWidth;
					}
					return "";
				}
				set { }
			}
		}
		/// <summary>
		/// A row of up to four production items such as ship, defence, ground unit or facility
		/// types, each with its count. Tooltips are built from ToolTipBase.
		/// </summary>
		private class ProdItemLine : ItemLineBase
		{
			private List<ProductionItem> items = new List<ProductionItem>();
			public ProdItemLine(PanelDescriptor pd, ListViewerPanel cnt):base(pd,cnt)
			{
				maxItems = 4;
			}
			public override bool IsFull
			{
				get { return items.Count >= maxItems; }
			}

			public override int NumItems
			{
				get { return items.Count; }
			}
			public void AddItem(ProductionItem pi, int num)
			{
				items.Add(pi);
				itemCounts.Add(num);
			}
			public ProductionItem ItemUnderMouse
			{
				get
				{
					if (highlightedItem == -1)
					{
						return null;
					}
					return items[highlightedItem];
				}
			}
			public override void Paint(Graphics g, Rectangle r)
			{
				drawPos = r.Location;
				Rectangle iconRect = new Rectangle(firstItemPos, itemSize);
				iconRect.Offset(r.Location);
				Point numPoint = numberPos;
				numPoint.Offset(r.Location);

				for (int j = 0; j < items.Count; j++)
				{
					Bitmap bm;
					// Military items are drawn with their Icon property; all other items use
					// ProductionIcon.
					if(items[j] is MilitaryProductionItem)
					{
						MilitaryProductionItem mpi = items[j] as MilitaryProductionItem;
						bm = mpi.Icon;
					}
					else
						bm = items[j].ProductionIcon;
					if (highlightedItem == j)
					{
						// The highlight is filled before the image is drawn, so the icon appears
						// over a coloured background.
						g.FillRectangle(highlightBrush, iconRect);
					}
					g.DrawImage(bm, iconRect);
					iconRect.X += itemWidth;
				}
				for(int j = 0;j<items.Count;j++)
				{
					g.DrawString(itemCounts[j].ToString(), numStyle.font, numStyle.brush, numPoint);
					numPoint.X += itemWidth;
				}
			}
			public override string ToolTipText
			{
				get
				{
					Point pt = container.PointToClient(Cursor.Position);
					pt.X -= drawPos.X;
					pt.Y -= drawPos.Y;
					Rectangle iconRect = new Rectangle(firstItemPos, itemSize);
					for (int j = 0; j < items.Count; j++)
					{
						if (iconRect.Contains(pt))
						{
							// For facility types under a set language other than "en", the
							// singular Name is always used. Otherwise a count of 1 gives Name and
							// any other count gives Plural, so 1 shows Name while 3 or 0 shows
							// Plural.
							if (items[j] is FacilityType && (Armada.Language != "" && Armada.Language != "en"))
							{
								return string.Format(base.ToolTipBase, items[j].Name);
							}
							else
							{
								return string.Format(base.ToolTipBase, (itemCounts[j] == 1 ? items[j].Name : items[j].Plural));
							}
						}
						iconRect.X += itemWidth;
					}
					return "";
				}
				set { }
			}
		}
		/// <summary>
		/// Shared base for both line kinds. It reads geometry from the "SystemLine" or
		/// "ProductionLine" sub-panel, keeps the per-icon counts and tracks which icon is
		/// highlighted. Subclasses own the item list, and NumItems must report its length so hit
		/// testing covers every icon.
		/// </summary>
		private abstract class ItemLineBase:IViewableListItem,IAutoToolTip
		{
			protected PanelDescriptor descriptor;
			protected Point firstItemPos;
			protected Point numberPos;
			protected int itemWidth;
			protected Size itemSize;
			protected TextStyle numStyle;
			protected Brush highlightBrush;
			/// <summary>
			/// Set by each Paint call. Until the first paint it is the default point, and hit tests
			/// assume the line sits at the container origin.
			/// </summary>
			protected Point drawPos;
			protected List<int> itemCounts = new List<int>();
			protected int maxItems = 4;
			/// <summary>
			/// -1 means no icon is highlighted; otherwise it indexes the subclass's items.
			/// </summary>
			protected int highlightedItem = -1;
			protected ListViewerPanel container;
			public ItemLineBase(PanelDescriptor pd, ListViewerPanel cnt)
			{
				descriptor = pd;
				container = cnt;
				firstItemPos = descriptor.GetPoint("FirstItemPos");
				numberPos = descriptor.GetPoint("NumberPos");
				itemWidth = descriptor.GetValue("ItemWidth");
				Point tmpSize = descriptor.GetPoint("ItemSize");
				itemSize = new Size(tmpSize.X,tmpSize.Y);
				numStyle = descriptor.GetTextStyle("NumberStyle");
				highlightBrush = descriptor.GetColor("HighlightColor").brush;
			}
			public string ToolTipBase
			{
				get;
				set;
			}
			public abstract bool IsFull
			{
				get;
			}
			public abstract int NumItems
			{
				get;
			}
			/// <summary>
			/// Converts the cursor to container client coordinates, then to line-local ones via
			/// drawPos, and tests each icon rectangle. Refresh runs only when the highlight
			/// changes, so repeated moves over the same icon cause no repaint. With firstItemPos.X
			/// 10, itemWidth 40 and icons 32 wide, local x 55 lands in icon 1, which covers 50 to
			/// 81.
			/// </summary>
			public void MouseMoveInItem()
			{
				Point pt = container.PointToClient(Cursor.Position);
				pt.X -= drawPos.X;
				pt.Y -= drawPos.Y;
				Rectangle iconRect = new Rectangle(firstItemPos, itemSize);
				for (int j = 0; j < NumItems; j++)
				{
					if (iconRect.Contains(pt))
					{
						if (highlightedItem != j)
						{
							highlightedItem = j;
							container.Refresh();
						}
						return;
					}
					iconRect.X += itemWidth;
				}
				if (highlightedItem != -1)
				{
					highlightedItem = -1;
					container.Refresh();
				}
			}
			/// <summary>
			/// Clears the highlight and repaints only if an icon was highlighted.
			/// </summary>
			public void MouseLeave()
			{
				if (highlightedItem != -1)
				{
					highlightedItem = -1;
					container.Refresh();
				}
			}
			public abstract void Paint(Graphics g, Rectangle r);
			public int Height
			{
				// Every line has the fixed height of its descriptor, whatever it holds.
				get { return descriptor.Size.Height; }
			}

			public abstract string ToolTipText
			{
				get;
				set;
			}

			/// <summary>
			/// Lines host no child controls; this returns null, and PositionControls below does
			/// nothing.
			/// </summary>
			public IEnumerable<Control> Controls
			{
				get { return null; }
			}

			public void PositionControls(Rectangle r)
			{
			}
		}
	}

	
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;

using Armada2526.CoreTypes;
using Armada2526.Campaign;
using Armada2526.Diplomacy;
using System.Diagnostics;
using static Armada2526.Campaign.MovePath;

namespace Armada2526.CoreGame
{
	/// <summary>
	/// Order objects as returned from the UI when the player makes an order.
	/// </summary>
	[Serializable]
	internal partial class Order
	{
		#region Enumerations

		/// <summary>
		/// Order kinds are stored as their integer values, both in serialized orders and in the AI
		/// sync bytes. Inserting or reordering members shifts those numbers for every member after
		/// the change.
		/// </summary>
		protected enum OrderType
		{
			Move,
			Load,
			Unload,
			FoundColony,
			QueueForProduction,
			RemoveFromProductionQueue,
			MoveInProductionQueue,
			RemoveBuilding,
			RemoveDefenses,
			RemoveGroundUnits,
			ExploreWormhole,
			CreateShuttleRun,
			CancelMove,
			ScrapShips,			
			AutoControlShips,
			SetPopulationPolicies,
			RenameColony,
			ChangeTaxRate,
			StartTechResearch,
			CancelTechResearch,
			SetResearchProportion,
			SetAutoManageExpenses,
			SetAutoManage,
			SetAutoManagePolicy,
			SetAutoManageItems,
			NewSkumkworksItem,
			RespondToNegotiation,
			RespondToDefensiveAlliance,
			BattleResult,
			BattleAction,
			SetRallyPoint,
			ClearRallyPoint,
			CancelObligation,
			SetTradePolicy,         
			ChangeNotifyAddress,

			SendChatMessage,
			RevealTech,
			RemoveAgent,
			CreateAgent,
			DeclareWar,
			Suicide,
			AssignPopulation,
		}

		#endregion

		#region Member variables

		/// <summary>
		/// The order as an order enum
		/// </summary>
		protected OrderType order;

		/// <summary>
		/// The indices of each ship in this order
		/// See Ship.GetOrderTag
		/// </summary>
		protected List<int> shipIndices;

		/// <summary>
		/// The position for this order, if this is not a colony order 
		/// (ie if this order does not need to be for a specific colony)
		/// </summary>
		protected SPos pos;		

		/// <summary>
		/// The cargo item to carry
		/// </summary>
		protected CargoItem cargo;

		/// <summary>
		/// Items to add to the queue, or remove from a queue
		/// </summary>
		protected ProductionItem itemType;

		/// <summary>
		/// The number of items to remove from the queue
		/// </summary>
		protected int numberToRemove;

		/// <summary>
		/// Restricted movement
		/// </summary>
		protected MovementRestriction moveRestrictions;

		/// <summary>
		/// AI tag for restricted movement
		/// </summary>
		protected uint aiTag;

		/// <summary>
		/// Used in queue for production and remove from queue
		/// </summary>
		protected ProductionItem productionItem;		

		[NonSerialized]
		protected Player player;

		[NonSerialized]
		protected Colony colony;

		[NonSerialized]
		protected Facility facility;

		private int intParam1, intParam2, intParam3, intParam4;    
		private bool boolParam1, boolParam2, boolParam3, boolParam4;
		private string stringParam1;
		private Negotiation negotiation;
		private BattleAftermath battleResult;    
		private int serializedPlayerIndex;
		private int serializedColonyTag;
		private int serializedFacilityIndex;

		/// <summary>
		/// A list of all the orders which have not yet been executed
		/// </summary>
		public static List<Order> pendingOrders = new List<Order>();
		private static List<Order> savedOrders;

		#endregion

		#region Constructors

		/// <summary>
		/// Constructor for a move order
		/// </summary>
		/// <param name="o">The order</param>
		/// <param name="dest">The destination</param>
		/// <param name="ships">A list of the  indices for each ship</param>
		protected Order(OrderType o, Player p, SPos dest, List<int> ships)
		{
			order = o;
			pos = dest;
			// The ship list is copied so that later changes to the caller's list do not alter the
			// queued order.
			shipIndices = new List<int>(ships);
			player = p;
			moveRestrictions = MovementRestriction.None;
			aiTag = 0;
			// Constructing an order queues it, so every static creator just calls new and discards
			// the result.
			pendingOrders.Add(this);
		}

		/// <summary>
		///  tOrder for a move order  with restrictions
		/// </summary>
		/// <param name="o">The order</param>
		/// <param name="dest">The destination</param>
		/// <param name="ships">A list of the  indices for each ship</param>
		/// <param name="res">The movement restrictions</param>
		/// <param name="tag">The AI tag</param>
		protected Order(OrderType o, Player p, SPos dest, List<int> ships,
			MovementRestriction res, uint tag, bool p1)
			: this(o, p, dest, ships)
		{
			this.moveRestrictions = res;
			this.aiTag = tag;
			boolParam1 = p1;
		}

		/// <summary>
		/// Order for a load order
		/// </summary>
		/// <param name="o">The order</param>
		/// <param name="dest">The destination</param>
		/// <param name="ships">A list of the  indices for each ship</param>
		protected Order(OrderType o, Player p, SPos position, List<int> ships, CargoItem ci)
		{
			order = o;
			pos = position;
			shipIndices = new List<int>(ships);
			player = p;
			cargo = ci;
			pendingOrders.Add(this);
		}

		/// <summary>
		/// Order for a list of ships
		/// </summary>
		/// <param name="o">The order</param>
		/// <param name="ships">A list of the  indices for each ship</param>
		protected Order(OrderType o, Player p, List<int> ships)
		{
			order = o;
			shipIndices = new List<int>(ships);
			player = p;

			pendingOrders.Add(this);
		}

		protected Order(OrderType o, Player p, List<int> ships, bool p1)
			: this(o, p, ships)
		{
			boolParam1 = p1;
		}

		/// <summary>
		/// Order for a shuttle run order
		/// </summary>
		/// <param name="o">The order</param>
		/// <param name="position">The destination</param>
		/// <param name="ships">A list of the  indices for each ship</param>
		/// <param name="p1">The number of turns</param>
		protected Order(OrderType o, Player p, SPos position, List<int> ships, int p1)
		{
			order = o;
			shipIndices = new List<int>(ships);
			player = p;
			this.intParam1 = p1;
			pos = position;
			pendingOrders.Add(this);
		}

		/// <summary>
		/// Order for a queue for production
		/// </summary>
		/// <param name="c">The colony</param>
		/// <param name="queueTag">The queue tag for this order</param>
		/// <param name="pi">The item to queue</param>
		protected Order(OrderType o, Colony c, int queueTag, ProductionItem pi)
		{
			order = o;
			colony = c;
			// A colony order is attributed to whoever controls the colony when the order is made.
			// The execute methods compare against this player and do nothing if control has since
			// changed.
			player = c.ControllingPlayer;
			intParam1 = queueTag;
			this.productionItem = pi;
			pendingOrders.Add(this);
		}

		/// <summary>
		/// Constructor for moving production queue item order.
		/// </summary>
		/// <param name="o">The order</param>
		/// <param name="c">The colony</param>
		/// <param name="queueTag">The queue tag containing the item</param>
		/// <param name="itemTag">The item's Id</param>
		protected Order(OrderType o, Colony c, int queueTag, int itemTag)
		{
			order = o;
			colony = c;
			player = c.ControllingPlayer;
			intParam1 = queueTag;
			intParam2 = itemTag;
			pendingOrders.Add(this);
		}

		/// <summary>
		/// Order for a facility demolition
		/// </summary>
		/// <param name="o">The order</param>
		/// <param name="p">The owner for this facility</param>
		/// <param name="f">The facility</param>
		protected Order(OrderType o, Player p, Facility f)
		{
			order = o;
			colony = f.Colony;
			player = p;
			this.facility = f;
			pendingOrders.Add(this);
		}

		/// <summary>
		/// Order for removal of stuff from queue
		/// </summary>
		/// <param name="o">The order</param>
		/// <param name="c">The colony</param>
		/// <param name="number">The number to remove</param>
		/// <param name="it">The item to remove</param>
		protected Order(OrderType o, Colony c, ProductionItem it, int number)
		{
			order = o;
			colony = c;
			player = c.ControllingPlayer;
			this.itemType = it;
			this.numberToRemove = number;
			pendingOrders.Add(this);
		}

		/// <summary>
		/// Handles options to change the opulation control policies
		/// </summary>
		/// <param name="o">The order</param>
		/// <param name="c">The colony</param>
		/// <param name="p1">The own immigration option</param>
		/// <param name="p2">The alien immigration option</param>
		/// <param name="p3">The own emmigration option</param>
		/// <param name="p4">The alien emmigration option</param>
		protected Order(OrderType o, Colony c, bool p1, bool p2, bool p3, bool p4)
		{
			order = o;
			colony = c;
			player = c.ControllingPlayer;
			boolParam1 = p1;
			boolParam2 = p2;
			boolParam3 = p3;
			boolParam4 = p4;
			pendingOrders.Add(this);
		}

		protected Order(OrderType o, Colony c, string param)
		{
			order = o;
			colony = c;
			player = c.ControllingPlayer;
			stringParam1 = param;
			pendingOrders.Add(this);
		}

		protected Order(OrderType o, Colony c, int p1, int p2, int p3, int p4)
		{
			order = o;
			colony = c;
			player = c.ControllingPlayer;
			intParam1 = p1;
			intParam2 = p2;
			intParam3 = p3;
			intParam4 = p4;
			pendingOrders.Add(this);
		}

		protected Order(OrderType o, Player p, int p1, string p2)
		{
			order = o;
			player = p;
			intParam1 = p1;
			stringParam1 = p2;
			pendingOrders.Add(this);
		}

		protected Order(OrderType o, Player p, int p1, int p2)
		{
			order = o;
			player = p;
			intParam1 = p1;
			intParam2 = p2;
			pendingOrders.Add(this);
		}

		protected Order(OrderType o, Player p, Negotiation neg, int response, bool concludeOnHost)
		{
			order = o;
			player = p;
			intParam1 = response;
			boolParam1 = concludeOnHost;
			negotiation = neg;
			pendingOrders.Add(this);
		}

		protected Order(OrderType o, Player p, int p1, int p2, bool b)
		{
			order = o;
			player = p;
			intParam1 = p1;
			intParam2 = p2;
			boolParam1 = b;
			pendingOrders.Add(this);
		}

		protected Order(OrderType o, Player p, int p1,  int  p2, bool b, string s)
			: this(o, p, p1, p2, b)
		{
			stringParam1 = s;
		}

		protected Order(OrderType o, Player p, int index, BattleAftermath ba)
		{
			order = o;
			player = p;
			intParam1 = index;
			battleResult = ba;
			pendingOrders.Add(this);
		}

		/// <summary>
		/// The agent type goes in intParam1 and the order tag in intParam2, through the
		/// player/int/int constructor.
		/// </summary>
		protected Order(OrderType o, Player p, Colony c, int agent, int orderTag)
			: this(o, p, agent, orderTag)
		{
			colony = c;
		}

		#endregion
		#region Move

		/// <summary>
		/// Execute a move order
		/// </summary>
		protected void ExecuteMove()
		{
			// create a fleet at this ship's location
			Fleet f = null;

			// Ships are grouped by position. Each pass of the do loop starts a fleet at the first
			// remaining ship and takes in every other remaining ship at that same position. Ships
			// that have been placed are overwritten with -1 in this copy, so shipIndices itself
			// stays unchanged. For example, ships at A, A and B give a fleet of two at A on the
			// first pass, a fleet of one at B on the second, and a third pass that creates nothing
			// and ends the loop.
			List<int> shipsToAdd = new List<int>(shipIndices);
			do
			{
				f = null;
				for (int i = 0; i < shipsToAdd.Count; i++)
				{
					int thisIndex = shipsToAdd[i];
					if (thisIndex == -1)
						continue;

					Ship s = Ship.GetFromOrderTag(thisIndex);
					if (s.ControlPlayer != player)
						continue; // check the ship hasn't been stolen
					// boolParam1 is the cancelAutoMove flag from AddMoveOrder. When it is set, a
					// manual move takes the ship off auto control.
					if (this.boolParam1)
						s.AutoControlled = false;

					if (f == null)
					{
						f = Fleet.Create(player, s.Pos);

						f.Destination = pos;
						f.MoveRestrictions = moveRestrictions;
						f.NewOrders = true;
						f.AiTag = aiTag;
						f.AddShip(s);
						shipsToAdd[i] = -1;
					}
					else
					{
						// Ships at other positions are left for a later pass, which gives them
						// their own fleet.
						if (s.Pos == f.Pos)
						{
							f.AddShip(s);
							shipsToAdd[i] = -1;
						}
					}
				}
			}
			while (f != null);
		}

		#endregion

		#region Load

		/// <summary>
		/// Execute a load order
		/// </summary>
		protected void ExecuteLoad()
		{
			Colony c = Colony.GetColonyAt(pos);
			if (c == null)
				return;
			
			for (int i = 0; i < this.shipIndices.Count; i++)
			{
				int thisIndex = shipIndices[i];
				Ship s = Ship.GetFromOrderTag(thisIndex);
				if (s.ControlPlayer != player)
					continue; // check the ship hasn't been stolen
				// A ship that already carries cargo is skipped rather than reloaded.
				if (s.Cargo != null)
					continue;   // the order didn't get there before something else changed things
				c.LoadShipWithCargo(s, cargo);
			}
		}

		#endregion

		#region Found colony

		/// <summary>
		/// Execute a found colony order
		/// </summary>
		protected void ExecuteFoundColony()
		{
			// Only the first ship in the list is used to found the colony.
			Ship s = Ship.GetFromOrderTag(shipIndices[0]);
			if (s.ControlPlayer != player)
				return; // check the ship hasn't been stolen
			
			GameAction.FoundColony(pos, s);
		}

		#endregion

		#region Unload

		/// <summary>
		/// Execute an unload order
		/// </summary>
		protected void ExecuteUnload()
		{
			Colony c = Colony.GetColonyAt(pos);
			if (c == null)
				return;

			for (int i = 0; i < this.shipIndices.Count; i++)
			{
				int thisIndex = shipIndices[i];
				Ship s = Ship.GetFromOrderTag(thisIndex);
				if (s.ControlPlayer != player)
					continue; // check the ship hasn't been stolen
				if (!c.CanUnload(s))	// the cargo might have got used for something else while waiting in the order queue
					continue;
				c.UnoadShip(s);
			}
		} 

		#endregion

		#region queue for production
		/// <summary>
		/// Queues stuff for production
		/// </summary>
		protected void ExecuteQueueForProduction()
		{
			if (colony == null)
				this.FindColonyFromTag();
			if (colony.ControllingPlayer != player)
				return;

			ProductionQueue queue = FindProductionQueue(intParam1);
			if (queue == null)
				return;

			queue.Add(productionItem);
		}
		#endregion
		#region remove from production queue
		/// <summary>
		/// Removes stuff from the production queue
		/// </summary>
		protected void ExecuteRemoveFromProductionQueue()
		{
			if (colony == null)
				this.FindColonyFromTag();
			if (colony.ControllingPlayer != player)
				return;

			ProductionQueue queue = FindProductionQueue(intParam1);
			if (queue == null)
				return;

			ProductionQueueItem item = queue.GetItemWithID(intParam2);
			if (item == null)
				return;

			queue.RemoveWithPossibleRefund(item);
		}
		#endregion
		#region Move In Production Queue

		protected void ExecuteMoveInProductionQueue()
		{
			if (colony == null)
				this.FindColonyFromTag();
			if (colony.ControllingPlayer != player)
				return;

			ProductionQueue currentQueue = FindProductionQueue(intParam1);
			if (currentQueue == null)
				return;
			ProductionQueueItem item = currentQueue.GetItemWithID(intParam2);
			if (item == null)
				return;

			// intParam1 is the source queue, intParam2 the item's ID, intParam3 the target queue
			// and intParam4 the new index. When both queue tags are equal, the item is moved
			// within the same queue.
			if (intParam1 == intParam3)
			{
				currentQueue.Move(item, intParam4);
			}
			else
			{
				ProductionQueue newQueue = FindProductionQueue(intParam3);
				if (newQueue == null)
					return;
				newQueue.Add(intParam4, item);
			}
		}
		private ProductionQueue FindProductionQueue(int tag)
		{
			foreach (ProductionQueue queue in colony.ProductionQueueList)
			{
				if (queue.UniqueID == tag)
					return queue;
			}
			return null;
		}
		#endregion
		#region Remove Building
		/// <summary>
		/// Demolish a building
		/// </summary>
		protected void ExecuteRemoveBuilding()
		{
			if (colony == null)
				this.FindColonyFromTag();
			if (facility == null)
				this.FindFacilityFromTag();
			if (facility == null)	// might not find a match if the building expired
				return;

			// Either the colony's controller or the facility's owner may demolish it.
			if (colony.ControllingPlayer != player && facility.Owner != player)
				return;

			colony.RemoveFacility(facility, false);
		}
		#endregion
		#region Remove Defenses
		/// <summary>
		/// Remove defences
		/// </summary>
		protected void ExecuteRemoveDefenses()
		{
			if (colony == null)
				this.FindColonyFromTag();
			if (colony.ControllingPlayer != player)
				return;
			colony.Defences.Remove(itemType as DefenceType, numberToRemove);
		}

		#endregion
		#region Remove Ground Units
		protected void ExecuteRemoveGroundUnits()
		{
			if (colony == null)
				this.FindColonyFromTag();
			if (colony.ControllingPlayer != player)
				return;
			colony.GroundUnits.Remove(itemType as GroundUnitType, numberToRemove);
		}
		#endregion
		#region Wormhole exploration

		/// <summary>
		/// Execute a wormhole exploration order
		/// </summary>
		protected void ExecuteExploreWormholeOrder()
		{
			// create a fleet at this ship's location
			Fleet f = null;
			// Unlike a move order, every owned ship joins one fleet created at the first ship's
			// position, whatever its own position.
			for (int i = 0; i < shipIndices.Count; i++)
			{
				Ship s = Ship.GetFromOrderTag(shipIndices[i]);
				if (s.ControlPlayer != player)
					continue; // check the ship hasn't been stolen

				s.AutoControlled = false;
				if (f == null)
				{
					f = Fleet.Create(player, s.Pos);

					f.Destination = pos;
					f.MoveRestrictions = moveRestrictions;
					f.NewOrders = true;
					f.AiTag = aiTag;
					f.AddShip(s);
					f.ExploreWormhole = true;
				}
				else
				{
					f.AddShip(s);
				}
			}
		}

		#endregion

		#region Shuttle orders
		/// <summary>
		/// Execute a shuttle run order
		/// </summary>
		protected void ExecuteCreateShuttleRunOrder()
		{
			// create a fleet at this ship's location
			Fleet f = null;
			// Every owned ship joins the one fleet created at the first ship's position. The
			// shuttle run is then set from that position to pos for intParam1 turns.
			for (int i = 0; i < shipIndices.Count; i++)
			{
				Ship s = Ship.GetFromOrderTag(shipIndices[i]);
				if (s.ControlPlayer != player)
					continue; // check the ship hasn't been stolen

				s.AutoControlled = false;
				if (f == null)
				{
					f = Fleet.Create(player, s.Pos);

					f.Destination = pos;
					f.MoveRestrictions = moveRestrictions;
					f.NewOrders = true;
					f.AiTag = aiTag;
					f.AddShip(s);
				}
				else
				{
					f.AddShip(s);
				}
			}

			// If no listed ship is still owned by the player, no fleet and no shuttle run are
			// created.
			if (f != null)
			{
				// add the shuttle run
				ShuttleRun sr = new ShuttleRun(f, f.Pos, pos, intParam1);
				f.ShuttleRun = sr;
			}
		}

		protected void ExecuteCancelMoveOrder()
		{
			Fleet f = null;
			for (int i = 0; i < shipIndices.Count; i++)
			{
				Ship s = Ship.GetFromOrderTag(shipIndices[i]);
				if (s.ControlPlayer != player)
					continue; // check the ship hasn't been stolen

				// Only the first owned ship's fleet is stopped. Every listed ship loses auto
				// control, and fleets at that position are then merged.
				if (f == null)
				{
					f = s.Fleet;
					f.CancelMovement();
					f.Autocontrolled = false;
				}

				s.AutoControlled = false;
			}

			if (f != null)
				Fleet.CombineFleets(f.Pos);
		}
		#endregion
		#region Scrap ships
		/// <summary>
		/// Execute a scrap ships order
		/// </summary>
		protected void ExecuteScrapShipsOrder()
		{
			for (int i = 0; i < shipIndices.Count; i++)
			{
				Ship s = Ship.GetFromOrderTag(shipIndices[i]);
				if (s.ControlPlayer != player)
					continue; // check the ship hasn't been stolen
				s.Destroy();
			}
		} 
		#endregion
		#region Auto Control ships
		protected void ExecuteAutoControlShipsOrder()
		{
			for (int i = 0; i < shipIndices.Count; i++)
			{
				Ship s = Ship.GetFromOrderTag(shipIndices[i]);
				if (s.ControlPlayer != player)
					continue; // check the ship hasn't been stolen

				// The ship leaves its fleet before the flag changes and is reassigned afterwards,
				// so AssignToFleet sees the new setting. Ships already in the requested state are
				// left alone.
				if (s.AutoControlled != boolParam1)
				{
					s.Fleet.RemoveShip(s);
					s.AutoControlled = boolParam1;
					Fleet.AssignToFleet(s);
				}
			}
		} 
		#endregion
		#region Colony management

		protected void ExecuteSetPopulationPoliciesOrder()
		{
			if (colony == null)
				this.FindColonyFromTag();
			if (player != colony.ControllingPlayer)
				return;
			// boolParam1 to boolParam4 arrive in constructor order: own immigration, other
			// immigration, own emigration, other emigration.
			colony.AutoManage.EmmigrationOwnRace = boolParam3;
			colony.AutoManage.EmmigrationOtherRace = boolParam4;
			colony.AutoManage.ImmigrationOwnRace = boolParam1;
			colony.AutoManage.ImmigrationOtherRace = boolParam2;
		}

		protected void ExecuteRenameColonyOrder()
		{
			if (colony == null)
				this.FindColonyFromTag();
			colony.Name = this.stringParam1;
		}

		protected void ExecuteChangeTaxRateOrder()
		{
			if (colony == null)
				this.FindColonyFromTag();
			if (player != colony.ControllingPlayer)
				return;
			colony.TaxRate = (Colony.TaxRates)intParam1;
		}

		#endregion
		#region technology

		/// <summary>
		/// Execute a research order
		/// </summary>
		protected void ExecuteStartTechResearchOrder()
		{
			TechnologyItem ti = TechnologyItem.IDToItem(stringParam1);

			int area = intParam1;
			player.Research[area].SetCurrentItem(ti);
		}

		/// <summary>
		/// Stops researching the current item
		/// </summary>
		protected void ExecuteCancelTechResearchOrder()
		{
			int area = intParam1;
			player.Research[area].StopCurrentItem();
		}

		protected void ExecuteSetResearchProportionOrder()
		{
			int area = intParam1;
			player.Research[area].Proportion = intParam2;
		}

		protected void ExecuteNewSkunkworksItemOrder()
		{
			TechnologyItem ti = (intParam1 == -1)
				? null : TechnologyItem.Items[intParam1];

			// Skunkworks items always use research slot 7. An intParam1 of -1 clears the slot with
			// a null item.
			player.Research[7].SetCurrentItem(ti);
		} 

		#endregion
		#region AutoManage

		protected void ExecuteSetAutoManageExpensesOrder()
		{
			// The percentage becomes a fraction; for example 75 gives 0.75.
			player.AutoManagerSpending = intParam1 / 100f;
		}

		protected void ExecuteSetAutoManageOrder()
		{
			if (colony == null)
				this.FindColonyFromTag();
			if (player != colony.ControllingPlayer)
				return;
			colony.AutoManage.Enabled = boolParam1;
		}

		protected void ExecuteSetAutoManagePolicyOrder()
		{
			if (colony == null)
				this.FindColonyFromTag();
			if (player != colony.ControllingPlayer)
				return;
			colony.AutoManage.CurrentStrategy = (Colony.AutoManager.Strategy)this.intParam1;
		}

		protected void ExecuteSetAutoManageItemsOrder()
		{
			if (colony == null)
				this.FindColonyFromTag();
			if (player != colony.ControllingPlayer)
				return;
			colony.AutoManage.BuildShips = boolParam1;
			colony.AutoManage.BuildDefences = boolParam2;
			colony.AutoManage.BuildGroundUnits = boolParam3;
			colony.AutoManage.BuildFacilities = boolParam4;
		} 
		#endregion

		#region diplomacy

		protected void ExecuteRespondDefensiveAllianceOrder()
		{
			// intParam1 is the attacker's player index and intParam2 the ally's.
			Game.Diplomacy.HonorDefensiveAlliance(player, Game.players[intParam1],
				Game.players[intParam2], boolParam1);
		}

		internal static void AddDeclareWarOrder(Player attacker, Player defender, WarRecord.Reason cause)
		{
			new Order(OrderType.DeclareWar, attacker, defender.Index, (int)cause);
		}

		private void ExecuteDeclareWar()
		{
			// intParam1 is the defender's player index and intParam2 the war reason.
			Game.Diplomacy.DeclareWar(player, Game.players[intParam1], null, 
				(WarRecord.Reason)intParam2);
		}

		protected void ExecuteNegotiationOrder()
		{
			// execute some transactions now, others later...
			bool bothHuman = negotiation.Proposer.Human && negotiation.Listener.Human;
			
			// also need to check whether the host allows the negotiation
			bool negotList = true;
			// In a LAN game the host concludes the transaction only if the order says so. Other
			// machines, and all games that are not LAN, always conclude it.
			if (Game.MultiplayerType == Game.GameType.LAN)
			{
				if (Armada2526.PBEM.CampaignNetworkHandler.IsHost)
					negotList = this.boolParam1;
			}

			Response.ResponseType response = (Response.ResponseType)intParam1;
			if (response == Response.ResponseType.Accept)
			{
				// implement Transaction
				if (negotList)
					negotiation.Conclude(true);

				// add a message to the proposer
				Response r = new Response(Response.ResponseType.Accept, Speech.AcceptOffer(
					negotiation.Listener, Speech.Hint.None));
				// Accept and decline messages go to the proposer only when both sides are human.
				if (bothHuman)
					negotiation.Proposer.AddPlayerMessage(new PMNegotiation(r, negotiation));
			}
			else if (response == Response.ResponseType.Decline)
			{
				// restore the escrowed goods
				if (negotList)
					negotiation.Conclude(false);

				// add a message to the proposer
				Response r = new Response(Response.ResponseType.Decline, Speech.DeclineOffer(
					negotiation.Listener, Speech.Hint.None));
				if (bothHuman)
					negotiation.Proposer.AddPlayerMessage(new PMNegotiation(r, negotiation));
			}
			else if (response == Response.ResponseType.Counter)
			{
				// A counter offer sends the negotiation back to the listener as a new message, and
				// nothing is concluded.
				negotiation.Listener.AddPlayerMessage(new PMNegotiation(negotiation));
			}
		}

		/// <summary>
		/// Used to make a revision to the "define obligation" stage
		/// </summary>
		protected void ExecuteBattleAction()
		{
			Game.BattleResolver.SetBattleAction(intParam1, 
				(BattleResolver.BattleAction)intParam2, player);
		}

		/// <summary>
		/// Called when the human player decides how a battle will be resolved
		/// </summary>
		protected void ExecuteBattleResult()
		{    
			Game.BattleResolver.ImplementBattleResult(intParam1, battleResult);
		}

		#endregion
		#region colony rally point

		protected void ExecuteSetRallyPoint()
		{
			if (colony == null)
				this.FindColonyFromTag();
			if (colony.ControllingPlayer != player)
				return;
			colony.RallyPoint = new SPos(intParam1, intParam2);
		}

		protected void ExecuteClearRallyPoint()
		{
			if (colony == null)
				this.FindColonyFromTag();
			if (colony.ControllingPlayer != player)
				return;
			colony.RallyPoint = null;
		}

		#endregion
		#region cancel obligation

		protected void ExecuteCancelObligation()
		{
			ObligationBase ob = Game.Diplomacy.GetObligationFromTag(intParam1);
			Game.Diplomacy.CancelObligation(ob);
		}

		#endregion
		#region declare embargo
		protected void ExecuteSetTradePolicy()
		{
			Player target = Game.players[this.intParam1];
			// An intParam2 of -1 means a general embargo, and only that path passes the reason
			// string on. Any other value is an index into Trade.Items.
			if (this.intParam2 == -1)
			{
				// its a general embargo
				Game.Diplomacy.SetGeneralEmbargo(player, target,
					this.boolParam1, this.stringParam1);
			}
			else
			{
				// a specific item
				Trade.TradeItem item = Trade.Items[this.intParam2];
				Game.Diplomacy.SetEmbargo(player, target, item, this.boolParam1);
			}
		}
		#endregion

		protected void ExecuteChangeNotifyAddress()
		{
			if (player.ContactInfo != null)
				player.ContactInfo.NotifyAddrees = this.stringParam1;
		}

		/// <summary>
		/// Shows the message in the chat window when it is for everybody (-1) or for the UI player.
		/// </summary>
		protected void ExecuteSendChatMessage()
		{
			// An index of -1 addresses everyone. Other messages are shown only on the addressed
			// player's machine and are flagged as private.
			Player to = (intParam1 == -1) ? null : Game.players[intParam1];
			if (to == null || to == Game.UIPlayer)
			{
				if (Game.MainGamePanel != null && Game.MainGamePanel.chatWindow != null)
					Game.MainGamePanel.chatWindow.AddMessage(player, to, stringParam1, to != null);
			}
		}

		#region Fixup

		/// <summary>
		/// Translates serialized integers to object references
		/// </summary>
		public void FixupAfterDeserialization()
		{
			// fix up references to players based on cached player index numbers
			if (serializedPlayerIndex == -1)
				player = null;
			else
				player = Game.players[serializedPlayerIndex];
			// The facility is not resolved here; that is left to FixupFacility, which callers must
			// invoke separately.
			FindColonyFromTag();
		}

		public void FixupFacility()
		{
			FindFacilityFromTag();
		}

		/// <summary>
		/// A tag of -1 means the order had no colony. The lookup leaves colony untouched if no
		/// colony still has the tag, so callers that use colony afterwards need it to have been
		/// found.
		/// </summary>
		private void FindColonyFromTag()
		{
			// fix up references to colonies based on cached colony index numbers
			if (serializedColonyTag == -1)
			{
				colony = null;
				return;
			}
			// search player's colonies first (-->optimisation)
			foreach (Colony c in Colony.ColoniesOf(player))
				if (c.UniqueTag == serializedColonyTag)
				{
					colony = c;
					break;
				}
			if (colony == null)
			{
				// search through all colonies
				foreach (Colony c in Colony.Colonies)
					if (c.UniqueTag == serializedColonyTag)
					{
						colony = c;
						break;
					}
			}
		}

		private void FindFacilityFromTag()
		{
			if (colony == null)
				FindColonyFromTag();

			if (serializedFacilityIndex == -1 || colony == null)
			{
				// assume that this facility has no index
				facility = null;
				return;
			}

			// The facility is stored by its position in the colony's list, so an index at or past
			// the end yields no facility. If earlier entries were removed in the meantime, the
			// same index can name a different facility.
			if (serializedFacilityIndex >= colony.Facilities.Count)
			{
				facility = null;
			}
			else
			{
				facility = colony.Facilities[serializedFacilityIndex];
			}
		}

		/// <summary>
		/// Player, colony and facility are not serialized, so they are cached here as an index, a
		/// tag and a list position. -1 stands for none.
		/// </summary>
		[OnSerializing]
		private void OnSerializing(StreamingContext context)
		{
			// cache object ID's so they can be serialized
			if (player == null)
				serializedPlayerIndex = -1;
			else
				serializedPlayerIndex = player.Index;


			if (colony == null)
				serializedColonyTag = -1;
			else
				serializedColonyTag = colony.UniqueTag;

			// The facility index is looked up in colony.Facilities, which assumes any order
			// holding a facility also holds its colony. The facility constructor sets both.
			if (facility == null)
				serializedFacilityIndex = -1;
			else
			{
				int indexOfFacility = colony.Facilities.IndexOf(facility);
				serializedFacilityIndex = indexOfFacility;
			}
		}

		#endregion

		#region Static methods

		public static void ClearOrders()
		{
			pendingOrders.Clear();
		}

		/// <summary>
		/// Execute all orders in the pendingOrders queue
		/// </summary>		
		public static void ExecuteOrders(bool doLocalOrders)
		{
			// execute each order
			foreach (Order order in pendingOrders)
			{
				// Orders from local human players run only when doLocalOrders is true. Orders with
				// no player, and orders from AI or remote players, always run.
				if (doLocalOrders || order.player == null || !order.player.LocalHuman)
					switch (order.order)
					{
						case OrderType.Move:
							order.ExecuteMove();
							break;
						case OrderType.Load:
							order.ExecuteLoad();
							break;
						case OrderType.Unload:
							order.ExecuteUnload();
							break;
						case OrderType.FoundColony:
							order.ExecuteFoundColony();
							break;
						case OrderType.QueueForProduction:
							order.ExecuteQueueForProduction();
							break;
						case OrderType.RemoveFromProductionQueue:
							order.ExecuteRemoveFromProductionQueue();
							break;
						case OrderType.MoveInProductionQueue:
							order.ExecuteMoveInProductionQueue();
							break;
						case OrderType.RemoveBuilding:
							order.ExecuteRemoveBuilding();
							break;
						case OrderType.RemoveDefenses:
							order.ExecuteRemoveDefenses();
							break;
						case OrderType.RemoveGroundUnits:
							order.ExecuteRemoveGroundUnits();
							break;
						case OrderType.ExploreWormhole:
							order.ExecuteExploreWormholeOrder();
							break;
						case OrderType.CreateShuttleRun:
							order.ExecuteCreateShuttleRunOrder();
							break;
						case OrderType.CancelMove:
							order.ExecuteCancelMoveOrder();
							break;
						case OrderType.ScrapShips:
							order.ExecuteScrapShipsOrder();
							break;
						case OrderType.AutoControlShips:
							order.ExecuteAutoControlShipsOrder();
							break;
						case OrderType.SetPopulationPolicies:
							order.ExecuteSetPopulationPoliciesOrder();
							break;
						case OrderType.RenameColony:
							order.ExecuteRenameColonyOrder();
							break;
						case OrderType.ChangeTaxRate:
							order.ExecuteChangeTaxRateOrder();
							break;
						case OrderType.StartTechResearch:
							order.ExecuteStartTechResearchOrder();
							break;
						case OrderType.CancelTechResearch:
							order.ExecuteCancelTechResearchOrder();
							break;
						case OrderType.SetResearchProportion:
							order.ExecuteSetResearchProportionOrder();
							break;
						case OrderType.SetAutoManageExpenses:
							order.ExecuteSetAutoManageExpensesOrder();
							break;
						case OrderType.SetAutoManage:
							order.ExecuteSetAutoManageOrder();
							break;
						case OrderType.SetAutoManagePolicy:
							order.ExecuteSetAutoManagePolicyOrder();
							break;
						case OrderType.SetAutoManageItems:
							order.ExecuteSetAutoManageItemsOrder();
							break;
						case OrderType.NewSkumkworksItem:
							order.ExecuteNewSkunkworksItemOrder();
							break;
						case OrderType.RespondToDefensiveAlliance:
							order.ExecuteRespondDefensiveAllianceOrder();
							break;
						case OrderType.RespondToNegotiation:
							order.ExecuteNegotiationOrder();
							break;
						case OrderType.BattleAction:
							order.ExecuteBattleAction();
							break;
						case OrderType.BattleResult:
							order.ExecuteBattleResult();
							break;
						case OrderType.SetTradePolicy:
							order.ExecuteSetTradePolicy();
							break;
						case OrderType.SetRallyPoint:
							order.ExecuteSetRallyPoint();
							break;
						case OrderType.ClearRallyPoint:
							order.ExecuteClearRallyPoint();
							break;
						case OrderType.CancelObligation:
							order.ExecuteCancelObligation();
							break;
						case OrderType.ChangeNotifyAddress:
							order.ExecuteChangeNotifyAddress();
							break;
						case OrderType.RevealTech:
							order.ExecuteRevealTech();
							break;
						case OrderType.SendChatMessage:
							order.ExecuteSendChatMessage();
							break;
						case OrderType.CreateAgent:
							order.ExecuteCreateAgent();
							break;
						case OrderType.RemoveAgent:
							order.ExecuteRemoveAgent();
							break;
						case OrderType.DeclareWar:
							order.ExecuteDeclareWar();
							break;
						case OrderType.Suicide:
							order.ExecuteSuicideOrder();
							break;
						case OrderType.AssignPopulation:
							order.ExecuteAssignPopulation();
							break;
					}
			}
		}

		private void ExecuteAssignPopulation()
		{
			if (colony == null)
				this.FindColonyFromTag();
			if (facility == null)
				this.FindFacilityFromTag();
			if (facility == null)	// might not be found if the facility expired
				return;

			// As with demolition, either the colony's controller or the facility's owner may
			// assign population.
			if (colony.ControllingPlayer != player && facility.Owner != player)
				return;
			// make sure its not already been assigned
			if (!facility.PopulationAssigned)
				colony.AssignPopulation(facility);
		}

		private void ExecuteSuicideOrder()
		{
			// The colonies are copied first so that destroying one does not change the collection
			// being looped over.
			List<Colony> coloniesToKill = new List<Colony>(Colony.ColoniesOf(player));
			foreach (Colony c in coloniesToKill)
				c.Destroy();
		}
		private void ExecuteRemoveAgent()
		{
			if (colony == null)
				this.FindColonyFromTag();

			CovertAgent.RemoveAgent(colony, player, (CovertAgent.AgentType)intParam1);
		}

		private void ExecuteCreateAgent()
		{
			if (colony == null)
				this.FindColonyFromTag();

			CovertAgent.AgentType type = (CovertAgent.AgentType)intParam1;
			if (type == CovertAgent.AgentType.CovertUnit)
			{
				// land a covert unit colony
				Ship s = Ship.GetFromOrderTag(this.intParam2);
				CovertAgent.LandCovertUnit(s, colony);
				// note: dont destroy ship here. is destroyed when order executed in the
				// normal way.
			}
			else if (type == CovertAgent.AgentType.Spy)
			{
				// create a new spy
				CovertAgent.CreateSpy(this.player, colony);
				// The spy's cost is charged after it is created, under covert operations spending.
				player.SpendMoney(ExpenseSummary.Category.CovertOps, Rules.SpyCost);
			}
			else if (type == CovertAgent.AgentType.NanoSpy)
			{
				CovertAgent.CreateNanoAgents(player, colony);
			}
		}

		private void ExecuteRevealTech()
		{
			Player p = Game.players[intParam1];
			TechnologyItem ti = TechnologyItem.Items[intParam2];
			p.RevealTechItem(ti);
		}

		/// <summary>
		/// Switch to immediate orders
		/// </summary>
		public static void SwitchToImmediateOrders()
		{
			// Orders created from here until RevertToNormalOrders go into a fresh list, and the
			// turn's queued orders are set aside.
			savedOrders = pendingOrders;
			pendingOrders = new List<Order>();
		}

		/// <summary>
		/// Switch back to normal orders
		/// </summary>
		public static void RevertToNormalOrders()
		{
			// Only valid after SwitchToImmediateOrders, since savedOrders has no other assignment.
			// Orders made in the meantime are appended after the saved ones, so they run last.
			savedOrders.AddRange(pendingOrders);
			pendingOrders = savedOrders;
		}


		#region Static order creators

		public static void AddMoveOrder(SPos dest, List<int> shipIndices, 
			MovementRestriction mrs, uint aiTag, bool cancelAutoMove)
		{
			new Order(OrderType.Move, Game.TurnPlayer, dest, shipIndices, mrs, aiTag, cancelAutoMove);
		}

		public static void AddMoveOrder(SPos dest, List<int> shipIndices, MovementRestriction mrs, uint aiTag)
		{
			AddMoveOrder(dest, shipIndices, mrs, aiTag, false);
		}

		public static void AddLoadOrder(SPos pos, List<int> shipIndices, CargoItem ci)
		{
			new Order(OrderType.Load, Game.TurnPlayer, pos, shipIndices, ci);
		}			

		public static void AddFoundColonyOrder(SPos dest, List<int> shipIndices)
		{
			new Order(OrderType.FoundColony, Game.TurnPlayer, dest, shipIndices);
		}

		public static void AddUnloadOrder(SPos dest, List<int> shipIndices)
		{
			new Order(OrderType.Unload, Game.TurnPlayer, dest, shipIndices);
		}

		public static void AddQueueForProductionOrder(Colony c, int queueTag, ProductionItem pi)
		{
			new Order(OrderType.QueueForProduction, c, queueTag, pi);
		}

		public static void AddRemoveFromProductionQueueOrder(Colony c, int queueTag, int itemTag)
		{
			new Order(OrderType.RemoveFromProductionQueue, c, queueTag, itemTag);
		}

		public static void AddMoveInProductionQueueOrder(Colony c, int queueTag, 
			int itemTag, int newQueueTag, int newIndex)
		{
			new Order(OrderType.MoveInProductionQueue, c, queueTag, itemTag, newQueueTag, newIndex);
		}

		public static void AddRemoveBuildingOrder(Player p, Facility f)
		{
			Order o = new Order(Order.OrderType.RemoveBuilding, p, f);
			// Records the facility's list position at creation. OnSerializing recomputes it
			// whenever the order is serialized.
			o.serializedFacilityIndex = f.Colony.Facilities.IndexOf(f);
		}

		public static void AddRemoveDefensesOrder(Colony c, DefenceType dt, int number)
		{
			new Order(OrderType.RemoveDefenses, c, dt, number);
		}

		public static void AddRemoveGroundUnits(Colony c, GroundUnitType gt, int number)
		{
			new Order(OrderType.RemoveGroundUnits, c, gt, number);
		}

		public static void AddExploreWormholeOrder(SPos dest, List<int> shipIndices)
		{
			new Order(OrderType.ExploreWormhole, Game.TurnPlayer, dest, shipIndices);
		}

		public static void AddCreateShuttleRunOrder(SPos dest, List<int> shipIndices, int turns)
		{
			new Order(OrderType.CreateShuttleRun, Game.TurnPlayer, dest, shipIndices, turns);
		}

		public static void AddCancelMoveOrder(List<int> shipIndices)
		{
			new Order(OrderType.CancelMove, Game.TurnPlayer, shipIndices);
		}

		public static void AddScrapShipsOrder(List<int> shipIndices)
		{
			new Order(OrderType.ScrapShips, Game.TurnPlayer, shipIndices);
		}

		public static void AddAutoControlShipsOrder(List<int> shipIndices, bool on)
		{
			new Order(OrderType.AutoControlShips, Game.TurnPlayer, shipIndices, on);
		}

		public static void AddSetPopulationPoliciesOrder(Colony c, bool ownIm, bool otherIm, 
			bool ownEx, bool otherEx)
		{
			new Order(OrderType.SetPopulationPolicies, c, ownIm, otherIm, ownEx, otherEx);
		}

		public static void AddRenameColonyOrder(Colony c, string newName)
		{
			new Order(OrderType.RenameColony, c, newName);
		}

		public static void AddChangeTaxRateOrder(Colony c, Colony.TaxRates newRate)
		{
			new Order(OrderType.ChangeTaxRate, c, (int)newRate, 0, 0, 0);
		}

		public static void AddStartTechResearchOrder(Player p, int area, TechnologyItem ti)
		{
			new Order(OrderType.StartTechResearch, p, area, ti.ID);
		}

		public static void AddCancelTechResearchOrder(int area)
		{
			new Order(OrderType.CancelTechResearch, Game.TurnPlayer, area, 0);
		}

		public static void AddSetResearchProportionOrder(Player p, int area, int amount)
		{
			new Order(OrderType.SetResearchProportion, p, area, amount);
		}

		public static void AddSetAutoManageExpensesOrder(int amount)
		{
			new Order(OrderType.SetAutoManageExpenses, Game.TurnPlayer, amount, 0);
		}

		public static void AddSetAutoManageOrder(Colony c, bool on)
		{
			new Order(OrderType.SetAutoManage, c, on, false, false ,false);
		}

		public static void AddSetAutoManagePolicyOrder(Colony c, Colony.AutoManager.Strategy strat)
		{
			new Order(OrderType.SetAutoManagePolicy, c, (int)strat, 0, 0, 0);
		}

		/// <summary>
		/// Determines which items the auto manager is allowed to buiild
		/// </summary>
		public static void AddSetAutoManageItemsOrder(Colony c, bool ships, bool defences,
			bool ground, bool buildings)
		{
			new Order(OrderType.SetAutoManageItems, c, ships, defences, ground, buildings);
		}

		public static void AddNewSkunkworksItem(Player p, TechnologyItem ti)
		{
			int index = (ti == null) ? -1 : ti.Index;
			new Order(OrderType.NewSkumkworksItem, p, index, 0);
		}

		public static void AddNegotiationOrder(Player p, Negotiation neg, 
			Response.ResponseType rt, bool concludeOnHost)
		{
			new Order(OrderType.RespondToNegotiation, p, neg, (int)rt, concludeOnHost);
		}

		/// <summary>
		/// In multiplayer games, cannot implement transactions immediately. Need host
		/// to turn all received negotiations round so everyone has the same Conclude
		/// sequence
		/// </summary>
		public static void AddNegotiationOrder(Player p, Negotiation neg,
			Response.ResponseType rt)
		{
			// Defaults to letting the host conclude the transaction.
			AddNegotiationOrder(p, neg, rt, true);
		}

		public static void AddRespondDefensiveAllianceOrder(Player player, Player attacker, Player ally, bool decision)
		{
			new Order(OrderType.RespondToDefensiveAlliance, player, attacker.Index, ally.Index, decision);
		}

		public static void AddBattleResult(int index, BattleAftermath ba)
		{
			new Order(OrderType.BattleResult, Game.TurnPlayer, index, ba);
		}

		public static void AddBattleAction(int index, BattleResolver.BattleAction action)
		{
			new Order(OrderType.BattleAction, Game.TurnPlayer, index, (int)action);
		}

		public static void AddSetRallyPoint(Colony c, SPos pos)
		{
			new Order(OrderType.SetRallyPoint, c, pos.X, pos.Y);
		}

		public static void AddClearRallyPoint(Colony c)
		{
			new Order(OrderType.ClearRallyPoint, c, 0, 0);
		}

		public static void AddCancelObligation(ObligationBase ob)
		{
			// The order belongs to the obligation's giver, not to the turn player.
			new Order(OrderType.CancelObligation, ob.Giver, ob.UniqueTag, 0);
		}

		public static void AddChangeNotifyAddress(Player p, string newAddress)
		{
			new Order(OrderType.ChangeNotifyAddress, p, 0, newAddress);
		}
		
		public static void AddSetTradePolicy(Player p, Player target, 
			Trade.TradeItem item, bool policy)
		{
			AddSetTradePolicy(p, target, item, policy, null);
		}

		/// <summary>
		/// Two reasons: the actual item to embargo and a message telling the other
		/// player the reason why
		/// </summary>
		public static void AddSetTradePolicy(Player p, Player target, 
			Trade.TradeItem item, bool policy, string reason)
		{
			int itemIndex;
			if (item != null)
				itemIndex = Trade.Items.IndexOf(item);
			else
				itemIndex = -1;		// general embargo

			new Order(OrderType.SetTradePolicy, p, target.Index, itemIndex, policy,
				reason);
		}

		public static void AddRevealTechOrder(Player owner, Player revealer, TechnologyItem item)
		{
			// The order is attributed to the owner. intParam1 holds the revealer's index and
			// intParam2 the item's index.
			new Order(OrderType.RevealTech, owner, revealer.Index, item.Index);
		}
		public static void AddChatMessage(Player to, string message)
		{
			int toIndex = (to == null) ? -1 : to.Index;
			// The sender is always the UI player, whatever player is passed in.
			new Order(OrderType.SendChatMessage, Game.UIPlayer, toIndex, message);
		}

		public static void AddCreateAgentOrder(Colony c, Player p, CovertAgent.AgentType agent, Ship s)
		{
			int shipIndex = (s != null) ? s.GetOrderTag() : -1;
			new Order(OrderType.CreateAgent, p, c, (int)agent, shipIndex);
		}

		public static void AddRemoveAgentOrder(Colony c, Player p, CovertAgent.AgentType agent)
		{
			// The order tag is unused for removal, so 0 is passed.
			new Order(OrderType.RemoveAgent, p, c, (int)agent, 0);
		}

		internal static void AddSuicideOrder(Player p)
		{
			new Order(OrderType.Suicide, p, 0, 0);
		}

		internal static void AddAssignPopulationOrder(Player p, Facility f)
		{
			Order o = new Order(Order.OrderType.AssignPopulation, p, f);
			o.serializedFacilityIndex = f.Colony.Facilities.IndexOf(f);
		}

		internal static void OnLoadGame(List<Order> orders)
		{
			// The loaded list replaces the pending queue itself. Player and colony references are
			// rebuilt from the cached indices before any order runs.
			Order.pendingOrders = orders;

			// fixup any references based on indices
			foreach (Order order in orders)
				order.FixupAfterDeserialization();
		}

		public static List<Order> GetPlayerOrders(Player p)
		{
			// A null player returns a copy of all pending orders, so callers can change the result
			// without touching the queue.
			if (p == null)
				return new List<Order>(pendingOrders);

			List<Order> retval = new List<Order>();
			foreach (Order o in pendingOrders)
			{
				if (o.player == p)
					retval.Add(o);
			}
			return retval;
		}

		public static void AddOrders(List<Order> newOrders)
		{
			pendingOrders.AddRange(newOrders);
		}
		#endregion
		#region Multiplayer sync info
		/// <summary>
		/// For multiplayer games, need to ensure that the two computers are generating exactly
		/// the same orders (otherwise turn history will go out of sync).
		/// </summary>
		public static byte[] GetAISyncBytes()
		{
			// only calculate Ai orders
			MemoryStream stream = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(stream);
			foreach (Order order in Order.pendingOrders)
			{
				if (!order.player.AI)
					continue;

				writer.Write((int)order.order);
				writer.Write(order.player.Index);
				switch (order.order)
				{
					case OrderType.Move:
					case OrderType.Load:
						writer.Write(order.shipIndices.Count);
						foreach (int i in order.shipIndices)
							writer.Write(i);
						writer.Write(order.pos.X);
						writer.Write(order.pos.Y);
						break;

					case OrderType.Unload:
					case OrderType.ScrapShips:
					case OrderType.SetAutoManage:
						// SetAutoManage orders are built from a colony and carry no ship list. For
						// them this writes nothing beyond the type and the player index.
						if (order.shipIndices == null)
							break;
						writer.Write(order.shipIndices.Count);
						foreach (int i in order.shipIndices)
							writer.Write(i);
						break;
				}
			}

			// GetBuffer returns the stream's whole internal array, which can be longer than the
			// bytes written. CheckAISyncInfo reads only what the local AI orders need, so any
			// trailing bytes are never compared.
			byte[] retval = stream.GetBuffer();
			writer.Close();
			stream.Close();
			return retval;
		}

		/// <summary>
		/// Does a verbose check, failing on the first non-matching byte
		/// </summary>
		public static bool CheckAISyncInfo(byte[] bytesToCheck)
		{
			// Returns false as soon as any local AI order fails to match. Bytes left after the
			// last local AI order are not checked.
			Order noMatch = null;

			MemoryStream stream = new MemoryStream(bytesToCheck);
			BinaryReader reader = new BinaryReader(stream);

			foreach (Order order in Order.pendingOrders)
			{
				if (!order.player.AI)
					continue;

				try
				{
					// noMatch is set before any read and cleared only after every field of this
					// order compares equal. A break, or an exception from reading past the end of
					// the data, therefore leaves the failing order recorded.
					noMatch = order;
					if ((int)order.order != reader.ReadInt32())
						break;
					if (order.player.Index != reader.ReadInt32())
						break;

					// Despite its name, this flag is set when any field differs. All ship indices
					// are still read, so the remaining fields stay aligned with the bytes written
					// by GetAISyncBytes.
					bool matched = false;
					switch (order.order)
					{
						case OrderType.Move:
						case OrderType.Load:
							if (order.shipIndices.Count != reader.ReadInt32())
								matched = true;
							foreach (int i in order.shipIndices)
								if (i != reader.ReadInt32())
									matched = true;
							if (order.pos.X != reader.ReadInt32())
								matched = true;
							if (order.pos.Y != reader.ReadInt32())
								matched = true;
							break;

						case OrderType.Unload:
						case OrderType.ScrapShips:
						case OrderType.SetAutoManage:
							// This must mirror the null check in GetAISyncBytes, or the reader
							// drifts out of step with the writer.
							if (order.shipIndices == null)
								break;
							if (order.shipIndices.Count != reader.ReadInt32())
								matched = true;
							foreach (int i in order.shipIndices)
								if (i != reader.ReadInt32())
									matched = true;
							break;
					}
					if (matched)
						break;

					noMatch = null;
				}
				catch
				{
					noMatch = order;
					break;
				}
			}

			reader.Close();
			stream.Close();

			if (noMatch != null)
				return false;

			return true;
		} 
		#endregion

		#endregion

	}
}

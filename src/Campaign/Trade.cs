using System;
using System.Collections.Generic;
using System.Linq;
using Cydato;
using _Vector3 = SlimDX.Vector3;
using _Vector2 = SlimDX.Vector2;
using Armada2526.CoreTypes;
using System.Runtime.Serialization;
using Armada2526.CoreGame;

namespace Armada2526.Campaign
{
	class Trade
	{
		public enum TradeItemCategory { Luxury, Industrial, Military, Contraband, Num }

		public static readonly List<TradeItem> Items = new List<TradeItem>();
		
		public static readonly TradeItem[] RaceItems;
		public static readonly TradeItem AlienRelics;
		public static readonly TradeItem PreciousGems;
		public static readonly TradeItem RareMinerals;
		public static readonly TradeItem Tourism;
		public static readonly TradeItem Antimatter;
		public static readonly TradeItem Cydato;

		private const float domesticRouteModifier = 0.66f;
		#region static initialiser

		/// <summary>
		/// Builds the fixed trade item catalogue once. Races with non-exportable culture leave a
		/// null in RaceItems, so readers of RaceItems must check for null. Every ID must stay
		/// unique, because IDToObject looks items up by ID when a game is loaded.
		/// </summary>
		static Trade()
		{
			TextureElement te = Armada.imageManager.GetTextureElement("TI Race Items");
			RaceItems = new TradeItem[Race.Races.Count];
			foreach(Race r in Race.Races)
			{
				if(r.Capabilities.HasCapability(CapabilityType.NonExportableCulture))
					continue;
				TradeItem ti = new TradeItem(Trade.TradePolicy.EmbargoBits.CulturalItems, r.Name + " Artifacts",
					StringDB.LOC[1923], r, TradeItemCategory.Luxury, 1f, te);
				RaceItems[r.Index] = ti;
				Items.Add(ti);
				ti.HappinessBonus = true;
			}

			te = Armada.imageManager.GetTextureElement("TI Alien Relics");
			AlienRelics = new TradeItem(Trade.TradePolicy.EmbargoBits.Relics, "Alien Relics", StringDB.LOC[846], TradeItemCategory.Luxury, 2f, te);
			Items.Add(AlienRelics);
			te = Armada.imageManager.GetTextureElement("TI Gems");
			PreciousGems = new TradeItem(Trade.TradePolicy.EmbargoBits.Gems, "Precious Gems", StringDB.LOC[1775], TradeItemCategory.Luxury, 0.75f, te);
			Items.Add(PreciousGems);
			PreciousGems.HappinessBonus = true;
			te = Armada.imageManager.GetTextureElement("TI Rare Minerals");
			RareMinerals = new TradeItem(Trade.TradePolicy.EmbargoBits.RareMinerals, "Rare Minerals", StringDB.LOC[1776], TradeItemCategory.Industrial, 1f, te);
			Items.Add(RareMinerals);
			te = Armada.imageManager.GetTextureElement("TI Tourism");
			Tourism = new TradeItem(Trade.TradePolicy.EmbargoBits.Tourism, "Tourism", StringDB.LOC[1777], TradeItemCategory.Luxury, 2f, te);
			Items.Add(Tourism);
			Tourism.CustomDues = 0f;
			Tourism.HappinessBonus = true;
			// ExportLevel 1 means only colonies whose MaxExportLevel is at least 1 can export
			// Tourism. Colonies at -1 export no special items at all.
			Tourism.ExportLevel = 1;

			te = Armada.imageManager.GetTextureElement("TI Antimatter");
			Antimatter = new TradeItem(Trade.TradePolicy.EmbargoBits.Antimater, "Antimatter", StringDB.LOC[1778], TradeItemCategory.Military, 1f, te);
			Items.Add(Antimatter);
			Antimatter.CustomDues = 0f;
			te = Armada.imageManager.GetTextureElement("TI Cydato");
			Cydato = new TradeItem(Trade.TradePolicy.EmbargoBits.Cydato, "Cydato", StringDB.LOC[1779], TradeItemCategory.Military, 1f, te);
			Items.Add(Cydato);
			Cydato.CustomDues = 0f;
		}
		#endregion
		#region trade item

		[Serializable]
		public class TradeItem : System.Runtime.Serialization.ISerializable
		{
			public readonly string ID;
			public readonly String Name;
			public readonly Race Race;
			public readonly TradeItemCategory Category;
			public readonly float Weight;
			public float CustomDues = 0.33f;
			public TextureElement TE;
			public readonly TradePolicy.EmbargoBits PolicyBit;
			public bool HappinessBonus;
			public int ExportLevel;

			public TradeItem(Trade.TradePolicy.EmbargoBits pb, string id, String name, TradeItemCategory cat, float w, TextureElement te)
			{
				ID = id;
				Name = name;
				Race = null;
				Category = cat;
				Weight = w;
				TE = te;

				PolicyBit = pb;
			}

			public TradeItem(Trade.TradePolicy.EmbargoBits pb, string id, String name, Race r, TradeItemCategory cat, float w, TextureElement te)
				: this(pb, id, name, cat, w, te)
			{
				Race = r;
			}

			/// <summary>
			/// We hope this is never called when the string (id) turns out not to exist.
			/// In that situatioon we are deeply worried.
			/// </summary>
			/// <param name="s">The id of the trade item requested (deserialization)</param>
			/// <returns>Said trade item</returns>
			public static TradeItem IDToObject(string s)
			{
				TradeItem ti = Trade.Items.Find(x => x.ID == s);
				return ti;
			}

			/// <summary>
			/// Only the ID is written. On load the item is resolved back to the shared instance in
			/// Items, so fields changed at runtime, such as CustomDues, are not stored in the save.
			/// </summary>
			public void GetObjectData(SerializationInfo info, StreamingContext context)
			{
				DatabaseProxy.SerializeProxy(info, this.ID, DatabaseProxy.DBObject.TradeItem);
			}
		}

		#endregion
		#region policy

		[Serializable]
		public class TradePolicy
		{
			/// <summary>
			/// Each trade item maps to one bit. GeneralEmbargo and Constant are kept apart in the
			/// high bits so they can never clash with an item bit.
			/// </summary>
			public enum EmbargoBits : ushort
			{
				CulturalItems		= 1,
				Gems				= 1 << 1,
				Relics				= 1 << 2,
				Tourism				= 1 << 3,
				Antimater			= 1 << 4,
				Cydato			= 1 << 5,
				Contraband			= 1 << 6,
				RareMinerals		= 1 << 7,
				GeneralEmbargo		= 1 << 14,
				Constant			= 1 << 15,

				/// <summary>
				/// The Default policy embargoes both military items.
				/// </summary>
				Default				= Cydato | Antimater
			}

			/// <summary>
			/// The Constant bit makes this shared default read-only. The setters throw instead of
			/// changing a policy that other holders share.
			/// </summary>
			public static TradePolicy DefaultPolicy = new TradePolicy(EmbargoBits.Constant | EmbargoBits.Default);

			private EmbargoBits policyBits;

			public TradePolicy()
			{
				policyBits = EmbargoBits.Default;
			}

			public TradePolicy(EmbargoBits bits)
			{
				policyBits = bits;
			}

			/// <summary>
			/// Throws InvalidOperationException on any policy that has the Constant bit.
			/// </summary>
			public void SetEmbargo(Trade.TradeItem ti, bool on)
			{
				if ((policyBits & EmbargoBits.Constant) != 0)
					throw new InvalidOperationException("Attempt to change constant trade policy");
				if (on)
					policyBits |= ti.PolicyBit;
				else 
					policyBits &= ~ti.PolicyBit;
			}

			public void SetGeneralEmbargo(bool on)
			{
				if ((policyBits & EmbargoBits.Constant) != 0)
					throw new InvalidOperationException("Attempt to change constant trade policy");
				if (on)
					policyBits |= EmbargoBits.GeneralEmbargo;
				else
					policyBits &= ~EmbargoBits.GeneralEmbargo;
			}

			public bool GeneralEmbargo
			{
				get
				{
					return ((policyBits & EmbargoBits.GeneralEmbargo) != 0);
				}
			}

			/// <summary>
			/// Only the item's own bit is tested. The general embargo is read separately through
			/// GeneralEmbargo.
			/// </summary>
			public bool Embargoed(Trade.TradeItem ti)
			{
				return ((policyBits & ti.PolicyBit) != 0);
			}

			public override bool Equals(Object obj)
			{
				// If parameter is null return false.
				if (obj == null)
				{
					return false;
				}

				// If parameter cannot be cast to TradePolicy return false.
				TradePolicy p = obj as TradePolicy;
				if ((System.Object)p == null)
				{
					return false;
				}
				
				return (p.policyBits == this.policyBits);
			}

			/// <summary>
			/// Equals compares the bits while this hash is per instance. Two equal policies can
			/// therefore hash differently, and policies should not be used as keys in hashed
			/// collections.
			/// </summary>
			public override int GetHashCode()
			{
				return base.GetHashCode();
			}

		}
		#endregion
		#region public routines

		/// <summary>
		/// Colonies whose imports must be rebuilt by RecalcDirtyRoutes. The list holds each colony
		/// at most once and is saved and restored with the game.
		/// </summary>
		[NonSerialized]
		private static List<Colony> redoImprtsList = new List<Colony>();

		/// <summary>
		/// Returns the shortest route that carries ti and may trade it, or null if none does. When
		/// two routes have equal length, the later one in the list wins, because the check only
		/// skips strictly longer routes.
		/// </summary>
		private static TradeRoute BestRouteForItem(TradeItem ti, List<TradeRoute> routes)
		{
			TradeRoute best = null;
			float bestLength = float.MaxValue;
			foreach (TradeRoute tr in routes)
			{
				if (!tr.AvailableItems.Contains(ti))
					continue;
				float len = tr.ModifiedLength;
				if (len > bestLength)
					continue;
				if (!tr.CanTrade(ti))
					continue;
				best = tr;
				bestLength = len;
			}
			return best;
		}

		/// <summary>
		/// Returns one budget per category for an importing colony. A colony at Revolt or worse
		/// returns all zeros, so it imports nothing of value. Industrial grows linearly with the
		/// number of Industrial items. Luxury grows with the square root of the number of Luxury
		/// items, so 4 items give twice the base. Military and Contraband do not depend on how many
		/// items there are.
		/// </summary>
		private static float[] GetCategoryBudgets(Colony c, List<TradeItem> items)
		{
			int[] cats = new int[(int)TradeItemCategory.Num];
			foreach (TradeItem ti in items)
				cats[(int)ti.Category]++;
			float[] results = new float[(int)TradeItemCategory.Num];

			// This relies on PopulationStatus being ordered so that every value from Revolt upward
			// is as bad or worse.
			if (c.PopulationState >= Colony.PopulationStatus.Revolt)
				return results;
			float b = GetBaseBudget(c, TradeItemCategory.Industrial);
			b *= cats[(int)TradeItemCategory.Industrial];
			results[(int)TradeItemCategory.Industrial] = b;
			double mod = GetBaseBudget(c, TradeItemCategory.Luxury);
			int num = cats[(int)TradeItemCategory.Luxury];
			mod *= Math.Sqrt(num);
			// Unrest cuts only the Luxury budget, to 75%.
			if (c.PopulationState == Colony.PopulationStatus.Unrest)
				mod *= 0.75;
			results[(int)TradeItemCategory.Luxury] = (float)mod;
			results[(int)TradeItemCategory.Military] = GetBaseBudget(c, TradeItemCategory.Military);
			results[(int)TradeItemCategory.Contraband] = GetBaseBudget(c, TradeItemCategory.Contraband);

			return results;
		}

		public static float GetBaseBudget(Colony c, TradeItemCategory cat)
		{
			float result = 0f;
			switch (cat)
			{
				case TradeItemCategory.Luxury:
				{
					// Example: a population of 10 gives 40 before the system quality modifier is
					// applied.
					result = c.TotalPopulation * 4f;
					result *= Rules.SystemQualityTaxModifier(c.SystemQuality);
					break;
				}
				case TradeItemCategory.Industrial:
				{
					int num = c.Facilities.Count;
					num += c.ProductionQueueList.Count;
					// Each facility and each production queue adds 16. For example, 3 facilities
					// and 2 queues give 80.
					result = num * 4 * 4f;
					break;
				}
				case TradeItemCategory.Military:
				{
					result = 2f;
					foreach (ProductionQueue pq in c.ProductionQueueList)
					{
						if (pq.CanProduce(ProductionItem.ProductionCategory.Ship))
							result += 10 * (pq.Facility.FacilityType.Level(CapabilityType.ProduceShips) + 1);
					}
					// This is integer division, so an odd defence count loses its half. For
					// example, 5 defences add 2.
					result += c.Defences.TotalCount / 2;
					break;
				}
				case TradeItemCategory.Contraband:
				{
					result = c.TotalPopulation * 4f;
					result *= Rules.SystemQualityTaxModifier(c.SystemQuality);
					break;
				}
			}
			return result;
		}

		/// <summary>
		/// Returns the colonies of p holding a trade mission of other that can be supplied with the item
		/// </summary>
		/// <param name="p">Importing empire</param>
		/// <param name="other">Exporting empire</param>
		/// <param name="item">The item</param>
		/// <returns></returns>
		public static List<Colony> ColoniesAbleToImport(Player p, Player other, TradeItem item)
		{
			List<Colony> result = new List<Colony>();
			foreach (Facility f in other.ForeignFacilities)
			{
				if ((object)f.Colony.ControllingPlayer != (object)p)
					continue;
				if (!f.FacilityType.Has(CapabilityType.TradeMission))
					continue;
				bool found = false;
				foreach (Colony start in ColoniesThatCanExport(other, item))
				{
					if (start.GetExportItems(f.Colony).Contains(item) && InTradeRange(start, f.Colony))
					{
						result.Add(f.Colony);
						found = true;
						break;
					}
				}
				if (!found)
				{
					foreach (TradeShip ts in TradeShipsThatCanExport(other, item))
					{
						if (ts.GetExportItems(f.Colony).Contains(item) && InTradeRange(ts, f.Colony))
						{
							result.Add(f.Colony);
							break;
						}
					}
				}
			}
			return result;
		}

		public static bool CanReceiveImport(Player p, Player other, TradeItem item)
		{
			return ColoniesAbleToImport(p, other, item).Count > 0;
		}

		private static List<TradeItem> GetAvailableItems(List<TradeRoute> routes)
		{
			List<TradeItem> items = new List<TradeItem>();
			foreach (TradeRoute tr in routes)
			{
				foreach (TradeItem ti in tr.AvailableItems)
				{
					if (!tr.CanTrade(ti))
						continue;
					if (!items.Contains(ti))
						items.Add(ti);
				}
			}
			return items;
		}

		private static void UpdateColonyImportItemList(Colony c)
		{
			c.ImportItems.Clear();
			foreach (TradeRoute tr in c.ImportTradeRoutes)
			{
				foreach (TradeRoute.ItemRecord ir in tr.CurrentTrade)
				{
					if (ir.TradeValue <= 0)
						continue;
					if (!c.ImportItems.Contains(ir.Item))
						c.ImportItems.Add(ir.Item);
				}
			}
		}

		/// <summary>
		/// This is done once a turn for every colony that has at least one import trade route.
		/// This will recalculate all trade route's trade values for that colony and the
		/// trade values are then put into the colony's trade route lists
		/// </summary>
		public static void DoTrade()
		{
			RecalcDirtyRoutes();
			foreach (Colony c in Colony.Colonies)
			{
				if (c.ImportTradeRoutes.Count == 0)
					continue;

				List<List<TradeRoute.ItemRecord>> results = CalcTradeValues(c, c.ImportTradeRoutes, false);
				// This runs before CurrentTrade is replaced below, so ImportItems still reflects
				// the previous turn's values.
				UpdateColonyImportItemList(c);
				for(int i = 0; i < c.ImportTradeRoutes.Count; i++)
				{
					TradeRoute source = c.ImportTradeRoutes[i];
					foreach (TradeRoute.ItemRecord ir in results[i])
					{
						c.ControllingPlayer.AddMoney(IncomeSummary.Source.Trade, ir.CustomsValue);
						source.SourcePlayer.AddMoney(IncomeSummary.Source.Trade, ir.TradeValue);
						c.IncomeThisTurn.Add(IncomeSummary.Source.Trade, ir.CustomsValue);
						if (source.SourceColony != null)
						{
							source.SourceColony.IncomeThisTurn.Add(IncomeSummary.Source.Trade, ir.TradeValue);
						}
					}
					source.PreviousTrade.Clear();
					source.PreviousTrade.AddRange(source.CurrentTrade);
					source.CurrentTrade.Clear();
					source.CurrentTrade.AddRange(results[i]);
				}
			}
		}

		/// <summary>
		/// Returns how much customs would change if p's potential routes were added to c. Blockades
		/// are ignored in both totals so that the two sides are comparable.
		/// </summary>
		public static float CalcNewCustomsDues(Colony c, Player p)
		{
			List<TradeItem> exportItems;
			List<TradeRoute> newRoutes = GetPotentialNewTradeRoutes(c, p, out exportItems);
			List<TradeRoute> total = new List<TradeRoute>(c.ImportTradeRoutes);
			total.AddRange(newRoutes);
			List<List<TradeRoute.ItemRecord>> newTrade = CalcTradeValues(c, total, true);
			int newCustoms = 0;	// includes dues from existing routes
			for (int i = 0; i < total.Count; i++)
			{
				foreach (TradeRoute.ItemRecord ir in newTrade[i])
				{
					newCustoms += ir.CustomsValue;
				}
			}
			List<List<TradeRoute.ItemRecord>> oldTrade = CalcTradeValues(c, c.ImportTradeRoutes, true);
			int oldCustoms = 0;
			for (int i = 0; i < c.ImportTradeRoutes.Count; i++)
			{
				foreach (TradeRoute.ItemRecord ir in oldTrade[i])
				{
					oldCustoms += ir.CustomsValue;
				}
			}
			return (newCustoms - oldCustoms);
		}
		
		/// <summary>
		/// Sums only the trade value of the added routes. In the combined list they come after c's
		/// existing import routes.
		/// </summary>
		public static float ValueTradeAtColony(Colony c, Player p)
		{
			List<TradeItem> exportItems;
			List<TradeRoute> newRoutes = GetPotentialNewTradeRoutes(c, p, out exportItems);
			List<TradeRoute> total = new List<TradeRoute>(c.ImportTradeRoutes);
			total.AddRange(newRoutes);
			List<List<TradeRoute.ItemRecord>> newTrade = CalcTradeValues(c, total, true);
			float newValue = 0;
			// The new routes come after c's existing import routes in total, so counting starts at
			// that offset.
			for (int i = c.ImportTradeRoutes.Count; i < total.Count; i++)
			{
				foreach (TradeRoute.ItemRecord ir in newTrade[i])
				{
					newValue += ir.TradeValue;
				}
			}
			return newValue;
		}

		/// <summary>
		/// Returns the number of credits received from exports to the given colony
		/// </summary>
		/// <param name="ts">Trade ship doing the exports</param>
		/// <param name="newPos">The position to check</param>
		/// <param name="ignoreBlockade">Ignore any blockades.</param>
		/// <returns></returns>
		public static int GetTradeValueAtNewPosition(TradeShip ts, SPos newPos, bool ignoreBlockade)
		{
			SPos oldPos = ts.Pos;
			ts.SetPos(newPos);

			int sum = 0;
			foreach (Facility f in ts.Player.ForeignFacilities)
			{
				if (!f.HasCapability(CapabilityType.TradeMission) ||
					!f.Functioning ||
					Game.Diplomacy.HasGeneralEmbargo(f.Colony.ControllingPlayer, ts.Player) ||
					Game.Diplomacy.AtWar(f.Colony.ControllingPlayer, ts.Player))
				{
					continue;
				}
				Colony c = f.Colony;

				TradeRoute tr = ts.ExportTradeRoutes.Find(x => x.Destination == c);
				if (tr != null)
				{
					if (!Trade.InTradeRange(ts, c))
						continue;
					List<List<TradeRoute.ItemRecord>> newTrade = CalcTradeValues(c, c.ImportTradeRoutes, ignoreBlockade);
					// The route list may lack this ship even when the ship has an export route to
					// c. In that case the mission adds nothing.
					int index = c.ImportTradeRoutes.FindIndex(x => x.SourceShip == ts);
					if (index == -1)
						continue;
					List<TradeRoute.ItemRecord> lir = newTrade[index];
					foreach (TradeRoute.ItemRecord ir in lir)
					{
						sum += ir.TradeValue;
					}
				}
				else
				{
					TradeRoute newTR = TestAndCreateRoute(ts, c);
					if (newTR == null)
						continue;
					List<TradeRoute> total = new List<TradeRoute>(c.ImportTradeRoutes);
					total.Add(newTR);
					List<List<TradeRoute.ItemRecord>> newTrade = CalcTradeValues(c, total, ignoreBlockade);
					// The new route was appended last, so its results are the last list.
					int index = total.Count-1;
					List<TradeRoute.ItemRecord> lir = newTrade[index];
					foreach (TradeRoute.ItemRecord ir in lir)
					{
						sum += ir.TradeValue;
					}
				}
			}

			ts.SetPos(oldPos);
			return sum;
		}

		public static int GetTotalTradeFromMission(Player p, Colony c)
		{
			int sum = 0;
			foreach (TradeRoute tr in c.ImportTradeRoutes)
			{
				if ((object)tr.SourcePlayer != (object)p)
					continue;
				foreach (TradeRoute.ItemRecord ir in tr.CurrentTrade)
					sum += ir.TradeValue;
			}
			return sum;
		}

		public static int GetCustomDues(Colony c, Player p)
		{
			int sum = 0;
			foreach (TradeRoute tr in c.ImportTradeRoutes)
			{
				if ((object)tr.SourcePlayer != (object)p)
					continue;
				foreach (TradeRoute.ItemRecord ir in tr.CurrentTrade)
					sum += ir.CustomsValue;
			}
			return sum;
		}

		/// <summary>
		/// Returns the total amount of trade up to immediately after this point.
		/// </summary>
		/// <param name="c">The colony to count on</param>
		/// <returns></returns>
		public static int TotalExportsForColony(Colony c)
		{
			int sum = 0;
			foreach (TradeRoute tr in c.ExportTradeRoutes)
			{
				foreach (TradeRoute.ItemRecord ir in tr.CurrentTrade)
				{
					sum += ir.TradeValue;
				}
			}
			return sum;
		}

		public static int TotalCustomsForColony(Colony c)
		{
			int sum = 0;
			foreach (TradeRoute tr in c.ImportTradeRoutes)
			{
				foreach (TradeRoute.ItemRecord ir in tr.CurrentTrade)
				{
					sum += ir.CustomsValue;
				}
			}
			return sum;
		}

		public static bool HasSource(Player player, TradeItem ti)
		{
			if (ti == null)
				return false;
			// If ti is a race item of the player's own race, the player counts as a source without
			// needing any colony.
			if (ti.Race == player.Race)
				return true;
			if (ti == AlienRelics && player.Capabilities.HasCapability(CapabilityType.SourceAlienRelics))
				return true;
			foreach (Colony c in Colony.ColoniesOf(player))
			{
				if (c.SpecialExportItems.Contains(ti))
					return true;
			}
			return false;
		}

		public static List<TradeItem> GetAvailableExportItems(Player p)
		{
			List<TradeItem> items = new List<TradeItem>();
			// A null entry means the race's culture is not exportable.
			if (RaceItems[p.Race.Index] != null)
			{
				items.Add(RaceItems[p.Race.Index]);
			}
			if (p.Capabilities.HasCapability(CapabilityType.SourceAlienRelics))
			{
				items.Add(AlienRelics);
			}
			foreach (Colony c in Colony.ColoniesOf(p))
			{
				// A MaxExportLevel of -1 disables a colony's special exports altogether.
				if (c.MaxExportLevel == -1)
					continue;
				foreach (TradeItem ti in c.SpecialExportItems)
				{
					if (items.Contains(ti))
						continue;
					if (c.MaxExportLevel < ti.ExportLevel)
						continue;
					items.Add(ti);
				}
			}
			return items;
		}

		/// <summary>
		/// Returns how many credits are earned by exporting a specific item to a specific player
		/// </summary>
		/// <param name="p">Exporting empire</param>
		/// <param name="importer">Importing empire</param>
		/// <param name="ti">The item</param>
		/// <returns></returns>
		public static int GetExportsToPlayer(Player p, Player importer, TradeItem ti)
		{
			int sum = 0;
			foreach (Facility f in p.ForeignFacilities)
			{
				Colony c = f.Colony;
				if ((object)c.ControllingPlayer != (object)importer)
					continue;
				foreach (TradeRoute tr in c.ImportTradeRoutes)
				{
					if ((object)tr.SourcePlayer != (object)p)
						continue;
					TradeRoute.ItemRecord irr = tr.CurrentTrade.Find(x => x.Item == ti);
					if (irr != null)
						sum += irr.TradeValue;
				}
			}

			return sum;

		}

		/// <summary>
		/// Returns how many credits are earned in total by exporting (and therefore also earned
		/// by the importers) to a specific player
		/// </summary>
		/// <param name="p">Exporter</param>
		/// <param name="importer">Importer</param>
		/// <returns></returns>
		public static int GetTotalExportsTo(Player p, Player importer)
		{
			int sum = 0;
			foreach (Facility f in p.ForeignFacilities)
			{
				Colony c = f.Colony;
				if ((object)c.ControllingPlayer != (object)importer)
					continue;
				foreach (TradeRoute tr in c.ImportTradeRoutes)
				{
					if ((object)tr.SourcePlayer != (object)p)
						continue;
					foreach (TradeRoute.ItemRecord ir in tr.CurrentTrade)
						sum += ir.TradeValue;
				}
			}
			return sum;
		}

		/// <summary>
		/// Returns how many credits (customs) have been earned in total from that player.
		/// </summary>
		/// <param name="p"></param>
		/// <param name="other"></param>
		/// <returns></returns>
		public static int GetTotalCustomsFrom(Player p, Player other)
		{
			int sum = 0;
			foreach (Facility f in other.ForeignFacilities)
			{
				Colony c = f.Colony;
				if ((object)c.ControllingPlayer != (object)p)
					continue;
				foreach (TradeRoute tr in c.ImportTradeRoutes)
				{
					if ((object)tr.SourcePlayer != (object)other)
						continue;
					foreach (TradeRoute.ItemRecord ir in tr.CurrentTrade)
						sum += ir.CustomsValue;
				}
			}
			return sum;
		}

		/// <summary>
		/// Returns all players that p imports from or exports to
		/// </summary>
		/// <param name="p"></param>
		/// <returns></returns>
		public static List<Player> GetTradingPartners(Player p)
		{
			List<Player> partners = new List<Player>();
			foreach (Colony c in Colony.ColoniesOf(p))
			{
				foreach (TradeRoute tr in c.ImportTradeRoutes)
				{
					if (!partners.Contains(tr.SourcePlayer))
						partners.Add(tr.SourcePlayer);
				}
				foreach (TradeRoute tr in c.ExportTradeRoutes)
				{
					if (!partners.Contains(tr.Destination.ControllingPlayer))
						partners.Add(tr.Destination.ControllingPlayer);
				}
			}
			return partners;
		}
		#endregion
		#region route queries

		public static bool InTradeRange(Colony c, Colony t)
		{
			return (GetTradeRange(c, t) != -1f);
		}

		public static bool InTradeRange(TradeShip ts, Colony t)
		{
			return (GetTradeRange(ts, t) != -1f);
		}

		public static MoveCaps standardTradeCaps = new MoveCaps(4, 0);
		public static MovePath.MovementRestriction standardMoveRestrictions = MovePath.MovementRestriction.None;

		/// <summary>
		/// The actual routine where distances are calculated for colony destinations
		/// </summary>
		/// <param name="c">source colony</param>
		/// <param name="t">destination</param>
		/// <returns>actual path distance or -1 if not in range</returns>
		public static float GetTradeRange(Colony c, Colony t)
		{
			// Routes to a foreign colony may be 50% longer. A limit of 10 becomes 15. The path
			// query returns -1 when the path goes beyond this limit.
			float maxPathTime = c.ControllingPlayer.MaxTradeRouteLength;
			if(c.ControllingPlayer != t.ControllingPlayer)
				maxPathTime += maxPathTime / 2;
			float pathTime = PathManager.GetTime(c.Pos, t.Pos, c.ControllingPlayer, standardTradeCaps, standardMoveRestrictions, maxPathTime);
			return pathTime;
		}

		/// <summary>
		/// The actual routine where distances are calculated for trade ship sources
		/// </summary>
		/// <param name="ts">source trade ship</param>
		/// <param name="t">destination</param>
		/// <returns>actual path distance or -1 if not in range</returns>
		public static float GetTradeRange(TradeShip ts, Colony t)
		{
			float maxPathTime = ts.Player.MaxTradeRouteLength;
			if (ts.Player != t.ControllingPlayer)
				maxPathTime += maxPathTime / 2;
			float pathTime = PathManager.GetTime(ts.Pos, t.Pos, ts.Player, standardTradeCaps, standardMoveRestrictions, maxPathTime);
			return pathTime;
		}

		public static IEnumerable<Colony> ColoniesThatCanExport(Player p, TradeItem item)
		{
			// Alien Relics can come from any colony of a player with the relic capability,
			// regardless of race. Race items only come from colonies whose largest race is that
			// race. Everything else needs the colony's special export list.
			if (item == AlienRelics && p.Capabilities.HasCapability(CapabilityType.SourceAlienRelics))
			{
				foreach (Colony c in Colony.ColoniesOf(p))
				{
					if (c.MaxExportLevel < item.ExportLevel)
						continue;
					yield return c;
				}
				yield break;
			}
			if (item.Race != null)
			{
				foreach (Colony c in Colony.ColoniesOf(p))
				{
					if (c.MaxExportLevel < item.ExportLevel)
						continue;
					if (c.LargestRace != item.Race)
						continue;
					yield return c;
				}
				yield break;
			}
			foreach (Colony c in Colony.ColoniesOf(p))
			{
				if (c.MaxExportLevel < item.ExportLevel)
					continue;
				if (!c.SpecialExportItems.Contains(item))
					continue;
				yield return c;
			}
		}

		private static IEnumerable<TradeShip> TradeShipsThatCanExport(Player p, TradeItem item)
		{
			foreach (TradeShip ts in TradeShip.ShipsOf(p))
			{
				if (ts.ExportItems.Contains(item))
					yield return ts;
			}
		}

		#endregion
		#region colony changes

		/// <summary>
		/// This colony has new trade items available, so reset their numbers in their routes
		/// </summary>
		/// <param name="col">the colony</param>
		/// <param name="newItems">the list of newly available items, use 
		/// null if not available (constructionEndedOrEnded)</param>
		public static void UpdateExports(Colony col, List<TradeItem> newItems, bool checkForNewRoutes)
		{
			// FIRST RECALCULATE ANY IMPORTS
			foreach (TradeRoute tr in col.ExportTradeRoutes)
			{
				Colony targ = tr.Destination;
				UpdateImports(targ);
			}

			// now find new possible trade routes and do a recalculation at those too.
			Player p = col.ControllingPlayer;
			if (checkForNewRoutes)
			{
				// check trade missions of ours now having trade ships now.
				foreach (Facility ff in p.ForeignFacilities)
				{
					if (ff.HasCapability(CapabilityType.TradeMission) && ff.Functioning
						&& !Game.Diplomacy.EitherHasGeneralEmbargo(p, ff.Colony.ControllingPlayer))
					{
						// Missions that already have a route from col were already handled by
						// UpdateImports above.
						if (!col.ExportTradeRoutes.Exists(x => x.Destination == ff.Colony))
							MarkForRecalc(ff.Colony);
					}
				}
				// check for new domestic exports
				foreach (Colony dc in Colony.ColoniesOf(col.ControllingPlayer))
				{
					if (!dc.CanDoDomesticImports)
						continue;
					if (dc == col)
						continue;
					if (!col.ExportTradeRoutes.Exists(x => x.Destination == dc))
						MarkForRecalc(dc);
				}
			}
		}

		/// <summary>
		/// This trade ship has new trade items available, so reset their numbers in their routes
		/// </summary>
		/// <param name="ts">the trade ship</param>
		/// <param name="newItems">the list of newly available items, use 
		/// null if not available (construction ended)</param>
		public static void UpdateExports(TradeShip ts, List<TradeItem> newItems, bool checkForNewRoutes)
		{
			// FIRST RECALCULATE ANY IMPORTS
			foreach (TradeRoute tr in ts.ExportTradeRoutes)
			{
				Colony targ = tr.Destination;
				UpdateImports(targ);
			}

			// now find new possible trade routes and do a recalculation at those too.
			Player p = ts.Player;
			if (checkForNewRoutes)
			{
				// check trade missions of ours now having trade ships now.
				foreach (Facility ff in p.ForeignFacilities)
				{
					if (ff.HasCapability(CapabilityType.TradeMission) && ff.Functioning
						&& !Game.Diplomacy.EitherHasGeneralEmbargo(p, ff.Colony.ControllingPlayer))
					{
						if (!ts.ExportTradeRoutes.Exists(x => x.Destination == ff.Colony))
							MarkForRecalc(ff.Colony);
					}
				}
			}
		}

		/// <summary>
		/// This is called because colony Colony.ControllingPlayer is now allowed a trade mission in c
		/// </summary>
		/// <param name="c"></param>
		/// <param name="p"></param>
		public static void TradeMissionOpened(Colony c, Player p)
		{
			MarkForRecalc(c);
		}

		/// <summary>
		/// This is called because colony c is now allowed a domestic imports station.
		/// </summary>
		/// <param name="c"></param>
		public static void DomesticImporterOpened(Colony c)
		{
			MarkForRecalc(c);
		}

		/// <summary>
		/// This is called because a trade mission belonging to p has been removed from colony c.
		/// </summary>
		/// <param name="c">Colony we are removing the mission from</param>
		/// <param name="p">Player the mission belongs to</param>
		public static void TradeMissionRemoved(Colony c, Player p)
		{
			List<TradeRoute> toDisconnect = new List<TradeRoute>();
			foreach (TradeRoute tr in c.ImportTradeRoutes)
			{
				if ((object)tr.SourcePlayer == (object)p)
					toDisconnect.Add(tr);
			}
			foreach (TradeRoute tr in toDisconnect)
				tr.Disconnect();
			MarkForRecalc(c);
		}

		/// <summary>
		/// This is called because some new items are available at a colony
		/// </summary>
		/// <param name="c"></param>
		/// <param name="ti"></param>
		public static void NewItemAvailable(Colony c, TradeItem ti)
		{
			// An item that becomes available locally is dropped from c's import routes. Routes
			// left with nothing to carry are disconnected. The disconnects are collected first so
			// that ImportTradeRoutes is not changed while it is being enumerated.
			List<TradeRoute> deadRoutes = new List<TradeRoute>();
			foreach (TradeRoute tr in c.ImportTradeRoutes)
			{
				tr.AvailableItems.Remove(ti);
				if (tr.AvailableItems.Count == 0)
					deadRoutes.Add(tr);
			}
			foreach (TradeRoute tr in deadRoutes)
			{
				tr.Disconnect();
			}
			foreach (TradeRoute tr in c.ExportTradeRoutes)
				tr.UpdateAvailableItems();
			List<TradeItem> lti = new List<TradeItem>();
			lti.Add(ti);
			UpdateExports(c, lti, true);
			MarkForRecalc(c);
		}

		/// <summary>
		/// Called after a colony has changed owners.
		/// </summary>
		/// <param name="c"></param>
		/// <param name="previousOwner"></param>
		public static void ControlChanged(Colony c, Player previousOwner)
		{
			// Destinations are marked before the disconnect, while ExportTradeRoutes still lists
			// them.
			foreach (TradeRoute tr in c.ExportTradeRoutes)
			{
				MarkForRecalc(tr.Destination);
			}
			List<TradeRoute> allTR = new List<TradeRoute>();
			foreach (TradeRoute tr in c.ExportTradeRoutes)
			{
				allTR.Add(tr);
			}
			foreach (TradeRoute tr in c.ImportTradeRoutes)
			{
				allTR.Add(tr);
			}
			foreach (TradeRoute tr in allTR)
				tr.Disconnect();
			UpdateExports(c, c.GetExportItems(), true);
			MarkForRecalc(c);
		}

		/// <summary>
		/// Called when the colony/planet has been destroyed.
		/// The routes in c will be removed with this call.
		/// </summary>
		/// <param name="c"></param>
		public static void ColonyDestroyed(Colony c)
		{
			// Destinations are marked before the disconnect so that their remaining routes get
			// rebuilt. The destroyed colony itself is not marked.
			foreach (TradeRoute tr in c.ExportTradeRoutes)
			{
				MarkForRecalc(tr.Destination);
			}
			List<TradeRoute> allTR = new List<TradeRoute>();
			allTR.AddRange(c.ExportTradeRoutes);
			allTR.AddRange(c.ImportTradeRoutes);
			foreach (TradeRoute tr in allTR)
				tr.Disconnect();
		}

		/// <summary>
		/// This is called when new techs have let a colony lose items they can export.
		/// </summary>
		/// <param name="c">The colony we are considering</param>
		/// <param name="expiredItems">The items  that are no longer available</param>
		public static void ItemsNoLongerAvailable(Colony c, List<TradeItem> expiredItems)
		{
			foreach (TradeRoute tr in c.ExportTradeRoutes)
			{
				// Only routes that currently carry an expired item are pruned and marked.
				bool found = tr.CurrentTrade.Exists(x => expiredItems.Contains(x.Item));
				if (found)
				{
					foreach (TradeItem ti in expiredItems)
						tr.AvailableItems.Remove(ti);
					MarkForRecalc(tr.Destination);
				}
			}
		}

		///	<summary>
		///	This is called when any change occurs to the trade policy of player p
		/// towards player target for item ti.
		///	</summary>
		/// <param name="p">The actual player with the policy</param>
		/// <param name="target">The target player of the embargo</param>
		/// <param name="ti">The trade item, or null if the general embargo status is being changed</param>
		public static void MarkDirtyForEmbargoChanged(Player p, Player target, TradeItem ti, bool on)
		{
			// Lifting an embargo can open routes that do not exist yet, so every target colony
			// with one of p's missions is marked. Lifting an embargo on an item p has no source
			// for changes nothing. Imposing an embargo only marks destinations of existing routes
			// that carry the item, or carry anything at all when ti is null.
			if (!on)
			{
				if (ti != null)
				{
					if (!Trade.HasSource(p, ti))
						return;
				}
				foreach (Facility f in p.ForeignFacilities)
				{
					if ((object)f.Colony.ControllingPlayer != (object)target)
						continue;
					MarkForRecalc(f.Colony);
				}
				return;
			}
			// all colonies of p must update exports to target (and all of target's colonies must
			// check their possibles)
			foreach (Colony c in Colony.ColoniesOf(p))
			{
				if (!c.CanExport)
					continue;
				if ((ti != null) && (!c.GetExportItems().Contains(ti)))
					continue;
				foreach (TradeRoute tr in c.ExportTradeRoutes)
				{
					Colony dest = tr.Destination;
					if ((object)dest.ControllingPlayer != (object)target)
						continue;
					if ((ti != null) && (!tr.CurrentTrade.Exists(x => x.Item == ti)))
						continue;
					MarkForRecalc(tr.Destination);
				}
			}
			// and for trade ships
			foreach (TradeShip ts in TradeShip.ShipsOf(p))
			{
				if ((ti != null) && (!ts.ExportItems.Contains(ti)))
					continue;
				foreach (TradeRoute tr in ts.ExportTradeRoutes)
				{
					Colony dest = tr.Destination;
					if ((object)dest.ControllingPlayer != (object)target)
						continue;
					if ((ti != null) && (!tr.CurrentTrade.Exists(x => x.Item == ti)))
						continue;
					MarkForRecalc(tr.Destination);
				}
			}
		}


		///	<summary>
		///	This is called when a domestic imports station is removed from a colony.
		/// </summary>
		/// <param name="c">The colony that had the imports station</param>
		public static void DomesticImportClosed(Colony c)
		{
			List<TradeRoute> trr = new List<TradeRoute>(c.ImportTradeRoutes);
			foreach (TradeRoute tr in trr)
				tr.Disconnect();
		}


		public static void NavigationCapabilitiesChanged(Player p)
		{
			foreach (Colony c in Colony.ColoniesOf(p))
			{
				foreach (TradeRoute tr in c.ExportTradeRoutes)
					tr.UpdatePath();
				if(c.CanExport)
					UpdateExports(c, c.GetExportItems(), true);
			}
			foreach (TradeShip ts in TradeShip.ShipsOf(p))
			{
				foreach (TradeRoute tr in ts.ExportTradeRoutes)
					tr.UpdatePath();
				UpdateExports(ts, ts.ExportItems, true);
			}
		}
		#endregion
		#region tradeMap routines

		public static void MarkForRecalc(Colony colony)
		{
			if (!redoImprtsList.Contains(colony))
				redoImprtsList.Add(colony);
		}

		/// <summary>
		/// For each marked colony, this values existing routes together with candidate new ones in
		/// a single pass. Existing routes always take the first indexes of the results. New routes
		/// are connected only if they receive at least one item record, and they get trade only
		/// while open. The list is cleared at the end, so marks added during the pass are lost. The
		/// list must not be changed while this loop runs.
		/// </summary>
		public static void RecalcDirtyRoutes()
		{
			foreach (Colony c in redoImprtsList)
			{
				// find all new routes possible from a to a c
				List<TradeRoute> extras = new List<TradeRoute>();
				foreach (Facility ff in c.Facilities)
				{
					if (ff.Owner == null)
						continue;
					// A mission owned by the colony's own controller would be domestic trade,
					// which is handled below.
					if ((object)ff.Owner == (object)c.ControllingPlayer) 
						continue;
					if (!ff.HasCapability(CapabilityType.TradeMission))
						continue;
					if (!ff.Functioning)
						continue;
					if (Game.Diplomacy.EitherHasGeneralEmbargo(ff.Owner, c.ControllingPlayer))
						continue;
					foreach (Colony start in Colony.ColoniesOf(ff.Owner))
					{
						TradeRoute tr = TestAndCreateRoute(start, c);
						if (tr != null)
						{
							extras.Add(tr);
						}
					}
					foreach (TradeShip ts in TradeShip.ShipsOf(ff.Owner))
					{
						TradeRoute tr = TestAndCreateRoute(ts, c);
						if (tr != null)
						{
							extras.Add(tr);
						}
					}
				}
				if (c.CanDoDomesticImports)
				{
					foreach (Colony start in Colony.ColoniesOf(c.ControllingPlayer))
					{
						if (start == c)
							continue;
						TradeRoute tr = TestAndCreateRoute(start, c);
						if (tr != null)
						{
							extras.Add(tr);
						}
					}
				}
				// now do full recalc
				List<TradeRoute> everything = new List<TradeRoute>(c.ImportTradeRoutes);
				everything.AddRange(extras);
				List<List<TradeRoute.ItemRecord>> results = CalcTradeValues(c, everything, false);

				for (int k = 0; k < c.ImportTradeRoutes.Count; k++)
				{
					c.ImportTradeRoutes[k].CurrentTrade.Clear();
					c.ImportTradeRoutes[k].CurrentTrade.AddRange(results[k]);
				}
				int index = c.ImportTradeRoutes.Count;
				for (int k = index; k < results.Count; k++)
				{
					if (results[k].Count == 0)
						continue;
					// Indexes past the existing routes line up one to one with extras.
					TradeRoute tr = extras[k - index];
					tr.Connect();
					if (tr.RouteOpen())
						tr.CurrentTrade.AddRange(results[k]);
				}
				UpdateColonyImportItemList(c);
			}
			redoImprtsList.Clear();
		}
		#endregion
		#region event stuff

		public static void OnNewGame()
		{
			redoImprtsList.Clear();
		}

		/// <summary>
		/// A save without this data starts with an empty list, so it is never null.
		/// </summary>
		internal static void OnGameLoad(List<Colony> loadedData)
		{
			if (loadedData == null)
				redoImprtsList = new List<Colony>();
			else redoImprtsList = loadedData;
		}

		internal static List<Colony> GetSaveData()
		{
			return redoImprtsList;
		}

		public static float ExtraIncomeFromItems(Player p, List<TradeItem> extraItems)
		{
				return 0f;
		}
		#endregion
		#region private routines

		public static List<TradeItem> GetNewItemsFromColony(Colony c, Player p)
		{
			return new List<TradeItem>();
		}
		#region route building

		private static void UpdateImports(Colony c)
		{
			if (c.ImportTradeRoutes.Count == 0)
				return;
			List<List<TradeRoute.ItemRecord>> results = CalcTradeValues(c, c.ImportTradeRoutes, false);
			for (int k = 0; k < c.ImportTradeRoutes.Count; k++)
			{
				TradeRoute tr = c.ImportTradeRoutes[k];
				tr.CurrentTrade.Clear();
				tr.CurrentTrade.AddRange(results[k]);
			}
		}

		private static TradeRoute TestAndCreateRoute(Colony c, Colony target)
		{
			if (!c.CanExport)
				return null;
			// Returns null when the colony cannot export, already has a route to the target, has
			// no items for it, or is out of range.
			if (target.ImportTradeRoutes.Exists(x => x.SourceColony == c))
				return null;
			List<TradeItem> exportItems = c.GetExportItems(target);
			if (exportItems.Count == 0)
				return null;
			float tradeRange = Trade.GetTradeRange(c, target);
			if (tradeRange == -1f)
				return null;
			TradeRoute newRoute = new TradeRoute(c, target, tradeRange, exportItems);
			return newRoute;
		}

		private static TradeRoute TestAndCreateRoute(TradeShip ts, Colony target)
		{
			if (target.ImportTradeRoutes.Exists(x => x.SourceShip == ts))
				return null;
			List<TradeItem> exportItems = ts.GetExportItems(target);
			if (exportItems.Count == 0)
				return null;
			float tradeRange = Trade.GetTradeRange(ts, target);
			if (tradeRange == -1f)
				return null;
			TradeRoute newRoute = new TradeRoute(ts, target, tradeRange, exportItems);
			return newRoute;
		}

		/// <summary>
		/// In terms of potential exports from the given player to a given colony.
		/// </summary>
		/// <param name="c">The Colony that is going to be importing the items.</param>
		/// <param name="p">The potential exporter</param>
		/// <param name="exportItems">The items that are available for exporting</param>
		/// <returns>A list of possible trade routes.</returns>
		private static List<TradeRoute> GetPotentialNewTradeRoutes(Colony c, Player p, out List<TradeItem> exportItems)
		{
			List<TradeRoute> newRoutes = new List<TradeRoute>();
			exportItems = new List<TradeItem>();
			foreach (Colony start in Colony.ColoniesOf(p))
			{
				if (!start.CanExport)
					continue;
				List<TradeItem> lti = start.GetExportItems(c);
				if (lti.Count == 0)
					continue;
				float tradeRange = Trade.GetTradeRange(start, c);
				if (tradeRange == -1f)
					continue;
				Utils.AddNonExistingItems(exportItems, lti);
				// Each route here receives its own lti, while exportItems collects the items of
				// all sources.
				newRoutes.Add(new TradeRoute(start, c, tradeRange, lti));
			}
			foreach (TradeShip start in TradeShip.ShipsOf(p))
			{
				List<TradeItem> lti = start.GetExportItems(c);
				if (lti.Count == 0)
					continue;
				float tradeRange = Trade.GetTradeRange(start, c);
				if (tradeRange == -1f)
					continue;
				Utils.AddNonExistingItems(exportItems, lti);
				newRoutes.Add(new TradeRoute(start, c, tradeRange, lti));
			}
			return newRoutes;
		}

		/// <summary>
		/// Splits each category budget among the items that reach colony c, then splits each item's
		/// share among the routes that carry it. The result has one list per entry of routes, in
		/// the same order, so callers can index it alongside their own route list; blocked routes
		/// get an empty list. With ignoreBlocked set, RouteOpen is not consulted, which lets
		/// previews value routes as if no blockade existed.
		/// </summary>
		private static List<List<TradeRoute.ItemRecord>> CalcTradeValues(Colony c, List<TradeRoute> routes, bool ignoreBlocked)
		{
			List<TradeRoute> openRoutes = new List<TradeRoute>();
			bool[] blocked = new bool[routes.Count];
			// find blocked routes
			for (int i = 0; i < routes.Count; i++)
			{
				// Blocked routes stay in the result at their original index so that the indexes
				// line up. They are left out of item discovery, budgets and best-route choice.
				if (!ignoreBlocked && !routes[i].RouteOpen())
					blocked[i] = true;
				else
					openRoutes.Add(routes[i]);
			}
			List<TradeItem> items = GetAvailableItems(openRoutes);
			// Budgets are driven by the items that can reach the colony over open routes. Adding a
			// route with a new Luxury item therefore raises the Luxury budget for every route.
			float[] budgets = GetCategoryBudgets(c, items);
			TradeRoute[] bestRoutes = new TradeRoute[items.Count];
			for (int i = 0; i < items.Count; i++)
				bestRoutes[i] = BestRouteForItem(items[i], openRoutes);
			float[] categoryWeights = new float[(int)TradeItemCategory.Num];
			foreach (TradeItem ti in items)
				categoryWeights[(int)ti.Category] += ti.Weight;

			List<List<TradeRoute.ItemRecord>> results = new List<List<TradeRoute.ItemRecord>>(routes.Count);
			for (int i = 0; i < routes.Count; i++)
				results.Add(new List<TradeRoute.ItemRecord>());

			for (int i = 0; i < items.Count; i++)
			{
				TradeRoute best = bestRoutes[i];
				if (best == null)
					continue;
				TradeItem ti = items[i];
				int cat = (int)ti.Category;
				// An item's slice of its category budget is proportional to its weight. For
				// example, with a Luxury budget of 120 and Luxury items of weight 1, 2 and 0.75
				// (total 3.75), the weight 2 item gets 120 * 2 / 3.75 = 64. categoryWeights is
				// never zero here, because ti itself was counted into it.
				float budget = budgets[cat] * ti.Weight / categoryWeights[cat];
				// routes no more than half as long again as the best route share the item
				List<int> candidates = new List<int>();
				for (int k = 0; k < routes.Count; k++)
				{
					if (blocked[k])
						continue;
					TradeRoute tr = routes[k];
					if (!tr.AvailableItems.Contains(ti))
						continue;
					// Only routes no more than 1.5 times the best route's modified length share
					// the item. With a best length of 10, a route of 15 takes part and a route of
					// 15.1 does not.
					if (tr.ModifiedLength > 1.5f * best.ModifiedLength)
						continue;
					if (!tr.CanTrade(ti))
						continue;
					candidates.Add(k);
				}
				float totalShare = 0f;
				float tourismTotal = 0f;
				foreach (int k in candidates)
				{
					// A route's share is inversely proportional to its length, and the best
					// route's share is 1. Routes of 10 and 15 get shares of 1 and 0.667, so they
					// take 60% and 40% of the budget.
					float share = best.ModifiedLength / routes[k].ModifiedLength;
					if (ti == Trade.Tourism)
					{
						float tourismMod = routes[k].CalcTourismModifier();
						share *= tourismMod;
						tourismTotal += tourismMod;
					}
					totalShare += share;
				}
				// For Tourism, a summed tourism modifier below 1 also scales down the whole
				// budget. A total of 1 or more leaves the budget unchanged, so spreading tourism
				// over more routes never raises it past the base budget.
				if (ti == Trade.Tourism && tourismTotal < 1f)
					budget *= tourismTotal;
				foreach (int k in candidates)
				{
					float share = best.ModifiedLength / routes[k].ModifiedLength;
					float weightMod = 1f;
					// This must apply the same tourism factor as the first pass. Otherwise the
					// shares would no longer add up to totalShare.
					if (ti == Trade.Tourism)
						share *= routes[k].CalcTourismModifier();
					else if (ti.Weight < 1f)
						weightMod = ti.Weight;
					float value = budget * share / totalShare;
					value *= weightMod;
					float dues = routes[k].Domestic ? 0f : ti.CustomDues;
					// Customs is truncated to an int first, and trade gets the remainder. With a
					// value of 10.9 and dues of 0.33, customs is 3 and trade is 7. Domestic routes
					// pay no dues at all.
					int customsVal = (int)(value * dues);
					int tradeVal = (int)(value - customsVal);
					TradeRoute.ItemRecord itr = new TradeRoute.ItemRecord(ti, tradeVal, customsVal);
					results[k].Add(itr);
				}
			}
			return results;
		}

		#endregion
		#endregion
	}
}

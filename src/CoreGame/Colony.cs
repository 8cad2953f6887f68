using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.Serialization;
using Armada2526.Campaign;
using Armada2526.CoreTypes;
using Cydato;

namespace Armada2526.CoreGame
{
	/// <summary>
	/// A colony at a star (or in deep space): its owners, population by race, facilities,
	/// defences, ground units, trade, infections and public order. All colonies of a campaign are
	/// kept in the static list and map below, which are saved with the game.
	/// </summary>
	[Serializable]
	class Colony
	{
		/// <summary>
		/// Tax settings. The values 0 to 2 are used by the tax scroll bar; None is never set by the
		/// game itself.
		/// </summary>
		public enum TaxRates
		{
			Low,
			Medium,
			High,
			None
		}

		/// <summary>
		/// Public order, from best to worst. Everything from Riot on produces no income, and
		/// Revolt is the worst state.
		/// </summary>
		public enum PopulationStatus
		{
			Calm,
			Unpopular,
			Unrest,
			Turmoil,
			Riot,
			Revolt
		}

		public const int DefaultMaxPopulation = 10;

		/// <summary>
		/// Population of each race, indexed like Race.Races, in hundredths of a population unit so
		/// that small growth survives from turn to turn.
		/// </summary>
		private int[] population;
		private Player _controllingPlayer;
		private SPos _pos;
		private bool _registered;

		#region Constructor

		/// <summary>
		/// Creates a colony of owner at pos. In a campaign the colony is added to the colony list
		/// and map and to its star. With giveName the colony takes the next free name of the
		/// owner's name set; otherwise it keeps the star's name until the caller names it.
		/// </summary>
		public Colony(Player owner, SPos pos, bool giveName)
		{
			_controllingPlayer = owner;
			_pos = pos;
			FoundingPlayer = owner;
			UniqueTag = -1;
			population = new int[Race.Races.Count];
			Facilities = new List<Facility>();
			Defences = new ProductionItemCollection<DefenceType>();
			GroundUnits = new ProductionItemCollection<GroundUnitType>();
			Infections = new List<Infection>();
			CovertAgents = new List<CovertAgent>();
			ImportTradeRoutes = new List<TradeRoute>();
			ExportTradeRoutes = new List<TradeRoute>();
			ImportItems = new List<Trade.TradeItem>();
			IncomeThisTurn = new IncomeSummary();
			PoliticalFactors = new ColonyPoliticalFactors(this);
			AutoManage = new AutoManager();
			TaxRate = TaxRates.Medium;
			PopulationState = PopulationStatus.Calm;

			if (Game.IsCampaign)
			{
				UniqueTag = numCreated++;
				Star = Game.sMap.GetStarAt(pos);
				if (Star != null)
					Star.Colony = this;
				colonies.Add(this);
				colonyMap[pos.X, pos.Y] = this;
				coloniesOf[owner.Index].Add(this);
				_registered = true;
			}

			if (giveName && NameSet.Sets != null)
				Name = NameSet.GetName(owner.ColonyNameSet);
			if (Name == null && Star != null)
				Name = Star.name;

			if (_registered)
				GameEventManager.ColonyFounded(this);
		}

		#endregion

		#region Place and owners

		public SPos Pos
		{
			get { return _pos; }
		}

		/// <summary>
		/// The star of the colony, or null for a deep-space colony.
		/// </summary>
		public Star Star { get; private set; }

		public string Name { get; set; }

		/// <summary>
		/// Unique number of the colony within the game, used to find colonies again after loading
		/// and in orders.
		/// </summary>
		public int UniqueTag { get; private set; }

		public Player FoundingPlayer { get; private set; }

		/// <summary>
		/// The player who controlled the colony before the last change of control, or null.
		/// </summary>
		public Player PreviousOwner { get; private set; }

		/// <summary>
		/// Changing the controller hands the colony's own facilities, star knowledge, capital,
		/// agents and trade over to the new controller.
		/// </summary>
		public Player ControllingPlayer
		{
			get { return _controllingPlayer; }
			set
			{
				Player old = _controllingPlayer;
				if (value == old)
					return;
				_controllingPlayer = value;
				PreviousOwner = old;
				RallyPoint = null;
				AutoManage = new AutoManager();
				if (!_registered)
					return;

				coloniesOf[old.Index].Remove(this);
				coloniesOf[value.Index].Add(this);

				// Facilities of the new controller are no longer foreign; those the old
				// controller owned in its own name now are.
				foreach (Facility f in Facilities)
				{
					if (f.Owner == value)
						value.ForeignFacilities.Remove(f);
					else if (f.Owner != null && f.Owner == old)
						old.AddForeignFacility(f, this);
				}

				if (Star != null)
				{
					value.SetStarKnowledge(Star.Index, value, Game.CurrentTurn, true);
					old.SetStarKnowledge(Star.Index, value, Game.CurrentTurn, true);
				}
				if (old.Capital == this)
					old.FindNewCapital();
				if (value.Capital == null)
					value.Capital = this;

				CovertAgent.ColonyChangedOwner(this, old);
				Trade.ControlChanged(this, old);
				if (Facilities.Exists(f => f.HasCapability(CapabilityType.Teleport)))
				{
					old.UpdateTeleports();
					value.UpdateTeleports();
				}
			}
		}

		/// <summary>
		/// The discovered features of the colony's star; none for a deep-space colony.
		/// </summary>
		public List<SystemFeature> SystemFeatures
		{
			get
			{
				if (Star == null)
					return new List<SystemFeature>();
				return Star.DiscoveredFeatures;
			}
		}

		public Star.QualityType SystemQuality
		{
			get
			{
				if (Star == null)
					return Star.QualityType.Normal;
				return Star.Quality;
			}
		}

		/// <summary>
		/// Whether the colony is hidden from the scans of other players.
		/// </summary>
		public bool HiddenFromScan()
		{
			return ControllingPlayer.Capabilities.HasCapability(CapabilityType.ColonyStealth);
		}

		/// <summary>
		/// A colony in revolt gives its controller's ships no base to move from.
		/// </summary>
		public bool IsMovementBase
		{
			get { return PopulationState != PopulationStatus.Revolt; }
		}

		public bool TeleportShielded
		{
			get { return Facilities.Exists(f => f.Functioning && f.HasCapability(CapabilityType.TeleportShield)); }
		}

		/// <summary>
		/// 2 with a supreme fleet HQ, else the best fleet HQ level, or -1 without one.
		/// </summary>
		public int FleetHQLevel
		{
			get
			{
				if (Facilities.Exists(f => f.Functioning && f.HasCapability(CapabilityType.SupremeFleetHQ)))
					return 2;
				return BestFunctioningLevel(CapabilityType.FleetHQ);
			}
		}

		/// <summary>
		/// Where ships built here are sent, if set.
		/// </summary>
		public SPos? RallyPoint { get; set; }

		public AutoManager AutoManage { get; private set; }

		public List<CovertAgent> CovertAgents { get; private set; }

		public bool HasForeignFacility(Player p)
		{
			return p != ControllingPlayer && Facilities.Exists(f => f.Owner == p);
		}

		public override string ToString()
		{
			return Name;
		}

		/// <summary>
		/// Removes the colony from the game, with its facilities, agents and trade routes.
		/// </summary>
		public void Destroy()
		{
			if (!_registered)
				return;
			foreach (Facility f in Facilities)
			{
				if (f.Owner != null && f.Owner != ControllingPlayer)
					f.Owner.ForeignFacilityRemoved(f, true);
			}
			Facilities.Clear();
			if (ImportTradeRoutes.Count > 0 || ExportTradeRoutes.Count > 0)
				Trade.ColonyDestroyed(this);
			CovertAgent.ColonyDestroyed(this);

			colonies.Remove(this);
			coloniesOf[ControllingPlayer.Index].Remove(this);
			colonyMap[Pos.X, Pos.Y] = null;
			if (Star != null)
				Star.Colony = null;
			_registered = false;

			foreach (Player p in Game.players)
				p.DeleteObservation(this);
			if (ControllingPlayer.Capital == this)
				ControllingPlayer.FindNewCapital();
		}

		#endregion

		#region Population

		public int GetPopulation(int raceIndex)
		{
			return population[raceIndex] / 100;
		}

		public int GetPopulation(Race r)
		{
			return GetPopulation(r.Index);
		}

		/// <summary>
		/// The population of a race in hundredths of a population unit.
		/// </summary>
		public int GetExactPopulation(int raceIndex)
		{
			return population[raceIndex];
		}

		public int TotalPopulation
		{
			get
			{
				int total = 0;
				for (int i = 0; i < population.Length; i++)
					total += population[i] / 100;
				return total;
			}
		}

		public int MaximumPopulation
		{
			get
			{
				if (Star != null && Star.planetType.isValid)
					return Star.planetType.MaximumPopulation;
				return DefaultMaxPopulation;
			}
		}

		/// <summary>
		/// The race with the most people; the controller's race when nobody lives here.
		/// </summary>
		public Race LargestRace
		{
			get
			{
				Race largest = ControllingPlayer.Race;
				int most = population[largest.Index];
				for (int i = 0; i < population.Length; i++)
				{
					if (population[i] > most)
					{
						most = population[i];
						largest = Race.Races[i];
					}
				}
				return largest;
			}
		}

		public void AddPopulation(Race r, int number)
		{
			population[r.Index] += number * 100;
		}

		public void RemovePopulation(Race r, int number)
		{
			population[r.Index] -= number * 100;
			if (population[r.Index] < 0)
				population[r.Index] = 0;
		}

		/// <summary>
		/// Removes the given percentage of a race and returns the number of whole population units
		/// lost.
		/// </summary>
		public int RemovePopulationPercent(Race r, float percent)
		{
			int before = GetPopulation(r);
			int exact = population[r.Index];
			exact -= (int)Math.Round(exact * percent / 100f);
			if (exact < 0)
				exact = 0;
			population[r.Index] = exact;
			return before - GetPopulation(r);
		}

		/// <summary>
		/// Turns the given fraction of race 'from' into race 'to'.
		/// </summary>
		public void CovertRace(Race from, Race to, float fraction)
		{
			int amount = (int)(population[from.Index] * fraction);
			if (amount > population[from.Index])
				amount = population[from.Index];
			population[from.Index] -= amount;
			population[to.Index] += amount;
		}

		/// <summary>
		/// Habitability of the planet itself for a race, without facilities.
		/// </summary>
		public uint GetBaseHabitability(Race r)
		{
			if (Star == null || !Star.planetType.isValid)
				return 0;
			return Star.planetType.GetHabitability(r.Habitat, Star, Game.CurrentTurn);
		}

		/// <summary>
		/// Base habitability raised by weather control (level + 1 each) and terraforming.
		/// </summary>
		public uint GetHabitability(Race r)
		{
			int hab = (int)GetBaseHabitability(r) + SumFunctioningLevels(CapabilityType.WeatherControl) + Terraforming;
			if (hab < 0)
				hab = 0;
			return (uint)hab;
		}

		public int GetUnmodifiedTerraforming()
		{
			return SumFunctioningLevels(CapabilityType.Terraforming);
		}

		public int Terraforming
		{
			get { return SystemFeature.CalcModifiedTerraforming(SystemFeatures, GetUnmodifiedTerraforming()); }
		}

		public int GetUnmodifiedPollution()
		{
			return SumFunctioningLevels(CapabilityType.Pollution);
		}

		public int Pollution
		{
			get { return SystemFeature.CalcModifiedPollution(SystemFeatures, GetUnmodifiedPollution()); }
		}

		/// <summary>
		/// Growth multiplier from the system features.
		/// </summary>
		public float GrowthModifier
		{
			get { return SystemFeature.MultiplyModifiers(SystemFeatures, SystemFeature.EffectType.GrowthBonus); }
		}

		/// <summary>
		/// Growth multiplier for a race: the features' growth bonus, and for mineral lovers the
		/// mineral bonus where gems or rare minerals are found.
		/// </summary>
		public float GetGrowthModifier(Race r)
		{
			float mod = GrowthModifier;
			if (r.Capabilities.HasCapability(CapabilityType.MineralLover))
			{
				List<Trade.TradeItem> items = SpecialExportItems;
				if (items.Contains(Trade.PreciousGems) || items.Contains(Trade.RareMinerals))
					mod *= Rules.GetMineralGrowthModifier(r.Capabilities.CapabilityLevel(CapabilityType.MineralLover));
			}
			return mod;
		}

		/// <summary>
		/// The overpopulation growth factor; zero once the colony is full.
		/// </summary>
		public float GetPopulationPressureModifier()
		{
			int total = TotalPopulation;
			int max = MaximumPopulation;
			if (total >= max)
				return 0;
			return Rules.PopulationPreasureGrowthModifier(total, max);
		}

		/// <summary>
		/// Growth per turn of a race, as a fraction of its population.
		/// </summary>
		public float GrowthRate(Race r)
		{
			int total = TotalPopulation;
			int max = MaximumPopulation;
			if (total >= max)
				return 0;
			float rate = Rules.CalcGrowthRate(r, total, GetHabitability(r), max, TaxRate, Pollution);
			return rate * GetGrowthModifier(r);
		}

		/// <summary>
		/// Growth per turn of the whole colony, the population-weighted mean over its races.
		/// </summary>
		public float GrowthRate()
		{
			int total = 0;
			float sum = 0;
			for (int i = 0; i < population.Length; i++)
			{
				if (population[i] > 0)
				{
					sum += GrowthRate(Race.Races[i]) * population[i];
					total += population[i];
				}
			}
			if (total == 0)
				return 0;
			return sum / total;
		}

		/// <summary>
		/// One turn of growth: each race grows by its rate, and the colony never grows past its
		/// maximum population.
		/// </summary>
		private void Grow()
		{
			int[] growth = new int[population.Length];
			int totalGrowth = 0;
			for (int i = 0; i < population.Length; i++)
			{
				if (population[i] > 0)
				{
					growth[i] = (int)(population[i] * GrowthRate(Race.Races[i]));
					totalGrowth += growth[i];
				}
			}
			if (totalGrowth <= 0)
				return;
			int exactTotal = 0;
			for (int i = 0; i < population.Length; i++)
				exactTotal += population[i];
			int room = MaximumPopulation * 100 - exactTotal;
			if (room <= 0)
				return;
			for (int i = 0; i < population.Length; i++)
			{
				if (totalGrowth > room)
					growth[i] = (int)((long)growth[i] * room / totalGrowth);
				population[i] += growth[i];
			}
		}

		#endregion

		#region Facilities

		/// <summary>
		/// The facilities, kept in descending order of scan level so that scanning can stop at the
		/// first functioning scanner.
		/// </summary>
		public List<Facility> Facilities { get; private set; }

		public int NumFacilitySlots
		{
			get { return Math.Min(Rules.FacilitySlotsForPopulation(TotalPopulation), Rules.MaxFacilitiesPerColony); }
		}

		/// <summary>
		/// Adds a facility. A facility of another player than the controller is foreign and is
		/// listed with its owner.
		/// </summary>
		public Facility AddFacility(FacilityType ft, Player owner)
		{
			List<Trade.TradeItem> exportsBefore = null;
			if (ft.Has(CapabilityType.Export) || ft.Has(CapabilityType.CydatoForge))
				exportsBefore = GetExportItems();

			Facility f = new Facility(ft, this, owner);
			Facilities.Add(f);
			SortFacilities();
			if (owner != null && owner != ControllingPlayer)
				owner.AddForeignFacility(f, this);

			if (ft.Has(CapabilityType.TradeMission) && owner != null)
				Trade.TradeMissionOpened(this, owner);
			if (ft.Has(CapabilityType.DomesticImport))
				Trade.DomesticImporterOpened(this);
			if (exportsBefore != null)
				ExportsChanged(exportsBefore);
			if (ft.Has(CapabilityType.Teleport))
				ControllingPlayer.UpdateTeleports();
			CheckPopulationForFacilities();
			return f;
		}

		/// <summary>
		/// Upgrades a facility of owner that is of the type ft upgrades. Returns false when there
		/// is none.
		/// </summary>
		public bool UpgradeFacility(FacilityType ft, Player owner)
		{
			Facility f = Facilities.Find(x => x.FacilityType == ft.Upgrades && (x.Owner == owner || (owner == null && x.Owner == ControllingPlayer)));
			if (f == null && owner == null)
				f = Facilities.Find(x => x.FacilityType == ft.Upgrades);
			if (f == null)
				return false;

			List<Trade.TradeItem> exportsBefore = null;
			if (ft.Has(CapabilityType.Export) || ft.Has(CapabilityType.CydatoForge))
				exportsBefore = GetExportItems();

			f.UpgradeTo(ft);
			SortFacilities();

			if (ft.Has(CapabilityType.DomesticImport) && !ft.Upgrades.Has(CapabilityType.DomesticImport))
				Trade.DomesticImporterOpened(this);
			if (exportsBefore != null)
				ExportsChanged(exportsBefore);
			if (ft.Has(CapabilityType.Teleport))
				ControllingPlayer.UpdateTeleports();
			return true;
		}

		/// <summary>
		/// Removes a facility, with what it gave to trade and to its foreign owner.
		/// </summary>
		public void RemoveFacility(Facility f, bool inCombat)
		{
			if (!Facilities.Contains(f))
				return;
			List<Trade.TradeItem> exportsBefore = null;
			if (f.HasCapability(CapabilityType.Export) || f.HasCapability(CapabilityType.CydatoForge))
				exportsBefore = GetExportItems();

			Facilities.Remove(f);
			Player owner = f.Owner;
			if (owner != null && owner != ControllingPlayer)
				owner.ForeignFacilityRemoved(f, inCombat);

			if (f.HasCapability(CapabilityType.TradeMission) && owner != null)
				Trade.TradeMissionRemoved(this, owner);
			if (f.HasCapability(CapabilityType.DomesticImport) && !CanDoDomesticImports)
				Trade.DomesticImportClosed(this);
			if (exportsBefore != null)
				ExportsChanged(exportsBefore);
			if (f.HasCapability(CapabilityType.Teleport))
				ControllingPlayer.UpdateTeleports();
			CheckPopulationForFacilities();
		}

		public void DamageFacility(Facility f)
		{
			f.SetDamaged();
			if (f.HasCapability(CapabilityType.TradeMission) || f.HasCapability(CapabilityType.Export) || f.HasCapability(CapabilityType.DomesticImport))
				Trade.MarkForRecalc(this);
		}

		/// <summary>
		/// Each listed facility loses one upgrade level, or is destroyed when it has none. A
		/// facility may be listed more than once.
		/// </summary>
		public void DowngradeOrDestroyFaciliteis(List<Facility> facilities)
		{
			foreach (Facility f in facilities)
			{
				if (!Facilities.Contains(f))
					continue;
				if (f.UpgradedFrom.Count > 0)
				{
					f.Downgrade();
					SortFacilities();
				}
				else
					RemoveFacility(f, true);
			}
		}

		/// <summary>
		/// Staffs a facility, taking the population from the last staffed facility when every
		/// slot is in use.
		/// </summary>
		public void AssignPopulation(Facility f)
		{
			if (f.PopulationAssigned)
				return;
			int assigned = Facilities.FindAll(x => x.PopulationAssigned).Count;
			if (assigned >= NumFacilitySlots)
			{
				Facility donor = Facilities.FindLast(x => x.PopulationAssigned);
				if (donor == null)
					return;
				donor.PopulationAssigned = false;
			}
			f.PopulationAssigned = true;
		}

		/// <summary>
		/// Staffs as many facilities as the population allows: the last ones lose their staff
		/// first, the first ones are staffed first.
		/// </summary>
		public void CheckPopulationForFacilities()
		{
			int slots = NumFacilitySlots;
			int assigned = Facilities.FindAll(x => x.PopulationAssigned).Count;
			for (int i = Facilities.Count - 1; i >= 0 && assigned > slots; i--)
			{
				if (Facilities[i].PopulationAssigned)
				{
					Facilities[i].PopulationAssigned = false;
					assigned--;
				}
			}
			for (int i = 0; i < Facilities.Count && assigned < slots; i++)
			{
				if (!Facilities[i].PopulationAssigned)
				{
					Facilities[i].PopulationAssigned = true;
					assigned++;
				}
			}
		}

		public IEnumerable<FacilityType> FacilitiesInProduction()
		{
			foreach (ProductionQueue pq in ProductionQueueList)
				foreach (ProductionQueueItem pqi in pq)
				{
					FacilityType ft = pqi.Item as FacilityType;
					if (ft != null)
						yield return ft;
				}
		}

		public IEnumerable<FacilityType> FacilitiesExistingOrInProduction()
		{
			foreach (Facility f in Facilities)
				yield return f.FacilityType;
			foreach (FacilityType ft in FacilitiesInProduction())
				yield return ft;
		}

		/// <summary>
		/// Whether there is a slot for another new facility, counting new facilities in production
		/// when includeProduction is set.
		/// </summary>
		public bool SpaceToAddFacility(bool includeProduction)
		{
			int n = Facilities.Count;
			if (includeProduction)
				foreach (FacilityType ft in FacilitiesInProduction())
					if (ft.Upgrades == null)
						n++;
			return n < NumFacilitySlots;
		}

		public bool SpaceToAddProductionBuilding(bool includeProduction)
		{
			int n = Facilities.FindAll(f => f.FacilityType.DoesProduction).Count;
			if (includeProduction)
				foreach (FacilityType ft in FacilitiesInProduction())
					if (ft.Upgrades == null && ft.DoesProduction)
						n++;
			return n < Rules.MaxProductionFacilitiesPerColony;
		}

		/// <summary>
		/// The sum of level + 1 over the functioning facilities with the capability.
		/// </summary>
		private int SumFunctioningLevels(CapabilityType ct)
		{
			int sum = 0;
			foreach (Facility f in Facilities)
				if (f.Functioning && f.HasCapability(ct))
					sum += f.CapabilityLevel(ct) + 1;
			return sum;
		}

		/// <summary>
		/// The best level of the capability among functioning facilities, or -1.
		/// </summary>
		private int BestFunctioningLevel(CapabilityType ct)
		{
			int best = -1;
			foreach (Facility f in Facilities)
				if (f.Functioning && f.CapabilityLevel(ct) > best)
					best = f.CapabilityLevel(ct);
			return best;
		}

		private void SortFacilities()
		{
			// a stable sort, so facilities of equal scan level keep their order
			List<Facility> sorted = new List<Facility>(System.Linq.Enumerable.OrderByDescending(Facilities, f => f.CapabilityLevel(CapabilityType.Scan)));
			Facilities.Clear();
			Facilities.AddRange(sorted);
		}

		#endregion

		#region Defences and ground units

		public ProductionItemCollection<DefenceType> Defences { get; private set; }

		public ProductionItemCollection<GroundUnitType> GroundUnits { get; private set; }

		/// <summary>
		/// Ground units need a planet to stand on.
		/// </summary>
		public int MaxGroundUnits
		{
			get
			{
				if (Star != null && Star.planetType.isValid)
					return Rules.MaxGroundUnits;
				return 0;
			}
		}

		public bool CanAddDefence(bool includeProduction)
		{
			int n = Defences.TotalCount;
			if (includeProduction)
				n += CountInProduction(ProductionItem.ProductionCategory.Defence);
			return n < Rules.MaxDefences;
		}

		public bool CanAddGroundUnit(bool includeProduction)
		{
			int n = GroundUnits.TotalCount;
			if (includeProduction)
				n += CountInProduction(ProductionItem.ProductionCategory.GroundUnit);
			return n < MaxGroundUnits;
		}

		private int CountInProduction(ProductionItem.ProductionCategory pc)
		{
			int n = 0;
			foreach (ProductionQueue pq in ProductionQueueList)
				foreach (ProductionQueueItem pqi in pq)
					if (pqi.Item.Category == pc)
						n++;
			return n;
		}

		/// <summary>
		/// The ground units that ships can carry, militia excepted, strongest first.
		/// </summary>
		public List<Pair<GroundUnitType, int>> GetTransportableGroundByValue()
		{
			List<Pair<GroundUnitType, int>> list = new List<Pair<GroundUnitType, int>>();
			foreach (GroundUnitType gt in GroundUnits)
				if (gt.Transportable && !gt.Has(CapabilityType.Militia))
					list.Add(new Pair<GroundUnitType, int>(gt, GroundUnits.GetCount(gt)));
			list.Sort((x, y) => -(x.first.GroundAttack + x.first.Defence).CompareTo(y.first.GroundAttack + y.first.Defence));
			return list;
		}

		#endregion

		#region Production

		/// <summary>
		/// The production queues of the colony's own facilities.
		/// </summary>
		public List<ProductionQueue> ProductionQueueList
		{
			get
			{
				List<ProductionQueue> list = new List<ProductionQueue>();
				foreach (Facility f in Facilities)
					if (f.ProductionQueue != null && (f.Owner == null || f.Owner == ControllingPlayer))
						list.Add(f.ProductionQueue);
				return list;
			}
		}

		/// <summary>
		/// Whether the colony's controller may build the item here, whatever its queues.
		/// </summary>
		public bool CanProduce(ProductionItem pi)
		{
			FacilityType ft = pi as FacilityType;
			if (ft != null)
				return CanProduceFacility(ft, int.MaxValue);
			return pi.StaticRequirements.Met(ControllingPlayer) && pi.ProductionRequirements.Met(Pos, ControllingPlayer);
		}

		public bool CanProduceFacility(FacilityType ft)
		{
			int level = -1;
			foreach (ProductionQueue pq in ProductionQueueList)
			{
				int l = pq.Facility.CapabilityLevel(CapabilityType.ProduceFacilities);
				if (l > level)
					level = l;
			}
			return CanProduceFacility(ft, level);
		}

		/// <summary>
		/// Whether ft can be built here with facility production of the given level: its
		/// requirements, its limit per colony and, for an upgrade, a facility left to upgrade.
		/// </summary>
		public bool CanProduceFacility(FacilityType ft, int productionLevel)
		{
			if (ft.ProductionLevel > productionLevel)
				return false;
			if (!ft.StaticRequirements.Met(ControllingPlayer) || !ft.ProductionRequirements.Met(Pos, ControllingPlayer))
				return false;

			int inProduction = 0;
			foreach (FacilityType queued in FacilitiesInProduction())
				if (queued == ft)
					inProduction++;

			if (ft.MaxAllowed > 0)
			{
				int n = inProduction;
				foreach (Facility f in Facilities)
					if (f.FacilityType == ft || f.FacilityType.IsUpgradeTo(ft))
						n++;
				if (n >= ft.MaxAllowed)
					return false;
			}

			if (ft.Upgrades != null)
			{
				int bases = Facilities.FindAll(f => f.FacilityType == ft.Upgrades && (f.Owner == null || f.Owner == ControllingPlayer)).Count;
				if (bases <= inProduction)
					return false;
			}
			return true;
		}

		public List<ProductionItem> GetConstructableItems(ProductionItem.ProductionCategory pc)
		{
			List<ProductionItem> list = new List<ProductionItem>();
			switch (pc)
			{
				case ProductionItem.ProductionCategory.Facility:
					foreach (FacilityType ft in FacilityType.Types)
						if (CanProduce(ft))
							list.Add(ft);
					break;
				case ProductionItem.ProductionCategory.Ship:
					foreach (ShipType st in ShipType.Types)
						if (CanProduce(st))
							list.Add(st);
					break;
				case ProductionItem.ProductionCategory.Defence:
					foreach (DefenceType dt in DefenceType.Types)
						if (CanProduce(dt))
							list.Add(dt);
					break;
				case ProductionItem.ProductionCategory.GroundUnit:
					foreach (GroundUnitType gt in GroundUnitType.Types)
						if (CanProduce(gt))
							list.Add(gt);
					break;
			}
			return list;
		}

		/// <summary>
		/// Whether a queue here can build the item; with checkLevel its production level must be
		/// high enough too, else the category is enough.
		/// </summary>
		public bool HasProductionQueueToProduce(ProductionItem pi, bool checkLevel)
		{
			return ProductionQueueList.Exists(pq => checkLevel ? pq.CanProduce(pi) : pq.CanProduce(pi.Category));
		}

		/// <summary>
		/// The queue that would finish the item first, or null.
		/// </summary>
		public ProductionQueue FastestQueueToBuild(ProductionItem pi)
		{
			ProductionQueue best = null;
			float bestTime = float.MaxValue;
			foreach (ProductionQueue pq in ProductionQueueList)
			{
				if (!pq.CanProduce(pi))
					continue;
				float t = pq.TimeUntilItemCanBeProduced(pi);
				if (t < bestTime)
				{
					bestTime = t;
					best = pq;
				}
			}
			return best;
		}

		/// <summary>
		/// The price of the item here: cheaper with production cost reducing facilities (and
		/// ship cost reducing ones for ships), and by the quality of the system.
		/// </summary>
		public int CostToProduce(ProductionItem pi)
		{
			float cost = pi.ConstructionCost;
			cost *= Rules.ProductionCostModifier(BestFunctioningLevel(CapabilityType.ReduceProductionCosts));
			if (pi is ShipType)
				cost *= Rules.ShipCostModifier(BestFunctioningLevel(CapabilityType.ReduceShipCosts));
			cost *= Rules.SystemQualityProductionCostModifier(SystemQuality);
			return (int)Math.Round(cost);
		}

		public float ConstructionTime(ProductionItem pi)
		{
			return pi.ConstructionTime;
		}

		/// <summary>
		/// Delivers a finished item: a facility or upgrade, a defence, a ground unit, or a ship
		/// that heads for the rally point. Returns false when there is no room for it.
		/// </summary>
		public bool ProduceItem(ProductionItem pi, ProductionQueue queue)
		{
			switch (pi.Category)
			{
				case ProductionItem.ProductionCategory.Facility:
					FacilityType ft = pi as FacilityType;
					if (ft.Upgrades != null)
						return UpgradeFacility(ft, null);
					if (!SpaceToAddFacility(false))
						return false;
					AddFacility(ft, null);
					return true;
				case ProductionItem.ProductionCategory.Defence:
					if (!CanAddDefence(false))
						return false;
					Defences.Add(pi as DefenceType, 1);
					return true;
				case ProductionItem.ProductionCategory.GroundUnit:
					if (!CanAddGroundUnit(false))
						return false;
					GroundUnits.Add(pi as GroundUnitType, 1);
					return true;
				case ProductionItem.ProductionCategory.Ship:
					Ship s = new Ship(pi as ShipType, ControllingPlayer, Pos);
					if (RallyPoint.HasValue)
						s.Destination = RallyPoint.Value;
					Fleet.AssignToFleet(s);
					return true;
			}
			return false;
		}

		#endregion

		#region Money

		public TaxRates TaxRate { get; set; }

		/// <summary>
		/// Income booked for this colony this turn.
		/// </summary>
		public IncomeSummary IncomeThisTurn { get; private set; }

		/// <summary>
		/// Expected income of the colony per turn: taxes, mines and trade.
		/// </summary>
		public int GetIncome()
		{
			int income = (int)Rules.TaxIncome(this, ControllingPlayer, Game.DifficultyLevel, null, TaxRate, SystemQuality, PopulationState);
			income += (int)Rules.GetTotalMineIncome(this, ControllingPlayer, null, PopulationState);
			foreach (TradeRoute tr in ImportTradeRoutes)
				foreach (TradeRoute.ItemRecord ir in tr.CurrentTrade)
					income += ir.CustomsValue;
			foreach (TradeRoute tr in ExportTradeRoutes)
				foreach (TradeRoute.ItemRecord ir in tr.CurrentTrade)
					income += ir.TradeValue;
			return income;
		}

		public int GetTotalExpenses()
		{
			return new ColonyExpenses(this).Total;
		}

		/// <summary>
		/// Upkeep of an item kept here; the planet's upkeep modifier applies to everything but
		/// ships.
		/// </summary>
		public int Upkeep(ProductionItem pi)
		{
			ShipType st = pi as ShipType;
			if (st != null)
				return Upkeep(st, ControllingPlayer.HasSupremeFleetHQ());
			float upkeep = pi.BaseUpkeep;
			if (Star != null && Star.planetType.isValid)
				upkeep *= Star.planetType.UpkeepModifier;
			return (int)Math.Round(upkeep);
		}

		/// <summary>
		/// Upkeep of a ship supported by this colony: less with a fleet HQ, and less again with a
		/// supreme fleet HQ anywhere in the empire.
		/// </summary>
		public int Upkeep(ShipType st, bool supremeSupport)
		{
			float upkeep = st.BaseUpkeep * Rules.FleetHQCostModifier(FleetHQLevel);
			if (supremeSupport)
				upkeep *= Rules.SupremeFleetHQCostModifier;
			return (int)upkeep;
		}

		/// <summary>
		/// The upkeep a colony costs its controller each turn.
		/// </summary>
		public class ColonyExpenses
		{
			public ColonyExpenses(Colony c)
			{
				foreach (Facility f in c.Facilities)
					if (f.Owner == null || f.Owner == c.ControllingPlayer)
						FacilityUpkeep += f.Upkeep;
				foreach (DefenceType dt in c.Defences)
					DefenceUpkeep += c.Upkeep(dt) * c.Defences.GetCount(dt);
				foreach (GroundUnitType gt in c.GroundUnits)
					GroundUnitUpkeep += c.Upkeep(gt) * c.GroundUnits.GetCount(gt);
				Bureaucracy = (int)(c.GetIncome() * c.ControllingPlayer.Bureaucracy);
				Total = FacilityUpkeep + DefenceUpkeep + GroundUnitUpkeep + Bureaucracy;
			}

			public int FacilityUpkeep { get; private set; }
			public int DefenceUpkeep { get; private set; }
			public int GroundUnitUpkeep { get; private set; }
			public int Bureaucracy { get; private set; }
			public int Total { get; private set; }
		}

		#endregion

		#region Public order

		public PopulationStatus PopulationState { get; set; }

		public ColonyPoliticalFactors PoliticalFactors { get; private set; }

		/// <summary>
		/// Happiness of a race here, from 1 when calm down to 0 in revolt; races foreign to the
		/// controller are less happy unless it masters xeno control.
		/// </summary>
		public float GetPopulationHappiness(Race r)
		{
			float happiness = 1f - (int)PopulationState / (float)PopulationStatus.Revolt;
			if (r != ControllingPlayer.Race)
			{
				if (r.Capabilities.HasCapability(CapabilityType.PsychicImmunity))
					happiness *= Rules.XenoControlTaxModifier(-1);
				else
					happiness *= Rules.XenoControlTaxModifier(ControllingPlayer.Capabilities.CapabilityLevel(CapabilityType.XenoControl));
			}
			return happiness;
		}

		public float AverageHappiness
		{
			get
			{
				float sum = 0;
				int total = 0;
				for (int i = 0; i < population.Length; i++)
				{
					if (population[i] > 0)
					{
						sum += GetPopulationHappiness(Race.Races[i]) * population[i];
						total += population[i];
					}
				}
				if (total == 0)
					return GetPopulationHappiness(ControllingPlayer.Race);
				return sum / total;
			}
		}

		/// <summary>
		/// The well-being of the people: their world, what facilities, trade and features add,
		/// and what overcrowding, infections, insecurity and pollution take away.
		/// </summary>
		public class ColonyWellBeing
		{
			public ColonyWellBeing(Colony c)
			{
				Race race = c.LargestRace;
				Environment = Math.Max(-3, Math.Min(3, (int)c.GetBaseHabitability(race) - 3));
				WeatherControl = c.SumFunctioningLevels(CapabilityType.WeatherControl);
				Terraforming = c.Terraforming;
				Religion = c.Facilities.FindAll(f => f.Functioning && f.HasCapability(CapabilityType.Temple)).Count;
				Religion += (int)SystemFeature.SumModifiers(c.SystemFeatures, SystemFeature.EffectType.Religion);
				TradeBonus = c.ImportItems.FindAll(ti => ti.HappinessBonus).Count;
				Entertainment = c.SumFunctioningLevels(CapabilityType.Entertainment) - c.SumFunctioningLevels(CapabilityType.Unhappiness);
				int total = c.TotalPopulation;
				int max = c.MaximumPopulation;
				if (total > max)
					Overpopulation = -((total - max) * 10 / max + 1);
				if (race == c.ControllingPlayer.Race && c.ControllingPlayer.Capabilities.HasCapability(CapabilityType.Gaia))
					Gaia = c.ControllingPlayer.Capabilities.CapabilityLevel(CapabilityType.Gaia) + 1;
				float infection = 0;
				foreach (Infection i in c.Infections)
					infection += i.Amount;
				Infection = -(int)(infection / 20);
				int security = new SecurityState(c).Total;
				if (security < 0)
					Security = security;
				NaturalFeatures = (int)SystemFeature.SumModifiers(c.SystemFeatures, SystemFeature.EffectType.Happiness);
				if (!race.Capabilities.HasCapability(CapabilityType.PollutionImmune))
					Pollution = -c.Pollution;

				Total = Environment + WeatherControl + Terraforming + Religion + TradeBonus + Entertainment;
				Total += Overpopulation + Gaia + Infection + Security + NaturalFeatures + Pollution;
			}

			public int Environment { get; private set; }
			public int WeatherControl { get; private set; }
			public int Terraforming { get; private set; }
			public int Religion { get; private set; }
			public int TradeBonus { get; private set; }
			public int Entertainment { get; private set; }
			public int Overpopulation { get; private set; }
			public int Gaia { get; private set; }
			public int Infection { get; private set; }
			public int Security { get; private set; }
			public int NaturalFeatures { get; private set; }
			public int Pollution { get; private set; }
			public int Total { get; private set; }
		}

		/// <summary>
		/// How well the colony is held: garrison, security facilities and fleets, less after a
		/// recent conquest or transfer.
		/// </summary>
		public class SecurityState
		{
			public SecurityState(Colony c)
			{
				GroundUnits = c.GroundUnits.TotalCount / 5;
				SecurityBuildings = c.SumFunctioningLevels(CapabilityType.Security);
				if (Fleet.FleetMap != null && Fleet.FirstFleetAt(c.ControllingPlayer, c.Pos) != null)
					FleetsNearby = 1;
				RecentConquest = -c.PoliticalFactors.RecentConquest / 20;
				RecentTransfer = -c.PoliticalFactors.RecentTransfer / 20;
				Total = GroundUnits + SecurityBuildings + FleetsNearby + RecentConquest + RecentTransfer;
				Total += Rules.DifficultySecurityBonus(Game.DifficultyLevel, c.ControllingPlayer.Human);
			}

			public int GroundUnits { get; private set; }
			public int SecurityBuildings { get; private set; }
			public int FleetsNearby { get; private set; }
			public int RecentConquest { get; private set; }
			public int RecentTransfer { get; private set; }
			public int Total { get; private set; }
		}

		/// <summary>
		/// The state public order tends to: every three points of unpopularity not held down by
		/// security make it one step worse.
		/// </summary>
		private PopulationStatus TargetPopulationState()
		{
			int popularity = new ColonyPopularityFactors(this).Total;
			int security = Math.Max(0, new SecurityState(this).Total);
			int unrest = -popularity - security;
			if (unrest <= 0)
				return PopulationStatus.Calm;
			int state = unrest / 3;
			if (state > (int)PopulationStatus.Revolt)
				state = (int)PopulationStatus.Revolt;
			return (PopulationStatus)state;
		}

		/// <summary>
		/// Public order moves one step a turn towards its target. A colony in revolt goes over to
		/// a player of its largest race, if that is not the controller's race.
		/// </summary>
		private void UpdateUnrest()
		{
			PoliticalFactors.Update();
			PopulationStatus target = TargetPopulationState();
			PopulationStatus old = PopulationState;
			if (target > PopulationState)
				PopulationState++;
			else if (target < PopulationState)
				PopulationState--;

			Race race = LargestRace;
			if (PopulationState == PopulationStatus.Revolt && race != ControllingPlayer.Race)
			{
				Player rebels = Game.players.Find(p => p.Active && p.Race == race);
				if (rebels != null)
				{
					Player previous = ControllingPlayer;
					ControllingPlayer = rebels;
					PopulationState = PopulationStatus.Turmoil;
					PoliticalFactors.RecentTransfer = 100;
					GameEventManager.ColonyRevolted(this, previous);
					previous.AddPlayerMessage(new PMPublicOrderEvent(PopulationStatus.Revolt.ToString(), Name, this));
				}
			}
			if (PopulationState != old)
				ControllingPlayer.AddPlayerMessage(new PMPublicOrderEvent(PopulationState.ToString(), Name, this));
		}

		/// <summary>
		/// Settings of the colony manager that runs a colony for its owner.
		/// </summary>
		[Serializable]
		public class AutoManager
		{
			public enum Strategy
			{
				Balanced,
				Defence,
				Income,
				Military,
				Research,
				Growth
			}

			public AutoManager()
			{
				CurrentStrategy = Strategy.Balanced;
				BuildShips = BuildDefences = BuildGroundUnits = BuildFacilities = true;
				ImmigrationOwnRace = ImmigrationOtherRace = true;
				EmmigrationOwnRace = EmmigrationOtherRace = true;
			}

			public bool Enabled { get; set; }
			public Strategy CurrentStrategy { get; set; }
			public bool BuildShips { get; set; }
			public bool BuildDefences { get; set; }
			public bool BuildGroundUnits { get; set; }
			public bool BuildFacilities { get; set; }
			public bool ImmigrationOwnRace { get; set; }
			public bool ImmigrationOtherRace { get; set; }
			public bool EmmigrationOwnRace { get; set; }
			public bool EmmigrationOtherRace { get; set; }
		}

		#endregion

		#region Trade

		public List<TradeRoute> ImportTradeRoutes { get; private set; }

		public List<TradeRoute> ExportTradeRoutes { get; private set; }

		/// <summary>
		/// The items the colony received by trade this turn.
		/// </summary>
		public List<Trade.TradeItem> ImportItems { get; private set; }

		/// <summary>
		/// Trade items found only here: those of the system features and cydato from a forge.
		/// </summary>
		public List<Trade.TradeItem> SpecialExportItems
		{
			get
			{
				List<Trade.TradeItem> items = new List<Trade.TradeItem>();
				foreach (SystemFeature sf in SystemFeatures)
					foreach (SystemFeature.Effect e in sf.Effects)
						if (e.Type == SystemFeature.EffectType.TradeItem)
						{
							Trade.TradeItem ti = Trade.TradeItem.IDToObject(e.Target);
							if (ti != null && !items.Contains(ti))
								items.Add(ti);
						}
				if (Facilities.Exists(f => f.Functioning && f.HasCapability(CapabilityType.CydatoForge)))
					if (!items.Contains(Trade.Cydato))
						items.Add(Trade.Cydato);
				return items;
			}
		}

		/// <summary>
		/// The best export level of the functioning export facilities, or -1 without one.
		/// </summary>
		public int MaxExportLevel
		{
			get { return BestFunctioningLevel(CapabilityType.Export); }
		}

		public bool CanExport
		{
			get { return MaxExportLevel >= 0; }
		}

		public bool CanDoDomesticImports
		{
			get { return Facilities.Exists(f => f.Functioning && f.HasCapability(CapabilityType.DomesticImport)); }
		}

		public float TourismModifier
		{
			get { return SystemFeature.MultiplyModifiers(SystemFeatures, SystemFeature.EffectType.TourismBonus); }
		}

		/// <summary>
		/// Everything the colony's export level lets it export: the culture of its largest race,
		/// alien relics where its controller finds them, and its special items.
		/// </summary>
		public List<Trade.TradeItem> GetExportItems()
		{
			List<Trade.TradeItem> items = new List<Trade.TradeItem>();
			int level = MaxExportLevel;
			if (level < 0)
				return items;
			Trade.TradeItem raceItem = Trade.RaceItems[LargestRace.Index];
			if (raceItem != null && raceItem.ExportLevel <= level)
				items.Add(raceItem);
			if (ControllingPlayer.Capabilities.HasCapability(CapabilityType.SourceAlienRelics) && Trade.AlienRelics.ExportLevel <= level)
				items.Add(Trade.AlienRelics);
			foreach (Trade.TradeItem ti in SpecialExportItems)
				if (ti.ExportLevel <= level && !items.Contains(ti))
					items.Add(ti);
			return items;
		}

		/// <summary>
		/// The export items wanted at dest: not those it has itself, nor the culture of its
		/// controller's race.
		/// </summary>
		public List<Trade.TradeItem> GetExportItems(Colony dest)
		{
			List<Trade.TradeItem> items = new List<Trade.TradeItem>();
			if (dest == this)
				return items;
			List<Trade.TradeItem> destItems = dest.SpecialExportItems;
			foreach (Trade.TradeItem ti in GetExportItems())
				if (!destItems.Contains(ti) && (ti.Race == null || dest.ControllingPlayer.Race != ti.Race))
					items.Add(ti);
			return items;
		}

		/// <summary>
		/// Tells trade which export items were lost and which were gained.
		/// </summary>
		private void ExportsChanged(List<Trade.TradeItem> before)
		{
			List<Trade.TradeItem> after = GetExportItems();
			List<Trade.TradeItem> expired = before.FindAll(ti => !after.Contains(ti));
			if (expired.Count > 0)
				Trade.ItemsNoLongerAvailable(this, expired);
			foreach (Trade.TradeItem ti in after)
				if (!before.Contains(ti))
					Trade.NewItemAvailable(this, ti);
		}

		#endregion

		#region Cargo

		/// <summary>
		/// One unloading choice: a kind of cargo, how many are chosen, and how many more the
		/// colony can take.
		/// </summary>
		public class UnloadOption
		{
			public CargoItem item;
			public int maximum;
			public int selected;

			public UnloadOption()
			{
			}

			public UnloadOption(CargoItem ci)
			{
				item = ci;
			}
		}

		/// <summary>
		/// How many of the cargo the colony has for loading.
		/// </summary>
		public int CargoAvailable(CargoItem ci)
		{
			switch (ci.CargoType)
			{
				case CargoItem.ItemType.Population:
					return GetPopulation(ci.Race);
				case CargoItem.ItemType.Defence:
					return Defences.GetCount(ci.Defence);
				case CargoItem.ItemType.GroundUnit:
					return GroundUnits.GetCount(ci.GroundUnit);
			}
			return 0;
		}

		/// <summary>
		/// The cargo a ship of the type could load here for p, each with the number available.
		/// </summary>
		public List<CargoItem> GetPossibleCargo(ShipType st, Player p)
		{
			List<CargoItem> list = new List<CargoItem>();
			if (p != ControllingPlayer || st.TransportCapacity <= 0)
				return list;
			for (int i = 0; i < population.Length; i++)
			{
				Race r = Race.Races[i];
				if (GetPopulation(i) > 0 && (!st.OwnPopulationOnly || r == p.Race))
				{
					CargoItem ci = new CargoItem(r);
					ci.Available = GetPopulation(i);
					list.Add(ci);
				}
			}
			if (st.OwnPopulationOnly)
				return list;
			foreach (DefenceType dt in Defences)
				if (dt.Transportable && dt.TransportSize <= st.TransportCapacity)
				{
					CargoItem ci = new CargoItem(dt);
					ci.Available = Defences.GetCount(dt);
					list.Add(ci);
				}
			foreach (GroundUnitType gt in GroundUnits)
				if (gt.Transportable && gt.TransportSize <= st.TransportCapacity)
				{
					CargoItem ci = new CargoItem(gt);
					ci.Available = GroundUnits.GetCount(gt);
					list.Add(ci);
				}
			return list;
		}

		/// <summary>
		/// Loads one unit of the cargo from the colony onto the ship.
		/// </summary>
		public void LoadShipWithCargo(Ship s, CargoItem ci)
		{
			switch (ci.CargoType)
			{
				case CargoItem.ItemType.Population:
					RemovePopulation(ci.Race, 1);
					break;
				case CargoItem.ItemType.Defence:
					Defences.Remove(ci.Defence, 1);
					break;
				case CargoItem.ItemType.GroundUnit:
					GroundUnits.Remove(ci.GroundUnit, 1);
					break;
			}
			s.Cargo = new CargoItem(ci);
			s.Cargo.Available = 1;
		}

		/// <summary>
		/// Whether the colony has room for the ship's cargo.
		/// </summary>
		public bool CanUnload(Ship s)
		{
			if (s.Cargo == null)
				return false;
			switch (s.Cargo.CargoType)
			{
				case CargoItem.ItemType.Population:
					return TotalPopulation < MaximumPopulation;
				case CargoItem.ItemType.Defence:
					return CanAddDefence(false);
				case CargoItem.ItemType.GroundUnit:
					return CanAddGroundUnit(false);
			}
			return false;
		}

		/// <summary>
		/// Unloads the ship's cargo into the colony.
		/// </summary>
		public void UnoadShip(Ship s)
		{
			CargoItem ci = s.Cargo;
			if (ci == null)
				return;
			switch (ci.CargoType)
			{
				case CargoItem.ItemType.Population:
					AddPopulation(ci.Race, 1);
					break;
				case CargoItem.ItemType.Defence:
					Defences.Add(ci.Defence, 1);
					break;
				case CargoItem.ItemType.GroundUnit:
					GroundUnits.Add(ci.GroundUnit, 1);
					break;
			}
			s.Cargo = null;
		}

		/// <summary>
		/// Sets for each option how many more of its kind the colony can take, after all the
		/// selected ones.
		/// </summary>
		public void SetUnloadMaximums(List<UnloadOption> options)
		{
			SetMaximums(options, MaximumPopulation - TotalPopulation, Rules.MaxDefences - Defences.TotalCount, MaxGroundUnits - GroundUnits.TotalCount);
		}

		/// <summary>
		/// As SetUnloadMaximums, for a colony yet to be founded at pos.
		/// </summary>
		public static void SetPotentialUnloadMaximums(List<UnloadOption> options, SPos pos)
		{
			Star s = Game.sMap.GetStarAt(pos);
			bool planet = s != null && s.planetType.isValid;
			int maxPop = planet ? s.planetType.MaximumPopulation : DefaultMaxPopulation;
			SetMaximums(options, maxPop, Rules.MaxDefences, planet ? Rules.MaxGroundUnits : 0);
		}

		private static void SetMaximums(List<UnloadOption> options, int populationRoom, int defenceRoom, int groundRoom)
		{
			int[] room = new int[(int)CargoItem.ItemType.Max];
			room[(int)CargoItem.ItemType.Population] = populationRoom;
			room[(int)CargoItem.ItemType.Defence] = defenceRoom;
			room[(int)CargoItem.ItemType.GroundUnit] = groundRoom;
			foreach (UnloadOption uo in options)
				if (uo.item != null)
					room[(int)uo.item.CargoType] -= uo.selected;
			foreach (UnloadOption uo in options)
				if (uo.item != null)
					uo.maximum = Math.Max(0, room[(int)uo.item.CargoType]);
		}

		#endregion

		#region Infections

		public List<Infection> Infections { get; private set; }

		/// <summary>
		/// The damage the infections did in the last update, or null before the first.
		/// </summary>
		public InfectionReport InfectionReport { get; private set; }

		/// <summary>
		/// Infects the colony, or strengthens an infection of the same type.
		/// </summary>
		public void Infect(InfectionType type, float amount, Player originator)
		{
			Infection infection = Infections.Find(x => x.Type == type);
			if (infection == null)
			{
				Infections.Add(new Infection(type, amount, originator));
				return;
			}
			infection.Amount = Math.Min(100f, infection.Amount + amount);
			if (originator != null)
				infection.Originator = originator;
		}

		/// <summary>
		/// Spreads each infection, lets it do its damage, and drops those that died out.
		/// </summary>
		public void UpdateInfections()
		{
			InfectionReport = new InfectionReport();
			foreach (Infection i in new List<Infection>(Infections))
			{
				i.UpdateAmount(this);
				i.DoDamage(this, InfectionReport);
			}
			Infections.RemoveAll(x => x.Amount <= 0);
		}

		#endregion

		#region Research

		/// <summary>
		/// Research multiplier of each research capability here, from the system features.
		/// </summary>
		public float[] ResearchModifiers
		{
			get
			{
				float[] mods = new float[ResearchArea.ResearchCapabilities.Length];
				List<SystemFeature> features = SystemFeatures;
				for (int i = 0; i < mods.Length; i++)
					mods[i] = SystemFeature.CalcResearchModifier(features, i);
				return mods;
			}
		}

		#endregion

		#region System features

		/// <summary>
		/// What a newly discovered feature gives at once: trade items, free units, technology or
		/// money.
		/// </summary>
		private void ApplyDiscoveredFeature(SystemFeature sf)
		{
			foreach (SystemFeature.Effect e in sf.Effects)
			{
				switch (e.Type)
				{
					case SystemFeature.EffectType.TradeItem:
						Trade.TradeItem ti = Trade.TradeItem.IDToObject(e.Target);
						if (ti != null)
							Trade.NewItemAvailable(this, ti);
						break;
					case SystemFeature.EffectType.FreeItems:
						int n = (int)e.Factor;
						DefenceType dt = DefenceType.FindByID(e.Target);
						GroundUnitType gt = GroundUnitType.FindByID(e.Target);
						ShipType st = ShipType.FindByID(e.Target);
						if (dt != null)
							Defences.Add(dt, n);
						else if (gt != null)
							GroundUnits.Add(gt, n);
						else if (st != null)
							for (int i = 0; i < n; i++)
								Fleet.AssignToFleet(new Ship(st, ControllingPlayer, Pos));
						break;
					case SystemFeature.EffectType.FreeTech:
						TechnologyItem tech = TechnologyItem.Items.Find(x => x.ID == e.Target);
						if (tech != null && !ControllingPlayer.HasTechnology(tech))
							ControllingPlayer.AddTechnology(tech, Player.InventionRecord.InventionMethod.Invented);
						break;
					case SystemFeature.EffectType.Cash:
						ControllingPlayer.AddMoney(IncomeSummary.Source.Unknown, (int)e.Factor);
						break;
				}
			}
		}

		/// <summary>
		/// Features that harm the colony every turn. Primitive natives only do harm where no
		/// security facility works.
		/// </summary>
		private void DoSystemFeaturesEffects()
		{
			foreach (SystemFeature sf in SystemFeatures)
				foreach (SystemFeature.Effect e in sf.Effects)
				{
					if (e.Type == SystemFeature.EffectType.RandomDamage)
						SystemFeature.DoRandomDamage(this, e.Factor, sf.Name);
					else if (e.Type == SystemFeature.EffectType.PrimativeRandomDamage && SumFunctioningLevels(CapabilityType.Security) == 0)
						SystemFeature.DoRandomDamage(this, e.Factor, sf.Name);
				}
		}

		/// <summary>
		/// Colonists find the undiscovered features of their star: those seen from a colony with
		/// their discovery chance (a percentage) each turn, the others at once.
		/// </summary>
		private void DiscoverSystemFeatures()
		{
			if (Star == null)
				return;
			foreach (SystemFeature sf in new List<SystemFeature>(Star.UndiscoveredFeatures))
			{
				double chance = sf.Visibility == SystemFeature.DiscoveryType.Colony ? sf.DiscoveryChance / 100.0 : 1.0;
				if (Armada.GameRandom.NextDouble() < chance)
				{
					Star.UndiscoveredFeatures.Remove(sf);
					Star.DiscoveredFeatures.Add(sf);
					ControllingPlayer.AddPlayerMessage(new PMFeatureDiscovered(Pos, sf));
					ApplyDiscoveredFeature(sf);
				}
			}
		}

		#endregion

		#region End of turn

		/// <summary>
		/// Militia come from the controller's own people: one for every five, raised one a turn,
		/// and dismissed when the people are gone.
		/// </summary>
		private void UpdateMilitia()
		{
			GroundUnitType militia = ControllingPlayer.MilitiaType;
			if (militia == null || MaxGroundUnits == 0)
				return;
			int target = GetPopulation(ControllingPlayer.Race) / 5;
			int have = GroundUnits.GetCount(militia);
			if (have < target && GroundUnits.TotalCount < MaxGroundUnits)
				GroundUnits.Add(militia, 1);
			else if (have > target)
				GroundUnits.Remove(militia, have - target);
		}

		/// <summary>
		/// With assimilation the controller's race absorbs a twentieth of each other race a turn,
		/// psychically immune races excepted.
		/// </summary>
		private void UpdateAssimilation()
		{
			Player p = ControllingPlayer;
			if (!p.Capabilities.HasCapability(CapabilityType.Assimilation))
				return;
			int before = GetPopulation(p.Race);
			foreach (Race r in Race.Races)
				if (r != p.Race && population[r.Index] > 0 && !r.Capabilities.HasCapability(CapabilityType.PsychicImmunity))
					CovertRace(r, p.Race, 0.05f);
			int converted = GetPopulation(p.Race) - before;
			if (converted > 0)
				p.VictoryPointList.ScorePoints(VictoryPoints.Area.Assimilation, converted);
		}

		public static void GrowColonies()
		{
			foreach (Colony c in colonies)
				c.Grow();
		}

		/// <summary>
		/// Each colony pays its controller taxes and mine income.
		/// </summary>
		public static void GenerateIncomeForAll()
		{
			foreach (Colony c in colonies)
			{
				c.IncomeThisTurn.Clear();
				Player p = c.ControllingPlayer;
				int tax = (int)Rules.TaxIncome(c, p, Game.DifficultyLevel, null, c.TaxRate, c.SystemQuality, c.PopulationState);
				int mines = (int)Rules.GetTotalMineIncome(c, p, null, c.PopulationState);
				p.AddMoney(IncomeSummary.Source.Tax, tax);
				p.AddMoney(IncomeSummary.Source.Mining, mines);
				c.IncomeThisTurn.Add(IncomeSummary.Source.Tax, tax);
				c.IncomeThisTurn.Add(IncomeSummary.Source.Mining, mines);
			}
		}

		/// <summary>
		/// Each colony's controller pays the colony's upkeep and bureaucracy.
		/// </summary>
		public static void ChargeUpkeepForAll()
		{
			foreach (Colony c in colonies)
			{
				ColonyExpenses ce = new ColonyExpenses(c);
				Player p = c.ControllingPlayer;
				p.SpendMoney(ExpenseSummary.Category.FacilitiesUpkeep, ce.FacilityUpkeep);
				p.SpendMoney(ExpenseSummary.Category.DefenceUpkeep, ce.DefenceUpkeep);
				p.SpendMoney(ExpenseSummary.Category.GroundUnitUpkeep, ce.GroundUnitUpkeep);
				p.SpendMoney(ExpenseSummary.Category.Bureaucracy, ce.Bureaucracy);
			}
		}

		/// <summary>
		/// One turn of work for every functioning production queue.
		/// </summary>
		public static void DoProduction()
		{
			foreach (Colony c in new List<Colony>(colonies))
				foreach (ProductionQueue pq in c.ProductionQueueList)
					if (pq.Functioning)
						pq.AdvanceTime(1.0f, null);
		}

		public static void UpdateUnrestForAll()
		{
			foreach (Colony c in new List<Colony>(colonies))
				c.UpdateUnrest();
		}

		public static void UpdateMilitiaForAll()
		{
			foreach (Colony c in colonies)
				c.UpdateMilitia();
		}

		/// <summary>
		/// Damaged facilities repair a turn of damage, and staff is shared out again.
		/// </summary>
		public static void UpdateFacilitiesForAll()
		{
			foreach (Colony c in colonies)
			{
				foreach (Facility f in c.Facilities)
					f.RepairDamageTurn();
				c.CheckPopulationForFacilities();
			}
		}

		public static void UpdateAssimilationForAll()
		{
			foreach (Colony c in colonies)
				c.UpdateAssimilation();
		}

		public static void DoSystemFeaturesEffectsForAll()
		{
			foreach (Colony c in new List<Colony>(colonies))
				c.DoSystemFeaturesEffects();
		}

		public static void DiscoverSystemFeaturesForAll()
		{
			foreach (Colony c in new List<Colony>(colonies))
				c.DiscoverSystemFeatures();
		}

		#endregion

		#region Colony list

		private static List<Colony> colonies;
		private static Colony[,] colonyMap;
		private static int numCreated;
		/// <summary>
		/// The colonies of each player, indexed by Player.Index; rebuilt from the colony list
		/// after loading.
		/// </summary>
		private static List<Colony>[] coloniesOf;

		public static List<Colony> Colonies
		{
			get { return colonies; }
		}

		public static Colony[,] ColonyMap
		{
			get { return colonyMap; }
		}

		public static int NumCreated
		{
			get { return numCreated; }
		}

		/// <summary>
		/// Starts an empty colony list and map for a new game. Must run before any colony is
		/// created.
		/// </summary>
		public static void InitColonies(StarMap sMap, int numPlayers)
		{
			colonies = new List<Colony>();
			colonyMap = new Colony[sMap.Width, sMap.Height];
			numCreated = 0;
			coloniesOf = new List<Colony>[numPlayers];
			for (int i = 0; i < numPlayers; i++)
				coloniesOf[i] = new List<Colony>();
		}

		internal static void OnLoadGame(List<Colony> list, Colony[,] map, int created)
		{
			colonies = list;
			colonyMap = map;
			numCreated = created;
			RebuildPlayerLists();
		}

		private static void RebuildPlayerLists()
		{
			coloniesOf = new List<Colony>[Game.players.Count];
			for (int i = 0; i < coloniesOf.Length; i++)
				coloniesOf[i] = new List<Colony>();
			foreach (Colony c in colonies)
				coloniesOf[c.ControllingPlayer.Index].Add(c);
		}

		/// <summary>
		/// Removes the colonies that have no people left.
		/// </summary>
		public static void UpdateColonyList()
		{
			foreach (Colony c in new List<Colony>(colonies))
				if (c.TotalPopulation == 0)
					c.Destroy();
			RebuildPlayerLists();
		}

		public static Colony GetColonyAt(SPos pos)
		{
			if (colonyMap == null)
				return null;
			if (pos.X < 0 || pos.Y < 0 || pos.X >= colonyMap.GetLength(0) || pos.Y >= colonyMap.GetLength(1))
				return null;
			return colonyMap[pos.X, pos.Y];
		}

		public static IEnumerable<Colony> ColoniesInRectangle(Rectangle r)
		{
			int x0 = Math.Max(r.Left, 0);
			int y0 = Math.Max(r.Top, 0);
			int x1 = Math.Min(r.Right, colonyMap.GetLength(0));
			int y1 = Math.Min(r.Bottom, colonyMap.GetLength(1));
			for (int x = x0; x < x1; x++)
				for (int y = y0; y < y1; y++)
					if (colonyMap[x, y] != null)
						yield return colonyMap[x, y];
		}

		public static IEnumerable<Colony> ColoniesOf(Player p)
		{
			foreach (Colony c in coloniesOf[p.Index])
				yield return c;
		}

		public static int Count(Player p)
		{
			return coloniesOf[p.Index].Count;
		}

		/// <summary>
		/// People of p's own race in p's colonies.
		/// </summary>
		public static int CountTotalPopOwn(Player p)
		{
			int n = 0;
			foreach (Colony c in coloniesOf[p.Index])
				n += c.GetPopulation(p.Race);
			return n;
		}

		/// <summary>
		/// People of any race in p's colonies.
		/// </summary>
		public static int CountTotalPopAny(Player p)
		{
			int n = 0;
			foreach (Colony c in coloniesOf[p.Index])
				n += c.TotalPopulation;
			return n;
		}

		public static Colony FindByName(string name)
		{
			return colonies.Find(c => c.Name == name);
		}

		public static Colony FindColonyWithTag(int tag)
		{
			return colonies.Find(c => c.UniqueTag == tag);
		}

		#endregion

		#region Sync check

		/// <summary>
		/// Writes the state of every colony, for checking that networked games are in sync.
		/// </summary>
		public static byte[] GetSyncCheckInfo()
		{
			MemoryStream ms = new MemoryStream();
			BinaryWriter bw = new BinaryWriter(ms);
			bw.Write(colonies.Count);
			foreach (Colony c in colonies)
			{
				bw.Write(c.UniqueTag);
				bw.Write(c.ControllingPlayer.Index);
				bw.Write(c.Pos.X);
				bw.Write(c.Pos.Y);
				bw.Write(c.population.Length);
				foreach (int n in c.population)
					bw.Write(n);
				bw.Write(c.Facilities.Count);
				bw.Write(c.Defences.TotalCount);
				bw.Write(c.GroundUnits.TotalCount);
			}
			byte[] bytes = ms.GetBuffer();
			int len = (int)ms.Position;
			bw.Close();
			ms.Close();
			Array.Resize<byte>(ref bytes, len);
			return bytes;
		}

		/// <summary>
		/// Compares data from GetSyncCheckInfo with the colonies here. On a mismatch col is the
		/// colony that differs (null if the colonies themselves differ).
		/// </summary>
		public static bool CheckSyncData(byte[] bytes, out Colony col)
		{
			col = null;
			MemoryStream ms = new MemoryStream(bytes);
			BinaryReader br = new BinaryReader(ms);
			try
			{
				if (br.ReadInt32() != colonies.Count)
					return false;
				foreach (Colony c in colonies)
				{
					col = c;
					if (br.ReadInt32() != c.UniqueTag)
						return false;
					if (br.ReadInt32() != c.ControllingPlayer.Index)
						return false;
					if (br.ReadInt32() != c.Pos.X || br.ReadInt32() != c.Pos.Y)
						return false;
					if (br.ReadInt32() != c.population.Length)
						return false;
					foreach (int n in c.population)
						if (br.ReadInt32() != n)
							return false;
					if (br.ReadInt32() != c.Facilities.Count)
						return false;
					if (br.ReadInt32() != c.Defences.TotalCount)
						return false;
					if (br.ReadInt32() != c.GroundUnits.TotalCount)
						return false;
				}
				col = null;
				return true;
			}
			catch (Exception)
			{
				return false;
			}
			finally
			{
				br.Close();
				ms.Close();
			}
		}

		#endregion

		/// <summary>
		/// Saves from before more races were added get room for them.
		/// </summary>
		[OnDeserialized()]
		private void OnDeserialized(StreamingContext context)
		{
			if (population.Length < Race.Races.Count)
				Array.Resize<int>(ref population, Race.Races.Count);
		}
	}
}

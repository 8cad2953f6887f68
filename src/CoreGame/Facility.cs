/*
 * Models one building in a colony: its current type, the chain of types it replaced, damage
 * counted in turns, and whether population is assigned. A production queue is created only when
 * the type has some production capability. Upgrading pushes the old type onto UpgradedFrom and
 * Downgrade pops it back. SetDamaged sets damage to the maximum and each RepairDamageTurn call
 * wears it down by one turn, while Damaged and PopulationAssigned together decide Functioning.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using Armada2526.Campaign;
using Armada2526.CoreTypes;

#endregion

namespace Armada2526.CoreGame
{
  /// <summary>
  /// Represents a specific instance of a building built in a colony
  /// </summary>
  [Serializable]
  class Facility
  {
    #region Member Variables
    FacilityType _facilityType;

    Colony _colony;

    int _turnCreated;

    ProductionQueue _productionQueue;

    bool _populationAssigned = true;

    #endregion

    #region Constructors
    public Facility(FacilityType t, Colony c, Player owner)
    {
      _facilityType = t;
      _colony = c;
      _turnCreated = Game.CurrentTurn;
      Owner = owner;
      UpgradedFrom = new List<FacilityType>();
      // Walks the Upgrades chain and reverses it so the oldest type comes first and the immediate
      // predecessor last; for C upgrading B, which upgrades A, the list is [A, B].
      FacilityType upgradeType = t.Upgrades;
      while (upgradeType != null)
      {
        UpgradedFrom.Add(upgradeType);
        upgradeType = upgradeType.Upgrades;
      }
      UpgradedFrom.Reverse();

      // A capability level of zero counts here, so any level from 0 up creates the queue.
      if (t.Capabilities.CapabilityLevel(CapabilityType.ProduceFacilities) >= 0 ||
          t.Capabilities.CapabilityLevel(CapabilityType.ProduceDefences) >= 0 ||
          t.Capabilities.CapabilityLevel(CapabilityType.ProduceGroundUnits) >= 0 ||
          t.Capabilities.CapabilityLevel(CapabilityType.ProduceShips) >= 0)
        _productionQueue = new ProductionQueue(this);
    }
    #endregion

    #region Properties

    public FacilityType FacilityType
    {
      get { return _facilityType; }
      protected set { _facilityType = value; }
    }

    public Colony Colony
    {
      get { return _colony; }
    }

    public int TurnCreated
    {
      get { return _turnCreated; }
      protected set { _turnCreated = value; }
    }

    public ProductionQueue ProductionQueue
    {
      get { return _productionQueue; }
      set { _productionQueue = value; }
    }

    /// <summary>
    /// Gets whether this facility is damaged or not
    /// </summary>
    public bool Damaged
    {
      get
      {
        return TurnsOfDamage > 0;
      }
    }

    /// <summary>
    /// Gets the number of turns of damage this building has incurred.
    /// This is capped to ConstructionTurns / 2 (minimum 2 turns)
    /// </summary>
    public int TurnsOfDamage
    {
      get;
      private set;
    }

    public float DamageProportion
    {
      get
      {
        // Fraction of the maximum damage remaining; for example, 2 of 4 turns gives 0.5.
        return (float)TurnsOfDamage / (float)MaxDamageTurns;
      }
    }
    public int MaxDamageTurns
    {
      get
      {
        // Half the construction time, truncated, and never below 2: a time of 7 gives 3, and a
        // time of 3 gives 2.
        int damage = (int)FacilityType.ConstructionTime / 2;
        if (damage < 2)
          damage = 2;
        return damage;
      }

    }

    public bool PopulationAssigned
    {
      get { return _populationAssigned; }
      set { _populationAssigned = value; }
    }

    public bool Functioning
    {
      get
      {
        return PopulationAssigned && !Damaged;
      }
    }

    public List<FacilityType> UpgradedFrom
    {
      get;
      private set;
    }

    public Player Owner
    {
      get;
      private set;
    }

    public int Upkeep
    {
      get
      {
        return Colony.Upkeep(FacilityType);
      }
    }
    #endregion

    #region Methods

    public bool HasCapability(CapabilityType ct)
    {
      return _facilityType.Capabilities.HasCapability(ct);
    }

    public int CapabilityLevel(CapabilityType ct)
    {
      return _facilityType.Capabilities.CapabilityLevel(ct);
    }

    internal void UpgradeTo(FacilityType ft)
    {
      UpgradedFrom.Add(FacilityType);
      FacilityType = ft;
      // The creation turn restarts at the upgrade; Downgrade does not restore it.
      TurnCreated = Game.CurrentTurn;
    }

    internal void Downgrade()
    {
      // Requires at least one earlier type, because an empty list throws.
      FacilityType = UpgradedFrom[UpgradedFrom.Count - 1];
      UpgradedFrom.Remove(FacilityType);
    }

    internal int TotalCostToBuild()
    {
      FacilityType ft = FacilityType;
      int retVal = ft.ConstructionCost;
      // Sums the cost of the current type and every type down its Upgrades chain, for example 100
      // + 50 + 30 = 180.
      while (ft.Upgrades != null)
      {
        retVal += ft.Upgrades.ConstructionCost;
        ft = ft.Upgrades;
      }
      return retVal;
    }

    internal void SetDamaged()
    {
      TurnsOfDamage = MaxDamageTurns;
    }

    internal void RepairDamageTurn()
    {
      // Stops at zero, so extra calls after full repair do nothing.
      if (TurnsOfDamage > 0)
        TurnsOfDamage -= 1;
    }

    #endregion
  }

}

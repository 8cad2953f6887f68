#region Using Directives

using System;
using Cydato;

#endregion

namespace Armada2526.CoreTypes
{
  /// <summary>
  /// Represents a unit of cargo that can be used in a dropship
  /// </summary>
  [Serializable]
  class CargoItem
  {
    #region Member variables
    ItemType _cargoType;
    Race _race;
    MilitaryProductionItem _militaryType;

    int _available;

    /// <summary>
    /// Population uses 1 capacity unit per item. Military cargo uses its type's TransportSize.
    /// </summary>
    int _transportCapacityRequired = 1;
    #endregion

    #region Constructors

    /// <summary>
    /// Sets up a cargo unit to represent population from a specified race
    /// </summary>
    /// <param name="r"></param>
    public CargoItem(Race r)
    {
      _cargoType = ItemType.Population;
      _race = r;
    }

    public CargoItem(DefenceType t)
    {
      _cargoType = ItemType.Defence;
      _militaryType = t; 
      _transportCapacityRequired = t.TransportSize;
    }

    public CargoItem(GroundUnitType t)
    {
      _cargoType = ItemType.GroundUnit;
      _militaryType = t; 
      _transportCapacityRequired = t.TransportSize;
    }

    public CargoItem(CargoItem other)
    {
      _cargoType = other._cargoType;
      _militaryType = other._militaryType;
      _transportCapacityRequired = other._transportCapacityRequired;
      _race = other.Race;
      // Copies the count and shares the type and race references.
      _available = other._available;
    }
    #endregion

    #region Properties
    public ItemType CargoType
    {
      get { return _cargoType; }
    }

    public Race Race
    {
      get 
      {
        return _race; 
      }
    }

    public DefenceType Defence
    {
      get { return _militaryType as DefenceType; }
    }

    public GroundUnitType GroundUnit
    {
      get { return _militaryType as GroundUnitType; }
    }

    public int Available
    {
      get { return _available; }
      set
      {
        _available = value;
      }
    }

    /// <summary>
    /// The number of transport capacity units this cargo unit requires
    /// </summary>
    public int TransportCapacityRequired
    {
      get { return _transportCapacityRequired; }
    }
    #endregion

    /// <summary>
    /// Enumeration of the types of cargo that are possible
    /// </summary>
    public enum ItemType
    {
      Population,
      Defence,
      GroundUnit,
      Max
    }

    public override string ToString()
    {
      string s = "Unknown cargo type";
      
      switch (_cargoType)
      {
        case ItemType.Population:
          s = string.Format(StringDB.LOC[1216], _race.ToString());
          break;
        case ItemType.Defence:
          s = _militaryType.Name;
          break;
        case ItemType.GroundUnit:
          s = _militaryType.Name;
          break;
      }

      return s;
    }

    /// <summary>
    /// Returns whether two CargoItems represent the same thing or not
    /// </summary>
    /// <param name="obj"></param>
    /// <returns></returns>
    public override bool Equals(object obj)
    {
      if (obj == null)
        return false;
      if (object.ReferenceEquals(this, obj))
        return true;
      if (this.GetType() != obj.GetType())
        return false;
      CargoItem other = (CargoItem) obj;
      if (other._cargoType != _cargoType)
        return false;
      switch (_cargoType)
      {
        case ItemType.Population:
          return other._race == _race;
        case ItemType.Defence:
        case ItemType.GroundUnit:
          return other._militaryType == _militaryType;
      }
      return true;
    }

    public override int GetHashCode()
    {
      // Built from the same fields that Equals compares, so equal entries hash alike.
      int hash = (int)_cargoType;
      switch (_cargoType)
      {
        case ItemType.Population:
          if ((object)_race != null)
            hash = hash * 31 + _race.GetHashCode();
          break;
        case ItemType.Defence:
        case ItemType.GroundUnit:
          if ((object)_militaryType != null)
            hash = hash * 31 + _militaryType.GetHashCode();
          break;
      }
      return hash;
    }
  }
}

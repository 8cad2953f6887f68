/*
 * Records what one player saw of a colony on the current turn, copying its population, facilities,
 * defences, ground units and colony-visible system features into compact fields when the object is
 * built. The constructor sets Turn and Owner first because every Store step compares against
 * Owner. The owner's race population, the owner's militia count, and facilities that are unowned
 * or owned by Owner are kept apart from everything else. Fields stay null when there is nothing to
 * store. The Get methods rebuild full results from these split fields and return empty collections
 * instead of null.
 */
using System;
using System.Collections.Generic;

namespace Armada2526.Campaign
{
    /// <summary>
    /// Represents a fuzzy memory of a colony at a given turn.
    /// </summary>
    [Serializable]
    class ColonyObservation
    {
        /// <summary>
        /// Create a new observation of the given colony and player.
        /// </summary>
        public ColonyObservation(CoreGame.Colony c, CoreGame.Player observer)
        {
            Colony = c;
            Obeserver = observer;
            Turn = CoreGame.Game.CurrentTurn;
            // Owner must be set before the Store calls, since each of them reads Owner's race or
            // militia type or compares facility owners with it.
            Owner = Colony.ControllingPlayer;
            StorePopulation();
            StoreFacilities();
            // A defence collection is built only when the colony has at least one defence;
            // otherwise the field stays null and GetDefences supplies an empty one.
            if (Colony.Defences.TotalCount > 0)
                defences = new CoreTypes.ProductionItemCollection<Armada2526.CoreTypes.DefenceType>(Colony.Defences);
            StoreGroundUnits();
            StoreSystemFeatures();
        }

        /// <summary>
        /// The colony observed.
        /// </summary>
        public CoreGame.Colony Colony { get; private set; }
        /// <summary>
        /// The player observing the colony.
        /// </summary>
        public CoreGame.Player Obeserver { get; private set; }
        /// <summary>
        /// The turn this observation was made.
        /// </summary>
        public int Turn { get; private set; }
        /// <summary>
        /// The controlling player that was observed
        /// </summary>
        public CoreGame.Player Owner { get; private set; }
        

        /// <summary>
        /// Population of the owner's race, which is never placed in the population array.
        /// </summary>
        private ushort ownerPop;//seperate value is an optimisation as most colonies have only one race.
        /// <summary>
        /// One entry per non-owner race with population above zero, in race-index order; null when
        /// no other race lives there.
        /// </summary>
        private Cydato.Pair<CoreTypes.Race, int>[] population;
        /// <summary>
        /// Types of facilities that have no owner or are owned by Owner; null when there are none.
        /// </summary>
        private CoreTypes.FacilityType[] facilities;
        /// <summary>
        /// Facilities owned by any player other than Owner, each paired with that player; null when
        /// there are none.
        /// </summary>
        private Cydato.Pair<CoreTypes.FacilityType, CoreGame.Player>[] ownedFacilities;
        private CoreTypes.ProductionItemCollection<Armada2526.CoreTypes.DefenceType> defences;
        private CoreTypes.ProductionItemCollection<CoreTypes.GroundUnitType> groundUnits;
        /// <summary>
        /// Count of the owner's militia type, which is kept out of groundUnits.
        /// </summary>
        private ushort numMilitia;//seperate value is an optimisation as militia are very common.
        private List<CoreGame.SystemFeature> systemFeatures;

        /// <summary>
        /// Gets the observation of the population.
        /// </summary>
        internal int GetPopulation(int r)
        {
            // The owner's race is answered from ownerPop without a search; other races are looked
            // up linearly, and a race absent from the array yields 0.
            if (r == Owner.Race.Index)
                return ownerPop;
            if (population != null)
            {
                foreach (Cydato.Pair<CoreTypes.Race, int> p in population)
                    if (p.first.Index == r)
                        return p.second;
            }
            return 0;
        }

        /// <summary>
        /// Gets the observation of the facilities.
        /// </summary>
        internal List<Cydato.Pair<CoreTypes.FacilityType, CoreGame.Player>> GetFacilityTypes()
        {
            // Own and unowned facilities come first with a null player, then other players'
            // facilities paired with their owner; two own mines and one enemy base give three
            // entries, the first two with a null player.
            List<Cydato.Pair<CoreTypes.FacilityType, CoreGame.Player>> list = new List<Cydato.Pair<CoreTypes.FacilityType, CoreGame.Player>>();
            if (facilities != null)
            {
                foreach (CoreTypes.FacilityType ft in facilities)
                    list.Add(new Cydato.Pair<CoreTypes.FacilityType, CoreGame.Player>(ft, (CoreGame.Player)null));
            }
            if (ownedFacilities != null)
            {
                list.AddRange(ownedFacilities);
            }
            return list;
        }


        /// <summary>
        /// Gets the observation of the ground units.
        /// </summary>
        internal CoreTypes.ProductionItemCollection<CoreTypes.GroundUnitType> GetGroundUnits()
        {
            CoreTypes.ProductionItemCollection<CoreTypes.GroundUnitType> ic = new CoreTypes.ProductionItemCollection<CoreTypes.GroundUnitType>();
            // Militia go in first under Owner's militia type, then the other stored types. The
            // result is a new collection on each call, unlike GetDefences, which returns the
            // stored collection itself.
            if (this.numMilitia > 0) ic.Add(Owner.MilitiaType, this.numMilitia);
            if (groundUnits != null)
            {
                foreach (CoreTypes.GroundUnitType gut in this.groundUnits)
                {
                    ic.Add(gut, this.groundUnits.GetCount(gut));
                }
            }
            return ic;
        }
        /// <summary>
        /// Gets the observation of the defences.
        /// </summary>
        internal CoreTypes.ProductionItemCollection<Armada2526.CoreTypes.DefenceType> GetDefences()
        {
            // A caller that modifies the returned collection changes this observation; when there
            // are no defences, each call gives a new empty collection.
            if (defences != null)
                return defences;
            return new CoreTypes.ProductionItemCollection<Armada2526.CoreTypes.DefenceType>();
        }

        /// <summary>
        /// Adds ownerPop to every other race's stored count; an owner population of 120 plus other
        /// races of 30 and 5 gives 155.
        /// </summary>
        internal int GetTotalPopulation()
        {
            int sum = this.ownerPop;
            if (population != null)
            {
                foreach (var p in population)
                {
                    sum += p.second;
                }
            }
            return sum;
        }

        internal List<CoreGame.SystemFeature> GetSystemFeatures()
        {
            // Returns the stored list itself when one exists, or a fresh empty list otherwise.
            if (systemFeatures == null) return new List<CoreGame.SystemFeature>();
            return systemFeatures;
        }

        #region Store data
        private void StorePopulation()
        {
            CoreTypes.Race owner = this.Owner.Race;
            this.ownerPop = (ushort)Colony.GetPopulation(owner);
            int numOtherRaces = 0;
            // The first pass counts non-owner races with population so the array can be sized
            // exactly, and the second pass fills it. Both passes must use the same test, or the
            // array would overflow or be left with gaps.
            for (int i = 0; i < CoreTypes.Race.Races.Count; i++)
            {
                if (i != owner.Index && Colony.GetPopulation(i) > 0) numOtherRaces++;
            }
            if (numOtherRaces > 0)
            {
                this.population = new Cydato.Pair<CoreTypes.Race, int>[numOtherRaces];
                int o = 0;
                for (int i = 0; i < CoreTypes.Race.Races.Count; i++)
                {
                    if (i != owner.Index && Colony.GetPopulation(i) > 0)
                    {
                        this.population[o++] = new Cydato.Pair<CoreTypes.Race, int>(CoreTypes.Race.Races[i], Colony.GetPopulation(i));
                    }
                }
            }
        }

        private void StoreFacilities()
        {
            int numOwn = 0, numNotOwn = 0;
            // Uses the same two-pass sizing: an unowned facility or one owned by Owner counts as
            // own, and any other owner counts as not own.
            foreach (CoreGame.Facility f in Colony.Facilities)
            {
                if (f.Owner == null || f.Owner == this.Owner)
                    numOwn++;
                else
                    numNotOwn++;
            }
            if (numOwn > 0) this.facilities = new Armada2526.CoreTypes.FacilityType[numOwn];
            if (numNotOwn > 0) this.ownedFacilities = new Cydato.Pair<CoreTypes.FacilityType, CoreGame.Player>[numNotOwn];
            int i1 = 0, i2 = 0;
            // This pass must repeat the exact test from the first pass, because facilities or
            // ownedFacilities is still null when its count was zero.
            foreach (CoreGame.Facility f in Colony.Facilities)
            {
                if (f.Owner == null || f.Owner == this.Owner)
                    facilities[i1++] = f.FacilityType;
                else
                    ownedFacilities[i2++] = new Cydato.Pair<CoreTypes.FacilityType, CoreGame.Player>(f.FacilityType, f.Owner);
            }
        }

        private void StoreGroundUnits()
        {
            CoreTypes.GroundUnitType gut = this.Owner.MilitiaType;
            this.numMilitia = (ushort)Colony.GroundUnits.GetCount(gut);
            // Other unit types are stored only when the total exceeds the militia count; 10 units
            // that are all militia leave groundUnits null.
            if (Colony.GroundUnits.TotalCount > numMilitia)
            {
                this.groundUnits = new CoreTypes.ProductionItemCollection<Armada2526.CoreTypes.GroundUnitType>();
                foreach (CoreTypes.GroundUnitType ground in this.Colony.GroundUnits)
                {
                    if (ground != gut)
                        groundUnits.Add(ground, this.Colony.GroundUnits.GetCount(ground));
                }
            }
        }

        private void StoreSystemFeatures()
        {
            List<CoreGame.SystemFeature> features = new List<CoreGame.SystemFeature>();
            foreach (CoreGame.SystemFeature sf in this.Colony.SystemFeatures)
            {
                // Only features whose visibility is Colony discovery are kept.
                if (sf.Visibility == Armada2526.CoreGame.SystemFeature.DiscoveryType.Colony)
                    features.Add(sf);
            }

            // An empty result leaves the field null rather than holding an empty list.
            if (features.Count > 0)
                this.systemFeatures = features;
        }
        #endregion
    }
}

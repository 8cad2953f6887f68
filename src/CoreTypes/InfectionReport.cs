#region

using System;

#endregion

namespace Armada2526.CoreTypes
{
    /// <summary>
    /// Damage totals for one or more infections, summed with Add.
    /// </summary>
    [Serializable]
    internal class InfectionReport
    {
        /// <summary>
        /// Population lost, already scaled down by 100 in DoDamage.
        /// </summary>
        public float population = 0;
        public int groundUnits = 0; //can be damaged by infections that affect the owning race
        public int defences = 0; //can be damaged by nano infections
        public int facilities = 0; //can be damaged by nano infections
        public int costOfDamage = 0; //amount the enemy has lost
        public int converted = 0;
        public int popAdded = 0;

        public void Add(InfectionReport other)
        {
            population += other.population;
            groundUnits += other.groundUnits;
            defences += other.defences;
            facilities += other.facilities;
            costOfDamage += other.costOfDamage;
            converted += other.converted;
            popAdded += other.popAdded;
        }

        internal bool HasDamage()
        {
            if (defences > 0 || groundUnits > 0 || facilities > 0) return true;
            // Population is fractional, so losses under 1 don't count as damage. popAdded is not
            // treated as damage.
            if (population >= 1 || converted >= 1) return true;
            return false;
        }
    }
}

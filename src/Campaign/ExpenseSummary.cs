/*
 * Tracks spending per expense category together with a running grand total. Add and Subtract
 * change both the category slot and the total in one call, so Total stays equal to the sum of the
 * slots when only these methods and Clear modify them.
 */
using System;

namespace Armada2526.Campaign
{
    [Serializable]
    class ExpenseSummary
    {
        public enum Category
        {
            Diplomacy,
            FacilitiesUpkeep,
            ShipUpkeep,
            DefenceUpkeep,
            GroundUnitUpkeep,
            FacilityProduction,
            ShipProduction,
            DefenceProduction,
            GroundUnitProduction,
            Bureaucracy,
            Unknown,
            CovertOps,
            Max
        }

        private int _total;
        /// <summary>
        /// Holds one slot per category before Max. Max is a count of the categories, not a category
        /// of its own.
        /// </summary>
        private int[] totals = new int[(int)Category.Max];

        public ExpenseSummary() { }
        public ExpenseSummary(ExpenseSummary ex)
        {
            // Copies element by element so the new summary gets its own array and later changes do
            // not affect the source.
            for (int i = 0; i < totals.Length; i++)
                totals[i] = ex.totals[i];
            _total = ex._total;
        }

        public int Total
        {
            get { return _total; }
        }

        public int GetTotal(Category src)
        {
            return totals[(int)src];
        }
        public void Add(Category src, int amount)
        {
            totals[(int)src] += amount;
            _total += amount;
        }
        public void Subtract(Category src, int amount)
        {
            totals[(int)src] -= amount;
            _total -= amount;
        }
        public void Clear()
        {
            for (int i = 0; i < (int)Category.Max; i++)
                totals[i] = 0;
            _total = 0;
        }

        [System.Runtime.Serialization.OnDeserialized]
        void OnDeserialized(System.Runtime.Serialization.StreamingContext context)
        {
            // Data saved with fewer categories produces a shorter array. Array.Resize keeps the
            // existing values and zero-fills the added slots, so older saves still load and the
            // newer categories start at 0.
            if (totals.Length != (int)Category.Max)
                Array.Resize<int>(ref totals, (int)Category.Max);
        }
    }
}

/*
 * Keeps a running income tally split by source. Each Add or Subtract changes one per-source slot
 * and the overall total together, so Total matches the sum of the slots as long as only these
 * methods change them. The copy constructor copies both, and Clear zeroes both.
 */
using System;

namespace Armada2526.Campaign
{
    [Serializable]
    class IncomeSummary
    {
        /// <summary>
        /// Max is not a real source. It sizes the totals array, so any source added must go before
        /// it.
        /// </summary>
        public enum Source { Starting, Tax, Diplomacy, Mining, Trade, Loot, Unknown, Max };
        int _total;
        int[] totals = new int[(int)Source.Max];

        public IncomeSummary() { }

        public IncomeSummary(IncomeSummary ic)
        {
            for (int n = 0; n < totals.Length; n++)
            {
                totals[n] = ic.totals[n];
            }
            _total = ic._total;
        }

        public int Total { get { return _total; } }

        public int SteadyTotal
        {
            get
            {
                // Starting, Diplomacy, Loot and Unknown income are left out of this sum.
                int steady = totals[(int)Source.Tax] + totals[(int)Source.Mining] + totals[(int)Source.Trade];
                return steady;
            }
        }

        public int GetTotal(Source src)
        {
            return totals[(int)src];
        }

        public void Add(Source src, int amount)
        {
            totals[(int)src] += amount;
            _total += amount;
        }

        public void Subtract(Source src, int amount)
        {
            totals[(int)src] -= amount;
            _total -= amount;
        }

        public void Clear()
        {
            for (int n = 0; n < (int)Source.Max; n++)
            {
                totals[n] = 0;
            }
            _total = 0;
        }
    }
}

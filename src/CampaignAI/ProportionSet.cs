/*
 * ProportionSet stores a wanted mix of ship category/speed pairs as weights normalised to
 * fractions. ProportionTracker copies those fractions, sets to zero each pair the player cannot
 * currently build, renormalises, and then tallies the power of ships fed to it. It compares the
 * actual mix with the target to produce modifiers that favour under-represented pairs. The
 * expected order is CreateStartTotals for existing forces, ClearTotals to load those start values,
 * then Add for each candidate ship before asking for modifiers.
 */
using System;
using System.Collections.Generic;

using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.Diplomacy;

namespace Armada2526.CampaignAI
{
    [Serializable]
    class ProportionSet
    {
        public ProportionSet()
        {
            Items = new List<CategoryProportion>();
        }

        /// <summary>
        /// Copies the list but not the items: both sets hold the same CategoryProportion objects,
        /// so normalising either set rewrites proportion on shared items.
        /// </summary>
        public ProportionSet(ProportionSet other)
        {
            Items = new List<CategoryProportion>(other.Items);
        }

        public List<CategoryProportion> Items { get; private set; }

        public int Count { get { return Items.Count; } }

        /// <summary>
        /// There is at most one entry per category/speed pair: an existing entry is replaced, and a
        /// weight of 0 just removes it. Every change renormalises all entries.
        /// </summary>
        public void Add(ShipCategory cat, ShipSpeedCategory sp, float prop)
        {
            CategoryProportion cp = Items.Find(x => x.category == cat && x.speed == sp);
            
            if (cp != null)
            {
                Items.Remove(cp);
            }
            
            if (prop != 0)
            {
                Items.Add(new CategoryProportion(cat, sp, prop));
            }

            Normalize();
        }

        void Normalize()
        {
            float total = 0;

            foreach (CategoryProportion p in Items)
            {
                total += p.givenProp;
            }

            // A total of zero, such as weights that cancel out, gives equal shares; for an empty
            // list neither loop runs.
            if (total == 0)
            {
                foreach (CategoryProportion cp in Items)
                {
                    cp.proportion = 1f / Items.Count;
                }
            }
            else
            {
                foreach (CategoryProportion cp in Items)
                {
                    // Example: weights 2 and 3 become 0.4 and 0.6.
                    cp.proportion = cp.givenProp / total;
                }
            }
        }

        [Serializable]
        public class CategoryProportion
        {
            public CategoryProportion(ShipCategory c, ShipSpeedCategory sp, float prop)
            {
                category = c;
                speed = sp;
                givenProp = prop;
            }

            public ShipCategory category;
            public ShipSpeedCategory speed;

            /// <summary>
            /// givenProp is the raw weight from Add; proportion is its normalised share, rewritten
            /// on every Normalize.
            /// </summary>
            public float givenProp;
            public float proportion;
        }
    }

    [Serializable]
    class ProportionTracker
    {
        /// <summary>
        /// Fixed at construction, and all arrays are indexed in step with PropSet.Items, so entries
        /// added to the set later are not tracked.
        /// </summary>
        int count;
        Player player;
        float[] targetProportions;

        /// <summary>
        /// Per-pair power tallies; actualTotal is their sum, and startValues holds power already
        /// owned, which ClearTotals restores.
        /// </summary>
        float[] actualValues;
        float actualTotal;
        float[] startValues;

        public ProportionTracker(ProportionSet ps, Player p)
        {
            PropSet = ps;
            count = ps.Count;
            player = p;
            targetProportions = new float[count];
            actualValues = new float[count];
            startValues = new float[count];

            // Copies the set's fractions, then removes unbuildable pairs and rescales the rest to
            // sum to 1.
            for (int i = 0; i < count; i++)
            {
                targetProportions[i] = ps.Items[i].proportion;
            }

            ZeroUnavailableCategories();
            Normalize();
        }

        public ProportionSet PropSet { get; private set; }

        public void ClearTotals()
        {
            actualTotal = 0;

            for (int i = 0; i < count; i++)
            {
                actualValues[i] = startValues[i];
                actualTotal += startValues[i];
            }
        }

        public void Add(ShipType st)
        {
            for (int i = 0; i < count; i++)
            {
                // One ship can contribute power to several pairs at once, and all of it also goes
                // into the total.
                float power = PolicyManager.GetShipPowerValue(st, PropSet.Items[i].category, PropSet.Items[i].speed);

                actualValues[i] += power;
                actualTotal += power;
            }
        }

        public float GetModifier(ShipType st)
        {
            if (actualTotal == 0)
            {
                // we don't know anything about our mix yet
                return 1;
            }

            // The best modifier over pairs still targeted; it stays 0 when no targeted pair values
            // this ship.
            float best = 0;

            for (int i = 0; i < count; i++)
            {
                if (targetProportions[i] != 0)
                {
                    float mod = ModifierForSetItem(i, st);

                    if (mod > best)
                    {
                        best = mod;
                    }
                }
            }

            return best;
        }

        public float GetBestPower(ShipType st)
        {
            float best = 0;

            for (int i = 0; i < count; i++)
            {
                if (targetProportions[i] != 0)
                {
                    float mod = PolicyManager.GetShipPowerValue(st, PropSet.Items[i].category, PropSet.Items[i].speed);

                    if (mod > best)
                    {
                        best = mod;
                    }
                }
            }

            return best;
        }

        public float GetPowerForIndex(ShipType st, int index)
        {
            return PolicyManager.GetShipPowerValue(st, PropSet.Items[index].category, PropSet.Items[index].speed);
        }

        public int GetBestPowerWeightedIndex(ShipType st)
        {
            float best = 0;
            // Falls back to index 0 when no targeted pair gives positive weighted power.
            int bestIndex = 0;

            for (int i = 0; i < count; i++)
            {
                if (targetProportions[i] != 0)
                {
                    float power = PolicyManager.GetShipPowerValue(st, PropSet.Items[i].category, PropSet.Items[i].speed);
                    power *= ModifierForSetItem(i, st);

                    if (power > best)
                    {
                        best = power;
                        bestIndex = i;
                    }
                }
            }

            return bestIndex;
        }


        public float ModifierForSetItem(int i, ShipType st)
        {
            if (actualTotal == 0)
            {
                // we don't know anything about our mix yet
                return 1;
            }

            if (targetProportions[i] == 0)
            {
                return 0;
            }

            float power = PolicyManager.GetShipPowerValue(st, PropSet.Items[i].category, PropSet.Items[i].speed);
            
            if (power != 0)
            {
                float actualProp = actualValues[i] / actualTotal;

                float mod;
                // Example: target 0.3 and actual 0.1 hit the cap of 2, which squares to 4; target
                // 0.2 and actual 0.4 give 0.5, which squares to 0.25. An actual share of 0 always
                // takes the capped branch, so no division by zero occurs.
                if (targetProportions[i] > actualProp * 2)
                {
                    mod = 2;
                }
                else
                {
                    mod = targetProportions[i] / actualProp;
                }
               
                // make differences real big even if they aren't huge
                mod *= mod;
                return mod;
            }
            else
            {
                return 0;
            }
        }

        public void CreateStartTotals(float[,] totalsByCat)
        {
            for (int i = 0; i < count; i++)
            {
                // Adds to the existing values, so repeated calls accumulate; the totals array is
                // indexed by category and speed.
                startValues[i] += totalsByCat[(int)PropSet.Items[i].category, (int)PropSet.Items[i].speed];
            }
        }


        void ZeroUnavailableCategories()
        {
            bool[] categoryAvailable = new bool[count];

            foreach (ShipType st in ShipType.Types)
            {
                // A pair counts as available only if some ship type meets its static requirements,
                // can be built somewhere, and has positive power for that pair.
                if (st.StaticRequirements.Met(player))
                {
                    // is possibly available

                    bool inSet = true;

                    for (int i = 0; i < count; i++)
                    {
                        if (PolicyManager.GetShipPowerValue(st, PropSet.Items[i].category, PropSet.Items[i].speed) > 0)
                        {
                            inSet = true;
                            break;
                        }
                    }

                    if (inSet && player.AIPlayer.ProductionManager.CanBuildAnywhere(st))
                    {
                        for (int i = 0; i < count; i++)
                        {
                            if (PolicyManager.GetShipPowerValue(st, PropSet.Items[i].category, PropSet.Items[i].speed) > 0)
                            {
                                categoryAvailable[i] = true;
                            }
                        }
                    }
                }
            }

            // finally go through target proportions and change them

            for (int i = 0; i < count; i++)
            {
                if (!categoryAvailable[i])
                {
                    targetProportions[i] = 0;
                }
            }
        }

        void Normalize()
        {
            float total = 0;

            for (int i = 0; i < count; i++)
            {
                total += targetProportions[i];
            }

            // If every pair was zeroed, even shares go back to all pairs, including the
            // unavailable ones.
            if (total == 0)
            {
                // something's wrong - make it equal

                for (int i = 0; i < count; i++)
                {
                    targetProportions[i] = 1f / count;
                }
            }
            else
            {
                for (int i = 0; i < count; i++)
                {
                    targetProportions[i] /= total;
                }
            }
        }
    }
}

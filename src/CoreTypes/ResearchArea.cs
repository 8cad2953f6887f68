/*
 * Holds one player's research state for each area, plus the static per-turn logic that turns
 * facility output into research progress. Init must run first: it fills the static name and
 * capability tables that the lookup and turn methods index into. Each turn, Update sums raw output
 * per area and splits the general-research pool by Proportion. It then applies bonus or penalty
 * levels and adds the result to each area's current item, granting the technology once enough
 * points are reached. Items that are switched away from with progress are kept in StartedItems so
 * they can be resumed later.
 */
using System;
using System.Collections.Generic;
using Armada2526.CoreGame;

namespace Armada2526.CoreTypes
{
    [Serializable]
    class ResearchArea
    {
        /// <summary>
        /// The eight areas use indices 0–7. Index GR (8) is the extra ninth slot in the capability
        /// and raw-output arrays that holds general research, and SKUNKWORKS is area 7.
        /// </summary>
        public const int NumAreas = 8;
        public const int GR = 8;
        public const int SKUNKWORKS = 7;

        public ResearchArea(int area, Player p)
        {
            Player = p;
            Area = area;
            // Skunkworks starts with zero weight. Every other area starts with 50, so by default
            // the general pool is split evenly among the areas.
            Proportion = (Area == SKUNKWORKS) ? 0 : 50;
            StartedItems = new List<ResearchInstance>();
        }

        public int Area
        {
            get;
            private set;
        }
        public Player Player
        {
            get;
            private set;
        }
        public int Proportion
        {
            get;
            set;
        }
        public float TotalInGame
        {
            get;
            set;
        }
        public ResearchInstance CurrentItem
        {
            get;
            private set;
        }
        public List<ResearchInstance> StartedItems
        {
            get;
            private set;
        }

        public static string[] AreaNames
        {
            get;
            private set;
        }
        public static ResearchCapabilityType[] ResearchCapabilities
        {
            get;
            private set;
        }
        public static ResearchCapabilityBonusType[] ReseachBonuses
        {
            get;
            private set;
        }
        public static ResearchCapabilityBonusType[] ReseachPenalties
        {
            get;
            private set;
        }

        public void SetCurrentItem(TechnologyItem ti)
        {
            // A fresh instance is built first. Any started instance of the same item whose
            // remaining points are below the chosen instance's PointsNeeded then replaces it.
            // Example: fresh needs 100, and a started copy needs 100 with 30 done; its remaining
            // 70 is below 100, so the started copy is resumed.
            float pointsNeeded = ti.PointsNeeded(Player, Area);
            ResearchInstance ri = new ResearchInstance(ti, pointsNeeded, Area);

            foreach (ResearchInstance inst in StartedItems)
            {
                if (inst.Item == ti && inst.PointsNeeded - inst.Points < ri.PointsNeeded)
                    ri = inst;
            }

            // Every shelved copy of the item is dropped because the chosen one becomes current.
            // The previous current item is shelved only if it has points; otherwise it is
            // discarded.
            StartedItems.RemoveAll(x => x.Item == ti);
            if (CurrentItem != null && CurrentItem.Points > 0)
                StartedItems.Add(CurrentItem);
            CurrentItem = ri;
        }
        public void StopCurrentItem()
        {
            if (CurrentItem != null && CurrentItem.Points > 0)
                StartedItems.Add(CurrentItem);
            CurrentItem = null;
        }

        #region "custom" methods
        /// <summary>
        /// An unknown name falls back to 0, the first area, unlike GetArea, which returns -1.
        /// </summary>
        public static int NameToIndex(string name)
        {
            for (int i = 0; i < AreaNames.Length; i++)
            {
                if (AreaNames[i] == name)
                    return i;
            }
            return 0;
        }

        public static int[] GetRawResearchCapabilities(Player p)
        {
            // There are NumAreas + 1 slots, so slot GR collects general-research output alongside
            // the eight areas.
            int[] raw = new int[NumAreas + 1];

            foreach (Colony colony in Colony.ColoniesOf(p))
            {
                // Levels are summed per colony and then scaled by that colony's modifier and
                // rounded once. Example: levels 3 and 4 with modifier 1.5 give 10.5. Math.Round
                // rounds the midpoint to even, so the result is 10.
                int[] colonyRaw = new int[ResearchCapabilities.Length];
                foreach (Facility fi in colony.Facilities)
                {
                    if (fi.Functioning)
                    {
                        for (int i = 0; i < ResearchCapabilities.Length; i++)
                        {
                            int level = fi.CapabilityLevel(ResearchCapabilities[i]);
                            // Levels of zero or below add nothing.
                            if (level > 0)
                                colonyRaw[i] += level;
                        }
                    }
                }
                for (int i = 0; i < ResearchCapabilities.Length; i++)
                    raw[i] += (int)Math.Round(colonyRaw[i] * colony.ResearchModifiers[i]);
            }

            return raw;
        }

        public static float[] AllocateGeneralResearch(Player p, int rp)
        {
            float[] gr_rp = new float[NumAreas];
            float total = 0;
            int tot_areas = 0;
            // Only non-skunkworks areas that have a current item count as active, and only their
            // proportions form the divisor.
            foreach (ResearchArea area in p.Research)
                if (area.Area != SKUNKWORKS && area.CurrentItem != null)
                {
                    total += area.Proportion;
                    tot_areas++;
                }


            // When no area is active, every area's proportion forms the divisor and every
            // non-skunkworks area gets a share. Example: 100 points with six areas at 50 and
            // skunkworks at 0 gives a total of 300, so each area gets 100·50/300 ≈ 16.7.
            if (tot_areas == 0)
            {
                foreach (ResearchArea area in p.Research)
                    total += area.Proportion;
            }

            if (total == 0)
            {
                // With all weights zero, the points are split evenly among the active areas, or
                // over 7 when none is active. Example: 70 points with no active area gives 10 to
                // each non-skunkworks area.
                float div = (tot_areas != 0) ? tot_areas : 7;
                for (int i = 0; i < gr_rp.Length; i++)
                {
                    if (i == SKUNKWORKS)
                        gr_rp[i] = 0;
                    else if (p.Research[i].CurrentItem != null || tot_areas == 0)
                        gr_rp[i] = rp / div;
                    else
                        gr_rp[i] = 0;
                }
            }
            else
            {
                for (int i = 0; i < gr_rp.Length; i++)
                {
                    if (i == SKUNKWORKS)
                        gr_rp[i] = 0;
                    else if (p.Research[i].CurrentItem != null || tot_areas == 0)
                        gr_rp[i] = (rp * p.Research[i].Proportion) / total;
                    else
                        gr_rp[i] = 0;
                }
            }

            return gr_rp;
        }

        public static float[] CalculateFinalReseachPoints(Player p, int[] rawResearch, float[] allocatedResearch)
        {
            float[] final = new float[8];
            for (int j = 0; j < 8; j++)
            {
                // Raw general output in slot GR is not added here; it reaches the areas only
                // through the allocated share.
                float rp = rawResearch[j] + allocatedResearch[j];
                int index1 = -1, index2 = -1;
                index1 = p.Capabilities.CapabilityLevel(ReseachBonuses[j]);
                index2 = p.Capabilities.CapabilityLevel(ReseachPenalties[j]);
                // A level of -1 is treated as absent. The general-research bonus and penalty are
                // consulted only when the area has neither its own bonus nor its own penalty.
                if (index1 == -1 && index2 == -1)
                {
                    index1 = p.Capabilities.CapabilityLevel(ReseachBonuses[GR]);
                    index2 = p.Capabilities.CapabilityLevel(ReseachPenalties[GR]);
                }
                #region cancelout
                // When both are present they offset each other: the larger level loses the smaller
                // plus one. Example: bonus 3 and penalty 1 leave bonus 1 and no penalty. Equal
                // levels cancel completely.
                if (index1 >= 0 && index2 >= 0)
                {
                    if (index1 > index2)
                    {
                        index1 -= (index2 + 1);
                        index2 = -1;
                    }
                    else if (index2 > index1)
                    {
                        index2 -= (index1 + 1);
                        index1 = -1;
                    }
                    else
                        index1 = index2 = -1;
                }
                #endregion
                // Whichever level survives picks the multiplier, and a bonus takes precedence if
                // both somehow remain.
                if (index1 >= 0)
                    rp *= Rules.ResearchBonusModifier(index1);
                else if (index2 >= 0)
                    rp *= Rules.ResearchPenaltyModifier(index2);
                final[j] = rp;
            }

            return final;
        }
        public static void Update(Player p)
        {
            // The order matters: the raw GR output feeds the allocation, and both arrays then feed
            // the modifier step.
            int[] rawResearch = GetRawResearchCapabilities(p);
            float[] allocatedResearch = AllocateGeneralResearch(p, rawResearch[GR]);
            float[] finalResearch = CalculateFinalReseachPoints(p, rawResearch, allocatedResearch);

            for (int i = 0; i < 8; i++)
            {
                ResearchInstance item = p.Research[i].CurrentItem;
                if (item != null)
                {
                    // Points are added before the secret check, so a shelved copy keeps this
                    // turn's progress.
                    item.Points += finalResearch[i];
                    if (item.Points >= item.PointsNeeded)
                        p.AddTechnology(item.Item, Player.InventionRecord.InventionMethod.Invented);
                    else if (item.IsSecret && Array.Exists(p.Research, x => x.CurrentItem != null && x.CurrentItem.Item == item.Item && !(x.CurrentItem == item)))
                    {
                        if (item.Points > 0)
                            p.Research[i].StartedItems.Add(item);
                        p.Research[i].CurrentItem = null;
                    }
                }
            }
        }
        public static void DeleteAllResearch(Player p, TechnologyItem ti)
        {
            // Removes the item from both the current and the started lists in every area, so no
            // progress on it remains.
            for (int i = 0; i < 8; i++)
            {
                ResearchInstance inst = p.Research[i].CurrentItem;
                if (inst != null && inst.Item == ti)
                    p.Research[i].CurrentItem = null;
                p.Research[i].StartedItems.RemoveAll(x => x.Item == ti);
            }
        }

        public static void StartNewSkunkworksItem(Player p, float points)
        {
            // Does nothing when no candidate exists, leaving the current skunkworks item
            // unchanged.
            TechnologyItem ti1 = GetNewSkunkworksItem(p, points);
            if (ti1 == null)
                return;
            p.Research[SKUNKWORKS].SetCurrentItem(ti1);
        }
        public static TechnologyItem GetNewSkunkworksItem(Player p, float points)
        {
            // Zero points would make every ratio below infinite, and the doubling loop would then
            // never find a candidate.
            if (points == 0)
                return null;

            List<TechnologyItem> possible = new List<TechnologyItem>();
            foreach (TechnologyItem ti in TechnologyItem.Items)
            {
                // An item is a candidate if it is not owned, its static requirements are met, some
                // development option has its prerequisites met, and no area is currently
                // researching it.
                if (ti.StaticRequirements.Met(p) && !p.HasTechnology(ti))
                {
                    bool found1 = false;
                    foreach (TechnologyItem.DevelopmentOption option in ti.DevelopmentOptions)
                    {
                        if (option.PrerequisitesMet(p) && !Array.Exists(p.Research, x => x.CurrentItem != null && x.CurrentItem.Item == ti))
                        {
                            found1 = true;
                            break;
                        }
                    }
                    if (found1)
                        possible.Add(ti);
                }
            }
            if (possible.Count == 0)
                return null;

            List<TechnologyItem> selectset = new List<TechnologyItem>();
            // The threshold starts at 25 and doubles until at least one candidate's
            // PointsNeeded/points ratio fits. Example: with 10 points, items needing 200 and 600
            // have ratios 20 and 60, so only the first qualifies at 25. The loop always ends
            // because the candidate list is non-empty.
            for (int i = 25; ; i *= 2)
            {
                selectset.Clear();
                foreach (TechnologyItem ti in possible)
                {
                    float percentage = ti.PointsNeeded(p, SKUNKWORKS) / points;
                    if (percentage <= i)
                        selectset.Add(ti);
                }
                if (selectset.Count >= 1)
                    break;
            }

            // Picks uniformly among the qualifying items using the game's random source.
            int select1 = Armada.NextGameRandom(selectset.Count);
            return selectset[select1];
        }

        public static void Init()
        {
            // Array indices must match the area numbers used everywhere else, with Skunkworks at
            // SKUNKWORKS.
            AreaNames = new string[8];
            AreaNames[0] = "Weapons Research";
            AreaNames[1] = "Shield Research";
            AreaNames[2] = "Hyperspace Research";
            AreaNames[3] = "Construction Research";
            AreaNames[4] = "Information Research";
            AreaNames[5] = "Bio Research";
            AreaNames[6] = "Psychic Research";
            AreaNames[7] = "Skunkworks";

            ResearchCapabilities = new ResearchCapabilityType[9];
            ReseachBonuses = new ResearchCapabilityBonusType[9];
            ReseachPenalties = new ResearchCapabilityBonusType[9];
            for (int i = 0; i < 8; i++)
            {
                // The naming convention used in the following code is crucial:
                // It must exactly match the name of the corresponding Capability defined in XML
                string name = "Research " + AreaNames[i];
                ResearchCapabilities[i] = new ResearchCapabilityType(name, i);
                name = AreaNames[i] + " Bonus";
                ReseachBonuses[i] = new ResearchCapabilityBonusType(name, i, true);
                name = AreaNames[i] + " Penalty";
                ReseachPenalties[i] = new ResearchCapabilityBonusType(name, i, false);
            }
            // manually add for GR
            string nameGR = "Research General";
            // The general entries use their own name pattern rather than the loop's pattern, and
            // they fill the ninth slot, GR.
            ResearchCapabilities[GR] = new ResearchCapabilityType(nameGR, GR);
            nameGR = "General Research Bonus";
            ReseachBonuses[GR] = new ResearchCapabilityBonusType(nameGR, GR, true);
            nameGR = "General Research Penalty";
            ReseachPenalties[GR] = new ResearchCapabilityBonusType(nameGR, GR, false);
        }
        public static int GetArea(string name)
        {
            for (int i = 0; i < 8; i++)
            {
                if (AreaNames[i] == name)
                    return i;
            }
            // Returns -1 for a name that is not an area.
            return -1;
        }

        public static bool IsUnderDevelopment(TechnologyItem ti, Player p)
        {
            // Only current items count; an item shelved in StartedItems is not reported as under
            // development.
            foreach (ResearchArea area in p.Research)
            {
                if (area.CurrentItem != null && area.CurrentItem.Item == ti)
                    return true;
            }
            return false;
        }
        #endregion

        #region "Custom Capability Classes"
        /// <summary>
        /// A facility capability whose level adds raw research output to the area recorded in Area.
        /// </summary>
        public class ResearchCapabilityType : CapabilityType
        {
            public ResearchCapabilityType(string name, int area)
                : base(name, SuitableFor.Facility, 99, null)
            {
                this.Area = area;
            }

            public int Area
            {
                get;
                private set;
            }
        }
        /// <summary>
        /// A race-and-player capability whose level selects a bonus or a penalty multiplier.
        /// IsBonus tells the two apart, and Area is the slot it applies to.
        /// </summary>
        [Serializable]
        public class ResearchCapabilityBonusType : CapabilityType
        {
            public ResearchCapabilityBonusType(string name, int area, bool bonus)
                : base(name, SuitableFor.RaceAndPlayer, 99, null)
            {
                this.Area = area;
                this.IsBonus = bonus;
            }

            public int Area
            {
                get;
                private set;
            }
            public bool IsBonus
            {
                get;
                private set;
            }
        }
        #endregion
    }
}

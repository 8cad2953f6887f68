/*
 * Tracks the points gathered toward one technology item in one area, against the total needed.
 */
using System;

namespace Armada2526.CoreTypes
{
    [Serializable()]
    class ResearchInstance
    {
        public ResearchInstance(TechnologyItem ti, float needed, int area)
        {
            Item = ti;
            Area = area;
            PointsNeeded = needed;
        }

        public float PointsNeeded { get; private set; }
        public float Points { get; set; }
        public TechnologyItem Item { get; set; }
        public int Area { get; private set; }
        
        public bool IsSecret
        {
            // True only in area 7 while at most half done. With 100 points needed, 50 points gives
            // true and 51 gives false.
            get { return Area == 7 && Points <= PointsNeeded / 2.0f; }
        }
    }
}

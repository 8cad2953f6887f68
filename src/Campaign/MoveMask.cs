using System;
using System.Collections.Generic;
using System.Drawing;
using Armada2526.CoreTypes;
using Armada2526.CoreGame;

namespace Armada2526.Campaign
{
    /// <summary>
    /// Marks the hex cells a fleet may move to. It keeps one linked list of disjoint, sorted
    /// x-intervals per row, each interval tagged with an area number.
    /// </summary>
    [Serializable]
    class MoveMask
    {
        /// <summary>
        /// Bounding boxes of reachable regions. Regions that touch are merged, so the tags can be
        /// sparse.
        /// </summary>
        public List<Area> Areas { get; private set; }

        public MoveMask(StarMap sm)
        {
            width = sm.Width;
            height = sm.Height;
            lines = new LineMaskSegment[height];
            Areas = new List<Area>();
        }

        // produces a new mask, a star centered with "max" cells in range
        public void Update(SPos start, int range)
        {
            // Clipped to the map, so the bounding box never extends off-grid.
            int minY = Math.Max(0, start.Y - range);
            int maxY = Math.Min(height - 1, start.Y + range);
            int minX = Math.Max(0, start.X - range);
            int maxX = Math.Min(width - 1, start.X + range);
            
            ushort area = nextArea;
            
            Rectangle bounds = new Rectangle(minX, minY, maxX + 1 - minX, maxY + 1 - minY);

            Areas.Add(new Area(bounds, area));
            nextArea++;

            for (int y = minY; y <= maxY; y++)
            {
                // Note: as the grid is hex-arranged, we need a symmetrical distribution for the move
                // it also starts with 1 as range one should still include the neighbours right to left ...
                int w = range - ((Math.Abs(y - start.Y) + 1) / 2);

                int l = start.X - w;
                int r = start.X + w;

                // ... which breaks the symmetry for every other line,
                // this of course centeres once in range 1 on the left side, once in range
                // 4 on the right etc.
                if ((start.Y & 1) != (y & 1))
                {
                    // Rows of the other parity are offset by half a cell, so the extra cell goes
                    // left on odd rows and right on even rows.
                    if ((y & 1) == 1)
                        l--;
                    else
                        r++;
                }

                // whoops, off-grid ?
                if (l < 0) l = 0;
                if (r >= width) r = width - 1;

                // finally add the linesegment

                AddSegment(y, l, r, ref area);
            }

            // in case the lines earlier or later in the map are adjacent merge
            // both areas together. Note that this does not really remove an area
            // from the list but only has the area tags
            MergeAreasOnAdjacentLine(minY, -1);
            MergeAreasOnAdjacentLine(maxY, 1);
        }

        public bool Allowed(SPos pos)
        {
            // The position must lie on the map, since there is no bounds check on Y.
            LineMaskSegment ls = lines[pos.Y];
            if (ls == null)
            {
                return false;
            }

            do
            {
                if (pos.X >= ls.start && pos.X <= ls.end)
                {
                    return true;
                }
                ls = ls.next;
            } while (ls != null);

            return false;
        }

        // Version for "weak" map
        // Same as above, except for computed index
        public bool Allowed(int index)
        {
            // A row-major index. For example, index 25 on a width of 10 is (5, 2).
            SPos pos = new SPos(index % width, index / width);
            return Allowed(pos);
        }

        public int GetMoveArea(SPos pos)
        {
            LineMaskSegment ls = lines[pos.Y];
            if (ls == null)
            {
                // -1 means not reachable. Otherwise the result is the segment's area tag.
                return -1;
            }

            do
            {
                if (pos.X >= ls.start && pos.X <= ls.end)
                {
                    return ls.area;
                }
                ls = ls.next;
            } while (ls != null);

            return -1;

        }

        public void Clear()
        {
            for (int i = 0; i < height; ++i)
            {
                lines[i] = null;
            }
            // Restarting tags at 0 keeps them in step with the new, empty Areas list.
            nextArea = 0;
            Areas = new List<Area>();
        }

        // Activate all possible moves (i.e. all squares of the map).
        // Useful for a computer players perspective to know about all possible targets for moves...
        internal void AllowAllSquares()
        {
            for (int y = 0; y < height; ++y)
            {
                // The end is width, one past the last column, which is inclusive elsewhere. All
                // rows get tag 0, and the next Update starts at 1.
                LineMaskSegment seg = new LineMaskSegment(0, width, 0);
                lines[y] = seg;
            }
            nextArea = 1;
            Areas = new List<Area>();

            Rectangle r = new Rectangle(0, 0, width, height);
            Areas.Add(new Area(r, 0));
        }

        public IEnumerable<Colony> ColoniesInRange()
        {
            for (int y = 0; y < height; y++)
            {
                LineMaskSegment ls = lines[y];
                if (ls != null)
                {
                    // yield colonies in square and go to next square
                    Rectangle r = new Rectangle(ls.start, y, ls.end + 1 - ls.start, 1);
                    foreach (Colony col in Colony.ColoniesInRectangle(r))
                    {
                        yield return col;
                    }
                    LineMaskSegment lnk = ls.next;
                    while (lnk != null)
                    {
                        // yield colonies in square and go to next square
                        r = new Rectangle(lnk.start, y, lnk.end + 1 - lnk.start, 1);
                        foreach (Colony col in Colony.ColoniesInRectangle(r))
                        {
                            yield return col;
                        }
                        lnk = lnk.next;
                    }
                }
            }
        }


        #region private aspects of the class

        private int width;
        private int height;

        [Serializable]
        sealed class LineMaskSegment
        {
            public LineMaskSegment next;
            public short start;
            public short end;
            public ushort area;

            /// <summary>
            /// The coordinates are stored as short, so the map width must fit in 16 bits.
            /// </summary>
            public LineMaskSegment(int xl, int xr, ushort a)
            {
                start = (short)xl;
                end = (short)xr;
                area = a;
            }


            // when we find it more senseable to stuff a line "in between" a
            // number of currently defined ones, we move all currently following
            // segments one up by doing the following

            public LineMaskSegment(LineMaskSegment n)
            {
                next = n.next;
                start = n.start;
                end = n.start;
                area = n.area;
            }
        }

        // These are the areas of cells in the mask that can be
        // reached by the various moves of the ship who had this
        // mask at the beginning of its movement, each with its
        // bounding rectangle and area tag number.
        [Serializable]
        public class Area
        {
            public Area(Rectangle r, int n)
            {
                bounds = r;
                tag = n;
            }
            public Rectangle bounds;
            public int tag;
        }

        ushort nextArea;
        LineMaskSegment[] lines;


        // put a given couple of x coords into their places in a given line of
        // positions of the grid. Also, if an area tag
        // is specified, check if the passed-in area tag is the current area tag
        // OR if the area tag was incremented for some reason; both
        // checks are needed. Merge any areas indicated as a result, and when
        // we are done, record in the incoming area tag the current area tag.
        private void AddSegment(int y, int xl, int xr, ref ushort area)
        {
            if (lines[y] == null)
            {
                lines[y] = new LineMaskSegment(xl, xr, area);
                return;
            }
            // The +1 makes touching intervals merge: [3,4] followed by [5,6] becomes [3,6] rather
            // than two segments.
            if (lines[y].start > (xr + 1))
            {
                LineMaskSegment tmp = new LineMaskSegment(xl, xr, area);
                tmp.next = lines[y];
                lines[y] = tmp;
                return;
            }
            if (lines[y].end + 1 < xl)
            {
                // we have to search for where to insert...
                LineMaskSegment ls = lines[y];

                while (true)
                {

                    LineMaskSegment tn = ls.next;
                    if (tn == null)
                    {
                        ls.next = new LineMaskSegment(xl, xr, area);
                        return;
                    }
                    if (tn.start > (xr + 1))
                    {
                        LineMaskSegment tmp = new LineMaskSegment(xl, xr, area);
                        tmp.next = tn;
                        ls.next = tmp;
                        return;
                    }
                    if (xl > tn.end + 1)
                    {
                        ls = tn;
                        continue;
                    }
                    // The new interval overlaps or touches tn, so tn is widened instead of a new
                    // segment being inserted.
                    MergeSegments(tn, y, xl, xr, ref area);
                    return;

                }
            }

            MergeSegments(lines[y], y, xl, xr, ref area);
            
        }

        // given an xl and xr, make sure area from xl to xr is included
        private void MergeSegments(LineMaskSegment lms, int y, int xl, int xr, ref ushort area)
        {

            // if (start,end) are an enclosing interval in segment wrt to (xl,xr), in other words
            // start <= xl and end >= xr, then nothing further needs be done. So we check for the
            // opposite to determine if expansion in either direction is necessary

            if (xl < lms.start)
            {
                lms.start = (short)xl;
            }
            if (xr > lms.end)
            {
                lms.end = (short)xr;
            }
            // update the areas currently stored in the map positions and merge two previously
            // unrelated areas into one single area...
            if (lms.area < area)
            {
                MergeAreas(lms.area, area);
                area = lms.area;
            }
            else if (area < lms.area)
            {
                MergeAreas(area, lms.area);
            }

            if (lms.next != null)
            {
                // Should grow into the next segment, well we already know that it starts after
                // (xl,xr) passed in, so here only xr must possible be grown "accross"
                if ((lms.end + 1) >= lms.next.start)
                {
                    // remember the area from the segment we're dealing with right now
                    area = lms.next.area;
                    // before gobbling it up!'
                    int temp = lms.next.end;
                    lms.next = lms.next.next;
                    MergeSegments(lms, y, lms.start, temp, ref area);
                }
            }
        }

        // deal with one area absorbing another one
        // put 'from' into 'into' area
        private void MergeAreas(ushort into, ushort from)
        {

            // Merge the marked areas, and record the resulting area
            // number in the currently operative area tag.
           
            for (int idx = 0; idx < height; idx++)
            {
                for (LineMaskSegment lms = lines[idx]; lms != null; lms = lms.next)
                {
                    if (lms.area == from)
                        lms.area = into;
                }
            }
            // The whole map is scanned for every merge, so cost grows with rows × segments.
            Area theArea = Areas.Find(x => x.tag == into);
            Area otherArea = Areas.Find(x => x.tag == from);
            if (otherArea != null)
            {
                // Assumes the surviving tag still has an Area entry. The union keeps the bounding
                // box covering both regions.
                Rectangle br = Rectangle.Union(theArea.bounds, otherArea.bounds);
                theArea.bounds = br;


                // remove the by now unused area
                Areas.Remove(otherArea);
            }
        }

        // merges two areas into one (the smaller one being overwritten by the other) if some
        // segment on the lines indicated (relative to 'y') +1/-1 of offset are bordering
        private void MergeAreasOnAdjacentLine(int y, int offset)
        {
            // should not do that on first or last line
            if ((y + offset < 0) || (y + offset >= height))
            {
                return;
            }
            
            // we have to fiddle a bit here, as we can move one segment to the left but another to the right
            LineMaskSegment lms1 = lines[y];
            LineMaskSegment lms2 = lines[y + offset];
            if (lms1 == null || lms2 == null)
            {
                return;
            }

            // this is needed for even lines as their segments all seem to be shifted
            // one place to the right
            short il = 0, ir = 0;

            // Hex offset: on even rows the neighbour row's segments reach one cell further left,
            // and on odd rows one further right.
            if (Cydato.Utils.IsEven(y))
            {
                il = -1;
            }
            else
            {
                ir = 1;
            }
            do
            {
                lms2 = lines[y + offset];
                do
                {
                    // not much to do if both belong to the same area,
                    // but if not, merge those
                    if (lms1.area != lms2.area)
                    {
                        // Not much to do unless, the segments touch
                        if (lms2.end >= lms1.start+il && lms2.start <= lms1.end+ir)
                        {
                            if (lms1.area < lms2.area)
                            {
                                MergeAreas(lms1.area, lms2.area);
                            }
                            else
                            {
                                MergeAreas(lms2.area, lms1.area);
                            }
                        }
                    }
                    lms2 = lms2.next;
                } while (lms2 != null);
                lms1 = lms1.next;
            } while (lms1 != null);
        }
        #endregion

    } // class MoveMask
} // Armada2526.Campaign

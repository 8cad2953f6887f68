using System;
using System.Collections.Generic;
using System.Drawing;
using Armada2526.D3DGraphics;
using Armada2526.Campaign;
using Cydato;
using Armada2526.CoreTypes;
using Armada2526.CoreGame;
using SlimDX;

namespace Armada2526.CampaignUI
{
    /// <summary>
    /// Draws one trade route as line segments with item markers moving along them. Each segment
    /// covers a span of "time" on the route, and markers move forward in that time unit.
    /// </summary>
    class TradeRouteVisualizer
    {
        public readonly TradeRoute Route;
        bool secondRoute;
        int startColor;
        int endColor;

        /// <summary>
        /// One piece of the route line. startTime and endTime are positions along the route in move
        /// units, and the pixel fields map that span to the screen.
        /// </summary>
        class Segment
        {
            public SPos start;
            public SPos end;
            public float startTime;
            public float endTime;
            public Point pixelStart;
            public Point pixelEnd;
            public float xScale;
            public float yScale;
            public Segment(SPos start, SPos end, float startTime)
            {
                this.start = start;
                this.end = end;
                this.startTime = startTime;
                // CreateSegments overwrites endTime whenever a segment spans more than one step.
                endTime = startTime + 1.0f; // one move distance is one unit time
            }

            /// <summary>
            /// Straight-line interpolation, e.g. startTime 2, p 2.5, pixelStart.X 100, xScale 40
            /// gives X 120. p is not clamped, so values outside the span extrapolate past the ends.
            /// </summary>
            internal Point TToPos(float p)
            {
                float amount = (p - startTime);
                float x = (float)pixelStart.X + amount * xScale;
                float y = (float)pixelStart.Y + amount * yScale;
                return new Point((int)x, (int)y);
            }

            /// <summary>
            /// Must run after pixelStart and pixelEnd are set. Those are only known once
            /// SetRenderItemsAbsolute has run, so until then TToPos works from zeroed pixels and
            /// returns (0,0). A zero-length span divides by zero and gives infinite or NaN scales.
            /// </summary>
            internal void SetScalars()
            {
                float tDiff = endTime - startTime;
                float posDiff = pixelEnd.X - pixelStart.X;
                xScale = posDiff / tDiff;
                posDiff = pixelEnd.Y - pixelStart.Y;
                yScale = posDiff / tDiff;
            }
        }

        List<Segment> segments = new List<Segment>();

        class TradeMarker
        {
            public TextureElement te;
            public float t; // paramatric value for position along route
            public Point pos;
            public Segment currentSegment;
            public TradeMarker(TextureElement te, float t, Segment startSeg)
            {
                // The position is computed before the first render, while the segment's scales may
                // still be zero.
                pos = startSeg.TToPos(t);
                this.t = t;
                this.te = te;
                currentSegment = startSeg;
            }
        }

        List<TradeMarker> markers = new List<TradeMarker>();

        public TradeRouteVisualizer(TradeRoute tr, bool offsetLine)
        {
            Route = tr;
            secondRoute = offsetLine;
            if (tr.Path == null)
            {
                tr.UpdatePath();
            }

            // The colour depends on whether anything is traded at construction time. It is not
            // refreshed later.
            bool moneyFlow = tr.CurrentTrade.Count > 0;
            if (tr.Domestic)
            {
                // yellow line. Brighter if presently some trade flows
                if (moneyFlow)
                {
                    startColor = Color.FromArgb(48, 255, 200, 0).ToArgb();
                } else
                {
                    startColor = Color.FromArgb(24, 255, 255, 255).ToArgb();
                }
            } else
            {
                if (moneyFlow)
                {
                    startColor = Color.FromArgb(72, 0, 255, 64).ToArgb();
                } else
                {
                    startColor = Color.FromArgb(24, 255, 255, 255).ToArgb();
                }
            }
            // Start and end colours are the same, so the line has no gradient.
            endColor = startColor;
            // Segments must exist before markers, because CreateTradeMarkers reads their times.
            CreateSegments();
            CreateTradeMarkers();
        }
        
        /// <summary>
        /// Rebuilds the line effects in world pixels and refreshes each segment's pixel mapping.
        /// Call this before UpdateMarkers or RenderTradeMarkers so the markers use current
        /// coordinates.
        /// </summary>
        public void SetRenderItemsAbsolute(StarMapViewerDX viewer, VisualEffectRenderer renderer, Point offsetSource, Point offsetEnd, Point offsetMiddle)
        {
            Point lateralOffset = Point.Empty;
            if (secondRoute)
            {
                // to show 2 existing routes side by side, use a lateral offset of a few pixels
                // and draw one of the lines perpendicular rather than parallel to the source and destination wps
                int diffX = Route.SourceSquare.X - Route.Destination.Pos.X;
                int diffY = Route.SourceSquare.Y - Route.Destination.Pos.Y;

                // A tie between diffX and diffY counts as vertical, so the offset goes along X.
                if (Math.Abs(diffX) > Math.Abs(diffY))
                {
                    // mainly horizontal route, so perpendicular line should be vertical
                    lateralOffset.Y = 4;
                } else
                {
                    lateralOffset.X = 4;
                }
            }
            for (int i=0; i<segments.Count; i++)
            {
                Segment seg = segments[i];
                Point pixStart = viewer.SquareToWorld(seg.start);
                Point pixEnd = viewer.SquareToWorld(seg.end);
                // Only the ends that touch the route's source or destination get their special
                // offsets. Every interior end uses offsetMiddle, so consecutive segments meet at
                // the same pixel.
                if (seg.start == Route.SourceSquare)
                {
                    pixStart.Offset(offsetSource);
                } else
                {
                    pixStart.Offset(offsetMiddle);
                }
                if (seg.end == Route.Destination.Pos)
                {
                    pixEnd.Offset(offsetEnd);
                } else
                {
                    pixEnd.Offset(offsetMiddle);
                }

                pixStart.Offset(lateralOffset);
                pixEnd.Offset(lateralOffset);

                Vector3 start = new Vector3((float)pixStart.X, (float)pixStart.Y, 0.0f);
                Vector3 end = new Vector3((float)pixEnd.X, (float)pixEnd.Y, 0.0f);

                VESimpleLine line = new VESimpleLine(start, end, startColor, endColor);
                renderer.Add(line);
                seg.pixelStart = pixStart;
                seg.pixelEnd = pixEnd;
                seg.SetScalars();
            }
        }

        public void RenderTradeMarkers(VisualEffectRenderer renderer, int sz, Rectangle clipRect)
        {
            Size te_sz = new Size(sz,sz);
            int hsz = sz / 2;
            foreach (TradeMarker tm in markers)
            {
                // The marker's centre point is tested against clipRect, so a marker near the edge
                // can be drawn partly outside it.
                if (clipRect.Contains(tm.pos))
                {
                    Rectangle drawRect = new Rectangle(tm.pos, te_sz);
                    drawRect.X -= hsz;
                    drawRect.Y -= hsz;
                    TextureElementVE teVE = new TextureElementVE(tm.te, drawRect, 0);
                    renderer.Add(teVE);
                }
            }
        }
        
        public void UpdateMarkers()
        {
            foreach (TradeMarker tm in markers)
            {
                // At 0.02 per call, a marker takes 50 updates to cross one move unit.
                tm.t += 0.02f; // animation speed
                // A marker advances at most one segment per call. This holds while every segment
                // is longer than the 0.02 step.
                if (tm.t > tm.currentSegment.endTime)
                {
                    // pass on to next segment
                    int segidx = segments.IndexOf(tm.currentSegment);
                    segidx++;
                    if (segidx >= segments.Count)
                    {
                        // back to the start
                        tm.t -= tm.currentSegment.endTime;
                        tm.currentSegment = segments[0];
                    }
                    else
                    {
                        // onto the next segment
                        tm.currentSegment = segments[segidx];
                    }
                }
                tm.pos = tm.currentSegment.TToPos(tm.t);
            }
        }

        /// <summary>
        /// Tests whether a world point lies within about 3 pixels of any segment. The bounding box
        /// is checked first to skip the distance calculation.
        /// </summary>
        public bool WPTriggersToolTip(Point wp)
        {
            foreach (Segment seg in segments)
            {
                int minx, maxx, miny, maxy;
                if (seg.pixelStart.X < seg.pixelEnd.X)
                {
                    minx = seg.pixelStart.X - 3;
                    maxx = seg.pixelEnd.X + 3;
                } else
                {
                    minx = seg.pixelEnd.X - 3;
                    maxx = seg.pixelStart.X + 3;
                }
                if (wp.X >= minx && wp.X <= maxx)
                {
                    if (seg.pixelStart.Y < seg.pixelEnd.Y)
                    {
                        miny = seg.pixelStart.Y - 3;
                        maxy = seg.pixelEnd.Y + 3;
                    }
                    else
                    {
                        miny = seg.pixelEnd.Y - 3;
                        maxy = seg.pixelStart.Y + 3;
                    }

                    if (wp.Y >= miny && wp.Y <= maxy)
                    {
                        // check miss distance
                        Vector2 p = new Vector2((float)(wp.X - seg.pixelStart.X), (float)(wp.Y - seg.pixelStart.Y));
                        Vector2 s = new Vector2((float)(seg.pixelEnd.X - seg.pixelStart.X), (float)(seg.pixelEnd.Y - seg.pixelStart.Y));
                        float dp = Vector2.Dot(p, s);
                        // This is the squared length of p projected onto the segment, so p² minus
                        // it is the squared perpendicular distance. For example, p=(3,4) against
                        // s=(10,0): 25-9 gives 16, so the distance is 4 and it misses the 3-pixel
                        // limit of 9 squared. A zero-length segment makes s.LengthSquared() 0 and
                        // the result NaN, which fails the test.
                        float lensq = dp * dp / s.LengthSquared();
                        float missDistSq = p.LengthSquared() - lensq;
                        if (missDistSq < 9.0f)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        // Divides the trade route into 1 unit movements to help visualise real
        // movement speeds and the delays when using S/M move pods
        private void CreateSegments()
        {
            // A route with no path produces no segments, and CreateTradeMarkers then adds no
            // markers.
            MovePath mp = Route.Path;
            if (mp == null) return;

            Segment curSegment = null;
            SPos pos = Route.SourceSquare;
            float seqLen = 0;
            int i = 0;
            float curTime = 0f;
            float curSegStartTime = 0f;
            while (i < mp.Steps.Count)
            {
                // GetPath consumes steps from i, so the loop ends once every step has been read.
                List<SPos> path = mp.GetPath(1.0f, ref i, ref pos, ref seqLen);
                int j, lj = 0;
                for (j=1; j<path.Count; j++)
                {
                    // A jump between non-adjacent squares ends the current run of steps and starts
                    // a new segment. curTime still counts that jump as one unit of time.
                    if (!path[j].IsAdjacent(path[j-1]))
                    {
                        if (j > 1)
                        {
                            // create a segment to this pos.
                            Segment seg = new Segment(path[lj], path[j - 1], curSegStartTime);
                            seg.endTime = curTime;
                            segments.Add(seg);
                        }
                        // remember we'll need a new "current segment" when we have 
                        // another segment to add.
                        curSegment = null;
                        curSegStartTime = curTime;
                        lj = j;
                    }
                    curTime += 1.0f;
                }
                // append segment for the remainder of the path if any
                if (lj < path.Count - 1)
                {
                    // might be able to skip commiting the current segment if we can stretch it
                    // out into a direct line segment to the end of this path if it's possible to
                    // go there with a straight route
                    if (curSegment != null && CanStraightLine(curSegment.start, path[j - 1]))
                    {
                        curSegment.end = path[j - 1];
                        curSegment.endTime = curTime;
                        // could just stick them together, but might have a weird concertina artifact
                        // if we do that. Anyway, the interval of 1 move is just for visual purposes
                        // to represent movepod speeds etc. Straight lines can be super long
                        // and just as the amount of stuff to draw could be large enough to noticeably
                        // drag the frame rate down.
                    } else
                    {
                        curSegment = new Segment(path[lj], path[j - 1], curSegStartTime);
                        curSegment.endTime = curTime;
                        segments.Add(curSegment);
                    }
                    // A segment added inside the loop is not assigned to curSegment, so only the
                    // tail segment of a path can later be stretched.
                    curSegStartTime = curTime;
                }
            }
        }

        /// <summary>
        /// Walks a DDA line from p1 towards p2 and fails on any dusty square except the
        /// destination. p1 itself is not checked. If p1 equals p2, the step count is 0 and the
        /// result is true.
        /// </summary>
        private bool CanStraightLine(SPos p1, SPos p2)
        {
            // algorithm uses floats
            int dx = p2.X - p1.X;
            int dy = p2.Y - p1.Y;
            float incx, incy;
            int steps;
            if (Math.Abs(dx) > Math.Abs(dy))
            {
                steps = Math.Abs(dx);
                incx = (dx > 0) ? 1 : -1;
                // Along the longer axis the step is exactly ±1, and along the other it is a
                // fraction. The (int) cast truncates toward zero.
                incy = ((float)dy / (float)steps);
            } else
            {
                steps = Math.Abs(dy);
                incy = ((dy > 0) ? 1 : -1);
                incx = ((float)dx / (float)steps);
            }
            float x = p1.X;
            float y = p1.Y;
            for (int i=0;i<steps;i++)
            {
                x += incx;
                y += incy;
                SPos checkPos = new SPos((int)x,(int)y);
                if (Game.sMap.GetDustLevel(checkPos) != StarMap.DustLevel.None && checkPos != Route.Destination.Pos)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the pixel position at route time p. Past the end it uses the last segment's
        /// pixelEnd. With no segments this throws.
        /// </summary>
        private Point ParamatricPosToPoint(float p)
        {
            foreach (Segment seg in segments)
            {
                if (p < seg.endTime)
                {
                    return seg.TToPos(p);
                }
            }
            // went off the end
            return segments[segments.Count-1].pixelEnd;
        }

        // Spaces markers along the route, picking the traded items in proportion to their value
        private void CreateTradeMarkers()
        {
            markers.Clear();
            if (segments.Count == 0) return;

            // The route length in move units is the last segment's endTime.
            float pathLength = segments[segments.Count - 1].endTime;
            float tradeValue = 0f;
            foreach (TradeRoute.ItemRecord ir in Route.CurrentTrade)
            {
                tradeValue += ir.TradeValue + ir.CustomsValue;
                // assume that all items are visualised. Not entirely true of resources like
                // minerals, but it's complicated to work out what's what and doesn't
                // affect the end result.
            }
            // no. markers is pathLength * tradeValue / 200
            // << short routes should look placid no matter what
            // >> busy routes should have lots of activity. But this doesn't quite work
            // because tradeValue is 10 times bigger than it seems like it should be (buying
            // price for 200mins is 2000cr)
            if (tradeValue == 0f) return;
            {
                // For example, a value of 300 gives spaceMod 1.5, so a 10-unit route gets 15
                // markers. The cap of 2 limits busy routes to two markers per unit.
                float spaceMod = tradeValue / 200f; // trading value of 200 equivalent to 1 during 1 unit of
                // of path length (to reduce clutter on short hauls). Larger values - more spacing
                if (spaceMod > 2.0f) spaceMod = 2.0f;
                int numDashes = (int)(pathLength * spaceMod);
                // Routes with very low value or very short length still show one marker.
                if (numDashes < 1) numDashes = 1; // safety

                float spacing = (float)pathLength / numDashes;
                int nPacates = Route.CurrentTrade.Count;
                int[] itCounts = new int[nPacates];
                // Seeding the counts with each item's own value keeps the first picks from all
                // landing on index 0.
                for (int j = 0; j < nPacates; j++)
                {
                    // initially count them so that they don't align too much
                    itCounts[j] = Route.CurrentTrade[j].TradeValue + Route.CurrentTrade[j].CustomsValue;
                }

                float t = 0;
                int i;
                {
                    for (i = 0; i < numDashes; i++)
                    {
                        int maxCount = 0;
                        // If every item's value is 0 or negative, maxIdx stays -1 and the indexing
                        // below throws. Only the combined total being nonzero is checked earlier.
                        int maxIdx = -1;
                        for (int j = 0; j < nPacates; j++)
                        {
                            // Each item is chosen in proportion to its value. The highest
                            // accumulated count wins and is then reset to 0.
                            itCounts[j] += Route.CurrentTrade[j].TradeValue + Route.CurrentTrade[j].CustomsValue;
                            if (itCounts[j] > maxCount)
                            {
                                maxCount = itCounts[j];
                                maxIdx = j;
                            }
                        }
                        TradeRoute.ItemRecord ir = Route.CurrentTrade[maxIdx];
                        // reset count for this pacate to 0
                        itCounts[maxIdx] = 0;

                        Trade.TradeItem g = ir.Item;
                        Segment startSeg = null;
                        foreach (Segment seg in segments)
                        {
                            // The first matching segment wins, so a t exactly on a boundary
                            // belongs to the earlier segment. If rounding carries t past the last
                            // endTime, startSeg stays null.
                            if (seg.startTime <= t && t <= seg.endTime)
                            {
                                startSeg = seg;
                                break;
                            }
                        }
                        TradeMarker tm = new TradeMarker(g.TE, t, startSeg);
                        markers.Add(tm);
                        t += spacing;
                    }
                }
            }
        }
    }
}

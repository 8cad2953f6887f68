using System;
using System.Collections.Generic;
using System.Linq;
using SlimDX;
using System.Drawing;

namespace Armada2526.Battle {
    /// <summary>
    /// Spatial index over a 100 x 100 grid of 1000-unit cells. An object is listed in every cell
    /// its bounding square touches, so one object can show up in several cells' lists.
    /// </summary>
    class CollisionGrid {
        /// <summary>
        /// Inclusive range of cell indices, each clamped to 0..99, that a shape covers.
        /// </summary>
        private struct Limits {
            public int left;
            public int right;
            public int top;
            public int bottom;

            /// <summary>
            /// Cells covered by the square of side 2*radius centred on pos. Coordinates are divided
            /// by 1000, truncated toward zero, then shifted by 50. Example: X=2500 gives cell 52
            /// and X=-2500 gives cell 48. Because of the truncation, every X in (-1000, 1000) falls
            /// in cell 50.
            /// </summary>
            public Limits(Vector3 pos, float radius) {
                left = (int)((pos.X - radius) / gridCellSize);
                left += 50;
                // Clamping puts anything beyond about +/-50000 units into the edge cells instead
                // of indexing outside the array.
                if (left < 0) left = 0;
                if (left > 99) left = 99;

                right = (int)((pos.X + radius) / gridCellSize);
                right += 50;
                if (right < 0) right = 0;
                if (right > 99) right = 99;

                top = (int)((pos.Y - radius) / gridCellSize);
                top += 50;
                if (top < 0) top = 0;
                if (top > 99) top = 99;

                bottom = (int)((pos.Y + radius) / gridCellSize);
                bottom += 50;
                if (bottom < 0) bottom = 0;
                if (bottom > 99) bottom = 99;
            }

            /// <summary>
            /// Bounding range of the four corners' cells. The box is the min/max of the corners, so
            /// the corners may be given in any order.
            /// </summary>
            public Limits(Vector2 v1, Vector2 v2, Vector2 v3, Vector2 v4) {
                Point p1 = GetGridSquare(v1);
                Point p2 = GetGridSquare(v2);
                Point p3 = GetGridSquare(v3);
                Point p4 = GetGridSquare(v4);

                left = right = p1.X;
                top = bottom = p1.Y;

                left = Math.Min(p1.X, Math.Min(p2.X, Math.Min(p3.X, p4.X)));
                top = Math.Min(p1.Y, Math.Min(p2.Y, Math.Min(p3.Y, p4.Y)));
                right = Math.Max(p1.X, Math.Max(p2.X, Math.Max(p3.X, p4.X)));
                bottom = Math.Max(p1.Y, Math.Max(p2.Y, Math.Max(p3.Y, p4.Y)));
            }

            /// <summary>
            /// Uses the same mapping as the radius constructor, so cells from either method line
            /// up.
            /// </summary>
            public static Point GetGridSquare(Vector2 v) {
                int x = (int)(v.X / gridCellSize);
                x += 50;
                if (x < 0) x = 0;
                if (x > 99) x = 99;

                int y = (int)(v.Y / gridCellSize);
                y += 50;
                if (y < 0) y = 0;
                if (y > 99) y = 99;

                return new Point(x, y);
            }
        }

        private const int gridWidth = 100;
        private const int gridHeight = 100;
        private const int gridCellSize = 1000;

        /// <summary>
        /// One list per cell. Each list is created in the constructor, so no cell is ever null.
        /// </summary>
        LinkedList<MilitaryObject>[,] mGrid = new LinkedList<MilitaryObject>[gridWidth, gridHeight];

        public CollisionGrid() {
            for (int i = 0; i < gridWidth; i++) {
                for (int j = 0; j < gridHeight; j++) {
                    mGrid[i, j] = new LinkedList<MilitaryObject>();
                }
            }
        }

        /// <summary>
        /// The caller must later pass the same pos and radius to RemoveObject or MoveObject.
        /// Otherwise the covered range differs and some cells keep a stale entry.
        /// </summary>
        public void AddObject(MilitaryObject obj, Vector3 pos, float radius) {
            Limits l = new Limits(pos, radius);

            // this will cover the 3x3 grid if not out of bounds.
            for (int x = l.left; x <= l.right; x++) {
                for (int y = l.top; y <= l.bottom; y++) {
                    mGrid[x, y].AddFirst(obj);
                }
            }
        }

        /// <summary>
        /// List Remove drops only the first match in each cell, so each cell must hold at most one
        /// entry for obj.
        /// </summary>
        public void RemoveObject(MilitaryObject obj, Vector3 pos, float radius) {
            Limits l = new Limits(pos, radius);

            // this will cover the 3x3 grid if not out of bounds.
            for (int x = l.left; x <= l.right; x++) {
                for (int y = l.top; y <= l.bottom; y++) {
                    mGrid[x, y].Remove(obj);
                }
            }
        }

        /// <summary>
        /// Removal uses the old range and adding uses the new one, so removing before adding keeps
        /// one entry per cell.
        /// </summary>
        public void MoveObject(MilitaryObject obj, Vector3 oldPos, Vector3 newPos, float radius) {
            Limits oldLimits = new Limits(oldPos, radius);
            Limits newLimits = new Limits(newPos, radius);

            // The same cell range means the lists already hold obj, so nothing moves.
            if (oldLimits.left == newLimits.left &&
                oldLimits.right == newLimits.right && 
                oldLimits.top == newLimits.top &&
                oldLimits.bottom == newLimits.bottom) {
                // no change in grid location, 
                return; // nothing to see here, just pass on
            }

            RemoveObject(obj, oldPos, radius);
            AddObject(obj, newPos, radius);
        }

        /// <summary>
        /// Walks cell by cell along the 2D line from start to end and collects each cell's objects.
        /// Z is ignored.
        /// </summary>
        public List<MilitaryObject> GetItemsInSquares(Vector3 start, Vector3 end) {
            // A fresh tag per query lets an object listed in several cells be added only once, by
            // comparing obj.SearchTag.
            searchTag++;
            float dx = end.X - start.X;
            float dy = end.Y - start.Y;

            if (dx == 0) { // line is vertical.
                return GetItemsInSquaresV(start, end);
            }

            // This is the Y change per unit of X. The direction signs are applied separately
            // through dirX and dirY.
            float slope = Math.Abs(dy / dx);

            int dirX = (start.X < end.X) ? 1 : -1;
            int dirY = (start.Y < end.Y) ? 1 : -1;

            PointF pt = new PointF(start.X, start.Y);
            Point sq = GetGridPoint(pt);
            Point end_sq = GetGridPoint(new PointF(end.X, end.Y));
            Point oldGrid = sq;
            List<MilitaryObject> objsFound = new List<MilitaryObject>();

            // add everything in the start square
            foreach (MilitaryObject obj in mGrid[sq.X, sq.Y]) {
                objsFound.Add(obj);
                obj.SearchTag = searchTag;
            }

            // Each step moves pt to just across the next cell border, so the loop ends once the
            // end cell is reached.
            while (oldGrid != end_sq) {
                float distX;
                if (dirX == 1) {
                    distX = (float)Math.Ceiling(pt.X / gridCellSize) * gridCellSize - pt.X;
                } else {
                    distX = pt.X - (float)Math.Floor(pt.X / gridCellSize) * gridCellSize;
                }
                // When pt sits exactly on a border, a full cell width is used so the step still
                // makes progress.
                if (distX == 0) {
                    distX = 999.999f;
                }

                float distY;
                if (dirY == 1) {
                    distY = (float)Math.Ceiling(pt.Y / gridCellSize) * gridCellSize - pt.Y;
                } else {
                    distY = pt.Y - (float)Math.Floor(pt.Y / gridCellSize) * gridCellSize;
                }
                if (distY == 0) {
                    distY = 999.999f;
                }
                // determine which line I'm going to hit next:
                if (oldGrid.X == end_sq.X) {
                    // end is on same vertical line as start, so just moving in y dir
                    pt.Y += 999.99f * dirY;
                } else if (oldGrid.Y == end_sq.Y) {
                    // end is on same horizontal line as start, so just moving in x dir
                    pt.X += 999.99f * dirX;
                } else if (distX * slope < distY) {
                    // x is coming closer
                    distX += 0.001f; // push it just past the gridsquare line
                    pt.X += distX * dirX;

                    // find y value that corresponds to that point
                    float yy = slope * Math.Abs(distX);
                    // Capping the matching step at one cell keeps steep or shallow lines from
                    // jumping over a cell.
                    if (yy > gridCellSize) {
                        yy = gridCellSize;
                    }
                    pt.Y += yy * dirY;
                } else {
                    // y is coming closer
                    distY += 0.001f; // push it just past the gridsquare line
                    pt.Y += distY * dirY;

                    // find x value that corresponds to that point
                    float xx = Math.Abs(distY) / slope;
                    if (xx > gridCellSize) {
                        xx = gridCellSize;
                    }
                    pt.X += xx * dirX;
                }

                Point grid = GetGridPoint(pt);
                if (grid != oldGrid) { // then check the square we are entering
                    oldGrid = grid;
                    foreach (MilitaryObject obj in mGrid[grid.X, grid.Y]) {
                        if (obj.SearchTag != searchTag) {
                            objsFound.Add(obj);
                            obj.SearchTag = searchTag;
                        }
                    }
                }
            }
            return objsFound;
        }

        /// <summary>
        /// Objects whose cells overlap the radius square and whose bounding spheres (3D) touch the
        /// sphere at pos. Team notTeam is skipped.
        /// </summary>
        public List<MilitaryObject> GetItemsInSquares(Vector3 pos, float radius, int notTeam) {
            searchTag++;
            List<MilitaryObject> results = new List<MilitaryObject>();
            Limits l = new Limits(pos, radius);

            // this will cover the 3x3 grid if not out of bounds.
            for (int x = l.left; x <= l.right; x++) {
                for (int y = l.top; y <= l.bottom; y++) {
                    foreach (MilitaryObject mo in mGrid[x, y]) {
                        if (mo.Team == notTeam) continue;
                        if (mo.SearchTag == searchTag) continue;

                        // quick distance test:
                        Vector3 deltaPos = pos - mo.Pos3;
                        // Sum of radii, compared squared to avoid a square root. Example: radii 30
                        // and 20 give a cutoff of 50, so LengthSquared must be at most 2500.
                        float cutoffDistance = mo.Radius + radius; // doesn't allow for dir lines, but still quick
                        float cutoffDistanceSquared = cutoffDistance * cutoffDistance;
                        if (deltaPos.LengthSquared() > cutoffDistanceSquared) {
                            continue;
                        }

                        // then accept
                        mo.SearchTag = searchTag;
                        results.Add(mo);
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Candidates are gathered from the bounding box of the rectangle of width
        /// 2*length*sin(halfAngle) running from pos along dir*length. Then they are filtered only
        /// by sphere distance from pos, not by angle.
        /// </summary>
        public List<MilitaryObject> GetItemsInCone(Vector3 pos, Vector3 dir, float length, float halfAngle, int notTeam) {
            searchTag++;
            List<MilitaryObject> results = new List<MilitaryObject>();

            // this assumes that the cone isn't esoteric - that the entire thing
            // falls within the blocks from the extremity points for left and right 
            // and no more

            // grab our point and grid position
            Point p = GetGridPoint(new PointF(pos.X, pos.Y));

            // start building the cone.
            // the extreme positions are easily calced by geometry
            float distanceToSideOfCone = (float)(length * Math.Sin(halfAngle));

            // we need the vector coming off of dir, 90deg to the left
            // we'll only have it in 2D to save code, but it'll carry over into the 3rd dim as needed
            double sideAngle = Math.Atan2(dir.Y, dir.X) + Math.PI / 2;

            // the perpendicular out to edges of weapon cone
            Vector2 v1 = new Vector2((float)(distanceToSideOfCone * Math.Cos(sideAngle)), (float)(distanceToSideOfCone * Math.Sin(sideAngle)));

            // this is the point at the ship
            Vector2 v2 = new Vector2(pos.X, pos.Y);

            Vector2 v3 = v2 + v1;
            Vector2 v4 = v2 - v1;

            // now the far end of the cone
            Vector3 pp = pos + dir * length;
            Vector2 v5 = new Vector2(pp.X, pp.Y);
            Vector2 v6 = v5 + v1;
            Vector2 v7 = v5 - v1;

            // These are the four corners of the rectangle around the cone's 2D footprint.
            Limits l = new Limits(v3, v4, v6, v7);

            // preliminary grid method
            for (int x = l.left; x <= l.right; x++) {
                for (int y = l.top; y <= l.bottom; y++) {
                    foreach (MilitaryObject mo in mGrid[x, y]) {
                        if (mo.Team == notTeam) continue;
                        if (mo.SearchTag == searchTag) continue;

                        // quick distance test:
                        Vector3 deltaPos = pos - mo.Pos3;
                        float cutoffDistance = mo.Radius + length; // doesn't allow for dir lines, but still quick
                        float cutoffDistanceSquared = cutoffDistance * cutoffDistance;
                        if (deltaPos.LengthSquared() > cutoffDistanceSquared) {
                            continue;
                        }

                        // then accept
                        results.Add(mo);
                        mo.SearchTag = searchTag;
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Static, so the tag sequence is shared by all grids and each query differs from the
        /// previous one.
        /// </summary>
        private static int searchTag = 1;

        /// <summary>
        /// The same cell mapping as Limits.GetGridSquare.
        /// </summary>
        private Point GetGridPoint(PointF pf) {
            int x = (int)(pf.X / gridCellSize);
            x += 50;
            if (x < 0) x = 0;
            if (x > 99) x = 99;

            int y = (int)(pf.Y / gridCellSize);
            y += 50;
            if (y < 0) y = 0;
            if (y > 99) y = 99;

            return new Point(x, y);
        }

        private Point GetGridPoint(Vector2 v) {
            return GetGridPoint(new PointF(v.X, v.Y));
        }

        private List<MilitaryObject> GetItemsInSquaresV(Vector3 start, Vector3 end) {
            return new List<MilitaryObject>();
        }

        /// <summary>
        /// False on the first other object near pos whose own Intersects test reports a hit for mo
        /// at pos/dir. True if none do.
        /// </summary>
        public bool CanMoveTo(MilitaryObject mo, Vector3 pos, Vector3 dir) {
            float radius = mo.Radius;
            Limits l = new Limits(pos, mo.Radius);

            // preliminary grid method
            for (int x = l.left; x <= l.right; x++) {
                for (int y = l.top; y <= l.bottom; y++) {
                    foreach (MilitaryObject mo2 in mGrid[x, y]) {
                        // Skips mo itself, since it is still listed at its current cells.
                        if (mo2 == mo) continue;

                        // quick distance test:
                        Vector3 deltaPos = pos - mo2.Pos3;
                        float cutoffDistance = mo2.Radius + radius; // doesn't allow for dir lines, but still quick
                        float cutoffDistanceSquared = cutoffDistance * cutoffDistance;
                        if (deltaPos.LengthSquared() > cutoffDistanceSquared) {
                            continue;
                        }

                        // full equality test
                        if (mo2.Intersects(mo, pos, dir)) {
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Like CanMoveTo, but collects every hit. The search tag keeps objects that span cells
        /// from being listed twice.
        /// </summary>
        public List<MilitaryObject> ObjectsIntersectedAt(MilitaryObject mo, Vector3 pos, Vector3 dir) {
            searchTag++;
            List<MilitaryObject> intersectedObjects = new List<MilitaryObject>();
            float radius = mo.Radius;
            Limits l = new Limits(pos, mo.Radius);

            // preliminary grid method
            for (int x = l.left; x <= l.right; x++) {
                for (int y = l.top; y <= l.bottom; y++) {
                    foreach (MilitaryObject mo2 in mGrid[x, y]) {
                        if (mo2 == mo) continue;
                        if (mo2.SearchTag == searchTag) continue;

                        // quick distance test:
                        Vector3 deltaPos = pos - mo2.Pos3;
                        float cutoffDistance = mo2.Radius + radius; // doesn't allow for dir lines, but still quick
                        float cutoffDistanceSquared = cutoffDistance * cutoffDistance;
                        if (deltaPos.LengthSquared() > cutoffDistanceSquared) {
                            continue;
                        }

                        // full equality test
                        if (mo2.Intersects(mo, pos, dir)) {
                            intersectedObjects.Add(mo2);
                            mo2.SearchTag = searchTag;
                        }
                    }
                }
            }

            return intersectedObjects;
        }
    }
}

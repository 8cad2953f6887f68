using System;
using SlimDX;

namespace Armada2526.Battle
{
    /// <summary>
    /// A rectangle on the battle plane, turned to a facing: the footprint a formation takes up
    /// at a place. Size.X runs along the facing (depth) and Size.Y across it (width). The angle
    /// follows the formations' negated atan2 convention, so the facing is (cos, -sin).
    /// </summary>
    class PositionedRectangle
    {
        public PositionedRectangle(Vector2 size, Vector2 pos, float angle)
        {
            Size = size;
            Pos = pos;
            Angle = angle;
        }

        public Vector2 Size { get; private set; }

        public Vector2 Pos { get; private set; }

        public float Angle { get; private set; }

        public Vector2 Forward
        {
            get { return new Vector2((float)Math.Cos(Angle), -(float)Math.Sin(Angle)); }
        }

        public Vector2 Side
        {
            get { return new Vector2((float)Math.Sin(Angle), (float)Math.Cos(Angle)); }
        }

        /// <summary>
        /// The four corners, going round the rectangle.
        /// </summary>
        public Vector2[] GetCorners()
        {
            Vector2 f = Forward * (Size.X * 0.5f);
            Vector2 s = Side * (Size.Y * 0.5f);
            return new Vector2[]
            {
                Pos + f + s,
                Pos + f - s,
                Pos - f - s,
                Pos - f + s
            };
        }

        /// <summary>
        /// Separating-axis test: the rectangles overlap unless one of the four edge directions
        /// keeps their projections apart. Rectangles that only touch count as overlapping.
        /// </summary>
        public bool Intersects(PositionedRectangle other)
        {
            Vector2[] mine = GetCorners();
            Vector2[] theirs = other.GetCorners();
            Vector2[] axes = { Forward, Side, other.Forward, other.Side };

            foreach (Vector2 axis in axes)
            {
                float minA, maxA, minB, maxB;
                Project(mine, axis, out minA, out maxA);
                Project(theirs, axis, out minB, out maxB);
                if (maxA < minB || maxB < minA)
                    return false;
            }
            return true;
        }

        private static void Project(Vector2[] corners, Vector2 axis, out float min, out float max)
        {
            min = float.MaxValue;
            max = float.MinValue;
            foreach (Vector2 c in corners)
            {
                float d = Vector2.Dot(c, axis);
                if (d < min)
                    min = d;
                if (d > max)
                    max = d;
            }
        }
    }
}

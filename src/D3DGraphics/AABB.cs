/*
 * Keeps an axis-aligned 3D box as a min and a max corner and answers whether the box may be on
 * screen. The box starts either inverted, so points can be folded in with IncludePoint, or from
 * explicit corners. The view test reads the device's current view and projection transforms, so it
 * depends on what was set on the device before the call. It projects all eight corners and returns
 * false only when every corner lies past the same X or Y edge of the [-1, 1] screen square. Any
 * case it cannot rule out counts as visible.
 */
using SlimDX;
using SlimDX.Direct3D9;

namespace Armada2526.D3DGraphics
{
    /// <summary>
    /// Axis-aligned bounding box with a rough test against the current view.
    /// </summary>
    class AABB
    {
        private Vector3 _min;
        private Vector3 _max;

        /// <summary>
        /// The box starts inverted, with min at float.MaxValue and max at float.MinValue. Because
        /// of this, the first IncludePoint sets both corners to that point.
        /// </summary>
        public AABB()
        {
            _min = new Vector3(float.MaxValue,float.MaxValue,float.MaxValue);
            _max = new Vector3(float.MinValue,float.MinValue,float.MinValue);
        }

        public AABB(Vector3 min, Vector3 max)
        {
            _min = min;
            _max = max;
        }

        /// <summary>
        /// Grows the box one axis at a time. For example, including (1,2,3) into an empty box gives
        /// min = max = (1,2,3). Including (-1,5,0) after that gives min (-1,2,0) and max (1,5,3).
        /// </summary>
        public void IncludePoint(Vector3 p)
        {
            if (p.X < _min.X) _min.X = p.X;
            if (p.Y < _min.Y) _min.Y = p.Y;
            if (p.Z < _min.Z) _min.Z = p.Z;
            if (p.X > _max.X) _max.X = p.X;
            if (p.Y > _max.Y) _max.Y = p.Y;
            if (p.Z > _max.Z) _max.Z = p.Z;
        }

        /// <summary>
        /// TransformCoordinate divides by w, so each result is in normalised device space. Only X
        /// and Y are compared, against [-1, 1]. Z is not checked.
        /// </summary>
        public bool BoxInterceptsViewFrustrum(Device dev)
        {
            // we need to transform the 8 verts of the AABB with view * projection
            Matrix mat = dev.GetTransform(TransformState.View) *
                    dev.GetTransform(TransformState.Projection);

            // If any single corner lands inside the square, the method returns true at once. The
            // remaining corners are then never transformed.
            Vector3 v0 = Vector3.TransformCoordinate(_min, mat);
            if (v0.X >= -1.0f && v0.X <= 1.0f && v0.Y >= -1.0f && v0.Y <= 1.0f)
                return true;

            Vector3 v1 = Vector3.TransformCoordinate(_max, mat);
            if (v1.X >= -1.0f && v1.X <= 1.0f && v1.Y >= -1.0f && v1.Y <= 1.0f)
                return true;

            Vector3 v2 = Vector3.TransformCoordinate(new Vector3(_min.X, _min.Y, _max.Z), mat);
            if (v2.X >= -1.0f && v2.X <= 1.0f && v2.Y >= -1.0f && v2.Y <= 1.0f)
                return true;
            Vector3 v3 = Vector3.TransformCoordinate(new Vector3(_min.X, _max.Y, _max.Z), mat);
            if (v3.X >= -1.0f && v3.X <= 1.0f && v3.Y >= -1.0f && v3.Y <= 1.0f)
                return true;

            Vector3 v4 = Vector3.TransformCoordinate(new Vector3(_min.X, _max.Y, _min.Z), mat);
            if (v4.X >= -1.0f && v4.X <= 1.0f && v4.Y >= -1.0f && v4.Y <= 1.0f)
                return true;
            Vector3 v5 = Vector3.TransformCoordinate(new Vector3(_max.X, _min.Y, _min.Z), mat);
            if (v5.X >= -1.0f && v5.X <= 1.0f && v5.Y >= -1.0f && v5.Y <= 1.0f)
                return true;
            Vector3 v6 = Vector3.TransformCoordinate(new Vector3(_max.X, _min.Y, _max.Z), mat);
            if (v6.X >= -1.0f && v6.X <= 1.0f && v6.Y >= -1.0f && v6.Y <= 1.0f)
                return true;
            Vector3 v7 = Vector3.TransformCoordinate(new Vector3(_max.X, _max.Y, _min.Z), mat);
            if (v7.X >= -1.0f && v7.X <= 1.0f && v7.Y >= -1.0f && v7.Y <= 1.0f)
                return true;

            // No corner is inside, so the box is rejected only if all eight corners lie beyond one
            // and the same edge. Corners spread across different edges can still cover the screen,
            // so that case falls through to true.
            if (v0.X < -1.0f && v1.X < -1.0f && v2.X < -1.0f && v3.X < -1.0f &&
                v4.X < -1.0f && v5.X < -1.0f && v6.X < -1.0f && v7.X < -1.0f)
                return false;// nope!

            if (v0.Y < -1.0f && v1.Y < -1.0f && v2.Y < -1.0f && v3.Y < -1.0f &&
                v4.Y < -1.0f && v5.Y < -1.0f && v6.Y < -1.0f && v7.Y < -1.0f)
                return false;

            if (v0.X > 1.0f && v1.X > 1.0f && v2.X > 1.0f && v3.X > 1.0f &&
                v4.X > 1.0f && v5.X > 1.0f && v6.X > 1.0f && v7.X > 1.0f)
                return false;

            if (v0.Y > 1.0f && v1.Y > 1.0f && v2.Y > 1.0f && v3.Y > 1.0f &&
                v4.Y > 1.0f && v5.Y > 1.0f && v6.Y > 1.0f && v7.Y > 1.0f)
                return false;

            return true;
        }

        public Vector3 Min
        {
            get => _min;
            set => _min = value;
        }

        public Vector3 Max
        {
            get => _max;
            set => _max = value;
        }

    }
}

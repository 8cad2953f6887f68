/*
 * Stores a fixed line segment for VELineBase, with a color at each end. Only the constructors set
 * the endpoints, while both colors can be changed afterwards through their setters.
 */
using SlimDX;
using SlimDX.Direct3D9;

namespace Armada2526.D3DGraphics
{
    class VESimpleLine : VELineBase
    {
        Vector3 _startPoint;
        Vector3 _endPoint;
        int _startColor;
        int _endColor;

        public VESimpleLine(Vector3 start, Vector3 end,
            int startColor, int endColor)
        {
            _startPoint = start;
            _endPoint = end;
            _startColor = startColor;
            _endColor = endColor;
        }

        /// <summary>
        /// The single-color form passes the same color for both ends, so the whole line starts and
        /// ends in one color.
        /// </summary>
        public VESimpleLine(Vector3 start, Vector3 end,
            int color)
            : this(start, end, color, color)
        {
        }

        public override Vector3 StartPoint
        {
            get { return _startPoint; }
        }

        public override Vector3 EndPoint
        {
            get { return _endPoint; }
        }

        public override int StartColor
        {
            get
            {
                return _startColor;
            }
            set
            {
                _startColor = value;
            }
        }

        public override int EndColor
        {
            get
            {
                return _endColor;
            }
            set
            {
                _endColor = value;
            }
        }
    }
}

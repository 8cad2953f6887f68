using System.Collections.Generic;
using SlimDX;

namespace Armada2526.Battle {
	/// <summary>
	/// A formation which sends ships through a figure 8
	/// </summary>
	internal class FormationFigure8 : FormationSingleSpline {
		/// <summary>
		/// Defines how this formation is drawn in paramspace.  First point is actually the middle of
		/// the horizontal bit.
		/// </summary>
		private static Vector3[] _points = {
			new Vector3(0,		0,		100),
			new Vector3(500,	500,	0),
			new Vector3(900,	1000,	0),
			new Vector3(1400,	300,	0),
			new Vector3(1400,	-300,	0),
			new Vector3(900,	-1000,	0),
			new Vector3(660,	-660,	0),
			new Vector3(0,		0,		400),
			new Vector3(-660,	660,	0),
			new Vector3(-900,	1000,	0),
			new Vector3(-1400,	300,	0),
			new Vector3(-1400,	-300,	0),
			new Vector3(-900,	-1000,	0),
			new Vector3(-500,	-500,	0),
		};

		/// <summary>
		/// The overall path length for the figure8.  Calculated in the static ctor.
		/// </summary>
		private static float _pathLength;
		
		/// <summary>
		/// The minimal bounds of the formation's control points.
		/// </summary>
		private static Vector3 _minBounds;

		/// <summary>
		/// The maximum bounds of the formation's control points.
		/// </summary>
		private static Vector3 _maxBounds;

		#region Constructors

		public FormationFigure8() {
		}

		public FormationFigure8(List<BShip> shipList)
			: base(shipList) {
		}

		/// <summary>
		/// Calculates some line information for figure 8's path.  Statically decalred
		/// so that it does not happen every frame.
		/// </summary>
		static FormationFigure8() {
			// Computed once per type, because the control points are static and never change.
			float pathLen;
			Vector3 min, max;
			CalculatePathLengthAndBounds(_points, out pathLen, out min, out max);
			_pathLength = pathLen;
			_minBounds = min;
			_maxBounds = max;
		}
		#endregion

		#region Properties
		protected override Vector3[] Points {
			get {
				return _points;
			}
		}

		protected override float PathLength {
			get {
				return _pathLength;
			}
		}

		protected override Vector3 MinBounds {
			get {
				return _minBounds;
			}
		}

		protected override Vector3 MaxBounds {
			get {
				return _maxBounds;
			}
		}
		#endregion

		#region Formation Methods

		public override string FormationName() {
			return "Formation Figure 8";
		}

		/// <summary>
		/// Two ships that are both already looping never trade slots. Swaps are only allowed while
		/// at least one of them is still joining.
		/// </summary>
		protected override bool CanSwap(int s1, int s2) {
			if (Ships[s1].Mover.LoopStarted && Ships[s2].Mover.LoopStarted) {
				return false;
			}
			return true;
		}

		#endregion
	}
}

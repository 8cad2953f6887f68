using System;
using System.Collections.Generic;
using SlimDX;

namespace Armada2526.Battle {
	/// <summary>
	/// A base class for circulating formations which use a single spline.
	/// </summary>
	abstract internal class FormationSingleSpline : FormationCirculating {
		#region Fields

		/// <summary>
		/// Scale changes by 2% of its current value per frame, so resizing is geometric. Going from
		/// 1 to 1.3 takes about 14 frames.
		/// </summary>
		private const float scaleChangeRate = 0.02f;
		protected float scale;
		protected float targetScale;

		#endregion

		#region Abstract Members

		/// <summary>
		/// The control points of the spline.
		/// </summary>
		protected abstract Vector3[] Points { get; }

		/// <summary>
		/// The length of the spline at a scale of 1.
		/// </summary>
		protected abstract float PathLength { get; }

		/// <summary>
		/// The minimum corner of the spline's control points.
		/// </summary>
		protected abstract Vector3 MinBounds { get; }

		/// <summary>
		/// The maximum corner of the spline's control points.
		/// </summary>
		protected abstract Vector3 MaxBounds { get; }

		#endregion

		#region Constructors

		public FormationSingleSpline() {
		}

		public FormationSingleSpline(List<BShip> shipList)
			: base(shipList) {
		}

		#endregion

		#region Properties
		/// <summary>
		/// The segment count is fixed by the control points, so the setter ignores its value.
		/// </summary>
		protected override int NumSegments {
			get {
				return Points.Length;
			}
			set {
			}
		}

		public override bool Resizing {
			get {
				return scale != targetScale;
			}
		}

		public override int MaxLinesAllowed {
			get {
				return 1;
			}
		}

		/// <summary>
		/// Given a parametric position on a line, find the absolute position for that
		/// parametric position on that line.
		/// </summary>
		/// <param name="p">a parametric position (0 - NumSegments)</param>
		/// <param name="ln">a line in the formation</param>
		/// <returns>
		/// The absolute x, y, z positions taking the formation center, direction,
		/// path, and scale into account.
		/// </returns>
		protected override Vector3 ParamToPosAbs(float p, int ln) {
			//  Adjust parametric coordinate to go from 0 to NumSegments
			while (p >= NumSegments) {
				p -= NumSegments;
			}
			while (p < 0) {
				p += NumSegments;
			}

			//  Find the starting point for that parametric position
			int si = (int)Math.Floor(p);
			float sp = p - si;
			// Shifting back by one makes b and c the two points that bracket p. Catmull-Rom
			// interpolates between b and c, with a and d shaping the curve. For example, p = 0.5
			// uses points 13, 0, 1 and 2 on a 14-point loop.
			si--;
			if (si < 0) {
				si += Points.Length;
			}

			//  A Catmull-Rom spline needs the point before and the two points
			//  after the point that we retrieved 
			Vector3 a = Points[si];
			Vector3 b = Points[(si + 1) % Points.Length];
			Vector3 c = Points[(si + 2) % Points.Length];
			Vector3 d = Points[(si + 3) % Points.Length];

			//  Returns the position on the Catmull-Rom curve at position sp
			//  where a, b, c, and d represent 4 control points on the spline
			//  These 4 points are necessary for the calculation but only the
			//  middle two points are taken into account in the position calculation.
			Vector3 res = Vector3.CatmullRom(a, b, c, d, sp);

			//  Scale points so that the path size is the right size for the formation line
			float x = res.X * scale;
			float y = res.Y * scale;
			float z = res.Z * scale;

			//  Used to rotate the formation to face in the correct direction
			double sinTheta = Math.Sin(Dir);
			double cosTheta = Math.Cos(Dir);

			//  Rotate x and y by the formation's direction
			float Px = (float)(cosTheta * x + sinTheta * y);
			float Py = (float)(cosTheta * y - sinTheta * x);

			//  Offset the position by the formation center
			return new Vector3(
				Px + Center.X,
				Py + Center.Y,
				z + Center.Z
			);
		}

		/// <summary>
		/// Assigns a path over the whole spline for the given slot.
		/// </summary>
		/// <param name="sl">a slot</param>
		/// <param name="startParam">a parameter</param>
		protected override void AssignFormationPath(Slot sl, float startParam) {
			var meta = "Slot " + Slots.IndexOf(sl) + " Start param " + startParam;
			TraceVerbose(meta);

			BShip b = sl.Ship;
			b.ClearPath();

			//  The path starts at startParam; ParamToPosAbs wraps values past NumSegments
			for (int i = 0; i < NumSegments; i++) {
				Vector3 v = ParamToPosAbs(startParam + i, sl.Line);
				b.Path.AddSplinePoint(v);

				TraceVerbose("Point " + i + ", " + v.X + ", " + v.Y + ", " + v.Z);
			}

			b.Path.SetLoopToStart();
			sl.PathPosition = startParam;
		}

		protected override void SetSizeData() {
			scale = CalcRequiredScale();
			targetScale = scale;
		}

		/// <summary>
		/// Called when spacing changes to shift the target scale, called once new ships
		/// have been added or are removed.
		/// </summary>
		protected override void SetResizeData() {
			targetScale = CalcRequiredScale();
		}

		protected override Formation.Suitability ShipSuitableForLine(BShip s, int line) {
			return Formation.Suitability.SUITABLE;
		}

		/// <summary>
		/// Slowly changes the scale of the formation to match target scale.  This Scale enforcement has
		/// the result of spacing the ships farther apart or closer together
		/// </summary>
		protected override void DoResizing() {
			//  slightly increase scale - we want this to be done slowly
			if (scale < targetScale) {
				scale += scale * scaleChangeRate;
				if (scale > targetScale) {
					scale = targetScale;
				}
			} else if (scale > targetScale) {	// or decrease scale
				scale -= scale * scaleChangeRate;
				if (scale < targetScale) {
					scale = targetScale;
				}
			}
			UpdatePathsInPlace();
		}

		/// <summary>
		/// Checks that a ship is close enough to its slot position to allow it to 
		/// join the formation.
		/// </summary>
		/// <param name="s">a ship</param>
		/// <returns>
		/// A value indicating whether or not the actual coordinates of a ship are 
		/// within the bounds of the formation, taking its center position and
		/// direction into account
		/// </returns>
		protected override bool CloseEnoughToGetSlot(BShip s) {
			//  Separate out x and y values from current position of ship relative to 
			//  the center based on the direction that the formation is facing
			Vector3 p = s.Pos3 - Center;
			double dsin = Math.Sin(-Dir);
			double dcos = Math.Cos(-Dir);
			float dx = (float)(dcos * p.X + dsin * p.Y);
			float dy = (float)(dcos * p.Y - dsin * p.X);

			//  return false if the ship x and y positions lie outside of the bounds
			//  of the formation at its target scale.
			if (dx < MinBounds.X * targetScale || dx > MaxBounds.X * targetScale) {
				return false;
			}
			if (dy < MinBounds.Y * targetScale || dy > MaxBounds.Y * targetScale) {
				return false;
			}
			return true;
		}

		protected override bool CanDriftToo(Vector3 target) {
			Vector3 p = target - Center;
			double dsin = Math.Sin(-Dir);
			double dcos = Math.Cos(-Dir);
			float rx = (float)(dcos * p.X + dsin * p.Y);
			float ry = (float)(dcos * p.Y - dsin * p.X);
			if (rx < MinBounds.X * targetScale || rx > MaxBounds.X * targetScale) {
				return false;
			}
			if (ry < MinBounds.Y * targetScale || ry > MaxBounds.Y * targetScale) {
				return false;
			}
			return true;
		}

		/// <summary>
		/// All lines share the same spline, so the ratio is always 1.
		/// </summary>
		/// <param name="line">the line to get a ratio for.</param>
		/// <returns>always 1</returns>
		protected override float LineSizeRatio(int line) {
			return 1.0f;
		}

		protected float CalcRequiredScale() {
			float[] lineLengths = new float[NumLines];
			foreach (BShip ship in Ships) {
				// Each ship claims twice its length of path. The largest line total sets the scale
				// relative to PathLength.
				lineLengths[ship.Line] += ship.Length * 2;
			}
			float maxLineLength = 0;
			foreach (float l in lineLengths) {
				if (l > maxLineLength) {
					maxLineLength = l;
				}
			}
			float s = maxLineLength / PathLength;
			// The scale never drops below 1, so small fleets still use the full-size shape. Loose
			// and Open spacing then enlarge it by 1.3 and 1.7.
			if (s < 1) {
				s = 1;
			}
			if (Spacing == FormationSpacing.Loose) {
				s *= 1.3f;
			}
			if (Spacing == FormationSpacing.Open) {
				s *= 1.7f;
			}
			return s;
		}

		/// <summary>
		/// Returns the length of a Catmull-Rom spline which uses the given points.
		/// Used to precalculate sizes of certain paths.
		/// </summary>
		/// <param name="Points">the points to calculate with</param>
		/// <param name="pathlen">returns the length of pathway within the points</param>
		/// <param name="min">returns the minimum point within the points</param>
		/// <param name="max">returns the maximum point within the points</param>
		protected static void CalculatePathLengthAndBounds(Vector3[] Points, out float pathlen,
			out Vector3 min, out Vector3 max) {
			pathlen = 0;
			// The walk starts at Points[1], which is the Catmull-Rom value at seg 0 with this
			// indexing. The length is summed from chords at quarter-parameter steps, so it
			// slightly underestimates the true arc length.
			Vector3 lastpoint = Points[1];
			for (float seg = 0.25f; seg < Points.Length; seg += 0.25f) {
				//  i is the current parametric position at index seg on the path
				int i = (int)Math.Floor(seg);
				//  s is the parametric position on this spline (0-1)
				float s = seg - i;
				//  a through d are control points and adjusted parametric positions
				//  (Catmull-Rom splines need an extra point on either side of 
				//  the points they are construcing a path between)
				Vector3 a = Points[i % Points.Length];
				Vector3 b = Points[(i + 1) % Points.Length];
				Vector3 c = Points[(i + 2) % Points.Length];
				Vector3 d = Points[(i + 3) % Points.Length];

				//  Finds the position at parametric position s on the catmull rom spline
				Vector3 pos = Vector3.CatmullRom(a, b, c, d, s);

				//  and then finds the distance between that position and the last position
				pathlen += (pos - lastpoint).Length();
				lastpoint = pos;
			}

			float minx = float.MaxValue;
			float miny = float.MaxValue;
			float minz = float.MaxValue;
			float maxx = float.MinValue;
			float maxy = float.MinValue;
			float maxz = float.MinValue;
			foreach (Vector3 p in Points) {
				if (p.X < minx) minx = p.X;
				if (p.Y < miny) miny = p.Y;
				if (p.Z < minz) minz = p.Z;
				if (p.X > maxx) maxx = p.X;
				if (p.Y > maxy) maxy = p.Y;
				if (p.Z > maxz) maxz = p.Z;
			}
			min = new Vector3(minx, miny, minz);
			max = new Vector3(maxx, maxy, maxz);
		}
		#endregion
	}
}

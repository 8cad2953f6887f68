using System;
using System.Collections.Generic;

using Armada2526.CoreTypes;

using SlimDX;

namespace Armada2526.Battle
{
	/// <summary>
	/// A formation that is a circle or ellipse.
	/// </summary>
	class FormationCircle : FormationCirculating
	{
		// The actual current radius of the formation.
		private float _radius;

		// The target radius of the formation.
		private float _targetRadius;

		// The actual radius of each line.
		private float[] _radii = new float[10];

		/// <summary>
		/// Creates an empty FormationCircle.
		/// </summary>
		public FormationCircle()
        {
        }

		/// <summary>
		/// Creates a new FormationCircle from the given ship list.
		/// </summary>
		/// <param name="shipList">The ships for the formation.</param>
		public FormationCircle(List<BShip> shipList)
			:base(shipList)
        {
		}

		/// <summary>
		/// The current actual radius of the formation.
		/// </summary>
		public float Radius
		{
			get
			{
				return _radius;
			}
			protected set
			{
				_radius = value;
			}
		}

		/// <summary>
		/// The current actual radius of each line.
		/// Read only.
		/// Indexed from 0.
		/// </summary>
		/// <returns>The array of radii.</returns>
		public float[] Radii
		{
			get
			{
				return _radii;
			}
		}

		/// <summary>
		/// The target radius of the formation.
		/// </summary>
		protected float TargetRadius
		{
			get
			{
				return _targetRadius;
			}
			set
			{
				_targetRadius = value;
			}
		}

		/// <summary>
		/// Returns whether the formation is currently resizing.
		/// </summary>
		public override bool Resizing
		{
			get
			{
				return Radius != TargetRadius;
			}
		}

		/// <summary>
		/// The maximum number of lines allowed by this formation
		/// based on the number of ships.
		/// </summary>
		public override int MaxLinesAllowed
		{
			get
			{
				// Two ships per line, at least one line and at most four: 0-3 ships give 1, 9 or
				// more give 4.
				int max = Ships.Count / 2;
				max = Cydato.Utils.Clamp(max, 1, 4);
				return max;
			}
		}

		/// <summary>
		/// Called after the DoStartLineChanges() function in the base class
		/// to give subclasses a chance to set up the internal data appropriately.
		/// </summary>
		protected override void SetSizeData()
		{
			// Replacing the array sizes it to NumLines, so every later Radii[ln] read has to use a
			// line below NumLines.
			_radii = CalculateDesiredRadius();
			// The outermost line's radius sets the formation radius, and it is set as both actual
			// and target so the formation does not start out resizing.
			Radius = TargetRadius = Radii[NumLines-1];
		}

		/// <summary>
		/// Called after the DoRechangeLines() function in the base class
		/// to give subclasses a chance to set up the internal data appropriately.
		/// </summary>
		protected override void SetResizeData()
		{
			// Calculate a desired radius for when we're done.
			Array.Resize(ref _radii, NumLines);
			TargetRadius = CalculateDesiredRadius()[NumLines-1];
		}

		/// <summary>
		/// Called to see if the ship is close enough to the formation to grab a slot.
		/// This will be called for each ship, to give subclasses a chance to
		/// change the distance the formation is willing to put a ship at.
		/// </summary>
		/// <param name="s">The ship we're looking at.</param>
		/// <returns>Whether it is close enough or not.</returns>
		protected override bool CloseEnoughToGetSlot(BShip s)
		{
			// If we're too far we keep going.
			Vector3 distanceVector = Center - s.Pos3;
			// This is the sum of the actual and target radii, squared: (R + T)^2. With R = 700 and
			// T = 1000, a ship must be nearer than 1700 to the center.
			float currentRadius = TargetRadius;
			return distanceVector.LengthSquared() <
				Radius * Radius + 2 * Radius * currentRadius + currentRadius * currentRadius;
		}

		/// <summary>
		/// Translates from a parameter and line number to a position along an absolute
		/// (over the course of the formation's lifetime) formation path.
		/// This is used to generate the formation lines that don't change as
		/// the formation drifts.
		/// </summary>
		/// <param name="p">The absolute parameter.</param>
		/// <param name="ln">The line number.</param>
		/// <returns>The absolute position.</returns>
		protected override Vector3 ParamToPosAbs(float p, int ln)
		{
			// One full turn spans NumSegments parameter units, so p = NumSegments / 4 gives t =
			// pi/2.
			double t = p * Math.PI * 2 / NumSegments;
			// Sine gives x and cosine gives y, so p = 0 sits at +Y from the center and the path
			// runs clockwise as p grows.
			double x = Math.Sin(t) * Radii[ln];
			double y = Math.Cos(t) * Radii[ln];

			return new Vector3((float)x + Center.X, (float)y + Center.Y, Center.Z);
		}

		/// <summary>
		/// Translates from a parameter and line number to a slope along an absolute
		/// (over the course of the formation's lifetime) formation path.
		/// This is used to generate the formation lines that don't change as
		/// the formation drifts.
		/// </summary>
		/// <param name="p">The absolute parameter.</param>
		/// <param name="ln">The line number.</param>
		/// <returns>The absolute position.</returns>
		protected override Vector3 ParamToTangentAbs(float p, int ln)
		{
			double t = p * Math.PI * 2 / NumSegments;
			// This is the derivative of the position with respect to t, so its length scales with
			// the line radius.
			double slopeX = Math.Cos(t) * Radii[ln];
			double slopeY = -Math.Sin(t) * Radii[ln];

			// The center is not added to the slope, so like FormationEllipse this
			// returns a pure direction.
			return new Vector3((float)slopeX, (float)slopeY, 0);
		}

		/// <summary>
		/// Tells whether this formation is willing to drift to the target vector.
		/// </summary>
		/// <param name="target">The target of a ship.</param>
		/// <returns>Whether we are close to the target.</returns>
		protected override bool CanDriftToo(Vector3 target)
		{
			// A target up to twice the target radius from the center still counts as close.
			return (target - Center).Length() < TargetRadius * 2;
		}

		/// <summary>
		/// Determines whether the specified ship is suitable for the given
		/// line based on our internal knowledge.
		/// </summary>
		/// <param name="s">The ship we're looking at.</param>
		/// <param name="line">The line that would hold it.</param>
		/// <returns>The suitability of the ship.</returns>
		protected override Suitability ShipSuitableForLine(BShip s, int line)
		{
			// Just return SUITABLE if we're a sphere.
			if (NumLines == 1)
				return Suitability.SUITABLE;

			// Transports and unarmed ships are sorted together, and both tests run before the
			// attacker test, so a transport with more attack than defence is still treated as a
			// transport.
			bool transport = s.ShipType.TransportCapacity > 0;
			bool unarmed = s.Type.Attack == 0;
			bool attacker = s.Type.Attack > s.Type.Defence;

			// With integer division, lines below NumLines/2 are inner lines: with 4 lines, lines 0
			// and 1 are inner, 2 is the shell and 3 is the outer line. With 2 lines there is no
			// shell line.
			if (line < NumLines/2)
			{
				// Inside of the shell we like unarmed ships and transports.
				if (transport || unarmed)
					return Suitability.PREFFERRED;
				// We are okay with ships that aren't below half-attack.
				else if (attacker)
					return Suitability.SUITABLE;
				// No good for defensive ships.
				else
					return Suitability.NOT_SUITABLE;
			}
			else if (line != NumLines - 1)
			{
				// On the shell, anything is acceptable.
				if (transport || unarmed)
					return Suitability.SUITABLE;
				else if (attacker)
					return Suitability.PREFFERRED;
				else
					return Suitability.SUITABLE;
			}
			else // (line == NumLines - 1)
			{
				// Outside the shell we don't want stragglers like
				// transports and unarmed.
				if (transport || unarmed)
					return Suitability.NOT_SUITABLE;
				// We also don't want ships that can't put up a fight.
				else if (attacker)
					return Suitability.NOT_SUITABLE;
				else
					// But anything else is Preffered.  Armour Mk. IIs
					// for instance.
					return Suitability.PREFFERRED;
			}

		}

		public override string FormationName()
		{
			return "Circle Formation";
		}

		/// <summary>
		/// Called to give subclasses a chance to alter the size of a line.
		/// This will only be called for lines 1 and greater.
		/// </summary>
		/// <returns>the length/width ratio of the line.</returns>
		protected override float LineSizeRatio(int line)
		{
			// All lines must be larger and larger.
			if (line == 0)
				return 1f;
			else
				return (float)Math.Pow(1.5, line);
		}

		/// <summary>
		/// Does the work of changing the formation direction.
		/// </summary>
		protected override void DoChangingDirection()
		{
			Dir = TargetDir;
		}

		/// <summary>
		/// Does the work of recalculating the lines so they will be the correct
		/// size.
		/// </summary>
		protected override void DoResizing()
		{
			// The radius moves toward the target by at most ResizeChangeAmount per call and is
			// clamped so it never overshoots.
			float currentRadius = Radius;
			if (currentRadius > TargetRadius)
			{
				currentRadius -= ResizeChangeAmount;
				if (currentRadius < TargetRadius)
					currentRadius = TargetRadius;
			}
			else if (currentRadius < TargetRadius)
			{
				currentRadius += ResizeChangeAmount;
				if (currentRadius > TargetRadius)
					currentRadius = TargetRadius;
			}


			// This is our resizing ratio.
			float ratio = currentRadius / TargetRadius;

			// Loop through all lines, calculating the correct current size.
			float[] lineSizes = CalculateDesiredRadius();
			for (int i = 0; i < NumLines; i++)
			{
				Radii[i] = lineSizes[i] * ratio;
			}


			// The actual radius and the radii have to be updated before the paths are rebuilt from
			// them.
			Radius = currentRadius;
			UpdatePathsInPlace();
		}

		/// <summary>
		/// Converts a circumference into an appropriate radius.
		/// Meant to be overriden in subclasses that use a different calculation.
		/// </summary>
		/// <param name="c">The circumference.</param>
		/// <returns>The radius.</returns>
		protected virtual float CircumferenceToRadius(float c)
		{
			// r = c / 2pi: a circumference of 4400 gives a radius of about 700.
			return (float)(c / Math.PI / 2);
		}

		/// <summary>
		/// Calculates the ideal radius for each line.
		/// This is the radius each line would need if the target radius were fixed.
		/// </summary>
		/// <returns>The array of radii.</returns>
		private float[] CalculateDesiredRadius()
		{
			// Each line must have a slot in the array, so every ship's Line must be below NumLines
			// or the widths lookup below goes out of range.
			float[] newRadii = new float[NumLines];

			// We keep everything separated by a certain amount.
			float spacingRatio;
			switch (Spacing)
			{
			case FormationSpacing.Open:
				spacingRatio = 5f;
				break;
			case FormationSpacing.Loose:
				spacingRatio = 3.75f;
				break;
			case FormationSpacing.Close:
				spacingRatio = 2.5f;
				break;
			case FormationSpacing.Touching:
			default:
				spacingRatio = 2f;
				break;
			}

			// This is our average ship length.
			float averageShipLength = 0;
			foreach (BShip s in Ships)
			{
				// The spacing ratio is folded into each length, so with Close spacing a 100-long
				// ship takes up 250 of the circumference.
				averageShipLength += s.Length * spacingRatio;
			}
			// With no ships this divides by zero and gives NaN, not an exception.
			averageShipLength /= Ships.Count;


			// Keep track of the largest width (along the direction of movement)
			// for each line.
			float[] widths = new float[NumLines];

			for (int i = 0; i < NumLines; i++)
			{
				widths[i] = 0;
			}

			foreach (BShip s in Ships)
			{
				// Each line keeps the width of its widest ship.
				if (s.Width > widths[s.Line])
					widths[s.Line] = s.Width;
			}

			// The first one is easy.
			for (int i = 0; i < NumLines; i++)
			{
				// Set the circumferences of the circle.
				float currentRadius = CircumferenceToRadius(averageShipLength * (float)ShipsPerLine[i]);

				if (i > 0)
				{
					// Line i is at least the inner line's radius times the ratio, for example
					// 1.5^2 = 2.25 times for line 2 before the spacing bonus.
					float lineSizeRatio = LineSizeRatio(i);

					// Help to spread things out a little more if we're spacing things out.
					if (Spacing == FormationSpacing.Open)
						lineSizeRatio *= 2;
					else if (Spacing == FormationSpacing.Loose)
						lineSizeRatio *= 1.5f;

					// Get the smallest possible radius from the line before.
					if (currentRadius < newRadii[0] * lineSizeRatio)
						currentRadius = newRadii[0] * lineSizeRatio;

					// Check the widths.
					if (currentRadius - newRadii[i - 1] < (widths[i] + widths[i - 1]) * 0.7f)
						currentRadius = newRadii[i - 1] + (widths[i] + widths[i - 1]) * 0.7f;
				}
				else
				{
					// For the first line.
					if (currentRadius < widths[i])
						currentRadius = widths[i];
				}

				// This is a floor for every line, applied after all the other rules.
				if (currentRadius < 700f)
					currentRadius = 700f;

				// Stow it...
				newRadii[i] = currentRadius;
			}

			return newRadii;
		}
	}
}

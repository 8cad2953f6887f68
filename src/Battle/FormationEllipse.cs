using System;
using System.Collections.Generic;

using Armada2526.CoreTypes;

using SlimDX;

namespace Armada2526.Battle
{
	/// <summary>
	/// A formation that is a circle or ellipse.
	/// </summary>
	class FormationEllipse:FormationCircle
	{
		// The aspect ratio of the longest line.
		private float _aspectRatio = 2;

		/// <summary>
		/// Creates an empty FormationEllipse.
		/// </summary>
		public FormationEllipse()
        {
        }

		/// <summary>
		/// Creates a new FormationEllipse from the given ship list.
		/// </summary>
		/// <param name="shipList">The ships for the formation.</param>
		public FormationEllipse(List<BShip> shipList)
			: base(shipList)
        {
		}

		/// <summary>
		/// The current Aspect Ratio of the formation, for the longest line.
		/// </summary>
		public float AspectRatio
		{
			get
			{
				return _aspectRatio;
			}
			protected set
			{
				_aspectRatio = value;
			}
		}

		public override string FormationName()
		{
			return "Formation Ellipse";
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
			double t = p * 2 * Math.PI / NumSegments;
			double x1 = Radii[ln];
			// The X half-axis is the line radius and the Y half-axis is stretched by AspectRatio,
			// before the ellipse is rotated by Dir.
			double y1 = AspectRatio * Radii[ln];

			float x = (float)(x1 * Math.Sin(t));
			float y = (float)(y1 * Math.Cos(t));

			// Rotate by Dir.
			double sinTheta = Math.Sin(Dir);
			double cosTheta = Math.Cos(Dir);

			// This rotates clockwise by Dir. With Dir = pi/2, the point (0, 1) goes to (1, 0).
			float tx = (float)(x * cosTheta + y * sinTheta);
			float ty = (float)(y * cosTheta - x * sinTheta);

			return new Vector3(tx + Center.X, ty + Center.Y, Center.Z);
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
			double t = p * 2 * Math.PI / NumSegments;
			double x1 = Radii[ln];
			double y1 = AspectRatio * Radii[ln];

			float x = (float)(x1 * Math.Cos(t));
			float y = (float)(y1 * -Math.Sin(t));

			// Rotate by Dir.
			double sinTheta = Math.Sin(Dir);
			double cosTheta = Math.Cos(Dir);

			float tx = (float)(x * cosTheta + y * sinTheta);
			float ty = (float)(y * cosTheta - x * sinTheta);

			// Unlike the position, this is a direction only, so the center is not added.
			return new Vector3(tx, ty, 0);
		}

		/// <summary>
		/// Converts a circumference into an appropriate radius.
		/// Meant to be overriden in subclasses that use a different calculation.
		/// </summary>
		/// <param name="c">The circumference.</param>
		/// <returns>The radius.</returns>
		protected override float CircumferenceToRadius(float c)
		{
			// Get [0.5 && 1], where 1 is a circle.
			double reciprocal = 1 / AspectRatio;

			// This is the root-mean-square approximation of ellipse perimeter as P = pi * b *
			// sqrt((5r^2 + 3) / 2), where b is the long half-axis and r = 1/AspectRatio. At r = 1
			// it gives 2pi*b, which is exact for a circle.
			double lengthConstant = Math.Sqrt(
				(5 * reciprocal * reciprocal + 3) / 2);
					
			// Get a radius.
			double circumcentricRadius = c / (Math.PI * lengthConstant);

			// Scaling by r turns the long half-axis b into the short X half-axis, which is what
			// the Radii hold.
			return (float)(circumcentricRadius * reciprocal);
		}

		/// <summary>
		/// Tells whether this formation is willing to drift to the target vector.
		/// </summary>
		/// <param name="target">The target of a ship.</param>
		/// <returns>Whether we are close to the target.</returns>
		protected override bool CanDriftToo(Vector3 target)
		{
			// The drift range is stretched by the aspect ratio so it covers the long axis.
			return (target - Center).Length() < TargetRadius * 2 * AspectRatio;
		}
	}
}

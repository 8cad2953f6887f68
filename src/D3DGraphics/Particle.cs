/*
 * Per-particle state for emitters: position, motion, lifetime window, size and expiry, with
 * ColoredParticle adding a starting colour and its change.
 */
using SlimDX;
using Armada2526.SlimDX;

namespace Armada2526.D3DGraphics
{
	abstract class Particle
	{
		public Vector3 Pos;
		public Vector3 InitialVelocity;
		public Vector3 Acceleration;
		public float StartTime;
		public float EndTime;
		public float StartSize;
		public float SizeChange;
		public bool Expired;
		public bool unused1;
		public bool unused2;
		public bool unused3;

	}

	class ColoredParticle : Particle
	{
		public Color4 StartColor;
		public Color4 ColorDelta;
	}
}

// Stand-in for SlimDX (Direct3D 9 wrapper): Color4, floating point colour with ARGB packing.
using System;
using System.Drawing;

namespace SlimDX
{
	[Serializable]
	public struct Color4
	{
		public float Alpha;
		public float Red;
		public float Green;
		public float Blue;

		public Color4( float alpha, float red, float green, float blue ) { Alpha = alpha; Red = red; Green = green; Blue = blue; }
		public Color4( float red, float green, float blue ) { Alpha = 1f; Red = red; Green = green; Blue = blue; }
		public Color4( Color c ) { Alpha = c.A / 255f; Red = c.R / 255f; Green = c.G / 255f; Blue = c.B / 255f; }
		public Color4( int argb )
		{
			Alpha = ((argb >> 24) & 0xff) / 255f;
			Red = ((argb >> 16) & 0xff) / 255f;
			Green = ((argb >> 8) & 0xff) / 255f;
			Blue = (argb & 0xff) / 255f;
		}

		static int ToByte( float f ) { return Math.Max( 0, Math.Min( 255, (int)(f * 255f) ) ); }

		public int ToArgb() { return (ToByte( Alpha ) << 24) | (ToByte( Red ) << 16) | (ToByte( Green ) << 8) | ToByte( Blue ); }

		public static Color4 operator +( Color4 a, Color4 b ) { return new Color4( a.Alpha + b.Alpha, a.Red + b.Red, a.Green + b.Green, a.Blue + b.Blue ); }
		public static Color4 operator -( Color4 a, Color4 b ) { return new Color4( a.Alpha - b.Alpha, a.Red - b.Red, a.Green - b.Green, a.Blue - b.Blue ); }
		public static Color4 operator *( Color4 a, float s ) { return new Color4( a.Alpha * s, a.Red * s, a.Green * s, a.Blue * s ); }
		public static Color4 operator *( float s, Color4 a ) { return a * s; }
		public static implicit operator Color4( Color c ) { return new Color4( c ); }
		public static explicit operator int( Color4 c ) { return c.ToArgb(); }
	}
}

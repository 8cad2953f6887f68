// Stand-in for SlimDX (Direct3D 9 wrapper): vector math types Vector2, Vector3, Vector4, with the real arithmetic.
using System;
using System.Globalization;

namespace SlimDX
{
	[Serializable]
	public struct Vector2 : IEquatable<Vector2>
	{
		public float X;
		public float Y;

		public Vector2( float x, float y ) { X = x; Y = y; }

		public float Length() { return (float)Math.Sqrt( X * X + Y * Y ); }
		public float LengthSquared() { return X * X + Y * Y; }
		public void Normalize() { this = Normalize( this ); }

		public static Vector2 Normalize( Vector2 v )
		{
			float len = v.Length();
			return len == 0 ? v : new Vector2( v.X / len, v.Y / len );
		}
		public static float Dot( Vector2 a, Vector2 b ) { return a.X * b.X + a.Y * b.Y; }
		public static Vector2 CatmullRom( Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, float t )
		{
			float t2 = t * t, t3 = t2 * t;
			return new Vector2(
				Spline.CatmullRom( p0.X, p1.X, p2.X, p3.X, t, t2, t3 ),
				Spline.CatmullRom( p0.Y, p1.Y, p2.Y, p3.Y, t, t2, t3 ) );
		}

		public static Vector2 operator +( Vector2 a, Vector2 b ) { return new Vector2( a.X + b.X, a.Y + b.Y ); }
		public static Vector2 operator -( Vector2 a, Vector2 b ) { return new Vector2( a.X - b.X, a.Y - b.Y ); }
		public static Vector2 operator -( Vector2 a ) { return new Vector2( -a.X, -a.Y ); }
		public static Vector2 operator *( Vector2 a, float s ) { return new Vector2( a.X * s, a.Y * s ); }
		public static Vector2 operator *( float s, Vector2 a ) { return new Vector2( a.X * s, a.Y * s ); }
		public static Vector2 operator /( Vector2 a, float s ) { return new Vector2( a.X / s, a.Y / s ); }
		public static bool operator ==( Vector2 a, Vector2 b ) { return a.X == b.X && a.Y == b.Y; }
		public static bool operator !=( Vector2 a, Vector2 b ) { return !(a == b); }

		public bool Equals( Vector2 other ) { return this == other; }
		public override bool Equals( object obj ) { return obj is Vector2 && this == (Vector2)obj; }
		public override int GetHashCode() { return X.GetHashCode() ^ (Y.GetHashCode() * 31); }
		public override string ToString() { return string.Format( CultureInfo.CurrentCulture, "X:{0} Y:{1}", X, Y ); }
	}

	[Serializable]
	public struct Vector3 : IEquatable<Vector3>
	{
		public float X;
		public float Y;
		public float Z;

		public Vector3( float x, float y, float z ) { X = x; Y = y; Z = z; }
		public Vector3( float value ) { X = value; Y = value; Z = value; }
		public Vector3( Vector2 v, float z ) { X = v.X; Y = v.Y; Z = z; }

		public static Vector3 Zero { get { return new Vector3( 0, 0, 0 ); } }

		public float Length() { return (float)Math.Sqrt( X * X + Y * Y + Z * Z ); }
		public float LengthSquared() { return X * X + Y * Y + Z * Z; }
		public void Normalize() { this = Normalize( this ); }

		public static Vector3 Normalize( Vector3 v )
		{
			float len = v.Length();
			return len == 0 ? v : new Vector3( v.X / len, v.Y / len, v.Z / len );
		}
		public static float Dot( Vector3 a, Vector3 b ) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
		public static Vector3 Cross( Vector3 a, Vector3 b )
		{
			return new Vector3( a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X );
		}
		public static float DistanceSquared( Vector3 a, Vector3 b ) { return (a - b).LengthSquared(); }
		public static Vector3 Subtract( Vector3 a, Vector3 b ) { return a - b; }
		public static Vector3 Lerp( Vector3 a, Vector3 b, float t ) { return a + (b - a) * t; }
		public static Vector3 Minimize( Vector3 a, Vector3 b ) { return new Vector3( Math.Min( a.X, b.X ), Math.Min( a.Y, b.Y ), Math.Min( a.Z, b.Z ) ); }
		public static Vector3 Maximize( Vector3 a, Vector3 b ) { return new Vector3( Math.Max( a.X, b.X ), Math.Max( a.Y, b.Y ), Math.Max( a.Z, b.Z ) ); }
		public static Vector3 CatmullRom( Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t )
		{
			float t2 = t * t, t3 = t2 * t;
			return new Vector3(
				Spline.CatmullRom( p0.X, p1.X, p2.X, p3.X, t, t2, t3 ),
				Spline.CatmullRom( p0.Y, p1.Y, p2.Y, p3.Y, t, t2, t3 ),
				Spline.CatmullRom( p0.Z, p1.Z, p2.Z, p3.Z, t, t2, t3 ) );
		}

		/// <summary>Row vector (x, y, z, 1) times the matrix, divided by the resulting w.</summary>
		public static Vector3 TransformCoordinate( Vector3 v, Matrix m )
		{
			float x = v.X * m.M11 + v.Y * m.M21 + v.Z * m.M31 + m.M41;
			float y = v.X * m.M12 + v.Y * m.M22 + v.Z * m.M32 + m.M42;
			float z = v.X * m.M13 + v.Y * m.M23 + v.Z * m.M33 + m.M43;
			float w = v.X * m.M14 + v.Y * m.M24 + v.Z * m.M34 + m.M44;
			return new Vector3( x / w, y / w, z / w );
		}
		/// <summary>Row vector (x, y, z, 0) times the matrix: rotation and scale only.</summary>
		public static Vector3 TransformNormal( Vector3 v, Matrix m )
		{
			return new Vector3(
				v.X * m.M11 + v.Y * m.M21 + v.Z * m.M31,
				v.X * m.M12 + v.Y * m.M22 + v.Z * m.M32,
				v.X * m.M13 + v.Y * m.M23 + v.Z * m.M33 );
		}
		/// <summary>Screen point (pixels, depth in minZ..maxZ) back to world space through the inverse of worldViewProjection.</summary>
		public static Vector3 Unproject( Vector3 v, float x, float y, float width, float height, float minZ, float maxZ, Matrix worldViewProjection )
		{
			Vector3 ndc = new Vector3(
				(v.X - x) / width * 2f - 1f,
				-((v.Y - y) / height * 2f - 1f),
				(v.Z - minZ) / (maxZ - minZ) );
			return TransformCoordinate( ndc, Matrix.Invert( worldViewProjection ) );
		}
		public static Vector3 operator +( Vector3 a, Vector3 b ) { return new Vector3( a.X + b.X, a.Y + b.Y, a.Z + b.Z ); }
		public static Vector3 operator -( Vector3 a, Vector3 b ) { return new Vector3( a.X - b.X, a.Y - b.Y, a.Z - b.Z ); }
		public static Vector3 operator -( Vector3 a ) { return new Vector3( -a.X, -a.Y, -a.Z ); }
		public static Vector3 operator *( Vector3 a, float s ) { return new Vector3( a.X * s, a.Y * s, a.Z * s ); }
		public static Vector3 operator *( float s, Vector3 a ) { return new Vector3( a.X * s, a.Y * s, a.Z * s ); }
		public static Vector3 operator /( Vector3 a, float s ) { return new Vector3( a.X / s, a.Y / s, a.Z / s ); }
		public static bool operator ==( Vector3 a, Vector3 b ) { return a.X == b.X && a.Y == b.Y && a.Z == b.Z; }
		public static bool operator !=( Vector3 a, Vector3 b ) { return !(a == b); }

		public bool Equals( Vector3 other ) { return this == other; }
		public override bool Equals( object obj ) { return obj is Vector3 && this == (Vector3)obj; }
		public override int GetHashCode() { return X.GetHashCode() ^ (Y.GetHashCode() * 31) ^ (Z.GetHashCode() * 961); }
		public override string ToString() { return string.Format( CultureInfo.CurrentCulture, "X:{0} Y:{1} Z:{2}", X, Y, Z ); }
	}

	[Serializable]
	public struct Vector4 : IEquatable<Vector4>
	{
		public float X;
		public float Y;
		public float Z;
		public float W;

		public Vector4( float x, float y, float z, float w ) { X = x; Y = y; Z = z; W = w; }

		public float LengthSquared() { return X * X + Y * Y + Z * Z + W * W; }

		/// <summary>Row vector times the matrix.</summary>
		public static Vector4 Transform( Vector4 v, Matrix m )
		{
			return new Vector4(
				v.X * m.M11 + v.Y * m.M21 + v.Z * m.M31 + v.W * m.M41,
				v.X * m.M12 + v.Y * m.M22 + v.Z * m.M32 + v.W * m.M42,
				v.X * m.M13 + v.Y * m.M23 + v.Z * m.M33 + v.W * m.M43,
				v.X * m.M14 + v.Y * m.M24 + v.Z * m.M34 + v.W * m.M44 );
		}

		public static Vector4 operator +( Vector4 a, Vector4 b ) { return new Vector4( a.X + b.X, a.Y + b.Y, a.Z + b.Z, a.W + b.W ); }
		public static Vector4 operator -( Vector4 a, Vector4 b ) { return new Vector4( a.X - b.X, a.Y - b.Y, a.Z - b.Z, a.W - b.W ); }
		public static Vector4 operator -( Vector4 a ) { return new Vector4( -a.X, -a.Y, -a.Z, -a.W ); }
		public static Vector4 operator *( Vector4 a, float s ) { return new Vector4( a.X * s, a.Y * s, a.Z * s, a.W * s ); }
		public static Vector4 operator *( float s, Vector4 a ) { return a * s; }
		public static Vector4 operator /( Vector4 a, float s ) { return new Vector4( a.X / s, a.Y / s, a.Z / s, a.W / s ); }
		public static bool operator ==( Vector4 a, Vector4 b ) { return a.X == b.X && a.Y == b.Y && a.Z == b.Z && a.W == b.W; }
		public static bool operator !=( Vector4 a, Vector4 b ) { return !(a == b); }

		public bool Equals( Vector4 other ) { return this == other; }
		public override bool Equals( object obj ) { return obj is Vector4 && this == (Vector4)obj; }
		public override int GetHashCode() { return X.GetHashCode() ^ (Y.GetHashCode() * 31) ^ (Z.GetHashCode() * 961) ^ (W.GetHashCode() * 29791); }
		public override string ToString() { return string.Format( CultureInfo.CurrentCulture, "X:{0} Y:{1} Z:{2} W:{3}", X, Y, Z, W ); }
	}

	static class Spline
	{
		/// <summary>Catmull-Rom: passes through p1 at t = 0 and p2 at t = 1.</summary>
		public static float CatmullRom( float p0, float p1, float p2, float p3, float t, float t2, float t3 )
		{
			return 0.5f * (2f * p1 + (p2 - p0) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 + (3f * p1 - p0 - 3f * p2 + p3) * t3);
		}
	}
}

// Stand-in for SlimDX (Direct3D 9 wrapper): Plane, BoundingBox, BoundingSphere, Ray with the real intersection tests.
using System;
using System.Collections.Generic;

namespace SlimDX
{
	[Serializable]
	public struct Plane
	{
		public Vector3 Normal;
		public float D;

		public Plane( float a, float b, float c, float d ) { Normal = new Vector3( a, b, c ); D = d; }
		/// <summary>The plane through three points; its unit normal is (p2 - p1) x (p3 - p1).</summary>
		public Plane( Vector3 p1, Vector3 p2, Vector3 p3 )
		{
			Normal = Vector3.Normalize( Vector3.Cross( p2 - p1, p3 - p1 ) );
			D = -Vector3.Dot( Normal, p1 );
		}

		/// <summary>Plane equation at the point; for (x, y, z, 1) the signed distance when the normal has unit length.</summary>
		public static float Dot( Plane p, Vector4 point ) { return p.Normal.X * point.X + p.Normal.Y * point.Y + p.Normal.Z * point.Z + p.D * point.W; }

		public static Plane Normalize( Plane p )
		{
			float len = p.Normal.Length();
			if( len == 0 )
				return p;
			return new Plane( p.Normal.X / len, p.Normal.Y / len, p.Normal.Z / len, p.D / len );
		}

		/// <summary>Where the line through start and end meets the plane; false when the line runs parallel to it.</summary>
		public static bool Intersects( Plane p, Vector3 start, Vector3 end, out Vector3 point )
		{
			Vector3 dir = end - start;
			float denom = Vector3.Dot( p.Normal, dir );
			if( denom == 0 )
			{
				point = Vector3.Zero;
				return false;
			}
			float t = -(Vector3.Dot( p.Normal, start ) + p.D) / denom;
			point = start + dir * t;
			return true;
		}
	}

	[Serializable]
	public struct BoundingBox
	{
		public Vector3 Minimum;
		public Vector3 Maximum;

		public BoundingBox( Vector3 minimum, Vector3 maximum ) { Minimum = minimum; Maximum = maximum; }

		public static BoundingBox FromPoints( IList<Vector3> points )
		{
			Vector3 min = new Vector3( float.MaxValue ), max = new Vector3( float.MinValue );
			foreach( Vector3 p in points )
			{
				min = Vector3.Minimize( min, p );
				max = Vector3.Maximize( max, p );
			}
			return new BoundingBox( min, max );
		}

		public static bool Intersects( BoundingBox box, Ray ray, out float distance ) { return Ray.Intersects( ray, box, out distance ); }
	}

	[Serializable]
	public struct BoundingSphere
	{
		public Vector3 Center;
		public float Radius;

		public BoundingSphere( Vector3 center, float radius ) { Center = center; Radius = radius; }

		/// <summary>Centre at the mean of the points, radius to the farthest point.</summary>
		public static BoundingSphere FromPoints( IList<Vector3> points )
		{
			Vector3 center = Vector3.Zero;
			if( points.Count == 0 )
				return new BoundingSphere( center, 0 );
			foreach( Vector3 p in points )
				center += p;
			center /= points.Count;
			float r2 = 0;
			foreach( Vector3 p in points )
				r2 = Math.Max( r2, Vector3.DistanceSquared( center, p ) );
			return new BoundingSphere( center, (float)Math.Sqrt( r2 ) );
		}

		public static bool Intersects( BoundingSphere sphere, Ray ray, out float distance ) { return Ray.Intersects( ray, sphere, out distance ); }
	}

	[Serializable]
	public struct Ray
	{
		public Vector3 Position;
		public Vector3 Direction;

		public Ray( Vector3 position, Vector3 direction ) { Position = position; Direction = direction; }

		/// <summary>
		/// Distance along the ray (in units of Direction) to where it enters the sphere, 0 if it starts inside;
		/// false when it misses or the sphere lies behind.
		/// </summary>
		public static bool Intersects( Ray ray, BoundingSphere sphere, out float distance )
		{
			Vector3 m = ray.Position - sphere.Center;
			float a = Vector3.Dot( ray.Direction, ray.Direction );
			float b = Vector3.Dot( m, ray.Direction );
			float c = Vector3.Dot( m, m ) - sphere.Radius * sphere.Radius;
			distance = 0;
			if( c <= 0 )
				return true;
			if( b > 0 || a == 0 )
				return false;
			float disc = b * b - a * c;
			if( disc < 0 )
				return false;
			distance = (-b - (float)Math.Sqrt( disc )) / a;
			return true;
		}

		/// <summary>Slab test: distance along the ray to where it enters the box, 0 if it starts inside.</summary>
		public static bool Intersects( Ray ray, BoundingBox box, out float distance )
		{
			float tmin = 0, tmax = float.MaxValue;
			distance = 0;
			float[] o = { ray.Position.X, ray.Position.Y, ray.Position.Z };
			float[] d = { ray.Direction.X, ray.Direction.Y, ray.Direction.Z };
			float[] lo = { box.Minimum.X, box.Minimum.Y, box.Minimum.Z };
			float[] hi = { box.Maximum.X, box.Maximum.Y, box.Maximum.Z };
			for( int i = 0; i < 3; i++ )
			{
				if( d[i] == 0 )
				{
					if( o[i] < lo[i] || o[i] > hi[i] )
						return false;
					continue;
				}
				float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
				if( t1 > t2 ) { float t = t1; t1 = t2; t2 = t; }
				tmin = Math.Max( tmin, t1 );
				tmax = Math.Min( tmax, t2 );
				if( tmin > tmax )
					return false;
			}
			distance = tmin;
			return true;
		}
	}
}

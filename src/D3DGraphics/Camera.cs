/*
 * Holds a look-at camera and combines its view matrix with a projection supplied by the caller for
 * visibility work. BuildViewFrustum extracts the six clipping planes from the combined matrix and
 * stores them. SphereInFrustum tests against those stored planes, so it needs a prior
 * BuildViewFrustum call and sees changes to Pos, LookAt or Up only after the next one.
 * ReduceBoundingBoxForFrustum rebuilds the view matrix itself and shrinks a world-space box to the
 * part the camera can see.
 */
using SlimDX;
using System;
using Armada2526.SlimDX;

namespace Armada2526.D3DGraphics
{
	class Camera
	{
		public Camera(Vector3 pos, Vector3 lookAt, Vector3 up)
		{
			this.Pos = pos;
			this.LookAt = lookAt;
			this.Up = up;
		}

		public Vector3 Pos { get; set; }
		public Vector3 LookAt { get; set; }
		public Vector3 Up { get; set; }

		/// <summary>
		/// Null until BuildViewFrustum runs; entries 0 to 5 are the left, right, top, bottom, near
		/// and far planes.
		/// </summary>
		Plane[] m_frustum = null;
		public Plane[] Frustum
		{
			get
			{
				return this.m_frustum;
			}
		}

		public void BuildViewFrustum(Matrix mProj)
		{
			// The left-handed look-at view times the projection gives a row-vector world-to-clip
			// transform; each plane below is the fourth column plus or minus one of the others.
			Matrix mView = Matrix.LookAtLH(this.Pos, this.LookAt, this.Up);
			Matrix mViewProj = mView * mProj;


			m_frustum = new Plane[6];

			/* Left clipping plane */
			float a = mViewProj.M14 + mViewProj.M11;
			float b = mViewProj.M24 + mViewProj.M21;
			float c = mViewProj.M34 + mViewProj.M31;
			float d = mViewProj.M44 + mViewProj.M41;
			m_frustum[0] = new Plane(a, b, c, d);

			/* Right clipping plane */
			a = mViewProj.M14 - mViewProj.M11;
			b = mViewProj.M24 - mViewProj.M21;
			c = mViewProj.M34 - mViewProj.M31;
			d = mViewProj.M44 - mViewProj.M41;
			m_frustum[1] = new Plane(a, b, c, d);

			/* Top clipping plane */
			a = mViewProj.M14 - mViewProj.M12;
			b = mViewProj.M24 - mViewProj.M22;
			c = mViewProj.M34 - mViewProj.M32;
			d = mViewProj.M44 - mViewProj.M42;
			m_frustum[2] = new Plane(a, b, c, d);

			/* Bottom clipping plane */
			a = mViewProj.M14 + mViewProj.M12;
			b = mViewProj.M24 + mViewProj.M22;
			c = mViewProj.M34 + mViewProj.M32;
			d = mViewProj.M44 + mViewProj.M42;
			m_frustum[3] = new Plane(a, b, c, d);

			/* Near clipping plane */
			a = mViewProj.M13;
			b = mViewProj.M23;
			c = mViewProj.M33;
			d = mViewProj.M43;
			// The near plane uses the third column alone because Direct3D clip depth starts at 0
			// rather than -w.
			m_frustum[4] = new Plane(a, b, c, d);

			/* Far clipping plane */
			a = mViewProj.M14 - mViewProj.M13;
			b = mViewProj.M24 - mViewProj.M23;
			c = mViewProj.M34 - mViewProj.M33;
			d = mViewProj.M44 - mViewProj.M43;
			m_frustum[5] = new Plane(a, b, c, d);

			// Normalize the planes
			for (int i = 0; i < 6; i++)
			{
				// Normalizing makes Plane.Dot return a true signed distance, which SphereInFrustum
				// compares with the radius.
				m_frustum[i] = Plane.Normalize(m_frustum[i]);
			}
		}

		public bool SphereInFrustum(Vector3 position, float radius)
		{
			// w = 1 so the plane's d term is included in the dot product.
			Vector4 center = new Vector4(position.X, position.Y, position.Z, 1);
			// A sphere is rejected as soon as it lies wholly behind any one plane; the test can
			// accept a sphere just outside a frustum corner, but never rejects one that reaches
			// inside.
			for (int i = 0; i < 6; i++)
			{
				float distance = Plane.Dot(m_frustum[i], center) + radius;
				if (distance < 0) //i.e. it's outside (in the -ve normal direction) by at least the radius - must be out
					return false;
			}
			return true; //in
		}

		public BoundingBox ReduceBoundingBoxForFrustum(BoundingBox bb, Matrix mProj)
		{
			Matrix mView = Matrix.LookAtLH(this.Pos, this.LookAt, this.Up);
			Matrix mViewProj = mView * mProj;

			// Get projected corners positions
			
			Vector3[] cubeCorners = Helper.CornersFromBoundingBox(bb);
			for (int i = 0; i < 8; i++)
			{
				Vector4 p = new Vector4(cubeCorners[i].X, cubeCorners[i].Y, cubeCorners[i].Z, 1.0f);
				p = Vector4.Transform(p, mViewProj);

				// Corners with positive clip z get the perspective divide into normalized device
				// coordinates.
				if (p.Z > 0)
				{
					p *= 1.0f / p.W;
					cubeCorners[i] = new Vector3(p.X, p.Y, p.Z);
				}
				else	//behind camera - have to be careful that it gets off/onto the right side of screen
				{
					// The signs of clip x and y choose which screen edge the corner is pushed to,
					// at depth 0.
					float x = (p.X < 0) ? -1 : 1;
					float y = (p.Y < 0) ? -1 : 1;
					cubeCorners[i] = new Vector3(x, y, 0);
				}
			}


			// The box around the projected corners is then limited to the visible volume: x and y
			// in [-1, 1], depth in [0, 1].
			BoundingBox newBB = BoundingBox.FromPoints(cubeCorners);
			Vector3 mi = newBB.Minimum;
			Vector3 ma = newBB.Maximum;

			// Clamp to unit cube
			if (mi.X < -1) mi.X = -1;
			if (ma.X > 1) ma.X = 1;
			if (mi.Y < -1) mi.Y = -1;
			if (ma.Y > 1) ma.Y = 1;
			if (mi.Z < 0) mi.Z = 0;
			if (ma.Z > 1) ma.Z = 1;

			newBB = new BoundingBox(mi, ma);

			// Get unprojected corners positions			
			cubeCorners = Helper.CornersFromBoundingBox(newBB);
			// The clamped box's corners go back through the inverse projection, the perspective
			// divide and the inverse view to reach world space.
			Matrix invView = Helper.InvertRotateTranslate(mView);
			Matrix invProj = Helper.InvertProjection(mProj);
			for (int i = 0; i < 8; i++)
			{
				Vector4 p = new Vector4(cubeCorners[i].X, cubeCorners[i].Y, cubeCorners[i].Z, 1.0f);
				p = Vector4.Transform(p, invProj);
				p *= 1.0f / p.W;
				p = Vector4.Transform(p, invView);
				cubeCorners[i].X = p.X;
				cubeCorners[i].Y = p.Y;
				cubeCorners[i].Z = p.Z;
			}


			// The world-space box around those corners is clamped to the input box, so the result
			// never extends beyond bb.
			newBB = BoundingBox.FromPoints(cubeCorners);
			mi = newBB.Minimum;
			ma = newBB.Maximum;

			// Clamp again (should be unclamped anyway)
			if (mi.X < bb.Minimum.X) mi.X = bb.Minimum.X;
			if (ma.X > bb.Maximum.X) ma.X = bb.Maximum.X;
			if (mi.Y < bb.Minimum.Y) mi.Y = bb.Minimum.Y;
			if (ma.Y > bb.Maximum.Y) ma.Y = bb.Maximum.Y;
			if (mi.Z < bb.Minimum.Z) mi.Z = bb.Minimum.Z;
			if (ma.Z > bb.Maximum.Z) ma.Z = bb.Maximum.Z;

			newBB = new BoundingBox(mi, ma);
			return newBB;
		}

	}
}

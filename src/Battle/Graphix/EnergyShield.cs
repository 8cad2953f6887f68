/*
 * Builds four unit-sphere meshes at falling detail and draws each object's shield as a scaled,
 * translucent ellipsoid with a scrolling texture. It also answers geometric queries against that
 * ellipsoid. CreateShieldMeshes must run first to fill the static mesh array and textures, and
 * ReleaseResources hands them back. Drawing is bracketed: SetShieldRenderStates or
 * SetSelectionRenderStates sets device state and the shared material, RenderShield then draws one
 * object with a mesh chosen by camera distance, and RestoreRenderState turns off the texture
 * transform, wrapping and light 1. ClosestPointOnShield and LineIntersectsShield map points into
 * the object's frame and test them against the same ellipsoid.
 */
#region Using directives

using System;
using SlimDX;
using SlimDX.Direct3D9;
using Armada2526.Battle.Graphix;
using Armada2526.Battle.UI;
using Armada2526.D3DGraphics;
using Armada2526.SlimDX;

#endregion

namespace Armada2526.Battle.Graphix
{
	class EnergyShield
	{
		/// <summary>
		/// RenderShield scales this sphere per axis by shield width, length and height, so with
		/// radius 1 those sizes become the ellipsoid's semi-axes.
		/// </summary>
		const float Radius = 1f;

		/// <summary>
		/// One sphere mesh for a given ring count, with its buffers held in the base class's IB and
		/// VB. Vertices run from the south pole, through the rings in order of rising latitude, to
		/// the north pole. For numRings 4 that is rings of 4, 8 and 4 vertices plus two poles, 18
		/// vertices and 32 triangles.
		/// </summary>
		class LodDetails : BufferPairRef
		{
			public int numVerts, numTris, numRings;

			public LodDetails(int nr)
				: base(Pool.Default)
			{
				numRings = nr;
				Create();
			}

			/// <summary>
			/// Rebuilds both buffers from numRings alone, so it can be run again after the
			/// constructor's call.
			/// </summary>
			public override void Create()
			{
				// These counts hold only for an even numRings, where the ring sizes sum to
				// numRings squared. With 5 rings they sum to 24, not 25.
				numVerts = 2 + numRings * numRings;
				numTris = 2 * numRings * numRings;
				int ni = numTris * 3;
				// The true argument makes the indices 16-bit, two bytes each, so numVerts must
				// stay below 65536. The 20-ring mesh has 402.
				IndexBuffer ib = new IndexBuffer(DX3D.Device, ni * 2, Usage.None, Pool.Default, true);
				VertexBuffer vb = new VertexBuffer(DX3D.Device, numVerts * CustomVertex.PositionNormalTextured.Size,
					Usage.None, CustomVertex.PositionNormalTextured.Format, Pool.Default);
				IB = ib;
				VB = vb;

				// fill the vertex buffer
				DataStream ds = vb.Lock(0, 0, LockFlags.None);

				CustomVertex.PositionNormalTextured pv;
				Vector3 uv = Vector3.Zero;
				float tu = 0, tv = 0;
				// The south pole sits at y = -Radius with texture v 0, and later rings climb
				// toward +Radius as i grows.
				uv = new Vector3(0, -Radius, 0);
				Vector3 nv = uv;
				nv.Normalize();
  				pv = new CustomVertex.PositionNormalTextured(uv, nv, tu, tv);
				ds.Write(pv);
				for (int i = 1; i < numRings; ++i)
				{
					// th is the polar angle measured from the south pole, and rad is the ring's
					// radius in the XZ plane.
					double th = i * Math.PI / numRings;
					double rad = Radius * Math.Sin(th);
					uv.Y = -(float)(Radius * Math.Cos(th));
					// Ring sizes grow by 4 up to the middle ring and shrink by 4 after it. For
					// example, numRings 8 gives rings of 4, 8, 12, 16, 12, 8 and 4 vertices.
					int verts = (i <= numRings / 2) ? i * 4 : (numRings - i) * 4;
					for (int j = 0; j < verts; ++j)
					{
						double ph = 2 * Math.PI * j / verts;
						uv.X = (float)(Math.Cos(ph) * rad);
						uv.Z = (float)(Math.Sin(ph) * rad);
						// No seam vertex at u = 1 is written, so the last triangle of each ring
						// joins back to the vertex with u 0.
						tu = (float)j / verts;
						tv = (float)i / numRings;
 						// The sphere is centred on the origin, so the normalised position is the
 						// outward normal.
 						nv = uv;
						nv.Normalize();
  						pv = new CustomVertex.PositionNormalTextured(uv, nv, tu, tv);
						ds.Write(pv);
					}
				}
				tu = 0;
				tv = 1;
				// The north pole is written last, so its index is numVerts - 1.
				uv = new Vector3(0, Radius, 0);
				nv = uv;
				nv.Normalize();
  				pv = new CustomVertex.PositionNormalTextured(uv, nv, tu, tv);
				ds.Write(pv);

				vb.Unlock();

				// Fill the index buffer
				DataStream istm = ib.Lock(0, 0, LockFlags.None);
				ushort ii1, ii2, ii3;
				// These four triangles fan from the south pole (index 0) to the first ring
				// (indices 1 to 4), and the last one closes back to index 1.
				ii1 = 0;
				ii2 = 1;
				ii3 = 2;
				istm.Write(ii1);
				istm.Write(ii2);
				istm.Write(ii3);
				ii2++; ii3++;
				istm.Write(ii1);
				istm.Write(ii2);
				istm.Write(ii3);
				ii2++; ii3++;
				istm.Write(ii1);
				istm.Write(ii2);
				istm.Write(ii3);
				ii2++; ii3 = 1;
				istm.Write(ii1);
				istm.Write(ii2);
				istm.Write(ii3);

				// Each pass joins a ring of 4*ring vertices to the next ring, which has 4 more, up
				// to the middle ring. Each pair yields vertsTop + vertsBottom triangles, so for
				// rings of 4 and 8 that is 12.
				int startOfTopRing = 1;
				int startOfBottomRing = 1 + 4;
				for (int ring = 1; ring < numRings / 2; ++ring)
				{
					int vertsTop = 4 * ring;
					int vertsBottom = vertsTop + 4;
					int sBottom = startOfBottomRing;
					for (int i = 0; i < vertsTop; ++i)
					{
						// The first step adds the wrap triangle, which joins this ring's first
						// vertex to the last vertex of the larger ring.
						if (i == 0)
						{
							ii1 = (ushort)(i + startOfTopRing);
							ii2 = (ushort)((sBottom + vertsBottom - 1));
							ii3 = (ushort)sBottom;
							istm.Write(ii1);
							istm.Write(ii2);
							istm.Write(ii3);
						}
						ii1 = (ushort)(i + startOfTopRing);
						ii2 = (ushort)sBottom;
						ii3 = (ushort)(sBottom + 1);
						istm.Write(ii1);
						istm.Write(ii2);
						istm.Write(ii3);
						// At the three quarter points after the first (i a multiple of ring), one
						// extra triangle fans over an extra vertex of the larger ring. Together
						// with the wrap triangle, this covers the 4 extra vertices.
						if (i != 0 && (i % ring) == 0)
						{
							ii2 = ii3;
							ii3 = (ushort)(sBottom + 2);
							istm.Write(ii1);
							istm.Write(ii2);
							istm.Write(ii3);
							sBottom += 1;
						}
						ii2 = ii3;
						ii3 = (ushort)((i + 1) % vertsTop + startOfTopRing);
						istm.Write(ii1);
						istm.Write(ii2);
						istm.Write(ii3);
						sBottom += 1;
					}
					startOfTopRing = startOfBottomRing;
					startOfBottomRing += vertsBottom;
				}
				// From the middle ring upward, steps whose i is not a multiple of step add a
				// triangle that advances along the smaller ring. The modulo wraps that index back
				// to the start of the ring.
				for (int ring = numRings / 2; ring < numRings - 1; ++ring)
				{
					int step = numRings - ring;
					// a ring with 4*step verts becomes one with 4*(step-1) verts
					int vertsTop = 4 * step;
					int vertsBottom = vertsTop - 4;
					int sBottom = startOfBottomRing;
					for (int i = 0; i < vertsTop; ++i)
					{
						if ((i % step) != 0)
						{
							ii1 = (ushort)(i + startOfTopRing);
							ii2 = (ushort)sBottom;
							ii3 = (ushort)((sBottom + 1 - startOfBottomRing) % vertsBottom + startOfBottomRing);
							istm.Write(ii1);
							istm.Write(ii2);
							istm.Write(ii3);
							sBottom = (ushort)((sBottom + 1 - startOfBottomRing) % vertsBottom + startOfBottomRing);
						}
						ii1 = (ushort)(i + startOfTopRing);
						ii2 = (ushort)sBottom;
						ii3 = (ushort)((i + 1) % vertsTop + startOfTopRing);
						istm.Write(ii1);
						istm.Write(ii2);
						istm.Write(ii3);
					}
					startOfTopRing = startOfBottomRing;
					startOfBottomRing += vertsBottom;
				}
				// This fans the last ring of 4 vertices to the north pole, which is the final
				// vertex and now sits at startOfBottomRing.
				ii1 = (ushort)startOfTopRing;
				ii2 = (ushort)startOfBottomRing;
				ii3 = (ushort)(startOfTopRing + 1);
				istm.Write(ii1);
				istm.Write(ii2);
				istm.Write(ii3);
				ii1++;
				ii3++;
				istm.Write(ii1);
				istm.Write(ii2);
				istm.Write(ii3);
				ii1++;
				ii3++;
				istm.Write(ii1);
				istm.Write(ii2);
				istm.Write(ii3);
				ii1++;
				ii3 = (ushort)(startOfTopRing);
				istm.Write(ii1);
				istm.Write(ii2);
				istm.Write(ii3);
				ib.Unlock();
			}
		}

		/// <summary>
		/// These are static and shared by every shield, and they stay null until CreateShieldMeshes
		/// runs.
		/// </summary>
		static LodDetails[] lods;
		static D3DGraphics.TextureRef shieldTexture;
		static D3DGraphics.TextureRef selectedTexture;
		/// <summary>
		/// SetCommonRenderStates rebuilds this material and RenderShield sets its emissive colour,
		/// so one of the SetXRenderStates methods must run before RenderShield.
		/// </summary>
		static Material material;

		public static void CreateShieldMeshes()
		{
			lods = new LodDetails[4];
			lods[0] = new LodDetails(20);
			lods[1] = new LodDetails(12);
			lods[2] = new LodDetails(8);
			lods[3] = new LodDetails(4);
 			// Each mesh is registered with the image manager, and ReleaseResources passes the same
 			// objects to ReleaseBuffer.
 			foreach (LodDetails lod in lods)
				Battle.ImageManager.RegisterBuffer(lod);
			shieldTexture = Battle.ImageManager.LoadTexture(@"Art\Effects\Shield.png");
			selectedTexture = Battle.ImageManager.LoadTexture(@"Art\Effects\SelectedShield.dds");
		}

 		public static void ReleaseResources()
		{
			// This uses the textures and array set by CreateShieldMeshes, so it must follow that
			// call.
			shieldTexture.DecRefCount();
			selectedTexture.DecRefCount();
			foreach (LodDetails lod in lods)
				Battle.ImageManager.ReleaseBuffer(lod);
		}

		public static void RenderShield(MilitaryObject mo, BattleViewer bv, int baseColor, float scale)
		{
			Device d = DX3D.Device;
			try
			{
				Vector3 diff = mo.Pos3 - bv.CameraPos;
				// The distance is squared, so the thresholds mean 2000, 6000 and 12000 units. For
				// example, a shield 5000 units away gives 25,000,000 and uses the 12-ring mesh.
				float camDist = diff.LengthSquared();
				LodDetails ld;
				if (camDist < 4000000)
					ld = lods[0];
				else if (camDist < 36000000)
					ld = lods[1];
				else if (camDist < 144000000)
					ld = lods[2];
				else
					ld = lods[3];

				// The row-vector order scales first, then shifts by CenterOffset in model space,
				// then applies the object's world transform.
				Matrix w = Matrix.Scaling(mo.ShieldWidth * scale, mo.ShieldLength * scale, mo.ShieldHeight * scale);
				Matrix mTrans = Matrix.Translation(mo.CenterOffset);
				Matrix mw2 = w * mTrans * mo.ToWorldMatrix;
				d.SetTransform(TransformState.World, mw2);
				// baseColor does two jobs. It is the emissive colour, and its alpha, through the
				// stage constant, is the shield's opacity in shield mode and scales the texture
				// alpha in selection mode.
				material.Emissive = new Color4(baseColor);
				d.Material = material;
				d.SetTextureStageState(0, TextureStage.Constant, baseColor);
				d.Indices = ld.IB;
				d.SetStreamSource(0, ld.VB, 0, CustomVertex.PositionNormalTextured.Size);
				d.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, ld.numVerts, 0, ld.numTris);
			}
			catch (Exception) { } // swallow the errors for this non-critical drawing function
		}

		/// <summary>
		/// These texture scroll offsets advance once per call of the matching SetXRenderStates
		/// method and are kept between 0 and 1.
		/// </summary>
		static float xAngleShield, yAngleShield;
		static float xAngleSelected, yAngleSelected;

		public static void SetShieldRenderStates(BattleViewer bv)
		{
			Device d = DX3D.Device;
			d.SetTexture(0, shieldTexture.Texture);
			// Alpha comes only from the constant, and the blend adds source times alpha onto the
			// frame, so shields only brighten what lies behind them.
			d.SetTextureStageState(0, TextureStage.AlphaOperation, (int)TextureOperation.SelectArg1);
			d.SetTextureStageState(0, TextureStage.AlphaArg1, (int)TextureArgument.Constant);
			d.SetRenderState(RenderState.SourceBlend, Blend.SourceAlpha);
			d.SetRenderState(RenderState.DestinationBlend, Blend.One);
			d.SetRenderState(RenderState.SpecularEnable, true);

			const float ShimmerXSpeed = .010f, ShimmerYSpeed = .0087f;
			// Each call adds a fixed step. For example, x passes 1 after about 100 calls and then
			// drops back by 1.
			xAngleShield += ShimmerXSpeed;
			yAngleShield += ShimmerYSpeed;
			if (xAngleShield > 1.0f)
				xAngleShield -= 1.0f;
			if (yAngleShield > 1.0f)
				yAngleShield -= 1.0f;
			SetCommonRenderStates(bv, xAngleShield, yAngleShield);
		}

		public static void SetSelectionRenderStates(BattleViewer bv)
		{
			Device d = DX3D.Device;
			d.SetTexture(0, selectedTexture.Texture);
			// Here the texture alpha is multiplied by the constant alpha and blended with standard
			// transparency instead of being added.
			d.SetTextureStageState(0, TextureStage.AlphaOperation, (int)TextureOperation.Modulate);
			d.SetTextureStageState(0, TextureStage.AlphaArg1, (int)TextureArgument.Texture);
			d.SetTextureStageState(0, TextureStage.AlphaArg2, (int)TextureArgument.Constant);
			d.SetRenderState(RenderState.SourceBlend, Blend.SourceAlpha);
			d.SetRenderState(RenderState.DestinationBlend, Blend.InverseSourceAlpha);
			d.SetRenderState(RenderState.SpecularEnable, false);

			// Only v scrolls here, at about three and a half times the shield's y rate.
			const float ShimmerXSpeed = 0f, ShimmerYSpeed = .030f;
			xAngleSelected += ShimmerXSpeed;
			yAngleSelected += ShimmerYSpeed;
			if (xAngleSelected > 1.0f)
				xAngleSelected -= 1.0f;
			if (yAngleSelected > 1.0f)
				yAngleSelected -= 1.0f;
			SetCommonRenderStates(bv, xAngleSelected, yAngleSelected);
		}

		private static void SetCommonRenderStates(BattleViewer bv, float xAngle, float yAngle)
		{
			Device d = DX3D.Device;
			// The colour is the texture times the lit diffuse colour; the emissive colour set per
			// shield feeds into that.
			d.SetTextureStageState(0, TextureStage.ColorOperation, (int)TextureOperation.Modulate);
			d.SetTextureStageState(0, TextureStage.ColorArg1, (int)TextureArgument.Texture);
			d.SetTextureStageState(0, TextureStage.ColorArg2, (int)TextureArgument.Diffuse);
			d.SetRenderState(RenderState.AlphaBlendEnable, true);
			// With no culling, the far inside of the ellipsoid is drawn too. Depth is tested but
			// not written, so these translucent surfaces hide nothing drawn after them.
			d.SetRenderState(RenderState.CullMode, Cull.None);
			d.SetRenderState(RenderState.ZEnable, true);
			d.SetRenderState(RenderState.ZWriteEnable, false);

			d.VertexFormat = CustomVertex.PositionNormalTextured.Format;

			// A fresh material on each call clears the emissive colour left by the last
			// RenderShield call.
			material = new Material();
			material.Specular = new Color4(1f, 1f, 1f);
			material.Power = 15;

			d.Material = material;
			d.SetSamplerState(0, SamplerState.MagFilter, (int)TextureFilter.Linear);
			d.SetSamplerState(0, SamplerState.MinFilter, (int)TextureFilter.Linear);
			d.SetSamplerState(0, SamplerState.MipFilter, (int)TextureFilter.Linear);

			Light light;
			light = new Light();
			light.Position = bv.CameraPos;
			light.Type = LightType.Directional;
			light.Ambient = new Color4(0);
			light.Specular = new Color4(1f, 1f, 1f);
			d.SetLight(1, light);
			// RestoreRenderState turns light 1 off again, but light 0 keeps the off state set
			// here.
			d.EnableLight(0, false);
			d.EnableLight(1, true);
			d.SetRenderState(RenderState.Lighting, true);

			// For two-component coordinates, Direct3D 9 takes the translation from the third row,
			// so M31 and M32 carry the offsets.
			Matrix mScrollMat = Matrix.Translation(xAngle, yAngle, 0);
			mScrollMat.M31 = xAngle;
			mScrollMat.M32 = yAngle;
			d.SetTransform(TransformState.Texture0, mScrollMat);
			d.SetRenderState(RenderState.Wrap0, TextureWrapping.All);
			d.SetTextureStageState(0, TextureStage.TextureTransformFlags, (int)TextureTransform.Count2);
		}

		/// <summary>
		/// Only the texture transform, the wrap mode and light 1 are reset; blending, depth
		/// writing, culling and lighting stay as they were set.
		/// </summary>
		public static void RestoreRenderState()
		{
			Device d = DX3D.Device;
			d.SetTextureStageState(0, TextureStage.TextureTransformFlags, (int)TextureTransform.Disable);
			d.SetRenderState(RenderState.Wrap0, TextureWrapping.None);
			d.EnableLight(1, false);
		}

		public static Vector3 ClosestPointOnShield(MilitaryObject mo, Vector3 p)
		{
			// The transpose of the world matrix with its translation zeroed acts as the inverse
			// rotation, which holds only while ToWorldMatrix carries no scaling.
			Matrix mInverse = mo.ToWorldMatrix;
			mInverse.M41 = mInverse.M42 = mInverse.M43 = 0;
			Matrix m = Matrix.Transpose(mInverse);
			Vector3 p1 = p - mo.Pos3;
			p1 = Vector3.TransformCoordinate(p1, m);

			// These are half the shield sizes, and the scale solved below is doubled so the point
			// lands on the drawn ellipsoid, whose semi-axes are the full sizes.
			float a = (float)mo.ShieldWidth / 2;
			float b = (float)mo.ShieldLength / 2;
			float c = (float)mo.ShieldHeight / 2;
			float a2 = a * a, b2 = b * b, c2 = c * c;
			float x2 = p1.X * p1.X, y2 = p1.Y * p1.Y, z2 = p1.Z * p1.Z;
			// sum is 1 on the half-size ellipsoid, and sqrt(1/sum) scales p1 along its own
			// direction onto it. For example, with all halves 50 and p1 at (0, 200, 0), sum is 16
			// and r is 0.25, doubled to 0.5, giving (0, 100, 0). A zero p1 makes sum 0 and the
			// result non-finite.
			float sum = x2 / a2 + y2 / b2 + z2 / c2;
			float mul = 1f / sum;
			float r = (float)Math.Sqrt(mul);
			r *= 2;

			Vector3 p2 = p1 * r;
			
			// CenterOffset is added only after the projection, and then the point goes back
			// through the full world transform.
			p2 += mo.CenterOffset;
			Vector3 v = Vector3.TransformCoordinate(p2, mo.ToWorldMatrix);
			return v;
		}

		// Returns true if intersecting, false otherwise
		internal static bool LineIntersectsShield(MilitaryObject m, Vector3 endPoint1, Vector3 endPoint2)
		{
			// Both ends are moved into model space, then made relative to the shield centre, then
			// passed through ModelToShieldMatrix into a frame where the shield is the unit sphere
			// at the origin.
			Matrix mInverse = m.ToModelMatrix;
			endPoint1 = Vector3.TransformCoordinate(endPoint1, mInverse);
			endPoint2 = Vector3.TransformCoordinate(endPoint2, mInverse);
			endPoint1 -= m.CenterOffset;
			endPoint2 -= m.CenterOffset;

			mInverse = m.ModelToShieldMatrix;
			endPoint1 = Vector3.TransformCoordinate(endPoint1, mInverse);
			endPoint2 = Vector3.TransformCoordinate(endPoint2, mInverse);

			Vector3 diff = endPoint2 - endPoint1;
			float segLength = diff.Length();
			diff.Normalize();
			// The ray runs from the first end toward the second, and dist is measured along it, so
			// a hit further than segLength lies past the second end.
			Ray r = new Ray(endPoint1, diff);
			BoundingSphere bs = new BoundingSphere(Vector3.Zero, 1f);
			float dist;
			bool intersects = BoundingSphere.Intersects(bs, r, out dist);
			if (!intersects)
				return false;
			// Compared with the segment's length in shield space.
			if (dist > segLength)
				return false;
			return true;
		}
	}
}

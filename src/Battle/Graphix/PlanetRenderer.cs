/*
 * Builds a sphere centred at Origin and draws it at one of three levels of detail, chosen by
 * camera distance, with an optional camera-facing atmosphere quad on top. Static helpers map
 * points to and from the sphere's surface and a latitude band. The sphere is made of eight
 * quarter-hemisphere pieces, split further into chunks that each own their buffers. The
 * constructor reads the ModelDetail setting and builds every level's QuadrantPart buffers on
 * DX3D.Device. It also takes reference-counted textures and, when shadow mapping is active, a
 * shared PlanetFX effect, all of which Dispose hands back. Render sets device state for a
 * shadow-map or colour pass, picks a level, draws the frustum-visible parts through RenderLods
 * and, on colour passes only, adds the atmosphere.
 */
using System;
using System.Collections.Generic;
using SlimDX;
using SlimDX.Direct3D9;
using System.Drawing;
using Cydato;
using static Armada2526.CoreGame.Star;

using D3D = SlimDX.Direct3D9;
using Armada2526.D3DGraphics;
using Armada2526.Properties;
using Armada2526.SlimDX;

namespace Armada2526.Battle.Graphix {
	internal class PlanetRenderer {
		private bool disposed;
		public const float Radius = 16000;
		private static int col = Color.Gray.ToArgb();
		/// <summary>
		/// Origin is declared before the pole fields because static field initializers run in
		/// textual order; placed after them, the poles would be built from a zero Origin.
		/// </summary>
		public static Vector3 Origin = new Vector3(0,0,17000);
		/// <summary>
		/// Each pole lies one Radius from Origin along one axis, e.g. ZMinusPole is (0,0,1000) and
		/// ZPole is (0,0,33000).
		/// </summary>
		public static Vector3 ZMinusPole = new Vector3(Origin.X, Origin.Y, Origin.Z - Radius);
		public static Vector3 ZPole = new Vector3(Origin.X, Origin.Y, Origin.Z + Radius);
		public static Vector3 YMinusPole = new Vector3(Origin.X, Origin.Y - Radius, Origin.Z);
		public static Vector3 YPole = new Vector3(Origin.X, Origin.Y + Radius, Origin.Z);
		public static Vector3 XMinusPole = new Vector3(Origin.X - Radius, Origin.Y , Origin.Z);
		public static Vector3 XPole = new Vector3(Origin.X + Radius, Origin.Y, Origin.Z);
		/// <summary>
		/// An angle in radians from the XY plane (it is passed to Math.Cos and
		/// Matrix.RotationAxis); InBounds and ConstrainToPlayableArea measure positions against it.
		/// </summary>
		public const float MinLat = 0.8975979f;

		/// <summary>
		/// One quarter of one hemisphere between two rings, held in its own managed vertex buffer
		/// and 16-bit index buffer with an AABB for culling. Quadrants 0-3 lie around the −Z pole
		/// and 4-7 around the +Z pole, and quadrant % 4 picks which quarter turn around Z the part
		/// spans.
		/// </summary>
		private class QuadrantPart {
			private bool disposed;

			public D3D.IndexBuffer ib;
			public D3D.VertexBuffer vb;
			/// <summary>
			/// Grows with every vertex written, so it encloses exactly this part's geometry;
			/// RenderLods tests it against the view frustum.
			/// </summary>
			public AABB boundingBox = new AABB();
			public int  numRings;
			public int  numVerts;
			public int  numTris;
			public int  numIndices;

			/// <summary>
			/// Ring k lies at angle k·(π/2)/totalRings from the pole and holds k+1 vertices, so
			/// ring totalRings sits on the equator at Z = Origin.Z. Vertices are written ring by
			/// ring in order, which the index pass below relies on.
			/// </summary>
			public QuadrantPart(int quadrant, int firstRing, int lastRing, int totalRings) {
				int segment = quadrant % 4;
				bool front = quadrant >= 4;
				this.numRings = totalRings;
				this.CreateBuffers(firstRing, lastRing);

                DataStream vs = vb.Lock(0, 0, LockFlags.None);
				CustomVertex.PositionNormalTextured v;
				Vector3 center = Vector3.Zero;
				int r = firstRing;
				// Ring 0 collapses to the single pole vertex; only a part starting at ring 0
				// writes it, and r is advanced so the loop does not write it again.
				if (firstRing == 0) {
					float tu = front ? 0.75f : 0.25f, tv = 0.5f;
					float z = front ? Origin.Z + Radius : Origin.Z - Radius;
					center = new Vector3(Origin.X, Origin.Y, z);
					Vector3 n = center - Origin;
					n.Normalize();
					v = new CustomVertex.PositionNormalTextured(center, n, tu, tv);
					vs.Write(v);
					boundingBox.IncludePoint(center);
					r++;
				}
				for (int ring = r; ring <= lastRing; ring++) {
					// For example, with totalRings 48, ring 24 has ringAngle π/4, giving a ring
					// radius of about 11314 and a Z offset of the same size from Origin.
					double ringAngle = ring * (Math.PI / 2) / totalRings;

					// Compute the size of this ring:
					double ringSize = Radius * Math.Sin(ringAngle);
					if (front) {
						center.Z = Origin.Z + ((float)(Radius * Math.Cos(ringAngle)));
					} else {
						center.Z = Origin.Z - ((float)(Radius * Math.Cos(ringAngle)));
					}

					// Compute the vertices in the ring:
					int numRingVerts = ring + 1;
					for (int i = 0; i < numRingVerts; i++) {
						// Vertices sweep a quarter turn: i runs 0..ring, so the angle goes from
						// segment·π/2 to (segment+1)·π/2 inclusive, e.g. ring 3 in segment 1 gives
						// π/2, 2π/3, 5π/6, π. The last vertex repeats the first of the
						// neighbouring segment; ring is at least 1 here, so ring·4 is never zero.
						double angle = (2 * Math.PI) * i / (ring * 4) + (segment * Math.PI / 2);
						center.X = ((float)(Math.Cos(angle) * ringSize));
						center.Y = ((float)(Math.Sin(angle) * ringSize));
						// Y relative to Origin, divided by Radius and clamped, gives an acos in
						// [0, π] that is scaled into tu in [0, 1]; a vertex at Y = +Radius gets 0
						// and one at Y = −Radius gets 1.
						double v2 = (center.Y - Origin.Y) / Radius;
						v2 = Utils.Clamp(v2, -1.0, 1.0);	// Stop acos() from exploding
						float tv = (float)Math.Acos(v2);
						float tu = (float)(tv/Math.PI);
						// X is divided by the radius of the constant-Y circle through the vertex
						// (Radius·sin of the angle above); the back hemisphere then maps acos into
						// [0, 0.5] and the front into [0.5, 1].
						double u2 = (center.X  - Origin.X)/ (Radius * Math.Sin(tu * Math.PI));
						u2 = Utils.Clamp(u2, -1.0, 1.0);	// Stop acos() from exploding
						if (!front) {
							tv = 0.5f - (float)(Math.Acos(u2) / (2 * Math.PI));
						} else {
							tv = 0.5f + (float)(Math.Acos(u2) / (2 * Math.PI));
						}
						Vector3 n = center - Origin;
						n.Normalize();
						// Coordinates go in as (tv, tu), so the horizontal value held in tv
						// becomes U and tu becomes V.
						v = new CustomVertex.PositionNormalTextured(center, n, tv, tu);
						boundingBox.IncludePoint(center);
						vs.Write(v);
					}
				}
				vb.Unlock();

				// offset is the buffer index of the current ring's first vertex and nextOffset
				// that of the next ring, starting at 0 and at firstRing's vertex count.
				DataStream indices = ib.Lock(0, 0, LockFlags.None);
				// Create the triangles joining the guts:
				r = firstRing;
				int offset = 0;
				int nextOffset = offset + firstRing + 1;
				for (int ring = r; ring < lastRing; ring++) {
					int numRingVerts = ring + 1;
					int numNextVerts = ring + 2;
					// Triangles joingin the rings:
					for (int i = 0; i < numRingVerts; i++) {
						// Top triangle:
						ushort a = (ushort)(i + offset);
						// Ring k has k+1 vertices and ring k+1 has k+2, so each i gives an upper
						// triangle (i; i and i+1 on the next ring) and every i but the last a
						// lower one, 2k+1 triangles per ring as CreateBuffers counts.
						ushort b = (ushort)(i + nextOffset);
						ushort c = (ushort)(i + nextOffset + 1);
						// The front hemisphere is the back one mirrored in Z, which flips its
						// winding, so its indices are written in reverse to keep both facing the
						// same way under the cull mode set in Render.
						if (front) {
							indices.Write<ushort>(c);
							indices.Write<ushort>(b);
							indices.Write<ushort>(a);
						} else {
							indices.Write<ushort>(a);
							indices.Write<ushort>(b);
							indices.Write<ushort>(c);
						}
						// Bottom triangle:
						if (i < numRingVerts - 1) {
							// b becomes vertex i+1 of the next ring and c the following vertex on
							// this ring.
							b = c;
							c = (ushort)(a + 1);
							if (front) {
								indices.Write<ushort>(c);
								indices.Write<ushort>(b);
								indices.Write<ushort>(a);
							} else {
								indices.Write<ushort>(a);
								indices.Write<ushort>(b);
								indices.Write<ushort>(c);
							}
						}
					}
					// Advancing by numNextVerts keeps the offsets in step with the order the
					// vertices were written above.
					offset = nextOffset;
					nextOffset += numNextVerts;
				}
				ib.Unlock();
			}
			~QuadrantPart() {
				Dispose(false);
			}
			public void Dispose() {
				Dispose(true);
				GC.SuppressFinalize(this);
			}
			/// <summary>
			/// The flag makes repeated calls return without touching the buffers again.
			/// </summary>
			private void Dispose(bool disposing) {
				if (disposed) {
					return;
				}
                ib.Dispose();
                vb.Dispose();
                disposed = true;
			}
			/// <summary>
			/// The sum over rings s..e−1 of (2r+1) equals e² − s², so the part [0, 45] has 2025
			/// triangles and 1081 vertices (1+2+…+46). These counts size the buffers exactly and
			/// must match what the constructor writes.
			/// </summary>
			private void CreateBuffers(int firstRing, int lastRing) {
				this.numVerts = this.numTris = 0;
				for (int ring = firstRing; ring <= lastRing; ring++) {
					int ringVCount = ring + 1;
					this.numVerts += ringVCount;
					if (ring < lastRing) {
						this.numTris += (ring+1)*2-1;
					}
				}
				this.numIndices = this.numTris * 3;
				int vbufLength = numVerts * SlimDX.CustomVertex.PositionNormalTextured.Size;
				this.vb = new VertexBuffer(DX3D.Device, vbufLength, Usage.None, SlimDX.CustomVertex.PositionNormalTextured.Format, Pool.Managed);
				// Passing true selects 16-bit indices, so a part's vertex count must stay below
				// 65536; CreateMesh's per-part triangle budget keeps parts small.
				this.ib = new IndexBuffer(DX3D.Device, numIndices*sizeof(ushort), Usage.None, Pool.Managed, true);
			}
		}
		
		/// <summary>
		/// lods[0] is the finest mesh and lods[2] the coarsest; each list holds four parts per ring
		/// chunk per hemisphere.
		/// </summary>
		private List<QuadrantPart>[] lods;
		private Material planetMaterial;
		public Armada2526.D3DGraphics.TextureRef diffuseTexture;
		private DynamicVBRef atmosVb;
		private Armada2526.D3DGraphics.TextureRef atmosphereTexture;
		private PlanetFX effectRef;
		private bool useShader;
		public PlanetRenderer(PlanetType pt) {
			// Create the geometry:
			int[] nruns, nzooms;
			// nruns gives the ring count for quadrants 0-3 and nzooms for quadrants 4-7, one entry
			// per level of detail; Medium and any unlisted value fall through to the Low counts.
			switch ((Quality5)Settings.Default.ModelDetail) {
			case Quality5.Lowest:
				nruns = new int[] { 64, 24, 12 };
				nzooms = new int[] { 24, 8, 6 };
				break;

			default:
			case Quality5.Low:
				nruns = new int[] { 96, 32, 15 };
				nzooms = new int[] { 48, 16, 12 };
				break;

			case Quality5.High:
				nruns = new int[] { 128, 40,20 };
				nzooms = new int[] { 48, 16, 12 };
				break;

			case Quality5.Highest:
				nruns = new int[] { 192, 64, 32 };
				nzooms = new int[] { 48, 32, 16 };
				break;
			}
			lods = new List<QuadrantPart>[3];
			lods[0] = this.CreateMesh(nruns[0], nzooms[0]);
			lods[1] = this.CreateMesh(nruns[1], nzooms[1]);
			lods[2] = this.CreateMesh(nruns[2], nzooms[2]);

			// Setup material:
			planetMaterial = new Material() {
				Ambient = Color.Azure,
				Diffuse = Color.Azure,
				Specular = Color.White,
				Emissive = Color.Black,
				Power = 10f
			};

			// Textures come back reference-counted and are balanced by DecRefCount in Dispose.
			diffuseTexture = Battle.ImageManager.LoadTexture(pt.DiffuseTexture);

			// Atmosphere resources exist only when the planet type names an atmosphere texture;
			// RenderAtmosphere checks the same field and returns early otherwise.
			if (pt.AtmosphereTexture != null) {
				this.atmosphereTexture = Battle.ImageManager.LoadTexture(pt.AtmosphereTexture);
				// Room for the four PositionTextured vertices of the billboard, rewritten every
				// frame.
				this.atmosVb = new DynamicVBRef(4 * CustomVertex.PositionTextured.Size, CustomVertex.PositionTextured.Format);
				Battle.ImageManager.RegisterBuffer(this.atmosVb);
			}
			// The shader path is decided once here from ShadowMapManager.Active; the technique
			// becomes FilteredShadowMap at Medium quality or above and ShadowMap otherwise.
			if (Armada2526.Battle.Graphix.ShadowMapManager.Active) {				
				this.effectRef = PlanetFX.Get();
				this.useShader = true;
				this.effectRef.Effect.Technique = this.effectRef.GetTechnique("ShadowMap", Armada2526.Battle.Graphix.ShadowMapManager.Quality);
			}
		}
		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		~PlanetRenderer() {
			Dispose(false);
		}
		/// <summary>
		/// The effect, textures and atmosphere buffer are returned on both paths; QuadrantPart
		/// buffers are disposed only on an explicit Dispose and are otherwise left to their own
		/// finalizers.
		/// </summary>
		private void Dispose(bool disposig) {
			if (disposed) {
				return;
			}
			if (effectRef != null) {
				effectRef.DecRefCount();
			}
			diffuseTexture.DecRefCount();
			if (atmosphereTexture != null) {
				atmosphereTexture.DecRefCount();
			}
			if (atmosVb!=null){
				Battle.ImageManager.ReleaseBuffer(atmosVb);
			}

			if (disposig) {
				for (int idx = 0; idx < lods.Length; idx++) {
					foreach (QuadrantPart p in lods[idx]) {
						p.Dispose();
					}
				}
			}
			disposed = true;
		}
		/// <summary>
		/// When true, colour passes use fixed-function lighting with planetMaterial and no texture,
		/// bypassing both the shader and the unlit textured path.
		/// </summary>
		public bool DebugRealLighting{get;set;}
		/// <summary>
		/// The shadow-map pass draws the coarsest mesh with no texture, lighting or blending. The
		/// colour pass chooses state from DebugRealLighting and useShader, selects a level by
		/// distance and then draws the atmosphere.
		/// </summary>
		public void Render(Armada2526.D3DGraphics.Camera cam, bool forShadowMap) {
			Device device = DX3D.Device;

			// Set the planet's lighting/texture stage
			if (forShadowMap) {
				device.SetTexture(0, null);
				device.SetRenderState(RenderState.Lighting, false);
				device.SetRenderState(RenderState.AlphaBlendEnable, false);
				device.SetRenderState(RenderState.CullMode, D3D.Cull.Clockwise);
			} else {
				if (this.DebugRealLighting) {
					device.SetRenderState(RenderState.Lighting, true);
					device.Material = planetMaterial;
					device.SetTexture(0, null);
				} else if (!this.useShader) {
					device.SetRenderState(RenderState.Lighting, false);
					device.SetTexture(0, this.diffuseTexture.Texture);
				}
				// Stage 0 multiplies texture by vertex diffuse for both colour and alpha, with
				// linear filtering and wrap addressing in both directions.
				device.SetTextureStageState(0, TextureStage.ColorOperation, (int)TextureOperation.Modulate);
				device.SetTextureStageState(0, TextureStage.ColorArg1, (int)TextureArgument.Texture);
				device.SetTextureStageState(0, TextureStage.ColorArg2, (int)TextureArgument.Diffuse);
				device.SetTextureStageState(0, TextureStage.AlphaOperation, (int)TextureOperation.Modulate);
				device.SetTextureStageState(0, TextureStage.AlphaArg1, (int)TextureArgument.Texture);
				device.SetTextureStageState(0, TextureStage.AlphaArg2, (int)TextureArgument.Diffuse);
				device.SetSamplerState(0, SamplerState.MagFilter, (int)TextureFilter.Linear);
				device.SetSamplerState(0, SamplerState.MinFilter, (int)TextureFilter.Linear);
				device.SetSamplerState(0, SamplerState.AddressU, (int)TextureAddress.Wrap);
				device.SetSamplerState(0, SamplerState.AddressV, (int)TextureAddress.Wrap);

				device.SetRenderState(RenderState.ZWriteEnable, true);
				device.SetRenderState(RenderState.ZEnable, true);
				device.SetRenderState(RenderState.ZFunc, (int)Compare.Less);
				// World is identity because the vertices are already in world space around Origin;
				// PlanetFX.SetData relies on this by sending only view × projection.
				device.SetTransform(TransformState.World, Matrix.Identity);
				device.SetRenderState(RenderState.CullMode, (int)Cull.Clockwise);
				device.VertexFormat = CustomVertex.PositionNormalTextured.Format;
				device.VertexFormat = CustomVertex.PositionNormalTextured.Format;
				device.SetRenderState(RenderState.AlphaBlendEnable, false);
				device.SetRenderState(RenderState.AlphaTestEnable, false);
				// In shader mode the diffuse texture reaches the effect through SetData rather
				// than SetTexture.
				if (this.useShader && !this.DebugRealLighting) {
					this.effectRef.SetData(this.diffuseTexture.Texture);
				}
			}

			List<QuadrantPart> lod;
			if (forShadowMap) {
				lod = this.lods[2];
			} else {
				// The thresholds are distances from Origin, i.e. 12000 and 40000 above the
				// surface. For example, a camera at (0,0,-20000) is 37000 from Origin and gets
				// lods[1]; 28000 squared still fits in an int.
				Vector3 diff = (cam.Pos - Origin);
				float distSq = diff.LengthSquared();
				if (distSq < 28000 * 28000) {
					lod = lods[0];
				} else if (distSq < 56000f * 56000f) {
					lod = lods[1];
				} else {
					lod = lods[2];
				}
			}
			// Only colour passes in shader mode go through the effect; shadow-map and
			// debug-lighting passes draw with the fixed-function state set above.
			if (this.useShader && !this.DebugRealLighting && !forShadowMap) {
				this.effectRef.Effect.Begin(FX.None);
				this.effectRef.Effect.BeginPass(0);
				this.RenderLods(lod);
				this.effectRef.Effect.EndPass();
				this.effectRef.Effect.End();
			}
			else {
				this.RenderLods(lod);
			}

			if (!forShadowMap) {
				this.RenderAtmosphere(cam);
			}

			// Restore lighting since it messes up subsequent models:
			device.SetRenderState(RenderState.Lighting, true);
			// Turns off the alpha test that RenderAtmosphere enables.
			device.SetRenderState(RenderState.AlphaTestEnable, false);
		}

		/// <summary>
		/// lat is measured from the XY plane, with positive values toward the −Z pole, and lng runs
		/// around Z from +X; e.g. (0, 0) gives XPole and lat π/2 gives ZMinusPole.
		/// </summary>
		public Vector3 PolarToCartesian(double lat, double lng) {
			double rt = (float)((Radius * Math.Cos(lat)));
			float z = -(float)((Radius * Math.Sin(lat)));
			float x = (float)(Math.Cos(lng) * rt);
			float y = (float)(Math.Sin(lng) * rt);
			return new Vector3(x+PlanetRenderer.Origin.X, y+PlanetRenderer.Origin.Y, z+PlanetRenderer.Origin.Z);
		}

		/// <summary>
		/// Moves p along the ray from Origin onto the sphere of radius Radius + h; with h = 0 this
		/// gives the surface point.
		/// </summary>
		public static Vector3 GetNearestPoint(Vector3 p, float h) {
			Vector3 v = p - PlanetRenderer.Origin;
			v.Normalize();
			return PlanetRenderer.Origin + v * (PlanetRenderer.Radius + h);
		}
		public static Vector3 GetNearestPoint(Vector3 p) {
			return GetNearestPoint(p, 0);
		}

		/// <summary>
		/// Signed height above the surface: negative inside the sphere, zero on it.
		/// </summary>
		public static float Distance(Vector3 v) {
			float dist = (PlanetRenderer.Origin - v).Length();
			return dist - PlanetRenderer.Radius;
		}

		/// <summary>
		/// up is the direction projected onto the XY plane, so cosTheta is the cosine of the angle
		/// between the position and that plane. The result is true when this angle exceeds MinLat
		/// on either side of the plane and false nearer the plane.
		/// </summary>
		public static bool InBounds(Vector3 pos) {
			float curLat = (float)Math.Cos((double)MinLat);
			Vector3 diff = pos - PlanetRenderer.Origin;
			Vector3 dir = diff;
			dir.Normalize();
			Vector3 up = new Vector3(dir.X, dir.Y, 0);
			float cosTheta = Vector3.Dot(diff, up);
			cosTheta /= (diff.Length() * up.Length());
			if (cosTheta < curLat) {
				return true;
			}
			return false;
		}

		public static Vector3 ConstrainToPlayableArea(Vector3 pos) {
			return ConstrainToMinLatitude(pos, PlanetRenderer.MinLat);
		}

		/// <summary>
		/// Positions already past minLat from the XY plane come back unchanged. Others are replaced
		/// by the surface point at angle minLat in the vertical plane through pos, which drops
		/// their height.
		/// </summary>
		public static Vector3 ConstrainToMinLatitude(Vector3 pos, float minLat) {
			// If we're below the min latitude, move it up to there:
			float curLat = (float)Math.Cos((double)minLat);
			Vector3 diff = (pos - PlanetRenderer.Origin);
			Vector3 dir = diff;
			dir.Normalize();
			Vector3 up = new Vector3(dir.X, dir.Y, 0);
			float cosTheta = Vector3.Dot(diff, up);
			cosTheta /= (diff.Length() * up.Length());
			if (cosTheta < curLat) {
				return pos;
			} else {
				// zAxis is perpendicular to that vertical plane; rotating the equator point
				// up·Radius about it by minLat lifts it to the target angle.
				Vector3 zAxis = Vector3.Cross(up, diff);
				up.Normalize();
				up *= PlanetRenderer.Radius;
				Matrix rot = Matrix.RotationAxis(zAxis, minLat);
				Vector3 pointOnLat = Vector3.TransformCoordinate(up, rot);
				pointOnLat += PlanetRenderer.Origin;
				return pointOnLat;
			}
		}

		#region Private methods
		/// <summary>
		/// Splits each hemisphere's rings into chunks and builds four quadrant parts per chunk. The
		/// first hemisphere uses frontRings for quadrants 0-3 and the second uses backRings for
		/// quadrants 4-7.
		/// </summary>
		private List<QuadrantPart> CreateMesh(int frontRings, int backRings) {
			List<QuadrantPart> buf = new List<QuadrantPart>();
            for (int hemisphere = 0; hemisphere <= 1; hemisphere++) {
				int startRing = 0;
				int endRing = startRing + 1;
				// Chunk off the rest of the rings into parts, and then
				// combine them to put them all on the polygon budget.
				int maxBudget = (hemisphere == 0) ? frontRings : backRings;
				while (startRing < maxBudget) {
					// (endRing−startRing)(endRing+startRing) is the triangle count of rings
					// startRing..endRing−1, so a chunk grows until it reaches 2000 triangles or
					// the equator; with 192 rings the first chunks are [0,45] and [45,64].
					while (endRing < maxBudget && ((endRing-startRing)*(endRing+startRing)) < 2000) {
						endRing++;
					}
					if (hemisphere == 0) {
						for (int segment = 0; segment < 4; segment++) {
							buf.Add(new QuadrantPart(segment, startRing, endRing, maxBudget));
						}
					} else {
						for (int segment = 4; segment < 8; segment++) {
							buf.Add(new QuadrantPart(segment, startRing, endRing, maxBudget));
						}
					}		
					// startRing takes the old endRing and endRing moves one past it, so adjacent
					// chunks share a boundary ring; with 12 rings there is a single chunk [0,12].
					startRing = endRing++;
				}
			}
			return buf;
		}
		/// <summary>
		/// Draws a square billboard on the plane of the horizon circle seen from the camera, sized
		/// slightly larger than that circle.
		/// </summary>
		private void RenderAtmosphere(Armada2526.D3DGraphics.Camera cam) {
			if (this.atmosphereTexture == null) {
				return;
			}
			Vector3 center = PlanetRenderer.Origin;
			float dim = PlanetRenderer.Radius + (PlanetRenderer.Radius * 0.3f);
			Vector3 planetToCam = cam.Pos - center;
			// With d the camera's distance from Origin, cosTheta here is R/d; the horizon circle's
			// centre lies R²/d from Origin toward the camera and its radius is R·cos(asin(R/d)).
			// For d = 32000 that gives a centre 8000 out and a radius of about 13856, enlarged by
			// 1.15 to about 15935.
			float cosTheta = PlanetRenderer.Radius / planetToCam.Length();
			float rT = PlanetRenderer.Radius * cosTheta;
			planetToCam.Normalize();
			center = PlanetRenderer.Origin + planetToCam * rT;

			double theta = Math.Asin(cosTheta);
			dim = (float)Math.Cos(theta) * PlanetRenderer.Radius;
			dim *= 1.15f;
			// right and up come from the view direction and the camera's up vector, so the quad
			// faces the camera and follows its roll.
			Vector3 rightVec = Vector3.Cross(planetToCam, cam.Up);
			rightVec.Normalize();
			Vector3 right = rightVec * dim;
			Vector3 upVec = Vector3.Cross(rightVec, planetToCam);
			upVec.Normalize();
			Vector3 up = upVec * dim;
			CustomVertex.PositionTextured[] verts = new CustomVertex.PositionTextured[4];
			verts[0].Pos = center - right + up;
			verts[0].Tu = verts[0].Tv = 0;
			verts[1].Pos = center + right + up;
			verts[1].Tu = 1.0f;
			verts[1].Tv = 0;
			verts[2].Pos = center + right - up;
			verts[2].Tu = 1.0f;
			verts[2].Tv = 1.0f;
			verts[3].Pos = center - right - up;
			verts[3].Tu = 0;
			verts[3].Tv = 1;
			// Discard lets the dynamic buffer be refilled every frame without waiting on earlier
			// draws.
			DataStream buf = this.atmosVb.Buffer.Lock(0, 0, LockFlags.Discard);
			buf.WriteRange<CustomVertex.PositionTextured>(verts);
			this.atmosVb.Buffer.Unlock();
			Device device = Armada.GraphicsDevice;
			device.SetTexture(0, this.atmosphereTexture.Texture);
			device.VertexFormat = CustomVertex.PositionTextured.Format;
			// The quad blends by source alpha over the planet, with depth testing off because the
			// surface nearest the camera lies in front of the quad's plane. The alpha test drops
			// texels whose alpha is zero.
			device.SetRenderState(RenderState.AlphaBlendEnable, true);
			device.SetRenderState(RenderState.SourceBlend, (int)Blend.SourceAlpha);
			device.SetRenderState(RenderState.DestinationBlend, (int)Blend.InverseSourceAlpha);
			device.SetRenderState(RenderState.ZEnable, false);
			device.SetRenderState(RenderState.ZWriteEnable, false);
			device.SetRenderState(RenderState.CullMode, (int)Cull.Counterclockwise);
			device.SetRenderState(RenderState.AlphaFunc, (int)Compare.Greater);
			device.SetRenderState(RenderState.AlphaRef, (int)0);
			device.SetRenderState(RenderState.AlphaTestEnable, true);
			device.SetStreamSource(0, this.atmosVb.Buffer, 0, CustomVertex.PositionTextured.Size);
			// Two fan triangles from vertex 0 cover the quad.
			device.DrawPrimitives(D3D.PrimitiveType.TriangleFan, 0, 2);
			device.SetRenderState(RenderState.AlphaBlendEnable, false);
		}

		/// <summary>
		/// Parts whose bounding box misses the view frustum are skipped; each visible part is drawn
		/// from its own buffers, with vertex and index ranges starting at zero.
		/// </summary>
		private void RenderLods(List<QuadrantPart> lod) {
				Device device = Armada.GraphicsDevice;
				// Render the appropriate parts:
				foreach (QuadrantPart qp in lod) {
                    if (qp.boundingBox.BoxInterceptsViewFrustrum(DX3D.Device)) {
                        device.SetStreamSource(0, qp.vb, 0, CustomVertex.PositionNormalTextured.Size);
                        device.Indices = qp.ib;
                        device.DrawIndexedPrimitives(D3D.PrimitiveType.TriangleList, 0,0, qp.numVerts, 0, qp.numTris);
                    }
				}
		}
		#endregion

		#region Fragment shader
		/// <summary>
		/// A shared planet effect loaded from a compiled effect file, registered with the image
		/// manager and looked up there by path.
		/// </summary>
		private class PlanetFX : EffectRef {
			private const string fxFileName = @"Shaders\Planet.fxo";
			public PlanetFX()
				: base(fxFileName, null, ShaderFlags.None) {
				this.ValidateTechniques();
			}
			/// <summary>
			/// Returns the registered instance for the file's expansion or base path, creating and
			/// registering one on first use.
			/// </summary>
			public static PlanetFX Get() {
				EffectRef er = Armada.imageManager.GetEffect(Armada.GetExpansionOrBasePath(fxFileName));
				if (er == null) {
					er = new PlanetFX();
					Armada.imageManager.RegisterEffect(er);
				}
				return er as PlanetFX;
			}
			/// <summary>
			/// Uploads per-frame parameters; Render calls this before Effect.Begin, and
			/// CommitChanges pushes the values to the device.
			/// </summary>
			public void SetData(Texture diffuseTexture) {
                Device d = Armada.GraphicsDevice;
				this.Effect.SetValue(EffectHandle.FromString("g_PlanetCenter"), PlanetRenderer.Origin);
                // Render sets World to identity, so view × projection serves as the full
                // transform.
                this.Effect.SetValue(EffectHandle.FromString("g_WorldMVPXf"), d.GetTransform(TransformState.View) * d.GetTransform(TransformState.Projection));
				this.Effect.SetValue(EffectHandle.FromString("g_LightVPXf"), Armada2526.Battle.Graphix.ShadowMapManager.LightViewMatrix * Armada2526.Battle.Graphix.ShadowMapManager.LightProjectionMatrix);
				this.Effect.SetTexture(EffectHandle.FromString("colorTexture"), diffuseTexture);
				this.Effect.SetTexture(EffectHandle.FromString("shadowMapTexture"), Armada2526.Battle.Graphix.ShadowMapManager.ShadowMap);
                this.Effect.SetValue(EffectHandle.FromString("gMapSize"), Armada2526.Battle.Graphix.ShadowMapManager.ShadowMapSize);
                this.Effect.SetValue(EffectHandle.FromString("gTexelSize"), Armada2526.Battle.Graphix.ShadowMapManager.ShadowMapTexelSize);
                this.Effect.SetValue(EffectHandle.FromString("gLightWorldDir"), Armada2526.Battle.Graphix.ShadowMapManager.LightDirection);
				this.Effect.CommitChanges();
			}
			protected override void ValidateTechniques() {
				this.Effect.ValidateTechnique(EffectHandle.FromString("ShadowMap"));
				this.Effect.ValidateTechnique(EffectHandle.FromString("FilteredShadowMap"));
			}
			/// <summary>
			/// Only the "ShadowMap" name is mapped: Medium quality or above picks the filtered
			/// technique, and any other name yields null.
			/// </summary>
			public override string GetTechnique(string name, Quality5 quality) {
				if (name == "ShadowMap") {
					if (quality >= Quality5.Medium) {
						return "FilteredShadowMap";
					}
					return "ShadowMap";
				}
				return null;
			}
		}
		#endregion
	}
}

/*
 * Owns one shadow-map render target, its depth surface and its effect, and draws occluders into
 * them as seen from a directional light. Open sizes and creates these resources from the saved
 * quality setting, and Close releases them; Active gates Render. Before each Render,
 * SetParamsCloseToCamera or SetParamsForPlanetMap must fill the light's view and orthographic
 * projection matrices. Render draws with those matrices, and they are exposed with the texture
 * through read-only properties.
 */
using System;
using System.Collections.Generic;
using SlimDX;
using SlimDX.Direct3D9;
using Armada2526.D3DGraphics;
using Armada2526.Battle;
using Armada2526.DebugAndTest;
using Armada2526.SlimDX;

namespace Armada2526.Battle.Graphix
{
	internal static class ShadowMapManager
	{
		/// <summary>
		/// Read from settings in Open; Off leaves shadow mapping inactive.
		/// </summary>
		public static Quality5 Quality = Quality5.Off;

		static Vector3 lightPos;
		static Vector3 lightTarget;
		/// <summary>
		/// Up vector shared by both light view setups and the culling camera in Render.
		/// </summary>
		static Vector3 lightUp = new Vector3(0, 0, -1);

		static int smWidth;
		static int smHeight;

		static Matrix lightViewMatrix;
		static Matrix lightProjectionMatrix;

		static EmptyTextureRef shadowMap;
		static SurfaceRef depthBuffer;
		static ShadowMapFX smEffects = null;

		static Surface surface;

		public static void Open()
		{
			Quality = (Quality5)Properties.Settings.Default.ShadowQuality;

			if (Quality == Quality5.Off)
			{
				Active = false;
				return;
			}
			Active = true;
			
			// High quality and above use a 2048 square map, anything else 1024, so the texel size
			// is 1/2048 or 1/1024.
			if (Quality >= Quality5.High)
				ShadowMapSize = 2048;
			else
				ShadowMapSize = 1024;

			ShadowMapTexelSize = 1.0f / ShadowMapSize;

			smWidth = ShadowMapSize;
			smHeight = ShadowMapSize;

			try
			{
				// A single-level R32F render target holding depth values, plus a matching D32
				// depth surface. Both are registered with the image manager and are released
				// through it.
				shadowMap = new EmptyTextureRef(smWidth, smHeight, 1, Usage.RenderTarget, Format.R32F, Pool.Default);
				Armada.imageManager.RegisterBuffer(shadowMap);
				surface = ((Texture)shadowMap.Texture).GetSurfaceLevel(0);
				depthBuffer = new SurfaceRef(smWidth, smHeight, Format.D32, MultisampleType.None, 0, true);
				Armada.imageManager.RegisterBuffer(depthBuffer);
				smEffects = ShadowMapFX.Get();

				// Each missing resource is logged, and the first one found then throws, so the
				// catch below frees any partial allocation.
				if (shadowMap.Texture == null)
					ErrorReporting.LogException("Failed Creating Shadow Map");
				if (surface == null)
					ErrorReporting.LogException("Failed Getting Shadow Map Surface");
				if (depthBuffer == null)
					ErrorReporting.LogException("Failed Creating Shadow Map Depth Surface");

                if (shadowMap.Texture == null)
					throw new Exception("Unable to create shadow texture");

				if (surface == null)
					throw new Exception("Unable to get shadow map surface");

				if (depthBuffer == null)
					throw new Exception("Unable to create shadow depth buffer surface");
			}
			catch (Exception ex)
			{
				// Undoes each step that may have succeeded and turns Active off, leaving the
				// manager as if Quality were Off.
				ErrorReporting.LogException("Exception Thrown Opening Shadow Map Manager", ex);
				if (surface != null)
					surface.Dispose();
				if (shadowMap != null)
					Armada.imageManager.ReleaseBuffer(shadowMap);
				if (depthBuffer != null)
					Armada.imageManager.ReleaseBuffer(depthBuffer);
				if (smEffects != null)
					smEffects.DecRefCount();
				shadowMap = null;
				surface = null;
				depthBuffer = null;
				smEffects = null;
				Active = false;
			}
		}

		/// <summary>
		/// Each release is skipped for resources that do not exist, and Active ends false.
		/// </summary>
		public static void Close()
		{
			if (depthBuffer != null)
				Armada.imageManager.ReleaseBuffer(depthBuffer);

			if (surface != null)
				surface.Dispose();

			if (shadowMap != null)
				Armada.imageManager.ReleaseBuffer(shadowMap);

			if (smEffects != null)
				smEffects.DecRefCount();

			depthBuffer = null;
			shadowMap = null;
			smEffects = null;
			surface = null;
			Active = false;
		}

		///<summary>Renders the current shadow map.</summary>
		///<param name="forPlanet">True if rendering planet occluders, false if rendering fleet occluders</param>
		public static void Render(bool forPlanet)
		{
			if (!Active) return;

			bool sceneBegun = false;
			Surface origRT = null;
			Surface origDS = null;
			Surface theDS = null;
			Device dev = Armada.GraphicsDevice;
			try
			{
				// The caller's render target and depth surface are saved so the finally block can
				// restore them after either success or failure.
				origRT = dev.GetRenderTarget(0);
				origDS = dev.DepthStencilSurface;

				Result R = dev.SetRenderTarget(0, surface);
				if (R.IsFailure)
				{
					ErrorReporting.LogException("Failed Setting Render Target " + R);
					// Throwing jumps to the finally block, which puts the original targets back.
					throw new Exception();
				}
				theDS = depthBuffer.Surface;
				dev.DepthStencilSurface = theDS;

				dev.SetTransform(TransformState.View, lightViewMatrix);
				dev.SetTransform(TransformState.Projection, lightProjectionMatrix);
				dev.SetTransform(TransformState.World, Matrix.Identity);
				dev.Clear(ClearFlags.Target | ClearFlags.ZBuffer, -1, 1.0f, 0);

				smEffects.InitPlanetSMRender(lightViewMatrix, lightProjectionMatrix);
				smEffects.Effect.Technique = "ShadowMapDepthBias";

				// A camera placed at the light with the light's projection is passed to the model
				// renderer, so it works from the light's view.
				Camera shadowMapCamera = new Camera(lightPos, lightTarget, lightUp);
				shadowMapCamera.BuildViewFrustum(lightProjectionMatrix);

				dev.BeginScene();
				sceneBegun = true;

				int numPasses = smEffects.Effect.Begin(0);
				for (int i = 0; i < numPasses; i++)
				{
					smEffects.Effect.BeginPass(i);

					// Cull mode is set after BeginPass, which applies the effect's pass states.
					dev.SetRenderState(RenderState.CullMode, Cull.Counterclockwise);
					Battle.Current.PlayerModelRenderer.RenderForShadowMap(shadowMapCamera, smEffects, forPlanet);

					smEffects.Effect.EndPass();
				}
				smEffects.Effect.End();
			}
			catch (Exception ex)
			{
				ErrorReporting.LogException("Error Rendering Shadow Map " + forPlanet, ex, true);
			}
			finally
			{
				if (sceneBegun)
					dev.EndScene();

				if (saveSM)
				{
					BaseTexture.ToFile(shadowMap.Texture, "..\\reports\\shadowMap.png", ImageFileFormat.Png);
					saveSM = false;
				}

				// The references taken from GetRenderTarget and DepthStencilSurface are disposed
				// once the surfaces have been reinstated.
				if (origRT != null)
				{
					dev.SetRenderTarget(0, origRT);
					origRT.Dispose();
				}

				if (origDS != null)
				{
					dev.DepthStencilSurface = origDS;
					origDS.Dispose();
				}
			}
		}
		static bool saveSM = false;

		/// <summary>
		/// Set shadow map parameters for a fleet close to the camera.
		/// </summary>
		public static void SetParamsCloseToCamera()
		{
			Device dev = Armada.GraphicsDevice;

			float distToLight = 100000;

			List<MilitaryObject> items = Battle.Current.PlayerModelRenderer.GetItemsForCloseShadowMap();

			// With nothing to shadow, both matrices become identity.
			if (items.Count == 0)
			{
				lightViewMatrix = Matrix.Identity;
				lightProjectionMatrix = Matrix.Identity;
				return;
			}

			BoundingBox tempBB;

			// The first pass finds the objects' world-space box centre, which the light aims at.
			tempBB = GetProjectedBB(Matrix.Identity, items);

			Vector3 bbCenter = (tempBB.Minimum + tempBB.Maximum) * 0.5f;

			// The light sits 103000 units back along LightDirection from that centre.
			lightPos = bbCenter - LightDirection * (3000 + distToLight);
			lightTarget = bbCenter;
			lightViewMatrix = Matrix.LookAtLH(lightPos, lightTarget, lightUp);

			// The second pass measures the same objects in light view space, giving tight X and Y
			// bounds for the orthographic box.
			tempBB = GetProjectedBB(lightViewMatrix, items);
			// minZ and maxZ are named the wrong way round and swapped again in the call, so near
			// is the box's smallest Z and far its largest.
			float minZ = tempBB.Maximum.Z;
			float maxZ = tempBB.Minimum.Z;

			lightProjectionMatrix = Matrix.OrthoOffCenterLH(tempBB.Minimum.X,
															tempBB.Maximum.X,
															tempBB.Minimum.Y,
															tempBB.Maximum.Y,
															maxZ, minZ); 

		}

		public static void SetParamsForPlanetMap(Camera cam, Matrix mProj)
		{
			Device dev = Armada.GraphicsDevice;
			
			const float frustumTilt = (float)(Math.PI * 2.0 / 7.0);

            // With a radius of 1000, sin ≈ 0.782 and cos ≈ 0.623, so zlen ≈ 218 + 500 = 718 and
            // sizeInXY ≈ 623 + 300 = 923.
            float zlen = (float)(PlanetRenderer.Radius * (1 - Math.Sin(frustumTilt)));
            zlen = zlen + 500;

            float sizeInXY = (float)(PlanetRenderer.Radius * Math.Cos(frustumTilt) + 300);

            Vector3 max;
            max = PlanetRenderer.Origin;
            // max is the box centre: the planet origin lowered in Z by radius*sin - 200, then by
            // half of zlen.
            max.Z -= (float)(PlanetRenderer.Radius * Math.Sin(frustumTilt) - 200);
            max.Z -= zlen / 2.0f;

            Vector3 lower = new Vector3(max.X - sizeInXY, max.Y - sizeInXY, max.Z - zlen / 2.0f);
            Vector3 upper = new Vector3(max.X + sizeInXY, max.Y + sizeInXY, max.Z + zlen / 2.0f);

            BoundingBox bbox = new BoundingBox(lower, upper);

            // The box goes through the camera's ReduceBoundingBoxForFrustum with its projection
            // before the light is fitted to it.
            bbox = cam.ReduceBoundingBoxForFrustum(bbox, mProj);
 
            Vector3 bbCenter = (bbox.Minimum + bbox.Maximum) * 0.5f;

            lightPos = bbCenter - PlanetLightDirection * (2 * sizeInXY + 100000);

            lightTarget = bbCenter;
            lightViewMatrix = Matrix.LookAtLH(lightPos, lightTarget, lightUp);

            Vector3 up = Helper.GetUpFromWorld(PlanetLightDirection, lightUp);

            Vector3 i = Vector3.Cross(up, PlanetLightDirection);

            // A basis built from the light direction and two perpendiculars, translated by
            // -bbCenter, gives the box's extent as seen along the light.
            Matrix rotationMatrix = Helper.FromVectors(PlanetLightDirection, i, up, -bbCenter);
            
            BoundingBox lightSpaceBbox = Helper.GetProjectedBoundingBox(bbox, rotationMatrix);
            float width = lightSpaceBbox.Maximum.X - lightSpaceBbox.Minimum.X;
            float height = lightSpaceBbox.Maximum.Y - lightSpaceBbox.Minimum.Y;
            // Near and far add 100000 to the light-space Z range, and far is doubled again in the
            // projection.
            float farZ = 100000 + lightSpaceBbox.Maximum.Z;
            float nearZ = 100000 + lightSpaceBbox.Minimum.Z;

            lightProjectionMatrix = Matrix.OrthoLH(width, height, nearZ, farZ * 2.0f);
		}


		/// <summary>
		/// Unions each object's box after transforming it by the object's world matrix and then m.
		/// The box is built from Width on X, Length on Y and Height on Z around CenterOffset. An
		/// empty list gives a default box.
		/// </summary>
		static BoundingBox GetProjectedBB(Matrix m, List<MilitaryObject> items)
		{
			if (items.Count == 0)
				return new BoundingBox();

			float smallestZ = float.MaxValue;
			float smallestY = float.MaxValue;
			float smallestX = float.MaxValue;
			float largestX = float.MinValue;
			float largestY = float.MinValue;
			float largestZ = float.MinValue;

			Vector3 min, max;
			BoundingBox tempBB;
			Matrix worldToLightSpace;

			foreach (MilitaryObject mo in items)
			{
				min = new Vector3(-mo.Width / 2.0f, -mo.Length / 2.0f, -mo.Height / 2.0f);
				max = new Vector3(mo.Width / 2.0f, mo.Length / 2.0f, mo.Height / 2.0f);
				min += mo.CenterOffset;
				max += mo.CenterOffset;

				tempBB = new BoundingBox(min, max);

				worldToLightSpace = mo.ToWorldMatrix * m;

				tempBB = Helper.GetProjectedBoundingBox(tempBB, worldToLightSpace);

				min = tempBB.Minimum;
				max = tempBB.Maximum;

				if (min.X < smallestX)
					smallestX = min.X;
				if (min.Y < smallestY)
					smallestY = min.Y;
				if (min.Z < smallestZ)
					smallestZ = min.Z;
				if (max.X > largestX)
					largestX = max.X;
				if (max.Y > largestY)
					largestY = max.Y;
				if (max.Z > largestZ)
					largestZ = max.Z;
			}

			Vector3 min2 = new Vector3(smallestX, smallestY, smallestZ);
			Vector3 max2 = new Vector3(largestX, largestY, largestZ);

			return new BoundingBox(min2, max2);
		}

		/// <summary>Set or get whether shadow mapping is active for the battle.  If set to false, any ongoing shadow mapping will be turned off immediately.</summary>
		public static bool Active { get; set; }
		public static Vector3 LightDirection { get; private set; }
		public static Vector3 PlanetLightDirection { get; private set; }
		static ShadowMapManager()
		{
			// The fleet and planet lights share X and Y, but the planet light has a larger Z
			// share.
			Vector3 dir = new Vector3(5000, -3000, 2000);
			dir.Normalize();
			LightDirection = dir;
            dir = new Vector3(5000, -3000, 3000);
            dir.Normalize();
            PlanetLightDirection = dir;
		}

		
		/// <summary>
		/// Null before Open succeeds and after Close.
		/// </summary>
		public static Texture ShadowMap
		{
			get
			{
				if (shadowMap == null)
					return null;
				return shadowMap.Texture as Texture;
			}
		}
		public static Matrix LightViewMatrix { get { return lightViewMatrix; } }
		public static Matrix LightProjectionMatrix { get { return lightProjectionMatrix; } }

		public static int ShadowMapSize { get; private set; }
		public static float ShadowMapTexelSize { get; private set; }
	}
}

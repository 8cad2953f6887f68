// -------------------------------------------------------------------------------------------
// 3D Battle rendering class.
// -------------------------------------------------------------------------------------------


using System;
using System.Drawing;
using System.Windows.Forms;


using Armada2526.CoreTypes;
using Armada2526.Battle.Graphix;
using Armada2526.CoreGame;
using Armada2526.SharedUI;
using Armada2526.Sound;
using Armada2526.DebugAndTest;
using Armada2526.D3DGraphics;


using Cydato;
using SlimDX;
using SlimDX.Direct3D9;



namespace Armada2526.Battle.UI
{
	/// <summary>
	/// Hosts the Direct3D view of a battle in a WinForms control. It keeps a camera that looks
	/// along +Z from z = -ViewDistance over a clamped scroll position, renders the scene in
	/// OnPaint, and maps screen points back into world space. OnPaint runs its passes in a fixed
	/// order (lights, matrices, visibility, sky dome, planet, ship shadow map, main scene) and
	/// stores the view and projection matrices that the picking methods later combine with the
	/// device viewport. Zoom and pan methods change only camera state, which the next paint
	/// applies, and GetSubArea uses picking to build tooltip text for the object under the mouse.
	/// </summary>
	internal class BattleViewer : UserControl, ISubControlToolTip, IAutoToolTip
	{
		private bool alreadyDisposed = false;
        private bool _drawBlank = false;


		#region Init and Disposal Methods

		public BattleViewer()
		{
			// Opaque plus UserPaint stops WinForms from painting a background over the Direct3D
			// output presented in OnPaint. Double buffering is off because the device presents
			// straight to the window handle.
			SetStyle(ControlStyles.Opaque, true);
			SetStyle(ControlStyles.AllPaintingInWmPaint, true);
			SetStyle(ControlStyles.OptimizedDoubleBuffer, false);
			SetStyle(ControlStyles.UserPaint, true);

			UpdateStyles();
			BackColor = Color.DarkBlue;

			LoadMeshes();

			// establish the camera
			ViewDistance = 8192;

			// ScrollPos is set after ViewDistance because its setter builds both CameraPos and
			// CameraTarget from the distance.
			ScrollPos = new Vector2(0,0); 

			CameraUpDirection = new Vector3(0, 1, 0);

			// With ViewDistance 8192 this gives NearZ 3192 and FarZ 28192. These values are set
			// only here and are not recomputed when the view distance changes.
			NearZ = ViewDistance - 5000;

			FarZ = ViewDistance + 20000;


			FovY = (float)Math.PI / 3;  

			ViewMatrix = Matrix.Identity;
			ProjectionMatrix = Matrix.Identity;

		}

		private void LoadMeshes()
		{
		}


		protected override void Dispose(bool disposing)
		{
			// Guards against repeated Dispose calls so that base.Dispose runs once.
			if (alreadyDisposed)
				return;

			base.Dispose(disposing);

			alreadyDisposed = true;
		}

		#endregion

		#region Data

		public bool DrawBlank
		{
			get
			{
				return _drawBlank;
			}
			set
			{
				_drawBlank = value;
			}
		}
		
		private float _viewDistance;
		public float ViewDistance
		{
			get
			{
				return _viewDistance;
			}
			set
			{
				_viewDistance = value;
				// Only CameraPos is moved here; CameraTarget is recomputed by the ScrollPos
				// setter.
				CameraPos = new Vector3(ScrollPos.X, ScrollPos.Y, -_viewDistance);
			}
		}

		public float NearZ { get; set; }
		public float FarZ { get; set; }

		private Vector2 _scrollPos = new Vector2();
		public Vector2 ScrollPos
		{
			get { return _scrollPos; }
			set
			{
				// Each axis is clamped to ±100000 before the camera moves, so (150000, -5) becomes
				// (100000, -5).
				if (value.X < -100000.0f)
					value.X = -100000.0f;
				if (value.X > 100000.0f)
					value.X = 100000.0f;
				if (value.Y < -100000.0f)
					value.Y = -100000.0f;
				if (value.Y > 100000.0f)
					value.Y = 100000.0f;

				_scrollPos = value;

				CameraPos = new Vector3(ScrollPos.X, ScrollPos.Y, -ViewDistance);
				// The target sits one unit beyond the camera along +Z, so after this setter the
				// camera looks straight down +Z.
				CameraTarget = new Vector3(ScrollPos.X, ScrollPos.Y, 1 - ViewDistance);
			}
		}

		private Vector3 _cameraPos = new Vector3();
		public Vector3 CameraPos
		{
			get { return _cameraPos; }
			set { _cameraPos = value; }
		}

		private Vector3 _cameraTarget = new Vector3();
		public Vector3 CameraTarget
		{
			get { return _cameraTarget; }
			set { _cameraTarget = value; }
		}

		public Vector3 CameraUpDirection { get; set; }
		public Vector3 ViewDirection
		{
			get
			{
				// Points from the target back toward the camera, opposite to the look direction,
				// scaled to unit length.
				Vector3 result = CameraPos - CameraTarget;
				result.Normalize();
				return result;
			}
		}

		public Size SurfaceSize { get; private set; }

		public float FovY { get; set; }
		public Matrix ViewMatrix { get; private set; }
		public Matrix ProjectionMatrix { get; private set; }
		public Matrix ProjViewMatrix { get; private set; }

		#endregion

		#region Functions and Methods

		internal void DecreaseViewDistance()
		{
			// Halves the distance with a floor of 512: 8192 becomes 4096, while 600 becomes 300
			// and is then raised to 512.
			ViewDistance = ViewDistance / 2;
			if (ViewDistance < 512)
				ViewDistance = 512;
		}

		internal void IncreaseViewDistance()
		{
			// Doubles the distance with a ceiling of 65536: 40000 becomes 80000 and is then cut to
			// 65536.
			ViewDistance = ViewDistance * 2;
			if (ViewDistance > 65536)
				ViewDistance = 65536;
		}

		internal void PanHorizontal(bool left, float rate)
		{
			// The step grows with distance: at ViewDistance 8192 and rate 1, jump = 8192/50 + 100
			// = 263.84 world units. The ScrollPos setter then clamps the new position.
			float jump = ViewDistance / 50;
			jump += 100;
			jump = jump * rate;

			if (left)
				jump = -jump;

			ScrollPos = new Vector2(_scrollPos.X + jump, _scrollPos.Y);
		}

		internal void PanVertical(bool down, float rate)
		{
			float jump = ViewDistance / 50;
			jump += 100;
			jump = jump * rate;

			// Same step size as PanHorizontal; down moves toward negative Y.
			if (down)
				jump = -jump;

			ScrollPos = new Vector2(_scrollPos.X, _scrollPos.Y + jump);
		}

		// use this instead of vector functions when found z dist^2 is faster
		public float DistanceToCamera2(Vector4 p)
		{
			// Squared distance from the camera over X, Y and Z, ignoring W. Without the square
			// root it still orders points by distance correctly.
			return (p.X - _cameraPos.X)*(p.X - _cameraPos.X) + (p.Y - _cameraPos.Y) * (p.Y - _cameraPos.Y) +
				(p.Z - _cameraPos.Z) * (p.Z - _cameraPos.Z);

		}


		public Vector3 PointToNearPlanePoint(Point p)
		{
			Device device = DX3D.Device;

			// The point is clamped into the device viewport so Unproject receives on-screen
			// coordinates.
			if (p.X < 0)
				p.X = 0;
			if (p.Y < 0)
				p.Y = 0;
			if (p.X > device.Viewport.Width - 1)
				p.X = device.Viewport.Width - 1;
			if (p.Y > device.Viewport.Height - 1)
				p.Y = device.Viewport.Height - 1;

			// Depth 0 unprojects onto the near clip plane using ProjViewMatrix from the most
			// recent OnPaint.
			Vector3 scrnPoint = new Vector3(p.X, p.Y, 0);
			Viewport vp = device.Viewport;
			Vector3 result = Vector3.Unproject(scrnPoint, vp.X, vp.Y, vp.Width, vp.Height, vp.MinZ, vp.MaxZ, ProjViewMatrix);

			return result;
		}

		public Vector3 PointToFarPlanePoint(Point p)
		{
			Device device = DX3D.Device;

			if (p.X < 0)
				p.X = 0;
			if (p.Y < 0)
				p.Y = 0;
			if (p.X > device.Viewport.Width - 1)
				p.X = device.Viewport.Width - 1;
			if (p.Y > device.Viewport.Height - 1)
				p.Y = device.Viewport.Height - 1;

			// Depth 1 unprojects onto the far clip plane.
			Vector3 scrnPoint = new Vector3(p.X, p.Y, 1);
			Viewport vp = device.Viewport;
			Vector3 result = Vector3.Unproject(scrnPoint, vp.X, vp.Y, vp.Width, vp.Height, vp.MinZ, vp.MaxZ, ProjViewMatrix);

			return result;
		}

		public Vector3 PointToBattlePlanePoint(Point p)
		{
			Device device = DX3D.Device;

			if (p.X < 0)
				p.X = 0;
			if (p.Y < 0)
				p.Y = 0;
			if (p.X > device.Viewport.Width - 1)
				p.X = device.Viewport.Width - 1;
			if (p.Y > device.Viewport.Height - 1)
				p.Y = device.Viewport.Height - 1;

			// Depth 1 gives the far-plane point; the segment from it to the camera is then
			// intersected with the plane z = 0.
			Vector3 nearPoint = new Vector3(p.X, p.Y, 1);
			Viewport vp = device.Viewport;
			Vector3 farPoint = Vector3.Unproject(nearPoint, vp.X, vp.Y, vp.Width, vp.Height, vp.MinZ, vp.MaxZ,
				ProjViewMatrix);

			// Plane(0,0,1,0) is the plane z = 0.
			Plane sphere = new Plane(0,0,1,0);

			Vector3 result;

			Plane.Intersects(sphere, farPoint, CameraPos, out result);

			return result;
		}

		public bool PointToPlanetPoint(Point p, out Vector3 planetPos)
		{
			// Without a planet renderer there is nothing to hit, so planetPos is zeroed and false
			// is returned.
			if (Battle.Current.PlanetRenderer == null)
			{
				planetPos = Vector3.Zero;
				return false;
			}

			Device device = DX3D.Device;


			if (p.X < 0)
				p.X = 0;
			if (p.Y < 0)
				p.Y = 0;
			if (p.X > device.Viewport.Width - 1)
				p.X = device.Viewport.Width - 1;
			if (p.Y > device.Viewport.Height - 1)
				p.Y = device.Viewport.Height - 1;


			Vector3 nearPoint = new Vector3(p.X, p.Y, 0);
			Viewport vp = device.Viewport;
			Vector3 result = Vector3.Unproject(nearPoint, vp.X, vp.Y, vp.Width, vp.Height, vp.MinZ, vp.MaxZ, ProjViewMatrix);

			// The ray runs from the camera through the near-plane point. The hit distance along
			// the unit direction gives the first intersection with the planet's bounding sphere.
			Vector3 direction = result - CameraPos;
			direction.Normalize();

			Ray ray = new Ray(CameraPos, direction);
			BoundingSphere sphere = new BoundingSphere(Graphix.PlanetRenderer.Origin, Graphix.PlanetRenderer.Radius);
			float dist;
			bool hit = Ray.Intersects(ray, sphere, out dist);

			if (!hit)
			{
				planetPos = Vector3.Zero;
				return false;
			}

			planetPos = CameraPos + direction*dist;
			return true;
		}


		public void ZoomTo(Vector3 target)
		{
			// Saves the current view for UnZoom; calling ZoomTo again before UnZoom overwrites the
			// saved view with the zoomed one.
			unZoomScrollPos = ScrollPos;
			unZoomViewDistance = ViewDistance;
			zooming = true;

			// The camera sits at z = -ViewDistance, so negating target.Z puts the camera at the
			// target's depth. ViewDistance is set first so that the ScrollPos setter builds
			// position and target from the new distance.
			ViewDistance = -target.Z;
			ScrollPos = new Vector2(target.X, target.Y);
		}


		public void UnZoom()
		{
			ViewDistance = unZoomViewDistance;
			ScrollPos = unZoomScrollPos;
			zooming = false;
		}


		private Vector2 unZoomScrollPos = new Vector2();
		private float unZoomViewDistance;
		protected bool zooming = false;


		public void UpdateListener()
		{
			// Forward vector from camera to target, passed unnormalized together with the up
			// vector and zero velocity.
			Vector3 direction = CameraTarget - CameraPos;

			SoundManager.UpdateListener(CameraPos, direction, CameraUpDirection, Vector3.Zero);
		}

		#endregion

		#region Rendering

		protected override void OnPaint(PaintEventArgs e)
		{
            if (DrawBlank)
            {
                // DrawBlank bypasses Direct3D and fills the client area with black through GDI+.
                e.Graphics.FillRectangle(Brushes.Black, ClientRectangle);
                return;
            }

			Device device = DX3D.Device;

			if (device == null)
				return;

			Surface backBuffer = device.GetRenderTarget(0);

			if (backBuffer == null)
				return;

			bool sceneOpen = false;
			try
			{
				// Only the depth buffer is cleared here, not the colour target.
				device.Clear(ClearFlags.ZBuffer, 0, 1, 0);


				CreateLights();


				Matrix viewMatrix = Matrix.LookAtLH(CameraPos, CameraTarget, CameraUpDirection);
				device.SetTransform(TransformState.View, viewMatrix);


				SurfaceDescription description = backBuffer.Description;
				SurfaceSize = new Size(description.Width, description.Height);

				int width = description.Width;
				int height = description.Height;
				// The aspect ratio comes from the back buffer rather than the control, so
				// 1920×1080 gives about 1.78.
				float aspectRatio = width / (float)height;
				float nearZ = NearZ;
				float farZ = FarZ;

				Matrix projMatrix = Matrix.PerspectiveFovLH(FovY, aspectRatio, nearZ, farZ);

				// Stored for the picking methods and RenderScene. View times projection follows
				// Direct3D's row-vector order, so points pass through the view transform first.
				ViewMatrix = viewMatrix;
				ProjectionMatrix = projMatrix;
				ProjViewMatrix = viewMatrix * projMatrix;

				Camera cam = new Camera(CameraPos, CameraTarget, CameraUpDirection);
				cam.BuildViewFrustum(projMatrix);

				// Visibility is decided from this frame's frustum before any pass draws models.
				Battle.Current.PlayerModelRenderer.SortAndMarkVisible(cam);


				// special case for preshadow pass
				PreshadowRenderPass(aspectRatio, cam, farZ);

				// render the planet
				RenderPlanet(cam, viewMatrix, projMatrix);


				// create the map for ship shadows
				CreateShipShadowMap();

				device.BeginScene();
				// sceneOpen records an unmatched BeginScene, so the catch calls EndScene only when
				// a scene is open.
				sceneOpen = true;
				RenderScene(cam);
				device.EndScene();
				sceneOpen = false;
				// Presents the same rectangle as source and destination directly to this control's
				// window handle.
				device.Present(ClientRectangle, ClientRectangle, Handle);
			}
			catch (Exception err)
			{
				ErrorReporting.LogException("Error Rendering Battle", err, true);
				if (sceneOpen)
					device.EndScene();  // in case there was an exception it is probably still rendering, end it
			}
			finally
			{
				// The surface obtained from GetRenderTarget is disposed on every path after it is
				// obtained.
				backBuffer.Dispose();
			}
		}



		private void CreateShipShadowMap()
		{
			// Ship shadow maps are built only at Highest quality; the planet shadow map is handled
			// in RenderPlanet.
			if (ShadowMapManager.Quality == Quality5.Highest)
			{
				ShadowMapManager.SetParamsCloseToCamera();
				ShadowMapManager.Render(false);
			}
		}

		private void RenderPlanet(Camera cam, Matrix viewMatrix, Matrix projMatrix)
		{
			Device device = Armada.GraphicsDevice;

			if (Battle.Current.PlanetRenderer != null)
			{
				// create the shadow map for planets
				if (ShadowMapManager.Active)
				{
					// The planet shadow map is rendered before this pass opens its own scene.
					ShadowMapManager.SetParamsForPlanetMap(cam, projMatrix);
					ShadowMapManager.Render(true);
				}

				try
				{
					device.BeginScene();

					device.SetTransform(TransformState.View, viewMatrix);
					device.SetTransform(TransformState.Projection, projMatrix);


					Battle.Current.PlanetRenderer.Render(cam, false);
				}
				catch (Exception err)
				{
					ErrorReporting.LogException("Error Rendering Planet", err, true);
				}
				finally
				{
					// EndScene runs even after an error, so the main pass can begin a new scene.
					device.EndScene();
				}
			}
		}

		private void PreshadowRenderPass(float aspectRatio, Camera cam, float zMax)
		{
			Device device = Armada.GraphicsDevice;

			try
			{
				// A near plane of 10 instead of NearZ lets the sky dome draw closer than the main
				// scene's clip range while keeping the same far limit.
				device.SetTransform(TransformState.Projection, Matrix.PerspectiveFovLH(FovY, aspectRatio, 10, zMax));
				device.SetTransform(TransformState.World, Matrix.Identity);
				device.BeginScene();
				SkyDome.Render(cam);
			}
			catch (Exception err)
			{
				ErrorReporting.LogException("Error In Battle Pre Shadow", err, true);
			}
			finally
			{
				device.EndScene();
			}
		}

		protected override bool IsInputKey(Keys keyData)
		{
			// Returning true treats every key, including arrows and Tab, as input for this control
			// rather than as dialog navigation.
			return true;
		}

		private void RenderScene(Camera cam)
		{
			Device device = Armada.GraphicsDevice;

			try
			{
				// Transforms are reset from the stored matrices because the sky dome and planet
				// passes changed the projection.
				device.SetTransform(TransformState.View, ViewMatrix);
				device.SetTransform(TransformState.Projection, ProjectionMatrix);
				device.SetTransform(TransformState.World, Matrix.Identity);

				// In high-visibility mode models are drawn with RenderHighVis and engines are
				// skipped.
				if (UseHighVisMode())
				{
					Battle.Current.PlayerModelRenderer.RenderHighVis(cam);
				}
				else
				{
					Battle.Current.PlayerModelRenderer.Render(cam);
				}

				ModelProjectileRenderer.Render(this);

				Battle.Current.VERenderer.Render();
				Battle.Current.VERendererPWP.Render();

				if (!UseHighVisMode())
				{
					Battle.Current.PlayerModelRenderer.RenderEngines(this);
				}

				Battle.Current.PlayerModelRenderer.RenderShields(this);
				Battle.Current.PlayerModelRenderer.RenderSelectionMarker(this);
				ParticleSystemManager.Render(cam);
			}
			catch (Exception err)
			{
				ErrorReporting.LogException("Error In Battle Normal Rendering", err, true);
			}
		}

		public bool UseHighVisMode()
		{
			if (!MainBattlePanel.Current.AllowColoredShips)
				return false;

			// Camera z below -20000 means ViewDistance above 20000, for example after doubling
			// 16384 to 32768. This counts only in camera mode 0 and when coloured ships are
			// allowed.
			if (CameraPos.Z < -20000 && MainBattlePanel.Current.CameraController.CameraMode == 0)
				return true;

			return false;
		}

		#endregion

		#region Lights

		public static void CreateLights()
		{
			Device device = Armada.GraphicsDevice;

			NewBattle parms = Battle.Current.CreationParams;

			// set the ambient light
			Color ambient;
			int aInt;

			// Each light parameter falls back to a deep-space default when the battle has no star
			// type.
			if (parms.starType != null)
			{
				ambient = parms.starType.AmbientLight;
			}
			else
			{
				ambient = Star.StarType.DeepSpaceAmbient;
			}
			aInt = ambient.ToArgb();
			device.SetRenderState(RenderState.Ambient, aInt);



			// set the diffuse and specular light
			Light light = new Light();
			light.Type = LightType.Directional;

			if (parms.starType != null)
				light.Diffuse = parms.starType.DiffuseLight;
			else
				light.Diffuse = Star.StarType.DeepSpaceDiffuse;

			float specularAmt;
			if (parms.starType != null)
				specularAmt = parms.starType.SpecularAmount;
			else
				specularAmt = Star.StarType.DeepSpaceSpecularAmount;
			light.Specular = new Color4(specularAmt, specularAmt, specularAmt);

			// The light shares its direction with the shadow map manager, so shading and shadows
			// line up.
			light.Direction = ShadowMapManager.LightDirection;


			device.SetLight(0, light);
			device.EnableLight(0, true);
			// Only light 0 is enabled; light 1 is switched off explicitly.
			device.EnableLight(1, false);

		}

		#endregion

		#region Tool Tip Data

		public IAutoToolTip GetSubArea(Point p)
		{
			var battle = MainBattlePanel.Current;

			// Tooltips are offered only while paused or deploying; otherwise null means there is
			// no sub-area.
			if (!battle.Paused && !battle.Deploying)
				return null;

			// get the object at the current mouse over point
			var near = PointToNearPlanePoint(p);
			var far = PointToFarPlanePoint(p);

			// Picks along the ray from the near-plane point toward the far-plane point.
			MilitaryObject mo = battle.GetClickedObject(near, far - near);
			if (mo == null)
				return null;

			string type = mo.Type.Name;

			// A localized suffix is appended for three psi states; any other non-None state adds
			// nothing.
			if (mo.CurrentPsiState != PsiState.None)
			{
				if (mo.CurrentPsiState == PsiState.Panicking)
					type += (Cydato.StringDB.LOC[1620]);
				else if (mo.CurrentPsiState == PsiState.FearRetreating)
					type += (Cydato.StringDB.LOC[1621]);
				else if (mo.CurrentPsiState == PsiState.Surrendered)
					type += (Cydato.StringDB.LOC[1622]);
			}
 
			int air = 0;
			int ground = 0;

			foreach (var ws in mo.WeaponSets)
			{
				if (ws.Weapons.Count > 0)
				{
					// Each weapon set adds its first weapon's value divided by 0.55 and multiplied
					// by the set's weapon count, truncated per set. AirAttack 11 with 2 weapons
					// adds about 40 (11 / 0.55 × 2).
					air += (int)(ws.Weapons[0].AirAttack / 0.55f * ws.Weapons.Count);
					ground += (int)(ws.Weapons[0].GroundAttack / 0.55f * ws.Weapons.Count);
				}
			}


			type += "\n<HS><HS>" + Cydato.StringDB.LOC[1680] + "<B>  " + (int)(air) + "</B>";
			type += "\n" + Cydato.StringDB.LOC[1681] + "<B>  " + (int)(ground) + "</B>";
			type += "\n" + Cydato.StringDB.LOC[1682] + "<B>  " + mo.Defense + "</B>";
			type += "\n<HS>" + Cydato.StringDB.LOC[1683];


			// The text is stored on the control, and the control itself is returned as the tooltip
			// source.
			ToolTipText = type;
			return this;
		}

		public string ToolTipText { get; set; }

		#endregion


	}
}

/*
 * Turns keyboard and mouse input into camera movement on a BattleViewer in three modes: Normal
 * (panning, wheel zoom, drag and edge scrolling, mouse look), Tracker (orbiting a target object)
 * and Ship (viewing from the target object). The Handle methods update shared state such as drag
 * flags and the two look angles, and return true when they consume the event. Update, called each
 * frame, turns that state into camera position, target and up vector. Leaving Normal saves its
 * camera and returning restores it, and near and far planes are recomputed when view distance or
 * mode changes.
 */
using System;
using System.Windows.Forms;   
using System.Drawing;  

using SlimDX;

using Armada2526.SharedUI;
using Armada2526.Battle;

using Device = SlimDX.Direct3D9.Device;
using Viewport = SlimDX.Direct3D9.Viewport;

namespace Armada2526.Battle.UI
{
	class CameraController
	{
		BattleViewer battleViewer;
		private BattleObject targetObject;

        public enum CameraModes
        {
            Normal,
            Tracker,
			Ship
        }

        public CameraModes CameraMode { get; protected set; }
        public bool MouseLook { get; protected set; }
        /// <summary>
        /// Static, so it is shared by every controller, and each constructor resets it to true.
        /// When false, the middle button in Normal mode zooms to the clicked point instead of
        /// starting mouse look.
        /// </summary>
        public static bool UseMouseLook { get; set; }

		/// <summary>
		/// Edge scrolling accelerates up to the configured rate; keyboard panning uses half of it.
		/// </summary>
		public CameraController(BattleViewer bv)
		{
			battleViewer = bv;
			UseMouseLook = true;
			float scrollRate = Properties.Settings.Default.BattleScrollSpeedModifier;

			maxScrollRate = scrollRate;
			keyScrollRate = scrollRate / 2.0f;
		}

		#region Inputs

		public bool HandleKeyDown(object sender, KeyEventArgs e)
		{
			bool handled = false;

			// Alt counts like Control, so Alt or Ctrl with W, A, S or D leaves the key unhandled.
			// Shift triples the pan step.
			bool shift = e.Shift,
				ctrl = e.Alt || e.Control;

			float scrollRate = shift ? 3 : 1;
			scrollRate *= keyScrollRate;

			switch (e.KeyCode)
			{
				case Keys.NumPad4:
				case Keys.Left:
					// Arrow keys count as handled in every mode but pan only in Normal mode, so
					// they are swallowed while tracking or in ship view.
					handled = true;

					if (CameraMode == CameraModes.Normal)
					{
						battleViewer.PanHorizontal(true, scrollRate);
					}
					break;

				case Keys.NumPad6:
				case Keys.Right:
					handled = true;
					if (CameraMode == CameraModes.Normal)
					{
						battleViewer.PanHorizontal(false, scrollRate);
					}
					break;

				case Keys.NumPad8:
				case Keys.Up:
					handled = true;
					if (CameraMode == CameraModes.Normal)
					{
						battleViewer.PanVertical(false, scrollRate);
					}
					break;

				case Keys.NumPad2:
				case Keys.Down:
					handled = true;
					if (CameraMode == CameraModes.Normal)
					{
						battleViewer.PanVertical(true, scrollRate);
					}
					break;

				case Keys.A:
					if (!ctrl)
					{
						goto case Keys.Left;
					}
					break;

				case Keys.D:
					if (!ctrl)
					{
						goto case Keys.Right;
					}
					break;

				case Keys.W:
					if (!ctrl)
					{
						goto case Keys.Up;
					}
					break;

				case Keys.S:
					if (!ctrl)
					{
						goto case Keys.Down;
					}
					break;

			}

			return handled;
		}

		public bool HandleMouseDown(object sender, MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Middle)
			{
				// The zoom point's depth is set to -1000 and raised to the view distance whenever
				// that is larger.
				if (!UseMouseLook && CameraMode == CameraModes.Normal)
				{
					Vector3 tpos = battleViewer.PointToNearPlanePoint(e.Location);
					tpos.Z = -1000;

					if (tpos.Z < battleViewer.ViewDistance)
					{
						tpos.Z = battleViewer.ViewDistance;
					}

					battleViewer.ZoomTo(tpos);
				}
				else
				{
					MouseLook = true;
					// The press position is kept so CancelMouseLook can put the cursor back;
					// lastMousePos is the base for the first move delta.
					savedCursorPos = Cursor.Position;
					lastMousePos = Cursor.Position;

					// Only Normal mode restarts looking straight ahead; tracker and ship views
					// keep their current angles.
					if (CameraMode == CameraModes.Normal)
					{
						lookXAngle = lookYAngle = 0;
					}

					SetZPlanes();
					Cursor.Hide();
				}

				return true;
			}
			else if (e.Button == MouseButtons.Left)
			{
				dragButtonDown = true;
				dragStart = e.Location;
				dragStartMapPos = battleViewer.ScrollPos;
				Point p = battleViewer.PointToClient(e.Location);
				dragStartWorldPos = battleViewer.PointToNearPlanePoint(p);
			}

			return false;
		}

		public bool HandleMouseUp(object sender, MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Middle)
			{
				CancelMouseLook();
				return true;
			}
			else if (e.Button == MouseButtons.Left)
			{
				dragButtonDown = false;
				// True only when a drag happened, so a plain click stays available to other
				// handlers.
				if (Dragging)
				{
					StopDragging();
					return true;
				}
			}

			return false;
		}

		internal bool HandleMouseMove(object sender, MouseEventArgs e)
		{
			if (DealWithDrag(e))
			{
				return true;
			}

			if (!MouseLook)
			{
				return false;
			}

			// Only the dominant axis is applied per move: dx 10 with dy 4 changes yaw only; a tie
			// with non-zero dy changes pitch.
			int dx, dy;
			Point cursorPos = Cursor.Position;
			dx = cursorPos.X - lastMousePos.X;
			dy = Cursor.Position.Y - lastMousePos.Y;

			if (Math.Abs(dx) > Math.Abs(dy))
			{
				lookYAngle += 0.012566370614359173 * dx;
			}
			else if (dy != 0)
			{
				lookXAngle += 0.012566370614359173 * dy;
			}

            // Pitch is clamped to plus or minus this limit, cut by a fifth outside Normal mode;
            // yaw has no limit.
            double limit = 1.5550883635269477;
            if (CameraMode != CameraModes.Normal)
			{
				limit *= 0.8;
			}
			
			if (lookXAngle > limit)
			{
				lookXAngle = limit;
			}

			if (lookXAngle < -limit)
			{
				lookXAngle = -limit;
			}

			lastMousePos = Cursor.Position;

			return true;
		}

		internal bool HandeMouseWheel(object sender, MouseEventArgs e)
		{
			// Wheel events are swallowed in ship view, while dragging and during mouse look; in
			// tracker view they change the orbit distance.
			if (CameraMode == CameraModes.Ship || Dragging)
			{
				return true;
			}

			if (CameraMode == CameraModes.Tracker)
			{
				TrackerZoom(e);
				return true;
			}

			if (MouseLook)
			{
				return true;
			}

			Device device = Armada.GraphicsDevice;

			Viewport viewport = device.Viewport;
			int width = viewport.Width,
				height = viewport.Height;

			Point mousePos = battleViewer.PointToClient(Cursor.Position);

			float oldDist = battleViewer.ViewDistance;
			if (e.Delta < 0)
			{
				battleViewer.IncreaseViewDistance();
			}
			if (e.Delta > 0)
			{
				battleViewer.DecreaseViewDistance();
			}

			float newDist = battleViewer.ViewDistance;
			// Zooms toward the cursor: the scroll position shifts by the change in view distance
			// times the cursor's offset from the viewport centre over the viewport size. Width
			// 1000, cursor X 750 and distance 6000 to 5000 give 1000 * 250 / 1000 = 250 added to
			// X; Y is subtracted because screen Y grows downward.
			float deltaXPercentCovered = (oldDist - newDist) * (mousePos.X - width / 2);
			deltaXPercentCovered /= width;

			float deltaYPercentCovered = (oldDist - newDist) * (mousePos.Y - height / 2);
			deltaYPercentCovered /= height;

			Vector2 p = battleViewer.ScrollPos;
			battleViewer.ScrollPos = new Vector2(p.X + deltaXPercentCovered, p.Y - deltaYPercentCovered);

			SetZPlanes();

			return true;
		}

		#endregion

		#region Mouse Leave

		/// <summary>
		/// Ends any drag and mouse look and disarms the drag button so nothing stays stuck when the
		/// pointer leaves; HandleMouseLeave does the same.
		/// </summary>
		internal void HandleLeave()
		{
			if (Dragging)
			{
				StopDragging();
			}

			if (MouseLook)
			{
				CancelMouseLook();		
			}

			dragButtonDown = false;
		}

		internal void HandleMouseLeave()
		{
			if (Dragging)
			{
				StopDragging();
			}

			if (MouseLook)
			{
				CancelMouseLook();		
			}

			dragButtonDown = false;
		}

		#endregion

		#region Camera Mode

		/// <summary>
		/// The old mode is closed before the new one is set: leaving Normal saves its camera and
		/// view distance, and leaving Ship gives the old target back its own hidden state.
		/// </summary>
		public void SetCameraMode(CameraModes newMode, BattleObject bo)
		{
			if (CameraMode == CameraModes.Normal)
			{
				lastNormalPos = battleViewer.CameraPos;
				lastNormalTarget = battleViewer.CameraTarget;
				lastNormalUpDir = battleViewer.CameraUpDirection;
				lastViewDistance = battleViewer.ViewDistance;
			}
			else if (CameraMode == CameraModes.Ship)
			{
				if (targetObject != null)
				{
					targetObject.Hidden = targetObject.ShouldBeHidden();
				}
			}

			CameraMode = newMode;
			targetObject = bo;

			if (newMode == CameraModes.Normal)
			{
				battleViewer.CameraPos = lastNormalPos;
				battleViewer.CameraTarget = lastNormalTarget;
				battleViewer.CameraUpDirection = lastNormalUpDir;
				battleViewer.ViewDistance = lastViewDistance;

				SetZPlanes();
			}
			else 
			{
				lookXAngle = lookYAngle = 0;
				SetZPlanes();

				// In ship view the followed object is hidden while the camera sits at its
				// position.
				if (newMode == CameraModes.Ship)
				{
					if (bo != null)
					{
						bo.Hidden = true;
					}
				}

				if (newMode == CameraModes.Tracker)
				{
					InitTrackerViewDist();
					if (targetObject is BDefence || targetObject is BGroundUnit)
					{		
						lookXAngle = -0.8;
					}		
				}
			}
		}

		#endregion

		#region Normal Mode Camera Position

		/// <summary>
		/// Pitch tilts the up and forward vectors about X, then yaw turns forward about that tilted
		/// up axis. Only target and up vector change, so the camera turns in place.
		/// </summary>
		void SetNormalModeMouseLookTarget()
		{
			Vector3 upVector = new Vector3(0.0f, 1.0f, 0.0f);
			Matrix RX = Matrix.RotationX((float)(-lookXAngle));
			Vector3 newUpVect = Vector3.TransformCoordinate(upVector, RX);
			Matrix transform = Matrix.RotationAxis(newUpVect, (float)lookYAngle);

			Vector3 lookVec = new Vector3(0.0f, 0.0f, 1.0f);
			lookVec = Vector3.TransformCoordinate(lookVec, RX);

			Vector3 newLookVec = Vector3.TransformCoordinate(lookVec, transform);

			battleViewer.CameraTarget = battleViewer.CameraPos + newLookVec;
			battleViewer.CameraUpDirection = newUpVect;
		}

		/// <summary>
		/// Ignored during mouse look; otherwise it returns to Normal, restoring the saved view,
		/// then scrolls to the point's X and Y.
		/// </summary>
		internal void CenterPoint(Vector3 pos)
		{
			if (MouseLook)
			{
				return;
			}

			SetCameraMode(CameraModes.Normal, null);
			battleViewer.ScrollPos = new Vector2(pos.X, pos.Y);
		}

		private void SetDefaultCameraView()
		{
			Vector2 pos = battleViewer.ScrollPos;
			Vector3 camTarget = new Vector3(pos.X, pos.Y, battleViewer.ViewDistance + 1);

			battleViewer.CameraTarget = camTarget;
			SetZPlanes();
		}

		private void SetZPlanes()
		{
			float nearZ, farZ;

			if (CameraMode == CameraModes.Normal)
			{
				// The far plane grows with the camera's distance from the XY origin plus the view
				// distance; mouse look adds 20000 more and drops the near plane to 100.
				farZ = (float)(Math.Abs(battleViewer.CameraPos.X)
					+ Math.Abs(battleViewer.CameraPos.Y)
					+ battleViewer.ViewDistance + 32000);

				if (MouseLook)
				{
					nearZ = 100;
					farZ += 20000;
				}
				else
				{
					// The near plane sits 5000 short of the view distance, floored at 100: a view
					// distance of 3000 gives 100.
					nearZ = battleViewer.ViewDistance - 5000;
		            
					if (nearZ < 100)
					{	
						nearZ = 100;
					}
				}
			}
			else
			{
				nearZ = 50;
				farZ = (float)(Math.Abs(battleViewer.CameraPos.X)
					+ Math.Abs(battleViewer.CameraPos.Y)
					+ 32000) + 20000;
			}
		
			battleViewer.NearZ = nearZ;
			battleViewer.FarZ = farZ;
		}
		#endregion

		#region Tracker
		/// <summary>
		/// Objects that are not MilitaryObject get 700; otherwise twice a radius above 500 or three
		/// times a smaller one, never under 120. Radius 30 gives 120, radius 800 gives 1600.
		/// </summary>
		private void InitTrackerViewDist()
		{
			trackerViewDistance = 700;
			var battleObject = targetObject as MilitaryObject;
			if (battleObject != null)
			{
				if (battleObject.Radius > 500)
				{
					trackerViewDistance = battleObject.Radius * 2;
				}
				else
				{
					trackerViewDistance = battleObject.Radius * 3;
				}

				if (trackerViewDistance < 120)
				{
					trackerViewDistance = 120;
				}
			}
		}

		#endregion

		#region Update



		public void Update(float time)
		{
			if (CameraMode == CameraModes.Ship)
			{
				Vector3 setBackVect = Vector3.Zero;

				battleViewer.ViewDistance = 50;
				battleViewer.CameraPos = targetObject.Pos3;

				// The camera is lifted by 0.8 of the object's height along its local -Z;
				// subtracting the object's position turns the transformed point into an offset.
				if (targetObject is BGroundUnit || targetObject is BDefence)
				{	
					MilitaryObject mo = targetObject as MilitaryObject;
					setBackVect = new Vector3(0, 0, -mo.Height * 0.8f);
					setBackVect = Vector3.TransformCoordinate(setBackVect, mo.ToWorldMatrix);
					setBackVect = setBackVect - mo.Pos3;
					battleViewer.CameraPos += setBackVect; 
				}
				Vector3 upDir = new Vector3(0, 1, 0);
				
				Matrix rot = Matrix.Identity;

				var bDefence = targetObject as BDefence;
				Vector3 lookTarget;
				if (bDefence != null && bDefence.DefenceType.Location != Armada2526.CoreTypes.DefenceType.DeploymentLocation.Orbital)
				{
					upDir = new Vector3(0, 1, 0);
					lookTarget = new Vector3(0, 0, 1);

					if (MouseLook)
                    {
						rot = Matrix.RotationY((float)lookYAngle);
						Matrix RX = Matrix.RotationX((float)(-lookXAngle));
						rot = RX * rot;
						lookTarget = Vector3.TransformCoordinate(lookTarget, rot);
					}
				}
				else
				{
					if (MouseLook)
					{
						rot = Matrix.RotationZ((float)(-lookYAngle));
						Matrix RX = Matrix.RotationX((float)lookXAngle);
						rot *= RX;
					}

					lookTarget = new Vector3(0, 0, -1);
				}

				// Despite the names, upDir becomes the viewing direction and lookTarget the up
				// vector. The camera looks along the object's local Y; up is local +Z for defences
				// not in orbit, with the look angles applied to both, and local -Z otherwise, with
				// the angles applied only to the viewing direction.
				rot = rot * targetObject.ToWorldMatrix;

				upDir = Vector3.TransformNormal(upDir, rot);
				battleViewer.CameraTarget = battleViewer.CameraPos + upDir;

				lookTarget = Vector3.TransformNormal(lookTarget, targetObject.ToWorldMatrix);
				lookTarget.Normalize();
				battleViewer.CameraUpDirection = lookTarget;
			}
			else if (CameraMode == CameraModes.Tracker)
			{
				// The camera aims at the target from an offset of trackerViewDistance along local
				// -X, pitched then yawed in the object's frame and moved to world space.
				battleViewer.CameraTarget = targetObject.Pos3;

				if (targetObject is BGroundUnit || targetObject is BDefence)
				{	
					MilitaryObject mo = targetObject as MilitaryObject;
					Vector3 setBackVect = new Vector3(0, 0, -mo.Height * 0.8f);
					setBackVect = Vector3.TransformCoordinate(setBackVect, mo.ToWorldMatrix);
					setBackVect = setBackVect - mo.Pos3;
					battleViewer.CameraPos += setBackVect; 
				}

				Matrix Yrot, Zrot;
				Vector3 offset = new Vector3(-trackerViewDistance, 0, 0);
				Vector3 upDir;
				var bDefence = targetObject as BDefence;
				// Defences not in orbit pitch about local Z and yaw about local Y with up +Y;
				// every other object pitches about Y, yaws about Z and uses -Z as up.
				if (bDefence != null && bDefence.DefenceType.Location != Armada2526.CoreTypes.DefenceType.DeploymentLocation.Orbital)
				{
					Yrot = Matrix.RotationY((float)lookYAngle);
					Zrot = Matrix.RotationZ((float)lookXAngle);
				
					upDir = new Vector3(0, 1, 0);
				}
				else
				{
					Yrot = Matrix.RotationZ((float)lookYAngle);
					Zrot = Matrix.RotationY((float)lookXAngle);
				
					upDir = new Vector3(0, 0, -1);
				}
				
                Vector3 pos = Vector3.TransformCoordinate(offset, Zrot);
                pos = Vector3.TransformCoordinate(pos, Yrot);
				pos = Vector3.TransformCoordinate(pos, targetObject.ToWorldMatrix);

				battleViewer.CameraPos = pos;

				upDir = Vector3.TransformNormal(upDir, targetObject.ToWorldMatrix);
				upDir.Normalize();

				battleViewer.CameraUpDirection = upDir;
			}
			else if (MouseLook)
			{
				SetNormalModeMouseLookTarget();	
			}
			else
			{
				CheckPushScroll();				
			}

			if (MouseLook || CameraMode != CameraModes.Normal)
			{
				SetNoScrollCursor();
			}	
		}

		#endregion

		#region MouseScrolling
		/// <summary>
		/// Runs only in full screen. The cursor is at an edge when at or past the left or top
		/// border, within 3 pixels of the right or 1 of the bottom; within 20 pixels of a corner
		/// the neighbouring direction is added, so (0, 10) gives LEFT and UP.
		/// </summary>
		private void CheckPushScroll()
		{
			if (Dragging)
			{
				mouseScrollBits = ScrollDirBits.NONE;
				return;
			}

			Point p = Cursor.Position;
			lastMousePos = p;

			ArmadaForm f = Armada.Form;
			p = f.PointToClient(p);
			if (!f.FullScreen)
			{
				SetNoScrollCursor();
				return;
			}

			ScrollDirBits result = ScrollDirBits.NONE;

			if (p.X <= 0)
			{
				result |= ScrollDirBits.LEFT;

				if (p.Y < 20)
				{
					result |= ScrollDirBits.UP;
				}

				if (p.Y > f.Height - 20)
				{
					result |= ScrollDirBits.DOWN;
				}
			}

			if (p.Y <= 0)
			{
				result |= ScrollDirBits.UP;

				if (p.X < 20)
				{
					result |= ScrollDirBits.LEFT;
				}

				if (p.X > f.Width - 20)
				{
					result |= ScrollDirBits.RIGHT;
				}
			}

			if (p.X >= f.Width - 3)
			{	
				result |= ScrollDirBits.RIGHT;

				if (p.Y < 20)
				{
					result |= ScrollDirBits.UP;
				}

				if (p.Y > f.Height - 20)
				{
					result |= ScrollDirBits.DOWN;
				}
			}

			if (p.Y >= f.Height - 1)
			{
				result |= ScrollDirBits.DOWN;

				if (p.X < 20)
				{
					result |= ScrollDirBits.LEFT;
				}

				if (p.X > f.Width - 20)
				{
					result |= ScrollDirBits.RIGHT;
				}
			}

			if (result == ScrollDirBits.NONE)
			{
				SetNoScrollCursor();
				return;
			}

			// The first frame after the stored direction was empty moves at 40% of the maximum;
			// each later frame adds a twentieth, reaching full speed 12 frames on. The stored
			// direction is updated only for non-empty results and is cleared while dragging.
			if (mouseScrollBits != ScrollDirBits.NONE && result != ScrollDirBits.NONE)
			{
				mouseScrollRate += maxScrollRate / 20.0f;
				if (mouseScrollRate > maxScrollRate)
				{
					mouseScrollRate = maxScrollRate;
				}
			}
			else
			{
				mouseScrollRate = maxScrollRate * 0.4f;
			}

			float scrollLevel = mouseScrollRate;

			if ((Control.ModifierKeys & Keys.Shift) > 0)
			{
				scrollLevel *= 3;
			}

			if ((result & ScrollDirBits.LEFT) != 0)
			{
				battleViewer.PanHorizontal(true, scrollLevel);
			}
			
			if ((result & ScrollDirBits.RIGHT) != 0)
			{
				battleViewer.PanHorizontal(false, scrollLevel);
			}

			if ((result & ScrollDirBits.UP) != 0)
			{
				battleViewer.PanVertical(false, scrollLevel);
			}

			if ((result & ScrollDirBits.DOWN) != 0)
			{
				battleViewer.PanVertical(true, scrollLevel);
			}

			mouseScrollBits = result;
			SetCursorForScroll(result);
		}

		/// <summary>
		/// Only single directions and the four diagonals have scroll cursors; any other combination
		/// gets the default cursor.
		/// </summary>
		private void SetCursorForScroll(ScrollDirBits bits)
		{
			ArmadaForm f = Armada.Form;
			
			switch (bits)
			{
				case ScrollDirBits.UP:
					f.Cursor = Armada.imageManager.cursors.scrollUp;
					break;

				case ScrollDirBits.DOWN:
					f.Cursor = Armada.imageManager.cursors.scrollDown;
					break;

				case ScrollDirBits.LEFT:
					f.Cursor = Armada.imageManager.cursors.scrollLeft;
					break;

				case ScrollDirBits.RIGHT:
					f.Cursor = Armada.imageManager.cursors.scrollRight;
					break;

				case ScrollDirBits.UP | ScrollDirBits.LEFT:
					f.Cursor = Armada.imageManager.cursors.scrollUpLeft;
					break;

				case ScrollDirBits.UP | ScrollDirBits.RIGHT:
					f.Cursor = Armada.imageManager.cursors.scrollUpRight;
					break;

				case ScrollDirBits.DOWN | ScrollDirBits.LEFT:
					f.Cursor = Armada.imageManager.cursors.scrollDownLeft;
					break;
					
				case ScrollDirBits.DOWN | ScrollDirBits.RIGHT:
					f.Cursor = Armada.imageManager.cursors.scrollDownRight;
					break;

				default:
					SetNoScrollCursor();
					break;
			}
		}

		private void SetNoScrollCursor()
		{
			ArmadaForm f = Armada.Form;
            f.Cursor = System.Windows.Forms.Cursors.Default;
		}

		#endregion

		#region Drag Scrolling
		private bool DealWithDrag(MouseEventArgs e)
		{
			if (dragButtonDown && !MouseLook && CameraMode == CameraModes.Normal)
			{
				Point cursorOffset = new Point(dragStart.X - e.Location.X, dragStart.Y - e.Location.Y);

				// If we aren't dragging yet and the cursor has moved more than a couple pixels,
				// set to dragging
				if ((!Dragging && Math.Abs(cursorOffset.X) >= 3 || Math.Abs(cursorOffset.Y) >= 3))
				{
					Dragging = true;
					battleViewer.Cursor = System.Windows.Forms.Cursors.Hand;
				}

				if (Dragging)
				{
					Vector3 unitStepXY, normExtents;
						
                    // World units per pixel are measured by projecting two screen points 100
                    // pixels apart onto the battle plane.
                    unitStepXY = battleViewer.PointToBattlePlanePoint(new Point(0,0));
                    normExtents = battleViewer.PointToBattlePlanePoint(new Point(100,100));

                    float stepX = (normExtents.X - unitStepXY.X) / 100.0f,
                            stepY = (normExtents.Y - unitStepXY.Y) / 100.0f;

					// The offset is start minus current, so the map follows the cursor, and it is
					// added to the scroll position saved at the press rather than accumulated.
					// Example: 20 units per pixel and a 10-pixel move right give -200 in X.
					Vector2 worldOffset = new Vector2(cursorOffset.X * stepX, cursorOffset.Y * stepY);

					Vector2 pos = dragStartMapPos + new Vector2(worldOffset.X, worldOffset.Y); 
					battleViewer.ScrollPos = pos;

					return true;
				}
			}

			return false;
		}

		private void StopDragging()
		{
			if (Dragging)
			{
				battleViewer.Cursor = System.Windows.Forms.Cursors.Default;
				Dragging = false;
			}
		}

		#endregion

		#region Tracker 

		private float trackerViewDistance;

		/// <summary>
		/// Wheel back multiplies the orbit distance by 1.5 up to 10000; wheel forward divides it,
		/// down to 120: 700 becomes 1050 or about 467.
		/// </summary>
		private void TrackerZoom(MouseEventArgs e)
		{
			if (e.Delta < 0)
			{
				trackerViewDistance *= 1.5F;
				if (trackerViewDistance > 10000)
				{
					trackerViewDistance = 10000;
				}
			}

			if (e.Delta > 0)
			{
				trackerViewDistance /= 1.5F;
				if (trackerViewDistance < 120)
				{
					trackerViewDistance = 120;
				}
			}
			
		}

		#endregion

		#region Mouse Look

		private float lastViewDistance;
		private Vector3 lastNormalPos, lastNormalTarget, lastNormalUpDir;
		
		/// <summary>
		/// savedCursorPos is where mouse look began and is restored when it ends; lookXAngle
		/// follows vertical motion and is clamped, lookYAngle follows horizontal motion.
		/// </summary>
		private Point savedCursorPos, lastMousePos;
		private double lookYAngle, lookXAngle;

		#endregion

		#region Mouse Scroll

		private ScrollDirBits mouseScrollBits;
		private float mouseScrollRate = 1, maxScrollRate, keyScrollRate;

		#endregion

		#region Drag Scroll

		private Point dragStart, lastTLMousePos = new Point(-99, -99);
		private Vector2 dragStartMapPos;
		private Vector3 dragStartWorldPos;
		private bool dragButtonDown, Dragging;

		#endregion

		/// <summary>
		/// With mouse look disabled, the middle release undoes the zoom done on press. Otherwise
		/// the cursor returns to the press position and is shown again, and Normal mode re-aims the
		/// camera along Z.
		/// </summary>
		private void CancelMouseLook()
		{
			if (!UseMouseLook && CameraMode == CameraModes.Normal)
			{
				battleViewer.UnZoom();
				return;
			}

			MouseLook = false;
			Cursor.Position = savedCursorPos;
			Cursor.Show();
			if (CameraMode == CameraModes.Normal)
			{	
				SetDefaultCameraView();
			}
		}
	}
}

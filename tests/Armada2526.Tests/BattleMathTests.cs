using System;
using Xunit;
using SlimDX;
using Armada2526.D3DGraphics;

namespace Armada2526.Tests
{
	/// <summary>
	/// The battle view draws only the ships whose bounding sphere meets the camera's view frustum
	/// (PlayerModelRenderer.SortAndMarkVisible); the frustum comes from the look-at and perspective matrices.
	/// </summary>
	public class BattleMathTests
	{
		[Fact]
		public void BattleCameraFrustumKeepsShipsInViewAndCullsTheRest()
		{
			// As BattleViewer builds it: 60 degree field of view, 4:3 screen. The camera 10000 behind the origin
			// looks along +Y with the battle's up (-Z), so at the origin it sees 5774 up and down, 7698 across.
			Camera cam = new Camera(new Vector3(0, -10000, 0), Vector3.Zero, new Vector3(0, 0, -1));
			cam.BuildViewFrustum(Matrix.PerspectiveFovLH((float)Math.PI / 3, 4f / 3f, 100, 30000));

			Assert.True(cam.SphereInFrustum(Vector3.Zero, 100));
			Assert.True(cam.SphereInFrustum(new Vector3(7000, 0, 0), 100));
			Assert.True(cam.SphereInFrustum(new Vector3(0, 0, 5500), 100));
			// Beside the view, by more than the radius, or only partly in it.
			Assert.False(cam.SphereInFrustum(new Vector3(8500, 0, 0), 100));
			Assert.True(cam.SphereInFrustum(new Vector3(8500, 0, 0), 1000));
			// Across the screen 6500 fits, up and down it does not.
			Assert.True(cam.SphereInFrustum(new Vector3(-6500, 0, 0), 100));
			Assert.False(cam.SphereInFrustum(new Vector3(0, 0, -6500), 100));
			// Behind the camera, nearer than the near plane, and beyond the far plane.
			Assert.False(cam.SphereInFrustum(new Vector3(0, -20000, 0), 100));
			Assert.False(cam.SphereInFrustum(new Vector3(0, -9950, 0), 10));
			Assert.True(cam.SphereInFrustum(new Vector3(0, -9850, 0), 10));
			Assert.False(cam.SphereInFrustum(new Vector3(0, 20500, 0), 100));
			Assert.True(cam.SphereInFrustum(new Vector3(0, 19500, 0), 100));
		}

		[Fact]
		public void GroundUnitOnAShortMoveSlowsFromItsPeakAndStopsAtTheTargetWithoutOvershooting()
		{
			// 100 units is too short to reach 50 u/s at 10 u/s²: the unit speeds up over the first half, slows over the second.
			Armada2526.Battle.LinearMover m = new Armada2526.Battle.LinearMover(Vector3.Zero, new Vector3(100, 0, 0), 50, 10);
			float last = 0;
			while (!m.Finished)
			{
				m.UpdatePosition(0.1f);
				Assert.True(m.Pos.X >= last && m.Pos.X <= 100.001f, "at " + m.Time + " s the unit is at " + m.Pos.X);
				last = m.Pos.X;
			}
			Assert.Equal(100, m.Pos.X, 3);
		}
	}
}

using System;
using System.Collections.Generic;

using SlimDX;

using Cydato;

using Armada2526.CoreTypes;
using Armada2526.CoreGame;
using Armada2526.D3DGraphics;
using Armada2526.SlimDX;
using Armada2526.Battle.Graphix;
using Armada2526.Sound;

namespace Armada2526.Battle
{
	/// <summary>
	/// A military object placed on a planet's surface or in orbit. It plays its own explosion sound
	/// and effect when destroyed.
	/// </summary>
	class BDefence : MilitaryObject
	{
		DefenceType _defenceType;
		DefenceCluster _cluster;

		public BDefence(Player p, DefenceType dt, CapabilityList weaponUpgradeCapabilities)
			: base(p, p, 1, dt, weaponUpgradeCapabilities)
		{
			_defenceType = dt;
			Selectable = false;
		}

		public DefenceType DefenceType { get { return _defenceType; } }

		public DefenceCluster Cluster { get { return _cluster; } set { _cluster = value; } }

		/// <summary>
		/// Only orbital defences count as space objects. Planet-based ones never do.
		/// </summary>
		public override bool IsSpaceObject { get { return DefenceType.Location == DefenceType.DeploymentLocation.Orbital; } }

		//  position the defence at a specific location on a planet; this also does the fiddly bits 
		//  of figuring out Y, Z and direction and putting it in the world grid
		public void PositionOnPlanet(double lat, double lng)
		{
			Vector3 pos = Battle.Current.PlanetRenderer.PolarToCartesian(lat, lng);

			Pos3 = pos;
			// The facing direction points straight out from the planet origin through the
			// defence's position.
			Vector3 oToBDir = pos - PlanetRenderer.Origin;
			Vector3 oToCDir = PlanetRenderer.Origin;
			oToCDir.Z -= PlanetRenderer.Radius; // want the place right on the surface

			Vector3 bToCDir = oToCDir - pos;

			Vector3 upDir = Helper.ProjectToPlane(bToCDir, oToBDir);
			UpDir3 = upDir;

			Vector3 faceDir = oToBDir; // so we're happier with the terminology here!
			faceDir.Normalize();

			Dir3 = faceDir;

			Battle.Current.MObjectGrid.AddObject(this, pos, Radius);
		}

		//  position the defence at a specific point in space
		public void PositionOnPlanet(Vector3 p)
		{
			// This does the same placement as the lat/long overload, but starts from a position
			// that is already computed.
			Pos3 = p;
			Vector3 oToBDir = p - PlanetRenderer.Origin;
			Vector3 oToCDir = PlanetRenderer.Origin;
			oToCDir.Z -= PlanetRenderer.Radius; // want the place right on the surface

			Vector3 bToCDir = oToCDir - p;

			Vector3 upDir = Helper.ProjectToPlane(bToCDir, oToBDir);
			UpDir3 = upDir;

			Vector3 faceDir = oToBDir; // so we're happier with the terminology here!
			faceDir.Normalize();

			Dir3 = faceDir;

			Battle.Current.MObjectGrid.AddObject(this, p, Radius);
		}

		protected override TextureElement PickExplosion()
		{
			if (DefenceType.Location == DefenceType.DeploymentLocation.Orbital)
				return Battle.PickExplosion("ship"); // hmph, strictly speaking this could still be a station...
			else
				return Battle.PickExplosion("defence");
		}

		protected override void Explode()
		{
			// A hidden defence dies silently: no sound, no particle effect and no base explosion.
			if (Hidden)
				return;

			if (DefenceType.Location == DefenceType.DeploymentLocation.Orbital)
			{
				SoundSet.Play("LargeShipExplosion", Pos3, 1f);
				// Only orbital defences fall through to the base explosion. Ground ones get a
				// particle effect instead, aimed outward from the planet origin.
				base.Explode();
			}
			else
			{
                SoundSet.Play("GroundDefenceExplosion", Pos3, 1f);
                Vector3 upDir = Pos3 - PlanetRenderer.Origin;
                ParticleSystem es = ParticleSystemManager.CreateSystem("DefenceExplosion", Pos3, upDir);
				ParticleSystemManager.Add(es);
			}
		}

		protected override void OnDestroyed()
		{
			Battle.Current.AreaShields.Remove(this);
		}
	}

}

/*
 * Sprays particle clouds from a platform's weapon and, in the beam variant, along the beam.
 * SprayWeapon picks a particle effect name at construction from the owner's capabilities and slot
 * index. Fire creates the emitter and sound unless the battle is auto-resolved, Update keeps both
 * following the platform while firing, and StopFiring tears them down. SprayBeamWeapon leaves beam
 * behaviour to its base and only creates, moves and stops its emitter through the base's effect
 * hooks.
 */
using System.Collections.Generic;
using Cydato;
using SlimDX;

using Armada2526.Sound;
using Armada2526.D3DGraphics;
using Armada2526.CoreTypes;
using Armada2526.CoreGame;


namespace Armada2526.Battle
{
	/** Creates a hemispherical area of nanos or virus. */
	class SprayWeapon : Weapon
	{
		/// <summary>
		/// Effect name chosen once by SelectParticle and handed to the particle manager on every
		/// rendered Fire.
		/// </summary>
		private string particleName;
		/// <summary>
		/// Emitter and sound exist only between a rendered Fire and StopFiring; both are null
		/// otherwise.
		/// </summary>
		private ParticleSystem emitter;
		private DynamicSoundSource soundSource;
		/// <summary>
		/// When false, FindTarget and FindTargetAutoResolve return null, so automatic targeting
		/// never selects this weapon.
		/// </summary>
		private bool autoFire;

		public SprayWeapon(MilitaryObject platform, int index, CapabilityList capList)
			: base(platform, index, capList)
		{
			SelectParticle(index);

			// Only the weapon type with exactly this name is kept out of automatic targeting.
			if (Type.Name == "Bio Attack Spray")
			{
				autoFire = false;
			}
			else
			{
				autoFire = true;
			}
		}

		/** Select the particle based on the players capabilities. */
		private void SelectParticle(int index)
		{
			Player player = Platform.Player;

			// The combined capability overrides both the slot parity and the individual levels.
			if(player.Capabilities.HasCapability(CapabilityType.BioNanoAttack))
			{
				particleName = "sin";
			}
			else if ((index & 1) == 0)
			{
				int nanoLev = player.Capabilities.CapabilityLevel(CapabilityType.NanoAttack);
				int bioLev = player.Capabilities.CapabilityLevel(CapabilityType.BioAttack);

				if (bioLev >= 1)
				{
					particleName ="virus lv2";
				}
				else if (bioLev == 0)
				{
					particleName = "virus lv1";
				}
				else if (nanoLev >= 1)
				{
					particleName = "nano lv2";
				}
				else if (nanoLev == 0)
				{
					particleName = "nano lv1";
				}
			}
			else
			{
				int nanoLev = player.Capabilities.CapabilityLevel(CapabilityType.NanoAttack);
				int bioLev = player.Capabilities.CapabilityLevel(CapabilityType.BioAttack);

				if (nanoLev >= 1)
				{
					particleName = "nano lv2";
				}
				else if (nanoLev == 0)
				{
					particleName = "nano lv1";
				}
				else if (bioLev >= 1)
				{
					particleName = "virus lv2";
				}
				else if (bioLev == 0)
				{
					particleName = "virus lv1";
				}
			}

			// Reached when both levels are below zero, so every path leaves a name set.
			if (particleName == null)
				particleName = "virus lv1";
		}

		public override void Update(float time)
		{
			if (IsFiring && !AutoResolve)
			{
				// Update sound and particles
				Vector3 pos = Pos;
				// Pos is in platform space; TransformCoordinate applies the whole matrix,
				// translation included, to give the world position.
				pos = Vector3.TransformCoordinate(pos, Platform.ToWorldMatrix);

				Vector3 dir = Dir;
				// Dir is transformed as a normal, so the result excludes the platform's
				// translation.
				dir = Vector3.TransformNormal(dir, Platform.ToWorldMatrix);

				if (soundSource != null)
				{
					soundSource.Pos = pos;
				}

				emitter.Pos = pos;
				emitter.Dir = dir;
			}

		}

		protected override bool CanKeepFiring()
		{
			return true;
		}

		public override void StopFiring()
		{
			base.StopFiring();

			if (emitter != null)
			{
				emitter.Stop();
				emitter = null;
			}

			if (soundSource != null)
			{
				// The sound is taken out of the dynamic sound list before the reference is
				// dropped.
				DynamicSoundSource.Remove(soundSource);
				soundSource = null;
			}
		}

		public override bool Fire(BattleObject target)
		{
			bool fired = base.Fire(target);

			if (!fired)
				return false;

			if (!AutoResolve)
			{
				// Both start at the platform's position and heading; the next Update moves them to
				// the weapon mount.
				emitter = ParticleSystemManager.CreateSystem(particleName, Platform.Pos3, Platform.Dir3);
				ParticleSystemManager.Add(emitter);

				soundSource = DynamicSoundSource.Create(Type.FireSoundEffect, Platform.Pos3, true);
			}

			return true;
		}

		public override bool CanFireAt(BattleObject tgt)
		{
			// Firing at its own platform is always allowed, skipping the base checks.
			if (tgt == Platform)
			{
				return true;
			}

			return base.CanFireAt(tgt);
		}

		// Don't use the weapon if this is not the auto firing type.
		public override BattleObject FindTarget()
		{
			if (!autoFire)
				return null;

			return base.FindTarget();
		}

		// Don't use the weapon if this is not the auto firing type.
		public override BattleObject FindTargetAutoResolve(AutoResolver.TargetGroup[] targets)
		{
			if (!autoFire)
				return null;

			return base.FindTargetAutoResolve(targets);
		}
	}

	/** Like a normal beam weapon but creates a spray of nano or bio particle along the beam. */
	class SprayBeamWeapon : BeamWeapon
	{
		private ParticleSystem emitter;

		public SprayBeamWeapon(MilitaryObject s, int index, CapabilityList capList)
			: base(s, index, capList)
		{
			// Clears the base class's impact flag; the emitter made in CreateEffect is this
			// weapon's own effect.
			createImpact = false;
		}

		protected override void CreateEffect()
		{
			// Type must be a SprayBeamWeaponType; the as-cast gives null for any other type.
			SprayBeamWeaponType type = Type as SprayBeamWeaponType;

			emitter = ParticleSystemManager.CreateSystem(type.EffectName, Platform.Pos3, Platform.Dir3);
			ParticleSystemManager.Add(emitter);
		}

		protected override void UpdateEffects(MilitaryObject targetObj)
		{
			if (emitter != null)
			{
				Vector3 weaponDir = Dir;
				// Dir is transformed as a point and the platform position subtracted, leaving a
				// world-space vector from the platform along the weapon's heading.
				weaponDir = Vector3.TransformCoordinate(weaponDir, Platform.ToWorldMatrix);
				weaponDir -= Platform.Pos3;

				// The emitter sits at the beam's firing point rather than at the platform centre.
				emitter.Pos = firingPoint.Pos3;
				emitter.Dir = weaponDir;
			}
		}

		protected override void RemoveEffects()
		{
			if (emitter != null)
			{
				emitter.Stop();
				emitter = null;
			}
		}
	}
}

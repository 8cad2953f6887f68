/*
 * Fires a volley of timed shots that arrive from a fixed far-off direction at the most valuable
 * enemy ships. FindTarget fills a queue with up to NumShots ships ranked by construction cost plus
 * a random amount, and Fire, Update and CanKeepFiring all share that queue. Update counts down the
 * shot timer and calls Fire on the queue head; each shot removes one target, launches a projectile
 * or resolves the hit directly, and stops firing once the queue is empty.
 */
using System.Collections.Generic;

using Cydato;
using SlimDX;

using Armada2526.D3DGraphics;
using Armada2526.CoreTypes;
using Armada2526.Sound;

using Vector3 = SlimDX.Vector3;

namespace Armada2526.Battle
{
	/** A very powerful directed energy weapon fired at the sun. A beam is focused off a very
	 * heavy outer section of the sun and hurled at a target.
	 */
	class SunBeam : Weapon
	{
		/// <summary>
		/// Unit direction from a target toward where shots appear, shared by every instance.
		/// </summary>
		private static Vector3 toSun;
		private static TextureElement appearTE;

		Queue<MilitaryObject> targets = new Queue<MilitaryObject>();
		/// <summary>
		/// Seconds until the next shot; Fire shoots only once this drops below zero.
		/// </summary>
		float timeToNextShot;
		int numTargets;

		static SunBeam()
		{
			toSun = new Vector3(-1, 0, -0.2f);
			toSun.Normalize();

			appearTE = Armada.imageManager.GetTextureElement("SunBeamAppearance");
		}

		public SunBeam(MilitaryObject s, int index, CapabilityList capList)
			: base(s, index, capList)
		{
			IndirectFireWeapon = true;
			SunBeamWeaponType sunBeamType = this.Type as SunBeamWeaponType;
			numTargets = sunBeamType.NumShots;
		}

		#region Instance Methods
		public override BattleObject FindTarget()
		{
			// A volley in progress keeps its queued order, and no new search runs until the queue
			// drains.
			if (targets.Count != 0)
			{
				return targets.Peek();
			}

			// Find the x most powerful ship to target.
			List<Pair<BShip, int>> best = new List<Pair<BShip, int>>(numTargets);
			// Holds the smallest value kept in best once it is full, the bar a new ship must beat.
			int bestValue = 0;

			// With teams indexed 0 and 1, this selects the opposing team.
			BattleTeam team = Battle.Current.Teams[1 - Platform.Team];

			foreach (BShip target in team.Ships)
			{
				if (!target.OutOfAction && !target.Attached && !target.Concealed)
				{
					int val = target.Type.ConstructionCost+(Battle.Current.GetRandomInt(1000)); //randomise it a bit for equal ships
					// Insertion sort keeping best in descending order. With NumShots 2 and values
					// 500, 900, 700: 500 fills slot 0; 900 adds slot 1 and shifts 500 down; 700
					// beats the bar of 500, overwrites the last slot and stays below 900, giving
					// 900, 700 and a bar of 700.
					if (best.Count < numTargets || val > bestValue)
					{
						if (best.Count < numTargets)
						{
							best.Add(new Pair<BShip, int>(null, 0));
						}
							

						int index = best.Count - 1;

						for (; index > 0 && val > best[index - 1].second; index--)
						{
							best[index] = best[index - 1];
						}

						best[index] = new Pair<BShip, int>(target, val);
						bestValue = best[best.Count - 1].second;
					}
				}
			}

			foreach (Pair<BShip,int> pair in best)
			{
				targets.Enqueue(pair.first);
			}

			if (targets.Count != 0)
			{
				return targets.Peek();
			}

			return null;
		}

		public override BattleObject FindTargetAutoResolve(AutoResolver.TargetGroup[] targets)
		{
			return FindTarget();
		}

		public override bool Fire(BattleObject target)
		{
			Target = target;
			IsFiring = true;

			if (timeToNextShot >= 0)
				return true;

			// The head is taken to be the passed target, since Update passes Peek, and it is
			// removed even when the shot is then skipped.
			targets.Dequeue();
            
			MilitaryObject mTarget = target as MilitaryObject;

			if (mTarget.OutOfAction || mTarget.Hidden)
			{
				// The timer is not reset here, so the next Update tries the following target at
				// once; the result tells whether any targets remain.
				return targets.Count > 0;
			}

			ProjectileWeaponType projectileWeaponType = this.Type as ProjectileWeaponType;

			// Compute incoming path of projectile.
			if (!AutoResolve)
			{
				// The shot appears 5000 units plus a random share of 1000 from the target along
				// toSun, and flies straight back at it at the type's speed.
				float appearDist = 5000 + (float)Battle.Current.GetRandomDouble() * 1000;

				Vector3 appearPos = mTarget.Pos3 + appearDist * toSun;
				Vector3 velocity = target.Pos3 - appearPos;

				velocity.Normalize();
				velocity *= projectileWeaponType.Speed;

				IProjectile p = new TrackingBeamPulseProjectile(this, velocity, projectileWeaponType.Duration, target, appearPos, "SunBeamTrail");
				Battle.Current.AddProjectile(p);

				float appearSize = 250.0f;
				BillboardExplosion appear = new BillboardExplosion(appearPos, appearSize, appearTE);
				Battle.Current.VERenderer.Add(appear);

				Sound3D.Play(Type.FireSoundEffect, appearPos, 1.0f);
			}
			else
			{
				// Auto-resolve spends the whole remaining queue in this one call.
				do
				{
					AutoResolveProjectileAttack(this, projectileWeaponType, target);

					if (targets.Count == 0)
						break;
					
					target = targets.Dequeue();
				}
				while (true);
			}

			if (targets.Count == 0)
			{
				StopFiring();
			}

			// Delay before the next queued shot: 0.2 seconds plus the random draw.
			timeToNextShot = 0.2f + (float)Battle.Current.GetRandomDouble();

			return true;
		}

		protected override bool CanKeepFiring()
		{
			// Firing continues only while queued targets remain.
			if (targets.Count == 0)
				return false;

			return true;
		}

		public override void Update(float time)
		{
			base.Update(time);
			timeToNextShot -= time;

			if (timeToNextShot <= 0 && IsFiring && targets.Count > 0)
			{
				Fire(targets.Peek());
			}
		}
		#endregion
	}
}

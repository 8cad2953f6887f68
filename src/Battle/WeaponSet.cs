/*
 * Groups a unit's weapons so they pick one target and fire at it together. Update ticks each
 * weapon, combines their ready and firing flags, and counts the search timer down to zero.
 * TargetAndFire has two paths. In the normal path it takes turns through the weapons until one
 * finds and fires at a target, then every other idle, ready weapon fires at that same target. In
 * the distributed path the first weapon, used as a ProjectileLauncher, runs a search whose recent
 * result is used, falling back to the group's preferred targets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Armada2526.CoreTypes;
using Armada2526.Sound;
using SlimDX;

namespace Armada2526.Battle
{
    internal class WeaponSet
    {
        /// <summary>
        /// Round-robin position in Weapons, so each TargetAndFire call starts after the last weapon
        /// tried and no single weapon always searches first.
        /// </summary>
        private int nextStartIndex = 0;
        /// <summary>
        /// Set once any added weapon's type asks for distributed search and never cleared; it
        /// switches TargetAndFire to the distributed path.
        /// </summary>
        private bool distributedSeach = false;
        /// <summary>
        /// Taken from Weapons[0] on the first distributed call and reused after that, so the first
        /// weapon added must be a ProjectileLauncher.
        /// </summary>
        private ProjectileLauncher searchingWeapon = null;

        public WeaponSet(MilitaryObject owner)
        {
            Platform = owner;
            Weapons = new List<Weapon>();
            // A random start delay in [0,1) keeps sets created at the same moment from sharing one
            // countdown.
            TimeToNextSeach = (float)Battle.Current.Rand.NextDouble();
        }

        public List<Weapon> Weapons { get; private set; }

        public BattleObject Target { get; set; }

        public MilitaryObject Platform { get; private set; }

        public bool ReadyToFire { get; private set; }
        public bool IsFiring { get; private set; }

        public bool LongRange { get; private set; }

        /// <summary>
        /// Counted down by Update and clamped at zero; TargetAndFire resets it to a new random
        /// delay.
        /// </summary>
        public float TimeToNextSeach { get; set; }

        public BattleObject AutoResolveTarget { get; set; }

        public void Add(Weapon w)
        {
            Weapons.Add(w);
            ModelProjectileWeaponType mt = w.Type as ModelProjectileWeaponType;
            if(mt != null && mt.DistributedSearch)
            {
                distributedSeach = true;
            }
            // The flag is tested after this weapon may have set it, so a weapon only counts if it
            // or an earlier one enabled distributed search: a 12000-range plain weapon added
            // before any distributed one leaves LongRange false.
            if (w.Type.Range >= 10000f && distributedSeach)
            {
                LongRange = true;
            }
        }

        public void Update(float time)
        {
            bool anyReadyToFire = false;
            bool anyFiring = false;

            foreach(Weapon w in Weapons)
            {
                w.Update(time);
                if(w.ReadyToFire)
                {
                    anyReadyToFire = true;
                }
                if(w.IsFiring)
                {
                    anyFiring = true;
                }
            }
            if(anyFiring)
            {
                Platform.LastFireTime = (float)Battle.Current.TimeElapsed;
            }
            // True only when some weapon is ready and none is firing: one ready weapon plus one
            // firing weapon gives false.
            ReadyToFire = anyReadyToFire && !anyFiring;
            IsFiring = anyFiring;

            TimeToNextSeach -= time;
            if(TimeToNextSeach < 0)
            {
                TimeToNextSeach = 0f;
            }
        }

        public void TargetAndFire()
        {
            if(distributedSeach)
            {
                TargetAndFireDistributed();
                return;
            }
            // Weapons must be non-empty. Each weapon is tried at most once, wrapping at the end:
            // with 3 weapons and a start of 1, the order is 1, 2, 0. The loop stops at the first
            // weapon that fires.
            int startIndex = nextStartIndex;
            int index = startIndex;
            bool doneLookingForTarget = false;
            do
            {
                Weapon w = Weapons[index];
                doneLookingForTarget = TargetAndFireWeapon(w);
                index++;
                if (index >= Weapons.Count)
                {
                    index = 0;
                }

            } while (!doneLookingForTarget && index != startIndex);

            // After a full loop with no success, index is back at startIndex, so the next call
            // starts there again.
            nextStartIndex = index;

            // After a hit the next search comes sooner, in [0,1/3), than after a miss, in [0,1).
            if (doneLookingForTarget)
            {
                TimeToNextSeach = (float)Battle.Current.Rand.NextDouble() / 3.0f;
            }
            else
            {
                TimeToNextSeach = (float)Battle.Current.Rand.NextDouble();
            }
        }

        /// <summary>
        /// A weapon joins only if it has the same type as the first weapon, the set is not a
        /// long-range set that already holds two, and its direction is within about 15 degrees of
        /// the first, since the cosine must be at least 0.965.
        /// </summary>
        public bool CanInclude(Weapon w)
        {
            if(w.Type != Weapons[0].Type)
            {
                return false;
            }
            if(LongRange && Weapons.Count >= 2)
            {
                return false;
            }
            float dot = Vector3.Dot(w.Dir, Weapons[0].Dir);
            // Dividing by both lengths turns the dot product into a cosine, so Dir vectors need
            // not be unit length.
            dot /= w.Dir.Length() * Weapons[0].Dir.Length();
            if (dot < 0.965f)
            {
                return false;
            }
            return true;

        }

        public void StopFiring()
        {
            foreach(Weapon w in Weapons)
            {
                w.StopFiring();
            }
        }

        /// <summary>
        /// Acts only if the set already has a target and some weapon was firing at the last Update.
        /// </summary>
        public void JoinInFiring()
        {
            if(Target == null || !IsFiring)
            {
                return;
            }
            FireAllWeaponsAtTarget();
        }

        /// <summary>
        /// Weapons that are already firing, not ready, or unable to reach Target are skipped.
        /// </summary>
        public void FireAllWeaponsAtTarget()
        {
             foreach(Weapon w in Weapons)
            {
                 if(!w.IsFiring && w.ReadyToFire && w.CanFireAt(Target))
                 {
                     w.Fire(Target);
                 }
            }
             Platform.LastFireTime = (float)Battle.Current.TimeElapsed;
        }

        internal void ClearTarget()
        {
            Target = null;
            // A distributed search still running is begun again once the target is dropped.
            if(searchingWeapon != null && searchingWeapon.DTSearchInProgress)
            {
                searchingWeapon.BeginDistributedTargetSearch();
            }
        }

        /// <summary>
        /// Returns true only when this weapon found a target and fired. That stops the round-robin
        /// loop and makes the other weapons join in.
        /// </summary>
        private bool TargetAndFireWeapon(Weapon w)
        {
            if(!w.ReadyToFire || w.IsFiring)
            {
                return false;
            }
            BattleObject target = w.FindTarget();
            if(target != null)
            {
                w.Fire(target);
                // The music cue fires only for direct-fire weapons.
                if(!w.IndirectFireWeapon)
                {
                    Battle.Current.MusicController.CloseShotFired();
                }
                Target = target;
                FireAllWeaponsAtTarget();
                Platform.LastFireTime = (float)Battle.Current.TimeElapsed;
            }
            else
            {
                Target = null;
                return false;
            }

            return true;
        }

        private bool TargetAndFireDistributed()
        {
            if (searchingWeapon == null)
            {
                searchingWeapon = Weapons[0] as ProjectileLauncher;
            }
            ProjectileLauncher dw = searchingWeapon;
            
            // A search result is used only if it exists, the search has finished (-1 means not
            // finished), and it finished less than 5 time units ago: finished at 100 and now 104
            // fires, but now 106 does not.
            if (dw.DTBestTarget != null && dw.DTSeachCompletedTime != -1 && 
                (Battle.Current.TimeElapsed - dw.DTSeachCompletedTime) < 5)
            {
                dw.Fire(dw.DTBestTarget);
                Target = dw.DTBestTarget;
                // The result is cleared so the same target is not fired on again by a later call.
                dw.DTBestTarget = null;
                FireAllWeaponsAtTarget();
                Platform.LastFireTime = (float)Battle.Current.TimeElapsed;
                TimeToNextSeach = (float)Battle.Current.Rand.NextDouble();
            }
            else
            {
                TimeToNextSeach = (float)Battle.Current.Rand.NextDouble();
                Target = null;
                // While a search is still running nothing more happens until the next timer
                // expiry.
                if (!dw.DTSearchInProgress)
                {
                    // The group's preferred targets are tried first; a new search starts only when
                    // none is in range.
                    Target = GetPreferredTarget(dw);
                    if (Target != null)
                    {
                        dw.Fire(Target);
                        dw.DTBestTarget = null;
                        FireAllWeaponsAtTarget();
                        Platform.LastFireTime = (float)Battle.Current.TimeElapsed;
                    }
                    else
                    {
                        dw.BeginDistributedTargetSearch();
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Asks the ship's or ground unit's group for its preferred targets and returns the one
        /// with the highest construction cost inside the weapon's range band. Ties keep the earlier
        /// entry; it returns null with no group, an empty list, or nothing in range.
        /// </summary>
        private BattleObject GetPreferredTarget(ProjectileLauncher w)
        {
            List<MilitaryObject> targets = null;
            BShip ship = w.Platform as BShip;
            if (ship != null)
            {
                if (ship.Group != null)
                {
                    targets = ship.Group.GetPreferredTargets(w);
                }
            }
            else
            {
                BGroundUnit gu = w.Platform as BGroundUnit;
                if (gu != null && gu.Group != null)
                {
                    targets = gu.Group.GetPreferredTargets(w);
                }
            }
            if (targets == null || targets.Count == 0)
            {
                return null;
            }
            // Squared distances avoid square roots: range 500 and MinRange 100 accept distSq
            // greater than 10000 and up to 250000.
            float depth = w.Range * w.Range;
            float minRange = 0;
            if (w.Type is ModelProjectileWeaponType)
            {
                minRange = (w.Type as ModelProjectileWeaponType).MinRange;
                minRange *= minRange;

            }
            MilitaryObject bestTarget = null;
            float targetCost = float.MinValue;
            
            foreach(MilitaryObject o in targets)
            {
                Vector3 diff = o.Pos3 - Platform.Pos3;
                float distSq = diff.LengthSquared();
                if(distSq > depth || distSq <= minRange)
                {
                    continue;
                }
                if(o.Type.ConstructionCost > targetCost)
                {
                    targetCost = o.Type.ConstructionCost;
                    bestTarget = o;
                }
            }

            return bestTarget;
        }
    }
}

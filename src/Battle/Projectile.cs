/*
 * Models fired projectiles that move each frame and resolve hits against battle objects. The base
 * Projectile moves straight at its velocity and tests the segment it swept this frame against
 * shields and objects. When its duration runs out it is flagged for removal, unless KeepAlive asks
 * to wait for an ending effect. TrackingExposiveProjectile flies straight for a while, then steers
 * toward a target, retargeting when that target is out of action; it detonates by proximity and
 * deals area damage that falls off with distance. The beam subclasses make an effect follow Pos3,
 * while model missiles stay registered with ModelProjectileRenderer from construction until
 * Destroy.
 */
using System;
using System.Collections.Generic;

using SlimDX;

using Cydato;

using Armada2526.SlimDX;
using Armada2526.CoreTypes;
using Armada2526.D3DGraphics;
using Armada2526.Battle.UI;

namespace Armada2526.Battle
{
    /// <summary>
    /// Abstract base class for projectiles
    /// </summary>
    abstract class Projectile : BattleObject, IProjectile
    {
        private Vector3 _velocity;
        private float _duration;
        private Vector3 _lastPos;
        private bool _ending;
        private Weapon _firingWeapon;
        private ProjectileWeaponType _weaponType;
        private bool _shouldRemove;

        /// <summary>
        /// Time that the projectile has been alive
        /// </summary>
        protected float timeAlive;

        #region constructors
        public Projectile(Weapon w, Vector3 velocity, float duration)
        {
            _firingWeapon = w;
            _weaponType = w.Type as ProjectileWeaponType;
            _duration = duration;
            this.Velocity = velocity;
            // The weapon position is in the platform's local space and is moved to world space.
            // LastPos starts equal to it, so the first hit test covers only the first frame's
            // movement.
            Vector3 vector = w.Pos;
            vector = Vector3.TransformCoordinate(vector, w.Platform.ToWorldMatrix);
            this.Pos3 = vector;
            this.LastPos = this.Pos3;
        }
#endregion

        /// <summary>
        /// Velocity in meters / second
        /// </summary>
        public Vector3 Velocity
        {
            get { return _velocity; }
            protected set { _velocity = value; }
        }

        /// <summary>
        /// Duration in seconds that the object should stay alive
        /// </summary>
        public float Duration
        {
            get
            {
                return _duration;
            }
        }

        /// <summary>
        /// Previous position
        /// </summary>
        public Vector3 LastPos
        {
            get { return _lastPos; }
            protected set { _lastPos = value; }
        }

        /// <summary>
        /// determines if this object is ending, be it exploding, or fading out
        /// </summary>
        public bool Ending
        {
            get { return _ending; }
            set
            {
                // InitEnding runs only when the value actually changes, so setting Ending true on
                // every expired frame starts the ending effect just once.
                if (_ending != value)
                {
                    _ending = value;
                    InitEnding();
                }
            }
        }

        /// <summary>
        /// Determines if the underlying effect is finished
        /// </summary>
        /// <returns>true if underlying effect is finished</returns>
        public virtual bool KeepAlive()
        {
            // With no ending effect, an expired base projectile is removed at once.
            return false;
        }

        /// <summary>
        /// initialize effects needed for ending
        /// </summary>
        public virtual void InitEnding()
        {
        }

        protected virtual void UpdatePosition(float time)
        {
            // The old position is kept so that Update can test the swept segment from LastPos to
            // Pos3. Velocity is per second, so velocity (100,0,0) over 0.02 s moves the projectile
            // 2 units.
            LastPos = Pos3;
            Vector3 temp = Velocity;
            temp = temp * time;
            Pos3 += temp;
        }

        /// <summary>
        /// The weapon firing this projectile
        /// </summary>
        public Weapon FiringWeapon
        {
            get { return _firingWeapon; }
        }

        /// <summary>
        /// Shorthand for <see cref="FiringWeapon"/>.<see cref="Weapon.Type"/>.
        /// </summary>
        public ProjectileWeaponType WeaponType
        {
            get { return _weaponType; }
        }
        public bool ShouldRemove
        {
            get { return _shouldRemove; }
            protected set { _shouldRemove = value; }
        }

        Vector3 IProjectile.Pos
        {
            get { return Pos3; }
        }


        public virtual void Update(float time)
        {
            this.UpdatePosition(time);

            MilitaryObject target = null;
            // Area shields are tested only for weapons with ground attack. If no shield is hit,
            // objects in the grid squares along the segment are gathered and the first one
            // intersected is taken.
            if (this.FiringWeapon.GroundAttack > 0.0f)
            {
                target = Battle.Current.TestHitAreaShield(LastPos, Pos3 - LastPos);
            }
            
            if (target == null)
            {
                List<MilitaryObject> mobjects = Battle.Current.MObjectGrid.GetItemsInSquares(LastPos, Pos3);
                target = Battle.Current.FirstIntersectedObject(LastPos, Pos3 - LastPos, false, mobjects);
            }
            // A hit on the firing platform's own team is ignored and the projectile keeps flying.
            // Otherwise damage is AirAttack for space objects and GroundAttack for the rest.
            if (target != null && target.Team != FiringWeapon.Platform.Team)
            {
                float amount = (target.IsSpaceObject ? FiringWeapon.AirAttack : FiringWeapon.GroundAttack);
                target.ResolveAttack(amount, FiringWeapon, FiringWeapon.Platform);
                ShouldRemove = true;
            }

            timeAlive += time;
            // A Duration of zero or less means the projectile never times out. Once expired,
            // setting Ending triggers InitEnding, and removal waits while KeepAlive returns true.
            if (timeAlive > Duration && Duration > 0.0f)
            {
                Ending = true;
                if (!KeepAlive())
                {
                    ShouldRemove = true;
                }
            }
        }
        /// <summary>
        /// Hook for subclasses to stop their effects; the base has nothing to release.
        /// </summary>
        public virtual void Destroy()
        {
        }
    }

    /// <summary>
    /// Beam pulse
    /// </summary>
    class BeamPulseProjectile : Projectile
    {
        #region constructors
        public BeamPulseProjectile(Weapon w, Vector3 velocity, float duration) : base(w, velocity, duration)
        {
            ProjectileWeaponType pwt = w.Type as ProjectileWeaponType;
            TextureElement beginning = pwt.InitialTE;
            TextureElement main = pwt.MainTE;
            TextureElement ending = pwt.EndTE;
            // The effect is registered with the visual effects renderer here, and Update keeps it
            // at Pos3.
            Effect = new Graphix.BeamProjectile(beginning, main, ending, 10.0f, Pos3, velocity);

            Battle.Current.VERenderer.Add(Effect);
        }
        #endregion

        public override void Destroy()
        {
            base.Destroy();

            // Destroy and InitEnding both start the effect's ending; KeepAlive then holds the
            // projectile until the effect reports finished.
            Effect.PlayEnding = true;
        }

        public override void Update(float time)
        {
            base.Update(time);

            Effect.Pos = Pos3;
        }


        public override void InitEnding()
        {
            base.InitEnding();
            Effect.PlayEnding = true;
        }

        public override bool KeepAlive()
        {
            return !Effect.Finished;
        }

        protected Graphix.BeamProjectile Effect { get; set; }
    }

    /// <summary>
    /// Abstract base for projectiles which track targets
    /// </summary>
    internal abstract class TrackingExposiveProjectile : Projectile
    {
        /// <summary>
        /// whether or not this has exploded
        /// </summary>
        protected bool exploded;
        /// <summary>
        /// time to move in straight path
        /// </summary>
        protected float straightTime;
        /// <summary>
        /// direction currently facing
        /// </summary>
        protected Vector3 _dir;
        /// <summary>
        /// speed being accelerated to
        /// </summary>
        protected float speed;
        /// <summary>
        /// Missile trail
        /// </summary>
        protected ParticleSystem trail;
        /// <summary>
        /// whether the explosion deals area damage
        /// </summary>
        protected bool doDamageOnExplode = true;

        #region constructors
        public TrackingExposiveProjectile(Weapon w, Vector3 velocity, float duration, BattleObject target, string trailName)
            : base(w, velocity, duration)
        {
            Target = target;
            _dir = Velocity;
            speed = WeaponType.Speed;
            // Default straight-flight time in seconds, which subclasses may replace.
            straightTime = 5.0f;
            if (trailName != null)
            {
                // The trail direction points from the target back toward the projectile, so the
                // trail streams behind a missile heading for its target.
                trail = ParticleSystemManager.CreateSystem(trailName, Pos3, Pos3 - target.Pos3);
                ParticleSystemManager.Add(trail);
            }
        }
#endregion

        /// <summary>
        /// Battle Object being tracked
        /// </summary>
        public BattleObject Target { get; protected set; }

        public override void Update(float time)
        {
            // After an explosion nothing runs, not even the lifetime count, since Explode has
            // already set ShouldRemove.
            if (exploded) return;
            MilitaryObject target;
            if (Target is MilitaryObject)
            {
                target = Target as MilitaryObject;
                if (target.OutOfAction)
                {
                    BattleObject newTarget = AcquireNewTarget();
                    if (newTarget == null)
                    {
                        // With no replacement, timeAlive is pushed to Duration, so the timeout
                        // check below removes the projectile this same frame when Duration is
                        // positive.
                        timeAlive = this.Duration;
                    }
                    else
                    {
                        this.Target = newTarget;
                    }
                }
            }
            this.UpdatePosition(time);
            // _dir holds this frame's displacement rather than a unit vector; the model renderer
            // normalizes it.
            this._dir = Pos3 - LastPos;
            if (trail != null)
            {
                trail.Pos = Pos3;
                trail.Dir = LastPos - Pos3;
            }

            ProjectileWeaponType pwt = FiringWeapon.Type as ProjectileWeaponType;
            float det2 = pwt.DetonationRadius * pwt.DetonationRadius;
            bool detonate = false;
            // Shields are checked only for ground-attack weapons fired by team 0 platforms. A
            // shield hit damages the shield with DefenseAttack and turns off area damage, so that
            // explosion is only visual.
            if (FiringWeapon.GroundAttack > 0.0f && FiringWeapon.Platform.Team == 0)
            {
                // Handle collisions with shield
                BDefence defence = Battle.Current.TestHitAreaShield(Pos3, pwt.DetonationRadius);
                if (defence != null)
                {
                    detonate = true;
                    doDamageOnExplode = false;
                    defence.ResolveAttack(FiringWeapon.DefenseAttack, FiringWeapon, FiringWeapon.Platform);
                }
            }

            if (!detonate)
            { // Handle collision with object
                // An object triggers detonation only if the weapon can damage its kind (nonzero
                // AirAttack for space objects, nonzero GroundAttack otherwise) and it lies within
                // DetonationRadius. Squared lengths are compared against det2.
                List<MilitaryObject> mobjects = Battle.Current.MObjectGrid.GetItemsInSquares(Pos3, pwt.DetonationRadius, FiringWeapon.Platform.Team);
                foreach (MilitaryObject item in mobjects)
                {
                    if (item.Dead || item.Dying) continue;
                    if (!item.IsSpaceObject || FiringWeapon.AirAttack != 0)
                    {
                        if (item.IsSpaceObject || FiringWeapon.GroundAttack != 0)
                        {
                            Vector3 temp = item.Pos3 - Pos3;
                            if (temp.LengthSquared() < det2)
                            {
                                detonate = true;
                                doDamageOnExplode = true;
                                break;
                            }
                        }
                    }
                }
            }

            if (detonate)
            {
                Explode();
            }

            timeAlive += time;
            // Unlike the base Update, expiry removes the projectile directly, without Ending or
            // KeepAlive.
            if (timeAlive > Duration && Duration > 0)
            {
                ShouldRemove = true;
            }
        }

        /// <summary>
        /// Forces an immediate detonation; area damage still applies unless an earlier shield hit
        /// cleared doDamageOnExplode.
        /// </summary>
        public void Jammed()
        {
            Explode();
        }

        protected override void UpdatePosition(float time)
        {
            Vector3 dir = Pos3 - LastPos;
            dir.Normalize();

            this.LastPos = Pos3;
            Vector3 temp;
            // During straightTime the missile keeps its launch direction at full weapon speed and
            // ignores the target.
            if (timeAlive < straightTime)
            {
                temp = Velocity;
                temp.Normalize();
                temp *= time * WeaponType.Speed;
                Pos3 += temp;
                return;
            }
            
            temp = Target.Pos3 - Pos3;
            temp.Normalize();
            float ddd = Vector3.Dot(temp, dir);
            // Steering starts when the heading and the direction to the target differ by more than
            // about 8 degrees (dot magnitude below 0.99). The new heading weights the old one 12
            // to 1 against the target direction, so it turns gradually. Speed drops by 50 per
            // update while above half the weapon speed; once aligned, it climbs back by 50 per
            // update up to full speed.
            if (Math.Abs(ddd) < 0.99f)
            {
                const float factor = 12.0f;
                temp = ((factor * dir) + temp) * (1.0f / (factor + 1));
                if (speed > WeaponType.Speed / 2.0f)
                {
                    speed -= 50.0f;
                }
            }
            else if (speed < WeaponType.Speed)
            {
                speed += 50.0f;
            }

            // The blended heading is not renormalized, so during a turn the step is a little
            // shorter. For example, heading (1,0,0) and target (0,1,0) give (12,1,0)/13, about
            // 0.926 long.
            temp *= time * speed;
            Pos3 += temp;
        }

        protected virtual void Explode()
        {
            ProjectileWeaponType pwt = FiringWeapon.Type as ProjectileWeaponType;

            // Later Update calls return at once because exploded is set.
            exploded = true;
            ShouldRemove = true;

            TextureElement explosion;
            if (FiringWeapon is ProjectileLauncher && (FiringWeapon as ProjectileLauncher).AntimatterWarhead)
                explosion = Battle.PickExplosion("antimatter");
            else
                explosion = Battle.PickExplosion("projectile");
            BillboardExplosion be = new BillboardExplosion(Pos3, pwt.ExplosiveRadius, explosion);
            Battle.Current.VERenderer.Add(be);

            // A sound set, when present, is played instead of the single sound effect.
            if (pwt.ExplodeSoundSet != null)
                Sound.SoundSet.Play(WeaponType.ExplodeSoundSet, Pos3, 1f);
            else
                Sound.Sound3D.Play(WeaponType.ExplodeSoundEffect, Pos3, 1f);

            if (doDamageOnExplode)
            {
                float Mexplosive = pwt.ExplosiveRadius;
                float MexplosiveMinus = Mexplosive / 3;
                List<MilitaryObject> mobjects = Battle.Current.MObjectGrid.GetItemsInSquares(Pos3, pwt.ExplosiveRadius, -1);
                foreach (MilitaryObject item in mobjects)
                {
                    if (item.Dead || item.Dying) continue;
                    // Holds a plain distance from the blast to the object's edge, taken as the
                    // center distance minus AverageRadius.
                    float distSquared = (item.Pos3 - Pos3).Length() - item.AverageRadius;
                    if (distSquared < Mexplosive)
                    {
                        // The attack value follows the target's kind: AirAttack for space objects,
                        // DefenseAttack for defences, and GroundAttack otherwise.
                        float amount = item.IsSpaceObject ? FiringWeapon.AirAttack : item is BDefence ? FiringWeapon.DefenseAttack : FiringWeapon.GroundAttack;
                        // Damage is full within a third of ExplosiveRadius and falls off with the
                        // inverse square beyond that. With radius 300 and distance 200, the factor
                        // is (100·100)/(200·200) = 0.25.
                        if (distSquared > MexplosiveMinus)
                        {
                            amount *= (MexplosiveMinus * MexplosiveMinus) / (distSquared * distSquared);
                        }

                        if (amount != 0)
                            item.ResolveAttack(amount, FiringWeapon, FiringWeapon.Platform);
                    }
                }
            }
        }

        protected virtual BattleObject AcquireNewTarget()
        {
            int otherTeam = FiringWeapon.Platform.Team;
            BattleObject ret = null;
            float distance = float.MaxValue;
            // testAngle is cos(90°), essentially zero, so the dot test below only rejects
            // candidates behind the current heading. curDirection is not normalized, but that does
            // not change the sign of the dot.
            double testAngle = System.Math.Cos(Mathx.TwoPI / 4);
            Vector3 curDirection = this.Pos3 - LastPos;
            List<MilitaryObject> mobjects2 = Battle.Current.MObjectGrid.GetItemsInCone(Pos3, curDirection, 3000.0f, (float)Mathx.TwoPI/4.0f, otherTeam);
            // If the old target is more than 5000 units away (25,000,000 is 5000 squared), objects
            // within 2000 of it are also considered.
            if ((Target.Pos3 - Pos3).LengthSquared() > 25000.0f * 1000)
            {
                mobjects2.AddRange(Battle.Current.MObjectGrid.GetItemsInSquares(Target.Pos3, 2000, otherTeam));
            }

            foreach (MilitaryObject item in mobjects2)
            {
                if (item.OutOfAction || item.Concealed) continue;
                if (item.IsSpaceObject && FiringWeapon.AirAttack == 0.0f) continue;
                if (!item.IsSpaceObject && FiringWeapon.GroundAttack == 0.0f) continue;

                Vector3 vector = item.Pos3 - Pos3;
                float temp = vector.LengthSquared();
                // Candidates beyond 3000 units are skipped, and among the rest the nearest one
                // ahead is kept.
                if (temp > 3000 * 3000)
                    continue;
                if (temp > distance)
                    continue;
                vector.Normalize();
                if (Vector3.Dot(vector, curDirection) < testAngle)
                    continue;
                ret = item;
                distance = temp;
            }

            return ret;
        }
        public override void Destroy()
        {
            base.Destroy();

            // The trail is stopped rather than removed here.
            if (trail != null)
                trail.Stop();
        }
    }

    /// <summary>
    /// tracking beam pulse
    /// </summary>
    class TrackingBeamPulseProjectile : TrackingExposiveProjectile
    {
        public TrackingBeamPulseProjectile(Weapon w, Vector3 velocity, float duration, BattleObject target) :
            this(w, velocity, duration, target, null)
        {
        }
        public TrackingBeamPulseProjectile(Weapon w, Vector3 velocity, float duration, BattleObject target, string trailName)
            : base(w, velocity, duration, target, trailName)
        {
            ProjectileWeaponType pwt = w.Type as ProjectileWeaponType;
            TextureElement beginning = pwt.InitialTE;
            TextureElement main = pwt.MainTE;
            TextureElement ending = pwt.EndTE;

            Effect = new Graphix.BeamProjectile(beginning, main, ending, 10.0f, Pos3, velocity);

            Battle.Current.VERenderer.Add(Effect);
        }

        public TrackingBeamPulseProjectile(Weapon w, Vector3 velocity, float duration, BattleObject target, Vector3 startPos, string trailName)
            : this(w, velocity, duration, target, trailName)
        {
            // The start point is moved after the chained constructor runs. LastPos is reset with
            // it, so the first swept segment does not span from the weapon to startPos, and the
            // trail is moved along too.
            Pos3 = startPos;
            LastPos = Pos3;
            if (trail != null)
            {
                trail.Pos = Pos3;
            }
        }

        public override void Update(float time)
        {
            base.Update(time);

            Effect.Pos = Pos3;
        }

        public override void Destroy()
        {
            base.Destroy();

            Effect.PlayEnding = true;
        }


        public override void InitEnding()
        {
            base.InitEnding();
            Effect.PlayEnding = true;
        }

        public override bool KeepAlive()
        {
            return !Effect.Finished;
        }

        protected Graphix.BeamProjectile Effect { get; set; }
    }

    /// <summary>
    /// Model projectile
    /// </summary>
    class TrackingModelProjectile : TrackingExposiveProjectile, IModelProjectile
    {
        private ModelProjectileWeaponType _mpwt;

        #region constructors
        public TrackingModelProjectile(Weapon w, Vector3 velocity, float duration, BattleObject target)
            : base(w, velocity, duration, target, "MissileTrail")
        {
            _mpwt = w.Type as ModelProjectileWeaponType;

            // The renderer loads this type's graphics for its first missile. Destroy must run to
            // unregister the missile and keep the renderer's count balanced.
            ModelProjectileRenderer.AddMissile(this);
            // The weapon type's straight-flight time replaces the default.
            this.straightTime = _mpwt.FlyStraightTime;
        }
#endregion

        public override void Destroy()
        {
            base.Destroy();

            ModelProjectileRenderer.RemoveMissile(this);
        }

        #region IModelProjectile Members

        public ModelProjectileWeaponType MPWT { get { return _mpwt; } }

        /// <summary>
        /// Returns the raw per-frame displacement set in Update.
        /// </summary>
        public Vector3 Dir { get { return _dir; } }

        #endregion
    }
}

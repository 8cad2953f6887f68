/*
 * Models a weapon that holds a continuous beam on its target for a fixed discharge time and deals
 * damage in proportion to the seconds elapsed. Fire starts the beam through the base class, Update
 * adds elapsed time to the discharge counter and applies damage each frame, and StopFiring ends
 * the beam, removes visuals and sound and grants reload credit for unused discharge time. When
 * Weapon.AutoResolve is off, the shared firingPoint object is moved to the muzzle's world position
 * each frame and feeds the beam, beam line and sound, while the impact effect is placed on the
 * target's shield surface.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Armada2526.D3DGraphics;
using Armada2526.Battle;
using Armada2526.CoreTypes;
using Armada2526.Sound;
using Armada2526.Battle.Graphix;

using SlimDX;
using Vector3 = SlimDX.Vector3;

namespace Armada2526.Battle
{
    using SMatrix = global::SlimDX.Matrix;

    internal class BeamWeapon : Weapon
    {
        /// <summary>
        /// World-space muzzle position; the same object is handed to both beam effects, so moving
        /// it in UpdateFiringPoint also moves their start point.
        /// </summary>
        protected BattleObject firingPoint = new BattleObject();
        private float _dischargeTime;
        protected bool createImpact = true;

        /// <summary>
        /// Seconds the current beam has been held; Fire resets it and Update compares it with
        /// DischargeTime to end the beam.
        /// </summary>
        private float discharge = 0f;
        private IVisualEffect firingEffect;
        private IVisualEffect firingEffect2;
        private BeamImpact impactEffect;
        private DynamicSoundSource soundSource;

        public BeamWeapon( MilitaryObject s, int index, CapabilityList capList )
            : base( s, index, capList )
        {
            BeamWeaponBaseType wt = s.Type.Weapons[ index ].Type as BeamWeaponBaseType;
            _dischargeTime = wt.DischargeTime;
            // With this capability, the type's capability-dependent range replaces the range the
            // base constructor copied from the weapon type.
            if ( capList.HasCapability( CapabilityType.ExtraBeamRange ) )
            {
                _range = wt.GetRange( capList );
            }
        }

        public float DischargeTime
        {
            get { return _dischargeTime; }
        }

        public override bool Fire( BattleObject target )
        {
            if ( !base.Fire( target ) )
            {
                return false;
            }

            // Each new beam starts a full discharge; this comes after base.Fire succeeds, so a
            // refused shot leaves a running counter untouched.
            this.discharge = 0f;

            if ( !AutoResolve )
            {
                // The firing point is placed before the effects and the sound source are created,
                // since both read its position.
                this.UpdateFiringPoint();

                this.CreateEffect();

                this.soundSource = DynamicSoundSource.Create( this.Type.FireSoundEffect, this.firingPoint.Pos3, true );
            }

            return true;
        }

        public override void StopFiring()
        {
            base.StopFiring();

            RemoveEffects();

            if ( soundSource != null )
            {
                DynamicSoundSource.Remove( soundSource );
                soundSource = null;
            }

            // A beam that ran its full time earns no reload credit, so the whole TimeBetweenShots
            // must pass before the next shot.
            if ( discharge >= DischargeTime )
            {
                TimeSpentReloading = 0f;
                return;
            }

            // An early stop credits the unused share of the discharge: with DischargeTime 2,
            // discharge 0.5 and TimeBetweenShots 4 this gives (1.5 / 2) * 4 = 3, leaving one
            // second until ready. This part also runs when the base call returned early because
            // the weapon was not firing.
            TimeSpentReloading = ( DischargeTime - discharge ) / DischargeTime * TimeBetweenShots;
        }


        public override void Update( float time )
        {
            base.Update( time );

            if ( IsFiring )
            {
                // discharge is counted in the same seconds as time, so a beam lasts DischargeTime
                // seconds' worth of Update calls.
                this.discharge += time;
                if ( this.discharge >= DischargeTime )
                {
                    // StopFiring does not leave this method, so damage for this last frame is
                    // still applied below.
                    this.StopFiring();
                }

                MilitaryObject damageTarget = Target as MilitaryObject;
                if ( damageTarget != null )
                {
                    // mo is the object that actually takes damage; it starts as the target and may
                    // be swapped for the covering shield defence.
                    MilitaryObject mo = damageTarget;
                    //a ground target covered by an area shield: the shield takes the damage unless we fire from inside it
                    if ( !damageTarget.IsSpaceObject )
                    {
                        BDefence bd = Battle.Current.GetAreaSheildForObject( damageTarget );
                        if ( bd != null )
                        {
                            // Squared distances avoid a square root: with ShieldRadius 100 and the
                            // platform 80 away, 6400 <= 10000, so a ground platform inside the
                            // shield hits the target directly, while a space platform is always
                            // redirected to the shield.
                            float sqr = ( Platform.Pos3 - bd.Pos3 ).LengthSquared();
                            if ( Platform.IsSpaceObject || sqr > bd.ShieldRadius * bd.ShieldRadius )
                                mo = bd;
                        }
                    }

                    // Damage is a per-second rate scaled by time: space objects take AirAttack,
                    // BDefence objects take DefenseAttack, anything else GroundAttack.
                    float damage = mo.IsSpaceObject ? this.AirAttack : ( (mo as BDefence) != null ? this.DefenseAttack : this.GroundAttack );
                    mo.ResolveAttack( time * damage, this, Platform );
                    // The out-of-action check looks at the original target even when the shield
                    // took the damage.
                    if ( damageTarget.OutOfAction )
                    {
                        this.StopFiring();
                    }

                    if ( !Weapon.AutoResolve )
                    {
                        this.UpdateFiringPoint();

                        // Effects are retargeted to mo, so a redirected beam is drawn ending at
                        // the shield defence.
                        this.UpdateEffects( mo );

                        if ( this.soundSource != null )
                        {
                            this.soundSource.Pos = this.firingPoint.Pos3;
                        }
                    }
                }

            }
        }

        protected virtual void CreateEffect()
        {
            BeamWeaponType bt = Type as BeamWeaponType;
            UI.BattleViewer viewer = UI.MainBattlePanel.Current.BattleViewer;

            this.firingEffect = new WeaponBeam( this.firingPoint, Target, bt.BeamStartTE, bt.BeamMiddleTE, bt.BeamEndTE, bt.Width, viewer );
            Battle.Current.VERendererPWP.Add( this.firingEffect );

            this.firingEffect2 = new WeaponBeamLine( this.firingPoint, Target, bt.BeamMiddleTE, viewer, this.firingEffect as WeaponBeam, bt.LinePixel );
            Battle.Current.VERendererPWP.Add( this.firingEffect2 );

            Vector3 orig = this.firingPoint.Pos3 - Target.Pos3;
            orig.Normalize();
            float scale = bt.ImpactSize;
            // The impact sprite is capped at half the target's radius: ImpactSize 10 on a target
            // of radius 12 gives scale 6. Target is read as a MilitaryObject here.
            if ( scale > ( Target as MilitaryObject ).Radius / 2 ) scale = ( Target as MilitaryObject ).Radius / 2;
            this.impactEffect = new BeamImpact( Target.Pos3, orig, scale, bt.ImpactTE );
            Battle.Current.VERendererPWP.Add( this.impactEffect );

        }

        protected virtual void UpdateFiringPoint()
        {
            Vector3 ps = Pos;
            // Pos is in the platform's local coordinates; transforming it by the platform's world
            // matrix gives the muzzle's current world position.
            ps = Vector3.TransformCoordinate( ps, Platform.ToWorldMatrix );
            firingPoint.Pos3 = ps;
        }

        protected virtual void RemoveEffects()
        {
            // Each effect is removed from the renderer and its field cleared, so a repeated call
            // removes nothing more.
            if ( firingEffect != null )
            {
                Battle.Current.VERendererPWP.Remove( this.firingEffect );
                this.firingEffect = null;
            }

            if ( this.firingEffect2 != null )
            {
                Battle.Current.VERendererPWP.Remove( this.firingEffect2 );
                this.firingEffect2 = null;
            }

            if ( impactEffect != null )
            {
                Battle.Current.VERendererPWP.Remove( this.impactEffect );
                this.impactEffect = null;
            }
        }

        protected virtual void UpdateEffects( MilitaryObject damageTarget )
        {
            if ( this.impactEffect != null )
            {
                // The impact sits on the point of the target's shield closest to the muzzle and
                // faces back toward the muzzle.
                Vector3 closesPoint = Graphix.EnergyShield.ClosestPointOnShield(damageTarget, this.firingPoint.Pos3 );
                impactEffect.Pos = closesPoint;
                Vector3 newDir = this.firingPoint.Pos3 - closesPoint;
                newDir.Normalize();
                impactEffect.DirVec = newDir;
            }

            if ( this.firingEffect != null )
            {
                (firingEffect as WeaponBeam).TargetObject = damageTarget;
            }

            if ( this.firingEffect2 != null )
            {
                (this.firingEffect2 as WeaponBeamLine).TargetObject = damageTarget;
            }
        }

    }
}

/*
 * A unit that sits on the planet surface. It is placed at a surface point with its up direction
 * along the radius from the planet origin, and MoveTo gives it a mover. Each tick UpdatePosition
 * advances that mover, turns the unit within the surface plane, moves it in MObjectGrid and
 * smooths an engine-flare length that also sets the engine sound volume. It moves, fires or turns
 * to shoot only while Landed, and it is hidden when not landed. PositionOnPlanet must run before
 * any movement, because UpdatePosition only calls MoveObject and relies on the unit already being
 * in the grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Armada2526.CoreTypes;
using SlimDX;
using Armada2526.D3DGraphics;

namespace Armada2526.Battle {
    class BGroundUnit : MilitaryObject {
        GroundUnitType _groundUnitType;
        bool _landed;
        float _engineFlareLength;
        IMover mover;
        Sound.DynamicSoundSource engineSound;
        public BGroundUnit(CoreGame.Player p, int team, GroundUnitType gt, CapabilityList weaponUpgradeCapabilities)
            : base(p, p, team, gt, weaponUpgradeCapabilities) {
            _groundUnitType = gt;
            gt.MeshSet.Load();
            gt.MeshSet.Release();
            CenterOffset = gt.MeshSet.BoundingSphereCentre;
        }

        public GroundUnitType GroundUnitType {
            get { return _groundUnitType; }
        }

        public bool Landed {
            get { return _landed; }
            set {
                _landed = value;
            }
        }

        public int LandingGroup { get; set; }

        public bool InSpace {
            get { return !_landed; }
        }

        public GroundGroup Group { get; set; }

        public override bool IsSpaceObject {
            get { return false; }
        }

        public override float EngineFlareLength {
            get { return _engineFlareLength; }
            // Writes are ignored; the length is computed only inside UpdatePosition.
            set { }
        }

        public Vector3 Dest { get; protected set; }
        public BShip ParentShip { get; set; }

        /// <summary>
        /// Only a landed unit can fire, whatever the base class allows.
        /// </summary>
        protected override bool CanFire {
            get {
                return Landed && base.CanFire;
            }
        }

        /// <summary>
        /// True from MoveTo until UpdatePosition sees the mover report Finished and clears it.
        /// </summary>
        public bool IsMoving {
            get { 
                return !(mover==null); 
            }
        }

        public void PositionOnPlanet(double lat, double lng) {
            Vector3 p = Battle.Current.PlanetRenderer.PolarToCartesian(lat, lng);
            PositionOnPlanet(p);
        }

        public void PositionOnPlanet(Vector3 p) {
            PositionOnPlanet(p, GetDefaultFacing(p));
        }

        /// <summary>
        /// Dest is set to the current position so a freshly placed unit has no pending destination.
        /// FaceWhenNotFiring takes the given heading, so UpdatePosition turns the unit back to it
        /// when idle.
        /// </summary>
        public void PositionOnPlanet(Vector3 p, Vector3 dir) {
            Pos3 = p;
            this.Dir3 = dir;
            Dest = Pos3;
            Battle.Current.MObjectGrid.AddObject(this, p, Radius);
            Vector3 v = p - Graphix.PlanetRenderer.Origin;
            v.Normalize();
            UpDir3 = v;
            FaceWhenNotFiring = Dir3;
        }

        /// <summary>
        /// Returns whether the unit moved this tick. Dead, airborne or stasis-shielded units stay
        /// frozen and report false.
        /// </summary>
        public bool UpdatePosition(float timeInterval) {
            if (Dead || !Landed){
                return false;
            }
            if (StasisShieldOn) {
                return false;
            }
            // OldPos is kept for the grid move, the flare speed and the sound velocity below.
            OldPos = Pos3;
            Vector3 oldd = Dir3;
            bool moved=false;
            Vector3 ruler = Vector3.Zero;
            bool needToFace = false;
            if (mover != null) {
                mover.UpdatePosition(timeInterval);
                moved=true;
                if (moved) {
                    Pos3 = mover.Pos;
                }
            }
            // Facing priority: direction of travel first, then the target being faced, then the
            // resting heading.
            if (moved) {
                ruler = Pos3 - OldPos;
                needToFace = true;
            }
            else if (targetToFace != null) {
                ruler = targetToFace.Pos3 - Pos3;
                needToFace = true;
            }
            else if (Dir3 != FaceWhenNotFiring) {
                ruler = FaceWhenNotFiring;
                needToFace = true;
            }
            // The chosen direction is projected onto the plane normal to the radial vector, so the
            // unit only turns about its local up. UpDir3 is then re-set to the new radial
            // direction, because the position may have changed.
            if (needToFace) {
                Vector3 u = Pos3 - Graphix.PlanetRenderer.Origin;
                Vector3 q = Armada2526.SlimDX.Helper.ProjectToPlane(ruler, u);
                q.Normalize();
                TurnToFace(q, timeInterval);
                Vector3 r=Pos3-Graphix.PlanetRenderer.Origin;
                r.Normalize();
                UpDir3 = r;
            }
            if (moved) {
                Battle.Current.MObjectGrid.MoveObject(this, OldPos, Pos3, Radius);
            }

            if (!moved) {
                _engineFlareLength = 0;
            }
            else {
                float goal;
                //cruising speed is 50
                float diry = (Dir3 - oldd).LengthSquared();
                // For unit directions a squared difference above 2 means the heading swung more
                // than 90 degrees, so the flare stays at its idle 0.3 during sharp turns.
                if (diry > 2f) {
                    goal = 0.3f;
                }else{
                    // Otherwise the goal grows with the distance moved this tick: a step of 25
                    // gives 0.3 + 0.5 = 0.8.
                    float spd = (Pos3-OldPos).Length();
                    spd /= 50f;
                    goal = 0.3f+spd;
                }
                // Exponential smoothing moves the flare 1/11 of the way to the goal each tick:
                // from 0 toward 1.3 it reaches about 0.118 after one tick. A tick without movement
                // drops it to 0 at once.
                _engineFlareLength = (_engineFlareLength*10+goal)/11;
            }
            // Clearing the mover makes IsMoving false and lets CanTurnToShoot succeed from the
            // next tick.
            if (mover!=null && mover.Finished) {
                mover = null;
            }
            UpdateEngineNoise();
            return moved;
		}

        /// <summary>
        /// Destinations closer than 200 units (compared squared to avoid a root) get a straight
        /// LinearMover, and farther ones get a CurveMover. Both run at 80% of MaxSpeed. Example: a
        /// distance of 150 gives 22500 &lt; 40000, so the move is linear.
        /// </summary>
        public void MoveTo(Vector3 pos) {
            bool shortJump = false;
            float d2 = (Pos3 - pos).LengthSquared();
            if (d2< 200f * 200f) {
                shortJump = true;
            }
            if (shortJump) {
                mover = new LinearMover(Pos3, pos, MaxSpeed*0.8f, Acceleration);
            }else{
                mover = new CurveMover(this, pos, 100f, MaxSpeed * 0.8f);
            }
            Dest = pos;
        }

        public override global::SlimDX.Matrix CalcToWorldMatrix() {
            return ToWorldShip(Pos3, Dir3, UpDir3);
        }

        public override bool ShouldBeHidden() {
            if (!Landed) {
                return true;
            }
            return base.ShouldBeHidden();
        }

        /// <summary>
        /// A unit taller than it is long gets the "MarineEngine" loop, and any other gets
        /// "HoverTankEngine". The sound starts silent and still, and UpdateEngineNoise raises it
        /// once the unit moves.
        /// </summary>
        public void CreateEngineSound() {
            if (Height > Length) {
                engineSound = Sound.DynamicSoundSource.Create("MarineEngine", Pos3, true);
            }else{
                engineSound = Sound.DynamicSoundSource.Create("HoverTankEngine", Pos3, true);
            }
            engineSound.Volume = 0;
            engineSound.Velocity=Vector3.Zero;
        }

        /// <summary>
        /// A unit without a group has no preferred targets and returns null.
        /// </summary>
        public override List<MilitaryObject> GetPreferredTargets() {
            if (Group == null) {
                return null;
            }
            return Group.GetPreferredTargets(null);
        }

        /// <summary>
        /// Each weapon set's current target, taken from AutoResolveTarget in auto-resolved battles,
        /// is destroyed with probability 0.8 if it is still in action. Each set rolls on its own.
        /// </summary>
        public void DoSabotage() {
            foreach (WeaponSet wSet in WeaponSets) {
                MilitaryObject mo;
                if (Battle.Current.AutoResolve) {
                    mo = wSet.AutoResolveTarget as MilitaryObject;
                }else{
                    mo = wSet.Target as MilitaryObject;
                }
                if (mo != null && !mo.OutOfAction){
                    double chanceBlowUp = 0.8;
                    if (Battle.Current.GetRandomDouble() < chanceBlowUp) {
                        mo.Destroy(this);
                    }
                }
            }
        }

        /// <summary>
        /// The reference point is one planet radius from the origin along negative Z. Facing is the
        /// direction to that point projected onto the tangent plane at p. The result is not
        /// normalized and is zero at that point itself.
        /// </summary>
        public static Vector3 GetDefaultFacing(Vector3 p) {
            Vector3 up = p - Graphix.PlanetRenderer.Origin;
            Vector3 norm = Graphix.PlanetRenderer.Origin;
            norm.Z -= Graphix.PlanetRenderer.Radius;
            Vector3 toNorm = norm - p;
            Vector3 facing = Armada2526.SlimDX.Helper.ProjectToPlane(toNorm, up);
            return facing;
        }

        protected override Cydato.TextureElement PickExplosion(){
            return Battle.PickExplosion("ground");
        }

        /// <summary>
        /// Hidden units explode silently with no particles. The particle system is oriented along
        /// the outward radial direction.
        /// </summary>
        protected override void Explode() {
            if (Hidden) {
                return;
            }
            Sound.SoundSet.Play("GroundUnitExplosion", Pos3, 1);
            Vector3 n = Pos3 - Graphix.PlanetRenderer.Origin;
            ParticleSystem s = ParticleSystemManager.CreateSystem("GroundExplosion", Pos3, n);
            ParticleSystemManager.Add(s);
        }
        /// <summary>
        /// Only a landed, stationary unit may turn toward its target.
        /// </summary>
        protected override bool CanTurnToShoot() {
            if (!Landed) {
                return false;
            }
            if (mover != null) {
                return false;
            }
            return true;
        }

        public override void RemoveSounds() {
            if (engineSound != null) {
                Sound.DynamicSoundSource.Remove(engineSound);
            }
            base.RemoveSounds();
        }

        /// <summary>
        /// Volume follows the flare length capped at 1 and is muted while hidden.
        /// </summary>
        void UpdateEngineNoise() {
            if (engineSound != null) {
                engineSound.Pos = Pos3;
                float vol = Math.Min(1, EngineFlareLength);
                if (Hidden) {
                    engineSound.Volume = 0;
                }else {
                    engineSound.Volume = vol;
                }
                Vector3 v0 = engineSound.Velocity;
              
                //assume it's the max of 50, will be smaller sometimes
                Vector3 v = (Pos3 - OldPos)*25; 
                engineSound.Velocity = (v0 * 3 + v) * 0.25f;
            }
        }
    }
}

/*
 * Base for every battle weapon: it holds the mounting platform, the weapon type's figures, the
 * firing and reload state and a static auto-resolve switch shared by all weapons. Create picks the
 * concrete class from the exact runtime type of the weapon type. Update accumulates reload time
 * while not firing until it equals TimeBetweenShots, making ReadyToFire true; Fire sets Target and
 * IsFiring, and Update then asks CanKeepFiring each frame until StopFiring restarts the reload.
 * Targets come from FindTarget within the firing cone, FindTargetAnyDir in all directions or
 * FindTargetAutoResolve by weighted rolls, with IsShotBlocked testing other objects' energy
 * shields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using Armada2526.CoreTypes;
using Armada2526.CoreGame;
using Armada2526.Battle;
using Armada2526.D3DGraphics;
using Cydato;

using SlimDX;
using Vector3 = SlimDX.Vector3;

namespace Armada2526.Battle
{
    internal abstract class Weapon
    {
        private MilitaryObject _platform;
        private WeaponType _type;

        /// <summary>
        /// Weapon mount in the platform's local coordinates and its facing; these defaults stay
        /// when the mesh has no matching info vector.
        /// </summary>
        private Vector3 _pos = Vector3.Zero;
        private Vector3 _dir = new Vector3(0, 1, 0);

        private bool _isFiring = false;
        private BattleObject _target = null;
        private float _timeSpentReloading;
        private float _timeBetweenShots;

        protected float _range;
        private float _arcOfFire;

        /// <summary>
        /// Static, so switching auto-resolve affects every weapon at once.
        /// </summary>
        private static bool _autoResolve = false;

        /// <summary>
        /// Countdown that lets CanKeepFiring run the blocked-shot test only on every second call;
        /// Fire sets it to 1.
        /// </summary>
        int checkBlockCount = 1;


        public Weapon( MilitaryObject s, int index, CapabilityList capList )
        {
            MilitaryProductionItem.Weapon weapon = s.Type.Weapons[ index ];
            WeaponType weaponType = weapon.Type;

            _platform = s;
            _type = weaponType;

            _timeBetweenShots = weaponType.TimeBetweenShots;
            _range = weaponType.Range;
            _arcOfFire = weaponType.ArcOfFire;

            // Attack values combine the weapon type with the platform's capabilities; a zero value
            // means the weapon cannot engage that kind of target, which every target search
            // checks.
            AirAttack = weaponType.CalculateAirAttack( weapon, capList );
            GroundAttack = weaponType.CalculateGroundAttack( weapon, capList );
            // Defence targets start with the ground attack value and may be raised by the
            // platform's bonus below.
            DefenseAttack = GroundAttack;
            if ( Platform.Type.Has( CapabilityType.DefenseAttackBonus ) )
            {
                // The cast applies to DefenseAttack alone, so its fraction is dropped before the
                // modifier is applied: 12.7 with a modifier of 1.5 gives 18.
                DefenseAttack = (int)DefenseAttack * Rules.DefenseAttackModifier( Platform.Type.Level( CapabilityType.DefenseAttackBonus ) );
            }


            // A new weapon starts fully reloaded, so ReadyToFire is true at once.
            TimeSpentReloading = TimeBetweenShots;
            // For example a delay of 0.5 halves the attack, so two shots per second deal the same
            // as one shot per second at full strength. DefenseAttack is scaled the same way.
            if ( this is ProjectileLauncher && TimeBetweenShots < 1 )
            {
                //scale the attack power to the shorter shot delay, so the same damage per second is done
                AirAttack *= TimeBetweenShots;
                GroundAttack *= TimeBetweenShots;
                DefenseAttack *= TimeBetweenShots;
            }


            // Mount position and direction are looked up in the mesh set under the name "weapon"
            // and weapon.Vector.
            InfoVector info = s.Type.MeshSet.GetInfoVector( "weapon", weapon.Vector );
            if ( info != null )
            {
                _pos = info.Pos;
                _dir = info.Dir;
            }

            //To compensate for the moving time from one combat round to the next in the 3d combat
            //we must reduce our fire power also the combat round is skipped
            AirAttack *= 0.55f;
            // DefenseAttack is reduced by this factor as well.
            GroundAttack *= 0.55f;
            // Together with the shot-delay scaling above, a projectile launcher with GroundAttack
            // 100 and TimeBetweenShots 0.5 ends with 100 * 0.5 * 0.55 = 27.5.
            DefenseAttack *= 0.55f;
        }


        public MilitaryObject Platform
        {
            get { return _platform; }
        }

        public WeaponType Type
        {
            get { return _type; }
        }

        public Vector3 Pos
        {
            get { return _pos; }
        }

        public Vector3 Dir
        {
            get { return _dir; }
        }

        public bool ReadyToFire
        {
            // The exact comparison with 0 works because Update clamps TimeSpentReloading to
            // exactly TimeBetweenShots once reloading is done.
            get { return TimeUntilReady == 0f && !IsFiring; }
        }

        public float TimeUntilReady
        {
            // With TimeBetweenShots 4 and 3 seconds reloaded, 1 second remains.
            get { return TimeBetweenShots - TimeSpentReloading; }
        }

        public bool IsFiring
        {
            get { return _isFiring; }
            protected set { _isFiring = value; }
        }

        public BattleObject Target
        {
            get { return _target; }
            protected set { _target = value; }
        }

        public float TimeSpentReloading
        {
            get { return _timeSpentReloading; }
            protected set { _timeSpentReloading = value; }
        }

        public float TimeBetweenShots
        {
            get { return _timeBetweenShots; }
            protected set { _timeBetweenShots = value; }
        }

        public float Range
        {
            get { return _range; }
        }

        public float ArcOfFire
        {
            get { return _arcOfFire; }
            protected set { _arcOfFire = value; }
        }

        public float AirAttack
        {
            get;
            protected set;
        }

        public float GroundAttack
        {
            get;
            protected set;
        }

        public float DefenseAttack
        {
            get;
            protected set;
        }

        public bool IndirectFireWeapon
        {
            get;
            protected set;
        }

        public static bool AutoResolve
        {
            get { return _autoResolve; }
            set { _autoResolve = value; }
        }


        /// <summary>
        /// Refused while reloading or already firing; otherwise the weapon locks onto target and
        /// the block-test countdown restarts.
        /// </summary>
        public virtual bool Fire( BattleObject target )
        {
            if ( !ReadyToFire )
            {
                return false;
            }

            Target = target;
            IsFiring = true;
            checkBlockCount = 1;

            return true;
        }

        public virtual void StopFiring()
        {
            // Calling this when not firing changes nothing; when firing, the reload restarts from
            // zero.
            if ( !IsFiring )
            {
                return;
            }

            IsFiring = false;
            TimeSpentReloading = 0f;
        }

        public virtual void Update( float time )
        {
            if ( IsFiring )
            {
                // While firing no reload time accrues; losing the target, range, arc or line of
                // fire ends the shot.
                if ( !CanKeepFiring() )
                {
                    StopFiring();
                    return;
                }
            }
            else
            {
                // Reload time is clamped at TimeBetweenShots so ReadyToFire's exact test can
                // succeed and a large time step cannot overshoot.
                TimeSpentReloading = TimeSpentReloading + time;
                if ( TimeSpentReloading >= TimeBetweenShots )
                {
                    TimeSpentReloading = TimeBetweenShots;
                }
            }
        }

        public virtual BattleObject FindTarget()
        {
            List<MilitaryObject> potentialTargets = null;
            Vector3 firingPos = Pos;
            // Mount position and direction are converted to world space to match the candidates'
            // positions.
            firingPos = Vector3.TransformCoordinate( firingPos, Platform.ToWorldMatrix );
            Vector3 d = Dir;
            d = Vector3.TransformNormal( d, Platform.ToWorldMatrix );
            float rangeSq = Range * Range;

            // Ships and ground units that belong to a group first try the group's preferred
            // targets; the cone search of the object grid runs when there are none or none is
            // usable.
            BShip ship = Platform as BShip;
            if ( ship != null )
            {
                if ( ship.Group != null )
                {
                    potentialTargets = ship.Group.GetPreferredTargets( this );
                }
            }
            else
            {
                BGroundUnit gu = Platform as BGroundUnit;
                if ( gu != null && gu.Group != null )
                {
                    potentialTargets = gu.Group.GetPreferredTargets( this );
                }
            }

            if ( potentialTargets != null && potentialTargets.Count > 0 )
            {
                BattleObject result = FindTarget( potentialTargets, firingPos, d, rangeSq );
                if ( result != null )
                {
                    return result;
                }
            }

            // The cone result passes through the same filtering overload as the preferred targets.
            potentialTargets = Battle.Current.MObjectGrid.GetItemsInCone( firingPos, d, Range, ArcOfFire, Platform.Team );
            return FindTarget( potentialTargets, firingPos, d, rangeSq );
        }

        public virtual BattleObject FindTarget( List<MilitaryObject> potentialTargets, Vector3 firingPoint, Vector3 nd, float range2 )
        {
            BattleObject target = null;
            float smallestDistance = float.MaxValue;
            // ArcOfFire is used as a half-angle in radians: a target is inside the arc when the
            // dot product with the facing is at least cos(ArcOfFire). With 0.5 radians the limit
            // is about 0.878, so a target 60 degrees off (0.5) is rejected.
            double minDot = Math.Cos( ArcOfFire );

            foreach ( MilitaryObject mo in potentialTargets )
            {
                if ( mo.OutOfAction )
                {
                    continue;
                }
                if ( mo.IsSpaceObject )
                {
                    if ( AirAttack == 0 )
                        continue;
                }
                else if ( GroundAttack == 0 )
                    continue;

                Vector3 moVec = mo.Pos3 - firingPoint;
                float distSq = moVec.LengthSquared();
                // Candidates farther than the best so far are skipped before the costlier arc and
                // blocking tests; an equal distance still passes, so a later equally near target
                // replaces the earlier one.
                if ( distSq > range2 || distSq > smallestDistance )
                {
                    continue; //mo is too far away
                }
                moVec.Normalize();

                if ( global::SlimDX.Vector3.Dot( moVec, nd ) < minDot )
                {
                    continue; //mo is outside of the arc of fire
                }
                Vector3 moPos = mo.Pos3;
                // smallestDistance only shrinks when a target is accepted, so the loop ends with
                // the nearest unblocked, unconcealed object, or null.
                if ( !IsShotBlocked( firingPoint, moPos, Platform, mo ) )
                {
                    if ( mo.Concealed == false )
                    {
                        target = mo;
                        smallestDistance = distSq;
                    }
                }
            }
            return target;
        }

        public virtual BattleObject FindTargetAutoResolve( AutoResolver.TargetGroup[] targets )
        {
            //calculate probability of each targetgroup to be chosen by weighting each one by number of valid targets
            RandomList<AutoResolver.TargetGroup> groups = new RandomList<AutoResolver.TargetGroup>( targets.Length, Battle.Current.Rand );
            // Groups that are empty, farther than Range from the platform's own group along the
            // one-dimensional group position, or of a kind this weapon cannot damage are left out.
            for ( int i = 0; i < targets.Length; i++ )
            {
                AutoResolver.TargetGroup tg = targets[ i ];
                if ( tg.Targets.Count == 0 ) continue;
                float dist = Math.Abs( tg.Pos - Platform.ARTargetGroup.Pos );
                if ( dist > Range ) continue; //this target group is outside of this weapon's range

                //exclude groups where all weapons have 0 attack strength:
                if ( AirAttack == 0f && tg.Targets[ 0].IsSpaceObject ) continue;
                // Whether a group counts as space or ground is judged from its first target only.
                if ( GroundAttack == 0f && !tg.Targets[0].IsSpaceObject ) continue;

                int num = tg.Targets.Count;
                if ( i == 8 || i == 7 ) //lower targetgroupchance, we're within our own defence
                {
                    if ( Platform is BShip ) //not for defences and ground units
                    {
                        // (num + 2) / 3 is integer division rounding up: 7 targets weigh 3, a
                        // single target still weighs 1.
                        num = ( num + 2 ) / 3; //a third of the chance to get hit for ships
                    }
                }

                groups.AddItem( tg, num );
            }
            if ( groups.NumSelectable == 0 ) return null; //no targets available!

            //decide if we get to fire at all, the likelyhood depends on the extent of our own group compared to the chosen one
            double likelyhood = 0.1; //default 10% chance
            AutoResolver.TargetGroup thisGroup = null;
            if ( Platform.Concealed && Platform is BGroundUnit )
            {
                //a concealed ground unit goes for the defences
                likelyhood = 1d;
                // This scan walks the groups in order and takes the first whose first target is a
                // BDefence rather than making a weighted pick; only without such a group is a
                // weighted pick used.
                for ( int i = 0; i < groups.Length; i++ )
                {
                    AutoResolver.TargetGroup tGroup = groups.GetItem( i );
                    if ( tGroup != null && tGroup.Targets.Count > 0 && tGroup.Targets[ 0 ] is BDefence )
                    {
                        thisGroup = tGroup;
                        break;
                    }
                }
                if ( thisGroup == null ) thisGroup = groups.Pick();
            }
            else
            {
                thisGroup = groups.Pick();
            }
            // A spread-out own group fires less often: own length 1000 against a chosen group of
            // length 200 and Range 100 gives 400 / 1000 = 0.4, cutting the default 10% chance to
            // 4%.
            if ( Platform.ARTargetGroup.Length > thisGroup.Length + 2f * Range )
            {
                double actionLength = thisGroup.Length + 2f * Range;
                double diff = actionLength / ( Platform.ARTargetGroup.Length );
                likelyhood *= diff;
            }
            if ( Battle.Current.GetRandomDouble() > likelyhood )
            {
                return null; //no shot for us this time
            }

            //calculate propability of each target in the target group to be chosen as a target
            RandomList<MilitaryObject> objects = new RandomList<MilitaryObject>( thisGroup.Targets.Count, Battle.Current.Rand );
            foreach ( MilitaryObject mo in thisGroup.Targets )
            {
                if ( mo.OutOfAction ) continue;
                if ( mo.Concealed ) continue;
                // Weight grows with stored shield energy relative to defence: shield 30 and
                // defence 10 give 2 + 3 = 5, plus 40 because the shield holds energy, so 45; an
                // unshielded object weighs 2.
                int num = (int)( 2 + mo.energyInShield / mo.Type.Defence );

                //our target is protected by an energy shield, this increases the likelyhood that this object is chosen
                if ( mo.energyInShield > 0 ) num += 40;

                objects.AddItem( mo, num );
            }
            if ( objects.NumSelectable == 0 ) return null; //no targets available!
            //select the object to be hit by this shot
            if ( Platform.Concealed && Platform is BGroundUnit )
            {
                MilitaryObject mostExpensive = null;
                int mostExpPrice = -1;
                // A concealed ground unit takes the most expensive candidate instead of a weighted
                // pick; the first one wins ties and the scan stops at the first null entry.
                for ( int i = 0; i < objects.Length; i++ )
                {
                    MilitaryObject mo = objects.GetItem( i );
                    if ( mo == null ) break;
                    int cost = mo.Type.ConstructionCost;
                    if ( cost > mostExpPrice )
                    {
                        mostExpensive = mo;
                        mostExpPrice = cost;
                    }
                }
                return mostExpensive;
            }
            else
            {
                MilitaryObject mo = objects.Pick();
                return mo;
            }
        }

        public virtual bool CanFireAt( BattleObject tgt )
        {
            Vector3 firingPos = Pos;
            firingPos = Vector3.TransformCoordinate( firingPos, Platform.ToWorldMatrix );
            Vector3 d = Dir;
            d = Vector3.TransformNormal( d, Platform.ToWorldMatrix );

            Vector3 tPos = tgt.Pos3 - firingPos;
            if ( tPos.LengthSquared() > Range * Range )
            {
                return false;
            }
            // A negative ArcOfFire turns the arc test off here, whereas FindTarget and
            // CanKeepFiring always apply it.
            if ( ArcOfFire >= 0 )
            {
                tPos.Normalize();
                if ( global::SlimDX.Vector3.Dot( tPos, d ) < (float)Math.Cos( ArcOfFire ) )
                {
                    return false;
                }
            }
            if ( !IndirectFireWeapon ) //indirect fire weapons don't care about blocking
            {
                Vector3 targetPos = tgt.Pos3;
                // tgt is passed as a MilitaryObject, so IsShotBlocked can only skip it as the
                // target when it is one.
                if ( IsShotBlocked( firingPos, targetPos, Platform, tgt as MilitaryObject ) )
                {
                    return false;
                }
            }

            return true;
        }

        public static Weapon Create( MilitaryObject s, int index, CapabilityList capList )
        {
            Weapon w = null;
            MilitaryProductionItem.Weapon weapon = s.Type.Weapons[ index ];
            WeaponType weaponType = weapon.Type;
            // Matching uses the exact runtime type, so a type derived from one of these classes,
            // or any other type, yields null; plain and model projectile types both get a
            // ProjectileLauncher.
            if ( weaponType.GetType() == typeof( BeamWeaponType ) )
            {
                w = new BeamWeapon( s, index, capList );
            }
            else if ( weaponType.GetType() == typeof( ProjectileWeaponType ) )
            {
                w = new ProjectileLauncher( s, index, capList );
            }
            else if ( weaponType.GetType() == typeof( ModelProjectileWeaponType ) )
            {
                w = new ProjectileLauncher( s, index, capList );
            }
            else if ( weaponType.GetType() == typeof( SprayWeaponType ) )
            {
                w = new SprayWeapon( s, index, capList );
            }
            else if ( weaponType.GetType() == typeof( SprayBeamWeaponType ) )
            {
                w = new SprayBeamWeapon( s, index, capList );
            }
            else if ( weaponType.GetType() == typeof( SunBeamWeaponType ) )
            {
                w = new SunBeam( s, index, capList );
            }
            return w;
        }

        public static bool IsShotBlocked( Vector3 firePos, Vector3 targetPos, MilitaryObject firer, MilitaryObject target )
        {
            Vector3 trajectory = targetPos - firePos;
            // velocity holds the distance from firer to target and serves as the length limit for
            // ray hits.
            float velocity = trajectory.Length();
            trajectory.Normalize();


            Ray ray = new Ray( firePos, trajectory );


            // Only objects in the grid squares between the two points are tested.
            List<MilitaryObject> alternativeTargets = Battle.Current.MObjectGrid.GetItemsInSquares( firePos, targetPos );

            foreach ( MilitaryObject or in alternativeTargets )
            {
                if ( or == firer || or == target )
                {
                    continue;
                }

                BoundingSphere bs;
                // Objects whose centre is offset use that offset transformed to world space with
                // the mesh's bounding radius; others use their position and Radius.
                if ( or.CenterOffset == Vector3.Zero )
                {
                    bs = new BoundingSphere( or.Pos3, or.Radius );
                }
                else
                {
                    Vector3 pos = Vector3.TransformCoordinate( or.CenterOffset, or.ToWorldMatrix );
                    bs = new BoundingSphere( pos, or.Type.MeshSet.BoundingSphereRadius );
                }

                float intersectTime;
                if ( !BoundingSphere.Intersects( bs, ray, out intersectTime ) )
                {
                    continue; //no intersection
                }
                else
                {
                    // The ray direction is normalised, so intersectTime is a distance along the
                    // ray; hits beyond the target are ignored.
                    if ( intersectTime > velocity )
                    {
                        continue; // they're really too far away
                    }
                    else
                    {
                        // A sphere hit alone does not block: the shot is blocked only when the
                        // line crosses that object's energy shield, and the first such object ends
                        // the search.
                        if ( Graphix.EnergyShield.LineIntersectsShield( or, firePos, targetPos ) )
                        {
                            return true; //shot is blocked!
                        }
                    }
                }
            }


            return false;
        }

        public MilitaryObject FindTargetAnyDir()
        {
            List<MilitaryObject> potentialTargets = null;
            // Same preferred-targets-then-grid order as FindTarget, but the grid is queried by
            // radius and no arc test is made.
            float rangeSq = Range * Range;
            Vector3 firingPos = Pos;
            firingPos = Vector3.TransformCoordinate( firingPos, Platform.ToWorldMatrix );

            BShip ship = Platform as BShip;
            if ( ship != null )
            {
                if ( ship.Group != null )
                {
                    potentialTargets = ship.Group.GetPreferredTargets( this );
                }
            }
            else
            {
                BGroundUnit gu = Platform as BGroundUnit;
                if ( gu != null && gu.Group != null )
                {
                    potentialTargets = gu.Group.GetPreferredTargets( this );
                }
            }

            if ( potentialTargets != null && potentialTargets.Count > 0 )
            {
                MilitaryObject result = FindTargetAnyDir( potentialTargets, firingPos, rangeSq );
                if ( result != null )
                {
                    return result;
                }
            }

            potentialTargets = Battle.Current.MObjectGrid.GetItemsInSquares( firingPos, Range, Platform.Team );
            MilitaryObject target = FindTargetAnyDir( potentialTargets, firingPos, rangeSq );
            return target;
        }

        private MilitaryObject FindTargetAnyDir( List<MilitaryObject> potentialTargets, Vector3 firingPoint, float range2 )
        {
            MilitaryObject target = null;
            float smallestDistance = float.MaxValue;

            foreach ( MilitaryObject mo in potentialTargets )
            {
                if ( mo.OutOfAction )
                {
                    continue;
                }
                if ( mo.IsSpaceObject )
                {
                    if ( AirAttack == 0 )
                        continue;
                }
                else if ( GroundAttack == 0 )
                    continue;

                // Concealed objects are dropped before the distance and blocking tests.
                if ( mo.Concealed ) continue;

                Vector3 moVec = mo.Pos3 - firingPoint;
                float distSq = moVec.LengthSquared();
                if ( distSq > range2 || distSq > smallestDistance )
                {
                    continue; //mo is too far away
                }

                //and finally, is the shot blocked or not?
                Vector3 moPos = mo.Pos3;
                if ( !IsShotBlocked( firingPoint, moPos, Platform, mo ) )
                {
                    target = mo;
                    smallestDistance = distSq;
                }
            }
            return target;
        }

        protected static void AutoResolveProjectileAttack( Weapon w, ProjectileWeaponType wt, BattleObject target )
        {
            double chancePerShot = wt.AutoresolveHitChance;

            // One roll decides the hit: with a chance of 0.3, values below 0.3 hit.
            if ( Battle.Current.GetRandomDouble() < chancePerShot )
            {
                if ( wt.ProjectileType == typeof( TrackingModelProjectile ) )
                {
                    // Tracking missiles can be jammed by the opposing team's jam chance, rolled
                    // separately after the hit roll.
                    double jamChance = Battle.Current.AutoResolver.JamChance[ 1 - w.Platform.Team ];
                    if ( jamChance > 0 && Battle.Current.GetRandomDouble() < jamChance )
                        return; //missile jammed by active defence countermeasures
                }

                //single target damage
                MilitaryObject mo = target as MilitaryObject;
                if ( mo != null )
                {
                    // The main target takes full damage by kind: AirAttack for space objects,
                    // DefenseAttack for BDefence, otherwise GroundAttack.
                    float damage = mo.IsSpaceObject ? w.AirAttack : ( (mo as BDefence) != null ? w.DefenseAttack : w.GroundAttack );
                    mo.ResolveAttack( damage, w, w.Platform );
                }

                //then possible collateral damage!
                if ( wt.Explosive && (target as MilitaryObject).ARTargetGroup != null )
                {
                    List<MilitaryObject> targetsList = ( target as MilitaryObject ).ARTargetGroup.Targets;
                    double r = wt.ExplosiveRadius;
                    double r2 = r * r;
                    r2 += 50000 * Battle.Current.GetRandomDouble(); //some randomness
                    // Collateral hit count: ExplosiveRadius 600 gives 360000 plus up to 50000, and
                    // floor over 300000 gives 1; radius 800 gives 640000 to 690000, so 2. The
                    // count is capped at a third of the group's size, so groups of fewer than
                    // three objects take none.
                    int m = (int)Math.Floor( r2 / ( 300000d ) );
                    m = Math.Min( m, targetsList.Count / 3 );

                    for ( ; m > 0 && targetsList.Count > 0; m-- )
                    {
                        // Each hit picks a random group member at half damage, so the same object,
                        // including the main target, can be hit more than once; a pick that is
                        // already out of action uses up that hit without damage.
                        int num = Battle.Current.GetRandomInt( targetsList.Count );
                        float damage2 = targetsList[ num ].IsSpaceObject ? w.AirAttack / 2 : ( (targetsList[ num ] as BDefence) != null ? w.DefenseAttack / 2 : w.GroundAttack / 2 );
                        if ( !targetsList[ num ].OutOfAction )
                        {
                            targetsList[ num ].ResolveAttack( damage2, w, w.Platform );
                        }
                    }
                }
            }
        }


        protected virtual bool CanKeepFiring()
        {
            if ( Target == null )
            {
                // Without a target the weapon keeps firing; in auto-resolve mode only a
                // knocked-out MilitaryObject target ends the shot.
                return true;
            }
            MilitaryObject mo = Target as MilitaryObject;
            if ( mo != null && mo.OutOfAction )
            {
                return false;
            }

            if ( !Weapon.AutoResolve )
            {
                Vector3 d = Dir;
                d = Vector3.TransformNormal( d, Platform.ToWorldMatrix );
                Vector3 pos = Pos;
                pos = Vector3.TransformCoordinate( pos, Platform.ToWorldMatrix );

                // Range and arc are rechecked every call in world space, since platform and target
                // keep moving.
                Vector3 targetVec = Target.Pos3 - pos;
                if ( targetVec.LengthSquared() > Range * Range )
                {
                    return false;
                }
                targetVec.Normalize();
                if ( global::SlimDX.Vector3.Dot( targetVec, d ) < (float)Math.Cos( ArcOfFire ) )
                {
                    return false;
                }

                // check if the shot is blocked on every second call
                if ( checkBlockCount == 0 )
                {
                    // Fire sets the count to 1, so the test runs on the second, fourth and later
                    // even-numbered calls after a shot.
                    checkBlockCount = 1;
                    Vector3 targetPos = Target.Pos3;
                    if ( IsShotBlocked( pos, targetPos, Platform, Target as MilitaryObject ) )
                    {
                        return false;
                    }
                }
                else
                {
                    checkBlockCount--;
                }
            }
            return true;
        }

    }
}

/*
 * Fires discrete projectiles, or resolves them statistically in auto-resolve mode, and runs a
 * target search spread over many frames. BeginDistributedTargetSearch resets three cursors into
 * the opposing team's ships, landed ground units and defences; each Update then calls
 * ContinueDistributedTargetSearch, which takes the next few entries from each list and hands them
 * to EvaluateDistributedSeachTargets for scoring. The best-scoring object so far is kept in
 * DTBestTarget, and once all three cursors pass the end of their lists the search stops and
 * records the battle time. Fire ends the firing state at once, so reload starts with the shot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Armada2526.CoreTypes;
using Armada2526.CoreGame;
using Armada2526.Battle;
using Armada2526.D3DGraphics;
using Armada2526.Sound;
using Cydato;

using SlimDX;
using Vector3 = SlimDX.Vector3;

using SMatrix = SlimDX.Matrix;

namespace Armada2526.Battle
{
    internal class ProjectileLauncher : Weapon
    {
        /// <summary>
        /// Entries taken from each of the three lists per search step, so one step can gather up to
        /// three times this many candidates.
        /// </summary>
        private const int dtTargetsPerRound = 5;

        public readonly bool AntimatterWarhead;

        /// <summary>
        /// Cursors into the opposing team's lists; they only grow during a search and are reset to
        /// zero when a search begins.
        /// </summary>
        protected int nextShipIndex;
        protected int nextGroundIndex;
        protected int nextDefenceIndex;
        /// <summary>
        /// Score of DTBestTarget; it starts at float.MinValue so the first candidate that passes
        /// all filters is taken.
        /// </summary>
        protected float dtBestPriority;

        public ProjectileLauncher( MilitaryObject s, int index, CapabilityList capList )
            : base( s, index, capList )
        {
            ProjectileWeaponType pw = (ProjectileWeaponType)Type;
            if ( pw.DistributedSearch )
            {
                // Indirect-fire weapons skip the blocked-shot test in CanFireAt.
                IndirectFireWeapon = true;
            }
            if ( pw.UpgradingCapabilities.Contains( CapabilityType.AntimatterWarheads ) && capList.HasCapability( CapabilityType.AntimatterWarheads ) )
            {
                // In a campaign the owning player also needs an antimatter source; outside a
                // campaign the upgradable type and the capability suffice.
                if ( !Game.IsCampaign || s.Player.HasAntimatterSource )
                {
                    AntimatterWarhead = true;
                }
            }
        }

        public bool DTSearchInProgress { get; private set; }

        /// <summary>
        /// Set to -1 while a search runs and to Battle.Current.TimeElapsed when it finishes.
        /// </summary>
        public double DTSeachCompletedTime { get; set; }

        public MilitaryObject DTBestTarget { get; set; }

        public double MinDistributedSearchTime
        {
            get
            {
                double result = 0d;
                // Indexing with 1 - Team picks the other of teams 0 and 1.
                BattleTeam bt = Battle.Current.Teams[ 1 - Platform.Team ];
                int roundsShips = Utils.DivideRoundingUp( bt.Ships.Count, dtTargetsPerRound );
                int roundsGUs = Utils.DivideRoundingUp( bt.LandedGroundUnits.Count, dtTargetsPerRound );
                int roundsDefs = Utils.DivideRoundingUp( bt.Defences.Count, dtTargetsPerRound );

                // The lists are walked in parallel, so the longest list decides the step count,
                // and each step is counted as 40 ms. Example: 12 ships, 3 ground units and 7
                // defences need 3, 1 and 2 steps, giving 3 * 40 / 1000 = 0.12.
                int roundsTotal = Math.Max( roundsDefs, Math.Max( roundsShips, roundsGUs ) );
                result = ( (double)roundsTotal * 40d / 1000d );
                return result;
            }
        }

        public override bool Fire( BattleObject target )
        {
            if ( !base.Fire( target ) )
            {
                return false;
            }

            // A projectile weapon is not held on target: ending the firing state right after
            // base.Fire resets TimeSpentReloading to zero, so the reload period starts with this
            // shot.
            StopFiring();

            ProjectileWeaponType pw = (ProjectileWeaponType)Type;

            Vector3 pos = Pos; //weapon position in platform's relative coordinates, i.e firing point
            pos = Vector3.TransformCoordinate( pos, Platform.ToWorldMatrix ); //firing point in world coordinates

            if ( !AutoResolve )
            {
                // A plain pulse is aimed straight at the target's current position, with length
                // pw.Speed.
                Vector3 d = target.Pos3 - pos;

                d.Normalize();
                d *= pw.Speed;

                IProjectile wp = null;
                if ( pw.ProjectileType == typeof( BeamPulseProjectile ) )
                {
                    wp = new BeamPulseProjectile( this, d, pw.Duration );
                }
                else
                {
                    // Tracking projectiles leave along the weapon's mounting direction in world
                    // space and are then given Target to follow.
                    Vector3 pd = Dir;
                    pd = Vector3.TransformNormal( pd, Platform.ToWorldMatrix );
                    pd.Normalize();
                    pd *= pw.Speed;
                    if ( pw.ProjectileType == typeof( TrackingBeamPulseProjectile ) )
                    {
                        wp = new TrackingBeamPulseProjectile( this, pd, pw.Duration, Target );
                    }
                    else if ( pw.ProjectileType == typeof( TrackingModelProjectile ) )
                    {
                        wp = new TrackingModelProjectile( this, pd, pw.Duration, Target );
                    }
                    else
                    {
                        // An unhandled projectile type fires nothing and reports false, although
                        // StopFiring above has already restarted the reload.
                        return false;
                    }
                }

                Battle.Current.AddProjectile( wp );

                Sound3D.Play( Type.FireSoundEffect, pos, 1f );
            }
            else
            {
                ProjectileWeaponType wt = (ProjectileWeaponType)Type;
                // In auto-resolve mode no projectile object is created; hit and damage are rolled
                // at once.
                Weapon.AutoResolveProjectileAttack( this, wt, target );
            }

            return true;
        }

        public void BeginDistributedTargetSearch()
        {
            // Starting over clears the previous result, so DTBestTarget stays null until a
            // candidate passes all filters.
            nextShipIndex = 0;
            nextGroundIndex = 0;
            nextDefenceIndex = 0;
            DTSeachCompletedTime = -1.0;
            dtBestPriority = float.MinValue;
            DTBestTarget = null;
            DTSearchInProgress = true;
        }

        public override void Update( float time )
        {
            if ( DTSearchInProgress )
            {
                // The search step runs before base.Update, so one batch of candidates is scored
                // each frame while a search is active.
                ContinueDistributedTargetSearch();
            }

            base.Update( time );
        }

        protected void ContinueDistributedTargetSearch()
        {
            // If the current best target has been knocked out, the whole search restarts from the
            // first entry of each list instead of keeping a stale best.
            if ( DTBestTarget != null && DTBestTarget.OutOfAction )
            {
                BeginDistributedTargetSearch();
            }

            BattleTeam bt = Battle.Current.Teams[ 1 - Platform.Team ];
            List<MilitaryObject> targets = new List<MilitaryObject>();

            for ( int i = 0; i < dtTargetsPerRound; i++ ) //five targets per frame!
            {
                // Each pass takes at most one entry from each list, so a list that runs out simply
                // stops contributing while the others continue.
                if ( nextShipIndex < bt.Ships.Count )
                {
                    targets.Add( bt.Ships[ nextShipIndex++ ] );
                }
                if ( nextGroundIndex < bt.LandedGroundUnits.Count )
                {
                    targets.Add( bt.LandedGroundUnits[ nextGroundIndex++ ] );
                }
                if ( nextDefenceIndex < bt.Defences.Count )
                {
                    targets.Add( bt.Defences[ nextDefenceIndex++ ] );
                }
            }
            bool b1 = nextShipIndex >= bt.Ships.Count;
            bool b2 = nextGroundIndex >= bt.LandedGroundUnits.Count;
            bool b3 = nextDefenceIndex >= bt.Defences.Count;
            // Completion is recorded before the last batch is scored, but that batch is still
            // evaluated below in the same call.
            if ( b1 && b2 && b3 )
            {
                this.DTSeachCompletedTime = Battle.Current.TimeElapsed;
                DTSearchInProgress = false;
            }

            EvaluateDistributedSeachTargets( targets );
        }

        protected virtual void EvaluateDistributedSeachTargets( List<MilitaryObject> targets )
        {
            // Range and minimum range are compared squared; mr2 stays 0 for types without a
            // minimum range, which still excludes a target at exactly the platform's position.
            float range2 = Range * Range;
            float rad = ( (ProjectileWeaponType)Type ).ExplosiveRadius;
            float mr2 = 0f;
            ModelProjectileWeaponType mw = Type as ModelProjectileWeaponType;
            if ( mw != null )
            {
                mr2 = mw.MinRange * mw.MinRange;
            }

            foreach ( MilitaryObject mo in targets )
            {
                if ( mo.IsSpaceObject )
                {
                    if ( AirAttack == 0 )
                        continue;
                }
                else if ( GroundAttack == 0 )
                    continue;

                if ( mo.Concealed ) continue;

                Vector3 diff = mo.Pos3 - Platform.Pos3;
                float distSqr = diff.LengthSquared();
                if ( distSqr > range2 )
                {
                    continue;
                }
                if ( distSqr <= mr2 )
                {
                    continue;
                }

                // find out if the target is central in a group of valueable objects which can be destroyed
                // by an explosive projectile
                List<MilitaryObject> peObjects = Battle.Current.MObjectGrid.GetItemsInSquares( mo.Pos3, rad, -1 );
                // Priority is the summed construction cost of everything within the explosive
                // radius of the candidate, with own-team objects subtracted: enemy costs 300 and
                // 200 next to an own unit of 100 give 400.
                int priority = 0;
                foreach ( MilitaryObject obj in peObjects )
                {
                    if ( obj.Team == Platform.Team )
                    {
                        priority -= obj.Type.ConstructionCost;
                    }
                    else
                    {
                        priority += obj.Type.ConstructionCost;
                    }
                }
                if ( priority < 0 )
                {
                    continue; // there are more or more valueable unit of the own team than of the opposing team
                }

                if ( mo.Surrendered )
                {
                    continue; // we don't destroy civilians
                }
                // distance is the square root of the straight-line length, so priority 400 at a
                // length of 10000 scores 400 / 100 = 4. The distSqr <= mr2 test above rules out a
                // zero length, so the division is by a positive number.
                float distance = (float)Math.Sqrt( diff.Length() );
                float res = priority / distance;
                // Only a strictly higher score replaces the best, so among equal scores the
                // candidate seen first is kept.
                if ( res <= dtBestPriority )
                {
                    continue;
                }
                dtBestPriority = res;
                DTBestTarget = mo;
            }
        }
    }
}

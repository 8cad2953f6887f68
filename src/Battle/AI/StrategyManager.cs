using System;
using System.Linq;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;

namespace Armada2526.Battle.AI
{
    /// <summary>
    /// A manager class that determines the tactical posture of the team being
    /// controlled by AI
    /// </summary>
    class StrategyManager
    {
        /// <summary>
        /// Starting the timer at the full interval makes the first Update call pick a strategy at
        /// once instead of waiting two seconds with None.
        /// </summary>
        public StrategyManager(BattleTeam t)
        {
            Team = t;
            CurrentStrategy = BattleStrategy.None;
            timeSinceLastStrategy = strategyUpdateTime;
        }

        /// <summary>
        /// The BattleStrategy that the team should currently be executing.
        /// </summary>
        public BattleStrategy CurrentStrategy
        {
            get;
            private set;
        }

        /// <summary>
        /// The BattleTeam whose behaviour this StrategyManager is controlling
        /// </summary>
        public BattleTeam Team
        {
            get;
            private set;
        }


        // Strategy manager runs once every two seconds rather than every frame
        const float strategyUpdateTime = 2.0f;
        float timeSinceLastStrategy;

        /// <summary>
        /// t is the elapsed time since the previous call. Only one strategy pass runs per call
        /// however large t is, and the timer resets to zero, so any time beyond two seconds is
        /// dropped.
        /// </summary>
        public void Update(float t)
        {
            timeSinceLastStrategy += t;

            if (timeSinceLastStrategy >= strategyUpdateTime)
            {
                timeSinceLastStrategy = 0f;
                UpdateStrategy();
            }
        }

        /// <summary>
        /// Chooses in priority order: retreat (or hang back when retreat is not allowed), then a
        /// response to an enemy long range strike, then defend, else full attack.
        /// </summary>
        private void UpdateStrategy()
        {
            // Retreat is final: once chosen, this manager never re-evaluates it.
            if (CurrentStrategy == BattleStrategy.Retreat)
                return;

            StrengthEstimates se = new StrengthEstimates(Team);

            // should we retreat?
            if (ShouldRetreat(se))
            {
                if (Battle.Current.RetreatAllowed)
                    CurrentStrategy = BattleStrategy.Retreat;
                else
                    CurrentStrategy = BattleStrategy.HangBack;

                return;
            }
            
            // Is there an incoming LR air attack that we are better off retreating to
            // avoid?
            BattleStrategy strat;
            // None from the long range check means it has no opinion, so the defend and attack
            // tests still run.
            if ((strat = StrategyToDealWithLR(se)) != BattleStrategy.None)
            {
                if (strat == BattleStrategy.Retreat && !Battle.Current.RetreatAllowed)
                    CurrentStrategy = BattleStrategy.HangBack;
                else
                    CurrentStrategy = strat;
            }
            else if (ShouldDefend(se))
            {
                CurrentStrategy = BattleStrategy.Defend;
            }
            else
            {
                CurrentStrategy = BattleStrategy.FullAttack;
            }
        }
        
        // Determines whether the AI teams chances of success are good enough to continue the
        // fight.
        private bool ShouldRetreat(StrengthEstimates se)
        {
            // Don't retreat if all your ships have been destroyed
            if (Team.Ships.Count == 0)
                return false;

            // Never retreat from an auto/quick battle
            if (!(Game.IsCampaign))
                return false;

            // If the other team is already trying to retreat then don't bother retreating
            // and chasing them across the galaxy!
            if (Battle.Current.Teams[1 - Team.Index].AIController.IsRetreating)
                return false;

            // Attackers need more than 90% of enemy ships plus all adjusted defences to stay. For
            // example, 100 against 80 ships and 40 defence gives 100 > 108 false, so the ground
            // test below decides.
            if (Team.Attacker)
            {
                // if lots more space power in favour of the defender and we don't have
                // loads more on the ground then retreat
                if (se.ActiveAirStrength >
                        (se.EnemyActiveAirStrength + se.AdjustedDefenseStrength) * 0.9f)
                {
                    // in favour of attacker so not retreating
                    return false;
                }
                // The orbital-only comparison leaves planetary defences out. Those are assumed not
                // to stop an attacker who must remain in the system for its ground battle to
                // succeed.
                if (Battle.Current.FightAtColony && se.AttackerCanWinGroundBattle(false) &&
                    !se.AttackerCanWinGroundBattle(true) &&
                    se.ActiveAirStrength >= (se.EnemyActiveAirStrength + se.AdjustedOribitalDefenseStrength) * 0.9f)
                {
                    // The ground battle can only be won while we stay, and we can hold our
                    // own against the enemy ships and orbital defences, so stay.
                    return false;
                }
                // just retreat!
                return true;

            }
            else
            {
                // Defending team
                if (se.ActiveAirStrength + se.AdjustedDefenseStrength >
                        se.EnemyActiveAirStrength * 0.9f)
                {
                    // in favour not retreating
                    return false;
                }

                // Staying is only worth it when this team's presence is what stops the attacker
                // winning on the ground. If the attacker wins either way, or loses even after we
                // leave, the defender retreats.
                if (Battle.Current.FightAtColony && se.AttackerCanWinGroundBattle(true))
                {
                    // If the attacker can't win a ground battle as long as we stay
                    // then it is better to make a defence and try to win it.
                    if (!se.AttackerCanWinGroundBattle(false))
                        return false;
                    return true;
                }
                return true;
            }
        }

        /// <summary>
        /// Only a defender can defend, and only when it is not 50% stronger in the air. For
        /// example, 151 against 100 attacks, while 150 against 100 defends.
        /// </summary>
        private bool ShouldDefend(StrengthEstimates se)
        {
            if (Team.Attacker)
            {
                // Attacking teams never defend of course
                return false;
            }
            // If we are >50% stronger don't defend, just sail/fly to meet the enemy and fight
            // them and annihilate them
            if (se.ActiveAirStrength > se.EnemyActiveAirStrength * 1.5f)
            {
                return false;
            }
            // Groups scanned are all battle groups filtered by team; break stops at the first
            // non-fighter group, so hasShips is already true by then.
            bool onlyFighters = true;
            bool hasShips = false;
            foreach (Group g in Battle.Current.Groups)
                if (g.Team == Team)
                {
                    hasShips = true;
                    if (!g.IsFighterGroup)
                    {
                        onlyFighters = false;
                        break;
                    }
                }
            // If we only have fighter groups and the battle has gone on for a while then don't defend
            if (hasShips && onlyFighters && Battle.Current.TimeElapsed > 30)
                return false;
            return true;
        }

        /// <summary>
        /// An incoming long range attack can cause significant damage but is
        /// avoidable by retreating, so that is sometimes a sensible thing to do.
        /// </summary>
        private BattleStrategy StrategyToDealWithLR(StrengthEstimates se)
        {
            // Don't retreat if there are no ships to save!
            if (Team.Ships.Count == 0)
                return BattleStrategy.None;

            // A strike below a tenth of our air strength (plus defences when defending) is
            // ignored. For example, enemy LR 9 against our 100 is ignored, while LR 11 is not.
            if (Team.Attacker)
            {
                if (se.enemyLRAirAttackStrength * 10f <= se.ActiveAirStrength)
                    return BattleStrategy.None;
            }
            else
            {
                // Ignore the enemy LR strike if our active air strength is
                // much stronger.
                if (se.enemyLRAirAttackStrength * 10f <= se.ActiveAirStrength + se.AdjustedDefenseStrength)
                    return BattleStrategy.None;
            }
            // If we are the same or stronger then we can afford to ignore
            // it
            if (se.LRAirAttackStrength >= se.enemyLRAirAttackStrength)
                return BattleStrategy.None;

            // Our own long range strength stays in ourStr; only the enemy's long range ships are
            // discounted.
            float ourStr = se.ActiveAirStrength;

            // Discount the strength of the enemy long range attack ships because they
            // will not need to be shot down to beat the enemy.
            float enemyStr = se.EnemyActiveAirStrength -
                se.enemyLRAirAttackStrength; 


            // Attack if we have more than 70% of the enemy's remaining strength. For example, 50
            // against 120 - 50 = 70 gives 50 > 49, so attack. enemyStr can be zero or negative, in
            // which case any non-negative ourStr above it attacks.
            if (ourStr > 0.7f * enemyStr)
            {
                return BattleStrategy.FullAttack;
            }

            // Don't retreat from an auto battle
            if (!(Game.IsCampaign))
                return BattleStrategy.FullAttack;

            // The caller turns this into HangBack when the battle forbids retreat.
            return BattleStrategy.Retreat;
        }




        /// <summary>
        /// Data structure to calculate strength estimates. These estimates are partly
        /// ground battle estimation using ground units and defences and partly air
        /// battle estimates using ships and defences.
        /// </summary>
        private class StrengthEstimates
        {

            /// <summary>
            /// All fields are filled once by the constructor; the object is a snapshot for a single
            /// strategy pass.
            /// </summary>
            public BattleTeam Team;
            // The sum total strength of all ships actively in the battle.
            public float ActiveAirStrength;
            // The sum total strength of all enemy ships actively in the battle.
            public float EnemyActiveAirStrength;

            // The sum total of defensive strength of all defences with orbital
            // defences strength reduced to a quarter to incorporate the fact orbital
            // defences have no defence resistance.
            public float AdjustedDefenseStrength;
            /// <summary>
            /// Orbital defences alone at the same quarter weighting, used when judging whether an
            /// attacker can hold out against ships and orbital defences.
            /// </summary>
            public float AdjustedOribitalDefenseStrength;
            // The actual total defensive strength
            public float totalDefenseStrength;
            // The strength of planetary defences
            public float totalPlanetaryDefenseStrength;
            // The strength of orbital defences
            public float totalOrbitalDefenseStrength;

            // Strength of an air to ground attack by airborne ships on a ground target
            public float AirToGroundAttack;
            // Strength of an air to ground attack by enemy ships
            public float EnemyAirToGroundAttack;


            /// <summary>
            /// Long range strength counts both ships and defences, unlike ActiveAirStrength, which
            /// counts ships only.
            /// </summary>
            public float LRAirAttackStrength;
            public float enemyLRAirAttackStrength;

            /// <summary>
            /// landed plus landing does not always equal total: units still aboard a ship that has
            /// attached ships are counted only in the total.
            /// </summary>
            public float totalGroundStrength;
            public float landedGroundStrength;
            public float landingGroundStrength;

            // Ground attack estimates of enemy
            public float enemyTotalGroundStrength;
            public float enemyLandedGroundStrength;
            public float enemyLandingGroundStrength;

            // The defending side is defending this much ground for free. 
            public float defenceResistance;

            /// <summary>
            /// Every value is computed from Battle.Current at construction time, so a new instance
            /// is needed for each evaluation.
            /// </summary>
            public StrengthEstimates(BattleTeam team)
            {
                this.Team = team;
                this.SetStrengthValues();
            }

            /// <summary>
            /// Will the attacker win the ground battle? This can include
            /// the option where this team retreats.
            /// </summary>
            public bool AttackerCanWinGroundBattle(bool thisTeamRetreats)
            {
                // The same calculation serves both sides. Team.Attacker decides whether this
                // team's figures go into the attacker or the defender slots, and thisTeamRetreats
                // removes this team's ships and air-to-ground attack but keeps its defences.
                float attackerGroundS;
                float attackerGroundMissileS;
                float attackerAirS;
                float defenderGroundS;
                float defenderGroundMissileS;
                float defenderAirS;
                if (Team.Attacker)
                {
                    attackerGroundS = totalGroundStrength;
                    defenderGroundS = enemyTotalGroundStrength + defenceResistance;
                    if (thisTeamRetreats)
                    {
                        attackerGroundMissileS = 0f;
                        attackerAirS = 0f;
                    }
                    else
                    {
                        attackerGroundMissileS = AirToGroundAttack;
                        attackerAirS = ActiveAirStrength;
                    }
                    defenderGroundMissileS = EnemyAirToGroundAttack;
                    defenderAirS = EnemyActiveAirStrength + AdjustedDefenseStrength;
                }
                else
                {
                    attackerGroundS = enemyTotalGroundStrength;
                    defenderGroundS = totalGroundStrength + defenceResistance;
                    if (thisTeamRetreats)
                    {
                        defenderGroundMissileS = 0f;
                        defenderAirS = AdjustedDefenseStrength;
                    }
                    else
                    {
                        defenderGroundMissileS = AirToGroundAttack;
                        defenderAirS = ActiveAirStrength + AdjustedDefenseStrength;
                    }
                    attackerGroundMissileS = EnemyAirToGroundAttack;
                    attackerAirS = EnemyActiveAirStrength;
                }
                // Now work out how much the side that dominates the air adds to its ground
                // strength with its air to ground attacks.
                float attackerModAS = attackerGroundS;
                float defenderModDS = defenderGroundS;
                float airDominance;
                // Only the side with air superiority gains ground support, scaled by its margin.
                // For example, attacker air 100 against defender 40 adds 60% of the attacker's
                // air-to-ground attack. When both airs are below 1, neither side gains.
                if (attackerAirS > defenderAirS)
                {
                    // The floor of 1 stops a division by zero when the dominant air strength is a
                    // tiny fraction.
                    airDominance = (float)Math.Max(attackerAirS, 1f);
                    attackerModAS += attackerGroundMissileS * (1f - defenderAirS / airDominance);
                }
                else if (defenderAirS >= 1f)
                {
                    airDominance = (float)Math.Max(defenderAirS, 1f);
                    defenderModDS += defenderGroundMissileS * (1f - attackerAirS / airDominance);
                }
                // Now that we have added the air support to the ground strength, if the attacker
                // is still clearly stronger then the attacker is likely or certain to win
                bool attackerLikelyToWin = (attackerModAS > 1.1 * defenderModDS);
                return attackerLikelyToWin;
            }

            private void SetStrengthValues()
            {
                int teamIndex = Team.Index;


                // Ships in retreating groups count for neither side, including their long range
                // attack.
                foreach (BShip ship in Battle.Current.Ships)
                {
                    // Its an approximation but retreating often means that the immediate heat of
                    // battle is dissipating, so we should ignore them.
                    bool leavingTheBattle = (ship.Group != null && ship.Group.IsRetreating);
                    int attackStrength = ship.ShipType.Attack;
                    int defenceStrength = ship.ShipType.Defence;
                    int groundAttack = ship.ShipType.GroundAttack;
                    int lrAttack = ship.ShipType.LRAttack;
                    if (!leavingTheBattle)
                    {
                        if (ship.Team == teamIndex)
                        {
                            ActiveAirStrength += attackStrength + defenceStrength;
                            AirToGroundAttack += groundAttack;
                            LRAirAttackStrength += lrAttack;
                        }
                        else
                        {
                            EnemyActiveAirStrength += attackStrength + defenceStrength;
                            EnemyAirToGroundAttack += groundAttack;
                            enemyLRAirAttackStrength += lrAttack;
                        }
                    }
                }
                // Defences of both teams go into the same totals, except long range. Defensive
                // figures are therefore meaningful only because one side has no defences.
                foreach (BDefence def in Battle.Current.Defences)
                {
                    // all defences in the battle contribute to ground and
                    // air battle.
                    int attackStrength = def.DefenceType.Attack;
                    int defenceStrength = def.DefenceType.Defence;
                    totalDefenseStrength += attackStrength + defenceStrength;
                    if (def.Team == teamIndex)
                    {
                        LRAirAttackStrength += def.DefenceType.LRAttack;
                    }
                    else
                    {
                        enemyLRAirAttackStrength += def.DefenceType.LRAttack;
                    }
                    DefenceType.DeploymentLocation loc = def.DefenceType.Location;
                    if (loc == DefenceType.DeploymentLocation.Regular ||
                            loc == DefenceType.DeploymentLocation.Central)
                    {
                        totalPlanetaryDefenseStrength += attackStrength + defenceStrength;
                        // Only the Defence value of planetary defences becomes free ground
                        // resistance; their Attack is not counted.
                        defenceResistance += defenceStrength;
                    }
                    else if (loc == DefenceType.DeploymentLocation.Orbital)
                    {
                        totalOrbitalDefenseStrength += attackStrength + defenceStrength;
                    }
                    // Ground-capable defences are credited to whichever side is not attacking,
                    // regardless of def.Team, and they always count as landed.
                    if (def.DefenceType.GroundAttack > 0)
                    {
                        int groundStrength = def.DefenceType.Defence + def.DefenceType.GroundAttack;
                        if (Team.Attacker)
                        {
                            enemyTotalGroundStrength += groundStrength;
                            enemyLandedGroundStrength += groundStrength;
                        }
                        else
                        {
                            totalGroundStrength += groundStrength;
                            landedGroundStrength += groundStrength;
                        }
                    }
                }
                foreach (BGroundUnit gun in Battle.Current.GroundUnits)
                {
                    int groundStrength = gun.GroundUnitType.GroundAttack + gun.GroundUnitType.Defence;
                    if (gun.Team == teamIndex)
                    {
                        totalGroundStrength += groundStrength;
                        if (gun.Landed)
                        {
                            landedGroundStrength += groundStrength;
                        }
                        else if (gun.ParentShip.AttachedShips.Count == 0)
                        {
                            landingGroundStrength += groundStrength;
                        }
                    }
                    else
                    {
                        enemyTotalGroundStrength += groundStrength;
                        if (gun.Landed)
                        {
                            enemyLandedGroundStrength += groundStrength;
                        }
                        else if (gun.ParentShip.AttachedShips.Count == 0)
                        {
                            enemyLandingGroundStrength += groundStrength;
                        }
                    }
                }

                // Reduce the effective orbital defence strength by 75% because orbital defences have
                // no defence resistance.
                AdjustedOribitalDefenseStrength = totalOrbitalDefenseStrength * 0.25f;
                // For example, 40 planetary plus 80 orbital gives 40 + 20 = 60.
                AdjustedDefenseStrength = totalPlanetaryDefenseStrength +
                    AdjustedOribitalDefenseStrength;
            }
        }
    }
}

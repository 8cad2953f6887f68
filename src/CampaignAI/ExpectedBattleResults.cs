/*
 * Predicts the outcome of an attack from ship counts per type and ground values, in two phases. In
 * the air phase, the attacker's air total is compared with the defender's, which is scaled by the
 * tech modifier, and that gives winAirMargin. Only if the attacker wins the air does a sorted copy
 * of its ships absorb the defender's air, and then the surviving ships' ground attack is counted.
 * The ground phase compares that ground attack plus the attacker's ground value against the scaled
 * defender ground value, then records what is left of each. The public static totals sum per-type
 * PolicyManager values over either type counts or ship lists.
 */
using System.Collections.Generic;
using Cydato;
using Armada2526.CoreTypes;
using Armada2526.Campaign;
using Armada2526.CoreGame;

namespace Armada2526.CampaignAI
{
    class ExpectedBattleResults
    {
        public float winAirMargin;
        public float winGroundMargin;
        public float groundAttackLeft;
        public float groundValuesLeft;
        /// <summary>
        /// valid is false after the empty constructor and is set true only at the end of the full
        /// one, so it separates a computed prediction from a blank one.
        /// </summary>
        public bool valid;
        public bool winAir;
        public bool winGround;
        /// <summary>
        /// DefenderAirValue and DefenderGroundValue hold the tech-scaled defender totals before any
        /// combat is applied, while AttackerGroundValue keeps the raw argument.
        /// </summary>
        public float DefenderAirValue;
        public float DefenderGroundValue;
        public float AttackerGroundValue;

        #region Constructors

        public ExpectedBattleResults()
        {

        }

        public ExpectedBattleResults(List<Pair<ShipType, int>> attackerShips, List<Pair<ShipType, int>> defenderShips, float attackerGroundValue, float defenderGroundValue, float defenderTechModifier)
        {
            AttackerGroundValue = attackerGroundValue;
            float defenderAirValue = TotalAirValue(defenderShips);
            float attackerAirValue = TotalAirValue(attackerShips);
            defenderAirValue *= defenderTechModifier;

            DefenderAirValue = defenderAirValue;
            DefenderGroundValue = defenderGroundValue * defenderTechModifier;

            // A defender with no air loses the air to any attacker with air, and the margin is
            // then float.MaxValue. If neither side has air, winAir stays false and the margin
            // stays 0. Example: attacker air 25 against scaled defender air 10 gives a margin of
            // 2.5 and a win, while a margin of exactly 1 is a loss.
            if (defenderAirValue > 0)
            {
                winAirMargin = attackerAirValue / defenderAirValue;
                if (winAirMargin > 1)
                    winAir = true;
            }
            else if (attackerAirValue > 0)
            {
                winAir = true;
                winAirMargin = float.MaxValue;
            }

            List<Pair<ShipType, int>> attackerShipsLeftOverAfterAir;

            // The sorted list is a copy ordered by ascending air value, so the weakest air ships
            // are spent first against the remaining defender air. Types with no air value are
            // skipped. A lost air battle leaves no attacking ships for the ground phase.
            if (winAir)
            {
                attackerShipsLeftOverAfterAir = SortShipTypesByAir(attackerShips);
                for (int i = 0; i < attackerShipsLeftOverAfterAir.Count && defenderAirValue > 0; i++)
                {
                    float val = PolicyManager.GetMaxAirCombatValue(attackerShipsLeftOverAfterAir[i].first);
                    if (val <= 0)
                        continue;
                    // t is the count of this type that the division asks for to cover the
                    // defender's remaining air. If the stack holds no more than t, all of it is
                    // spent and the loop goes on; otherwise t ships are removed and the defender's
                    // air is exhausted.
                    int t = Utils.DivideRoundingUp(defenderAirValue, val);
                    if (t >= attackerShipsLeftOverAfterAir[i].second)
                    {
                        defenderAirValue -= attackerShipsLeftOverAfterAir[i].second * val;
                        attackerShipsLeftOverAfterAir[i].second = 0;
                    }
                    else
                    {
                        defenderAirValue = 0;
                        attackerShipsLeftOverAfterAir[i].second -= t;
                        break;
                    }
                }
            }
            else
            {
                attackerShipsLeftOverAfterAir = new List<Pair<ShipType, int>>();
            }

            float ga = TotalGroundAttackValue(attackerShipsLeftOverAfterAir);

            // Only the field copy was scaled above, so the parameter is scaled here before the
            // ground comparison.
            defenderGroundValue *= defenderTechModifier;
            if (defenderGroundValue > 0)
            {
                winGroundMargin = (ga + attackerGroundValue) / defenderGroundValue;
                if (winGroundMargin > 1)
                {
                    // win - adjust values accordingly
                    winGround = true;
                    // Ship ground attack absorbs the defence first, and the attacker's ground
                    // value takes the rest. Example: ga 6, attacker ground 5 and defender 8 give a
                    // margin of 11/8. ga then drops to 0, leaving a defence of 2, and ground 5
                    // falls to 3, so groundAttackLeft is 0 and groundValuesLeft is 3.
                    if (ga > defenderGroundValue)
                    {
                        ga -= defenderGroundValue;
                        defenderGroundValue = 0;
                    }
                    else
                    {
                        defenderGroundValue -= ga;
                        ga = 0;
                    }
                    if (attackerGroundValue > defenderGroundValue)
                    {
                        attackerGroundValue -= defenderGroundValue;
                        defenderGroundValue = 0;
                    }
                    else
                    {
                        defenderGroundValue -= attackerGroundValue;
                        attackerGroundValue = 0;
                    }
                }
            }
            else if (ga + attackerGroundValue > 0)
            {
                winGround = true;
                winGroundMargin = float.MaxValue;
            }
            // On a lost ground battle these are the unreduced inputs, not what would survive.
            groundAttackLeft = ga;
            groundValuesLeft = attackerGroundValue;

            valid = true;
        }

        #endregion

        #region Static functions

        /// <summary>
        /// Each pair's per-ship value is multiplied by its count, while the Ship list overloads add
        /// one value per ship.
        /// </summary>
        public static float TotalGroundAttackValue(List<Pair<ShipType, int>> shipTypeList)
        {
            float gaValue = 0;
            foreach (Pair<ShipType, int> p in shipTypeList)
            {
                gaValue += PolicyManager.GetMaxGroundAttackValue(p.first) * p.second;
            }
            return gaValue;
        }
        public static float TotalAirValue(List<Pair<ShipType, int>> shipTypeList)
        {
            float airValue = 0;
            foreach (Pair<ShipType, int> p in shipTypeList)
            {
                airValue += PolicyManager.GetMaxAirCombatValue(p.first) * p.second;
            }
            return airValue;
        }
        public static float TotalAirValue(List<Ship> ships)
        {
            float airValue = 0;
            foreach (Ship ship in ships)
            {
                airValue += PolicyManager.GetMaxAirCombatValue(ship.Type);
            }
            return airValue;
        }
        public static float TotalGroundAttackValue(List<Ship> ships)
        {
            float gaValue = 0;
            foreach (Ship ship in ships)
            {
                gaValue += PolicyManager.GetMaxGroundAttackValue(ship.Type);
            }
            return gaValue;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// The comparator returns 1 when x has the higher air value, which gives ascending order.
        /// New Pair objects are made so that decrementing counts in the result leaves the caller's
        /// pairs unchanged.
        /// </summary>
        List<Pair<ShipType, int>> SortShipTypesByAir(List<Pair<ShipType, int>> ships)
        {
            List<Pair<ShipType, int>> shipsCloned = new List<Pair<ShipType, int>>();
            foreach (Pair<ShipType, int> p in ships)
            {
                shipsCloned.Add(new Pair<ShipType, int>(p.first, p.second));
            }
            shipsCloned.Sort(
                (Pair<ShipType, int> x, Pair<ShipType, int> y) =>
                {
                    float xVal = PolicyManager.GetMaxAirCombatValue(x.first);
                    float yVal = PolicyManager.GetMaxAirCombatValue(y.first);
                    if (xVal > yVal)
                        return 1;
                    else if (xVal == yVal)
                        return 0;
                    return -1;
                }
            );
            return shipsCloned;
        }

        #endregion
    }
}

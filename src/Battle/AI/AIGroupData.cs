/*
 * Keeps an AI's bookkeeping for one group, wrapping either a Group or a GroundGroup depending on
 * which constructor built it, with the other left null. Running attack and defence totals are
 * adjusted as ships or ground units are added and removed. Allocated and CurrentAction track
 * whether the group has been given work.
 */
using System;

namespace Armada2526.Battle.AI
{
    internal class AIGroupData
    {
        public AIGroupData(Group g)
        {
            Group = g;
        }
        public AIGroupData(GroundGroup g)
        {
            GroundGroup = g;
        }
        public Group Group;
        public GroundGroup GroundGroup;
        public TeamController.DeploymentLines Dline;
        public bool Allocated = false;
        public BattleActionBase CurrentAction = null;

        public int TotalAirAttack;
        public int TotalGroundAttack;
        public int TotalDefense;

        public void AddShip(BShip s)
        {
            TotalGroundAttack += s.Type.GroundAttack;
            TotalAirAttack += s.Type.Attack;
            TotalDefense += s.Defense;
        }
        public void RemoveShip(BShip s)
        {
            TotalGroundAttack -= s.Type.GroundAttack;
            TotalAirAttack -= s.Type.Attack;
            TotalDefense -= s.Type.Defence;
        }
        public void AddGroundUnit(BGroundUnit g)
        {
            TotalGroundAttack += g.Type.GroundAttack;
            TotalAirAttack += g.Type.Attack; 
            TotalDefense += g.Defense;
        }
        public void RemoveGroundUnit(BGroundUnit g)
        {
            TotalGroundAttack -= g.Type.GroundAttack;
            TotalAirAttack -= g.Type.Attack;
            TotalDefense -= g.Defense;
        }
        /// <summary>
        /// Zeroes only the three totals; the wrapped group, Allocated and CurrentAction keep their
        /// values.
        /// </summary>
        public void RemoveAll()
        {
            TotalAirAttack = 0;
            TotalGroundAttack = 0;
            TotalDefense = 0;
        }

        /// <summary>
        /// Clears only the allocation flag, leaving the totals and CurrentAction untouched.
        /// </summary>
        public void Reset()
        {
            Allocated = false;
        }

    }
}

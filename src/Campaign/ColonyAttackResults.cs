/*
 * Records what one attack on a colony did: the attacker's chosen action, counts of destroyed
 * population, facilities, defences and ground units, the amount looted, whether the colony fell,
 * and any infections caused.
 */
using System;
using System.Collections.Generic;
using Armada2526;
using Armada2526.Campaign;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Cydato;

namespace Armada2526.Campaign
{
    [Serializable]
    class ColonyAttackResults
    {
        public AttackerColonyOptions.Action action;
        public int populationDestroyed;
        public int facilitiesDestroyed;
        public int defencesDestroyed;
        public int groundUnitsDestroyed;
        public int amountLooted;
        public bool colonyDestroyed;
        /// <summary>
        /// Starts empty so results can append infections without a null check.
        /// </summary>
        public List<InfectionType> infections = new List<InfectionType>();

        public ColonyAttackResults(AttackerColonyOptions.Action act)
        {
            action = act;
        }
    }
}

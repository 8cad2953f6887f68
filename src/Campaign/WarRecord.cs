/*
 * Records one player's side of a war against one opponent: who started it, why, when it began, and
 * running battle tallies that RecordBattleResults adds to after each battle. A war joined through
 * an alliance is linked to its primary war with SetPrimaryWar, which also lists it among that
 * war's AlliedWars.
 */
using System;
using System.Collections.Generic;

using Armada2526.CoreGame;

namespace Armada2526.Campaign
{
    [Serializable()]
    class WarRecord
    {
        public enum Reason
        {
            Ultimatum,
            DefensiveAlliance,
            AttackOnIntruder,
            NeutralEncounter,
            Attack,
            Rebellion,
            StartCondition,
            TestAndDebug,
        };
        

        /// <summary>
        /// StartTurn is taken from Game.CurrentTurn, and TurnFinished stays 0 until it is set from
        /// outside.
        /// </summary>
        public WarRecord(Player p, Player op, bool attacker, Reason cause)
        {
            Player = p;
            Opponent = op;
            WasAttacker = attacker;
            WarReason = cause;
            StartTurn = Game.CurrentTurn;

            ColoniesTaken = new List<Colony>();
            OwnColoniesTaken = new List<Colony>();
            AlliedWars = new List<WarRecord>();
        }

        public Player Player { get; private set; }
        public Player Opponent { get; private set; }
        public bool WasAttacker { get; private set; }
        public int StartTurn { get; private set; }
        public int TurnFinished { get; set; }
        public Reason WarReason { get; private set; }

        public int NumBattles { get; private set; }
        public int LastBattleTurn { get; private set; }

        public int UnitsDestroyed { get; private set; }
        public int ValueDestroyed { get; private set; }
        public int PopulationDestroyed { get; set; }
        public List<Colony> ColoniesTaken { get; private set; }
        public int NumColoniesDestroyed { get; private set; }
        public int EnemyValueEngaged { get; private set; }

        public int OwnUnitsDestroyed { get; private set; }
        public int OwnValueDestroyed { get; private set; }
        public int OwnPopulationDestroyed { get; set; }
        public List<Colony> OwnColoniesTaken { get; private set; }
        public int OwnNumColoniesDestroyed { get; private set; }
        public int OwnValueEngaged { get; private set; }

        public int AttacksMade { get; private set; }
        /// <summary>
        /// Every battle that was not counted as an attack is counted as a defense.
        /// </summary>
        public int DefensesMade { get { return NumBattles - AttacksMade; } }
        public int AttacksWon { get; private set; }
        public int AttacksLost { get; private set; }
        public int DefensesWon { get; private set; }
        public int DefensesLost { get; private set; }

        public WarRecord PrimaryWar { get; set; }
        public List<WarRecord> AlliedWars { get; set; }

        /// <summary>
        /// Links both ways. Calling it twice with the same primary adds this record to AlliedWars
        /// twice, and a null primary throws after PrimaryWar has been assigned.
        /// </summary>
        public void SetPrimaryWar(WarRecord primary)
        {
            PrimaryWar = primary;
            primary.AlliedWars.Add(this);
        }

        /// <summary>
        /// Every call counts a battle, but wins and losses are counted only when the status is Won.
        /// A battle with any other status adds to NumBattles and nothing to the four win and loss
        /// counters.
        /// </summary>
        public void RecordBattleResults(Battle.BattleResults Results, bool wasAttacker)
        {
            // stats for both players
            ++NumBattles;
            LastBattleTurn = Game.CurrentTurn;

            if (wasAttacker)
                ++AttacksMade;
            if (Results.CurrentStatus == Battle.BattleResults.Status.Won)
            {
                if (Results.AttackerWon)
                {
                    if (wasAttacker) ++AttacksWon;
                    else             ++DefensesLost;
                }
                else
                {
                    if (!wasAttacker) ++DefensesWon;
                    else              ++AttacksLost;
                }
            }


            // Results pairs - our pairs and their pairs
            for (int i = 0; i < 2; ++i)
            {
                // Both summary lists are scanned and matched by owningPlayer, so the order of the
                // two indices does not matter. Entries owned by any third player are ignored.
                foreach (
                    Battle.BattleResults.SummaryByObjectType sOT in
                    Results.SummaryByTypeAndPlayer[i])
                {
                    if (sOT.owningPlayer == Player)
                    {
                        UnitsDestroyed += sOT.kills;
                        ValueDestroyed += sOT.killValue;
                        // With 3 destroyed and 1 surrendered of a type costing 50,
                        // OwnUnitsDestroyed rises by 4 and OwnValueDestroyed by 200.
                        int ownLosses = sOT.destroyed + sOT.surrendered;
                        OwnUnitsDestroyed += ownLosses;
                        OwnValueDestroyed += ownLosses * sOT.type.ConstructionCost;
                        OwnValueEngaged += sOT.initial * sOT.type.ConstructionCost;
                    }
                    else if (sOT.owningPlayer == Opponent)
                    {
                        // just look at the initial count,because surrenders would be double counted
                        EnemyValueEngaged += sOT.type.ConstructionCost * sOT.initial;
                    }
                }
            }
        }
    }
}

/*
 * Turns game events into titled entries in the affected players' event records through
 * Monitor.AddPlayerEventInfo, with ApendPlayerEventInfo adding further lines under a title already
 * used. Every method is a stateless static helper that builds strings from the players, colonies
 * and results passed in, so values such as ControllingPlayer and TotalPopulation are read at the
 * moment of the call. Events between two players mostly write one entry per side, each naming the
 * other party, while colony attacks write only to the colony's current controller.
 */
using System.Collections.Generic;

using Armada2526.CoreTypes;
using Armada2526.DebugAndTest;

namespace Armada2526.CoreGame
{
    /// <summary>
    /// a place to put game events to be output in the debug log
    /// </summary>
    static class GameEventManager
    {
        /// <summary>
        /// Both players get an entry, each naming the other via Player.ToString, and the detail
        /// string is left empty.
        /// </summary>
        public static void WarDeclared(Player declarer, Player declaree)
        {
            Monitor.AddPlayerEventInfo(declarer, "War Declared on " + declaree.ToString(), "");
            Monitor.AddPlayerEventInfo(declaree, "War Declared by " + declarer.ToString(), "");
        }

        /// <summary>
        /// Only the finder is recorded; the newly met player gets no entry from this call.
        /// </summary>
        public static void NewPlayerDiscovered(Player finder, Player newPlayer)
        {
            Monitor.AddPlayerEventInfo(finder, "First Contact With " + newPlayer.ToString(), "");
        }

        /// <summary>
        /// turns is only embedded in the text; for example turns 10 gives a title ending "For 10
        /// Turns" on both sides.
        /// </summary>
        public static void PeaceMade(Player p1, Player p2, int turns)
        {
            Monitor.AddPlayerEventInfo(p1, "Peace Made With " + p2.ToString() + " For " + turns + " Turns", "");
            Monitor.AddPlayerEventInfo(p2, "Peace Made With " + p1.ToString() + " For " + turns + " Turns", "");
        }

        public static void NonAggressionPact(Player p1, Player p2, int turns)
        {
            Monitor.AddPlayerEventInfo(p1, "Non Aggression Agreed with " + p2.ToString() + " For " + turns + " Turns", "");
            Monitor.AddPlayerEventInfo(p2, "Non Aggression Agreed with " + p1.ToString() + " For " + turns + " Turns", "");
        }

        /// <summary>
        /// message is passed through unchanged as the detail line under a fixed title.
        /// </summary>
        public static void ReputationDamaged(Player p, string message)
        {
            Monitor.AddPlayerEventInfo(p, "Reputation Damage", message);
        }

        /// <summary>
        /// Unlike the other two-sided events, this one names each side by ShortName rather than
        /// ToString.
        /// </summary>
        public static void DefencePact(Player p1, Player p2)
        {
            Monitor.AddPlayerEventInfo(p1, "Defensive Alliance With " + p2.ShortName, "");
            Monitor.AddPlayerEventInfo(p2, "Defensive Alliance With " + p1.ShortName, "");
        }

        /// <summary>
        /// Writes the same title for attacker and defender, followed by a result line and two
        /// comparison lines for each of them.
        /// </summary>
        public static void BattleFought(CoreTypes.SPos pos, Player attacker, Player defender, Battle.BattleResults results)
        {
            string title = "Battle at " + pos.LocationName;
            // Index i selects the side being written (0 attacker, 1 defender) and j = 1 - i is its
            // opponent, matching how TeamSummary and Winner are indexed here.
            for (int i = 0; i < 2; i++)
            {
                int j = 1 - i;
                string r;
                // Any status other than Won is reported as a draw; when Won, Winner is compared
                // with the side index, so Winner 0 gives the attacker Victory and the defender
                // Defeat.
                if (results.CurrentStatus == Battle.BattleResults.Status.Won)
                {
                    r = (results.Winner == i) ? "Victory" : "Defeat";
                }
                else
                {
                    r = "Drawn";
                }

                Player p = (i == 0 ? attacker : defender);
                Monitor.AddPlayerEventInfo(p, title, r);

                // Each side sees its own count first: with TeamSummary[0].initial 10 and
                // TeamSummary[1].initial 8, the attacker reads "10 Ships vs 8" and the defender "8
                // Ships vs 10".
                r = results.TeamSummary[i].initial.ToString() + " Ships vs " + results.TeamSummary[j].initial.ToString();
                Monitor.ApendPlayerEventInfo(p, title, r);

                r = results.TeamSummary[i].destroyed.ToString() + " lost vs " + results.TeamSummary[j].destroyed.ToString();
                Monitor.ApendPlayerEventInfo(p, title, r);
            }
        }

        /// <summary>
        /// Must run after ownership has passed, because c.ControllingPlayer is treated as the new
        /// owner in both titles; the same population line goes to both players.
        /// </summary>
        public static void ColonyConquered(Colony c, Player previousOwner)
        {
            string pop = "Population " + c.TotalPopulation;
            string title = c.Name + " lost to " + c.ControllingPlayer.ShortName;
            Monitor.AddPlayerEventInfo(previousOwner, title, pop);
            title = c.Name + " taken from " + previousOwner.ShortName;
            Monitor.AddPlayerEventInfo(c.ControllingPlayer, title, pop);
        }
        /// <summary>
        /// Same shape and the same ordering need as ColonyConquered: previousOwner gets the loss
        /// title and the current controller the liberation title.
        /// </summary>
        public static void ColonyLiberated(Colony c, Player previousOwner)
        {
            string pop = "Population " + c.TotalPopulation;
            string title = c.Name + " lost to " + c.ControllingPlayer.ShortName;
            Monitor.AddPlayerEventInfo(previousOwner, title, pop);
            title = c.Name + " liberated from " + previousOwner.ShortName;
            Monitor.AddPlayerEventInfo(c.ControllingPlayer, title, pop);
        }
        /// <summary>
        /// Only the colony's controller is told; the attacker appears only in the text. Remaining
        /// shows TotalPopulation as it stands at the call, so it includes the loss only if the
        /// caller has already applied it.
        /// </summary>
        public static void PopulationAttacked(Colony col, Player attacker,
                                        int populationLost, int facilitiesDamaged, int damageValue)
        {
            string title = col.Name + " Population Attacked";
            string text = "Attacker = " + attacker.FullName + "\n"
                        + "Lost = " + populationLost + "\n"
                        + "Remaining " + col.TotalPopulation + "\n"
                        + "Facilities Damaged\\Destroyed " + facilitiesDamaged + " value " + damageValue;

            Monitor.AddPlayerEventInfo(col.ControllingPlayer, title, text);
        }
        /// <summary>
        /// Builds the same four-line report as PopulationAttacked under a different title.
        /// </summary>
        public static void ColonyDevastated(Colony col, Player attacker,
                                        int populationLost, int facilitiesDamaged, int damageValue)
        {
            string title = col.Name + " Colony Devastated";
            string text = "Attacker = " + attacker.FullName + "\n"
                        + "Lost = " + populationLost + "\n"
                        + "Remaining " + col.TotalPopulation + "\n"
                        + "Facilities Damaged\\Destroyed " + facilitiesDamaged + " value " + damageValue;

            Monitor.AddPlayerEventInfo(col.ControllingPlayer, title, text);
        }

        /// <summary>
        /// Each infection name is appended on its own line after the attacker line; an empty list
        /// leaves only the attacker line.
        /// </summary>
        internal static void ColonyInfected(Colony col, Player attacker, List<InfectionType> infectionList)
        {
            string title = col.Name + " Infected";
            string text = "Attacker = " + attacker.FullName + "\n";

            foreach (InfectionType type in infectionList)
            {
                text += type.Name + "\r\n";
            }
            Monitor.AddPlayerEventInfo(col.ControllingPlayer, title, text);
        }

        /// <summary>
        /// The sentence naming the colony goes into the title slot and the fixed phrase into the
        /// detail slot; c.ControllingPlayer must already be the side the colony joined.
        /// </summary>
        public static void ColonyRevolted(Colony c, Player previousOwner)
        {
            string title = "Colony revolted";
            string text = c.Name + " revolted to " + c.ControllingPlayer.ShortName;
            Monitor.AddPlayerEventInfo(previousOwner, text, title);
            text = c.Name + " Rebel colony joined from " + previousOwner.ShortName;
            Monitor.AddPlayerEventInfo(c.ControllingPlayer, text, title);
        }

        /// <summary>
        /// Same report format as PopulationAttacked, sent to the colony's controller.
        /// </summary>
        internal static void ColonyBombarded(Colony col, Player attacker, int popLost, int facilitiesDamaged, int damageValue)
        {
            string title = col.Name + " Colony Bombarded";
            string text = "Attacker = " + attacker.FullName + "\n"
                        + "Lost = " + popLost + "\n"
                        + "Remaining " + col.TotalPopulation + "\n"
                        + "Facilities Damaged\\Destroyed " + facilitiesDamaged + " value " + damageValue;

            Monitor.AddPlayerEventInfo(col.ControllingPlayer, title, text);
        }

        public static void ColonyFounded(Colony col)
        {
            string title = col.Name + " founded";
            // A colony with a Star is located by the star's name, otherwise by the text of its
            // position.
            if (col.Star != null)
            {
                title += " at " + col.Star.name;
            }
            else
            {
                title += " at " + col.Pos.ToString();
            }
            Monitor.AddPlayerEventInfo(col.ControllingPlayer, title, "");
        }


        public static void TechnologyAcquired(Player p, TechnologyItem ti, bool invented)
        {
            string text;
            // invented selects the verb of the title; the detail string stays empty.
            if (invented)
                text = "Invented " + ti.Name;
            else
                text = "Acquited " + ti.Name;

            Monitor.AddPlayerEventInfo(p, text, "");
        }
    }
}

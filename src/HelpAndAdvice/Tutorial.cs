/*
 * Scripts a tutorial campaign turn by turn with static checks on the current game state.
 * CanEndTurn blocks the end of turns 1 and 5 until a fleet with an ark ship heads from one named
 * star to another, calling the advisor to explain, and on turn 4 it regroups loose corvettes and
 * ark ships itself when the player has not. StartRound shows advice once players[1] has no
 * colonies, replaces a missing ark ship on turn 5, brings players[2] into play on turn 6, declares
 * war on turn 7, and unfreezes players[1] once players[0] holds three colonies. Two small
 * predicates gate AI hints and automatic unloading.
 */
using System;
using System.Collections.Generic;
using Armada2526.CampaignAI;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.Campaign;
using Armada2526.FrontEnd;
using Armada2526.Diplomacy;

namespace Armada2526.HelpAndAdvice
{
    /// <summary>
    /// Static only; all state is read from and written to Game, Fleet, Colony and Advisor.
    /// </summary>
    class Tutorial
    {
        // Return true if it is acceptable to end the turn
        public static bool CanEndTurn()
        {
            bool found;
            // Only turns 1, 4 and 5 are checked; every other turn may end freely.
            if (Game.CurrentTurn == 1)
            {
                // Turn 1 needs an ark-ship fleet at Earth that is ordered to Proxima Centauri.
                if (CheckNewColonyFleet("Earth", "Proxima Centauri"))
                {
                    return true;
                }
                else
                {
                    // On refusal the advisor is told about the attempt to end the turn, and false
                    // keeps the turn open.
                    Advisor.AttemptToEndTurn();
                    return false;
                }
            }
            else if (Game.CurrentTurn == 4)
            {
                // make sure player has colony
                if (CountPlayerColonies() < 2)
                {
                    Advisor.AttemptToEndTurn();
                    return false;
                }

                // have player pay attention to the colony he just created
                List<Colony> playerColonies = new List<Colony>(Colony.ColoniesOf(Game.UIPlayer));
                // Index 1 is taken as the colony to inspect; the count check above makes sure
                // players[0] has at least two colonies.
                SPos colPos = playerColonies[1].Pos;
                found = false;
                // A fleet counts only if it is waiting for orders and holds at least five
                // corvettes and at least one ark ship.
                foreach (Fleet fleet in Fleet.InSquare(Game.UIPlayer, colPos, Fleet.FleetRelation.Own))
                {
                    if (fleet.IsWaitingForOrders())
                    {
                        int corvettes = 0;
                        int arkShips = 0;
                        foreach (Ship ship in fleet)
                        {
                            if (ship.Type.ID == "Corvette")
                            {
                                corvettes++;
                            }
                            if (ship.Type.ID == "Ark Ship")
                            {
                                arkShips++;
                            }
                        }
                        if (corvettes >= 5 && arkShips >= 1)
                        {
                            found = true;
                            break;
                        }
                    }
                }

                if (!found)
                {
                    // Put all corvettes and ark ships together into a ready fleet at the colony
                    // This prevents the player from going further in the tutorial until he puts together a colony fleet
                    List<Ship> movedShips = new List<Ship>();
                    // Only fleets not waiting for orders are searched, so fleets already ready are
                    // left as they are.
                    foreach (Fleet fleet in Fleet.InSquare(Game.UIPlayer, colPos, Fleet.FleetRelation.Own))
                    {
                        if (!fleet.IsWaitingForOrders())
                        {
                            foreach (Ship ship in fleet)
                            {
                                if (ship.Type.ID == "Corvette")
                                {
                                    movedShips.Add(ship);
                                }
                                if (ship.Type.ID == "Ark Ship")
                                {
                                    movedShips.Add(ship);
                                }
                            }
                        }
                    }
                    // Ships are collected first and moved afterwards, so the fleets are not
                    // changed while they are being enumerated.
                    foreach (Ship ship in movedShips)
                    {
                        ship.Fleet.RemoveShip(ship);
                        // Setting the destination to the current position before AssignToFleet
                        // keeps the regrouped ships where they are.
                        ship.Destination = ship.Pos;
                        Fleet.AssignToFleet(ship);
                    }

                    Advisor.ShowAdviceItem("C_T4_ERR2");
                    // Even after the automatic regroup the turn may end; the advice explains what
                    // was done.
                    return true;
                }
            }
            else if (Game.CurrentTurn == 5)
            {
                // Turn 5 repeats the turn 1 check for the next leg, from Proxima Centauri to
                // Nekkar.
                if (CheckNewColonyFleet("Proxima Centauri", "Nekkar"))
                {
                    return true;
                }
                else
                {
                    Advisor.AttemptToEndTurn();
                    return false;
                }
            }
            // Also reached on turn 4 when a suitable fleet was found.
            return true;
        }

        // Return true if there is a message to show
        public static bool StartRound()
        {
            // players[1] is counted first; with no colonies left, the advice is shown and the
            // turn-specific steps below are skipped.
            int colonyCount = 0;
            Colony playersColony;
            bool foundFoundColonyFleet;
            Player otherPlayer;
            
            foreach (Colony col in Colony.ColoniesOf(Game.players[1]))
            {
                colonyCount++;
            }
            if (colonyCount == 0)
            {
                Advisor.ShowAdviceItem("C_TV1");
                return true;
            }
            else if (Game.CurrentTurn == 5)
            {
                // Add another ark ship in case the player lost the first one
                playersColony = null;
                foreach (Colony col in Colony.ColoniesOf(Game.UIPlayer))
                {
                    if (col.Star.name == "Proxima Centauri")
                    {
                        playersColony = col;
                        break;
                    }
                }
                foundFoundColonyFleet = (playersColony == null);

                // This relies on the player still holding Proxima Centauri; if it was lost,
                // playersColony stays null and no ark ship is added.
                if (playersColony != null)
                foreach (Fleet fleet in Fleet.InSquare(Game.UIPlayer, playersColony.Pos))
                {
                    if (fleet.IsWaitingForOrders())
                    {
                        foreach (Ship ship in fleet)
                        {
                            // Any ship with the FoundColony capability in a fleet waiting for
                            // orders at the colony counts, not only an ark ship.
                            if (ship.HasCapability(Armada2526.CoreTypes.CapabilityType.FoundColony))
                            {
                                foundFoundColonyFleet = true;
                                break;
                            }
                        }
                    }
                }
                if (!foundFoundColonyFleet)
                {
                    // The new ark ship is placed at the Proxima Centauri colony and given a fleet
                    // there.
                    Ship newShip = new Ship(ShipType.FindByID("Ark Ship"), Game.UIPlayer,
                                            playersColony.Pos);
                    Fleet.AssignToFleet(newShip);
                }
            }
            else if (Game.CurrentTurn == 6)
            {
                // On turn 6 players[2] stops being frozen, becomes known to players[0] and starts
                // with a large increase in liking for them.
                otherPlayer = Game.players[2];
                otherPlayer.AIPlayer.Frozen = false;
                Game.Diplomacy.SetKnown(otherPlayer, Game.players[0]);
                otherPlayer.AIPlayer.Relations.IncreaseLiking(Game.players[0], Feeling.Large);
            }
            else if (Game.CurrentTurn == 7)
            {
                // On turn 7 players[0] and players[1] go to war directly.
                Game.Diplomacy.SetToWarDirect(Game.players[0], Game.players[1]);
            }

            // when the player has conquered all the initial colonies,
            // start the other players
            if (Game.players[1].AIPlayer.Frozen && CountPlayerColonies() == 3)
            {
                Game.players[1].AIPlayer.Frozen = false;
            }

            // Only the no-colonies case reports a message; the changes made on later turns return
            // false.
            return false;
        }

        internal static bool AIHintsAllowed()
        {
            // Hints are tied only to the turn number, from turn 10 on, whether or not this is a
            // tutorial.
            return (Game.CurrentTurn >= 10);
        }

        internal static bool AllowAutoUnload()
        {
            int timesShown;

            // Outside the tutorial auto-unloading is always allowed; inside it, only after the
            // "C_TX_Mes3" advice has been shown at least once.
            if (!Game.IsTutorial)
            {
                return true;
            }
            timesShown = Advisor.AdviceItems["C_TX_Mes3"].Record.TimesShown;
            return (timesShown > 0);
        }

        /// <summary>
        /// Counts players[0]'s colonies by enumerating them, since ColoniesOf yields a sequence
        /// rather than a count.
        /// </summary>
        private static int CountPlayerColonies()
        {
            int num = 0;
            foreach (Colony col in Colony.ColoniesOf(Game.players[0]))
            {
                num += 1;
            }
            return num;
        }
        
        private static bool CheckNewColonyFleet(string sourceStarName, string targetStarName)
        {
            // Holds the star at the fleet's position, then the star at its destination.
            Star map;
            foreach (Fleet fleet in Fleet.FleetsOf(Game.UIPlayer))
            {
                // Fleets without an ark ship, or whose position or destination is not a star, are
                // skipped.
                if (!fleet.HasArkShip(0))
                {
                    continue;
                }
                map = Game.sMap.GetStarAt(fleet.Pos);
                if (map == null)
                {
                    continue;
                }
                if (map.name != sourceStarName)
                {
                    continue;
                }
                map = Game.sMap.GetStarAt(fleet.Destination);
                if (map == null)
                {
                    continue;
                }
                if (map.name != targetStarName)
                {
                    continue;
                }
                // The first fleet matching both star names is enough; when none matches the result
                // is false.
                return true;
            }
            return false;
        }
    }
}

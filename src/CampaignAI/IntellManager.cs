/*
 * Gathers what this AI player knows about other players' fleets and uses it for strategic queries
 * and spy orders. Analyse records each visible foreign fleet in squareInfo, with one entry per
 * square and further players at the same square chained through Next, and then drops entries not
 * refreshed for more than 50 turns. SuspectedBase, the threat counts and ColoniesUnderThreat read
 * that store, star ownership beliefs and movement masks. The static OnBeginRound fills per-player
 * military, ground attack and economic arrays that every instance shares, and the static getters
 * read them. On the machine issuing this player's orders, Update keeps spies on hostile players or
 * dismisses agents when savings are deep.
 */
using System;
using System.Collections.Generic;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.Campaign;
using Armada2526.DebugAndTest;
using Cydato;

namespace Armada2526.CampaignAI
{
    /// <summary>
    /// This class collects intelligence on the state of the game that various other AI routines use
    /// </summary>
    [Serializable]
    class IntellManager
    {
        AIPlayer aiPlayer;
        Player player; // sometimes AIPlayer is not enough. But being able to see all player gives us too much info...

        /// <summary>
        /// Each value is the head of a chain of sightings at one square, one node per observed
        /// player, linked through SquareIntell.Next.
        /// </summary>
        Dictionary<SquareIntellKey, SquareIntell> squareInfo = new Dictionary<SquareIntellKey, SquareIntell>();

        public IntellManager(AIPlayer aip) 
        {
            aiPlayer = aip;
            player = aip.Player;
        }

        /// <summary>
        /// Scanning runs before trimming, so squares refreshed this turn are never removed in the
        /// same pass.
        /// </summary>
        public void Analyse()
        {
            AIPlayer.ReportProgress(StringDB.LOC[862]); // Campaign AI ~ Collecting Information
            ExamineScanMap();
            TrimIntel();
            Monitor.AddAIInfo("Intell Manager", squareInfo.Count + " Square items stored");
        }

        /// <summary>
        /// A square counts as a suspected base if its star is believed owned by any player, or if
        /// any player's chain node there was visited fewer than 20 turns ago with a peak of more
        /// than 3 ships. Example: on turn 100, a node last visited on turn 85 with MaxShipsSeen 4
        /// returns true. MaxShipsSeen is the all-time peak, not the latest count.
        /// </summary>
        public bool SuspectedBase(SPos pos)
        {
            int starIndex = Game.sMap.GetStarIndexAt(pos);
            if (starIndex != -1)
            {
                if (player.PlayerBelievedToOwnStar(starIndex) != null)
                    return true;
            }

            SquareIntell square = LookupSquareIntel(pos);
            for (; square != null; square = square.Next)
            {
                if (Game.CurrentTurn - square.LastTurnVisited < 20 && square.MaxShipsSeen > 3)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Counts the colonies controlled by p that lie within our movement mask range and sums
        /// their population; ThreatFromPlayer is the mirror image, using p's mask and our colonies.
        /// </summary>
        public int OurThreatTo(Player p, out float population)
        {
            int numColoniesInRangeOfP = 0;
            population = 0;
            foreach (Colony colony in player.MovementMask.ColoniesInRange())
            {
                if (colony.ControllingPlayer == p)
                {
                    numColoniesInRangeOfP++;
                    population += colony.TotalPopulation;
                }
            }
            return numColoniesInRangeOfP;
        }

        /// <summary>
        /// Overload for callers that only need the colony count; the population is discarded.
        /// </summary>
        public int OurThreatTo(Player p)
        {
            float dummy;
            return OurThreatTo(p, out dummy);
        }

        public int ThreatFromPlayer(Player p, out float population)
        {
            int threat = 0;
            population = 0;
            foreach (Colony colony in p.MovementMask.ColoniesInRange())
            {
                if (colony.ControllingPlayer == player)
                {
                    threat++;
                    population += colony.TotalPopulation;
                }
            }
            return threat;
        }
        public int ThreatFromPlayer(Player p)
        {
            float dummy;
            return ThreatFromPlayer(p, out dummy);
        }

        /// <summary>
        /// Spy orders are only generated where aiPlayer reports that its orders are issued on this
        /// machine.
        /// </summary>
        public void Update()
        {
            // spy activities
            if (aiPlayer.OrderOnThisMachine())
            {
                UpdateSpies();
            }
        }

        /// <summary>
        /// Lazily yields the same colonies that ThreatFromPlayer counts.
        /// </summary>
        public IEnumerable<Colony> ColoniesUnderThreat(Player p)
        {
            foreach (Colony col in p.MovementMask.ColoniesInRange())
            {
                if (col.ControllingPlayer == player)
                    yield return col;
            }
        }

        /// <summary>
        /// The arrays are reallocated only when missing or when the player count changes, and are
        /// indexed by player.Index. Air-to-air and ground attack values are summed as floats over
        /// every ship in every fleet, then truncated to int.
        /// </summary>
        public static void OnBeginRound()
        {
            if (militaryStrengths == null || militaryStrengths.Length != Game.players.Count)
            {
                militaryStrengths = new int[Game.players.Count];
                economicStrengths = new int[Game.players.Count];
                gaStrengths = new int[Game.players.Count];
            }
            foreach (Player player in Game.players)
            {
                float ourMilitaryStrength = 0;
                float ourGAStrength = 0;
                foreach (Fleet fleet in Fleet.FleetsOf(player))
                {
                    foreach (Ship ship in fleet)
                    {
                        ourMilitaryStrength += PolicyManager.GetValueAsAirToAir(ship);
                        ourGAStrength += PolicyManager.GetValueAsGroundAttack(ship);
                    }
                }
                militaryStrengths[player.Index] = (int)ourMilitaryStrength;
                gaStrengths[player.Index] = (int)ourGAStrength;

                int economicStrength = 0;
                if (Game.CurrentTurn == 1) // bug fix. without this we compare the expected income last turn with previous turn's actual income
                    economicStrength = player.ExpectedIncome();
                else
                {
                    int ourExpensesLastTurn = player.ExpensesLastTurn.GetTotal(ExpenseSummary.Category.Bureaucracy) +
                                                     player.ExpensesLastTurn.GetTotal(ExpenseSummary.Category.CovertOps) +
                                                     player.ExpensesLastTurn.GetTotal(ExpenseSummary.Category.DefenceUpkeep) +
                                                     player.ExpensesLastTurn.GetTotal(ExpenseSummary.Category.FacilitiesUpkeep) +
                                                     player.ExpensesLastTurn.GetTotal(ExpenseSummary.Category.GroundUnitUpkeep) +
                                                     player.ExpensesLastTurn.GetTotal(ExpenseSummary.Category.ShipUpkeep);
                    // estimate income for next turn based on last turn's expenses and income
                    economicStrength = player.IncomeLastTurn.Total * 2 + player.Money - ourExpensesLastTurn; // *2 because we pay for next turn and get half refunded too
                    // After turn 1 the estimate is never below 1, while the turn 1 expected income
                    // is stored unclamped. Example: income 100, money 50 and expenses 120 give 200
                    // + 50 - 120 = 130.
                    Utils.ClampMin(ref economicStrength, 1);
                }
                economicStrengths[player.Index] = economicStrength;
            }
        }

        /// <summary>
        /// These getters read arrays that OnBeginRound creates, so calling them before its first
        /// run dereferences a null array.
        /// </summary>
        public static int GetMilitaryStrength(Player p)
        {
            return militaryStrengths[p.Index];
        }

        public static int GetGAStrength(Player p)
        {
            return gaStrengths[p.Index];
        }

        public static int GetEconomicStrength(Player p)
        {
            return economicStrengths[p.Index];
        }

        #region Helpers

        /// <summary>
        /// Skips empty fleets, our own fleets and unobserved squares. CountVisibleShips can still
        /// downgrade a square to Unobserved, and such fleets are dropped too. The recorded figure
        /// is fleet.NumShips, not the visible count it returns.
        /// </summary>
        void ExamineScanMap()
        {
            foreach (Fleet fleet in Fleet.FleetList)
            {
                if (fleet.NumShips == 0)
                    continue;
                if (fleet.Player == player) // all players can see our own fleets
                    continue;
                ScanMap.Info scan = Game.TurnPlayerScanMap[fleet.Pos.X, fleet.Pos.Y];
                if (scan == ScanMap.Info.Unobserved)
                    continue;
                // try to filter out debris
                // we only filter out debris ships with the current hypersense facilities. so just because the fleet is not visible turn 1 (because it
                // has no fold/tylium/mil), it doesn't mean it is debris..
                int hyperSenseLevel = Game.TurnPlayerScanMap.GetHypersenseLevel(fleet.Pos);
                int ourShips, enemyShips;
                scan = fleet.CountVisibleShips(player, scan, hyperSenseLevel, out ourShips, out enemyShips);
                if (scan == ScanMap.Info.Unobserved)
                    continue;

                SquareIntell intel = LookupSquareIntel(fleet.Pos, fleet.Player);
                if (intel == null)
                {
                    intel = MakeNewSquareIntell(fleet.Pos, fleet.Player);
                }
                // Several fleets of one player on the same square in one turn are summed, because
                // the first one already set LastTurnVisited to the current turn; a later turn
                // replaces the count instead.
                if (intel.LastTurnVisited == Game.CurrentTurn)
                {
                    intel.AddToObservation(fleet.NumShips);
                }
                else
                {
                    intel.NewObservation(fleet.NumShips);
                }
            }
        }

        /// <summary>
        /// Returns the chain head for the square, or null if nothing is stored there.
        /// </summary>
        SquareIntell LookupSquareIntel(SPos pos)
        {
            SquareIntellKey key = new SquareIntellKey(pos);
            SquareIntell val;
            if (!squareInfo.TryGetValue(key, out val))
                return null;
            return val;
        }

        /// <summary>
        /// Walks the square's chain for the node belonging to the given player.
        /// </summary>
        SquareIntell LookupSquareIntel(SPos sPos, Player player)
        {
            for (SquareIntell square = LookupSquareIntel(sPos); square != null; square = square.Next)
            {
                if (square.Player == player)
                    return square;
            }
            return null;
        }

        /// <summary>
        /// Creates the head if the square is empty, otherwise appends at the tail. It does not
        /// check for an existing node of the same player, so callers look one up first.
        /// </summary>
        SquareIntell MakeNewSquareIntell(SPos sPos, Player player)
        {
            SquareIntell square = LookupSquareIntel(sPos);
            if (square == null)
            {
                SquareIntellKey key = new SquareIntellKey(sPos);
                square = new SquareIntell(sPos, player);
                squareInfo.Add(key, square);
                return square;
            }
            else
            {
                SquareIntell newSquare = new SquareIntell(sPos, player);
                while (square.Next != null)
                    square = square.Next;
                square.Next = newSquare;
                return newSquare;
            }
        }

        /// <summary>
        /// Stale nodes after the head are unlinked in place, which changes only node links and not
        /// the dictionary being enumerated. Stale heads are collected and handled after the loop.
        /// The cut-off is more than 50 turns: on turn 100 a node visited on turn 49 is dropped, but
        /// one visited on turn 50 is kept.
        /// </summary>
        void TrimIntel()
        {
            // get rid of anything older than 50 turns
            List<SquareIntellKey> keysToRemove = null;
            foreach (KeyValuePair<SquareIntellKey, SquareIntell> kvp in squareInfo)
            {
                SquareIntell chainCheck = kvp.Value;
                SquareIntell chainCheckNext = chainCheck.Next;
                while (chainCheckNext != null)
                {
                    if ((Game.CurrentTurn - chainCheckNext.LastTurnVisited) > 50)
                    {
                        chainCheck.Next = chainCheckNext.Next;
                        chainCheckNext = chainCheckNext.Next;
                    }
                    else
                    {
                        chainCheck = chainCheckNext;
                        chainCheckNext = chainCheckNext.Next;
                    }
                }
                if ((Game.CurrentTurn - kvp.Value.LastTurnVisited) > 50)
                {
                    if (keysToRemove == null)
                        keysToRemove = new List<SquareIntellKey>();
                    keysToRemove.Add(kvp.Key);
                }
            }
            if (keysToRemove != null)
            {
                foreach (SquareIntellKey key in keysToRemove)
                {
                    SquareIntell it = squareInfo[key];
                    if (it.Next == null)
                    {
                        squareInfo.Remove(key);
                    }
                    else
                    {
                        // The chain behind the head was already trimmed above, so its first node
                        // is recent enough to become the new head.
                        SquareIntell replacement = it.Next;
                        squareInfo.Remove(key);
                        squareInfo.Add(key, replacement);
                    }
                }
            }
        }
        #endregion

        #region Spy stuff
        // adds/removes agents we need. note this isn't used for dis/infiltration
        void UpdateSpies()
        {
            // don't send out spies if we cannot afford them
            if (aiPlayer.FinanceManager.SavingsMode == FinanceManager.SavingTypes.Deep || aiPlayer.FinanceManager.SavingsMode == FinanceManager.SavingTypes.Extreme)
            {
                // In deep or extreme savings mode nothing further happens for any player. Agents
                // are only dismissed when player.AI is set, but the method returns either way.
                if (player.AI)
                    RemoveAllAgents();
                return;
            }

            foreach (Player p in Game.players)
            {
                if (p == player || !p.Active)
                    continue;
                int numNeeded = 0;
                Relationship.DiplomaticStance stance = aiPlayer.Relations.GetStance(p);
                if (stance == Relationship.DiplomaticStance.Attack ||
                    stance == Relationship.DiplomaticStance.SeekTerms ||
                    stance == Relationship.DiplomaticStance.PrepareToAttack ||
                    stance == Relationship.DiplomaticStance.Weaken)
                {
                    numNeeded = 2;
                }
                else if (Game.Diplomacy.AtWar(player, p))
                {
                    numNeeded = 1;
                }

                // Hostile stances want 2 spies and plain war wants 1; with none needed AddSpy is
                // not reached.
                if (numNeeded > 0)
                {
                    // Counts our spies in colonies controlled by p. At most one spy per target
                    // player is requested per update, so reaching two takes more than one update.
                    int count = Utils.Count(player.CovertAgents, x => x.Type == CovertAgent.AgentType.Spy && x.Colony.ControllingPlayer == p);
                    if (count < numNeeded)
                        AddSpy(p);
                }
            }
        }

        void AddSpy(Player p)
        {
            // A bestScore starting at 0 means a colony whose score is 0 is never chosen, and no
            // order is made when every score is 0.
            Colony bestCol = null;
            double bestScore = 0;
            foreach (Colony col in Colony.ColoniesOf(p))
            {
                if (player.PlayerBelievedToOwnStar(col) == p)
                {
                    if (!CovertAgent.CanCreateSpy(player, col))
                        continue;

                    if (col.CovertAgents.Exists(x => x.Type == CovertAgent.AgentType.Spy && x.Player == player))
                        continue;

                    // The score is the chance to discover tech, divided by the chance of being
                    // caught when that is positive, then tripled if the colony lies inside our
                    // movement mask. Example: 0.2 / 0.4 = 0.5, which becomes 1.5 inside the mask.
                    double score = CovertAgent.ChanceToDiscoverTech(CovertAgent.AgentType.Spy, player, col);
                    double chanceCaught = CovertAgent.ChanceOfBeingCaught(CovertAgent.AgentType.Spy, player, col, 0);
                    if (chanceCaught > 0)
                        score /= chanceCaught;
                    if (player.MovementMask.Allowed(col.Pos))
                        score *= 3; // weight it towards safe colony
                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestCol = col;
                    }
                }
            }
            if (bestCol != null)
            {
                // The create order is added only when player.AI is set, so otherwise the search
                // has no effect.
                if (player.AI)
                    Order.AddCreateAgentOrder(bestCol, player, CovertAgent.AgentType.Spy, null);
            }
        }

        // called when we cannot afford to maintain any agents, so we sack all non-nanospies
        void RemoveAllAgents()
        {
            // Agents are gathered into a separate list before any remove order is added, so the
            // orders are not issued while player.CovertAgents is being enumerated.
            List<CovertAgent> allAgents = new List<CovertAgent>();
            foreach (CovertAgent agent in player.CovertAgents)
            {
                if (agent.Type == CovertAgent.AgentType.NanoSpy)
                    continue; // we need to keep these
                allAgents.Add(agent);
            }
            foreach (CovertAgent agent in allAgents)
            {
                Order.AddRemoveAgentOrder(agent.Colony, player, agent.Type);
            }
        }

        #endregion

        #region Square Key
        [Serializable]
        struct SquareIntellKey
        {
            SPos pos;
            int hash;

            public SquareIntellKey(SPos pos)
            {
                this.pos = pos;
                // Example: position (3, 2) hashes to 3 + 131072 = 131075. Keys with X from 0 to
                // 65535 give distinct hashes.
                this.hash = pos.X + 65536 * pos.Y;
            }

            public override int GetHashCode()
            {
                return hash;
            }
        }

        [Serializable]
        class SquareIntell
        {
            public SPos Pos;
            public Player Player;
            public int LastTurnVisited;
            /// <summary>
            /// NumShips is the total from the latest turn seen, MaxShipsSeen is the peak over all
            /// turns and MaxShipsTurn is the turn of that peak; Next links to another player's node
            /// at the same square.
            /// </summary>
            public int NumShips;
            public int MaxShipsSeen;
            public int MaxShipsTurn;
            public SquareIntell Next;

            public SquareIntell(SPos pos, Player p)
            {
                Pos = pos;
                Player = p;
                // LastTurnVisited is -1 until the first observation, which the scan records right
                // after creation.
                LastTurnVisited = -1;
            }

            /// <summary>
            /// Starts a new turn's count. Because the comparison uses &gt;=, a tie with the peak
            /// moves MaxShipsTurn to the current turn.
            /// </summary>
            public void NewObservation(int numShips)
            {
                NumShips = numShips;
                LastTurnVisited = Game.CurrentTurn;
                if (NumShips >= MaxShipsSeen)
                {
                    MaxShipsSeen = numShips;
                    MaxShipsTurn = Game.CurrentTurn;
                }
            }

            /// <summary>
            /// Adds another fleet to this turn's total, so the peak can rise as fleets accumulate
            /// within one turn.
            /// </summary>
            public void AddToObservation(int numShips)
            {
                NumShips += numShips;
                if (NumShips >= MaxShipsSeen)
                {
                    MaxShipsSeen = NumShips;
                    MaxShipsTurn = Game.CurrentTurn;
                }
            }
        }
        #endregion

        #region Military Strength
        /// <summary>
        /// Static state shared by all IntellManager instances, indexed by Player.Index and filled
        /// by OnBeginRound.
        /// </summary>
        static int[] militaryStrengths;
        static int[] gaStrengths;
        static int[] economicStrengths;
        #endregion
    }
}

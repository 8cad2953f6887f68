namespace Armada2526.Campaign
{
    using System;
    using System.Collections.Generic;
    using Armada2526.CoreGame;

    // BEWARE: Various sources may call these "stats"
    // including the help, but what they're referring
    // to as stats is really per-player statistics...
    // not the only kind the game keeps track of.

    [Serializable]
    class PlayerStats
    {
        public PlayerStats(int turn)
        {
            // The turn is truncated to ushort, so turns above 65535 wrap.
            this.Turn = (ushort)turn;
        }

        public ushort Turn{get; private set;}

        public ushort TotalColonies { get; set; }
        public int VictoryPoints { get; set; }
        public int TotalPopulation { get; set; }
        public int OwnRacePopulation { get; set; }
        public int Income { get; set; }
        public int Treasury { get; set; }
        public int Spending { get; set; }
        public int TradeIncome { get; set; }
        public int TotalShips { get; set; }
        public int ShipsProduced { get; set; }
        public ushort Happiness { get; set; }
        public ushort Technology { get; set; }
        public ushort EnemyPopKilled { get; set; }
        public ushort EnemyUnitsKilled { get; set; }
        public ushort BattlesFought { get; set; }
        public ushort BattlesWon { get; set; }

        /// <summary>
        /// Must run before EndTurn. AddSet makes the new empty set the one that Latest points to,
        /// and EndTurn accumulates into it.
        /// </summary>
        public static void StartTurn()
        {
            // Set up a new slot to receive stats for this turn
            foreach (Player p in Game.players)
            {
                // Game.CurrentTurn is used as an index into Stats, so the list must hold exactly
                // one set per turn, starting from turn 0.
                p.Stats.AddSet(Game.CurrentTurn);

                // Carry the victory points over from the previous turn
                if (Game.CurrentTurn != 0)
                    p.Stats.Latest.VictoryPoints = p.Stats[Game.CurrentTurn - 1].VictoryPoints;
            }
        }

        /// <summary>
        /// Totals are added with +=, so calling this twice in one turn double-counts colonies,
        /// population, technology, ships and victory points.
        /// </summary>
        public static void EndTurn()
        {
            // Totals that need computation across all colonies, calculated on-demand...
            float[] happinessXPop = new float[Game.players.Count];


            // Stats already collected along the way...
            foreach(Colony c in Colony.Colonies)
            {
                Player colOwner = c.ControllingPlayer;
                int popBase = c.TotalPopulation;
                int popOwnRace = c.GetPopulation(c.ControllingPlayer.Race);

                // This is the same set as Latest, because StartTurn appended it last.
                PlayerStats ps = colOwner.Stats[colOwner.Stats.Count - 1];

                ps.TotalColonies += 1;
                ps.TotalPopulation += popBase;
                ps.OwnRacePopulation += popOwnRace;
                // The array is indexed by Player.Index, which must be below the number of players.
                happinessXPop[colOwner.Index] += c.AverageHappiness * popBase;
            }

            // Don't compute relative values until totals are complete
            foreach(Player p in Game.players)
            {
                // Happiness is a population-weighted average scaled by 100. For example, colonies
                // with happiness 0.5 × pop 200 and 1.0 × pop 100 give 100 × 200 / 300 = 66. A
                // player with no population keeps 0.
                PlayerStats ps = p.Stats.Latest;

                // Starting income is excluded, so Income reflects only what was earned this turn.
                ps.Income = p.IncomeThisTurn.Total - p.IncomeThisTurn.GetTotal(IncomeSummary.Source.Starting);
                ps.Spending = p.ExpensesThisTurn.Total;
                ps.Treasury = p.Money; // important to see both positive and negative treasuries turn by turn
                ps.TradeIncome = p.IncomeThisTurn.GetTotal(IncomeSummary.Source.Trade);

                foreach (Player.InventionRecord ir in p.Tech)
                {
                    if(ir.StartItem)
                        continue;
                    // The ushort cast and sum wrap around if the total exceeds 65535.
                    ps.Technology += (ushort)ir.Item.AveragePoints;
                }

                // More totals that need computation across all colonies, calculated on-demand 
                if(ps.TotalPopulation > 0)
                    ps.Happiness = (ushort)(100 * happinessXPop[p.Index] / ps.TotalPopulation);
            }

            // Associate final totals of ships with players
            foreach(Fleet f in Fleet.FleetList)
            {
                PlayerStats ps = f.Player.Stats.Latest;

                ps.TotalShips += f.NumShips;
            }

            // Victory Points have been calculated as part of the Victory Point Breakdown
            // so we're just going to copy what we've already got into stats for the game
            foreach (Player p in Game.players)
            {
                PlayerStats ps = p.Stats.Latest;
                // Adds this turn's points on top of the total that StartTurn carried over.
                ps.VictoryPoints += p.VictoryPointList.GetTotalThisTurn();
            }
        }

        // Sorts a copy of the player list and returns it.
        public static List<Player> GetPlayersRankedByVp()
        {
            // Sorting a copy leaves the order of Game.players untouched.
            List<Player> readableList = new List<Player>(Game.players);

            // Order players by victory points
            readableList.Sort(delegate(Player x, Player y)
            {
                // Players that lost stay at the bottom of the list,
                // the most recently eliminated first
                if (!x.Active && !y.Active)
                    return y.TurnEliminated.CompareTo(x.TurnEliminated);
                else if (!x.Active && y.Active)
                    return 1;
                else if (x.Active && !y.Active)
                    return -1;

                // Among active players, the higher victory points rank first. List.Sort is not
                // stable, so equal players may come out in any order.
                return y.Stats.Latest.VictoryPoints.CompareTo(x.Stats.Latest.VictoryPoints);
            });

            return readableList;
        }
    }

    [Serializable]
    class PlayerStatSet : List<PlayerStats>
    {
        public PlayerStats Latest{get; set;}

        /// <summary>
        /// Appends the set and points Latest at it.
        /// </summary>
        public void AddSet(int turn)
        {
            PlayerStats newest = new PlayerStats(turn);
            this.Add(newest);
            this.Latest = newest;
        }
    }
}

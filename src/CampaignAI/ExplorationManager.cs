/*
 * Campaign AI part that finds new destinations for idle base ships and trade ships and tracks the
 * move plans it makes for them. Locations are scored by nearby unobserved stars, using
 * per-star-type values derived from the player's race habitats. DoTurn first drops plans that are
 * finished, aborted or should abort, then adds new plans, then has every plan propose its actions.
 * PostAllocation must come after those proposals have been allocated: each plan checks whether its
 * action can proceed, and every plan is then logged. The star values are not serialized and are
 * rebuilt after loading.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Drawing;

using Cydato;
using Armada2526;
using Armada2526.Campaign;
using Armada2526.CoreTypes;
using Armada2526.CoreGame;

namespace Armada2526.CampaignAI
{
    /// <summary>
    /// Saved with the game, including its plan list; only the star values are left out and rebuilt.
    /// </summary>
    [Serializable]
    internal class ExplorationManager
    {
        private AIPlayer aiPlayer;
        private Player player;
        private ResourceManager resourceManager;
        private IntellManager intellManager;
        private List<Plan> planList = new List<Plan>();
        /// <summary>
        /// Indexed by star type index; filled by CalcStarValues in the constructor and again after
        /// deserialization.
        /// </summary>
        [NonSerialized]
        private Single[] starTypeValues;

        public ExplorationManager(AIPlayer p)
        {
            aiPlayer = p;
            player = p.Player;
            resourceManager = p.ResourceManager;
            intellManager = p.IntellManager;

            CalcStarValues();
        }

        public void DoTurn()
        {
            AIPlayer.ReportProgress(StringDB.LOC[860]);

            // Review runs first, so SetActions below only runs on plans that are still live,
            // including the new ones.
            ReviewExistingPlans();
            CreateNewPlans();

            AIPlayer.ReportProgress(StringDB.LOC[861]);

            foreach (Plan plan in planList)
            {
                plan.SetActions();
            }
        }

        public void PostAllocation()
        {
            foreach (Plan plan in planList)
            {
                plan.PostAllocation();
            }

            // Logging runs only after every plan has had its PostAllocation.
            foreach (Plan plan in planList) plan.Monitor("Exploration Manager");
        }

        /// <summary>
        /// Sums a value over unobserved stars in range that are empty or held by a hostile player;
        /// each hostile player able to move to the star adds the value again plus 5. Example: star
        /// value 3 with one of two enemies able to reach it gives 3 + 3 + 5 = 11, and Lookahead 2
        /// turns that into 11 × 5 = 55.
        /// </summary>
        public Single GetExplorationValue(SPos pos)
        {
            Single value = 0;

            // At the lowest difficulty, exploration is worth nothing.
            if ((int)Game.DifficultyLevel == 0) return 0;

            List<Player> enemies = new List<Player>();
            RelationshipManager rel = aiPlayer.Relations;
            foreach (Player p in rel.RealAndPotentialEnemies())
            {
                Relationship.DiplomaticStance stance = rel.GetStance(p);
                // Only these stances count as enemies; other potential enemies add nothing.
                if (stance == Relationship.DiplomaticStance.Attack ||
                    stance == Relationship.DiplomaticStance.PrepareToAttack ||
                    stance == Relationship.DiplomaticStance.ContinueWar ||
                    stance == Relationship.DiplomaticStance.Crush ||
                    stance == Relationship.DiplomaticStance.OfferTerms)
                {
                    enemies.Add(p);
                }
            }

            foreach (Star s in AIHelper.NewStarsInRange(player, pos, player.MaxRange))
            {
                // -1 means the star has never been observed.
                if (player.TurnStarObserved(s.Index) == -1)
                {
                    Colony c = Colony.GetColonyAt(s.Pos);
                    if (c == null || enemies.Contains(c.ControllingPlayer))
                    {
                        Single exValue = starTypeValues[s.starType.index];
                        value += exValue;
                        foreach (Player enemy in enemies)
                        {
                            if (enemy.MovementMask.Allowed(s.Pos))
                            {
                                value += exValue;
                                value += 5;
                            }
                        }
                    }
                }
            }

            Single weight = aiPlayer.GlobalDirector.Strategy.Lookahead * 2.5f;

            return value * weight;
        }

        private void ReviewExistingPlans()
        {
            foreach (Plan plan in planList)
            {
                plan.CheckResources();
            }

            // Plans are removed here after CheckResources, so a plan can abort as a result of its
            // own resource check.
            planList.RemoveAll(delegate(Plan p)
            {
                return (p.ShouldAbort() || p.Aborted || p.Finished);
            });
        }

        private void CreateNewPlans()
        {
            // Check wormholes
            List<Wormhole> knownUnexplored = player.GetKnownUnexploredWormholes();
            foreach (Wormhole w in knownUnexplored)
            {
                // AI players mark an enterable wormhole as explored without sending a ship, with a
                // 1-in-10 chance per wormhole each turn.
                if (player.CanEnterWormhole(w) &&
                    player.AI &&
                    AIPlayer.NextAIRandom(10) == 0)
                {
                    player.SetWormholeExplored(w);
                }
            }

            // Find plans for new base ships
            MakeBaseShipPlans();

            // Find plans for new trade ships
            MakeTradeShipPlans();
        }

        private void MakeBaseShipPlans()
        {
            // Players whose MaxRange is Int32.MaxValue make no base ship plans.
            if (player.MaxRange == Int32.MaxValue) return;

            List<Ship> searchers = new List<Ship>();
            foreach (Fleet f in Fleet.FleetsOf(player))
            {
                foreach (Ship s in f)
                {
                    // Candidates are base ships in fleets waiting for orders, excluding ships that
                    // are also trade ships.
                    if (f.IsWaitingForOrders() &&
                        s.Type.Has(CapabilityType.BaseShip) &&
                        !s.Type.Has(CapabilityType.TradeShip))
                    {
                        searchers.Add(s);
                    }
                }
            }
            if (searchers.Count == 0) return;

            foreach (Ship searcher in searchers)
            {

                List<SPos> candidates = new List<SPos>();

                Int32 range = player.MaxRange;

                if (player.Capabilities.HasCapability(CapabilityType.MoveToDeepSpace))
                {
                    // With deep-space movement, 10 random offsets of up to range/2 on each axis
                    // are tried, and only those on the map are kept.
                    for (Int32 i = 0; i < 10; i++)
                    {
                        Int32 deltaX = Armada.NextGameRandom(-range / 2, range / 2);
                        Int32 deltaY = Armada.NextGameRandom(-range / 2, range / 2);
                        SPos target = new SPos(searcher.Pos.X + deltaX, searcher.Pos.Y + deltaY);
                        if (Game.sMap.OnMap(target))
                        {
                            candidates.Add(target);
                        }
                    }
                }
                else
                {
                    // A square of side range + 1 centred on the ship. Example: range 10 covers
                    // offsets -5 to +5, 11 squares across. Stars believed to be owned by anyone
                    // are excluded.
                    Rectangle rectangle = new Rectangle(-range / 2, -range / 2, range + 1, range + 1);
                    rectangle.Offset(searcher.Pos.X, searcher.Pos.Y);

                    foreach (Star s in Game.sMap.StarsInRectangle(rectangle))
                    {
                        if (player.PlayerBelievedToOwnStar(s.Index) == null)
                        {
                            candidates.Add(s.Pos);
                        }
                    }
                }

                Single bestValue = Single.MinValue;
                Int32 bestIndex = -1;

                for (Int32 i = 0; i < candidates.Count; i++)
                {
                    Single val = GetExplorationValue(candidates[i]);
                    val += aiPlayer.MilitaryManager.GetValueForBasePos(candidates[i]);

                    // Candidates scoring exactly 0 are dropped. The rest get random noise below
                    // 500 so that close scores don't always pick the same spot.
                    if (val != 0)
                    {
                        val += AIPlayer.NextAIRandom(500);
                        if (val > bestValue)
                        {
                            bestValue = val;
                            bestIndex = i;
                        }
                    }
                }

                // At most one plan per searcher, whose priority is the winning score.
                if (bestIndex != -1)
                {
                    PlanMoveBaseShip pmbv = new PlanMoveBaseShip(searcher, candidates[bestIndex], bestValue);
                    planList.Add(pmbv);
                }
            }
        }

        private void MakeTradeShipPlans()
        {

            List<TradeShip> tradeShips = new List<TradeShip>();
            // Only trade ships whose fleet is waiting for orders get a plan.
            foreach (TradeShip ts in TradeShip.ShipsOf(player))
            {
                if (ts.Ship.Fleet.IsWaitingForOrders()) tradeShips.Add(ts);
            }
            if (tradeShips.Count == 0) return;

            foreach (TradeShip ts in tradeShips)
            {

                Ship s = ts.Ship;

                List<SPos> candidates = new List<SPos>();

                Int32 range = player.MaxRange;

                if (player.Capabilities.HasCapability(CapabilityType.MoveToDeepSpace))
                {
                    for (Int32 i = 0; i < 10; i++)
                    {
                        Int32 deltaX = Armada.NextGameRandom(-range / 2, range / 2);
                        Int32 deltaY = Armada.NextGameRandom(-range / 2, range / 2);
                        SPos target = new SPos(s.Pos.X + deltaX, s.Pos.Y + deltaY);
                        if (Game.sMap.OnMap(target))
                        {
                            candidates.Add(target);
                        }
                    }
                }
                else
                {
                    Rectangle rectangle = new Rectangle(-range / 2, -range / 2, range + 1, range + 1);
                    rectangle.Offset(s.Pos.X, s.Pos.Y);

                    foreach (Star star in Game.sMap.StarsInRectangle(rectangle))
                    {
                        // The current position is never a candidate. Stars believed to be owned
                        // are kept only when no colony there belongs to another player.
                        if (star.Pos != s.Pos)
                        {
                            if (player.PlayerBelievedToOwnStar(star.Index) != null)
                            {
                                Colony colony = Colony.GetColonyAt(star.Pos);
                                if (colony != null && colony.ControllingPlayer != player)
                                {
                                    continue;
                                }
                            }
                            candidates.Add(star.Pos);
                        }
                    }
                }

                // Current export value, subtracted below so each candidate is scored by its trade
                // gain, not its total trade.
                Int32 ownTrade = 0;
                foreach (TradeRoute t in ts.ExportTradeRoutes)
                {
                    foreach (TradeRoute.ItemRecord tv in t.CurrentTrade)
                    {
                        ownTrade += tv.TradeValue;
                    }
                }

                Single bestValue = Single.MinValue;
                Int32 bestIndex = -1;

                for (Int32 i = 0; i < candidates.Count; i++)
                {
                    // Exploration counts half for trade ships; trade usefulness and the
                    // Lookahead-scaled trade gain are added to it.
                    Single val = GetExplorationValue(candidates[i]);
                    val /= 2;
                    Single val2 = GetTradeUsefullnessAtNewPos(ts, candidates[i]);
                    val += val2;

                    Int32 newTradeValue = Trade.GetTradeValueAtNewPosition(ts, candidates[i], false);
                    newTradeValue -= ownTrade;
                    newTradeValue *= aiPlayer.GlobalDirector.Strategy.Lookahead;
                    val += newTradeValue;

                    // Only positive scores count. Spots without a colony get a bonus: ×1.3 in
                    // empty space, ×1.2 at a star with no valid planet, and ×1.1 at a star with
                    // one. Example: 100 at a star without a valid planet becomes 120 plus noise
                    // below 200.
                    if (val > 0)
                    {
                        Colony c = Colony.GetColonyAt(candidates[i]);
                        if (c == null)
                        {
                            Star star = Game.sMap.GetStarAt(candidates[i]);
                            if (star == null)
                            {
                                val *= 1.3f;
                            }
                            else
                            {
                                if (!star.planetType.isValid)
                                {
                                    val *= 1.2f;
                                }
                                else
                                {
                                    val *= 1.1f;
                                }
                            }
                        }

                        val += AIPlayer.NextAIRandom(200);
                        if (val > bestValue)
                        {
                            bestValue = val;
                            bestIndex = i;
                        }
                    }
                }

                if (bestIndex != -1)
                {
                    // Trade ship plans use a fixed, very high priority instead of the winning
                    // score.
                    PlanMoveBaseShip pmbv = new PlanMoveBaseShip(s, candidates[bestIndex], Single.MaxValue / 2);
                    planList.Add(pmbv);
                }
            }
        }


        private Single GetTradeUsefullnessAtNewPos(TradeShip ts, SPos sPos)
        {
            Single val = 0;

            // 1.5 times the maximum route length, then doubled plus 1, so the square reaches that
            // far on every side. Example: length 10 gives 15 and then 31, covering X-15 to X+15.
            Int32 range = player.MaxTradeRouteLength + player.MaxTradeRouteLength / 2;
            range = range * 2 + 1;
            // The rectangle is centred on the position, covering the same distance on every side.
            Rectangle rectangle = new Rectangle(sPos.X - range / 2, sPos.Y - range / 2, range, range);
            foreach (Star star in Game.sMap.StarsInRectangle(rectangle))
            {
                Colony colony = Colony.GetColonyAt(star.Pos);
                // Counts colonies of other races, with no war and no embargo in either direction.
                // Colonies that already import from this player are skipped, and each remaining
                // colony adds its population.
                if (colony != null &&
                    colony.ControllingPlayer != player &&
                    colony.ControllingPlayer.Race != player.Race &&
                    !Game.Diplomacy.AtWar(player, colony.ControllingPlayer) &&
                    !Game.Diplomacy.HasGeneralEmbargo(colony.ControllingPlayer, player) &&
                    !Game.Diplomacy.HasGeneralEmbargo(player, colony.ControllingPlayer))
                {
                    if (!colony.ImportTradeRoutes.Exists(delegate(TradeRoute x) { return x.SourcePlayer == player; }))
                    {
                        Int32 popNumber = colony.TotalPopulation;
                        val += popNumber;
                    }
                }
            }

            // Centrality bonus: the mean map side minus the distance from the map centre, divided
            // by 5. Example: a 100 × 100 map at distance 20 adds (100 - 20) / 5 = 16.
            SPos center = new SPos(Game.sMap.Width / 2, Game.sMap.Height / 2);
            Int32 dist = StarMap.DistanceInSquares(center, sPos);
            Single dist2 = (Game.sMap.Height + Game.sMap.Width) / 2 - dist;
            dist2 /= 5;
            val += dist2;

            return val;
        }

        /// <summary>
        /// For each star type, computes the probability-weighted mean of (habitability + 2) over
        /// its possible planet types. Invalid planet types add to the weight but not to the score.
        /// Example: 50 weight for a valid planet with habitability 4 and 50 for an invalid one
        /// gives 300 / 100 = 3 by integer division. Neutron stars get +3, and a value of 0 is
        /// raised to 1.
        /// </summary>
        private void CalcStarValues()
        {
            starTypeValues = new Single[Star.StarType.items.Count];

            for (Int32 i = 0; i < Star.StarType.items.Count; i++)
            {
                Star.StarType type = Star.StarType.items[i];
                RandomList<UInt32> rList = type.planetCreationChanceList;
                Int32 score = 0;
                Int32 maxScore = 0;
                for (Int32 p = 0; p < rList.Length; p++)
                {
                    Star.PlanetType planetType = Star.PlanetType.items[(Int32)rList.GetItem(p)];
                    if (planetType.isValid)
                    {
                        UInt32 habitability = planetType.GetAverageHabitability(player.Race.Habitat);
                        habitability += 2;
                        score += (Int32)habitability * rList.GetProbability(p);
                    }
                    maxScore += rList.GetProbability(p);
                }

                Int32 typeAvarage = (Int32)score / (Int32)maxScore;

                if (type.ID == "Neutron Star") typeAvarage += 3;
                if (typeAvarage == 0) typeAvarage = 1;

                starTypeValues[i] = typeAvarage;
            }
        }

        /// <summary>
        /// Rebuilds the non-serialized star values after a load, for the player stored with the
        /// manager.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            CalcStarValues();
        }

        /// <summary>
        /// Plan that moves one given ship to its target position.
        /// </summary>
        [Serializable]
        private class PlanMoveBaseShip : Plan
        {
            public PlanMoveBaseShip(Ship s, SPos target, Single priority)
                : base(target, priority)
            {
                TargetShip = s;
            }

            public Ship TargetShip { get; private set; }

            public override bool Finished
            {
                // Finished once aborted or when the ship stands on the target.
                get { return _aborted || TargetShip.Pos == Target; }
            }

            public override bool Aborted
            {
                get { return _aborted; }
            }

            /// <summary>
            /// Until a move is accepted, the plan proposes a single-ship move at its priority each
            /// turn. Afterwards it only keeps the ships already assigned to it.
            /// </summary>
            public override void SetActions()
            {
                ThisTurnsActions.Clear();
                if (started)
                {
                    KeepAssignedShips(true);
                }
                else
                {
                    List<Ship> ships = new List<Ship>();
                    ships.Add(TargetShip);

                    ProposedMoveShipListAction action = new ProposedMoveShipListAction(Priority, 1, ships, Target);
                    AIPlayer.Current.AddProposedAction(action);

                    ThisTurnsActions.Add(action);
                }
            }

            public override void PostAllocation()
            {
                base.PostAllocation();
                if (started)
                {
                    // In either state, the plan aborts if its first action this turn cannot
                    // proceed. Only the first success sets started, so later turns stop proposing
                    // a new move.
                    if (!ThisTurnsActions[0].CanProceed())
                    {
                        _aborted = true;
                    }
                    else
                    {
                        RememberAssignedShips();
                    }
                }
                else
                {
                    if (!ThisTurnsActions[0].CanProceed())
                    {
                        _aborted = true;
                    }
                    else
                    {
                        RememberAssignedShips();
                        started = true;
                    }
                }
            }

            private Boolean _aborted = false;
            private Boolean started = false;

            public override string PlanName
            {
                get { return "Move Base Ship to " + Target.LocationName; }
            }

            /// <summary>
            /// A plan with no assigned ships left is removed at the next review.
            /// </summary>
            public override bool ShouldAbort()
            {
                return AssignedShips.Count == 0;
            }
        }
    }
}

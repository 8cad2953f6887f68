/*
 * Builds and ranks the campaign AI's offensive plans against enemy colonies. Each turn DoTurn
 * drops aborted or failing plans and then, if any own fleet is waiting for orders, evaluates the
 * stored attack targets over the next ten turns. For each target it compares the fleet and
 * assault-ship strength that can reach it on each turn with the defenders' strength, and it keeps
 * the highest-priority plan among the plan kinds. After every plan sets its actions, proposals to
 * gather transports and attackers at concentration points are queued on the current AI player.
 * UpdateAttackTargetList maintains the target list and reports every removal and addition to the
 * concentration point manager, and PostAllocation forwards to each plan.
 */
using System;
using System.Collections.Generic;
using Cydato;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.Campaign;

namespace Armada2526.CampaignAI
{
    /// <summary>
    /// Only the references, the target list and planList are kept when serialized; the
    /// NonSerialized lists are per-turn scratch rebuilt by GetResourcesAvailable and
    /// FindBestPlanForTarget before they are read.
    /// </summary>
    [Serializable]
    class AttackManager
    {
        /// <summary>
        /// Planning horizon in turns; per-turn result arrays are indexed by turns from now, so
        /// index t means an attack arriving t turns later, and conquer plans also scale the
        /// population term by this value.
        /// </summary>
        private const int lookAheadTurns = 10;

        private AIPlayer aiPlayer;
        private Player player;
        private ResourceManager resourceManager;
        private IntellManager intellManager;
        
        /// <summary>
        /// Own fleets waiting for orders this turn, rebuilt by GetResourcesAvailable; when it is
        /// empty CreateNewPlans stops before looking at any target.
        /// </summary>
        [NonSerialized]
        private List<Fleet> fleetsAvailable;
        
        /// <summary>
        /// One entry per available fleet that has at least one usable assault ship, kept
        /// index-aligned with groundUnitStrengths so entry i's ships carry strength i.
        /// </summary>
        [NonSerialized]
        private List<List<Ship>> availableAssaultShips;

        /// <summary>
        /// Estimated ground unit value each entry of availableAssaultShips carries or could pick
        /// up, at the same index.
        /// </summary>
        [NonSerialized]
        private List<float> groundUnitStrengths;
        
        /// <summary>
        /// Written by FindGroundStrengthAvailableByTurn for the target being evaluated and read by
        /// the conquer and sack plans of that same target, so it only holds meaning during one
        /// FindBestPlanForTarget call.
        /// </summary>
        [NonSerialized]
        private List<Ship>[] assaultShipsByTurn;
        
        /// <summary>
        /// Live plans; a target gets a new plan only while no plan in this list has its position,
        /// and ReviewExistingPlans removes aborted plans and plans that should abort.
        /// </summary>
        private List<Plan> planList = new List<Plan>();

        /// <summary>
        /// Caches the AI player's player, resource manager and intelligence manager, so these must
        /// already be set on p when the manager is built.
        /// </summary>
        public AttackManager(AIPlayer p)
        {
            aiPlayer = p;
            player = p.Player;
            resourceManager = p.ResourceManager;
            intellManager = p.IntellManager;

            AttackTargets = new List<AttackTarget>();
        }

        public List<AttackTarget> AttackTargets
        {
            get;
            private set;
        }

        /// <summary>
        /// Order matters: reviewing first frees the targets of removed plans before CreateNewPlans
        /// looks for targets without a plan, and SetActions then runs over old and new plans alike
        /// before the gathering proposals are queued.
        /// </summary>
        public void DoTurn()
        {
            AIPlayer.ReportProgress(StringDB.LOC[858]); // Updating attack plans...
            ReviewExistingPlans();
            CreateNewPlans();

            AIPlayer.ReportProgress(StringDB.LOC[859]); // Allocating resources to plans...
            foreach (Plan p in planList)
            {
                p.SetActions();
            }

            // GatherAttackers reads the ships assigned to the plans, so it runs after every plan
            // has set its actions.
            GatherAssaultShips();
            GatherAttackers();
        }

        /// <summary>
        /// Every plan's PostAllocation finishes before any plan's Monitor runs, so monitoring sees
        /// the post-allocation state of all plans.
        /// </summary>
        public void PostAllocation()
        {
            foreach (Plan p in planList)
            {
                p.PostAllocation();
            }

            foreach (Plan p in planList)
            {
                p.Monitor("MilitaryManager");
            }
        }

        /// <summary>
        /// Prunes targets that are no longer valid, then adds each enemy colony inside the movement
        /// mask that is not yet targeted, when the AI should attack, is preparing to attack, or
        /// expects an attack from its owner, and its own total strength can cover the colony's
        /// needs.
        /// </summary>
        public void UpdateAttackTargetList()
        {
            // First, remove any attack targets where the ship/survey is no longer there
            foreach (AttackTarget target in AttackTargets)
            {
                // StillValid is evaluated here and again in RemoveAll, so the targets reported as
                // removed are the ones dropped only while its result stays the same across both
                // passes.
                if (!target.StillValid(player))
                {
                    // The concentration point manager hears of each invalid target before the list
                    // drops it.
                    aiPlayer.ConcPointManager.TargetRemoved(target);
                }
            }

            AttackTargets.RemoveAll(x => !x.StillValid(player));

            // Loop through enemies to find colonies worth attacking
            foreach (Player enemy in Game.players)
            {
                if (enemy != player)
                {
                    if (aiPlayer.Relations.ShouldAttack(enemy) ||
                        aiPlayer.Relations.PrepareToAttack.Contains(enemy) ||
                        aiPlayer.Relations.ExpectedToAttack.Contains(enemy))
                    {
                        foreach (Colony c in Colony.ColoniesOf(enemy))
                        {
                            // Targets are matched by position, so a colony already targeted, or a
                            // square already targeted for another reason, is not added twice.
                            if (!AttackTargets.Exists(x => x.Pos == c.Pos) && player.MovementMask.Allowed(c.Pos))
                            {
                                AttackTarget newTarget = new AttackTarget(c.Pos);
                                bool addTarget = true;
                                // A target is added only when 80% of the current AI player's total
                                // strength covers its need; with total air-to-air strength 500, a
                                // colony needing more than 400 air-to-air is skipped, and the same
                                // test applies to ground attack.
                                float multiplier = 0.8f;

                                // Don't add a planet if we don't have enough forces (land air units)
                                if (newTarget.AirToAirNeeded > multiplier * AIPlayer.Current.ResourceManager.TotalAirToAirStrength)
                                {
                                    addTarget = false;
                                }

                                if (newTarget.GroundAttackNeeded > multiplier * AIPlayer.Current.ResourceManager.TotalGroundAttackStrength)
                                {
                                    addTarget = false;
                                }

                                if (addTarget)
                                {
                                    AttackTargets.Add(newTarget);
                                    // New targets are registered with the concentration point
                                    // manager in step with the list.
                                    aiPlayer.ConcPointManager.AddTarget(newTarget);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Aborted plans stay in planList until the next review, so they are filtered out here.
        /// </summary>
        public bool HasPlanToAttack(SPos pos)
        {
            return planList.Exists(x => x.Target == pos && !x.Aborted);
        }

        /// <summary>
        /// Returns a new list, so callers can change it without touching planList, and aborted
        /// plans are left out.
        /// </summary>
        public List<Plan> GetAttackPlans()
        {
            List<Plan> plans = new List<Plan>(planList);
            plans.RemoveAll(x => x.Aborted);
            return plans;
        }


        /// <summary>
        /// Every plan's resources are refreshed before the abort test, so ShouldAbort is asked
        /// after CheckResources has run.
        /// </summary>
        private void ReviewExistingPlans()
        {
            // Update resources for existing plans
            foreach (Plan p in planList)
            {
                p.CheckResources();
            }

            // Check for old plans that should be aborted
            planList.RemoveAll(x => x.ShouldAbort() || x.Aborted);
        }
        
        /// <summary>
        /// Refreshes the available fleets and assault ships, then tries to plan every target that
        /// has no plan yet, keeping a plan only when FindBestPlanForTarget finds one with positive
        /// priority.
        /// </summary>
        private void CreateNewPlans()
        {
            GetResourcesAvailable();
            if (fleetsAvailable.Count == 0)
            {
                return;
            }

            foreach (AttackTarget target in AttackTargets)
            {
                if (!planList.Exists(x => x.Target == target.Pos))
                {
                    // See if we already captured one
                    Colony col = Colony.GetColonyAt(target.Pos);
                    // A colony whose current owner the AI should not attack is skipped without
                    // touching LasTurnConsidered, so it is reconsidered as soon as that changes.
                    if (col != null && !aiPlayer.Relations.ShouldAttack(col.ControllingPlayer))
                    {
                        continue;
                    }

                    // Each target is planned at most once every five turns: considered on turn 20,
                    // it waits until turn 25; a new target starts at 0, so on turns below 5 it is
                    // not considered yet.
                    if (Game.CurrentTurn - target.LasTurnConsidered < 5)
                    {
                        continue;
                    }

                    // The turn is stamped before the movement check and the plan search, so a
                    // target for which no plan is found also waits five turns.
                    target.LasTurnConsidered = Game.CurrentTurn;
                    if (player.MovementMask.Allowed(target.Pos))
                    {
                        Plan p = FindBestPlanForTarget(target);
                        if (p != null)
                        {
                            planList.Add(p);
                        }
                    }
                }
            }
        }

        
        /// <summary>
        /// Rebuilds all three scratch lists from scratch each call, so stale fleets from an earlier
        /// turn never remain.
        /// </summary>
        private void GetResourcesAvailable()
        {
            // Go through all the fleets and see the ones that are available to plan something
            fleetsAvailable = new List<Fleet>();
            availableAssaultShips = new List<List<Ship>>();
            groundUnitStrengths = new List<float>();

            foreach (Fleet f in Fleet.FleetsOf(player))
            {
                if (f.IsWaitingForOrders())
                {
                    fleetsAvailable.Add(f);
                    float gu;
                    // gu receives the ground value this fleet's assault ships carry or could load
                    // where the fleet stands.
                    List<Ship> ships = PotentialGroundUnitCarriers(f, out gu);
                    if (ships.Count != 0)
                    {
                        availableAssaultShips.Add(ships);
                        groundUnitStrengths.Add(gu);
                    }
                }
            }
        }

        /// <summary>
        /// Lists the fleet's assault ships that already hold ground units, plus empty ones that
        /// could load a non-militia unit from an own colony at the fleet's position; assault ships
        /// holding other cargo are left out. guStrength adds the value of carried units to the
        /// value of the units the empty ships could load.
        /// </summary>
        private List<Ship> PotentialGroundUnitCarriers(Fleet f, out float guStrength)
        {
            List<Ship> carriers = new List<Ship>();
            guStrength = 0;
            int toPickUp = 0;
            int maxLoad = 0;

            // toPickUp counts the non-militia units available at an own colony here; each empty
            // assault ship taken reserves one of them.
            Colony col = Colony.GetColonyAt(f.Pos);
            if (col != null && col.ControllingPlayer == f.Player)
            {
                foreach (GroundUnitType type in col.GroundUnits)
                {
                    if (!type.Has(CapabilityType.Militia))
                    {
                        toPickUp += col.GroundUnits.GetCount(type);
                    }
                }
            }

            foreach (Ship s in f)
            {
                if (s.Type.Has(CapabilityType.AssaultShip))
                {
                    if (s.Cargo != null)
                    {
                        if (s.Cargo.CargoType == CargoItem.ItemType.GroundUnit)
                        {
                            carriers.Add(s);
                            guStrength += PolicyManager.GetValueOfGroundUnit(s.Cargo.GroundUnit);
                        }
                    }
                    else if (toPickUp > 0)
                    {
                        carriers.Add(s);
                        --toPickUp;
                        ++maxLoad;
                    }
                }
            }

            // maxLoad is positive only when toPickUp was, which needs an own colony here, so col
            // is set inside this branch.
            if (maxLoad > 0)
            {
                // The transportable units are taken in the order the list gives; if they total
                // fewer than maxLoad, the loop ends with only what exists counted.
                List<Pair<GroundUnitType, int>> units = AIHelper.GetTransportableGroundByValue(col);
                int left = maxLoad;
                for (int i = 0; i < units.Count; i++)
                {
                    // The group that covers the remaining load contributes just the remaining
                    // count: with maxLoad 3 and groups (A, 2), (B, 5), the value is 2 × value(A) +
                    // 1 × value(B).
                    if (units[i].second >= left)
                    {
                        guStrength += PolicyManager.GetValueOfGroundUnit(units[i].first) * left;
                        break;
                    }

                    guStrength += PolicyManager.GetValueOfGroundUnit(units[i].first) * units[i].second;
                    left -= units[i].second;
                }
            }

            return carriers;
        }
        /// <summary>
        /// Computes per-turn attacker and defender strengths for the target, turns them into
        /// expected battle results, then asks each plan kind for its best plan and returns the one
        /// with the highest priority, or null.
        /// </summary>
        private Plan FindBestPlanForTarget(AttackTarget target)
        {
            // Find the strength of each fleet each turn to the target
            MovePath.MovementRestriction mr = MovePath.MovementRestriction.NoUnstableWormholes;
            float[,] strengthAvailable;
            int[,] filledShipSlots;
            List<Pair<ShipType, int>>[] availableTypes;

            // Without attacker resources reaching the target within the horizon there is nothing
            // to evaluate.
            bool hasResources = AIHelper.FindStrengthAvailableByTurn(fleetsAvailable, target.Pos, lookAheadTurns, mr, out strengthAvailable, out filledShipSlots, out availableTypes);

            if (!hasResources)
            {
                return null;
            }

            // Let's count the assault ship strengths
            float[] shipStrengths;
            // Fills per-turn assault ground strength and the assault ships per turn that the
            // conquer and sack plans later read.
            AIHelper.FindGroundStrengthAvailableByTurn(availableAssaultShips, groundUnitStrengths, target.Pos, lookAheadTurns, mr, out shipStrengths, out assaultShipsByTurn);

            // Also store all the fleets defending the colony
            List<Fleet> defenders = new List<Fleet>();
            Colony col = Colony.GetColonyAt(target.Pos);
            if (col != null)
            {
                // If the owner can give orders in transit, all of its fleets count as possible
                // defenders; otherwise only fleets waiting for orders count.
                bool checkOIT = col.ControllingPlayer.Capabilities.HasCapability(CapabilityType.OrderInTransit);
                foreach (Fleet f in Fleet.FleetsOf(col.ControllingPlayer))
                {
                    if (f.IsWaitingForOrders() || checkOIT)
                    {
                        defenders.Add(f);
                    }
                }
            }

            float[,] defStrength;
            int[,] romeroDefenderShips;
            List<Pair<ShipType, int>>[] defenderTypes;
            // Defender strength uses the same movement restriction with one more turn of horizon
            // than the attacker's.
            AIHelper.FindStrengthAvailableByTurn(defenders, target.Pos, lookAheadTurns + 1, mr, out defStrength, out romeroDefenderShips, out defenderTypes);


            // Calculate the "Defence value" of the colony from economy,
            // and GrndUnits we can't attack in this fight
            float unitValue = 0;
            if (col != null)
            {
                // Without a colony the ground value stays 0; with one it is the defence value plus
                // 1, plus the colony's ground unit value.
                unitValue = PolicyManager.ColonyDefenceValue(col) + 1;
                unitValue += PolicyManager.ColonyGroundUnitValue(col);
            }

            // Time to calculate the expected results of a battle
            float multiplier = 1;
            // Index 0 is never filled because the loop starts at turn 1, and turns without a
            // result stay null, so every reader must skip null entries.
            ExpectedBattleResults[] bestExResults = new ExpectedBattleResults[lookAheadTurns + 1];
            int lastNumber = 0;
            for (int turn = 1; turn <= lookAheadTurns; turn++)
            {
                int currentNumber = 0;
                for (int a = 0; a < availableTypes[turn].Count; a++)
                {
                    currentNumber += availableTypes[turn][a].second;
                }

                // A battle is evaluated only on turns where the attacker ship count rises over the
                // previous turn: counts 0, 3, 3, 5 on turns 1 to 4 give results on turns 2 and 4
                // only.
                if (currentNumber > 0 && currentNumber > lastNumber)
                {
                    // Defenders are sampled near the midpoint of the approach: turn 1 uses 1, turn
                    // 4 uses 3, turn 10 uses 6.
                    int meanTurn = turn - (turn - 1) / 2;
                    bestExResults[turn] = new ExpectedBattleResults(availableTypes[turn], defenderTypes[meanTurn],
                        shipStrengths[turn], unitValue, multiplier);
                }

                lastNumber = currentNumber;
            }

            // Time to check each plan turn by turn
            Plan bestPlan = null;
            float bestPriority = 0;
            // Each plan kind is asked in turn; a plan replaces the best one only with strictly
            // higher priority, starting from 0, so a plan at priority 0 or below is never chosen
            // and ties keep the earlier kind.
            for (int type = 0; type <= 7; type++)
            {
                Plan bestPlanOfType = null;
                switch (type)
                {
                    case 0:
                        bestPlanOfType = BestExterminatePlan(target, bestExResults);
                        break;
                    case 1:
                        bestPlanOfType = BestLiberatePlan(target, bestExResults);
                        break;
                    case 2:
                        bestPlanOfType = BestConquerPlan(target, bestExResults);
                        break;
                    case 3:
                        bestPlanOfType = BestSackPlan(target, bestExResults, availableTypes);
                        break;
                    case 4:
                        bestPlanOfType = BestBioAttackPlan(target, bestExResults, filledShipSlots);
                        break;
                    case 5:
                        bestPlanOfType = BestNanoAttackPlan(target, bestExResults);
                        break;
                    case 6:
                        bestPlanOfType = BestObliteratePlan(target, bestExResults);
                        break;
                    case 7:
                        bestPlanOfType = BestFeintPlan(target, bestExResults);
                        break;
                }

                if (bestPlanOfType != null && bestPlanOfType.Priority > bestPriority)
                {
                    bestPriority = bestPlanOfType.Priority;
                    bestPlan = bestPlanOfType;
                }
            }

            return bestPlan;
        }

        /// <summary>
        /// Needs a colony and a turn winning both fights with air margin above 1.2 and more than
        /// 100 ground attack left; the plan asks for the defender ground value plus 100 and is a
        /// raid when the air margin exceeds 2 and the ground margin is at least 2.
        /// </summary>
        private Plan BestExterminatePlan(AttackTarget target, ExpectedBattleResults[] exResults)
        {
            Colony col = Colony.GetColonyAt(target.Pos);
            if (col == null)
            {
                return null;
            }

            // Find the best battle to try and exterminate
            int bestTurn = -1;
            float bestValue = 0;
            bestTurn = FindBestTurnToAttack(exResults, x => x.winAir && x.winGround && x.winAirMargin > 1.2f && x.groundAttackLeft > 100, out bestValue);
                
            if (bestTurn == -1)
            {
                return null;
            }

            PlanAttack p = new PlanAttack(col, PolicyManager.ValueOfColony(col), true, exResults[bestTurn].DefenderAirValue);
            p.GroundAttackValueNeeded = exResults[bestTurn].DefenderGroundValue + 100f;
            p.AttackTurn = Game.CurrentTurn + bestTurn;
            p.IsRaid = exResults[bestTurn].winAirMargin > 2 && exResults[bestTurn].winGroundMargin >= 2;
            return p;
        }

        /// <summary>
        /// Only for a colony this player owned before and does not control now; priority is 1.5
        /// times the colony value, the air margin need is lower at 1.1, and the ground need is the
        /// defender value plus 1.
        /// </summary>
        private Plan BestLiberatePlan(AttackTarget target, ExpectedBattleResults[] exResults)
        {
            Colony col = Colony.GetColonyAt(target.Pos);
            if (col == null)
            {
                return null;
            }

            if (col.PreviousOwner != player || col.ControllingPlayer == player)
            {
                return null;
            }

            // Find the best battle to try and liberate
            int bestTurn = -1;
            float bestValue = 0;
            bestTurn = FindBestTurnToAttack(exResults, x => 
                x.winAir && x.winGround && x.winAirMargin > 1.1f, out bestValue);

            if (bestTurn == -1)
            {
                return null;
            }

            PlanAttack p = new PlanAttack(col, PolicyManager.ValueOfColony(col) * 1.5f, true, exResults[bestTurn].DefenderAirValue);
            p.GroundAttackValueNeeded = exResults[bestTurn].DefenderGroundValue + 1;
            p.AttackTurn = Game.CurrentTurn + bestTurn;
            p.IsRaid = exResults[bestTurn].winAirMargin > 2 && exResults[bestTurn].winGroundMargin >= 2;
            return p;
        }

        /// <summary>
        /// Like extermination but with a 1.1 air margin and attacker ground value above 0 required;
        /// the ground need adds population times the horizon, so a population of 8 adds 80.
        /// </summary>
        private Plan BestConquerPlan(AttackTarget target, ExpectedBattleResults[] exResults)
        {
            Colony col = Colony.GetColonyAt(target.Pos);
            if (col == null)
            {
                return null;
            }

            // Find the best battle to try and conquer
            int bestTurn = -1;
            float bestValue = 0;
            bestTurn = FindBestTurnToAttack(exResults, x => x.winAir && x.winGround &&
                x.winAirMargin > 1.1f && x.groundAttackLeft > 100 && x.AttackerGroundValue > 0, out bestValue);

            if (bestTurn == -1)
            {
                return null;
            }

            PlanAttack p = new PlanAttack(col, PolicyManager.ValueOfColony(col) * 1.5f, true, exResults[bestTurn].DefenderAirValue);
            p.GroundAttackValueNeeded = exResults[bestTurn].DefenderGroundValue + col.TotalPopulation * lookAheadTurns;
            p.AttackTurn = Game.CurrentTurn + bestTurn;
            p.IsRaid = exResults[bestTurn].winAirMargin > 2 && exResults[bestTurn].winGroundMargin >= 2;
            // Ground unit requirements come from the assault ships that reach the target on the
            // chosen turn.
            p.AddGroundUnitRequirements(exResults[bestTurn].AttackerGroundValue, assaultShipsByTurn[bestTurn], 0.5f);
            return p;
        }

        /// <summary>
        /// Rates looting the colony: both margins must exceed 2, and priority is built from the
        /// expected loot value, then scaled by the smaller margin capped at 20.
        /// </summary>
        private Plan BestSackPlan(AttackTarget target, ExpectedBattleResults[] exResults, List<Pair<ShipType, int>>[] availableTypes)
        {
            Colony col = Colony.GetColonyAt(target.Pos);
            if (col == null)
            {
                return null;
            }

            // Find the best battle to try and sack
            int bestTurn = -1;
            float bestValue = 0;
            // Pirates pass with any positive attacker ground value; other players need a value
            // above 1.
            int minGround = player.Capabilities.HasCapability(CapabilityType.Pirate) ? 0 : 1;
            bestTurn = FindBestTurnToAttack(exResults, x => x.winAir && x.winGround &&
                x.winAirMargin > 2 && x.winGroundMargin > 2 && x.groundAttackLeft > 0 && x.AttackerGroundValue > minGround, out bestValue);

            if (bestTurn == -1)
            {
                return null;
            }

            int numberOfCarriers = assaultShipsByTurn[bestTurn].Count;

            // Stays 0 for non-pirates, so only pirates count their attacking ships toward pillage
            // points.
            int numberAttackers = 0;
            if (player.Capabilities.HasCapability(CapabilityType.Pirate))
            {
                // Pirates can automatically steal the ships of any ground units they capture
                for (int a = 0; a < availableTypes[bestTurn].Count; a++)
                {
                    numberAttackers += availableTypes[bestTurn][a].second;
                }
            }

            int facStepsLooted = AttackerColonyOptions.GetLootableSteps(col);
            int pillagePoints = AttackerColonyOptions.GetPillagePoints(player, numberAttackers, numberOfCarriers);
            float lootPercent = AttackerColonyOptions.GetLootPercent(pillagePoints, facStepsLooted);
            List<Facility> aacs;
            int lootedSteps = AttackerColonyOptions.AttackFacilites(col, lootPercent, out aacs);
            int moneyPerAttack = AttackerColonyOptions.GetLootVal(player, lootedSteps);
            // Worked case: loot value 200 and 4 looted steps give 202; money below 5000 makes it
            // 402, a raid directive 602, and margins 3 and 2.5 scale by 1.25 to 752.5.
            float priority = moneyPerAttack + lootedSteps * 0.5f;
            
            if (player.Money < 5000)
            {
                priority += moneyPerAttack;
            }
            
            if (aiPlayer.GlobalDirector.ShouldRaid())
            {
                priority += moneyPerAttack;
            }

            // Can only raid so many colonies!
            float subNumberRaids = (float)Math.Min(exResults[bestTurn].winAirMargin, exResults[bestTurn].winGroundMargin);
            subNumberRaids = (float)(Math.Min(20, subNumberRaids));
            // The filter already demands margins above 2, so this factor is always above 1 and at
            // most 10.
            priority *= subNumberRaids * 0.5f;

            PlanAttack p = new PlanAttack(col, priority, true, exResults[bestTurn].DefenderAirValue);
            p.GroundAttackValueNeeded = exResults[bestTurn].DefenderGroundValue + 100f;
            p.AttackTurn = Game.CurrentTurn + bestTurn;
            p.IsRaid = true;
            p.AddGroundUnitRequirements(exResults[bestTurn].AttackerGroundValue, assaultShipsByTurn[bestTurn], 0.5f);
            return p;
        }

        /// <summary>
        /// Needs a colony and at least one usable infection; picks the turn with filled slots in
        /// row 2 of availableNumber and ground margin of at least 0.5 that scores best, then takes
        /// its priority from ValueToInfect.
        /// </summary>
        private Plan BestBioAttackPlan(AttackTarget target, ExpectedBattleResults[] exResults, int[,] availableNumber)
        {
            Colony col = Colony.GetColonyAt(target.Pos);
            if (col == null)
            {
                return null;
            }

            List<InfectionType> itTypes = InfectionType.GetUsableInfections(player, col, false);
            if (itTypes.Count == 0)
            {
                return null;
            }

            int bestFleetTurn = -1;
            float bestFleetPower = 0;

            // Index 0 and turns without a result are null and skipped by the check below.
            for (int turn = 0; turn < exResults.Length; turn++)
            {
                if (availableNumber[2, turn] == 0)
                {
                    continue;
                }

                if (exResults[turn] == null)
                {
                    continue;
                }

                if (exResults[turn].winGroundMargin < 0.5f)
                {
                    continue;
                }

                float power = availableNumber[2, turn];
                power *= exResults[turn].winGroundMargin;
                // Count times ground margin, divided by turn plus horizon: 4 ships at margin 1.5
                // on turn 2 give 6 / 12 = 0.5, and 4 ships at margin 2 on turn 6 give 8 / 16 =
                // 0.5, a tie that keeps the earlier turn.
                power /= turn + lookAheadTurns;

                if (power > bestFleetPower)
                {
                    bestFleetPower = power;
                    bestFleetTurn = turn;
                }
            }

            if (bestFleetTurn == -1)
            {
                return null;
            }

            // Are we ever going to infect to pass this check
            float priority = ValueToInfect(col, itTypes);
            if (priority == 0)
            {
                return null;
            }

            // Build the plan and go
            ContaminationAttack p = new ContaminationAttack(col, priority, true, exResults[bestFleetTurn].DefenderAirValue);
            p.AttackTurn = Game.CurrentTurn + bestFleetTurn;
            // A bio attack counts as a raid when the air margin exceeds 1.5.
            p.IsRaid = exResults[bestFleetTurn].winAirMargin > 1.5f;
            return p;
        }

        /// <summary>
        /// Returns the highest value any of the infection types yields against the colony's largest
        /// race, 0 when none helps.
        /// </summary>
        private float ValueToInfect(Colony col, List<InfectionType> infTypes)
        {
            float val = PolicyManager.ValueOfColony(col);
            Race someRace = col.LargestRace;

            float bestValue = 0;
            foreach (InfectionType it in infTypes)
            {
                float newVal = 0;
                switch (it.Effect)
                {
                    case InfectionType.EffectType.Biological:
                    case InfectionType.EffectType.BioNano:
                        // Own race and biologically immune races make the biological part worth
                        // nothing; an enemy-killed victory condition doubles the colony value,
                        // otherwise it is halved.
                        if (someRace == player.Race || someRace.Capabilities.HasCapability(CapabilityType.BiologicalImmunity))
                        {
                            newVal = 0;
                        }
                        else if (player.VictoryPointList.Exists(x => x.Condition == VictoryPoints.Area.EnemyKilled))
                        {
                            newVal = val * 2;
                        }
                        else
                        {
                            newVal = val / 2;
                        }

                        if (it.Effect == InfectionType.EffectType.BioNano)
                        {
                            // BioNano adds the nano value on top of its biological value: a colony
                            // worth 90 with a non-immune race and no enemy-killed condition yields
                            // 45 + 30 = 75.
                            goto case InfectionType.EffectType.NanoAttack;
                        }
                        break;
                    case InfectionType.EffectType.NanoAttack:
                        // Only a nano-vulnerable race with an enemy-killed condition gets double
                        // value; all other cases add a third.
                        if (someRace.Capabilities.HasCapability(CapabilityType.NanoVulnerable))
                        {
                            if (player.VictoryPointList.Exists(x => x.Condition == VictoryPoints.Area.EnemyKilled))
                            {
                                newVal += (val * 2);
                                break;
                            }
                        }

                        newVal += val / 3;
                        break;
                    case InfectionType.EffectType.Conversion:
                        if (someRace != player.Race)
                        {
                            newVal = val;
                        }
                        break;
                    case InfectionType.EffectType.Seed:
                        if (someRace != player.Race)
                        {
                            // Seeding is worth the share of free room: maximum population 10 with
                            // 4 present gives 0.6 times the colony value.
                            newVal = val * (col.MaximumPopulation - col.TotalPopulation) / (float)col.MaximumPopulation;
                        }
                        break;
                }

                if (newVal > bestValue)
                {
                    bestValue = newVal;
                }
            }

            return bestValue;
        }

        private Plan BestNanoAttackPlan(AttackTarget target, ExpectedBattleResults[] exResults)
        {
            return null;
        }

        private Plan BestObliteratePlan(AttackTarget target, ExpectedBattleResults[] exResults)
        {
            return null;
        }

        private Plan BestFeintPlan(AttackTarget target, ExpectedBattleResults[] exResults)
        {
            return null;
        }

        /// <summary>
        /// Decides which turns' expected results a plan kind accepts.
        /// </summary>
        delegate bool TurnToAttackFilter(ExpectedBattleResults res);
        /// <summary>
        /// Returns the accepted turn with the best margin, the larger of the air and ground
        /// margins, or -1. A later turn must beat the current best by 10% per turn of delay,
        /// compounded: best margin 2.0 on turn 2 means turn 4 needs more than 2.42, so 2.3 loses.
        /// </summary>
        private int FindBestTurnToAttack(ExpectedBattleResults[] exResults, TurnToAttackFilter checkBest, out float bestMargin)
        {
            bestMargin = 0;
            int bestDelay = -1;

            for (int turn = 0; turn < exResults.Length; turn++)
            {
                // Is there someone there at all
                ExpectedBattleResults res = exResults[turn];
                if (res == null)
                {
                    continue;
                }

                if (!checkBest(res))
                {
                    continue;
                }

                float margin = Math.Max(res.winAirMargin, res.winGroundMargin);
                if (bestDelay == -1 || margin > (bestMargin * Math.Pow(1.1, turn - bestDelay)))
                {
                    bestDelay = turn;
                    bestMargin = margin;
                }
            }

            return bestDelay;
        }

        /// <summary>
        /// Queues transport-gathering proposals at concentration points, taken in descending order
        /// of target count; each point at a colony rates its transportable ground unit types by a
        /// third of its best target colony's value plus the unit's construction cost.
        /// </summary>
        private void GatherAssaultShips()
        {
            // We need assault ships to gather at the concentration points for when we need them
            // Make a list of all concPoints
            List<ConcentrationPoint> cPoints = new List<ConcentrationPoint>(aiPlayer.ConcPointManager.ConcPoints);

            // Sort the list in terms of the number of targets for the conc point
            cPoints.Sort((x, y) => -Comparer<int>.Default.Compare(x.Targets.Count, y.Targets.Count));

            // Put the Prioritised concetration points into the ResourceManager
            foreach (ConcentrationPoint conc in cPoints)
            {
                // Points without targets, points not at a colony, and points whose targets have no
                // colony (multiplier 0) propose nothing.
                if (conc.Targets.Count == 0)
                {
                    continue;
                }

                Colony cAt = conc.Colony;
                if (cAt != null)
                {
                    // Find the value of the best target colony
                    float multiplier = 0;
                    foreach (AttackTarget at in conc.Targets)
                    {
                        Colony atCol = Colony.GetColonyAt(at.Pos);
                        if (atCol != null)
                        {
                            float colVal = PolicyManager.ValueOfColony(atCol);
                            if (colVal > multiplier)
                            {
                                multiplier = colVal;
                            }
                        }
                    }

                    multiplier /= 3;
                    if (multiplier != 0)
                    {
                        foreach (GroundUnitType gu in cAt.GroundUnits)
                        {
                            if (gu.Transportable)
                            {
                                int transUnits = cAt.GroundUnits.GetCount(gu);
                                float transportValue = multiplier + gu.ConstructionCost;
                                ProposedGatherTransportsAction pgta = new ProposedGatherTransportsAction(gu.TransportSize, 1,
                                     transUnits, conc.Pos, transportValue);
                                pgta.SetRequiredCapability(CapabilityType.AssaultShip, 0);
                                // Candidate ships are rated as slow assault ships for this
                                // proposal.
                                pgta.Valuer =
                                    delegate(Ship s) { 
                                        return PolicyManager.GetShipPowerValue(s.Type, ShipCategory.AssaultShip, ShipSpeedCategory.Slow); };
                                AIPlayer.Current.AddProposedAction(pgta);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Queues one attacker-gathering proposal for each concentration point with a qualifying
        /// target, handing it the ships already assigned to live plans.
        /// </summary>
        private void GatherAttackers()
        {
            // Get the planned ships
            List<Ship> plannedShips = new List<Ship>();
            foreach (Plan p in planList)
            {
                if (!p.Aborted && !p.ShouldAbort())
                {
                    plannedShips.AddRange(p.AssignedShips);
                }
            }

            // We want to gather at each concentration point (and then attack a planet, dammit!)
            foreach (ConcentrationPoint cp in aiPlayer.ConcPointManager.ConcPoints)
            {
                // Start finding the values of the possible defender fleets
                float defenderValue = 0;
                float maxPlanetDefenceValue = 0;
                float colValue = 0;
                float maxValue = 0;
                foreach (AttackTarget at in cp.Targets)
                {
                    // Make sure we should attack the target
                    Colony col = Colony.GetColonyAt(at.Pos);
                    // Only colonies owned by someone else whose owner the AI should attack or is
                    // preparing to attack count.
                    if (col == null || col.ControllingPlayer == player)
                    {
                        continue;
                    }

                    // Ignore colonies we don't want to attack right now
                    if (!aiPlayer.Relations.ShouldAttack(col.ControllingPlayer) &&
                        aiPlayer.Relations.GetStance(col.ControllingPlayer) != Relationship.DiplomaticStance.PrepareToAttack)
                    {
                        continue;
                    }

                    // Defence value plus half the ground unit value, raised by 20%; the largest
                    // over the targets is passed on.
                    float newPlanetDefenceValue = PolicyManager.ColonyDefenceValue(col) +
                        PolicyManager.ColonyGroundUnitValue(col) / 2;
                    newPlanetDefenceValue *= 1.2f; // He will start building soon!

                    if (newPlanetDefenceValue > maxPlanetDefenceValue)
                    {
                        maxPlanetDefenceValue = newPlanetDefenceValue;
                    }

                    float newColVal = PolicyManager.ValueOfColony(col);
                    colValue += newColVal;
                    if (newColVal > maxValue)
                    {
                        maxValue = newColVal;
                    }
                }

                // Calculate the defender value
                defenderValue = resourceManager.TotalAirToAirStrength / 3f;

                // Average of the best and the summed colony values, then halved: targets worth 100
                // and 60 give (100 + 160) / 2 / 2 = 65; with no qualifying target it stays 0 and
                // no proposal is made.
                float val = (maxValue + colValue) / 2;
                if (val != 0)
                {
                    val /= 2;
                    ProposedGatherAttackersAction pgaa;
                    pgaa = new ProposedGatherAttackersAction(cp.Pos, val, defenderValue, maxPlanetDefenceValue, plannedShips);
                    AIPlayer.Current.AddProposedAction(pgaa);
                }
            }
        }

        /// <summary>
        /// Holds a position's needs and priority as measured when the target was created; they are
        /// not recomputed afterwards.
        /// </summary>
        [Serializable]
        public class AttackTarget
        {
            /// <summary>
            /// Uses AIPlayer.Current, so it must be built while the owning AI is the current one.
            /// Priority sums the colony value and the value of every fleet in the square that is
            /// not the AI's own and does not fight alongside it; those fleets' air-to-air values
            /// make up AirToAirNeeded.
            /// </summary>
            public AttackTarget(SPos pos)
            {
                Pos = pos;

                Colony col = Colony.GetColonyAt(pos);
                if (col != null)
                {
                    Priority += PolicyManager.ValueOfColony(col);
                    GroundAttackNeeded = PolicyManager.ColonyDefenceValue(col);
                }

                foreach (Fleet f in Fleet.InSquare(pos))
                {
                    if (AIPlayer.Current.Player != f.Player &&
                        !Game.Diplomacy.FightTogether(AIPlayer.Current.Player, f.Player))
                    {
                        AirToAirNeeded += PolicyManager.GetValueAsAirToAir(f);
                        Priority += PolicyManager.GetFleetValue(f);
                    }
                }
            }

            public SPos Pos
            {
                get;
                private set;
            }
            
            public float GroundAttackNeeded
            {
                get;
                set;
            }

            public float AirToAirNeeded
            {
                get;
                set;
            }

            public float Priority
            {
                get;
                set;
            }

            /// <summary>
            /// Turn this target was last tried by CreateNewPlans; starts at 0.
            /// </summary>
            public int LasTurnConsidered
            {
                get;
                set;
            }

            /// <summary>
            /// Invalid when outside the movement mask, when a colony's owner is not an attack
            /// target and the stance is neither PrepareToAttack nor SeekTerms, or when the square
            /// holds neither a colony nor a fleet.
            /// </summary>
            public bool StillValid(Player p)
            {
                // Is it still in my movement mask
                if (!p.MovementMask.Allowed(Pos))
                {
                    return false;
                }

                // If it's a planet then make sure I should still hate them
                Colony col = Colony.GetColonyAt(Pos);
                if (col != null)
                {
                    if (!p.AIPlayer.Relations.ShouldAttack(col.ControllingPlayer))
                    {
                        Relationship.DiplomaticStance stance = p.AIPlayer.Relations.GetStance(col.ControllingPlayer);
                        if (stance != Relationship.DiplomaticStance.PrepareToAttack && stance != Relationship.DiplomaticStance.SeekTerms)
                        {
                            return false;
                        }
                    }
                }

                // If there's nothing there
                if (col == null && Fleet.GetFleetAt(Pos) == null)
                {
                    return false;
                }

                // Otherwise wtf, it's still valid
                return true;
            }
        }
    }
}

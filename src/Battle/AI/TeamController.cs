/*
 * Runs the battle AI for one team. Deploy, called at battle start, records special ships, primes
 * the strategy, splits the unattached ships into groups of similar type, scores each group for a
 * deployment line and lays the lines out in order, then groups and places landed ground units near
 * the planet. Each Update refreshes the own and enemy "concentrations" (clusters of ships and
 * ground units), launches landing pods and special attacks, and then advances the StrategyManager
 * and GroupController. When the strategy first turns to Retreat, it also opens retreat portals and
 * sends an advisor message. UpdateForGroup and UpdateForGroundGroup choose targets by dividing a
 * target's size by its distance.
 */
#region Using Directives

using System;
using SlimDX;
using Cydato;
using Armada2526.CoreTypes;
using System.Collections.Generic;
using Armada2526.CampaignAI;
using Armada2526.Battle.UI;
using Armada2526.HelpAndAdvice;
using Math = System.Math;

#endregion

namespace Armada2526.Battle.AI {

    /// <summary />
    internal class TeamController {
        #region Members

        private Battle _battle;
        private BattleTeam _team;
        // Special ship handling
        private List<BShip> spores = new List<BShip>();
        /// <summary>
        /// Filled by NoteSpecialShips during Deploy and pruned by DoSpecialActions. A ship leaves
        /// its list when it goes out of action or when its special attack is started.
        /// </summary>
        private List<BShip> asteroids = new List<BShip>();
        private List<BShip> infectors = new List<BShip>();
        /// <summary>
        /// The asteroid whose attack is running now. Only one runs at a time, and this is reset to
        /// null once that ship is out of action, which frees the next one to launch.
        /// </summary>
        private BShip currentAsteroid;

        /// <summary />
        public enum DeploymentLines : int {
            /// <summary>
            /// DeployForOpenBattle walks these values in declared order, shifting each non-empty
            /// line from the previous one by that line's width plus 2500.
            /// </summary>
            Front = 0,
            Support,
            Assault,
            Protected,
            LeftWing,
            RightWing,
            /// <summary>
            /// Count sentinel, not a real line: it sizes the per-line arrays and bounds the loops
            /// over lines.
            /// </summary>
            Num
        }

        /// <summary />
        public TeamController(Battle b, BattleTeam bt) {
            _battle = b;
            _team = bt;

            // StrategyManager is built first because GroupController takes it in its constructor.
            StrategyManager = new StrategyManager(bt);
            GroupController = new GroupController(bt, StrategyManager);
        }

        #endregion // Members

        #region Properties

        public Battle Battle {
            get { return _battle; }
        }

        public BattleTeam Team {
            get { return _team; }
        }

        public StrategyManager StrategyManager {
            get; private set;
        }

        public GroupController GroupController
        {
            get; private set;
        }

        public bool IsRetreating {
            // True only while the StrategyManager's current strategy is exactly Retreat.
            get { return StrategyManager.CurrentStrategy == BattleStrategy.Retreat; }
        }

        #endregion // Properties

        #region Update

        /// <summary>
        /// Updates the AI for this team (only groups that are under direct control)
        /// </summary>
        public void Update(float time) {
            // Returning here also freezes concentration tracking, landing pods and special
            // attacks, not just strategy and group control.
            if (Battle.AIDisabled)
            	return;

            // UpdateForGroundGroup reads enemyGroundConcs, which stays null until this first runs
            // and initializes the concentration lists.
            UpdateConcentrations();
            HandleLandingPods();

            // Runs before StrategyManager.Update, so the FullAttack check for infectors sees the
            // strategy left by the previous update.
            DoSpecialActions();
            
            // Update StrategyManager
            BattleStrategy prevStr = StrategyManager.CurrentStrategy;
            // prevStr is captured first so the Retreat check below can tell a fresh switch from a
            // strategy that was already in place.
            StrategyManager.Update(time);

            // Portals are opened only while RetreatPortals is still null and the team has ships
            // left, so repeated updates under Retreat open them at most once per null state.
            if (StrategyManager.CurrentStrategy == BattleStrategy.Retreat
                && Team.RetreatPortals == null && Team.Ships.Count > 0)
            {
                Team.OpenRetreatPortals();
            }
            // The advisor is told only on the update where the strategy changes into Retreat. The
            // message is an enemy-retreat notice when this team is not the panel's active team,
            // and a retreat hint when it is.
            if (prevStr != StrategyManager.CurrentStrategy
                && StrategyManager.CurrentStrategy == BattleStrategy.Retreat) {
                if (Team != MainBattlePanel.Current.ActiveTeam) {
                    Advisor.EnemyRetreat(Battle, MainBattlePanel.Current.ActiveTeam.Player);
                } else {
                    Advisor.AIHintRetreat(Battle, MainBattlePanel.Current.ActiveTeam.Player);
                }
            }

            // Update GroupController
            GroupController.Update(time);
        }

        /// <summary>
        /// A lighter update path that only advances the strategy. It skips concentrations, special
        /// attacks and group control, and calls the auto-resolver's BeginRetreat once, on the
        /// switch into Retreat.
        /// </summary>
        public void UpdateAutoResolve(float time) {
            // Update StrategyManager
            BattleStrategy prevStr = StrategyManager.CurrentStrategy;
            StrategyManager.Update(time);

            if (StrategyManager.CurrentStrategy == BattleStrategy.Retreat
                && prevStr != BattleStrategy.Retreat) 
            {
                Battle.Current.AutoResolver.BeginRetreat(Team);
            }
        }

        #endregion

        #region Deploy

        /// <summary>
        /// Deploy the team for a new battle.
        /// </summary>
        public void Deploy() {
            // Must come before anything in the battle runs, because DoSpecialActions only works on
            // the lists this fills.
            NoteSpecialShips();
            
            // Initialize strategy manager
            StrategyManager.Update(0.0f);

            DeployForOpenBattle();

            // Manage ground units too
            DeployGroundUnits();
        }

        public void LandUnit(BGroundUnit gu) {
        }

        #endregion
 
        #region UpdateForGroup

        /// <summary>
        /// A lazy iterator: it yields the ships of this team's groups that have AiControl set, and
        /// it reads group membership at the moment of enumeration, not when it is called.
        /// </summary>
        public IEnumerable<BShip> ControlledShips() {
            foreach (var g in Battle.Groups) {
                if (g.Team == Team && g.AiControl) {
                    foreach (var s in g.Ships) {
                        yield return s;
                    }
                }
            }
        }

        #endregion

        #region Deployment - protected

        protected void DeployForOpenBattle() {
            // Defenders start from a fixed X of 5000, while attackers use their team's
            // DeploymentXLimit.
            Vector3 facing = new Vector3(5000, 0, 0);
            if (Team.Attacker) {
                facing.X = Team.DeploymentXLimit;
            }
            // The rotation by the team's direction is applied only to the step between lines, not
            // to the starting point.
            Matrix transR = Matrix.RotationZ((float)Team.Dir);
            // The mirrored start vector is what DeployVerticalLine receives as its facing argument
            // for every formation in every line.
            Vector3 lineStart = new Vector3(-facing.X, -facing.Y, 0);

            List<List<BShip>> groups = GroupShipsByType();

            // Place each group into different fleet elements and deployment lines
            List<List<BShip>>[] deploy = PutGroupsInLines(groups);

            // Now deploy each group
            Vector3 linePos, size;
            Vector3 pos = facing;
            for (DeploymentLines dLine = DeploymentLines.Front; dLine < DeploymentLines.Num; dLine++) {
                List<List<BShip>> dl = deploy[(int)dLine];
                // Empty lines create no groups and add no spacing.
                if (dl.Count == 0) continue;

                Group[] lineCarriers = new Group[dl.Count];
                for (int iLine = 0; iLine < dl.Count; iLine++) {
                    lineCarriers[iLine] = Battle.CreateGroup(dl[iLine], Team);
                    lineCarriers[iLine].AIData.Dline = dLine;
                    // Groups get AiControl only for AI players, so a human team's deployed groups
                    // stay under the player's control.
                    if (Team.Player.AI == true) {
                        lineCarriers[iLine].AiControl = true;
                    }
                }

                // Deploy all the celestial entities in this line
                DeployVerticalLine(lineCarriers, pos, lineStart, out linePos);

                // Move to the next line
                size = new Vector3(linePos.X + 2500f, 0, 0);
                size = Vector3.TransformNormal(size, transR);
                pos += size;
            }
        }

        /// <summary>
        /// Assigns every ship group to exactly one deployment line by scoring it for each line and
        /// taking the highest score.
        /// </summary>
        private List<List<BShip>>[] PutGroupsInLines(List<List<BShip>> shipGroups) {
            List<List<BShip>>[] lines = new List<List<BShip>>[(int)DeploymentLines.Num];
            for (int ln = 0; ln < (int)DeploymentLines.Num; ln++) {
                lines[ln] = new List<List<BShip>>();
            }

            // Sort groups, biggest groups first.
            shipGroups.Sort(delegate(List<BShip> x, List<BShip> y) {
                // Sorting by descending size means the largest groups pick lines first, so they
                // fill lineCounts before the smaller groups are scored.
                return -Comparer<int>.Default.Compare(x.Count, y.Count);
            });

            // Ship counts for each line
            int[] lineCounts = new int[(int)DeploymentLines.Num];

            foreach (List<BShip> grp in shipGroups) {                
                // A group that scores 0 or less on every line ends up in Protected. Because the
                // comparison below is strict, a tie goes to the line that comes earlier in the
                // enum.
                DeploymentLines bestLine = DeploymentLines.Protected;
                float bestVal = 0;
                // These counts are read once per group, before its line loop, so the balance
                // damping uses the totals from the groups already placed.
                float frontVal = lineCounts[(int)DeploymentLines.Front];
                float suppVal = lineCounts[(int)DeploymentLines.Support];
                for (DeploymentLines ln = DeploymentLines.Front; ln < DeploymentLines.Num; ln++) {
                    float val = 0;
                    // Only the first ship is scored. This assumes the group shares its type or
                    // cargo, as MatchForGrouping arranges.
                    ShipType tp = grp[0].ShipType;
                    var sh = grp[0];
                    switch(ln) {
                    case DeploymentLines.Front:
                        // Front doesn't give priority to specialist ships
                        val = PolicyManager.GetShipPowerValue(tp, ShipCategory.AirCombat, ShipSpeedCategory.Slow);
                        // Recalc value
                        if(frontVal > Team.Ships.Count / 3 && frontVal > suppVal) {
                            // Damping for an overfull line. With 30 ships (30/3 = 10, integer
                            // division), frontVal 12 and suppVal 4, the condition holds and the
                            // value is multiplied by 2 × (1 − 12/16) = 0.5.
                            val *= 2f * (1f - frontVal / (frontVal + suppVal));
                        }
                        // Asteroid and spore ships always deploy to the front
                        if (tp.Has(CapabilityType.Asteroid)) {
                            // float.MaxValue cannot be beaten by a later line because the
                            // comparison is strict. So a ship scored this high on Front stays in
                            // Front even if Assault would also give it MaxValue.
                            val = float.MaxValue;
                        }
                        if (tp.Has(CapabilityType.SporeAttack) && sh.CanMakeContaminationAttack) {
                            val = float.MaxValue;
                        }
                        break;
                    case DeploymentLines.Support:
                        // PsiBoost types are scored as Psychic first, contamination-capable ships
                        // as Infector, and all others as AirAttack.
                        if (tp.Has(CapabilityType.PsiBoost)) {
                            val = PolicyManager.GetShipPowerValue(tp, ShipCategory.Psychic, ShipSpeedCategory.Slow);
                        } else if (sh.CanMakeContaminationAttack) {
                            val = PolicyManager.GetShipPowerValue(tp, ShipCategory.Infector, ShipSpeedCategory.Slow);
                        } else {
                            val = PolicyManager.GetShipPowerValue(tp, ShipCategory.AirAttack, ShipSpeedCategory.Slow);
                        }
                        // Recalc value
                        if (suppVal > Team.Ships.Count / 3 && suppVal > frontVal) {
                            // The same overfull damping as for Front, with the roles of the two
                            // counts swapped.
                            val *= 2f * (1f - suppVal / (suppVal + frontVal));
                        }
                        break;
                    case DeploymentLines.LeftWing:
                    case DeploymentLines.RightWing:
                        // left/right wing doesnt have high value right now
                        val = 0;
                        break;
                    case DeploymentLines.Assault:
                        if (tp.Has(CapabilityType.AssaultShip)
                            && sh.AttachedShips.Count > 0) {
                            // Only assault ships that carry attached ships are forced here.
                            // Assault ships with nothing attached fall through to the infector
                            // check.
                            val = float.MaxValue;
                            // Assault ships only in assault line!
                        } else if (sh.CanMakeContaminationAttack == true) {
                            val = PolicyManager.GetShipPowerValue(tp, ShipCategory.Infector, ShipSpeedCategory.Slow);
                        }
                        break;
                    case DeploymentLines.Protected:
                        // Transports with no cargo unit are scored purely on transport value.
                        // Every other ship takes the highest of the category values below.
                        if (tp.TransportCapacity > 0 && sh.CargoUnit == null) {
                            val = PolicyManager.GetShipPowerValue(tp, ShipCategory.Transport, ShipSpeedCategory.Slow);
                        } else {
                            val = 0;
                            // Colony ships are important
                            if (tp.Has(CapabilityType.FoundColony))
                                val = tp.ConstructionCost;
                            // Protect carriers and standoff ships
                            float temp = PolicyManager.GetShipPowerValue(tp, ShipCategory.Carrier, ShipSpeedCategory.Slow);
                            // Each following comparison keeps the larger of the running value and
                            // the new category value, so the result is the maximum over all
                            // categories checked.
                            if (temp > val) val = temp;

                            temp = PolicyManager.GetShipPowerValue(tp, ShipCategory.StandOffAirAttack, ShipSpeedCategory.Slow);
                            if (temp > val) val = temp;

                            temp = PolicyManager.GetShipPowerValue(tp, ShipCategory.StandOffAirAttack, ShipSpeedCategory.Slow);
                            if (temp > val) val = temp;

                            // Protect base ships
                            temp = PolicyManager.GetShipPowerValue(tp, ShipCategory.BaseShip, ShipSpeedCategory.Slow);
                            if (temp > val) val = temp;

                            // Protect scanners
                            temp = PolicyManager.GetShipPowerValue(tp, ShipCategory.ScanShip, ShipSpeedCategory.Slow);
                            if (temp > val) val = temp;

                            // Protect asteroid attacker
                            temp = PolicyManager.GetShipPowerValue(tp, ShipCategory.AsteroidAttack, ShipSpeedCategory.Slow);
                            if (temp > val) val = temp;

                            // Protect jammers
                            temp = PolicyManager.GetShipPowerValue(tp, ShipCategory.Jamming, ShipSpeedCategory.Slow);
                            if (temp > val) val = temp;
                                                        
                            // Ships whose type has ContaminationAttack but that cannot make the
                            // attack right now are still valued as infectors worth protecting.
                            if (tp.Has(CapabilityType.ContaminationAttack) && ! sh.CanMakeContaminationAttack) {
                                temp = PolicyManager.GetShipPowerValue(tp, ShipCategory.Infector, ShipSpeedCategory.Slow);
                                if (temp > val) val = temp;
                            }
                        }
                        break;
                    }
                    if (val > bestVal) {
                        bestVal = val;
                        bestLine = ln;
                    }
                }
                lines[(int)bestLine].Add(grp);
                // lineCounts tracks ships, not groups, which is what the Front/Support damping
                // compares against Team.Ships.Count.
                lineCounts[(int)bestLine] += grp.Count;
            }

            return lines;
        }

        /// <summary>
        /// Try to make groups that are around 5-10 ships each.
        /// </summary>
        /// <returns>List of ships that are put into groups.</returns>
        private List<List<BShip>> GroupShipsByType() {
            // Only unattached ships are grouped. Attached ships never appear in deployment groups.
            List<BShip> notattached = new List<BShip>();
            // Collect the ships that are not attached to another ship
            foreach (BShip sh in Team.Ships) {
                if (sh.Attached == false) notattached.Add(sh);
            }
            // MatchForGrouping is passed as the matching test that decides which ships share a
            // group.
            var shipGroups = Cydato.Utils.Group<BShip>(notattached, MatchForGrouping);

            // Lets try to group so that smaller groups are dissolved into bigger groups
            // group size:    5            6            7            8            9            9+ ships 
            int avgGroupSize  = notattached.Count <= 29 ? notattached.Count / 5 : (
                                notattached.Count <= 41 ? notattached.Count / 6 : (
                                notattached.Count <= 55 ? notattached.Count / 7 : (
                                notattached.Count <= 71 ? notattached.Count / 8 : (
                                notattached.Count <= 89 ? notattached.Count / 9 : 10 ))));
            // avgGroupSize is the ship count divided by a per-band divisor, so it behaves like a
            // target number of groups. For example, 35 ships gives 35/6 = 5, and 100 or more ships
            // gives the cap of 10.
            bool loopAgain = true;
            List<List<BShip>> toDissolve;
            while(loopAgain) {
                // Re-sorted on each pass so that newly split halves are ordered with the rest.
                shipGroups.Sort((List<BShip> x, List<BShip> y) => {
                  return -Comparer<int>.Default.Compare(x.Count, y.Count);
                });
                toDissolve = new List<List<BShip>>();
                foreach (var x in shipGroups) {
                    // Groups of more than 12 ships are always split. Groups of 5 to 12 are split
                    // only while the group count, plus twice the number of groups already marked,
                    // stays under the target. Groups of 4 or fewer are never split.
                    if (x.Count > 12)
                        toDissolve.Add(x);
                    else if (x.Count > 4 && shipGroups.Count + toDissolve.Count * 2 < avgGroupSize)
                        toDissolve.Add(x);
                }
                foreach (var x in toDissolve) {
                    var y = new List<BShip>();
                    // Moves ships from the front of x into y until x has at most one more ship
                    // than y. For example, 13 ships become 7 and 6, and 5 ships become 3 and 2.
                    while (x.Count > y.Count + 1) {
                        y.Add(x[0]); x.Remove(x[0]);
                    }
                    shipGroups.Add(y);
                }
                // Repeats until a pass marks nothing. Each split shrinks the groups and raises the
                // group count, so both split conditions eventually fail.
                loopAgain = toDissolve.Count > 0 ? true : false;
            }
            return shipGroups;
        }

        #region Grouping functions

        /// <summary />
        private bool MatchForGrouping(BShip x, BShip y) {
            // Ships of different players never group, which is checked before any other rule.
            if (x.Player != y.Player) return false; // never group with another player's unit

            // transport squadrons
            if (x.Cargo != null && x.Cargo.CargoType == Armada2526.CoreTypes.CargoItem.ItemType.GroundUnit && x.Type.Has(CapabilityType.AssaultShip) &&
                y.Cargo != null && y.Cargo.CargoType == Armada2526.CoreTypes.CargoItem.ItemType.GroundUnit && y.Type.Has(CapabilityType.AssaultShip)) {
                // Two assault ships that both carry ground units group only when their
                // Cargo.GroundUnit values are equal, whatever their ship types. If only one of the
                // pair carries such cargo, the type rules below decide.
                if (x.Cargo.GroundUnit == y.Cargo.GroundUnit) return true;
                else return false;
            }

            // same ship
            if (x.Type == y.Type) return true;
            // aka ships
            if (x.Type.ReplacedBy == y.Type) return true;
            // Replacement is matched one step in either direction only. A chain of two
            // replacements is not matched directly here.
            if (y.Type.ReplacedBy == x.Type) return true;

            return false;
        }

        #endregion

        /// <summary>
        /// Deploys the given group vertically.
        /// </summary>
        /// <param name="groups">List of groups in the vertical line</param>
        /// <param name="linePos"> Position of the line</param>
        /// <param name="facing"> Vector towards the enemy</param>
        protected void DeployVerticalLine(Group[] groups, Vector3 linePos, Vector3 facing, out Vector3 lineSize) {
            // Stacks the groups of one deployment line along Y. It adds formation rows until the
            // line's top edge is inside the battle bounds, then deploys each group and reports the
            // line's extent.
            float yPos;
            var grpVertSpacing = 1500f;
            float lineHeight;

            // Add lines until a line fits into battlespace
            foreach(Group grp in groups) {
                // If a group has many ships, put them into two lines
                if (grp.Ships.Count > 8)
                    grp.Formation.NumLines = 2;
            }            
            // Height is the sum of the formation heights plus 1500 per gap. Three groups 2000 tall
            // give 6000 + 3000 = 9000, and yPos = −(4500 + linePos.Y). Only that starting edge
            // point is tested against the bounds. On failure, every group gains a row and the line
            // is measured again.
            while(true) {
                lineHeight = 0;
                foreach (Group grp in groups) {
                    lineHeight += grp.Formation.CalculateSize().Y;
                }
                lineHeight += ((groups.Length - 1) * grpVertSpacing);
                yPos = -(lineHeight / 2f + linePos.Y);
                if (Battle.InBounds(new Vector3(linePos.X, yPos, linePos.Z))) {
                    break;
                } else {
                    foreach(Group grp in groups) {
                        grp.Formation.NumLines += 1;
                    }
                }
            }

            // Then place units so that each group is centered in the line's y placement
            float xSize = 0;
            float zSize = 0;
            // Each group is deployed at the current yPos, and then yPos moves past that group's
            // height plus the 1500 gap, so groups follow one another without overlapping.
            foreach (Group g in groups) {
                Vector3 pos = new Vector3(linePos.X, yPos, linePos.Z);
                g.Formation.Deploy(pos, facing);

                Vector3 size = g.Formation.CalculateSize();
                yPos += grpVertSpacing; // little space
                yPos += size.Y;

                if (size.X > xSize)
                    xSize = size.X;
                if (size.Z > zSize)
                    zSize = size.Z;
            }
            // Width and depth are the largest of any group, and height is the total computed
            // above. The caller uses X to space the next line.
            lineSize = new Vector3(xSize, lineHeight, zSize);
        }

        /// <summary>
        /// Splits ships into evenly sized groups with a fresh formation of the given type each.
        /// With 23 ships and 10 requested, numGrp is 2 and the per-group size is 23/2 rounded up,
        /// 12, so the groups get 12 and 11.
        /// </summary>
        protected Group[] SplitShipsIntoGroups(IEnumerable<BShip> ships, int shipsPerGroup, Type formation) {
            LinkedList<BShip> sh = new LinkedList<BShip>();
            // AddFirst reverses the input order, so groups are filled from the last ship
            // enumerated.
            foreach (BShip s in ships) { sh.AddFirst(s); }

            int numGrp = sh.Count / shipsPerGroup;
            if (numGrp == 0) numGrp = 1;

            shipsPerGroup = Cydato.Utils.DivideRoundingUp(sh.Count, numGrp);
            // Drops trailing groups that would get no ships once the per-group size has been
            // rounded up.
            while (shipsPerGroup * (numGrp - 1) >= sh.Count) {
                numGrp--;
            }

            Group[] grps = new Group[numGrp];
            for(int i = 0; i < numGrp; i++) {
                List<BShip> grpShips = new List<BShip>(shipsPerGroup);
                var node = sh.First;
                while(node != null && grpShips.Count < shipsPerGroup) {
                    grpShips.Add(node.Value);
                    // The current node is kept aside and removed only after advancing, so the walk
                    // can continue on the shrinking list.
                    var nexT = node;
                    node = node.Next;
                    sh.Remove(nexT);
                }

                // Each group gets its own Formation instance created from the given type.
                Formation f = Formation.Create(formation);
                grps[i] = Battle.CreateGroup(grpShips, Team);
                grps[i].SetNewFormation(f);
                if (Team.Player.AI == true) {
                    grps[i].AiControl = true;
                }
            }

            return grps;
        }

        #endregion

        #region Ground unit deployment - protected

        protected void DeployGroundUnits() {
            // Nothing is grouped or placed when the team has no landed ground units.
            if (Team.LandedGroundUnits.Count == 0) return;

            LinkedList<BGroundUnit> land = new LinkedList<BGroundUnit>(Team.LandedGroundUnits);
           
            // The same even-split scheme as SplitShipsIntoGroups, aiming for about 10 units per
            // group. For example, 25 units give 2 groups of at most 13, that is 13 and 12.
            int ppg = 10;
            int numGrp = land.Count / ppg;
            if (numGrp == 0) numGrp = 1;

            ppg = Cydato.Utils.DivideRoundingUp(land.Count, numGrp);
            while (ppg * (numGrp - 1) >= land.Count) {
                numGrp--;
            }

            GroundGroup[] grps = new GroundGroup[numGrp];
            for (int i = 0; i < numGrp; i++) {
                List<BGroundUnit> grpUnits = new List<BGroundUnit>(ppg);
                var node = land.First;
                while (node != null && grpUnits.Count < ppg) {
                    grpUnits.Add(node.Value);
                    var nexT = node;
                    node = node.Next;
                    land.Remove(nexT);
                }

                grps[i] = Battle.CreateGroup(grpUnits, Team);
                if (Team.Player.AI == true) {
                    grps[i].AiControl = true;
                }
            }

            DeployGroundGroups(grps);
        }

        private void DeployGroundGroups(GroundGroup[] groups) {
            int numGrp = groups.Length;

            Vector3 pos;
            // Attackers start 5333.3335 to the negative X side of the mirrored planet origin, and
            // defenders 4000 to the positive side.
            if (Team.Attacker == true) {
                // To the left
                pos = new Vector3(-Armada2526.Battle.Graphix.PlanetRenderer.Origin.X - 
                                  5333.3335f, 0, 0);
            } else {
                // To the right
                pos = new Vector3(-Armada2526.Battle.Graphix.PlanetRenderer.Origin.X + 
                                  4000f, 0, 0);
            }
            pos = Armada2526.Battle.Graphix.PlanetRenderer.GetNearestPoint(pos);
            // The row count is the integer square root of the group count, at least 1. Groups are
            // dealt round-robin, so 5 groups give 2 rows holding groups 0, 2, 4 and 1, 3.
            int numLines = (int)Math.Sqrt(numGrp); // guess 
            if (numLines == 0)
                numLines = 1;
            List<GroundGroup>[] lines = new List<GroundGroup>[numLines];
            for (int l = 0; l < numLines; l++) {
                lines[l] = new List<GroundGroup>();
            }
            // Sort by distributing round-robin style
            int curLine = 0;
            foreach (GroundGroup g in groups) {
                lines[curLine].Add(g);
                curLine = (curLine + 1) % numLines;
            }

            // Then place units
            float xPos = 0;
            // Two passes per row. The first deploys every group at the row's X only to measure its
            // bounding box. The second removes each group from the grid and redeploys it, stacked
            // along Y with 700 gaps and centred on the start point. The next row moves by the
            // widest group plus 700.
            foreach (List<GroundGroup> ls in lines) { // each line
                float spacing = 700f;
                float xSize = 0;
                float[] ySize = new float[ls.Count];
                int g = 0;
                float yTotalSize = 0;
                foreach (GroundGroup grp in ls) {
                    Vector3 deployPos = pos;
                    deployPos.X += xPos;
                    deployPos = Armada2526.Battle.Graphix.PlanetRenderer.GetNearestPoint(deployPos);
                    // Each group faces from its snapped position toward PlanetRenderer.ZMinusPole.
                    Vector3 facing = Armada2526.Battle.Graphix.PlanetRenderer.ZMinusPole - deployPos;
                    grp.DeployTo(deployPos, facing);
                    Vector3 min, max;
                    grp.GetBoundingBox(out min, out max);
                    float thisXsize = max.X - min.X;
                    if (thisXsize > xSize) xSize = thisXsize;
                    float thisYsize = max.Y - min.Y;
                    ySize[g] = thisYsize;
                    yTotalSize += thisYsize;
                    ++g;
                }
                yTotalSize += spacing * (ls.Count - 1);
                float yPos = -yTotalSize / 2;
                for (g = 0; g < ls.Count; ++g) {
                    GroundGroup grp = ls[g];
                    Vector3 deployPos = pos;
                    deployPos.X += xPos;
                    deployPos.Y += yPos;
                    deployPos = Armada2526.Battle.Graphix.PlanetRenderer.GetNearestPoint(deployPos);
                    Vector3 facing = Armada2526.Battle.Graphix.PlanetRenderer.ZMinusPole - deployPos;
                    grp.RemoveFromGrid();
                    grp.DeployTo(deployPos, facing);
                    yPos += ySize[g] + spacing;
                }
                xPos += xSize + 700f;
            }
        }

        #endregion

        #region UpdateForGroup - protected

        /// <summary>
        /// Called per group. Retreat overrides targeting, and otherwise it picks either a defence
        /// cluster or an enemy group, never both.
        /// </summary>
        protected void UpdateForGroup(Group g) {
            // Retreat orders take priority
            if (StrategyManager.CurrentStrategy == BattleStrategy.Retreat) {
                // Retreat if not already retreating
                if (g.IsRetreating)
                    return;

                // Make sure there is a place to retreat to first
                if (Team.RetreatPortals == null) {
                	Team.OpenRetreatPortals();
                }

                // Else retreat now
                g.Retreat();
                return;
            }
            
            // Find nearest enemy in Group to attack
            Group nearestEnemy = null;
            float bestPriority = 0;
            float thisPriority;
            foreach (Group eg in Battle.Groups) {
                if (eg.Team != Team) {
                    // The score is ship count divided by distance between formation centres. For
                    // example, 4 ships at 1000 score 0.004 and beat 10 ships at 5000, which score
                    // 0.002.
                    thisPriority = eg.Ships.Count;
                    Vector3 groupVec = g.Formation.Center - eg.Formation.Center;
                    float groupDist = groupVec.Length();
                    thisPriority /= groupDist;
                    if (thisPriority > bestPriority) {
                        bestPriority = thisPriority;
                        nearestEnemy = eg;
                    }
                }
            }

            DefenceCluster nearestCluster = null;
            // Only attackers consider defence clusters. Clusters compete against the best enemy
            // group's score, so a cluster is chosen only if it scores higher.
            if (Team.Attacker) {
                foreach (DefenceCluster c in Battle.Clusters) {
                    if (c.Items.Count == 0) continue;
                    thisPriority = c.Items.Count;
                    float clusterDist = (g.Formation.Center - c.GetNearestTo(g.Formation.Center).Pos3).Length();
                    thisPriority /= clusterDist;
                    if (thisPriority > bestPriority) {
                        bestPriority = thisPriority;
                        nearestCluster = c;
                    }
                }
            }
            
            // Prioritize clusters (bigger priority for bigger clusters and for inroads)
            if (nearestCluster != null) {
                // The other target field is cleared so the group has a single target. If no enemy
                // group scores above 0, GroupToAttack ends up null.
                g.ClusterToAttack = nearestCluster;
                g.GroupToAttack = null;
            } else {
                g.GroupToAttack = nearestEnemy;
                g.ClusterToAttack = null;
            }
        }

        protected void UpdateForGroundGroup(GroundGroup g) {
            var GroupPos = GroundGroup.CalcCenter(g.Units);
            // Both scorers capture GroupPos. Empty clusters and concentrations score
            // float.MinValue so that any non-empty one beats them.
            var FindClusterMeth = new AIUtils.PriorityDelegate<DefenceCluster>(dc => {
                if (dc.Items.Count == 0) return float.MinValue;
                float thisPriority = dc.Items.Count;
                thisPriority /= (GroupPos - dc.GetNearestTo(GroupPos).Pos3).Length();
                return thisPriority;
            });
            var FindConcentMeth = new AIUtils.PriorityDelegate<Concentration>(c => {
                if (c.Count == 0) return float.MinValue;
                float thisPriority = c.Count;
                // Distance is taken to the concentration's edge and clamped to at least 1. A group
                // at or inside the edge therefore scores the full count instead of dividing by a
                // tiny or negative number.
                float dist = (GroupPos - c.Center).Length() - c.Radius;
                if (dist <= 1f) { dist = 1f; }
                thisPriority /= dist;
                return thisPriority;
            });
            // Landing units don't have time to attack
            if (g.LandingUnits != null && g.LandingUnits.Count > 0) return;

            // Prioritize clusters (bigger priority for bigger clusters)
            DefenceCluster nearestCluster = null;
            // As with ship groups, only attackers look at defence clusters.
            if (Team.Attacker) {
                nearestCluster = AIUtils.FindBestMax(Battle.Clusters, FindClusterMeth);
            }
            if (nearestCluster != null) {
                g.ClusterToAttack = nearestCluster;
            } else { // or try to find a concentration instead
                // for ground units, find a concentration to attack
                Concentration c = null;
                // enemyGroundConcs is filled by UpdateConcentrations, which Update runs first.
                // Unlike UpdateForGroup, neither branch here clears the other target field, and no
                // assignment happens when nothing is found.
                c = AIUtils.FindBestMax(enemyGroundConcs, FindConcentMeth);
                if (c != null) {
                    g.ConcentrationToAttack = c;
                }
            }
        }

        #endregion

        #region Landing and ground units
        
        private void HandleLandingPods() {
            // Skipped when no ground units ride in ships, and until TimeElapsed reaches 10.
            if (Team.GroundUnitsInShips.Count == 0) {
                return;
            }
            // Have to wait till combat starts!
            if (Battle.TimeElapsed < 10) { return; }
            List<BShip> LandingShips = new List<BShip>();
            List<Group> LandingGroups = new List<Group>();
            bool HasCargoUnit = false;
            foreach (BShip sh in this.ControlledShips()) {
                // Only AI-controlled ships count, and only those with at least one attached ship
                // carrying a cargo unit.
                HasCargoUnit = sh.AttachedShips.Exists(x => x.CargoUnit != null);
                if (HasCargoUnit) {
                    LandingShips.Add(sh);
                    if (!LandingGroups.Contains(sh.Group)) {
                        LandingGroups.Add(sh.Group);
                    }
                }
            }
            if (LandingShips.Count > 0) {
                foreach (Group g in LandingGroups) {
                    // Each group gets one fresh tag shared by all of its landing ships, so the
                    // pods launched from one group carry the same tag.
                    int TempTag = GroundGroup.GetNextLandingGroupTag();
                    foreach (BShip sh in LandingShips) {
                        if (sh.Group == g) {
                            sh.LaunchLandingPods(TempTag);
                        }
                    }
                }
            }
        }
                
        #endregion
        #region Concentrations

        /// <summary>
        /// The radii are used both when concentrations are first built and on every later add or
        /// update, for ships and ground units respectively.
        /// </summary>
        private const float ShipConcRadius = 1000;
        private const float GroundConcRadius = 700;

        private List<Concentration> enemyShipConcs;
        private List<Concentration> ownShipConcs;

        private List<Concentration> enemyGroundConcs;
        private List<Concentration> ownGroundConcs;

        /// <summary>
        /// Counts UpdateConcentrations calls after initialization. Bit 0 picks attacker or defender
        /// turns, and bits 1 and 2 pick which of the four heavy updates runs.
        /// </summary>
        private int concUpdate;

        private List<MilitaryObject> enemyNoConcShips;
        private List<MilitaryObject> ownNoConcShips;

        private List<MilitaryObject> enemyNoConcGround;
        private List<MilitaryObject> ownNoConcGround;

        private void UpdateConcentrations() {
            if (enemyShipConcs == null) {
                InitializeConcentrations();
            } else {
                UpdateConcentrationsSimple();

                // Concentrations emptied by the simple pass are dropped every update.
                ownShipConcs.RemoveAll(x => x.Count == 0);
                enemyShipConcs.RemoveAll(x => x.Count == 0);
                ownGroundConcs.RemoveAll(x => x.Count == 0);
                enemyGroundConcs.RemoveAll(x => x.Count == 0);

                // An attacking team works only on odd counts and a defender only on even ones. For
                // an attacker, counts 1, 3, 5 and 7 give (count>>1)%4 = 0, 1, 2, 3, so each
                // operation recurs every 8 counts.
                if (Team.Attacker == ((concUpdate & 0x01) == 1)) {
                // We have 4 basic operations: Ship/Ground, Enemy/Own, and we do one operation
                    switch ((concUpdate >> 1) % 4) {
                    case 0: UpdateShipConcentrations(true); break;
                    case 1: UpdateShipConcentrations(false); break;
                    case 2: UpdateGroundConcentrations(true); break;
                    case 3: UpdateGroundConcentrations(false); break;
                    }
                }

                concUpdate++;
            }
        }

        /// <summary>
        /// The cheap per-update pass. It drops out-of-action members and moves ships that became
        /// attached out of their concentrations and into the no-concentration lists.
        /// </summary>
        private void UpdateConcentrationsSimple() {
            // Take care of attached ships
            List<MilitaryObject> toRemove = new List<MilitaryObject>();

            // Remove dead objects from concentrations
            // Attached ships are added to the noconc list
            foreach (Concentration c in enemyShipConcs) {
                // Removals are collected first and applied after the loop, so Members is not
                // changed while it is being enumerated.
                toRemove.Clear();
                foreach (MilitaryObject obj in c.Members) {
                    if (obj.OutOfAction == true) {
                        toRemove.Add(obj);
                    } else if (((BShip)obj).Attached == true) {
                        toRemove.Add(obj);
                        enemyNoConcShips.Add(obj);
                    }
                }
                foreach (MilitaryObject obj in toRemove) {
                    c.Remove(obj);
                }
            }
            foreach (Concentration c in ownShipConcs) {
                toRemove.Clear();
                foreach (MilitaryObject obj in c.Members) {
                    if (obj.OutOfAction == true) {
                        toRemove.Add(obj);
                    } else if (((BShip)obj).Attached == true) {
                        toRemove.Add(obj);
                        ownNoConcShips.Add(obj);
                    }
                }
                foreach (MilitaryObject obj in toRemove) {
                    c.Remove(obj);
                }
            }

            // Ground concentrations only lose out-of-action units here. Units are never moved back
            // to the no-concentration lists.
            foreach (Concentration c in enemyGroundConcs) {
                // Nothing special here now, because all ground objects
                // are always landed
                c.RemoveAll(x => x.OutOfAction == true);
            }
            foreach (Concentration c in ownGroundConcs) {
                c.RemoveAll(x => x.OutOfAction == true);
            }
        }

        /// <summary>
        /// Moves ships that are no longer attached from the no-concentration list into
        /// concentrations, then re-evaluates those concentrations.
        /// </summary>
        private void UpdateShipConcentrations(bool own) {
            List<MilitaryObject> Objs = own ? ownNoConcShips : enemyNoConcShips;
            
            Objs.RemoveAll(x => x.OutOfAction == true);
            List<MilitaryObject> toRemove = new List<MilitaryObject>();
            foreach (MilitaryObject obj in Objs) {
                if (((BShip)obj).Attached == false) {
                    // toRemove collects the detached ships. They leave the no-concentration list
                    // and are the ones handed to AddToConcentrations below.
                    toRemove.Add(obj);
                }
            }
            foreach (MilitaryObject obj in toRemove) {
                Objs.Remove(obj);
            }

            if (own) {
                // AddToConcentrations returns the list that is stored back, so the field is
                // replaced rather than only added to.
                ownShipConcs = Concentration.AddToConcentrations(ownShipConcs, toRemove, ShipConcRadius);
                Concentration.Update(ownShipConcs, ShipConcRadius);
            } else {
                enemyShipConcs = Concentration.AddToConcentrations(enemyShipConcs, toRemove, ShipConcRadius);
                Concentration.Update(enemyShipConcs, ShipConcRadius);
            }
        }

        /// <summary>
        /// The ground version: units that have landed are moved from the no-concentration list into
        /// ground concentrations.
        /// </summary>
        private void UpdateGroundConcentrations(bool own) {
            List<MilitaryObject> Objs = own ? ownNoConcGround : enemyNoConcGround;

            Objs.RemoveAll(x => x.OutOfAction == true);
            List<MilitaryObject> toRemove = new List<MilitaryObject>();
            foreach (MilitaryObject obj in Objs) {
                if (((BGroundUnit)obj).Landed) {
                    toRemove.Add(obj);
                }
            }
            foreach (MilitaryObject obj in toRemove) {
                Objs.Remove(obj);
            }

            if (own) {
                ownGroundConcs = Concentration.AddToConcentrations(ownGroundConcs, toRemove, GroundConcRadius);
                Concentration.Update(ownGroundConcs, GroundConcRadius);
            } else {
                enemyGroundConcs = Concentration.AddToConcentrations(enemyGroundConcs, toRemove, GroundConcRadius);
                Concentration.Update(enemyGroundConcs, GroundConcRadius);
            }
        }

        /// <summary>
        /// Runs on the first UpdateConcentrations. Attached ships and ground units not yet landed
        /// wait in no-concentration lists, and everything else is clustered with
        /// MakeConcentrations.
        /// </summary>
        private void InitializeConcentrations() {
            // Generate a no-concentration list for ships and ground units
            // enemy   own
            // ship    ship
            // ground  ground

            enemyNoConcShips = new List<MilitaryObject>();
            ownNoConcShips = new List<MilitaryObject>();
            enemyNoConcGround = new List<MilitaryObject>();
            ownNoConcGround = new List<MilitaryObject>();

            List<MilitaryObject> enemyShips = new List<MilitaryObject>();
            List<MilitaryObject> ownShips = new List<MilitaryObject>();
            List<MilitaryObject> enemyGround = new List<MilitaryObject>();
            List<MilitaryObject> ownGround = new List<MilitaryObject>();

            // Separate ships
            foreach (BShip sh in Battle.Ships) {
                // Note: not equal because we use ReferenceEquals in comparison!
                if (Battle.Teams[sh.Team] == Team) {
                    if (sh.Attached) {
                        ownNoConcShips.Add(sh);
                    } else {
                        ownShips.Add(sh);
                    }
                } else {
                    if (sh.Attached) {
                        enemyNoConcShips.Add(sh);
                    } else {
                        enemyShips.Add(sh);
                    }
                }
            }

            // Separate ground units
            foreach (BGroundUnit gu in Battle.GroundUnits) {
                // The team is again compared by reference through Battle.Teams.
                if (Battle.Teams[gu.Team] == Team) {
                    if (gu.Landed == false) {
                        ownNoConcGround.Add(gu);
                    } else {
                        ownGround.Add(gu);
                    }
                } else {
                    if (gu.Landed == false) {
                        enemyNoConcGround.Add(gu);
                    } else {
                        enemyGround.Add(gu);
                    }
                }
            }

            // Generate concentration list
            ownShipConcs = Concentration.MakeConcentrations(ownShips, ShipConcRadius);
            enemyShipConcs = Concentration.MakeConcentrations(enemyShips, ShipConcRadius);

            ownGroundConcs = Concentration.MakeConcentrations(ownGround, GroundConcRadius);
            enemyGroundConcs = Concentration.MakeConcentrations(enemyGround, GroundConcRadius);
        }
#endregion //Concentrations
        #region Special Ship Handling
        /// <summary>
        /// Adds ships with special functionality to their own lists.
        /// </summary>
        private void NoteSpecialShips() {
            // A ship can be put in more than one list, for example when it has both spore and
            // contamination capabilities and can make contamination attacks.
            foreach (var ship in Team.Ships) {
                if (ship.ShipType.Has(CapabilityType.SporeAttack) && ship.CanMakeContaminationAttack)
                    spores.Add(ship);
                if (ship.ShipType.Has(CapabilityType.ContaminationAttack) && ship.CanMakeContaminationAttack)
                    infectors.Add(ship);
                if (ship.ShipType.Has(CapabilityType.Asteroid))
                    asteroids.Add(ship);
            }
        }
        /// <summary>
        /// Checks clearness of all special ship lists, then launches 
        /// special attacks and yanks ships from their own lists.
        /// </summary>
        private void DoSpecialActions() {
            // Pruning happens on every update, even when no special attack can start.
            asteroids.RemoveAll(x => x.OutOfAction);
            spores.RemoveAll(x => x.OutOfAction);
            infectors.RemoveAll(x => x.OutOfAction);
            // Special attacks are launched only by the attacking team in a fight at a colony.
            if (Team.Attacker && Battle.FightAtColony) {
                #region Asteroid Attack Handling
                // Clear up freed ships
                if (currentAsteroid != null && currentAsteroid.OutOfAction) {
                    currentAsteroid = null;
                }
                // Get new ship if necessary
                // Only deploy if no ground units and an asteroid is free
                if (currentAsteroid == null && asteroids.Count > 0 && Team.LandedGroundUnits.Count == 0) {
                    BShip ast = null;
                    // Search for controllable unit
                    foreach (var a in asteroids) {
                        // The first asteroid in an AI-controlled group is taken. Ships under
                        // player control stay in the list and are checked again on later updates.
                        if (a.Group != null && a.Group.AiControl) {
                            ast = a;
                            break;
                        }
                    }
                    if (ast != null) {
                        // Change variables, launch action and deselect
                        // (don't want to mess up formations and so on)
                        currentAsteroid = ast;
                        asteroids.Remove(ast);
                        ast.BeginAsteroidAttack();
                        // The ship is deselected in the battle panel once its attack begins.
                        MainBattlePanel.Current.UnSelect(ast);
                    }
                }
                #endregion
                #region Spore Handling
                // Don't start too early
                if (Battle.TimeElapsed > 45d) {
                    if (spores.Count > 0) {
                        List<BShip> toBeRemoved = new List<BShip>();
                        foreach (var s in spores) {
                            if (s.Group != null && s.Group.AiControl) {
                                s.BeginSporeAttack();
                                MainBattlePanel.Current.UnSelect(s);
                                toBeRemoved.Add(s);
                            }
                        }
                        foreach (var r in toBeRemoved) {
                            spores.Remove(r);
                        }
                    }
                }
                #endregion
                #region Infector Handling
                // Lets bioattack when we're already a few "rounds" into the game
                if (Battle.TimeElapsed > 90d && infectors.Count > 0 && StrategyManager.CurrentStrategy == BattleStrategy.FullAttack) {
                    List<BShip> toBeRemoved = new List<BShip>();
                    foreach (var i in infectors) {
                        if (i.Group != null && i.Group.AiControl) {
                            i.BeginBioAttack();
                            MainBattlePanel.Current.UnSelect(i);
                            toBeRemoved.Add(i);
                        }
                    }
                    foreach (var r in toBeRemoved) {
                        infectors.Remove(r);
                    }
                }
                #endregion
            }
        }
        #endregion
    }
}

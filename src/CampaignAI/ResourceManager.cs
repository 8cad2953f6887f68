/*
 * Keeps a per-turn inventory of the player's ships and of the ground units in its colonies, and
 * hands out free ships, cargo loads and unloading slots to proposed AI actions. CreateInventory
 * rebuilds the ship lists and totals on every call, and PostAllocation, run after allocation,
 * folds the mission counts into running per-turn averages. AllocateShips groups free ships that
 * the grouper treats as alike, records which actions each group could serve, and keeps the top two
 * actions for each group. It then repeatedly assigns ships, cancels actions that cannot proceed,
 * returns their ships to their groups and recalculates only the groups marked stale.
 * AllocateLoadableResources and AllocateUnloadingRights share out cargo at a source and unload
 * capacity at a target, working in descending priority order.
 */
using System;
using System.Collections.Generic;

using Cydato;

using Armada2526.Campaign;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using CargoType = Armada2526.CoreTypes.CargoItem.ItemType;

namespace Armada2526.CampaignAI {
    /// <summary>
    /// Maintains an inventory of ships, ground units etc, and allocates available ships to suitable missions/contracts
    /// </summary>
    [Serializable()]
    class ResourceManager {
        /// <summary>
        /// Owning AI player; PostAllocation reads transport and ark mission counts from its
        /// PopulationManager.
        /// </summary>
        private AIPlayer _aiPlayer;
        private Player _player;
        /// <summary>
        /// Not serialized. OnDeserialized recreates this list, because field initializers do not
        /// run when an object is deserialized.
        /// </summary>
        [NonSerialized()]
        private List<Ship> _ships = new List<Ship>();
        [NonSerialized()]
		private List<Ship> _AMships = new List<Ship>();
        /// <summary>
        /// Set to int.MaxValue at the start of CreateInventory, and left at that value when the
        /// inventory has no transports.
        /// </summary>
        private int _slowestTransport;
        /// <summary>
        /// Holds a running speed sum during CreateInventory and is then divided by the transport
        /// count. It is 4 when there are no transports.
        /// </summary>
        private float _averageTransportSpeed;
        private float _averageShipSpeed;
        /// <summary>
        /// Average construction cost, or 100 when there are no transports. _averageShipValue below
        /// uses the same default for an empty inventory.
        /// </summary>
        private float _averageTransportValue;
        private float _averageShipValue;
        /// <summary>
        /// The  total strength of the ai's ships when used in an an air to air defense.
        /// </summary>
        public float TotalAirToAirStrength { get; private set; }
        /// <summary>
        /// The  total strength of the ai's ships when used in an an air to ground attack.
        /// </summary>
        public float TotalGroundAttackStrength { get; private set; }
        /// <summary>
        /// The upkeep cost of ai's ship which can combat.
        /// </summary>
        public int WarshipUpkeep { get; private set; }
        /// <summary>
        /// Number of assault ship in ai's arsenal.
        /// </summary>
        public int NumAssaultShips { get; private set; }
        /// <summary>
        /// Number of ground units in ai's colonies.
        /// </summary>
        public int NumGroundUnits { get; private set; }
        /// <summary>
        /// Number of transportabe ground units in ai's colonies.
        /// </summary>
        public int NumTransportableGroundUnits { get; private set; }
        /// <summary>
        /// The proportions of warships types and speeds in the ai's fleets.
        /// </summary>
        [NonSerialized()]
        private float[,] existingShipPowerValues;
        /// <summary>
        /// Counts only ships that have transport capacity but lack the AssaultShip capability.
        /// </summary>
        private int _totalTransports;
        /// <summary>
        /// Number of transport ships in the ai faction.
        /// </summary>
        public int TotalTransports {
            get { return _totalTransports; }
        }
        /// <summary>
        /// Number of transport ship witrh cargo in the ai faction.
        /// </summary>
        public int TotalTransportsWithCargo { get; private set; }
        /// <summary>
        /// Number of transport ships sent on mission.
        /// </summary>
        public int TotalTransportsOnMission { get; private set; }
        /// <summary>
        /// Recent game average of TotalTransportsWithCargo. Used to to check how much transports wait loading at colonies.
        /// </summary>
        public float GameAverageTransportsWithCargo { get; private set; }
        /// <summary>
        /// Recent game average of TotalTransportsOnMision. Used to check how much transprots at mission.
        /// </summary>
        public float GameAverageTransportsOnMission { get; private set; }
        /// <summary>
        /// Number  of arks at the ai fleets.
        /// </summary>
        public int TotalArkShips;
        /// <summary>
        /// Number of arks sent on mission.
        /// </summary>
        public int TotalArkShipsOnMission { get; private set; }

        //Used by allocation methods
        [NonSerialized()]
        private List<ProposedShipAction> proposedShipActions;
        /// <summary>
        /// The list passed to AllocateShips. Positions in it are mapped to group indices through
        /// shipToGroupIndex.
        /// </summary>
        [NonSerialized()]
        private List<Ship> freeShips;
        /// <summary>
        /// One entry per ship group, holding that group's best and second-best action together with
        /// any shared actions riding on the best one.
        /// </summary>
        [NonSerialized()]
        private TopTwoProposedActions[] bestPriorityList;
        /// <summary>
        /// For each group, the actions with positive priority for the group's first ship. Only the
        /// action half of each pair is read in this class.
        /// </summary>
        [NonSerialized()]
        private List<Pair<ProposedShipAction, float>>[] shipInterests;
        /// <summary>
        /// For each group, the shareable actions interested in the group's first ship. The float is
        /// always stored as 0.
        /// </summary>
        [NonSerialized()]
        private List<Pair<ProposedShipAction, float>>[] nonExShipInterests;
        /// <summary>
        /// Ships are taken from the end of each group, so element 0 stays the ship used for every
        /// priority calculation until the group empties.
        /// </summary>
        [NonSerialized()]
        private List<List<Ship>> shipGroups;
        /// <summary>
        /// Parallel to freeShips: entry k is the group index of freeShips[k].
        /// </summary>
        [NonSerialized()]
        private int[] shipToGroupIndex;
        /// <summary>
        /// Set by DecideParameters on each AllocateShips call. When false, no shared interests are
        /// recorded, so shared assignments never arise.
        /// </summary>
        [NonSerialized()]
        private bool sharedActionsAllowed;
        /// <summary>
        /// Initialize instance with ai player p.
        /// </summary>
        /// <param name="p"></param>
		public ResourceManager(AIPlayer p) {
            // The ship lists come from their field initializers here; the remaining allocation
            // state stays null until AllocateShips runs.
            _aiPlayer = p;
            _player = p.Player;
        }

        /// <summary>
        /// Aiplayer for this resource manager.
        /// </summary>
		public AIPlayer AIPlayer {
            get { return _aiPlayer; }
        }
        /// <summary>
        /// Player for this resource manager
        /// </summary>
		public Player Player {
            get { return _player; }
        }
        /// <summary>
        /// Ships available to this resource manager.
        /// </summary>
		public List<Ship> Ships {
            // Returns the list object itself, which CreateInventory clears and refills each time.
            get { return _ships; }
        }
        /// <summary>
        /// Ships requesting to be placed under automatic control
        /// </summary>
        public List<Ship> AMShips {
            get { return _AMships; }
        }
        /// <summary>
        /// Speed of slowest transport in the inventory.
        /// </summary>
        public int SlowestTransport {
            get { return _slowestTransport; }
        }
        /// <summary>
        /// Average speed of transports in the inventory.
        /// </summary>
		public float AverageTransportSpeed {
            get { return _averageTransportSpeed; }
        }
        /// <summary>
        /// Average speed of ships in the inventory.
        /// </summary>
		public float AverageShipSpeed {
            get { return _averageShipSpeed; }
        }
        /// <summary>
        /// Average the consruction costs of transport ships in the inventory
        /// </summary>
		public float AverageTransportValue {
            get { return _averageTransportValue; }
        }
        /// <summary>
        /// Average the consruction costs of ships in the inventory
        /// </summary>
		public float AverageShipValue {
            get { return _averageShipValue; }
        }
        /// <summary>
        /// Proportions of warships in all fleets.
        /// </summary>
		public float[,] ExistingShipPowerValues {
            // Null until CreateInventory has run, including after deserialization, since the field
            // is not serialized.
            get { return existingShipPowerValues; }
        }
        /// <summary>
        /// Count ships in the fleets available to ai and records them in the inventory
        /// </summary>
		public void CreateInventory() {
            // Every total is reset before counting, so calling this twice in one turn gives the
            // same result rather than doubled counts.
            Ships.Clear();
            AMShips.Clear();
            NumAssaultShips =  0;
            TotalAirToAirStrength = 0.0f;
            TotalGroundAttackStrength = 0.0f;
            WarshipUpkeep = 0;
            _totalTransports  = TotalArkShips = 0;
            TotalTransportsOnMission = TotalArkShipsOnMission = 0;
            TotalTransportsWithCargo = 0;
            // Starts at int.MaxValue so that the first transport seen is always slower and
            // replaces it.
            _slowestTransport = int.MaxValue;
            float transportValueSum = 0.0f;
            float shipValueSum = 0.0f;
            _averageShipSpeed = 0.0f;
            _averageTransportSpeed  = 0.0f;
            foreach (Fleet f in Fleet.FleetsOf(Player)) {
                foreach (Ship s in f) {
                   // Clears the allocation flags so every ship starts the turn unallocated before
                   // any allocation pass.
                   s.AIAllocated = false;
                   s.AIUnloading = false;
                   Ships.Add(s);
				   // Ships are offered for automatic control only when the player is human and the
				   // ship has AutoControlled set.
				   if (s.AutoControlled && Player.Human) {
					   AMShips.Add(s);
				   }
				   // A ship with both transport capacity and the AssaultShip capability is counted
				   // as an assault ship below, not as a transport.
				   if (s.Type.TransportCapacity > 0  && ! s.Type.Has(CapabilityType.AssaultShip)) {
					    _totalTransports += 1;// transport ships are assault ships too, but not the way we use them
					    if (s.Type.Speed < _slowestTransport) {
						    _slowestTransport = s.Type.Speed;
					    }
					    transportValueSum += s.Type.ConstructionCost;
					    _averageTransportSpeed += s.Type.Speed;
						if (s.Cargo != null) {
							 TotalTransportsWithCargo += 1;
						}
				   }
				   // Counted independently of transports, so a ship can add to both the transport
				   // total and the ark total.
				   if (s.Type.Has(CapabilityType.FoundColony)) {
					    TotalArkShips += 1;
				   }
				   // Every ship, transports included, feeds the overall value and speed sums and
				   // the air and ground strength totals.
				   shipValueSum += s.Type.ConstructionCost;
				   _averageShipSpeed += s.Type.Speed;
				   TotalAirToAirStrength += PolicyManager.GetValueAsAirToAir(s);
				   TotalGroundAttackStrength += PolicyManager.GetValueAsGroundAttack(s);
				   if (PolicyManager.IsWarship(s)) {
					    WarshipUpkeep += s.Type.BaseUpkeep;
				   }
				   if (s.Type.Has(CapabilityType.AssaultShip)) {
					    NumAssaultShips += 1;
				   }
                }
            }
			// Example: three transports costing 120, 150 and 90 give 360 / 3 = 120. With no
			// transports, 100 is used so later ratios do not divide by zero.
			if (_totalTransports == 0) {
				 _averageTransportValue = 100.0f;
			} else {
				 _averageTransportValue = transportValueSum / _totalTransports;
			}
			if (Ships.Count == 0) {
				 _averageShipValue  = 100.0f;
			} else {
				 _averageShipValue = shipValueSum / Ships.Count;
			}
			// The speed sum built up in the loop is turned into a mean here. With no transports it
			// falls back to 4.
			if (_totalTransports == 0) {
				 _averageTransportSpeed = 4;
			} else {
				 _averageTransportSpeed = _averageTransportSpeed / _totalTransports;
			}
			if (Ships.Count == 0) {
				 _averageShipSpeed = 4;
			} else {
				 _averageShipSpeed = _averageShipSpeed / Ships.Count;
			}
			// Incremental mean over turns. At turn 5, with a previous average of 2.0 and 7 loaded
			// transports now, the result is (2.0 * 4 + 7) / 5 = 3.0.
			GameAverageTransportsWithCargo = (GameAverageTransportsWithCargo * (Game.CurrentTurn - 1) + TotalTransportsWithCargo) / Game.CurrentTurn;
            // Walks the fleets again to fill existingShipPowerValues for the current turn.
            ComputeExistingProportions();
            NumGroundUnits = 0;
            NumTransportableGroundUnits = 0;
            foreach (Colony c in Colony.ColoniesOf(Player)) {
				// Adds GetCount for each ground unit type enumerated in the colony, and counts
				// transportable types a second time into their own total.
				foreach (GroundUnitType t in c.GroundUnits) {
					NumGroundUnits += c.GroundUnits.GetCount(t);
					if (t.Transportable) {
						NumTransportableGroundUnits += c.GroundUnits.GetCount(t);
					}
				}
            }
            // Writes the freshly computed totals to the debug monitor.
            Monitor();
        }
        /// <summary>
        /// Find out how many transports out of the inventory are on mission. This method must be used after allocation.
        /// </summary>
		public void PostAllocation() {
            // Must run after allocation, because these counts come from the missions that
            // allocation created.
            TotalTransportsOnMission = AIPlayer.PopulationManager.GetTotalTransportsOnMission();
			TotalArkShipsOnMission = AIPlayer.PopulationManager.GetTotalArkShipsOnMission();
			// Uses the same incremental mean as GameAverageTransportsWithCargo, this time over the
			// transports on mission.
			GameAverageTransportsOnMission = (GameAverageTransportsOnMission * (Game.CurrentTurn - 1) + TotalTransportsOnMission) / Game.CurrentTurn;
			string _node = "Resources\\Transports";
			string info = "Total Transports\t " + TotalTransports + "\r\n" + "With Cargo\t " + TotalTransportsWithCargo + "\r\n" + "On Mission\t " + TotalTransportsOnMission + "\r\n";
			info = info +  "Game Prop with Cargo\t " + GameAverageTransportsWithCargo + "\r\n";
			info = info + "Game Prop on Mission\t " + GameAverageTransportsOnMission + "\r\n";
			info = info + "\r\n";

			info = info + "Total Arks\t " + TotalArkShips + "\r\n" + "On Mission\t " + TotalArkShipsOnMission + "\r\n";

			DebugAndTest.Monitor.AddAIInfo(_node, info);
        }

        /// <summary>
        /// Allocates available ships to proposed actions on the basis of priority.
        /// This is an expensive process for big games.
        /// </summary>
        /// <param name="psal">list of proposed acitons to be allocated</param>
        /// <param name="fsl">free ships available for allocation</param>
        public void AllocateShips(List<ProposedShipAction> psal, List<Ship> fsl) {
            // Resets the profiling counters so the figures written at the end cover only this
            // call.
            diag.InitForTurn();
            freeShips = fsl;
            proposedShipActions = psal;
            int passes = 0;
            // Clears the allocation flag on every free ship, because AllocateShipsPass sets it
            // again on each ship it assigns.
            foreach (Ship s in fsl) {
                s.AIAllocated = false;
            }
            // Order matters here: groups must exist before interests are built. DecideParameters
            // must also run before CreateInitialInterests, because it sets sharedActionsAllowed.
            CreateAllocationGroups();
            DecideParameters();
            CreateInitialInterests();
            bool orderInTransit = Player.Capabilities.HasCapability(CapabilityType.OrderInTransit);
            // One top-two record per group, each filled by a full evaluation of that group's first
            // ship.
            bestPriorityList = new TopTwoProposedActions[shipGroups.Count];
            for (int i = 0; i < bestPriorityList.Length; i++) {
                bestPriorityList[i] = new TopTwoProposedActions();
            }
            for (int i = 0; i < shipGroups.Count; i++) {
                FindBestActionsForShip(i);
				diag.NoteFullShipRecalc();
            }
            // Each pass assigns ships greedily, then cancels at most one failing action together
            // with its dependants. The loop ends once no action that has ships is unable to
            // proceed.
            while (true) {
                AllocateShipsPass();
                passes++;
                List<Ship> shipsFreed = new List<Ship>();
                List<ProposedShipAction> cancelledActions = new List<ProposedShipAction>();
                if (!FreeShipsFromUnderallocatedProposals(shipsFreed, cancelledActions)) {
                    break;
                }
                //some actions could not proceed because they did not receive enough ships.
                //Free the ships, and redo the recalcs.
                diag.currentDiagArea = Diagnostics.DiagAreas.Cancelled;
                // A freed ship goes back onto the end of its own group, so it is the next one
                // handed out there, and that group is rebuilt.
                foreach (Ship s in shipsFreed) {
                    int ind = freeShips.IndexOf(s);
                    ind = shipToGroupIndex[ind];
                    shipGroups[ind].Add(s);
                    MarkForRecalc(ind);
                }
                // Groups where a cancelled action stood second need a fresh search, since another
                // action may now take that place.
                foreach (ProposedShipAction pa in cancelledActions) {
                    RecalcPrioritiesWhereSecond(pa);
                }
                // Sharing partners of all cancelled actions are gathered without duplicates, so
                // each one is recalculated only once.
                List<ProposedShipAction> pendingSharedRecalcs = new List<ProposedShipAction>();
                foreach (ProposedShipAction pa in cancelledActions) {
                    foreach (ProposedShipAction sa in pa.SharingInterests) {
                        if (!pendingSharedRecalcs.Contains(sa)) {
                            pendingSharedRecalcs.Add(sa);
                        }
                    }
                }
                foreach (ProposedShipAction pa in pendingSharedRecalcs) {
                    diag.currentDiagArea = Diagnostics.DiagAreas.Shared;
                    RecalcPrioritiesWhereSharedInterest(pa);
                    diag.currentDiagArea = Diagnostics.DiagAreas.SharedFirst;
                    RecalcPrioritiesWhereBest(pa);
                    diag.currentDiagArea = Diagnostics.DiagAreas.SharedSecond;
                    RecalcPrioritiesWhereSecond(pa);
                }
                // Rebuilds every group marked during this cleanup before the next pass starts.
                DoPendingShipRecalcs();
            }
            DebugAndTest.Monitor.AppendAIInfo("AIPlayer", freeShips.Count + " Ships in " + shipGroups.Count + " Groups");
            diag.Monitor("AIPlayer", passes);
        }

        /// <summary>
        /// Pick the least important actions with assigned ships.
        /// If they depend on any other actions, choose an equal important one.
        /// </summary>
        private bool FreeShipsFromUnderallocatedProposals(List<Ship> shipsFreed, List<ProposedShipAction> cancelledActions) {
            // Actions with no ships, or that can proceed, map to float.MaxValue, so only failing
            // actions that hold ships compete for the minimum. A null result ends the allocation
            // loop.
            ProposedShipAction leastImportantAction = AIUtils.FindBestMin<ProposedShipAction>(proposedShipActions,
                delegate(ProposedShipAction pa) {
                    return (pa.AssignedShips.Count != 0 && !pa.CanProceed()) ? pa.Priority : float.MaxValue; });
            if (leastImportantAction == null) {
                return false;
            }
            // If a ship action depending on the chosen one holds ships, only that first dependant
            // is cancelled on this call, and the chosen action is considered again on a later
            // pass.
            foreach (ProposedAction proposal in leastImportantAction.DependedOnBy) {
                if (proposal is ProposedShipAction) {
                    ProposedShipAction psa = (ProposedShipAction)proposal;
                    if (psa.AssignedShips.Count != 0) {
                        CancelAction(psa, shipsFreed, cancelledActions);
                        return true;
                    }
                }
            }
            CancelAction(leastImportantAction, shipsFreed, cancelledActions);
            return true;
        }

        /// <summary>
        /// Cancel the action and free it's assigned ships.
        /// Prevent other sharing actions to consider these ships.
        /// </summary>
        private void CancelAction(ProposedShipAction psa, List<Ship> shipsFreed, List<ProposedShipAction> cancelledActions) {
            // Every cancelled action is recorded, even an unload action, so its second-place
            // entries can be recalculated.
            cancelledActions.Add(psa);
            // An unload action's ships are not returned to the free pool and keep their
            // AIAllocated flag; only its assignment list is cleared below.
            if (!(psa is ProposedUnloadShipsAction)) {
                shipsFreed.AddRange(psa.AssignedShips);
                foreach (Ship s in psa.AssignedShips) {
                    s.AIAllocated = false;
                    // Removes each freed ship from any sharing action that took it on together
                    // with this one, so those actions stop counting it.
                    foreach (ProposedShipAction sa in psa.SharingInterests) {
                        if (sa.SharedShips.Contains(s)) {
                            sa.RemoveSharedShip(s, psa);
                        }
                    }
                }
            }
            psa.AssignedShips.Clear();
            psa.Cancel();
            // Cancellation cascades to dependent ship actions whose priority is nonzero, adding
            // their ships and themselves to the same output lists.
            foreach (ProposedAction pa in psa.DependedOnBy) {
                ProposedShipAction dependedAction = pa as ProposedShipAction;
                if (dependedAction != null && dependedAction.Priority !=0) {
                    CancelAction(dependedAction, shipsFreed, cancelledActions);
                }
            }
        }

        /// <summary>
        /// Assigns ship for proposed actions on the basis of priority.
        /// </summary>
        private void AllocateShipsPass() {
            bool orderInTransit = Player.Capabilities.HasCapability(CapabilityType.OrderInTransit);
            while (true) {
                // Picks the group index chosen by TopTwoProposedActions.BiggestDifference; -1
                // means no group can take part any more.
                int bestIndex = TopTwoProposedActions.BiggestDifference(bestPriorityList);
                if (bestIndex == -1) {
                    //no more ships available
                    return;
                }
                // A best priority of 0 means the chosen group has no useful action left, which
                // ends the pass.
                if (bestPriorityList[bestIndex].bestPriority  == 0) {
                    //no more suitable actions
                    return;
                }
                // Takes the last ship, so element 0, the ship used for this group's calculations,
                // stays in place as long as the group has other ships.
                Ship s = shipGroups[bestIndex][shipGroups[bestIndex].Count - 1];
                shipGroups[bestIndex].Remove(s);
                ProposedShipAction psa = (ProposedShipAction)bestPriorityList[bestIndex].bestAction;
                List<ProposedShipAction> sharedPA = bestPriorityList[bestIndex].sharedInterests;
                // AssignShip reports whether the action's state changed. Only then are other
                // groups' cached priorities recalculated; otherwise they are kept as they are.
                bool actionStatusChanged = psa.AssignShip(s);
                // The same ship is also credited to each shared action that was riding on the best
                // action for this group.
                if (sharedPA != null) {
                    foreach (ProposedShipAction pa in sharedPA) {
                        pa.AssignSharedShip(s, psa);
                    }
                }
                s.AIAllocated = true;
                // An emptied group has its record cleared, so it no longer offers a candidate.
                if (shipGroups[bestIndex].Count == 0) {
                    bestPriorityList[bestIndex].Clear();
                }
                if (actionStatusChanged) {
                    diag.currentDiagArea = Diagnostics.DiagAreas.First;
                    RecalcPrioritiesWhereBest(psa);
                    diag.currentDiagArea = Diagnostics.DiagAreas.Second;
                    RecalcPrioritiesWhereSecond(psa);
                    if (sharedPA != null) {
                        //shares may have been closed
                        foreach (ProposedShipAction pa in sharedPA) {
                            // A shared action is recalculated only when it reports that the shared
                            // assignment changed it.
                            if (pa.RecalcPrioritiesAfterSharedAssignment(s)) {
                                diag.currentDiagArea = Diagnostics.DiagAreas.Shared;
                                RecalcPrioritiesWhereSharedInterest(pa);
                                diag.currentDiagArea = Diagnostics.DiagAreas.SharedFirst;
                                RecalcPrioritiesWhereBest(pa);
                                diag.currentDiagArea = Diagnostics.DiagAreas.SharedSecond;
                                RecalcPrioritiesWhereSecond(pa);
                            }
                        }
                    }
                    DoPendingShipRecalcs();
                }
            }
        }

        /// <summary>
        /// Static, so all instances share it. Its counters are reset at the start of each
        /// AllocateShips call.
        /// </summary>
        private static Diagnostics diag = new Diagnostics();

		/// <summary>
		/// Some diagnstics used during profiling the code
		/// </summary>
		private class Diagnostics {

			/// <summary>
			/// Num is not an area itself; it gives the count used to size the per-area arrays.
			/// </summary>
			public enum DiagAreas { First, Second, Shared, SharedFirst, SharedSecond, Init, Cancelled, Num };

            public void InitForTurn() {
                currentDiagArea = DiagAreas.Init;
				for (int i = 0; i < (int)DiagAreas.Num; i++) {
					fullShipRecalcsByArea[i] = shipActionCalcsByArea[i] = 0;
				}
                numFullShipRecalcs = numShipActionCalcs = 0;
            }
            private int[] fullShipRecalcsByArea = new int[(int)DiagAreas.Num];
            private int[] shipActionCalcsByArea = new int[(int)DiagAreas.Num];
            private int numFullShipRecalcs;
            private int numShipActionCalcs;

			public DiagAreas currentDiagArea { get; set; }

			/// <summary>
			/// Each count goes to whichever area the allocator set in currentDiagArea just before
			/// the call.
			/// </summary>
			public void NoteFullShipRecalc() {
				numFullShipRecalcs++;
				fullShipRecalcsByArea[(int)currentDiagArea] += 1;
			}

			public void NoteShipActionCalc() {
				numShipActionCalcs++;
				shipActionCalcsByArea[(int)currentDiagArea] += 1;
			}
			/// <summary>
			/// Writes the pass count, the overall totals, and then one line per area.
			/// </summary>
			public void Monitor(string node, int passes) {
                DebugAndTest.Monitor.AppendAIInfo(node, "");
                DebugAndTest.Monitor.AppendAIInfo(node, "Ship Allocation Passes      " + passes);
                DebugAndTest.Monitor.AppendAIInfo(node, "Ship vs Full List Calcs     " + numFullShipRecalcs);
                DebugAndTest.Monitor.AppendAIInfo(node, "Ship Action Calcs     " + numShipActionCalcs);
                DebugAndTest.Monitor.AppendAIInfo(node, "");

                for (int i = 0; i < (int)DiagAreas.Num; i++) {
                    string s = ((DiagAreas)i).ToString() + " Full  " + fullShipRecalcsByArea[i] + "   Actions " + shipActionCalcsByArea[i];
                    DebugAndTest.Monitor.AppendAIInfo(node, s);
                }
            }
        };

        /// <summary>
        /// When an action is first or second on some ship group list, recalc it!
        /// </summary>
        /// <param name="pa">Proposed action that has been modified</param>
        private void RecalcPrioritiesWhereBest(ProposedShipAction pa) {
            // For each group whose best action is pa, the priority is recomputed using the group's
            // current shared list, with the second-best priority as the threshold. If it still
            // reaches that value, it is updated in place. Otherwise best and second swap and the
            // group is marked, because some third action may now belong in second place. Example:
            // with best 10 and second 8, a new value of 6 makes the old second best at 8 and pa
            // second at 6.
            for (int i = 0; i < bestPriorityList.Length; i++) {
                TopTwoProposedActions topTwo = bestPriorityList[i];
                if (topTwo.bestAction == pa) {
                    List<ProposedShipAction> newSharedActions;
                    List<float> newSharedPriorities;
                    float priority = GetActionPriorityWithNonExActions(pa, shipGroups[i][0], topTwo.sharedInterests, out newSharedActions, 
                        out newSharedPriorities, topTwo.secondBestPriority);
                    if (priority >= topTwo.secondBestPriority) {
                        topTwo.bestPriority = priority;
                        topTwo.sharedInterests = newSharedActions;
                        topTwo.sharedInterestPriorities = newSharedPriorities;
                    }
                    else {
                        topTwo.bestAction = topTwo.secondBestAction;
                        topTwo.bestPriority = topTwo.secondBestPriority;
                        topTwo.secondBestPriority = priority;
                        topTwo.secondBestAction = pa;
                        topTwo.sharedInterests = null;
                        topTwo.sharedInterestPriorities = null;
                        MarkForRecalc(i);
                    }
                }
            }
        }

        /// <summary>
        /// A change to a second-place action is handled by rebuilding the whole group rather than
        /// by patching the entry.
        /// </summary>
        private void RecalcPrioritiesWhereSecond(ProposedShipAction pa) {
            for (int i = 0; i < bestPriorityList.Length; i++) {
                TopTwoProposedActions topTwo = bestPriorityList[i];
                if (topTwo.secondBestAction == pa) {
                    MarkForRecalc(i);
                }
            }
        }

        /// <summary>
        /// When an action is sharable, recheck to see if it has become second on some ship group list!
        /// </summary>
        /// <param name="pa">Proposed action that has been modified</param>
        private void RecalcPrioritiesWhereSharedInterest(ProposedShipAction pa) {
            // Applies only to groups whose best action carries pa as a shared interest. The drop
            // in pa's shared priority is taken off the group's best priority.
            for (int i = 0; i < bestPriorityList.Length; i++) {
                TopTwoProposedActions topTwo = bestPriorityList[i];
                if (topTwo.sharedInterests != null && topTwo.sharedInterests.Contains(pa)) {
                    float newPriority = 0;
                    bool needRemove = false;
                    Ship ship = shipGroups[i][0];
                    if (pa.CamSharedShip(ship, (ProposedShipAction)topTwo.bestAction)) {
                        newPriority = pa.PriorityForSharedShip(ship, (ProposedShipAction)topTwo.bestAction);
                    }
                    else {
                        needRemove = true;
                    }
                    // sharedInterestPriorities is kept parallel to sharedInterests, so the same
                    // index finds pa's previous shared priority.
                    int ind = topTwo.sharedInterests.IndexOf(pa);
                    float oldPriority = topTwo.sharedInterestPriorities[ind];
                    float decreaseInPriority = oldPriority - newPriority;
                    topTwo.bestPriority -= decreaseInPriority;
                    bool needRecalc = topTwo.bestPriority <= topTwo.secondBestPriority;
                    // Example: with a shared priority that was 4 and is now 2, 2 is below 4 * 0.8
                    // = 3.2, so the group is rebuilt even if best still beats second. A drop to 0
                    // always forces a rebuild.
                    if (newPriority == 0 || newPriority < oldPriority * 0.8f) {//some ships may wait for long distance where ship has some cargo
                        needRecalc = true;
                    }
                    if (needRecalc) {
                        MarkForRecalc(i);
                    }
                    else if (needRemove) {
                        topTwo.sharedInterests.Remove(pa);
                        topTwo.sharedInterestPriorities.RemoveAt(ind);
                    }
                }
            }
        }

        /// <summary>
        /// Find the best two actions, that the ship will have an opportunity to get.
        /// </summary>
        /// <param name="groupIndex">index into priority lists</param>
        private void FindBestActionsForShip(int groupIndex) {
            // Rebuilds a group's top two from scratch, using only the group's first ship to stand
            // for the whole group.
            TopTwoProposedActions topTwo = bestPriorityList[groupIndex];
            Ship ship = shipGroups[groupIndex][0];
             topTwo.Clear();
            List<ProposedShipAction> nonxIList = new List<ProposedShipAction>();
            // Collects every shareable interest of the group, so each candidate action is scored
            // together with what sharing could add to it.
            foreach (Pair<ProposedShipAction, float> pair in nonExShipInterests[groupIndex]) {
                ProposedShipAction pa = pair.first;
                nonxIList.Add(pa);
            }
            foreach (Pair<ProposedShipAction, float> pair1 in shipInterests[groupIndex]) {
                ProposedShipAction pa = pair1.first;
                if (pa.Priority == 0) {//action has been completed between recalcs.
                    continue;
                }
                if (!pa.NeedsShip()) {//condition is changed to false after being true. May happen, if a transport ship is assigned to another action.
                    continue;
                }
                float priority;
                List<ProposedShipAction> interestedNonEx;
                List<float> newSharedPriorities;
                // Passing the current second-best priority lets the scorer return 0 early for
                // actions that cannot enter the top two.
                priority = GetActionPriorityWithNonExActions(pa, ship, nonxIList, out interestedNonEx, out newSharedPriorities, topTwo.secondBestPriority);
                if (priority > 0) {
                    topTwo.RememberIfInTopTwo(pa, priority);
                    // Shared interests and their priorities are stored only when pa has just
                    // become the best action.
                    if (topTwo.bestAction == pa) {
                        topTwo.sharedInterests = interestedNonEx;
                        topTwo.sharedInterestPriorities = newSharedPriorities;
                    }
                }
                diag.NoteShipActionCalc();
            }
        }

        /// <summary>
        /// Marking is idempotent; a group already marked is neither counted again nor flagged
        /// twice.
        /// </summary>
        private void MarkForRecalc(int i) {
            if (!bestPriorityList[i].needRecalc) {
                diag.NoteFullShipRecalc();
                bestPriorityList[i].needRecalc = true;
            }
        }

        /// <summary>
        /// Returns 0 when pa no longer needs a ship. With a null list, as when a group's best
        /// action has no shared interests, it returns the plain ship priority.
        /// </summary>
        private float GetActionPriorityWithNonExActions(ProposedShipAction pa, Ship s, List<ProposedShipAction> nonExList, out List<ProposedShipAction> interestedNonEx,
                out List<float> newSharedPriorities, float minimumUsefulPriority) {
            interestedNonEx = null;
            newSharedPriorities = null;
            if (!pa.NeedsShip()) {
                return 0;
            }
            float priority = pa.PriorityForShip(s);
            if (nonExList == null) {
                return priority;
            }
            if (priority == 0) {
                return priority;
            }
            // realPriority starts as an upper bound: the base priority plus every shared priority,
            // before it is known which of them can really share.
            float realPriority = priority;
            foreach (ProposedShipAction existPa in nonExList) {
                if (existPa != pa) {
                    realPriority += existPa.PriorityForSharedShip(s, pa);
                }
            }
            // If even that bound cannot beat the minimum, the action is dropped at once without
            // checking any shares.
            if (realPriority <= minimumUsefulPriority) {
                interestedNonEx = null;
                return 0;
            }
            // Shares that can be taken are added to the result and recorded with their priorities.
            // Those that cannot are taken off the bound. Example: base 5, shares 3 and 2, minimum
            // 9 gives a bound of 10; the first share fits, making priority 8, but the second does
            // not, so the bound falls to 8 and the method returns 0.
            foreach (ProposedShipAction existPa in nonExList) {
                if (existPa != pa) {
                    float potentialPriority = existPa.PriorityForSharedShip(s, pa);
                    if (existPa.CamSharedShip(s, pa)) {
                        priority += potentialPriority;
                        if (interestedNonEx == null) {
                            interestedNonEx = new List<ProposedShipAction>();
                            newSharedPriorities = new List<float>();
                        }
                        interestedNonEx.Add(existPa);
                        newSharedPriorities.Add(potentialPriority);
                    }
                    else {
                        realPriority -= potentialPriority;
                        if (realPriority <= minimumUsefulPriority) {
                            interestedNonEx = null;
                            return 0;
                        }
                    }
                }
            }
            return priority;
        }

        /// <summary>
        /// Builds, for each group's first ship, the lists of actions that might want it. These
        /// lists are the only candidates FindBestActionsForShip will consider later.
        /// </summary>
        private void CreateInitialInterests() {
            bool orderInTransit = Player.Capabilities.HasCapability(CapabilityType.OrderInTransit);
            shipInterests = new List<Pair<ProposedShipAction, float>>[shipGroups.Count];
            nonExShipInterests = new List<Pair<ProposedShipAction, float>>[shipGroups.Count];
            for (int i = 0; i < shipGroups.Count; i++) {
                shipInterests[i] = new List<Pair<ProposedShipAction, float>>();
                nonExShipInterests[i] = new List<Pair<ProposedShipAction, float>>();
            }
            for (int i = 0; i < shipGroups.Count; i++) {
                Ship ship = shipGroups[i][0];
                foreach (ProposedShipAction pa in proposedShipActions) {
                    if (pa.Priority == 0) {
                        continue;
                    }
                    if (!pa.NeedsShip()) {
                        continue;
                    }
                    Fleet f = ship.Fleet;
                    // A fleet already heading to the action's target is always eligible. Otherwise
                    // it must not be retreating, and it must be waiting for orders unless the
                    // player can order in transit.
                    if (f.Destination != pa.Target && (f.Retreating || !(f.IsWaitingForOrders() || orderInTransit))) {
                        continue;
                    }
                    diag.NoteShipActionCalc();
                    float priority = pa.PriorityForShip(ship);
                    if (priority > 0) {
                        shipInterests[i].Add(new Pair<ProposedShipAction, float>(pa, priority));
                    }
                    // Shared interests are recorded only when DecideParameters allowed them for
                    // this turn and the action can share ships.
                    if (pa.CanShareShips && sharedActionsAllowed) {
                        diag.NoteShipActionCalc();
                        if (pa.InterestedInSharedShip(ship)) {
                            nonExShipInterests[i].Add(new Pair<ProposedShipAction, float>(pa, 0));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loaders are sorted by descending priority, then those drawing the same cargo from the
        /// same source share that source's available amount in priority order. Array.Sort is not
        /// stable, so loaders with equal priorities may end in any order.
        /// </summary>
        public void AllocateLoadableResources(List<ILoader> proposedLoadingList) {
            if (proposedLoadingList.Count == 0) {
                return;
            }
            try {
                ILoader[] loaders = proposedLoadingList.ToArray();
                Array.Sort<ILoader>(loaders, delegate(ILoader first, ILoader second) {
                        if (first.Priority > second.Priority) {
                            return -1;
                        }
                        if (first.Priority < second.Priority) {//not necessary, for readibility
                            return 1;
                        }
                        return 0;
                    });
                // A snapshot of colony populations, keyed by colony name, which is reduced as
                // population cargo is promised.
                Dictionary<string, int> colonysPopulations = new Dictionary<string, int>();
                foreach (Colony c in Colony.ColoniesOf(Player)) {
                    colonysPopulations.Add(c.Name, c.TotalPopulation);
                }
                for (int i = 0; i < loaders.Length; i++) {
                    ILoader loader = loaders[i];
                    if (loader == null) {
                        continue;
                    }
					// A loader without a source is dropped and is never given an amount.
					if (loader.Source == null) {
						loaders[i] = null;
						continue;
					}
                    CargoItem ci = loader.Cargo;
                    int availableCargo = loader.Source.CargoAvailable(ci);
                    // j starts at i, so the current loader takes its share first, followed by
                    // lower-priority loaders that match its cargo and source.
                    for (int j = i; j < loaders.Length; j++) {
                        ILoader similarLoder = loaders[j];
                        if (similarLoder == null) {
                            continue;
                        }
                        if (similarLoder.Cargo.Equals(ci) && similarLoder.Source == loader.Source) {
                            int similarCargoAmount = similarLoder.CargoAmont;
                            // Unless a loader loads all population, its request is capped at one
                            // below the remaining population. Example: a colony of 10 with a
                            // request of 12 gets 9; a colony of 0 gets 0.
                            if (ci.CargoType == CargoType.Population) {
                                if (!similarLoder.LoadAllPopulation) {
                                    if (similarCargoAmount >= colonysPopulations[similarLoder.Source.Name]) {
                                        similarCargoAmount = colonysPopulations[similarLoder.Source.Name] - 1;
                                        if (similarCargoAmount < 0) {
                                            similarCargoAmount = 0;
                                        }
                                    }
                                }
                            }
                            // Example: with 5 available and matching requests of 3 and 4, the
                            // first gets 3, leaving 2, and the second is cut back to 2, leaving 0.
                            if (similarCargoAmount >= availableCargo) {
                                similarLoder.CargoAmont = availableCargo;
                                availableCargo = 0;
                            }
                            else {
                                availableCargo -= similarCargoAmount;
                                similarLoder.CargoAmont = similarCargoAmount;
                            }
                            if (ci.CargoType == CargoType.Population) {
                                // Lowers the population snapshot, so later population loaders at
                                // this colony see what is left.
                                colonysPopulations[loader.Source.Name] = colonysPopulations[loader.Source.Name] - similarLoder.CargoAmont;
                            }
                            // Handled loaders are nulled, so the outer loop skips them.
                            loaders[j] = null;
                        }
                    }
                }
            }
            catch (Exception) {
            }
        }

        /// <summary>
        /// Groups unload actions by target in descending priority order. Ships are then granted
        /// unloading rights while the target's maximum for their cargo type allows it.
        /// </summary>
        public void AllocateUnloadingRights(List<ProposedUnloadShipsAction> proposedUnloadingList) {
            if (proposedUnloadingList.Count == 0) {
                return;
            }
            ProposedUnloadShipsAction[] uloaders = proposedUnloadingList.ToArray();
            Array.Sort<ProposedUnloadShipsAction>(uloaders, delegate(ProposedUnloadShipsAction first, ProposedUnloadShipsAction second) {
                        if (first.Priority > second.Priority) {
                            return -1;
                        }
                        if (first.Priority < second.Priority) {
                            return 1;
                        }
                        return 0;
                    });
            for (int i = 0; i < uloaders.Length; i++) {
                ProposedUnloadShipsAction loader = uloaders[i];
                if (loader == null) {
                    continue;
                }
                // The first pass over the group collects one unload option per distinct cargo type
                // carried by any assigned ship with cargo.
                List<Colony.UnloadOption> allCargoTypes = new List<Colony.UnloadOption>();
                for (int j = i; j < uloaders.Length; j++) {
                    ProposedUnloadShipsAction similarLoder = uloaders[j];
                    if (similarLoder == null) {
                        continue;
                    }
                    if (similarLoder.Target != loader.Target) {
                        continue;
                    }
                    foreach (Ship ship in similarLoder.AssignedShips) {
                        CargoItem ci = ship.Cargo;
                        if (ci == null) {
                            continue;
                        }
                        if (!allCargoTypes.Exists(delegate(Colony.UnloadOption uo) { return ci.CargoType == uo.item.CargoType; })) {
                            allCargoTypes.Add(new Colony.UnloadOption(ship.Cargo));
                        }
                    }
                }
                // The colony at the target, or the target itself when no colony is there, sets the
                // maximum for each option.
                Colony c = Colony.GetColonyAt(loader.Target);
                if (c != null) {
                    c.SetUnloadMaximums(allCargoTypes);
                }
                else {
                    Colony.SetPotentialUnloadMaximums(allCargoTypes, loader.Target);
                }
                for (int j = i; j < uloaders.Length; j++) {
                    ProposedUnloadShipsAction similarLoder = uloaders[j];
                    if (similarLoder == null) {
                        continue;
                    }
                    if (similarLoder.Target != loader.Target) {
                        continue;
                    }
                    foreach (Ship ship in similarLoder.AssignedShips) {
                        CargoItem ci = ship.Cargo;
                        if (ci == null) {
                            continue;
                        }
                        // Each type was added in the first pass from these same ships, so the
                        // lookup always finds an option. Example: with a maximum of 2 and three
                        // ships of that type, the first two get rights and the third does not.
                        int ind = allCargoTypes.FindIndex(delegate(Colony.UnloadOption uo) { 
                                return ci.CargoType == uo.item.CargoType; });
                        if (allCargoTypes[ind].maximum >= 1) {
                            allCargoTypes[ind].maximum -= 1;
                            similarLoder.AssignUnloadingRights(ship, true);
                        }
                        else {
                            similarLoder.AssignUnloadingRights(ship, false);
                        }
                    }
                    // Every action at this target is nulled, so the outer loop handles each target
                    // only once.
                    uloaders[j] = null;
                }
            }
        }

        /// <summary>
        /// Writes some monitor information about inventory.
        /// </summary>
		public void Monitor() {
			// Writes the inventory totals gathered by CreateInventory under the Resources node.
			string _node = "Resources";
			string info = "Total Ships \t\t\t" + Ships.Count + "\r\nAverage Value \t\t\t" + 
				 AverageShipValue + "\r\nAverage Speed \t\t\t" + AverageShipSpeed + "\r\n";
			info += "Total Transports \t\t\t" + TotalTransports +  "\tWith Cargp " + TotalTransportsWithCargo + "\r\n" + 
				 "Average Transport Value \t\t" + AverageTransportValue + 
				 "\r\n" + "Average Transport Speed\t\t" + AverageTransportSpeed + "\r\n" +
				 "Slowest Transport \t\t\t" + SlowestTransport + "\r\n";
			info += "Ground Units " + NumGroundUnits + "  Transportable " + NumTransportableGroundUnits + "   Assault Ships " + NumAssaultShips + "\r\n";

			DebugAndTest.Monitor.AddAIInfo(_node, info);
        }

        #region Initialization/Serialization
        private void CreateAllocationGroups() {
            // Utils.Group with Ship.DefaultGrouper decides which free ships share a group, and
            // therefore a single shared evaluation.
            shipGroups = Utils.Group(freeShips, Ship.DefaultGrouper);
            shipToGroupIndex = new int[freeShips.Count];
            for (int j = 0; j < shipGroups.Count; j++) {
                foreach (Ship s in shipGroups[j]) {
                    // IndexOf returns the first position of s, which fills the position-to-group
                    // map used when freed ships are returned.
                    int index = freeShips.IndexOf(s);
                    shipToGroupIndex[index] = j;
                }
            }
        }

        private void DecideParameters() {
            // Sharing is switched off only when both limits are exceeded, counting the whole
            // inventory rather than just free ships. A human player with 150 ships and 60 actions
            // loses sharing; an AI with the same numbers keeps it.
            if (Player.Human) {
                if (Ships.Count > 100 && proposedShipActions.Count > 50) {
                    sharedActionsAllowed = false;
                    return;
                }
            }
            else {
                if (Ships.Count > 200 && proposedShipActions.Count > 100) {
                    sharedActionsAllowed = false;
                    return;
                }
            }
            sharedActionsAllowed = true;
        }

        /// <summary>
        /// Rebuilds each marked group and then clears its flag. This is the only place where marks
        /// set by MarkForRecalc are acted on.
        /// </summary>
        private void DoPendingShipRecalcs() {
            for (int i = 0; i < bestPriorityList.Length; i++) {
                TopTwoProposedActions topTwo = bestPriorityList[i];
                if (topTwo.needRecalc) {
                    FindBestActionsForShip(i);
                    topTwo.needRecalc = false;
                }
            }
        }
        #endregion

        /// <summary>
        /// Counts ships per type index, then for every type present adds its power value times its
        /// count into each cell of the 16 by 3 table.
        /// </summary>
        private void ComputeExistingProportions() {
            int[] counts = new int[ShipType.Types.Count];
            foreach (Fleet f in Fleet.FleetsOf(Player)) {
                foreach (Ship s in f) {
                    counts[s.Type.Index] += 1;
                }
            }
            existingShipPowerValues = new float[16, 3];
            foreach (ShipType ti in ShipType.Types) {
                if (counts[ti.Index] != 0) {
                    for (int i = 0; i < 16; i++) {
                        for (int j = 0; j < 3; j++) {
                            // The row index is cast to ShipCategory and the column index to
                            // ShipSpeedCategory before the value is looked up.
                            float val  = PolicyManager.GetShipPowerValue(ti, (ShipCategory)i, (ShipSpeedCategory)j);
                            existingShipPowerValues[i ,j] += val * counts[ti.Index];
                        }
                    }
                }
            }
        }

		/// <summary>
		/// Create things that this class cannot be serialized.
		/// </summary>
		/// <param name="context">streaming context</param>
        [System.Runtime.Serialization.OnDeserialized()]
        private void OnDeserialized(System.Runtime.Serialization.StreamingContext context) {
            // Only the two inventory lists need to exist after loading; CreateInventory and
            // AllocateShips rebuild the other non-serialized fields before they are used.
            _ships = new List<Ship>();
			_AMships = new List<Ship>();
        }
	}
}

/*
 * Coordinated actions time ships from different places to arrive at one target together within
 * TurnsToTarget turns. In the abstract base, PriorityForShip filters ships by required capability
 * and reachability. OrderAction groups the assigned ships by position and then by type, sends a
 * group only when its path takes exactly TurnsToTarget turns, and otherwise holds it in place.
 * Subclasses decide through OrderSubset how a sent group is ordered. Three variants follow: a move
 * limited to a supplied ship list, a special attack with a minimum ship count, and an attack that
 * tracks air and ground-attack strength with optional raid limits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cydato;
using Armada2526;
using Armada2526.CoreTypes;
using Armada2526.CoreGame;
using Armada2526.Campaign;

namespace Armada2526.CampaignAI
{
    abstract class ProposeCoordinatedActionBase : ProposedGatherShipsAction
    {
        public ProposeCoordinatedActionBase(SPos target, float priority, int turnsToTarget)
            :base(target, priority, 1, 0)
        {
            TurnsToTarget = turnsToTarget;
        }

        public int TurnsToTarget { get; private set; }

        public override string GetMonitorString(string derivedInfo)
        {
            string s = "Turns to target " + TurnsToTarget + "\r\n";
            return base.GetMonitorString(s + derivedInfo);
        }


        public override float PriorityForShip(Ship s)
        {
            // A ship below the required capability level scores 0 before any path search is made.
            if (RequiredCapability != null &&
                s.Type.Capabilities.CapabilityLevel(RequiredCapability) < RequiredLevel)
                return 0;

            // Check it can get there in time.
            MoveCaps caps = new MoveCaps(s.Type, s.ControlPlayer);
            // The search limit is TurnsToTarget+1, and any result beyond TurnsToTarget is refused,
            // so only ships that arrive in time get a non-zero score of value times Priority.
            int turns = PathManager.GetTurns(s.Pos, Target, s.ControlPlayer, caps, MoveRestrictions, TurnsToTarget+1);
            if (turns == -1 || turns > TurnsToTarget)
                return 0;

            float val = ValueForAction(s);
            return val * Priority;
        }

        public override void OrderAction()
        {
            // Grouping by equal position and then equal type lets each group share one path, and
            // the first ship's path stands for the whole group.
            List<List<Ship>> bypos = Utils.Group<Ship>(AssignedShips, delegate(Ship x, Ship y) { return x.Pos == y.Pos; } );
            foreach (var posgrp in bypos)
            {
                List<List<Ship>> bytype = Utils.Group<Ship>(posgrp, delegate(Ship x, Ship y) { return x.Type == y.Type; });
                foreach (var grp in bytype)
                {
                    Ship x = grp[0];
                    MoveCaps caps = new MoveCaps(x.Type, x.ControlPlayer);
                    // This search has no turn limit, and only an exact match sends the group: with
                    // TurnsToTarget 3, a group able to arrive in 2 turns is held this turn.
                    int turns = PathManager.GetTurns(x.Pos, Target, x.ControlPlayer, caps, MoveRestrictions);
                    if (turns == TurnsToTarget)   // we have already said we can get there in time so just go
                    {
                        // we want to load up with duplicate ships only once per target
                        // doesn't matter what we have just want to list the capabilities we have.
                        var caps2 = ProposedShipAction.GetChangeOrderTagsList(grp, Target);
                        OrderSubset(grp, caps2);
                    }
                    else // group doesn't want to get there
                    {
                        // otherwise hold the group at its current position
                        List<int> ot = new List<int>(grp.Count);
                        foreach (var x2 in grp)
                        {
                            ot.Add(x2.GetOrderTag());
                        }
                        Order.AddMoveOrder(x.Pos, ot, MoveRestrictions, AiTag);
                    }
                }
            }
        }

        /// <summary>
        /// Issues orders for one on-schedule group, given the group's change order tags; every
        /// subclass here moves the group to Target.
        /// </summary>
        protected abstract void OrderSubset(List<Ship> ships, List<int> shipIndices);

    }

    /// <summary>
    /// Coordinated move that accepts only ships from ShipList and wants all of them.
    /// </summary>
    class ProposeCoordinatedMoveFromList : ProposeCoordinatedActionBase
    {
        public ProposeCoordinatedMoveFromList(SPos target, float priority, int turnsToTarget, List<Ship> sList)
            :base(target, priority, turnsToTarget)
        {
            ShipList = sList;
            // The action is full once every listed ship is assigned.
            MaxShipsNeeded = sList.Count;
        }

        public List<Ship> ShipList { get; private set; }

        public override string ActionName
        {
            get { return "Coordinated Attack From List vs " + Target.LocationName; }
        }

        public override string GetMonitorString(string derivedInfo)
        {
            string s = "List Size " + ShipList.Count  + "\r\n";
            return base.GetMonitorString(s + derivedInfo);
        }

        public override bool RecalcPrioritiesAfterAssignment(Ship s)
        {
            // Priorities are recalculated exactly when the list becomes fully assigned.
            return AssignedShips.Count == MaxShipsNeeded;
        }

        public override bool NeedsShip()
        {
            return AssignedShips.Count < MaxShipsNeeded;
        }

        public override float PriorityForShip(Ship s)
        {
            if (!ShipList.Contains(s))
                return 0;
            return base.PriorityForShip(s);
        }

        protected override void OrderSubset(List<Ship> ships, List<int> shipIndices)
        {
            Order.AddMoveOrder(Target, shipIndices, MoveRestrictions, AiTag);
        }
    }

    /// <summary>
    /// Coordinated move with a minimum ship count; every other rule comes from the base.
    /// </summary>
    class ProposeCoordinatedSpecialAttack : ProposeCoordinatedActionBase
    {
        public ProposeCoordinatedSpecialAttack(SPos target, float priority, int turnsToTarget, int minShips)
            : base(target, priority, turnsToTarget)
        {
            MinimumShipsNeeded = minShips;
        }

        public override string ActionName
        {
            get { return "Coordinated Special vs " + Target.LocationName; }
        }

        public override string GetMonitorString(string derivedInfo)
        {
            return base.GetMonitorString(derivedInfo);
        }

        protected override void OrderSubset(List<Ship> ships, List<int> shipIndices)
        {
            Order.AddMoveOrder(Target, shipIndices, MoveRestrictions, AiTag);
        }

    }

    /// <summary>
    /// Coordinated attack measured in air and ground-attack strength; as a raid, it stops taking
    /// ships once both totals exceed 1.5 times their need.
    /// </summary>
    class ProposeCoordinatedAttackAction : ProposeCoordinatedActionBase
    {

        public ProposeCoordinatedAttackAction(SPos target, float priority, float air2airValueNeeded, int turnsToTarget, bool raid)
            : base(target, priority, turnsToTarget)
        {
            AirStrengthNeeded = air2airValueNeeded;
            IsRaid = raid;
        }

        public float AirStrengthNeeded { get; private set; }
        /// <summary>
        /// Starts at 0 unless a caller sets it, in which case ValueForAction ignores ground attack.
        /// </summary>
        public float GroundAttackNeeded { get; set; }
        public bool IsRaid { get; private set; }

        public float AirStrengthAssigned { get; private set; }
        public float GroundAttackAssigned { get; private set; }

        public override string ActionName
        {
            get { return "Co-ordinated Attack " + Target.LocationName; }
        }

        public override string GetMonitorString(string derivedInfo)
        {
            string s = "Air Strength Value " + AirStrengthNeeded +
                ":  Assigned " + AirStrengthAssigned + "\r\n";
            s += "Ground Strength Value " + GroundAttackNeeded +
                ":  Assigned " + GroundAttackAssigned + "\r\n";

            s += ((IsRaid) ? " Raid " : "") + "\r\n";
            return base.GetMonitorString(s + derivedInfo);
        }


 
        public override float PriorityForShip(Ship s)
        {
            float p = base.PriorityForShip(s);

            // less priority for a ship if we already have enough for a raid
            if (p > 0 && AirStrengthAssigned >= AirStrengthNeeded && GroundAttackAssigned >= GroundAttackNeeded && IsRaid)
            {
                // at this point we do not want anoter ship
                if (AirStrengthAssigned > 1.5f * AirStrengthNeeded)
                    return 0;
                p *= AirStrengthNeeded / (AirStrengthAssigned * 3.0f);
            }

            return p;
        }

        public override bool NeedsShip()
        {
            // if this is a raid then we need ships until we have enough
            if (IsRaid && AirStrengthAssigned > 1.5f * AirStrengthNeeded && GroundAttackAssigned > 1.5f * GroundAttackNeeded)
                return false;

            return true;
        }

        public override bool AssignShip(Ship s)
        {
            // Adds the type's full values, not the scaled ones that ValueForAction returns.
            AirStrengthAssigned += PolicyManager.GetMaxAirCombatValue(s.Type);
            GroundAttackAssigned += PolicyManager.GetMaxGroundAttackValue(s.Type);
            return base.AssignShip(s);
        }

        public override bool RecalcPrioritiesAfterAssignment(Ship s)
        {
            return (AirStrengthAssigned >= AirStrengthNeeded && GroundAttackAssigned >= GroundAttackNeeded);
        }

        public override bool HasSufficientResources()
        {
            return (AirStrengthAssigned >= AirStrengthNeeded && GroundAttackAssigned >= GroundAttackNeeded);
        }

        public override float ValueForAction(Ship s)
        {
            float airStrength = PolicyManager.GetMaxAirCombatValue(s.Type);
            float groundAttack = PolicyManager.GetMaxGroundAttackValue(s.Type);

            if (AirStrengthNeeded == 0)
                airStrength = 0;
            else if (AirStrengthAssigned > 1.5f * AirStrengthNeeded)
                airStrength /= 3.0f;

            if (GroundAttackNeeded == 0)
                groundAttack = 0;
            else if (GroundAttackAssigned >= 1.5f * GroundAttackNeeded)
                groundAttack /= 3.0f;

            return airStrength + groundAttack;
        }

        protected override void OrderSubset(List<Ship> ships, List<int> shipIndices)
        {
            Order.AddMoveOrder(Target, shipIndices, MoveRestrictions, AiTag);
        }


    }
}

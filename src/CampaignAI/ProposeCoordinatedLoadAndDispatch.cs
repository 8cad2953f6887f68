/*
 * Plans a coordinated transport run. Ships that can carry the cargo and reach the target within
 * the turn budget are assigned one cargo unit each, then ordered to load at the source and move to
 * the target. AssignShip does the counting, and NeedsShip and HasSufficientResources compare that
 * count with CargoAmont and UnitsNeeded, both seeded from numItems. The ILoader members expose the
 * source colony, the priority and the cargo, and the colony is exposed only when the current AI
 * player controls it.
 */
using System;
using System.Collections.Generic;
using Cydato;
using Armada2526;
using Armada2526.CoreTypes;
using Armada2526.CoreGame;
using Armada2526.Campaign;

namespace Armada2526.CampaignAI
{
    class ProposeCoordinatedLoadAndDispatch : ProposeCoordinatedActionBase, ILoader
    {
        /// <summary>
        /// Colony at Source when the current AI player controls it, otherwise null; this is what
        /// ILoader.Source returns.
        /// </summary>
        Colony sourceCol;

        public ProposeCoordinatedLoadAndDispatch(SPos source, SPos target, float priority, int turnsToTarget, int numItems, CargoItem cargo)
            : base(target, priority, turnsToTarget)
        {
            UnitsNeeded = numItems;
            CargoAmont = numItems;
            Source = source;
            Cargo = cargo;
            sourceCol = Colony.GetColonyAt(Source);
            // A colony held by another player is dropped, so ILoader.Source yields null both when
            // no colony is at Source and when someone else owns it.
            if (sourceCol != null && sourceCol.ControllingPlayer != AIPlayer.Current.Player)
                sourceCol = null;
        }

        public SPos Source { get; private set; }
        public CargoItem Cargo { get; private set; }
        public int UnitsNeeded { get; private set; }
        public int UnitsAssigned { get; private set; }

        public override string ActionName
        {
            get { return "Co-ord Load and Dispatch: " + Cargo + " From " + Source.LocationName + " To " + Target.LocationName; }
        }

        public override bool AssignShip(Ship s)
        {
            // Each ship counts as one cargo unit whatever its capacity: with numItems 3, three
            // assigned ships are needed before HasSufficientResources is true.
            UnitsAssigned += 1;
            return base.AssignShip(s);
        }

        public override string GetMonitorString(string derivedInfo)
        {
            string s = Cargo.ToString() + ":   Units Needed " + UnitsNeeded +
                "  Assigned " + UnitsAssigned + "\r\n";
            s += "Source " + Source.LocationName + "\r\n";
            return base.GetMonitorString(s + derivedInfo);
        }

        public override bool HasSufficientResources()
        {
            return UnitsAssigned >= UnitsNeeded;
        }

        public override bool NeedsShip()
        {
            return UnitsAssigned < CargoAmont;
        }

        public override float PriorityForShip(Ship s)
        {
            // A ship too small for one unit scores 0, which keeps it out of assignment. Otherwise
            // the base applies the capability and arrive-in-time checks.
            if (s.Type.TransportCapacity < Cargo.TransportCapacityRequired)
                return 0;

            // if ship is loaded with any other cargo then we want nothing to do with it.
            if (s.Cargo != null && s.Cargo != Cargo)
                return 0;

            return base.PriorityForShip(s);
        }

        public override bool RecalcPrioritiesAfterAssignment(Ship s)
        {
            return UnitsAssigned >= UnitsNeeded;
        }

        public override void OrderAction()
        {
            // The load order for every assigned ship is queued before base.OrderAction issues the
            // grouped move or hold orders.
            Order.AddLoadOrder(Source, GetShipOrderTagsList(), Cargo);
            base.OrderAction();
        }

        Colony ILoader.Source
        {
            get { return sourceCol; }
        }

        float ILoader.Priority
        {
            get { return Priority; }
        }

        CargoItem ILoader.Cargo
        {
            get { return Cargo; }
        }

        bool ILoader.LoadAllPopulation
        {
            get { return false; }
        }

        /// <summary>
        /// Cargo to be loaded for this action
        /// </summary>
        public int CargoAmont { get; set; }

        /// <summary>
        /// Called by the base only for groups whose path takes exactly TurnsToTarget turns; those
        /// groups move on to Target.
        /// </summary>
        protected override void OrderSubset(List<Ship> ships, List<int> shipIndices)
        {
            Order.AddMoveOrder(Target, shipIndices, MoveRestrictions, AiTag);
        }
    }
}

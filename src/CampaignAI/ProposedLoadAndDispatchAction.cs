/*
 * Moves transports carrying cargo from a source to a destination. Only ships at Source that can
 * carry the cargo score. The assigned ships are ordered to load there and then move, and the ship
 * count is capped by CargoAmount. The ILoader members expose the cargo, the priority, and the
 * source colony when the current AI player owns it; setting ILoader.CargoAmont also resets
 * MaxShipsNeeded.
 */
using System;
using Cydato;
using Armada2526;
using Armada2526.CoreTypes;
using Armada2526.CoreGame;
using Armada2526.Campaign;

namespace Armada2526.CampaignAI
{
    class ProposedLoadAndDispatchAction : ProposedMoveShipsAction, ILoader
    {
        private CargoItem _cargo;
        private int _cargoAmount;
        Colony sourceCol;

        public ProposedLoadAndDispatchAction(CargoItem ci, int number, SPos source, SPos dest, int min, float priority) 
            :base(source, dest, priority, min, number)
        {
            Cargo = ci;
            CargoAmount = number;
            sourceCol = Colony.GetColonyAt(Source);
            if (sourceCol != null && sourceCol.ControllingPlayer != AIPlayer.Current.Player)
                sourceCol = null;
        }

        public CargoItem Cargo { get { return _cargo; } protected set { _cargo = value; } }
        public int CargoAmount { get { return _cargoAmount; } protected set { _cargoAmount = value; } }

        public override float PriorityForShip(Ship s)
        {
            // Capacity and cargo checks run before the base check, which also requires the ship to
            // be at Source.
            if (s.Type.TransportCapacity < Cargo.TransportCapacityRequired)
                return 0;

            // if ship is loaded with any other cargo then we want nothing to do with it.
            if (s.Cargo != null && s.Cargo != Cargo)
                return 0;

            return base.PriorityForShip(s);
        }

        public override void OrderAction()
        {
            Order.AddLoadOrder(Source, GetShipOrderTagsList(), Cargo);
            base.OrderAction();
        }


        public override bool NeedsShip()
        {
            // Stops asking for ships once there is one ship per cargo unit, even if the base would
            // take more.
            if (AssignedShips.Count >= CargoAmount)
                return false;

            return base.NeedsShip();
        }

        public override string ActionName
        {
            get { return "Load and Dispatch: " + Cargo + " From " + Source.LocationName + " To " + Target.LocationName; }
        }

        public override float ValueForAction(Ship s)
        {
            return PolicyManager.GetValueAsTransport(s);
        }

        CargoItem ILoader.Cargo
        {
            get { return _cargo; }
        }

        int ILoader.CargoAmont
        {
            get {return _cargoAmount;  }
            // Keeps MaxShipsNeeded equal to the cargo amount; setting 4 sets both to 4.
            set { _cargoAmount = value; MaxShipsNeeded = value; }
        }

        Colony ILoader.Source
        {
            get { return sourceCol; }
        }

        float ILoader.Priority
        {
            get { return Priority; }
        }

        bool ILoader.LoadAllPopulation
        {
            get { return false; }
        }
    }
}

/*
 * Proposes moving warships from Source to Target until they meet both an air-to-air need and a
 * ground-attack need. AssignShip adds each ship's PolicyManager values to running totals.
 * HasSufficientResources requires both totals to reach their needs before the base check applies.
 * NeedsShip stops asking for ships once both totals pass 150 percent of their needs. An optional
 * ShipList limits which ships may be picked.
 */
namespace Armada2526.CampaignAI
{
    using System.Collections.Generic;
    using Armada2526.CoreGame;
    using Armada2526.CoreTypes;

    internal class ProposedMoveWarshipsAction : ProposedMoveShipsAction
    {
        public float AirToAirNeeded { get; private set; }

        public float GroundAttackNeeded { get; private set; }

        public float GroundAttackAssinged { get; private set; }

        public float AirToAirAssigned { get; private set; }

        public List<Ship> ShipList { get; set; }

        public ProposedMoveWarshipsAction(SPos source, SPos dest, float priority, float airToAirNeeded, float groundAttackNeeded)
            : base(source, dest, priority, 0, int.MaxValue)
        {
            this.AirToAirNeeded = airToAirNeeded;
            this.GroundAttackNeeded = groundAttackNeeded;
            Valuer = DefaultValuer;
        }

        public override string ActionName
        {
            get { return "Move Warships from " + this.Source.LocationName + " to " + this.Target.LocationName; }
        }

        public override string GetMonitorString(string derivedInfo)
        {
            string s = "Ground Attack Required " + this.GroundAttackNeeded + " : assigned " + GroundAttackAssinged + "\r\n";
            s += "Air To Air Required " + this.AirToAirNeeded + " : assigned " + AirToAirAssigned;

            if (ShipList != null) s += "\r\nSelect from list of " + ShipList.Count;

            return base.GetMonitorString(s + derivedInfo);
        }

        public override bool AssignShip(Ship s)
        {
            // The totals are updated before the base assignment, so HasSufficientResources and
            // NeedsShip see the new ship straight away.
            AirToAirAssigned += PolicyManager.GetValueAsAirToAir(s);
            GroundAttackAssinged += PolicyManager.GetValueAsGroundAttack(s);

            return base.AssignShip(s);
        }

        public override bool HasSufficientResources()
        {
            // Each need is checked on its own, so a surplus in one role cannot make up for a
            // shortfall in the other.
            if (GroundAttackAssinged < GroundAttackNeeded) return false;
            if (AirToAirAssigned < AirToAirNeeded) return false;
           
            return base.HasSufficientResources();
        }

        public override bool NeedsShip()
        {
            // Below the minimum ship count, a ship is always wanted, whatever strength has been
            // assigned.
            if (AssignedShips.Count < MinimumShipsNeeded) return true;
            // Both totals must exceed their needs: with ground 4 and air 2 needed, no more ships
            // are wanted once ground passes 6 and air passes 3.
            if ((GroundAttackAssinged > 1.5f * GroundAttackNeeded) && (AirToAirAssigned > 1.5f * AirToAirNeeded)) return false;
            
            return base.NeedsShip();
        }

        public override float PriorityForShip(Ship s)
        {
            if (ShipList != null)
            {
                // A null ShipList means any ship is considered.
                if (ShipList.Contains(s) == false) return 0.0f;
            }

            return base.PriorityForShip(s);
        }

        public override void OrderAction()
        {
            base.OrderAction();
        }


        private static float DefaultValuer(Ship s)
        {
            // A ship is valued by its stronger role; ground 3 and air 5 give 5.
            return System.Math.Max(PolicyManager.GetValueAsGroundAttack(s), PolicyManager.GetValueAsAirToAir(s));
        }
    }  // end class ProposedMoveWarshipsAction
}

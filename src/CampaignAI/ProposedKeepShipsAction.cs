/*
 * Reserves a fixed list of ships so other actions cannot claim them. Only ships in that list get a
 * nonzero priority. Each assigned ship adds its Valuer score to StrengthAllocated, and once that
 * total passes StrengthNeeded, further ships score zero. The keep action issues no order, so the
 * ships simply stay held. ProposedMoveShipListAction reuses the same selection rules but sends the
 * assigned ships to Target with a single move order.
 */
namespace Armada2526.CampaignAI
{
    using System.Collections.Generic;
    using Armada2526.CoreGame;
    using Armada2526.CoreTypes;
    
    /// <summary>
    /// This action is used to specify that a group of ships should anot to move or should take some minimum action to 
    /// give them a purpose before being available for use in other actions 
    /// </summary>
    internal class ProposedKeepShipsAction : ProposedShipAction
    {
        public ProposedKeepShipsAction(float priority, int min, List<Ship>sl, SPos target) : 
            base(priority, min, sl.Count)
        {
            // The list is copied, so later changes to the caller's list do not change which ships
            // are kept.
            _shipsToKeep = new List<Ship>(sl);
            Timescale = int.MaxValue;
            // With StrengthNeeded at float.MaxValue, the strength cap in PriorityForShip never
            // applies, so only list membership limits assignment.
            StrengthNeeded = float.MaxValue;
            Target = target;
        }

        public ProposedKeepShipsAction(float priority, int min, List<Ship> sl, float strNeeded, SPos target)
            : base(priority, min, sl.Count)
        {
            _shipsToKeep = new List<Ship>(sl);
            Timescale = int.MaxValue;
            StrengthNeeded = strNeeded;
            Target = target;
        }

        public List<Ship> ShipsToKeep
        {
            get { return _shipsToKeep; }
        }

        private List<Ship> _shipsToKeep;

        public float StrengthNeeded { get; private set; }

        public float StrengthAllocated { get; private set; }

        public override void OrderAction()
        {
            // Holding the ships is the whole effect, so no game order is issued.
            return;
        }

        public override bool HasSufficientResources()
        {
            return (AssignedShips.Count >= MinimumShipsNeeded);
        }

        public override string ActionName
        {
            get
            {
                return "Keep Ships";
            }
        }


        public override float PriorityForShip(Ship s)
        {
            if (ShipsToKeep.IndexOf(s) == -1) return 0.0f;
            // The test is strictly greater, so one more ship is still accepted at exact equality;
            // with 10 needed and 10 allocated, a listed ship keeps its priority.
            if (StrengthAllocated > StrengthNeeded) return 0.0f;
            return this.Priority * this.ValueForAction(s);
        }

        public override bool RecalcPrioritiesAfterAssignment(Ship s)
        {
            // Once the cap is passed, every remaining ship now scores zero, so the caller is told
            // to recompute priorities.
            if (StrengthAllocated > StrengthNeeded) return true;
            return false;
        }

        public override bool AssignShip(Ship s)
        {
            // Strength is counted before delegating, so the next PriorityForShip call already sees
            // the new total.
            StrengthAllocated += this.Valuer(s);
            return base.AssignShip(s);
        }

        public override string GetMonitorString(string derivedInfo)
        {
            string s = "";
            // When there is no strength cap, the monitor text leaves out the strength line.
            if (StrengthNeeded < float.MaxValue)
            {
                s = "Strength Needed = " + StrengthNeeded + " Allocated " + StrengthAllocated;
            }
            return base.GetMonitorString(s + derivedInfo);
        }

    }  // end class ProposedKeepShipsAction


    internal class ProposedMoveShipListAction : ProposedKeepShipsAction
    {
        public ProposedMoveShipListAction(float priority, int min, List<Ship> sl, SPos target) : 
            base(priority, min, sl, target)
        {
        }


        /// <summary>
        /// AI tag should be assigned if the caller is planning to use OrderTagger to determine when the ship reach the destination.
        /// </summary>
        public uint AiTag { get; set; }

        public override void OrderAction()
        {
            // Order tags are gathered for the assigned ships relative to Target and sent as one
            // move order, together with MoveRestrictions and AiTag.
            List<int> orders = ProposedShipAction.GetChangeOrderTagsList(this.AssignedShips, this.Target);
            Order.AddMoveOrder(this.Target, orders, this.MoveRestrictions, AiTag);
        }

        public override string ActionName
        {
            get
            {
                return "Move Ship List";
            }
        }

        public override string GetMonitorString(string derivedInfo)
        {
            string targetStr = "To " + Target.LocationName + "\r\n";
            return base.GetMonitorString(targetStr + derivedInfo);
        }
   
    }  // end class ProposedMoveShipListAction
}

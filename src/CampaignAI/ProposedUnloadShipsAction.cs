namespace Armada2526.CampaignAI
{
    using System.Collections.Generic;
    using Armada2526.CoreGame;
    using Armada2526.CoreTypes;
    
    /// <summary>
    /// The action to make ships unload
    /// </summary>
    internal class ProposedUnloadShipsAction : ProposedShipAction
    {
        // Constructors
        /// <summary>
        /// Initializes the <see cref="ProposedUnloadShipsAction"/> class.
        /// </summary>
        /// <param name="priority">The matter priority.</param>
        /// <param name="dest">The destination.</param>
        /// <param name="sl">The ships.</param>
        public ProposedUnloadShipsAction(float priority, SPos dest, List<Ship> sl) : 
            base(priority)
        {
            this.Target = dest;
            // Ships are assigned directly from a copy of the list rather than through the normal
            // selection.
            this.AssignedShips = new List<Ship>(sl);
            // Runs with execution priority 2.0, versus 1.0 for founding colonies.
            ExecutionPriority = 2.0f;
        }

        /// <summary>
        /// Orders the action.
        /// </summary>
        public override void OrderAction()
        {
            List<int> ships = new List<int>(AssignedShips.Count);
            foreach (Ship s in AssignedShips)
            {
                // Only ships with unloading rights are included; others in the list stay loaded.
                if (s.AIUnloading == true)
                {
                    ships.Add(s.GetOrderTag());
                }
            }
            Order.AddUnloadOrder(this.Target, ships);
        }

        /// <summary>
        /// Determines whether the action has sufficient resources.
        /// </summary>
        /// <returns>true if the action has sufficient resources, false otherwise.</returns>
        public override bool HasSufficientResources()
        {
            // An empty ship list gives no resources, so the action is not carried out.
            return (AssignedShips.Count > 0);
        }

        /// <summary>
        /// Gets a <see cref="System.String"/> that represents the name of the unload.
        /// </summary>
        public override string ActionName
        {
            get 
            {
                return "Unload Ships at " + Target.LocationName;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the action needs a ship.
        /// </summary>
        /// <returns></returns>
        public override bool NeedsShip()
        {
            return false;  // after assigned - we are done
        }

        /// <summary>
        /// Subclasses override this to control what rights a ship ends up with.
        /// </summary>
        internal virtual void AssignUnloadingRights(Ship s, bool rights)
        {
            s.AIUnloading = rights;
        }
    }  // end class ProposedUnloadShipsAction


    /// <summary>
    /// Takes the same ships as an unload action but forces their unloading rights off and issues no
    /// order, so cargo stays on board.
    /// </summary>
    internal class ProposeKeepShipsLoadedAction : ProposedUnloadShipsAction
    {
        public ProposeKeepShipsLoadedAction(float priority, SPos dest, List<Ship> sl) :
            base(priority, dest, sl)
        {
        }

        public override string ActionName
        {
            get
            {
                return "Keep Ships Loaded at " + Target.LocationName;
            }
        }

        public override void OrderAction()
        {
            return;
        }

        internal override void AssignUnloadingRights(Ship s, bool rights)
        {
            s.AIUnloading = false;
        }


    }  // end class ProposeKeepShipsLoadedAction
}

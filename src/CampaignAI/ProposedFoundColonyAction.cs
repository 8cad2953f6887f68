namespace Armada2526.CampaignAI
{
    using Armada2526.CoreGame;
    using Armada2526.CoreTypes;
    
    /// <summary>
    /// Represents an action to found a colony.
    /// </summary>
    internal class ProposedFoundColonyAction : ProposedShipAction
    {
        // Fields
        private Race _foundingRace;
        private int level;

        // Constructors
        /// <summary>
        /// Initializes the <see cref="ProposedFoundColonyAction"/> class.
        /// </summary>
        /// <param name="priority">The matter priority.</param>
        /// <param name="dest">The destination.</param>
        /// <param name="p">The player.</param>
        public ProposedFoundColonyAction(float priority, SPos dest, Player p) : 
            base(priority, 1, 1)
        {      
            _foundingRace = p.Race;
            this.Target = dest;
            // The required founding level depends on the target and the player; ships below it are
            // filtered out.
            this.level = Rules.FoundingLevelRequired(Target, p);  // must ahve at least this level
            this.SetCapabilityFilter(CapabilityType.FoundColony, this.level);
            // A turn limit of 0 means the colony must be founded this turn, not planned for later.
            MaxTurnLimit = 0;       // must be done as soon as possible
            this.ExecutionPriority = 1.0f;
        }

        /// <summary>
        /// Gets the founding race.
        /// </summary>
        public Race FoundingRace
        {
            get { return _foundingRace; }
        }

        /// <summary>
        /// Orders the action.
        /// </summary>
        public override void OrderAction()
        {
            Order.AddFoundColonyOrder(this.Target, this.GetShipOrderTagsList());
        }
        
        /// <summary>
        /// Determines whether the action has sufficient resources.
        /// </summary>
        /// <returns>true if the action has sufficient resources, false otherwise.</returns>
        public override bool HasSufficientResources()
        {
            return (AssignedShips.Count >= MinimumShipsNeeded);
        }

        /// <summary>
        /// Gets a string representing the name of the found.
        /// </summary>
        public override string ActionName
        {
            get 
            {
                return "Found Colony at " + Target.LocationName + " with " + FoundingRace;
            }
        }

        /// <summary>
        /// Gets the priority for the ship.
        /// </summary>
        /// <param name="s">The ship.</param>
        /// <returns>the priority for the ship.</returns>
        public override float PriorityForShip(Ship s)
        {
            // A ship already cleared to unload is left to that work.
            if (s.AIUnloading == true) return 0.0f;  // don't want ship to be used for other purposes 
            // Only ships already at the target can found there, since the order is issued this
            // turn.
            if (s.Pos != Target) return 0.0f; 

            return base.PriorityForShip(s);
        }

        /// <summary>
        /// Calculates the value for the action.
        /// </summary>
        /// <param name="s">The ship.</param>
        /// <returns>The value for the action.</returns>
        public override float ValueForAction(Ship s)
        {
            // Same scoring as the ark-ship move: 100 less per level above the requirement, so the
            // least capable qualifying ship wins.
            return 1000 - (s.Type.Level(CapabilityType.FoundColony) - this.level) * 100;
        }
    }  // end class ProposedFoundColonyAction
}

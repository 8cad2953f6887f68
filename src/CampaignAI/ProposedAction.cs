/*
 * Models candidate AI campaign actions that compete for ships. Each action carries a priority,
 * links to the actions it depends on, and a test of whether it has enough resources. Ship actions
 * score each candidate ship in PriorityForShip: they filter by capability, scale by how many ships
 * are already assigned, scale by travel turns to Target, and multiply by a per-ship value from
 * Valuer or an override. AssignShip then records the ship and reports whether the action is
 * satisfied, CanProceed combines an action's own resources with its direct dependencies'
 * resources, and OrderAction issues the move orders. GetMonitorString builds debug text layer by
 * layer through the class levels.
 */
using System.Collections.Generic;
using Armada2526.Campaign;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.DebugAndTest;
using System;
using Cydato;

namespace Armada2526.CampaignAI
{
    /// <summary>
    /// Base for AI actions. Dependencies are kept as two lists per action, DependsOn and
    /// DependedOnBy, which MakeDependentOn and MakeMutuallyDependent fill in pairs so that each
    /// link is visible from both ends.
    /// </summary>
    internal abstract class ProposedAction
    {
        #region Fields
        /// <summary>
        /// Default MaxTurnLimit that the ProposedShipAction constructors apply, replacing this
        /// class's starting value of 1.
        /// </summary>
        public const int DefaultTimeLimit = 15;
        private List<ProposedAction> _dependsOn = new List<ProposedAction>();
        private List<ProposedAction> _dependedOnBy = new List<ProposedAction>();
        /// <summary>
        /// Priority given at construction. Priority can change later (Cancel sets it to 0) while
        /// this value stays for monitor output, which shows both when they differ.
        /// </summary>
        private float _originalPriority;
        private float _priority;
        /// <summary>
        /// MaxTurnLimit bounds the path search in PriorityForShip, with -1 meaning no limit.
        /// Timescale is the number of travel turns accepted there without a penalty.
        /// </summary>
        private int _maxTurnLimit = 1;
        private int _timescale = 1;
        private int _uniqueID;

        private float _executionPriority = 3;

        /// <summary>
        /// Counter shared by all actions. Each constructor takes its current value as UniqueID and
        /// then increments it, so the first action built gets 0.
        /// </summary>
        private static int _nextUniqueID = 0;
        #endregion //Fields

        #region Constructors
        public ProposedAction(float priority)
        {
            _originalPriority = priority;
            _priority = priority;
            _uniqueID = NextUniqueID++;
        }
        #endregion //Constructors

        #region Properties
        public abstract string ActionName { get; }
        public float OriginalPriority
        {
            get { return _originalPriority; }
            protected set { _originalPriority = value; }
        }
        public float Priority
        {
            get { return _priority; }
            protected set { _priority = value; }
        }
        public List<ProposedAction> DependsOn
        {
            get { return _dependsOn; }
        }
        public List<ProposedAction> DependedOnBy
        {
            get { return _dependedOnBy; }
            set { _dependedOnBy = value; }
        }
        public int MaxTurnLimit
        {
            get { return _maxTurnLimit; }
            set { _maxTurnLimit = value; }
        }
        public int Timescale
        {
            get { return _timescale; }
            set { _timescale = value; }
        }
        public int UniqueID
        {
            get { return _uniqueID; }
        }
        /// <summary>
        /// Setting this changes the ID that the next constructed action receives; it does not
        /// renumber existing actions.
        /// </summary>
        public static int NextUniqueID
        {
            get { return _nextUniqueID; }
            set { _nextUniqueID = value; }
        }
        public float ExecutionPriority
        {
            get { return _executionPriority; }
            set { _executionPriority = value; }
        }

        #endregion //Properties

        #region Methods
        #region MonitorRegion
        /// <summary>
        /// Builds a multi-line report: name, accepted or rejected with a reason, priority,
        /// dependency IDs and turn settings, with derivedInfo appended last. Overrides prepend
        /// their own lines to derivedInfo and call up, so each level's lines follow its base
        /// class's lines.
        /// </summary>
        public virtual string GetMonitorString(string derivedInfo)
        {
            bool ok = CanProceed();
            string s = ActionName + "\r\n";
            s += ok ? "Accepted\r\n" : "Rejected ";
            if (!ok)
            {
                // Only this action's own resources are tested for the reason. Any other failure is
                // reported as a dependency, including a false ExternalProceedTest on ship actions,
                // since CanProceed is virtual.
                if (!HasSufficientResources())
                    s += "Insufficient Resources\r\n";
                else
                    s += "Dependency can't proceed\r\n";
            }
            // Shows the original priority only when the current one differs, for example after
            // Cancel has dropped it to 0.
            s += "Priority " + Priority + (Priority != OriginalPriority ? "   Originally " + OriginalPriority : "")+ "\r\n";
            if (DependsOn.Count > 0)
            {
                s += "Depends On ";
                foreach (ProposedAction d in DependsOn)
                    s += d.UniqueID + ", ";
                s += "\r\n";
            }

            if (DependedOnBy.Count > 0)
            {
                s += "Depended On By ";
                foreach (ProposedAction d in DependedOnBy)
                    s += d.UniqueID + ", ";
                s += "\r\n";
            }
            s += "Max Turns " + MaxTurnLimit + "   Timescale " + Timescale + "\r\n";
            s += derivedInfo;
            return s;
        }
        /// <summary>
        /// Checks this action's resources, then each direct dependency's HasSufficientResources.
        /// The dependencies' own dependencies are not consulted, because CanProceed is not called
        /// on them.
        /// </summary>
        public virtual bool CanProceed()
        {
            if (!HasSufficientResources())
                return false;
            if (DependsOn.Count == 0)
                return true;
            foreach (ProposedAction pa in DependsOn)
            {
                if (!pa.HasSufficientResources())
                    return false;
            }
            return true;
        }
        public abstract void OrderAction();



        public abstract bool HasSufficientResources();

        /// <summary>
        /// Links both directions at once. The lists accept repeats, so linking the same pair twice
        /// adds a second entry on each side.
        /// </summary>
        public void MakeDependentOn(ProposedAction pa)
        {
            _dependsOn.Add(pa);
            pa._dependedOnBy.Add(this);
        }


        /// <summary>
        /// Registers the report under a key built from node, the ID, ACC or REJ, and the action
        /// name.
        /// </summary>
        public void Monitor(string node)
        {
            string pn = node + "\\ProposedAction " + UniqueID;
            string prefix = pn + " " + (CanProceed() ? "ACC " : "REJ ");
            prefix = prefix + ActionName + " ";
            Armada2526.DebugAndTest.Monitor.AddAIInfo(prefix, GetMonitorString(""));
        }
        /// <summary>
        /// Zeroes only the current priority; OriginalPriority, the dependency links and any
        /// assigned ships are left as they are.
        /// </summary>
        public void Cancel()
        {
            Priority = 0;
        }
        /// <summary>
        /// Links every pair in both directions, so with three actions each one ends with two
        /// entries in DependsOn and two in DependedOnBy. Starting j at i + 1 visits each pair once
        /// and never links an action to itself.
        /// </summary>
        public static void MakeMutuallyDependent(List<ProposedAction> actions)
        {
            for (int i = 0; i < actions.Count; i++)
            {
                ProposedAction pa1 = actions[i];
                for (int j = i + 1; j < actions.Count; j++)
                {
                    ProposedAction pa2 = actions[j];
                    pa1._dependsOn.Add(pa2);
                    pa2._dependedOnBy.Add(pa1);
                    pa2._dependsOn.Add(pa1);
                    pa1._dependedOnBy.Add(pa2);
                }
            }
        }

        #endregion  //MonitorRegion
        #endregion //Methods
    }


    /// <summary>
    /// Holds the ships assigned to an action and the rules for choosing them: a capability filter,
    /// minimum and maximum counts, travel limits to Target, and a per-ship valuer.
    /// </summary>
    internal abstract class ProposedShipAction: ProposedAction
    {
        #region Fields
        private List<Ship> _assignedShips;
        private int _minShipsNeed;
        /// <summary>
        /// A value of 0 means there is no upper limit on the ship count; NeedsShip and the count
        /// scaling in PriorityForShip both skip the limit when it is 0.
        /// </summary>
        private int _maxShipsNeeded;
        private CapabilityType _requiredCapability;
        private int _requiredLevel;
        private SPos _target;
        #endregion //Fields

        #region constructors
        /// <summary>
        /// Defaults are at least one ship, no maximum, a 15-turn path limit, construction cost as
        /// the valuer, and paths that avoid unstable wormholes.
        /// </summary>
        public ProposedShipAction(float priority) : base(priority)
        {
            _assignedShips = new List<Ship>();
            SharedShips = new List<Ship>();
            SharingInterests = new List<ProposedShipAction>();
            MinimumShipsNeeded = 1;
            MaxShipsNeeded = 0; // infinity
            MaxTurnLimit = DefaultTimeLimit;
            Valuer = ValuerDefault;
            MoveRestrictions = MovePath.MovementRestriction.NoUnstableWormholes;
        }

        /// <summary>
        /// Chains to the one-argument constructor first so that all defaults are set, then replaces
        /// the ship count limits.
        /// </summary>
        public ProposedShipAction(float priority, int min, int max) : this(priority)
        {
            MinimumShipsNeeded = min;
            MaxShipsNeeded = max;
        }
        #endregion //Constructors

        #region Properties
        public List<Ship> AssignedShips
        {
            get { return _assignedShips; }
            protected set { _assignedShips = value; }
        }
        public int MinimumShipsNeeded
        {
            get { return _minShipsNeed; }
            set { _minShipsNeed = value; }
        }
        public int MaxShipsNeeded
        {
            get { return _maxShipsNeeded; }
            set { _maxShipsNeeded = value; }
        }
        public CapabilityType RequiredCapability
        {
            get { return _requiredCapability; }
            protected set { _requiredCapability = value; }
        }
        public int RequiredLevel
        {
            get { return _requiredLevel; }
            set
            {
                _requiredLevel = value;
            }
        }
        public SPos Target
        {
            get { return _target; }
            set { _target = value; }
        }
        public PolicyManager.ShipValuer Valuer { get; set; }
        public List<ProposedShipAction> SharingInterests { get; private set; }
        public List<Ship> SharedShips { get; private set; }
        public MovePath.MovementRestriction MoveRestrictions { get; set; }

        /// <summary>
        /// When set, this delegate alone decides CanProceed, replacing the resource and dependency
        /// checks.
        /// </summary>
        public CanProceedTest ExternalProceedTest { get; set; }

        #endregion //Properties

        #region Methods
        public void SetRequiredCapability(CapabilityType ct, int level)
        {
            RequiredCapability = ct;
            RequiredLevel = level;
        }
        /// <summary>
        /// Adds the ship and returns whether the action now counts as satisfied. Derived classes
        /// change that rule through the virtual RecalcPrioritiesAfterAssignment.
        /// </summary>
        public virtual bool AssignShip(Ship s)
        {
            _assignedShips.Add(s);
            return RecalcPrioritiesAfterAssignment(s);
        }
        /// <summary>
        /// Base rule: the action is satisfied once the assigned count reaches MinimumShipsNeeded.
        /// </summary>
        public virtual bool RecalcPrioritiesAfterAssignment(Ship s)
        {
            if (_assignedShips.Count >= MinimumShipsNeeded)
                return true;
            return false;
        }
        public virtual  bool NeedsShip()
        {
            if (MaxShipsNeeded != 0 && _assignedShips.Count >= MaxShipsNeeded)
                return false;
            // Others can filter.

            return true;
        }
        /// <summary>
        /// Scores a ship for this action, where 0 means unusable. A ship below the required
        /// capability level scores 0. Once the minimum is met and a maximum exists, the priority
        /// falls linearly to 0 at the maximum. Travel longer than Timescale turns lowers it, and
        /// the result is finally multiplied by ValueForAction.
        /// </summary>
        public virtual float PriorityForShip(Ship s)
        {
            if (RequiredCapability != null)
            {
                if (s.Type.Capabilities.CapabilityLevel(RequiredCapability) < RequiredLevel)
                    return 0;
            }
            float priority = Priority;
            int n = _assignedShips.Count;
            if (n >= MinimumShipsNeeded && MaxShipsNeeded != 0)
            {
                if (n == MaxShipsNeeded)
                    return 0;
                // Linear falloff between the limits: with min 2, max 6 and 3 assigned, the factor
                // is 1 - 1/4 = 0.75.
                float factor = 1 - ((float)n - (float)MinimumShipsNeeded) / (MaxShipsNeeded - MinimumShipsNeeded);
                priority *= factor;
            }
            MoveCaps mc = new MoveCaps(s);
            // A MaxTurnLimit of -1 means unlimited and is passed to the path search as
            // float.MaxValue.
            float maxTurns = MaxTurnLimit == -1 ? float.MaxValue : MaxTurnLimit;
            int turns = PathManager.GetTurns(s.Pos, Target, s.ControlPlayer, mc, MoveRestrictions, maxTurns);

            if (turns == -1) // can't get there in time allowed, None.
                return 0;
                // can make it in time, check
                if (turns > Timescale)
                {
                    // Travel within Timescale turns keeps the full priority. Beyond that, the
                    // priority is scaled by Timescale/turns, so Timescale 3 with 6 turns halves
                    // it. With Timescale 0 the priority is replaced outright by 1/(turns+1), so 4
                    // turns gives 0.2 whatever Priority was.
                    if (Timescale != 0)
                        priority *= (float)Timescale / (float)turns;
                    else
                        priority = 1f / (turns + 1);
                }
            
            // The per-ship value is applied last, so a zero from ValueForAction makes the ship
            // unusable regardless of distance.
            priority *= ValueForAction(s);
            return priority;

        }

        /// <summary>
        /// Lower number of actions are more desirable.  If ships have different roles, return a weighting.
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public virtual float ValueForAction(Ship s)
        {
            // Delegates to Valuer, which defaults to construction cost; derived classes either
            // override this method or replace Valuer.
            return Valuer(s);
        }


        /// <summary>
        /// Specialized further in derived classes.  this just defaults to set the required capability.
        /// </summary>
        /// <param name="ct"></param>
        /// <param name="level"></param>
        public void SetCapabilityFilter(CapabilityType ct, int level)
        {
            // Has the same effect as SetRequiredCapability.
            RequiredCapability = ct;
            RequiredLevel = level;
        }
        #region Order Utility methods
        /// <summary>
        /// Returns one order tag per assigned ship, in assignment order, with the list capacity
        /// preset to the ship count.
        /// </summary>
        public List<int> GetShipOrderTagsList()
        {
            List<int> ovl = new List<int>(AssignedShips.Count);
            foreach (Ship s in AssignedShips)
            {
                ovl.Add(s.GetOrderTag());
            }
            return ovl;
        }
        // This method creates a more convenient way of issuing orders
        // when the ship is not yet at the destination.  It seems extraordinary that
        // the game is not capable of ignoring change moce orders when the change to the dest is the same
        // as set by ordere to the fleet. But the game doesn't. So we check for that here and don't issue
        // such additional orders.
        public static List<int> GetChangeOrderTagsList(List< Ship> ships, SPos dest)
        {

            // Groups ships with Utils.Group using a same-position test and builds a MoveCaps for
            // each group as a whole. A ship's tag is kept only if its fleet's destination differs
            // from dest or its fleet's MoveCaps differ from the group's, so ships already heading
            // to dest with matching movement get no new order.
            List<int> ovl = new List<int>(ships.Count);
            List<List<Ship>> alls = Utils.Group<Ship>(ships, delegate(Ship x, Ship y) { return x.Pos == y.Pos; });
            foreach (List<Ship> same in alls)
            {
                MoveCaps mc = new MoveCaps(same, same[0].ControlPlayer);
                foreach (Ship s in same)
                {
                    Fleet f = s.Fleet;
                    if (f.Destination != dest || !f.MoveCaps.Equals(mc))      // if no change not required.
                        ovl.Add(s.GetOrderTag());
                }
            }
            return ovl;
        }
        #endregion
        #region Sharing support
        public virtual bool CanShareShips { get { return false; } }
        public virtual bool InterestedInSharedShip(Ship s) { return false; }  // not generally
        public virtual bool CamSharedShip(Ship s, ProposedShipAction sa) { return false; }
        public virtual float PriorityForSharedShip(Ship s, ProposedShipAction sa) { return 0f; }
        /// <summary>
        /// Records the shared ship here and registers this action in sa's SharingInterests. The
        /// Contains check stops repeated shares with the same action from adding duplicates.
        /// </summary>
        public virtual void AssignSharedShip(Ship s, ProposedShipAction sa)
        {
            SharedShips.Add(s);
            if (!sa.SharingInterests.Contains(this))
                sa.SharingInterests.Add(this);
        }
        /// <summary>
        /// Removes the ship only; this action stays listed in sa's SharingInterests.
        /// </summary>
        public virtual void RemoveSharedShip(Ship s, ProposedShipAction sa)
        {
            SharedShips.Remove(s);
        }
        public virtual bool RecalcPrioritiesAfterSharedAssignment( Ship s){ return false;}
        #endregion
        #region Monitor Support
        /// <summary>
        /// Compact summary used as the object's text. Unlike GetMonitorString, it shows
        /// OriginalPriority and no dependency data.
        /// </summary>
        public override string ToString()
        {
            string s = ActionName + " Pri " + OriginalPriority + "\nAlloc " + _assignedShips.Count + "Min " + MinimumShipsNeeded + "Max " + MaxShipsNeeded;
            if (RequiredCapability != null)
                s += "\n Capability " + RequiredCapability + " " + RequiredLevel;
            return s;
        }
        /// <summary>
        /// Builds the destination, ship count and capability lines and passes them, followed by
        /// derivedInfo, to the base report, so they appear after the base lines.
        /// </summary>
        public override string GetMonitorString(string derivedInfo)
        {
            string s = "Destination " + Target.LocationName + "\r\n";
            s += "Ships Allocated " + _assignedShips.Count + "   :Min " + MinimumShipsNeeded + " Max " + MaxShipsNeeded + "\r\n";
            if (RequiredCapability != null)
                s += "\n Capability " + RequiredCapability.Name + " " + RequiredLevel + "\r\n";

            {
                return base.GetMonitorString(s + derivedInfo);
        }
        }
        public override bool CanProceed()
        {
            if (ExternalProceedTest != null)
                return ExternalProceedTest(this);
            return base.CanProceed();
        }
        #endregion

        #region Valuers
        /// <summary>
        /// Default per-ship value is the ship type's construction cost. It is static so the
        /// constructor can assign it; ValuerEscort is an instance method, bound to the action it is
        /// taken from.
        /// </summary>
        public static float ValuerDefault(Ship s) { return s.Type.ConstructionCost; }
        public float ValuerEscort(Ship s) { return PolicyManager.GetValueAsAirToAir(s); }
        #endregion
        
        #endregion //Methods
    }

    /// <summary>
    /// Moves its assigned ships to Target. The speed filter runs before the base scoring, so slow
    /// ships skip the path search.
    /// </summary>
    internal class ProposedGatherShipsAction : ProposedShipAction
    {
        #region  Fields
        /// <summary>
        /// Ships whose type speed is below this value score 0. It starts at 0 until set.
        /// </summary>
        private int _minSpeed;
        #endregion //Fields

        #region Constructors
        public ProposedGatherShipsAction(SPos pos, float priority, int min, int max) : base(priority, min, max)
        {
            Target = pos;
        }
        #endregion //Constructors

        #region Properties
        public int MinSpeed
        {
            get { return _minSpeed; }
            set { _minSpeed = value; }
        }
        #endregion //Properties

        #region Methods
        public override string ActionName
        {
            get { return "Gather Ships at " + Target.LocationName; }
        }
        public override float PriorityForShip(Ship s)
        {
            if (s.Type.Speed < MinSpeed)
                return 0;
            return base.PriorityForShip(s);
        }
        public UInt32 AiTag { get; set; }
        /// <summary>
        /// Sends a single move order to Target, tagged with AiTag, covering only the ships whose
        /// fleets are not already going there with the same movement.
        /// </summary>
        public override void OrderAction()
        {
            List<int> l = GetChangeOrderTagsList(AssignedShips, Target);
            Order.AddMoveOrder(Target, l, MoveRestrictions, AiTag);
        }
        /// <summary>
        /// Requires at least one ship even when MinimumShipsNeeded has been set to 0, and at least
        /// the minimum otherwise.
        /// </summary>
        public override bool HasSufficientResources()
        {
            if (AssignedShips.Count == 0)
                return false;
            if (AssignedShips.Count < MinimumShipsNeeded)
                return false;

            return true;
        }
        #endregion //Methods
    }

    /// <summary>
    /// Gathers transports. Ships need at least TransportCapacity of transport capacity and are
    /// valued by their worth as transports rather than by Valuer.
    /// </summary>
    internal class ProposedGatherTransportsAction : ProposedGatherShipsAction
    {
        #region Fields
        private int _transportCapacity;
        private bool _allowLoaded;
        #endregion //Fields

        #region constructors
        /// <summary>
        /// The parameter order differs from the base constructor: level comes first, then min, max,
        /// pos and priority.
        /// </summary>
        public ProposedGatherTransportsAction(int level, int min, int max, SPos pos, float priority) : base(pos, priority, min, max)
        {
            TransportCapacity = level;
        }
        #endregion //Constructors

        #region Properties
        public int TransportCapacity
        {
            get { return _transportCapacity; }
            set { _transportCapacity = value; }
        }


        /// <summary>
        /// Rejects ships with too little capacity, then rejects loaded ships not marked for
        /// unloading unless AllowLoaded is set, before the base distance and count scoring runs.
        /// </summary>
        public override float PriorityForShip(Ship s)
        {
            if (s.Type.TransportCapacity < TransportCapacity)
                return 0;
            // if it is loaded and not scheduled to unload, we probably don't want that.
            // Not a hard disqualification in case hard to find AI ships other wise.
            if (!AllowLoaded && s.Cargo != null && !s.AIUnloading)
                return 0;
            return base.PriorityForShip(s);
        }
        public bool AllowLoaded
        {
            get { return _allowLoaded; }
            set { _allowLoaded = value; }
        }
        public override string ActionName
        {
            get { return "Gather Transports at " + Target.LocationName; }
        }
        #endregion //Properties

        #region Methods
        public override string GetMonitorString(string derivedInfo)
        {
            string s = "Transport Level " + TransportCapacity + "\r\n";

            return base.GetMonitorString(s + derivedInfo);
        }
        /// <summary>
        /// Does not call Valuer, so assigning a Valuer has no effect on transport actions.
        /// </summary>
        public override float ValueForAction(Ship s)
        {
            return PolicyManager.GetValueAsTransport(s);
        }
        #endregion //Methods
    }

    /// <summary>
    /// Gathers warships until the assigned strength, summed from each ship's escort value, reaches
    /// the needed strength. The ship count itself is unbounded (min 1, max 0).
    /// </summary>
    internal abstract class ProposedGatherWarShipsAction : ProposedGatherShipsAction
    {
        #region  Fields
        private float _strengthNeeded;
        #endregion //Fields

        #region Constructors
        public ProposedGatherWarShipsAction(SPos pos, float priority, float strengthNeeded, int turns)
            : base(pos, priority, 1, 0)
        {
            _strengthNeeded = strengthNeeded;
            // The same turn count both limits the path search and sets the travel window that
            // carries no penalty.
            MaxTurnLimit = turns;
            Timescale = turns;
        }
        #endregion //Constructors

        #region Properties
        public float StrengthNeeded
        {
            get { return _strengthNeeded; }
        }
        public float StrengthAssigned
        {
            get { return _strenghtAssigned; }
            protected set { _strenghtAssigned = value; }
        }
        #endregion //Properties

        #region Methods
        public override string ActionName
        {
            get { return "Gather Warships at " + Target.LocationName; }
        }
        public override string GetMonitorString(string derivedInfo)
        {
            string s = "Strength Value " + StrengthNeeded + ":  Assigned " + StrengthAssigned + "\r\n";

            return base.GetMonitorString(s + derivedInfo);
        }
        /// <summary>
        /// Once the assigned strength exceeds the need, further ships are discounted by
        /// needed/(assigned×3). For example, needing 10 with 15 assigned multiplies the score by
        /// 10/45, about 0.22.
        /// </summary>
        public override float PriorityForShip(Ship s)
        {
            float res = base.PriorityForShip(s);
            if (StrengthAssigned > StrengthNeeded)
                res *= StrengthNeeded / (StrengthAssigned * 3);
            return res;
        }
        /// <summary>
        /// Keeps accepting ships until the assigned strength reaches twice the need, ignoring
        /// MaxShipsNeeded.
        /// </summary>
        public override bool NeedsShip()
        {
            return StrengthAssigned < 2 * StrengthNeeded;
        }
        /// <summary>
        /// Strength is added before the base call, so the RecalcPrioritiesAfterAssignment check
        /// that the base call triggers already sees the new total.
        /// </summary>
        public override bool AssignShip(Ship s)
        {
            StrengthAssigned += PolicyManager.GetValueAsEscort(s);
            return base.AssignShip(s);
        }
        /// <summary>
        /// Satisfied by strength alone, not by the minimum ship count.
        /// </summary>
        public override bool RecalcPrioritiesAfterAssignment(Ship s)
        {
            if (StrengthAssigned < StrengthNeeded)
                return false;

            // No priority recalc as other ships would not be valuable due to number; but they could be otherwise valuable so priority accurately dealing
            // with multiple needs is hard, and may not be worth the cost.
            return true;
        }
        private float _strenghtAssigned;
        public override bool HasSufficientResources()
        {
            return base.HasSufficientResources();
        }

        #endregion //Methods
    }

    /// <summary>
    /// Escort gathering with a 1000-turn limit for both the path search and Timescale.
    /// </summary>
    internal class ProposeGatherEscortsAction : ProposedGatherWarShipsAction
    {
        #region Constructors
        public ProposeGatherEscortsAction(SPos pos, float priority, float strengthNeeded)
            : base(pos, priority, strengthNeeded, 1000)
        {
            Valuer = ValuerEscort;
        }
        #endregion Constructors
        #region Methods
        public override string ActionName
        {
            get { return "Gather Escorts at " + Target.LocationName; }
        }

        public override float PriorityForShip(Ship s)
        {
            // For each ship-action dependency that scores this ship above 1, this score is capped
            // one below that score, so an own score of 10 against a dependency's 8 gives 7. With
            // several dependencies the lowest cap applies, because p is updated as the loop goes.
            float p = base.PriorityForShip(s);
            // do not pick ships that would also be selected by a dependency
            foreach (ProposedAction pa in DependsOn)
            {
                if (pa is ProposedShipAction)
                {
                    float p2 = (pa as ProposedShipAction).PriorityForShip(s);
                    if (p > p2 - 1 && p2 > 1)
                        p = p2 - 1;
                }
            }
            return p;
        }

        /// <summary>
        /// Destroyers are more effective as escorts than as regular ships.
        /// Ideally we're vary where this ship is and hence appropriate its escort value given our needs and location.
        /// We might replace it with a more local ship.
        /// </summary>
        /// <param name="s"></param>
        public override float ValueForAction(Ship s)
        {
            // Never return transports or projectors as escorts.
            if (s.Type.Capabilities.HasCapability(CapabilityType.FoundColony))
                return 0;
            // Other ships are worth their escort value, the same measure AssignShip adds to
            // StrengthAssigned.
            return PolicyManager.GetValueAsEscort(s);
        }
        #endregion //Methods
    }
}

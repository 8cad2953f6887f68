/*
 * Runs one campaign turn of AI decisions for a player, human or computer. The constructor builds
 * the managers, each with a back-reference to this object. DoTurn sets the static Current and
 * clears the proposal pools. It then runs the managers in a fixed order; they file proposals
 * through AddProposedAction into either the main pool or the auto-manage pool. ResourceManager
 * then allocates cargo, unloading rights and ships to those proposals. The actions are sorted by
 * ExecutionPriority and ordered, and production and research follow. Proposal pools and Random are
 * not serialised: OnDeserialized recreates the pools, and OnBeginRound reseeds Random for every
 * player.
 */
using System;
using System.Collections.Generic;
using Armada2526.CoreGame;
using System.Runtime.Serialization;
using Armada2526.DebugAndTest;

namespace Armada2526.CampaignAI
{
    /// <summary>
    /// Stores data used by the AI during a turn, and this is delegated to several managers. 
    /// NOTE: Since AIPlayers are serialised with the campagin save, care must be taken with the data.
    /// Some fields wont survive serialisation or will not deserialise well.
    /// 1) Variables of a primitive type that only persist through event blocks should be placed into the static data area, AIPlayer manages this by DoTurn().
    /// 2) Variables of a definition type (like Fleet) should be stored as singlePlayerGUID in their class, which will serialise properly. 
    /// 3) Reference types that contain collections of definition types should be deserialised manually, by using the OnDeserialization attribute.
    /// </summary>
    [Serializable]
    internal class AIPlayer
    {
        /// <summary>
        /// Whether this player is Human decides which pools are ordered and whether messages are
        /// processed.
        /// </summary>
        Player _player;

        /// <summary>
        /// Working lists for one turn, emptied at the start of DoTurn. Because they are
        /// NonSerialized, their initializers do not rerun on load, so OnDeserialized rebuilds them.
        /// </summary>
        [NonSerialized]
        private List<ProposedAction> _proposedActions = new List<ProposedAction>();
        [NonSerialized]
        private List<ProposedShipAction> _proposedShipActions = new List<ProposedShipAction>();
        [NonSerialized]
        private List<ILoader> _proposedLoadingList = new List<ILoader>();
        [NonSerialized]
        private List<ProposedUnloadShipsAction> _proposedUnloadingList = new List<ProposedUnloadShipsAction>();

        /// <summary>
        /// Auto-manage pool. It is filled when AddProposedAction is called with useAutoManagePool
        /// true, and DoTurn allocates and orders it only for human players.
        /// </summary>
        [NonSerialized]
        private List<ProposedAction> _AMProposedActions = new List<ProposedAction>();
        [NonSerialized]
        private List<ProposedShipAction> _AMProposedShipActions = new List<ProposedShipAction>();
        [NonSerialized]
        private List<ILoader> _AMProposedLoadingList = new List<ILoader>();
        [NonSerialized]
        private List<ProposedUnloadShipsAction> _AMProposedUnloadingList = new List<ProposedUnloadShipsAction>();


        /// <summary>
        /// Null after deserialisation until OnBeginRound assigns it; NextAIRandom reads it through
        /// Current.
        /// </summary>
        [NonSerialized]
        private Random Random;

        private PopulationManager _populationManager;
        private ResourceManager _resourceManager;
        private ProductionManager _productionManager;
        private FinanceManager _financeManager;
        private MilitaryManager _militaryManager;
        private IntellManager _intellManager;


        public AIPlayer(Player p)
        {
            this._player = p;

            GlobalDirector = new GlobalDirector(this);

            _intellManager = new IntellManager(this);
            _resourceManager = new ResourceManager(this);
            _financeManager = new FinanceManager(this);
            _populationManager = new PopulationManager(this);
            _militaryManager = new MilitaryManager(this);
            _productionManager = new ProductionManager(this);
            this.Relations = new RelationshipManager(this);
            this.FacilityManager = new FacilityManager(this);
            this.ResearchManager = new ResearchManager(this);
            ConcPointManager = new ConcentrationPointManager(this);
            ExplorationManager = new ExplorationManager(this);
        }

        public void Init()
        {
            Relations.Init();
        }

        /// <summary>
        /// Current is set first because the static random helpers read it while the managers run.
        /// The progress counter and the proposal ID counter restart at zero each turn.
        /// </summary>
        public void DoTurn()
        {
            AIPlayer.Current = this;

            progressCounter = 0;

            ProposedAction.NextUniqueID = 0;
            ReportProgress(Cydato.StringDB.LOC[847]);

            ProposedShipActions.Clear();
            ProposedActions.Clear();
            ProposedLoadingList.Clear();
            ProposedUnloadingList.Clear();

            AMProposedActions.Clear();
            AMProposedLoadingList.Clear();
            AMProposedUnloadingList.Clear();
            AMProposedShipActions.Clear();

            Monitor.AddAIInfo("AIPlayer", "");
            if (Player.Human) Monitor.AddAIInfo("Auto Ships", "");


            // A frozen player returns with empty pools, so nothing is allocated, ordered, produced
            // or researched this turn.
            if (Frozen) return;

            ResourceManager.CreateInventory();



            // Incoming messages are handled here only for computer players.
            if (!Player.Human)
            {
                //create a copy of the list, so we can delete messages as we go
                List<PlayerMessageBase> pl = new List<PlayerMessageBase>(Player.Messages());

                foreach (PlayerMessageBase pm in pl)
                {
                    pm.AIProcess();
                }
                Player.RemoveExpiredMessages();
            }

            ConcPointManager.DoTurn();
            IntellManager.Analyse();
            GlobalDirector.DoTurn();
            ResearchManager.DoTurn();
            Relations.DoTurn();
            FinanceManager.SetBudgets();	//because some of the above may affect the budgets, we must do this at this point
            IntellManager.Update();
            PopulationManager.DoTurn(); //can effect resources/industry
            ExplorationManager.DoTurn();
            MilitaryManager.DoTurn();//this must be before the population management, as it calls some scrapping of ships which may reduce sustenance. 
            PopulationManager.CareForStrayTransports();
            FacilityManager.DoTurn();

            ReportProgress(Cydato.StringDB.LOC[848]);

            Monitor.AppendAIInfo("AIPlayer", "Proposed Ship Actions      " + this._proposedShipActions.Count);
            Monitor.AppendAIInfo("AIPlayer", "Proposed Loading Actions   " + this._proposedLoadingList.Count);
            Monitor.AppendAIInfo("AIPlayer", "Proposed Unloading Actions " + this._proposedUnloadingList.Count);

            //Allocate loadables before ships, because unloads free up cargo capacity which may be used advantageously
            ResourceManager.AllocateLoadableResources(ProposedLoadingList);
            ResourceManager.AllocateUnloadingRights(ProposedUnloadingList);
            // The main pool draws on ResourceManager.Ships, and the auto-manage pool below draws
            // on AMShips.
            ResourceManager.AllocateShips(this.ProposedShipActions, ResourceManager.Ships);
            

            if (Player.Human)
            {
                ReportProgress(Cydato.StringDB.LOC[849]);
                ResourceManager.AllocateLoadableResources(AMProposedLoadingList);
                ResourceManager.AllocateUnloadingRights(AMProposedUnloadingList);
                ResourceManager.AllocateShips(AMProposedShipActions, ResourceManager.AMShips);
            }

            ReportProgress(Cydato.StringDB.LOC[850]);

            // Ascending ExecutionPriority, so priorities 3, 1, 2 are ordered 1, 2, 3. List.Sort is
            // not stable, so equal priorities have no fixed order.
            ProposedActions.Sort(delegate(ProposedAction pa1, ProposedAction pa2) 
            {
                return pa1.ExecutionPriority > pa2.ExecutionPriority ? 1 : (pa1.ExecutionPriority < pa2.ExecutionPriority ? -1 : 0);
            });

            if (!Player.Human)
            {
                // On LAN games only one machine issues these orders; see OrderOnThisMachine.
                if (OrderOnThisMachine())
                {
                    foreach (ProposedAction pa in ProposedActions)
                    {
                        if (pa.CanProceed())
                           pa.OrderAction();
                    }
                }
            }
            else
            {
                AMProposedActions.Sort(delegate(ProposedAction pa1, ProposedAction pa2)
                {
                    return pa1.ExecutionPriority > pa2.ExecutionPriority ? 1 : (pa1.ExecutionPriority < pa2.ExecutionPriority ? -1 : 0);
                });

                if (OrderOnThisMachine())
                {
                    // Auto-manage orders are built, run at once, and then the normal order list is
                    // restored. Leaving out RevertToNormalOrders would leave later orders in
                    // immediate mode.
                    Order.SwitchToImmediateOrders();

                    Order.ClearOrders();

                    foreach (ProposedAction pa in AMProposedActions)
                    {
                        if (pa.CanProceed())
                            pa.OrderAction();
                    }

                    Order.ExecuteOrders(true);

                    //for PBEM, we pass the data ahead whilst doing the ProposedActions. But at this point, we are in a trally.
                    //so its easier just to clear the orders, and then revert back to the proper list afterwards
                    if (Game.MultiplayerType == Game.GameType.PBEM)
                    {
                        Order.ClearOrders();
                    }

                    Order.RevertToNormalOrders();
                }

                //Set paths for all fleets that not currently waiting
                //This is done so that the human player sees what the auto-manage fleet is doing, as this process
                //was pending until the orders are executed.
                foreach (Campaign.Fleet f in Campaign.Fleet.FleetsOf(Player))
                {
                    // Only fleets that are moving and still have no path get one.
                    if (f.IsWaitingForOrders() == false 
                        && f.Destination != f.Pos
                        && f.Path == null)
                    {
                        f.SetPath();
                    }
                }
            }

            ReportProgress(Cydato.StringDB.LOC[851]);

            PopulationManager.PostAllocation();
            ExplorationManager.PostAllocation();
            MilitaryManager.PostAllocation();
            ResourceManager.PostAllocation();
            ConcPointManager.Monitor();

            // Sorts a copy by Priority, highest first, so the execution order of ProposedActions
            // is left alone.
            if (Properties.Settings.Default.AIDebugInfoTurnsToSave > 0)
            {
                List<ProposedAction> sortCopy = new List<ProposedAction>(ProposedActions);

                sortCopy.Sort(delegate(ProposedAction pa1, ProposedAction pa2)
                {
                    return pa1.Priority > pa2.Priority ? -1 : (pa1.Priority < pa2.Priority ? 1 : 0);
                });

                foreach (ProposedAction pa in sortCopy)
                {
                    pa.Monitor("AIPlayer");
                }
                if (Player.Human)
                {
                    foreach (ProposedAction pa in AMProposedActions)
                    {
                        pa.Monitor("Auto Ships");
                    }
                }
            }


            ReportProgress(Cydato.StringDB.LOC[852]);
            ProductionManager.DoProduction();

            ResearchManager.AllocateResearch();

        }


        /// <summary>
        /// The type tests are independent, so one action can go into several lists. A
        /// ProposedShipAction that also implements ILoader lands in three of them.
        /// </summary>
        public void AddProposedAction(ProposedAction pa, bool useAutoManagePool)
        {
            if (useAutoManagePool)
            {
                AMProposedActions.Add(pa);
                if (pa is ProposedShipAction) AMProposedShipActions.Add(pa as ProposedShipAction);
                if (pa is ILoader) AMProposedLoadingList.Add(pa as ILoader);
                if (pa is ProposedUnloadShipsAction) AMProposedUnloadingList.Add(pa as ProposedUnloadShipsAction);
            }
            else
            {
                ProposedActions.Add(pa);
                if (pa is ProposedShipAction) ProposedShipActions.Add(pa as ProposedShipAction);
                if (pa is ILoader) ProposedLoadingList.Add(pa as ILoader);
                if (pa is ProposedUnloadShipsAction) ProposedUnloadingList.Add(pa as ProposedUnloadShipsAction);
            }
        }

        public void AddProposedAction(ProposedAction pa)
        {
            AddProposedAction(pa, false);
        }

        /// <summary>
        /// Outside LAN games every machine orders. On LAN, a human's actions are ordered only on
        /// that player's local machine and a computer player's only on the host.
        /// </summary>
        public bool OrderOnThisMachine()
        {
            if (Game.MultiplayerType != Game.GameType.LAN) return true;
            if (Player.Human)
                return Player.LocalHuman;
            return PBEM.CampaignNetworkHandler.IsHost;
        }

        #region Properties / References

        public Player Player
        {
            get { return _player; }
        }

        public bool Frozen
        {
            get;
            set;
        }

        public List<ProposedAction> ProposedActions
        {
            get { return _proposedActions;}
        }

        public List<ProposedShipAction> ProposedShipActions
        {
            get { return _proposedShipActions;}
        }

        public List<ILoader> ProposedLoadingList
        {
            get { return _proposedLoadingList; }
        }

        public List<ProposedUnloadShipsAction> ProposedUnloadingList
        {
            get { return _proposedUnloadingList; }
        }

        public PopulationManager PopulationManager
        {
            get { return _populationManager; }
        }

        public ResourceManager ResourceManager
        {
            get { return _resourceManager; }
        }

        public ProductionManager ProductionManager
        {
            get { return _productionManager; }
        }

        public FinanceManager FinanceManager
        {
            get { return _financeManager; }
        }

        public MilitaryManager MilitaryManager
        {
            get { return _militaryManager; }
        }

        public IntellManager IntellManager
        {
            get { return _intellManager; }
        }

        public RelationshipManager Relations { get; private set; }

        public FacilityManager FacilityManager { get; private set; }

        public ResearchManager ResearchManager { get; private set; }

        public GlobalDirector GlobalDirector { get; private set; }

        public ConcentrationPointManager ConcPointManager { get; private set; }

        public ExplorationManager ExplorationManager { get; private set; }

        //version for auto manage
        public List<ProposedAction> AMProposedActions { get { return _AMProposedActions; } }
        public List<ProposedShipAction> AMProposedShipActions { get { return _AMProposedShipActions; } }
        public List<ILoader> AMProposedLoadingList { get { return _AMProposedLoadingList; } }
        public List<ProposedUnloadShipsAction> AMProposedUnloadingList { get { return _AMProposedUnloadingList; } }
        #endregion

        #region Serialisation/Deserialization
        /// <summary>
        /// Recreates the NonSerialized pools. A loaded player without a ConcentrationPointManager
        /// gets one seeded from the military manager's attack targets, and a missing
        /// ExplorationManager is created.
        /// </summary>
        [OnDeserialized]
        void OnDeserialized(StreamingContext context)
        {
            _proposedActions = new List<ProposedAction>();
            _proposedShipActions = new List<ProposedShipAction>();
            _proposedLoadingList = new List<ILoader>();
            _proposedUnloadingList = new List<ProposedUnloadShipsAction>();
            _AMProposedActions = new List<ProposedAction>();
            _AMProposedShipActions = new List<ProposedShipAction>();
            _AMProposedLoadingList = new List<ILoader>();
            _AMProposedUnloadingList = new List<ProposedUnloadShipsAction>();

            //these were added with DS15
            if(ConcPointManager == null)
            {
                ConcPointManager = new ConcentrationPointManager(this);

                foreach (AttackManager.AttackTarget target in MilitaryManager.AttackManager.AttackTargets)
                {
                    ConcPointManager.AddTarget(target);
                }
            }
            if (ExplorationManager == null)
            {
                ExplorationManager = new ExplorationManager(this);
            }
        }
        #endregion

        #region statics
        /// <summary>
        /// Draws from Current's Random, so DoTurn must have set Current and OnBeginRound must have
        /// seeded it. Random.Next gives 0 to n-1, returns 0 for n = 0 and throws for negative n.
        /// </summary>
        public static int NextAIRandom(int n)
        {
            int a = Current.Random.Next(n);
            //if it happens to be the same as n, ensure we still get 0-(n-1)
            if (a == n && n > 0) return NextAIRandom(n);
            return a;
        }

        /// <summary>
        /// Returns a value from n1 up to but not including n2; Random.Next throws when n1 &gt; n2.
        /// </summary>
        public static int NextAIRandom(int n1, int n2)
        {
            int a = Current.Random.Next(n1, n2);
            if (a == n2 && n1 < n2) return NextAIRandom(n1, n2);
            return a;
        }

        /// <summary>
        /// BackgroundWorker DoWork handler; its argument must be the AIPlayer. An exception only
        /// logs its message to Monitor and is not rethrown, so the worker finishes without an
        /// error.
        /// </summary>
        public static void DoTurnAsync(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            AIPlayer p = (AIPlayer)e.Argument;

            try
            {
                p.DoTurn();
            }
            catch (Exception x)
            {
                Monitor.AddAIInfo("Exception Occurred", x.Message);
            }
        }

        /// <summary>
        /// Each player's seed is the next GameRandom draw taken in Game.players order, so the seeds
        /// depend on that order.
        /// </summary>
        public static void OnBeginRound()
        {
            foreach (Player p in Game.players)
            {
                int n = Armada.GameRandom.Next();
                p.AIPlayer.Random = new Random(n);
            }


            IntellManager.OnBeginRound();
        }

        /// <summary>
        /// Shares one static counter across all players; DoTurn resets it to zero.
        /// </summary>
        public static void ReportProgress(string message)
        {
            progressCounter++;
            Game.ReportAIProgress(progressCounter, message);

        }

        public static AIPlayer Current
        {
            get 
            {
                return _current;
            }
            set
            {
                _current = value;
            }
        }

        private static int progressCounter;
        private static AIPlayer _current = null;
        #endregion
    }//end of class
}//end of namespace

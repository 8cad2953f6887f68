/*
 * Keeps the whole campaign's state in static members and drives its round cycle as a GamePhase
 * state machine. AdvancePhase moves from StartOfRound through each queued player's turn, then
 * EndRound (orders and fleet movement), ResolveBattles, PostBattle (economy, elimination, victory)
 * and back to BeginRound; most of these steps end by calling AdvancePhase again. Each turn that is
 * not a PBEM local human's order entry runs the player's AIPlayer on a BackgroundWorker, and the
 * completion handler may call EndPlayerTurn, which takes the next player from a turn queue or
 * advances the phase. Saving copies every static into a GameSaveHelper serialized with
 * BinaryFormatter; on load its OnDeserialized callback writes them back, so PrepareForNewGame has
 * to run before deserializing. LAN and PBEM games add wait phases, network hand-offs, file sends
 * and reseeding of the shared random generator at fixed points.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using Armada2526.Battle.UI;
using Armada2526.Campaign;
using Armada2526.CampaignAI;
using Armada2526.CampaignUI;
using Armada2526.CoreTypes;
using Armada2526.DebugAndTest;
using Armada2526.HelpAndAdvice;
using Armada2526.PBEM;
using Armada2526.Properties;
using Armada2526.SharedUI;
using Cydato;

namespace Armada2526.CoreGame
{
	internal static class Game
	{
		// A helper class for serializing and deserializing game data
		[Serializable()]
		public class GameSaveHelper
		{
			/// <summary>
			/// Field initializers do not run when BinaryFormatter rebuilds an object, so after a
			/// load this holds the version written in the file. OnDeserialized uses it to skip data
			/// that older files lack.
			/// </summary>
			private int saveVersion = Game.SaveGameVersion;

			/// <summary>
			/// The public fields below mirror Game statics one for one. The private ones gather
			/// state owned by other classes so that a single serialized object captures the whole
			/// campaign.
			/// </summary>
			public StarMap sMap;
			public System.Collections.Generic.List<Player> players;
			public DiplomacyManager Diplomacy;
			public Game.GameType gameType;
			public string gameName;
			public int gameID;
			public string hostEmail;

			public bool IsCampaign;
			public string fileName;
			public int CurrentTurn;
			public Player UIPlayer;
			public Player TurnPlayer;
			public Game.GamePhase CurrentPhase;
			public bool GameWon;
			public int TurnLimit;
			public Game.Difficulty difficultyLevel;
			public bool tutorial;
			public bool canWinByDomination;
			public float TechCostModifier;
			public ScanMap UIPlayerScanMap;
			public ScanMap TurnPlayerScanMap;

			public int NumLocalHumanPlayers;

			// Battle Resolver data
			private BattleResolver battleResolver;

			// Colony data
			private System.Collections.Generic.List<Colony> colonyList;
			private Colony[,] colonyMap;
			private int colonyNumCreated;

			// Technology data
			private int[] playerwWithItem;

			// Ship data
			private System.Collections.Generic.List<Ship> shipList;
			/// <summary>
			/// Saved together with shipList and handed back as a pair to Ship.OnLoadGame.
			/// </summary>
			private System.Collections.Generic.Stack<int> freeIndices;

			// Fleet data
			private Fleet[,] fleetMap;
			private System.Collections.Generic.List<Fleet> fleetList;

			// production planning and AI fleet data
			private int nextPlanID;
			private int nextProductionID;
			private uint fleetPlannerNextID;

			// Order data
			private System.Collections.Generic.List<Order> orders;

			// Random number generator; System.Random is not serializable under Mono, so on load the
			// generator is rebuilt from seed0, the seed the saving game went on with.
			[NonSerialized]
			private Random rnd;

			// Path info
			private MovePath.Stats movePathStats;
			private PathManager.Stats pathManagerStats;

			// Colony names
			private System.Collections.Generic.List<string> colonyNames;
			private System.Collections.Generic.List<System.Collections.BitArray> usedColonyNames;

			// Advisor
			private System.Collections.Generic.List<Advisor.AdviceHistoryItem> adviceHistory;

			/// <summary>
			/// Drawn from the game generator while saving. Both the running game and any game
			/// loaded from this file reseed with it, so they go on with the same random sequence.
			/// </summary>
			private int seed0;
			/// <summary>
			/// Per-round LAN seeds; only written back on load when the game type is LAN.
			/// </summary>
			private int seed1;
			private int seed2;

			private PlayerGamePrefs Prefs;
			private System.Collections.Generic.List<Colony> TradeData;
			private System.Collections.Generic.List<TradeShip>[] TradeShipData;

			/// <summary>
			/// Takes its snapshot in the constructor, so a helper has to be built just before it is
			/// serialized. Building one also reseeds the live random generator.
			/// </summary>
			public GameSaveHelper()
			{
				sMap = Game.sMap;
				players = Game.players;
				Diplomacy = Game.Diplomacy;
				gameType = Game.MultiplayerType;
				gameName = Game.GameName;
				gameID = Game.GameID;
				hostEmail = Game.HostEmail;

				IsCampaign = Game.IsCampaign;
				fileName = Game.FileName;
				CurrentTurn = Game.CurrentTurn;
				UIPlayer = Game.UIPlayer;
				TurnPlayer = Game.TurnPlayer;
				CurrentPhase = Game.CurrentPhase;
				GameWon = Game.GameWon;
				TurnLimit = Game.TurnLimit;
				difficultyLevel = Game.DifficultyLevel;
				tutorial = Game.IsTutorial;
				canWinByDomination = Game.CanWinByDomination;
				TechCostModifier = Game.TechCostModifier;
				UIPlayerScanMap = Game.UIPlayerScanMap;
				TurnPlayerScanMap = Game.TurnPlayerScanMap;
				NumLocalHumanPlayers = Game.NumLocalHumanPlayers;
				battleResolver = Game.BattleResolver;
				colonyList = Colony.Colonies;
				colonyMap = Colony.ColonyMap;
				colonyNumCreated = Colony.NumCreated;
				playerwWithItem = TechnologyItem.PlayersWithItem;
				shipList = Ship.ShipList;
				freeIndices = Ship.FreeIndices;
				fleetMap = Fleet.FleetMap;
				// Copied into a fresh List so the saved field is always a List<Fleet> holding the
				// fleets as they stand at construction.
				fleetList = new System.Collections.Generic.List<Fleet>();
				foreach (Fleet fleet in Fleet.FleetList)
				{
					fleetList.Add(fleet);
				}
				nextPlanID = Plan.NextUniqueID;
				nextProductionID = ProductionRequestBase.nextUniqueID;
				fleetPlannerNextID = FleetPlanner.nextAiTag;
				orders = Order.pendingOrders;
				rnd = Armada.GameRandom;
				movePathStats = MovePath.stats;
				pathManagerStats = PathManager.stats;
				colonyNames = NameSet.GetSetNames();
				usedColonyNames = NameSet.GetUsedNames();
				// Only the newest 20 advice entries are kept. With 35 entries, m = 15 and
				// GetRange(15, 20) takes entries 15 to 34; with 8 entries, m = 0 and all 8 are
				// kept.
				int n = Advisor.AdviceHistory.Count;
				int m = (n < 20) ? 0 : (n - 20);
				adviceHistory = Advisor.AdviceHistory.GetRange(m, n - m);
				// Drawing seed0 consumes one number. Reseeding the live generator with it right
				// after puts the running game in the same random state as a game later loaded from
				// this save.
				seed0 = Armada.GameRandom.Next();
				seed1 = Game.seed1;
				seed2 = Game.seed2;
				Armada.GameRandom = new Random(seed0);		// avoid consuming random numbers that are stored in save
				Prefs = Game.Prefs;
				TradeData = Trade.GetSaveData();
				TradeShipData = TradeShip.GetSaveData();
			}

			/// <summary>
			/// Runs once the whole object graph has been rebuilt and pushes every value back into
			/// the statics. CreateGame, ResyncGame and LoadGame ignore the helper they get back
			/// because this callback does the restoring.
			/// </summary>
			[OnDeserialized()]
			internal void OnDeserialized(StreamingContext context)
			{
				Game.sMap = sMap;
				Game.players = players;
				Game.Diplomacy = Diplomacy;
				Game.MultiplayerType = gameType;
				Game.GameName = gameName;
				Game.GameID = gameID;
				Game.HostEmail = hostEmail;

				Game.IsCampaign = IsCampaign;
				Game.FileName = fileName;
				Game.CurrentTurn = CurrentTurn;
				// Writes the backing fields directly. The UIPlayer and CurrentPhase setters would
				// fire events, show the turn dialog and scan for the player while the rest of the
				// state is still unloaded.
				Game._uiPlayer = UIPlayer;
				Game.TurnPlayer = TurnPlayer;
				Game._currentPhase = CurrentPhase;
				Game.GameWon = GameWon;
				Game.TurnLimit = TurnLimit;
				Game.DifficultyLevel = difficultyLevel;
				Game.IsTutorial = tutorial;
				Game.CanWinByDomination = canWinByDomination;
				Game.TechCostModifier = TechCostModifier;
				Game.UIPlayerScanMap = UIPlayerScanMap;
				Game.TurnPlayerScanMap = TurnPlayerScanMap;
				Game.NumLocalHumanPlayers = NumLocalHumanPlayers;

				// BattleResolver is assigned before its OnGameLoad call, and the per-class
				// OnLoadGame calls follow.
				Game.BattleResolver = battleResolver;
				battleResolver.OnGameLoad();
				Colony.OnLoadGame(colonyList, colonyMap, colonyNumCreated);
				TechnologyItem.OnLoadGame();
				Ship.OnLoadGame(shipList, freeIndices);
				Fleet.OnLoadGame(fleetMap, fleetList);
				ProductionQueue.OnLoadGame();

				Armada.GameRandom = new Random(seed0);

				Plan.NextUniqueID = nextPlanID;
				ProductionRequestBase.nextUniqueID = nextProductionID;
				FleetPlanner.nextAiTag = fleetPlannerNextID;

				// The stats assignments come after each InitForNewMap call, so the restored values
				// are the ones that stay, whatever the init sets.
				MovePath.InitForNewMap(sMap);
				MovePath.stats = movePathStats;
				PathManager.InitForNewMap();
				PathManager.stats = pathManagerStats;

				// Saves below version 2 skip the name restore and keep the name sets as
				// PrepareForNewGame cleared them.
				if (saveVersion >= 2)
				{
					NameSet.RestoreUsedNames(colonyNames, usedColonyNames);
				}

				// Saves below version 3 have no tech cost scaling, so the modifier is forced to 1
				// (no change to costs).
				if (saveVersion < 3)
				{
					Game.TechCostModifier = 1;
				}

				Advisor.OnGameLoad(adviceHistory);
				Order.OnLoadGame(orders);
				if (Game.MultiplayerType == Game.GameType.LAN)	// seem rnd not preserved(?) when sending a save via LAN, so we fix as PBEM does
				{
					Armada.GameRandom = new Random(seed0);
					Game.seed1 = seed1;
					Game.seed2 = seed2;
				}
				// A save whose Prefs is null gets default preferences instead of a null reference.
				if (Prefs == null)
				{
					Game.Prefs = new PlayerGamePrefs();
				}
				else
				{
					Game.Prefs = Prefs;
				}

				Armada2526.Campaign.Trade.OnGameLoad(TradeData);
				Armada2526.Campaign.TradeShip.OnGameLoad(TradeShipData);
			}

			/// <summary>
			/// Debug tally: walks the object graph from the main roots by reflection and writes
			/// per-type instance counts to the console. An exception stops the walk, and whatever
			/// was counted up to that point is still printed.
			/// </summary>
			public void CountObjects()
			{
				objRecords = new Dictionary<Type, ObjRecord>();
				try
				{
					AddObjectToAnalysis(sMap);
					AddObjectToAnalysis(players);
					AddObjectToAnalysis(Diplomacy);
					AddObjectToAnalysis(colonyList);
					AddObjectToAnalysis(shipList);
					AddObjectToAnalysis(fleetList);
				}
				catch (Exception)
				{
				}
				foreach (ObjRecord objRec in objRecords.Values)
				{
					int n = 0;
					int c = n * objRec.number;
					System.Console.WriteLine(objRec.number.ToString() + " x " + n.ToString() + " = " + c.ToString() + "   " + objRec.type.Name);
				}
			}

			/// <summary>
			/// Counts each distinct instance once per runtime type. Already-counted objects return
			/// early, which also stops cycles. Lists recurse into their non-null, non-primitive
			/// elements; any other object recurses into the values of its instance fields.
			/// GetFields on the runtime type does not return private fields declared in base
			/// classes. The Contains check uses Equals, so a type that overrides Equals may merge
			/// distinct instances.
			/// </summary>
			private void AddObjectToAnalysis(object obj)
			{
				ObjRecord objRec;
				if (!objRecords.TryGetValue(obj.GetType(), out objRec))
				{
					objRec = new ObjRecord(obj.GetType());
					objRecords.Add(obj.GetType(), objRec);
				}
				else if (objRec.counted.Contains(obj))
				{
					return;
				}
				objRec.number++;
				objRec.counted.Add(obj);
				System.Collections.IList objlist = obj as System.Collections.IList;
				if (objlist != null)
				{
					foreach (object o in objlist)
					{
						if (o != null && !o.GetType().IsPrimitive)
						{
							AddObjectToAnalysis(o);
						}
					}
				}
				else
				{
					Type type = obj.GetType();
					FieldInfo[] fields = type.GetFields(
						BindingFlags.NonPublic |
						BindingFlags.Public |
						BindingFlags.Instance);

					foreach (FieldInfo field in fields)
					{
						Type ft = field.FieldType;
						if (!field.FieldType.IsPrimitive)
						{
							object o = field.GetValue(obj);
							if (o != null)
							{
								AddObjectToAnalysis(o);
							}
						}
					}
				}
			}

			/// <summary>
			/// Per-type tally: the number of instances seen, and the instances themselves, used to
			/// detect repeat visits.
			/// </summary>
			private class ObjRecord
			{
				public Type type;
				public int number;
				public System.Collections.Generic.List<object> counted;

				public ObjRecord(Type t)
				{
					type = t;
					counted = new System.Collections.Generic.List<object>();
				}
			}

			private Dictionary<Type, ObjRecord> objRecords;
		}

		/// <summary>
		/// Stamped into every save through GameSaveHelper.saveVersion. OnDeserialized branches on
		/// saves older than 2 and 3.
		/// </summary>
		public const int SaveGameVersion = 4;

		public const string AutoSaveFileName = "Autosave.2526sav";
		public const string LANAutoSaveFileName = "LAN Autosave.2526sav";

		/// <summary>
		/// CountLocalHumanPlayers turns SinglePlayer into HotSeat when more than one local human is
		/// present.
		/// </summary>
		public enum GameType
		{
			SinglePlayer,
			HotSeat,
			PBEM,
			LAN
		}

		public static PlayerGamePrefs Prefs = new PlayerGamePrefs();

		public static StarMap sMap;
		public static System.Collections.Generic.List<Player> players;
		public static DiplomacyManager Diplomacy;
		public static BattleResolver BattleResolver;

		public static string GameName;
		public static int GameID;
		public static GameType MultiplayerType;
		public static string HostEmail;

		public static bool IsCampaign { get; set; }
		public static string FileName { get; set; }

		public static string ScenarioName { get; set; }

		public enum Difficulty
		{
			Easy, Normal, Hard, VeryHard
		}
		public static Difficulty DifficultyLevel { get; set; }
		public static bool IsTutorial { get; private set; }

		public static float TechCostModifier { get; set; }

		private static int _currentTurn = 0;
		public static int CurrentTurn
		{
			get
			{
				return _currentTurn;
			}
			private set
			{
				_currentTurn = value;
			}
		}

		/// <summary>
		/// AdvancePhase only enters the Waiting phases in LAN games. PBEMGetBattleOrders is set by
		/// SendGamePreBattle and left by ResolvePBEMTurn or ResumeGame.
		/// </summary>
		public enum GamePhase
		{
			BeforeStart,
			StartOfRound,
			PlayerTurn,
			EndOfRound,
			BattleResolution,
			PostBattle,
			PBEMGetBattleOrders,
			WaitingForOthers,
			WaitingForStartTurn,
			WaitingForBattles,
			WaitOrderProcessingComplete,	// just used during LAN
			WaitingForPostBattle
		}

		public struct GamePhaseChangedEvent
		{
			public GamePhase newPhase;
			public Player uiPlayer;		// may be set null after phase is changed

			public GamePhaseChangedEvent(GamePhase gp, Player p)
			{
				newPhase = gp;
				uiPlayer = p;
			}
		}

		/// <summary>
		/// ClearAllEvents empties all four events in CreateGame(NewGame) and EndGame, so listeners
		/// have to subscribe again for each new game.
		/// </summary>
		public delegate void GamePhaseChanged(GamePhaseChangedEvent e);
		public static event GamePhaseChanged gamePhaseChanged;
		public static event GamePhaseChanged playerTurnStarting;
		public static event GamePhaseChanged playerTurnEnding;
		public static event GamePhaseChanged uiPlayerChanged;

		// Currently displayed player (null if no one).
		// The UIPlayer is the only player allowed to give orders to ships and colonies.
		// Some functions may look at colony values directly for other players.
		// When setting UIPlayer, the system automatically points MainGamePanel
		// the right direction, and manages the Player switch dialog

		private static Player _uiPlayer = null;
		/// <summary>
		/// On a change to a non-null player: blank the current player, fire uiPlayerChanged with
		/// null so listeners drop their references, then (unless silentPlayerChange is set) show
		/// the modal turn-start dialog over a blank map. On a change to null with local humans
		/// present, the map is left blank. The new player is then stored, rescanned and announced
		/// with a second event. Assigning the current value does nothing. _uiPlayerScanMap has to
		/// exist before a non-null player is set.
		/// </summary>
		public static Player UIPlayer
		{
			get
			{
				return _uiPlayer;
			}
			set
			{
				if (_uiPlayer != value)
				{
					if (value != null)
					{
						_uiPlayer = null; // nothing should access until event fired below
						if (uiPlayerChanged != null)
						{
							GamePhaseChangedEvent e = new GamePhaseChangedEvent(_currentPhase, null);
							uiPlayerChanged(e);
						}
						if (!silentPlayerChange)
						{
							MainGamePanel.sMapViewer.DrawBlank = true;
							// Modal, so the setter blocks until the dialog closes; the map is
							// drawn blank while it is shown.
							PlayerTurnStartDialog.ShowModal(value);
							MainGamePanel.sMapViewer.DrawBlank = false;
						}
					}
					else if (MainGamePanel != null && NumLocalHumanPlayers > 0)
					{
						MainGamePanel.sMapViewer.DrawBlank = true;
					}
					_uiPlayer = value;
					if (value != null)
					{
						_uiPlayerScanMap.DoScanForPlayer(value);
					}
					if (uiPlayerChanged != null)
					{
						GamePhaseChangedEvent e = new GamePhaseChangedEvent(_currentPhase, UIPlayer);
						uiPlayerChanged(e);
					}
				}
			}
		}

		public static Player TurnPlayer { get; set; }

		private static GamePhase _currentPhase = GamePhase.BeforeStart;
		/// <summary>
		/// Raises gamePhaseChanged only when the value actually changes. Code that assigns
		/// _currentPhase directly bypasses the event.
		/// </summary>
		public static GamePhase CurrentPhase
		{
			get
			{
				return _currentPhase;
			}
			private set
			{
				GamePhase oldphase = _currentPhase;
				_currentPhase = value;
				if (value != oldphase)
				{
					if (gamePhaseChanged != null)
					{
						GamePhaseChangedEvent e = new GamePhaseChangedEvent(_currentPhase, UIPlayer);
						gamePhaseChanged(e);
					}
				}
			}
		}

		private static MainGamePanel _mainGamePanel = null;
		public static MainGamePanel MainGamePanel
		{
			get
			{
				return _mainGamePanel;
			}
			set
			{
				_mainGamePanel = value;
			}
		}

		private static BattleResultsScreen _battleResultsPanel = null;
		public static BattleResultsScreen BattleResultsPanel
		{
			get
			{
				return _battleResultsPanel;
			}
			private set
			{
				_battleResultsPanel = value;
			}
		}

		private static ScanMap _uiPlayerScanMap;
		public static ScanMap UIPlayerScanMap
		{
			get
			{
				return _uiPlayerScanMap;
			}
			private set
			{
				_uiPlayerScanMap = value;
			}
		}

		public static ScanMap TurnPlayerScanMap { get; private set; }

		private static bool _fogOfWar = true;
		/// <summary>
		/// Setting this needs a MainGamePanel, because the setter refreshes the wormhole drawing at
		/// once.
		/// </summary>
		public static bool FogOfWar
		{
			get
			{
				return _fogOfWar;
			}
			set
			{
				_fogOfWar = value;
				_mainGamePanel.sMapViewer.UpdateWormholeConnections();
			}
		}

		public static int NumPlayers
		{
			get
			{
				return players.Count;
			}
		}
		public static int NumLocalHumanPlayers { get; private set; }

		/// <summary>
		/// True only for a non-AI UIPlayer during the PlayerTurn phase.
		/// </summary>
		public static bool CanGiveOrders
		{
			get
			{
				if (UIPlayer == null)
				{
					return false;
				}
				if (UIPlayer.AI)
				{
					return false;
				}
				return _currentPhase == GamePhase.PlayerTurn;
			}
		}

		/// <summary>
		/// Null means the queue is rebuilt on the next GetNextPlayer call. PrepareForNewGame nulls
		/// it for each new game.
		/// </summary>
		private static Queue<Player> turnQueue = null;
		/// <summary>
		/// Set by GetNextPlayer when the player just dequeued appears again later in the queue,
		/// which marks this pass as one that only runs their AI.
		/// </summary>
		private static bool runAsAIOnly;
		/// <summary>
		/// Set by ResyncGame around its UIPlayer change so the setter skips the blank map and the
		/// turn-start dialog.
		/// </summary>
		private static bool silentPlayerChange = false;

		public static bool GameWon { get; set; }

		public static int TurnLimit { get; set; }

		public static bool CanWinByDomination { get; private set; }

		/// <summary>
		/// seed1 comes from the clock and seed2 = seed1 + one generator draw. In LAN games,
		/// EndRound reseeds with seed1 and FinnishLANBattles with seed2; the host picks new values
		/// in PostBattle.
		/// </summary>
		public static int seed1;
		public static int seed2;

		#region create and setup

		/// <summary>
		/// Builds a new campaign from setup data in dependency order: map and pathing, scan maps,
		/// empty colony, fleet and ship stores, players, diplomacy and trade, then starting
		/// colonies before fleets, because random fleet spots avoid colonies. Any exception returns
		/// false, and state set up to that point is left as it is.
		/// </summary>
		public static bool CreateGame(NewGame ng)
		{
			ClearAllEvents();
			PrepareForNewGame();
			try
			{
				Prefs = new PlayerGamePrefs();
				ScenarioName = ng.ScenarioName;
				GameName = ng.GameName;
				sMap = ng.sMap;
				MultiplayerType = ng.GameType;
				MovePath.InitForNewMap(sMap);
				PathManager.InitForNewMap();
				_uiPlayerScanMap = new ScanMap(sMap);
				TurnPlayerScanMap = new ScanMap(sMap);
				Colony.InitColonies(sMap, ng.players.Count);
				Fleet.InitFleets(sMap);
				Ship.InitShips();
				players = new System.Collections.Generic.List<Player>();
				for (int n = 0; n < ng.players.Count; n++)
				{
					Player player = new Player(ng.players[n], n);
					players.Add(player);
					// In PBEM the local human's e-mail becomes the host address; with several
					// local humans, the last one wins.
					if (player.ContactInfo != null && MultiplayerType == GameType.PBEM && player.LocalHuman)
					{
						HostEmail = player.ContactInfo.EmailAddress;
					}
				}
				Monitor.InitForNewGame();
				Diplomacy = new DiplomacyManager();
				Trade.OnNewGame();
				TradeShip.InitForNewGame();

				// create starting colonies
				for (int n = 0; n < players.Count; n++)
				{
					Player p = players[n];
					if (!p.Faction.StartDormant)
					{
						foreach (Faction.StartColony sc in p.Faction.Colonies)
						{
							sc.Create(p, ng.players[n]);
						}
					}
				}

				DeployStartFleets(ng);

				_currentTurn = 0;
				_currentPhase = GamePhase.BeforeStart;
				GameWon = false;
				TurnLimit = ng.TurnLimit;
				DifficultyLevel = ng.Difficulty;
				CanWinByDomination = ng.CanWinByDomination;
				TechCostModifier = ng.TechCostModifier;
				// A modifier of 0 means it is derived from map size. With 94 stars and 4
				// non-dormant players: 94 / 4 = 23.5, and 23.5 / 11.75 = 2.0, so tech costs
				// double. With 30 stars and 4 players the value is about 0.64, which is raised to
				// 1.
				if (TechCostModifier==0)
				{
					// compute default game tech cost modifier
					int n = 0;
					foreach (Player player in players)
					{
						if (!player.Dormant)
						{
							++n;
						}
					}
					float v = (float)sMap.NumStars / (float)n;
					v /= 11.75f;	// just an idea
					if (v>1)
					{
						TechCostModifier = v;
					}
					else
					{
						TechCostModifier = 1;
					}
				}
				IsTutorial = ng.Tutorial;
				if (IsTutorial)
				{
					Advisor.ResetAdvice();
				}

				foreach (Player player in players)
				{
					// give starting technologies
					foreach (TechnologyItem ti in player.Faction.Technologies)
					{
						if (!player.HasTechnology(ti))
						{
							player.AddTechnology(ti, Player.InventionRecord.InventionMethod.Start);
						}
					}
					player.SetKnowledgeAtGameStart();
					player.UpdateTeleports();
					player.AIPlayer.Init();
				}
				// StartTurn here is matched by the EndTurn call in BeginGame.
				PlayerStats.StartTurn();
				BattleResolver = new BattleResolver(players.Count);
				CountLocalHumanPlayers();
				seed1 = (int)DateTime.Now.Ticks;
				seed2 = seed1 + Armada.GameRandom.Next();		// not really used during a LAN game.. just set in case a battle has not been resolved at an periodic auto save
			}
			catch (Exception)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Loads a game from bytes, as LoadGame does from a file: listeners release the old players
		/// first, and PrepareForNewGame resets the stores before OnDeserialized refills them.
		/// Returns false on any failure. Unlike CreateGame(NewGame), this leaves event
		/// subscriptions in place.
		/// </summary>
		public static bool CreateGame(byte[] gameBytes)
		{
			Advisor.PlayerTurnOver();
			// Notify ui controls that the away trun player is gone.
			// This is to make controls release their references to players
			if (playerTurnEnding != null)
			{
				playerTurnEnding(new GamePhaseChangedEvent(_currentPhase, UIPlayer));
			}

			// Set these null to ensure that all ui compononettohs also fully relaese to reduce transient memory
			UIPlayer = null;
			TurnPlayer = null;

			MemoryStream s = new MemoryStream(gameBytes);
			try
			{
				BinaryFormatter bf = new BinaryFormatter();
				bf.Binder = GameDataBinder.Instance;
				PrepareForNewGame();

				GameSaveHelper h = (GameSaveHelper)bf.Deserialize(s);
				Monitor.InitForNewGame();
			}
			catch (Exception e)
			{
				return false;
			}
			finally
			{
				s.Close();
			}
			return true;
		}

		/// <summary>
		/// Replaces the local game with the bytes received while keeping the same local seat.
		/// Negotiations with the host are collected from the current UIPlayer before loading and
		/// added back afterwards. Requires a non-null UIPlayer on entry. The phase becomes
		/// WaitingForStartTurn only on success.
		/// </summary>
		public static bool ResyncGame(byte[] gameBytes)
		{
			MemoryStream s = new MemoryStream(gameBytes);
			try
			{
				// get messages about pending negotaiotns with the host
				// note the messages will not exist in the data loaded
				// then put them as pending messages into the preloaded
				// game
				System.Collections.Generic.List<PlayerMessageBase> negMessages = new System.Collections.Generic.List<PlayerMessageBase>();
				int ipindex = UIPlayer.Index;
				foreach (PlayerMessageBase pmbase in UIPlayer.Messages())
				{
					if (pmbase is PMNegotiation)
					{
						Armada2526.Diplomacy.Negotiation neg = (pmbase as PMNegotiation).negotiation;
						if (neg.Proposer.Index == CampaignNetworkHandler.HostPlayerIndex ||
							neg.Listener.Index == CampaignNetworkHandler.HostPlayerIndex)
						{
							negMessages.Add(pmbase);
						}
					}
				}
				BinaryFormatter bf = new BinaryFormatter();
				bf.Binder = GameDataBinder.Instance;
				GameSaveHelper h = (GameSaveHelper)bf.Deserialize(s);
				// OnDeserialized may already have set _uiPlayer to this same player. Clearing it
				// makes the setter below see a change, so the scan and the uiPlayerChanged events
				// still run.
				_uiPlayer = null;
				MainGamePanel.NewGame();
				silentPlayerChange = true;
				UIPlayer = players[ipindex];
				silentPlayerChange = false;
				foreach (PlayerMessageBase pmbase in negMessages)
				{
					UIPlayer.AddPlayerMessage(pmbase);
				}
			}
			catch (Exception e)
			{
				return false;
			}
			finally
			{
				s.Close();
			}
			_currentPhase = GamePhase.WaitingForStartTurn;
			return true;
		}

		/// <summary>
		/// Sets up a standalone battle outside the campaign: not a campaign, Normal difficulty, a
		/// fresh results screen, no scenario.
		/// </summary>
		public static void CreateBattleGame()
		{
			IsCampaign = false;
			PlayerSymbolSet.ResetUsedSymbols();
			DifficultyLevel = Difficulty.Normal;
			BattleResultsPanel = new BattleResultsScreen();
			ScenarioName = null;
		}

		/// <summary>
		/// Resets every global store a new or loaded game relies on. The AI BackgroundWorker is
		/// created once, on the first call, and reused by later games; WorkerReportsProgress must
		/// be true for ReportAIProgress to work.
		/// </summary>
		private static void PrepareForNewGame()
		{
			IsCampaign = true;
			_uiPlayer = null;

			// set up campaign background worker
			if (aiWorker == null)
			{
				aiWorker = new BackgroundWorker();
				aiWorker.DoWork +=
					new DoWorkEventHandler(Armada2526.CampaignAI.AIPlayer.DoTurnAsync);
				aiWorker.RunWorkerCompleted +=
					new RunWorkerCompletedEventHandler(aiWorker_RunWorkerCompleted);
				aiWorker.ProgressChanged +=
					new ProgressChangedEventHandler(aiWorker_ProgressChanged);
				aiWorker.WorkerReportsProgress = true;
			}

			Advisor.ResetForNewGame();
			PlayerSymbolSet.ResetUsedSymbols();
			DataManager.OnLoadCampaign();
			NameSet.ClearAll();
			TechnologyItem.PlayersWithItem.Initialize();
			BattleResultsPanel = new BattleResultsScreen();
			turnQueue = null;
			playerVictoryRank = null;
			FileName = null;
		}

		/// <summary>
		/// Called after CreateGame. From BeforeStart, AdvancePhase goes to StartOfRound and
		/// BeginRound, which raises CurrentTurn from 0 to 1.
		/// </summary>
		public static void BeginGame()
		{
			PlayerStats.EndTurn();
			AdvancePhase();
		}

		/// <summary>
		/// Continues a loaded game from the phase it was saved in. Any phase other than
		/// StartOfRound, PlayerTurn, BeforeStart or PBEMGetBattleOrders throws.
		/// </summary>
		public static void ResumeGame()
		{
			CommonResume();
			if (CurrentPhase == GamePhase.StartOfRound)
			{
				UIPlayer = null;
				AdvancePhase();
			}
			else if (CurrentPhase == GamePhase.PlayerTurn)
			{
				Player p = TurnPlayer;
				UIPlayer = null;
				TurnPlayer = null;
				CurrentPhase = GamePhase.BeforeStart;
				// In PBEM, a saved turn that belongs to someone other than the local human means
				// the file carries finished results. If the game is over, the player quits to the
				// menu. Otherwise play moves through StartOfRound straight into the first player's
				// turn, with no BeginRound and no turn increment.
				if (MultiplayerType == GameType.PBEM && !p.LocalHuman)
				{
					bool b = HandlePBEMResultsAndElimination();
					if (b)
					{
						MainGamePanel.QuitToMainMenu();
						return;
					}
					else
					{
						CurrentPhase = GamePhase.StartOfRound;
						AdvancePhase();
					}
				}
				else
				{
					// Restores the saved turn: phase and players are set back, and
					// playerTurnStarting is raised so the UI resumes the turn in progress.
					TurnPlayer = p;
					CurrentPhase = GamePhase.PlayerTurn;
					UIPlayer = TurnPlayer;
					GamePhaseChangedEvent e = new GamePhaseChangedEvent(_currentPhase, UIPlayer);
					playerTurnStarting(e);
				}
			}
			else if (CurrentPhase == GamePhase.BeforeStart)
			{
				UIPlayer = null;
				AdvancePhase();
			}
			else if (CurrentPhase == GamePhase.PBEMGetBattleOrders)
			{
				BattleResolver.ResolveNextHumanPlayerBattles();
			}
			else
			{
				throw new Exception("Unsupported phase for resuming game");
			}
		}

		/// <summary>
		/// Every LAN resume starts a fresh round phase with no pending orders and hands the turn
		/// start to the network handler.
		/// </summary>
		public static void ResumeLANGame()
		{
			// Called after all PBEM info is applied to the campaign data
			CommonResume();
			_currentPhase = GamePhase.StartOfRound;
			Order.ClearOrders();
			CampaignNetworkHandler.StartTurn();
			UIPlayer = null;

			AdvancePhase();
		}

		/// <summary>
		/// Rebuilds derived data that is not saved: the sector map, AI round state and fleet
		/// round-start flags, and the main panel when it exists.
		/// </summary>
		private static void CommonResume()
		{
			SectorMap.CreateSectorMap();
			AIPlayer.OnBeginRound();
			Fleet.UpdateForRoundStart();
			if (MainGamePanel != null)
			{
				MainGamePanel.NewGame();	// highly excersied init of all aspects of the major campaign panel data
			}
		}

		public static void EndGame()
		{
			ClearAllEvents();
			BattleResolver.Dispose();
		}

		public static void EndBattleGame()
		{
			// none yet
		}

		/// <summary>
		/// Host step once the orders for a PBEM stage have been collected. From a turn phase it
		/// runs EndRound, which executes the orders and moves fleets. From PBEMGetBattleOrders it
		/// executes the battle orders with messages, completes the battles, and advances out of
		/// BattleResolution into PostBattle.
		/// </summary>
		public static void ResolvePBEMTurn()
		{
			SectorMap.CreateSectorMap();
			AIPlayer.OnBeginRound();
			if (MainGamePanel != null)
			{
				MainGamePanel.NewGame();	// highly excersied init of all aspects of the major campaign panel data
			}
			UIPlayer = null;
			MainGamePanel.sMapViewer.DrawBlank = true;
			if (CurrentPhase == GamePhase.StartOfRound ||
				CurrentPhase == GamePhase.PlayerTurn)
			{
				TurnPlayer = null;
				CurrentPhase = GamePhase.EndOfRound;
				EndRound();
			}
			else if (CurrentPhase == GamePhase.PBEMGetBattleOrders)
			{
				// Set directly so no phase event fires between the battle steps.
				_currentPhase = GamePhase.BattleResolution;
				Order.ExecuteOrders(true);
				BattleResolver.CompleteBattles();
				Order.ClearOrders();
				AdvancePhase();
			}
		}

		#endregion

		#region processing

		/// <summary>
		/// Ends TurnPlayer's turn. A local human in PBEM sends or saves orders and quits to the
		/// menu; a local human in LAN sends orders and advances the phase, which waits for the
		/// others. Otherwise the next queued player starts, or the round moves on once the queue is
		/// empty.
		/// </summary>
		public static void EndPlayerTurn()
		{
			if (MultiplayerType != GameType.PBEM && TurnPlayer != null)
			{
				TurnPlayer.SaveAndClearMessages();
			}
			Advisor.PlayerTurnOver();
			// Notify ui controls that the away trun player is gone.
			// This is to make controls release their references to players
			if (playerTurnEnding != null)
			{
				GamePhaseChangedEvent e = new GamePhaseChangedEvent(_currentPhase, UIPlayer);
				playerTurnEnding(e);
			}
			if (MultiplayerType == GameType.PBEM && TurnPlayer!=null && 
				TurnPlayer.LocalHuman && !runAsAIOnly )
			{
				PBEMEndTurn();
			}
			else if (MultiplayerType == GameType.LAN && TurnPlayer != null &&
				TurnPlayer.LocalHuman && !runAsAIOnly)
			{
				CampaignNetworkHandler.EndTurn();
				AdvancePhase();
			}
			else
			{
				Player np = GetNextPlayer(TurnPlayer);
				if (np != null)
				{
					BeginPlayerTurn(np);
				}
				else
				{
					AdvancePhase();
				}
			}
		}

		/// <summary>
		/// Each case sets the next phase and calls its routine. Those routines mostly end by
		/// calling AdvancePhase again, so one call can run several phases in nested calls. The
		/// chain stops at a player turn waiting for input or the worker, at a Wait phase, or at a
		/// quit.
		/// </summary>
		public static void AdvancePhase()
		{
			switch (CurrentPhase)
			{
				case GamePhase.BeforeStart: // must only be active once when game starts
					CurrentPhase = GamePhase.StartOfRound;
					BeginRound();
					break;

				case GamePhase.StartOfRound:
					CurrentPhase = GamePhase.PlayerTurn;
					Player p = GetNextPlayer(null);
					BeginPlayerTurn(p);
					break;

				case GamePhase.PlayerTurn:
					// LAN: other players' orders have not all arrived, so the game waits in
					// WaitingForOthers. The network handler is expected to call AdvancePhase
					// again.
					if (MultiplayerType == GameType.LAN &&
						CampaignNetworkHandler.PendingOrdersCount != 0)
					{
						// we are waiting for other players to finish their turns
						CurrentPhase = GamePhase.WaitingForOthers;
						MainGamePanel.MPWaitingIndicator.Show();
					}
					else
					{
						CurrentPhase = GamePhase.EndOfRound;
						EndRound();
					}
					break;

				case GamePhase.EndOfRound:
					if (MultiplayerType == GameType.LAN &&
						CampaignNetworkHandler.NeedToWait)
					{
						// all orders must be processed before battles
						CurrentPhase = GamePhase.WaitOrderProcessingComplete;
						MainGamePanel.MPWaitingIndicator.Show();
						break;
					}
					CurrentPhase = GamePhase.BattleResolution;
					ResolveBattles();
					break;

				// LAN: wait until all battle orders are in, then finish battles on every machine.
				// Clients then wait in WaitingForPostBattle until the host's results arrive.
				case GamePhase.BattleResolution:
					if (MultiplayerType == GameType.LAN)
					{
						if (CampaignNetworkHandler.PendingOrdersCount != 0)
						{
							CurrentPhase = GamePhase.WaitingForBattles;
							MainGamePanel.MPWaitingIndicator.Show();
							break;
						}
						FinnishLANBattles();
						if (!CampaignNetworkHandler.IsHost)
						{
							CurrentPhase = GamePhase.WaitingForPostBattle;
							break;
						}
					}
					CurrentPhase = GamePhase.PostBattle;
					PostBattle();
					break;

				case GamePhase.PostBattle:
					if (MultiplayerType == GameType.LAN &&
						CampaignNetworkHandler.NeedToWait)
					{
						CurrentPhase = GamePhase.WaitingForStartTurn;
						MainGamePanel.MPWaitingIndicator.Show();
						break;
					}
					CurrentPhase = GamePhase.StartOfRound;
					BeginRound();
					break;

				case GamePhase.WaitingForOthers:
					CurrentPhase = GamePhase.EndOfRound;
					MainGamePanel.MPWaitingIndicator.Hide();
					EndRound();
					break;

				case GamePhase.WaitingForStartTurn:
					CurrentPhase = GamePhase.StartOfRound;
					MainGamePanel.MPWaitingIndicator.Hide();
					BeginRound(); // note that BeginRound might jump into AdvancePhase, and exit this mess :)
					break;

				case GamePhase.WaitingForBattles:
					CurrentPhase = GamePhase.BattleResolution;
					MainGamePanel.MPWaitingIndicator.Hide();
					// Runs the BattleResolution checks again now that the phase is back, which may
					// wait once more.
					goto case GamePhase.BattleResolution;

				case GamePhase.WaitOrderProcessingComplete:
					MainGamePanel.MPWaitingIndicator.Hide();
					// The phase is left unchanged here; the EndOfRound case checks NeedToWait
					// again and may go back to waiting.
					goto case GamePhase.EndOfRound;

				case GamePhase.WaitingForPostBattle:
					// Battle resolution complete, client needs needs to
					// start the post battle initialization
					CurrentPhase = GamePhase.PostBattle;
					HandleLANBattleResults();
					PostBattle();
					break;

				// Nothing to do. This phase ends through ResolvePBEMTurn or ResumeGame after the
				// battle orders come back.
				case GamePhase.PBEMGetBattleOrders:
					break;

				default:
					break; // ignore
			}
		}

		/// <summary>
		/// The host stores its orders locally; any other player sends them through the dialog. Only
		/// on success does the host see a notice, a non-host delete the inbox copy of the game, and
		/// the game quit to the main menu. On cancel the player stays in the turn.
		/// </summary>
		private static void PBEMEndTurn()
		{
			CheckNotifyAddress(TurnPlayer);
			bool cont;
			if (TurnPlayerIsHost())
			{
				cont = EmailHelper.SaveHostOrders();
			}
			else
			{
				cont = SendingGameDialog.SendOrders() == DialogResult.OK;
			}
			if (cont)
			{
				if (TurnPlayerIsHost())
				{
					NotificationDialog.Show(StringDB.LOC[1889],
						StringDB.LOC[1890]);
				}
				else
				{
					string path = GameName + ".2526sav";
					path = System.IO.Path.Combine(Armada.InboxPath, path);
					System.IO.File.Delete(path);
				}
				MainGamePanel.QuitToMainMenu();
			}
		}

		/// <summary>
		/// Host status is decided by matching the turn player's e-mail against HostEmail.
		/// </summary>
		private static bool TurnPlayerIsHost()
		{
			if (TurnPlayer==null)
			{
				return false;
			}
			return (TurnPlayer.ContactInfo.EmailAddress == HostEmail);
		}

		/// <summary>
		/// Unlike TurnPlayerIsHost, this excludes AI players and players without contact info.
		/// </summary>
		private static bool IsHost(Player p)
		{
			return (!p.AI && p.ContactInfo != null && p.ContactInfo.EmailAddress == HostEmail);
		}

		/// <summary>
		/// Save forces save of game but keeps file updated.
		/// When in PBEM states, then it writes the file back after sending.
		/// This is for the host
		/// </summary>
		private static bool SendGamePreOrders()
		{
			CheckNotifyAddress(FindHostPlayer());
			DialogResult result = SendingGameDialog.SendGame(null);
			if (result == DialogResult.Cancel)
			{
				return false;
			}
			// After a send, stale order files are removed, the game details are written without a
			// battle list, and the game is saved under InProgressPath so that later orders can be
			// applied to it.
			EmailHelper.DeleteOrderFiles(GameName);
			PBEMGameDetails d = new PBEMGameDetails(null);
			d.Save();
			string fn = System.IO.Path.Combine(Armada.InProgressPath, GameName) + ".2526sav";
			SaveGame(fn);
			return true;
		}

		private static bool SendGamePreBattle()
		{
			// Set before saving so that the file sent and kept is in PBEMGetBattleOrders, the
			// phase ResumeGame and ResolvePBEMTurn look for.
			_currentPhase = GamePhase.PBEMGetBattleOrders;
			CheckNotifyAddress(FindHostPlayer());
			// Only humans with battles to fight are listed, and they are the ones expected to
			// return battle orders.
			System.Collections.Generic.List<Player> hbp = BattleResolver.GetHumanPlayersWithBattles();
			DialogResult result = SendingGameDialog.SendGame(hbp);
			if (result == DialogResult.Cancel)
			{
				return false;
			}
			EmailHelper.DeleteOrderFiles(GameName);
			PBEMGameDetails d = new PBEMGameDetails(hbp);
			d.Save();
			string fn = System.IO.Path.Combine(Armada.InProgressPath, GameName) + ".2526sav";
			SaveGame(fn);
			return true;
		}

		public static void SaveBattleOrders()
		{
			if (MultiplayerType == GameType.PBEM)
			{
				CheckNotifyAddress(TurnPlayer);
				// The machine counts as the host when its configured address equals HostEmail.
				// Non-hosts send their orders and drop the inbox copy of the game.
				if (HostEmail == MultiplayerSettings.Settings.GMail)
				{
					if (CurrentPhase == GamePhase.PBEMGetBattleOrders)
					{
						// host needs to update initial save with battle orders, if in PBEMGetBattleOrders phase
						// the host already has an arcive of the initial state
						EmailHelper.SaveHostOrders();
					}
				}
				else
				{
					SendingGameDialog.SendOrders();
					string path = GameName + ".2526sav";
					path = System.IO.Path.Combine(Armada.InboxPath, path);
					System.IO.File.Delete(path);
				}
			}
		}

		/// <summary>
		/// Check that gmail account is set for email notification
		/// If no address is set in the player settings, then we ask the player
		/// If the palyer enters no address, then we just send to the old target (if any)
		/// If the address was NOT, changed but not to null, then we make a 
		/// change play gmail address order.
		/// Host change its email address notification addres is immediate
		/// Non host changes the address, aand then also sends a changegmail order.
		/// </summary>
		private static void CheckNotifyAddress(Player p)
		{
			// Only acts when the configured address differs from the stored one. For a non-host
			// the change becomes an order, applied when orders are executed.
			if (MultiplayerSettings.Settings.NotifyAddress != p.ContactInfo.NotifyAddrees)
			{
				if (IsHost(p))
				{
					p.ContactInfo.NotifyAddrees = MultiplayerSettings.Settings.NotifyAddress;
				}
				else
				{
					Order.AddChangeNotifyAddress(p, MultiplayerSettings.Settings.NotifyAddress);
				}
			}
		}

		/// <summary>
		/// Returns null when no player's e-mail matches HostEmail.
		/// </summary>
		private static Player FindHostPlayer()
		{
			foreach (Player player in players)
			{
				if (player.ContactInfo != null && player.ContactInfo.EmailAddress == HostEmail)
				{
					return player;
				}
			}
			return null;
		}

		/// <summary>
		/// Called from the worker thread. BackgroundWorker raises ProgressChanged on the thread
		/// that started RunWorkerAsync, so aiWorker_ProgressChanged can touch the UI.
		/// </summary>
		public static void ReportAIProgress(int p, string report)
		{
			aiWorker.ReportProgress(p, report);
		}

		/// <summary>
		/// Control changes are queued and applied at the start of the next round by
		/// DoPlayerControlChanges, never during a turn.
		/// </summary>
		private static System.Collections.Generic.List<Player> changeToAIControl = new System.Collections.Generic.List<Player>();
		private static System.Collections.Generic.List<Player> changeToHumanControl = new System.Collections.Generic.List<Player>();

		/// <summary>
		/// Clearing both lists first means the latest request wins. Asking for the state a player
		/// already has just cancels any pending change: for an AI player p,
		/// ChangePlayerAiControl(p, false) queues a switch, and a later (p, true) removes it.
		/// </summary>
		public static void ChangePlayerAiControl(Player p, bool ai)
		{
			changeToHumanControl.Remove(p);
			changeToAIControl.Remove(p);

			if (ai)
			{
				if (!p.AI)
				{
					changeToAIControl.Add(p);
				}
			}
			else
			{
				if (p.AI)
				{
					changeToHumanControl.Add(p);
				}
			}
		}

		#endregion

		#region save and load

		public static bool MultiPlayer
		{
			get
			{
				return MultiplayerType != GameType.SinglePlayer;
			}
		}

		/// <summary>
		/// Building the helper reseeds the game generator even if writing then fails. Out-of-memory
		/// and other errors each show their own message and return false. The optional .dbg monitor
		/// file is only written after the main save succeeds, and a failure there still returns
		/// true.
		/// </summary>
		public static bool SaveGame(string fileName)
		{
			bool fileSaved = true;
			GameSaveHelper gsh = new GameSaveHelper();

			// FileMode.Create truncates any existing file at once, so a failed save can leave a
			// partial file at this path.
			FileStream fs = new FileStream(fileName, FileMode.Create);
 			BinaryFormatter serializer = new BinaryFormatter();
			try
			{
				// A full collection runs before the large serialization pass.
				System.GC.Collect();
				System.GC.WaitForPendingFinalizers(); // WaitForFullGCComplete throws NotImplementedException under Mono
				serializer.Serialize(fs, gsh);
			}
			catch (OutOfMemoryException)
			{
				MessageBox.Show(StringDB.LOC[1094]);
				fileSaved = false;
			}
			catch (Exception)
			{
				MessageBox.Show(StringDB.LOC[1095]);
				fileSaved = false;
			}
			finally
			{
				fs.Close();
			}
			if (!fileSaved)
			{
				return false;
			}

			if (!Settings.Default.SaveMonitorData)
			{
				return fileSaved;
			}

			// this file is optional, ignore any errors
			string debugFilename = fileName + ".dbg";
			fs = new FileStream(debugFilename, FileMode.Create);
			BinaryFormatter dbgSerializer = new BinaryFormatter();
			Monitor.SaveData debugData = Monitor.GetSaveData();
			try
			{
				dbgSerializer.Serialize(fs, debugData);
			}
			catch
			{
				MessageBox.Show("Error saving debug info");
			}
			finally
			{
				fs.Close();
			}

			return fileSaved;
		}

		/// <summary>
		/// Mirrors CreateGame(byte[]) for a file, except that errors from the main load propagate
		/// to the caller. Monitor state comes from the optional .dbg file when it can be read, and
		/// is reset otherwise.
		/// </summary>
		public static void LoadGame(string fileName)
		{
			Advisor.PlayerTurnOver();
			// Notify ui controls that the away trun player is gone.
			// This is to make controls release their references to players
			if (playerTurnEnding != null)
			{
				playerTurnEnding(new GamePhaseChangedEvent(_currentPhase, UIPlayer));
			}

			// Set these null to ensure that all ui compononettohs also fully relaese to reduce transient memory
			UIPlayer = null;
			TurnPlayer = null;

			FileStream fs = null;
			try
			{
				fs = new FileStream(fileName, FileMode.Open);
				BinaryFormatter deserializer = new BinaryFormatter();
				deserializer.Binder = GameDataBinder.Instance;
				PrepareForNewGame();
				GameSaveHelper gsh = (GameSaveHelper)deserializer.Deserialize(fs);
			}
			catch (Exception e)
			{
				throw e;
			}
			finally
			{
				fs.Close();
			}
			// debug data is optional so we catch any error
			Monitor.SaveData debugData = null;
			string debugFilename = fileName + ".dbg";
			if (System.IO.File.Exists(debugFilename))
			{
				try
				{
					fs = new FileStream(debugFilename, FileMode.Open);
					BinaryFormatter deserializer = new BinaryFormatter();
					deserializer.Binder = GameDataBinder.Instance;
					debugData = 
						(Monitor.SaveData)deserializer.Deserialize(fs);
				}
				catch (Exception)
				{
				}
				finally
				{
					fs.Close();
				}
			}
			if (debugData != null)
			{
				Monitor.OnLoadGame(debugData);
			}
			else
			{
				Monitor.InitForNewGame();
			}
		}

		#endregion

		#region internal processing

		/// <summary>
		/// End-of-round order: reseed for LAN, save messages, gather LAN orders, execute and clear
		/// orders, system feature effects, fleet movement, removal of tagged ships.
		/// StoreCheckRandom records one generator draw after each numbered stage; every call
		/// consumes a number, so adding or moving a checkpoint changes every draw after it.
		/// </summary>
		private static void EndRound()
		{
			if (MultiplayerType == GameType.LAN)
			{
				// holding values across a LAN canot work here, since not in sync to the ms (otherwise
				// should be BEFORE nextGen stuff and orders stuff
				Armada.GameRandom = new Random(seed1);
			}
			CampaignNetworkHandler.StoreCheckRandom(0, Armada.GameRandom.Next());

			MainGamePanel.aiTurnIndicator.Hide();    // clean-up after last AI
			TurnPlayer = null; // player has finished turn
			// With exactly one local human the view stays on that player between rounds.
			if (NumLocalHumanPlayers != 1)
			{
				UIPlayer = null; // stop interaction
			}

			// ship orders sent to players on turn preview
			// and updated on orders to ship in play form
			if (MultiplayerType == GameType.PBEM ||
				MultiplayerType == GameType.LAN )
			{
				foreach (Player p in players)
				{
					p.SaveAndClearMessages();
				}
			}

			if (MultiplayerType == GameType.LAN)
			{
				CampaignNetworkHandler.GatherReceivedOrders();
				CampaignNetworkHandler.PreOrderProcessing();
			}

			// Order results become player messages only in PBEM.
			bool addMessages = MultiplayerType == GameType.PBEM;
			Order.ExecuteOrders(addMessages);
			Order.ClearOrders();
			CampaignNetworkHandler.StoreCheckRandom(1, Armada.GameRandom.Next());

			Colony.DoSystemFeaturesEffectsForAll();		// do before ship moves as production effects can scan effecting fleets somehow
			CampaignNetworkHandler.StoreCheckRandom(2, Armada.GameRandom.Next());
			SystemFeature.DoSystemFeaturesEffectsForAll();
			CampaignNetworkHandler.StoreCheckRandom(3, Armada.GameRandom.Next());

			// Every fleet is prepared and cleared of retreat status before any fleet moves.
			foreach (Fleet fleet in Fleet.FleetList)
			{
				fleet.PrepareForMovement();
				fleet.Retreating = false;
			}

			MoveFleets();
			Ship.DestroyTaggedShips();
			CampaignNetworkHandler.StoreCheckRandom(4, Armada.GameRandom.Next());

			if (MultiplayerType == GameType.LAN)
			{
				CampaignNetworkHandler.OrderProcessingComplete();
			}
			AdvancePhase();
		}

		/// <summary>
		/// CurrentTurn goes up first, so the first round is turn 1. Queued control changes are
		/// applied before local humans are recounted. A finished tutorial quits before anything
		/// else runs, and the autosave happens before round-start updates. The final AdvancePhase
		/// starts the first player turn.
		/// </summary>
		private static void BeginRound()
		{
			CurrentTurn++;
			DoPlayerControlChanges(); // set in playwe turn dialogs (not completely set by the first one)

			// recount LOCAL human players used in many cases to determine action
			CountLocalHumanPlayers();

			Monitor.InitForNewTurn();
			Order.ClearOrders();
			PlayerStats.StartTurn();
			foreach (Player p in players)
			{
				p.VictoryPointList.ClearForNewTurn();
				p.StartRecordsForNewTurn();
				p.UpdateMovementMask();
			}
			if (IsTutorial)
			{
				if (Tutorial.StartRound())
				{
					MainGamePanel.QuitToMainMenu();
					return;
				}
			}
			if (MultiplayerType == GameType.LAN)
			{
				CampaignNetworkHandler.StartTurn();
			}
			DoAutosave();
			Fleet.UpdateForRoundStart();
			SectorMap.CreateSectorMap();
			AIPlayer.OnBeginRound();			// must be done after orders are executed
			AdvancePhase();
		}

		/// <summary>
		/// Each player's antimatter sources are checked before battles are set up. In PBEM, battles
		/// involving remote humans send the game out and enter PBEMGetBattleOrders; local battles
		/// are only handled if the send succeeds, and a cancel quits. Other games handle all
		/// battles here, and resolution continues in PlayerBattleResolutuionCompleted.
		/// </summary>
		private static void ResolveBattles()
		{
			foreach (Player p in players)
			{
				p.CheckAntimatterSources();
			}
			
			BattleResolver.InitializeBattles();

			if (MultiplayerType == GameType.PBEM)
			{
				if (BattleResolver.HaveRemoteHumanBattles())
				{
					if (SendGamePreBattle())
					{
						BattleResolver.DealWithHumanBattles();
					}
					else
					{
						MainGamePanel.QuitToMainMenu();
					}
					return;
				}
			}
			else if (MultiplayerType == GameType.LAN)
			{
				CampaignNetworkHandler.PreBattle();
			}
			BattleResolver.DealWithHumanBattles();
		}

		/// <summary>
		/// Gets called by the result dialog, when it closes
		/// </summary>
		public static void PlayerBattleResolutuionCompleted()
		{
			// In PBEMGetBattleOrders the local part is done, so the game quits after the host's
			// notice. LAN reports completion to the network and advances, which may wait. Other
			// games finish battles locally.
			if (CurrentPhase == GamePhase.PBEMGetBattleOrders)
			{
				// host needs a notification to finish
				if (HostEmail == MultiplayerSettings.Settings.GMail)
				{
					NotificationDialog.Show(StringDB.LOC[1889],
						StringDB.LOC[1890]);
				}
				MainGamePanel.QuitToMainMenu();
			}
			else
			{
				if (MultiplayerType == GameType.LAN)
				{
					CampaignNetworkHandler.PlayerBattlesCompleted();
					AdvancePhase();
				}
				else
				{
					BattleResolver.CompleteBattles();
					Order.ClearOrders(); // Battles can generate some orders which need to be cleared
					AdvancePhase();
				}
			}
		}

		/// <summary>
		/// All LAN machines apply the orders received, only the host completes battles, and
		/// everyone reseeds with seed2 so that post-battle random draws agree.
		/// </summary>
		private static void FinnishLANBattles()
		{
			CampaignNetworkHandler.GatherReceivedOrders();
			Order.ExecuteOrders(false);
			Order.ClearOrders();
			if (CampaignNetworkHandler.IsHost)
			{
				BattleResolver.CompleteBattles();
			}
			// the clients need to do this also (see usage of seed2)
			Armada.GameRandom = new Random(seed2);
			CampaignNetworkHandler.StoreCheckRandom(9, Armada.GameRandom.Next());
			CampaignNetworkHandler.PostBattle();
		}

		/// <summary>
		/// A client applies the battle results that arrive from the host as orders.
		/// </summary>
		private static void HandleLANBattleResults()
		{
			CampaignNetworkHandler.GatherReceivedOrders();
			Order.ExecuteOrders(false);
			Order.ClearOrders();
		}

		/// <summary>
		/// Post-battle order: elimination, ship and diplomacy updates, upkeep, then bureaucracy
		/// (which uses the income left after upkeep), infections, colony, trade and growth updates,
		/// technology, production, knowledge, pathing and scoring. Moving a step can change
		/// results, for example growth reads income earned earlier in this same pass.
		/// </summary>
		private static void PostBattle()
		{
			CampaignNetworkHandler.StoreCheckRandom(6, Armada.GameRandom.Next());
			Ship.DestroyTaggedShips();
			CheckPlayerElimination();
			// A second sweep after CheckPlayerElimination, so any ship tagged while players are
			// eliminated is gone before Ship.EndTurnUpdate.
			Ship.DestroyTaggedShips();
			Ship.EndTurnUpdate();
			Diplomacy.EndOfTurnUpdate();

			Colony.ChargeUpkeepForAll();
			foreach (Player p in players)
			{
				p.PayForeignFacilityUpkeep();
				CovertAgent.PlayerPayUpkeep(p);
				p.UpdateBureacracy();				// do after charge upkeep so that income is up to date
				p.RevealTechRoundEnd();
				ScanMap.ScanForColonies(p);
			}
			CampaignNetworkHandler.StoreCheckRandom(7, Armada.GameRandom.Next());

			UpdateInfections();

			Colony.UpdateColonyList();
			Colony.UpdateAssimilationForAll();
			Colony.DiscoverSystemFeaturesForAll();
			Colony.UpdateUnrestForAll();
			Colony.GenerateIncomeForAll();		// add computations for personality based wants
			TradeShip.UpdateMovers();
			Trade.DoTrade();
			MainGamePanel.sMapViewer.RefreshTradeRoutes();
			Colony.GrowColonies();				// better to be before anything else, but after earning foe this turn
			CovertAgent.UpdateAll();
			UpdateTechnology();
			Colony.DoProduction();
			Colony.UpdateMilitiaForAll();
			Colony.UpdateFacilitiesForAll();
			UpdatePlayerKnowledge();
			PathManager.EndTurn();
			VictoryPointList.CalcGlobalModifiers();
			foreach (Player p in players)
			{
				p.VictoryPointList.ScoreEndOfTurn();
			}
			PlayerStats.EndTurn();
			CampaignNetworkHandler.StoreCheckRandom(8, Armada.GameRandom.Next());

			// Only the LAN host picks new seeds for the next round, after this round's random
			// draws are done.
			if (MultiplayerType == GameType.LAN)
			{
				// there has been some random stuff i the post battle
				if (CampaignNetworkHandler.IsHost)
				{
					seed1 = (int)DateTime.Now.Ticks;
					seed2 = seed1 + Armada.GameRandom.Next();
				}
				CampaignNetworkHandler.EndRound();
			}

			Monitor.EndTurn();

			// Outside PBEM a finished game quits to the menu. In PBEM, ranking and the next round
			// still run.
			if (TestIfGameOver())
			{
				if (MultiplayerType != GameType.PBEM)
				{
					MainGamePanel.QuitToMainMenu();
					return;
				}
			}

			// Rankings are rebuilt every round so GetVictoryRank reads current standings.
			CreatePlayerVictoryRank();

			AdvancePhase();
		}

		/// <summary>
		/// Rebuilds each player's infection summary from scratch, adding every colony's report to
		/// the player controlling it; every colony needs a controlling player. Players whose
		/// summary shows damage get a message.
		/// </summary>
		public static void UpdateInfections()
		{
			foreach (Player p in players)
			{
				p.InfectionSummary = new InfectionReport();
			}
			foreach (Colony colony in Colony.Colonies)
			{
				colony.UpdateInfections();
				colony.ControllingPlayer.InfectionSummary.Add(colony.InfectionReport);
			}
			// generate notification messages
			foreach (Player p in players)
			{
				if (p.InfectionSummary.HasDamage())
				{
					p.AddPlayerMessage(new PMInfectionReport(p.InfectionSummary));
				}
			}
		}

		/// <summary>
		/// Checks active players only. Factions eliminated by DormantNoPopulation go dormant
		/// silently. Other eliminations notify each other active player who knows the eliminated
		/// one, or everyone when that player is human or fog of war is off. The dialog for an
		/// eliminated local human comes after the notices.
		/// </summary>
		private static void CheckPlayerElimination()
		{
			foreach (Player p in players)
			{
				if (p.Active)
				{
					bool b = p.TestElimination();
					if (b)
					{
						bool hide = false;
						if (p.Faction.EliminateOn == Faction.EliminationType.DormantNoPopulation)
						{
							hide = true;
						}
						if (!hide)
						{
							// add notification messages
							foreach (Player player in players)
							{
								if (player != p && player.Active)
								{
									if (Diplomacy.IsKnown(player, p) || p.Human || !FogOfWar)
									{
										player.AddPlayerMessage(new PMPlayerEliminated(p));
									}
								}
							}
						}
						// player actually elimninated
						p.EliminateOrMakeDormant(hide);

						// display eliminated dialog for any local human players
						// who have been eliminated.  This delayed until after all
						// notifications have been sent, etc.
						if (p.LocalHuman)
						{
							PlayerEliminatedDialog dlg = new PlayerEliminatedDialog(p, true);
							dlg.ShowDialog();
							dlg.Close();
						}
					}
				}
			}
		}

		/// <summary>
		/// Fixed-position fleets are placed first. Random-position fleets share one generated set:
		/// ten candidate sets are drawn, the most spread-out by ScorePositionSet is kept, and its
		/// positions go out in player and fleet order.
		/// </summary>
		private static void DeployStartFleets(NewGame ng)
		{
			// deploy fleets at specified locations
			foreach (Player p in players)
			{
				if (!p.Faction.StartDormant)
				{
					foreach (Faction.StartFleet f in p.Faction.Fleets)
					{
						if (!f.RandomStartPos)
						{
							f.Create(p);
						}
					}
				}
			}

			// deploy random fleets
			int numrf = 0;
			foreach (Player p in players)
			{
				if (!p.Faction.StartDormant)
				{
					foreach (Faction.StartFleet f in p.Faction.Fleets)
					{
						if (f.RandomStartPos)
						{
							++numrf;
						}
					}
				}
			}
			if (numrf == 0)
			{
				return;
			}
			int numTries = 10;
			int bestScore = 0;
			SPos[] bestPosSet = null;
			for (int n = 0; n < numTries; n++)
			{
				SPos[] scanset = CreateFleetStartPosSet(numrf);
				int score = ScorePositionSet(scanset);
				if (score > bestScore)
				{
					bestScore = score;
					bestPosSet = scanset;
				}
			}
			int pn = 0;
			foreach (Player p in players)
			{
				if (!p.Faction.StartDormant)
				{
					foreach (Faction.StartFleet f in p.Faction.Fleets)
					{
						if (f.RandomStartPos)
						{
							f.CreateAt(p, bestPosSet[pn]);
							++pn;
						}
					}
				}
			}
		}

		/// <summary>
		/// Sums, over all positions, the movement distance from each to its nearest other fleet
		/// spot (ignoring distance 0) or nearest colony. A larger score means more room. Example:
		/// spots A and B are 5 apart, A's nearest colony is 8 away and B's is 4: A gives min(5, 8)
		/// = 5, B gives 4, and the score is 9.
		/// </summary>
		private static int ScorePositionSet(SPos[] posSet)
		{
			int score = 0;
			foreach (SPos pos in posSet)
			{
				int t = 0;
				int bestDistance = int.MaxValue;
				foreach (SPos pos2 in posSet)
				{
					// find closest fleet
					int d = sMap.MovementDistance(pos, pos2);
					if ((d != 0) && d < bestDistance)
					{
						bestDistance = d;
					}
				}
				foreach (Colony c in Colony.Colonies)
				{
					// find closest colony
					int d = sMap.MovementDistance(pos, c.Pos);
					if (d < bestDistance)
					{
						bestDistance = d;
					}
				}
				t = bestDistance;
				score += t;
			}
			return score;
		}

		/// <summary>
		/// Rejection sampling: random cells at least 3 from each map edge, skipping cells with a
		/// colony and cells fewer than 3 movement steps from spots already picked. It keeps drawing
		/// until a cell qualifies, with no cap on attempts.
		/// </summary>
		private static SPos[] CreateFleetStartPosSet(int n)
		{
			SPos[] set = new SPos[n];
			int x0 = 3;
			int x1 = sMap.Width - 3;
			int y0 = 3;
			int y1 = sMap.Height - 3;
			for (int q = 0; q < n; q++)
			{
				for (; ; )
				{
					int x = Armada.NextGameRandom(x0, x1);
					int y = Armada.NextGameRandom(y0, y1);
					SPos pos = new SPos(x, y);
					if (Colony.GetColonyAt(pos) != null)
					{
						continue;
					}
					bool tooClose = false;
					for (int i = 0; i < q; i++)
					{
						if (sMap.MovementDistance(pos, set[i]) < 3)
						{
							tooClose = true;
							break;
						}
					}
					if (tooClose)
					{
						continue;
					}
					set[q] = pos;
					break;
				}
			}
			return set;
		}

		/// <summary>
		/// Prepares p's view (scans, knowledge, observations, expired messages), lets a PBEM host
		/// send the game first, then makes p the TurnPlayer; a local human, unless this is an
		/// AI-only pass, also becomes UIPlayer. Apart from a PBEM local human's own pass, the
		/// player's AI then runs on the worker. For local humans the UI thread pumps events until
		/// it finishes, so that work is done before playerTurnStarting fires.
		/// </summary>
		private static void BeginPlayerTurn(Player p)
		{
			if (p.LocalHuman && !runAsAIOnly && MainGamePanel.aiTurnIndicator.Visible)
			{
				MainGamePanel.aiTurnIndicator.Hide();
			}

			TurnPlayerScanMap.DoScanForPlayer(p);
			if (p == UIPlayer)
			{
				UIPlayerScanMap.DoScanForPlayer(p);
			}

			p.UpdateWormholeKnowledge(TurnPlayerScanMap);
			p.UpdateKnowledgeFromScan();
			p.MakeFacilityObservations();
			p.RemoveExpiredMessages();

			if (MultiplayerType == Game.GameType.PBEM && IsHost(p) && !runAsAIOnly)
			{
				bool vsend = SendGamePreOrders();
				if (!vsend)
				{
					MainGamePanel.QuitToMainMenu();
					return;
				}
			}

			TurnPlayer = p;
			bool showingHumanOnly = false;
			if (p.LocalHuman && !runAsAIOnly)
			{
				// UIPlayer is already p, so the setter will not show the turn dialog; a sound
				// marks the new turn instead.
				if (UIPlayer == p)
				{
					showingHumanOnly = true;
				}
				UIPlayer = p;
			}

			// PBEM turns for human players are partly
			// done in the initial start up, and then
			// postponed until later
			bool doingPlayersTurn = true;
			// A PBEM local human's own pass skips the AI run and waits for orders to be entered.
			if (p.LocalHuman &&  !runAsAIOnly &&
				MultiplayerType == GameType.PBEM)
			{
				doingPlayersTurn = false;	// not until later
			}

			// AI
			if (doingPlayersTurn)
			{
				if (!MainGamePanel.aiTurnIndicator.Visible)
				{
					MainGamePanel.aiTurnIndicator.Show();
				}
				MainGamePanel.aiTurnIndicator.Player = p;
				MainGamePanel.aiTurnIndicator.TurnTime = 0;
				aiPlayerThinking = true;
				aiWorker.RunWorkerAsync(p.AIPlayer);
			}
			if (p.LocalHuman)
			{
				if (doingPlayersTurn && !runAsAIOnly)
				{
					while (aiPlayerThinking)
					{
						System.Windows.Forms.Application.DoEvents();
					}
				}
			}
			// stop displaying AI thinking before dialog is displayed
			if (p.LocalHuman && !runAsAIOnly && MainGamePanel.aiTurnIndicator.Visible)
			{
				MainGamePanel.aiTurnIndicator.Hide();
			}

			if (playerTurnStarting != null)
			{
				GamePhaseChangedEvent e = new GamePhaseChangedEvent(_currentPhase, UIPlayer);
				playerTurnStarting(e);
			}
			if (showingHumanOnly)	// autoloop mode
			{
				Sound.Sound2D.PlayUI("StartTurn");
			}
		}

		/// <summary>
		/// A null current starts a round and rebuilds the queue. When the queue is missing
		/// mid-round, it is rebuilt and everything up to the last copy of current is dropped: for
		/// [A, B, C, A] with current B, A and then B are removed and C is next. A player who is
		/// still queued after being dequeued is on an AI-only pass.
		/// </summary>
		private static Player GetNextPlayer(Player current)
		{
			if (turnQueue == null || current == null)
			{
				SetTurnOrder();
				if (current != null)
				{
					while (turnQueue.Contains(current))
					{
						turnQueue.Dequeue();
					}
				}
			}
			if (turnQueue.Count != 0)
			{
				Player p = turnQueue.Dequeue();
				runAsAIOnly = turnQueue.Contains(p);
				return p;
			}
			return null;
		}

		/// <summary>
		/// PBEM: the host's machine queues every player once, then every local human again, so the
		/// host's own first pass is AI-only; for host H, remote human R and AI X this gives [H, R,
		/// X, H]. A non-host queues only its local humans. Other games queue AI players (and, in
		/// LAN, remote players) first, then every non-AI non-remote player; hot seat with AI X and
		/// humans H1, H2 gives [X, H1, H2].
		/// </summary>
		private static void SetTurnOrder()
		{
			// for LAN connected players on main turn
			// that are lcoal human players, are AI
			// for hosted LAN and non hosted PBEM
			// those who are AI, do the orders only
			if (turnQueue == null)
			{
				turnQueue = new Queue<Player>();
			}
			turnQueue.Clear();

			if (MultiplayerType == GameType.PBEM)
			{
				if (Armada2526.PBEM.MultiplayerSettings.Settings.GMail == HostEmail)
				{
					foreach (Player p in players)
					{
						turnQueue.Enqueue(p);
					}
				}
				// All Local human players will use an 'AI type play' tpo enter orders
				// prior to sending a PBEM turn. Here we set up this queue.
				foreach (Player p in players)
				{
					if (p.LocalHuman)
					{
						turnQueue.Enqueue(p);
					}
				}
			}
			else
			{
				foreach (Player p in players)
				{
					if (p.AI)
					{
						turnQueue.Enqueue(p);
					}
					else if (!p.LocalHuman && MultiplayerType == GameType.LAN)
					{
						turnQueue.Enqueue(p);
					}
				}

				foreach (Player p in players)
				{
					if (!p.AI && !p.Remote)
					{
						turnQueue.Enqueue(p);
					}
				}
			}
		}

		#endregion

		#region AI functions

		/// <summary>
		/// Created once by PrepareForNewGame and reused for every AI run; RunWorkerAsync requires
		/// the previous run to have finished.
		/// </summary>
		private static BackgroundWorker aiWorker;
		/// <summary>
		/// Polled by the DoEvents loop in BeginPlayerTurn and cleared by the completion handler;
		/// volatile makes each loop check read the current value.
		/// </summary>
		private static volatile bool aiPlayerThinking = false;

		/// <summary>
		/// Runs on the UI thread after an AI pass. Only non-local players and AI-only passes end
		/// their turn here; a local human's turn waits for its own end call.
		/// </summary>
		private static void aiWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			aiPlayerThinking = false;
			if (!TurnPlayer.LocalHuman || runAsAIOnly)
			{
				EndPlayerTurn();
			}
		}

		private static void aiWorker_ProgressChanged(object sender,
			ProgressChangedEventArgs e)
		{
			MainGamePanel.aiTurnIndicator.TurnTime += 1;
			MainGamePanel.aiTurnIndicator.ProgressMessage = (string)e.UserState;
		}

		/// <summary>
		/// Each fleet sitting on a star updates its owner's record of that star and its controller
		/// for this turn. A fleet with a survey ship marks an unsurveyed star as surveyed and
		/// reports the discovered features that are survey-visible.
		/// </summary>
		private static void UpdatePlayerKnowledge()
		{
			foreach (Fleet fleet in Fleet.FleetList)
			{
				SPos pos = fleet.Pos;
				Star star = sMap.GetStarAt(pos);
				if (star != null)
				{
					Player pt = null;
					Colony colony = star.Colony;
					if (colony != null)
					{
						pt = colony.ControllingPlayer;
					}
					fleet.Player.SetStarKnowledge(star.Index, pt, CurrentTurn, true);

					// Check for survey ship
					if (!fleet.Player.Surveyed(star.Index) && (fleet.HasSurveyShip()))
					{
						fleet.Player.SetSurveyed(star.Index);
						// Notify about anything discovered visually
						// sensor had discovered is discovered normally later
						foreach (SystemFeature sf in star.DiscoveredFeatures)
						{
							if (sf.Visibility == SystemFeature.DiscoveryType.Survey)
							{
								PMFeatureDiscovered feat = new PMFeatureDiscovered(star.Pos, sf);
								fleet.Player.AddPlayerMessage(feat);
							}
						}
					}
				}
			}
		}

		#endregion

		/// <summary>
		/// Moves every non-empty fleet one step, then animates on the UI thread. Default: steps of
		/// 0.015 with 15 ms sleeps, about 66 frames or roughly one second. Fast: steps of 0.05 with
		/// 1 ms sleeps, about 20 frames. The value returns to 0 once the fleets have arrived.
		/// </summary>
		private static void MoveFleets()
		{
			foreach (Fleet fleet in Fleet.FleetList)
			{
				if (fleet.NumShips != 0)
				{
					fleet.UpdateMovement(1);
				}
				fleet.PrepareForAnimation();
			}

			float ainc = 15 / 1000f;
			int sleepTime = 15;
			if (Settings.Default.FastFleetAnimation)
			{
				ainc = 50 / 1000f;
				sleepTime = 1;
			}
			for (float ai = ainc; ai < 1; ai += ainc)
			{
				MainGamePanel.sMapViewer.FleetAnimationValue = ai;
				Application.DoEvents();
				System.Threading.Thread.Sleep(sleepTime);
			}
			MainGamePanel.sMapViewer.RefreshFleetPaths();
			MainGamePanel.sMapViewer.FleetAnimationValue = 0;
			MainGamePanel.sMapViewer.Refresh();
			Fleet.UpdateFleetsAfterMovemet();
		}

		private static void UpdateTechnology()
		{
			foreach (Player p in players)
			{
				ResearchArea.Update(p);
			}
		}
		
		/// <summary>
		/// Drops every subscriber so handlers from a previous game cannot fire into a new one.
		/// </summary>
		private static void ClearAllEvents()
		{
			gamePhaseChanged = null;
			playerTurnStarting = null;
			playerTurnEnding = null;
			uiPlayerChanged = null;
		}

		/// <summary>
		/// Counts local humans for NumLocalHumanPlayers. More than one in a SinglePlayer game turns
		/// it into HotSeat; nothing switches it back.
		/// </summary>
		private static void CountLocalHumanPlayers()
		{
			int nh = 0, nt=0;
			foreach (Player player in players)
			{
				if (player.LocalHuman)
				{
					++nh;
				}
				if (player.Human)
				{
					++nt;
				}
			}
			NumLocalHumanPlayers = nh;
			if (nh > 1 && MultiplayerType == GameType.SinglePlayer)
			{
				MultiplayerType = GameType.HotSeat;
			}
		}

		/// <summary>
		/// LAN first adds every non-AI, non-local player whose contact dropped, or all of them if
		/// the connection is gone, to the AI queue and clears their contact info. Human requests
		/// are applied before AI requests, so a player in both lists ends up AI. Both lists are
		/// then emptied.
		/// </summary>
		private static void DoPlayerControlChanges()
		{
			if (MultiplayerType == GameType.LAN)
			{
				// if player was lost during prior turn change
				// must do it asap, or AI will take ot the next turn
				foreach (Player p in players)
				{
					if (!p.AI && p.Index != CampaignNetworkHandler.LocalPlayerIndex)
					{
						if ((p.ContactInfo != null && p.ContactInfo.Dropped) || !CampaignNetworkHandler.Connected)
						{
							p.ContactInfo = null;
							changeToAIControl.Add(p);
						}
					}
				}
			}
			foreach (Player p in changeToHumanControl)
			{
				p.AI = false;
			}
			foreach (Player p in changeToAIControl)
			{
				p.AI = true;
			}
			changeToAIControl.Clear();
			changeToHumanControl.Clear();
		}

		/// <summary>
		/// Checks, in order: every human eliminated; a domination winner; a points winner at the
		/// turn limit; and, for a LAN client with no local human, game over. GameWon stops later
		/// domination and points checks, so a player who declines to exit can keep playing. With a
		/// points win, every local dialog must be confirmed for the game to end.
		/// </summary>
		private static bool TestIfGameOver()
		{
			bool hh = false;
			bool alldead = true;
			bool alldeadexceptremoteclient = true;
			foreach (Player p in players)
			{
				if (p.Human)
				{
					hh = true;
					if (!p.Eliminated)
					{
						alldead = false;
					}
					if (p.LocalHuman)
					{
						alldeadexceptremoteclient = false;
					}
				}
			}
			if (hh)		// has any human players
			{
				if (alldead)
				{
					return true;
				}
			}
			if (!GameWon)
			{
				// Check for domination victory
				Player p = TestDominationWinner();
				if (p != null)
				{
					GameWon = true;
					// display dialog
					PlayerWonDialog dlg = new PlayerWonDialog(p, true);
					DialogResult res = dlg.ShowDialog();
					dlg.Close();
					if (res == DialogResult.OK)
					{
						return true; // exit game
					}
					else
					{
						return false;
					}
				}
				Player pwinner = CheckPointsWinner();
				if (pwinner != null)
				{
					GameWon = true;
					bool res = true;
					if (pwinner.LocalHuman)
					{
						// display dialog
						PlayerWonDialog dlg = new PlayerWonDialog(pwinner, false);
						DialogResult r2 = dlg.ShowDialog();
						dlg.Close();
						res = r2 == DialogResult.OK;
					}
					// show up for anyone still in the game that also stayed to the end
					foreach (Player px in players)
					{
						if (px != pwinner && !px.Eliminated && px.LocalHuman)
						{
							GameOverDialog dlg = new GameOverDialog(px);
							DialogResult r2 = dlg.ShowDialog();
							dlg.Close();
							res &= r2 == DialogResult.OK;
						}
					}
					return res;
				}
			}
			if (hh)		// has any human players
			{
				if (alldeadexceptremoteclient &&
					MultiplayerType == GameType.LAN &&
					!CampaignNetworkHandler.IsHost)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Before the turn limit there is no points winner; after it, the top VP player from
		/// PlayerStats wins, or nobody if the list is empty.
		/// </summary>
		private static Player CheckPointsWinner()
		{
			if (CurrentTurn < TurnLimit)
			{
				return null;
			}
			Player p = null;
			System.Collections.Generic.List<Player> l = PlayerStats.GetPlayersRankedByVp();
			if (l.Count > 0)
			{
				p = l[0];
			}
			return p;
		}

		/// <summary>
		/// Totals income and population over active players. The VP leader wins if active, human,
		/// and holding over 60% of both totals. With totals of 1000 income and 500 population, a
		/// leader with 650 and 320 wins (650 &gt; 600, 320 &gt; 300). Turn 1 is never checked.
		/// </summary>
		private static Player TestDominationWinner()
		{
			if (CurrentTurn == 1 || !CanWinByDomination)
			{
				return null;
			}
			int vp = 0;
			int inc = 0;
			int pop = 0;
			foreach (Player p in players)
			{
				if (p.Active)
				{
					PlayerStats s = p.Stats.Latest;
					vp += s.VictoryPoints;
					inc += s.Income;
					pop += s.TotalPopulation;
				}
			}
			Player fp = Cydato.AIUtils.FindBestMax<Player>(players, delegate(Player x)
			{
				return x.Stats.Latest.VictoryPoints;
			});
			foreach (Player p in players)
			{
				if (p.Active && p==fp)
				{
					PlayerStats s = p.Stats.Latest;
					if (s.Income > inc * 0.6 &&
						s.TotalPopulation > pop * 0.6 &&
						p.Human)
					{
						return p;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Skips turn 1 and below and PBEM games. Saves to a temporary name first and moves it into
		/// place only on success, so a failed save leaves the last autosave intact. Any error is
		/// ignored.
		/// </summary>
		private static void DoAutosave()
		{
			bool doit = true;

			if (CurrentTurn <= 1 || MultiplayerType == GameType.PBEM)
			{
				doit = false;
			}

			if (!doit)
			{
				return;
			}

			try
			{
				RenamePreviousAutoSaves();
				string fname = GetAutoSaveFileName();
				string tempName = System.IO.Path.Combine(Armada.SaveGamePath, "temp.sav.tmp");
				
				if (Game.SaveGame(tempName))
				{
					if (System.IO.File.Exists(fname))
					{
						System.IO.File.Delete(fname);
					}
					System.IO.File.Move(tempName, fname);

					// move debug file too:
					if (Settings.Default.SaveMonitorData)
					{
						string fnameFrom = tempName + ".dbg";
						string fnameTo = fname + ".dbg";
						if (System.IO.File.Exists(fnameTo))
						{
							System.IO.File.Delete(fnameTo);
						}
						System.IO.File.Move(fnameFrom, fnameTo);
					}
				}
			}
			catch (Exception)
			{
			} // don't really care if it fails
		}

		/// <summary>
		/// Rotates backups: Autosave~2 is deleted, ~1 becomes ~2, and the base file becomes ~1.
		/// Going from 2 down to 0 ensures each move target has already been cleared; File.Delete
		/// does not fail for a missing file.
		/// </summary>
		private static void RenamePreviousAutoSaves()
		{
			string s = GetAutoSaveFileName();
			string dirName = System.IO.Path.GetDirectoryName(s);
			string shortfn = System.IO.Path.GetFileNameWithoutExtension(s);
			string ext = System.IO.Path.GetExtension(s);
			for (int n = 2; n >= 0; n--)
			{
				string nmFrom;
				if (n > 0)
				{
					nmFrom = System.IO.Path.Combine(dirName, shortfn + "~" + n.ToString() + ext);
				}
				else
				{
					nmFrom = s;
				}
				if (n == 2)
				{
					System.IO.File.Delete(nmFrom);
				}
				else
				{
					string nmTo = System.IO.Path.Combine(dirName, shortfn + "~" + (n + 1).ToString() + ext);
					if (System.IO.File.Exists(nmFrom))
					{
						System.IO.File.Move(nmFrom, nmTo);
					}
				}
			}
		}

		/// <summary>
		/// LAN games keep a separate autosave in the LAN save folder.
		/// </summary>
		public static string GetAutoSaveFileName()
		{
			if (MultiplayerType == GameType.LAN)
			{
				return System.IO.Path.Combine(Armada.LANSavePath, LANAutoSaveFileName);
			}
			else
			{
				return System.IO.Path.Combine(Armada.SaveGamePath, AutoSaveFileName);
			}
		}

		/// <summary>
		/// Checks PBEM results for the first local human. No local human gives false. An eliminated
		/// player sees the dialog and the method returns false; otherwise it returns
		/// TestIfGameOver's result.
		/// </summary>
		private static bool HandlePBEMResultsAndElimination()
		{
			// Review results, deal with elimination,
			// display summary dialog, Return true if local
			// Player has lost, and thus they should quit.
			Player p = players.Find(x => x.LocalHuman);
			if (p == null) return false;
			if (p.Eliminated)
			{
				PlayerEliminatedDialog dlg = new PlayerEliminatedDialog(p, true);
				dlg.ShowDialog();
				dlg.Close();
				return false;
			}
			bool b = TestIfGameOver();
			if (b)
			{
				return true;
			}
			return false;
		}

		private static int[] playerVictoryRank = null;

		/// <summary>
		/// Maps Player.Index to a 1-based rank, so with sorted [P2, P0, P1], P2 gets 1, P0 gets 2
		/// and P1 gets 3. Players missing from the ranked list stay at 0.
		/// </summary>
		private static void CreatePlayerVictoryRank()
		{
			System.Collections.Generic.List<Player> sorted = PlayerStats.GetPlayersRankedByVp();
			playerVictoryRank = new int[players.Count];
			for (int i = 0; i < sorted.Count; i++)
			{
				playerVictoryRank[sorted[i].Index] = i + 1;
			}
		}

		/// <summary>
		/// Builds the ranking on first use, before any round has produced one.
		/// </summary>
		public static int GetVictoryRank(Player p)
		{
			if (playerVictoryRank == null)
			{
				CreatePlayerVictoryRank();
			}
			return playerVictoryRank[p.Index];
		}

		#region Debugging functions

		public static void SetupTestGame1()
		{
		}

		/// <summary>
		/// Debug helper: each player with a capital gets 5 transports, 3 ark ships, 3 corvettes and
		/// a scout there, each assigned to a fleet as it is created.
		/// </summary>
		public static void StandardShips()
		{
			ShipType t1 = ShipType.Types.Find(delegate(ShipType x) { return x.ID == "Transport"; });
			ShipType t2 = ShipType.Types.Find(delegate(ShipType x) { return x.ID == "Ark Ship"; });
			ShipType t3 = ShipType.Types.Find(delegate(ShipType x) { return x.ID == "Corvette"; });
			ShipType t4 = ShipType.Types.Find(delegate(ShipType x) { return x.ID == "Scout"; });
			foreach (Player player in players)
			{
				if (player.Capital != null)
				{
					SPos xy = player.Capital.Pos;
					for (int n = 0; n < 5; n++)
					{
						Ship s1 = new Ship(t1, player, xy);
						Fleet.AssignToFleet(s1);
					}
					for (int n = 0; n < 3; n++)
					{
						Ship s2 = new Ship(t2, player, xy);
						Fleet.AssignToFleet(s2);
						
					}
					for (int n = 0; n < 3; n++)
					{
						Ship s3 = new Ship(t3, player, xy);
						Fleet.AssignToFleet(s3);
					}
					Ship s4 = new Ship(t4, player, xy);
					Fleet.AssignToFleet(s4);
				}
			}
		}

		/// <summary>
		/// Debug helper: stacks ships of every type at fixed positions for players 0 to 4, some
		/// with destinations so they move, and declares war between players 0 and 1. Needs at least
		/// five players and a map covering (20, 20).
		/// </summary>
		public static void FleetMovementPanelTest()
		{
			// fleet 1, mixed targeting, same as a second fleet
			for (int n = 0; n < ShipType.Types.Count; n++)
			{
				for (int q = 0; q < 5; q++)
				{
					Ship s1 = new Ship(ShipType.Types[n], players[0], new SPos(10, 10));
					Fleet.AssignToFleet(s1);
				}
			}
			// fleet 2, single ship nont moving
			Ship s2 = new Ship(ShipType.Types[0], players[0], new SPos(10, 10));
			Fleet.AssignToFleet(s2);
			// fleet 3, single ship moving
			s2 = new Ship(ShipType.Types[0], players[0], new SPos(10, 10));
			s2.Destination = new SPos(20, 20);
			Fleet.AssignToFleet(s2);
			// fleet 4 all mving
			for (int n = 0; n < ShipType.Types.Count; n++)
			{
				for (int q = 0; q < 5; q++)
				{
					Ship s = new Ship(ShipType.Types[n], players[0], new SPos(10, 10));
					s.Destination = new SPos(20, 20);
					Fleet.AssignToFleet(s);
				}
			}

			// fleet 5, not movning, single ship
			s2 = new Ship(ShipType.Types[0], players[1], new SPos(10, 10));
			Fleet.AssignToFleet(s2);
			
			// fleet 6 not moving, 2 ships
			s2 = new Ship(ShipType.Types[0], players[1], new SPos(10, 10));
			Fleet.AssignToFleet(s2);
			s2 = new Ship(ShipType.Types[0], players[1], new SPos(10, 10));
			Fleet.AssignToFleet(s2);

			// fleet 4 moving, 2 ships
			s2 = new Ship(ShipType.Types[0], players[1], new SPos(15, 15));
			s2.Destination = new SPos(20, 20);
			Fleet.AssignToFleet(s2);
			s2 = new Ship(ShipType.Types[0], players[1], new SPos(15, 15));
			s2.Destination = new SPos(20, 20);
			Fleet.AssignToFleet(s2);

			// fleet 5 with 55 ships not moving
			s2 = new Ship(ShipType.Types[0], players[2], new SPos(10, 10));
			Fleet.AssignToFleet(s2);
			for (int q = 0; q < 55; q++)
			{
				s2 = new Ship(ShipType.Types[0], players[2], new SPos(15, 15));
				Fleet.AssignToFleet(s2);
			}

			// fleet 6 not moving
			s2 = new Ship(ShipType.Types[0], players[3], new SPos(10, 15));
			Fleet.AssignToFleet(s2);
			// fleet 6 not moving
			s2 = new Ship(ShipType.Types[0], players[4], new SPos(10, 15));
			Fleet.AssignToFleet(s2);

			Diplomacy.DeclareWar(players[0], players[1], null, WarRecord.Reason.TestAndDebug);
		}

		#endregion
	}
}

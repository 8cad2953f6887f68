using System;
using System.Collections.Generic;
using System.Drawing;
using System.Collections;
using System.Runtime.Serialization;
using System.IO;
using Armada2526.Campaign;
using static Armada2526.Campaign.NewGame;
using Armada2526.CampaignAI;
using Armada2526.CoreTypes;
using Armada2526.PBEM;
using Cydato;

namespace Armada2526.CoreGame
{
	[Serializable]
	internal class Player
	{
		private int _index;			// must correspond with index into Game.players
		private PlayerSymbolSet _symbols;
		CapabilityList _capabilities = new CapabilityList(3);
		private Race _race;
		GroundUnitType _militiaType;

		private string _fullName;
		private string _shortName;

		private bool _ai;	// is this an AI player?
		private int _maxRange = 15;
		private Colony _capital;
		private Colony _originalHome;
		private AIPlayer _aiPlayer;
		public MoveMask _movementMask;

		private int _money;  // player's own treasury
		IncomeSummary _incomeInWholeGame = new IncomeSummary();		// includes grants
		IncomeSummary _incomeThisTurn = new IncomeSummary();
		IncomeSummary _incomeLastTurn = new IncomeSummary();
		ExpenseSummary _expensesInWholeGame = new ExpenseSummary();
		ExpenseSummary _expensesThisTurn = new ExpenseSummary();
		ExpenseSummary _expensesLastTurn = new ExpenseSummary();
		public bool HasAntimatterSource;

		private List<PlayerMessageBase> messages = new List<PlayerMessageBase>();

		private StarObservation[]				starObservations;
		private List<ColonyObservation>			colonyObservations;
		private BitArray						surveyedStars;
		private WormholeKnowledge[]				wormholeKnowledge;

		[NonSerialized]
		private BitArray techArray;

		private int nextFleetTag;
		private int nextColonyTag;
		private int nextDiplomacyTag;

		public Player(NewPlayer np, int index)
		{
			Faction				=np.faction;
			ContactInfo			=np.ContactInfo;
			FullName			=np.faction.FullName;
			ShortName			=np.faction.ShortName;
			FleetPhrase = np.faction.FleetPhrase;
			ColonyNameSet		= np.faction.ColonyNameSet;
			VictoryPointList	=new VictoryPointList(this,np.faction.VictoryPointList);
			AI					=np.aiPlayer;
			Index				=index;
			_race				=np.faction.Race;
			TurnEliminated		=-1;
			ForeignFacilities	=new List<Facility>();
			CovertAgents		= new List<CovertAgent>();

// research

			Research = new ResearchArea[8];
			for (int ra = 0; ra < Research.Length; ra++)
				Research[ra] = new ResearchArea(ra, this);

			Tech				=new List<InventionRecord>(100);
			techArray = new BitArray(TechnologyItem.Items.Count);

			InfectionSummary	=new InfectionReport();

			Symbols				=np.SymbolSet;
			if (Symbols == null)	// shouldn't happen, but if it does....
				Symbols = new PlayerSymbolSet(np.faction.SymbolSet, _race);

			Capabilities.AddList(np.faction.Capabilities);

			// Map knowledge, AI and stats exist only in campaign games; these members stay null
			// otherwise.
			if (Game.IsCampaign)
			{
				starObservations		=new StarObservation[Game.sMap.NumStars];
				for (int i = 0; i < starObservations.Length; ++i)
				{
					// Struct defaults to turn 0; -1 marks never seen, so GetKnownStarSystems,
					// which needs Turn >= 0, skips it.
					starObservations[i].Turn			=-1;
					starObservations[i].OwningPlayer	=null;
				}
				colonyObservations		=new List<ColonyObservation>();
				surveyedStars			=new BitArray(Game.sMap.NumStars);
				wormholeKnowledge		=new WormholeKnowledge[Game.sMap.Wormholes.Count];
				for (int i = 0; i < wormholeKnowledge.Length; i++)
					wormholeKnowledge[i] = new WormholeKnowledge();
				_movementMask = new MoveMask(Game.sMap);

				_aiPlayer = new AIPlayer(this);
				_aiPlayer.Frozen = np.aiStartFrozen;
				AIStrategies = new List<string>(np.faction.AIStrategies);

				AutoManagerSpending = .5f;

				Stats = new PlayerStatSet();
			}
			AddMoney(IncomeSummary.Source.Starting, np.startMoney);
			Bureaucracy = 0f;

			if (Faction.StartDormant)
				Dormant = true;

			MaxTradeRouteLength = 6;
		}

		#region Public properties

		public int Index
		{
			get { return _index; }
			set { _index = value; }
		}

		/// <summary>
		/// Player symbols - ship and planet graphics, icon, .etc.
		/// </summary>
		public PlayerSymbolSet Symbols
		{
			get { return _symbols; }
			set { _symbols = value; }
		}

		public CapabilityList Capabilities
		{
			get { return _capabilities; }
		}

		public Race Race
		{
			get { return _race; }
		}

		public GroundUnitType MilitiaType
		{
			get
			{
				// Cached once found; searched again on each call while none qualifies.
				if (_militiaType == null)
					foreach (GroundUnitType gut in GroundUnitType.Types)
						if (gut.Has(CapabilityType.Militia) && gut.StaticRequirements.Met(this))
						{
							_militiaType = gut;
							break;
						}
				return _militiaType;
			}
		}

		/// <summary>
		/// Faction that the player is playing, or should the player be a pirate/barbarian,
		/// the table of settings values Faction.Pirates (or Faction.Barbarians).
		/// </summary>
		public Faction Faction { get; private set; }

		/// <summary>
		/// For PBEM and LAN games. Null for single player games.
		/// </summary>
		public RemotePlayer ContactInfo { get; set; }

		public string FullName
		{
			get { return _fullName; }
			set { _fullName = value; }
		}

		public string ShortName
		{
			get { return _shortName; }
			set { _shortName = value; }
		}

		/// <summary>
		/// Used for popup text describing the player's fleets. E.g. in naval battle descriptions.
		/// </summary>
		public string FleetPhrase { get; private set; }

		public string FullNameHas
		{
			get
			{
				// The has/have choice is English-only; other languages get the bare name.
				if (Armada.Language != "" && Armada.Language != "en")
				{
					return FullName;
				}
				string full = FullName;
				if (full.EndsWith("s"))
				{
					return full + " have";
				}
				else
				{
					return full + " has";
				}
			}
		}

		public string FullNameOrContactName
		{
			get
			{
				if (ContactInfo == null)
					return FullName;

				string s = FullName + " (" + ContactInfo.Name + ")";
				return s;
			}
		}

		public bool AI
		{
			get { return _ai; }
			set { _ai = value; }
		}

		/// <summary>
		/// Is this player a human who is on a different computer?
		/// </summary>
		public bool Remote
		{
			get
			{
				if (ContactInfo == null)
					return false;

				// PBEM matches players by email address, LAN by player name.
				if (Game.MultiplayerType == Game.GameType.PBEM)
					return ContactInfo.EmailAddress != MultiplayerSettings.Settings.GMail;

				else if (Game.MultiplayerType == Game.GameType.LAN)
					return ContactInfo.Name != MultiplayerSettings.Settings.PlayerName;

				return false;
			}
		}

		/// <summary>
		/// Is player a human playing on this computer?
		/// </summary>
		public bool LocalHuman
		{
			get { return !_ai && !Remote; }
		}

		/// <summary>
		/// Is player a human (local or remote)?
		/// </summary>
		public bool Human
		{
			get { return !_ai; }
		}

		public Colony Capital
		{
			get { return _capital; }
			set { _capital = value; }
		}

		/// <summary>
		/// Record first capital of a pirate player, for display ownership changes in the FDW.
		/// </summary>
		public Colony OriginalHome
		{
			get { return _originalHome; }
			set { _originalHome = value; }
		}

		public string ColonyNameSet { get; private set; }

		public List<Facility> ForeignFacilities { get; private set; }

		public List<CovertAgent> CovertAgents { get; private set; }

		public InfectionReport InfectionSummary { get; set; }

		public PlayerStatSet Stats { get; private set; }

		public VictoryPointList VictoryPointList { get; private set; }

		public AIPlayer AIPlayer
		{
			get { return _aiPlayer; }
			set { _aiPlayer = value; }
		}

		public List<string> AIStrategies { get; private set; }

		public float AutoManagerSpending { get; set; }

		/// <summary>
		/// Gets the number of squares this player's ships can move away from a base.
		/// </summary>
		public int MaxRange
		{
			get { return _maxRange; }
			set { _maxRange = value; }
		}
		
		public MoveMask MovementMask
		{
			get { return _movementMask; }
		}

		public List<Teleport> Teleports { get; private set; }

		public ResearchArea[] Research { get; private set; }

        public List<InventionRecord> Tech { get; private set; }

        public bool AutoManageResearch { get; set; }

        public int Money
		{
			get { return _money; }
			protected set
			{
				_money = value;
			}

		}
	
		public IncomeSummary IncomeInWholeGame
		{
			get { return _incomeInWholeGame; }
		}

		public IncomeSummary IncomeThisTurn
		{
			get { return _incomeThisTurn; }
		}

		public IncomeSummary IncomeLastTurn
		{
			get { return _incomeLastTurn; }
		}

		public ExpenseSummary ExpensesInWholeGame
		{
			get { return _expensesInWholeGame; }
		}

		public ExpenseSummary ExpensesThisTurn
		{
			get { return _expensesThisTurn; }
		}

		public ExpenseSummary ExpensesLastTurn
		{
			get { return _expensesLastTurn; }
		}

		public float Bureaucracy { get; set; }

		/// <summary>
		/// Is the player no longer in the game?
		/// </summary>
		public bool Eliminated { get; private set; }

		public int TurnEliminated { get; set; }

		public bool Dormant { get; private set; }

		public bool Active { get { return !Dormant && !Eliminated; } }

		public int MaxTradeRouteLength { get; private set; }

		#endregion

		[Serializable]
		public struct StarObservation
		{
			/// <summary>
			/// Turns are stored as short; values above 32767 would wrap.
			/// </summary>
			private short _turn;   // -1 if not yet seen
			/// <summary>
			/// Owner is stored as player index + 1 so that 0 can mean no owner.
			/// </summary>
			private short _playerIndex; // 0 means no owning player

			public StarObservation(Player p, int turn)
			{
				_turn				=(short)turn;
				if (p == null)
					_playerIndex	= 0;
				else
					_playerIndex	=(short)(p.Index+1);
			}

			public int Turn
			{
				get { return _turn; }
				set { _turn = (short)value; }
			}

			public Player OwningPlayer
			{
				// Relies on Game.players being ordered by Index, as noted on _index.
				get { return (_playerIndex == 0) ? null : Game.players[_playerIndex - 1]; }
				set
				{
					if (value == null)
						_playerIndex = 0;
					else
						_playerIndex = (short)(value.Index + 1);
				}

			}

			public void Update(StarObservation x)
			{
				_turn = x._turn;
				_playerIndex = x._playerIndex;
			}
		}

		[Serializable]
		public class WormholeKnowledge
		{
			private bool _explored;

			public WormholeKnowledge()
			{
			}

			/// <summary>
			/// Explored means we know about both mouths.
			/// </summary>
			public bool Explored
			{
				get { return _explored; }
				set
				{
					_explored = value;
					if (value)
						KnowsMouth1 = KnowsMouth2 = true;
				}
			}

			public bool KnowsMouth1 { get; set; }

			public bool KnowsMouth2 { get; set; }
		}

		[Serializable]
		public class InventionRecord
		{
			public int TurnInvented;
			public bool Secret;
			public bool StartItem;
			public TechnologyItem Item;
			public InventionMethod Method;

			public InventionRecord(TechnologyItem item, InventionMethod im)
			{
				Item = item;
				Method = im;
				TurnInvented = Game.CurrentTurn;
				// Only traded technologies start public; invented, stolen and starting ones are
				// secret until revealed.
				if (im != InventionMethod.Traded)
					Secret = true;
				StartItem = im == InventionMethod.Start;
			}

			public enum InventionMethod
			{
				Invented,
				Traded,
				Start,
				Stolen,
			}
		}

		//
		// Star visibility stuff
		//

		/// <summary>
		/// Update our knowledge of which player is the owner for a star system.
		/// If a star has a colony, the colony's ownership should be in synch with the star.
		/// </summary>
		/// <param name="starIndex">Star system index</param>
		/// <param name="p">The known owner (or null if no-one)</param>
		/// <param name="turn">Turn this information is placed</param>
		/// <param name="updateColObs">True to update colony observations - even if the turn is old.</param>
		public void SetStarKnowledge(int starIndex, Player p, int turn, bool updateColObs)
		{
			starObservations[starIndex].OwningPlayer = p;
			starObservations[starIndex].Turn = turn;

			// our contact is now probably mutual
			if (p != null)
			{
				Game.Diplomacy.SetKnown(this, p);
			}

			// if the observation is current, then a colony probably ought to be in
			// observation list - but also might not be there if no facility present
			if (updateColObs)
			{
				Star s = Game.sMap.GetStar(starIndex);
				Colony col = s.Colony;
				// Own or empty stars keep no colony observation; foreign colonies get a fresh one.
				if (col == null || col.ControllingPlayer == this)
				{
					if (GetObservation(col) != null)
						DeleteObservation(col);
				}
				else
				{
					CreateOrUpdateObservation(col);

				}
			}
				
		}

		public Player PlayerBelievedToOwnStar(int starIndex)
		{
			return starObservations[starIndex].OwningPlayer;
		}

		public Player PlayerBelievedToOwnStar(Colony c)
		{
			if (c.Star != null)
				return PlayerBelievedToOwnStar(c.Star.Index);
			else
				return c.ControllingPlayer;
		}

		public List<int> GetStarsBelievedOwnedByPlayer(Player p)
		{
			List<int> ret = new List<int>();
			for (int i = 0; i < starObservations.Length; ++i)
				if (starObservations[i].OwningPlayer == p)
					ret.Add(i);

			return ret;
		}

		/// <summary>
		/// The last turn that we observed a star system.
		/// </summary>
		/// <param name="starIndex"></param>
		/// <returns></returns>
		public int TurnStarObserved(int starIndex)
		{
			return starObservations[starIndex].Turn;
		}

		public List<Star> GetKnownStarSystems()
		{
			List<Star> ret = new List<Star>();
			// Turn 0 observations from game start are included; unseen stars are excluded.
			for (int i = 0; i < starObservations.Length; ++i)
				if (starObservations[i].Turn >= 0)
					ret.Add(Game.sMap.GetStar(i));
			return ret;
		}

		/// <summary>
		/// Marks a wormhole as explored by this player, which means both its mouths are known.
		/// </summary>
		/// <param name="w"></param>
		public void SetWormholeExplored(Wormhole w)
		{
			int index = w.Index;
			// explored means we know about BOTH mouths
			wormholeKnowledge[index].Explored = true;
			PathManager.PurgeWormholePaths(this);
		}

		public bool WormholeExplored(Wormhole w)
		{
			return wormholeKnowledge[w.Index].Explored;
		}

		public bool WormholeMouthKnown(Wormhole w, int mouth)
		{
			if (mouth == 0)
				return wormholeKnowledge[w.Index].KnowsMouth1;
			else
				return wormholeKnowledge[w.Index].KnowsMouth2;
		}

		public bool WormholeMouthKnown(Wormhole w, SPos pos)
		{
			if (pos == w.Mouth1)
				return wormholeKnowledge[w.Index].KnowsMouth1;
			else if (pos == w.Mouth2)
				return wormholeKnowledge[w.Index].KnowsMouth2;
			else
				return false;
		}
		
		/// <summary>
		/// If you know of the existence of a wormhole, then we can search
		/// nearby squares to see whether the wormhole is visible - if you
		/// can scan that far. Normal colony sensors can observe wormholes.
		/// </summary>
		/// <param name="wsc"></param>
		public void UpdateWormholeKnowledge(ScanMap wsc)
		{
			foreach (Wormhole w in Game.sMap.Wormholes)
			{
				if (wormholeKnowledge[w.Index].Explored)
					continue;
				// Wormholes above the player's discovery level stay hidden even when scanned.
				if (Capabilities.CapabilityLevel(CapabilityType.DiscoverWormholes) < w.Level)
					continue;
				
				if (!wormholeKnowledge[w.Index].KnowsMouth1)
				{
					SPos p = w.Mouth1;
					if (wsc[p.X, p.Y] >= ScanMap.Info.BaseLevel)
						wormholeKnowledge[w.Index].KnowsMouth1 = true;
				}
				if (!wormholeKnowledge[w.Index].KnowsMouth2)
				{
					SPos p = w.Mouth2;
					if (wsc[p.X, p.Y] >= ScanMap.Info.BaseLevel)
						wormholeKnowledge[w.Index].KnowsMouth2 = true;
				}
			}
		}


		/// <summary>
		/// A wormhole is known about if you know about at least one of its mouths.
		/// </summary>
		/// <returns></returns>
		public List<Wormhole> GetKnownUnexploredWormholes()
		{
			List<Wormhole> ret = new List<Wormhole>();
			for (int i = 0; i < wormholeKnowledge.Length; ++i)
			{
				WormholeKnowledge k = wormholeKnowledge[i];
				if (!k.Explored)
				{
					if (k.KnowsMouth1 || k.KnowsMouth2)
						ret.Add(Game.sMap.Wormholes[i]);
				}
			}
			return ret;
		}

		/// <summary>
		/// Should only be called once, and only at the start of the game, clearly
		/// </summary>
		public void SetKnowledgeAtGameStart()
		{
			// Starting knowledge covers stars within 12 squares of each colony and deep-space
			// fleet, recorded as turn 0.
			int limit = 12;
			foreach (Colony c in Colony.ColoniesOf(this))
			{
				if (c.Star != null)			// could be a deep-space colony
					SetStarKnowledge(c.Star.Index, this, 0, false);
				SetAreaKnowledge(c.Pos, limit);
			}
			// Sensor shouldn't matter at beginning of the game since there
			// are no foreign ships, but just in case...
			foreach(Fleet f in Fleet.FleetsOf(this))
				// only deep-space fleets (colonies already set area knowledge)
				if (Colony.GetColonyAt(f.Pos) == null)
					SetAreaKnowledge(f.Pos, limit);

			// A level of -1 appears to mean the capability is absent; any level scans at start.
			if (Capabilities.CapabilityLevel(CapabilityType.DiscoverWormholes) >= 0)
			{
				ScanMap wsc = new ScanMap(Game.sMap);
				wsc.DoScanForPlayer(this);
				UpdateWormholeKnowledge(wsc);
			}
		}

		/// <summary>
		/// Copy any new intelligence on star ownership from another player
		/// </summary>
		/// <param name="op"></param>
		public void CopyStarObservationInfo(Player op)
		{
			for (int i = 0; i < starObservations.Length; ++i)
			{
				// Only strictly newer intelligence replaces ours, so equal-turn data never
				// overwrites.
				if (op.starObservations[i].Turn > starObservations[i].Turn)
				{
					starObservations[i].Update(op.starObservations[i]);

					Player newOwner = starObservations[i].OwningPlayer;
					if (newOwner != null)
					{
						Game.Diplomacy.SetKnown(this, newOwner);
					}
				}
			}
		}

		/// <summary>
		/// Enumerates the star systems for which p has newer intelligence on star ownership
		/// </summary>
		/// <param name="p"></param>
		/// <returns></returns>
		public IEnumerable<Star> NewStarObservations(Player p)
		{
			for (int i = 0; i < starObservations.Length; ++i)
				if (p.starObservations[i].Turn > starObservations[i].Turn)
					yield return Game.sMap.GetStar(i);
		}

		public void UpdateKnowledgeFromScan()
		{
			ScanMap wsc = Game.TurnPlayerScanMap;

			foreach (Fleet f in Fleet.FleetList)
			{
				// work a bit harder if players have contacted but do not
				// know about each other
				if (f.Player != this && !Game.Diplomacy.IsKnown(this, f.Player))
				{
					ScanMap.Info t = wsc[f.Pos.X, f.Pos.Y];

					// Only fleets on observed squares are checked; contact needs at least
					// PlayerOnly visibility.
					if (t > ScanMap.Info.Unobserved)	// fleet spotted
					{
						// detect fleet this turn
						int h = wsc.GetHypersenseLevel(f.Pos);
						int ignore1, ignore2;
						ScanMap.Info vk = f.CountVisibleShips(this, t, h, out ignore1, out ignore2);
						if (vk >= ScanMap.Info.PlayerOnly)
							Game.Diplomacy.SetKnown(this, f.Player);
					}
				}
			}
		}

		public bool HasDirectViewOf(Colony c)
		{
			// if this is my colony obviously i have a view of it
			if (c.ControllingPlayer == this)
				return true;

			// do i own a facility there?
			if (c.Facilities.Exists(f => f.Owner == this))
				return true;

			// do i have covert agents there?
			if (c.CovertAgents.Exists(x => x.Player == this))
				return true;

			// i own a fleet there, and they dont
			if (Fleet.FirstFleetAt(this, c.Pos) != null
				&& Fleet.FirstFleetAt(c.ControllingPlayer, c.Pos) == null)
				return true;

			// i own a fleet there with a scan ship
			foreach (Fleet f in Fleet.InSquare(this, c.Pos))
				if ( f.HasScanShip(1) )
					return true;

			return false;
		}

		public ColonyObservation GetObservation(Colony c)
		{
			return colonyObservations.Find(co => (co.Colony==c));
		}

		public void DeleteObservation(Colony c)
		{
			colonyObservations.RemoveAll(co => co.Colony == c);
		}

		public void CreateOrUpdateObservation(Colony c)
		{
			ColonyObservation newco = new ColonyObservation(c, this);
			int index = colonyObservations.FindIndex(co => (co.Colony == c));
			if (index == -1)
				colonyObservations.Add(newco);
			else
				colonyObservations[index] = newco;
		}

		public void MakeFacilityObservations()
		{
			List<Colony> colList = new List<Colony>();
			// this shouldn't take that long
			foreach (Facility f in ForeignFacilities)
				if (!colList.Contains(f.Colony))
					colList.Add(f.Colony);
			foreach (Colony c in colList)
				CreateOrUpdateObservation(c);
		}

		public void UpdateObservationsFromPlayer(Player p)
		{
			foreach (ColonyObservation co in p.colonyObservations)
			{
				int index = colonyObservations.FindIndex(x => (x.Colony == co.Colony));
				if (index == -1)
				{
					colonyObservations.Add(co);
				}
				else
				{
					// Shares the other player's ColonyObservation object rather than a copy.
					if (colonyObservations[index].Turn < co.Turn)
						colonyObservations[index] =co;

				}
			}
		}

		/// <summary>
		/// Used by Gameform to determine what it should say when the mouse
		/// is point at a map location
		/// </summary>
		/// <param name="pos">Map coordinates</param>
		/// <returns></returns>
		public string NameForLocation(SPos pos)
		{
			Colony c = Colony.GetColonyAt(pos);
			// Colony names show only when the star's owner is believed known.
			if (c != null && PlayerBelievedToOwnStar(c) != null)
				return c.Name;
			Star s = Game.sMap.GetStarAt(pos);
			if (s != null)
				return s.name;
			Wormhole w = Game.sMap.GetWormholeAt(pos);
			if (w != null && WormholeMouthKnown(w, pos))
				return string.Format(StringDB.LOC[1099], pos.X, pos.Y);
			else
				return string.Format( StringDB.LOC[1100], pos.X, pos.Y);
		}

		/// <summary>
		/// Determines whether a player knows about the planets of a star system
		/// (i.e. has visited it).
		/// </summary>
		/// <param name="starIndex"></param>
		/// <returns></returns>
		public bool Surveyed(int starIndex)
		{
			return surveyedStars[starIndex];
		}

		public void SetSurveyed(int starIndex)
		{
			surveyedStars[starIndex] = true;
		}

		/// <summary>
		/// If visiting a colony and it has a star, then set the 'surveyed
		/// bit.
		/// </summary>
		/// <param name="c"></param>
		public void SetSurveyed(Colony c)
		{
			if (c.Star != null)
				surveyedStars[c.Star.Index] = true;
		}

		
		public void AddMoney(IncomeSummary.Source src, int amount)
		{
			Money += amount;
			IncomeInWholeGame.Add(src, amount);
			IncomeThisTurn.Add(src, amount);
		}

		/// <summary>
		/// Reduces the amount of money the player has, and adds it to
		/// expenses in the current turn and whole game
		/// </summary>
		/// <param name="cat"></param>
		/// <param name="amount"></param>
		public void SpendMoney(ExpenseSummary.Category cat, int amount)
		{
			Money -= amount;
			ExpensesThisTurn.Add(cat, amount);
			ExpensesInWholeGame.Add(cat, amount);
		}

		public void StartRecordsForNewTurn()
		{
			Utils.Swap<IncomeSummary>(ref _incomeThisTurn, ref _incomeLastTurn);
			Utils.Swap<ExpenseSummary>(ref _expensesThisTurn, ref _expensesLastTurn);
			ExpensesThisTurn.Clear();
			IncomeThisTurn.Clear();
		}



		public bool CanAfford(int price)
		{
			if (price > Money)
				return false;
			return true;
		}

		public int ExpectedIncome()
		{
			int total = 0;
			foreach (Colony c in Colony.ColoniesOf(this))
				total += c.GetIncome();
			return total;
		}

		public void PayForeignFacilityUpkeep()
		{
			foreach (Facility f in ForeignFacilities)
				SpendMoney(ExpenseSummary.Category.FacilitiesUpkeep, f.Upkeep);
		}

		public void UpdateMovementMask()
		{
			int ML = Capabilities.CapabilityLevel(CapabilityType.ExtendedMoveRange);
			MaxRange = Rules.MoveRangeForLevel(ML);
			// With no colonies the player has no bases, so movement is left unlimited rather than
			// blocked everywhere.
			if (Colony.Count(this) == 0)
				MaxRange = int.MaxValue;
			_movementMask.Clear();
			// Bases are own movement-base colonies, foreign relay facilities and fleets with base
			// ships; all receive the same range.
			if (MaxRange != int.MaxValue)
			{
				// update the movement ranges by our bases,
				// no matter how they got to be bases
				foreach (Colony c in Colony.ColoniesOf(this))
					if (c.IsMovementBase)
						_movementMask.Update(c.Pos, MaxRange);
				foreach (Facility bf in ForeignFacilities)
					if (bf.FacilityType.Capabilities.HasCapability(CapabilityType.Relay))
						_movementMask.Update(bf.Colony.Pos, MaxRange);
				foreach (Fleet f in Fleet.FleetsOf(this))
					if (f.HasBaseShip)
						_movementMask.Update(f.Pos, MaxRange);
				UpdateMoveMaskForWormholes();
			}
			else
				_movementMask.AllowAllSquares();
		}

		public void UpdateTeleports()
		{
			// Cached teleport paths are dropped before the list is rebuilt.
			PathManager.PurgeTeleportPaths(this);
			Teleports = new List<Teleport>();
			foreach (Colony c in Colony.ColoniesOf(this))
			{
				foreach (Facility f in c.Facilities)
				{
					int TR = f.CapabilityLevel(CapabilityType.Teleport);
					if (TR >= 0)
					{
						Teleports.Add(new Teleport(c.Pos, TR));
						// One teleport per colony; the first facility with the capability sets its
						// range.
						break;
					}
				}
			}
		}

		public bool CanEnterWormhole(Wormhole w)
		{
			return Capabilities.CapabilityLevel(CapabilityType.UseWormholes) >= w.Level;
		}

		/// <summary>
		/// Determines whether player other is close to this player.
		/// </summary>
		/// <param name="other"></param>
		/// <returns></returns>
		public bool CanOpenNegotiations(Player other)
		{
			foreach (Colony c in Colony.ColoniesOf(other))
				if (MovementMask.Allowed(c.Pos) && PlayerBelievedToOwnStar(c)==other)
					return true;
			foreach (Fleet f in Fleet.FleetsOf(other))
			{
				ScanMap.Info t = Game.TurnPlayerScanMap[f.Pos];
				int h = Game.TurnPlayerScanMap.GetHypersenseLevel(f.Pos);

				// A hypersense level of -1 means no hypersense contact at that square.
				if (t > ScanMap.Info.Unobserved || h != -1)
				{
					int ignore1, ignore2;
					ScanMap.Info vk = f.CountVisibleShips(this, t, h, out ignore1, out ignore2);
					if (vk >= ScanMap.Info.PlayerOnly)
						return true;
				}
			}

			foreach (Facility myfacility in ForeignFacilities)
				if (myfacility.Colony.ControllingPlayer == other)
					if (myfacility.Colony.ImportTradeRoutes.Exists(
						x => x.SourcePlayer == this))
						return true;

			foreach (Facility hisfacility in other.ForeignFacilities)
				if (hisfacility.Colony.ControllingPlayer == this)
					if (hisfacility.Colony.ImportTradeRoutes.Exists(
						x => x.SourcePlayer == other))
						return true;

			return false;
		}

		/// <summary>
		/// Whether this player is willing to negotiate with another player,
		/// given how xenophobic this player is.
		/// </summary>
		/// <param name="other"></param>
		/// <returns></returns>
		public bool WillToNegotiateWith(Player other)
		{
			int RR = Capabilities.CapabilityLevel(CapabilityType.Xenophobic);
			// Xenophobic level 3 refuses everyone; level 2 refuses other races only.
			if (RR == 3)			// refuse to talk
				return false;
			if (RR == 2 && Race != other.Race)
				return false;
			return true;
		}

		public void AddPlayerMessage(PlayerMessageBase m)
		{
			messages.Add(m);
		}

		public void RemovePlayerMessage(PlayerMessageBase m)
		{
			messages.Remove(m);
		}

		/// <summary>
		/// Removes the messages that have expired.
		/// </summary>
		public void RemoveExpiredMessages()
		{
			messages.RemoveAll(x => x.IsExpired);
		}

		/// <summary>
		/// Clears the player's message list.
		/// </summary>
		public void SaveAndClearMessages()
		{
			// Replaces the list instead of clearing it, so a list already handed out is left
			// unchanged.
			messages = new List<PlayerMessageBase>();
		}

		public bool HasMessages()
		{
			return (messages.Count > 0);
		}

		public int DistanceToNearesetColony(SPos pos)
		{
			Colony c = AIUtils.FindBestMin<Colony>(Colony.ColoniesOf(this),
											col => StarMap.DistanceInSquares(pos, col.Pos));
			// Returns int.MaxValue when the player has no colonies.
			if (c != null)
				return StarMap.DistanceInSquares(pos, c.Pos);
			else
				return int.MaxValue;
		}

		public int GetTotalPopulation()
		{
			int p = 0;
			foreach (Colony c in Colony.ColoniesOf(this))
				p += c.TotalPopulation;
			return p;
		}

		public void UpdateBureacracy()
		{
			if (Capabilities.HasCapability(CapabilityType.NoBureaucracy))
			{
				Bureaucracy = 0f;
				return;
			}
			int p = Colony.Count(this);
			float b = Rules.CalcBureaucracy(p, Game.sMap.NumStars);
			// Bureaucracy moves toward its target gradually: up 0.005 or down 0.003 per call,
			// clamped so it never overshoots.
			if (Bureaucracy < b)
			{
				Bureaucracy += .005f;
				if (Bureaucracy > b)
					Bureaucracy = b;
			}
			else if (Bureaucracy > b)
			{
				Bureaucracy -= .003f;
				if (Bureaucracy < b)
					Bureaucracy = b;
			}
		}

		/// <summary>
		/// Records when a player gets a technology, adding the technology's
		/// capabilities. Deletes research if any exists on the new technology.
		/// </summary>
		/// <param name="ti"></param>
		public void AddTechnology(TechnologyItem ti, InventionRecord.InventionMethod method)
		{
			// A second grant of an owned tech adds no record, count or capabilities; it only
			// clears research in progress on that tech.
			if (HasTechnology(ti))
			{
				// we traded for the tech that we were developing - delete that now
				ResearchArea.DeleteAllResearch(this, ti);
				return;
			}
			InventionRecord pii = new InventionRecord(ti, method);

			// isort
			int index = ti.Index;
			// Insertion sort keeps Tech ordered by item index, so sync-check data lists
			// technologies in the same order on every machine.
			for (int i = 0; i <= Tech.Count; i++)
			{
				if (i == Tech.Count)
				{
					Tech.Add(pii);
					break;
				}
				if (Tech[i].Item.Index > index)
				{
					Tech.Insert(i, pii);
					break;
				}
			}

			// techArray must mirror Tech; HasTechnology reads only the bit array, and the bit
			// array is rebuilt from Tech after deserialization.
			techArray[ti.Index] = true;
			ti.NumberOfPlayersWithItem++;
			Capabilities.AddList(ti.Capabilities);

			// These capabilities change where ships can go, so cached paths and trade routes must
			// be recomputed.
			if (ti.Capabilities.HasCapability(CapabilityType.DustNavigation)
				|| ti.Capabilities.HasCapability(CapabilityType.ExtendedMoveRange)
				|| ti.Capabilities.HasCapability(CapabilityType.UseWormholes)
				|| ti.Capabilities.HasCapability(CapabilityType.FastWormholes))
			{
				PathManager.PurgePlayerPaths(this);
				Trade.NavigationCapabilitiesChanged(this);
			}

			ResearchArea.DeleteAllResearch(this, ti);

			// notification
			if (Game.CurrentTurn != 0)
			{
				NewTechNotification ntn = new NewTechNotification(ti);
				AddPlayerMessage(ntn);
				GameEventManager.TechnologyAcquired(this, ti, method == InventionRecord.InventionMethod.Invented);
			}
		}

		public bool HasTechnology(TechnologyItem item)
		{
			return techArray[item.Index];
		}

		public void ClearTech()
		{
			Tech.Clear();
			techArray.SetAll(false);
		}

		/// <summary>
		/// Return a list of all the technology items that this player can offer
		/// </summary>
		/// <returns></returns>
		public List<TechnologyItem> GetTechCanOffer(bool includeSecret)
		{
			List<TechnologyItem> ret = new List<TechnologyItem>();
			foreach (InventionRecord pii in Tech)
				if (!pii.Secret || includeSecret)
				{
					// Traded technologies can be passed on only 15 turns after receipt. Example:
					// received on turn 40, offerable from turn 55. Starting items are never
					// offered.
					if (pii.Method != InventionRecord.InventionMethod.Traded
						|| Game.CurrentTurn >= pii.TurnInvented + 15)
					{
						if (!pii.StartItem)
						{
							ret.Add(pii.Item);
						}
					}
				}
			return ret;
		}

		public void RevealTechItem(TechnologyItem ti)
		{
			InventionRecord pii = Tech.Find(x => x.Item == ti);
			if (pii != null)
				pii.Secret = false;
		}

		/// <summary>
		/// Make all the technologies from the list that we don't have
		/// secret - reveal them.
		/// </summary>
		/// <param name="items"></param>
		public void RevealTechnologies(List<ProductionItem> items)
		{
			List<TechnologyItem> techs = new List<TechnologyItem>();
			foreach (ProductionItem pi in items)
			{
				foreach (Requirement req in pi.ProductionRequirements)
				{
					if (req.RequireTrue && req is RequireTechnology)
					{
						TechnologyItem ti = (req as RequireTechnology).Item;
						if (!techs.Contains(ti))
							techs.Add(ti);
					}
				}
			}
			foreach (TechnologyItem ti in techs)
			{
				InventionRecord pii = Tech.Find(x => x.Item == ti);
				if (pii != null)
					pii.Secret = false;
			}
		}

		public void RevealTechnologies(InfectionType inf)
		{
			foreach (InventionRecord pii in Tech)
			{
				int level = pii.Item.Capabilities.CapabilityLevel(inf.Capability);
				if (level >= inf.Level)
				{
					pii.Secret = false;
					// Only the first qualifying technology in index order is revealed.
					break;
				}
			}
		}

		public void RevealTechRoundEnd()
		{
			foreach (Colony c in Colony.ColoniesOf(this))
			{
				bool def = false;
				// enemy covert agent
				def = c.CovertAgents.Count > 0;
				if (!def)
				{
					// enemy facility
					foreach (Facility f in c.Facilities)
						if (f.Owner != null && f.Owner != this)
						{
							def = true;
							break;
						}
				}
				if (!def)
				{
					// enemy fleet
					foreach (Fleet f in Fleet.InSquare(c.Pos))
						if (f.Player != this)
						{
							def = true;
							break;
						}
				}
				if (def)
				{
					// defection or invasion
					List<ProductionItem> items = new List<ProductionItem>();
					foreach (Facility f in c.Facilities)
						if (!items.Contains(f.FacilityType))
							items.Add(f.FacilityType);
					if (items.Count > 0)
						RevealTechnologies(items);
				}
			}
		}

		public void AddForeignFacility(Facility f, Colony c)
		{
			ForeignFacilities.Add(f);
			if (c.Star != null)
				SetSurveyed(c);
		}

		public void ForeignFacilityRemoved(Facility f, bool inCombat)
		{
			ForeignFacilities.Remove(f);
			// Buildings lost in combat are not reported to AI relations.
			if (!inCombat)
			{
				Player owner = f.Colony.ControllingPlayer;
				if (owner != this)
					AIPlayer.Relations.NotifyBuildingDestroyed(owner, f, inCombat);
			}
		}

		public void WakeDormant()
		{
			Dormant = false;
		}

		/// <summary>
		/// A player without colonies survives while any ship can still found one.
		/// </summary>
		public bool TestElimination()
		{
			if (Colony.Count(this) != 0)
				return false;

			foreach (Fleet myfleet in Fleet.FleetsOf(this))
				foreach (Ship s in myfleet)
					if (s.Type.Has(CapabilityType.FoundColony))
						return false;
			return true;
		}

		public void EliminateOrMakeDormant(bool dormant)
		{
			TurnEliminated = Game.CurrentTurn;
			if (dormant)
				Dormant = true;
			else
				Eliminated = true;
			// Ships this player controls but another owns go back to the owner; its own ships are
			// destroyed. Ships it owns but another controls pass to the controller.
			foreach (Ship ship in Ship.ShipList)
			{
				if (ship != null)
				{
					if (ship.ControlPlayer == this)
					{
						if (ship.OwningPlayer == this)	// this player's own ship - destroy it
						{
							ship.Destroy();
						}
						else								// this player's ship owned by another
						{
							ship.ChangeControllingPlayer(ship.OwningPlayer);
						}
					}
					else if (ship.OwningPlayer == this)			// another's ship owned by this player??
					{
						ship.OwningPlayer = ship.ControlPlayer;
					}
				}
			}
			{
				// Facilities are removed from a copy because RemoveFacility may change
				// ForeignFacilities during the loop.
				List<Facility> fclist = new List<Facility>(ForeignFacilities);
				foreach (Facility f in fclist)
					f.Colony.RemoveFacility(f, false);
				ForeignFacilities.Clear();
				Game.Diplomacy.ResetAllForPlayer(this);
				// Relationships are reset in both directions, indexed by player Index.
				foreach (Player P in Game.players)
					if (P != this)
					{
						AIPlayer.Relations.Relationships[P.Index].Reset();
						P.AIPlayer.Relations.Relationships[Index].Reset();
					}
			}
		}

		public void FindNewCapital()
		{
			// Native population dominates the score: each unit of own-race population counts 1000
			// times total population. Returns null with no colonies.
			Colony c = AIUtils.FindBestMax<Colony>(Colony.ColoniesOf(this), col => (float) col.TotalPopulation + 1000 * col.GetPopulation(Race));
			Capital = c;
		}

		
		public int GetUniqueFleetTag()
		{
			// Tags put the player index in bits 20 and up, so each player's tags stay distinct
			// while a counter stays below 1,048,576. Example: player 2, third fleet gives 2 << 20
			// + 2 = 2097154.
			int tag = _index << 20;
			return tag + nextFleetTag++;
		}

		public int GetUniqueColonyTag()
		{
			int tag = _index << 20;
			return tag + nextColonyTag++;
		}

		public int GetUniqueDiplomacyTag()
		{
			int tag = _index << 20;
			return tag + nextDiplomacyTag++;
		}

		/// <summary>
		/// is there a colony that imports or exports antimatter.
		/// </summary>
		public void CheckAntimatterSources()
		{
			bool antifound = false;
			foreach (Colony c in Colony.ColoniesOf(this))
			{
				if (c.SpecialExportItems.Contains(Trade.Antimatter))
				{
					antifound = true;
					break;
				}
				if (c.ImportItems.Contains(Trade.Antimatter))
				{
					antifound = true;
					break;
				}
			}
			HasAntimatterSource = antifound;
		}

		/// <summary>
		/// Do we have a high enough level FHQ to allow reserving operational levels?
		/// </summary>
		/// <returns></returns>
		public bool HasSupremeFleetHQ()
		{
			foreach (Colony c in Colony.ColoniesOf(this))
				if (c.FleetHQLevel >= 2)
					return true;
			return false;
		}

		/// <summary>
		/// Enumerates the player's messages, e.g. to show the inbox.
		/// </summary>
		/// <returns></returns>
		public IEnumerable<PlayerMessageBase> Messages()
		{
			foreach (PlayerMessageBase m in messages)
				yield return m;
		}

		/// <summary>
		/// Writes the player's index and technology state, for checking that
		/// multiplayer games are in sync.
		/// </summary>
		/// <returns></returns>
		internal byte[] GetSyncCheckInfo()
		{
			MemoryStream ms = new MemoryStream();
			BinaryWriter bw = new BinaryWriter(ms);
			
			bw.Write(Index);
			bw.Write(Tech.Count);
			foreach (InventionRecord pii in Tech)
			{
				bw.Write(pii.Item.Index);
				bw.Write(pii.Secret);
				bw.Write((int)pii.Method);
			}
			
			// GetBuffer returns the whole internal buffer, so it is cut to the bytes written.
			byte[] ret = ms.GetBuffer();
			Array.Resize(ref ret, (int)ms.Position);
			bw.Close();
			ms.Close();
			return ret;
		}

		/// <summary>
		/// Returns false on the first mismatch or on short data; the exception only carries a
		/// reason that is then dropped.
		/// </summary>
		internal bool CheckSyncData(byte[] pBytes)
		{
			bool res = true;
			MemoryStream ms = new MemoryStream(pBytes);
			BinaryReader br = new BinaryReader(ms);
			try
			{
				int temp = br.ReadInt32();
				if (temp != Index)
					throw new Exception("Index");

				temp = br.ReadInt32();
				if (temp != Tech.Count)
					throw new Exception("Tech Count");

				foreach (InventionRecord pii in Tech)
				{
					temp = br.ReadInt32();
					if (temp != pii.Item.Index)
						throw new Exception("Tech Index " + pii.Item.Name);

					if (br.ReadBoolean() != pii.Secret)
						throw new Exception("Tech Secret " + pii.Item.Name);

					temp = br.ReadInt32();
					if (temp != (int)pii.Method)
						throw new Exception("Tech Method " + pii.Item.Name);
				}
			}
			catch (Exception)
			{
				res = false;
			}
			br.Close();
			ms.Close();
			return res;

		}

		public override string ToString()
		{
			return ShortName + " :Race " + Race;
		}

		private class WHRangeData
		{
			public Wormhole w;
			public int[] range = new int[2];
			public bool[] update = new bool[2];

			public WHRangeData(Wormhole w)
			{
				this.w = w;
				range[0] = range[1] = -1;
				update[0] = update[1] = false;
			}
		}

		/// <summary>
		/// Extends the movement mask through explored wormholes. Each mouth gets the range left
		/// after reaching the opposite mouth from the nearest base; ranges then spread from mouth
		/// to mouth until no further change, so chains of wormholes are followed. The loop ends
		/// because update flags are set only when a strictly larger range is found.
		/// </summary>
		private void UpdateMoveMaskForWormholes()
		{
			List<SPos> bases = new List<SPos>();
			foreach (Colony c in Colony.ColoniesOf(this))
				if (c.IsMovementBase)
					bases.Add(c.Pos);
			foreach (Facility f in ForeignFacilities)
				if (f.FacilityType.Capabilities.HasCapability(CapabilityType.Relay))
					bases.Add(f.Colony.Pos);
			foreach (Fleet f in Fleet.FleetsOf(this))
				if (f.HasBaseShip)
					bases.Add(f.Pos);
			if (bases.Count == 0)
				return;

			List<WHRangeData> work = new List<WHRangeData>();
			foreach (Wormhole w in Game.sMap.Wormholes)
			{
				if (!wormholeKnowledge[w.Index].Explored)
					continue;

				WHRangeData wrd = new WHRangeData(w);
				work.Add(wrd);

				for (int m = 0; m < 2; ++m)
				{
					// range[m] is the range left on arrival at the opposite mouth (1 - m).
					// Example: MaxRange 15, nearest base 9 squares from mouth 1, gives range[0] =
					// 6 to spend at mouth 0.
					SPos p = w.GetMouth(1 - m);
					int best = int.MaxValue;
					foreach (SPos mp in bases)
					{
						int dist = StarMap.DistanceInSquares(p, mp);
						if (dist < best)
							best = dist;
					}
					// A negative remainder means no base reaches this mouth, so its range stays -1
					// and no update is queued.
					best = MaxRange - best;
					if (best >= 0)
					{
						wrd.update[m] = true;
						wrd.range[m] = best;
					}
				}
			}
			// With no explored wormholes there is nothing to spread.
			if (work.Count == 0)
				return;

			bool updated = false;
			do
			{
				updated = false;
				foreach (WHRangeData wrd in work)
				{
					for (int k = 0; k < 2; ++k)
					{
						// first direction
						if (wrd.update[1 - k])
						{
							SPos p = wrd.w.GetMouth(k);
							// The mask only opens the far side once the near mouth is itself
							// reachable; otherwise the flag stays set and is retried on a later
							// pass after other wormholes widen the mask.
							if (MovementMask.Allowed(p))
							{
								int r = wrd.range[1 - k];
								SPos np = wrd.w.GetOtherMouth(p);
								MovementMask.Update(np, r);
								wrd.update[1 - k] = false;
								updated = true;
								foreach (WHRangeData wrd2 in work)
									if (wrd2 != wrd)
										for (int j = 0; j < 2; ++j)
										{
											SPos np2 = wrd2.w.GetMouth(j);
											int d = StarMap.DistanceInSquares(np, np2);
											// The range carried on to another wormhole is what is
											// left after walking from this exit to its mouth.
											// Example: r = 6 and d = 4 give nr = 2 at that mouth's
											// far side.
											int nr = r - d;
											// Only a strictly larger range requeues a mouth, which
											// keeps the do-while finite.
											if (nr > wrd2.range[1 - j])
											{
												wrd2.range[1 - j] = nr;
												wrd2.update[1 - j] = true;
											}
										}

							}
						}
					}
				}

			} while (updated);

		}

		private void SetAreaKnowledge(SPos sPos, int limit)
		{
			Rectangle r = new Rectangle();
			r.X = sPos.X - limit;
			r.Y = sPos.Y - limit;
			// Square of side 2 * limit + 1 centred on sPos; the distance test then trims stars
			// outside the limit.
			r.Width = limit * 2 + 1;
			r.Height = limit * 2 + 1;
			foreach (Star s in Game.sMap.StarsInRectangle(r))
				if (StarMap.DistanceInSquares(sPos, s.Pos) <= limit)
				{
					Player p = null;
					Colony c = Colony.GetColonyAt(s.Pos);
					if (c != null)
					{
						p = c.ControllingPlayer;

						Game.Diplomacy.SetKnown(this, p);
					}
					SetStarKnowledge(s.Index, p, 0, false);
				}
		}

		#region Deserialization

		[OnDeserialized]
		internal void OnDeserializedMethod(StreamingContext context)
		{
			// techArray is not serialized and is rebuilt here from Tech.
			techArray = new BitArray(TechnologyItem.Items.Count);
			foreach (InventionRecord pii in Tech)
				techArray[pii.Item.Index] = true;

			// Defaults cover saves that lack these fields.
			if (FleetPhrase == null)
				FleetPhrase = Faction.ShortName + " Fleet";

			if (CovertAgents == null)
				CovertAgents = new List<CovertAgent>();
		}
		
		#endregion
	}
}

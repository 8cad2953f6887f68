/*
 * Loads a campaign scenario from an XML file and turns it into a new game. The constructor reads
 * elements in a fixed order into read-only properties: an optional Description, then Game, then
 * Map or RandomMap, then the faction entries. CreateGame then builds a NewGame from those
 * properties. It fills in default players when none are given, appends AI players for rebel
 * factions, loads or generates the star map, and passes the result to Game.CreateGame.
 * ForceNormalHomePlanets and GameType can be changed by the caller between loading and creating.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Xml;

using Cydato;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.Editor;

namespace Armada2526.Campaign
{
	class Scenario 
	{
		/// <summary>
		/// Copied into the NewGame by CreateNewGameData, so it has to be set before CreateGame is
		/// called.
		/// </summary>
		public bool ForceNormalHomePlanets = false;

		public Scenario(string fileName)
		{
			// GameType has a public setter, so a caller can replace this default before CreateGame
			// copies it.
			GameType = Armada2526.CoreGame.Game.GameType.SinglePlayer;

			this.FileName = fileName;
			Name = Path.GetFileNameWithoutExtension(fileName);
			Factions = new List<Faction>();

			XmlReader r = DataManager.OpenXMLReader(fileName);
			// The finally block closes the reader even when parsing throws, for example on the
			// XmlException raised for an unexpected faction element.
			try
			{
				// Moves to the root element, steps inside it, and moves to its first child, which
				// is either Description or Game.
				DataManager.ReadToNextStartElement(r);
				r.Read();
				DataManager.ReadToNextStartElement(r);
				if (r.Name == "Description")
				{
					Description = r.ReadElementString().Trim();
					r.Read();
				}
				else
				{
					// Without a Description element, the text comes from the global string table
					// under "SD " plus the file name without extension. A missing entry becomes a
					// visible marker when debugging localization, and an empty string otherwise.
					string filename = Path.GetFileNameWithoutExtension(fileName);
					Description = StringDB.GetGlobal("SD " + filename);
					if (Description == null)
					{
						if (Armada2526.Properties.Settings.Default.DebugLocalization)
						{
							Trace.Assert(false, "Description Missing " + filename);
							Description = "### Description missing";
						}
						else
						{
							Description = "";
						}
					}
				}
				// When absent, Tutorial defaults to false and CanWinByDomination and
				// ShowSetupScreen default to true. A present value that is not a valid boolean
				// makes bool.Parse throw.
				Trace.Assert(r.Name == "Game", "Expected element Game. Found " + r.Name);
				string s = r.GetAttribute("Tutorial");
				if (!string.IsNullOrEmpty(s))
				{
					Tutorial = bool.Parse(s);
				}
				s = r.GetAttribute("CanWinByDomination");
				if (!string.IsNullOrEmpty(s))
				{
					CanWinByDomination = bool.Parse(s);
				}
				else
				{
					CanWinByDomination = true;
				}
				s = r.GetAttribute("ShowSetupScreen");
				if (!string.IsNullOrEmpty(s))
				{
					ShowSetupScreen = bool.Parse(s);
				}
				else
				{
					ShowSetupScreen = true;
				}
				// TurnLimit is required, because int.Parse throws when the attribute is missing.
				// ResearchRate stays 0 when absent.
				TurnLimit = int.Parse(r.GetAttribute("TurnLimit"));
				s = r.GetAttribute("ResearchRate");
				if (!string.IsNullOrEmpty(s))
				{
					ResearchRate = DataManager.ParseFloat(s);
				}

				r.Read();
				DataManager.ReadToNextStartElement(r);
				// A Map element leaves the random-map fields unset. A RandomMap element leaves
				// MapName null, and CreateMap takes that null as the signal to generate a map.
				if (r.Name == "Map")
				{
					MapName = r.GetAttribute("FileName");
					s = r.GetAttribute("User");
					if (!string.IsNullOrEmpty(s))
					{
						UserMap = bool.Parse(s);
					}
				}
				else if (r.Name == "RandomMap")
				{
					RandomMapWidth = int.Parse(r.GetAttribute("Width"));
					RandomMapHeight = int.Parse(r.GetAttribute("Height"));
					s = r.GetAttribute("Density");
					// Unrecognised density or algorithm names assert and then fall back to Normal
					// density and the constant algorithm, so loading continues.
					switch (s)
					{
						case "Very Sparse":
							MapDensity = StarMapGenerator.Density.VERY_SPARSE;
							break;
						case "Sparse":
							MapDensity = StarMapGenerator.Density.SPARSE;
							break;
						case "Normal":
							MapDensity = StarMapGenerator.Density.NORMAL;
							break;
						case "Dense":
							MapDensity = StarMapGenerator.Density.DENSE;
							break;
						case "Very Dense":
							MapDensity = StarMapGenerator.Density.VERY_DENSE;
							break;
						default:
							Trace.Assert(false, "Unknown map density. Using normal");
							MapDensity = StarMapGenerator.Density.NORMAL;
							break;
					}
					s = r.GetAttribute("Algorithm");
					switch (s)
					{
						case "Uniform":
							MapAlgorithm = StarMapGenerator.Algorithm.CONSTANT;
							break;
						case "Dense Center":
							MapAlgorithm = StarMapGenerator.Algorithm.DENSE_IN_CENTRE;
							break;
						case "Very Dense Center":
							MapAlgorithm = StarMapGenerator.Algorithm.DENSE_IN_CENTRE2;
							break;
						default:
							Trace.Assert(false, "Unknown map algorithm. Using constant");
							MapAlgorithm = StarMapGenerator.Algorithm.CONSTANT;
							break;
					}
				}
				else
				{
					Trace.Assert(false, "Expected element Map or Random Map. Found " + r.Name);
				}
				r.Read();

				// Reads faction entries until the next element is not a start element. Standard
				// factions are looked up by name and skipped after an assert when unknown; custom
				// factions are built from the reader itself.
				DataManager.ReadToNextStartElement(r);
				while (r.IsStartElement())
				{
					if (r.Name == "StandardFaction")
					{
						string facName = r.GetAttribute("Name");
						Faction f = Faction.FindFactionByName(facName);
						if (f == null)
						{
							Trace.Assert(false, "Unknown faction name " + facName);
						}
						else
						{
							Factions.Add(f);
						}
						r.Read();
					}
					else if (r.Name == "CustomFaction")
					{
						Factions.Add(new Faction(r));
						r.Read();
					}
					else
					{
						Trace.Assert(false, "Expected element StandardFaction or CustomFaction. Found " + r.Name);
						throw new XmlException("Unexpected Element in Scenario");
					}
					DataManager.ReadToNextStartElement(r);
				}
			}
			finally
			{
				DataManager.CloseXMLReader(r);
			}
		}

		public string Name { get; private set; }
		public string FileName { get; private set; }
		public string Description { get; private set; }
		public bool Tutorial { get; private set;  }
		public bool CanWinByDomination { get; private set; }
		public bool ShowSetupScreen { get; private set; }
		public int TurnLimit { get; private set; }
		public float ResearchRate { get; private set; }
		public string MapName { get; private set; }
		public bool UserMap { get; private set; }
		public int RandomMapWidth { get; private set; }
		public int RandomMapHeight { get; private set; }
		public StarMapGenerator.Density MapDensity { get; private set; }
		public StarMapGenerator.Algorithm MapAlgorithm { get; private set; }
		public List<Faction> Factions { get; private set; }

		public Game.GameType GameType {get; set; }

		/// <summary>
		/// Sets up a new game using the details in the scenario. Returns true if successful.
		/// </summary>
		public bool CreateGame(List<NewGame.NewPlayer> players, Game.Difficulty difficultyLevel, string gameName)
		{
			// A null list gives every scenario faction an AI player, and the first of them is then
			// made human.
			if (players == null)
			{
				players = CreateDefaultPlayers();
			}
			NewGame ng = CreateNewGameData(players, difficultyLevel);
			if (ng == null)
			{
				return false;
			}
			ng.GameName = gameName;
            ng.GameType = GameType;
			bool success = CoreGame.Game.CreateGame(ng);
			if (!success)
			{
				return false;
			}
			Armada.Form.TickProgress(10);
			return true;
		}

		/// <summary>
		/// Returns null when no star map results, and CreateGame reports that as false.
		/// </summary>
		NewGame CreateNewGameData(List<NewGame.NewPlayer> players, Game.Difficulty difficultyLevel)
		{
			NewGame ng = new NewGame();
			ng.ScenarioName = this.Name;
			ng.forceNormalHomePlanets = this.ForceNormalHomePlanets;

			ng.TurnLimit = TurnLimit;
			ng.Difficulty = difficultyLevel;
			ng.Tutorial = Tutorial;
			ng.CanWinByDomination = CanWinByDomination;
			// The modifier is the inverse of the rate, so a rate of 2 gives 0.5 and a rate of 0.5
			// gives 2. A rate of 0 leaves the NewGame's own modifier untouched.
			if (ResearchRate != 0)
			{
				ng.TechCostModifier = 1.0f / ResearchRate;
			}
			foreach (NewGame.NewPlayer p in players)
			{
                ng.players.Add(p); 
			}

			// Check if any of the Player factions have rebellions active
			// If so we have to allocate a faction to a new AI player so 
			// that the rebellion has an opponent
			{
				List<Faction> rebelFactions = new List<Faction>();
				foreach (NewGame.NewPlayer p in ng.players)
				{
					Faction pf = p.faction;
					if (!string.IsNullOrEmpty(pf.RebelFactionName))
					{
						// The rebel faction is looked for first among this scenario's factions by
						// ID, then globally by name. It is added once, and only when no player
						// already plays it.
						Faction rf = Factions.Find(x => x.ID == pf.RebelFactionName);
						if (rf == null)
						{
							rf = Faction.FindFactionByName(pf.RebelFactionName);
						}
						if (rf != null && !rebelFactions.Contains(rf) && !ng.players.Exists(x => x.faction == rf))
						{
							rebelFactions.Add(rf);
						}
					}
				}
				foreach (Faction rf in rebelFactions)
				{
					// Rebel players start with no money, and unlike those from
					// CreateDefaultPlayers they get no symbol set here.
					NewGame.NewPlayer rp = new NewGame.NewPlayer();
					rp.aiPlayer = true;
                    rp.startMoney = 0;
					rp.faction = rf;
					ng.players.Add(rp);
				}
			}

			Armada.Form.TickProgress(10);
			CreateMap(ng);
			// Failure is detected through ng.sMap staying null after CreateMap.
			if (ng.sMap == null)
			{
				return null;
			}

			return ng;
		}

		/// <summary>
		/// Clears the used-symbol record so that factions with SymbolSet -1 take the first index
		/// not yet used by this call.
		/// </summary>
		List<NewGame.NewPlayer> CreateDefaultPlayers()
		{
			PlayerSymbolSet.ResetUsedSymbols();
			List<NewGame.NewPlayer> nps = new List<NewGame.NewPlayer>();
			foreach (Faction f in Factions)
			{
				NewGame.NewPlayer np = new NewGame.NewPlayer();
				np.aiPlayer = true;
                np.aiStartFrozen = f.StartFrozen;
				np.faction = f;
				np.startMoney = f.StartingCash;
				int index = f.SymbolSet;
				if (index == -1)
				{
					index = PlayerSymbolSet.GetFirstUnusedIndex();
				}
				np.SymbolSet = new PlayerSymbolSet(index, f.Race);
				nps.Add(np);
			}
			// The first listed faction's player is the human one, so the scenario needs at least
			// one faction.
			nps[0].aiPlayer = false;

			return nps;
		}

		bool CreateMap(NewGame ng)
		{
			bool success;

			if (MapName == null)
			{
				var mapSize = new System.Drawing.Size(RandomMapWidth, RandomMapHeight);
				success = ng.CreateRandomMap(mapSize,
					MapAlgorithm, MapDensity);
			}
			else
			{
				StarMap map = null;
				try
				{
					// Lookup order: MapName as given, then relative to the scenario's folder, then
					// Scenarios\Maps resolved through the expansion or base path (skipped for user
					// maps), then the user map folder. Any exception while loading counts as
					// failure.
					if (File.Exists(MapName))
					{
						map = StarMap.LoadMap(MapName);
					}
					if (map == null)
					{
						string ourDirectory = Path.GetDirectoryName(this.FileName);
						string maybeFile = Path.Combine(ourDirectory, MapName);
						if (File.Exists(maybeFile))
						{
							map = StarMap.LoadMap(maybeFile);
						}
					}
					if (map == null && !UserMap)
					{
						string mapPath = Path.Combine("Scenarios\\Maps", MapName);
						mapPath = Armada.GetExpansionOrBasePath(mapPath);
						if (File.Exists(mapPath))
						{
							map = StarMap.LoadMap(mapPath);
						}
					}
					if (map == null)
					{
						string mapPath = Path.Combine(Armada.UserMapPath, MapName);
						if (File.Exists(mapPath))
						{
							map = StarMap.LoadMap(mapPath);
						}
					}
				}
				catch
				{
					return false;
				}

				if (map == null)
				{
					return false;
				}
				Armada.Form.TickProgress(20);
				success = ng.SetupFixedMap(map);
			}
			return success;
		}
	}
}

/*
 * Runs one space battle at a colony or in open space, either in real time with graphics and sound
 * or as a silent auto-resolve. The constructor builds the battle and its units: each campaign ship
 * becomes a BShip, and at a colony the defences and ground units are added along with landing
 * pods, asteroids, fighters and covert units. It also sets the static Current so that static
 * helpers and other classes can reach the running battle. Each frame, Update (or
 * UpdateAutoResolve) advances every unit, moves dying or retreating units through the departing
 * lists and checks whether either side can still fight. Once neither side can fight, SetResult
 * decides the outcome. Dispose releases the renderers and the shared battle textures.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using SlimDX;
using SlimDX.Direct3D9;
using Cydato;
using Armada2526.CoreGame;
using Armada2526.D3DGraphics;
using Armada2526.Campaign;
using Armada2526.CoreTypes;
using Armada2526.HelpAndAdvice;
using Armada2526.Battle.Graphix;
using Armada2526.Battle.UI;
using Armada2526.Sound;

namespace Armada2526.Battle
{
	internal class Battle
	{
		/// <summary>
		/// Enforced elsewhere; it is in the same time units as the intervals passed to Update.
		/// </summary>
		public const float MinRetreatTime = 60.0f; // minimum time before retreat possible

		/// <summary>
		/// Battle area radius in the X-Y plane, as tested by InBounds.
		/// </summary>
		public const float BoundsRadius = 48000.0f;
		/// <summary>
		/// The square is kept so InBounds can compare squared lengths without a square root, for
		/// example 48000 squared is 2.304e9.
		/// </summary>
		public const float BoundsRadius2 = BoundsRadius * BoundsRadius;

		private bool disposed = false;

		// Data members
		private AutoResolver _autoResolver;

		private MainBattlePanel _mainBattlePanel;
		private PlayerModelRenderer _playerModelRenderer;
		private VisualEffectRenderer _veRenderer;
		private VisualEffectRenderer _veRendererPWP;
		private PlanetRenderer _planetRenderer;

		/// <summary>
		/// Index 0 is the attacking team and index 1 is the defending team. The constructor fills
		/// both, and unit Team values index into this array.
		/// </summary>
		private BattleTeam[] _teams = new BattleTeam[2];

		/// <summary>
		/// Live ships only. MoveDyingShips moves dying or retreating ships out of this list into
		/// _departingObjects.
		/// </summary>
		private List<BShip> _ships = new List<BShip>();
		/// <summary>
		/// Units that are dying or retreating but still being updated by UpdateDeparting until they
		/// are dead or have left.
		/// </summary>
		private List<MilitaryObject> _departingObjects = new List<MilitaryObject>();
		/// <summary>
		/// Final resting list. Objects land here once dead or retreated and are never removed by
		/// this class.
		/// </summary>
		private List<MilitaryObject> _departedObjects = new List<MilitaryObject>();
		private List<BDefence> _defences = new List<BDefence>();
		private List<BGroundUnit> _groundUnits = new List<BGroundUnit>();
		private List<Group> _groups = new List<Group>();
		private List<GroundGroup> _groundGroups = new List<GroundGroup>();
		private List<DefenceCluster> _clusters = new List<DefenceCluster>();
		/// <summary>
		/// Starting time budget, cut down by the constructor for auto-resolve and reduced by each
		/// update down to zero.
		/// </summary>
		private double _timeLeft = 270.0;
		
		private BattleResults _results;
		private Colony _colony;
		private bool _fightAtColony;

		private Random _rand;

		/// <summary>
		/// The most recently constructed battle. The static PickRandomElement reads its Rand.
		/// </summary>
		private static Battle _current = null;
		private static ImageManager _imageManager;

		/// <summary>
		/// Filled elsewhere. The constructor only sets _attCouldContaminate when any ship can make
		/// a contamination attack.
		/// </summary>
		private List<BShip> _contaminators = new List<BShip>();
		private PsychicAttackManager psiManager;
		private bool _attCouldContaminate = false;

		/// <summary>
		/// New projectiles go to the front of this list. Update advances them all, then unlinks and
		/// destroys the ones flagged ShouldRemove.
		/// </summary>
		public LinkedList<IProjectile> projectiles = new LinkedList<IProjectile>();

		/// <summary>
		/// Once set, Update returns at once, so nothing else moves.
		/// </summary>
		private bool _over = false;
		/// <summary>
		/// Set when neither side can fight in a real-time battle. It starts a 4-unit grace period
		/// before Over, timed from endingStartTime.
		/// </summary>
		private bool _ending = false;
		private double endingStartTime;

		private double _timeElapsed = 0;
		private bool _timeLimit;

		/// <summary>
		/// Created only for real-time battles and shared with every MilitaryObject through the
		/// static MilitaryObject.Colgrid.
		/// </summary>
		private CollisionGrid _MObjectGrid;
		/// <summary>
		/// Used only by TestParticleSystem to place successive test effects side by side. Dispose
		/// clears it.
		/// </summary>
		private static ParticleSystem lastParticleSystem = null;
		private static string lastParticleName = null;

		private SkyDomeEnvironmentMap _backgroundEnvMap;
		private BattleSoundController musicController;

		private bool retreatAllowed = false;
		private NewBattle nbCreationParams;
		/// <summary>
		/// Defences whose type has the AreaShield capability, collected in the constructor and
		/// searched by the shield hit tests.
		/// </summary>
		private List<BDefence> _areaSheilds;

		/// <summary>
		/// Construction order matters. Teams and Results must exist before units are added. Ships
		/// must be in Ships before CreateLandingPods, CreateAsteroids and CreateFighters scan them.
		/// Graphics load only when no AutoResolver is given.
		/// </summary>
		public Battle(NewBattle nb, AutoResolver autoResolver)
		{
			nbCreationParams = nb;

			if (ImageManager == null)
			{
				ImageManager = Armada.imageManager;
			}
			_autoResolver = autoResolver;
			// Static weapon state follows the mode of the newest battle.
			Weapon.AutoResolve = AutoResolve;
			Current = this;
			ParticleSystemManager.Clear();
			// The collision grid, dynamic sounds and 3D sounds are reset only for real-time
			// battles, so auto-resolve leaves them untouched.
			if (!AutoResolve)
			{
				_MObjectGrid = new CollisionGrid();
				MilitaryObject.Colgrid = _MObjectGrid;
				DynamicSoundSource.ClearAll();
				Sound3D.ClearAll();
			}


			Colony = nb.colony;
			// In a campaign, the fight counts as a colony fight only when the colony's star has a
			// valid planet type. Outside a campaign, any colony is enough.
			if (Game.IsCampaign)
			{
				if (Colony != null && Colony.Star != null && Colony.Star.planetType.isValid)
				{
					_fightAtColony = true;
				}
			}
			else
			{
				_fightAtColony = (Colony != null);
			}
			
			_rand = Armada.GameRandom;
			musicController = new BattleSoundController(AutoResolve);

			Teams[0] = new BattleTeam(nb.primaryAttacker, 0, Math.PI);
			Teams[1] = new BattleTeam(nb.primaryDefender, 1, 0.0);
			_results = new BattleResults(this);

			_groundGroups = new List<GroundGroup>();
			_areaSheilds = new List<BDefence>();

			// find weapon upgrades
			CapabilityList[] weaponCaps = new CapabilityList[nb.players.Count];
			// Builds one weapon-upgrade list per player, indexed like nb.players. Only
			// capabilities listed in WeaponType.WeaponCapsList are copied.
			for (int i = 0; i < nb.players.Count; i++)
			{
				CapabilityList weaponUpgradeCap = new CapabilityList(10);
				foreach (Capability cap in nb.players[i].Capabilities)
				{
					if (WeaponType.WeaponCapsList.Contains(cap.Ability))
					{
						weaponUpgradeCap.Add(cap);
					}
				}
				weaponCaps[i] = weaponUpgradeCap;
			}

			// add the attacking and defending ships
			foreach (Ship s in nb.ships)
			{
				// Team 0 if the ship's controlling player is one of the attackers, otherwise team
				// 1.
				int pri = (nb.attackers.Contains(s.ControlPlayer)) ? 0 : 1;
				// The controlling player is looked up by its index in nb.players, so each ship's
				// controller must be in that list for the index to be valid.
				CapabilityList weaponUpgradeCaps = weaponCaps[nb.players.IndexOf(s.ControlPlayer)];
				BShip mship = new BShip(s, pri, weaponUpgradeCaps);
				Ships.Add(mship);
				Teams[pri].AddShip(mship);
				Results.AddObject(mship);
				if (mship.CanMakeContaminationAttack)
				{
					_attCouldContaminate = true;
				}
			}

			// add the defence weapons, if we're fighting  at a colony
			if (FightAtColony)
			{
				// Every defence and home ground unit uses the colony controller's upgrades but is
				// owned by the primary defender and put on team 1. A defence count of 3 creates
				// three separate BDefence objects.
				CapabilityList weaponUpgradeCaps = weaponCaps[nb.players.IndexOf(nb.colony.ControllingPlayer)];
				foreach (DefenceType dt in nb.colony.Defences)
				{
					for (int j = 0; j < nb.colony.Defences.GetCount(dt); j++)
					{
						BDefence bd = new BDefence(nb.primaryDefender, dt, weaponUpgradeCaps);
						Defences.Add(bd);
						Teams[1].AddDefence(bd);
						Results.AddObject(bd);
						if (dt.Has(CapabilityType.AreaShield))
						{
							AreaShields.Add(bd);
						}
					}
				}

				// add the ground units
				foreach (GroundUnitType gut in nb.colony.GroundUnits)
				{
					// Ground units already on the planet start Landed, which lets
					// UpdateAutoResolve and TargetObjectIterator include them.
					for (int i = 0; i < nb.colony.GroundUnits.GetCount(gut); i++)
					{
						BGroundUnit gu = new BGroundUnit(nb.primaryDefender, 1, gut, weaponUpgradeCaps);
						gu.Landed = true;
						GroundUnits.Add(gu);
						Teams[1].AddGroundUnit(gu);
						Results.AddObject(gu);
					}
				}
				// add the landing pods
				CreateLandingPods(weaponCaps);
				// Landing pods, asteroids and fighters are all built from the ships already in
				// Ships. Fighters are added last because they also scan Defences for carriers.
				CreateAsteroids();

			    // add the agents
			    foreach (CovertAgent agent in nb.colony.CovertAgents)
			    {
			        // Only covert units belonging to the primary attacker join the battle. They
			        // land concealed on team 0, and their Hidden flag comes from ShouldBeHidden.
			        if (agent.Type == CovertAgent.AgentType.CovertUnit &&
			            agent.Player == nb.primaryAttacker)
			        {
			            CapabilityList agentWeaponUpgradeCaps = weaponCaps[nb.players.IndexOf(agent.Player)];
			            {
			                BGroundUnit gu = new BGroundUnit(nb.primaryAttacker, 0, agent.UnitType, agentWeaponUpgradeCaps);
			                gu.Landed = true;
			                GroundUnits.Add(gu);
			                Teams[0].AddGroundUnit(gu);
			                Results.AddObject(gu);
			                gu.Concealed = true;
			                gu.Hidden = gu.ShouldBeHidden();
			            }
			        }
			    }
			}
			// add the fighters
			CreateFighters(weaponCaps);

			// Everything from here to the sound and mesh setup needs the Direct3D device, so
			// auto-resolve skips it.
			if (!AutoResolve)
			{
				if (nb.starType == null)
				{
					SkyDome.Create(Armada.GetExpansionOrBasePath(@"Art\Battle\DeepSpaceBackground.dds"));
				}
				else
				{
					SkyDome.Create(Armada.GetExpansionOrBasePath(nb.starType.BattleBackground));
				}				

				ShadowMapManager.Open();
				LoadGraphics();

				_playerModelRenderer = new PlayerModelRenderer(this);
				_veRenderer = new VisualEffectRenderer(DX3D.Device);
				_veRendererPWP = new VisualEffectRenderer(DX3D.Device);
				if (nb.planetType != null)
				{
					_planetRenderer = new PlanetRenderer(nb.planetType);
				}

				_backgroundEnvMap = new SkyDomeEnvironmentMap();
				ImageManager.RegisterBuffer(_backgroundEnvMap);

				foreach (BShip s in Ships)
				{
					s.CreateEngineSound();
				}
				foreach (BGroundUnit gu in GroundUnits)
				{
					gu.CreateEngineSound();
				}

				// post mesh load
				foreach (BShip s in Ships)
				{
					// PostMeshLoad runs only after LoadGraphics has loaded the battle textures and
					// the engine sounds have been created.
					s.PostMeshLoad();
				}
				foreach (BDefence d in Defences)
				{
					d.PostMeshLoad();
				}
				foreach (BGroundUnit gu in GroundUnits)
				{
					gu.PostMeshLoad();
				}
			}

			// The psychic attack manager is created in both modes, because both update paths call
			// it.
			psiManager = new PsychicAttackManager(this);

			// Real-time battles place units with InitialDeployment. Auto-resolve instead shortens
			// the clock.
			if (!AutoResolve)
			{
				Teams[0].InitialDeployment();
				Teams[1].InitialDeployment();
			}
			else
			{
				int attSize = Teams[0].Ships.Count;
				int defSize = Teams[1].Ships.Count + Teams[1].Defences.Count;
				// When neither side is three or more times the other, the clock drops to a third.
				// For example, 10 attacking ships against 5 defending units gives 270 / 3 = 90. At
				// 20 against 5 the sides are lopsided, so it becomes 270 × 0.75 = 202.5.
				if (attSize < defSize * 3 && defSize < attSize * 3)
				{
					TimeLeft /= 3.0;					
				}
				else
				{
					TimeLeft *= 0.75;
				}
			}

			_timeLimit = nb.TimeLimit;
		}

		~Battle()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
		}

		/// <summary>
		/// The disposed flag makes repeated calls do nothing, so the finalizer and an explicit
		/// Dispose release resources only once.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (disposed)
				return;

			// Static graphics resources exist only in real-time battles, so only those battles
			// release them.
			if (!AutoResolve)
			{
				ShadowMapManager.Close();
				SkyDome.ReleaseResources();
				EnergyShield.ReleaseResources();
				ModelProjectileRenderer.AfterBattle();
			}

			if (_playerModelRenderer != null)
			{
				_playerModelRenderer.Dispose();
			}
			if (_veRenderer != null)
			{
				_veRenderer.Dispose();
			}
			if (_veRendererPWP != null)
			{
				_veRendererPWP.Dispose();
			}
			if (_planetRenderer != null)
			{
				_planetRenderer.Dispose();
			}
			if (!AutoResolve)
			{
				ImageManager.ReleaseTexturesForLoadSets("Battle");
			}
			if (_backgroundEnvMap != null)
			{
				ImageManager.ReleaseBuffer(_backgroundEnvMap);
			}

			// Drops the static particle reference so it does not outlive the battle.
			lastParticleSystem = null;

			disposed = true;
		}

		public AutoResolver AutoResolver { get { return _autoResolver; } }
		/// <summary>
		/// True whenever an AutoResolver was supplied to the constructor.
		/// </summary>
		public bool AutoResolve { get { return (_autoResolver != null); } }

		public BattleTeam[] Teams
		{
			get { return _teams; }
			set { _teams = value; }
		}

		public List<BShip> Ships
		{
			get { return _ships; }
			set { _ships = value; }
		}

		public List<MilitaryObject> DepartingObjects { get { return _departingObjects; } }
		public List<MilitaryObject> DepartedObjects { get { return _departedObjects; } }

		public List<BDefence> Defences
		{
			get
			{
				return _defences;
			}
		}

		public List<BGroundUnit> GroundUnits
		{
			get
			{
				return _groundUnits;
			}
		}

		public MainBattlePanel MainBattlePanel
		{
			get { return _mainBattlePanel; }
			set { _mainBattlePanel = value; }
		}
		public PlayerModelRenderer PlayerModelRenderer
		{
			get { return _playerModelRenderer; }
		}
		public VisualEffectRenderer VERenderer
		{
			get { return _veRenderer; }
		}
		public VisualEffectRenderer VERendererPWP
		{
			get { return _veRendererPWP; }
		}
		public PlanetRenderer PlanetRenderer
		{
			get { return _planetRenderer; }
		}

		public List<Group> Groups
		{
			get
			{
				return _groups;
			}
		}

		public List<GroundGroup> GroundGroups
		{
			get
			{
				return _groundGroups;
			}
		}

		public bool Over
		{
			get
			{
				return _over;
			}
			set
			{
				_over = value;
			}
		}

		public bool Ending
		{
			get
			{
				return _ending;
			}
		}

		public BattleResults Results
		{
			get
			{
				return _results;
			}
		}

		public Colony Colony
		{
			get
			{
				return _colony;
			}
			protected set
			{
				_colony = value;
			}
		}

		public bool FightAtColony
		{
			get
			{
				return _fightAtColony;
			}
		}

		public Random Rand
		{
			get
			{
				return _rand;
			}
		}

		public List<DefenceCluster> Clusters
		{
			get
			{
				return _clusters;
			}
		}

		public double TimeLeft
		{
			get
			{
				return _timeLeft;
			}
			set
			{
				_timeLeft = value;
			}
		}

		public double TimeElapsed
		{
			get
			{
				return _timeElapsed;
			}
		}

		public bool TimeLimit
		{
			get
			{
				return _timeLimit;
			}
		}

		public CollisionGrid MObjectGrid
		{
			get
			{
				return _MObjectGrid;
			}
		}

		public SkyDomeEnvironmentMap BackgroundEnvMap
		{
			get
			{
				return _backgroundEnvMap;
			}
		}

		public NewBattle CreationParams
		{
			get
			{
				return nbCreationParams;
			}
		}

		public bool AttackerCouldContaminate
		{
			get
			{
				return _attCouldContaminate;
			}
		}

		public List<BShip> Contaminators
		{
			get
			{
				return _contaminators;
			}
		}

		/// <summary>
		/// Static so that code with no battle reference can reach the active battle. The
		/// constructor overwrites it.
		/// </summary>
		public static Battle Current
		{
			get { return Battle._current; }
			set { Battle._current = value; }
		}

		public int AsteroidStrikeCount { get; set; }

		public BattleSoundController MusicController
		{ get { return musicController; } }

		public bool RetreatAllowed
		{
			get { return retreatAllowed; }
			set { retreatAllowed = value; }
		}

		public List<BDefence> AreaShields
		{
			get { return _areaSheilds; }
		}

		public static bool AIDisabled { get; set; }

		public static ImageManager ImageManager
		{
			get { return _imageManager; }
			set { _imageManager = value; }
		}

		/// <summary>
		/// A ship gets a pod only if it carries a ground unit as cargo and is an assault ship. The
		/// pod type is the first type in ShipType.Types whose LandingPod level is at least the
		/// unit's transport size. If no pod type qualifies, neither the pod nor the unit is
		/// created.
		/// </summary>
		private void CreateLandingPods(CapabilityList[] weaponCaps)
		{
			if (!FightAtColony)
			{
				return;
			}
			List<BShip> pods = new List<BShip>();
			foreach (BShip s in Ships)
			{
				if (s.Cargo != null
					&& s.Cargo.CargoType == CargoItem.ItemType.GroundUnit
					&& s.ShipType.Has(CapabilityType.AssaultShip))
				{
					int side = s.Team;
					int landingLevel = s.Cargo.GroundUnit.TransportSize;
					ShipType podType = ShipType.Types.Find(delegate(ShipType x)
					{
						return x.Capabilities.CapabilityLevel(CapabilityType.LandingPod) >= landingLevel;
					});
					if (podType != null)
					{
						CapabilityList weaponUpgradeCaps = weaponCaps[nbCreationParams.players.IndexOf(s.Player)];
						BShip pod = new BShip(podType, s.Player, side, weaponUpgradeCaps);
						pods.Add(pod);
						Results.AddObject(pod);
						// The pod is attached to its carrier and holds the ground unit, which
						// stays hidden with ParentShip set until LandLandingPod is called.
						s.Attach(pod);

						BGroundUnit unit = new BGroundUnit(s.Player, s.Team, s.Cargo.GroundUnit, weaponUpgradeCaps);
						unit.Hidden = true;
						unit.ParentShip = s;
						GroundUnits.Add(unit);
						pod.CargoUnit = unit;
						Results.AddObject(unit);
						Teams[s.Team].AddGroundUnit(unit);
					}
				}
			}
			// Pods are collected separately because adding to Ships inside the foreach over Ships
			// would break the enumeration.
			Ships.AddRange(pods);
		}

		private void CreateFighters(CapabilityList[] weaponUpgradeCaps)
		{
			List<BShip> fighters = new List<BShip>();
			foreach (BShip s in Ships)
			{
				// add mobile fighters
				if (s.CampaignShip != null && s.CampaignShip.CarriedShips.NumTypes > 0)
				{
					// A campaign ship gets one docked fighter for each carried ship, counted by
					// type. For example, 2 of type A and 1 of type B make 3 fighters.
					foreach (ShipType t in s.CampaignShip.CarriedShips)
					{
						for (int i = 0; i < s.CampaignShip.CarriedShips.GetCount(t); i++)
						{
							BShip f = CreateFighter(t, s, weaponUpgradeCaps[nbCreationParams.players.IndexOf(s.Player)]);
							fighters.Add(f);
						}
					}
				}
			}
			{
				// add defence fighter
				ShipType dt = Ship.FindBestFighterType(Teams[1].Player);
				// Every fighter-carrier defence is filled with the defending player's best fighter
				// type. Its count is the carrier level plus one, so level 2 gives 3 fighters.
				foreach (BDefence d in Defences)
				{
					if (d.Type.Has(CapabilityType.FighterCarrier))
					{
						for (int i = 0; i < d.Type.Level(CapabilityType.FighterCarrier) + 1; i++)
						{
							BShip b = CreateFighter(dt, d, weaponUpgradeCaps[nbCreationParams.players.IndexOf(d.Player)]);
							fighters.Add(b);
						}
					}
				}
				// This also adds the mobile fighters gathered above, which were deferred so the
				// loop over Ships would not change the list.
				Ships.AddRange(fighters);
			}
		}

		/// <summary>
		/// Fighters start docked to their platform and are registered with the team and results,
		/// but are not added to Ships. The caller does that.
		/// </summary>
		private BShip CreateFighter(ShipType st, MilitaryObject platform, CapabilityList weaponUpgradeCaps)
		{
			BShip b = new BShip(st, platform.Player, platform.Team, weaponUpgradeCaps);
			Results.AddObject(b);
			b.MotherShip = platform;
			b.Attached = true;
			b.AttachmentMode = MilitaryObject.AttachmentType.Docked;
			platform.AttachedShips.Add(b);
			Teams[platform.Team].AddShip(b);
			return b;
		}

		/// <summary>
		/// Each team 0 ship with RoidRoller adds one asteroid. Its type is the first asteroid type
		/// whose static requirements that player meets, and the Trace.Assert fires if there is
		/// none.
		/// </summary>
		private void CreateAsteroids()
		{
			if (!FightAtColony)
			{
				return;
			}
			List<BShip> roids = new List<BShip>();
			foreach (BShip s in Ships)
			{
				if (s.Team == 0 && s.Type.Has(CapabilityType.RoidRoller))
				{
					ShipType type = ShipType.Types.Find(delegate(ShipType st)
					{
						return st.Has(CapabilityType.Asteroid) && // is asteroid type
							st.StaticRequirements.Met(s.Player); // and player has required tech
					});
					Trace.Assert(type != null, "Asteroid type not found");
					BShip roid = new BShip(type, s.Player, s.Team, s.Player.Capabilities);
					Teams[s.Team].AddShip(roid);
					Results.AddObject(roid);
					roids.Add(roid);
				}
			}
			Ships.AddRange(roids);
		}

		/// <summary>
		/// The deployment phase runs when the attacker has at least 20 ships and the defender has
		/// more than 25 ships plus defences, or when the creation parameters ask for it.
		/// </summary>
		public void BeginBattle()
		{
			MainBattlePanel.UnSelectAll();
			bool showDeployment = false;
			if (Teams[0].Ships.Count >= 20 &&
				Teams[1].Ships.Count + Teams[1].Defences.Count > 25)
			{
				showDeployment = true;
			}
			if (nbCreationParams.Deploy)
			{
				showDeployment = true;
			}

			if (showDeployment)
			{
				// The deployment dialog appears only for a human defender. For an AI defender,
				// deployment is left open and EndDeployment is not called here.
				if (!Teams[1].AI)
				{
					MainBattlePanel.ActiveTeam = Teams[1];
					BeginDeploymentDialog bdd = new BeginDeploymentDialog(Teams[1].Player);
					bdd.ShowModal();
					bdd.Close();
				}
			}
			else 
			{
				MainBattlePanel.EndDeployment();			
			}

			// The panel's Pause is called both before and after the advisor starts.
			MainBattlePanel.Pause();
			Advisor.StartBattle(this, MainBattlePanel.ActiveTeam.Player);
			MainBattlePanel.Pause();
		}

		/// <summary>
		/// Runs the clean-up steps in order. It first docks or destroys loose fighters for both
		/// sides, then lands pods, then records surrenders from the remaining lists.
		/// </summary>
		public void EndBattleTidy()
		{
			// return fighters
			for (int i = 0; i <= 1; i++)
			{
				// Side 0 and then side 1.
				ReturnAllFightersToMothership(i);
			}

			LandLandingPods();
			RegisterSurrendered();
		}

		/// <summary>
		/// Gathers every remaining ship, defence and ground unit so that surrendered units can be
		/// handled in one pass.
		/// </summary>
		public void RegisterSurrendered()
		{
			List<MilitaryObject> units = new List<MilitaryObject>();
			foreach (BShip s in Ships)
			{
				units.Add(s);
			}
			foreach (BDefence d in Defences)
			{
				units.Add(d);
			}
			foreach (BGroundUnit u in GroundUnits)
			{
				units.Add(u);
			}
			foreach (MilitaryObject u in units)
			{
				if (u.CurrentPsiState == PsiState.Surrendered)
				{
					// A surrendered unit counts as surrendering unless its own team won.
					if (Results.CurrentStatus != BattleResults.Status.Won ||
						Results.Winner != u.Team)
					{
						BattleTeam enemy = Teams[1 - u.Team];
						// A surrendered ship is skipped when the enemy has no ships and no
						// defences left.
						if (u is BShip && 
							enemy.Ships.Count == 0 &&
							enemy.Defences.Count == 0)
						{
							continue;
						}
						Results.ObjectSurrenders(u);
					}
				}
			}
		}

		/// <summary>
		/// Runs one real-time step in a fixed order. Groups and teams go first, then movement, then
		/// unit logic, projectiles, psi effects and departures. Particles, the clock and the end
		/// check come last.
		/// </summary>
		public void Update(float timeInterval)
		{
			if (Over)
			{
				return;
			}

			// An exception anywhere in the step is caught and discarded, so the steps after the
			// failing one are skipped for that frame only.
			try
			{
				// Empty groups are removed first, so the group updates below never see a group
				// with no members.
				RemoveEmptyGroups();
				foreach (Group g in Groups)
				{
					g.Update(timeInterval);
				}
				foreach (GroundGroup g in GroundGroups)
				{
					g.Update(timeInterval);
				}

				foreach (BattleTeam team in Teams)
				{
					team.Update(timeInterval);
				}
				// Every ship and ground unit moves before any of them runs its Update, so all
				// units act on this frame's positions.
				foreach (BShip s in Ships)
				{
					s.UpdatePosition(timeInterval);
				}
				foreach (BGroundUnit gu in GroundUnits)
				{
					gu.UpdatePosition(timeInterval);
				}

				foreach (BDefence d in Defences)
				{
					d.Update(timeInterval);
				}
				foreach (BShip s in Ships)
				{
					s.Update(timeInterval);
				}
				foreach (BGroundUnit gu in GroundUnits)
				{
					gu.Update(timeInterval);
				}

				foreach (IProjectile p in projectiles)
				{
					p.Update(timeInterval);
				}

				// remove destroyed projectiles
				LinkedListNode<IProjectile> pro = projectiles.First;
				// Walks the list by node so entries can be unlinked during the walk. The next node
				// is captured before Remove, then the projectile is destroyed.
				while (pro != null)
				{
					if (pro.Value.ShouldRemove)
					{						
						LinkedListNode<IProjectile> next = pro.Next;
						projectiles.Remove(pro);
						pro.Value.Destroy();
						pro = next;
					}
					else
					{
						pro = pro.Next;
					}
				}

				psiManager.Update(timeInterval);
				UpdateItemssBeingRemoved(timeInterval);

				// The particle step is skipped if the try block has already thrown.
				ParticleSystemManager.Update((float)timeInterval);
				_timeElapsed += timeInterval;
				// The timer display is refreshed only when a whole unit boundary is crossed. For
				// example, 12.3 to 11.9 gives floor 12 > 11, so it refreshes. The time left is
				// clamped at 0.
				double oldTimeLeft = _timeLeft;
				_timeLeft = Math.Max(0, _timeLeft - timeInterval);
				if (Math.Floor(oldTimeLeft) > Math.Floor(_timeLeft))
				{
					MainBattlePanel.UpdateTimer();
				}

				CheckIfBattleOver();
			}
			catch (Exception)
			{
				// consume any exceptions that occur during update
			}
		}

		/// <summary>
		/// The auto-resolve step has no groups, movement, projectiles or particles. Ships still
		/// attached and ground units not yet landed are skipped, but teams, defences, psi effects,
		/// departures and the end check still run.
		/// </summary>
		public void UpdateAutoResolve(float timeInterval)
		{
			foreach (BattleTeam team in Teams)
			{
				team.UpdateAutoResolve(timeInterval);
			}
			foreach (BShip s in Ships)
			{
				if (!s.Attached)
				{
					s.UpdateAutoResolve(AutoResolver, timeInterval);
				}
			}
			foreach (BDefence d in Defences)
			{
				d.UpdateAutoResolve(AutoResolver, timeInterval);
			}
			foreach (BGroundUnit gu in GroundUnits)
			{
				if (gu.Landed)
				{
					gu.UpdateAutoResolve(AutoResolver, timeInterval);
				}
			}

			psiManager.Update(timeInterval);
			UpdateItemssBeingRemoved(timeInterval);
			_timeElapsed += timeInterval;
			_timeLeft = Math.Max(0, _timeLeft - timeInterval);
			CheckIfBattleOver();
		}

		/// <summary>
		/// Ray-picks only among Ships and returns the hit as a BShip.
		/// </summary>
		public BShip FirstIntersectedShip(Vector3 start, Vector3 dir, bool hitBB)
		{
			return FirstIntersectedObject(start, dir, hitBB, ShipObjectIterator()) as BShip;
		}

		public MilitaryObject FirstIntersectedObject(Vector3 start, Vector3 dir, bool hitBB, float scale, bool useHighVisScale)
		{
			return FirstIntersectedObject(start, dir, hitBB, TargetObjectIterator(), scale, useHighVisScale);
		}

		/// <summary>
		/// Picks the nearest object hit by a segment from start along dir. The length of dir is the
		/// maximum reach. A cheap world-space bounding sphere test comes first, then a bounding box
		/// test in the object's local space, then an exact mesh test. Dead objects and ground units
		/// that have not landed are ignored. With hitBB set, a box hit is accepted when no mesh
		/// test succeeds.
		/// </summary>
		public MilitaryObject FirstIntersectedObject(Vector3 start, Vector3 dir, bool hitBB,
			IEnumerable<MilitaryObject> items, float itemScale, bool useHighVisScale)
		{
			List<MilitaryObject> bbox = new List<MilitaryObject>();
			// The unnormalized direction is kept because its length is the segment length checked
			// in the mesh test below.
			Vector3 oDir = dir;
			dir.Normalize();

			Vector4 start4 = new Vector4();

			foreach (MilitaryObject o in items)
			{
				if (o.Dead)
				{
					continue;
				}

				// Sphere and box sizes are multiplied by itemScale, and by the object's
				// HighVisScale when useHighVisScale is set.
				LODSet laod = o.Type.MeshSet;
				Vector3 axis = laod.BoundingSphereCentre;
				axis = Vector3.TransformCoordinate(axis, o.ToWorldMatrix);

				float scale = itemScale;
				if (useHighVisScale)
				{
					scale *= o.HighVisScale;
				}

				BoundingSphere sphere = new BoundingSphere(axis, laod.BoundingSphereRadius * scale);
				Ray r = new Ray(start, dir);
				float dist;
				if (BoundingSphere.Intersects(sphere, r, out dist))
				{
					// The ray is brought into the object's local frame with the inverse world
					// matrix, because the box bounds are stored in model space.
					Matrix inverted = o.ToWorldMatrix;
					inverted.Invert();
					Vector3 newStart = start;
					newStart = Vector3.TransformCoordinate(newStart, inverted);
					Vector3 newDir = dir;
					newDir = Vector3.TransformNormal(newDir, inverted);

					BoundingBox b = new BoundingBox(
						laod.BoundingBoxMin * scale, 
						laod.BoundingBoxMax * scale);
					Ray r2 = new Ray(newStart, newDir);
					if (BoundingBox.Intersects(b, r2, out dist))
					{
						BGroundUnit gu = o as BGroundUnit;
						if (gu == null || gu.Landed)
						{
							bbox.Add(o);
						}
					}
				}
			}
			// With hitBB set and exactly one box hit, that object is returned at once without a
			// mesh test.
			if (bbox.Count == 1)
			{
				if (hitBB)
				{
					return bbox[0];
				}
			}
			if (bbox.Count == 0)
			{
				return null;
			}

			start4.X = start.X;
			start4.Y = start.Y;
			start4.Z = start.Z;
			start4.W = 1.0f;

			// Candidates are sorted nearest first by squared distance from start to each object's
			// Pos, so the first mesh hit is the closest.
			bbox.Sort(delegate(MilitaryObject s1, MilitaryObject s2)
			{
				float dist1 = (s1.Pos - start4).LengthSquared();
				float dist2 = (s2.Pos - start4).LengthSquared();
				if (dist1 < dist2)
				{
					return -1;
				}
				else if (dist1 > dist2)
				{
					return 1;
				}
				return 0;
			});
			foreach (MilitaryObject o in bbox)
			{
				LODSet laod = o.Type.MeshSet;
				// Only the first LOD mesh is used for the exact test.
				Mesh mesh = laod.Meshes[0].Mesh.Mesh;

				Matrix inverted = o.ToWorldMatrix;
				inverted.Invert();
				Vector3 newStart = start;
				newStart = Vector3.TransformCoordinate(newStart, inverted);
				Vector3 newDir = dir;
				newDir = Vector3.TransformNormal(newDir, inverted);
				Ray r = new Ray(newStart, newDir);

				float d;
				int i;
				IntersectInformation[] intersections;
				if (mesh.Intersects(r, out d, out i, out intersections))
				{
					// The first intersection must lie between 0 and the original dir length, so
					// hits behind the start or beyond the segment end are rejected.
					if (intersections[0].Distance >= 0.0f && intersections[0].Distance <= oDir.Length())
					{
						return o;
					}
				}
			}
			// No mesh hit. With hitBB set, the nearest box candidate is returned.
			if (hitBB)
			{
				return bbox[0];
			}
			return null;
		}

		public MilitaryObject FirstIntersectedObject(Vector3 start, Vector3 dir, bool hitBB,
			IEnumerable<MilitaryObject> items)
		{
			return FirstIntersectedObject(start, dir, hitBB, items, 1.0f, false);
		}

		/// <summary>
		/// Every group is tracked, but only the active team's groups are shown in the panel's group
		/// list.
		/// </summary>
		public Group CreateGroup(List<BShip> ships, BattleTeam team)
		{
			Group g = new Group(ships);
			Groups.Add(g);
			if (MainBattlePanel != null && team == MainBattlePanel.ActiveTeam)
			{
				MainBattlePanel.groupList.AddGroup(g);
			}
			return g;
		}

		public GroundGroup CreateGroup(List<BGroundUnit> units, BattleTeam team)
		{
			GroundGroup g = new GroundGroup(units);
			GroundGroups.Add(g);
			if (MainBattlePanel != null && team == MainBattlePanel.ActiveTeam)
			{
				MainBattlePanel.groupList.AddGroup(g);
			}
			return g;
		}

		/// <summary>
		/// Members are released from the group before it is removed from the list and the UI.
		/// MainBattlePanel must be set.
		/// </summary>
		public void DeleteGroup(Group g)
		{
			g.RemoveAll();
			Groups.Remove(g);
			MainBattlePanel.groupList.RemoveGroup(g);
		}

		public void DeleteGroup(GroundGroup g)
		{
			g.RemoveAll();
			GroundGroups.Remove(g);
			MainBattlePanel.groupList.RemoveGroup(g);
		}

		public double GetRandomDouble()
		{
			return _rand.NextDouble();
		}

		/// <summary>
		/// Returns a value from 0 up to top − 1.
		/// </summary>
		public int GetRandomInt(int top)
		{
			return _rand.Next(0, top);
		}

		public void LoadGraphics()
		{
			ImageManager.LoadTexturesForLoadSets("Battle");
			EnergyShield.CreateShieldMeshes();
			ModelProjectileRenderer.InitForBattle();
		}

		/// <summary>
		/// New projectiles are added at the head, so in Update they are processed before older
		/// ones.
		/// </summary>
		public void AddProjectile(IProjectile p)
		{
			projectiles.AddFirst(p);
		}

		/// <summary>
		/// Docks each active, undocked, non-campaign fighter of a side back on its own mothership
		/// if there is room. Capacity is the carrier level plus one. Fighters still homeless go to
		/// other carriers of the same player, ships first and then defences. Any that remain are
		/// unselected and destroyed.
		/// </summary>
		public void ReturnAllFightersToMothership(int side)
		{
			List<BShip> fighters = new List<BShip>();
			foreach (BShip s in Ships)
			{
				if (!s.OutOfAction && s.Team == side &&
					!s.Attached && s.CampaignShip == null &&
					s.IsFighter)
				{
					// A full mothership releases the fighter by clearing MotherShip, which marks
					// it as homeless below.
					if (s.MotherShip != null)
					{
						// see if the mothership can hold anymore craft
						if (s.MotherShip.AttachedShips.Count < s.MotherShip.Type.Level(CapabilityType.FighterCarrier) + 1)
						{
							s.MotherShip.AttachedShips.Add(s);
							s.Attached = true;
						}
						else
						{
							s.MotherShip = null;
						}
					}
					if (s.MotherShip == null)
					{
						fighters.Add(s);
					}
				}
			}
			if (fighters.Count > 0)
			{
				foreach (BShip s in Ships)
				{
					// Homeless fighters are placed only with a carrier of the same player. For the
					// ship pass the loop stops once no fighter of that player remains.
					if (s.Team == side && !s.OutOfAction && s.Type.Has(CapabilityType.FighterCarrier))
					{
						// Free slots are capacity minus the ships already attached. For example,
						// level 1 with 1 attached leaves 2 − 1 = 1.
						int toLoad = s.Type.Level(CapabilityType.FighterCarrier) + 1 - s.AttachedShips.Count;
						while (toLoad > 0 && fighters.Count > 0)
						{
							bool loaded = false;
							foreach (BShip f in fighters)
							{
								if (f.Player == s.Player)
								{
									s.AttachedShips.Add(f);
									f.Attached = true;
									toLoad--;
									// Removing from fighters inside its own foreach is followed at
									// once by break, so the enumeration never continues over the
									// changed list.
									fighters.Remove(f);
									loaded = true;
									break;
								}
							}
							// No fighter of this carrier's player remains, so the carrier keeps
							// its free slots.
							if (!loaded)
							{
								break;
							}
						}
						if (fighters.Count == 0)
						{
							break;
						}
					}
				}
				// Defence carriers take whatever fighters the ships could not place, under the
				// same same-player rule.
				foreach (BDefence d in Defences)
				{
					if (fighters.Count == 0)
					{
						break;
					}
					if (d.Team == side && !d.OutOfAction &&
						d.Type.Has(CapabilityType.FighterCarrier))
					{
						int toLoad = d.Type.Level(CapabilityType.FighterCarrier) + 1 - d.AttachedShips.Count;
						while (toLoad > 0 && fighters.Count > 0)
						{
							bool loaded = false;
							foreach (BShip f in fighters)
							{
								if (f.Player == d.Player)
								{
									d.AttachedShips.Add(f);
									f.Attached = true;
									toLoad--;
									fighters.Remove(f);
									loaded = true;
									break;
								}
							}
							if (!loaded)
							{
								break;
							}
						}
					}
				}
			}
			// Fighters with no carrier are destroyed, after being unselected so the panel drops
			// them.
			foreach (BShip f in fighters)
			{
				if (f.Selected)
				{
					MainBattlePanel.UnSelect(f);
				}
				f.Destroy(null);
			}
		}

		/// <summary>
		/// Lands every pod that is still detached and carries a unit.
		/// </summary>
		public void LandLandingPods()
		{
			foreach (BShip s in Ships)
			{
				if (!s.Attached && s.CargoUnit != null
					&& s.ShipType.Has(CapabilityType.LandingPod))
				{
					s.LandLandingPod();
				}
			}
		}

		/// <summary>
		/// Only team 1 ground objects can be covered. Attackers and space objects always get null.
		/// </summary>
		internal BDefence GetAreaSheildForObject(MilitaryObject ot)
		{
			if (AreaShields.Count == 0 || ot.Team == 0)
			{
				return null;
			}
			if (ot.IsSpaceObject)
			{
				return null;
			}
			BDefence s = null;
			int bestDef = 0;
			foreach (BDefence b in AreaShields)
			{
				// If several shields pass the check, the last one passing in list order is
				// returned.
				if (b.Type.Defence >= bestDef)
				{
					// Coverage uses horizontal distance only, since Z is zeroed. A unit 3 away in
					// X and 4 in Y is at squared distance 25 and inside any shield with a radius
					// above 5.
					Vector3 diff = ot.Pos3 - b.Pos3;
					diff.Z = 0;
					float distSq = diff.LengthSquared();
					float rad2 = b.ShieldRadius * b.ShieldRadius;
					if (distSq < rad2)
					{
						s = b;
						bestDef = b.Defense;
					}
				}
			}
			return s;
		}

		public BDefence TestHitAreaShield(Vector3 startPos, Vector3 endPos)
		{
			if (AreaShields.Count == 0)
			{
				return null;
			}
			// check if a line enters the shield
			Vector3 vecDir = endPos - startPos;
			// The line is tested as a ray of its own length. A sphere hit nearer than the segment
			// end is then confirmed by EnergyShield.LineIntersectsShield.
			Vector3 normDir = vecDir;
			normDir.Normalize();
			Ray ray = new Ray(startPos, normDir);
			foreach (BDefence d in AreaShields)
			{
				float dist;
				if (BoundingSphere.Intersects(new BoundingSphere(d.Pos3, d.ShieldRadius), ray, out dist))
				{
					if (dist <= vecDir.Length())
					{
						// Returns the first shield in list order that the segment crosses, not
						// necessarily the nearest one.
						if (EnergyShield.LineIntersectsShield(d, startPos, endPos))
						{
							return d;
						}
					}
				}
			}
			return null;
		}

		/// <summary>
		/// A sphere of the given radius hits a shield when the centre distance is at most the sum
		/// of the radii. For radii 100 and 20 that means squared distance ≤ 14400.
		/// </summary>
		public BDefence TestHitAreaShield(Vector3 startPos, float radius)
		{
			if (AreaShields.Count == 0)
			{
				return null;
			}
			foreach (BDefence d in AreaShields)
			{
				float distSq = (d.Pos3 - startPos).LengthSquared();
				float rad = d.ShieldRadius + radius;
				if (distSq <= rad * rad)
				{
					return d;
				}
			}
			return null;
		}

		/// <summary>
		/// Spawns a named particle system for testing. A null name reuses the previous one.
		/// </summary>
		public static void TestParticleSystem(string name)
		{
			if (name == null)
			{
				name = lastParticleName;
			}
			Vector3 pos = new Vector3(0.0f, 0.0f, 1000.0f);
			Vector3 dir = new Vector3(0.0f, 1.0f, 0.0f);
			// While the previous test system is still running, the new one is placed 500 further
			// along X so the two do not overlap.
			if (lastParticleSystem != null && !lastParticleSystem.Finished)
			{
				pos = lastParticleSystem.Pos;
				pos.X += 500;
			}
			ParticleSystem ps = ParticleSystemManager.CreateSystem(name, pos, dir);
			ParticleSystemManager.Add(ps);
			lastParticleSystem = ps;
			lastParticleName = name;
		}

		public IEnumerable<MilitaryObject> ShipObjectIterator()
		{
			foreach (BShip ship in Ships)
			{
				yield return ship;
			}
		}

		/// <summary>
		/// Lists every object that can be targeted: all ships, all defences, and only those ground
		/// units that have landed.
		/// </summary>
		public IEnumerable<MilitaryObject> TargetObjectIterator()
		{
			foreach (BShip ship in Ships)
			{
				yield return ship;
			}
			foreach (BDefence def in Defences)
			{
				yield return def;
			}
			foreach (BGroundUnit unit in GroundUnits)
			{
				if (unit.Landed)
				{
					yield return unit;
				}
			}
		}

		public static TextureElement PickExplosion(string keyword)
		{
			return PickRandomElement(ImageManager.GetTextureElementSet("Explosion1"), keyword);
		}

		/// <summary>
		/// With no keyword, returns a random element of the set. With a keyword, returns a random
		/// match, or falls back to a random element when nothing matches. Uses Current.Rand, so a
		/// battle must exist.
		/// </summary>
		public static TextureElement PickRandomElement(TextureElementSet tes, string keyword)
		{
			if (keyword == null)
			{
				return ImageManager.GetRandomElement(tes, Current.Rand);
			}
			List<TextureElement> bits = ImageManager.GetMatchingElements(tes, keyword);
			if (bits.Count == 0)
			{
				return PickRandomElement(tes, null);
			}
			int i = Current.Rand.Next(bits.Count);
			return bits[i];
		}

		/// <summary>
		/// Ignores Z, so the bounds are a cylinder around the origin, not a sphere.
		/// </summary>
		public static bool InBounds(Vector3 p)
		{
			return p.X * p.X + p.Y * p.Y < BoundsRadius2;
		}

		/// <summary>
		/// Empty groups are first unselected and taken off the UI, then removed with RemoveAll,
		/// because removing inside the foreach would break the enumeration.
		/// </summary>
		private void RemoveEmptyGroups()
		{
			foreach (Group g in Groups)
			{
				if (g.Ships.Count == 0)
				{
					if (g.Selected)
					{
						MainBattlePanel.UnSelect(g);
					}
					MainBattlePanel.groupList.RemoveGroup(g);
				}
			}
			Groups.RemoveAll(delegate(Group x)
			{
				return x.Ships.Count == 0;
			});
			foreach (GroundGroup g in GroundGroups)
			{
				if (g.Units.Count == 0)
				{
					if (g.Selected)
					{
						MainBattlePanel.UnSelect(g);
					}
					MainBattlePanel.groupList.RemoveGroup(g);
				}
			}
			GroundGroups.RemoveAll(delegate(GroundGroup x)
			{
				return x.Units.Count == 0;
			});
		}

		/// <summary>
		/// When the clock has run out and the battle has a time limit, it ends immediately. The
		/// result is a draw (−1), or a normal SetResult if the ending delay had already started.
		/// Otherwise, once an ending has started, Over is set after more than 4 units of elapsed
		/// time.
		/// </summary>
		private void CheckIfBattleOver()
		{
			if (TimeLeft <= 0.0 && TimeLimit)
			{
				Over = true;
				if (Ending)
				{
					SetResult();
					return;
				}
				Results.SetResult(-1);
				return;
			}
			if (Ending)
			{
				if (TimeElapsed - endingStartTime > 4.0)
				{
					Over = true;
					SetResult();
				}
				return;
			}

			bool attAirPower, attGroundPower, attAirTargets, attGroundTargets;
			CheckTargetsAndPower(Teams[0], out attAirPower, out attGroundPower, out attAirTargets, out attGroundTargets);
			bool defAirPower, defGroundPower, defAirTargets, defGroundTargets;
			CheckTargetsAndPower(Teams[1], out defAirPower, out defGroundPower, out defAirTargets, out defGroundTargets);

			// Fighting continues if either side has air power against the other's air targets, or
			// ground power against the other's ground targets.
			bool canFight = attAirPower && defAirTargets;
			canFight |= defAirPower && attAirTargets;
			canFight |= attGroundPower && defGroundTargets;
			canFight |= defGroundPower && attGroundTargets;
			if (canFight)
			{
				return;
			}

			// Auto-resolve ends at once. Real-time battles begin the ending delay instead.
			if (AutoResolve)
			{
				Over = true;
				SetResult();
				return;
			}
			_ending = true;
			endingStartTime = TimeElapsed;
		}

		/// <summary>
		/// Counts ships and landed ground units for each side. The defender also counts every
		/// remaining defence. Only a one-sided wipe-out gives a winner. For example, 0 attackers
		/// against 3 defenders gives SetResult(1). Every other case is a draw (−1).
		/// </summary>
		private void SetResult()
		{
			int attCount = Teams[0].Ships.Count + Teams[0].LandedGroundUnits.Count;
			int defCount = Teams[1].Ships.Count + Defences.Count + Teams[1].LandedGroundUnits.Count;
			if (attCount == 0 || defCount == 0)
			{
				if (attCount == 0 && defCount != 0)
				{
					Results.SetResult(1);
					return;
				}
				if (defCount == 0 && attCount != 0)
				{
					Results.SetResult(0);
					return;
				}
				Results.SetResult(-1);
				return;
			}
			Results.SetResult(-1);
		}

		/// <summary>
		/// Reports whether team t can hit air or ground targets and whether it offers any. Every
		/// ship is an air target. Ground units, including those still carried in ships, are ground
		/// targets. Defences are air targets in space and ground targets otherwise. Attack values
		/// set air power and GroundAttack values set ground power.
		/// </summary>
		private void CheckTargetsAndPower(BattleTeam t, out bool airPower, out bool groundPower, out bool airTargets, out bool groundTargets)
		{
			airPower = groundPower = airTargets = groundTargets = false;
			foreach (BShip s in t.Ships)
			{
				airTargets = true;
				if (s.ShipType.GroundAttack != 0)
				{
					groundPower = true;
				}
				if (s.ShipType.Attack != 0)
				{
					airPower = true;
				}
				// Docked craft add their weapons to their carrier's side.
				foreach (BShip a in s.AttachedShips)
				{
					if (a.ShipType.GroundAttack != 0)
					{
						groundPower = true;
					}
					if (a.ShipType.Attack != 0)
					{
						airPower = true;
					}
				}
				// Contamination attacks and asteroids count as ground power even with a zero
				// GroundAttack value.
				if (s.CanMakeContaminationAttack || s.ShipType.Has(CapabilityType.Asteroid))
				{
					groundPower = true;
				}
				// Once both power flags are set, the remaining ships add nothing new, because the
				// first ship already set airTargets.
				if (groundPower && airPower)
				{
					break;
				}
			}
			foreach (BGroundUnit gu in t.LandedGroundUnits)
			{
				groundTargets = true;
				if (gu.GroundUnitType.GroundAttack != 0)
				{
					groundPower = true;
				}
				if (gu.GroundUnitType.Attack != 0)
				{
					airPower = true;
				}
				if (groundPower && airPower)
				{
					break;
				}
			}
			// The early returns skip the later loops once all four flags are known to be true.
			if (groundPower && airPower && groundTargets && airTargets)
			{
				return;
			}
			foreach (BGroundUnit gu in t.GroundUnitsInShips)
			{
				groundTargets = true;
				if (gu.GroundUnitType.GroundAttack != 0)
				{
					groundPower = true;
				}
				if (gu.GroundUnitType.Attack != 0)
				{
					airPower = true;
				}
				if (groundPower && airPower)
				{
					break;
				}
			}
			if (groundPower && airPower && groundTargets && airTargets)
			{
				return;
			}
			foreach (BDefence d in t.Defences)
			{
				if (d.IsSpaceObject)
				{
					airTargets = true;
				}
				else
				{
					groundTargets = true;
				}
				if (d.DefenceType.GroundAttack != 0)
				{
					groundPower = true;
				}
				if (d.DefenceType.Attack != 0)
				{
					airPower = true;
				}
			}
		}

		/// <summary>
		/// Departing objects advance first. Those that are now dead or retreating go to
		/// DepartedObjects and lose their model. A retreating object that is not dead is marked
		/// Retreated, and its Retreating flag is cleared either way. Units that started dying or
		/// retreating this step are then moved from the live lists into DepartingObjects and begin
		/// updating on the next step.
		/// </summary>
		private void UpdateItemssBeingRemoved(float time)
		{
			foreach (MilitaryObject o in DepartingObjects)
			{
				o.UpdateDeparting(time);
			}
			int i = 0;
			// The index advances only when nothing is removed, because a removal shifts the next
			// item into slot i.
			while (i < DepartingObjects.Count)
			{
				MilitaryObject o = DepartingObjects[i];
				if (o.Dead || o.Retreating)
				{
					DepartingObjects.Remove(o);
					DepartedObjects.Add(o);
					if (PlayerModelRenderer != null)
					{
						PlayerModelRenderer.RemoveModel(o);
					}
					if (o.Retreating)
					{
						if (!o.Dead)
						{
							o.Retreated = true;
						}
						o.Retreating = false;
					}
				}
				else
				{
					i++;
				}
			}
			MoveDyingShips();
			MoveDyingDefences();
			MoveDyingGroundUnits();
		}

		/// <summary>
		/// Each dying or retreating ship leaves Ships, its selection, its group and its team. Its
		/// firing and sounds stop so nothing lingers once it is only departing.
		/// </summary>
		private void MoveDyingShips()
		{
			int i = 0;
			while (i < Ships.Count)
			{
				BShip s = Ships[i];
				if (s.Dying || s.Retreating)
				{
					Ships.Remove(s);
					DepartingObjects.Add(s);
					if (s.Selected)
					{
						MainBattlePanel.UnSelect(s);
					}
					if (s.Group != null)
					{
						s.Group.RemoveShip(s);
					}
					Teams[s.Team].RemoveShip(s);
					s.StopFiring();
					s.RemoveSounds();
				}
				else
				{
					i++;
				}
			}
		}

		/// <summary>
		/// Only Dying moves a defence, since this method does not check Retreating. The defence
		/// also leaves its cluster.
		/// </summary>
		private void MoveDyingDefences()
		{
			int i = 0;
			while (i < Defences.Count)
			{
				if (Defences[i].Dying)
				{
					BDefence d = Defences[i];
					Defences.Remove(d);
					DepartingObjects.Add(d);
					if (d.Cluster != null)
					{
						d.Cluster.Remove(d);
					}
					Teams[d.Team].RemoveDefence(d);
					d.StopFiring();
					d.RemoveSounds();
				}
				else
				{
					i++;
				}
			}
		}

		/// <summary>
		/// Same steps as for ships, except a ground unit leaves its ground group with Remove.
		/// </summary>
		private void MoveDyingGroundUnits()
		{
			int i = 0;
			while (i < GroundUnits.Count)
			{
				BGroundUnit gu = GroundUnits[i];
				if (gu.Dying || gu.Retreating)
				{
					GroundUnits.Remove(gu);
					DepartingObjects.Add(gu);
					if (gu.Selected)
					{
						MainBattlePanel.UnSelect(gu);
					}
					if (gu.Group != null)
					{
						gu.Group.Remove(gu);
					}
					Teams[gu.Team].RemoveGroundUnit(gu);
					gu.StopFiring();
					gu.RemoveSounds();
				}
				else
				{
					i++;
				}
			}
		}
	}
}

/*
 * Abstract base for ships, defences and ground units in a battle. The constructor groups the
 * type's weapons into weapon sets and applies the owner's capability upgrades, and PostMeshLoad
 * then sizes the object from its mesh bounding box. Each frame, Update (or UpdateAutoResolve in an
 * auto-resolved battle) runs targeting, shield drain, psi timers and a staggered once-per-second
 * step for fighter launches and missile jamming. Hits feed energyInShield through ResolveAttack,
 * and that value drives break rolls, the stasis shield and GetShieldColor. Destroy starts a short
 * dying phase that UpdateDeparting ends by setting Dead. Radius stays zero until PostMeshLoad
 * runs, so PostMeshLoad must come before SetInitialPosAndDir registers the object in the shared
 * Colgrid.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.D3DGraphics;
using Armada2526.Sound;
using Cydato;
using SlimDX;

namespace Armada2526.Battle
{
	/// <summary>
	/// IPlayerModel is implemented explicitly, and each of its members forwards to the matching
	/// public property of this class.
	/// </summary>
	internal abstract class MilitaryObject : BattleObject, IPlayerModel
	{
		public enum OrderMode
		{
			None,
			LaunchOnly,
			Any
		}

		/// <summary>
		/// Destroy picks the cause from the attacker's class; a null or other attacker leaves the
		/// previous value, which starts as Unknown.
		/// </summary>
		public enum DestructionCauses
		{
			Unknown,
			Ship,
			Defence,
			GroundUnit
		}

		/// <summary>
		/// LaunchFighters counts only Docked fighters, and it switches each fighter it launches to
		/// Dynamic.
		/// </summary>
		public enum AttachmentType
		{
			Docked,
			Dynamic
		}

		private const float surroundScanTime = 1f;
		/// <summary>
		/// Seconds a docked fighter's fighterTimer must reach before LaunchFighters will launch it.
		/// The timer grows only when PerSecondUpdate runs, by the time passed to it.
		/// </summary>
		public const float FighterRefuelTime = 10f;
		public RollController RollControl;
		/// <summary>
		/// Seconds left on an active stasis shield, counted down by Update and UpdateAutoResolve.
		/// </summary>
		public float StasisShieldTime;
		/// <summary>
		/// While true, both update methods return right after the countdown, and ResolveAttack
		/// ignores every hit.
		/// </summary>
		public bool StasisShieldOn;
		/// <summary>
		/// Shield strength used as the divisor in every break and stasis ratio, so a higher value
		/// means energy must pile up further before the object is at risk.
		/// </summary>
		public int Defense;
		/// <summary>
		/// Share of Defense that UpdateShield drains from energyInShield per second.
		/// </summary>
		public float ShieldRechargeRate;
		/// <summary>
		/// Single use: TurnOnStasisShield clears it, so the stasis shield can fire at most once per
		/// object.
		/// </summary>
		public bool StasisShieldAvailable;
		public bool RandomJumpAvailable;
		public bool SuperDiamond;
		private float _highVisScale = 1f;
		private Player _player;
		private int _team;
		private MilitaryProductionItem _type;
		private bool _selected;
		private bool _dead;
		private DestructionCauses _causeOfDestruction;
		private MilitaryObject _killedBy;
		private bool _retreated;
		private AutoResolver.TargetGroup _arTargetGroup;
		private Player _creatingPlayer;
		private List<WeaponSet> _weaponSets = new List<WeaponSet>();
		protected Vector3 startUp;
		protected Vector3 flightUp;
		public int SearchTag;
		/// <summary>
		/// Zero while alive. Destroy sets it to a tiny positive value so Dying becomes true, and
		/// UpdateDeparting adds elapsed time until it passes 0.4.
		/// </summary>
		private float dyingTime;
		/// <summary>
		/// Damage energy taken and not yet drained, not the shield left. Higher values bring break
		/// rolls and the stasis shield closer.
		/// </summary>
		public float energyInShield;
		/// <summary>
		/// energyInShield as it stood after the last drain, so any difference at the next
		/// UpdateShield means a hit landed in between.
		/// </summary>
		private float oldEnergyInShield;
		private bool forceShowShield;
		private Matrix _modelToShieldMatrix;
		protected Vector3 oldDir;
		protected float oldSpeed;
		protected bool wasPushed;
		protected float verticalAvoidance;
		protected bool moveAsFarAsPossible;
		protected MilitaryObject targetToFace;
		/// <summary>
		/// Round-robin index of the weapon set that SearchForSurroundingTargets asks next; it stays
		/// put while that set keeps finding targets.
		/// </summary>
		protected int surroundSearchWeaponSet;
		private float time2SurroundScan = 1f;
		/// <summary>
		/// Starts at a random fraction of a second so objects created together do not all run
		/// PerSecondUpdate on the same frame.
		/// </summary>
		protected float timeSincePerSecondUpdate;
		private double shieldSoundStartTime;
		private DynamicSoundSource shieldSound;

		#region
		public Player Player => _player;

		public int Team => _team;

		public MilitaryProductionItem Type => _type;

		public float Width { get; protected set; }

		public float Length { get; protected set; }

		public float Height { get; protected set; }

		public float Radius { get; protected set; }

		public float AverageRadius { get; protected set; }

		public float ShieldWidth { get; protected set; }

		public float ShieldLength { get; protected set; }

		public float ShieldHeight { get; protected set; }

		public float ShieldRadius { get; protected set; }

		public Vector3 CenterOffset { get; set; }

		public float HighVisScale => _highVisScale;

		public bool Selected
		{
			get => _selected;
			set => _selected = value;
		}

		public bool Selectable { get; set; }

		public OrderMode AllowedOrders { get; set; }

		public Color SelectionColor { get; set; }

		public List<WeaponSet> WeaponSets => _weaponSets;

		/// <summary>
		/// Setting true also removes the object from the battle grid; setting false does not add it
		/// back.
		/// </summary>
		public bool Dead
		{
			get => _dead;
			protected set
			{
				_dead = value;
				if (value)
				{
					RemoveFromGrid();
				}
			}
		}

		/// <summary>
		/// True from Destroy until UpdateDeparting sets Dead.
		/// </summary>
		public bool Dying => !Dead && dyingTime > 0f;

		/// <summary>
		/// Covers the dying phase, death and surrender. Auto-resolve targeting drops any target for
		/// which this is true.
		/// </summary>
		public bool OutOfAction => dyingTime > 0f || _dead || CurrentPsiState == PsiState.Surrendered;

		public DestructionCauses CauseOfDestruction
		{
			get => _causeOfDestruction;
			set => _causeOfDestruction = value;
		}

		public MilitaryObject KilledBy
		{
			get => _killedBy;
			set => _killedBy = value;
		}

		public bool Retreating { get; set; }

		/// <summary>
		/// Setting true removes the object from the battle grid, the same way Dead does.
		/// </summary>
		public bool Retreated
		{
			get => _retreated;
			set
			{
				_retreated = value;
				if (value)
				{
					RemoveFromGrid();
				}
			}
		}

		public AutoResolver.TargetGroup ARTargetGroup
		{
			get => _arTargetGroup;
			set => _arTargetGroup = value;
		}

		public Player CreatingPlayer
		{
			get => _creatingPlayer;
			protected set => _creatingPlayer = value;
		}

		public float MaxSpeed { get; protected set; }

		public float Acceleration { get; protected set; }

		public float MaxRotationSpeed { get; protected set; }

		/// <summary>
		/// Any psi state, including surrender, stops weapons; subclasses may tighten this further.
		/// </summary>
		protected virtual bool CanFire => CurrentPsiState == PsiState.None;

		public bool FaceMoveDir { get; set; }

		public Vector3 FaceWhenNotFiring { get; set; }

		public PsiState CurrentPsiState { get; set; }

		public float NextPsiCheckTime { get; set; }

		public float PsiEffectTime { get; set; }

		/// <summary>
		/// The base class has no engine flare: it reads zero and ignores writes.
		/// </summary>
		public virtual float EngineFlareLength
		{
			get => 0f;
			set
			{
			}
		}

		public Matrix ModelToShieldMatrix => _modelToShieldMatrix;

		public List<BShip> AttachedShips { get; private set; }

		public List<FighterHandler> FighterHandlers { get; private set; }

		public float LastFireTime { get; set; }

		public float LastUnderFireTime { get; protected set; }

		public bool Surrendered => CurrentPsiState == PsiState.Surrendered;

		public bool Concealed { get; set; }

		/// <summary>
		/// A single collision grid shared by every military object. All movement, turning and push
		/// tests read and update it.
		/// </summary>
		public static CollisionGrid Colgrid { get; set; }

		public abstract bool IsSpaceObject { get; }

		bool IPlayerModel.Selected => Selected;

		Matrix IPlayerModel.ToWorldMatrix => ToWorldMatrix;

		Vector4 IPlayerModel.Pos => Pos;

		MilitaryProductionItem IPlayerModel.ProductionType => Type;

		Player IPlayerModel.OwningPlayer => Player;

		int IPlayerModel.Team => Team;
		#endregion

		protected abstract TextureElement PickExplosion();

		/// <summary>
		/// Builds the weapon sets, scales movement and defence from the type, and settles which
		/// one-off capabilities this unit may use.
		/// </summary>
		public MilitaryObject(Player p, Player cp, int team, MilitaryProductionItem type, CapabilityList weaponUpgradeCapabilities)
		{
			_player = p;
			_creatingPlayer = cp;
			_team = team;
			_type = type;
			// Loads the mesh info objects first, because CreateFighterHandlers later reads runway
			// vectors from them.
			Type.MeshSet.LoadInfoObjects();
			WeaponSet lastWeaponSet = null;
			for (int w = 0; w < Type.Weapons.Count; w++)
			{
				Weapon weapon = Weapon.Create(this, w, weaponUpgradeCapabilities);
				// A weapon that the last set rejects starts a new set, so only weapons next to
				// each other in Type.Weapons can share a set.
				if (lastWeaponSet == null || !lastWeaponSet.CanInclude(weapon))
				{
					lastWeaponSet = new WeaponSet(this);
					WeaponSets.Add(lastWeaponSet);
				}
				lastWeaponSet.Add(weapon);
			}
			FaceMoveDir = true;
			// Units move at 70% and turn at 50% of their type's figures; a type speed of 100 gives
			// MaxSpeed 70.
			MaxSpeed = type.MaxSpeed * 0.7f;
			Acceleration = type.Acceleration;
			MaxRotationSpeed = type.TurnRate * 0.5f;
			timeSincePerSecondUpdate = (float)Battle.Current.Rand.NextDouble();
			SelectionColor = Color.FromArgb(0, 255, 0);
			Selectable = true;
			AllowedOrders = OrderMode.Any;
			// float.MinValue marks "never", so any time comparison against these treats the object
			// as not having fired or been hit.
			LastFireTime = float.MinValue;
			LastUnderFireTime = float.MinValue;
			CurrentPsiState = PsiState.None;
			AttachedShips = new List<BShip>();
			CreateFighterHandlers();
			Defense = type.Defence;
			// Shield upgrades scale the base defence with integer truncation; for example, 100
			// times a modifier of 1.25 gives 125.
			Defense = (int)((float)Defense * Rules.GetShieldModifier(p.Capabilities.CapabilityLevel(CapabilityType.ImprovedShields)));
			// For ground units with the Robust capability, Defense is divided by the robustness
			// modifier; with the values above, 125 / 1.25 gives 100.
			if (type is GroundUnitType && p.Capabilities.HasCapability(CapabilityType.Robust))
			{
				float modifier2 = Rules.GetRobustnessModifier(p.Capabilities.CapabilityLevel(CapabilityType.Robust));
				Defense = (int)((float)Defense / modifier2);
			}
			ShieldRechargeRate = Rules.ShieldUpdateRate(p.Capabilities.CapabilityLevel(CapabilityType.ShieldRegeneration));
			StasisShieldAvailable = Player.Capabilities.HasCapability(CapabilityType.StasisShield);
			// The stasis shield is withheld from ground units, non-orbital defences, fighters,
			// asteroids, landing pods and spore attacks.
			if (StasisShieldAvailable)
			{
				if (type is GroundUnitType)
				{
					StasisShieldAvailable = false;
				}
				else if (type is DefenceType)
				{
					if ((type as DefenceType).Location != DefenceType.DeploymentLocation.Orbital)
					{
						StasisShieldAvailable = false;
					}
				}
				else if (type.Has(CapabilityType.Fighter) || type.Has(CapabilityType.Asteroid) || type.Has(CapabilityType.LandingPod) || type.Has(CapabilityType.SporeAttack))
				{
					StasisShieldAvailable = false;
				}
			}
			SuperDiamond = Player.Capabilities.HasCapability(CapabilityType.SuperDiamond);
			// Asteroids and spore attacks never get the higher break threshold that SuperDiamond
			// gives in ResolveAttack.
			if (SuperDiamond && (type.Has(CapabilityType.Asteroid) || type.Has(CapabilityType.SporeAttack)))
			{
				SuperDiamond = false;
			}
		}

		public override string ToString()
		{
			return Type.ID;
		}

		/// <summary>
		/// Derives size from the mesh box: X is Width, Y is Length and Z is Height. For a 40×100×20
		/// box, Radius is 50, AverageRadius is 160/6 ≈ 26.7, the shield box is 30×75×15, and
		/// ShieldRadius is 37.5.
		/// </summary>
		public void PostMeshLoad()
		{
			Width = Type.MeshSet.BoundingBoxSize.X;
			Length = Type.MeshSet.BoundingBoxSize.Y;
			Height = Type.MeshSet.BoundingBoxSize.Z;
			Radius = Math.Max(Width, Math.Max(Length, Height)) / 2f;
			AverageRadius = (Width + Height + Length) / 6f;
			ShieldWidth = Width * 0.75f;
			ShieldLength = Length * 0.75f;
			ShieldHeight = Height * 0.75f;
			// An area shield replaces the shield's width and height with the rule-based diameter,
			// while ShieldLength stays at 75% of Length.
			if (Type.Has(CapabilityType.AreaShield))
			{
				float radius = Rules.AreaShieldRadius(Type.Level(CapabilityType.AreaShield));
				ShieldHeight = (ShieldWidth = radius * 2f);
			}
			ShieldRadius = Math.Max(ShieldWidth, Math.Max(ShieldLength, ShieldHeight)) / 2f;
			// Smaller objects get a larger high-visibility scale, limited to 1–5; with Radius 50,
			// 500/50 = 10 is clamped to 5.
			_highVisScale = 500f / Radius;
			_highVisScale = Utils.Clamp(_highVisScale, 1f, 5f);
		}

		/// <summary>
		/// Per-frame step for real-time battles, in this order: stasis countdown, weapons and
		/// concealment, shield drain, psi timer, then the once-per-second step.
		/// </summary>
		public void Update(float time)
		{
			if (Dying)
			{
				return;
			}
			// While the stasis shield is on, the shield, psi timer and per-second step are all
			// frozen, not just the weapons.
			if (StasisShieldOn)
			{
				StasisShieldTime -= time;
				if (StasisShieldTime <= 0f)
				{
					TurnOffStasisShield();
				}
				return;
			}
			if (CanFire)
			{
				bool isFiring = false;
				// A set already firing only joins in. An idle set searches only when it is
				// reloaded and its search delay has run out.
				foreach (WeaponSet ws in WeaponSets)
				{
					ws.Update(time);
					if (ws.IsFiring)
					{
						ws.JoinInFiring();
						isFiring = true;
					}
					else if (ws.ReadyToFire && ws.TimeToNextSeach == 0f)
					{
						ws.TargetAndFire();
						// A set that fired and went straight into reload counts as firing, so it
						// still breaks concealment.
						if (ws.IsFiring || !ws.ReadyToFire)
						{
							isFiring = true;
						}
					}
				}
				// The surround scan runs only while the object can fire.
				SearchForSurroundingTargets(time);
				// Firing reveals a concealed unit. For ground units, the group's concealment is
				// rechecked and any sabotage attack is carried out.
				if (isFiring && Concealed)
				{
					Concealed = false;
					Hidden = ShouldBeHidden();
					BGroundUnit gu = this as BGroundUnit;
					if (gu != null)
					{
						gu.Group.CheckConcealed();
						if (gu.GroundUnitType.Has(CapabilityType.SabotageAttack))
						{
							gu.DoSabotage();
						}
					}
				}
			}
			else
			{
				// When firing is not allowed, any set caught mid-fire is stopped so no beam or
				// volley goes on.
				foreach (WeaponSet ws2 in WeaponSets)
				{
					if (ws2.IsFiring)
					{
						ws2.StopFiring();
					}
				}
			}
			UpdateShield(time);
			// Only Confused ends when its timer runs out. Other psi states, such as Surrendered,
			// stay with the timer held at zero.
			if (CurrentPsiState != PsiState.None)
			{
				PsiEffectTime -= time;
				if (PsiEffectTime <= 0f)
				{
					PsiEffectTime = 0f;
                    if (CurrentPsiState == PsiState.Confused)
                    {
						CurrentPsiState = PsiState.None;
					}
				}
			}
			// The accumulated time is passed on; for example, a 0.6 start plus a 0.5 frame calls
			// PerSecondUpdate with 1.1, then the counter restarts at zero.
			timeSincePerSecondUpdate += time;
			if (timeSincePerSecondUpdate >= 1f)
			{
				PerSecondUpdate(timeSincePerSecondUpdate);
				timeSincePerSecondUpdate = 0f;
			}
		}

		/// <summary>
		/// Auto-resolve counterpart of Update. It steps each weapon on its own and has no surround
		/// scan, no per-second step and no change to Hidden.
		/// </summary>
		public void UpdateAutoResolve(AutoResolver ar, float time)
		{
			if (Dying)
			{
				return;
			}
			// Objects not assigned to an auto-resolve target group do nothing at all, not even
			// shield drain.
			if (ARTargetGroup == null)
			{
				return;
			}
			if (StasisShieldOn)
			{
				StasisShieldTime -= time;
				if (StasisShieldTime <= 0f)
				{
					TurnOffStasisShield();
				}
				return;
			}
			if (CanFire)
			{
				bool isFiring = false;
				// Targets chosen by earlier weapons in this frame, kept so later weapons focus on
				// the same ship or ground target.
				BattleObject shipTarget = null;
				BattleObject groundTarget = null;
				foreach (WeaponSet ws in WeaponSets)
				{
					foreach (Weapon wp in ws.Weapons)
					{
						wp.Update(time);
						if (!wp.ReadyToFire)
						{
							continue;
						}
						BattleObject target = null;
						// A weapon tries the shared air target, then the shared ground target,
						// then its set's remembered target. SunBeam weapons skip the remembered
						// target.
						if (wp.AirAttack > 0f)
						{
							target = shipTarget;
						}
						if (target == null && wp.GroundAttack > 0f)
						{
							target = groundTarget;
						}
						if (target == null && !(wp is SunBeam))
						{
							target = ws.AutoResolveTarget;
						}
						MilitaryObject mil3 = target as MilitaryObject;
						if (mil3 != null && mil3.OutOfAction)
						{
							target = null;
						}
						if (target == null)
						{
							// Candidate groups come from TargetGroups indexed by this object's
							// team. The pick is remembered on the set for its other weapons and
							// later frames.
							AutoResolver.TargetGroup[] groups = ar.TargetGroups[Team];
							target = wp.FindTargetAutoResolve(groups);
							ws.AutoResolveTarget = target;
						}
						if (target != null)
						{
							wp.Fire(target);
						}
						// For defences, clearing the target here resets shipTarget to null, so
						// each of a defence's weapons finds its own target.
						if (this is BDefence)
						{
							target = null;
						}
						MilitaryObject mil = target as MilitaryObject;
						// Targets that are not military objects, and space objects, count as air
						// targets; everything else counts as a ground target.
						if (mil == null || mil.IsSpaceObject)
						{
							shipTarget = target;
						}
						else
						{
							groundTarget = target;
						}
						if (wp.IsFiring || !wp.ReadyToFire)
						{
							isFiring = true;
						}
					}
					// An orbital defence only ever uses its first weapon set in auto-resolve.
					if (this is BDefence && (this as BDefence).DefenceType.Location == DefenceType.DeploymentLocation.Orbital)
					{
						break;
					}
				}
				if (isFiring && Concealed)
				{
					Concealed = false;
					BGroundUnit gu = this as BGroundUnit;
					if (gu != null && gu.GroundUnitType.Has(CapabilityType.SabotageAttack))
					{
						gu.DoSabotage();
					}
				}
			}
			else
			{
				StopFiring();
			}
			UpdateShield(time);
			if (CurrentPsiState != PsiState.None)
			{
				PsiEffectTime -= time;
				if (PsiEffectTime <= 0f)
				{
					PsiEffectTime = 0f;
                    if (CurrentPsiState == PsiState.Confused)
                    {
						CurrentPsiState = PsiState.None;
					}
				}
			}
		}

		/// <summary>
		/// Completes the dying phase: about 0.4 seconds after Destroy, Dead is set, which also
		/// takes the object off the grid.
		/// </summary>
		public void UpdateDeparting(float time)
		{
			if (Dying)
			{
				dyingTime += time;
				if (dyingTime > 0.4f)
				{
					Dead = true;
				}
			}
		}

		public void StopFiring()
		{
			foreach (WeaponSet ws in WeaponSets)
			{
				ws.StopFiring();
			}
		}

		public virtual void Surrender()
		{
			CurrentPsiState = PsiState.Surrendered;
			Selectable = false;
		}

		/// <summary>
		/// Applies one weapon hit. The energy is split into small chunks, and each chunk adds to
		/// energyInShield and may roll for destruction once the shield is overloaded.
		/// </summary>
		public void ResolveAttack(float energy, Weapon wp, MilitaryObject attacker)
		{
			if (Dying || StasisShieldOn)
			{
				return;
			}
			// The difficulty modifier applies only between a human side and a computer side.
			if (attacker != null && Player.Human != attacker.Player.Human)
			{
				energy *= Rules.DifficultyCombatModifier(Game.DifficultyLevel, attacker.Player.Human);
			}
			// In real-time battles, a ground unit that a ship hits while it is moving takes double
			// energy.
			if (!Battle.Current.AutoResolve && this is BGroundUnit && attacker is BShip && CurrentSpeed > 0f)
			{
				energy *= 2f;
			}
			int chunks;
			float wpSeconds = 0f;
			if (wp != null)
			{
				wpSeconds = wp.Type.SecondsPerHit;
			}
			if (wpSeconds > 0f)
			{
				// One chunk per 40 ms of the weapon's hit time; for example, SecondsPerHit 0.5
				// gives 500/40 = 12 chunks after truncation.
				chunks = (int)((wpSeconds * 1000f) / 40f);
			}
			else if (Battle.Current.AutoResolve)
			{
				chunks = 12;
			}
			else
			{
				chunks = 1;
			}
			float energyPerChunk = energy / chunks;
			for (int ii = 0; ii < chunks; ii++)
			{
				energyInShield += energyPerChunk;
				// Break rolls begin once the stored energy exceeds four times Defense, or five
				// times with SuperDiamond. With Defense 100 and 500 stored, the ratio of 5 gives a
				// 1% chance per chunk, and more chunks mean more rolls.
				float percentToBreaking = energyInShield / Defense;
				float test = SuperDiamond ? 5 : 4;
				if (percentToBreaking > test)
				{
					float chanceOfBreaking = 0.002f * percentToBreaking;
					double dr = Battle.Current.GetRandomDouble();
					if (dr < chanceOfBreaking)
					{
						Destroy(attacker);
						break;
					}
				}
			}
			LastUnderFireTime = (float)Battle.Current.TimeElapsed;
		}

		/// <summary>
		/// Starts destruction once: it stops weapons, drops the stasis shield, shows the explosion,
		/// records the cause and killer, destroys attached ships and reports the kill.
		/// </summary>
		public void Destroy(MilitaryObject attacker)
		{
			if (Dying)
			{
				return;
			}
			foreach (WeaponSet ws in WeaponSets)
			{
				ws.StopFiring();
			}
            // A tiny positive dyingTime makes Dying true at once without setting Dead, and this
            // guard then makes repeat calls do nothing.
            dyingTime = 0.00001f;
            if (StasisShieldOn)
            {
				TurnOffStasisShield();
			}
			if (!Battle.Current.AutoResolve)
			{
				Explode();
			}
			if (attacker is BShip)
			{
				CauseOfDestruction = DestructionCauses.Ship;
				KilledBy = attacker;
			}
			else if (attacker is BDefence)
			{
				CauseOfDestruction = DestructionCauses.Defence;
				KilledBy = attacker;
			}
			else if (attacker is BGroundUnit)
			{
				CauseOfDestruction = DestructionCauses.GroundUnit;
				KilledBy = attacker;
			}
			OnDestroyed();
			// In a campaign, every kill counts for the attacker except ships that have no campaign
			// ship record.
			if (attacker != null && attacker.Player != null && Game.IsCampaign && (!(this is BShip) || (this as BShip).CampaignShip != null))
			{
				attacker.Player.Stats.Latest.EnemyUnitsKilled++;
			}
			Battle.Current.Results.ObjectKilled(this, attacker);
		}

		/// <summary>
		/// Runs about once a second from Update with the time that has built up. Fighter timers
		/// advance only here.
		/// </summary>
		protected virtual void PerSecondUpdate(float time)
		{
			LaunchFighters(time);
			if (Type.Has(CapabilityType.Jamming))
			{
				JamMissiles();
			}
		}

		/// <summary>
		/// Releases the shield-hit sound if one is playing.
		/// </summary>
		public virtual void RemoveSounds()
		{
			if (shieldSound != null)
			{
				DynamicSoundSource.Remove(shieldSound);
			}
		}

		/// <summary>
		/// No explosion is shown for hidden objects; the billboard is sized to 60% of the larger of
		/// Width and Length.
		/// </summary>
		protected virtual void Explode()
		{
			if (!Hidden)
			{
				TextureElement tex = PickExplosion();
				if (tex != null)
				{
					float scale = Math.Max(Width, Length);
					scale *= 0.6f;
					BillboardExplosion be = new BillboardExplosion(Pos3, scale, tex);
					Battle.Current.VERenderer.Add(be);
				}
			}
		}

		/// <summary>
		/// Drains stored energy and keeps the shield sound and stasis shield in step.
		/// forceShowShield is worked out before the drain, so it is true only when a hit arrived
		/// since the last call.
		/// </summary>
		protected void UpdateShield(float time)
		{
			forceShowShield = energyInShield != oldEnergyInShield;
			// With Defense 100, rate 0.05 and a 0.5 s frame, 2.5 energy is drained; the total
			// never drops below zero.
			energyInShield -= time * (float)Defense * ShieldRechargeRate;
			if (energyInShield < 0f)
			{
				energyInShield = 0f;
			}
			oldEnergyInShield = energyInShield;
			if (forceShowShield)
			{
				if (shieldSound == null && !Battle.Current.AutoResolve)
				{
					shieldSound = DynamicSoundSource.Create("ShieldHit", Pos3, true);
					shieldSoundStartTime = Battle.Current.TimeElapsed;
				}
			}
			else if (shieldSound != null && Battle.Current.TimeElapsed - shieldSoundStartTime > 1.0)
			{
				DynamicSoundSource.Remove(shieldSound);
				shieldSound = null;
			}
			if (shieldSound != null)
			{
				shieldSound.Pos = Pos3;
			}
            // The stasis shield triggers at three times Defense, below the four-times level where
            // break rolls start, so an eligible object freezes before it can break.
            if (energyInShield > 0f && StasisShieldAvailable)
            {
				float percentToBreaking = energyInShield / Defense;
				if (percentToBreaking > 3f)
				{
					TurnOnStasisShield();
				}
			}
		}

		private void TurnOffStasisShield()
		{
			StasisShieldTime = 0f;
			StasisShieldOn = false;
		}

		/// <summary>
		/// Turning the shield on also stops all weapons, and Update then skips firing until the
		/// timer runs out.
		/// </summary>
		private void TurnOnStasisShield()
		{
			StasisShieldTime = Rules.StasisShieldTime;
			StasisShieldOn = true;
			StasisShieldAvailable = false;
			StopFiring();
		}

		/// <summary>
		/// Returns the shield tint as ARGB, or 0 for none. Stasis shows a white/black flicker that
		/// switches every 40 ms of battle time.
		/// </summary>
		internal int GetShieldColor()
		{
			if (!Dead && !Dying)
			{
				double timeElapsed;
				float alpha;
				if (StasisShieldOn)
				{
					timeElapsed = Battle.Current.TimeElapsed;
					int t = (int)((timeElapsed * 1000.0) / 40.0);
					if ((t & 1) == 0)
					{
						Color c = Color.White;
						return c.ToArgb();
					}
					return Color.Black.ToArgb();
				}
				alpha = 0f;
				// The visible level is energy against six times Defense, capped at 1. At 2% or
				// less, nothing is shown unless a hit just landed.
				float energyToCoverChunks = (float)(Defense * 6);
				float percentToBreaking = energyInShield / energyToCoverChunks;
				if (percentToBreaking <= 0.02f && !forceShowShield)
				{
					return 0;
				}
				if (percentToBreaking > 1f)
				{
					percentToBreaking = 1f;
				}
				// Alpha runs from 60 at no load to 130 at full load.
				alpha = (float)(60 + (int)(percentToBreaking * 70f));
				if (alpha < 40f && forceShowShield)
				{
					alpha = 40f;
				}
				Color[] colors = new Color[6]
				{
					Color.FromArgb(255, 0, 0),
					Color.FromArgb(255, 80, 60),
					Color.FromArgb(255, 80, 60),
					Color.FromArgb(255, 150, 120),
					Color.FromArgb(100, 0, 255),
					Color.FromArgb(170, 0, 150)
				};
				int si = colors.Length - 1;
				// The color blends across five segments of the table. At a level of 0.5, ci is 2
				// and f is 0.5, giving RGB (255,115,90) with alpha 95; a level of 1 uses the last
				// color unblended.
				int ci = (int)Math.Floor(percentToBreaking * (float)si);
				float f = percentToBreaking * (float)si - (float)ci;
				if (ci == si)
				{
					Color c2 = Color.FromArgb((int)alpha, colors[ci]);
					return c2.ToArgb();
				}
				Color cs = colors[ci];
				Color ce = colors[ci + 1];
				float r = (float)cs.R + (float)(ce.R - cs.R) * f;
				float g = (float)cs.G + (float)(ce.G - cs.G) * f;
				float b = (float)cs.B + (float)(ce.B - cs.B) * f;
				Color c3 = Color.FromArgb((int)alpha, (int)r, (int)g, (int)b);
				return c3.ToArgb();
			}
			return 0;
		}

		/// <summary>
		/// Places the object and registers it in Colgrid using Radius. Old position and direction
		/// are set equal to the new ones so the first frame sees no movement.
		/// </summary>
		public virtual void SetInitialPosAndDir(Vector3 pos, Vector3 dir)
		{
			Pos3 = pos;
			Dir3 = dir;
			FaceWhenNotFiring = Dir3;
			oldSpeed = 0f;
			OldPos = pos;
			oldDir = dir;
			Colgrid.AddObject(this, pos, Radius);
		}

		/// <summary>
		/// Turns toward d by at most MaxRotationSpeed×time radians and applies the turn only if the
		/// collision grid allows it or others can be pushed aside. It returns true only when fully
		/// facing d. The dot product gives a true cosine only for a unit-length d, since only the
		/// current direction is normalised.
		/// </summary>
		public bool TurnToFace(Vector3 d, float time)
		{
			bool faced = true;
			Vector3 oldDir = Dir3;
			if (oldDir == d)
			{
				return true;
			}
			if (oldDir == Vector3.Zero)
			{
				oldDir = new Vector3(1f, 0f, 0f);
			}
			oldDir.Normalize();
			float cos = Vector3.Dot(d, oldDir);
			cos = Utils.Clamp(cos, -1f, 1f);
			double angleToGoal = Math.Acos(cos);
			Vector3 newDir = d;
			// For example, with MaxRotationSpeed 1 rad/s, a 0.1 s frame and a 0.5 rad gap, the
			// object turns 0.1 rad about the axis perpendicular to both directions.
			if (angleToGoal / (double)time > (double)MaxRotationSpeed)
			{
				double rotateAmt = time * MaxRotationSpeed * (float)Math.Sign(angleToGoal);
				Vector3 cross = Vector3.Cross(oldDir, d);
				Matrix rotationMat = Matrix.RotationAxis(cross, (float)rotateAmt);
				newDir = Vector3.TransformCoordinate(oldDir, rotationMat);
				faced = false;
			}
			bool ok = Colgrid.CanMoveTo(this, Pos3, newDir);
			if (!ok)
			{
				// A blocked turn falls back to pushing the blocking objects; if that fails, the
				// direction stays unchanged.
				ok = ResolveMoveConflict(Pos3, newDir, time);
			}
			if (ok)
			{
				Dir3 = newDir;
			}
			else
			{
				faced = false;
			}
			return faced;
		}

		/// <summary>
		/// Same rate-limited rotation as TurnToFace, applied to the up vector with no collision
		/// check. A zero up vector is treated as (0,0,-1).
		/// </summary>
		public bool RollToNewUp(Vector3 newUp, float time)
		{
			bool rolled = true;
			Vector3 old = UpDir3;
			if (old == newUp)
			{
				return true;
			}
			if (old == Vector3.Zero)
			{
				old = new Vector3(0f, 0f, -1f);
			}
			old.Normalize();
			float cos = Vector3.Dot(newUp, old);
			cos = Utils.Clamp(cos, -1f, 1f);
			double dif = Math.Acos(cos);
			Vector3 outUp = newUp;
			if (dif / (double)time > (double)MaxRotationSpeed)
			{
				double rotateAmt = time * MaxRotationSpeed * (float)Math.Sign(dif);
				Vector3 cross = Vector3.Cross(old, newUp);
				Matrix rotationMat = Matrix.RotationAxis(cross, (float)rotateAmt);
				outUp = Vector3.TransformCoordinate(old, rotationMat);
				rolled = false;
			}
			UpDir3 = outUp;
			return rolled;
		}

		/// <summary>
		/// pos and dir are where other would be. A bounding-sphere test rules out distant pairs
		/// first, then each box's face planes are tried as separators. The pair counts as
		/// intersecting only when no face of either box separates them.
		/// </summary>
		public bool Intersects(MilitaryObject other, Vector3 pos, Vector3 dir)
		{
			Vector3 dv = Pos3 - pos;
			float maxDist = Radius + other.Radius;
			if (dv.LengthSquared() > maxDist * maxDist)
			{
				return false;
			}
			if (ClearToOneSide(other, Pos3, Dir3, pos, dir, other.UpDir3))
			{
				return false;
			}
			if (other.ClearToOneSide(this, pos, dir, Pos3, Dir3, UpDir3))
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// True when all eight corners of other, expressed in this object's model space, lie beyond
		/// one face of this object's box.
		/// </summary>
		protected bool ClearToOneSide(MilitaryObject other, Vector3 thisPos, Vector3 thisDir, Vector3 otherPos, Vector3 otherDir, Vector3 otherUp)
		{
			Vector3[] corners = CreateBBCornersInObjectSpace(other, thisPos, thisDir, otherPos, otherDir, otherUp);
			float x = Width / 2f;
			if (corners[0].X > x && corners[1].X > x && corners[2].X > x && corners[3].X > x && corners[4].X > x && corners[5].X > x && corners[6].X > x && corners[7].X > x)
			{
				return true;
			}
			x = 0f - x;
			if (corners[0].X < x && corners[1].X < x && corners[2].X < x && corners[3].X < x && corners[4].X < x && corners[5].X < x && corners[6].X < x && corners[7].X < x)
			{
				return true;
			}
			float y = Length / 2f;
			if (corners[0].Y > y && corners[1].Y > y && corners[2].Y > y && corners[3].Y > y && corners[4].Y > y && corners[5].Y > y && corners[6].Y > y && corners[7].Y > y)
			{
				return true;
			}
			y = 0f - y;
			if (corners[0].Y < y && corners[1].Y < y && corners[2].Y < y && corners[3].Y < y && corners[4].Y < y && corners[5].Y < y && corners[6].Y < y && corners[7].Y < y)
			{
				return true;
			}
			float z = Height / 2f;
			if (corners[0].Z > z && corners[1].Z > z && corners[2].Z > z && corners[3].Z > z && corners[4].Z > z && corners[5].Z > z && corners[6].Z > z && corners[7].Z > z)
			{
				return true;
			}
			z = 0f - z;
			if (corners[0].Z < z && corners[1].Z < z && corners[2].Z < z && corners[3].Z < z && corners[4].Z < z && corners[5].Z < z && corners[6].Z < z && corners[7].Z < z)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Smallest movement along moveDir that separates the two boxes, checked from each box's
		/// frame, with the direction flipped for the other's frame.
		/// </summary>
		public float DistToClear(MilitaryObject other, Vector3 pos, Vector3 dir, Vector3 moveDir)
		{
			return Math.Min(DistToClearToOneSide(other, pos, dir, other.Pos3, other.Dir3, other.UpDir3, moveDir), other.DistToClearToOneSide(this, other.Pos3, other.Dir3, pos, dir, UpDir3, -moveDir));
		}

		/// <summary>
		/// For each axis of this box, works out how far other must travel along moveDir for its
		/// nearest corner to pass the far face, scaled by moveDir's component on that axis. The
		/// smallest result wins. For example, with Width 10, an X component of 0.5 and the lowest
		/// corner at X 2, the distance is (5−2)/0.5 = 6.
		/// </summary>
		public float DistToClearToOneSide(MilitaryObject other, Vector3 thisPos, Vector3 thisDir, Vector3 otherPos, Vector3 otherDir, Vector3 otherUp, Vector3 moveDir)
		{
			Vector3[] otherCorners = CreateBBCornersInObjectSpace(other, thisPos, thisDir, otherPos, otherDir, otherUp);
			Matrix toModelMat = BattleObject.ToModelShip(thisPos, thisDir, UpDir3);
			Vector3 movePoint = moveDir + thisPos;
			// Moving the end point of moveDir into model space gives the move direction in this
			// object's axes, including its rotation.
			movePoint = Vector3.TransformCoordinate(movePoint, toModelMat);
			movePoint.Normalize();
			float minDist = float.MaxValue;
			float dist2Clear = 0f;
			if (movePoint.X > 0f)
			{
				float lowestPt2 = float.MaxValue;
				for (int i2 = 0; i2 < 8; i2++)
				{
					if (otherCorners[i2].X < lowestPt2)
					{
						lowestPt2 = otherCorners[i2].X;
					}
				}
				dist2Clear = Width / 2f - lowestPt2;
				dist2Clear /= movePoint.X;
			}
			else if (movePoint.X < 0f)
			{
				float highestPt2 = float.MinValue;
				for (int k2 = 0; k2 < 8; k2++)
				{
					if (otherCorners[k2].X > highestPt2)
					{
						highestPt2 = otherCorners[k2].X;
					}
				}
				dist2Clear = highestPt2 + Width / 2f;
				dist2Clear /= 0f - movePoint.X;
			}
			else
			{
				// An axis the move does not touch can never separate the boxes, so it is given the
				// largest value.
				dist2Clear = float.MaxValue;
			}
			// A negative distance means the boxes are already clear along that axis, so it counts
			// as zero.
			if (dist2Clear < 0f)
			{
				dist2Clear = 0f;
			}
			if (dist2Clear < minDist)
			{
				minDist = dist2Clear;
			}
			float dist2Clear2 = 0f;
			if (movePoint.Y > 0f)
			{
				float lowestPt = float.MaxValue;
				for (int j = 0; j < 8; j++)
				{
					if (otherCorners[j].Y < lowestPt)
					{
						lowestPt = otherCorners[j].Y;
					}
				}
				dist2Clear2 = Length / 2f - lowestPt;
				dist2Clear2 /= movePoint.Y;
			}
			else if (movePoint.Y < 0f)
			{
				float highestPt = float.MinValue;
				for (int k = 0; k < 8; k++)
				{
					if (otherCorners[k].Y > highestPt)
					{
						highestPt = otherCorners[k].Y;
					}
				}
				dist2Clear2 = highestPt + Length / 2f;
				dist2Clear2 /= 0f - movePoint.Y;
			}
			else
			{
				dist2Clear2 = float.MaxValue;
			}
			if (dist2Clear2 < 0f)
			{
				dist2Clear2 = 0f;
			}
			if (dist2Clear2 < minDist)
			{
				minDist = dist2Clear2;
			}
			float dist2Clear3 = 0f;
			if (movePoint.Z > 0f)
			{
				float lowestPt3 = float.MaxValue;
				for (int l = 0; l < 8; l++)
				{
					if (otherCorners[l].Z < lowestPt3)
					{
						lowestPt3 = otherCorners[l].Z;
					}
				}
				dist2Clear3 = Height / 2f - lowestPt3;
				dist2Clear3 /= movePoint.Z;
			}
			else if (movePoint.Z < 0f)
			{
				float highestPt3 = float.MinValue;
				for (int m = 0; m < 8; m++)
				{
					if (otherCorners[m].Z > highestPt3)
					{
						highestPt3 = otherCorners[m].Z;
					}
				}
				dist2Clear3 = highestPt3 + Height / 2f;
				dist2Clear3 /= 0f - movePoint.Z;
			}
			else
			{
				dist2Clear3 = float.MaxValue;
			}
			if (dist2Clear3 < 0f)
			{
				dist2Clear3 = 0f;
			}
			if (dist2Clear3 < minDist)
			{
				minDist = dist2Clear3;
			}
			return minDist;
		}

		/// <summary>
		/// Converts other's box corners to world space with its given placement, then into this
		/// object's model space with one combined matrix.
		/// </summary>
		protected Vector3[] CreateBBCornersInObjectSpace(MilitaryObject other, Vector3 thisPos, Vector3 thisDir, Vector3 otherPos, Vector3 otherDir, Vector3 otherUp)
		{
			Matrix thisToModelMat = BattleObject.ToModelShip(thisPos, thisDir, UpDir3);
			Matrix otherToWorldMat = BattleObject.ToWorldShip(otherPos, otherDir, otherUp);
			Matrix m = otherToWorldMat * thisToModelMat;
			Vector3[] otherCorners = new Vector3[8];
			Vector3 popt = new Vector3(other.Width / 2f, other.Length / 2f, other.Height / 2f);
			otherCorners[0] = Vector3.TransformCoordinate(popt, m);
			// Flipping one sign at a time walks through all eight ±X/±Y/±Z corner combinations.
			popt.Y = 0f - popt.Y;
			otherCorners[1] = Vector3.TransformCoordinate(popt, m);
			popt.Z = 0f - popt.Z;
			otherCorners[2] = Vector3.TransformCoordinate(popt, m);
			popt.Y = 0f - popt.Y;
			otherCorners[3] = Vector3.TransformCoordinate(popt, m);
			popt.X = 0f - popt.X;
			otherCorners[4] = Vector3.TransformCoordinate(popt, m);
			popt.Y = 0f - popt.Y;
			otherCorners[5] = Vector3.TransformCoordinate(popt, m);
			popt.Z = 0f - popt.Z;
			otherCorners[6] = Vector3.TransformCoordinate(popt, m);
			popt.Y = 0f - popt.Y;
			otherCorners[7] = Vector3.TransformCoordinate(popt, m);
			return otherCorners;
		}

		/// <summary>
		/// Corner list in model space, in the same order as CreateBBCornersInObjectSpace.
		/// </summary>
		protected Vector3[] GetCorners()
		{
			Vector3[] corners = new Vector3[8];
			Vector3 popt = new Vector3(Width / 2f, Length / 2f, Height / 2f);
			corners[0] = popt;
			popt.Y = 0f - popt.Y;
			corners[1] = popt;
			popt.Z = 0f - popt.Z;
			corners[2] = popt;
			popt.Y = 0f - popt.Y;
			corners[3] = popt;
			popt.X = 0f - popt.X;
			corners[4] = popt;
			popt.Y = 0f - popt.Y;
			corners[5] = popt;
			popt.Z = 0f - popt.Z;
			corners[6] = popt;
			popt.Y = 0f - popt.Y;
			corners[7] = popt;
			return corners;
		}

		/// <summary>
		/// A null or empty list means no preference in SearchForSurroundingTargets.
		/// </summary>
		public virtual List<MilitaryObject> GetPreferredTargets()
		{
			return null;
		}

		/// <summary>
		/// A concealed object is hidden from every team except the active one, and from everyone
		/// when no battle panel exists.
		/// </summary>
		public override bool ShouldBeHidden()
		{
            if (Concealed)
            {
				Armada2526.Battle.UI.MainBattlePanel current = Armada2526.Battle.UI.MainBattlePanel.Current;
				if (current == null)
				{
					return true;
				}
				if (current.ActiveTeam == null || Team != current.ActiveTeam.Index)
				{
					return true;
				}
			}
			return base.ShouldBeHidden();
		}

		/// <summary>
		/// Carriers get one handler per runway info vector, numbered from 1 and stopping at the
		/// first missing number. Non-carriers keep a null list, and LaunchFighters checks for that.
		/// </summary>
		private void CreateFighterHandlers()
		{
			if (!Type.Has(CapabilityType.FighterCarrier))
			{
				return;
			}
			FighterHandlers = new List<FighterHandler>();
			int launchVec = 1;
			while (true)
			{
				if (Type.MeshSet.GetInfoVector("runway", launchVec) == null)
				{
					break;
				}
				FighterHandler fht = new FighterHandler(this, launchVec);
				FighterHandlers.Add(fht);
				launchVec++;
			}
		}

		protected void LaunchFighters(float time)
		{
			if (FighterHandlers == null)
			{
				return;
			}
			if (FighterLaunchBlocked())
			{
				return;
			}
			// The enemy is found as 1 − Team, so teams are indexed 0 and 1.
			BattleTeam enemyTeam = Battle.Current.Teams[1 - Team];
			bool airTargets = enemyTeam.Ships.Count > 0 || enemyTeam.NumOrbitalDefences > 0;
			bool groundTargets = enemyTeam.NumGroundDefences > 0 || enemyTeam.LandedGroundUnits.Count > 0;
			int readyFighters = 0;
			// Refuel timers advance for every docked fighter. A fighter counts as ready only if
			// the enemy has targets of a kind it can attack.
			foreach (BShip s in AttachedShips)
			{
				if (s.AttachmentMode == AttachmentType.Docked && s.IsFighter)
				{
					s.fighterTimer += time;
					if (s.fighterTimer >= FighterRefuelTime)
					{
						if (s.ShipType.Attack > 0 && airTargets)
						{
							readyFighters++;
						}
						else if (s.ShipType.GroundAttack > 0 && groundTargets)
						{
							readyFighters++;
						}
					}
				}
			}
			if (readyFighters == 0)
			{
				return;
			}
			foreach (FighterHandler fh in FighterHandlers)
			{
				if (fh.ShipTakingOff == null)
				{
					// Each free runway handler takes the first docked, refuelled fighter and moves
					// it onto the runway, until the ready count runs out.
					BShip fighter = AttachedShips.Find((BShip x) => x.AttachmentMode == AttachmentType.Docked && x.IsFighter && x.fighterTimer >= FighterRefuelTime);
					fh.ShipTakingOff = fighter;
					fighter.FHandler = fh;
					fighter.AttachmentMode = AttachmentType.Dynamic;
					fighter.Action = BShip.SpecialAction.OnRunway;
					fighter.ActionParam = 0f;
					fighter.Hidden = ShouldBeHidden();
					readyFighters--;
					if (readyFighters == 0)
					{
						return;
					}
				}
			}
		}

		protected virtual bool FighterLaunchBlocked()
		{
			return false;
		}

		/// <summary>
		/// Each enemy tracking projectile within range rolls once per call to be jammed. Distances
		/// are compared squared to avoid a square root.
		/// </summary>
		private void JamMissiles()
		{
			int level = Type.Level(CapabilityType.Jamming);
			int range = Rules.GetJammingRange(level);
			float rangeSq = range * range;
			double chance = Rules.GetJammingChance(level);
			int team = Team;
			foreach (IProjectile p in Battle.Current.projectiles)
			{
				if (p is TrackingModelProjectile && p.FiringWeapon.Platform.Team != team)
				{
					float distSq = (Pos3 - p.Pos).LengthSquared();
					if (!(distSq > rangeSq) && Battle.Current.GetRandomDouble() < chance)
					{
						(p as TrackingModelProjectile).Jammed();
					}
				}
			}
		}

		/// <summary>
		/// About once a second, picks a target in any direction for the object to turn toward, so
		/// narrow-arc weapons can be brought to bear.
		/// </summary>
		protected void SearchForSurroundingTargets(float time)
		{
			if (WeaponSets.Count == 0)
			{
				return;
			}
			if (!CanTurnToShoot())
			{
				return;
			}
			time2SurroundScan -= time;
			if (time2SurroundScan > 0f)
			{
				return;
			}
			List<MilitaryObject> preferred = GetPreferredTargets();
			bool usePreferred = preferred != null && preferred.Count > 0;
			foreach (WeaponSet ws2 in WeaponSets)
			{
				// Sets whose weapons cover more than 0.5 arc are skipped, as they need no turning.
				if (ws2.Weapons[0].Type.ArcOfFire > 0.5f)
				{
					continue;
				}
				if (ws2.IsFiring || !ws2.ReadyToFire)
				{
					// A narrow set busy with an acceptable target (any target when there is no
					// preference) postpones the scan for another second.
					if (!usePreferred || preferred.Contains(ws2.Target as MilitaryObject))
					{
						time2SurroundScan = 1f;
						return;
					}
				}
			}
			time2SurroundScan = 1f;
			if (surroundSearchWeaponSet >= WeaponSets.Count)
			{
				surroundSearchWeaponSet = 0;
			}
			WeaponSet ws = WeaponSets[surroundSearchWeaponSet];
			// Only one set is asked per scan. The index moves on when it finds nothing, and
			// targetToFace may be set to null.
			MilitaryObject newTarget = ws.Weapons[0].FindTargetAnyDir();
			if (newTarget == null)
			{
				surroundSearchWeaponSet++;
			}
			targetToFace = newTarget;
		}

		/// <summary>
		/// Returns false, so a base object never scans its surroundings.
		/// </summary>
		protected virtual bool CanTurnToShoot()
		{
			return false;
		}

		/// <summary>
		/// Decides whether moving to newPos/newDir can go ahead by pushing the objects it would
		/// overlap. Defences, objects behind the move, and ships whose next step will clear the
		/// path are ignored. A contact ahead that is moving the same way blocks the move. Every
		/// other contact is pushed only if all of them can be.
		/// </summary>
		protected bool ResolveMoveConflict(Vector3 newPos, Vector3 newDir, float timeInterval)
		{
			moveAsFarAsPossible = false;
			Vector3 dtg = newPos - Pos3;
			bool dtgSet = dtg != Vector3.Zero;
			if (dtgSet)
			{
				dtg.Normalize();
			}
			List<MilitaryObject> contacts = Colgrid.ObjectsIntersectedAt(this, newPos, newDir);
			bool resolved = true;
			List<MilitaryObject> ignoredObjects = null;
			Vector3 dir2To;
			foreach (MilitaryObject mil in contacts)
			{
				if (mil is BDefence)
				{
					if (ignoredObjects == null)
					{
						ignoredObjects = new List<MilitaryObject>();
					}
					ignoredObjects.Add(mil);
					continue;
				}
				if (dtgSet)
				{
					dir2To = mil.Pos3 - Pos3;
					dir2To.Normalize();
					if (Vector3.Dot(dir2To, dtg) < 0f)
					{
						if (ignoredObjects == null)
						{
							ignoredObjects = new List<MilitaryObject>();
						}
						ignoredObjects.Add(mil);
						continue;
					}
				}
				Vector3 moveDir = mil.Pos3 - mil.OldPos;
				if (!(moveDir == Vector3.Zero))
				{
					if (dtgSet)
					{
						BShip ms = mil as BShip;
						if (ms != null && !ms.Mover.ReachedPathEnd)
						{
							// The ship's mover is stepped one frame to predict where it will be,
							// then reverted so nothing is committed.
							ms.Mover.UpdatePosition(timeInterval);
							Vector3 targetPos2 = ms.Mover.Pos;
							dir2To = targetPos2 - mil.Pos3;
							ms.Mover.RevertPos();
							bool clear2 = false;
							Vector3 posDist = newPos - targetPos2;
							float maxDist = Radius + ms.Radius;
							if (posDist.LengthSquared() > maxDist * maxDist)
							{
								clear2 = true;
							}
							else
							{
								dir2To.Normalize();
								if (ClearToOneSide(mil, newPos, dtg, targetPos2, dir2To, mil.UpDir3))
								{
									clear2 = true;
								}
								else if (ms.ClearToOneSide(this, targetPos2, dir2To, newPos, dtg, UpDir3))
								{
									clear2 = true;
								}
							}
							if (clear2)
							{
								if (ignoredObjects == null)
								{
									ignoredObjects = new List<MilitaryObject>();
								}
								ignoredObjects.Add(mil);
								continue;
							}
						}
						// A dot product above 0.1 means the contact is moving roughly our way. If
						// it is also ahead of us, the move fails instead of pushing it.
						float dotVal = Vector3.Dot(dtg, moveDir) / moveDir.Length();
						if (dotVal > 0.1f)
						{
							dir2To = mil.Pos3 - Pos3;
							if (Vector3.Dot(dtg, dir2To) / dir2To.Length() > 0f)
							{
								resolved = false;
								break;
							}
						}
					}
					Vector3 targetPos = PositionToPushTo(mil, newPos, newDir);
					if (!CanPush(mil, targetPos, 0f, null))
					{
						resolved = false;
						break;
					}
					continue;
				}
				// A stationary contact is pushed along the line between centres by the distance
				// needed to clear it.
				Vector3 dir = mil.Pos3 - Pos3;
				if (dir.LengthSquared() < 0.0001f)
				{
					dir = new Vector3(0f, 0f, 1f);
				}
				float distToClear = DistToClear(mil, newPos, newDir, dir);
				float origLen = dir.Length();
				float dist = distToClear;
				Vector3 targetPos3 = mil.Pos3 + dir * (dist / origLen);
				if (!CanPush(mil, targetPos3, 0f, null))
				{
					resolved = false;
					break;
				}
			}
			if (resolved)
			{
				if (ignoredObjects != null)
				{
					foreach (MilitaryObject mo in ignoredObjects)
					{
						// Ignored objects are removed from the contact list so that only the
						// checked ones are pushed.
						contacts.Remove(mo);
					}
				}
				foreach (MilitaryObject mil2 in contacts)
				{
					Vector3 targetPos4 = PositionToPushTo(mil2, newPos, newDir);
					mil2.Push(this, targetPos4);
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Target spot for pushing mo straight away from this object. With the centres 4 apart and
		/// 6 needed to clear, mo moves 6 units along that line. Matching centres use +Z as the
		/// direction.
		/// </summary>
		private Vector3 PositionToPushTo(MilitaryObject mo, Vector3 newPos, Vector3 newDir)
		{
			Vector3 dir = mo.Pos3 - Pos3;
			if (dir.LengthSquared() < 0.0001f)
			{
				dir = new Vector3(0f, 0f, 1f);
			}
			float distToClear = DistToClear(mo, newPos, newDir, dir);
			float origLen = dir.Length();
			float dist = distToClear;
			return mo.Pos3 + dir * (dist / origLen);
		}

		/// <summary>
		/// Box volume stands in for mass, so nothing can push a bigger object. When the target spot
		/// is occupied, the check runs down the chain with the largest mass so far. The shared
		/// ignore list makes any loop back to an earlier object fail.
		/// </summary>
		private bool CanPush(MilitaryObject mo, Vector3 newPos, float mass, List<MilitaryObject> ignoreList)
		{
			if (mo is BDefence)
			{
				return false;
			}
			if (mass == 0f)
			{
				mass = Length * Width * Height;
			}
			float moMass = mo.Length * mo.Width * mo.Height;
			if (mass < moMass)
			{
				return false;
			}
			bool canMove = Colgrid.CanMoveTo(mo, newPos, mo.Dir3);
			if (!canMove)
			{
				if (ignoreList == null)
				{
					ignoreList = new List<MilitaryObject>();
				}
				ignoreList.Add(this);
				float consideredMass = Math.Max(mass, moMass);
				List<MilitaryObject> contacts = Colgrid.ObjectsIntersectedAt(mo, newPos, mo.Dir3);
				bool pushOK = true;
				Vector3 pushedPos;
				foreach (MilitaryObject mil in contacts)
				{
					if (mil != this)
					{
						pushedPos = mo.PositionToPushTo(mil, newPos, mo.Dir3);
						if (ignoreList.Contains(mil) || !mo.CanPush(mil, pushedPos, consideredMass, ignoreList))
						{
							pushOK = false;
							break;
						}
					}
				}
				canMove = pushOK;
			}
			if (!canMove)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Moves this object to pos, first pushing its own contacts out of the way; only ships
		/// among them are actually moved. The move is skipped if anything blocks it.
		/// </summary>
		private void Push(MilitaryObject pusher, Vector3 pos)
		{
			bool canMove = Colgrid.CanMoveTo(this, pos, Dir3);
			if (!canMove)
			{
				List<MilitaryObject> contacts = Colgrid.ObjectsIntersectedAt(this, pos, Dir3);
				bool pushOK = true;
				Vector3 pushedPos;
				foreach (MilitaryObject mil2 in contacts)
				{
					if (mil2 != pusher)
					{
						pushedPos = PositionToPushTo(mil2, pos, Dir3);
						if (!CanPush(mil2, pushedPos, 0f, null))
						{
							pushOK = false;
							break;
						}
					}
				}
				if (pushOK)
				{
					foreach (MilitaryObject mil in contacts)
					{
						if (mil != pusher)
						{
							Vector3 targetPos = PositionToPushTo(mil, pos, Dir3);
							if (mil is BShip)
							{
								(mil as BShip).Push(this, targetPos);
							}
						}
					}
					canMove = true;
				}
			}
			if (!canMove)
			{
				return;
			}
			wasPushed = true;
			Colgrid.MoveObject(this, Pos3, pos, Radius);
			// OldPos is moved by the same offset, so the last-frame movement vector Pos3 − OldPos
			// is kept after the push.
			Vector3 d = Pos3 - OldPos;
			if (OldPos != Pos3)
			{
				OldPos = pos - d;
			}
			else
			{
				OldPos = Pos3;
			}
			Pos3 = pos;
			OnPushed();
		}

		protected virtual void OnPushed()
		{
		}

		/// <summary>
		/// Works out how far to rise or sink to pass over or under every object in the way. The Z
		/// extents of all contacts and of this object are compared in world space, and the shorter
		/// route is taken, plus this object's own height.
		/// </summary>
		protected void StartVerticalAvoidance(Vector3 newPos, Vector3 newDir)
		{
			List<MilitaryObject> contacts = Colgrid.ObjectsIntersectedAt(this, newPos, newDir);
			float lowestPt = float.MaxValue;
			float highestPt = float.MinValue;
			foreach (MilitaryObject item in contacts)
			{
				Matrix m = item.ToWorldMatrix;
				Vector3[] corners = item.GetCorners();
				for (int i = 0; i < 8; i++)
				{
					Vector3 localPt = Vector3.TransformCoordinate(corners[i], m);
					if (localPt.Z < lowestPt)
					{
						lowestPt = localPt.Z;
					}
					if (localPt.Z > highestPt)
					{
						highestPt = localPt.Z;
					}
				}
			}
			float lowestPt2 = float.MaxValue;
			float highestPt2 = float.MinValue;
			Vector3[] corners2 = GetCorners();
			for (int j = 0; j < 8; j++)
			{
				Vector3 localPt2 = Vector3.TransformCoordinate(corners2[j], ToWorldMatrix);
				if (localPt2.Z < lowestPt2)
				{
					lowestPt2 = localPt2.Z;
				}
				if (localPt2.Z > highestPt2)
				{
					highestPt2 = localPt2.Z;
				}
			}
			float diff = highestPt2 - lowestPt2;
			float up = highestPt - lowestPt2;
			float down = highestPt2 - lowestPt;
			// For example, contacts spanning Z 0–50 and this object at 10–30 give up 40 and down
			// 30, so verticalAvoidance becomes −(30+20) = −50.
			if (up < down)
			{
				Utils.ClampMin(ref up, 0f);
				verticalAvoidance = up + diff;
			}
			else
			{
				Utils.ClampMin(ref down, 0f);
				verticalAvoidance = 0f - (down + diff);
			}
		}

		/// <summary>
		/// Attached ships are destroyed with no attacker, so none of their deaths is credited to
		/// anyone.
		/// </summary>
		protected virtual void OnDestroyed()
		{
			foreach (BShip s in AttachedShips)
			{
				s.Destroy(null);
			}
		}

		/// <summary>
		/// Attached ships and ground units that have not landed are not removed from the grid.
		/// Auto-resolve battles skip the grid entirely.
		/// </summary>
		protected void RemoveFromGrid()
		{
			if (Battle.Current.AutoResolve)
			{
				return;
			}
			bool removeIt = true;
			if (this is BShip)
			{
				removeIt = !(this as BShip).Attached;
			}
			if (this is BGroundUnit)
			{
				removeIt = (this as BGroundUnit).Landed;
			}
			if (removeIt)
			{
				Battle.Current.MObjectGrid.RemoveObject(this, Pos3, Radius);
			}
		}
	}
}

/*
 * Runs one ship during a battle: it follows a BPath through its PathBee mover, checks every step
 * against the collision grid (Colgrid), holds a separate flight-level altitude, and plays scripted
 * special actions. UpdatePosition is the per-frame entry point. Attached ships either follow their
 * mothership or run their special action. Free ships advance the mover, handle a blocked step by
 * waiting, climbing aside or taking partial steps, and then update the special action, engine
 * sound, grid entry, altitude and engine flare. Each Begin method sets Action and builds a path,
 * and the matching Update method, reached through UpdateSpecialAction, advances that action and
 * ends it. Fighters cycle through runway, take-off, flight limited by fighterTimer, return,
 * approach and docking, all driven by their mothership's FighterHandler.
 */
using System;
using System.Collections.Generic;
using SlimDX;
using Armada2526.CoreTypes;
using System.Drawing;
using Armada2526.D3DGraphics;
using Armada2526.Battle.Graphix;
using Armada2526.Sound;
using Cydato;
using Armada2526.SlimDX;
using Armada2526.Battle.UI;
using Armada2526.CoreGame;

namespace Armada2526.Battle
{
    /// <summary>
    /// Adds path following, flight level and special-action state to MilitaryObject; both
    /// constructors end in the ShipType constructor, so every BShip gets its own BPath, mover and
    /// sequential ID.
    /// </summary>
    class BShip : MilitaryObject
    {
        /// <summary>
        /// Scripted behaviour that overrides normal formation flight; with None the ship follows
        /// its path and rolls to its group's up vector, any other value is advanced each frame by
        /// UpdateSpecialAction.
        /// </summary>
        public enum SpecialAction
        {
            None,
            Separating,
            Landing,
            OnRunway,
            TakingOff,
            LandingOnShip,
            ApproachingShip,
            ReturnToShip,
            BioAttack,
            AsteroidAttack,
            AsteroidExploding,
            SporeAttack,
            Retreat,
            Panic,
            FearRetreating
        }
        //---Fields---

        //Reference to the instance of Ship (from the campaign game) that created this battle object 
        private Ship _campaignShip;
        /// <summary>
        /// Taken from nextID; UpdateFlightLevel uses it as the last tie-breaker when two ships of
        /// equal radius conflict over altitude.
        /// </summary>
        private int ID;
        /// <summary>
        /// Shared by all BShip instances and incremented once per constructed ship, so the first
        /// ship gets 1, the next 2.
        /// </summary>
        private static int nextID = 1;
        private Group _group;
        private Formation.Slot _slot;
        int _line;
        /// <summary>
        /// Walks Path for this ship; UpdatePosition replaces it with a fresh PathBee when rejoining
        /// the path after vertical avoidance or a push.
        /// </summary>
        BPath.PathBee _mover;
        /// <summary>
        /// Written only through the Action property so that every real change restarts
        /// timeInCurrentAction.
        /// </summary>
        SpecialAction _action;

        /// <summary>
        /// Set by UpdatePosition from movement and to fixed values on the runway and when landing
        /// on a ship; the EngineFlareLength setter discards writes, so only this class changes it.
        /// </summary>
        private float _engineFlareLength;

        /// <summary>
        /// When true, the mover's Z is replaced by currentFlightLevelZ, so the ship keeps an
        /// altitude independent of the path's own heights.
        /// </summary>
        private bool _useFlightLevel;
        /// <summary>
        /// Altitude actually flown; UpdateFlightLevel moves it toward TargetFlightLevel by at most
        /// 15 units per call.
        /// </summary>
        float currentFlightLevelZ;
        /// <summary>
        /// Altitude being steered to; decreased in 300-unit steps when a ship ahead has priority
        /// and stepped back toward DefaultFlightLevel once timeToHoldFlightLevel runs out.
        /// </summary>
        float TargetFlightLevel;
        /// <summary>
        /// Z step applied by the latest UpdateFlightLevel call; UpdatePosition clears it at the
        /// start of every call.
        /// </summary>
        float lastFlightLevelAdjust;
        /// <summary>
        /// Seconds before TargetFlightLevel may drift back toward DefaultFlightLevel; set to 5
        /// after vertical avoidance, a push or a forced altitude change.
        /// </summary>
        float timeToHoldFlightLevel;
        /// <summary>
        /// Starts at 0 and is set to -200 when a fighter finishes taking off.
        /// </summary>
        float DefaultFlightLevel;

        /// <summary>
        /// Heading held while Separating; recorded at separation and again at take-off.
        /// </summary>
        Vector3 launchDir;
        /// <summary>
        /// Accumulated by UpdateSpecialAction and reset by the Action setter; UpdateSeparating
        /// compares it against 1.5 seconds.
        /// </summary>
        float timeInCurrentAction;
        /// <summary>
        /// Set by LandLandingPod; makes Explode show the lander particle effect instead of dealing
        /// splash damage.
        /// </summary>
        bool landed;
        /// <summary>
        /// Set when vertical avoidance finishes or after a push; the next normal update builds a
        /// new mover that joins the path after the nearest point.
        /// </summary>
        bool rejoinPath;

        /// <summary>
        /// Seconds a fighter has been out; reset on take-off and on docking, and compared by
        /// CheckFighters against the team's FighterFlyTime.
        /// </summary>
        public float fighterTimer;
        /// <summary>
        /// Whether the Bio Attack Spray weapon sets are firing; switched on below 1600 above the
        /// surface and off above 1800, so the 200-unit gap prevents flicker.
        /// </summary>
        bool sprayOn;
        /// <summary>
        /// Group left when a bio attack or panic began; ReturnToOldGroup uses it to rejoin.
        /// </summary>
        Group oldGroup;
        /// <summary>
        /// Null until CreateEngineSound runs; UpdateEngineNoise and RemoveSounds check for null.
        /// </summary>
        DynamicSoundSource engineSound;
        /// <summary>
        /// Surface point where an asteroid or spore struck; UpdateAsteroidExploding centres its
        /// growing damage radius on it.
        /// </summary>
        Vector3 impactPoint;

        /// <summary>
        /// Number of UpdatePosition calls still to skip; set to 20 when the path's end position is
        /// blocked by the same objects that block the next step.
        /// </summary>
        int moveBlockedCounter;

        //---Constructors---

        public BShip(Ship s, int team, CapabilityList weaponUpgradeCapabilities)
            : this(s.Type, s.OwningPlayer, team, weaponUpgradeCapabilities)
        {
            // The chained constructor has already built the path, mover and capability flags; this
            // adds the campaign link and copies cargo and creating player.
            _campaignShip = s;
            Cargo = s.Cargo;
            CreatingPlayer = s.CreatingPlayer;
        }

        /// <summary>
        /// Sets up path following and derives per-ship flags from the ship type and the player's
        /// capabilities; reads Battle.Current, so a battle must already exist.
        /// </summary>
        public BShip(ShipType st, Player p, int team, CapabilityList weaponUpgradeCapabilities)
            : base(p, p, team, st, weaponUpgradeCapabilities)
        {

            ShipType = st;
            ID = nextID++;
            Path = new BPath();
            _mover = new BPath.PathBee(Path, this);
            // Ships start at three quarters of MaxSpeed; UpdateSeparating restores the same value,
            // while StartReturn uses full MaxSpeed.
            Mover.Speed = MaxSpeed * 0.75f;
            Action = SpecialAction.None;

            // _useFlightLevel starts false, so this assignment goes through the setter and copies
            // the current Pos3.Z into currentFlightLevelZ.
            UseFlightLevel = true;

            // The contamination ability is only granted to team 0 in a fight at a colony; in every
            // other case CanMakeContaminationAttack keeps its default of false.
            if (Battle.Current.FightAtColony && Team == 0)
            {
                if (ShipType.Capabilities.HasCapability(CapabilityType.ContaminationAttack))
                {
                    // Outside the campaign the attack is always allowed; in the campaign it needs
                    // at least one usable infection for this player against the colony, with false
                    // passed here and true in the spore branch.
                    if (!Game.IsCampaign)
                        CanMakeContaminationAttack = true;
                    else
                        CanMakeContaminationAttack = InfectionType.GetUsableInfections(p, Battle.Current.Colony, false).Count > 0;
                }
                else if (ShipType.Capabilities.HasCapability(CapabilityType.SporeAttack))
                {
                    if (!Game.IsCampaign)
                        CanMakeContaminationAttack = true;
                    else
                        CanMakeContaminationAttack = InfectionType.GetUsableInfections(p, Battle.Current.Colony, true).Count > 0;
                }
            }


            // Asteroids and spore carriers accept launch orders only and get an orange selection
            // colour; landing pods cannot be selected at all.
            if (Type.Has(CapabilityType.Asteroid) || Type.Has(CapabilityType.SporeAttack))
            {
                AllowedOrders = OrderMode.LaunchOnly;
                SelectionColor = Color.Orange;
            }
            else if (Type.Has(CapabilityType.LandingPod))
            {
                Selectable = false;
                IsLandingPod = true;
            }
            IsFighter = Type.Has(CapabilityType.Fighter);

            RandomJumpAvailable = Player.Capabilities.HasCapability(CapabilityType.RandomJump);

            // The random jump comes from the player's capabilities but is withdrawn from fighters,
            // landing pods, asteroids and spore carriers.
            if (RandomJumpAvailable)
                if (IsFighter || IsLandingPod || Type.Has(CapabilityType.Asteroid) || Type.Has(CapabilityType.SporeAttack))
                    RandomJumpAvailable = false;

        }




        //---Properties---
        public Ship CampaignShip
        {
            get { return _campaignShip; }
        }

        public ShipType ShipType { get; set; }


        public CargoItem Cargo { get; set; }
        public bool Unloaded { get; set; }

        public Group Group
        {
            get { return _group; }
            set { _group = value; }
        }

        public Formation.Slot Slot
        {
            get { return _slot; }
            set { _slot = value; }
        }


        public int Line
        {
            get { return _line; }
            set { _line = value; }
        }

        public BPath.PathBee Mover
        {
            get { return _mover; }
        }

        public BPath Path { get; private set; }

        public MilitaryObject MotherShip { get; set; }
        public bool Attached { get; set; }
        public MilitaryObject.AttachmentType AttachmentMode { get; set; }

        //used for cases where this ship is carrying a ground unit (b/c this ship is a transport, lander, or anything similar)
        public BGroundUnit CargoUnit { get; set; }



        /// <summary>
        /// Assigning a different value restarts timeInCurrentAction; assigning the current value
        /// leaves the timer running.
        /// </summary>
        public SpecialAction Action
        {
            get { return _action; }
            set
            {
                if (value != _action)
                {
                    _action = value;
                    timeInCurrentAction = 0f;
                }
            }
        }


        /// <summary>
        /// Progress value shared by several actions: the 0 to 1 fraction of runway, take-off,
        /// approach and landing-on-ship movement, and elapsed seconds during an asteroid explosion.
        /// </summary>
        public float ActionParam { get; set; }

        public override bool IsSpaceObject
        {
            get { return true; }
        }

        /// <summary>
        /// The setter ignores its value, so the flare is controlled only through
        /// _engineFlareLength.
        /// </summary>
        public override float EngineFlareLength
        {
            get{return _engineFlareLength;}
            set{ }
        }

        public bool CanMakeContaminationAttack { get; protected set; }
        public FighterHandler FHandler { get; set; }

        protected override bool CanFire
        {
            // Ships that are docked or moving along a fighter handler's path cannot fire.
            get { return !Attached && base.CanFire; }
        }

        public bool IsFighter { get; private set; }
        public bool IsLandingPod { get; private set; }

        /// <summary>
        /// Switching on snaps the held altitude to the current Z, so enabling it never causes a
        /// jump; while off, UpdatePosition keeps currentFlightLevelZ equal to the path Z.
        /// </summary>
        public bool UseFlightLevel
        {
            get { return _useFlightLevel; }
            set
            {
                if (value != _useFlightLevel)
                {
                    _useFlightLevel = value;
                    if (value)
                        currentFlightLevelZ = Pos3.Z;
                }
            }
        }

        public bool MoveBlocked { get { return moveBlockedCounter > 0; } }
        //---Methods---


        public void ClearPath()
        {
            // Resetting the mover as well makes it start from the first point of whatever path is
            // built next.
            Path.ClearPath();
            _mover.Reset();
        }


        /// <summary>
        /// Per-frame movement. Returns true when position or direction changed, and also when the
        /// ship became attached during this call; returns false early for attached, blocked or
        /// stasis-shielded ships.
        /// </summary>
        public bool UpdatePosition(float timeInterval)
        {

            // Cleared so that only an altitude step made during this call is recorded.
            lastFlightLevelAdjust = 0f;
            // Attached ships skip collision handling: docked ones are placed relative to the
            // mothership, the rest (runway, take-off, approach, landing on ship) are moved by
            // their special action.
            if (Attached)
            {
                if (AttachmentMode == AttachmentType.Docked)
                    UpdateAttachedPos();
                else
                    UpdateSpecialAction(timeInterval);
                UpdateEngineNoise();
                return false;
            }

            // While blocked the ship stays put and its flare drops to 0, counting down once per
            // call, so a value of 20 means 20 updates without moving.
            if (moveBlockedCounter > 0)
            {
                moveBlockedCounter--;
                _engineFlareLength = 0f;
                UpdateEngineNoise();
                return false;
            }

            // A stasis shield freezes the ship without touching engine noise or flare.
            if (StasisShieldOn)
                return false;


            Vector3 oldDir = Dir3;
            bool moved = true;
            Vector3 up;
            bool updateFlight = true;

            // verticalAvoidance holds the Z offset still to travel, and each call covers at most
            // 25 of it; for example 60 remaining gives steps of 25, 25 and 10, after which
            // rejoinPath is set.
            if (verticalAvoidance != 0f)
            {
                OldPos = Pos3;
                float newDeltaZ = verticalAvoidance;
                if (newDeltaZ < 0f)
                    Utils.ClampMin(ref newDeltaZ, -25f);
                else
                    Utils.ClampMax(ref newDeltaZ, 25f);

                Vector3 testPos = Pos3;
                testPos.Z += newDeltaZ;
                bool legalMove = Colgrid.CanMoveTo(this, testPos, Dir3);
                // If the current position is already illegal the ship overlaps something, so the
                // step is taken anyway to let it climb out.
                if (!legalMove)
                    legalMove = !Colgrid.CanMoveTo(this, Pos3, Dir3);
                if (legalMove)
                {
                    Pos3 = testPos;
                    verticalAvoidance -= newDeltaZ;
                    if (verticalAvoidance == 0f)
                        rejoinPath = true;
                }

                if (Group == null)
                    up = new Vector3(0f, 0f, -1f);
                else
                    up = this.Group.Formation.GetShipUpVector(this);
                RollToNewUp(up, timeInterval);

                // Path progress pauses while avoiding; the altitude reached becomes the held
                // flight level for 5 seconds so UpdateFlightLevel does not pull the ship straight
                // back.
                moved = false;
                updateFlight = false;
                currentFlightLevelZ = TargetFlightLevel = Pos3.Z;
                timeToHoldFlightLevel = 5f;
            }
            else
            {
                // After a push Pos3 no longer matches the mover, so the path is rejoined from the
                // nearest point.
                if (wasPushed)
                {
                    wasPushed = false;
                    rejoinPath = true;
                }

                if (rejoinPath)
                {

                    // A fresh PathBee joins after the nearest path point; once the path end has
                    // been reached, the current mover is kept.
                    if (!Mover.ReachedPathEnd)
                    {
                        _mover = new BPath.PathBee(Path, this);
                        Mover.JoinPathAfterNearest();
                    }
                    rejoinPath = false;
                }

                // When this is false the mover did not advance, and the ship only turns in place
                // in the else branch below.
                bool movedOk = Mover.UpdatePosition(timeInterval);


                if (movedOk)
                {
                    float deltaZ = 0f;
                    OldPos = Pos3;

                    Vector3 newPos = Mover.Pos;
                    // With flight level on, the path Z is replaced by the held altitude; otherwise
                    // the held altitude follows the path Z, so switching it on later starts from
                    // here.
                    if (UseFlightLevel)
                    {
                        deltaZ = lastFlightLevelAdjust;
                        newPos.Z = currentFlightLevelZ;
                    }
                    else
                        currentFlightLevelZ = newPos.Z;

                    // The grid check comes first; ResolveMoveConflict gets one chance to accept a
                    // step that would otherwise collide.
                    bool didMove = Colgrid.CanMoveTo(this, newPos, Mover.Dir);
                    if (!didMove)
                        didMove = ResolveMoveConflict(newPos, Mover.Dir, timeInterval);


                    if (didMove)
                    {
                        Pos3 = newPos;

                        // OldPos is shifted by the recorded altitude step, and the shifted value
                        // is what the grid move and the engine flare distance use below.
                        if (deltaZ != 0f)
                        {
                            Vector3 op = OldPos;
                            op.Z += deltaZ;
                            OldPos = op;
                        }

                        Dir3 = Mover.Dir;

                    }
                    else
                        if (!moveAsFarAsPossible)
                    {
                        // If the objects blocking this step also block the path's end position,
                        // the ship waits 20 updates instead of climbing; otherwise vertical
                        // avoidance starts.
                        if (TestFinalPositionBlocked(newPos, Mover.Dir))
                        {
                            moveBlockedCounter = 20;
                            updateFlight = false;
                        }
                        else
                            StartVerticalAvoidance(newPos, Mover.Dir);
                        // The mover is reverted in both cases so path progress is not lost while
                        // the ship waits or climbs.
                        Mover.RevertPos();
                    }
                    else
                    {
                        // In this mode the blocked step is replaced by a series of halved
                        // sub-steps that go as far as the grid allows.
                        Mover.RevertPos();
                        MoveAsFarAsPossible(timeInterval, 0);
                    }

                }
                else
                {
                    // Not advancing along the path: snap to the held altitude, then turn toward a
                    // target to face, else the path's final direction, else the stored resting
                    // heading.
                    if (UseFlightLevel)
                    {
                        Vector3 p = Pos3;
                        Pos3 = new Vector3(p.X, p.Y, currentFlightLevelZ);
                    }
                    OldPos = Pos3;
                    if (targetToFace != null)
                    {
                        Vector3 turnDir = targetToFace.Pos3 - Pos3;
                        turnDir.Normalize();
                        // The offset between the weapon direction and (0,1,0) is removed from the
                        // target direction; a weapon pointing along (0,1,0) has a zero offset, so
                        // the ship then faces the target directly.
                        Vector3 fireDir = WeaponSets[surroundSearchWeaponSet].Weapons[0].Dir;
                        fireDir.Normalize();
                        fireDir -= new Vector3(0f, 1f, 0f);
                        turnDir -= fireDir;
                        turnDir.Normalize();

                        //we don't want to turn as fast when turning to shoot, as
                        //we will usually have something more important to do
                        //related to pathing or calculating which target to go for
                        TurnToFace(turnDir, timeInterval / 2f);
                    }
                    else if (Path.NumPoints > 0)
                    {
                        // Storing the reached heading in FaceWhenNotFiring keeps it once the path
                        // has been cleared.
                        Vector3 pathDir = Path.FinalDirection;
                        TurnToFace(pathDir, timeInterval);
                        FaceWhenNotFiring = Dir3;
                    }
                    else
                    {
                        Vector3 faceDir = FaceWhenNotFiring;
                        faceDir.Normalize();
                        TurnToFace(faceDir, timeInterval);
                    }
                    moved = false;
                }

                // Only ships without a special action roll to the formation's up vector, or to
                // (0,0,-1) when they have no group; special actions handle their own roll.
                if (Action == SpecialAction.None)
                {
                    if (Group == null)
                        up = new Vector3(0f, 0f, -1f);
                    else
                        up = this.Group.Formation.GetShipUpVector(this);
                    RollToNewUp(up, timeInterval);
                }

                UpdateSpecialAction(timeInterval);

            }

            UpdateEngineNoise();


            if (Attached)	//we may have been in the act of taking off, which would mean we're dead now
                return true;

            // Either a position or a direction change counts, so turning in place also updates the
            // grid and the flare.
            bool nowMoved = (Pos3 != OldPos || Dir3 != oldDir);


            if (nowMoved)
                Colgrid.MoveObject(this, OldPos, Pos3, Radius);

            // moved drives UpdateFlightLevel's look-ahead collision test, so it is cleared for
            // stationary ships and during special actions.
            if (!nowMoved || Action != SpecialAction.None)
                moved = false;

            //this call changes things but doesn't need to be to move it's just controlling the ship height
            if (updateFlight)
                UpdateFlightLevel(timeInterval, moved);




            //engine flare
            if (!nowMoved)
                _engineFlareLength = 0f;
            else
            {
                // A squared heading change above 2 gives only the base 0.3; otherwise distance
                // moved divided by 50 is added, so a 25-unit step targets 0.8.
                Vector3 rotateDiff = Dir3 - oldDir;
                float addToEngineFlare;
                if (rotateDiff.LengthSquared() > 2f)
                    addToEngineFlare = 0.3f;
                else
                {
                    float dist = (Pos3 - OldPos).Length();
                    dist /= 50f;
                    addToEngineFlare = 0.3f + dist;
                }


                // Exponential smoothing that weights the old flare 10 to 1; from 0 toward a target
                // of 0.8, one update gives 0.8 / 11, about 0.073.
                _engineFlareLength = (_engineFlareLength * 10f + addToEngineFlare) / 11f;

            }


            return nowMoved;

        }

        /// <summary>
        /// Separates each attached landing pod toward landingGroup and marks this ship Unloaded if
        /// any left; ships no longer Attached are removed from AttachedShips only after the loop,
        /// so the list is not changed while it is being enumerated.
        /// </summary>
        public void LaunchLandingPods(int landingGroup)
        {
            foreach (BShip bs in AttachedShips)
            {
                if (bs.Type.Capabilities.HasCapability(CapabilityType.LandingPod))
                {
                    bs.Separate(landingGroup);
                    Unloaded = true;
                }
            }
            AttachedShips.RemoveAll(x => !x.Attached);
        }

        /// <summary>
        /// Sound chosen by the fighter flag, then by radius: over 250 large, over 150 medium,
        /// otherwise small; it starts silent and still until UpdateEngineNoise sets it from the
        /// flare.
        /// </summary>
        public void CreateEngineSound()
        {
            if (IsFighter)
                engineSound = DynamicSoundSource.Create("FighterEngine", Pos3, true);
            else if (Radius > 250f)
                engineSound = DynamicSoundSource.Create("LargeShipEngine", Pos3, true);
            else if (Radius > 150f)
                engineSound = DynamicSoundSource.Create("MediumShipEngine", Pos3, true);
            else
                engineSound = DynamicSoundSource.Create("SmallShipEngine", Pos3, true);
            engineSound.Volume = 0f;
            engineSound.Velocity = Vector3.Zero;
        }

        /// <summary>
        /// Docks a to this ship and places it at once, so it is correctly positioned before its own
        /// next update.
        /// </summary>
        public void Attach(BShip a)
        {
            a.MotherShip = this;
            a.Attached = true;
            a.AttachmentMode = AttachmentType.Docked;
            AttachedShips.Add(a);
            a.UpdateAttachedPos();

        }

        

        /// <summary>
        /// Attached ships are re-placed after the base call, because their position is derived from
        /// this ship's new position and world matrix.
        /// </summary>
        public override void SetInitialPosAndDir(Vector3 pos, Vector3 dir)
        {
            base.SetInitialPosAndDir(pos, dir);
            foreach (BShip a in AttachedShips)
            {
                a.UpdateAttachedPos();
            }
        }

        /// <summary>
        /// Marks this ship, its carried ground unit and, recursively, every attached ship as
        /// retreating, and stops every weapon set.
        /// </summary>
        public void DoRetreat()
        {
            Retreating = true;
            if (CargoUnit != null)
                CargoUnit.Retreating = true;
            foreach (WeaponSet ws in WeaponSets)
                ws.StopFiring();
            foreach (BShip bs in AttachedShips)
                bs.DoRetreat();

        }

        public override void RemoveSounds()
        {
            if (engineSound != null)
                DynamicSoundSource.Remove(engineSound);
            base.RemoveSounds();
        }

        /// <summary>
        /// Ships without a group have no preferred targets and return null; otherwise the group's
        /// list is used.
        /// </summary>
        public override List<MilitaryObject> GetPreferredTargets()
        {
            if (Group == null)
                return null;
            else
                return Group.GetPreferredTargets(null);
        }

        //---Methods for special actions---
        public void BeginBioAttack()
        {
            // A bio attack leaves the group and flies a three-point pass across the planet centre
            // from the side the ship is on to the opposite side, then back to the start;
            // UpdateBioAttack repeats it while contamination is still possible.
            Action = SpecialAction.BioAttack;
            ActionParam = 0f;

            Vector3 groupOffset = Vector3.Zero;
            if (Group != null)
            {
                //shift around special actions so ships at the edges don't go too far off and shift back
                groupOffset = Pos3 - Group.Formation.Center;
                groupOffset.Z = 0f;

                // Clamped to plus or minus 1000 on X and Y so edge ships stay near the pass; Z was
                // zeroed, so every ship uses the fixed heights below.
                if (groupOffset.X < -1000f) groupOffset.X = -1000f;
                if (groupOffset.X > 1000f) groupOffset.X = 1000f;
                if (groupOffset.Y < -1000f) groupOffset.Y = -1000f;
                if (groupOffset.Y > 1000f) groupOffset.Y = 1000f;
            }



            oldGroup = Group;
            if (Group != null)
                Group.RemoveShip(this);
            ClearPath();


            Vector3 centerPoint = PlanetRenderer.Origin;
            Vector3 pos1;
            Vector3 pos2;
            Vector3 pos3;
            // Ships at larger Y than the centre start 16000 toward larger Y and end 16000 toward
            // smaller Y, and the reverse otherwise; the pass runs at Z -500 at the ends and Z 300
            // over the centre.
            if (Pos3.Y > centerPoint.Y)
            {
                pos1 = new Vector3(centerPoint.X, centerPoint.Y + 16000f, -500f) + groupOffset;
                pos2 = new Vector3(centerPoint.X, centerPoint.Y, 300f) + groupOffset;
                pos3 = new Vector3(centerPoint.X, centerPoint.Y - 16000f, -500f) + groupOffset;
            }
            else
            {
                pos1 = new Vector3(centerPoint.X, centerPoint.Y - 16000f, -500f) + groupOffset;
                pos2 = new Vector3(centerPoint.X, centerPoint.Y, 300f) + groupOffset;
                pos3 = new Vector3(centerPoint.X, centerPoint.Y + 16000f, -500f) + groupOffset;

            }

            // 250000 is 500 squared, the same distance as the nudge applied below.
            if ((pos1 - Pos3).LengthSquared() < 250000f)    //if this ship is too close, move in its facing direction a bit, until
            // it moves into free space
            {
                Vector3 add = Dir3;
                add.Normalize();
                pos1 += add * 500f;
            }

            Path.AddSplinePoint(pos1, 0f, MaxSpeed);
            Path.AddSplinePoint(pos2, 0f, MaxSpeed);
            Path.AddSplinePoint(pos3, 0f, MaxSpeed);
            // The final point is the current position with speed 0, so the pass ends where it
            // began.
            Path.AddSplinePoint(Pos3, 0f, 0f);

            Path.FinalDirection = this.Dir3;
            Path.InitializeNodes(Pos3, Dir3);
            Mover.Reset();


            sprayOn = false;
            // Flight level is off so the path's own Z values control the dive.
            UseFlightLevel = false;

        }

        public void BeginAsteroidAttack()
        {
            // Aims at the nearest defence cluster that is not orbital and still has items,
            // comparing squared distances.
            if (Group != null)
            {
                Group.RemoveShip(this);
                Group = null;
            }
            Vector3 target = Vector3.Zero;
            float dist = float.MaxValue;
            foreach (DefenceCluster dc in Battle.Current.Clusters)
            {
                if (dc.DeploymentLocation != DefenceType.DeploymentLocation.Orbital && dc.Items.Count > 0)
                {
                    float d = (Pos3 - dc.Center).LengthSquared();
                    if (d < dist)
                    {
                        dist = d;
                        target = dc.Center;
                    }
                }
            }
            // No suitable cluster: aim at the nearest planet point, passed through
            // ConstrainToMinLatitude with 75 degrees converted to radians.
            if (dist == float.MaxValue)
            {
                target = PlanetRenderer.GetNearestPoint(Pos3);
                target = PlanetRenderer.ConstrainToMinLatitude(target, 75f * (float)Math.PI / 180f);
            }
            // Turns on a circle of radius 1000 and then flies straight; UpdateAsteroidAttack
            // detonates the asteroid once it is near the surface.
            SetPathTurnAndFlyToTarget(target, 1000f);

            Action = SpecialAction.AsteroidAttack;
            // Unselectable, so the player cannot redirect it.
            Selectable = false;
            UseFlightLevel = false;
        }

        public void BeginSporeAttack()
        {
            if (Group != null)
            {
                Group.RemoveShip(this);
                Group = null;
            }
            // Same target rule as the asteroid fallback; UpdateSporeAttack releases the spores
            // near the surface.
            Vector3 target = PlanetRenderer.GetNearestPoint(Pos3);
            target = PlanetRenderer.ConstrainToMinLatitude(target, 75f * (float)Math.PI / 180f);
            SetPathTurnAndFlyToTarget(target, 1000f);

            Action = SpecialAction.SporeAttack;
            Selectable = false;
            UseFlightLevel = false;
        }

        public void BeginRetreat(RetreatPortal rp)
        {
            if (Group != null)
            {
                Group.RemoveShip(this);
                Group = null;
            }
            if (Selected)
                MainBattlePanel.Current.UnSelect(this);
            Selectable = false;

            
            // A single spline to the portal; UpdateRetreat completes the retreat once the mover
            // reaches the end.
            Vector3 pos1 = rp.Pos;
            ClearPath();

            Path.AddSplinePoint(pos1, 0f, MaxSpeed);
            // The final direction is the straight heading from the current position to the portal.
            Path.FinalDirection = pos1 - Pos3;

            Path.InitializeNodes(Pos3, Dir3);

            Action = SpecialAction.Retreat;
            Selectable = false;
            UseFlightLevel = false;

        }

        public void BeginPanic()
        {
            // Fighters panic by returning to a carrier and other ships flee; either way the ship
            // is deselected first.
            CurrentPsiState = PsiState.Panicking;
            if (Selected)
                Battle.Current.MainBattlePanel.UnSelect(this);

            if (IsFighter)
            {
                // A carrier counts as full when its attached ships exceed its FighterCarrier
                // level; a fighter with no usable carrier is destroyed.
                if (MotherShip == null || MotherShip.Retreating || MotherShip.Retreated ||
                    MotherShip.AttachedShips.Count > MotherShip.Type.Level(CapabilityType.FighterCarrier))
                {
                    FindNewMotherShip();
                    if (MotherShip == null)
                    {
                        if (Selected)
                            MainBattlePanel.Current.UnSelect(this);
                        Destroy(null);
                        return;
                    }
                }
                StartReturn();
            }
            else
            {
                // Leaves its group, remembered in oldGroup so UpdatePanic can rejoin it, and stops
                // taking orders.
                Action = SpecialAction.Panic;
                oldGroup = Group;
                if (Group != null)
                    Group.RemoveShip(this);
                Selectable = false;
                ClearPath();

                // The flee vector sums, over nearby BShips returned for this team, the away
                // direction scaled by radius over distance; for example a 200-radius ship 1000
                // away contributes 0.2.
                List<MilitaryObject> nearObjects = Colgrid.GetItemsInSquares(Pos3, 5000f, Team);

                Vector3 runDir = Vector3.Zero;
                foreach (MilitaryObject mo in nearObjects)
                {
                    if (mo is BShip)
                    {
                        Vector3 diff = Pos3 - mo.Pos3;
                        float dist = diff.Length();
                        diff *= 1f / (dist * dist);
                        diff *= mo.Radius;
                        runDir += diff;
                    }
                }
                // Horizontal only; if nothing pushes the ship, it flees along the team's HomeDir.
                runDir.Z = 0f;
                if (runDir != Vector3.Zero)
                    runDir.Normalize();
                else
                    runDir = Battle.Current.Teams[Team].HomeDir;

                // Target 5000 along the flee direction and 500 lower in Z, reached with a half
                // loop when it lies behind the ship.
                Vector3 pos1 = Pos3 + runDir * 5000f;
                pos1.Z -= 500f;
                TurnAndMoveToHalfLoop(pos1, 500f, 0f);

            }

        }
        public void BeginFearRetreat()
        {
            // Opens the team's retreat portals if none exist, flies to a point near the nearest
            // portal and queues the ship there.
            CurrentPsiState = PsiState.FearRetreating;
            if (Selected)
                Battle.Current.MainBattlePanel.UnSelect(this);

            Action = SpecialAction.FearRetreating;
            if (Group != null)
                Group.RemoveShip(this);
            Selectable = false;
            ClearPath();

            BattleTeam team = Battle.Current.Teams[Team];
            if (team.RetreatPortals == null)
                team.OpenRetreatPortals();
            RetreatPortal nearest = AIUtils.FindBestMin(team.RetreatPortals.Portals, x => (x.Pos - Pos3).LengthSquared());

            Vector3 runDir = Pos3 - nearest.Pos;
            runDir.Normalize();

            // 2500 from the portal on the line toward the ship's side, at Z 0.
            Vector3 pos1 = nearest.Pos + runDir * 2500f;
            pos1.Z = 0f;
            TurnAndMoveToHalfLoop(pos1, 500f, 0f);

            //join the retreat portal
            nearest.QueuedShips.Add(this);
        }

        public override void Surrender()
        {
            // After the base surrender the ship leaves its group, the selection and the team;
            // ground units carried by attached ships are also removed from the team and marked
            // surrendered.
            base.Surrender();
            if (Group != null)
                Group.RemoveShip(this);
            if (Selected)
                Battle.Current.MainBattlePanel.UnSelect(this);
            Battle.Current.Teams[Team].RemoveShip(this);

            foreach (BShip bs in AttachedShips)
            {
                if (bs.CargoUnit != null)
                {
                    Battle.Current.Teams[Team].RemoveGroundUnit(bs.CargoUnit);
                    bs.CargoUnit.CurrentPsiState = PsiState.Surrendered;
                }
            }

            ClearPath();
        }

        protected override Cydato.TextureElement PickExplosion()
        {
            return Battle.PickExplosion("ship");
        }


        protected override void OnDestroyed()
        {
            // A carried ground unit dies with its transport.
            base.OnDestroyed();

            if (CargoUnit != null)
                CargoUnit.Destroy(null);
        }


        protected override void Explode()
        {
            // Hidden ships, such as a spore carrier after release or an asteroid after impact,
            // neither play sound nor deal splash damage.
            if (Hidden)
            {
                return;
            }

            // Explosion sound by radius: over 250 large, over 100 small, otherwise tiny.
            if (Radius > 250f)
                SoundSet.Play("LargeShipExplosion", Pos3, 1f);
            else if (Radius > 100f)
                SoundSet.Play("SmallShipExplosion", Pos3, 1f);
            else
                SoundSet.Play("TinyShipExplosion", Pos3, 1f);


            // A landed pod shows a lander effect pointing away from the planet origin and deals no
            // splash damage.
            if (landed)
            {
                Vector3 dir = Pos3 - PlanetRenderer.Origin;
                ParticleSystem ps = ParticleSystemManager.CreateSystem("LanderExplosion", Pos3, dir);
                ParticleSystemManager.Add(ps);
            }
            else
            {
                DoExplosionSplashDamage();
                base.Explode();
            }
        }

        /// <summary>
        /// Damage is energyInShield times 0.3 and is measured on the gap between hulls: full within
        /// twice AverageRadius, inverse-square beyond it, none past four times. Example:
        /// AverageRadius 100 and gap 300 give 0.3 × 200² / 300², about 0.133 of energyInShield.
        /// </summary>
        void DoExplosionSplashDamage()
        {
            float outerRadius = AverageRadius * 4f;
            float innerRadius = AverageRadius * 2f;
            List<MilitaryObject> nearest = Colgrid.GetItemsInSquares(Pos3, outerRadius, -1);
            foreach (MilitaryObject mo in nearest)
            {
                if (mo != this && !mo.Dead && !mo.Dying)
                {
                    float distance = (mo.Pos3 - Pos3).Length();

                    distance -= AverageRadius + mo.AverageRadius;

                    if (distance < outerRadius)
                    {
                        float dam = energyInShield * 0.3f;
                        if (distance > innerRadius)
                            dam *= innerRadius * innerRadius / (distance * distance);
                        mo.ResolveAttack(dam, null, null);
                    }
                }
            }
        }
        protected override bool CanTurnToShoot()
        {
            // Only free ships without a special action that did not move this update (Pos3 equals
            // OldPos) may turn toward a target.
            if (Attached || Action != SpecialAction.None)
                return false;
            return Pos3 == OldPos;
        }

        protected override void PerSecondUpdate(float time)
        {
            base.PerSecondUpdate(time);
            CheckFighters(time);

            // A random jump is tried when energyInShield exceeds three times Defense, the ship has
            // no special action, and no stasis shield, vertical avoidance, push or retreat blocks
            // it; it is used up only when a jump succeeds.
            if (RandomJumpAvailable && energyInShield > 0f && Action == SpecialAction.None)
            {
                float unshieldedFactor = energyInShield / Defense;
                
                if (unshieldedFactor > 3f)
                {
                    bool jumpBlockedByShield = StasisShieldAvailable;
                    if (verticalAvoidance != 0f || wasPushed || Retreating)
                        jumpBlockedByShield = true;
                    if (Group != null)
                        if (Group.IsRetreating)
                            jumpBlockedByShield = true;
                    if (!jumpBlockedByShield)
                    {
                        bool jumpSucceeded = DoRandomJump();
                        if(jumpSucceeded)
                            RandomJumpAvailable = false;
                    }
                }
            }
        }
        
        
        
        /// <summary>
        /// Up to five tries at a random point within plus or minus 13000 in X and Y, at Z -1000;
        /// the grid entry is moved by hand and verticalAvoidance set to 1000, so normal avoidance
        /// brings the ship to Z 0 in 40 steps of 25.
        /// </summary>
        bool DoRandomJump()
        {
            for (int tryCount = 0; tryCount < 5; tryCount++)
            {
                double offsetX = Battle.Current.GetRandomDouble() * 13000.0 * 2.0 - 13000.0;
                double offsetY = Battle.Current.GetRandomDouble() * 13000.0 * 2.0 - 13000.0;

                Vector3 trial = new Vector3((float)(Pos3.X + offsetX), (float)(Pos3.Y + offsetY), -1000f);

                if (Battle.Current.MObjectGrid.CanMoveTo(this, trial, Dir3))
                {
                    Battle.Current.MObjectGrid.RemoveObject(this, Pos3, Radius);
                    OldPos = trial;
                    Pos3 = trial;
                    Battle.Current.MObjectGrid.AddObject(this, trial, Radius);
                    verticalAvoidance = -trial.Z;
                    currentFlightLevelZ = trial.Z;
                    return true;
                }
            }
            return false;
        }
        
        
        
        protected override void OnPushed()
        {
            // Holds the altitude the push left the ship at for 5 seconds.
            currentFlightLevelZ = TargetFlightLevel = Pos3.Z;
            timeToHoldFlightLevel = 5f;
        }

        protected override bool FighterLaunchBlocked()
        {
            // Launches are blocked while the group or the ship itself is retreating.
            if (Group != null)
                if (Group.IsRetreating)
                    return true;

            if (Action == SpecialAction.Retreat)
                return true;

            return false;
        }


        //---Private methods---

        void UpdateAttachedPos()
        {

            // Only docked ships are placed here; dynamically attached fighters are moved by their
            // handler's path instead.
            if (AttachmentMode != AttachmentType.Docked)
                return;

            Vector3 dir = new Vector3(1f, 0f, 0f);

            Vector3 v = new Vector3(0f, 0f, 100f);
            // The ToWorldShip matrix for offset (0,0,100) and the mothership's up, combined with
            // the mothership's world matrix, maps the origin to the docked position.
            Matrix toWorld = BattleObject.ToWorldShip(v, dir, MotherShip.UpDir3);
            toWorld *= MotherShip.ToWorldMatrix;
            Vector3 np = new Vector3(0f, 0f, 0f);
            np = Vector3.TransformCoordinate(np, toWorld);

            OldPos = Pos3;
            oldDir = Dir3;
            Pos3 = np;
            Dir3 = MotherShip.Dir3;
            // oldSpeed is copied from a BShip carrier, and Separate later uses it for the first
            // push away.
            if (MotherShip is BShip)
                oldSpeed = (MotherShip as BShip).oldSpeed;
            else
                oldSpeed = 0f;

        }

        /// <summary>
        /// The first spline point pulls away along the travel direction by twice oldSpeed and
        /// outward from the carrier by MaxSpeed; the second is the nearest planet point clamped to
        /// the playable area.
        /// </summary>
        void Separate(int landingGroup)
        {
            if (CargoUnit != null)
                CargoUnit.LandingGroup = landingGroup;

            Vector3 vFromCenter = Pos3 - MotherShip.Pos3;
            vFromCenter.Normalize();

            Vector3 travelDir = Dir3;
            travelDir.Normalize();
            Vector3 targetPos = Pos3 + travelDir * oldSpeed * 2f + vFromCenter * MaxSpeed;
            Path.AddSplinePoint(targetPos);

            Vector3 np = PlanetRenderer.GetNearestPoint(Pos3);
            np = PlanetRenderer.ConstrainToPlayableArea(np);
            Path.AddSplinePoint(np);

            // The pod stays in the carrier's AttachedShips here; LaunchLandingPods removes it once
            // Attached is false.
            Attached = false;
            MotherShip = null;
            Action = SpecialAction.Separating;
            launchDir = Dir3;
            FaceMoveDir = false;
            UseFlightLevel = false;

            // A docked pod is not in the collision grid, so it is added back as it leaves.
            Colgrid.AddObject(this, Pos3, Radius);

        }

        void UpdateSpecialAction(float time)
        {
            // Time is added before dispatch so handlers see the total time spent in the current
            // action; None falls through the switch and does nothing.
            timeInCurrentAction += time;
            switch (Action)
            {
                case SpecialAction.Separating:
                    UpdateSeparating();
                    break;
                case SpecialAction.Landing:
                    UpdateLanding(time);
                    break;
                case SpecialAction.OnRunway:
                    OnRunway(time);
                    break;
                case SpecialAction.TakingOff:
                    TakeOff(time);
                    break;
                case SpecialAction.ReturnToShip:
                    UpdateReturnToShip(time);
                    break;
                case SpecialAction.LandingOnShip:
                    UpdateLandingOnShip(time);
                    break;
                case SpecialAction.ApproachingShip:
                    UpdateApproachingShip(time);
                    break;
                case SpecialAction.BioAttack:
                    UpdateBioAttack(time);
                    break;
                case SpecialAction.AsteroidAttack:
                    UpdateAsteroidAttack(time);
                    break;
                case SpecialAction.AsteroidExploding:
                    UpdateAsteroidExploding(time);
                    break;
                case SpecialAction.SporeAttack:
                    UpdateSporeAttack(time);
                    break;
                case SpecialAction.Retreat:
                    UpdateRetreat();
                    break;
                case SpecialAction.Panic:
                    UpdatePanic();
                    break;
                case SpecialAction.FearRetreating:
                    UpdateFearRetreat();
                    break;
            }
        }

        void UpdateFearRetreat()
        {
            // Fear retreat only rolls the ship with the controller chosen by
            // TurnAndMoveToHalfLoop; the path itself is followed by UpdatePosition.
            RollToNewUp(RollControl(), 1f);
        }

        void UpdatePanic()
        {
            RollToNewUp(RollControl(), 1f);
            // Panic ends when the path end is reached or PsiEffectTime is 0; then the ship rejoins
            // a group and becomes selectable again.
            if (!Mover.ReachedPathEnd && PsiEffectTime != 0f)
                return;

            ReturnToOldGroup();
            Selectable = true;
            CurrentPsiState = PsiState.None;
            PsiEffectTime = 0f;

            Action = SpecialAction.None;
        }

        void UpdateRetreat()
        {
            // Keeps the ship level against world up (0,0,-1) while flying to the portal.
            UpDir3 = Helper.GetUpFromWorld(Dir3, new Vector3(0f, 0f, -1f));
            if (!Mover.ReachedPathEnd)
                return;

            if (Dead || Dying)
                return;


            //a bit clunky:
            DoRetreat();

            // The billboard is 0.9 of the larger of width and length, placed 0.7 ship lengths
            // behind the ship along its heading.
            TextureElement spec = Battle.ImageManager.GetTextureElement("Ship Retreat");

            float size = Math.Max(Width, Length);
            size *= 0.9f;

            Vector3 effectPos = Pos3;
            Vector3 nd = Dir3;
            nd.Normalize();
            effectPos -= nd * Length * 0.7f;
            BillboardExplosion be = new BillboardExplosion(effectPos, size, spec);

            Battle.Current.VERenderer.Add(be);


        }

        void UpdateSporeAttack(float time)
        {
            // Triggers within 1.2 times the radius of the surface; players with any BioAttack
            // level get the level-two particle system.
            float heightDiff = PlanetRenderer.Distance(Pos3);
            if (heightDiff < Radius * 1.2f)
            {
                impactPoint = PlanetRenderer.GetNearestPoint(Pos3);

                Vector3 dir = impactPoint - PlanetRenderer.Origin;

                ParticleSystem ps;
                if (Player.Capabilities.CapabilityLevel(CapabilityType.BioAttack) > 0)
                    ps = ParticleSystemManager.CreateSystem("SporeAttackLevel2", Pos3, dir);
                else
                    ps = ParticleSystemManager.CreateSystem("SporeAttackLevel1", Pos3, dir);

                ParticleSystemManager.Add(ps);

                SoundSet.Play("SporeExplosion", Pos3, 1f);
                // Hiding first makes Explode skip sound and splash damage; the carrier is then
                // registered as a contaminator.
                Hidden = true;
                Destroy(null);

                Battle.Current.Contaminators.Add(this);
            }

        }

        void UpdateAsteroidAttack(float time)
        {
            // Same trigger distance as the spore attack; the asteroid hides and switches to
            // AsteroidExploding instead of being destroyed at once.
            float heightDiff = PlanetRenderer.Distance(Pos3);
            if (heightDiff < Radius * 1.2f)
            {
                impactPoint = PlanetRenderer.GetNearestPoint(Pos3);

                Vector3 dir = impactPoint - PlanetRenderer.Origin;

                ParticleSystem ps = ParticleSystemManager.CreateSystem("asteroid explosion", impactPoint, dir);
                ParticleSystemManager.Add(ps);
                SoundSet.Play("AsteroidImpact", Pos3, 1f);
                Action = SpecialAction.AsteroidExploding;
                Hidden = true;
                ActionParam = 0f;
                Battle.Current.AsteroidStrikeCount++;
            }
        }

        void UpdateAsteroidExploding(float time)
        {
            // For one second the damage radius grows linearly to 7500, so 0.4 seconds gives 3000;
            // after that the asteroid is destroyed.
            ActionParam += time;
            if (ActionParam > 1f)
            {
                Destroy(null);
                return;
            }
            float currentRadius = ActionParam * 7500f / 1f;

            DoAsteroidDamage(currentRadius, impactPoint);
        }


        /// <summary>
        /// Objects within 1000 of the impact (squared distance below 10e5, which is 1,000,000) are
        /// deselected and destroyed; others inside the radius take 30 for ships and 90 for the rest
        /// on each call, so damage builds up frame by frame.
        /// </summary>
        void DoAsteroidDamage(float radius, Vector3 impactPoint)
        {
            List<MilitaryObject> hits = Battle.Current.MObjectGrid.GetItemsInSquares(impactPoint, radius, -1);
            foreach (MilitaryObject mo in hits)
            {
                if (mo != this)
                {
                    Vector3 diff = mo.Pos3 - impactPoint;
                    if (diff.LengthSquared() < 10e5f)	//1000-radius
                    {
                        if (mo.Selected)
                        {
                            if (mo is BShip)
                                MainBattlePanel.Current.UnSelect(mo as BShip);
                            else if (mo is BGroundUnit)
                                MainBattlePanel.Current.UnSelect(mo as BGroundUnit);
                        }

                        mo.Destroy(this);
                    }
                    else if (mo is BShip)
                    {
                        mo.ResolveAttack(30f, null, this);
                    }
                    else
                    {
                        mo.ResolveAttack(90f, null, this);	//30 percent damage on the surface
                    }
                }
            }
        }

        void UpdateBioAttack(float time)
        {
            // At the path end the pass is repeated while contamination is still possible;
            // otherwise the ship rejoins a group and the action ends.
            if (Mover.ReachedPathEnd)
            {
                if (CanMakeContaminationAttack)
                    BeginBioAttack();
                else
                {
                    ReturnToOldGroup();
                    Action = SpecialAction.None;
                }
            }

            //start or stop the spray if close enough
            float p1dist = (Pos3 - PlanetRenderer.Origin).Length() - PlanetRenderer.Radius;
            // Only the first weapon of each set is checked by name; turning the spray off
            // registers the contamination and clears CanMakeContaminationAttack, so the next path
            // end returns the ship to a group.
            if (p1dist < 1600f && !sprayOn)
            {
                foreach (WeaponSet ws in WeaponSets)
                {
                    if (ws.Weapons[0].Type.Name == "Bio Attack Spray")
                    {
                        ws.Target = this;
                        ws.FireAllWeaponsAtTarget();
                        sprayOn = true;
                    }
                }
            }
            else if (p1dist > 1800f && sprayOn)
            {
                foreach (WeaponSet ws in WeaponSets)
                    if (ws.Weapons[0].Type.Name == "Bio Attack Spray")
                        ws.StopFiring();
                sprayOn = false;

                Battle.Current.Contaminators.Add(this);
                CanMakeContaminationAttack = false;

            }
        }

        

        /// <summary>
        /// Rejoins oldGroup if it still has ships; otherwise a group whose RefObject is oldGroup;
        /// otherwise creates one tagged with oldGroup, so later ships from the same group can find
        /// it.
        /// </summary>
        void ReturnToOldGroup()
        {
            List<BShip> ships = new List<BShip>(1);
            ships.Add(this);
            if (oldGroup != null)
            {
                if (oldGroup.Ships.Count > 0)
                {
                    oldGroup.AddShips(ships);
                    return;
                }
                Group g = Battle.Current.Groups.Find(x => x.RefObject == (object)oldGroup);
                if (g != null)
                {
                    g.AddShips(ships);
                    return;
                }
            }
            Group newGroup = Battle.Current.CreateGroup(ships, Battle.Current.Teams[Team]);
            newGroup.RefObject = oldGroup;
        }

        void UpdateApproachingShip(float time)
        {


            // Over one unit of ActionParam the ship blends a straight coast with the handler's
            // approach position; leftover time past 1 goes on to LandingOnShip in the same frame,
            // for example 0.95 plus 0.25 passes on 0.2.
            ActionParam += time;
            if (ActionParam >= 1f)
            {
                time = ActionParam - 1f;
                ActionParam = 0f;
                Action = SpecialAction.LandingOnShip;
                UpdateLandingOnShip(time);
            }
            else
            {
                Vector3 curDir = Dir3;
                curDir.Normalize();

                Vector3 targetPos = FHandler.GetPosition(Action, ActionParam);
                Vector3 newPos = Pos3 + curDir * CurrentSpeed * time;
                // Lerp weight grows with ActionParam, so the handler's position takes over as the
                // approach ends.
                newPos = Vector3.Lerp(newPos, targetPos, ActionParam);

                OldPos = Pos3;
                oldDir = Dir3;
                Pos3 = newPos;
                // Dir3 is set to the raw displacement of this step, which is not normalized.
                Dir3 = Pos3 - OldPos;
            }
        }

        void UpdateLandingOnShip(float time)
        {
            // After one unit of ActionParam the fighter is docked and hidden at the mothership's
            // centre and fighterTimer is reset; the flare stays at 0.1 meanwhile.
            ActionParam += time;

            _engineFlareLength = 0.1f;

            if (ActionParam >= 1f)
            {
                Action = SpecialAction.None;
                AttachmentMode = AttachmentType.Docked;
                Pos3 = MotherShip.Pos3;

                Hidden = true;
                fighterTimer = 0f;
                _engineFlareLength = 0f;
            }
            else
            {
                Vector3 ep = Pos3;
                Pos3 = FHandler.GetPosition(Action, ActionParam);
                Dir3 = Pos3 - OldPos;
                OldPos = ep;
                oldDir = Dir3;
            }
        }

        void UpdateReturnToShip(float time)
        {
            // With no mothership the fighter looks for another; finding none ends the action,
            // otherwise the return path is rebuilt.
            if (MotherShip == null)
            {
                FindNewMotherShip();
                if (MotherShip == null)
                {
                    Action = SpecialAction.None;
                    return;
                }
                StartReturn();
                return;
            }

            Vector3 diff = MotherShip.Pos3 - Pos3;
            // Handlers are checked only within 5000 of the carrier (25,000,000 squared); the
            // nearest approach position within 500 (250000 squared) starts ApproachingShip.
            if (diff.LengthSquared() < 25000000f)
            {
                FighterHandler best = null;
                float bestD = float.MaxValue;
                foreach (FighterHandler fh in MotherShip.FighterHandlers)
                {
                    Vector3 v = fh.ApproachPos;
                    v = Vector3.TransformCoordinate(v, MotherShip.ToWorldMatrix);
                    float d = (v - Pos3).LengthSquared();
                    if (d < bestD)
                    {
                        bestD = d;
                        best = fh;
                    }
                }

                if (bestD < 250000f)
                {
                    Action = SpecialAction.ApproachingShip;
                    ActionParam = 0f;
                    FHandler = best;
                    // From here the fighter is attached dynamically, is listed in the carrier's
                    // AttachedShips and leaves the collision grid.
                    Attached = true;
                    AttachmentMode = AttachmentType.Dynamic;
                    MotherShip.AttachedShips.Add(this);
                    Battle.Current.MObjectGrid.RemoveObject(this, OldPos, Radius);
                    UseFlightLevel = false;
                    return;
                }

            }

            {
                bool needPoint = false;
                // NumPoints below 3 plus SegmentsCompleted means fewer than three points remain
                // ahead; a point is also added when the path end is within 2 × MaxSpeed.
                if (Path.NumPoints < 3 + Mover.SegmentsCompleted)
                    needPoint = true;
                else
                {
                    Vector3 p1 = Path.EndPoint - Pos3;
                    if (p1.LengthSquared() < 4f * MaxSpeed * MaxSpeed)
                        needPoint = true;
                }
                if (needPoint)
                    AddPointTowardsShip();
            }
        }

        void UpdateLanding(float time)
        {
            float heightDiff = PlanetRenderer.Distance(Pos3);
            // Above 1500 from the surface the pod only levels out; below that, factor (1500 -
            // height) / 1500 blends heading and up toward the surface, for example height 300
            // gives 0.8.
            if (heightDiff > 1500)
            {
                Vector3 up = Helper.GetUpFromWorld(Dir3, new Vector3(0f, 0f, -1f));
                RollToNewUp(up, time);
                return;
            }

            float factor = (1500f - heightDiff) / 1500f;
            Utils.ClampMax(ref factor, 1f);

            Vector3 toPlanetCenter = Pos3 - PlanetRenderer.Origin;
            Vector3 planetCenter = PlanetRenderer.Origin;
            planetCenter.Z -= PlanetRenderer.Radius;

            Vector3 planetCenterDir = planetCenter - Pos3;
            // The surface heading is the direction to the origin shifted by -Radius in Z,
            // projected with Helper.ProjectToPlane against toPlanetCenter.
            Vector3 surfaceTranDir = Helper.ProjectToPlane(planetCenterDir, toPlanetCenter);
            surfaceTranDir.Normalize();

            Vector3 objective = Dir3;
            objective.Normalize();

            Dir3 = objective * (1f - factor) + surfaceTranDir * factor;
            FaceMoveDir = false;

            Vector3 newUp = new Vector3(0f, 0f, -1f);
            Vector3 surfaceDir = toPlanetCenter;
            surfaceDir.Normalize();
            newUp = Vector3.Lerp(newUp, surfaceDir, factor);

            Vector3 upFromNewPositionAndDir = Helper.GetUpFromWorld(Dir3, newUp);
            RollToNewUp(upFromNewPositionAndDir, time);

            // A factor above 0.98 means less than 30 units above the surface.
            if (factor > 0.98f)
                LandLandingPod();
        }

        public void LandLandingPod()
        {
            // Requires a CargoUnit; the unit is placed at the nearest planet point, added to a
            // ground group and landed for its team.
            BGroundUnit newCargo = CargoUnit;

            newCargo.Landed = true;
            newCargo.Hidden = newCargo.ShouldBeHidden();

            Vector3 newCargoNP = PlanetRenderer.GetNearestPoint(Pos3);
            newCargo.PositionOnPlanet(newCargoNP);

            GroundGroup.AddLandedUnitToGroup(newCargo);

            Battle.Current.Teams[newCargo.Team].LandGroundUnit(newCargo);

            CargoUnit = null;

            // landed is set before Destroy, and Explode checks it.
            landed = true;
            Destroy(null);
        }
        void UpdateSeparating()
        {
            // For 1.5 seconds the pod keeps its launch heading; then it starts Landing and turns
            // with its movement again.
            if (timeInCurrentAction > 1.5f)
            {
                Action = SpecialAction.Landing;
                FaceMoveDir = true;
                Mover.Speed = MaxSpeed * 0.75f;
            }
            else
            {
                Dir3 = launchDir;
                oldDir = Dir3;
            }
        }

        void TakeOff(float time)
        {
            ActionParam += time;
            // At ActionParam 1 the fighter detaches, moves forward for this frame at CurrentSpeed
            // and re-enters the collision grid.
            if (ActionParam >= 1f)
            {
                Attached = false;
                MotherShip.AttachedShips.Remove(this);
                FHandler.ShipTakingOff = null;
                Action = SpecialAction.None;
                fighterTimer = 0f;
                launchDir = Dir3;
                Vector3 ep = Pos3;
                Vector3 nd = Dir3;
                nd.Normalize();
                Pos3 += nd * CurrentSpeed * time;
                OldPos = ep;
                Colgrid.AddObject(this, Pos3, Radius);
                ClearPath();
                // A straight path 250 and then 1500 ahead, flown at flight level -200.
                Vector3 v = Pos3 + nd * 250f;
                Path.AddLinePoint(v, MaxSpeed);
                v = Pos3 + nd * 1500f;
                Path.AddLinePoint(v, 0f, MaxSpeed);
                Path.FinalDirection = nd;
                Path.InitializeNodes(Pos3, Dir3);

                TargetFlightLevel = -200f;
                currentFlightLevelZ = Pos3.Z;
                DefaultFlightLevel = -200f;
                UseFlightLevel = true;

                List<BShip> ships = new List<BShip>(1);
                ships.Add(this);
                Group g = null;
                // Launched fighters gather in a group whose RefObject is the mothership, so
                // fighters from one carrier share a group.
                foreach (Group gp in Battle.Current.Groups)
                {
                    if (gp.RefObject == MotherShip)
                    {
                        g = gp;
                        break;
                    }
                }

                if (g == null)
                {
                    // The first fighter creates an AI-controlled, line-abreast, loosely spaced
                    // attack group and sends it 2500 further away from the carrier, with Z capped
                    // at 200.
                    g = Battle.Current.CreateGroup(ships, Battle.Current.Teams[Team]);
                    g.AutoBehavior = Group.Behavior.AttackGroup;
                    g.AiControl = true;
                    g.RefObject = MotherShip;
                    g.SetNewFormation(new FormationLineAbreast());
                    g.Formation.Spacing = Formation.FormationSpacing.Loose;
                    Vector3 pos2 = Pos3 - MotherShip.Pos3;
                    pos2.Normalize();
                    pos2 = Pos3 + pos2 * 2500f;
                    if (pos2.Z > 200f)
                        pos2.Z = 200f;
                    g.Formation.MoveTo(pos2, false);

                }
                else
                {
                    g.AddShips(ships);
                    // Later fighters join the group and add a formation line while MaxLinesAllowed
                    // permits.
                    if (g.Formation.NumLines < g.Formation.MaxLinesAllowed)
                        g.Formation.NumLines++;
                }
                
                Selectable = true;
                AllowedOrders = OrderMode.Any;
            }
            else
            {
                Vector3 ep = Pos3;
                Pos3 = FHandler.GetPosition(Action, ActionParam);
                Dir3 = Pos3 - OldPos;
                OldPos = ep;
                oldDir = Dir3;
            }
        }

        void OnRunway(float time)
        {
            // The flare is fixed at 1 on the runway; leftover time past 1 passes to TakeOff in the
            // same frame.
            ActionParam += time;
            _engineFlareLength = 1f;
            if (ActionParam >= 1f)
            {
                time = ActionParam - 1f;
                ActionParam = 0f;
                Action = SpecialAction.TakingOff;

                TakeOff(time);
            }
            else
            {
                Vector3 ep = Pos3;
                Pos3 = FHandler.GetPosition(Action, ActionParam);
                Dir3 = Pos3 - OldPos;
                OldPos = ep;
                oldDir = Dir3;
            }
        }


        /// <summary>
        /// Five attempts (levels 0 to 4) advancing 1/2, 1/4, 1/8, 1/16 and 1/32 of timeInterval;
        /// blocked sub-steps are reverted, so the ship covers at most 31/32 of the full step.
        /// </summary>
        void MoveAsFarAsPossible(float timeInterval, int level)
        {
            Mover.UpdatePosition(timeInterval / 2f);
            if (!Colgrid.CanMoveTo(this, Mover.Pos, Mover.Dir))
                Mover.RevertPos();
            else
            {
                Pos3 = Mover.Pos;
                Dir3 = Mover.Dir;
            }
            if (level < 4)
                MoveAsFarAsPossible(timeInterval / 2f, level + 1);
        }

        /// <summary>
        /// Builds a turn circle of radius turnRadius whose centre is 90 degrees from the heading
        /// about the axis Dir3 × (target - Pos3), then a straight line to the target.
        /// </summary>
        void SetPathTurnAndFlyToTarget(Vector3 targetPoint, float turnRadius)
        {
            ClearPath();
            Vector3 diff = targetPoint - Pos3;
            Vector3 turnAxis = Vector3.Cross(Dir3, diff);
            turnAxis.Normalize();

            Vector3 nd = Dir3;
            nd.Normalize();

            Vector3 rotd = nd;
            rotd = Vector3.TransformCoordinate(nd, Matrix.RotationAxis(turnAxis, (float)Math.PI / 2f));

            Vector3 turnCenter = Pos3 + rotd * turnRadius;
            Vector3 dir = turnCenter - targetPoint;
            float dist = dir.Length();
            // Asin is NaN when the target lies inside the circle (radius above distance), and then
            // the spiral is skipped; radius 1000 and distance 2000 give 30 degrees.
            double enterTangentToTurnCircleAngle = Math.Asin(turnRadius / dist);
            if (!double.IsNaN(enterTangentToTurnCircleAngle))
            {

                dir.Normalize();
                Vector3 rotd3 = Vector3.TransformCoordinate(dir, Matrix.RotationAxis(turnAxis, (float)enterTangentToTurnCircleAngle));

                double distFromTurnCenter = Math.Sqrt(turnRadius * turnRadius + dist * dist);
                Vector3 spiralEnd = targetPoint + rotd3 * (float)distFromTurnCenter;
                bool clockwise = (enterTangentToTurnCircleAngle < 0.0);


                Path.AddSpiralPoint(spiralEnd, turnAxis, turnCenter, clockwise, 0f, MaxSpeed);
            }
            Path.AddLinePoint(targetPoint, 0f, MaxSpeed);
            Path.FinalDirection = targetPoint - Pos3;
            Path.InitializeNodes(Pos3, Dir3);

            Mover.Reset();
        }

        /// <summary>
        /// A target behind the ship (negative dot product) gets a half loop: a spiral about a pivot
        /// pivotZDelta along -Z to 2 × pivotZDelta, then 200 against the old heading, before the
        /// final spline at finalSpeed.
        /// </summary>
        public void TurnAndMoveToHalfLoop(Vector3 target, float pivotZDelta, float finalSpeed)
        {
            ClearPath();

            startUp = UpDir3;


            Vector3 diff = target - Pos3;
            Vector3 d2 = Dir3;
            float dot = Vector3.Dot(diff, d2);
            if (dot < 0f)
            {
                Vector3 up = new Vector3(0f, 0f, -1f);
                Vector3 piv = Pos3 + up * pivotZDelta;
                Vector3 turnEnd = Pos3 + up * 2f * pivotZDelta;
                Vector3 turnAxis = Vector3.Cross(Dir3, up);
                bool clockwise = false;
                Path.AddSpiralPoint(turnEnd, turnAxis, piv, clockwise, 0f, MaxSpeed);
                Vector3 final = turnEnd - d2 * 200f;
                Path.AddLinePoint(final);
                RollControl = new RollController(this.SetHalfLoopOrientaion);
                // Flight level resumes once the mover reaches segment 1, after the loop.
                Mover.ResumeUseFlightLevelSegement = 1;

                //a little temp stuff because the check doesn't work right this point since
                //the ship adjusts to all the various levels we're trying to set
                UseFlightLevel = false;

                Vector3 up3 = Vector3.Cross(turnEnd - Pos3, Dir3);
                up3.Normalize();
                flightUp = up3;
            }
            else
            {
                RollControl = new RollController(this.SetNormalOrientation);
            }
            Path.AddSplinePoint(target, 0f, finalSpeed);

        }

        /// <summary>
        /// Blends the up target from startUp to flightUp over the first half of ParametricPosition
        /// and from flightUp to (0,0,-1) over the second; at 0.25 it is half startUp and half
        /// flightUp.
        /// </summary>
        Vector3 SetHalfLoopOrientaion()
        {
            Vector3 target = new Vector3(0f, 0f, -1f);
            if (Mover.ParametricPosition < 1f)
            {
                float factor = Mover.ParametricPosition;
                if (factor <= 0.5f)
                    target = startUp * (1f - 2f * factor) + flightUp * 2f * factor;
                else
                {
                    factor = (factor - 0.5f) * 2f;
                    target = flightUp * (1f - factor) + target * factor;
                }
            }
            return Helper.GetUpFromWorld(Dir3, target);
        }

        /// <summary>
        /// Plain level flight: up is derived from world up (0,0,-1) and the current heading.
        /// </summary>
        Vector3 SetNormalOrientation()
        {
            Vector3 target = new Vector3(0f, 0f, -1f);
            return Helper.GetUpFromWorld(Dir3, target);
        }

        /// <summary>
        /// True only when an object overlapping the proposed position also overlaps the path's end
        /// position, meaning waiting beats climbing; looping paths never count.
        /// </summary>
        protected bool TestFinalPositionBlocked(Vector3 newPos, Vector3 newDir)
        {
            if (Path.Loops)
                return false;

            List<MilitaryObject> lastBlockers = Colgrid.ObjectsIntersectedAt(this, Path.EndPoint, Path.FinalDirection);
            if (lastBlockers.Count == 0)
                return false;
            List<MilitaryObject> moved = Colgrid.ObjectsIntersectedAt(this, newPos, newDir);
            foreach (MilitaryObject mo in moved)
            {


                if (lastBlockers.Contains(mo))
                    return true;

            }
            return false;
        }

        void CheckFighters(float time)
        {
            // Only free, active fighters are checked.
            if (!IsFighter)
                return;
            if (Attached || OutOfAction)
                return;


            fighterTimer += time;
            // Past FighterFlyTime a fighter survives only within 2500 of its mothership (6.25e6
            // squared); otherwise it is deselected and destroyed.
            if (fighterTimer > Battle.Current.Teams[Team].FighterFlyTime)
            {
                bool close = false;
                if (MotherShip != null)
                {
                    Vector3 diff = Pos3 - MotherShip.Pos3;
                    float d = diff.LengthSquared();
                    if (d < 6.25e6f)
                        close = true;
                }
                if (!close)
                {
                    if (Selected)
                        MainBattlePanel.Current.UnSelect(this);
                    Destroy(null);
                    return;
                }

            }

            // A carrier out of action is replaced; a fighter already returning restarts its return
            // toward the new carrier.
            if (MotherShip != null)
                if (MotherShip.OutOfAction)
                {
                    FindNewMotherShip();
                    if (Action == SpecialAction.ReturnToShip && MotherShip != null)
                    {
                        StartReturn();
                        return;
                    }
                }

            if (MotherShip == null)
                return;

            if (Action == SpecialAction.ReturnToShip)
                return;


            // Return starts when the estimated trip (distance / MaxSpeed × 1.3 + 5) plus
            // fighterTimer reaches FighterFlyTime, or when the carrier's group retreats; 3000 away
            // at speed 300 gives 18 seconds.
            float dist = (Pos3 - MotherShip.Pos3).Length();
            float timetoget = dist / MaxSpeed;
            timetoget *= 1.3f;
            timetoget += 5f;
            BShip bs = MotherShip as BShip;
            if (timetoget + fighterTimer >= Battle.Current.Teams[Team].FighterFlyTime ||
                    (bs != null && bs.Group != null && bs.Group.IsRetreating))
            {
                StartReturn();
            }

        }

        void StartReturn()
        {
            // The path begins 300 straight ahead so the fighter does not swing round abruptly,
            // then heads toward the carrier at full speed, unselectable.
            if (Group != null)
                Group.RemoveShip(this);
            Action = SpecialAction.ReturnToShip;
            ClearPath();

            Vector3 nd = Dir3;
            nd.Normalize();
            Vector3 ad = Pos3 + nd * 300f;
            Path.AddLinePoint(ad);

            Path.FinalDirection = Dir3;
            Path.InitializeNodes(Pos3, Dir3);

            AddPointTowardsShip();
            Mover.Speed = MaxSpeed;
            if (Selected)
                Battle.Current.MainBattlePanel.UnSelect(this);
            Selectable = false;
            UseFlightLevel = false;


        }

        void AddPointTowardsShip()
        {
            // Extends from the current path end, or from the ship when the path is empty.
            Vector3 last = Path.NumPoints == 0 ? Pos3 : Path.EndPoint;
            Vector3 dockPos = Vector3.Zero;
            if (MotherShip is BShip)
            {
                foreach (FighterHandler dockPoint in MotherShip.FighterHandlers)
                    dockPos += dockPoint.ApproachPos;
            }
            else
            {
                int index = Battle.Current.Ships.IndexOf(this);
                index %= MotherShip.FighterHandlers.Count;
                if (index < 0)
                    index = 0;

                dockPos = MotherShip.FighterHandlers[index].ApproachPos;
            }
            // For a BShip carrier the handler positions were summed, so dividing by the count
            // gives their average, which is then mapped to world space.
            dockPos *= 1f / (float)MotherShip.FighterHandlers.Count;
            dockPos = Vector3.TransformCoordinate(dockPos, MotherShip.ToWorldMatrix);



            Vector3 intoShip = dockPos - last;
            intoShip.Normalize();
            Vector3 fighterDir = MotherShip.Dir3;
            fighterDir.Normalize();
            float dot = Vector3.Dot(fighterDir, intoShip);
            // When the fighter would approach against the carrier's heading (dot below 0.2), the
            // aim moves along the carrier's local X axis toward the fighter's side, by min(1000,
            // half the remaining distance).
            if (dot < 0.2f)
            {
                Vector3 offDir = new Vector3(1f, 0f, 0f);
                offDir = Vector3.TransformCoordinate(offDir, MotherShip.ToWorldMatrix);
                offDir -= MotherShip.Pos3;
                dot = Vector3.Dot(offDir, intoShip);
                Vector3 radi = dot > 0f ? -offDir : offDir;

                Vector3 diff = last - dockPos;
                float dd = diff.Length();
                float scale = Math.Min(1000f, dd / 2f);

                radi *= scale;
                dockPos += radi;
            }

            Vector3 diff2 = dockPos - last;
            Vector3 nd2 = diff2;
            nd2.Normalize();
            // The next point is at most 2 × MaxSpeed toward the aim, and its Z is kept at or below
            // the aim's Z minus min(500, its remaining distance).
            Vector3 near = nd2 * MaxSpeed * 2f;
            if (near.LengthSquared() > diff2.LengthSquared())
                near = diff2;
            near += last;
            float dd2 = (near - dockPos).Length();
            float speedThere2 = Math.Min(500f, dd2);
            if (near.Z > dockPos.Z - speedThere2)
                near.Z = dockPos.Z - speedThere2;



            // Skips adding a point identical to the current path end.
            if (near != Path.EndPoint)
            {
                Path.AddSplinePoint(near);
                Path.FinalDirection = MotherShip.Dir3;
                Path.AdjustFinalSplines();
            }

        }


        /// <summary>
        /// Scores this player's carriers, ships and defences alike, as (10 + free slots) /
        /// distance, with free slots = level + 1 - attached; level 3 with 1 attached at 2000 scores
        /// 13 / 2000. Only positive scores win, so none gives null.
        /// </summary>
        void FindNewMotherShip()
        {
            float maxPri = 0f;
            MilitaryObject best = null;
            foreach (BShip bs in Battle.Current.Teams[Team].Ships)
            {
                if (bs.Player == Player && bs.Type.Has(CapabilityType.FighterCarrier))
                {
                    Vector3 diff = Pos3 - bs.Pos3;
                    float d = diff.Length();
                    if (d == 0f)
                        d = 1f;
                    int light = bs.Type.Level(CapabilityType.FighterCarrier) + 1 - bs.AttachedShips.Count;
                    float pri = (10 + light) / d;
                    if (pri > maxPri)
                    {
                        maxPri = pri;
                        best = bs;
                    }
                }
            }
            foreach (BDefence bd in Battle.Current.Teams[Team].Defences)
            {
                if (bd.Player == this.Player && bd.Type.Has(CapabilityType.FighterCarrier))
                {
                    float d = (Pos3 - bd.Pos3).Length();
                    if (d == 0f)
                        d = 1f;
                    int light = bd.Type.Level(CapabilityType.FighterCarrier) + 1 - bd.AttachedShips.Count;
                    float pri = (10 + light) / d;
                    if (pri > maxPri)
                    {
                        maxPri = pri;
                        best = bd;
                    }
                }
            }

            MotherShip = best;
        }

        void UpdateEngineNoise()
        {
            if (engineSound != null)
            {
                engineSound.Pos = Pos3;
                // Volume follows the flare capped at 1 and is 0 while hidden.
                float mul = Math.Min(1f, EngineFlareLength);
                if (Hidden)
                    engineSound.Volume = 0f;
                else
                    engineSound.Volume = mul;

                Vector3 oldV = engineSound.Velocity;
                Vector3 newV = (Pos3 - OldPos) * 25f;

                // Displacement × 25 is smoothed 3 to 1; moving 4 units from rest gives a new value
                // of 100 and a smoothed 25.
                engineSound.Velocity = (oldV * 3f + newV) * 0.25f;
            }

        }

        /// <summary>
        /// Looks two seconds ahead at the held altitude; a priority ship blocking the way there
        /// lowers TargetFlightLevel by 300, otherwise the target steps back toward default when
        /// clear, and the flown altitude then moves at most 15 per call.
        /// </summary>
        void UpdateFlightLevel(float time, bool testFutureCollision)
        {
            bool shiftedZ = false;
            Vector3 thisFutPos = Vector3.Zero, thisFutDir = Vector3.Zero;
            if (Mover.ReachedPathEnd || !UseFlightLevel)	//what we don't want to happen: crashing into another ship heading straight for us
                // while the other ship is obscured by ours since they're at different levels
                testFutureCollision = false;
            if (testFutureCollision)
            {
                // The probe advances the mover and RevertPos restores it; reaching the path end
                // during the probe skips the collision check.
                Mover.UpdatePosition(2f);
                thisFutPos = Mover.Pos;
                thisFutPos.Z = currentFlightLevelZ;
                thisFutDir = Mover.Dir;
                bool legalMove = Mover.ReachedPathEnd;
                Mover.RevertPos();	//seems a little hacky

                if (testFutureCollision && !legalMove)
                {
                    if (!Colgrid.CanMoveTo(this, thisFutPos, thisFutDir))
                    {
                        List<MilitaryObject> blockers = Colgrid.ObjectsIntersectedAt(this, thisFutPos, thisFutDir);
                        foreach (MilitaryObject mo in blockers)
                        {
                            BShip bs = mo as BShip;
                            if (bs == null)
                                continue;
                            // Ships whose target levels differ by 300 or more, or that share this
                            // ship's group, are ignored.
                            if (Math.Abs(TargetFlightLevel - bs.TargetFlightLevel) >= 300f)
                                continue;

                            if (bs.Group == this.Group)
                                continue;

                            //the stationary ones get priority, then the bigger ones, then the higher ID'd ones
                            //(the newer ones, since new ships are given bigger ID's)
                            if (!(bs.CurrentSpeed == 0f && bs.Action == SpecialAction.None) && !(Radius <= bs.Radius && (Radius != bs.Radius || ID <= bs.ID)))
                                continue;

                            TargetFlightLevel -= 300;
                            shiftedZ = true;

                            timeToHoldFlightLevel = 5f;
                            break;
                        }
                    }
                }
            }

            if (!shiftedZ)
            {
                if (timeToHoldFlightLevel > 0f)
                {
                    timeToHoldFlightLevel -= time;
                    if (timeToHoldFlightLevel < 0f)
                        timeToHoldFlightLevel = 0f;
                }
                if (timeToHoldFlightLevel == 0f)
                {
                    if (TargetFlightLevel != DefaultFlightLevel)
                    {
                        float newTarget;
                        // Steps 300 toward default without overshooting, for example -800 becomes
                        // -500 with a default of -200, and only if that altitude is free.
                        if (TargetFlightLevel < DefaultFlightLevel)
                            newTarget = Math.Min(DefaultFlightLevel, TargetFlightLevel + 300);
                        else
                            newTarget = Math.Max(DefaultFlightLevel, TargetFlightLevel - 300);

                        Vector3 tp;
                        Vector3 td;
                        if (testFutureCollision)
                        {
                            tp = thisFutPos;
                            td = thisFutDir;
                        }
                        else
                        {
                            tp = Pos3;
                            td = Dir3;
                        }
                        tp.Z = newTarget;
                        if (Colgrid.CanMoveTo(this, tp, td))
                            TargetFlightLevel = newTarget;
                    }
                }
            }

            //move on Z axis by no more than 15
            float newZ = TargetFlightLevel;
            // A target of -500 with the current altitude at -460 gives -40, clamped to -15, so the
            // ship reaches -475.
            float deltaZ = newZ - currentFlightLevelZ;
            if (deltaZ > 0f)
            {
                if (deltaZ > 15f)
                    deltaZ = 15f;
            }
            else if (deltaZ != 0f)
                if (deltaZ < -15f)
                    deltaZ = -15f;
            if (deltaZ != 0f)
            {
                currentFlightLevelZ += deltaZ;
                lastFlightLevelAdjust = deltaZ;
            }

        }

    }
}

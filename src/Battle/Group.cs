/*
 * Manages one fleet group of battle ships: it keeps the ship list, a formation, AI data and
 * weapon-range figures in step as ships join or leave. It also turns the current attack order into
 * formation moves. Update must be called each frame. It throttles behavior work to once per second
 * and status checks to every half second. Each attack routine (group, fighter, cluster, ground
 * group, single unit) works out a standoff radius from the group's weapon ranges. When other
 * groups share the target it calls AdjustEngagementDistance, and then issues MoveTo or Stop on the
 * formation only when the existing course is far enough off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SlimDX;
using Armada2526.Battle.AI;
using Armada2526.SlimDX;
using Armada2526.CoreTypes;
using Armada2526.Battle.UI;

namespace Armada2526.Battle
{
    class Group
    {
        /// <summary>
        /// Seconds between UpdateStatus runs; UpdateStatus subtracts this rather than zeroing, so
        /// leftover time carries into the next period.
        /// </summary>
        private const float statusUpdateTime = 0.5f;
        /// <summary>
        /// Seconds between runs of the attack behavior in Update; target setters push the timer to
        /// float.MaxValue so the next Update acts at once.
        /// </summary>
        private const float behaviorUpdateTime = 1.0f;

        /// <summary>
        /// Members of the group; each ship's Group points back here, and the constructor, AddShips,
        /// RemoveShip and RemoveAll keep both sides matching.
        /// </summary>
        private List<BShip> _ships;

        private bool _selected;

        /// <summary>
        /// Layout that actually moves the ships; every add or remove is mirrored into it.
        /// </summary>
        private Formation _formation;

        private bool _aiControl;
        /// <summary>
        /// The four target fields below are mostly exclusive: setting one non-null clears the
        /// others its setter names.
        /// </summary>
        private Group _groupToAttack;
        private GroundGroup _groundGroupToAttack;
        private DefenceCluster _clusterToAttack;
        private MilitaryObject _unitToAttack;
        private ShipType _typeToAttack;
        /// <summary>
        /// When true, CurrentBehavior reports AutoEvade ahead of any attack target.
        /// </summary>
        private bool _autoEvade;
        private Behavior _autoBehavior;
        private TargetPreference _target;
        private BattleTeam _team;

        /// <summary>
        /// Orders a group can follow; CurrentBehavior picks one from the fields, with AutoEvade
        /// checked first and None last.
        /// </summary>
        public enum Behavior
        {
            None,
            AutoEvade,
            AttackGroup,
            AttackType,
            AttackCluster,
            AttackGroundGroup,
            AttackSingle
        }

        /// <summary>
        /// Which kind of target the group prefers.
        /// </summary>
        public enum TargetPreference
        {
            Ships,
            Defences,
            Ground
        }

        /// <summary>
        /// Player-facing selection slot number; stored only.
        /// </summary>
        private int _selectionNumber;
        /// <summary>
        /// Counts up to statusUpdateTime; the constructor seeds it randomly so that groups do not
        /// all refresh on the same frame.
        /// </summary>
        private float timeSinceStatusUpdate = 0;
        /// <summary>
        /// Counts up to behaviorUpdateTime between runs of the attack logic.
        /// </summary>
        private float timeSinceLastBehaviorUpdate = 0;
        /// <summary>
        /// True while an attack routine has sent the formation toward its engagement point; on
        /// arrival the routines use it to issue a single Stop and then clear it.
        /// </summary>
        private bool approaching = false;

        /// <summary>
        /// Takes the ships in shipList, pulling each out of any group it was in first. The list
        /// must hold at least one ship, because the fighter flag and the team come from the first
        /// ship.
        /// </summary>
        public Group(List<BShip> shipList)
        {
            // AIData is created before the loop because each ship is registered with it as it is
            // claimed.
            AIData = new AIGroupData(this);

            // GetRange copies the list, so later changes to the caller's list do not alter this
            // group.
            Ships = shipList.GetRange(0, shipList.Count);
            foreach (BShip s in Ships)
            {
                if (s.Group != null)
                    s.Group.RemoveShip(s);

                s.Group = this;
    
                AIData.AddShip(s);
            }

            // Ranges must be known before the formation and attack logic use them.
            FindWeaponRanges();

            IsFighterGroup = Ships[0].IsFighter;

            _team = Battle.Current.Teams[Ships[0].Team];
            // New groups always start in line-abreast with all their ships.
            Formation = new FormationLineAbreast(Ships);

            // Random start between 0 and 0.5 seconds staggers status refreshes across groups.
            timeSinceStatusUpdate = (float)(Battle.Current.Rand.NextDouble() * 0.5);
        }

        public List<BShip> Ships
        {
            get { return _ships; }
            protected set { _ships = value; }
        }

        /// <summary>
        /// Setting selection pushes the same flag onto every member ship.
        /// </summary>
        public bool Selected
        {
            get { return _selected; }
            set
            {
                _selected = value;
                foreach (BShip ship in Ships)
                {
                    ship.Selected = value;
                }
            }
        }

        public Formation Formation
        {
            get { return _formation; }
            protected set { _formation = value; }
        }

        public bool AiControl
        {
            get { return _aiControl; }
            set { _aiControl = value; }
        }

        public AIGroupData AIData
        {
            get;
            private set;
        }

        /// <summary>
        /// Changing the target resets approach state from current movement, forces the behavior to
        /// run next Update, and drops weapon locks. A non-null value also clears cluster,
        /// ground-group and single-unit targets. Assigning the same value again only re-clears the
        /// others.
        /// </summary>
        public Group GroupToAttack
        {
            get { return _groupToAttack; }
            set 
            {
                if (_groupToAttack != value)
                {
                    _groupToAttack = value;
                    // A group already moving is treated as approaching, so it receives a Stop when
                    // it reaches range.
                    approaching = IsMoving;
                    timeSinceLastBehaviorUpdate = float.MaxValue;
                    ClearTargets();
                }

                if (value != null)
                {
                    _clusterToAttack = null;
                    _groundGroupToAttack = null;
                    _unitToAttack = null;
                }
            }
        }

        /// <summary>
        /// Same reset pattern as GroupToAttack; a non-null cluster clears the ground-group and
        /// group targets.
        /// </summary>
        public DefenceCluster ClusterToAttack
        {
            get { return _clusterToAttack; }
            set
            {
                if (_clusterToAttack != value)
                {
                    _clusterToAttack = value;
                    approaching = IsMoving;
                    timeSinceLastBehaviorUpdate = float.MaxValue;
                    ClearTargets();
                }

                if (value != null)
                {
                    _groundGroupToAttack = null;
                    _groupToAttack = null;
                }
            }
        }

        /// <summary>
        /// Same reset pattern; a non-null unit clears the ground-group, group and cluster targets.
        /// </summary>
        public MilitaryObject UnitToAttack
        {
            get { return _unitToAttack; }
            set
            {
                if (_unitToAttack != value)
                {
                    _unitToAttack = value;
                    approaching = IsMoving;
                    timeSinceLastBehaviorUpdate = float.MaxValue;
                    ClearTargets();
                }

                if (value != null)
                {
                    _groundGroupToAttack = null;
                    _groupToAttack = null;
                    _clusterToAttack = null;
                }
            }
        }

        /// <summary>
        /// Same reset pattern; a non-null ground group clears the cluster, group and unit targets.
        /// </summary>
        public GroundGroup GroundGroupToAttack
        {
            get { return _groundGroupToAttack; }
            set
            {
                if (_groundGroupToAttack != value)
                {
                    _groundGroupToAttack = value;
                    approaching = IsMoving;
                    timeSinceLastBehaviorUpdate = float.MaxValue;
                    ClearTargets();
                }

                if (value != null)
                {
                    _clusterToAttack = null;
                    _groupToAttack = null;
                    _unitToAttack = null;
                }
            }
        }

        public ShipType TypeToAttack
        {
            get { return _typeToAttack; }
            set { _typeToAttack = value; }
        }

        public bool AutoEvade
        {
            get { return _autoEvade; }
            set { _autoEvade = value; }
        }

        /// <summary>
        /// Priority order decides the result when several fields are set: for example, AutoEvade
        /// true plus a GroupToAttack yields AutoEvade. Update's switch acts only on the four attack
        /// cases.
        /// </summary>
        public Behavior CurrentBehavior
        {
            get
            {
                if (AutoEvade)
                    return Behavior.AutoEvade;
                else if (GroupToAttack != null)
                    return Behavior.AttackGroup;
                else if (ClusterToAttack != null)
                    return Behavior.AttackCluster;
                else if (GroundGroupToAttack != null)
                    return Behavior.AttackGroundGroup;
                else if (UnitToAttack != null)
                    return Behavior.AttackSingle;
                else if (TypeToAttack != null)
                    return Behavior.AttackType;
                else
                    return Behavior.None;
            }
        }

        public Behavior AutoBehavior
        {
            get { return _autoBehavior; }
            set { _autoBehavior = value; }
        }

        public TargetPreference Target
        {
            get { return _target; }
            set { _target = value; }
        }

        public BattleTeam Team
        {
            get { return _team; }
        }

        public int SelectionNumber
        {
            get { return _selectionNumber; }
            set { _selectionNumber = value; }
        }

        public bool IsMoving
        {
            get;
            set;
        }

        public bool IsRetreating
        {
            get;
            set;
        }

        public bool UnderFire
        {
            get;
            set;
        }

        public bool Firing
        {
            get;
            set;
        }

        public object RefObject
        {
            get;
            set;
        }

        /// <summary>
        /// Longest range among weapon sets that can hit air targets; set by FindWeaponRanges.
        /// </summary>
        public float MaxAirWeaponRange
        {
            get;
            private set;
        }

        public float MaxGroundWeaponRange
        {
            get;
            private set;
        }

        public bool LongRangeAir
        {
            get;
            private set;
        }

        public bool LongRangeGround
        {
            get;
            private set;
        }

        /// <summary>
        /// Standoff range used for air attacks: the maximum range if any air set is long-range,
        /// otherwise the shortest air range.
        /// </summary>
        public float IdealAirWeaponRange
        {
            get;
            private set;
        }

        public float IdealGroundWeaponRange
        {
            get;
            private set;
        }

        public bool IsFighterGroup
        {
            get;
            private set;
        }

        /// <summary>
        /// Detaches one ship, then rebuilds ranges, formation and AI data. The group list on the
        /// battle panel is refreshed only when this group belongs to the panel's active team.
        /// </summary>
        public void RemoveShip(BShip s)
        {
            Ships.Remove(s);
            s.Group = null;

            FindWeaponRanges();
            Formation.RemoveShip(s);

            AIData.RemoveShip(s);

            MainBattlePanel panel = Battle.Current.MainBattlePanel;
            if (panel != null)
            {
                if (Team == panel.ActiveTeam)
                {
                    panel.groupList.UpdateGroup(this);
                }
            }
        }

        /// <summary>
        /// Per-frame entry point, with t in seconds. The formation always updates. The behavior
        /// runs at most once per behaviorUpdateTime, and the status check runs every
        /// statusUpdateTime.
        /// </summary>
        public void Update(float t)
        {
            Formation.Update();

            timeSinceLastBehaviorUpdate += t;
            if(timeSinceLastBehaviorUpdate >= behaviorUpdateTime)
            {
                // A target with no ships, no units, no items, or out of action is cleared instead
                // of attacked. The setter then forces the next tick to run at once.
                switch (CurrentBehavior)
                {
                    case Behavior.AttackGroup:
                        {
                            if (GroupToAttack.Ships.Count == 0)
                            {
                                GroupToAttack = null;
                            }
                            else
                            {
                                // Fighter groups use side-sweep passes; other groups hold a
                                // standoff circle.
                                if (IsFighterGroup == false)
                                    DoAttackGroup();
                                else
                                    DoFighterAttackGroup();
                            }
                        }
                        break;
                    case Behavior.AttackCluster:
                        {
                            if (ClusterToAttack.Items.Count == 0)
                            {
                                ClusterToAttack = null;
                            }
                            else
                            {
                                DoAttackCluster();
                            }
                        }
                        break;
                    case Behavior.AttackGroundGroup:
                        {
                            if (GroundGroupToAttack.Units.Count == 0)
                            {
                                GroundGroupToAttack = null;
                            }
                            else
                            {
                                DoAttackGroundGroup();
                            }
                        }
                        break;
                    case Behavior.AttackSingle:
                        {
                            if (UnitToAttack.OutOfAction == true)
                            {
                                UnitToAttack = null;
                            }
                            else
                            {
                                DoAttackSingleUnit();
                            }
                        }
                        break;
                }

                // Reset after any behavior run, including AutoEvade, AttackType or None, which
                // take no action in this switch.
                timeSinceLastBehaviorUpdate = 0;
            }

            timeSinceStatusUpdate += t;
            if (timeSinceStatusUpdate >= statusUpdateTime)
            {
                UpdateStatus();
            }
        }

        /// <summary>
        /// Adds ships, first removing each from its previous group. A ship already in this group is
        /// removed and then re-added, because Contains is false after RemoveShip. The whole input
        /// list is then passed to the formation.
        /// </summary>
        public void AddShips(List<BShip> newShips)
        {
            foreach (BShip ship in newShips)
            {
                if (ship.Group != null)
                    ship.Group.RemoveShip(ship);

                if (Ships.Contains(ship) == false)
                {
                    Ships.Add(ship);
                    ship.Group = this;

                    AIData.AddShip(ship);
                }
            }

            FindWeaponRanges();

            Formation.AddShips(newShips);
        }

        /// <summary>
        /// Empties the group. With no ships, FindWeaponRanges leaves max ranges at 0 and ideal
        /// ranges at float.MaxValue.
        /// </summary>
        public void RemoveAll()
        {
            foreach (BShip ship in Ships)
            {
                ship.Group = null;
            }
            Ships.Clear();
            FindWeaponRanges();
            Formation.RemoveAll();
            AIData.RemoveAll();
        }

        /// <summary>
        /// Swaps formations: the old one is emptied, the new one receives the current ships. f is
        /// returned so calls can be chained.
        /// </summary>
        public Formation SetNewFormation(Formation f)
        {
            if(this.Formation != null)
                this.Formation.RemoveAll();

            this.Formation = f;
            f.AddShips(Ships);

            return f;
        }

        /// <summary>
        /// Sends the group away from the nearest retreat portal, chosen by squared distance from
        /// the formation centre. The formation is switched to line-abreast if needed. The ships are
        /// queued at the portal and all attack targets are cleared.
        /// </summary>
        public void Retreat()
        {
            IsRetreating = true;

            Vector3 pos = Formation.CalculateCenter();

            RetreatPortal portal = Cydato.AIUtils.FindBestMin<RetreatPortal>(Team.RetreatPortals.Portals, x => (x.Pos - pos).LengthSquared());
            if (Formation is FormationLineAbreast == false)
            {
                SetNewFormation(new FormationLineAbreast());
            }

            // Points from the portal to the group. Example: group at (10000, 0), portal at (0, 0)
            // gives direction (1, 0) and a target of (2500, 0, 0), 2500 units out on the group's
            // side.
            Vector3 newPos = pos - portal.Pos;
            newPos.Normalize();
            Vector3 targetPos = portal.Pos + newPos * 2500;
            targetPos.Z = 0;
            Formation.MoveTo(targetPos, false);

            foreach (BShip s in Ships)
                portal.QueuedShips.Add(s);

            ClearAllTargets();
        }        

        public void ClearAllTargets()
        {
            GroupToAttack = null;
            ClusterToAttack = null;
            GroundGroupToAttack = null;
            UnitToAttack = null;
        }

        /// <summary>
        /// Lists what a weapon should prefer to shoot, or returns null if nothing applies. A null
        /// weapon is checked against both air and ground targets. When both blocks match, the
        /// ground list replaces the air list.
        /// </summary>
        public List<MilitaryObject> GetPreferredTargets(Weapon w)
        {
            List<MilitaryObject> targets = null;

            // Orbital defences count as air targets here and all other defences as ground targets
            // in the block below.
            if (w == null || w.AirAttack != 0)
            {
                if (GroupToAttack != null)
                {
                    targets = new List<MilitaryObject>();
                    foreach (BShip ship in GroupToAttack.Ships)
                        targets.Add(ship);
                }
                else if (UnitToAttack != null && UnitToAttack is BDefence)
                {
                    BDefence d = UnitToAttack as BDefence;
                    if (d.DefenceType.Location == DefenceType.DeploymentLocation.Orbital)
                    {
                        targets = new List<MilitaryObject>();
                        targets.Add(d);
                    }
                }
            }

            if(w == null || w.GroundAttack != 0)
            {
                if (GroundGroupToAttack != null)
                {
                    targets = new List<MilitaryObject>();
                    foreach (BGroundUnit gu in GroundGroupToAttack.Units)
                        targets.Add(gu);
                }
                else if (ClusterToAttack != null)
                {
                    targets = new List<MilitaryObject>();
                    foreach (BDefence d in ClusterToAttack.Items)
                        targets.Add(d);
                }
                else if (UnitToAttack != null && UnitToAttack is BDefence)
                {
                    BDefence d = UnitToAttack as BDefence;
                    if (d.DefenceType.Location != DefenceType.DeploymentLocation.Orbital)
                    {
                        targets = new List<MilitaryObject>();
                        targets.Add(d);
                    }
                }
            }

            return targets;
        }

        /// <summary>
        /// Derives the moving, firing and under-fire flags. A ship counts as firing or under fire
        /// if it did so within the last 1.0 seconds of battle time. The UI group list is refreshed
        /// only when a flag changes.
        /// </summary>
        private void UpdateStatus()
        {
            timeSinceStatusUpdate -= statusUpdateTime;

            bool changed = false;

            double currTime = Battle.Current.TimeElapsed;

            //moving?
            bool isMoving = Formation.IsMoving();
            if (isMoving != IsMoving)
            {
                IsMoving = isMoving;
                changed = true;
            }

            //firing?
            bool firing = false;
            bool underFire = false;
            foreach (BShip s in Ships)
            {
                if (currTime - s.LastFireTime < 1.0)
                    firing = true;
                if (currTime - s.LastUnderFireTime < 1.0)
                    underFire = true;
            }


            if (Firing != firing)
            {
                Firing = firing;
                changed = true;
            }
            if (UnderFire != underFire)
            {
                UnderFire = underFire;
                changed = true;
            }

            if(changed)
            {
                Armada2526.Battle.UI.MainBattlePanel.Current.groupList.UpdateGroup(this);
            }
        }

        /// <summary>
        /// Standoff attack on an enemy group. The target circle is the air range minus our depth
        /// minus a margin, shrunk by Pythagoras so the formation's half-width fits inside it.
        /// Example: range 5000, dimensions (1000, 2000) gives wantedDist 3500, halfWidth 1000 and
        /// radius sqrt(3500² − 1000²) ≈ 3354. Beyond that circle plus the stopping distance the
        /// group heads in; inside it the group stops once.
        /// </summary>
        private void DoAttackGroup()
        {
            Vector2 ourDims = Formation.Dimensions;
            float wantedDist = IdealAirWeaponRange - ourDims.X - 500;
            float halfWidth = ourDims.Y / 2;
            // If range is too short to fit half the width, it falls back to half the width plus
            // 1000; the radius is floored at 100.
            if (wantedDist < halfWidth)
                wantedDist = halfWidth + 1000;
            float circleRadius = (float)Math.Sqrt(wantedDist * wantedDist - halfWidth * halfWidth);
            if (circleRadius < 100)
                circleRadius = 100;

            List<Group> otherAttackers = new List<Group>();
            foreach(Group g in Battle.Current.Groups)
            {
                if(g != this && g.GroupToAttack == GroupToAttack)
                {
                    otherAttackers.Add(g);
                }
            }

            //if some formations have the same target, we need to find a point that works for all of them
            Vector3 newTargetPos;
            // Other groups on the same target can push our radius outward so formations do not
            // overlap.
            if(otherAttackers.Count > 0)
            {
                circleRadius = AdjustEngagementDistance(otherAttackers,GroupToAttack.Formation.Center, circleRadius, MaxAirWeaponRange- 500,out newTargetPos);
            }

            bool retarget;
            float dist = Formation.DistanceFrom(GroupToAttack.Formation, out retarget);
            float stopDist = Formation.CalcStopDistance(Ships);
            if (dist > circleRadius + stopDist && retarget == false)
            {
                Vector3 ourPos = Formation is StaticFormation ? Formation.Center : Formation.CalculateCenter();
                Vector3 enemyPos = GroupToAttack.Formation is StaticFormation ? GroupToAttack.Formation.Center : GroupToAttack.Formation.CalculateCenter();

                Vector3 engagePoint = enemyPos - ourPos;
                engagePoint += ourPos;
                engagePoint.Z = 0;

                Vector3 currentDir = Formation.TargetPos - ourPos;
                Vector3 desiredDir = engagePoint - ourPos;

                // Retarget if the wanted point is more than twice as far as the current
                // destination, or if headings differ by more than about 11.5 degrees (cos 0.98).
                bool doRetarget = desiredDir.LengthSquared() > 4 * currentDir.LengthSquared();
                if (doRetarget == false)
                {
                    currentDir.Normalize();
                    desiredDir.Normalize();
                    doRetarget = Vector3.Dot(currentDir, desiredDir) < 0.98f;
                }

                if (doRetarget)
                {
                    int firingAtUs = CountNumberShootingAt(GroupToAttack);
                    // Keep the present course while the ratio of weapon sets already engaging the
                    // enemy to ship count exceeds 0.5. For example, 3 engaged sets on 4 ships
                    // gives 0.75, so the course is held.
                    if ((float)firingAtUs / (float)Ships.Count > 0.5f)
                    {
                        doRetarget = false;
                    }
                }

                if (doRetarget == false)
                {
                    // Even when holding course, retarget if the enemy has drifted more than about
                    // 30 degrees (cos 0.86) from the line to our destination. The check is skipped
                    // within 100 units, where 10000 is 100 squared.
                    Vector3 dd = enemyPos - Formation.TargetPos;
                    if (dd.LengthSquared() > 10000)
                    {
                        desiredDir.Normalize();
                        dd.Normalize();

                        if (Vector3.Dot(desiredDir, dd) < 0.86f)
                        {
                            doRetarget = true;
                        }
                    }                    
                }

                if (doRetarget)
                {
                    // The second MoveTo argument is true only when the target is more than 12000
                    // units away.
                    if (dist > 12000)
                        Formation.MoveTo(engagePoint, true);
                    else
                        Formation.MoveTo(engagePoint, false);
                }

                approaching = true;
            }
            else
            {
                // The first tick inside range stops the formation; later ticks only adjust facing.
                if (approaching)
                {
                    Formation.Stop();
                    approaching = false;
                }
                else
                {
                    bool moveTo = false;
                    if (Formation is StaticFormation)
                    {
                        Vector3 d1 = Formation.Dir3;
                        d1.Normalize();
                        Vector3 ourPos = Formation is StaticFormation ? Formation.Center : Formation.CalculateCenter();
                        Vector3 enemyPos = GroupToAttack.Formation is StaticFormation ? GroupToAttack.Formation.Center : GroupToAttack.Formation.CalculateCenter();
                        Vector3 d2 = enemyPos - ourPos;
                        d2.Normalize();
                        float dot = Vector3.Dot(d1, d2);
                        // A dot between −0.5 and 0.5 means the enemy lies 60 to 120 degrees off
                        // our facing. If fewer than half are engaging, the static formation steps
                        // 100 units toward the enemy and turns to face it.
                        if (dot < 0.5f && dot > -0.5f)
                        {
                            int firingAtUs = CountNumberShootingAt(GroupToAttack);
                            if ((float)firingAtUs / (float)Ships.Count < 0.5f)
                            {
                                moveTo = true;
                            }
                        }

                        if (moveTo)
                        {
                            float moveDist = 100;
                            Formation.MoveTo(ourPos + d2 * moveDist, d2, false);
                        }
                    }
                }
                
            }
        }

        /// <summary>
        /// Fighter attack passes across the enemy formation. Two side points lie half the enemy
        /// width to either side of its centre, rotated by its heading. A new pass is set when the
        /// fighters are stopped, or when both side points are behind and more than 300 units away
        /// while the heading still runs toward the destination.
        /// </summary>
        private void DoFighterAttackGroup()
        {
            Vector3 center = Formation.CalculateCenter();
            Vector3 enemyCenter = GroupToAttack.Formation.CalculateCenter();
            float hw  = GroupToAttack.Formation.Dimensions.Y * 0.5f;

            Vector3 toSide = new Vector3(0, hw, 0);
            Matrix mat = Matrix.RotationZ(GroupToAttack.Formation.Dir);
            toSide = Vector3.TransformCoordinate(toSide, mat);

            Vector3 side1 = enemyCenter + toSide;
            Vector3 side2 = enemyCenter - toSide;

            bool retarget = false;
            if (!Formation.IsMoving())
                retarget = true;
            else
            {
                Vector3 toSide1 = side1 - center;
                if (Vector3.Dot(toSide1, Formation.Dir3) < 0)
                {
                    if (toSide1.LengthSquared() > 300 * 300)
                    {
                        Vector3 toSide2 = side2 - center;
                        if (Vector3.Dot(toSide2, Formation.Dir3) < 0)
                        {
                            if (toSide2.LengthSquared() > 300 * 300)
                            {
                                Vector3 ddir = Formation.TargetPos - center;
                                ddir.Normalize();
                                Vector3 dir = Formation.Dir3;
                                dir.Normalize();
                                float dot = Vector3.Dot(ddir, dir);
                                // A dot above 0.7 is within about 45 degrees.
                                if (dot > 0.7f)
                                {
                                    retarget = true;
                                }
                            }
                        }
                    }
                }
            }
            
            if (approaching == false || retarget == true)
            {
                float side1LenSqrd;
                {
                    Vector3 ts1 = side1 - center;
                    side1LenSqrd = ts1.LengthSquared();
                }

                float side2LenSqrd;
                {
                    Vector3 ts2 = side2 - center;
                    side2LenSqrd = ts2.LengthSquared();
                }

                // The farther side point is chosen so that the pass crosses the enemy. For
                // example, side points 800 and 1200 units away pick the 1200 one.
                Vector3 attackPoint = side1LenSqrd > side2LenSqrd ? side1 : side2;

                //Make sure the middle of the formation is at the attack point, not the front
                Vector3 wantedDir = attackPoint - center;
                wantedDir.Normalize();
                // Adding 1000 units along the approach makes the formation's middle reach the side
                // point and not its front.
                attackPoint += wantedDir * 1000;

                // A 500-unit offset along the enemy's rotated X axis gives two candidates; the
                // farther one is used.
                Vector3 offsetToSide = new Vector3(500, 0, 0);
                offsetToSide = Vector3.TransformCoordinate(offsetToSide, mat);

                Vector3 attackPoint1 = attackPoint + offsetToSide;
                Vector3 attackPoint2 = attackPoint - offsetToSide;

                Vector3 ddir1 = attackPoint1 - center;
                float v1 = ddir1.LengthSquared();

                    Vector3 ddir2 = attackPoint2 - center;
                float v2 = ddir2.LengthSquared();

                attackPoint = v1 > v2 ? attackPoint1 : attackPoint2;

                Formation.MoveTo(attackPoint, false);
                approaching = true;
            }
        }

        /// <summary>
        /// Counts weapon sets able to hit air targets whose current target is a ship in
        /// targetGroup. A ship with several such sets counts more than once. Each set's first
        /// weapon stands for the set.
        /// </summary>
        private int CountNumberShootingAt(Group targetGroup)
        {
            int res = 0;
            foreach (BShip s in Ships)
            {
                foreach (WeaponSet w in s.WeaponSets)
                {
                    if (w.Weapons[0].AirAttack == 0)
                        continue;

                    BShip target = w.Target as BShip;
                    if (target == null)
                        continue;

                    if (target.Group == targetGroup)
                        res += 1;
                }
            }

            return res;
        }

        /// <summary>
        /// Same count for weapon sets able to hit ground targets whose target is a ground unit in
        /// targetGroup.
        /// </summary>
        private int CountNumberShootingAt(GroundGroup targetGroup)
        {
            int res = 0;
            foreach (BShip s in Ships)
            {
                foreach (WeaponSet w in s.WeaponSets)
                {
                    if (w.Weapons[0].GroundAttack == 0)
                        continue;

                    BGroundUnit target = w.Target as BGroundUnit;
                    if (target == null)
                        continue;

                    if (target.Group == targetGroup)
                        res += 1;
                }
            }

            return res;
        }

        /// <summary>
        /// Moves toward the cluster defence nearest our centre and stops at a horizontal radius
        /// from it.
        /// </summary>
        private void DoAttackCluster()
        {
            float circleRadius;

            BDefence closest = ClusterToAttack.GetNearestTo(Formation.Center);

            Vector3 pos = Formation.Center;
            
            // The horizontal reach is found by Pythagoras from the ideal ground range and the
            // defence's height. Example: range 5000 and height 3000 give 4000, so with_dist is
            // 3500.
            float wantedDist = IdealGroundWeaponRange * IdealGroundWeaponRange - closest.Pos3.Z * closest.Pos3.Z;
            wantedDist = (float)Math.Sqrt(wantedDist);
            float with_dist = (float)wantedDist - 500;

            // Long-range groups stand 1000 units inside with_dist, for example 2500. Others close
            // to 100 for orbital clusters or 1000 otherwise. Both results are capped at with_dist.
            if (LongRangeGround)
            {
                circleRadius = with_dist - 1000;
            }
            else
            {
                if(ClusterToAttack.DeploymentLocation == DefenceType.DeploymentLocation.Orbital)
                {
                    circleRadius = 100;
                }
                else
                {
                    circleRadius = 1000;
                }

            }
            if (circleRadius > with_dist)
                circleRadius = with_dist;

            Vector3 ctcpos = closest.Pos3;
            Vector3 dir = ctcpos - pos;
            dir.Z = 0;
            dir.Normalize();

            // Target point is on the horizontal line from us to the defence, circleRadius short of
            // it, at Z = 0.
            Vector3 targetPos = closest.Pos3 - circleRadius * dir;
            targetPos.Z = 0;

            Vector3 DistToTargetVector = closest.Pos3 - pos;
            DistToTargetVector.Z = 0;
            float distToTarget = DistToTargetVector.Length();

            List<Group> otherAttackers = new List<Group>();
            foreach (Group g in Battle.Current.Groups)
            {
                if (g != this && g.ClusterToAttack == ClusterToAttack)
                {
                    otherAttackers.Add(g);
                }
            }

            //if some formations have the same target, we need to find a point that works for all of them
            if (otherAttackers.Count > 0)
            {
                circleRadius = AdjustEngagementDistance(otherAttackers, closest.Pos3, circleRadius, with_dist, out targetPos);
            }

            // If our current formation rectangle already covers a 100-by-100 square at the target
            // point, no move is made.
            PositionedRectangle newPosition = new PositionedRectangle(new Vector2(100,100), new Vector2(targetPos.X,targetPos.Y), 0);
            PositionedRectangle ourNewPosition = new PositionedRectangle(Formation.Dimensions, new Vector2(pos.X, pos.Y), Formation.Dir);
            bool intersects = ourNewPosition.Intersects(newPosition);


            if(distToTarget > circleRadius && intersects==false)
            {
                //recalculate formation movement (to avoid jitter)
                bool retarget = (Formation.TargetPos - targetPos).LengthSquared() > 500 * 500;
                // Keep the existing destination unless it is more than 500 units off, farther than
                // the radius plus 1 from the defence, or approaching at more than about 72.5
                // degrees (cos 0.3) to the new line.
                if (retarget == false)
                {
                    Vector3 pcTToCluster = closest.Pos3 - Formation.TargetPos;
                    pcTToCluster.Z = 0;
                    if (pcTToCluster.Length() > circleRadius + 1)
                        retarget = true;

                    if (retarget == false)
                    {
                        pcTToCluster.Normalize();
                        Vector3 dirToTarget = closest.Pos3 - targetPos;
                        dirToTarget.Z = 0;
                        dirToTarget.Normalize();
                        float dot = Vector3.Dot(pcTToCluster, dirToTarget);
                        if (dot < 0.3f)
                            retarget = true;
                    }
                }

                if (retarget)
                {
                    // The formation is told to face the defence on arrival.
                    Vector3 d = closest.Pos3 - targetPos;
                    d.Z = 0;
                    if (distToTarget > 12000)
                        Formation.MoveTo(targetPos, d, true);
                    else
                        Formation.MoveTo(targetPos, d, false);
                }

                approaching = true;
            }
        }        

        /// <summary>
        /// Approaches a single defence using the air ranges, with the same stages and retarget
        /// rules as DoAttackCluster. UnitToAttack is read as a BDefence.
        /// </summary>
        private void DoAttackSingleUnit()
        {
            BDefence defence = UnitToAttack as BDefence;

            Vector3 pos = Formation.Center;

            float wantedDist = IdealAirWeaponRange * IdealAirWeaponRange - defence.Pos3.Z * defence.Pos3.Z;
            wantedDist = (float)Math.Sqrt(wantedDist);
            float with_dist = (float)wantedDist - 500;

            float circleRadius;

            // The long-range case stands 1000 inside the maximum air range. Otherwise the radius
            // is 200 for orbital clusters and 0 for the rest, then capped at with_dist.
            if (LongRangeGround)
            {
                circleRadius = MaxAirWeaponRange - 1000;
            }
            else
            {
                if(defence.Cluster.DeploymentLocation == DefenceType.DeploymentLocation.Orbital)
                {
                    circleRadius = 200;
                }
                else
                {
                    circleRadius = 0;
                }

            }
            if (circleRadius > with_dist)
                circleRadius = with_dist;

            Vector3 ctcpos = defence.Pos3;
            Vector3 dir = ctcpos - pos;
            dir.Z = 0;
            dir.Normalize();

            Vector3 targetPos = defence.Pos3 - circleRadius * dir;
            targetPos.Z = 0;

            Vector3 DistToTargetVector = defence.Pos3 - pos;
            DistToTargetVector.Z = 0;
            float distToTarget = DistToTargetVector.Length();

            List<Group> otherAttackers = new List<Group>();
            foreach (Group g in Battle.Current.Groups)
            {
                if (g != this && g.UnitToAttack == UnitToAttack)
                {
                    otherAttackers.Add(g);
                }
            }

            //if some formations have the same target, we need to find a point that works for all of them
            if (otherAttackers.Count > 0)
            {
                circleRadius = AdjustEngagementDistance(otherAttackers, defence.Pos3, circleRadius,with_dist,out targetPos);
            }

            PositionedRectangle newPosition = new PositionedRectangle(new Vector2(100, 100), new Vector2(targetPos.X, targetPos.Y), 0);
            PositionedRectangle ourNewPosition = new PositionedRectangle(Formation.Dimensions, new Vector2(pos.X, pos.Y), Formation.Dir);
            bool intersects = ourNewPosition.Intersects(newPosition);

            if (distToTarget > circleRadius && intersects == false)
            {
                //recalculate formation movement (to avoid jitter)
                bool retarget = (Formation.TargetPos - targetPos).LengthSquared() > 500 * 500;
                if (retarget == false)
                {
                    Vector3 pcTToCluster = defence.Pos3 - Formation.TargetPos;
                    pcTToCluster.Z = 0;
                    if (pcTToCluster.Length() > circleRadius + 1)
                        retarget = true;

                    if (retarget == false)
                    {
                        pcTToCluster.Normalize();
                        Vector3 dirToTarget = defence.Pos3 - targetPos;
                        dirToTarget.Z = 0;
                        dirToTarget.Normalize();
                        float dot = Vector3.Dot(pcTToCluster, dirToTarget);
                        if (dot < 0.3f)
                            retarget = true;
                    }
                }

                if (retarget)
                {
                    Vector3 d = defence.Pos3 - targetPos;
                    d.Z = 0;
                    if (distToTarget > 12000)
                        Formation.MoveTo(targetPos, d, true);
                    else
                        Formation.MoveTo(targetPos, d, false);
                }

                approaching = true;
            }
        }        

        #region Common distance and position to various entities

        /// <summary>
        /// Finds a standoff radius for us that avoids other attackers' planned spots. Our rectangle
        /// is placed along the line from the target to our centre. We yield only to intersecting
        /// groups closer to the target, moving out 500 at a time. Past maxRange we line up once
        /// behind a suitable group, then settle. The final radius is returned, with newTargetPos as
        /// the matching spot.
        /// </summary>
        private float AdjustEngagementDistance(List<Group> otherGroups, 
            Vector3 targetPos, float idealRange,float maxRange, 
            out Vector3 newTargetPos)
        {
            float desiredRange = idealRange;
            PositionedRectangle ourNewPosition = null;

                PositionedRectangle[] rects = new PositionedRectangle[otherGroups.Count];
                for (int i = 0; i < otherGroups.Count; ++i)
                {
                    Formation f = otherGroups[i].Formation;
                    Vector2 dims = f.Dimensions;
                    Vector2 pos = new Vector2(f.TargetPos.X, f.TargetPos.Y);
                    // Other groups are checked at their destinations and facings, not their
                    // current positions.
                    rects[i] = new PositionedRectangle(dims, pos, f.TargetDir);
                }

                Vector3 attackDir = Formation.Center - targetPos;
                attackDir.Z = 0;
                float distSqrd = attackDir.LengthSquared();
                attackDir.Normalize();

                bool retry = false;
                bool intersected = false;
                int tries = 0;
                do
                {
                    intersected = false;

                    newTargetPos = targetPos + attackDir * idealRange;
                    newTargetPos.Z = 0;

                    // Angle of the direction from our spot toward the target, so that the
                    // rectangle faces the target.
                    float angle = -(float)Math.Atan2(-attackDir.Y, -attackDir.X);
                    PositionedRectangle newPosition = new PositionedRectangle(Formation.Dimensions, new Vector2(newTargetPos.X, newTargetPos.Y), angle);

                    if (tries == 0)
                        ourNewPosition = newPosition;

                    ++tries;

                    for (int i = 0; i < otherGroups.Count; ++i)
                    {
                        if (newPosition.Intersects(rects[i]))
                        {
                            Vector3 otherAttackDir = otherGroups[i].Formation.Center - targetPos;
                            otherAttackDir.Z = 0;
                            float tDistSqrd = otherAttackDir.LengthSquared();
                            // We give way only to groups nearer the target. At equal distance
                            // neither group steps back.
                            if (distSqrd > tDistSqrd)       //which of us is closer to the target
                            {
                                intersected = true;
                                break;
                            }
                        }
                    }

                    if (intersected)
                    {
                        // Example with idealRange 1000 and maxRange 2500: spots at 1000, 1500,
                        // 2000 and 2500 are tried. Then 3000 exceeds the limit and triggers the
                        // lineup step.
                        float newDist = idealRange + 500;
                        if(newDist > maxRange)
                        {
                            bool fail = false;
                            if (retry == false)
                            {
                                // The lineup is tried only once per call. After a success, retry
                                // is set so the next overflow settles at the desired range; a
                                // failure settles at once.
                                int count = FindGroupToLineUpBehind(otherGroups, rects, targetPos, ourNewPosition);
                                if (count != -1)
                                {
                                    idealRange = desiredRange;
                                    Formation f = otherGroups[count].Formation;
                                    attackDir = f.Center - targetPos;
                                    attackDir.Z = 0;
                                    attackDir.Normalize();
                                }
                                else
                                {
                                    fail = true;
                                }
                            }

                            if (retry || fail)
                            {
                                // Settling keeps the current direction at the original desired
                                // range, even if that spot overlaps another group.
                                idealRange = desiredRange;
                                newTargetPos = targetPos + attackDir * idealRange;
                                newTargetPos.Z = 0;
                                intersected = false;
                            }
                            else
                                retry = true;
                        }
                        else
                        {
                            idealRange = newDist;
                        }
                    }

                } while (intersected == true);
            return idealRange;

        }

        /// <summary>
        /// Returns the index of the other group nearest the target that is no farther than us. Its
        /// approach must be within 60 degrees (dot of 0.5) of ours and its planned rectangle must
        /// overlap ourRect. Returns −1 if none qualify.
        /// </summary>
        private int FindGroupToLineUpBehind(
            List<Group> otherGroups, PositionedRectangle[] rects, 
            Vector3 targetPos, PositionedRectangle ourRect)
        {
            Vector3 ourAttackDir = targetPos - Formation.Center;
            ourAttackDir.Z = 0;
            float distSqrd = ourAttackDir.LengthSquared();
            ourAttackDir.Normalize();

            //we're specifically looking for a formation that is;
            //closer than us to the target
            //its attack direction is as close to ours as possible
            //within 60 degrees of us

            int bestCount = -1;
            float bestTargetDist = float.MaxValue;
            for (int i = 0; i < otherGroups.Count; ++i)
            {
                Formation f = otherGroups[i].Formation;

                Vector3 attackDir = targetPos - f.Center;
                attackDir.Z = 0;
                float tDistSqrd = attackDir.LengthSquared();
                if (tDistSqrd >= bestTargetDist || tDistSqrd > distSqrd)
                    continue;
                
                attackDir.Normalize();

                if (Vector3.Dot(ourAttackDir, attackDir) < 0.5f)
                    continue;

                if (rects[i].Intersects(ourRect) ==false)
                    continue;

                bestTargetDist = tDistSqrd;
                bestCount = i;
                
            }

            return bestCount;
        }

        #endregion

        #region Attack Ground Group
        /// <summary>
        /// Attacks a ground group's destination, or the centre of its units if it has none. It
        /// closes to a radius from the ground range and then stops once, with the same retarget and
        /// hold rules as DoAttackGroup.
        /// </summary>
        private void DoAttackGroundGroup()
        {
            float as_dist = Formation.CalcStopDistance(Ships);

            Vector3 pos = GroundGroupToAttack.Dest ?? GroundGroup.CalcCenter(GroundGroupToAttack.Units);

            // The horizontal reach comes from Pythagoras on the ground range and the point's
            // height. Long-range groups then use with_dist − 1000, others 1000, capped at
            // with_dist.
            float wantedDist = IdealGroundWeaponRange * IdealGroundWeaponRange - pos.Z * pos.Z;
            wantedDist = (float)Math.Sqrt(wantedDist);
            float with_dist = (float)wantedDist - 500;

            float circleRadius;

            if (LongRangeGround)
            {
                circleRadius = with_dist - 1000;
            }
            else
            {
                circleRadius = 1000;
            }
            if (circleRadius > with_dist)
                circleRadius = with_dist;

            pos.Z = 0;

            bool retarget = false;

            Vector3 dir = pos - Formation.Center;
            float distToTarget = dir.Length();

            List<Group> otherAttackers = new List<Group>();
            foreach (Group g in Battle.Current.Groups)
            {
                if (g != this && g.GroundGroupToAttack == GroundGroupToAttack)
                {
                    otherAttackers.Add(g);
                }
            }

            //if some formations have the same target, we need to find a point that works for all of them
            Vector3 newTargetPos;
            if (otherAttackers.Count > 0)
            {
                circleRadius = AdjustEngagementDistance(otherAttackers, pos, circleRadius, with_dist, out newTargetPos);
            }

            if (distToTarget > (circleRadius + as_dist) && retarget == false)
            {
                //recalculate formation movement (to avoid jitter)
                
                if (retarget==false && dir.LengthSquared() > 4 * (Formation.TargetPos - Formation.Center).LengthSquared())
                    retarget = true;

                Vector3 pt = Formation.TargetPos - Formation.Center;
                if (retarget == false)
                {
                    pt.Normalize();
                    Vector3 t = dir;
                    t.Normalize();
                    if (Vector3.Dot(pt, t) < 0.98f)
                        retarget = true;
                }

                if (retarget)
                {
                    int firingAtUs = CountNumberShootingAt(GroundGroupToAttack);
                    if ((float)firingAtUs / (float)Ships.Count > 0.5f)
                    {
                        retarget = false;
                    }
                }

                if (retarget == false)
                {
                    Vector3 ca = (pos - Formation.TargetPos);
                    // The zero check avoids normalizing a zero vector when the destination already
                    // sits on the point.
                    if (ca != Vector3.Zero)
                    {
                        Vector3 t = dir;
                        t.Normalize();
                        ca.Normalize();
                        if (Vector3.Dot(t, ca) < 0.86f)
                        {
                            retarget = true;
                        }
                    }
                }

                if (retarget)
                {
                    if (distToTarget > 12000)
                        Formation.MoveTo(pos, true);
                    else
                        Formation.MoveTo(pos, false);
                }

                approaching = true;
            }
            else
            {
                if (approaching || retarget)
                {
                    if (approaching)
                    {
                        Formation.Stop();
                        approaching = false;
                    }
                }
            }    
        }
        #endregion

        /// <summary>
        /// Recomputes air and ground range figures from every weapon set, using each set's first
        /// weapon. Example: air ranges 3000 and 6000 give ideal 3000. If the 6000 set is
        /// long-range, the ideal becomes 6000. With no air weapons the max is 0 and the ideal is
        /// float.MaxValue.
        /// </summary>
        private void FindWeaponRanges()
        {
            float maxWeaponRange = 0;
            float maxGroundWeaponRange = 0;
            float closestWeaponRange = float.MaxValue;
            float closestGroundWeaponRange = float.MaxValue;
            LongRangeAir = LongRangeGround = false;

            foreach (BShip s in Ships)
            {
                foreach (WeaponSet gun in s.WeaponSets)
                {
                    Weapon w = gun.Weapons[0];
                    if (w.AirAttack > 0)
                    {
                        if (w.Range > maxWeaponRange)
                            maxWeaponRange = w.Range;
                        if (w.Range < closestWeaponRange)
                            closestWeaponRange = w.Range;
                    }

                    if (w.GroundAttack > 0)
                    {
                        if (w.Range > maxGroundWeaponRange)
                            maxGroundWeaponRange = w.Range;
                        if (w.Range < closestGroundWeaponRange)
                            closestGroundWeaponRange = w.Range;
                    }

                    if (gun.LongRange)
                    {
                        if (w.AirAttack > 0)
                            LongRangeAir = true;
                        if (w.GroundAttack > 0)
                            LongRangeGround = true;
                    }
                }
            }

            MaxAirWeaponRange = maxWeaponRange;
            MaxGroundWeaponRange = maxGroundWeaponRange;
            IdealAirWeaponRange = LongRangeAir ? MaxAirWeaponRange : closestWeaponRange;
            IdealGroundWeaponRange = LongRangeGround ? MaxGroundWeaponRange : closestGroundWeaponRange;
        }

        /// <summary>
        /// Drops every weapon set's current target; the target setters call this whenever the
        /// group's order changes.
        /// </summary>
        private void ClearTargets()
        {
            foreach (BShip s in Ships)
            {
                foreach (WeaponSet w in s.WeaponSets)
                {
                    w.ClearTarget();
                }
            }
        }
    }
}

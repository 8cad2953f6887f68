/*
 * Runs the battle screen: it owns the 3D viewer, the overlay panels and the selection state, turns
 * mouse and key input into orders for the active team's ships and ground units, and drives the
 * battle loop from a timer callback. Each tick of that callback advances the simulation by a fixed
 * step, redraws the viewer every so many ticks and exits to the results screen when the battle is
 * over. Air units (ships and groups) and ground units (units and ground groups) are kept in
 * separate selection lists, and only one of the two kinds is selected at a time. Orders are only
 * ever given to groups, so loose selected units are first gathered into a new group. The
 * constructor must run InitComponents before ActiveTeam is set, because the ActiveTeam setter and
 * the selection methods use the group list and the formation bar.
 */
using Armada2526.CoreTypes;
using Armada2526.Battle.Graphix;
using Armada2526.SharedUI;
using Cydato;
using Cydato.Forms;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using SlimDX;
using Armada2526.Sound;
using Armada2526.D3DGraphics;
using Armada2526.HelpAndAdvice;
using Armada2526.CoreGame;
using IrrKlang;

namespace Armada2526.Battle.UI
{
    internal class MainBattlePanel : ArmadaFullScreenControl
    {
        /// <summary>
        /// Length of one timer tick at normal speed, and also the fixed simulation step:
        /// UpdateBattle always advances by 40 * 0.001 = 0.04 s, so 25 ticks run per second at
        /// normal speed. Turbo shortens the real interval but never changes the step.
        /// </summary>
        public const int MillisecondsPerFrame = 40;
        Battle _battle;

        private int _fps = 1;
        /// <summary>
        /// Counts only the ticks on which the panel was visible. It chooses which ticks redraw the
        /// viewer and when the frame rate is measured.
        /// </summary>
        private int _frameOount = 0;
        /// <summary>
        /// The viewer redraws only on ticks where the frame count is a multiple of this value. With
        /// 3, only every third tick redraws.
        /// </summary>
        private int _framesPerViewRefresh = 1;
        /// <summary>
        /// Divides the tick interval in MilliSecondsToNextUpdate. 1 is normal speed, 3 is turbo,
        /// and 0 means one tick per millisecond while the battle is being ended quickly.
        /// </summary>
        private int _speedMultiplier = 1;
        private bool _showFrameRate;
        private bool _paused = false;
        private bool _battleEnding = false;

        /// <summary>
        /// The team whose units the player can select and command. Null means no orders can be
        /// given (see CanGiveOrders).
        /// </summary>
        private BattleTeam _activeTeam;

        /// <summary>
        /// Ships selected one by one. A ship that belongs to a selected group is never kept here as
        /// well: Select(Group) removes the group's ships from this list, and Select(BShip) refuses
        /// ships already covered by a selected group.
        /// </summary>
        private List<BShip> _selectedShips = new List<BShip>();
        private List<Group> _selectedGroups = new List<Group>();
        private List<BGroundUnit> _selectedGroundUnits = new List<BGroundUnit>();
        private List<GroundGroup> _selectedGroundGroups = new List<GroundGroup>();
        
        Stopwatch stopWatch = new Stopwatch();

        Label frameRateDisplay = new Label();

        FormationBar formationBar;
        TimerPanel timerPanel;
        public GroupList groupList;

        HelpAndAdvice.AdvisorControl advisorControl;
        HelpAndAdvice.AdviceWindow adviceWindow;

        /// <summary>
        /// Set by KeyDownHandler when a key binding or the camera used the key. KeyPressHandler
        /// then marks the following character event as handled.
        /// </summary>
        protected bool lastKeyHandled;

        private bool leftButtonDown = false;
        private bool rightButtonDown = false;
        /// <summary>
        /// Point on the battle plane under the cursor when the right button went down. A right drag
        /// uses it as the formation's anchor.
        /// </summary>
        private Vector3 rightButtonDown3DPos;
        private Vector3 rightButtonDownGroundPos;
        /// <summary>
        /// True when the right-button press landed on the planet. Ground proxies and ground drag
        /// orders are only built when this is set.
        /// </summary>
        private bool rightButtonDownOnGround = false;
        private Point rightButtonDownPixel;
        /// <summary>
        /// True once the right button has moved far enough from its press point to count as a drag.
        /// While it is true, UpdateProxies redraws placement markers on every mouse move.
        /// </summary>
        private bool rightDrag = false;
        /// <summary>
        /// Set when a left click or the cursor leaving the viewer aborts a right drag, so that the
        /// next right-button release gives no order.
        /// </summary>
        private bool dragCancelled = false;
        /// <summary>
        /// Set by the click and double-click handlers. RightButtonUp reads it to choose between a
        /// formed and an unformed move.
        /// </summary>
        private bool lastClickWasDouble = false;

        /// <summary>
        /// Group that a single click on one of its ships selected. A following Ctrl+double-click
        /// undoes that group selection.
        /// </summary>
        private Group lastGroupSelected;
        private GroundGroup lastGroundGroupSelected;

        /// <summary>
        /// Ships of the clicked group that were selected one by one before the group was selected.
        /// A Ctrl+double-click selects them again after unselecting the group.
        /// </summary>
        private List<BShip> keepSelected = new List<BShip>();
        private List<BGroundUnit> groundKeepSelected = new List<BGroundUnit>();

        private bool uiHidden = false;

        private bool _showWeaponRanges = false;

        #region shortcuts

        /// <summary>
        /// Every key binding of the battle screen. KeyDownHandler and KeyUpHandler pass this list
        /// to KeyBinding for dispatch. SetKeyShortcuts fills it, and the public SC_ fields keep
        /// references to the bindings it creates.
        /// </summary>
        private List<Cydato.Forms.KeyBinding> _keyShortcuts = new List<Cydato.Forms.KeyBinding>();

        // Formation Shortcuts
        public KeyBinding SC_FormationCircle, SC_FormationCaracole, SC_FormationLineAbreast,
            SC_Lines1, SC_Lines2, SC_Lines3, SC_Lines4, SC_IncreaseLines, SC_DecreaseLines,
            SC_OrderClose, SC_OrderLoose, SC_OrderOpen, SC_IncreaseSpacing, SC_DecreaseSpacing, SC_AIControl;

        public KeyBinding SC_Stop, SC_Group, SC_SelectAll, SC_CenterView, SC_EndBattle,
            SC_Retreat, SC_LaunchAction, SC_ShowInfo, SC_ShowKeys, SC_Pause, SC_Turbo;

        public KeyBinding SC_ToggleShipCam, SC_ToggleTrackerCam, SC_SetNormalCam,
                        SC_AllowColorShips, SC_ToggleRangeDisplay, SC_ToggleUI;

        #endregion shortcuts

        /// <summary>
        /// Builds the battle screen for a battle. The order of steps matters: the key bindings and
        /// ShowFrameRate are set before InitComponents, which reads ShowFrameRate to hide the
        /// frame-rate label. ActiveTeam is set only after the panels exist. The screen starts in
        /// deployment mode, takes the first human team as the active team, and registers
        /// RegularEventCallback so that it runs every MillisecondsPerFrame ms.
        /// </summary>
        public MainBattlePanel(Battle b)
        {
            // The static Current always points to the most recently constructed panel.
            _current = this;
            _battle = b;

            ShowFrameRate = Properties.Settings.Default.ShowFrameRate;
            AllowColoredShips = true;
            SetKeyShortcuts();

            this.SuspendLayout();
            InitComponents();
            this.ResumeLayout();

            this.BackColor = Color.DarkGray;

            this.TransitionEffect = SharedUI.Transition.Effects.Default;

            this.Deploying = true;

            // If no team has a human player, ActiveTeam stays null and the screen cannot give
            // orders.
            foreach (BattleTeam team in this.Battle.Teams)
            {
                if (team.Player.Human)
                {
                    this.ActiveTeam = team;
                    this.CenterViewForTeam();
                    break;
                }
            }

            Armada.RegularEvents.Add(new RegularCallback.Callback(this.RegularEventCallback), MillisecondsPerFrame);
        }

        /// <summary>
        /// Creates the overlay panels and the 3D viewer. WinForms puts controls added earlier in
        /// front of controls added later, so adding the viewer last keeps the advisor, frame-rate
        /// label, formation bar, timer and group list drawn on top of it. The CameraController is
        /// created after the viewer because it is built from the viewer, and all mouse events of
        /// the viewer are routed to handlers in this class.
        /// </summary>
        private void InitComponents()
        {
            this.advisorControl = new AdvisorControl();
            this.Controls.Add(advisorControl);

            this.adviceWindow = new AdviceWindow(true);
            // The speech window is placed from the "AdvisorControl" panel descriptor and starts
            // hidden until advice is shown.
            this.adviceWindow.Location = PanelDescriptor.GetDescriptor("AdvisorControl").GetPoint("SpeechPanelPos");
            this.Controls.Add(adviceWindow);
            this.adviceWindow.Hide();
            
            this.Controls.Add(frameRateDisplay);
            if (!ShowFrameRate) frameRateDisplay.Hide();

            formationBar = new FormationBar(this);
            this.Controls.Add(formationBar);

            timerPanel = new TimerPanel(this);
            timerPanel.TimeLeft = (int)this.Battle.TimeLeft;
            this.Controls.Add(timerPanel);

            groupList = new GroupList(this);
            this.Controls.Add(groupList);

            this.BattleViewer = new BattleViewer();
            this.Controls.Add(this.BattleViewer);
            this.BattleViewer.MouseWheel += new MouseEventHandler(battleViewer_MouseWheel);
            this.BattleViewer.MouseDown += new MouseEventHandler(battleViewer_MouseDown);
            this.BattleViewer.MouseUp += new MouseEventHandler(battleViewer_MouseUp);
            this.BattleViewer.MouseMove += new MouseEventHandler(BattleViewer_MouseMove);
            this.BattleViewer.MouseEnter += new EventHandler(BattleViewer_Enter);
            this.BattleViewer.MouseClick += new MouseEventHandler(BattleViewer_MouseClick);
            this.BattleViewer.MouseDoubleClick += new MouseEventHandler(BattleViewer_MouseDoubleClick);
            this.BattleViewer.MouseLeave += new EventHandler(BattleViewer_MouseLeave);
            this.BattleViewer.Leave += new EventHandler(BattleViewer_Leave);
            this.CameraController = new CameraController(this.BattleViewer);
        }

        public Battle Battle
        {
            get { return _battle; }
        }

        public bool Deploying { get; private set; }

        public int FPS
        {
            get { return _fps; }
            protected set { _fps = value; }
        }

        public int FrameCount
        {
            get { return _frameOount; }
            protected set { _frameOount = value; }
        }

        public bool ShowFrameRate
        {
            get { return _showFrameRate; }
            set { _showFrameRate = value; }
        }

        public bool Paused
        {
            get { return _paused; }
            // The timer panel is told about every change so its pause indicator stays in step with
            // the flag.
            set { _paused = value; timerPanel.UpdatePauseStatus(_paused); }
        }

        public int FramesPerViewRefresh
        {
            get { return _framesPerViewRefresh; }
            set { _framesPerViewRefresh = value; }
        }

        public int SpeedMultiplier
        {
            get { return _speedMultiplier; }
            set { _speedMultiplier = value; }
        }

        public List<BShip> SelectedShips
        {
            get { return _selectedShips; }
            protected set { _selectedShips = value; }
        }

        public List<Group> SelectedGroups
        {
            get { return _selectedGroups; }
            protected set { _selectedGroups = value; }
        }

        public List<BGroundUnit> SelectedGroundUnits
        {
            get { return _selectedGroundUnits; }
            protected set { _selectedGroundUnits = value; }
        }

        public List<GroundGroup> SelectedGroundGroups
        {
            get { return _selectedGroundGroups; }
            protected set { _selectedGroundGroups = value; }
        }

        public List<KeyBinding> KeyShortcuts
        {
            get { return this._keyShortcuts; }
        }

        public bool BattleEnding
        {
            get { return _battleEnding; }
            set
            {
                // Only a real change reaches timerPanel.EndBattle, so setting true twice tells the
                // panel only once.
                if (value != _battleEnding)
                {
                    _battleEnding = value;
                    timerPanel.EndBattle();
                }
            }
        }

        /// <summary>
        /// Switching the active team clears the group list and the whole selection. For a non-null
        /// team it then refills the list with that team's air and ground groups and recomputes
        /// Hidden on every ship, defence and ground unit through ShouldBeHidden. Setting the same
        /// team again does nothing.
        /// </summary>
        public BattleTeam ActiveTeam
        {
            get { return _activeTeam; }
            set
            {
                if (value == _activeTeam)
                    return;

                _activeTeam = value;
                groupList.Clear();
                UnSelectAll();

                if (value == null)
                    return;

                groupList.Clear();

                foreach (Group g in this.Battle.Groups)
                    if (g.Team == ActiveTeam)
                        groupList.AddGroup(g);

                foreach (GroundGroup g in this.Battle.GroundGroups)
                    if (g.Team == ActiveTeam)
                        groupList.AddGroup(g);

                // vis/invisibilize stuff

                foreach (BShip ship in this.Battle.Ships)
                    ship.Hidden = ship.ShouldBeHidden();

                foreach (BDefence d in this.Battle.Defences)
                    d.Hidden = d.ShouldBeHidden();

                foreach (BGroundUnit gu in this.Battle.GroundUnits)
                    gu.Hidden = gu.ShouldBeHidden();
            }
        }

        /// <summary>
        /// Right-button orders and right drags are refused while no team is active.
        /// </summary>
        public bool CanGiveOrders { get { return _activeTeam != null; } }

        public BattleViewer BattleViewer { get; private set; }
        public CameraController CameraController { get; private set; }

        public bool ShowWeaponRanges
        {
            get { return _showWeaponRanges; }
            set
            {
                // Markers are only added or removed when the value changes. Turning the display on
                // draws markers for the whole current selection at once; turning it off removes
                // every weapon range marker from the renderer.
                if (value != _showWeaponRanges)
                {
                    _showWeaponRanges = value;

                    if (!value) RemoveWeaponRangeMarkers();
                    else ShowWeaponRangeMarkersForSelected();
                }
            }
        }

        public bool AllowColoredShips {get; set;}

        private static MainBattlePanel _current = null;
        public static MainBattlePanel Current { get { return _current; } }

        private void ToggleColoredShipsAllowed()
        {
            Sound2D.PlayUI("DefaultButton");
            this.AllowColoredShips = !this.AllowColoredShips;
        }

        private void ToggleWeaponRangeDisplay()
        {
            Sound2D.PlayUI("DefaultButton");
            ShowWeaponRanges = !ShowWeaponRanges;
        }


        #region Unit Selection

        /// <summary>
        /// Selects one ship. Any ground selection is cleared first, because air and ground are
        /// never selected together, and without add the air selection is replaced. If the ship is
        /// part of an already selected group, the method returns early, so a ship is never both
        /// listed on its own and covered by its group.
        /// </summary>
        public void Select(BShip s, bool add)
        {
            UnSelectAllGround();
            if (!add) this.UnSelectAllShips();

            foreach (Group g in SelectedGroups)
                if (g.Ships.Contains(s))
                    return; //it's already in a selected group !
            
            SelectedShips.Add(s);
            s.Selected = true;

            if (ShowWeaponRanges) AddWeaponRangeMarkers(s);

            formationBar.UpdateButtons();
            groupList.UpdateAllGroups();
        }

        /// <summary>
        /// Selects a whole air group. The group takes precedence over its members: any of its ships
        /// selected one by one are moved out of SelectedShips. Weapon range markers are then added
        /// for every ship in the group.
        /// </summary>
        public void Select(Group g, bool add)
        {
            UnSelectAllGround();
            if (!add) this.UnSelectAllShips();

            foreach (BShip s in g.Ships) //group precedes ship
                if (SelectedShips.Contains(s))
                    SelectedShips.Remove(s);

            SelectedGroups.Add(g);
            g.Selected = true;

            if (ShowWeaponRanges)
                foreach (BShip s in g.Ships)
                    AddWeaponRangeMarkers(s);

            formationBar.UpdateButtons();
            groupList.UpdateAllGroups();
        }

        /// <summary>
        /// Selects one ground unit. It mirrors Select(BShip): the air selection is cleared, and a
        /// unit already covered by a selected ground group is left out.
        /// </summary>
        public void Select(BGroundUnit g, bool add)
        {
            UnSelectAllShips();
            if (!add) this.UnSelectAllGround();

            foreach (GroundGroup gg in SelectedGroundGroups)
                if (gg.Units.Contains(g))
                    return; //it's already in a selected group !
            
            SelectedGroundUnits.Add(g);
            g.Selected = true;

            if (ShowWeaponRanges) AddWeaponRangeMarkers(g);

            formationBar.UpdateButtons();
            groupList.UpdateAllGroups();
        }

        /// <summary>
        /// Selects a ground group and takes its members out of SelectedGroundUnits, in the same way
        /// as the air version. The group list entry is refreshed on its own only when the group
        /// belongs to the active team, and then all entries are refreshed.
        /// </summary>
        public void Select(GroundGroup g, bool add)
        {
            UnSelectAllShips();
            if (!add) this.UnSelectAllGround();

            foreach (BGroundUnit u in g.Units) //group precedes
                if (SelectedGroundUnits.Contains(u))
                    SelectedGroundUnits.Remove(u);

            SelectedGroundGroups.Add(g);
            g.Selected = true;

            if (ShowWeaponRanges)
                foreach (BGroundUnit u in g.Units)
                    AddWeaponRangeMarkers(u);

            formationBar.UpdateButtons();
            groupList.Invalidate();

            if (g.Team == this.ActiveTeam)
                groupList.UpdateGroup(g);

            groupList.UpdateAllGroups();
        }

        /// <summary>
        /// Clears both the air and the ground selection.
        /// </summary>
        public void UnSelectAll()
        {
            UnSelectAllShips();
            UnSelectAllGround();
        }

        /// <summary>
        /// Clears each group's and ship's Selected flag and removes their range markers. The lists
        /// are replaced with new empty lists rather than cleared, so a caller that kept a reference
        /// to the old list still sees the old contents.
        /// </summary>
        public void UnSelectAllShips()
        {
            foreach (Group g in SelectedGroups)
            {
                g.Selected = false;

                if (ShowWeaponRanges)
                    foreach (BShip s in g.Ships)
                        RemoveWeaponRangeMarkers(s);
            }
            SelectedGroups = new List<Group>();

            foreach (BShip s in SelectedShips)
            {
                s.Selected = false;
                if (ShowWeaponRanges) RemoveWeaponRangeMarkers(s);
            }
            SelectedShips = new List<BShip>();

            formationBar.UpdateButtons();
            groupList.UpdateAllGroups();
        }

        /// <summary>
        /// Ground counterpart of UnSelectAllShips. It also replaces both lists with new empty ones.
        /// </summary>
        public void UnSelectAllGround()
        {
            foreach (BGroundUnit u in SelectedGroundUnits)
            {
                u.Selected = false;
                if (ShowWeaponRanges) RemoveWeaponRangeMarkers(u);
            }
            SelectedGroundUnits = new List<BGroundUnit>();

            foreach (GroundGroup g in SelectedGroundGroups)
            {
                g.Selected = false;
                if (ShowWeaponRanges)
                    foreach (BGroundUnit u in g.Units)
                        RemoveWeaponRangeMarkers(u);
            }
            SelectedGroundGroups = new List<GroundGroup>();

            formationBar.UpdateButtons();
            groupList.UpdateAllGroups();
        }

        /// <summary>
        /// Removing a ship that is not in SelectedShips is harmless: the list stays as it was, and
        /// only the ship's flag and range markers are cleared. DoBioAttack and DoAsteroidAttack
        /// rely on this when they unselect ships that belong to groups.
        /// </summary>
        public void UnSelect(BShip s)
        {
            this.SelectedShips.Remove(s);
            s.Selected = false;
            if (ShowWeaponRanges) RemoveWeaponRangeMarkers(s);
            formationBar.UpdateButtons();
        }

        public void UnSelect(Group g)
        {
            this.SelectedGroups.Remove(g);
            g.Selected = false;

            if (ShowWeaponRanges)
                foreach (BShip s in g.Ships)
                    RemoveWeaponRangeMarkers(s);

            formationBar.UpdateButtons();
            groupList.UpdateGroup(g);
        }

        public void UnSelect(GroundGroup g)
        {
            this.SelectedGroundGroups.Remove(g);
            g.Selected = false;

            if (ShowWeaponRanges)
                foreach (BGroundUnit u in g.Units)
                    RemoveWeaponRangeMarkers(u);

            formationBar.UpdateButtons();
            groupList.UpdateGroup(g);
        }

        public void UnSelect(BGroundUnit g)
        {
            this.SelectedGroundUnits.Remove(g);
            g.Selected = false;
            if (ShowWeaponRanges) RemoveWeaponRangeMarkers(g);
            formationBar.UpdateButtons();
        }

        /// <summary>
        /// Binds a number key to a group. The number is first taken away from whichever active-team
        /// group held it, so each number points to at most one group.
        /// </summary>
        private void AssignSelectionNumber(Group g, int n)
        {
            ClearSelectionNumber(n);
            g.SelectionNumber = n;
            groupList.UpdateGroup(g);
        }

        private void AssignSelectionNumber(GroundGroup g, int n)
        {
            ClearSelectionNumber(n);
            g.SelectionNumber = n;
            groupList.UpdateGroup(g);
        }

        /// <summary>
        /// Resets to 0 the selection number of every active-team air or ground group that holds n;
        /// 0 means no number. Groups of other teams are not touched.
        /// </summary>
        private void ClearSelectionNumber(int n)
        {
            foreach (Group g in this.Battle.Groups)
            {
                if (g.Team != this.ActiveTeam) continue;

                if (g.SelectionNumber == n)
                {
                    g.SelectionNumber = 0;
                    groupList.UpdateGroup(g);
                }
            }

            foreach (GroundGroup g in this.Battle.GroundGroups)
            {
                if (g.Team != this.ActiveTeam) continue;
                if (g.SelectionNumber == n)
                {
                    g.SelectionNumber = 0;
                    groupList.UpdateGroup(g);
                }
            }
        }

        /// <summary>
        /// Handles Shift+digit. Selected groups are numbered one after another in group-list order,
        /// starting at n, and the loop stops once the next number would pass 10. Example: Shift+8
        /// with three selected groups gives them 8, 9 and 10. Ground groups continue from the
        /// number the air loop reached.
        /// </summary>
        private void AssignSelectionNumbers(int n)
        {
            if (this.SelectedGroups.Count != 0)
            {
                List<Group> glist = groupList.GetGroupList();
                foreach (Group g in glist)
                {
                    if (!g.Selected) 
                        continue;
                    AssignSelectionNumber(g, n);
                    if (++n > 10) 
                        break;
                }
            }

            if (this.SelectedGroundGroups.Count != 0)
            {
                List<GroundGroup> ggList = groupList.GetGroundGroupList();
                foreach (GroundGroup g in ggList)
                {
                    if (!g.Selected)
                        continue;
                    AssignSelectionNumber(g, n);
                    if (++n > 10) 
                        break;
                }
            }
        }

        /// <summary>
        /// Selects the first active-team group holding number n. Air groups are searched before
        /// ground groups, and with add the group joins the current selection instead of replacing
        /// it.
        /// </summary>
        public void SelectByNumber(int n, bool add)
        {
            foreach (Group g in this.Battle.Groups)
            {
                if (g.Team != this.ActiveTeam) continue;

                if (g.SelectionNumber == n)
                {
                    this.Select(g, add);
                    return;
                }
            }

            foreach (GroundGroup g in this.Battle.GroundGroups)
            {
                if (g.Team != this.ActiveTeam) continue;
                if (g.SelectionNumber == n)
                {
                    this.Select(g, add);
                    return;
                }
            }
        }

        #endregion

        /// <summary>
        /// Copies the battle's remaining time to the timer panel as a whole number.
        /// </summary>
        public void UpdateTimer()
        {
            timerPanel.TimeLeft = (int)this.Battle.TimeLeft;
        }

        #region Object Picking

        /// <summary>
        /// Picks the first object hit by a ray from start along dir. If the first pass finds
        /// nothing, a second pass with a margin of 1.3 instead of 1 is tried, so near misses still
        /// select something. Both passes use the viewer's high-visibility mode setting.
        /// </summary>
        public MilitaryObject GetClickedObject(Vector3 start, Vector3 dir)
        {
            bool highVis = this.BattleViewer.UseHighVisMode();

            MilitaryObject mo = this.Battle.FirstIntersectedObject(start, dir, true, 1f /* 1m extra */, highVis);

            if (mo != null) return mo;

            mo = this.Battle.FirstIntersectedObject(start, dir, true, 1.3f, highVis);

            return mo;
        }

        #endregion

        #region Attack/Formation Changes

        public void SetFormationCircle()
        {
            SetFormation(new FormationCircle());
        }

        public void SetFormationEllipse()
        {
            SetFormation(new FormationEllipse());
        }

        public void SetFormationFigure8()
        {
            SetFormation(new FormationFigure8());
        }

        public void SetFormationFocus()
        {
            SetFormation(new FormationFocus8());
        }

        public void SetFormationCaracole()
        {
            SetFormation(new FormationCaracole());
        }

        public void SetFormationLineAbreast()
        {
            SetFormation(new FormationLineAbreast());
        }

        /// <summary>
        /// Gives every selected, non-retreating air group a new formation of the same type as
        /// newFormation; only the type of the argument is used, and each group gets its own
        /// instance from Formation.Create. Loose selected ships are grouped first, so they receive
        /// the formation too. During deployment the group's ships are taken off the object grid and
        /// the new formation is placed at the old target position and facing. In battle the group
        /// simply switches formation.
        /// </summary>
        public void SetFormation(Formation newFormation)
        {
            GroupBeforeFormation();

            foreach (Group g in this.SelectedGroups)
            {
                if (g.IsRetreating) continue;

                Formation f = Formation.Create(newFormation.GetType());

                if (Deploying)
                {
                    Vector3 targetPos = g.Formation.TargetPos;
                    Vector3 dir = g.Formation.Dir3;
                    //for now, forget about redeploying, just pick it up and place it
                    foreach (BShip s in g.Ships)
                        Armada2526.Battle.Battle.Current.MObjectGrid.RemoveObject(s, s.Pos3, s.Radius);

                    g.SetNewFormation(f);
                    g.Formation.Deploy(targetPos, dir);
                }
                else
                {
                    g.SetNewFormation(f);
                }
            }

            Armada2526.Sound.Sound2D.PlayUI("FormationChange");
            formationBar.UpdateButtons();
        }

        public void SetLines1()
        {
            this.SetLines(1);
        }

        public void SetLines2()
        {
            this.SetLines(2);
        }

        public void SetLines3()
        {
            this.SetLines(3);
        }

        public void SetLines4()
        {
            this.SetLines(4);
        }

        /// <summary>
        /// Sets the line count on each selected, non-retreating group. Only during deployment is
        /// the formation redeployed at once; in battle the new value is just stored in the
        /// formation.
        /// </summary>
        public void SetLines(int n)
        {
            foreach (Group g in this.SelectedGroups)
            {
                if (g.IsRetreating) continue;

                g.Formation.NumLines = n;

                if (Deploying)
                {
                    g.Formation.Redeploy();
                }
            }

            Armada2526.Sound.Sound2D.PlayUI("FormationChange");
            formationBar.UpdateButtons();
        }

        /// <summary>
        /// Adds one line per group, but never beyond MaxLinesAllowed. Groups already at the maximum
        /// are skipped, while the sound and the button refresh still happen.
        /// </summary>
        public void IncreaseLines()
        {
            foreach (Group g in this.SelectedGroups)
            {
                if (g.IsRetreating)
                    continue;

                if (g.Formation.NumLines < g.Formation.MaxLinesAllowed)
                {
                    g.Formation.NumLines++;
                    if (Deploying)
                    {
                        g.Formation.Redeploy();
                    }
                }
            }
            Armada2526.Sound.Sound2D.PlayUI("FormationChange");
            formationBar.UpdateButtons();
        }

        /// <summary>
        /// Removes one line per group, but never below MinLinesAllowed.
        /// </summary>
        public void DecreaseLines()
        {
            foreach (Group g in SelectedGroups)
            {
                if (g.IsRetreating) continue;
                if (g.Formation.NumLines > g.Formation.MinLinesAllowed)
                {
                    g.Formation.NumLines--;
                    if (Deploying)
                    {
                        g.Formation.Redeploy();
                    }
                }
            }
            Armada2526.Sound.Sound2D.PlayUI("FormationChange");
            formationBar.UpdateButtons();
        }

        public void SetCloseOrder()
        {
            SetSpacing(Formation.FormationSpacing.Close);
        }

        public void SetLooseOrder()
        {
            SetSpacing(Formation.FormationSpacing.Loose);
        }

        public void SetOpenOrder()
        {
            SetSpacing(Formation.FormationSpacing.Open);
        }

        /// <summary>
        /// Sets one spacing value on all selected, non-retreating groups, and redeploys them when
        /// this happens during deployment.
        /// </summary>
        public void SetSpacing(Formation.FormationSpacing spacing)
        {
            foreach (Group g in this.SelectedGroups)
            {
                if (g.IsRetreating) continue;

                g.Formation.Spacing = spacing;

                if (Deploying)
                {
                    g.Formation.Redeploy();
                }
            }
            Armada2526.Sound.Sound2D.PlayUI("FormationChange");
            formationBar.UpdateButtons();
        }

        /// <summary>
        /// Steps the spacing one value toward Open through the enum's numeric order, which runs
        /// from Close to Open. A group already at Open stays there.
        /// </summary>
        public void IncreaseSpacing()
        {
            foreach (Group g in this.SelectedGroups)
            {
                if (g.IsRetreating)
                    continue;

                if ((int)g.Formation.Spacing < (int)Formation.FormationSpacing.Open)
                {
                    g.Formation.Spacing++;
                    if (Deploying)
                    {
                        g.Formation.Redeploy();
                    }
                }
            }
            Armada2526.Sound.Sound2D.PlayUI("FormationChange");
            formationBar.UpdateButtons();
        }

        /// <summary>
        /// Steps the spacing one value toward Close and stops at Close.
        /// </summary>
        public void DecreaseSpacing()
        {
            foreach (Group g in this.SelectedGroups)
            {
                if (g.IsRetreating)
                    continue;

                if ((int)g.Formation.Spacing > (int)Formation.FormationSpacing.Close)
                {
                    g.Formation.Spacing--;
                    if (Deploying)
                    {
                        g.Formation.Redeploy();
                    }
                }
            }
            Armada2526.Sound.Sound2D.PlayUI("FormationChange");
            formationBar.UpdateButtons();
        }

        /// <summary>
        /// Holding Shift turns the small rotation step into the large one (see RotateFormation).
        /// </summary>
        public void RotateLeft()
        {
            bool fast = (Control.ModifierKeys & Keys.Shift) == Keys.Shift;
            RotateFormation(false, fast);
        }

        public void RotateRight()
        {
            bool fast = (Control.ModifierKeys & Keys.Shift) == Keys.Shift;
            RotateFormation(true, fast);
        }

        /// <summary>
        /// Toggles AI control across the whole selection. Only when every selected group is already
        /// under AI is it turned off; a mixed or all-off selection turns it on. Example: groups
        /// with AI on, off and on become on, on and on. Retreating air groups are skipped, while
        /// ground groups are all changed. The sameness test for ground groups is made separately
        /// from the one for air groups.
        /// </summary>
        public void SetAIControl()
        {
            if (this.SelectedGroups.Count != 0)
            {
                bool control = this.SelectedGroups[0].AiControl;

                bool allAreSame = true;

                foreach (Group g in this.SelectedGroups)
                    allAreSame &= (g.AiControl == control);

                if (allAreSame && control == true)
                {
                    foreach (Group g in this.SelectedGroups)
                    {
                        if (g.IsRetreating) continue;
                        g.AiControl = false;
                    }
                }
                else
                {
                    foreach (Group g in this.SelectedGroups)
                    {
                        if (g.IsRetreating) continue;
                        g.AiControl = true;
                    }
                }
            }

            if (this.SelectedGroundGroups.Count != 0)
            {
                bool control = this.SelectedGroundGroups[0].AiControl;

                bool allAreSame = true;

                foreach (GroundGroup g in this.SelectedGroundGroups)
                    allAreSame &= (g.AiControl == control);

                if (allAreSame && control == true)
                {
                    foreach (GroundGroup g in this.SelectedGroundGroups)
                    {
                        g.AiControl = false;
                    }
                }
                else
                {
                    foreach (GroundGroup g in this.SelectedGroundGroups)
                    {
                        g.AiControl = true;
                    }
                }
            }

            this.formationBar.UpdateButtons();
            this.groupList.UpdateAllGroups();
        }

        /// <summary>
        /// Sets the automatic behaviour of each selected air group, retreating ones included.
        /// Ground groups are not affected.
        /// </summary>
        public void SetBehaviorAttack()
        {
            foreach (Group g in this.SelectedGroups)
            {
                g.AutoBehavior = Group.Behavior.AttackGroup;
            }
            formationBar.UpdateButtons();
        }

        public void SetBehaviorEvade()
        {
            foreach (Group g in this.SelectedGroups)
            {
                g.AutoBehavior = Group.Behavior.AutoEvade;
            }
            formationBar.UpdateButtons();
        }

        public void SetBehaviorNone()
        {
            foreach (Group g in this.SelectedGroups)
            {
                g.AutoBehavior = Group.Behavior.None;
            }
            formationBar.UpdateButtons();
        }

        /// <summary>
        /// Sets the target preference of each selected air group. Ground groups are not affected.
        /// </summary>
        public void SetTargetShips()
        {
            foreach (Group g in this.SelectedGroups)
            {
                g.Target = Group.TargetPreference.Ships;
            }
            formationBar.UpdateButtons();
        }

        public void SetTargetDefences()
        {
            foreach (Group g in this.SelectedGroups)
            {
                g.Target = Group.TargetPreference.Defences;
            }
            formationBar.UpdateButtons();
        }

        public void SetTargetGround()
        {
            foreach (Group g in this.SelectedGroups)
            {
                g.Target = Group.TargetPreference.Ground;
            }
            formationBar.UpdateButtons();
        }
                
        #endregion

        #region Pausing + Turboness

        /// <summary>
        /// Turbo is switched off before the pause flag is toggled, so leaving a pause always
        /// resumes at normal speed.
        /// </summary>
        public void Pause()
        {
            this.TurboModeOff();
            this.Paused = ! this.Paused;
        }

        /// <summary>
        /// Moves the camera to the active team's air groups. It first averages the formation
        /// centers of those groups, then picks the group whose center is nearest to that average,
        /// so the camera lands on a real group rather than on empty space between groups. Example:
        /// groups centered at x = 0, 100 and 1000 average to 366.7, so the group at 100 is chosen.
        /// With no active team, no ships, or no group found, it centers on the origin.
        /// </summary>
        public void CenterViewForTeam()
        {
            if (ActiveTeam == null)
            {
                CenterOnPos(Vector3.Zero);
                return;
            }


            if (this.ActiveTeam.Ships.Count == 0)
            {
                CenterOnPos(Vector3.Zero);
                return;
            }

            int count = 0;
            Vector3 total = Vector3.Zero;

            foreach (Group g in this.Battle.Groups)
            {
                if (g.Team == this.ActiveTeam)
                {
                    total += g.Formation.Center;
                    ++count;
                }
            }
            if (count == 0)
                return; // cannot average 0 elements

            total *= (1 / (float)count);

            // Groups of other teams score float.MaxValue, so a group of the active team is chosen
            // whenever one exists.
            Group best = AIUtils.FindBestMin<Group>(this.Battle.Groups, delegate(Group x)
            {
                if (x.Team != ActiveTeam)
                    return float.MaxValue;

                return (x.Formation.Center - total).LengthSquared();
            });

            if (best == null)
            {
                CenterOnPos(Vector3.Zero);
                return;
            }

            CenterOnPos(best.Formation.Center);
        }

        public void CenterOnPos(Vector3 pos)
        {
            this.CameraController.CenterPoint(pos);
        }

        /// <summary>
        /// Air selection takes precedence: ground units are only grouped when no ship or air group
        /// is selected.
        /// </summary>
        public void DoGroup()
        {
            if (this.SelectedShips.Count != 0 || this.SelectedGroups.Count != 0)
                this.GroupSelected();
            else
                this.GroupSelectedGround();
        }

        /// <summary>
        /// Replaces the selection with all of the active team's air groups, then adds its loose
        /// ships. Attached ships are left out, and ships inside the groups that were just selected
        /// are skipped by Select itself.
        /// </summary>
        public void SelectAll()
        {
            UnSelectAll();

            foreach (Group s in this.Battle.Groups)
                if (s.Team == ActiveTeam)
                    Select(s, true);

            foreach (BShip s in this.Battle.Ships)
                if (this.Battle.Teams[s.Team] == ActiveTeam && !s.Attached)
                    this.Select(s, true);
        }

        /// <summary>
        /// Hands the whole battle to the AI and runs it as fast as possible so it finishes quickly.
        /// Nothing happens while deploying or when already ending. TurboModeOff runs before
        /// BattleEnding is set, because the turbo methods do nothing once BattleEnding is true.
        /// SpeedMultiplier 0 gives 1 ms ticks, and the viewer redraws only every 30th tick.
        /// </summary>
        public void ExpediteBattleEnd()
        {
            if (BattleEnding || Deploying)
                return;

            TurboModeOff();
            this.Paused = false;
            BattleEnding = true;

            foreach (BattleTeam team in Armada2526.Battle.Battle.Current.Teams)
                team.AI = true;

            foreach (Group g in Battle.Groups)
                g.AiControl = true;
            
            foreach (GroundGroup g in Battle.GroundGroups)
                g.AiControl = true;
            
            SpeedMultiplier = 0;
            FramesPerViewRefresh = 30;

            // The advisor is only told when an active team is set.
            if (this.ActiveTeam != null)
                Advisor.ButtonPressed(this.Battle, this.ActiveTeam.Player, "End Battle");
        }

        /// <summary>
        /// Ends one side's deployment. If the active team is the second team and the first team is
        /// human, control passes to the first team, the camera centers on it and a modal dialog
        /// starts its deployment, while Deploying stays true. Otherwise the timer panel leaves
        /// deployment mode and Deploying becomes false. Whichever branch ran, when both teams are
        /// still human the second team and all its groups are then handed to the AI.
        /// </summary>
        internal void EndDeployment()
        {
            if (this.ActiveTeam == this.Battle.Teams[1] && !(this.Battle.Teams[0].AI))
            {
                // human players in 2 player game
                this.ActiveTeam = this.Battle.Teams[0];
                this.CenterViewForTeam();
                BeginDeploymentDialog dialog = new BeginDeploymentDialog(Battle.Teams[0].Player);
                dialog.ShowModal();
                dialog.Close();
            }
            else
            {
                this.timerPanel.EndDeployment();
                this.Deploying = false;
            }

            // With two human sides, the second side is handed to the AI.
            if (!this.Battle.Teams[0].AI && !this.Battle.Teams[1].AI)
            {
                BattleTeam side2 = this.Battle.Teams[1];
                side2.AI = true;
                foreach (Group group in this.Battle.Groups)
                    if (group.Team == side2)
                        group.AiControl = true;

                foreach (GroundGroup group in this.Battle.GroundGroups)
                    if (group.Team == side2)
                        group.AiControl = true;
            }
        }

        /// <summary>
        /// Runs three ticks in the time of one and redraws every third tick. It has no effect while
        /// the battle is ending.
        /// </summary>
        public void TurboModeOn()
        {
            if (BattleEnding)
                return; // don't allow

            SpeedMultiplier = 3;
            FramesPerViewRefresh = 3;
        }

        public void TurboModeOff()
        {
            if (BattleEnding)
                return; // don't allow

            SpeedMultiplier = 1;
            FramesPerViewRefresh = 1;
        }

        /// <summary>
        /// Treats either value above 1 as turbo being on.
        /// </summary>
        public void ToggleTurboMode()
        {
            if (BattleEnding)
                return; // don't allow

            if (FramesPerViewRefresh > 1 || SpeedMultiplier > 1)
                TurboModeOff();
            else
                TurboModeOn();
        }

        #endregion

        /// <summary>
        /// Orders every selected air group to retreat. It does nothing until RetreatAllowed is set
        /// (UpdateBattle sets it after 60 elapsed time units) or when no group is selected. Loose
        /// selected ships do not retreat. The team's retreat portals are opened on the first
        /// retreat only. An active team must be set, because its portals and player are used.
        /// </summary>
        public void Retreat()
        {
            if (!this.Battle.RetreatAllowed || this.SelectedGroups.Count == 0)
                return;
                        
            if (this.ActiveTeam.RetreatPortals == null)
                this.ActiveTeam.OpenRetreatPortals();

            foreach (Group g in this.SelectedGroups)
                if (!g.IsRetreating)
                    g.Retreat();

            formationBar.UpdateButtons();
            groupList.UpdateAllGroups();

            Advisor.ButtonPressed(this.Battle, this.ActiveTeam.Player, "Retreat");
        }

        /// <summary>
        /// All loose selected ships share one landing tag, while each selected group gets a fresh
        /// tag. Pods launched from one group therefore land as their own ground group. Retreating
        /// groups are not skipped here.
        /// </summary>
        public void LaunchGroundUnits()
        {
            int tag = GroundGroup.GetNextLandingGroupTag();

            foreach (BShip s in this.SelectedShips)
            {
                s.LaunchLandingPods(tag);
            }

            foreach (Group g in this.SelectedGroups)
            {
                tag = GroundGroup.GetNextLandingGroupTag();

                foreach (BShip s in g.Ships)
                {
                    s.LaunchLandingPods(tag);
                }
            }
        }

        /// <summary>
        /// Collects selected ships that can make a contamination attack, from loose ships and from
        /// non-retreating groups. Ships with the SporeAttack capability start a spore attack and
        /// all others a bio attack. Each such ship is then unselected; for a grouped ship this
        /// clears only the ship's own flag and markers, and the group stays selected.
        /// </summary>
        public void DoBioAttack()
        {
            List<BShip> bioShips = new List<BShip>();
            List<BShip> sporeShips = new List<BShip>();

            foreach (BShip n in this.SelectedShips)
                if (n.CanMakeContaminationAttack) 
                {
                    if (n.Type.Has(CapabilityType.SporeAttack))
                        sporeShips.Add(n);
                    else 
                        bioShips.Add(n); // should do contamination
                }

            foreach (Group g in this.SelectedGroups)
            {
                if (g.IsRetreating) continue;

                foreach (BShip s in g.Ships)
                    if (s.CanMakeContaminationAttack)
                    {
                        if (s.Type.Has(CapabilityType.SporeAttack))
                            sporeShips.Add(s);
                        else
                            bioShips.Add(s);
                    }
            }

            foreach (BShip s in bioShips)
            {
                s.BeginBioAttack();
                UnSelect(s);
            }

            foreach (BShip s in sporeShips)
            {
                s.BeginSporeAttack();
                UnSelect(s);
            }
        }

        /// <summary>
        /// Starts an asteroid attack on every selected ship with the Asteroid capability, from
        /// loose ships and non-retreating groups, and unselects each such ship.
        /// </summary>
        public void DoAsteroidAttack()
        {
            List<BShip> asteroidShips = new List<BShip>();
            
            foreach (BShip n in this.SelectedShips)
                if (n.Type.Has(CapabilityType.Asteroid))
                    asteroidShips.Add(n);
            
            foreach (Group g in this.SelectedGroups)
            {
                if (g.IsRetreating)
                    continue;

                foreach (BShip s in g.Ships)
                    if (s.Type.Has(CapabilityType.Asteroid))
                            asteroidShips.Add(s);
            }

            foreach (BShip s in asteroidShips)
            {
                s.BeginAsteroidAttack();
                UnSelect(s);
            }
        }

        /// <summary>
        /// One key runs all three launch actions in order. Ships without the needed capability are
        /// ignored by each of them, and the launch sound plays even if nothing launched.
        /// </summary>
        public void DoLaunchAction()
        {
            LaunchGroundUnits();
            DoBioAttack();
            DoAsteroidAttack();

            Sound2D.PlayUI("LaunchSound");
            
            formationBar.UpdateButtons();
        }

        /// <summary>
        /// Attaches a ship-view camera to the object under the cursor, or to a selected unit when
        /// the cursor is over nothing. If there is neither, the camera stays as it is.
        /// </summary>
        public void ToggleShipCam()
        {
            BattleObject o = GetObjectToAttachViewTo();

            if (o != null)
            {
                this.CameraController.SetCameraMode(CameraController.CameraModes.Ship, o);
            }
        }

        public void ToggleTrackerCam()
        {
            BattleObject o = GetObjectToAttachViewTo();

            if (o != null)
            {
                this.CameraController.SetCameraMode(CameraController.CameraModes.Tracker, o);
            }
        }

        public void SetNormalCam()
        {
            if (this.CameraController.CameraMode != CameraController.CameraModes.Normal)
            {
                this.CameraController.SetCameraMode(CameraController.CameraModes.Normal, null);
            }
        }

        /// <summary>
        /// Shows the info panel for the object under the cursor, found by a ray from the near plane
        /// to the far plane. The game is paused while the panel is shown and the earlier pause
        /// state is restored afterwards by toggling again. Because Pause also switches turbo off,
        /// turbo stays off afterwards.
        /// </summary>
        public void ShowItemInfo()
        {
            Point p = System.Windows.Forms.Cursor.Position;
            p = BattleViewer.PointToClient(p);

            Vector3 start = BattleViewer.PointToNearPlanePoint(p);
            Vector3 end = BattleViewer.PointToFarPlanePoint(p);

            MilitaryObject o = GetClickedObject(start, end - start);

            if (o == null)
                return;

            bool paused = this.Paused;
            if (!this.Paused) 
                Pause();
            
            Armada2526.Sound.Sound2D.PlayUI("DefaultOpenPanel");
            
            SharedUI.ShipViewerPanel.Show(o.Type, o.Player.Capabilities);
            if (!paused) Pause();
        }

        /// <summary>
        /// The dialog is closed in finally, so it is also closed if showing it throws.
        /// </summary>
        public void ShowKeys()
        {
            Sound2D.PlayUI("DefaultOpenPanel");

            SharedUI.ShowKeysDialog d = null;
            try
            {
                d = new SharedUI.ShowKeysDialog(Armada2526.SharedUI.ShowKeysDialog.KeysSet.Battle);
                d.ShowDialog();
            }
            finally
            {
                if (d != null)
                    d.Close();
            }
        }

        /// <summary>
        /// Halts the selected air and ground groups and clears their targets. Units selected one by
        /// one are not affected.
        /// </summary>
        public void Stop()
        {
            foreach (Group g in this.SelectedGroups)
            {
                g.Formation.Stop();
                g.ClearAllTargets();
            }

            foreach (GroundGroup g in this.SelectedGroundGroups)
            {
                g.Stop();
                g.ClearAllTargets();
            }
        }

        /// <summary>
        /// Shows or hides the overlay panels. The advice window is only ever hidden here, because
        /// its display is left to the advisor. Layout runs again because the viewer's width depends
        /// on uiHidden.
        /// </summary>
        public void ToggleUI()
        {
            this.uiHidden = !this.uiHidden;
            if (this.uiHidden)
            {
                this.groupList.Hide();
                this.formationBar.Hide();
                this.timerPanel.Hide();
                this.advisorControl.Hide();
                this.adviceWindow.Hide();
            }
            else
            {
                this.groupList.Show();
                this.formationBar.Show();
                this.timerPanel.Show();
                this.advisorControl.Show();
            }

            this.OnLayout(new LayoutEventArgs(this, ""));
        }

        public void DebugPlanetLighting()
        {
            Battle.Current.PlanetRenderer.DebugRealLighting = !Battle.Current.PlanetRenderer.DebugRealLighting;
        }

        public void DebugTestParticleSystem()
        {
            Battle.TestParticleSystem(null);
        }

        public void NextDebugShader()
        {
            BattleModelFX.Get().NextDebugTechnique();
        }

        #region Battle specific : Targeting, Renderer, Arrangement, Event Handling, Update...

        /// <summary>
        /// Key handling runs in priority order: the key bindings first, then the camera, then the
        /// digit keys. When a binding takes the key, its key-press is suppressed and lastKeyHandled
        /// is set, so KeyPressHandler also swallows the matching character.
        /// </summary>
        protected override void KeyDownHandler(object sender, KeyEventArgs e)
        {
            if (KeyBinding.DispatchKeyDown(e, this.KeyShortcuts))
            {
                this.lastKeyHandled = true;
                e.SuppressKeyPress = true;
                return;
            }
            else if (this.CameraController.HandleKeyDown(sender, e))
            {
                this.lastKeyHandled = true;
                return;
            }
            else
            {
                this.lastKeyHandled = false;
            }

            switch (e.KeyCode)
            {
                case Keys.D0:
                case Keys.D1:
                case Keys.D2:
                case Keys.D3:
                case Keys.D4:
                case Keys.D5:
                case Keys.D6:
                case Keys.D7:
                case Keys.D8:
                case Keys.D9:
                    // Digit keys map to selection numbers 1 to 10, and 0 stands for 10.
                    // Shift+digit assigns the numbers, and a digit alone recalls them, with Ctrl
                    // adding to the current selection.
                    int n = (int)e.KeyCode - (int)Keys.D0;

                    //0 should be 10
                    if (n == 0) 
                        n = 10; 
                    if (e.Shift)
                        this.AssignSelectionNumbers(n);
                    else
                        this.SelectByNumber(n, e.Control);
                    break;

            }
        }

        protected override void KeyUpHandler(object sender, KeyEventArgs e)
        {
            KeyBinding.DispatchKeyUp(e, this.KeyShortcuts);
        }

        protected override void KeyPressHandler(object Sender, KeyPressEventArgs e)
        {
            if (this.lastKeyHandled)
                e.Handled = true;
        }

        #region Update + Render

        /// <summary>
        /// Timer callback for one tick. When the battle is over it exits to the results screen and
        /// returns true; otherwise it returns false. While the panel is visible it counts frames,
        /// redraws the viewer every FramesPerViewRefresh ticks, updates the audio listener and the
        /// frame-rate display. The battle itself updates whether or not the panel is visible, and
        /// each tick sets the interval until the next call from the current speed.
        /// </summary>
        private bool RegularEventCallback(int time, RegularCallback cb)
        {
            if (this.Battle.Over)
            {
                this.ExitBattle();
                return true;
            }

            int frameStartTime = Environment.TickCount;

            if (this.Visible)
            {
                FrameCount++;

                if (FrameCount % FramesPerViewRefresh == 0)
                    this.BattleViewer.Refresh();

                this.BattleViewer.UpdateListener();

                UpdateFrameCount();
            }

            UpdateBattle();

            cb.TimeInterval = MilliSecondsToNextUpdate(frameStartTime);

            if (ScreenCapture.Active)
                ScreenCapture.CaptureWindow(Armada.Form);

            return false;
        }

        /// <summary>
        /// Tick interval in ms from the speed setting. Speed 1 gives 40, turbo 3 gives 40 / 3 = 13
        /// (integer division), and 0 gives 1. The final Max keeps the interval at least 1 even for
        /// speeds above 40.
        /// </summary>
        int MilliSecondsToNextUpdate(int frameStartTime)
        {
            int ms;
            if (SpeedMultiplier == 0) 
                ms = 1;
            else if (SpeedMultiplier != 1) 
                ms = MillisecondsPerFrame / SpeedMultiplier;
            else 
                ms = MillisecondsPerFrame;

            ms = Math.Max(ms, 1);
            return ms;
        }

        /// <summary>
        /// Advances everything by the fixed 0.04 s step. The battle simulation runs only when not
        /// paused and not deploying. The main effects renderer stops while paused, but the second
        /// renderer, which holds the move, attack, proxy and range markers, keeps running, as do
        /// the model animations and the camera, so the player can look around and see markers while
        /// paused.
        /// </summary>
        void UpdateBattle()
        {
            float updateRate = MillisecondsPerFrame * 0.001f;

            if (!this.Paused)
            {
                if (!this.Deploying)
                    this.Battle.Update(updateRate);

                this.Battle.VERenderer.Update(updateRate);
            }

            this.Battle.VERendererPWP.Update(updateRate);


            // Update animations of models if needed
            if (Battle.PlayerModelRenderer != null)
                Battle.PlayerModelRenderer.Update(updateRate);

            this.CameraController.Update(updateRate);


            // Retreat becomes possible once more than 60 units of battle time have passed, and the
            // formation bar is refreshed so its retreat button changes.
            if (!this.Battle.RetreatAllowed && this.Battle.TimeElapsed > 60)
            {
                this.Battle.RetreatAllowed = true;
                this.formationBar.UpdateButtons();
            }
        }

        /// <summary>
        /// Measures the frame rate over blocks of 20 visible frames: FPS = 20000 / elapsed ms.
        /// Example: 20 frames in 800 ms give 25 FPS. The stopwatch first starts at frame 20, when
        /// its elapsed time is still 0, so the first measurement is skipped and FPS keeps its
        /// initial 1.
        /// </summary>
        private void UpdateFrameCount()
        {
            if (FrameCount % 20 == 0)
            {
                if (stopWatch.ElapsedMilliseconds > 0)
                    FPS = (int)(20000 / stopWatch.ElapsedMilliseconds);

                stopWatch.Reset();
                stopWatch.Start();
                if (ShowFrameRate)
                {
                    string disp =
                        FPS.ToString() + " FPS";

                    if (Paused)
                        disp += " PAUSED";

                    disp += "\r\n" + ParticleSystemManager.GetNumParticles().ToString() + " Particles";
                    frameRateDisplay.Text = disp;
                    frameRateDisplay.Refresh();
                }
            }
        }

        #endregion

        #region Viewer event handling

        void BattleViewer_Enter(object sender, EventArgs e)
        {
            this.BattleViewer.Focus();
        }

        /// <summary>
        /// The camera may take the move first. Otherwise, while the right button is held, a drag
        /// starts once the squared distance from the press point reaches 8 pixels², for example 3
        /// px across and 0 down (9), and only if orders can be given. Once a drag is running, every
        /// move redraws the placement proxies.
        /// </summary>
        private void BattleViewer_MouseMove(object sender, MouseEventArgs e)
        {
            if (this.CameraController.HandleMouseMove(sender, e))
                return;

            if (rightButtonDown)
            {
                if (!this.rightDrag && !this.dragCancelled)
                {
                    int dx = e.Location.X - rightButtonDownPixel.X;
                    int dy = e.Location.Y - rightButtonDownPixel.Y;

                    int dist = (dx * dx + dy * dy);
                    
                    if (dist >= 8 && this.CanGiveOrders)
                    {
                        this.rightDrag = true;
                    }
                }

                if (this.rightDrag && this.rightDrag)
                {
                    UpdateProxies(e.Location);
                }
            }
        }

        private void battleViewer_MouseWheel(object sender, MouseEventArgs e)
        {
            this.CameraController.HandeMouseWheel(sender, e);
        }

        /// <summary>
        /// On a right release RightButtonUp runs before the drag flags are reset, because it reads
        /// rightDrag and dragCancelled. The camera sees every release.
        /// </summary>
        private void battleViewer_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                leftButtonDown = false;
            }
            else if (e.Button == System.Windows.Forms.MouseButtons.Right)
            {
                RightButtonUp(e);

                rightButtonDown = false;

                rightDrag = false;
                dragCancelled = false;
            }

            this.CameraController.HandleMouseUp(sender, e);
        }

        /// <summary>
        /// The camera may take the press. A left press during a right drag cancels the pending
        /// order and its proxies. Otherwise a left press selects the clicked object, but only an
        /// own-team, selectable ship or ground unit; clicking empty space leaves the selection
        /// unchanged. A right press records the plane point, the planet point and the pixel, which
        /// later serve as the drag anchor and the drag threshold origin.
        /// </summary>
        private void battleViewer_MouseDown(object sender, MouseEventArgs e)
        {
            if (this.CameraController.HandleMouseDown(sender, e))
                return;

            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                if (rightDrag)
                {
                    //cancel the order
                    rightDrag = false;
                    dragCancelled = true;
                    ClearProxies();
                    return;
                }
                
                if (!rightButtonDown)
                    leftButtonDown = true;

                if (e.Button == System.Windows.Forms.MouseButtons.Left)
                {
                    Vector3 start = BattleViewer.PointToNearPlanePoint(e.Location);
                    Vector3 end = BattleViewer.PointToFarPlanePoint(e.Location);
                    MilitaryObject mo = this.GetClickedObject(start, end - start);

                    if (mo != null && Battle.Teams[mo.Team] == ActiveTeam && mo.Selectable)
                    {
                        if (mo is BShip)
                            this.LeftClickOnShip((BShip)mo, Control.ModifierKeys, e.Clicks == 2);
                        else if (mo is BGroundUnit)
                            this.LeftClickOnGroundUnit((BGroundUnit)mo, Control.ModifierKeys, e.Clicks == 2);
                    }
                }
            }

            if (e.Button == System.Windows.Forms.MouseButtons.Right)
            {
                if (!leftButtonDown)                
                    rightButtonDown = true;
                

                rightButtonDown3DPos = this.BattleViewer.PointToBattlePlanePoint(e.Location);
                this.rightButtonDownOnGround = this.BattleViewer.PointToPlanetPoint(e.Location, out this.rightButtonDownGroundPos);
 
                rightButtonDownPixel = e.Location;
            }
        }

        /// <summary>
        /// Turns a right-button release into orders. For air units, a drag places the formation at
        /// the press point, facing perpendicular to the drag; a click on an enemy outside
        /// deployment orders an attack; any other click moves, and a double click moves unformed.
        /// Ground units get the same choices, but only when the release point is on the planet, and
        /// a ground drag uses the press point on the planet. Both air and ground may be handled in
        /// one release, and a cancelled drag gives no order.
        /// </summary>
        private void RightButtonUp(MouseEventArgs e)
        {
            if (!this.CanGiveOrders)
                return;

            if (dragCancelled)
            {
                dragCancelled = false;
                return;
            }

            Vector3 start = BattleViewer.PointToNearPlanePoint(e.Location);
            Vector3 end = BattleViewer.PointToFarPlanePoint(e.Location);
            MilitaryObject mo = GetClickedObject(start, end - start);

            if (this.SelectedShips.Count > 0 || this.SelectedGroups.Count > 0)
            {
                Vector3 target = this.BattleViewer.PointToBattlePlanePoint(e.Location);

                if (rightDrag)
                {
                    Vector3 finalPos = GetDragTarget(target);
                    Vector3 finalDir = GetDragFacing(target);
                    target = finalPos;

                    AttemptOrderShips(finalPos, finalDir, true);
                }
                else if (mo != null && mo.Team != this.ActiveTeam.Index && !this.Deploying)
                {
                    AttemptOrderShipAttack(mo, lastClickWasDouble);
                }
                else
                {
                    AttemptOrderShips(target, null, !lastClickWasDouble);
                }
            }

            if (this.SelectedGroundUnits.Count > 0 || this.SelectedGroundGroups.Count > 0)
            {
                Vector3 target;
                bool onPlanet = this.BattleViewer.PointToPlanetPoint(e.Location, out target);

                if (onPlanet)
                {
                    if (rightDrag)
                    {
                        Vector3 finalPos = GetGroundDragTarget();
                        Vector3 finalDir = GetGroundDragFacing(target);
                        target = finalPos;

                        AttemptMoveGround(finalPos, finalDir);
                    }
                    else if (mo != null && mo.Team != this.ActiveTeam.Index && !this.Deploying)
                    {
                        AttemptOrderGroundUnitAttack(mo, lastClickWasDouble);
                    }
                    else
                    {
                        AttemptMoveGround(target, null);
                    }
                }
            }
        }

        /// <summary>
        /// Losing focus aborts any running right drag and forgets held buttons, so the later
        /// release does not give an order.
        /// </summary>
        void BattleViewer_Leave(object sender, EventArgs e)
        {
            this.CameraController.HandleLeave();

            this.leftButtonDown = this.rightButtonDown = false;
            if (this.rightDrag)
            {
                this.rightDrag = false;
                this.dragCancelled = true;
                ClearProxies();
            }
        }

        private void BattleViewer_MouseLeave(object sender, EventArgs e)
        {
            this.CameraController.HandleMouseLeave();

            this.leftButtonDown = this.rightButtonDown = false;
            if (this.rightDrag)
            {
                this.rightDrag = false;
                this.dragCancelled = true;
                ClearProxies();
            }
        }
        #endregion

        #region ship selection without order moving

        /// <summary>
        /// Left-click selection of an own ship. Ctrl means add and Shift means all similar; Shift
        /// has effect only on a double click. A single click toggles: a loose ship is selected or
        /// unselected, while a grouped ship unselects its selected group, unselects itself if
        /// picked alone, or else selects its whole group and remembers which members were picked
        /// alone. A Ctrl double-click then undoes that group selection and selects the remembered
        /// ships again. A double click without Shift selects just the ship, and Shift+double-click
        /// selects every not-yet-selected ship of the same type in its team.
        /// </summary>
        private void LeftClickOnShip(BShip s, Keys modifiers, bool doubleClick)
        {
            bool addingShip = (modifiers & Keys.Control) > 0;
            bool selectAllSimilar = (modifiers & Keys.Shift) > 0;

            if (doubleClick)
            {
                // if in addingGroup mode, remove last added Group
                if (addingShip)
                {
                    if (lastGroupSelected != null)
                        UnSelect(lastGroupSelected);

                    foreach (BShip ss in keepSelected)
                        Select(ss, true);

                    keepSelected.Clear();
                    lastGroupSelected = null;
                }

                if (selectAllSimilar)
                {
                    if (!addingShip)
                        this.UnSelectAllShips();

                    int team = s.Team;

                    foreach (BShip ss in this.Battle.Teams[team].Ships)
                        if (ss.ShipType == s.ShipType && !ss.Selected)
                            Select(ss, true);
                }
                else
                    this.Select(s, addingShip);
            }
            else // single click, possibly with control or shift
            {
                if (!selectAllSimilar) // single click, or single click with control
                {
                    keepSelected.Clear();
                    lastGroupSelected = null;

                    if (s.Group == null)
                    {
                        if (s.Selected)
                            this.UnSelect(s);
                        else
                            this.Select(s, addingShip);
                    }
                    else // ship belongs to group
                    {
                        Group g = s.Group;

                        if (g.Selected)
                            this.UnSelect(g);
                        else if (s.Selected)
                            this.UnSelect(s);
                        else
                        {
                            foreach (BShip ss in g.Ships)
                                if (ss.Selected)
                                    keepSelected.Add(ss);

                            lastGroupSelected = g;

                            this.Select(g, addingShip);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Ground counterpart of LeftClickOnShip. It uses groundKeepSelected and
        /// lastGroundGroupSelected, and a Shift+double-click matches units of the same type among
        /// the team's landed ground units.
        /// </summary>
        private void LeftClickOnGroundUnit(BGroundUnit gu, Keys modifiers, bool doubleClick)
        {
            bool addingGroup = (modifiers & Keys.Control) > 0;
            bool selectAllSimilar = (modifiers & Keys.Shift) > 0;

            if (doubleClick)
            {
                // if in addingGroup mode, remove last added Group
                if (addingGroup)
                {
                    if (lastGroundGroupSelected != null)
                        UnSelect(lastGroundGroupSelected);

                    foreach (BGroundUnit u in groundKeepSelected)
                        Select(u, true);

                    groundKeepSelected.Clear();
                    lastGroundGroupSelected = null;
                }

                if (selectAllSimilar)
                {
                    if (!addingGroup)
                        this.UnSelectAllGround();

                    int team = gu.Team;

                    foreach (BGroundUnit u in this.Battle.Teams[team].LandedGroundUnits)
                        if (u.Type == gu.Type && !u.Selected)
                            Select(u, true);
                }
                else
                    this.Select(gu, addingGroup);
            }
            else // single click, possibly with control or shift
            {
                if (!selectAllSimilar) // single click, or single click with control
                {
                    groundKeepSelected.Clear();
                    lastGroundGroupSelected = null;

                    if (gu.Group == null)
                    {
                        if (gu.Selected)
                            this.UnSelect(gu);
                        else
                            this.Select(gu, addingGroup);
                    }
                    else // unit belongs to group
                    {
                        GroundGroup g = gu.Group;

                        if (g.Selected)
                            this.UnSelect(g);
                        else if (gu.Selected)
                            this.UnSelect(gu);
                        else
                        {
                            foreach (BGroundUnit u in g.Units)
                                if (u.Selected)
                                    groundKeepSelected.Add(u);

                            lastGroundGroupSelected = g;

                            this.Select(g, addingGroup);
                        }
                    }
                }
            }
        }

        void BattleViewer_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            lastClickWasDouble = true;
        }

        void BattleViewer_MouseClick(object sender, MouseEventArgs e)
        {
            lastClickWasDouble = false;
        }

        #endregion

        #region Layout

        /// <summary>
        /// Lays the screen out on the client area. The viewer fills it, minus the group list's
        /// width unless the UI is hidden. The formation bar sits top right and the timer bottom
        /// right. The group list fills the gap between them and overlaps each by 7 px. Example: a
        /// bar 200 px high at y 0 and a timer at y 850 give a list from y 193 to 857, that is 664
        /// px.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs e)
        {
            Point p = new Point(0, 0);
            Size s = this.ClientSize;

            if (!this.uiHidden)
                s.Width -= this.groupList.Width;

            this.BattleViewer.Location = p;
            this.BattleViewer.Size = s;
            frameRateDisplay.Location = new Point(0, 0);
            frameRateDisplay.Size = new Size(200, 25);

            formationBar.Location = new Point(
                this.ClientRectangle.Width - formationBar.Width,
                0);

            timerPanel.Location = new Point(
                this.ClientRectangle.Width - timerPanel.Width,
                this.ClientRectangle.Bottom - timerPanel.Size.Height);

            int groupListY1 = this.formationBar.Location.Y + this.formationBar.Size.Height;
            groupListY1 -= 7;
            int groupListY2 = this.timerPanel.Location.Y + 7;

            groupList.Location = new Point(this.ClientRectangle.Width - groupList.Width, groupListY1);
            groupList.Size = new Size(groupList.Width, groupListY2 - groupListY1);

            base.OnLayout(e);
        }

        #endregion

        #region Concluding The Battle

        /// <summary>
        /// When the screen opens, battle music starts and the advisor is pointed at this screen's
        /// advisor control and speech window.
        /// </summary>
        protected override void OnScreenOpening(ArmadaFullScreenControl previous)
        {
            base.OnScreenOpening(previous);
            this.Battle.MusicController.StartBattle();

            HelpAndAdvice.Advisor.Control = this.advisorControl;
            HelpAndAdvice.Advisor.SpeechWindow = this.adviceWindow;
        }

        /// <summary>
        /// Marks the battle over and tidies it, shows the cursor again, stops all 3D and dynamic
        /// sounds, and hands the results and this screen's next screen to the shared results screen
        /// before switching to it.
        /// </summary>
        private void ExitBattle()
        {
            this.Battle.Over = true;
            this.Battle.EndBattleTidy();

            System.Windows.Forms.Cursor.Show();

            DynamicSoundSource.ClearAll();
            Sound3D.ClearAll();

            BattleResultsScreen battleResultsPanel = CoreGame.Game.BattleResultsPanel;
            battleResultsPanel.ResultsPanel.Results = this.Battle.Results;
            
            battleResultsPanel.NextScreen = this.NextScreen;

            GotoScreen(battleResultsPanel, true);
        }

        #endregion

        #region Shared Utility

        /// <summary>
        /// Turns the air selection into one group. With no selected group, the loose ships form a
        /// new group. With one group, the loose ships join it unless it is retreating, and nothing
        /// happens without loose ships. With several groups, each non-retreating group is dissolved
        /// and its ships, together with the loose ships, form one new group. Each new or grown
        /// group then becomes the only selection.
        /// </summary>
        private void GroupSelected()
        {
            if (this.SelectedGroups.Count == 0)
            {
                if (this.SelectedShips.Count > 0)
                {
                    Group g = this.Battle.CreateGroup(this.SelectedShips, ActiveTeam);
                    this.Select(g, false);
                }
            }
            else if (this.SelectedGroups.Count == 1)
            {
                Group g = this.SelectedGroups[0] as Group;

                if (this.SelectedShips.Count == 0)
                    return;

                if (!g.IsRetreating)
                {
                    g.AddShips(this.SelectedShips);
                    this.Select(g, false);
                }
            }
            else
            {
                List<BShip> allShips = new List<BShip>();

                foreach (Group g in this.SelectedGroups)
                {
                    if (!g.IsRetreating)
                    {
                        allShips.AddRange(g.Ships);
                        this.Battle.DeleteGroup(g);
                    }
                }

                allShips.AddRange(this.SelectedShips);

                if (allShips.Count > 0)
                {
                    Group g = this.Battle.CreateGroup(allShips, ActiveTeam);
                    this.Select(g, false);
                }
            }
        }

        /// <summary>
        /// Ground counterpart of GroupSelected. It has no retreat checks, and in the several-groups
        /// case it always dissolves every selected ground group into one new group.
        /// </summary>
        private void GroupSelectedGround()
        {
            if (this.SelectedGroundGroups.Count == 0)
            {
                if (this.SelectedGroundUnits.Count > 0)
                {
                    GroundGroup g = this.Battle.CreateGroup(this.SelectedGroundUnits, ActiveTeam);
                    this.Select(g, false);
                }
            }
            else if (this.SelectedGroundGroups.Count == 1)
            {
                GroundGroup g = this.SelectedGroundGroups[0];

                if (this.SelectedGroundUnits.Count == 0)
                    return;

                g.AddUnits(this.SelectedGroundUnits);
                this.Select(g, false);
            }
            else
            {
                List<BGroundUnit> allUnits = new List<BGroundUnit>();

                foreach (GroundGroup g in this.SelectedGroundGroups)
                {
                    allUnits.AddRange(g.Units);
                    this.Battle.DeleteGroup(g);
                }

                allUnits.AddRange(this.SelectedGroundUnits);
                GroundGroup d = this.Battle.CreateGroup(allUnits, ActiveTeam);
                this.Select(d, false);
            }
        }

        /// <summary>
        /// Groups only when loose units are selected. Already formed groups are left as they are,
        /// so repeated formation changes do not keep regrouping them.
        /// </summary>
        private void GroupBeforeFormation()
        {
            if (this.SelectedShips.Count != 0) //don't group over and over
                GroupSelected();

            if (this.SelectedGroundUnits.Count != 0) // don't group over and over
                GroupSelectedGround();
        }

        #endregion

        #region Formation Changes

        private void SpacingChanged()
        {
            foreach (Group b in this.SelectedGroups)
            {
                if (b.IsRetreating) continue;
                switch (b.Formation.Spacing)
                {
                    case Formation.FormationSpacing.Close:
                        b.Formation.Spacing = Formation.FormationSpacing.Loose;
                        break;
                    case Formation.FormationSpacing.Loose:
                        b.Formation.Spacing = Formation.FormationSpacing.Open;
                        break;
                    case Formation.FormationSpacing.Open:
                        b.Formation.Spacing = Formation.FormationSpacing.Close;
                        break;
                }
            }
        }

        private void IncreaseNumberOfLines()
        {
            foreach (Group b in this.SelectedGroups)
            {
                if (b.IsRetreating) continue;
                if (b.Formation.NumLines < b.Formation.MaxLinesAllowed)
                    b.Formation.NumLines++;
            }
        }

        private void DecreaseNumberOfLines()
        {
            foreach (Group b in this.SelectedGroups)
            {
                if (b.IsRetreating) continue;
                if (b.Formation.NumLines > b.Formation.MinLinesAllowed)
                    b.Formation.NumLines--;
            }
        }

        /// <summary>
        /// Turns each non-retreating group's target direction by π/4 (45°) when fast and by π/32
        /// (about 5.6°) otherwise. Right adds the angle and left subtracts it.
        /// </summary>
        private void RotateFormation(bool right, bool fast)
        {
            float amount = fast ? (float)Math.PI / 4f : (float)Math.PI / 32f;

            foreach (Group g in this.SelectedGroups)
            {
                if (g.IsRetreating)
                    continue;
                float dir = g.Formation.TargetDir;

                if (right)
                    dir += amount;
                else
                    dir -= amount;

                g.Formation.SetNewDirection(dir);
            }
        }

        /// <summary>
        /// Chooses what a camera attaches to, in this order: the object under the cursor, the first
        /// ship selected on its own, the first ship of the first non-empty selected group, the
        /// first ground unit selected on its own, then the first unit of the first non-empty ground
        /// group. Returns null when all of these are missing.
        /// </summary>
        private BattleObject GetObjectToAttachViewTo()
        {
            MilitaryObject o = null;

            Point p = System.Windows.Forms.Cursor.Position;
            p = BattleViewer.PointToClient(p);

            Vector3 start = BattleViewer.PointToNearPlanePoint(p);
            Vector3 end = BattleViewer.PointToFarPlanePoint(p);

            o = GetClickedObject(start, end - start);

            if (o == null)
            {
                if (SelectedShips.Count != 0)
                {
                    o = SelectedShips[0];
                }
            }

            if (o == null)
            {
                if (SelectedGroups.Count != 0)
                {
                    foreach (Group g in SelectedGroups)
                    {
                        if (g.Ships.Count != 0)
                        {
                            o = g.Ships[0];
                            break;
                        }
                    }
                }
            }

            if (o == null)
            {
                if (SelectedGroundUnits.Count > 0)
                    o = SelectedGroundUnits[0];
            }

            if (o == null)
            {
                if (SelectedGroundGroups.Count != 0)
                {
                    foreach (GroundGroup g in SelectedGroundGroups)
                    {
                        if (g.Units.Count != 0)
                        {
                            o = g.Units[0];
                            break;
                        }
                    }
                }
            }

            return o;
        }

        #endregion

        #region Orders Drag

        /// <summary>
        /// Checks an air move and then gives it. Loose ships are grouped first, since only groups
        /// move. Every proxy position of every group at its offset spot must be in the battle
        /// bounds, and during deployment also in the team's deployment area. If any is outside, a
        /// red marker appears at the target, the fail sound plays, the proxies are cleared and
        /// false is returned without any order.
        /// </summary>
        private bool AttemptOrderShips(Vector3 target, Vector3? maybeDir, bool moveFormed)
        {
            if (this.SelectedGroups.Count == 0 && this.SelectedShips.Count == 0)
            {
                return false;
            }

            // Can only move groups, so group all selected ships
            if (this.SelectedShips.Count != 0)
            {
                GroupSelected();
                Advisor.UnitsGroupedOnMove(this.Battle, this.ActiveTeam.Player);
            }

            // Check in bounds for all groups
            bool allInBounds = Battle.InBounds(target);
            foreach (Group g in SelectedGroups)
            {
                Vector3 offset = target + GetGroupMoveOffset(g, target, maybeDir);
                // A missing direction is filled in from the first group onward, so the remaining
                // groups and the later order all use the same facing.
                maybeDir = maybeDir == null ? GetMultiGroupMoveDir(target) : maybeDir;

                var proxies = g.Formation.GetProxies(offset, maybeDir.Value);

                foreach (Formation.Proxy proxy in proxies)
                    if (!InAirBounds(proxy.Pos, g.Team))
                        allInBounds = false;
            }

            if (!allInBounds)
            {
                // Return failure, show some fail-move indicator
                TextureElement failTex = Battle.ImageManager.GetTextureElement("AirMoveIndicator_Redcolor");
                float size = 600;
                BillboardExplosion exp = new BillboardExplosion(target, size, failTex);
                Battle.Current.VERendererPWP.Add(exp);

                Sound2D.PlayUI("BattleMoveFail");
                ClearProxies();
                return false;
            }

            this.OrderSelectedShips(target, maybeDir, moveFormed);

            return true;
        }

        /// <summary>
        /// In battle only the battle bounds apply. During deployment the position must also lie
        /// inside the team's own deployment bounds.
        /// </summary>
        private bool InAirBounds(Vector3 pos, BattleTeam side)
        {
            return Battle.InBounds(pos) &&
                (!Deploying || side.InDeploymentBounds(pos));
        }

        /// <summary>
        /// Gives the checked move to each selected group at its spread-out offset. A missing or
        /// zero direction is replaced by the direction from the groups' average center to the
        /// target. During deployment the ships are taken off the object grid and the formation is
        /// placed directly; in battle the targets are cleared and the formation moves. A move
        /// marker is drawn at every proxy, scaled for camera distance, and any retreat is
        /// cancelled.
        /// </summary>
        private void OrderSelectedShips(Vector3 target, Vector3? maybeDir, bool moveFormed)
        {
            if (maybeDir == null || maybeDir.Value == Vector3.Zero)
                maybeDir = GetMultiGroupMoveDir(target);

            foreach (Group g in this.SelectedGroups)
            {
                Vector3 offset = target + GetGroupMoveOffset(g, target, maybeDir);

                if (Deploying)
                {
                    //for now, forget about redeploying, just pick it up and place it
                    foreach (BShip s in g.Ships)
                        Armada2526.Battle.Battle.Current.MObjectGrid.RemoveObject(s, s.Pos3, s.Radius);

                    g.Formation.Deploy(offset, maybeDir.Value);
                }
                else
                {
                    g.ClearAllTargets();
                    g.Formation.MoveTo(offset, maybeDir.Value, moveFormed);
                }

                TextureElement tex = Battle.ImageManager.GetTextureElement("AirMoveIndicator");
                float indicatorScale = 200 * this.GetMarkerScaleForCameraPos(target);

                var proxies = g.Formation.GetProxies(offset, maybeDir);
                foreach (Formation.Proxy proxy in proxies)
                {
                    var exp = new BillboardExplosion(proxy.Pos, indicatorScale, tex);
                    Battle.Current.VERendererPWP.Add(exp);
                }

                g.IsRetreating = false;
            }

            Sound2D.PlayUI("BattleMoveConfirm");
            ClearProxies();
            groupList.UpdateAllGroups();
        }

        /// <summary>
        /// The formation's position is the point where the right drag started; the release point
        /// only sets the facing.
        /// </summary>
        private Vector3 GetDragTarget(Vector3 finalPos)
        {
            return rightButtonDown3DPos;
        }

        /// <summary>
        /// Facing for a drag: up (0, 0, 1) crossed with the flat drag vector gives the vector
        /// turned 90° in the XY plane, (x, y) to (-y, x). Example: dragging (100, 0) faces (0, 100,
        /// 0). The result is not normalized, so its length equals the drag length.
        /// </summary>
        private Vector3 GetDragFacing(Vector3 finalPos)
        {
            Vector3 start = new Vector3(rightButtonDown3DPos.X, rightButtonDown3DPos.Y, 0);
            Vector3 end = new Vector3(finalPos.X, finalPos.Y, 0);

            Vector3 cross = Vector3.Cross(new Vector3(0, 0, 1), end - start);

            return cross;
        }

        /// <summary>
        /// Spreads several groups side by side across the facing. Total width is the sum of the
        /// formation widths (their Y size) plus 600 between neighbours, and positions start at
        /// minus half of that. Example: widths 1000, 800 and 1200 give 4200, so the centers fall at
        /// -1600, -100 and 1500 along side_dir. A single selected group gets no offset.
        /// </summary>
        private Vector3 GetGroupMoveOffset(Group group, Vector3 target, Vector3? maybeDir)
        {
            if (this.SelectedGroups.Count == 1)
                return Vector3.Zero;

            float totalWidth = 0;
            float a;

            foreach (Group g in this.SelectedGroups)
            {
                // Y is the width
                a = g.Formation.CalculateSize().Y;
                totalWidth += a;
            }
            totalWidth += (this.SelectedGroups.Count - 1) * 600; //space between groups

            Vector3 target_dir;
            if (maybeDir != null) target_dir = maybeDir.Value;
            else target_dir = GetMultiGroupMoveDir(target);

            target_dir.Z = 0;

            // Z axis = up
            Vector3 side_dir = Vector3.Cross(target_dir, new Vector3(0, 0, 1));
            side_dir.Normalize();

            float num = -totalWidth / 2;

            foreach (Group g in this.SelectedGroups)
            {
                float groupWidth = g.Formation.CalculateSize().Y;

                if (g == group)
                {
                    num += groupWidth / 2;
                    Vector3 offset = side_dir * num;
                    return offset;
                }

                num += groupWidth + 600; // space between groups
            }
            return Vector3.Zero;
        }


        /// <summary>
        /// Flat vector from the average formation center of the selected groups to the target. Z is
        /// zeroed and the vector is not normalized.
        /// </summary>
        private Vector3 GetMultiGroupMoveDir(Vector3 target)
        {
            Vector3 average = Vector3.Zero;
            foreach (Group g in this.SelectedGroups)
            {
                average += g.Formation.CalculateCenter();
            }
            average *= 1f / (float)this.SelectedGroups.Count;

            Vector3 dir = target - average;
            dir.Z = 0;

            return dir;
        }

        /// <summary>
        /// Orders the selected air units to attack. Space targets need some ship with Attack &gt;
        /// 0; other targets need GroundAttack &gt; 0. An enemy ship with no group is refused,
        /// because the order targets the ship's group. If the order is refused, the fail sound
        /// plays and nothing changes. Otherwise loose ships are grouped, and each group gets the
        /// target's group, the single defence (orbital ones), the whole defence cluster (others) or
        /// the ground group. Attack markers are shown on every unit of the target.
        /// </summary>
        private void AttemptOrderShipAttack(MilitaryObject targetObj, bool lastClickWasDouble)
        {
            List<BShip> activeShips = new List<BShip>();
            foreach (Group g in this.SelectedGroups)
                activeShips.AddRange(g.Ships);

            activeShips.AddRange(this.SelectedShips);

            bool haveAttackCapability = false;

            // Can the guns hit it?
            if (targetObj.IsSpaceObject)
            {
                haveAttackCapability = activeShips.Exists(delegate(BShip s) { return s.Type.Attack > 0; });

                if (targetObj is BShip && ((BShip)targetObj).Group == null)
                {
                    haveAttackCapability = false;
                }
            }
            else
            {
                haveAttackCapability = activeShips.Exists(delegate(BShip s) { return s.Type.GroundAttack > 0; });
            }

            if (!haveAttackCapability)
            {
                Sound2D.PlayUI("BattleMoveFail");
                return;
            }

            // if it's currently selected, create a new group

            List<MilitaryObject> unitsToMark = new List<MilitaryObject>();

            if (this.SelectedShips.Count != 0)
            {
                GroupSelected();
                Advisor.UnitsGroupedOnMove(this.Battle, this.ActiveTeam.Player);
            }

            if (targetObj is BShip)
            {
                Group targetGroup = (targetObj as BShip).Group;

                foreach (Group g in this.SelectedGroups)
                    g.GroupToAttack = targetGroup;

                foreach (BShip s in targetGroup.Ships)
                    unitsToMark.Add(s);
            }
            else if (targetObj is BDefence)
            {
                BDefence targetDef = targetObj as BDefence;

                if (targetDef.Cluster.DeploymentLocation == DefenceType.DeploymentLocation.Orbital)
                {
                    foreach (Group g in this.SelectedGroups)
                        g.UnitToAttack = targetDef;

                    unitsToMark.Add(targetObj);
                }
                else
                {
                    DefenceCluster cluster = (targetObj as BDefence).Cluster;

                    foreach (Group g in this.SelectedGroups)
                        g.ClusterToAttack = cluster;

                    foreach (BDefence d in cluster.Items)
                        unitsToMark.Add(d);
                }
            }
            else  // (targetObj is GroundUnits)
            {
                GroundGroup targetGroup = (targetObj as BGroundUnit).Group;

                foreach (Group g in this.SelectedGroups)
                    g.GroundGroupToAttack = targetGroup;

                foreach (BGroundUnit gu in targetGroup.Units)
                    unitsToMark.Add(gu);
            }

            float indicatorScale = 200 * this.GetMarkerScaleForCameraPos(targetObj.Pos3);
            ShowAttackMarkers(unitsToMark, indicatorScale);

            Sound2D.PlayUI("BattleMoveConfirm");
        }

        /// <summary>
        /// Ground counterpart of AttemptOrderShipAttack, checked against the selected ground units'
        /// Attack or GroundAttack values. Defence targets always assign the whole cluster.
        /// </summary>
        private void AttemptOrderGroundUnitAttack(MilitaryObject targetObj, bool lastClickWasDouble)
        {
            List<BGroundUnit> activeUnits = new List<BGroundUnit>();
            foreach (GroundGroup g in this.SelectedGroundGroups)
                activeUnits.AddRange(g.Units);

            activeUnits.AddRange(this.SelectedGroundUnits);

            bool haveAttackCapability = false;

            if (targetObj.IsSpaceObject)
            {
                haveAttackCapability = activeUnits.Exists(delegate(BGroundUnit s) { return s.Type.Attack > 0; });

                if (targetObj is BShip && ((BShip)targetObj).Group == null)
                {
                    haveAttackCapability = false;
                }
            }
            else
            {
                haveAttackCapability = activeUnits.Exists(delegate(BGroundUnit s) { return s.Type.GroundAttack > 0; });
            }

            if (!haveAttackCapability)
            {
                Sound2D.PlayUI("BattleMoveFail");
                return;
            }

            List<MilitaryObject> unitsToMark = new List<MilitaryObject>();

            // if it's currently selected, create a new group
            if (this.SelectedGroundUnits.Count != 0)
            {
                GroupSelectedGround();
                Advisor.UnitsGroupedOnMove(this.Battle, this.ActiveTeam.Player);
            }

            if (targetObj is BShip)
            {
                Group targetGroup = (targetObj as BShip).Group;
                foreach (BShip s in targetGroup.Ships)
                    unitsToMark.Add(s);
            }
            else if (targetObj is BDefence)
            {
                DefenceCluster cluster = (targetObj as BDefence).Cluster;
                foreach (GroundGroup g in this.SelectedGroundGroups)
                    g.ClusterToAttack = cluster;

                foreach (BDefence d in cluster.Items)
                    unitsToMark.Add(d);
            }
            else //(targetObj is GroundUnits)
            {
                GroundGroup targetGroup = (targetObj as BGroundUnit).Group;

                foreach (GroundGroup g in this.SelectedGroundGroups)
                    g.GroundGroupToAttack = targetGroup;

                foreach (BGroundUnit gu in targetGroup.Units)
                    unitsToMark.Add(gu);
            }

            float indicatorScale = 200 * this.GetMarkerScaleForCameraPos(targetObj.Pos3);
            ShowAttackMarkers(unitsToMark, indicatorScale);

            Sound2D.PlayUI("BattleMoveConfirm");
        }

        /// <summary>
        /// Puts each attack marker on the side of the object that faces the camera by moving it
        /// from the object's center toward the camera by the object's radius. Example: a radius-50
        /// unit 1000 units straight in front of the camera gets its marker 950 units away.
        /// </summary>
        private void ShowAttackMarkers(List<MilitaryObject> unitsToMark, float size)
         {
            TextureElement tex = Battle.ImageManager.GetTextureElement("AttackMove_Indicator");
            foreach (MilitaryObject o in unitsToMark)
            {
                Vector3 camToTarget = this.BattleViewer.CameraPos - o.Pos3;
                camToTarget.Normalize();
                camToTarget *= o.Radius;
                Vector3 tagPos = o.Pos3 + camToTarget;

                BillboardExplosion exp = new BillboardExplosion(tagPos, size, tex);
                Battle.Current.VERendererPWP.Add(exp);
            }
        }

        /// <summary>
        /// Checks a ground move and then gives it, in the same way as AttemptOrderShips, but the
        /// bounds test uses the planet renderer's bounds for the target and for every group proxy.
        /// There is no deployment-area test.
        /// </summary>
        private bool AttemptMoveGround(Vector3 target, Vector3? maybeDir)
        {
            if (this.SelectedGroundGroups.Count == 0 && this.SelectedGroundUnits.Count == 0)
            {
                return false;
            }

            if (this.SelectedGroundUnits.Count != 0)
            {
                GroupSelectedGround();
                Advisor.UnitsGroupedOnMove(this.Battle, this.ActiveTeam.Player);
            }

            // Check in bounds for all groups
            bool allInBounds = PlanetRenderer.InBounds(target);
            foreach (GroundGroup g in SelectedGroundGroups)
            {
                Vector3 offset = target + GetGroundGroupMoveOffset(g, target, maybeDir);
                if (maybeDir == null) maybeDir = GetMultiGroundGroupMoveDir(target);
                var proxies = g.GetProxies(offset, maybeDir.Value);
                foreach (Formation.Proxy proxy in proxies)
                    if (!PlanetRenderer.InBounds(proxy.Pos))
                        allInBounds = false;
            }

            if (!allInBounds)
            {
                // Return failure, show some fail-move indicator
                TextureElement failTex = Battle.ImageManager.GetTextureElement("GroundMoveIndicator_Redcolor");
                float size = 600;
                BillboardExplosion exp = new BillboardExplosion(target, size, failTex);
                Battle.Current.VERendererPWP.Add(exp);

                Sound2D.PlayUI("BattleMoveFail");
                ClearProxies();
                return false;
            }

            OrderSelectedGround(target, maybeDir);

            return true;
          }

        /// <summary>
        /// Gives the checked move to each selected ground group at its spread-out offset. During
        /// deployment the units are lifted off the object grid and placed; in battle the targets
        /// are cleared and the group moves. Ground move markers keep a fixed size of 200, without
        /// camera-distance scaling.
        /// </summary>
        private void OrderSelectedGround(Vector3 target, Vector3? maybeDir)
        {
            if (maybeDir == null || maybeDir.Value == Vector3.Zero)
                maybeDir = GetMultiGroundGroupMoveDir(target);

            foreach (GroundGroup g in this.SelectedGroundGroups)
            {
                Vector3 offset = target + GetGroundGroupMoveOffset(g, target, maybeDir);
                if (Deploying)
                {
                    //for now, forget about redeploying, just pick it up and place it
                    foreach (BGroundUnit s in g.Units)
                        Armada2526.Battle.Battle.Current.MObjectGrid.RemoveObject(s, s.Pos3, s.Radius);
                    g.DeployTo(offset, maybeDir.Value);
                }
                else
                {
                    g.ClearAllTargets();
                    g.MoveTo(offset, maybeDir);
                }

                TextureElement tex = Battle.ImageManager.GetTextureElement("GroundMoveIndicator");

                float indicatorScale = 200;

                var proxies = g.GetProxies(offset, maybeDir.Value);
                foreach (Formation.Proxy proxy in proxies)
                {
                    var exp = new BillboardExplosion(proxy.Pos, indicatorScale, tex);
                    Battle.Current.VERendererPWP.Add(exp);
                }
            }

            Sound2D.PlayUI("BattleMoveConfirm");
            ClearProxies();
        }

        private Vector3 GetGroundDragTarget()
        {
            return rightButtonDownGroundPos;
        }

        /// <summary>
        /// Ground counterpart of GetGroupMoveOffset with a gap of 400. Each offset spot is pulled
        /// onto the planet surface with GetNearestPoint and then expressed again relative to the
        /// target, so the groups stay on the ground.
        /// </summary>
        private Vector3 GetGroundGroupMoveOffset(GroundGroup group, Vector3 target, Vector3? maybeDir)
        {
            if (this.SelectedGroundGroups.Count == 1)
                return Vector3.Zero;

            float totalWidth = 0;
            float a;

            foreach (GroundGroup g in this.SelectedGroundGroups)
            {
                a = g.GetWidth();
                totalWidth += a;
            }
            totalWidth += (this.SelectedGroundGroups.Count - 1) * 400; //space between groups

            Vector3 target_dir;
            if (maybeDir != null) target_dir = maybeDir.Value;
            else target_dir = GetMultiGroundGroupMoveDir(target);

            target_dir.Z = 0;

            // Z axis = up
            Vector3 side_dir = Vector3.Cross(target_dir, new Vector3(0, 0, 1));
            side_dir.Normalize();

            float num = -totalWidth / 2;

            foreach (GroundGroup g in this.SelectedGroundGroups)
            {
                float groupWidth = g.GetWidth();

                if (g == group)
                {
                    num += groupWidth / 2;
                    Vector3 offset = side_dir * num;

                    offset += target;
                    offset = PlanetRenderer.GetNearestPoint(offset);
                    offset -= target;

                    return offset;
                }

                num += groupWidth + 400; // space between groups
            }
            return Vector3.Zero;
        }


        /// <summary>
        /// Direction from the average position of all units in the selected ground groups, moved
        /// onto the planet surface, to the target, normalized.
        /// </summary>
        private Vector3 GetMultiGroundGroupMoveDir(Vector3 target)
        {
            Vector3 average = Vector3.Zero;
            int n = 0;
            foreach (GroundGroup g in this.SelectedGroundGroups)
                foreach (BGroundUnit unit in g.Units)
                {
                    average += unit.Pos3;
                    n++;
                }

            average *= 1f / n;
            average = PlanetRenderer.GetNearestPoint(average);

            Vector3 dir = target - average;
            dir.Normalize();

            return dir;
        }

        /// <summary>
        /// The drag vector and the radius through the release point are crossed, which gives a unit
        /// vector tangent to the planet and perpendicular to the drag.
        /// </summary>
        private Vector3 GetGroundDragFacing(Vector3 target)
        {
            Vector3 edge = target - rightButtonDownGroundPos;
            Vector3 edgeCenter = target - PlanetRenderer.Origin;

            Vector3 tangent = Vector3.Cross(edge, edgeCenter);
            tangent.Normalize();

            return tangent;
        }

        private List<IVisualEffect> proxyList = new List<IVisualEffect>();

        /// <summary>
        /// Redraws the placement preview during a right drag. Ground previews are built only when
        /// both the press and the current cursor are on the planet. The first pass checks every air
        /// proxy against InAirBounds and every ground proxy against the planet bounds; the second
        /// pass draws all proxies in red if any check failed and in green otherwise. Air proxies
        /// are scaled for camera distance and ground proxies are not. Every marker is recorded in
        /// proxyList so ClearProxies can remove it.
        /// </summary>
        private void UpdateProxies(Point cursorPos)
        {
            ClearProxies();

            Vector3 plane3 = BattleViewer.PointToBattlePlanePoint(cursorPos);

            Vector3 target = GetDragTarget(plane3);
            Vector3 targetDir = GetDragFacing(plane3);

            Vector3 sphere3;
            Vector3 groundTarget = Vector3.Zero;
            Vector3 groundTargetDir = Vector3.Zero;
            bool onPlanet = BattleViewer.PointToPlanetPoint(cursorPos, out sphere3);
            if (onPlanet && this.rightButtonDownOnGround)
            {
                groundTarget = GetGroundDragTarget();
                groundTargetDir = GetGroundDragFacing(sphere3);
            }

            bool allInBounds = true;

            foreach (Group g in this.SelectedGroups)
            {
                Vector3 offset = target + GetGroupMoveOffset(g, target, targetDir);

                var proxies = g.Formation.GetProxies(offset, targetDir);

                foreach (Formation.Proxy proxy in proxies)
                    if (!InAirBounds(proxy.Pos, g.Team))
                        allInBounds = false;
            }

            if (this.rightButtonDownOnGround)
            {
                if (onPlanet)
                {
                    foreach (GroundGroup g in this.SelectedGroundGroups)
                    {
                        Vector3 offset = groundTarget + GetGroundGroupMoveOffset(g, groundTarget, groundTargetDir);

                        var proxies = g.GetProxies(offset, groundTargetDir);

                        foreach (Formation.Proxy proxy in proxies)
                            if (!PlanetRenderer.InBounds(proxy.Pos))
                                allInBounds = false;
                    }
                }
            }
      
            Color proxyMarkerColor;
            if (!allInBounds)
                proxyMarkerColor = Color.Red;
            else
                proxyMarkerColor = Color.Green;

            int argb = proxyMarkerColor.ToArgb();

            TextureElement tex = Battle.ImageManager.GetTextureElement("ShipProxy");
            foreach (Group g in this.SelectedGroups)
            {
                Vector3 offset = target + GetGroupMoveOffset(g, target, targetDir);
                var proxies = g.Formation.GetProxies(offset, targetDir);

                foreach (Formation.Proxy proxy in proxies)
                {
                    float indicatorScale = this.GetMarkerScaleForCameraPos(proxy.Pos);

                    DirectionalMarker exp = new DirectionalMarker(proxy.Pos, proxy.Dir, proxy.XSize * indicatorScale, proxy.YSize * indicatorScale, tex, argb);
                    this.proxyList.Add(exp);
                    Battle.Current.VERendererPWP.Add(exp);
                }
            }

            if (this.rightButtonDownOnGround)
            {
                if (onPlanet)
                {
                    foreach (GroundGroup g in this.SelectedGroundGroups)
                    {
                        Vector3 offset = groundTarget + GetGroundGroupMoveOffset(g, groundTarget, groundTargetDir);

                        var proxies = g.GetProxies(offset, groundTargetDir);

                        foreach (Formation.Proxy proxy in proxies)
                        {
                            DirectionalMarker exp = new DirectionalMarker(proxy.Pos, proxy.Dir, proxy.XSize, proxy.YSize, tex, argb);
                            this.proxyList.Add(exp);
                            Battle.Current.VERendererPWP.Add(exp);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes only the proxy markers this panel added, then forgets them. Other effects in the
        /// renderer stay.
        /// </summary>
        private void ClearProxies()
        {
            foreach (IVisualEffect e in this.proxyList)
                Battle.Current.VERendererPWP.Remove(e);
            this.proxyList.Clear();
        }

        /// <summary>
        /// Markers keep their size up to 6000 units from the camera and grow linearly beyond that,
        /// so they stay readable far away. Example: 12000 units gives a scale of 2.
        /// </summary>
        private float GetMarkerScaleForCameraPos(Vector3 target)
        {
            float dist = (target - this.BattleViewer.CameraPos).Length();

            if (dist > 6000)
            {
                return dist / 6000f;
            }

            return 1f;
        }

        #endregion

        #region Weapon Range Display

        /// <summary>
        /// Adds range markers for each weapon of an object. Weapons with no firing arc, or in a
        /// long-range weapon set, get a long-range line set; others get a fan plus a line set.
        /// </summary>
        private void AddWeaponRangeMarkers(MilitaryObject mo)
        {
            foreach (WeaponSet s in mo.WeaponSets)
                foreach (Weapon w in s.Weapons)
                {
                    if (w.ArcOfFire == 0 || s.LongRange)
                    {
                        var lr = new WeaponRangeLRLineSet(w, BattleViewer);
                        Battle.VERendererPWP.Add(lr);
                    }
                    else
                    {
                        var fan = new WeaponRangeFan(w, BattleViewer);
                        Battle.VERendererPWP.Add(fan);

                        var lr = new WeaponRangeLineSet(w, BattleViewer);
                        Battle.VERendererPWP.Add(lr);
                    }
                }
        }

        /// <summary>
        /// Removes every range marker whose platform is this object, however many were added for
        /// it.
        /// </summary>
        private void RemoveWeaponRangeMarkers(MilitaryObject mo)
        {
            Battle.VERendererPWP.RemoveAll(
                delegate(IVisualEffect x) {
                    return x is WeaponRangeMarkerBase &&
                           (x as WeaponRangeMarkerBase).Platform == mo;
                }
                );
        }

        private void RemoveWeaponRangeMarkers()
        {
            Battle.VERendererPWP.RemoveAll(delegate(IVisualEffect x)
                {
                    return x is WeaponRangeMarkerBase;
                }
            );
        }

        private void ShowWeaponRangeMarkersForSelected()
        {
            foreach (Group g in SelectedGroups)
                foreach (BShip s in g.Ships)
                    AddWeaponRangeMarkers(s);

            foreach (BShip s in SelectedShips)
                AddWeaponRangeMarkers(s);

            foreach (GroundGroup g in SelectedGroundGroups)
                foreach (BGroundUnit u in g.Units)
                    AddWeaponRangeMarkers(u);

            foreach (BGroundUnit u in SelectedGroundUnits)
                AddWeaponRangeMarkers(u);
        }

        #endregion

        #region Formations


        /// <summary>
        /// Creates each key binding, keeps it in its SC_ field and adds it to KeyShortcuts. Pause
        /// is bound to two keys: SC_Pause ends up holding the second binding, while both bindings
        /// stay in the list.
        /// </summary>
        private void SetKeyShortcuts()
        {
            // Formation keys
            this.SC_FormationCircle = new KeyBinding(Keys.C | Keys.Control, this.SetFormationCircle, "Formation Circle", "", false);
            this.KeyShortcuts.Add(this.SC_FormationCircle);

            this.SC_FormationCaracole = new KeyBinding(Keys.V | Keys.Control, this.SetFormationCaracole, "Formation Caracole", "", false);
            this.KeyShortcuts.Add(this.SC_FormationCaracole);

            this.SC_FormationLineAbreast = new KeyBinding(Keys.B | Keys.Control, this.SetFormationLineAbreast, "Formation Line Abreast", "", false);
            this.KeyShortcuts.Add(this.SC_FormationLineAbreast);

            this.SC_Lines1 = new KeyBinding(Keys.LButton | Keys.ShiftKey | Keys.Space | Keys.Alt, this.SetLines1, "Single Line", "", false);
            this.KeyShortcuts.Add(this.SC_Lines1);

            this.SC_Lines2 = new KeyBinding(Keys.RButton | Keys.ShiftKey | Keys.Space | Keys.Alt, this.SetLines2, "Triple Line", "", false);
            this.KeyShortcuts.Add(this.SC_Lines2);

            this.SC_Lines3 = new KeyBinding(Keys.LButton | Keys.RButton | Keys.ShiftKey | Keys.Space | Keys.Alt, this.SetLines3, "Single Line", "", false);
            this.KeyShortcuts.Add(this.SC_Lines3);

            this.SC_Lines4 = new KeyBinding(Keys.MButton | Keys.ShiftKey | Keys.Space | Keys.Alt, this.SetLines4, "Quad Line", "", false);
            this.KeyShortcuts.Add(this.SC_Lines4);

            this.SC_IncreaseLines = new KeyBinding(Keys.OemPeriod, this.IncreaseLines, "Add Line", "", false);
            this.KeyShortcuts.Add(this.SC_IncreaseLines);

            this.SC_DecreaseLines = new KeyBinding(Keys.Oemcomma, this.DecreaseLines, "Remove Line", "", false);
            this.KeyShortcuts.Add(this.SC_DecreaseLines);

            this.SC_OrderClose = new KeyBinding(Keys.C | Keys.Alt, this.SetCloseOrder, "Close Spacing", "", false);
            this.KeyShortcuts.Add(this.SC_OrderClose);

            this.SC_OrderLoose = new KeyBinding(Keys.L | Keys.Alt, this.SetLooseOrder, "Loose Spacing", "", false);
            this.KeyShortcuts.Add(this.SC_OrderLoose);

            this.SC_OrderOpen = new KeyBinding(Keys.O | Keys.Alt, this.SetOpenOrder, "Open Spacing", "", false);
            this.KeyShortcuts.Add(this.SC_OrderOpen);

            this.SC_DecreaseSpacing = new KeyBinding(Keys.K | Keys.Control, this.DecreaseSpacing, "Closer Spacing", "", false);
            this.KeyShortcuts.Add(this.SC_DecreaseSpacing);

            this.SC_IncreaseSpacing = new KeyBinding(Keys.L | Keys.Control, this.IncreaseSpacing, "Looser Spacing", "", false);
            this.KeyShortcuts.Add(this.SC_IncreaseSpacing);

            this.SC_AIControl = new KeyBinding(Keys.I | Keys.Control, this.SetAIControl, "AI Control", "", false);
            this.KeyShortcuts.Add(this.SC_AIControl);

            this.SC_Pause = new KeyBinding(Keys.P, this.Pause, "Pause Battle", "", false);
            this.KeyShortcuts.Add(this.SC_Pause);

            this.SC_Pause = new KeyBinding(Keys.Pause, this.Pause, "Pause Battle", "", false);
            this.KeyShortcuts.Add(this.SC_Pause);

            this.SC_Turbo = new KeyBinding(Keys.F9, this.ToggleTurboMode, "Turbo Mode", "", false);
            this.KeyShortcuts.Add(this.SC_Turbo);

            // Menu keys
            this.SC_Group = new KeyBinding(Keys.G, this.DoGroup, "Group", "", false);
            this.KeyShortcuts.Add(this.SC_Group);

            this.SC_SelectAll = new KeyBinding(Keys.A | Keys.Control, this.SelectAll, "Select All", "", false);
            this.KeyShortcuts.Add(this.SC_SelectAll);

            this.SC_CenterView = new KeyBinding(Keys.Home, this.CenterViewForTeam, "Center View", "", false);
            this.KeyShortcuts.Add(this.SC_CenterView);

            this.SC_EndBattle = new KeyBinding(Keys.Escape, this.ExpediteBattleEnd, "End Battle", "", false);
            this.KeyShortcuts.Add(this.SC_EndBattle);

            this.SC_Retreat = new KeyBinding(Keys.R | Keys.Control, this.Retreat, "Retreat From Battle", "", false);
            this.KeyShortcuts.Add(this.SC_Retreat);

            this.SC_LaunchAction = new KeyBinding(Keys.G | Keys.Control, this.DoLaunchAction, "Launch Ground Units", "", false);
            this.KeyShortcuts.Add(this.SC_LaunchAction);

            // Info
            this.SC_ShowInfo = new KeyBinding(Keys.Enter, this.ShowItemInfo, "Show Information", "", false);
            this.KeyShortcuts.Add(this.SC_ShowInfo);

            this.SC_ShowKeys = new KeyBinding(Keys.F1, this.ShowKeys, "Show Keys", "", false);
            this.KeyShortcuts.Add(this.SC_ShowKeys);

            this.SC_Stop = new KeyBinding(Keys.Delete, this.Stop, "Stop", "", false);
            this.KeyShortcuts.Add(this.SC_Stop);

            this.SC_ToggleShipCam = new KeyBinding(Keys.F5, this.ToggleShipCam, "Select Ship View Camera", "", false);
            this.KeyShortcuts.Add(this.SC_ToggleShipCam);

            this.SC_ToggleTrackerCam = new KeyBinding(Keys.F6, this.ToggleTrackerCam, "Select Tracking Camera", "", false);
            this.KeyShortcuts.Add(this.SC_ToggleTrackerCam);

            this.SC_SetNormalCam = new KeyBinding(Keys.F8, this.SetNormalCam, "Select Normal Camera", "", false);
            this.KeyShortcuts.Add(this.SC_SetNormalCam);

            this.SC_AllowColorShips = new KeyBinding(Keys.F11, this.ToggleColoredShipsAllowed, "Toggle Colored Ships", "", false);
            this.KeyShortcuts.Add(this.SC_AllowColorShips);

            this.SC_ToggleRangeDisplay = new KeyBinding(Keys.F10, this.ToggleWeaponRangeDisplay, "Toggle Weapon Range Display", "", false);
            this.KeyShortcuts.Add(this.SC_ToggleRangeDisplay);

            this.SC_ToggleUI = new KeyBinding(Keys.U | Keys.Alt, this.ToggleUI, "Toggle UI", "", false);
            this.KeyShortcuts.Add(this.SC_ToggleUI);
        }

        #endregion

        #region query

        /// <summary>
        /// Lazily yields the ships of the selected groups and then the ships selected on their own.
        /// Each ship appears once, because the selection never lists a ship on its own while its
        /// group is selected.
        /// </summary>
        public IEnumerable<BShip> AllSelectedShips()
        {
            foreach (Group g in SelectedGroups)
                foreach (BShip s in g.Ships)
                    yield return s;

            foreach (BShip s in SelectedShips)
                yield return s;
        }

        /// <summary>
        /// Ground counterpart of AllSelectedShips: units of selected ground groups first, then
        /// units selected on their own.
        /// </summary>
        public IEnumerable<BGroundUnit> AllSelectedGround()
        {
            foreach (GroundGroup g in SelectedGroundGroups)
                foreach (BGroundUnit u in g.Units)
                    yield return u;

            foreach (BGroundUnit u in SelectedGroundUnits)
                yield return u;
        }

        #endregion // query
        #endregion // Battle specific : Targeting, Renderer, Arrangement, Event Handling, Update
    }
}

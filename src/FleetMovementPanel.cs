/*
 * Lets the UI player choose ships on one map square and send them as a new fleet toward a target
 * square. GetOrders rebuilds the panel each time it opens. CreateShipLists groups the player's
 * fleets on the source square into ShipSelectionList objects, and CreateShipSelectionControls
 * gives each selectable entry a PlusMinus spinner. Spinners, the All and select-all buttons and
 * the load/unload dialogs move counts into the NewOrders list. Each change calls UpdatePath, which
 * recomputes the previewed path, the turn count and whether OK is enabled. OrderSelectedShips then
 * pulls the counted ships out of their fleets into a new fleet and records a move,
 * wormhole-exploration or shuttle order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Armada2526.Campaign;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.CampaignUI;
using Armada2526.SharedUI;
using Armada2526.Sound;
using Armada2526.HelpAndAdvice;
using Cydato;

namespace Armada2526
{
    /// <summary>
    /// Button images, positions and text styles are looked up by name through Descriptor rather
    /// than placed at fixed coordinates.
    /// </summary>
    class FleetMovementPanel : DescriptorPanel
    {
        /// <summary>
        /// Slot indexes into masterShipList: slot 0 holds the ships chosen for the new orders, slot
        /// 1 the fleet waiting for orders, and any later slot another fleet of the player on the
        /// square.
        /// </summary>
        enum msl { NewOrders, Available }

        /// <summary>
        /// Rebuilt by every GetOrders call and set to null by Clear; once CreateShipLists returns,
        /// slots 0 and 1 are both non-null.
        /// </summary>
        List<ShipSelectionList> masterShipList;

        ShipSelectionPanel shipSelectionPanel = new ShipSelectionPanel();

        ImageButton okButton, cancelButton, selectAllButton, useWormholesButton, useUnstableButton;
        ImageButton loadButton, unloadButton, setRallyPointButton;
        string titleString = StringDB.LOC[228];

        /// <summary>
        /// Square the ships are picked from and square they are ordered to; both are kept so
        /// LoadUnload can reopen the panel with the same arguments.
        /// </summary>
        SPos sourceSq, targetSq;

        Player player;

        /// <summary>
        /// When true, the ships get a wormhole-exploration order instead of a move order, and the
        /// wormhole buttons and shuttle controls stay off.
        /// </summary>
        bool exploreWormhole;
        /// <summary>
        /// Null when PathManager finds no route, which also disables the OK button.
        /// </summary>
        MovePath currentPath;
        /// <summary>
        /// Whole turns to reach the target, rounded up from the path time; 0 when there is no path.
        /// </summary>
        int turnsToTarget;
        /// <summary>
        /// Stays false until the constructor finishes, so OnLayout skips placing shipSelectionPanel
        /// during any earlier layout pass.
        /// </summary>
        bool initialised;
        /// <summary>
        /// True only for ordinary moves; it decides whether the shuttle label is painted and
        /// whether OrderSelectedShips may create a shuttle run.
        /// </summary>
        bool showShuttleControls;

        /// <summary>
        /// Trip count for a shuttle run, limited to 1..99; the tick box beside it means no trip
        /// limit.
        /// </summary>
        PlusMinus shuttleTurnsControl;
        ImageTickBox foreverTickBox;

        public FleetMovementPanel()
            : base("FleetMovementPanel")
        {
            // Buttons are created once here. GetOrders only re-adds them after Clear removes them,
            // so the controls and their handlers persist between openings.
            CreateButtons();

            initialised = true;
        }
        /// <summary>
        /// Called each time the panel is shown for a move, and again by LoadUnload to rebuild the
        /// lists after ship contents change.
        /// </summary>
        public void GetOrders(Player player, SPos sourceSq, SPos targetSquare, bool exploreWormhole)
        {
            this.SuspendLayout();
            // Clear removes every child control and drops the old lists, which is why each control
            // is added again below.
            Clear();

            this.player = player;
            this.sourceSq = sourceSq;
            targetSq = targetSquare;
            this.exploreWormhole = exploreWormhole;

            CreateShipLists();

            CreateShipSelectionControls();

            Controls.Add(okButton);
            Controls.Add(cancelButton);
            Controls.Add(selectAllButton);
            Controls.Add(shipSelectionPanel);
            Controls.Add(useWormholesButton);
            Controls.Add(useUnstableButton);
            Controls.Add(loadButton);
            Controls.Add(unloadButton);
            // The rally point button starts unselected at every opening.
            setRallyPointButton.Selected = false;
            Controls.Add(setRallyPointButton);

            if (exploreWormhole)
            {
                useUnstableButton.Enabled = false;
                useWormholesButton.Enabled = false;
                showShuttleControls = false;
            }
            else
            {
                // Both wormhole buttons are enabled only when the player has the UseWormholes
                // capability.
                useUnstableButton.Enabled = player.Capabilities.HasCapability(CapabilityType.UseWormholes);
                useWormholesButton.Enabled = useUnstableButton.Enabled;
                // Each opening starts with wormholes allowed and unstable wormholes off; each of
                // these calls also reruns UpdatePath.
                EnableWormholeUse(true);
                EnableUnstableUse(false);

                Colony col = Colony.GetColonyAt(sourceSq);
                // A rally point can be set only from a colony on the source square that the UI
                // player controls.
                setRallyPointButton.Enabled = (col != null && col.ControllingPlayer == Game.UIPlayer);

                showShuttleControls = true;
                Controls.Add(shuttleTurnsControl);
                // With one trip and the forever box clear, OrderSelectedShips creates no shuttle
                // run unless the user changes one of them.
                shuttleTurnsControl.Value = 1;
                foreverTickBox.Selected = false;
                Controls.Add(foreverTickBox);
            }

            shipSelectionPanel.ShipList = masterShipList;

            ResumeLayout();

            // Nothing is selected yet, so this first preview uses the default movement caps from
            // UpdatePath.
            UpdatePath();

            // Adds the square to the viewed list only the first time, so the list view is redrawn
            // once per square per turn.
            if (!Game.MainGamePanel.FleetsViewedThisTurn.Contains(sourceSq))
            {
                Game.MainGamePanel.FleetsViewedThisTurn.Add(sourceSq);
                Game.MainGamePanel.RedrawListView();
            }

            UpdateLoadUnloadButtons();

            Advisor.FleetMovePanelOpened(sourceSq, targetSq);
        }
        /// <summary>
        /// Selects every ship in the waiting fleet and orders them all at once. Returns the new
        /// fleet, or null when nothing was selected; in that case the panel stays visible.
        /// </summary>
        internal Fleet MoveAllAwaitingOrders()
        {
            Fleet f = null;

            if (masterShipList[(int)msl.Available] != null)
            {
                SelectAllInList(masterShipList[(int)msl.Available]);

                f = OrderSelectedShips();
            }

            if (f != null)
                Hide();

            return f;
        }
        /// <summary>
        /// Re-checks both buttons against the ships now on the source square.
        /// </summary>
        private void UpdateLoadUnloadButtons()
        {
            loadButton.Enabled = Fleet.CanLoadShips(Game.UIPlayer, sourceSq);
            unloadButton.Enabled = Fleet.CanUnloadShips(Game.UIPlayer, sourceSq);
        }
        /// <summary>
        /// Only entries of fleets the player may reorder get a spinner. The NewOrders list and
        /// locked fleets are collapsed and get no control here, so their entries keep a null
        /// control.
        /// </summary>
        private void CreateShipSelectionControls()
        {
            this.SuspendLayout();

            foreach (ShipSelectionList sl in masterShipList)
            {
                if (sl == masterShipList[(int)msl.NewOrders])
                {
                    sl.Expanded = false;
                    continue;
                }

                // A list without a fleet, such as the empty waiting list made when no fleet waits,
                // gets no spinners.
                if (sl.fleet == null)
                    continue;

                bool b = sl.fleet.PlayerCanChangeOrders(player);
                if (!b)
                {
                    sl.Expanded = false;
                    continue;
                }

                foreach (var se in sl.shipEntries)
                {
                    PlusMinus im = new PlusMinus();
                    im.Font = CommonUI.PanelTxt.font;
                    im.ForeColor = CommonUI.PanelForeColor;
                    // A spinner can go up to the ships present in that entry and starts at 0, so
                    // nothing is selected until the user acts.
                    im.Maximum = se.originalNum;
                    im.Value = 0;
                    se.control = im;
                    im.ValueChanged += SpinnerValueChanged;
                    // Only the waiting fleet's spinners are visible, matching the rule that only
                    // its list starts expanded.
                    im.Visible = sl == masterShipList[(int)msl.Available];
                    im.Tag = "PlusMinus " + se.shipType.ID;
                }
                sl.Expanded = sl == masterShipList[(int)msl.Available]; ;
            }

            // add the All button for all fleets
            if (masterShipList[(int)msl.Available].totalShips != 0)
            {
                // Only the waiting list gets an All button, and only when it holds ships.
                // allButton_Click finds the list by comparing against this button.
                ImageButton ib = Descriptor.CreateButton("AllButton");
                masterShipList[(int)msl.Available].allButton = ib;
                ib.Click += allButton_Click;
                ib.ToolTipText = StringDB.LOC[388];
            }

            ResumeLayout();
        }
        /// <summary>
        /// Walks the fleets on the source square. Each fleet of this player that waits for orders
        /// and is not autocontrolled becomes slot 1 and is passed to NewOrders through
        /// AddShipsFromFleet. Every other fleet of the player is appended after slot 1. If several
        /// fleets qualify, the last one walked holds slot 1.
        /// </summary>
        private void CreateShipLists()
        {
            masterShipList = new List<ShipSelectionList>();
            masterShipList.Add(new ShipSelectionList(Game.UIPlayer, true));
            // Reserves slot 1 so that fleets not waiting for orders are appended from index 2
            // onward.
            masterShipList.Add(null);

            masterShipList[(int)msl.NewOrders].title = StringDB.LOC[389];//selected for orders
            masterShipList[(int)msl.NewOrders].type = ShipSelectionList.ListType.Selected;

            // Fleets on a square form a chain reached through NextFleet, ending in null.
            for(Fleet f = Fleet.GetFirstFleetAt(sourceSq.X, sourceSq.Y); f != null; f = f.NextFleet) {
                if (f.Player != player)
                    continue;

                if (f.IsWaitingForOrders() && !f.Autocontrolled)
                {
                    masterShipList[(int)msl.Available] = new ShipSelectionList(f);
                    masterShipList[(int)msl.NewOrders].AddShipsFromFleet(f, true);
                }
                else
                {
                    ShipSelectionList sl = new ShipSelectionList(f);
                    masterShipList.Add(sl);
                }
            }

            // With no waiting fleet, an empty list fills slot 1, so code indexing msl.Available
            // never sees null.
            if (masterShipList[(int)msl.Available] == null)
                masterShipList[(int)msl.Available] = new ShipSelectionList(Game.UIPlayer, true);

            masterShipList[(int)msl.Available].title = StringDB.LOC[390]; //waiting for orders
        }
        /// <summary>
        /// Recomputes the preview path for the current selection and wormhole settings. It also
        /// sets turnsToTarget, which OnPaint shows, and the enabled state of OK.
        /// </summary>
        private void UpdatePath()
        {
            MoveCaps caps;

            // With nothing selected, the preview uses a fixed move of 4 together with the player's
            // DustNavigation level instead of ship types.
            if (masterShipList[(int)msl.NewOrders].totalShips == 0)
            {
                const int DEFAULT_SHIP_MOVE = 4;
                int dust = player.Capabilities.CapabilityLevel(CapabilityType.DustNavigation);
                caps = new MoveCaps(DEFAULT_SHIP_MOVE, dust);
            }
            else
                caps = new MoveCaps(EnumerateSelectedTypes(), player);

            // Unstable takes precedence: unstable on gives None, wormholes on gives
            // NoUnstableWormholes, neither gives NoWormholes. OrderSelectedShips repeats this mapping so
            // the order matches the preview.
            MovePath.MovementRestriction restriction = useUnstableButton.Selected ? MovePath.MovementRestriction.None :
                useWormholesButton.Selected ? MovePath.MovementRestriction.NoUnstableWormholes : MovePath.MovementRestriction.NoWormholes;
            
            // Adds IgnoreMoveMask when the source square itself fails the UI player's movement
            // mask.
            if (!Game.UIPlayer.MovementMask.Allowed(sourceSq))
                restriction |= MovePath.MovementRestriction.IgnoreMoveMask;

            currentPath = PathManager.GetPath(sourceSq, targetSq, player, caps, restriction);
            // Draws the preview on the map; OK and Cancel remove it by passing null.
            Game.MainGamePanel.sMapViewer.CreateTempFleetPath(currentPath, sourceSq);

            // For example, a path time of 2.3 gives 3 turns.
            turnsToTarget = currentPath != null ? (int)Math.Ceiling(currentPath.GetTime()) : 0;

            okButton.Enabled = currentPath != null;
        }
        /// <summary>
        /// Runs once from the constructor; positions and images come from named Descriptor entries.
        /// </summary>
        private void CreateButtons()
        {
            okButton = Descriptor.CreateButton("OkButton");
            okButton.Location = Descriptor.GetPoint("OkButtonPos");
            okButton.ToolTipText = StringDB.LOC[391];
            okButton.Click += okButton_Click;

            cancelButton = Descriptor.CreateButton("CancelButton");
            cancelButton.Location = Descriptor.GetPoint("CancelButtonPos");
            cancelButton.ToolTipText = StringDB.LOC[392];
            cancelButton.Click += cancelButton_Click;

            selectAllButton = Descriptor.CreateButton("SelectAllButton");
            selectAllButton.Location = Descriptor.GetPoint("SelectAllButtonPos");
            selectAllButton.Click += selectAllButton_Click;
            selectAllButton.ToolTipText = StringDB.LOC[393];

            useUnstableButton = Descriptor.CreateButton("UseUnstableButton");
            useUnstableButton.Location = Descriptor.GetPoint("UseUnstableButtonPos");
            useUnstableButton.Click += useUnstableButton_Click;

            useWormholesButton = Descriptor.CreateButton("UseWormholeButton");
            useWormholesButton.Location = Descriptor.GetPoint("UseWormholeButtonPos");
            useWormholesButton.Click += useWormholesButton_Click;

            loadButton = Descriptor.CreateButton("LoadButton");
            loadButton.Location = Descriptor.GetPoint("LoadButtonPos");
            loadButton.ToolTipText = StringDB.LOC[394];
            // Load and unload share one handler, which tells them apart by sender.
            loadButton.Click += LoadUnloadButton_Click;

            unloadButton = Descriptor.CreateButton("UnloadButton");
            unloadButton.Location = Descriptor.GetPoint("UnloadButtonPos");
            unloadButton.ToolTipText = StringDB.LOC[395];
            unloadButton.Click += LoadUnloadButton_Click;

            setRallyPointButton = Descriptor.CreateButton("RallyPointButton");
            setRallyPointButton.Location = Descriptor.GetPoint("RallyPointButtonPos");
            setRallyPointButton.ToolTipText = StringDB.LOC[396];
            setRallyPointButton.Click += setRallyPointButton_Click;

            shuttleTurnsControl = new PlusMinus();
            shuttleTurnsControl.Location = Descriptor.GetPoint("ShuttleTurnsPos");
            shuttleTurnsControl.Minimum = 1;
            shuttleTurnsControl.Maximum = 99;
            shuttleTurnsControl.Tag = "PlusMinus Num Trips";

            foreverTickBox = Descriptor.CreateTickBox("ForeverTickBox");
            foreverTickBox.Location = Descriptor.GetPoint("ForeverTickBoxPos");
            foreverTickBox.ToolTipText = StringDB.LOC[397];
            foreverTickBox.Click += foreverTickBox_Click;
        }

        /// <summary>
        /// The tick box does not toggle itself here, so the handler flips Selected and repaints it.
        /// </summary>
        void foreverTickBox_Click(object sender, EventArgs e)
        {
            foreverTickBox.Selected = !foreverTickBox.Selected;
            foreverTickBox.Invalidate();
        }
        /// <summary>
        /// Issues the order, removes the preview path, refreshes the list view and hides the panel.
        /// With nothing selected, OrderSelectedShips issues no order, but the panel still hides.
        /// </summary>
        private void okButton_Click(object sender, EventArgs e)
        {
            OrderSelectedShips();

            Game.MainGamePanel.sMapViewer.CreateTempFleetPath(null, sourceSq);
            
            Game.MainGamePanel.UpdateListViewContents(false);
            Hide();
        }
        /// <summary>
        /// Leaves ship counts and orders untouched; only the preview is removed before the advisor
        /// is told the panel closed.
        /// </summary>
        private void cancelButton_Click(object sender, EventArgs e)
        {
            Game.MainGamePanel.sMapViewer.CreateTempFleetPath(null, sourceSq);

            Hide();
            Advisor.FleetMovePanelClosed(sourceSq, targetSq);
        }
        /// <summary>
        /// Selects everything in whichever list owns the All button that was clicked.
        /// </summary>
        private void allButton_Click(object sender, EventArgs e)
        {
            foreach (ShipSelectionList sl in masterShipList)
            {
                if (sl.allButton == sender)
                    SelectAllInList(sl);
            }
        }
        /// <summary>
        /// Skips the NewOrders list, lists without a fleet and fleets the player may not reorder,
        /// then selects every ship in the rest.
        /// </summary>
        private void selectAllButton_Click(object sender, EventArgs e)
        {
            foreach (ShipSelectionList sl in masterShipList)
            {
                if (sl == masterShipList[(int)msl.NewOrders] || sl.fleet == null || !sl.fleet.PlayerCanChangeOrders(player))
                    continue;

                SelectAllInList(sl);
            }
        }
        /// <summary>
        /// Each wormhole button toggles its own state; the Enable methods update the tooltip and
        /// path.
        /// </summary>
        void useWormholesButton_Click(object sender, EventArgs e)
        {
            EnableWormholeUse(!useWormholesButton.Selected);
        }
        void useUnstableButton_Click(object sender, EventArgs e)
        {
            EnableUnstableUse(!useUnstableButton.Selected);
        }
        /// <summary>
        /// Finds the entry that owns the spinner and applies the change to NewOrders as a
        /// difference. For example, going from 2 to 5 passes +3 to ChangeNumberSelected. If that
        /// returns false, a new selected entry holding 5 is added. se.num then becomes 5.
        /// </summary>
        private void SpinnerValueChanged(object sender, EventArgs e)
        {
            foreach (ShipSelectionList sl in masterShipList)
            {
                foreach (ShipSelectionList.ShipListEntry se in sl.shipEntries)
                {
                    if (se.control != sender)
                        continue;

                    PlusMinus pm = (PlusMinus)sender;

                    // SelectAllInList and LoadUnload set num before the spinner Value. So if the
                    // spinner raises ValueChanged for those sets, the event stops here and is not
                    // counted twice.
                    if (pm.Value == se.num)
                        continue;

                    bool b = masterShipList[(int)msl.NewOrders].ChangeNumberSelected(se, pm.Value - se.num);
                    if (!b)
                        AddSelectedEntry(se, pm.Value);

                    se.num = pm.Value;
                    InvalidateSelectedList();

                    Invalidate();

                    UpdatePath();

                    // A spinner belongs to one entry only, so the search ends at the first match.
                    return;
                }
            }
        }
        void LoadUnloadButton_Click(object sender, EventArgs e)
        {
            if (sender == loadButton)
                LoadUnload(true);
            else
                LoadUnload(false);
        }
        /// <summary>
        /// Opens the load or unload panel as a modal dialog. If the dialog is cancelled, nothing
        /// changes. Otherwise the panel is rebuilt through GetOrders, and earlier selections are
        /// copied onto the new lists.
        /// </summary>
        void LoadUnload(bool load)
        {
            DialogResult dr;

            // Holds the old lists, because GetOrders replaces masterShipList with freshly built
            // ones.
            List<ShipSelectionList> shipList = this.masterShipList;

            if (load)
            {
                ShipLoadingPanel slp = Game.MainGamePanel.shipLoadPanel;
                slp.LoadShips(Game.UIPlayer, sourceSq);
                Advisor.FleetMoveLoadButton(sourceSq, targetSq);
                dr = slp.ShowDialog();
                Advisor.ReturnFromFleetLoadButton(sourceSq, targetSq);
            }
            else
            {
                ShipUnloadingPanel sup = Game.MainGamePanel.shipUnloadPanel;
                sup.UnloadShips(Game.UIPlayer, sourceSq);
                dr = sup.ShowDialog();
            }

            if (dr == DialogResult.Cancel)
                return;

            GetOrders(player, sourceSq, targetSq, exploreWormhole);

            // Starts at 1 to skip NewOrders, and pairs old and new lists by their index.
            for (int i = 1; i < shipList.Count && i < masterShipList.Count; i++)
            {
                foreach (ShipSelectionList.ShipListEntry se in shipList[i].shipEntries)
                {
                    if (se.num == 0)
                        continue;

                    foreach (ShipSelectionList.ShipListEntry se2 in masterShipList[i].shipEntries)
                    {
                        if (se2.Matches(se))
                        {
                            // Locked fleets have no spinner and can't be selected from.
                            if (se2.control == null)
                                break;

                            // Clamps to what is still present; for example, 5 selected before with
                            // only 3 left gives 3.
                            int i2 = se.num;
                            if (i2 > se2.originalNum)
                                i2 = se2.originalNum;

                            se2.num = i2;
                            se2.control.Value = i2;

                            // Adds the count to the rebuilt NewOrders list. If no existing entry
                            // takes it, AddSelectedEntry creates one, as SpinnerValueChanged does.
                            bool b = masterShipList[0].ChangeNumberSelected(se2, i2);
                            if (b)
                                break;

                            AddSelectedEntry(se2, i2);

                            break;
                        }
                    }
                }
            }

            // Loading or unloading changes the ships on the square, so both buttons are
            // re-checked.
            loadButton.Enabled = Fleet.CanLoadShips(Game.UIPlayer, sourceSq);
            unloadButton.Enabled = Fleet.CanUnloadShips(Game.UIPlayer, sourceSq);
            InvalidateSelectedList();
            Invalidate();
            UpdatePath();
        }
        /// <summary>
        /// Toggles the colony's rally point between the target square and none. It changes the
        /// colony locally and records a matching order.
        /// </summary>
        private void setRallyPointButton_Click(object sender, EventArgs e)
        {
            Colony col = Colony.GetColonyAt(sourceSq);

            if (col != null)
            {
                if (setRallyPointButton.Selected)
                {
                    col.RallyPoint = null;
                    Order.AddClearRallyPoint(col);
                    setRallyPointButton.Selected = false;
                }
                else
                {
                    col.RallyPoint = targetSq;
                    Order.AddSetRallyPoint(col, targetSq);
                    setRallyPointButton.Selected = true;
                }
            }
        }
        /// <summary>
        /// Turning unstable wormholes on also turns ordinary wormholes on; turning it off leaves
        /// the wormhole button as it was.
        /// </summary>
        private void EnableUnstableUse(bool p)
        {
            useUnstableButton.Selected = p;
            if (p)
                useUnstableButton.ToolTipText = StringDB.LOC[398];
            else
                useUnstableButton.ToolTipText = StringDB.LOC[399];
            if (p)
                EnableWormholeUse(true);
            UpdatePath();
        }
        /// <summary>
        /// Sets the button state and its tooltip, then recomputes the path with the new
        /// restriction.
        /// </summary>
        private void EnableWormholeUse(bool p)
        {
            useWormholesButton.Selected = p;
            if (p)
                useWormholesButton.ToolTipText = StringDB.LOC[400];
            else
                useWormholesButton.ToolTipText = StringDB.LOC[401];
            UpdatePath();
        }
        /// <summary>
        /// Raises each entry to its full original count. The selected list is refreshed and the
        /// path recomputed after each entry that changes.
        /// </summary>
        private void SelectAllInList(ShipSelectionList sl)
        {
            foreach (ShipSelectionList.ShipListEntry se in sl.shipEntries)
            {
                int i = se.originalNum;
                if (i == se.num)
                    continue;

                bool b2 = masterShipList[(int)msl.NewOrders].ChangeNumberSelected(se, i - se.num);

                if (!b2)
                    AddSelectedEntry(se, i);

                se.num = i;
                // num is set before the spinner Value, so SpinnerValueChanged sees no difference
                // for this change.
                se.control.Value = i;

                InvalidateSelectedList();

                Invalidate();

                UpdatePath();
            }
        }
        /// <summary>
        /// Builds the ordered fleet from the counts in the source lists. Returns null, without
        /// creating a fleet, when nothing is selected.
        /// </summary>
        private Fleet OrderSelectedShips()
        {
            if (masterShipList[(int)msl.NewOrders].totalShips == 0)
            {
                Advisor.FleetMovePanelClosed(sourceSq, targetSq);
                return null;
            }

            // The new fleet starts empty on the source square and receives the chosen ships below.
            Fleet f = Fleet.Create(Game.UIPlayer, sourceSq);

            f.Destination = targetSq;
            f.NewOrders = true;

            List<int> tagList = new List<int>();


            // Ships are taken from lists that have a fleet; entries whose count is 0 are skipped.
            foreach (ShipSelectionList sl in masterShipList)
            {
                if (sl.fleet == null)
                    continue;

                foreach (ShipSelectionList.ShipListEntry se in sl.shipEntries)
                {
                    if (se.num == 0)
                        continue;

                    // k counts down how many ships of this entry still need to move.
                    int k = se.num;

                     // there may be more than one source fleet, so add all matching ships

                    Ship s = sl.fleet.FirstShip;
                    while (s != null && k > 0)
                    {
                        if (se.CanAddToEntry(s))
                        {
                            // The next ship is read before RemoveShip takes s2 out of its fleet,
                            // so the walk can go on.
                            Ship s2 = s;
                            s = s.NextShip;
                            s2.Fleet.RemoveShip(s2);
                            s2.AutoControlled = false;
                            f.AddShip(s2);
                            
                            // The order tags tie each recorded order to exactly the ships moved
                            // here.
                            tagList.Add(s2.GetOrderTag());
                            
                            k--;
                        }
                        else
                            s = s.NextShip;
                    }
                }
            }

            if (exploreWormhole)
            {
                f.ExploreWormhole = true;
                Order.AddExploreWormholeOrder(targetSq, tagList);
            }
            else
            {
                // Same mapping as in UpdatePath, so the issued order matches the path the user
                // saw.
                MovePath.MovementRestriction restriction = useUnstableButton.Selected ? MovePath.MovementRestriction.None :
                                useWormholesButton.Selected ? MovePath.MovementRestriction.NoUnstableWormholes : MovePath.MovementRestriction.NoWormholes;
                
                if (!Game.UIPlayer.MovementMask.Allowed(sourceSq))
                    restriction |= MovePath.MovementRestriction.IgnoreMoveMask;
                
                f.SetPath(restriction);
                Order.AddMoveOrder(targetSq, tagList, restriction, 0u, true);
            }


            // A shuttle run is made only for ordinary moves with the forever box ticked or more
            // than one trip. Forever gives tripsRequired 0; 3 trips gives 3; the default single
            // trip gives no run.
            if (showShuttleControls)
                if (foreverTickBox.Selected || shuttleTurnsControl.Value > 1)
                {
                    int tripsRequired = foreverTickBox.Selected ? 0 : shuttleTurnsControl.Value;
                    ShuttleRun sr = new ShuttleRun(f, f.Pos, targetSq, tripsRequired);
                    
                    f.ShuttleRun = sr;
                    Order.AddCreateShuttleRunOrder(targetSq, tagList, tripsRequired);
                }

            // Source fleets may now be partly emptied, so fleets on the square are combined before
            // the map paths are refreshed.
            Fleet.CombineFleets(sourceSq);
            Game.MainGamePanel.sMapViewer.UpdateFleetPath(f);
            Game.MainGamePanel.sMapViewer.RemoveUnneededFleetPaths();
            // Removes the temporary preview; the new fleet's own path was drawn just above.
            Game.MainGamePanel.sMapViewer.CreateTempFleetPath(null, f.Pos);

            Advisor.FleetOrdered(f);

            return f;
        }
        /// <summary>
        /// Leaves masterShipList null until the next CreateShipLists call.
        /// </summary>
        void Clear()
        {
            Controls.Clear();
            masterShipList = null;
            shipSelectionPanel.Controls.Clear();
        }
        /// <summary>
        /// Copies an entry into NewOrders with the given count and adds the count to its total. It
        /// then lays the panel out again so the selection panel shows the new row.
        /// </summary>
        private void AddSelectedEntry(ShipSelectionList.ShipListEntry se, int num)
        {
            ShipSelectionList.ShipListEntry se2 = new ShipSelectionList.ShipListEntry(se, masterShipList[(int)msl.NewOrders]);
            se2.num = num;
            masterShipList[(int)msl.NewOrders].shipEntries.Add(se2);
            masterShipList[(int)msl.NewOrders].totalShips += se2.num;
            OnLayout(new LayoutEventArgs(null, null));
            shipSelectionPanel.ItemListChanged();
        }
        protected void InvalidateSelectedList()
        {
            shipSelectionPanel.InvalidateList(masterShipList[0]);
        }
        /// <summary>
        /// Draws the title and three label/value pairs. Each value uses the bright style and is
        /// placed just after the measured width of its label.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            Graphics g = e.Graphics;

            CommonUI.TextStyle ts = Descriptor.GetTextStyle("TitleStyle");
            RectangleF rec = Descriptor.GetAreaF("TitleArea");
            g.DrawString(titleString, ts.font, ts.brush, rec, centredFormat);

            CommonUI.TextStyle ts2 = Descriptor.GetTextStyle("NormalStyle");
            CommonUI.TextStyle ts3 = Descriptor.GetTextStyle("BrightStyle");
            Font f = ts2.font, f2 = ts3.font;
            Brush b = ts2.brush, b2 = ts3.brush;
            PointF p = Descriptor.GetPointF("SelectedPos");

            string s = StringDB.LOC[402];
            

            g.DrawString(s, f, b, p);
            SizeF sf = g.MeasureString(s, f);
            p.X += sf.Width;
            s = masterShipList[0].totalShips.ToString();
            g.DrawString(s, f2, b2, p);
            sf = g.MeasureString(s, f2);
            p.X += sf.Width;


            p = Descriptor.GetPointF("SpeedPos");
            
            s = StringDB.LOC[403];
            // SelectedListSpeed gives int.MaxValue when nothing is selected, so "-" is shown
            // instead in that case.
            int spd = SelectedListSpeed();

            g.DrawString(s, f, b, p);
            sf = g.MeasureString(s, f);
            p.X += sf.Width;
            if (masterShipList[0].totalShips > 0)
                s = spd.ToString();
            else
                s = "-";
            
            g.DrawString(s, f2, b2, p);
            sf = g.MeasureString(s, f2);
            p.X += sf.Width;


            p = Descriptor.GetPointF("ETAPos");
            
            s = StringDB.LOC[404];

            g.DrawString(s, f, b, p);
            sf = g.MeasureString(s, f);
            p.X += sf.Width;
            // With ships selected, this shows the turn count with the singular word for exactly 1
            // turn. With nothing selected it shows "-" when a path exists, and another message
            // otherwise.
            if (masterShipList[0].totalShips > 0)
                s = string.Format("{0:d} {1}", turnsToTarget, turnsToTarget == 1 ? StringDB.LOC[387] : StringDB.LOC[405]);
            else if (turnsToTarget > 0)
                s = "-";
            else
                s = StringDB.LOC[406];

            g.DrawString(s, f2, b2, p);

            if (showShuttleControls)
            {
                ts = Descriptor.GetTextStyle("ShuttleLabelStyle");
                Point tP = Descriptor.GetPoint("ShuttleTurnsLabelPos");
                g.DrawString(StringDB.LOC[407], ts.font, ts.brush, tP);
            }
        }
        /// <summary>
        /// Keeps the selection panel on the ScrollPanel area, but only after the constructor has
        /// finished.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);

            if (!initialised)
                return;

            Rectangle r = Descriptor.GetArea("ScrollPanel");
            shipSelectionPanel.Location = r.Location;
            shipSelectionPanel.Size = r.Size;
        }
        /// <summary>
        /// The l and u keys open the same dialogs as the load and unload buttons.
        /// </summary>
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            if (e.KeyChar == 'l')
                LoadUnload(true);
            else if (e.KeyChar == 'u')
                LoadUnload(false);
            
            base.OnKeyPress(e);
        }
        /// <summary>
        /// Slowest speed among selected types; for example, selected speeds 3 and 5 give 3. Returns
        /// int.MaxValue when nothing is selected.
        /// </summary>
        protected int SelectedListSpeed()
        {
            int i = int.MaxValue;

            ShipSelectionList sl = masterShipList[(int)msl.NewOrders];

            foreach (ShipSelectionList.ShipListEntry se in sl.shipEntries)
            {
                if (se.num > 0 && se.shipType.Speed < i)
                    i = se.shipType.Speed;
            }
            return i;
        }
        /// <summary>
        /// Yields each selected ship type once per entry with a count above 0; UpdatePath passes
        /// these to MoveCaps.
        /// </summary>
        IEnumerable<ShipType> EnumerateSelectedTypes()
        {
            ShipSelectionList sl = masterShipList[(int)msl.NewOrders];

            foreach (ShipSelectionList.ShipListEntry se in sl.shipEntries)
            {
                if (se.num > 0)
                    yield return se.shipType;
            }
        }
    }
}

/*
 * Runs the campaign map screen. It builds the star map viewer, minimap, zoom viewer, list viewer,
 * money panel and the side panels and dialogs, lays them out, and subscribes to the game's player,
 * phase and turn events. Those events, together with the open-panel tracking in
 * Panel_VisibleChanged, keep InterfaceMode current. Every keyboard, mouse and menu handler checks
 * InterfaceMode before it scrolls, zooms, selects or gives orders. Selecting a square stores it
 * here and in the map viewer. AttemptMove then uses that square as the origin when it opens the
 * fleet movement panel, and it can reopen the campaign tab once that panel closes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Diagnostics;
using System.Drawing;

using Armada2526.CoreTypes;
using Armada2526.CoreGame;
using Armada2526.SharedUI;
using Armada2526.Campaign;
using Armada2526.Sound;
using Armada2526.HelpAndAdvice;
using Armada2526.Diplomacy.UI;
using Armada2526.Properties;
using Armada2526.CampaignUI.Reports;

namespace Armada2526.CampaignUI
{
    /// <summary>
    /// Full-screen campaign control. It also implements IUIInterface, whose marker and move
    /// requests are served by IndicateItem, UnIndicate and AttemptMoveToSquare.
    /// </summary>
    class MainGamePanel : ArmadaFullScreenControl, IUIInterface
    {
        /// <summary>
        /// The numeric order matters: handlers test "&gt;=" against it, so each mode permits
        /// everything a lower mode does. For example, Any (4) passes a "&gt;= PanelOpen" (3) check,
        /// but ScrollOnly (1) fails it.
        /// </summary>
        public enum InterfaceModeEnum { None = 0, ScrollOnly = 1, ScrollAndMenu = 2, PanelOpen = 3, Any = 4 };

        #region[Init Methods]
        /// <summary>
        /// Starts with empty per-turn view lists and mode None, so no input is acted on until a
        /// game event raises the mode.
        /// </summary>
        public MainGamePanel()
        {
            this.TransitionEffect = Transition.Effects.Default;
            this.FleetsViewedThisTurn = new List<SPos>();
            this.ColoniesViewedThisTurn = new List<Colony>();
            this.InterfaceMode = InterfaceModeEnum.None;

            // Layout is suspended while many child controls are added, so OnLayout runs once at
            // ResumeLayout rather than once per added control.
            this.SuspendLayout();
            this.InitComponents();
            this.ResumeLayout();

            // These subscriptions are on static Game events. They are the only route by which
            // player changes, phase changes and turn boundaries reach this panel.
            Game.uiPlayerChanged += new Game.GamePhaseChanged(Game_uiPlayerChanged);
            Game.gamePhaseChanged += new Game.GamePhaseChanged(Game_gamePhaseChanged);
            Game.playerTurnStarting += new Game.GamePhaseChanged(Game_PlayerTurnStarting);
            Game.playerTurnEnding += new Game.GamePhaseChanged(Game_playerTurnEnding);
        }

        /// <summary>
        /// Creates and adds the overlay controls before the map viewers. WinForms stacks
        /// earlier-added children above later ones, so the map viewer added last in InitMapViewers
        /// sits beneath every overlay.
        /// </summary>
        private void InitComponents()
        {
            // Gives the load, unload and diplomacy dialogs the main form as owner, so they stay in
            // front of it while they are open.
            this.shipLoadPanel.Owner = Armada.Form;
            this.shipUnloadPanel.Owner = Armada.Form;
            this.negotiationDialog.Owner = Armada.Form;
            this.listPlayersDiallog.Owner = Armada.Form;
            this.ReviewAgreementsDialog.Owner = Armada.Form;
            this.TradePoliciesDialog.Owner = Armada.Form;
            this.TechnologyDialog.Owner = Armada.Form;
            this.reportDialog.Owner = Armada.Form;

            // The marker arrow starts hidden. IndicateItem shows it, and StopShowing removes it.
            this.markerArrow = new MarkerArrow();
            this.markerArrow.Visible = false;
            this.Controls.Add(this.markerArrow);

            this.advisorControl = new AdvisorControl();
            this.Controls.Add(this.advisorControl);
            this.adviceWindow = new AdviceWindow(false);
            this.adviceWindow.Location = PanelDescriptor.GetDescriptor("AdvisorControl").GetPoint("SpeechPanelPos");
            this.Controls.Add(this.adviceWindow);
            this.adviceWindow.Hide();

            this.shipLoadPanel.Hide();

            // Only the fleet movement panel, the campaign tab and the battle panel are wired to
            // Panel_VisibleChanged. Showing or hiding any of these three changes InterfaceMode and
            // openPanels.
            this.Controls.Add(this.fleetMovementPanel);
            this.fleetMovementPanel.Hide();
            this.fleetMovementPanel.VisibleChanged += new EventHandler(Panel_VisibleChanged);

            this.campaignTab.Hide();
            this.Controls.Add(this.campaignTab);
            this.campaignTab.VisibleChanged += new EventHandler(Panel_VisibleChanged);

            this.chatWindow.Hide();
            this.Controls.Add(this.chatWindow);

            this.battleResolutuionPanel.Hide();
            this.battleResolutuionPanel.VisibleChanged += new EventHandler(Panel_VisibleChanged);
            this.Controls.Add(this.battleResolutuionPanel);


            this.aiTurnIndicator.Hide();
            this.Controls.Add(this.aiTurnIndicator);

            this.MPWaitingIndicator.Hide();
            this.Controls.Add(this.MPWaitingIndicator);

            this.milItemViewer = new MilitaryItemZoonViewer();
            this.Controls.Add(this.milItemViewer);
            this.milItemViewer.Hide();

            this.endTurnPanel = new EndTurnPanel();
            this.Controls.Add(this.endTurnPanel);

            this.mapBar = new MapBar();
            this.Controls.Add(this.mapBar);

            // The list viewer must exist before the ListBar, because the bar is built around it.
            // The SizeChanged hook keeps the viewer's bottom edge on the bar.
            this.listViewer = new ListViewer();
            this.listViewer.UpdateContents(true);
            this.listViewer.SizeChanged += listViewer_SizeChanged;
            this.Controls.Add(this.listViewer);

            this.listBar = new ListBar(this.listViewer);
            this.Controls.Add(this.listBar);

            this.moneyPanel = new MoneyPanel();
            this.Controls.Add(this.moneyPanel);

            // The map viewers are created last. This puts them lowest in z-order, and also makes
            // sMapViewer available for the focus and centring calls that follow.
            this.InitMapViewers();

            // Opens the view on the middle of the star map. For example, a 64 by 48 map centres on
            // square (32, 24).
            this.sMapViewer.Focus();
            this.sMapViewer.CentreView(new Point(Game.sMap.Width / 2, Game.sMap.Height / 2));
        }

        /// <summary>
        /// Builds the minimap, zoom viewer and main map viewer against the current Game.sMap and
        /// attaches their mouse handlers. NewGame calls it again after disposing the old viewers,
        /// so these subscriptions are made afresh on each new control.
        /// </summary>
        private void InitMapViewers()
        {
            this.miniMap = new MiniMap(Game.sMap);
            this.Controls.Add(this.miniMap);

            this.zoomViewer = new ZoomStarViewer(Game.sMap);
            this.Controls.Add(this.zoomViewer);

            // The main viewer is created in game view mode.
            this.sMapViewer = new StarMapViewerDX(Game.sMap, StarMapViewer.ViewMode.Game, null);

            
            this.Controls.Add(this.sMapViewer);

            // The wheel zooms, a click selects or moves, a double-click opens the campaign tab or
            // moves, and a change of hovered square updates the zoom viewer.
            this.sMapViewer.MouseWheel += this.MouseWheelHandler;
            this.sMapViewer.MouseClick += this.ViewerClickHandler;
            this.sMapViewer.MouseDoubleClick += this.ViewerDoubleClickHandler;
            this.sMapViewer.mouseSquareChanged += this.MouseSquareChangedHandler;

            this.miniMap.MouseClick += this.MiniMap_MouseClick;

            // The minimap is linked to the main viewer. The selection is then cleared, so a
            // freshly built viewer starts with nothing selected.
            this.miniMap.AttachToViewer(this.sMapViewer);
            this.UnselectSquare();
        }

        #endregion

        #region[Properties]

        /// <summary>
        /// Current input permission level. It is set by the game event handlers, by
        /// Panel_VisibleChanged, and on construction or NewGame.
        /// </summary>
        public MainGamePanel.InterfaceModeEnum InterfaceMode
        {
            get;
            private set;
        }

        /// <summary>
        /// Cleared at the start of every player turn in Game_PlayerTurnStarting. Other code fills
        /// it with the colonies already looked at this turn.
        /// </summary>
        public List<Colony> ColoniesViewedThisTurn
        {
            get;
            private set;
        }

        public List<SPos> FleetsViewedThisTurn
        {
            get;
            private set;
        }

        /// <summary>
        /// Reads through Game.MainGamePanel rather than this instance, so it reflects whichever
        /// panel the game currently holds.
        /// </summary>
        public static bool CampaignTabOpen
        {
            get
            {
                return Game.MainGamePanel.campaignTab.Visible;
            }
        }

        public static bool MoveShipsPanelOpen
        {
            get
            {
                return Game.MainGamePanel.fleetMovementPanel.Visible;
            }
        }


        #endregion

        #region[External Control Methods]

        /// <summary>
        /// Resets the screen for a new game. Open panels are closed, per-turn state and mode are
        /// reset, and the map viewers are rebuilt so they refer to the current Game.sMap.
        /// </summary>
        public void NewGame()
        {
            this.CloseAllPanels();

            this.SuspendLayout();
            this.FleetsViewedThisTurn = new List<SPos>();
            this.ColoniesViewedThisTurn = new List<Colony>();
            this.InterfaceMode = InterfaceModeEnum.None;

            // The viewers are removed from Controls before they are disposed. InitMapViewers then
            // adds fresh ones, which land at the bottom of the z-order as on first build.
            this.Controls.Remove(this.zoomViewer);
            this.Controls.Remove(this.sMapViewer);
            this.Controls.Remove(this.miniMap);
            this.zoomViewer.Dispose();
            this.sMapViewer.Dispose();
            this.miniMap.Dispose();

            this.InitMapViewers();

            this.listViewer.UpdateContents(true);
            this.ResumeLayout();
            // Every remaining child is invalidated so that nothing from the previous game stays on
            // screen.
            foreach (Control c in this.Controls)
            {
                c.Invalidate();
            }
            this.Invalidate();
        }

        /// <summary>
        /// Does nothing unless the game currently accepts orders.
        /// </summary>
        public void OpenDiplomacy()
        {
            if (Game.CanGiveOrders)
            {
                Sound2D.PlayUI("DefaultOpenPanel");
                this.listPlayersDiallog.OpenForPlayer(Game.UIPlayer);
            }
        }

        /// <summary>
        /// Each overload shows the negotiation dialog modally. Once it returns, the minimap bitmap
        /// is rebuilt.
        /// </summary>
        internal void OpenNegotiation(Player proposer, Player listener)
        {
            Sound2D.PlayUI("DefaultOpenPanel");
            this.negotiationDialog.OpenForNew(proposer, listener);
            this.negotiationDialog.ShowDialog();
            this.miniMap.CreateBitMap();
        }
        internal void OpenNegotiation(Diplomacy.Negotiation neg)
        {
            Sound2D.PlayUI("DefaultOpenPanel");
            this.negotiationDialog.OpenForNew(neg);
            this.negotiationDialog.ShowDialog();
            this.miniMap.CreateBitMap();
        }
        internal void OpenNegotiation(Diplomacy.Negotiation neg, Diplomacy.Response res)
        {
            Sound2D.PlayUI("DefaultOpenPanel");
            this.negotiationDialog.OpenToShowResponse(neg, res);
            this.negotiationDialog.ShowDialog();
            this.miniMap.CreateBitMap();
        }

        /// <summary>
        /// The flag chooses whether the report dialog opens on its finance page first. The 'r' key
        /// passes false and the 'f' key passes true.
        /// </summary>
        public void OpenReports(bool showFinanceFirst)
        {
            Sound2D.PlayUI("DefaultOpenPanel");
            this.reportDialog.OpenForPlayer(Game.UIPlayer, showFinanceFirst);
        }

        /// <summary>
        /// Builds a fresh ReportDialog for each call and shows only the given player's tab. The
        /// shared reportDialog field is left untouched.
        /// </summary>
        public void OpenPlayerInfoScreen(Player p)
        {
            Sound2D.PlayUI("DefaultOpenPanel");
            ReportDialog rep = new ReportDialog("PlayerInfoDialog");
            rep.OpenPlayerTabOnly(p);
        }

        /// <summary>
        /// Returns true in mode Any. It also returns true in PanelOpen when the open panel set
        /// includes the campaign tab, so the tab can be re-targeted while it is already open.
        /// </summary>
        public bool CanOpenCampaignTab()
        {
            if (this.InterfaceMode == InterfaceModeEnum.Any)
            {
                return true;
            }
            if
            (
                this.InterfaceMode == MainGamePanel.InterfaceModeEnum.PanelOpen &&
                CampaignTabOpen
            )
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Positions the campaign tab only when it is opening. An already open tab keeps its place
        /// and just switches square.
        /// </summary>
        internal void OpenCampaignTab(SPos pos, bool forFleet)
        {            
            //leave location unchanged if panel already open
            if (!CampaignTabOpen)
            {
                //invert panel location
                Point loc = Point.Empty;
                // Centres the tab vertically and horizontally within the left half of the viewer.
                loc.Y = (this.sMapViewer.Height - this.campaignTab.Height) / 2;
                loc.X = ((this.sMapViewer.Width / 2) - this.campaignTab.Width) / 2;
                // When the target square is drawn in the left half, the tab moves to the right
                // half. For example, with a viewer width of 1000 and a tab width of 300, X starts
                // at (500-300)/2 = 100 and becomes 600.
                if (this.sMapViewer.SquareToPoint(pos).X < this.sMapViewer.Width / 2)
                {
                    loc.X += (this.sMapViewer.Width / 2);
                }
                // A tab wider than half the viewer gives a negative X. For example, with a width
                // of 600 against a half of 500, X is (500-600)/2 = -50, which is clamped to the
                // left edge.
                if (loc.X < 0)
                {
                    loc.X = 0;
                }

                this.campaignTab.Location = loc;
            }

            // A fleet request opens the Fleet page. Otherwise the tab returns to whichever page
            // was shown before.
            CampaignTab.Page page = forFleet ? CampaignTab.Page.Fleet : CampaignTab.Page.Previous;
            Sound2D.PlayUI("DefaultOpenPanel");
            this.campaignTab.OpenForSquare(pos, page);
            
        }

        /// <summary>
        /// Moves the open campaign tab to the UI player's next or previous colony in
        /// Colony.Colonies, wrapping round at either end. Nothing happens unless the tab is open on
        /// a colony square.
        /// </summary>
        public void NextColony(bool next)
        {
            if (this.campaignTab.Visible)
            {
                Colony c = Colony.GetColonyAt(this.campaignTab.Pos);
                if (c != null)
                {
                    // Starts from the current colony's position in the list. The loop steps at
                    // least once, so it never stays on the same entry.
                    int index = Colony.Colonies.IndexOf(c);
                    int steps = 0;
                    // The steps counter stops the search after one full lap. For example, with 5
                    // colonies, next from index 4 wraps to 0 and then continues until an owned
                    // colony appears or 5 steps have been taken.
                    do
                    {
                        steps++;
                        if (next)
                        {
                            index++;
                            if (index >= Colony.Colonies.Count)
                            {
                                index = 0;
                            }
                        }
                        else
                        {
                            index--;
                            if (index < 0)
                            {
                                index = Colony.Colonies.Count - 1;
                            }
                        }
                    } while (Colony.Colonies[index].ControllingPlayer != Game.UIPlayer && steps < Colony.Colonies.Count);

                    // After a full lap with no owned colony found, the index points to an unowned
                    // one. This check then leaves the tab unchanged.
                    Colony newCol = Colony.Colonies[index];
                    if (newCol.ControllingPlayer == Game.UIPlayer)
                    {
                        this.campaignTab.OpenForSquare(newCol.Pos, CampaignTab.Page.Previous);
                    }
                }
            }
        }

        /// <summary>
        /// Scrolls so that square p is visible. When a campaign tab or movement panel is open, p is
        /// centred in a half of the view chosen by whether the panel's left edge lies left of the
        /// viewer's midline; otherwise p is centred in the whole view.
        /// </summary>
        internal void EnsureSquareOnScreen(SPos p)
        {
            if (this.campaignTab.Visible)
            {
                //make sure when panel opens centred on one half that it does not obscure a fleet
                Point loc = this.campaignTab.Location;
                if (loc.X < this.sMapViewer.Width / 2)
                {
                    this.sMapViewer.CentreSqaureInHalf(p, true);
                }
                else
                {
                    this.sMapViewer.CentreSqaureInHalf(p, false);
                }
            }
            else if (this.fleetMovementPanel.Visible)
            {
                //make sure when panel opens centred on one half that it does not obscure a fleet
                if (this.fleetMovementPanel.Location.X < this.sMapViewer.Width / 2)
                {
                    this.sMapViewer.CentreSqaureInHalf(p, true);
                }
                else
                {
                    this.sMapViewer.CentreSqaureInHalf(p, false);
                }
            }
            else
            {
                this.sMapViewer.CentreView(new Point(p.X, p.Y));
            }

        }

        /// <summary>
        /// Calls arriving on a thread other than the one owning this control return without
        /// updating. Callers off the UI thread therefore get no list refresh.
        /// </summary>
        internal void UpdateListViewContents(bool resetScrollPos)
        {
            
            if (this.InvokeRequired)
            {
                //DO NOT keep calling invoke
                return;
            }
            this.listViewer.UpdateContents(resetScrollPos);

        }

        /// <summary>
        /// Same thread guard as UpdateListViewContents. Here the list is only redrawn, not rebuilt.
        /// </summary>
        internal void RedrawListView()
        {
            if (this.InvokeRequired)
            {
                return;
            }
            this.listViewer.Redraw();
        }

        internal void RedrawMoney()
        {
            this.moneyPanel.Invalidate();
        }

        internal void UpdateMiniMap()
        {
            this.miniMap.CreateBitMap();
        }

        public void OpenTechnology()
        {
            if (Game.CanGiveOrders)
            {
                Sound2D.PlayUI("DefaultOpenPanel");
                this.TechnologyDialog.OpenForPlayer(Game.UIPlayer);
            }
        }

        /// <summary>
        /// Clearing reopenCampaignTab first stops the fleet movement panel's hide handler from
        /// reopening the campaign tab.
        /// </summary>
        public void CloseAllPanels()
        {
            this.reopenCampaignTab = false;
            // Iterates over a copy. Each Hide raises Panel_VisibleChanged, which removes that
            // panel from openPanels, and changing a List while enumerating it would throw.
            List<Control> panels = new List<Control>(this.openPanels);
            foreach (Control pan in panels)
            {
                pan.Hide();
            }
        }

        /// <summary>
        /// Ends the game, notifies the LAN handler when in a LAN game, and tells both map viewers
        /// the game is over before leaving the screen.
        /// </summary>
        public void QuitToMainMenu()
        {
            if (Game.MultiplayerType == Game.GameType.LAN)
            {
                PBEM.CampaignNetworkHandler.QuitGame();
            }
            Game.EndGame();
            Advisor.GameAreaChange();

            if (this.sMapViewer != null)
            {
                this.sMapViewer.OnEndGame();
            }
            if (zoomViewer != null)
            {
                this.zoomViewer.OnEndGame();
            }

            // Cleared before moving on, so the static CampaignTabOpen and MoveShipsPanelOpen
            // properties no longer reach this panel.
            Game.MainGamePanel = null;

            //move to next screen
            this.GotoNextScreen(true);
        }

        /// <summary>
        /// Shows the campaign key list modally. The finally block closes the dialog even if showing
        /// it throws.
        /// </summary>
        public void ShowKeys()
        {
            Sound2D.PlayUI("DefaultOpenPanel");
            ShowKeysDialog sk = null;
            try
            {
                sk = new ShowKeysDialog(ShowKeysDialog.KeysSet.Campaign);
                sk.ShowDialog();               
            }
            finally
            {
                if (sk != null)
                {
                    sk.Close();
                }
            }
        }

        /// <summary>
        /// Shows the escape menu modally. A result of Abort is treated as a request to quit to the
        /// main menu.
        /// </summary>
        public void ShowOptionsMenu()
        {
            Sound2D.PlayUI("DefaultOpenPanel");
            CampaignEscapeMenu ce = new CampaignEscapeMenu();
            DialogResult res = ce.ShowDialog();
            ce.Close();

            if (res == DialogResult.Abort)
            {
                QuitToMainMenu();
            }
        }

        /// <summary>
        /// Marks a star square on the map, or a named control with the marker arrow. Action None
        /// clears both kinds of marker.
        /// </summary>
        public void IndicateItem(string name,
            MarkerArrow.ItemType itemType, MarkerArrow.ActionType action)
        {
            if (action == MarkerArrow.ActionType.None)
            {
                this.markerArrow.StopShowing();
                // Passing action None along with square (0,0) clears the map's square mark.
                this.sMapViewer.MarkSquare(new SPos(0, 0), MarkerArrow.ActionType.None);
            }
            else
            {
                if (itemType == MarkerArrow.ItemType.Star)
                {
                    // Star names are resolved through the map. Trace.Assert reports a failed
                    // lookup, and the null check then skips marking.
                    Star st = Game.sMap.FindStarByName(name);
                    Trace.Assert(st != null, string.Format(Cydato.StringDB.LOC[456], name));
                    if (st != null)
                    {
                        this.sMapViewer.MarkSquare(st.Pos, action);
                    }
                }
                else
                {
                    this.markerArrow.MarkControl(name, action);
                }
            }
        }

        public void UnIndicate(string name, MarkerArrow.ItemType itemType)
        {
            //already removed by replacing
        }

        /// <summary>
        /// Gives IUIInterface callers the same move path as a right-click, including all of
        /// AttemptMove's mode checks.
        /// </summary>
        public void AttemptMoveToSquare(SPos s)
        {
            this.AttemptMove(s);
        }

        /// <summary>
        /// Sends every fleet still awaiting orders in the open movement panel to its target. The
        /// list and advisor are updated only if at least one fleet actually moved.
        /// </summary>
        public void AttemptDoubleClickMove()
        {
            //does nothing unless the fleetMovementPanel is open
            if
            (
                InterfaceMode == MainGamePanel.InterfaceModeEnum.PanelOpen &&
                this.fleetMovementPanel.Visible
            )
            {
                //try to move fleets with orders to new square
                Fleet lastMoved = this.fleetMovementPanel.MoveAllAwaitingOrders();
                if (lastMoved != null)
                {
                    this.UpdateListViewContents(false);
                    Advisor.FleetOrderedDoubleClick(lastMoved);
                }

            }

        }

        /// <summary>
        /// Flips the chat window between shown and hidden.
        /// </summary>
        public void ToggleChatWindow()
        {
            this.ShowChatWindow(!this.chatWindow.Visible);
        }

        public void ShowChatWindow(bool show)
        {
            chatWindow.Visible = show;
        }

        internal void SetHighlightedPositions(List<SPos> points)
        {
            if (this.miniMap != null)
            {
                this.miniMap.SetHighlightedPositions(points);
            }
        }


        #endregion

        #region[Control Overrides]
        /// <summary>
        /// Places the overlays against the edges of the client area, then stretches the map viewer
        /// over the whole client area.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);

            // The map bar sits at the top-right corner, and the minimap sits directly below it
            // when visible.
            int width = this.mapBar.Size.Width;
            Point loc = new Point(this.Width - width, 0);
            this.mapBar.Location = loc;
            loc.Y += this.mapBar.Height;
            if (this.miniMap.Visible)
            {
                this.miniMap.Location = loc;
            }

            // The chat window's top aligns with the map bar, and its right edge touches the bar's
            // left edge.
            this.chatWindow.Location = new Point(this.mapBar.Location.X - this.chatWindow.Width, this.mapBar.Location.Y);




            //end turn button and zoom are at the bottom right corner of the screen
            width = this.endTurnPanel.Width;
            // The end turn panel sits in the bottom-right corner. The zoom viewer and military
            // item viewer share the spot just above it, since only one of them is shown at a time.
            loc = new Point(this.Width - width, this.Height - this.endTurnPanel.Height);
            this.endTurnPanel.Location = loc;
            loc.Y -= this.zoomViewer.Height;
            this.zoomViewer.Location = loc;
            this.milItemViewer.Location = loc;

            //listbar and contents at bottom left, this is invisible until expanded
            loc = new Point(0, this.Height);
            // When collapsed, the money panel sits in the bottom-left corner and the list bar
            // stacks above it. When expanded, the money panel moves to the right of the list bar,
            // which then reaches the bottom edge.
            if (!this.moneyPanel.Expanded)
            {
                loc.Y -= this.moneyPanel.Height;
                this.moneyPanel.Location = loc;
            }
            else
            {
                Point loc2 = new Point(this.listBar.Width, this.Height - this.moneyPanel.Height);
                this.moneyPanel.Location = loc2;
            }
            // The list viewer stacks directly above the list bar. For example, with a height of
            // 800, a collapsed money panel of 40 and a bar of 30, the bar's top is at 730 and a
            // 200-high viewer's top is at 530.
            loc.Y -= this.listBar.Height;
            this.listBar.Location = loc;
            loc.Y -= this.listViewer.Height;
            this.listViewer.Location = loc;
                   

            // The map viewer starts at (0,0) and fills the client area, so the overlays placed
            // above cover parts of it.
            if (this.sMapViewer != null)
            {
                this.sMapViewer.Location = new Point(0, 0);
                this.sMapViewer.Size = this.ClientSize;
            }

            if (this.sMapViewer != null)
            {
                // The AI turn and LAN waiting indicators are centred horizontally, 30 pixels below
                // the top edge.
                loc = new Point((this.sMapViewer.Width - this.aiTurnIndicator.Width) / 2,
                                 30);

                this.aiTurnIndicator.Location = loc;
            }
            if (this.sMapViewer != null)
            {
                loc = new Point((this.sMapViewer.Width - this.MPWaitingIndicator.Width) / 2,
                                 30);

                this.MPWaitingIndicator.Location = loc;
            }

        }

        /// <summary>
        /// Stops scrolling and fast scrolling when focus leaves. Without this, the key-up events
        /// that would clear them may never arrive, leaving the map scrolling.
        /// </summary>
        protected override void OnLeave(EventArgs e)
        {
            if (this.sMapViewer != null)
            {
                this.sMapViewer.ScrollDir = ScrollDirBits.NONE;
                this.sMapViewer.scrollFast = false;
            }
            base.OnLeave(e);
        }

        /// <summary>
        /// Plays the campaign music and connects the shared Advisor to this screen's advisor
        /// control and speech window.
        /// </summary>
        protected override void OnScreenOpening(ArmadaFullScreenControl previous)
        {
            base.OnScreenOpening(previous);

            SoundManager.StartMusicSet("Campaign", 0);

            Advisor.Control = this.advisorControl;
            Advisor.SpeechWindow = this.adviceWindow;

        }

        /// <summary>
        /// Only Advisor.Control is detached here. The speech window reference stays set.
        /// </summary>
        protected override void OnScreenClosing(ArmadaFullScreenControl next)
        {
            base.OnScreenClosing(next);
            Advisor.Control = null;
        }

        #endregion

        #region[UI Event Handlers]

        /// <summary>
        /// Runs when the UI player changes. The map and zoom viewers are switched to the new
        /// player's view, and their star knowledge, wormhole links, fleet paths and trade routes
        /// are rebuilt.
        /// </summary>
        private void Game_uiPlayerChanged(Game.GamePhaseChangedEvent e)
        {
            this.endTurnPanel.NewPlayer();
            this.miniMap.CreateBitMap();
            // The rebuild is skipped when the viewer already shows this player, which avoids
            // repeating the work.
            if (this.sMapViewer.Player != e.uiPlayer)
            {
                this.sMapViewer.Player = e.uiPlayer;
                this.zoomViewer.Player = e.uiPlayer;
                this.moneyPanel.Invalidate();
                this.listViewer.UpdateContents(true);

                this.sMapViewer.UpdateStarKnowledge();
                this.zoomViewer.UpdateStarKnowledge();
                //also add data for linked wormholes (could change whenever)
                this.sMapViewer.UpdateWormholeConnections();

                this.sMapViewer.RefreshFleetPaths();

                this.sMapViewer.RefreshTradeRoutes();
            }

            // A null UI player limits input to scrolling. Otherwise the view is centred on the new
            // player's home.
            if (e.uiPlayer == null)
            {
                //game finished
                this.InterfaceMode = InterfaceModeEnum.ScrollOnly;
            }
            else
            {
                this.Home();
            }
        }

        /// <summary>
        /// Every phase change drops input to ScrollOnly. Game_PlayerTurnStarting is what raises it
        /// back to Any for the UI player's turn.
        /// </summary>
        private void Game_gamePhaseChanged(Game.GamePhaseChangedEvent e)
        {
            this.endTurnPanel.NewPlayer();

            if (e.newPhase == Game.GamePhase.StartOfRound)
            {
                //this might have changed at end of round
                this.endTurnPanel.Invalidate();
            }
            // This also closes off orders and panel shortcuts during phases that belong to no one
            // player's turn.
            this.InterfaceMode = MainGamePanel.InterfaceModeEnum.ScrollOnly;
        }

        /// <summary>
        /// Runs at the start of each player's turn. It refreshes map knowledge for the viewer's own
        /// player, resets per-turn tracking, and enables full input when the UI player is the one
        /// taking the turn.
        /// </summary>
        private void Game_PlayerTurnStarting(Game.GamePhaseChangedEvent e)
        {
            this.endTurnPanel.NewPlayer();
            this.miniMap.CreateBitMap();

            //if it's our turn then update our knowledge
            if (this.sMapViewer.Player != null && this.sMapViewer.Player == Game.TurnPlayer)
            {
                //create visible star list - these direct from colony/fleet positions
                this.sMapViewer.UpdateStarKnowledge();
                this.zoomViewer.UpdateStarKnowledge();
                //also add data for linked wormholes (could change whenever)
                this.sMapViewer.UpdateWormholeConnections();

                this.sMapViewer.RefreshFleetPaths();

                this.sMapViewer.RefreshTradeRoutes();

            }


            // The viewed colony and fleet lists are per turn, so they restart empty for every
            // player turn.
            this.ColoniesViewedThisTurn.Clear();
            this.FleetsViewedThisTurn.Clear();

            //unhighlight messages and accepted/declined agreements
            this.listViewer.HighlightBlockingMessage = false;

            // When it is the UI player's turn, the list switches to messages if any are waiting,
            // then is rebuilt and shown. Game_playerTurnEnding hides it again.
            if (Game.UIPlayer != null && Game.UIPlayer == Game.TurnPlayer)
            {
                if (Game.UIPlayer.HasMessages() && this.listViewer.Mode != ListViewer.DisplayMode.Messages)
                {
                    this.listViewer.Mode = ListViewer.DisplayMode.Messages;
                }
                this.listViewer.UpdateContents(true);
                this.listViewer.Show();
            }

            // Only the UI player's own turn unlocks mode Any. On other players' turns the
            // ScrollOnly set by the phase change stays in force.
            if (Game.UIPlayer == Game.TurnPlayer)
            {
                InterfaceMode = MainGamePanel.InterfaceModeEnum.Any;
            }

            // On the first turn the view goes home and the scenario advisor trigger fires.
            if (Game.CurrentTurn == 1)
            {
                this.Home();
                Advisor.StartScenarioTrigger();
            }

            if (Game.UIPlayer != null)
            {
                this.moneyPanel.Invalidate();
            }

            // The start-of-turn advisor trigger fires only for human turn players.
            if (Game.TurnPlayer.Human)
            {
                Advisor.StartTurnTrigger();
            }

        }

        /// <summary>
        /// At the end of a turn all tracked panels and the marker arrow are cleared and the list
        /// viewer is hidden.
        /// </summary>
        private void Game_playerTurnEnding(Game.GamePhaseChangedEvent e)
        {
            this.CloseAllPanels();
            this.markerArrow.StopShowing();
            this.listViewer.Hide();
        }

        /// <summary>
        /// A left-click on the minimap, in mode ScrollOnly or higher, centres the main view on the
        /// clicked square. Points off the map are ignored.
        /// </summary>
        protected void MiniMap_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                if (InterfaceMode < MainGamePanel.InterfaceModeEnum.ScrollOnly)
                {
                    return;
                }
                this.miniMap.PointToClient(e.Location);
                // Converts the click position to a map square. OnMap then rejects squares outside
                // the star map.
                Point pt = this.miniMap.PointToSquare(e.Location);
                if (Game.sMap.OnMap(pt))
                {
                    this.sMapViewer.CentreView(pt);
                }
            }
        }

        /// <summary>
        /// Turns held keys into scroll direction bits and handles the shortcut keys. It records in
        /// lastKeyHandled whether the key was consumed, so KeyPressHandler can ignore the character
        /// the same key produces.
        /// </summary>
        protected override void KeyDownHandler(object sender, KeyEventArgs e)
        {
            if (Armada.Form.ConsoleActive())
            {
                return;
            }

            if (this.chatWindow.HasFocus())
            {
                return;
            }

            // Reset on every key down, so a consumed key only suppresses its own KeyPress.
            this.lastKeyHandled = false;
            ScrollDirBits bc = ScrollDirBits.NONE;
             
            // Scrolling, Shift fast-scroll, Home and F1 need at least ScrollOnly. Escape, below,
            // works in any mode.
            if(InterfaceMode >= MainGamePanel.InterfaceModeEnum.ScrollOnly)
            {
                switch(e.KeyCode)
                {
                    case Keys.A:
                    case Keys.Left:
                    case Keys.NumPad4:
                        bc |= ScrollDirBits.LEFT;
                        this.lastKeyHandled = true;
                        break;

                    case Keys.D:
                    case Keys.Right:
                    case Keys.NumPad6:
                        bc |= ScrollDirBits.RIGHT;
                        this.lastKeyHandled = true;
                        break;

                    case Keys.S:
                    case Keys.Down:
                    case Keys.NumPad2:
                        bc |= ScrollDirBits.DOWN;
                        this.lastKeyHandled = true;
                        break;

                    case Keys.W:
                    case Keys.Up:
                    case Keys.NumPad8:
                        bc |= ScrollDirBits.UP;
                        this.lastKeyHandled = true;
                        break;

                    case Keys.ShiftKey:
                    case Keys.LShiftKey:
                    case Keys.RShiftKey:
                    case Keys.Shift:
                        // Shift only sets fast scrolling. lastKeyHandled stays false, so a later
                        // character is still processed.
                        this.sMapViewer.scrollFast = true;
                        break;

                    case Keys.Home:
                        this.Home();
                        lastKeyHandled = true;
                        break;

                    case Keys.F1:
                        this.ShowKeys();                        
                        break;
                     

                }
            }

            // Shift+Escape quits straight to the main menu. Plain Escape opens the options menu,
            // whose Abort result also quits.
            switch (e.KeyCode)
            {
                case Keys.Escape:
                    this.lastKeyHandled = true;
                    if (e.Shift)
                    {
                        this.QuitToMainMenu();
                    }
                    else
                    {
                        this.ShowOptionsMenu();
                    }
                    break;
            }

            // Home is also handled outside the mode check. With a UI player who has a capital, the
            // view centres on it even in mode None.
            switch (e.KeyCode)
            {
                case Keys.Home:
                    if (Game.UIPlayer != null && Game.UIPlayer.Capital != null)
                    {
                        //centre on the capital
                        SPos pt = Game.UIPlayer.Capital.Pos;
                        this.sMapViewer.CentreView(new Point(pt.X, pt.Y));
                    }
                    lastKeyHandled = true;
                    break;
            }


            // The new direction is ORed in, so holding two keys combines directions. For example,
            // Left then Up gives LEFT|UP.
            if (bc != ScrollDirBits.NONE && sMapViewer != null)
            {
                sMapViewer.ScrollDir |= bc;
            }
        }

        /// <summary>
        /// Clears the released direction, or fast scrolling, when the mode allows scrolling.
        /// </summary>
        protected override void KeyUpHandler(object sender, KeyEventArgs e)
        {
            if (Armada.Form.ConsoleActive())
            {
                return;
            }

            if(InterfaceMode >= MainGamePanel.InterfaceModeEnum.ScrollOnly)
            {
                ScrollDirBits bc = ScrollDirBits.NONE;
                switch (e.KeyCode)
                {
                    case Keys.A:
                    case Keys.Left:
                    case Keys.NumPad4:
                        bc |= ScrollDirBits.LEFT;
                        break;
                    case Keys.D:
                    case Keys.Right:
                    case Keys.NumPad6:
                        bc |= ScrollDirBits.RIGHT;
                        break;
                    case Keys.S:
                    case Keys.Down:
                    case Keys.NumPad2:
                        bc |= ScrollDirBits.DOWN;
                        break;
                    case Keys.W:
                    case Keys.Up:
                    case Keys.NumPad8:
                        bc |= ScrollDirBits.UP;
                        break;

                    case Keys.ShiftKey:
                    case Keys.LShiftKey:
                    case Keys.RShiftKey:
                    case Keys.Shift:
                        this.sMapViewer.scrollFast = false;
                        break;
                }
                // The released bit is cleared with AND NOT, so other held directions survive. For
                // example, releasing Left from LEFT|UP leaves UP.
                if (bc != ScrollDirBits.NONE && sMapViewer != null)
                {
                    bc = ~bc;
                    sMapViewer.ScrollDir &= bc;
                }
            }
        }

        /// <summary>
        /// Handles the character shortcuts: campaign tab, zoom, overlays, diplomacy, technology,
        /// reports, and ship loading and unloading.
        /// </summary>
        protected override void KeyPressHandler(object Sender, KeyPressEventArgs e)
        {
            // Marking the character handled stops it reaching other controls when the key-down
            // already acted on the key.
            if (this.lastKeyHandled)
            {
                e.Handled = true;
                //any shortcut keys already handled
                return;
            }

            if (Armada.Form.ConsoleActive())
            {
                return;
            }

            if (this.chatWindow.HasFocus())
            {
                return;
            }

            // Plain keys are only acted on with no modifier held, so Shift or Ctrl with these
            // letters does nothing here.
            if (Control.ModifierKeys == 0)
            {
                switch (e.KeyChar)
                {
                    // Enter opens the campaign tab for the selected square, or closes it when
                    // already open. It requires mode PanelOpen or higher, a selected square, and
                    // no load panel showing.
                    case (char)Keys.Enter:
                         if (InterfaceMode >= MainGamePanel.InterfaceModeEnum.PanelOpen
                           && !shipLoadPanel.Visible
                           && SquareIsSelected)
                         {
                             if (this.campaignTab.Visible)
                             {
                                 this.campaignTab.Hide();
                             }
                             else
                             {
                                 this.OpenCampaignTab(this.SelectedSquare, false);
                             }
                         }
                        
                        break;

                    case ']':
                        //zoom in
                        if (this.sMapViewer.Dragging == false)
                        {

                            if (InterfaceMode >= MainGamePanel.InterfaceModeEnum.ScrollOnly)
                            {
                                // The zoom level can rise only up to 4. The mouse wheel uses the
                                // same limit.
                                if (this.sMapViewer.ZoomLevel < 4)
                                {
                                    this.sMapViewer.ZoomLevel++;
                                }
                            }
                        }
                        break;

                    case '[':
                        //zoom out
                        if (this.sMapViewer.Dragging == false)
                        {
                            if (InterfaceMode >= MainGamePanel.InterfaceModeEnum.ScrollOnly)
                            {
                                this.sMapViewer.ZoomLevel--;
                            }
                        }
                        break;

                    // The scan overlay and move limit shortcuts require PanelOpen or higher.
                    // Diplomacy, technology and report shortcuts require Any.
                    case 'c':
                        if (InterfaceMode >= MainGamePanel.InterfaceModeEnum.PanelOpen)
                        {                            
                            this.ShowScannedRegion(!this.sMapViewer.ShowScannedSpace);
                        }                        
                        break;

                    case 'm':
                        if (InterfaceMode >= MainGamePanel.InterfaceModeEnum.PanelOpen)
                        { 
                            this.ShowMoveLimits(!this.sMapViewer.ShowMoveLimits);
                        }					
                        break;

                    case 'n':
                        if (InterfaceMode >= MainGamePanel.InterfaceModeEnum.Any)
                        {
                            this.OpenDiplomacy();
                        }                        
                        break;

                    case 't':
                        if (InterfaceMode >= MainGamePanel.InterfaceModeEnum.Any)
                        {
                            this.OpenTechnology();
                        }
                        break;

                    case 'r':
                        if (InterfaceMode >= MainGamePanel.InterfaceModeEnum.Any)
                        {
                            this.OpenReports(false);
                        }
                        break;

                    case 'f':
                        if (InterfaceMode >= MainGamePanel.InterfaceModeEnum.Any)
                        {
                            this.OpenReports(true);
                        }
                        break;

                   // Loading and unloading show their panels modally. Afterwards, any colony on
                   // the square checks its population for facilities, and an open campaign tab
                   // refreshes its colony panel.
                   case 'l':
                        if (InterfaceMode >= MainGamePanel.InterfaceModeEnum.PanelOpen
                            && !shipLoadPanel.Visible
                            && SquareIsSelected && Fleet.CanLoadShips(Game.UIPlayer, this.SelectedSquare))
                        {
                            this.shipLoadPanel.LoadShips(Game.UIPlayer, this.SelectedSquare);
                            this.shipLoadPanel.ShowDialog();
                            Colony col = Colony.GetColonyAt(this.SelectedSquare);
                            if (col != null)
                            {
                                col.CheckPopulationForFacilities();
                            }
                            if (this.campaignTab.Visible)
                            {
                                this.campaignTab.RefreshOwnerColonyPanel();
                            }
                        }
                        break;

                   case 'u':
                        if (InterfaceMode >= MainGamePanel.InterfaceModeEnum.PanelOpen
                            && !shipLoadPanel.Visible
                            && SquareIsSelected && Fleet.CanUnloadShips(Game.UIPlayer, this.SelectedSquare))
                        {
                            this.shipUnloadPanel.UnloadShips(Game.UIPlayer, this.SelectedSquare);
                            this.shipUnloadPanel.ShowDialog();
                            Colony col = Colony.GetColonyAt(this.SelectedSquare);
                            if (col != null)
                            {
                                col.CheckPopulationForFacilities();
                            }
                            if (this.campaignTab.Visible)
                            {
                                this.campaignTab.RefreshOwnerColonyPanel();
                            }
                        }
                        break;
                }
            }
            
            // With Ctrl held, the key character arrives as a control code rather than a letter,
            // which is why these cases compare against control characters.
            if(Control.ModifierKeys == Keys.Control)
            {
                switch (e.KeyChar)
                {
                    case '\x07'://ctrl+g
                        this.ShowGrid(!this.sMapViewer.ShowGrid);
                        break;

                    case '\x15'://ctrl+u
                        this.ShowDustDensity(!this.sMapViewer.ShowDustDensity);
                        break;

                    case '\x14'://ctrl+t
                        this.ShowTradeRoutes(!this.sMapViewer.ShowTradeRoutes);
                        break;
                }
            }

        }

        /// <summary>
        /// A positive wheel delta zooms in, up to level 4, and any other delta zooms out. The wheel
        /// is ignored while the map is being dragged or below ScrollOnly.
        /// </summary>
        protected void MouseWheelHandler(object sender, MouseEventArgs e)
        {

            if (this.sMapViewer.Dragging == false)
            {

                if (InterfaceMode >= MainGamePanel.InterfaceModeEnum.ScrollOnly)
                {
                    if (e.Delta > 0)
                    {
                        if (this.sMapViewer.ZoomLevel < 4)
                        {
                            this.sMapViewer.ZoomLevel++;
                        }
                    }
                    else
                    {
                        this.sMapViewer.ZoomLevel--;
                    }
                }
            }
        }

        /// <summary>
        /// Keeps the zoom viewer on the square under the mouse. When the mouse is not over a valid
        /// square, the blank view is shown.
        /// </summary>
        protected void MouseSquareChangedHandler(StarMapViewer.MSChangedEventArgs e)
        {
            if (e.valid)
            {
                this.ShowInZoomViewer(new SPos(e.square.X, e.square.Y));
            }
            else
            {
                this.ShowInZoomViewer();
            }
        }

        /// <summary>
        /// Clicks that end a drag are ignored. Clicks off the map play the fail sound.
        /// </summary>
        protected void ViewerClickHandler(object sender, MouseEventArgs e)
        {

            if (this.sMapViewer.Dragging)
            {
                return;
            }

            
            Point pt = this.sMapViewer.squareUnderMouse;
            if (!Game.sMap.OnMap(pt))
            {
                Sound2D.PlayUI("CampaignMoveFail");
                return;
            }
            SPos s = new SPos(pt.X, pt.Y);
            // Left-click selects the square only in mode Any. Right-click keeps the current
            // selection and tries to move its fleets to the clicked square.
            if (e.Button == MouseButtons.Left)
            {
                //highlight new square if possible fleet is not ordered
                if (InterfaceMode == MainGamePanel.InterfaceModeEnum.Any)
                {
                    this.SelectedSquare = s;
                    Sound2D.PlayUI("ItemSelect");
                }
            }
            else if (e.Button == MouseButtons.Right)
            {
                //don't select square - keep old, but move ships if valid move square
                this.AttemptMove(s);
            }
        }

        /// <summary>
        /// Tries to order fleets on the selected square to square s. On success it opens the fleet
        /// movement panel; otherwise it plays the fail sound and asks the advisor to explain.
        /// </summary>
        private void AttemptMove(SPos s)
        {
            // Orders are allowed in mode Any, or while the campaign tab is the open panel.
            bool panelAllowsOrders = InterfaceMode == MainGamePanel.InterfaceModeEnum.Any ||
                (InterfaceMode == MainGamePanel.InterfaceModeEnum.PanelOpen && this.campaignTab.Visible);

            if (!panelAllowsOrders)
            {
                return;
            }

            // The selection needs at least one fleet whose orders the UI player can change.
            if (SquareIsSelected && this.SelectedSquareHasFleetsToOrder())
            {
                bool valid = false;
                bool wormholeExploreAttempt = false;
                // A different square is a normal move, checked by Rules. Targeting the selected
                // square itself counts only as an attempt to explore a wormhole there.
                if (this.SelectedSquare != s)
                {
                    if (Rules.IsValidMoveTarget(Game.UIPlayer, s))
                    {
                        valid = true;
                    }
                    else
                    {
                        Advisor.CampaignMoveFail(this.SelectedSquare, s);
                    }
                }
                else
                {
                    // Exploring needs a wormhole at the square that the player can enter and has
                    // not already explored.
                    Wormhole wh = Game.sMap.GetWormholeAt(s.X, s.Y);
                    if (wh != null &&
                        Game.UIPlayer.CanEnterWormhole(wh) &&
                        !Game.UIPlayer.WormholeExplored(wh))
                    {
                        valid = true;
                        wormholeExploreAttempt = true;
                    }
                    else
                    {
                        Advisor.WormholeExploreFail(s);
                    }
                }

                // The campaign tab hides before the movement panel shows. The flag saved here lets
                // Panel_VisibleChanged reopen the tab once the movement panel closes.
                if (valid)
                {
                    //record whether campaign tab open temporarily
                    //can't move ships with it open anyway, so no issues
                    bool cto = this.campaignTab.Visible;
                    // Hiding the tab can empty openPanels and briefly set mode Any. Showing the
                    // movement panel below then restores PanelOpen.
                    this.campaignTab.Hide();
                    this.reopenCampaignTab = cto;

                    Sound2D.PlayUI("DefaultButton");
                    this.fleetMovementPanel.GetOrders(Game.UIPlayer, SelectedSquare, s, wormholeExploreAttempt);


                    //make sure panel is on opposite half of screen to destination
                    Point loc = Point.Empty;
                    // Uses the same opposite-half placement as OpenCampaignTab, but keyed on the
                    // destination square. The panel therefore never covers the target.
                    loc.Y = (this.sMapViewer.Height - this.fleetMovementPanel.Height) / 2;
                    loc.X = ((this.sMapViewer.Width / 2) - this.fleetMovementPanel.Width) / 2;
                    if (this.sMapViewer.SquareToPoint(s).X < this.sMapViewer.Width / 2)
                    {                       
                        loc.X += (this.sMapViewer.Width / 2);
                      
                    }

                    // A panel wider than half the viewer would get a negative X, so it is pinned
                    // to the left edge.
                    if (loc.X < 0)
                    {
                        loc.X = 0;
                    }

                    this.fleetMovementPanel.Location = loc;
                    this.fleetMovementPanel.Show();
                }
                else
                {
                    Sound2D.PlayUI("CampaignMoveFail");
                }
            }
            else
            {
                // The advisor explains a failed move when the selected square has a fleet of the
                // UI player's but none could be ordered. Otherwise it reports that no fleet is
                // selected.
                Sound2D.PlayUI("CampaignMoveFail");
                if (SquareIsSelected && Fleet.FirstFleetAt(Game.UIPlayer, this.SelectedSquare) != null)
                {
                    Advisor.CampaignMoveFail(this.SelectedSquare, s);
                }
                else
                {
                    Advisor.NoFleetSelected();
                }
            }
        }

        /// <summary>
        /// Returns true as soon as any UI-player fleet on the selected square accepts order
        /// changes. It returns false when there is no selection or no such fleet.
        /// </summary>
        private bool SelectedSquareHasFleetsToOrder()
        {
            if(!this.SquareIsSelected)
            {
                return false;
            }
            SPos s = this.SelectedSquare;
            foreach (Fleet f in Fleet.InSquare(Game.UIPlayer, s))
            {
                if (f.PlayerCanChangeOrders(Game.UIPlayer))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Left double-click in mode Any opens the campaign tab for the selected square. With the
        /// tab already open, it reselects the square under the mouse and points the tab at it.
        /// Right double-click sends the fleets awaiting orders.
        /// </summary>
        protected void ViewerDoubleClickHandler(object sender, MouseEventArgs e)
        {

            if (this.sMapViewer.Dragging)
            {
                return;
            }

            if (e.Button == MouseButtons.Left)
            {
                if (this.SquareIsSelected && Game.UIPlayer != null)
                {
                    //open campaign tab
                    if (InterfaceMode == MainGamePanel.InterfaceModeEnum.Any)
                    {

                        this.OpenCampaignTab(this.SelectedSquare, false);

                    }
                    //select given square if already open
                    else if (InterfaceMode == MainGamePanel.InterfaceModeEnum.PanelOpen && this.campaignTab.Visible)
                    {
                        Point pt = this.sMapViewer.squareUnderMouse;
                        if (!Game.sMap.OnMap(pt))
                        {
                            Sound2D.PlayUI("CampaignMoveFail");
                            return;
                        }
                        this.SelectedSquare = new SPos(pt.X, pt.Y);
                        Sound2D.PlayUI("ItemSelect");
                        this.campaignTab.OpenForSquare(this.SelectedSquare, CampaignTab.Page.Previous);
                    }

                }
            }
            else if (e.Button == MouseButtons.Right)
            {
                //move to selected square if fleets are awaiting orders
                this.AttemptDoubleClickMove();
            }
        }

        /// <summary>
        /// Keeps openPanels and InterfaceMode in step with the three tracked panels. It also
        /// reopens the campaign tab after a fleet move when AttemptMove asked for that.
        /// </summary>
        private void Panel_VisibleChanged(object sender, EventArgs e)
        {
            Control c = sender as Control;
            // Contains guards against adding duplicates when a panel is shown again without being
            // hidden first.
            if (c.Visible)
            {
                if (!this.openPanels.Contains(c))
                {
                    this.openPanels.Add(c);
                }

                // Any tracked panel becoming visible sets PanelOpen, even if the mode was lower,
                // for example ScrollOnly.
                this.InterfaceMode = InterfaceModeEnum.PanelOpen;

            }
            else
            {
                this.openPanels.Remove(c);
                // Mode returns to Any only if PanelOpen was set and no tracked panel remains. A
                // lower mode set meanwhile by a phase change is kept.
                if (this.openPanels.Count == 0 && this.InterfaceMode == InterfaceModeEnum.PanelOpen)
                {
                    this.InterfaceMode = InterfaceModeEnum.Any;
                }
                // Only the movement panel's hide reopens the tab. It uses the still-selected
                // source square and the tab's previous page.
                if(sender == this.fleetMovementPanel && this.reopenCampaignTab)
                {
                    this.campaignTab.OpenForSquare(this.SelectedSquare, CampaignTab.Page.Previous);
                }
            }

        }

        /// <summary>
        /// Re-anchors the list viewer so its bottom edge stays on the top of the list bar when the
        /// viewer grows or shrinks.
        /// </summary>
        private void listViewer_SizeChanged(object sender, EventArgs e)
        {
            this.listViewer.Location = new Point(0, this.listBar.Location.Y - this.listViewer.Height);
        }

        #endregion

        #region[Map area methods]

        /// <summary>
        /// The three ShowInZoomViewer overloads act only while the zoom area is switched on. The
        /// square and blank variants show the zoom viewer and hide the military item viewer; the
        /// item variant does the reverse.
        /// </summary>
        public void ShowInZoomViewer(SPos pos)
        {
            if (this.zoomViewerVisible)
            {
                this.zoomViewer.CentreView(new Point(pos.X, pos.Y));
                this.zoomViewer.DrawBlank = false;
                this.zoomViewer.Show();
                this.milItemViewer.Hide();
            }
        }

        public void ShowInZoomViewer()
        {
            if (this.zoomViewerVisible)
            {
                this.zoomViewer.DrawBlank = true;
                this.zoomViewer.Show();
                this.milItemViewer.Hide();
            }
        }

        /// <summary>
        /// Shows a production item in the zoom area in place of the star map zoom.
        /// </summary>
        public void ShowInZoomViewer(MilitaryProductionItem item)
        {
            if (this.zoomViewerVisible)
            {
                this.zoomViewer.Hide();
                this.milItemViewer.Item = item;
                this.milItemViewer.Show();
            }
        }

        /// <summary>
        /// Setting a square marks the selection active and shows it in the map viewer. Reading
        /// returns the last stored square even after UnselectSquare.
        /// </summary>
        public SPos SelectedSquare
        {
            get
            {
                return _selectedSquare;
            }
            set
            {

                _selectedSquare = value;
                _squareIsSelected = true;

                this.sMapViewer.SelectedSquare = value;
                this.sMapViewer.ShowSelectedSquare = true;
            }
        }

        public bool SquareIsSelected
        {
            get
            {
                return _squareIsSelected;
            }
        }

        /// <summary>
        /// Only the flag and the viewer's highlight are cleared. The stored square keeps its old
        /// value.
        /// </summary>
        public void UnselectSquare()
        {
            _squareIsSelected = false;
            this.sMapViewer.ShowSelectedSquare = false;
        }

        
        public void ToggleSelected()
        {

        }

        /// <summary>
        /// Layout is rerun right away, because the minimap's position is assigned only while it is
        /// visible.
        /// </summary>
        public void ToggleMinimap()
        {
            this.miniMap.Visible = !this.miniMap.Visible;
            this.OnLayout(new LayoutEventArgs(this.miniMap, ""));
        }

        public void ShowMoveLimits(bool p)
        {
            this.sMapViewer.ShowMoveLimits = p;
            this.mapBar.ShowMoveLimitsChanged(p);            
        }

        public void ShowScannedRegion(bool p)
        {
            this.sMapViewer.ShowScannedSpace = p;            
            this.mapBar.ShowScanChanged(p);            
        }

        /// <summary>
        /// This flag gates every ShowInZoomViewer call. It also sets both zoom-area viewers'
        /// visibility and the end turn panel's graphic.
        /// </summary>
        public void ToggleZoomView()
        {
            this.zoomViewerVisible = !this.zoomViewerVisible;

            this.zoomViewer.Visible = this.zoomViewerVisible;

            if (this.zoomViewerVisible)
            {
                this.zoomViewer.Refresh();
            }

            this.milItemViewer.Visible = this.zoomViewerVisible;

            this.endTurnPanel.SetGraphic(this.zoomViewerVisible);
        }

        public void ShowGrid(bool p)
        {
            this.sMapViewer.ShowGrid = p;
            this.mapBar.ShowGridChanged(p);
        }

        /// <summary>
        /// The dust density and trade route toggles are also written to the application settings.
        /// The other overlay toggles are not.
        /// </summary>
        public void ShowDustDensity(bool p)
        {
            Settings.Default.ShowDust = p;

            this.sMapViewer.ShowDustDensity = p;
        }

        public void ShowTradeRoutes(bool p)
        {
            Settings.Default.ShowTradeRoutes = p;

            this.sMapViewer.ShowTradeRoutes = p;
        }

        public void ShowMoveAreas(bool p)
        {
            this.sMapViewer.ShowMoveAreas = p;
        }


        /// <summary>
        /// Layout is rerun because the money panel's position depends on whether it is expanded.
        /// </summary>
        public void ToggleMoneyPanel()
        {
            this.moneyPanel.Expanded = !this.moneyPanel.Expanded;
            this.OnLayout(new LayoutEventArgs(this.moneyPanel, ""));
        }

        public void ToggleListViewer()
        {
            this.listViewer.Visible = !this.listViewer.Visible;
        }

        public void StopScrolling()
        {
            this.sMapViewer.ScrollDir = ScrollDirBits.NONE;
        }

        #endregion

        #region[ShowDialogMethods]

        private void ShowTestDialogsDialog(Player p)
        {
            DialogTester d = new DialogTester(p);
            d.ShowDialog();            
        }

        /// <summary>
        /// Centres on the UI player's capital. Without a capital, it centres on the largest fleet.
        /// The target becomes the selected square only in mode Any.
        /// </summary>
        private void Home()
        {
            if (Game.UIPlayer != null)
            {
                Colony c = Game.UIPlayer.Capital;
                if (c != null)
                {
                    //centre on the capital
                    SPos pt = c.Pos;
                    this.sMapViewer.CentreView(new Point(pt.X, pt.Y));
                    if (InterfaceMode == MainGamePanel.InterfaceModeEnum.Any)
                    {
                        this.SelectedSquare = c.Pos;
                    }
                }
                else
                {
                    //centre on the largest fleet

                    //first pass only looks for fleets with a base ship
                    int maxShips = 0;
                    Fleet bestFleet = null;

                    // Two passes: the first considers only fleets with a base ship, and the
                    // second, reached only if the first found nothing, considers every fleet. For
                    // example, a base-ship fleet of 3 ships wins over a 10-ship fleet without one.
                    for (int i = 0; i < 2; i++)
                    {

                        foreach (Fleet f in Fleet.FleetsOf(Game.UIPlayer))
                        {
                            if (i == 0 && !f.HasBaseShip)
                            {
                                continue;
                            }
                            // Strictly greater, so ties keep the first fleet found and fleets with
                            // no ships are never chosen.
                            if (f.NumShips > maxShips)
                            {
                                bestFleet = f;
                                maxShips = f.NumShips;
                            }
                        }

                        if (bestFleet != null)
                        {
                            break;
                        }
                    }

                    if (bestFleet != null)
                    {
                        this.sMapViewer.CentreView(new Point(bestFleet.Pos.X, bestFleet.Pos.Y));
                        if (InterfaceMode == MainGamePanel.InterfaceModeEnum.Any)
                        {
                            this.SelectedSquare = bestFleet.Pos;
                        }
                    }

                }
            }
        }
        #endregion


        /// <summary>
        /// Tracked panels currently visible. Panel_VisibleChanged maintains it, and CloseAllPanels
        /// hides everything in it.
        /// </summary>
        List<Control> openPanels = new List<Control>();
        /// <summary>
        /// Created in InitMapViewers and replaced on each NewGame, so references held elsewhere go
        /// stale after a new game.
        /// </summary>
        public StarMapViewerDX sMapViewer;
        public ListViewer listViewer;

        ZoomStarMapViewerBase zoomViewer;
        MilitaryItemZoonViewer milItemViewer;
        MiniMap miniMap;
        EndTurnPanel endTurnPanel;
        MapBar mapBar;
        ListBar listBar;
        MoneyPanel moneyPanel;
        public FleetMovementPanel fleetMovementPanel = new FleetMovementPanel();

        public CampaignTab campaignTab = new CampaignTab();
        public ShipLoadingPanel shipLoadPanel = new ShipLoadingPanel();
        public ShipUnloadingPanel shipUnloadPanel = new ShipUnloadingPanel();
        public AITurnIndicator aiTurnIndicator = new AITurnIndicator();
        public BattleResolutionPanel battleResolutuionPanel = new BattleResolutionPanel();

        public LANWaitingIndicator MPWaitingIndicator = new LANWaitingIndicator();

        public NegotiationDialog negotiationDialog = new NegotiationDialog();
        public ListPlayers listPlayersDiallog = new ListPlayers();
        public TradePolicyDialog TradePoliciesDialog = new TradePolicyDialog();
        public ReviewAgreements ReviewAgreementsDialog = new ReviewAgreements();
        public TechnologyDialog TechnologyDialog = new TechnologyDialog();
        public ReportDialog reportDialog = new ReportDialog();
        
        public ChatWindow chatWindow = new ChatWindow();
        AdvisorControl advisorControl;
        AdviceWindow adviceWindow;
        MarkerArrow markerArrow;

        /// <summary>
        /// Holds its value after UnselectSquare. _squareIsSelected says whether it is active.
        /// </summary>
        SPos _selectedSquare;
        bool _squareIsSelected;

        /// <summary>
        /// Starts true. Only ToggleZoomView changes it.
        /// </summary>
        bool zoomViewerVisible = true;

        /// <summary>
        /// Set by KeyDownHandler and read by KeyPressHandler for the same keystroke.
        /// </summary>
        protected bool lastKeyHandled;

        /// <summary>
        /// Set when a move hides the campaign tab, and cleared by CloseAllPanels.
        /// </summary>
        bool reopenCampaignTab = false;
    }
}

/*
 * Builds the right-hand campaign column and stacks its parts from the bottom up: end turn button,
 * zoom viewer, mini map and selection viewer. The mode is fixed at construction; only Game mode
 * creates the end turn button, listens for player changes to relabel and enable it, and gets a
 * selection viewer. The map viewers exist only after AttachToMap, so the zoom, selection and
 * player members ignore calls made before it, and a later call replaces all of them.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using Armada2526.CampaignUI;
using Armada2526.CoreGame;
using Armada2526.SharedUI;
using Armada2526.CoreTypes;
using Armada2526.Campaign;
using Armada2526.FrontEnd;
using Cydato;

namespace Armada2526.CampaignUI
{
    /// <summary>
    /// The panel shown to the right of the campaign map, which contains the miniMap,
    /// the zoomed graphCanvas and the end turn button
    /// </summary>
    class SidePanel : Panel
    {
        public enum Mode { Game, Editor }

        StarMapViewer smViewer;
        MiniMap _miniMap;
        TextButton endTurnButton;
        StarMapViewer _selectionViewer;

        Player player;
        Mode mode;

        #region Constructors
        public SidePanel(Mode m)
        {
            mode = m;
            if (mode == Mode.Game)
            {
                endTurnButton = new TextButton();
                endTurnButton.ForeColor = CommonUI.EndTurnButtonForeColor;
                endTurnButton.BackColor = CommonUI.EndTurnButtonBackColor;
                endTurnButton.HighlighColor = CommonUI.EndTurnButtonHighlightColor;
                endTurnButton.Font = CommonUI.EndTurnButtonFont;
                endTurnButton.FlatStyle = FlatStyle.Flat;
                endTurnButton.FlatAppearance.BorderSize = 0;
                // Placeholder label until the first player-change event rewrites it with the
                // current turn.
                endTurnButton.Text = "End Turn 1";
                Controls.Add(endTurnButton);
                endTurnButton.Click += new EventHandler(endTurnButton_Click);
            }

            // Only Game mode has a button, so only Game mode subscribes; the handler dereferences
            // endTurnButton.
            if (mode == Mode.Game) Game.uiPlayerChanged += new Game.GamePhaseChanged(Game_activePlayerChanged);
           
        }
        #endregion //Constructors

        #region Events and Callbacks

        /// <summary>
        /// Enables the button only while the current player can give orders; otherwise it shows the
        /// processing text and is disabled, so clicks can't reach EndPlayerTurn.
        /// </summary>
        void Game_activePlayerChanged(Game.GamePhaseChangedEvent e)
        {
            if (Game.CanGiveOrders)
            {
                endTurnButton.Text = "End Turn " + Game.CurrentTurn;
                endTurnButton.Enabled = true;
            }
            else
            {
                endTurnButton.Text = "Processing" + Game.CurrentTurn;
                endTurnButton.Enabled = false;
            }
        }

        void endTurnButton_Click(object sender, EventArgs e)
        {
            Game.EndPlayerTurn();
        }

        #endregion //Events and Callbacks

        #region Overrides

        public System.Drawing.Size PreferredSize
        {
            get
            {
                return new Size(230, 600);
            }
        }

        /// <summary>
        /// Lays out from the bottom edge upward, each control placed just above the previous one.
        /// Example with client height 600: a 30-pixel button goes at 569 (one-pixel gap), a
        /// 200-pixel zoom viewer at 369, a 150-pixel mini map at 209 with a 10-pixel gap and
        /// centred horizontally, and a 180-pixel selection viewer at 29. Missing controls are
        /// skipped and take no space.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);

            int y = ClientSize.Height;
            if (endTurnButton != null)
            {
                endTurnButton.Size = endTurnButton.PreferredSize;
                // Keeps the preferred height but stretches the button to the full client width.
                endTurnButton.Size = new Size(ClientSize.Width, endTurnButton.PreferredSize.Height);

                y -= endTurnButton.Height + 1;

                endTurnButton.Location = new Point(0, y);
            }

            if (smViewer != null)
            {
                y -= smViewer.Size.Height;
                smViewer.Location = new Point(0, y);
            }

            if (_miniMap != null)
            {
                y -= (_miniMap.Height + 10);
                _miniMap.Location = new Point((ClientSize.Width - _miniMap.Width) / 2, y);
            }

            if (_selectionViewer != null)
            {
                y -= _selectionViewer.Size.Height;
                _selectionViewer.Location = new Point(0, y);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
        }

        #endregion //Overrides

        #region Methods

        /// <summary>
        /// Old viewers are removed from Controls before new ones are built, so repeated calls don't
        /// stack controls. Only Game mode gets a selection viewer, which starts blank.
        /// </summary>
        public void AttachToMap(StarMap sm)
        {
            if (smViewer != null) Controls.Remove(smViewer);
            if (_miniMap != null) Controls.Remove(_miniMap);
            if (_selectionViewer != null) Controls.Remove(_selectionViewer);

            smViewer = new ZoomStarViewer(sm);
            smViewer.Invalidate();
            Controls.Add(smViewer);

            _miniMap = new MiniMap(sm);
            Controls.Add(_miniMap);

            if (mode == Mode.Game)
            {
                _selectionViewer = new SelectedStarViewer(sm);
                Controls.Add(_selectionViewer);

                UnselectSquare();
            }
        }
        public void UpdateZoomSquare(Point point)
        {
            if (smViewer != null)
            {
                smViewer.CentreView(point);
            }
        }

        /// <summary>
        /// Map square coordinates are passed as a point to centre the selection viewer, which is
        /// then un-blanked to show that square.
        /// </summary>
        public void SetSelectedSquare(SPos s)
        {
            if (_selectionViewer != null)
            {
                Point p = new Point(s.X, s.Y);
                _selectionViewer.CentreView(p);
                _selectionViewer.DrawBlank = false;
            }
        }

        public void UnselectSquare()
        {
            if (_selectionViewer != null)
            {
                _selectionViewer.DrawBlank = true;
            }
        }

        /// <summary>
        /// Applies the shared panel label style and returns the same label so the call can be used
        /// inline.
        /// </summary>
        private System.Windows.Forms.Label SetSelectionLabelStyle(System.Windows.Forms.Label l)
        {
            l.BorderStyle = System.Windows.Forms.BorderStyle.None;
            l.BackColor = CommonUI.PanelLabelBackColor;
            l.ForeColor = CommonUI.PanelLabelForeColor;
            l.Font = CommonUI.PanelLabelFont;
            return l;
        }
        #endregion //Methods

        #region Properties

        /// <summary>
        /// Reads as blank when no zoom viewer exists; the setter repaints only when the value
        /// actually changes.
        /// </summary>
        public bool blankZoom
        {
            get
            {
                return (smViewer == null || smViewer.DrawBlank);
            }
            set
            {
                if (smViewer != null)
                {
                    if (smViewer.DrawBlank != value) smViewer.Invalidate();
                    smViewer.DrawBlank = value;
                }
            }
        }

        public MiniMap miniMap { get { return _miniMap; } }

        /// <summary>
        /// Setting this only swaps the reference; the viewer isn't added to Controls here, and
        /// layout places whatever it holds.
        /// </summary>
        public StarMapViewer SelectionViewer
        {
            set { _selectionViewer = value; }
            get { return _selectionViewer; }
        }

        /// <summary>
        /// Gets/sets the player whose view is shown. Setting it also passes the player
        /// on to the zoom viewer.
        /// </summary>
        public Player Player
        {
            get
            {
                return player;
            }
            // Before AttachToMap there is no zoom viewer, so only the field is stored.
            set
            {
                player = value;
                if (smViewer != null) smViewer.Player = value;
            }
        }
        #endregion //Properties

        
    }
}

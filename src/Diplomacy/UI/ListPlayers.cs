/*
 * Shows a modal dialog that lists every other active player the viewing player knows about, or all
 * of them when fog of war is off, grouped under collapsible allied, neutral and enemy separator
 * bars. OpenForPlayer stores the viewer, rebuilds the list through RefreshContents and shows the
 * dialog; RefreshContents must run before AddControls and painting because it creates the header
 * playerPanel they use. Each PlayerPanel row draws a player's picture, name, symbol and rows of
 * icons for that player's enemies and allies, and owns the trade, agreement and war buttons.
 * Clicks on rows open the player info screen or negotiations, and any action that changes
 * diplomacy rebuilds the whole list.
 */
using Cydato;
using Cydato.Forms;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using Armada2526.CampaignUI;
using Armada2526.Campaign;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.SharedUI;
using Armada2526.HelpAndAdvice;

namespace Armada2526.Diplomacy.UI
{
    class ListPlayers : DescriptorDialog,ISubControlToolTip
    {
        ImageButton closeButton;

        /// <summary>
        /// The viewing player the dialog was opened for; every row's relations and buttons are
        /// judged from this player's side.
        /// </summary>
        Player player;

        /// <summary>
        /// Header panel for the viewing player, painted straight onto the dialog inside playerArea
        /// rather than held in the scroll list; it is replaced on each RefreshContents.
        /// </summary>
        PlayerPanel playerPanel;
        Rectangle playerArea;
        DescriptorScrollPanel scrollPanel;
        CustomVScrollBar scrollBar;

        /// <summary>
        /// The base constructor loads the "ListPlayers" descriptor, so InitUI can create the close
        /// button, scroll bar and scroll panel before the click handler is attached to the scroll
        /// panel.
        /// </summary>
        public ListPlayers()
            : base("ListPlayers")
        {
            InitUI();
            scrollPanel.MouseClick += new MouseEventHandler(scrollPanel_MouseClick);
        }

        /// <summary>
        /// ShowDialog is modal, so this call does not return until the dialog is closed; the list
        /// is rebuilt beforehand so it shows the current diplomatic state for vp.
        /// </summary>
        public void OpenForPlayer(Player vp)
        {
            player = vp;
            RefreshContents();
            CenterToParent();
            try
            {
                if (!Visible)
                {
                    // The advice action is set only when the dialog is not already on screen.
                    ShowAdvice = delegate { Advisor.OpenDiplomacyPanel(); };
                }
                ShowDialog();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Right-click on a row opens that player's info screen. Left-click opens negotiations only
        /// when the row says talks are both possible and mutually wanted, so greyed-out rows ignore
        /// left clicks.
        /// </summary>
        void scrollPanel_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                PlayerPanel pPanel = scrollPanel.ItemUnderMouse as PlayerPanel;
                if (pPanel != null)
                {
                    Game.MainGamePanel.OpenPlayerInfoScreen(pPanel.player);
                }
            }
            if (e.Button == MouseButtons.Left)
            {
                PlayerPanel pPanel = scrollPanel.ItemUnderMouse as PlayerPanel;
                if (pPanel != null && pPanel.canNegotiate && pPanel.willingToNegotiate)
                {
                    OpenNegotiations(pPanel);
                }
            }
        }

        #region Refresh methods

        /// <summary>
        /// Rebuilds everything from scratch: the header panel, the three relation groups and the
        /// scroll list, and then the form's controls. Other active players are kept only if the
        /// viewer knows them or fog of war is off. Any player at war with the viewer counts as an
        /// enemy before alliances are checked, so someone both at war and allied lands under
        /// enemies.
        /// </summary>
        void RefreshContents()
        {
            playerPanel = new PlayerPanel(player, player, Descriptor.GetSubPanel("PlayerPanel"));
            List<Player> enemies = new List<Player>();
            List<Player> allies = new List<Player>();
            List<Player> neutral = new List<Player>();
            foreach (Player p in Game.players)
            {
                if (p == player)
                    continue;
                if (p.Active == false)
                    continue;
                if (Game.Diplomacy.IsKnown(player, p) || !Game.FogOfWar)
                {
                    if (Game.Diplomacy.AtWar(p, player))
                        enemies.Add(p);
                    else
                    {
                        bool ally = Game.Diplomacy.HaveDefensiveAlliance(p, player);
                        if (ally)
                            allies.Add(p);
                        else
                            neutral.Add(p);
                    }
                }
            }
            // Orders rows so negotiable players come first, then by ShortName. For example, a
            // negotiable "Zeta" sorts before a non-negotiable "Alpha", and two negotiable players
            // fall back to alphabetical order.
            Comparison<PlayerPanel> comp = delegate(PlayerPanel x, PlayerPanel y)
            {
                if (x.canNegotiate && x.willingToNegotiate && (!y.canNegotiate || !y.willingToNegotiate))
                    return -1;
                if (y.canNegotiate && y.willingToNegotiate && (!x.canNegotiate || !x.willingToNegotiate))
                    return 1;
                return Comparer<string>.Default.Compare(x.player.ShortName, y.player.ShortName);
            };
            List<IViewableListItem> PanelList = new List<IViewableListItem>();
            PanelDescriptor pd = Descriptor.GetSubPanel("PlayerPanel");
            // Sections are added in the order allies, neutral, enemies, and a section is left out
            // when it has no players, so an empty group gets no separator bar.
            if (allies.Count > 0)
            {
                List<PlayerPanel> pPanelList = new List<PlayerPanel>();
                // The separator is given the still-empty pPanelList and keeps that same list
                // object, so the panels added below are the ones its expander hides and shows.
                SeperatorBar alliedSeperator = new SeperatorBar(StringDB.LOC[1549], "@Bar_Ally", pPanelList, scrollPanel,Descriptor);
                PanelList.Add(alliedSeperator);
                foreach (Player p in allies)
                {
                    PlayerPanel pPanel = new PlayerPanel(p, player, pd);
                    pPanelList.Add(pPanel);
                }
                pPanelList.Sort(comp);
                foreach (PlayerPanel pPanel in pPanelList)
                    PanelList.Add(pPanel);
                // Expand runs after the rows are added so every row in the section starts visible
                // with the expander shown open.
                alliedSeperator.Expand();
            }
            if (neutral.Count > 0)
            {
                List<PlayerPanel> pPanelList = new List<PlayerPanel>();
                SeperatorBar neutralSeperator = new SeperatorBar(StringDB.LOC[1550], "@Bar_Norm", pPanelList, scrollPanel, Descriptor);
                PanelList.Add(neutralSeperator);
                foreach (Player p in neutral)
                {
                    PlayerPanel pPanel = new PlayerPanel(p, player, pd);
                    pPanelList.Add(pPanel);
                }
                pPanelList.Sort(comp);
                foreach (PlayerPanel pPanel in pPanelList)
                    PanelList.Add(pPanel);
                neutralSeperator.Expand();
            }
            if (enemies.Count > 0)
            {
                List<PlayerPanel> pPanelList = new List<PlayerPanel>();
                SeperatorBar enemySeperator = new SeperatorBar(StringDB.LOC[1551], "@Bar_Enemy", pPanelList, scrollPanel, Descriptor);
                PanelList.Add(enemySeperator);
                foreach (Player p in enemies)
                {
                    PlayerPanel pPanel = new PlayerPanel(p, player, pd);
                    pPanelList.Add(pPanel);
                }
                pPanelList.Sort(comp);
                foreach (PlayerPanel pPanel in pPanelList)
                    PanelList.Add(pPanel);
                enemySeperator.Expand();
            }

            // When no section was built, a 10-pixel spacer and a single message line take the
            // place of the list so the scroll area is not blank.
            if (PanelList.Count == 0)
            {
                CommonUI.TextStyle ts = CommonUI.GetTextStyle("AgreementHeader");
                PanelList.Add(new ListViewerPanel.Spacer(10));
                PanelList.Add(new ListViewerPanel.StringItem(StringDB.LOC[1552], ts.font, ts.color));
            }

            scrollPanel.ItemList = PanelList;

            // Adding the controls last lets them pick up the new header panel's buttons, which
            // replace the ones from the previous refresh.
            AddControls();
        }
        #endregion Refresh methods

        /// <summary>
        /// Scans the UI player's messages for a negotiation proposed by the clicked player and
        /// opens it if found, rather than starting a second negotiation with the same player. Only
        /// the first match is used.
        /// </summary>
        void OpenNegotiations(PlayerPanel playerPanel)
        {
            Player p = playerPanel.player;

            // First, to see if we have a negotiation offer already.  If we do,
            // just open that.
            PMNegotiation pmNeg = null;
            foreach (PlayerMessageBase pmb in Game.UIPlayer.Messages())
            {
                if (pmb is PMNegotiation)
                {
                    PMNegotiation pmn = pmb as PMNegotiation;
                    if (pmn.negotiation.Proposer == p)
                    {
                        pmNeg = pmn;
                        break;
                    }
                }
            }
            if (pmNeg != null)
            {
                pmNeg.Open();
                // Expiry is checked after the message is opened; an expired offer is then dropped
                // from the message list and the main list view is redrawn without it.
                if (pmNeg.IsExpired)
                {
                    Game.UIPlayer.RemovePlayerMessage(pmNeg);
                    Game.MainGamePanel.UpdateListViewContents(false);
                }
            }
            else
            {
                // A new negotiation is started from the dialog's viewer toward the clicked player.
                Game.MainGamePanel.OpenNegotiation(player, p);
            }
            // The buttons are updated and the list rebuilt because the negotiation may have
            // changed relations, obligations or willingness to talk.
            playerPanel.EnableDisableButtons();
            RefreshContents();
        }

        #region Set up UI stuff

        /// <summary>
        /// Builds the controls that last for the dialog's lifetime from descriptor positions; the
        /// per-player controls are added later by AddControls.
        /// </summary>
        void InitUI()
        {

            closeButton = Descriptor.CreateButton("Close");
            // Giving the close button an OK DialogResult makes a click on it end the modal
            // ShowDialog call.
            closeButton.DialogResult = DialogResult.OK;
            closeButton.ToolTipText = StringDB.LOC[1553];
            closeButton.Location = Descriptor.GetPoint("CloseButtonPos");

            playerArea = Descriptor.GetArea("PlayerArea");

            Rectangle scrollBarRect = Descriptor.GetArea("ScrollBarArea");
            scrollBar = Descriptor.CreateVScrollBar();
            scrollBar.Height = scrollBarRect.Height;
            scrollBar.Location = scrollBarRect.Location;
            // The scroll bar starts hidden and is handed to the scroll panel, which sets its
            // range; FixedPositionScrollBar keeps it at the descriptor-given spot rather than
            // letting the panel move it.
            scrollBar.Hide();

            Rectangle spriteArea = Descriptor.GetArea("ScrollPanelArea");
            scrollPanel = new DescriptorScrollPanel("ListPlayers\\ScrollPanel", scrollBar);
            scrollPanel.Location = spriteArea.Location;
            scrollPanel.FixedPositionScrollBar = true;
        }

        /// <summary>
        /// Clears and re-adds every control so buttons from the previous header panel do not stay
        /// on the form. Layout is suspended during the batch so the form lays out once on
        /// ResumeLayout.
        /// </summary>
        void AddControls()
        {
            SuspendLayout();
            Controls.Clear();
            Controls.Add(closeButton);
            Controls.Add(scrollBar);

            Controls.Add(scrollPanel);

            // Controls is null when the header panel is hidden or has no buttons or arrows, which
            // is the usual case for the viewer's own panel.
            if (playerPanel.Controls != null)
            {
                foreach (Control c in playerPanel.Controls)
                    Controls.Add(c);
                playerPanel.PositionControls(playerArea);
            }
            ResumeLayout();
        }

        #endregion Set up UI stuff

        #region UI Event handlers

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible)
                CenterOnScreen();
        }

        #region Paint & Draw methods

        /// <summary>
        /// The header panel is not a child control, so it has to be drawn here on every paint,
        /// after the base draws the dialog background.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            playerPanel.Paint(e.Graphics, playerArea);
        }

        /// <summary>
        /// Right-click inside the header area opens the info screen for the dialog's own player;
        /// every other click goes to the base handling.
        /// </summary>
        protected override void OnMouseClick(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right && playerArea.Contains(e.Location))
            {
                Game.MainGamePanel.OpenPlayerInfoScreen(player);
            }
            else
                base.OnMouseClick(e);
        }

        /// <summary>
        /// Pressing 'n' sets DialogResult to OK, which closes the modal dialog the same way as the
        /// close button.
        /// </summary>
        protected override void OnPreviewKeyPress(object sender, KeyPressEventArgs e)
        {
            base.OnPreviewKeyPress(sender, e);
            if(e.KeyChar == 'n')
                DialogResult = DialogResult.OK;
        }

        #endregion

        #endregion UI Event handlers
        
        #region PlayerPanel subclass
        /// <summary>
        /// One row in the scroll list, or the header when the shown player is also the viewer. The
        /// negotiation flags are worked out once in the constructor and stay fixed until
        /// RefreshContents builds new panels.
        /// </summary>
        class PlayerPanel : IViewableListItem,ISubControlToolTip
        {
            bool _hidden;
            public Player player;
            Player viewer;
            public bool canNegotiate;
            public bool willingToNegotiate;
            bool isPlayer;
            int height;

            /// <summary>
            /// Draws a horizontal strip of small player symbols inside the row. When there are more
            /// players than fit, left and right arrow buttons are created and drawPos scrolls the
            /// strip one icon per click.
            /// </summary>
            class IconRow
            {
                const int spacing = 4;

                List<Player> players;
                public Rectangle area;
                int numIcons;
                int xOffset;

                public ImageButton LeftArrow;
                public ImageButton RightArrow;
                Size iconSize;
                Point leftArrowOffset;
                Point rightArrowOffset;

                int drawPos = 0;        // point in the player list to start rendering

                /// <summary>
                /// How many icons fit comes from the width: with a 200-pixel area, 16-pixel icons
                /// and spacing 4, 200 / 20 gives 10 icons. With 12 players that overflows, so
                /// arrows are made; if each arrow is 20 wide, 200 - 20 - 20 - 4 = 156 and 156 / 20
                /// leaves 7 icons, and icons start 22 pixels in, past the left arrow.
                /// </summary>
                public IconRow(List<Player> pList, Rectangle r,PanelDescriptor pd)
                {
                    players = pList;
                    area = r;
                    iconSize = PlayerSymbolSet.SmallSymbolSize;
                    numIcons = r.Width / (iconSize.Width + spacing);
                    if (pList.Count > numIcons)
                    {
                        leftArrowOffset = pd.GetPoint("LeftArrowOffset");
                        LeftArrow = pd.CreateButton("LeftArrow");
                        LeftArrow.ToolTipText = StringDB.LOC[1561];
                        LeftArrow.Click += new EventHandler(Arrow_Click);
                        rightArrowOffset = pd.GetPoint("RightArrowOffset");
                        RightArrow = pd.CreateButton("RightArrow");
                        RightArrow.ToolTipText = StringDB.LOC[1562];
                        RightArrow.Click += new EventHandler(Arrow_Click);

                        xOffset = LeftArrow.Width + 2;
                        int l = r.Width - LeftArrow.Width - RightArrow.Width - 4;
                        numIcons = l / (iconSize.Width + spacing);
                    }
                }

                /// <summary>
                /// Moves drawPos one step and enables or disables the arrows at the ends. The last
                /// start position is players.Count - numIcons; with 12 players and 7 icons it is 5,
                /// so the right arrow turns off at drawPos 5. The parent is refreshed so Paint
                /// draws the new window of icons.
                /// </summary>
                void Arrow_Click(object sender, EventArgs e)
                {
                    if (sender == LeftArrow)
                    {
                        if (drawPos > 0)
                        {
                            drawPos--;
                            RightArrow.Enabled = true;
                            if (drawPos == 0)
                                LeftArrow.Enabled = false;
                            LeftArrow.Parent.Refresh();
                        }
                    }
                    if (sender == RightArrow)
                    {
                        int rEnd = players.Count - numIcons;
                        if (drawPos < rEnd)
                        {
                            drawPos++;
                            LeftArrow.Enabled = true;
                            if (drawPos == rEnd)
                                RightArrow.Enabled = false;
                            RightArrow.Parent.Refresh();
                        }
                    }
                }

                /// <summary>
                /// Icons are placed relative to the row rectangle r and drawn from index drawPos;
                /// the loop stops early when the list runs out before numIcons slots are filled.
                /// </summary>
                public void Paint(Graphics g, Rectangle r)
                {
                    Point p = area.Location;
                    p.Offset(r.Location);
                    p.X += xOffset;
                    for (int i = 0; i < numIcons; ++i)
                    {
                        if (i + drawPos == players.Count)
                            return;
                        Player empire = players[i + drawPos];
                        Bitmap b = empire.Symbols.SmallSymbol;
                        Rectangle target = new Rectangle(p, iconSize);
                        g.DrawImage(b, target);
                        p.X += iconSize.Width + spacing;
                    }
                }

                /// <summary>
                /// Arrows exist only when the row overflowed. The right arrow is aligned by its
                /// right edge to the area's right side, so its width is subtracted.
                /// </summary>
                public void PositionControls(Rectangle r)
                {
                    if (LeftArrow != null)
                    {
                        Point p = r.Location;
                        p.Offset(area.Location);
                        p.Offset(leftArrowOffset);
                        LeftArrow.Location = p;

                        p = new Point(area.Right, area.Y);
                        p.Offset(r.Location);
                        p.Offset(rightArrowOffset);
                        p.X -= RightArrow.Width;
                        RightArrow.Location = p;
                    }
                }

                #region GetPlayerAtPoint

                /// <summary>
                /// Uses the same layout as Paint but without the row offset, so p must already be
                /// relative to the panel; returns null for gaps and empty slots.
                /// </summary>
                public Player GetPlayerAtPoint(Point p)
                {
                    Point pos = area.Location;
                    pos.X += xOffset;
                    for (int i = 0; i < numIcons; ++i)
                    {
                        if (i + drawPos == players.Count)
                            break;
                        Rectangle r = new Rectangle(pos, iconSize);
                        if (r.Contains(p))
                            return players[i + drawPos];
                        pos.X += iconSize.Width + spacing;
                    }
                    return null;
                }

                #endregion
            }

            List<IconRow> iconRows = new List<IconRow>();

            PanelDescriptor Descriptor;

            Bitmap playerPic;       
            Rectangle playerPicRect;
            Point namePos;

            ImageButton tradeButton;
            ImageButton warButton;
            ImageButton agreementsButton;
            List<Control> controls;

            Point allyTextPos;
            Point enemyTextPos;
            Point symbolPos;

            CommonUI.ColorSet txAlly;
            CommonUI.ColorSet txEnemy;

            CommonUI.TextStyle playerNameStyle;
            CommonUI.TextStyle labelStyle;

            /// <summary>
            /// For the viewer's own panel no buttons are made and canNegotiate stays false. For
            /// other players, willingness must hold in both directions: the second check runs only
            /// when the first player is willing, so one refusal leaves the flag false.
            /// </summary>
            public PlayerPanel(Player p, Player viewingPlayer, PanelDescriptor pd)
            {
                player = p;
                viewer = viewingPlayer;
                isPlayer = (viewer == player);
                height = pd.Size.Height;
                Descriptor = pd;
                pd.LoadGraphics();

                playerPic = p.Race.Picture;
                playerPicRect = pd.GetArea("PlayerPictureArea");
                namePos = pd.GetPoint("NamePos");

                if (p != viewingPlayer)
                {
                    // With fog of war off, negotiation is counted as possible no matter what
                    // CanOpenNegotiations returns.
                    canNegotiate = viewer.CanOpenNegotiations(player) || !Game.FogOfWar;
                    if (canNegotiate)
                    {
                        willingToNegotiate = player.WillToNegotiateWith(viewer);
                        if (willingToNegotiate)
                            willingToNegotiate = viewer.WillToNegotiateWith(player);
                    }
                    // The "TalkButton" graphic is wired to warButton_Click, so this button
                    // declares war.
                    warButton = pd.CreateButton("TalkButton");
                    warButton.Click += new EventHandler(warButton_Click);
                    warButton.ToolTipText = string.Format(StringDB.LOC[239], player.ShortName);

                    tradeButton = pd.CreateButton("TradeButton");
                    tradeButton.Click += new EventHandler(tradeButton_Click);
                    tradeButton.ToolTipText = StringDB.LOC[1788];

                    agreementsButton = pd.CreateButton("AgreementButton");
                    agreementsButton.Click += new EventHandler(agreementsButton_Click);
                    agreementsButton.ToolTipText = StringDB.LOC[1555];

                    controls = new List<Control>(3);
                    controls.Add(tradeButton);
                    controls.Add(agreementsButton);
                    controls.Add(warButton);

                    EnableDisableButtons();
                }

                allyTextPos = pd.GetPoint("AllyTextPos");
                enemyTextPos = pd.GetPoint("EnemyTextPos");
                symbolPos = pd.GetPoint("SymbolPos");
                txAlly = CommonUI.GetColorSet("AllyText");
                txEnemy = CommonUI.GetColorSet("EnemyText");
                playerNameStyle = pd.GetTextStyle("PlayerNameTxt");
                labelStyle = pd.GetTextStyle("LabelTxt");

                CreateIconRows();
            }

            /// <summary>
            /// Asks for confirmation, then declares war and queues a matching war order, both with
            /// the Attack reason. The list is rebuilt through the main panel's shared dialog so the
            /// player moves into the enemy section.
            /// </summary>
            void warButton_Click(object sender, EventArgs e)
            {
                // This gets the message box that it has to say normally.
                bool yes = BattleResolutionPanel.ConfirmDeclareWar(player);
                // Then, if they say yes, we declare war on them.
                if (yes)
                {
                    // Create a war order & declare
                    WarRecord.Reason reason = WarRecord.Reason.Attack;
                    Game.Diplomacy.DeclareWar(viewer, player, null,reason);
                    Order.AddDeclareWarOrder(viewer, player, reason);
                    EnableDisableButtons();
                    Game.MainGamePanel.listPlayersDiallog.RefreshContents();
                }
            }

            /// <summary>
            /// Opens the agreement review for this pair and then rebuilds the list, since the
            /// review may change obligations and relations.
            /// </summary>
            void agreementsButton_Click(object sender, EventArgs e)
            {
                Game.MainGamePanel.ReviewAgreementsDialog.OpenForPlayers(viewer, player);
                EnableDisableButtons();
                Game.MainGamePanel.listPlayersDiallog.RefreshContents();
            }

            void tradeButton_Click(object sender, EventArgs e)
            {
                Game.MainGamePanel.TradePoliciesDialog.OpenForPlayers(viewer, player);
            }

            void talkButton_Click(object sender, EventArgs e)
            {
                Game.MainGamePanel.listPlayersDiallog.OpenNegotiations(this);
            }

            /// <summary>
            /// The agreements button is enabled only when obligations exist in either direction;
            /// for example, 0 owed and 2 due gives owing 2, which enables it. The row tooltip says
            /// whether talks are impossible, refused or open, followed on a new line by the same
            /// text used as the default tooltip.
            /// </summary>
            public void EnableDisableButtons()
            {
                int owing = Game.Diplomacy.GetObligationsOwed(viewer, player).Count +
                            Game.Diplomacy.GetObligationsTo(viewer, player).Count;
                if (agreementsButton != null)
                {
                    agreementsButton.Enabled = owing != 0;
                    if (agreementsButton.Enabled)
                        agreementsButton.ToolTipText = StringDB.LOC[1555];
                    else
                        agreementsButton.ToolTipText = StringDB.LOC[1556];
                }

                if (player != viewer)
                {
                    String toolTip;
                    if (canNegotiate)
                    {
                        if (!willingToNegotiate)
                            toolTip = StringDB.LOC[1557];
                        else
                            toolTip = StringDB.LOC[1558];

                    }
                    else
                        toolTip = StringDB.LOC[1559];
                    toolTip += "\n" + StringDB.LOC[1560];
                    ToolTipText = toolTip;
                }
                if (warButton != null)
                {
                    // War can only be declared while at peace, so after a declaration the button
                    // turns itself off.
                    warButton.Enabled = Game.Diplomacy.AtPeace(viewer, player);
                }
               
            }

            /// <summary>
            /// Gathers, from the viewer's knowledge, the players at war with or allied to this
            /// panel's player, including the viewer. The enemy row is created before the ally row,
            /// and a row is skipped when it would be empty.
            /// </summary>
            void CreateIconRows()
            {
                List<Player> enemies = new List<Player>();
                List<Player> allies = new List<Player>();

                foreach (Player p in Game.players)
                {
                    if (p == player)
                        continue;
                    if (Game.Diplomacy.IsKnown(viewer, p) || !Game.FogOfWar)
                    {
                        if (Game.Diplomacy.AtWar(p, player))
                            enemies.Add(p);
                        else
                        {
                            bool alied = Game.Diplomacy.HaveDefensiveAlliance(p, player);
                            if (alied)
                                allies.Add(p);
                        }
                    }
                }
                if (enemies.Count > 0)
                    iconRows.Add(new IconRow(enemies, Descriptor.GetArea("EnemyIconArea"), Descriptor));

                if (allies.Count > 0)
                    iconRows.Add(new IconRow(allies, Descriptor.GetArea("AllyIconArea"), Descriptor));

                List<Control> arrows = new List<Control>();
                foreach (IconRow ir in iconRows)
                {
                    if (ir.RightArrow != null)
                        arrows.Add(ir.RightArrow);
                    if (ir.LeftArrow != null)
                        arrows.Add(ir.LeftArrow);
                }

                // Arrow buttons join the panel's controls so they are shown, hidden and laid out
                // with the row; the list is created here for the viewer's own panel, which has no
                // other buttons.
                if (arrows.Count > 0)
                {
                    if (controls == null)
                        controls = new List<Control>();
                    controls.AddRange(arrows);
                }
            }

            #region IViewableListItem Members

            /// <summary>
            /// Hiding a row also hides its buttons and arrows, because they are real child controls
            /// that would otherwise stay on screen over the collapsed list.
            /// </summary>
            public bool Hidden
            {
                get { return _hidden; }
                set
                {
                    _hidden = value;
                    if (controls == null)
                        return;
                    foreach (Control c in controls)
                        c.Visible = !value;
                }
            }

            public int Height
            {
                // A hidden row reports height 0 so the scroll panel collapses it instead of
                // leaving a gap.
                get { if (Hidden) return 0; return height; }
            }

            public IEnumerable<Control> Controls
            {
                get 
                {
                    if (Hidden == false)
                        return controls; 
                    return null;
                }
            }

            /// <summary>
            /// Button positions come from descriptor points relative to the row, shifted by the
            /// row's on-screen rectangle r.
            /// </summary>
            public void PositionControls(Rectangle r)
            {
                if (Hidden == false)
                {
                    Point p;
                    if (warButton != null)
                    {
                        p = Descriptor.GetPoint("TalkButtonPos");
                        p.Offset(r.Location);
                        warButton.Location = p;
                    }

                    if (tradeButton != null)
                    {
                        p = Descriptor.GetPoint("TradeButtonPos");
                        p.Offset(r.Location);
                        tradeButton.Location = p;
                    }

                    if (agreementsButton != null)
                    {
                        p = Descriptor.GetPoint("AgreementButtonPos");
                        p.Offset(r.Location);
                        agreementsButton.Location = p;
                    }

                    foreach (IconRow ir in iconRows)
                        ir.PositionControls(r);
                }
            }

            /// <summary>
            /// Players who cannot or will not negotiate get a greyscale picture; the viewer's own
            /// panel is always drawn in color.
            /// </summary>
            public void Paint(Graphics g, Rectangle r)
            {
                if (Hidden)
                    return;
                Descriptor.DrawBackground(g, r);

                Rectangle m = new Rectangle(playerPicRect.X + r.X, playerPicRect.Y + r.Y,
                    playerPicRect.Width, playerPicRect.Height);
                if ((canNegotiate && willingToNegotiate) || player == viewer)
                    g.DrawImage(playerPic, m);
                else
                    UIHelper.DrawImageGreyscale(g, playerPic, m.Location, m.Size);

                
                Brush tb = playerNameStyle.brush;
                Font tf = playerNameStyle.font;
                
                SizeF versionTextSize = g.MeasureString(player.FullNameOrContactName, tf);
                // The name is centered on namePos: with text 80 wide, namePos.X 100 and r.X 10,
                // drawing starts at x 70.
                PointF versionTextPos = new PointF(namePos.X + r.X - versionTextSize.Width / 2,
                    namePos.Y + r.Y);

                g.DrawString(player.FullNameOrContactName, tf, tb, versionTextPos);

                // draw the player symbol
                Point p = r.Location;
                p.Offset(symbolPos);
                g.DrawImage(player.Symbols.LargeSymbol, p);

                // draw ally and enemy text
                p = allyTextPos;
                p.Offset(r.Location);
                // Uses the same string entries as the allied and enemy separator titles as labels
                // for the icon rows.
                g.DrawString(StringDB.LOC[1549], labelStyle.font, txAlly.brush, p);
                p = enemyTextPos;
                p.Offset(r.Location);
                g.DrawString(StringDB.LOC[1551], labelStyle.font, txEnemy.brush, p);

                foreach (IconRow ir in iconRows)
                {
                    ir.Paint(g, r);
                }
            }

            /// <summary>
            /// p must be relative to the panel. Returns a tooltip with the name of the player whose
            /// icon is under p, otherwise the panel itself, whose ToolTipText is set by
            /// EnableDisableButtons.
            /// </summary>
            public IAutoToolTip GetSubArea(Point p)
            {
                foreach (IconRow ir in iconRows)
                {
                    if (ir.area.Contains(p))
                    {
                        Point offsetPoint = new Point(p.X, p.Y);
                        Player empire = ir.GetPlayerAtPoint(offsetPoint);
                        if (empire != null)
                        {
                            return new ToolTipStringHolder(empire.FullNameOrContactName);
                        }
                    }
                }
                return this;
            }

            #endregion

            private string _toolTipText = StringDB.LOC[1560];

            #region ISubControlToolTip Members

            public string ToolTipText
            {
                get { return _toolTipText; }
                set { _toolTipText = value; }
            }

            #endregion
        }
        #endregion PlayerPanel subclass

        #region SeperatorBar subclass
        /// <summary>
        /// Section header row in the scroll list. It does not own its panels, only holds the shared
        /// list, and switches their Hidden flag when its expander changes.
        /// </summary>
        class SeperatorBar : IViewableListItem
        {
            public ExpanderButton expanderButton;

            string text;
            Bitmap barGraphic;
            CommonUI.TextStyle tStyle;
            ListViewerPanel parentPanel;

            List<PlayerPanel> playerPanels;
            List<Control> controls = new List<Control>(1);

            Point expanderButtonPos;
            public SeperatorBar(string txt,string graphicName,List<PlayerPanel> ppList,
                ListViewerPanel parentPanel,PanelDescriptor pd)
            {
                text = txt;
                playerPanels = ppList;
                this.parentPanel = parentPanel;
                barGraphic = Armada.imageManager.LoadFile(graphicName);
                tStyle = CommonUI.DipInstanceOfferItem;

                expanderButton = pd.CreateExpanderButton("ExpanderButton");
                controls.Add(expanderButton);
                expanderButton.ValueChanged += new EventHandler(expanderButton_Click);

                expanderButtonPos = pd.GetPoint("ExpanderButtonPos");
            }

            /// <summary>
            /// Runs on each ValueChanged of the expander, so rows follow the expander state, and
            /// the scroll panel is told to recompute layout with the new row heights.
            /// </summary>
            void expanderButton_Click(object sender, EventArgs e)
            {
                foreach (PlayerPanel pPanel in playerPanels)
                    pPanel.Hidden = !expanderButton.Expanded;
                parentPanel.ItemListChanged();
            }

            #region IViewableListItem Members

            /// <summary>
            /// Contract and Expand set the rows first and then the expander, and both notify the
            /// parent panel to lay out again.
            /// </summary>
            public void Contract()
            {
                foreach (PlayerPanel pPanel in playerPanels)
                    pPanel.Hidden = true;
                expanderButton.Expanded = false; 
                parentPanel.ItemListChanged();
            }

            public void Expand()
            {
                foreach (PlayerPanel pPanel in playerPanels)
                    pPanel.Hidden = false;
                expanderButton.Expanded = true; 
                parentPanel.ItemListChanged();
            }

            public int Height
            {
                // The bar is as tall as its graphic and stays visible while its rows are hidden.
                get { return barGraphic.Height; }
            }

            public IEnumerable<Control> Controls
            {
                get { return controls; }
            }

            public void PositionControls(Rectangle r)
            {
                Point p = expanderButtonPos;
                p.Offset(r.Location);
                expanderButton.Location = p;
            }

            public void Paint(Graphics g, Rectangle r)
            {
                g.DrawImage(barGraphic, r.Location);
            }

            #endregion
        }
        #endregion SeperatorBar subclass

        #region ISubControlToolTip Members

        /// <summary>
        /// Converts a dialog point to header-relative coordinates before asking the header panel: p
        /// (120, 50) with playerArea at (20, 30) becomes (100, 20). Points outside the header give
        /// the dialog's own tooltip.
        /// </summary>
        public IAutoToolTip GetSubArea(Point p)
        {
            if (playerArea.Contains(p))
            {
                Point p2 = new Point(p.X - playerArea.X, p.Y - playerArea.Y);
                return playerPanel.GetSubArea(p2);
            }
            return this;
        }

        public string ToolTipText {get;set;}

        #endregion
    }
}

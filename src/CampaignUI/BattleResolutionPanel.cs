/*
 * Shows the UI player's pending battles as a scrolling list with one expandable row per battle,
 * and lets the player pick how each battle is settled. Open rebuilds every row from a list of
 * PendingBattleDescription and wires each row's buttons to the panel's click handlers. A handler
 * finds the row whose button raised the event and writes a BattleAction into that battle's Actions
 * array. It then either passes the battle to Game.BattleResolver to fight or auto-resolve it, or
 * records the choice through ActionChosen, which sends it for PBEM or LAN play and reopens the
 * panel from a fresh battle list. The nested PendingBattleViewer works out its counts and text
 * lines once, in its constructor, and later only lays them out and paints them.
 */
using Microsoft.Win32;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using Cydato;
using Cydato.Forms;
using Armada2526.HelpAndAdvice;
using Armada2526.CoreGame;
using Armada2526.Campaign;
using static Armada2526.Campaign.BattleResolver;
using Armada2526.PBEM;
using Armada2526.SharedUI;
using Armada2526.CoreTypes;

namespace Armada2526.CampaignUI
{
	// ************************************************************************************
	internal class BattleResolutionPanel : DescriptorPanel
	{
		/// <summary>
		/// Scrolling host that lays out and paints the items in bvList; it is given scrollBar in
		/// the constructor and is re-added to Controls on every Open.
		/// </summary>
		private ListViewerPanel     displayPanel;
		private CustomVScrollBar    scrollBar;
        /// <summary>
        /// Rows for the battles currently shown, rebuilt by each Open. The click handlers search it
        /// to map a clicked button back to its row. When there are no battles it holds a single
        /// string item instead of rows.
        /// </summary>
        private List<IViewableListItem> bvList;		
        private ImageButton         closeButton;
        /// <summary>
        /// Row picked by the last left click, kept so the next click can clear its Selected and
        /// Highlighted flags. Open resets it to null because the rows it could point to are
        /// discarded.
        /// </summary>
        private PendingBattleViewer lastSelected;

		/// <summary>
		/// Builds the fixed child controls once from the "ResolveBattlesPanel" descriptor. They are
		/// not added to Controls here; Open clears Controls and adds them again on each call.
		/// </summary>
		public BattleResolutionPanel() : base("ResolveBattlesPanel")
		{
			this.scrollBar = Descriptor.CreateVScrollBar();
			Rectangle scrollBarArea = Descriptor.GetArea("ScrollBarArea");
			this.scrollBar.Location = scrollBarArea.Location;
			// Keeps the scroll bar's own width but stretches it to the full height of
			// ScrollBarArea.
			this.scrollBar.Size = new Size(this.scrollBar.Width, scrollBarArea.Height);

			this.displayPanel = new ListViewerPanel( this.scrollBar);
			this.displayPanel.FixedPositionScrollBar = true;
			// Hovering toggles row highlighting, and left clicks select a row and centre the map
			// on it, as handled below.
			this.displayPanel.MouseItemChanged += new ListViewerPanel.ItemUnderMouseChangeDelegate(displayPanel_MouseItemChanged);
			this.displayPanel.MouseClick += new MouseEventHandler(displayPanel_MouseClick);
			this.displayPanel.Bounds = Descriptor.GetArea("ScrollPanelArea");
			this.displayPanel.BackColor = Descriptor.GetColor("ScrollPanelBackground").color;
			this.displayPanel.Tag = "ScrollPanelArea";

            closeButton          = Descriptor.CreateButton("CloseButton");
            closeButton.Location = Descriptor.GetPoint("CloseButtonPos");
            closeButton.Click += new EventHandler(closeButton_Click);
		}

		// *****************************************************************************
		public void Open(List<PendingBattleDescription> battleList)
		{
			// Layout stays suspended while the old rows are replaced and the controls are
			// re-added, and ResumeLayout runs only after everything is back in place. Open is
			// called again after every recorded choice, so buttons whose enabled state depends on
			// other players' orders are recreated with current values.
			SuspendLayout();
			// The viewer drops the old rows before Controls is cleared and new rows are built.
			this.displayPanel.ItemList = null;
			this.Controls.Clear();
			if (Parent != null)
			{
				// Centres the panel vertically in its parent, with the x position fixed at 50. For
				// example, a parent client height of 700 and a panel height of 500 give top = 100.
				// A panel taller than its parent gets a negative top.
				int top = (Parent.ClientRectangle.Height - this.Height) / 2;
				this.Location = new Point(50, top);
			}
			// Capacity is the battle count; one more slot is used only in the empty case below.
			bvList  = new List<IViewableListItem>(battleList.Count);
			foreach (PendingBattleDescription pb in battleList)
			{
				PendingBattleViewer bv = new PendingBattleViewer(pb);
				bvList.Add(bv);

                // A row creates either its at-war buttons or its neutral button, so unused buttons
                // stay null and are skipped here. The expand button is always created, so it is
                // wired without a check.
                if (bv.fightButton != null)
                    bv.fightButton.Click += new System.EventHandler(fightButton_Click);
                if (bv.autoResolveButton != null)
                    bv.autoResolveButton.Click += new System.EventHandler(autoResolveButton_Click);
                if (bv.chooseActionButton != null)
                    bv.chooseActionButton.Click += new System.EventHandler(chooseActionButton_Click);
                if (bv.declareWarButton != null)
                    bv.declareWarButton.Click += new System.EventHandler(declareWarButton_Click);
                if (bv.fightInSpaceButton != null)
                    bv.fightInSpaceButton.Click += new System.EventHandler(fightInSpaceButton_Click);
                if (bv.autoResolveInSpaceButton != null)
                    bv.autoResolveInSpaceButton.Click += new System.EventHandler(autoResolveInSpaceButton_Click);
                if (bv.ignoreButton != null)
                    bv.ignoreButton.Click += new System.EventHandler(ignoreButton_Click);
                if (bv.blockadeButton != null)
                    bv.blockadeButton.Click += new System.EventHandler(blockadeButton_Click);
                bv.expandButton.Click += new System.EventHandler(expandButton_Click);
			}

			{
				// add a do nothing item to the main panel.
				if (battleList.Count == 0)
				{
					// An empty battle list gets one text-only row in BattlePanel's name style. The
					// hover and click handlers ignore it because it is not a PendingBattleViewer.
					CommonUI.TextStyle TS = Descriptor.GetSubPanel("BattlePanel").GetTextStyle("NameText");
					bvList.Add(new ListViewerPanel.StringItem(StringDB.LOC[236],TS.font, TS.color));
				}

				// Only now is the new row list handed to the viewer, after every row has its
				// handlers attached.
				this.displayPanel.ItemList = bvList;
				this.Controls.Add(displayPanel);
				this.Controls.Add(scrollBar);
                this.Controls.Add(closeButton);
                // Any earlier selection referred to rows that were just replaced.
                lastSelected = null;
				this.ResumeLayout();
                // Close is disabled whenever any listed battle has AtWar set. Lists holding only
                // neutral encounters, and the empty list, leave it enabled. The tooltip is
                // switched to match the state.
                closeButton.Enabled = !battleList.Exists(x => x.AtWar);
                if (closeButton.Enabled)
                    closeButton.ToolTipText = StringDB.LOC[237];
                else
                    closeButton.ToolTipText = StringDB.LOC[238];
                this.Show();
			}
		}

        /// <summary>
        /// Reopens the panel with the given list, then notifies the Advisor with the same list and
        /// true. ActionChosen uses it after each recorded choice.
        /// </summary>
        public void RefreshBattleList(List<PendingBattleDescription> battleList)
        {
            Open(battleList);
            Advisor.BattleResolutionOpenPanelOpen(battleList, true);
        }

        /// <summary>
        /// Rebuilds from the resolver's current battles for the UI player. As a result, LAN buttons
        /// that are disabled until an opponent has sent orders are re-evaluated when the rows are
        /// recreated.
        /// </summary>
        public void RemotePlayerFinished(Player remote)
        {
            List<PendingBattleDescription> battleList = Game.BattleResolver.GetPlayerBattles(Game.UIPlayer);
            Open(battleList);
        }

        /// <summary>
        /// The row is found by comparing the sender's reference with each row's declareWarButton.
        /// Casting every item in the foreach works because the string item exists only when there
        /// are no battles, and then there are no buttons to click.
        /// </summary>
        void declareWarButton_Click(object sender, EventArgs e)
        {
            PendingBattleViewer pb = null;
            foreach (PendingBattleViewer p in bvList)
            {
                if (p.declareWarButton == sender)
                {
                    pb = p;
                    break;
                }
            }

            // The target is whichever primary is not the UI player. For example, Primaries = [A,
            // UI] gives target A.
            Player targetPlayer = (pb.pb.Primaries[0] == Game.UIPlayer) ? pb.pb.Primaries[1] : pb.pb.Primaries[0];

            bool yesDeclare = ConfirmDeclareWar(targetPlayer);
            if (yesDeclare)
            {
                // Actions are rewritten only when the UI player is the second primary. Its own
                // action becomes Attack, and a first primary that was waiting is switched to
                // Blockade. When the UI player is first, only the resolver is told of the
                // declaration.
                if (pb.pb.Primaries[1] == Game.UIPlayer)
                {
                    pb.pb.Actions[1] = BattleAction.Attack;
                    if (pb.pb.Actions[0] == BattleAction.Wait)
                    {
                        pb.pb.Actions[0] = BattleAction.Blockade;
                    }
                }
                Game.BattleResolver.DeclareWar(Game.UIPlayer, targetPlayer, pb.pb.Pos);
            }
        }

        /// <summary>
        /// Static, so it can confirm a declaration without a panel instance. The header names the
        /// target by ShortName. The body differs depending on whether Diplomacy reports turns of
        /// peace still to keep, and the method returns the dialog's yes/no result.
        /// </summary>
        public static bool ConfirmDeclareWar(Player targetPlayer)
        {
            string header = "";
            string message = "";

            header = string.Format(StringDB.LOC[239], targetPlayer.ShortName);
            int turnsToKeepPeace = Game.Diplomacy.TurnsToKeepPeace(Game.UIPlayer, targetPlayer);
            if (turnsToKeepPeace != 0)
            {
                // Picks the singular or plural word for the turn count. For example, 1 uses
                // LOC[240] and 3 uses LOC[241].
                string turns = (turnsToKeepPeace == 1) ? StringDB.LOC[240]: StringDB.LOC[241];
                message = string.Format(StringDB.LOC[242], turnsToKeepPeace, turns);
            }
            else
            {
                message = StringDB.LOC[243];
            }
            bool yesDeclare = ConfirmationDialog.Show(header, message);
            return yesDeclare;
        }

        /// <summary>
        /// Plays the UI player's side automatically. The side is 0 when the UI player is the first
        /// primary, otherwise 1. In an interception battle the side's action is Wait rather than
        /// Attack.
        /// </summary>
        void autoResolveButton_Click(object sender, EventArgs e)
        {
            PendingBattleViewer pb = bvList.Find(x => (x as PendingBattleViewer).autoResolveButton == sender) as PendingBattleViewer;
            int side = (pb.pb.Primaries[0] == Game.UIPlayer) ? 0 : 1;

            if (pb.pb.InterceptionBattle())
                pb.pb.Actions[side] = BattleAction.Wait;
            else
                pb.pb.Actions[side] = BattleAction.Attack;

            // When resolution is deferred for this side, the battle is not resolved now. The
            // choice is only recorded and the list refreshed through ActionChosen after a modal
            // notice.
            if (pb.pb.DeferResolution(side))
            {
                //if we're deferring resolution, show a message explaining why
                NotificationDialog.ShowModal(StringDB.LOC[1947], StringDB.LOC[1949]);
                ActionChosen(pb.pb, side);
            }
            else
            {
                // SendLANChoice does nothing outside LAN games or when the opposing primary is not
                // human, so in other modes this goes straight to AutoResolve.
                SendLANChoice(pb.pb, side);
                Game.BattleResolver.AutoResolve(pb.pb);
            }
        }

        /// <summary>
        /// Used only on rows where DefendersExist found nothing. The battle goes to
        /// ResolveNoDefender whichever side the UI player is on; only the button's name and tooltip
        /// differ by side.
        /// </summary>
        void chooseActionButton_Click(object sender, EventArgs e)
        {
            PendingBattleViewer pb = null;
            foreach (PendingBattleViewer p in bvList)
            {
                if (p.chooseActionButton == sender)
                {
                    pb = p;
                    break;
                }
            }
            Game.BattleResolver.ResolveNoDefender(pb.pb);
        }

        /// <summary>
        /// Same path as auto-resolve: pick the side, set Wait for interceptions and Attack
        /// otherwise, and defer or resolve. The difference is that an immediate resolution goes to
        /// Fight instead of AutoResolve.
        /// </summary>
        void fightButton_Click(object sender, EventArgs e)
        {
            PendingBattleViewer pb = bvList.Find(x => (x as PendingBattleViewer).fightButton == sender) as PendingBattleViewer;
            int side = (pb.pb.Primaries[0] == Game.UIPlayer) ? 0 : 1;

            if (pb.pb.InterceptionBattle())
                pb.pb.Actions[side] = BattleAction.Wait;
            else
                pb.pb.Actions[side] = BattleAction.Attack;

            if (pb.pb.DeferResolution(side))
            {
                //if we're deferring resolution, show a message explaining why
                NotificationDialog.ShowModal(StringDB.LOC[1947], StringDB.LOC[1949]);
                ActionChosen(pb.pb, side);
            }
            else
            {
                SendLANChoice(pb.pb, side);
                Game.BattleResolver.Fight(pb.pb);
            }
        }

        /// <summary>
        /// The blockade button is created only when the UI player is not the second primary, so
        /// index 0 is written directly. The choice is only recorded through ActionChosen and never
        /// resolved here.
        /// </summary>
        void blockadeButton_Click(object sender, EventArgs e)
        {
            PendingBattleViewer pb = bvList.Find(x => (x as PendingBattleViewer).blockadeButton == sender) as PendingBattleViewer;
            pb.pb.Actions[0] = BattleAction.Blockade;
            ActionChosen(pb.pb, 0);
        }

        /// <summary>
        /// The ignore button is created only for the UI player as second primary when the first
        /// primary has not chosen Attack. It records Wait for side 1 without resolving.
        /// </summary>
        void ignoreButton_Click(object sender, EventArgs e)
        {
            PendingBattleViewer pb = bvList.Find(x => (x as PendingBattleViewer).ignoreButton == sender) as PendingBattleViewer;
            pb.pb.Actions[1] = BattleAction.Wait;
            ActionChosen(pb.pb, 1);
        }

        /// <summary>
        /// Offered only to the UI player as second primary when side 1 has ships, so the side is
        /// fixed at 1. The deferral notice uses LOC[1948] instead of the LOC[1949] used by the
        /// side-computing handlers.
        /// </summary>
        void autoResolveInSpaceButton_Click(object sender, EventArgs e)
        {
            PendingBattleViewer pb = bvList.Find(x => (x as PendingBattleViewer).autoResolveInSpaceButton == sender) as PendingBattleViewer;
            pb.pb.Actions[1] = BattleAction.Attack;

            if (pb.pb.DeferResolution(1))
            {
                NotificationDialog.ShowModal(StringDB.LOC[1947], StringDB.LOC[1948]);
                ActionChosen(pb.pb, 1);
            }
            else
            {
                SendLANChoice(pb.pb, 1);
                Game.BattleResolver.AutoResolve(pb.pb);
            }
        }

        /// <summary>
        /// Space counterpart of fightButton_Click for side 1: on deferral it records the choice,
        /// otherwise it sends any LAN choice and calls Fight.
        /// </summary>
        void fightInSpaceButton_Click(object sender, EventArgs e)
        {
            PendingBattleViewer pb = bvList.Find(x => (x as PendingBattleViewer).fightInSpaceButton == sender) as PendingBattleViewer;
            pb.pb.Actions[1] = BattleAction.Attack;

            if (pb.pb.DeferResolution(1))
            {
                //if we're deferring resolution, show a message explaining why
                NotificationDialog.ShowModal(StringDB.LOC[1947], StringDB.LOC[1948]);
                ActionChosen(pb.pb, 1);
            }
            else
            {
                SendLANChoice(pb.pb, 1);
                Game.BattleResolver.Fight(pb.pb);
            }
        }

        /// <summary>
        /// Toggling Expanded changes the row's Height. PerformLayout lets the rows below move
        /// before the repaint, so the expanded block does not overlap them.
        /// </summary>
        void expandButton_Click(object sender, EventArgs e)
        {
            PendingBattleViewer pb = null;
            foreach (PendingBattleViewer p in bvList)
            {
                if (p.expandButton == sender)
                {
                    pb = p;
                    break;
                }
            }

            pb.Expanded = !pb.Expanded;
            displayPanel.PerformLayout();
            displayPanel.Refresh();
        }

        /// <summary>
        /// Records a choice without resolving the battle. In PBEM it becomes an order keyed by the
        /// battle Index; in LAN it is sent to a human opponent; in other modes nothing is sent. In
        /// every mode the panel is then rebuilt from the resolver's current list and the Advisor is
        /// notified.
        /// </summary>
        void ActionChosen(PendingBattleDescription pb, int side)
        {
            if (Game.MultiplayerType == Game.GameType.PBEM)
                Order.AddBattleAction(pb.Index, pb.Actions[side]);
            else if (Game.MultiplayerType == Game.GameType.LAN)
                SendLANChoice(pb, side);

            List<PendingBattleDescription> battleList =
                Game.BattleResolver.GetPlayerBattles(Game.UIPlayer);
            RefreshBattleList(battleList);
        }

        /// <summary>
        /// Sends only in LAN games and only when the opposing primary is human. For example, side 0
        /// checks Primaries[1] and side 1 checks Primaries[0]. The message carries the battle
        /// Index, the side and that side's action, with null as the last argument.
        /// </summary>
        void SendLANChoice(PendingBattleDescription pb, int side)
        {
            if (Game.MultiplayerType == Game.GameType.LAN && pb.Primaries[1 - side].Human)
            {
                CampaignNetworkHandler.SendBattleChoice(pb.Index, side, pb.Actions[side], null);
            }
        }

        /// <summary>
        /// Order matters here: the panel is hidden, battle orders are saved, and only then does the
        /// resolver move on to the next human player's battles.
        /// </summary>
        void closeButton_Click(object sender, EventArgs e)
        {
            this.Hide();
            Game.SaveBattleOrders();
            Game.BattleResolver.ResolveNextHumanPlayerBattles();
        }

        /// <summary>
        /// Only PendingBattleViewer items carry a highlight flag, so the empty-list string item is
        /// skipped on either side of the change. A single Invalidate repaints both rows.
        /// </summary>
        void displayPanel_MouseItemChanged(ListViewerPanel lvp, ListViewerPanel.MouseItemChangeEvent e)
        {
            if (e.oldItem != null && e.oldItem is PendingBattleViewer)
            {
                (e.oldItem as PendingBattleViewer).Highlighted = false;
            }
            if (e.newItem!= null && e.newItem is PendingBattleViewer)
            {
                (e.newItem as PendingBattleViewer).Highlighted = true;
            }
            displayPanel.Invalidate();
        }

        void displayPanel_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // Any item that is not a PendingBattleViewer, such as the string item shown for an
                // empty list, is treated as no item.
                PendingBattleViewer newItem = displayPanel.ItemUnderMouse as PendingBattleViewer;
                // Nothing happens when the same row is clicked again. Clicking empty space or the
                // string item deselects the previous row and selects nothing.
                if (newItem != lastSelected)
                {
                    if (lastSelected != null)
                    {
                        lastSelected.Selected = false;
                        // Highlighted is cleared too, so the old row loses its highlight colour on
                        // this repaint rather than waiting for a hover event.
                        lastSelected.Highlighted = false;
                    }
                    if (newItem != null)
                    {
                        newItem.Selected = true;
                        // Selecting a row centres the main map on the battle position and makes
                        // that square the selected square.
                        Game.MainGamePanel.sMapViewer.CentreSqaureInHalf(newItem.pb.Pos, true);
                        Game.MainGamePanel.SelectedSquare = newItem.pb.Pos;
                    }
                    lastSelected = newItem;
                    displayPanel.Invalidate();
                }
            }
        }

        // *********************************************************************
        private class PendingBattleViewer : IViewableListItem
        {
            /// <summary>
            /// Either flag makes Paint fill the row with HighlightColor before drawing the
            /// background.
            /// </summary>
            private bool _highLighted = false;
            private bool _selected    = false;

            /// <summary>
            /// Row layout from "ResolveBattlesPanel\\BattlePanel". summaryPD and expandedPD are its
            /// sub-panels for the collapsed force summary and the expanded per-player block.
            /// </summary>
            PanelDescriptor descriptor;

            /// <summary>
            /// Each action button stays null unless this battle's branch in the constructor created
            /// it, and the panel wires only non-null ones. At-war rows get either
            /// chooseActionButton or some of the fight, auto, space, ignore and blockade buttons.
            /// Neutral rows get only declareWarButton.
            /// </summary>
            public ImageButton fightButton;
            public ImageButton fightInSpaceButton;
            public ImageButton blockadeButton;
            public ImageButton autoResolveButton;
            public ImageButton autoResolveInSpaceButton;
            public ImageButton ignoreButton;
            public ImageButton declareWarButton;
            public ImageButton chooseActionButton;
            public ExpanderButton expandButton;

            /// <summary>
            /// The battle shown by this row. The panel's handlers write the chosen BattleAction
            /// into its Actions array.
            /// </summary>
            public PendingBattleDescription pb;

            /// <summary>
            /// Small view of the battle location, placed in LocationImageArea by PositionControls.
            /// </summary>
            MicroViewSpace mvSpaceControl;
            /// <summary>
            /// Holds one MicroViewShip per expanded text line, in the same order as the lines of
            /// expandedInfoStrings read end to end. PositionControls depends on that one-to-one
            /// order to place each icon beside its line.
            /// </summary>
            private List<MicroViewShip> mvsList = new List<MicroViewShip>();
            private bool _expanded = false;

            /// <summary>
            /// Full row height while expanded, set by CalcExpandedHeight.
            /// </summary>
            private int expandedHeight;
            private int expandedOffset;

            PanelDescriptor summaryPD;
            PanelDescriptor expandedPD;

            /// <summary>
            /// Per-side counts indexed like Primaries and Sides (0 or 1), not by screen order.
            /// PaintForceSummaryLine maps screen lines to these indices.
            /// </summary>
            int[] summaryGround;
            int[] summaryDefences;
            int[] summaryShips;

            /// <summary>
            /// One list of text lines per player. The UI player's side comes first, then players in
            /// Sides order. CalcExpandedHeight, PositionControls and PaintExpandedForceSummaryLine
            /// all walk this list with one entry per player.
            /// </summary>
            List<List<string>> expandedInfoStrings;

            /// <summary>
            /// Height of the expanded force block alone, made of a header per player plus its
            /// lines.
            /// </summary>
            private int expandedPanelHeight;

            /// <summary>
            /// Every child control of the row (buttons, expander, location view and line icons),
            /// exposed through Controls. The capacity of 2 is only a starting size.
            /// </summary>
            List<Control> controls = new List<Control>(2);

            /// <summary>
            /// True when the battle has no colony or the UI player has a direct view of it. When
            /// false, counts for other sides come from observations or orbital defences only, and
            /// are marked with "?".
            /// </summary>
            bool perfectInfo;

            /// <summary>
            /// Shared by every row. They are loaded together by the first constructor to find
            /// ownSummaryHeaderBM null.
            /// </summary>
            static Bitmap ownSummaryHeaderBM;
            static Bitmap enemySummaryHeaderBM;
            static Bitmap neutralSummaryHeaderBM;
            static Bitmap ownPlayerHeaderBM;
            static Bitmap enemyPlayerHeaderBM;
            static Bitmap allyPlayerHeaderBM;
            static Bitmap neutralPlayerHeaderBM;
            static Bitmap shipBM;
            static Bitmap defenceBM;
            static Bitmap groundBM;

            static Bitmap picYouVsNeutralPlanetBM;
            static Bitmap picYouVsNeutralSpaceBM;
            static Bitmap picNeutralVsYourPlanetBM;
            static Bitmap picYouVsEnemyPlanetBM;
            static Bitmap picYouVsEnemySpaceBM;
            static Bitmap picEnemyVsYourPlanetBM;

            /// <summary>
            /// The order of calls matters. CreateSummaryInfo sets perfectInfo and summaryShips,
            /// which CreateExpandedInfo and the button builders read. CreateExpandedInfo must fill
            /// expandedInfoStrings before CalcExpandedHeight sums it.
            /// </summary>
            public PendingBattleViewer(PendingBattleDescription descr)
            {
                this.pb = descr;

                descriptor = PanelDescriptor.GetDescriptor("ResolveBattlesPanel\\BattlePanel");
                summaryPD = descriptor.GetSubPanel("SummaryPanel");
                expandedPD = descriptor.GetSubPanel("ExpandedPanel");

                if (ownSummaryHeaderBM == null)
                {
                    ownSummaryHeaderBM = Armada.imageManager.LoadFile("@ResolveBattleOwnSummaryHeader");
                    enemySummaryHeaderBM = Armada.imageManager.LoadFile("@ResolveBattleEnemySummaryHeader");
                    neutralSummaryHeaderBM = Armada.imageManager.LoadFile("@ResolveBattleNeutralSummaryHeader");
                    ownPlayerHeaderBM = Armada.imageManager.LoadFile("@RB_OwnPlayerHeader");
                    enemyPlayerHeaderBM = Armada.imageManager.LoadFile("@RB_EnemyPlayerHeader");
                    allyPlayerHeaderBM = Armada.imageManager.LoadFile("@RB_AllyPlayerHeader");
                    neutralPlayerHeaderBM = Armada.imageManager.LoadFile("@RB_NeutralPlayerHeader");
                    shipBM = Armada.imageManager.LoadFile("@RB_Ship");
                    defenceBM = Armada.imageManager.LoadFile("@RB_Defences");
                    groundBM = Armada.imageManager.LoadFile("@RB_Ground");
                    picYouVsNeutralPlanetBM = Armada.imageManager.LoadFile("@RB You vs Neutral Planet");
                    picYouVsNeutralSpaceBM = Armada.imageManager.LoadFile("@RB You vs Neutral Space");
                    picNeutralVsYourPlanetBM = Armada.imageManager.LoadFile("@RB Neutral vs Your Planet");
                    picYouVsEnemyPlanetBM = Armada.imageManager.LoadFile("@RB You vs Enemy Planet");
                    picYouVsEnemySpaceBM = Armada.imageManager.LoadFile("@RB You vs Enemy Space");
                    picEnemyVsYourPlanetBM = Armada.imageManager.LoadFile("@RB Enemy vs Your Planet");
                }

                CreateSummaryInfo();
                CreateExpandedInfo();

                // At-war battles get action buttons; any other battle gets only the declare-war
                // button.
                if (this.pb.AtWar == true)
                {
                    CreateAtWarButtons();
                }
                else
                {
                    CreateNeutralButtons();
                }

                this.expandButton = descriptor.CreateExpanderButton("ExpanderButton");
                this.controls.Add(this.expandButton);

                // Needs expandedInfoStrings, which CreateExpandedInfo has already built.
                CalcExpandedHeight();

                this.mvSpaceControl = new MicroViewSpace(descr.Pos);
                this.controls.Add(this.mvSpaceControl);

            }

            /// <summary>
            /// Offers only declaring war. The button is disabled with an explaining tooltip in two
            /// cases: on LAN when the UI player is the second primary and the first primary has not
            /// sent orders yet, and when the UI player is the second primary with no ships. The
            /// ships check runs last, so its tooltip wins when both cases apply.
            /// </summary>
            private void CreateNeutralButtons()
            {
                declareWarButton = descriptor.CreateButton("DeclareWarButton");
                declareWarButton.ToolTipText = StringDB.LOC[248];
                controls.Add(declareWarButton);

                if (Game.MultiplayerType == Game.GameType.LAN &&
                    pb.Primaries[1] == Game.UIPlayer &&
                    !CampaignNetworkHandler.HasSendOrders(pb.Primaries[0]))
                {
                    declareWarButton.Enabled = false;
                    declareWarButton.ToolTipText = StringDB.LOC[1919];
                }
                if (summaryShips[1] == 0 && pb.Primaries[1] == Game.UIPlayer)
                {
                    declareWarButton.Enabled = false;
                    declareWarButton.ToolTipText = StringDB.LOC[1940];
                }
            }

            private void CreateAtWarButtons()
            {
                // With no ships, ground units or defences on side 1, the only choice is the
                // choose/show action button.
                if (!this.DefendersExist())
                {
                    this.CreateNoDefendersButtons();
                    return;
                }

                try
                {
                    // Manual fighting is blocked when both primaries are human in a non-hot-seat
                    // multiplayer game, and in every LAN game. The fight buttons are then created
                    // disabled with LOC[1918], while auto-resolve stays available.
                    bool multiHuman = false;
                    if (pb.Primaries[0].Human && pb.Primaries[1].Human &&
                        Game.MultiPlayer && Game.MultiplayerType != Game.GameType.HotSeat)
                    {
                        multiHuman = true;
                    }
                    else if (Game.MultiplayerType == Game.GameType.LAN)
                    {
                        multiHuman = true;
                    }

                    // The UI player here is the second primary, the side whose ships and colony
                    // DefendersExist checks.
                    if (pb.Primaries[1] == Game.UIPlayer)
                    {
                        // is an attack foreced on us?
                        // if so we only get one chocie
                        if (pb.Actions[0] == BattleAction.Attack)
                        {
                            fightButton = descriptor.CreateButton("FightButton");
                            fightButton.ToolTipText = StringDB.LOC[244];
                            if (multiHuman)
                            {
                                fightButton.ToolTipText = StringDB.LOC[1918];
                                fightButton.Enabled = false;
                            }
                            controls.Add(fightButton);

                            autoResolveButton = descriptor.CreateButton("AutoButton");
                            autoResolveButton.ToolTipText = StringDB.LOC[245];
                            controls.Add(autoResolveButton);				
                        }
                        else
                        {
                            // The space options appear only when side 1 has ships. Ignore is
                            // offered in this branch whether or not they appear.
                            if (this.summaryShips[1] != 0)
                            {
                                fightInSpaceButton = descriptor.CreateButton("FightInSpaceButton");
                                if (multiHuman)
                                {
                                    fightInSpaceButton.ToolTipText = StringDB.LOC[1918];
                                    fightInSpaceButton.Enabled = false;
                                }
                                else
                                {
                                    // Tooltips use tagged text, a bold heading followed by a
                                    // shared body line, wrapped at 60 by TaggedTextRenderer.
                                    string tt1 = "<B>" + StringDB.LOC[1941] + "</B>\n" +
                                        StringDB.LOC[1943];
                                    fightInSpaceButton.ToolTipText = TaggedTextRenderer.WrapString(tt1, 60);
                                }
                                controls.Add(fightInSpaceButton);

                                autoResolveInSpaceButton = descriptor.CreateButton("AutoInSpaceButton");
                                // On LAN, when the attacker chooses first but is still at Wait and
                                // has not sent orders, auto-resolve in space is disabled until the
                                // first primary has acted.
                                if (Game.MultiplayerType == Game.GameType.LAN && pb.AttackerChoosesFirst() &&
                                pb.Actions[0] == BattleAction.Wait && !CampaignNetworkHandler.HasSendOrders(pb.Primaries[0]))
                                {
                                    autoResolveInSpaceButton.Enabled = false;
                                    autoResolveInSpaceButton.ToolTipText = StringDB.LOC[1944];
                                }
                                else
                                {
                                    string tt2 = "<B>" + StringDB.LOC[1942] + "</B>\n" +
                                        StringDB.LOC[1943];
                                    autoResolveInSpaceButton.ToolTipText = TaggedTextRenderer.WrapString(tt2, 60);
                                }
                                controls.Add(autoResolveInSpaceButton);
                            }

                            ignoreButton = descriptor.CreateButton("IgnoreButton");
                            ignoreButton.ToolTipText = StringDB.LOC[1945];
                            controls.Add(ignoreButton);
                        }
                    }
                    else
                    {
                        // The UI player is not the second primary, so fight and auto-resolve are
                        // always created and blockade depends on side 1's action.
                        fightButton = descriptor.CreateButton("FightButton");
                        if (multiHuman)
                        {
                            fightButton.ToolTipText = StringDB.LOC[1918];
                            fightButton.Enabled = false;
                        }
                        else
                        {
                            fightButton.ToolTipText = StringDB.LOC[244];
                        }
                        controls.Add(fightButton);

                        autoResolveButton = descriptor.CreateButton("AutoButton");
                        // This mirrors the check above: on LAN, when the attacker does not choose
                        // first and side 1 is still at Wait without having sent orders,
                        // auto-resolve is disabled.
                        if (Game.MultiplayerType == Game.GameType.LAN && !pb.AttackerChoosesFirst() &&
                            pb.Actions[1] == BattleAction.Wait && !CampaignNetworkHandler.HasSendOrders(pb.Primaries[1]))
                        {
                            autoResolveButton.Enabled = false;
                            autoResolveButton.ToolTipText = StringDB.LOC[1944];
                        }
                        else
                        {
                            autoResolveButton.ToolTipText = StringDB.LOC[245];				
                        }
                        controls.Add(autoResolveButton);

                        // Blockade is withheld only when side 1 has already chosen Attack and the
                        // attacker does not choose first. For example, Actions[1] = Attack with
                        // AttackerChoosesFirst() false gives no blockade button.
                        if (pb.Actions[1] != BattleAction.Attack || pb.AttackerChoosesFirst())
                        {
                            blockadeButton = descriptor.CreateButton("BlockadeButton");
                            blockadeButton.ToolTipText = StringDB.LOC[1946];
                            controls.Add(blockadeButton);
                        }
                    }
                }
                catch (System.Exception)
                {
                }

            }

            /// <summary>
            /// The button name and tooltip depend on whether the UI player is the second primary.
            /// In both cases it is stored as chooseActionButton and leads to ResolveNoDefender.
            /// </summary>
            private void CreateNoDefendersButtons()
            {
                if (pb.Primaries[1] != Game.UIPlayer)
                {
                    chooseActionButton = descriptor.CreateButton("ChooseActionButton");
                    chooseActionButton.ToolTipText = StringDB.LOC[246];
                }
                else
                {
                    chooseActionButton = descriptor.CreateButton("ShowActionButton");
                    chooseActionButton.ToolTipText = StringDB.LOC[247];
                }
                controls.Add(chooseActionButton);
            }

            /// <summary>
            /// Side 1 counts as defended if it has any ships, or the colony has any ground units or
            /// defences.
            /// </summary>
            private bool DefendersExist()
            {
                if (this.pb.Ships[1].Count > 0)
                    return true;
                if (this.pb.Colony.GroundUnits.TotalCount > 0)
                    return true;
                if (this.pb.Colony.Defences.TotalCount > 0)
                    return true;
                return false;
            }

            public bool Highlighted
            {
                get { return this._highLighted; }
                set { this._highLighted = value; }
            }

            public bool Selected
            {
                get { return this._selected; }
                set { this._selected = value; }
            }

            /// <summary>
            /// A collapsed row uses the descriptor height. An expanded row uses the precomputed
            /// expandedHeight, so toggling changes the row height the list lays out.
            /// </summary>
            public int Height
            {
                get 
                { 
                    if (this.Expanded == false) 
                        return descriptor.Size.Height; 
                    return expandedHeight;
                }
            }

            public IEnumerable<Control> Controls
            {
                get { return controls; }
            }

            /// <summary>
            /// Descriptor points are relative to the row, so each is offset by the row rectangle's
            /// location. For example, FightButtonPos (10,5) in a row at (0,200) gives (10,205).
            /// Only buttons that exist are moved.
            /// </summary>
            public void PositionControls(Rectangle r)
            {
                Point offset = r.Location;
                Point p;

                if (this.pb.AtWar == true)
                {
                    if (this.fightButton != null)
                    {
                        p = descriptor.GetPoint("FightButtonPos");
                        p.Offset(offset);
                        this.fightButton.Location = p;
                    }
                    if (this.autoResolveButton != null)
                    {
                        p = descriptor.GetPoint("AutoButtonPos");
                        p.Offset(offset);
                        this.autoResolveButton.Location = p;
                    }
                    if (this.chooseActionButton != null)
                    {
                        p = descriptor.GetPoint("ChooseActionButtonPos");
                        p.Offset(offset);
                        this.chooseActionButton.Location = p;
                    }
                    if (this.fightInSpaceButton != null)
                    {
                        p = descriptor.GetPoint("FightInSpaceButtonPos");
                        p.Offset(offset);
                        this.fightInSpaceButton.Location = p;
                    }
                    if (this.autoResolveInSpaceButton != null)
                    {
                        p = descriptor.GetPoint("AutoInSpaceButtonPos");
                        p.Offset(offset);
                        this.autoResolveInSpaceButton.Location = p;
                    }
                    if (this.ignoreButton != null)
                    {
                        p = descriptor.GetPoint("IgnoreButtonPos");
                        p.Offset(offset);
                        this.ignoreButton.Location = p;
                    }
                    if (this.blockadeButton != null)
                    {
                        p = descriptor.GetPoint("BlockadeButtonPos");
                        p.Offset(offset);
                        this.blockadeButton.Location = p;
                    }
                }
                else
                {
                    // Neutral rows always have declareWarButton, so no null check is needed here.
                    p = descriptor.GetPoint("DeclareWarButtonPos");
                    p.Offset(offset);
                    this.declareWarButton.Location = p;
                }

                p = descriptor.GetPoint("ExpanderButtonPos");
                p.Offset(r.Location);
                this.expandButton.Location = p;



                Rectangle mvRect = descriptor.GetArea("LocationImageArea");
                mvRect.Offset(r.Location);
                this.mvSpaceControl.Bounds = mvRect;

                Point summaryOffset = descriptor.GetPoint("PanelPos");
                summaryOffset.Offset(r.Location);
                
                // The icon walk mirrors PaintExpandedForceSummaryLine: one header height per
                // player, then one line height per text line. Here it starts from IconPos, while
                // the text starts at the panel origin, so each icon keeps a fixed offset from its
                // line.
                int headerHeight = expandedPD.GetValue("HeaderHeight");
                int lineHeight = expandedPD.GetValue("LineHeight");
                p = expandedPD.GetPoint("IconPos");
                p.Offset(summaryOffset);

                int controlOffset = 0;
                int lineOffset = 0;

                // The UI player's side is laid out first. For example, with the UI player as
                // Primaries[1], i = 0 visits Sides[1].
                bool swap = (pb.Primaries[0] != Game.UIPlayer);

                for (int i = 0; i < 2; i++)
                {
                    int index = swap ? 1 - i : i;
                    foreach (Player player in pb.Sides[index])
                    {
                        p.Y += headerHeight;
                        int lineCount = expandedInfoStrings[lineOffset++].Count;

                        for (int j = 0; j < lineCount; ++j)
                        {
                            this.mvsList[controlOffset].Location = p;
                            // Icons are hidden in collapsed rows and shown only while the row is
                            // expanded.
                            this.mvsList[controlOffset].Visible = this.Expanded;

                            controlOffset++;
                            p.Y += lineHeight;
                        }
                    }
                }
            }

            /// <summary>
            /// For a highlighted or selected row, the highlight fill is drawn first and the
            /// descriptor background on top of it.
            /// </summary>
            public void Paint(Graphics g, Rectangle r)
            {
                if (this.Highlighted == true || this.Selected == true)
                {
                    // Draw the background
                    Rectangle highlightArea = r;
                    g.FillRectangle(
                        descriptor.GetColor("HighlightColor").brush,
                        highlightArea);
                    descriptor.DrawBackground(g, r);
                }
                else
                {
                    // Draw the background
                    descriptor.DrawBackground(g, r);
                }

                Bitmap picBM;
                Colony pbColony;

                // The picture depends on AtWar and on who controls the colony at Pos. The UI
                // player in control selects the "…Your Planet" bitmap, and the second primary in
                // control selects the "…Planet" bitmap. Any other controller, or no colony,
                // selects the space bitmap.
                if (this.pb.AtWar == true)
                {
                    pbColony = Colony.GetColonyAt(this.pb.Pos);
                    if (pbColony != null)
                    {
                        if (pbColony.ControllingPlayer == Game.UIPlayer)
                            picBM = picEnemyVsYourPlanetBM;
                        else if (pbColony.ControllingPlayer == this.pb.Primaries[1])
                            picBM = picYouVsEnemyPlanetBM;
                        else
                            picBM = picYouVsEnemySpaceBM;
                    }
                    else
                        picBM = picYouVsEnemySpaceBM;
                }
                else
                {
                    pbColony = Colony.GetColonyAt(this.pb.Pos);
                    if (pbColony != null)
                    {
                        if (pbColony.ControllingPlayer == Game.UIPlayer)
                            picBM = picNeutralVsYourPlanetBM;
                        else if (pbColony.ControllingPlayer == this.pb.Primaries[1])
                            picBM = picYouVsNeutralPlanetBM;
                        else
                            picBM = picYouVsNeutralSpaceBM;
                    }
                    else
                        picBM = picYouVsNeutralSpaceBM;
                }

                Rectangle r2 = descriptor.GetArea("PictureArea");
                r2.Offset(r.Location);

                g.DrawImage(picBM, r2);

                // Draw the system name
                string title = this.pb.Pos.LocationName;
                Point p = descriptor.GetPoint("NamePos");
                p.Offset(r.Location);
                CommonUI.TextStyle TS = descriptor.GetTextStyle("NameText");
                g.DrawString(title, TS.font, TS.brush, p);

                // Draw the players images
                Rectangle r3 = descriptor.GetArea("Head1Area");
                r3.Offset(r.Location);
                // The head images follow Primaries order (index 0 left, index 1 right) and do not
                // use the swap applied to the force lists.
                g.DrawImage(this.pb.Primaries[0].Race.Picture,r3);

                // Draw the players images
                Rectangle r4 = descriptor.GetArea("Head2Area");
                r4.Offset(r.Location);
                g.DrawImage(this.pb.Primaries[1].Race.Picture, r4);

                // Only one of the two force views is drawn, depending on Expanded.
                if (this.Expanded == true)
                {
                    PaintExpandedForceSummaryLine(g, r);
                }
                else
                {
                    PaintForceSummaryLine(g, r);
                }

            }

            private void PaintForceSummaryLine(Graphics g, Rectangle r)
            {
                Point summaryOffset = descriptor.GetPoint("PanelPos");
                summaryOffset.Offset(r.Location);

                Rectangle packRect = new Rectangle(summaryOffset, summaryPD.Size);
                summaryPD.DrawBackground( g, packRect);

                CommonUI.TextStyle stylePlain = summaryPD.GetTextStyle("SummaryText");
                CommonUI.TextStyle styleNumber = summaryPD.GetTextStyle("NumberText");

                Point[] numberOffset = new Point[3];
                Point[] bitmapOffset = new Point[3];

                numberOffset[0] = summaryPD.GetPoint("NumberPos1");
                numberOffset[1] = summaryPD.GetPoint("NumberPos2");
                numberOffset[2] = summaryPD.GetPoint("NumberPos3");

                bitmapOffset[0] = summaryPD.GetPoint("IconPos1");
                bitmapOffset[1] = summaryPD.GetPoint("IconPos2");
                bitmapOffset[2] = summaryPD.GetPoint("IconPos3");

                for (int i = 0; i < 2; i++)
                {

                    int index = (pb.Primaries[0] == Game.UIPlayer) ? i : 1-i; 
                    Bitmap headerBM;
                    
                    // The header bitmap is own for the UI player's line, otherwise enemy when at
                    // war and neutral when not.
                    if (pb.Primaries[index] == Game.UIPlayer)
                    {
                        headerBM = ownSummaryHeaderBM;
                    }
                    else if (pb.AtWar == true)
                    {
                        headerBM = enemySummaryHeaderBM;
                    }
                    else
                    {
                        headerBM = neutralSummaryHeaderBM;
                    }

                    Point p = summaryPD.GetPoint("SummaryGraphicPos");
                    p.Offset(summaryOffset);
                    g.DrawImageUnscaled(headerBM, p);

                    string race = (pb.Primaries[index] == Game.UIPlayer) ? StringDB.LOC[256] : StringDB.LOC[257];

                    p = summaryPD.GetPoint("TextPos");
                    p.Offset(summaryOffset);
                    g.DrawString(race, stylePlain.font, stylePlain.brush, p);

                    int controlIndex = 0;

                    // Ships
                    p = bitmapOffset[controlIndex];
                    p.Offset(summaryOffset);
                    g.DrawImageUnscaled(shipBM, p);

                    p = numberOffset[controlIndex];
                    p.Offset(summaryOffset);
                    g.DrawString(this.summaryShips[index].ToString(), styleNumber.font, styleNumber.brush, p);

                    controlIndex++;

                    // Defences
                    string text = this.summaryDefences[index].ToString();
                    // Counts for a side other than the UI player's get "?" unless perfectInfo. For
                    // example, 3 defences gives "3?". Ship counts never get the mark.
                    if (Game.UIPlayer != this.pb.Primaries[index] && this.perfectInfo == false)
                    {
                        text = text + "?";
                    }

                    p = bitmapOffset[controlIndex];
                    p.Offset(summaryOffset);
                    g.DrawImageUnscaled(defenceBM, p);

                    p = numberOffset[controlIndex];
                    p.Offset(summaryOffset);
                    g.DrawString(text, styleNumber.font, styleNumber.brush, p);
                    controlIndex++;

                    // Ground Units
                    text = this.summaryGround[index].ToString();
                    if (Game.UIPlayer != this.pb.Primaries[index] && this.perfectInfo == false)
                    {
                        text = text + "?";
                    }

                    p = bitmapOffset[controlIndex];
                    p.Offset(summaryOffset);
                    g.DrawImageUnscaled(groundBM, p);

                    p = numberOffset[controlIndex];
                    p.Offset(summaryOffset);
                    g.DrawString(text, styleNumber.font, styleNumber.brush, p);

                    controlIndex++;

                    // Moves the base point so the second side's line is drawn below the first.
                    summaryOffset.Offset(summaryPD.GetPoint("SecondLineOffset"));
                }			
            }

            /// <summary>
            /// Paints the expanded block at expandedPanelHeight tall. For each player in screen
            /// order it draws a header and then its text lines, moving down by HeaderHeight and
            /// then by LineHeight per line.
            /// </summary>
            private void PaintExpandedForceSummaryLine(Graphics g, Rectangle r)
            {
                Point offset = descriptor.GetPoint("PanelPos");
                offset.Offset(r.Location);
                Rectangle packRect = new Rectangle(offset, 
                    new Size(expandedPD.Size.Width, expandedPanelHeight));

                expandedPD.DrawBackground(g, packRect);

                CommonUI.TextStyle TS = expandedPD.GetTextStyle("LineText");

                int headerHeight = expandedPD.GetValue("HeaderHeight");
                int lineHeight = expandedPD.GetValue("LineHeight");
                Point textPos = expandedPD.GetPoint("TextPos");

                Point headerPos = offset;
                int lineCount = 0;

                bool swap = (pb.Primaries[0] != Game.UIPlayer);

                for (int i = 0; i < 2; i++)
                {
                    int index = swap ? 1 - i : i;
                    foreach (Player player in pb.Sides[index])
                    {
                        PaintPlayerHeader(player, g, headerPos);
                        headerPos.Y += headerHeight;
                        // lineCount walks expandedInfoStrings in the same order CreateExpandedInfo
                        // filled it.
                        List<string> infoStrings = expandedInfoStrings[lineCount++];
                        foreach (string info in infoStrings)
                        {
                            Point p = headerPos;
                            p.Offset(textPos);
                            g.DrawString(info, TS.font, TS.brush, p);
                            headerPos.Y += lineHeight;
                        }
                    }
                }
            }

            /// <summary>
            /// The parameter pb here is a Player, not the row's battle field. The header bitmap is
            /// own for the UI player, enemy when at war with it, ally when allied, and neutral
            /// otherwise. A null UIPlayer skips the diplomacy checks and falls through to neutral.
            /// </summary>
            private void PaintPlayerHeader(Player pb, Graphics g, Point p)
            {
                Bitmap headerBM;
                                
                if (pb == Game.UIPlayer)
                {
                    headerBM = ownPlayerHeaderBM;
                }
                else if (Game.UIPlayer != null && Game.Diplomacy.AtWar(pb, Game.UIPlayer))
                {
                    headerBM = enemyPlayerHeaderBM;
                }
                else if (Game.UIPlayer != null && Game.Diplomacy.Allied(pb, Game.UIPlayer))
                {
                    headerBM = allyPlayerHeaderBM;
                }
                else
                {
                    headerBM = neutralPlayerHeaderBM;
                }

                g.DrawImageUnscaled(headerBM, p);


                Point p2 = expandedPD.GetPoint("SymbolPos");
                p2.Offset(p);
                g.DrawImageUnscaled(pb.Symbols.SmallSymbol, p2);

                CommonUI.TextStyle TS = expandedPD.GetTextStyle("HeaderText");
                Point p3 = expandedPD.GetPoint("NamePos");
                p3.Offset(p);
                g.DrawString(pb.FullName, TS.font, TS.brush, p3);
            }

            /// <summary>
            /// Sums a header plus the lines for every player. For example, two players with 3 and 1
            /// lines, HeaderHeight 20 and LineHeight 14, give (20+42)+(20+14) = 96. The expanded
            /// row replaces the summary block, so the row height is the collapsed height + 96 −
            /// summary height. Each list entry is visited exactly once, so the sum does not depend
            /// on visit order.
            /// </summary>
            private void CalcExpandedHeight()
            {
                int extra = 0;

                int headerHeight = expandedPD.GetValue("HeaderHeight");
                int lineHeight = expandedPD.GetValue("LineHeight");
                int lineCount = 0;

                for (int i = 0; i < 2; i++)
                {
                    foreach(Player p in pb.Sides[i])
                    {
                        int count = expandedInfoStrings[lineCount].Count;
                        extra += lineHeight * count;
                        extra += headerHeight;

                        lineCount++;
                    }
                }
                this.expandedPanelHeight = extra;

                this.expandedHeight = descriptor.Size.Height + extra - summaryPD.Size.Height;
                this.expandedOffset = extra - summaryPD.Size.Height;
            }

            /// <summary>
            /// Number of ground units, defences and ships each side
            /// </summary>
            private void CreateSummaryInfo()
            {
                // Index 0 and 1 follow Sides and Primaries. Entries not set below stay 0.
                this.summaryGround = new int[2];
                this.summaryDefences = new int[2];
                this.summaryShips = new int[2];

                // Without a colony there is nothing hidden to observe, so the information is
                // treated as complete.
                if (pb.Colony != null)
                {
                    perfectInfo = Game.UIPlayer.HasDirectViewOf(pb.Colony);
                }
                else
                {
                    perfectInfo = true;
                }

                for (int i = 0; i < 2; i++)
                {
                    // Ship counts are always exact, whatever perfectInfo is.
                    this.summaryShips[i] = pb.Ships[i].Count;
                    if (pb.Colony != null)
                    {
                        Colony battleColony = Colony.GetColonyAt(pb.Pos);
                        // Defences are counted only for the side that includes the colony's
                        // controller. With perfectInfo the total is exact. Otherwise the total is
                        // the real orbital defences plus the non-orbital defences in the UI
                        // player's observation, if one exists.
                        if (pb.Sides[i].Contains(battleColony.ControllingPlayer))
                        {
                            if (perfectInfo == true)
                            {
                                this.summaryDefences[i] = battleColony.Defences.TotalCount;
                            }
                            else
                            {
                                foreach (DefenceType dt in battleColony.Defences)
                                {
                                    // we can always see orbital defences
                                    if (dt.Location == DefenceType.DeploymentLocation.Orbital)
                                    {
                                        this.summaryDefences[i] += battleColony.Defences.GetCount(dt);
                                    }
                                }

                                // if we have an observation use that for the planetary defences
                                ColonyObservation co = Game.UIPlayer.GetObservation(battleColony);
                                if (co != null)
                                {
                                    ProductionItemCollection<DefenceType> planetDefences = co.GetDefences();
                                    foreach (DefenceType pdt in planetDefences)
                                    {
                                        if (pdt.Location != DefenceType.DeploymentLocation.Orbital)
                                        {
                                            this.summaryDefences[i] += planetDefences.GetCount(pdt);
                                        }
                                    }
                                }
                            }
                        }

                        ColonyObservation o;
                        ProductionItemCollection<GroundUnitType> units;

                        // only tell us about our own troops
                        if (pb.Sides[i].Contains(battleColony.ControllingPlayer))
                        {
                            // Without perfectInfo and without an observation, the ground count for
                            // that side stays 0.
                            if (perfectInfo == true)
                            {
                                this.summaryGround[i] = battleColony.GroundUnits.TotalCount;
                            }
                            else
                            {
                                o = Game.UIPlayer.GetObservation(battleColony);
                                if (o != null)
                                {
                                    units = o.GetGroundUnits();
                                    this.summaryGround[i] = units.TotalCount;
                                }
                            }
                        }

                        // always show covert units
                        if (pb.Sides[i].Contains(Game.UIPlayer))
                        {
                            foreach (Ship s in pb.Ships[i])
                            {
                                if (s.Cargo != null)
                                {
                                    if (s.Cargo.GroundUnit != null)
                                    {
                                        this.summaryGround[i] += 1;
                                    }
                                }
                            }

                            // Just count covert agent units.
                            foreach (CovertAgent ca in battleColony.CovertAgents)
                            {
                                if (ca.Player == Game.UIPlayer && ca.Type == CovertAgent.AgentType.CovertUnit)
                                {
                                    this.summaryGround[i] += 1;
                                }
                            }                            
                        }
                    }
                }
            }

            /// <summary>
            /// Builds one text list per player in screen order, UI side first. Every line added
            /// also gets a hidden MicroViewShip appended to controls and mvsList in the same order.
            /// A ship line reads count, a space, then Name for 1 or Plural otherwise, plus
            /// "(cargo)" when present; for example, Number = 2 gives "2 " + Plural.
            /// </summary>
            private void CreateExpandedInfo()
            {
                // a list of all the inf required on each side
                expandedInfoStrings = new List<List<string>>();

                bool swap = (pb.Primaries[0] != Game.UIPlayer);

                for (int j = 0; j < 2; j++)
                {
                    int i = swap ? 1 - j : j;
                    foreach (Player p in this.pb.Sides[i])
                    {
                        List<string> current = new List<string>();
                        expandedInfoStrings.Add(current);

                        // add ships
                        List<ShipSummaryByType> shipTypes = pb.SummaryOfShipsForPlayer(p, Game.UIPlayer);
                        foreach (ShipSummaryByType st in shipTypes)
                        {
                            string sInfo = st.Number.ToString() + " ";
                            sInfo = sInfo + ((st.Number == 1) ? st.Type.Name : st.Type.Plural);
                            if (st.Cargo != null)
                            {
                                sInfo = sInfo + "(" + st.Cargo.ToString() + ")";
                            }

                            current.Add(sInfo);

                            MicroViewShip mvs = new MicroViewShip(st.Type);
                            this.controls.Add(mvs);
                            mvs.Hide();
                            mvsList.Add(mvs);
                        }

                        // ground units
                        ProductionItemCollection<GroundUnitType> allGroundUnits = 
                            new ProductionItemCollection<GroundUnitType>();
                        // Defence and ground lines are produced only for a battle with a colony;
                        // in space only ship lines appear.
                        if (pb.Colony != null)
                        {
                            if (pb.Colony.ControllingPlayer == p)
                            {
                                foreach (DefenceType dt in pb.Colony.Defences)
                                {
                                    // The controller's defences are listed when perfectInfo holds,
                                    // or when they are orbital.
                                    if (perfectInfo == true || dt.Location == DefenceType.DeploymentLocation.Orbital)
                                    {
                                        int number = pb.Colony.Defences.GetCount(dt);
                                        string dInfo = number.ToString() + " ";
                                        dInfo = dInfo + ((number == 1) ? dt.Name : dt.Plural);
                                        current.Add(dInfo);

                                        MicroViewShip mvs = new MicroViewShip(dt);
                                        this.controls.Add(mvs);
                                        mvs.Hide();
                                        mvsList.Add(mvs);
                                    }
                                }

                                ColonyObservation co = Game.UIPlayer.GetObservation(pb.Colony);
                                // Non-orbital defences seen only through the observation get "?"
                                // after the count. For example, 4 of a type gives "4? " + Plural.
                                if (co != null && perfectInfo == false)
                                {
                                    ProductionItemCollection<DefenceType> planetDefences = co.GetDefences();
                                    foreach (DefenceType pdt in planetDefences)
                                    {
                                        if (pdt.Location != DefenceType.DeploymentLocation.Orbital)
                                        {
                                            int number = planetDefences.GetCount(pdt);
                                            string dInfo = number.ToString() + "? ";
                                            dInfo = dInfo + ((number == 1) ? pdt.Name : pdt.Plural);
                                            current.Add(dInfo);

                                            MicroViewShip mvs = new MicroViewShip(pdt);
                                            this.controls.Add(mvs);
                                            mvs.Hide();
                                            mvsList.Add(mvs);
                                        }
                                    }
                                }

                                ProductionItemCollection<GroundUnitType> colonyGroundUnits = null;

                                // Ground units come from the colony itself when perfectInfo holds,
                                // otherwise from the observation. With neither there are no ground
                                // lines.
                                if (perfectInfo == true)
                                {
                                    colonyGroundUnits = pb.Colony.GroundUnits;
                                }
                                else if (co != null)
                                {
                                    colonyGroundUnits = co.GetGroundUnits();
                                }
                                if (colonyGroundUnits != null)
                                {
                                    foreach (GroundUnitType gt in colonyGroundUnits)
                                    {
                                        allGroundUnits.Add(gt, colonyGroundUnits.GetCount(gt));
                                    }
                                }
                            }
                            else if (Game.UIPlayer == this.pb.Primaries[0])
                            {
                                // just count our covert agent unists
                                foreach(CovertAgent ca in pb.Colony.CovertAgents)
                                {
                                    if (ca.Type == CovertAgent.AgentType.CovertUnit && 
                                        ca.Player == Game.UIPlayer)
                                    {
                                        allGroundUnits.Add(ca.UnitType, 1);
                                    }
                                }
                            }

                            foreach (GroundUnitType gt in allGroundUnits)
                            {
                                int number = allGroundUnits.GetCount(gt);
                                string dInfo = number.ToString();
                                // The "?" after a ground count is left out when j is 0 (the first
                                // side on screen), when Sides[j] contains the UI player, or when
                                // perfectInfo holds.
                                if (j == 0 || pb.Sides[j].Contains(Game.UIPlayer) || perfectInfo == true)
                                {
                                    dInfo = dInfo + " ";
                                }
                                else
                                {
                                    dInfo = dInfo + "? ";
                                }
                                dInfo = dInfo + ((number == 1) ? gt.Name : gt.Plural);
                                current.Add(dInfo);

                                MicroViewShip mvs = new MicroViewShip(gt);
                                this.controls.Add(mvs);
                                mvs.Hide();
                                mvsList.Add(mvs);
                            }
                        }
                    }
                }
            }


            /// <summary>
            /// Changes only on an actual toggle, and keeps the expander button's own state in step.
            /// Height, PositionControls and Paint all read this value.
            /// </summary>
            public bool Expanded
            {
                get { return this._expanded; }
                set 
                {
                    if (value != this._expanded)
                    {
                        this._expanded = value;
                        this.expandButton.Expanded = value;
                    }
                }
            }

        }

	}

}

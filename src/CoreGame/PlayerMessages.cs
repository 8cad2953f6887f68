/*
 * Defines the serializable entries shown in the player's message list, each a PlayerMessageBase
 * subtype for negotiations, new technology, construction, fleet arrivals, location events,
 * battles, espionage and news. Each type sets its icon and text in its constructor, draws a list
 * row in PaintListView on top of the base row, and acts in Open, mostly by setting Viewed and
 * showing a dialog or switching the main panel. Fields marked NonSerialized (view controls and
 * bitmaps) are rebuilt in LoadGraphics, so LoadGraphics has to run before PaintListView or
 * PositionControls touch them, including after a saved game is loaded.
 */
using System.Collections.Generic;
using System;
using System.Drawing;
using System.Windows.Forms;

using Armada2526.Campaign;
using Armada2526.CampaignUI;
using Armada2526.CoreTypes;
using Armada2526.SharedUI;
using static Armada2526.SharedUI.CommonUI;
using Cydato;
using Cydato.Forms;

namespace Armada2526.CoreGame
{
    /// <summary>
    /// Entry for a diplomatic proposal or for the reply to one. Which constructor ran decides
    /// whether the player must act before the entry stops blocking.
    /// </summary>
    [System.Serializable()]
    class PMNegotiation : PlayerMessageBase
    {
        public Armada2526.Diplomacy.Negotiation negotiation;
        private Armada2526.Diplomacy.Response response;
        /// <summary>
        /// Set by Open once the negotiation has an outcome, and IsExpired returns it directly.
        /// </summary>
        bool decided = false;
        /// <summary>
        /// Set to true only by the proposal constructor. The reply constructor leaves it false, so
        /// a reply blocks only until it has been viewed.
        /// </summary>
        private bool mustDecide;

        public PMNegotiation(Armada2526.Diplomacy.Negotiation neg)
        {
            this.negotiation = neg;
            SetIcon("@MsgNegotiation");
            mustDecide = true;
        }

        public PMNegotiation(Armada2526.Diplomacy.Response r, Armada2526.Diplomacy.Negotiation neg)
        {
            response = r;
            negotiation = neg;
            SetIcon("@MsgNegotiation");
        }

        public override void Open()
        {
            Viewed = true;
            // With a stored reply, showing it is enough to count the entry as decided.
            if (response != null)
            {
                Game.MainGamePanel.OpenNegotiation(negotiation, response);
                this.decided = true;
            }
            else
            {
                Game.MainGamePanel.OpenNegotiation(negotiation);
                // Without a reply, decided is set only if NegotiationDialog.LastResponse is
                // non-null after OpenNegotiation returns. When it is null, the proposal stays
                // undecided and keeps blocking.
                bool myDecision = (Armada2526.Diplomacy.UI.NegotiationDialog.LastResponse != null);
                if (myDecision)
                    this.decided = true;
            }

        }

        public override bool IsBlocking
        {
            get
            {
                // For example, a viewed but unanswered proposal gives (true && true) || false =
                // true, so it still blocks. A viewed reply gives (true && false) || false = false.
                return (!decided && mustDecide) || !Viewed;
            }
        }

        public override bool IsExpired
        {
            get
            {
                return decided;
            }
        }

        protected override void PaintListView(Graphics g, Rectangle r)
        {
            base.PaintListView(g, r);

            string message;
            if (response == null)
            {
                message = string.Format(StringDB.LOC[1110], negotiation.Proposer.ShortName);
            }
            else
            {
                // The other party is whichever side of the negotiation is not the UI player. If
                // the UI player is neither side, this picks the proposer.
                Player otherPlayer = (Game.UIPlayer == negotiation.Proposer) ? negotiation.Listener : negotiation.Proposer;
                // Any answer other than Accept uses the second text.
                if (response.Answer == Armada2526.Diplomacy.Response.ResponseType.Accept)
                {
                    message = string.Format(StringDB.LOC[1111], otherPlayer.ShortName);
                }
                else
                {
                    message = string.Format(StringDB.LOC[1112], otherPlayer.ShortName);
                }
            }

            PaintListViewTitle(g, r, StringDB.LOC[1113]);
            PaintListViewBody(g, r, message);
        }
    }

    /// <summary>
    /// Entry announcing a new technology. Open shows a ship viewer for military items and a modal
    /// description dialog for everything else.
    /// </summary>
    [System.Serializable()]
    class NewTechNotification : PlayerMessageBase
    {
        private Armada2526.CoreTypes.TechnologyItem item;

        public NewTechNotification(TechnologyItem ti)
            :base("MsgNewTech")
        {
            item = ti;
            SetIcon("@MsgTechnology");
        }

        public override void Open()
        {
            Armada2526.Sound.Sound2D.PlayUI("DefaultOpenPanel");
            // A non-null MilitaryItem goes to the ship viewer with the UI player's capabilities
            // instead of the dialog.
            if (item.MilitaryItem != null)
            {
                // View the new ship
                SharedUI.ShipViewerPanel.Show(item.MilitaryItem, Game.UIPlayer.Capabilities);
            }
            else
            {
                NewTechDialog dlg = new NewTechDialog(this.item);

                // ShowDialog is modal, so Dispose runs only after the player closes the dialog.
                // Viewed is set after either branch returns.
                dlg.ShowDialog();
                dlg.Dispose();
            }
            this.Viewed = true;
        }

        protected override void PaintListView(Graphics g, Rectangle r)
        {
            base.PaintListView(g, r);

            PaintListViewTitle(g, r, StringDB.LOC[1114]);
            string message = item.Name;
            PaintListViewBody(g, r, message);
        }
    }

    /// <summary>
    /// Entry for an item a colony finished producing. Its row shows the item, the colony, a
    /// queue-state icon and a count of matching queues that still hold entries, and Open jumps to
    /// the colony's campaign tab.
    /// </summary>
    [System.Serializable()]
    class PMConstruction : PlayerMessageBase
    {
        /// <summary>
        /// Not saved with the game; recreated by LoadGraphics.
        /// </summary>
        [NonSerialized()]
        private MicroViewSpace starMV;
        [NonSerialized()]
        private Bitmap prodIcon1, prodIcon2, shipProdIcon1, shipProdIcon2;

        public PMConstruction(Colony c, ProductionItem item)
            :base("MsgItemProduced")
        {
            this.Colony = c;
            this.Item = item;
            Icon = item.ProductionIcon;
            Pos = c.Pos;
        }

        public Colony Colony { get; private set; }
        public ProductionItem Item { get; private set; }

        public override void Open()
        {
            Viewed = true;
            // The constructor set Pos from the colony, so Pos.Value is present here.
            Game.MainGamePanel.OpenCampaignTab(Pos.Value, false);
        }

        protected override void PaintListView(Graphics g, System.Drawing.Rectangle r)
        {
            // Checked only while the row is not yet marked, so it switches to the viewed style
            // once the colony appears in this turn's viewed set.
            if (!PaintAsViewed)
            {
                PaintAsViewed = Game.MainGamePanel.ColoniesViewedThisTurn.Contains(Colony);
            }
            
            base.PaintListView(g, r);

            TextStyle ts = descriptor.GetTextStyle("ItemNameText");
            RectangleF rect = GetListViewArea("TitleTextArea", r);
            g.DrawString(Item.Name, ts.font, ts.brush, rect, PlayerMessageBase.leftTopFormat);

            ts = descriptor.GetTextStyle("ColonyNameText");
            Point centre = descriptor.GetPoint("ColonyNamePos");
            centre.Offset(r.Location);
            g.DrawString(Colony.Name, ts.font, ts.brush, centre);

            // Ship items are compared against queues that can produce ships, and every other
            // category against queues that cannot.
            bool isShipConstruction = (Item.Category == ProductionItem.ProductionCategory.Ship) ? true : false;
            int idleCount = 0;
            int busy = 0;
            // idleCount counts matching queues holding at least one entry, and busy counts
            // matching queues with none. For example, two non-ship queues with entries and one
            // empty gives idleCount 2 and busy 1.
            foreach (var q in Colony.ProductionQueueList)
            {
                bool shipQ = q.CanProduce(ProductionItem.ProductionCategory.Ship);
                if (isShipConstruction == shipQ)
                {
                    if (q.Count > 0)
                        idleCount++;
                    else
                        busy++;
                }
            }
            Rectangle prodIconArea = descriptor.GetArea("ProductionIconArea");
            prodIconArea.Offset(r.Location);

            Bitmap prodIcon;
            // With no empty matching queue, including when there are no matching queues at all,
            // frame 0 is drawn. With some empty and some non-empty queues, frame 1 is drawn. When
            // every matching queue is empty, frame 0 is drawn in greyscale. With idleCount 2 and
            // busy 1, the second branch draws frame 1.
            if (busy == 0)
            {
                prodIcon = isShipConstruction ? shipProdIcon1 : prodIcon1;
                g.DrawImage(prodIcon, prodIconArea);
            }
            else if (idleCount > 0)
            {
                prodIcon = isShipConstruction ? shipProdIcon2 : prodIcon2;
                g.DrawImage(prodIcon, prodIconArea);
            }
            else
            {
                prodIcon = isShipConstruction ? shipProdIcon1 : prodIcon1;
                UIHelper.DrawImageGreyscale(g, prodIcon, prodIconArea.Location, prodIconArea.Size);
            }

            // When the colony has no room for another facility, an orange-red outline is drawn
            // around the icon.
            if (!Colony.SpaceToAddFacility(true))
            {
                Rectangle rr = prodIconArea;
                // Inflate(2, 1) grows the box by 2 pixels on each side horizontally and 1
                // vertically, then Offset(-1, -1) shifts it. For example, an area at (10,10) sized
                // 20x20 becomes (7,8) sized 24x22.
                rr.Inflate(2, 1);
                rr.Offset(-1, -1);
                g.DrawRectangle(Pens.OrangeRed, rr);
            }
            
            // The number is drawn only when at least one matching queue still holds entries.
            if (idleCount > 0)
            {
                ts = descriptor.GetTextStyle("ProductionText");
                centre = descriptor.GetPoint("ProductionTextPos");
                centre.Offset(r.Location);
                g.DrawString(idleCount.ToString(), ts.font, ts.brush, centre);
            }
        }

        public override void LoadGraphics()
        {
            base.LoadGraphics();
            // A new control list is made on each call, so the colony micro view is the only
            // control this entry positions.
            controls = new List<Control>();
            starMV = new MicroViewSpace(Colony.Pos);
            controls.Add(starMV);

            // Frame 0 and frame 1 of the general and ship production icons, used by the three-way
            // icon choice in PaintListView.
            prodIcon1 = Armada.imageManager.LoadFile("@LVQProductionIcon_Frame0");
            prodIcon2 = Armada.imageManager.LoadFile("@LVQProductionIcon_Frame1");
            shipProdIcon1 = Armada.imageManager.LoadFile("@LVQShipProductionIcon_Frame0");
            shipProdIcon2 = Armada.imageManager.LoadFile("@LVQShipProductionIcon_Frame1");
        }

        protected override void PositionControls(System.Drawing.Rectangle r)
        {
            // Needs starMV from LoadGraphics. The descriptor area is relative to the row and is
            // shifted to the row's origin.
            Rectangle starRect = descriptor.GetArea("ColonyIconArea");
            starRect.Offset(r.Location);
            starMV.Bounds = starRect;
        }
    }

    /// <summary>
    /// Shared base for fleet-arrival style entries. It stores the ships and the square, adds a
    /// micro view of the square, and opens the campaign tab there with true as the second argument,
    /// where PMConstruction passes false.
    /// </summary>
    [System.Serializable()]
    abstract class PMFleetArrivedBase : PlayerMessageBase
    {
        protected List<Ship> ships;
        [NonSerialized()]
        private MicroViewSpace starMV;

        public PMFleetArrivedBase(List<Ship> shipList, SPos pos)
            : base("MsgFleetArrived")
        {
            ships = shipList;
            Pos = pos;
        }

        public override void Open()
        {
            Viewed = true;
            Game.MainGamePanel.OpenCampaignTab(Pos.Value, true);
        }

        public override void LoadGraphics()
        {
            base.LoadGraphics();
            controls = new List<Control>();
            starMV = new MicroViewSpace(Pos.Value);
            controls.Add(starMV);

            // The tooltip becomes the fleet breakdown, then two <HS> tags, then the tooltip text
            // already present wrapped in <I> tags.
            string tip = Fleet.GetBreakdownString(true, ships) + "<HS><HS><I>" + ((IAutoToolTip)this).ToolTipText + "</I>";
            ((IAutoToolTip)this).ToolTipText = tip;
        }

        protected override void PositionControls(Rectangle r)
        {
            Rectangle starRect = descriptor.GetArea("LocationIconArea");
            starRect.Offset(r.Location);
            starMV.Bounds = starRect;
            // A transparent background lets the row show through around the star view.
            starMV.BackColor = Color.Transparent;
        }

        protected string LocationName()
        {
            // The name is the one the UI player has for this location.
            return Game.UIPlayer.NameForLocation(Pos.Value);
        }
    }

    [System.Serializable()]
    class PMFleetArrived : PMFleetArrivedBase
    {
        private string shipMes;

        public PMFleetArrived(List<Ship> shipList, SPos pos)
            : base(shipList, pos)
        {
            SetIcon("@MsgFleetArrived");
            // The fleet description is built once here and stored as a string, so later changes to
            // the ships do not alter the title.
            shipMes = Armada2526.Campaign.Fleet.GetFleetDescription(ships) + StringDB.LOC[1118];
        }

        protected override void PaintListView(Graphics g, Rectangle r)
        {
            if (!PaintAsViewed)
            {
                // Marked as viewed once this square appears among the fleets viewed this turn.
                PaintAsViewed = Game.MainGamePanel.FleetsViewedThisTurn.Contains(Pos.Value);
            }

            base.PaintListView(g, r);

            PaintListViewTitle(g, r, shipMes);
            string message = LocationName();
            PaintListViewBody(g, r, message);
        }
    }

    [Serializable()]
    class PMArkshipArrived : PMFleetArrivedBase
    {        
        public PMArkshipArrived(List<Ship> shipList, SPos pos)
            : base(shipList, pos)
        {
            SetIcon("@MsgArkShipArrived");
        }

        protected override void PaintListView(Graphics g, Rectangle r)
        {
            if (!PaintAsViewed)
            {
                // An ark ship row counts as viewed once a colony exists on its square, whether or
                // not the entry was opened.
                PaintAsViewed = (Colony.GetColonyAt(Pos.Value) != null);
            }
            base.PaintListView(g, r);

            string shipMessage = StringDB.LOC[1119];
            PaintListViewTitle(g, r, shipMessage);
            string message = LocationName();
            PaintListViewBody(g, r, message);
        }
    }
    
    [Serializable()]
    class PMShuttleOver : PMFleetArrivedBase
    {
        private string shipMes;

        public PMShuttleOver(List<Ship> shipList, SPos pos, bool cancelled)
            : base(shipList, pos)
        {
            // A cancelled shuttle uses the news icon and the cancellation text. Otherwise it uses
            // the fleet-arrival icon and its own text.
            if (cancelled)
            {
                SetIcon("@MsgNews");
                shipMes = StringDB.LOC[1121];
            }
            else
            {
                SetIcon("@MsgFleetArrived");
                shipMes = StringDB.LOC[1122];
            }
        }

        protected override void PaintListView(Graphics g, Rectangle r)
        {
            if (!PaintAsViewed)
            {
                PaintAsViewed = Game.MainGamePanel.FleetsViewedThisTurn.Contains(Pos.Value);
            }
            base.PaintListView(g, r);

            PaintListViewTitle(g, r, shipMes);
            string message = LocationName();
            PaintListViewBody(g, r, message);
        }
    }

    /// <summary>
    /// Entry tied to a map square, with a title and a text. Its list row and its modal dialog both
    /// name the location as a colony, else a star, else formatted coordinates.
    /// </summary>
    [System.Serializable()]
    class PMLocationEvent : PlayerMessageBase
    {
        /// <summary>
        /// Modal dialog that adds a micro view of the square at the descriptor's icon point and
        /// prints the location name in its location area.
        /// </summary>
        class LocationEventDialog : NotificationDialogBase
        {
            private SPos pos;

            public LocationEventDialog(SPos loc, string title, string message)
                : base("LocationNotificationDialog")
            {
                this.Title = title;
                this.Message = message;
                MicroViewSpace mv = new MicroViewSpace(loc);
                mv.Location = Descriptor.GetPoint("IconPos");
                this.Controls.Add(mv);

                pos = loc;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);

                TextStyle ts = Descriptor.GetTextStyle("LocationText");
                Rectangle r = Descriptor.GetArea("LocationArea");
                string locMes;
                // A colony name takes precedence over a star name. A square with neither shows its
                // X and Y through the localized format.
                Colony col = Colony.GetColonyAt(pos);
                if (col != null)
                {
                    locMes = col.Name;
                }
                else
                {
                    Star st = Game.sMap.GetStarAt(pos);
                    if (st != null)
                        locMes = st.name;
                    else
                        locMes = string.Format(StringDB.LOC[1123], pos.X, pos.Y);
                }
                e.Graphics.DrawString(locMes, ts.font, ts.brush, r, DescriptorDialog.centredFormat);
            }

        }

        /// <summary>
        /// Body text shown only in the dialog. The list row shows the title and location instead.
        /// </summary>
        protected string text;
        protected string title;
        /// <summary>
        /// Since sometimes the dialog title isn't the same as the message title.
        /// Just use this even if they ARE the same just in case.
        /// </summary>
        protected string dialogTitle;

        [NonSerialized()]
        private MicroViewSpace mv;

        public PMLocationEvent(string title, string message, SPos pos)
            : base("MsgLocationEvent")
        {
            this.text = message;
            this.Pos = pos;
            this.title = title;
            // Subclasses that need a different dialog heading overwrite this after the base
            // constructor runs.
            dialogTitle = title; // default

            SetIcon("@MsgColonyAttacked");
        }

        public override void LoadGraphics()
        {
            base.LoadGraphics();
            controls = new List<Control>();
            mv = new MicroViewSpace(Pos.Value);
            controls.Add(mv);
        }

        public override void Open()
        {
            Viewed = true;
            // Opened with dialogTitle rather than title, so the row heading and the dialog heading
            // can differ.
            LocationEventDialog ld = new LocationEventDialog(Pos.Value, dialogTitle, text);
            ld.ShowDialog();
            ld.Close();
        }

        protected override void PaintListView(Graphics g, Rectangle r)
        {
            base.PaintListView(g, r);
            PaintListViewTitle(g, r, title);

            string locMes;
            Colony col = Colony.GetColonyAt(Pos.Value);
            if (col != null)
            {
                locMes = col.Name;
            }
            else
            {
                Star st = Game.sMap.GetStarAt(Pos.Value);
                if (st != null)
                    locMes = st.name;
                else
                    locMes = string.Format(StringDB.LOC[1123],Pos.Value.X, Pos.Value.Y);
            }

            TextStyle ts = descriptor.GetTextStyle("LocationNameText");
            Point centre = descriptor.GetPoint("LocationNamePos");
            centre.Offset(r.Location);
            g.DrawString(locMes, ts.font, ts.brush, centre);
        }

        protected override void PositionControls(Rectangle r)
        {
            // Needs mv from LoadGraphics.
            Rectangle mvRect = descriptor.GetArea("LocationIconArea");
            mvRect.Offset(r.Location);
            mv.Bounds = mvRect;
        }
    }

    [Serializable()]
    class PMColonyDiscovered : PMLocationEvent
    {
        public PMColonyDiscovered(Colony c)
            :base(StringDB.LOC[2031], StringDB.LOC[2032], c.Pos)
        {
            // The row keeps the title passed to the base, while the dialog gets this separate
            // heading.
            dialogTitle = StringDB.LOC[1766];
            SetIcon("@MsgNews");
        }
    }

    [System.Serializable()]
    class PMFleetDestroyedInWormhole : PMLocationEvent
    {
        /// <summary>
        /// Fleet description kept for the tooltip, which LoadGraphics applies after the base has
        /// set its own.
        /// </summary>
        string tt;

        public PMFleetDestroyedInWormhole(Fleet f, SPos pos)
            :base(StringDB.LOC[1124], "", pos)
        {
            // The base received an empty message, so the text is replaced here with the ship count
            // followed by a localized suffix. For example, 3 ships give "3" plus that suffix.
            text = f.NumShips.ToString() + StringDB.LOC[1125];
            tt = Fleet.GetFleetDescription(f.GetShips());
            SetIcon("@MsgUseWormholes");
            dialogTitle = StringDB.LOC[1126];
        }

        public override void LoadGraphics()
        {
            // Runs first so that the tooltip assignment after it replaces whatever the base set.
            base.LoadGraphics();
            ((IAutoToolTip)this).ToolTipText = tt;
        }
    }

    /// <summary>
    /// Entry summarising an infection report's counts. The row is its only view, since Open does
    /// nothing.
    /// </summary>
    [System.Serializable()]
    class PMInfectionReport : PlayerMessageBase
    {
        private InfectionReport report;
        
        public PMInfectionReport(InfectionReport ir)
        {
            report = ir;
            SetIcon("@MsgInfectionReport");
            ((IAutoToolTip)this).ToolTipText = "";
        }

        public override void LoadGraphics()
        {
            // The tooltip is blanked both at construction and after base.LoadGraphics, so any
            // tooltip text the base assigns is replaced with an empty string.
            base.LoadGraphics();
            ((IAutoToolTip)this).ToolTipText = "";
        }

        public override void Open()
        {
        }

        protected override void PaintListView(Graphics g, Rectangle r)
        {
            base.PaintListView(g, r);
            PaintListViewTitle(g, r, StringDB.LOC[1128]);
            string message = string.Format(StringDB.LOC[1129],
                                    report.population,
                                    report.facilities,
                                    report.defences,
                                    report.groundUnits);
            // The converted count is appended only when it is positive. Zero leaves the text as
            // formatted.
            if (report.converted > 0)
                message += string.Format(StringDB.LOC[1732], report.converted);
            PaintListViewBody(g, r, message);
        }
    }

    [System.Serializable()]
    class PMPublicOrderEvent : PMLocationEvent
    {

        public PMPublicOrderEvent(string title, string message, Colony col)
            : base(title, message,col.Pos)
        {
            // Reuses the location event layout at the colony's square, with only the icon changed.
            SetIcon("@MsgPublicOrder");
        }

    }

    /// <summary>
    /// Entry naming an eliminated player. Open shows the elimination dialog for that player with
    /// false as its second argument.
    /// </summary>
    [System.Serializable()]

    class PMPlayerEliminated : PlayerMessageBase
    {
        Player player;

        public PMPlayerEliminated(Player p)
        {
            player = p;
            SetIcon("@MsgEliminated");
        }

        protected override void PaintListView(Graphics g, Rectangle r)
        {
            base.PaintListView(g, r);
            PaintListViewTitle(g, r, StringDB.LOC[1130]);
            PaintListViewBody(g, r, player.ShortName);
        }

        public override void Open()
        {
            Viewed = true;
            PlayerEliminatedDialog ed = new PlayerEliminatedDialog(player, false);
            ed.ShowDialog();
            ed.Close();
        }
    }

    [System.Serializable()]
    class PMGeneralNews : PlayerMessageBase
    {
        string message, title,longMessage;

        public PMGeneralNews(string t, string m)
        {
            this.message = m;
            // The two-argument form copies the short text into longMessage, so the dialog and the
            // row show the same text.
            this.longMessage = message;
            this.title = t;
            SetIcon("@MsgNews");
        }

        public PMGeneralNews(string t, string m, string lm)
        {
            this.message = m;
            this.longMessage = lm;
            // A null long text also falls back to the short one.
            if (lm == null)
                longMessage = m;
            this.title = t;
            SetIcon("@MsgNews");
        }

        public override void Open()
        {
            // The dialog gets a fixed localized heading rather than title, so title appears only
            // on the row.
            NotificationDialog.Show(StringDB.LOC[1131], longMessage);
        }

        protected override void PaintListView(Graphics g, Rectangle r)
        {
            base.PaintListView(g, r);
            PaintListViewTitle(g, r, title);
            PaintListViewBody(g, r, message);
        }
    }


    /// <summary>
    /// Entry for a system feature found on a square. The base receives the feature name as title
    /// and an empty message, the icon comes from the feature, and Open shows a discovery dialog
    /// with the feature's description and picture.
    /// </summary>
    [System.Serializable()]
    class PMFeatureDiscovered : PMLocationEvent
    {
        /// <summary>
        /// Works like LocationEventDialog, but it names the location through the UI player's
        /// NameForLocation and also draws an item title and, when given, an item icon.
        /// </summary>
        class DiscoveryEventDialog : NotificationDialogBase
        {
            private SPos pos;
            private Bitmap itemIcon;
            private string itemTitle;

            public DiscoveryEventDialog(SPos loc, string title, string message, Bitmap bm, string it)
                : base("DiscoveryNotificationDialog")
            {
                this.Title = title;
                this.Message = message;
                MicroViewSpace mv = new MicroViewSpace(loc);
                mv.Location = Descriptor.GetPoint("IconPos");
                this.Controls.Add(mv);

                pos = loc;
                itemIcon = bm;
                itemTitle = it;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);

                TextStyle ts = Descriptor.GetTextStyle("LocationText");
                Rectangle r = Descriptor.GetArea("LocationArea");
                string locMes;
                locMes = Game.UIPlayer.NameForLocation(pos);
                e.Graphics.DrawString(locMes, ts.font, ts.brush, r, DescriptorDialog.centredFormat);
                ts = Descriptor.GetTextStyle("ItemTitleText");
                r = Descriptor.GetArea("ItemTitleArea");
                e.Graphics.DrawString(itemTitle, ts.font, ts.brush, r, DescriptorDialog.centredFormat);
                // The icon is optional; a null bitmap just skips drawing it.
                if (itemIcon != null)
                {
                    Point p = Descriptor.GetPoint("ItemIconPos");
                    e.Graphics.DrawImage(itemIcon, p);
                }
            }
        }

        SystemFeature feature;

        public PMFeatureDiscovered(SPos sq, SystemFeature sf)
            :base(sf.Name, "", sq)
        {
            this.feature = sf;

            SetIcon(feature.IconName);
        }

        public override void Open()
        {
            Viewed = true;

            DiscoveryEventDialog ld = new DiscoveryEventDialog(Pos.Value, StringDB.LOC[1766], feature.Description, feature.Icon, feature.Name);
            ld.ShowDialog();
            ld.Close();
        }

        protected override void PaintListView(Graphics g, Rectangle r)
        {
            // Only the base row is drawn, so the title and location name that PMLocationEvent
            // draws are not painted for this entry.
            base.PaintListView(g, r);
        }
    }

    [System.Serializable()]
    class PMBattleSummary : PMLocationEvent
    {
        private BattleAftermath battle;
        private Player viewer;

        /// <summary>
        /// Title and icon follow the winner: null means a draw, the viewing player means a win, and
        /// any other player means a loss. The base gets empty strings, so the row shows this title
        /// and the location.
        /// </summary>
        public PMBattleSummary(Player p, BattleAftermath ba)
            :base("", "", ba.Pos)
        {
            battle = ba;
            viewer = p;
            if (ba.Winner == null)
            {
                title = StringDB.LOC[1884];
                SetIcon("@MsgBattleDraw");
            }
            else if (ba.Winner == p)
            {
                title = StringDB.LOC[1885];
                SetIcon("@MsgBattleWin");
            }
            else
            {
                title = StringDB.LOC[1886];
                SetIcon("@MsgBattleLose");
            }
        }

        public override void Open()
        {
            // Opening shows the battle results instead of the location dialog.
            Viewed = true;
            
            // Show Battle results
            Battle.UI.BattleResultsSimpleDiaog brd = new Battle.UI.BattleResultsSimpleDiaog(battle.Results);
            // After the modal results dialog closes, colony attack results are shown only when
            // they exist and the attacker's choice is not None.
            brd.ShowDialog();

            // If we have colony invasion results... and we were asked to invade or bomb
            if(battle.ColonyAttackResults != null && battle.ColonyOptionChoice != AttackerColonyOptions.Action.None)
                Campaign.BattleResolver.ShowColonyAttackResults(battle.Attacker, battle.Defender, battle.ColonyAttackResults);
        }
    }

    /// <summary>
    /// Entry carrying a network message with separate short and long texts. The row shows the title
    /// and the short text, and Open shows the long text under a fixed localized heading, then marks
    /// the entry as viewed.
    /// </summary>
    [System.Serializable()]
    class PMNetworkMessage : PlayerMessageBase
    {
        private string shortMessage;
        private string longMessage;
        private string title;

        public PMNetworkMessage(string t, string sm, string lm)
        {
            shortMessage = sm;
            longMessage = lm;
            title = t;
            SetIcon("@MsgNetwork");
        }

        public override void Open()
        {
            Armada2526.SharedUI.NotificationDialog.Show(StringDB.LOC[1912], longMessage);
            Viewed = true;
        }

        protected override void PaintListView(Graphics g, Rectangle r)
        {
            base.PaintListView(g, r);
            PaintListViewTitle(g, r, title);
            PaintListViewBody(g, r, shortMessage);
        }
    }

    /// <summary>
    /// Base for covert-agent entries. The constructor reads the agent once and keeps only plain
    /// values, and Open builds an espionage result dialog from them. A null agent marks the entry
    /// as coming from negotiation and leaves Pos and the unit index untouched.
    /// </summary>
    [System.Serializable()]
    abstract class PMEspionage : PlayerMessageBase
    {
        protected string shortMessage;
        protected string longMessage;
        protected string title;
        /// <summary>
        /// Whose head is shown with the message
        /// </summary>
        protected int playerHeadIndex;
        Campaign.CovertAgent.AgentType agentType;
        /// <summary>
        /// -1 means no technology. Subclasses set it to a TechnologyItem index, which is passed to
        /// the result dialog.
        /// </summary>
        protected int techItemIndex = -1;
        /// <summary>
        /// Stays -1 unless the agent has a unit type. In that case Open uses that ground unit
        /// type's production icon.
        /// </summary>
        int guIndex = -1;
        bool inNegotiation = false;

        public PMEspionage(CovertAgent ca)
        {
            SetIcon("@MsgSpy");
            if (ca != null)
            {
                agentType = ca.Type;
                if (ca.UnitType != null)
                    guIndex = ca.UnitType.Index;
                // Requires the agent to have a colony, and places the message at that colony's
                // square.
                Pos = ca.Colony.Pos;
            }
            else
            {
                inNegotiation = true;
            }
        }

        protected override void PaintListView(Graphics g, Rectangle r)
        {
            base.PaintListView(g, r);

            PaintListViewTitle(g, r, title);
            PaintListViewBody(g, r, shortMessage);
        }

        public override void Open()
        {
            // Any exception while loading images or showing the dialog is swallowed, and Viewed is
            // still set afterwards.
            try
            {
                System.Drawing.Bitmap bm = null;
                // Picture priority is the negotiation icon first, then the agent's ground unit
                // icon, then a spy or nano-spy icon chosen by agent type.
                if (inNegotiation) {
                    bm = Armada.imageManager.LoadFile("@DipTalkButton_Frame0");
                }
                else {
                    if (guIndex != -1)
                        bm = GroundUnitType.Types[guIndex].ProductionIcon;
                    else {
                        if (agentType == CovertAgent.AgentType.Spy)
                            bm = Armada.imageManager.LoadFile("@SpyIcon");
                        else
                            bm = Armada.imageManager.LoadFile("@NanoSpyIcon");
                    }
                }
                EspionageResultMessage em = new EspionageResultMessage(StringDB.LOC[1974],
                                                        longMessage,
                                                        playerHeadIndex,
                                                        techItemIndex,
                                                        bm);
                em.ShowDialog();
                em.Close();
            }
            catch (Exception)
            {
            }
            this.Viewed = true;
        }
    }

    /// <summary>
    /// Message to player whose agent was caught, or who caught an agent. Player chooses which.
    /// </summary>
    [System.Serializable()]
    class PMAgentCaught : PMEspionage
    {
        bool catcher;

        public PMAgentCaught(CovertAgent ca, int count, bool catcher)
            :base(ca)
        {
            // For the catcher, the head shown is the agent's owner. For the other side, it is the
            // colony's controller. Agent type then picks the title and long text, and the colony
            // name is the short text, so the agent must not be null.
            if (catcher)
            {
                playerHeadIndex = ca.Player.Index;
                if (ca.Type == CovertAgent.AgentType.Spy)
                {
                    title = StringDB.LOC[1979];
                    longMessage = StringDB.LOC[1977];
                }
                else
                {
                    title = StringDB.LOC[1980];
                    longMessage = StringDB.LOC[1978];
                }
            }
            else
            {
                playerHeadIndex = ca.Colony.ControllingPlayer.Index;
                if (ca.Type == CovertAgent.AgentType.Spy)
                {
                    title = StringDB.LOC[1981];
                    longMessage = StringDB.LOC[1975];
                }
                else
                {
                    title = StringDB.LOC[1982];
                    longMessage = StringDB.LOC[1976];
                }
            }
            shortMessage = ca.Colony.Name;
            this.catcher = catcher;
        }
    }

    /// <summary>
    /// Message when a spy discovers info.
    /// </summary>
    [System.Serializable()]
    class PMAgentDiscoversInfo : PMEspionage
    {
        public PMAgentDiscoversInfo(CovertAgent ca, Player from, string t, string sm, string lm)
            :base(ca)
        {
            // The head comes from the given player, and Pos stays as the base set it from the
            // agent's colony.
            playerHeadIndex = from.Index;
            title = t;
            longMessage = lm;
            shortMessage = sm;
        }

        public PMAgentDiscoversInfo(CovertAgent ca, Colony discoveredColony, string t, string sm, string lm)
            :base(ca)
        {
            // The head comes from the discovered colony's controller, and Pos is moved to that
            // colony instead of the agent's.
            playerHeadIndex = discoveredColony.ControllingPlayer.Index;
            Pos = discoveredColony.Pos;
            title = t;
            longMessage = lm;
            shortMessage = sm;
        }
    }

    /// <summary>
    /// Message when a spy discovers a technology
    /// </summary>
    [System.Serializable()]
    class PMSpyDiscoversTech : PMEspionage
    {
        public PMSpyDiscoversTech(CovertAgent ca, TechnologyItem ti, bool stolen)
            :base(ca)
        {
            shortMessage = ti.Name;
            // The head is the controller of the agent's colony, and Game.players at that index is
            // the player handed to SetMessages.
            playerHeadIndex = ca.Colony.ControllingPlayer.Index;
            techItemIndex = ti.Index;
            // techItemIndex must be set before SetMessages, which looks up the technology by this
            // index.
            SetMessages(stolen, Game.players[playerHeadIndex]);
        }

        /// <summary>
        /// By a contact (could be selling/buying/asking/whatever)
        /// </summary>
        /// <param name="from"></param>
        /// <param name="ti"></param>
        public PMSpyDiscoversTech(Player from, TechnologyItem ti, bool stolen)
            :base(null)
        {
            // Passing null to the base marks the entry as a negotiation message, so Open shows the
            // negotiation icon.
            shortMessage = ti.Name;
            playerHeadIndex = from.Index;
            techItemIndex = ti.Index;
            SetMessages(stolen, from);
        }

        private void SetMessages(bool stolen, Player from)
        {
            // If the source player does not hold the technology, a separate title and text are
            // used regardless of stolen. Otherwise stolen chooses between two texts under the same
            // title.
            if (!from.HasTechnology(TechnologyItem.Items[techItemIndex]))
            {
                title = StringDB.LOC[2079];
                longMessage = StringDB.LOC[2080];
            }
            else if (stolen)
            {
                title = StringDB.LOC[1985];
                longMessage = StringDB.LOC[1984];
            }
            else
            {
                title = StringDB.LOC[1985];
                longMessage = StringDB.LOC[1983];
            }
        }
    }

    /// <summary>
    /// Message to player whose tech was stolen
    /// </summary>
    [System.Serializable()]
    class PMTechStolen : PMEspionage
    {
        public PMTechStolen(CovertAgent ca, TechnologyItem ti)
            :base(ca)
        {
            title = StringDB.LOC[1986];
            shortMessage = ti.Name;
            longMessage = StringDB.LOC[1987];
            // The head shown is the agent's owner, the player who took the technology.
            playerHeadIndex = ca.Player.Index;
            techItemIndex = ti.Index;
        }

        public PMTechStolen(Player stealer, TechnologyItem ti)
            :base(null)
        {
            title = StringDB.LOC[1986];
            shortMessage = ti.Name;
            longMessage = StringDB.LOC[1987];
            // The base got a null agent, so the dialog uses the negotiation icon and Pos is not
            // set from a colony.
            playerHeadIndex = stealer.Index;
            techItemIndex = ti.Index;
        }
    }
}

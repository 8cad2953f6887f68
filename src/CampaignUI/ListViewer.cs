using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Armada2526.Campaign;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.SharedUI;
using Cydato.Forms;

namespace Armada2526.CampaignUI
{
    /// <summary>
    /// The list along the bottom of the star map: the UI player's fleets, colonies or messages,
    /// or the systems a finder search picked. The finder panel, when on, sits to its right and
    /// narrows the fleet and colony lists through FleetFilter and ColonyFilter.
    /// Clicking a line opens what it shows.
    /// </summary>
    class ListViewer : DescriptorPanel
    {
        public enum DisplayMode { Fleets, Colonies, Messages, Systems }

        DisplayMode mode = DisplayMode.Messages;
        bool highlightBlockingMessage;
        DescriptorScrollPanel scrollPanel;
        FinderPanel finderPanel;
        /// <summary>
        /// Messages whose graphics were loaded here; each message loads them once.
        /// </summary>
        List<PlayerMessageBase> loadedMessages = new List<PlayerMessageBase>();
        /// <summary>
        /// The fleet, colony and system lines shown now; their controls are disposed when the
        /// list is rebuilt.
        /// </summary>
        List<LineBase> lines = new List<LineBase>();

        public ListViewer()
            : base("ListViewer")
        {
            scrollPanel = new DescriptorScrollPanel("ListViewer\\ScrollPanel");
            scrollPanel.Location = Descriptor.GetPoint("ScrollPanelPos");
            scrollPanel.MouseClick += new MouseEventHandler(scrollPanel_MouseClick);
            scrollPanel.ItemList = new List<IViewableListItem>();
            Controls.Add(scrollPanel);
            // The campaign screen shows the list when the UI player's turn starts.
            Hide();
        }

        /// <summary>
        /// Changing the mode rebuilds the list from the top; setting the same mode does nothing.
        /// </summary>
        public DisplayMode Mode
        {
            get { return mode; }
            set
            {
                if (mode == value)
                    return;
                mode = value;
                UpdateContents(true);
            }
        }

        /// <summary>
        /// While set, the messages that block the end of the turn are picked out.
        /// </summary>
        public bool HighlightBlockingMessage
        {
            get { return highlightBlockingMessage; }
            set
            {
                highlightBlockingMessage = value;
                if (Game.UIPlayer != null)
                {
                    foreach (PlayerMessageBase m in Game.UIPlayer.Messages())
                        m.PickedOut = value && m.IsBlocking;
                }
                Redraw();
            }
        }

        /// <summary>
        /// When set, the fleet list holds only the fleets it accepts.
        /// </summary>
        public System.Predicate<Fleet> FleetFilter { get; set; }

        /// <summary>
        /// When set, the colony list holds only the colonies it accepts.
        /// </summary>
        public System.Predicate<Colony> ColonyFilter { get; set; }

        /// <summary>
        /// The squares listed in Systems mode.
        /// </summary>
        public List<SPos> SystemList { get; set; }

        public void SetBlankFilters()
        {
            FleetFilter = null;
            ColonyFilter = null;
            SystemList = null;
        }

        public void FinderOn()
        {
            if (finderPanel == null)
                finderPanel = new FinderPanel(this);
            if (Controls.Contains(finderPanel))
                return;
            finderPanel.Location = new Point(Descriptor.Size.Width, 0);
            Controls.Add(finderPanel);
            Size = new Size(Descriptor.Size.Width + finderPanel.Width, Math.Max(Descriptor.Size.Height, finderPanel.Height));
        }

        /// <summary>
        /// Hides the finder; the lists it filtered are shown in full again.
        /// </summary>
        public void FinderOff()
        {
            if (finderPanel == null || !Controls.Contains(finderPanel))
                return;
            Controls.Remove(finderPanel);
            Size = Descriptor.Size;
            SetBlankFilters();
            UpdateContents(true);
        }

        /// <summary>
        /// Rebuilds the lines for the current mode from the game; the scroll position is kept
        /// unless resetScrollPos.
        /// </summary>
        public void UpdateContents(bool resetScrollPos)
        {
            int scroll = scrollPanel.ScrollPos;

            foreach (LineBase line in lines)
                line.DisposeControls();
            lines = new List<LineBase>();

            List<IViewableListItem> items = new List<IViewableListItem>();
            Player player = Game.UIPlayer;
            if (player != null)
            {
                switch (mode)
                {
                    case DisplayMode.Fleets:
                        foreach (Fleet f in Fleet.FleetsOf(player))
                        {
                            if (FleetFilter != null && !FleetFilter(f))
                                continue;
                            lines.Add(new FleetLine(f));
                        }
                        break;
                    case DisplayMode.Colonies:
                        foreach (Colony c in Colony.ColoniesOf(player))
                        {
                            if (ColonyFilter != null && !ColonyFilter(c))
                                continue;
                            lines.Add(new ColonyLine(c));
                        }
                        break;
                    case DisplayMode.Systems:
                        if (SystemList != null)
                        {
                            foreach (SPos pos in SystemList)
                                lines.Add(new SystemLine(pos));
                        }
                        break;
                    case DisplayMode.Messages:
                        foreach (PlayerMessageBase m in player.Messages())
                        {
                            if (!loadedMessages.Contains(m))
                            {
                                m.LoadGraphics();
                                loadedMessages.Add(m);
                            }
                            m.PickedOut = highlightBlockingMessage && m.IsBlocking;
                            items.Add(m);
                        }
                        break;
                }
            }
            foreach (LineBase line in lines)
                items.Add(line);

            scrollPanel.ItemList = items;
            if (!resetScrollPos)
                scrollPanel.ScrollPos = scroll;
        }

        /// <summary>
        /// Repaints the lines, which pick up changes such as squares viewed this turn.
        /// </summary>
        public void Redraw()
        {
            scrollPanel.Invalidate();
        }

        void scrollPanel_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
                return;

            IViewableListItem item = scrollPanel.ItemUnderMouse;
            PlayerMessageBase message = item as PlayerMessageBase;
            if (message != null)
            {
                message.Open();
                // An opened message may be finished with, in which case it leaves the list.
                if (message.IsExpired && Game.UIPlayer != null)
                {
                    Game.UIPlayer.RemovePlayerMessage(message);
                    UpdateContents(false);
                }
                else
                    Redraw();
                return;
            }

            LineBase line = item as LineBase;
            if (line != null)
                line.Open();
        }

        /// <summary>
        /// A line for one square: the star there as a small view, a title and a body text, drawn
        /// in the highlight style under the mouse and in the viewed style once looked at.
        /// </summary>
        abstract class LineBase : IMouseableListItem, IAutoToolTip
        {
            protected PanelDescriptor descriptor;
            protected PanelDescriptor highlightDescriptor;
            protected PanelDescriptor viewedDescriptor;
            protected PanelDescriptor warnDescriptor;
            protected SPos pos;
            MicroViewSpace starMV;
            List<Control> controls = new List<Control>();

            protected LineBase(string descriptorName, SPos pos)
            {
                this.pos = pos;
                descriptor = PanelDescriptor.GetDescriptor(descriptorName);
                highlightDescriptor = descriptor.GetSubPanel("HighlightStyle");
                viewedDescriptor = descriptor.GetSubPanel("ViewedStyle");
                warnDescriptor = descriptor.GetSubPanel("WarnStyle");
                starMV = new MicroViewSpace(pos);
                controls.Add(starMV);
            }

            public bool Highlight { get; set; }

            public string ToolTipText { get; set; }

            protected virtual bool Viewed { get { return false; } }

            protected virtual bool Warn { get { return false; } }

            protected PanelDescriptor StyleDescriptor
            {
                get
                {
                    if (Highlight) return highlightDescriptor;
                    if (Warn) return warnDescriptor;
                    if (Viewed) return viewedDescriptor;
                    return descriptor;
                }
            }

            /// <summary>
            /// Selects the square, brings it on screen and opens its campaign tab when allowed.
            /// </summary>
            public virtual void Open()
            {
                OpenSquare(false);
            }

            protected void OpenSquare(bool forFleet)
            {
                Game.MainGamePanel.SelectedSquare = pos;
                Game.MainGamePanel.EnsureSquareOnScreen(pos);
                if (Game.MainGamePanel.CanOpenCampaignTab())
                    Game.MainGamePanel.OpenCampaignTab(pos, forFleet);
            }

            public void DisposeControls()
            {
                starMV.Dispose();
            }

            protected abstract string Title { get; }
            protected abstract string Body { get; }

            protected virtual void PaintExtras(Graphics g, Rectangle r)
            {
            }

            #region IViewableListItem Members

            public int Height
            {
                get { return descriptor.Size.Height; }
            }

            public IEnumerable<Control> Controls
            {
                get { return controls; }
            }

            public void PositionControls(Rectangle r)
            {
                Rectangle starRect = descriptor.GetArea("LocationIconArea");
                starRect.Offset(r.Location);
                starMV.Bounds = starRect;
            }

            public void Paint(Graphics g, Rectangle r)
            {
                PanelDescriptor pd = StyleDescriptor;
                pd.DrawBackground(g, r);

                Rectangle title = descriptor.GetArea("TitleTextArea");
                title.Offset(r.Location);
                CommonUI.TextStyle ts = pd.GetTextStyle("TitleText");
                g.DrawString(Title, ts.font, ts.brush, title, leftFormat);

                Rectangle body = descriptor.GetArea("BodyTextArea");
                body.Offset(r.Location);
                ts = pd.GetTextStyle("BodyText");
                g.DrawString(Body, ts.font, ts.brush, body, leftFormat);

                PaintExtras(g, r);
            }

            #endregion
        }

        /// <summary>
        /// One of the UI player's fleets: what it is made of, what it is doing and where.
        /// </summary>
        class FleetLine : LineBase
        {
            Fleet fleet;

            public FleetLine(Fleet f)
                : base("ListViewer\\FleetLine", f.Pos)
            {
                fleet = f;
                ToolTipText = f.GetBreakdownString(true);
            }

            protected override bool Viewed
            {
                get { return Game.MainGamePanel.FleetsViewedThisTurn.Contains(pos); }
            }

            protected override string Title
            {
                get { return Fleet.GetFleetDescription(fleet.GetShips()); }
            }

            protected override string Body
            {
                get
                {
                    string location;
                    string action = fleet.GetActionDescription(false, out location);
                    return action + " " + location;
                }
            }

            public override void Open()
            {
                OpenSquare(true);
            }
        }

        /// <summary>
        /// One of the UI player's colonies, with the state of its production queues: the ship
        /// icon for the ship queues, the other for the rest; greyed when all those queues are
        /// empty, the second frame when only some are. A colony on manual production is drawn in
        /// the warning style.
        /// </summary>
        class ColonyLine : LineBase
        {
            Colony colony;
            static Bitmap prodIcon1, prodIcon2, shipProdIcon1, shipProdIcon2;

            public ColonyLine(Colony c)
                : base("ListViewer\\ColonyLine", c.Pos)
            {
                colony = c;
                if (prodIcon1 == null)
                {
                    prodIcon1 = Armada.imageManager.LoadFile("@LVQProductionIcon_Frame0");
                    prodIcon2 = Armada.imageManager.LoadFile("@LVQProductionIcon_Frame1");
                    shipProdIcon1 = Armada.imageManager.LoadFile("@LVQShipProductionIcon_Frame0");
                    shipProdIcon2 = Armada.imageManager.LoadFile("@LVQShipProductionIcon_Frame1");
                }
            }

            protected override bool Viewed
            {
                get { return Game.MainGamePanel.ColoniesViewedThisTurn.Contains(colony); }
            }

            protected override bool Warn
            {
                get { return !colony.AutoManage.Enabled; }
            }

            protected override string Title
            {
                get { return colony.Name; }
            }

            protected override string Body
            {
                get { return Game.UIPlayer.NameForLocation(pos); }
            }

            protected override void PaintExtras(Graphics g, Rectangle r)
            {
                PaintQueueState(g, r, false, "ProductionIconArea", prodIcon1, prodIcon2);
                PaintQueueState(g, r, true, "ShipProductionIconArea", shipProdIcon1, shipProdIcon2);
            }

            void PaintQueueState(Graphics g, Rectangle r, bool shipQueues, string areaName, Bitmap allBusy, Bitmap someIdle)
            {
                int busy = 0;
                int idle = 0;
                foreach (ProductionQueue q in colony.ProductionQueueList)
                {
                    if (q.CanProduce(ProductionItem.ProductionCategory.Ship) != shipQueues)
                        continue;
                    if (q.Count > 0)
                        busy++;
                    else
                        idle++;
                }
                // A colony without such queues shows no icon.
                if (busy == 0 && idle == 0)
                    return;

                Rectangle area = descriptor.GetArea(areaName);
                area.Offset(r.Location);
                if (idle == 0)
                    g.DrawImage(allBusy, area);
                else if (busy > 0)
                    g.DrawImage(someIdle, area);
                else
                    UIHelper.DrawImageGreyscale(g, allBusy, area.Location, area.Size);
            }
        }

        /// <summary>
        /// A square found by the finder.
        /// </summary>
        class SystemLine : LineBase
        {
            public SystemLine(SPos pos)
                : base("ListViewer\\SystemLine", pos)
            {
            }

            protected override string Title
            {
                get { return Game.UIPlayer.NameForLocation(pos); }
            }

            protected override string Body
            {
                get { return ""; }
            }
        }
    }
}

/*
 * Builds the grouped ship list used by campaign panels, where ships of one fleet or player are
 * gathered into entries by ship type and cargo, each with an available count, a selected count and
 * optional cargo spinners. The outer list owns a collapsible header showing fleet status and
 * destination, and it stacks its entries beneath that header for painting, control placement and
 * height. Entries reach back to the list through their parent reference to read the list type, the
 * player and the cargo loaded by other entries. Callers fill the list through one of the Add
 * methods, then lay it out with PositionControls and draw it with Paint.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.Campaign;
using Armada2526.SharedUI;
using Cydato;
using Cydato.Forms;

namespace Armada2526.CampaignUI
{
    class ShipSelectionList : IViewableListItem 
    {
        /// <summary>
        /// One row group of the list: a ship type plus an optional cargo, the number of such ships
        /// available (originalNum) and the number chosen (num), with an optional selector control,
        /// a small ship icon and a spinner for each cargo option.
        /// </summary>
        public class ShipListEntry : IViewableListItem
        {
            public ShipType shipType;
            public CargoItem cargo;
            public int num;
            public int originalNum;
            /// <summary>
            /// Selector shown at the right of the title row. No code here creates it, so it stays
            /// null and is skipped until a caller assigns it.
            /// </summary>
            public PlusMinus control;
            /// <summary>
            /// Stays null until AddCargoOptions runs; after that an empty list means no cargo was
            /// offered, and Paint and Height then reserve one text line for that.
            /// </summary>
            public List<CargoOption> cargoList;
            /// <summary>
            /// Back reference to the owning list, used for its type when painting, its Player when
            /// opening the ship viewer, and its cargo totals when clamping spinners.
            /// </summary>
            public ShipSelectionList parent;

            MicroViewShip viewer;

            /// <summary>
            /// Layout and text styles are static, so every entry shares the descriptor loaded by
            /// the first LoadDescriptor call.
            /// </summary>
            static PanelDescriptor descriptor = null;
            static CommonUI.TextStyle normalStyle;
            static CommonUI.TextStyle brightStyle;

            /// <summary>
            /// Starts an entry from a sample ship with both counts at zero; the Add methods on the
            /// list then set originalNum for the ships they group here.
            /// </summary>
            public ShipListEntry(Ship s, ShipSelectionList parent)
            {
                LoadDescriptor();
                shipType = s.Type;
                cargo = s.Cargo;
                num = 0;
                originalNum = 0;
                this.parent = parent;

                viewer = new MicroViewShip(s.Type);
                viewer.MouseClick += new MouseEventHandler(viewer_MouseClick);
            }

            /// <summary>
            /// A right-click on the ship icon opens the ship viewer for that type, using the owning
            /// list's player capabilities when a player is known and a fresh CapabilityList
            /// otherwise.
            /// </summary>
            void viewer_MouseClick(object sender, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Right)
                {
                    MicroViewShip msv = sender as MicroViewShip;
                    if (parent != null && parent.Player != null)
                    {
                        ShipViewerPanel.Show(msv.itemType, parent.Player.Capabilities);
                    }
                    else
                    {
                        ShipViewerPanel.Show(msv.itemType, new CapabilityList(1));
                    }
                }
            }

            /// <summary>
            /// Copies only the type and cargo of another entry, so the new entry starts with zero
            /// counts and no cargo options.
            /// </summary>
            public ShipListEntry(ShipListEntry se, ShipSelectionList parent)
            {
                LoadDescriptor();
                shipType = se.shipType;
                cargo = se.cargo;
                num = 0;
                originalNum = 0;
                this.parent = parent;
                viewer = new MicroViewShip(shipType);
            }

            /// <summary>
            /// Entry with no type, cargo or icon, used by AddUnknownShipsEntry; Paint draws it with
            /// placeholder text instead of a type name.
            /// </summary>
            public ShipListEntry(ShipSelectionList parent)
            {
                LoadDescriptor();
                shipType = null;
                cargo = null;
                num = 0;
                originalNum = 0;
                this.parent = parent;
                viewer = null;
            }

            /// <summary>
            /// Loads the shared descriptor and styles on first use only; later calls find the
            /// descriptor set and do nothing.
            /// </summary>
            void LoadDescriptor()
            {
                if (descriptor == null)
                {
                    descriptor = PanelDescriptor.GetDescriptor("ShipSelectionList\\Item");
                    brightStyle = descriptor.GetTextStyle("BrightStyle");
                    normalStyle = descriptor.GetTextStyle("NormalStyle");
                }
            }


            /// <summary>
            /// A ship joins this entry only when its cargo matches and its type is the same object.
            /// A null cargo on the entry matches only a ship with null cargo, and a set cargo is
            /// compared with Equals.
            /// </summary>
            public bool CanAddToEntry(Ship s)
            {
                if (cargo == null)
                {
                    if (s.Cargo != null)
                    {
                        return false;
                    }
                }
                else
                {
                    if (!cargo.Equals(s.Cargo))
                    {
                        return false;
                    }
                }
                return (s.Type == shipType);
            }

            /// <summary>
            /// Same test as CanAddToEntry but against another entry, so lists built from different
            /// sources can find the matching group.
            /// </summary>
            public bool Matches(ShipListEntry se)
            {
                if (cargo == null)
                {
                    if (se.cargo != null)
                    {
                        return false;
                    }
                }
                else
                {
                    if (!cargo.Equals(se.cargo))
                    {
                        return false;
                    }
                }
                return (shipType == se.shipType);
            }

            public int TitleHeight
            {
                get
                {
                    return descriptor.Size.Height;
                }
            }

            /// <summary>
            /// Adds a spinner option for each cargo the colony at the given square can load onto
            /// this ship type for the player. With no colony there, the list is still created but
            /// stays empty. Each spinner starts capped at originalNum or the cargo's Available
            /// amount, whichever is smaller. A second call appends to the options already present.
            /// </summary>
            public void AddCargoOptions(SPos sq, Player p)
            {
                if (cargoList == null)
                {
                    cargoList = new List<CargoOption>();
                }
                Colony c = Colony.GetColonyAt(sq);
                if (c != null)
                {
                    List<CargoItem> cl = c.GetPossibleCargo(shipType, p);
                    foreach (CargoItem ci in cl)
                    {
                        CargoOption co = new CargoOption(ci, originalNum);
                        cargoList.Add(co);
                        co.spinner.ValueChanged += new EventHandler(spinner_ValueChanged);
                    }
                }
            }

            /// <summary>
            /// Shows or hides every control returned by Controls; the list uses it to hide rows
            /// when collapsed.
            /// </summary>
            public void ShowControls(bool show)
            {
                if (Controls == null)
                    return;
                foreach (Control c in Controls)
                {
                    c.Visible = show;
                }
            }

            /// <summary>
            /// Keeps the spinners of this entry within the ship count and the cargo stock. Each
            /// spinner's maximum becomes its own value plus the ships not yet loaded, capped by
            /// Available. With originalNum 5 and spinners at 2 and 1, three are used and two
            /// remain, so the maximums become 4 and 3 unless Available is lower. The changed
            /// spinner is then pulled down so the cargo loaded across all entries fits the stock:
            /// with Available 6 and 4 loaded by other entries, it is cut to 2.
            /// </summary>
            void spinner_ValueChanged(object sender, EventArgs e)
            {
                int total = 0;
                foreach (CargoOption co in cargoList)
                {
                    total += co.spinner.Value;
                }
                int otherCargoes = (originalNum - total);
                foreach (CargoOption co in cargoList)
                {
                    co.spinner.Maximum = Math.Min(co.cargoItem.Available, co.spinner.Value + otherCargoes);
                }
                CargoOption theSpinnerCO = cargoList.Find(x => x.spinner == (sender as PlusMinus));
                int numCargoLoadedElsewhere = parent.GetTotalCargoLoadedOnOther(theSpinnerCO.cargoItem, this);
                if (theSpinnerCO.spinner.Value > theSpinnerCO.cargoItem.Available - numCargoLoadedElsewhere)
                {
                    theSpinnerCO.spinner.Value = theSpinnerCO.cargoItem.Available - numCargoLoadedElsewhere;
                }
            }

            #region IViewableListItem Members

            /// <summary>
            /// Builds a new list on each read, in the order selector, ship icon, then cargo
            /// spinners; any of these that are absent are left out.
            /// </summary>
            public IEnumerable<Control> Controls
            {
                get
                {
                    List<Control> controlList = new List<Control> ();
                    if (control != null)
                    {
                        controlList.Add(control);
                    }
                    if (viewer != null)
                    {
                        controlList.Add(viewer);
                    }
                    if (cargoList != null)
                    {
                        foreach (CargoOption co in cargoList)
                        {
                            controlList.Add(co.spinner);
                        }
                    }
                    return controlList;
                }
            }

            /// <summary>
            /// Places controls within the row rectangle r. The selector sits 5 pixels from the
            /// right edge and is centred in the title row: with TitleHeight 24 and a control 16
            /// high it goes 4 pixels down. The icon goes to the descriptor point, and each cargo
            /// spinner is right-aligned and centred in its own option row below the title.
            /// </summary>
            public void PositionControls(Rectangle r)
            {
                Point p;
                Point sp = r.Location;
                if (control != null)
                {
                    p = sp;
                    p.X = r.Right - control.Width - 5;
                    p.Y = p.Y + (TitleHeight - control.Height) / 2;
                    control.Location = p;
                }
                if (viewer != null)
                {
                    Point pt = descriptor.GetPoint("ShipIconPos");
                    pt.Offset(r.Location);
                    viewer.Location = pt;
                }
                // Moves the cursor past the title row so that the first cargo spinner lines up
                // with the first option painted by Paint.
                sp.Y += TitleHeight;
                if (cargoList != null)
                {
                    foreach (CargoOption co in cargoList)
                    {
                        p = sp;
                        p.X = r.Right - co.spinner.Width - 5;
                        p.Y = p.Y + (co.Height - co.spinner.Height) / 2;
                        co.spinner.Location = p;
                        sp.Y += co.Height;
                    }
                }
            }

            /// <summary>
            /// Draws the title row as a bright count followed by the type name in the normal style.
            /// The count shows the selected number in a Selected list and the available number
            /// otherwise, and it picks the singular name for a count of 1 and the plural otherwise.
            /// Cargo options, or the no-cargo line, follow below the title.
            /// </summary>
            public void Paint(Graphics g, Rectangle r)
            {
                string status;
                string number;
                if (parent.type == ListType.Selected)
                {
                    number = (num.ToString() + ":");
                    status = (num == 1) ? shipType.Name : shipType.Plural;
                }
                else if (shipType != null)
                {
                    number = (originalNum.ToString() + ":");
                    status = (originalNum == 1) ? shipType.Name : shipType.Plural;
                }
                else
                {
                    // An entry without a type shows "?:" when its count is zero; otherwise the
                    // count text comes from ScanMap.ReportShipNumbers.
                    if (originalNum == 0)
                    {
                        number = "?:";
                        status = StringDB.LOC[592];
                    }
                    else
                    {
                        number = "";
                        number = Campaign.ScanMap.ReportShipNumbers(0, originalNum) + ":";
                        status = StringDB.LOC[593];
                    }
                }
                if (cargo != null)
                {
                    status = status + " + " + cargo.ToString();
                }
                PointF loc = descriptor.GetPointF("TextPos");
                loc.X += r.X;
                loc.Y += r.Y;

                g.DrawString(number, brightStyle.font, brightStyle.brush, loc);
                // The status text starts right after the measured width of the count, so the two
                // strings follow each other on one line.
                loc.X = loc.X + g.MeasureString(number, brightStyle.font).Width;
                g.DrawString(status, normalStyle.font, normalStyle.brush, loc);
                Point dr = new Point(r.X, r.Y + TitleHeight);
                if (cargoList != null)
                {
                    // An empty but existing cargo list prints a single message line in place of
                    // option rows; Height reserves the matching space.
                    if (cargoList.Count == 0)
                    {
                        loc = descriptor.GetPointF("TextPos");
                        loc.X += r.X;
                        loc.Y += dr.Y;
                        g.DrawString(StringDB.LOC[594], normalStyle.font, normalStyle.brush, loc);
                        dr.Y += CommonUI.PanelTxt.font.Height + 1;
                    }
                    else
                    {
                        foreach (CargoOption co in cargoList)
                        {
                            co.Paint(g, ref dr);
                        }
                    }
                }
            }

            /// <summary>
            /// Title row plus either one text line for an empty cargo list or the sum of the option
            /// row heights; PositionControls and the outer list rely on this to stack rows.
            /// </summary>
            public int Height
            {
                get
                {
                    int total = TitleHeight;
                    if (cargoList != null)
                    {
                        if (cargoList.Count == 0)
                        {
                            total += normalStyle.font.Height + 1;
                        }
                        else
                        {
                            foreach (CargoOption co in cargoList)
                            {
                                total += co.Height;
                            }
                        }
                    }
                    return total;
                }
            }

            #endregion
        }

        /// <summary>
        /// One loadable cargo under an entry: the cargo item and the spinner that chooses how many
        /// ships carry it.
        /// </summary>
        public class CargoOption 
        {
            public CargoItem cargoItem;
            public PlusMinus spinner;
            static PanelDescriptor descriptor = null;
            static CommonUI.TextStyle normalStyle;

            /// <summary>
            /// The spinner's maximum starts at the smaller of max and the cargo's Available amount;
            /// the entry's spinner_ValueChanged narrows it later.
            /// </summary>
            public CargoOption (CargoItem cg, int max)
            {
                if (descriptor == null)
                {
                    descriptor = PanelDescriptor.GetDescriptor("ShipSelectionList\\Cargo");
                    normalStyle = descriptor.GetTextStyle("NormalStyle");
                }
                cargoItem = cg;
                spinner = new PlusMinus();
                spinner.Maximum = Math.Min(max, cg.Available);
            }

            /// <summary>
            /// Draws "Available:cargo" at the descriptor text point offset by cursor, then moves
            /// cursor down by one option row so the next option paints beneath it.
            /// </summary>
            public void Paint(Graphics g, ref Point cursor)
            {
                Point sp = descriptor.GetPoint("TextPos");
                sp.Offset(cursor);
                string s = cargoItem.Available + ":" + cargoItem.ToString();
                g.DrawString(s, normalStyle.font, normalStyle.brush, sp);
                cursor.Y += Height;
            }

            public int Height
            {
                get
                {
                    return descriptor.Size.Height;
                }
            }
        }


        #region Fields and Properties

        /// <summary>
        /// Picks the header bar image and whether entries show selected or available counts.
        /// </summary>
        public enum ListType { Regular, Selected, Enemy,Ally, OtherPlayer}

        /// <summary>
        /// Set once by the constructor; without a header, Expanded always reads true and no
        /// expander button exists.
        /// </summary>
        bool ShowHeader = false;
        public List<ShipListEntry> shipEntries;
        public Fleet fleet;
        /// <summary>
        /// Running total of ships counted by the Add methods and changed by ChangeNumberSelected;
        /// the header shows it.
        /// </summary>
        public int totalShips;
        /// <summary>
        /// Set from this list's own showHeader flag: the header's height, or 0 without a header.
        /// </summary>
        public int titleHeight;
        /// <summary>
        /// Optional header buttons that callers assign; when set, they are included in Controls and
        /// placed by PositionControls.
        /// </summary>
        public ImageButton allButton;
        public ImageButton autoButton;
        public MicroViewSpace destinationViewer;
        public string title; 
        public ListType type;
        /// <summary>
        /// Taken from the fleet when one is given, or from the owner constructor otherwise; it
        /// stays null when neither is given.
        /// </summary>
        public readonly Player Player;

        /// <summary>
        /// Shared by every list: the descriptor, styles and header bitmaps load on the first
        /// construction only.
        /// </summary>
        static PanelDescriptor descriptor = null;
        static CommonUI.TextStyle brightStyle;
        static CommonUI.TextStyle normalStyle;

        static Bitmap selectedBarBM;
        static Bitmap enemyBarBM;
        static Bitmap neutralBarBM;
        static Bitmap allyBarBM;
        static Bitmap ownBarBM;
        static Bitmap autoBM;



        private ExpanderButton expanderButton;

        #endregion

        #region Constructors

        /// <summary>
        /// Builds a list for a fleet, or an empty one when f is null. When addShips is set it
        /// groups the fleet's ships into entries. With a header it creates the expander button and
        /// destination viewer and sets titleHeight from the descriptor. autoControl is set from the
        /// fleet's auto-control or shuttle run, and it later chooses the header bar in Paint.
        /// </summary>
        public ShipSelectionList(Fleet f, bool addShips,bool showHeader)
        {

            ShowHeader = showHeader;
            if (descriptor == null)
            {

                descriptor = PanelDescriptor.GetDescriptor("ShipSelectionList");
                brightStyle = descriptor.GetTextStyle("BrightStyle");
                normalStyle = descriptor.GetTextStyle("NormalStyle");

                selectedBarBM = Armada.imageManager.LoadFile("@SSSelectedHeaderBar");
                enemyBarBM = Armada.imageManager.LoadFile("@SSEnemyHeaderBar");
                neutralBarBM = Armada.imageManager.LoadFile("@SSNeutralHeaderBar");
                allyBarBM = Armada.imageManager.LoadFile("@SSAllyHeaderBar");
                ownBarBM = Armada.imageManager.LoadFile("@SSOwndHeaderBar");
                autoBM = Armada.imageManager.LoadFile("@SSAI_ControlHeaderBar");
            }

            // The expander is made before any entry exists, and it reports changes through
            // expanderButton_ValueChanged to show or hide entry controls.
            if (showHeader)
            {
                expanderButton = descriptor.CreateExpanderButton("ExpanderButton");
                expanderButton.ValueChanged += new EventHandler(expanderButton_ValueChanged);
            }
            titleHeight = showHeader?descriptor.Size.Height:0;
            
            shipEntries = new List<ShipListEntry>();
            fleet = f;
            totalShips = 0;
            if (f != null)
            {
                if (addShips)
                {
                    AddShipsFromFleet(f, false);
                }
            }
            if (f != null)
            {
                autoControl = (f.Autocontrolled || f.ShuttleRun != null);
            }
            // Brings entry control visibility into line with the header's expanded state right
            // after the entries are built.
            ShowHideChildControls();
            if (f != null)
                if (showHeader)
                    destinationViewer = new MicroViewSpace(f.Destination);
            if (f != null)
                Player = f.Player;
        }

        public ShipSelectionList(Fleet f, bool addShips):this(f, addShips,true)
        {           
        }

        public ShipSelectionList(Fleet f)
            : this(f, true)
        {
        }

        /// <summary>
        /// Builds an empty list for a player with no fleet; the chained constructor leaves Player
        /// null, and it is set here.
        /// </summary>
        public ShipSelectionList (Player owner,bool showHeader):this((Fleet)null,false, showHeader)
        {
            Player = owner;
        }

        #endregion

        #region Methods
        /// <summary>
        /// Groups each ship of the fleet into the first entry it fits, or into a new entry. With
        /// typesOnly set, entries are created but no ship is counted, so new entries keep
        /// originalNum 0 and totalShips is unchanged. For three plain ships of one type and one of
        /// them with cargo, two entries result with counts 2 and 1, and totalShips rises by 3.
        /// Counts add to those of earlier calls.
        /// </summary>
        public void AddShipsFromFleet(Fleet f, bool typesOnly)
        {
            for (Ship s = f.FirstShip; s != null; s = s.NextShip)
            {
                bool added = false;
                foreach (ShipListEntry sle in shipEntries)
                {
                    if (sle.CanAddToEntry(s))
                    {
                        if (!typesOnly)
                        {
                            sle.originalNum++;
                            totalShips++;
                        }
                        added = true;
                        break;
                    }
                }
                if (!added)
                {
                    ShipListEntry nwe = new ShipListEntry(s, this);
                    if (!typesOnly)
                    {
                        nwe.originalNum = 1;
                        totalShips++;
                    }
                    shipEntries.Add(nwe);
                }
            }
            ShowHideChildControls();
        }

        /// <summary>
        /// Counts only ships without cargo, using the same grouping as AddShipsFromFleet.
        /// </summary>
        public void AddShipsForScrapping(Fleet f)
        {
            foreach (Ship s in f)
            {
                if (s.Cargo == null)
                {
                    bool added = false;
                    foreach (ShipListEntry sle in shipEntries)
                    {
                        if (sle.CanAddToEntry(s))
                        {
                            sle.originalNum++;
                            totalShips++;
                            added = true;
                            break;
                        }
                    }
                    if (!added)
                    {
                        ShipListEntry nwe = new ShipListEntry(s, this);
                        nwe.originalNum = 1;
                        totalShips++;
                        shipEntries.Add(nwe);
                    }
                }
            }
            ShowHideChildControls();
        }

        /// <summary>
        /// Counts only ships that are already auto-controlled or can be.
        /// </summary>
        public void AddShipsForAutoControl(Fleet f)
        {
            foreach (Ship s in f)
            {
                if (s.AutoControlled || s.CanBeAutoControlled())
                {
                    bool added = false;
                    foreach (ShipListEntry sle in shipEntries)
                    {
                        if (sle.CanAddToEntry(s))
                        {
                            sle.originalNum++;
                            totalShips++;
                            added = true;
                            break;
                        }
                    }
                    if (!added)
                    {
                        ShipListEntry nwe = new ShipListEntry(s, this);
                        nwe.originalNum = 1;
                        totalShips++;
                        shipEntries.Add(nwe);
                    }
                }
            }
            ShowHideChildControls();
        }


        /// <summary>
        /// Counts only ships whose visibility to player p reaches ScanMap.Info.BaseLevel.
        /// Visibility uses the fleet owner's stealth capability level, read once before the loop,
        /// together with the given info and hsLevel.
        /// </summary>
        public void AddVisibleShipsFromFleet(Fleet f,Player p,ScanMap.Info info,int hsLevel)
        {
            int stealthLevel = f.Player.Capabilities.CapabilityLevel(CapabilityType.Stealth);
            ScanMap.Info s;
            foreach (Ship s2 in f)
            {
                s = s2.VisibilityLevel(p, info, hsLevel, stealthLevel);
                if (s >= ScanMap.Info.BaseLevel)
                {
                    bool added = false;
                    foreach (ShipListEntry sle in shipEntries)
                    {
                        if (sle.CanAddToEntry(s2))
                        {
                            sle.originalNum++;
                            totalShips++;
                            added = true;
                            break;
                        }
                    }
                    if (!added)
                    {
                        ShipListEntry nwe = new ShipListEntry(s2, this);
                        nwe.originalNum = 1;
                        totalShips++;
                        shipEntries.Add(nwe);
                    }
                }
            }
            ShowHideChildControls();
        }


        /// <summary>
        /// Counts only ships with transport capacity and no cargo, walking the fleet's linked ship
        /// chain.
        /// </summary>
        public void AddShipsAvailableForLoading(Fleet f)
        {
            for (Ship s = f.FirstShip; s != null; s = s.NextShip)
            {
                if (s.Type.TransportCapacity > 0 && s.Cargo == null)
                {
                    bool added = false;
                    foreach (ShipListEntry sle in shipEntries)
                    {
                        if (sle.CanAddToEntry(s))
                        {
                            sle.originalNum++;
                            totalShips++;
                            added = true;
                            break;
                        }
                    }
                    if (!added)
                    {
                        ShipListEntry nwe = new ShipListEntry(s, this);
                        nwe.originalNum = 1;
                        totalShips++;
                        shipEntries.Add(nwe);
                    }
                }
            }
            ShowHideChildControls();
        }

        /// <summary>
        /// Counts only ships that carry cargo, so each cargo becomes its own entry per type.
        /// </summary>
        public void AddShipsAvailableForUnloading(Fleet f)
        {
            for (Ship s = f.FirstShip; s != null; s = s.NextShip)
            {
                if (s.Cargo != null)
                {
                    bool added = false;
                    foreach (ShipListEntry sle in shipEntries)
                    {
                        if (sle.CanAddToEntry(s))
                        {
                            sle.originalNum++;
                            totalShips++;
                            added = true;
                            break;
                        }
                    }
                    if (!added)
                    {
                        ShipListEntry nwe = new ShipListEntry(s, this);
                        nwe.originalNum = 1;
                        totalShips++;
                        shipEntries.Add(nwe);
                    }
                }
            }
            ShowHideChildControls();
        }


        /// <summary>
        /// Adds cargo options to every entry from the colony at the fleet's position. It needs a
        /// fleet and reads fleet.Pos and fleet.Player.
        /// </summary>
        public void AddCargoOptions()
        {
            foreach (ShipListEntry sle in shipEntries)
            {
                sle.AddCargoOptions(fleet.Pos, fleet.Player);
            }
            ShowHideChildControls();
        }

        /// <summary>
        /// Appends a typeless entry whose available and selected counts are both number; totalShips
        /// is not changed.
        /// </summary>
        public void AddUnknownShipsEntry(int number)
        {
            ShipListEntry sle = new ShipListEntry(this);
            sle.originalNum = sle.num = number;
            shipEntries.Add(sle);
        }

        #endregion

        #region Public Stuff
        /// <summary>
        /// Set by the constructor from the fleet; it picks the auto-control header bar for lists of
        /// the default type.
        /// </summary>
        bool autoControl;
        

        public event EventHandler ExpansianChanged;
        /// <summary>
        /// Without a header the list is always expanded. Setting the value does nothing without an
        /// expander and writes to the button only when the value differs.
        /// </summary>
        public bool Expanded
        {
            get
            {
                if (!ShowHeader)
                    return true;
                return expanderButton.Expanded;
            }

            set
            {
                if (expanderButton == null)
                    return;
                if (value != expanderButton.Expanded)
                    expanderButton.Expanded = value;
            }
        }

        /// <summary>
        /// Adds change, which may be negative, to the selected count of the first entry matching
        /// match and to totalShips. It returns false, and creates nothing, when no entry matches.
        /// </summary>
        internal bool ChangeNumberSelected(ShipListEntry match, int change)
        {
            foreach (ShipListEntry sle in shipEntries)
            {
                if (sle.Matches(match))
                {
                    sle.num += change;
                    totalShips += change;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Updates entry control visibility first, then raises ExpansianChanged so listeners see
        /// controls that are already hidden or shown.
        /// </summary>
        void expanderButton_ValueChanged(object sender, EventArgs e)
        {
            ShowHideChildControls();
            if (ExpansianChanged != null)
                ExpansianChanged.Invoke(this, new EventArgs());
        }

        void ShowHideChildControls()
        {
            foreach (ShipListEntry sle in shipEntries)
            {
                sle.ShowControls(Expanded);
            }
        }

        /// <summary>
        /// Sums the spinner values for cargo ci across every entry except loader. An entry adds
        /// nothing when it has no option whose cargo Equals ci. spinner_ValueChanged uses the sum
        /// to keep total loading within the cargo's Available amount.
        /// </summary>
        internal int GetTotalCargoLoadedOnOther(CargoItem ci, ShipListEntry loader)
        {
            int total = 0;
            foreach (ShipListEntry sle in shipEntries)
            {
                if (sle != loader)
                {
                    List<CargoOption> cl = sle.cargoList;
                    int r = cl.FindIndex(x => x.cargoItem.Equals(ci));
                    if (r != -1)
                    {
                        total += sle.cargoList[r].spinner.Value;
                    }
                }
            }
            return total;
        }



        #endregion

        #region IViewableListItem Members

        /// <summary>
        /// Returns the header controls that exist, then every entry's controls in entry order; the
        /// list is rebuilt on each read.
        /// </summary>
        public IEnumerable<Control> Controls
        {
            get 
            {
                List<Control> controlList = new List<Control> ();
                if (expanderButton != null)
                {
                    controlList.Add(expanderButton);
                }
                if (allButton != null)
                {
                    controlList.Add(allButton);
                }
                if (autoButton != null)
                {
                    controlList.Add(autoButton);
                }
                if (destinationViewer != null)
                {
                    controlList.Add(destinationViewer);
                }
                foreach (ShipListEntry sle in shipEntries)
                {
                    controlList.AddRange(sle.Controls);
                }
                return controlList;
            }
        }

        /// <summary>
        /// Places header controls at descriptor points offset by r, then gives each entry a
        /// rectangle starting below the header and the entries before it. Entries are placed even
        /// when collapsed, since their controls are hidden rather than removed.
        /// </summary>
        public void PositionControls(Rectangle r)
        {
            if (expanderButton != null)
            {
                Point exp = descriptor.GetPoint("ExpanderButtonPos");
                exp.Offset(r.Location);
                expanderButton.Location = exp;
            }
            if (allButton != null)
            {
                Point exp = descriptor.GetPoint("AllButtonPos");
                exp.Offset(r.Location);
                allButton.Location = exp;
            }
            if (autoButton != null)
            {
                Point exp = descriptor.GetPoint("AutoButtonPos");
                exp.Offset(r.Location);
                autoButton.Location = exp;
            }
            if (destinationViewer != null)
            {
                Point exp = descriptor.GetPoint("StarViewerPos");
                exp.Offset(r.Location);
                destinationViewer.Location = exp;
            }
            int upTo = titleHeight + r.Y;
            Rectangle tr;
            foreach (ShipListEntry sle in shipEntries)
            {
                tr = r;
                tr.Y = upTo;
                sle.PositionControls(tr);
                upTo += sle.Height;
            }
        }


        /// <summary>
        /// With a header, draws a bar image chosen by list type, then a bright count and a status
        /// line. Entries are stacked beneath the header only when Expanded.
        /// </summary>
        public void Paint(Graphics g, Rectangle r)
        {
            if (ShowHeader)
            {
                Star s = null;
                // For a moving fleet the destination is matched to a star: the star at the
                // destination when there is one, otherwise the one found by GetNearestStar.
                if (fleet != null && fleet.Destination != fleet.Pos)
                {
                    s = Game.sMap.GetStarAt(fleet.Destination);
                    if (s == null)
                    {
                        s = Game.sMap.GetNearestStar(fleet.Destination,3);
                    }
                }

                Rectangle backR = r;
                backR.Height = titleHeight;

                Bitmap background;
                switch (type)
                {
                    case ListType.Selected:
                        background = selectedBarBM;
                        break;
                    case ListType.Enemy:
                        background = enemyBarBM;
                        break;
                    case ListType.Ally:
                        background = allyBarBM;
                        break;
                    case ListType.OtherPlayer:
                        background = neutralBarBM;
                        break;
                    default:
                        // Lists of the default type use the auto-control bar when the fleet is
                        // auto-controlled or on a shuttle run, and the own-fleet bar otherwise.
                        if (autoControl)
                            background = autoBM;
                        else
                            background = ownBarBM;
                        break;
                }

                g.DrawImage(background, backR);

                
                PointF loc;

                // The title moves to another descriptor point when no destination viewer exists.
                if (destinationViewer != null)
                    loc = descriptor.GetPoint("TitlePos");
                else
                    loc = descriptor.GetPoint("TitlePosNoStar");

                loc.X += r.X;
                loc.Y += r.Y;

                string location;
                string status;
                string number;
                // An explicit title replaces the fleet status and drops the location text; a zero
                // count gets its own text.
                if (title != null)
                {
                    location = "";
                    status = title;
                    if (totalShips == 0)
                    {
                        number = StringDB.LOC[578];
                    }
                    else
                    {
                        number = totalShips + ((totalShips > 1) ? StringDB.LOC[579] : StringDB.LOC[580]) + ":";
                    }
                }
                else if (fleet != null)
                {
                    // Fleet status depends on movement: retreating, moving, or on a shuttle run
                    // while moving, or parked with or without a shuttle run. Auto-control wraps
                    // the status in a format string.
                    bool isMoving = true;
                    if (fleet.Pos != fleet.Destination)
                    {
                        if (fleet.Retreating)
                        {
                            status = StringDB.LOC[581];
                        }
                        else if (fleet.ShuttleRun == null)
                        {
                            status = StringDB.LOC[582];
                        }
                        else
                        {
                            status = StringDB.LOC[583] + fleet.ShuttleRun.GetRunsCountDesc() + " ";
                        }
                    }
                    else 
                    {
                        isMoving = false;
                        if (fleet.ShuttleRun != null)
                        {
                            status = StringDB.LOC[584] + fleet.ShuttleRun.GetRunsCountDesc() + " ";
                        }
                        else
                        {
                            status = StringDB.LOC[584];
                        }
                    }
                    if (fleet.Autocontrolled)
                    {
                        status = string.Format(StringDB.LOC[585], status);
                    }
                    number = totalShips + ((totalShips > 1) ? StringDB.LOC[580] : StringDB.LOC[579]) + ":";
                    // Exploring a wormhole replaces the status and drops the location. A parked
                    // fleet shows no location. A moving fleet names the matched star, or the raw
                    // destination, and appends text that depends on whether the destination is
                    // exactly that star.
                    if (fleet.ExploreWormhole)
                    {
                        status = StringDB.LOC[586];
                        location = "";
                    }
                    else if (!isMoving)
                    {
                        location = "";
                    }
                    else if (s != null)
                    {
                        location = fleet.Player.NameForLocation(s.Pos);

                        if (fleet.Destination == s.Pos)
                        {
                            status = status+StringDB.LOC[587];
                        }
                        else
                        {
                            status = status+StringDB.LOC[588];
                        }
                    }
                    else
                    {
                        location = fleet.Player.NameForLocation(fleet.Destination);
                        status = status+StringDB.LOC[587];
                    }
                }
                else
                {
                    // With neither a title nor a fleet, only a count is shown, with separate text
                    // for zero, one and more ships.
                    status = "";
                    location = "";
                    if (totalShips == 0)
                    {
                        number =StringDB.LOC[589];
                    }
                    else
                    {
                        number = totalShips + ((totalShips == 1) ? StringDB.LOC[590] : StringDB.LOC[591]);
                    }
                }

                g.DrawString(number, brightStyle.font, brightStyle.brush, loc.X, loc.Y);
                loc.X = loc.X + g.MeasureString(number, brightStyle.font).Width;
                // The status begins 10 pixels after the measured width of the count.
                loc.X += 10;
                g.DrawString(status + location, normalStyle.font, normalStyle.brush, loc.X, loc.Y);
            }
            // Entries start below the header's height; titleHeight is 0 without a header, so they
            // start at the top.
            int upTo = titleHeight + r.Y;
            Rectangle tr;
            if (Expanded)
            {
                tr = r;
                foreach (ShipListEntry sle in shipEntries)
                {
                    tr.Y = upTo;
                    sle.Paint(g, tr);
                    upTo += sle.Height;
                }
            }
        }

        /// <summary>
        /// Header height plus every entry's height when expanded; a collapsed list is just its
        /// header, and Paint and PositionControls stack entries with the same figures.
        /// </summary>
        public int Height
        {
            get 
            {
                int total = titleHeight;
                if (Expanded)
                {
                    foreach (ShipListEntry sle in shipEntries)
                    {
                        total += sle.Height;
                    }
                }
                return total;
            }
        }

        #endregion
    }
}

/*
 * Lets the user spend each side's points on ships, ground units, planetary defences and
 * technologies for a custom battle, then saves the setup and starts the battle. Choices live in
 * the shared CustomBattleData. selectedItems has one list per player slot (0 and 1 attack, 2 and 3
 * defend) and technologies has one list per side, while moneyLeft tracks what each side may still
 * spend. Clicks on choice icons, buy buttons and selected-item icons change those lists and
 * moneyLeft together, then refresh the scroll panels and repaint the points. A computer pick fills
 * a side with weighted random purchases, and InitBattle hands the result to CreateNewBattle before
 * StartBattle runs from the loading screen.
 */
using System;
using System.Collections.Generic;
using Armada2526.SharedUI;
using System.Windows.Forms;
using System.Drawing;
using Armada2526.CoreTypes;
using Armada2526.CoreGame;
using static Armada2526.Campaign.NewGame;
using Armada2526.Sound;
using Armada2526.Battle;
using Armada2526.Battle.UI;
using Cydato;
using Cydato.Forms;
using Armada2526.CampaignUI;
using Armada2526.CampaignAI;
using System.IO;
using System.Xml.Serialization;

namespace Armada2526.FrontEnd
{
    internal class ChooseForcesControl : FrontEndControlBase
    {
        /// <summary>
        /// Gives the weight an item gets in ComputerChooseItems; an item whose weight is zero or
        /// less is never added to the random list.
        /// </summary>
        private delegate int EvaluateItem<T>(T item);
        private ImageButton okButton, backButton, saveButton;
        /// <summary>
        /// In ship mode shipPanel shows ship choices, and in tech mode it shows technology choices.
        /// defensePanel shows defences and ground units. selectedItems shows what both players of
        /// the current side have bought, and techItems shows the side's bought technologies.
        /// </summary>
        private DescriptorScrollPanel shipPanel, defensePanel, selectedItems, techItems;
        private ImageButton selectAttackerButton, selectDefenderButton, buy1Button, buy5Button, buy10Button,
            clearButton, computerPickButton, shipSelectButton, techSelectButton;
        /// <summary>
        /// Loaded once in the static constructor and shared by every instance; OnPaint draws them
        /// to mark the chosen player slot and the chosen side.
        /// </summary>
        private static Bitmap playerSymbolHighlight, sideSymbolHighlight;

        /// <summary>
        /// Holds one entry per setup.Factions slot, with null for an empty slot, so an index here
        /// is the same player index that setup.selectedItems uses.
        /// </summary>
        private List<Player> players = new List<Player>();
        /// <summary>
        /// Points still to spend, indexed by side (0 attacker, 1 defender). Purchases subtract and
        /// refunds add back. It can fall below zero when a loaded setup already costs more than the
        /// limit, because InitMoney subtracts without a check.
        /// </summary>
        private int[] moneyLeft = new int[2];
        /// <summary>
        /// selectionPlayer is the player slot (0 to 3) whose faction fills the choice panels and
        /// who receives purchases; currentSide is 0 for the attacker and 1 for the defender.
        /// </summary>
        private int selectionPlayer = 0, currentSide = 0;
        /// <summary>
        /// The choice icon last left-clicked in a choice panel; the buy 1, 5 and 10 buttons act on
        /// it and do nothing while it is null.
        /// </summary>
        private ProductionItemViewer currentlySelected = null;
        /// <summary>
        /// Starts as None so that the constructor's SetMode(Mode.SelectShips) is not skipped by
        /// SetMode's same-mode check.
        /// </summary>
        private Mode currentMode = Mode.None;
        private enum Mode { SelectShips, SelectTech, None };

        /// <summary>
        /// Static so that the static StartBattle, run later from the loading screen, can reach the
        /// setup; each new instance replaces it.
        /// </summary>
        private static CustomBattleData setup;

        static ChooseForcesControl()
        {
            playerSymbolHighlight = Armada.imageManager.LoadFile("@playerSymbolHighlight");
            sideSymbolHighlight = Armada.imageManager.LoadFile("@sideSymbolHighlight");
        }

        public ChooseForcesControl(ArmadaFullScreenControl fs, CustomBattleData cbd)
            : base("ChooseForces", StringDB.LOC[0], fs)
        {
            setup = cbd;

            // The order matters: InitMoney and CreatePlayers must run before SetMode. Building the
            // choice panels looks up players[selectionPlayer], and CheckAllowedItems compares
            // costs against moneyLeft.
            this.SuspendLayout();
            CreateButtons();
            CreatePanels();
            InitMoney();
            CreatePlayers();
            SetMode(Mode.SelectShips);
            // These two fill the selected-items and technology panels from whatever the setup
            // already holds for the attacker side, such as a loaded setup.
            FillSelectedItemsViewer();
            FillTechItemsPanel();
            this.ResumeLayout();
        }

        #region UI CREATION
        private void CreateButtons()
        {
            // Each button takes its image from the descriptor under its own key and its position
            // from a matching point.
            okButton = Descriptor.CreateButton("OKButton");
            okButton.Location = Descriptor.GetPoint("OkButtonPos");
            string ttText = StringDB.LOC[1];
            okButton.ToolTipText = TaggedTextRenderer.WrapString(ttText, 60);
            okButton.Click += nextButton_Click;
            Controls.Add(okButton);

            backButton = Descriptor.CreateButton("BackButton");
            backButton.Location = Descriptor.GetPoint("BackButtonPos");
            backButton.ToolTipText = StringDB.LOC[2];
            backButton.Click += backButton_Click;
            Controls.Add(backButton);

            saveButton = Descriptor.CreateButton("SaveButton");
            saveButton.Location = Descriptor.GetPoint("SaveButtonPos");
            saveButton.ToolTipText = StringDB.LOC[3];
            saveButton.Click += saveButton_Click;
            Controls.Add(saveButton);

            selectAttackerButton = Descriptor.CreateButton("SelectAttackerButton");
            selectAttackerButton.Location = Descriptor.GetPoint("SelectAttackerButtonPos");
            selectAttackerButton.ToolTipText = StringDB.LOC[4];
            selectAttackerButton.Click += selectAttackerButton_Click;
            Controls.Add(selectAttackerButton);

            selectDefenderButton = Descriptor.CreateButton("SelectDefenderButton");
            selectDefenderButton.Location = Descriptor.GetPoint("SelectDefenderButtonPos");
            selectDefenderButton.ToolTipText = StringDB.LOC[5];
            selectDefenderButton.Click += selectDefenderButton_Click;
            Controls.Add(selectDefenderButton);

            buy1Button = Descriptor.CreateButton("Buy1Button");
            buy1Button.Location = Descriptor.GetPoint("Buy1ButtonPos");
            buy1Button.ToolTipText = StringDB.LOC[6];
            buy1Button.Click += buy1Button_Click;
            Controls.Add(buy1Button);

            buy5Button = Descriptor.CreateButton("Buy5Button");
            buy5Button.Location = Descriptor.GetPoint("Buy5ButtonPos");
            buy5Button.ToolTipText = StringDB.LOC[7];
            buy5Button.Click += buy5Button_Click;
            Controls.Add(buy5Button);

            buy10Button = Descriptor.CreateButton("Buy10Button");
            buy10Button.Location = Descriptor.GetPoint("Buy10ButtonPos");
            buy10Button.ToolTipText = StringDB.LOC[8];
            buy10Button.Click += buy10Button_Click;
            Controls.Add(buy10Button);

            clearButton = Descriptor.CreateButton("ClearButton");
            clearButton.Location = Descriptor.GetPoint("ClearButtonPos");
            clearButton.ToolTipText = StringDB.LOC[9];
            clearButton.Click += clearButton_Click;
            Controls.Add(clearButton);

            computerPickButton = Descriptor.CreateButton("ComputerPickButton");
            computerPickButton.Location = Descriptor.GetPoint("ComputerPickButtonPos");
            computerPickButton.ToolTipText = StringDB.LOC[10];
            computerPickButton.Click += computerPickButton_Click;
            Controls.Add(computerPickButton);

            shipSelectButton = Descriptor.CreateButton("ShipSelectButton");
            shipSelectButton.Location = Descriptor.GetPoint("ShipSelectButtonPos");
            shipSelectButton.ToolTipText = StringDB.LOC[11];
            shipSelectButton.Click += shipSelectButton_Click;
            Controls.Add(shipSelectButton);

            techSelectButton = Descriptor.CreateButton("TechSelectButton");
            // The tech button uses ShipSelectButtonPos too. The two buttons share one spot, and
            // SetMode shows only the one that switches to the other mode.
            techSelectButton.Location = Descriptor.GetPoint("ShipSelectButtonPos");
            techSelectButton.ToolTipText = StringDB.LOC[12];
            techSelectButton.Click += techSelectButton_Click;
            // Starts hidden; the constructor's SetMode(Mode.SelectShips) then hides the ship
            // button and shows this one.
            techSelectButton.Hide();
            Controls.Add(techSelectButton);
        }

        private void CreatePanels()
        {
            // All four panels use the same "ChooseForces\\ItemPanel" descriptor and differ only in
            // the area they occupy.
            shipPanel = new DescriptorScrollPanel("ChooseForces\\ItemPanel");
            shipPanel.Location = Descriptor.GetArea("ShipPanelArea").Location;
            shipPanel.Size = Descriptor.GetArea("ShipPanelArea").Size;
            Controls.Add(shipPanel);

            defensePanel = new DescriptorScrollPanel("ChooseForces\\ItemPanel");
            defensePanel.Location = Descriptor.GetArea("DefensePanelArea").Location;
            defensePanel.Size = Descriptor.GetArea("DefensePanelArea").Size;
            Controls.Add(defensePanel);

            selectedItems = new DescriptorScrollPanel("ChooseForces\\ItemPanel");
            selectedItems.Location = Descriptor.GetArea("SelectedItemsArea").Location;
            selectedItems.Size = Descriptor.GetArea("SelectedItemsArea").Size;
            Controls.Add(selectedItems);

            techItems = new DescriptorScrollPanel("ChooseForces\\ItemPanel");
            techItems.Location = Descriptor.GetArea("TechItemsArea").Location;
            techItems.Size = Descriptor.GetArea("TechItemsArea").Size;
            Controls.Add(techItems);
        }

        #endregion
        #region INIT
        /// <summary>
        /// Rebuilds the remaining points from the limits minus everything the setup already holds,
        /// so a loaded setup starts with the right balance. Technologies are charged by side; item
        /// lists 0 and 1 are charged to the attacker and lists 2 and 3 to the defender. Example: an
        /// attacker limit of 1000, one technology at 150 and three ships at 100 in list 1 leave
        /// 1000 - 150 - 300 = 550.
        /// </summary>
        private void InitMoney()
        {
            moneyLeft[0] = setup.PointLimitAttacker;
            moneyLeft[1] = setup.PointLimitDefender;

            for (int i = 0; i < 2; i++)
            {
                foreach (TechnologyItem ti in setup.technologies[i])
                    moneyLeft[i] -= ti.CustomBattleCost;
            }

            foreach (Pair<MilitaryProductionItem, int> p in setup.selectedItems[0])
                moneyLeft[0] -= p.first.CustomBattleCost * p.second;
            foreach (Pair<MilitaryProductionItem, int> p in setup.selectedItems[1])
                moneyLeft[0] -= p.first.CustomBattleCost * p.second;
            foreach (Pair<MilitaryProductionItem, int> p in setup.selectedItems[2])
                moneyLeft[1] -= p.first.CustomBattleCost * p.second;
            foreach (Pair<MilitaryProductionItem, int> p in setup.selectedItems[3])
                moneyLeft[1] -= p.first.CustomBattleCost * p.second;
        }

        /// <summary>
        /// Builds players parallel to setup.Factions and marks as AI every player on the side the
        /// user does not control.
        /// </summary>
        private void CreatePlayers()
        {
            int i = 0;
            selectionPlayer = 0;
            for (int j = 0; j < setup.Factions.Length; j++)
            {
                Player p;
                NewPlayer np = setup.Factions[j];
                if (np == null)
                {
                    players.Add(null);
                    continue;
                }
                // The second argument counts only filled slots. For factions [A, null, B, C], the
                // players get 0, 1 and 2, while the list holds A, null, B, C.
                players.Add(p = new Player(np, i++));
                bool isAttacker = (j < 2);
                bool ai = false;
                // With ControlAttacker set, slots 2 and 3 become AI; otherwise slots 0 and 1 do.
                if (setup.ControlAttacker)
                {
                    if (!isAttacker)
                        ai = true;
                }
                else
                {
                    if (isAttacker)
                        ai = true;
                }
                p.AI = ai;
            }
        }

        /// <summary>
        /// Fills shipPanel with the ship types open to the selection player's faction, most
        /// expensive first; negating the comparison turns the ascending cost order around.
        /// </summary>
        void CreateShipChoices()
        {
            List<ShipType> shipTypes = GetValidShipTypes(selectionPlayer);
            List<ProductionItem> allShips = new List<ProductionItem>();
            foreach (ShipType st in shipTypes)
                allShips.Add(st);
            allShips.Sort(delegate(ProductionItem x, ProductionItem y)
            {
                return -Comparer<int>.Default.Compare(x.CustomBattleCost, y.CustomBattleCost);
            });
            AddItems(shipPanel, allShips);
        }

        /// <summary>
        /// Fills defensePanel only when the battle has a planet. Defences are added for the
        /// defender side only, then ground units for either side. Each block is sorted by cost,
        /// highest first, and defences come before ground units. With no planet, the panel gets an
        /// empty list.
        /// </summary>
        void CreateDefenseAndGroundChoices()
        {
            List<ProductionItem> allDefense = new List<ProductionItem>(), allGround = new List<ProductionItem>();
            if(setup.planetType != null)
            {
                if (currentSide == 1)
                {
                    List<DefenceType> defenseTypes = GetValidDefenceTypes(selectionPlayer);
                    foreach (DefenceType dt in defenseTypes)
                        allDefense.Add(dt);
                }
                allDefense.Sort(delegate(ProductionItem x, ProductionItem y)
                {
                    return -Comparer<int>.Default.Compare(x.CustomBattleCost, y.CustomBattleCost);
                });
                {
                    List<GroundUnitType> groundTypes = GetValidGroundUnitTypes(selectionPlayer);
                    foreach (GroundUnitType gut in groundTypes)
                        allGround.Add(gut);
                    allGround.Sort(delegate(ProductionItem x, ProductionItem y)
                    {
                        return -Comparer<int>.Default.Compare(x.CustomBattleCost, y.CustomBattleCost);
                    });
                }
            }


            allDefense.AddRange(allGround);


            AddItems(defensePanel, allDefense);
        }

        /// <summary>
        /// Tech choices go into shipPanel, which is why CheckAllowedItems treats shipPanel's icons
        /// as TechnologyIconButton in tech mode.
        /// </summary>
        void CreateTechChoices()
        {
            List<TechnologyItem> techTypes = GetValidTechs(currentSide);
            AddItems(shipPanel, techTypes);
        }

        /// <summary>
        /// Returns the lowest development level among the technology's options, rounded up.
        /// Example: options at 3.0 then 2.5 first give 3, then 2.5 is lower than 3 and becomes
        /// ceil(2.5) = 3. A technology with no options returns int.MaxValue, so it fails any
        /// smaller tech limit.
        /// </summary>
        int GetTechLevel(TechnologyItem ti)
        {
            int lowest = int.MaxValue;
            foreach (TechnologyItem.DevelopmentOption sub in ti.DevelopmentOptions)
            {
                if (sub.Level < lowest)
                    lowest = (int)Math.Ceiling(sub.Level);
            }
            return lowest;
        }

        /// <summary>
        /// One row of a DescriptorScrollPanel: it holds the row's icon controls and lays them out
        /// side by side.
        /// </summary>
        class ItemViewer : IViewableListItem
        {
            public List<Control> items = new List<Control>();

            #region IViewableListItem Members

            /// <summary>
            /// The row is as tall as its tallest control; an empty row has height 0.
            /// </summary>
            public int Height
            {
                get
                {
                    int height = 0;
                    foreach (Control c in items)
                        height = Math.Max(height, c.Height);
                    return height;
                }
            }

            public IEnumerable<Control> Controls
            {
                get { return items; }
            }

            /// <summary>
            /// Places the controls left to right from the rectangle's top-left corner, each after
            /// the previous one's width. y never changes and the rectangle's width is not checked,
            /// so the callers' itemsPerRow alone limits a row's length.
            /// </summary>
            public void PositionControls(Rectangle r)
            {
                int x = 0, y = 0;
                foreach (Control c in items)
                {
                    c.Location = new Point(r.X + x, r.Y + y);
                    x += c.Width;
                }
            }

            /// <summary>
            /// Left empty: the row draws nothing itself, because its controls paint themselves.
            /// </summary>
            public void Paint(Graphics g, Rectangle r)
            {

            }

            #endregion
        }

        /// <summary>
        /// Lays out item icons in rows of as many icon widths as fit across the panel. Example: a
        /// 400-pixel panel with 64-pixel icons takes 400 / 64 = 6 per row, so 14 items make rows of
        /// 6, 6 and 2. The list always starts with one row, so an empty input still gives one empty
        /// row. If the panel is narrower than one icon, itemsPerRow is 0 and each item gets a row
        /// of its own after an empty first row.
        /// </summary>
        private void AddItems(DescriptorScrollPanel pn, List<ProductionItem> itemsToAdd)
        {
            int iconW = Descriptor.GetValue("PickIconWidth");
            int iconH = Descriptor.GetValue("PickIconHeight");

            int itemsPerRow = pn.Width / iconW;
            List<IViewableListItem> items = new List<IViewableListItem>();
            ItemViewer currentRow = new ItemViewer();
            items.Add(currentRow);
            foreach (ProductionItem pi in itemsToAdd)
            {
                if (currentRow.items.Count >= itemsPerRow)
                {
                    currentRow = new ItemViewer();
                    items.Add(currentRow);
                }
                ProductionItemViewer piv = new ProductionItemViewer(pi);
                piv.Size = new Size(iconW, iconH);
                currentRow.items.Add(piv);
                // A left click selects the icon and buys one; a right click opens ShipViewerPanel.
                // See piv_MouseDown.
                piv.MouseDown += piv_MouseDown;
                piv.Selectable = true;

                string title = pi.Name, prolog = string.Concat(StringDB.LOC[13], pi.CustomBattleCost, "</B>\n", pi.Description), defaultMessage = StringDB.LOC[14];
                string ttText = CommonUI.FormatToolTip(title, prolog, defaultMessage);
                piv.ToolTipText = ttText;
            }

            pn.ItemList = items;
        }

        /// <summary>
        /// Same row layout for technology choices. These buttons buy on Click through tib_Click,
        /// unlike the icons CreateTIB makes for techItems, which sell back on MouseClick.
        /// </summary>
        private void AddItems(DescriptorScrollPanel pn, List<TechnologyItem> itemsToAdd)
        {
            int iconW = Descriptor.GetValue("PickIconWidth");
            int iconH = Descriptor.GetValue("PickIconHeight");

            int itemsPerRow = pn.Width / iconW;
            List<IViewableListItem> items = new List<IViewableListItem>();
            ItemViewer currentRow = new ItemViewer();
            items.Add(currentRow);
            foreach (TechnologyItem pi in itemsToAdd)
            {
                if (currentRow.items.Count >= itemsPerRow)
                {
                    currentRow = new ItemViewer();
                    items.Add(currentRow);
                }
                TechnologyIconButton tib = new TechnologyIconButton(pi);
                tib.Size = new Size(iconW, iconH);
                currentRow.items.Add(tib);
                tib.Click += tib_Click;
                string loc = string.Concat("<B>", pi.Name, StringDB.LOC[15], pi.CustomBattleCost, "</B>\n", pi.Description, StringDB.LOC[16]);
                tib.ToolTipText = TaggedTextRenderer.WrapString(loc, 60);
            }

            pn.ItemList = items;
        }

        #endregion
        #region GAMEPLAY
        /// <summary>
        /// The purchase is recorded first, so the points shown, the enabled states and the
        /// selected-item counts all read the new state.
        /// </summary>
        private void BuyItem(MilitaryProductionItem pi, int number)
        {
            SelectItem(selectionPlayer, pi, number);
            InvalidateMoneyArea();
            CheckAllowedItems();
            UpdateSelectedItemsAfterAdd();
        }

        /// <summary>
        /// Charges the player's side and adds number to that player's entry for the item, matched
        /// by reference. The entry is created on the first purchase, so each item appears once per
        /// player. The budget is not checked here: the callers check it, and ComputerChooseItems
        /// offers only affordable items.
        /// </summary>
        private void SelectItem(int player, MilitaryProductionItem pi, int number)
        {
            // Slots 0 and 1 pay from side 0, and slots 2 and 3 pay from side 1.
            int side = (player < 2) ? 0 : 1;
            moneyLeft[side] -= pi.CustomBattleCost * number;
            Pair<MilitaryProductionItem, int> p = setup.selectedItems[player].Find
              (delegate(Pair<MilitaryProductionItem, int> x) { return x.first == pi; });
            if (p == null)
            {
                p = new Pair<MilitaryProductionItem, int>(pi, number);
                setup.selectedItems[player].Add(p);
            }
            else
                p.second += number;
        }

        /// <summary>
        /// Charges the current side, adds the technology to the side's list and appends its icon to
        /// techItems. CheckAllowedItems runs here before the technology is in the list, so
        /// tib_Click calls it again afterwards to grey the choice out as owned.
        /// </summary>
        private void BuyTech(TechnologyItem ti)
        {
            moneyLeft[currentSide] -= ti.CustomBattleCost;
            InvalidateMoneyArea();
            CheckAllowedItems();
            setup.technologies[currentSide].Add(ti);
            AddTech(ti);
        }

        /// <summary>
        /// Appends one icon to the last row of techItems, opening a new row when the last one is
        /// full, instead of rebuilding the panel. It needs techItems.ItemList to hold at least one
        /// ItemViewer, which FillTechItemsPanel always leaves.
        /// </summary>
        private void AddTech(TechnologyItem ti)
        {
            TechnologyIconButton tib = CreateTIB(ti);
            ItemViewer currentRow = techItems.ItemList[techItems.ItemList.Count - 1] as ItemViewer;
            int itemsPerRow = techItems.Width / Descriptor.GetValue("PickIconWidth");
            if (currentRow.items.Count >= itemsPerRow)
            {
                currentRow = new ItemViewer();
                techItems.ItemList.Add(currentRow);
                // Assigning the list to itself runs the ItemList setter again, so the panel takes
                // in the changed rows.
                techItems.ItemList = techItems.ItemList;
            }
            currentRow.items.Add(tib);
            techItems.ItemList = techItems.ItemList;
        }

        /// <summary>
        /// Builds the icon for a technology the side owns; its MouseClick handler,
        /// newTib_MouseClick, sells it back.
        /// </summary>
        private TechnologyIconButton CreateTIB(TechnologyItem ti)
        {
            TechnologyIconButton tib = new TechnologyIconButton(ti);
            int iconW = Descriptor.GetValue("PickIconWidth");
            int iconH = Descriptor.GetValue("PickIconHeight");
            tib.Size = new Size(iconW, iconH);
            string loc = string.Concat("<B>", ti.Name, StringDB.LOC[15], ti.CustomBattleCost, "</B>\n", ti.Description, StringDB.LOC[17]);
            tib.ToolTipText = TaggedTextRenderer.WrapString(loc, 60);
            tib.MouseClick += new MouseEventHandler(newTib_MouseClick);
            return tib;
        }

        /// <summary>
        /// A left click sells the technology back: it is removed from the side's list by reference,
        /// its cost is refunded and techItems is rebuilt from the list. The sound plays for any
        /// mouse button.
        /// </summary>
        void newTib_MouseClick(object sender, MouseEventArgs e)
        {
            Sound2D.PlaySFX("DefaultButton");
            if (e.Button == MouseButtons.Left)
            {
                TechnologyIconButton tib = sender as TechnologyIconButton;
                setup.technologies[currentSide].RemoveAll(delegate(TechnologyItem x)
                {
                    return x == tib.Item;
                });
                moneyLeft[currentSide] += tib.Item.CustomBattleCost;
                FillTechItemsPanel();
                InvalidateMoneyArea();
                CheckAllowedItems();
            }
        }

        /// <summary>
        /// Rebuilds techItems from the current side's technologies. The list always starts with one
        /// row so AddTech has a last row to append to, then the enabled states are refreshed.
        /// </summary>
        private void FillTechItemsPanel()
        {
            List<IViewableListItem> items = new List<IViewableListItem>();
            ItemViewer currentRow = new ItemViewer();
            items.Add(currentRow);
            int itemsPerRow = techItems.Width / Descriptor.GetValue("PickIconWidth");
            foreach (TechnologyItem ti in setup.technologies[currentSide])
            {
                if (currentRow.items.Count >= itemsPerRow)
                {
                    currentRow = new ItemViewer();
                    items.Add(currentRow);
                }
                currentRow.items.Add(CreateTIB(ti));
            }

            techItems.ItemList = items;
            CheckAllowedItems();
        }

        /// <summary>
        /// Updates the selectedItems panel after purchases without rebuilding it. For each entry in
        /// the current side's two player lists, it looks for the icon showing that item, appends a
        /// new icon if there is none, and sets the icon's count to the entry's. Icons are never
        /// removed here; removals go through FillSelectedItemsViewer instead.
        /// </summary>
        private void UpdateSelectedItemsAfterAdd()
        {
            // Side 0 covers lists 0 and 1, and side 1 covers lists 2 and 3.
            int side = currentSide * 2;

            for (int i = side; i <= side + 1; i++)
            {
                foreach (Pair<MilitaryProductionItem, int> p in setup.selectedItems[i])
                {
                    MilitaryItemViewer miv = null;
                    foreach (ItemViewer row in selectedItems.ItemList)
                    {
                        miv = row.items.Find(delegate(Control x) { return (x as MilitaryItemViewer).Item == p.first; }) as MilitaryItemViewer;
                        if (miv != null)
                            break;
                    }

                    if (miv == null)
                    {
                        // Created with count 0; the count is set below, the same way as for icons
                        // that already exist.
                        MilitaryItemViewer newmiv = CreateMilitaryItemViewer(p.first, 0);

                        // Relies on FillSelectedItemsViewer always leaving at least one row in the
                        // list.
                        ItemViewer currentRow = selectedItems.ItemList[selectedItems.ItemList.Count - 1] as ItemViewer;
                        int itemsPerRow = selectedItems.Width / Descriptor.GetValue("PickIconWidth");
                        if (currentRow.items.Count >= itemsPerRow)
                        {
                            currentRow = new ItemViewer();
                            selectedItems.ItemList.Add(currentRow);
                        }
                        currentRow.items.Add(newmiv);
                        selectedItems.ItemList = selectedItems.ItemList;
                        miv = newmiv;
                    }

                    if (miv.Count != p.second)
                        miv.Count = p.second;
                }
            }
        }

        /// <summary>
        /// Builds a selected-item icon showing the item and its count. In miv_MouseClick, a left
        /// click sells one back and a right click opens ShipViewerPanel.
        /// </summary>
        MilitaryItemViewer CreateMilitaryItemViewer(MilitaryProductionItem item, int num)
        {
            MilitaryItemViewer miv = new MilitaryItemViewer(item, num, null);
            miv.TextStyle = Descriptor.GetTextStyle("SelectedNumberStyle");
            miv.MouseClick += miv_MouseClick;
            string tt = CommonUI.FormatToolTip(item.Name, item.Description, StringDB.LOC[18]);
            miv.ToolTipText = tt;
            return miv;
        }

        /// <summary>
        /// A left click sells one unit back: the entry is looked up in the side's first player
        /// list, then the second, one cost is refunded and the count drops by one. When the last
        /// unit goes, the entry is removed and the whole panel is rebuilt, since
        /// UpdateSelectedItemsAfterAdd never removes icons. A right click shows the item with the
        /// side's chosen technology capabilities.
        /// </summary>
        void miv_MouseClick(object sender, MouseEventArgs e)
        {
            MilitaryItemViewer miv = sender as MilitaryItemViewer;
            if (e.Button == MouseButtons.Left)
            {
                Sound2D.PlaySFX("DefaultButton");
                Pair<MilitaryProductionItem, int> p = null;
                int index = currentSide * 2;
                p = setup.selectedItems[index].Find(delegate(Pair<MilitaryProductionItem, int> x) { return x.first == miv.Item; });
                if (p == null)
                    p = setup.selectedItems[index + 1].Find(delegate(Pair<MilitaryProductionItem, int> x) { return x.first == miv.Item; });
                moneyLeft[currentSide] += miv.Item.CustomBattleCost;
                InvalidateMoneyArea();
                if (p.second == 1)
                {
                    // Remove is called on both lists because the code does not track which one
                    // holds the entry; on the list without it, the call changes nothing.
                    setup.selectedItems[index].Remove(p);
                    setup.selectedItems[index + 1].Remove(p);
                    FillSelectedItemsViewer();
                }
                else
                {
                    p.second--;
                    miv.Count -= 1;
                    CheckAllowedItems();
                }
            }
            else if (e.Button == MouseButtons.Right)
            {
                ShipViewerPanel.Show(miv.Item as MilitaryProductionItem, GetChosenTechCaps());
            }
        }

        /// <summary>
        /// Collects the capabilities of every technology the current side has bought; the result is
        /// passed to ShipViewerPanel.
        /// </summary>
        private CapabilityList GetChosenTechCaps()
        {
            CapabilityList techCaps = new CapabilityList(10);
            foreach (TechnologyItem ti in setup.technologies[currentSide])
            {
                foreach (Capability capa in ti.Capabilities)
                    techCaps.Add(capa);
            }
            return techCaps;
        }

        /// <summary>
        /// Updates which choices the current side can still buy. In ship mode shipPanel holds
        /// ProductionItemViewer icons, and in tech mode it holds TechnologyIconButton icons.
        /// currentMode must therefore match what shipPanel was last filled with, or the loop casts
        /// fail; SetMode refills the panel before calling this. A technology is greyed if it is
        /// unaffordable, already owned, or useless by CheckTechUseless.
        /// </summary>
        private void CheckAllowedItems()
        {
            if (currentMode == Mode.SelectShips)
            {
                foreach (ItemViewer row in shipPanel.ItemList)
                {
                    foreach (ProductionItemViewer piv in row.items)
                    {
                        bool ok = piv.Item.CustomBattleCost <= moneyLeft[currentSide];
                        if (piv.Enabled != ok)
                            piv.Enabled = ok;
                    }
                }
            }
            else
            {
                foreach (ItemViewer row in shipPanel.ItemList)
                {
                    foreach (TechnologyIconButton tib in row.items)
                    {
                        bool ok = true;
                        if (tib.Item.CustomBattleCost > moneyLeft[currentSide])
                            ok = false;
                        if (setup.technologies[currentSide].Contains(tib.Item))
                            ok = false;
                        if (ok && CheckTechUseless(currentSide, tib.Item))
                            ok = false;
                        // Greyed equal to ok means the state is wrong: greyed but allowed, or not
                        // greyed but disallowed. Only then is it flipped and the button repainted.
                        if (tib.Greyed == ok)
                        {
                            tib.Greyed = !ok;
                            tib.Invalidate();
                        }
                    }
                }
            }

            // defensePanel is checked in both modes; in tech mode it holds an empty list.
            foreach (ItemViewer row in defensePanel.ItemList)
            {
                foreach (ProductionItemViewer piv in row.items)
                {
                    bool ok = piv.Item.CustomBattleCost <= moneyLeft[currentSide];
                    if (piv.Enabled != ok)
                        piv.Enabled = ok;
                }
            }
        }

        /// <summary>
        /// Repaints only the descriptor's MoneyArea, where OnPaint draws the points left.
        /// </summary>
        private void InvalidateMoneyArea()
        {
            this.Invalidate(Descriptor.GetArea("MoneyArea"));
        }
        #endregion
        #region EVENTHANDLERS AND DISPLAY OPERATIONS
        /// <summary>
        /// Rebuilds selectedItems from scratch with one icon per entry in the current side's two
        /// player lists, the first player's entries first. The list always starts with one row, so
        /// UpdateSelectedItemsAfterAdd can append to the last row.
        /// </summary>
        private void FillSelectedItemsViewer()
        {
            List<IViewableListItem> items = new List<IViewableListItem>();
            int iconW = Descriptor.GetValue("PickIconWidth");
            int itemsPerRow = selectedItems.Width / iconW;
            ItemViewer currentRow = new ItemViewer();
            items.Add(currentRow);
            int index = currentSide * 2;

            for (int i = index; i <= index + 1; i++)
            {
                foreach (Pair<MilitaryProductionItem, int> p in setup.selectedItems[i])
                {
                    if (currentRow.items.Count >= itemsPerRow)
                    {
                        currentRow = new ItemViewer();
                        items.Add(currentRow);
                    }
                    MilitaryItemViewer miv = CreateMilitaryItemViewer(p.first, p.second);
                    currentRow.items.Add(miv);
                }
            }
            selectedItems.ItemList = items;
        }

        /// <summary>
        /// Switches the player whose faction fills the choice panels and who receives purchases,
        /// and refills the panels for the current mode. The selected choice is cleared because its
        /// icon is replaced, so the buy buttons wait for a new click.
        /// </summary>
        private void SetNewSelectionPlayer(int np)
        {
            currentlySelected = null;
            selectionPlayer = np;
            if (currentMode == Mode.SelectShips)
            {
                CreateDefenseAndGroundChoices();
                CreateShipChoices();
            }
            else
                CreateTechChoices();
            this.Invalidate();
        }

        /// <summary>
        /// Switches between ship and tech choices; calling it with the current mode does nothing.
        /// Ship mode shows the tech button and fills the ship and defence panels. Tech mode shows
        /// the ship button, fills shipPanel with technologies and empties defensePanel.
        /// CheckAllowedItems runs only after shipPanel is refilled, because it casts the panel's
        /// icons by mode.
        /// </summary>
        private void SetMode(Mode mode)
        {
            if (mode == currentMode)
                return;

            currentMode = mode;
            if (mode == Mode.SelectShips)
            {
                shipSelectButton.Hide();
                techSelectButton.Show();
                CreateDefenseAndGroundChoices();
                CreateShipChoices();
            }
            else
            {
                shipSelectButton.Show();
                techSelectButton.Hide();
                CreateTechChoices();
                defensePanel.ItemList = new List<IViewableListItem>();
            }

            currentlySelected = null;
            CheckAllowedItems();
            this.Invalidate();
        }

        /// <summary>
        /// Selects a side and its first player slot (0 or 2). It then rebuilds the selected-items
        /// and technology panels, since both show only the current side.
        /// </summary>
        private void SelectSide(int s)
        {
            currentSide = s;
            if (s == 0)
                SetNewSelectionPlayer(0);
            else
                SetNewSelectionPlayer(2);
            FillSelectedItemsViewer();
            FillTechItemsPanel();
            this.Invalidate();
        }

        /// <summary>
        /// Readies the setup for battle. Slots 0 and 2 are always included, and slots 1 and 3 when
        /// present. A side with no items in either player list gets a computer pick first, so the
        /// technologies it picks are handed out below. Every player's technologies are cleared and
        /// replaced with the side's chosen ones, marked as held from the start, before
        /// CreateNewBattle builds the battle from the two groups.
        /// </summary>
        private void InitBattle()
        {
            List<Player> attackers = new List<Player>(), defenders = new List<Player>();
            attackers.Add(players[0]);
            if (players[1] != null)
                attackers.Add(players[1]);
            defenders.Add(players[2]);
            if (players[3] != null)
                defenders.Add(players[3]);

            if (setup.selectedItems[0].Count == 0 && setup.selectedItems[1].Count == 0)
                ComputerPickForces(0);
            if (setup.selectedItems[2].Count == 0 && setup.selectedItems[3].Count == 0)
                ComputerPickForces(1);

            foreach (Player p in attackers)
                p.ClearTech();
            foreach (Player p in defenders)
                p.ClearTech();

            for (int i = 0; i < 2; i++)
            {
                foreach (TechnologyItem ti in setup.technologies[i])
                {
                    if (i == 0)
                    {
                        foreach (Player p in attackers)
                            p.AddTechnology(ti, Player.InventionRecord.InventionMethod.Start);
                    }
                    else
                    {
                        foreach (Player p in defenders)
                            p.AddTechnology(ti, Player.InventionRecord.InventionMethod.Start);
                    }
                }
            }

            setup.CreateNewBattle(attackers, defenders);
        }

        /// <summary>
        /// Checks that each present attacking player has assault ships for its ground units.
        /// Requirements per transport size are reduced by ships of exactly that capacity. The first
        /// size from 1 up that is still above zero is reported with the faction's short name, and
        /// returning false stops the Next button. Example: three size-2 units give [0, 0, 3]; two
        /// ships of capacity 2 leave [0, 0, 1], so spot is 2 and a warning appears.
        /// </summary>
        private bool CheckAttackerTransports()
        {
            for (int player = 0; player < 2; player++)
            {
                if (setup.Factions[player] != null)
                {
                    List<int> transportReqs = GetTransportRequirements(player);
                    ReduceTransportRequirementsByMet(transportReqs, player);
                    int spot = 0;
                    for (int i = 1; i < transportReqs.Count; i++)
                    {
                        if (transportReqs[i] > 0)
                        {
                            spot = i;
                            break;
                        }
                    }
                    if (spot > 0)
                    {
                        string warning = string.Format(StringDB.LOC[19], setup.Factions[player].faction.ShortName, spot);
                        NotificationDialog.Show(StringDB.LOC[20], warning);
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Subtracts each ship's count from the requirement at its transport capacity. Only exact
        /// matches count: a ship whose capacity is 0, or not below the list's length, changes
        /// nothing. A requirement can go negative, which the caller's "above zero" test treats as
        /// met.
        /// </summary>
        private void ReduceTransportRequirementsByMet(List<int> transportReqs, int player)
        {
            ShipType st;
            foreach (Pair<MilitaryProductionItem, int> p in setup.selectedItems[player])
            {
                st = p.first as ShipType;
                if (st != null && st.TransportCapacity > 0 && transportReqs.Count > st.TransportCapacity)
                    transportReqs[st.TransportCapacity] -= p.second;
            }
        }
        #endregion
        #region EVENTS
        /// <summary>
        /// Runs from the loading screen through LoadingScreenLoader, which is why it is static and
        /// reads the static setup. It disposes any battle still open, sets the game's player list
        /// from setup.players, then builds the battle and its main panel and hands over the loading
        /// screen's next screen. It moves to the battle screen and only then begins the battle.
        /// </summary>
        public static void StartBattle(LoadingScreen ls)
        {
            if (Battle.Battle.Current != null)
                Battle.Battle.Current.Dispose();

            Game.players = new List<Player>();
            Game.players.AddRange(setup.players);

            Armada2526.Battle.Battle b = new Armada2526.Battle.Battle(setup, null);
            Game.DifficultyLevel = setup.Difficulty;
            MainBattlePanel mb = new MainBattlePanel(b);
            b.MainBattlePanel = mb;
            mb.NextScreen = ls.FSControl.NextScreen;
            Armada.Form.TickProgress(10);
            ls.FSControl.GotoScreen(mb, true);
            b.BeginBattle();
        }

        private void techSelectButton_Click(object sender, EventArgs e)
        {
            SetMode(Mode.SelectTech);
        }

        private void shipSelectButton_Click(object sender, EventArgs e)
        {
            SetMode(Mode.SelectShips);
        }

        /// <summary>
        /// Adds computer picks for the current side to what it already has rather than replacing
        /// it. It then refreshes both selection panels, the enabled states and the points.
        /// </summary>
        private void computerPickButton_Click(object sender, EventArgs e)
        {
            ComputerPickForces(currentSide);
            UpdateSelectedItemsAfterAdd();
            FillTechItemsPanel();
            CheckAllowedItems();
            InvalidateMoneyArea();
        }

        /// <summary>
        /// Empties both player lists and the technologies of the current side, so the remaining
        /// points go straight back to the side's full limit.
        /// </summary>
        private void clearButton_Click(object sender, EventArgs e)
        {
            int index = currentSide * 2;
            setup.selectedItems[index].Clear();
            setup.selectedItems[index + 1].Clear();
            setup.technologies[currentSide].Clear();
            if (currentSide == 0)
                moneyLeft[0] = setup.PointLimitAttacker;
            else
                moneyLeft[1] = setup.PointLimitDefender;
            Invalidate();
            FillSelectedItemsViewer();
            FillTechItemsPanel();
            CheckAllowedItems();
        }

        /// <summary>
        /// Buys up to ten of the selected item, as many as the points allow. Example: 250 points
        /// left and a cost of 40 give 250 / 40 = 6, so six are bought. The division does not meet a
        /// zero cost, because the choice lists leave out items whose cost is 0.
        /// </summary>
        private void buy10Button_Click(object sender, EventArgs e)
        {
            if (currentlySelected != null)
            {
                ProductionItemViewer piv = currentlySelected;
                if (moneyLeft[currentSide] < piv.Item.CustomBattleCost)
                {
                    Sound2D.PlaySFX("CampaignMoveFail");
                    return;
                }
                int res = moneyLeft[currentSide] / piv.Item.CustomBattleCost;
                if (res > 10)
                    res = 10;
                BuyItem(piv.Item as MilitaryProductionItem, res);
            }
        }

        /// <summary>
        /// Same as the ten button with a cap of five: 250 points at 40 each would allow 6, capped
        /// to 5.
        /// </summary>
        private void buy5Button_Click(object sender, EventArgs e)
        {
            if (currentlySelected != null)
            {
                ProductionItemViewer piv = currentlySelected;
                if (moneyLeft[currentSide] < piv.Item.CustomBattleCost)
                {
                    Sound2D.PlaySFX("CampaignMoveFail");
                    return;
                }
                int res = moneyLeft[currentSide] / piv.Item.CustomBattleCost;
                if (res > 5)
                    res = 5;
                BuyItem(piv.Item as MilitaryProductionItem, res);
            }
        }

        /// <summary>
        /// Buys a single unit of the selected item if the side can afford it, otherwise plays the
        /// failure sound.
        /// </summary>
        private void buy1Button_Click(object sender, EventArgs e)
        {
            if (currentlySelected != null)
            {
                ProductionItemViewer piv = currentlySelected;
                if (moneyLeft[currentSide] < piv.Item.CustomBattleCost)
                {
                    Sound2D.PlaySFX("CampaignMoveFail");
                    return;
                }
                BuyItem(piv.Item as MilitaryProductionItem, 1);
            }
        }

        private void selectDefenderButton_Click(object sender, EventArgs e)
        {
            SelectSide(1);
        }

        private void selectAttackerButton_Click(object sender, EventArgs e)
        {
            SelectSide(0);
        }

        /// <summary>
        /// Runs InitBattle first, so the saved setup already holds any computer picks and the
        /// technologies given to the players.
        /// </summary>
        private void saveButton_Click(object sender, EventArgs e)
        {
            InitBattle();
            SaveCustomBattleSetupDialog cbsu = new SaveCustomBattleSetupDialog(setup);
            cbsu.ShowDialog();
            cbsu.Close();
        }

        /// <summary>
        /// Goes to FSControl's next screen without starting a battle.
        /// </summary>
        private void backButton_Click(object sender, EventArgs e)
        {
            FSControl.GotoNextScreen(true);
        }

        /// <summary>
        /// Stops if attacking ground units lack transport. Otherwise it readies the battle and
        /// saves the setup as LastCustomBattle.xml in the user's custom battle folder. It then
        /// builds a loading screen whose loader runs StartBattle and makes a fresh
        /// CustomBattleControl the screen that follows it.
        /// </summary>
        private void nextButton_Click(object sender, EventArgs e)
        {
            if (!CheckAttackerTransports())
                return;

            InitBattle();

            string fname = "LastCustomBattle.xml";
            string path = Path.Combine(Armada.UserCustomBattlePath, fname);
            setup.Save(path);

            FrontEndBackground lastInvoker = new FrontEndBackground();
            LoadingScreenLoader load = new LoadingScreenLoader(StartBattle);
            BattleLoadingScreen bls = new BattleLoadingScreen("BattleLoadingScreen", lastInvoker, load);
            lastInvoker.AddCenteredControl(bls);
            // FSControl.NextScreen is cast to FrontEndBackground, and its old controls are cleared
            // before the new CustomBattleControl is added.
            FrontEndBackground nextScreen = FSControl.NextScreen as FrontEndBackground;
            nextScreen.Controls.Clear();
            nextScreen.AddCenteredControl(new CustomBattleControl(nextScreen));
            lastInvoker.NextScreen = nextScreen;
            FSControl.GotoScreen(lastInvoker, false);
        }

        /// <summary>
        /// Clicks on the first player symbol area pick the side's first player, and clicks on the
        /// second area pick its second player; the second area does nothing when that slot is
        /// empty.
        /// </summary>
        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (e.Button == MouseButtons.Left)
            {
                Rectangle r1 = Descriptor.GetArea("PlayerSymbolArea1");
                if (r1.Contains(e.Location))
                {
                    if (currentSide == 0)
                        SetNewSelectionPlayer(0);
                    else
                        SetNewSelectionPlayer(2);
                }
                else
                {
                    if (Descriptor.GetArea("PlayerSymbolArea2").Contains(e.Location))
                    {
                        if (currentSide == 0 && players[1] != null)
                            SetNewSelectionPlayer(1);
                        else
                        {
                            if (currentSide == 1 && players[3] != null)
                                SetNewSelectionPlayer(3);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Buys a clicked technology choice unless it is greyed. The second CheckAllowedItems runs
        /// after BuyTech has added the technology, so the choice now greys out as owned.
        /// </summary>
        void tib_Click(object sender, EventArgs e)
        {
            TechnologyIconButton tib = sender as TechnologyIconButton;
            if (tib.Greyed)
            {
                Sound2D.PlaySFX("CampaignMoveFail");
                return;
            }
            BuyTech(tib.Item);
            CheckAllowedItems();
        }

        /// <summary>
        /// A left click makes the icon the selected choice for the buy buttons and buys one unit.
        /// If the side cannot afford it, the icon stays selected but nothing is bought. A right
        /// click shows the item with no colony, using the side's chosen technology capabilities.
        /// </summary>
        void piv_MouseDown(object sender, MouseEventArgs e)
        {
            ProductionItemViewer piv = sender as ProductionItemViewer;
            MilitaryProductionItem pi = piv.Item as MilitaryProductionItem;
            if (e.Button == MouseButtons.Left)
            {
                if (currentlySelected != null)
                {
                    currentlySelected.Selected = false;
                    shipPanel.Invalidate();
                    defensePanel.Invalidate();
                }
                currentlySelected = sender as ProductionItemViewer;
                shipPanel.Invalidate();
                defensePanel.Invalidate();

                if (moneyLeft[currentSide] < pi.CustomBattleCost)
                {
                    Sound2D.PlaySFX("CampaignMoveFail");
                    return;
                }
                Sound2D.PlaySFX("DefaultButton");
                BuyItem(pi, 1);
            }
            else if (e.Button == MouseButtons.Right)
            {
                ShipViewerPanel.Show(pi, (Colony)null, GetChosenTechCaps());
            }
        }
        #endregion
        /// <summary>
        /// Draws the labels, player symbols and points straight onto the control. players[0] and
        /// players[2] are read without a null check, so the first slot of each side must be filled.
        /// The selected player's symbol and name appear only in ship mode, since technologies
        /// belong to the whole side. The points use the negative style when below zero.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            CommonUI.TextStyle ts = Descriptor.GetTextStyle("LabelStyle");
            Point p = Descriptor.GetPoint("PointsLabelPos");
            g.DrawString(StringDB.LOC[21], ts.font, ts.brush, p);

            p = Descriptor.GetPoint("SideLabelPos");
            string sideText = currentSide == 0 ? StringDB.LOC[22] : StringDB.LOC[23];
            g.DrawString(sideText, ts.font, ts.brush, p);

            p = Descriptor.GetPoint("ShipLabelPos");
            if (currentMode == Mode.SelectShips)
                g.DrawString(StringDB.LOC[24], ts.font, ts.brush, p);
            else
                g.DrawString(StringDB.LOC[25], ts.font, ts.brush, p);

            p = Descriptor.GetPoint("DefenseLabelPos");
            g.DrawString(StringDB.LOC[26], ts.font, ts.brush, p, DescriptorPanel.rightFormat);

            p = Descriptor.GetPoint("TechItemsAreaLabelPos");
            g.DrawString(StringDB.LOC[27], ts.font, ts.brush, p, DescriptorPanel.rightFormat);

            // Highlight position 1 marks the side's first player (slot 0 or 2) and position 2 its
            // second (slot 1 or 3).
            if (selectionPlayer == 0 || selectionPlayer == 2)
                p = Descriptor.GetPoint("PlayerSymbolHighlightPos1");
            else
                p = Descriptor.GetPoint("PlayerSymbolHighlightPos2");
            g.DrawImage(playerSymbolHighlight, p);

            Bitmap symbol1 = null, symbol2 = null;
            if (currentSide == 0)
            {
                symbol1 = players[0].Symbols.SmallSymbol;
                if (players[1] != null)
                    symbol2 = players[1].Symbols.SmallSymbol;
            }
            else
            {
                symbol1 = players[2].Symbols.SmallSymbol;
                if (players[3] != null)
                    symbol2 = players[3].Symbols.SmallSymbol;
            }
            Rectangle r = Descriptor.GetArea("PlayerSymbolArea1");
            p = r.Location;
            g.DrawImage(symbol1, p);
            if (symbol2 != null)
            {
                p = Descriptor.GetArea("PlayerSymbolArea2").Location;
                g.DrawImage(symbol2, p);
            }

            if (currentMode == Mode.SelectShips)
            {
                symbol1 = players[selectionPlayer].Symbols.SmallSymbol;
                p = Descriptor.GetPoint("SelectedPlayerSymbolPos");
                g.DrawImage(symbol1, p);
                ts = Descriptor.GetTextStyle("NameStyle");
                p = Descriptor.GetPoint("NamePos");
                g.DrawString(players[selectionPlayer].FullName, ts.font, ts.brush, p);
            }

            if (currentSide == 0)
                p = Descriptor.GetPoint("AttackerHighlightPos");
            else
                p = Descriptor.GetPoint("DefenderHighlightPos");
            g.DrawImage(sideSymbolHighlight, p);

            int moneyLeft = this.moneyLeft[currentSide];
            if (moneyLeft < 0)
                ts = Descriptor.GetTextStyle("PointsStyleNegative");
            else
                ts = Descriptor.GetTextStyle("PointsStyle");
            p = Descriptor.GetPoint("PointsPos");
            g.DrawString(moneyLeft.ToString(), ts.font, ts.brush, p);
        }

        #region COMPUTER PICK CODE
        /// <summary>
        /// Spends a side's points in stages, each budget a random share of what is left at that
        /// moment, because SelectItem and ComputerChooseTech charge moneyLeft as they buy.
        /// Technology gets 0 to 25%; a defender with a planet gets 20 to 50% for defences; with a
        /// planet, ground units get 5 to 15%. Ships take what is left, and a defender with a planet
        /// puts any remainder into defences. Example: 1000 points and a 0.1 roll give a 100-point
        /// technology budget.
        /// </summary>
        private void ComputerPickForces(int side)
        {
            double randRange = 0.25;
            double rand = Armada.GameRandom.NextDouble() * randRange;
            int techBudget = (int)(moneyLeft[side] * rand);
            ComputerChooseTech(side, techBudget);

            if (side == 1 && setup.planetType != null)
            {
                randRange = 0.3;
                rand = Armada.GameRandom.NextDouble() * randRange + 0.20;
                int defenseBudget = (int)(moneyLeft[side] * rand);
                ComputerChooseDefenses(side, defenseBudget);
            }

            // Ground units are bought before ships so that the attacker's assault ships can be
            // bought for them in ComputerChooseShips.
            if (setup.planetType != null)
            {
                randRange = 0.10;
                rand = Armada.GameRandom.NextDouble() * randRange + 0.05;
                int groundBudget = (int)(moneyLeft[side] * rand);
                ComputerChooseGround(side, groundBudget);
            }
            ComputerChooseShips(side);

            if (side == 1 && setup.planetType != null)
            {
                ComputerChooseDefenses(side, moneyLeft[side]);
            }
        }
        /// <summary>
        /// Buys ships for the side's players. The attacker first buys assault ships for its ground
        /// units from the whole amount. Then, for each player slot of the side, budgets come out of
        /// playerLeft in order: carriers 5 to 35%, stand-off air attack 5 to 40%, ground attack 30
        /// to 50% for the attacker only, air attack 20 to 60%, and everything else on air combat.
        /// Each share is of what remains after the previous buys.
        /// </summary>
        private void ComputerChooseShips(int side)
        {
            int spent;
            EvaluateItem<ShipType> shipPowerEval;
            int minPlayer = (side == 0) ? 0 : 2;
            // left is a local copy of the side's points, lowered by each spend here while
            // SelectItem lowers moneyLeft in step.
            int left = moneyLeft[side];
            if (side == 0)
            {
                List<ShipType> validShipTypes = GetValidShipTypes(0);
                int assaultSpent = BuyAssaultShipsForGround(0, validShipTypes, left);
                left -= assaultSpent;
            }
            // i stays at the first slot while minPlayer steps through it and the next one, so the
            // body runs for slots i and i + 1.
            for (int i = minPlayer; minPlayer <= i + 1; minPlayer++)
            {
                if (players[minPlayer] != null)
                {
                    List<ShipType> validShipTypes = GetValidShipTypes(minPlayer);
                    int playerLeft = left;
                    // When the side has two players, the first gets half of what is left, rounded
                    // up: 1001 - 1001 / 2 = 501. The second then gets everything left after the
                    // first.
                    if (minPlayer == i && players[minPlayer + 1] != null)
                        playerLeft -= playerLeft / 2;

                    double randRange, rand;

                    randRange = 0.05;
                    rand = Armada.GameRandom.NextDouble() * 0.30 + randRange;
                    int carrierBudget = (int)(playerLeft * rand);
                    shipPowerEval = delegate(ShipType x) { return (int)PolicyManager.GetShipTypePower(x, ShipCategory.Carrier); };
                    // Carriers only: types with the FighterCarrier capability.
                    IEnumerable<ShipType> validCarriers = Utils.Filter(validShipTypes,
                        delegate(ShipType x) { return x.Has(CapabilityType.FighterCarrier); });
                    ComputerChooseItems(minPlayer, validCarriers, shipPowerEval, carrierBudget, 0, out spent);
                    left -= spent;
                    playerLeft -= spent;

                    randRange = 0.05;
                    rand = Armada.GameRandom.NextDouble() * 0.35 + randRange;
                    int fighterBudget = (int)(playerLeft * rand);
                    shipPowerEval = delegate(ShipType x) { return (int)PolicyManager.GetShipTypePower(x, ShipCategory.StandOffAirAttack); };
                    ComputerChooseItems(minPlayer, validShipTypes, shipPowerEval, fighterBudget, 0, out spent);
                    left -= spent;
                    playerLeft -= spent;

                    if (side == 0)
                    {
                        randRange = 0.30;
                        rand = Armada.GameRandom.NextDouble() * 0.20 + randRange;
                        int groundAttackBudget = (int)(playerLeft * rand);
                        shipPowerEval = delegate(ShipType x) { return (int)PolicyManager.GetShipTypePower(x, ShipCategory.GroundAttack); };
                        ComputerChooseItems(minPlayer, validShipTypes, shipPowerEval, groundAttackBudget, 0, out spent);
                        left -= spent;
                        playerLeft -= spent;
                    }

                    randRange = 0.2;
                    rand = Armada.GameRandom.NextDouble() * 0.4 + randRange;
                    int airAttackBudget = (int)(playerLeft * rand);
                    shipPowerEval = delegate(ShipType x) { return (int)PolicyManager.GetShipTypePower(x, ShipCategory.AirAttack); };
                    IEnumerable<ShipType> validAirAttackers = Utils.Filter(validShipTypes,
                        delegate(ShipType x) { return PolicyManager.GetShipPowerValue(x, ShipCategory.AirAttack, ShipSpeedCategory.Slow) >= (float)x.CustomBattleCost * 1.1F; });
                    ComputerChooseItems(minPlayer, validAirAttackers, shipPowerEval, airAttackBudget, 0, out spent);
                    left -= spent;
                    playerLeft -= spent;

                    shipPowerEval = delegate(ShipType x) { return (int)PolicyManager.GetShipTypePower(x, ShipCategory.AirCombat); };
                    IEnumerable<ShipType> validAirDefenders = Utils.Filter(validShipTypes,
                        delegate(ShipType x) { return PolicyManager.GetShipPowerValue(x, ShipCategory.AirCombat, ShipSpeedCategory.Slow) > (float)x.CustomBattleCost * 0.9F; });
                    // Gets all of playerLeft, so whatever remains of the player's share goes to
                    // air combat.
                    ComputerChooseItems(minPlayer, validAirDefenders, shipPowerEval, playerLeft, 0, out spent);
                    left -= spent;
                    playerLeft -= spent;
                }
            }
        }

        /// <summary>
        /// For each transport size with ground units waiting, buys assault ships whose capacity is
        /// exactly that size, weighted by assault ship power. The number bought is capped at the
        /// count of units of that size. All sizes draw on one budget that shrinks as it goes, and
        /// the total points spent are returned.
        /// </summary>
        private int BuyAssaultShipsForGround(int player, List<ShipType> types, int budget)
        {
            List<int> transportRequirements = GetTransportRequirements(player);
            int spent;
            int assaultSpent = 0;

            EvaluateItem<ShipType> shipPowerEval = delegate(ShipType x) { return (int)PolicyManager.GetShipTypePower(x, ShipCategory.AssaultShip); };

            for (int i = 0; i < transportRequirements.Count; i++)
            {
                if (transportRequirements[i] != 0)
                {
                    IEnumerable<ShipType> rightAssault =
                        Utils.Filter(types, delegate(ShipType x) { return x.Has(CapabilityType.AssaultShip) && x.TransportCapacity == i; });
                    ComputerChooseItems(player, rightAssault, shipPowerEval, budget, transportRequirements[i], out spent);
                    budget -= spent;
                    assaultSpent += spent;
                }
            }
            return assaultSpent;
        }

        /// <summary>
        /// Counts a player's ground units per transport size, with the list index being the size.
        /// Example: one size-0 unit and three size-2 units give [1, 0, 3]. The list grows with
        /// zeros up to the largest size, and it stays empty when the player has no ground units.
        /// </summary>
        private List<int> GetTransportRequirements(int player)
        {
            List<int> transportRequirements = new List<int>();
            GroundUnitType gut;
            foreach (Pair<MilitaryProductionItem, int> p in setup.selectedItems[player])
            {
                gut = p.first as GroundUnitType;
                if (gut != null)
                {
                    while (gut.TransportSize >= transportRequirements.Count)
                        transportRequirements.Add(0);
                    transportRequirements[gut.TransportSize] += p.second;
                }
            }
            return transportRequirements;
        }

        /// <summary>
        /// Ship types the player's faction may field: static requirements met for players[player],
        /// a nonzero cost, and no required technology above setup.TechLimit according to
        /// GetTechLevel. Types replaced by another valid type are then dropped, and the rest are
        /// sorted by attack plus defence, highest first.
        /// </summary>
        private List<ShipType> GetValidShipTypes(int player)
        {
            int techLimit = setup.TechLimit;
            List<ShipType> valid = new List<ShipType>();

            foreach (ShipType st in ShipType.Types)
            {
                if (st.StaticRequirements.Met(players[player]) && st.CustomBattleCost != 0)
                {
                    Requirements techReqs = st.ProductionRequirements;
                    if (!techReqs.Exists(delegate(Requirement x) { return x is RequireTechnology && GetTechLevel(((RequireTechnology)x).Item) > techLimit; }))
                    {
                        valid.Add(st);
                    }
                }
            }
            //Remove obsolete ships
            List<ShipType> outdated = new List<ShipType>();
            // outdated is filled before anything is removed, so each Contains test sees the full
            // list. For a chain A replaced by B replaced by C, all valid, A and B are both dropped
            // and C stays.
            foreach (ShipType st in valid)
            {
                if (st.ReplacedBy != null && valid.Contains(st.ReplacedBy as ShipType))
                    outdated.Add(st);
            }
            foreach (ShipType st in outdated)
            {
                valid.Remove(st);
            }

            valid.Sort(delegate(ShipType x, ShipType y)
            {
                return -Comparer<int>.Default.Compare(x.Attack + x.Defence, y.Attack + y.Defence);
            });
            return valid;
        }

        /// <summary>
        /// Same filtering as for ships. In addition, the attacker side gets only transportable
        /// units, while the defender may take any.
        /// </summary>
        private List<GroundUnitType> GetValidGroundUnitTypes(int player)
        {
            int techLimit = setup.TechLimit;
            int side = (player < 2) ? 0 : 1;


            List<GroundUnitType> valid = new List<GroundUnitType>();

            foreach (GroundUnitType st in GroundUnitType.Types)
            {
                if (st.CustomBattleCost != 0 && st.StaticRequirements.Met(players[player]))
                {
                    Requirements techReqs = st.ProductionRequirements;
                    if (!techReqs.Exists(delegate(Requirement x) { return x is RequireTechnology && GetTechLevel(((RequireTechnology)x).Item) > techLimit; }))
                    {
                        if (st.Transportable || side == 1)
                            valid.Add(st);
                    }
                }
            }
            //Remove obsolete ground units
            List<GroundUnitType> outdated = new List<GroundUnitType>();
            foreach (GroundUnitType st in valid)
            {
                if (st.ReplacedBy != null && valid.Contains(st.ReplacedBy as GroundUnitType))
                    outdated.Add(st);
            }
            foreach (GroundUnitType st in outdated)
            {
                valid.Remove(st);
            }

            valid.Sort(delegate(GroundUnitType x, GroundUnitType y)
            {
                return -Comparer<int>.Default.Compare(x.Attack + x.Defence, y.Attack + y.Defence);
            });
            return valid;
        }

        /// <summary>
        /// Same filtering for defences, without a side rule; the callers limit defences to the
        /// defender.
        /// </summary>
        private List<DefenceType> GetValidDefenceTypes(int player)
        {
            int techLimit = setup.TechLimit;

            List<DefenceType> valid = new List<DefenceType>();
            foreach (DefenceType dt in DefenceType.Types)
            {
                if (dt.CustomBattleCost != 0 && dt.StaticRequirements.Met(players[player]))
                {
                    Requirements techReqs = dt.ProductionRequirements;
                    if (!techReqs.Exists(delegate(Requirement x) { return x is RequireTechnology && GetTechLevel(((RequireTechnology)x).Item) > techLimit; }))
                    {
                        valid.Add(dt);
                    }
                }
            }
            //Remove obsolete defences
            List<DefenceType> outdated = new List<DefenceType>();
            foreach (DefenceType st in valid)
            {
                if (st.ReplacedBy != null && valid.Contains(st.ReplacedBy as DefenceType))
                    outdated.Add(st);
            }
            foreach (DefenceType st in outdated)
            {
                valid.Remove(st);
            }

            valid.Sort(delegate(DefenceType x, DefenceType y)
            {
                return -Comparer<int>.Default.Compare(x.Attack + x.Defence, y.Attack + y.Defence);
            });
            return valid;
        }


        /// <summary>
        /// Buys items one at a time for a player until nothing is affordable, or until max
        /// purchases when max is not 0. Only types affordable at the start with a positive weight
        /// enter the random list. A picked type stays in, so it can be bought again. After each
        /// buy, any entry now above the budget gets probability 0. Returns the number bought; spent
        /// gets the total cost. Example: budget 250 with types at 100 and 60; after two 100-point
        /// buys, 50 is left and both are zeroed.
        /// </summary>
        private int ComputerChooseItems<T>(int player, IEnumerable<T> types, EvaluateItem<T> func, int budget, int max, out int spent)
            where T : MilitaryProductionItem
        {
            spent = 0;
            List<T> valid = new List<T>(types);

            RandomList<T> rt = new RandomList<T>(valid.Count, Armada.GameRandom);

            foreach (T t in types)
            {
                if (t.CustomBattleCost <= budget)
                {
                    int probability = func(t);
                    if (probability > 0)
                        rt.AddItem(t, probability);
                }
            }

            int counter = 0;
            while (rt.NumSelectable > 0)
            {
                T item = rt.Pick();
                SelectItem(player, item, 1);
                budget -= item.CustomBattleCost;
                spent += item.CustomBattleCost;
                counter++;
                if (max != 0 && counter == max)
                    break;
                for (int i = 0; i < rt.Length; i++)
                {
                    item = rt.GetItem(i);
                    if (item != null)
                    {
                        if (item.CustomBattleCost > budget)
                            rt.SetProbabilityAt(i, 0);
                    }
                }
            }

            return counter;
        }


        /// <summary>
        /// Buys ground units for the side's first player, with weights favouring cheap units. The
        /// weight is the most expensive valid unit's cost divided by the unit's cost, in integers.
        /// With the dearest at 100, a 30-point unit weighs 3 and units at 60 or 100 weigh 1. No
        /// weight falls below 1.
        /// </summary>
        private void ComputerChooseGround(int side, int budget)
        {
            int spent;
            int minPlayer = (side == 0) ? 0 : 2;
            List<GroundUnitType> validTypes = GetValidGroundUnitTypes(minPlayer);
            int mostExpensive = int.MinValue;
            foreach (GroundUnitType gut in validTypes)
            {
                if (gut.CustomBattleCost > mostExpensive)
                    mostExpensive = gut.CustomBattleCost;
            }
            EvaluateItem<GroundUnitType> shipPowerEval = delegate(GroundUnitType x) { return mostExpensive / x.CustomBattleCost; };
            ComputerChooseItems(minPlayer, validTypes, shipPowerEval, budget, 0, out spent);
        }

        /// <summary>
        /// Splits a defence budget, with weights equal to cost so dearer defences are picked more
        /// often. A third goes to at most one area shield; if no shield is bought, that third goes
        /// to non-shield defences instead. Half of what remains goes to sun-beam weapons, a third
        /// of the rest to orbital defences, and the final remainder to types in none of those
        /// groups.
        /// </summary>
        private void ComputerChooseDefenses(int side, int budget)
        {
            int spent;
            int minPlayer = (side == 0) ? 0 : 2;
            List<DefenceType> validTypes = GetValidDefenceTypes(minPlayer);
            EvaluateItem<DefenceType> defPowerEval;

            defPowerEval = delegate(DefenceType x) { return x.CustomBattleCost; };

            IEnumerable<DefenceType> validShieldDefenses = Utils.Filter(validTypes, delegate(DefenceType x) { return x.Level(CapabilityType.AreaShield) >= 1; });
            IEnumerable<DefenceType> validNonShieldDefenses = Utils.Filter(validTypes, delegate(DefenceType x) { return x.Level(CapabilityType.AreaShield) == 0; });

            int shieldBudget = budget / 3;
            int shieldCount = ComputerChooseItems(minPlayer, validShieldDefenses, defPowerEval, shieldBudget, 1, out spent);
            budget -= spent;
            if (shieldCount == 0)
            {
                ComputerChooseItems(minPlayer, validNonShieldDefenses, defPowerEval, shieldBudget, 0, out spent);
                budget -= spent;
            }

            IEnumerable<DefenceType> validSunweapons = Utils.Filter(validTypes, delegate(DefenceType x)
            {
                // Only a weapon whose type object is exactly SunBeamWeaponType counts; a subclass
                // would not match this type test.
                return x.Weapons.Exists(delegate(MilitaryProductionItem.Weapon y) { return y.Type.GetType() == typeof(SunBeamWeaponType); });
            });

            int sunweaponBudget = budget / 2;
            ComputerChooseItems(minPlayer, validSunweapons, defPowerEval, sunweaponBudget, 0, out spent);
            budget -= spent;

            IEnumerable<DefenceType> orbitalDefenses = Utils.Filter(validTypes, delegate(DefenceType x) { return x.Location == DefenceType.DeploymentLocation.Orbital; });

            int orbitalDefenseBudget = budget / 3;
            ComputerChooseItems(minPlayer, orbitalDefenses, defPowerEval, orbitalDefenseBudget, 0, out spent);
            budget -= spent;

            // Types in any earlier group are removed so the last pass buys only the rest; removing
            // a type that is already gone does nothing.
            List<DefenceType> leftovers = new List<DefenceType>();
            leftovers.AddRange(validNonShieldDefenses);
            leftovers.AddRange(validShieldDefenses);
            leftovers.AddRange(orbitalDefenses);
            leftovers.AddRange(validSunweapons);
            foreach (DefenceType dt in leftovers)
                validTypes.Remove(dt);
            ComputerChooseItems(minPlayer, validTypes, defPowerEval, budget, 0, out spent);
        }

        /// <summary>
        /// Buys technologies for a side with weights equal to cost, starting from those within
        /// budget. Each pick is charged to moneyLeft. Its own entry, and any entry now unaffordable
        /// or useless by CheckTechUseless, then gets probability 0. After each pick, bought
        /// technologies that later ones made useless are dropped and refunded. Returns the points
        /// still spent on technology.
        /// </summary>
        private int ComputerChooseTech(int side, int budget)
        {
            int spent = 0;
            List<TechnologyItem> validTechs = GetValidTechs(side);
            RandomList<TechnologyItem> rt = new RandomList<TechnologyItem>(validTechs.Count, Armada.GameRandom);

            foreach (TechnologyItem ti in validTechs)
            {
                if (ti.CustomBattleCost <= budget)
                    rt.AddItem(ti, ti.CustomBattleCost);
            }

            while (rt.NumSelectable > 0)
            {
                TechnologyItem item = rt.Pick();
                setup.technologies[side].Add(item);
                moneyLeft[side] -= item.CustomBattleCost;
                budget -= item.CustomBattleCost;
                spent += item.CustomBattleCost;
                // Zeroed so the same technology is never bought twice, unlike the repeatable picks
                // in ComputerChooseItems.
                rt.SetProbability(item, 0);
                for (int i = 0; i < rt.Length; i++)
                {
                    item = rt.GetItem(i);
                    if (item != null)
                    {
                        if (item.CustomBattleCost > budget)
                            rt.SetProbabilityAt(i, 0);
                        else if (CheckTechUseless(side, item))
                            rt.SetProbabilityAt(i, 0);
                    }
                }

                // A refund raises budget but does not re-enable entries already zeroed, so a later
                // pick can only come from entries still above zero.
                List<TechnologyItem> toRemove = new List<TechnologyItem>();
                foreach (TechnologyItem ti in setup.technologies[side])
                {
                    if (CheckTechUseless(side, ti))
                        toRemove.Add(ti);
                }
                foreach (TechnologyItem ti in toRemove)
                {
                    setup.technologies[side].Remove(ti);
                    moneyLeft[side] += ti.CustomBattleCost;
                    budget += ti.CustomBattleCost;
                    spent -= ti.CustomBattleCost;
                }
            }
            return spent;
        }

        /// <summary>
        /// True when the technology adds nothing for custom battles, given the side's other
        /// technologies. Each of its capabilities is either not in
        /// CapabilityType.CustomBattleCapabilities, or CapabilityLevel over the others' combined
        /// capabilities already reaches its level. A technology with no capabilities counts as
        /// useless. The technology itself is left out of the combined list, so an owned one is
        /// judged against the rest.
        /// </summary>
        private bool CheckTechUseless(int side, TechnologyItem ti)
        {
            CapabilityList chosenCaps = new CapabilityList(20);
            foreach (TechnologyItem ti2 in setup.technologies[side])
            {
                if (ti2 != ti)
                    chosenCaps.AddList(ti2.Capabilities);
            }
            foreach (Capability c in ti.Capabilities)
            {
                if (chosenCaps.CapabilityLevel(c.Ability) < c.Level && CapabilityType.CustomBattleCapabilities.Contains(c.Ability))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Technologies within the tech limit according to GetTechLevel that have at least one
        /// capability listed in CapabilityType.CustomBattleCapabilities.
        /// </summary>
        private List<TechnologyItem> GetValidTechs(int side)
        {
            List<TechnologyItem> valid = new List<TechnologyItem>();
            foreach (TechnologyItem ti in TechnologyItem.Items)
            {
                if (GetTechLevel(ti) <= setup.TechLimit)
                {
                    bool any = false;
                    foreach(Capability c in ti.Capabilities)
                    {
                        if(CapabilityType.CustomBattleCapabilities.Contains(c.Ability))
                        {
                            any = true;
                            break;
                        }
                    }
                    if(any)
                        valid.Add(ti);
                }
            }
            return valid;
        }
        #endregion
    }
}

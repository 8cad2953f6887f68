/*
 * Shows a dialog where the attacking player picks what happens to a colony, drawing the colony's
 * population, planet, income and military contents beside a row of action buttons. The constructor
 * stores the options and colony, builds the buttons, scroll bar and viewers from the layout
 * descriptor, then registers tool tip areas; each button click stores its action in Choice and
 * sets DialogResult to OK. Painting and tool tips read the colony through ColonyViewHelper, while
 * the defence and ground unit viewers are repositioned by LayoutDefenceAndGround whenever the
 * scroll bar moves.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using Cydato;
using Cydato.Forms;


using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.SharedUI;


namespace Armada2526.CampaignUI
{
    class AttackerColonyActionPanel: DescriptorDialog, ISubControlToolTip
    {
        /// <summary>
        /// Placeholder returned by ToolTipText until the constructor sets it to null.
        /// </summary>
        private string _toolTipText = "### Need Tool Tip Text ####";
        /// <summary>
        /// Holds the hover areas registered in CreateToolTipAreas and is searched by GetSubArea.
        /// </summary>
        protected ToolTipAreaManager ttManager;

        const int FacilitySlots = 16; 
        /// <summary>
        /// Facility viewers fill a grid this many icons wide, row by row.
        /// </summary>
        const int FacilityCols = 4;

        ImageButton subButton, libButton, devButton, extButton, conButton, oblButton, noActionButton;
        Size facilityIconSize = new Size(64, 56);
        Size defenceIconSize = new Size(64,56);
        CustomVScrollBar defGroundScrollBar;

        Campaign.AttackerColonyOptions options;
        Colony colony;

        List<FacilityViewer> facilityViewers;
        List<DefenceViewer> defenceViewers;
        List<GroundUnitViewer> groundUnitViewers;

        /// <summary>
        /// Eight viewer slots arranged as two columns of four; the scroll bar range and its
        /// visibility test use DefenceSlots.
        /// </summary>
        const int DefenceSlots = 8;
        const int DefenceCols = 2;
        const int DefenceRows = 4;

        public AttackerColonyActionPanel(Campaign.AttackerColonyOptions aco, Colony c)
            :base("AttackerColonyActionPanel")
        {
            options = aco;
            colony = c;

            // Controls are built before tool tips, and both read options and colony, so these
            // fields must be assigned first.
            CreateControls();

            ttManager = new ToolTipAreaManager();
            // Replaces the placeholder before any tool tip is requested.
            ToolTipText = null;
            CreateToolTipAreas();
        }

        /// <summary>
        /// Holds the enum's default value until one of the action buttons is clicked.
        /// </summary>
        public Campaign.AttackerColonyOptions.Action Choice { get; private set; }

        private void CreateControls()
        {
            SuspendLayout();

            var pd = Descriptor;
            // Liberate and Subjugate share the SubjugateButtonPos location, so only one of them is
            // created; the other button field stays null.
            if (options.canLiberate)
            {
                libButton = pd.CreateButton("LiberateButton");
                libButton.Location = pd.GetPoint("SubjugateButtonPos");
                libButton.Enabled = true;
                libButton.ToolTipText = options.liberateTT;
                libButton.Click += libButton_Click;
                Controls.Add(libButton);
            }
            else
            {
                subButton = pd.CreateButton("SubjugateButton");
                subButton.Location = pd.GetPoint("SubjugateButtonPos");
                subButton.Enabled = options.canSubjugate;
                subButton.ToolTipText = options.subjugateTT;
                subButton.Click += subButton_Click;
                Controls.Add(subButton);
            }

            // The Exterminate, Devastate, Contaminate and Obliterate buttons are always created;
            // availability only changes their Enabled flag.
            extButton = pd.CreateButton("ExterminateButton");
            extButton.Location = pd.GetPoint("ExterminateButtonPos");
            extButton.Enabled = options.canExterminate;
            extButton.ToolTipText = options.exterminateTT;
            extButton.Click += extButton_Click;
            Controls.Add(extButton);

            devButton = pd.CreateButton("DevastateButton");
            devButton.Location = pd.GetPoint("DevastateButtonPos");
            devButton.Enabled = options.canDevastate;
            devButton.ToolTipText = options.devastateTT;
            devButton.Click += devButton_Click;
            Controls.Add(devButton);

            conButton = pd.CreateButton("ContaminateButton");
            conButton.Location = pd.GetPoint("ContaminateButtonPos");
            conButton.Enabled = options.canContaminate;
            conButton.ToolTipText = options.contaminateTT;
            conButton.Click += conButton_Click;
            Controls.Add(conButton);

            oblButton = pd.CreateButton("ObliterateButton");
            oblButton.Location = pd.GetPoint("ObliterateButtonPos");
            oblButton.Enabled = options.canObliterate;
            oblButton.ToolTipText = options.obliterateTT;
            oblButton.Click += oblButton_Click;
            Controls.Add(oblButton);

            // The No Action button exists only when doing nothing is allowed, so its Enabled flag
            // is always true once created.
            if (options.canDoNothing)
            {
                noActionButton = pd.CreateButton("NoActionButton");
                noActionButton.Location = pd.GetPoint("NoActionButtonPos");
                noActionButton.Enabled = options.canDoNothing;
                noActionButton.ToolTipText = StringDB.LOC[229];
                noActionButton.Click += noActionButton_Click;
                Controls.Add(noActionButton);
            }

            defGroundScrollBar = pd.CreateVScrollBar();
            defGroundScrollBar.Location = pd.GetArea("ScrollBarArea").Location;
            defGroundScrollBar.Height = pd.GetArea("ScrollBarArea").Height;
            // Maximum and LargeChange are set from DefenceSlots; the scroll Value is read by
            // LayoutDefenceAndGround as the first visible index.
            defGroundScrollBar.Maximum = DefenceSlots;
            defGroundScrollBar.LargeChange = DefenceSlots / 2;
            // The bar is shown only when defence and ground unit types together exceed the eight
            // slots.
            defGroundScrollBar.Visible = (colony.Defences.NumTypes + colony.GroundUnits.NumTypes > DefenceSlots);
            defGroundScrollBar.Scroll += defGroundScrollBar_Scroll;
            Controls.Add(defGroundScrollBar);

            // Viewers are created after the scroll bar because the first layout pass reads its
            // Value.
            CreateFacilityControls();
            CreateDefenceAndGroundControls();

            ResumeLayout();
        }

        /// <summary>
        /// Scrolling moves viewers rather than repainting, by recomputing which ones are visible
        /// and where.
        /// </summary>
        private void defGroundScrollBar_Scroll(object sender, ScrollEventArgs e)
        {
            LayoutDefenceAndGround();
        }

        private void noActionButton_Click(object sender, EventArgs e)
        {
            // Setting DialogResult on a form shown modally closes it; callers then read Choice.
            Choice = Campaign.AttackerColonyOptions.Action.None;
            DialogResult = DialogResult.OK;
        }

        private void libButton_Click(object sender, EventArgs e)
        {
            Choice = Campaign.AttackerColonyOptions.Action.Liberate;
            DialogResult = DialogResult.OK;
        }

        private void subButton_Click(object sender, EventArgs e)
        {
            Choice = Campaign.AttackerColonyOptions.Action.Subjugate;
            DialogResult = DialogResult.OK;
        }

        private void extButton_Click(object sender, EventArgs e)
        {
            Choice = Campaign.AttackerColonyOptions.Action.Exterminate;
            DialogResult = DialogResult.OK;
        }

        private void devButton_Click(object sender, EventArgs e)
        {
            Choice = Campaign.AttackerColonyOptions.Action.Devastate;
            DialogResult = DialogResult.OK;
        }

        private void conButton_Click(object sender, EventArgs e)
        {
            Choice = Campaign.AttackerColonyOptions.Action.Contaminate;
            DialogResult = DialogResult.OK;
        }

        private void oblButton_Click(object sender, EventArgs e)
        {
            Choice = Campaign.AttackerColonyOptions.Action.Obliterate;
            DialogResult = DialogResult.OK;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;

            // The background goes down before base painting and the text and icons after it, so
            // the overlays are drawn on top.
            ColonyViewHelper.DrawBackgroundPics(g, Descriptor, colony, null);

            base.OnPaint(e);

            CommonUI.TextStyle style = Descriptor.GetTextStyle("TextStyle");
            RectangleF r = Descriptor.GetAreaF("TextArea");
            string txt = StringDB.LOC[230];
            g.DrawString(txt, style.font, style.brush, r, centredFormat);

            // Population figures are recomputed on every paint from the colony's current state.
            int[] popsByRace = ColonyViewHelper.GetPopulationByRace(colony);
            Player p = colony.ControllingPlayer;
            ColonyViewHelper.DrawPopulation(g, Descriptor, popsByRace, p, colony.MaximumPopulation);

            ColonyViewHelper.DrawGrowthRate(g, Descriptor, colony.GrowthRate());
            ColonyViewHelper.DrawStarPlanetAndQuality(g, Descriptor, colony);
            ColonyViewHelper.DrawSystemFeatures(g, Descriptor, colony, null);
            ColonyViewHelper.DrawInfections(g, Descriptor, colony);
            ColonyViewHelper.DrawPopulationStatus(g, Descriptor, colony);

            // Income and expense are estimates from the two helpers below, not the colony's live
            // accounts.
            int income = CalcExpectedIncome();
            int expense = CalcExpectedExpense();
            ColonyViewHelper.DrawIncome(g, Descriptor, income);
            ColonyViewHelper.DrawExpenses(g, Descriptor, expense);
        }

        private void CreateFacilityControls()
        {
            // One viewer per facility, placed in the next free grid slot; they are display only,
            // with selection turned off and right click opening building details.
            facilityViewers = new List<FacilityViewer>();
            foreach (var fac in colony.Facilities)
            {
                FacilityViewer fv = new FacilityViewer(fac);
                Rectangle r = SlotIndexToRect(facilityViewers.Count);
                fv.Bounds = r;
                Controls.Add(fv);
                facilityViewers.Add(fv);
                fv.MouseClick += fv_MouseClick;
                fv.Selectable = false;
            }
        }

        /// <summary>
        /// Maps a slot index to a cell of the facility grid, row by row; with four columns and 64
        /// by 56 icons, index 6 gives row 1, column 2, so the cell sits at (128, 56) offset by
        /// FacilityAreaPos. Indexes past 15 keep adding rows below.
        /// </summary>
        private Rectangle SlotIndexToRect(int i)
        {
            Point pos = Descriptor.GetPoint("FacilityAreaPos");
            int row = (i / FacilityCols);
            int col = i - row * FacilityCols;
            Point loc = new Point(col * facilityIconSize.Width, row * facilityIconSize.Height);
            loc.Offset(pos);
            Rectangle r = new Rectangle(loc, facilityIconSize);
            return r;
        }

        private void CreateDefenceAndGroundControls()
        {
            CommonUI.TextStyle numStyle = Descriptor.GetTextStyle("DefenceNumberStyle");            
            defenceViewers = new List<DefenceViewer>();
            groundUnitViewers = new List<GroundUnitViewer>();
            // Each defence type and each ground unit type gets one viewer showing its count; both
            // kinds share dv_MouseClick and stay unpositioned until LayoutDefenceAndGround runs.
            foreach (DefenceType defTypeAlloc in colony.Defences)
            {
                DefenceViewer dv = new DefenceViewer(defTypeAlloc, colony.Defences.GetCount(defTypeAlloc), colony);
                dv.TextStyle = numStyle;
                Controls.Add(dv);
                defenceViewers.Add(dv);
                dv.MouseClick += dv_MouseClick;                
            }
            foreach (GroundUnitType gunitTypeAlloc in colony.GroundUnits)
            {
                GroundUnitViewer gv = new GroundUnitViewer(gunitTypeAlloc, colony.GroundUnits.GetCount(gunitTypeAlloc), colony);
                gv.TextStyle = numStyle;
                Controls.Add(gv);
                groundUnitViewers.Add(gv);
                gv.MouseClick += dv_MouseClick;
            }

            LayoutDefenceAndGround();
        }

        /// <summary>
        /// Positions up to eight viewers in two columns of four. In column mode, taken when the
        /// combined count exceeds eight or when there are at most four defence types and fewer than
        /// four ground unit types, defences and ground units each start from the scroll Value, in
        /// columns 0 and 1. Otherwise all viewers run in one sequence, defences first, filling
        /// column 0 and then column 1.
        /// </summary>
        private void LayoutDefenceAndGround()
        {
            int numDefences = colony.Defences.NumTypes + colony.GroundUnits.NumTypes;
            bool scroll = (numDefences > DefenceSlots) || (colony.Defences.NumTypes <= 4 && colony.GroundUnits.NumTypes < 4);

            Point pos = Descriptor.GetPoint("DefenceAreaPos");
            int minIndex = scroll ? defGroundScrollBar.Value : 0;
            // In column mode each kind shows at most four entries, indexes minIndex to minIndex+3.
            int maxIndex = scroll ? minIndex + 4 - 1 : 8;

            int index = 0;
            foreach (var dv in defenceViewers)
            {
                if (index < minIndex || index > maxIndex)
                {
                    dv.Hide();
                }
                else
                {
                    int effIndex = index - minIndex;
                    int ax = 0;
                    // Fifth and later visible entries wrap to the next column, with the row index
                    // restarting at zero.
                    if (effIndex >= 4)
                    {
                        effIndex -= 4;
                        ax++;
                    }
                    dv.Location = new Point(pos.X + ax * defenceIconSize.Width, pos.Y + effIndex * defenceIconSize.Height);
                    dv.Show();
                }
                index++;
            }

            // Column mode restarts ground units at index 4 and shifts the window by four, which
            // puts them in the second column; otherwise their indexes continue after the defences.
            if (scroll)
            {
                index = 4;
                minIndex += 4;
                maxIndex += 4;
            }
            foreach (var gv in groundUnitViewers)
            {
                if (index < minIndex || index > maxIndex)
                {
                    gv.Hide();
                }
                else
                {
                    int effIndex = index - minIndex;
                    // With 3 defence and 2 ground unit types and Value 0, ground units get indexes
                    // 4 and 5, effIndex 0 and 1 and ax 1, landing in column 1 rows 0 and 1.
                    int ax = scroll ? 1 : 0;
                    if (effIndex >= 4)
                    {
                        effIndex -= 4;
                        ax++;
                    }
                    gv.Location = new Point(pos.X + ax * defenceIconSize.Width, pos.Y + effIndex * defenceIconSize.Height);
                    gv.Show();
                }
                index++;
            }
        }

        /// <summary>
        /// Right click opens the ship viewer for the item behind the clicked defence or ground unit
        /// viewer, using the controlling player's capabilities.
        /// </summary>
        private void dv_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Right)
            {
                ShipViewerPanel.Show((sender as MilitaryItemViewer).Item as MilitaryProductionItem, colony, colony.ControllingPlayer.Capabilities);
            }
        }

        /// <summary>
        /// Right click opens building details for the clicked facility type; other buttons do
        /// nothing.
        /// </summary>
        private void fv_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Right)
            {
                BuildingInfoDialog.Show((sender as FacilityViewer).FacType, colony);
                return;
            }
        }

        /// <summary>
        /// Tool tip texts are built once here, so they reflect the colony as it was when the dialog
        /// opened. Infection and population status tips are added only when the colony has an
        /// infection or is not calm.
        /// </summary>
        private void CreateToolTipAreas()
        {
            int[] popsByRace = ColonyViewHelper.GetPopulationByRace(colony);
            Player p = colony.ControllingPlayer;
            string popToolTip = ColonyViewHelper.CreatePopulationToolTip(popsByRace, p, true, colony);
            Rectangle popArea = Descriptor.GetArea("PopulationIconArea");
            ttManager.Add(popToolTip, popArea, "xxx");

            string growthToolTip = ColonyViewHelper.CreateGrowthRateToolTip(colony);
            Rectangle growthArea = Descriptor.GetArea("GrowthIconArea");
            ttManager.Add(growthToolTip, growthArea, "xxx");
            
            if (colony.Infections.Count > 0)
            {
                string infectedIconToolTip = ColonyViewHelper.CreateInfectionToolTip(colony);
                Rectangle area = Descriptor.GetArea("InfectionIconArea");
                ttManager.Add(infectedIconToolTip, area, "xxx");
            }

            if (colony.PopulationState != Colony.PopulationStatus.Calm)
            {
                string popStatusToolTip = ColonyViewHelper.CreatePublicOrderToolTip(colony, false);
                Rectangle area = Descriptor.GetArea("PopulationStatusIconArea");
                ttManager.Add(popStatusToolTip, area, "xxx");
            }
            
            string planetToolTip = ColonyViewHelper.CreatePlanetToolTip(colony);
            Rectangle planetArea = Descriptor.GetArea("PlanetIconArea");
            ttManager.Add(planetToolTip, planetArea, "xxx");
            string starToolTip = ColonyViewHelper.CreateStarToolTip(colony);
            Rectangle starArea = Descriptor.GetArea("StarIconArea");
            ttManager.Add(starToolTip, starArea, "xxx");
            string qualityToolTip = ColonyViewHelper.CreateSystemQualityToolTip(colony);
            Rectangle qualityArea = Descriptor.GetArea("QualityIconArea");
            ttManager.Add(qualityToolTip, qualityArea, "xxx");

            // System feature tips are registered by the helper into the same manager.
            ColonyViewHelper.CreateSystemFeatureTooltips(ttManager, Descriptor, colony, null, "xxx");
        }

        /// <summary>
        /// Estimates income for Game.UIPlayer as tax at the medium rate with a calm population,
        /// plus mine income under the same calm assumption, each truncated to int.
        /// </summary>
        private int CalcExpectedIncome()
        {
            int expInc = 0;
            // this is basically a simplification of what is shown in colonymanagerpanel.
            expInc = (int)Rules.TaxIncome(colony, Game.UIPlayer, Game.DifficultyLevel, null, Colony.TaxRates.Medium, colony.SystemQuality, Colony.PopulationStatus.Calm);
            expInc += (int)Rules.GetTotalMineIncome(colony, Game.UIPlayer, null, Colony.PopulationStatus.Calm); 
            return expInc;
        }

        /// <summary>
        /// this quick calculation assumes the colony can pay for the facilities it has
        /// </summary>
        private int CalcExpectedExpense()
        {
            // Adds the upkeep of each facility whose owner is null or is a player other than
            // Game.UIPlayer.
            int expIncome = 0;
            foreach (var f in colony.Facilities)
            {
                if (f.Owner == null || f.Owner != Game.UIPlayer)
                {
                    expIncome += f.Upkeep;
                }
            }

            return expIncome;
        }


        #region ISubControlToolTip Members

        /// <summary>
        /// Returns the registered area under p, or the panel itself so its own ToolTipText serves
        /// as the fallback.
        /// </summary>
        public virtual IAutoToolTip GetSubArea(System.Drawing.Point p)
        {
            IAutoToolTip iat = ttManager.GetSubArea(p);
            if (iat != null)
                return iat;

            return this;
        }

        public string ToolTipText
        {
            get { return _toolTipText; }
            set { _toolTipText = value; }
        }

        #endregion
    }
}

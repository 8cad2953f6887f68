/*
 * Provides WinForms controls for the campaign screens. MilitaryItemViewer draws a production item
 * with its count in a badge at the top-right corner and builds a tooltip showing the name, total
 * upkeep and description. DefenceViewer and GroundUnitViewer only narrow the item type that the
 * viewer accepts. BuildingInfoDialog is a modal dialog laid out from its "BuildingInfoDialog"
 * descriptor: the constructor loads the picture, adds the OK button and fills the scrollable text
 * panel, and OnPaint draws the title, cost, build time and upkeep. When a colony is given, cost
 * and upkeep come from that colony rather than from the facility type's base values.
 */
using System;
using Armada2526.CoreTypes;
using Armada2526.CoreGame;
using Armada2526.SharedUI;
using System.Windows.Forms;
using System.Drawing;
using Cydato.Forms;

namespace Armada2526.CampaignUI
{
	class MilitaryItemViewer : ProductionItemViewer, IAutoToolTip
	{
        private MilitaryProductionItem _type;
        private int _count;
        private string _toolTipText;

		public MilitaryItemViewer( MilitaryProductionItem t, int number, Colony c) : base(t)
		{
			_type		= t;
			Count		= number;
            Colony      = c;
            TextStyle   = CommonUI.DefenceNumber;
		}
		
		public MilitaryProductionItem Type
		{
			get { return _type; }
		}

		public int Count
		{
			get 
			{
				return _count;
			}
			set
			{
				// Only an actual change calls Invalidate, so assigning the same count causes no
				// repaint.
				if(_count != value)
				{
					_count	= value;
					Invalidate();
				}
			}
		}

        public CommonUI.TextStyle TextStyle {get; set;}
        public Colony Colony { get; set; }

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint (e);
			
			string count	= Count.ToString();
			SizeF size		= e.Graphics.MeasureString(count, TextStyle.font);
            

			// Right-aligns the count in the client area and raises it 2 pixels above the top; the
			// background rectangle pads the text by 1 pixel on every side.
			Point p			= new Point(ClientRectangle.Right - (int)size.Width, ClientRectangle.Top - 2);
			Rectangle bkgnd	= new Rectangle(p.X - 1, p.Y - 1, (int)size.Width + 2, TextStyle.font.Height + 2);
            
			e.Graphics.FillRectangle(Brushes.DarkSlateGray, bkgnd);
			e.Graphics.DrawString(count, TextStyle.font, TextStyle.brush, p);
		}

		public override string ToolTipText
		{
			get 
			{ 
                // Text assigned through the setter replaces the generated tooltip; assigning null
                // makes the tooltip be built again on each read.
                if (_toolTipText != null)
                    return _toolTipText;
                // Uses the singular name for a count of 1 and the plural name for any other count.
                string toolTip = "<B>" + Count.ToString() + " " + (Count == 1? Type.Name: Type.Plural) + "</B>\n";
                // Per-unit upkeep is the colony's figure when a colony is known and the base
                // upkeep otherwise; the total shown is that value times Count, so upkeep 2 with
                // Count 3 shows 6.
                int upkeep = (Colony == null) ?
                    Type.BaseUpkeep : Colony.Upkeep(Type);

                toolTip += Cydato.StringDB.LOC[564] + upkeep * Count + "</B>\n";
                toolTip += Type.Description;

                // Wraps the tagged tooltip text to a width of 50.
                toolTip = TaggedTextRenderer.WrapString(toolTip, 50);

                return toolTip;
			}
            set
            {
                _toolTipText = value;
            }
		}
	}

    class DefenceViewer : MilitaryItemViewer
    {
        public DefenceViewer(DefenceType t, int number, Colony c)
            : base(t, number, c)
        {
        }
    }

    class GroundUnitViewer : MilitaryItemViewer
    {
        public GroundUnitViewer(GroundUnitType t, int number, Colony c)
            : base(t, number, c)
        {
        }
    }

/*----------------------------------------------------
 Building Information Dialog
 * 
 *---------------------------------------------------*/

    /// <summary>
    /// Dialog to display a building's name, picture, description and upgrades.
    /// </summary>
    class BuildingInfoDialog : DescriptorDialog
    {
        #region //-- DATA MEMBERS --
        private FacilityType    facType;
        private Colony          colony;		            // used to determine construction cost
        private Bitmap			bm;			            // the picture
        private ImageButton		okButton;
        private ScrollableTextPanel textPanel;
        private TaggedTextRenderer renderer;
        #endregion

        #region //-- CONSTRUCTORS --
        public BuildingInfoDialog(FacilityType ft)
            : this(ft, null)
        {
        }

		public BuildingInfoDialog(FacilityType ft, Colony c) 
            : base("BuildingInfoDialog")
        {
            this.facType = ft;
            this.colony  = c;

            // get bitmap
            try
            {
                // Any failure to load the picture is swallowed and leaves bm null, and OnPaint
                // then skips drawing the picture.
                this.bm = new Bitmap(Armada.GetLastModablePath(ft.PictureName));
            }
	        catch {}

            SuspendLayout();

            // OK button
            okButton = Descriptor.CreateButton("OkButton");
            okButton.Location = Descriptor.GetPoint("OkButtonPos");
            okButton.ToolTipText = Cydato.StringDB.LOC[258];
            okButton.DialogResult = DialogResult.OK;                  // dialog closes when this is pressed
            Controls.Add(okButton);

            // text panel
            textPanel = new ScrollableTextPanel("BuildingInfoDialog\\TextPanel");
            textPanel.Location = Descriptor.GetPoint("TextPanelPos");
            // FillTextPanel needs only facType and textPanel; the renderer created below is used
            // only in OnPaint.
            FillTextPanel();
            Controls.Add(textPanel);

            // TaggedTextRenderer
            var ls = Descriptor.GetTextStyle("LabelStyle");
            var ns = Descriptor.GetTextStyle("NumberStyle");
            renderer = new TaggedTextRenderer(ls.font, ls.color);
            renderer.BoldFont = ns.font;
            renderer.BoldColor = ns.color;

            ResumeLayout();
        }
        #endregion

        #region //-- CLASS METHODS --

		/// <summary>
		/// Shows the dialog modally over the main form. Any exception while building or showing it
		/// is swallowed, and the finally block closes the dialog whenever it was created.
		/// </summary>
		public static void Show(FacilityType ft, Colony c)
        {
            BuildingInfoDialog dlg = null;
            try 
            { 
                dlg = new BuildingInfoDialog(ft, c); 
                dlg.Owner = Armada.Form;
                dlg.ShowDialog();
            }
            catch (Exception) 
            {}                   // not our problem; abort modal dlg
            finally
            {
                if (dlg != null)
                    dlg.Close();
            }
        }
        #endregion

        #region //-- MEMBER FUNCTIONS --
        //-- EVENT HANDLERS
        
        /// <summary>
        /// Handles drawing of building's name and picture.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
	        base.OnPaint(e);
            Graphics g = e.Graphics;

            // Paint image
            if (bm != null)
            {
                Rectangle picRectangle = Descriptor.GetArea("PictureArea");
                g.DrawImage(bm, picRectangle);
            }

            var centredFormat = DescriptorDialog.centredFormat;

            // Write title
            CommonUI.TextStyle ts = Descriptor.GetTextStyle("TitleStyle");
            Rectangle rectangle = Descriptor.GetArea("TitleArea");
            g.DrawString(facType.Name, ts.font, 
                ts.brush, rectangle, centredFormat);

            // Write labels
            ts = Descriptor.GetTextStyle("LabelStyle");
            CommonUI.TextStyle numStyle = Descriptor.GetTextStyle("NumberStyle");

            // -- Cost to construct
            Point p = Descriptor.GetPoint("CostLabelPos");

            string costString = "<B>" + facType.ConstructionCost.ToString() + "</B>";
            // With a colony, the price is that colony's production cost, colored by ColorPrice
            // against the base construction cost.
            if (colony != null)
            {
                int cost = colony.CostToProduce(facType);
                costString = "<B>" + ProductionItemPanel.ColorPrice(cost, facType.ConstructionCost) + "</B>";
            }
            
            string s = Cydato.StringDB.LOC[259] + costString;
            renderer.DrawText(g, s, p);


            // -- Time to construct
            p = Descriptor.GetPoint("TimeLabelPos");                     
            s = Cydato.StringDB.LOC[260] + facType.ConstructionTime + "</B>";
            renderer.DrawText(g, s, p);

            // -- Upkeep
            p = Descriptor.GetPoint("UpkeepLabelPos");                   
            // Upkeep follows the same rule as cost: the colony's figure when a colony is given,
            // otherwise the facility type's base upkeep.
            int upkeep = (colony == null) ? 
                facType.BaseUpkeep : colony.Upkeep(facType);
            s = Cydato.StringDB.LOC[261] + upkeep + "</B>";
            renderer.DrawText(g, s, p);
        }


        /// <summary>
        /// Centres the dialog on its parent
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            // The dialog is recentred on its parent each time it is activated, not only the first
            // time.
            CenterToParent();
        }

        /// <summary>
        /// Adds description and upgrades info to the text panel.
        /// </summary>
        private void FillTextPanel()
        {
            string s = facType.Description;
            System.Collections.Generic.List<FacilityType> upgrds = facType.UpgradesTo;
            // A single upgrade is appended directly after the StringDB label, while several are
            // listed two per line with commas; for example, A, B, C gives "\nA,  B," and then
            // "\nC".
            if (upgrds.Count == 1)
            {
                string s2 = Cydato.StringDB.LOC[262] + upgrds[0].Name;
                s += s2;
            }
            else if (upgrds.Count > 1)
            {
                string s2 = Cydato.StringDB.LOC[262];
                for (int i = 0; i < upgrds.Count; i += 2)
                {
                    s2 += "\n" + upgrds[i].Name;
                    if (i < upgrds.Count - 1)
                    {
                        s2 += ",  " + upgrds[i + 1].Name;
                        // The comma after the second name on a line is added only when more
                        // upgrades follow.
                        if (i < upgrds.Count - 2)
                            s2 += ",";
                    }
                }
                s += s2;
            }
            textPanel.SetText(s);
        }
        #endregion
    }
}

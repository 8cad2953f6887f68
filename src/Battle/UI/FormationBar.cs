/*
 * Builds the battle screen's formation toolbar and keeps its buttons in step with the current
 * selection. The constructor places each button from the descriptor and gives it a tooltip built
 * from a MainBattlePanel key binding. Every click goes to ButtonHandler, which forwards it to the
 * matching MainBattlePanel command. UpdateButtons reads the selected groups and ships, enables or
 * highlights buttons, records the line count and spacing to show, and invalidates the panel so
 * OnPaint draws those two indicators.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using SlimDX.Direct3D9;
using Cydato;
using Cydato.Forms;
using Armada2526.SharedUI;
using Armada2526.CoreTypes;

namespace Armada2526.Battle.UI
{
    class FormationBar : DescriptorPanel
    {
        ImageButton FormationCircle_Button;
        ImageButton FormationCaracole_Button;
        ImageButton FormationLineAbreast_Button;
        ImageButton IncreaseLines_Button;
        ImageButton DecreaseLines_Button;
        ImageButton IncreaseSpacing_Button;
        ImageButton DecreaseSpacing_Button;
        ImageButton AIControl_Button;
        ImageButton RetreatButton;
        ImageButton LaunchGroundButton;
        ImageButton GroupButton;

        /// <summary>
        /// Largest NumLines among the selected non-retreating groups, or 0 when there are none;
        /// OnPaint draws no indicator for 0.
        /// </summary>
        int linesToShow;
        /// <summary>
        /// Largest spacing value as an int among those groups, or -1 when there are none; -1
        /// matches no spacing case in OnPaint.
        /// </summary>
        int spacingToShow;

        /// <summary>
        /// Each button's shortcut comes from the MainBattlePanel passed in, but ButtonHandler
        /// routes clicks to Battle.Current.MainBattlePanel.
        /// </summary>
        public FormationBar(MainBattlePanel mb)
            : base("FormationBar")
        {
            PanelDescriptor descr = Descriptor;

            Point pt;

            pt = descr.GetPoint("FormationCirclePos");
            AddButton(ref FormationCircle_Button, "@FormationCircle", pt, mb.SC_FormationCircle, "");

            pt = descr.GetPoint("FormationCaracolePos");
            AddButton(ref FormationCaracole_Button, "@FormationCaracole", pt, mb.SC_FormationCaracole, "");

            pt = descr.GetPoint("FormationLinePos");
            AddButton(ref FormationLineAbreast_Button, "@FormationLine", pt, mb.SC_FormationLineAbreast, "");

            pt = descr.GetPoint("IncLinePos");
            AddButton(ref IncreaseLines_Button, "@IncreaseLines", pt, mb.SC_IncreaseLines, StringDB.LOC[1626]);

            pt = descr.GetPoint("DecLinePos");
            AddButton(ref DecreaseLines_Button, "@DecreaseLines", pt, mb.SC_DecreaseLines, StringDB.LOC[1627]);

            pt = descr.GetPoint("IncSpacingPos");
            // The spacing buttons reuse the images of the line increase and decrease buttons.
            AddButton(ref IncreaseSpacing_Button, "@IncreaseLines", pt, mb.SC_IncreaseSpacing, StringDB.LOC[1628]);

            pt = descr.GetPoint("DecSpacingPos");
            AddButton(ref DecreaseSpacing_Button, "@DecreaseLines", pt, mb.SC_DecreaseSpacing, StringDB.LOC[1629]);

            pt = descr.GetPoint("AIControlPos");
            AddButton(ref AIControl_Button, "@BehaviorAIControl", pt, mb.SC_AIControl, "");

            pt = descr.GetPoint("GroupPos");
            AddButton(ref GroupButton, "@Group", pt, mb.SC_Group, "");

            pt = descr.GetPoint("RetreatPos");
            AddButton(ref RetreatButton, "@Retreat", pt, mb.SC_Retreat, "");

            pt = descr.GetPoint("LaunchGroundPos");
            AddButton(ref LaunchGroundButton, "@LaunchGroundUnits", pt, mb.SC_LaunchAction, "");

            descr.UseBackgroundImage(this);
        }

        /// <summary>
        /// Images are looked up as imageName plus "_Frame0" and "_Frame1"; the tooltip is used
        /// exactly as given.
        /// </summary>
        private void AddButton(ref ImageButton but, string imageName, Point pos, string toolTip)
        {
            string nname, sname;
            nname = imageName + "_Frame0";
            sname = imageName + "_Frame1";
            but = new ImageButton(nname, sname);
            but.Location = pos;
            but.ToolTipText = toolTip;
            Controls.Add(but);
            but.Click += new EventHandler(ButtonHandler);
        }
        
        /// <summary>
        /// The tooltip's lines are the text StringDB.GetGlobal gives for the binding's Name, its
        /// Description if not empty, the extra toolTip if not null or empty, and finally the key
        /// name in parentheses. Example: a global text "Circle", an empty description, toolTip ""
        /// and key "F5" give "Circle\n(F5)".
        /// </summary>
        private void AddButton(ref ImageButton but, string imageName, Point pos, KeyBinding shortcut, string toolTip)
        {
            string nname, sname;
            nname = imageName + "_Frame0";
            sname = imageName + "_Frame1";
            but = new ImageButton(nname, sname);
            but.Location = pos;
            string tt = StringDB.GetGlobal(shortcut.Name) + "\n";
            if (shortcut.Description != "")
                tt += shortcut.Description + "\n";
            if (toolTip != null && toolTip != "")
                tt += toolTip + "\n";
            tt += "(" + shortcut.KeyName + ")";
            but.ToolTipText = tt;
            Controls.Add(but);
            but.Click += new EventHandler(ButtonHandler);
        }

        public void UpdateButtons()
        {
            bool deploying;


            deploying = MainBattlePanel.Current.Deploying;

            List<Group> selGroups = MainBattlePanel.Current.SelectedGroups;
            List<BShip> selShips = MainBattlePanel.Current.SelectedShips;
            bool validFormations = false;
            bool groundSelected = (MainBattlePanel.Current.SelectedGroundGroups.Count > 0);
            bool canGroup = (selGroups.Count > 0 || selShips.Count > 0);
            // Every button the loop below can enable starts disabled, so one qualifying group is
            // enough to enable it.
            IncreaseLines_Button.Enabled = false;
            DecreaseLines_Button.Enabled = false;
            IncreaseSpacing_Button.Enabled = false;
            DecreaseSpacing_Button.Enabled = false;
            linesToShow = 0;
            spacingToShow = -1;
            RetreatButton.Enabled = false;

            int min, max;
            // Retreating groups are skipped entirely, so they neither enable buttons nor count
            // toward the indicators. Example: non-retreating groups with 2 and 3 lines and spacing
            // values 0 and 1 give linesToShow 3 and spacingToShow 1. Both spacing buttons are
            // enabled, since 0 < 2 and 1 > 0.
            foreach (Group g in selGroups)
            {
                if (g.IsRetreating == false)
                {
                    min = g.Formation.MinLinesAllowed;
                    max = g.Formation.MaxLinesAllowed;
                    if (g.Formation.NumLines > min)
                        DecreaseLines_Button.Enabled = true;
                    if (g.Formation.NumLines < max)
                        IncreaseLines_Button.Enabled = true;
                    if (g.Formation.NumLines > linesToShow)
                        linesToShow = g.Formation.NumLines;

                    // Spacing is treated as an int from 0 to 2: decreasing needs a value above 0,
                    // and increasing needs one below 2.
                    if ((int)g.Formation.Spacing > 0)
                        DecreaseSpacing_Button.Enabled = true;
                    if ((int)g.Formation.Spacing < 2)
                        IncreaseSpacing_Button.Enabled = true;
                    if ((int)g.Formation.Spacing > spacingToShow)
                        spacingToShow = (int)g.Formation.Spacing;

                    // Retreat is offered only if the battle allows it and at least one selected
                    // group is not already retreating.
                    if (Battle.Current.RetreatAllowed)
                        RetreatButton.Enabled = true;

                    validFormations = true;
                }
            }
            // Formation buttons need at least one non-retreating selected group; AI control also
            // accepts a ground group selection, and grouping needs any selected group or ship.
            FormationCircle_Button.Enabled = validFormations;
            FormationLineAbreast_Button.Enabled = validFormations;
            FormationCaracole_Button.Enabled = validFormations;
            GroupButton.Enabled = canGroup;
            AIControl_Button.Enabled = validFormations || groundSelected;

            SetSelectedFormation();
            SetSelectedLines();
            SetSelectedOrder();

            SetSelectedAIControl();
            SetSelectedBehavior();
            SetSelectedTarget();

            bool hasCargo = false;
            bool hasContamination = false;
            bool hasGassers = false;
            bool hasMiners = false;
            // Launch options are not gathered while deploying, which leaves the launch button
            // disabled with the default tooltip.
            if (deploying == false)
            {
                foreach (BShip s in MainBattlePanel.Current.AllSelectedShips())
                {
                    if (s.Group != null)
                    {
                        // Cargo counts even for a retreating group, but contamination and asteroid
                        // capability count only while the ship's group is not retreating; ships
                        // without a group are ignored.
                        foreach (BShip att in s.AttachedShips)
                            if (att.CargoUnit != null)
                                hasCargo = true;
                        if (s.Group.IsRetreating == false)
                        {
                            if (s.CanMakeContaminationAttack)
                                hasContamination = true;
                            if (s.Type.Has(CapabilityType.Asteroid))
                                hasMiners = true;
                        }
                    }
                }
            }

            string tt = "";
            if (hasCargo)
                tt += StringDB.LOC[1631];
            if (hasContamination)
                tt += StringDB.LOC[1632];
            if (hasGassers)
                tt += StringDB.LOC[1633];
            if (hasMiners)
                tt += StringDB.LOC[1634];
            // Each capability found adds its own localized line; with none, three default strings
            // are joined instead.
            if (tt == "")
                tt = StringDB.LOC[1635] + StringDB.LOC[1636] + StringDB.LOC[1637];
            LaunchGroundButton.ToolTipText = tt;

            LaunchGroundButton.Enabled = hasCargo || hasMiners || hasContamination || hasGassers;
            // Repaints so OnPaint shows the new line and spacing indicators.
            Invalidate();
        }

        /// <summary>
        /// Dispatches by comparing the sender with each button field; any other sender does
        /// nothing.
        /// </summary>
        private void ButtonHandler(Object sender, EventArgs e)
        {
            MainBattlePanel M = Battle.Current.MainBattlePanel;

            if (sender == FormationCircle_Button)
                M.SetFormationCircle();
            else if (sender == FormationLineAbreast_Button)
                M.SetFormationLineAbreast();
            else if (sender == FormationCaracole_Button)
                M.SetFormationCaracole();
            else if (sender == IncreaseLines_Button)
                M.IncreaseLines();
            else if (sender == DecreaseLines_Button)
                M.DecreaseLines();
            else if (sender == IncreaseSpacing_Button)
                M.IncreaseSpacing();
            else if (sender == DecreaseSpacing_Button)
                M.DecreaseSpacing();
            else if (sender == AIControl_Button)
                M.SetAIControl();
            else if (sender == GroupButton)
                M.DoGroup();
            else if (sender == RetreatButton)
                M.Retreat();
            else if (sender == LaunchGroundButton)
                M.DoLaunchAction();
        }

        private void SetSelectedOrder()
        {
        }

        private void SetSelectedLines()
        {
        }

        private void SetSelectedFormation()
        {
            // All three are cleared first, so mixed formations, an empty selection or an unlisted
            // formation type leave none highlighted; retreating groups count here too.
            FormationCircle_Button.Selected = false;
            FormationLineAbreast_Button.Selected = false;
            FormationCaracole_Button.Selected = false;

            List<Group> selected = MainBattlePanel.Current.SelectedGroups;
            if (selected.Count == 0)
                return;

            //If all selected groups use the same formation display it as such
            Type t = selected[0].Formation.GetType();
            foreach (Group ss in selected)
                if (ss.Formation.GetType() != t)
                    return;

            if (t == typeof(FormationCircle))
                FormationCircle_Button.Selected = true;
            else if (t == typeof(FormationLineAbreast))
                FormationLineAbreast_Button.Selected = true;
            else if (t == typeof(FormationCaracole))
                FormationCaracole_Button.Selected = true;
        }

        private void SetSelectedAIControl()
        {
            AIControl_Button.Selected = false;

            List<Group> selected = MainBattlePanel.Current.SelectedGroups;
            if (selected.Count == 0)
                return;
            // The button is highlighted only when every selected group has AiControl true; a mix,
            // or all false, leaves it off.
            bool val = selected[0].AiControl;
            foreach (Group ss in selected)
                if (ss.AiControl != val)
                    return;

            AIControl_Button.Selected = val;
        }

        private void SetSelectedBehavior()
        {
        }

        private void SetSelectedTarget()
        {
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            string fname = null;
            // Only 1 to 4 lines have an indicator image; 0 from an empty selection, or any larger
            // count, draws nothing.
            switch (linesToShow)
            {
                case 1: fname = "@Lines1"; break;
                case 2: fname = "@Lines2"; break;
                case 3: fname = "@Lines3"; break;
                case 4: fname = "@Lines4"; break;
            }
            if (fname != null)
            {
                Bitmap bmp = Battle.ImageManager.GetImage(fname);
                Point pt = Descriptor.GetPoint("CurrentLinePos");
                e.Graphics.DrawImage(bmp, pt);
            }

            fname = null;
            // The int is cast back to the spacing enum, so -1 or any value that is not Open, Loose
            // or Close draws nothing.
            switch ((Formation.FormationSpacing)spacingToShow)
            {
                case Formation.FormationSpacing.Open: fname = "@OrderOpen"; break;
                case Formation.FormationSpacing.Loose: fname = "@OrderLoose"; break;
                case Formation.FormationSpacing.Close: fname = "@OrderClose"; break;
            }
            if (fname != null)
            {
                Bitmap bmp = Battle.ImageManager.GetImage(fname);
                Point pt = Descriptor.GetPoint("CurrentSpacingPos");
                e.Graphics.DrawImage(bmp, pt);
            }

        }
    }
}

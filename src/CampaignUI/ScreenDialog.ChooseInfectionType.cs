/*
 * A modal dialog that lets the player pick a subset of the allowed infection types. It creates one
 * tick box for each type, all ticked at first, at numbered descriptor positions, and draws the
 * type names beside them. After the dialog closes, GetInfectionTypes maps the ticked boxes back to
 * their types by index.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.SharedUI;
using Cydato;

namespace Armada2526.CampaignUI
{
    class ChooseInfectionType : DescriptorDialog
    {
        List<InfectionType> allowedTypes;
        ImageTickBox[] tickBoxes;
        ImageButton okButton;

        public ChooseInfectionType(List<InfectionType> allowedTypes):base("ChooseInfectionTypeDialog")
        {
            this.allowedTypes = allowedTypes;
            okButton = Descriptor.CreateButton("OkButton");
            okButton.Location = Descriptor.GetPoint("OkButtonPos");
            okButton.DialogResult = DialogResult.OK;
            okButton.ToolTipText = StringDB.LOC[1733];
            Controls.Add(okButton);
            
            // tickBoxes[i] always belongs to allowedTypes[i], and GetInfectionTypes depends on
            // that index match.
            tickBoxes = new ImageTickBox[allowedTypes.Count];
            for(int i = 0; i < allowedTypes.Count; ++i)
            {
                ImageTickBox itb = Descriptor.CreateTickBox("TickBox");
                itb.Location = Descriptor.GetPoint("TickBoxPos" + (i+1));
                itb.Selected = true;
                itb.Click += new System.EventHandler(im_Click);
                Controls.Add(itb);
                tickBoxes[i] = itb;
            }

            CenterToParent();
        }

        public List<InfectionType> GetInfectionTypes()
        {
            List<InfectionType> l = new List<InfectionType>();

            for(int i = 0; i < tickBoxes.Length; ++i)
            {
                // The result keeps the order of allowedTypes and is empty when every box is
                // unticked.
                if(tickBoxes[i].Selected) l.Add(allowedTypes[i]);
            }
            return l;
        }

        void im_Click(object sender, EventArgs e)
        {
            ImageTickBox itb = sender as ImageTickBox;
            // The box's state is flipped by hand on each click and repainted straight away.
            itb.Selected = !itb.Selected;
            itb.Refresh();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            
            base.OnPaint(e);
            Rectangle r = Descriptor.GetArea("TitleArea");
            Armada2526.SharedUI.CommonUI.TextStyle ts = Descriptor.GetTextStyle("TitleStyle");
            
            e.Graphics.DrawString(Cydato.StringDB.LOC[1734], ts.font, ts.brush, r, centredFormat);

            ts = Descriptor.GetTextStyle("TextStyle");
            int n = allowedTypes.Count;
            // Labels are drawn for at most the first four types, even though a tick box is created
            // for every type.
            Utils.ClampMax(ref n, 4);
            for(int i = 0; i < n; ++i)
            {
                Point p = Descriptor.GetPoint("LabelPos" + (i + 1));
                e.Graphics.DrawString(allowedTypes[i].Name, ts.font, ts.brush, p);
            }
        }


    }
}

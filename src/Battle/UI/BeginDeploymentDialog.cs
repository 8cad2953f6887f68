/*
 * Shows a modal dialog for one player, with a localized title, the player's large symbol and a
 * localized message. It is closed by an OK button that returns DialogResult.OK. Positions, areas
 * and text styles come from the "BeginDeploymentDialog" descriptor, and ShowModal centres the
 * dialog before blocking on ShowDialog.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using SlimDX.Direct3D9;
using Cydato;
using Armada2526.SharedUI;

namespace Armada2526.Battle.UI
{
    class BeginDeploymentDialog : DescriptorDialog
    {
        ImageButton okButton;
        Armada2526.CoreGame.Player player;

        public BeginDeploymentDialog(Armada2526.CoreGame.Player p): base("BeginDeploymentDialog")
        {
            player = p;

            okButton = Descriptor.CreateButton("OkButton");
            okButton.Location = Descriptor.GetPoint("OkButtonPos");
            okButton.DialogResult = DialogResult.OK;
            okButton.ToolTipText = StringDB.LOC[1623];
            okButton.Click += new EventHandler(okButton_Click);
            Controls.Add(okButton);
            // The main game form owns the dialog, which is the window CenterToParent centres it
            // over.
            Owner = Armada.Form;
            
        }

        void okButton_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.OK;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            
            Rectangle area;
            area = Descriptor.GetArea("TitleArea");
            Rectangle area2;
            area2 = Descriptor.GetArea("MessageArea");
            CommonUI.TextStyle style = Descriptor.GetTextStyle("TitleStyle");
            CommonUI.TextStyle style2 = Descriptor.GetTextStyle("MessageStyle");
            Point p;
            p = Descriptor.GetPoint("SymbolPos");

            string str;
            str = StringDB.LOC[1624];
            e.Graphics.DrawString(str, style.font, style.brush, area, DescriptorDialog.centredFormat);
            
            e.Graphics.DrawImage(player.Symbols.LargeSymbol, p);

            // The message is two localized strings joined, centred in MessageArea like the title.
            str = StringDB.LOC[1625] + StringDB.LOC[1654];
            e.Graphics.DrawString(str, style2.font, style2.brush, area2, DescriptorDialog.centredFormat);
        }

        public void ShowModal()
        {
            CenterToParent();
            ShowDialog();
        }
    }
}

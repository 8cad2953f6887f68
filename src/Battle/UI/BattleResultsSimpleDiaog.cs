/*
 * Borderless dialog, sized and coloured from the "BattleResultsPanel" descriptor, that shows the
 * given results in an outlined panel; clicking the panel's close button sets DialogResult to OK,
 * which ends a ShowDialog call.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using Armada2526.SharedUI;

namespace Armada2526.Battle.UI
{
    class BattleResultsSimpleDiaog : Form
    {
        public BattleResultsSimpleDiaog(BattleResults results)
        {
            PanelDescriptor pd = PanelDescriptor.GetDescriptor("BattleResultsPanel");
            Size = pd.Size;
            BackColor = pd.Background;
            FormBorderStyle = FormBorderStyle.None;
            // Setting Owner gives CenterToParent in OnShown a parent to centre on, and keeps the
            // dialog tied to the main form.
            Owner = Armada.Form;
            ShowInTaskbar = false;

            BattleResultsPanel br = new BattleResultsPanel();
            br.Location = new Point(0, 0);
            br.Results = results;
            br.CloseClicked += new EventHandler(br_CloseClicked);
            br.DrawOutline = true;
            Controls.Add(br);
        }

        void br_CloseClicked(object sender, EventArgs e)
        {
            // When the form is shown with ShowDialog, assigning DialogResult closes it and returns
            // OK to the caller.
            DialogResult = DialogResult.OK;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);

            CenterToParent();
        }
    }
}

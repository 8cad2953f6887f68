/*
 * A tab page that paints one line of text for the player it was created with. The base class
 * paints first. The localized prefix and the player's full name are then drawn in the "Text" style
 * at (10,10).
 */
using System.Drawing;
using System.Windows.Forms;
using Armada2526.CoreGame;
using Armada2526.SharedUI;

namespace Armada2526.CampaignUI.Reports
{
    class HistoryReport : ArmadaTabPage
    {
        private Player player;

        public HistoryReport(Player p)
            : base("HistoryReportTab")
        {
            player = p;
        }

        protected override string PanelTitle
        {
            get { return Cydato.StringDB.LOC[731]; }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            var heroStyle = Descriptor.GetTextStyle("Text");
            e.Graphics.DrawString(Cydato.StringDB.LOC[732] + player.FullName, heroStyle.font,
                                    heroStyle.brush, new Point(10, 10));
        }
    }
}

/*
 * Shows a tab for one map square that states who the UI player believes owns the star there.
 * OpenForSquare only stores the square. OnPaint reads it on every repaint, asks the map for a star
 * and the UI player for that star's believed owner, and draws one centred message using the
 * descriptor's style and area.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;

using Armada2526.CoreTypes;
using Armada2526.CoreGame;
using Armada2526.Campaign;
using Armada2526.SharedUI;
using static Armada2526.SharedUI.CommonUI;
using Armada2526.Diplomacy;
using Armada2526.Diplomacy.UI;
using Cydato;
using Cydato.Forms;

namespace Armada2526.CampaignUI
{
    class SpaceDetailsTab : ArmadaTabPage
    {
        private SPos pos;

        public SpaceDetailsTab()
            : base("SpaceTab")
        {
            ToolTipText = null;
        }

        public void OpenForSquare(SPos square)
        {
            pos = square;
        }

        protected override string PanelTitle
        {
            get
            {
                return StringDB.LOC[595];
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            Player p = null;
            Star st = Game.sMap.GetStarAt(pos);
            if (st != null)
            {
                // Uses the UI player's belief rather than actual ownership, so the text can differ
                // from the star's true owner.
                p = Game.UIPlayer.PlayerBelievedToOwnStar(st.Index);
            }
            string msg;
            // A square with no star and a star with no believed owner both fall through to the
            // same no-owner text.
            if (p == null)
            {
                msg = StringDB.LOC[596];
            }
            else
            {
                msg = string.Format(StringDB.LOC[597], p.FullName) + StringDB.LOC[598];
            }
            TextStyle ts = Descriptor.GetTextStyle("MessageStyle");
            Rectangle r = Descriptor.GetArea("MessageArea");
            e.Graphics.DrawString(msg, ts.font, ts.brush, r, DescriptorPanel.centredFormat);
        }
    }
}

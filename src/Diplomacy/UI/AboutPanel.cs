/*
 * Draws the diplomacy dialog's summary of the other side in a negotiation: their name centred,
 * then war status, attitude and trust as localized words. Styles and positions are read from the
 * descriptor once, in the constructor. Setting Negotiation picks which player to show and
 * repaints. OnPaint reads that player, so Negotiation must be set before the panel paints.
 */
using System.Windows.Forms;
using System.Drawing;

using Cydato;
using Armada2526;
using Armada2526.CoreGame;
using Armada2526.SharedUI;
using Armada2526.CoreTypes;

namespace Armada2526.Diplomacy.UI
{
    class AboutPanel : DescriptorPanel
    {
        Negotiation _negotiaiton;
        Player player;

        SharedUI.CommonUI.TextStyle playerNameStyle, labelStyle, statusStyle;
        Point namePos, label1Pos, label2Pos, label3Pos, statusPos, attitudePos, trustPos;

        public AboutPanel()
            : base("NegotiationDialog\\AboutPanel")
        {
            playerNameStyle = Descriptor.GetTextStyle("PlayerNameStyle");
            labelStyle = Descriptor.GetTextStyle("LabelStyle");
            statusStyle = Descriptor.GetTextStyle("StatusStyle");
            namePos = Descriptor.GetPoint("NamePos");
            label1Pos = Descriptor.GetPoint("Label1Pos");
            label2Pos = Descriptor.GetPoint("Label2Pos");
            label3Pos = Descriptor.GetPoint("Label3Pos");
            statusPos = Descriptor.GetPoint("StatusPos");
            attitudePos = Descriptor.GetPoint("AttitudePos");
            trustPos = Descriptor.GetPoint("TrustPos");
        }
        public Negotiation Negotiation
        {
            get { return _negotiaiton; }
            set
            {
                _negotiaiton = value;
                // If the UI player is the listener, the proposer is shown; otherwise the listener
                // is shown, even when neither side is the UI player.
                player = _negotiaiton.Listener == Game.UIPlayer ? _negotiaiton.Proposer : _negotiaiton.Listener;
                this.Invalidate();
            }
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            Graphics g = e.Graphics;
            CommonUI.TextStyle cts = playerNameStyle;
            Point p = namePos;
            // Only X is replaced, to centre the name; for example, a width of 400 and a name 120
            // wide gives X = 140.
            p.X = (int)(Width - g.MeasureString(player.FullName, cts.font).Width) / 2;
            g.DrawString(player.FullName, cts.font, cts.brush, p);

            cts = labelStyle;
            g.DrawString("Status", cts.font, cts.brush, label1Pos);
            g.DrawString("Attitude", cts.font, cts.brush, label2Pos);
            g.DrawString(StringDB.LOC[1505], cts.font, cts.brush, label3Pos);

            cts = statusStyle;
            string s;
            if (Game.Diplomacy.AtWar(Negotiation.Listener, Negotiation.Proposer))
                s = StringDB.LOC[1506];
            else
                s = StringDB.LOC[1507];
            g.DrawString(s, cts.font, cts.brush, statusPos);
            // Liking is split into six bands at 0.5, 0.2, -0.2, -0.5 and -0.8, each tested with a
            // strict greater-than; for example, 0.3 picks string 1509, and exactly 0.5 also falls
            // to 1509.
            double d = player.AIPlayer.Relations.GetLiking(Game.UIPlayer);
            if (d > 0.5)
                s = StringDB.LOC[1508];
            else if (d > 0.2)
                s = StringDB.LOC[1509];
            else if (d > -0.2)
                s = StringDB.LOC[1510];
            else if (d > -0.5)
                s = StringDB.LOC[1511];
            else if (d > -0.8)
                s = StringDB.LOC[1512];
            else
                s = StringDB.LOC[1513];
            g.DrawString(s, cts.font, cts.brush, attitudePos);
            // Trust is split into five bands at 0.6, 0.3, -0.1 and -0.4; for example, -0.2 fails
            // the first three tests and picks string 1517.
            d = player.AIPlayer.Relations.GetTrust(Game.UIPlayer);
            if (d > 0.6)
                s = StringDB.LOC[1514];
            else if (d > 0.3)
                s = StringDB.LOC[1515];
            else if (d > -0.1)
                s = StringDB.LOC[1516];
            else if (d > -0.4)
                s = StringDB.LOC[1517];
            else
                s = StringDB.LOC[1518];
            g.DrawString(s, cts.font, cts.brush, trustPos);
        }
    }
}

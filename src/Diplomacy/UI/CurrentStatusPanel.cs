/*
 * Fills the negotiation dialog's agreement panel with the obligations already in force between the
 * UI player and the other party: a header plus the meWithThem obligations, then a header plus the
 * themWithMe ones, with a 10-unit spacer only when both sections appear.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Armada2526.CoreGame;
using static Armada2526.SharedUI.CommonUI;
using Cydato;
using Cydato.Forms;
using static Cydato.Forms.ListViewerPanel;


namespace Armada2526.Diplomacy.UI
{
    class CurrentStatusPanel : SharedUI.DescriptorScrollPanel
    {
        public CurrentStatusPanel() : base("NegotiationDialog\\AgreementPanel") { }

        public void InitForPlayer(Negotiation neg)
        {
            Player me = Game.UIPlayer;
            // The other party is whichever side of the negotiation is not the UI player.
            Player them = me == neg.Proposer ? neg.Listener : neg.Proposer;

            var meWithThem = Game.Diplomacy.GetObligationsTo(me, them);
            var themWithMe = Game.Diplomacy.GetObligationsOwed(me, them);

            var items = new List<IViewableListItem>();
            if (meWithThem.Count > 0)
            {
                items.Add(new StringItem(StringDB.LOC[1523], DipInstanceHeader.font, DipInstanceHeader.color));
                // Obligation objects go into the list directly as rows.
                foreach (var ob in meWithThem)
                    items.Add(ob);
            }
            if (themWithMe.Count > 0)
            {
                if (meWithThem.Count > 0)
                    items.Add(new Spacer(10));
                items.Add(new StringItem(StringDB.LOC[1524], DipInstanceHeader.font, DipInstanceHeader.color));
                foreach (var ob in themWithMe)
                    items.Add(ob);
            }

            // Empty sections are left out entirely, so with no obligations either way the panel is
            // emptied.
            ItemList = items;
        }
    }
}

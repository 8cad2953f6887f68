using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Armada2526.SharedUI;
using Armada2526.CoreGame;
using Armada2526.PBEM;

namespace Armada2526.CampaignUI
{
    /// <summary>
    /// Panel shown in a LAN game while this machine waits for the other players: it lists the
    /// players whose orders or end of round have not yet arrived, one name per line.
    /// </summary>
    class LANWaitingIndicator : DescriptorPanel
    {
        List<Player> _players = new List<Player>();

        public LANWaitingIndicator() : base("LANWaitingIndicator")
        {
        }

        /// <summary>
        /// Reads again which players are waited for; called after each network message.
        /// </summary>
        public void UpdateView()
        {
            if (!Visible)
                return;

            _players = CampaignNetworkHandler.GetPlayersWaitedFor();
            Invalidate();
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // The panel is shown without a message arriving, so the list is read when it appears.
            UpdateView();
        }

        #region Rendering

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;

            // The first name goes in PlayerNameArea, each following one a line lower.
            CommonUI.TextStyle ts = Descriptor.GetTextStyle("NameStyle");
            Rectangle r = Descriptor.GetArea("PlayerNameArea");
            foreach (Player p in _players)
            {
                g.DrawString(p.FullNameOrContactName, ts.font, ts.brush, r, DescriptorPanel.centredFormat);
                r.Offset(0, r.Height);
            }
        }
        #endregion
    }
}

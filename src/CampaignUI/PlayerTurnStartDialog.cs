/*
 * Modal notice that a given player's turn is starting, showing a title, the player's full name and
 * their large symbol. One shared instance is built on the first ShowModal and reused; its layout
 * values and OK button are held in static fields set by the private constructor. ShowModal stores
 * the player before each showing, and OnPaint reads it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using Cydato;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.Campaign;
using Armada2526.SharedUI;
using static Armada2526.SharedUI.CommonUI;

namespace Armada2526.CampaignUI
{
    class PlayerTurnStartDialog : DescriptorDialog
    {
        static PlayerTurnStartDialog instance;

        static TextStyle titleStyle;
        static TextStyle playerNameStyle;
        static RectangleF titleArea;
        static RectangleF messageArea;
        static ImageButton okButton;
        static Point symbolPos;
        /// <summary>
        /// Set by ShowModal before each display; OnPaint depends on it being non-null.
        /// </summary>
        static Player player;

        private PlayerTurnStartDialog()
            : base("PlayerTurnStartDialog")
        {
            okButton = Descriptor.CreateButton("OkButton");
            okButton.Location = Descriptor.GetPoint("OkButtonPos");
            okButton.DialogResult = DialogResult.OK;
            okButton.ToolTipText = StringDB.LOC[541];
            okButton.Click += new EventHandler(okButton_Click);
            Controls.Add(okButton);

            titleArea = Descriptor.GetArea("TitleArea");
            messageArea = Descriptor.GetArea("MessageArea");
            titleStyle = Descriptor.GetTextStyle("TitleStyle");
            playerNameStyle = Descriptor.GetTextStyle("PlayerNameStyle");
            symbolPos = Descriptor.GetPoint("SymbolPos");
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            // When shown modally, setting DialogResult closes the dialog; otherwise it is only
            // hidden, so the single instance stays available for reuse.
            if (Modal)
            {
                DialogResult = DialogResult.OK;
            }
            else
            {
                Hide();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            string s = StringDB.LOC[542];
            e.Graphics.DrawString(s, titleStyle.font, titleStyle.brush, titleArea, DescriptorDialog.centredFormat);

            e.Graphics.DrawString(player.FullName, playerNameStyle.font, playerNameStyle.brush, messageArea, DescriptorDialog.centredFormat);
            e.Graphics.DrawImage(player.Symbols.LargeSymbol, symbolPos);
        }

        public static void ShowModal(Player p)
        {
            player = p;

            if (instance == null)
            {
                // Created once and owned by the main game form, so later calls only recentre and
                // show it again.
                instance = new PlayerTurnStartDialog();
                instance.Owner = Armada.Form;
            }

            instance.CenterToParent();
            instance.ShowDialog();
        }
    }
}

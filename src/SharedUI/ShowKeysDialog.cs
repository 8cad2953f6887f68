using System;
using System.Drawing;
using System.Windows.Forms;
using Cydato;
using Cydato.Forms;
using static Cydato.Forms.ListViewerPanel;

namespace Armada2526.SharedUI
{
    /// <summary>
    /// Dialog for displaying key mapping information.
    /// </summary>
    internal class ShowKeysDialog : DescriptorDialog
    {
        /// <summary>
        /// Chooses which control groups the dialog lists. Both shows campaign controls first and
        /// then battle controls.
        /// </summary>
        public enum KeysSet
        {
            Campaign,
            Battle,
            Both
        }

        /// <summary>
        /// Key line class for the scroll list
        /// </summary>
        class KeyLine : IViewableListItem
        {
            /// <summary>
            /// A single row descriptor shared by every line, so all rows have the same height and
            /// layout.
            /// </summary>
            PanelDescriptor descriptor;

            string keyString;
            string descrioption;

            public KeyLine(PanelDescriptor pd, string ks, string desc)
            {
                descriptor = pd;
                keyString = ks;
                descrioption = desc;
            }

            #region IViewableListItem Members

            public int Height
            {
                get { return descriptor.Size.Height; }
            }

            public System.Collections.Generic.IEnumerable<System.Windows.Forms.Control> Controls
            {
                // Rows have no child controls. They draw themselves in Paint, which is why
                // PositionControls does nothing.
                get { return null; }
            }

            public void PositionControls(System.Drawing.Rectangle r)
            {
                // Nothing to position
            }

            public void Paint(System.Drawing.Graphics g, System.Drawing.Rectangle r)
            {
                // Draw key
                Point p = descriptor.GetPoint("KeyTextPos");
                // Descriptor points are relative to the row, so they are shifted by the row's
                // origin in the panel.
                p.Offset(r.Location);
                CommonUI.TextStyle ts = descriptor.GetTextStyle("KeyStyle");
                g.DrawString(keyString, ts.font, ts.brush, p);

                // Draw description
                p = descriptor.GetPoint("DescriptionTextPos");
                p.Offset(r.Location);
                ts = descriptor.GetTextStyle("DescriptionStyle");
                g.DrawString(descrioption, ts.font, ts.brush, p);
            }

            #endregion
        }

        ImageButton closeButton;

        DescriptorScrollPanel scrollPanel;

        /// <summary>
        /// Control list
        /// </summary>
        System.Collections.Generic.List<IViewableListItem> itemList;

        PanelDescriptor itemPD;

        /// <summary>
        /// Constructor
        /// </summary>
        public ShowKeysDialog(KeysSet keySet) : base("ShowKeysDialog")
        {
            SuspendLayout();

            // Close button
            closeButton = Descriptor.CreateButton("CloseButton");
            closeButton.Location = Descriptor.GetPoint("CloseButtonPos");
            closeButton.ToolTipText = StringDB.LOC[918];
            // Because the button has a DialogResult, clicking it closes the modal dialog without a
            // click handler.
            closeButton.DialogResult = DialogResult.OK;
            Controls.Add(closeButton);

            // Scroll panel
            scrollPanel = new DescriptorScrollPanel("ShowKeysDialog\\ScrollPanel");
            scrollPanel.Location = Descriptor.GetPoint("ScrollPanelPos");
            Controls.Add(scrollPanel);

            // Item list
            itemList = new System.Collections.Generic.List<IViewableListItem>();
            // Every KeyLine is built with this one descriptor.
            itemPD = PanelDescriptor.GetDescriptor("ShowKeysDialog\\ScrollPanel\\Item");

            // Add the controls
            switch (keySet)
            {
                case KeysSet.Campaign:
                    AddCampaignControls();
                    break;
                case KeysSet.Battle:
                    AddBattleControls();
                    break;
                case KeysSet.Both:
                    AddCampaignControls();
                    AddBattleControls();
                    break;
            }

            // Add the list to the control
            scrollPanel.ItemList = itemList;

            ResumeLayout();
        }

        /// <summary>
        /// Paint
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            // Controls Title
            CommonUI.TextStyle ts = Descriptor.GetTextStyle("TitleStyle");
            Point p = Descriptor.GetPoint("TitlePos");
            // This title is drawn as a literal and is not taken from StringDB, unlike the other
            // text in these dialogs.
            e.Graphics.DrawString("Controls", ts.font, ts.brush, p);
        }

        #region Events

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);

            if (Visible == true)
                CenterToParent();
        }

        protected override void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            base.OnPreviewKeyDown(sender, e);

            // F1 also closes the dialog with OK, in the same way as the close button.
            if (e.KeyCode == Keys.F1)
                DialogResult = DialogResult.OK;
        }

        void AddCampaignControls()
        {
            itemList.Add(new KeyLine(itemPD, StringDB.LOC[956], StringDB.LOC[957]));   // Select Object
            itemList.Add(new KeyLine(itemPD, StringDB.LOC[958], StringDB.LOC[959]));   // Id Object
            itemList.Add(new KeyLine(itemPD, StringDB.LOC[960], StringDB.LOC[961]));   // Cycle Object
            itemList.Add(new KeyLine(itemPD, StringDB.LOC[962], StringDB.LOC[963]));   // Lock on Object
            // An 8-pixel gap between groups of related controls.
            itemList.Add(new Spacer(8));

            itemList.Add(new KeyLine(itemPD, StringDB.LOC[964], StringDB.LOC[965]));   // Forward Thrust
            itemList.Add(new KeyLine(itemPD, StringDB.LOC[966], StringDB.LOC[967]));   // Reverse Thrust
            itemList.Add(new KeyLine(itemPD, StringDB.LOC[968], StringDB.LOC[969]));   // Launch Fighters
            itemList.Add(new KeyLine(itemPD, StringDB.LOC[970], StringDB.LOC[971]));   // Recall fighters
            itemList.Add(new KeyLine(itemPD, StringDB.LOC[1933], StringDB.LOC[1934]));   // Load Bomber
            itemList.Add(new Spacer(8));

            itemList.Add(new KeyLine(itemPD, StringDB.LOC[972], StringDB.LOC[973]));  // Combat spd up - Left Mouse Button
            // Two keys share the same description string (973), so they appear as alternatives for
            // one action.
            itemList.Add(new KeyLine(itemPD, StringDB.LOC[974], StringDB.LOC[973]));  // combat spd up - rt mouse button
            itemList.Add(new KeyLine(itemPD, StringDB.LOC[975], StringDB.LOC[976]));   // combat spd dn
            itemList.Add(new KeyLine(itemPD, StringDB.LOC[977], StringDB.LOC[978]));   // emergency stop
            // These key labels are literals and are shown the same way in every language.
            itemList.Add(new KeyLine(itemPD, "]", StringDB.LOC[1990]));   // increase turn rate
            itemList.Add(new KeyLine(itemPD, "[", StringDB.LOC[1991]));   // decrease turn rate
            itemList.Add(new Spacer(8));

            itemList.Add(new KeyLine(itemPD, StringDB.LOC[979], StringDB.LOC[980]));   // Gun - Primary Control
            itemList.Add(new KeyLine(itemPD, StringDB.LOC[981], StringDB.LOC[982]));   // bkwd gun cycle
            itemList.Add(new KeyLine(itemPD, StringDB.LOC[983], StringDB.LOC[984]));   // frwd gun cycle
            itemList.Add(new KeyLine(itemPD, StringDB.LOC[985], StringDB.LOC[986]));   // reset weapon aiming to default angle
            itemList.Add(new Spacer(8));

            itemList.Add(new KeyLine(itemPD, StringDB.LOC[987], StringDB.LOC[988]));   // Heavy barge - Primary Control
            itemList.Add(new KeyLine(itemPD, StringDB.LOC[989], StringDB.LOC[990]));   // bkwd barge slot cycle
            itemList.Add(new KeyLine(itemPD, StringDB.LOC[991], StringDB.LOC[992]));   // frwd barge slot cycle
            itemList.Add(new KeyLine(itemPD, StringDB.LOC[993], StringDB.LOC[994]));   // Activate slot weapon
            itemList.Add(new KeyLine(itemPD, StringDB.LOC[995], StringDB.LOC[996]));   // Forced planet bombard
            itemList.Add(new KeyLine(itemPD, StringDB.LOC[997], StringDB.LOC[998]));   // Colony ship trans mode
            itemList.Add(new KeyLine(itemPD, StringDB.LOC[1989], StringDB.LOC[1988]));   // Replenish ord selected tube/bay
            itemList.Add(new Spacer(8));

            itemList.Add(new KeyLine(itemPD, StringDB.LOC[999], StringDB.LOC[1000]));   // Campaign Detail screen
        }

        void AddBattleControls()
        {
            // Battle rows reuse several key strings from the campaign list, but some have
            // battle-specific descriptions, such as 1001 instead of 957. The order also differs
            // from the campaign list: cycle comes before id.
            itemList.Add(new KeyLine(itemPD, StringDB.LOC[956], StringDB.LOC[1001]));   // Select Object
            itemList.Add(new KeyLine(itemPD, StringDB.LOC[960], StringDB.LOC[1002]));   // Cycle Object
            itemList.Add(new KeyLine(itemPD, StringDB.LOC[958], StringDB.LOC[1003]));   // Id Object
            itemList.Add(new KeyLine(itemPD, StringDB.LOC[962], StringDB.LOC[1004]));   // Lock on Object
            itemList.Add(new Spacer(8));

            itemList.Add(new KeyLine(itemPD, StringDB.LOC[964], StringDB.LOC[965]));   // Forward Thrust
            itemList.Add(new KeyLine(itemPD, StringDB.LOC[966], StringDB.LOC[967]));   // Reverse Thrust
            itemList.Add(new KeyLine(itemPD, StringDB.LOC[968], StringDB.LOC[969]));   // Launch Fighters
            // The same key string (991) as the campaign barge slot row, with a battle description.
            itemList.Add(new KeyLine(itemPD, StringDB.LOC[991], StringDB.LOC[1005]));   // load selected ord type (a necessity ingame)
            itemList.Add(new Spacer(8));

            itemList.Add(new KeyLine(itemPD, StringDB.LOC[970], StringDB.LOC[1006]));   // recall fighters
            itemList.Add(new KeyLine(itemPD, StringDB.LOC[1007], StringDB.LOC[1008]));   // transport/capture self-destructing
            itemList.Add(new KeyLine(itemPD, StringDB.LOC[1655], StringDB.LOC[1010]));   // drone claim hijacking fighter
            itemList.Add(new Spacer(8));

            itemList.Add(new KeyLine(itemPD, StringDB.LOC[972], StringDB.LOC[973]));  // Combat spd up - Left Mouse Button
            itemList.Add(new KeyLine(itemPD, StringDB.LOC[974], StringDB.LOC[973]));  // combat spd up - rt mouse button
            itemList.Add(new KeyLine(itemPD, StringDB.LOC[975], StringDB.LOC[976]));   // combat spd dn
            itemList.Add(new KeyLine(itemPD, StringDB.LOC[977], StringDB.LOC[1011]));   // emergency stop
            itemList.Add(new Spacer(8));

            // Aiming
            itemList.Add(new KeyLine(itemPD, StringDB.LOC[1012], StringDB.LOC[1013]));  // frwd aim mode
            itemList.Add(new KeyLine(itemPD, StringDB.LOC[1014], StringDB.LOC[1015]));  // reverse aim mode
            itemList.Add(new KeyLine(itemPD, StringDB.LOC[1009], StringDB.LOC[1016]));  // Return to auto aim mode
            itemList.Add(new KeyLine(itemPD, StringDB.LOC[1017], StringDB.LOC[1018]));  // reset weapon aiming to default angle
            itemList.Add(new KeyLine(itemPD, StringDB.LOC[1019], StringDB.LOC[1020]));  // Toggle static/free aim mode
            itemList.Add(new KeyLine(itemPD, StringDB.LOC[1656], StringDB.LOC[1657]));  // Sticky/nonsticky targeting mode
            itemList.Add(new KeyLine(itemPD, StringDB.LOC[1021], StringDB.LOC[1022]));  // lock on target
            itemList.Add(new Spacer(8));

            // Gun control
            itemList.Add(new KeyLine(itemPD, StringDB.LOC[1023], StringDB.LOC[1024]));  // Primary Control
            itemList.Add(new KeyLine(itemPD, StringDB.LOC[1025], StringDB.LOC[1026]));  // frwd gun cycle
            itemList.Add(new KeyLine(itemPD, StringDB.LOC[1027], StringDB.LOC[1028]));   // bkwd gun cycle
            // This key label is a literal and is not localized.
            itemList.Add(new KeyLine(itemPD, "0-9 ", StringDB.LOC[1029]));   // direct weapon control select
            itemList.Add(new KeyLine(itemPD, StringDB.LOC[1030], StringDB.LOC[1031]));   // Select active weapons
            itemList.Add(new Spacer(8));

            // Manual camera control
            itemList.Add(new KeyLine(itemPD, StringDB.LOC[1032], StringDB.LOC[1033]));  // rotate right
            itemList.Add(new KeyLine(itemPD, StringDB.LOC[1034], StringDB.LOC[1035]));  // rotate left
            itemList.Add(new KeyLine(itemPD, StringDB.LOC[1036], StringDB.LOC[1037]));  // rotate up
            itemList.Add(new KeyLine(itemPD, StringDB.LOC[1038], StringDB.LOC[1039]));  // rotate down
            itemList.Add(new KeyLine(itemPD, StringDB.LOC[1040], StringDB.LOC[1041]));  // zoom in
            itemList.Add(new KeyLine(itemPD, StringDB.LOC[1042], StringDB.LOC[1043]));  // zoom out
            itemList.Add(new KeyLine(itemPD, StringDB.LOC[1044], StringDB.LOC[1045]));   // reset camera
            itemList.Add(new Spacer(8));

            // Cameras
            itemList.Add(new KeyLine(itemPD, StringDB.LOC[1046], StringDB.LOC[1047]));   // 3rd person camera
            itemList.Add(new KeyLine(itemPD, StringDB.LOC[1048], StringDB.LOC[1049]));   // View from your ship
            itemList.Add(new KeyLine(itemPD, StringDB.LOC[1050], StringDB.LOC[1051]));   // View from target if locked
            itemList.Add(new KeyLine(itemPD, StringDB.LOC[1052], StringDB.LOC[1053]));   // View from chase camera
            itemList.Add(new KeyLine(itemPD, StringDB.LOC[1054], StringDB.LOC[1055]));   // View target if locked

        }
        #endregion
    }
}

/*
 * Builds a modal dialog for picking ships to load or unload at one map position, with the choice
 * of which ships left to subclasses. PreparePanel records the player and position, rebuilds the
 * control set, has the subclass fill masterShipList (CreateShipLists(bool) does this for it),
 * expands every list, lets the subclass add its own controls, and only then hands the lists to
 * shipSelectionPanel. Layout places that panel in a descriptor area, and painting draws the
 * subclass's PanelTitle.
 */
using Armada2526.Campaign;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.SharedUI;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;
using Cydato;

namespace Armada2526.CampaignUI
{
    abstract class LoadUnloadBase : DescriptorDialog
    {
        protected ShipSelectionPanel shipSelectionPanel = new ShipSelectionPanel();
        protected Player player;
        protected SPos pos;
        /// <summary>
        /// One entry per fleet of the player at pos that has at least one eligible ship; rebuilt
        /// from scratch on every PreparePanel call.
        /// </summary>
        protected List<ShipSelectionList> masterShipList;
        protected ImageButton okButton;
        protected ImageButton cancelButton;

        public LoadUnloadBase() : base("LoadUnloadPanel")
        {
            okButton = Descriptor.CreateButton("OkButton");
            okButton.Location = Descriptor.GetPoint("OkButtonPos");
            okButton.ToolTipText = StringDB.LOC[455];

            cancelButton = Descriptor.CreateButton("CancelButton");
            cancelButton.Location = Descriptor.GetPoint("CancelButtonPos");
            cancelButton.ToolTipText = StringDB.LOC[234];
            cancelButton.Click += new System.EventHandler(cancelButton_Click);
        }

        void cancelButton_Click(object sender, System.EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
        }

        public void PreparePanel(Player p, SPos pos)
        {
            player = p;
            this.pos = pos;
            // Clearing first stops repeated PreparePanel calls from stacking duplicate controls,
            // but it also drops controls added by an earlier CreateCustomControls, so that hook
            // must add them again each time.
            Controls.Clear();
            Controls.Add(okButton);
            Controls.Add(cancelButton);
            Controls.Add(shipSelectionPanel);
            // Order matters: the lists must exist before they are expanded and before they are
            // handed to the panel.
            CreateShipLists();
            CreateShipSelectionControls();
            CreateCustomControls();
            shipSelectionPanel.ShipList = masterShipList;
            CenterToParent();
        }

        protected virtual void CreateCustomControls()
        {
        }

        protected abstract void CreateShipLists();

        protected abstract string PanelTitle
        {
            get;
        }

        /// <summary>
        /// Walks the chain of fleets at pos through NextFleet and keeps only the player's fleets
        /// that end up with ships eligible for the given direction.
        /// </summary>
        protected void CreateShipLists(bool forLoading)
        {
            masterShipList = new List<ShipSelectionList>();

            for (Fleet f = Fleet.GetFirstFleetAt(pos.X, pos.Y); f != null; f = f.NextFleet)
                if (f.Player == player)
                {
                    ShipSelectionList ssl = new ShipSelectionList(f, false);

                    if (forLoading)
                        ssl.AddShipsAvailableForLoading(f);
                    else
                        ssl.AddShipsAvailableForUnloading(f);

                    // Fleets with no eligible ships get no entry at all, so an empty
                    // masterShipList means nothing can be moved here.
                    if (ssl.totalShips > 0)
                    {
                        // Cargo options are offered only when loading.
                        if (forLoading)
                            ssl.AddCargoOptions();

                        // Fleets awaiting orders under manual control go to the front with their
                        // own title; each is inserted at index 0, so two such fleets met as A then
                        // B end up ordered B, A, ahead of all others.
                        if (f.IsWaitingForOrders() && !f.Autocontrolled)
                        {
                            ssl.title = StringDB.LOC[390];
                            masterShipList.Insert(0, ssl);
                        }
                        else
                            masterShipList.Add(ssl);
                    }
                }
        }       

        private void CreateShipSelectionControls()
        {
            foreach (ShipSelectionList ssl in masterShipList)
                ssl.Expanded = true;
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);

            Rectangle rect = Descriptor.GetArea("ScrollPanel");
            shipSelectionPanel.Size = rect.Size;
            shipSelectionPanel.Location = rect.Location;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            Graphics g = e.Graphics;

            CommonUI.TextStyle titleStyle = Descriptor.GetTextStyle("TitleStyle");
            RectangleF titleRect = Descriptor.GetAreaF("TitleArea");
            // Trims two units off the bottom of the title area before centring the text in it.
            titleRect.Height -= 2.0f;
            g.DrawString(PanelTitle, titleStyle.font, titleStyle.brush, titleRect, centredFormat);
        }
    }
}

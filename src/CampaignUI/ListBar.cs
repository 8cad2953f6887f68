/*
 * Builds a bar of image buttons that drive a ListViewer and two pop-up panels. Four mode buttons
 * share one click handler. It switches the viewer between fleets, colonies, messages and a finder,
 * and leaves only the clicked button selected. The two expander buttons toggle the list viewer and
 * the money panel through the main form's UI. Button images, positions and tooltips come from the
 * ListBar descriptor and the string table.
 */
using System;
using Armada2526.SharedUI;
using Cydato;
using Armada2526.CoreGame;


namespace Armada2526.CampaignUI {
    class ListBar : Armada2526.SharedUI.DescriptorPanel  {

        private ImageButton showFleetsButton;
        private ImageButton showColoniesButton;
        private ImageButton showEventsButton;
        private ImageButton showFinderButton;

        private ImageButton listExpanderButton;
        private ImageButton moneyExpanderButton;

        private ListViewer listViewer = null;

        /// <summary>
        /// The viewer is stored for the mode buttons to switch, so it has to be non-null before any
        /// of them is clicked.
        /// </summary>
        public ListBar(ListViewer viewer)
            : base("ListBar") {

            listViewer = viewer;

            listExpanderButton = Descriptor.CreateButton("ListViewPopUpButton");
            listExpanderButton.Location = Descriptor.GetPoint("ListViewPopUpButtonPos");
            listExpanderButton.ToolTipText = StringDB.LOC[423];
            Controls.Add(listExpanderButton);

            showFleetsButton = Descriptor.CreateButton("ShowFleetsButton");
            showFleetsButton.Location = Descriptor.GetPoint("ShowFleetsButtonPos");
            showFleetsButton.ToolTipText = StringDB.LOC[424];
            Controls.Add(showFleetsButton);

            showColoniesButton = Descriptor.CreateButton("ShowColoniesButton");
            showColoniesButton.Location = Descriptor.GetPoint("ShowColoniesButtonPos");
            showColoniesButton.ToolTipText = StringDB.LOC[425];
            Controls.Add(showColoniesButton);

			showEventsButton = Descriptor.CreateButton("ShowEventsButton");
            showEventsButton.Location = Descriptor.GetPoint("ShowEventsButtonPos");
            showEventsButton.ToolTipText = StringDB.LOC[426];
            Controls.Add(showEventsButton);

            showFinderButton = Descriptor.CreateButton("ShowFinderButton");
            showFinderButton.Location = Descriptor.GetPoint("ShowFinderButtonPos");
            showFinderButton.ToolTipText = StringDB.LOC[1668];
            Controls.Add(showFinderButton);

            moneyExpanderButton = Descriptor.CreateButton("MoneyPanelPopUpButton");
            moneyExpanderButton.Location = Descriptor.GetPoint("MoneyPanelPopUpButtonPos");
            moneyExpanderButton.ToolTipText = StringDB.LOC[427];
            Controls.Add(moneyExpanderButton);

            moneyExpanderButton.Click += new EventHandler(moneyExpanderButton_Click);
            listExpanderButton.Click += new EventHandler(listExpanderButton_Click);
            showFleetsButton.Click += new EventHandler(ListControlButton_Click);
            showColoniesButton.Click += new EventHandler(ListControlButton_Click);
            showEventsButton.Click += new EventHandler(ListControlButton_Click);
            showFinderButton.Click += new EventHandler(ListControlButton_Click);
        }

        /// <summary>
        /// The expander buttons work on any turn, unlike the mode buttons.
        /// </summary>
        private void moneyExpanderButton_Click(object sender, EventArgs e) {
            Armada.Form.UI.ToggleMoneyPanel();
        }

        private void listExpanderButton_Click(object sender, EventArgs e) {
            Armada.Form.UI.ToggleListViewer();
        }

        /// <summary>
        /// Ignored unless the UI player is the player whose turn it is. Otherwise all four mode
        /// buttons are deselected first, and then only the clicked one is selected again.
        /// </summary>
        private void ListControlButton_Click(object sender, EventArgs e) {
            if(Game.TurnPlayer != Game.UIPlayer) return;
            showEventsButton.Selected = showColoniesButton.Selected = showFleetsButton.Selected = false;
            showFinderButton.Selected = false;
            // Fleets and colonies turn the finder off; the events view leaves the finder state
            // unchanged.
            if (sender == showFleetsButton) {
                listViewer.FinderOff();
                listViewer.Mode = ListViewer.DisplayMode.Fleets;
                showFleetsButton.Selected =true;
            }
            else if (sender == showColoniesButton) {
                listViewer.FinderOff();
                listViewer.Mode = ListViewer.DisplayMode.Colonies;
                showColoniesButton.Selected = true;
            }
            else if (sender == showEventsButton) {
                listViewer.Mode = ListViewer.DisplayMode.Messages;
                showEventsButton.Selected = true;
            }
            else if (sender == showFinderButton) {
                // From the messages view the finder first switches the viewer to colonies; from
                // fleets or colonies it keeps the current mode.
                if (listViewer.Mode == ListViewer.DisplayMode.Messages) {
                    listViewer.Mode = ListViewer.DisplayMode.Colonies;
                }
                listViewer.FinderOn();
                showFinderButton.Selected = true;
            }
            // Every accepted click also makes the viewer visible, even if the expander had hidden
            // it.
            listViewer.Visible = true;
        }

        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e) {
            base.OnPaint(e);
        }
    }
}

/*
 * Lets the player choose cargo from the colony at a map position and load it onto ships there.
 * LoadShips(Player, SPos) hands setup to the base PreparePanel, and the CreateShipLists override
 * asks the base to build its lists with the flag set to true. When OK is clicked, each cargo
 * option's spinner count is turned into actual loads, one load order per cargo option is recorded,
 * the result is set to OK and the advisor is told the panel closed for that position.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Armada2526.CampaignUI;
using Armada2526.CoreTypes;
using Armada2526.CoreGame;
using Armada2526.FrontEnd;
using Armada2526.SharedUI;
using Armada2526.HelpAndAdvice;
using Cydato;
using Cydato.Forms;

namespace Armada2526.CampaignUI
{
    /// <summary>
    /// Panel subclass that allows the user to choose ships to load.
    /// </summary>
    class ShipLoadingPanel : LoadUnloadBase
    {

        #region Constructors

        /// <summary>
        /// Construtor
        /// </summary>
        public ShipLoadingPanel()
        {
            okButton.Click +=new EventHandler(okButton_Click);
        }

        public void LoadShips(Player p, SPos pos)
        {
            PreparePanel(p, pos);            
        }
        #endregion //Constructors

        #region Overrides

        protected override void CreateShipLists()
        {
            CreateShipLists(true);
        }
        #endregion //Overrides

        #region Callbacks

        /// <summary>
        /// Cargo is loaded and orders are recorded before the result is set, so whatever reacts to
        /// the OK result sees the loads already made.
        /// </summary>
        void okButton_Click(object sender, EventArgs e)
        {
            LoadShips();
            DialogResult = DialogResult.OK;
            Advisor.LoadShipsPanelClosed(pos);
        }
        #endregion //Callbacks

        #region Methods

        /// <summary>
        /// Perform the action of loading the chosen cargo from the colony onto the ships
        /// </summary>
        void LoadShips()
        {
            Colony c = Colony.GetColonyAt(pos);
            foreach (ShipSelectionList ssl in masterShipList)
            {
                foreach (ShipSelectionList.ShipListEntry ssle in ssl.shipEntries)
                {
                    if (ssle.cargoList != null)
                    {
                        foreach (ShipSelectionList.CargoOption co in ssle.cargoList)
                        {
                            List<int> shipNumbers = new List<int>();
                            Ship cShip = ssl.fleet.FirstShip;
                            // Each spin loads one ship: the walk resumes from the ship after the
                            // last one loaded and skips ships the entry can't take. Example:
                            // spinner 2, fleet A, B, C with A not fitting: B is loaded, then C. If
                            // the fleet runs out, the remaining spins load nothing.
                            for (int x = 0; x < co.spinner.Value; x++)
                            {
                                while (cShip != null)
                                {
                                    if (ssle.CanAddToEntry(cShip))
                                    {
                                        c.LoadShipWithCargo(cShip, co.cargoItem);
                                        shipNumbers.Add(cShip.GetOrderTag());
                                        cShip = cShip.NextShip;
                                        break;
                                    }
                                    cShip = cShip.NextShip;
                                }
                            }

                            Order.AddLoadOrder(c.Pos, shipNumbers, co.cargoItem);
                        }
                    }
                }
            }
        }
        #endregion //Methods

        #region Properties

        protected override string PanelTitle { get { return StringDB.LOC[394]; } }
                
        #endregion //Properties
    }
}

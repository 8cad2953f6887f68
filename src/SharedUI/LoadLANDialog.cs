using System.Collections.Generic;

using Cydato;

using Armada2526.FrontEnd;
using Armada2526.CoreGame;
using static Armada2526.Campaign.NewGame;

namespace Armada2526.SharedUI
{
    /// <summary>
    /// Loads a save from the LAN save folder and, instead of entering the game, opens a host lobby
    /// filled with the saved game's players.
    /// </summary>
    class LoadLANDialog : LoadGameDialog
    {
        public LoadLANDialog() : base()
        {
        }

        protected override string folderPath
        {
            get { return Armada.LANSavePath; }
        }

        protected override void LoadGame()
        {
            LoadGame(new LoadingScreenLoader(LANLoadingCallback));
        }

        private static void LANLoadingCallback(LoadingScreen ls)
        {
            try
            {
                DataManager.OnLoadCampaign();
                string saveGameFilename = LoadGameDialog.gameToLoad;
                Game.LoadGame(saveGameFilename);

                // create lobby
                List<NewPlayer> players = CreatePlayerList();
                string description = StringDB.LOC[(int)StringDB.LAN.Turn] + " " + Game.CurrentTurn;
                FrontEndBackground bg = new FrontEndBackground();
                HostLANGame hc = new HostLANGame(bg, players, null,
                    description, CreateGame, true);
                bg.AddCenteredControl(hc);
                bg.NextScreen = ArmadaForm.MainMenuScreen;
                Armada.Form.currentFullScreen.GotoScreen(bg, true);
            }
            catch
            {
                string msgTitle = StringDB.LOC[(int)StringDB.Menus.LoadFailed];
                string msgBody = StringDB.LOC[(int)StringDB.Menus.LoadFailedBody];
                NotificationDialog.ShowModal(msgTitle, msgBody);
                ls.FSControl.GotoScreen(ArmadaForm.MainMenuScreen, true);
                return;
            }

        }

        /// <summary>
        /// This method creates NewPlayers for the HostLANGame Lobby based on the current in-game factions and
        /// observing/active status.  This probably can't happen until the game is completely loaded (e.g. in 
        /// the Load Callback probably).
        /// </summary>
        private static List<NewPlayer> CreatePlayerList()
        {
            List<NewPlayer> players = new List<NewPlayer>();

            foreach (Player p in Game.players)
            {
                // create the new player object...
                NewPlayer np = new NewPlayer();
                players.Add(np);

                // all loaded players must be AI; the observing/playing AIs
                // will change things anyway.
                np.aiPlayer = true;
                // This flag is overwritten below for inactive players, so an inactive player
                // always starts frozen whatever its faction says.
                np.aiStartFrozen = p.Faction.StartFrozen;
                np.ContactInfo = null;
                np.faction = p.Faction;
                np.SymbolSet = p.Symbols;

                // override the AI startFrozen flag if the player is not active
                if (p.Active == false)
                    np.aiStartFrozen = true;
            }

            return players;
        }

        /// <summary>
        /// This create-game callback for the lobby always reports success.
        /// </summary>
        private static bool CreateGame()
        {
            return true;
        }
    }
}

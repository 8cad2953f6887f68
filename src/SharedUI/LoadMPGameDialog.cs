/*
 * Lists and loads multiplayer saves, choosing the folder and list builder by the current
 * DisplayMode: PBEM reads the inbox folder, Hosted reads the in-progress folder, and other modes
 * fall back to the base dialog. SetMode updates the tick buttons and rebuilds the file list. In
 * hosted mode, each .2526gip file is deserialized as PBEMGameDetails and compared against the
 * .2526Orders files in the same folder to show how many orders are still missing. The constructor
 * subscribes to two MailDaemon events whose handlers marshal updates onto the UI thread; LoadGame
 * and cancelButton_Click unsubscribe them. Loading a hosted game opens the matching .2526sav,
 * applies every order file present, then resolves the PBEM turn.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

using System.Drawing;
using System.Windows.Forms;

using Cydato;
using Cydato.Forms;
using static Armada2526.SharedUI.CommonUI;

using Armada2526.FrontEnd;
using Armada2526.CoreGame;
using Armada2526.PBEM;

namespace Armada2526.SharedUI
{
    /// <summary>
    /// A dialog for loading a multiplayer game in cooperative or PBEM mode.
    /// </summary>
    class LoadMPGameDialog : LoadGameDialog
    {
        /// <summary>
        /// Selected state of these two buttons is driven by SetMode, so the ticked button shows the
        /// active mode.
        /// </summary>
        ImageButton PBEMButton;
        ImageButton PBEMHostedButton;
        ImageButton checkMailButton;
        /// <summary>
        /// Shows either the latest mail subjects or, after a hosted game is clicked, the players
        /// whose orders are missing; each writer replaces the whole ItemList.
        /// </summary>
        DescriptorScrollPanel newMessagesArea;
        PanelDescriptor nfaDescriptor;

        /// <summary>
        /// Read by folderPath, UpdateFileList, the scroll click, LoadGame and deleteButton_Click,
        /// so changing it without SetMode leaves the list stale.
        /// </summary>
        DisplayMode mode;

        /// <summary>
        /// SinglePlayer and LAN get no special handling here: both use the base folder and the base
        /// list builder.
        /// </summary>
        public enum DisplayMode
        {
            SinglePlayer,
            PBEM,
            Hosted,
            LAN,
        }

        /// <summary>
        /// The constructor.
        /// </summary>
        /// <param name="startMode">The initial mode</param>
        public LoadMPGameDialog(DisplayMode startMode)
            : base("LoadMPGameDialog")
        {
            // Layout is suspended while the controls are added so it is recalculated once.
            SuspendLayout();
            CreateButtons();
            ResumeLayout();

            // Must follow CreateButtons because SetMode sets Selected on the buttons created
            // there; it also fills the file list for the starting mode.
            SetMode(startMode);

            // Fills the messages area and the outbox count that OnPaint draws.
            UpdateNewMessagesArea();
            UpdateOutBoxDetails();
        }

        /// <summary>
        /// Create the new buttons and add them to the window.
        /// </summary>
        private void CreateButtons()
        {
            // Each button is built from the layout descriptor by key, placed at a descriptor
            // point, and given a localized tooltip and a click handler.
            PBEMButton = Descriptor.CreateButton("PBEMButton");
            PBEMButton.Location = Descriptor.GetPoint("PBEMButtonPos");
            PBEMButton.ToolTipText = StringDB.LOC[(int)StringDB.Load.PBEM];
            PBEMButton.Click += new EventHandler(PBEMButton_Click);
            this.Controls.Add(PBEMButton);

            PBEMHostedButton = Descriptor.CreateButton("PBEMHostedButton");
            PBEMHostedButton.Location = Descriptor.GetPoint("PBEMHostedButtonPos");
            PBEMHostedButton.ToolTipText = StringDB.LOC[(int)StringDB.Load.PBEMHosted];
            PBEMHostedButton.Click += new EventHandler(PBEMHostedButton_Click);
            this.Controls.Add(PBEMHostedButton);

            checkMailButton = Descriptor.CreateButton("CheckMailButton");
            checkMailButton.Location = Descriptor.GetPoint("CheckMailButtonPos");
            checkMailButton.ToolTipText = StringDB.LOC[(int)StringDB.Load.CheckMail];
            checkMailButton.Click += new EventHandler(checkMailButton_Click);
            this.Controls.Add(checkMailButton);

            // nfaDescriptor supplies the text style for every item put into newMessagesArea.
            nfaDescriptor = Descriptor.GetSubPanel("NewFilesPanel");
            newMessagesArea = new DescriptorScrollPanel("LoadMPGameDialog\\NewFilesPanel");
            newMessagesArea.Location = Descriptor.GetPoint("NewFilesPanelPos");
            Controls.Add(newMessagesArea);

            // Both handlers are kept in fields so LoadGame and cancelButton_Click can remove them,
            // stopping MailDaemon from calling back into this dialog after it closes.
            newMailHandler = new EventHandler(NewMailCallback);
            MailDaemon.NewMailReceived += newMailHandler;
            outBoxHandler = new EventHandler(OutBoxCallback);
            MailDaemon.OutBoxSent += outBoxHandler;
        }

        /// <summary>
        /// Checks the mail account for new messages.
        /// </summary>
        void checkMailButton_Click(object sender, EventArgs e)
        {
            // The button is disabled and Refresh repaints immediately, so the checking message is
            // visible before the blocking CheckInbox call.
            statusText = StringDB.LOC[(int)StringDB.Load.CheckingMail];
            checkMailButton.Enabled = false;
            Refresh();
            try
            {
                // Returns whether any message was downloaded; the file list is rebuilt in either
                // case.
                bool receivedAMessage = EmailHelper.CheckInbox();

                if (receivedAMessage)
                {
                    statusText = StringDB.LOC[(int)StringDB.Load.DownloadedMessages];
                }
                else
                {
                    statusText = StringDB.LOC[(int)StringDB.Load.NoMessages];
                }

                UpdateFileList();
            }
            catch (MailBee.Pop3Mail.MailBeePop3LoginBadCredentialsException)
            {
                // All three login failures map to the same bad-login message.
                statusText = StringDB.LOC[(int)StringDB.Load.BadLogin];
            }
            catch (MailBee.Pop3Mail.MailBeePop3LoginBadMethodException)
            {
                statusText = StringDB.LOC[(int)StringDB.Load.BadLogin];
            }
            catch (MailBee.Pop3Mail.MailBeePop3LoginNegativeResponseException)
            {
                statusText = StringDB.LOC[(int)StringDB.Load.BadLogin];
            }
            catch (MailBee.Pop3Mail.MailBeePop3OptionalCommandNotSupportedException)
            {
                // An unsupported optional command and a negative server response both map to the
                // security error message.
                statusText = StringDB.LOC[(int)StringDB.Load.SecurityError];
            }
            catch (MailBee.Pop3Mail.MailBeePop3NegativeResponseException)
            {
                statusText = StringDB.LOC[(int)StringDB.Load.SecurityError];
            }
            catch
            {
                // Any other exception only sets a generic mail error; nothing is rethrown.
                statusText = StringDB.LOC[(int)StringDB.Load.MailCheckError];
            }
            finally
            {
                // Runs on success and failure, so the button never stays disabled.
                checkMailButton.Enabled = true;
                Refresh();
            }

            // Runs after the finally block, so the latest-mail list refreshes even when the check
            // failed.
            UpdateNewMessagesArea();
        }

        /// <summary>
        /// Sets the mode to LAN.
        /// </summary>
        void LANButton_Click(object sender, EventArgs e)
        {
            SetMode(DisplayMode.LAN);
        }

        /// <summary>
        /// Sets the mode to hosted PBEM.
        /// </summary>
        void PBEMHostedButton_Click(object sender, EventArgs e)
        {
            SetMode(DisplayMode.Hosted);
        }

        /// <summary>
        /// Sets the mode to PBEM.
        /// </summary>
        void PBEMButton_Click(object sender, EventArgs e)
        {
            SetMode(DisplayMode.PBEM);
        }

        void singlePlayerButton_Click(object sender, EventArgs e)
        {
            SetMode(DisplayMode.SinglePlayer);
        }

        /// <summary>
        /// Shows the details of the selected hosted game when clicked.
        /// </summary>
        protected override void scrollPanel_MouseClick(object sender, MouseEventArgs e)
        {
            // The base handler updates selectedItem first; in hosted mode the messages area then
            // switches to the missing-players list for that game.
            base.scrollPanel_MouseClick(sender, e);
            if (selectedItem != null && mode == DisplayMode.Hosted)
            {
                // update stuff
                UpdateHostedGameDetails();
            }
        }

        /// <summary>
        /// Overridden to provide a different path depending on the currently
        /// selected display mode.
        /// </summary>
        protected override string folderPath
        {
            get 
            {
                // For example, PBEM returns Armada.InboxPath, Hosted returns
                // Armada.InProgressPath, and SinglePlayer or LAN return the base path.
                switch (mode)
                {
                    case DisplayMode.PBEM:
                        return Armada.InboxPath;
                    case DisplayMode.Hosted:
                        return Armada.InProgressPath;
                    default:
                        return base.folderPath; 
                }
            }
        }

        /// <summary>
        /// Draws the status text.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Status text is drawn left-aligned inside StatusArea; the outbox line below it uses a
            // separate string when the count is zero and otherwise substitutes the count into a
            // localized format.
            TextStyle ts = Descriptor.GetTextStyle("StatusTextStyle");
            Rectangle statusBox = Descriptor.GetArea("StatusArea");
            e.Graphics.DrawString(statusText, ts.font,
                ts.brush, statusBox, leftFormat);
            Point p = Descriptor.GetPoint("OutboxStatusPos");
            if (outboxMessages == 0)
            {
                e.Graphics.DrawString(StringDB.LOC[(int)StringDB.Load.NoOutboxMessages], ts.font, ts.brush, p);
            }
            else
            {
                e.Graphics.DrawString(String.Format(StringDB.LOC[(int)StringDB.Load.NumOutboxMessages], outboxMessages), ts.font, ts.brush, p);
            }

        }

        /// <summary>
        /// Starts empty, so no status is drawn until mail is checked or new mail arrives.
        /// </summary>
        string statusText = "";

        /// <summary>
        /// Set the display mode.
        /// </summary>
        private void SetMode(DisplayMode newMode)
        {
            // disable all buttons
            PBEMButton.Selected = false;
            // Both buttons are cleared before one is set, so at most one is ticked; SinglePlayer
            // and LAN leave both cleared.
            PBEMHostedButton.Selected = false;

            mode = newMode;

            switch (mode)
            {
                case DisplayMode.PBEM:
                    PBEMButton.Selected = true;
                    break;
                case DisplayMode.Hosted:
                    PBEMHostedButton.Selected = true;
                    break;
                default:
                    break;
            }

            // folderPath depends on mode, so the list must be rebuilt after each change.
            UpdateFileList();
        }

        /// <summary>
        /// Overridden to update hosted games properly.
        /// </summary>
        protected override void UpdateFileList()
        {
            // Hosted mode needs its own builder because its entries show turn and order status
            // rather than plain file names.
            if (mode == DisplayMode.Hosted)
            {
                UpdateHostedFiles();
            }
            else
            {
                base.UpdateFileList();
            }
        }

        private void UpdateHostedFiles()
        {
            // The selected file name is remembered and selection restored only if a file with the
            // same name is listed again; otherwise nothing stays selected.
            string selname = selectedItem == null ? null : selectedItem.name;
            selectedItem = null;

            dirInfo = new DirectoryInfo(folderPath);
            string filter = "*.2526gip";
            // The same folder is scanned twice: once for game info files, once for received order
            // files.
            FileSystemInfo[] infoArray = dirInfo.GetFileSystemInfos(filter);
            filter = "*.2526Orders";
            FileSystemInfo[] orderArray = dirInfo.GetFileSystemInfos(filter);

            List<IViewableListItem> itemList = new List<IViewableListItem>();
            foreach (FileSystemInfo info in infoArray)
            {
                // open the file and get the datestamp, incl required/recv'd files
                int numRequired = 0;
                int turn = 0;
                using (FileStream s = File.OpenRead(info.FullName))
                {
                    // we read all the details until the current turn and the required players
                    BinaryFormatter f = new BinaryFormatter();
                    // numRequired counts ExpectedFiles entries with no matching order file; for
                    // example, three expected and two present gives 1, shown through HostPending.
                    PBEMGameDetails d = (PBEMGameDetails)f.Deserialize(s);
                    foreach (string ofn in d.ExpectedFiles)
                    {
                        // Matching is by exact file name only, not by content or date.
                        if (!Array.Exists(orderArray, x => x.Name == ofn))
                        {
                            ++numRequired;
                        }
                    }
                    turn = d.Turn;
                }

                // For a file named "Map1 by <PlayerName>.2526gip" where <PlayerName> is the local
                // player name, the suffix is stripped and the turn and status are appended, e.g.
                // "Map1 Turn 4 -- " plus the status text.
                string name = Path.GetFileNameWithoutExtension(info.Name);
                string ext = " by " + MultiplayerSettings.Settings.PlayerName;
                if (name.EndsWith(ext)) 
                {
                    name = name.Substring(0, name.Length-ext.Length);
                }
                name = name + " " + StringDB.LOC[(int)StringDB.Common.Turn] + " " + turn;
                if (numRequired == 0)
                {
                    name += " -- " + StringDB.LOC[(int)StringDB.Load.HostAvailable];
                }
                else
                {
                    name += " -- " + String.Format(StringDB.LOC[(int)StringDB.Load.HostPending], numRequired);
                }

                // The FileLine name is the real file name, used later for loading, deleting and
                // restoring the selection; the built text is only for display.
                LoadSaveGamePanel.FileLine item =
                    new LoadSaveGamePanel.FileLine(info.Name, name, info.LastWriteTime, spDescriptor);

                itemList.Add(item);
                if (selname == info.Name)
                {
                    selectedItem = item;
                    item.Selected = true;
                }
            }

            // sort
            if (LoadSaveGamePanel.sort == LoadSaveGamePanel.SortTypes.ByName)
            {
                // ByName compares the file names, not the display text.
                itemList.Sort(delegate(IViewableListItem x, IViewableListItem y)
                    {
                        return (x as LoadSaveGamePanel.FileLine).name.CompareTo((y as LoadSaveGamePanel.FileLine).name);
                    });
            }
            else if (LoadSaveGamePanel.sort == LoadSaveGamePanel.SortTypes.ByDate)
            {
                // Negating the comparison puts the newest files first; any other sort setting
                // keeps the directory order.
                itemList.Sort(delegate(IViewableListItem x, IViewableListItem y)
                    {
                        return -(x as LoadSaveGamePanel.FileLine).date.CompareTo((y as LoadSaveGamePanel.FileLine).date);
                    });
            }

            // Replacing the list also drops any earlier selection state held by the panel.
            scrollPanel.ItemList = itemList;
        }

        protected override void LoadGame()
        {
            // disable event handlers
            MailDaemon.NewMailReceived -= newMailHandler;
            MailDaemon.OutBoxSent -= outBoxHandler;

            // Handlers were removed above in both branches; only hosted games need the custom
            // callback that merges order files.
            if (mode != DisplayMode.Hosted)
            {
                base.LoadGame();
            }
            else
            {
                LoadGame(new LoadingScreenLoader(PBEMLoadingCallback));
            }
        }

        /// <summary>
        /// Look at the latest mails in the inbox and list them.
        /// </summary>
        private void UpdateNewMessagesArea()
        {
            // just use the new files box for now
            TextStyle baseStyle = nfaDescriptor.GetTextStyle("NewMessageStyle");
            // The first row is a fixed header, followed by one row per name from LatestMails.
            List<string> names = EmailHelper.LatestMails;
            List<IViewableListItem> itemList = new List<IViewableListItem>();
            ListViewerPanel.StringItem item = 
                new ListViewerPanel.StringItem(StringDB.LOC[(int)StringDB.Load.Latest5Message],
                    baseStyle.font, baseStyle.color);
            itemList.Add(item);
            foreach (string s in names)
            {
                item = new ListViewerPanel.StringItem(s, 
                    baseStyle.font, baseStyle.color);
                itemList.Add(item);
            }
            newMessagesArea.ItemList = itemList;
        }

        private void UpdateHostedGameDetails()
        {
            // selectedItem.name is the file name inside folderPath, and the order files are
            // rescanned so the result reflects the folder now.
            LoadSaveGamePanel.FileLine i = selectedItem;
            string filename = Path.Combine(folderPath, i.name);

            dirInfo = new DirectoryInfo(folderPath);
            string filter = "*.2526Orders";
            FileSystemInfo[] orderArray = dirInfo.GetFileSystemInfos(filter);

            List<string> missingNames = new List<string>();
            using (FileStream s = File.OpenRead(filename))
            {
                // we read all the details until the current turn and the required players
                BinaryFormatter f = new BinaryFormatter();
                PBEMGameDetails d = (PBEMGameDetails)f.Deserialize(s);
                foreach (string ofn in d.ExpectedFiles)
                {
                    if (!Array.Exists(orderArray, x => x.Name == ofn))
                    {
                        // Contacts is indexed in step with ExpectedFiles, so both lists must share
                        // the same order; IndexOf returns the first match if a name appears twice.
                        missingNames.Add(d.Contacts[d.ExpectedFiles.IndexOf(ofn)].Name);
                    }
                }
            }

            // update the present list.
            TextStyle baseStyle = nfaDescriptor.GetTextStyle("NewMessageStyle");
            List<IViewableListItem> itemList = new List<IViewableListItem>();
            ListViewerPanel.StringItem item;
            if (missingNames.Count == 0)
            {
                item = new ListViewerPanel.StringItem(StringDB.LOC[(int)StringDB.Load.HostAvailable],
                    baseStyle.font, baseStyle.color);
                itemList.Add(item);
            }
            else
            {
                // The count slot is filled with an empty string because the missing names are
                // listed on the following rows.
                item = new ListViewerPanel.StringItem(String.Format(StringDB.LOC[(int)StringDB.Load.HostPending], ""),
                    baseStyle.font, baseStyle.color);
                itemList.Add(item);
                foreach (string s in missingNames)
                {
                    item = new ListViewerPanel.StringItem(s,
                        baseStyle.font, baseStyle.color);
                    itemList.Add(item);
                }
            }
            newMessagesArea.ItemList = itemList;
        }

        EventHandler newMailHandler;
        EventHandler outBoxHandler;

        /// <summary>
        /// Refreshed by UpdateOutBoxDetails and read only in OnPaint.
        /// </summary>
        int outboxMessages;

        private void NewMailCallback(object sender, EventArgs e)
        {
            // this needs invoke to invalidate the correct window
            this.BeginInvoke(new MethodInvoker(delegate()
            {
                UpdateNewMessagesArea();
                // BeginInvoke does not wait; the list, status text and repaint all run later on
                // the dialog's own thread.
                statusText = StringDB.LOC[(int)StringDB.Load.DownloadedMessages];
                Invalidate();
            }));
        }

        private void OutBoxCallback(object sender, EventArgs e)
        {
            // this needs invoke to invalidate the correct window
            this.BeginInvoke(new MethodInvoker(delegate()
            {
                // The outbox count is re-read and the dialog repainted so the outbox line matches
                // it.
                UpdateOutBoxDetails();
                Invalidate();
            }));
        }

        protected override void cancelButton_Click(object sender, EventArgs e)
        {
            // disable event handlers
            MailDaemon.NewMailReceived -= newMailHandler;
            MailDaemon.OutBoxSent -= outBoxHandler;
            base.cancelButton_Click(sender, e);
        }

        protected override void deleteButton_Click(object sender, EventArgs e)
        {
            // With nothing selected the click does nothing, not even the base handler.
            if (selectedItem != null)
            {
                // for hosted games we must also delete the savegames.
                if (mode == DisplayMode.Hosted)
                {
                    // For "Map1.2526gip", the order files are removed through EmailHelper and
                    // "Map1.2526sav" is deleted from InProgressPath before the base handler runs.
                    string filename = Path.Combine(folderPath, selectedItem.name);

                    // delete the order files
                    EmailHelper.DeleteOrderFiles(filename);

                    // delete the savegame 
                    string savFile = Path.GetFileNameWithoutExtension(filename) + ".2526sav";
                    savFile = Path.Combine(Armada.InProgressPath, savFile);
                    File.Delete(savFile);
                }                

                base.deleteButton_Click(sender, e);
            }
        }

        private void UpdateOutBoxDetails()
        {
            // EmailHelper reports the count of messages still waiting in the outbox.
            outboxMessages = EmailHelper.GetNumMessagesInOutbox();
        }

        private static void PBEMLoadingCallback(LoadingScreen ls)
        {
            try
            {
                // Campaign data is prepared before any save is read.
                DataManager.OnLoadCampaign();
                string saveGameFilename = LoadGameDialog.gameToLoad;

                // we save the main savegame to part of the working dir so it does not appear in lists
                // we also rename ".2526gip" to ".2526sav"
                saveGameFilename = Path.GetFileNameWithoutExtension(LoadGameDialog.gameToLoad) + ".2526sav";
                // gameToLoad points at the .2526gip file; the game state itself is read from the
                // .2526sav of the same base name in InProgressPath.
                saveGameFilename = Path.Combine(Armada.InProgressPath, saveGameFilename);

                // this loads the main save game
                Game.LoadGame(saveGameFilename);

                // now overwrite it with any filename files
                using (FileStream s = File.OpenRead(LoadGameDialog.gameToLoad))
                {
                    // Each expected order file is looked up in InProgressPath and applied only if
                    // it exists; missing orders are skipped without error.
                    BinaryFormatter f = new BinaryFormatter();
                    PBEMGameDetails d = (PBEMGameDetails)f.Deserialize(s);
                    foreach (string ofn in d.ExpectedFiles)
                    {
                        string order = Path.Combine(Armada.InProgressPath, ofn);
                        if (File.Exists(order))
                        {
                            EmailHelper.LoadPlayerOrders(order);
                        }
                    }
                }

                // finish the setup of the game and then transition to the i/gui
                LoadGameDialog.SetupAndTransitionToGameScreen(ls);

                // this line is necessary to run AI turns after we loaded a game (also protects against double turn processing)
                Game.ResolvePBEMTurn();
            }
            catch
            {
                // On any failure the game panel is cleared, a load-failed message is shown, and
                // the screen returns to the main menu.
                Game.MainGamePanel = null;
                string msgTitle = StringDB.LOC[(int)StringDB.Menus.LoadFailed];
                string msgBody = StringDB.LOC[(int)StringDB.Menus.LoadFailedBody]; ;
                NotificationDialog.ShowModal(msgTitle, msgBody);
                Armada.Form.currentFullScreen.GotoScreen(ArmadaForm.MainMenuScreen, true);
                return;
            }
        }
    }
}

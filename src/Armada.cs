/*
 * Starts the game, holds its global state and resolves where its files live. Main runs a fixed
 * sequence: it picks the working folder, reads the command line, loads shared text, locates the
 * base install, caches the local file tree, creates the user folders, shows a splash form, loads
 * data, runs the graphics loop and then shuts everything down. The command line must be read
 * before the base-install search and the folder setup, because it fills baseGameFolder and
 * modFolders, which those steps consume. Lookups of data files try the mod folders from the last
 * one listed to the first, then the cached working folder, then baseGameFolder.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Diagnostics;

using Microsoft.Win32;

using Cydato;

using SlimDX.Direct3D9;
using Device = SlimDX.Direct3D9.Device;

using Armada2526.SharedUI;
using Armada2526.PBEM;
using Armada2526.Sound;
using Armada2526.Battle;
using Armada2526.DebugAndTest;
using Armada2526.HelpAndAdvice;

namespace Armada2526
{		
	/// <summary>
	/// Game entry point and global state
	/// </summary>
	class Armada
	{
		/// <summary>
		/// Loads and setsup game
		/// </summary>
		[STAThread]
		public static void Main (string[] args)
		{
            // The try covers startup, the whole run and shutdown, so an exception from any stage
            // ends in the same message box and log entry.
            try
            {
                // Runs before the command line is read, so a -d argument can still move the
                // current directory afterwards.
                SetWorkingFolder();

                // Cleared before parsing; only a -sr argument gives it a value.
                SaveGameBaseName = "";

                // Returns false when a flag is missing its value or the -d folder cannot be
                // entered. The program then ends without any window.
                if (!ProcessCommandLie(args))
                {
                    return;
                }
                // Loaded after the command line so that a -d folder change applies to this
                // relative path. Later steps such as CheckForBaseGame and CheckAndCreatePaths take
                // their message texts from StringDB.LOC, so those entries have to be loaded by
                // this point.
                StringDB.ReadLOC(DataManager.MakeLanguagePath("Text\\Misc.txt.bin"));

                // CheckDRM always returns true, so Main never stops here.
                if (!CheckDRM())
                {
                    return;
                }

                // When this succeeds, baseGameFolder holds a folder that passed
                // TestBaseGameExists. GetExpansionOrBasePath and GetExpansionOrBaseFolder fall
                // back to that folder.
                if (!CheckForBaseGame())
                {
                    return;
                }

                // The cache must exist before any GetExpansionOrBasePath call, which reads
                // fileNameCache without a null check. It records the current directory as it
                // stands after SetWorkingFolder and any -d argument.
                CacheWorkingFolderContents();
                // The result is ignored, so a folder that cannot be created shows its message box
                // and startup continues. This call also turns mod folder names into full paths
                // under ModPath.
                CheckAndCreatePaths();

                // The form is created first because OpenSplashScreen, InitStartComponents and the
                // graphics manager all run after it.
                _armadaForm = new ArmadaForm();

                OpenSplashScreen();


                // The same ImageManager instance is shared with the battle code through a static
                // property, so both sides use one set of loaded images.
                _imageManager = new ImageManager();
                Battle.Battle.ImageManager = _imageManager;
                SoundManager.Initialize();

                // If data loading fails, the message loop is asked to exit and Main returns, so
                // the graphics manager and mail daemon are never started.
                if (!DataManager.OnLoadGame())
                {
                    Application.Exit();
                    return;
                }

                _imageManager.LoadCursors();
                _armadaForm.InitStartComponents();

                // The graphics manager is built from the form's size after InitStartComponents has
                // run. GraphicsDevice and GManager stay null until this line.
                GManager = new SlimDX.GraphicsManager(_armadaForm, true, _armadaForm.Width, _armadaForm.Height);

                MailDaemon.Start();

                SoundManager.StartMusicSet("Menus", 0);
                
                // Control stays here while the graphics manager runs. The shutdown steps below
                // start only after it returns.
                GManager.Run();
                
                // Shutdown releases graphics first, then sound, mail and LAN services, closes the
                // form and finally disposes the shared Direct3D objects.
                _imageManager.Dispose();
                GManager.Dispose();
                
                SoundManager.Close();
                MailDaemon.Stop();
                LANHelper.StopServer();
                LANHelper.StopClient();
                _armadaForm.Close();

                global::SlimDX.SampleFramework.Sample.DisposeD3D();
                Trace.WriteLine("Armada2526 Existing");
                // The SlimDX leak report is traced after every dispose above, so objects still
                // listed were not released by these steps.
                string report = global::SlimDX.ObjectTable.ReportLeaks();
                Trace.WriteLine(report);
            }
            catch (Exception e)
            {
                MessageBox.Show("Unhandled Exception " + e);
                ErrorReporting.LogException("Top Level Error ", e, false);
                // After the message box and the log entry, the exception is re-thrown, so the
                // process still ends with an error.
                throw e;
            }
		}


        /// <summary>
        /// Saves the user settings, including any BaseGameLocation recorded by CheckForBaseGame,
        /// and the advice history before ending the message loop on the calling thread.
        /// </summary>
        public static void Quit()
        {
            Properties.Settings.Default.Save();
            Advisor.SaveAdviceHistory();
            Application.ExitThread();
        }


        /// <summary>
        /// Relies on the paths set by CheckAndCreatePaths, so it must not run before Main has
        /// reached that step. Each failure shows a message box with the prefix and the folder, and
        /// the remaining folders are still attempted.
        /// </summary>
        public static void CreatePBEMFolders()
        {
            string errorPrefix = "Unable to create PBEM folder";

            CreateFolder(InboxPath, errorPrefix);
            CreateFolder(OutboxPath, errorPrefix);
            CreateFolder(InProgressPath, errorPrefix);
            CreateFolder(LANSavePath, errorPrefix);
        }

        /// <summary>
        /// Returns null until Main creates the ImageManager. fsw_Changed reads it through this
        /// property.
        /// </summary>
        public static ImageManager imageManager
        {
            get { return _imageManager;  }
        }

        public static ArmadaForm Form
        {
            get { return _armadaForm; }
        }

        /// <summary>
        /// Assigned only in Main, after data loading has succeeded.
        /// </summary>
        public static SlimDX.GraphicsManager GManager
        {
            get;
            private set;
        }

        /// <summary>
        /// Reads through GManager, so calling it before Main creates the graphics manager throws a
        /// NullReferenceException.
        /// </summary>
        public static Device GraphicsDevice
        {
            get { return GManager.Device; }
        }

        
        #region Paths and Locations available to all code
        /// <summary>
        /// Where maps reside in the file system
        /// </summary>
        public static string UserMapPath
        {
            get;
            private set;
        }

        /// <summary>
        /// Where Campaigns (Scenarios) reside in the file system
        /// </summary>
        public static string UserScenarioPath
        {
            get;
            private set;
        }

        /// <summary>
        /// Where Ccustom battles reside in the file system
        /// </summary>
        public static string UserCustomBattlePath
        {
            get;
            private set;
        }

        /// <summary>
        /// Where save games reside in the file system
        /// </summary>
        public static string SaveGamePath
        {
            get;
            private set;
        }

        /// <summary>
        /// Where actual player configuration data is saved/loaded
        /// </summary>
        public static string ConfigDataPath
        {
            get;
            private set;
        }

        /// <summary>
        /// Where mods reside in the file system
        /// </summary>
        public static string ModPath
        {
            get;
            private set;
        }

        /// <summary>
        /// InboxPath, OutboxPath, InProgressPath and LANSavePath are all set by CheckAndCreatePaths
        /// as subfolders of SaveGamePath, and only CreatePBEMFolders creates them.
        /// </summary>
        public static string InboxPath
        {
            get;
            private set;
        }

        public static string OutboxPath
        {
            get;
            private set;
        }

        public static string InProgressPath
        {
            get;
            private set;
        }

        public static string LANSavePath
        {
            get;
            private set;
        }
        #endregion

        /// <summary>
        /// Holds the -sr value followed by one space, for example "-sr Test" gives "Test ", or an
        /// empty string when the flag is absent.
        /// </summary>
        public static string SaveGameBaseName
        {
            get;
            private set;
        }

        /// <summary>
        /// This is a separate instance from GameRandom, so draws made for graphics never advance
        /// the gameplay sequence.
        /// </summary>
        public static Random GraphicsRandom
        {
            get { return _graphicsRand; }
        }

        /// <summary>
        /// The setter lets other code swap in a different Random, for example one built from a
        /// known seed. NextGameRandom then draws from the new instance.
        /// </summary>
        public static Random GameRandom
        {
            get { return _gameRand; }
            set { _gameRand = value; }
        }

        /// <summary>
        /// Watches the folder that contains dirName rather than dirName itself, because
        /// GetDirectoryName strips the last segment. For example, "Art" under C:\G resolves to
        /// C:\G\Art and C:\G is watched. The watcher is stored in fsWatcher, so a second call
        /// replaces the stored one. All four event kinds are routed to fsw_Changed.
        /// </summary>
        static void WatchFiles(string dirName, bool watchSubdirs)
        {
           FileSystemWatcher watcher = new FileSystemWatcher();
           string path = Path.GetFullPath(dirName);
           path = Path.GetDirectoryName(path);
           watcher.Path = path;
           watcher.IncludeSubdirectories = watchSubdirs;
           watcher.Filter = "*.*";
            // watch for changes in file names, LastWrite and creation times
            watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime;
            // Add event handlers.
            watcher.Changed += new FileSystemEventHandler(fsw_Changed);
            watcher.Created += new FileSystemEventHandler(fsw_Changed);
            watcher.Deleted += new FileSystemEventHandler(fsw_Changed);
            watcher.Renamed += new RenamedEventHandler(fsw_Changed);

            watcher.EnableRaisingEvents = true;

            fsWatcher = watcher;
        }

        /// <summary>
        /// Only Changed events trigger a reload; Created, Deleted and Renamed events reach this
        /// method and are ignored. The image manager is offered the lower-cased path first, and
        /// DataManager is tried only if the image manager did not reload it. FileSystemWatcher
        /// raises events on a thread-pool thread unless a synchronizing object is set, and none is
        /// set here.
        /// </summary>
        static void fsw_Changed(object sender, FileSystemEventArgs e)
        {
            if (e.ChangeType == WatcherChangeTypes.Changed)
            {
                string fullName = e.FullPath.ToLower();

                bool loaded = imageManager.ReloadChangedFile(fullName);
                if (!loaded)
                {
                    loaded = DataManager.ReloadChangedFile(fullName);
                }

            }
        }


        /// <summary>
        /// Gets next integer from game rand number,
        /// Resolves RND issue that there are rare condictions that next returns n, which means the array bounds will be invalid
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public static int NextGameRandom(int n)
        {
            // n must be zero or more; Random.Next throws on a negative n, and n of 0 returns 0,
            // which is passed back as it is.
            int val = GameRandom.Next(n);
            // A draw equal to n is rejected by drawing again, so callers can index an array of
            // length n with the result. For n = 5 the values returned lie in 0..4.
            if (val == n && n > 0)
            {
                return NextGameRandom(n);
            }
            return val;
        }

        
        /// <summary>
        /// Gets next integer from game rand number, note result is &gt;= n1, &lt;= n2,
        /// Resolves RND issue that there are rare condictions that next returns n2 
        /// </summary>
        /// <param name="n1"></param>
        /// <param name="n2"></param>
        /// <returns></returns>
        public static int NextGameRandom(int n1, int n2)
        {
            // The upper bound n2 is exclusive for Random.Next(n1, n2), so the result lies in
            // n1..n2-1; when n1 equals n2, Next returns n1, which is passed back as it is.
            int val = GameRandom.Next(n1, n2);
            // A draw equal to n2 is rejected by drawing again. For example, n1 = 2 and n2 = 5
            // returns 2, 3 or 4.
            if (val == n2 && n1 < n2)
            {
                return NextGameRandom(n1, n2);
            }
            return val;
        }

        /// <summary>
        /// Gets next integer from graphics rand number,
        /// Resolves RND issue that there are rare condictions that next returns n, which means the array bounds will be invalid
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public static int NextGraphicsRandom(int n)
        {
            // Same rule as NextGameRandom(int), applied to the graphics source so game draws are
            // untouched. An n of 0 returns 0.
            int val = GraphicsRandom.Next(n);
            if (val == n && n > 0)
            {
                return NextGraphicsRandom(n);
            }
            return val;
        }

        /// <summary>
        /// Gets next integer from graphics rand number, note result is &gt;= n1, &lt;= n2,
        /// Resolves RND issue that there are rare condictions that next returns n2 
        /// </summary>
        /// <param name="n1"></param>
        /// <param name="n2"></param>
        /// <returns></returns>
        public static int NextGraphicsRandom(int n1, int n2)
        {
            // Same rule as the game version: when n1 equals n2, n1 is passed back as it is.
            int val = GraphicsRandom.Next(n1, n2);
            if (val == n2 && n1 < n2)
            {
                return NextGraphicsRandom(n1, n2);
            }
            return val;
        }

        /// <summary>
        /// Returns the mod folder itself, not the file path. The reversed copy makes the last
        /// folder given to -mods win: with "A;B" and the file present in both, B is returned.
        /// Returns null when no mod folder has the file; the base install is not consulted.
        /// </summary>
        public static string FindLastModFolderWithFile(string fileName)
        {
            fileName = fileName.Replace('\\', Path.DirectorySeparatorChar);
            List<string> modFolderCopy = new List<string>(modFolders);
            modFolderCopy.Reverse();
            foreach (string folder in modFolderCopy)
            {
                string fullName = Path.Combine(folder, fileName);
                if (File.Exists(fullName))
                {
                    return folder;
                }
            }
            return null;
        }
        /// <summary>
        /// Gets the QualifiedPath of fileName applying all the mod files overrides
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static string GetLastModablePath(string fileName)
        {
            // Falls back to GetExpansionOrBasePath when no mod folder has the file, so the result
            // is never null, though it may name a file that does not exist.
            fileName = fileName.Replace('\\', Path.DirectorySeparatorChar);
            List<string> modFolderCopy = new List<string>(modFolders);
            modFolderCopy.Reverse();
            foreach (string folder in modFolderCopy)
            {
                string fullName = Path.Combine(folder, fileName);
                if (File.Exists(fullName))
                {
                    return fullName;
                }
            }
            return GetExpansionOrBasePath(fileName);
        }

        /// <summary>
        /// The folder version of GetLastModablePath uses Directory.Exists and falls back to
        /// GetExpansionOrBaseFolder.
        /// </summary>
        public static string GetLastModableFolderPath(string folderName)
        {
            folderName = folderName.Replace('\\', Path.DirectorySeparatorChar);
            List<string> modFolderCopy = new List<string>(modFolders);
            modFolderCopy.Reverse();
            foreach (string folder in modFolderCopy)
            {
                string fullName = Path.Combine(folder, folderName);
                if (Directory.Exists(fullName))
                {
                    return fullName;
                }
            }
            return GetExpansionOrBaseFolder(folderName);
        }


		#region Game setup, utility methods and properties
        /// <summary>
        /// Chooses the user root in this order: an existing My Games folder for the app, then an
        /// existing Saved Games folder for the app. If neither exists, it uses the app folder under
        /// Saved Games when Saved Games itself exists, otherwise the one under My Games. It then
        /// sets every user path, creates them in order and rewrites the mod folder list. It returns
        /// false at the first folder that cannot be created.
        /// </summary>
        static bool CheckAndCreatePaths()
        {
            // A two-level relative name, so every location below gets both segments appended.
            string appName = Path.Combine("Armada 2526", "Supernova");
            string myDocuments = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            string saveGames = Path.Combine(myDocuments, "Saved Games");
            string exeFolder = null;

            string test = Path.Combine(myDocuments, Path.Combine("My Games", appName));
            if (Directory.Exists(test))
            {
                exeFolder = test;
            }
            else
            {
                test = Path.Combine(saveGames, appName);
                if (Directory.Exists(test))
                {
                    exeFolder = test;
                }
            }

            if (exeFolder == null)
            {
                if (Directory.Exists(saveGames))
                {
                    exeFolder = Path.Combine(saveGames, appName);
                }
                else
                {
                    exeFolder = Path.Combine(myDocuments, Path.Combine("My Games", appName));
                }
            }

            UserMapPath = Path.Combine(exeFolder, "Maps");
            UserScenarioPath = Path.Combine(exeFolder, "Scenarios", "Campaigns");
            UserCustomBattlePath = Path.Combine(exeFolder, "Scenarios", "Battles");
            SaveGamePath = exeFolder;
            ModPath = Path.Combine(exeFolder, "Mods");

            InboxPath = Path.Combine(SaveGamePath, "Inbox");
            OutboxPath = Path.Combine(SaveGamePath, "Outbox");
            InProgressPath = Path.Combine(SaveGamePath, "PBEM In Progress");
            LANSavePath = Path.Combine(SaveGamePath, "LAN");

            // Config data goes under the local application data folder, not under the user root
            // chosen above.
            ConfigDataPath = Path.Combine(localAppData, Path.Combine(appName, "Config"));

            // Every path property is already assigned before these creations, so a failure
            // part-way leaves the later paths set but their folders not created.
            if (!CreateFolder(UserMapPath, StringDB.LOC[128]))
            {
                return false;
            }
            if (!CreateFolder(UserScenarioPath, StringDB.LOC[129]))
            {
                return false;
            }
            if (!CreateFolder(UserCustomBattlePath, StringDB.LOC[130]))
            {
                return false;
            }
            if (!CreateFolder(SaveGamePath, StringDB.LOC[131]))
            {
                return false;
            }
            if (!CreateFolder(ModPath, StringDB.LOC[132]))
            {
                return false;
            }
            if (!CreateFolder(ConfigDataPath, StringDB.LOC[133]))
            {
                return false;
            }

            // exeFolder is already a full path, so Path.Combine discards myDocuments and the
            // result is exeFolder\ScreenCapture\Series.
            string screenCapPath = Path.Combine(myDocuments, Path.Combine(exeFolder, "ScreenCapture", "Series"));
            ScreenCapture.SetBaseName(screenCapPath);


            // The loop walks a copy because entries are removed from modFolders inside it. An
            // entry that is not an existing path is tried as a name under ModPath: "-mods Foo"
            // becomes ModPath\Foo if that folder exists, and is otherwise dropped with a console
            // message.
            List<string> modFoldercopy = new List<string>(modFolders);
            foreach (string folder in modFoldercopy)
            {
                if (!Directory.Exists(folder))
                {
                    int index = modFolders.IndexOf(folder);
                    string fullName = Path.Combine(ModPath, folder);
                    if (Directory.Exists(fullName))
                    {
                        modFolders[index] = fullName;
                    }
                    else
                    {
                        Console.WriteLine(string.Format(StringDB.LOC[134], folder));
                        modFolders.Remove(folder);
                    }
                }
            }
            
            return true;
        }

        /// <summary>
        /// An existing folder returns true untouched. Any exception from creation shows errMes
        /// followed by the folder and returns false.
        /// </summary>
        static bool CreateFolder(string folder, string errMes)
        {
            try
            {
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }
            }
            catch
            {
                MessageBox.Show(errMes + " " + folder);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes the saved screen size, position and fullscreen flag to the console.
        /// </summary>
        static void SettingsDebug()
        {
            Console.WriteLine("Screen Size " + Properties.Settings.Default.ScreenSize.ToString());
            Console.WriteLine("Screen Pos " + Properties.Settings.Default.ScreenPos.ToString());
            Console.WriteLine("Full Screen " + Properties.Settings.Default.Fullscreen.ToString());
        }

        /// <summary>
        /// When the current directory has no Art folder but its parent does, the directory moves up
        /// one level, as when the program runs from a bin subfolder. Otherwise it is left
        /// unchanged.
        /// </summary>
        static void SetWorkingFolder()
        {
            if (Directory.Exists("Art"))
            {
                return;
            }

            if (Directory.Exists(Path.Combine("..", "Art")))
            {
                Directory.SetCurrentDirectory("..");
            }
        }


        /// <summary>
        /// Search order: the current directory, the location saved from a previous run, registry
        /// uninstall entries, a SteamApps folder under Program Files, up to three parent folders,
        /// Program Files, and then shortcuts. Each hit is saved to BaseGameLocation, except the
        /// saved location itself, which is already stored there.
        /// </summary>
        static bool CheckForBaseGame()
        {
            // baseGameFolder is null here unless a -basegamedir argument set it.
            if (baseGameFolder == null)
            {
                baseGameFolder = Directory.GetCurrentDirectory();
                if (TestBaseGameExists())
                {
                    Properties.Settings.Default.BaseGameLocation = baseGameFolder;
                    return true;
                }
                else
                {
                    // restore setting from previous install
                    baseGameFolder = Properties.Settings.Default.BaseGameLocation;
                    if (TestBaseGameExists())
                    {
                        return true;
                    }
                    else
                    {

                        // Both are cleared so a location that failed the test is not kept in the
                        // settings.
                        baseGameFolder = null;
                        Properties.Settings.Default.BaseGameLocation = null;

                        // search the registry for the installation location
                        string regKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
                        // Each uninstall subkey whose DisplayName matches exactly is tested. A
                        // match whose InstallLocation lacks the test file is passed over and the
                        // loop continues with the next subkey.
                        Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regKey);
                        // Mono's registry has no Uninstall key; a missing key is no entry found.
                        string[] subKeys = key == null ? new string[0] : key.GetSubKeyNames();

                        foreach (string subKeyName in subKeys)
                        {
                            Microsoft.Win32.RegistryKey subKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regKey + "\\" + subKeyName);
                            string displayName = (string)subKey.GetValue("DisplayName", "");
                            if (displayName == "Armada 2526")
                            {
                                baseGameFolder = (string)subKey.GetValue("InstallLocation", "");
                                if (TestBaseGameExists())
                                {
                                    Properties.Settings.Default.BaseGameLocation = baseGameFolder;
                                    return true;
                                }
                            }
                        }

                        // Each strategy has its own try block with an empty catch, so an exception
                        // in one just moves the search on to the next.
                        try
                        {
                            // if this is a steam install, find the location of the steam app and open specifics in there
                            string steamFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Steam\\SteamApps");
                            baseGameFolder = TestFolderForBaseGame(steamFolder);
                            if (baseGameFolder != null)
                            {
                                Properties.Settings.Default.BaseGameLocation = baseGameFolder;
                                return true;
                            }

                            // start at our current directory's parent and search from there
                            // this should find the bin dir if we are still using the installs bin folder
                            string curDir = Directory.GetCurrentDirectory();
                            string curParent = curDir;
                            // Tests at most three ancestors and stops at a drive root. From
                            // C:\A\B\bin it tests C:\A\B, then C:\A, then reaches C:\ and breaks.
                            for (int i = 0; i < 3; i++)
                            {
                                curParent = Directory.GetParent(curParent).FullName;

                                if (Path.GetPathRoot(curParent) == curParent)    // stop at root dir
                                {
                                    break;
                                }

                                // TestFolderForBaseGame also scans all subfolders named Armada* at
                                // any depth, so each parent tested can cost a full tree walk.
                                baseGameFolder = TestFolderForBaseGame(curParent);
                                if (baseGameFolder != null)
                                {
                                    Properties.Settings.Default.BaseGameLocation = baseGameFolder;
                                    return true;
                                }
                            }

                        }
                        catch
                        {
                        }

                        try
                        {
                            string[] candidates = new String[]
                                {
                                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                };
                            for (int i = 0; i < candidates.Length; i++)
                            {
                                baseGameFolder = TestFolderForBaseGame(candidates[i]);
                                if (baseGameFolder != null)
                                {
                                    Properties.Settings.Default.BaseGameLocation = baseGameFolder;
                                    return true;
                                }
                            }
                        }
                        catch
                        {
                        }

                        // Look in known shortcut locations to find a folder of an actual win executable, then work our way back to the 
                        // armada install
                        try
                        {
                            // Four shortcut locations are tried: the desktop folder (top level
                            // only), the Programs folder (recursive), and two folders under the
                            // parent of CommonApplicationData. Those two are named after the last
                            // segment of the desktop path (not recursive) and of the start menu
                            // path (recursive).
                            string[] candidateNames = new string[4];
                            bool[] recurse = new bool[4];
                            candidateNames[0] = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                            candidateNames[1] = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                            recurse[0] = false;
                            recurse[1] = true;

                            string localSettings = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                            string localSettingsParent = Directory.GetParent(localSettings).FullName;

                            // LastIndexOf returns -1 when no separator is present, so Substring(0)
                            // keeps the whole name.
                            int index = candidateNames[0].LastIndexOf(Path.DirectorySeparatorChar);
                            string desktop = candidateNames[0].Substring(index + 1);
                            string desktopCandidate = Path.Combine(localSettingsParent, desktop);
                            candidateNames[2] = desktopCandidate;
                            recurse[2] = false;

                            string smPath = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu);
                            index = smPath.LastIndexOf(Path.DirectorySeparatorChar);
                            string startMenu = smPath.Substring(index + 1);
                            string startmenuCandidate = Path.Combine(localSettingsParent, startMenu);
                            // Mono has no Start Menu folder; an empty name is no folder to search,
                            // not the whole parent folder.
                            candidateNames[3] = smPath.Length > 0 ? startmenuCandidate : smPath;
                            recurse[3] = true;

                            for (int i = 0; i < candidateNames.Length; i++)
                            {
                                baseGameFolder = TestFolderForBaseGameShortcuts(candidateNames[i], recurse[i]);
                                if (baseGameFolder != null)
                                {
                                    Properties.Settings.Default.BaseGameLocation = baseGameFolder;
                                    return true;
                                }
                            }

                        }
                        catch
                        {
                        }

                    }
                }

                // Every strategy has failed at this point. The user sees a message box and Main
                // stops.
                MessageBox.Show(StringDB.LOC[1744], StringDB.LOC[1745]);
                return false;
            }
            else
            {
                // A folder given with -basegamedir is used only if it passes the test. Otherwise
                // it is cleared and the full search runs once through the null branch.
                if (TestBaseGameExists())
                {
                    return true;
                }

                baseGameFolder = null;
                return CheckForBaseGame();

            }
        }

        /// <summary>
        /// Tests the path itself first, then every subfolder matching Armada* at any depth, in the
        /// order GetDirectories returns them. Any exception, such as a missing or unreadable
        /// folder, returns null, even if a matching subfolder exists elsewhere in the tree.
        /// </summary>
        static string TestFolderForBaseGame(string path)
        {
            try
            {
                if (TestBaseGameExists(path))
                {
                    return path;
                }

                // otherwise search in certain locations
                string[] dirs = Directory.GetDirectories(path, "Armada*", SearchOption.AllDirectories);

                foreach (string dir in dirs)
                {
                    if (TestBaseGameExists(dir))
                    {
                        return dir;
                    }
                }
            }
            catch
            {
            }

            return null;

        }

        /// <summary>
        /// Looks only at .lnk files whose lower-cased full path contains "2526". It tests each
        /// target's folder as is. If that folder ends in bin, it also tests the name with the last
        /// four characters removed: C:\G\bin becomes C:\G. An exception while listing or reading
        /// ends the whole search with null.
        /// </summary>
        static string TestFolderForBaseGameShortcuts(string path, bool recurse)
        {
            try
            {
                string[] links;
                if (recurse)
                {
                    links = Directory.GetFiles(path, "*.lnk", SearchOption.AllDirectories);
                }
                else
                {
                    links = Directory.GetFiles(path, "*.lnk", SearchOption.TopDirectoryOnly);
                }

                string fullName;

                foreach (string linkFile in links)
                {
                    if (linkFile.ToLower().Contains("2526"))
                    {
                        fullName = GetLinkTargetFolder(linkFile);
                        if (TestBaseGameExists(fullName))
                        {
                            return fullName;
                        }
                        if (fullName != null)
                        {
                            if (fullName.EndsWith("bin"))
                            {
                                string newName = fullName.Substring(0, fullName.Length - 4);
                                if (TestBaseGameExists(newName))
                                {
                                    return newName;
                                }
                            }    
                        }
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Opens the shortcut through SHLink and returns the directory part of the path it reports.
        /// Any exception gives null, which TestBaseGameExists then rejects.
        /// </summary>
        static string GetLinkTargetFolder(string linkFile)
        {
            try
            {
                SHLink shortcut = new SHLink();
                shortcut.Open(linkFile, (IntPtr)0);
                string path = shortcut.GetPath(linkFile);

                return Path.GetDirectoryName(path);
            }
            catch
            {
            }
            return null;
        }

        static bool TestBaseGameExists()
        {
            return TestBaseGameExists(baseGameFolder);
        }

        /// <summary>
        /// A folder counts as the base install only if one fixed sound file exists under its Sound
        /// folder. A null path makes Path.Combine throw, which is caught, so the result is false.
        /// </summary>
        static bool TestBaseGameExists(string path)
        {
            try
            {
                string testFile = Path.Combine(path, Path.Combine("Sound", "JaneComposer", "The Forge 2m.ogg"));
                if (File.Exists(testFile))
                {
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        static void CacheWorkingFolderContents()
        {
            fileNameCache = new Dictionary<string, Dictionary<string, int>>();

            string[] dirs = Directory.GetDirectories(".", "*", SearchOption.AllDirectories);

            foreach (string dir in dirs)
            {
                string[] fns = Directory.GetFiles(dir, "*", SearchOption.TopDirectoryOnly);

                Dictionary<string, int> aSet = new Dictionary<string,int>(fns.Length);
                foreach (string file in fns)
                {
                    aSet.Add(Path.GetFileName(file).ToLower(), 0);
                }
                fileNameCache.Add(dir.ToLower(), aSet);
            }
        }

        public static string GetExpansionOrBasePath(string fn)
        {
            // fn must be relative so that "." + separator + folder matches a cache key; its
            // backslashes become the platform separator first. A file with no folder part gives an
            // empty folder, which is never a key.
            fn = fn.Replace('\\', Path.DirectorySeparatorChar);
            string dirName = Path.GetDirectoryName(fn).ToLower();
            string baseName = Path.GetFileName(fn).ToLower();

            Dictionary<string, int> fileSet = null;
            if (fileNameCache.TryGetValue("." + Path.DirectorySeparatorChar + dirName, out fileSet))
            {
                if (fileSet.ContainsKey(baseName))
                {
                    return fn;      // found locally
                }
            }

            string path = Path.Combine(baseGameFolder, fn);
            
            return path;
        }

        /// <summary>
        /// Unlike the file version, this checks only that the folder is in the cache, not its
        /// contents, and a hit returns the relative folderName.
        /// </summary>
        public static string GetExpansionOrBaseFolder(string folderName)
        {
            folderName = folderName.Replace('\\', Path.DirectorySeparatorChar);
            string path = Path.Combine(Directory.GetCurrentDirectory(), folderName);

            if (fileNameCache.ContainsKey("." + Path.DirectorySeparatorChar + folderName.ToLower()))
            {
                return folderName;      // found locally
            }

            return Path.Combine(baseGameFolder, folderName);
        }


        /// <summary>
        /// Flag names are matched case-insensitively, and each flag consumes the next argument as
        /// its value. Unknown arguments are skipped. The -lang value is compared case-sensitively
        /// because only the flag is lower-cased.
        /// </summary>
        static bool ProcessCommandLie(string[] args)
        {
            for(int i=0;i<args.Length;i++)
            {
                string arg = args[i].ToLower();
                if (arg == "-d")
                {
                    i++;
                    if (i >= args.Length)
                    {
                        Console.WriteLine("Directory not supplied");
                        return false;
                    }

                    string dir = args[i].Trim();
                    // One leading quote and one trailing quote are removed, so "\"C:\G\"" becomes
                    // C:\G.
                    if (dir.IndexOf('"') == 0)
                    {
                        dir = dir.Substring(1);
                    }
                    if (dir.IndexOf('"') == dir.Length-1)
                    {
                        dir = dir.Substring(0, dir.Length - 1);
                    }

                    try
                    {
                        Directory.SetCurrentDirectory(dir);
                    }
                    catch
                    {
                        Console.WriteLine("Unable to open directory");
                        return false;
                    }
                }
                else if(arg == "-mods")
                {
                    i++;
                    if (i >= args.Length)
                    {
                        Console.WriteLine("Mod folders not supplied");
                        return false;
                    }

                    string folders = args[i].Trim();
                    char[] separator = { ';' };
                    // Folders are appended in the order given, and later ones override earlier
                    // ones in the GetLastModable lookups.
                    string[] folderList = folders.Split(separator);
                    foreach (string folder in folderList)
                    {
                        modFolders.Add(folder);
                    }
                }

                else if (arg == "-sr")
                {
                    i++;
                    if (i >= args.Length)
                    {
                        Console.WriteLine("Save root not supplied");
                        return false;
                    }

                    // The trailing space is part of the stored name, so text appended after it is
                    // separated by one space.
                    SaveGameBaseName = args[i].Trim() + " ";
                }
                else if (arg == "-lang")
                {
                    i++;
                    string lang = args[i];
                    if (lang == "fr" || lang == "de")
                    {
                        Language = lang;
                    }
                    else if (lang == "en" || lang == "default")
                    {
                        Language = "";
                    }
                    else
                    {
                        Trace.Assert(false, "Invalid Language " + lang);
                    }
                }
                else if (arg == "-basegamedir")
                {
                    i++;
                    if (i >= args.Length)
                    {
                        Console.WriteLine("Base game folder not supplied");
                        return false;
                    }
                    baseGameFolder = args[i].Trim();
                }
            }
            return true;
        }

        static bool CheckDRM()
        {
            return true;
        }
        #endregion

		#region Base game loader screen
		/// <summary>
		/// Shows a borderless form covering the screen when fullscreen is set, otherwise at the
		/// saved size and position. A frame whose width is at most 4/3 of its height gets the hires
		/// image: 1024x768 gives 768 + 256 = 1024, which is not wider. 1920x1080 gives 1080 + 360 =
		/// 1440, which is below 1920, so it gets the widescreen image.
		/// </summary>
		static void OpenSplashScreen()
		{
            splashScreen = new Form();

            // Screen.GetBounds gives the bounds of the screen that holds the new form, which
            // fullscreen mode copies.
            Rectangle r = Screen.GetBounds(splashScreen);
            
            splashScreen.FormBorderStyle = FormBorderStyle.None;

            FormWindowState state;
            if (Properties.Settings.Default.Fullscreen)
            {
                splashScreen.Size = r.Size;
                splashScreen.Location = r.Location;

                state = FormWindowState.Maximized;
            }
            else
            {
                splashScreen.Size = Properties.Settings.Default.ScreenSize;
                splashScreen.Location = Properties.Settings.Default.ScreenPos;

                state = FormWindowState.Normal;
            }

            string fn = null;
            if (splashScreen.Width <= (splashScreen.Height + splashScreen.Height / 3))
            {
                fn = "Art\\UI\\Logos\\IceBerg splashhires.jpg";
            }
            else
            {
                fn = "Art\\UI\\Logos\\Iceberg splashwidescreen.jpg";
            }
            splashScreen.BackgroundImage = new Bitmap(fn.Replace('\\', Path.DirectorySeparatorChar));
            splashScreen.BackgroundImageLayout = ImageLayout.Stretch;
            
            splashScreen.Show();
            splashScreen.Activate();
            // The window state is applied after Show and Activate, and TopMost is applied last
            // from its own setting.
            splashScreen.WindowState = state;
            splashScreen.BringToFront();
            
            splashScreen.TopMost = Properties.Settings.Default.FullScreenTopMost;
        }


        /// <summary>
        /// Hides, closes and forgets the splash form. A second call does nothing because the field
        /// is then null.
        /// </summary>
        public static void CloseSplashScreen()
        {
            if (splashScreen != null)
            {
                splashScreen.Hide();
                splashScreen.Close();
                splashScreen = null;
            }
        }
		#endregion

        /// <summary>
        /// Non-null only between OpenSplashScreen and CloseSplashScreen.
        /// </summary>
        static Form splashScreen;
        static ImageManager _imageManager;
        static ArmadaForm _armadaForm;

        #region Code global constants
        /// <summary>
        /// File name suffix to use for maps
        /// </summary>
        public const string MapExtension = "2526stm";

        /// <summary>
        /// File name suffix to use for save games
        /// </summary>
        public const string SaveGameExtension = "2526sav";

        /// <summary>
        /// File name suffix to use for scenario files (campaigns and custom battles)
        /// </summary>
        public const string ScenarioExtension = "xml";

        /// <summary>
        /// File name suffix to use for PBEM in-progress files
        /// </summary>
        public const string PBEMInProgressExtension = "2526gip";

        /// <summary>
        /// File name suffix to use for orders
        /// </summary>
        public const string OrdersExtension = "2526Orders";
        #endregion


        /// <summary>
        /// Holds the watcher that WatchFiles created, and only one is kept at a time.
        /// </summary>
        static FileSystemWatcher fsWatcher;

        #region Code global fields and variables
        /// <summary>
        /// Global resource File name/location lookup system
        /// </summary>
        static Dictionary<string, Dictionary<string, int>> fileNameCache;
		/// <summary>
		/// Global graphics random number source
		/// </summary>
        static Random _graphicsRand = new Random();
		/// <summary>
		/// Global gameplay random number source
		/// </summary>
        static Random _gameRand = new Random();

        public static RegularCallbackSet RegularEvents = new RegularCallbackSet();

        /// <summary>
        /// Order matters because lookups search from the end. The list is filled by -mods and
        /// turned into full paths by CheckAndCreatePaths.
        /// </summary>
        public static List<string> modFolders = new List<string>();
        /// <summary>
        /// Set by -basegamedir or by CheckForBaseGame, and used as the root for files and folders
        /// missing from the working-folder cache.
        /// </summary>
        public static string baseGameFolder;
        /// <summary>
        /// Holds "fr" or "de" from -lang, and stays empty for the default language.
        /// </summary>
        public static string Language = "";

        /// <summary>
        /// Each switch takes its level from the entry with the same name in the application
        /// configuration, and is off when no entry exists.
        /// </summary>
        public static TraceSwitch BattleTraceSwitch = new TraceSwitch("Battle", "Controls all output from battle traces");
        public static TraceSwitch CampaignTraceSwitch = new TraceSwitch("Campaign", "Controls all output from campaign traces");
        public static TraceSwitch FrontEndTraceSwitch = new TraceSwitch("FrontEnd", "Controls all output from front end traces");
        #endregion
    }
}

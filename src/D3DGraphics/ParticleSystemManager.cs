using System;
using System.Collections.Generic;
using System.Xml;
using SlimDX;
using SlimDX.Direct3D9;
using Armada2526.CoreTypes;
using Armada2526.CoreGame;
using System.IO;

namespace Armada2526.D3DGraphics
{
    /// <summary>
    /// ParticleSystemManager is a singleton class which manages a list of currently loaded ParticleSystemDescriptors
    /// which define the characteristics, textures etc of particle systems as well as a list of currently executing
    /// ParticleSytems.
    /// 
    /// In the game these things are created when the objects that require them are created and added to lists held by
    /// this class. This class periodically updates and renders the currently extant systems.
    /// Finally when the objects die the systems that they are associated with are removed and destroyed.
    /// </summary>
    static class ParticleSystemManager
    {
        static List<ParticleSystem> activeSystems;

        static List<string> loadedfiles;
        static List<FileSystemWatcher> watchers;
        static List<string> pendingReloads = new List<string>();

        //========================================\\
        // data required for watching files for changes.
        static ParticleSystemManager()
        {
            // Systems must exist before anything else runs, because LoadDescriptorFile and
            // CreateSystem search it directly.
            Systems = new List<ParticleSystemDescriptor>();
            activeSystems = new List<ParticleSystem>();
            loadedfiles = new List<string>();
            watchers = new List<FileSystemWatcher>();
            // Sets maxParticles from the saved quality setting so Update has a threshold before
            // the first frame.
            QualityChanged();
        }

   
        /// <summary>
        /// This property allows classes called elsewhere to get a list of the possible systems and look up such
        /// information as what Effect (texture and rendering parameters) it uses.
        /// </summary>
        public static List<ParticleSystemDescriptor> Systems { get; private set; }

        /// <summary>
        /// LoadDescriptorFile is only ever called by ParticleSystemManager itself, but can be called by anything which needs
        /// to load system descriptors. The manager checks the file loaded making sure that no systems are duplicated. This can
        /// allow you to keep the game  particle systems separate from that of a grpahics mod or another game by different
        /// creators.
        /// </summary>
        /// <param name="fileName"></param>
        public static void LoadDescriptorFile(string fileName)
        {
            XmlReader xr = DataManager.OpenXMLReader(fileName);
            try
            {
            while (true)
            {
                if (xr.IsStartElement("System"))
                {
                    string psName = xr.GetAttribute("Name");
                    // A descriptor whose Name is already loaded is updated in place rather than
                    // added, so a later file or a reload overrides earlier values without
                    // duplicating names, and systems holding that descriptor see the new values.
                    ParticleSystemDescriptor psd = Systems.Find(delegate(ParticleSystemDescriptor x)
                                                { return x.Name == psName; });
                    if (psd != null) psd.ReadFromXML(xr);
                    else
                    {
                        psd = new ParticleSystemDescriptor(xr);
                        Systems.Add(psd);
                    }
                }
                // The loop stops at the first end element it meets, so the file is read only up to
                // the close of the enclosing element.
                if (xr.NodeType == XmlNodeType.EndElement) break;
                xr.Read();
            }
            }
            finally
            {
                DataManager.CloseXMLReader(xr);
            }
            // Called on every load, including reloads; WatchFile itself ignores a path already
            // watched.
            WatchFile(fileName);
        }


        static void WatchFile(string fileName)
        {
            string fullPath = Path.GetFullPath(fileName);
            // Paths are stored in full form so the same file reached by different relative paths
            // gets only one watcher, and so they can be matched against the full paths reported by
            // the watcher events.
            if (loadedfiles.Contains(fullPath)) return;
            loadedfiles.Add(fullPath);
            FileSystemWatcher fsw = new FileSystemWatcher();
            string dir = Path.GetFullPath(fileName);
            dir = Path.GetDirectoryName(dir);
            fsw.Path = dir;
            fsw.IncludeSubdirectories = false;
            fsw.Filter = "*.xml";
            // The watcher filters on all xml files in the folder; fsw_Changed narrows this to
            // files actually loaded.
            fsw.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime;
            fsw.Changed += new FileSystemEventHandler(fsw_Changed);
            fsw.Renamed += new RenamedEventHandler(fsw_Changed);
            fsw.Deleted += new FileSystemEventHandler(fsw_Changed);
            fsw.Created += new FileSystemEventHandler(fsw_Changed);
            fsw.EnableRaisingEvents = true;
            watchers.Add(fsw);
        }

        static void fsw_Changed(object sender, FileSystemEventArgs e)
        {
            // Only content changes to a loaded file trigger a reload; renames, deletes and
            // creations are received but ignored. The handler runs on a watcher thread, not the
            // game thread, so the reload is queued for Update to perform on the game thread.
            if (e.ChangeType == WatcherChangeTypes.Changed)
            {
                lock (pendingReloads)
                {
                    if (!pendingReloads.Contains(e.FullPath)) pendingReloads.Add(e.FullPath);
                }
            }
        }
        public static void ReloadFiles()
        {
            foreach (string s in loadedfiles)
            {
                LoadDescriptorFile(s);
            }
        }
        /// <summary>
        /// This function is called by other classes to create a new instance of a particle system descriptor.
        /// Each ShipClass, WeaponBlastType and Impact object has associated with it a systemName which is looked up
        /// during construction of each affected object. So WeaponBlastType has a property PSDescriptor which it gets from
        /// calls to this.
        /// It then uses the descriptor as above to make a new ParticleSystem instance - be it reusable or a one shot, every time
        /// its ship fires or pops a shell.
        /// </summary>
        /// <param name="name">the name of the particular system to construct</param>
        /// <returns></returns>
        public static ParticleSystem CreateSystem(string name,Vector3 pos, Vector3 dir)
        {
            ParticleSystemDescriptor psd = Systems.Find(delegate(ParticleSystemDescriptor x)
                                                { return x.Name == name; });
            // An unknown name gives null rather than throwing; Add ignores null, so a missing
            // effect just shows nothing.
            if (psd == null) return null;
            ParticleSystem ps = new ParticleSystem(psd,pos,dir);
            return ps;
        }
        public static void Add(ParticleSystem ps)
        {
            if (ps == null) return;//++++++++++++++++++++++++++++++++++++++++++\\
            activeSystems.Add(ps);

        }

        /// <summary>
        /// A boilerplate call to Render in the ParticleSystems which are still in the activeSystems list.
        /// </summary>
        public static void Render(Camera cam)
        {
            foreach (ParticleSystem ps in activeSystems) ps.Render(cam);
        }


        /// <summary>
        /// An update function boilerplate function to allow the systems to be updated. remove flagged systems. etc
        /// </summary>
        /// <param name="time"></param>
        public static void Update(float time) // time in milliseconds.
        {
            string[] reloads;
            lock (pendingReloads)
            {
                reloads = pendingReloads.ToArray();
                pendingReloads.Clear();
            }
            foreach (string s in reloads)
            {
                if (!loadedfiles.Contains(s)) continue;
                try
                {
                    LoadDescriptorFile(s);
                }
                catch (Exception)
                {
                    // A file still being written raises another change event when it is complete.
                }
            }
            // Finished systems are dropped first so they neither count toward the particle total
            // nor get updated.
            activeSystems.RemoveAll(delegate(ParticleSystem x) { return x.Finished; });
            int num = GetNumParticles();
            // Throttle steps by load relative to maxParticles; for example at 4000, above 8000
            // blocks all emissions, above 6000 blocks 6 of 8, above 4000 blocks half, above 3000
            // blocks 2 of 8, otherwise none.
            if (num > maxParticles*2)
            {
                emitTest = 8;
            }
            else if (num > 3*maxParticles/2)
            {
                emitTest = 6;
            }
              else if (num > maxParticles)
            {  
                  emitTest =4;
              }
              else if (num > 3*maxParticles/4)
              {
                  emitTest = 2;
              }
              else
              {
                  emitTest = 0;
              }
           
            foreach (ParticleSystem ps in activeSystems) ps.Update(time);
        }

        /// <summary>
        /// Removes all active particle systems.
        /// </summary>
        public static void Clear()
        {
            activeSystems.Clear();
        }

        //========================================\\
        // global particle count throttle
        // emitTest is 0, 2, 4, 6 or 8. An emission is throttled when the
        // emission counter modulo 8 is less than this value:
        //  8 no exec, 4 1/2 exec, 0 full exec
        static int emitTest = 0;
        static int totalEmitted = 0;

        /// <summary>
        /// a helper function used by particle emitters to check how many particles are in the scene and throttle how 
        /// many emit if the frame rate is too low
        /// </summary>
        /// <returns></returns>
        public static bool TestThrottled()
        {
            // The counter cycles through 1..7,0 in its low three bits, so with emitTest 4 exactly
            // four of every eight calls report throttled. The increment happens on every call,
            // throttled or not.
            return (((++totalEmitted) & 7) < emitTest);
        }
        #region Threshhold testing functions for higher and lower frame tate emitting
        public static int GetNumParticles()
        {
            int num = 0;
            foreach (ParticleSystem ps in activeSystems)
            {
                foreach (ParticleEmitter pe in ps.Emitters)
                {
                    num += pe.CurrentParticles;
                }
            }
            return num;
        }
        #endregion

        /// <summary>
        /// The particle count above which emission starts being throttled.
        /// </summary>
        static int maxParticles;

        /// <summary>
        /// QualityChanged
        /// after it's been called maxParticles will be set to a value ONLY
        /// stored in here and won't dynamically adjust when changed as
        /// a sys option
        /// </summary>
        public static void QualityChanged()
        {
            // Any setting outside 0 to 4 falls to the default of 4000, which lies between levels 2
            // and 3.
            switch (Properties.Settings.Default.ParticleEffectsQuality)
            {
                default:
                    maxParticles = 4000;
                    break;
                case 0:
                    maxParticles = 600;
                    break;
                case 1:
                    maxParticles = 1200;
                    break;
                case 2:
                    maxParticles = 2500;
                    break;
                case 3:
                    maxParticles = 5000;
                    break;
                case 4:
                    maxParticles = 10000;
                    break;
            }
        }



    }
}

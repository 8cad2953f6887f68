using System.Collections.Generic;
using System.Xml;

namespace Armada2526.Sound
{
    /// <summary>
    /// Named list of music tracks, played one after another in the order they were read. When
    /// the last track has been picked the set starts again at the first.
    /// </summary>
    class MusicSet
    {
        List<string> tracks = new List<string>();
        int nextTrack = 0;

        public MusicSet(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public static List<MusicSet> Sets = new List<MusicSet>();

        /// <summary>
        /// Returns the file of the next track and moves on. A set with no tracks gives null.
        /// </summary>
        public string PickNext()
        {
            if (tracks.Count == 0)
                return null;

            string file = tracks[nextTrack];
            nextTrack = (nextTrack + 1) % tracks.Count;
            return file;
        }

        /// <summary>
        /// Reads a MusicSet element and its Track children, each naming its File. On reload an
        /// existing set of that name gets the new track list and starts again at its first
        /// track; without reload every set read is added, even under a name already used.
        /// </summary>
        public static void ReadMusicSet(XmlReader xr, bool reload)
        {
            string name = xr.GetAttribute("Name");
            MusicSet m = null;
            if (reload)
            {
                m = Sets.Find(x => x.Name == name);
            }
            if (m == null)
            {
                m = new MusicSet(name);
                Sets.Add(m);
            }

            // Steps past the set's start element so the loop sees its children. The later Read
            // steps past its end element.
            xr.Read();

            List<string> newTracks = new List<string>();
            for (bool ok = DataManager.ReadToNextStartElement(xr);
                ok; ok = DataManager.ReadToNextStartElement(xr))
            {
                if (xr.Name == "Track")
                {
                    string file = xr.GetAttribute("File");
                    newTracks.Add(Armada.GetLastModablePath(file));
                    xr.Read();
                }
                else
                {
                    System.Diagnostics.Trace.Assert(false, "Unknown element in music set " + xr.Name);
                    xr.Read();
                }
            }
            xr.Read();

            m.tracks = newTracks;
            m.nextTrack = 0;
        }
    }
}

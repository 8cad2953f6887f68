/*
 * Keeps a static table of named 2D sounds, each with a file path and volume, filled from XML by
 * ReadSound2D and looked up by name to play as effects or UI sounds through SoundManager.
 */
using System.Collections.Generic;

namespace Armada2526.Sound
{
    class Sound2D
    {
        public Sound2D(string name, string file)
        {
            this.Name = name;
            this.File = file;
            this.Volume = 1.0f;
        }

        public string Name { get; private set; }
        public string File { get; private set; }
        public float Volume { get; private set; }

        /// <summary>
        /// Keyed by name; a second non-reload read of the same name makes Add throw.
        /// </summary>
        static Dictionary<string, Sound2D> Sounds = new Dictionary<string, Sound2D>();

        public static Sound2D Get(string name)
        {
            Sound2D sound;
            // A missing name leaves sound null, so the play methods skip it silently.
            Sounds.TryGetValue(name, out sound);
            return sound;
        }

        public static void PlaySFX(string name)
        {
            Sound2D s = Sound2D.Get(name);
            if (s != null)
            {
                SoundManager.PlaySFX(s.File, s.Volume);
            }
        }

        public static void PlayUI(string name)
        {
            Sound2D s = Sound2D.Get(name);
            if (s != null)
            {
                SoundManager.PlayUI(s.File, s.Volume);
            }
        }

        public static void ReadSound2D(System.Xml.XmlReader xr, bool reload)
        {
            string name = xr.GetAttribute("Name");
            string file = xr.GetAttribute("File");
            file = Armada.GetLastModablePath(file);
            Sound2D s = null;
            if (reload)
            {
                s = Get(name);
                // Updating the existing object in place lets references already held elsewhere see
                // the new file.
                if (s != null)
                {
                    // must be tweaking data, so reload all.
                    s.File = file;
                }
            }

            if (s == null)
            {
                s = new Sound2D(name, file);
                Sounds.Add(name, s);
            }
            // Without this attribute the volume stays 1.0, or on reload its previous value.
            string vol = xr.GetAttribute("Volume");
            if (!string.IsNullOrEmpty(vol))
            {
                s.Volume = DataManager.ParseFloat(vol);
            }
            xr.Read();
        }
    }
}

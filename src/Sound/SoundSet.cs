/*
 * A static registry of named sound sets, each a weighted random list of 3D sounds loaded from XML.
 * ReadSoundSet reads set-level defaults from attributes and applies them to each child Sound
 * before that sound's own attributes override them. It then replaces the set's list. Play picks
 * one sound from the named set and plays it at a position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using SlimDX;

namespace Armada2526.Sound {
    class SoundSet {
        public SoundSet(string Name) {
           
        }
        /// <summary>
        /// Attributes missing from the XML keep these values, so defaultMaxDist stays 0 unless
        /// given.
        /// </summary>
        float defaultVolume = 1, defaultMinDist=200, defaultMaxDist, defaultPriority=1;
        Cydato.RandomList<Sound3D> sounds;
        static SoundSet(){
            Sets = new Dictionary<string, SoundSet>();
        }
        public string Name { get; private set; }
        public static Dictionary<string, SoundSet> Sets { get; private set; }

        /// <summary>
        /// An unknown set name plays nothing and returns null.
        /// </summary>
        public static IrrKlang.ISound Play(string name, Vector3 pos, float vol) {
            SoundSet ss=null;
            Sets.TryGetValue(name, out ss);
            if(ss==null){
                return null;
            }
            Sound3D s3 = ss.sounds.Pick();
            return s3.Play(pos, vol);
        }

        public static void ReadSoundSet(XmlReader xr, bool reload){
            string name = xr.GetAttribute("Name");
            SoundSet ss = null;
            // On reload an existing set is reused, so defaults from its earlier load persist
            // unless overridden. Without reload, a repeated name makes Sets.Add throw.
            if (reload) {
                Sets.TryGetValue(name, out ss);
            }
            if (ss == null) {
                 ss = new SoundSet(name);
                Sets.Add(name, ss);
            }
            string vol = xr.GetAttribute("Volume");
            if (!string.IsNullOrEmpty(vol)) {
                ss.defaultVolume = DataManager.ParseFloat(vol);
            } string mnd = xr.GetAttribute("MinDist");
            if (!string.IsNullOrEmpty(mnd)) {
                ss.defaultMinDist = DataManager.ParseFloat(mnd);
            }
            string mxd = xr.GetAttribute("MaxDist");
            if (!string.IsNullOrEmpty(mxd)) {
                ss.defaultMaxDist = DataManager.ParseFloat(mxd);
            }
            string pri = xr.GetAttribute("Priority");
            if (!string.IsNullOrEmpty(pri)) {
                ss.defaultPriority = DataManager.ParseFloat(pri);
            }
            // Steps past the set's start element so the loop sees its children.
            xr.Read();

            List<Sound3D> newSounds=new List<Sound3D>();
            for (bool ok = DataManager.ReadToNextStartElement(xr);
            ok; ok = DataManager.ReadToNextStartElement(xr)) {
                if (xr.Name == "Sound") {
                    string file = xr.GetAttribute("File");
                    Sound3D s = new Sound3D(file);
                    // Defaults go in first so that ReadAttributes can override them per sound.
                    s.SetValues(ss.defaultVolume, ss.defaultMinDist, ss.defaultMaxDist, ss.defaultPriority);
                    s.ReadAttributes(xr);
                    newSounds.Add(s);
                    xr.Read();
                } else {
                    // Unknown child elements raise an assertion and are skipped.
                    System.Diagnostics.Trace.Assert(false, "Unknown element in sound set "+xr.Name);
                    xr.Read();
                }
            }
            xr.Read();
            ss.SetSounds(newSounds);
        }

        /// <summary>
        /// Each sound is weighted by its Chance, and picks use the shared graphics random source.
        /// </summary>
        void SetSounds(List<Sound3D> newSounds) {
            sounds = new Cydato.RandomList<Sound3D>(newSounds.Count, Armada.GraphicsRandom);
            foreach(Sound3D s3 in newSounds){
                sounds.AddItem(s3, s3.Chance);
            }
        }
    }
}

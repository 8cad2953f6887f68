/*
 * Keeps a name-keyed registry of 3D sound definitions read from XML, and caps how many play at
 * once by priority. Restart must run before Play or Update, since it creates the active list. Play
 * scores a request with PriorityToPlay against the listener position stored by Update, then
 * rejects it unless it beats minPriorityToPlay. When the list is full it evicts a finished or
 * lowest-priority sound, then starts the sound through SoundManager. Update and
 * UpdateMinPriorityToPlay keep the active list and the threshold in step.
 */
using System;
using System.Collections.Generic;
using SlimDX;
using System.Xml;

namespace Armada2526.Sound
{
	class Sound3D
	{
		string _file;

		#region 3D sound management

		/// <summary>
		/// Listener position set by Update and read by PriorityToPlay.
		/// </summary>
		static Vector3 listener;

		public static int MaxActiveSounds { get; private set; }

		static List<PlayInstance> activeSounds;

		class PlayInstance
		{
			public float priority;
			public IrrKlang.ISound sound;

			public PlayInstance(IrrKlang.ISound snd, float pri)
			{
				priority = pri;
				sound = snd;
			}
		}

		/// <summary>
		/// A new sound must score strictly above this; 0 while there is room, otherwise the weakest
		/// active priority.
		/// </summary>
		static float minPriorityToPlay = 0;

		/// <summary>
		/// Stops any sounds still held and replaces the list with an empty one sized for the new
		/// limit.
		/// </summary>
		public static void Restart(int maxSounds)
		{
			MaxActiveSounds = maxSounds;

			if (activeSounds != null)
			{
				foreach (PlayInstance pi in activeSounds)
                {
                    if (pi.sound != null)
                    {
                        pi.sound.Stop();
                        pi.sound = null;
                    }
                }
			}

			activeSounds = new List<PlayInstance>(maxSounds);
		}

		/// <summary>
		/// Picks the first finished sound if one is met during the scan, otherwise the
		/// lowest-priority one, then stops, disposes and drops it.
		/// </summary>
		static void StopLowestPrioritySound()
		{
			float min = float.MaxValue;
			PlayInstance ret = null;

			foreach (PlayInstance pi in activeSounds)
			{
				if (pi.sound.Finished)
				{
					ret = pi;
					break;
				}
                
				if (pi.priority < min)
				{
					min = pi.priority;
					ret = pi;
				}
			}

			ret.sound.Stop();
			ret.sound.Dispose();
			activeSounds.Remove(ret);
		}

		/// <summary>
		/// While there is room the threshold is 0. Once full it is the lowest active priority, or 0
		/// if any active sound has already finished and can be evicted for free.
		/// </summary>
		static void UpdateMinPriorityToPlay()
		{
			if (activeSounds.Count < MaxActiveSounds)
			{
				minPriorityToPlay = 0;
				return;
			}

			float min = float.MaxValue;
			foreach (PlayInstance pi in activeSounds)
			{
				if (pi.sound.Finished)
				{
					min = 0;
					break;
				}

				if (pi.priority < min)
					min = pi.priority;
			}

			minPriorityToPlay = min;
		}

		#endregion

		#region sound data

		public static Dictionary<string, Sound3D> Sounds = new Dictionary<string, Sound3D>();

		public static Sound3D Get(string name)
		{
			Sound3D s = null;
			Sounds.TryGetValue(name, out s);
			return s;
		}

		public string Name { get; private set; }

		public string File
        {
            get { return _file; }
            private set
            {
                // The stored path is whatever Armada.GetLastModablePath returns for the given
                // value, not the value itself.
                _file = Armada.GetLastModablePath(value);
            }
        }

        public float Volume { get; private set; }

        public float MinDist { get; private set; }
		public float MaxDist { get; private set; }
		public float MinPitch { get; private set; }
		public float MaxPitch { get; private set; }
		public float Priority { get; private set; }

		public int Chance { get; private set; }

		/// <summary>
		/// MaxDist stays 0, which PriorityToPlay and Start treat as "no maximum distance".
		/// </summary>
		public Sound3D(string file)
		{
			File = file;
			Volume = 1;
			MinPitch = 1;
			MaxPitch = 1;
			MinDist = 1;
			Chance = 1;
			Priority = 1;
		}

		public Sound3D(string name, string file) : this(file) { Name = name; }

		#endregion

		#region IO

		/// <summary>
		/// Reads one sound element. With reload, an existing entry keeps its object and gets the
		/// new file; otherwise a new entry is added, and Dictionary.Add throws if the name is
		/// already registered.
		/// </summary>
		public static void ReadSound3D(XmlReader xr, bool reload)
		{
			string name = xr.GetAttribute("Name");
			string file = xr.GetAttribute("File");

			Sound3D s = null;
			if (reload)
			{
				s = Get(name);
				if (s != null)
					s.File = file;
			}

			if (s == null)
			{
				s = new Sound3D(name, file);
				Sounds.Add(name, s);
			}

			s.ReadAttributes(xr);
			// Moves the reader past the element just read.
			xr.Read();
		}

		/// <summary>
		/// Attributes that are missing or empty leave the current value, so a reload only changes
		/// what the XML specifies. Chance uses int.Parse; the rest use DataManager.ParseFloat.
		/// </summary>
		public void ReadAttributes(XmlReader xr)
		{
			string attr = xr.GetAttribute("MinDist");
			if (!string.IsNullOrEmpty(attr))
				MinDist = DataManager.ParseFloat(attr);

            attr = xr.GetAttribute("Volume");
			if (!string.IsNullOrEmpty(attr))
				Volume = DataManager.ParseFloat(attr);

			attr = xr.GetAttribute("MaxDist");
			if (!string.IsNullOrEmpty(attr))
				MaxDist = DataManager.ParseFloat(attr);

			attr = xr.GetAttribute("MaxPitch");
			if (!string.IsNullOrEmpty(attr))
				MaxPitch = DataManager.ParseFloat(attr);

			attr = xr.GetAttribute("MinPitch");
			if (!string.IsNullOrEmpty(attr))
				MinPitch = DataManager.ParseFloat(attr);

			attr = xr.GetAttribute("Chance");
			if (!string.IsNullOrEmpty(attr))
				Chance = int.Parse(attr);

			attr = xr.GetAttribute("Priority");
			if (!string.IsNullOrEmpty(attr))
				Priority = DataManager.ParseFloat(attr);
		}

		#endregion

		/// <summary>
		/// Sets the given values for this sound, allowing the code to manually override them.
		/// </summary>
		public void SetValues(float vol, float minDist, float maxDist, float priority)
		{
			Volume = vol;
			MinDist = minDist;
			MaxDist = maxDist;
			Priority = priority;
		}

		#region playing

		public static IrrKlang.ISound Play(string name, Vector3 pos, float vol)
		{
			Sound3D sound = Get(name);
			if (sound == null)
				return null;

			return sound.Play(pos, vol);
		}

		/// <summary>
		/// Attempts to play the sound, and returns the ISound if it was able to play.
		/// </summary>
		public IrrKlang.ISound Play(Vector3 pos, float vol)
		{
            // A priority of 0, as from a source beyond MaxDist, can never beat a threshold that is
            // at least 0.
            float priority = PriorityToPlay(pos, vol);

            if (priority <= minPriorityToPlay)
                return null;

            // Frees exactly one place when the list is full, before starting the new sound.
            if (activeSounds.Count == MaxActiveSounds)
                StopLowestPrioritySound();

            IrrKlang.ISound snd = Start(pos, vol);
            if (snd == null)
                return null;

            activeSounds.Add(new PlayInstance(snd, priority));
            UpdateMinPriorityToPlay();
            return snd;
		}

		/// <summary>
		/// Called when the listener has moved, so that we can start or stop sounds.
		/// </summary>
		public static void Update(Vector3 newListenerPos)
		{
			// Finished sounds are disposed and removed here, which reopens room and resets the
			// threshold.
			listener = newListenerPos;

			// update list of active sounds
			activeSounds.RemoveAll(x =>
			{
				if (!x.sound.Finished)
					return false;
				x.sound.Dispose();
				return true;
			});

            if (activeSounds.Count < MaxActiveSounds)
            {
                minPriorityToPlay = 0;
            }
		}

		public static void ClearAll()
		{
			foreach (PlayInstance pi in activeSounds)
			{
				pi.sound.Stop();
				pi.sound.Dispose();
			}

			activeSounds.Clear();

			minPriorityToPlay = 0;
		}

		/// <summary>
		/// Called to play a 3d sound if it should be played.
		/// </summary>
        private IrrKlang.ISound Start(Vector3 pos, float instanceVolume)
        {
            IrrKlang.ISound snd = SoundManager.Play3D(File, pos.X, pos.Y, pos.Z, false);
            if (snd == null)
                return null;
            
            // Final volume is the product of per-call volume, this definition's volume and the
            // global SFX volume.
            snd.Volume = instanceVolume * Volume * SoundManager.SFXVolume;
            snd.MinDistance = MinDist;
            snd.Position = new IrrKlang.Vector3D(pos.X, pos.Y, pos.Z);

            // With MaxDist 0 the library's maximum distance is left unchanged.
            if(MaxDist != 0)
                snd.MaxDistance = MaxDist;

            // Pitch is touched only if either bound differs from 1. Equal bounds give a fixed
            // speed; otherwise a uniform random value between MinPitch and MaxPitch is used.
            if (MaxPitch != 1 || MinPitch != 1)
            {
                if (MaxPitch == MinPitch)
                    snd.PlaybackSpeed = MinPitch;
                else
                {
                    double r = Armada.GraphicsRandom.NextDouble();
                    double v = MinPitch + r * (MaxPitch - MinPitch);
                    snd.PlaybackSpeed = (float)v;
                }

            }

            return snd;
        }

		/// <summary>
		/// Inverse-square loudness estimate: (Volume × vol)² × MinDist² ÷ max(dist², MinDist²) ×
		/// Priority, or 0 beyond MaxDist. Example: volumes 1, MinDist 10, listener 20 away,
		/// Priority 1 gives 100 ÷ 400 = 0.25.
		/// </summary>
		public float PriorityToPlay(Vector3 pos, float instanceVolume)
		{
			float dx = pos.X - listener.X;
			float dy = pos.Y - listener.Y;
			float dz = pos.Z - listener.Z;
			// The small constant keeps distSq above zero when the source sits exactly on the
			// listener.
			float distSq = dx * dx + dy * dy + dz * dz + .00001f;

			// Distances inside MinDist are clamped to it, so a sound there gets the maximum score
			// for its volume.
			float minSq = MinDist * MinDist;
			if(distSq < minSq)
				distSq = minSq;

			if (MaxDist != 0)
			{
				float maxSq = MaxDist * MaxDist;
				if (distSq > maxSq)
					return 0;
			}

			float p = Volume * instanceVolume;
			float maxVol = p * p * minSq;
			p = maxVol / distSq;
			p *= Priority;

			return p;
		}

		#endregion
	}
}

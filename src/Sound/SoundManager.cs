/*
 * Static sound front end over an irrKlang engine: it keeps the user's sound settings in private
 * fields, builds the engine from them and keeps fields and Settings in step through the
 * PropertyChanged handler. Music plays in two track slots; a new track fades in while the old one
 * fades out, and a slot bound to a music set picks its next piece when the current one finishes.
 * Initialize must run first, since it loads the settings, starts the engine and registers Update.
 * Update drives fades, reapplies volume, updates the 3D and dynamic sound pools from the cached
 * listener position and advances music-set tracks that have finished. Every play method returns
 * early when there is no engine.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using SlimDX;
using System.ComponentModel;
using Armada2526.Properties;
using IrrKlang;
using Cydato;

namespace Armada2526.Sound
{
	static class SoundManager
	{
		/// <summary>
		/// Fades in progress. Update advances each one and drops finished ones, and MusicVolume
		/// uses the list to tell which tracks are mid-fade.
		/// </summary>
		static List<Fade> musicfades = new List<Fade>();
		/// <summary>
		/// Latest sound started in each slot, indexed by the track argument. A slot keeps its sound
		/// after StopMusic, and Restart uses a non-null slot to decide which tracks to restart.
		/// </summary>
		static ISound[] musicTracks = new ISound[2];
		/// <summary>
		/// Music set bound to each slot; null means the slot does not move on to another piece when
		/// its track finishes.
		/// </summary>
		static MusicSet[] musicSets = new MusicSet[2];
		const int NumMusicTracks = 2;
		/// <summary>
		/// Stays true until the first music, UI, SFX or 3D sound is started; StartMusic reads it.
		/// </summary>
		static bool firstSound = true;
		/// <summary>
		/// Track numbers queued by TrackStopped and drained by Update. Both sides lock it because
		/// the stop callback is raised by the engine, not from Update.
		/// </summary>
		static List<int> musicTracksToUpdate = new List<int>();
		
		private static float _masterVolume, _uiVolume, _musicVolume, _sfxVolume;
		private static bool _mute;
		private static Quality5 _soundQuality;
		private static bool _useHardware3D;
		private static string _soundSource;

		/// <summary>
		/// Null before StartSoundEngine, after Close, and when SoundSource is "None"; each play
		/// method checks it.
		/// </summary>
		private static ISoundEngine engine;

		/// <summary>
		/// Set while PropertyChanged copies a value out of Settings, so the setters don't write
		/// that same value back into Settings.
		/// </summary>
		private static bool inSettingChangedHandler;

		#region Well defined methods

		/// <summary>
		/// Settings are copied into the fields before the engine starts because StartSoundEngine
		/// reads source, hardware 3D, mute and master volume, and GetNumSoundsForQuality reads the
		/// quality.
		/// </summary>
		public static void Initialize()
		{
			_mute = Settings.Default.Mute;
			_masterVolume = Settings.Default.MasterVolume;
			_musicVolume = Settings.Default.MusicVolume;
			_sfxVolume = Settings.Default.SFXVolume;
			_uiVolume = Settings.Default.UIVolume;
			_soundQuality = (Quality5)Settings.Default.SoundQuality;
			_useHardware3D = Settings.Default.UseHardware3D;
			_soundSource = Settings.Default.SoundSource;

			Settings.Default.PropertyChanged += PropertyChanged;

			StartSoundEngine();

			int numDynamicSounds, num3DSounds;
			GetNumSoundsForQuality(out numDynamicSounds, out num3DSounds);
			DynamicSoundSource.ReStart(numDynamicSounds);
			Sound3D.Restart(num3DSounds);
			
			// Update treats the time it receives as milliseconds.
			Armada.RegularEvents.Add(Update, 40);
		}

		/// <summary>
		/// Afterwards the play methods return early until StartSoundEngine creates a new engine.
		/// </summary>
		public static void Close()
		{
			if (engine != null)
			{
				engine.StopAllSounds();
				engine.RemoveAllSoundSources();
				engine = null;
			}
		}

		/// <summary>
		/// The base file is read with the caller's reload flag, and each mod add file is always
		/// read with true.
		/// </summary>
		public static void ReadSoundData(bool reload)
		{
			XmlReader xr = DataManager.OpenModableXMLReader("Sound\\Sounds.xml");
			ReadDefinitionsFromFile(xr, reload);
			DataManager.CloseXMLReader(xr);

			foreach (XmlReader readSounds in DataManager.GetModAddFiles("Sound\\Sounds_Add.xml"))
			{
				ReadDefinitionsFromFile(readSounds, true);
				DataManager.CloseXMLReader(readSounds);
			}
		}

		private static void ReadDefinitionsFromFile(XmlReader xr, bool reload)
		{
			// Consumes the root element before the loop, so each pass sees one child definition.
			xr.ReadStartElement("Sounds");
			xr.Read();

			while (DataManager.ReadToNextStartElement(xr))
			{
				if (xr.Name == "MusicSet")
				{
					MusicSet.ReadMusicSet(xr, reload);
				}
				else if (xr.Name == "Sound3D")
				{
					Sound3D.ReadSound3D(xr, reload);
				}
				else if (xr.Name == "SoundSet")
				{
					SoundSet.ReadSoundSet(xr, reload);
				}
				else if (xr.Name == "Sound")
				{
					Sound2D.ReadSound2D(xr, reload);
				}
				else
				{
					// After the assert, one node is read so the loop moves past the unknown
					// element instead of finding it again.
					System.Diagnostics.Trace.Assert(false,
						"Unknown element in sounds.xml " + xr.Name);
					xr.Read();
				}
			}
		}

		/// <summary>
		/// Clear all sounds and streams, restart engine with new settings
		/// </summary>
		public static void Restart()
		{
			// Close comes first so the old engine is released. Slots that held a sound are
			// restarted from their set (a slot with no set starts nothing), and then the pools are
			// resized for the current quality.
			Close();

			StartSoundEngine();

			for (int i = 0; i < NumMusicTracks; i++)
			{
				if (musicTracks[i] != null)
				{
					NextMusicSetTrack(i, true);
				}
			}

			int numDynamicSounds, num3DSounds;
			GetNumSoundsForQuality(out numDynamicSounds, out num3DSounds);
			DynamicSoundSource.ReStart(numDynamicSounds);
			Sound3D.Restart(num3DSounds);
		}

		#endregion

		#region Getting settings from the settings helper

		public static List<string> GetSoundSourceOptions()
		{
			// These strings are the ones StartSoundEngine compares SoundSource against.
			return new List<string>() { "DirectSound", "Windows Multimedia", "None" };
		}

		/// <summary>
		/// Assigns through the public properties, so each default is also written to Settings and
		/// MasterVolume reaches the engine. A property missing from the collection is skipped.
		/// </summary>
		public static void SetDefaultValues()
		{
			System.Configuration.SettingsPropertyCollection properties = Settings.Default.Properties;
			System.Configuration.SettingsProperty temp;

			temp = properties["MasterVolume"];
			if (temp != null)
				SoundManager.MasterVolume = DataManager.ParseFloat(temp.DefaultValue.ToString());
			temp = properties["MusicVolume"];
			if (temp != null)
				SoundManager.MusicVolume = DataManager.ParseFloat(temp.DefaultValue.ToString());
			temp = properties["SFXVolume"];
			if (temp != null)
				SoundManager.SFXVolume = DataManager.ParseFloat(temp.DefaultValue.ToString());
			temp = properties["UIVolume"];
			if (temp != null)
				SoundManager.UIVolume = DataManager.ParseFloat(temp.DefaultValue.ToString());

			temp = properties["SoundQuality"];
			if (temp != null)
				SoundManager.SoundQuality = (Quality5)int.Parse(temp.DefaultValue.ToString());
			temp = properties["UseHardware3D"];
			if (temp != null)
				SoundManager.UseHardware3D = bool.Parse(temp.DefaultValue.ToString());
			temp = properties["SoundSource"];
			if (temp != null)
				SoundManager.SoundSource = temp.DefaultValue.ToString();
		}

		#endregion

		#region Music Methods

		/// <summary>
		/// track must be 0 or 1, the bounds of musicTracks. Example: with MusicVolume 0.6 the new
		/// sound starts at 0 and reaches 0.6 after 2 seconds, while the previous sound fades from
		/// its own volume to silence and is stopped.
		/// </summary>
		public static void StartMusic(string fileName, int track, bool looped)
		{
			if (engine == null)
			{
				return;
			}

			//first stop the track currently playing if any
			ISound currentMusic = musicTracks[track];
			if (currentMusic != null && !currentMusic.Finished)
			{
				musicfades.Add(new Fade(currentMusic, true, 2.0f, 0.0f));
			}

			//this fades the music in nicely
			ISound nextMusic = engine.Play2D(fileName, looped, /*paused*/false, StreamMode.AutoDetect, false);
			if (nextMusic != null)
			{
				nextMusic.Volume = 0.0f;
				musicTracks[track] = nextMusic; //must set it here before adding a Fade
												//so Volume_set() can tell new volume to fade to
				float initVolume = MusicVolume;
				// When the music volume is zero and no sound has played yet, the fade target
				// becomes 0.001 instead of 0.
				if ((initVolume == 0.0f) && firstSound)
				{
					initVolume = 0.001f;
				}
				musicfades.Add(new Fade(nextMusic, /*fade out*/false, 2.0f, initVolume));
				
				firstSound = false;
			}
		}

		/// <summary>
		/// Fades the slot out over 2 seconds and unbinds its music set, so the finished track does
		/// not lead to another piece.
		/// </summary>
		public static void StopMusic(int track)
		{
			if (engine == null)
			{
				return;
			}
			ISound currentMusic = musicTracks[track];
			if (currentMusic != null && !currentMusic.Finished)
			{
				musicfades.Add(new Fade(currentMusic, true, 2.0f, 0.0f));
			}
			musicSets[track] = null;
		}

		public static void StartMusicSet(string name, int track, bool looping)
		{
			// If no set has this name, the slot's set becomes null and NextMusicSetTrack starts
			// nothing.
			MusicSet m = MusicSet.Sets.Find(x => x.Name == name);
			musicSets[track] = m;

			//play an initial track then tell engine to play next to stop it in seamless loop
			NextMusicSetTrack(track, looping);
		}

		public static void StartMusicSet(string name, int track)
		{
			StartMusicSet(name, track, true);
		}

		#endregion

		#region 3D Sounds

		public static ISound Play3D(string fileName, float x, float y, float z, bool looped)
		{
			if (engine == null)
			{
				return null;
			}

			ISound newSound = engine.Play3D(fileName, x, y, z, looped);
			if (newSound != null)
			{
				// Unlike PlaySFX, this plays even when SFXVolume is zero, and no per-call scale is
				// applied.
				newSound.Volume = SFXVolume;
			}
			
			firstSound = false;

			return newSound;
		}
		#endregion
		
		#region 2D Sounds

		public static ISound PlayUI(string fileName, float volume)
		{
			// Returns null without playing when the UI volume is zero. Example: UIVolume 0.5 with
			// volume 0.8 plays at 0.4.
			if ((engine == null) || (UIVolume == 0.0f))
			{
				return null;
			}

			ISound newSound = engine.Play2D(fileName);

			if (newSound != null)
			{
				newSound.Volume = UIVolume * volume;
			}
			
			firstSound = false;
			return newSound;
		}

		public static ISound PlaySFX(string fileName, float volume)
		{
			// Same rule as PlayUI, scaled by SFXVolume instead.
			if ((engine == null) || (SFXVolume == 0.0f))
			{
				return null;
			}

			ISound newSound = engine.Play2D(fileName);

			if (newSound != null)
			{
				newSound.Volume = SFXVolume * volume;
			}

			firstSound = false;
			return newSound;
		}

		#endregion

		/// <summary>
		/// Last listener position, passed to DynamicSoundSource and Sound3D on each Update.
		/// </summary>
		static Vector3 listenerPos;
		public static void UpdateListener(Vector3 pos, Vector3 dir, Vector3 up, Vector3 velocity)
		{
			if (engine == null)
			{
				return;
			}

			Vector3D position = new Vector3D(pos.X, pos.Y, pos.Z);
			Vector3D view = new Vector3D(dir.X, dir.Y, dir.Z);
			Vector3D upv = new Vector3D(up.X, up.Y, up.Z);
			Vector3D vel = new Vector3D(velocity.X, velocity.Y, velocity.Z);
			
			// irrKlang takes velocity before the up vector, so the order differs from this
			// method's parameters.
			engine.SetListenerPosition(position, view, vel, upv);

			listenerPos = pos;
		}

		/// <summary>
		/// Called on every Update, so the engine volume is reapplied from Mute and MasterVolume on
		/// each tick.
		/// </summary>
		public static void RefreshVolume()
		{
			if (engine != null)
			{
				if (Mute)
				{
					engine.SoundVolume = 0.0f;
				}
				else
				{
					engine.SoundVolume = _masterVolume;
				}
			}
		}

		#region Properties for current settings

		public static float MasterVolume
		{
			get { return _masterVolume; }
			set
			{
				// The equality check ends the settings round trip: writing Settings raises
				// PropertyChanged, and the handler's call back into this setter finds the same
				// value and does nothing.
				if (_masterVolume != value)
				{
					_masterVolume = value;
					if (!inSettingChangedHandler)
						Settings.Default.MasterVolume = value;

					if (engine != null)
					{
						engine.SoundVolume = value;
					}
				}
			}
		}

		public static float UIVolume
		{
			get { return _uiVolume; }
			set
			{
				if (_uiVolume != value)
				{
					_uiVolume = value;
					if (!inSettingChangedHandler)
						Settings.Default.UIVolume = value;

				}
			}
		}

		public static float MusicVolume
		{
			get { return _musicVolume; }
			set
			{
				if (_musicVolume != value)
				{
					_musicVolume = value;
					if (!inSettingChangedHandler)
						Settings.Default.MusicVolume = value;

					//adjust the volumes of the two currently playing music sets
					//but only if not currently fading in/out
					foreach (ISound s in musicTracks)
					{
						if (s != null)
						{
							// Tracks still fading are left alone; their fades carry the new value
							// instead.
							if (!musicfades.Exists(x => x.Sound == s))
							{
								s.Volume = value;
							}
						}
					}

					//also adjust the target volume of any fades in or out currently in progress
					foreach (Fade f in musicfades)
					{
						// Only fade-ins use TargetVolume. A fade-out scales down from its start
						// volume and ignores it.
						f.TargetVolume = value;
					}
				}

			}
		}

		public static float SFXVolume
		{
			get { return _sfxVolume; }
			set
			{
				if (_sfxVolume != value)
				{
					_sfxVolume = value;
					if (!inSettingChangedHandler)
						Settings.Default.SFXVolume = value;
				}
			}
		}

		public static bool Mute
		{
			get { return _mute; }
			set
			{
				if (_mute != value)
				{
					_mute = value;
					if (!inSettingChangedHandler)
						Settings.Default.Mute = value;

					if (engine != null)
					{
						if (value)
						{
							engine.SoundVolume = 0.0f;
						}
						else
						{
							engine.SoundVolume = MasterVolume;
						}
					}
				}
			}
		}

		public static Quality5 SoundQuality
		{
			get { return _soundQuality; }
			set
			{
				if (value != _soundQuality)
				{
					_soundQuality = value;
					if (!inSettingChangedHandler)
						Settings.Default.SoundQuality = (uint)value;
				}
			}
		}

		public static bool UseHardware3D
		{
			get { return _useHardware3D; }
			set
			{
				if (value != _useHardware3D)
				{
					_useHardware3D = value;
					if (!inSettingChangedHandler)
						Settings.Default.UseHardware3D = value;
				}
			}
		}

		public static string SoundSource
		{
			get { return _soundSource; }
			set
			{
				if (value != _soundSource)
				{
					_soundSource = value;
					if (!inSettingChangedHandler)
						Settings.Default.SoundSource = value;
				}
			}
		}

		#endregion

		#region Private helper methods

		//handler for updates to the settings from the options dialog
		public static void PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// The flag wraps the dispatch so the setters update the fields and engine without
			// writing to Settings. An unknown property name changes nothing.
			inSettingChangedHandler = true;

			if (e.PropertyName == "Mute")
			{ Mute = Settings.Default.Mute; }
			else if (e.PropertyName == "MasterVolume")
			{ MasterVolume = Settings.Default.MasterVolume; }
			else if (e.PropertyName == "MusicVolume")
			{ MusicVolume = Settings.Default.MusicVolume; }
			else if (e.PropertyName == "SFXVolume")
			{ SFXVolume = Settings.Default.SFXVolume; }
			else if (e.PropertyName == "UIVolume")
			{ UIVolume = Settings.Default.UIVolume; }
			else if (e.PropertyName == "SoundQuality")
			{ SoundQuality = (Quality5)Settings.Default.SoundQuality; }
			else if (e.PropertyName == "UseHardware3D")
			{ UseHardware3D = Settings.Default.UseHardware3D; }
			else if (e.PropertyName == "SoundSource")
			{ SoundSource = Settings.Default.SoundSource; }

			inSettingChangedHandler = false;
		}

		static bool Update(int time, RegularCallback cb)
		{
			if (engine == null)
			{
				return false;
			}

			RefreshVolume();

			// Example: time 40 gives 0.04 s, so a 2 s fade completes after 50 calls.
			float timeInterval = time / 1000.0f;

			foreach (Fade f in musicfades)
			{
				f.Update(timeInterval);
			}

			// Finished fades are removed after the loop because the list can't change while it is
			// being enumerated.
			musicfades.RemoveAll((Fade x) => { return x.Finished; });

			DynamicSoundSource.Update(listenerPos);
			Sound3D.Update(listenerPos);

			lock (musicTracksToUpdate)
			{
				//call NextMusicSetTrack on all tracks that have stopped on their own
				foreach (int track in musicTracksToUpdate)
				{
					// Each queued slot picks its next piece, and NextMusicSetTrack attaches a new
					// stop receiver because looping is true.
					NextMusicSetTrack(track, true);
				}
				musicTracksToUpdate.Clear();
			}

			return false;
		}

		/// <summary>
		/// Linear volume ramp on one sound. A fade-out ends by stopping the sound; a fade-in ends
		/// by setting the target volume.
		/// </summary>
		class Fade
		{
			public bool Finished = false;
			public ISound Sound;
			public bool FadeOut;
			public float TargetVolume;
			private float fadeTime;
			private float timeElapsed;
			private float startVolume;

			public Fade(ISound s, bool fadeOut, float t, float target)
			{
				Sound = s;
				FadeOut = fadeOut;
				fadeTime = t;
				TargetVolume = target;
				timeElapsed = 0;
				// Captured once at construction; only a fade-out uses it.
				startVolume = s.Volume;
			}

			public void Update(float timeInterval)
			{
				timeElapsed += timeInterval;

				if (timeElapsed >= fadeTime)
				{
					if (FadeOut)
					{
						Sound.Stop();
					}
					else
					{
						Sound.Volume = TargetVolume;
					}
					Finished = true;
					return;
				}

				// Example: a fade-in to 0.8 over 2 s gives fadefrac 0.25 and volume 0.2 after 0.5
				// s. A fade-out from 0.6 gives 0.45 at the same point.
				float fadefrac = timeElapsed / fadeTime;

				if (FadeOut)
				{
					Sound.Volume = startVolume * (1 - fadefrac);
				}
				else
				{
					// A fade-in ramps up from zero, not from startVolume, which matches StartMusic
					// setting the volume to 0 first.
					Sound.Volume = TargetVolume * fadefrac;
				}
			}
		}

		/// <summary>
		/// Stop receiver attached to a music-set track. Only a natural finish queues the slot, so a
		/// stop from a fade-out's Stop call does not advance the set.
		/// </summary>
		class TrackStopped : ISoundStopEventReceiver
		{
			int track;
			TrackStoppedAction action;

			public TrackStopped(int n, TrackStoppedAction act)
			{
				track = n;
				action = act;
			}

			public void OnSoundStopped(ISound sound, StopEventCause reason, object userData)
			{
				if (reason == StopEventCause.SoundFinishedPlaying)
				{
					if (action == TrackStoppedAction.NextFromMusicSet)
					{
						lock (musicTracksToUpdate)
						{
							musicTracksToUpdate.Add(track);
						}
					}
				}
			}
		}

		enum TrackStoppedAction
		{
			NextFromMusicSet
		}

		private static void StartSoundEngine()
		{
			// "None" leaves the engine null, which turns all sound off.
			if (SoundSource == "None")
				return;

			SoundEngineOptionFlag flags = SoundEngineOptionFlag.MultiThreaded
				| SoundEngineOptionFlag.MuteIfNotFocused | SoundEngineOptionFlag.LoadPlugins
				| SoundEngineOptionFlag.PrintDebugInfoToDebugger;
			if (UseHardware3D)
				flags = flags | SoundEngineOptionFlag.Use3DBuffers;

			SoundOutputDriver driver = SoundOutputDriver.AutoDetect;
			if (SoundSource == "Windows Multimedia")
			{
				driver = SoundOutputDriver.WindowsMultimedia;
			}

			engine = new ISoundEngine(driver, flags);
			
			if (engine == null)
			{
				return;
			}

			if (Mute)
			{
				engine.SoundVolume = 0.0f;
			}
			else
			{
				engine.SoundVolume = _masterVolume;
			}

			// The minimum distance is set below this, together with the Doppler factor and
			// distance.
			engine.SetRolloffFactor(1.0f);
			//stop drops from being 3D spatialized at some point
			engine.Default3DSoundMinDistance = 200.0f;

			engine.SetDopplerEffectParameters(3.0f, 100.0f);

			// SoundSource is overwritten with the driver the engine actually chose: "winMM"
			// becomes Windows Multimedia and any other name becomes DirectSound. An auto-detected
			// driver is therefore stored back in Settings.
			if (engine.Name == "winMM")
			{
				SoundSource = "Windows Multimedia";
			}
			else
			{
				SoundSource = "DirectSound";
			}
		}

		/// <summary>
		/// The piece is always started unlooped. With looping, a TrackStopped receiver queues the
		/// slot when the piece finishes so Update picks another; without looping, the slot goes
		/// quiet after one piece.
		/// </summary>
		private static void NextMusicSetTrack(int track, bool looping)
		{
			MusicSet m = musicSets[track];
			if (m == null)
			{
				return;
			}
			StartMusic(m.PickNext(), track, false);
			//playing it unlooped sends calls the TrackStopped object when finished
			//so we can call this again and loop seamlessly
			ISound newSound = musicTracks[track];
			if (newSound != null)
			{
				if (looping)
				{
					newSound.setSoundStopEventReceiver(new TrackStopped(track, TrackStoppedAction.NextFromMusicSet));
				}
			}
		}

		/// <summary>
		/// Maps quality to the pool sizes for DynamicSoundSource and Sound3D. Example: Highest
		/// gives 20 and 40. Any value not listed falls through to Medium's 12 and 16.
		/// </summary>
		private static void GetNumSoundsForQuality(out int numDynamicSounds, out int num3DSounds)
		{
			switch (SoundQuality)
			{
				case Quality5.Highest:
					numDynamicSounds = 20;
					num3DSounds = 40;
					break;
				case Quality5.High:
					numDynamicSounds = 18;
					num3DSounds = 26;
					break;
				case Quality5.Medium:
				default:
					numDynamicSounds = 12;
					num3DSounds = 16;
					break;
				case Quality5.Low:
					numDynamicSounds = 8;
					num3DSounds = 12;
					break;
				case Quality5.Lowest:
					numDynamicSounds = 4;
					num3DSounds = 8;
					break;
			}
		}
		#endregion
	}
}

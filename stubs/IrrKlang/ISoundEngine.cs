// Stand-in for irrKlang's ISoundEngine: starts sounds and keeps the listener and volume settings,
// but outputs nothing. Each sound lasts as long as its file says and then raises its stop event.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace IrrKlang
{
	public class ISoundEngine
	{
		/// <summary>
		/// How often, in milliseconds, the engine's thread looks for sounds that have stopped.
		/// </summary>
		private const int pollInterval = 20;

		private readonly SoundOutputDriver driver;
		private readonly SoundEngineOptionFlag options;
		private readonly List<ISound> playing = new List<ISound>();
		private readonly Timer pollTimer;

		private Vector3D listenerPosition = new Vector3D(0, 0, 0);
		private Vector3D listenerLookDirection = new Vector3D(0, 0, 1);
		private Vector3D listenerVelocity = new Vector3D(0, 0, 0);
		private Vector3D listenerUp = new Vector3D(0, 1, 0);
		private float rolloffFactor = 1.0f;
		private float dopplerFactor = 1.0f;
		private float dopplerDistanceFactor = 1.0f;

		/// <summary>
		/// Stop events are only raised by the engine's own thread, which runs when the
		/// MultiThreaded option is given.
		/// </summary>
		public ISoundEngine(SoundOutputDriver driver, SoundEngineOptionFlag options)
		{
			this.driver = driver;
			this.options = options;
			SoundVolume = 1.0f;
			Default3DSoundMinDistance = 1.0f;

			if ((options & SoundEngineOptionFlag.MultiThreaded) != 0)
			{
				pollTimer = new Timer(PollStoppedSounds, null, pollInterval, pollInterval);
			}
		}

		/// <summary>
		/// The name of the output driver in use, as irrKlang reports it.
		/// </summary>
		public string Name
		{
			get { return driver == SoundOutputDriver.WindowsMultimedia ? "winMM" : "DirectSound8"; }
		}

		public float SoundVolume { get; set; }

		public float Default3DSoundMinDistance { get; set; }

		public ISound Play2D(string soundFileName)
		{
			return Play2D(soundFileName, false, false, StreamMode.AutoDetect, false);
		}

		/// <summary>
		/// Returns null when the file cannot be read, as irrKlang does.
		/// </summary>
		public ISound Play2D(string soundFileName, bool playLooped, bool startPaused,
			StreamMode streamMode, bool enableSoundEffects)
		{
			return Start(soundFileName, playLooped, startPaused);
		}

		public ISound Play3D(string soundFileName, float posX, float posY, float posZ, bool playLooped)
		{
			ISound sound = Start(soundFileName, playLooped, false);
			if (sound != null)
			{
				sound.Position = new Vector3D(posX, posY, posZ);
				sound.MinDistance = Default3DSoundMinDistance;
			}
			return sound;
		}

		public void StopAllSounds()
		{
			foreach (ISound sound in PlayingSounds())
			{
				sound.StopBy(StopEventCause.SoundStoppedByUser);
			}
		}

		public void RemoveAllSoundSources()
		{
			foreach (ISound sound in PlayingSounds())
			{
				sound.StopBy(StopEventCause.SoundStoppedBySourceRemoval);
			}
		}

		public void SetListenerPosition(Vector3D pos, Vector3D lookdir, Vector3D velPerSecond, Vector3D upVector)
		{
			listenerPosition = pos;
			listenerLookDirection = lookdir;
			listenerVelocity = velPerSecond;
			listenerUp = upVector;
		}

		public void SetRolloffFactor(float rolloff)
		{
			rolloffFactor = rolloff;
		}

		public void SetDopplerEffectParameters(float dopplerFactor, float distanceFactor)
		{
			this.dopplerFactor = dopplerFactor;
			this.dopplerDistanceFactor = distanceFactor;
		}

		private ISound Start(string soundFileName, bool playLooped, bool startPaused)
		{
			double lengthMs;
			if (!SoundFileLength.TryRead(soundFileName, out lengthMs))
				return null;

			ISound sound = new ISound(lengthMs, playLooped, startPaused);
			lock (playing)
			{
				playing.Add(sound);
			}
			return sound;
		}

		private List<ISound> PlayingSounds()
		{
			lock (playing)
			{
				return new List<ISound>(playing);
			}
		}

		/// <summary>
		/// Runs on the timer's thread: sounds that have stopped leave the list, and their
		/// receivers are told why, outside every lock.
		/// </summary>
		private void PollStoppedSounds(object state)
		{
			foreach (ISound sound in PlayingSounds())
			{
				ISoundStopEventReceiver receiver;
				StopEventCause cause;
				if (!sound.TakeStopEvent(out receiver, out cause))
					continue;

				lock (playing)
				{
					playing.Remove(sound);
				}
				if (receiver != null)
				{
					receiver.OnSoundStopped(sound, cause, null);
				}
			}
		}
	}
}

// Stand-in for irrKlang's ISound: a sound started by ISoundEngine. Nothing is heard; it keeps its
// settings and its play position, and ends when its length has been played.
using System;

namespace IrrKlang
{
	public class ISound : IDisposable
	{
		private readonly object sync = new object();
		private readonly double lengthMs;
		private readonly bool looped;
		private bool paused;
		private float speed = 1.0f;
		/// <summary>
		/// Milliseconds of the sound played up to lastTick, scaled by the playback speed.
		/// </summary>
		private double playedMs;
		private int lastTick;
		private bool stopped;
		private bool stopReported;
		private StopEventCause stopCause;
		private ISoundStopEventReceiver stopReceiver;

		internal ISound(double lengthMs, bool looped, bool paused)
		{
			this.lengthMs = lengthMs;
			this.looped = looped;
			this.paused = paused;
			lastTick = Environment.TickCount;
			Volume = 1.0f;
			MinDistance = 1.0f;
			MaxDistance = 1000000000.0f;
		}

		public float Volume { get; set; }

		public float MinDistance { get; set; }

		public float MaxDistance { get; set; }

		public Vector3D Position { get; set; }

		public Vector3D Velocity { get; set; }

		/// <summary>
		/// Changing the speed keeps the part already played, so only the rest plays faster or
		/// slower.
		/// </summary>
		public float PlaybackSpeed
		{
			get { return speed; }
			set
			{
				lock (sync)
				{
					Advance();
					speed = value;
				}
			}
		}

		/// <summary>
		/// True once the sound has played to its end (never for a looped one) or was stopped.
		/// </summary>
		public bool Finished
		{
			get
			{
				lock (sync)
				{
					Advance();
					return stopped;
				}
			}
		}

		public void Stop()
		{
			lock (sync)
			{
				Advance();
				EndWith(StopEventCause.SoundStoppedByUser);
			}
		}

		/// <summary>
		/// The receiver is told once, when the sound stops after this call.
		/// </summary>
		public void setSoundStopEventReceiver(ISoundStopEventReceiver receiver)
		{
			lock (sync)
			{
				stopReceiver = receiver;
			}
		}

		/// <summary>
		/// Drops the caller's hold on the sound; like irrKlang's, it does not stop it.
		/// </summary>
		public void Dispose()
		{
		}

		internal void StopBy(StopEventCause cause)
		{
			lock (sync)
			{
				Advance();
				EndWith(cause);
			}
		}

		/// <summary>
		/// Gives the stop event of a sound that has stopped and not yet reported it, once.
		/// Returns false while the sound still plays or after its event was taken.
		/// </summary>
		internal bool TakeStopEvent(out ISoundStopEventReceiver receiver, out StopEventCause cause)
		{
			lock (sync)
			{
				Advance();
				receiver = stopReceiver;
				cause = stopCause;
				if (!stopped || stopReported)
					return false;
				stopReported = true;
				return true;
			}
		}

		private void EndWith(StopEventCause cause)
		{
			if (stopped)
				return;
			stopped = true;
			stopCause = cause;
		}

		/// <summary>
		/// Moves the play position on by the time passed since the last call. A paused or stopped
		/// sound does not move.
		/// </summary>
		private void Advance()
		{
			int now = Environment.TickCount;
			int elapsed = now - lastTick;
			lastTick = now;
			if (stopped || paused)
				return;

			playedMs += elapsed * (double)speed;
			if (playedMs >= lengthMs)
			{
				if (looped)
				{
					if (lengthMs > 0)
						playedMs %= lengthMs;
				}
				else
				{
					EndWith(StopEventCause.SoundFinishedPlaying);
				}
			}
		}
	}
}

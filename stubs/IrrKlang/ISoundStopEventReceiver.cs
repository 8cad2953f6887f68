// Stand-in for irrKlang's ISoundStopEventReceiver: told when a sound stops playing.
namespace IrrKlang
{
	/// <summary>
	/// With SoundEngineOptionFlag.MultiThreaded the call comes on the engine's own thread.
	/// </summary>
	public interface ISoundStopEventReceiver
	{
		void OnSoundStopped(ISound sound, StopEventCause reason, object userData);
	}
}

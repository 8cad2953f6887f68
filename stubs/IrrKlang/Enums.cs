// Stand-in for the enums of the irrKlang sound library (IrrKlang namespace) that the game uses.
using System;

namespace IrrKlang
{
	/// <summary>
	/// Output driver asked for when the engine is created. The stand-in outputs nothing with
	/// either; it only reports the chosen driver back through ISoundEngine.Name.
	/// </summary>
	public enum SoundOutputDriver
	{
		AutoDetect,
		WindowsMultimedia
	}

	[Flags]
	public enum SoundEngineOptionFlag
	{
		MultiThreaded = 0x01,
		MuteIfNotFocused = 0x02,
		LoadPlugins = 0x04,
		Use3DBuffers = 0x08,
		PrintDebugInfoToDebugger = 0x10
	}

	public enum StreamMode
	{
		AutoDetect
	}

	/// <summary>
	/// Why a sound stopped, as passed to ISoundStopEventReceiver.OnSoundStopped.
	/// </summary>
	public enum StopEventCause
	{
		SoundStoppedByUser,
		SoundStoppedBySourceRemoval,
		SoundFinishedPlaying
	}
}

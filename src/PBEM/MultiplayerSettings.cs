using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using Armada2526;


namespace Armada2526.PBEM
{
	[Serializable()]
	class MultiplayerSettings
	{
		// the profile number
		public static int ProfileNumber
		{
			get
			{
				return _profileNumber;
			}
			set
			{
				lock (SettingsLock)
				{
					_profileNumber = value;
					// Setting the profile reloads Settings at once, so it always reflects the file
					// for the new profile; the lock keeps a reader from seeing the new number with
					// the old settings.
					ReadFromSettings();
				}
			}
		}
		// the name of the settings file
		private const string MPDataFileName = "MultiPlayerData";


		// singleton instance
		public static MultiplayerSettings Settings
		{
			get;
			private set;
		}

		// previously seen players
		public readonly List<PreviousPlayer> Contacts = new List<PreviousPlayer>();

		// User name
		public string PlayerName
		{
			get;
			set;
		}

		// GMail address
		public string GMail
		{
			get;
			set;
		}

		// GMail password, kept in the settings file encrypted for the current user
		public string GMailPW
		{
			get { return gMailPW == null ? "" : Encoding.UTF8.GetString(ProtectedData.Unprotect(gMailPW, null, DataProtectionScope.CurrentUser)); }
			set { gMailPW = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser); }
		}
		private byte[] gMailPW;

		// notification address
		public string NotifyAddress
		{
			get;
			set;
		}

		// ctor
		private MultiplayerSettings()
		{

			// default values
			PlayerName = "";
			GMail = "";
			GMailPW = "";
			NotifyAddress = "";
		}

		public static bool SettingsValidForPBEM()
		{
			bool isValid = true;

			// lock while using
			lock (SettingsLock)
			{
				// player name
				if (String.IsNullOrEmpty(Settings.PlayerName))
				{
					isValid = false;
				}

				// GMail address
				if (String.IsNullOrEmpty(Settings.GMail))
				{
					isValid = false;
				}
				// This check runs even after an empty address, so the address must not be null;
				// the constructor sets it to an empty string and the reader keeps a fresh default
				// when the file is missing.
				if (Settings.GMail.IndexOf("@") == -1)
				{
					// A missing '@' returns at once, while the other failures only clear the flag
					// and keep checking.
					return false;
				}

				// GMail PW
				if (String.IsNullOrEmpty(Settings.GMailPW))
				{
					isValid = false;
				}
			}


			// return result
			return isValid;
		}

		public static bool SettingsValidForLAN()
		{
			bool isValid = true;

			// lock while using
			lock (SettingsLock)
			{
				// player name
				if (String.IsNullOrEmpty(Settings.PlayerName))
				{
					isValid = false;
				}
			}

			// return result
			return isValid;
		}

		#region Persistence

		// a lock for settings access
		public static object SettingsLock = new object();

		// read the settings from the persistence path
		public static void ReadFromSettings()
		{
			// lock while doing it
			lock (SettingsLock)
			{
				// recreate default
				Settings = new MultiplayerSettings();

				// get the path
				string path = FileNameForCurrentProfile();

				// see if it exists
				if (!File.Exists(path))
				{
					// No file for this profile is not an error: the player just starts with empty
					// defaults.
					return;
				}

				// open a reader and deserialize
				FileStream rdr = null;
				try
				{
					// read the file
					rdr = new FileStream(path, FileMode.Open);
					BinaryFormatter bf = new BinaryFormatter();
					// only allow the settings types to be read back
					bf.Binder = new SettingsBinder();
					// Reading a file for another type, a truncated file or a type the binder
					// rejects throws here, and the catch then leaves the default settings in
					// place.
					MultiplayerSettings s = (MultiplayerSettings)bf.Deserialize(rdr);

					// use it
					Settings = s;
				}
				catch (Exception)
				{
				}
				finally
				{
					// make sure we close the reader
					if (rdr != null)
					{
						rdr.Close();
					}
				}
			}
		}

		// save the settings to the persistence path (written to a safe 
		// temp file and copied to avoid file system errors
		public static void SaveSettings()
		{
			// lock while doing it
			lock (SettingsLock)
			{
				// tracking
				bool success = true;

				// get a temporary path that will not wreck the game data path
				string tempPath = Path.Combine(Armada.ConfigDataPath, "MPSettingsTemp.bim");

				// open a writer and serialize
				FileStream wr = new FileStream(tempPath, FileMode.Create);
				BinaryFormatter bf = new BinaryFormatter();
				try
				{
					// write the file
					MultiplayerSettings s = Settings;
					// Serialising into a temporary file first means a failed write never replaces
					// the last good settings file.
					bf.Serialize(wr, s);
				}
				catch
				{
					success = false;
				}
				finally
				{
					wr.Close();
				}

				// if we succeeded...
				if (success)
				{
					// ...move to use it
					string toPath = FileNameForCurrentProfile();
					if (File.Exists(toPath))
					{
						// The delete comes first because File.Move throws when the target already
						// exists; a failure between the delete and the move leaves no settings
						// file for this profile.
						File.Delete(toPath);
					}
					File.Move(tempPath, toPath);
				}
			}
		}

		private static string FileNameForCurrentProfile()
		{
			string fileName;
			lock (SettingsLock)
			{
				fileName = MPDataFileName;
				// Profile 0 keeps the plain name, so it is "MultiPlayerData.dat", and profile 3
				// becomes "MultiPlayerData3.dat".
				if (_profileNumber != 0)
				{
					fileName += _profileNumber.ToString();
				}
				fileName += ".dat";
				fileName = Path.Combine(Armada.ConfigDataPath, fileName);
			}
			return fileName;
		}

		// restricts deserialization to the types stored in the settings file
		private sealed class SettingsBinder : SerializationBinder
		{
			public override Type BindToType(string assemblyName, string typeName)
			{
				// Any type not on this list aborts the read; a new serialised field of another
				// type must be added here or saved settings will fail to load.
				Type t = Type.GetType(typeName + ", " + assemblyName);
				if (t == typeof(MultiplayerSettings)
					|| t == typeof(PreviousPlayer)
					|| t == typeof(List<PreviousPlayer>)
					|| t == typeof(PreviousPlayer[])
					|| t == typeof(DateTime)
					|| t == typeof(string))
				{
					return t;
				}
				throw new SerializationException("Unexpected type in settings file: " + typeName);
			}
		}

		#endregion

		private static int _profileNumber = 0;

		// a player that has been played against before
		[Serializable()]
		public class PreviousPlayer
		{
			// the player's name
			public readonly string Name;

			// the player's e-mail address
			public string EmailAddress;

			// the player's notification address
			public string NotifyAddrees;

			// when the last game with this player started
			public DateTime LastGameStart;

			// ctor
			public PreviousPlayer(string name, string email, string notify)
			{
				Name = name;
				EmailAddress = email;
				NotifyAddrees = notify;
				LastGameStart = DateTime.Now;
			}

			public override string ToString()
			{
				return Name + " (" + EmailAddress + ")";
			}
		}
	}
}

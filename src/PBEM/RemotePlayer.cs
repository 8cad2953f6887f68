using System;
using Cydato.Network;

namespace Armada2526.PBEM
{
	/// <summary>
	/// How to reach a human player of a PBEM or LAN game: the name, the e-mail addresses (PBEM) and
	/// the network connection (LAN, not saved).
	/// </summary>
	[Serializable]
	class RemotePlayer
	{
		public string Name { get; set; }

		/// <summary>
		/// The address the turn files are sent to and read from.
		/// </summary>
		public string EmailAddress { get; set; }

		/// <summary>
		/// The address told when it is this player's turn.
		/// </summary>
		public string NotifyAddrees { get; set; }

		/// <summary>
		/// Set when a LAN player has left the game.
		/// </summary>
		public bool Dropped { get; set; }

		[NonSerialized]
		private NetConnection _connection;

		public NetConnection Connection
		{
			get { return _connection; }
			set { _connection = value; }
		}

		public RemotePlayer(string name, string emailAddress, string notifyAddress)
		{
			Name = name;
			EmailAddress = emailAddress;
			NotifyAddrees = notifyAddress;
		}

		public RemotePlayer(string name, NetConnection connection)
		{
			Name = name;
			_connection = connection;
		}

		public RemotePlayer(RemotePlayer other)
		{
			Name = other.Name;
			EmailAddress = other.EmailAddress;
			NotifyAddrees = other.NotifyAddrees;
			Dropped = other.Dropped;
			_connection = other.Connection;
		}
	}
}

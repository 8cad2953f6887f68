namespace Cydato.Network
{
	internal class NetPeerConfiguration
	{
		/// <summary>
		/// This value has to match on both peers for discovery messages to be recognised.
		/// </summary>
		public string Identifier;				// unique token for discovery messages
		public int Port;						// discovery port

		public NetPeerConfiguration(string id)
		{
			Identifier = id;
		}
	}
}

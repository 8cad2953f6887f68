// Stand-in for MailBee.Mime.MailMessageCollection: the messages of a POP3 download, in order.
using System.Collections.Generic;

namespace MailBee.Mime
{
	public class MailMessageCollection
	{
		private readonly List<MailMessage> messages = new List<MailMessage>();

		internal void Add(MailMessage message)
		{
			messages.Add(message);
		}

		public int Count
		{
			get { return messages.Count; }
		}

		/// <summary>
		/// Zero-based, unlike the message numbers of Pop3.
		/// </summary>
		public MailMessage this[int index]
		{
			get { return messages[index]; }
		}
	}
}

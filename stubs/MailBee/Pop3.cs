// Stand-in for MailBee.Pop3Mail.Pop3: reads a POP3 mailbox through MailKit's Pop3Client.
using System;
using System.Collections.Generic;
using MailKit.Net.Pop3;
using MailKit.Security;
using MimeKit;
using MailBee.Mime;

namespace MailBee.Pop3Mail
{
	/// <summary>
	/// Messages are numbered from 1, as in POP3. Server errors are thrown as the MailBee
	/// exceptions.
	/// </summary>
	public class Pop3
	{
		private readonly Pop3Client client = new Pop3Client();

		/// <summary>
		/// Kept as given; the stand-in has no licensing of its own.
		/// </summary>
		public static string LicenseKey { get; set; }

		public bool IsConnected
		{
			get { return client.IsConnected; }
		}

		public int InboxMessageCount
		{
			get { return client.Count; }
		}

		/// <summary>
		/// Port 995 is connected with SSL at once; other ports use STARTTLS when the server
		/// offers it.
		/// </summary>
		public bool Connect(string serverName, int port)
		{
			Run(() => client.Connect(serverName, port, SecureSocketOptions.Auto));
			return true;
		}

		public bool Login(string accountName, string password)
		{
			try
			{
				client.Authenticate(accountName, password);
			}
			catch (AuthenticationException e)
			{
				throw new MailBeePop3LoginBadCredentialsException(e.Message, e);
			}
			catch (NotSupportedException e)
			{
				throw new MailBeePop3LoginBadMethodException(e.Message, e);
			}
			catch (Pop3CommandException e)
			{
				throw new MailBeePop3LoginNegativeResponseException(e.Message, e);
			}
			return true;
		}

		/// <summary>
		/// The headers of every message in the inbox, without bodies; item i is message i + 1.
		/// </summary>
		public MailMessageCollection DownloadMessageHeaders()
		{
			MailMessageCollection mmc = new MailMessageCollection();
			int count = client.Count;
			if (count == 0)
				return mmc;

			IList<HeaderList> headers = null;
			Run(() => headers = client.GetMessageHeaders(0, count));
			foreach (HeaderList hl in headers)
			{
				mmc.Add(new MailMessage(new MimeMessage(hl)));
			}
			return mmc;
		}

		public MailMessage DownloadEntireMessage(int index)
		{
			MimeMessage message = null;
			Run(() => message = client.GetMessage(index - 1));
			return new MailMessage(message);
		}

		/// <summary>
		/// Marks the message for deletion; the server deletes it when Disconnect ends the session.
		/// </summary>
		public bool DeleteMessage(int index)
		{
			Run(() => client.DeleteMessage(index - 1));
			return true;
		}

		public bool Disconnect()
		{
			Run(() => client.Disconnect(true));
			return true;
		}

		private static void Run(Action command)
		{
			try
			{
				command();
			}
			catch (Pop3CommandException e)
			{
				throw new MailBeePop3NegativeResponseException(e.Message, e);
			}
			catch (NotSupportedException e)
			{
				throw new MailBeePop3OptionalCommandNotSupportedException(e.Message, e);
			}
		}
	}
}

// Stand-in for MailBee.Mime.MailMessage: a mail message held as a MimeKit MimeMessage.
using System;
using System.Collections.Generic;
using MimeKit;

namespace MailBee.Mime
{
	public class MailMessage : IDisposable
	{
		private MimeMessage message;

		public MailMessage()
		{
			message = new MimeMessage();
		}

		internal MailMessage(MimeMessage message)
		{
			this.message = message;
		}

		/// <summary>
		/// Empty, not null, when the message has no subject.
		/// </summary>
		public string Subject
		{
			get { return message.Subject ?? string.Empty; }
		}

		/// <summary>
		/// The first sender address; an empty address when the message names none.
		/// </summary>
		public EmailAddress From
		{
			get
			{
				foreach (MailboxAddress mb in message.From.Mailboxes)
				{
					return new EmailAddress(mb.Address, mb.Name);
				}
				return new EmailAddress(string.Empty, string.Empty);
			}
		}

		/// <summary>
		/// The recipients, as a snapshot of the message.
		/// </summary>
		public EmailAddress[] To
		{
			get
			{
				List<EmailAddress> to = new List<EmailAddress>();
				foreach (MailboxAddress mb in message.To.Mailboxes)
				{
					to.Add(new EmailAddress(mb.Address, mb.Name));
				}
				return to.ToArray();
			}
		}

		/// <summary>
		/// The attached files, as a snapshot of the message.
		/// </summary>
		public Attachment[] Attachments
		{
			get
			{
				List<Attachment> attachments = new List<Attachment>();
				foreach (MimeEntity entity in message.Attachments)
				{
					MimePart part = entity as MimePart;
					if (part != null)
						attachments.Add(new Attachment(part));
				}
				return attachments.ToArray();
			}
		}

		/// <summary>
		/// Replaces this message with a copy of msg, attachments included.
		/// </summary>
		public void ConvertFromSystemNetMail(System.Net.Mail.MailMessage msg)
		{
			MimeMessage converted = MimeMessage.CreateFromMailMessage(msg);
			message.Dispose();
			message = converted;
		}

		/// <summary>
		/// Writes the whole message, in MIME form, to filename.
		/// </summary>
		public bool SaveMessage(string filename)
		{
			message.WriteTo(filename);
			return true;
		}

		/// <summary>
		/// Replaces this message with the one in filename, as written by SaveMessage.
		/// </summary>
		public bool LoadMessage(string filename)
		{
			MimeMessage loaded = MimeMessage.Load(filename);
			message.Dispose();
			message = loaded;
			return true;
		}

		public void Dispose()
		{
			message.Dispose();
		}
	}
}

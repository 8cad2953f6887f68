// Stand-in for MailBee.Mime.Attachment: an attached file of a mail message, read by MimeKit.
using System.IO;
using MimeKit;

namespace MailBee.Mime
{
	public class Attachment
	{
		private readonly MimePart part;

		internal Attachment(MimePart part)
		{
			this.part = part;
		}

		/// <summary>
		/// The file name the sender gave the attachment; null when it has none.
		/// </summary>
		public string Filename
		{
			get { return part.FileName; }
		}

		/// <summary>
		/// Writes the decoded content to filename. Returns false, writing nothing, when the file
		/// exists and overwrite is false.
		/// </summary>
		public bool Save(string filename, bool overwrite)
		{
			if (!overwrite && File.Exists(filename))
				return false;

			using (FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.Write))
			{
				part.Content.DecodeTo(fs);
			}
			return true;
		}
	}
}

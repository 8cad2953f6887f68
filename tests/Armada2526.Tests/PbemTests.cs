using System.IO;
using System.Net.Mail;
using Armada2526.PBEM;
using Xunit;

namespace Armada2526.Tests
{
	public class PbemTests
	{
		[Fact]
		public void ATurnFileAsMonoMailsItKeepsTheNameCheckInboxLooksFor()
		{
			string folder = Path.Combine(Path.GetTempPath(), "armada-pbem-test");
			if (Directory.Exists(folder))
				Directory.Delete(folder, true);
			Directory.CreateDirectory(folder);

			// the send writes the message to a folder instead of a server, in the same form
			var client = new SmtpClient("smtp.gmail.com", 587);
			client.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
			client.PickupDirectoryLocation = folder;
			using (var turn = new MemoryStream(new byte[] { 1, 2, 3 }))
			using (var mail = new System.Net.Mail.MailMessage("host@gmail.com", "second@gmail.com", "A2526 XXXXGS Mailed Turn 1", "Game Attached"))
			{
				mail.Attachments.Add(EmailHelper.CreateFileAttachment(turn, "Mailed.2526sav"));
				client.Send(mail);
			}

			// read back as CheckInbox reads a downloaded message
			var received = new MailBee.Mime.MailMessage();
			received.LoadMessage(Directory.GetFiles(folder)[0]);
			MailBee.Mime.Attachment file = Assert.Single(received.Attachments);
			Assert.EndsWith("2526sav", file.Filename);
			Directory.Delete(folder, true);
		}
	}
}

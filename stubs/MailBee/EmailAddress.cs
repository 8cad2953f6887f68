// Stand-in for MailBee.Mime.EmailAddress: one address of a mail message.
namespace MailBee.Mime
{
	public class EmailAddress
	{
		public EmailAddress(string email, string displayName)
		{
			Email = email;
			DisplayName = displayName;
		}

		public string Email { get; private set; }

		public string DisplayName { get; private set; }
	}
}

// Stand-in for MailBee's SMTP namespace (MailBee.SmtpMail). The game sends its mail with
// System.Net.Mail and only imports this namespace, so nothing of Smtp is called.
namespace MailBee.SmtpMail
{
	public class Smtp
	{
	}
}

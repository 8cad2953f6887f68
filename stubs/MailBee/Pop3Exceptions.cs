// Stand-in for the MailBee.Pop3Mail exceptions that the game catches, thrown by Pop3 in place of
// MailKit's errors.
using System;

namespace MailBee.Pop3Mail
{
	/// <summary>
	/// The server answered a command with an error (-ERR).
	/// </summary>
	public class MailBeePop3NegativeResponseException : Exception
	{
		public MailBeePop3NegativeResponseException(string message, Exception inner)
			: base(message, inner)
		{
		}
	}

	/// <summary>
	/// The server refused the login.
	/// </summary>
	public class MailBeePop3LoginNegativeResponseException : MailBeePop3NegativeResponseException
	{
		public MailBeePop3LoginNegativeResponseException(string message, Exception inner)
			: base(message, inner)
		{
		}
	}

	/// <summary>
	/// The server refused the account name or password.
	/// </summary>
	public class MailBeePop3LoginBadCredentialsException : MailBeePop3LoginNegativeResponseException
	{
		public MailBeePop3LoginBadCredentialsException(string message, Exception inner)
			: base(message, inner)
		{
		}
	}

	/// <summary>
	/// The server offers no login method that the client can use.
	/// </summary>
	public class MailBeePop3LoginBadMethodException : Exception
	{
		public MailBeePop3LoginBadMethodException(string message, Exception inner)
			: base(message, inner)
		{
		}
	}

	/// <summary>
	/// The server lacks an optional POP3 command that was needed (such as TOP for headers).
	/// </summary>
	public class MailBeePop3OptionalCommandNotSupportedException : Exception
	{
		public MailBeePop3OptionalCommandNotSupportedException(string message, Exception inner)
			: base(message, inner)
		{
		}
	}
}

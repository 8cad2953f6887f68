using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Armada2526.CoreGame;
using Armada2526.DebugAndTest;
using Xunit;

namespace Armada2526.Tests
{
	public class CommandConsoleTests
	{
		/// <summary>
		/// Types a line into the console's text box, as ArmadaForm's console takes it, and presses Enter.
		/// </summary>
		static string Enter(CommandConsole console, string line)
		{
			TextBox box = (TextBox)console.Controls.Find("textBox1", true)[0];
			box.AppendText(line);
			box.SelectionStart = box.TextLength;
			int before = box.TextLength;
			typeof(Control).GetMethod("OnKeyPress", BindingFlags.NonPublic | BindingFlags.Instance)
				.Invoke(box, new object[] { new KeyPressEventArgs('\r') });
			return box.Text.Substring(before);
		}

		[Fact]
		public void AddMoneyPaysThePlayerNamedAndAnUnknownCommandIsAnswered()
		{
			TestCampaign.Start();
			string recent = Path.Combine(Armada.ConfigDataPath, "RecentCommands.txt");
			string saved = File.Exists(recent) ? File.ReadAllText(recent) : null;
			try
			{
				CommandConsole console = new CommandConsole();
				Player ai = Game.players[1];
				int money = ai.Money;

				Assert.Equal("\r\nMoney Added\r\n", Enter(console, "AddMoney " + ai.FullName + " 250"));
				Assert.Equal(money + 250, ai.Money);

				Assert.Equal("\r\nUnknown Command\n\r\n", Enter(console, "Frobnicate 5"));
				Assert.Equal(money + 250, ai.Money);
			}
			finally
			{
				if (saved == null)
					File.Delete(recent);
				else
					File.WriteAllText(recent, saved);
			}
		}
	}
}

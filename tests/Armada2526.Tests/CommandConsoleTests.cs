using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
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

		/// <summary>
		/// Runs the lines typed into a new console, keeping the user's list of recent commands as it was.
		/// </summary>
		static void WithConsole(System.Action<CommandConsole> typing)
		{
			string recent = Path.Combine(Armada.ConfigDataPath, "RecentCommands.txt");
			string saved = File.Exists(recent) ? File.ReadAllText(recent) : null;
			try
			{
				typing(new CommandConsole());
			}
			finally
			{
				if (saved == null)
					File.Delete(recent);
				else
					File.WriteAllText(recent, saved);
			}
		}

		[Fact]
		public void AddMoneyPaysThePlayerNamedAndAnUnknownCommandIsAnswered()
		{
			TestCampaign.Start();
			WithConsole(console =>
			{
				Player ai = Game.players[1];
				int money = ai.Money;

				Assert.Equal("\r\nMoney Added\r\n", Enter(console, "AddMoney " + ai.FullName + " 250"));
				Assert.Equal(money + 250, ai.Money);

				Assert.Equal("\r\nUnknown Command\n\r\n", Enter(console, "Frobnicate 5"));
				Assert.Equal(money + 250, ai.Money);
			});
		}

		[Fact]
		public void KillEndsAComputerPlayerWhoseUnloadOrderAtItsColonyIsStillQueued()
		{
			TestCampaign.Start();
			Player ai = Game.players[1];
			Colony home = ai.Capital;
			Ship transport = new Ship(ShipType.Types.Find(t => t.Name == "Transport"), ai, home.Pos);
			Player turnPlayer = Game.TurnPlayer;
			Game.TurnPlayer = ai;
			Order.AddUnloadOrder(home.Pos, new List<int> { transport.GetOrderTag() });
			Game.TurnPlayer = turnPlayer;

			WithConsole(console => Enter(console, "Kill " + ai.FullName));
			// the orders as the end of the round runs them
			Order.ExecuteOrders(false);
			Order.ClearOrders();

			Assert.Empty(Colony.ColoniesOf(ai));
		}
	}
}

using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Armada2526.CampaignUI;
using Armada2526.CoreGame;
using Armada2526.FrontEnd;
using Armada2526.HelpAndAdvice;
using Armada2526.SharedUI;
using Xunit;

namespace Armada2526.Tests
{
	/// <summary>
	/// The campaign screen (MainGamePanel) built and driven as the game's screens do, for tests of whole turns.
	/// </summary>
	static class CampaignScreen
	{
		/// <summary>
		/// Runs a step of the game that may open the modal "your turn" dialog; while the dialog is up the list viewer of
		/// the campaign screen is painted if it is showing (as the screen under the dialog repaints), then the dialog is
		/// closed with its OK button. Returns what that paint threw, or null.
		/// </summary>
		public static Exception RunPaintingListUnderDialog(MethodInvoker step)
		{
			Exception thrown = null;
			Timer timer = new Timer();
			timer.Interval = 50;
			timer.Tick += delegate
			{
				Form dialog = Application.OpenForms.OfType<PlayerTurnStartDialog>().FirstOrDefault(f => f.Visible);
				if (dialog == null)
					return;
				ListViewer list = Game.MainGamePanel.listViewer;
				if (list.Visible && thrown == null)
				{
					try
					{
						Paint(list);
					}
					catch (Exception e)
					{
						thrown = e;
					}
				}
				dialog.DialogResult = DialogResult.OK;
			};
			timer.Start();
			try
			{
				step();
			}
			finally
			{
				timer.Dispose();
			}
			return thrown;
		}

		/// <summary>
		/// Paints the lines of a list viewer as the screen does.
		/// </summary>
		public static void Paint(ListViewer list)
		{
			DescriptorScrollPanel lines = list.Controls.OfType<DescriptorScrollPanel>().Single();
			using (Bitmap bm = new Bitmap(lines.Width, lines.Height))
				lines.DrawToBitmap(bm, new Rectangle(Point.Empty, lines.Size));
		}

		/// <summary>
		/// Runs the message loop (where the computer players' turns end) until done says so, for at most a minute.
		/// </summary>
		public static void PumpUntil(Func<bool> done)
		{
			DateTime giveUp = DateTime.Now.AddSeconds(60);
			while (!done() && DateTime.Now < giveUp)
				Application.DoEvents();
			Assert.True(done());
		}

		/// <summary>
		/// Makes the graphics device the campaign screen draws with again, the way Armada.Main makes it; TestGame's
		/// start released it when it quit.
		/// </summary>
		public static void EnsureDevice()
		{
			TestGame.EnsureStarted();
			if (Armada.GraphicsDevice == null)
			{
				typeof(Armada).GetProperty("GManager").SetValue(null,
					new SlimDX.GraphicsManager(new Form(), true, 1024, 768));
			}
		}

		/// <summary>
		/// Starts a single-player campaign from the shipped Skirmish scenario through the scenario screen, as New Game ->
		/// Skirmish -> OK -> OK does (the set-up screen, the loading screen, SelectScenarioControl's loader, the campaign
		/// screen, the first round), and waits for the human's first turn.
		/// </summary>
		public static void StartSkirmish()
		{
			EnsureDevice();
			FrontEndBackground back = new FrontEndBackground();
			SelectScenarioControl screen = new SelectScenarioControl(back, Game.GameType.SinglePlayer);
			back.AddCenteredControl(screen);
			Assert.Null(RunPaintingListUnderDialog(delegate
			{
				screen.LoadNamedScenario(Armada.GetLastModablePath("Scenarios\\Campaigns\\Skirmish.xml"));
				// Skirmish shows its set-up screen first; its OK starts the game with the players it lists
				SelectPlayersControl setup = Armada.Form.Controls.OfType<FrontEndBackground>()
					.SelectMany(b => b.Controls.OfType<SelectPlayersControl>()).Last();
				typeof(SelectPlayersControl).GetMethod("okButton_Click", BindingFlags.NonPublic | BindingFlags.Instance)
					.Invoke(setup, new object[] { null, EventArgs.Empty });
				PumpUntil(() => Game.UIPlayer != null);
			}));
		}

		/// <summary>
		/// Ends the UI player's turn as the End Turn button does and waits for that player's turn in the next round.
		/// </summary>
		public static void EndTurn()
		{
			Player player = Game.UIPlayer;
			int next = Game.CurrentTurn + 1;
			Assert.Null(RunPaintingListUnderDialog(delegate
			{
				Game.EndPlayerTurn();
				PumpUntil(() => Game.CurrentTurn == next && Game.TurnPlayer == player);
			}));
		}

		/// <summary>
		/// Builds the campaign screen as the load screen does. It is kept off the game's window, which closed when
		/// TestGame's start quit, so what its parts show is their own visibility.
		/// </summary>
		public static MainGamePanel NewCampaignScreen()
		{
			EnsureDevice();
			MainGamePanel mgp = new MainGamePanel();
			Game.MainGamePanel = mgp;
			return mgp;
		}

		/// <summary>
		/// Ends the campaign as quitting to the main menu does, and lets go of its players as loading a game does.
		/// </summary>
		public static void EndCampaign()
		{
			if (Game.IsCampaign && Game.BattleResolver != null)
			{
				Game.EndGame();
			}
			Game.UIPlayer = null;
			Game.TurnPlayer = null;
			if (Game.MainGamePanel != null)
			{
				Game.MainGamePanel.Dispose();
				Game.MainGamePanel = null;
			}
			// the advisor's windows went with the screen
			Advisor.Control = null;
			Advisor.SpeechWindow = null;
			Game.IsCampaign = false;
		}
	}
}

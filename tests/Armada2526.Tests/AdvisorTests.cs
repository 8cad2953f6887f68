using System;
using System.Reflection;
using Armada2526.CoreGame;
using Armada2526.HelpAndAdvice;
using Xunit;

namespace Armada2526.Tests
{
	/// <summary>
	/// The advisor with the shipped advice (XML/Advice.xml), its speech window and control put in place the way a
	/// campaign screen does when it opens, and triggers fired the way the game fires them.
	/// </summary>
	public class AdvisorTests : IDisposable
	{
		public AdvisorTests()
		{
			TestGame.EnsureStarted();
			PutInPlace();
		}

		public void Dispose()
		{
			TakeAway();
		}

		// the speech window and advisor bar in place, as a campaign screen puts them when it opens, with nothing shown yet
		internal static void PutInPlace()
		{
			Advisor.ResetAdvice();
			Advisor.AdviceHistory.Clear();
			Advisor.Control = new AdvisorControl();
			Advisor.SpeechWindow = new AdviceWindow(false);
			Advisor.SpeechWindow.Hide();
		}

		internal static void TakeAway()
		{
			Advisor.PlayerTurnOver();
			Advisor.SpeechWindow = null;
			Advisor.Control = null;
			Advisor.ResetAdvice();
			Advisor.AdviceHistory.Clear();
			Advisor.LastItem = null;
		}

		[Fact]
		public void StartOfScenarioRaisesTheWelcomeAdviceOnce()
		{
			Assert.False(Game.IsTutorial);
			Assert.Same(Game.UIPlayer, Game.TurnPlayer);

			Advisor.StartScenarioTrigger();

			Assert.True(Advisor.SpeechWindow.Visible);
			Assert.Equal("C_Welcome", Advisor.SpeechWindow.CurrentItem.ID);
			Assert.Equal(new[] { "C_Welcome" }, Advisor.AdviceHistory.ConvertAll(x => x.Item.ID));

			// Shown as many times as its Usage allows (once by default): after the player closes it, the same trigger
			// raises nothing.
			Advisor.SpeechWindow.Hide();
			Advisor.StartScenarioTrigger();

			Assert.False(Advisor.SpeechWindow.Visible);
			Assert.Single(Advisor.AdviceHistory);
		}

		[Fact]
		public void TutorialOnlyAdviceIsNotRaisedOutsideATutorial()
		{
			Assert.True(Advisor.AdviceItems["C_TX_Mes3"].TutorialOnly);

			Advisor.ShowAdviceItem("C_TX_Mes3");

			Assert.False(Advisor.SpeechWindow.Visible);
			Assert.Empty(Advisor.AdviceHistory);

			Advisor.ShowAdviceItem("C_Welcome");

			Assert.Equal("C_Welcome", Advisor.SpeechWindow.CurrentItem.ID);
			Assert.Same(Advisor.AdviceItems["C_Welcome"], Advisor.LastItem);
		}

		[Fact]
		public void AClickOnTheAdvicePanelClosesIt()
		{
			Advisor.ShowAdviceItem("C_Welcome");
			Assert.True(Advisor.SpeechWindow.Visible);

			MethodInfo onClick = typeof(AdviceWindow).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance);
			onClick.Invoke(Advisor.SpeechWindow, new object[] { EventArgs.Empty });

			Assert.False(Advisor.SpeechWindow.Visible);
		}
	}
}

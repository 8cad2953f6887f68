using System;
using System.Linq;
using System.Windows.Forms;
using Armada2526.CampaignUI;
using Armada2526.CampaignUI.Reports;
using Armada2526.CoreGame;
using Armada2526.SharedUI;
using Xunit;

namespace Armada2526.Tests
{
	/// <summary>
	/// The finance report opened on the human's first turn of a Skirmish campaign, as the F key opens it, against what
	/// the end of that round pays in and out.
	/// </summary>
	public class FinanceReportTests : IDisposable
	{
		public void Dispose()
		{
			CampaignScreen.EndCampaign();
		}

		[Fact]
		public void TheFinanceReportsIncomeAndExpensesAreWhatTheRoundPays()
		{
			CampaignScreen.StartSkirmish();
			Player human = Game.UIPlayer;
			int money = human.Money;

			// the report's two headings, read while the dialog is up, then the dialog is closed
			float income = float.NaN, expenses = float.NaN;
			using (Timer timer = new Timer())
			{
				timer.Interval = 50;
				timer.Tick += delegate
				{
					ReportDialog dialog = Application.OpenForms.OfType<ReportDialog>().FirstOrDefault(f => f.Visible);
					if (dialog == null)
						return;
					FinanceSummaryReport report = dialog.Controls.OfType<FinanceSummaryReport>().Single();
					DetailsHeading[] headings = report.Controls.OfType<DescriptorScrollPanel>().Single().ItemList.Cast<DetailsHeading>().ToArray();
					income = headings[0].Amount;
					expenses = headings[1].Amount;
					dialog.DialogResult = DialogResult.OK;
				};
				timer.Start();
				Game.MainGamePanel.OpenReports(true);
			}

			CampaignScreen.EndTurn();

			Assert.Equal(human.IncomeLastTurn.Total, income);
			Assert.Equal(human.ExpensesLastTurn.Total, expenses);
			Assert.Equal(money + income - expenses, human.Money);
		}
	}
}

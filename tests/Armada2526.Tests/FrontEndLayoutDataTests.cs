using System.Drawing;
using Armada2526.SharedUI;
using Xunit;

namespace Armada2526.Tests
{
	/// <summary>
	/// The panel layouts the game loads from data/XML/UI at start, read the way the panels read them.
	/// </summary>
	public class FrontEndLayoutDataTests
	{
		static PanelDescriptor Get(string name)
		{
			TestGame.EnsureStarted();
			return PanelDescriptor.GetDescriptor(name);
		}

		/// <summary>
		/// ChooseForces draws the points left at PointsPos and, after a purchase, repaints only MoneyArea.
		/// </summary>
		[Fact]
		public void PointsLeftAreDrawnInsideTheAreaRepaintedAfterAPurchase()
		{
			PanelDescriptor pd = Get("ChooseForces");
			Rectangle money = pd.GetArea("MoneyArea");
			Point points = pd.GetPoint("PointsPos");
			int textHeight = pd.GetTextStyle("PointsStyle").font.Height;

			Assert.True(money.Contains(points) && money.Bottom >= points.Y + textHeight, money + " " + points);
		}

		/// <summary>
		/// ReportDialog places each tab page at TabPanelPosition inside itself; the campaign loads their layouts.
		/// </summary>
		[Fact]
		public void ReportPagesFitInsideTheReportDialog()
		{
			TestGame.EnsureStarted();
			Assert.True(DataManager.OnLoadCampaign());
			PanelDescriptor dialog = Get("ReportDialog");
			Rectangle inside = new Rectangle(Point.Empty, dialog.Size);
			foreach (string page in new[] { "PlayerReportTab", "ChartsTab", "FinanceReportTab", "HistoryReportTab" })
			{
				Rectangle placed = new Rectangle(dialog.GetPoint("TabPanelPosition"), Get(page).Size);
				Assert.True(inside.Contains(placed), page + " " + placed);
			}
		}

		/// <summary>
		/// The battle group list shows one GroupListItem per group, each as high as the item descriptor.
		/// </summary>
		[Fact]
		public void GroupListLinesAreAsHighAsTheirText()
		{
			PanelDescriptor item = Get("GroupListItem");
			int textHeight = item.GetTextStyle("UnitNumberStyle").font.Height;

			Assert.InRange(item.Size.Height, textHeight, 2 * textHeight);
			Assert.True(item.Size.Width <= Get("GroupList\\ScrollPanel").Size.Width);
		}
	}
}

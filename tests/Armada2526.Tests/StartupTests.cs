using Xunit;

namespace Armada2526.Tests
{
	public class StartupTests
	{
		[Fact]
		public void GameStartsOnTheShippedDataAndReachesTheMainMenu()
		{
			TestGame.EnsureStarted();

			Assert.True(TestGame.ReachedMainMenu);
		}
	}
}

/*
 * Shows the victory dialog modally, with a WinForms timer on the dialog's message loop polling
 * every 50 ms for the VideoFinished flag or a 20 second limit, then checks which file played and
 * that frames were decoded.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Armada2526.CampaignUI;
using Armada2526.CoreGame;
using Video;
using Xunit;

namespace Armada2526.Tests
{
	public class VideoTests
	{
		[Fact]
		public void TheVictoryDialogPlaysItsVideoToTheEnd()
		{
			TestCampaign.Start();
			// as Game.TestIfGameOver shows it to a human who has won on points
			PlayerWonDialog dlg = new PlayerWonDialog(Game.players[0], false);
			VideoPanel panel = dlg.Controls.OfType<VideoPanel>().Single();
			bool finished = false;
			panel.VideoFinished += delegate { finished = true; };
			DateTime giveUp = DateTime.Now.AddSeconds(20);
			Timer timer = new Timer { Interval = 50 };
			timer.Tick += delegate
			{
				if (finished || DateTime.Now > giveUp)
					dlg.DialogResult = DialogResult.Cancel;
			};
			timer.Start();
			dlg.ShowDialog();
			timer.Stop();
			dlg.Close();

			Assert.True(finished);
			Assert.EndsWith("PlayerWins.ogg", panel.CurrentFile);
			int decoded = (int)typeof(VideoPanel).GetField("framesDecoded", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(panel);
			Assert.True(decoded > 0);
		}
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Reflection;
using Armada2526.Campaign;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.FrontEnd;
using Armada2526.PBEM;
using Armada2526.SharedUI;
using Xunit;

namespace Armada2526.Tests
{
	public class PbemTests
	{
		[Fact]
		public void ATurnFileAsMonoMailsItKeepsTheNameCheckInboxLooksFor()
		{
			string folder = Path.Combine(Path.GetTempPath(), "armada-pbem-test");
			if (Directory.Exists(folder))
				Directory.Delete(folder, true);
			Directory.CreateDirectory(folder);

			// the send writes the message to a folder instead of a server, in the same form
			var client = new SmtpClient("smtp.gmail.com", 587);
			client.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
			client.PickupDirectoryLocation = folder;
			using (var turn = new MemoryStream(new byte[] { 1, 2, 3 }))
			using (var mail = new System.Net.Mail.MailMessage("host@gmail.com", "second@gmail.com", "A2526 XXXXGS Mailed Turn 1", "Game Attached"))
			{
				mail.Attachments.Add(EmailHelper.CreateFileAttachment(turn, "Mailed.2526sav"));
				client.Send(mail);
			}

			// read back as CheckInbox reads a downloaded message
			var received = new MailBee.Mime.MailMessage();
			received.LoadMessage(Directory.GetFiles(folder)[0]);
			MailBee.Mime.Attachment file = Assert.Single(received.Attachments);
			Assert.EndsWith("2526sav", file.Filename);
			Directory.Delete(folder, true);
		}

		/// <summary>
		/// The game is mailed to a list that holds a computer player, which has no contact: the other player's
		/// notification address still gets the notice.
		/// </summary>
		[Fact]
		public void TheNoticeOfAGameMailedToAListWithAComputerPlayerGoesToTheOthersNotifyAddress()
		{
			TestCampaign.Start();
			Player ai = Game.players[1];
			Player human = Game.players[0];
			RemotePlayer contact = human.ContactInfo;
			human.ContactInfo = new RemotePlayer("Guest", "guest@example.com", "guest.notify@example.com");
			try
			{
				MailMessage game = new MailMessage("host@example.com", "guest@example.com");
				MailMessage notice = (MailMessage)typeof(EmailHelper).GetMethod("CreateNotification", BindingFlags.NonPublic | BindingFlags.Static)
					.Invoke(null, new object[] { game, new List<Player> { ai, human } });
				Assert.Equal("guest.notify@example.com", notice.To.Single().Address);
			}
			finally
			{
				human.ContactInfo = contact;
			}
		}

		/// <summary>
		/// The mail password entered under Multiplayer -> Settings is saved encrypted, and read back as it was typed.
		/// </summary>
		[Fact]
		public void TheMailPasswordIsSavedEncryptedAndReadBack()
		{
			TestGame.EnsureStarted();
			MultiplayerSettings.ProfileNumber = 9;
			MultiplayerSettings.Settings.GMailPW = "secret1";
			MultiplayerSettings.SaveSettings();
			string file = Path.Combine(Armada.ConfigDataPath, "MultiPlayerData9.dat");
			string saved = System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(file));
			MultiplayerSettings.ProfileNumber = 9; // reads the file again
			Assert.Equal("secret1", MultiplayerSettings.Settings.GMailPW);
			File.Delete(file);
			MultiplayerSettings.ProfileNumber = 0;
			Assert.DoesNotContain("secret1", saved);
		}

		/// <summary>
		/// A play-by-email game whose second faction starts frozen: the host takes the first faction with its arrow
		/// and adds one opponent left on random. OK's random draw gives the opponent the only faction left.
		/// </summary>
		[Fact]
		public void AnOpponentLeftOnRandomGetsTheFrozenFactionWhenNoOtherIsLeft()
		{
			TestGame.EnsureStarted();
			List<NewGame.NewPlayer> players = new List<NewGame.NewPlayer> {
				new NewGame.NewPlayer() { faction = Faction.Factions[0] },
				new NewGame.NewPlayer() { faction = Faction.Factions[1], aiStartFrozen = true } };
			SelectPBEMPlayers screen = new SelectPBEMPlayers(new FrontEndBackground(), players, null);
			const BindingFlags hidden = BindingFlags.NonPublic | BindingFlags.Instance;
			typeof(SelectPBEMPlayers).GetMethod("hostNextFaction_Click", hidden).Invoke(screen, new object[] { null, EventArgs.Empty });
			typeof(SelectPBEMPlayers).GetMethod("addPlayerButton_Click", hidden).Invoke(screen, new object[] { null, EventArgs.Empty });

			typeof(SelectPBEMPlayers).GetMethod("SetRandomFactions", hidden).Invoke(screen, null);

			DescriptorScrollPanel lines = (DescriptorScrollPanel)typeof(SelectPBEMPlayers).GetField("playerPanel", hidden).GetValue(screen);
			object line = Assert.Single(lines.ItemList);
			Assert.Equal(1, line.GetType().GetField("FactionIndex").GetValue(line));
		}
	}
}

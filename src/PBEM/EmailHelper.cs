/*
 * Emails game saves and player order files, either at once through a background worker or by
 * queuing them as message files in an outbox folder that SendOutbox sends later, and fetches
 * incoming ones over POP3 into the inbox and in-progress folders. BeginSendGame and
 * BeginSendOrders start sendWorker, whose DoWork runs SendGame or SendPlayerOrders on a worker
 * thread. These block on sendGate inside SendMailAsync until the SMTP completion handler fires.
 * RunWorkerCompleted then maps the outcome to an ErrorCode for ImmediateSendCompleted listeners.
 * Message subjects begin with "A2526 XXXX", the marker CheckInbox filters on.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using ISPMail = System.Net.Mail.MailMessage;
using MBMail = MailBee.Mime.MailMessage;
using POPMail = MailBee.Mime.MailMessage;
using MBAddress = MailBee.Mime.EmailAddress;
using ISPAttachment = System.Net.Mail.Attachment;
using MBAttachment = MailBee.Mime.Attachment;
using MailBee.Pop3Mail;
using Armada2526.CoreGame;
using Cydato;
namespace Armada2526.PBEM
{
	/// <summary>
	/// Helper class emailing game and order files
	/// </summary>
	internal class EmailHelper
	{
		/// <summary>
		/// Selects which job sendWorker_DoWork runs; it travels as the first half of the worker
		/// argument.
		/// </summary>
		private enum WorkOrder
		{
			SendGame,
			SendOrders,
			SendConflictChoices
		}

		/// <summary>
		/// Outcome passed to ImmediateSendCompleted handlers, set by sendWorker_RunWorkerCompleted,
		/// or Busy when a Begin method finds the worker already running.
		/// </summary>
		public enum ErrorCode
		{
			Ok,
			AuthenticationFailed,
			CouldNotSend,
			Busy,
			Cancelled,
			TimedOut,
			UnknownError
		}

		/// <summary>
		/// SendOutbox and GetNumMessagesInOutbox pick up outbox files by this extension.
		/// </summary>
		public const string outboxExtension = "msg";
		/// <summary>
		/// A single worker, so at most one immediate send job runs at a time.
		/// </summary>
		private static readonly System.ComponentModel.BackgroundWorker sendWorker;
		/// <summary>
		/// Synchronized accessors on a static event lock on the type, so handlers can be added or
		/// removed from any thread.
		/// </summary>
		public static event MailEventHandler ImmediateSendCompleted
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add { aws += value; }
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove { aws -= value; }
		}
		private static MailEventHandler aws;

		/// <summary>
		/// IsMatch searches anywhere in the string, so an address-shaped part surrounded by other
		/// text also matches.
		/// </summary>
		private static readonly Regex emailregex;

		private static readonly Regex gmailregex;

		/// <summary>
		/// Game-name parts of subjects from the last CheckInbox run that saved at least one
		/// attachment.
		/// </summary>
		public static List<string> LatestMails;

		public static bool VerifyEmailAddress (string s)
		{
			return EmailHelper.emailregex.IsMatch (s);
		}

		public static bool VerifyGmailAddress (string s)
		{
			return EmailHelper.gmailregex.IsMatch (s);
		}

		static EmailHelper ()
		{
			EmailHelper.emailregex = new Regex (
				@"\w+([-+.]\w+)*@\w+([-.]\w+)*\.\w+([-.]\w+)*",
				RegexOptions.IgnoreCase);
			EmailHelper.gmailregex = new Regex (
				@"\w+([-+.]\w+)*@gmail.com",
				RegexOptions.IgnoreCase);
			EmailHelper.LatestMails = new List<string> ();

			MailBee.Pop3Mail.Pop3.LicenseKey = "YOUR-MAILBEE-LICENSE-KEY";
			// Handlers are wired once here, so every job goes through the same DoWork and
			// completion path.
			EmailHelper.sendWorker = new System.ComponentModel.BackgroundWorker ();
			EmailHelper.sendWorker.DoWork += EmailHelper.sendWorker_DoWork;
			EmailHelper.sendWorker.RunWorkerCompleted += EmailHelper.sendWorker_RunWorkerCompleted;
			EmailHelper.sendWorker.ProgressChanged += EmailHelper.sendWorker_ProgressChanged;
			EmailHelper.sendWorker.WorkerReportsProgress = true;
		}

		private static readonly object inboxLock = new object ();
		private static readonly object outboxLock = new object ();
		private static SmtpClient currentSender = null;
		/// <summary>
		/// Auto-reset gate that SendMailAsync waits on and currentSender_SendCompleted sets,
		/// turning each asynchronous SMTP send into a blocking call on the worker thread.
		/// </summary>
		private static System.Threading.EventWaitHandle sendGate 
			= new System.Threading.EventWaitHandle (true, EventResetMode.AutoReset);
		/// <summary>
		/// Written by the completion handler; read by the senders to skip the notification and by
		/// RunWorkerCompleted to report Cancelled.
		/// </summary>
		private static bool sendCancelled = false;
		private static Exception sendError = null;
		
		/// <summary>
		/// A null toList sends to every player still in the game rather than a chosen few.
		/// </summary>
		public static void BeginSendGame (List<Player> toList)
		{
			try
			{
				var work = new Pair<WorkOrder, List<Player>> (WorkOrder.SendGame, toList);
				// BackgroundWorker throws when RunWorkerAsync is called while it is busy, which
				// lands in the catch below.
				EmailHelper.sendWorker.RunWorkerAsync (work);
			}
			catch
			{
				//arggh the worker is busy. BeginSend invoked while there's already a send in progress
				//the only thing that this should be happening is multiple clicks.
				if (aws != null) aws.Invoke (ErrorCode.Busy);
			}
			
		}
		public static void BeginSendOrders() 
		{
			try
			{
				var work = new Pair<WorkOrder, List<Player>> (WorkOrder.SendOrders, null);
				EmailHelper.sendWorker.RunWorkerAsync (work);
			}
			catch
			{
				if (aws != null) aws.Invoke (ErrorCode.Busy);
			}
		}
		/// <summary>
		/// Has an effect only while a message is in flight; SendAsyncCancel raises SendCompleted
		/// with Cancelled set, which releases sendGate and stops the notification send.
		/// </summary>
		public static void CancelSendGame()
		{
			if (EmailHelper.currentSender != null)
				EmailHelper.currentSender.SendAsyncCancel ();
		}
		/// <summary>
		/// Runs on the worker thread and blocks through both sends; an SMTP error thrown from
		/// SendMailAsync leaves this method and reaches RunWorkerCompleted as e.Error.
		/// </summary>
		private static void SendGame(List<Player> toList)
		{
			string fromAddress = MultiplayerSettings.Settings.GMail;
			ISPMail gameMessageNoAttachment = null;
			ISPMail notifyMessage = null;

			MemoryStream b = null;
			try
			{
				gameMessageNoAttachment = PrepSendGameMsgWithoutAttachment (toList);

				//give up other threads the opportunity to create their own memory hogs
				//and then take some memory back to minimize the risk of memory erros later.
				System.GC.Collect ();
				System.GC.WaitForPendingFinalizers (); // WaitForFullGCComplete throws NotImplementedException under Mono

				var gameSaveHelper = new Game.GameSaveHelper ();
				b = new MemoryStream ();
				BinaryFormatter bf = new BinaryFormatter ();
				bf.Serialize (b, gameSaveHelper);
				// Rewinds the stream so the attachment reads the save from its start rather than
				// from the end where serialization left it.
				b.Seek (0, SeekOrigin.Begin);
				gameMessageNoAttachment.Attachments.Add (CreateFileAttachment (b, Game.GameName + ".2526sav"));

				// The notification is built from the game message's recipients and goes out only
				// after the game message has completed without cancellation.
				SendMailAsync (gameMessageNoAttachment);
				notifyMessage = CreateNotification (gameMessageNoAttachment, toList);
				if (notifyMessage != null && !sendCancelled)
					SendMailAsync (notifyMessage);
			}
			finally
			{
				// Cleared so CancelSendGame does nothing once this job is over.
				EmailHelper.currentSender = null;
				if (gameMessageNoAttachment != null) gameMessageNoAttachment.Dispose ();
				if (b != null) b.Close ();
				if (notifyMessage != null) notifyMessage.Dispose ();
			}
		}
		/// <summary>
		/// Starts an SMTP send and waits for currentSender_SendCompleted; a stored error is
		/// rethrown so the caller's sequence stops at the first failure.
		/// </summary>
		private static void SendMailAsync(ISPMail mail)
		{
			EmailHelper.sendCancelled = false;
			// The gate is created signaled, so it must be reset here or WaitOne would return
			// before the send has finished.
			EmailHelper.sendGate.Reset ();
			EmailHelper.currentSender = CreateMailClient ();
			EmailHelper.currentSender.SendCompleted += currentSender_SendCompleted;
			EmailHelper.currentSender.SendAsync (mail, null);
			EmailHelper.sendGate.WaitOne ();
			if (EmailHelper.sendError != null)
				throw EmailHelper.sendError;
		}
		/// <summary>
		/// Raised by SmtpClient when the send ends, whether it succeeded, failed or was cancelled;
		/// recording the result before Set lets the waiting thread read it.
		/// </summary>
		private static void currentSender_SendCompleted (object sender, System.ComponentModel.AsyncCompletedEventArgs e)
		{
			EmailHelper.sendCancelled = e.Cancelled;
			EmailHelper.sendError = e.Error;
			EmailHelper.sendGate.Set ();
		}
		/// <summary>
		/// The game or order file in s as an attachment named fileName, the name CheckInbox looks for.
		/// </summary>
		internal static ISPAttachment CreateFileAttachment (Stream s, string fileName)
		{
			// The stream stays owned by the caller, which closes it after the message has been
			// sent or saved.
			ISPAttachment ae = new ISPAttachment (s, fileName, "application/octet-stream");
			var cd = ae.ContentDisposition;
			cd.CreationDate = DateTime.Now;
			cd.ModificationDate = DateTime.Now;
			cd.ReadDate = DateTime.Now;
			cd.FileName = fileName;
			return ae;
		}
		/// <summary>
		/// Subject example: game "Alpha" on turn 4 gives "A2526 XXXXGS Alpha Turn 4"; no attachment
		/// is added here so the caller can attach a save from memory or from a file.
		/// </summary>
		private static ISPMail PrepSendGameMsgWithoutAttachment(List<Player> toList) {
			string fromAddress = MultiplayerSettings.Settings.GMail;

			var gameMessageNoAttachment = new ISPMail ();
			gameMessageNoAttachment.Sender = new MailAddress(fromAddress, MultiplayerSettings.Settings.PlayerName);
			gameMessageNoAttachment.From = gameMessageNoAttachment.Sender;
			gameMessageNoAttachment.Subject = "A2526 XXXXGS "
				+ Game.GameName
				+ " Turn " + Game.CurrentTurn;
			gameMessageNoAttachment.Body = "Game Attached " + DateTime.Now.ToString ();

			if (toList == null) {
				foreach (Player p in Game.players) {
					// Players eliminated before last turn are skipped: on turn 5 one eliminated on
					// turn 3 gets nothing, one eliminated on turn 4 still gets the game.
					if (p.Eliminated && p.TurnEliminated < Game.CurrentTurn - 1)
						continue;
					if (p.ContactInfo == null) continue;
					string pea = p.ContactInfo.EmailAddress;
					// The sending player's own address is never added as a recipient.
					if (pea != fromAddress)
						gameMessageNoAttachment.To.Add (pea);
				}
			}
			else {//certain list;
				foreach (Player p in toList) {
					if (p.ContactInfo == null) continue;
					string pea = p.ContactInfo.EmailAddress;
					if (pea != fromAddress)
						gameMessageNoAttachment.To.Add (pea);
				}
			}

			return gameMessageNoAttachment;
		}
		/// <summary>
		/// Builds a short message to each recipient's separate notify address; returns null when no
		/// one has one, and the caller skips sending.
		/// </summary>
		private static ISPMail CreateNotification(ISPMail mail, List<Player> toList)
		{
			var notifyMessage = new ISPMail ();

			if (toList != null) {
				foreach (Player p in toList) {
					if (p.ContactInfo == null) continue;
					if (!String.IsNullOrEmpty (p.ContactInfo.NotifyAddrees)
					    && p.ContactInfo.NotifyAddrees != p.ContactInfo.EmailAddress) {
						notifyMessage.To.Add (new MailAddress (p.ContactInfo.NotifyAddrees));
					}
				}
			}
			else {
				// With no explicit list, each recipient address is matched back to its player to
				// find the notify address.
				foreach (var too in mail.To) {
					Player p = Game.players.Find (x => x.ContactInfo != null && x.ContactInfo.EmailAddress == too.Address);
					if (p != null && !String.IsNullOrEmpty (p.ContactInfo.NotifyAddrees)
					    && p.ContactInfo.NotifyAddrees != p.ContactInfo.EmailAddress) {
						notifyMessage.To.Add (new MailAddress (p.ContactInfo.NotifyAddrees));
					}
				}
			}

			notifyMessage.Sender = mail.Sender;
			notifyMessage.From = mail.From;
			// Subject comes from localized string 1892 with the game name filled in, and the body
			// repeats it.
			notifyMessage.Subject = String.Format (StringDB.LOC [1892], Game.GameName);
			notifyMessage.Body = notifyMessage.Subject;

			if (notifyMessage.To.Count == 0) {
				notifyMessage.Dispose ();
				return null;
			}
			return notifyMessage;
		}
		/// <summary>
		/// Picks the SMTP host from a substring of the configured address: one containing "yahoo"
		/// uses port 465, "hotmail" or "live" uses port 587, anything else uses the Gmail host on
		/// 587; the match is case-sensitive.
		/// </summary>
		private static SmtpClient CreateMailClient ()
		{
			string gmailaddr;
			string gmailpw;
			// Address and password are read together under the settings lock so they always belong
			// to the same configuration.
			lock (MultiplayerSettings.SettingsLock) {
				gmailaddr = MultiplayerSettings.Settings.GMail;
				gmailpw = MultiplayerSettings.Settings.GMailPW;
			}

			string hostname;
			int portnum;
			if (gmailaddr.Contains ("yahoo")) {
				hostname = "smtp.mail.yahoo.com";
				portnum = 465;
			}
			else if (gmailaddr.Contains ("hotmail") || gmailaddr.Contains ("live")) {
				hostname = "smtp.live.com";
				portnum = 587;
			}
			else {
				hostname = "smtp.gmail.com";
				portnum = 587;
			}			

			var client = new SmtpClient (hostname, portnum); // smtp.mail.yahoo.com port 465 ssl
			client.EnableSsl = true;
			client.Credentials = new NetworkCredential (gmailaddr, gmailpw);
			return client;
		}
		/// <summary>
		/// Downloads only headers first, then the full message for subjects carrying the game
		/// marker, saves .2526sav attachments to the inbox and .2526Orders attachments to the
		/// in-progress folder, and deletes those messages from the server; returns true when any
		/// attachment was saved.
		/// </summary>
		public static bool CheckInbox()
		{
			bool wefoundamail = false;
			var newMails = new List<string> ();

			lock (EmailHelper.inboxLock) {
				List<int> messageInts = new List<int>();
				string gmailaddr;
				string gmailpw;
				lock (MultiplayerSettings.SettingsLock) {
					gmailaddr = MultiplayerSettings.Settings.GMail;
					gmailpw = MultiplayerSettings.Settings.GMailPW;
				}

				MailBee.Pop3Mail.Pop3 pop3 = new MailBee.Pop3Mail.Pop3 ();
				try {
					if (gmailaddr.Contains ("yahoo"))
						pop3.Connect ("pop.mail.yahoo.com", 110);
					else if (gmailaddr.Contains ("hotmail") || gmailaddr.Contains ("live"))
						pop3.Connect ("pop3.live.com", 995);
					else
						pop3.Connect ("pop.gmail.com", 995);
					pop3.Login (gmailaddr, gmailpw);
					// An empty mailbox returns false at once; the finally block sees the
					// connection already closed.
					int messCount = pop3.InboxMessageCount;
					if (messCount < 1)
					{
						pop3.Disconnect ();
						return false;
					}

					MailBee.Mime.MailMessageCollection mmc = pop3.DownloadMessageHeaders ();
					// POP3 message numbers start at 1 while the header collection is zero-based,
					// hence x - 1 here and x for the download and delete calls.
					for (int x = 1; x <= mmc.Count; x++) {
						MailBee.Mime.MailMessage mailmessage = mmc [x - 1];
						if (mailmessage != null) {
							if (mailmessage.Subject.Contains ("A2526 XXXX")) //is this an armada game email?
							{
								bool success = false;
								MailBee.Mime.MailMessage mm = pop3.DownloadEntireMessage (x);
								if (mm != null) {
									foreach (MailBee.Mime.Attachment f in mm.Attachments) {
										//place attachments in Inbox
										if (f.Filename.EndsWith ("2526sav")) {
											string savePath = Path.Combine (Armada.InboxPath, Path.GetFileName (f.Filename));
											success = f.Save (savePath, true);
											if (success) {

												wefoundamail = true;
											}
										}
										else if (f.Filename.EndsWith ("2526Orders")) {
											string savePath = Path.Combine (Armada.InProgressPath, Path.GetFileName (f.Filename));
											success = f.Save (savePath, true);
											if (success) {
												wefoundamail = true;
											}

										}
									}
									// success holds the result of the latest matching Save in the
									// loop above; when true the message number is queued for
									// deletion and its game name recorded.
									if (success) {
										messageInts.Add (x);
										// Both subject prefixes are 13 characters, so "A2526
										// XXXXGS Alpha Turn 4" yields "Alpha Turn 4".
										string gname = mailmessage.Subject.Substring (13);
										newMails.Add (gname);
									}
								}
							}
						}
					}

					//erase downloaded messages
					foreach (int msgID in messageInts) {
						// Deletion runs only after every download, and only for messages whose
						// attachments were saved.
						pop3.DeleteMessage (msgID);
					}
				}
				finally {
					//close connection
					if (pop3.IsConnected)
						pop3.Disconnect ();
				}

				// LatestMails is replaced only when something was saved, so a run with no game
				// mail leaves the previous list in place.
				if (wefoundamail)
					EmailHelper.LatestMails = newMails;
			}

			return wefoundamail;
		}
		/// <summary>
		/// Exceptions thrown by the send methods are caught by BackgroundWorker and delivered to
		/// RunWorkerCompleted as e.Error.
		/// </summary>
		private static void sendWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
		{
			Pair<WorkOrder, List<Player>> work = (Pair<WorkOrder, List<Player>>)e.Argument;
			switch (work.first) {
			case WorkOrder.SendGame:
				EmailHelper.SendGame (work.second);
				break;
			case WorkOrder.SendOrders:
				EmailHelper.SendPlayerOrders ();
				break;
			default: 
				break;
			}
		}
		private static void sendWorker_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
		{
		}
		/// <summary>
		/// A recorded SMTP cancellation wins over any error; SMTP messages containing "5.5.1" map
		/// to AuthenticationFailed and those containing "timed out" to TimedOut; every other error
		/// becomes UnknownError.
		/// </summary>
		private static void sendWorker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
		{

			ErrorCode err = ErrorCode.Ok;

			if (EmailHelper.sendCancelled == true)
				err = ErrorCode.Cancelled;

			else if (e.Error is System.Net.Mail.SmtpFailedRecipientException) {
				err = ErrorCode.UnknownError;
			}
			else if (e.Error is System.Net.Mail.SmtpFailedRecipientsException) {
				err = ErrorCode.UnknownError;
			}
			else if (e.Error is System.Net.Mail.SmtpException) {
				if (e.Error.Message.Contains ("5.5.1")) {
					err = ErrorCode.AuthenticationFailed;
				}
				else if (e.Error.Message.Contains ("timed out")) {
					err = ErrorCode.TimedOut;
				}
				else 
					err = ErrorCode.UnknownError;
			}
			else if (e.Error != null) {
				err = ErrorCode.UnknownError;
			}
			else if (e.Cancelled) {
				err = ErrorCode.Cancelled;
			}
			if (aws != null) aws.Invoke (err);
		}

		/// <summary>
		/// before we leave our current turn we need to save our orders in case we want to revisit, then send them off.
		/// </summary>
		internal static bool SaveHostOrders() {
			//save game with orders to the standard hosted saved games
			string to = Path.Combine (Armada.InProgressPath, EmailHelper.GetOrderFileName (Game.CurrentTurn, Game.TurnPlayer.Index));
			FileStream os = File.OpenWrite (to);
			if (os == null)
				return false;
			try {
				EmailHelper.SavePlayerOrders (os);
				return true;
			}
			finally {
				os.Close ();
			}
		}
		/// <summary>
		/// Mails the current player's orders to the host; like SendGame it runs on the worker
		/// thread and blocks on each send.
		/// </summary>
		private static void SendPlayerOrders()
		{
			ISPMail messageNoAttachment = null;
			ISPMail notifyMessage = null;
			MemoryStream s = null;

			try {
				messageNoAttachment = CreateOrderMessageWithoutAttachment ();
				s = new MemoryStream ();
				// Orders are serialized into memory and rewound so the attachment reads them from
				// the start.
				EmailHelper.SavePlayerOrders (s);
				s.Seek (0, SeekOrigin.Begin);

				messageNoAttachment.Attachments.Add (CreateFileAttachment (s, GetOrderFileName (Game.CurrentTurn, Game.TurnPlayer.Index)));

				SendMailAsync (messageNoAttachment);
				notifyMessage = CreateNotification (messageNoAttachment, null);
				if (notifyMessage != null && !sendCancelled)
					SendMailAsync (notifyMessage);
			}
			finally {
				if (messageNoAttachment != null) messageNoAttachment.Dispose ();
				if (notifyMessage != null) notifyMessage.Dispose ();
				if (s != null) s.Close ();
			}
		}
		/// <summary>
		/// Subject example: game "Alpha", turn 4, player 2 gives "A2526 XXXXOR Alpha Turn 4P 2";
		/// the single recipient is Game.HostEmail.
		/// </summary>
		private static ISPMail CreateOrderMessageWithoutAttachment ()
		{
			string fromAddress = MultiplayerSettings.Settings.GMail;

			var messageNoAttachment = new ISPMail ();
			messageNoAttachment.Sender = new MailAddress (fromAddress, MultiplayerSettings.Settings.PlayerName);
			messageNoAttachment.From = messageNoAttachment.Sender;

			messageNoAttachment.Subject = "A2526 XXXXOR "
				+ Game.GameName
				+ " Turn " + Game.CurrentTurn
				+ "P " + Game.TurnPlayer.Index;

			messageNoAttachment.Body = "Game Attached " + DateTime.Now.ToString ();
			messageNoAttachment.To.Add (Game.HostEmail);

			return messageNoAttachment;
		}
		/// <summary>
		/// A "B" suffix marks files produced during the battle-order or battle-resolution phases:
		/// "Alpha", turn 3, player 2 in battle gives "Alpha T 3 Orders P2B.2526Orders".
		/// </summary>
		public static string GetOrderFileName (int turn, int playerIndex)
		{
			string b = "";
			if (Game.CurrentPhase == Game.GamePhase.PBEMGetBattleOrders || Game.CurrentPhase == Game.GamePhase.BattleResolution)
				b = "B";
			string fileName = Game.GameName + " T " + turn + " Orders P" + playerIndex + b + ".2526Orders";
			return fileName;
		}
		/// <summary>
		/// Serializes only the turn player's orders as a List&lt;Order&gt;, which LoadPlayerOrders
		/// expects to read back.
		/// </summary>
		private static void SavePlayerOrders(Stream s)
		{
			List<Order> orders = Order.GetPlayerOrders (Game.TurnPlayer);
			BinaryFormatter bf = new BinaryFormatter ();
			bf.Serialize (s, orders);
		}

		/// <summary>
		/// Each order is fixed up after deserialization and before it is added to the game's
		/// orders.
		/// </summary>
		public static void LoadPlayerOrders(string filePath)
		{
			using (System.IO.FileStream s = File.OpenRead (filePath)) {
				BinaryFormatter bf = new BinaryFormatter ();
				bf.Binder = GameDataBinder.Instance;
				List<Order> orders = (List<Order>)bf.Deserialize (s);
				foreach (var o in orders) {
					o.FixupAfterDeserialization ();
				}
				Order.AddOrders (orders);
			}
		}
		/// <summary>
		/// Reads the game's .2526gip details file, for example "Alpha.2526sav" becomes
		/// "Alpha.2526gip" in the in-progress folder, and deletes every expected file it lists;
		/// returns quietly when that file is absent.
		/// </summary>
		public static void DeleteOrderFiles(string gameName)
		{
			string loadFile = System.IO.Path.GetFileNameWithoutExtension (gameName);
			loadFile += ".2526gip";
			loadFile = System.IO.Path.Combine (Armada.InProgressPath, loadFile);

			if (!File.Exists (loadFile)) return;//nothing to delete.

			using (System.IO.FileStream s = File.OpenRead (loadFile)) {
				BinaryFormatter bf = new BinaryFormatter ();
				PBEMGameDetails details = (PBEMGameDetails)bf.Deserialize (s);
				foreach (string f in details.ExpectedFiles) {
					string realpath = System.IO.Path.Combine (Armada.InProgressPath, f);
					File.Delete (realpath);
				}
			}
		}

		/// <summary>
		/// Queues a game for later sending: the save goes to the outbox as a file, and the message
		/// plus any notification are stored as .msg files for SendOutbox.
		/// </summary>
		public static void SendGameToOutbox(List<Player> toList)
		{
			string localPath = null;
			ISPMail gameMessageNoAttachment = null;
			ISPMail notifyMessage = null;
			MBMail outboxMail = null;
			MBMail notifyMail = null;

			FileStream b = null;
			lock (outboxLock) {
				try {
					gameMessageNoAttachment = PrepSendGameMsgWithoutAttachment (toList);

					//give up other threads the opportunity to create their own memory hogs
					//and then take some memory back to minimize the risk of memory erros later.
					System.GC.Collect ();
					System.GC.WaitForPendingFinalizers (); // WaitForFullGCComplete throws NotImplementedException under Mono

					var gameSaveHelper = new Game.GameSaveHelper ();
					localPath = Path.Combine (Armada.OutboxPath, Game.GameName) + ".2526sav";
					b = File.OpenWrite (localPath);
					BinaryFormatter bf = new BinaryFormatter ();
					bf.Serialize (b, gameSaveHelper);
					// The save is closed before it is attached so the file is complete, and b is
					// nulled so the finally block does not close it again.
					b.Close ();
					b = null;

					ISPAttachment ae = new ISPAttachment (localPath);
					var cd = ae.ContentDisposition;
					cd.CreationDate = DateTime.Now;
					cd.ModificationDate = DateTime.Now;
					cd.ReadDate = DateTime.Now;
					cd.FileName = Game.GameName + ".2526sav";
					gameMessageNoAttachment.Attachments.Add (ae);
					// The outbox message file is named after its subject, so a second queue for
					// the same game and turn uses the same name.
					string targetFile = Path.Combine (Armada.OutboxPath, gameMessageNoAttachment.Subject) + ".msg";
					outboxMail = new MBMail ();
					outboxMail.ConvertFromSystemNetMail (gameMessageNoAttachment);
					outboxMail.SaveMessage (targetFile);

					notifyMessage = CreateNotification (gameMessageNoAttachment, toList);
					if (notifyMessage != null) {
						notifyMail = new MBMail ();
						notifyMail.ConvertFromSystemNetMail (notifyMessage);
						// Notifications are stored per game as "<game> Notify.msg" and carry no
						// attachment.
						string notifyPath = Path.Combine (Armada.OutboxPath, Game.GameName + " Notify") + ".msg";
						notifyMail.SaveMessage (notifyPath);
					}
				}
				finally {
					if (gameMessageNoAttachment != null) gameMessageNoAttachment.Dispose ();
					if (outboxMail != null) outboxMail.Dispose ();
					if (notifyMessage != null) notifyMessage.Dispose ();
					if (notifyMail != null) notifyMail.Dispose ();
					if (b != null) b.Close ();
				}
			}
		}

		/// <summary>
		/// Outbox counterpart of SendPlayerOrders: the order file is written to the outbox and the
		/// host message saved beside it.
		/// </summary>
		public static void SendOrdersToOutbox()
		{
			ISPMail messageNoAttachment = null;
			ISPMail notifyMessage = null;
			MBMail outboxMail = null;
			MBMail notifyMail = null;

			FileStream s = null;
			try {
				messageNoAttachment = CreateOrderMessageWithoutAttachment ();
				string localPath = Path.Combine (Armada.OutboxPath, GetOrderFileName (Game.CurrentTurn, Game.TurnPlayer.Index));
				s = File.OpenWrite (localPath);
				SavePlayerOrders (s);
				s.Close ();

				ISPAttachment ae = new ISPAttachment (localPath);
				var cd = ae.ContentDisposition;
				cd.CreationDate = DateTime.Now;
				cd.ModificationDate = DateTime.Now;
				cd.ReadDate = DateTime.Now;
				cd.FileName = GetOrderFileName (Game.CurrentTurn, Game.TurnPlayer.Index);

				messageNoAttachment.Attachments.Add (ae);

				string targetFile = Path.Combine (Armada.OutboxPath, messageNoAttachment.Subject) + ".msg";
				outboxMail = new MBMail ();
				outboxMail.ConvertFromSystemNetMail (messageNoAttachment);
				outboxMail.SaveMessage (targetFile);

				notifyMessage = CreateNotification (messageNoAttachment, null);
				if (notifyMessage != null) {
					notifyMail = new MBMail ();
					notifyMail.ConvertFromSystemNetMail (notifyMessage);
					string notifyPath = Path.Combine (Armada.OutboxPath, Game.GameName + " Notify") + ".msg";
					notifyMail.SaveMessage (notifyPath);
				}
			}
			finally {
				if (messageNoAttachment != null) messageNoAttachment.Dispose ();
				if (outboxMail != null) outboxMail.Dispose ();
				if (notifyMessage != null) notifyMessage.Dispose ();
				if (notifyMail != null) notifyMail.Dispose ();
				if (s != null) s.Close ();
			}
		}
		/// <summary>
		/// Sends every queued .msg file synchronously, rebuilding each as a System.Net.Mail message
		/// and reattaching files found in the outbox by attachment name; after each send its
		/// attachment files and the .msg are deleted.
		/// </summary>
		public static bool SendOutbox()
		{
			bool everythingWentOk = false;
			lock (outboxLock) {
				MBMail mm = null;
				ISPMail mailBees = null;
				try {
					var us = Directory.GetFiles (Armada.OutboxPath, "*." + outboxExtension);
					foreach (string f in us) {
						mm = new MBMail ();
						mm.LoadMessage (f);
						mailBees = new ISPMail ();
						mailBees.Subject = mm.Subject;
						// The stored body is not carried over; only subject, sender, recipients
						// and attachments are.
						mailBees.Body = string.Empty;
						mailBees.From = new MailAddress (mm.From.Email, mm.From.DisplayName);
						mailBees.Sender = mailBees.From;
						foreach (MBAddress a in mm.To) {
							mailBees.To.Add (new MailAddress (a.Email, a.DisplayName));
						}
						foreach (MBAttachment a in mm.Attachments) {
							string full = Path.Combine (Armada.OutboxPath, a.Filename);
							if (File.Exists (full)) {
								ISPAttachment ae = new ISPAttachment (full);
								var cd = ae.ContentDisposition;
								cd.CreationDate = DateTime.Now;
								cd.ModificationDate = DateTime.Now;
								cd.ReadDate = DateTime.Now;
								mailBees.Attachments.Add (ae);
							}
						}
						var smtp = CreateMailClient ();
						// Synchronous send; an exception here ends the whole loop, leaving this
						// and later messages in the outbox for the next run.
						smtp.Send (mailBees);
						mailBees.Dispose ();
						mailBees = null;

						foreach (MBAttachment file in mm.Attachments) {
							string filename = file.Filename;
							if (filename == null)
								continue;
							try {
								string filepath = Path.Combine (Armada.OutboxPath, filename);
								File.Delete (filepath);
							}
							catch {
							}
						}
						try { File.Delete (f); }
						catch { }
						mm.Dispose ();
						mm = null;
						// Set after each message is sent and cleaned up; a run with no queued
						// files returns false.
						everythingWentOk = true;
					}

				}
				catch {
					everythingWentOk = false;
				}
				finally {
					if (mm != null) mm.Dispose ();
					if (mailBees != null) mailBees.Dispose ();
				}
			}
			return everythingWentOk;
		}

		/// <summary>
		/// Counts queued message files only, not the save or order files stored beside them.
		/// </summary>
		public static int GetNumMessagesInOutbox()
		{
			string[] outboxFiles = Directory.GetFiles (Armada.OutboxPath, "*." + outboxExtension);
			return outboxFiles.Length;
		}
	}
}

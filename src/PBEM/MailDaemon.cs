using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Armada2526.PBEM;

/// <summary>
/// Background worker for play-by-email. It checks the inbox and sends the outbox about every five
/// minutes.
/// </summary>
internal class MailDaemon
{
    #region NewMailReceived event

    public static event EventHandler NewMailReceived;

    #endregion

    #region OutBoxSent event

    public static event EventHandler OutBoxSent;

    #endregion

    #region Daemon start and stop

    public static void Start()
    {
        // Creates a new thread on each call. A second Start without Stop leaves the first thread
        // running.
        DaemonThread = new Thread(Run);
        DaemonThread.Start();
    }

    public static void Stop()
    {
        // Taking the lock means the abort cannot land partway through an inbox or outbox pass.
        lock (MailDaemonLock)
        {
            DaemonThread.Abort();
        }
    }

    /// <summary>
    /// Held for a whole check-and-send pass. Other code can take it to keep the mail folders steady
    /// while it works.
    /// </summary>
    public static object MailDaemonLock = new();

    private static Thread DaemonThread;

    #endregion

    #region Daemon main loop

    private static void Run()
    {
        while (true)
        {
            try
            {
                // this long try/catch block will catch any unforeseen events
                // in our email system, and keep the game from crashing.

                bool DaemonActive;
                bool NewMail;
                bool OutMail;

                lock (MailDaemonLock)
                {
                    // Mail is processed only when the PBEM settings are valid and the inbox,
                    // outbox and in-progress folders all exist. The check is repeated on every
                    // pass.
                    DaemonActive = false;

                    // if we are in multiplayer & PBEM mode, check to see whether
                    // the email subsystems are working and setup correctly.
                    if (MultiplayerSettings.SettingsValidForPBEM() &&
                        Directory.Exists(Armada.InboxPath) &&
                        Directory.Exists(Armada.OutboxPath) &&
                        Directory.Exists(Armada.InProgressPath))
                    {
                        DaemonActive = true;
                    }

                    // perform one incoming email scan and one
                    // outgoing email send.
                    if (DaemonActive)
                    {
                        // Handlers run on this worker thread, not the UI thread. Only the taskbar
                        // flash is marshalled through Invoke.
                        NewMail = EmailHelper.CheckInbox();
                        if (NewMail)
                        {
                            if (NewMailReceived != null)
                                NewMailReceived(null, new EventArgs());

                            // flash the task bar if required
                            if (!Armada.Form.Active)
                                Armada.Form.BeginInvoke(new MethodInvoker(() => Armada.Form.FlashInTaskBar(true)));
                        }
                        OutMail = EmailHelper.SendOutbox();
                        if (OutMail)
                        {
                            if (OutBoxSent != null)
                                OutBoxSent(null, new EventArgs());
                        }
                    }
                }
            }
            catch (ThreadAbortException)
            {
                // this is not a real error.  just close the thread
                // silently.            
            }
            catch (Exception)
            {
                // this is the big exception catcher
            }

            // sleep 5 minutes between possible email checks and sends
            Thread.Sleep(1000 * 60 * 5);
        }
    }

    #endregion
}

using System;
using System.Windows.Forms;
using System.Drawing;
using Cydato.Network;
using Cydato;
using Armada2526.SharedUI;
using Armada2526.CoreGame;
using System.IO;
using System.Collections.Generic;



namespace Armada2526.PBEM
{
	/// <summary>
	/// Sends a game file or turn orders by email and reports the outcome.
	/// </summary>
	internal class SendingGameDialog : DescriptorDialog
	{
		#region Data

		private  MailEventHandler		mailEventHandler;
		private ImageButton				startTurnButton;
		private ImageButton				retryButton;
		private ImageButton				cancelButton;
		private ImageButton				outboxButton;

		private string					statusMessage;
		private bool					sendingOrders;
		List<Armada2526.CoreGame.Player>	toList;
		bool							sending;
		Bitmap							statusBM;

		#endregion

		#region Construction, Initialization and Shutdown
		/// <summary>
		/// Only the static SendGame and SendOrders helpers build this dialog; sendOrders picks the
		/// orders path over the game-file path and fixes which EmailHelper calls and tooltip texts
		/// are used.
		/// </summary>
		SendingGameDialog(bool sendOrders, List<Player> playerList ) : base( "Sending Game Dialog" )
		{
			sendingOrders = sendOrders;
			toList = playerList;

			if ( sendOrders )
				statusMessage = StringDB.LOC[1873];					//"Sending orders..."
			else
				statusMessage = StringDB.LOC[1853];					//"Sending game files..."

			this.SuspendLayout();

			CreateControls();

			this.ResumeLayout();

			// The handler is attached before the send begins, so a completion raised by
			// BeginSendOrders or BeginSendGame reaches this dialog.
			ConnectEventHandlers();

			// While sending is true, Cancel asks EmailHelper to cancel and waits for the
			// completion callback instead of closing at once.
			sending = true;
			if( sendOrders )
				Armada2526.PBEM.EmailHelper.BeginSendOrders();
			else 
				Armada2526.PBEM.EmailHelper.BeginSendGame( toList );
		}
            
		public static DialogResult SendGame( List<Player> toList )
		{
			DialogResult result = DialogResult.Cancel;

			SendingGameDialog	dlg = new SendingGameDialog( false, toList );

			// Any exception from showing the dialog is swallowed and the caller gets Cancel; Close
			// runs in every case, which also detaches the mail handler through OnClosing.
			try
			{
				dlg.CenterToParent();

				result = dlg.ShowDialog();
			}
			catch( Exception)
			{
			}
			finally
			{	dlg.Close();
			}

			return result;
		} 

		public static DialogResult SendOrders()
		{
			DialogResult result = DialogResult.Cancel;

			// Orders need no recipient list, so toList stays null; only the game-file paths read
			// it.
			SendingGameDialog	dlg = new SendingGameDialog( true, null );

			try
			{
				dlg.CenterToParent();

				result = dlg.ShowDialog();
			}
			catch( Exception)
			{
			}
			finally
			{	dlg.Close();
			}

			return result;
		} 

		/// <summary>
		/// Every button is created up front, but only Cancel is added to the form; the others are
		/// added and removed later as the send result changes.
		/// </summary>
		private void CreateControls()
		{
			startTurnButton = Descriptor.CreateButton( "StartTurnButton" );
			startTurnButton.Location = Descriptor.GetPoint( "StartTurnButtonPos" );
			startTurnButton.Click += new System.EventHandler( startTurnButton_Click );

			retryButton = Descriptor.CreateButton( "RetryButton" );
			retryButton.Location = Descriptor.GetPoint( "RetryButtonPos" );
			retryButton.Click += new System.EventHandler( retryButton_Click );
            
			outboxButton = Descriptor.CreateButton( "OutboxButton" );
			outboxButton.Location = Descriptor.GetPoint( "OutboxButtonPos" );
			outboxButton.Click += new System.EventHandler( outboxButton_Click );

			cancelButton = Descriptor.CreateButton( "CancelButton" );
			cancelButton.Location = Descriptor.GetPoint( "CancelButtonPos" );
			cancelButton.Click += new System.EventHandler( cancelButton_Click );

			Controls.Add( cancelButton );

			if ( sendingOrders )
			{
				startTurnButton.ToolTipText = StringDB.LOC[1850];	//"Start my turn."
				retryButton.ToolTipText = StringDB.LOC[1858];		//"Something went wrong. Try to send AG orders again.";
				outboxButton.ToolTipText = StringDB.LOC[1875];		//"Save AG Orders to a file so you can transport them to another machine."
				cancelButton.ToolTipText = StringDB.LOC[1876];		//"Cancel sending AG orders."
			}
			else
			{
				startTurnButton.ToolTipText = StringDB.LOC[1874];	//"Start my turn."
				retryButton.ToolTipText = StringDB.LOC[1858];		//"Something went wrong. Try to send the Galaxy File again.";
				outboxButton.ToolTipText = StringDB.LOC[1859];		//"Save Galaxy File to a file so you can transport it to another machine."
				cancelButton.ToolTipText = StringDB.LOC[1860];		//"Cancel sending the Galaxy File."
			}
		}

		private void startTurnButton_Click(object sender, System.EventArgs e)
		{
			DisconnectEventHandlers();

			DialogResult = DialogResult.OK;				// immediate return
		}

		private void cancelButton_Click(object sender, System.EventArgs e)
		{
			// The dialog stays open here; the callback that follows the cancel swaps in Retry and
			// Outbox.
			if ( sending )
			{
				// immediate return after callback
				EmailHelper.CancelSendGame();
			}
			else
			{
				// immediate return
				DisconnectEventHandlers();
				DialogResult = DialogResult.Cancel;
			}
		}

		private void outboxButton_Click(object sender, System.EventArgs e)
		{
			if ( !sendingOrders )
			{
				EmailHelper.SendGameToOutbox( toList );
			}
			else
			{
				EmailHelper.SendOrdersToOutbox();
			}

			statusMessage = StringDB.LOC[1881];				//"Your PBEM message has been placed in your Outbox."
			Invalidate();

			// Once the message sits in the Outbox, the only way out is Start Turn, so Retry,
			// Outbox and Cancel all leave the form.
			RemoveOptionButtons();
			statusBM = null;
			Controls.Remove( cancelButton ); // dialog cannot be cancelled now
			Controls.Add( startTurnButton );
			startTurnButton.Enabled = true;
		}

		private void retryButton_Click(object sender, System.EventArgs e)
		{
			// This reuses the game-file status text even on the orders path.
			statusMessage = StringDB.LOC[1853];
			RemoveOptionButtons();
			// The bitmap is cleared so that the callback loads a new success or error image.
			statusBM = null;
			Invalidate();

			sending = true;
			if ( sendingOrders )
				EmailHelper.BeginSendOrders();
			else
				EmailHelper.BeginSendGame( toList );
		}
		
		protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
		{
			base.OnPaint (e);
			
			Graphics graphics = e.Graphics;
			CommonUI.TextStyle	style = Descriptor.GetTextStyle( "TitleStyle" );

			// status message label
			string label = StringDB.LOC[1851];							//"Sending PBEM message..."
			RectangleF area = Descriptor.GetAreaF( "TitleArea" );
			graphics.DrawString( label, style.font, style.brush, area, DescriptorDialog.centredFormat );

			// status message area
			style = Descriptor.GetTextStyle( "TextStyle" );
			area = Descriptor.GetAreaF( "MessageArea" );
			graphics.DrawString( statusMessage, style.font, style.brush, area, DescriptorDialog.centredFormat );

			// status bitmap
			if ( statusBM != null )
			{
				Point p = Descriptor.GetPoint( "StatusBitmapPos" );
				graphics.DrawImage( statusBM, p );
			}	
		}

		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			DisconnectEventHandlers(); // in case user closed window upwards
			base.OnClosing(e);
		}

		#endregion

		#region Event handling

		private void ConnectEventHandlers()
		{
			mailEventHandler = new MailEventHandler( SendlEventCallback );
			EmailHelper.ImmediateSendCompleted += mailEventHandler;
		}

		private void DisconnectEventHandlers()
		{
			EmailHelper.ImmediateSendCompleted -= mailEventHandler;
		}

		private void SendlEventCallback( EmailHelper.ErrorCode ec )
		{
			// The option buttons are removed first so that each case adds only its own set and a
			// button is never added twice.
			sending = false;
			RemoveOptionButtons();
			string filename;
			
			switch ( ec )
			{
				case EmailHelper.ErrorCode.Ok:
					Controls.Add( startTurnButton );
					// Removing Cancel is not possible here, so it is hidden and Start Turn becomes
					// the only way on.
					cancelButton.Hide();					// close dialog doesn't work here, so just hide the thing
					if ( sendingOrders )
						statusMessage = StringDB.LOC[1877];		//"AG Orders were sent successfully!"
					else
						statusMessage = StringDB.LOC[1852];		//"Galaxy File was sent successfully!"
					filename = Armada.GetExpansionOrBasePath( "Art\\UI\\Sendmail Complete.jpg" );
					statusBM = Armada.imageManager.LoadFile( filename );		
					break;
				case EmailHelper.ErrorCode.Busy:
					statusMessage = StringDB.LOC[1854];			//"Another send command is already active.";
					Controls.Add( retryButton );
					break;
				case EmailHelper.ErrorCode.AuthenticationFailed:
					statusMessage = StringDB.LOC[1855];			//"The server couldn't authenticate your account. Make sure you can send email, and that your sender email address is correct and your account has been activated.";
					Controls.Add( retryButton );
					Controls.Add( outboxButton );
					break;
				case EmailHelper.ErrorCode.CouldNotSend:
					statusMessage = StringDB.LOC[1856];			//"Error sending email. Click on Retry to try again.";
					Controls.Add( retryButton );
					Controls.Add( outboxButton );
					break;
				case EmailHelper.ErrorCode.TimedOut:
					statusMessage = StringDB.LOC[1856];			//"Error sending email. Click on Retry to try again.";
					Controls.Add( retryButton );
					Controls.Add( outboxButton );
					break;
				case EmailHelper.ErrorCode.Cancelled:
					statusMessage = StringDB.LOC[1856];			//"Error sending email. Click on Retry to try again.";
					Controls.Add( retryButton );
					Controls.Add( outboxButton );
					break;
				default:
					statusMessage = StringDB.LOC[1878];			//"Unknown Mailbee error."
					Controls.Add( retryButton );
					Controls.Add( outboxButton );
					break;
			}

			// Only the Ok case sets a bitmap; every other result falls through to the error image.
			if ( statusBM == null )
			{
				filename = Armada.GetExpansionOrBasePath( "Art\\UI\\Sendmail Error.jpg" );
				statusBM = Armada.imageManager.LoadFile( filename );		
			}

			// The callback only changes state, so Invalidate is needed to repaint the new status
			// text and image.
			Invalidate();
		}

		private void RemoveOptionButtons()
		{
			Controls.Remove( startTurnButton );
			Controls.Remove( retryButton );
			Controls.Remove( outboxButton );
		}

		#endregion

	}
}

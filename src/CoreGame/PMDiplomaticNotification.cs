using System;
using System.Drawing;

namespace Armada2526.CoreGame
{
	/// <summary>
	/// A message that represents something a player cares about tht just needs to be acknowledged with an ok
	/// Such as a surrender request from an AI or an victory notification if the other player resigns.
	/// </summary>
	[Serializable]
	class PMDiplomaticNotification : PlayerMessageBase
	{
		private string message;
		private string title;

        //---------------------\\
        // data for the UI
        // descriptor, highlightDescriptor, warnDescriptor and viewedDescriptor are
        // all  actually inherited  
		
		#region constructor
		//-------------------------------------------------------------\\

		public PMDiplomaticNotification(string t, string m)
		{
            message = m;
			title = t;
			// Set in the constructor and kept by name so the icon can be restored after loading a
			// save.
			SetIcon("@MsgDiplomaticMessage");
		}

        //------------------------------------------------------\\

		#endregion

        //--------------------------------------------------\\
        protected override void PaintListView(Graphics g, Rectangle r)
        {
            base.PaintListView(g, r);
            base.PaintListViewTitle(g, r, title);
            // The list row always shows the same fixed body line; the actual message text is only
            // shown when opened.
            base.PaintListViewBody(g,r, Cydato.StringDB.LOC[1103]);
        }
        //--------------------------------------------------\\
        
		public override void Open()
		{
            SharedUI.NotificationDialog.Show(Cydato.StringDB.LOC[1102], this.message);
		}
    } // class PMDiplomaticNotification : PlayerMessageBase
}

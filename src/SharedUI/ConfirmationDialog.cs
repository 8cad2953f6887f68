/*
 * Shows a shared modal OK/Cancel dialog that paints its title and message centred. Show creates
 * the single instance on first use, owned by the main form, then sets its text, centres it and
 * returns true only for an OK result.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Armada2526.SharedUI
{
	class ConfirmationDialog : TwoButtonDescriptorDialog
	{
		private string _title;
		private string _message;

		/// <summary>
		/// Reused across calls, so Title and Message are overwritten before each display.
		/// </summary>
		static ConfirmationDialog instance;

		// use this for the standard-use dialog box with that title, message, and OK/Cancel buttons
		public static bool Show(string title, string message)
		{
			if (instance == null)
			{
				instance = new ConfirmationDialog();
				instance.Owner = (Form)Armada.Form;
			}

			instance.Title = title;
			instance.Message = message;

			instance.CenterOnScreen();
			DialogResult result = instance.ShowDialog();

			return (result == DialogResult.OK);
		}

		protected ConfirmationDialog()
			: base("ConfirmationDialog")
		{
		}

		public string Title
		{
			get { return _title; }
			set { _title = value; }
		}

		public string Message
		{
			get { return _message; }
			set { _message = value; }
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);

			System.Drawing.Graphics g = e.Graphics;

			g.DrawString(Title, titleStyle.font, titleStyle.brush, titleArea, centredFormat);
			Rectangle r = workingArea;
			g.DrawString(Message, textStyle.font, textStyle.brush, r, centredFormat);
		}
	}
}

/*
 * A Label that starts with a transparent background, with or without initial text.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Cydato.Forms
{
	class ClearLabel : Label
	{
		public ClearLabel (string text)
		{
			this.Text = text;
			this.BackColor = Color.Transparent;
		}
		public ClearLabel ()
		{
			this.BackColor = Color.Transparent;
		}
	}
}

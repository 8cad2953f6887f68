using System;
using System.Drawing;
using System.Windows.Forms;

namespace Armada2526.Editor
{
	/// <summary>
	/// A row of buttons, one for each edit mode of the star map editor it sits on. The S, B, D and
	/// W keys change the same modes.
	/// </summary>
	internal class EditorButtonBar : UserControl
	{
		private Button[] modeButtons;

		public EditorButtonBar()
		{
			SuspendLayout();

			BackColor = Color.FromArgb(0, 0, 0);
			Array modes = Enum.GetValues(typeof(StarMapEditor.EditMode));
			modeButtons = new Button[modes.Length];

			int x = 0;
			for (int i = 0; i < modes.Length; i++)
			{
				Button b = new Button();
				b.Text = modes.GetValue(i).ToString();
				b.Tag = modes.GetValue(i);
				b.FlatStyle = FlatStyle.Flat;
				b.ForeColor = Color.White;
				b.Size = new Size(64, 24);
				b.Location = new Point(x, 0);
				// Clicks only change the mode; the keys stay with the editor.
				b.TabStop = false;
				b.Click += new EventHandler(modeButton_Click);
				Controls.Add(b);
				modeButtons[i] = b;
				x += b.Width;
			}
			Size = new Size(x, 24);

			ResumeLayout();
		}

		private StarMapEditor Editor
		{
			get { return Parent as StarMapEditor; }
		}

		void modeButton_Click(object sender, EventArgs e)
		{
			if (Editor == null)
				return;
			Editor.Mode = (StarMapEditor.EditMode)((Button)sender).Tag;
			Editor.Focus();
		}
	}
}

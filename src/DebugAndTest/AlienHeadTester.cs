/*
 * Builds in code a fixed-size dialog for one race: its AlienHeadViewer on the left, a scrolling
 * column of buttons on the right with one for each animation, and a Close button underneath.
 * Clicking a button passes the animation in its Tag to the viewer's NextAnimation.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using Armada2526.CoreTypes;
using Armada2526.SharedUI;

namespace Armada2526.DebugAndTest
{
	/// <summary>
	/// Shows the animated head of one race with a button for each animation, so every animation
	/// can be played and checked.
	/// </summary>
	class AlienHeadTester : Form
	{
		private AlienHeadViewer headViewer;
		private FlowLayoutPanel buttonPanel;
		private Button closeButton;

		public AlienHeadTester(Race race)
		{
			SuspendLayout();

			Text = "Alien Head Animations - " + race.Name;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			StartPosition = FormStartPosition.CenterParent;

			headViewer = new AlienHeadViewer();
			// The viewer takes its preferred size first, because the button column, the Close
			// button and the dialog are all placed from its edges.
			headViewer.Size = headViewer.PreferredSize;
			headViewer.Location = new Point(8, 8);
			headViewer.Race = race;
			Controls.Add(headViewer);

			buttonPanel = new FlowLayoutPanel();
			buttonPanel.Location = new Point(headViewer.Right + 8, 8);
			buttonPanel.Size = new Size(200, headViewer.Height);
			buttonPanel.FlowDirection = FlowDirection.TopDown;
			// The column has the viewer's height, so buttons beyond it are reached by scrolling.
			buttonPanel.AutoScroll = true;
			Controls.Add(buttonPanel);

			// None and Num mark the ends of the list and are not animations.
			for (AlienHeadViewer.Animations a = AlienHeadViewer.Animations.Greet; a < AlienHeadViewer.Animations.Num; a++)
			{
				Button b = new Button();
				b.Text = a.ToString();
				// The Tag carries the animation back to animationButton_Click, so one handler
				// serves every button.
				b.Tag = a;
				b.Width = 170;
				b.Click += new EventHandler(animationButton_Click);
				buttonPanel.Controls.Add(b);
			}

			closeButton = new Button();
			closeButton.Text = "Close";
			closeButton.DialogResult = DialogResult.OK;
			// Right-aligned with the column: x is the column's right edge minus the button's
			// width.
			closeButton.Location = new Point(buttonPanel.Right - closeButton.Width, headViewer.Bottom + 8);
			Controls.Add(closeButton);
			// Close is both accept and cancel button, so Enter and Escape close the dialog, and
			// both return DialogResult.OK.
			AcceptButton = closeButton;
			CancelButton = closeButton;

			// Leaves the same 8-pixel margin on the right and bottom as the viewer has on the top
			// and left.
			ClientSize = new Size(buttonPanel.Right + 8, closeButton.Bottom + 8);

			ResumeLayout();
		}

		void animationButton_Click(object sender, EventArgs e)
		{
			headViewer.NextAnimation = (AlienHeadViewer.Animations)((Button)sender).Tag;
		}
	}
}

/*
 * Editor dialog for one wormhole's size level and its unstable flag. Each radio button or checkbox
 * change is written straight into the Wormhole given to the constructor, at the moment of the
 * click rather than on OK.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using Cydato;
using Armada2526.Campaign;

namespace Armada2526.Editor
{
	partial class WormholeDetails : Form
	{
		Wormhole wormHole;

		public WormholeDetails()
		{
			InitializeComponent();
			this.Text = StringDB.LOC[1711];
			smallRadioButton.Text = StringDB.LOC[1712];
			mediumRadioButton.Text = StringDB.LOC[1713];
			largeRadioButton.Text = StringDB.LOC[1714];
			UnstableCheckBox.Text = StringDB.LOC[1715];
			okButton.Text = StringDB.LOC[1696];
			cancelButton.Text = StringDB.LOC[1697];
		}

		public WormholeDetails(Wormhole wh)
			: this()
		{
			wormHole = wh;
			
			// Setting the buttons here raises their CheckedChanged handlers, which write the same
			// level back.
			SetButtonsForData();
		}

		/// <summary>
		/// Level 0 checks Large, 1 checks Medium and 2 checks Small. Any other value leaves the
		/// radio buttons as they were.
		/// </summary>
		void SetButtonsForData()
		{
			switch (wormHole.Level)
			{
				case 2:
					smallRadioButton.Checked = true;
					mediumRadioButton.Checked = false;
					largeRadioButton.Checked = false;
					break;
				case 1:
					smallRadioButton.Checked = false;
					mediumRadioButton.Checked = true;
					largeRadioButton.Checked = false;
					break;
				case 0:
					smallRadioButton.Checked = false;
					mediumRadioButton.Checked = false;
					largeRadioButton.Checked = true;
					break;
			}
			UnstableCheckBox.Checked = wormHole.Unstable;
		}

		private void smallRadioButton_CheckedChanged(object sender, EventArgs e)
		{
			// Unchecking also raises CheckedChanged, so this guard stops the button being cleared
			// from overwriting Level.
			if (smallRadioButton.Checked)
			{
				wormHole.Level = 2;
				SetButtonsForData();
			}
		}

		private void mediumRadioButton_CheckedChanged(object sender, EventArgs e)
		{
			if (mediumRadioButton.Checked)
			{
				wormHole.Level = 1;
				SetButtonsForData();
			}
		}

		private void largeRadioButton_CheckedChanged(object sender, EventArgs e)
		{
			if (largeRadioButton.Checked)
			{
				wormHole.Level = 0;
				SetButtonsForData();
			}
		}

		private void UnstableCheckBox_CheckedChanged(object sender, EventArgs e)
		{
			wormHole.Unstable = UnstableCheckBox.Checked;
		}
	}
}

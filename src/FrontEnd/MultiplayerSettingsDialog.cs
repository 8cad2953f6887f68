/*
 * Lets the player edit the multiplayer settings and saves them: player name, mail account,
 * password and notify address. The constructor builds the controls and then fills them from the
 * stored settings. The close button checks the mail field, writes all four boxes back and saves.
 * The labels, headings and instructions are painted straight onto the dialog in OnPaint rather
 * than added as controls, with text and positions taken from the descriptor.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using static Cydato.StringDB;

using Armada2526.SharedUI;
using Armada2526.PBEM;

namespace Armada2526.FrontEnd
{
	class MultiplayerSettingsDialog : DescriptorDialog
	{
		public MultiplayerSettingsDialog() : base("Multiplayer Settings Dialog")
		{
			SuspendLayout();
			// Controls must exist before SetControlValues writes into them.
			InitControls();
			SetControlValues();
			ResumeLayout();

		}

		private void InitControls()
		{
			closeButton = Descriptor.CreateButton("CloseButton");
			closeButton.Location = Descriptor.GetPoint("CloseButtonPos");
			closeButton.ToolTipText = LOC[881];
			closeButton.Click += new EventHandler(closeButton_Click);
			Controls.Add(closeButton);

			CommonUI.TextStyle ts = Descriptor.GetTextStyle("TextBoxStyle");
			CommonUI.ColorSet bColor = Descriptor.GetColor("TextBoxBackground");

			// All four boxes share one text style and one background colour. Each box's bounds
			// come from the descriptor area with the same name.
			nameBox = AddTextBox("NameBox", ts, bColor.color);
			gmailBox = AddTextBox("GMailBox", ts, bColor.color);
			pwBox = AddTextBox("PasswordBox", ts, bColor.color);
			notifyBox = AddTextBox("NotifyBox", ts, bColor.color);

			link = new LinkLabel();
			ts = Descriptor.GetTextStyle("LinkStyle");
			link.Font = ts.font;
			link.ForeColor = ts.color;
			link.Location = Descriptor.GetPoint("LinkPos");
			link.Text = "gmail.com";
			link.Links[0].LinkData = "https://www.gmail.com";
			link.LinkClicked += new LinkLabelLinkClickedEventHandler(link_LinkClicked);
			Controls.Add(link);
		}

		/// <summary>
		/// Opens the link's data with the system's default handler. Any failure to launch is
		/// ignored, so the dialog stays usable.
		/// </summary>
		private void link_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			try
			{
				System.Diagnostics.Process.Start(e.Link.LinkData.ToString());
			}
			catch
			{}
		}


		private TextBox AddTextBox(String name, CommonUI.TextStyle ts, Color bColor)
		{
			TextBox tb = new TextBox();
			tb.Font = ts.font;
			tb.ForeColor = ts.color;
			tb.BackColor = bColor;
			tb.BorderStyle = BorderStyle.FixedSingle;
			tb.Bounds = Descriptor.GetArea(name);
			Controls.Add(tb);
			return tb;
		}

		/// <summary>
		/// The mail and notify addresses are trimmed and lower-cased only for display. The saved
		/// values are whatever is in the boxes when the dialog is closed.
		/// </summary>
		private void SetControlValues()
		{
			nameBox.Text = MultiplayerSettings.Settings.PlayerName;
			gmailBox.Text = MultiplayerSettings.Settings.GMail.Trim().ToLower();
			pwBox.Text = MultiplayerSettings.Settings.GMailPW;
			notifyBox.Text = MultiplayerSettings.Settings.NotifyAddress.Trim().ToLower();
		}

		private void closeButton_Click(object sender, EventArgs e)
		{
			// An empty mail field is allowed. A non-empty one without '@' shows a message and
			// keeps the dialog open without saving.
			string gmail = gmailBox.Text;
			if(!string.IsNullOrEmpty(gmail))
				if(gmail.IndexOf("@") == -1)
				{
					MessageBox.Show(LOC[2092]);
					return;
				}

			MultiplayerSettings.Settings.PlayerName = nameBox.Text;
			MultiplayerSettings.Settings.GMail = gmailBox.Text;
			MultiplayerSettings.Settings.GMailPW = pwBox.Text;
			MultiplayerSettings.Settings.NotifyAddress = notifyBox.Text;
			MultiplayerSettings.SaveSettings();

			// Setting DialogResult on a modal form closes it and returns OK to the caller.
			DialogResult = DialogResult.OK;
		}

		protected override void OnVisibleChanged(EventArgs e)
		{
			base.OnVisibleChanged (e);
			// Centres the dialog on its parent every time it becomes visible.
			if(Visible)
			{
				CenterToParent();
			}
		}

		protected override void OnActivated(EventArgs e)
		{
			base.OnActivated (e);
		}

		/// <summary>
		/// The text is repainted on every paint, so the labels follow the descriptor's positions
		/// and styles each time the form is drawn.
		/// </summary>
		protected override void OnPaint(PaintEventArgs e )
		{
			base.OnPaint(e);
			Graphics g = e.Graphics;
			CommonUI.TextStyle ts = Descriptor.GetTextStyle("TitleStyle");
			string text = LOC[1831];
			RectangleF area = Descriptor.GetAreaF("TitleArea");
			g.DrawString(text,ts.font,ts.brush,area,centredFormat);

			ts = Descriptor.GetTextStyle("LabelStyle");
			Point pt = Descriptor.GetPoint("PlayerNameLabelPos");
			g.DrawString(LOC[1832], ts.font, ts.brush, pt);

			pt = Descriptor.GetPoint("GMailLabelPos");
			g.DrawString(LOC[1833], ts.font, ts.brush, pt);

			pt = Descriptor.GetPoint("NotifyLabelPos");
			g.DrawString(LOC[1834], ts.font, ts.brush, pt);

			pt = Descriptor.GetPoint("PasswordLabelPos");
			g.DrawString(LOC[1839], ts.font, ts.brush, pt);

			// Drawing headings and instructions //

			CommonUI.TextStyle ts1 = Descriptor.GetTextStyle("SubHeadingStyle");
			pt = Descriptor.GetPoint("GeneralHeadingLabelPos");
			g.DrawString(LOC[1836], ts1.font, ts1.brush, pt);
			pt = Descriptor.GetPoint("PBEMHeadingLabelPos");
			g.DrawString(LOC[1837], ts1.font, ts1.brush, pt);

			// The two instruction blocks are drawn into rectangles rather than at points, so long
			// text wraps inside each area.
			CommonUI.TextStyle tsi = Descriptor.GetTextStyle("InstructionStyle");
			Rectangle ia = Descriptor.GetArea("InstructionArea1");
			g.DrawString(LOC[1835],tsi.font,tsi.brush,ia,leftFormat);
			ia = Descriptor.GetArea("InstructionArea2");
			g.DrawString(LOC[1838], tsi.font, tsi.brush, ia, leftFormat);
		}

	        private ImageButton closeButton;
	        private TextBox nameBox,gmailBox,pwBox,notifyBox;
	        private LinkLabel link;

	}
}

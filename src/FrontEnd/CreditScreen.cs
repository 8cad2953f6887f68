/*
 * Shows the credits as full-window images, one page at a time. The constructor builds the close
 * and next buttons and loads page 1's image. Each next click advances the page, reloads the image
 * and repaints, while close moves to the next screen.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Cydato;
using Cydato.Forms;
using Armada2526.SharedUI;

namespace Armada2526.FrontEnd {
	/// <summary>
	/// Shows the credits, one page at a time.
	/// </summary>
	internal class CreditScreen : FrontEndControlBase {
		private ImageButton closeButton, nextButton;
        private Bitmap picture; //holds the image file for the appropriate page
        /// <summary>
        /// Runs from 1 to 3, and LoadPagePicture picks its image file from this value.
        /// </summary>
        private int page = 1;

		public CreditScreen(ArmadaFullScreenControl fs)
			: base("CreditsScreen", "", fs) {
			SuspendLayout();
			closeButton = Descriptor.CreateButton("CloseButton");
            closeButton.Location = Descriptor.GetPoint("CloseButtonPos");
			closeButton.ToolTipText = StringDB.LOC[28];
			closeButton.Click += new EventHandler(closeButton_Click);
			this.Controls.Add(closeButton);



            nextButton = Descriptor.CreateButton("NextButton");
            nextButton.Location = Descriptor.GetPoint("NextButtonPos");            
			nextButton.ToolTipText = StringDB.LOC[29];
			nextButton.Click += new EventHandler(nextButton_Click);
			this.Controls.Add(nextButton);

            LoadPagePicture();

			ResumeLayout();
		}

        private void nextButton_Click(object sender, EventArgs e)
        {
            page += 1;            
            LoadPagePicture();
            // Disabling next on page 3 stops page from reaching 4, which has no image file.
            if (page == 3)
                nextButton.Enabled = false;
            Invalidate();
        }

        private void LoadPagePicture()
        {
            // The old bitmap is disposed before it is replaced, so each page change frees its
            // image.
            if(picture != null)
                picture.Dispose();

            string file = null;
            if(page == 1)
                file = @"Art\UI\Credits-01.png";
            if(page == 2)
                file = @"Art\UI\Credits-02.png";
            if (page == 3)
                file = @"Art\UI\Credits-04 IceBerg.png";
            picture = new System.Drawing.Bitmap(Armada.GetLastModablePath(file));
        }

		private void closeButton_Click(object sender, EventArgs e) {
			FSControl.GotoNextScreen(true);
		}

		protected override void OnPaint(PaintEventArgs e) {
            // Stretches the current page's image to fill the whole client area.
            e.Graphics.DrawImage(picture, this.ClientRectangle);
        }
	}
}

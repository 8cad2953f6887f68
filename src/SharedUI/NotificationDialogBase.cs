/*
 * Base for simple notification dialogs: an OK button plus a title and message drawn centred in
 * areas taken from the dialog's descriptor. Subclasses set Title and Message. The dialog works
 * either modal or as a reusable modeless window that is re-centred each time it is shown.
 */
using System;
using Cydato;
using System.Windows.Forms;
using static Armada2526.SharedUI.CommonUI;
using System.Drawing;

namespace Armada2526.SharedUI
{
    class NotificationDialogBase : DescriptorDialog
    {
        protected TextStyle titleStyle;
        protected TextStyle messageStyle;
        protected RectangleF titleArea;
        protected RectangleF messageArea;
        protected ImageButton okButton; // takes the OK of a modal dialog and hides the dialog if its not modal
        public NotificationDialogBase(string descriptorName) : base(descriptorName)
        {
            okButton = Descriptor.CreateButton("OkButton");
            okButton.Location = Descriptor.GetPoint("OkButtonPos");
            okButton.DialogResult = DialogResult.OK;
            okButton.ToolTipText = StringDB.LOC[918];
            okButton.Click += okButton_Click;
            Controls.Add(okButton);

            titleArea = Descriptor.GetArea("TitleArea");
            messageArea = Descriptor.GetArea("MessageArea");
            titleStyle = Descriptor.GetTextStyle("TitleStyle");
            messageStyle = Descriptor.GetTextStyle("MessageStyle");
        }
        void okButton_Click(object sender, EventArgs e)
        {
            if (Modal)
            {
                // Setting DialogResult on a modal form closes it and makes ShowDialog return OK.
                this.DialogResult = DialogResult.OK;
            }
            else
            {
                // Hidden rather than closed so the same instance can be shown again.
                Hide();
            }
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.DrawString(Title, titleStyle.font, titleStyle.brush, titleArea, DescriptorDialog.centredFormat);
            e.Graphics.DrawString(Message, messageStyle.font, messageStyle.brush, messageArea, DescriptorDialog.centredFormat);
        }
        // if this window is to be reused, and shown multiple times.
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible)
            {
                // Runs on every show, so a reused dialog is re-centred on its parent each time.
                this.CenterToParent();
            }
        }
        public string Title { get; set; }
        public string Message { get; set; }
    }
}

/*
 * Dialog base that, on load, creates OK and Cancel image buttons from its descriptor, gives them
 * tooltips and dialog results, and reads the working area, title area and text styles that
 * subclasses draw with. Layout places the buttons at points taken from the descriptor once they
 * exist.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Cydato;

namespace Armada2526.SharedUI
{
    class TwoButtonDescriptorDialog : DescriptorDialog
    {
        protected ImageButton okButton;
        protected ImageButton cancelButton;

        protected CommonUI.TextStyle textStyle;
        protected CommonUI.TextStyle titleStyle;
        protected Rectangle workingArea;
        protected Rectangle titleArea;

        public TwoButtonDescriptorDialog(string descriptorName)
            : base(descriptorName)
        {


        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            SuspendLayout();

            okButton = Descriptor.CreateButton("OkButton");
            okButton.ToolTipText = StringDB.LOC[879];
            cancelButton = Descriptor.CreateButton("CancelButton");
            cancelButton.ToolTipText = StringDB.LOC[880];

            Controls.Add(okButton);
            Controls.Add(cancelButton);

            // With DialogResult set, clicking either button closes a modal dialog with that
            // result.
            cancelButton.DialogResult = DialogResult.Cancel;
            okButton.DialogResult = DialogResult.OK;


            // These areas and styles are only available after load, so subclass painting depends
            // on this step.
            workingArea = Descriptor.GetArea("WorkingArea");
            titleArea = Descriptor.GetArea("TitleArea");
            textStyle = Descriptor.GetTextStyle("Text");
            titleStyle = Descriptor.GetTextStyle("Title");

            ResumeLayout();
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);

            //perform the layout for the buttons here
            if (okButton != null)
            {
                okButton.Location = Descriptor.GetPoint("OkButtonPos");
                cancelButton.Location = Descriptor.GetPoint("CancelButtonPos");
            }               
        }

        void cancelButton_Click(object sender, EventArgs e)
        {
            Hide();
        }




    }
}

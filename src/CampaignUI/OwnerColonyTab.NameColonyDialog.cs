/*
 * A modal dialog for renaming a colony. It shows a borderless text box placed and styled from the
 * dialog's descriptor, filled with the colony's current name and limited to 30 characters. The
 * caller reads the edited text back through NewName once the dialog closes.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.SharedUI;
using Cydato;

namespace Armada2526.CampaignUI
{
    class NameColonyDialog : TwoButtonDescriptorDialog
    {
        TextBox textBox;
        
        public NameColonyDialog(Colony col):base("NameColonyDialog")
        {
            TextBox tb = new TextBox();
            Rectangle r = Descriptor.GetArea("TextArea");
            CommonUI.TextStyle ts = Descriptor.GetTextStyle("TextStyle");
            
            tb.Bounds = r;
            tb.Font = ts.font;
            tb.ForeColor = ts.color;
            tb.BorderStyle = BorderStyle.None;
            tb.Text = col.Name;
            tb.MaxLength = 30;
            tb.KeyPress += new KeyPressEventHandler(tb_KeyPress);
            this.Controls.Add(tb);
            textBox = tb;
        }

        private void tb_KeyPress(object sender, KeyPressEventArgs e)
        {
            // 0x0d is the carriage return sent by the Enter key, so pressing Enter confirms the
            // dialog the same way the OK button does.
            if(e.KeyChar == 0x0d)
            {
                this.DialogResult = DialogResult.OK;
            }
        }

        public string NewName
        {
            get {return textBox.Text;}
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            this.CenterToParent();
            // The text box is focused on every activation, so typing goes straight into the name
            // without a click first.
            textBox.Focus();
        }
    }
}

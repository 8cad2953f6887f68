namespace Armada2526.Editor
{
	partial class WormholeDetails
	{
		private System.ComponentModel.IContainer components = null;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		private void InitializeComponent()
		{
			this.okButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.UnstableCheckBox = new System.Windows.Forms.CheckBox();
			this.smallRadioButton = new System.Windows.Forms.RadioButton();
			this.mediumRadioButton = new System.Windows.Forms.RadioButton();
			this.largeRadioButton = new System.Windows.Forms.RadioButton();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// okButton
			// 
			this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.okButton.Location = new System.Drawing.Point(180, 218);
			this.okButton.Name = "okButton";
			this.okButton.Size = new System.Drawing.Size(75, 23);
			this.okButton.TabIndex = 0;
			this.okButton.Text = "OK";
			this.okButton.UseVisualStyleBackColor = true;
			// 
			// cancelButton
			// 
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(38, 218);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(75, 23);
			this.cancelButton.TabIndex = 1;
			this.cancelButton.Text = "Cancel";
			this.cancelButton.UseVisualStyleBackColor = true;
			// 
			// UnstableCheckBox
			// 
			this.UnstableCheckBox.AutoSize = true;
			this.UnstableCheckBox.Location = new System.Drawing.Point(38, 165);
			this.UnstableCheckBox.Name = "UnstableCheckBox";
			this.UnstableCheckBox.Size = new System.Drawing.Size(68, 17);
			this.UnstableCheckBox.TabIndex = 2;
			this.UnstableCheckBox.Text = "Unstable";
			this.UnstableCheckBox.UseVisualStyleBackColor = true;
			this.UnstableCheckBox.CheckedChanged += new System.EventHandler(this.UnstableCheckBox_CheckedChanged);
			// 
			// smallRadioButton
			// 
			this.smallRadioButton.AutoSize = true;
			this.smallRadioButton.Location = new System.Drawing.Point(206, 19);
			this.smallRadioButton.Name = "smallRadioButton";
			this.smallRadioButton.Size = new System.Drawing.Size(50, 17);
			this.smallRadioButton.TabIndex = 3;
			this.smallRadioButton.Text = "Small";
			this.smallRadioButton.UseVisualStyleBackColor = true;
			this.smallRadioButton.CheckedChanged += new System.EventHandler(this.smallRadioButton_CheckedChanged);
			// 
			// mediumRadioButton
			// 
			this.mediumRadioButton.AutoSize = true;
			this.mediumRadioButton.Location = new System.Drawing.Point(206, 51);
			this.mediumRadioButton.Name = "mediumRadioButton";
			this.mediumRadioButton.Size = new System.Drawing.Size(62, 17);
			this.mediumRadioButton.TabIndex = 4;
			this.mediumRadioButton.Text = "Medium";
			this.mediumRadioButton.UseVisualStyleBackColor = true;
			this.mediumRadioButton.CheckedChanged += new System.EventHandler(this.mediumRadioButton_CheckedChanged);
			// 
			// largeRadioButton
			// 
			this.largeRadioButton.AutoSize = true;
			this.largeRadioButton.Checked = true;
			this.largeRadioButton.Location = new System.Drawing.Point(206, 83);
			this.largeRadioButton.Name = "largeRadioButton";
			this.largeRadioButton.Size = new System.Drawing.Size(52, 17);
			this.largeRadioButton.TabIndex = 5;
			this.largeRadioButton.TabStop = true;
			this.largeRadioButton.Text = "Large";
			this.largeRadioButton.UseVisualStyleBackColor = true;
			this.largeRadioButton.CheckedChanged += new System.EventHandler(this.largeRadioButton_CheckedChanged);
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.largeRadioButton);
			this.groupBox1.Controls.Add(this.smallRadioButton);
			this.groupBox1.Controls.Add(this.mediumRadioButton);
			this.groupBox1.Location = new System.Drawing.Point(-168, 22);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(373, 132);
			this.groupBox1.TabIndex = 6;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "groupBox1";
			// 
			// WormholeDetails
			// 
			this.AcceptButton = this.okButton;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(292, 266);
			this.ControlBox = false;
			this.Controls.Add(this.UnstableCheckBox);
			this.Controls.Add(this.cancelButton);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.groupBox1);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "WormholeDetails";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Wormhole Details";
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion

		private System.Windows.Forms.Button okButton;
		private System.Windows.Forms.Button cancelButton;
		private System.Windows.Forms.CheckBox UnstableCheckBox;
		private System.Windows.Forms.RadioButton smallRadioButton;
		private System.Windows.Forms.RadioButton mediumRadioButton;
		private System.Windows.Forms.RadioButton largeRadioButton;
		private System.Windows.Forms.GroupBox groupBox1;
	}
}

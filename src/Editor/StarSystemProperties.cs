/*
 * Edits one Star in a dialog. The constructor copies the star's fields into the controls, and only
 * okButton_Click writes them back, so Cancel leaves the star untouched. The quality box holds
 * localized names, so its selected index doubles as the QualityType value.
 */
using System;
using System.Windows.Forms;
using Cydato;
using Armada2526.CoreGame;

namespace Armada2526.Editor
{
	/// <summary>
	/// Edits one star of the map: its name, star type, planet type, planet quality and whether it
	/// has an asteroid belt and an Oort cloud. The star only changes when OK is pressed.
	/// </summary>
	class StarSystemProperties : Form
	{
		Star star;

		public StarSystemProperties(Star s)
		{
			star = s;
			InitializeComponent();
			okButton.Text = StringDB.LOC[1696];
			cancelButton.Text = StringDB.LOC[1697];

			nameBox.Text = star.name;

			foreach (Star.StarType st in Star.StarType.items)
				starTypeBox.Items.Add(st);
			starTypeBox.SelectedItem = star.starType;

			foreach (Star.PlanetType pt in Star.PlanetType.items)
				planetTypeBox.Items.Add(pt);
			planetTypeBox.SelectedItem = star.planetType;

			for (Star.QualityType q = Star.QualityType.Poor; q < Star.QualityType.Number; q++)
				qualityBox.Items.Add(Star.GetLocQualityName(q));
			// Index and QualityType agree because the names were added in enum order from Poor.
			// okButton_Click casts the index back the same way.
			qualityBox.SelectedIndex = (int)star.Quality;

			foreach (Star.TriState t in Enum.GetValues(typeof(Star.TriState)))
			{
				asteroidBeltBox.Items.Add(t);
				ortCloudBox.Items.Add(t);
			}
			asteroidBeltBox.SelectedItem = star.asteroidBelt;
			ortCloudBox.SelectedItem = star.ortCloud;
		}

		void okButton_Click(object sender, EventArgs e)
		{
			// A name typed here is kept when the editor names the stars.
			if (nameBox.Text != star.name)
			{
				star.name = nameBox.Text;
				// An empty box sets HasNonDefaultName to false, so a cleared name counts as the
				// default again.
				star.HasNonDefaultName = nameBox.Text.Length != 0;
			}
			// A DropDownList has no selection when the star's current type was not among the
			// listed items, and in that case the star keeps its type.
			if (starTypeBox.SelectedItem != null)
				star.starType = (Star.StarType)starTypeBox.SelectedItem;
			if (planetTypeBox.SelectedItem != null)
				star.planetType = (Star.PlanetType)planetTypeBox.SelectedItem;
			star.Quality = (Star.QualityType)qualityBox.SelectedIndex;
			star.asteroidBelt = (Star.TriState)asteroidBeltBox.SelectedItem;
			star.ortCloud = (Star.TriState)ortCloudBox.SelectedItem;
		}

		#region Windows Form Designer generated code

		private void InitializeComponent()
		{
			this.nameLabel = new System.Windows.Forms.Label();
			this.nameBox = new System.Windows.Forms.TextBox();
			this.starTypeLabel = new System.Windows.Forms.Label();
			this.starTypeBox = new System.Windows.Forms.ComboBox();
			this.planetTypeLabel = new System.Windows.Forms.Label();
			this.planetTypeBox = new System.Windows.Forms.ComboBox();
			this.qualityLabel = new System.Windows.Forms.Label();
			this.qualityBox = new System.Windows.Forms.ComboBox();
			this.asteroidBeltLabel = new System.Windows.Forms.Label();
			this.asteroidBeltBox = new System.Windows.Forms.ComboBox();
			this.ortCloudLabel = new System.Windows.Forms.Label();
			this.ortCloudBox = new System.Windows.Forms.ComboBox();
			this.okButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// nameLabel
			// 
			this.nameLabel.AutoSize = true;
			this.nameLabel.Location = new System.Drawing.Point(16, 19);
			this.nameLabel.Name = "nameLabel";
			this.nameLabel.Text = "Name";
			// 
			// nameBox
			// 
			this.nameBox.Location = new System.Drawing.Point(112, 16);
			this.nameBox.Name = "nameBox";
			this.nameBox.Size = new System.Drawing.Size(160, 20);
			this.nameBox.TabIndex = 0;
			// 
			// starTypeLabel
			// 
			this.starTypeLabel.AutoSize = true;
			this.starTypeLabel.Location = new System.Drawing.Point(16, 51);
			this.starTypeLabel.Name = "starTypeLabel";
			this.starTypeLabel.Text = "Star Type";
			// 
			// starTypeBox
			// 
			this.starTypeBox.DisplayMember = "Name";
			this.starTypeBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.starTypeBox.Location = new System.Drawing.Point(112, 48);
			this.starTypeBox.Name = "starTypeBox";
			this.starTypeBox.Size = new System.Drawing.Size(160, 21);
			this.starTypeBox.TabIndex = 1;
			// 
			// planetTypeLabel
			// 
			this.planetTypeLabel.AutoSize = true;
			this.planetTypeLabel.Location = new System.Drawing.Point(16, 83);
			this.planetTypeLabel.Name = "planetTypeLabel";
			this.planetTypeLabel.Text = "Planet Type";
			// 
			// planetTypeBox
			// 
			this.planetTypeBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.planetTypeBox.Location = new System.Drawing.Point(112, 80);
			this.planetTypeBox.Name = "planetTypeBox";
			this.planetTypeBox.Size = new System.Drawing.Size(160, 21);
			this.planetTypeBox.TabIndex = 2;
			// 
			// qualityLabel
			// 
			this.qualityLabel.AutoSize = true;
			this.qualityLabel.Location = new System.Drawing.Point(16, 115);
			this.qualityLabel.Name = "qualityLabel";
			this.qualityLabel.Text = "Quality";
			// 
			// qualityBox
			// 
			this.qualityBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.qualityBox.Location = new System.Drawing.Point(112, 112);
			this.qualityBox.Name = "qualityBox";
			this.qualityBox.Size = new System.Drawing.Size(160, 21);
			this.qualityBox.TabIndex = 3;
			// 
			// asteroidBeltLabel
			// 
			this.asteroidBeltLabel.AutoSize = true;
			this.asteroidBeltLabel.Location = new System.Drawing.Point(16, 147);
			this.asteroidBeltLabel.Name = "asteroidBeltLabel";
			this.asteroidBeltLabel.Text = "Asteroid Belt";
			// 
			// asteroidBeltBox
			// 
			this.asteroidBeltBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.asteroidBeltBox.Location = new System.Drawing.Point(112, 144);
			this.asteroidBeltBox.Name = "asteroidBeltBox";
			this.asteroidBeltBox.Size = new System.Drawing.Size(160, 21);
			this.asteroidBeltBox.TabIndex = 4;
			// 
			// ortCloudLabel
			// 
			this.ortCloudLabel.AutoSize = true;
			this.ortCloudLabel.Location = new System.Drawing.Point(16, 179);
			this.ortCloudLabel.Name = "ortCloudLabel";
			this.ortCloudLabel.Text = "Oort Cloud";
			// 
			// ortCloudBox
			// 
			this.ortCloudBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.ortCloudBox.Location = new System.Drawing.Point(112, 176);
			this.ortCloudBox.Name = "ortCloudBox";
			this.ortCloudBox.Size = new System.Drawing.Size(160, 21);
			this.ortCloudBox.TabIndex = 5;
			// 
			// okButton
			// 
			this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.okButton.Location = new System.Drawing.Point(197, 220);
			this.okButton.Name = "okButton";
			this.okButton.Size = new System.Drawing.Size(75, 23);
			this.okButton.TabIndex = 6;
			this.okButton.Text = "OK";
			this.okButton.UseVisualStyleBackColor = true;
			this.okButton.Click += new System.EventHandler(this.okButton_Click);
			// 
			// cancelButton
			// 
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(16, 220);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(75, 23);
			this.cancelButton.TabIndex = 7;
			this.cancelButton.Text = "Cancel";
			this.cancelButton.UseVisualStyleBackColor = true;
			// 
			// StarSystemProperties
			// 
			this.AcceptButton = this.okButton;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(292, 260);
			this.ControlBox = false;
			this.Controls.Add(this.nameLabel);
			this.Controls.Add(this.nameBox);
			this.Controls.Add(this.starTypeLabel);
			this.Controls.Add(this.starTypeBox);
			this.Controls.Add(this.planetTypeLabel);
			this.Controls.Add(this.planetTypeBox);
			this.Controls.Add(this.qualityLabel);
			this.Controls.Add(this.qualityBox);
			this.Controls.Add(this.asteroidBeltLabel);
			this.Controls.Add(this.asteroidBeltBox);
			this.Controls.Add(this.ortCloudLabel);
			this.Controls.Add(this.ortCloudBox);
			this.Controls.Add(this.cancelButton);
			this.Controls.Add(this.okButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "StarSystemProperties";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Star System Properties";
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion

		private System.Windows.Forms.Label nameLabel;
		private System.Windows.Forms.TextBox nameBox;
		private System.Windows.Forms.Label starTypeLabel;
		private System.Windows.Forms.ComboBox starTypeBox;
		private System.Windows.Forms.Label planetTypeLabel;
		private System.Windows.Forms.ComboBox planetTypeBox;
		private System.Windows.Forms.Label qualityLabel;
		private System.Windows.Forms.ComboBox qualityBox;
		private System.Windows.Forms.Label asteroidBeltLabel;
		private System.Windows.Forms.ComboBox asteroidBeltBox;
		private System.Windows.Forms.Label ortCloudLabel;
		private System.Windows.Forms.ComboBox ortCloudBox;
		private System.Windows.Forms.Button okButton;
		private System.Windows.Forms.Button cancelButton;
	}
}

/*
 * Sets up a new single player game: the constructor loads the last used player count and map size
 * from the saved settings, clamped into each box's range, and lists the maps with the random entry
 * first, then the game's own maps, then the user's maps marked with a prefix. After the dialog
 * closes, the caller reads the choice through the properties, and FullMapPath turns a listed name
 * back into a file in the right folder.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Cydato;
using Armada2526.CoreTypes;

namespace Armada2526.FrontEnd
{
	/// <summary>
	/// Asks for the setup of a new single player game: how many players, and either a random map
	/// of a given size or one of the saved maps (the game's own and the user's).
	/// </summary>
	class NewSPGameDialog : Form
	{
		private const string standardMapDir = "Scenarios\\Maps";
		/// <summary>
		/// Marks the user's maps in the list; FullMapPath strips it to choose the user map folder.
		/// </summary>
		private const string customString = "Custom:";

		public NewSPGameDialog()
		{
			InitializeComponent();
			okButton.Text = StringDB.LOC[1696];
			cancelButton.Text = StringDB.LOC[1697];

			numPlayersBox.Minimum = 2;
			// Math.Max keeps the maximum at or above the minimum of 2, even when fewer factions
			// exist.
			numPlayersBox.Maximum = Math.Max(2, Faction.MaxFactions);
			// Clamped because a NumericUpDown throws when given a value outside its range; a saved
			// count of 1 becomes 2.
			numPlayersBox.Value = Math.Min(Math.Max(Properties.Settings.Default.CGNumPlayers, numPlayersBox.Minimum), numPlayersBox.Maximum);

			widthBox.Maximum = Properties.Settings.Default.MaxMapDimension;
			heightBox.Maximum = Properties.Settings.Default.MaxMapDimension;
			// The designer sets the minimum to 12, so a saved width of 8 becomes 12.
			widthBox.Value = Math.Min(Math.Max(Properties.Settings.Default.CGMapWidth, widthBox.Minimum), widthBox.Maximum);
			heightBox.Value = Math.Min(Math.Max(Properties.Settings.Default.CGMapHeight, heightBox.Minimum), heightBox.Maximum);

			FillMapBox();
		}

		private void FillMapBox()
		{
			mapBox.Items.Add(StringDB.LOC[99]);

			string mapPath = Armada.GetExpansionOrBaseFolder(standardMapDir);
			foreach (string f in Directory.GetFiles(mapPath, "*." + Armada.MapExtension))
				mapBox.Items.Add(Path.GetFileNameWithoutExtension(f));
			foreach (string f in Directory.GetFiles(Armada.UserMapPath, "*." + Armada.MapExtension))
				mapBox.Items.Add(customString + Path.GetFileNameWithoutExtension(f));
			// The handler is already wired, so this selection also enables the size boxes.
			mapBox.SelectedIndex = 0;
		}

		private void mapBox_SelectedIndexChanged(object sender, EventArgs e)
		{
			// The size only applies to a random map.
			widthBox.Enabled = RandomMap;
			heightBox.Enabled = RandomMap;
		}

		#region Properties

		public int NumPlayers
		{
			get { return (int)numPlayersBox.Value; }
		}

		/// <summary>
		/// True when the first entry, a random map, is chosen.
		/// </summary>
		public bool RandomMap
		{
			// A selection of -1 (nothing chosen) also counts as random.
			get { return mapBox.SelectedIndex <= 0; }
		}

		public Size MapSize
		{
			get { return new Size((int)widthBox.Value, (int)heightBox.Value); }
		}

		/// <summary>
		/// The file of the chosen saved map.
		/// </summary>
		public string FullMapPath
		{
			get
			{
				string s = mapBox.SelectedItem.ToString();
				// For example, "Custom:Islands" becomes Islands with the map extension in the user
				// map folder.
				if (s.StartsWith(customString))
				{
					s = s.Substring(customString.Length);
					return Path.Combine(Armada.UserMapPath, s + "." + Armada.MapExtension);
				}
				return Path.Combine(Armada.GetExpansionOrBaseFolder(standardMapDir), s + "." + Armada.MapExtension);
			}
		}

		#endregion

		#region Windows Form Designer generated code

		private void InitializeComponent()
		{
			this.numPlayersLabel = new System.Windows.Forms.Label();
			this.numPlayersBox = new System.Windows.Forms.NumericUpDown();
			this.mapLabel = new System.Windows.Forms.Label();
			this.mapBox = new System.Windows.Forms.ComboBox();
			this.widthLabel = new System.Windows.Forms.Label();
			this.widthBox = new System.Windows.Forms.NumericUpDown();
			this.heightLabel = new System.Windows.Forms.Label();
			this.heightBox = new System.Windows.Forms.NumericUpDown();
			this.okButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			((System.ComponentModel.ISupportInitialize)(this.numPlayersBox)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.widthBox)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.heightBox)).BeginInit();
			this.SuspendLayout();
			// 
			// numPlayersLabel
			// 
			this.numPlayersLabel.AutoSize = true;
			this.numPlayersLabel.Location = new System.Drawing.Point(16, 19);
			this.numPlayersLabel.Name = "numPlayersLabel";
			this.numPlayersLabel.Text = "Players";
			// 
			// numPlayersBox
			// 
			this.numPlayersBox.Location = new System.Drawing.Point(112, 16);
			this.numPlayersBox.Name = "numPlayersBox";
			this.numPlayersBox.Size = new System.Drawing.Size(80, 20);
			this.numPlayersBox.TabIndex = 0;
			// 
			// mapLabel
			// 
			this.mapLabel.AutoSize = true;
			this.mapLabel.Location = new System.Drawing.Point(16, 51);
			this.mapLabel.Name = "mapLabel";
			this.mapLabel.Text = "Map";
			// 
			// mapBox
			// 
			this.mapBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.mapBox.Location = new System.Drawing.Point(112, 48);
			this.mapBox.Name = "mapBox";
			this.mapBox.Size = new System.Drawing.Size(160, 21);
			this.mapBox.TabIndex = 1;
			this.mapBox.SelectedIndexChanged += new System.EventHandler(this.mapBox_SelectedIndexChanged);
			// 
			// widthLabel
			// 
			this.widthLabel.AutoSize = true;
			this.widthLabel.Location = new System.Drawing.Point(16, 83);
			this.widthLabel.Name = "widthLabel";
			this.widthLabel.Text = "Width";
			// 
			// widthBox
			// 
			this.widthBox.Location = new System.Drawing.Point(112, 80);
			this.widthBox.Minimum = new decimal(new int[] { 12, 0, 0, 0 });
			this.widthBox.Name = "widthBox";
			this.widthBox.Size = new System.Drawing.Size(80, 20);
			this.widthBox.TabIndex = 2;
			this.widthBox.Value = new decimal(new int[] { 12, 0, 0, 0 });
			// 
			// heightLabel
			// 
			this.heightLabel.AutoSize = true;
			this.heightLabel.Location = new System.Drawing.Point(16, 115);
			this.heightLabel.Name = "heightLabel";
			this.heightLabel.Text = "Height";
			// 
			// heightBox
			// 
			this.heightBox.Location = new System.Drawing.Point(112, 112);
			this.heightBox.Minimum = new decimal(new int[] { 12, 0, 0, 0 });
			this.heightBox.Name = "heightBox";
			this.heightBox.Size = new System.Drawing.Size(80, 20);
			this.heightBox.TabIndex = 3;
			this.heightBox.Value = new decimal(new int[] { 12, 0, 0, 0 });
			// 
			// okButton
			// 
			this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.okButton.Location = new System.Drawing.Point(197, 156);
			this.okButton.Name = "okButton";
			this.okButton.Size = new System.Drawing.Size(75, 23);
			this.okButton.TabIndex = 4;
			this.okButton.Text = "OK";
			this.okButton.UseVisualStyleBackColor = true;
			// 
			// cancelButton
			// 
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(16, 156);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(75, 23);
			this.cancelButton.TabIndex = 5;
			this.cancelButton.Text = "Cancel";
			this.cancelButton.UseVisualStyleBackColor = true;
			// 
			// NewSPGameDialog
			// 
			this.AcceptButton = this.okButton;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(292, 196);
			this.ControlBox = false;
			this.Controls.Add(this.numPlayersLabel);
			this.Controls.Add(this.numPlayersBox);
			this.Controls.Add(this.mapLabel);
			this.Controls.Add(this.mapBox);
			this.Controls.Add(this.widthLabel);
			this.Controls.Add(this.widthBox);
			this.Controls.Add(this.heightLabel);
			this.Controls.Add(this.heightBox);
			this.Controls.Add(this.cancelButton);
			this.Controls.Add(this.okButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "NewSPGameDialog";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "New Game";
			((System.ComponentModel.ISupportInitialize)(this.numPlayersBox)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.widthBox)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.heightBox)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion

		private System.Windows.Forms.Label numPlayersLabel;
		private System.Windows.Forms.NumericUpDown numPlayersBox;
		private System.Windows.Forms.Label mapLabel;
		private System.Windows.Forms.ComboBox mapBox;
		private System.Windows.Forms.Label widthLabel;
		private System.Windows.Forms.NumericUpDown widthBox;
		private System.Windows.Forms.Label heightLabel;
		private System.Windows.Forms.NumericUpDown heightBox;
		private System.Windows.Forms.Button okButton;
		private System.Windows.Forms.Button cancelButton;
	}
}

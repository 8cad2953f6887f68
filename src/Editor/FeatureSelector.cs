/*
 * Editor dialog for choosing which system features a star has. The constructor localizes the
 * labels and fills five checked lists from SystemFeature.Features, sorted by MoonGroup and
 * pre-checked when the star already holds the feature. It then wires the shared handlers. In each
 * of the four group lists only one item can stay checked, and selecting an item in any list shows
 * its effect descriptions in the read-only text box. On OK, the star's discovered and undiscovered
 * feature lists are rebuilt from every checked item.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Armada2526.CoreGame;
using Cydato;

namespace Armada2526.Editor
{
    class FeatureSelector : Form
    {
        private System.ComponentModel.IContainer components;

        private Button okButton;
        private Button cancelButton;
        private CheckedListBox generalBox;
        private CheckedListBox group1Box;
        private CheckedListBox group3Box;
        private CheckedListBox group2Box;
        private CheckedListBox group4Box;
        private Label GeneralItemsLabel;
        private Label group1Label;
        private Label group2Label;
        private Label group3label;
        private Label group4label;
        private TextBox textBox1;
        /// <summary>
        /// The star being edited. It is read by InitChoices and its feature lists are rewritten in
        /// okButton_Click.
        /// </summary>
        Star star;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.okButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.generalBox = new System.Windows.Forms.CheckedListBox();
            this.group1Box = new System.Windows.Forms.CheckedListBox();
            this.group3Box = new System.Windows.Forms.CheckedListBox();
            this.group2Box = new System.Windows.Forms.CheckedListBox();
            this.group4Box = new System.Windows.Forms.CheckedListBox();
            this.GeneralItemsLabel = new System.Windows.Forms.Label();
            this.group1Label = new System.Windows.Forms.Label();
            this.group2Label = new System.Windows.Forms.Label();
            this.group3label = new System.Windows.Forms.Label();
            this.group4label = new System.Windows.Forms.Label();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // okButton
            // 
            this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.okButton.Location = new System.Drawing.Point(634, 309);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(75, 23);
            this.okButton.TabIndex = 0;
            this.okButton.Text = "OK";
            this.okButton.UseVisualStyleBackColor = true;
            this.okButton.Click += new System.EventHandler(this.okButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(529, 309);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 1;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            // 
            // generalBox
            // 
            this.generalBox.CheckOnClick = true;
            this.generalBox.FormattingEnabled = true;
            this.generalBox.Location = new System.Drawing.Point(12, 13);
            this.generalBox.Name = "generalBox";
            this.generalBox.Size = new System.Drawing.Size(234, 319);
            this.generalBox.TabIndex = 2;
            // 
            // group1Box
            // 
            this.group1Box.CheckOnClick = true;
            this.group1Box.FormattingEnabled = true;
            this.group1Box.Location = new System.Drawing.Point(270, 13);
            this.group1Box.Name = "group1Box";
            this.group1Box.Size = new System.Drawing.Size(202, 94);
            this.group1Box.TabIndex = 3;
            this.group1Box.ThreeDCheckBoxes = true;
            // 
            // group3Box
            // 
            this.group3Box.CheckOnClick = true;
            this.group3Box.FormattingEnabled = true;
            this.group3Box.Location = new System.Drawing.Point(270, 151);
            this.group3Box.Name = "group3Box";
            this.group3Box.Size = new System.Drawing.Size(202, 94);
            this.group3Box.TabIndex = 4;
            // 
            // group2Box
            // 
            this.group2Box.CheckOnClick = true;
            this.group2Box.FormattingEnabled = true;
            this.group2Box.Location = new System.Drawing.Point(507, 13);
            this.group2Box.Name = "group2Box";
            this.group2Box.Size = new System.Drawing.Size(208, 94);
            this.group2Box.TabIndex = 5;
            // 
            // group4Box
            // 
            this.group4Box.CheckOnClick = true;
            this.group4Box.FormattingEnabled = true;
            this.group4Box.Location = new System.Drawing.Point(507, 151);
            this.group4Box.Name = "group4Box";
            this.group4Box.Size = new System.Drawing.Size(202, 94);
            this.group4Box.TabIndex = 6;
            // 
            // GeneralItemsLabel
            // 
            this.GeneralItemsLabel.AutoSize = true;
            this.GeneralItemsLabel.Location = new System.Drawing.Point(13, 339);
            this.GeneralItemsLabel.Name = "GeneralItemsLabel";
            this.GeneralItemsLabel.Size = new System.Drawing.Size(72, 13);
            this.GeneralItemsLabel.TabIndex = 7;
            this.GeneralItemsLabel.Text = "General Items";
            // 
            // group1Label
            // 
            this.group1Label.AutoSize = true;
            this.group1Label.Location = new System.Drawing.Point(267, 114);
            this.group1Label.Name = "group1Label";
            this.group1Label.Size = new System.Drawing.Size(73, 13);
            this.group1Label.TabIndex = 8;
            this.group1Label.Text = "Group 1 Items";
            // 
            // group2Label
            // 
            this.group2Label.AutoSize = true;
            this.group2Label.Location = new System.Drawing.Point(507, 114);
            this.group2Label.Name = "group2Label";
            this.group2Label.Size = new System.Drawing.Size(73, 13);
            this.group2Label.TabIndex = 9;
            this.group2Label.Text = "Group 2 Items";
            // 
            // group3label
            // 
            this.group3label.AutoSize = true;
            this.group3label.Location = new System.Drawing.Point(267, 252);
            this.group3label.Name = "group3label";
            this.group3label.Size = new System.Drawing.Size(73, 13);
            this.group3label.TabIndex = 10;
            this.group3label.Text = "Group 3 Items";
            // 
            // group4label
            // 
            this.group4label.AutoSize = true;
            this.group4label.Location = new System.Drawing.Point(507, 252);
            this.group4label.Name = "group4label";
            this.group4label.Size = new System.Drawing.Size(73, 13);
            this.group4label.TabIndex = 11;
            this.group4label.Text = "Group 4 Items";
            // 
            // textBox1
            // 
            this.textBox1.Location = new System.Drawing.Point(270, 284);
            this.textBox1.Multiline = true;
            this.textBox1.Name = "textBox1";
            this.textBox1.ReadOnly = true;
            this.textBox1.Size = new System.Drawing.Size(202, 68);
            this.textBox1.TabIndex = 12;
            this.textBox1.Text = "One item from each group may be selected and up to 4 items from the general list." +
                "";
            // 
            // FeatureSelector
            // 
            this.AcceptButton = this.okButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.CausesValidation = false;
            this.ClientSize = new System.Drawing.Size(738, 378);
            this.Controls.Add(this.textBox1);
            this.Controls.Add(this.group4label);
            this.Controls.Add(this.group3label);
            this.Controls.Add(this.group2Label);
            this.Controls.Add(this.group1Label);
            this.Controls.Add(this.GeneralItemsLabel);
            this.Controls.Add(this.group4Box);
            this.Controls.Add(this.group2Box);
            this.Controls.Add(this.group3Box);
            this.Controls.Add(this.group1Box);
            this.Controls.Add(this.generalBox);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.okButton);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FeatureSelector";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Select System Features";
            this.Load += new System.EventHandler(this.FeatureSelector_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        public FeatureSelector(Star s)
        {
            InitializeComponent();

            Text = StringDB.LOC[1756];
            okButton.Text = StringDB.LOC[1696];
            cancelButton.Text = StringDB.LOC[1697];


            GeneralItemsLabel.Text = StringDB.LOC[1757];
            group1Label.Text = StringDB.LOC[1758];
            group2Label.Text = StringDB.LOC[1759];
            group3label.Text = StringDB.LOC[1760];
            group4label.Text = StringDB.LOC[1761];


            // A null item shows the hint text, a localized format string with 4 substituted.
            SetTextBoxText(null);

            star = s;
            // Must run after star is assigned, because InitChoices reads the star's feature lists.
            InitChoices();  
            // One handler serves all four group lists. generalBox gets no ItemCheck handler, so
            // its checks are not limited here.
            group1Box.ItemCheck += new ItemCheckEventHandler(group1Box_ItemCheck);
            group2Box.ItemCheck += new ItemCheckEventHandler(group1Box_ItemCheck);
            group3Box.ItemCheck += new ItemCheckEventHandler(group1Box_ItemCheck);
            group4Box.ItemCheck += new ItemCheckEventHandler(group1Box_ItemCheck);

            group1Box.SelectedIndexChanged += new EventHandler(group1Box_SelectedIndexChanged);
            group2Box.SelectedIndexChanged += new EventHandler(group1Box_SelectedIndexChanged);
            group3Box.SelectedIndexChanged += new EventHandler(group1Box_SelectedIndexChanged);
            group4Box.SelectedIndexChanged += new EventHandler(group1Box_SelectedIndexChanged);
            generalBox.SelectedIndexChanged += new EventHandler(group1Box_SelectedIndexChanged);



        }

        void group1Box_SelectedIndexChanged(object sender, EventArgs e)
        {
            CheckedListBox clb = sender as CheckedListBox;
            // SelectedItem is null when nothing is selected, which makes SetTextBoxText fall back
            // to the hint text.
            SystemFeature item = clb.SelectedItem as SystemFeature;

            SetTextBoxText(item);
        }

        private void SetTextBoxText(SystemFeature item)
        {
            if (item == null)
                textBox1.Text = string.Format(StringDB.LOC[1762], 4) + "";
            else
            {
                string result = "";
                // Each effect description goes on its own line. A feature with no effects leaves
                // the box empty.
                foreach (SystemFeature.Effect x in item.Effects)
                {
                    result += x.Description + "\r\n";
                }

                textBox1.Text = result;
            }
        }

        void group1Box_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            CheckedListBox clb = sender as CheckedListBox;

            //allow only one check in each group
            if ((e.NewValue == CheckState.Checked) && (e.CurrentValue != CheckState.Checked))
            {
                for(int i = 0; i < clb.Items.Count; i++)
                {
                    if (i != e.Index)
                        clb.SetItemChecked(i, false);
                }
            }
        }

        private void InitChoices()
        {
            // Redraw is suspended while the lists fill, and each BeginUpdate is paired with an
            // EndUpdate below.
            generalBox.BeginUpdate();
            group1Box.BeginUpdate();
            group2Box.BeginUpdate();
            group3Box.BeginUpdate();
            group4Box.BeginUpdate();

            bool discovered;

            foreach (SystemFeature item in SystemFeature.Features)
            {
                //init what has been discovered
                discovered = star.DiscoveredFeatures.Contains(item) || star.UndiscoveredFeatures.Contains(item);

                //decide which list the item is in
                switch (item.MoonGroup)
                {
                    case 0:
                        generalBox.Items.Add(item, discovered); continue;
                    case 1:
                        group1Box.Items.Add(item, discovered); continue;
                    case 2:
                        group2Box.Items.Add(item, discovered); continue;
                    case 3:
                        group3Box.Items.Add(item, discovered); continue;
                    case 4:
                        group4Box.Items.Add(item, discovered); continue;
                }


                generalBox.Items.Add(item, discovered);
            }

            generalBox.EndUpdate();
            group1Box.EndUpdate();
            group2Box.EndUpdate();
            group3Box.EndUpdate();
            group4Box.EndUpdate();
        }

        private void FeatureSelector_Load(object sender, EventArgs e)
        {

        }


        void okButton_Click(object sender, EventArgs e)
        {
            // Clearing first drops unchecked features. It also means a feature's discovered state
            // comes only from DefaultsToDiscovered, not from where it sat before: a feature that
            // was undiscovered but defaults to discovered moves to DiscoveredFeatures.
            star.DiscoveredFeatures.Clear();
            star.UndiscoveredFeatures.Clear();

            foreach (SystemFeature item in generalBox.CheckedItems)
            {
                if (item.DefaultsToDiscovered)
                    star.DiscoveredFeatures.Add(item);
                else
                    star.UndiscoveredFeatures.Add(item);
            }

            foreach (SystemFeature item in group1Box.CheckedItems)
            {
                if (item.DefaultsToDiscovered)
                    star.DiscoveredFeatures.Add(item);
                else
                    star.UndiscoveredFeatures.Add(item);
            }

            foreach (SystemFeature item in group2Box.CheckedItems)
            {
                if (item.DefaultsToDiscovered)
                    star.DiscoveredFeatures.Add(item);
                else
                    star.UndiscoveredFeatures.Add(item);
            }

            foreach (SystemFeature item in group3Box.CheckedItems)
            {
                if (item.DefaultsToDiscovered)
                    star.DiscoveredFeatures.Add(item);
                else
                    star.UndiscoveredFeatures.Add(item);
            }

            foreach (SystemFeature item in group4Box.CheckedItems)
            {
                if (item.DefaultsToDiscovered)
                    star.DiscoveredFeatures.Add(item);
                else
                    star.UndiscoveredFeatures.Add(item);
            }
        }


    }
}

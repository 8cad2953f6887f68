/*
 * A panel that lets the user pick either a randomly generated star map or a saved map file, and
 * set the random map's size, density and generation algorithm. Its controls are laid out from the
 * panel's descriptor and seeded from saved settings. The size preset combo and the width/height
 * spinners keep each other in step through their change handlers, with a guard flag stopping them
 * from triggering each other in a loop. Choosing a saved map disables the random-map controls and
 * shows that file's dimensions. CreateMap passes either the random-map parameters or the loaded
 * map to a NewGame, and SaveSettings writes the choices back to settings.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

using Armada2526.SharedUI;
using Armada2526.Editor;
using Armada2526.Campaign;
using Armada2526.Properties;
using Cydato;

namespace Armada2526.FrontEnd
{
    internal class MapControl : DescriptorPanel
    {
        /// <summary>
        /// Always item 0 of mapBox, so index 0 means "generate a random map" everywhere in this
        /// class.
        /// </summary>
        private string randomName = StringDB.LOC[99];

        private ComboBox mapBox;
        /// <summary>
        /// Prefix that marks entries from the user map folder, both in the combo and in the saved
        /// CGMapName setting.
        /// </summary>
        private const string customString = "Custom:";
        private const string standardMapDir = @"Scenarios\Maps";

        private ComboBox sizeBox;
        private ComboBox densityBox;
        private ComboBox algorithmBox;
        /// <summary>
        /// suppresses width/height change handling while the values are set from sizeBox
        /// </summary>
        private bool ignoreSizeChange=false;
        /// <summary>
        /// Parallel to mapSizeNames: sizeBox item i is preset i. A single extra item after the last
        /// preset stands for a size that matches no preset.
        /// </summary>
        private Size[] defaultMapSizes = new Size[]{
            new Size(40, 40),
            new Size(75, 50),
            new Size(80, 80), 
            new Size(120, 80), 
            new Size(120, 120),
            new Size(170, 170), 
            new Size(250, 250)
        };
        
       string[] mapSizeNames = new string[]{
            StringDB.LOC[100],
            StringDB.LOC[101],
            StringDB.LOC[102],
            StringDB.LOC[103],
            StringDB.LOC[104],
            StringDB.LOC[105],
           StringDB.LOC[106]
        };

        private NumericUpDown widthBox;
        private NumericUpDown heightBox;

        /// <summary>
        /// Turns the selected entry into a file path. For example, "Custom:Nebula" becomes
        /// UserMapPath\Nebula.2526stm, while "Nebula" resolves under the expansion-or-base
        /// Scenarios\Maps folder.
        /// </summary>
        public string FullMapPath
        {
            get
            {
                string s = mapBox.SelectedItem.ToString();
                if (s.StartsWith(customString))
                {
                    s = s.Substring(customString.Length);
                    return Path.Combine(Armada.UserMapPath, s + ".2526stm");
                }
                else
                {
                    string basePath = Armada.GetExpansionOrBaseFolder(standardMapDir);
                    return Path.Combine(basePath, s + ".2526stm");
                }
            }
        }

        public MapControl() : base("CustomGame\\MapPanel")
        {
            SuspendLayout();

            CommonUI.TextStyle unitTextStyle = Descriptor.GetTextStyle("BoxStyle");
            CommonUI.ColorSet unitTextFillColor = Descriptor.GetColor("BoxColor");

            mapBox = new ComboBox();
            mapBox.Bounds = Descriptor.GetArea("MapBox");
            mapBox.Font = unitTextStyle.font;
            mapBox.ForeColor = unitTextStyle.color;
            mapBox.BackColor = unitTextFillColor.color;
            mapBox.FlatStyle = FlatStyle.Flat;
            Controls.Add(mapBox);

            sizeBox = new ComboBox();
            sizeBox.Bounds = Descriptor.GetArea("SizeBox");
            sizeBox.Font = unitTextStyle.font;
            sizeBox.ForeColor = unitTextStyle.color;
            sizeBox.BackColor = unitTextFillColor.color;
            sizeBox.FlatStyle = FlatStyle.Flat;
            FillSizeBox();
            Controls.Add(sizeBox);

            densityBox = new ComboBox();
            densityBox.Bounds = Descriptor.GetArea("DensityBox");
            densityBox.Font = unitTextStyle.font;
            densityBox.ForeColor = unitTextStyle.color;
            densityBox.BackColor = unitTextFillColor.color;
            densityBox.FlatStyle = FlatStyle.Flat;
            FillDensityBox();
            Controls.Add(densityBox);

            algorithmBox = new ComboBox();
            algorithmBox.Bounds = Descriptor.GetArea("AlgorithmBox");
            algorithmBox.Font = unitTextStyle.font;
            algorithmBox.ForeColor = unitTextStyle.color;
            algorithmBox.BackColor = unitTextFillColor.color;
            algorithmBox.FlatStyle = FlatStyle.Flat;
            FillAlgorithmBox();
            Controls.Add(algorithmBox);

            widthBox = new NumericUpDown();
            widthBox.Bounds = Descriptor.GetArea("WidthBox");
            widthBox.Font = unitTextStyle.font;
            widthBox.ForeColor = unitTextStyle.color;
            widthBox.BackColor = unitTextFillColor.color;
            widthBox.BorderStyle = BorderStyle.FixedSingle;
            widthBox.Maximum = Settings.Default.MaxMapDimension;
            widthBox.Minimum = 12;
            Controls.Add(widthBox);

            heightBox = new NumericUpDown();
            heightBox.Bounds = Descriptor.GetArea("HeightBox");
            heightBox.Font = unitTextStyle.font;
            heightBox.ForeColor = unitTextStyle.color;
            heightBox.BackColor = unitTextFillColor.color;
            heightBox.BorderStyle = BorderStyle.FixedSingle;
            heightBox.Maximum = Settings.Default.MaxMapDimension;
            heightBox.Minimum = 12;
            Controls.Add(heightBox);
            // Saved values are capped at the spinner maximum because the setting may exceed the
            // current MaxMapDimension.
            heightBox.Value = Math.Min(Settings.Default.CGMapHeight, heightBox.Maximum);
            widthBox.Value = Math.Min(Settings.Default.CGMapWidth, widthBox.Maximum);

            // Runs before the handlers are attached, so matching the stored size to a preset does
            // not write the preset's values back into the spinners.
            SetSizeFromWidthAndHeight();
            heightBox.ValueChanged += new EventHandler(heightBox_ValueChanged);
            widthBox.ValueChanged += new EventHandler(widthBox_ValueChanged);
            sizeBox.SelectedIndexChanged += new EventHandler(sizeBox_SelectedIndexChanged);
            mapBox.SelectedIndexChanged += new EventHandler(mapBox_SelectedIndexChanged);
            // Filled after the handlers are attached, so the initial selection runs
            // mapBox_SelectedIndexChanged and sets the enabled state and dimensions for the
            // restored map.
            FillMapBox();

            ResumeLayout();
        }

        private void mapBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Only the random entry keeps the size, density and algorithm controls editable. A
            // saved map fixes its own layout.
            bool enable = mapBox.SelectedIndex == 0;
            sizeBox.Enabled = enable;
            densityBox.Enabled = enable;
            algorithmBox.Enabled = enable;
            widthBox.Enabled = enable;
            heightBox.Enabled = enable;
            if (enable)
            {
                widthBox.Maximum = Settings.Default.MaxMapDimension;
                heightBox.Maximum = Settings.Default.MaxMapDimension;
            }
            else
            {
                using (FileStream f = File.OpenRead(FullMapPath))
                {
                    // Maximum is raised before assigning the map's dimensions so a saved map
                    // larger than MaxMapDimension can still be shown.
                    widthBox.Maximum = 1000;
                    heightBox.Maximum = 1000;
                    StarMap m = null;

                    IFormatter formatter = new BinaryFormatter();
                    // The game's binder controls how the serialized type names in the map file are
                    // resolved during deserialization.
                    formatter.Binder = GameDataBinder.Instance;
                    m = (StarMap)formatter.Deserialize(f);
                    // Each assignment fires the spinner's ValueChanged handler, so sizeBox follows
                    // the loaded map's dimensions.
                    widthBox.Value = m.Width;
                    heightBox.Value = m.Height;
                    f.Close();
                }
            }
        }

        private void sizeBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            int index = sizeBox.SelectedIndex;
            // The extra non-preset entry has no entry in defaultMapSizes, so selecting it leaves
            // the spinners unchanged.
            if (index >= defaultMapSizes.Length)
                return;
            // Once a preset is chosen, the non-preset entry is removed. It sits after every
            // preset, so removing it does not move the current selection.
            if (sizeBox.Items.Count > defaultMapSizes.Length) sizeBox.Items.Remove(sizeBox.Items[sizeBox.Items.Count - 1]);
            SetWidthAndHeightFromSize();
        }

        private void widthBox_ValueChanged(object sender, EventArgs e)
        {
            // Set while SetWidthAndHeightFromSize writes both values, so the first write does not
            // re-match sizeBox against a half-updated pair.
            if (ignoreSizeChange) return;
            if (widthBox.Value > widthBox.Maximum) widthBox.Value = widthBox.Maximum;
            if (widthBox.Value < widthBox.Minimum) widthBox.Value = widthBox.Minimum;
            SetSizeFromWidthAndHeight();
        }

        private void heightBox_ValueChanged(object sender, EventArgs e)
        {
            if (ignoreSizeChange) return;
            if (heightBox.Value > heightBox.Maximum) heightBox.Value = heightBox.Maximum;
            if (heightBox.Value < heightBox.Minimum) heightBox.Value = heightBox.Minimum;
            SetSizeFromWidthAndHeight();
        }

        /// <summary>
        /// Selects the preset whose dimensions equal both spinners, otherwise a single non-preset
        /// entry. Examples: 80x80 selects index 2; 100x90 matches nothing, so LOC[91] is appended
        /// once and selected. If sizeBox's handler is attached, a preset match re-applies that
        /// preset's values, which equal the current ones.
        /// </summary>
        private void SetSizeFromWidthAndHeight()
        {
            for (int i = 0; i < defaultMapSizes.Length; i++)
            {
                if (defaultMapSizes[i].Width == widthBox.Value && defaultMapSizes[i].Height == heightBox.Value)
                {
                    if (sizeBox.Items.Count > defaultMapSizes.Length)
                    {
                        // Rebuilding the list drops the non-preset entry. FillSizeBox reselects
                        // index 3, which the next line overrides.
                        sizeBox.Items.Clear();
                        FillSizeBox();
                    }
                    sizeBox.SelectedIndex = i;
                    return;
                }
            }

            // Adds the non-preset entry only if it is not already there, so repeated edits never
            // stack extra items.
            if (sizeBox.Items.Count == defaultMapSizes.Length)
            {  
                sizeBox.Items.Add(StringDB.LOC[91]);
            }
            sizeBox.SelectedIndex = sizeBox.Items.Count - 1;
            return;
        }

        private void SetWidthAndHeightFromSize()
        {
            ignoreSizeChange = true;
            int i = sizeBox.SelectedIndex;
            widthBox.Value = defaultMapSizes[i].Width;
            heightBox.Value = defaultMapSizes[i].Height;
            ignoreSizeChange = false;
        }

        private void FillAlgorithmBox()
        {
            // One item per enum value in order, so the combo index later serves as the enum value
            // in CreateMap. The last algorithm is the default unless the saved index is in range.
            for (StarMapGenerator.Algorithm algorithm = StarMapGenerator.Algorithm.CONSTANT; algorithm <= StarMapGenerator.Algorithm.DENSE_IN_CENTRE2; algorithm++)
            {
                algorithmBox.Items.Add(StarMapGenerator.AlgorithmName(algorithm));
                if (algorithm == StarMapGenerator.Algorithm.DENSE_IN_CENTRE2)
                    algorithmBox.SelectedIndex = algorithmBox.Items.Count - 1;
            }
            if (Settings.Default.CGAlgorithm < algorithmBox.Items.Count)
            {
                algorithmBox.SelectedIndex = Settings.Default.CGAlgorithm;
            }
        }

        private void FillDensityBox()
        {
            // Same index-to-enum mapping as the algorithm box. NORMAL is preselected, then
            // replaced by the saved density index.
            for (StarMapGenerator.Density density = StarMapGenerator.Density.VERY_SPARSE; density <= StarMapGenerator.Density.VERY_DENSE; density++)
            {
                densityBox.Items.Add(StarMapGenerator.DensityName(density));
                if (density == StarMapGenerator.Density.NORMAL)
                    densityBox.SelectedIndex = densityBox.Items.Count - 1;
            }
            densityBox.SelectedIndex = Settings.Default.CGDensity;
        }

        private void FillSizeBox()
        {
            for (int i = 0; i < defaultMapSizes.Length; i++)
            {
                // Label is the preset name followed by width, separator text and height.
                string s = mapSizeNames[i] + " " + defaultMapSizes[i].Width + StringDB.LOC[92] + defaultMapSizes[i].Height;
                sizeBox.Items.Add(s);
            }
            // Default preset 120x80, replaced once the spinners are matched against the presets.
            sizeBox.SelectedIndex = 3;
        }

        private void FillMapBox()
        {
            mapBox.Items.Add(randomName);

            string mapPath = Armada.GetExpansionOrBaseFolder(standardMapDir);
            // Only the file names without extension are listed. FullMapPath adds the folder and
            // extension back.
            string[] filenames = Directory.GetFiles(mapPath, "*.2526stm");
            foreach (string f in filenames)
            {
                string s = Path.GetFileNameWithoutExtension(f);
                mapBox.Items.Add(s);
            }

            filenames = Directory.GetFiles(Armada.UserMapPath, "*.2526stm");
            foreach (string f in filenames)
            {
                string s = Path.GetFileNameWithoutExtension(f);
                mapBox.Items.Add(customString + s);
            }

            mapBox.SelectedIndex = 0;
            // CGMapName holds the display string, including any "Custom:" prefix, so a previously
            // chosen user map is found again. A name that no longer exists falls back to the
            // random entry.
            int index = mapBox.Items.IndexOf(Settings.Default.CGMapName);
            if (index == -1)
            {
                mapBox.SelectedIndex = 0;
            }
            else
            {
                mapBox.SelectedIndex = index;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            Graphics g = e.Graphics;

            CommonUI.TextStyle unitTextStyle = Descriptor.GetTextStyle("TitleStyle");
            Point p = Descriptor.GetPoint("TitlePos");
            // All labels are drawn directly onto the panel at descriptor positions rather than
            // created as label controls.
            g.DrawString(StringDB.LOC[93], unitTextStyle.font, unitTextStyle.brush, p);


            unitTextStyle = Descriptor.GetTextStyle("LabelStyle");
            p = Descriptor.GetPoint("MapBoxLabelPos");
            g.DrawString(StringDB.LOC[93], unitTextStyle.font, unitTextStyle.brush, p);

            p = Descriptor.GetPoint("DensityBoxLabelPos");
            g.DrawString(StringDB.LOC[94], unitTextStyle.font, unitTextStyle.brush, p);

            p = Descriptor.GetPoint("AlgorithmBoxLabelPos");
            g.DrawString(StringDB.LOC[95], unitTextStyle.font, unitTextStyle.brush, p);

            p = Descriptor.GetPoint("SizeBoxLabelPos");
            g.DrawString(StringDB.LOC[96], unitTextStyle.font, unitTextStyle.brush, p);

            p = Descriptor.GetPoint("WidthBoxLabelPos");
            g.DrawString(StringDB.LOC[97], unitTextStyle.font, unitTextStyle.brush, p);

            p = Descriptor.GetPoint("HeightBoxLabelPos");
            g.DrawString(StringDB.LOC[98], unitTextStyle.font, unitTextStyle.brush, p);
        }

        /// <summary>
        /// Returns false if the saved map cannot be loaded. Otherwise it returns whatever NewGame
        /// reports for the random or fixed setup.
        /// </summary>
        internal bool CreateMap(NewGame ng)
        {
            if (mapBox.SelectedIndex == 0)
            {
                Size s = new Size((int)widthBox.Value,(int)heightBox.Value);
                // Casts the combo index to the enum, relying on the one-item-per-value fill order
                // of FillAlgorithmBox and FillDensityBox.
                StarMapGenerator.Algorithm a = (StarMapGenerator.Algorithm)algorithmBox.SelectedIndex;
                StarMapGenerator.Density d = (StarMapGenerator.Density)densityBox.SelectedIndex;
                return (ng.CreateRandomMap(s, a, d));
            }
            else
            {
                StarMap m;
                try { m = StarMap.LoadMap(FullMapPath); }
                catch { return false;}
                // Advances the progress display by 20 after a successful load, before the fixed
                // map is handed to NewGame.
                Armada.Form.TickProgress(20.0f);
                return ng.SetupFixedMap(m); 
            }
        }

        internal void SaveSettings()
        {
            // Stores the display string rather than the index, so FillMapBox can find the entry by
            // name even if the map list changes.
            Settings.Default.CGMapName = (string)mapBox.Items[mapBox.SelectedIndex];
            Settings.Default.CGDensity = densityBox.SelectedIndex;
            Settings.Default.CGAlgorithm = algorithmBox.SelectedIndex;
            // When a saved map is selected, these hold that map's dimensions, not a value the user
            // typed.
            Settings.Default.CGMapWidth = (int)widthBox.Value;
            Settings.Default.CGMapHeight = (int)heightBox.Value;
        }

        /// <summary>
        /// Reflects the spinners, which show the loaded map's dimensions when a saved map is
        /// selected.
        /// </summary>
        public Size GetMapSize()
        {
            return new Size((int)widthBox.Value, (int)heightBox.Value);
        }
    }
}

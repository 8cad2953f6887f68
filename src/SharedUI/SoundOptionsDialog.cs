/*
 * Lets the player change sound volumes, quality and output provider in a dialog laid out from a
 * panel descriptor. The constructor creates the buttons, sliders and provider list, then
 * SetControlValues copies the current SoundManager state into them while the settingValues flag is
 * raised. Volume sliders are inverted and use positions 0 to 90, so the top of a slider is full
 * volume. Volume changes are written to the application settings. Quality and provider changes go
 * to SoundManager followed by a Restart, and the defaults button resets SoundManager and reloads
 * every control.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;
using Armada2526;
using Armada2526.Sound;
using Cydato;
using Cydato.Forms;

namespace Armada2526.SharedUI
{
    class SoundOptionsDialog : DescriptorDialog
    {
        ImageButton closeButton;
        ImageButton defaultsButton;

        Cydato.Forms.CustomVScrollBar masterVolume;
        Cydato.Forms.CustomVScrollBar musicVolume;
        Cydato.Forms.CustomVScrollBar sfxVolume;
        Cydato.Forms.CustomVScrollBar uiVolume;
        Cydato.Forms.CustomVScrollBar soundQuality;
        ComboBox soundProviderList;

        /// <summary>
        /// Raised only while SetControlValues writes to the controls; the quality and provider
        /// handlers return early while it is set, so loading values into the controls does not push
        /// them back into SoundManager or trigger a Restart.
        /// </summary>
        bool settingValues;

        /// <summary>
        /// Constructor
        /// </summary>
        public SoundOptionsDialog() : base("SoundOptionsDialog")
        {
            SuspendLayout();

            InitButtons();
            InitVolumeSliders();
            InitComboBox();

            // Must run after the three Init calls, because it writes to the sliders and combo box
            // those methods create.
            SetControlValues();

            ResumeLayout();
        }

        /// <summary>
        /// Setup Volume Sliders
        /// </summary>
        void InitVolumeSliders()
        {
            // Master
            masterVolume = Descriptor.CreateVScrollBar();
            Rectangle rect = Descriptor.GetArea("MasterVolumeSliderArea");
            masterVolume.Location = rect.Location;
            // Keeps the scroll bar's own width and takes only the height from the descriptor area.
            masterVolume.Size = new Size(masterVolume.Width, rect.Height);
            // The scale allows up to 100, but SetControlValues and SliderPosToVolume treat 0 as
            // full volume and 90 as silence.
            masterVolume.Maximum = 100;
            masterVolume.LargeChange = 10;
            masterVolume.SmallChange = 1;
            masterVolume.Scroll += new ScrollEventHandler(masterVolume_Scroll);
            Controls.Add(masterVolume);

            // Music
            musicVolume = Descriptor.CreateVScrollBar();
            rect = Descriptor.GetArea("MusicVolumeSliderArea");
            musicVolume.Location = rect.Location;
            musicVolume.Size = new Size(musicVolume.Width, rect.Height);
            musicVolume.Maximum = 100;
            musicVolume.LargeChange = 10;
            musicVolume.SmallChange = 1;
            musicVolume.Scroll += new ScrollEventHandler(musicVolume_Scroll);
            Controls.Add(musicVolume);

            // SFX
            sfxVolume = Descriptor.CreateVScrollBar();
            rect = Descriptor.GetArea("SFXVolumeSliderArea");
            sfxVolume.Location = rect.Location;
            sfxVolume.Size = new Size(sfxVolume.Width, rect.Height);
            sfxVolume.Maximum = 100;
            sfxVolume.LargeChange = 10;
            sfxVolume.SmallChange = 1;
            sfxVolume.Scroll += new ScrollEventHandler(sfxVolume_Scroll);
            Controls.Add(sfxVolume);

            // UI
            uiVolume = Descriptor.CreateVScrollBar();
            rect = Descriptor.GetArea("UIVolumeSliderArea");
            uiVolume.Location = rect.Location;
            uiVolume.Size = new Size(uiVolume.Width, rect.Height);
            uiVolume.Maximum = 100;
            uiVolume.LargeChange = 10;
            uiVolume.SmallChange = 1;
            uiVolume.Scroll += new ScrollEventHandler(uiVolume_Scroll);
            Controls.Add(uiVolume);

            // Quality
            soundQuality = Descriptor.CreateVScrollBar();
            rect = Descriptor.GetArea("QualitySliderArea");
            soundQuality.Location = rect.Location;
            soundQuality.Size = new Size(soundQuality.Width, rect.Height);
            // Quality positions are flipped against Quality5 by 4 - value: position 0 maps to 4
            // and position 4 maps to 0.
            soundQuality.Maximum = 5;
            soundQuality.LargeChange = 1;
            soundQuality.SmallChange = 1;
            soundQuality.Scroll += new ScrollEventHandler(soundQuality_Scroll);
            Controls.Add(soundQuality);
        }

        /// <summary>
        /// Setup Button
        /// </summary>
        void InitButtons()
        {
            // Close Button
            closeButton = Descriptor.CreateButton("CloseButton");
            closeButton.Location = Descriptor.GetPoint("CloseButtonPos");
            closeButton.ToolTipText = StringDB.LOC[881];
            closeButton.Click += new EventHandler(closeButton_Click);
            Controls.Add(closeButton);

            // Defaults Button
            defaultsButton = Descriptor.CreateButton("DefaultButton");
            defaultsButton.Location = Descriptor.GetPoint("DefaultButtonPos");
            defaultsButton.ToolTipText = StringDB.LOC[882];
            defaultsButton.Click += new EventHandler(defaultsButton_Click);
            Controls.Add(defaultsButton);
        }

        /// <summary>
        /// Setup sound provider list
        /// </summary>
        void InitComboBox()
        {
            soundProviderList = new ComboBox();
            soundProviderList.FlatStyle = FlatStyle.Flat;
            Rectangle rect = Descriptor.GetArea("SoundProviderArea");
            soundProviderList.Location = rect.Location;
            soundProviderList.Size = rect.Size;
            CommonUI.TextStyle ts = Descriptor.GetTextStyle("ProviderSourceStyle");
            soundProviderList.Font = ts.font;
            soundProviderList.ForeColor = ts.color;
            soundProviderList.BackColor = Descriptor.GetColor("SoundProviderColor").color;
            Controls.Add(soundProviderList);
        }

        /// <summary>
        /// Set gui control values to match sound classes values
        /// </summary>
        void SetControlValues()
        {
            // Set before any control changes so that handlers fired by the changes below see it
            // and ignore them.
            settingValues = true;  // Don't change values

            // Sound Source list
            soundProviderList.Items.Clear();
            // If no option equals SoundManager.SoundSource, this loop selects nothing.
            List<string> list = SoundManager.GetSoundSourceOptions();
            foreach (string option in list)
            {
                soundProviderList.Items.Add(option);
                if (option == SoundManager.SoundSource)
                    soundProviderList.SelectedIndex = list.IndexOf(option);
            }
            // Removing before adding keeps a single subscription, even though defaultsButton_Click
            // calls this method again; removing a handler that is not attached does nothing. It is
            // attached only after the list is filled and a selection is made.
            soundProviderList.SelectedIndexChanged -= new EventHandler(soundProviderList_SelectedIndexChanged);
            soundProviderList.SelectedIndexChanged += new EventHandler(soundProviderList_SelectedIndexChanged);

            // Sound Quality
            soundQuality.Value = 4 - (int)SoundManager.SoundQuality;

            // Volumes
            uiVolume.Value = 90 - (int)(SoundManager.UIVolume * 90);
            // Volume 0.5 gives 90 - 45 = 45. The int cast truncates, so 0.333 gives 90 - 29 = 61.
            sfxVolume.Value = 90 - (int)(SoundManager.SFXVolume * 90);
            musicVolume.Value = 90 - (int)(SoundManager.MusicVolume * 90);
            masterVolume.Value = 90 - (int)(SoundManager.MasterVolume * 90);

            settingValues = false;  // Allow changing values
        }

        #region Events

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);

            // Centering happens on each show, not once at construction, so the position follows
            // the parent at the time the dialog appears.
            if (Visible == true)
                CenterToParent();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            System.Drawing.Graphics g = e.Graphics;

            // Draw title
            CommonUI.TextStyle ts = Descriptor.GetTextStyle("TitleStyle");
            string title = StringDB.LOC[1056];
            RectangleF rect = Descriptor.GetAreaF("TitleArea");
            // Each label is centred in a descriptor area; the quality end labels further down are
            // drawn right-aligned at a point.
            g.DrawString(title, ts.font, ts.brush, rect, centredFormat);

            // Draw volume slider labels
            CommonUI.TextStyle ts2 = Descriptor.GetTextStyle("LabelStyle");
            title = StringDB.LOC[1057];
            rect = Descriptor.GetAreaF("MasterVolumeSliderTextPos");
            g.DrawString(title, ts2.font, ts2.brush, rect, centredFormat);

            title = StringDB.LOC[1058];
            rect = Descriptor.GetAreaF("MusicVolumeSliderTextPos");
            g.DrawString(title, ts2.font, ts2.brush, rect, centredFormat);

            title = StringDB.LOC[1059];
            rect = Descriptor.GetAreaF("SFXVolumeSliderTextPos");
            g.DrawString(title, ts2.font, ts2.brush, rect, centredFormat);

            title = StringDB.LOC[1060];
            rect = Descriptor.GetAreaF("UIVolumeSliderTextPos");
            g.DrawString(title, ts2.font, ts2.brush, rect, centredFormat);

            // Draw quality label
            title = StringDB.LOC[1061];
            rect = Descriptor.GetAreaF("QualityLabelPos");
            g.DrawString(title, ts2.font, ts2.brush, rect, centredFormat);

            // Draw quality value labels
            CommonUI.TextStyle ts3 = Descriptor.GetTextStyle("QualityLabelStyle");
            Point p = Descriptor.GetPoint("HighLabelPos");
            title = StringDB.LOC[1062];
            // LOC[1062] is drawn at the high end and LOC[889] at the low end of the quality
            // slider.
            g.DrawString(title, ts3.font, ts3.brush, p, rightFormat);
            p = Descriptor.GetPoint("LowLabelPos");
            title = StringDB.LOC[889];
            g.DrawString(title, ts3.font, ts3.brush, p, rightFormat);

            // Draw sound provider label
            title = StringDB.LOC[1063];
            p = Descriptor.GetPoint("SoundProviderLabelPos");
            g.DrawString(title, ts2.font, ts2.brush, p);
        }

        private void closeButton_Click(object sender, EventArgs e)
        {
            // Setting DialogResult closes the dialog when it is shown modally.
            DialogResult = DialogResult.OK;
        }

        private void masterVolume_Scroll(object sender, ScrollEventArgs e)
        {
            float vol = SliderPosToVolume(masterVolume.Value);
            // The volume handlers only store the value in the settings; they do not call
            // SoundManager or Restart and do not check settingValues.
            Armada2526.Properties.Settings.Default.MasterVolume = vol;
        }

        private void sfxVolume_Scroll(object sender, ScrollEventArgs e)
        {
            float vol = SliderPosToVolume(sfxVolume.Value);
            Armada2526.Properties.Settings.Default.SFXVolume = vol;
        }

        private void musicVolume_Scroll(object sender, ScrollEventArgs e)
        {
            float vol = SliderPosToVolume(musicVolume.Value);
            Armada2526.Properties.Settings.Default.MusicVolume = vol;
        }

        private void uiVolume_Scroll(object sender, ScrollEventArgs e)
        {
            float vol = SliderPosToVolume(uiVolume.Value);
            Armada2526.Properties.Settings.Default.UIVolume = vol;
        }

        float SliderPosToVolume(int val)
        {
            // Inverse of the mapping in SetControlValues: position 45 gives 1 - 0.5 = 0.5,
            // position 0 gives 1.0 and position 90 gives 0.
            float vol = (float)val / 90.0f;
            vol = 1.0f - vol;
            return vol;
        }

        private void soundQuality_Scroll(object sender, ScrollEventArgs e)
        {
            if (settingValues == true)
                return;

            // Uses the same 4 - value flip as SetControlValues, so position 1 sets quality 3.
            // Restart is called on every accepted scroll event.
            Quality5 q = (Quality5)(4 - soundQuality.Value);
            SoundManager.SoundQuality = q;
            SoundManager.Restart();
        }

        private void defaultsButton_Click(object sender, EventArgs e)
        {
            // Defaults are applied and the sound system restarted before the controls are
            // reloaded, so SetControlValues reads the new defaults and its flag stops the reload
            // from starting a second Restart.
            SoundManager.SetDefaultValues();
            SoundManager.Restart();
            SetControlValues();
        }

        private void soundProviderList_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (settingValues == true)
                return;

            // The list holds the strings from GetSoundSourceOptions, so the selected item's text
            // is the provider name written back to SoundManager.
            string provider = soundProviderList.SelectedItem.ToString();
            SoundManager.SoundSource = provider;
            SoundManager.Restart();
        }

        #endregion
    }
}

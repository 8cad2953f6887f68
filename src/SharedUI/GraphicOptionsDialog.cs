using System;
using System.Drawing;
using System.Windows.Forms;
using Armada2526.Properties;
using Cydato;

namespace Armada2526.SharedUI
{
    /// <summary>
    /// Dialog for the graphics quality settings: one slider for each of model detail, shadows,
    /// texture effects, particle effects and engine effects, and a tick box for full screen.
    /// Changes go straight into Settings.Default and are used when the graphics are next set up;
    /// the close button only dismisses the dialog.
    /// </summary>
    class GraphicOptionsDialog : DescriptorDialog
    {
        ImageButton closeButton;
        ImageButton defaultsButton;
        ImageTickBox fullScreenBox;

        Cydato.Forms.CustomVScrollBar modelDetail;
        Cydato.Forms.CustomVScrollBar shadowQuality;
        Cydato.Forms.CustomVScrollBar textureEffectQuality;
        Cydato.Forms.CustomVScrollBar particleEffectsQuality;
        Cydato.Forms.CustomVScrollBar engineQuality;

        /// <summary>
        /// Nothing in this dialog calls Settings.Default.Save(). Each change stays in memory until
        /// some other code saves.
        /// </summary>
        public GraphicOptionsDialog() : base("GraphicOptionsDialog")
        {
            // Layout is held until every control is created and placed, so ResumeLayout lays the
            // dialog out once.
            SuspendLayout();
            InitButtons();
            InitSliders();
            // After the Init methods, because it writes into the controls they create.
            SetControlValues();
            ResumeLayout();
        }

        void InitButtons()
        {
            closeButton = Descriptor.CreateButton("CloseButton");
            closeButton.Location = Descriptor.GetPoint("CloseButtonPos");
            closeButton.ToolTipText = StringDB.LOC[881];
            closeButton.Click += new EventHandler(closeButton_Click);
            Controls.Add(closeButton);

            defaultsButton = Descriptor.CreateButton("DefaultButton");
            defaultsButton.Location = Descriptor.GetPoint("DefaultButtonPos");
            defaultsButton.ToolTipText = StringDB.LOC[882];
            defaultsButton.Click += new EventHandler(defaultsButton_Click);
            Controls.Add(defaultsButton);

            fullScreenBox = Descriptor.CreateTickBox("FullScreen");
            fullScreenBox.Location = Descriptor.GetPoint("FullScreenPos");
            // The handler flips the tick state itself, so the box's shown state and the setting
            // change together.
            fullScreenBox.Click += new EventHandler(fullScreenBox_Click);
            Controls.Add(fullScreenBox);
        }

        void InitSliders()
        {
            modelDetail = CreateQualitySlider("ModelDetailSliderArea");
            shadowQuality = CreateQualitySlider("ShadowQualitySliderArea");
            textureEffectQuality = CreateQualitySlider("TextureEffectQualitySliderArea");
            particleEffectsQuality = CreateQualitySlider("ParticleEffectsQualitySliderArea");
            engineQuality = CreateQualitySlider("EngineQualitySliderArea");
        }

        /// <summary>
        /// A slider over the five Quality5 levels, highest at the top: position = 4 - quality.
        /// </summary>
        Cydato.Forms.CustomVScrollBar CreateQualitySlider(string areaName)
        {
            Cydato.Forms.CustomVScrollBar sb = Descriptor.CreateVScrollBar();
            Rectangle rect = Descriptor.GetArea(areaName);
            sb.Location = rect.Location;
            // The width stays the scroll bar's own, while the height comes from the named
            // descriptor area.
            sb.Size = new Size(sb.Width, rect.Height);
            sb.Maximum = 5;
            sb.LargeChange = 1;
            sb.SmallChange = 1;
            sb.Scroll += new ScrollEventHandler(qualitySlider_Scroll);
            Controls.Add(sb);
            return sb;
        }

        void SetControlValues()
        {
            // Slider positions are inverted so higher quality sits higher. For example, quality 4
            // gives position 0, and the default 2 gives position 2.
            modelDetail.Value = 4 - Settings.Default.ModelDetail;
            shadowQuality.Value = 4 - Settings.Default.ShadowQuality;
            textureEffectQuality.Value = 4 - Settings.Default.TextureEffectQuality;
            particleEffectsQuality.Value = 4 - Settings.Default.ParticleEffectsQuality;
            engineQuality.Value = 4 - Settings.Default.EngineQuality;
            fullScreenBox.Selected = Settings.Default.Fullscreen;
        }

        #region Events

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);

            // The dialog is centred on every show, so a dialog reused after the parent moved still
            // opens over it.
            if (Visible == true)
                CenterToParent();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;

            // High and low marks beside the sliders, as in the sound options.
            CommonUI.TextStyle ts = Descriptor.GetTextStyle("QualityLabelStyle");
            Point p = Descriptor.GetPoint("HighLabelPos");
            g.DrawString(StringDB.LOC[1062], ts.font, ts.brush, p, rightFormat);
            p = Descriptor.GetPoint("LowLabelPos");
            g.DrawString(StringDB.LOC[889], ts.font, ts.brush, p, rightFormat);
        }

        private void closeButton_Click(object sender, EventArgs e)
        {
            // Setting DialogResult closes a modally shown form. Changes were already stored on
            // each slider or box event, so there is nothing to apply here.
            DialogResult = DialogResult.OK;
        }

        private void qualitySlider_Scroll(object sender, ScrollEventArgs e)
        {
            // This is the reverse of SetControlValues, so position 1 gives quality 3. Senders are
            // matched by reference, and a slider not listed below writes no setting.
            int quality = 4 - (sender as Cydato.Forms.CustomVScrollBar).Value;
            if (sender == modelDetail)
                Settings.Default.ModelDetail = quality;
            else if (sender == shadowQuality)
                Settings.Default.ShadowQuality = quality;
            else if (sender == textureEffectQuality)
                Settings.Default.TextureEffectQuality = quality;
            else if (sender == particleEffectsQuality)
                Settings.Default.ParticleEffectsQuality = quality;
            else if (sender == engineQuality)
                Settings.Default.EngineQuality = quality;
        }

        private void fullScreenBox_Click(object sender, EventArgs e)
        {
            // The state is flipped first and then stored, so the setting always equals what the
            // box now shows.
            fullScreenBox.Selected = !fullScreenBox.Selected;
            Settings.Default.Fullscreen = fullScreenBox.Selected;
        }

        /// <summary>
        /// Puts the graphics settings back to the defaults the settings class declares.
        /// </summary>
        private void defaultsButton_Click(object sender, EventArgs e)
        {
            // DefaultValue holds the attribute's text, such as "2", which is parsed back to the
            // typed value before it is assigned.
            Settings.Default.ModelDetail = DefaultValue("ModelDetail");
            Settings.Default.ShadowQuality = DefaultValue("ShadowQuality");
            Settings.Default.TextureEffectQuality = DefaultValue("TextureEffectQuality");
            Settings.Default.ParticleEffectsQuality = DefaultValue("ParticleEffectsQuality");
            Settings.Default.EngineQuality = DefaultValue("EngineQuality");
            // Convert.ToBoolean parses the default text "False" to false.
            Settings.Default.Fullscreen = Convert.ToBoolean(Settings.Default.Properties["Fullscreen"].DefaultValue);
            // Without this the sliders and tick box would keep showing the old values although the
            // settings were reset.
            SetControlValues();
        }

        static int DefaultValue(string settingName)
        {
            // A name not declared on Settings gives null from Properties, and this line then
            // throws NullReferenceException.
            return Convert.ToInt32(Settings.Default.Properties[settingName].DefaultValue);
        }

        #endregion
    }
}

/*
 * Options screen of the front end, built as a column of image buttons whose images, positions and
 * tooltips come from the "OptionsMenu" descriptor and localized strings. The graphics, sound and
 * game buttons each open a modal settings dialog and close it on return. The credits button wraps
 * a credit screen in a fresh background and switches to it, while the map editor button leaves
 * campaign mode, loads data and switches to the star map editor. In both cases the new screen's
 * NextScreen points back to the full-screen control, and the back button moves that control on to
 * its next screen.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using Armada2526.SharedUI;
using Armada2526.CoreGame;
using Cydato;

namespace Armada2526.FrontEnd
{
    /// <summary>
    /// Each button field holds one control created in the constructor; the fields are kept so the
    /// click handlers stay attached to them.
    /// </summary>
    class OptionsMenuControl : FrontEndControlBase
    {
        ImageButton backButton;
        ImageButton soundSettingsButton;
        ImageButton graphicsSettingButton;
        ImageButton gameSettingButton;
        ImageButton mapEditorButton;
        ImageButton creditsButton;

        /// <summary>
        /// The base constructor receives the descriptor name "OptionsMenu", which the Descriptor
        /// calls below look up buttons and points in.
        /// </summary>
        public OptionsMenuControl(ArmadaFullScreenControl fs)
            : base("OptionsMenu", "", fs)
        {
            SuspendLayout();

            // Each button follows the same steps: created by descriptor name, placed at a named
            // point, given a localized tooltip, wired to its handler and added to Controls.
            graphicsSettingButton = Descriptor.CreateButton("Graphics Settings Button");
            graphicsSettingButton.Location = Descriptor.GetPoint("ButtonPos1");
            graphicsSettingButton.ToolTipText = StringDB.LOC[109];
            graphicsSettingButton.Click += new EventHandler(graphicsSettingButton_Click);
            Controls.Add(graphicsSettingButton);

            soundSettingsButton = Descriptor.CreateButton("Sound Settings Button");
            soundSettingsButton.Location = Descriptor.GetPoint("ButtonPos2");
            soundSettingsButton.ToolTipText = StringDB.LOC[110];
            soundSettingsButton.Click += new EventHandler(soundSettingsButton_Click);
            Controls.Add(soundSettingsButton);

            gameSettingButton = Descriptor.CreateButton("Game Settings Button");
            gameSettingButton.Location = Descriptor.GetPoint("ButtonPos3");
            gameSettingButton.ToolTipText = StringDB.LOC[111];
            gameSettingButton.Click += new EventHandler(gameSettingButton_Click);
            Controls.Add(gameSettingButton);

            mapEditorButton = Descriptor.CreateButton("Map Editor Button");
            mapEditorButton.Location = Descriptor.GetPoint("ButtonPos4");
            mapEditorButton.ToolTipText = StringDB.LOC[112];
            mapEditorButton.Click += new EventHandler(mapEditorButton_Click);
            Controls.Add(mapEditorButton);

            creditsButton = Descriptor.CreateButton("Credits Button");
            creditsButton.Location = Descriptor.GetPoint("ButtonPos5");
            creditsButton.ToolTipText = StringDB.LOC[113];
            creditsButton.Click += new EventHandler(creditsButton_Click);
            Controls.Add(creditsButton);

            // The back button uses its own position key rather than the numbered ButtonPos
            // sequence.
            backButton = Descriptor.CreateButton("BackButton");
            backButton.Location = Descriptor.GetPoint("BackButtonPos");
            backButton.ToolTipText = StringDB.LOC[28];
            backButton.Click += new EventHandler(backButton_Click);
            Controls.Add(backButton);

            ResumeLayout();
        }

        void gameSettingButton_Click(object sender, EventArgs e)
        {
            // ShowDialog blocks until the user closes the dialog; Close is then called on the
            // already dismissed form before the handler ends.
            GameOptionsDialog gameOptionsDlg = new GameOptionsDialog();
            gameOptionsDlg.ShowDialog();
            gameOptionsDlg.Close();

        } // gameSettingButton_Click()

        void backButton_Click(object sender, EventArgs e)
        {

            // Leaves this screen through the full-screen control's own next-screen logic rather
            // than naming a target.
            FSControl.GotoNextScreen(true);

        } // backButton_Click()

        void creditsButton_Click(object sender, EventArgs e)
        {
            // The credit screen is centred inside a new background control, and that background,
            // not the credit screen, is what gets shown.
            FrontEndBackground fe = new FrontEndBackground();
            CreditScreen c = new CreditScreen(fe);
            fe.AddCenteredControl(c);
            // Setting NextScreen before the switch lets the credits screen come back to the
            // full-screen control when it is left.
            fe.NextScreen = FSControl;
            FSControl.GotoScreen(fe, false);
        }

        void mapEditorButton_Click(object sender, EventArgs e)
        {
            // The campaign flag is cleared before OnLoadCampaign runs, so the data load sees the
            // non-campaign mode.
            Game.IsCampaign = false;
            DataManager.OnLoadCampaign();
            Editor.StarMapEditor mapEditor = new Editor.StarMapEditor();
            mapEditor.NextScreen = FSControl;
            // The editor is shown as the current screen and then also set as the main form's UI,
            // so both point to the same editor instance.
            FSControl.GotoScreen(mapEditor);
            Armada.Form.UI = mapEditor;

        } // mapEditorButton_Click()


        void soundSettingsButton_Click(object sender, EventArgs e)
        {
            SoundOptionsDialog soundDlg = new SoundOptionsDialog();
            soundDlg.ShowDialog();
            soundDlg.Close();

        } // soundSettingsButton_Click()

        void graphicsSettingButton_Click(object sender, EventArgs e)
        {
            GraphicOptionsDialog graphicOptionsDlg = new GraphicOptionsDialog();
            graphicOptionsDlg.ShowDialog();
            graphicOptionsDlg.Close();

        } // graphicsSettingButton_Click()

    } // OptionsMenuControl

} // Armada2526.FrontEnd

/*
 * Dialog reporting the outcome of an attack on a colony, shown either to the attacker or to the
 * defender. Open stores the results, builds the close button, video panel and alien head, and
 * picks the title, damage heading, video and head animation through SetDataForAction before
 * showing the dialog modally. OnPaint draws the titles and then fills numbered layout slots with
 * an icon and a count for each nonzero damage type, followed by infection icons and any loot. The
 * first activation centres the window, starts the video and the head animation, and the animation
 * is set again when the video ends. The damage icons are static and loaded once for all instances.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

using Cydato;
using Armada2526.SharedUI;
using static Armada2526.SharedUI.CommonUI;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.Campaign;

namespace Armada2526.CampaignUI
{
    class ColonyAttackResultsDialog : DescriptorDialog
    {
        /// <summary>
        /// Activated fires whenever the window regains focus; this flag limits the centring, video
        /// start and animation to the first time.
        /// </summary>
        bool alreadyActivated;

        ColonyAttackResults results;
        bool showForAttacker;
        Player headPlayer;
        AlienHeadViewer.Animations headAnimation;
        string actionText;
        /// <summary>
        /// Starts empty because the Liberate, Subjugate and None actions never set it.
        /// </summary>
        string damageText = "";
        /// <summary>
        /// Null when there is no video; SetDataForAction turns a set value into a resolved path.
        /// </summary>
        string videoName;

        Video.VideoPanel videoPanel;
        ImageButton closeButton;
        AlienHeadViewer alienHead;

        static Bitmap popDamageBM;
        static Bitmap groundDamageBM;
        static Bitmap defenceDamageBM;
        static Bitmap buildingDamageBM;

        public ColonyAttackResultsDialog()
            : base("AttackColonyResultsPanel")
        {

        }

        /// <summary>
        /// Runs once before the first instance is used, so every dialog shares the same four icon
        /// bitmaps.
        /// </summary>
        static ColonyAttackResultsDialog()
        {
            popDamageBM = Armada.imageManager.LoadFile("@PopulationDamageIcon");
            groundDamageBM = Armada.imageManager.LoadFile("@GroundUnitDamageIcon");
            defenceDamageBM = Armada.imageManager.LoadFile("@DefenceDamageIcon");
            buildingDamageBM = Armada.imageManager.LoadFile("@BuildingDamageIcon");
        }

        public void Open(ColonyAttackResults car, bool forAttacker, Player headPlayer)
        {
            // Any exception while building or showing the dialog is caught and discarded, so the
            // caller just returns with no dialog.
            try
            {
                results = car;
                showForAttacker = forAttacker;
                this.headPlayer = headPlayer;

                // The controls must exist before ShowDialog, because OnActivated uses videoPanel
                // and alienHead.
                CreateControls();
                SetDataForAction();

                ShowDialog();
            }
            catch (Exception)
            {
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            Graphics g = e.Graphics;

            TextStyle ts = Descriptor.GetTextStyle("ActionNameText");
            RectangleF rf = Descriptor.GetAreaF("ActionNameArea");
            g.DrawString(actionText, ts.font, ts.brush, rf, DescriptorDialog.centredFormat);

            ts = Descriptor.GetTextStyle("DamageTitleText");
            rf = Descriptor.GetAreaF("DamageTitleArea");
            g.DrawString(damageText, ts.font, ts.brush, rf, DescriptorDialog.centredFormat);

            Point ip;
            Point np;
            // Layout slots are 1-based, and each nonzero damage type takes the next one. For
            // example, population and defence losses only use slots 1 and 2.
            int curr = 1;
            ts = Descriptor.GetTextStyle("DamageNumberText");

            if (results.populationDestroyed > 0)
            {
                GetIconPos(curr++, out ip, out np);
                g.DrawImage(popDamageBM, ip);
                g.DrawString(results.populationDestroyed.ToString(), ts.font, ts.brush, np);
            }
            if (results.facilitiesDestroyed > 0)
            {
                GetIconPos(curr++, out ip, out np);
                g.DrawImage(buildingDamageBM, ip);
                g.DrawString(results.facilitiesDestroyed.ToString(), ts.font, ts.brush, np);
            }
            if (results.defencesDestroyed > 0)
            {
                GetIconPos(curr++, out ip, out np);
                g.DrawImage(defenceDamageBM, ip);
                g.DrawString(results.defencesDestroyed.ToString(), ts.font, ts.brush, np);
            }
            if (results.groundUnitsDestroyed > 0)
            {
                GetIconPos(curr++, out ip, out np);
                g.DrawImage(groundDamageBM, ip);
                g.DrawString(results.groundUnitsDestroyed.ToString(), ts.font, ts.brush, np);
            }

            TextStyle ts2 = Descriptor.GetTextStyle("DamageDescriptionText");

            if (results.infections.Count > 0)
            {
                GetIconPos(1, out ip, out np);
                // Infections continue from the next free slot: with one or two, each takes two
                // slots and is named, and with more, each takes one slot and shows only its icon.
                // For example, population damage and three infections use slots 1 to 4.
                int spacing = results.infections.Count <= 2 ? 2 : 1;
                foreach (InfectionType it in results.infections)
                {
                    GetIconPos(curr, out ip, out np);
                    curr += spacing;
                    // Each infection's small icon is loaded by a name built from its ID on every
                    // paint.
                    string n = "@" + it.ID + " Small";
                    Bitmap b = Armada.imageManager.LoadFile(n, false, true);
                    g.DrawImage(b, ip);
                    if (spacing == 2)
                    {
                        g.DrawString(it.Name, ts2.font, ts2.brush, np);
                    }
                }
            }

            if (results.amountLooted > 0)
            {
                // Loot text is drawn at icon slot 3 whatever the other slots hold.
                GetIconPos(3, out ip, out np);
                g.DrawString(String.Format(StringDB.LOC[277], results.amountLooted),
                    ts2.font, ts2.brush, ip);
            }
        }

        /// <summary>
        /// Both points come from the layout descriptor under names built from the slot number, such
        /// as "IconPos2" and "NumberPos2".
        /// </summary>
        private void GetIconPos(int p, out Point ip, out Point np)
        {
            ip = Descriptor.GetPoint("IconPos" + p);
            np = Descriptor.GetPoint("NumberPos" + p);
        }

        protected override void OnActivated(EventArgs e)
        {
            if (!alreadyActivated)
            {
                base.OnActivated(e);

                CenterToParent();

                if (videoName != null)
                {
                    videoPanel.Play(videoName, 1.2f);
                }

                alienHead.NextAnimation = headAnimation;

                alreadyActivated = true;
            }
        }

        void CreateControls()
        {
            closeButton = Descriptor.CreateButton("CloseButton");
            closeButton.Location = Descriptor.GetPoint("CloseButtonPos");
            closeButton.ToolTipText = StringDB.LOC[258];
            // With DialogResult set, clicking this button closes the modal dialog; the click
            // handler below only releases the video and the head.
            closeButton.DialogResult = DialogResult.OK;
            closeButton.Click += new EventHandler(closeButton_Click);
            Controls.Add(closeButton);

            // Passes 3 to the video panel constructor.
            videoPanel = new Video.VideoPanel(3);
            videoPanel.Bounds = Descriptor.GetArea("VideoArea");
            videoPanel.VideoFinished += new EventHandler(videoPanel_VideoFinished);
            Controls.Add(videoPanel);

            alienHead = new AlienHeadViewer();
            alienHead.Bounds = Descriptor.GetArea("AlienHeadArea");
            alienHead.Player = headPlayer;
            Controls.Add(alienHead);
        }

        void closeButton_Click(object sender, EventArgs e)
        {
            videoPanel.Close();
            alienHead.Dispose();
        }

        void videoPanel_VideoFinished(object sender, EventArgs e)
        {
            // Sets the chosen animation again once the video stops.
            alienHead.NextAnimation = headAnimation;
        }

        private void SetDataForAction()
        {
            switch (results.action)
            {
                case AttackerColonyOptions.Action.Contaminate:
                    actionText = StringDB.LOC[660];
                    damageText = StringDB.LOC[278];
                    videoName = "Video\\virus.ogg";
                    if (showForAttacker)
                        headAnimation = AlienHeadViewer.Animations.Angry;
                    else
                        headAnimation = AlienHeadViewer.Animations.Normal;
                    break;
                case AttackerColonyOptions.Action.Devastate:
                    actionText = StringDB.LOC[279];
                    videoName = "Video\\Attack Building.ogg";
                    if (showForAttacker)
                    {
                        headAnimation = AlienHeadViewer.Animations.Angry;
                        damageText = StringDB.LOC[280];
                    }
                    else
                    {
                        headAnimation = AlienHeadViewer.Animations.Happy;
                        damageText = StringDB.LOC[281];
                    }
                    break;
                case AttackerColonyOptions.Action.Exterminate:
                    // Exterminate shows either the destroyed-colony text and video or the
                    // population-attack ones. From the attacker's side, more than 15 population
                    // lost gives the VeryAngry animation.
                    if (results.colonyDestroyed)
                    {
                        actionText = StringDB.LOC[282];
                        videoName = "Video\\KillAll.ogg";
                        if (showForAttacker)
                            headAnimation = AlienHeadViewer.Animations.Sad;
                        else
                            headAnimation = AlienHeadViewer.Animations.Win;
                    }
                    else
                    {
                        actionText = StringDB.LOC[283];
                        videoName = "Video\\AttackPeople.ogg";
                        if (showForAttacker)
                        {
                            if (results.populationDestroyed > 15)
                                headAnimation = AlienHeadViewer.Animations.VeryAngry;
                            else
                                headAnimation = AlienHeadViewer.Animations.Angry;
                        }
                        else
                            headAnimation = AlienHeadViewer.Animations.Angry;
                    }
                    // The damage heading depends only on the viewpoint, whatever the outcome.
                    if (showForAttacker)
                        damageText = StringDB.LOC[280];
                    else
                        damageText = StringDB.LOC[281];
                    break;
                case AttackerColonyOptions.Action.Liberate:
                    actionText = StringDB.LOC[284];
                    videoName = "Video\\free-liberty.ogg";
                    if (showForAttacker)
                        headAnimation = AlienHeadViewer.Animations.Angry;
                    else
                        headAnimation = AlienHeadViewer.Animations.Happy;
                    break;
                case AttackerColonyOptions.Action.Obliterate:
                    actionText = StringDB.LOC[285];
                    videoName = "Video\\AsteroidAttack.ogg";
                    if (showForAttacker)
                    {
                        headAnimation = AlienHeadViewer.Animations.VeryAngry;
                        damageText = StringDB.LOC[280];
                    }
                    else
                    {
                        headAnimation = AlienHeadViewer.Animations.Win;
                        damageText = StringDB.LOC[281];
                    }
                    break;
                case AttackerColonyOptions.Action.Subjugate:
                    actionText = StringDB.LOC[286];
                    videoName = "Video\\Enslave.ogg";
                    if (showForAttacker)
                        headAnimation = AlienHeadViewer.Animations.Angry;
                    else
                        headAnimation = AlienHeadViewer.Animations.Win;
                    break;
                case AttackerColonyOptions.Action.None:
                    actionText = StringDB.LOC[287];
                    // No video here, so OnActivated skips playback and the path lookup below is
                    // skipped too.
                    videoName = null;
                    headAnimation = AlienHeadViewer.Animations.Normal;
                    break;
            }

            if (videoName != null)
            {
                // Relative video names are resolved to an expansion or base-game path only when a
                // video was chosen.
                videoName = Armada.GetExpansionOrBasePath(videoName);
            }
        }
    }
}

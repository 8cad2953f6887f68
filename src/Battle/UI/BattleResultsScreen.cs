/*
 * Full-screen control that hosts one results panel, keeps it centred as the screen is laid out,
 * and picks victory or defeat music when the screen opens.
 */
using System.Windows.Forms;
using System.Drawing;
using Armada2526.SharedUI;
using Armada2526.Sound;

namespace Armada2526.Battle.UI
{
    class BattleResultsScreen : ArmadaFullScreenControl
    {
        public BattleResultsScreen()
        {
            TransitionEffect = Transition.Effects.Default;
            ResultsPanel = new BattleResultsPanel();
            Controls.Add(ResultsPanel);
            // The screen takes the panel's colour so the margin around the centred panel blends
            // into it.
            BackColor = ResultsPanel.BackColor;
        }

        public BattleResultsPanel ResultsPanel { get; private set; }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);

            // Centring example: Width 1024 and panel width 600 gives left (1024 - 600) / 2 = 212.
            // A panel larger than the screen gives a negative offset.
            int left = (Width - ResultsPanel.Width) / 2;
            int top = (Height - ResultsPanel.Height) / 2;
            ResultsPanel.Location = new Point(left, top);
        }

        protected override void OnScreenOpening(ArmadaFullScreenControl previous)
        {
            base.OnScreenOpening(previous);
            
            //set music
            BattleResults br = Battle.Current.Results;
            bool won = false;
            // Victory music needs both a Won status and the UI player as winner, so any other
            // status, or a win by another player, plays the defeat set.
            if (br.CurrentStatus == BattleResults.Status.Won && br.WinningPlayer == CoreGame.Game.UIPlayer)
                won = true;
            if (won)
                SoundManager.StartMusicSet("BattleVictory", 0);
            else
                SoundManager.StartMusicSet("BattleDefeat", 0);
        }
    }
}

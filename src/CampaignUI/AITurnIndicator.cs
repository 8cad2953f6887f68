/*
 * Panel that shows an AI player's turn in progress: the player's large symbol and full name, the
 * current progress message, and a row of ten lights. Each property setter stores its value and
 * invalidates the panel, so OnPaint redraws from the latest Player, TurnTime and ProgressMessage.
 */
using Armada2526.SharedUI;
using Armada2526.CoreGame;
using System.Drawing;
using System.Windows.Forms;
using Armada2526.CampaignUI;

namespace Armada2526.CampaignUI
{
    class AITurnIndicator : DescriptorPanel
    {
        const int numLights = 10;
        Player _player;
        int _turnTime; // value between 0 and 10
        string _progressMessage;

        Bitmap lightOnBM;
        Bitmap lightOffBM;
        Point[] lightPositions;

        public AITurnIndicator() : base( "AITurnIndicator")
        {
            lightPositions = new Point[numLights];
            for( int i = 0; i < numLights; i++)
            {
                // Descriptor points are numbered from 1, so array slot i uses LightPosition(i+1).
                lightPositions[i] = Descriptor.GetPoint( "LightPosition" + (i+1));
            }
            lightOnBM = Armada.imageManager.LoadFile( "@AIIndicatorLightOn");
            lightOffBM = Armada.imageManager.LoadFile( "@AIIndicatorLightOff");
        }

        public Player Player
        {
            get { return _player; }
            set
            {
                _player = value;
                Invalidate();
            }
        }

        public int TurnTime
        {
            get { return _turnTime; }
            set
            {
                _turnTime = value;
                Invalidate();
            }
        }

        public string ProgressMessage
        {
            get { return _progressMessage; }
            set 
            {
                _progressMessage = value;
                Invalidate();
            }
        }

        #region Rendering

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;

            // player avatar
            Point playerSymbolPos = Descriptor.GetPoint( "PlayerSymbolPos");
            // Player is dereferenced here without a check, so it must be set before the panel
            // first paints.
            g.DrawImage( Player.Symbols.LargeSymbol, playerSymbolPos);

            // player name
            CommonUI.TextStyle ts = Descriptor.GetTextStyle( "NameStyle");
            Rectangle r = Descriptor.GetArea( "PlayerNameArea");
            g.DrawString( Player.FullName, ts.font, ts.brush, r, DescriptorPanel.centredFormat);

            // list of actions (progress messages)
            ts = Descriptor.GetTextStyle( "MessageStyle");
            r = Descriptor.GetArea( "MessageArea");

            // in case threads lose synch
            if( ProgressMessage != null)
            {
                g.DrawString( ProgressMessage, ts.font, ts.brush, r, DescriptorPanel.centredFormat);
            }
            for( int i = 0; i < numLights; i++)
            {
                // The first TurnTime lights are lit. For example, TurnTime 3 lights indices 0, 1
                // and 2; a value of 10 or more lights all of them, and a value of zero or less
                // lights none.
                Bitmap b = i < TurnTime ? lightOnBM : lightOffBM;
                g.DrawImage( b, lightPositions[i]);
            }

        }
        #endregion
    }
}

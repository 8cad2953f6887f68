/*
 * Shows two campaign UI controls: an icon button for a technology item and the dialog announcing
 * that a player has won. The button paints its item's icon greyed, brightened on hover or plain,
 * then layers a bottom-up progress fill, a shadowed turn count, an optional border bitmap and a
 * tick on top. The dialog takes its layout, buttons, text styles and areas from a named
 * descriptor. It loads the race's victory picture, plays a video each time it becomes visible, and
 * releases both when it closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using Cydato;
using Cydato.Forms;
using Armada2526.CampaignUI;
using Armada2526.CoreTypes;
using Armada2526.CoreGame;
using Armada2526.SharedUI;
using static Armada2526.SharedUI.CommonUI;

namespace Armada2526.CampaignUI
{
	class TechnologyIconButton : CustomButton, IAutoToolTip
	{
		public enum BorderStyle { None, Silver, Gold }

        // INITIALIZATION
        static TechnologyIconButton()
        {
            // The static constructor loads these two bitmaps once and shares them across every
            // button; secretIcon stands in for the item icon while Secret is set.
            secretIcon = Armada.imageManager.LoadFile("@Research_Symbol_Secret");
            tickBM = Armada.imageManager.LoadFile("@GreenTick");
        }

		public TechnologyIconButton( TechnologyItem ti )
		{
            Item = ti;
            imageBM = ti.Icon;
            // A value of -1 hides the turn count, because OnPaint draws the number only when
            // NumTurns is zero or more.
            _numTurns = -1;
            HighlightOnMouseOver = true;
		}
		#region IAutoToolTip Members

        // PROPERTIES
        public string ToolTipText
        {
            get
            {
                // Falls back to a fixed placeholder text until a caller assigns a tooltip.
                if (_toolTipText != null)
                {
                    return _toolTipText;
                }
                return "Press Me";
            }
            set
            {
                _toolTipText = value;
            }
        }

		#endregion

        public TechnologyItem Item { get; protected set; }
        public int NumTurns
        {
            get { return _numTurns; }
            set
            {
                // Repaints only when the value actually changes, so setting the same count every
                // frame costs nothing.
                if (value != _numTurns)
                {
                    _numTurns = value;
                    Invalidate();
                }
            }
        }

        public TextStyle TextStyle
        {
            get { return _textStyle; }
            set
            {
                _textStyle = value;
                Invalidate();
            }
        }

        public bool HighlightOnMouseOver { get; set; }
        public float ColorAmount { get; set; }
        public bool Greyed { get; set; }
        public bool DrawTick { get; set; }
        public BorderStyle DrawBorder
        {
            get { return _borderStyle; }
            set
            {
                _borderStyle = value;
                switch (value)
                {
                    // None keeps whatever outlineBM was loaded before, but OnPaint skips the
                    // border in that case.
                    case BorderStyle.None:
                        break;
                    case BorderStyle.Silver:
                        outlineBM = Armada.imageManager.LoadFile("@box border_Silver");
                        break;
                    case BorderStyle.Gold:
                        outlineBM = Armada.imageManager.LoadFile("@box border_Gold");
                        break;
                }
            }
        }

        public bool Secret
        {
            get { return _secret; }
            set
            {
                _secret = value;
                // Clearing Secret restores the item's own icon, so the icon captured in the
                // constructor is never lost.
                imageBM = value ? secretIcon : Item.Icon;
            }
        }

        // METHODS
		protected override void OnPaint( PaintEventArgs e )
		{
			Graphics g = e.Graphics;
			Point pos = new Point( 0, 0 );
            // Greyed or disabled takes priority over the hover highlight.
            if (Greyed || !Enabled)
			{
                UIHelper.DrawImageGreyscale(g, imageBM, pos, this.Size);
            }
            else if (MouseOverControl && HighlightOnMouseOver)
            {
                UIHelper.DrawImageBright(g, imageBM, pos, this.Size);
			}
			else
			{
				g.DrawImage( imageBM, ClientRectangle );
			}
            if (ColorAmount > 0.0f)
            {
                Rectangle r = ClientRectangle;
                // The fill grows upward from the bottom edge; for example, ColorAmount 0.25 on a
                // 40 px button gives a 10 px band starting at Y 30.
                int height = (int)(r.Height * ColorAmount);
                r.Y += Height - height;
                r.Height = height;
                g.FillRectangle(PQWorkDone.brush, r);
            }
            if (NumTurns >= 0 && TextStyle != null)
            {
                string text = NumTurns.ToString();
                SizeF textsize = g.MeasureString(text, TextStyle.font);
                // Right-aligns the number with a 1 px margin, 2 px below the top edge.
                PointF textPos = new PointF(Width - textsize.Width - 1, 2);

                // A half-transparent black copy is drawn first, and the real text is then drawn
                // one pixel up and left of it, which makes a drop shadow.
                SolidBrush blackShadow = new SolidBrush(Color.FromArgb(128, 0, 0, 0));
                g.DrawString(text, TextStyle.font, blackShadow, textPos.X, textPos.Y);

                textPos.X -= 1;
                textPos.Y -= 1;
                g.DrawString(text, TextStyle.font, TextStyle.brush, textPos.X, textPos.Y);
            }

            if (DrawBorder != BorderStyle.None)
            {
                g.DrawImage(outlineBM, ClientRectangle);
            }

            if (DrawTick)
            {
                // Places the tick in the bottom-right corner, 2 px in from each edge, using the
                // tick's own pixel size.
                pos.X += Width - 2 - tickBM.Width;
                pos.Y += Height - 2 - tickBM.Height;
                g.DrawImage(tickBM, pos);
            }
		}

        // FIELDS
        private int _numTurns;
        private TextStyle _textStyle;
        private BorderStyle _borderStyle;
        private bool _secret;
        private Bitmap imageBM, outlineBM;
        private static Bitmap secretIcon, tickBM;
        private string _toolTipText;
	}

    class PlayerWonDialog : DescriptorDialog
    {
        public PlayerWonDialog(Player p, bool dominationWin)
            : base("PlayerWinsDialog")
        {
            player = p;
            // Both outcomes share the same title string; only the message differs.
            if (dominationWin)
            {
                title = StringDB.LOC[543];
                message = StringDB.LOC[544];
            }
            else
            {
                title = StringDB.LOC[543];
                message = StringDB.LOC[545];
            }

            // Layout is suspended while the buttons and video panel are added, and resumed once
            // the picture has been loaded.
            this.SuspendLayout();
            // continue game button
            continueGame = Descriptor.CreateButton("ContinueGameButton");
            continueGame.Location = Descriptor.GetPoint("ContinueGameButtonPos");
            // Continue closes with Cancel and exit closes with OK, so the caller can tell them
            // apart; the charts button sets no DialogResult, so it opens the report and keeps the
            // dialog open.
            continueGame.DialogResult = DialogResult.Cancel;
            continueGame.ToolTipText = StringDB.LOC[415];
            Controls.Add(continueGame);
            // exit game button
            exitGame = Descriptor.CreateButton("ExitGameButton");
            exitGame.Location = Descriptor.GetPoint("ExitGameButtonPos");
            exitGame.DialogResult = DialogResult.OK;
            exitGame.ToolTipText = StringDB.LOC[416];
            Controls.Add(exitGame);
            chartsButton = Descriptor.CreateButton("ChartsButton");
            chartsButton.Location = Descriptor.GetPoint("ChartsButtonPos");
            chartsButton.ToolTipText = StringDB.LOC[540];
            chartsButton.Click += new System.EventHandler(chartsButton_Click);
            Controls.Add(chartsButton);

            // The video panel is bounded by the descriptor's area but starts playing only in
            // OnVisibleChanged.
            videoPanel = new Video.VideoPanel(3);
            videoPanel.Bounds = Descriptor.GetArea("VideoArea");
            Controls.Add(videoPanel);

            // If the picture can't be loaded, any exception is swallowed and victoryBM stays null,
            // so OnPaint and OnClosed skip it.
            try
            {
                victoryBM = new Bitmap(Armada.GetExpansionOrBasePath( p.Race.VictoryPictureName ));
                // Matches the bitmap's resolution to the image manager's, because DrawImage at a
                // point sizes the image from its resolution.
                victoryBM.SetResolution(Armada.imageManager.dpX, Armada.imageManager.dpY);
            }
            catch
            { }
            this.ResumeLayout();
        }

        private void chartsButton_Click(object sender, System.EventArgs e)
        {
            Game.MainGamePanel.reportDialog.OpenForPlayer(player, false);
        }

        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            Point point;

            // Drawn before base.OnPaint, so anything the base class paints lands over the picture.
            if (victoryBM != null)
            {
                Point pos;

                pos = Descriptor.GetPoint("VictoryPicturePos");
                e.Graphics.DrawImage(victoryBM, pos);
            }

            base.OnPaint(e);

            // draw the title
            TextStyle textStyle = Descriptor.GetTextStyle("TitleStyle");
            Rectangle textArea = Descriptor.GetArea("TitleArea");
            e.Graphics.DrawString(title, textStyle.font, textStyle.brush, textArea, centredFormat);

            // draw the message
            textStyle = Descriptor.GetTextStyle("MessageStyle");
            textArea = Descriptor.GetArea("MessageArea");
            e.Graphics.DrawString(message, textStyle.font, textStyle.brush, textArea, centredFormat);

            // draw player name
            textStyle = Descriptor.GetTextStyle("NameStyle");
            textArea = Descriptor.GetArea("NameArea");
            // Text is centred within each descriptor area using the shared centredFormat.
            e.Graphics.DrawString(player.FullName, textStyle.font, textStyle.brush, textArea, centredFormat);

            // draw the player symbol
            point = Descriptor.GetPoint("PlayerSymbolPos1");
            e.Graphics.DrawImage(player.Symbols.LargeSymbol, point);

            // draw the player symbol
            point = Descriptor.GetPoint("PlayerSymbolPos2");
            e.Graphics.DrawImage(player.Symbols.LargeSymbol, point);
        }

        protected override void OnClosed(EventArgs e)
        {
            // Stops the video and disposes the victory bitmap before the base close logic runs.
            videoPanel.Close();
            if (victoryBM != null)
            {
                victoryBM.Dispose();
            }

            base.OnClosed(e);
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);

            if (Visible)
            {
                // Runs each time the dialog is shown, re-centring it on its parent and restarting
                // the video.
                CenterToParent();
                videoPanel.Play(Armada.GetExpansionOrBasePath("Video\\PlayerWins.ogg"));
            }
        }

        ImageButton continueGame, exitGame, chartsButton;
        Video.VideoPanel videoPanel;
        Bitmap victoryBM;
        string message, title;
        Player player;
    }
}

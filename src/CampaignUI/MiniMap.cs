/*
 * Draws a scaled thumbnail of a campaign star map into an off-screen bitmap and paints it, along
 * with an optional rectangle showing the area that an attached StarMapViewer currently displays.
 * CreateBitMap is the single rebuild path. It recomputes the scale and centring borders, fills the
 * background, and then layers empire territory, stars and dust, explored wormholes, colonies and
 * highlighted positions in that order, so later layers overwrite earlier pixels. Four toggle
 * buttons choose the layers, and every click rebuilds the bitmap. Odd map rows are shifted half a
 * square right in every square/pixel conversion.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Armada2526.CoreGame;
using Armada2526.Campaign;
using Armada2526.CoreTypes;
using Armada2526.SharedUI;

namespace Armada2526.CampaignUI
{
    class MiniMap : DescriptorPanel
    {
        StarMap sMap;

        /// <summary>
        /// Off-screen image of innerSize, replaced on each CreateBitMap; OnPaint draws it at
        /// borderLeft/borderTop inside the control.
        /// </summary>
        protected Bitmap bm;

        /// <summary>
        /// Pixels per map square, the same on both axes so squares keep their proportions.
        /// </summary>
        protected float _mapScale;
        /// <summary>
        /// Padding inside the bitmap that centres the map along whichever axis has room left over
        /// after scaling.
        /// </summary>
        protected int _xBorder;
        protected int _yBorder;

        /// <summary>
        /// Size of the descriptor's MapArea; the bitmap is created at exactly this size.
        /// </summary>
        Size innerSize;

        StarMapViewer sMapViewer;

        /// <summary>
        /// Held in control pixel coordinates, already offset by the map area and borders, so
        /// OnPaint can draw it directly.
        /// </summary>
        Rectangle _visibleArea = new Rectangle(0, 0, 10, 10);

        bool _showVisibleArea = true;

        ImageButton showStarsButton;
        ImageButton showColoniesButton;
        ImageButton showEmpiressButton;
        ImageButton showWormHolesButton;

        /// <summary>
        /// Square coordinates; SetHighlightedPositions stores the caller's list itself rather than
        /// a copy.
        /// </summary>
        List<SPos> highlightedPositions = new List<SPos>();

        /// <summary>
        /// Offset of the map area within the control; bitmap pixels plus these give control pixels.
        /// </summary>
        int borderLeft;
        int borderTop;

        CommonUI.ColorSet borderColor;
        CommonUI.ColorSet spaceColor;
        Color lightDustColor;
        Color heavyDustColor;
        CommonUI.ColorSet visibleAreaColor;
        CommonUI.ColorSet visibleBorderColor;

        // construct this bitch

        public MiniMap(StarMap s) : base("MiniMap")
        {
            // Layout is suspended while the four buttons are added and resumed once they are all
            // in place.
            SuspendLayout();

            // set star map

            sMap = s;

            // With Opaque set, WinForms skips erasing the background, so the control shows only
            // what OnPaint draws.
            SetStyle(ControlStyles.Opaque, true);
            UpdateStyles();

            // get map area

            Rectangle r = Descriptor.GetArea("MapArea");
            borderLeft = r.X;
            borderTop = r.Y;
            innerSize = r.Size;

            // get colors

            borderColor = SharedUI.CommonUI.GetColorSet("MinimapBorder");
            spaceColor = SharedUI.CommonUI.GetColorSet("MinimapSpace");
            lightDustColor = SharedUI.CommonUI.GetColorSet("MinimapLightDust").color;
            heavyDustColor = SharedUI.CommonUI.GetColorSet("MinimapHeavyDust").color;
            visibleAreaColor = SharedUI.CommonUI.GetColorSet("MinimapVisibleArea");
            visibleBorderColor = SharedUI.CommonUI.GetColorSet("MinimapVisibleBorder");

            // generate checkboxes

            showStarsButton = Descriptor.CreateButton("ShowStarsButton");
            showStarsButton.Location = Descriptor.GetPoint("ShowStarsButtonPos");
            showStarsButton.ToolTipText = Cydato.StringDB.LOC[0x1d1];
            showStarsButton.Click += new EventHandler(showStarsButton_Click);
            Controls.Add(showStarsButton);

            showColoniesButton = Descriptor.CreateButton("ShowColoniesButton");
            showColoniesButton.Location = Descriptor.GetPoint("ShowColoniesButtonPos");
            showColoniesButton.ToolTipText = Cydato.StringDB.LOC[0x1d2];
            showColoniesButton.Click += new EventHandler(showColoniesButton_Click);
            Controls.Add(showColoniesButton);

            showEmpiressButton = Descriptor.CreateButton("ShowFleetsButton");
            showEmpiressButton.Location = Descriptor.GetPoint("ShowFleetsButtonPos");
            showEmpiressButton.ToolTipText = Cydato.StringDB.LOC[0x1d3];
            showEmpiressButton.Click += new EventHandler(showFleetsButton_Click);
            Controls.Add(showEmpiressButton);

            showWormHolesButton = Descriptor.CreateButton("ShowWormHolesButton");
            showWormHolesButton.Location = Descriptor.GetPoint("ShowWormHolesButtonPos");
            showWormHolesButton.ToolTipText = Cydato.StringDB.LOC[0x1d4];
            showWormHolesButton.Click += new EventHandler(showWormHolesButton_Click);
            Controls.Add(showWormHolesButton);

            ResumeLayout();

            // Stars start on, and CreateBitMap runs last because it reads all four buttons, the
            // colours and innerSize set above.
            showStarsButton.Selected = true;
            CreateBitMap();
        }

        void showWormHolesButton_Click(object sender, EventArgs e)
        {
            // After toggling, CheckAnySelected forces stars back on if wormholes, colonies and
            // empires are all off.
            showWormHolesButton.Selected = !showWormHolesButton.Selected;
            CheckAnySelected();
            CreateBitMap();
        }

        void showColoniesButton_Click(object sender, EventArgs e)
        {
            showColoniesButton.Selected = !showColoniesButton.Selected;
            CheckAnySelected();
            CreateBitMap();
        }

        void showFleetsButton_Click(object sender, EventArgs e)
        {
            showEmpiressButton.Selected = !showEmpiressButton.Selected;
            CheckAnySelected();
            CreateBitMap();
        }

        void showStarsButton_Click(object sender, EventArgs e)
        {
            // Unlike the other toggles, this one skips CheckAnySelected, so stars can be turned
            // off with no other layer on, leaving only the background and highlights.
            showStarsButton.Selected = !showStarsButton.Selected;
            CreateBitMap();
        }

        /// <summary>
        /// Example: innerSize 200x100 and a 100x80 map give scaleW 2 and scaleH 1.25, so the scale
        /// is 1.25, _xBorder is (200-125)/2 = 37 after truncation, and _yBorder is 0.
        /// </summary>
        public void CreateBitMap()
        {
            // create a big ol' bitmap for this sucker

            bm = new Bitmap(innerSize.Width, innerSize.Height);

            // find largest scale we can image this map with

            float scaleW = (float)innerSize.Width / (float)sMap.Width;
            float scaleH = (float)innerSize.Height / (float)sMap.Height;
            _mapScale = Math.Min(scaleW, scaleH);

            _xBorder = (int)((innerSize.Width - _mapScale * sMap.Width) / 2);
            _yBorder = (int)((innerSize.Height - _mapScale * sMap.Height) / 2);

            Graphics g = Graphics.FromImage(bm);

            g.FillRectangle(borderColor.brush, 0, 0, innerSize.Width, innerSize.Height);
            // The outer fill shows only as the border strips; this inner fill covers the scaled
            // map's extent.
            g.FillRectangle(spaceColor.brush, _xBorder, _yBorder, innerSize.Width - 2 * _xBorder, innerSize.Height - 2 * _yBorder);

            // Stars and dust are drawn at alpha 128 whenever the wormhole or colony layer is also
            // on.
            bool faint = showWormHolesButton.Selected || showColoniesButton.Selected;

            // Empire territory goes first because SetPixel stores colours rather than blending, so
            // later dots replace territory pixels.
            if (showEmpiressButton.Selected)
            {
                DrawEmpire();
            }

            if (showStarsButton.Selected)
            {
                DrawStars(faint);
            }

            if (showWormHolesButton.Selected)
            {
                DrawWormholes();
            }

            if (showColoniesButton.Selected)
            {
                GenerateColonyMap();
            }

            // Highlights are drawn on every rebuild, whatever the toggles say.
            DrawHighlightedPositions();

            Invalidate();
        }

        /// <summary>
        /// Inverse of SquareToPoint for a control pixel: it removes the map-area offset and border,
        /// then divides by the scale. The row is found first because the half-square shift depends
        /// on it. Example: scale 2 with zero offsets and p=(11,7) gives Y=3, which is odd, so X =
        /// 5.5-0.5 = 5.
        /// </summary>
        public Point PointToSquare(Point p)
        {
            Point retVal = Point.Empty;

            retVal.Y = (int)((p.Y - borderTop - _yBorder) / _mapScale);
            float xOffset = ((retVal.Y & 1) == 1) ? 0.5f : 0.0f;
            retVal.X = (int)(((p.X - borderLeft - _xBorder) / _mapScale) - xOffset);

            return retVal;
        }

        /// <summary>
        /// Detaches first so a previous viewer stops moving the rectangle. The highlight list is
        /// reset, but the bitmap is not rebuilt, so old highlights stay visible until the next
        /// CreateBitMap.
        /// </summary>
        public void AttachToViewer(StarMapViewer sv)
        {
            DetachFromViewer();
            sMapViewer = sv;
            highlightedPositions = new List<SPos>();

            if (sMapViewer != null)
            {
                sMapViewer.viewAreaChanged += new StarMapViewer.ViewAreaChanged(ViewAreaChangedHandler);
            }
        }

        public void DetachFromViewer()
        {
            // Removing a fresh delegate works because delegates compare equal when they have the
            // same target and method; sMapViewer itself is left set.
            if (sMapViewer != null)
            {
                sMapViewer.viewAreaChanged -= new StarMapViewer.ViewAreaChanged(ViewAreaChangedHandler);
            }
        }

        public void SetHighlightedPositions(List<SPos> points)
        {
            // Rebuilds the whole bitmap so the new dots replace the old ones.
            highlightedPositions = points;
            CreateBitMap();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The base paint runs first; the bitmap and the rectangle are then drawn over it.
            base.OnPaint(e); // draw SMAP

            e.Graphics.DrawImage(bm, borderLeft, borderTop);

            // draw bounding box

            if (_showVisibleArea && sMapViewer != null && !sMapViewer.WholeMapVisible())
            {
                e.Graphics.FillRectangle(visibleAreaColor.brush, _visibleArea);
                e.Graphics.DrawRectangle(visibleBorderColor.pen, _visibleArea);
            }
        }

        /// <summary>
        /// Goes through the visibleArea setter so the map rectangle is converted to pixels and a
        /// repaint is queued.
        /// </summary>
        protected void ViewAreaChangedHandler(StarMapViewer.ViewAreaChangedArgs e)
        {
            visibleArea = e.visibleArea;
        }

        public float mapScale
        {
            get { return _mapScale; }
        }

        public Size mapBorder
        {
            get { return new Size(_xBorder, _yBorder); }
        }

        /// <summary>
        /// Write-only; it converts a rectangle in map squares to control pixels. Example: scale
        /// 1.25, _xBorder 37, borderLeft 10 and X=40 give 50+37+10 = 97, and Width 20 gives 25. The
        /// odd-row half-square shift is not applied here.
        /// </summary>
        public Rectangle visibleArea
        {
            set
            {
                _visibleArea.X = (int)(value.X * _mapScale) + _xBorder;
                _visibleArea.Y = (int)(value.Y * _mapScale) + _yBorder;
                _visibleArea.Width = (int)(value.Width * _mapScale);
                _visibleArea.Height = (int)(value.Height * _mapScale);

                _visibleArea.X += borderLeft;
                _visibleArea.Y += borderTop;

                Invalidate();
            }
        }

        public bool showVisibleArea
        {
            get { return _showVisibleArea; }
            set { _showVisibleArea = value; }
        }

        public Armada2526.Campaign.StarMap StarMap
        {
            get { return sMap; }
            // Replacing the map recomputes the scale and borders for its dimensions.
            set {
                sMap = value;
                CreateBitMap();
                Invalidate();
            }
        }

        /// <summary>
        /// With a scale of at least 2 it draws a 2x2 block, otherwise a single pixel. Example:
        /// scale 2.5 with square (3,1), an odd row, gives xPix = _xBorder + (int)8.75 = _xBorder+8
        /// and yPix = _yBorder+2.
        /// </summary>
        protected void AddDot(int x, int y, Color c)
        {
            // x and y are in square coords

            float xOffset = ((y & 1) == 1) ? 0.5f : 0.0f;

            int xPix = _xBorder + (int)((x + xOffset) * _mapScale);
            int yPix = _yBorder + (int)((y) * _mapScale);

            if (_mapScale >= 2)
            {
                bm.SetPixel(xPix, yPix, c);
                bm.SetPixel(xPix, yPix + 1, c);
                // The right-hand column is skipped when it would fall past the bitmap's right
                // edge.
                if (xPix + 1 < innerSize.Width)
                {
                    bm.SetPixel(xPix + 1, yPix, c);
                    bm.SetPixel(xPix + 1, yPix + 1, c);
                }
            }
            else
            {
                bm.SetPixel(xPix, yPix, c);
            }
        }

        /// <summary>
        /// Draws a 3x3 block centred on the square's pixel, clipping each pixel to the bitmap's
        /// bounds.
        /// </summary>
        protected void AddBigDot(int x, int y, Color c)
        {
            float xOffset = ((y & 1) == 1) ? 0.5f : 0.0f;

            int xPix = _xBorder + (int)((x + xOffset) * _mapScale);
            int yPix = _yBorder + (int)((y) * _mapScale);

            for (int dy = -1; dy <= 1; dy++)
            {
                int cy = yPix + dy;
                if (cy < 0 || cy >= innerSize.Height) continue;

                for (int dx = -1; dx <= 1; dx++)
                {
                    int cx = xPix + dx;
                    if (cx < 0 || cx >= innerSize.Width) continue;
                    bm.SetPixel(cx, cy, c);
                }
            }
        }

        void GenerateColonyMap()
        {
            // Colony ownership is what the UI player believes, so the layer needs that player.
            if (Game.UIPlayer == null) return;

            foreach (Colony c in Colony.Colonies)
            {
                Player p = Game.UIPlayer.PlayerBelievedToOwnStar(c);
                
                // Colonies the UI player attributes to no one are not drawn.
                if (p == null) continue;

                Color col;
                
                // Colours are chosen in this order: own, at war, allied, any other owner. War is
                // checked before alliance, so it takes precedence.
                if (p == Game.UIPlayer)
                {
                    col = Color.FromArgb(113, 177, 243);
                }
                else if (Game.Diplomacy.AtWar(p, Game.UIPlayer))
                {
                    col = Color.FromArgb(255, 30, 46);
                }
                else if (Game.Diplomacy.Allied(p, Game.UIPlayer))
                {
                    col = Color.FromArgb(88, 248, 79);
                }
                else
                {
                    col = Color.FromArgb(204, 179, 102);
                }

                AddDot(c.Pos.X, c.Pos.Y, col);
            }
        }

        /// <summary>
        /// Scans every square. A star hides any dust on its square, and only squares whose dust
        /// level casts to a positive value get a dust dot.
        /// </summary>
        void DrawStars(bool faint)
        {
            for (int y = 0; y < sMap.Height; y++)
                for (int x = 0; x < sMap.Width; x++)
                {
                    Star s = sMap.GetStarAt(x, y);

                    if (s != null)
                    {
                        Color c = s.GetMiniMapColor();
                        
                        if (faint) c = Color.FromArgb(128, c);
                        
                        AddDot(x, y, c);
                    }
                    else if ((int)sMap.GetDustLevel(new SPos(x, y)) > 0)
                    {
                        StarMap.DustLevel l = sMap.GetDustLevel(new SPos(x, y));
                        // Light dust gets the light colour; any other positive level gets the
                        // heavy colour.
                        Color c = l == StarMap.DustLevel.Light ? lightDustColor : heavyDustColor;

                        if (faint) c = Color.FromArgb(128, c);

                        AddDot(x, y, c);
                    }
                }
        }

        void DrawWormholes()
        {
            // Only wormholes the UI player has explored are drawn, so without that player nothing
            // is drawn.
            if (Game.UIPlayer == null) return;

            Graphics g = Graphics.FromImage(bm);

            Pen normalPen = new Pen(Color.FromArgb(140, 198, 158, 239), 1);
            Pen enhPen = new Pen(Color.FromArgb(140, 148, 223, 255), 1);
            Pen scrambledPen = new Pen(Color.FromArgb(140, 252, 147, 173), 1);

            foreach (Wormhole wh in sMap.Wormholes)
            {
                if (Game.UIPlayer.WormholeExplored(wh))
                {
                    // Level 0 uses the normal pen, level 1 the enhanced pen, and any other level
                    // the scrambled pen.
                    Pen p = wh.Level == 0 ? normalPen : (wh.Level == 1) ? enhPen : scrambledPen;
                    
                    Point p1 = SquareToPoint(wh.Mouth1);
                    Point p2 = SquareToPoint(wh.Mouth2);

                    // Each wormhole is drawn as a straight line between the bitmap pixels of its
                    // two mouths.
                    g.DrawLine(p, p1, p2);
                }
            }

            normalPen.Dispose();
            enhPen.Dispose();
            scrambledPen.Dispose();
            g.Dispose();
        }

        /// <summary>
        /// Grows territory around stars on a pixel grid. Each cell holds 0 for empty, int.MaxValue
        /// for a star never observed, or the believed owner's index plus one. Unowned observed
        /// stars stay 0.
        /// </summary>
        void DrawEmpire()
        {
            Player p = Game.UIPlayer;
            
            if (p == null) return;

            int w = bm.Width;
            int h = bm.Height;

            // create temporary array

            int[,] bitArr = new int[w, h];

            // build initial array

            foreach (Star s in sMap.Stars())
            {
                // The grid is indexed by bitmap pixel, so each star seeds the pixel it maps to.
                Point sp = SquareToPoint(s.Pos);

                if (p.TurnStarObserved(s.Index) == -1)
                {
                    bitArr[sp.X, sp.Y] = int.MaxValue;
                }
                else
                {
                    Player pSym = p.PlayerBelievedToOwnStar(s.Index);
                    if (pSym != null) bitArr[sp.X, sp.Y] = pSym.Index + 1;
                }
            }

            // smear the right number of times

            for (int rep = 0; rep < 9; rep++)
            {
                // make a copy...

                int[,] bitArr2 = bitArr.Clone() as int[,];

                int x, y;

                // go through the original; spread out to the new array

                for (y = 0; y < h; y++)
                    for (x = 0; x < w; x++)
                    {
                        int v = bitArr[x, y];
                        if (v == 0) continue;

                        // Only cells empty at the start of the pass are filled. When neighbours
                        // compete, the last writer in scan order wins, which is the cell below.
                        if ((x > 0) && (bitArr[x - 1, y] == 0)) bitArr2[x - 1, y] = v;
                        if ((x < (w - 1)) && (bitArr[x + 1, y] == 0)) bitArr2[x + 1, y] = v;
                        if ((y > 0) && (bitArr[x, y - 1] == 0)) bitArr2[x, y - 1] = v;
                        if ((y < (h - 1)) && (bitArr[x, y + 1] == 0)) bitArr2[x, y + 1] = v;
                    }

                // copy the new one back

                bitArr = bitArr2;
            }

            // go through the final array and color pixels

            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int v = bitArr[x, y];
                    // Empty cells and unobserved regions keep whatever the background fill left
                    // there.
                    if ((v == 0) || (v == int.MaxValue)) continue;

                    Player pp = Game.players[v - 1];

                    // Alternating rows take the owner's primary and secondary colours, which gives
                    // territory a striped look.
                    if ((y & 1) == 0)
                    { // even row
                        bm.SetPixel(x, y, pp.Symbols.PrimaryColor);
                    }
                    else
                    { // odd row
                        bm.SetPixel(x, y, pp.Symbols.SecondaryColor);
                    }
                }
        }

        void DrawHighlightedPositions()
        {
            // Highlights are always opaque green 3x3 blocks.
            Color highlightColor = Color.FromArgb(0, 255, 0);

            foreach (var pos in highlightedPositions)
            {
                AddBigDot(pos.X, pos.Y, highlightColor);
            }
        }

        /// <summary>
        /// Guarantees that at least one layer stays on once another layer has been turned off.
        /// </summary>
        void CheckAnySelected()
        {
            if (!showEmpiressButton.Selected && !showColoniesButton.Selected && !showWormHolesButton.Selected)
            {
                showStarsButton.Selected = true;
            }
        }

        /// <summary>
        /// Returns bitmap pixels relative to bm, without the map-area offset. Example: scale 2 and
        /// square (4,3) give X = _xBorder + 9 and Y = _yBorder + 6.
        /// </summary>
        Point SquareToPoint(SPos s)
        {
            Point outP = new Point();

            float xOffset = ((s.Y & 1) == 1) ? 0.5f : 0.0f;

            outP.X = _xBorder + (int)((s.X + xOffset) * _mapScale);
            outP.Y = _yBorder + (int)(s.Y * _mapScale);

            return outP;
        }
    }
}

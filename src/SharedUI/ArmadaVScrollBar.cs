/*
 * Paints a vertical scroll bar from bitmaps named by a descriptor's base name: a normal set
 * (Frame0) and a highlighted set (Frame1), with the highlighted one used for any region that is
 * hovered or pressed. The arrow length is reported shorter than the arrow bitmap by the
 * descriptor's overlap, so the bitmaps reach into the shaft. The thumb is assembled from a top
 * cap, a tiled middle and a bottom cap, with a centred grip when it is tall enough.
 */
using System.Windows.Forms;
using System.Drawing;
using Cydato.Forms;

using Armada2526.SharedUI;


namespace Armada2526.SharedUI
{
   	class ArmadaVScrollBar : CustomVScrollBar
	{
        /// <summary>
        /// Fields without _H hold normal-state images; fields with _H hold the highlighted
        /// versions.
        /// </summary>
        protected Bitmap incArrowBM;
		protected Bitmap decArrowBM;
		protected Bitmap thumbTopBM;
		protected Bitmap thumbMiddleBM;
		protected Bitmap thumbBottomBM;
		protected Bitmap incArrowBM_H;
		protected Bitmap decArrowBM_H;
		protected Bitmap thumbTopBM_H;
		protected Bitmap thumbMiddleBM_H;
		protected Bitmap thumbBottomBM_H;
		protected Bitmap thumbGripBM;
        protected Bitmap thumbGripBM_H;
		protected Bitmap trackBM;
		protected Bitmap trackBM_H;
		/// <summary>
		/// Taken from the descriptor's ThumbOverlap: how many pixels each arrow bitmap reaches past
		/// its region into the shaft.
		/// </summary>
		protected int arrowOverlap;

        protected ScrollBarDescriptor descriptor;


        public ArmadaVScrollBar()
            : this(CommonUI.defaultScrollBarDescriptor)
        {
        }

        /// <summary>
        /// Graphics are loaded before PreferredSize is read, since its sizes come from the bitmaps.
        /// The control starts at, and cannot shrink below, that size.
        /// </summary>
        public ArmadaVScrollBar(ScrollBarDescriptor sd)
		{
            this.descriptor = sd;
			arrowOverlap = sd.ThumbOverlap;
			SetStyle(ControlStyles.UserPaint, true);
			UpdateStyles();
			// An ARGB value of 0 is fully transparent.
			this.BackColor = Color.FromArgb(0);
			LoadGraphics();

            this.MinimumSize = PreferredSize;
            this.Size = PreferredSize;
		}

        protected virtual void LoadGraphics()
        {
            // The descriptor's base name plus a part name and a frame suffix picks each bitmap;
            // Frame1 is the highlighted state.
            string path = "@" + descriptor.BaseName + "_";

            incArrowBM = (Bitmap)Armada.imageManager.LoadFile(path + "IncArrow_Frame0");
            decArrowBM = (Bitmap)Armada.imageManager.LoadFile(path + "DecArrow_Frame0");
            thumbTopBM = (Bitmap)Armada.imageManager.LoadFile(path + "ThumbTop_Frame0");
            thumbMiddleBM = (Bitmap)Armada.imageManager.LoadFile(path + "ThumbCenter_Frame0");
            thumbBottomBM = (Bitmap)Armada.imageManager.LoadFile(path + "ThumbBottom_Frame0");
            thumbGripBM = (Bitmap)Armada.imageManager.LoadFile(path + "ThumbGrip_Frame0");
            trackBM = (Bitmap)Armada.imageManager.LoadFile(path + "Track_Frame0");

            incArrowBM_H = (Bitmap)Armada.imageManager.LoadFile(path + "IncArrow_Frame1");
            decArrowBM_H = (Bitmap)Armada.imageManager.LoadFile(path + "DecArrow_Frame1");
            thumbTopBM_H = (Bitmap)Armada.imageManager.LoadFile(path + "ThumbTop_Frame1");
            thumbMiddleBM_H = (Bitmap)Armada.imageManager.LoadFile(path + "ThumbCenter_Frame1");
            thumbBottomBM_H = (Bitmap)Armada.imageManager.LoadFile(path + "ThumbBottom_Frame1");
            thumbGripBM_H = (Bitmap)Armada.imageManager.LoadFile(path + "ThumbGrip_Frame1");
            trackBM_H = (Bitmap)Armada.imageManager.LoadFile(path + "Track_Frame1");
        }

		/// <summary>
		/// These fall back to 2 pixels when no bitmap is loaded. Example: a 20-pixel-high arrow
		/// with overlap 4 gives an arrow region of 16.
		/// </summary>
		protected override int EndArrowLength { get { return decArrowBM != null? decArrowBM.Height - arrowOverlap : 2; } }
		/// <summary>
		/// The minimum thumb is just the two caps, so at that size the middle has no height.
		/// </summary>
		protected override int MinThumbLength { get { return thumbTopBM != null ? thumbTopBM.Height + thumbBottomBM.Height : 2; } }
        protected override int PreferredWidth { get { return decArrowBM != null ? decArrowBM.Width : 2; } }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;

            DrawShaft(e);
            // The Rectangle overload of DrawImageUnscaled uses only the location, so each bitmap
            // appears at its native size.
            if (overRegion == ScrollBarRegion.DecArrow || mouseDownRegion == ScrollBarRegion.DecArrow)
                g.DrawImageUnscaled(decArrowBM_H, DecArrowRectangle);
            else
                g.DrawImageUnscaled(decArrowBM, DecArrowRectangle);

            // The increasing arrow is shifted up by the overlap so its full bitmap ends at the
            // control's bottom. With height 300 and region Y 284 (20 - 4 = 16 high), it is drawn
            // from 280 to 300.
            Rectangle temp = IncArrowRectangle;
            temp.Y -= arrowOverlap;
            temp.Height += arrowOverlap;
            if (overRegion == ScrollBarRegion.IncArrow || mouseDownRegion == ScrollBarRegion.IncArrow)
                g.DrawImageUnscaled(incArrowBM_H, temp);
            else
                g.DrawImageUnscaled(incArrowBM, temp);

            // All thumb parts share one highlight state, whether the thumb is hovered or being
            // dragged.
            bool mouseIn = overRegion == ScrollBarRegion.Thumb || mouseDownRegion == ScrollBarRegion.Thumb;

            // The top cap is centred horizontally within the thumb's width.
            Rectangle topRect = ThumbRectangle;
            topRect.Width = thumbTopBM.Width;
            topRect.X += (ThumbRectangle.Width - topRect.Width) / 2;
            topRect.Height = thumbTopBM.Height;
            if (mouseIn)
                g.DrawImageUnscaled(thumbTopBM_H, topRect);
            else
                g.DrawImageUnscaled(thumbTopBM, topRect);

            // The bottom cap is aligned to the thumb's bottom edge.
            int limit = ThumbRectangle.Y + ThumbRectangle.Height - thumbBottomBM.Height;
            Rectangle bottomRect = ThumbRectangle;
            bottomRect.Y = limit;
            bottomRect.Height = thumbBottomBM.Height;
            if (mouseIn)
                g.DrawImageUnscaled(thumbBottomBM_H, bottomRect);
            else
                g.DrawImageUnscaled(thumbBottomBM, bottomRect);

            // The middle spans the height between the caps, centred horizontally at the middle
            // bitmap's width.
            Rectangle middleRectangle = ThumbRectangle;
            middleRectangle.Y += thumbTopBM.Height;
            middleRectangle.Height -= thumbTopBM.Height;
            middleRectangle.Height -= thumbBottomBM.Height;
            middleRectangle.Width = thumbMiddleBM.Width;
            middleRectangle.X += (ThumbRectangle.Width - middleRectangle.Width) / 2;
       
            // The middle bitmap is tiled downward; the last tile is clipped to the height left.
            // Example: a 50-pixel middle with 16-pixel tiles draws three whole tiles (48 pixels)
            // and one 2-pixel slice.
            Rectangle toDraw = middleRectangle;
            toDraw.Height = thumbMiddleBM.Height;
            // The Height > 0 test skips tiling when the thumb is at its minimum length.
            while (middleRectangle.Height > 0 && toDraw.Y < middleRectangle.Y + middleRectangle.Height)
            {
                if (toDraw.Y + toDraw.Height > middleRectangle.Y + middleRectangle.Height)
                {
                    toDraw.Height = middleRectangle.Y + middleRectangle.Height - toDraw.Y;
                    if (mouseIn)
                        g.DrawImageUnscaledAndClipped(thumbMiddleBM_H, toDraw);
                    else
                        g.DrawImageUnscaledAndClipped(thumbMiddleBM, toDraw);
                    break;
                }
                else
                {
                    if (mouseIn)
                        g.DrawImageUnscaled(thumbMiddleBM_H, toDraw);
                    else
                        g.DrawImageUnscaled(thumbMiddleBM, toDraw);
                    toDraw.Y += toDraw.Height;
                }
            }

            if (thumbGripBM != null)
            {
                // The grip is drawn only when the thumb is at least twice the grip's height, and
                // it is centred on both axes.
                if (ThumbRectangle.Height >= thumbGripBM.Height * 2)
                {
                    int x = ThumbRectangle.X + (ThumbRectangle.Width - this.thumbGripBM.Width) / 2;
                    int y = ThumbRectangle.Y + (ThumbRectangle.Height - thumbGripBM.Height) / 2;
                    if (mouseIn)
                        g.DrawImage(this.thumbGripBM_H, new Point(x, y));
                    else
                        g.DrawImage(this.thumbGripBM, new Point(x, y));
                }
            }
        }

        /// <summary>
        /// Fills the decreasing shaft, then the increasing shaft, each highlighted on its own.
        /// DrawImage with a Rectangle stretches the track bitmap to fit each shaft.
        /// </summary>
        private void DrawShaft(PaintEventArgs e)
        {
            for (int i = 0 ; i < 2; i++)
            {
                Rectangle rect = (i == 0) ? DecShaftRectangle : IncShaftRectangle;

                Bitmap bitmap = trackBM;
                
                if (i == 0) {
                    if(overRegion == ScrollBarRegion.DecShaft || mouseDownRegion == ScrollBarRegion.DecShaft)
                        bitmap = trackBM_H;
                }

                if (i == 1) {
                    if(overRegion == ScrollBarRegion.IncShaft || mouseDownRegion == ScrollBarRegion.IncShaft)
                        bitmap = trackBM_H;
                }

                e.Graphics.DrawImage(bitmap, rect);
            }
        }
    }
}

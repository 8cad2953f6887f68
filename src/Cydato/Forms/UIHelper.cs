using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace Cydato.Forms
{
	/// <summary>
	/// Summary description for UIHelper.
	/// </summary>
	internal static class UIHelper
	{
        /// <summary>
        /// Creates a Region with clipped corners.
        /// </summary>
        /// <param name="c">Control</param>
        /// <param name="tl">Top left corner clip amount.</param>
        /// <param name="tr">Top right corner clip amount.</param>
        /// <param name="br">Bottom right corner clip amount.</param>
        /// <param name="bl">Bottom left corner clip amount.</param>
        /// <returns></returns>
        public static Region CreateClippedCornerRegion(Control c, int tl, int tr, int br, int bl)
        {
            return CreateClippedCornerRegion(c.ClientRectangle, tl, tr, br, bl);
        }


        /// <summary>
        /// Creates a Region with clipped corners.
        /// </summary>
        /// <param name="r">Rectangle</param>
        /// <param name="tl">Top left corner clip amount.</param>
        /// <param name="tr">Top right corner clip amount.</param>
        /// <param name="br">Bottom right corner clip amount.</param>
        /// <param name="bl">Bottom left corner clip amount.</param>
        /// <returns></returns>
        public static Region CreateClippedCornerRegion(Rectangle r, int tl, int tr, int br, int bl)
        {
            Point[] p = CreateClippedCornerPoints(r, tl, tr, br, bl);
            GraphicsPath gp = new GraphicsPath();
            gp.AddPolygon(p);
            return new Region(gp);
        }

        /// <summary>
        /// Returns eight points clockwise from the top-left, two per corner, each cut inward by
        /// that corner's amount. E.g. r = (0,0,100,50), tl = 10 gives p[0] = (0,10) and p[1] =
        /// (10,0); an amount of 0 leaves both points on the corner.
        /// </summary>
        public static Point[] CreateClippedCornerPoints(Rectangle r, int tl, int tr, int br, int bl)
        {
            Point[] p = new Point[8];

            // Setup points
            p[0].X = r.X;
            p[0].Y = r.Y;
            // Each pair starts on the same corner and is split apart by the offsets below.
            p[1] = p[0];
            p[2].X = r.X + r.Width;
            p[2].Y = r.Y;
            p[3] = p[2];
            p[4].X = p[2].X;
            p[4].Y = r.Y + r.Height;;
            p[5] = p[4];
            p[6].X = r.X;
            p[6].Y = p[4].Y;
            p[7] = p[6];

            p[0].Y += tl;
            p[1].X += tl;
            p[2].X -= tr;
            p[3].Y += tr;
            p[4].Y -= br;
            p[5].X -= br;
            p[6].X += bl;
            p[7].Y -= bl;

            return p;
        }

        /// <summary>
        /// Draw a cut cornered rectangle with 'depth'.
        /// </summary>
        /// <param name="g"></param>
        /// <param name="p"></param>
        /// <param name="width"></param>
        /// <param name="alpha"></param>
        public static void OutlineCutRectangle3D(Graphics g, Point[] p, int width, int alpha)
        {
            float lineWidth = 1.0f;
            Pen[] pn = new Pen[5];
            pn[0] = new Pen(Color.FromArgb(alpha, 255, 255, 255), lineWidth);    // Top/Left
            pn[1] = new Pen(Color.FromArgb(alpha, 225, 225, 225), lineWidth);    // Top/Right
            pn[2] = new Pen(Color.FromArgb(alpha, 145, 145, 145), lineWidth);
            pn[3] = new Pen(Color.FromArgb(alpha, 80, 80, 80), lineWidth);      // Bot/Left
            pn[4] = new Pen(Color.FromArgb(alpha, 60, 60, 60), lineWidth);      // Bot/Right

            Point[] p2 = new Point[8];
            // The recursive overload moves the points inward, so it gets a copy and the caller's
            // array stays unchanged.
            p.CopyTo(p2, 0);

            OutlineCutRectangle3D(g, p2, width, pn);
        }

        /// <summary>
        /// Draws one 1-pixel ring, then recurses with every point moved one pixel inward, giving
        /// one ring per unit of width. A width of 1 or less draws a single ring.
        /// </summary>
        private static void OutlineCutRectangle3D(Graphics g, Point[] p, int width, Pen[] pn)
        {
            g.DrawLine(pn[0], p[0], p[1]);
            // Ends are pulled in by one pixel so this edge doesn't overdraw the corner diagonals.
            g.DrawLine(pn[1], p[1].X + 1, p[1].Y, p[2].X - 1, p[2].Y);
            g.DrawLine(pn[2], p[2], p[3]);
            g.DrawLine(pn[3], p[3].X, p[3].Y + 1, p[4].X, p[4].Y - 1);
            g.DrawLine(pn[4], p[4], p[5]);
            g.DrawLine(pn[3], p[5].X - 1, p[5].Y, p[6].X + 1, p[6].Y);
            g.DrawLine(pn[2], p[6], p[7]);
            g.DrawLine(pn[1], p[7].X, p[7].Y + 1, p[0].X, p[0].Y - 1);

            // Doubles the diagonal cut lines so thick bevels have no gaps at the corners.
            if (width > 1)
            {
                g.DrawLine(pn[0], p[0].X + 1, p[0].Y, p[1].X, p[1].Y + 1);
                g.DrawLine(pn[2], p[2].X, p[2].Y + 1, p[3].X - 1, p[3].Y);
                g.DrawLine(pn[4], p[4].X - 1, p[4].Y, p[5].X, p[5].Y - 1);
                g.DrawLine(pn[2], p[6].X, p[6].Y - 1, p[7].X + 1, p[7].Y);
            }

            if (width > 1)
            {
                p[0].X += 1; p[0].Y += 1;
                p[1].X += 1; p[1].Y += 1;
                p[2].X -= 1; p[2].Y += 1;
                p[3].X -= 1; p[3].Y += 1;
                p[4].X -= 1; p[4].Y -= 1;
                p[5].X -= 1; p[5].Y -= 1;
                p[6].X += 1; p[6].Y -= 1;
                p[7].X += 1; p[7].Y -= 1;

                OutlineCutRectangle3D(g, p, width - 1, pn);
            }
        }

        /// <summary>
        /// Draw a cut cornered rectangle with 'depth'.
        /// </summary>
        /// <param name="g"></param>
        /// <param name="p"></param>
        /// <param name="width"></param>
        /// <param name="alpha"></param>
        public static void OutlineCutRectangle3DIndent(Graphics g, Point[] p, int width, int alpha)
        {
            float lineWidth = 1.0f;
            Pen[] pn = new Pen[5];
            pn[4] = new Pen(Color.FromArgb(alpha, 255, 255, 255), lineWidth);    // Top/Left
            pn[3] = new Pen(Color.FromArgb(alpha, 225, 225, 225), lineWidth);    // Top/Right
            pn[2] = new Pen(Color.FromArgb(alpha, 145, 145, 145), lineWidth);
            pn[1] = new Pen(Color.FromArgb(alpha, 80, 80, 80), lineWidth);      // Bot/Left
            pn[0] = new Pen(Color.FromArgb(alpha, 60, 60, 60), lineWidth);      // Bot/Right

            Point[] p2 = new Point[8];
            p.CopyTo(p2, 0);

            OutlineCutRectangle3D(g, p2, width, pn);
        }

        /// <summary>
        /// Draw a cut cornered rectangle.
        /// </summary>
        /// <param name="g"></param>
        /// <param name="p"></param>
        /// <param name="pen"></param>
        public static void OutlineCutRectangle(Graphics g, Point[] p, Pen pen)
        {
            g.DrawLine(pen, p[0], p[1]);
            g.DrawLine(pen, p[1].X + 1, p[1].Y, p[2].X - 1, p[2].Y);
            // The right and bottom edges are shifted in by one pixel so the outline stays inside a
            // rectangle of the same bounds.
            g.DrawLine(pen, p[2].X - 1, p[2].Y, p[3].X - 1, p[3].Y);
            g.DrawLine(pen, p[3].X - 1, p[3].Y + 1, p[4].X - 1, p[4].Y - 1);
            g.DrawLine(pen, p[4].X - 1, p[4].Y, p[5].X, p[5].Y - 1);
            g.DrawLine(pen, p[5].X - 1, p[5].Y - 1, p[6].X, p[6].Y - 1);
            g.DrawLine(pen, p[6], p[7]);
            g.DrawLine(pen, p[7].X, p[7].Y + 1, p[0].X, p[0].Y - 1);
        }

        /// <summary>
        /// drawa a greyscale image
        /// </summary>
        /// <param name="g"></param>
        /// <param name="bm"></param>
        /// <param name="pos"></param>
        public static void DrawImageGreyscale(Graphics g, Bitmap bm, Point pos)
        {
            UIHelper.DrawImageGreyscale(g, bm, pos, bm.Size);
        }


        /// <summary>
        /// drawa a greyscale image
        /// </summary>
        /// <param name="g"></param>
        /// <param name="bm"></param>
        /// <param name="pos"></param>
        /// <param name="sz"></param>
        public static void DrawImageGreyscale(Graphics g, Bitmap bm, Point pos, Size sz)
        {
            // Rows are the input R, G, B weights. Every output channel gets the same value, 0.45R
            // + 0.45G + 0.27B, so the image turns grey; values above 1 are clamped. Alpha passes
            // through unchanged.
            float[][] hsb = { new float[] {0.45f, 0.45f, 0.45f, 00, 0},
							  new float[] {0.45f, 0.45f, 0.45f, 00, 0},
							  new float[] {0.27f, 0.27f, 0.27f, 00, 0},
							  new float[] {00, 00, 0, 1, 0},
							  new float[] {00, 0, 00, 0, 1}};
            
            ColorMatrix cm = new ColorMatrix(hsb);
            UIHelper.DrawImageWithColorMatrix(g, bm, pos, sz, cm);
        }


        /// <summary>
        /// drawa a greyscale image with a red tint
        /// </summary>
        /// <param name="g"></param>
        /// <param name="bm"></param>
        /// <param name="pos"></param>
        public static void DrawImageRedscale(Graphics g, Bitmap bm, Point pos)
        {
            UIHelper.DrawImageRedscale(g, bm, pos, bm.Size);
        }


        /// <summary>
        /// drawa a greyscale image with a red tint
        /// </summary>
        /// <param name="g"></param>
        /// <param name="bm"></param>
        /// <param name="pos"></param>
        /// <param name="sz"></param>
        public static void DrawImageRedscale(Graphics g, Bitmap bm, Point pos, Size sz)
        {
            // The grey value 0.6R + 0.3G + 0.15B, with red weighted most heavily, goes to red in
            // full and to green and blue at half, which gives the red tint.
            float[][] hsb = { new float[] {0.6f, 0.3f, 0.3f, 00, 0},
							  new float[] {0.3f, 0.15f, 0.15f, 00, 0},
							  new float[] {0.15f, 0.075f, 0.075f, 00, 0},
							  new float[] {00, 00, 0, 1, 0},
							  new float[] {00, 0, 00, 0, 1}};

            ColorMatrix cm = new ColorMatrix(hsb);
            UIHelper.DrawImageWithColorMatrix(g, bm, pos, sz, cm);
        }


        /// <summary>
        /// draw a brighter image
        /// </summary>
        /// <param name="g"></param>
        /// <param name="bm"></param>
        /// <param name="pos"></param>
        public static void DrawImageBright(Graphics g, Bitmap bm, Point pos)
        {
            ImageAttributes ia = new ImageAttributes();
            // A gamma below 1 lifts the midtones, so the image looks brighter.
            ia.SetGamma(0.7f);
            g.DrawImage(bm, new Rectangle(pos.X, pos.Y, bm.Width, bm.Height), 0, 0, bm.Width, bm.Height, GraphicsUnit.Pixel, ia);
        }


        /// <summary>
        /// draw a brighter image
        /// </summary>
        /// <param name="g"></param>
        /// <param name="bm"></param>
        /// <param name="pos"></param>
        /// <param name="sz"></param>
        public static void DrawImageBright(Graphics g, Bitmap bm, Point pos, Size sz)
        {
            ImageAttributes ia = new ImageAttributes();
            ia.SetGamma(0.7f);
            // Scales the whole bitmap to sz.
            g.DrawImage(bm, new Rectangle(pos.X, pos.Y, sz.Width, sz.Height), 0, 0, bm.Width, bm.Height, GraphicsUnit.Pixel, ia);
        }


        /// <param name="g"></param>
        /// <param name="bm"></param>
        /// <param name="pos"></param>
        /// <param name="sz"></param>
        /// <param name="cm"></param>
        public static void DrawImageWithColorMatrix(Graphics g, Bitmap bm, Point pos, Size sz, ColorMatrix cm)
        {
            ImageAttributes ia = new ImageAttributes();
            // ColorAdjustType.Bitmap applies the matrix to bitmap drawing only.
            ia.SetColorMatrix(cm, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
            g.DrawImage(bm, new Rectangle(pos.X, pos.Y, sz.Width, sz.Height), 0, 0, bm.Width, bm.Height, GraphicsUnit.Pixel, ia);
        }



        /// <summary>
        /// Fill a rounded rectangle.
        /// </summary>
        /// <param name="g"></param>
        /// <param name="r"></param>
        /// <param name="cornerRadius"></param>
        /// <param name="brush"></param>
        public static void FillRoundedRectangle(Graphics g, Rectangle r, int cornerRadius, Brush brush)
        {
            int X = r.X;
            int Y = r.Y;
            int Right = r.Right - (cornerRadius + 1);
            int Bottom = r.Bottom - (cornerRadius + 1);

            GraphicsPath gp = new GraphicsPath();
            //Top/Left corner
            gp.AddArc(X, Y, cornerRadius, cornerRadius, 180, 90);
            //Top/Right corner
            gp.AddArc(Right, Y, cornerRadius, cornerRadius, 270, 90);
            //Bottom/Right corner
            gp.AddArc(Right, Bottom, cornerRadius, cornerRadius, 360, 90);
            //Bottom/Left corner
            gp.AddArc(X, Bottom, cornerRadius, cornerRadius, 90, 90);
            // Closing the figure supplies the straight edges between the arcs.
            gp.CloseAllFigures();

            g.FillPath(brush, gp);
        }


        /// <summary>
        /// Draw a rounded rectangle.
        /// </summary>
        /// <param name="g"></param>
        /// <param name="r"></param>
        /// <param name="cornerRadius"></param>
        /// <param name="pen"></param>
        public static void DrawRoundedRectangle(Graphics g, Rectangle r, int cornerRadius, Pen pen)
        {
            int X = r.X;
            int Y = r.Y;
            int Right = r.Right - (cornerRadius + 1);
            int Bottom = r.Bottom - (cornerRadius + 1);

            GraphicsPath gp = new GraphicsPath();
            //Top/Left corner
            gp.AddArc(X, Y, cornerRadius, cornerRadius, 180, 90);
            //Top/Right corner
            gp.AddArc(Right, Y, cornerRadius, cornerRadius, 270, 90);
            //Bottom/Right corner
            gp.AddArc(Right, Bottom, cornerRadius, cornerRadius, 360, 90);
            //Bottom/Left corner
            gp.AddArc(X, Bottom, cornerRadius, cornerRadius, 90, 90);
            gp.CloseAllFigures();

            g.DrawPath(pen, gp);
        }
	}
}

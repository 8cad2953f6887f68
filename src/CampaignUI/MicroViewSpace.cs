/*
 * Shows one map square as a 24 by 24 pixel tile. It draws the first frame of a star's image, or a
 * wormhole's bitmap when the UI player knows that mouth, and otherwise a bordered dark blue
 * square. Hovering shows the square in the zoom viewer, and leaving clears it.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

using Cydato;
using Armada2526.SharedUI;
using Armada2526.CoreTypes;
using Armada2526.CoreGame;

namespace Armada2526.CampaignUI
{
	class MicroViewSpace : Control
	{
		SPos square;
		Bitmap bm;

		public MicroViewSpace(SPos s)
		{
			square = s;
			this.SetStyle(ControlStyles.AllPaintingInWmPaint, true);
			this.SetStyle(ControlStyles.UserPaint, true);
			this.SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            this.SetStyle(ControlStyles.Selectable, false);
			this.UpdateStyles();
			Star star = Game.sMap.GetStarAt(s.X, s.Y);
			if (star != null)
			{
				string fileName = star.starType.imageName + "_Frame0";
				bm = Armada.imageManager.LoadFile(fileName);
			}
			else
			{
				Campaign.Wormhole wormhole = Game.sMap.GetWormholeAt(s);
				if (wormhole != null && Game.UIPlayer != null)
				{
					// Mouth1 is checked as index 0 and Mouth2 as index 1. An unknown mouth leaves
					// bm null.
					if (s == wormhole.Mouth1 && Game.UIPlayer.WormholeMouthKnown(wormhole, 0))
					{
						bm = wormhole.GetBitmap();
					}
					else if (s == wormhole.Mouth2 && Game.UIPlayer.WormholeMouthKnown(wormhole, 1))
					{
						bm = wormhole.GetBitmap();
					}
				}
			}
			Size = new Size(24, 24);
			this.BackColor = Color.Transparent;
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			if (bm == null)
			{
				e.Graphics.FillRectangle(Brushes.DarkBlue, ClientRectangle);
				Rectangle r = ClientRectangle;
				// DrawRectangle covers one pixel more than its size, so shrinking the rectangle
				// keeps the border inside the control.
				r.Height -= 1;
				r.Width -= 1;
				e.Graphics.DrawRectangle(Pens.DarkGray, r);
			}
			else
			{
				e.Graphics.DrawImage(bm, ClientRectangle);
			}
		}

		protected override void OnMouseEnter(EventArgs e)
		{
			base.OnMouseEnter(e);
			Armada.Form.UI.ShowInZoomViewer(square);
		}

		protected override void OnMouseLeave(EventArgs e)
		{
			base.OnMouseLeave(e);
			Armada.Form.UI.ShowInZoomViewer();
		}
	}
}

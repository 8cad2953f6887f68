/*
 * Editor view of the star map that previews a background graphic under the mouse before placement.
 * SetCursorObject replaces the preview, loading its texture set and inserting it at the front of
 * dustGraphicsList. Mouse moves and the depth and scale setters reposition it through
 * GetPosForGraphic, and leaving or re-entering the control removes or reinserts it.
 * FindBackgroundItemAtPoint hit-tests the map's stored background items.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Cydato;
using Armada2526.CampaignUI;
using Armada2526.CoreTypes;
using Armada2526.Campaign;

namespace Armada2526.Editor
{
	internal class StarMapViewerEdit : StarMapViewerDX
	{
		/******* Operators *********/

		public StarMapViewerEdit(StarMap s) : base(s,StarMapViewer.ViewMode.Editor,null) {}

		public void SetCursorObject(CursorObjectType type, StarMapBackgroundItem bi)
		{
			// The old preview is removed first so it does not stay in the list beside the new one.
			if (editorBackgroundGraphic != null)
			{
				dustGraphicsList.Remove(editorBackgroundGraphic);
			}
			if (bi == null || type == CursorObjectType.None)
			{
				editorBackgroundGraphic = null;
			}
			else
			{
				TextureElement te = bi.TextureElement;
				Armada.imageManager.LoadTextureElementSet(te.ElementSet.Name);
				BackgroundGraphic bg = new BackgroundGraphic(te,bi.Pos,bi.Depth,bi.Scale,this);
				dustGraphicsList.Insert(0,bg);
				editorBackgroundGraphic = bg;
			}
			editObjectType = type;
		}

		public void UpdateCursorItem()
		{
			if (editorBackgroundGraphic != null)
			{
				Point pt = PointToClient(Cursor.Position);
				SPos p = GetPosForGraphic(editorBackgroundGraphic.TextureElement,pt,editorBackgroundGraphic.Scale,editorBackgroundGraphic.Depth);
				// Repaints only when the computed square position actually changes.
				if (p != editorBackgroundGraphic.Pos)
				{
					editorBackgroundGraphic.Pos = p;
					Invalidate();
				}
			}
		}

		public void HideCursorGraphic() 
		{
			if (editorBackgroundGraphic != null)
			{
				dustGraphicsList.Remove(editorBackgroundGraphic);
				Invalidate();
			}
		}

		public void ShowCursorGraphic() 
		{
			if (editorBackgroundGraphic != null && !dustGraphicsList.Contains(editorBackgroundGraphic))
			{
				dustGraphicsList.Insert(0,editorBackgroundGraphic);
				UpdateCursorItem();
				Invalidate();
			}
		}

		public void SetCursorItemDepth(float d)
		{
			if (editorBackgroundGraphic != null)
			{
				editorBackgroundGraphic.Depth = d;
				UpdateCursorItem();
				Invalidate();
			}
		}
		public void SetCursorItemScale(float scale)
		{
			if (editorBackgroundGraphic != null)
			{
				editorBackgroundGraphic.Scale = scale;
				UpdateCursorItem();
				Invalidate();
			}
		}

		public StarMapBackgroundItem FindBackgroundItemAtPoint(Point pt, bool dust)
		{
			// Among items matching the dust flag whose scaled rectangle contains the point, the
			// one with the smallest depth wins, and ties keep the earlier item. Example: a
			// 128-wide non-graphic element at depth 2 is 128 / 2 * 0.5 = 32 wide before the square
			// scale.
			float depth = float.MaxValue;
			StarMapBackgroundItem bgi = null;
			foreach (StarMapBackgroundItem bg in sMap.BackgroundItems)
			{
				if (bg.IsDust == dust)
				{
					Point p = SquareToPoint(bg.Pos,bg.Depth);
					float w = bg.TextureElement.Width;
					float h = bg.TextureElement.Height;
					w /= bg.Depth;
					h /= bg.Depth;
					if (bg.TextureElement is BackgroundGraphicElement)
					{
						w *= bg.Scale;
						h *= bg.Scale;
					}
					else
					{
						w *= 0.5f;
						h *= 0.5f;
					}
					w *= this.SquareScaleX;
					h *= this.SquareScaleY;
					Size s = new Size((int)w,(int)h);
					Rectangle r = new Rectangle(p,s);
					if (r.Contains(pt))
					{
						if (bg.Depth < depth)
						{
							depth = bg.Depth;
							bgi = bg;
						}
					}
				}
			}
			return bgi;
		}

		public SPos GetPosForGraphic(TextureElement te, Point pos, float scale, float depth)
		{
			// Converts a client point to a top-left square position. Offsets from the client
			// centre are multiplied by depth and mapped to squares, then half the graphic's size
			// in squares is subtracted so it sits centred on the cursor. Example: an 800x600
			// client, point (500,300) and depth 2 give (600,300) before PointToSquare; a 64-wide
			// texture at scale 1 on 16-wide squares shifts X back by 2.
			float fx = pos.X - this.ClientSize.Width / 2;
			float fy = pos.Y - this.ClientSize.Height / 2;
			fx *= depth;
			fy *= depth;
			fx += this.ClientSize.Width / 2;
			fy += this.ClientSize.Height / 2;
			Point starMapPoint = PointToSquare(new Point((int)fx,(int)fy));
			float w = te.Width * scale / squareSz.Width;
			float h = te.Height * scale / squareSz.Height;
			return new SPos((int)(starMapPoint.X - w/2),(int)(starMapPoint.Y - h/2));
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			if (editorBackgroundGraphic != null)
			{
				SPos p = GetPosForGraphic(editorBackgroundGraphic.TextureElement,this.PointToClient(Cursor.Position),
										  editorBackgroundGraphic.Scale,editorBackgroundGraphic.Depth);
				if (p != editorBackgroundGraphic.Pos)
				{
					editorBackgroundGraphic.Pos = p;
					this.Invalidate();
				}
			}
		}

		protected override void OnMouseLeave(EventArgs e)
		{
			base.OnMouseLeave(e);
			HideCursorGraphic();
		}

		protected override void OnMouseEnter(EventArgs e)
		{
			base.OnMouseEnter(e);
			ShowCursorGraphic();
		}

		/***** Private properties and methods *****/

		public enum CursorObjectType { None, BackgroundGraphic, Dust, Wormhole, };

		BackgroundGraphic editorBackgroundGraphic = null;
		CursorObjectType editObjectType = CursorObjectType.None;
	}
}

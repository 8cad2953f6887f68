using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

using Cydato.Forms;


namespace Armada2526.Diplomacy.UI
{
	/// <summary>
	/// A category item for the CategoryBox. Implements IViewableListItem.
	/// </summary>
	internal class ItemCategory : IViewableListItem
	{
		private Armada2526.SharedUI.ExpanderButton _expanderButton;
		private List<Control> controlList;
		private Armada2526.SharedUI.CommonUI.TextStyle textStyle;

		/// <summary>
		/// Constructor. Takes the meta-label (the category heading) and a PanelDescriptor for
		/// reading UI descriptions.
		/// </summary>
		public ItemCategory( string s, Armada2526.SharedUI.PanelDescriptor pd )
		{
			Heading = s;
			Items = new List<OfferItemBase>();

			textStyle = pd.GetTextStyle("GroupTextStyle");

			controlList = new List<Control>();
			_expanderButton = pd.CreateExpanderButton("ExpanderButton");
			controlList.Add(ExpanderButton);
		}

		public string Heading { get; set; }
		public List<OfferItemBase> Items { get; private set; }
		public Armada2526.SharedUI.ExpanderButton ExpanderButton
		{
			get
			{
				return _expanderButton;
			}
		}

		/// <summary>
		/// Returns the height of the area used to draw the category heading
		/// </summary>
		public int HeaderHeight
		{
			get
			{
				// The header row is as tall as the larger of the heading text and the expander
				// button.
				int height = textStyle.font.Height;
				height = Math.Max(height, ExpanderButton.Height);
				return height;
			}
		}



		/// <summary>
		/// Returns the sub item at a given point, 0.0 being in the top-left
		/// corner of this category (and including the category heading). If
		/// there is no subitem found, or the category heading was clicked,
		/// then the method returns null.
		/// </summary>
		public OfferItemBase ItemAtPoint( Point p )
		{
			// Y values count from the category top, so the header band comes first. For example,
			// with a 20 px header and items 30 and 40 px high, Y 25 hits the first item, Y 55 the
			// second, and Y 90 nothing.
			int height = HeaderHeight;
			if (p.Y < height) return null;

			// Collapse state is not checked here; callers have to skip collapsed categories
			// themselves.
			foreach (OfferItemBase item in Items)
			{
				if ((p.Y >= height) && (p.Y < (height + item.Height)))
				{
					return item;
				}
				height += item.Height;
			}

			return null;
		}

		#region IViewableListItem Members

		public int Height
		{
			get
			{
				int h = HeaderHeight;
				if (ExpanderButton.Expanded)
				{
					foreach (OfferItemBase item in Items)
					{
						h += item.Height;
					}
					// The extra 8 px of padding below the items applies only when the category is
					// expanded.
					h += 8;
				}
				return h;
			}
		}

		public System.Collections.Generic.IEnumerable<Control> Controls
		{
			get { return controlList; }
		}

		public void PositionControls(Rectangle r)
		{
			ExpanderButton.Location = new Point(r.X, r.Y);
		}

		public void Paint(Graphics g, Rectangle r)
		{
			// Draw the heading
			Point p = new Point(r.X + ExpanderButton.Width + 2, r.Y);
			p.Y += 4;
			g.DrawString(Heading, textStyle.font, textStyle.brush, p);
			// Items start below the button height, not HeaderHeight, so a heading font taller than
			// the button makes them overlap the heading area.
			r.Y += ExpanderButton.Height;
			r.Height -= ExpanderButton.Height;
			if (!ExpanderButton.Expanded) return;

			// Draw the subitems
			r.X += 12;
			r.Width -= 12;
			foreach (OfferItemBase item in Items)
			{
				int h = item.Height;
				Rectangle ir = new Rectangle(r.X, r.Y, r.Width, r.Height);
				ir.Height = h;
				item.Paint(g, ir);
				r.Y += h;
			}
		}

		#endregion
	}
}

/*
 * Draws one production item as a transparent, double-buffered icon. It is highlighted while the
 * mouse is over it or while it is selected, and it is outlined when selected. The icon is drawn
 * greyscale when the control is disabled or Grayed. A left click selects it only when Selectable,
 * and nothing here clears the selection. The tooltip defaults to the item's name.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.Drawing;
using Cydato;
using Cydato.Forms;
using Armada2526.CoreTypes;
using Armada2526.CoreGame;
using Armada2526.SharedUI;

namespace Armada2526.CampaignUI
{
	class ProductionItemViewer : UserControl, IAutoToolTip
	{
		bool _mouseInControl;
		bool _selected;
		bool _selectable;
		Bitmap _icon;

		public ProductionItemViewer()
		{
			SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
			SetStyle(ControlStyles.AllPaintingInWmPaint, true);
			SetStyle(ControlStyles.UserPaint, true);
			// The transparent-back-colour style must be set before the zero-alpha BackColor below,
			// because WinForms rejects transparent back colours otherwise.
			SetStyle(ControlStyles.SupportsTransparentBackColor, true);
			SetStyle(ControlStyles.Opaque, false);
			SetStyle(ControlStyles.Selectable, false);
			UpdateStyles();

			BackColor = Color.FromArgb(0,0,0,0);
		}

		public ProductionItemViewer(ProductionItem pi)
			: this()
		{
			Item = pi;
			Icon = pi.ProductionIcon;
			// The control takes the icon's size, so drawing at (0,0) fills it exactly.
			Size = Icon.Size;
			Trace.Assert(!(Icon == null), StringDB.LOC[553] + pi.ID);
			ToolTipText = Item.Name;
			Tag = pi.ID;
		}

		#region Properties

		public bool MouseInControl
		{
			get { return _mouseInControl; }
			protected set { _mouseInControl = value; }
		}

		public ProductionItem Item { get; private set; }

		public bool Selected
		{
			get { return _selected; }
			set
			{
				if (_selected != value)
				{
					_selected = value;
					// Repaints only when the value actually changes.
					Invalidate();
				}
			}
		}

		public bool Selectable
		{
			get { return _selectable; }
			set { _selectable = value; }
		}

		public bool Grayed { get; set; }

		public Bitmap Icon
		{
			get { return _icon; }
			protected set { _icon = value; }
		}

		#endregion

		#region Methods

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);

			DrawBackground(e.Graphics);
			DrawIcon(e.Graphics);

			if (Selected)
			{
				Rectangle r = ClientRectangle;
				// GDI+ DrawRectangle covers width + 1 and height + 1 pixels, so shrinking by one
				// keeps the right and bottom edges of the outline inside the control.
				r.Width -= 1;
				r.Height -= 1;
				e.Graphics.DrawRectangle(CommonUI.PISelected.pen, r);
			}
		}

		#region Mouse

		/// <summary>
		/// Refresh repaints at once, so the hover highlight follows the mouse without waiting for a
		/// queued paint.
		/// </summary>
		protected override void OnMouseEnter(EventArgs e)
		{
			base.OnMouseEnter(e);
			MouseInControl = true;
			Refresh();
		}

		protected override void OnMouseLeave(EventArgs e)
		{
			base.OnMouseLeave(e);
			MouseInControl = false;
			Refresh();
		}

		protected override void OnLeave(EventArgs e)
		{
			base.OnLeave(e);
			MouseInControl = false;
			Invalidate();
		}

		protected override void OnEnter(EventArgs e)
		{
			base.OnEnter(e);
			MouseInControl = true;
			Refresh();
		}

		protected override void OnMouseClick(MouseEventArgs e)
		{
			base.OnMouseClick(e);

			if (e.Button == MouseButtons.Left && Selectable)
				Selected = true;
		}

		#endregion

		/// <summary>
		/// Virtual so subclasses can replace the highlight, which fills the whole client area.
		/// </summary>
		protected virtual void DrawBackground(Graphics g)
		{
			if (MouseInControl || Selected)
			{
				Rectangle r = ClientRectangle;

				g.FillRectangle(CommonUI.PIHighlight.brush, r);
			}
		}

		protected virtual void DrawIcon(Graphics g)
		{
			if (Enabled && !Grayed)
				g.DrawImage(Icon, new Point(0, 0));
			else
				UIHelper.DrawImageGreyscale(g, Icon, new Point(0, 0));
		}

		#endregion

		#region IAutoToolTip Members

		public virtual string ToolTipText
		{
			get;
			set;
		}

		#endregion
	}
}

/*
 * Shows one military production item as a small transparent icon control, sized to the icon, with
 * the item's name as its tooltip text. Entering it with the mouse sends the item to the main UI's
 * zoom viewer, and leaving calls the viewer's no-argument overload. GetIcon picks the icon by the
 * item's runtime type, and both the constructor and every paint call it.
 */
using System;
using Cydato;
using Armada2526.CoreTypes;
using System.Drawing;
using System.Windows.Forms;
using SlimDX.Direct3D9;
using Armada2526.SharedUI;

using System.Diagnostics;

namespace Armada2526.CampaignUI
{
    class MicroViewShip : Control, IAutoToolTip
    {
        public MilitaryProductionItem itemType;

        public MicroViewShip(MilitaryProductionItem st)
        {
            itemType = st;
            // User painting of everything in WM_PAINT lets OnPaint draw the whole control, and
            // transparent back colour support must be on before BackColor is set to Transparent
            // below; the control is not selectable, so it does not take focus.
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.UserPaint, true);
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            SetStyle(ControlStyles.Selectable, false);
            UpdateStyles();

            Bitmap icon = GetIcon();
            // The control matches the icon's pixel size, so drawing into ClientRectangle in
            // OnPaint does not scale the image.
            this.Size = new Size(icon.Width , icon.Height);
            this.ToolTipText = itemType.Name;
            this.BackColor = Color.Transparent;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Bitmap b = GetIcon();
            e.Graphics.DrawImage(b, ClientRectangle);
        }

        protected override void OnMouseEnter(System.EventArgs e)
        {
            base.OnMouseEnter(e);
            // The zoom viewer is reached only when the main form's UI exists; otherwise hovering
            // does nothing.
            if (Armada.Form.UI != null)
            {
                Armada.Form.UI.ShowInZoomViewer(itemType);
            }
        }

        protected override void OnMouseLeave(System.EventArgs e)
        {
            base.OnMouseLeave(e);
            if (Armada.Form.UI != null)
            {
                Armada.Form.UI.ShowInZoomViewer();
            }
        }

        /// <summary>
        /// Only ship, ground unit and defence types have an icon here; for any other item type the
        /// result stays null and the assertion reports the item's ID.
        /// </summary>
        private Bitmap GetIcon()
        {
            Bitmap icon = null;
            if (itemType is ShipType)
            {
                icon = (itemType as ShipType).Icon;
            }
            else if (itemType is GroundUnitType)
            {
                icon = (itemType as GroundUnitType).Icon;
            }
            else if (itemType is DefenceType)
            {
                icon = (itemType as DefenceType).Icon;
            }

            Trace.Assert(icon != null, Cydato.StringDB.LOC[464] + itemType.ID );

            return icon;
        }

        #region IAutoToolTip Members

        /// <summary>
        /// Set once in the constructor to the item's name and read through IAutoToolTip.
        /// </summary>
        public string ToolTipText { get; set; }

        #endregion
    }
}

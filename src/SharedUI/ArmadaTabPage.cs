using System;
using System.Drawing;
using System.Windows.Forms;

namespace Armada2526.SharedUI
{
    // A simple panel with a title and tool tip areas
    abstract class ArmadaTabPage : DescriptorPanel, ISubControlToolTip
    {
        bool _selected;

        protected abstract string PanelTitle { get; }

        protected int titleRegionHeight = 32;
        protected Rectangle innerRectangle = Rectangle.Empty;

        protected ToolTipAreaManager ttManager;

        public ArmadaTabPage(string descriptorName)
            : base(descriptorName)
        {
            ttManager = new ToolTipAreaManager();

            SetInnerRectangle();
        }

        private string _toolTipText = "### Need Tool Tip Text ####";

        public bool Selected
        {
            get { return _selected; }
            // The hook fires only on a real change, not when the same value is set again.
            set { if (_selected != value) { _selected = value; OnSelectedChanged(); } }
        }

        protected virtual void OnSelectedChanged() { }
        

        protected override void OnResize(EventArgs eventargs)
        {
            SetInnerRectangle();
            base.OnResize(eventargs);
        }

        protected void SetInnerRectangle()
        {
            innerRectangle = ClientRectangle;
            innerRectangle.X += 1;
            // The width and height shrink by 3 but the origin moves by only 1, which leaves a
            // 2-pixel margin on the right and bottom.
            innerRectangle.Width -= 3;
            innerRectangle.Y += 1;
            innerRectangle.Height -= 3;
        }

        // sets a close button to the 'standard' location used by ArmadaPanel, overriding
        // whatever's in the descriptor
        protected void SetStandardClosePos(Button closeButton)
        {
            closeButton.Location = Descriptor.GetPoint("CloseButtonPos");
        }

        // draw the panel title - the Y value of 'cursor' is moved down by the height of the title area
        protected void DrawTitle(Graphics g, ref Point cursor)
        {
            // remember standard pos for the title text
            RectangleF titleTextArea = Descriptor.GetAreaF("TitleArea");
            CommonUI.TextStyle t = Descriptor.GetTextStyle("TitleText");
            // Draws in the descriptor's fixed title area, whatever the value of cursor is.
            g.DrawString(PanelTitle, t.font, t.brush, titleTextArea, centredFormat);
            // move down to allow for the title area to be filled
            cursor.Y += (int)titleTextArea.Height;
        }
        

        // return a sub-area for tool tips, for all the controls that are being manually drawn and are not child controls
        // uses ttManager.GetSubArea(p), falling back to this panel
        public virtual IAutoToolTip GetSubArea(System.Drawing.Point p)
        {
            // Hand-drawn areas take priority; the panel's own tip covers everything else.
            IAutoToolTip area = ttManager.GetSubArea(p);
            if (area != null) return area;

            else return this;
        }

        #region ISubControlToolTip Members



        public string ToolTipText
        {
            get
            {
                return _toolTipText;
            }
            set
            {
                _toolTipText = value;
            }
        }

        #endregion
    }
}

/*
 * Button that shows HighlighColor as its text colour while the pointer is over it. OnMouseEnter
 * saves the current ForeColor before switching, and OnMouseLeave puts the saved colour back. A
 * ForeColor set while the pointer is over the button is therefore lost on leave.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace Armada2526.FrontEnd
{
    internal class TextButton : System.Windows.Forms.Button
    {
        private Color highlightColor;
        private Color unHighlightColor;

        public TextButton()
        {

        }


        public System.Drawing.Color HighlighColor
        {
            get
            {
                return highlightColor;
            }
            set
            {
                highlightColor = value;
            }
        }
        protected override void OnMouseEnter(EventArgs e)
        {
            unHighlightColor = ForeColor;
            ForeColor = highlightColor;
            base.OnMouseEnter(e);
        }
        protected override void OnMouseLeave(EventArgs e)
        {
            ForeColor = unHighlightColor;
            base.OnMouseLeave(e);
        }
    }

}

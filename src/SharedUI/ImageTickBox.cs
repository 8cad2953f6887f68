using System.Drawing;
using System.Windows.Forms;

using Armada2526;

using Cydato.Forms;
using static Armada2526.SharedUI.CommonUI;

namespace Armada2526.SharedUI
{
    /// <summary>
    /// Class which extends a custom button to include an on/off state, toggled 
    /// by the user, and displayed as images.
    /// </summary>
    class ImageTickBox : CustomButton, IAutoToolTip
    {
        /// <summary>
        /// Private var for the Selected property
        /// </summary>
        private bool _selected;

        // images for each state
        private Bitmap selectedBM;
        private Bitmap selectedMOBM;
        private Bitmap unselectedBM;
        private Bitmap unselectedMOBM;

        /// <summary>
        /// Constructor which takes the paths for the 4 images.
        /// </summary>
        /// <param name="selected">Image to use while ticked.</param>
        /// <param name="selectedMouseOver">Image to use while ticked and moused-over.</param>
        /// <param name="unselected">Image to use while not ticked.</param>
        /// <param name="unselectedMouseOver">Image to use while not ticked and moused-over.</param>
        public ImageTickBox(string selected, string selectedMouseOver, string unselected, string unselectedMouseOver)
        {
            // The transparent-background style has to be enabled and applied before BackColor is
            // set to Color.Transparent, since WinForms rejects a transparent back colour on a
            // control that does not support it.
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            UpdateStyles();
            BackColor = Color.Transparent;

            selectedBM = Armada.imageManager.LoadFile(selected);
            selectedMOBM = Armada.imageManager.LoadFile(selectedMouseOver);
            unselectedBM = Armada.imageManager.LoadFile(unselected);
            unselectedMOBM = Armada.imageManager.LoadFile(unselectedMouseOver);

            // has to be done this way because the constructor syntax changes
            Size = selectedBM.Size;
        }

        /// <summary>
        /// Constructor which only needs images for the selected/unselected state, but does not
        /// vary them when mouse moves over the button.  Simply passes each image 
        /// twice to the main constructor.
        /// </summary>
        public ImageTickBox(string selected, string unselected)
            : this(selected, selected, unselected, unselected)
        {
        }

        /// <summary>
        /// Stores whether tick is on or off.
        /// </summary>
        public bool Selected
        {
            get
            {
                return _selected;
            }
            set
            {
                // The control repaints only on a real change, so assigning the current value again
                // does not invalidate it.
                if (_selected != value)
                {
                    _selected = value;
                    Invalidate();
                }
            }
        }

        /// <summary>
        /// Overridden member which paints the button.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Point p = new Point(0, 0);

            if (Enabled)
            {
                if (Selected)
                {
                    if (MouseOverControl) g.DrawImage(selectedMOBM, p);
                    else g.DrawImage(selectedBM, p);
                }
                else
                {
                    if (MouseOverControl) g.DrawImage(unselectedMOBM, p);
                    else g.DrawImage(unselectedBM, p);
                }
            }
            else
            {
                // While disabled, mouse-over is ignored and the plain image for the current state
                // is drawn in greyscale, so the mouse-over images are used only when enabled.
                if (Selected) UIHelper.DrawImageGreyscale(g, selectedBM, p);
                else UIHelper.DrawImageGreyscale(g, unselectedBM, p);
            }
        }

        /// <summary>
        /// Implementation of IAutoToolTip, just stores the value and accesses it if 
        /// not null.
        /// </summary>
        public string ToolTipText
        {
            get
            {
                // Only null falls back to the fixed default text; an empty string is returned as
                // it is.
                if (_toolTipText != null)
                {
                    return _toolTipText;
                }
                else
                {
                    return "Press Me";
                }
            }
            set
            {
                _toolTipText = value;
            }
        }

        /// <summary>
        /// The private variable for the tooltip property.
        /// </summary>
        private string _toolTipText;

    }
}

/*
 * Shows one texture element as an item in a viewable list, drawing it through Direct3D straight
 * into this control's window. The constructor loads the element's set, wraps the element in a
 * TextureElementVE and places it in a private VisualEffectRenderer; OnPaint renders that renderer
 * onto the shared device, presents into this control, then draws the selection border with GDI+.
 * GraphicScale and resizing feed the element's drawn size and the list height, and disposal
 * releases the renderer and a texture reference.
 */
using System;
using System.Windows.Forms;
using Armada2526.CoreTypes;
using System.Drawing;
using Cydato.Forms;
using System.Collections.Generic;
using Cydato;
using SlimDX;
using SlimDX.Direct3D9;
using Armada2526.D3DGraphics;

namespace Armada2526.SharedUI
{
    class TextureElementViewer : UserControl, IViewableListItem
    {
        #region Variable Declarations and Initialization
        private bool disposed;
        private TextureElement _element;
        private VisualEffectRenderer _renderer;
        private TextureElementVE _textureElementVE;
        private bool _selected;
        private float _graphicScale;  
        /// <summary>
        /// Holds only this control, which is all the list sees as Controls.
        /// </summary>
        private List<Control> controlList = new List<Control>(1);
        #endregion //Variable Declarations and Initialization

        #region Constructors and Destructors

        ColoredRectangle backgroundRect;

        public TextureElementViewer(TextureElement te)
        {
            _element = te;
            controlList.Add(this);

            // With all painting done in WM_PAINT by the control, no background erase draws over
            // the Direct3D image presented in OnPaint.
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.UserPaint, true);
            UpdateStyles();

            Armada.imageManager.LoadTextureElementSet(te.ElementSet.Name);
            _renderer = new VisualEffectRenderer(DX3D.Device);
            _textureElementVE = new TextureElementVE(te);
            // OnResize keeps its size matched to the client area.
            backgroundRect = new ColoredRectangle(new Vector3(0, 0, 0), new Vector3(ClientSize.Width, (float)ClientSize.Height, 0), 0);
            _renderer.Add(_textureElementVE);
            Size = new Size(te.Width, te.Height);
        }

        /// <summary>
        /// The flag guards against running twice, so the texture's reference count is decremented
        /// once per viewer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposed) return;

            Element.Texture.DecRefCount();
            _renderer.Dispose();

            disposed = true;
            base.Dispose(disposing);
        }

        #endregion //Constructors and Destructors

        #region Properties

        public TextureElement Element
        {
            get
            {
                return _element;
            }
        }

        protected VisualEffectRenderer Renderer { get { return _renderer; } }
        public TextureElementVE TextureElementVE { get { return _textureElementVE; } }

        public bool Selected {
            get {
                return _selected;
            }
            set {
                if (_selected != value)
                    Invalidate();
                _selected = value;
            }
        }

        public float GraphicScale {
            get {
                return _graphicScale;
            }
            set {
                _graphicScale = value;
                SetTextureElementSize();
                Invalidate();
            }
        }

        #endregion //Properties

        #region Overridden Methods
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;

            Device d = DX3D.Device;
            // Without a device nothing is drawn, the selection border included.
            if (d == null) return;

            int black = System.Drawing.Color.Black.ToArgb();
            d.Clear(ClearFlags.Target, black, 1.0f, 0);
            d.BeginScene();

            int w = d.GetRenderTarget(0).Description.Width;
            int h = d.GetRenderTarget(0).Description.Height;

            // Maps back-buffer pixels to clip space with y growing downward, so x 0..w and y 0..h
            // match screen coordinates.
            d.SetTransform(TransformState.Projection, Matrix.OrthoOffCenterLH(0, w, h, 0, 0, 1));

            d.SetTransform(TransformState.View, Matrix.Identity);
            d.SetTransform(TransformState.World, Matrix.Identity);

            _renderer.Render();

            d.EndScene();

            System.Drawing.Rectangle rect = new System.Drawing.Rectangle(0, 0, Width, Height);

            // Copies the top-left region the size of this control from the back buffer into the
            // client area of this window.
            d.Present(rect, ClientRectangle, Handle);

            if (Selected)
            {
                // DrawRectangle covers width plus one pixels, so shrinking by one keeps the right
                // and bottom edges inside.
                Rectangle adjust = ClientRectangle;
                adjust.Width--;
                adjust.Height--;
                Pen p = Pens.WhiteSmoke;
                g.DrawRectangle(p, adjust);
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);

            SetTextureElementSize();
            backgroundRect.Size = new Vector3(ClientSize.Width, (float)ClientSize.Height, 0);
        }
        #endregion //Overridden Methods


        #region IViewableListItem Members

        int IViewableListItem.Height
        {
            // Scaled and truncated: height 64 at scale 1.5 gives 96, and at 0.3 gives 19.
            get { return (int)(_element.Height * GraphicScale); }
        }

        public System.Collections.Generic.IEnumerable<System.Windows.Forms.Control> Controls
        {
            get { return controlList; }
        }

        public void PositionControls(System.Drawing.Rectangle r)
        {
            Bounds = r;
        }

        /// <summary>
        /// Left empty because the control paints itself in OnPaint.
        /// </summary>
        public void Paint(System.Drawing.Graphics g, System.Drawing.Rectangle r)
        {
            
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Element size times GraphicScale, e.g. 32 by 16 at scale 2 draws 64 by 32.
        /// </summary>
        private void SetTextureElementSize()
        {
            SizeF s = new SizeF(_element.Width * GraphicScale, _element.Height * GraphicScale);
            TextureElementVE.Size = s;
        }
        #endregion Painting Methods
    }
}

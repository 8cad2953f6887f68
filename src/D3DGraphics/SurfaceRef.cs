/*
 * Wraps a depth-stencil surface in the default pool, built from a stored size, format, multisample
 * setting and discard flag. The stored values let Create rebuild an identical surface after
 * DisposeResource releases it.
 */
using SlimDX;
using SlimDX.Direct3D9;
using D3D = SlimDX.Direct3D9;

namespace Armada2526.D3DGraphics
{
    class SurfaceRef : DXBufferRef
    {
        public int Width { get; protected set; }
        public int Height { get; protected set; }
        public Format SurfaceFormat { get; protected set; }
        public MultisampleType MultisampleType { get; protected set; }
        public int MultisampleQuality { get; protected set; }
        /// <summary>
        /// Passed to CreateDepthStencil as its discard flag: when true, Direct3D may discard the
        /// depth-stencil contents after a present or a switch to another depth surface.
        /// </summary>
        public bool Discard { get; protected set; }
        public D3D.Surface Surface { get; protected set; }

        public SurfaceRef(int w, int h, Format format, MultisampleType msType, int msQuality, bool discard)
            : base(Pool.Default)
        {
            Width = w;
            Height = h;
            SurfaceFormat = format;
            MultisampleType = msType;
            MultisampleQuality = msQuality;
            Discard = discard;

            Create();
        }

        public override Resource Resource
        {
            get { return Surface; }
        }

        public override void Create()
        {
            Device d = Armada.GraphicsDevice;
            Surface = D3D.Surface.CreateDepthStencil(d, Width, Height, SurfaceFormat, MultisampleType, MultisampleQuality, Discard);
        }

        public override void DisposeResource()
        {
            if (Surface != null)
                Surface.Dispose();
            Surface = null;
        }
    }
}

/*
 * Builds a 2x2 dynamic A8R8G8B8 texture with every texel set to one color. The color is kept so
 * Create can fill a new texture after DisposeResource releases the old one.
 */
using SlimDX;
using SlimDX.Direct3D9;
using System.Drawing;
using D3D = SlimDX.Direct3D9;

namespace Armada2526.D3DGraphics
{
    class SingleColorTexture : CreatedTextureRef
    {
        public SingleColorTexture(Color col)
            : base()
        {
            Pool = Pool.Default;
            Color = col;
            Create();
        }

        public override Resource Resource
        {
            get { return Texture; }
        }

        public Color Color { get; private set; }

        public override void Create()
        {
            D3D.Texture _tex = new D3D.Texture(Armada.GraphicsDevice, 2, 2, 1, Usage.Dynamic, Format.A8R8G8B8, Pool.Default);
            Texture = _tex;

            if (_tex != null)
            {
                D3D.Surface surface = _tex.GetSurfaceLevel(0);
                DataRectangle data = surface.LockRectangle(LockFlags.Discard);

                // ToArgb packs the color as 0xAARRGGBB, which written as a little-endian 32-bit
                // value matches the A8R8G8B8 byte layout.
                var col = Color.ToArgb();

                // Four 32-bit writes, one per texel of the 2x2 texture; the second row starts at
                // the surface's row pitch.
                data.Data.Write(col);
                data.Data.Write(col);
                data.Data.Position = data.Pitch;
                data.Data.Write(col);
                data.Data.Write(col);

                surface.UnlockRectangle();

                // Only the surface obtained from GetSurfaceLevel is released here, and the texture
                // stays in Texture.
                surface.Dispose();
            }
        }

        public override void DisposeResource()
        {
            if (Texture != null)
                Texture.Dispose();
            Texture = null;
        }
    }
}

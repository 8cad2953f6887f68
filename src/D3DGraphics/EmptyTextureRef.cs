/*
 * Creates a Direct3D texture with no initial contents from a stored size, level count, usage,
 * format and pool. The constructor keeps these values so Create can rebuild the same texture after
 * DisposeResource releases it.
 */
using System;

using SlimDX;
using SlimDX.Direct3D9;
using D3D = SlimDX.Direct3D9;

namespace Armada2526.D3DGraphics
{
    class EmptyTextureRef : CreatedTextureRef
    {
        public int Width { get; protected set; }
        public int Height { get;  protected set; }
        public int NumLevels { get; protected set; }
        public Usage Use { get; protected set; }
        public Format TextureFormat { get; protected set; }

        public EmptyTextureRef(int width, int height, int mipMaps, Usage usage, Format format, Pool pool)
            : base()
        {
            Pool = pool;
            Width = width;
            Height = height;
            // Passed as the Direct3D level count, where 0 requests a full mip chain.
            NumLevels = mipMaps;
            Use = usage;
            TextureFormat = format;

            Create();
        }

        public override Resource Resource
        {
            get { return Texture; }
        }

        #region IDisposable Members

        public override void Create()
        {
            Device d = Armada.GraphicsDevice;
            Texture = new D3D.Texture(d, Width, Height, NumLevels, Use, TextureFormat, Pool);
        }

        public override void DisposeResource()
        {
            if (Texture != null)
                Texture.Dispose();
            Texture = null;
        }

        #endregion
    }
}

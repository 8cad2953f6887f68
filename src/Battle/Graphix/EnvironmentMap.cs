/*
 * Owns a 256-pixel, single-level cube render target in the default pool, exposed both as Resource
 * and as the typed CubeMap. Because the constructor calls the virtual Create, a subclass's
 * override runs during construction.
 */
using SlimDX;
using SlimDX.Direct3D9;

using Armada2526.D3DGraphics;

namespace Armada2526.Battle.Graphix
{
    class EnvironmentMap : CreatedTextureRef
    {
        public EnvironmentMap() :
            base()
        {
            Create();
        }

        public CubeTexture CubeMap
        { get; protected set; }

        public override Resource Resource
        {
            get { return Texture; }
        }

        public override void Create()
        {
            Device device = Armada.GraphicsDevice;
            // CheckRequirements may adjust the size, level count and format to what the device
            // supports.
            CubeTextureRequirements cubeReq = CubeTexture.CheckRequirements(device, 256, 1, Usage.RenderTarget, Format.R5G6B5, Pool.Default);
            Texture = new CubeTexture(device, cubeReq.Size, cubeReq.MipLevelCount, Usage.RenderTarget,
                cubeReq.Format, Pool.Default);
            CubeMap = (CubeTexture)Texture;
        }

        public override void DisposeResource()
        {
            if (CubeMap != null)
                CubeMap.Dispose();

            CubeMap = null;
            Texture = null;
        }
    }
}

/*
 * Pairs a texture file name with its Direct3D texture, which is assigned later, and exposes that
 * texture as a BaseTexture for ITextureRef.
 */
using SlimDX.Direct3D9;

namespace Armada2526.D3DGraphics
{
    class TextureRef : D3DResource, ITextureRef
    {
        public TextureRef(string name)
        {
            FileName = name;
        }
        public Texture Texture { get; set; }
        public string FileName { get; private set; }
        public BaseTexture BaseTexture { get { return Texture; } }
    }
}

/*
 * Wraps a Direct3D sprite as a D3DResource; the sprite is assigned from outside.
 */
using SlimDX.Direct3D9;
namespace Armada2526.D3DGraphics
{
    class SpriteRef : D3DResource
    {
        public SpriteRef()
        { }
        public Sprite Sprite { get; set; }
    }
}

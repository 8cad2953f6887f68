/*
 * Base for created textures whose contents advance one frame per GetNextFrame call.
 */
using SlimDX;
using SlimDX.Direct3D9;

namespace Armada2526.D3DGraphics
{
    abstract class AnimatedTextureRef : CreatedTextureRef
    {
        public int CurrentFrame { get; protected set; }
        public abstract void GetNextFrame();
    }
}

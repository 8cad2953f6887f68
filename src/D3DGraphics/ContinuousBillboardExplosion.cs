/*
 * Looping variant of the billboard explosion: after the last frame it returns to frame 0 and never
 * sets Finished, so it stays until removed.
 */
using SlimDX;
using Cydato;

namespace Armada2526.D3DGraphics
{
    class ContinuousBillboardExplosion : BillboardExplosion
    {
        public ContinuousBillboardExplosion(Vector3 pos, float radius, TextureElement te) :
            base(pos, radius, te)
        {
        }

        public override void Update(float time)
        {
            if (frame == (texElement.FrameCount - 1))
                frame = 0;
            else
                frame++;
        }
    }
}

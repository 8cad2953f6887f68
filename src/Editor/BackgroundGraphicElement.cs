/*
 * Extends a texture element with the placement rules the star map generator reads: pass name,
 * scale and depth ranges, uniqueness and whether random placement may use it.
 */
namespace Armada2526.Editor
{
    class BackgroundGraphicElement : Cydato.TextureElement
    {
        public bool Unique = false;
        public string Pass;
        public float MinScale = 2;
        public float MaxScale = 2;
        public float MinDepth = 1;
        public float MaxDepth = 10;
        public bool UseInRandom = true;
        /// <summary>
        /// When false, the generator multiplies the randomly chosen scale by the chosen depth.
        /// </summary>
        public bool ScaleWithDepth = true;


        public BackgroundGraphicElement(string name, int x, int y, int w, int h, int frames, float fr, string info):
            base(name, x, y, w, h, frames, fr, info)
        { }
    }
}

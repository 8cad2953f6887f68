namespace Armada2526.D3DGraphics
{
}

/*
 * Declares Direct3D 9 visual effect contracts: a wrapper around a base texture, and effects that
 * report their vertex layout, primitive type and counts, set render states, write indices and
 * vertices into streams from a start index, and update over time.
 */
using System;
using SlimDX;
using SlimDX.Direct3D9;

namespace Armada2526.D3DGraphics
{
    interface ITextureRef
    {
        BaseTexture BaseTexture { get; }
    }

    interface IVisualEffect
    {
        bool SharesRenderState(IVisualEffect ve);
        Type VertexType { get; }
        VertexFormat VertexFormat { get; }
        PrimitiveType PrimitiveType { get; }
        int NumIndices { get; }
        int NumVertices { get; }
        bool Finished { get; }
        void SetRenderStates(Device dev);
        void WriteGeometry(DataStream indexStream, DataStream vertexStream, ushort startIndex);
        void Update(float time);
    }
}

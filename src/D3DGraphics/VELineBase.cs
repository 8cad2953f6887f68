/*
 * Supplies the geometry and fixed-function render setup for one two-vertex coloured line, leaving
 * subclasses to give only the end points and colours. SharesRenderState accepts any other line, so
 * a renderer that groups effects by it can call SetRenderStates once and then let each line add
 * its two indices and two PositionColored vertices to the shared streams through WriteGeometry.
 */
using System;
using SlimDX;
using SlimDX.Direct3D9;
using static Armada2526.SlimDX.CustomVertex;

namespace Armada2526.D3DGraphics
{
    /// <summary>
    /// A single untextured line from StartPoint to EndPoint, coloured per vertex so the colour
    /// blends from StartColor to EndColor. All lines share one render setup.
    /// </summary>
    abstract class VELineBase : IVisualEffect
    {
        public abstract Vector3 StartPoint { get; }
        public abstract Vector3 EndPoint { get; }
        public abstract int StartColor { get; set; }
        public abstract int EndColor { get; set; }

        #region IVisualEffect Members

        public bool SharesRenderState(IVisualEffect ve)
        {
            // Any subclass counts, because SetRenderStates reads nothing from the instance.
            return ve is VELineBase;
        }

        public Type VertexType
        {
            get { return typeof(PositionColored); }
        }

        public VertexFormat VertexFormat
        {
            get { return PositionColored.Format; }
        }

        public PrimitiveType PrimitiveType
        {
            get { return PrimitiveType.LineList; }
        }

        public int NumIndices
        {
            get { return 2; }
        }

        public int NumVertices
        {
            get { return 2; }
        }

        /// <summary>
        /// A line never reports itself finished, and Update leaves it unchanged.
        /// </summary>
        public bool Finished
        {
            get { return false; }
        }

        public void SetRenderStates(Device dev)
        {
            // colour and alpha straight from the vertex data (diffuse)
            dev.SetTextureStageState(0, TextureStage.ColorOperation, TextureOperation.SelectArg2);
            dev.SetTextureStageState(0, TextureStage.ColorArg2, TextureArgument.Diffuse);
            dev.SetTextureStageState(0, TextureStage.AlphaOperation, TextureOperation.SelectArg2);
            dev.SetTextureStageState(0, TextureStage.AlphaArg2, TextureArgument.Diffuse);

            // With lighting off the fixed pipeline uses the vertex colours as written, so
            // StartColor and EndColor reach the screen.
            dev.SetRenderState(RenderState.Lighting, false);
            // Blending lets the alpha byte of each vertex colour make the line see-through.
            dev.SetRenderState(RenderState.AlphaBlendEnable, true);

            dev.VertexFormat = PositionColored.Format;
        }

        /// <summary>
        /// The prefix increment makes the second index startIndex + 1, so startIndex 10 gives 10
        /// then 11, matching the start and end vertices written below in that order. Both are
        /// ushort values, so 65535 would wrap the second index to 0.
        /// </summary>
        public void WriteGeometry(DataStream indexStream, DataStream vertexStream, ushort startIndex)
        {
            indexStream.Write(startIndex);
            indexStream.Write(++startIndex);

            vertexStream.Write(new PositionColored(StartPoint, StartColor));
            vertexStream.Write(new PositionColored(EndPoint, EndColor));
        }

        public void Update(float time)
        {
        }

        #endregion
    }
}

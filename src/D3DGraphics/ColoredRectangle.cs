/*
 * Draws flat, per-vertex-coloured rectangles through SlimDX's Direct3D 9 wrapper, such as
 * semitransparent shadows over the UI. ColoredShape holds the position and a finished flag, and
 * sets the render states that all coloured shapes share. ColoredRectangle adds a size and four
 * corner colours, and writes its quad as two indexed triangles into caller-supplied index and
 * vertex streams at a caller-given base index. The caller is expected to apply SetRenderStates
 * before drawing what WriteGeometry wrote, and SharesRenderState lets it skip that step between
 * coloured shapes.
 */
using System;
using SlimDX;

namespace Armada2526.D3DGraphics
{
    /// <summary>
    /// Base for coloured shapes; it supplies the vertex format, primitive type and render-state
    /// setup that ColoredRectangle uses to meet IVisualEffect.
    /// </summary>
    abstract class ColoredShape
    {
        private Vector3 _pos;

        /// <summary>
        /// Only subclasses can set this; the base class itself never does.
        /// </summary>
        private bool _finished;

        public Vector3 Pos
        {
            get { return _pos; }
            set { _pos = value; }
        }

        // used to avoid state thrashing
        public bool SharesRenderState(IVisualEffect ve)
        {
            // Every ColoredShape sets identical states in SetRenderStates, so any of them can be
            // drawn straight after another without resetting the device.
            return (ve is ColoredShape);
        }

        public System.Type VertexType
        {
            // Must match the struct that WriteGeometry writes into the vertex stream, or the
            // vertex data would be read with the wrong layout.
            get { return typeof(SlimDX.CustomVertex.PositionColored); }
        }

        public global::SlimDX.Direct3D9.VertexFormat VertexFormat
        {
            get { return SlimDX.CustomVertex.PositionColored.Format; }
        }

        public global::SlimDX.Direct3D9.PrimitiveType PrimitiveType
        {
            // Triangle lists need three indices per triangle, which is why a rectangle takes six
            // indices for four vertices.
            get { return global::SlimDX.Direct3D9.PrimitiveType.TriangleList; }
        }

        public bool Finished
        {
            get
            {
                return _finished;
            }
            protected set
            {
                _finished = value;
            }
        }

        /// <summary>
        /// SelectArg2 with Diffuse for both colour and alpha ignores any bound texture, so the
        /// on-screen colour and transparency come only from the vertex colours.
        /// </summary>
        public void SetRenderStates(global::SlimDX.Direct3D9.Device dev)
        {
            // take color and alpha straight from the vertex data (diffuse)
            dev.SetTextureStageState(0,
                    global::SlimDX.Direct3D9.TextureStage.ColorOperation,
                    global::SlimDX.Direct3D9.TextureOperation.SelectArg2);
            dev.SetTextureStageState(0,
                   global::SlimDX.Direct3D9.TextureStage.ColorArg2,
                   global::SlimDX.Direct3D9.TextureArgument.Diffuse);
            dev.SetTextureStageState(0,
                    global::SlimDX.Direct3D9.TextureStage.AlphaOperation,
                    global::SlimDX.Direct3D9.TextureOperation.SelectArg2);
            dev.SetTextureStageState(0,
                    global::SlimDX.Direct3D9.TextureStage.AlphaArg2,
                    global::SlimDX.Direct3D9.TextureArgument.Diffuse);

            // enable alphablending
            dev.SetRenderState(global::SlimDX.Direct3D9.RenderState.AlphaBlendEnable, true);

            // render backfaces as well (note that default is counter-clockwise culling, so by means of changing this we save on
            // indices
            dev.SetRenderState<global::SlimDX.Direct3D9.Cull>(global::SlimDX.Direct3D9.RenderState.CullMode,
                          global::SlimDX.Direct3D9.Cull.None);

            // setup vertexformat 
            dev.VertexFormat = SlimDX.CustomVertex.PositionColored.Format;



        }

        // virtual stub
        public virtual void Update(float time)
        {
            // The base does nothing over time; an animated subclass overrides this and may set
            // Finished.
            return;
        }
    }

    /// <summary>
    /// Rectangular area of color on the D3D-Plane 
    /// use to dye semitransparent shadows over the UI
    /// </summary>
    class ColoredRectangle : ColoredShape, IVisualEffect
    {
        /// <summary>
        /// Width and height, added to Pos to place the right and lower corners; Z is not used.
        /// </summary>
        private Vector3 _size;

        /// <summary>
        /// Corner colours in the order upper-left, upper-right, lower-right, lower-left;
        /// WriteGeometry reads indices 0 to 3, so the array needs at least four entries.
        /// </summary>
        private int[] _colors;

        /// <summary>
        /// The array is kept as given, not copied, and its length is not checked here.
        /// </summary>
        public ColoredRectangle(Vector3 pos, Vector3 size, int[] cornerColors)
        {
            Pos = pos;
            Size = size;
            Colors = cornerColors;
        }

        /// <summary>
        /// Fills all four corners with the same colour, giving a uniform rectangle.
        /// </summary>
        public ColoredRectangle(Vector3 pos, Vector3 size, int color)
        {
            Pos = pos;
            Size = size;
            Colors = new int[4] { color, color, color, color };
        }

        public Vector3 Size
        {
            get { return _size; }
            set { _size= value; }
        }

        public int[] Colors
        {
            get { return _colors; }
            protected set { _colors = value; }
        }

        public int NumIndices
        {
            get { return 6; }
        }

        public int NumVertices
        {
            get { return 4; }
        }

        /// <summary>
        /// Indices are written relative to startIndex, so several shapes can share one buffer if
        /// each gets its own base; with startIndex 8 the indices are 8, 9, 10, 8, 10, 11.
        /// </summary>
        public void WriteGeometry(global::SlimDX.DataStream indexStream, global::SlimDX.DataStream vertexStream,
                                  ushort startIndex)
        {
            
            // fill indexBuffer
            indexStream.Write(startIndex);
            // The first triangle is upper-left, upper-right, lower-right (base, base+1, base+2).
            indexStream.Write(++startIndex);
            indexStream.Write(++startIndex);
            // Stepping back to the base starts the second triangle at the upper-left corner again.
            startIndex -= 2;
            indexStream.Write(startIndex);
            // The second triangle is base, base+2, base+3, i.e. upper-left, lower-right,
            // lower-left; together the two cover the quad, and because culling is off their
            // winding does not matter.
            indexStream.Write(startIndex += 2);
            indexStream.Write(++startIndex);

            // lay the defining vertices down
            SlimDX.CustomVertex.PositionColored v;

            // upper left corner
            v = new SlimDX.CustomVertex.PositionColored();
            // One vertex struct is reused, so Z stays the same for all corners and each later
            // corner changes only the coordinate that differs.
            v.Z = Pos.Z;
            v.X = Pos.X;
            v.Y = Pos.Y;
            v.Color = Colors[0];
            vertexStream.Write(v);

            // upper right corner
            v.X = Pos.X + Size.X;
            // Y is kept from the upper-left corner, so this is the upper edge.
            v.Color = Colors[1];
            vertexStream.Write(v);

            // lower right corner
            v.Y = Pos.Y + Size.Y;
            v.Color = Colors[2];
            vertexStream.Write(v);

            // lower left corner
            v.X = Pos.X;
            // Y stays at the lower edge from the previous corner while X returns to the left edge.
            v.Color = Colors[3];
            vertexStream.Write(v);
        }
    }
}

/*
 * Draws one frame of a texture element as an axis-aligned, colour-tinted screen quad through the
 * IVisualEffect members. A constructor picks the frame's UV rectangle, a size (the element's own
 * width and height, or a given rectangle) and a white tint. Flip can later rebuild those UVs
 * mirrored. SetRenderStates sets the texture and blending, and WriteGeometry adds four vertices
 * and six indices for two triangles. Finished is always false and Update does nothing, so the quad
 * stays static.
 */
#region Using directives

using System;
using SlimDX;
using SlimDX.Direct3D9;

#endregion

namespace Armada2526.D3DGraphics
{
    internal class ColoredTextureElementVE : IVisualEffect
    {
        #region Fields

        Cydato.TextureElement _element;
        System.Drawing.SizeF _size;
        System.Drawing.PointF _pos;
        /// <summary>
        /// This is the current frame's UV rectangle; after Flip, its Width or Height may be
        /// negative.
        /// </summary>
        System.Drawing.RectangleF texCoords;
        /// <summary>
        /// The frame is kept so that Flip can start again from the unflipped UVs.
        /// </summary>
        int frame;

        #endregion

        #region Constructors

        /// <summary>
        /// The quad takes the element's pixel width and height and is placed at the origin.
        /// </summary>
        public ColoredTextureElementVE(Cydato.TextureElement te, int frame)
        {
            _element = te;
            Size = new System.Drawing.SizeF(te.Width, te.Height);
            Pos = new System.Drawing.PointF(0, 0);
            texCoords = te.GetFrameUVRect(frame);

            // A white tint combined with Modulate in SetRenderStates leaves the texture's colour
            // and alpha unchanged.
            Color = System.Drawing.Color.White.ToArgb();
            this.frame = frame;

        }

        public ColoredTextureElementVE(Cydato.TextureElement te)
            : this(te, 0)
        {
        }

        /// <summary>
        /// The rectangle gives both position and size, so the frame is stretched to fill it.
        /// </summary>
        public ColoredTextureElementVE(Cydato.TextureElement te, System.Drawing.Rectangle pos, int frame)
        {
            _element = te;
            Size = pos.Size;
            Pos = pos.Location;
            texCoords = te.GetFrameUVRect(frame);

            Color = System.Drawing.Color.White.ToArgb();
            this.frame = frame;
        }
        #endregion

        #region Properties

        public Cydato.TextureElement Element
        {
            get { return _element; }
        }

        public System.Drawing.SizeF Size
        {
            get
            {
                return _size;
            }
            set
            {
                _size = value;
            }
        }

        public System.Drawing.PointF Pos
        {
            get
            {
                return _pos;

            }
            set
            {
                _pos = value;
            }
        }

        public int Color
        {
            get;
            set;
        }

        #endregion

        #region Methods

        public enum Flips
        {
            None,
            H,
            V,
            HV
        }

        /// <summary>
        /// Each call starts again from the frame's unflipped UVs, so flips do not add up: calling H
        /// twice stays mirrored, and None undoes it. Example: X=0.25 and Width=0.25 become X=0.5
        /// and Width=-0.25, so Tu runs from 0.5 on the left edge to 0.25 on the right.
        /// </summary>
        public void Flip(Flips f)
        {
            texCoords = _element.GetFrameUVRect(frame);

            if (f == Flips.H || f == Flips.HV)
            {
                texCoords.X += texCoords.Width;
                texCoords.Width *= -1;
            }
            if (f == Flips.V || f == Flips.HV)
            {
                texCoords.Y += texCoords.Height;
                texCoords.Height *= -1;
            }
        }

        /// <summary>
        /// This returns true only for another ColoredTextureElementVE (or a subclass) whose element
        /// comes from the same ElementSet; position, colour, frame and flip are not compared.
        /// </summary>
        public bool SharesRenderState(IVisualEffect ve)
        {
            if (!(ve is ColoredTextureElementVE))
                return false;
            else
                return (ve as ColoredTextureElementVE).Element.ElementSet == Element.ElementSet;
        }

        #endregion

        #region IVisualEffect Members

        public Type VertexType
        {
            get { return typeof(Armada2526.SlimDX.CustomVertex.PositionColoredTextured); }
        }

        public VertexFormat VertexFormat
        {
            get { return Armada2526.SlimDX.CustomVertex.PositionColoredTextured.Format; }
        }

        public PrimitiveType PrimitiveType
        {
            get { return PrimitiveType.TriangleList; }
        }

        public int NumIndices
        {
            get { return 6; }
        }

        public int NumVertices
        {
            get { return 4; }
        }

        public bool Finished
        {
            get { return false; }
        }

        /// <summary>
        /// The texture is multiplied by the vertex colour for both RGB and alpha, then
        /// alpha-blended over the target. Culling is off, so the winding order of the quad does not
        /// matter. The Z test is off, so quads are drawn in the order they are sent, on top of
        /// existing depth.
        /// </summary>
        public void SetRenderStates(Device dev)
        {
            dev.SetRenderState(RenderState.Lighting, false);
            dev.SetTextureStageState(0, TextureStage.ColorOperation, (int)TextureOperation.Modulate);
            dev.SetTextureStageState(0, TextureStage.ColorArgument1, (int)TextureArgument.Texture);
            dev.SetTextureStageState(0, TextureStage.ColorArgument2, (int)TextureArgument.Diffuse);
            dev.SetTextureStageState(0, TextureStage.AlphaOperation, (int)TextureOperation.Modulate);
            dev.SetTextureStageState(0, TextureStage.AlphaArgument1, (int)TextureArgument.Texture);
            dev.SetTextureStageState(0, TextureStage.AlphaArgument2, (int)TextureArgument.Diffuse);
            dev.SetRenderState(RenderState.AlphaBlendEnable, true);
            dev.SetRenderState(RenderState.SourceBlend, (int)Blend.SourceAlpha);
            dev.SetRenderState(RenderState.DestinationBlend, (int)Blend.InverseSourceAlpha);
            dev.SetTexture(0, Element.Texture.Texture);
            dev.VertexFormat = VertexFormat;
            dev.SetRenderState(RenderState.CullMode, (int)Cull.None);
            dev.SetRenderState(RenderState.ZEnable, false);
        }

        /// <summary>
        /// Indices are relative to startIndex; for example, 8 gives 8,9,10 and 8,10,11. These match
        /// vertices written top-left, top-right, bottom-right, bottom-left. Because the indices are
        /// ushort, startIndex+3 must stay within 65535.
        /// </summary>
        public void WriteGeometry(global::SlimDX.DataStream indexStream, global::SlimDX.DataStream vertexStream, ushort startIndex)
        {
            ushort i = startIndex;

            indexStream.Write(i); i++;
            indexStream.Write(i); i++;
            indexStream.Write(i); i++;

            i = startIndex;
            indexStream.Write(i); i += 2;
            indexStream.Write(i); i++;
            indexStream.Write(i); i++;

            // One vertex struct is reused: each Write stores its current values, and only the
            // fields that change between corners are updated.
            Vector3 pos = new Vector3(Pos.X, Pos.Y, 0);
            Armada2526.SlimDX.CustomVertex.PositionColoredTextured verts = new Armada2526.SlimDX.CustomVertex.PositionColoredTextured();

            verts.Z = pos.Z;
            verts.Color = Color;

            verts.X = pos.X;
            verts.Y = pos.Y;
            verts.Tu = texCoords.X;
            verts.Tv = texCoords.Y;
            vertexStream.Write(verts);

            verts.X = pos.X + Size.Width;
            verts.Tu = texCoords.X + texCoords.Width;
            vertexStream.Write(verts);

            // X and Tu are left at the right edge from the previous corner, so this vertex is the
            // bottom-right corner.
            verts.Y = pos.Y + Size.Height;
            verts.Tv = texCoords.Y + texCoords.Height;
            vertexStream.Write(verts);

            verts.X = pos.X;
            verts.Tu = texCoords.X;
            vertexStream.Write(verts);

        }

        /// <summary>
        /// Empty: the quad has no animation, and since Finished is always false it never ends on
        /// its own.
        /// </summary>
        public void Update(float time)
        {

        }

        #endregion
    }
}

/*
 * Draws a fixed straight textured band between two 2D points as one quad of two triangles, for
 * batching by the effect renderer. SetRenderStates configures texture-only alpha blending with no
 * lighting, culling or depth test. WriteGeometry then writes 6 indices and 4 vertices. The trail
 * never reports itself finished, and its Update does nothing, so the geometry stays until removed
 * from outside.
 */
using System;
using Cydato;
using Armada2526.D3DGraphics;
using SlimDX;
using SlimDX.Direct3D9;
using static Armada2526.SlimDX.CustomVertex;

namespace Armada2526.CampaignUI
{
    class FleetTrail:IVisualEffect
    {
        Vector2 start;
        Vector2 end;
        float width;

        TextureElement te;
        public Campaign.Fleet Fleet;

        public FleetTrail(Vector2 start, Vector2 end, float width, TextureElement te)
        {
            this.start = start;
            this.end = end;
            this.width = width;
            this.te = te;
        }

        /// <summary>
        /// Two trails can share render state only when they use the same underlying texture, since
        /// the texture is the one per-effect state set in SetRenderStates.
        /// </summary>
        public bool SharesRenderState(IVisualEffect ve)
        {
            if (!(ve is FleetTrail)) return false;
            return te.Texture.Texture == (ve as FleetTrail).te.Texture.Texture;
        }

        public Type VertexType
        {
            get { return typeof(PositionTextured); }
        }

        public VertexFormat VertexFormat
        {
            get { return PositionTextured.Format; }
        }

        public PrimitiveType PrimitiveType
        {
            get { return PrimitiveType.TriangleList; }
        }

        /// <summary>
        /// Two triangles over four shared vertices.
        /// </summary>
        public int NumIndices
        {
            get { return 6; }
        }

        public int NumVertices
        {
            get { return 4; }
        }

        public bool Finished { get { return false; } }

        /// <summary>
        /// Colour and alpha come from the texture alone, blended by source alpha over what is
        /// already drawn. Depth testing is off, so the trail draws over earlier geometry regardless
        /// of depth.
        /// </summary>
        public void SetRenderStates(Device dev)
        {
            dev.SetRenderState(RenderState.Lighting, false);

            dev.SetTextureStageState(0, TextureStage.ColorOperation, TextureOperation.SelectArg1);
            dev.SetTextureStageState(0, TextureStage.ColorArg1, TextureArgument.Texture);
            dev.SetTextureStageState(0, TextureStage.AlphaOperation, TextureOperation.SelectArg1);
            dev.SetTextureStageState(0, TextureStage.AlphaArg1, TextureArgument.Texture);

            dev.SetRenderState(RenderState.AlphaBlendEnable, true);
            dev.SetRenderState(RenderState.SourceBlend, Blend.SourceAlpha);
            dev.SetRenderState(RenderState.DestinationBlend, Blend.InverseSourceAlpha);

            dev.SetTexture(0, te.Texture.Texture);
            dev.VertexFormat = VertexFormat;

            dev.SetRenderState(RenderState.CullMode, Cull.None);
            dev.SetRenderState(RenderState.ZEnable, false);
        }

        public void WriteGeometry(DataStream indexStream, DataStream vertexStream, ushort startIndex)
        {
            // Writes triangles (s, s+1, s+2) and (s, s+2, s+3), both relative to startIndex so
            // several effects can share one buffer.
            ushort si = startIndex;
            indexStream.Write(si);
            si++;
            indexStream.Write(si);
            si++;
            indexStream.Write(si);

            si = startIndex;
            indexStream.Write(si);
            si += 2;
            indexStream.Write(si);
            si++;
            indexStream.Write(si);

            // n is the unit perpendicular to the trail scaled to half the width. Example: start
            // (0,0), end (10,0), width 4 gives n = (0,-2) and corners (10,-2), (0,-2), (0,2),
            // (10,2).
            Vector2 sd = start - end;
            sd.Normalize();
            Vector2 n = new Vector2(-sd.Y, sd.X);
            n *= width / 2;

            // Corners go end+n, start+n, start-n, end-n. The texture's U range runs from the end
            // toward the start, and its V range runs from the +n side to the -n side.
            PositionTextured v = new PositionTextured();
            v.Z = 0;
            v.X = end.X + n.X;
            v.Y = end.Y + n.Y;
            v.Tu = te.U;
            v.Tv = te.V;
            vertexStream.Write(v);

            v.X = start.X + n.X;
            v.Y = start.Y + n.Y;
            v.Tu = te.U + te.USize;
            vertexStream.Write(v);

            v.X = start.X - n.X;
            v.Y = start.Y - n.Y;
            v.Tv = te.V + te.VSize;
            vertexStream.Write(v);

            v.X = end.X - n.X;
            v.Y = end.Y - n.Y;
            v.Tu = te.U;
            vertexStream.Write(v);
        }

        public void Update(float time)
        {
        }
    }
}

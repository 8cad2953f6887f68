/*
 * Draws a thin textured line list in place of a paired WeaponBeam, emitting geometry only while
 * that beam's shouldDraw is false. The number of line pieces comes from the paired beam's
 * NumBodySegments. The positions come from this object's own StartPoint and EndPoint. The line
 * fades with camera distance through vertex alpha, which is multiplied with the texture alpha.
 */
using System;
using System.Linq;
using SlimDX;
using SlimDX.Direct3D9;
using System.Drawing;
using static Armada2526.SlimDX.CustomVertex;
using Armada2526.D3DGraphics;
using Cydato;

namespace Armada2526.Battle.Graphix
{
    class WeaponBeamLine : IVisualEffect
    {
        private BattleObject obj1;
        protected TextureElement te;
        protected int currentFrame;

        private UI.BattleViewer battleViewer;

        /// <summary>
        /// Paired beam: its shouldDraw decides visibility and its NumBodySegments sets the piece
        /// count. Update here does not refresh shouldDraw, so it depends on the beam's own Update.
        /// </summary>
        WeaponBeam weaponBeam;

        /// <summary>
        /// Fixed v offset that selects one texel row; linePixel 8 in an element 32 high with VSize
        /// 0.5 gives 8 / 32 * 0.5 = 0.125.
        /// </summary>
        float vOffset;

        public WeaponBeamLine(BattleObject o1, BattleObject o2,
            TextureElement texElement,
            UI.BattleViewer bv, WeaponBeam bw, int linePixel)
        {
            obj1 = o1;
            TargetObject = o2;
            te = texElement;
            battleViewer = bv;
            weaponBeam = bw;

            vOffset = (float)linePixel / (float)te.Height;
            vOffset *= te.VSize;
        }

        #region IVisualEffect Members

        public Vector3 StartPoint
        {
            get { return obj1.Pos3; }
        }

        public Vector3 EndPoint
        {
            get {
                if (TargetObject is MilitaryObject)
                {
                    return
                        EnergyShield.ClosestPointOnShield(TargetObject as MilitaryObject,
                            StartPoint);

                }
                else
                {
                    return TargetObject.Pos3;
                }
            }
        }

        public BattleObject TargetObject
        {
            get;
            set;
        }


		#endregion

		#region IVisualEffect Members

		public bool SharesRenderState(IVisualEffect ve)
        {
            if (ve.GetType() != typeof(WeaponBeamLine))
                return false;
            if ((ve as WeaponBeamLine).te.Texture.Texture != this.te.Texture.Texture)
                return false;
            return true;
        }

        public Type VertexType
        {
            get { return typeof(PositionColoredTextured); }
        }

        public VertexFormat VertexFormat
        {
            get { return PositionColoredTextured.Format; }
        }

        public PrimitiveType PrimitiveType
        {
            get { return PrimitiveType.LineList; }
        }

        public int NumIndices
        {
            // Two indices and two vertices per line piece, using the reverse of the beam's
            // shouldDraw test.
            get { return !weaponBeam.shouldDraw ? weaponBeam.NumBodySegments() * 2 : 0; }
        }

        public int NumVertices
        {
            get { return !weaponBeam.shouldDraw ? weaponBeam.NumBodySegments() * 2 : 0; }
        }

        #endregion

        #region IVisualEffect Members

        /// <summary>
        /// Color comes straight from the texture, while alpha is texture alpha times vertex diffuse
        /// alpha, which carries the distance fade; no sampler states are set here.
        /// </summary>
        public void SetRenderStates(Device dev)
        {
            // Each stage uses the inputs from the stage below it.
            dev.SetTextureStageState(0, TextureStage.ColorOperation,
                TextureOperation.SelectArg1);
            dev.SetTextureStageState(0, TextureStage.ColorArg1,
                TextureArgument.Texture);
            dev.SetTextureStageState(0, TextureStage.AlphaOperation,
                TextureOperation.Modulate);
            dev.SetTextureStageState(0, TextureStage.AlphaArg1,
                (int)TextureArgument.Texture);
            dev.SetTextureStageState(0, TextureStage.AlphaArg2,
                (int)TextureArgument.Diffuse);

            dev.SetRenderState(RenderState.AlphaBlendEnable, true);
            dev.SetRenderState<Blend>(RenderState.SourceBlend, Blend.SourceAlpha);
            dev.SetRenderState<Blend>(RenderState.DestinationBlend, Blend.One);
            dev.SetRenderState<Cull>(RenderState.CullMode, Cull.None);
            dev.SetRenderState(RenderState.Lighting, false);
            dev.SetRenderState(RenderState.ZEnable, true);
            dev.SetRenderState(RenderState.ZWriteEnable, false);

            dev.VertexFormat = VertexFormat;
            dev.SetTexture(0, te.Texture.Texture);
        }

        public void WriteGeometry(DataStream indexStream, DataStream vertexStream, ushort startIndex)
        {
            if (weaponBeam.shouldDraw)
                return;
            int numSegments = weaponBeam.NumBodySegments();

            // Piece i joins vertices 2i and 2i+1 after startIndex, and shared points are written
            // twice rather than reused. startIndex is a copy, so advancing it does not affect the
            // caller.
            for (int i = 0; i < numSegments; ++i)
            {
                indexStream.Write(startIndex);
                ++startIndex;
                indexStream.Write(startIndex);
                ++startIndex;
            }

            RectangleF coordinateRect = te.GetFrameUVRect(currentFrame);

            // First collect the colors for this beam
            float alphaProp = CalcBeamAlphaProportion();
            // Example: a camera 12000 units from the midpoint gives alpha 6000 / 12000 = 0.5,
            // stored as 127; at 6000 units or closer it is 255.
            int alpha = (int)(alphaProp * 255);
            Color insideColor = Color.FromArgb(alpha, 255, 255, 255);

            // Each piece covers an equal share of the path. The position steps by dirVec after
            // each start vertex, so each piece ends where the next begins.
            Vector3 dirVec = (EndPoint - StartPoint) / numSegments;


            PositionColoredTextured vertex =
                new PositionColoredTextured();
            vertex.Pos = StartPoint;
            // v stays fixed for every vertex, so all pieces sample one row of the current frame
            // while u runs from X to Right.
            vertex.Tv = coordinateRect.Y + vOffset;
            vertex.Color = insideColor.ToArgb();

            for (int i = 0; i < numSegments; ++i)
            {
                vertex.Tu = coordinateRect.X;
                vertexStream.Write(vertex);

                vertex.Pos = vertex.Pos + dirVec;
                vertex.Tu = coordinateRect.Right;
                vertexStream.Write(vertex);
            }
        }

        public void Update(float time)
        {
            // The frame advances here on its own, separate from the paired beam's frame.
            currentFrame++;
            currentFrame %= te.FrameCount;
        }

        public bool Finished
        {
            get { return false; }
        }
        #endregion

        /// <summary>
        /// Returns the alpha of the beam based on the camera's
        /// location.
        /// </summary>
        /// <returns></returns>
        private float CalcBeamAlphaProportion()
        {
            Vector3 midPoint = (StartPoint + EndPoint) * 0.5f;
            float cameraDist = (battleViewer.CameraPos - midPoint).Length();

            // Alpha falls off inversely with distance beyond 6000 units and is clamped into 0 to
            // 1.
            float propAlpha = 6000.0f / cameraDist;
            propAlpha = Utils.Clamp(propAlpha, 0.0f, 1.0f);
            return propAlpha;
        }
    }
}

/*
 * Draws an animated textured beam from one battle object to its target as a camera-facing strip of
 * quads: a start cap, a run of equal body slices and an end cap. Update advances the animation
 * frame and sets shouldDraw from camera distance. The renderer then reads NumVertices and
 * NumIndices, applies SetRenderStates and calls WriteGeometry. WriteGeometry must see the same
 * shouldDraw and endpoint positions as the counts, or the data written will not match the sizes
 * reported. WeaponBeamLine reads shouldDraw and NumBodySegments and draws in the beam's place when
 * shouldDraw is false.
 */
using System;
using System.Linq;
using SlimDX;
using SlimDX.Direct3D9;
using static Armada2526.SlimDX.CustomVertex;
using Armada2526.D3DGraphics;
using Cydato;

namespace Armada2526.Battle.Graphix
{
    class WeaponBeam : IVisualEffect
    {
        /// <summary>
        /// Upper bound on total slices including both caps; NumBodySegments limits body slices to
        /// MAXSEGMENTS - 2, so one beam writes at most 2000 vertices and 3000 indices.
        /// </summary>
        const int MAXSEGMENTS = 500;

        private BattleObject obj1;
        protected TextureElement te;
        protected TextureElement startTe;
        protected TextureElement endTe;
        /// <summary>
        /// Animation frame index, advanced by Update modulo te.FrameCount and used for all three
        /// texture elements.
        /// </summary>
        protected int currentFrame;

        /// <summary>
        /// Lengths along the beam that keep each texture element's width-to-height ratio at the
        /// beam Width; they are set once in the constructor.
        /// </summary>
        private float segmentLength;
        private float startLength;
        private float endLength;

        private UI.BattleViewer battleViewer;

        /// <summary>
        /// Set by Update; when false this beam reports zero vertices and indices and writes
        /// nothing.
        /// </summary>
        public bool shouldDraw = true;

        public WeaponBeam(BattleObject o1, BattleObject o2, TextureElement start,
            TextureElement middle, TextureElement end, float beamWidth,
            UI.BattleViewer bv)
        {
            obj1 = o1;
            TargetObject = o2;
            te = middle;
            startTe = start;
            endTe = end;
            Width = beamWidth;
            battleViewer = bv;

            // Example: Width 10 with a texture element 64 wide and 32 high gives segmentLength 10
            // * 64 / 32 = 20.
            this.segmentLength = Width * te.Width / (float)te.Height;
            this.startLength = Width * startTe.Width / (float)startTe.Height;
            this.endLength = Width * endTe.Width / (float)endTe.Height;
        }

        #region IVisualEffect Members

        public Vector3 StartPoint
        {
            get { return obj1.Pos3; }
        }

        public Vector3 EndPoint
        {
            get   {
                // Against a MilitaryObject the beam ends at the point on its energy shield closest
                // to the firing object, not at its center.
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

        #endregion

        #region IVisualEffect Members

        public float Width { get; private set; }
        #endregion

        #region IVisualEffect Members

        /// <summary>
        /// Batches only with effects of exactly this type, so subclasses fail the GetType test, and
        /// only when the body texture matches, since that is the only texture SetRenderStates
        /// binds.
        /// </summary>
        public bool SharesRenderState(IVisualEffect ve)
        {
            if (ve.GetType() != typeof(WeaponBeam))
                return false;
            if ((ve as WeaponBeam).te.Texture.Texture != this.te.Texture.Texture)
                return false;
            return true;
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

        public int NumIndices
        {
            // Six indices (two triangles) per slice, counting body slices plus both caps; 4 body
            // slices give 36.
            get { return shouldDraw ? 6 * (NumBodySegments() + 2): 0; }
        }

        public int NumVertices
        {
            get { return shouldDraw ?4 * (NumBodySegments() + 2): 0; }
        }

        public bool Finished
        {
            get { return false; }
        }
        #endregion

        #region IVisualEffect Members


        public BattleObject TargetObject { get; set; }

        #endregion

        #region IVisualEffect Members

        /// <summary>
        /// Blending with source alpha and destination One adds the beam onto what lies behind it.
        /// Depth testing stays on but depth writes are off, so overlapping beams do not hide each
        /// other.
        /// </summary>
        public void SetRenderStates(Device dev)
        {
            // Each stage uses the inputs from the stage below it.
            dev.SetTextureStageState(0, TextureStage.ColorOperation,
                TextureOperation.SelectArg1);
            dev.SetTextureStageState(0, TextureStage.ColorArg1,
                TextureArgument.Texture);
            dev.SetTextureStageState(0, TextureStage.AlphaOperation,
                TextureOperation.SelectArg1);
            dev.SetTextureStageState(0, TextureStage.AlphaArg1,
                (int)TextureArgument.Texture);

            dev.SetRenderState(RenderState.AlphaBlendEnable, true);
            dev.SetRenderState<Blend>(RenderState.SourceBlend, Blend.SourceAlpha);
            dev.SetRenderState<Blend>(RenderState.DestinationBlend, Blend.One);
            dev.SetRenderState<Cull>(RenderState.CullMode, Cull.None);
            dev.SetRenderState(RenderState.Lighting, false);
            dev.SetRenderState(RenderState.ZEnable, true);
            dev.SetRenderState(RenderState.ZWriteEnable, false);

            dev.VertexFormat = VertexFormat;
            // Only the body texture is bound, so the start and end cap UV rectangles are sampled
            // from this same texture.
            dev.SetTexture(0, te.Texture.Texture);

            dev.SetSamplerState(0, SamplerState.MagFilter, TextureFilter.Linear);
            dev.SetSamplerState(0, SamplerState.MinFilter, TextureFilter.Linear);
        }

        public void WriteGeometry(DataStream indexStream, DataStream vertexStream, ushort startIndex)
        {
            if (!shouldDraw)
                return;

            int numSegments = NumBodySegments() + 2;
            ushort index = startIndex;

            // write indices
            for (int i = 0; i < numSegments; ++i)
            {
                indexStream.Write(index);
                ++index;
                indexStream.Write(index);
                ++index;
                indexStream.Write(index);
                index -= 2;
                indexStream.Write(index);
                index += 2;
                indexStream.Write(index);
                ++index;
                indexStream.Write(index);
                ++index;
            }

            Vector3 dirVec = EndPoint - StartPoint;
            Vector3 center = (StartPoint + EndPoint) * 0.5f;
            // The width vector is perpendicular to both the beam and the line to the camera, so
            // the strip faces the viewer. It is scaled to Width, making the strip 2 * Width
            // across. The camera is read from UI.MainBattlePanel.Current, not from the
            // battleViewer field.
            Vector3 viewVector = UI.MainBattlePanel.Current.BattleViewer.CameraPos - center;
            Vector3 rightVec = Vector3.Cross(dirVec, viewVector);
            rightVec.Normalize();
            rightVec *= Width;
            System.Drawing.RectangleF coordinateRect = startTe.GetFrameUVRect(currentFrame);
            float dirVecLength = dirVec.Length();
            float beamStartLength, beamSegmentLength, beamEndLength;
            // If the caps plus one body length do not fit, NumBodySegments has returned 1 and all
            // three slices share the length: a 30-unit beam gives three 10-unit slices. Otherwise
            // the caps keep their lengths and the body is split evenly. For example, 100 units
            // with caps of 10 and segmentLength 30 gives ceil(80 / 30) = 3 body slices of about
            // 26.67.
            if (startLength + segmentLength + endLength > dirVecLength)
            {
                beamStartLength = dirVecLength / 3.0f;
                beamEndLength = beamSegmentLength = beamStartLength;
            }
            else
            {
                beamStartLength = this.startLength;
                beamEndLength = this.endLength;
                beamSegmentLength = (dirVecLength - beamStartLength - beamEndLength) / (numSegments - 2);
            }

            Vector3 unitDirVec = dirVec;
            unitDirVec.Normalize();
            Vector3 segmentVec = unitDirVec * beamStartLength;

            PositionTextured vertex =
                new PositionTextured();
            Vector3 segStart = StartPoint;
            Vector3 segEnd = StartPoint + segmentVec;
            // Texture u runs along the beam from X to Right and v across it from Y to Bottom; Tu
            // and Tv carry over between writes, so only the coordinate that changes is set.
            for (int i = 0; i < numSegments; i++)
            {
                // Write the two triangles that make up this vertical slice
                // of the beam body.
                vertex.Pos = segStart + rightVec;
                vertex.Tu = coordinateRect.X;
                vertex.Tv = coordinateRect.Y;
                vertexStream.Write(vertex);

                vertex.Pos = segStart - rightVec;
                vertex.Tv = coordinateRect.Bottom;
                vertexStream.Write(vertex);

                vertex.Pos = segEnd - rightVec;
                vertex.Tu = coordinateRect.Right;
                vertexStream.Write(vertex);

                vertex.Pos = segEnd + rightVec;
                vertex.Tv = coordinateRect.Y;
                vertexStream.Write(vertex);

                segStart += segmentVec;

                // After slice 0, the start cap, the rectangle and step switch to the body for the
                // following slices; after the last body slice they switch to the end cap. With one
                // body slice, i = 1 is already numSegments - 2.
                if (i == 0)
                {
                    // The first slice has a particular texture.
                    coordinateRect = te.GetFrameUVRect(currentFrame);
                    segmentVec = unitDirVec * beamSegmentLength;
                }
                else if (i == numSegments - 2)
                {
                    // The last slice has a particular texture.
                    coordinateRect = endTe.GetFrameUVRect(currentFrame);
                    segmentVec = unitDirVec * beamEndLength;
                }

                // segEnd advances after any switch, so the next slice gets the new length while
                // segStart is the previous slice's end.
                segEnd += segmentVec;
            }
        }

        public void Update(float time)
        {
            currentFrame++;
            currentFrame %= te.FrameCount;

            Vector3 cameraPos = battleViewer.CameraPos;

            Vector3 diffVec = StartPoint - cameraPos;

            // Squared distances are compared with the squared cutoff, so no square root is taken;
            // the beam draws while its nearer end lies within NoDrawDist of the camera.
            float distance1 = diffVec.LengthSquared();
            float distance2 = (EndPoint - cameraPos).LengthSquared();
            float minDistance = distance1 < distance2 ? distance1 : distance2;
            float noDrawDist = NoDrawDist();
            shouldDraw = minDistance < noDrawDist * noDrawDist;
        }

        #endregion

        /// <summary>
        /// Returns the distance at which the beam calculation should
        /// not be calculated or drawn at all.
        /// </summary>
        /// <returns></returns>
        public float NoDrawDist()
        {
            // The cutoff grows with beam Width, viewport height and the tangent of the vertical
            // field of view.
            float surfaceHeight = battleViewer.SurfaceSize.Height;
            return (float)(Width * surfaceHeight / 2.0f *
                Math.Tan(battleViewer.FovY));
        }

        public int NumBodySegments()
        {
            // Example: a 100-unit beam with caps of 10 and segmentLength 20 needs ceil(80 / 20) =
            // 4 body slices. The result is clamped between 1 and MAXSEGMENTS - 2 = 498, so a beam
            // shorter than its caps still gets 1.
            Vector3 diffVec = StartPoint - EndPoint;

            float length = diffVec.Length();
            length -= startLength + endLength;
            length /= segmentLength;

            int segmentsNeeded = (int)Math.Ceiling(length);
            if (segmentsNeeded >= MAXSEGMENTS - 2)
                segmentsNeeded = MAXSEGMENTS - 2;
            if (segmentsNeeded < 1)
                segmentsNeeded = 1;
            return segmentsNeeded;
        }
    }
}

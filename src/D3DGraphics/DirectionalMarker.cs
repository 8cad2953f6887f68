/*
 * Draws a flat textured quad, tinted by a colour, whose long axis lies along a direction and which
 * turns about that axis to face the camera; its texture can be an animated strip. A caller can
 * batch markers that share a texture by checking SharesRenderState, then call SetRenderStates once
 * and WriteGeometry for each marker to fill a shared index and vertex buffer. The quad takes four
 * vertices and six indices. Update steps the animation one frame per call and marks a multi-frame
 * marker Finished once it reaches its last frame.
 */
using System;

namespace Armada2526.D3DGraphics
{
    using Cydato;
    using global::SlimDX;
    using global::SlimDX.Direct3D9;

    /// <summary>
    /// A visual effect describing a graphic, such as an arrow, that points in a direction and is displayed at a position.
    /// Intended use: as a particle effect attached to a weapon projectile.
    /// </summary>
    class DirectionalMarker : IVisualEffect
    {
        private bool _finished;
        private TextureElement texElement;
        private Vector3 _pos;
        private Vector3 _dir;
        private float _xSize;
        private float _ySize;
        private int frame;
        private int _color;     // a color 'tint' that multiples the marker's native color

        /// <summary>
        /// Constructor sets up a marker at a position, pointing in a direction, drawn with the given texture and tint.
        /// </summary>
        public DirectionalMarker(Vector3 pos, Vector3 dir, float xSize, float ySize, TextureElement te, int c)
        {
            _pos = pos;
            _dir = dir;
            // After normalizing, the quad's length along the direction is exactly xSize, whatever
            // length the passed vector had.
            _dir.Normalize();
            _xSize = xSize;
            _ySize = ySize;
            texElement = te;
            _color = c;
        }

        public bool SharesRenderState(IVisualEffect ve)
        {
            // Markers drawn with the same texture use the same states, so they can be batched with one another.
            DirectionalMarker other = ve as DirectionalMarker;
            // The static object.Equals compares the underlying Direct3D texture objects, so
            // markers with different TextureElement wrappers around the same texture still batch
            // together.
            return other != null && Equals(other.texElement.Texture.Texture, texElement.Texture.Texture);
        }

        public Type VertexType
        {
            get
            {
                return typeof(SlimDX.CustomVertex.PositionColoredTextured);
            }
        }

        public VertexFormat VertexFormat
        {
            get
            {
                return SlimDX.CustomVertex.PositionColoredTextured.Format;
            }
        }

        public PrimitiveType PrimitiveType
        {
            get
            {
                return PrimitiveType.TriangleList;
            }
        }

        /// <summary>
        /// Two triangles sharing one diagonal make the quad.
        /// </summary>
        public int NumIndices { get { return 6; } }

        public int NumVertices { get { return 4; } }

        public bool Finished { get { return _finished; }
        // The setter is protected so subclasses that override Update can end the effect on their
        // own terms.
        protected set { _finished = value; }
        }

        public void SetRenderStates(Device dev)
        {
            dev.SetRenderState(RenderState.Lighting, false);

            // Texture colour and alpha are each multiplied by the vertex diffuse value, which
            // holds _color, so the tint's alpha also scales the marker's transparency.
            dev.SetTextureStageState(0, TextureStage.ColorOperation, TextureOperation.Modulate);
            dev.SetTextureStageState(0, TextureStage.ColorArg1, TextureArgument.Texture);
            dev.SetTextureStageState(0, TextureStage.ColorArg2, TextureArgument.Diffuse);
            dev.SetTextureStageState(0, TextureStage.AlphaOperation, TextureOperation.Modulate);
            dev.SetTextureStageState(0, TextureStage.AlphaArg1, TextureArgument.Texture);
            dev.SetTextureStageState(0, TextureStage.AlphaArg2, TextureArgument.Diffuse);

            dev.SetRenderState(RenderState.AlphaBlendEnable, true);
            dev.SetTexture(0, texElement.Texture.Texture);
            dev.SetSamplerState(0, SamplerState.MinFilter, TextureFilter.Linear);
            dev.SetSamplerState(0, SamplerState.MagFilter, TextureFilter.Linear);
            dev.VertexFormat = this.VertexFormat;
            // Both faces are drawn, so the quad shows whichever way the side vector makes it wind.
            dev.SetRenderState(RenderState.CullMode, Cull.None);
            // Depth writes are off so that translucent markers do not block what is drawn behind
            // them afterwards.
            dev.SetRenderState(RenderState.ZWriteEnable, false);
        }

        public void WriteGeometry(DataStream indexStream, DataStream vertexStream, UInt16 startIndex)
        {
            // startIndex is the buffer position of this marker's first vertex; for startIndex 8
            // the indices are 8, 9, 10 and 8, 10, 11.
            UInt16 index = startIndex;
            indexStream.Write(index++);
            indexStream.Write(index++);
            indexStream.Write(index++);
            index = startIndex;
            indexStream.Write(index);
            index += 2;
            indexStream.Write(index++);
            indexStream.Write(index);

            System.Drawing.PointF topLeftUV = texElement.GetFrameUV(frame);
            // determine view vector
            Vector3 viewVector = _pos;
            // This gives the line of sight from the camera to the marker.
            viewVector -= Battle.UI.MainBattlePanel.Current.BattleViewer.CameraPos;
            // The side vector is at right angles to both the direction and the line of sight, so
            // the quad stays in a plane that contains the direction and faces the camera.
            Vector3 sideVector = Vector3.Cross(_dir, viewVector);
            sideVector.Normalize();
            Vector3 horizVector = _dir * _xSize / 2f;
            Vector3 vertVector = sideVector * _ySize / 2f;

            SlimDX.CustomVertex.PositionColoredTextured vert = new SlimDX.CustomVertex.PositionColoredTextured();
            vert.Color = _color;

            // Corners run +dir/-side, +dir/+side, -dir/+side, -dir/-side. U grows across the side
            // axis and V grows toward -dir, so the top of the texture frame sits at the forward
            // end.
            vert.Pos = _pos + horizVector - vertVector;
            vert.Tu = topLeftUV.X;
            vert.Tv = topLeftUV.Y;
            vertexStream.Write(vert);

            vert.Pos = _pos + horizVector + vertVector;
            vert.Tu = topLeftUV.X + texElement.USize;
            vertexStream.Write(vert);

            vert.Pos = _pos - horizVector + vertVector;
            vert.Tv = topLeftUV.Y + texElement.VSize;
            vertexStream.Write(vert);

            vert.Pos = _pos - horizVector - vertVector;
            vert.Tu = topLeftUV.X;
            vertexStream.Write(vert);
        }

        /// <summary>
        /// The time argument is ignored, so each call advances exactly one frame. With FrameCount
        /// 4, three calls reach frame 3 and the fourth sets Finished. A single-frame texture never
        /// finishes here.
        /// </summary>
        public virtual void Update(float time)
        {
            if (frame != texElement.FrameCount - 1)
                ++frame;
            else
            {
                if (texElement.FrameCount != 1)
                    Finished = true;
            }
        }
    }
}

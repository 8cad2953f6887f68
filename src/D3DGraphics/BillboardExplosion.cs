/*
 * Draws an animated explosion as a square textured quad that always faces the battle camera,
 * stepping one texture frame per Update call and reporting Finished after the last frame so its
 * renderer drops it. It describes itself to VisualEffectRenderer as four vertices and six indices
 * of a position-textured triangle list, sets its own blending states, and shares a batch with any
 * other billboard explosion using the same texture.
 */
using System;
using SlimDX;
using SlimDX.Direct3D9;
using static Armada2526.SlimDX.CustomVertex;
using System.Drawing;
using Armada2526.Battle.UI;
using Cydato;

namespace Armada2526.D3DGraphics
{
    class BillboardExplosion : IVisualEffect
    {
        #region Declarations and Nested Classes

        // Position of the center of the explosion
        private Vector3 _pos;
        public Vector3 Pos { get { return _pos; } protected set { _pos = value; } }

        // Radius of the billboard
        private float _radius;
        public float Radius { get { return _radius; } protected set { _radius = value; } }

        #endregion //Declarations and Nested Classes

        #region Constructors and Destructors

        public BillboardExplosion(Vector3 pos, float radius, TextureElement te)
        {
            Pos = pos;
            Radius = radius;            
            texElement = te;
        }

        #endregion //Constructors and Destructors

        #region Methods

        /// <summary>
        /// Billboard explosions with the same texture are batched together, since the texture is
        /// set from the first item.
        /// </summary>
        public bool SharesRenderState(IVisualEffect ve)
        {
            BillboardExplosion other = ve as BillboardExplosion;
            // Comparing the underlying textures is enough because SetRenderStates binds only this
            // texture plus fixed states; an effect of another class never matches.
            return other != null && Equals(other.texElement.Texture.Texture, texElement.Texture.Texture);
        }

        /// <summary>
        /// The time argument is ignored, so animation speed depends on how often Update is called.
        /// With four frames, three calls move frame from 0 to 3 and the fourth sets Finished while
        /// frame stays at 3.
        /// </summary>
        public virtual void Update(float time)
        {
            if (frame == (texElement.FrameCount - 1))
            {
                Finished = true;
            }
            else
            {
                frame++;
            }
        }
        #endregion //Methods

        #region Properties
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
            get { return 6; }
        }

        public int NumVertices
        {
            get { return 4; }
        }

        // Number of the current frame being displayed
        protected int frame;

        bool _finished;
        public bool Finished { get { return _finished; } protected set { _finished = value; } }

        protected TextureElement texElement;
        #endregion //Properties

        #region IVisualEffect Members

        /// <summary>
        /// Colour and alpha come straight from the texture with alpha blending on and lighting off;
        /// culling is off so the quad shows whatever its winding, and depth writes are off so
        /// overlapping transparent billboards don't block one another.
        /// </summary>
        public void SetRenderStates(Device dev)
        {
            dev.SetRenderState(RenderState.Lighting, false);
            dev.SetTextureStageState(0, TextureStage.ColorOperation, TextureOperation.SelectArg1);
            dev.SetTextureStageState(0, TextureStage.ColorArg1, TextureArgument.Texture);
            dev.SetTextureStageState(0, TextureStage.AlphaOperation, TextureOperation.SelectArg1);
            dev.SetTextureStageState(0, TextureStage.AlphaArg1, TextureArgument.Texture);

            dev.SetRenderState(RenderState.AlphaBlendEnable, true);
            dev.SetTexture(0, texElement.Texture.Texture);

            dev.SetSamplerState(0, SamplerState.MinFilter, TextureFilter.Linear);
            dev.SetSamplerState(0, SamplerState.MagFilter, TextureFilter.Linear);

            dev.VertexFormat = PositionTextured.Format;

            dev.SetRenderState(RenderState.CullMode, Cull.None);
            dev.SetRenderState(RenderState.ZWriteEnable, false);
        }

        public void WriteGeometry(DataStream indexStream, DataStream vertexStream, ushort startIndex)
        {
            ushort curIndex = startIndex;

            // Make the quad radiating from Pos
            indexStream.Write<ushort>(curIndex++); indexStream.Write<ushort>(curIndex++); indexStream.Write<ushort>(curIndex++);
            // The second triangle reuses the first and third vertices: with startIndex 8 the
            // indices are 8,9,10 and 8,10,11, matching the four vertices written below in
            // upper-left, upper-right, lower-right, lower-left order.
            curIndex = startIndex; indexStream.Write<ushort>(curIndex); curIndex += 2; 
            indexStream.Write<ushort>(curIndex); curIndex++; indexStream.Write<ushort>(curIndex);

            // uv is the corner of the current frame's cell in the texture; USize and VSize give
            // the cell's extent.
            PointF uv = texElement.GetFrameUV(frame);

            // Our billboard must face the camera, so we use the camera's position and up direction
            // to compute our planes.
            Vector3 camPos = MainBattlePanel.Current.BattleViewer.CameraPos;
            Vector3 dirTo = MainBattlePanel.Current.BattleViewer.CameraUpDirection;
            dirTo.Normalize();

            Vector3 dirAway = Pos - camPos; dirAway.Normalize();
            // h is the billboard's horizontal axis, perpendicular to both the view direction and
            // camera up; the up axis is then recomputed from h and the view direction so both lie
            // in a plane facing the camera and are at right angles.
            Vector3 h = Vector3.Cross(dirAway, dirTo);
            h.Normalize();

            Vector3 upLeft = Pos + (h * -Radius),
                upRight = Pos + (h * Radius);

            dirTo = Vector3.Cross(h, dirAway);

            // One vertex is reused and only changed fields are updated: the second vertex keeps Tv
            // from the first, and the last keeps Tv plus VSize from the third.
            PositionTextured v = new PositionTextured();

            v.Pos = upLeft + (dirTo * Radius);
            v.Tu = uv.X;
            v.Tv = uv.Y;
            vertexStream.Write<PositionTextured>(v);

            v.Pos = upRight + (dirTo * Radius);
            v.Tu = uv.X + texElement.USize;
            vertexStream.Write<PositionTextured>(v);

            v.Pos = upRight - (dirTo * Radius);
            v.Tv = uv.Y + texElement.VSize;
            vertexStream.Write<PositionTextured>(v);

            v.Pos = upLeft - (dirTo * Radius);
            v.Tu = uv.X;
            vertexStream.Write<PositionTextured>(v);
        }

        #endregion
    }
}

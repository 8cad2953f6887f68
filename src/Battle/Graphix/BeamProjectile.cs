using System;
using SlimDX;
using SlimDX.Direct3D9;
using static Armada2526.SlimDX.CustomVertex;
using Armada2526.D3DGraphics;
using Cydato;

namespace Armada2526.Battle.Graphix
{
    /// <summary>
    /// The picture of a flying beam pulse: one textured quad at the projectile, stretched along its
    /// flight and turned to face the camera. It plays the beginning animation once, loops the main
    /// animation while the pulse flies, and once PlayEnding is set plays the ending animation once
    /// and is finished. Missing beginning or ending textures are skipped.
    /// </summary>
    class BeamProjectile : IVisualEffect
    {
        private enum Phase
        {
            Beginning,
            Main,
            Ending,
            Done
        }

        private TextureElement beginning;
        private TextureElement main;
        private TextureElement ending;

        private Phase phase;
        private TextureElement currentTe;
        private TEAnimationController animation;

        private Vector3 pos;
        private Vector3 dir;

        public BeamProjectile(TextureElement beginning, TextureElement main, TextureElement ending,
            float width, Vector3 pos, Vector3 velocity)
        {
            this.beginning = beginning;
            this.main = main;
            this.ending = ending;
            Width = width;
            this.pos = pos;

            dir = velocity;
            if (dir != Vector3.Zero)
                dir.Normalize();
            else
                dir = new Vector3(0, 1, 0);

            if (beginning != null)
                StartPhase(Phase.Beginning, beginning);
            else
                StartPhase(Phase.Main, main);
        }

        /// <summary>
        /// Half the quad's width; its length keeps the texture's aspect ratio.
        /// </summary>
        public float Width { get; private set; }

        /// <summary>
        /// Moving the pulse also turns the quad along the way it moved.
        /// </summary>
        public Vector3 Pos
        {
            get { return pos; }
            set
            {
                Vector3 moved = value - pos;
                if (moved.LengthSquared() > 0.0001f)
                {
                    moved.Normalize();
                    dir = moved;
                }
                pos = value;
            }
        }

        /// <summary>
        /// Set when the pulse hits or runs out, to play the ending.
        /// </summary>
        public bool PlayEnding
        {
            get { return phase == Phase.Ending || phase == Phase.Done; }
            set
            {
                if (!value || PlayEnding)
                    return;

                if (ending != null)
                    StartPhase(Phase.Ending, ending);
                else
                    phase = Phase.Done;
            }
        }

        #region IVisualEffect Members

        public bool SharesRenderState(IVisualEffect ve)
        {
            BeamProjectile other = ve as BeamProjectile;
            if (other == null || Finished || other.Finished)
                return false;
            return other.currentTe.Texture.Texture == currentTe.Texture.Texture;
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
            get { return Finished ? 0 : 6; }
        }

        public int NumVertices
        {
            get { return Finished ? 0 : 4; }
        }

        public bool Finished
        {
            get { return phase == Phase.Done; }
        }

        public void SetRenderStates(Device dev)
        {
            dev.SetTextureStageState(0, TextureStage.ColorOperation, TextureOperation.SelectArg1);
            dev.SetTextureStageState(0, TextureStage.ColorArg1, TextureArgument.Texture);
            dev.SetTextureStageState(0, TextureStage.AlphaOperation, TextureOperation.SelectArg1);
            dev.SetTextureStageState(0, TextureStage.AlphaArg1, TextureArgument.Texture);

            // Additive, like the weapon beams, so pulses brighten what lies behind them.
            dev.SetRenderState(RenderState.AlphaBlendEnable, true);
            dev.SetRenderState<Blend>(RenderState.SourceBlend, Blend.SourceAlpha);
            dev.SetRenderState<Blend>(RenderState.DestinationBlend, Blend.One);
            dev.SetRenderState<Cull>(RenderState.CullMode, Cull.None);
            dev.SetRenderState(RenderState.Lighting, false);
            dev.SetRenderState(RenderState.ZEnable, true);
            dev.SetRenderState(RenderState.ZWriteEnable, false);

            dev.VertexFormat = VertexFormat;
            dev.SetTexture(0, currentTe.Texture.Texture);

            dev.SetSamplerState(0, SamplerState.MagFilter, TextureFilter.Linear);
            dev.SetSamplerState(0, SamplerState.MinFilter, TextureFilter.Linear);
        }

        public void WriteGeometry(DataStream indexStream, DataStream vertexStream, ushort startIndex)
        {
            if (Finished)
                return;

            // Two triangles, (0,1,2) and (0,2,3).
            indexStream.Write<ushort>(startIndex);
            indexStream.Write<ushort>((ushort)(startIndex + 1));
            indexStream.Write<ushort>((ushort)(startIndex + 2));
            indexStream.Write<ushort>(startIndex);
            indexStream.Write<ushort>((ushort)(startIndex + 2));
            indexStream.Write<ushort>((ushort)(startIndex + 3));

            float halfLength = Width * currentTe.Width / (float)currentTe.Height * 0.5f;
            Vector3 along = dir * halfLength;

            // Sideways to both the flight and the view, so the quad faces the camera.
            Vector3 viewVector = UI.MainBattlePanel.Current.BattleViewer.CameraPos - pos;
            Vector3 right = Vector3.Cross(dir, viewVector);
            right.Normalize();
            right *= Width;

            System.Drawing.RectangleF uv = currentTe.GetFrameUVRect(animation.CurrentFrame);
            Vector3 back = pos - along;
            Vector3 front = pos + along;

            PositionTextured vertex = new PositionTextured();
            vertex.Pos = back + right;
            vertex.Tu = uv.X;
            vertex.Tv = uv.Y;
            vertexStream.Write(vertex);

            vertex.Pos = back - right;
            vertex.Tv = uv.Bottom;
            vertexStream.Write(vertex);

            vertex.Pos = front - right;
            vertex.Tu = uv.Right;
            vertexStream.Write(vertex);

            vertex.Pos = front + right;
            vertex.Tv = uv.Y;
            vertexStream.Write(vertex);
        }

        public void Update(float time)
        {
            if (Finished)
                return;

            int before = animation.CurrentFrame;
            bool changed = animation.Update(time);

            // A one-shot phase is over when its animation wraps back to the first frame.
            bool wrapped = changed && animation.CurrentFrame < before || currentTe.FrameCount <= 1;
            if (!wrapped)
                return;

            if (phase == Phase.Beginning)
                StartPhase(Phase.Main, main);
            else if (phase == Phase.Ending)
                phase = Phase.Done;
        }

        #endregion

        private void StartPhase(Phase p, TextureElement te)
        {
            phase = p;
            currentTe = te;
            animation = new TEAnimationController(te);
        }
    }
}

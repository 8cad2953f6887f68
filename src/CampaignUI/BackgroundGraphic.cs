/*
 * Draws star map background sprites as textured quads, each placed and sized through the viewer's
 * square-to-screen mapping with its size divided by a depth value. Each instance supplies its
 * render states and writes one quad of 4 vertices and 6 indices. RenderList applies the first
 * item's states once, then skips hidden items, switches the texture only when it changes, refills
 * the static buffers and draws each remaining item separately. CreateBuffers must run before
 * RenderList because every instance shares the static vb and ib. ReleaseBuffers disposes them and
 * nulls them so CreateBuffers can build them again.
 */
using System;
using System.Collections.Generic;
using Cydato;
using Armada2526.CoreTypes;
using System.Drawing;
using SlimDX;
using SlimDX.Direct3D9;
using Armada2526.SlimDX;
namespace Armada2526.CampaignUI
{
	internal class BackgroundGraphic : Armada2526.D3DGraphics.IVisualEffect
	{
		#region Member Data

		public const float BaseScale = 0.5f;

		private TextureElement _textureElement;
		private SPos _pos;
		/// <summary>
		/// Used as a divisor for on-screen size and passed to SquareToPoint, so a larger depth
		/// gives a smaller sprite.
		/// </summary>
		private float _depth;

		private int _currentFrame;

		private StarMapViewerDX _viewer;

		private static VertexBuffer vb;
		private static IndexBuffer ib;
		private static int vbStride;
		#endregion

		#region Constructor

		public BackgroundGraphic(
			TextureElement te,
			SPos sp,
			float depth, float scale,
			StarMapViewerDX viewer)
		{
			_textureElement = te;
			_pos = sp;
			_viewer = viewer;
			_depth = depth;

			this.Scale = scale;
		}

		#endregion

		#region Member Properties

		public TextureElement TextureElement
		{
			get { return _textureElement; }
		}

		public SPos Pos
		{
			get { return _pos; }
			set { _pos = value; }
		}

		public float Depth
		{
			get { return _depth; }
			set { _depth = value; }
		}

		protected int CurrentFrame
		{
			get { return _currentFrame; }
			set { _currentFrame = value; }
		}

		public StarMapViewerDX Viewer
		{
			get { return _viewer; }
			protected set { _viewer = value; }
		}

		public float Scale { get; set; }

		#endregion

		#region IVisualEffect Methods

		/// <summary>
		/// Batching only needs the same ElementSet, because RenderList switches textures between
		/// items itself.
		/// </summary>
		public bool SharesRenderState(Armada2526.D3DGraphics.IVisualEffect ve)
		{
			if ((ve is BackgroundGraphic) == false)
				return false;

			BackgroundGraphic bg = ve as BackgroundGraphic;
			if(bg.TextureElement.ElementSet != this.TextureElement.ElementSet)
				return false;

			return true;
		}

		public Type VertexType
		{
			get { return typeof(CustomVertex.PositionTextured); }
		}

		public VertexFormat VertexFormat
		{
			get { return CustomVertex.PositionTextured.Format; }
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
		/// Texture stage 0 passes the texture's colour and alpha through unchanged. Culling is off,
		/// so the quad's winding order does not matter.
		/// </summary>
		public void SetRenderStates(Device dev)
		{
			dev.SetRenderState(RenderState.Lighting, false);

			dev.SetTextureStageState(0, TextureStage.ColorOperation, TextureOperation.SelectArg1);
			dev.SetTextureStageState(0, TextureStage.ColorArg1, TextureArgument.Texture);
			dev.SetTextureStageState(0, TextureStage.AlphaOperation, TextureOperation.SelectArg1);
			dev.SetTextureStageState(0, TextureStage.AlphaArg1, TextureArgument.Texture);

			// Enable alpha blending
			dev.SetRenderState(RenderState.AlphaBlendEnable, true);

			dev.SetTexture(0, TextureElement.Texture.Texture);

			dev.VertexFormat = this.VertexFormat;
			dev.SetRenderState(RenderState.CullMode, Cull.None);
		}

		/// <summary>
		/// With startIndex 0 the indices are 0,1,2 then 0,2,3. That makes two triangles sharing the
		/// 0–2 diagonal across the four vertices written below.
		/// </summary>
		public void WriteGeometry(DataStream indexStream, DataStream vertexStream, ushort startIndex)
		{
			ushort currentIndex = startIndex;
			indexStream.Write(currentIndex);
			currentIndex++;
			indexStream.Write(currentIndex);
			currentIndex++;
			indexStream.Write(currentIndex);
			currentIndex = startIndex;
			indexStream.Write(currentIndex);
			currentIndex += 2;
			indexStream.Write(currentIndex);
			currentIndex++;
			indexStream.Write(currentIndex);

			// The quad spans USize by VSize in texture space from this frame's UV origin.
			PointF uvOrigin = TextureElement.GetFrameUV(CurrentFrame);

			// Update our geometry array with the appropriate vertex values
			float currentSizeX = (float)TextureElement.Width * Viewer.SquareScaleX * Scale / Depth;
			// For example, Width 64, SquareScaleX 2, Scale 0.5 and Depth 2 give 64*2*0.5/2 = 32
			// units across.
			float currentSizeY = (float)TextureElement.Height * Viewer.SquareScaleY * Scale / Depth;

			// The point from SquareToPoint is the first corner, and the sizes are added to it. Z
			// stays 0 for every vertex.
			Point p = Viewer.SquareToPoint(this.Pos, this.Depth);
			Vector3 origin = new Vector3(p.X, p.Y, 0);

			CustomVertex.PositionTextured vertex = new CustomVertex.PositionTextured();
			vertex.Z = origin.Z;
			vertex.X = origin.X;
			vertex.Y = origin.Y;
			vertex.Tu = uvOrigin.X;
			vertex.Tv = uvOrigin.Y;
			vertexStream.Write(vertex);

			// Second vertex
			vertex.X = origin.X + currentSizeX;
			vertex.Tu = (uvOrigin.X + this.TextureElement.USize);

			vertexStream.Write(vertex);

			// Third vertex
			vertex.Y = origin.Y + currentSizeY;
			vertex.Tv = uvOrigin.Y + TextureElement.VSize;

			vertexStream.Write(vertex);

			// Fourth vertex
			vertex.X = origin.X;
			vertex.Tu = uvOrigin.X;

			vertexStream.Write(vertex);
		}

		/// <summary>
		/// Nothing advances CurrentFrame here, so the frame stays at its initial value and Finished
		/// is always false.
		/// </summary>
		public void Update(float time)
		{ 
		}

		public bool IsVisible()
		{
			Point p = Viewer.SquareToPoint(this.Pos, this.Depth);
			float currentSizeX = (float)TextureElement.Width * Viewer.SquareScaleX * Scale / Depth;
			float currentSizeY = (float)TextureElement.Height * Viewer.SquareScaleY * Scale / Depth;

			// The sizes are truncated to int, so this test can differ slightly from the float quad
			// that is drawn.
			Rectangle rectPlanet = new Rectangle(p.X, p.Y, (int)currentSizeX, (int)currentSizeY);

			return rectPlanet.IntersectsWith(Viewer.ClientRectangle);
		}
		#endregion

		#region Static List Rendering

		public static void RenderList(List<BackgroundGraphic> bgList)
		{
			if (bgList.Count == 0)
				return;

			Device dev = Armada.GraphicsDevice;

			// States come only from the first item and apply to the whole list, so the list should
			// hold items that share render state.
			bgList[0].SetRenderStates(dev);
			Texture curTexture = bgList[0].TextureElement.Texture.Texture;

			foreach (BackgroundGraphic bg in bgList)
			{
				if (!bg.IsVisible())
					continue;

				Texture texture = bg.TextureElement.Texture.Texture;
				if (texture != curTexture)
				{
					dev.SetTexture(0, texture);
					curTexture = texture;
				}

				// Each item overwrites the same single-quad buffers, so Discard is used and the
				// geometry is written at startIndex 0. The draw then uses 4 vertices and 2
				// triangles.
				DataStream vertexStream = vb.Lock(0, 0, LockFlags.Discard);
				DataStream indexStream = ib.Lock(0, 0, LockFlags.Discard);
				bg.WriteGeometry(indexStream, vertexStream, 0);
				ib.Unlock();
				vb.Unlock();

				dev.Indices = ib;
				dev.SetStreamSource(0, vb, 0, vbStride);
				dev.DrawIndexedPrimitives(bg.PrimitiveType, 0, 0, 4, 0, 2);
			}
		}
		

		/// <summary>
		/// The ib null check makes repeated calls harmless. On any failure both buffers are reset
		/// to null, so a later call tries again.
		/// </summary>
		public static void CreateBuffers()
		{
			// Create the static index and vertex buffers ONLY if they have not been created yet
			if (ib != null)
				return;

			Device dev = Armada.GraphicsDevice;

			try
			{
				// The vertex buffer holds exactly four vertices. The stride below is the size of
				// one vertex.
				int nVertexSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(CustomVertex.PositionTextured)) * 4;
				vb = new VertexBuffer(dev, nVertexSize, Usage.Dynamic | Usage.WriteOnly, CustomVertex.PositionTextured.Format, Pool.SystemMemory);
				ib = new IndexBuffer(dev, sizeof(ushort) * 6, Usage.Dynamic | Usage.WriteOnly, Pool.SystemMemory, true);
				vbStride = System.Runtime.InteropServices.Marshal.SizeOf(typeof(CustomVertex.PositionTextured));
			}
			catch
			{
				ib = null;
				vb = null;
			}
		}

		/// <summary>
		/// Only ib is checked, because CreateBuffers sets and clears the two buffers together.
		/// </summary>
		public static void ReleaseBuffers()
		{
			if (ib == null)
				return;

			ib.Dispose();
			vb.Dispose();

			ib = null;
			vb = null;		
		}
		#endregion
	}
}

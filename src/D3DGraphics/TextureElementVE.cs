/*
 * Draws one textured rectangle as a visual effect, with its texture coordinates taken from a
 * single frame of a texture element. The constructors fix the screen rectangle, the frame's UV
 * rectangle and the texture reference, and nothing changes them afterwards except the public Size
 * and Pos setters. A renderer can use SharesRenderState to group effects that use the same base
 * texture. It then calls SetRenderStates once for the group and WriteGeometry for each effect,
 * which adds six 16-bit indices and four PositionTextured vertices to the shared buffers.
 */
using System;
using System.Drawing;

using SlimDX;
using SlimDX.Direct3D9;
using static Armada2526.SlimDX.CustomVertex;

using Cydato;

namespace Armada2526.D3DGraphics
{
	class TextureElementVE : IVisualEffect
	{

		/// <summary>
		/// Sizes the quad to the element's own width and height and places it at the origin.
		/// </summary>
		public TextureElementVE(TextureElement te, int frame) 
		{
			Size = new SizeF(te.Width, te.Height);
			Pos = new PointF(0,0);
			texCoords = te.GetFrameUVRect(frame);
			TextureRef = te.ElementSet.TextureRef;
		}

		public TextureElementVE(TextureElement te) : this(te,0)
		{}

		/// <summary>
		/// The quad's size and position come from r rather than from the element, so the frame can
		/// be stretched to any screen rectangle.
		/// </summary>
		public TextureElementVE(TextureElement te, RectangleF r, int frame) 
		{
			Size = r.Size;
			Pos = r.Location;
			texCoords = te.GetFrameUVRect(frame);
			TextureRef = te.ElementSet.TextureRef;
		}

		/// <summary>
		/// Draws frame 0's UV rectangle from a caller-supplied texture instead of the element set's
		/// own texture.
		/// </summary>
		public TextureElementVE(TextureElement te, ITextureRef tex, RectangleF r) 
		{
			Size = r.Size;
			Pos = r.Location;
			texCoords = te.GetFrameUVRect(0);
			TextureRef = tex;
		}

		#region IVisualEffect Members

			public ITextureRef TextureRef { get; protected set; }

			public SizeF Size
			{
				get { return _size; }
				set { _size = value; }
			}

			public PointF Pos
			{
				get { return _pos; }
				set { _pos = value; }
			}

			/// <summary>
			/// Two effects can share state only if both are of this type and point at the same base
			/// texture, because SetRenderStates binds exactly that texture to stage 0.
			/// </summary>
			public bool SharesRenderState(IVisualEffect ve)
			{
				if(!(ve is TextureElementVE))
					return false;
				return (ve as TextureElementVE).TextureRef.BaseTexture == TextureRef.BaseTexture;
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
				get { return 6; }
			}

			public int NumVertices
			{
				get { return 4; }
			}

			/// <summary>
			/// Always false, so the effect never ends by itself and stays until its owner removes
			/// it.
			/// </summary>
			public bool Finished
			{
				get { return false; }
			}

			public void SetRenderStates(Device dev)
			{
				// Lighting is turned off because PositionTextured vertices carry no normals or
				// colours.
				dev.SetRenderState(RenderState.Lighting, false);

				// This is how we get alpha from the texture:
				dev.SetTextureStageState(0, TextureStage.ColorOperation, TextureOperation.SelectArg1);
				dev.SetTextureStageState(0, TextureStage.ColorArg1, TextureArgument.Texture);

				// Alpha also comes only from the texture, so transparent texels give transparent
				// pixels.
				dev.SetTextureStageState(0, TextureStage.AlphaOperation, TextureOperation.SelectArg1);
				dev.SetTextureStageState(0, TextureStage.AlphaArg1, TextureArgument.Texture);

				dev.SetRenderState(RenderState.AlphaBlendEnable, true);

				// Standard alpha blend: result = texel * alpha + backbuffer * (1 - alpha).
				dev.SetRenderState(RenderState.SourceBlend, Blend.SourceAlpha);
				dev.SetRenderState(RenderState.DestinationBlend, Blend.InverseSourceAlpha);

				dev.SetTexture(0, TextureRef.BaseTexture);

				dev.VertexFormat = VertexFormat;

				// Culling is off, so the winding of the two triangles written below doesn't
				// matter.
				dev.SetRenderState(RenderState.CullMode, Cull.None);

				// Depth testing is off, so draw order alone decides which overlapping quad ends up
				// on top.
				dev.SetRenderState(RenderState.ZEnable, false);
			}

			/// <summary>
			/// startIndex must be the index of this quad's first vertex in vertexStream. With
			/// startIndex 8 the indices are 8,9,10 and 8,10,11, which form two triangles that share
			/// the 8–10 diagonal.
			/// </summary>
			public void WriteGeometry(DataStream indexStream, DataStream vertexStream, ushort startIndex)
			{
				ushort indx = startIndex;
				indexStream.Write(indx++);
				indexStream.Write(indx++);
				indexStream.Write(indx++);
				indx = startIndex;
				indexStream.Write(indx);
				indx += 2;
				indexStream.Write(indx++);
				indexStream.Write(indx);

				// The vertices go clockwise from the top-left. With Pos (10,20) and Size (32,16)
				// they are (10,20), (42,20), (42,36) and (10,36), and the UVs follow the same
				// corners of texCoords.
				Vector3 v = new Vector3(Pos.X, Pos.Y, 0);

				PositionTextured vert = new PositionTextured();

				vert.Z = v.Z;
				vert.X = v.X;
				vert.Y = v.Y;
				vert.Tu = texCoords.X;
				vert.Tv = texCoords.Y;
				vertexStream.Write(vert);

				vert.X = v.X + Size.Width;
				vert.Tu = texCoords.X + texCoords.Width;
				vertexStream.Write(vert);

				vert.Y = v.Y+Size.Height;
				vert.Tv = texCoords.Y + texCoords.Height;
				vertexStream.Write(vert);

				vert.X = v.X;
				vert.Tu = texCoords.X;
				vertexStream.Write(vert);
			}

			public void Update(float time)
			{}
			#endregion

			private SizeF _size;
			private PointF _pos;

			private RectangleF texCoords;
		}
	}

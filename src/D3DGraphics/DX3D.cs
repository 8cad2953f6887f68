/*
 * Writes rectangles as vertices into a SlimDX DataStream that the caller has already locked,
 * either as six-vertex triangle lists or as four-vertex triangle fans, with optional texture
 * coordinates and per-corner colours. It also builds a Direct3D 9 mesh of eight corner brackets
 * for a unit cube. The rectangle helpers only append at the stream's current position, so the
 * caller handles locking, buffer size and the draw call. Each Color overload copies one colour to
 * all four corners and then calls its array overload. CreateBracketBox creates its own managed
 * vertex and index buffers on the shared device, fills them and returns them unlocked.
 */
using System;
using System.Drawing;

using SlimDX;
using SlimDX.Direct3D9;
using Armada2526.SlimDX;

namespace Armada2526.D3DGraphics
{
	/// <summary>
	/// Simple graphics helpers and additions to SlimDX - very much work in progress
	/// </summary>
	static class DX3D
	{
		//other
		public static global::SlimDX.Direct3D9.Device Device { get { return Armada.GraphicsDevice; } }

		//PositionTextured triangle lists from rectangles
		public static void RectangleTriListPT(
			DataStream gs, RectangleF pos, RectangleF tex, float z)
		{
			// Corners are written in the order top-left (X,Y), top-right, bottom-right,
			// bottom-left, and each is paired with the matching corner of tex.
			PointF p = new PointF(pos.X, pos.Y);
			float tu = tex.X;
			float tv = tex.Y;
			CustomVertex.PositionTextured v1 
				= new CustomVertex.PositionTextured(
				p.X, p.Y, z, tu, tv);
			gs.Write<CustomVertex.PositionTextured>(v1);

			p.X = pos.Right; tu = tex.Right;
			CustomVertex.PositionTextured v2
				= new CustomVertex.PositionTextured(
				p.X, p.Y, z, tu, tv);
			gs.Write<CustomVertex.PositionTextured>(v2);

			p.Y = pos.Bottom; tv = tex.Bottom;
			CustomVertex.PositionTextured v3
				= new CustomVertex.PositionTextured(
				p.X, p.Y, z, tu, tv);
			gs.Write<CustomVertex.PositionTextured>(v3);

			p.X = pos.X; tu = tex.X;
			CustomVertex.PositionTextured v4
				= new CustomVertex.PositionTextured(
				p.X, p.Y, z, tu, tv);
			gs.Write<CustomVertex.PositionTextured>(v4);
			
			// Writing v1 and v3 again gives the second triangle (v4, v1, v3), so together with
			// (v1, v2, v3) the rectangle is split along its v1–v3 diagonal, six vertices in all.
			gs.Write<CustomVertex.PositionTextured>(v1);
			gs.Write<CustomVertex.PositionTextured>(v3);
		}
		/// <summary>
		/// col must hold at least four ARGB values, used for top-left, top-right, bottom-right and
		/// bottom-left in that order; a shorter array throws IndexOutOfRangeException.
		/// </summary>
		public static void RectangleTriListPCT(DataStream gs,
			RectangleF pos, RectangleF tex, float z, Int32[] col)
		{
			Vector3 p = new Vector3(pos.X, pos.Y, z);
			float tu = tex.X;
			float tv = tex.Y;
			CustomVertex.PositionColoredTextured v1 = new CustomVertex.PositionColoredTextured(
				p, col[0], tu, tv);
			gs.Write<CustomVertex.PositionColoredTextured>(v1);

			p.X = pos.Right; tu = tex.Right;
			CustomVertex.PositionColoredTextured v2 = new CustomVertex.PositionColoredTextured(
				p, col[1], tu, tv);
			gs.Write<CustomVertex.PositionColoredTextured>(v2);

			p.Y = pos.Bottom; tv = tex.Bottom;
			CustomVertex.PositionColoredTextured v3 = new CustomVertex.PositionColoredTextured(
				p, col[2], tu, tv);
			gs.Write<CustomVertex.PositionColoredTextured>(v3);

			p.X = pos.X; tu = tex.X;
			CustomVertex.PositionColoredTextured v4 = new CustomVertex.PositionColoredTextured(
				p, col[3], tu, tv);
			gs.Write<CustomVertex.PositionColoredTextured>(v4);

			//split rectangle 1-3 diagonal
			gs.Write<CustomVertex.PositionColoredTextured>(v1);
			gs.Write<CustomVertex.PositionColoredTextured>(v3);
		}
		public static void RectangleTriListPCT(DataStream gs,
			RectangleF pos, RectangleF tex, float z, Color col)
		{
			// Repeating one ARGB value for all four corners makes the array overload produce a
			// flat-coloured quad.
			int[] iCol = new int[4] { col.ToArgb(), col.ToArgb(), col.ToArgb(), col.ToArgb() };
			RectangleTriListPCT(gs, pos, tex, z, iCol);
		}

		//PositionColoredTextured triangle fans from rectangles
		public static void RectangleTriFanPCT(DataStream gs,
			RectangleF pos, RectangleF tex, float z, Int32[] col)
		{
			// Only the four corners are written; as a fan they form (TL, TR, BR) and (TL, BR, BL),
			// the same split as the list version. v1 is a struct, so each Write stores its values
			// at that moment, and the field changes below affect only the vertices that follow.
			Vector3 p = new Vector3(pos.X, pos.Y, z);
			float tu = tex.X;
			float tv = tex.Y;
			CustomVertex.PositionColoredTextured v1 = new CustomVertex.PositionColoredTextured(
				p, col[0], tu, tv);
			gs.Write<CustomVertex.PositionColoredTextured>(v1);

			v1.X = pos.Right; v1.Tu = tex.Right; v1.Color = col[1];
			gs.Write<CustomVertex.PositionColoredTextured>(v1);

			v1.Y = pos.Bottom; v1.Tv = tex.Bottom; v1.Color = col[2];
			gs.Write<CustomVertex.PositionColoredTextured>(v1);

			v1.X = pos.X; v1.Tu = tex.X; v1.Color = col[3];
			gs.Write<CustomVertex.PositionColoredTextured>(v1);
		}
		public static void RectangleTriFanPCT(DataStream gs,
			RectangleF pos, RectangleF tex, float z, Color col)
		{
			int[] iCol = new int[4] { col.ToArgb(), col.ToArgb(), col.ToArgb(), col.ToArgb() };
			RectangleTriFanPCT(gs, pos, tex, z, iCol);
		}
		
		/// <summary>
		/// Untextured form of the fan: z is the same for all four corners, and col follows the same
		/// top-left, top-right, bottom-right, bottom-left order.
		/// </summary>
		public static void RectangleTriFanPC(DataStream gs,
			RectangleF pos, float z, Int32[] col)
		{
			Vector3 p = new Vector3(pos.X, pos.Y, z);
			CustomVertex.PositionColored v1 = new CustomVertex.PositionColored(
				p, col[0]);
			gs.Write<CustomVertex.PositionColored>(v1);

			v1.X = pos.Right; v1.Color = col[1];
			gs.Write<CustomVertex.PositionColored>(v1);

			v1.Y = pos.Bottom; v1.Color = col[2];
			gs.Write<CustomVertex.PositionColored>(v1);

			v1.X = pos.X; v1.Color = col[3];
			gs.Write<CustomVertex.PositionColored>(v1);
		}
		public static void RectangleTriFanPC(DataStream gs, 
			RectangleF pos, float z, Color col)
		{
			int[] iCol = new int[4] { col.ToArgb(), col.ToArgb(), col.ToArgb(), col.ToArgb() };
			RectangleTriFanPC(gs, pos, z, iCol);
		}

		/// <summary>
		/// Draw a wire 3d bracket box for drag/drop pieces
		/// </summary>
		/// <returns></returns>
		public static bool CreateBracketBox(float width, float length, uint col,
			out VertexBuffer vb, out IndexBuffer ib)
		{
			//(note mirrored through x)
			ushort[] ip = new ushort[] {
				0,1,2, 0,2,3,
				4,0,1, 4,1,5,
				4,7,3, 4,3,0,
				11,10,9, 11,9,8,
				7,6,10, 7,10,11,
				6,5,9, 6,9,10,
				8,9,5, 8,5,4,
				4,7,11, 4,11,8,
				12,13,14, 12,14,15,
				3,2,13, 3,13,12,
				2,6,14, 2,14,13,
				15,14,6, 15,6,7,
				7,3,12, 7,12,15,
				16,17,18, 16,18,19,
				1,16,19, 1,19,2,
				5,17,16, 5,16,1,
				6,18,17, 6,17,5,
				2,19,18, 2,18,6
			};
			// Each bracket uses 20 vertices, so the vertex buffer holds 160. The index buffer size
			// is in bytes: 108 indices per bracket (the 18 quads of ip, two triangles each), times
			// 8 brackets, times 2 bytes per 16-bit index, giving 2*3*2*3*3*8*2 = 1728.
			const int brackets = 8;
			vb = new VertexBuffer(Device,
				20*brackets*CustomVertex.PositionColored.Size,
				Usage.None,
				CustomVertex.PositionColored.Format,
				Pool.Managed);
			ib = new IndexBuffer(Device,
				2*3*2*3*3*brackets*2,
				Usage.None,
				Pool.Managed,
				true);

			// Offset 0 with size 0 locks the whole buffer; the loop writes both streams in
			// sequence, and both are unlocked before returning.
			DataStream gs = vb.Lock(0, 0, LockFlags.None);
			DataStream gi = ib.Lock(0, 0, LockFlags.None);

			// count is the first vertex of the current bracket; ip uses indices 0..19 within one
			// bracket and is shifted by count, so the highest index is 159, well within ushort.
			ushort count = 0;
			for (int i = 0; i < 8; i++)
			{
				Vector3 origin = Vector3.Zero;
				float x = 0;
				float y = 0;
				float z = 0;

				// Each case places the bracket at one corner of the unit cube and sets x, y and z
				// to +1 or -1 so every arm points into the cube; for example, case 6 sits at
				// (1,1,1) with all signs -1, so its arms run toward the origin.
				switch(i)
				{
					case 0:
						x = y = z =  1.0f;
						origin = new Vector3(0.0f, 0.0f, 0.0f); break;
					case 1:
						x = z = 1.0f; y = -1.0f;
						origin = new Vector3(0.0f, 1.0f, 0.0f); break;
					case 2:
						z = 1.0f; x = y = -1.0f;
						origin = new Vector3(1.0f, 1.0f, 0.0f); break;
					case 3:
						y = z = 1.0f; x = -1.0f;
						origin = new Vector3(1.0f, 0.0f, 0.0f); break;
					case 4:
						x = y = 1.0f; z = -1.0f;
						origin = new Vector3(0.0f, 0.0f, 1.0f); break;
					case 5:
						x = 1.0f; y = z = -1.0f;
						origin = new Vector3(0.0f, 1.0f, 1.0f); break;
					case 6:
						x = y = z = -1.0f;
						origin = new Vector3(1.0f, 1.0f, 1.0f); break;
					case 7:
						y = 1.0f; x = z = -1.0f;
						origin = new Vector3(1.0f, 0.0f, 1.0f); break;
					default: break;
				}

				//
				//width, length, total
				//
				float w = width;
				float l = length;
				// t is the full arm length from the corner: with width 0.1 and length 0.2, each
				// arm ends 0.3 from the corner along its axis.
				float t = w + l;

				CustomVertex.PositionColored v1 = new CustomVertex.PositionColored(
					new Vector3(origin.X, origin.Y, origin.Z), (Int32)col);
				// Vertices 0-3 form a w-by-w square in the corner's XY plane, 4-7 are the same
				// square moved w along z, and 8-11 the same square at t along z, so vertices 0-11
				// make up the z arm.
				gs.Write<CustomVertex.PositionColored>(v1);
				v1.Y += w*y;
				gs.Write<CustomVertex.PositionColored>(v1);
				v1.X += w*x;
				gs.Write<CustomVertex.PositionColored>(v1);
				v1.Y -= w*y;
				gs.Write<CustomVertex.PositionColored>(v1);

				v1.X -= w*x; v1.Z += w*z;
				gs.Write<CustomVertex.PositionColored>(v1);
				v1.Y += w*y;
				gs.Write<CustomVertex.PositionColored>(v1);
				v1.X += w*x;
				gs.Write<CustomVertex.PositionColored>(v1);
				v1.Y -= w*y;
				gs.Write<CustomVertex.PositionColored>(v1);

				v1.X -= w*x; v1.Z += l*z;
				gs.Write<CustomVertex.PositionColored>(v1);
				v1.Y += w*y;
				gs.Write<CustomVertex.PositionColored>(v1);
				v1.X += w*x;
				gs.Write<CustomVertex.PositionColored>(v1);
				v1.Y -= w*y;
				gs.Write<CustomVertex.PositionColored>(v1);

				// Vertices 12-15 are the square end cap of the x arm at distance t, lying in the
				// YZ plane.
				v1.Z = origin.Z; v1.Y = origin.Y; v1.X = origin.X + t*x;
				gs.Write<CustomVertex.PositionColored>(v1);
				v1.Y += w*y;
				gs.Write<CustomVertex.PositionColored>(v1);
				v1.Z += w*z;
				gs.Write<CustomVertex.PositionColored>(v1);
				v1.Y -= w*y;
				gs.Write<CustomVertex.PositionColored>(v1);

				// Vertices 16-19 are the end cap of the y arm at distance t, in the XZ plane; the
				// index list joins them to the corner vertices to close that arm.
				v1.Z = origin.Z; v1.Y = origin.Y + t*y;
				v1.X = origin.X;
				gs.Write<CustomVertex.PositionColored>(v1);
				v1.Z += w*z;
				gs.Write<CustomVertex.PositionColored>(v1);
				v1.X += w*x;
				gs.Write<CustomVertex.PositionColored>(v1);
				v1.Z -= w*z;
				gs.Write<CustomVertex.PositionColored>(v1);

				// A new copy of the index pattern, shifted by count, is appended for each bracket,
				// so gi grows by 108 indices per pass in step with the 20 vertices written to gs.
				ushort[] ip1 = new ushort[ip.Length];
				for (int j = 0; j < ip.Length; j++)
					ip1[j] = (ushort)(ip[j] + count);

				gi.WriteRange<ushort>(ip1);

				count += 20;
			}

			ib.Unlock();
			vb.Unlock();

			// The result is true on every path; there is no false return.
			return true;
		}
	}
}

using System;
using System.Collections.Generic;
using SlimDX;
using SlimDX.Direct3D9;
using Cydato;

namespace Armada2526.D3DGraphics
{
	/// <summary>
	/// Curve for one deployment path: base points are added, MakeSpline samples them into points,
	/// and WriteGeometry emits one textured quad strip per pass plus an optional arrowhead quad.
	/// </summary>
	class SplinePath : IVisualEffect
	{
		#region Static

		/// <summary>
		/// Upper bound on sampled points per base-point span; also sizes the points list and the
		/// MaxSegments budget.
		/// </summary>
		private const int MaxSamplesPerSegment = 10;
		private const float arrowSize = 1.2f;

		[Flags]
		public enum Style
		{
			None = 0,
			TwoColor = 1,	// draw a subtle second line to highlight
			ArrowEnd = 2
		}

		#endregion
		#region Member Vars

		private Cydato.TextureElement outerElement;
		private Cydato.TextureElement outerArrow;
		private Cydato.TextureElement innerElement;
		private Cydato.TextureElement innerArrow;

		private Style _lineStyle = Style.ArrowEnd;
		private Vector2 _startDir;
		private Vector2 _endDir;
		private int _innerColor;

		private bool endDirSet;
		private bool startDirSet;
		private List<SegmentPoint> basePoints;
		private List<SegmentPoint> points;
		private TextureRef texture;

		#endregion
		#region Ctor

		/// <summary>Specifies a spline that makes up part of a deployment path for a ship</summary>
		/// <param name="start">Actual empty spot where a ship is to be built, display coordinates</param>
		/// <param name="width"></param>
		/// <param name="color">ARGB value</param>
		/// <param name="lineStyle"></param>
		public SplinePath(Vector2 start, float width, int color, Style lineStyle)
		{
			_lineStyle = lineStyle;

			basePoints = new List<SegmentPoint>();
			basePoints.Add( new SegmentPoint(start, width, color) );

			outerElement = Armada.imageManager.GetTextureElement("SplineOuter");
			innerArrow = Armada.imageManager.GetTextureElement("SplineInnerArrow");
			innerElement = Armada.imageManager.GetTextureElement("SplineInner");
			outerArrow = Armada.imageManager.GetTextureElement("SplineOuterArrow");
			texture = outerElement.Texture;
		}

		#endregion
		#region Misc

		public void AddPoint(Vector2 pos, float width, int color)
		{
			basePoints.Add( new SegmentPoint(pos, width, color) );
		}

		/// <summary>Use catmull-rom spline to create a curve from the base points and compute directions for
		/// start and end. Then this is ready to render</summary>
		public void MakeSpline()
		{
			// Needs at least two base points; with only the start point the indexing below goes
			// out of range.
			int lastIndex = basePoints.Count - 1;

			// Directions set explicitly by the caller win; otherwise the first and last base-point
			// spans are used.
			if (!endDirSet)
			{
				EndDir = basePoints[lastIndex].pos - basePoints[lastIndex - 1].pos;
			}

			if (!startDirSet)
			{
				StartDir = basePoints[1].pos - basePoints[0].pos;
			}

			// pull the last point into the arrow if there is going to be an arrow
			if ((LineStyle & Style.ArrowEnd) != 0)
			{
				// don't draw the end of the line all the way to the last point, section from end of
				// line to last point will be taken up by arrowhead
				float arrowLength = basePoints[lastIndex].width * arrowSize;
				// Caps the arrow at half the final span, e.g. width 4 gives length 4.8, but a span
				// of 6 limits it to 3.
				if (arrowLength > EndDir.Length() / 2)
				{
					// don't let arrow consume the entire line segment behind it
					arrowLength = EndDir.Length() / 2;
				}

				float length = EndDir.Length() - arrowLength;
				Vector2 newEnd = EndDir;
				newEnd.Normalize();
				newEnd *= length;
				// Moves the stored last point, so calling MakeSpline again shortens the path a
				// second time.
				basePoints[lastIndex].pos = basePoints[lastIndex - 1].pos + newEnd;
			}

			// Catmull-Rom needs a point before the first and after the last; StartDir and EndDir
			// stand in for them.
			points = new List<SegmentPoint>( basePoints.Count * MaxSamplesPerSegment );

			Vector2 a = basePoints[0].pos - StartDir;
			Vector2 b = basePoints[0].pos;

			for (int i = 0; i < basePoints.Count - 1; ++i)
			{
				Vector2 c = basePoints[i + 1].pos;
				// On the final span there is no following base point, so one is extrapolated along
				// EndDir.
				Vector2 d = i < (basePoints.Count - 2) ? basePoints[i + 2].pos : c + EndDir;

				// depending on the sharpness of the angles, decide how many intermediate points to draw
				int numSegments = DecideNumberOfSegments(a, b, c, d);

				// if this is the last basePoint, don't go all the way to 1.0f since we'll just draw the same
				// place next time
				int numPointsToDraw = (i == (basePoints.Count - 2) ? numSegments : (numSegments - 1));

				float widthA = basePoints[i].width;
				float widthB = basePoints[i + 1].width;
				int colorA = basePoints[i].color;
				int colorB = basePoints[i + 1].color;

				// blend the widths and colors based on how many segments we're drawing
				for (int j = 0; j <= numPointsToDraw; ++j)
				{
					// Width and colour blend linearly, e.g. with 4 segments j = 1 gives frac 0.25:
					// three quarters of the start width plus a quarter of the end width.
					float frac = ((float)j / (float)numSegments);
					float width = (1 - frac) * widthA + frac * widthB;
					int color = Utils.BlendColors(colorA, colorB, frac);

					Vector2 pos = Vector2.CatmullRom(a, b, c, d, frac);

					points.Add(new SegmentPoint(pos, width, color));
				}

				a = b;
				b = c;
			}
		}

		#endregion
		#region IVisualEffect Interface

		public Style LineStyle
		{
			get { return _lineStyle; }
		}

		public Vector2 StartDir
		{
			get { return _startDir; }
			set
			{
				_startDir = value;
				startDirSet = true;
			}
		}

		public Vector2 EndDir
		{
			get { return _endDir; }
			set
			{
				_endDir = value;
				endDirSet = true;
			}
		}

		/// <summary>ARGB value of the inner line, either the thin line in a two color line, or the inner channel of an arrow</summary>
		public int InnerColor
		{
			get { return _innerColor; }
			set { _innerColor = value; }
		}

		public int NumPasses
		{
			// A TwoColor line draws the whole strip twice, the second time with InnerColor and the
			// inner textures.
			get { return ((LineStyle & Style.TwoColor) == 0) ? 1 : 2; }
		}

		public int MaxSegments
		{
			get
			{
				// calculate max segments since we send an inordinate amount of these guys
				int maxIndices = 1000;
				int maxVertices = 666;

				if (this.HasEndArrow)
				{
					maxIndices -= 2;
					maxVertices -= 1;
				}

				// For example, with two passes and an arrow: (1000 - 2) / 20 = 49 and (666 - 1) /
				// 20 = 33, so 33 is returned.
				maxIndices /= (NumPasses * MaxSamplesPerSegment);
				maxVertices /= (NumPasses * MaxSamplesPerSegment);

				return Math.Min(maxIndices, maxVertices);
			}
		}

		public bool HasEndArrow
		{
			get { return ((this._lineStyle & Style.ArrowEnd) != 0); }
		}

		public bool SharesRenderState(IVisualEffect ve)
		{
			return ve is SplinePath;
		}

		public Type VertexType
		{
			get { return typeof(SlimDX.CustomVertex.PositionColoredTextured); }
		}

		public VertexFormat VertexFormat
		{
			get { return SlimDX.CustomVertex.PositionColoredTextured.Format; }
		}

		public PrimitiveType PrimitiveType
		{
			get { return PrimitiveType.TriangleList; }
		}

		public int NumIndices
		{
			get
			{
				// consists of quads, one per segment
				int n = (points.Count - 1) * 6;

				// plus arrow quad if needed
				if ((LineStyle & Style.ArrowEnd) != 0)
					n += 6;

				return n * NumPasses;
			}
		}

		public int NumVertices
		{
			get
			{
				// two verts per segment point
				int n = points.Count * 2;

				// plus four for the arrow if needed
				if ((LineStyle & Style.ArrowEnd) != 0)
				{
					n += 4;
				}
				
				return n * NumPasses;
			}
		}

		public bool Finished
		{
			get { return false; }
		}

		public void SetRenderStates(Device dev)
		{
			dev.SetRenderState(RenderState.Lighting, false);

			dev.SetTextureStageState(0, TextureStage.ColorOperation, TextureOperation.Modulate);
			dev.SetTextureStageState(0, TextureStage.ColorArgument1, TextureArgument.Texture);
			dev.SetTextureStageState(0, TextureStage.ColorArgument2, TextureArgument.Diffuse);

			dev.SetTextureStageState(0, TextureStage.AlphaOperation, TextureOperation.Modulate);
			dev.SetTextureStageState(0, TextureStage.AlphaArgument1, TextureArgument.Texture);
			dev.SetTextureStageState(0, TextureStage.AlphaArgument2, TextureArgument.Diffuse);

			dev.SetRenderState(RenderState.AlphaBlendEnable, true);
			dev.SetRenderState(RenderState.CullMode, Cull.None);

			dev.VertexFormat = SlimDX.CustomVertex.PositionColoredTextured.Format;
			dev.SetTexture(0, texture.Texture);
		}

		public void WriteGeometry(DataStream indexStream, DataStream vertexStream, ushort startIndex)
		{
			Vector3 axis = new Vector3(0, 0, 1);
			ushort curIndex = startIndex;

			for (int pass = 0; pass < NumPasses; ++pass)
			{
				for (int i = 0; i < points.Count; ++i)
				{
					// Ends use the explicit directions; interior points use the central difference
					// between their neighbours.
					Vector2 direction = (i == 0 ? StartDir : i == points.Count - 1? EndDir : (points[i+1].pos - points[i-1].pos));
					Vector3 t = new Vector3(direction.X, direction.Y, 0);
					// Crossing with +Z gives the in-plane perpendicular along which the line is
					// widened by half its width on each side.
					Vector3 tangent = Vector3.Cross(t, axis);
					tangent.Normalize();

					SegmentPoint sp = points[i];
					SlimDX.CustomVertex.PositionColoredTextured v = default(SlimDX.CustomVertex.PositionColoredTextured);

					v.X = sp.pos.X + tangent.X * sp.width * 0.5f;
					v.Y = sp.pos.Y + tangent.Y * sp.width * 0.5f;
					v.Z = 0;
					v.Color = pass == 0 ? sp.color : InnerColor;
					TextureElement te = (pass == 0) ? outerElement : innerElement;
					v.Tu = te.U;
					v.Tv = te.V;
					vertexStream.Write(v);

					v.X = sp.pos.X - tangent.X * sp.width * 0.5f;
					v.Y = sp.pos.Y - tangent.Y * sp.width * 0.5f;
					v.Tv = te.V + te.VSize;
					vertexStream.Write(v);

					// Vertices come in pairs, so from the second point on each new pair closes a
					// quad with the previous pair.
					if (i != 0)
					{
						ushort index = curIndex;
						indexStream.Write(index);
						++index;
						indexStream.Write(index);
						++index;
						indexStream.Write(index);

						index = (ushort)(curIndex + 1);
						indexStream.Write(index);
						++index;
						indexStream.Write(index);
						++index;
						indexStream.Write(index);

						// curIndex always names the first vertex of the previous pair; it advances
						// by one pair per quad.
						curIndex += 2;
					}
				}

				// write arrowhead if needed
				if ((LineStyle & Style.ArrowEnd) != 0)
				{
					int lastIndex = basePoints.Count - 1;

					// the final point xform'd to display coordinates
					Vector2 arrowStart = EndDir;
					arrowStart.Normalize();
					// Unlike MakeSpline, this length is not capped at half the span.
					float arrowLength = basePoints[lastIndex].width * arrowSize;
					arrowStart *= arrowLength;
					Vector2 vtmp = points[points.Count-1].pos;
					Vector3 tmp = new Vector3(vtmp.X, vtmp.Y, 0);
					Vector3 arrowEnd = new Vector3(vtmp.X + arrowStart.X, vtmp.Y + arrowStart.Y ,0);

					// draw outer vertices
					Vector3 normal = Vector3.Cross(arrowEnd - tmp, axis);
					normal.Normalize();

					// re-write final vertices
					SegmentPoint sp = points[points.Count-1];
					SlimDX.CustomVertex.PositionColoredTextured v = default(SlimDX.CustomVertex.PositionColoredTextured);

					// The arrow writes its own four vertices at the line end instead of reusing
					// the strip's last pair, so it can use the arrow texture.
					v.X = tmp.X + normal.X * sp.width * 0.5f;
					v.Y = tmp.Y + normal.Y * sp.width * 0.5f;
					v.Z = 0;
					v.Color = pass == 0 ? sp.color : InnerColor;
					TextureElement te = (pass == 0) ? outerArrow : innerArrow;
					v.Tu = te.U;
					v.Tv = te.V;
					vertexStream.Write(v);

					v.X = tmp.X - normal.X * sp.width * 0.5f;
					v.Y = tmp.Y - normal.Y * sp.width * 0.5f;
					v.Tv += te.VSize;
					vertexStream.Write(v);

					v.X = arrowEnd.X + normal.X * sp.width * 0.5f;
					v.Y = arrowEnd.Y + normal.Y * sp.width * 0.5f;
					v.Tu = te.U + te.USize;
					v.Tv = te.V;
					vertexStream.Write(v);

					v.X = arrowEnd.X - normal.X * sp.width * 0.5f;
					v.Y = arrowEnd.Y - normal.Y * sp.width * 0.5f;
					v.Tv += te.VSize;
					vertexStream.Write(v);

					// Steps past the strip's final pair so the arrow quad indexes its own four
					// vertices.
					curIndex += 2;

					// write indices for arrow
					ushort index = curIndex;
					indexStream.Write(index);
					++index;
					indexStream.Write(index);
					++index;
					indexStream.Write(index);

					index = (ushort)(curIndex + 1);
					indexStream.Write(index);
					++index;
					indexStream.Write(index);
					++index;
					indexStream.Write(index);

					curIndex += 2;
				}

				// Steps past the last pair, whether that is the strip's or the arrow's, so the
				// next pass begins at fresh vertices.
				curIndex += 2;
			}
		}

		/// <summary>This doesn't animate at all</summary>
		/// <param name="time">Timestamp</param>
		public void Update(float time)
		{
		}

		#endregion
		#region Helper

		/// <summary>This is a crude measurement but should be accurate for calculating how many segments
		/// to draw between v2 and v3. Any better looking criteria I can think of will not yeild enough
		/// improvement in visuals to justify the computation. Might change slightly depending on visual testing</summary>
		/// <param name="v1">Preceding point of v2</param>
		/// <param name="v2"></param>
		/// <param name="v3"></param>
		/// <param name="v4">Following point of v3</param>
		/// <returns>Positive int: number of segments to make the line between v2 and v3</returns>
		private int DecideNumberOfSegments(Vector2 v1, Vector2 v2, Vector2 v3, Vector2 v4)
		{
			// compute angle between the two lines
			Vector2 line1 = v3 - v1;
			Vector2 line2 = v4 - v2;

			double dot = Vector2.Dot(line1, line2);

			double len1 = line1.Length();
			double len2 = line2.Length();

			// Compares the chord through v2 with the chord through v3, and each of them with the
			// incoming span v1 to v2.
			double cosAngle = dot / (len1 * len2);
			double res1 = Math.Acos(cosAngle);

			Vector2 lineBetween = v2 - v1;
			double lineBetweenLength = lineBetween.Length();
			dot = Vector2.Dot(lineBetween, line1);

			cosAngle = dot / (len1 * lineBetweenLength);
			double res2 = Math.Acos(cosAngle);

			dot = Vector2.Dot(lineBetween, line2);
			cosAngle = dot / (len2 * lineBetweenLength);
			double res3 = Math.Acos(cosAngle);

			// take the bigest angle
			double theta = Math.Max(res1, res2);
			theta = Math.Max(theta, res3);

			// calc num segments desired for this angle
			int result = (int)(theta / (Math.PI / 90));

			// have to make sure we're within a reasonable range
			result = Utils.Clamp( result, 1, MaxSamplesPerSegment );

			// fin
			return result;
		}

		#endregion

		#region SegmentPoint

		class SegmentPoint
		{
			public Vector2 pos;
			public float width;
			public int color;

			/// <summary>One of the points of the spline the path will make</summary>
			/// <param name="pos">Display coordinates</param>
			/// <param name="width">width of the spline at the given point</param>
			/// <param name="color">Color of the spline at the given point</param>
			public SegmentPoint(Vector2 pos, float width, int color)
			{
				this.pos = pos;
				this.width = width;
				this.color = color;
			}
		}

		#endregion
	}
}

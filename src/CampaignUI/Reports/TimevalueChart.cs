/*
 * Draws per-player series against time as lines, stacked areas or histogram bars, positioned by
 * areas and values from the descriptor. OnPaint runs SetScales first. It fills the shared bounds,
 * origin offset and pixels-per-unit scales that every paint method and the axes read, so those
 * methods depend on it having run in the same paint. The key shows each player's small symbol,
 * with a colour swatch for lines and stacks, or below each histogram bar. Tooltip areas over the
 * key are rebuilt only by SetToolTipAreas, not during painting.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using Cydato;
using System.Drawing.Drawing2D;
using Armada2526.SharedUI;
using static Armada2526.SharedUI.CommonUI;
using Armada2526.CoreGame;

namespace Armada2526.CampaignUI.Reports
{
	class TimeValueChart : DescriptorPanel, ISubControlToolTip
	{
		/// <summary>
		/// One player's series, where X is the time step and Y the value. Stacked charts use X as
		/// an array index and take the maximum X from the last point. There, X must be a
		/// non-negative whole number and the points must be in increasing X order.
		/// </summary>
		public class DataSet
		{
			public DataSet(PointF[] pts, Color col, Player p)
			{
				Points = pts;
				Color = col;
				Player = p;
			}
			public PointF[] Points {get; private set;}
			public Color Color { get; set; }
			public Player Player { get; private set; }
			public float RankingValue { get; set; }
		}
        public enum ChartType { Line, Stacked, Histogram }
		const int minHistogramBarSpacing = 30;

		ToolTipAreaManager ttManager = new ToolTipAreaManager();
	
		/// <summary>
		/// Recomputed by SetScales on every paint.
		/// </summary>
		float xScale;
		float yScale;
		float xMin;
		float xMax;
		float yMin;
		float yMax;
		PointF origin;
		int histogramBarWidth;

		public TimeValueChart(string descriptorName)
			: base(descriptorName)
		{
			Data = new List<DataSet>();
			Title = StringDB.LOC[747];
			Rectangle chartArea = Descriptor.GetArea("ChartArea");
			// One bar per 30 pixels of chart width; a 300 pixel chart area allows 10 bars.
			MaxHistogramBars = chartArea.Width / minHistogramBarSpacing;
			histogramBarWidth = Descriptor.GetValue("HistogramBarWidth");
		}

		public List<DataSet> Data { get; private set; }
		public string Title { get; set; }
		public int MaxHistogramBars { get; private set; }
        public ChartType Style { get; set; }
		/// <summary>
		/// Non-histogram charts get one area per key entry, at most six, at the same positions
		/// PaintKey uses. Histograms get one area under each drawn bar.
		/// </summary>
		public void SetToolTipAreas()
		{
			ttManager.Clear();
			if (Style != ChartType.Histogram)
			{
				for (int n = 0; n < 6; ++n)
				{
					if (n >= Data.Count)
					{
						break;
					}
					DataSet ds = Data[n];
					Point pt = Descriptor.GetPoint("KeyPos" + (n + 1));
					Bitmap bm = ds.Player.Symbols.SmallSymbol;
					Rectangle area = new Rectangle(pt, bm.Size);
					ttManager.Add(ds.Player.FullName, area);
				}
				return;
			}
			if (Data.Count == 0)
			{
				return;
			}
			int yPos = Descriptor.GetValue("HistogramKeyYPos");
			// A histogram with no data has no key areas, as in PaintKey.
			Size symbolSize = Data[0].Player.Symbols.SmallSymbol.Size;
			List<float> centers = HistogramBarCenters();
			for (int n = 0; n < centers.Count; ++n)
			{
				Rectangle area = new Rectangle((int)centers[n] - symbolSize.Width / 2, yPos, symbolSize.Width, symbolSize.Height);
				ttManager.Add(Data[n].Player.FullName, area);
			}
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);

			PaintTitle(e.Graphics);
			SetScales();
            if (Style == ChartType.Histogram)
            {
                PaintHistogram(e.Graphics);
            }
            else if (Style == ChartType.Line)
			{
                PaintLines(e.Graphics);
			}
            else
            {
                PaintStack(e.Graphics);
            }
            PaintAxes(e.Graphics);
            PaintKey(e.Graphics);
		}

		void PaintLines(Graphics g)
		{
			Rectangle chartArea = Descriptor.GetArea("ChartArea");
			PointF topLeft = new PointF(chartArea.X, chartArea.Y);
			float yLimit = chartArea.Height - 1;
			foreach (DataSet ds in Data)
			{
				// A path needs at least two points, so shorter series are skipped.
				if (ds.Points.Length < 2)
				{
					continue;
				}
				PointF[] path = new PointF[ds.Points.Length];
				for (int n = 0; n < ds.Points.Length; ++n)
				{
					// Points are shifted by origin, scaled, and flipped because screen Y grows
					// downward. With yLimit 100 and yScale 2, a value of 25 lands 50 pixels below
					// the chart top.
					path[n].X = ((ds.Points[n].X + origin.X) * xScale) + topLeft.X; 
					path[n].Y = yLimit - ((ds.Points[n].Y + origin.Y) * yScale) + topLeft.Y;
				}
				GraphicsPath gp = new GraphicsPath();
				gp.AddLines(path);
                g.SmoothingMode = SmoothingMode.HighQuality;
				Pen curve = new Pen(ds.Color, 2);
				g.DrawPath(curve, gp);
			}
		}

		void PaintHistogram(Graphics g)
		{
			if (Data.Count == 0)
			{
				return;
			}
			Rectangle chartArea = Descriptor.GetArea("ChartArea");
			PointF topLeft = new PointF(chartArea.X, chartArea.Y);
			float yLimit = chartArea.Height - 1;
			Pen outlinePen = Descriptor.GetColor("BarOutlineColor").pen;

			List<float> centers = HistogramBarCenters();

			// Only the first MaxHistogramBars series get a bar. Each bar reaches from its last
			// point's value down to the chart bottom.
			for (int n = 0; n < centers.Count; ++n)
			{
				DataSet ds = Data[n];
				PointF pt = ds.Points[ds.Points.Length - 1];
				RectangleF barArea = RectangleF.Empty;
				barArea.X = centers[n] - histogramBarWidth / 2;
				barArea.Width = histogramBarWidth;
				barArea.Y = yLimit - ((pt.Y + origin.Y) * yScale) + topLeft.Y;
				barArea.Height = chartArea.Bottom - barArea.Y;
				Color col = ds.Color;
				Color endColor = Color.FromArgb(Utils.BlendColors(col.ToArgb(), Color.DarkBlue.ToArgb(), 0.2f));
				// The gradient spans the whole chart area rather than the bar, so a bar's shading
				// depends on where it sits in the chart.
				Brush brush = new LinearGradientBrush(Descriptor.GetArea("ChartArea"), endColor, col, LinearGradientMode.Vertical);
				g.FillRectangle(brush, barArea);
				g.DrawRectangle(outlinePen, Rectangle.Truncate(barArea));
			}
		}

		void PaintStack(Graphics g)
		{
			if (Data.Count == 0)
			{
				return;
			}
			Rectangle chartArea = Descriptor.GetArea("ChartArea");
			PointF topLeft = new PointF(chartArea.X, chartArea.Y);
			float yLimit = chartArea.Height - 1;
			int xMax = 0;
			foreach (DataSet ds in Data)
			{
				if ((int)ds.Points[ds.Points.Length - 1].X > xMax)
				{
					xMax = (int)ds.Points[ds.Points.Length - 1].X;
				}
			}
			// topPts holds the current stack top in pixels for each whole X step, starting on the
			// x-axis.
			Point[] topPts = new Point[xMax + 1];
			for (int n = 0; n <= xMax; ++n)
			{
				topPts[n] = new Point((int)((n + origin.X) * xScale + topLeft.X), (int)(yLimit - origin.Y * yScale + topLeft.Y));
			}
			foreach (DataSet ds in Data)
			{
				if (ds.Points.Length < 2)
				{
					continue;
				}
				GraphicsPath gp = new GraphicsPath();
				Point prevPt = Point.Empty;
				for (int n = 0; n < ds.Points.Length; ++n)
				{
					int x = (int)ds.Points[n].X;
					// Heights are at least one pixel, so a zero series still shows as a thin band.
					int height = (int)(ds.Points[n].Y * yScale);
					if (height <= 1)
					{
						height = 1;
					}
					Point pt = new Point(topPts[x].X, topPts[x].Y - height);
					if (n != 0)
					{
						gp.AddLine(prevPt, pt);
					}
					prevPt = pt;
				}
				int minX = (int)ds.Points[0].X;
				int maxX = (int)ds.Points[ds.Points.Length - 1].X;
				// Walking back along the previous tops from the last X to the first closes the
				// shape, so each band fills only between its own top edge and the stack below it.
				for (int n = maxX; n >= minX; n--)
				{
					gp.AddLine(prevPt, topPts[n]);
					prevPt = topPts[n];
				}
				Color col = ds.Color;
				Color endColor = Color.FromArgb(Utils.BlendColors(col.ToArgb(), Color.DarkBlue.ToArgb(), 0.2f));
				Brush b = new LinearGradientBrush(Descriptor.GetArea("ChartArea"), col, endColor, LinearGradientMode.BackwardDiagonal);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.FillPath(b, gp);
				// Raising topPts afterwards makes the next series sit on this one. At one X,
				// values 10 then 5 with yScale 2 give tops 20 and 30 pixels above the axis.
				for (int n = 0; n < ds.Points.Length; ++n)
				{
					int x = (int)ds.Points[n].X;
					int height = (int)(ds.Points[n].Y * yScale);
					if (height <= 1)
					{
						height = 1;
					}
					topPts[x] = new Point(topPts[x].X, topPts[x].Y - height);
				}
			}
		}

		void SetScales()
		{
			if (Data.Count == 0)
			{
				xMin = yMin = xMax = yMax = 0;
				xScale = yScale = 0;
				origin = PointF.Empty;
				return;
			}
			if (Style != ChartType.Stacked)
			{
				xMax = yMax = float.MinValue;
				xMin = yMin = float.MaxValue;
				foreach (DataSet ds in Data)
				{
					foreach (PointF pt in ds.Points)
					{
						if (pt.X < xMin)
						{
							xMin = pt.X;
						}
						if (pt.X > xMax)
						{
							xMax = pt.X;
						}
						if (pt.Y < yMin)
						{
							yMin = pt.Y;
						}
						if (pt.Y > yMax)
						{
							yMax = pt.Y;
						}
					}
				}
			}
			else
			{
				// Stacked charts start both axes at zero and take yMax as the tallest column sum;
				// series with 3 and 4 at the same X give 7.
				xMin = yMin = 0;
				xMax = float.MinValue;
				foreach (DataSet ds in Data)
				{
					if (ds.Points[ds.Points.Length - 1].X > xMax)
					{
						xMax = ds.Points[ds.Points.Length - 1].X;
					}
				}
				float[] heights = new float[((int)xMax) + 1];
				foreach (DataSet ds in Data)
				{
					for (int n = 0; n < ds.Points.Length; ++n)
					{
						int x = (int)ds.Points[n].X;
						heights[x] += ds.Points[n].Y;
					}
				}
				yMax = float.MinValue;
				foreach (var e in heights)
				{
					float h = (float)e;
					if (h > yMax)
					{
						yMax = h;
					}
				}
			}

			origin = PointF.Empty;
			// A negative minimum becomes an offset so that the lowest value maps to the chart
			// edge. Y gets 10% extra, so yMin -20 gives origin.Y 22. With no negatives, the axes
			// start at zero rather than at the data minimum.
			if (xMin < 0)
			{
				origin.X = -xMin;
			}
			if (yMin < 0)
			{
				origin.Y = -(yMin * 1.1f);
			}

			float width = origin.X == 0 ? xMax : xMax + origin.X;
			float height = origin.Y == 0 ? yMax : yMax + origin.Y;
			var r = Descriptor.GetAreaF("ChartArea");
			// Scale is pixels per unit over the range; a 201 pixel wide area with xMax 50 gives
			// xScale 4. A zero range leaves the scale at 0, which PaintAxes uses to skip the tick
			// marks.
			if (width == 0)
			{
				xScale = 0;
			}
			else
			{
                xScale = (r.Width - 1) / width;
			}
			if (height == 0)
			{
				yScale = 0;
			}
			else
			{
                yScale = (r.Height - 1) / height;
			}
		}

		void PaintAxes(Graphics g)
		{
			Pen pen = Descriptor.GetColor("AxisColor").pen;
			Rectangle r = Descriptor.GetArea("ChartArea");

			// Draw x-axis
			float left = r.X;
			float right = r.Right;
			// The x-axis sits at value zero and the y-axis at time zero, both shifted by the
			// origin.
			float yPos = r.Height - 1 - (origin.Y * yScale) + r.Y;
			g.DrawLine(pen, left, yPos, right, yPos);

			// Draw y-axis
			float bottom = r.Bottom;
			float top = r.Top;
			float xPos = (origin.X * xScale) + r.Left;
			g.DrawLine(pen, xPos, bottom, xPos, top);

            if ((xScale == 0) || (yScale == 0))
            {
                return;
            }

			TextStyle ts = Descriptor.GetTextStyle("LabelStyle");
			if (Style != ChartType.Histogram)
			{
				// Aims for about 15 x ticks, and every fifth tick is longer and labelled.
				// Histograms get no x ticks.
				float markingInterval = GetMarkingInterval(xMax, 15);
				int markingIndex = 0;
				while (true)
				{
					float val = markingIndex * markingInterval;
					float x = (val + origin.X) * xScale;
					if (x >= r.Width)
					{
						break;
					}
					x += r.X;
					bottom = markingIndex % 5 == 0 ? yPos + 7 : yPos + 4;
					g.DrawLine(pen, x, yPos, x, bottom);
					if (markingIndex % 5 == 0)
					{
						string s = val.ToString();
						var sz = g.MeasureString(s, ts.font);
						x -= (sz.Width / 2);
						bottom += 4;
						g.DrawString(s, ts.font, ts.brush, x, bottom);
					}
					++markingIndex;
				}
			}
			float range = yMax + origin.Y;
			float markingInterval2 = GetMarkingInterval(range, 10);
			// The starting index truncates toward zero. With origin.Y 22 and interval 5 it gives
			// -4, so the first tick is at -20.
			int markingIndex2 = (int)(-origin.Y / markingInterval2);
			while (true)
			{
				float val = markingIndex2 * markingInterval2;
				float y = r.Height - 1 - (val + origin.Y) * yScale + r.Y;
				if (y <= r.Y)
				{
					break;
				}
				left = markingIndex2 % 5 == 0 ? xPos - 7 : xPos - 4;
				g.DrawLine(pen, xPos, y, left, y);
				if (markingIndex2 % 5 == 0)
				{
					string s = val.ToString();
					var sz = g.MeasureString(s, ts.font);
					y -= sz.Height / 2;
					left -= sz.Width + 2;
					g.DrawString(s, ts.font, ts.brush, left, y);
				}
				++markingIndex2;
			}
		}

		/// <summary>
		/// Steps run 1, 2, 5, 10, 20, 50 and so on. For range 100 and req 15, the 1-level checks of
		/// 15, 30 and 75 all stay under 100, then 150 exceeds it, giving 5. Any range below req
		/// gives 1.
		/// </summary>
		float GetMarkingInterval(float range, int req)
		{
			float result = 1;

			if (req * result > range)
			{
				return 1;
			}
			while (true)
			{
				if (req * result > range)
				{
					return result / 2;
				}
				if (2 * req * result > range)
				{
					return result;
				}
				if (5 * req * result > range)
				{
					return 2 * result;
				}
				result *= 10;
			}

		}

		void PaintKey(Graphics g)
		{
			if (Data.Count == 0)
			{
				return;
			}
			if (Style != ChartType.Histogram)
			{
				// Lists at most six players, each as a symbol followed by a 12 by 4 colour swatch
				// centred beside it.
				for (int n = 0; n < 6; ++n)
				{
					if (n >= Data.Count)
					{
						break;
					}
					DataSet ds = Data[n];
					Point pt = Descriptor.GetPoint("KeyPos" + (n + 1));
					Bitmap bm = ds.Player.Symbols.SmallSymbol;
					g.DrawImageUnscaled(bm, pt);
					pt.X += bm.Width + 4;
					Rectangle col = new Rectangle(pt.X, pt.Y + bm.Height / 2 - 2, 12, 4);
					g.FillRectangle(new SolidBrush(ds.Color), col);
				}
				return;
			}
			int yPos = Descriptor.GetValue("HistogramKeyYPos");
			Size symbolSize = Data[0].Player.Symbols.SmallSymbol.Size;
            List<float> centers = HistogramBarCenters();
            for (int n = 0; n < centers.Count; ++n)
			{
				Point pt = new Point((int)centers[n] - symbolSize.Width / 2, yPos);
				g.DrawImageUnscaled(Data[n].Player.Symbols.SmallSymbol, pt);
			}

		}

		void PaintTitle(Graphics g)
		{
			var r = Descriptor.GetAreaF("TitleArea");
			var ts = Descriptor.GetTextStyle("TitleStyle");
			g.DrawString(Title, ts.font, ts.brush, r, centredFormat);
		}

		/// <summary>
		/// Centres start 15 pixels in from the chart's left edge and are 30 pixels apart. With the
		/// chart at X 40 they are 55, 85 and 115.
		/// </summary>
		List<float> HistogramBarCenters()
		{
			Rectangle chartArea = Descriptor.GetArea("ChartArea");

			int histograms = Math.Min(Data.Count, MaxHistogramBars);
			List<float> result = new List<float>(histograms);
			float pos = chartArea.X + 15;
			for (int n = 0; n < histograms; ++n)
			{
				result.Add(pos);
				pos += minHistogramBarSpacing;
			}
			return result;
		}

		IAutoToolTip ISubControlToolTip.GetSubArea(Point p)
		{
			return ttManager.GetSubArea(p);
		}

		/// <summary>
		/// The chart itself has no tooltip text; per-player text comes from the areas that
		/// GetSubArea returns.
		/// </summary>
		string IAutoToolTip.ToolTipText
		{
			get
			{
				return null;
			}
			set
			{
				;
			}
		}
	}
}

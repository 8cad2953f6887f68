/*
 * Builds panel layouts from XML descriptor files and keeps them in a static registry that other UI
 * code queries by name. LoadDescriptorFile feeds each Descriptor element to the private
 * constructor, which walks its child elements into typed lists of points, areas, shapes, graphics,
 * buttons, styles, colors and values, recursing for nested SubPanel elements. Callers then fetch a
 * descriptor with GetDescriptor and read its entries or create controls from it. Bitmaps stay null
 * until LoadGraphics runs, so that call must come before DrawBackground or UseBackgroundImage. An
 * Extends element merges in a descriptor that has already been registered.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Xml;

using Cydato;
using Cydato.Forms;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace Armada2526.SharedUI
{
	/// <summary>
	/// Apart from PDGraphic bitmaps, which are filled in later by LoadGraphics, a descriptor's data
	/// is set only while it is constructed or merged by CopyFrom.
	/// </summary>
	class PanelDescriptor
	{
		#region Data

		/// <summary>
		/// Filled in file order by LoadDescriptorFile. Duplicate top-level names are not removed
		/// here, so GetDescriptor's Find returns the one registered first.
		/// </summary>
		private static List<PanelDescriptor>	descriptors = new List<PanelDescriptor>();

		#endregion

		#region Private classes

		private class PDPoint
		{
			#region Members

			public PDPoint(int x, int y, string name)
			{
				X = x;
				Y = y;
				Name = name;
			}

			#endregion

			#region Properties

			public int X { get; private set; }
			public int Y { get; private set; }

			public string Name { get; private set; }

			#endregion
		}

		/// <summary>
		/// A Size component of -1 means "take it from the bitmap"; Load resolves it. Bitmap is null
		/// until Load succeeds.
		/// </summary>
		private class PDGraphic
		{
			#region Methods

			public PDGraphic(string fileName, Point pos, Size size)
			{
				FileName = fileName;
				Pos = pos;
				Size = size;
			}

			#endregion

			#region Properties

			public string	FileName { get; private set; }
			public Bitmap	Bitmap { get; private set; }
			public Point	Pos { get; private set; }
			public Size		Size { get; private set; }
			public bool		Unscaled { get; private set; }

			#endregion

			#region Methods - public

			public void Load()
			{
				// Names starting with "@" go to GetImage, the same prefix PDButton uses for
				// texture frames; anything else is passed to LoadFile as a file name.
				if (FileName.StartsWith("@"))
					Bitmap = Armada.imageManager.GetImage(FileName);
				else
					Bitmap = Armada.imageManager.LoadFile(FileName);

				// If the image did not load, Size keeps its -1 parts and Unscaled stays false;
				// DrawBackground skips graphics with a null Bitmap.
				if (Bitmap != null)
				{
					// Both W and H absent gives the bitmap's natural size, drawn with
					// DrawImageUnscaled. W=200 with H absent on a 64x32 bitmap gives 200x32, drawn
					// stretched by DrawImage.
					if (Size.Width == -1 && Size.Height == -1)
					{
						Size = Bitmap.Size;
						Unscaled = true;
					}
					else if (Size.Width == -1)
						Size = new Size(Bitmap.Size.Width, Size.Height);
					else if (Size.Height == -1)
						Size = new Size(Size.Width, Bitmap.Size.Height);
				}
			}

			#endregion
		}

		/// <summary>
		/// A named rectangle used only for lookups through GetArea; it is never drawn.
		/// </summary>
		private class PDNamedArea
		{
			#region Members

			public PDNamedArea(string name, Rectangle r)
			{
				Name = name;
				Rect = r;
			}

			#endregion

			#region Properties

			public string		Name { get; private set; }
			public Rectangle	Rect { get; private set; }

			#endregion
		}

		/// <summary>
		/// A filled area that DrawBackground draws and GetArea can also find by name. CornerRadius
		/// 0 means square corners.
		/// </summary>
		private class PDRectangle : PDNamedArea
		{
			#region Members

			public int CornerRadius;

			public PDRectangle(string name, Rectangle r, string colorName, int cornerRadius) :
					base(name, r)
			{
				// The brush is resolved at parse time, so the color name must already be known to
				// CommonUI when the descriptor file is loaded.
				Brush = CommonUI.GetColorSet(colorName).brush;
				CornerRadius = cornerRadius;
			}

			#endregion

			#region Properties

			public Brush Brush { get; private set; }

			#endregion
		}

		private class PDBox
		{
			#region Members

			public Rectangle Rect;
			public Pen Pen;

			public bool Rounded;
			public int CornerRadius;

			public PDBox(Rectangle r, string colorName, float penWidth, bool rounded, int cr)
			{
				Rect = r;
				Rounded = rounded;
				CornerRadius = cr;

				// A width of exactly 1 reuses the color set's shared pen; any other width builds a
				// new Pen for this entry. PDLine does the same.
				if (penWidth == 1)
					Pen = CommonUI.GetColorSet(colorName).pen;
				else
					Pen = new Pen(CommonUI.GetColorSet(colorName).color, penWidth);
			}

			#endregion
		}

		private class PDLine
		{
			public Point P1, P2;
			public Pen Pen;

			public PDLine(Point p1, Point p2, string colorName, float penWidth)
			{
				P1 = p1;
				P2 = p2;

				if (penWidth == 1)
					Pen = CommonUI.GetColorSet(colorName).pen;
				else
					Pen = new Pen(CommonUI.GetColorSet(colorName).color, penWidth);
			}
		}

		/// <summary>
		/// Maps a logical button name to a texture element. Every Create call builds a new control,
		/// so each caller gets its own instance.
		/// </summary>
		private class PDButton
		{
			public string name;

			private TextureElement te;

			public PDButton(string n, string buttonName)
			{
				name = n;
				te = Armada.imageManager.GetTextureElement(buttonName);
				System.Diagnostics.Trace.Assert(te != null, StringDB.LOC[925] + buttonName);
			}

			public ImageButton Create()
			{
				ImageButton ib = null;

				// One frame uses "@" plus the element name. Other counts use "@Name_Frame0" and
				// upward. For example, 2 frames pass _Frame0 and _Frame1, and any count outside 1
				// to 3 passes four frames.
				switch (te.FrameCount)
				{
					case 1:
						ib = new ImageButton("@" + te.Name, null);
						break;

					case 2:
						ib = new ImageButton("@" + te.Name + "_Frame0", "@" + te.Name + "_Frame1");
						break;

					case 3:
						ib = new ImageButton("@" + te.Name + "_Frame0", "@" + te.Name + "_Frame1", "@" + te.Name + "_Frame2", null);
						break;

					case 4:
					default:
						ib = new ImageButton("@" + te.Name + "_Frame0", "@" + te.Name + "_Frame1", "@" + te.Name + "_Frame2", "@" + te.Name + "_Frame3");
						break;
				}

				// Tag holds the descriptor's logical name, not the texture name, so handlers can
				// tell buttons apart by the XML Name.
				ib.Tag = name;

				return ib;
			}

			public RepeatingImageButton CreateRepeating()
			{
				RepeatingImageButton rib = null;

				switch (te.FrameCount)
				{
					case 1:
						rib = new RepeatingImageButton("@" + te.Name, null);
						break;

					case 2:
						rib = new RepeatingImageButton("@" + te.Name + "_Frame0", "@" + te.Name + "_Frame1");
						break;

					case 3:
						rib = new RepeatingImageButton("@" + te.Name + "_Frame0", "@" + te.Name + "_Frame1", "@" + te.Name + "_Frame2", null);
						break;

					case 4:
					default:
						rib = new RepeatingImageButton("@" + te.Name + "_Frame0", "@" + te.Name + "_Frame1", "@" + te.Name + "_Frame2", "@" + te.Name + "_Frame3");
						break;
				}

				rib.Tag = name;

				return rib;
			}

			/// <summary>
			/// A tick box always gets at least two images. Two frames map one to one, four frames
			/// pass all four, and any other count passes _Frame0 for both states.
			/// </summary>
			internal ImageTickBox CreatTickBox()
			{
				ImageTickBox itb = null;

				switch (te.FrameCount)
				{
					case 2:
						itb = new ImageTickBox("@" + te.Name + "_Frame0", "@" + te.Name + "_Frame1");
						break;

					case 4:
						itb = new ImageTickBox("@" + te.Name + "_Frame0", "@" + te.Name + "_Frame1", "@" + te.Name + "_Frame2", "@" + te.Name + "_Frame3");
						break;
					default:
						itb = new ImageTickBox("@" + te.Name + "_Frame0", "@" + te.Name + "_Frame0");
						break;
				}

				itb.Tag = name;

				return itb;
			}

			public string ElementName
			{
				get
				{
					return te.Name;
				}
			}
		}

		private class PDTextStyle
		{
			public string name;
			public CommonUI.TextStyle TextStyle;

			public PDTextStyle(string n, string styleName)
			{
				name = n;
				TextStyle = CommonUI.GetTextStyle(styleName);
			}
		}

		private class PDColor
		{
			public PDColor(string name, string colorName)
			{
				Name = name;
				ColorSet = CommonUI.GetColorSet(colorName);
			}

			#region Properties

			public CommonUI.ColorSet	ColorSet { get; private set; }
			public string				Name { get; private set; }

			#endregion
		}

		private class PDValue
		{
			#region Methods

			public PDValue(string name, float f)
			{
				Name = name;
				Value = f;
			}

			#endregion

			#region Properties

			public string	Name { get; private set; }
			public float	Value { get; private set; }

			#endregion
		}

		#endregion

		#region Data

		/// <summary>
		/// Stays null unless a ScrollBar element appears; the last such element wins.
		/// </summary>
		private string					scrollBarName;

		/// <summary>
		/// After parsing, named kinds hold at most one entry per name because each Add is preceded
		/// by RemoveAll. Graphics, boxes, lines and unnamed rectangles simply accumulate and are
		/// drawn in list order.
		/// </summary>
		private List<PDPoint>			points = new List<PDPoint>();
		private List<PDGraphic>			graphics = new List<PDGraphic>();
		private List<PDNamedArea>		namedAreas = new List<PDNamedArea>();
		private List<PDRectangle>		rectangles = new List<PDRectangle>();
		private List<PDBox>				boxes = new List<PDBox>();
		private List<PDLine>			lines = new List<PDLine>();
		private List<PDButton>			buttons = new List<PDButton>();
		private List<PDTextStyle>		styles = new List<PDTextStyle>();
		private List<PDColor>			colors = new List<PDColor>();
		private List<PDValue>			values = new List<PDValue>();

		#endregion

		#region Private - Constructor

		/// <summary>
		/// Expects the reader on a Descriptor or SubPanel start tag. The first Read enters its
		/// children, each branch handles one child, and the Read at the loop's end steps past it.
		/// The loop stops at the first non-start node, which is the closing tag.
		/// </summary>
		private PanelDescriptor(XmlReader xr)
		{
			SubPanels = new List<PanelDescriptor>();

			// Read before moving, because the attributes belong to the element the reader is on
			// now.
			Name = xr.GetAttribute("Name");

			xr.Read();

			while (xr.IsStartElement())
			{
				if (xr.Name == "Size")
				{
					int w = int.Parse(xr.GetAttribute("Width"));
					int h = int.Parse(xr.GetAttribute("Height"));
					Size = new Size(w, h);
				}
				else if (xr.Name == "Background")
				{
					BackgroundColorSet = CommonUI.GetColorSet(xr.GetAttribute("Color"));
					Background = BackgroundColorSet.color;
				}
				else if (xr.Name == "Point")
				{
					string	pointName;
					int		x, y;

					pointName = xr.GetAttribute("Name");
					x = int.Parse(xr.GetAttribute("X"));
					y = int.Parse(xr.GetAttribute("Y"));

					// A later Point with the same name replaces an earlier one, including one
					// inherited through Extends.
					points.RemoveAll(v => v.Name == pointName);

					points.Add(new PDPoint(x, y, pointName));
				}
				else if (xr.Name == "Outline")
				{
					// The defaults are reset on every Outline element, so a second Outline does
					// not keep the first one's corner settings.
					RoundCorners = false;
					CornerRadius = 10;

					if (xr.GetAttribute("RoundCorners") != null)
						RoundCorners = bool.Parse(xr.GetAttribute("RoundCorners"));

					if (xr.GetAttribute("CornerRadius") != null)
						CornerRadius = int.Parse(xr.GetAttribute("CornerRadius"));

					List<Point> l = new List<Point>();

					// Outline is a container. Each Point child is read and stepped over until its
					// closing tag; the Read at the end of the outer loop then consumes that tag.
					xr.Read();
					while (xr.IsStartElement("Point"))
					{
						int x = int.Parse(xr.GetAttribute("X"));
						int y = int.Parse(xr.GetAttribute("Y"));
						l.Add(new Point(x, y));

						xr.Read();
					}

					Outline = l.ToArray();
				}
				else if (xr.Name == "Graphic")
				{
					string	fileName;
					int		x, y, w, h;

					fileName = xr.GetAttribute("Filename");
					x = int.Parse(xr.GetAttribute("X"));
					y = int.Parse(xr.GetAttribute("Y"));
					// A missing W or H becomes the -1 sentinel that PDGraphic.Load replaces with
					// the bitmap's dimension.
					w = xr.GetAttribute("W") == null ? -1 : int.Parse(xr.GetAttribute("W"));
					h = xr.GetAttribute("H") == null ? -1 : int.Parse(xr.GetAttribute("H"));


					PDGraphic g = new PDGraphic(fileName, new Point(x, y), new Size(w, h));
					graphics.Add(g);
				}
				else if (xr.Name == "SubPanel")
				{
					// The recursive constructor consumes the whole SubPanel element, children
					// included, and leaves the reader on its closing tag for the outer loop's
					// Read. A sub-panel defined again under the same name replaces the earlier
					// one.
					PanelDescriptor pd = new PanelDescriptor(xr);

					SubPanels.RemoveAll(x => x.Name == pd.Name);

					SubPanels.Add(pd);
				}
				else if (xr.Name == "NamedArea")
				{
					string	naName;
					int		x, y, w, h;

					naName = xr.GetAttribute("Name");
					x = int.Parse(xr.GetAttribute("X"));
					y = int.Parse(xr.GetAttribute("Y"));
					w = int.Parse(xr.GetAttribute("W"));
					h = int.Parse(xr.GetAttribute("H"));

					PDNamedArea na = new PDNamedArea(naName, new Rectangle(x, y, w, h));

					namedAreas.RemoveAll(v => v.Name == naName);

					namedAreas.Add(na);
				}
				else if (xr.Name == "Rectangle")
				{
					string	rName;
					int		x, y, w, h;
					string	color;
					int		cornerRadius = 0;

					rName = xr.GetAttribute("Name");
					x = int.Parse(xr.GetAttribute("X"));
					y = int.Parse(xr.GetAttribute("Y"));
					w = int.Parse(xr.GetAttribute("W"));
					h = int.Parse(xr.GetAttribute("H"));
					color = xr.GetAttribute("Color");

					if (xr.GetAttribute("CornerRadius") != null)
						cornerRadius = int.Parse(xr.GetAttribute("CornerRadius"));

					PDRectangle r = new PDRectangle(rName, new Rectangle(x, y, w, h), color, cornerRadius);

					// Rectangles with a null or empty name are never deduplicated, so any number
					// of them can be drawn.
					if (rName != null && rName != "")
						rectangles.RemoveAll(v => v.Name == rName);

					rectangles.Add(r);
				}
				else if (xr.Name == "Box")
				{
					int		x, y, w, h;
					string	color;
					float	lineWidth;
					bool	rounded = false;
					int		cornerRadius = 0;

					x = int.Parse(xr.GetAttribute("X"));
					y = int.Parse(xr.GetAttribute("Y"));
					w = int.Parse(xr.GetAttribute("W"));
					h = int.Parse(xr.GetAttribute("H"));
					color = xr.GetAttribute("Color");
					lineWidth = DataManager.ParseFloat(xr.GetAttribute("LineWidth"));

					// The presence of CornerRadius alone makes the box rounded, even when its
					// value is 0.
					if (xr.GetAttribute("CornerRadius") != null)
					{
						rounded = true;
						cornerRadius = int.Parse(xr.GetAttribute("CornerRadius"));
					}

					Rectangle r = new Rectangle(x, y, w, h);

					PDBox pdb = new PDBox(r, color, lineWidth, rounded, cornerRadius);
					boxes.Add(pdb);
				}
				else if (xr.Name == "Line")
				{
					int		x1, y1, x2, y2;
					string	color;
					float	lineWidth;

					x1 = int.Parse(xr.GetAttribute("X1"));
					y1 = int.Parse(xr.GetAttribute("Y1"));
					x2 = int.Parse(xr.GetAttribute("X2"));
					y2 = int.Parse(xr.GetAttribute("Y2"));
					color = xr.GetAttribute("Color");
					lineWidth = DataManager.ParseFloat(xr.GetAttribute("LineWidth"));

					PDLine pdl = new PDLine(new Point(x1, y1), new Point(x2, y2), color, lineWidth);
					lines.Add(pdl);
				}
				else if (xr.Name == "TextStyle")
				{
					string	name;
					string	styleName;

					name = xr.GetAttribute("Name");
					styleName = xr.GetAttribute("Style");

					PDTextStyle styl = new PDTextStyle(name, styleName);

					styles.RemoveAll(x => x.name == name);

					styles.Add(styl);
				}
				else if (xr.Name == "ScrollBar")
				{
					string name;

					// Get the scrollbar type
					name = xr.GetAttribute("Name");

					// Only the name is stored. CreateVScrollBar resolves it through CommonUI each
					// time it is called.
					scrollBarName = name;
				}
				else if (xr.Name == "Button")
				{
					string	name;
					string	buttonName;

					name = xr.GetAttribute("Name");
					buttonName = xr.GetAttribute("Button");

					PDButton pdbu = new PDButton(name, buttonName);

					buttons.RemoveAll(x => x.name == name);

					buttons.Add(pdbu);
				}
				else if (xr.Name == "Value")
				{
					string name;
					float value;

					name = xr.GetAttribute("Name");
					value = DataManager.ParseFloat(xr.GetAttribute("Value"));

					PDValue pdv = new PDValue(name, value);

					values.RemoveAll(x => x.Name == name);

					values.Add(pdv);
				}
				else if (xr.Name == "Color")
				{
					string name;
					string colorName;

					name = xr.GetAttribute("Name");
					colorName = xr.GetAttribute("Color");

					PDColor pdc = new PDColor(name, colorName);

					colors.RemoveAll(x => x.Name == name);

					colors.Add(pdc);
				}
				else if (xr.Name == "Extends")
				{
					// The base is looked up in the static registry, which holds only descriptors
					// already finished, so the base must appear earlier in the same file or in a
					// file loaded before. A backslash path selects a sub-panel. If the top-level
					// name is not found, nothing is merged.
					string baseName = xr.GetAttribute("Base");
					PanelDescriptor parent = GetDescriptor(baseName);

					if (parent != null)
						CopyFrom(parent);
				}
				else
				{
					// Unrecognised elements are reported through Debug.Print and not stored.
					System.Diagnostics.Debug.Print(StringDB.LOC[926] + xr.Name);
				}

				xr.Read();
			}
		}

		#endregion

		#region Properties

		public string				Name { get; private set; }

		public Size					Size { get; private set; }

		public Color				Background { get; private set; }
		public CommonUI.ColorSet	BackgroundColorSet { get; private set; }

		public List<PanelDescriptor> SubPanels { get; private set; }

		public Point[]				Outline { get; private set; }
		public bool					RoundCorners { get; private set; }
		public int					CornerRadius { get; private set; }

		#endregion

		#region Public - Methods

		/// <summary>
		/// If the name is missing, the assertion reports it and the method falls back to (0,0).
		/// </summary>
		public Point GetPoint(String name)
		{
			PDPoint p = points.Find(x => x.Name == name);

			if (p != null)
				return new Point(p.X, p.Y);

			System.Diagnostics.Trace.Assert(false, StringDB.LOC[919] + name);

			return new Point(0, 0);
		}

		public PointF GetPointF(String name)
		{
			Point p = GetPoint(name);

			return new PointF(p.X, p.Y);
		}

		/// <summary>
		/// Named areas are searched before rectangles, so a NamedArea shadows a Rectangle with the
		/// same name. A miss asserts and returns a 1x1 rectangle at the origin.
		/// </summary>
		public Rectangle GetArea(String name)
		{
			PDNamedArea na = namedAreas.Find(x => x.Name == name);

			if (na != null)
				return na.Rect;

			PDRectangle r = rectangles.Find(x => x.Name == name);

			if (r != null)
				return r.Rect;

			System.Diagnostics.Trace.Assert(false, StringDB.LOC[920] + name);

			return new Rectangle(0, 0, 1, 1);
		}

		public CommonUI.TextStyle GetTextStyle(string name)
		{
			PDTextStyle	ts = styles.Find(x => x.name == name);

			if (ts != null)
				return ts.TextStyle;

			System.Diagnostics.Trace.Assert(false, StringDB.LOC[921] + name);

			return CommonUI.defaultTextStyle;
		}

		/// <summary>
		/// Each call creates a fresh control. A miss asserts and returns null. The three methods
		/// that follow behave the same way.
		/// </summary>
		public ImageButton CreateButton(string name)
		{
			PDButton pdb = buttons.Find(x => x.name == name);

			if (pdb != null)
				return pdb.Create();

			System.Diagnostics.Trace.Assert(false, StringDB.LOC[922] + name);

			return null;
		}

		internal RepeatingImageButton CreateRepeatingButton(string name)
		{
			PDButton pdb = buttons.Find(x => x.name == name);

			if (pdb != null)
				return pdb.CreateRepeating();

			System.Diagnostics.Trace.Assert(false, StringDB.LOC[922] + name);

			return null;
		}

		/// <summary>
		/// The expander receives the bare texture element name, without the "@" prefix or frame
		/// suffixes.
		/// </summary>
		public ExpanderButton CreateExpanderButton(string name)
		{
			PDButton pdb = buttons.Find(x => x.name == name);

			if (pdb != null)
				return new ExpanderButton(pdb.ElementName);

			System.Diagnostics.Trace.Assert(false, StringDB.LOC[922] + name);

			return null;
		}

		public ImageTickBox CreateTickBox(string name)
		{
			PDButton pdb = buttons.Find(x => x.name == name);

			if (pdb != null)
				return pdb.CreatTickBox();

			System.Diagnostics.Trace.Assert(false, StringDB.LOC[922] + name);

			return null;
		}

		public CustomVScrollBar CreateVScrollBar()
		{
			return CommonUI.CreateVScrollBar(scrollBarName);
		}

		/// <summary>
		/// The path is split at the first backslash, so "A\B\C" becomes
		/// GetSubPanel("A").GetSubPanel("B\C"). A final segment that is not found returns null.
		/// </summary>
		public PanelDescriptor GetSubPanel(string name)
		{
			if (name.IndexOf("\\") != -1)
			{
				int    n = name.IndexOf("\\");
				string s = name.Substring(0, n);
				string s2 = name.Substring(n + 1);

				return GetSubPanel(s).GetSubPanel(s2);
			}

			return SubPanels.Find(x => x.Name == name);
		}

		public RectangleF GetAreaF(String name)
		{
			Rectangle r = GetArea(name);

			return new RectangleF(r.X, r.Y, r.Width, r.Height);
		}

		/// <summary>
		/// Unlike the other lookups, a missing color does not assert; it quietly returns the
		/// default color set.
		/// </summary>
		public CommonUI.ColorSet GetColor(string name)
		{
			PDColor c = colors.Find(x => x.Name == name);

			if (c != null)
				return c.ColorSet;

			return CommonUI.defaultColorSet;
		}

		/// <summary>
		/// A missing value returns 0 without any assertion.
		/// </summary>
		public float GetValueF(string name)
		{
			PDValue v = values.Find(x => x.Name == name);

			if (v != null)
				return v.Value;

			return 0f;
		}

		public int GetValue(string name)
		{
			// The cast truncates toward zero, so 2.9 gives 2 and -2.9 gives -2.
			return (int)GetValueF(name);
		}

		/// <summary>
		/// Sub-panels are loaded recursively. Inherited graphics are the same objects as in the
		/// base descriptor, so loading either one sets the Bitmap seen by both.
		/// </summary>
		public void LoadGraphics()
		{
			foreach (PDGraphic g in graphics)
				g.Load();

			foreach (PanelDescriptor p in SubPanels)
				p.LoadGraphics();
		}

		/// <summary>
		/// Layers are painted in a fixed order: filled rectangles, then boxes, then lines, then
		/// graphics. Later layers cover earlier ones, and within a layer entries draw in list
		/// order.
		/// </summary>
		public void DrawBackground(Graphics g)
		{
			foreach (PDRectangle r in rectangles)
			{
				if (r.CornerRadius == 0)
					g.FillRectangle(r.Brush, r.Rect);
				else
					UIHelper.FillRoundedRectangle(g, r.Rect, r.CornerRadius, r.Brush);
			}

			foreach (PDBox b in boxes)
			{
				if (b.Rounded)
					UIHelper.DrawRoundedRectangle(g, b.Rect, b.CornerRadius, b.Pen);
				else
					g.DrawRectangle(b.Pen, b.Rect);
			}

			foreach (PDLine l in lines)
				g.DrawLine(l.Pen, l.P1, l.P2);

			foreach (PDGraphic gr in graphics)
			{
				if (gr.Bitmap != null)
				{
					if (gr.Unscaled)
						g.DrawImageUnscaled(gr.Bitmap, gr.Pos);
					else
						g.DrawImage(gr.Bitmap, gr.Pos.X, gr.Pos.Y, gr.Size.Width, gr.Size.Height);
				}
			}
		}

		/// <summary>
		/// Same layering as the other overload, with every shape and image shifted by drawRec's X
		/// and Y so the panel can be painted at an offset.
		/// </summary>
		public void DrawBackground(Graphics g, Rectangle drawRec)
		{
			foreach (PDRectangle r in rectangles)
			{
				Rectangle adj = new Rectangle(r.Rect.X + drawRec.X, r.Rect.Y + drawRec.Y,
												r.Rect.Width, r.Rect.Height);
				if (r.CornerRadius == 0)
					g.FillRectangle(r.Brush, adj);
				else
					UIHelper.FillRoundedRectangle(g, adj, r.CornerRadius, r.Brush);
			}

			foreach (PDBox b in boxes)
			{
				Rectangle adj = new Rectangle(b.Rect.X + drawRec.X, b.Rect.Y + drawRec.Y,
												b.Rect.Width, b.Rect.Height);
				if (b.Rounded)
					UIHelper.DrawRoundedRectangle(g, adj, b.CornerRadius, b.Pen);
				else
					g.DrawRectangle(b.Pen, adj);
			}

			foreach (PDLine l in lines)
			{
				Point p1 = new Point(l.P1.X + drawRec.X, l.P1.Y + drawRec.Y);
				Point p2 = new Point(l.P2.X + drawRec.X, l.P2.Y + drawRec.Y);

				g.DrawLine(l.Pen, p1, p2);
			}

			foreach (PDGraphic gr in graphics)
			{
				if (gr.Bitmap != null)
				{
					Point	adj = new Point(gr.Pos.X + drawRec.X, gr.Pos.Y + drawRec.Y);

					if (gr.Unscaled)
						g.DrawImageUnscaled(gr.Bitmap, adj);
					else
						g.DrawImage(gr.Bitmap, adj.X, adj.Y, gr.Size.Width, gr.Size.Height);
				}
			}
		}
		/// <summary>
		/// Clips the control to the outline. Without an Outline, the control's Region is left
		/// unchanged.
		/// </summary>
		public void SetRegion(Control c)
		{
			if (Outline != null)
			{
				GraphicsPath gp = new GraphicsPath();

				// Rounded mode reads only three outline points: Outline[0] as top-left,
				// Outline[1].X as the inclusive right edge and Outline[2].Y as the inclusive
				// bottom edge. For example, (0,0), (99,0), (99,49) gives a 100x50 rectangle.
				if (RoundCorners)
				{
					Rectangle rectangle = new Rectangle();
					rectangle.Location = Outline[0];
					rectangle.Width = Outline[1].X + 1 - rectangle.X;
					rectangle.Height = Outline[2].Y + 1 - rectangle.Y;

					int left = rectangle.X;
					// In the 100x50 example with radius 10, right = 100 - 11 = 89 and bottom = 50
					// - 11 = 39. These are the origins of the corner arcs' 10x10 bounding boxes.
					int right = rectangle.Right - (CornerRadius + 1);
					int top = rectangle.Y;
					int bottom = rectangle.Bottom - (CornerRadius + 1);

					// The arcs go clockwise from the top-left corner, starting at 180, 270, 360
					// and 90 degrees and sweeping 90 each. CloseAllFigures joins them with
					// straight edges.
					gp.AddArc(left, top, CornerRadius, CornerRadius, 180, 90);
					gp.AddArc(right, top, CornerRadius, CornerRadius, 270, 90);
					gp.AddArc(right, bottom, CornerRadius, CornerRadius, 360, 90);
					gp.AddArc(left, bottom, CornerRadius, CornerRadius, 90, 90);
					gp.CloseAllFigures();
				}
				else
					gp.AddPolygon(Outline);

				c.Region = new Region(gp);
			}
		}

		public void UseBackgroundImage(Control c)
		{
			// Uses the first Graphic listed in the descriptor, after any inherited graphics that
			// Extends placed ahead of it.
			c.BackgroundImage = graphics[0].Bitmap;
		}

		#endregion

		#region Public - Static Methods

		/// <summary>
		/// The file must have a PanelDescriptors root whose Descriptor children are read in order.
		/// Repeated calls append to the registry. ReadToNextSibling moves from a descriptor's
		/// closing tag to the next Descriptor.
		/// </summary>
		public static void LoadDescriptorFile(String fileName)
		{
			XmlReader	xr;

			xr = DataManager.OpenXMLReader(fileName);

			xr.ReadStartElement("PanelDescriptors");

			while (xr.IsStartElement("Descriptor"))
			{
				PanelDescriptor pd = new PanelDescriptor(xr);

				descriptors.Add(pd);

				xr.ReadToNextSibling("Descriptor");
			}

			xr.ReadEndElement();

			DataManager.CloseXMLReader(xr);
		}

		/// <summary>
		/// Accepts the same backslash path as GetSubPanel: the first segment names a registered
		/// descriptor and the rest is resolved through its sub-panels. A plain name that is not
		/// found returns null.
		/// </summary>
		public static PanelDescriptor GetDescriptor(string name)
		{
			if (name.IndexOf("\\") != -1)
			{
				int    n = name.IndexOf("\\");
				string s = name.Substring(0, n);
				string s2 = name.Substring(n + 1);

				PanelDescriptor d = GetDescriptor(s);

				System.Diagnostics.Trace.Assert(d != null, StringDB.LOC[923] + s + StringDB.LOC[924] + name);

				return d.GetSubPanel(s2);
			}

			PanelDescriptor p = descriptors.Find(x => x.Name == name);

			return p;
		}

		#endregion

		/// <summary>
		/// Scalar settings are overwritten and the lists are appended with the parent's own
		/// objects. Own entries still win: an entry defined before Extends is found first by Find,
		/// and one defined after removes the inherited copy through RemoveAll.
		/// </summary>
		protected void CopyFrom(PanelDescriptor p)
		{
			Size = p.Size;
			Background = p.Background;
			BackgroundColorSet = p.BackgroundColorSet;
			SubPanels.AddRange(p.SubPanels);
			Outline = p.Outline;
			RoundCorners = p.RoundCorners;
			CornerRadius = p.CornerRadius;
			points.AddRange(p.points);
			graphics.AddRange(p.graphics);
			namedAreas.AddRange(p.namedAreas);
			rectangles.AddRange(p.rectangles);
			boxes.AddRange(p.boxes);
			lines.AddRange(p.lines);
			buttons.AddRange(p.buttons);
			styles.AddRange(p.styles);
			colors.AddRange(p.colors);
			values.AddRange(p.values);
			scrollBarName = p.scrollBarName;
		}
	}
}

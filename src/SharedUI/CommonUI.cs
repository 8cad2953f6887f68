/*
 * Holds the shared colours, fonts and scroll bar descriptors that UI code draws with. They live as
 * public static fields with built-in values, plus private lists looked up by name. LoadFromXml
 * reads the base ColorsAndFonts definitions and then each mod add file. Each Color or TextStyle
 * entry replaces any earlier list entry of the same name, and also overwrites the public static
 * field with the same name and type, so XML can restyle fields such as PanelTitleBar. GetColorSet,
 * GetTextStyle and CreateVScrollBar search the lists by name and fall back to default objects when
 * nothing matches, including before loading.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Xml;
using System.Reflection;
using SlimDX;
using SlimDX.Direct3D9;
using Font = System.Drawing.Font;

using Microsoft.Win32;

using Cydato.Forms;

namespace Armada2526.SharedUI
{
	/// <summary>
	/// Every member is static. The XML loader reaches only public fields whose type is exactly
	/// ColorSet or TextStyle, so the private backing fields behind the properties further down keep
	/// their built-in values.
	/// </summary>
	class CommonUI
	{
		#region colorsets
		/// <summary>
		/// Bundles an ARGB colour with a pen and solid brush made from it once, so drawing code can
		/// reuse them; Name ties an instance to XML entries and to lookup by name.
		/// </summary>
		public class ColorSet
		{
			public Color color;
			public Pen pen;
			public SolidBrush brush;

			/// <summary>
			/// Chains to the unnamed constructor first, so color, brush and pen exist before Name
			/// is set; instances built without a name keep "NoName".
			/// </summary>
			public ColorSet(string name,int a, int r, int g, int b)
				: this(a,r,g,b)
			{
				Name = name;
			}

			public string Name = "NoName";

			public ColorSet(int a, int r, int g, int b)
			{
				color = Color.FromArgb(a, r, g, b);
				brush = new SolidBrush(color);
				pen = new Pen(color);
			}

			/// <summary>
			/// Wraps s in a colour tag built from the lowercase two-digit hex of R, G and B; alpha
			/// is dropped. For R=255, G=50, B=112 and s "Hi" the result is "&lt;Color
			/// ff3270&gt;Hi&lt;/Color&gt;".
			/// </summary>
			public string ToColorTag(string s)
			{
				string colorString = string.Format("{0:x2}{1:x2}{2:x2}", color.R, color.G, color.B);
				string output = string.Format("<Color {0}>{1}</Color>", colorString, s);
				return output;
			}


		};
		/// <summary>
		/// Returned by GetColorSet for unknown names; being a public static ColorSet field, it
		/// would itself be replaced by an XML Color entry named defaultColorSet.
		/// </summary>
		public static ColorSet defaultColorSet = new ColorSet(255, 255, 255, 255);
		/// <summary>
		/// Filled only by ReadDefinitionsFromFile; names stay unique because each add is preceded
		/// by removing any entry with the same name.
		/// </summary>
		static List<ColorSet> Colors = new List<ColorSet>();


		/// <summary>
		/// Font, colour and matching brush for one kind of text.
		/// </summary>
		public class TextStyle
		{
            public Font font;
            public Color color;
            public Brush brush;
            public string name;

			public TextStyle(string fontName,float fontSize,int r, int g, int b)
				: this(fontName,fontSize,FontStyle.Regular,255,r,g,b)
			{
			}

			public TextStyle(string fontName, float fontSize, FontStyle fs, int a, int r, int g, int b)
				: this("", fontName, fontSize, fs, a, r, g, b)
			{
			}

			/// <summary>
			/// Any exception from creating the Font is rethrown unchanged and reaches the caller,
			/// so no half-built style is produced.
			/// </summary>
			public TextStyle(string s,string fontName, float fontSize, FontStyle fs, int a, int r, int g, int b)
			{
				name = s;
				try
				{
					font = new Font(fontName, fontSize, fs);
				}
				catch
				{
					throw;
				}
                // The brush is made once from the colour here, so assigning color afterwards
                // leaves brush drawing the old colour.
                color = Color.FromArgb(a, r, g, b);
                brush = new SolidBrush(color);
			}
		}

		/// <summary>
		/// Fallback for GetTextStyle when no style of the requested name is loaded.
		/// </summary>
		public static TextStyle defaultTextStyle = new TextStyle("Verdana",10f,0,255,255);
		static List<TextStyle> TextStyles = new List<TextStyle>();

		/// <summary>
		/// Fallback for CreateVScrollBar when no descriptor of the requested name is loaded.
		/// </summary>
		public static ScrollBarDescriptor defaultScrollBarDescriptor = new ScrollBarDescriptor("__Default","SB_Default", 9);
		/// <summary>
		/// Filled only from ScrollBar entries; unlike colours and styles, these never overwrite a
		/// field.
		/// </summary>
		static List<ScrollBarDescriptor> scrollBars = new List<ScrollBarDescriptor>();

		/// <summary>
		/// Order matters: the base file is read first and each add file after it, so a later
		/// definition with the same name replaces an earlier one in both the lists and the matching
		/// fields. Calling this again re-applies every file on top of the current state.
		/// </summary>
		public static void LoadFromXml()
		{
			XmlReader xr = DataManager.OpenModableXMLReader(@"XML\UI\ColorsAndFonts.xml");
            ReadDefinitionsFromFile(xr);
			DataManager.CloseXMLReader(xr);

			// Each reader from the add-file list is closed as soon as its definitions are read.
			IEnumerable<XmlReader> modXrList = DataManager.GetModAddFiles(@"XML\UI\ColorsAndFonts_Add.xml");
			foreach (XmlReader subXr in modXrList)
			{
				ReadDefinitionsFromFile(subXr);
				DataManager.CloseXMLReader(subXr);
			}
		}

		/// <summary>
		/// Expects a Root element whose children carry all their data in attributes. A missing
		/// numeric attribute makes int.Parse throw, and a channel outside 0 to 255 makes
		/// Color.FromArgb throw; entries read before the failure stay in place.
		/// </summary>
		static void ReadDefinitionsFromFile(XmlReader xr)
		{
            Type ct = typeof(CommonUI);
            // GetFields returns only public fields, and every public field of this class is
            // static, which is why SetValue below is given null as its target.
            FieldInfo[] fi = ct.GetFields();

			xr.ReadStartElement("Root");

			// IsStartElement skips whitespace and comments before testing; the loop stops at
			// Root's end tag, which ReadEndElement then consumes.
			while (xr.IsStartElement())
			{
                if (xr.Name == "Color")
                {
                    string name = xr.GetAttribute("Name");
                    int r = int.Parse(xr.GetAttribute("R"));
                    int g = int.Parse(xr.GetAttribute("G"));
                    int b = int.Parse(xr.GetAttribute("B"));
                    int a = int.Parse(xr.GetAttribute("A"));

                    ColorSet cs = new ColorSet(name, a, r, g, b);
                    // Removing before adding keeps one entry per name, so a mod file can redefine
                    // a base colour.
                    Colors.RemoveAll(x => x.Name == name);
                    Colors.Add(cs);

                    // Matching needs the exact, case-sensitive field name and the exact type, so
                    // an entry named after a TextStyle field or a plain Color field changes no
                    // field here.
                    foreach (FieldInfo f in fi)
                    {
                        if (f.Name == name && f.FieldType == typeof(ColorSet))
                        {
                            f.SetValue(null, cs);
                        }
                    }
                }
                else if (xr.Name == "TextStyle")
                {
                    string name = xr.GetAttribute("Name");
                    int r = int.Parse(xr.GetAttribute("R"));
                    int g = int.Parse(xr.GetAttribute("G"));
                    int b = int.Parse(xr.GetAttribute("B"));
                    string fontStr = xr.GetAttribute("Font");
                    float size = DataManager.ParseFloat(xr.GetAttribute("Size"));
                    // Only one style word is recognised, compared case-insensitively; a missing or
                    // unrecognised Style leaves the font regular, so combinations such as bold
                    // italic cannot be expressed.
                    FontStyle fs = FontStyle.Regular;
                    string style = xr.GetAttribute("Style");
                    if (style != null)
                    {
                        style = style.ToLower();
                        if (style == "bold")
                        {
                            fs = FontStyle.Bold;
                        }
                        else if (style == "italic")
                        {
                            fs = FontStyle.Italic;
                        }
                        else if (style == "underline")
                        {
                            fs = FontStyle.Underline;
                        }
						else if (style == "strikeout")
                        {
                            fs = FontStyle.Strikeout;
                        }
                    }

					// Alpha is fixed at 255 because no A attribute is read for text styles, so
					// every XML-defined style is opaque.
					TextStyle ts = new TextStyle(name, fontStr, size,fs, 255, r, g, b);
					TextStyles.RemoveAll(x => x.name == name);
					TextStyles.Add(ts);

                    // Same field replacement as for colours; anything built earlier from the old
                    // style's font or colour, such as TxRendererPanel, is not rebuilt.
                    foreach (FieldInfo f in fi)
                    {
                        if (f.Name == name && f.FieldType == typeof(TextStyle))
                        {
                            f.SetValue(null, ts);
                        }
                    }
                }
				else if (xr.Name == "ScrollBar")
				{
					string name = xr.GetAttribute("Name");
					string elementName = xr.GetAttribute("ElementName");
					// No field is bound for scroll bars, so a descriptor is reachable only through
					// CreateVScrollBar.
					int thumbOverlap = int.Parse(xr.GetAttribute("ThumbOverlap"));

					ScrollBarDescriptor sbd = new ScrollBarDescriptor(name,elementName,thumbOverlap);
					scrollBars.RemoveAll(x => x.Name == name);
					scrollBars.Add(sbd);
				}
				// Moves past the current start tag so the next IsStartElement finds the following
				// sibling; elements with any other name are skipped the same way.
				xr.Read();
			}
			xr.ReadEndElement();
		}

		/// <summary>
		/// Returns the first entry whose Name matches exactly, otherwise the shared defaultColorSet
		/// object, so callers get a usable set even for unknown names.
		/// </summary>
		public static ColorSet GetColorSet(string name)
		{
			ColorSet cs = Colors.Find(x => x.Name == name);
			if (cs != null)
			{
				return cs;
			}
			else
			{
				return defaultColorSet;
			}
		}

		/// <summary>
		/// Same lookup rule as GetColorSet, matched against TextStyle.name.
		/// </summary>
		public static TextStyle GetTextStyle(string name)
		{
			TextStyle ts = TextStyles.Find(x => x.name == name);
			if (ts != null)
			{
				return ts;
			}
			else
			{
				return defaultTextStyle;
			}
		}

		/// <summary>
		/// An unknown name fails a Trace.Assert, which reports through the trace listeners. The
		/// default descriptor is then used, so a scroll bar is still returned.
		/// </summary>
		public static CustomVScrollBar CreateVScrollBar(string name)
		{
			ScrollBarDescriptor sbd = scrollBars.Find(x => x.Name == name);
			if (sbd == null)
			{
				System.Diagnostics.Trace.Assert(false, "Unable to find scroll bar descriptor " + name);
				sbd = defaultScrollBarDescriptor;
			}
			return new ArmadaVScrollBar(sbd);
		}

		#endregion


		#region old stuff
		/// <summary>
		/// These fonts, colours and image path are fixed values behind properties. Their backing
		/// fields are private, so the XML loader cannot change them, and only code that may use the
		/// protected setters can.
		/// </summary>
		static private Font fEMenuTextFont = new Font("Verdana", 24);
		static public Font FEMenuTextFont { get { return fEMenuTextFont; } }

		static private Font _panelLabelFont = new Font("Verdana", 10);
		static public Font PanelLabelFont { get { return _panelLabelFont; } }

		static private Font _endTurnButtonlFont = new Font("Verdana", 12);
		static public Font EndTurnButtonFont { get { return _endTurnButtonlFont; } }

		static private Font _panelBigButtonFont = new Font("Arial Black", 12);
		static public Font PanelBigButtonFont { get { return _panelBigButtonFont; } }


		static private Color fEBackground = Color.FromArgb(255, 0, 0, 48);
		static public Color FEBackground { get { return fEBackground; } }

		static private Color fEMenuTextColor = Color.DarkCyan;
		static public Color FEMenuTextColor { get { return fEMenuTextColor; } }

		static private Color fEMenuTextHighColor = Color.Cyan;
		static public Color FEMenuTextHighColor { get { return fEMenuTextHighColor; } }

		static private Color _panelLabelForeColor = Color.Black;
		static public Color PanelLabelForeColor { get { return _panelLabelForeColor; } }

		static private Color _panelLabelBackColor = Color.DarkCyan;
		static public Color PanelLabelBackColor { get { return _panelLabelBackColor; } }

		static private Color _endTurnButtonForeColor = Color.LightGray;
		static public Color EndTurnButtonForeColor { get { return _endTurnButtonForeColor; } }

		static private Color _endTurnButtonBackColor = Color.Black;
		static public Color EndTurnButtonBackColor { get { return _endTurnButtonBackColor; } }

		static private Color _endTurnButtonHighlightColor = Color.Yellow;
		static public Color EndTurnButtonHighlightColor { get { return _endTurnButtonHighlightColor; } }

		static private Color _panelForeColor = Color.FromArgb(0,0,0);
		static public Color PanelForeColor { get { return _panelForeColor; } protected set { _panelForeColor = value; } }

		static private Color _panelControlOutlineColor = Color.FromArgb(200, 200, 200);
		static public Color PanelControlOutlineColor { get { return _panelControlOutlineColor; } protected set { _panelControlOutlineColor = value; } }

		static private string _bigPanelBackgroundImage = "Art\\UI\\Bkgnd_450x650.png";
		static public string BigPanelBackgroundImage { get { return _bigPanelBackgroundImage; } protected set { _bigPanelBackgroundImage = value; } }
		#endregion


		/// <summary>
		/// Public TextStyle and ColorSet fields from here on hold built-in values that LoadFromXml
		/// replaces when the XML has an entry of the same name.
		/// </summary>
		static public TextStyle FETitleTxt = new TextStyle("Verdana",24f, 255,255,255);
		static public TextStyle FESubTitleTxt = new TextStyle("Verdana",16f, 220,220,220);
		static public TextStyle FrontEndCopyrightText = new TextStyle("Verdana", 8f, 200, 200, 220);
		static public TextStyle FrontEndVersionText = new TextStyle("Verdana", 14f, 220, 220, 60);

		static public ColorSet PanelTitleBar = new ColorSet(160,255,50,112);	//deep red for the top
		static public ColorSet PanelTitleBarBottomLine = new ColorSet(128, 0, 0, 0); // black line across bottom of title bar
		static public ColorSet PanelSubHeadBar = new ColorSet(50,0,0,50);	//darky gray
		static public ColorSet PanelSubHeadBrightBar = new ColorSet(80,0,200,220);	//brighter colour for bar title background
		static public ColorSet PanelSubHeadBarBottomLine = new ColorSet(128, 0, 0, 0); // black line across bottom of sub head bar
		static public ColorSet PanelSubHeadBarTopLine = new ColorSet(70, 255, 255, 255); // white line across top of sub head bar
		static public ColorSet PanelFooterBarTopLine = new ColorSet(70, 255, 255, 255); // white line across top of footer bar
		static public TextStyle PanelStandoutButtonTxt = new TextStyle("Microsoft Sans Serif", 7.8f, 50, 255, 120);		//little highlight text
		static public TextStyle PanelTxt = new TextStyle("Microsoft Sans Serif", 10f, 30,30,60);
		static public TextStyle PanelBrightTxt = new TextStyle("Microsoft Sans Serif", 10f, FontStyle.Regular, 255, 255,255,255);
		static public TextStyle PanelTitleTxt = new TextStyle("Arial Black", 13f, 255, 255,255);
		static public TextStyle PanelSubHeadTxt = new TextStyle("Verdana", 10f, FontStyle.Bold, 255, 204,204,221);
		static public TextStyle PanelSubHeadBrightTxt = new TextStyle("Verdana", 10f, FontStyle.Bold, 255, 238, 238, 255);
		static public ColorSet PanelHighlight = new ColorSet(80,140,200,220);		//highlighted text
		static public ColorSet PanelSubHeadEnemyBar = new ColorSet(120, 255, 0, 0);	//red tones
		static public ColorSet PanelSubHeadNeutralBar = new ColorSet(90, 200, 200, 0);	//yellow tones
		static public ColorSet PanelSubHeadAllyBar = new ColorSet(90, 100, 200, 100);	//green tones
		static public ColorSet PanelInfoBox = new ColorSet(80,255,50,112);	//same color red as for title bar
		static public TextStyle PanelInfoTxt = new TextStyle("Microsoft Sans Serif", 10f, 215, 215, 240);	//inside info box text
		static public TextStyle PanelInfoBrightTxt = new TextStyle("Microsoft Sans Serif", 10f, 240, 240, 250);	//bright inside info box text

		static public ColorSet IconBoxBackground = new ColorSet(255, 128, 128, 128);	//icon background
		static public ColorSet IconBoxTitleBackground = new ColorSet(80, 255, 50, 112);	//icon title background
		static public ColorSet IconBoxBorder = new ColorSet(255, 210, 210, 210);	//icon border
		static public TextStyle IconBoxTxt = new TextStyle("Microsoft Sans Serif", 10f, 215, 215, 240);	//icon  text
		static public TextStyle IconBoxBrightTxt = new TextStyle("Microsoft Sans Serif", 10f, 240, 240, 250);	//bright icon text

		static public ColorSet PQBackgrond = new ColorSet(50, 0, 0, 50);
		static public ColorSet PQSeparatorLeft = new ColorSet(128, 0, 0, 0);
		static public ColorSet PQSeparatorRight = new ColorSet(70, 255, 255, 255);
		static public TextStyle PQLabelTxt = new TextStyle("Microsoft Sans Serif", 8f, FontStyle.Regular, 255, 220, 220, 240);
		static public ColorSet PQWorkDone = new ColorSet(90, 0, 255, 0);

		static public ColorSet PISelected = new ColorSet(255,230,230,255);		//pale off white with a hint of blue
		static public ColorSet PIHighlight = new ColorSet(80,140,200,220);		//light blueish
		static public ColorSet PIDamage = new ColorSet(60,255,80,80);			//faint red

        static public TextStyle DefenceNumber = new TextStyle("Arial Black", 10f, FontStyle.Regular, 255, 0, 0, 0);

        /// <summary>
        /// Single most useful util for left panel colour-tagged text
        /// </summary>
		static public TaggedTextRenderer TxRendererPanel = new TaggedTextRenderer(PanelTxt.font, PanelTxt.color);

		/// <summary>
		/// All static field initializers run in textual order before this body, so PanelBrightTxt,
		/// and even the fields declared below, are already built. The renderer keeps the fonts and
		/// colours given at type initialization; later XML replacement of PanelTxt or
		/// PanelBrightTxt does not reach it.
		/// </summary>
		static CommonUI()
		{
			TxRendererPanel.BoldColor = PanelBrightTxt.color;
			TxRendererPanel.BoldFont = PanelBrightTxt.font;
		}

        /// <summary>
        /// Star System info styles
        /// </summary>
		static public TextStyle StarNameLarge = new TextStyle("Verdana", 12f, 200, 200, 200);
		static public TextStyle StarNameMedium = new TextStyle("Verdana", 10f, 200, 200, 200);
		static public TextStyle StarNameSmall = new TextStyle("Arial", 8f, 200, 200, 200);
		static public TextStyle SquareCoords = new TextStyle("Arial", 7.5f, 200, 200, 200);
		static public ColorSet OwnStar = new ColorSet(255,100,200,255);
		static public ColorSet NeutralStar = new ColorSet(255,235,235,100);
		static public ColorSet EnemyStar = new ColorSet(255,255,100,100);
		static public ColorSet AllyStar = new ColorSet(255,100,235,100);
		static public ColorSet SquareCoordsBackground = new ColorSet(30, 255, 255, 255);
		static public ColorSet MovementLimitLine = new ColorSet(255, 60, 60,0);

        /// <summary>
        /// Colours used in the battlespace rendering, the "graph paper"
        /// </summary>
		static public ColorSet GridLine = new ColorSet(20, 150,150,255);

        /// <summary>
        /// Colours used in the battlespace render, the WormHole swirl animation
        /// </summary>
		static public ColorSet WHConnection1 = new ColorSet(45, 100, 128, 255);
        static public ColorSet WHConnection2 = new ColorSet(15, 255, 255, 255);
		/// <summary>
		/// Being a float rather than a ColorSet, this is never set by the XML loader.
		/// </summary>
		static public float WHConnectionSpeed = 0.2f; // number of loops per second

		/// <summary>
		/// Colours used to render the Foundation Piece circles around a star
		/// </summary>
		static public System.Drawing.Color FPFriendly1 = System.Drawing.Color.FromArgb(192, 0, 0, 0);
		/// <summary>
		/// These Foundation Piece colours are plain Color values, not ColorSet, so the loader's
		/// type check never replaces them.
		/// </summary>
		static public System.Drawing.Color FPFriendly2 = System.Drawing.Color.FromArgb(90, 128, 128, 170);

		static public System.Drawing.Color FPCurrent1 = System.Drawing.Color.FromArgb(64, 120, 255, 120);
		static public System.Drawing.Color FPCurrent2 = System.Drawing.Color.FromArgb(64, 0, 200, 0);

		static public System.Drawing.Color FPEnemy1 = System.Drawing.Color.FromArgb(192, 120, 60, 60);
		static public System.Drawing.Color FPEnemy2 = System.Drawing.Color.FromArgb(112, 255, 0, 0);

		static public System.Drawing.Color FPNeutral1 = System.Drawing.Color.FromArgb(192, 120, 120, 60);
		static public System.Drawing.Color FPNeutral2 = System.Drawing.Color.FromArgb(112, 255, 255, 0);

		static public ColorSet MMVisableArea = new ColorSet(16, 255, 255, 255);
		static public ColorSet MMVisableAreaOutline = new ColorSet(180, 255,0,0);
		/// <summary>
		/// Dip Instance list backgrounds.
		/// </summary>
		static public ColorSet ListViewerBorder = new ColorSet(255, 167, 0, 79);
		static public TextStyle DipInstanceHeader = new TextStyle("Arial Black", 10f, 80, 80, 8);
		static public TextStyle DipInstanceOfferItem = new TextStyle("Arial Black", 9f, 210, 210, 210);
		static public TextStyle TimeLeft = new TextStyle("Arial Black", 9f, 230, 230,230);
		static public TextStyle TimeLeftUrgent = new TextStyle("Arial Black", 9f, 255, 100, 100);

		static public TextStyle GroupViewerName = new TextStyle("Verdana", 8f, 230, 230, 230);
		static public TextStyle GroupViewerText = new TextStyle("Verdana", 8f, 200, 200, 200);
		static public ColorSet GroupViewerHighlighted = new ColorSet(80, 200, 200, 255);
		static public ColorSet GroupViewerSelected = new ColorSet(100, 0, 255, 0);
		static public ColorSet GroupViewerAIControl = new ColorSet(50, 255, 255, 150);

		/// <summary>
		/// Tooltips
		/// </summary>
		public static TextStyle ToolTipTxt = new TextStyle("Microsoft Sans Serif", 8.6f, 220, 220, 255);
		public static TextStyle ToolTipBoldTxt = new TextStyle("Microsoft Sans Serif", 8.6f, FontStyle.Bold, 255, 255, 255, 255);
		public static TextStyle ToolTipItalicTxt = new TextStyle("Microsoft Sans Serif", 8.6f, FontStyle.Italic, 255, 200, 200, 200);

        public static ColorSet ToolTipBorder = new ColorSet(255, 200,50,150);

		/// <summary>
		/// Raw tags in the same "&lt;Color rrggbb&gt;...&lt;/Color&gt;" form that
		/// ColorSet.ToColorTag produces; each Open string needs its Close string after the text.
		/// </summary>
		public static string TagWarnOpen = "<Color b02020>";
		public static string TagWarnClose = "</Color>";
		public static string TagGoodOpen = "<Color 20b920>";
		public static string TagGoodClose = "</Color>";

		public static TextStyle PlusMinusNumberStyle = new TextStyle("Microsoft Sans Serif", 10f, FontStyle.Regular, 255, 255, 255, 255);

		/// <summary>
		/// Builds tagged text: an optional bold title line, then the body, then an &lt;HS&gt; tag
		/// and the instructions in italics with a leading space. The instructions part is added
		/// even when empty. The length, tags included, picks the wrap width: up to 220 characters
		/// wraps at 40, and longer text at a fifth of its length. So 300 characters wraps at 60,
		/// and that branch never goes below 44.
		/// </summary>
		public static string FormatToolTip(string title, string body, string instructions)
		{
            int maxLine = 40;

			string str;
            // A null or empty title drops the title line together with its bold tags.
            if (!string.IsNullOrEmpty(title))
            {
                str = "<B>" + title + "</B>\n" + body + "\n<HS><I> " + instructions + "</I>";
            }
            else
            {
                str = body + "\n<HS><I> " + instructions + "</I>";
            }

            // line length management
            if (str.Length > 220)
            {
                // hefty word wrap to prevent instant overfilling
                str = TaggedTextRenderer.WrapString(str, str.Length / 5);
            }
            else
            {
                // light word wrap
                str = TaggedTextRenderer.WrapString(str, maxLine);
            }

            return str;
		}

	}
}

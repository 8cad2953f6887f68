#region Using directives
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.Serialization;

using Cydato;
#endregion


namespace Armada2526.CoreTypes
{
	/// <summary>
	/// Contains the specific icons for players. A symbol set is assigned to each player.
	/// 
	/// Each index corresponds to a cell in the "Logo Players" image files and the "color-logo.png" file.
	/// So don't modify those files without dealing with this and vice-versa.
	/// </summary>
	[Serializable]
	class PlayerSymbolSet
	{
		#region Constants

		/// <summary>
		/// Sheets are laid out ten cells per row, so 122 sets occupy 13 rows, and the last row
		/// holds two.
		/// </summary>
		public const int NumSymbolSets = 122;
		public const int NumFleetIcons = 5;

		#endregion
		
		#region Members and Fields

		/// <summary>
		/// TextureElement for the very small symbols.
		/// </summary>
		[NonSerialized]
		private Cydato.TextureElement _verySmallSymbolTE;

		/// <summary>
		/// TextureElements for the small size symbols.
		/// </summary>
		[NonSerialized]
		private Cydato.TextureElement _smallSymbolTE;

		/// <summary>
		/// Frame Number of the symbol. Its separated because the TextureElement doesn't store it.
		/// </summary>
		[NonSerialized]
		private int _symbolFrame;

		[NonSerialized]
		private Cydato.TextureElement _fleetSymbol;

		[NonSerialized]
		private Cydato.TextureElement _fleetSymbol_NC;

		/// <summary>
		/// Race is serialized, unlike the texture fields, so InitFromIndex can rebuild the fleet
		/// symbols after load.
		/// </summary>
		private Race race;
		#endregion

		#region Static symbol sets

		public static PlayerSymbolSet genericEnemy;
		public static PlayerSymbolSet genericNeutral;
		public static PlayerSymbolSet genericUnknown;

		#endregion

		#region Static lists
		/// <summary>
		/// Store the large icons.
		/// The index refers to the same as the number of the symbol set it is set with here.
		/// </summary>
		private static Bitmap[] largeSymbols;

		/// <summary>
		/// Store the small symbols.
		/// The index matches the same number as the symbol set
		/// </summary>
		private static Bitmap[] smallSymbols;

		/// <summary>
		/// Store the primary colors for each symbol.
		/// The indecies match the same number as the symbol_set
		/// </summary> 
		private static Color[] primaryColors;

		/// <summary>
		/// Store the secondary colors for each symbol.
		/// The indecies match the same number as the symbol_set
		/// </summary> 
		private static Color[] secondaryColors;

		/// <summary>
		/// A list of whether or not a symbol set is used.
		/// </summary>
		private static bool[] used = new bool[NumSymbolSets];
		#endregion


		/// <summary>
		/// Constructs a symbolset based on an index and a race. Faction colors are assigned based on the index.		
		/// </summary>
        public PlayerSymbolSet(int index, Race r)
		{
			Index = index;
			this.race = r;
			// Each index may belong to only one live set. Call SetUnused or ResetUsedSymbols
			// before reusing one.
			System.Diagnostics.Trace.Assert(used[index] == false, String.Format(StringDB.LOC[1254], index));
			InitFromIndex();
		}		

		/// <summary>
		/// Initialize
		/// </summary>
		private void InitFromIndex()
		{
			// Marked here so that deserialized sets also reserve their index.
			used[Index] = true;

			ImageManager im = Armada.imageManager;

			// The atlas has one texture per row of ten symbols. For example, Index 37 gives row 3,
			// frame 7.
			int row = Index / 10;
			// The index matching the grayscale symbol
			_symbolFrame = Index - (row * 10);

			// The TextureElements from the TextureAtlas
			_verySmallSymbolTE = im.GetTextureElement("DdsSymbol_12p_row" + row);
			_smallSymbolTE = im.GetTextureElement("DdsSymbol_20p_row" + row);

			// The generic sets have no race and fall back to the unknown fleet symbol.
			if (race == null)
			{
				FleetSymbol = im.GetTextureElement("FS Unknown");
				FleetSymbol_NC = im.GetTextureElement("FS Unknown");
			}
			else
			{
				FleetSymbol = im.GetTextureElement(race.FleetSymbol);
				FleetSymbol_NC = im.GetTextureElement(race.FleetSymbol + "_NC");
			}
		}

		/// <summary>
		/// The TextureElements are not serialized, so they are fetched again from the atlas after
		/// loading.
		/// </summary>
		[OnDeserialized]
		internal void OnDeserialized(StreamingContext context)
		{
			// Get the Textures from the symbol of the deserialized PlayerSymbolSet.
			InitFromIndex();
		}

		/// <summary>
		/// Creates the generic symbol sets.
		/// </summary>
		static PlayerSymbolSet()
		{
			// Indices 0 to 2 are reserved by the generic sets as soon as the type is first
			// touched, so GetFirstUnusedIndex starts from 3 unless the used flags are reset.
			genericEnemy = new PlayerSymbolSet(0, null);
			genericNeutral = new PlayerSymbolSet(1, null);
			genericUnknown = new PlayerSymbolSet(2, null);
		}

		#region Properties

		/// <summary>
		/// Index number of this symbol set.
		/// </summary>
		public int Index { get; private set; }

		/// <summary>
		/// Primary Color of the symbol set.
		/// </summary>
		public Color PrimaryColor { get { return primaryColors[Index]; } }
		
		/// <summary>
		/// Secondary Color of the symbol set.
		/// </summary>
		public Color SecondaryColor {
			// This throws if Initialize has not loaded the colour arrays yet.
			get { return secondaryColors[Index]; }
		}

		/// <summary>
		/// Gets the large symbol.
		/// </summary>
		public Bitmap LargeSymbol {	get { return largeSymbols[Index]; } }

		/// <summary>
		/// Gets the medium symbol.
		/// </summary>
		public Bitmap MediumSymbol { get { return null; } }

		/// <summary>
		/// Gets the small symbol.
		/// </summary>
		public Bitmap SmallSymbol { get { return smallSymbols[Index]; } }

		/// <summary>
		/// Gets the very small symbol.
		/// </summary>
		public Bitmap VerySmallSymbol { get { return null; } }

		/// <summary>
		/// Gets the very small symbol as a TextureElement.
		/// </summary>
		public Cydato.TextureElement VerySmallSymbolTE { get { return _verySmallSymbolTE; } }

		/// <summary>
		/// Gets the small symbol as a TextureElement.
		/// </summary>
		public Cydato.TextureElement SmallSymbolTE { get { return _smallSymbolTE; } }

		public int SymbolFrame { get { return _symbolFrame; } }

		/// <summary>
		/// A texture element which contains the fleet symbol for this race
		/// </summary>
		public Cydato.TextureElement FleetSymbol
		{
			get { return _fleetSymbol; }
			private set { _fleetSymbol = value; }
		}

		/// <summary>
		/// A texture element which contains the nebula-colored fleet symbol for this race
		/// </summary>
		public Cydato.TextureElement FleetSymbol_NC
		{
			get { return _fleetSymbol_NC; }
			private set { _fleetSymbol_NC = value; }
		}

		/// <summary>
		/// The size of the VerySmall symbols.
		/// </summary>
		public static Size VerySmallSymbolSize { get { return new Size(12, 12); } }

		/// <summary>
		/// The size of the Small symbols.
		/// </summary>
		public static Size SmallSymbolSize { get { return new Size(20, 20); } }

		public static Size MediumSymbolSize { get { return new Size(25, 25); } }

		public static Size LargeSymbolSize { get { return new Size(55, 55); } }

		#endregion

		
		/// <summary>
		/// Loads the player colors and the large and small symbol images.
		/// </summary>
		public static void Initialize()
		{
			// Must run before any colour or bitmap property is read. Those arrays are null until
			// then.
			LoadPlayerColors();

			largeSymbols = new Bitmap[NumSymbolSets];
			// The path is resolved through GetLastModablePath, so a modded sheet can replace the
			// default one.
			string fileName = Armada.GetLastModablePath("Art\\UI\\Logo Players-55p.png");
			LoadSymbolFile(fileName, new Size(55, 55), largeSymbols);

			smallSymbols = new Bitmap[NumSymbolSets];
			fileName = Armada.GetLastModablePath("Art\\UI\\Logo Players-20p.png");
			LoadSymbolFile(fileName, SmallSymbolSize, smallSymbols);
		}

		/// <summary>
		/// Fully clears the "used" array.
		/// </summary>
		public static void ResetUsedSymbols()
		{
			for (int i = 0; i < used.Length; i++)
				used[i] = false;
		}

		/// <summary>
		/// Set a given index to not used.
		/// </summary>
		/// <param name="n"></param>
		public static void SetUnused(int n)
		{
			used[n] = false;
		}

		/// <summary>
		/// Gets the first index in the 'used' array that is not.
		/// </summary>
		/// <returns></returns>
		public static int GetFirstUnusedIndex()
		{
			for (int i = 0; i < used.Length; i++)			
				if (used[i] == false) return i;
			
			// Returns -1 when all 122 indices are taken.
			return -1;
		}

		/// <summary>
		/// Loads and processes an icon file for non-grayscale icons
		/// </summary>
		private static void LoadSymbolFile(string fileName, Size iconSize, Bitmap[] array)
		{
			float dpX = Armada.imageManager.dpX;
			float dpY = Armada.imageManager.dpY;

			Bitmap file = new Bitmap(fileName);

			// Cell si is at column si % 10 and row si / 10. For example, si 23 with 55-pixel cells
			// reads the source rectangle (165, 110, 55, 55).
			for (int si = 0, y = 0; y < 13 && si < PlayerSymbolSet.NumSymbolSets; y++)
			{
				for (int x = 0; x < 10 && si < PlayerSymbolSet.NumSymbolSets; ++si, x++)
				{
					Bitmap b = new Bitmap(iconSize.Width, iconSize.Height);
					// The bitmap's DPI is matched to the image manager so that drawing it does not
					// rescale the icon.
					b.SetResolution(dpX, dpY);

					Graphics g = Graphics.FromImage(b);

					Rectangle r = new Rectangle(x * iconSize.Width, y * iconSize.Height, iconSize.Width, iconSize.Height);
					Rectangle dest = new Rectangle(0, 0, b.Width, b.Height);

					g.DrawImage(file, dest, r, GraphicsUnit.Pixel);
					g.Dispose();

					array[si] = b;
				}
			}
		}

		/// <summary>
		/// Loads the primary and secondary colors of each symbol set from the color file
		/// </summary>
		private static void LoadPlayerColors()
		{
			primaryColors = new Color[NumSymbolSets];
			secondaryColors = new Color[NumSymbolSets];

			string fileName = Armada.GetLastModablePath("Art\\UI\\color-logo.png");

			Bitmap file = new Bitmap(fileName);

			// Each set takes a 40 by 20 cell: the primary colour is at the left pixel and the
			// secondary colour is 20 pixels to the right. For example, set 23 reads (120, 40) and
			// (140, 40).
			for (int si = 0, y = 0; si < PlayerSymbolSet.NumSymbolSets; y++)
			{
				for (int x = 0; x < 10 && si < PlayerSymbolSet.NumSymbolSets; ++si, x++)
				{
					Point p = new Point(x * 40, y * 20);

					primaryColors[si] = file.GetPixel(p.X, p.Y);
					secondaryColors[si] = file.GetPixel(p.X + 20, p.Y);
				}
			}

			file.Dispose();
		}
	}
}

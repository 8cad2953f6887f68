/*
 * Models one star system on the galaxy map and loads the static tables that describe star and
 * planet types from the definitions XML. ReadSystemDefinitionData reads the sections in a fixed
 * sequence from one shared XmlReader, and the order matters: PlanetType sizes its per-habitat
 * arrays from HabitatType.Types when each instance is built, and StarType resolves planet type
 * names against PlanetType's list. A Star stores plain indices into StarType.items and
 * PlanetType.items, and each type's index is its position in that list, assigned from the count
 * just before it is added. PlanetType habitability can swing between two values over a repeating
 * turn cycle, with each star's index shifting its phase.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Runtime.Serialization;
using Cydato;
using System.Drawing;
using Armada2526.CoreTypes;
using Armada2526.Editor;

namespace Armada2526.CoreGame
{
	/// <summary>
	/// One star system, holding position, name, resource quality, colony, features and indices into
	/// the type registries. Because it is serializable and stores indices, those indices only keep
	/// their meaning while the registries are loaded in the same order.
	/// </summary>
	[Serializable]
    class Star
	{
		private bool _hasNonDefaultName;
		private Colony _colony;
		private int _index;
		private int _starTypeIndex;
		private int _planetTypeIndex;
		private int _xPos;
		private int _yPos;
		private string _name;
		private TriState _asteroidBelt;
		private TriState _ortCloud;
		
		/// <summary>
		/// Number is the count of real members before it and sizes the quality chance list; Random
		/// is the quality a new Star starts with and has no entry in that list.
		/// </summary>
		public enum QualityType
		{
			Poor,
			Normal,
			Rich,
			VeryRich,
			Random,
			Number
		}

		/// <summary>
		/// Per-star setting for asteroidBelt and ortCloud; NO is the default value of a new star's
		/// fields.
		/// </summary>
		public enum TriState
		{
			NO, YES, RANDOM
		}

		/// <summary>
		/// A new star has Random quality, empty feature lists and featuresSet false; type indices
		/// and position stay 0 until assigned.
		/// </summary>
		public Star(int index)
		{
			_index = index;
			Quality = QualityType.Random;
			DiscoveredFeatures = new List<SystemFeature>();
			UndiscoveredFeatures = new List<SystemFeature>();
			featuresSet = false;
		}
		
		/// <summary>
		/// Reads the colour from the star type registry, so _starTypeIndex must be a valid position
		/// in StarType.items or the list indexer throws.
		/// </summary>
		public Color GetMiniMapColor()
		{
			return StarType.items[_starTypeIndex].miniMapColor;
		}

		public int starTypeIndex
		{
			get { return _starTypeIndex; }
			set { _starTypeIndex = value; }
		}

		/// <summary>
		/// The setter stores value.index, which equals the type's position in items because
		/// ReadDefinitions assigns it from the count before adding, so setting then getting returns
		/// the same object.
		/// </summary>
		public StarType starType
		{
			get { return StarType.items[_starTypeIndex]; }
			set { _starTypeIndex = (int)value.index; }
		}
		public int xPos
		{
			get { return _xPos; }
			set { _xPos = value; }
		}
		public int yPos
		{
			get { return _yPos; }
			set { _yPos = value; }
		}
		public string name
		{
			get { return _name; }
			set { _name = value; }
		}

		public Boolean HasNonDefaultName
		{
			get { return _hasNonDefaultName; }
			set { _hasNonDefaultName = value; }
		}

		/// <summary>
		/// A new SPos is built on each read; change the position through xPos and yPos.
		/// </summary>
		public SPos Pos { get { return new SPos(_xPos, _yPos); } }

		public TriState asteroidBelt
		{
			get { return _asteroidBelt; }
			set { _asteroidBelt = value; }
		}
		public TriState ortCloud
		{
			get { return _ortCloud; }
			set { _ortCloud = value; }
		}
		public int planetTypeIndex
		{
			get { return _planetTypeIndex; }
			set { _planetTypeIndex = value; }
		}

		public PlanetType planetType
		{
			get { return PlanetType.items[_planetTypeIndex]; }
			set { _planetTypeIndex = (int)value.index; }
		}
		public QualityType Quality { get; set; }
		public Colony Colony
		{
			get { return _colony; }
			set { _colony = value; }
		}
		/// <summary>
		/// Besides identifying the star, this value offsets the phase of the habitability cycle in
		/// PlanetType.GetHabitability and HabitabilityChangeDir.
		/// </summary>
		public int Index
		{
			get { return _index; }
			set { _index = value; }
		}
        /// <summary>
        /// Features of this system that have been discovered.
        /// </summary>
		public List<SystemFeature> DiscoveredFeatures { get; set; }
        /// <summary>
        /// Determines if features have been created yet
        /// </summary>
        public Boolean featuresSet { get; set; }

        /// <summary>
        /// Features of this system that are currently unknown.
        /// </summary>
		public List<SystemFeature> UndiscoveredFeatures { get; set; }
        public Boolean FlareActive { get; set; }

        #region Setup of star type/planet type

		/// <summary>
		/// Each section reader must leave the reader on the element after its own section, because
		/// the next reader starts with its own start-element check.
		/// </summary>
		public static void ReadSystemDefinitionData()
		{
			XmlReader xr = DataManager.OpenXMLReader(Armada.GetLastModablePath("XML\\StarSystemDefinition.xml"));
			// Moves onto the first node; ReadStartElement then skips to and consumes the root
			// start tag, throwing if the root is not named root.
			xr.Read();
			xr.ReadStartElement("root");
			HabitatType.ReadDefinitions(xr);
			PlanetType.ReadDefinitions(xr);
			StarType.ReadDefinitions(xr);
			StarName.ReadDefinitions(xr);
			GenerationPass.ReadDefinitions(xr);
			SystemFeature.ReadDefinitions(xr);
			// Throws if the last section reader did not leave the reader on the closing root tag.
			xr.ReadEndElement();
			
			DataManager.CloseXMLReader(xr);
		}

		private static Boolean bitmapsCreated = false;
		/// <summary>
		/// Runs once per process, because the flag blocks later calls. Collects texture element
		/// names from every star type, every planet type except the invalid None placeholder, the
		/// space station colony and the moons, then builds bitmaps for both StarMap and StarMap2.
		/// Called before the definitions are read, it would find no star types and only None, yet
		/// still set the flag.
		/// </summary>
		public static void CreateBitmaps()
		{
            if (bitmapsCreated) return;

			// Build the list of texture element names to be loaded in
			List<string> elementNames = new List<string>();
			foreach (StarType starType in StarType.items)
				elementNames.Add(starType.TextureElementName);
			foreach (PlanetType planetType in PlanetType.items)
            {
                if (planetType.isValid)
                    elementNames.Add(planetType.TextureElementName);
            }
			elementNames.Add("SpaceStationColony");
            elementNames.AddRange(SystemFeature.GetMoonNames());

            Armada.imageManager.CreateBitmapsFromTextureElements("StarMap", elementNames, false);
            Armada.imageManager.CreateBitmapsFromTextureElements("StarMap2", elementNames, false);
            bitmapsCreated = true;
		}
		
		/// <summary>
		/// Accepts the spelled-out names, with a space in "Very Rich"; anything else, including
		/// "Random" and null, becomes Normal.
		/// </summary>
		public static QualityType GetQualityFromName(string qs)
		{
			switch (qs)
			{
				case "Poor": return QualityType.Poor;
				case "Normal": return QualityType.Normal;
				case "Rich": return QualityType.Rich;
				case "Very Rich": return QualityType.VeryRich;
				default: return QualityType.Normal;
			}
		}

		/// <summary>
		/// Returns localized display text for each quality; values outside the five named cases,
		/// such as Number, get a fixed English string.
		/// </summary>
		public static string GetLocQualityName(QualityType q)
		{
			// men beware magic numbers!
			switch (q)
			{
				case QualityType.Normal: return StringDB.LOC[616]; // "Normal Planet"
				case QualityType.Poor: return StringDB.LOC[619];  //"Poor_Quality_Planet";
				case QualityType.Rich: return StringDB.LOC[617]; // "Rich_Quality_Planet"
				case QualityType.VeryRich: return StringDB.LOC[618]; //"Very_Rich_Quality_Planet"
				case QualityType.Random: return StringDB.LOC[627]; //"Random_Quality_Planet"
				default: return "Unknown Quality";
			}
		}

		/// <summary>
		/// Random and Number fall back to the normal quality icon.
		/// </summary>
		public static string GetQualityIconName(QualityType q)
		{
			switch (q)
			{
				case QualityType.Normal: return "@QualityNormalIcon";
				case QualityType.Poor: return "@QualityPoorIcon";
				case QualityType.Rich: return "@QualityRichIcon";
				case QualityType.VeryRich: return "@QualityVeryRichIcon";
				default: return "@QualityNormalIcon";
			}
		}

        /// <summary>
        /// Static registry of star types read from XML, each with its minimap colour, battle
        /// background, lighting, and chances for planet types, planet quality, asteroid belts and
        /// ortCloud.
        /// </summary>
        public class StarType
		{
			private uint _index;
			private string _imageName;
			private string _textureElementName;
			private bool _random;
			private Color _mmColour;
			private int _creationChance;
			private int _asteroidBeltChance;
			private int _ortCloudChance;
			private RandomList<uint /* PlanetType Index*/> _planetCreationChanceList;
			private RandomList<uint /* QualityType Index*/> _qualityChanceList;
            private string _description;	
			/// <summary>
			/// Shared by all StarType instances and exposed through items; an entry's position
			/// equals its index.
			/// </summary>
			private static List<StarType> typeArray;


			public StarType(string id, uint i) 
			{
				ID = id; 
				index = i; 
			}

            /// <summary>
            /// Deep-space lighting values are set here rather than read from XML.
            /// </summary>
            static StarType()
            {
                typeArray = new List<StarType>();

                DeepSpaceAmbient = Color.FromArgb(120, 120, 160);
                DeepSpaceDiffuse = Color.FromArgb(100, 100, 128);
                DeepSpaceSpecularAmount = 0.4f;
            }

			public override string ToString() { return ID; }

			// reads all startype data from a stream reader
			public static void ReadDefinitions(XmlReader xr) 
			{
                // Reads each starType element inside starTypes. Some attributes are read by
                // position: the first must be the ID, an optional Random may follow, the next
                // attribute is passed over, and the one after that is parsed as the hex minimap
                // colour. TextureElement, Background and ScanBlocker are read by name.
                xr.ReadStartElement("starTypes");
                while (xr.IsStartElement("starType"))
                {
                    xr.MoveToFirstAttribute();
                    // read enum from xml name as string
                    string name = xr.ReadContentAsString();
                    // count is read before Add, so the new type's index is its position in the
                    // list.
                    StarType newStarType = new StarType(name, count);
                    typeArray.Add(newStarType);
                    xr.MoveToNextAttribute();
                    if (xr.Name == "Random")
                    {
                        newStarType.random = xr.ReadContentAsBoolean();
                        xr.MoveToNextAttribute();
                    }
                    newStarType.TextureElementName = xr.GetAttribute("TextureElement");
                    newStarType.imageName = "@" + newStarType.TextureElementName;
                    xr.MoveToNextAttribute();
                    string value = xr.ReadContentAsString();
                    // The colour is hex RGB with no alpha; OR-ing in 0xff000000 makes it opaque,
                    // so "ff8000" becomes 0xFFFF8000.
                    uint val = uint.Parse(value, System.Globalization.NumberStyles.HexNumber);
                    val = val | 0xff000000;
                    newStarType.miniMapColor = Color.FromArgb((int)val);
                    // Moves back from the attribute cursor to the element, so the depth taken next
                    // is the element's own. The loop below then covers only its descendants and
                    // stops at its end tag.
                    xr.MoveToElement();
                    newStarType.BattleBackground = xr.GetAttribute("Background");
                    if (xr.GetAttribute("ScanBlocker") != null)
                        newStarType.ScanBlocker = Boolean.Parse(xr.GetAttribute("ScanBlocker"));
                    int depth = xr.Depth;
                    xr.Read();
                    while (xr.Depth > depth)
                    {
                        // Whitespace, text and end tags skip straight to the next Read.
                        if (xr.IsStartElement())
                        {
                            if (xr.Name == "Description")
                                newStarType.Description = xr.ReadElementString().Trim();
                            else if (xr.Name == "creationChance")
                                newStarType.creationChance = int.Parse(xr.GetAttribute("Chance"));
                            else if (xr.Name == "planetChance")
                            {
                                // The list is created on first use, sized to the planet types
                                // already loaded; an unknown planetType name aborts loading.
                                if (newStarType.planetCreationChanceList == null)
                                    newStarType.planetCreationChanceList = new RandomList<uint>((int)PlanetType.count);
                                PlanetType pt = PlanetType.Get(xr.GetAttribute("planetType"));
                                if (pt == null)
                                    throw new DataManager.DataLoadingException("Unknown planet type " + xr.GetAttribute("planetType"), xr);
                                // Pairs the planet type's index with its Chance value.
                                newStarType.planetCreationChanceList.AddItem(pt.index, int.Parse(xr.GetAttribute("Chance")));
                            }
                            else if (xr.Name == "PoorPlanetChance")
                                newStarType.PoorPlanetChance = int.Parse(xr.GetAttribute("Chance"));
                            else if (xr.Name == "RichPlanetChance")
                                newStarType.RichPlanetChance = int.Parse(xr.GetAttribute("Chance"));
                            else if (xr.Name == "SuperRichPlanetChance")
                                newStarType.SuperRichPlanetChance = int.Parse(xr.GetAttribute("Chance"));
                            else if (xr.Name == "AsteroidBelt")
                                newStarType.asteroidBeltChance = int.Parse(xr.GetAttribute("Chance"));
                            else if (xr.Name == "OrtCloud")
                                newStarType.ortCloudChance = int.Parse(xr.GetAttribute("Chance"));
                            else if (xr.Name == "Light")
                            {
                                // Light colours follow the same hex RGB rule as the minimap
                                // colour.
                                uint colour = uint.Parse(xr.GetAttribute("Ambient"), System.Globalization.NumberStyles.HexNumber);
                                colour |= 0xff000000;
                                newStarType.AmbientLight = Color.FromArgb((int)colour);
                                colour = uint.Parse(xr.GetAttribute("Diffuse"), System.Globalization.NumberStyles.HexNumber);
                                colour |= 0xff000000;
                                newStarType.DiffuseLight = Color.FromArgb((int)colour);
                                newStarType.SpecularAmount = DataManager.ParseFloat(xr.GetAttribute("SpecularAmount"));
                            }
                            else
                                throw new DataManager.DataLoadingException("Unknown child element " + xr.Name, xr);
                        }
                                
                        // Runs for every child node but only fills Name and the description while
                        // they are null, so after the first call it changes nothing; a later
                        // Description element still replaces the looked-up text.
                        newStarType.LookUpUnsetText();
                        xr.Read();
                    }
                    // Quality chances are built after all children are read, so any of
                    // PoorPlanetChance, RichPlanetChance or SuperRichPlanetChance whose element is
                    // absent adds a 0 entry; Random gets no entry.
                    newStarType.QualityChanceList = new RandomList<UInt32>((int)QualityType.Number, Armada.GameRandom);
                    newStarType.QualityChanceList.AddItem((uint)QualityType.Poor, newStarType.PoorPlanetChance);
                    newStarType.QualityChanceList.AddItem((uint)QualityType.Rich, newStarType.RichPlanetChance);
                    newStarType.QualityChanceList.AddItem((uint)QualityType.VeryRich, newStarType.SuperRichPlanetChance);
                    // Normal takes what remains of 100 and is clamped at 0: Poor 20, Rich 15 and
                    // SuperRich 5 give Normal 60, while Poor 60 and Rich 50 give -10, stored as 0.
                    int normalChance = 100 - newStarType.PoorPlanetChance - newStarType.RichPlanetChance - newStarType.SuperRichPlanetChance;
                    if (normalChance < 0) normalChance = 0;
                    newStarType.QualityChanceList.AddItem((uint)QualityType.Normal, normalChance);
                    // Skips to the next starType sibling. When there is none, the reader stops on
                    // the closing starTypes tag, the loop test fails and ReadEndElement consumes
                    // it.
                    xr.ReadToNextSibling("starType");
                }
                xr.ReadEndElement();
			}
			
			/// <summary>
			/// Linear search by ID; returns the first match or null.
			/// </summary>
			public static StarType GetFromID(string n) 
			{
				foreach (StarType eachType in typeArray)
					if (eachType.ID == n)
						return eachType;
				return null;
			}

            /// <summary>
            /// Fills Name and the description from StringDB, using ID and ID + " Desc" as keys.
            /// When a key is missing, the DebugLocalization setting chooses between an assert with
            /// visible placeholder text and a quiet fallback to the ID and an empty description.
            /// </summary>
            protected void LookUpUnsetText()
            {
                if (Name == null)
                {
                    this.Name = StringDB.GetGlobal(this.ID);
                    if (Name == null)
                        if (Properties.Settings.Default.DebugLocalization)
                        {
                            System.Diagnostics.Trace.Assert(false, "Star Name missing " + this.ID);
                            Name = "### " + this.ID + " Name Missing";
                        }
                        else
                            Name = this.ID;
                }
                if (_description == null)
                {
                    _description = StringDB.GetGlobal(this.ID + " Desc");
                    if (_description == null)
                        if (Properties.Settings.Default.DebugLocalization)
                        {
                            System.Diagnostics.Trace.Assert(false, "Description missing " + this.ID);
                            _description = "### Descirption Missing ###";
                        }
                        else
                            _description = "";
                }
            }

            #region Propertys
			
			
			// 'ID' is the unique identifying name of the star type
			public string ID { get; set; }

			// 'Name' is the in-game name of the star type, possibly loaded from a localization file
			public string Name { get; set; }
			
			/// <summary>
			/// Position of this type in items; Star stores it as an int.
			/// </summary>
			public uint index 
			{
				get { return _index; } 
				set { _index = value; }
			}
			
			// The images for this star type, with texture element name
			public string imageName {
				get { return _imageName; }
				set { _imageName = value;}
			}
			
			public string TextureElementName
			{
				get { return _textureElementName; }
				set { _textureElementName = value; }
			}

			// Some star types are random.
			public bool random 
			{
				get { return _random; }
				set { _random = value; }
			}
			
			// The light colour of the star type for the mini map.
			public System.Drawing.Color miniMapColor
			{
				get { return _mmColour; }
				set { _mmColour = value; }
			}

            public System.Drawing.Color AmbientLight
            { get; private set; }

            public System.Drawing.Color DiffuseLight
            { get; private set; }

            public float SpecularAmount
            { get; private set; }
			
			/// <summary>
			/// Value of the creationChance element's Chance attribute; 0 when that element is
			/// absent.
			/// </summary>
			public int creationChance 
			{
				get { return _creationChance; }
				set { _creationChance =  value;}
			}		

            /// <summary>
            /// Treated as parts of 100 when the quality chance list is built; whatever they leave
            /// goes to Normal.
            /// </summary>
            public int PoorPlanetChance { get; set; }
            public int RichPlanetChance { get; set; }
            public int SuperRichPlanetChance { get; set; }
			
			public int asteroidBeltChance
			{
				get { return _asteroidBeltChance; }
				set { _asteroidBeltChance = value; }
			}
			
			public int ortCloudChance
			{
				get { return _ortCloudChance; }
				set { _ortCloudChance = value; }
			}

			public RandomList<uint> planetCreationChanceList
			{
				get { return _planetCreationChanceList; }
				set { _planetCreationChanceList = value; }
			}

            // Quality chances for planets around this star, so it is possible to have no poor planets with this star type e.g.
            public RandomList<uint> QualityChanceList
            {
                get { return _qualityChanceList; }
                set { _qualityChanceList = value; }
            }

            // description of star type
            public string Description
            {
                get { return _description; }
                protected set { _description = value; }
            }

            public string BattleBackground
            { get; private set; }

            public bool ScanBlocker
            { get; private set; }

            public static System.Drawing.Color DeepSpaceAmbient { get; private set; }
            public static System.Drawing.Color DeepSpaceDiffuse { get; private set; }
            public static float DeepSpaceSpecularAmount { get; private set; }

            /// <summary>
            /// Returns the registry list itself, so changes made through it change the registry.
            /// </summary>
            public static List<StarType> items { get { return typeArray; } }
			public static uint count 
			{ 
			  get { return (uint)typeArray.Count; } 
			}

            public static StarType DefaultBattleStarType
            { get; set; }

			#endregion
		}


		/// <summary>
		/// Static registry of planet types read from XML. Index 0 is always an invalid None
		/// placeholder added by the static constructor. Each type holds per-habitat byte arrays of
		/// habitability, changed habitability and founding level, indexed by HabitatType.Index.
		/// </summary>
		public class PlanetType 
		{			
			/// <summary>
			/// Length in turns of the habitability cycle: 15 turns moving toward HabChangeTo and 15
			/// back.
			/// </summary>
			public const int VariableCycleTurns = 30;
					
			private string _description;
			private string _id;
			private string _imageName;
			private string _textureElementName;
			private bool _random;
			private uint _index;
			static List<PlanetType> typeArray;
			// default planet type
			static PlanetType()
			{
				typeArray = new List<PlanetType>();
				// The None placeholder takes index 0, so the first type read from XML gets index
				// 1; it is marked invalid so CreateBitmaps skips it.
				PlanetType noneType = new PlanetType("None", 0);
				noneType._isValid = false;
				noneType.LookUpUnsetText();
				typeArray.Add(noneType);
			}
			
			// populations
			private int _maximumPopulation = 100;
			/// <summary>
			/// Only the None placeholder is ever made invalid.
			/// </summary>
			private Boolean _isValid = true;
		
			// habitability for each base race of planet (human, klissan, etc)
			byte[] Habitability			= new byte[HabitatType.Types.Count];
			/// <summary>
			/// These arrays are sized from HabitatType.Types.Count when each instance is
			/// constructed, so habitat types must be loaded first. Entries are bytes, so byte.Parse
			/// rejects values outside 0 to 255. HabChangeTo holds the other end of the habitability
			/// swing.
			/// </summary>
			byte[] HabChangeTo			= new byte[HabitatType.Types.Count];
			byte[] FoundingLevel		= new byte[HabitatType.Types.Count];	
			
			private PlanetType(string n, uint i)
			{
				ID = n;
				index = i;
			}

            /// <summary>
            /// Description: Read and hold as members... for Locmanager
            /// </summary>
            public string Description
            {
                get { return _description; }
                protected set { _description = value; }
            }

			// reads all planettype data from a stream reader
			public static void ReadDefinitions(XmlReader xr) 
            {
                // NOTE: Don't need to indicate type parent node in XML as we can read each node and find which one we got by its name as set up here
                xr.ReadStartElement("planetTypes");
                // Attributes of each planetType are read by name, and the type is added to the
                // registry before its children are read.
                while (xr.IsStartElement("planetType"))
                {
                    string newName;
                    newName = xr.GetAttribute("Name");
				    bool random = false;
				     string ranStr = xr.GetAttribute("Random");
				     if (ranStr != null)
				    	random = bool.Parse(ranStr);
				    string image;
				    image = xr.GetAttribute("Image");
                    string textureStr = xr.GetAttribute("TextureElement");
				    string screenName =  xr.GetAttribute("ScreenName");
				    // count is read before Add, so index equals list position.
				    PlanetType newPlanetType = new PlanetType(newName, count);
				    newPlanetType.ScreenName = screenName;
				    newPlanetType.imageName = image;
				    newPlanetType.random = random;
				    newPlanetType.TextureElementName = textureStr;
				    typeArray.Add( newPlanetType );
				    // optional attribute!
				    string upKeepMod = xr.GetAttribute("UpkeepModifier");
				    // UpkeepModifier defaults to 1.0 when the attribute is missing or empty.
				    if (!string.IsNullOrEmpty(upKeepMod))
				    	newPlanetType.UpkeepModifier = DataManager.ParseFloat(upKeepMod);
				    else
				    	newPlanetType.UpkeepModifier = 1.0f;
				    // read textures
				    xr.ReadToFollowing("Texture");
                    // Texture and ColonyGraphics are located with ReadToFollowing, which searches
                    // forward through the document rather than only this element's children, so
                    // each planetType needs its own of both, in that order.
                    newPlanetType.DiffuseTexture = xr.GetAttribute("Diffuse");
                    newPlanetType.AtmosphereTexture = xr.GetAttribute("Atmosphere");
                    xr.ReadToFollowing("ColonyGraphics");

                    newPlanetType.ColonyPic = xr.GetAttribute("Ground");
                    newPlanetType.ColonySky = xr.GetAttribute("Sky");
                    newPlanetType.ColonySky2 = xr.GetAttribute("Sky2");
                    // Sky2 falls back to Sky when absent.
                    if (newPlanetType.ColonySky2 == null)
                        newPlanetType.ColonySky2 = newPlanetType.ColonySky;
                    // read to end of first tag!
                    xr.Read();
                    DataManager.ReadToNextStartElement(xr);
                    // Only an element named Description at this point is taken as the description;
                    // otherwise LookUpUnsetText fills it from StringDB.
                    if (xr.Name == "Description")
                    {
                        newPlanetType.Description = xr.ReadElementContentAsString();
                        DataManager.ReadToNextStartElement(xr);
                    }
                    // Runs after any XML Description is read, so XML text takes priority over
                    // StringDB.
                    newPlanetType.LookUpUnsetText();
				    bool setDefault = false;
				    // Each Habitability element sets one habitat's slot; an unknown Habitat name
				    // gives index -1, and the array write throws IndexOutOfRangeException.
				    while (xr.IsStartElement("Habitability"))
				    {
				    	string k = xr.GetAttribute("Habitat");
				    	int habitatIndex = HabitatType.GetIndex(k);
				    	newPlanetType.Habitability[habitatIndex] = byte.Parse(xr.GetAttribute("Val"));
				    	newPlanetType.FoundingLevel[habitatIndex] = byte.Parse(xr.GetAttribute("FoundingLevel"));
				    	string habChangeTo = xr.GetAttribute("ChangeTo");
				    	// Without ChangeTo the value stays fixed; with Val 40 and ChangeTo 80 the
				    	// type becomes variable.
				    	if (!string.IsNullOrEmpty(habChangeTo))
				    		newPlanetType.HabChangeTo[habitatIndex] = byte.Parse(habChangeTo);				    		
				    	else
				    		newPlanetType.HabChangeTo[habitatIndex] = newPlanetType.Habitability[habitatIndex];
				    	if (newPlanetType.Habitability[habitatIndex] != newPlanetType.HabChangeTo[habitatIndex])
				    		newPlanetType.VariableHabitability = true;
				    	// Default maps to slot 0, which HabitatType requires to be the first
				    	// habitat. Its values are copied to every other slot, overwriting entries
				    	// read earlier, so specific habitats listed after Default keep their own
				    	// values. The assert fires only on a second Default.
				    	if (k == "Default")
				    	{
				    		System.Diagnostics.Trace.Assert(setDefault == false, "Default is not first habitat for" + newPlanetType.ID);
				    		// set if for all races
				    		for (int i = 1; i < HabitatType.Types.Count; i++)
				    		{
				    			newPlanetType.Habitability[i] = newPlanetType.Habitability[0];
				    			newPlanetType.HabChangeTo[i] = newPlanetType.HabChangeTo[0];
				    			newPlanetType.FoundingLevel[i] = newPlanetType.FoundingLevel[0];
				    		}
				    		setDefault = true;
				    	}

				    	xr.Read();
				    }
				    // If no default is set yet and this is not a random type
				    // Make this default
				    if (DefaultBattlePlanetType == null && !newPlanetType.random)
				    	DefaultBattlePlanetType = newPlanetType;
				    // Attempts to find better way to read to next tag failed so skip to next tag after
				    // Habitability tag
                    xr.ReadToNextSibling("planetType");      
                }
                xr.ReadEndElement();
            }
			
			/// <summary>
			/// Linear search by ID, None included; returns the first match or null, which
			/// StarType.ReadDefinitions treats as a loading error.
			/// </summary>
			public static PlanetType Get(string n) 
			{
				foreach (PlanetType eachType in typeArray)
					if (eachType.ID == n)
						return eachType;
				// could not find the type
				return null;
			}

			#region Properties & Methods

			// Used to determine the default planet type to use in battle.
			public static PlanetType DefaultBattlePlanetType
			{ get; set; }

			// 'ScreenName' is the in-game name of the planet type, possibly loaded from a localization file
			public string ScreenName { get; set; }

			public override string ToString() { return ScreenName; }

			// Find founding level for this habitat type and planet combo
			public int GetFoundingLevel(HabitatType ht)
			{
				// Indexed by the habitat's Index, so ht must be a type registered before this
				// planet type was built.
				return FoundingLevel[ht.Index];
			}

			/// <summary>
			/// Without variation this returns Habitability. Otherwise the phase is (star index +
			/// turn) mod 30: over phases 0 to 14 the fraction rises as phase/15, and over 15 to 29
			/// it falls as (30 - phase)/15. The result moves that fraction of the way from
			/// Habitability toward HabChangeTo. With Habitability 40, HabChangeTo 80, star index 3
			/// and turn 9, the phase is 12, the fraction 0.8 and the result 40 + 32 = 72.
			/// </summary>
			public uint GetHabitability(HabitatType ht, Star s, int turn)
			{
				if (!VariableHabitability)
					return Habitability[ht.Index];
				int sOffset;
				if (s != null)
					sOffset = s.Index;
				else
					sOffset = 0;	// This starts player off @ same phase
				int tOffset = (sOffset + turn) % VariableCycleTurns; // cycle over 30 turns
				bool ascending = tOffset < (VariableCycleTurns / 2);
				float tPercent;
				if (ascending)
					tPercent = (float)tOffset / (VariableCycleTurns / 2.0f);
				else
				{
					int temp = (VariableCycleTurns - tOffset);
					tPercent = (float)temp / (VariableCycleTurns / 2.0f);
				}
				// Positive when HabChangeTo is lower than Habitability, so the value falls during
				// the first half of the cycle.
				int hSpan = Habitability[ht.Index] - HabChangeTo[ht.Index];
				uint retVal = (uint)Math.Round(Habitability[ht.Index] - tPercent * hSpan);
                return retVal;
			}

            /// <summary>
            /// Integer division truncates, so 40 and 81 average to 60.
            /// </summary>
            public uint GetAverageHabitability(HabitatType ht)
			{
				return (uint)(Habitability[ht.Index] + HabChangeTo[ht.Index]) / 2;
			}

			/// <summary>
			/// Scores every registered type by average habitability for ht, the None placeholder
			/// and random types included; AIUtils.FindBestMax makes the choice among them.
			/// </summary>
			public static PlanetType GetBestTypeForHabitat(HabitatType ht)
			{
				return AIUtils.FindBestMax(items, delegate(PlanetType x)
					{
						return x.GetAverageHabitability(ht);
					});
			}

			/// <summary>
			/// Passes the lower and upper ends of the swing as format arguments 0 and 1, whichever
			/// of Habitability and HabChangeTo is larger.
			/// </summary>
			internal string GetHabitabilityRangeToolTip(HabitatType ht)
			{
				int low = Math.Min(Habitability[ht.Index], HabChangeTo[ht.Index]);
				int high = Math.Max(Habitability[ht.Index], HabChangeTo[ht.Index]);
				return string.Format(StringDB.LOC[1750], low, high);
			}

			/// <summary>
			/// Combines the current value from GetHabitability, wrapped in bold tags, with a rising
			/// or falling phrase chosen by HabitabilityChangeDir; no phrase is added when it
			/// returns 0.
			/// </summary>
			internal string GetVariableHabitabilityToolTip(HabitatType ht, Star st, int turn)
			{
				string tip = StringDB.LOC[1748] + " <B>" + GetHabitability(ht, st, turn) + "</B>";
				int dir = HabitabilityChangeDir(ht, st, turn);
				if (dir == 1)
					tip = tip + " " + StringDB.LOC[1751];
				else if (dir == -1)
					tip = tip + " " + StringDB.LOC[1752];
				return tip;
			}

			// Returns 1 if habitability is rising, -1 if it is falling and 0 otherwise
			internal int HabitabilityChangeDir(HabitatType ht, Star st, int turn)
			{
				// Repeats the phase arithmetic of GetHabitability, then compares the current value
				// with the end it is heading to. With Habitability 40 and HabChangeTo 80, phase 12
				// gives 72, below 80 while ascending, so 1; phase 20 gives 67, above 40 while
				// descending, so -1. A habitat whose two values are equal gives 0 even on a
				// variable type.
				if (!VariableHabitability)
					return 0;
				int sOffset;
				if (st != null)
					sOffset = st.Index;
				else
					sOffset = 0;
				int tOffset = (sOffset + turn) % VariableCycleTurns;
				bool ascending = tOffset < (VariableCycleTurns / 2);
				float tPercent;
				if (ascending)
					tPercent = (float)tOffset / (VariableCycleTurns / 2.0f);
				else
				{
					int temp = (VariableCycleTurns - tOffset);
					tPercent = (float)temp / (VariableCycleTurns / 2.0f);
				}
				int hSpan = Habitability[ht.Index] - HabChangeTo[ht.Index];
				uint current = (uint)Math.Round(Habitability[ht.Index] - tPercent * hSpan);
				if (hSpan < 0)
				{
					if (ascending && current < HabChangeTo[ht.Index])
						return 1;
					if (!ascending && current > Habitability[ht.Index])
						return -1;
				}
				else
				{
					if (ascending && current > HabChangeTo[ht.Index])
						return -1;
					if (!ascending && current < Habitability[ht.Index])
						return 1;
				}
				return 0;
			}

			/// <summary>
			/// Same fallback rules as StarType.LookUpUnsetText, but fills ScreenName instead of
			/// Name.
			/// </summary>
			protected virtual void LookUpUnsetText()
			{
				if (ScreenName == null)
				{
					ScreenName = StringDB.GetGlobal(this.ID);
					if (ScreenName == null)
						if (Properties.Settings.Default.DebugLocalization)
						{
							System.Diagnostics.Trace.Assert(false, "Planet Name missing " + this.ID);
							ScreenName = "### " + this.ID + " Name Missing";
						}
						else
							ScreenName = this.ID;
				}
				if (_description == null)
				{
					_description = StringDB.GetGlobal(this.ID + " Desc");
					if (_description == null)
						if (Properties.Settings.Default.DebugLocalization)
						{
							System.Diagnostics.Trace.Assert(false, "Description missing " + this.ID);
							_description = "### Descirption Missing ###";
						}
						else
							_description = "";
				}
			}

			#endregion

			/// <summary>
			/// Set during ReadDefinitions when any habitat's Val differs from its ChangeTo; when
			/// false, habitability is constant and HabitabilityChangeDir returns 0.
			/// </summary>
			public bool VariableHabitability {
				get;
				private set;
			}
			
	        public string ColonyPic
	        { get; private set; }

	        public string ColonySky
	        { get; private set; }

            public string ColonySky2 { get; private set; }
	        
			// The image name of this planet
			public string imageName 
			{
				get { return _imageName; }
				set { _imageName = value;}
			}
			
			public string TextureElementName
			{
				get { return _textureElementName; }
				set { _textureElementName = value; }
			}

            public string DiffuseTexture { get; set; }
            public string AtmosphereTexture { get; private set; }
			// Some planet types are random.
			public bool random 
			{ 
			  get { return _random; }
			  set { _random = value; }
			}			
			
			/// <summary>
			/// Includes the None placeholder, so it is one more than the number of types read.
			/// </summary>
			public static uint count 
			{ 
			  get { return (uint)typeArray.Count; }
			}
		
			public uint index 
			{ 
			  get { return _index; }
			  set { _index = value; }
			}
			
			// The upkeep modifier of this planet.
	        public float UpkeepModifier
	        { get; private set; }
				
			// 'ID' is the unique identifying name of the planet type
			public string ID
			{
				get { return _id; }
				set { _id = value; }
			}

			// what the maximum population is for this planet.
			public int MaximumPopulation
			{
				get { return _maximumPopulation; }
				protected set { _maximumPopulation = value; }
			}
						
			// this is populated as planet types are added!
			public static List<PlanetType> items { get { return typeArray; } }
			              
			public bool isValid { get { return _isValid; } }
		}
		#endregion Star/Planet type setup

        /// <summary>
        /// The formatter calls this after the fields are restored, so both feature lists are
        /// non-null before the star is used.
        /// </summary>
        [OnDeserialized()]
        private void OnDeserialized( StreamingContext context )
        {
            // protection against old files and possibly mods that add sys features in later versions 
            if (DiscoveredFeatures == null)
                DiscoveredFeatures = new List<SystemFeature>();
            if (UndiscoveredFeatures == null)
                UndiscoveredFeatures = new List<SystemFeature>();
        }
	}
}

/*
 * Race definitions are parsed from XML into a static list, and other code reads them through Races
 * or FindByName. ReadDefinitionData reads the base file first and then each mod add file. In an
 * add file, a race whose name already exists replaces the earlier entry at the same position. The
 * population symbol and home picture are loaded lazily on first access and then cached.
 * Serialization writes only the race name, through DatabaseProxy, and none of the parsed data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Diagnostics;
using System.Xml;
using Cydato;

namespace Armada2526.CoreTypes
{
	/// <summary>
	/// A race built by the parser holds its texts, symbol names, animation folder, sounds, habitat
	/// and capabilities.
	/// </summary>
	[Serializable]
	class Race : System.Runtime.Serialization.ISerializable
	{
		private string _name;
		private int _index;
		private string _longDescription;
		private string _shortDescription;
		private Bitmap _populationSymbol;
		private Bitmap _picture;
		private string populationSymbolName;

		/// <summary>
		/// Each race gets its own list, which the parser fills from Capability elements.
		/// </summary>
		private CapabilityList _capabilities = new CapabilityList(3);

		/// <summary>
		/// Use this to store the structure of a race (or name, which is usually the same as race)
		/// </summary>
		public Race(string name, int index)
		{
			// Sounds starts with every field null until a Sound element fills them. Habitat
			// defaults to the first habitat type, so at least one habitat type must be loaded
			// before any race is built.
			_name = name;
			_index = index;
			Sounds = new SoundSet();
			Habitat = CoreGame.HabitatType.Types[0];
		}


		public override string ToString()
		{
			return Name;
		}

		public string Name
		{
			get { return _name; }
		}

		public int Index
		{
			get { return _index; }
		}

		public string LongDescription
		{
			get { return _longDescription; }
		}

		public string ShortDescription
		{
			get { return _shortDescription; }
		}

		public Bitmap PopulationSymbol
		{
			get
			{
				// The symbol name comes from the Symbols element. If loading gives null, the field
				// stays null and the load is tried again on the next access.
				if (_populationSymbol == null)
					_populationSymbol = Armada.imageManager.LoadFile(populationSymbolName, "Population Symbol for " + this.Name);

				return _populationSymbol;
			}
		}

		public string VictoryPictureName
		{
			get;
			private set;
		}

		public CapabilityList Capabilities
		{
			get { return _capabilities; }
			protected set { _capabilities = value; }
		}

		public string AnimationFolder
		{
			get;
			private set;
		}
		public string AnimationPrefix
		{
			get;
			private set;
		}

		/// <summary>
		/// Returns the "home" picture of this race
		/// </summary>
		public Bitmap Picture
		{
			get
			{
				if (_picture == null)
				{
					// AnimationFolder may already point to the last mod folder chosen while
					// parsing, so the picture follows any mod override of that folder.
					string picPath = AnimationFolder + "\\base.jpg";
					_picture = Armada.imageManager.LoadFile(picPath);
				}

				return _picture;
			}
		}

		public SoundSet Sounds
		{
			get; private set;
		}

		public class SoundSet
		{
			public string Music, Accept, Talk, Reject, Angry;
		}

		public CoreGame.HabitatType Habitat
		{
			get; set;
		}

		public string FleetSymbol
		{
			get; private set;
		}


		/// <summary>
		/// Available races as a list of RaceDef
		/// </summary>
		public static List<Race> Races
		{
			get { return _races; }
		}

		/// <summary>
		/// Parsing keeps each race's Index equal to its position in this list, because appended
		/// races take the current Count and replaced races reuse the found position.
		/// </summary>
		private static List<Race> _races = new List<Race>(10);

		/// <summary>
		/// Returns the X-pattern to cross out a disabled population symbol
		/// </summary>
		public static Bitmap PopulationCross
		{
			get;
			private set;
		}

		/// <summary>
		/// Returns a generic slot picture that represents a colony with an unknown race
		/// </summary>
		public static Bitmap GenericPopulationSymbol
		{
			get;
			private set;
		}

		/// <summary>
		/// Every race in the base file is appended, because it is read with reload false, and this
		/// method never clears the list. Add files are then applied in the order DataManager
		/// returns them, so the last file that names a race wins.
		/// </summary>
		public static void ReadDefinitionData()
		{
			XmlReader xr = DataManager.OpenModableXMLReader("XML\\Races.xml");
			ReadDefinitionsFromFile(xr, false);
			DataManager.CloseXMLReader(xr);

			foreach (XmlReader xrm in DataManager.GetModAddFiles("XML\\Races_Add.xml"))
			{
				ReadDefinitionsFromFile(xrm, true);
				DataManager.CloseXMLReader(xrm);
			}
		}

		/// <summary>
		/// The reader must be on the Races start element. Each consecutive Race element is read,
		/// and then the closing Races tag is consumed.
		/// </summary>
		private static void ReadDefinitionsFromFile(XmlReader xr, bool reload)
		{
			xr.ReadStartElement("Races");

            while (xr.IsStartElement("Race"))
            {
                string name = xr.GetAttribute("Name");
                Race r = null;

                // A replaced race takes the list position and Index of the earlier definition; a
                // new race is appended with Index equal to the list count.
                if (reload)
                {
                    // Say the list holds Human at 0 and Alien at 1, and an add file defines Alien.
                    // A new Race("Alien", 1) replaces position 1 and inherits nothing from the old
                    // entry, so the add entry must give all its data. An unknown name falls
                    // through and is appended with Index 2.
                    int existing = _races.FindIndex(x => x.Name == name);
                    if (existing != -1)
                    {
                        r = new Race(name, existing);
                        _races[existing] = r;
                    }
                }

                if (r == null)
                {
                    r = new Race(name, _races.Count);
                    _races.Add(r);
                }

                // Child elements lie deeper than the Race element, so the loop handles children
                // until the reader comes back to Race depth at its end tag.
                int startDepth = xr.Depth;
                xr.Read();              // Read in the the first field or the close tag of Race

                while (xr.Depth > startDepth)
                {
                    if (xr.IsStartElement())
                    {
                        if (xr.Name == "ShortDescription")
                            r._shortDescription = xr.ReadElementString().Trim();
                        else
                            if (xr.Name == "LongDescription")
                                r._longDescription = xr.ReadElementString().Trim();
                            else
                                if (xr.Name == "Symbols")
                                {
                                    // Only the names are stored here. The population symbol bitmap
                                    // is loaded later, by the PopulationSymbol getter.
                                    r.populationSymbolName = xr.GetAttribute("Population");
                                    r.VictoryPictureName = xr.GetAttribute("Victory");
                                    r.FleetSymbol = xr.GetAttribute("Fleet");
                                }
                                else
                                    if (xr.Name == "Capability")
                                        r.Capabilities.AddCapability(xr, CapabilityType.SuitableFor.Race);
                                    else
                                        if (xr.Name == "Animation")
                                        {
                                            r.AnimationFolder = xr.GetAttribute("Folder");
                                            r.AnimationPrefix = xr.GetAttribute("Prefix");

                                            // When a mod supplies this folder, the path from the
                                            // last mod replaces the declared one. A null result
                                            // keeps the folder named in the XML.
                                            string lastModPath = Armada.GetLastModableFolderPath(r.AnimationFolder);

                                            if (lastModPath != null)
                                                r.AnimationFolder = lastModPath;
                                        }
                                        else
                                            if (xr.Name == "Sound")
                                            {
                                                r.Sounds.Music = xr.GetAttribute("Music");
                                                r.Sounds.Accept = xr.GetAttribute("Accept");
                                                r.Sounds.Talk = xr.GetAttribute("Talk");
                                                r.Sounds.Reject = xr.GetAttribute("Reject");
                                                r.Sounds.Angry = xr.GetAttribute("Angry");

                                                // Each sound name must resolve to a loaded sound or
                                                // music set. On failure Trace reports the message,
                                                // and parsing goes on with the name still stored.
                                                Trace.Assert(Sound.Sound2D.Get(r.Sounds.Accept) != null, StringDB.LOC[1259] + r.Sounds.Accept);
                                                Trace.Assert(Sound.Sound2D.Get(r.Sounds.Talk) != null, StringDB.LOC[1259] + r.Sounds.Talk);
                                                Trace.Assert(Sound.Sound2D.Get(r.Sounds.Reject) != null, StringDB.LOC[1259] + r.Sounds.Reject);
                                                Trace.Assert(Sound.Sound2D.Get(r.Sounds.Angry) != null, StringDB.LOC[1259] + r.Sounds.Angry);
                                                Trace.Assert(Sound.MusicSet.Sets.Find(x => x.Name == r.Sounds.Music) != null, StringDB.LOC[1259] + r.Sounds.Music);
                                            }
                                            else
                                                if (xr.Name == "Habitat")
                                                {
                                                    int hIdx = CoreGame.HabitatType.GetIndex(xr.GetAttribute("Type"));

                                                    // An unknown habitat name is reported and otherwise
                                                    // ignored, so the race keeps its previous habitat:
                                                    // the default first type unless an earlier Habitat
                                                    // element set another.
                                                    Trace.Assert(hIdx != -1, "Unknown habitat " + xr.GetAttribute("Type"));

                                                    if (hIdx != -1)
                                                        r.Habitat = CoreGame.HabitatType.Types[hIdx];
                                                }
                                                else
                                                    throw new DataManager.DataLoadingException(StringDB.LOC[1236] + xr.Name, xr);
                    }
                    xr.Read();
                }

                // end element was read already
                xr.ReadToNextSibling("Race");
            }

            xr.ReadEndElement();
		}

		public static void LoadGraphics()
		{
			// These two shared bitmaps are loaded separately from the definitions, whenever this
			// is called.
			PopulationCross = Armada.imageManager.LoadFile("@general_AlienRED_X Slot");
			GenericPopulationSymbol = Armada.imageManager.LoadFile("@general_Alien Slot");
		}

		public static Race FindByName(string name)
		{
			// The match is exact and case-sensitive, and the result is null when no race has the
			// name.
			return _races.Find(x => x.Name == name);
		}

		#region ISerializable Members

		public void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
		{
			// Only the Name goes into the stream, handed to DatabaseProxy and tagged as a Race.
			DatabaseProxy.SerializeProxy(info, this.Name, DatabaseProxy.DBObject.Race);
		}

		#endregion
	}

}

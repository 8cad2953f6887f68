using System;
using System.Runtime.Serialization;
using System.Xml;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Drawing;

namespace Armada2526.CoreTypes
{
	[Serializable]
	class GroundUnitType : MilitaryProductionItem
	{
        int _index;
        int _transportSize;

        /// <summary>
        /// A type's position in this list is its Index, so entries must never be removed or
        /// reordered.
        /// </summary>
        private static List<GroundUnitType> _groundUnitTypes = new List<GroundUnitType>(20);

        public GroundUnitType(string name, int index) : base(name)
		{
            _index = index;
			Category = ProductionCategory.GroundUnit;
		}

		/// <summary>Index of this ground unit in the GroundUnitTypes database</summary>
		public int Index
		{
			get
			{
				return _index;
			}
		}

		public int TransportSize
		{
			get
			{
				return _transportSize;
			}
			set
			{
				_transportSize = value;
			}
		}

		public bool Transportable
		{
			get
			{
				// A transport size of zero means the unit cannot be carried.
				return _transportSize != 0;
			}
		}

		//---------------------------------------------\\
		// static methods

		public static List<GroundUnitType> Types
		{
			get { return _groundUnitTypes; }
		}

		public static GroundUnitType FindByID(string id)
		{
            return _groundUnitTypes.Find(delegate(GroundUnitType x) { return x.ID == id; });
		}

		/// <summary>This static function constructs a database of possible GroundUnitTypes from 
		/// the XML file.
		/// GroundUnitTypes are the same for every player.</summary>
		public static void ReadDefinitionData(bool reload)
		{
			XmlReader xr = DataManager.OpenModableXMLReader(@"XML\GroundUnitTypes.xml");

			// The base file is read with the caller's reload flag, but mod add files always use
			// reload mode so entries with an existing name update that type instead of adding a
			// duplicate.
			ReadDefinitionsFromFile(xr, reload);
			DataManager.CloseXMLReader(xr);

			foreach (XmlReader xrAdd in DataManager.GetModAddFiles(@"XML\GroundUnitTypes_Add.xml"))
			{
				ReadDefinitionsFromFile(xrAdd,true);
				DataManager.CloseXMLReader(xrAdd);
			}

			//--------------------\\
			// calculate the AI's attitude towards the stuff we have just read in: 

			foreach (GroundUnitType gut in Types)
			{
				// Runs after all files so AI values reflect the final merged definitions.
				gut.ComputeAIValues();
			}
		}

        /// <summary>
        /// This is a boilerplate function supplied when you implement ISerializable.
        /// Serializable casting functions is to be preferred rather than transmitting
        /// all the data down a serial/network pipe because of the complexity of
        /// of all the linked references.
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			// Only the ID is written; on load the proxy resolves it back to the shared database
			// entry, so every save refers to the same type objects.
			DatabaseProxy.SerializeProxy(info, this.ID, DatabaseProxy.DBObject.GroundUnitType);	
		}

        /// <summary>
        /// This function does some loading of data into a GroundUnitType from an XMLReader 
        /// and a lookup of the name to use for shortName (ie abbreviated name)
        /// </summary>
		private static void ReadDefinitionsFromFile(XmlReader xr, bool reload)
		{
			xr.ReadStartElement("GroundUnitTypes");
			while (xr.IsStartElement("GroundUnitType"))
			{
                // Read the start of a particular type in and use the name to look up the actual object

                bool needReload = false;
                GroundUnitType gt;
                {
                    string name = xr.GetAttribute("Name");
                    gt = null;
                    if (reload)
                    {
                        gt = _groundUnitTypes.Find(delegate(GroundUnitType x) { return x.ID == name; });
                        if (gt != null)
                        {
                            // Notes whether meshes were already loaded before PrepareToReload, so
                            // they are loaded again only for types that had them.
                            needReload = gt.MeshSet.Meshes[0] != null;
                            gt.PrepareToReload();
                        }
                    }
                    if (gt == null)
                    {
                        // New types take the next list position as their index, matching their
                        // place in the list.
                        gt = new GroundUnitType(name, _groundUnitTypes.Count);
                        _groundUnitTypes.Add(gt);
                    }
                }

				

				gt.ProductionLevel = int.Parse(xr.GetAttribute("Level"));

                //---------------------------------\\
                // this loop provides custom reading of the XML inside the <GroundUnit> </GroundUnit> delimiter
                int outerDepth = xr.Depth;
                xr.Read();
                // Reads every child at deeper depth; an unknown element not handled by the base
                // class aborts loading with an error naming the element.
                while (xr.Depth > outerDepth)
                {
                    if (xr.IsStartElement())
                    {
                        if (xr.Name == "Transportable")
                        {
                            gt.TransportSize = int.Parse(xr.GetAttribute("Size"));
                        }
                        else if (xr.Name == "Capability") // covers <Capability CapabilityName="CapRepair"/> for example.
                        {
                            gt.Capabilities.AddCapability(xr, CapabilityType.SuitableFor.GroundUnit);
                        }
                        else
                        {
                            // Read commons from classname.xml (the base class reading code)
                            if (!gt.ReadXMLElement(xr))
                                throw new DataManager.DataLoadingException(Cydato.StringDB.LOC[1236] + xr.Name, xr);
                        }
                    }
                    xr.Read();
                }
                // lookup all the strings that have changed their ERR_UNSET values to the actual value in strings.xml
                gt.LookUpUnsetText();

				// ready to read next GroundUnitType
                if (needReload) gt.MeshSet.Load();
                // Skips any rest of this element so the outer loop starts at the next type.
                xr.ReadToNextSibling("GroundUnitType");
			} // next GroundUnitType

			xr.ReadEndElement();
		}

        public static void LoadGraphics()
        {
            ImageManager imageManager = Armada.imageManager;
            foreach (GroundUnitType gut in _groundUnitTypes)
            {
                gut.LoadItemGraphics();
            }
        }

        /// <summary>This static function goes through the database of all GroundUnitTypes, after they are all constructed from the XML file
        /// and looks up any related info that still needs to be found before the data is ready to be used (eg follow-on GroundUnitTypes)
        /// </summary>
        public static void Validate()
		{
            // go through all Ground Unit Types looking for any 'replacedBy' strings which we will have to look up.
			foreach (GroundUnitType gt in _groundUnitTypes)
			{
				try
				{
					gt.ProductionRequirements.ValidateAll();
				}
				catch (DataManager.ValidationException ve)
				{
					ve.Location = "Ground Unit Type " + gt.Name + " " + ve.Location;
					// The location is prefixed with the type name so the error says which ground
					// unit failed.
					throw ve;
				}

                //--------------------------------------\\
                // lookup ReplacedBy if it is supposed to have one.

				if (gt.replacedByName != null)
				{
					GroundUnitType reptype = GroundUnitType.Types.Find(
                        delegate(GroundUnitType x) { return x.ID == gt.replacedByName; });
					if (reptype == null)
					{
						throw new DataManager.ValidationException("", gt.Name + Cydato.StringDB.LOC[1217] + gt.replacedByName);
					}
					// A type naming itself as its replacement is rejected.
					if (reptype == gt)
					{
						throw new DataManager.ValidationException("", gt.Name + Cydato.StringDB.LOC[1218]);
					}

					gt.ReplacedBy = reptype;
				}
			}
		}


    } // class GroundUnitType : MilitaryProductionItem
}

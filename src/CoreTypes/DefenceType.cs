/*
 * Keeps a static catalogue of defence types read from a base XML file and from any mod add-on
 * files. Entries with the same Name are updated in place, not duplicated. After the whole
 * catalogue is read, AI values are computed for every entry, because costs can refer to other
 * types. LoadGraphics and Validate then walk the same list, and Validate resolves each replacement
 * name to a catalogue entry. Serialization writes only the ID through a database proxy.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Runtime.Serialization;
using SlimDX;
using SlimDX.D3DCompiler;
using SlimDX.Direct3D9;
using SlimDX.DXGI;

namespace Armada2526.CoreTypes
{
    [Serializable]
    class DefenceType : MilitaryProductionItem, ISerializable
    {
        /// <summary>
        /// Each type's Index equals its position here, because the constructor is given the list's
        /// Count at the moment of insertion.
        /// </summary>
        private static List<DefenceType> _defenceTypes = new List<DefenceType>(20);

        public enum DeploymentLocation {Regular, Central, Orbital};

        int _index;
        int _transportSize;
        DeploymentLocation _location;

        public DefenceType(string name, int index)
            : base(name)
        {
            _index = index;
            Category = ProductionCategory.Defence;
        }

        public int Index { get { return _index; } }
        public int TransportSize { get { return _transportSize; } set { _transportSize = value; } }

        /// <summary>
        /// A size of zero, which is the default until a Transportable child element sets one, means
        /// the defence cannot be transported.
        /// </summary>
        public bool Transportable { get { return _transportSize != 0; } }
        public DeploymentLocation Location { get { return _location; } }

        static public List<DefenceType> Types { get { return _defenceTypes; } }
        static public DefenceType FindByID(string id)
        {
            return _defenceTypes.Find(x => x.ID == id);
        }

        /// <summary>
        /// The reload flag only affects the base file; add-on files are always read with reload
        /// true, so an add-on entry with an existing Name changes that type instead of adding a
        /// second one.
        /// </summary>
        static public void ReadDefinitionData(bool reload)
        {
            XmlReader xr = DataManager.OpenModableXMLReader("XML\\DefenceTypes.xml");
            ReadDefinitionsFromFile(xr, reload);
            DataManager.CloseXMLReader(xr);

            //read in definitions from add on files
            foreach (XmlReader xr2 in DataManager.GetModAddFiles("XML\\DefenceTypes_Add.xml"))
            {
                ReadDefinitionsFromFile(xr2, true);
                DataManager.CloseXMLReader(xr2);
            }

            //compute AI values for all defences (need to have loaded whole catalogue first,
            //as cost is partly defined in terms of other ship types, including prerequisites)
            foreach (DefenceType dt in Types)
                dt.ComputeAIValues();
        }

        /// <summary>
        /// Expects a DefenceTypes root element containing DefenceType elements with Name, Level and
        /// optional Location attributes, and reads it through to the closing root tag.
        /// </summary>
        static private void ReadDefinitionsFromFile(XmlReader xr, bool reload)
        {
            xr.ReadStartElement("DefenceTypes");

            while (xr.IsStartElement("DefenceType"))
            {
                //get name and find existing definition if reloading
                string name = xr.GetAttribute("Name");
                DefenceType dt = null;
                bool existingMeshesLoaded = false;

                if (reload)
                {
                    dt = _defenceTypes.Find(x => x.ID == name);
                    if (dt != null)
                    {
                        // Records whether the first mesh had already been loaded, so the meshes
                        // can be loaded again once the new definition has been read.
                        existingMeshesLoaded = dt.MeshSet.Meshes[0] != null;
                        dt.PrepareToReload();
                    }
                }
                if (dt == null)
                {
                    dt = new DefenceType(name, _defenceTypes.Count);
                    _defenceTypes.Add(dt);
                }

                // Level is required: int.Parse throws if the attribute is missing or not an
                // integer.
                dt.ProductionLevel = int.Parse(xr.GetAttribute("Level"));

                string loc = xr.GetAttribute("Location");
                // Any value other than exactly "Orbital" or "Central", including a missing
                // attribute, gives Regular.
                if (loc == "Orbital")
                    dt._location = DeploymentLocation.Orbital;
                else if (loc == "Central")
                    dt._location = DeploymentLocation.Central;
                else
                    dt._location = DeploymentLocation.Regular;

                // Child nodes are read until the reader returns to the DefenceType element's own
                // depth, which is its end tag.
                int depth = xr.Depth;
                xr.Read();

                while (xr.Depth > depth)
                {
                    if (xr.IsStartElement())
                    {

                        if (xr.Name == "Transportable")
                            dt.TransportSize = int.Parse(xr.GetAttribute("Size"));
                        else
                            if (xr.Name == "Capability")
                                dt.Capabilities.AddCapability(xr, CapabilityType.SuitableFor.Defence);
                            else if (!dt.ReadXMLElement(xr))
                                throw new DataManager.DataLoadingException("Unknown child element " + xr.Name, xr);
                    }
                    xr.Read();
                }

                dt.LookUpUnsetText();

                if (existingMeshesLoaded)
                    dt.MeshSet.Load();

                xr.ReadToNextSibling("DefenceType");
            }

            xr.ReadEndElement();
        }

        static public void LoadGraphics()
        {
            foreach (DefenceType dt in _defenceTypes)
                dt.LoadItemGraphics();
        }

        /// <summary>
        /// Must run after all definitions are loaded, since replacement names are looked up across
        /// the whole catalogue. Requirement errors are rethrown with the type's name prefixed to
        /// their location.
        /// </summary>
        static public void Validate()
        {
            foreach (DefenceType dt in _defenceTypes)
            {
                try
                {
                    dt.ProductionRequirements.ValidateAll();
                }
                catch (DataManager.ValidationException e)
                {
                    e.Location = "Defence Type " + dt.Name + " " + e.Location;
                    throw e;
                }

                if (dt.replacedByName != null)
                {
                    // The replacement must name an existing type other than this one; otherwise a
                    // ValidationException with localized text is thrown.
                    DefenceType d = Types.Find(x => x.ID == dt.replacedByName);
                    if (d == null)
                        throw new DataManager.ValidationException("", dt.Name + Cydato.StringDB.LOC[1217] + dt.replacedByName);
                    if (d == dt)
                        throw new DataManager.ValidationException("", dt.Name + Cydato.StringDB.LOC[1218]);
                    dt.ReplacedBy = d;
                }
            }
        }

        /// <summary>
        /// Only the ID goes into the stream, not the type's fields.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            DatabaseProxy.SerializeProxy(info, ID, DatabaseProxy.DBObject.DefenceType);
        }
    }
}

/*
 * Holds the definition of each ship class and keeps all of them in a static list loaded from XML.
 * ReadDefinitionData reads the main file, then any mod add files, then an optional test file,
 * merging entries by name when reloading. Afterwards it computes per-type AI values and the
 * class-wide average cost figures. Validate resolves replacement links by ID once all definitions
 * are loaded. When serialized, a ship type writes only its ID through DatabaseProxy, not its own
 * fields.
 */
using System;
using System.Collections.Generic;
using Cydato;
using Armada2526.Campaign;

namespace Armada2526.CoreTypes
{
    [Serializable]
    internal class ShipType : MilitaryProductionItem
    {
        #region Constructor

        /// <summary>
        /// The loader passes the current list count as index, so Index matches the type's position
        /// in Types.
        /// </summary>
        public ShipType(string name, int index)
            : base(name)
        {
            _index = index;
            Category = ProductionCategory.Ship;
        }

        #endregion
        #region Properties

        public int Index
        {
            get { return _index; }
        }

        public int Speed
        {
            get { return _speed; }
            set { _speed = value; }
        }

        public int TransportCapacity
        {
            get { return _transportCapacity; }
            set { _transportCapacity = value; }
        }

        public bool OwnPopulationOnly
        {
            get { return _ownPopulationOnly; }
            set { _ownPopulationOnly = value; }
        }

        public static List<ShipType> Types
        {
            get { return _shipTypes; }
        }

        public static float CostPerAttackPoint { get; private set; }
        public static float CostPerDefencePoint { get; private set; }
        public static float CostPerGroundAttackPoint { get; private set; }

        public static float[] CostPerTransportLevel { get; private set; }
        public static float[] CostPerFoundColonyLevel { get; private set; }

        #endregion
        #region Static and Data Methods

        /// <summary>
        /// Matches on ID and returns null when no type has it.
        /// </summary>
        public static ShipType FindByID(string id)
        {
            return _shipTypes.Find(x => x.ID == id);
        }

        /// <summary>
        /// Mod add files are always read in reload mode, so an entry whose name matches an existing
        /// type updates it instead of adding a duplicate. Any failure reading the test file,
        /// including a missing file, is swallowed. The finally block still runs the AI and average
        /// computations over every type.
        /// </summary>
        public static void ReadDefinitionData(bool reload)
        {
            System.Xml.XmlReader xr = DataManager.OpenModableXMLReader("XML\\ShipTypes.xml");
            ReadDefinitionsFromFile(xr, reload);
            DataManager.CloseXMLReader(xr);

            foreach (System.Xml.XmlReader xRead in DataManager.GetModAddFiles("XML\\ShipTypes_Add.xml"))
            {
                ReadDefinitionsFromFile(xRead, true);
                DataManager.CloseXMLReader(xRead);
            }

            try
            {
                xr = DataManager.OpenXMLReader("XML\\TestShipTypes.xml");
                ReadDefinitionsFromFile(xr, reload);
                DataManager.CloseXMLReader(xr);
            }
            catch
            {
            }
            finally
            {
                foreach (ShipType st in Types)
                {
                    st.ComputeAIValues();
                }
                ComputeAverageValues();
            }
        }

        /// <summary>
        /// Expects a ShipTypes root holding ShipType elements. Each element's children are read
        /// until the depth returns to the ShipType level. Movement, Transport and Capability are
        /// handled here, and any other element the base class's ReadXMLElement does not accept
        /// throws a DataLoadingException.
        /// </summary>
        private static void ReadDefinitionsFromFile(System.Xml.XmlReader xr, bool reload)
        {
            xr.ReadStartElement("ShipTypes");
            while (xr.IsStartElement("ShipType"))
            {
                bool mg = false;
                ShipType st;
                {
                    string name = xr.GetAttribute("Name");

                    st = null;
                    // When reloading, the existing instance is reset and reused, so references
                    // already held to it keep pointing at the updated definition.
                    if (reload)
                    {
                        st = _shipTypes.Find(x => x.ID == name);
                        if (st != null)
                        {
                            // Records whether the first mesh was loaded before the reset, so the
                            // meshes can be loaded again after the element is re-read.
                            mg = (st.MeshSet.Meshes[0] != null);
                            st.PrepareToReload();
                        }
                    }
                    // A name not already present is appended and takes the next index.
                    if (st == null)
                    {
                        st = new ShipType(name, _shipTypes.Count);
                        _shipTypes.Add(st);
                    }
                }
                // Level is required; if the attribute is missing, int.Parse throws.
                st.ProductionLevel = int.Parse(xr.GetAttribute("Level"));

                int topDepth = xr.Depth;
                xr.Read();
                while (xr.Depth > topDepth)
                {
                    if (xr.IsStartElement())
                    {
                        if (xr.Name == "Movement")
                        {
                            st.Speed = int.Parse(xr.GetAttribute("Speed"));
                        }
                        else if (xr.Name == "Transport")
                        {
                            st.TransportCapacity = int.Parse(xr.GetAttribute("Capacity"));
                            // OwnPopulationOnly is optional and defaults to false, which also
                            // clears any value left from a previous load.
                            if (xr.GetAttribute("OwnPopulationOnly") != null)
                                st.OwnPopulationOnly = bool.Parse(xr.GetAttribute("OwnPopulationOnly"));
                            else
                                st.OwnPopulationOnly = false;
                        }
                        else if (xr.Name == "Capability")
                        {
                            st.Capabilities.AddCapability(xr, CapabilityType.SuitableFor.Ship);
                        }
                        else if (!st.ReadXMLElement(xr))
                        {
                            throw (new DataManager.DataLoadingException(StringDB.LOC[1236] + xr.Name, xr));
                        }
                    }
                    // Steps past every node, including text and end elements, until the depth
                    // check ends the loop.
                    xr.Read();
                }

                st.LookUpUnsetText();
                if (mg)
                    st.MeshSet.Load();
                xr.ReadToNextSibling("ShipType");
            }
            xr.ReadEndElement();
        }

        public static void LoadGraphics()
        {
            foreach (ShipType st in _shipTypes)
            {
                st.LoadItemGraphics();
            }
        }

        /// <summary>
        /// Returns the type whose level of ct is the smallest at or above level, stopping at once
        /// on an exact match; on equal surplus the earliest type wins. Needing level 2 with types
        /// at levels 3 and 5 gives the level-3 type. Returns null when no type reaches the level.
        /// </summary>
        public static ShipType GetProducableExample(CapabilityType ct, int level)
        {
            ShipType found = null;
            int best = int.MaxValue;
            foreach (ShipType st in ShipType.Types)
            {
                if (st.Capabilities.CapabilityLevel(ct) >= level)
                {
                    int diff = st.Capabilities.CapabilityLevel(ct) - level;
                    if (diff == 0)
                        return st; // this one's good
                    if (diff < best)
                    {
                        best = diff;
                        found = st;
                    }
                }
            }

            return found;
        }

        /// <summary>
        /// Needs all definitions loaded first, because replacement names are looked up by ID across
        /// Types. A validation error gets the ship type's name prefixed to its location before
        /// being rethrown. An unknown or self-referencing replacement also throws.
        /// </summary>
        public static void Validate()
        {
            foreach (ShipType st in _shipTypes)
            {
                try
                {
                    st.ProductionRequirements.ValidateAll();
                }
                catch (DataManager.ValidationException e)
                {
                    e.Location = "Ship Type " + st.Name + " " + e.Location;
                    throw (e);
                }

                if (st.replacedByName != null)
                {
                    ShipType replace = Types.Find(x => x.ID == st.replacedByName);
                    if (replace == null)
                        throw (new DataManager.ValidationException("", st.Name + StringDB.LOC[1217] + st.replacedByName));
                    if (replace == st)
                        throw (new DataManager.ValidationException("", st.Name + StringDB.LOC[1218]));
                    st.ReplacedBy = replace;
                }
            }
        }

        /// <summary>
        /// Transport types (capacity above 0 and not own-population-only) add their cost to every
        /// level from 0 up to their capacity, clamped at 3. Each level therefore holds the mean
        /// cost of transports with at least that capacity: costs 100 at capacity 2 and 300 at
        /// capacity 5 give 200 for levels 0-2 and 300 for level 3. Colony founders are averaged the
        /// same way by FoundColony level, and all other types count as combat ships.
        /// </summary>
        private static void ComputeAverageValues()
        {
            CostPerTransportLevel = new float[4];
            CostPerFoundColonyLevel = new float[CapabilityType.FoundColony.MaxLevel + 1];
            CostPerAttackPoint = 0.0f;
            CostPerDefencePoint = 0.0f;
            CostPerGroundAttackPoint = 0.0f;

            int nCombatShips = 0;
            int nGroundAttackers = 0;
            int[] transportsOf = new int[CostPerTransportLevel.Length];
            int[] colonyShipsOf = new int[CostPerFoundColonyLevel.Length];
            foreach (ShipType st in _shipTypes)
            {
                if (st.TransportCapacity > 0 && !st.OwnPopulationOnly)
                {
                    int level = st.TransportCapacity;
                    Utils.ClampMax(ref level, CostPerTransportLevel.Length - 1);
                    for (int i = 0; i <= level; i++)
                    {
                        CostPerTransportLevel[i] += st.ConstructionCost;
                        transportsOf[i]++;
                    }
                }
                else if (st.Capabilities.CapabilityLevel(CapabilityType.FoundColony) >= 0)
                {
                    int level = st.Capabilities.CapabilityLevel(CapabilityType.FoundColony);
                    Utils.ClampMax(ref level, CostPerFoundColonyLevel.Length - 1);
                    for (int i = 0; i <= level; i++)
                    {
                        CostPerFoundColonyLevel[i] += st.ConstructionCost;
                        colonyShipsOf[i]++;
                    }
                }
                else
                {
                    // Attack and defence cost-per-point are divided by the count of all combat
                    // ships, including those with zero in that stat. Ground attack is divided only
                    // by the ships that have it.
                    if (st.Attack > 0)
                    {
                        CostPerAttackPoint += (float)st.ConstructionCost / (float)st.Attack;
                    }
                    // Defence is divided only when nonzero, like attack and ground attack.
                    if (st.Defence > 0)
                        CostPerDefencePoint += (float)st.ConstructionCost / (float)st.Defence;
                    if (st.GroundAttack > 0)
                    {
                        CostPerGroundAttackPoint += (float)st.ConstructionCost / (float)st.GroundAttack;
                        nGroundAttackers++;
                    }
                    nCombatShips++;
                }
            }

            if (nCombatShips > 0)
            {
                CostPerAttackPoint /= nCombatShips;
                CostPerDefencePoint /= nCombatShips;
            }
            if (nGroundAttackers > 0)
                CostPerGroundAttackPoint /= nGroundAttackers;

            // A level with no qualifying ship stays at 0.
            for (int i = 0; i < CostPerTransportLevel.Length; i++)
            {
                if (transportsOf[i] > 0)
                    CostPerTransportLevel[i] /= transportsOf[i];
            }

            for (int i = 0; i < CostPerFoundColonyLevel.Length; i++)
            {
                if (colonyShipsOf[i] > 0)
                    CostPerFoundColonyLevel[i] /= colonyShipsOf[i];
            }
        }

        #endregion
        #region ISerializable Methods

        public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            DatabaseProxy.SerializeProxy(info, ID, DatabaseProxy.DBObject.ShipType);
        }

        #endregion
        #region Data

        /// <summary>
        /// Shared across loads; ReadDefinitionsFromFile only adds to it or updates entries, and
        /// nothing here clears it.
        /// </summary>
        private static List<ShipType> _shipTypes = new List<ShipType>(100);

        private int _index;
        private int _speed;
        private int _transportCapacity;
        private bool _ownPopulationOnly = false;

        #endregion
    }
}

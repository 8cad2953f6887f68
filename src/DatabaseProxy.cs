using System;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;

using Armada2526.CoreTypes;
using static Armada2526.Campaign.Trade;
using Armada2526.CoreGame;
using Armada2526.CampaignAI;
using Armada2526.HelpAndAdvice;

namespace Armada2526
{
    /// <summary>
    /// This is a proxy-class, it acts as a placeholder when serializing and deserializing Game Data. That is,
    /// it is sometimes important for a serializable object to refer to an object which is always  going to
    /// exist so that it is not duplicated on loading.
    /// </summary>
    [Serializable]
    class DatabaseProxy : ISerializable, IObjectReference
    {
        /// <summary>
        /// The name of the object this proxy is a stand-in for.
        /// </summary>
        private string objectName;
        /// <summary>
        /// The type of the object this proxy is a stand-in for.
        /// </summary>
        private DBObject type;

        private DatabaseProxy() { }

        /// <summary>
        /// Deserialization constructor. It reads back the two values written by SerializeProxy; the
        /// type comes back as an int and is cast to DBObject.
        /// </summary>
        protected DatabaseProxy(SerializationInfo info, StreamingContext context)
        {
            objectName = info.GetString("ObjectName");
            type = (DBObject)info.GetInt32("ObjectType");
        }

        /// <summary>
        /// Static method to serialize the proxy.
        /// </summary>
        /// <param name="info">The Serialization info from the object performing the serialization, as 
        /// received by the GetObjectData method</param>
        /// <param name="name">The name of the object this proxy is for</param>
        /// <param name="type">The type of the object it is for</param>
        public static void SerializeProxy(SerializationInfo info, string name, DBObject type)
        {
            // SetType makes the formatter store a DatabaseProxy instead of the caller's object. On
            // load, GetRealObject replaces the proxy with the existing database instance, so no
            // second copy is created.
            info.SetType(typeof(DatabaseProxy));
            info.AddValue("ObjectName", name);
            info.AddValue("ObjectType", type);
        }

        /// <summary>
        /// Called internally by the serialization engine, this is what is called when an object that
        /// referred to this proxy is loaded and the actual object it referred to is needed.
        /// </summary>
        /// <param name="context">The context of the serialization.</param>
        /// <returns>The object this proxy is a stand-in for.</returns>
        public object GetRealObject(StreamingContext context)
        {
            object toReturn = null;

            // A proxy saved with a null name resolves to a null reference instead of failing the
            // lookup.
            if (objectName == null)
                return null;

            switch (type)
            {
                case DBObject.FacilityType:
                    toReturn = FacilityType.FindByID(objectName);
                    break;
                case DBObject.ShipType:
                    toReturn = CoreTypes.ShipType.Types.Find(x => x.ID == objectName);
                    break;
                case DBObject.DefenceType:
                    toReturn = CoreTypes.DefenceType.Types.Find(x => x.ID == objectName);
                    break;
                case DBObject.GroundUnitType:
                    toReturn = CoreTypes.GroundUnitType.Types.Find(x => x.ID == objectName);
                    break;
                case DBObject.Race:
                    // Races and AI strategies are matched by Name; every other kind is matched by
                    // ID.
                    toReturn = CoreTypes.Race.Races.Find(x => x.Name == objectName);
                    break;
                case DBObject.TechnolgyItem:
                    toReturn = CoreTypes.TechnologyItem.IDToItem(objectName);
                    break;
                case DBObject.CapabilityType:
                    toReturn = CoreTypes.CapabilityType.StringToType(objectName);
                    break;
                case DBObject.InfectionType:
                    toReturn = CoreTypes.InfectionType.StringToType(objectName);
                    break;
                case DBObject.AIStrategy:
                    toReturn = CampaignAI.AIStrategy.Strategies.Find(x => x.Name == objectName);
                    break;
                case DBObject.AdviceItem:
                    HelpAndAdvice.AdviceItem adviceItem;
                    // If the key is missing, adviceItem stays null and the load fails at the check
                    // below.
                    Advisor.AdviceItems.TryGetValue(objectName, out adviceItem);
                    toReturn = adviceItem;
                    break;
                case DBObject.SystemFeature:
                    toReturn = CoreGame.SystemFeature.Features.Find(x => x.ID == objectName);
                    break;
                case DBObject.TradeItem:
                    toReturn = TradeItem.IDToObject(objectName);
                    break;
            }

            // An unknown name, or a DBObject value with no case above, aborts the whole load
            // rather than leaving a null reference.
            if (toReturn == null)
                throw new Exception("Object " + objectName + " of type " + type + " not found during loading");

            return toReturn;
        }

        /// <summary>
        /// Saved games hold these values as numbers, so existing members must keep their order. Add
        /// new members only at the end.
        /// </summary>
        public enum DBObject
        {
            FacilityType, ShipType, GroundUnitType, DefenceType, Race, TechnolgyItem, CapabilityType,
            InfectionType, AIStrategy, AdviceItem, SystemFeature, TradeItem
        }

        /// <summary>
        /// The proxy is never serialized itself; the owning object writes it through
        /// SerializeProxy.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            throw new NotSupportedException();
        }
    }
}

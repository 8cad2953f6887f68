/*
 * Records one requester's interest in an AI production item: how many it wants, a float value, and
 * whether the interest is exclusive. The requester, the item and exclusivity are fixed at
 * construction. Number and Value have setters, so they can be changed afterward on the same
 * instance.
 */
#region Using directives

using System;

#endregion

namespace Armada2526.CampaignAI
{
    /// <summary>
    /// Under .NET binary serialization the requester and item references are serialized along with
    /// this object, so their types must be serializable too.
    /// </summary>
    [Serializable()]
    internal class ProductionInterest
    {
        IProductionRequest _requester;
        int _number;
        float _value;
        bool _exclusive;
        AIProductionItem _aiProductionItem;

        public ProductionInterest(AIProductionItem api, IProductionRequest requester, int num, float value, bool exclusive)
        {
            _aiProductionItem = api;
            _requester = requester;
            _number = num;
            _value = value;
            _exclusive = exclusive;
        }

        public IProductionRequest Requester
        {
            get
            {
                return _requester;
            }
        }

        public int Number
        {
            get
            {
                return _number;
            }
            // Unlike Requester, Exclusive and AIProductionItem, the count can be changed in place
            // after construction.
            set
            {
                _number = value;
            }
        }

        public float Value
        {
            get
            {
                return _value;
            }
            set
            {
                _value = value;
            }
        }

        public bool Exclusive
        {
            get
            {
                return _exclusive;
            }
        }

        public AIProductionItem AIProductionItem
        {
            get
            {
                return _aiProductionItem;
            }
        }
    }
}

/*
 * Declares ILoader, which describes one cargo load: the cargo item, a settable amount, the source
 * colony, a priority and whether all population is loaded.
 */
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.FrontEnd;

namespace Armada2526.CampaignAI
{
    interface ILoader
    {
        CargoItem Cargo
        {
            get;
        }

        int CargoAmont
        {
            get;
            set;
        }
        Colony Source
        {
            get;
        }
        float Priority
        {
            get;
        }

        bool LoadAllPopulation
        {
            get;
        }
    }
}

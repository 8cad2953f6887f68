/*
 * Declares shared campaign AI types: predicates over proposed ship actions, ship types and ships,
 * a Feeling scale, ship role and speed categories, and IProductionRequest, which a production
 * request implements so it can be reinitialised, checked for satisfaction, matched against
 * produced items and monitored.
 */
using Armada2526.CoreGame;
using Armada2526.CoreTypes;

namespace Armada2526.CampaignAI
{
    delegate bool CanProceedTest(ProposedShipAction psa);

    enum Feeling
    {
        /// <summary>
        /// Declaration order gives VSmall through Huge the values 0 to 4, so comparing two Feelings
        /// compares them in that order.
        /// </summary>
        VSmall,
        Small,
        Medium,
        Large,
        Huge
    }

    interface IProductionRequest
    {
        void ReInitialize(bool forgetAllocated);
        bool IsSatisfied();
        bool RemoveOrModify();
        void ProductionComplete();
        ProductionInterest IsInterested(AIProductionItem aip);
        void InformAllocated(AIProductionItem aip, bool forthis);
        void ItemProduced(AIProductionItem aip, bool forthis);
        void Monitor();
    }

    public enum ShipCategory
    {
        GroundAttack,
        AsteroidAttack,
        Infector,
        StandOffGroundAttack,
        CarrierGroundAttack,
        AirCombat,
        AirAttack,
        StandOffAirAttack,
        Carrier,
        Transport,
        Psychic,
        AssaultShip,
        BaseShip,
        Spore,
        ScanShip,
        Jamming,
        /// <summary>
        /// Num is not a category; its value, 16, is the count of categories before it.
        /// </summary>
        Num
    }

    delegate bool ShipMatchDelegate(ShipType st);

    public enum ShipSpeedCategory
    {
        Slow,
        Normal,
        Fast,
        /// <summary>
        /// Num is not a speed; its value, 3, counts Slow, Normal and Fast.
        /// </summary>
        Num
    }

    delegate bool SpecialAttackFilter(Armada2526.CoreGame.Ship s);
}

/*
 * Names the strategies a battle AI may follow, from no strategy through full attack and defence to
 * retreat.
 */
namespace Armada2526.Battle.AI
{
    public enum BattleStrategy
    {
        None,
        FullAttack,
        Defend,
        HangBack,
        Retreat
    }
}

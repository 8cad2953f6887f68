using Armada2526.CoreTypes;
using Armada2526.CoreGame;


namespace Armada2526.Diplomacy
{
	static class Helper
	{
		/// <summary>
		/// True only if p may move to the colony and has a colony that tester believes p owns
		/// within p.MaxRange of it; an empty colony list gives false.
		/// </summary>
		public static bool KnowPlayerCanAccessColonyDirect(Colony colony, Player tester, Player p)
		{
			// player has move authorization to take regiment to colony
			if (!p.MovementMask.Allowed(colony.Pos))
			{
				return false;
			}

			// player must know that he has colony in range of regiment
			foreach (Colony col in Colony.ColoniesOf(p))
			{
				if (tester.PlayerBelievedToOwnStar(col) == p)
				{
					if (Game.sMap.MovementDistance(colony.Pos, col.Pos) <= p.MaxRange)
					{
						return true;
					}
				}
			}

			return false;
		}
	}
}

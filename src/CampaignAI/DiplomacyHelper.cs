using System;
using System.Collections.Generic;
using Armada2526.CoreGame;

namespace Armada2526.CampaignAI
{
	static class DiplomacyHelper
	{
		public static List<Player> NeedBasesAgainst(Player p)
		{
			List<Player> ret = new List<Player>();

			foreach (var enemy in Game.players)
			{
				if (!Game.Diplomacy.IsKnown(p, enemy))
				{
					continue;
				}

				bool enemy1 = Game.Diplomacy.AtWar(p, enemy);

				if (!enemy1)
				{
					// if we are planning a war in the near future, count it
					if (p.AIPlayer.Relations.PrepareToAttack.Contains(enemy) ||
						p.AIPlayer.Relations.AttackThisTurn.Contains(enemy))
					{
						enemy1 = true;
					}
				}
				else
				{
					// check our relations
					Relationship.DiplomaticStance stance = p.AIPlayer.Relations.GetStance(enemy);

					// At war, bases are only wanted when our stance is hostile.
					if (stance != Relationship.DiplomaticStance.ContinueWar &&
						stance != Relationship.DiplomaticStance.OfferTerms &&
						stance != Relationship.DiplomaticStance.Crush)
					{
						// we are being nice to this enemy, no need to build bases

						enemy1 = false;
					}
				}

				if (enemy1)
				{
					// see how many of their colonies are safe for us to enter
					int numSafeEnemyCols = 0;
					foreach (var enemyCol in Colony.ColoniesOf(enemy))
					{
						if (p.MovementMask.Allowed(enemyCol.Pos))
						{
							++numSafeEnemyCols;
						}
					}

					// An enemy needs bases only when fewer than three of its colonies allow our
					// movement. An enemy with no colonies always qualifies.
					if (numSafeEnemyCols < 3)
					{
						ret.Add(enemy);
					}
				}
			}

			return ret;
		}
	}
}

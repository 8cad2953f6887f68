using System;
using System.Collections.Generic;

using Cydato;

using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.DebugAndTest;
using Armada2526.Campaign;

namespace Armada2526.CoreTypes
{
	[Serializable]
	class VictoryPointList: List<VictoryPoints>
	{
		private Player player;
		/// <summary>
		/// Shared by all players and set by CalcGlobalModifiers; it stays 0 until that runs with
		/// some techs, so tech scores are zero before then.
		/// </summary>
		private static float techScoreMultiplier;

		public VictoryPointList()
			: base()
		{
		}

		public VictoryPointList(Player p, VictoryPointList vl)
			: base(vl.Count)
		{
			player = p;
			foreach (VictoryPoints v in vl)
			{
				Add(new VictoryPoints(v));
			}
		}

		/// <summary>
		/// Checks what victory points depend on the given property, 
		/// and their multiplier will be used to increment some victory points
		/// </summary>
		/// <param name="area"></param>
		/// <param name="value"></param>
		public bool ScorePoints(VictoryPoints.Area area, int value)
		{
			// Only the first entry of an area is scored; returns false so the caller knows the
			// player has no such condition.
			VictoryPoints vp = Find(delegate(VictoryPoints x) { return x.Condition == area; });
			if (vp == null)
			{
				return false;
			}
			int score = value * vp.Multiplier;
			vp.ScoredThisTurn += score;
			vp.ScoredWholeGame += score;
			String section = "Victory Points\\" + area.ToString();
			String record = score.ToString() + "\r\n";
			Monitor.ApendPlayerEventInfo(player, section, record);
			return true;
		}

		/// <summary>
		/// Take all current scored points, it will be replaced later by calling ScoreEndOfTurn
		/// </summary>
		public void ClearForNewTurn()
		{
			foreach (VictoryPoints vp in this)
			{
				vp.ScoredThisTurn = 0;
			}
		}

		/// <summary>
		/// Called when all data is recaculated. Score the current property levels
		/// </summary>
		public void ScoreEndOfTurn()
		{
			Race myRace = player.Race;
			int pop = 0;
			int totalPop = 0;
			float happyPop = 0;
			float totalHappyPop = 0;

			foreach (Colony c in Colony.ColoniesOf(player))
			{
				int totalCompsPop = c.TotalPopulation;
				totalPop += totalCompsPop;
				int ourPop = c.GetPopulation(myRace);
				pop += ourPop;

				// Happiness weights population, e.g. 200 people at happiness 0.5 count as 100
				// happy population.
				totalHappyPop += totalCompsPop * c.AverageHappiness;
				happyPop += ourPop * c.GetPopulationHappiness(myRace);
			}

			foreach (VictoryPoints vp in this)
			{
				int score = 0;
				switch (vp.Condition)
				{
					case VictoryPoints.Area.OwnHappyPopulation: score = (int)(happyPop * vp.Multiplier); break;
					case VictoryPoints.Area.OwnPopulation: score = pop * vp.Multiplier; break;
					case VictoryPoints.Area.Technology:
						int techPoints = 0;
						foreach (Player.InventionRecord inv in player.Tech)
						{
							// Starting techs are excluded so only researched techs score.
							if (!inv.StartItem)
							{
								techPoints += inv.Item.AveragePoints;
							}
						}
						// Scaling converts tech points to the population scale, so tech and
						// population scores are comparable across players.
						score = (int)(techPoints * vp.Multiplier * techScoreMultiplier);
						break;
					case VictoryPoints.Area.TotalHappyPopulation: score = (int)(totalHappyPop * vp.Multiplier); break;
					case VictoryPoints.Area.TotalPopulation: score = totalPop * vp.Multiplier; break;
					case VictoryPoints.Area.Profit:
						int profit = player.IncomeThisTurn.Total - player.ExpensesThisTurn.Total;
						// Only real profit scores, and only while the player holds over 1000
						// money; half the profit is actually spent, e.g. profit 300 with
						// multiplier 2 costs 150 money and scores 300.
						if (profit > 0 && player.Money > 1000)
						{
							// transfer some profit into victory points:
							int deltafunds = profit / 2;
							player.SpendMoney(ExpenseSummary.Category.Unknown, deltafunds);

							score = deltafunds * vp.Multiplier;
						}
						break;
					// Booty and Followers score nothing here; they are scored through ScorePoints.
					case VictoryPoints.Area.Booty:
						break;
					case VictoryPoints.Area.Followers:

						break;
				}

				// Added rather than assigned, so points from ScorePoints earlier this turn are
				// kept.
				vp.ScoredThisTurn += score;
				vp.ScoredWholeGame += score;

				String section = "Victory Points\\" + vp.Condition.ToString();
				String record = score.ToString() + "\r\n";
				Monitor.ApendPlayerEventInfo(player, section, record);
			}
		}

		public int GetTotalThisTurn()
		{
			int totalPoints = 0;
			foreach (VictoryPoints vp in this)
			{
				totalPoints += vp.ScoredThisTurn;
			}
			return totalPoints;
		}

		public int GetTotal()
		{
			int totalPoints = 0;
			foreach (VictoryPoints vp in this)
			{
				totalPoints += vp.ScoredWholeGame;
			}
			return totalPoints;
		}

		/// <summary>
		/// Call before any victory points are calculated that use the scope of all players.
		/// </summary>
		public static void CalcGlobalModifiers()
		{
			// Calculate techs and population of all active players for the tech score
			int techs = 0, pop = 0;

			foreach (Player p in Game.players)
			{
				if (!p.Active)
				{
					continue;
				}
				foreach (Player.InventionRecord inv in p.Tech)
				{
					if (!inv.StartItem)
					{
						techs += inv.Item.AveragePoints;
					}
				}
				foreach (Colony a in Colony.ColoniesOf(p))
				{
					pop += a.TotalPopulation;
				}
			}
			// With no researched techs anywhere the previous multiplier is left unchanged,
			// avoiding a division by zero.
			if (techs > 0)
			{
				// Population per tech point across all active players, e.g. 10000 population and
				// 500 tech points give 20.
				techScoreMultiplier = (float)pop / (float)techs;
			}
		}
	}
}

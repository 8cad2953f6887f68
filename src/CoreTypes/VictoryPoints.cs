/*
 * Holds one scoring rule (an Area, an integer multiplier and a float parameter) together with its
 * running totals for this turn and for the whole game. Name and ToolTip look up a localized text
 * for each Area from StringDB, and fall back to "Unknown" for any other value. NameToArea does the
 * reverse, turning a saved name back into an Area.
 */
using System;

using Cydato;

using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.DebugAndTest;
using Armada2526.Campaign;

namespace Armada2526.CoreTypes
{
	[Serializable]
	class VictoryPoints
	{
		public enum Area
		{
			TotalPopulation,	// property of total population
			OwnPopulation,
			TotalHappyPopulation,// property of total happy population
			OwnHappyPopulation,	
			EnemyKilled,		// Get property of destroyed ships
			Technology,			// Get property of tech
			Glory,				// Get property of glory
			Profit,				// (income-expenses)/Profit
			Booty,				// Get property of booty, that gives grandeur
			Followers,			// Get property of followers
			Assimilation,		// Get property of total lost pop due to assimilation

			/// <summary>
			/// Num counts the areas and is not itself a scoring area; NameToArea loops up to it, so
			/// a new area must be declared before Num or it can never be parsed.
			/// </summary>
			Num
		}

		public VictoryPoints(Area condition, int mult, float param)
		{
			Condition = condition;
			Multiplier = mult;
			Parameter = param;
		}

		/// <summary>
		/// Copies only the rule; ScoredThisTurn and ScoredWholeGame of the copy start at the int
		/// default of zero.
		/// </summary>
		public VictoryPoints(VictoryPoints v):this(v.Condition,v.Multiplier,v.Parameter)
		{

		}

		public Area Condition { get; private set; }
		public int Multiplier { get; private set; }
		public float Parameter { get; private set; }	// e.g population/5 -> 5
		public int ScoredThisTurn { get; set; }
		public int ScoredWholeGame { get; set; }


		public string Name
		{
			get
			{
				switch (Condition)
				{
					case Area.TotalPopulation: return StringDB.LOC[1316];
					case Area.OwnPopulation: return StringDB.LOC[1317];
					case Area.TotalHappyPopulation: return StringDB.LOC[1318];
					case Area.OwnHappyPopulation: return StringDB.LOC[1319];
					case Area.EnemyKilled: return StringDB.LOC[1320];
					case Area.Technology: return StringDB.LOC[1321];
					case Area.Glory: return StringDB.LOC[1322];
					case Area.Profit: return StringDB.LOC[1323];
					case Area.Booty: return StringDB.LOC[1324];
					case Area.Followers: return StringDB.LOC[1325];
					case Area.Assimilation: return StringDB.LOC[1736];
					default: return "Unknown";
				}
			}
		}

		public string ToolTip
		{
			get
			{
				switch (Condition)
				{
					case Area.TotalPopulation: return StringDB.LOC[1326];
					case Area.OwnPopulation: return StringDB.LOC[1327];
					case Area.TotalHappyPopulation: return StringDB.LOC[1328];
					case Area.OwnHappyPopulation: return StringDB.LOC[1329];
					case Area.EnemyKilled:
						// A multiplier of zero or below selects the second EnemyKilled text.
						if (Multiplier > 0)
						{
							return StringDB.LOC[1330];
						}
						else
						{
							return StringDB.LOC[1331];
						}
					case Area.Technology: return StringDB.LOC[1332];
					case Area.Glory: return StringDB.LOC[1333];
					case Area.Profit: return StringDB.LOC[1334];
					case Area.Booty: return StringDB.LOC[1335];
					case Area.Followers: return StringDB.LOC[1336];
					case Area.Assimilation: return StringDB.LOC[1737];
					default: return "Unknown";
				}
			}
		}

		public static Area NameToArea(String name)
		{
			// Linear search that compares enum names exactly and is case-sensitive: "Profit"
			// returns Area.Profit, while "Num" or an unknown name falls through to the
			// ArgumentException, whose message ends with that name.
			for (Area area = Area.TotalPopulation; area < Area.Num; ++area)
			{
				if (area.ToString() == name)
					return area;
			}
			ArgumentException a = new ArgumentException(StringDB.LOC[1337] + name);
			throw a;
		}
	}
}

/*
 * Asks for air-superiority ships at a position, valued by a ProportionTracker built over a fixed
 * category mix and seeded with the player's existing ship power values. MatchShip accepts a ship
 * only when GetValue exceeds 66% of its construction cost. GetValue falls back to a stat formula
 * when there is no tracker.
 */
#region Using directives

using System;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;

#endregion

namespace Armada2526.CampaignAI
{
	[Serializable]
	class RequestBuildAirSuperiorityShips : RequestBuildShipsAt
	{
		/// <summary>
		/// Every instance shares this set, which the static constructor builds once; each new
		/// request wraps it in its own tracker.
		/// </summary>
		static ProportionSet standardProportionSet;

		public RequestBuildAirSuperiorityShips(Player p, SPos pos, float priority, float strengthNeeded, bool exclusive)
			: base(pos, priority, strengthNeeded, exclusive)
		{
			PropTracker = new ProportionTracker(standardProportionSet, p);
			PropTracker.CreateStartTotals(p.AIPlayer.ResourceManager.ExistingShipPowerValues);
		}

		static RequestBuildAirSuperiorityShips()
		{
			ProportionSet ps = new ProportionSet();
			ps.Add(ShipCategory.AirCombat, ShipSpeedCategory.Normal, 20);
			ps.Add(ShipCategory.AirAttack, ShipSpeedCategory.Normal, 15);
			ps.Add(ShipCategory.Carrier, ShipSpeedCategory.Normal, 5);
			ps.Add(ShipCategory.StandOffAirAttack, ShipSpeedCategory.Normal, 8);
			standardProportionSet = ps;
		}

		public override string RequestTypeName
		{
			get { return "Build Air Superiority Ships"; }
		}

		protected override bool MatchShip(AIProductionItem api)
		{
			ShipType st = api.Item as ShipType;
			float v = GetValue(st);
			// For example, a ship costing 300 needs a value above 198 to match.
			float ratio = v / st.ConstructionCost;
			if (ratio > .66f)
				return true;
			return false;
		}

		protected override float GetValue(ShipType st)
		{
			float v;
			if (PropTracker == null)
			{
				// The fallback weights attack by 1.5, halves ground attack and divides the total
				// by 3. With every cost-per-point at 1, attack 10, defence 6 and ground attack 4
				// give (15 + 6 + 2) / 3 ≈ 7.7.
				v = ShipType.CostPerAttackPoint * st.Attack * 1.5f;
				v += ShipType.CostPerDefencePoint * st.Defence;
				v += ShipType.CostPerGroundAttackPoint * st.GroundAttack / 2;
				v /= 3;
			}
			else
				v = PropTracker.GetBestPower(st);
			return v;
		}
	}
}

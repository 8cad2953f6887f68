/*
 * Asks for ground-attack ships at a position, valued by a ProportionTracker over a fixed category
 * mix and seeded with the player's existing ship power values. MatchShip accepts a ship only when
 * GetValue exceeds 66% of its construction cost. GetValue falls back to a stat formula when there
 * is no tracker.
 */
#region Using directives

using System;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;

#endregion

namespace Armada2526.CampaignAI
{
	[Serializable]
	class RequestBuildGroundAttackShips : RequestBuildShipsAt
	{
		/// <summary>
		/// Every instance shares this set, which the static constructor builds once.
		/// </summary>
		static ProportionSet standardProportionSet;

		public RequestBuildGroundAttackShips(Player p, SPos pos, float priority, float strengthNeeded, bool exclusive)
			: base(pos, priority, strengthNeeded, exclusive)
		{
			PropTracker = new ProportionTracker(standardProportionSet, p);
			PropTracker.CreateStartTotals(p.AIPlayer.ResourceManager.ExistingShipPowerValues);
		}

		static RequestBuildGroundAttackShips()
		{
			ProportionSet ps = new ProportionSet();
			ps.Add(ShipCategory.GroundAttack, ShipSpeedCategory.Normal, 20);
			ps.Add(ShipCategory.CarrierGroundAttack, ShipSpeedCategory.Normal, 5);
			ps.Add(ShipCategory.StandOffGroundAttack, ShipSpeedCategory.Normal, 8);
			ps.Add(ShipCategory.AsteroidAttack, ShipSpeedCategory.Normal, 2);
			ps.Add(ShipCategory.Infector, ShipSpeedCategory.Normal, 2);
			standardProportionSet = ps;
		}

		public override string RequestTypeName
		{
			get { return "Build Ground Attack Ships"; }
		}

		protected override bool MatchShip(AIProductionItem api)
		{
			ShipType st = api.Item as ShipType;
			float v = GetValue(st);
			// For example, a ship costing 150 needs a value above 99.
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
				// The fallback doubles ground attack and divides by 3, ignoring attack. With costs
				// per point of 1, defence 6 and ground attack 4 give (6 + 8) / 3 ≈ 4.7.
				v = ShipType.CostPerDefencePoint * st.Defence;
				v += ShipType.CostPerGroundAttackPoint * st.GroundAttack * 2;
				v /= 3;
			}
			else
				v = PropTracker.GetBestPower(st);
			return v;
		}
	}
}

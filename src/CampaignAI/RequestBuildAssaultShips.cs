/*
 * Requests n assault ships at a position as a non-exclusive request. The value left for each
 * further ship shrinks as earlier ships are counted against the total.
 */
#region Using directives

using System;
using Armada2526.CoreTypes;

#endregion

namespace Armada2526.CampaignAI
{
	[Serializable]
	class RequestBuildAssaultShips : RequestBuildNShipsAt
	{
		float value;
		int capacity = 1;

		public RequestBuildAssaultShips(SPos pos, int n, float totalValue)
			: base(pos, n, false)
		{
			value = totalValue;
		}

		protected override float GetValue(ShipType st)
		{
			// This counts allocations and completions alike, since both lower numberRequired in
			// the base class.
			int produced = Number - numberRequired;
			// For example, value 1000 with one ship counted at cost 200 leaves 800. A power value
			// of 150 gives a ratio of 0.75, so the result is 600.
			float fullCost = value - produced * st.ConstructionCost;
			float spv = PolicyManager.GetShipPowerValue(st, ShipCategory.AssaultShip, ShipSpeedCategory.Slow);
			float costRatio = spv / st.ConstructionCost;
			fullCost *= costRatio;
			return System.Math.Max(0, fullCost);
		}

		protected override bool MatchShip(AIProductionItem api)
		{
			ShipType st = api.Item as ShipType;
			// capacity stays at 1, so any assault ship with some transport capacity matches.
			return st.Has(CapabilityType.AssaultShip) && st.TransportCapacity >= capacity;
		}

		public override string RequestTypeName
		{
			get { return "Build Assault Ships"; }
		}

		public override string GetMonitorString(string derivedInfo)
		{
			string s = "Value " + value;
			return base.GetMonitorString(s + derivedInfo);
		}
	}
}

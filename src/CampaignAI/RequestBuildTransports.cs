/*
 * Requests n transports at a position as a non-exclusive request. The value left for each further
 * ship shrinks as earlier ships are counted against the total.
 */
#region Using directives

using System;
using Armada2526.CoreTypes;

#endregion

namespace Armada2526.CampaignAI
{
	[Serializable]
	class RequestBuildTransports : RequestBuildNShipsAt
	{
		float value;
		int capacity = 1;

		public RequestBuildTransports(SPos pos, int n, float totalValue)
			: base(pos, n, false)
		{
			value = totalValue;
		}

		protected override float GetValue(ShipType st)
		{
			int produced = Number - numberRequired;
			float fullCost = value - produced * st.ConstructionCost;
			// For example, with value 1000, one ship counted at cost 200 and a level-1 transport
			// cost of 100, the result is 800 × 0.5 = 400.
			float costRatio = ShipType.CostPerTransportLevel[capacity] / st.ConstructionCost;
			fullCost *= costRatio;
			return System.Math.Max(0, fullCost);
		}

		protected override bool MatchShip(AIProductionItem api)
		{
			ShipType st = api.Item as ShipType;
			// Any ship with some transport capacity matches; capacity is used only for pricing.
			return st.TransportCapacity > 0;
		}

		public override string RequestTypeName
		{
			get { return "Build Transports"; }
		}

		public override string GetMonitorString(string derivedInfo)
		{
			string s = "Value " + value;
			return base.GetMonitorString(s + derivedInfo);
		}
	}
}

/*
 * Requests a number of colony-founding ships of one exact capability level at a position, as an
 * exclusive request that splits its total value evenly per ship.
 */
#region Using directives

using System;
using Armada2526.CoreTypes;

#endregion

namespace Armada2526.CampaignAI
{
	[Serializable]
	class RequestBuildArkShips : RequestBuildNShipsAt
	{
		int Level;
		float valuePerShip;

		public RequestBuildArkShips(SPos pos, int number, int level, float value)
			: base(pos, number, true)
		{
			Level = level;
			// This is float division, so a number of 0 gives a non-finite value instead of an
			// exception.
			valuePerShip = value / number;
		}

		protected override float GetValue(ShipType st)
		{
			// Cheaper ships score higher. For example, 100 per ship, a level cost of 200 and a
			// construction cost of 250 give 80.
			float costRatio = ShipType.CostPerFoundColonyLevel[Level] / st.ConstructionCost;
			return valuePerShip * costRatio;
		}

		protected override bool MatchShip(AIProductionItem api)
		{
			ShipType st = api.Item as ShipType;
			return st.Capabilities.CapabilityLevel(Armada2526.CoreTypes.CapabilityType.FoundColony) == Level;
		}

		public override string RequestTypeName
		{
			get { return "Build ArkShips"; }
		}

		public override string GetMonitorString(string derivedInfo)
		{
			string s = "Level " + Level + " Value per ship " + valuePerShip;
			return base.GetMonitorString(s + derivedInfo);
		}
	}
}

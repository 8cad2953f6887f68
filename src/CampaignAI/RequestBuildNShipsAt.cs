/*
 * Adds a target position and travel time to a counted ship request. An item counts only if a ship
 * of its type can reach Pos within MaxTurns, and its value fades the later the ship would arrive,
 * counting production delay.
 */
#region Using directives

using System;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.Campaign;
using Armada2526.CampaignAI;

#endregion

namespace Armada2526.CampaignAI
{
	[Serializable]
	abstract class RequestBuildNShipsAt : RequestBuildShipsByNumber
	{
		protected SPos Pos;

		public RequestBuildNShipsAt(SPos pos, int n, bool exlusive)
			: base(n, exlusive)
		{
			Pos = pos;
			// By default the value is full for arrival within 1 turn and fades to nothing by turn
			// 6.
			MaxTurns = 6;
			WithinTurns = 1;
		}

		public int MaxTurns { get; set; }
		public int WithinTurns { get; set; }

		protected override float CalcValue(AIProductionItem api)
		{
			if (numberRequired == 0)
				return 0;
			ShipType st = api.Item as ShipType;
			// A negative count from TurnsToTarget is treated as unreachable.
			int tt = TurnsToTarget(api);
			if (tt < 0)
				return 0;
			tt += (int)api.Delay;
			if (tt > MaxTurns)
				return 0;
			float v = GetValue(st);
			float v2 = v;
			// With the defaults, arrival at turn 3 gives (6 - 3) / 6 = 0.5 of the value, and turn
			// 6 gives 0, which the base class treats as no interest.
			if (tt > WithinTurns)
				v2 *= ((float)MaxTurns - tt) / (float)(MaxTurns + 1 - WithinTurns);
			return v2;
		}

		protected abstract float GetValue(ShipType st);

		public override string RequestTypeName
		{
			get { return "Build Ships"; }
		}

		public override string GetMonitorString(string derivedInfo)
		{
			string s = "At " + Pos.LocationName + "   Num Required " + Number + "\r\n";
			return base.GetMonitorString(s + derivedInfo);
		}

		public override ProductionInterest IsInterested(AIProductionItem api)
		{
			// Passing store as false means only items that also pass the route check below are
			// added to PIList.
			ProductionInterest pi = base.IsInterested(api, false);
			if (pi == null)
				return null;
			int tt = TurnsToTarget(api);
			if (tt > MaxTurns || tt < 0)
				return null;
			PIList.Add(pi);
			return pi;
		}

		protected int TurnsToTarget(AIProductionItem api)
		{
			Player p = AIPlayer.Current.Player;
			int speed = (api.Item as ShipType).Speed;
			int dustCapLevel = p.Capabilities.CapabilityLevel(CapabilityType.DustNavigation);
			MoveCaps mc = new MoveCaps(speed, dustCapLevel);
			// The search excludes unstable wormholes, uses the ship's speed and the player's dust
			// navigation level, and is limited to MaxTurns.
			int turns = PathManager.GetTurns(api.Pos, Pos, AIPlayer.Current.Player, mc, MovePath.MovementRestriction.NoUnstableWormholes, MaxTurns); 
			return turns;
		}
	}
}

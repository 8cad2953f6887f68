/*
 * Tracks a request for a fixed number of ships through three counters. numberRequired falls on
 * each counted allocation and each completion, numberNotInProduction falls only when a counted
 * allocation was already in production, and Produced counts completions. IsInterested filters
 * items through the subclass's MatchShip and CalcValue. InformAllocated recounts and revalues
 * every stored interest, and ReInitialize restores numberRequired.
 */
#region Using directives

using System;
using Armada2526.CoreTypes;

#endregion

namespace Armada2526.CampaignAI
{
	[Serializable]
	abstract class RequestBuildShipsByNumber : ProductionRequestBase
	{
		protected int Number, numberRequired, numberNotInProduction;

		public RequestBuildShipsByNumber(int number, bool exlusive)
			: base(exlusive)
		{
			Number = number;
			numberRequired = number;
			numberNotInProduction = number;
		}

		protected abstract float CalcValue(AIProductionItem api);
		protected abstract bool MatchShip(AIProductionItem api);

		public int Produced { get; private set; }

		/// <summary>
		/// This depends only on completed ships, not on allocations.
		/// </summary>
		public int StillRequired { get { return Number - Produced; } }

		public override ProductionInterest IsInterested(AIProductionItem api)
		{
			return IsInterested(api, true);
		}

		protected virtual ProductionInterest IsInterested(AIProductionItem api, bool store)
		{
			// Each failed test returns null, meaning no interest in the item.
			if (api.Item.Category != ProductionItem.ProductionCategory.Ship)
				return null;
			if (!MatchShip(api))
				return null;
			if (numberRequired <= 0)
				return null;
			float v = CalcValue(api);
			if (v == 0)
				return null;
			ProductionInterest pi = new ProductionInterest(api, this, numberRequired, v, true);
			if (store)
				PIList.Add(pi);
			return pi;
		}

		public override void InformAllocated(AIProductionItem api, bool forThis)
		{
			base.InformAllocated(api, forThis);
			// An exclusive request counts only allocations made for it, while a non-exclusive one
			// counts every allocation it is told of.
			if (forThis || !Exclusive)
			{
				--numberRequired;
				if (api.InProduction)
					--numberNotInProduction;
				foreach (ProductionInterest pi in PIList)
				{
					float v = CalcValue(pi.AIProductionItem);
					// For example, with Number 3 and two allocations counted, each stored interest
					// is revalued with Number 1, and a third zeroes them all.
					if (v == 0 || numberRequired <= 0)
					{
						pi.Value = 0;
						pi.Number = 0;
					}
					else
					{
						pi.Value = v;
						pi.Number = numberRequired;
					}
				}
			}
		}

		public override void ReInitialize(bool forgetAllocated)
		{
			base.ReInitialize(forgetAllocated);
			// When forgetting allocations, the full Number is needed again. Otherwise only
			// allocations that were already in production stay counted.
			if (forgetAllocated)
				numberRequired = Number;
			else
				numberRequired = numberNotInProduction;
		}

		public override string RequestTypeName
		{
			get { return "Build Ships"; }
		}

		public override string GetMonitorString(string derivedInfo)
		{
			string s = "Number Required " + Number + "\r\n";
			return base.GetMonitorString(s + derivedInfo);
		}

		public override void ItemProduced(AIProductionItem aip, bool forThis)
		{
			base.ItemProduced(aip, forThis);
			++Produced;
			// A completion lowers numberRequired again, separately from any earlier allocation
			// decrement.
			--numberRequired;
		}
	}
}

/*
 * Base for attack plans that need a ship with a given capability at a minimum level, set by the
 * derived constructor. Gather and dispatch add the capability-specific proposal before calling the
 * base version. That makes it ThisTurnsActions[0], the action whose CanProceed result and phase
 * checks decide the plan. Both the abort test and the resource test fail when no ship meets the
 * capability level.
 */
using System;
using System.Collections.Generic;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;

namespace Armada2526.CampaignAI
{
	[Serializable]
	abstract  class PlanSpecialAttack : PlanAttack
	{
		protected CapabilityType neededCapability;
		protected int neededLevel;

		public PlanSpecialAttack(Colony target,float priority, bool immediateDispatch, float airStrengthNeeded)  : base(target, priority, immediateDispatch, airStrengthNeeded)
		{
			
		}
		public override bool ShouldAbort()
		{
			// Checked ahead of the base abort rules, so losing the last capable ship ends the plan
			// even if the rest of the fleet remains.
			if (!AssignedShips.Exists(s => s.Type.Level(neededCapability)>=neededLevel))
				return true;
			return base.ShouldAbort();
		}

		protected override bool HasSufficientResourcesToProceed(List<Ship> ships)
		{
			if (!ships.Exists(s => s.Type.Level(neededCapability)>=neededLevel))
				return false;
			return base.HasSufficientResourcesToProceed(ships);
		}


		protected override void GatherShips()
		{
			ProposedGatherShipsAction pga = new ProposedGatherShipsAction(Target, Priority, 1,0);
			pga.SetRequiredCapability(neededCapability, neededLevel);
			pga.ExternalProceedTest = CanProceed;
			AIPlayer.Current.AddProposedAction(pga);
			ThisTurnsActions.Add(pga);
			base.GatherShips();
		}
		protected override void DispatchShips()
		{
			ProposeCoordinatedSpecialAttack pa = new ProposeCoordinatedSpecialAttack(Target, Priority, AttackTurn - Game.CurrentTurn, 1);
			pa.SetRequiredCapability(neededCapability, neededLevel);
			pa.ExternalProceedTest = CanProceed;
			AIPlayer.Current.AddProposedAction(pa);
			ThisTurnsActions.Add(pa);
			base.DispatchShips();
		}
	}
}

/*
 * Plans a contamination attack on an enemy colony using a ship with the contamination capability
 * at any level. The plan is dropped once the colony is gone or the AI player has no usable
 * infection against it.
 */
using System;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;

namespace Armada2526.CampaignAI
{
	[Serializable]
	class ContaminationAttack : PlanSpecialAttack
	{
		public ContaminationAttack(Colony target,float priority, bool immediateDispatch, float airStrengthNeeded)  : base(target, priority, immediateDispatch, airStrengthNeeded)
		{
			neededCapability = CapabilityType.ContaminationAttack;
			neededLevel = 0;
		}
		public override string PlanName  
		{
			get { return "Contaminate Colony At " + Target.LocationName + " From  " + (ImmediateDispatch? "Anywhere " : SourceSquare.LocationName); }
		}
		public override bool ShouldAbort()
		{
			Colony c = Colony.GetColonyAt(Target);
			if (c == null)
				return true;
			// The infection check runs before the capability and war checks inherited from the
			// base classes.
			if (InfectionType.GetUsableInfections(AIPlayer.Current.Player, c, false).Count == 0)
				return true;
			return base.ShouldAbort();
		}
	}
}

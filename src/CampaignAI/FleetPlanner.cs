using System;
using System.Collections.Generic;
using Armada2526.Campaign;
using Armada2526.CoreGame;

namespace Armada2526.CampaignAI
{
	/// <summary>
	/// Follows one larger fleet of the AI from turn to turn through the AiTag it gives the fleet,
	/// and keeps the attack target the fleet is meant for, so that ships can be built to make up
	/// what the fleet lacks for it.
	/// </summary>
	[Serializable]
	internal class FleetPlanner
	{
		/// <summary>
		/// The next tag to hand out; saved with the game.
		/// </summary>
		internal static uint nextAiTag = 1;

		[NonSerialized]
		Fleet fleet;

		public FleetPlanner(Fleet f)
		{
			AiTag = nextAiTag++;
			f.AiTag = AiTag;
			Fleet = f;
		}

		public uint AiTag { get; private set; }

		/// <summary>
		/// The fleet, bound again every turn. Binding a fleet reviews the target.
		/// </summary>
		public Fleet Fleet
		{
			get { return fleet; }
			set
			{
				fleet = value;
				if (fleet != null)
				{
					ChooseTarget();
				}
			}
		}

		public AttackManager.AttackTarget AttackTarget { get; private set; }

		/// <summary>
		/// True once the fleet is under way to its target, or there.
		/// </summary>
		public bool MoveToTarget
		{
			get { return AttackTarget != null && fleet != null && fleet.Destination == AttackTarget.Pos; }
		}

		public float AirToAirStrength
		{
			get { return fleet == null ? 0 : PolicyManager.GetValueAsAirToAir(fleet); }
		}

		public float GroundAttackStrength
		{
			get { return fleet == null ? 0 : PolicyManager.GetValueAsGroundAttack(fleet); }
		}

		/// <summary>
		/// Priority of the ships this fleet needs: half the worth of its target, as for gathering
		/// attackers.
		/// </summary>
		public float PriorityToKeepShips
		{
			get { return AttackTarget == null ? 0 : AttackTarget.Priority / 2; }
		}

		/// <summary>
		/// Keeps the target while the attack manager still lists it. Otherwise the best target
		/// within reach is taken, its priority weighed down by distance.
		/// </summary>
		private void ChooseTarget()
		{
			Player player = fleet.Player;
			List<AttackManager.AttackTarget> targets = player.AIPlayer.MilitaryManager.AttackManager.AttackTargets;

			if (AttackTarget != null)
			{
				AttackManager.AttackTarget current = targets.Find(x => x.Pos == AttackTarget.Pos);
				if (current != null)
				{
					AttackTarget = current;
					return;
				}
			}

			AttackManager.AttackTarget best = null;
			float bestScore = 0;
			foreach (AttackManager.AttackTarget t in targets)
			{
				if (!player.MovementMask.Allowed(t.Pos))
					continue;
				float score = t.Priority / (1 + StarMap.DistanceInSquares(fleet.Pos, t.Pos));
				if (score > bestScore)
				{
					best = t;
					bestScore = score;
				}
			}
			AttackTarget = best;
		}
	}
}

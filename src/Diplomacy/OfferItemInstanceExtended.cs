/*
 * More offer items: agreeing to attack a third player, ending a general embargo, exporting one
 * trade item, and a joint embargo against a third player. Each Execute turns the item into one or
 * more obligations registered with Game.Diplomacy. The items that change trade also recalculate
 * trade routes and refresh the map when a human player is one of the parties. Players are saved by
 * index into Game.players instead of by reference.
 */
using System;
using System.Collections.Generic;
using Armada2526.CoreGame;
using Cydato;
using Armada2526.Campaign;
using Armada2526.CoreTypes;

namespace Armada2526.Diplomacy
{
	#region comon diplo obligations
    [Serializable]
	class InstanceAgreeAttack : OfferItemInstance
	{
        /// <summary>
        /// Only _targetIndex is saved. The getter fills _target from Game.players on first use
        /// after a load.
        /// </summary>
        [NonSerialized]
		Player _target;
		int _targetIndex;
		public int Turns;

		public InstanceAgreeAttack(Player target, int turns, Player giver, Player receiver) :
			base(giver, receiver)
		{
			Target = target;
			Turns = turns;
		}
		public Player Target
		{
			get 
            {
                if (_target == null)
                    _target = Game.players[_targetIndex];
                return _target; 
            }
			set 
            {
				_target = value;
				_targetIndex = _target.Index;
			}
		}
		public override string Text
		{
			get 
			{
				return string.Format(StringDB.LOC[1423], Target.ShortName, Turns);
			}
		}
		/// <summary>
		/// The obligation ends at CurrentTurn + Turns. For example, turn 40 with 10 turns gives
		/// turn 50.
		/// </summary>
		public override void Execute(Negotiation neg)
		{
			ObligationAttack o = new ObligationAttack(Giver, Receiver, Target, Game.CurrentTurn + Turns, neg);
			Game.Diplomacy.AddObligation(o);
		}
		protected override string GetToolTip()
		{
			return MakeToolTip(StringDB.LOC[1424], false);
		}
		/// <summary>
		/// Rejects a second attack agreement against the same target on the same side, checking the
		/// demand list or the offer list as isDemand chooses.
		/// </summary>
		public override bool AllowedInOffer(Negotiation neg, bool isDemand)
		{
			List<OfferItemInstance> items = isDemand ? neg.ItemsDemanded : neg.ItemsOffered;
			if (items.Exists(delegate (OfferItemInstance x) { return x is InstanceAgreeAttack && (x as InstanceAgreeAttack).Target == this.Target; }))
				return false;
			return base.AllowedInOffer(neg, isDemand);
		}
		public override Comparison Compare(OfferItemInstance other)
		{
			if (other.GetType() != this.GetType())
				return Comparison.NEquiv;
			if ((other as InstanceAgreeAttack).Target != this.Target)
				return Comparison.NEquiv;
			if ((other as InstanceAgreeAttack).Turns != this.Turns)
				return Comparison.NEquiv;
			return Comparison.Equal;
		}
	}

	[Serializable]
	class InstanceEndEmbargo : OfferItemInstance
	{
		public int Turns;
		
		public InstanceEndEmbargo(int turns, Player giver, Player receiver) : 
			base(giver, receiver)
		{
			Turns = turns;
		}
		public override string Text
		{
			get 
			{
                return string.Format(StringDB.LOC[2019], Turns);
			}
		}
        /// <summary>
        /// Lifts the general embargo from Giver to Receiver, then records a trade obligation with
        /// no specific item for Turns turns.
        /// </summary>
        public override void Execute(Negotiation neg)
        {
            Game.Diplomacy.SetGeneralEmbargo(Giver, Receiver, false);
			Game.Diplomacy.AddObligation(new ObligationTrade(Giver, Receiver, neg, null, Turns));
			if (Giver.Human || Receiver.Human)
			{
                Trade.RecalcDirtyRoutes();
				Game.MainGamePanel.sMapViewer.RefreshTradeRoutes();
			}
        }
        /// <summary>
        /// The longer duration ranks higher. For example, this item at 10 turns against another at
        /// 5 turns gives Greater.
        /// </summary>
        public override Comparison Compare(OfferItemInstance other)
        {
			if (other.GetType() != this.GetType())
				return Comparison.NEquiv;
			int turns = (other as InstanceEndEmbargo).Turns;
			if (turns < Turns) return Comparison.Greater;
			if (turns == Turns) return Comparison.Equal;
			return Comparison.Less;
		}
		protected override string GetToolTip()
		{
			return MakeToolTip(string.Format(StringDB.LOC[2015], Turns), false);
		}
		public override bool AllowedInOffer(Negotiation neg, bool isDemand)
		{
			return base.AllowedInOffer(neg, isDemand);
		}
	}



	[Serializable]
	class InstanceExportItem : OfferItemInstance
	{
		public int Turns;
		public Trade.TradeItem Item;
		public InstanceExportItem(Trade.TradeItem item, int turns, Player giver, Player receiver)
            : base(giver, receiver)
		{
			Turns = turns;
			Item = item; 
		}
		public override string Text
		{
			get
			{
                return string.Format(StringDB.LOC[2018], Item.Name, Turns);
			}
		}
		public override void Execute(Negotiation neg)
		{
			// Lifts the embargo for this one trade item only, then records a trade obligation for
			// that item.
			Game.Diplomacy.SetEmbargo(Giver, Receiver, Item, false);
			Game.Diplomacy.AddObligation(new ObligationTrade(Giver, Receiver, neg, Item, Turns));
			if (Giver.Human || Receiver.Human)
			{
                Trade.RecalcDirtyRoutes();
				Game.MainGamePanel.sMapViewer.RefreshTradeRoutes();
			}
		}
		/// <summary>
		/// Both items must be for the same trade item; after that they are ranked by duration, as
		/// in InstanceEndEmbargo.
		/// </summary>
		public override Comparison Compare(OfferItemInstance other)
		{
			if (other.GetType() != this.GetType()) return Comparison.NEquiv;
			if ((other as InstanceExportItem).Item != this.Item) return Comparison.NEquiv;
			int turns = (other as InstanceExportItem).Turns;
			if (turns < Turns) return Comparison.Greater;
			if (turns == Turns) return Comparison.Equal;
			return Comparison.Less;
		}
		protected override string GetToolTip()
		{
			return MakeToolTip(StringDB.LOC[2013], false);
		}
	}

	[Serializable]
	class InstanceEmbargo : OfferItemInstance
	{
		/// <summary>
		/// Only the index is stored, and Target looks the player up in Game.players on every read.
		/// </summary>
		int targetIndex;
		public int Turns;

		public InstanceEmbargo(Player target, int turns, Player giver, Player receiver) :
			base(giver, receiver)
		{
			Target = target;
			Turns = turns;
		}
		public Player Target
		{
			get 
			{
				return Game.players[targetIndex]; 
			}
			set 
			{
				targetIndex = value.Index;
			}
		}
		public override string Text
		{
			get 
			{
				return string.Format(StringDB.LOC[2020], Target.ShortName);
			}
		}
		/// <summary>
		/// Both parties place a general embargo on Target. Then a linked pair of reciprocal
		/// obligations, one for each direction, is registered.
		/// </summary>
		public override void Execute(Negotiation neg)
		{
			Game.Diplomacy.SetGeneralEmbargo(Giver, Target, true);
			Game.Diplomacy.SetGeneralEmbargo(Receiver, Target, true);

			ObligationEmbargo o1 = new ObligationEmbargo(Giver, Receiver, neg, Target, Turns);
			ObligationEmbargo o2 = new ObligationEmbargo(Receiver, Giver, neg, Target, Turns);
			o1.RecipricalObligation = o2;
			o2.RecipricalObligation = o1;
			Game.Diplomacy.AddObligation(o1);
			Game.Diplomacy.AddObligation(o2);

			if (Giver.Human || Receiver.Human)
			{
                Trade.RecalcDirtyRoutes();
				Game.MainGamePanel.sMapViewer.RefreshTradeRoutes();
			}
		}
		/// <summary>
		/// Equal only when both the target and the duration match exactly; a different duration is
		/// NEquiv, not ranked.
		/// </summary>
		public override Comparison Compare(OfferItemInstance other)
		{
			if (other.GetType() != this.GetType())
				return Comparison.NEquiv;
			if ((other as InstanceEmbargo).Target != Target)
				return Comparison.NEquiv;
			if ((other as InstanceEmbargo).Turns != Turns)
				return Comparison.NEquiv;
			return Comparison.Equal;
		}
		protected override string GetToolTip()
		{
			return MakeToolTip(string.Format(StringDB.LOC[2022], Turns, Target.ShortName), false);
		}
		public override bool MutualObligation
		{
			get
			{
				return true;
			}
		}
		public override bool AllowedInOffer(Negotiation neg, bool isDemand)
		{
			return base.AllowedInOffer(neg, isDemand);
		}
	}	
	#endregion
}

using System;
using System.Collections.Generic;
using Cydato;
using Armada2526.Campaign;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.Diplomacy;

namespace Armada2526.CampaignAI
{
	/// <summary>
	/// Values offer items for one player, answers the offers made to it and balances the offers it
	/// makes. Every value is in money. The value of an item is what the player gains when it is
	/// carried out, the cost what the player loses; an item binding both sides (peace, pacts,
	/// buildings) can have both.
	/// </summary>
	[Serializable]
	class Negotiator
	{
		/// <summary>
		/// Cost of an item the player will not hand over at any price.
		/// </summary>
		public const float Refused = 1000000f;

		/// <summary>
		/// Turns over which lasting items (trade, upkeep, open-ended payments) are counted.
		/// </summary>
		const int Horizon = 20;
		/// <summary>
		/// A war is weighed over at least this many turns.
		/// </summary>
		const int MinWarTurns = 10;
		/// <summary>
		/// Share of an enemy's force that its threat costs per turn.
		/// </summary>
		const float DangerRate = 0.05f;
		/// <summary>
		/// Share of a colony's value that being free to attack it is worth per turn.
		/// </summary>
		const float OpportunityRate = 0.02f;
		const float StarInfoValue = 20f;
		/// <summary>
		/// Counter-offers made before a deal is declined instead.
		/// </summary>
		const int MaxRounds = 3;
		/// <summary>
		/// Share of a deal's surplus that an offer leaves to the other side.
		/// </summary>
		const float TheirShare = 0.25f;
		const int PaymentTurns = 10;
		const int FavourInterval = 20;
		const int MaxTechAdded = 2;

		Player player;
		RelationshipManager relations;

		public Negotiator(AIPlayer owner, RelationshipManager rm)
		{
			player = owner.Player;
			relations = rm;
		}

		#region Answering offers

		/// <summary>
		/// The answer of this player, the listener, to neg.
		/// </summary>
		public Response RespondToOffer(Negotiation neg)
		{
			Player other = neg.Proposer;

			if (neg.Status == Negotiation.StatusType.Unititialized)
			{
				return new Response(Response.ResponseType.End, Speech.NothingOfValue(player));
			}

			if (neg.Status == Negotiation.StatusType.AskingOpinion)
			{
				InstancePlayerOpinion op = (InstancePlayerOpinion)neg.ItemsDemanded[0];
				string text;
				relations.GiveOpinion(other, op.Target, out text);
				return new Response(Response.ResponseType.End, text);
			}

			if (!KeyItemsIncluded(neg))
			{
				return new Response(Response.ResponseType.Decline, Speech.KeyItemNotIncluded(player));
			}

			float gain = Gain(neg, player, true);
			bool refused = neg.ItemsDemanded.Exists(x => Value(player, x, true, true) >= Refused);

			switch (neg.Status)
			{
				case Negotiation.StatusType.Gift:
					return RespondToGift(gain);
				case Negotiation.StatusType.Demand:
					return RespondToDemand(neg, gain, refused);
				case Negotiation.StatusType.AskingPrice:
					return RespondToAskingPrice(neg, refused);
				case Negotiation.StatusType.AskingForOffer:
					return RespondToAskingForOffer(neg, gain);
				default:
					return RespondToTrade(neg, gain, refused);
			}
		}

		/// <summary>
		/// A gift is taken when it is worth something to us. One worth less than a twentieth of a
		/// turn's income is an insult.
		/// </summary>
		private Response RespondToGift(float gain)
		{
			if (gain <= 0)
			{
				return new Response(Response.ResponseType.Decline, Speech.DeclineGift(player, Speech.Hint.NoValue));
			}
			if (gain < player.ExpectedIncome() / 20f)
			{
				return new Response(Response.ResponseType.Decline, Speech.DeclineGift(player, Speech.Hint.Insulted));
			}
			return new Response(Response.ResponseType.Accept, Speech.AcceptGift(player));
		}

		/// <summary>
		/// Something is asked for nothing. It is given when it costs no more than the style of the
		/// demand allows; otherwise a plain demand or a favour gets a price instead.
		/// </summary>
		private Response RespondToDemand(Negotiation neg, float gain, bool refused)
		{
			Speech.Hint hint;
			float allowance = StyleAllowance(neg, out hint);

			if (!refused && gain + allowance >= 0)
			{
				return new Response(Response.ResponseType.Accept, Speech.AcceptDemand(player, hint));
			}

			if (!refused && neg.NumRounds < MaxRounds &&
				(neg.OfferStyle == Negotiation.OfferStyleType.Normal || neg.OfferStyle == Negotiation.OfferStyleType.Favor))
			{
				Negotiation counter = MakeCounter(neg, hint);
				if (counter != null)
				{
					return new Response(counter, Speech.CounterDemand(player, hint));
				}
			}

			return new Response(Response.ResponseType.Decline, Speech.DeclineDemand(player, hint));
		}

		/// <summary>
		/// Items are asked for and a price is wanted: the counter names what we want for them.
		/// </summary>
		private Response RespondToAskingPrice(Negotiation neg, bool refused)
		{
			if (refused)
			{
				return new Response(Response.ResponseType.Decline, Speech.ImpossibleDemand(player));
			}

			Negotiation counter = MakeCounter(neg, Speech.Hint.None);
			if (counter == null)
			{
				return new Response(Response.ResponseType.Decline, Speech.DeclineGivePrice(player));
			}
			return new Response(counter, Speech.GivePrice(player));
		}

		/// <summary>
		/// Items are offered and we are asked what we would give for them.
		/// </summary>
		private Response RespondToAskingForOffer(Negotiation neg, float gain)
		{
			if (gain <= 0)
			{
				return new Response(Response.ResponseType.Decline, Speech.NothingOfValue(player));
			}

			Negotiation counter = MakeCounter(neg, Speech.Hint.None);
			if (counter == null)
			{
				return new Response(Response.ResponseType.Decline, Speech.NothingOfValue(player));
			}
			return new Response(counter, Speech.RespondToAskForOffer(player));
		}

		/// <summary>
		/// An exchange is accepted when it leaves us no worse off, allowing for its style. Otherwise
		/// it is countered while rounds remain, except an ultimatum, which is taken or left.
		/// </summary>
		private Response RespondToTrade(Negotiation neg, float gain, bool refused)
		{
			Speech.Hint hint;
			float allowance = StyleAllowance(neg, out hint);

			if (!refused && gain + allowance >= 0)
			{
				// Ending a back-and-forth over our own offer answers in the style of that offer.
				if (neg.Previous != null)
				{
					return new Response(Response.ResponseType.Accept,
						Speech.GetAIEndsNeg(player, Response.ResponseType.Accept, neg.PreviousStyle));
				}
				return new Response(Response.ResponseType.Accept, Speech.AcceptOffer(player, hint));
			}

			if (neg.OfferStyle != Negotiation.OfferStyleType.Ultimatum && neg.NumRounds < MaxRounds)
			{
				Negotiation counter = MakeCounter(neg, hint);
				if (counter != null)
				{
					return new Response(counter, Speech.CounterOffer(player, hint));
				}
			}

			if (hint == Speech.Hint.None || hint == Speech.Hint.Favor)
			{
				hint = DeclineHint(neg, refused, hint);
			}
			if (neg.Previous != null && hint == Speech.Hint.None)
			{
				return new Response(Response.ResponseType.Decline,
					Speech.GetAIEndsNeg(player, Response.ResponseType.Decline, neg.PreviousStyle));
			}
			return new Response(Response.ResponseType.Decline, Speech.DeclineOffer(player, hint));
		}

		/// <summary>
		/// How much of a loss the style of the offer makes us bear. A favour is granted to a player
		/// we like, at most once every FavourInterval turns. A threat or an ultimatum is given in to
		/// only when the proposer can hurt us and we trust it to leave us alone afterwards.
		/// </summary>
		private float StyleAllowance(Negotiation neg, out Speech.Hint hint)
		{
			Player other = neg.Proposer;
			float income = Math.Max(player.ExpectedIncome(), 1);

			hint = Speech.Hint.None;
			switch (neg.OfferStyle)
			{
				case Negotiation.OfferStyleType.Favor:
				{
					hint = Speech.Hint.Favor;
					Relationship r = relations.Relationships[other.Index];
					if (r.LastFavourTurn > 0 && Game.CurrentTurn - r.LastFavourTurn < FavourInterval)
					{
						return 0;
					}
					if (r.Likes <= 0)
					{
						return 0;
					}
					// For example liking 0.5 and an income of 200 allow a loss of 500.
					return (float)(r.Likes * income * 5);
				}
				case Negotiation.OfferStyleType.Threat:
				case Negotiation.OfferStyleType.Ultimatum:
				{
					bool ultimatum = neg.OfferStyle == Negotiation.OfferStyleType.Ultimatum;
					hint = ultimatum ? Speech.Hint.Ultimatum : Speech.Hint.Threat;

					// A threat is weighed against the forces at hand; an ultimatum, which means
					// war when refused, against economy as well.
					if (!relations.CareAboutWar(other, !ultimatum))
					{
						hint = Speech.Hint.CantHurtUs;
						return 0;
					}
					if (relations.GetTrust(other) < -0.3)
					{
						hint = Speech.Hint.NoTrustThreat;
						return 0;
					}
					return ForceAgainst(other) * (ultimatum ? 0.5f : 0.25f);
				}
			}
			return 0;
		}

		/// <summary>
		/// The reason given for declining when the style gave none.
		/// </summary>
		private Speech.Hint DeclineHint(Negotiation neg, bool refused, Speech.Hint hint)
		{
			Player other = neg.Proposer;

			if (refused)
			{
				// Refusing a treaty or a war promise means we want our hands free.
				if (neg.ItemsDemanded.Exists(x => (x is InstanceNonAggression || x is InstanceDefensiveAlliance ||
					x is InstanceAgreeAttack || x is InstanceMakePeace) && Value(player, x, true, true) >= Refused))
				{
					return Speech.Hint.DontWantToBeConstrained;
				}
			}

			float offered = 0;
			foreach (OfferItemInstance oi in neg.ItemsOffered)
			{
				offered += Value(player, oi, false, true);
			}
			if (offered <= 0)
			{
				return Speech.Hint.NoValue;
			}
			if (relations.GetTrust(other) < -0.3)
			{
				return Speech.Hint.Distrust;
			}
			if (relations.GetLiking(other) < -0.5)
			{
				return Speech.Hint.VeryUnfriendly;
			}
			return hint;
		}

		/// <summary>
		/// Builds our counter to neg with the roles swapped, balanced for us. Returns null when no
		/// counter leaves us better than nothing.
		/// </summary>
		private Negotiation MakeCounter(Negotiation neg, Speech.Hint hint)
		{
			Negotiation counter = new Negotiation(neg);
			counter.Gift = false;

			BalanceOffer(counter);

			if (counter.Status == Negotiation.StatusType.Unititialized)
			{
				return null;
			}
			if (Gain(counter, player, true) < 0)
			{
				return null;
			}

			counter.Message = Speech.GetCounterOfferText(player, hint);
			return counter;
		}

		/// <summary>
		/// Every key item of the negotiation chain must be met by an item on either side that is
		/// equal to it or greater.
		/// </summary>
		private static bool KeyItemsIncluded(Negotiation neg)
		{
			foreach (OfferItemInstance key in neg.KeyItems)
			{
				if (!neg.ItemsOffered.Exists(x => Covers(x, key)) && !neg.ItemsDemanded.Exists(x => Covers(x, key)))
				{
					return false;
				}
			}
			return true;
		}

		private static bool Covers(OfferItemInstance item, OfferItemInstance key)
		{
			if (item == key)
			{
				return true;
			}
			Comparison c = item.Compare(key);
			return c == Comparison.Equal || c == Comparison.Greater;
		}

		private static bool IsKeyItem(Negotiation neg, OfferItemInstance item)
		{
			return neg.KeyItems.Exists(k => Covers(item, k));
		}

		#endregion

		#region Building offers

		/// <summary>
		/// Adjusts neg, proposed by this player, so that it is worth having for us and, as far as we
		/// can judge, for the listener. Items we refuse to give are taken out, technology is added
		/// when the deal as a whole is worth too little, and money settles the rest so that the
		/// listener keeps TheirShare of the surplus. Key items are never removed.
		/// </summary>
		public void BalanceOffer(Negotiation neg)
		{
			Player other = neg.Listener;

			foreach (OfferItemInstance oi in neg.ItemsOffered.ToArray())
			{
				if (!IsKeyItem(neg, oi) && Value(player, oi, true, true) >= Refused)
				{
					RemoveItem(neg, oi);
				}
			}
			foreach (OfferItemInstance oi in neg.ItemsDemanded.ToArray())
			{
				if (!IsKeyItem(neg, oi) && Value(other, oi, true, false) >= Refused)
				{
					RemoveItem(neg, oi);
				}
			}

			// money is settled afresh below
			foreach (OfferItemInstance oi in neg.ItemsOffered.ToArray())
			{
				if ((oi is InstanceSinglePayment || oi is InstanceRegularPayment) && !IsKeyItem(neg, oi))
				{
					RemoveItem(neg, oi);
				}
			}
			foreach (OfferItemInstance oi in neg.ItemsDemanded.ToArray())
			{
				if ((oi is InstanceSinglePayment || oi is InstanceRegularPayment) && !IsKeyItem(neg, oi))
				{
					RemoveItem(neg, oi);
				}
			}

			float ours = Gain(neg, player, true);
			float theirs = Gain(neg, other, false);

			// Technology is worth more to who gets it than it costs who gives it, so it can make a
			// deal that is worth too little as a whole worth having.
			for (int n = 0; n < MaxTechAdded && (ours + theirs < 0 || ours < 0); n++)
			{
				bool added;
				if (ours < theirs)
				{
					added = AddTechFrom(neg, other, player);
				}
				else
				{
					added = AddTechFrom(neg, player, other);
				}
				if (!added)
				{
					break;
				}
				ours = Gain(neg, player, true);
				theirs = Gain(neg, other, false);
			}

			// What the listener pays us; negative when we pay.
			float surplus = ours + theirs;
			float transfer;
			if (surplus > 0)
			{
				transfer = theirs - surplus * TheirShare;
			}
			else
			{
				// No split leaves both better off; at least we lose nothing.
				transfer = Math.Max(-ours, 0);
			}

			if (transfer >= 1)
			{
				AddPayment(neg, other, player, (int)transfer, other.ExpectedIncome() / 3);
			}
			else if (transfer <= -1)
			{
				AddPayment(neg, player, other, (int)-transfer, player.ExpectedIncome() / 4);
			}

			neg.Update();
		}

		/// <summary>
		/// Adds a payment of amount from giver to receiver: a single payment as far as the
		/// giver's treasury goes and a regular payment over PaymentTurns turns for the rest, at
		/// most maxPerTurn a turn.
		/// </summary>
		private static void AddPayment(Negotiation neg, Player giver, Player receiver, int amount, int maxPerTurn)
		{
			List<OfferItemInstance> side = (giver == neg.Proposer) ? neg.ItemsOffered : neg.ItemsDemanded;

			int single = Math.Min(amount, Math.Max(giver.Money, 0));
			if (single > 0)
			{
				side.Add(new InstanceSinglePayment(single, giver, receiver));
			}

			int perTurn = Math.Min((amount - single) / PaymentTurns, maxPerTurn);
			if (perTurn > 0)
			{
				side.Add(new InstanceRegularPayment(perTurn, PaymentTurns, giver, receiver));
			}
		}

		/// <summary>
		/// Adds the technology of giver that leaves the most surplus, its value to receiver less
		/// its cost to giver, when that is positive. Returns false when there is none.
		/// </summary>
		private bool AddTechFrom(Negotiation neg, Player giver, Player receiver)
		{
			List<TechnologyItem> techs = giver.GetTechCanOffer(giver == player);
			techs = TechnologyItem.CanAcquire(receiver, techs);
			techs = giver.AIPlayer.Relations.PreparedToOfferTech(techs, receiver);
			techs.RemoveAll(t => neg.ItemsOffered.Exists(x => x is InstanceGiveTechnology && (x as InstanceGiveTechnology).Item == t) ||
				neg.ItemsDemanded.Exists(x => x is InstanceGiveTechnology && (x as InstanceGiveTechnology).Item == t));

			TechnologyItem best = null;
			float bestSurplus = 0;
			foreach (TechnologyItem t in techs)
			{
				float surplus = TechValue(receiver, t) - TechCost(giver, receiver, t, giver == player);
				if (surplus > bestSurplus)
				{
					best = t;
					bestSurplus = surplus;
				}
			}

			if (best == null)
			{
				return false;
			}

			InstanceGiveTechnology gt = new InstanceGiveTechnology(best, giver, receiver);
			if (giver == neg.Proposer)
			{
				neg.ItemsOffered.Add(gt);
			}
			else
			{
				neg.ItemsDemanded.Add(gt);
			}
			return true;
		}

		private static void RemoveItem(Negotiation neg, OfferItemInstance oi)
		{
			// Items binding both sides stand in both lists.
			neg.ItemsOffered.Remove(oi);
			neg.ItemsDemanded.Remove(oi);
		}

		#endregion

		#region Attitude

		/// <summary>
		/// Called when a negotiation this player took part in is accepted. What the other side gave
		/// makes it liked, a present most of all; giving in to a threat or an ultimatum is resented
		/// and a favour done for us is remembered kindly.
		/// </summary>
		public void AdjustAttitudeForAcceptance(Negotiation neg)
		{
			bool weProposed = neg.Proposer == player;
			Player other = weProposed ? neg.Listener : neg.Proposer;

			float gain = Gain(neg, player, false);
			float scale = Math.Max(player.ExpectedIncome(), 100);

			if (gain > 0)
			{
				// A present of a turn's income raises liking by 0.05; trades by less.
				double rate = (neg.Status == Negotiation.StatusType.Gift && !weProposed) ? 0.05 : 0.02;
				double amount = Math.Min(gain / scale * rate, Relationship.LikesToValue(Feeling.Large));
				relations.IncreaseLiking(other, amount);
			}

			if (!weProposed)
			{
				if (neg.OfferStyle == Negotiation.OfferStyleType.Ultimatum)
				{
					relations.ReduceLiking(other, Feeling.Medium);
				}
				else if (neg.OfferStyle == Negotiation.OfferStyleType.Threat)
				{
					relations.ReduceLiking(other, Feeling.Small);
				}
			}
			else if (neg.OfferStyle == Negotiation.OfferStyleType.Favor)
			{
				relations.IncreaseLiking(other, Feeling.Small);
			}
		}

		#endregion

		#region Valuing items

		/// <summary>
		/// What p gains from neg when it is carried out: the value of what p receives less the cost
		/// of what p gives. An item in both lists counts both ways.
		/// </summary>
		private float Gain(Negotiation neg, Player p, bool useRelationship)
		{
			List<OfferItemInstance> received = (neg.Proposer == p) ? neg.ItemsDemanded : neg.ItemsOffered;
			List<OfferItemInstance> given = (neg.Proposer == p) ? neg.ItemsOffered : neg.ItemsDemanded;

			float gain = 0;
			foreach (OfferItemInstance oi in received)
			{
				gain += Value(p, oi, false, useRelationship);
			}
			foreach (OfferItemInstance oi in given)
			{
				gain -= Value(p, oi, true, useRelationship);
			}
			return gain;
		}

		/// <summary>
		/// The value or cost of oi in the eyes of p, asked of p's own negotiator.
		/// </summary>
		private float Value(Player p, OfferItemInstance oi, bool cost, bool useRelationship)
		{
			if (p == player)
			{
				return ValueItem(oi, p, cost, useRelationship);
			}
			return cost ? p.AIPlayer.Relations.GetItemCost(oi, useRelationship) : p.AIPlayer.Relations.GetItemValue(oi, useRelationship);
		}

		/// <summary>
		/// The value of oi to p, or with cost set what oi costs p. useRelationship lets p's trust
		/// and liking of the other party count; without it only facts and plans count.
		/// </summary>
		public float ValueItem(OfferItemInstance oi, Player p, bool cost, bool useRelationship)
		{
			RelationshipManager rm = p.AIPlayer.Relations;
			Player other = (oi.Giver == p) ? oi.Receiver : oi.Giver;
			bool gives = oi.Giver == p;
			bool receives = oi.Receiver == p;

			if (!gives && !receives)
			{
				return 0;
			}

			if (oi is InstanceSinglePayment)
			{
				InstanceSinglePayment sp = (InstanceSinglePayment)oi;
				if (cost)
				{
					if (!gives)
						return 0;
					if (sp.Amount > p.Money)
						return Refused;
					return p.AIPlayer.FinanceManager.ModifyAmountForFinancialPolicy(sp.Amount);
				}
				return receives ? sp.Amount : 0;
			}

			if (oi is InstanceRegularPayment)
			{
				InstanceRegularPayment rp = (InstanceRegularPayment)oi;
				int turns = rp.NumTurns > 0 ? rp.NumTurns : Horizon;
				float total = (float)rp.Amount * turns;
				if (cost)
				{
					if (!gives)
						return 0;
					if (rp.Amount > Math.Max(p.ExpectedIncome(), 0))
						return Refused;
					return p.AIPlayer.FinanceManager.ModifyAmountForFinancialPolicy(total);
				}
				return receives ? total * Reliability(rm, other, useRelationship) : 0;
			}

			if (oi is InstanceGiveTechnology)
			{
				TechnologyItem ti = ((InstanceGiveTechnology)oi).Item;
				if (cost)
				{
					if (!gives)
						return 0;
					if (useRelationship && rm.PreparedToOfferTech(new List<TechnologyItem> { ti }, other).Count == 0)
						return Refused;
					return TechCost(p, other, ti, useRelationship);
				}
				return receives ? TechValue(p, ti) : 0;
			}

			if (oi is InstanceGiveColony)
			{
				Colony col = ((InstanceGiveColony)oi).Colony;
				if (col == null)
					return 0;
				float colValue = PolicyManager.ValueOfColony(col) + PolicyManager.ColonyDefenceValue(col) +
					PolicyManager.ColonyGroundUnitValue(col);
				if (cost)
				{
					if (!gives)
						return 0;
					if (col == p.Capital)
						return Refused;
					return colValue * Hostility(rm, other, useRelationship);
				}
				return receives ? colValue : 0;
			}

			if (oi is InstanceGiveShips)
			{
				float shipsValue = 0;
				foreach (Ship s in ((InstanceGiveShips)oi).Ships)
				{
					shipsValue += s.Type.ConstructionCost;
				}
				if (cost)
				{
					if (!gives)
						return 0;
					float c = shipsValue * Hostility(rm, other, useRelationship);
					if (IsPotentialEnemy(p, rm, other))
						c *= 1.5f;
					return c;
				}
				return receives ? shipsValue : 0;
			}

			if (oi is InstanceMapInformation)
			{
				if (cost)
				{
					if (!gives)
						return 0;
					float c = Count(other.NewStarObservations(p)) * StarInfoValue * 0.5f * Hostility(rm, other, useRelationship);
					if (IsPotentialEnemy(p, rm, other))
						c *= 2;
					return c;
				}
				return receives ? Count(p.NewStarObservations(other)) * StarInfoValue : 0;
			}

			if (oi is InstanceMakePeace)
			{
				return ValuePeace((InstanceMakePeace)oi, p, rm, other, cost, useRelationship);
			}

			if (oi is InstanceNonAggression)
			{
				int turns = ((InstanceNonAggression)oi).NumTurns;
				if (cost)
				{
					if (rm.AttackThisTurn.Contains(other))
						return Refused;
					return OpportunityPerTurn(p, rm, other, false) * turns;
				}
				float danger = DangerPerTurn(p, other);
				if (!rm.ExpectedToAttack.Contains(other))
					danger *= 0.25f;
				return danger * turns * Reliability(rm, other, useRelationship);
			}

			if (oi is InstanceDefensiveAlliance)
			{
				return ValueAlliance((InstanceDefensiveAlliance)oi, p, rm, other, cost, useRelationship);
			}

			if (oi is InstanceBuildBuilding)
			{
				return ValueBuilding((InstanceBuildBuilding)oi, p, rm, other, cost, useRelationship);
			}

			if (oi is InstanceAgreeAttack)
			{
				return ValueAgreeAttack((InstanceAgreeAttack)oi, p, rm, other, cost, useRelationship);
			}

			if (oi is InstanceEndEmbargo)
			{
				int turns = Math.Min(((InstanceEndEmbargo)oi).Turns, Horizon);
				if (cost)
				{
					if (!gives)
						return 0;
					return rm.WantToEmbargo(other) ? PotentialTradePerTurn(other, p) * turns : 0;
				}
				return receives ? PotentialTradePerTurn(p, other) * turns * Reliability(rm, other, useRelationship) : 0;
			}

			if (oi is InstanceExportItem)
			{
				// one item of the trade an embargo stops
				int turns = Math.Min(((InstanceExportItem)oi).Turns, Horizon);
				if (cost)
				{
					if (!gives)
						return 0;
					return rm.WantToEmbargo(other) ? PotentialTradePerTurn(other, p) * turns * 0.25f : 0;
				}
				return receives ? PotentialTradePerTurn(p, other) * turns * 0.25f * Reliability(rm, other, useRelationship) : 0;
			}

			if (oi is InstanceEmbargo)
			{
				InstanceEmbargo emb = (InstanceEmbargo)oi;
				Player target = emb.Target;
				int turns = Math.Min(emb.Turns, Horizon);
				if (cost)
				{
					if (Game.Diplomacy.HasGeneralEmbargo(p, target))
						return 0;
					return (Trade.GetTotalCustomsFrom(p, target) + Trade.GetTotalExportsTo(p, target)) * turns;
				}
				if (!IsPotentialEnemy(p, rm, target))
					return 0;
				// what the target no longer earns from the other party
				return (Trade.GetTotalCustomsFrom(target, other) + Trade.GetTotalExportsTo(target, other)) * turns *
					Reliability(rm, other, useRelationship);
			}

			// Opinions and leaving territory change nothing that can be valued.
			return 0;
		}

		private float ValuePeace(InstanceMakePeace mp, Player p, RelationshipManager rm, Player other, bool cost, bool useRelationship)
		{
			if (!Game.Diplomacy.AtWar(p, other))
			{
				return 0;
			}

			int turns = Math.Max(mp.NumTurns, MinWarTurns);
			Relationship.DiplomaticStance stance = rm.GetStance(other);
			bool wantsPeace = rm.Relationships[other.Index].WantsPeace;

			if (cost)
			{
				// what going on with the war would win us
				float gains = OpportunityPerTurn(p, rm, other, true) * turns;
				if (stance == Relationship.DiplomaticStance.Crush)
					gains *= 2;
				else if (wantsPeace)
					gains *= 0.5f;
				return gains;
			}

			float danger = DangerPerTurn(p, other) * turns;
			if (stance == Relationship.DiplomaticStance.SeekTerms)
				danger *= 2;
			return danger * Reliability(rm, other, useRelationship);
		}

		private float ValueAlliance(InstanceDefensiveAlliance da, Player p, RelationshipManager rm, Player other, bool cost, bool useRelationship)
		{
			int turns = da.NumTurns;

			if (cost)
			{
				if (rm.AttackThisTurn.Contains(other) || rm.PrepareToAttack.Contains(other))
					return Refused;

				// We may be called into the wars of the other.
				float c = 0;
				foreach (Player e in Game.Diplomacy.GetEnemyList(other))
				{
					if (e != p && !Game.Diplomacy.AtWar(p, e))
					{
						c += ForceAgainst(e) * DangerRate * 0.5f * turns;
					}
				}
				return c;
			}

			float allyForce = IntellManager.GetMilitaryStrength(other) / (float)(Game.Diplomacy.NumActiveEnemies(other) + 1);
			bool haveEnemies = false;
			foreach (Player e in rm.RealAndPotentialEnemies())
			{
				if (e != other)
				{
					haveEnemies = true;
					break;
				}
			}
			// Without enemies an ally is only a deterrent.
			float rate = haveEnemies ? DangerRate : DangerRate * 0.1f;
			return allyForce * rate * turns * Reliability(rm, other, useRelationship);
		}

		/// <summary>
		/// The builder pays for the building and gains its use; the owner of the colony gains the
		/// customs of a trade mission and gives up a slot and a view of the colony.
		/// </summary>
		private float ValueBuilding(InstanceBuildBuilding bb, Player p, RelationshipManager rm, Player other, bool cost, bool useRelationship)
		{
			Colony col = bb.Colony;
			if (col == null)
			{
				return 0;
			}
			FacilityType ft = bb.BuildingType;
			bool tradeMission = ft.Has(CapabilityType.TradeMission);
			float buildCost = ft.ConstructionCost + ft.BaseUpkeep * Horizon;

			if (bb.Receiver == p)
			{
				if (cost)
					return buildCost;
				if (tradeMission)
					return Trade.ValueTradeAtColony(col, p) * Horizon;
				return buildCost * 1.25f;
			}

			if (cost)
			{
				float c = IsPotentialEnemy(p, rm, other) ? PolicyManager.ValueOfColony(col) * 0.1f : ft.ConstructionCost * 0.1f;
				return c * Hostility(rm, other, useRelationship);
			}
			return tradeMission ? Trade.CalcNewCustomsDues(col, other) * Horizon : 0;
		}

		/// <summary>
		/// The giver promises war with the target. The receiver values the help against a target it
		/// is hostile to; the giver will not promise a war it cannot afford, one a pact forbids or
		/// one against an ally.
		/// </summary>
		private float ValueAgreeAttack(InstanceAgreeAttack aa, Player p, RelationshipManager rm, Player other, bool cost, bool useRelationship)
		{
			Player target = aa.Target;

			if (cost)
			{
				if (aa.Giver != p || Game.Diplomacy.AtWar(p, target))
					return 0;
				if (Game.Diplomacy.Allied(p, target) || Game.Diplomacy.TurnsToKeepPeace(p, target) > aa.Turns)
					return Refused;
				if (rm.AttackThisTurn.Contains(target) || rm.PrepareToAttack.Contains(target))
					return 0;
				if (rm.CareAboutWar(target, false))
					return Refused;
				float c = ForceAgainst(target) * DangerRate * Horizon;
				if (useRelationship && rm.GetLiking(target) > 0)
					c *= (float)(1 + rm.GetLiking(target));
				return c;
			}

			if (aa.Receiver != p || !IsPotentialEnemy(p, rm, target))
			{
				return 0;
			}
			float help = Math.Min(ForceAgainst(other), IntellManager.GetMilitaryStrength(target));
			return help * 0.5f * Reliability(rm, other, useRelationship);
		}

		/// <summary>
		/// A technology is worth its use plus the research it saves; one we could not research is
		/// worth double its use, one under research only half the saving.
		/// </summary>
		private static float TechValue(Player p, TechnologyItem ti)
		{
			if (p.HasTechnology(ti))
			{
				return 0;
			}
			ResearchManager rsm = p.AIPlayer.ResearchManager;
			float value = rsm.ValueToOwn(ti);
			float costTo = rsm.CostToDevelopItem(ti);
			if (costTo == float.MaxValue)
			{
				return value * 2;
			}
			if (ResearchArea.IsUnderDevelopment(ti, p))
			{
				return value + costTo / 2;
			}
			return value + costTo;
		}

		/// <summary>
		/// Giving a technology away costs a share of what it makes the receiver stronger; more for a
		/// military item given to a potential enemy.
		/// </summary>
		private static float TechCost(Player p, Player receiver, TechnologyItem ti, bool useRelationship)
		{
			RelationshipManager rm = p.AIPlayer.Relations;
			float c = receiver.AIPlayer.ResearchManager.ValueToOwn(ti) * 0.25f * Hostility(rm, receiver, useRelationship);
			if (ti.MilitaryItem != null && IsPotentialEnemy(p, rm, receiver))
			{
				c *= 2;
			}
			return c;
		}

		/// <summary>
		/// What the threat of other's forces costs p per turn. Forces that cannot reach any of our
		/// colonies count a fifth.
		/// </summary>
		private static float DangerPerTurn(Player p, Player other)
		{
			float danger = ForceAgainst(other) * DangerRate;
			if (p.AIPlayer.IntellManager.ThreatFromPlayer(other) == 0)
			{
				danger *= 0.2f;
			}
			return danger;
		}

		/// <summary>
		/// What being free to attack other is worth to p per turn: a share of the colonies of other
		/// within reach, by how set p is on attacking. At war, colonies we already plan to attack
		/// count most, weighed by our share of the two forces.
		/// </summary>
		private static float OpportunityPerTurn(Player p, RelationshipManager rm, Player other, bool atWar)
		{
			float rate;
			Relationship.DiplomaticStance stance = rm.GetStance(other);
			switch (stance)
			{
				case Relationship.DiplomaticStance.Attack:
				case Relationship.DiplomaticStance.PrepareToAttack:
				case Relationship.DiplomaticStance.ContinueWar:
				case Relationship.DiplomaticStance.Crush:
					rate = OpportunityRate;
					break;
				case Relationship.DiplomaticStance.Weaken:
					rate = OpportunityRate / 2;
					break;
				default:
					rate = OpportunityRate / 10;
					break;
			}

			float value = 0;
			foreach (Colony col in Colony.ColoniesOf(other))
			{
				if (!p.MovementMask.Allowed(col.Pos))
					continue;
				float r = rate;
				if (atWar && p.AIPlayer.MilitaryManager.AttackManager.HasPlanToAttack(col.Pos))
					r = OpportunityRate * 2.5f;
				value += PolicyManager.ValueOfColony(col) * r;
			}

			if (atWar)
			{
				float ours = ForceAgainst(p);
				float theirs = ForceAgainst(other);
				if (ours + theirs > 0)
					value *= ours / (ours + theirs);
			}
			return value;
		}

		/// <summary>
		/// Trade a per turn that lifting an embargo between a and b could bring a: exports through
		/// a's trade missions at b's colonies and customs from b's missions at a's colonies.
		/// </summary>
		private static float PotentialTradePerTurn(Player a, Player b)
		{
			float value = 0;
			foreach (Facility f in a.ForeignFacilities)
			{
				if (f.Colony.ControllingPlayer == b && f.FacilityType.Has(CapabilityType.TradeMission))
					value += Trade.ValueTradeAtColony(f.Colony, a);
			}
			foreach (Facility f in b.ForeignFacilities)
			{
				if (f.Colony.ControllingPlayer == a && f.FacilityType.Has(CapabilityType.TradeMission))
					value += Trade.CalcNewCustomsDues(f.Colony, b);
			}
			return value;
		}

		/// <summary>
		/// The military strength of p that it could turn on any one of its enemies.
		/// </summary>
		private static float ForceAgainst(Player p)
		{
			return IntellManager.GetMilitaryStrength(p) / (float)Math.Max(1, Game.Diplomacy.NumActiveEnemies(p));
		}

		private static bool IsPotentialEnemy(Player p, RelationshipManager rm, Player other)
		{
			if (Game.Diplomacy.AtWar(p, other))
				return true;
			if (rm.AttackThisTurn.Contains(other) || rm.PrepareToAttack.Contains(other) || rm.ExpectedToAttack.Contains(other))
				return true;
			return rm.GetStance(other) == Relationship.DiplomaticStance.Weaken;
		}

		/// <summary>
		/// How far promises of other count: trust -1 gives a half, trust 1 the whole.
		/// </summary>
		private static float Reliability(RelationshipManager rm, Player other, bool useRelationship)
		{
			if (!useRelationship)
				return 1;
			return (float)(0.75 + 0.25 * rm.GetTrust(other));
		}

		/// <summary>
		/// How much more it costs to strengthen other: liking 1 gives a half, liking -1 one and a
		/// half.
		/// </summary>
		private static float Hostility(RelationshipManager rm, Player other, bool useRelationship)
		{
			if (!useRelationship)
				return 1;
			return (float)(1 - 0.5 * rm.GetLiking(other));
		}

		private static int Count(IEnumerable<Star> stars)
		{
			int n = 0;
			foreach (Star s in stars)
			{
				n++;
			}
			return n;
		}

		#endregion
	}
}

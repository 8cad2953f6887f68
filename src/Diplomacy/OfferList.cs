/*
 * Builds the list of items one side of a diplomatic negotiation can put on the table. For a demand
 * the listener gives and the proposer receives; for an offer it is the reverse. Money, regular
 * payments, map info and any acquirable technology are always included. Treaties, colonies,
 * building rights, ships, attacks, embargoes and exports need fullList. EnableDisableItems then
 * refreshes each item's Enabled flag against the negotiation.
 */
using System;
using System.Collections.Generic;

using Armada2526.CoreGame;
using Armada2526.CoreTypes;


namespace Armada2526.Diplomacy
{
	class OfferList : List<OfferItemBase>
	{
		public OfferList() : base()
		{
		}

		public bool ContainsEnabledType(Type type)
		{
			// Matches the exact runtime type, not subclasses, and checks only the first such item.
			OfferItemBase oi = this.Find(delegate(OfferItemBase x) { return x.GetType() == type; });
			return oi != null && oi.Enabled;
		}

		public void EnableDisableItems(Negotiation neg, bool isDemand)
		{
			foreach (OfferItemBase oi in this)
			{
				oi.Enabled = oi.Enable(neg, isDemand);
			}
		}


		public static OfferList Create(Negotiation neg, bool isDemand, bool fullList)
		{
			Player fromPlayer, toPlayer;

			if (isDemand)
			{
				fromPlayer = neg.Listener;
				toPlayer = neg.Proposer;
			}
			else
			{
				fromPlayer = neg.Proposer;
				toPlayer = neg.Listener;
			}


			OfferList list = new OfferList();




			// Peace, non-aggression and defensive alliance can only be offered, never demanded.
			if (!isDemand)
			{
				if (fullList)
				{
					if (Game.Diplomacy.AtWar(neg.Proposer, neg.Listener))
					{
						list.Add(new OfferPeace(neg, isDemand));
					}

					if (OfferNonAggression.Include(neg))
					{
						list.Add(new OfferNonAggression(neg, isDemand));
					}

					if (OfferDefensiveAlliance.Include(neg))
					{
						list.Add(new OfferDefensiveAlliance(neg, isDemand));
					}

				}
			}


			list.Add(new OfferMoney(neg, isDemand));
			list.Add(new OfferRegularPayment(neg, isDemand));




			// colonies
			if (fullList)
			{
				foreach (Colony col in Colony.ColoniesOf(fromPlayer))
				{
					// The giver's capital is never listed. A demanded colony must be one the
					// receiver believes the giver owns and is allowed to move to. An offered
					// colony must be reachable by the receiver, as judged from what the giver
					// knows.
					if (fromPlayer.Capital != col)
					{
						if (isDemand)
						{
							if (toPlayer.PlayerBelievedToOwnStar(col) != fromPlayer)
							{
								continue;
							}

							if (!toPlayer.MovementMask.Allowed(col.Pos))
							{
								continue;
							}
						}
						else
						{
							if (!Helper.KnowPlayerCanAccessColonyDirect(col, fromPlayer, toPlayer))
							{
								continue;
							}
						}

						list.Add(new OfferColony(neg, isDemand, col));
					}
				}
			}



			// tech
			List<TechnologyItem> tech = fromPlayer.GetTechCanOffer(!isDemand);
			// Only tech the receiver could actually acquire is kept, and an AI giver further trims
			// the list to what its relations allow.
			tech = TechnologyItem.CanAcquire(toPlayer, tech);

			if (fromPlayer.AI)
			{
				tech = fromPlayer.AIPlayer.Relations.PreparedToOfferTech(tech, toPlayer);
			}

			foreach (TechnologyItem ti in tech)
			{
				list.Add(new OfferTechnology(neg, isDemand, ti));
			}





			list.Add(new OfferMapInfo(neg, isDemand));


			// allow building
			FacilityType ft;

			if (fullList)
			{
				ft = FacilityType.RelayStation;
				if (ft != null)
				{
					if (OfferAllowBuilding.GetAllowedLocations(toPlayer, fromPlayer, ft, neg).Count > 0)
					{
						list.Add(new OfferAllowBuilding(neg, isDemand, ft));
					}
				}
				
				ft = FacilityType.TradeMission;
				if (ft != null)
				{
					if (OfferAllowBuilding.GetAllowedLocations(toPlayer, fromPlayer, ft, neg).Count > 0)
					{
						list.Add(new OfferAllowBuilding(neg, isDemand, ft));
					}
				}

				List<SPos> allowedShipLocations;
				// Both branches pass the giver first and the receiver second, matching fromPlayer
				// and toPlayer.
				if (isDemand)
				{
					allowedShipLocations = OfferShips.GetAllowedLocations(neg.Listener, neg.Proposer, neg, true);
				}
				else
				{
					allowedShipLocations = OfferShips.GetAllowedLocations(neg.Proposer, neg.Listener, neg, false);
				}
				foreach (SPos p in allowedShipLocations)
				{
					list.Add(new OfferShips(neg, isDemand, p));
				}

				List<Player> targets = OfferToAttack.ListTargets(fromPlayer, toPlayer);
				foreach (Player p in targets)
				{
					list.Add(new OfferToAttack(neg, isDemand, p));
				}

				// Embargoes against third parties can only be offered, not demanded.
				if (!isDemand)
				{
					List<Player> otherTargets = OfferEmbargo.ListTargets(fromPlayer, toPlayer);
					foreach (Player p in otherTargets)
					{
						list.Add(new OfferEmbargo(neg, isDemand, p));
					}
				}

				if (Game.Diplomacy.HasGeneralEmbargo(fromPlayer, toPlayer))
				{
					list.Add(new OfferEndEmbargo(neg, isDemand));
				}


				// export items
				List<Armada2526.Campaign.Trade.TradeItem> eiList = OfferExportItem.GetPotentialItems(fromPlayer, toPlayer);
				foreach (Armada2526.Campaign.Trade.TradeItem ei in eiList)
				{
					list.Add(new OfferExportItem(neg, isDemand, ei));
				}
			}

			return list;
		}
	}
}

using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Armada2526.Campaign;
using Armada2526.CampaignAI;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.Diplomacy;
using Armada2526.Diplomacy.UI;
using Xunit;

namespace Armada2526.Tests
{
	/// <summary>
	/// Offers of the human (player 0) answered by the computer player (player 1) of a new campaign,
	/// through its RelationshipManager as the negotiation dialog and the AI's own offers ask it.
	/// </summary>
	public class NegotiationTests
	{
		Player human;
		Player ai;

		public NegotiationTests()
		{
			TestCampaign.Start();
			human = Game.players[0];
			ai = Game.players[1];
		}

		Response Answer(Negotiation neg)
		{
			neg.Update();
			return ai.AIPlayer.Relations.RespondToOffer(neg);
		}

		Negotiation GiftOf(int amount)
		{
			Negotiation neg = new Negotiation(human, ai);
			neg.ItemsOffered.Add(new InstanceSinglePayment(amount, human, ai));
			neg.Gift = true;
			return neg;
		}

		[Fact]
		public void AGiftIsAcceptedButOneUnderATwentiethOfATurnsIncomeIsAnInsult()
		{
			int income = ai.ExpectedIncome();
			Assert.True(income >= 40);
			int least = (int)Math.Ceiling(income / 20f);

			Negotiation gift = GiftOf(least);
			Response taken = Answer(gift);
			Assert.Equal(Negotiation.StatusType.Gift, gift.Status);
			Assert.Equal(Response.ResponseType.Accept, taken.Answer);

			Response insult = Answer(GiftOf(least - 1));
			Assert.Equal(Response.ResponseType.Decline, insult.Answer);
			Assert.Equal(Speech.DeclineGift(ai, Speech.Hint.Insulted), insult.Message);
		}

		[Fact]
		public void AnItemCostingRefusedForcesADecline()
		{
			// more money than the computer player has
			InstanceSinglePayment tooMuch = new InstanceSinglePayment(ai.Money + 1, ai, human);
			Assert.Equal(Negotiator.Refused, ai.AIPlayer.Relations.GetItemCost(tooMuch, true));
			Assert.True(ai.AIPlayer.Relations.GetItemCost(new InstanceSinglePayment(ai.Money, ai, human), true) < Negotiator.Refused);

			// asked for its price, and demanded outright
			Negotiation price = new Negotiation(human, ai);
			price.ItemsDemanded.Add(tooMuch);
			Response r = Answer(price);
			Assert.Equal(Negotiation.StatusType.AskingPrice, price.Status);
			Assert.Equal(Response.ResponseType.Decline, r.Answer);

			Negotiation demand = new Negotiation(human, ai);
			demand.ItemsDemanded.Add(tooMuch);
			demand.Gift = true;
			r = Answer(demand);
			Assert.Equal(Negotiation.StatusType.Demand, demand.Status);
			Assert.Equal(Response.ResponseType.Decline, r.Answer);

			// and as the key of a trade it cannot be bargained away
			Negotiation trade = new Negotiation(human, ai);
			trade.ItemsOffered.Add(new InstanceSinglePayment(500, human, ai));
			trade.ItemsDemanded.Add(tooMuch);
			trade.KeyItems.Add(tooMuch);
			r = Answer(trade);
			Assert.Equal(Response.ResponseType.Decline, r.Answer);
		}

		[Fact]
		public void ATradeTheComputerPlayerLosesOnIsCounteredFairlyButAnUltimatumIsDeclined()
		{
			// the computer player is asked for its map and all its money for 10
			Negotiation trade = new Negotiation(human, ai);
			trade.ItemsOffered.Add(new InstanceSinglePayment(10, human, ai));
			trade.ItemsDemanded.Add(new InstanceMapInformation(ai, human));
			trade.ItemsDemanded.Add(new InstanceSinglePayment(ai.Money, ai, human));
			trade.KeyItems.Add(trade.ItemsDemanded[0]);

			// it offers the map alone, for a price between what the map costs it and what it is
			// worth to the human
			Response r = Answer(trade);
			Assert.Equal(Response.ResponseType.Counter, r.Answer);
			Negotiation counter = r.CounterOffer;
			Assert.Same(ai, counter.Proposer);
			Assert.Same(trade, counter.Previous);
			OfferItemInstance map = Assert.Single(counter.ItemsOffered);
			Assert.Same(trade.ItemsDemanded[0], map);
			InstanceSinglePayment price = Assert.IsType<InstanceSinglePayment>(Assert.Single(counter.ItemsDemanded));
			Assert.Same(human, price.Giver);
			Assert.True(price.Amount > ai.AIPlayer.Relations.GetItemCost(map, true));
			Assert.True(price.Amount < human.AIPlayer.Relations.GetItemValue(map, false));

			// an ultimatum from a player no stronger than itself is neither given in to nor bargained over
			trade.OfferStyle = Negotiation.OfferStyleType.Ultimatum;
			r = Answer(trade);
			Assert.Equal(Negotiation.OfferStyleType.Ultimatum, trade.OfferStyle);
			Assert.Equal(Response.ResponseType.Decline, r.Answer);
		}

		[Fact]
		public void AnOfferWithoutItsKeyItemIsDeclined()
		{
			// the human's counter must pay at least the 100 asked for before
			Negotiation neg = new Negotiation(human, ai);
			neg.ItemsDemanded.Add(new InstanceMapInformation(ai, human));
			neg.KeyItems.Add(new InstanceSinglePayment(100, human, ai));

			neg.ItemsOffered.Add(new InstanceSinglePayment(50, human, ai));
			Response r = Answer(neg);
			Assert.Equal(Response.ResponseType.Decline, r.Answer);
			Assert.Equal(Speech.KeyItemNotIncluded(ai), r.Message);

			neg.ItemsOffered[0] = new InstanceSinglePayment(150, human, ai);
			r = Answer(neg);
			Assert.Equal(Response.ResponseType.Accept, r.Answer);
		}

		[Fact]
		public void AShorterRegularPaymentDoesNotStandInForItsKeyItemButOneWithNoTimeLimitDoes()
		{
			// the human's counter must pay 100 a turn for at least the 10 turns asked for before
			Negotiation neg = new Negotiation(human, ai);
			neg.ItemsDemanded.Add(new InstanceMapInformation(ai, human));
			neg.KeyItems.Add(new InstanceRegularPayment(100, 10, human, ai));

			neg.ItemsOffered.Add(new InstanceRegularPayment(100, 5, human, ai));
			Response r = Answer(neg);
			Assert.Equal(Response.ResponseType.Decline, r.Answer);
			Assert.Equal(Speech.KeyItemNotIncluded(ai), r.Message);

			neg.ItemsOffered[0] = new InstanceRegularPayment(100, 0, human, ai);
			r = Answer(neg);
			Assert.Equal(Response.ResponseType.Accept, r.Answer);
		}

		[Fact]
		public void ADefensiveAllianceCanBeProposedOnAnExistingNonAggressionPact()
		{
			Negotiation neg = new Negotiation(human, ai);
			OfferDefensiveAlliance alliance = new OfferDefensiveAlliance(neg, false);
			Assert.False(alliance.Enable(neg, false));

			new InstanceNonAggression(10, human, ai).Execute(new Negotiation(human, ai));
			Assert.True(OfferDefensiveAlliance.Include(neg));
			Assert.True(alliance.Enable(neg, false));
		}

		[Fact]
		public void AnEmbargoOfOneTargetStandsOnceInANegotiation()
		{
			Negotiation neg = new Negotiation(human, ai);
			OfferEmbargo embargo = new OfferEmbargo(neg, false, ai);
			Assert.True(embargo.Enable(neg, false));

			neg.ItemsOffered.Add(embargo.GetItemInstance());
			Assert.False(embargo.Enable(neg, false));
			Assert.False(embargo.Enable(neg, true));
		}

		[Fact]
		public void ShipsAreDemandedOnlyWhereTheDemanderIdentifiesEveryShipOfTheFleet()
		{
			CampaignScreen.StartSkirmish();
			ShipType corvette = ShipType.Types.Find(t => t.Name == "Corvette");
			try
			{
				// the computer player's transport at the human's capital, where the human scans at base level
				Player me = Game.UIPlayer, other = Game.players.First(p => p != me);
				SPos at = me.Capital.Pos;
				Fleet.AssignToFleet(new Ship(ShipType.Types.Find(t => t.Name == "Transport"), other, at));
				Assert.Contains(at, OfferShips.GetAllowedLocations(other, me, new Negotiation(me, other), true));

				// and a stealthy corvette with it
				corvette.Capabilities.Add(new Capability(CapabilityType.Stealth, 2));
				Fleet.AssignToFleet(new Ship(corvette, other, at));
				Assert.DoesNotContain(at, OfferShips.GetAllowedLocations(other, me, new Negotiation(me, other), true));
			}
			finally
			{
				corvette.Capabilities.RemoveAll(c => c.Ability == CapabilityType.Stealth);
				CampaignScreen.EndCampaign();
			}
		}

		[Fact]
		public void TheAgreementsCanBeReviewedAfterAnAnsweredOfferAndANewOfferMade()
		{
			CampaignScreen.StartSkirmish();
			try
			{
				// a gift offered from the diplomacy dialog and accepted by the computer player
				Player me = Game.UIPlayer, other = Game.players.First(p => p != me);
				NegotiationDialog dialog = Game.MainGamePanel.negotiationDialog;
				dialog.OpenForNew(me, other);
				dialog.Negotiation.ItemsOffered.Add(new InstanceSinglePayment(500, me, other));
				dialog.Negotiation.Gift = true;
				dialog.Negotiation.Update();
				dialog.Send();
				Assert.Equal(Response.ResponseType.Accept, NegotiationDialog.LastResponse.Answer);

				// Review current agreements, closed as soon as it shows
				bool reviewed = false;
				using (Timer timer = new Timer { Interval = 50 })
				{
					timer.Tick += delegate
					{
						Form review = Application.OpenForms.OfType<ReviewAgreements>().FirstOrDefault(f => f.Visible);
						if (review != null)
						{
							reviewed = true;
							review.DialogResult = DialogResult.Cancel;
						}
					};
					timer.Start();
					typeof(NegotiationDialog).GetMethod("currentAgreementsButton_Click", BindingFlags.NonPublic | BindingFlags.Instance)
						.Invoke(dialog, new object[] { null, EventArgs.Empty });
				}
				Assert.True(reviewed);

				// the New button's fresh negotiation
				dialog.OpenForNew(me, other);
				Assert.Equal(Negotiation.StatusType.Unititialized, dialog.Negotiation.Status);
			}
			finally
			{
				CampaignScreen.EndCampaign();
			}
		}
	}
}

/*
 * Drives an AI player's own diplomacy: each call to MakeOffers ages a list of cooldown records,
 * then for each eligible other player tries a fixed chain of offer builders (peace, first contact,
 * non-aggression or alliance, support, technology trade, trade missions both ways) and stops at
 * the first one that sends something. Each builder checks stance, trust, war state and cooldowns
 * through the RelationshipManager and game diplomacy, builds a Negotiation, often balances it with
 * the Negotiator, and hands it to SendOffer. SendOffer shows a dialog to the local human, queues a
 * message for other humans, or runs a bounded counter-offer exchange with an AI listener. Builders
 * add blockers so the same offer is not repeated for several turns, and Monitor logs the latest
 * outcome for debugging.
 */
using System;
using System.Collections.Generic;

using Cydato;
using Armada2526.CoreTypes;
using Armada2526.Diplomacy;
using Armada2526.CoreGame;
using Armada2526.Campaign;

namespace Armada2526.CampaignAI
{
    /// <summary>
    /// Serializable so the blocker list and its cooldowns are saved with the rest of the object;
    /// the last response and negotiation are NonSerialized, come back null, and Monitor then
    /// reports an unknown outcome.
    /// </summary>
    [System.Serializable()]
    internal class OfferInitiater
    {
        /// <summary>
        /// The AI's own player, taken from ai.Player in the constructor; every Negotiation built
        /// here names it as proposer.
        /// </summary>
        Player player;
        AIPlayer aiPlayer;
        RelationshipManager relations;
        Negotiator negotiator;
        /// <summary>
        /// Written by SendOffer and NegotiateWithAI and read by Monitor straight after; SendOffer
        /// clears both before routing each new offer.
        /// </summary>
        [System.NonSerialized]
        Diplomacy.Response lastResponse;
        [System.NonSerialized]
        Diplomacy.Negotiation lastNegotiation;

        /// <summary>
        /// A cooldown record: while it exists, offers of Type to Player are suppressed. Turns
        /// counts down once per MakeOffers call. Tech or Pos narrow it to one technology or one
        /// colony position; the general form leaves Tech null and Pos at (-1, -1), which the
        /// Blocked overloads depend on when matching.
        /// </summary>
        [Serializable()]
        class OfferBlocker
        {
            public int Turns;
            public Player Player;
            public OfferType Type;
            public TechnologyItem Tech;
            public SPos Pos;
            public OfferBlocker(Player p, OfferInitiater.OfferType ot, int numTurns)
            {
                Player = p;
                Type = ot;
                Turns = numTurns;
                // (-1, -1) stands for no position, so a general blocker does not match the
                // position overload of Blocked for any colony at another position.
                Pos = new SPos(-1, -1);
            }
            public OfferBlocker(Player p, OfferInitiater.OfferType ot, int numTurns,TechnologyItem tech):this(p,ot,numTurns)
            {
                Tech = tech;
            }
            public OfferBlocker(Player p, OfferInitiater.OfferType ot, int numTurns, SPos pos)
                : this(p, ot, numTurns)
            {
                Pos = pos;
            }
        }

        /// <summary>
        /// Active cooldowns; builders append after sending, and UpdateBlockers removes entries
        /// whose count has run out.
        /// </summary>
        List<OfferBlocker> blockers = new List<OfferBlocker>();

        /// <summary>
        /// Lets SendOffer pass MainGamePanel.OpenNegotiation to Invoke.
        /// </summary>
        delegate void MakeOfferDelegate(Negotiation neg);

        private enum OfferType
        {
            FirstContact,
            Peace,
            NonAggressionOrAlliance,
            Support,
            ImproveRelations,
            TradeTech,
            BuildTradeMission,
            ReceiveTradeMission,
            BuildRelayStation,
            ReceiveRelayStation,
        }


        public OfferInitiater(AIPlayer ai,RelationshipManager rm,Negotiator ngtor)
        {
            relations = rm;
            aiPlayer = ai;
            player = ai.Player;
            negotiator = ngtor;
        }

        /// <summary>
        /// Blockers are aged before the human check, so cooldowns keep counting down even while the
        /// player is human-controlled. The nested chain sets the priority, peace first and
        /// receiving a trade mission last; did is reset for each player, so at most one offer goes
        /// to each other player per call.
        /// </summary>
        public void MakeOffers()
        {

            UpdateBlockers();

            if (player.Human)
                return;

            foreach (Player p in Game.players)
            {
                // In a LAN game, when this AI's orders are not issued on this machine, only humans
                // seated at this machine are considered; when they are, humans seated at other
                // machines are skipped.
                if (Game.MultiplayerType == Game.GameType.LAN)
                {
                    if (aiPlayer.OrderOnThisMachine() == false)
                    {
                        if (!p.LocalHuman)
                            continue;
                    }
                    else
                    {
                        if (p.Human && !p.LocalHuman)
                            continue;
                    }
                }


                bool did = false;

                if (p != player)
                {
                    // All four must hold: the players know each other, this player may open talks
                    // with p, and each side is willing to negotiate with the other.
                    if (Game.Diplomacy.IsKnown(player, p) && player.CanOpenNegotiations(p) && p.WillToNegotiateWith(player) && player.WillToNegotiateWith(p))
                    {
                        did = OfferPeace(p);
                        if (did == false)
                        {
                            did = OfferFirstContact(p);
                            if (did == false)
                            {
                                did = OfferNonAggressionOrAlliance(p);
                                if (did == false)
                                {
                                    did = OfferSupport(p);
                                    if (did == false)
                                    {
                                        did = TradeTech(p);
                                        if (did == false)
                                        {
                                            did = BuildTradeMission(p);
                                            if (did == false)
                                            {
                                                did = ReceiveTradeMission(p);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only the three peace-seeking stances lead to an offer; any other stance returns false so
        /// the chain moves on.
        /// </summary>
        private bool OfferPeace(Player p)
        {
            Relationship.DiplomaticStance ds = relations.GetStance(p);

            if (ds != Relationship.DiplomaticStance.OfferEqualPeace && ds != Relationship.DiplomaticStance.OfferTerms && ds != Relationship.DiplomaticStance.SeekTerms)
                return false;

            if (Blocked(OfferType.Peace, p))
                return false;

            WarRecord war = Game.Diplomacy.GetWarRecord(p, player);

            if (p.AI)
            {
                if (war != null)
                {
                    // An AI opponent is not offered peace within five turns of the war starting:
                    // for a war begun on turn 40, offers can start on turn 45.
                    if (Game.CurrentTurn - war.StartTurn < 5)
                        return false;
                }
            }

            Negotiation neg = new Negotiation(player, p);
            // The same InstanceMakePeace object goes into both the demanded and offered lists, so
            // peace is a mutual item.
            InstanceMakePeace imp = new InstanceMakePeace(10, player, p);
            neg.ItemsDemanded.Add(imp);
            neg.ItemsOffered.Add(imp);
            neg.Update();

            string message = string.Format(StringDB.LOC[864], player.FullName);
            string monitorMes = "";

            switch (ds)
            {
                case Relationship.DiplomaticStance.OfferEqualPeace:
                    message += StringDB.LOC[865];
                    monitorMes = "Equal Peace";
                    break;
                case Relationship.DiplomaticStance.OfferTerms:
                    message += StringDB.LOC[866];
                    monitorMes = "Offer Terms";
                    break;
                case Relationship.DiplomaticStance.SeekTerms:
                    // SeekTerms replaces the greeting instead of appending to it as the other two
                    // cases do.
                    message = StringDB.LOC[867];
                    monitorMes = "Seek Terms";
                    break;
                default:
                    monitorMes = "Unknown peace offer";
                    break;
            }

            neg.Message = message;
            neg.KeyItems.Add(imp);

            bool concludeImmediately = false;

            if (p.AI && player.AI)
            {
                if (war != null)
                {
                    // Between two AIs, a war that began more than 25 turns ago and has had no
                    // battle for more than 25 turns ends at once: at turn 100 with start 60 and
                    // last battle 70, the gaps are 40 and 30, so it concludes.
                    if (Game.CurrentTurn - war.LastBattleTurn > 25 && Game.CurrentTurn - war.StartTurn > 25)
                        concludeImmediately = true;
                }
            }

            if (concludeImmediately)
            {
                // In LAN play the acceptance is issued as a negotiation order instead of
                // concluding the negotiation directly.
                if (Game.MultiplayerType == Game.GameType.LAN)
                {
                    Order.AddNegotiationOrder(player, neg, Response.ResponseType.Accept);
                }
                else
                {
                    neg.Conclude(true);
                }
            }
            else
            {
                negotiator.BalanceOffer(neg);
                SendOffer(neg);
            }

            // The 8-turn blocker is added on both paths; since UpdateBlockers runs before offers
            // are made, the next peace offer to p can come 8 MakeOffers calls later.
            blockers.Add(new OfferBlocker(p, OfferType.Peace, 8));

            Monitor(monitorMes, p);

            return true;
        }



        /// <summary>
        /// Proposes a mutual exchange of map information with a player never contacted before; it
        /// waits until after turn 1, is skipped during war or when trust is below -0.2, and adds no
        /// blocker, so repeats are held back only by these checks.
        /// </summary>
        private bool OfferFirstContact(Player p)
        {
            if (relations.HasEverContacted(p))
                return false;

            if (Game.CurrentTurn == 1)
                return false;

            if (Game.Diplomacy.AtWar(player, p))
                return false;

            if (relations.GetTrust(p) < -0.2)
                return false;

            Negotiation neg = new Negotiation(player, p);
            neg.ItemsDemanded.Add(new InstanceMapInformation(p, player));
            neg.ItemsOffered.Add(new InstanceMapInformation(player, p));
            neg.Update();
            neg.Message = string.Format(StringDB.LOC[868], player.FullName);
            // The key item is a new InstanceMapInformation for p's map, a separate object from the
            // one in ItemsDemanded.
            neg.KeyItems.Add(new InstanceMapInformation(p, player));

            negotiator.BalanceOffer(neg);

            SendOffer(neg);

            Monitor("First Contact Offer", p);

            return true;
        }


        /// <summary>
        /// Offers a non-aggression pact, widened to a defensive alliance when the Negotiator values
        /// one highly enough, to a contacted player that poses some threat.
        /// </summary>
        private bool OfferNonAggressionOrAlliance(Player p)
        {
            Relationship.DiplomaticStance ds = relations.GetStance(p);

            if (ds != Relationship.DiplomaticStance.ImproveRelations && ds != Relationship.DiplomaticStance.Support && ds != Relationship.DiplomaticStance.Neutral && ds != Relationship.DiplomaticStance.Weaken)
                return false;

            if (Blocked(OfferType.NonAggressionOrAlliance, p))
                return false;

            if (!relations.HasEverContacted(p))
                return false;

            // When TurnsToKeepPeace for this pair is above 2, nothing is offered; 2 or less lets
            // the offer continue.
            if (Game.Diplomacy.TurnsToKeepPeace(player, p) > 2)
                return false;

            // A Weaken stance needs a threat of at least 2 from p; the other stances need any
            // nonzero threat.
            if (ds == Relationship.DiplomaticStance.Weaken)
            {
                if (aiPlayer.IntellManager.ThreatFromPlayer(p) < 2)
                    return false;
            }
            else
            {
                if (aiPlayer.IntellManager.ThreatFromPlayer(p) == 0)
                    return false;
            }

            // Toward a player expected to attack, a Neutral stance also needs trust of at least
            // -0.2 and trust plus liking above zero; trust 0.1 with liking -0.3 sums to -0.2 and
            // stops the offer.
            if (relations.ExpectedToAttack.Contains(p))
            {
                if (ds == Relationship.DiplomaticStance.Neutral)
                {
                    if (relations.GetTrust(p) < -0.2)
                        return false;
                    if (relations.GetTrust(p) + relations.GetLiking(p) <= 0)
                        return false;
                }
            }


            bool wantAlliance;

            

            Negotiation neg = new Negotiation(player, p);
            InstanceNonAggression ina = new InstanceNonAggression(20, player, p);

            neg.ItemsDemanded.Add(ina);
            neg.ItemsOffered.Add(ina);

            // The alliance item is built against neg so the Negotiator can price it; it joins the
            // offer only when its value to this player exceeds 1000.
            InstanceDefensiveAlliance ida = new InstanceDefensiveAlliance(player, p, neg);

            float value = negotiator.ValueItem(ida, player, false, true);
            if (value > 1000)
                wantAlliance = true;
            else
                wantAlliance = false;

            // Between different races, a Xenophobic level of 1 or more on either side cancels the
            // alliance, leaving a plain non-aggression offer.
            if (player.Race != p.Race)
            {
                if (player.Capabilities.CapabilityLevel(CoreTypes.CapabilityType.Xenophobic) >= 1)
                    wantAlliance = false;
                if (p.Capabilities.CapabilityLevel(CoreTypes.CapabilityType.Xenophobic) >= 1)
                    wantAlliance = false;
            }

            if (wantAlliance)
            {
                neg.ItemsOffered.Add(ida);
                neg.ItemsDemanded.Add(ida);
            }

            neg.Update();
            neg.Message = string.Format(StringDB.LOC[864], player.FullName);
            if (wantAlliance)
                neg.Message += StringDB.LOC[869];
            else
                neg.Message += StringDB.LOC[870];

            // The key item is a separate non-aggression instance built with 8, not the 20 used in
            // the offered item.
            neg.KeyItems.Add(new InstanceNonAggression(8, player, p));

            negotiator.BalanceOffer(neg);
            
            SendOffer(neg);

            Monitor("Non Aggression Offer", p);

            blockers.Add(new OfferBlocker(p, OfferType.NonAggressionOrAlliance, 10));

            return true;
        }

        /// <summary>
        /// Sends money as a gift to a player the AI wants to support; nothing is demanded and
        /// BalanceOffer is not called.
        /// </summary>
        private bool OfferSupport(Player p)
        {
            Relationship.DiplomaticStance ds = relations.GetStance(p);

            if (ds != Relationship.DiplomaticStance.Support)
                return false;

            if (Blocked(OfferType.Support, p))
                return false;


            if (player.Money < 100)
                return false;


            // Half the treasury, capped at a quarter of expected income, in integer division:
            // money 1000 and income 800 give 500, clamped to 200; if p's income is 900 the
            // threshold is 150, so a single payment of 200 is offered.
            int amount = player.Money / 2;
            Utils.ClampMax(ref amount, player.ExpectedIncome() / 4);

            bool isAmount = amount >= p.ExpectedIncome() / 6;


            Negotiation neg = new Negotiation(player, p);

            if (isAmount)
            {
                neg.ItemsOffered.Add(new InstanceSinglePayment(amount, player, p));
            }
            else
            {
                // Otherwise a regular payment of a tenth of this player's income is offered; with
                // income 800 that amount is 80.
                int monthly = player.ExpectedIncome() / 10;
                neg.ItemsOffered.Add(new InstanceRegularPayment(monthly, 10, player, p));
            }
            neg.Gift = true;
            neg.Update();
            neg.Message = string.Format(StringDB.LOC[871], player.FullName);
           

            SendOffer(neg);

            Monitor("Support Offer", p);

            // A 5-turn blocker for support offers to p.
            blockers.Add(new OfferBlocker(p, OfferType.Support, 5));

            return true;
        }

        private bool TradeTech(Player p)
        {
            

            // The null cast picks the technology overload, which matches only blockers whose Tech
            // is null: the general TradeTech blocker added at the end, not the per-technology
            // ones.
            if (Blocked(OfferType.TradeTech, p,(TechnologyItem)null))
                return false;

            if (Game.Diplomacy.AtWar(player, p))
                return false;

            bool willingToTradeTech = true;
            Relationship.DiplomaticStance ds = relations.GetStance(p);

            // A hostile stance, an expected attack, trust below -0.2 or liking below -0.5 stops
            // the AI from giving a technology, but it can still ask for one below.
            if (ds == Relationship.DiplomaticStance.Attack || ds == Relationship.DiplomaticStance.PrepareToAttack || ds == Relationship.DiplomaticStance.Weaken || relations.ExpectedToAttack.Contains(p))
                willingToTradeTech = false;
            if (relations.GetTrust(p) < -0.2)
                willingToTradeTech = false;
            if (relations.GetLiking(p) < -0.5)
                willingToTradeTech = false;

            TechnologyItem giveTech = null;
            
            
            if (willingToTradeTech)
            {
                // Candidates are narrowed in three steps: what this player can offer, what p can
                // acquire, and what the relationship logic is prepared to hand over.
                List<TechnologyItem> offerItems = player.GetTechCanOffer(true);

                offerItems = TechnologyItem.CanAcquire(p, offerItems);

                offerItems = aiPlayer.Relations.PreparedToOfferTech(offerItems, p);

                // Favours technologies p values but this AI could develop cheaply: value 50 and
                // cost 20 score 30; if this AI's cost is float.MaxValue, half the value is used.
                // Worthless or already traded items score float.MinValue.
                giveTech = AIUtils.FindBestMax(offerItems, delegate(TechnologyItem x)
                    {
                        float value = p.AIPlayer.ResearchManager.ValueToOwn(x);
                        if (value == 0)
                            return float.MinValue;

                        if (Blocked(OfferType.TradeTech, p, x))
                            return float.MinValue;

                        float costTo = aiPlayer.ResearchManager.CostToDevelopItem(x);
                        if (costTo == float.MaxValue)
                        {
                            return value / 2;
                        }
                        return value - costTo;
                    });
            }

            TechnologyItem receiveTech = null;
            List<TechnologyItem> requestItems = p.GetTechCanOffer(false);
            requestItems = TechnologyItem.CanAcquire(player, requestItems);

            // Receiving prefers the opposite: items this AI values and would find costly, scored
            // value plus cost (value 30, cost 40 gives 70) or twice the value when the cost is
            // float.MaxValue. Items under development or worthless score 0; blocked ones score
            // float.MinValue.
            receiveTech = AIUtils.FindBestMax(requestItems, delegate(TechnologyItem x)
                {
                    if (ResearchArea.IsUnderDevelopment(x, player))
                        return 0;

                    float costTo = aiPlayer.ResearchManager.CostToDevelopItem(x);
                    float value = aiPlayer.ResearchManager.ValueToOwn(x);
                    if (value == 0)
                        return 0;

                    if (Blocked(OfferType.TradeTech, p, x))
                        return float.MinValue;

                    if (costTo != float.MaxValue)
                        return value + costTo;
                    return value * 2;
                });
            

            if (giveTech == null && receiveTech == null)
                return false;

            Negotiation neg = new Negotiation(player, p);

            if (giveTech != null)
            {
                neg.ItemsOffered.Add(new InstanceGiveTechnology(giveTech, player, p));
                // Per-technology blockers keep that item out of trade offers with p for 20 turns
                // when given and 30 when requested.
                blockers.Add(new OfferBlocker(p, OfferType.TradeTech, 20, giveTech));
            }

            if (receiveTech != null)
            {
                neg.ItemsDemanded.Add(new InstanceGiveTechnology(receiveTech, p, player));
                blockers.Add(new OfferBlocker(p, OfferType.TradeTech, 30, receiveTech));
            }

            neg.Update();

            // A pure request, or a two-way trade, is balanced by the Negotiator and keyed on the
            // requested technology; a pure gift of a technology gets neither balancing nor a key
            // item.
            if (giveTech == null)
            {
                neg.Message = StringDB.LOC[872];
                negotiator.BalanceOffer(neg);
                neg.KeyItems.Add(neg.ItemsDemanded[0]);
            }
            else if (receiveTech == null)
            {
                neg.Message = StringDB.LOC[873];
            }
            else
            {
                neg.Message = StringDB.LOC[874];
                negotiator.BalanceOffer(neg);
                neg.KeyItems.Add(neg.ItemsDemanded[0]);
            }

            SendOffer(neg);

            Monitor("Trade Tech", p);

            // This general blocker has a null Tech, which is what the first Blocked check in this
            // method matches.
            blockers.Add(new OfferBlocker(p, OfferType.TradeTech, 10));

            return true;
        }

        /// <summary>
        /// Proposes trade-mission buildings at locations OfferAllowBuilding returns for this player
        /// and p, keeping only those this AI values more than p does, and sends up to three of them
        /// without balancing.
        /// </summary>
        private bool BuildTradeMission(Player p)
        {
            if (Blocked(OfferType.BuildTradeMission, p))
                return false;

            if (Game.Diplomacy.AtWar(player, p))
                return false;

            Relationship.DiplomaticStance ds = relations.GetStance(p);
            if (ds == Relationship.DiplomaticStance.Attack || ds == Relationship.DiplomaticStance.PrepareToAttack || ds == Relationship.DiplomaticStance.Weaken || relations.ExpectedToAttack.Contains(p))
                return false;

            if (relations.GetTrust(p) < -0.3)
                return false;

            Negotiation neg = new Negotiation(player, p);
            List<Colony> colonies = OfferAllowBuilding.GetAllowedLocations(player, p, FacilityType.TradeMission, neg);

            if (colonies.Count == 0)
                return false;

            List<Pair<InstanceBuildBuilding, float>> items = new List<Pair<InstanceBuildBuilding, float>>(colonies.Count);

            foreach (Colony col in colonies)
            {
                if (Blocked(OfferType.BuildTradeMission, p, col.Pos))
                    continue;

                InstanceBuildBuilding ib = new InstanceBuildBuilding(FacilityType.TradeMission, col, p, player);
                float valueToMe = negotiator.ValueItem(ib, player, false, true);
                float valueToThem = negotiator.ValueItem(ib, player, true, true);
                // Only locations worth more to this AI than to p are kept, paired with the margin:
                // 120 against 80 stores 40.
                if (valueToMe > valueToThem)
                    items.Add(new Pair<InstanceBuildBuilding, float>(ib, valueToMe - valueToThem));
            }

            if (items.Count == 0)
                return false;

            // The negated comparison sorts margins from largest to smallest, so the loop takes the
            // most favourable items and items[0] becomes the key item.
            items.Sort(delegate(Pair<InstanceBuildBuilding, float> x, Pair<InstanceBuildBuilding, float> y)
                {
                    return -Comparer<float>.Default.Compare(x.second, y.second);
                });

            //add the three best items
            int numAdded = 0;
            foreach (Pair<InstanceBuildBuilding, float> i in items)
            {
                // Each chosen item goes into both lists as one shared object, and its colony
                // position is blocked for 25 turns.
                neg.ItemsDemanded.Add(i.first);
                neg.ItemsOffered.Add(i.first);
                blockers.Add(new OfferBlocker(p, OfferType.BuildTradeMission, 25, i.first.Colony.Pos));
                numAdded++;
                if (numAdded >= 3)
                    break;
            }

            neg.Update();
            neg.Message = StringDB.LOC[875];
            neg.KeyItems.Add(items[0].first);

            SendOffer(neg);

            Monitor("Build Trade Mission", p);

            // Blocked(t, p) ignores Tech and Pos, so the 25-turn position blockers added above
            // also block this offer type for p, not just this 6-turn one.
            blockers.Add(new OfferBlocker(p, OfferType.BuildTradeMission, 6));

            return true;
        }

        /// <summary>
        /// Mirrors BuildTradeMission with the two players swapped in GetAllowedLocations and
        /// InstanceBuildBuilding; each colony must also lie inside p's movement mask and be
        /// believed by p to belong to this player, and the offer is balanced before sending.
        /// </summary>
        private bool ReceiveTradeMission(Player p)
        {
            if (Blocked(OfferType.ReceiveTradeMission, p))
                return false;

            if (Game.Diplomacy.AtWar(player, p))
                return false;

            Relationship.DiplomaticStance ds = relations.GetStance(p);
            if (ds == Relationship.DiplomaticStance.Attack || ds == Relationship.DiplomaticStance.PrepareToAttack || ds == Relationship.DiplomaticStance.Weaken || relations.ExpectedToAttack.Contains(p))
                return false;

            if (relations.GetTrust(p) < -0.3)
                return false;

            Negotiation neg = new Negotiation(player, p);
            List<Colony> colonies = OfferAllowBuilding.GetAllowedLocations(p, player, FacilityType.TradeMission, neg);

            if (colonies.Count == 0)
                return false;

            List<Pair<InstanceBuildBuilding, float>> items = new List<Pair<InstanceBuildBuilding, float>>(colonies.Count);

            foreach (Colony col in colonies)
            {
                // Colonies that fail the movement-mask or believed-owner test are skipped before
                // any valuation.
                if (p.MovementMask.Allowed(col.Pos) && p.PlayerBelievedToOwnStar(col) == player)
                {
                    if (Blocked(OfferType.ReceiveTradeMission, p, col.Pos))
                        continue;

                    InstanceBuildBuilding ib = new InstanceBuildBuilding(FacilityType.TradeMission, col, player, p);
                    float valueToMe = negotiator.ValueItem(ib, player, false, true);
                    float valueToThem = negotiator.ValueItem(ib, player, true, true);
                    if (valueToMe > valueToThem)
                        items.Add(new Pair<InstanceBuildBuilding, float>(ib, valueToMe - valueToThem));
                }
            }

            if (items.Count == 0)
                return false;

            items.Sort(delegate(Pair<InstanceBuildBuilding, float> x, Pair<InstanceBuildBuilding, float> y)
            {
                return -Comparer<float>.Default.Compare(x.second, y.second);
            });

            //add the three best items
            int numAdded = 0;
            foreach (Pair<InstanceBuildBuilding, float> i in items)
            {
                neg.ItemsDemanded.Add(i.first);
                neg.ItemsOffered.Add(i.first);
                blockers.Add(new OfferBlocker(p, OfferType.ReceiveTradeMission, 25, i.first.Colony.Pos));
                numAdded++;
                if (numAdded >= 3)
                    break;
            }

            neg.Update();
            neg.Message = StringDB.LOC[876];
            negotiator.BalanceOffer(neg);
            neg.KeyItems.Add(items[0].first);

            SendOffer(neg);

            Monitor("Build Trade Mission", p);

            blockers.Add(new OfferBlocker(p, OfferType.ReceiveTradeMission, 6));

            return true;
        }

        


        /// <summary>
        /// Logs the outcome of the latest SendOffer under a key made of the label, p's short name
        /// and Accepted or Rejected; a counter, another answer or no response adds no suffix.
        /// </summary>
        private void Monitor(string s,Player p)
        {
            string key = s + " to " + p.ShortName;
            if (lastResponse != null)
            {
                if (lastResponse.Answer == Response.ResponseType.Accept)
                {
                    key += " Accepted";
                }
                else if (lastResponse.Answer == Response.ResponseType.Decline)
                {
                    key += " Rejected";
                }
            }
            string message;

            if (lastNegotiation != null)
            {
                List<OfferItemInstance> items;
                // Items are listed from this player's side: when the final negotiation is a
                // counter-offer proposed by the other party, its offered and demanded lists swap
                // meaning.
                if (lastNegotiation.Proposer == player)
                    items = lastNegotiation.ItemsOffered;
                else
                    items = lastNegotiation.ItemsDemanded;
                message = "Offered\r\n";
                foreach (OfferItemInstance i in items)
                {
                    message += i.Text + "\r\n";
                }
                if (lastNegotiation.Proposer == player)
                    items = lastNegotiation.ItemsDemanded;
                else
                    items = lastNegotiation.ItemsOffered;
                message += "\r\nReceived\r\n";
                foreach (OfferItemInstance i in items)
                {
                    message += i.Text + "\r\n";
                }

                message += "\r\n Rounds " + lastNegotiation.NumRounds;
            }
            else
            {
                message = "Outcome unknown";
            }

            // The backslashes place the entry under a Relationships, Offers path in the AI
            // monitor.
            DebugAndTest.Monitor.AddAIInfo("Relationships\\Offers\\" + key, message);
        }

        /// <summary>
        /// Routes a negotiation by its listener: a dialog for the local UI player, a queued message
        /// for other humans, and an automatic exchange for AI listeners.
        /// </summary>
        void SendOffer(Negotiation neg)
        {
            lastResponse = null;
            lastNegotiation = null;

            if (neg.Listener.Human)
            {
                // Only the UI player outside LAN and PBEM games is asked at once; Invoke hands
                // OpenNegotiation to the main panel, and the dialog's LastResponse and
                // LastCompletedNegotiation are read right after it returns.
                if (neg.Listener == Game.UIPlayer && Game.MultiplayerType != Game.GameType.LAN && Game.MultiplayerType != Game.GameType.PBEM)
                {
                    MakeOfferDelegate func = Game.MainGamePanel.OpenNegotiation;
                    Game.MainGamePanel.Invoke(func, neg);
                    // A null LastResponse counts as unanswered, and the offer is also queued as a
                    // player message.
                    if (Diplomacy.UI.NegotiationDialog.LastResponse == null)
                    {
                        //add to player messages as missed
                        Game.UIPlayer.AddPlayerMessage(new PMNegotiation(neg));
                    }
                    lastResponse = Diplomacy.UI.NegotiationDialog.LastResponse;
                    lastNegotiation = Diplomacy.UI.NegotiationDialog.LastCompletedNegotiation;
                }
                else
                {
                    // Other humans, and any human in LAN or PBEM games, get the offer as a message
                    // to answer later, so the outcome here stays unknown.
                    neg.Listener.AddPlayerMessage(new PMNegotiation(neg));
                }
            }
            else
            {
                NegotiateWithAI(neg);
            }
        }

        /// <summary>
        /// The listener AI answers first; a counter is passed to this AI's relations, and counters
        /// alternate until one side accepts or declines, or until the negotiation has more than
        /// three rounds, when the listener's counter becomes a decline. The final version is
        /// concluded as accepted only on an Accept answer.
        /// </summary>
        void NegotiateWithAI(Negotiation neg)
        {
            Response response;
            while (true)
            {
                response = neg.Listener.AIPlayer.Relations.RespondToOffer(neg);
                if (response.Answer == Response.ResponseType.Counter)
                {
                    if (neg.NumRounds > 3)
                    {
                        response = new Response(Response.ResponseType.Decline, "");
                        break;
                    }
                    
                    // From here neg is the counter-offer, so the negotiation concluded and logged
                    // is the latest version, not the one passed in.
                    neg = response.CounterOffer;
                    response = relations.RespondToOffer(neg);
                    if (response.Answer == Response.ResponseType.Counter)
                    {
                        neg = response.CounterOffer;
                        continue;
                    }
                    else
                    {
                        break;
                    }
                }
                else
                {
                    break;
                }
            }

            if (Game.MultiplayerType == Game.GameType.LAN)
            {
                // In LAN play the final answer is also recorded as an order before the local
                // conclusion.
                Order.AddNegotiationOrder(player, neg, response.Answer, false);
            }

            neg.Conclude(response.Answer == Response.ResponseType.Accept);

            lastResponse = response;
            lastNegotiation = neg;
        }

        /// <summary>
        /// Matches any blocker of this type for p, whatever its Tech or Pos.
        /// </summary>
        bool Blocked(OfferType t, Player p)
        {
            return (blockers.Exists(delegate(OfferBlocker x) { return (x.Type == t && x.Player == p); }));
        }

        /// <summary>
        /// Compares Tech with ==, so a null tech matches general and position blockers, which all
        /// leave Tech null.
        /// </summary>
        bool Blocked(OfferType t, Player p,TechnologyItem tech)
        {
            return (blockers.Exists(delegate(OfferBlocker x) { return (x.Type == t && x.Player == p && x.Tech == tech); }));
        }

        /// <summary>
        /// Compares Pos exactly; general blockers hold (-1, -1).
        /// </summary>
        bool Blocked(OfferType t, Player p, SPos pos)
        {
            return (blockers.Exists(delegate(OfferBlocker x) { return (x.Type == t && x.Player == p && x.Pos == pos); }));
        }

        /// <summary>
        /// Decrements every blocker, then removes those at zero or below; a blocker created with 1
        /// turn is gone at the next call.
        /// </summary>
        void UpdateBlockers()
        {
            foreach (OfferBlocker b in blockers)
            {
                b.Turns--;
            }

            blockers.RemoveAll(delegate(OfferBlocker x) { return x.Turns <= 0; });
        }
    }
}

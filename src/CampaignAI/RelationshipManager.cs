/*
 * Runs one AI player's diplomacy. Each turn it measures the war balance, picks an overall
 * strategy, decides whom to attack or prepare against, and sets a stance and trade policy toward
 * every other player before handing offers to the OfferInitiater. Liking, trust, stance and
 * contact history for each player live in the Relationships array, indexed by Player.Index and
 * filled by Init, which must run before anything reads it. WarStrength builds strength snapshots
 * of a player, its transitive enemies and its helpers, and the stance decisions compare these
 * snapshots. Public methods answer queries from battle, negotiation and trade code, and turn game
 * events into liking and trust changes.
 */
using System;
using System.Collections.Generic;
using Armada2526.Diplomacy;
using Feeling = Armada2526.CampaignAI.Feeling;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
namespace Armada2526.CampaignAI
{
	/// <summary>
	/// Marked [Serializable], so every field type here must be serializable as well, including the
	/// nested WarStrength, which carries the attribute too.
	/// </summary>
	[Serializable]
	class RelationshipManager
	{
		AIPlayer aiPlayer;
		Player player;
		/// <summary>
		/// The same Negotiator instance is passed to the OfferInitiater in the constructor, so
		/// incoming responses and outgoing offers go through one object.
		/// </summary>
		Negotiator negotiator;
		OfferInitiater oi;

		/// <summary>
		/// Set once per turn by DecideGrandDiplomaticStrategy from the fresh WarStrength snapshot,
		/// then read by DecideStrategyVsEnemy and DecideWhoToAttack to choose stances.
		/// </summary>
		enum GrandDiplomaticStrategy
		{
			ContinueWar,
			OfferTerms,
			Disengage,
			SeekTerms,
			PrepareForWar,
            RemainAtPeace
		}

		[Serializable]
		public class WarStrength
		{
			public int ourStrengthEc;
			public int ourStrengthMil;

			public int allianceTotalEc;
			public int allianceTotalMil;
			public int enemyTotalEc;
			public int enemyTotalMil;
			/// <summary>
			/// Only enemies directly at war with Player and with a nonzero threat rating add to
			/// these two totals; enemies that are in the list only through the transitive search
			/// add nothing here.
			/// </summary>
			public int enemyTotalAgainstUsEc;
			public int enemyTotalAgainstUsMil;

			public List<Player> enemyList;
			public List<Player> helperList;

			public WarStrength(Player p)
			{
				Player = p;

				// Both lists come from a transitive search: enemies of our enemies become helpers,
				// and enemies of those helpers become enemies, until neither list grows.
				RelationshipManager.GetEnemyAndAllyList(p, out enemyList, out helperList);

                SumAllianceTotals();
			}

			public Player Player { get; private set; }

			private void SumAllianceTotals()
			{
				ourStrengthMil = IntellManager.GetMilitaryStrength(Player);
				ourStrengthEc = IntellManager.GetEconomicStrength(Player);

				allianceTotalEc = ourStrengthEc;
				allianceTotalMil = ourStrengthMil;

				foreach (Player p in helperList)
				{
					allianceTotalMil += IntellManager.GetMilitaryStrength(p);
					allianceTotalEc += IntellManager.GetEconomicStrength(p);
				}

				enemyTotalEc = 0;
				enemyTotalMil = 0;

                enemyTotalAgainstUsEc = 0;
                enemyTotalAgainstUsMil = 0;

				foreach (Player p in enemyList)
				{
					enemyTotalEc += IntellManager.GetEconomicStrength(p);
					enemyTotalMil += IntellManager.GetMilitaryStrength(p);

					// Each qualifying enemy is counted as splitting its forces evenly across its
					// wars: an enemy with military 900 fighting three players adds 300 to
					// enemyTotalAgainstUsMil.
					if (Game.Diplomacy.AtWar(p, Player) && Player.AIPlayer.IntellManager.ThreatFromPlayer(p) != 0)
					{
						int numEnemies = Game.Diplomacy.NumEnemies(p);

						enemyTotalAgainstUsMil += IntellManager.GetMilitaryStrength(p) / numEnemies;
						enemyTotalAgainstUsEc += IntellManager.GetEconomicStrength(p) / numEnemies;
					}
				}
			}
		}

		#region Data
		/// <summary>
		/// Our own latest snapshot. It is rebuilt at the start of every DoTurn and read by the
		/// strategy, stance and attack steps of that turn. It stays null until the first turn
		/// unless CareAboutWar creates it earlier.
		/// </summary>
		WarStrength ws;

		GrandDiplomaticStrategy grandDiplomaticStrategy;
		
		#endregion

		#region Basic RelationShipManagement
		/// <summary>
		/// Relationships is not created here; Init must be called once the game's player list is
		/// complete.
		/// </summary>
		public RelationshipManager(AIPlayer owner)
		{
			aiPlayer = owner;
			player = aiPlayer.Player;
			negotiator = new Negotiator(aiPlayer, this);
			oi = new OfferInitiater(aiPlayer, this, negotiator);
			AttackThisTurn = new List<Player>();
			PrepareToAttack = new List<Player>();
			ExpectedToAttack = new List<Player>();
			BuildingCheats = new List<Player>();
		}
		/// <summary>
		/// One entry per player, indexed by Player.Index, including a slot for our own player.
		/// </summary>
		public Relationship[] Relationships { get; private set; }
		public List<Player> AttackThisTurn { get; private set; }
		public List<Player> PrepareToAttack { get; private set; }
		public List<Player> ExpectedToAttack { get; private set; }
		public bool AtWar { get { return Game.Diplomacy.GetEnemyList(player).Count > 0; } }
		/// <summary>
		/// Receives every player who destroyed, outside combat, a facility at most ten turns old.
		/// Adds do not check for duplicates, and nothing in this class clears the list.
		/// </summary>
		public List<Player> BuildingCheats {get; private set; }
        /// <summary>
        /// Sizing the array by the player count and storing by p.Index requires the indexes to run
        /// from 0 to count minus 1.
        /// </summary>
        internal void Init()
		{
			Relationships = new Relationship[Game.players.Count];
			foreach (Player p in Game.players)
			{
				Relationships[p.Index] = new Relationship(aiPlayer, p);
			}
		}

		/// <summary>
		/// The order matters: AssessWarSituation sets ws and the grand strategy that every later
		/// step reads; DecideWhoToAttack rebuilds the attack lists that DecidePolicyToEachPlayer
		/// turns into stances; offers are made only after the stances are current; the debug output
		/// reads ws.
		/// </summary>
		internal void DoTurn()
		{
			AssessWarSituation();
			DecideWhoIsExpectedToAttack();
			DecideWhoToAttack();
			DecidePolicyToEachPlayer();
			oi.MakeOffers();

			OutputDebugInfo();
		}

		

		public Response RespondToOffer(Negotiation neg)
		{
			return negotiator.RespondToOffer(neg);
		}

		/// <summary>
		/// Compares p's strength, divided among its active enemies plus one for us, added to what
		/// is already against us, with 1.2 times our own strength. Example: p military 600 with two
		/// active enemies gives 200; with 500 already against us the total is 700, above 1.2 × 500
		/// = 600, so it returns true. The immediate case checks military only; otherwise military
		/// and economy are summed on both sides. The snapshot is built lazily if no turn has run
		/// yet.
		/// </summary>
		public bool CareAboutWar(Player p, bool immediate)
		{
			int ourMilAgainstP = IntellManager.GetMilitaryStrength(p);
			int ourEcAgainstP = IntellManager.GetEconomicStrength(p);

			ourMilAgainstP /= (Game.Diplomacy.NumActiveEnemies(p) + 1);
			ourEcAgainstP /= (Game.Diplomacy.NumActiveEnemies(p) + 1);

            if (ws == null)
            {
                ws = new WarStrength(player);
            }
            if (immediate)
            {
                return ourMilAgainstP + ws.enemyTotalAgainstUsMil > 1.2 * ws.ourStrengthMil;
            }
			if (ourMilAgainstP + ourEcAgainstP + ws.enemyTotalAgainstUsMil + ws.enemyTotalAgainstUsEc >
				 1.2 * (ws.ourStrengthMil + ws.ourStrengthEc))
			{
				return true;
			}

			return false;
		}

		public bool ShouldAttackPlayerAt(Player p, Campaign.BattleResolver.PendingBattleDescription pb)
		{
			SPos pos = pb.Pos;
			float ourForce = 0;
			float theirForce = 0;

			// Side strength is the sum of each ship type's maximum air combat value; side 0 is
			// pb.Ships[0] and side 1 is pb.Ships[1].
			foreach (Ship s in pb.Ships[0])
			{
				ourForce += PolicyManager.GetMaxAirCombatValue(s.Type);
			}
			foreach (Ship s in pb.Ships[1])
			{
				theirForce += PolicyManager.GetMaxAirCombatValue(s.Type);
			}

			// When we are on side 0 we need at least equal air strength and, at a colony, a ground
			// attack that meets its defence.
			if (pb.Sides[0].Contains(player))
			{
				if (ourForce < theirForce)
				{
					return false;
				}
				if (pb.Colony != null)
				{
					float landAtt = 0;
					foreach(Ship s in pb.Ships[0])
					{
						landAtt += PolicyManager.GetMaxGroundAttackValue(s.Type);
						if (s.Cargo != null && s.Cargo.CargoType == CargoItem.ItemType.GroundUnit)
						{
							landAtt += PolicyManager.GetValueOfGroundUnit(s.Cargo.GroundUnit);
						}
					}
					float defence = PolicyManager.ColonyDefenceValue(pb.Colony);
					// Ground units count for a third of their value. Example: defence 50 and
					// ground units worth 90 give 80, so the ships' ground attack plus carried
					// ground units must reach 80 and be above zero.
					defence += PolicyManager.ColonyGroundUnitValue(pb.Colony) / 3f;

					if (landAtt < defence || landAtt == 0)
					{
						return false;
					}
				}
			}
			else
			{
				// When we are not on side 0 the test is reversed: side 1's total must not be below
				// side 0's.
				if (theirForce < ourForce)
				{
					return false;
				}
			}

			// Once the force checks pass, a player on this turn's attack list is always engaged,
			// even under a peace obligation.
			if (AttackThisTurn.Contains(p))
			{
				return true;
			}

			// Outside a planned attack, any remaining peace obligation forbids the battle, and
			// otherwise only an empty location where a resourced colony plan exists justifies it.
			if (Game.Diplomacy.TurnsToKeepPeace(player, p) > 0)
			{
				return false;
			}

			Colony c = Colony.GetColonyAt(pos);

			if (c == null)
			{
                if (aiPlayer.PopulationManager.HasResourcedPlanToFoundColonyAt(pos))
                {
                    return true;
                }
			}

			return false;
		}

		public bool HonorDefensiveAlliance(Player attacker, Player target)
		{
			// return true if we are to help an ally attack in self defence
			bool helpAlly = false;

			// Without a peace obligation toward the attacker we always help. With one, we help
			// only if we like the target at least as much as the attacker, or if our own stance
			// toward the attacker is already hostile.
			if (Game.Diplomacy.TurnsToKeepPeace(player, attacker) > 0)
			{	// don't save face by breaking NAP / Assist neighbour
                if (GetLiking(target) >= GetLiking(attacker))
                {
                    helpAlly = true;
                }
                Relationship.DiplomaticStance atkStance = Relationships[attacker.Index].Stance;

                if (atkStance == Relationship.DiplomaticStance.Attack ||
                    atkStance == Relationship.DiplomaticStance.PrepareToAttack ||
                    atkStance == Relationship.DiplomaticStance.Weaken)
                {
                    helpAlly = true;
                }
			}
			else
			{
				helpAlly = true;
			}

			return helpAlly;
		}

		/// <summary>
		/// Returns true for the Attack, ContinueWar, Crush and OfferTerms stances; every other
		/// stance, including SeekTerms, OfferEqualPeace, PrepareToAttack and Weaken, returns false.
		/// </summary>
		public bool ShouldAttack(Player p)
		{
			Relationship.DiplomaticStance stance = Relationships[p.Index].Stance;

			if (stance == Relationship.DiplomaticStance.Attack)
			{
				return true;
			}

			if (stance == Relationship.DiplomaticStance.ContinueWar ||
				  stance == Relationship.DiplomaticStance.Crush ||
				  stance == Relationship.DiplomaticStance.OfferTerms)
			{
				return true;
			}

			return false;
		}

		public bool HasEverContacted(Player p)
		{
			return Relationships[p.Index].HasEverContacted;
		}

		public void NegotiationConcluded(Negotiation neg, Response.ResponseType answer)
		{
			Player otherPlayer;

			// The other party is whichever side of the negotiation is not us.
			if (neg.Proposer == player)
			{
				otherPlayer = neg.Listener;
			}
			else
			{
				otherPlayer = neg.Proposer;
			}

			bool weProposed = neg.Proposer == player;
			bool weListened = neg.Listener == player;


			// Any concluded negotiation marks contact, whatever the answer.
			Relationships[otherPlayer.Index].HasEverContacted = true;

			if (answer == Response.ResponseType.Accept)
			{
				negotiator.AdjustAttitudeForAcceptance(neg);

				// A favour is recorded when we received a Favor offer, or when our proposal
				// answered a previous Favor; the turn is stored on that player's relationship.
				if ((neg.OfferStyle == Negotiation.OfferStyleType.Favor && weListened) ||
					 (neg.PreviousStyle == Negotiation.OfferStyleType.Favor && weProposed))
				{
					Relationships[otherPlayer.Index].LastFavourTurn = Game.CurrentTurn;
				}
			}
			else if (answer == Response.ResponseType.Decline)
			{
				// A declined threat in either direction costs Medium liking, any other decline
				// only VSmall. Answers other than Accept and Decline change nothing except the
				// contact flag.
				if ((neg.OfferStyle == Negotiation.OfferStyleType.Threat && weListened) ||
					 (neg.PreviousStyle == Negotiation.OfferStyleType.Threat && weProposed))
				{
					ReduceLiking(otherPlayer, Feeling.Medium);
				}
				else
				{
					ReduceLiking(otherPlayer, Feeling.VSmall);
				}
			}
		}

		public void DefensiveAllianceNotHonoured(Player ally, Player attacker)
		{
			ReduceLiking(ally, Feeling.Large);
			ReduceTrust(ally, Feeling.Large);
		}

		/// <summary>
		/// Penalties scale inversely with the facility's age when it is destroyed outside combat.
		/// Example: built on turn 40 and destroyed on turn 55 gives 15 turns, so Small liking and
		/// Small trust are lost; at ten turns or less the player also loses Medium liking and Large
		/// trust and is added to BuildingCheats.
		/// </summary>
		public void NotifyBuildingDestroyed(Player p, Facility f, bool inCombat)
		{
			if (!inCombat)
			{
				int turnsExist = Game.CurrentTurn - f.TurnCreated;

				if (turnsExist > 20)
				{
					ReduceLiking(p, Feeling.Small);
				}
				else if (turnsExist > 10)
				{
					ReduceLiking(p, Feeling.Small);
					ReduceTrust(p, Feeling.Small);
				}
				else
				{
					ReduceLiking(p, Feeling.Medium);
					ReduceTrust(p, Feeling.Large);
					BuildingCheats.Add(p);
				}
			}

            // for negotiations
            Predicate<Negotiation> pred = n =>
			{
				return n.ItemsOffered.Exists(x =>
				{
					InstanceBuildBuilding ibb = x as InstanceBuildBuilding;
					return ibb != null && ibb.BuildingType == f.FacilityType && ibb.Colony == f.Colony;
				});
			};

            Negotiation neg = Game.Diplomacy.GetNegotiationRelatedToCondition(player, p, pred);

            if (neg != null)
            {
                List<ObligationBase> oblis = new List<ObligationBase>();

                // Only regular-payment obligations tied to that negotiation are collected, and
                // they are cancelled only when our player is AI-controlled.
                foreach (ObligationBase obli in Game.Diplomacy.GetCancellableObligationsTo(player, p, neg))
                {
                    if (obli is ObligationRegularPayment) 
                    {
                        oblis.Add(obli);
                    }
                }

                if (player.AI)
                {
                    foreach (ObligationBase obli in oblis)
                    {
                        Game.Diplomacy.CancelObligation(obli);
                    }
                }
            }
		}

		public bool GiveOpinion(Player inquirer, Player askedAbout, out string responseText)
		{
			bool wasTruthful = true;
			Player subject = askedAbout;
			Relationship relation = Relationships[subject.Index];
			Speech.Opinion opinon = Speech.Opinion.NoOpinion;

			// An inquirer liked below -0.15 gets a refusal, and only in that case does the method
			// report an untruthful answer.
			if (GetLiking(inquirer) < -0.15)
			{
				opinon = Speech.Opinion.NotSaying;
				wasTruthful = false;
			}
			else
			{
				if (!Game.Diplomacy.IsKnown(player, subject))
				{
					opinon = Speech.Opinion.NeverMet;
				}
				else
				{
					if (Game.Diplomacy.AtWar(player, subject))
					{
						// At war, only strong dislike below -0.75 combined with an Attack or Crush
						// stance is voiced as bitter enmity.
						if (relation.Likes < -0.75 && (relation.Stance == Relationship.DiplomaticStance.Attack ||
							relation.Stance == Relationship.DiplomaticStance.Crush))
						{
							opinon = Speech.Opinion.BitterEnemy;
						}
						else
						{
							opinon = Speech.Opinion.AtWar;
						}
					}
					else
					{
						// The checks run in priority order: attack plans, fear of attack, stance,
						// then dislike and distrust before liking and trust. A player with liking
						// 0.5 and trust -0.3 therefore gets SlightlyDistrust.
						if (AttackThisTurn.Contains(subject))
						{
							opinon = Speech.Opinion.AttackSoon;
						}
						else if (PrepareToAttack.Contains(subject))
						{
							opinon = Speech.Opinion.AttackWhenStrongEnough;
						}
						else if (ExpectedToAttack.Contains(subject))
						{
							opinon = Speech.Opinion.FearWillAttack;
						}
						else if (relation.Stance == Relationship.DiplomaticStance.Weaken)
						{
							opinon = Speech.Opinion.Weaken;
						}
						else if (relation.Stance == Relationship.DiplomaticStance.Support)
						{
							opinon = Speech.Opinion.Supporting;
						}
						else if (relation.Likes < -0.4)
						{
							opinon = Speech.Opinion.StronglyDislike;
						}
						else if (relation.Trust < -0.4)
						{
							opinon = Speech.Opinion.StronglyDistrust;
						}
						else if (relation.Trust < -0.2)
						{
							opinon = Speech.Opinion.SlightlyDistrust;
						}
						else if (relation.Likes < -0.2)
						{
							opinon = Speech.Opinion.SlightlyDislike;
						}
						else if (relation.Likes > 0.4)
						{
							opinon = Speech.Opinion.StronglyLike;
						}
						else if (relation.Likes > 0.2)
						{
							opinon = Speech.Opinion.SlightlyLike;
						}
						else if (relation.Trust > 0.1)
						{
							opinon = Speech.Opinion.SlightlyTrust;
						}
						else if (Game.Diplomacy.Allied(player, subject))
						{
							opinon = Speech.Opinion.Allies;
						}
						else if (Game.Diplomacy.TurnsToKeepPeace(player, subject) > 0)
						{
							opinon = Speech.Opinion.WePromisedNoAttack;
						}
					}
				}
			}

			responseText = Speech.GiveOpinion(player, subject, opinon);

			return wasTruthful;
		}

		public double GetTrust(Player p)
		{
			return Relationships[p.Index].Trust;
		}

		public double GetLiking(Player p)
		{
			return Relationships[p.Index].Likes;
		}

		public void SetTrust(Player p, double val)
		{
			Relationships[p.Index].Trust = val;
		}

		public void SetLiking(Player p, double val)
		{
			Relationships[p.Index].Likes = val;
		}

		/// <summary>
		/// The Feeling overloads pass a direction flag to the relationship, while the double
		/// overloads pass a signed amount, with Reduce negating it.
		/// </summary>
		public void ReduceLiking(Player p, Feeling amount)
		{
			Relationships[p.Index].AdjustLiking(amount, true);
		}
		public void ReduceLiking(Player p, double amount)
		{
			Relationships[p.Index].AdjustLiking(-amount);
		}

		public void IncreaseLiking(Player p, Feeling amount)
		{
			Relationships[p.Index].AdjustLiking(amount, false);
		}

		public void IncreaseLiking(Player p, double amount)
		{
			Relationships[p.Index].AdjustLiking(amount);
		}

		public void ReduceTrust(Player p, Feeling amount)
		{
			Relationships[p.Index].AdjustTrust(amount, true);
		}

		public void ReduceTrust(Player p, double amount)
		{
			Relationships[p.Index].AdjustTrust(-amount);
		}

		public void IncreaseTrust(Player p, Feeling amount)
		{
			Relationships[p.Index].AdjustTrust(amount, false);
		}

		public void IncreaseTrust(Player p, double amount)
		{
			Relationships[p.Index].AdjustTrust(amount);
		}

		public void ReduceLikingForDead(Player p, int populationLost)
		{
			// The lost population is added back so the proportion is measured against the
			// population before the loss. Example: 900 remaining and 100 lost gives 0.1, reducing
			// liking by about 0.033.
			int totalPop = Colony.CountTotalPopOwn(player) + populationLost;
			float proportion = (float)populationLost / (float)totalPop;

			Relationships[p.Index].Likes -= proportion / 3f;
		}

		public void ReduceLikingForMoneyLost(Player p, int amount)
		{
			if (amount == 0)
			{
				return;
			}
			// Income is increased by the lost amount, so 100 lost against an expected income of
			// 300 gives 100 / 400 = 0.25 and reduces liking by 0.125.
			int income = player.ExpectedIncome();

			income += amount;

			float proportion = (float)amount / (float)income;

			Relationships[p.Index].Likes -= proportion / 2f;
		}

		public Relationship.DiplomaticStance GetStance(Player p)
		{
			return Relationships[p.Index].Stance;
		}

		public float GetItemCost(OfferItemInstance oi, bool useRelationship)
		{
			// Cost and value both come from Negotiator.ValueItem for our player; the third
			// argument picks cost (true) or value (false).
			return negotiator.ValueItem(oi, player, true, useRelationship);
		}

		public float GetItemValue(OfferItemInstance oi, bool useRelationship)
		{
			return negotiator.ValueItem(oi, player, false, useRelationship);
		}

		public List<TechnologyItem> PreparedToOfferTech(List<TechnologyItem> items, Player other)
		{
			// An empty input returns a fresh empty list rather than the caller's list.
			if (items.Count == 0)
			{
				return new List<TechnologyItem>();
			}

			List<TechnologyItem> offer = new List<TechnologyItem>(items.Count);

			try
			{
				double trust = GetTrust(other);
				double liking = GetLiking(other);


				bool techShips = true;
				bool techTroops = true;
                bool techEconomy = true;

				Relationship.DiplomaticStance stance = GetStance(other);

				// At war, ship and troop technology is withheld unless our stance is SeekTerms;
				// the trust, liking and Weaken rules below apply only at peace.
				if (Game.Diplomacy.AtWar(player, other))
				{
					if (stance != Relationship.DiplomaticStance.SeekTerms)
					{
						techShips = techTroops = false;
					}
				}
				else
				{
					// At peace the flags only ever switch off, so the restrictions add up.
					// Example: trust -0.3 withholds ships; trust -0.5 withholds ships and troops.
					if (ExpectedToAttack.Contains(other))
					{
						techShips = false;
					}

					if (stance == Relationship.DiplomaticStance.Attack || stance == Relationship.DiplomaticStance.PrepareToAttack)
					{
						techShips = techTroops = false;
					}
					if (stance == Relationship.DiplomaticStance.Weaken)
					{
						techEconomy = techTroops = techShips = false;
					}

					// Trust or liking below -0.6 ends the method with the still empty offer list.
					if (trust < -0.6 || liking < -0.6)
					{
						// don't even bother
						return offer;
					}
					if (trust < -0.2)
					{
						techShips = false;
					}

					if (trust < -0.4)
					{
						techTroops = false;
					}
				}

				foreach (TechnologyItem tech in items)
				{
                    // Techs without a military item pass this gate. ShipType and GroundUnitType
                    // items pass only while techShips holds, and DefenceType items only while
                    // techTroops holds.
                    if (tech.MilitaryItem == null || ((techShips || tech.MilitaryItem.GetType() != typeof(ShipType)) &&
                            (techShips || tech.MilitaryItem.GetType() != typeof(GroundUnitType)) &&
                            (techTroops || tech.MilitaryItem.GetType() != typeof(DefenceType))))
                    {
                        bool noTech = false;
                        // Each capability can veto the tech according to the flags; the first veto
                        // stops the scan, and DustNavigation vetoes at once.
                        foreach (Capability cap in tech.Capabilities)
                        {
                            if (cap.Ability == CapabilityType.DustNavigation)
                            {
                                if (techTroops == false || techEconomy == false)
                                {
                                    noTech = true;
                                    break;
                                }
                            }
                            if (cap.Ability == CapabilityType.Scan || cap.Ability == CapabilityType.Hypersense)
                            {
                                if (techTroops == false)
                                {
                                    noTech = true;
                                }
                            }
                            else if (cap.Ability == CapabilityType.Teleport)
                            {
                                if (techEconomy == false || techTroops == false)
                                {
                                    noTech = true;
                                }
                                else if (techShips == false && cap.Level > 0)
                                {
                                    noTech = true;
                                }
                            }
                            else if (cap.Ability == CapabilityType.UseWormholes)
                            {
                                if (techEconomy == false || techShips == false || techTroops == false)
                                {
                                    noTech = true;
                                }
                            }
                            else if (cap.Ability == CapabilityType.BioAttack || cap.Ability == CapabilityType.NanoAttack ||
                                        cap.Ability == CapabilityType.BioNanoAttack)
                            {
                                if (techShips == false)
                                {
                                    noTech = true;
                                }
                            }
                            else if (cap.Ability == CapabilityType.BioDefence || cap.Ability == CapabilityType.NanoDefence)
                            {
                                if (techTroops == false)
                                {
                                    noTech = true;
                                }
                            }
                            else if (cap.Ability == CapabilityType.ExtendedMoveRange || cap.Ability == CapabilityType.OrderInTransit)
                            {
                                if (techTroops == false || techShips == false)
                                {
                                    noTech = true;
                                }
                            }
                            else if (cap.Ability == CapabilityType.PsychicAttack || cap.Ability == CapabilityType.PsychicDefense ||
                                    cap.Ability == CapabilityType.Concentration)
                            {
                                if (techTroops == false || techShips == false)
                                {
                                    noTech = true;
                                }
                            }
                            else if (cap.Ability == CapabilityType.XenoControl)
                            {
                                if (techShips == false || techEconomy == false)
                                {
                                    noTech = true;
                                }
                            }
                            else if (cap.Ability == CapabilityType.PleaForMercy && techTroops == false)
                            {
                                noTech = true;
                            }

                            // When economy tech is withheld, a tech that leads to a facility with
                            // any mine-income capability is also vetoed.
                            if (techEconomy == false)
                            {
                                foreach (ProductionItem pi in tech.LeadsToItem)
                                {
                                    FacilityType ft = pi as FacilityType;

                                    if (ft != null)
                                    {
                                        if (ft.Has(CapabilityType.MineIncome) || ft.Has(CapabilityType.AsteroidMineIncome) ||
                                            ft.Has(CapabilityType.CometMineIncome))
                                        {
                                            noTech = true;
                                        }
                                    }
                                }
                            }

                            if (noTech)
                            {
                                break;
                            }
                        }

                        if (!noTech)
                        {
                            offer.Add(tech);
                        }
                    }
				}
			}
			catch (Exception)
			{
			}

			return offer;
		}

		/// <summary>
		/// Only non-AI players are embargoed, never on Easy, and only for hostile stances. An
		/// existing trade obligation to them blocks it.
		/// </summary>
		public bool WantToEmbargo(Player p)
		{
			if (Game.DifficultyLevel == Game.Difficulty.Easy || p.AI)
			{
				return false;
			}

			Relationship.DiplomaticStance ourStance = Relationships[p.Index].Stance;

			bool wantToEmb = false;

			if (ourStance == Relationship.DiplomaticStance.Attack || ourStance == Relationship.DiplomaticStance.PrepareToAttack ||
				 ourStance == Relationship.DiplomaticStance.Weaken)
			{
				wantToEmb = true;
			}

			if (!wantToEmb)
			{
				return false;
			}

			if (Game.Diplomacy.GetObligationTo(player, p, typeof(ObligationTrade)) != null)
			{
				return false;
			}

			return true;
		}

		public IEnumerable<Player> RealAndPotentialEnemies()
		{
			if (ws != null)
			{
				foreach (Player p in ws.enemyList)
				{
					yield return p;
				}
			}

			foreach (Player p in AttackThisTurn)
			{
				yield return p;
			}
			foreach (Player p in PrepareToAttack)
			{
				yield return p;
			}
			foreach (Player p in ExpectedToAttack)
			{
				if (!AttackThisTurn.Contains(p) && !PrepareToAttack.Contains(p))
				{
					yield return p;
				}
			}
		}

		#endregion

		#region Private utilities methods

		private void AssessWarSituation()
		{
			ws = new WarStrength(player);

			DecideGrandDiplomaticStrategy();
		}

		private void OutputDebugInfo()
		{
			string s;

			s = "Enemies : ";

			foreach (Player p in ws.enemyList)
			{
				s += " " + p.ShortName;
			}

			string h;

			h = "Helpers : ";

			foreach (Player p in ws.helperList)
			{
				h += " " + p.ShortName;
			}

			string ss = "Our Strength   Military " + ws.ourStrengthMil + "  Economic " + ws.ourStrengthEc +
				"\r\nAgainst us     Military " + ws.enemyTotalAgainstUsMil + "  Economic " + ws.enemyTotalAgainstUsEc +
				"\r\nAlliance Total Military " + ws.allianceTotalMil + "  Economic " + ws.allianceTotalEc +
				"\r\nEnemy Total    Military " + ws.enemyTotalMil + "  Economic " + ws.enemyTotalEc;

			string aa = "Grand Diplomatic Strategy = " + grandDiplomaticStrategy.ToString();

			Monitor("", s + "\r\n" + h + "\r\n" + ss + "\r\n" + aa);

			string sss = "";

			foreach (Player p in Game.players)
			{
				sss += p.ShortName + " : " + Relationships[p.Index].Stance.ToString() + "\r\n";
			}

			Monitor("Stances", sss);
		}

		private void DecideGrandDiplomaticStrategy()
		{
			grandDiplomaticStrategy = GrandDiplomaticStrategy.RemainAtPeace;
			if (ws.enemyList.Count > 0)
			{
				if (ws.ourStrengthMil > ws.enemyTotalAgainstUsMil)
				{
					if (ws.ourStrengthEc + ws.ourStrengthMil > ws.enemyTotalAgainstUsEc + ws.enemyTotalAgainstUsMil)
					{
						grandDiplomaticStrategy = GrandDiplomaticStrategy.ContinueWar;
					}
					else
					{
						grandDiplomaticStrategy = GrandDiplomaticStrategy.OfferTerms;
					}
				}
				else
				{
					if (ws.allianceTotalMil > ws.enemyTotalMil)
					{
						grandDiplomaticStrategy = GrandDiplomaticStrategy.Disengage;
					}
					else if (ws.allianceTotalEc > ws.enemyTotalEc)
					{
						grandDiplomaticStrategy = GrandDiplomaticStrategy.Disengage;
					}
					else if (ws.ourStrengthMil * 1.2 < ws.enemyTotalAgainstUsMil ||
							 (ws.allianceTotalMil + ws.allianceTotalEc) * 1.25 < ws.enemyTotalEc + ws.enemyTotalMil)
					{
						grandDiplomaticStrategy = GrandDiplomaticStrategy.SeekTerms;
					}
					else
					{
						grandDiplomaticStrategy = GrandDiplomaticStrategy.SeekTerms;
					}
				}
			}
		}

		private void DecidePolicyToEachPlayer()
		{
			foreach (Player p in Game.players)
			{
				if (p == player)
				{
					continue;
				}

				if (!Game.Diplomacy.IsKnown(player, p))
				{
					Relationships[p.Index].Stance = Relationship.DiplomaticStance.Neutral;
					continue;
				}

				if (Game.Diplomacy.AtWar(player, p))
				{
					DecideStrategyVsEnemy(p);
					continue;
				}

				if (AttackThisTurn.Contains(p))
				{
					Relationships[p.Index].Stance = Relationship.DiplomaticStance.Attack;
					SetTradePolicies(p);
					continue;
				}
				if (PrepareToAttack.Contains(p))
				{
					Relationships[p.Index].Stance = Relationship.DiplomaticStance.PrepareToAttack;
					SetTradePolicies(p);
					continue;
				}

				SetStrategyAgainstNeutral(p);
				SetTradePolicies(p);
			}
		}

		private void SetTradePolicies(Player p)
		{
			// Trade orders are issued only for an AI player whose orders are given on this
			// machine.
			if (player.Human || !aiPlayer.OrderOnThisMachine())
			{
				return;
			}

			Relationship.DiplomaticStance stance = Relationships[p.Index].Stance;

			// trade
			if (!Game.Diplomacy.Embargoed(player, p, Campaign.Trade.Cydato))
			{
				// For each of the two trade items that is not embargoed, the policy order is
				// issued unless an existing trade obligation covers that item or our stance is
				// Support.
				if (!Game.Diplomacy.GetObligationsTo(player, p).Exists(x =>
				{
					return x is ObligationTrade && (x as ObligationTrade).Item == Campaign.Trade.Cydato;
				}) &&
					stance != Relationship.DiplomaticStance.Support)
				{
					CoreGame.Order.AddSetTradePolicy(player, p, Campaign.Trade.Cydato, true);
				}
			}
			if (!Game.Diplomacy.Embargoed(player, p, Campaign.Trade.Antimatter))
			{
				if (!Game.Diplomacy.GetObligationsTo(player, p).Exists(x =>
				{
					return x is ObligationTrade && (x as ObligationTrade).Item == Campaign.Trade.Antimatter;
				}) && 
				stance != Relationship.DiplomaticStance.Support)
				{
					CoreGame.Order.AddSetTradePolicy(player, p, Campaign.Trade.Antimatter, true);
				}
			}


			if (Game.Diplomacy.HasGeneralEmbargo(player, p))
			{
				// A general embargo is lifted only for friendly or neutral stances, only after
				// more than ten turns since it was set, and only if no embargo obligation toward
				// this player binds us.
				if ((stance == Relationship.DiplomaticStance.Support ||
					 stance == Relationship.DiplomaticStance.ImproveRelations ||
					 stance == Relationship.DiplomaticStance.Neutral) &&
					Game.CurrentTurn - Game.Diplomacy.TurnEmbargoLastSet(player, p) > 10)
				{
					List<ObligationBase> obligations = Game.Diplomacy.GetObligations(player);

					if (!obligations.Exists(x =>
						{
							return x is ObligationEmbargo && (x as ObligationEmbargo).Target == p;
						}))
					{
						CoreGame.Order.AddSetTradePolicy(player, p, null, false);
						return;
					}
				}
			}
			else
			{
				// check for embargo
				bool wantToEmb = WantToEmbargo(p);

				if (wantToEmb)
				{
					// Each side's proceeds are customs plus exports, adjusted by that side's own
					// financial policy.
					float ourProceeds = Campaign.Trade.GetTotalCustomsFrom(player, p) + Campaign.Trade.GetTotalExportsTo(player, p);
					ourProceeds = aiPlayer.FinanceManager.ModifyAmountForFinancialPolicy(ourProceeds);

					// how much they pay us
					float theirProceeds = Campaign.Trade.GetTotalCustomsFrom(p, player) + Campaign.Trade.GetTotalExportsTo(p, player);
					theirProceeds = p.AIPlayer.FinanceManager.ModifyAmountForFinancialPolicy(theirProceeds);

					// We embargo only if we earn less from the trade than they do. Example: we
					// earn 40 and they earn 60, so the embargo goes ahead unless it was lifted
					// less than ten turns ago.
					bool embargoThem = ourProceeds < theirProceeds;

					if (embargoThem && Game.CurrentTurn - Game.Diplomacy.TurnEmbargoLastLifted(player, p) < 10)
					{
						embargoThem = false;
					}

					if (embargoThem)
					{
						string reason = GetEmbargoReason(p);

						CoreGame.Order.AddSetTradePolicy(player, p, null, true, reason);
					}
				}
			}
		}

		/// <summary>
		/// Collects the applicable localized reason lines and returns one at random; an entry added
		/// twice has twice the chance of being chosen. The two entries added at the end guarantee
		/// the list is never empty.
		/// </summary>
		private string GetEmbargoReason(Player p)
		{
			List<string> reasons = new List<string>();
			Relationship.DiplomaticStance stance = GetStance(p);

			if (stance == Relationship.DiplomaticStance.Attack || stance == Relationship.DiplomaticStance.PrepareToAttack)
			{
				// Only the first entry of VictoryPointList decides which line is used.
				if (player.VictoryPointList[0].Condition == VictoryPoints.Area.Glory)
				{
					reasons.Add(Cydato.StringDB.LOC[0x80e]);
				}
				else if (player.VictoryPointList[0].Condition == VictoryPoints.Area.Assimilation)
				{
					reasons.Add(Cydato.StringDB.LOC[0x813]);
				}
				else if (player.VictoryPointList[0].Condition == VictoryPoints.Area.EnemyKilled)
				{
					reasons.Add(Cydato.StringDB.LOC[0x80d]);
				}
				else
				{
					reasons.Add(Cydato.StringDB.LOC[0x812]);
				}

				reasons.Add(Cydato.StringDB.LOC[0x811]);
			}
			else if (stance == Relationship.DiplomaticStance.Weaken)
			{
				reasons.Add(Cydato.StringDB.LOC[0x80a]);
				reasons.Add(Cydato.StringDB.LOC[0x80a]);

				if (IntellManager.GetMilitaryStrength(p) > IntellManager.GetMilitaryStrength(player))
				{
					reasons.Add(Cydato.StringDB.LOC[0x80c]);
					reasons.Add(Cydato.StringDB.LOC[0x80c]);
				}
			}

			if (player.Capabilities.HasCapability(CapabilityType.Xenophobic) || GetLiking(p) < -0.7)
			{
				reasons.Add(Cydato.StringDB.LOC[0x807]);
			}
			if (GetTrust(p) < -0.2)
			{
				reasons.Add(Cydato.StringDB.LOC[0x809]);
			}
			if (GetLiking(p) < -0.2)
			{
				reasons.Add(Cydato.StringDB.LOC[0x808]);
				reasons.Add(Cydato.StringDB.LOC[0x811]);
			}

			if (ExpectedToAttack.Contains(p))
			{
				reasons.Add(Cydato.StringDB.LOC[0x80b]);
			}

			reasons.Add(Cydato.StringDB.LOC[0x80f]);
			reasons.Add(Cydato.StringDB.LOC[0x810]);

			int ix = Armada.NextGraphicsRandom(reasons.Count);

			return reasons[ix];
		}

		private void DecideStrategyVsEnemy(Player p)
		{
			// are the wars stale and should end ?
			Campaign.WarRecord record = Game.Diplomacy.GetWarRecord(p, player);

			// A stale war ends in an equal-peace offer whatever the grand strategy. Example:
			// started on turn 10, last battle on turn 30, now turn 60 gives 50 and 30, both above
			// 25.
			if (record != null && Game.CurrentTurn - record.LastBattleTurn > 25 && Game.CurrentTurn - record.StartTurn > 25)
			{
				Relationships[p.Index].Stance = Relationship.DiplomaticStance.OfferEqualPeace;
				return;
			}

			if (grandDiplomaticStrategy == GrandDiplomaticStrategy.ContinueWar)
			{
				// Under ContinueWar a Crush stance, once set, is kept.
				if (Relationships[p.Index].Stance == Relationship.DiplomaticStance.Crush)
				{
					return;
				}

				// Victory conditions based on kills or population push toward crushing the enemy,
				// as does liking below -0.5.
				bool annihilate = player.VictoryPointList.Exists(x => {
						return x.Condition == VictoryPoints.Area.EnemyKilled || x.Condition == VictoryPoints.Area.TotalHappyPopulation
							|| x.Condition == VictoryPoints.Area.TotalPopulation;
					});
				if (annihilate || Relationships[p.Index].Likes < -0.5)
				{
					// Crush needs both an alliance military above 1.5 times what is against us and
					// our own military above 1.5 times this enemy's. Example: 1000 against us
					// requires an alliance above 1500.
					if (ws.allianceTotalMil > 1.5f * ws.enemyTotalAgainstUsMil &&
						IntellManager.GetMilitaryStrength(player) > 1.5f * IntellManager.GetMilitaryStrength(p))
					{
						Relationships[p.Index].Stance = Relationship.DiplomaticStance.Crush;
						return;
					}
				}

				Relationships[p.Index].Stance = Relationship.DiplomaticStance.ContinueWar;
			}
			else
			{
				bool shouldContinueWar = true;

				// An enemy rated as no threat is a candidate for peace, or for raiding when the
				// global director wants raids.
				if (aiPlayer.IntellManager.ThreatFromPlayer(p) == 0)
				{
					shouldContinueWar = false;
				}

				if (grandDiplomaticStrategy == GrandDiplomaticStrategy.SeekTerms)
				{
					if (!shouldContinueWar)
					{
						if (aiPlayer.GlobalDirector.ShouldRaid())
						{
							Relationships[p.Index].Stance = Relationship.DiplomaticStance.ContinueWar;
						}
						else
						{
							Relationships[p.Index].Stance = Relationship.DiplomaticStance.OfferEqualPeace;
						}
					}
					else
					{
						Relationships[p.Index].Stance = Relationship.DiplomaticStance.SeekTerms;
					}
				}
				else if (grandDiplomaticStrategy == GrandDiplomaticStrategy.Disengage)
				{
					Relationships[p.Index].Stance = Relationship.DiplomaticStance.OfferEqualPeace;
				}
				else if (grandDiplomaticStrategy == GrandDiplomaticStrategy.OfferTerms)
				{
					Relationships[p.Index].Stance = Relationship.DiplomaticStance.OfferTerms;
				}
				else
				{
					Relationships[p.Index].Stance = Relationship.DiplomaticStance.ContinueWar;
				}
			}
		}

		private void SetStrategyAgainstNeutral(Player p)
		{
			bool theyAreAtWar = false;
			List<Player> enemies = Game.Diplomacy.GetEnemyList(p);

			foreach (Player pp in enemies)
			{
				// The player counts as at war for our purposes if it fights anyone we are fighting
				// or plan to attack.
				if (Game.Diplomacy.AtWar(player, pp) || AttackThisTurn.Contains(pp) || PrepareToAttack.Contains(pp))
				{
					theyAreAtWar = true;
					break;
				}
			}

			// We consider support only while our own enemies' economy is below ours; p gets
			// Support only when it is clearly losing, with more than 1.2 times its military and
			// 1.3 times its economy against it.
			if (theyAreAtWar && ws.enemyTotalAgainstUsEc < ws.ourStrengthEc)
			{
				// we can't support if an enemy has more economic strength than we have
				WarStrength warStrength = new WarStrength(p);

				if (warStrength.enemyTotalAgainstUsMil > 1.2 * warStrength.ourStrengthMil &&
					warStrength.enemyTotalAgainstUsEc > 1.3 * warStrength.ourStrengthEc)
				{
					Relationships[p.Index].Stance = Relationship.DiplomaticStance.Support;
					return;
				}
			}

			// This reads p's AI liking toward us, not ours toward p.
			if (p.AIPlayer.Relations.GetLiking(player) < 1.1 && theyAreAtWar)
			{
				Relationships[p.Index].Stance = Relationship.DiplomaticStance.ImproveRelations;
				return;
			}

			// Sets how much stronger p must be before we try to weaken it. Example: human on Hard
			// gives 0.2; liking 0.3 raises it to 0.3; after adding 1, p must exceed 1.3 times both
			// our economy and our military. Any liking at or below 0.2 halves the value, and on
			// VeryHard a liking above 0.5 gets the 1.5 factor.
			double weakenDegree = 0.3;

			if (p.Human)
			{
				switch (Game.DifficultyLevel)
				{
					case Game.Difficulty.Easy:
						weakenDegree = 0.8;
						break;
					case Game.Difficulty.Hard:
					case Game.Difficulty.VeryHard:
						weakenDegree = 0.2;
						break;
				}
				if (GetLiking(p) > 0.5 && Game.DifficultyLevel != Game.Difficulty.VeryHard)
				{
					weakenDegree *= 2;
				}
				else if (GetLiking(p) > 0.2)
				{
					weakenDegree *= 1.5;
				}
				else if (GetTrust(p) < -0.5 || GetLiking(p) < 0.5)
				{
					weakenDegree /= 2;
				}
			}

			weakenDegree += 1;

			if (IntellManager.GetEconomicStrength(p) > weakenDegree * IntellManager.GetEconomicStrength(player) &&
				IntellManager.GetMilitaryStrength(p) > weakenDegree * IntellManager.GetMilitaryStrength(player))
			{
				Relationships[p.Index].Stance = Relationship.DiplomaticStance.Weaken;
				return;
			}

			if (p.AIPlayer.Relations.GetLiking(player) < 1.1)
			{
				bool shouldImprove = false;

				// p is courted when, by its own assessment, it poses a threat level of 2 or more
				// to one of our real or potential enemies, with a threat figure above 20% of that
				// enemy's population or above 100.
				foreach (Player enemy in RealAndPotentialEnemies())
				{
					float thrPerc;
					int thrLvl = p.AIPlayer.IntellManager.OurThreatTo(enemy, out thrPerc);

					if (thrLvl >= 2)
					{
						if (thrPerc > 0.2 * enemy.GetTotalPopulation() || thrPerc > 100)
						{
							shouldImprove = true;
							break;
						}
					}
				}

				if (shouldImprove)
				{
					Relationships[p.Index].Stance = Relationship.DiplomaticStance.ImproveRelations;
					return;
				}
			}

			Relationships[p.Index].Stance = Relationship.DiplomaticStance.Neutral;
		}

		/// <summary>
		/// Grows both lists until a full pass adds nothing. Example: p fights A, A fights B, so B
		/// becomes a helper; B fights C, so C becomes an enemy; the next pass checks C's and B's
		/// enemies. The loop ends because each pass either adds a new player or stops, and p itself
		/// is never added.
		/// </summary>
		private static void GetEnemyAndAllyList(Player p, out List<Player> enemyList, out List<Player> helperList)
		{
			enemyList = new List<Player>();

			enemyList.AddRange(Game.Diplomacy.GetEnemyList(p));

			helperList = new List<Player>();

			bool changed;

			do
			{
				changed = false;
				foreach (Player Enemy in enemyList)
				{
					List<Player> attacking = Game.Diplomacy.GetEnemyList(Enemy);

					foreach (Player a in attacking)
					{
						if (a != p && !helperList.Contains(a))
						{
							helperList.Add(a);
							changed = true;
						}
					}
				}
				foreach (Player helper in helperList)
				{
					List<Player> beingHelped = Game.Diplomacy.GetEnemyList(helper);

					foreach (Player a in beingHelped)
					{
						if (a != p && !enemyList.Contains(a))
						{
							enemyList.Add(a);
							changed = true;
						}
					}
				}
			}
			while (changed);
		}

		private void DecideWhoIsExpectedToAttack()
		{
			DiplomacyManager dip = Game.Diplomacy;

			// The list is rebuilt from scratch each turn, starting with AI players whose current
			// stance toward us is Attack or PrepareToAttack.
			ExpectedToAttack.Clear();

			foreach (Player p in Game.players)
			{
				if (p != player && p.AI)
				{
					Relationship.DiplomaticStance stance = p.AIPlayer.Relations.GetStance(player);
					if (stance == Relationship.DiplomaticStance.Attack || stance == Relationship.DiplomaticStance.PrepareToAttack)
					{
						ExpectedToAttack.Add(p);
					}
				}
			}

			//add allies
			foreach (Player enemy in dip.GetEnemyList(player))
			{
				// Allies of our enemies are added if we are not already at war with them, have no
				// peace obligation with them, and rate them as a threat.
				List<Player> ets = dip.GetAllyList(enemy);

				foreach (Player ally in ets)
				{
					if (!dip.AtWar(player, ally) && !ExpectedToAttack.Contains(ally) && dip.TurnsToKeepPeace(player, ally) <= 0 &&
						aiPlayer.IntellManager.ThreatFromPlayer(ally) > 0)
					{
						ExpectedToAttack.Add(ally);
					}
				}
			}
		}

		/// <summary>
		/// milStr and ecStr are the target's own strength discounted by the share tied up against
		/// its enemies. Example: military 800 with 200 against it gives 800 / 1000 × 800 = 640, the
		/// amount charged against our budget when we attack it.
		/// </summary>
		class PotentialTarget
		{
			public Player player;
			public double attPri;
			public double milStr;
			public double ecStr;

			public PotentialTarget(Player p, double pri, WarStrength ws)
			{
				player = p;
				attPri = pri;

				milStr = ws.ourStrengthMil / ((double)ws.ourStrengthMil + (double)ws.enemyTotalAgainstUsMil);
				milStr *= (double)ws.ourStrengthMil;

				ecStr = ws.ourStrengthEc / ((double)ws.ourStrengthEc + (double)ws.enemyTotalAgainstUsEc);
				ecStr *= (double)ws.ourStrengthEc;
			}
		}

		private void DecideWhoToAttack()
		{
			int rank = Game.GetVictoryRank(player);
			// While at war under any strategy but ContinueWar, only players we are obliged to
			// attack are considered.
			bool atWar = (AtWar && grandDiplomaticStrategy != GrandDiplomaticStrategy.ContinueWar);

			double threshOfAttractiveness = 1.0;

			List<PotentialTarget> potentialTargets = new List<PotentialTarget>();

			foreach (Player p in Game.players)
			{
				if (p == player || Game.Diplomacy.IsKnown(player, p) == false || Game.Diplomacy.AtWar(p, player))
				{
					continue;
				}

				int turnsUntilAttack = Game.Diplomacy.TurnsToKeepPeace(player, p);

				// Players still bound by more than ten turns of peace are left out.
				if (turnsUntilAttack > 10)
				{
					continue;
				}

				bool diplomacyStuff = Game.Diplomacy.GetObligationToAttack(player, p) != null;

				// An obligation to attack gives maximum priority, so the target sorts first and
				// skips every other test.
				if (diplomacyStuff)
				{
					WarStrength inner = new WarStrength(p);
					potentialTargets.Add(new PotentialTarget(p, double.MaxValue, inner));
					continue;
				}

				if (atWar)
				{	// if AtWar we should only attack during a grand strategy change
					continue;
				}

				// Inside this loop ws is the target's snapshot and this.ws is ours.
				WarStrength ws = new WarStrength(p);

				double ourCombStr = this.ws.ourStrengthMil + ws.enemyTotalAgainstUsMil;
				// Our side adds the target's other enemies to our strength; the target's side adds
				// what is against us, plus 0.1 so the division never hits zero. Example: 500 + 300
				// against 600 + 100 + 0.1 gives a military ratio near 1.14.
				double enemyCombStr = ws.ourStrengthMil + this.ws.enemyTotalAgainstUsMil + 0.1;

				double ourEcoStr = this.ws.ourStrengthEc + ws.enemyTotalAgainstUsEc;
				double enemyEcoStr = ws.ourStrengthEc + this.ws.enemyTotalAgainstUsEc + 0.1;

				// Players the target itself expects to attack it also count on our side.
				foreach (Player attacker in p.AIPlayer.Relations.ExpectedToAttack)
				{
					if (attacker != player)
					{
						ourCombStr += IntellManager.GetMilitaryStrength(attacker);
						ourEcoStr += IntellManager.GetEconomicStrength(attacker);
					}
				}

				double mulMil = ourCombStr / enemyCombStr;
				double mulEco = ourEcoStr / enemyEcoStr;

				bool diplomacyDemand = false;

				// When raiding is wanted and the target's threat is 2 or less, the strength gate
				// is skipped and attractiveness starts at 10, scaled by the military ratio even
				// when that ratio is below 1.
				if (aiPlayer.GlobalDirector.ShouldRaid())
				{
					int lastMonthThreat = aiPlayer.IntellManager.ThreatFromPlayer(p);

					if (lastMonthThreat <= 2)
					{
						diplomacyDemand = true;
					}
				}

				if (!diplomacyDemand)
				{
					if (mulMil < 1.0 && mulEco < 1.0)
					{
						continue;
					}
				}

				// A target we cannot threaten is never chosen.
				if (aiPlayer.IntellManager.OurThreatTo(p) == 0)
				{
					continue;
				}

				double att = 1.0;

				if (diplomacyDemand)
				{
					att = 10.0;
				}

				if (mulMil > 1.0)
				{
					att = att * mulMil;
				}
				else if (diplomacyDemand)
				{
					att = att * mulMil;
				}

				if (mulEco > 1.0)
				{
					att = att * mulEco;
				}

				List<Player> enemies = Game.Diplomacy.GetActiveEnemyList(p);

				bool eIsTargetted = false;

				// The target is skipped if it is fighting someone we fight, weaken, or, on Hard
				// and above, a human while the target is not human, unless that war is stale or
				// the target has at most half of that foe's strength in both military and economy.
				foreach (Player pp in enemies)
				{
					bool im_at_war_with_them = Game.Diplomacy.AtWar(player, pp);

					if (Relationships[pp.Index].Stance == Relationship.DiplomaticStance.Weaken)
					{
						im_at_war_with_them = true;
					}

					// help against human	
					if (pp.Human && !p.Human && (Game.DifficultyLevel >= Game.Difficulty.Hard))
					{
						im_at_war_with_them = true;
					}

					if (im_at_war_with_them)
					{
						bool bother = false;

						// My enemy is their enemy.  If they are great enough to beat us don't
						// get involved
						WarStrength otherPlayer = new WarStrength(pp);

						if (ws.ourStrengthMil > otherPlayer.ourStrengthMil / 2 ||
							ws.ourStrengthEc > otherPlayer.ourStrengthEc / 2)
						{
							bother = true;
						}

						if (bother)
						{
							Campaign.WarRecord warRecord = Game.Diplomacy.GetWarRecord(p, pp);

							if (warRecord != null &&
								Game.CurrentTurn - warRecord.LastBattleTurn > 20 &&
								Game.CurrentTurn - warRecord.StartTurn > 5)
							{
								bother = false;
							}
						}

						if (bother)
						{
							eIsTargetted = true;
							break;
						}
					}
				}

				if (eIsTargetted)
				{
					continue;
				}

				// Humans are favoured as targets on Hard and VeryHard, and doubled again on any
				// level but Easy when they lead the victory ranking or rank in the top three ahead
				// of us.
				if (p.Human && !player.Human)
				{
					if (Game.DifficultyLevel == Game.Difficulty.Hard)
					{
						att *= 1.5;
					}
					else if (Game.DifficultyLevel == Game.Difficulty.VeryHard)
					{
						att *= 2;
					}

					if (Game.DifficultyLevel != Game.Difficulty.Easy)
					{
						int possVictoryRank = Game.GetVictoryRank(p);

						if (possVictoryRank == 1 || (possVictoryRank <= 3 && possVictoryRank < rank))
						{
							att *= 2;

						}
					}
				}

				double mul = Relationships[p.Index].Likes;

				// Liking 0.5 multiplies by 1 / 2.5 = 0.4, while liking -0.5 multiplies by 2.5;
				// trust 0.5 then multiplies by about 0.67, while trust -0.5 multiplies by 2.
				att *= (mul > 0) ? 1.0 / (1.0 + 3.0 * mul) : (1.0 - 3.0 * mul);

				mul = Relationships[p.Index].Trust;

				att *= (mul > 0) ? 1.0 / (1 + mul) : ((1.0 - 2.0 * mul));

				// Targets chosen last turn get a 1.2 boost, which keeps plans steady from turn to
				// turn.
				if (AttackThisTurn.Contains(p) || PrepareToAttack.Contains(p))
				{
					att *= 1.2;
				}

				if (att > threshOfAttractiveness)
				{
					potentialTargets.Add(new PotentialTarget(p, att, ws));
				}
			}

			// Sorts by descending attractiveness, so obligation targets come first.
			potentialTargets.Sort((x, y) => { return (x.attPri > y.attPri) ? -1 : ((x.attPri == y.attPri) ? 0 : 1); });

			AttackThisTurn = new List<Player>();
			PrepareToAttack = new List<Player>();

			// The budgets are our strength minus what is already against us; targets are taken in
			// order until one fits neither budget.
			double availableMil = ws.ourStrengthMil - ws.enemyTotalAgainstUsMil;
			double availableEc = ws.ourStrengthEc - ws.enemyTotalAgainstUsEc;

			foreach (PotentialTarget pt in potentialTargets)
			{
				int turnsPeace = Game.Diplomacy.TurnsToKeepPeace(player, pt.player);

				bool att = false;

				ObligationAttack obligationAttack = Game.Diplomacy.GetObligationToAttack(player, pt.player);

				// An attack obligation due within seven turns forces the attack, as does a request
				// for raids.
				if (obligationAttack != null && obligationAttack.BeforeTurn - Game.CurrentTurn < 7)
				{
					att = true;
				}
				else if (aiPlayer.GlobalDirector.ShouldRaid())
				{
					att = true;
				}
				else if (pt.milStr < availableMil)
				{
					if (turnsPeace == 0)
					{
						att = true;
					}
					else if (player.AI && pt.player.Human && (Game.DifficultyLevel >= Game.Difficulty.Hard) &&
						!Game.Diplomacy.Allied(player, pt.player))
					{
						Campaign.WarRecord warRecord = Game.Diplomacy.GetWarRecord(player, pt.player);

						if (warRecord == null || Game.CurrentTurn - warRecord.TurnFinished >= 8)
						{
							double proof = -0.2;

							if (player.Capabilities.HasCapability(CapabilityType.Warlike) ||
								player.Capabilities.HasCapability(CapabilityType.Xenophobic))
							{
								proof = 0.2;
							}

							if (GetTrust(pt.player) < proof)
							{
								att = true;
							}
						}
					}
				}

				if (att)
				{
					// An attack uses both budgets; preparing uses only the economic one.
					AttackThisTurn.Add(pt.player);
					availableMil -= pt.milStr;
					availableEc -= pt.ecStr;
				}
				else if (pt.ecStr < availableEc)
				{
					PrepareToAttack.Add(pt.player);
					availableEc -= pt.ecStr;
				}
				else
				{
					// The first target that fits no budget ends the selection, so every
					// lower-priority target is dropped as well.
					break;
				}
			}
		}
		#endregion

		private static void Monitor(string folder, string text)
		{
			// Debug text is filed under a Relationships folder, and an empty folder name files it
			// at that top level.
			DebugAndTest.Monitor.AddAIInfo("Relationships\\" + folder, text);
		}
	}
}

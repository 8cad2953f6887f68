/*
 * Works out which actions a winning attacker may take against a colony after a battle, and carries
 * them out once one is chosen. The Battle constructor runs the Can* checks in order. They fill the
 * permission flags and tooltips, and they store precomputed results: facility damage indices,
 * damage and loot values, kill percentages, the asteroid count and the chosen infections.
 * ImplementColonyAction later dispatches to the Do* methods, which read those stored results, so
 * the colony's facility list should not change between the two calls. The static helpers turn
 * ground strength, pillage points and asteroid counts into kill percentages and into facility
 * damage picked with the game's random source.
 */
using System;
using System.Collections.Generic;
using Armada2526.CoreTypes;
using Cydato;
using Cydato.Forms;
using Armada2526.CoreGame;

namespace Armada2526.Campaign
{
	/// <summary>
	/// Serializable so the chosen options and their precomputed results can be stored between
	/// computing them and applying them; only the tooltip strings are left out.
	/// </summary>
	[Serializable]
	class AttackerColonyOptions
	{
		/// <summary>
		/// Fractions applied once per asteroid: population, defence units, ground units and
		/// destructible facility points. DoAsteroidAttack and CalcAsteroidStrikeDamage both use
		/// them.
		/// </summary>
		const float asteroidKillPopulationAmount = 0.6f; // 60% pop kill
		const float asteroidKillDefencesAmount = 0.5f;   // 50% defence units kill
		const float asteroidKillGroundAmount = 0.5f;     // 50% ground units kill
		const float asteroidKillFacilitiesAmount = 0.7f; // 70% facility kill


		/// <summary>
		/// Column width passed to TaggedTextRenderer.WrapString for the longer tooltips.
		/// </summary>
		const int width = 50;

		public enum Action { None, Subjugate, Liberate, Exterminate, Devastate, Contaminate, Obliterate };
		public bool canSubjugate, canLiberate, canExterminate, canDevastate, canContaminate, canObliterate, canDoNothing;

		/// <summary>
		/// Loot and damage values are in the same units as FacilityType.ConstructionCost. The
		/// killed-percent fields are on a 0 to 100 scale.
		/// </summary>
		public int devastateLootValue;
		public float eradicateKilledPercent, devastateKilledPercent;
		public float obliterateKilledPercent;
		/// <summary>
		/// These tooltips are not serialized, so a deserialized instance carries null here until
		/// they are set again.
		/// </summary>
		[NonSerialized] public string subjugateTT, liberateTT, exterminateTT, devastateTT, contaminateTT, obliterateTT;
		/// <summary>
		/// Set by CanContaminate to the union of infection types the attacking ships can deliver;
		/// DoContaminate keeps only these types.
		/// </summary>
		public List<InfectionType> Infections = new List<InfectionType>();
		public int devastateDamageValue;
		public int exterminateDamageValue;
		public int obliterateDamageValue;
		public int numAsteroids;
		public bool obliterateDestroys;
		/// <summary>
		/// Positions in Colony.Facilities chosen during the preview and replayed by DoExterminate
		/// and DoDevastate. A position may appear more than once when one facility loses several
		/// upgrade levels.
		/// </summary>
		public List<int> exterminateDamagedIndices;
		public List<int> devastateDamagedIndices;

		/// <summary>
		/// Builds options without a battle: only the tooltip texts and the subjugate, exterminate,
		/// devastate and do-nothing flags are set, and the damage lists stay null.
		/// </summary>
		public AttackerColonyOptions()
		{
			subjugateTT = StringDB.LOC[748];
			liberateTT = StringDB.LOC[749];
			exterminateTT = StringDB.LOC[750];
			devastateTT = StringDB.LOC[751];
			contaminateTT = StringDB.LOC[752];
			obliterateTT = StringDB.LOC[753];

			canSubjugate = true;
			canExterminate = true;
			canDevastate = true;
			canDoNothing = true;
		}
		/// <summary>
		/// Liberation is only considered when subjugation is allowed, so it needs both the ground
		/// conditions and the founding-race rule.
		/// </summary>
		public AttackerColonyOptions(Battle.Battle b)
		{
			canSubjugate = CanSubjugate(b, out subjugateTT);
			if (canSubjugate)
			{
				canLiberate = CanLiberate(b.CreationParams.primaryAttacker, b.Colony);
			}
			if (canLiberate)
				liberateTT = StringDB.LOC[754];

			// CanExterminate may force canDoNothing to true through the ref argument, when a
			// defender with PleaForMercy blocks extermination.
			canExterminate = CanExterminate(b, out exterminateTT, out eradicateKilledPercent, ref canDoNothing);
			if (canExterminate)
			{
				// Full extermination hits 100% of facility points, and any partial kill hits half
				// as much. For example, a 60% kill damages 30% of the destructible points. The
				// roll happens now, so the preview and the applied result match.
				float killProportion = eradicateKilledPercent == 100 ? 100 : eradicateKilledPercent / 2;
				exterminateDamageValue = AttackFacilites(b.Colony, killProportion, out List<Facility> damagedFacilities);
				this.exterminateDamagedIndices = Utils.ListToIndices(b.Colony.Facilities, damagedFacilities);
			}

			canDevastate = CanDevastate(b, out devastateTT);
			canContaminate = CanContaminate(b, out contaminateTT);
			canObliterate = CanObliterate(b, out obliterateTT);

			// canDoNothing is still false here unless CanExterminate set it, so HasOptions really
			// tests the other flags. Doing nothing is offered whenever some action exists, except
			// when liberation is on offer.
			if (!canDoNothing && !canLiberate && HasOptions)
				canDoNothing = true;
		}
		public bool HasOptions { get { return canSubjugate || canLiberate || canExterminate || canDevastate || canContaminate || canObliterate || canDoNothing;} }

		#region Colony Actions
		/// <summary>
		/// Subjugate and Liberate keep the bare result made from the action, and None returns it
		/// untouched. The other actions replace it with the result from their Do method.
		/// </summary>
		public ColonyAttackResults ImplementColonyAction(Colony c, Player attacker, Action action, List<Ship> attackingShips)
		{
			ColonyAttackResults result = new ColonyAttackResults(action);
			switch (action)
			{
				case Action.Exterminate: result = DoExterminate(c, attacker); break;
				case Action.Devastate: result = DoDevastate(c, attacker); break;
				case Action.Subjugate: DoSubjugate(c, attacker, action); break;
				case Action.Liberate: DoSubjugate(c, attacker, action); break;
				case Action.Obliterate: result = DoObliterate(c, attacker); break;
				case Action.Contaminate: result = DoContaminate(c, attacker, attackingShips); break;
			}
			return result;
		}

		/// <summary>
		/// Every attacking ship with ContaminationAttack applies each usable ship infection at the
		/// default ship amount. Each ship that has SporeAttack but not ContaminationAttack applies
		/// each usable spore infection and is then destroyed. Amounts stack per ship. A non-null
		/// Infections list narrows both pools to the chosen types.
		/// </summary>
		public static ColonyAttackResults DoContaminate(Colony col, Player attacker, List<Ship> attackers, bool sendPlayerMessage, List<InfectionType> Infections)
		{
			Player defender = col.ControllingPlayer;
			List<InfectionType> ships = InfectionType.GetUsableInfections(attacker, col, false);
			List<InfectionType> spores = InfectionType.GetUsableInfections(attacker, col, true);

			if (Infections != null)
			{
				ships.RemoveAll(x => !Infections.Contains(x));
				spores.RemoveAll(x => !Infections.Contains(x));
			}
			List<InfectionType> infectionTypes = new List<InfectionType>();
			foreach (Ship s in attackers)
			{
				if (s.Type.Capabilities.HasCapability(CapabilityType.ContaminationAttack))
				{
					foreach (InfectionType s2 in ships)
					{
						col.Infect(s2, Infection.DefaultShipAmount, attacker);
						if (!infectionTypes.Contains(s2))
							infectionTypes.Add(s2);
					}
				}
				else if (s.Type.Capabilities.HasCapability(CapabilityType.SporeAttack))
				{
					foreach (InfectionType i in spores)
					{
						col.Infect(i, Infection.DefaultSporeAmount, attacker);
						if (!infectionTypes.Contains(i))
							infectionTypes.Add(i);
					}
					if (spores.Count > 0 && !s.Destroyed)
					{
						// A spore ship is used up only when it actually delivered something, and
						// only once.
						s.Destroy();
					}
				}
			}


			string infString = string.Format(StringDB.LOC[755], attacker.ShortName);
			foreach (InfectionType i in infectionTypes)
			{
				// The first name is appended as is, and later names get a separator string in
				// front, giving a joined list.
				if (infectionTypes.IndexOf(i) != 0) infString += StringDB.LOC[756] + i.Name; else infString += i.Name;
			}
			if (sendPlayerMessage)
				defender.AddPlayerMessage(new PMLocationEvent(StringDB.LOC[757], infString, col.Pos));

			GameEventManager.ColonyInfected(col, attacker, infectionTypes);

			// The severity is the highest of (infection level minus the defender's counter level),
			// plus one for BioNano effects. Example: level 3 against counter 2 with BioNano gives
			// 2, which cuts liking and trust by Medium. With no infections applied, it stays
			// int.MinValue and counts as the mildest case.
			int maxLevel = int.MinValue;
			foreach (InfectionType invType in infectionTypes)
			{
				int cLevel = invType.GetCounterLevel(col.ControllingPlayer, out CapabilityType counterType);
				int baseLevel = (invType.Level - cLevel);
				if (invType.Effect == InfectionType.EffectType.BioNano)
					baseLevel++;

				if (baseLevel > maxLevel)
					maxLevel = baseLevel;
			}
			if (maxLevel <= 0)
				col.ControllingPlayer.AIPlayer.Relations.ReduceLiking(attacker, CampaignAI.Feeling.VSmall);
			else if (maxLevel == 1)
				col.ControllingPlayer.AIPlayer.Relations.ReduceLiking(attacker, CampaignAI.Feeling.Small);
			else if (maxLevel >= 2)
			{
				col.ControllingPlayer.AIPlayer.Relations.ReduceLiking(attacker, CampaignAI.Feeling.Medium);
				col.ControllingPlayer.AIPlayer.Relations.ReduceTrust(attacker, CampaignAI.Feeling.Medium);
			}

			return new ColonyAttackResults(Action.Contaminate) { infections = infectionTypes, };
		}
		/// <summary>
		/// Asteroid attacks treat the facilities differently.  They are destroyed with complete disregard for which faciliity has been upgraded or not.
		/// </summary>
		public static ColonyAttackResults DoAsteroidAttack(Colony c, Player attacker, int numAsteroids, bool autoResolved, bool destroyCol, bool sendPlayerMessage)
		{
			// Each asteroid strikes in turn, and every strike sees what the earlier strikes left.
			// Population, defence and ground-unit losses are found by comparing counts before and
			// after.
			Player defender = c.ControllingPlayer;

			int popBefore = c.TotalPopulation;
			int defencesBefore = c.Defences.TotalCount;
			int groundUnitsBefore = c.GroundUnits.TotalCount;

			List<Facility> allFacilitesDamaged = new List<Facility>();

			int money = 0;

			for (int i = 0; i < numAsteroids; i++)
			{
				int x;
				for (x = 0; x < Race.Races.Count; x++)
				{
					// When destroying the colony, every race's population is removed. Otherwise
					// each strike removes 60% of each race and then one more unit if any remain,
					// so small populations still shrink.
					if (destroyCol)
					{
						if (c.GetPopulation(x) > 0)
							c.RemovePopulation(Race.Races[x], c.GetPopulation(x));
					}
					else
					{
						c.RemovePopulationPercent(Race.Races[x], 100 * asteroidKillPopulationAmount);
						if (c.GetPopulation(x) > 0)
							c.RemovePopulation(Race.Races[x], 1);
					}
				}
				// 70% of the remaining destructible facility points are hit per asteroid and
				// applied at once, so the next asteroid picks from what is left. The damage list
				// can repeat a facility.
				money += AttackFacilites(c, 100 * asteroidKillFacilitiesAmount, out List<Facility> facitiesToDamage);
				c.DowngradeOrDestroyFaciliteis(facitiesToDamage);
				allFacilitesDamaged.AddRange(facitiesToDamage);

				// Defences and ground units take losses only in auto-resolved battles. Each unit
				// is rolled independently with a 50% chance. The losses are collected first and
				// removed afterwards, so the collections are not changed while they are being
				// enumerated.
				if (autoResolved)
				{
					List<DefenceType> defenceDamageList = new List<DefenceType>();
					foreach (DefenceType d in c.Defences)
					{
						int thisCount = c.Defences.GetCount(d);
						for (int j = 0; j < thisCount; j++)
						{
							if (Armada.GameRandom.NextDouble() < asteroidKillDefencesAmount)
								defenceDamageList.Add(d);
						}
					}
					foreach (DefenceType d in defenceDamageList)
						c.Defences.Remove(d, 1);

					List<GroundUnitType> groundunitDamageList = new List<GroundUnitType>();
					foreach (GroundUnitType gu in c.GroundUnits)
					{
						int thisCount = c.GroundUnits.GetCount(gu);
						for (int j = 0; j < thisCount; j++)
						{
							if (Armada.GameRandom.NextDouble() < asteroidKillGroundAmount)
								groundunitDamageList.Add(gu);
						}
					}
					foreach (GroundUnitType gu in groundunitDamageList)
						c.GroundUnits.Remove(gu, 1);
				}
			}

			int popDestroyed = popBefore - c.TotalPopulation;
			// Counted as unique facilities, because one facility can lose several levels.
			int buildingsDestroyed = Utils.CountUnique(allFacilitesDamaged);
			int defencesDestroyed = defencesBefore - c.Defences.TotalCount;
			int groundDestroyed = groundUnitsBefore - c.GroundUnits.TotalCount;

			string message = string.Format(StringDB.LOC[758], attacker.ShortName);
			if (c.TotalPopulation == 0)
				message += StringDB.LOC[759];
			message += StringDB.LOC[760];
			message += popDestroyed + StringDB.LOC[761];
			if (buildingsDestroyed == 1)
				message += StringDB.LOC[762];
			else if (buildingsDestroyed > 1)
				message += ":" + buildingsDestroyed + StringDB.LOC[763];
			if (defencesDestroyed == 1)
				message += StringDB.LOC[764];
			else if (defencesDestroyed > 1)
				message += defencesDestroyed + StringDB.LOC[765];
			if (groundDestroyed == 1)
				message += StringDB.LOC[766];
			else if (groundDestroyed > 1)
				message += ":" + groundDestroyed + StringDB.LOC[767];

			string title = c.TotalPopulation == 0 ? StringDB.LOC[768] : StringDB.LOC[769];
			if (sendPlayerMessage)
				defender.AddPlayerMessage(new PMLocationEvent(title, message, c.Pos));

			GameEventManager.ColonyBombarded(c, attacker, popDestroyed, buildingsDestroyed, money);

			defender.AIPlayer.Relations.ReduceLikingForDead(attacker, popDestroyed);
			defender.AIPlayer.Relations.ReduceLikingForMoneyLost(attacker, money);

			RecordPopulationKilled(attacker, defender, popDestroyed);

			// The tallies are ushort, so the totals are truncated to that type when they are
			// added.
			attacker.Stats.Latest.EnemyPopKilled += (ushort)popDestroyed;
			attacker.Stats.Latest.EnemyUnitsKilled += (ushort)(defencesDestroyed + groundDestroyed);
			// The result is tagged Obliterate for every caller, and the colony counts as destroyed
			// when no population is left.
			return new ColonyAttackResults(Action.Obliterate) { populationDestroyed = popDestroyed, facilitiesDestroyed = buildingsDestroyed, defencesDestroyed = defencesDestroyed, groundUnitsDestroyed = groundDestroyed, colonyDestroyed = c.TotalPopulation == 0 };
		}

		/// <summary>
		/// Hands the colony to the attacker, and both actions put its population into Turmoil. Only
		/// subjugation also sets RecentConquest to 100.
		/// </summary>
		void DoSubjugate(Colony col, Player attacker, Action action)
		{
			Player origOwner = col.ControllingPlayer;
			col.ControllingPlayer = attacker;
			if (action != Action.Liberate)
			{
				col.PoliticalFactors.RecentConquest = 100;
				col.PopulationState = Colony.PopulationStatus.Turmoil;
			}
			else
				col.PopulationState = Colony.PopulationStatus.Turmoil;

			if (action == Action.Liberate)
				GameEventManager.ColonyLiberated(col, origOwner);
			else
				GameEventManager.ColonyConquered(col, origOwner);

			// Retaking a colony that the other side had taken earlier cancels that entry instead
			// of adding a new one. Each side's war record is updated as a mirror of the other.
			WarRecord attackerwr = Game.Diplomacy.GetWarRecord(attacker, origOwner);
			if (attackerwr != null)
			{
				if (attackerwr.OwnColoniesTaken.Contains(col))
				{
					attackerwr.OwnColoniesTaken.Remove(col);
				}
				else
				{
					attackerwr.ColoniesTaken.Add(col);
				}
			}
			WarRecord defenderwr = Game.Diplomacy.GetWarRecord(origOwner, attacker);
			if (defenderwr != null)
			{
				if (defenderwr.ColoniesTaken.Contains(col))
				{
					defenderwr.ColoniesTaken.Remove(col);
				}
				else
				{
					defenderwr.OwnColoniesTaken.Add(col);
				}
			}
		}

		/// <summary>
		/// Kills eradicateKilledPercent of every race except the attacker's own. It then replays
		/// the facility damage chosen in the Battle constructor, so that constructor must have run
		/// on an unchanged colony.
		/// </summary>
		ColonyAttackResults DoExterminate(Colony col, Player attacker)
		{
			Player defender = col.ControllingPlayer;
			int popBefore = col.TotalPopulation;
			for (int i = 0; i < Race.Races.Count; i++)
			{
				if (i != attacker.Race.Index)
					col.RemovePopulationPercent(Race.Races[i], eradicateKilledPercent);
			}
			int popDestroyed = popBefore - col.TotalPopulation;
			attacker.Stats.Latest.EnemyPopKilled += (ushort)popDestroyed;

			RecordPopulationKilled(attacker, defender, popDestroyed);

			// Rebuilds the Facility objects from the stored indices, so repeated indices downgrade
			// a facility more than once.
			List<Facility> facilitiesToDamage = Utils.IndicesToList(col.Facilities, exterminateDamagedIndices);
			int uniqueFacilityCount = Utils.CountUnique(facilitiesToDamage);

			col.DowngradeOrDestroyFaciliteis(facilitiesToDamage);

			string message = string.Format(StringDB.LOC[770], attacker.ShortName);
			if (eradicateKilledPercent == 100)
				message += StringDB.LOC[771];

			if (popDestroyed > 0)
				message += StringDB.LOC[772] + popDestroyed + StringDB.LOC[773];
			else
				message += StringDB.LOC[774];

			if (uniqueFacilityCount > 0)
			{
				if (uniqueFacilityCount == 1)
					message += "\n" + uniqueFacilityCount + StringDB.LOC[775];
				else
					message += "\n" + uniqueFacilityCount + StringDB.LOC[776];
			}

			GameEventManager.PopulationAttacked(col, attacker, popDestroyed, uniqueFacilityCount, exterminateDamageValue);

			defender.AIPlayer.Relations.ReduceLikingForDead(attacker, popDestroyed);
			defender.AIPlayer.Relations.ReduceLikingForMoneyLost(attacker, exterminateDamageValue);
			return new ColonyAttackResults(Action.Exterminate) { populationDestroyed = popDestroyed, facilitiesDestroyed = uniqueFacilityCount, colonyDestroyed = col.TotalPopulation == 0 };
		}
		/// <summary>
		/// Kills devastateKilledPercent of every race. Only non-attacker deaths go into the
		/// attacker's stats, but the war record, the game event and the defender's relations count
		/// all deaths.
		/// </summary>
		ColonyAttackResults DoDevastate(Colony col, Player attacker)
		{
			Player defender = col.ControllingPlayer;

			// have to call expectedincome so that there aren't any discrepencies in income attribution
			defender.ExpectedIncome();

			int popBefore = col.TotalPopulation;
			int popDestroyed = 0;

			for (int i = 0; i < Race.Races.Count; i++)
			{
				int tmpDestroyed = col.RemovePopulationPercent(Race.Races[i], devastateKilledPercent);
				if (i != attacker.Race.Index)
					popDestroyed += tmpDestroyed;
			}
			int populationKilled = popBefore - col.TotalPopulation;
			attacker.Stats.Latest.EnemyPopKilled += (ushort)popDestroyed;

			RecordPopulationKilled(attacker, defender, populationKilled);

			List<Facility> facilitiesToDamage = Utils.IndicesToList(col.Facilities, devastateDamagedIndices);
			int uniqueFacilityCount = Utils.CountUnique(facilitiesToDamage);

			col.DowngradeOrDestroyFaciliteis(facilitiesToDamage);

			string message = string.Format(StringDB.LOC[777], attacker.ShortName);
			if (eradicateKilledPercent == 100)
				message += StringDB.LOC[771];

			if (populationKilled > 0)
				message += string.Format(StringDB.LOC[778], populationKilled);
			else
				message += StringDB.LOC[774];

			if (uniqueFacilityCount > 0)
			{
				if (uniqueFacilityCount == 1)
					message += StringDB.LOC[779];
				else
					message += "\n" + uniqueFacilityCount + StringDB.LOC[776];
			}

			GameEventManager.ColonyDevastated(col, attacker, populationKilled, uniqueFacilityCount, devastateDamageValue);

			// The loot precomputed in CanDevastate is paid as income and also scored as Booty
			// victory points.
			attacker.AddMoney(IncomeSummary.Source.Loot, devastateLootValue);
			attacker.VictoryPointList.ScorePoints(VictoryPoints.Area.Booty, devastateLootValue);

			defender.AIPlayer.Relations.ReduceLikingForDead(attacker, populationKilled);
			defender.AIPlayer.Relations.ReduceLikingForMoneyLost(attacker, devastateDamageValue);
			return new ColonyAttackResults(Action.Devastate) { populationDestroyed = populationKilled, facilitiesDestroyed = uniqueFacilityCount, amountLooted = devastateLootValue, };
		}
		/// <summary>
		/// Applies the infections chosen in CanContaminate, without sending the defender a message.
		/// </summary>
		ColonyAttackResults DoContaminate(Colony c, Player attacker, List<Ship> attackingShips)
		{
			ColonyAttackResults result = DoContaminate(c, attacker, attackingShips, false, Infections);
			return result;
		}
		/// <summary>
		/// Asteroid attacks treat the facilities differently.  They are destroyed with complete disregard for which faciliity has been upgraded or not.
		/// </summary>
		ColonyAttackResults DoObliterate(Colony c, Player attacker)
		{
			// Always runs as auto-resolved, so defences and ground units can be lost. Whether the
			// colony is wiped out comes from the CanObliterate preview.
			ColonyAttackResults result = DoAsteroidAttack(c, attacker, numAsteroids, true, obliterateDestroys, false);
			return result;
		}
		#endregion
		#region Immutable Set of Rules
		/// <summary>
		/// The checks run in a fixed order and the first match decides. Any defending landed ground
		/// units or defences block. Otherwise, landed attacker ground units succeed, and so do
		/// ground units carried in ships when the defender carries none. A ship ground attack above
		/// zero succeeds when the attacker's race is at least half the population. So does a ground
		/// attack above 20 times the population, and so does a psychic attack.
		/// </summary>
		public static bool CanSubjugate(Battle.Battle b, out string tt)
		{
			Colony c = b.Colony;
			tt = StringDB.LOC[780];

			if (b.Teams[1].LandedGroundUnits.Count > 0 || b.Teams[1].Defences.Count > 0)
			{
				tt = StringDB.LOC[781];
				return false;
			}

			if (b.Teams[0].LandedGroundUnits.Count > 0)
				return true;

			if (b.Teams[0].GroundUnitsInShips.Count > 0 && b.Teams[1].GroundUnitsInShips.Count == 0)
				return true;

			int gattack = 0;

			foreach (Battle.BShip s in b.Teams[0].Ships)
				gattack += s.ShipType.GroundAttack;

			// TotalPopulation / 2 is integer division, so with 7 people, 3 of the attacker's race
			// is enough.
			if (c.GetPopulation(b.CreationParams.primaryAttacker.Race.Index) >= c.TotalPopulation / 2 && gattack > 0)
				return true;

			// Example: a population of 5 needs a total ship ground attack of at least 101.
			if (gattack > (20 * b.Colony.TotalPopulation))
			{
				tt= StringDB.LOC[782];
				tt = TaggedTextRenderer.WrapString(tt, width);
				return true;
			}

			// ((attack + 10) * PsiPowerAdjustment) >= population
			if (b.Teams[0].Player.Capabilities.CapabilityLevel(CapabilityType.PsychicAttack) >= 4)
			{
				CapabilityList cl = b.Teams[0].Player.Capabilities;
				CapabilityList dcl = b.Teams[1].Player.Capabilities;
				bool enough = true;
				// The psychic route fails against PsychicImmunity or defence level 4 or more. It
				// also fails unless attack plus Concentration reaches the defence level plus 2.
				// Example: attack 4 and Concentration 1 beat defence up to 3.
				if (dcl.HasCapability(CapabilityType.PsychicImmunity) || dcl.CapabilityLevel(CapabilityType.PsychicDefense) >= 4)
					enough = false;
				if ((cl.CapabilityLevel(CapabilityType.PsychicAttack) + cl.CapabilityLevel(CapabilityType.Concentration)) < (dcl.CapabilityLevel(CapabilityType.PsychicDefense) + 2))
					enough = false;
				float attackAdjusted = ((float)(gattack + 10) * Rules.GetPsiPowerAdjustment(cl.CapabilityLevel(CapabilityType.PsiPower), dcl.CapabilityLevel(CapabilityType.PsiPower)));
				if (attackAdjusted < b.Colony.TotalPopulation)
					enough = false;
				if (enough)
				{
					tt = StringDB.LOC[783];
					return true;
				}
			}

			tt = StringDB.LOC[784];
			tt = TaggedTextRenderer.WrapString(tt, width);
			return false;
		}
		/// <summary>
		/// True only for the colony's founding player, whose race makes up at least half the
		/// population; half is rounded down by integer division.
		/// </summary>
		public static bool CanLiberate(Player p, Colony c)
		{
			if (c.FoundingPlayer == p && c.GetPopulation(p.Race.Index) >= c.TotalPopulation / 2)
				return true;
			return false;
		}
		public static bool CanExterminate(Battle.Battle b, out string tt, out float percentKilled, ref bool canDoNothing)
		{
			percentKilled = 0;
			Player attacker = b.CreationParams.primaryAttacker;

			// Any remaining defender ship, landed ground unit or defence blocks extermination.
			int numEnemyUnits = b.Teams[1].Ships.Count + b.Teams[1].LandedGroundUnits.Count + b.Teams[1].Defences.Count;
			if (numEnemyUnits > 0)
			{
				tt = StringDB.LOC[785];
				tt = TaggedTextRenderer.WrapString(tt, width);
				return false;
			}
			// The attacker's own race is counted apart and is never a target. Exact populations
			// are used, so small fractions still count.
			float targetPop = 0, fatalityPop = 0;
			foreach (Race r in Race.Races)
			{
				if (r == attacker.Race)
					fatalityPop += b.Colony.GetExactPopulation(r.Index);
				else
					targetPop += b.Colony.GetExactPopulation(r.Index);
			}

			if (targetPop == 0)
			{
				tt = StringDB.LOC[786];
				tt = TaggedTextRenderer.WrapString(tt, width);
				return false;
			}

			percentKilled = CalcGroundAttackKillPercent(b, targetPop);
			if (percentKilled == 0)
			{
				tt = StringDB.LOC[787];
				return false;
			}
			// A defender with PleaForMercy cancels extermination and forces do-nothing to be
			// offered. This needs at least 3 of its own race present, an attacker without
			// PsychicImmunity or Xenophobic, and an attacker PsychicDefense below 4. It also needs
			// that defence to be lower than Concentration + 1 plus the adjusted defender power.
			if (b.Colony.ControllingPlayer.Capabilities.HasCapability(CapabilityType.PleaForMercy))
			{
				bool willReduce = true;
				int defenderPop = b.Colony.GetPopulation(b.Colony.ControllingPlayer.Race);
				if (defenderPop < 3)
					willReduce = false;
				if (attacker.Capabilities.HasCapability(CapabilityType.PsychicImmunity) || attacker.Capabilities.HasCapability(CapabilityType.Xenophobic))
					willReduce = false;
				int defence = attacker.Capabilities.CapabilityLevel(CapabilityType.PsychicDefense);
				if (defence >= 4)
					willReduce = false;

				else
				{
					int concnetration = b.Colony.ControllingPlayer.Capabilities.CapabilityLevel(CapabilityType.Concentration) + 1;
					// defenderPop / 20 is integer division before the float conversion, so 45
					// people give 2 and fewer than 20 give 0.
					float attack = defenderPop / 20;
					int attackerPsiPower = b.Colony.ControllingPlayer.Capabilities.CapabilityLevel(CapabilityType.PsiPower);
					int defenderPsiPower = attacker.Capabilities.CapabilityLevel(CapabilityType.PsiPower);
					attack *= Rules.GetPsiPowerAdjustment(attackerPsiPower, defenderPsiPower);
					if (defence >= concnetration + attack)
						willReduce = false;
				}
				if (willReduce)
				{
					tt = StringDB.LOC[788];
					canDoNothing = true;
					return false;
				}
			}

			// The tooltip wording depends on whether any of the attacker's own race lives in the
			// colony.
			if (percentKilled == 100)
			{
				if (fatalityPop == 0)
					tt = string.Format(StringDB.LOC[789], b.Colony.TotalPopulation);
				else
					tt = string.Format(StringDB.LOC[790], (targetPop / 100), b.Colony.GetPopulation(b.CreationParams.primaryAttacker.Race.Index));
			}
			else
			{
				tt = string.Format(StringDB.LOC[791], percentKilled);
				if (SystemFeature.MultiplyModifiers(b.Colony.SystemFeatures, SystemFeature.EffectType.EradicationModifier) != 1)
					tt += "\n<HS>" + StringDB.LOC[1768]; // Star system effect has effected this attack
			}
			return true;
		}

		/// <summary>
		/// An instance method, because it stores the rolled damage indices, damage value, loot
		/// value and kill percent for DoDevastate.
		/// </summary>
		public bool CanDevastate(Battle.Battle b, out string tt)
		{
			Player attacker = b.Teams[0].Player;
			int numEnemyUnits = b.Teams[1].Ships.Count + b.Teams[1].LandedGroundUnits.Count + b.Teams[1].Defences.Count;
			if (numEnemyUnits > 0)
			{
				tt = StringDB.LOC[792];
				tt = TaggedTextRenderer.WrapString(tt, width);
				return false;
			}
			int steps = GetLootableSteps(b.Colony);
			if (steps == 0)
			{
				tt = StringDB.LOC[793];
				return false;
			}

			// Ground units count both landed units and those still in ships. Ships add pillage
			// points only for Pirate players.
			int groundUnits = b.Teams[0].LandedGroundUnits.Count + b.Teams[0].GroundUnitsInShips.Count;
			int attackPP = GetPillagePoints(attacker, b.Teams[0].Ships.Count, groundUnits);
			if (attackPP == 0)
			{
				tt = StringDB.LOC[794];
				return false;
			}
			// Example: 2 ground units give 6 pillage points; with 4 lootable steps that is
			// 6*100/12 = 50% of the points.
			float percentToDestroy = GetLootPercent(attackPP, steps);
			int value = AttackFacilites(b.Colony, percentToDestroy, out List<Facility> damagedFacilities);

			if (damagedFacilities.Count == 0)
			{
				tt = StringDB.LOC[795];
				return false;
			}
			this.devastateDamagedIndices = Utils.ListToIndices(b.Colony.Facilities, damagedFacilities);
			devastateDamageValue = value;
			devastateLootValue = GetLootVal(attacker, this.devastateDamageValue);


			float targetPop = 0;
			foreach (Race r in Race.Races)
				targetPop += b.Colony.GetExactPopulation(r.Index);

			// A quarter of the extermination kill percent, taken over all races, the attacker's
			// own included.
			devastateKilledPercent = CalcGroundAttackKillPercent(b, targetPop) / 4f;

			tt = string.Format(StringDB.LOC[796], string.Format(StringDB.LOC[797], devastateLootValue));
			int uniqueFacilityCount = Utils.CountUnique(damagedFacilities);
			if (uniqueFacilityCount == 1)
				tt += StringDB.LOC[798];
			else
				tt += ("\n" + uniqueFacilityCount + StringDB.LOC[799]);

			if (devastateKilledPercent > 0)
				tt += string.Format(StringDB.LOC[800], devastateKilledPercent);

			return true;
		}
		/// <summary>
		/// Runs a chain of checks, each with its own tooltip. First the attacker must know a usable
		/// infection and bring a ship that can deliver one. The infections must be usable at this
		/// colony, and the battle must allow contamination. Finally a ship must still be able to
		/// attack. On success it records which types are delivered.
		/// </summary>
		bool CanContaminate(Battle.Battle b, out string contaminateTT)
		{
			Player attacker = b.Teams[0].Player;
			if (InfectionType.GetUsableInfections(attacker, false).Count == 0)
			{
				contaminateTT = StringDB.LOC[801];
				return false;
			}
			bool foundContamination = false;
			bool foundSpores = false;
			foreach (Ship s in b.CreationParams.ships)
			{
				// Only ships owned by one of the attacking players count.
				if (b.CreationParams.attackers.Contains(s.ControlPlayer))
				{
					if (s.Type.Capabilities.HasCapability(CapabilityType.ContaminationAttack))
						foundContamination = true;
					else if (s.Type.Capabilities.HasCapability(CapabilityType.SporeAttack))
						foundSpores = true;
				}
			}
			if (!foundContamination && !foundSpores)
			{
				contaminateTT = string.Format(StringDB.LOC[803]);
				return false;
			}

			List<InfectionType> commonInfections;
			List<InfectionType> infections;
			List<InfectionType> spores;
			if (foundContamination)
				infections = InfectionType.GetUsableInfections(attacker, b.Colony, false);
			else
				infections = new List<InfectionType>();
			if (foundSpores)
				spores = InfectionType.GetUsableInfections(attacker, b.Colony, true);
			else
				spores = new List<InfectionType>();
			if (spores.Count == 0 && infections.Count == 0)
			{
				contaminateTT = string.Format(StringDB.LOC[1728]);
				return false;
			}
			if (!b.AttackerCouldContaminate)
			{
				contaminateTT = StringDB.LOC[803];
				return false;
			}

			bool canContaminate = false;
			bool canSpores = false;

			foreach (Battle.BShip s in b.Teams[0].Ships)
			{
				if (s.OutOfAction == false && s.CanMakeContaminationAttack)
				{
					if (s.ShipType.Capabilities.HasCapability(CapabilityType.ContaminationAttack))
						canContaminate = true;
					else if (s.ShipType.Capabilities.HasCapability(CapabilityType.SporeAttack))
						canSpores = true;
				}
			}
			// In auto-resolved battles, ships on the resolver's contamination list count even if
			// the attacker did not win. Those ships also add their delivery kind.
			if (b.AutoResolve)
			{
				if (!b.Results.AttackerWon && b.AutoResolver.ContaminationAttackList.Count == 0)
				{
					contaminateTT = StringDB.LOC[804];
					return false;
				}
				if (!canContaminate && !canSpores && b.AutoResolver.ContaminationAttackList.Count == 0)
				{
					contaminateTT = StringDB.LOC[805];
					return false;
				}
				foreach (Battle.BShip s in b.AutoResolver.ContaminationAttackList)
				{
					if (s.ShipType.Capabilities.HasCapability(CapabilityType.ContaminationAttack))
						canContaminate = true;
					else if (s.ShipType.Capabilities.HasCapability(CapabilityType.SporeAttack))
						canSpores = true;
				}
			}
			else
			{
				if (!b.Results.AttackerWon)
				{
					contaminateTT = StringDB.LOC[806];
					return false;
				}
				if (!canContaminate && !canSpores)
				{
					contaminateTT = StringDB.LOC[805];
					return false;
				}
			}
			// Infection kinds that no able ship can deliver are dropped before the union is built,
			// and types present in both lists are kept once.
			if (!canContaminate)
				infections.Clear();
			if (!canSpores)
				spores.Clear();
			commonInfections = new List<InfectionType>(infections);
			foreach (InfectionType g in spores)
			{
				if (!commonInfections.Contains(g))
					commonInfections.Add(g);
			}
			if (commonInfections.Count == 1)
			{
				contaminateTT = string.Format(StringDB.LOC[807], commonInfections[0].Name);
			}
			else
			{
				contaminateTT = StringDB.LOC[1729];
				foreach (InfectionType i in commonInfections)
				{
					contaminateTT += "\n" + i.Name;
				}
			}
			Infections = commonInfections;
			return true;
		}

		/// <summary>
		/// Counts active asteroid ships and previews their strike with the deterministic estimate.
		/// It then stores the asteroid count, whether the colony would be wiped out, and a damage
		/// value for later use.
		/// </summary>
		bool CanObliterate(Battle.Battle b, out string obliterateTT)
		{
			int asteroidsInBattle = 0;
			foreach (Battle.BShip s in b.Teams[0].Ships)
			{
				if (s.OutOfAction == false && s.Type.Has(CapabilityType.Asteroid))
					asteroidsInBattle++;
			}
			this.numAsteroids = asteroidsInBattle;
			if (asteroidsInBattle == 0)
			{
				obliterateTT = StringDB.LOC[809];
				return false;
			}


			CalcAsteroidStrikeDamage(b.Colony, asteroidsInBattle, b.AutoResolve, out int[] damage);

			if (damage[0] == b.Colony.TotalPopulation)
				obliterateTT = StringDB.LOC[810];
			else
			{
				string dStr = StringDB.LOC[811] + OneOrMore(damage[0], StringDB.LOC[812], StringDB.LOC[812]) + "\n";
				if (damage[1] > 0)
					dStr += OneOrMore(damage[1], StringDB.LOC[813], StringDB.LOC[814]) + "\n";
				if (damage[2] > 0)
					dStr += OneOrMore(damage[2], StringDB.LOC[815], StringDB.LOC[816]) + "\n";
				if (damage[3] > 0)
					dStr += OneOrMore(damage[3], StringDB.LOC[817], StringDB.LOC[818]) + "\n";
				obliterateTT = dStr;
			}
			// An empty colony also lands here, since 0 equals 0. That keeps the percentage
			// division below from dividing by zero.
			this.obliterateDestroys = damage[0] == b.Colony.TotalPopulation;

			float value = 0;
			foreach (Facility f in b.Colony.Facilities)
				value += f.FacilityType.ConstructionCost;
			if (obliterateDestroys)
			{
				obliterateKilledPercent = 100;
				obliterateDamageValue = (int)value;
			}
			else
			{
				obliterateKilledPercent = (damage[0] * 100) / b.Colony.TotalPopulation;
				if (b.Colony.Facilities.Count > 0)
					obliterateDamageValue = (int)(value * damage[3]) / b.Colony.Facilities.Count;
			}
			return true;
		}
		#endregion
		#region Calculations
		/// <summary>
		/// Returns the count with the singular text when the count is exactly 1, and the count with
		/// the plural text otherwise.
		/// </summary>
		string OneOrMore(int x, string singular, string plural)
		{
			if (x == 1)
				return string.Format("1 {0}\n", singular);
			return string.Format("{0:d} {1}", x, plural);
		}

		/// <summary>
		/// Gives a deterministic estimate of the asteroid strike, using fixed fractions in place of
		/// the random rolls. It fills damage[0..3] with population, defence, ground-unit and
		/// facility losses. Example: a population of 10 with 2 races drops to 2, then to 0
		/// (clamped).
		/// </summary>
		private void CalcAsteroidStrikeDamage(Colony colony, int roidCount, bool p, out int[] damage)
		{
			int popDelta = colony.TotalPopulation;
			int distinctPopulations = 0;
			for (int j = 0; j < Race.Races.Count; j++)
				if (colony.GetPopulation(j) > 0)
					distinctPopulations++;
			int defenceDelta = colony.Defences.TotalCount;
			int groundDelta = colony.GroundUnits.TotalCount;
			int facilityDelta = colony.Facilities.Count;

			for (int j = 0; j < roidCount; j++)
			{
				// The race count is fixed at the start, so each strike also removes one extra unit
				// per race that was present at first.
				popDelta -= (int)((popDelta * asteroidKillPopulationAmount) + distinctPopulations);
				if (popDelta < 0)
					popDelta = 0;

				defenceDelta -= (int)(defenceDelta * asteroidKillDefencesAmount);
				groundDelta -= (int)(groundDelta * asteroidKillGroundAmount);
				facilityDelta -= (int)(facilityDelta * asteroidKillFacilitiesAmount);
			}

			int popDamage = colony.TotalPopulation - popDelta;
			int defenceDamage = colony.Defences.TotalCount - defenceDelta;
			int groundDamage = colony.GroundUnits.TotalCount - groundDelta;
			int facilityDamage = colony.Facilities.Count - facilityDelta;

			damage = new int[4];
			damage[0] = popDamage;
			damage[1] = defenceDamage;
			damage[2] = groundDamage;
			damage[3] = facilityDamage;

		}
		/// <summary>
		/// Sums ExterminationPower over attacker ships and ground units, both landed and carried.
		/// It scales the sum by 0.067 and divides by the population, as a percent. Example: power
		/// 30 gives 2.01, and against 402 people that is 50%.
		/// </summary>
		private static float CalcGroundAttackKillPercent(Battle.Battle b, float potPop)
		{
			int gattack = 0;

			foreach (Battle.BShip s in b.Teams[0].Ships)
				gattack += s.ShipType.ExterminationPower;
			foreach (Battle.BGroundUnit gu in b.Teams[0].LandedGroundUnits)
				gattack += gu.GroundUnitType.ExterminationPower;
			foreach (Battle.BGroundUnit gu in b.Teams[0].GroundUnitsInShips)
				gattack += gu.GroundUnitType.ExterminationPower;

			float pops = gattack * 0.067f;
			float perc = pops * 100 * 100 / potPop;
			// The cap to 100 comes before the modifiers, so star-system effects and Robust can
			// move the result below 100, or above it.
			if (perc > 100)
				perc = 100;
			float mod = SystemFeature.MultiplyModifiers(b.Colony.SystemFeatures, SystemFeature.EffectType.EradicationModifier);
			if (b.Colony.LargestRace.Capabilities.HasCapability(CapabilityType.Robust))
				mod *= Rules.GetRobustnessModifier(b.Colony.LargestRace.Capabilities.CapabilityLevel(CapabilityType.Robust));

			perc = perc * mod;
			return perc;
		}
		/// <summary>
		/// Returns the amount of damage done
		/// </summary>
		public static int AttackFacilites(Colony c, float damage, out List<Facility> damaged)
		{
			int numFacilites = c.Facilities.Count;
			int[] damagesLeft = new int[numFacilites];
			int[] costReduction = new int[numFacilites];
			int[] upgradeOffset = new int[numFacilites];
			damaged = new List<Facility>();

			// pass to calc number of PP we have
			int totalPP = 0;
			for (int i = 0; i < numFacilites; i++)
			{
				Facility f = c.Facilities[i];
				FacilityType ft = f.FacilityType;
				costReduction[i] = ft.ConstructionCost;

				if (ft.Destructable)
				{
					damagesLeft[i] = 1;
					for (int j = f.UpgradedFrom.Count - 1; j >= 0; j--)
					{
						if (!f.UpgradedFrom[j].Destructable)
							break;
						damagesLeft[i]++;
					}
				}
				else
					damagesLeft[i] = 0;
				totalPP += damagesLeft[i];
			}
			if (totalPP == 0)
				return 0;
			// Rounded up: 7 points at 50% gives 4 hits.
			float pointsLeftToBeAllocated = (int)Math.Ceiling(totalPP * damage / 100f);

			int totalRes = 0;
			while (pointsLeftToBeAllocated > 0)
			{
				// Indices are drawn at random until all hits are placed. Draws on facilities with
				// no points left are retried, so one facility can take several hits.
				int allocatedIndex = Armada.NextGameRandom(numFacilites);
				if (damagesLeft[allocatedIndex] != 0)
				{
					damaged.Add(c.Facilities[allocatedIndex]);
					upgradeOffset[allocatedIndex]++;
					damagesLeft[allocatedIndex]--;
					totalRes += costReduction[allocatedIndex];
					pointsLeftToBeAllocated--;
					if (damagesLeft[allocatedIndex] > 0)
					{
						// After each hit, the cost of the next hit becomes that of the level
						// below. Example: UpgradedFrom [A,B] and current C cost C, then B, then A.
						int nextLevel = c.Facilities[allocatedIndex].UpgradedFrom.Count - upgradeOffset[allocatedIndex];
						costReduction[allocatedIndex] = c.Facilities[allocatedIndex].UpgradedFrom[nextLevel].ConstructionCost;
					}
				}
			}
			return totalRes;
		}
		#endregion
		#region Calculations - Money and Loot

		/// <summary>
		/// Counts destructible points exactly as AttackFacilites does, giving the denominator for
		/// GetLootPercent.
		/// </summary>
		internal static int GetLootableSteps(Colony col)
		{
			int steps = 0;
			foreach (Facility f in col.Facilities)
			{
				if (f.FacilityType.Destructable)
				{
					steps++;
					for (int k = f.UpgradedFrom.Count - 1; k >= 0; k--)
					{
						if (!f.UpgradedFrom[k].Destructable)
							break;
						steps++;
					}
				}
			}
			return steps;
		}
		internal static int GetPillagePoints(Player player, int numShips, int numGround)
		{
			int attackPower = 0;
			attackPower += (numGround * 3);
			if (player.Capabilities.HasCapability(CapabilityType.Pirate))
				attackPower += numShips;
			return attackPower;
		}
		internal static float GetLootPercent(int totalPP, int steps)
		{
			// Each step needs 3 pillage points for full coverage, and the result is capped at 100.
			float destroyedPercentage = (totalPP * 100f) / (float)(3 * steps);
			Utils.ClampMax(ref destroyedPercentage, 100);
			return destroyedPercentage;
		}
		/// <summary>
		/// Pirates keep half the damage value as loot, and others a fifth, using integer division.
		/// </summary>
		internal static int GetLootVal(Player player, int baseVal)
		{
			if (player.Capabilities.HasCapability(CapabilityType.Pirate))
				return baseVal / 2;
			return baseVal / 5;

		}
		#endregion
		/// <summary>
		/// Adds the deaths to both sides' war records where they exist, and always scores them as
		/// EnemyKilled victory points for the killer.
		/// </summary>
		static void RecordPopulationKilled(Player killer, Player victim, int amount)
		{
			WarRecord killerWar = Game.Diplomacy.GetWarRecord(killer, victim);
			if (killerWar != null)
				killerWar.PopulationDestroyed += amount;

			WarRecord victimWar = Game.Diplomacy.GetWarRecord(victim, killer);
			if (victimWar != null)
				victimWar.OwnPopulationDestroyed += amount;

			killer.VictoryPointList.ScorePoints(VictoryPoints.Area.EnemyKilled, amount);
		}
	}

}

/*
 * Tracks covert agents (spies, covert ground units and nano spies) that players keep in colonies,
 * and runs their turn-by-turn effects. Every agent is registered by its private constructor in two
 * lists, its colony's and its owner's, each kept in the same sort order; every removal path takes
 * it out of both. UpdateAll is the per-turn driver: it first replays deferred negotiation thefts,
 * then tops up nano spies, refreshes observations, rolls for capture per group of same-type agents
 * in a colony, and lets surviving spies discover tech or intelligence. Upkeep and the chance
 * formulas are exposed separately so callers can show or charge them.
 */
using System;
using System.Collections.Generic;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.CampaignAI;
using Cydato;

namespace Armada2526.Campaign
{
	[Serializable]
	class CovertAgent
	{
		/// <summary>
		/// Declaration order matters: AddAgentToSortedList compares Type values as the last
		/// tie-breaker, so reordering members changes list order.
		/// </summary>
		public enum AgentType
		{
			Spy,
			CovertUnit,
			NanoSpy
		}
		
		/// <summary>
		/// Deferred negotiation theft attempts, keyed by p1.Index + p2.Index * 32768 with the two
		/// indices as the value. Being a SortedDictionary, it replays attempts in ascending key
		/// order rather than arrival order, and a repeated pair collapses to one entry.
		/// </summary>
		private static SortedDictionary<int, Pair<int, int>> secretStealingAttempts = new SortedDictionary<int, Pair<int, int>>();
		
		/// <summary>
		/// Groups the colony's agents by owner. It then removes each agent from its owner's list
		/// and drops that owner's observation of the colony once per group, not once per agent.
		/// </summary>
		internal static void ColonyDestroyed(Colony c)
		{
			var playerAgentGroups = Utils.Group(c.CovertAgents, (x, y) => (x.Player == y.Player));
			foreach( var playerAgents in playerAgentGroups )
			{
				Player p = playerAgents[0].Player;
				foreach( CovertAgent agent in playerAgents )
					p.CovertAgents.Remove(agent);
				p.DeleteObservation(c);
			}
		}
		
		/// <summary>
		/// Only agents of the new controlling player are dissolved; other players' agents stay. A
		/// returning covert unit becomes one ordinary ground unit of its type in the colony. The
		/// loop walks the copy from GetPlayerAgents, so removing from c.CovertAgents inside it is
		/// allowed.
		/// </summary>
		internal static void ColonyChangedOwner(Colony c, Player oldOwner)
		{
			foreach( CovertAgent agent in GetPlayerAgents(c.ControllingPlayer, c) )
			{
				if( agent.Type == AgentType.CovertUnit )
					c.GroundUnits.Add(agent.UnitType, 1);
				c.CovertAgents.Remove(agent);
				agent.Player.CovertAgents.Remove(agent);
			}
		}
		
		/// <summary>
		/// Removes the attacker's covert units from the colony after a battle. Matches are
		/// collected first because removing from c.CovertAgents while enumerating it would throw.
		/// </summary>
		internal static void PostBattle(Colony c, Player attacker)
		{
			List<CovertAgent> capturedAgents = new List<CovertAgent>();
			
			foreach( CovertAgent agent in c.CovertAgents )
				if( agent.Player == attacker && agent.Type == CovertAgent.AgentType.CovertUnit )
					capturedAgents.Add(agent);
			
			foreach( CovertAgent captured in capturedAgents )
			{
				c.CovertAgents.Remove(captured);
				captured.Player.CovertAgents.Remove(captured);
			}
		}
		
		/// <summary>
		/// Returns a new list in the colony's sort order, so callers may change the colony's list
		/// while iterating the result.
		/// </summary>
		public static List<CovertAgent> GetPlayerAgents(Player p, Colony c)
		{
			List<CovertAgent> agents = new List<CovertAgent>();
			
			foreach( CovertAgent agent in c.CovertAgents )
				if( agent.Player == p )
					agents.Add(agent);
			
			return agents;
		}
		
		public readonly Player Player;
		public readonly AgentType Type;
		public readonly GroundUnitType UnitType;
		/// <summary>
		/// Drives the sort order and the first-turn tripling in ChanceOfBeingCaught.
		/// </summary>
		public readonly int CreationTurn;
		public readonly Colony Colony;
		
		#region Constructor
		
		/// <summary>
		/// Construction is the registration: the instance inserts itself into both the colony's and
		/// the player's lists, which is why callers discard the result of new.
		/// </summary>
		private CovertAgent(Player p, AgentType at, GroundUnitType gt, Colony c)
		{
			Player = p;
			Type = at;
			CreationTurn = Game.CurrentTurn;
			UnitType = gt;
			Colony = c;
			
			AddAgentToSortedList(c.CovertAgents, this);
			AddAgentToSortedList(p.CovertAgents, this);
		}
		
		#endregion Constructor
		#region Creation
		
		/// <summary>
		/// After placing a spy, a player with the NanoSpies capability also gets a nano spy here,
		/// unless one of theirs is already present.
		/// </summary>
		public static void CreateSpy(Player p, Colony c)
		{
			new CovertAgent(p, AgentType.Spy, null, c);
			
			if( p.Capabilities.HasCapability(CapabilityType.NanoSpies) )
			{
				if( !c.CovertAgents.Exists(x => (x.Type == AgentType.NanoSpy && x.Player == p)) )
					CovertAgent.CreateNanoAgents(p, c);
			}
		}
		
		/// <summary>
		/// Reads the ground unit type before clearing the ship's cargo, which is what consumes the
		/// unit. It applies the same nano spy top-up as CreateSpy.
		/// </summary>
		public static void LandCovertUnit(Ship s, Colony c)
		{
			GroundUnitType type = s.Cargo.GroundUnit;
			Player p = s.ControlPlayer;
			
			new CovertAgent(p, AgentType.CovertUnit, type, c);
			s.Cargo = null;
			
			if( p.Capabilities.HasCapability(CapabilityType.NanoSpies) )
			{
				if( !c.CovertAgents.Exists(x => (x.Type == AgentType.NanoSpy && x.Player == p)) )
					CovertAgent.CreateNanoAgents(p, c);
			}
		}
		
		public static void CreateNanoAgents(Player p, Colony c)
		{
			new CovertAgent(p, AgentType.NanoSpy, null, c);
		}
		
		/// <summary>
		/// Unlike LandCovertUnit, takes no ship cargo and adds no nano spy.
		/// </summary>
		public static void CreateCovertUnit(Player p, Colony c, GroundUnitType type)
		{
			new CovertAgent(p, AgentType.CovertUnit, type, c);
		}
		
		#region Locate Possible to Create Agent
		
		/// <summary>
		/// A spy can be placed by any of three routes. The player's race lives there and the player
		/// may move into that square; or the player owns a facility there; or the colony runs a
		/// tourism export route to a colony the player controls. ChanceOfBeingCaught multiplies a
		/// spy's risk by 5 when none of these holds.
		/// </summary>
		internal static bool CanCreateSpy(Player p, Colony c)
		{
			if( c.GetPopulation(p.Race) > 0 && p.MovementMask.Allowed(c.Pos) )
				return true;
			
			if( c.Facilities.Exists(x => (x.Owner == p)) )
				return true;
			
			if( c.ExportTradeRoutes.Exists(x => (x.Destination.ControllingPlayer == p) && x.CurrentTrade.Exists(y => (y.Item == Trade.Tourism))) )
				return true;
			
			return false;
		}
		
		/// <summary>
		/// A nonzero founding level requirement blocks landing unless the player has ExtremeOps,
		/// and so does a colony with no ground unit capacity. Otherwise a non-retreating fleet in
		/// the square must hold a CovertLanding ship carrying a CovertOps ground unit.
		/// </summary>
		internal static bool CanLandCovertUnit(Player player, Colony colony)
		{
			int minFoundingLevel = Rules.FoundingLevelRequired(colony.Pos, player);
			if( minFoundingLevel > 0 && !player.Capabilities.HasCapability(CapabilityType.ExtremeOps) )
				return false;
			
			if( colony.MaxGroundUnits == 0 )
				return false;
			
			foreach( Fleet fl in Fleet.InSquare(player, colony.Pos) )
				if( !fl.Retreating )
					foreach( Ship s in fl )
						if( s.Type.Has(CapabilityType.CovertLanding) && s.Cargo != null && s.Cargo.CargoType == CargoItem.ItemType.GroundUnit && s.Cargo.GroundUnit.Has(CapabilityType.CovertOps) )
							return true;
			
			return false;
		}
		
		#endregion Locate Possible to Create Agent
		
		/// <summary>
		/// Find takes only the first match, so one agent is removed even if the player has several
		/// of that type here.
		/// </summary>
		internal static void RemoveAgent(Colony c, Player p, AgentType agentType)
		{
			CovertAgent toRemove = c.CovertAgents.Find(x => (x.Player == p && x.Type == agentType));
			if( toRemove != null )
			{
				c.CovertAgents.Remove(toRemove);
				p.CovertAgents.Remove(toRemove);
			}
		}
		
		#endregion Creation
		#region Updating
		
		/// <summary>
		/// Deferred thefts run first so that attempts queued last turn resolve before any agent
		/// changes this turn.
		/// </summary>
		public static void UpdateAll()
		{
			DoAllDeferredStealing();
			
			foreach( Player p in Game.players )
			{
				// Runs before the empty check, so a player with no agents may gain nano spies, and
				// those are then processed this same update.
				UpdateNanoSpies(p);
				if( p.CovertAgents.Count == 0 )
					continue;
				
				// Groups share both type and colony, and each group is caught or succeeds as a
				// unit. The loop walks these groups rather than p.CovertAgents, which is changed
				// inside it.
				List<List<CovertAgent>> agentGroups = Utils.Group(p.CovertAgents, (x, y) => (x.Type == y.Type && x.Colony.UniqueTag == y.Colony.UniqueTag));
				foreach( List<CovertAgent> agentGroup in agentGroups )
				{
					CovertAgent firstAgent = agentGroup[0];
					Player player = firstAgent.Player;
					Player targetPlayer = firstAgent.Colony.ControllingPlayer;
					
					player.CreateOrUpdateObservation(firstAgent.Colony);
					if( player.Capabilities.HasCapability(CapabilityType.NanoSpies) )
					{
						if( !agentGroups.Exists(x => (x[0].Type == AgentType.NanoSpy)) )
							CovertAgent.CreateNanoAgents(player, firstAgent.Colony);
					}
					
					// Only the first agent's data is used, so its CreationTurn alone decides the
					// new-agent tripling for the whole group.
					double chanceOfBeingCaught = CovertAgent.ChanceOfBeingCaught(firstAgent);
					if( Armada.GameRandom.NextDouble() < chanceOfBeingCaught )
					{
						foreach( CovertAgent agent in agentGroup )
						{
							agent.Colony.CovertAgents.Remove(agent);
							agent.Player.CovertAgents.Remove(agent);
						}
						
						// The owner gets the message built with false and the colony's controller
						// gets the one built with true.
						PMAgentCaught msg1 = new PMAgentCaught(firstAgent, agentGroup.Count, false);
						player.AddPlayerMessage(msg1);
						
						PMAgentCaught msg2 = new PMAgentCaught(firstAgent, agentGroup.Count, true);
						targetPlayer.AddPlayerMessage(msg2);
						
						// A caught covert unit costs Medium liking and Large trust with the
						// target's AI; spies and nano spies cost Small of each.
						if( firstAgent.Type == AgentType.CovertUnit )
						{
							targetPlayer.AIPlayer.Relations.ReduceLiking(player, Feeling.Medium);
							targetPlayer.AIPlayer.Relations.ReduceTrust(player, Feeling.Large);
						}
						else
						{
							targetPlayer.AIPlayer.Relations.ReduceLiking(player, Feeling.Small);
							targetPlayer.AIPlayer.Relations.ReduceTrust(player, Feeling.Small);
						}
						
						// A caught group makes no discoveries this turn.
						continue;
					}
					
					if( firstAgent.Type == AgentType.Spy )
					{
						CheckDiscoverTech(firstAgent, p, targetPlayer);
						CheckDiscoverInfo(firstAgent, p, targetPlayer);
					}
				}
			}
		}
		
		/// <summary>
		/// Keeps ascending order by CreationTurn, then Player.Index, then Colony.UniqueTag, then
		/// Type, with new equals placed after existing ones. Scanning from the end makes the usual
		/// case, a newest-turn agent, an append. Example: turns [3,5,5] and a new agent of turn 4
		/// skip index 2 and index 1, stop at index 0 and are inserted at 1.
		/// </summary>
		private static void AddAgentToSortedList(List<CovertAgent> aList, CovertAgent ag)
		{
			if( aList.Count == 0 )
			{
				aList.Add(ag);
				return;
			}
			for( int i = aList.Count - 1; i >= 0; i-- )
			{
				CovertAgent agAt = aList[i];
				if( ag.CreationTurn < agAt.CreationTurn )
					continue;
				if( ag.CreationTurn == agAt.CreationTurn )
				{
					if( agAt.Player.Index > ag.Player.Index )
						continue;
					if( agAt.Player.Index == ag.Player.Index )
					{
						if( agAt.Colony.UniqueTag > ag.Colony.UniqueTag )
							continue;
						if( agAt.Colony.UniqueTag == ag.Colony.UniqueTag && agAt.Type > ag.Type )
							continue;
					}
				}
				
				if( i == aList.Count - 1 )
				{
					aList.Add(ag);
					return;
				}
				
				aList.Insert(i + 1, ag);
				return;
			}
			
			// Reached only when every existing entry sorts after the new agent.
			aList.Insert(0, ag);
		}
		
		/// <summary>
		/// Ensures a nano spy wherever the player owns a foreign facility, and in each foreign
		/// destination of the player's active tourism exports. These mirror the facility and
		/// tourism routes in CanCreateSpy.
		/// </summary>
		private static void UpdateNanoSpies(Player p)
		{
			if( !p.Capabilities.HasCapability(CapabilityType.NanoSpies) )
                return;
			
			foreach( Facility f in p.ForeignFacilities )
			{
				Colony c = f.Colony;
				if( !c.CovertAgents.Exists(x => (x.Type == AgentType.NanoSpy && x.Player == p)) )
                    CovertAgent.CreateNanoAgents(p, c);
			}
			
			foreach( Colony c in Colony.ColoniesOf(p) )
			{
				if( !c.SpecialExportItems.Contains(Trade.Tourism) )
					continue;
				
				foreach( TradeRoute route in c.ExportTradeRoutes )
				{
					if( !route.CurrentTrade.Exists(x => (x.Item == Trade.Tourism)) )
						continue;
					
					Colony dest = route.Destination;
					if( dest.ControllingPlayer == p )
						continue;
					
					if( !dest.CovertAgents.Exists(x => (x.Type == AgentType.NanoSpy && x.Player == p)) )
						CovertAgent.CreateNanoAgents(p, dest);
				}
			}
		}
		
		/// <summary>
		/// After the discovery roll, it collects the target's secret techs and techs the spy's
		/// owner lacks and may steal. A 30% roll steals one at random. Otherwise, including when
		/// that roll fails, a random secret tech is revealed instead.
		/// </summary>
		private static void CheckDiscoverTech(CovertAgent firstAgent, Player player, Player targetPlayer)
		{
			double chanceToDiscoverTech = CovertAgent.ChanceToDiscoverTech(firstAgent.Type, player, firstAgent.Colony);
			if( Armada.GameRandom.NextDouble() < chanceToDiscoverTech )
			{
				List<TechnologyItem> typesKnown = new List<TechnologyItem>();
				List<TechnologyItem> typesStealable = new List<TechnologyItem>();
				foreach( Player.InventionRecord ir in targetPlayer.Tech )
				{
					if( ir.Secret )
						typesKnown.Add(ir.Item);
					if( !player.HasTechnology(ir.Item) && ir.Item.CanSteal(player) )
						typesStealable.Add(ir.Item);
				}

				double chanceOfStealDiscovered = CovertAgent.StealDiscoveredTechChance(firstAgent);
				if( typesStealable.Count > 0 && Armada.GameRandom.NextDouble() < chanceOfStealDiscovered )
				{
					int index = Armada.NextGameRandom(typesStealable.Count);
					TechnologyItem ti = typesStealable[index];
					player.AddTechnology(ti, Player.InventionRecord.InventionMethod.Stolen);
					
					PMSpyDiscoversTech msg1 = new PMSpyDiscoversTech(firstAgent, ti, true);
					player.AddPlayerMessage(msg1);
					
					// Only 30% of thefts are noticed; only then is the target told and its AI's
					// liking and trust reduced.
					if( Armada.GameRandom.NextDouble() < 0.3 )
					{
						PMTechStolen msg2 = new PMTechStolen(firstAgent, ti);
						targetPlayer.AddPlayerMessage(msg2);
						
						targetPlayer.AIPlayer.Relations.ReduceLiking(player, Feeling.Medium);
						targetPlayer.AIPlayer.Relations.ReduceTrust(player, Feeling.Small);
					}
				}
				else if( typesKnown.Count > 0 )
				{
					int index = Armada.NextGameRandom(typesKnown.Count);
					TechnologyItem ti = typesKnown[index];
					targetPlayer.RevealTechItem(ti);
					
					PMSpyDiscoversTech msg = new PMSpyDiscoversTech(firstAgent, ti, false);
					player.AddPlayerMessage(msg);
				}
			}
		}
		
		/// <summary>
		/// Base 0.004 per point of factory strength: one per facility plus ProductionLevel + 1 per
		/// production queue. Example: 2 facilities and one queue of level 1 give 4, so 0.016.
		/// SecretSensing adds (own SecretSensing + 1) + (own PsiPower + 1) − (defender PsiPower +
		/// 1). At all levels 0 that is 1, and SecretSensingModifier(0) applies; no boost is given
		/// at 0 or below.
		/// </summary>
		public static double ChanceToDiscoverTech(AgentType aType, Player aPlayer, Colony c)
		{
			if( aType != AgentType.Spy )
				return 0;
			
			double chance = .004;
			int factoryStrength = c.Facilities.Count;
			foreach( ProductionQueue pq in c.ProductionQueueList )
				factoryStrength += pq.Facility.FacilityType.ProductionLevel + 1;
			chance *= factoryStrength;
			
			if( aPlayer.Capabilities.HasCapability(CapabilityType.SecretSensing) )
			{
				int spyingModifier = aPlayer.Capabilities.CapabilityLevel(CapabilityType.SecretSensing) + 1;
				spyingModifier += aPlayer.Capabilities.CapabilityLevel(CapabilityType.PsiPower) + 1;
				spyingModifier -= c.ControllingPlayer.Capabilities.CapabilityLevel(CapabilityType.PsiPower) + 1;
				if( spyingModifier > 0 )
					chance *= Rules.SecretSensingModifier(spyingModifier - 1);
			}
			
			if( aPlayer.Capabilities.HasCapability(CapabilityType.NaturalSpies) )
				chance *= Rules.GetSpyingBonusModifier(aPlayer.Capabilities.CapabilityLevel(CapabilityType.NaturalSpies));
			
			if( aPlayer.Capabilities.HasCapability(CapabilityType.PoorSpies) )
				chance *= Rules.GetSpyingPenaltyModifier(aPlayer.Capabilities.CapabilityLevel(CapabilityType.PoorSpies));
			
			return chance;
		}
		
		/// <summary>
		/// Flat 30% for spies, zero for other types.
		/// </summary>
		private static double StealDiscoveredTechChance(CovertAgent ca)
		{
			if( ca.Type != AgentType.Spy )
				return 0;
			return 0.3;
		}
		
		private static void CheckDiscoverInfo(CovertAgent firstAgent, Player player, Player targetPlayer)
		{
			double chanceToDiscoverTech = CovertAgent.ChanceToDiscoverInfo(firstAgent.Type, player, firstAgent.Colony);
			if( Armada.GameRandom.NextDouble() < chanceToDiscoverTech )
			{
				// Picks one of three outcomes with equal weight: colony location, current research
				// or attack plans.
				switch( Armada.NextGameRandom(3) )
				{
					case 0:
						DiscoverColony(firstAgent, player, targetPlayer);
						break;
					
					case 1:
						DiscoveryResearch(firstAgent, player, targetPlayer);
						break;
					
					case 2:
						DiscoverPlans(firstAgent, player, targetPlayer);
						break;
				}
			}
		}
		
		/// <summary>
		/// Only AI targets have plans to reveal. The spy reports only when its own player is among
		/// those the target attacks this turn or is preparing to attack.
		/// </summary>
		private static void DiscoverPlans(CovertAgent firstAgent, Player player, Player targetPlayer)
		{
			if( targetPlayer.Human )
				return;
			
			List<Player> listOfAttackedPlayers = new List<Player>( targetPlayer.AIPlayer.Relations.AttackThisTurn );
			listOfAttackedPlayers.AddRange( targetPlayer.AIPlayer.Relations.PrepareToAttack );
			if( listOfAttackedPlayers.Count == 0 )
				return;
			
			if( listOfAttackedPlayers.Contains(player) )
			{
				PMAgentDiscoversInfo msg = new PMAgentDiscoversInfo(firstAgent, targetPlayer, StringDB.LOC[2082], StringDB.LOC[2083], StringDB.LOC[2081]);
				player.AddPlayerMessage(msg);
			}
		}
		
		/// <summary>
		/// Scans the target's eight research slots and reports one active item at random; nothing
		/// is revealed when all are idle.
		/// </summary>
		private static void DiscoveryResearch(CovertAgent firstAgent, Player player, Player targetPlayer)
		{
			List<int> listToChooseFrom = new List<int>();
			int n;
			for( n = 0; n < 8; n++ )
				if( targetPlayer.Research[n].CurrentItem != null )
					listToChooseFrom.Add(n);
			
			if( listToChooseFrom.Count == 0 )
				return;
			
			int index = Armada.NextGameRandom(listToChooseFrom.Count);
			int whichResearch = listToChooseFrom[index];
			
			PMSpyDiscoversTech msg = new PMSpyDiscoversTech(firstAgent, targetPlayer.Research[whichResearch].CurrentItem.Item, false);
			player.AddPlayerMessage(msg);
		}
		
		/// <summary>
		/// Picks a target colony the player doesn't yet believe the target owns and records that
		/// ownership in the player's star knowledge as of this turn.
		/// </summary>
		private static void DiscoverColony(CovertAgent firstAgent, Player player, Player targetPlayer)
		{
			List<Colony> listOfUnknown = new List<Colony>();
			foreach( Colony c in Colony.ColoniesOf(targetPlayer) )
				if( player.PlayerBelievedToOwnStar(c) != targetPlayer )
					listOfUnknown.Add(c);
			
			if( listOfUnknown.Count == 0 )
				return;
			
			int index = Armada.NextGameRandom(listOfUnknown.Count);
			Colony discovered = listOfUnknown[index];
			player.SetStarKnowledge(discovered.Star.Index, targetPlayer, Game.CurrentTurn, false);
			
			PMAgentDiscoversInfo msg = new PMAgentDiscoversInfo(firstAgent, discovered, StringDB.LOC[2084], discovered.Name, StringDB.LOC[2085]);
			player.AddPlayerMessage(msg);
		}
		
		#endregion Updating
		#region Upkeep
		
		/// <summary>
		/// Spies cost Rules.SpyUpkeep each, covert units their ground unit's BaseUpkeep, and nano
		/// spies nothing.
		/// </summary>
		public static int UpkeepForPlayer(Player p)
		{
			int k = 0;
			foreach( CovertAgent agent in p.CovertAgents )
			{
				switch( agent.Type )
				{
					case AgentType.Spy:
						k += Rules.SpyUpkeep;
						break;
					
					case AgentType.CovertUnit:
						k += agent.UnitType.BaseUpkeep;
						break;
					
					case AgentType.NanoSpy:
						break;
				}
			}
			return k;
		}
		
		public static void PlayerPayUpkeep(Player p)
		{
			int totalUpkeep = UpkeepForPlayer(p);
			p.SpendMoney(ExpenseSummary.Category.CovertOps, totalUpkeep);
		}
		
		#endregion Upkeep
		#region Chance of Discovery
		
		/// <summary>
		/// Same formula as ChanceToDiscoverTech but with base 0.01, so 2.5 times that chance before
		/// modifiers.
		/// </summary>
		public static double ChanceToDiscoverInfo(AgentType aType, Player aPlayer, Colony c)
		{
			if( aType != AgentType.Spy )
				return 0;
			
			double chance = .01;
			int factoryStrength = c.Facilities.Count;
			foreach( ProductionQueue pq in c.ProductionQueueList )
				factoryStrength += pq.Facility.FacilityType.ProductionLevel + 1;
			chance *= factoryStrength;
			
			if( aPlayer.Capabilities.HasCapability(CapabilityType.SecretSensing) )
			{
				int spyingModifier = aPlayer.Capabilities.CapabilityLevel(CapabilityType.SecretSensing) + 1;
				spyingModifier += aPlayer.Capabilities.CapabilityLevel(CapabilityType.PsiPower) + 1;
				spyingModifier -= c.ControllingPlayer.Capabilities.CapabilityLevel(CapabilityType.PsiPower) + 1;
				if( spyingModifier > 0 )
					chance *= Rules.SecretSensingModifier(spyingModifier - 1);
			}
			
			if( aPlayer.Capabilities.HasCapability(CapabilityType.NaturalSpies) )
				chance *= Rules.GetSpyingBonusModifier(aPlayer.Capabilities.CapabilityLevel(CapabilityType.NaturalSpies));
			
			if( aPlayer.Capabilities.HasCapability(CapabilityType.PoorSpies) )
				chance *= Rules.GetSpyingPenaltyModifier(aPlayer.Capabilities.CapabilityLevel(CapabilityType.PoorSpies));
			
			return chance;
		}
		
		public static double ChanceOfBeingCaught(CovertAgent ca)
		{
			return ChanceOfBeingCaught(ca.Type, ca.Player, ca.Colony, ca.CreationTurn);
		}
		
		/// <summary>
		/// Nano spies are never caught. Base 0.03. Each functioning Security facility adds its
		/// level + 1, and a total s multiplies by 1.5 × sqrt(1 + s). For covert units, the chance
		/// is multiplied by 3 × population fraction, so a half-full colony gives ×1.5 and an empty
		/// one gives 0. Example: a new spy, no security, detection equal to stealth: 0.03 × 3 =
		/// 0.09, and 0.45 with no valid placement route. The result is capped at 0.5.
		/// </summary>
		public static double ChanceOfBeingCaught(AgentType aType, Player aPlayer, Colony c, int turnCreated)
		{
			if( aType == AgentType.NanoSpy )
				return 0;
			
			double chance = .03;
			
			int secLevel = 0;
			foreach( Facility f in c.Facilities )
				if( f.Functioning && f.HasCapability(CapabilityType.Security) )
					secLevel += f.CapabilityLevel(CapabilityType.Security) + 1;
			
			if( secLevel > 0 )
			{
				double modifier = Math.Sqrt(1 + secLevel);
				chance *= modifier * 1.5;
			}
			
			if( aType == AgentType.CovertUnit )
			{
				double pop = (double)c.TotalPopulation / (double)c.MaximumPopulation;
				double modifier = 3 * pop;
				chance *= modifier;
			}
			
			if( aType == AgentType.Spy )
			{
				Player defender = c.ControllingPlayer;
				int defenseLevel = 0, stealthLevel = 0;
				if( defender.Capabilities.HasCapability(CapabilityType.SpyDetection) )
				{
					defenseLevel = defender.Capabilities.CapabilityLevel(CapabilityType.SpyDetection) + 1;
					defenseLevel += defender.Capabilities.CapabilityLevel(CapabilityType.PsiPower) + 1;
				}
				if( aPlayer.Capabilities.HasCapability(CapabilityType.Anonymity) )
				{
					stealthLevel = aPlayer.Capabilities.CapabilityLevel(CapabilityType.Anonymity) + 1;
					stealthLevel += aPlayer.Capabilities.CapabilityLevel(CapabilityType.PsiPower) + 1;
				}
				
				// The defender's SpyDetection and PsiPower are weighed against the spy owner's
				// Anonymity and PsiPower. The difference, minus one, picks a SpyDetectionModifier
				// that multiplies the chance when the defender leads and divides it when the spy
				// leads.
				if( defenseLevel > stealthLevel )
				{
					int modifier = defenseLevel - stealthLevel;
					chance *= Rules.SpyDetectionModifier(modifier - 1);
				}
				else if( stealthLevel > defenseLevel )
				{
					int modifier = stealthLevel - defenseLevel;
					chance /= Rules.SpyDetectionModifier(modifier - 1);
				}
			}
			
			if( turnCreated == Game.CurrentTurn )
				chance *= 3;
			
			if( aType == AgentType.Spy && !CovertAgent.CanCreateSpy(aPlayer, c) )
				chance *= 5;
			
			if( chance > 0.5 )
				chance = 0.5;
			
			return chance;
		}
		
		#endregion Chance of Discovery
		#region Secret Stealing in Negotiations
		
		/// <summary>
		/// In LAN and PBEM games the attempt is queued for the next UpdateAll instead of resolving
		/// now. The key is unique while indices stay below 32768, and it distinguishes (p1, p2)
		/// from (p2, p1).
		/// </summary>
		public static void TestSecretStolenInNegotiation(Player p1, Player p2)
		{
			if( Game.MultiplayerType == Game.GameType.LAN || Game.MultiplayerType == Game.GameType.PBEM )
			{
				int code = p1.Index + p2.Index * 32768;
				Pair<int, int> tag = new Pair<int, int>(p1.Index, p2.Index);
				
				if( !CovertAgent.secretStealingAttempts.ContainsKey(code) )
					CovertAgent.secretStealingAttempts.Add(code, tag);
				return;
			}
			
			TrySecretStolenInNegotiation(p1, p2);
		}
		
		/// <summary>
		/// p1 tries to steal from p2 during negotiation. PsychicDefense level 4 or higher blocks it
		/// outright. The modifier matches the spy formula, and it is turned into a chance by
		/// Rules.SecretSensingChance. Theft and detection otherwise follow CheckDiscoverTech, with
		/// the players in place of an agent.
		/// </summary>
		static void TrySecretStolenInNegotiation(Player p1, Player p2)
		{
			if( !p1.Capabilities.HasCapability(CapabilityType.SecretSensing) )
				return;
			if( p2.Capabilities.CapabilityLevel(CapabilityType.PsychicDefense) >= 4 )
				return;
			
			int spyingModifier = p1.Capabilities.CapabilityLevel(CapabilityType.SecretSensing) + 1;
			spyingModifier += p1.Capabilities.CapabilityLevel(CapabilityType.PsiPower) + 1;
			spyingModifier -= p2.Capabilities.CapabilityLevel(CapabilityType.PsiPower) + 1;
			if( spyingModifier <= 0 )
				return;
			
			double chance = Rules.SecretSensingChance(spyingModifier - 1);
			if( Armada.GameRandom.NextDouble() < chance )
			{
				List<TechnologyItem> types = new List<TechnologyItem>();
				foreach( Player.InventionRecord ir in p2.Tech )
					if( !p1.HasTechnology(ir.Item) && ir.Item.CanSteal(p1) )
						types.Add(ir.Item);
				
				if( types.Count == 0 )
					return;
				
				int rIndex = Armada.NextGameRandom(types.Count);
				TechnologyItem ti = types[rIndex];
				p1.AddTechnology(ti, Player.InventionRecord.InventionMethod.Stolen);
				
				PMSpyDiscoversTech msg1 = new PMSpyDiscoversTech(p2, ti, true);
				p1.AddPlayerMessage(msg1);
				
				if( Armada.GameRandom.NextDouble() < 0.3 )
				{
					PMTechStolen msg2 = new PMTechStolen(p1, ti);
					p2.AddPlayerMessage(msg2);
					
					p2.AIPlayer.Relations.ReduceLiking(p1, Feeling.Medium);
					p2.AIPlayer.Relations.ReduceTrust(p1, Feeling.Small);
				}
			}
		}
		
		/// <summary>
		/// The dictionary is cleared only after the loop, since changing it during enumeration
		/// would throw; each queued pair gets one attempt.
		/// </summary>
		private static void DoAllDeferredStealing()
		{
			foreach( Pair<int, int> playerIndeces in CovertAgent.secretStealingAttempts.Values )
			{
				Player p1 = Game.players[playerIndeces.first];
				Player p2 = Game.players[playerIndeces.second];
				TrySecretStolenInNegotiation(p1, p2);
			}
			
			CovertAgent.secretStealingAttempts.Clear();
		}
		
		#endregion Secret Stealing in Negotiations
	}
}

/*
 * Every two seconds, decides what each AI-controlled group of one team should do in a battle. Each
 * pass gathers the team's AI ship and ground groups, builds candidate actions from the current
 * strategy, the enemy groups and the defence clusters, and records the two highest-priority
 * actions for every group. Groups are then assigned greedily, one at a time: the group whose best
 * action beats its second by the widest margin goes first, and any unallocated group that had the
 * chosen action cached is re-scored. Ship groups are scored only against shipActions and ground
 * groups only against groundActions, though one combined action object can sit in both lists.
 * Finally Begin is called on each action in both lists.
 */
using System;
using System.Collections.Generic;

using Armada2526.Battle.AI;

namespace Armada2526.Battle.AI
{
    class GroupController
    {
        /// <summary>
        /// Holds the two highest priorities seen for one group and the actions that gave them; both
        /// priorities start at zero, so only positive priorities are ever recorded.
        /// </summary>
        private class TwoBest
        {
            public BattleActionBase best;
            public BattleActionBase second;
            public float bestPri;
            public float secondPri;

            /// <summary>
            /// Example: adding priorities 5, 3 and then 7 gives best 7 and second 5, because a new
            /// best pushes the old best down. An equal priority replaces nothing, so the earlier
            /// action keeps its place.
            /// </summary>
            public void AttemptAdd( BattleActionBase ba, float pri)
            {
                if( pri > bestPri)
                {
                    second = best;
                    secondPri = bestPri;
                    best = ba;
                    bestPri = pri;
                }
                else if( pri > secondPri)
                {
                    second = ba;
                    secondPri = pri;
                }
            }

            /// <summary>
            /// The amount the group would lose if it fell back to its second choice; the allocator
            /// serves the largest margin first.
            /// </summary>
            public float Dif()
            {
                return bestPri - secondPri;
            }

            public void Clear()
            {
                bestPri = secondPri = 0f;
                best = null;
                second = null;
            }
        }

        /// <summary>
        /// Seconds between decision passes.
        /// </summary>
        const float updateTime = 2f;

        BattleTeam Team;
        StrategyManager strategyManager;
        /// <summary>
        /// Starts at MaxValue so the first Update call runs a full pass at once instead of waiting
        /// two seconds.
        /// </summary>
        float timeSinceLastUpdate = float.MaxValue;

        List<Group> shipGroups;
        List<GroundGroup> groundGroups;

        /// <summary>
        /// Parallel to shipGroups and groundGroups: entry i holds the two best actions for group i,
        /// and Array.IndexOf maps an entry back to its group.
        /// </summary>
        TwoBest[] shipBests;
        TwoBest[] groundBests;

        List<BattleActionBase> shipActions;
        List<BattleActionBase> groundActions;

        public GroupController( BattleTeam team, StrategyManager sm)
        {
            Team = team;
            strategyManager = sm;
        }

        public void Update( float time)
        {
            timeSinceLastUpdate += time;
            if( timeSinceLastUpdate < updateTime)
            {
                return;
            }
            timeSinceLastUpdate = 0;

            // create a list of the groups that are controlled by the AI
            shipGroups = new List<Group>();
            groundGroups = new List<GroundGroup>();

            foreach( Group group in Battle.Current.Groups)
            {
                if( group.Team == Team && group.AiControl)
                {
                    shipGroups.Add( group);
                    group.AIData.Reset();
                }
            }

            foreach( GroundGroup group in Battle.Current.GroundGroups)
            {
                if( group.Team == Team && group.AiControl)
                {
                    groundGroups.Add( group);
                    group.AIData.Reset();
                }
            }

            // quite often there are no AI controlled groups
            if( shipGroups.Count == 0 && groundGroups.Count == 0)
            {
                return;
            }

            // Order matters: both lists must exist before CreateProposedCombinedActions adds to
            // them, and priorities can only be scored once the lists are complete.
            CreateShipProposedActions();
            CreateProposedGroundActions();
            CreateProposedCombinedActions();

            // for each group 
            //      find the two actions with the highest priority
            CalcPriorities();
            // while any priorities are non zero
            //      find group with greatest first to second difference
            AllocateShipGroups();
            AllocateGroundGroups();

            // Runs only after both allocations, so each action begins with the groups it was given
            // in this pass.
            ExecuteActions();
        }

        private void ExecuteActions()
        {
            foreach( BattleActionBase action in shipActions)
            {
                action.Begin();
            }

            foreach( BattleActionBase action in groundActions)
            {
                action.Begin();
            }
        }

        private void CreateProposedGroundActions()
        {
            groundActions = new List<BattleActionBase>();
        }

        /// <summary>
        /// Under Retreat the only ship action is a single ActionRetreat. Otherwise there is one
        /// AttackEnemyGroup for each enemy group that passes the strategy's position filter, plus
        /// one FormUpAction, so the list always holds at least one action.
        /// </summary>
        private void CreateShipProposedActions()
        {
            shipActions = new List<BattleActionBase>();

            BattleStrategy strategy = strategyManager.CurrentStrategy;

            if( strategy == BattleStrategy.Retreat)
            {
                shipActions.Add( new ActionRetreat());
                return;
            }

            foreach( Group group in Battle.Current.Groups)
            {
                // not allowed groups from own team in actions
                if( group.Team != Team)
                {

                    // reduce work load. don't include groups in actions that are too 
                    // far from player groups. we don't include ground groups in this test
                    // because they are near large static clusters

                    if( strategy == BattleStrategy.Defend )
                    {
                        // Defend skips enemy groups whose formation centre lies below -5000 on X.
                        if( group.Formation.Center.X < -5000)
                        {
                            continue;
                        }
                    }
                    else if( strategy == BattleStrategy.HangBack)
                    {
                        // HangBack keeps only enemy groups beyond a threshold: an attacker keeps
                        // groups at X of -10000 or less, and a defender keeps groups at X of 10000
                        // or more.
                        if( (Team.Attacker && group.Formation.Center.X > -10000) ||
                            (!Team.Attacker && group.Formation.Center.X < 10000))
                        {
                            continue;
                        }
                    }
                    shipActions.Add( new AttackEnemyGroup( group));
                }
            }

            shipActions.Add( new FormUpAction());
        }

        /// <summary>
        /// Every non-concealed enemy ground group, and for the attacker every defence cluster, gets
        /// one attack action. That action always goes into groundActions and is also added to
        /// shipActions when the strategy allows, so a single object can be scored by both kinds of
        /// group.
        /// </summary>
        private void CreateProposedCombinedActions()
        {
            BattleStrategy strategy = strategyManager.CurrentStrategy;

            // always allow attacks on ground groups
            foreach( GroundGroup group in Battle.Current.GroundGroups)
            {
                if( group.Team != Team && group.Concealed == false)
                {
                    AttackGroundGroup action = new AttackGroundGroup( group);
                    groundActions.Add( action);
                    // but only use with ship groups, if strategy allows
                    if( Team.Attacker)
                    {
                        // Attacker ships join ground attacks only under FullAttack; defender ships
                        // join them under FullAttack or Defend.
                        if( strategy == BattleStrategy.FullAttack)
                        {
                            shipActions.Add( action);
                        }
                    }
                    else if( strategy == BattleStrategy.FullAttack ||
                             strategy == BattleStrategy.Defend)
                    {
                        shipActions.Add( action);
                    }
                }
            }

            // also allow attacks on large static clusters. But only for attacker
            // (defender's device clusters are too large, and defender likes to play defensively anyway)
            if( Team.Attacker)
            {
                foreach( DefenceCluster cluster in Battle.Current.Clusters)
                {
                    AttackDefenseCluster action = new AttackDefenseCluster( cluster);
                    groundActions.Add( action);
                    // but only use with ship groups, if strategy allows
                    if( strategy == BattleStrategy.FullAttack)
                    {
                        shipActions.Add( action);
                    }
                }
            }

        }

        /// <summary>
        /// Example: group A has priorities 9 and 2 and group B has 8 and 7. A is served first, with
        /// a gap of 7, because B loses only 1 if it has to fall back to its second choice.
        /// </summary>
        private void AllocateShipGroups()
        {
            while( true)
            {
                TwoBest best = Cydato.AIUtils.FindBestMax( shipBests, delegate( TwoBest x) { return x.Dif(); });
                if( best == null)
                {
                    break;
                }

                // if this is zero, than all actions and all groups are equal
                // so just leave it
                if( best.bestPri == 0)
                {
                    return;
                }

                // Works only because shipBests is built parallel to shipGroups in CalcPriorities.
                int index = Array.IndexOf( shipBests, best);
                Group g = shipGroups[ index];
                // Taken before Clear, because Clear nulls best.best.
                BattleActionBase action = best.best;

                best.best.Allocate( g);
                // Zeroing the entry drops this group's margin to zero, so any group with a
                // positive margin is picked ahead of it.
                best.Clear();

                RecalcAfterAllocation( action);
            }
        }

        /// <summary>
        /// The same greedy loop as AllocateShipGroups, run over groundBests and groundGroups.
        /// </summary>
        private void AllocateGroundGroups()
        {
            while( true)
            {
                TwoBest best = Cydato.AIUtils.FindBestMax( groundBests, delegate( TwoBest x) { return x.Dif(); });
                if( best == null)
                {
                    break;
                }

                // if this is zero, than all actions and all groups are equal
                // so just leave it
                if( best.bestPri == 0)
                {
                    return;
                }

                int index = Array.IndexOf( groundBests, best);
                GroundGroup g = groundGroups[ index];
                BattleActionBase action = best.best;

                best.best.Allocate( g);
                best.Clear();

                RecalcAfterAllocationGround( action);
            }
        }

        /// <summary>
        /// Groups with AIData.Allocated set are skipped. Of the rest, only those whose cached best
        /// or second is the just-allocated action are re-scored, so each of them picks up whatever
        /// PriorityForGroup now returns for that action.
        /// </summary>
        private void RecalcAfterAllocation( BattleActionBase ba)
        {
            for( int i = 0; i < shipGroups.Count; i++)
            {
                Group g = shipGroups[ i];
                if( g.AIData.Allocated == false)
                {
                    if( shipBests[ i].best == ba || shipBests[ i].second == ba)
                    {
                        FindTwoBestForGroup( i);
                    }
                }
            }
        }

        private void RecalcAfterAllocationGround( BattleActionBase ba)
        {
            for( int i = 0; i < groundGroups.Count; i++)
            {
                GroundGroup g = groundGroups[ i];
                if( g.AIData.Allocated == false)
                {
                    if( groundBests[ i].best == ba || groundBests[ i].second == ba)
                    {
                        FindTwoBestForGroundGroup( i);
                    }
                }
            }
        }

        /// <summary>
        /// New arrays sized to this pass's group lists keep each index aligned with shipGroups and
        /// groundGroups.
        /// </summary>
        private void CalcPriorities()
        {
            // find two best actions for each group
            shipBests = new TwoBest[ shipGroups.Count];
            for( int i = 0; i < shipGroups.Count; i++)
            {
                shipBests[ i] = new TwoBest();
            }

            groundBests = new TwoBest[ groundGroups.Count];
            for( int i = 0; i < groundGroups.Count; i++)
            {
                groundBests[ i] = new TwoBest();
            }

            for( int i = 0; i < shipGroups.Count; i++)
            {
                FindTwoBestForGroup( i);
            }

            for( int i = 0; i < groundGroups.Count; i++)
            {
                FindTwoBestForGroundGroup( i);
            }
        }

        private void FindTwoBestForGroup( int i)
        {
            Group g = shipGroups[ i];
            // The entry is cleared before the full rescan so that no result from an earlier scan
            // survives.
            shipBests[ i].Clear();
            foreach( BattleActionBase ba in shipActions)
            {
                shipBests[ i].AttemptAdd( ba, ba.PriorityForGroup( g));
            }
        }

        private void FindTwoBestForGroundGroup( int i)
        {
            GroundGroup g = groundGroups[ i];
            groundBests[ i].Clear();
            foreach( BattleActionBase ba in groundActions)
            {
                groundBests[ i].AttemptAdd( ba, ba.PriorityForGroup( g));
            }
        }
    }
}

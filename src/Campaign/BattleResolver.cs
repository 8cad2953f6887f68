/*
 * Finds every map square where non-retreating fleets of different players, or a fleet and a
 * foreign colony, meet. For each such square it keeps one pending battle, with its attacking and
 * defending sides, their ships and each side's chosen action. InitializeBattles builds the list,
 * applies AI war declarations and picks AI actions. DealWithHumanBattles then opens the resolution
 * panel for one local human player at a time, and BattleOver moves on to the next player once that
 * player has nothing left to resolve. CompleteBattles auto-resolves whatever still requires a
 * fight and clears the list. The battles list, currentBattle and currentPlayer are shared by all
 * of these steps, and list positions double as battle indices in recorded orders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using Armada2526.SharedUI ;
using Armada2526.FrontEnd;
using Armada2526.Battle  ;
using Armada2526.Battle.UI ;
using Armada2526.CoreTypes ;
using Armada2526.CoreGame  ;
using Armada2526.CampaignUI ;

using Armada2526.PBEM ;
using Armada2526.HelpAndAdvice ;
using Cydato ;

namespace Armada2526.Campaign
{
    /// <summary>
    /// Holds the turn's pending battles, plus the battle and the human player currently being
    /// handled. Battles are addressed by their position in the list, both here and in the indices
    /// written into orders through Order.AddBattleResult.
    /// </summary>
    [Serializable]
    class BattleResolver : IDisposable
    {
        /// <summary>
        /// RequiresBattle treats only Attack, from either side, as forcing a fight. Every battle
        /// starts Undecided, AI defenders default to Wait, and AI attackers choose Blockade when
        /// they judge themselves no stronger than the defence.
        /// </summary>
        public enum BattleAction
        {
            Undecided,  
            Wait,       
            Blockade,   
            Attack      
        }
  
        // 0 is always the Attacker, the lists of Fleets are split by Player into Sides
        [Serializable]
        internal class PendingBattleDescription
        {
            /// <summary>
            /// Square in which the battle takes place; UpdateBattles(SPos) matches battles to a
            /// square by comparing this value.
            /// </summary>
            public SPos                  Pos       ;
            /// <summary>
            /// The two player lists are the ones passed to the constructor, possibly swapped.
            /// Update prunes them in place, so a player can drop out after a war declaration or
            /// after losing all ships.
            /// </summary>
            public List<Player>[ ]       Sides     = new List<Player> [ 2 ] ;
            /// <summary>
            /// One representative per side, whose actions, AI flag and diplomacy decide the battle.
            /// Update re-elects a primary when its player has left the side.
            /// </summary>
            public Player[ ]             Primaries = new Player [ 2 ]       ;
            public Colony                Colony    ;
            /// <summary>
            /// Per-side choice indexed like Sides; both start Undecided and are written by AI
            /// logic, the resolution panel or network messages.
            /// </summary>
            public BattleAction[ ]       Actions   = new BattleAction [ 2 ] ;
            /// <summary>
            /// Ships of non-retreating fleets on each side, rebuilt from the map by Update after
            /// every fight in the square.
            /// </summary>
            public List<Ship>[ ]         Ships     = new List<Ship> [ 2 ]   ;
            /// <summary>
            /// Resolved marks a battle as already fought or applied; Valid becomes false once
            /// Update finds a side with no players left. Either flag excludes the battle from every
            /// later pass.
            /// </summary>
            public bool                  Resolved  ;
            public bool                  Valid     ;
            /// <summary>
            /// Position in the resolver's battles list. All candidates in a square get
            /// battles.Count as their index, and only the chosen one is then added at that same
            /// position.
            /// </summary>
            public int                   Index     ;

            /// <summary>
            /// Orders the two sides so that the colony owner, when present, defends. Example: side1
            /// = {A} owns the colony and side2 = {B}, so the sides swap and B becomes the attacker.
            /// With no colony, or a colony held by someone on neither side, side1 attacks.
            /// </summary>
            public PendingBattleDescription( int index, SPos pos, List<Player> side1, List<Player> side2 )
            {
                Index      = index                     ;
                Pos        = pos                       ;
                Valid      = true                      ;
                Actions[0] = BattleAction.Undecided    ;
                Actions[1] = BattleAction.Undecided    ;

                // figure out attacker and defender
                bool side1Attacker = false ;
                // A colony whose controller is on neither side takes no part in this battle, so it
                // is dropped and both ColonyBattle and the defender choice ignore it.
                Colony = Colony.GetColonyAt( pos ) ;
                if ( Colony != null && !side1.Contains( Colony.ControllingPlayer ) && !side2.Contains( Colony.ControllingPlayer ) )
                    Colony = null ;

                if ( Colony != null && side1.Contains( Colony.ControllingPlayer ) )
                    side1Attacker = true ;

                if ( side1Attacker )
                {
                    Sides[ 0 ] = side2 ;
                    Sides[ 1 ] = side1 ;
                }
                else
                {
                    Sides[ 0 ] = side1 ;
                    Sides[ 1 ] = side2 ;
                }

                Ships[ 0 ] = new List<Ship>( ) ;
                Ships[ 1 ] = new List<Ship>( ) ;

                // Fleets of players on neither side are skipped, as are retreating fleets; every
                // ship of an included fleet goes into its owner's side list.
                foreach ( Fleet f in Fleet.InSquare( Pos ) )
                {
                    if ( f.Retreating )
                        continue ;
                    if ( Sides[ 0 ].Contains( f.Player ) )
                    {
                        foreach ( Ship s in f )
                            Ships[ 0 ].Add( s ) ;
                    }
                    else if ( Sides[ 1 ].Contains( f.Player ) )
                    {
                        foreach ( Ship s in f )
                            Ships[ 1 ].Add( s ) ;
                    }
                }

                // The attacking primary is the player with the largest force. The defending
                // primary is the colony controller when that player defends, even with no ships
                // present.
                Primaries[ 0 ] = PlayerWithLargestForce( 0 ) ;
                if ( Colony != null && Sides[ 1 ].Contains( Colony.ControllingPlayer ) )
                    Primaries[ 1 ] = Colony.ControllingPlayer ;
                else
                    Primaries[ 1 ] = PlayerWithLargestForce( 1 ) ;
            }

            /// <summary>
            /// Lists the distinct production items p exposes in this square. Colony defences and
            /// ground units count only when p controls the colony. Ship types from p's fleets here
            /// always count, and carried ground units count only in a colony battle.
            /// </summary>
            public List<ProductionItem> GetTechRevealed( Player p )
            {
                List<ProductionItem> technology = new List<ProductionItem>( ) ;
                if ( Colony != null && Colony.ControllingPlayer == p ) 
                {
                    foreach ( DefenceType dt in Colony.Defences )
                    {
                        if ( !technology.Contains( dt ) )
                            technology.Add( dt ) ;
                    }
                    foreach ( GroundUnitType gt in Colony.GroundUnits )
                    {
                        if ( !technology.Contains( gt ) )
                            technology.Add( gt ) ;
                    }
                }
                
                foreach ( Fleet f in Fleet.InSquare( p, Pos ) )
                {
                    foreach ( Ship s in f )
                    {
                        ShipType st = s.Type ;
                        if ( !technology.Contains( st ) )
                            technology.Add( st ) ;
                        // Ground units carried as cargo are only exposed when the fight actually
                        // involves the colony, since otherwise there is nothing for them to land
                        // on.
                        if ( ColonyBattle && s.Cargo != null && s.Cargo.CargoType == CargoItem.ItemType.GroundUnit && !technology.Contains( s.Cargo.GroundUnit ) ) 
                            technology.Add( s.Cargo.GroundUnit ) ;
                    }
                }
                return technology ;
            }
            // find the player with the largest force on the given side
            Player PlayerWithLargestForce( int side )
            {
                List<Player> pList = Sides[ side ] ;
                if ( pList.Count == 1 )
                    return pList[ 0 ] ;
                // Sums construction cost per controlling player, adding the cost of any carried
                // ground unit. Example: A has a 100-cost ship carrying a 30-cost unit and B has
                // two 60-cost ships, giving A 130 and B 120.
                int[] forceValue = new int[ pList.Count ] ;

                foreach ( Ship s in Ships[ side ] )
                {
                    int i = pList.IndexOf( s.ControlPlayer ) ;
                    forceValue[ i ] += s.Type.ConstructionCost ;
                    if ( s.Cargo != null && s.Cargo.GroundUnit != null )
                        forceValue[ i ] += s.Cargo.GroundUnit.ConstructionCost ;
                }
                // The highest total is chosen; if FindBestMax returns nothing, the first listed
                // player becomes primary.
                Player choice = AIUtils.FindBestMax<Player>( pList, x => forceValue[ pList.IndexOf( x ) ] ) ;
                if ( choice == null )
                    choice = pList[ 0 ] ;
                return choice ;
            }
            /// <summary>
            /// With no colony involved this is false. It is also false when the defender attacks
            /// while the attacker does not, so the fight takes place without the colony;
            /// SetupBattle then leaves the colony out.
            /// </summary>
            public bool ColonyBattle
            {
                get
                {
                    if ( Colony == null )
                        return false ;
                    if ( Actions[ 1 ] == BattleAction.Attack && Actions[ 0 ] != BattleAction.Attack )
                        return false ;
                    return true ;
                }
            }
            /// <summary>
            /// War status is judged only between the two primaries, not between every pair of
            /// players on the sides.
            /// </summary>
            public bool AtWar
            {
                get
                {
                    return Game.Diplomacy.AtWar( Primaries[ 0 ], Primaries[ 1 ] ) ;
                }
            }
            /// <summary>
            /// Groups the ships owned by p on p's side by type and owner, and also by cargo when
            /// the viewer may see cargo. Example: three empty scouts and one scout carrying a unit
            /// give two entries (3 and 1) for an allowed viewer, but one entry of 4 for an enemy
            /// viewer.
            /// </summary>
            public List<ShipSummaryByType> SummaryOfShipsForPlayer( Player p, Player viewer ) 
            {
                bool onSide = false ;
                int side = 0 ;
                for ( int i = 0 ; i < Sides.Length ; i++ )
                {
                    if ( Sides[ i ].Contains( p ) )
                    {
                        side = i ;
                        onSide = Sides[ i ].Contains( viewer ) ;
                        break ;
                    }
                }
                bool matchCargo = false ;
                // Cargo is distinguished only for p, for a null viewer, or for a viewer on p's own
                // side; enemy viewers see types only.
                if ( p == viewer || viewer == null || onSide ) 
                    matchCargo = true ;

                List<ShipSummaryByType> summary = new List<ShipSummaryByType>( ) ;
                // If p is on neither side, side stays 0 and the loop reads the attacker list,
                // where the owner test then filters out every ship.
                foreach ( Ship s in Ships[ side ] )
                {
                    if ( s.OwningPlayer != p )
                        continue ;

                    bool newType = true ;
                    foreach ( ShipSummaryByType sst in summary )
                    {
                        if ( sst.Matches( s, matchCargo ) )
                        {
                            sst.Number++ ;
                            newType = false ;
                            break ;
                        }
                    }
                    if ( newType )
                    {
                        ShipSummaryByType sst = new ShipSummaryByType( s, true, matchCargo ) ;
                        summary.Add( sst ) ;
                    }
                }
                return summary ;
            }
            // call after every battle to update to remove ships that have been destroyed
            public void Update( )
            {
                // A player now at war with its own side's primary, for example after a war
                // declaration made during resolution, is removed from that side.
                for ( int side = 0 ; side < 2 ; side++ )
                {
                    Sides[ side ].RemoveAll( x => Game.Diplomacy.AtWar( x, Primaries[ side ] ) ) ;
                }
                for ( int i = 0 ; i < 2 ; i++ )
                {
                    // number[j] counts the ships Sides[i][j] still has here in non-retreating
                    // fleets, aligned by index with the side list.
                    int[] number = new int[ Sides[ i ].Count ] ;

                    Ships[ i ].Clear( ) ;
                    for ( int j = 0 ; j < Sides[ i ].Count ; j++ )
                    {
                        Player p = Sides[ i ][ j ] ;
                        foreach ( Fleet f in Fleet.InSquare( p, Pos ) )
                        {
                            if ( f.Retreating )
                                continue ;

                            Ships[ i ].AddRange( f.GetShips( ) ) ;
                            number[ j ] += f.NumShips ;
                        }
                    }
                    // Walks backwards so that removing a player does not shift the unvisited
                    // entries out of line with number[]. A colony controller stays even with zero
                    // ships.
                    for ( int j = Sides[ i ].Count - 1 ; j >= 0 ; j-- )
                    {
                        if ( number[ j ] == 0 )
                        {
                            if ( Colony == null || Sides[ i ][ j ] != Colony.ControllingPlayer )
                                Sides[ i ].Remove( Sides[ i ][ j ] ) ;
                        }
                    }
                }
                // A side with nobody left means there is no battle; the flag removes it from all
                // later listing and resolution.
                if ( Sides[ 0 ].Count == 0 || Sides[ 1 ].Count == 0 )
                {
                    Valid = false ;
                    return ;
                }
                // If a primary has gone, the first remaining player on that side takes over, so
                // Primaries always names a current member of a valid battle.
                if ( !Sides[ 0 ].Contains( Primaries[ 0 ] ) )
                    Primaries[ 0 ] = Sides[ 0 ][ 0 ] ;
                if ( !Sides[ 1 ].Contains( Primaries[ 1 ] ) )
                    Primaries[ 1 ] = Sides[ 1 ][ 0 ] ;
            }
            /// <summary>
            /// Scores a candidate battle so GetBattlesInSquare keeps one per square. A war adds
            /// 1&lt;&lt;30 and a fight away from the colony adds 1&lt;&lt;29, which outweigh the
            /// attacker's ship cost sum as long as that sum stays below 1&lt;&lt;29.
            /// </summary>
            internal int ThreeWayRank()
            {
                int rank = 0 ;
                // Example: a war battle at a colony with attacker ships costing 500 scores
                // 1073742324, while a non-war battle away from the colony with the same ships
                // scores 536871412.
                if ( AtWar ) 
                    rank += ( 1 << 30 ) ;
                if ( !ColonyBattle ) 
                    rank += ( 1 << 29 ) ;
                foreach ( Ship s in Ships[ 0 ] ) 
                    rank += s.Type.ConstructionCost ;
                return rank ;
            }
            /// <summary>
            /// Requires a valid battle, war between the primaries, and at least one side choosing
            /// Attack; Wait or Blockade on both sides means no fight.
            /// </summary>
            public bool RequiresBattle( )
            {
                if ( !Valid )
                    return false ;
                if ( !AtWar )
                    return false ;
                if ( Actions[ 0 ] == BattleAction.Attack || Actions[ 1 ] == BattleAction.Attack )
                    return true ;
                return false ;
            }
            /// <summary>
            /// The side with fewer ships chooses second, and ties go to the attacker. Example: 3
            /// attacking ships against 3 defenders means the attacker chooses first; 2 against 5
            /// means the defender does.
            /// </summary>
            public bool AttackerChoosesFirst( )
            {
                if (Ships[0].Count >= Ships[1].Count)
                    return true;
                else
                    return false;
            }
            /// <summary>
            /// Only in PBEM games between two human primaries does a side defer: the side that does
            /// not choose first defers, and the side that does choose first does not. Example: 2
            /// attackers against 5 defenders means side 0 defers and side 1 does not.
            /// </summary>
            public bool DeferResolution( int side )
            {
                if ( Game.MultiplayerType == Game.GameType.PBEM )
                {
                    if ( Primaries[ 0 ].AI || Primaries[ 1 ].AI )
                        return false ;
                    if ( side == 0 )
                    {
                        if ( AttackerChoosesFirst( ) )
                            return false ;
                    }
                    else if ( side == 1 )
                    {
                        if ( !AttackerChoosesFirst( ) )
                            return false ;
                    }
                    return true ;
                }
                return false ;
            }

            // used to summarise a battle for the purpose of work out whether a player needs to take an action
            // during one time, because they need to wait for the other player to decide something
            // InterceptionBattle will be true when the attackers have chosen to attack, and the defenders are either retreating
            // or waiting.  It therefore is not clear whether the defender wants to resolve the battle now, or wait for one of their
            // other battles to be resolved first
            public bool InterceptionBattle( )
            {
                if ( Actions[ 1 ] != BattleAction.Attack )
                    return false ;
                if ( Actions[ 0 ] == BattleAction.Attack )
                    return false ;
                // When a human defender faces an attacker who chooses first but has not decided
                // yet, the defender's attack is not yet an interception.
                if ( Actions[ 0 ] == BattleAction.Undecided && !Primaries[ 1 ].AI && AttackerChoosesFirst( ) )
                    return false ;
                return true ;
            }
        }

        public void Dispose( )
        {
        }
        /// <summary>
        /// The constructor does not run when a serialized resolver is restored, so the results
        /// panel subscription it makes has to be added again here.
        /// </summary>
        public void OnGameLoad()
        {
            Game.BattleResultsPanel.VisibleChanged += new EventHandler(BattleResolver_VisibleChanged);
        }
        /// <summary>
        /// At most one entry per square, filled by SetupBattles. List positions are the indices
        /// used by SetBattleAction, ImplementBattleResult and LANBattleActionReceived, so the list
        /// is only cleared, never reordered.
        /// </summary>
        readonly List<PendingBattleDescription> battles;
        /// <summary>
        /// Index into Game.players of the human currently resolving; InitializeBattles sets it to
        /// -1 so the first advance lands on player 0.
        /// </summary>
        int currentPlayer;

        public BattleResolver(int numPlayers)
        {
            battles = new List<PendingBattleDescription>();
            Game.BattleResultsPanel.VisibleChanged += new EventHandler(BattleResolver_VisibleChanged);
        }                                                 
        
        /// <summary>
        /// Set by Fight, AutoResolve and ResolveNoDefender, read by LoadBattle and BattleOver, and
        /// cleared at the end of BattleOver. A non-null value tells the panel visibility handler
        /// that a result still needs to be applied.
        /// </summary>
        PendingBattleDescription currentBattle = null ;

        /// <summary>
        /// The order matters. War declarations call Update, which can move players between states
        /// and invalidate battles, and the AI action choice that follows skips battles that are not
        /// at war.
        /// </summary>
        public void InitializeBattles()
        {
            SetupBattles( );
            DoAIDeclarationsOfWar( );
            DoAIActionChoices( );
            currentPlayer = -1;
        }
        // show a battle resolution panel for each player for all the battles they need to resolve
        public void DealWithHumanBattles()
        {
            ResolveNextHumanPlayerBattles( );
        }
        public void CompleteBattles( )
        {
            Game.MainGamePanel.aiTurnIndicator.TurnTime = 1;

            foreach ( PendingBattleDescription pb in battles )
            {
                // we may have void this one by fighting another and doing a bombardment
                if ( pb.Resolved || !pb.Valid || !pb.RequiresBattle() )
                    continue ;
                Game.MainGamePanel.aiTurnIndicator.Player = pb.Primaries[ 0 ] ;
                Game.MainGamePanel.aiTurnIndicator.ProgressMessage = StringDB.LOC[ 819 ] ;
                Game.MainGamePanel.aiTurnIndicator.Show( ) ;
                // AutoResolve goes straight to BattleOver unless a local human turn player is set,
                // in which case the results screen is shown first.
                AutoResolve( pb ) ;
                Game.MainGamePanel.aiTurnIndicator.TurnTime++ ;
            }
            // Clearing invalidates every battle index held elsewhere, so this must run only after
            // all per-battle orders have been applied.
            battles.Clear();
        }
        /// <summary>
        /// Advances to the next player, skipping anyone who is not a local human or has no battles.
        /// Example: from -1 with [AI, human with none, human with two], it opens the panel for
        /// player 2. Running past the last player hides the indicator and reports completion.
        /// </summary>
        public void ResolveNextHumanPlayerBattles( )
        {
            Player p ;
            List<PendingBattleDescription> playerBattles ;
            while ( true )
            {
                currentPlayer++ ;
                if ( currentPlayer >= Game.players.Count)
                {
                    Game.MainGamePanel.aiTurnIndicator.Hide( ) ;
                    Game.TurnPlayer = null ;
                    Game.PlayerBattleResolutuionCompleted( ) ;
                    return ;
                }
                p = Game.players[ currentPlayer ] ;
                
                if ( !p.LocalHuman )
                    continue ;

                playerBattles = GetPlayerBattles( p ) ;
                if ( playerBattles.Count != 0 )
                    break ;
            }
            // The chosen player becomes both the turn player and the UI player, which AutoResolve
            // and BattleOver later check to decide what to show and what to record.
            Game.TurnPlayer = p ;
            Game.UIPlayer = p ;
            Game.MainGamePanel.battleResolutuionPanel.Open( playerBattles ) ;
            Advisor.BattleResolutionOpenPanelOpen( playerBattles, false ) ;
        }
        /// <summary>
        /// Decides which unresolved, valid battles p must act on now, depending on whether p is the
        /// attacking or defending primary, on the opponent being AI or human, on war status, and on
        /// the game type.
        /// </summary>
        public List<PendingBattleDescription> GetPlayerBattles( Player p )
        {
            List<PendingBattleDescription> list = new List<PendingBattleDescription>();

            foreach (PendingBattleDescription pb in battles)
            {
                if (pb.Resolved || !pb.Valid)
                    continue;

                // In PBEM, a human is never offered a battle between sides that are not at war.
                if ( !pb.AtWar && p.Human && Game.MultiplayerType == Game.GameType.PBEM )
                    continue ;

                // As undecided attacker, p gets the battle unless a human defender has already
                // chosen Attack, in which case the defender resolves it.
                if (pb.Primaries[0] == p && pb.Actions[0] == BattleAction.Undecided)
                {
                    if ( pb.Actions[ 1 ] == BattleAction.Attack && !pb.Primaries[ 1 ].AI )
                        continue ;
                    list.Add( pb ) ;
                    continue;
                }
                if ( pb.Primaries[1] != p )
                    continue;

                // From here p is the defending primary. Without a war, the defender is always
                // offered the battle, since the attacker's primary side has nothing to choose yet.
                if ( !pb.AtWar )
                {
                    list.Add(pb);
                    continue;
                }

                // Against an AI attacker, the defender sees the battle while still undecided or
                // after choosing Attack, but not after choosing Wait or Blockade.
                if ( pb.Primaries[ 0 ].AI )
                {
                    if ( pb.Actions[ 1 ] != BattleAction.Undecided && pb.Actions[ 1 ] != BattleAction.Attack )
                        continue ;
                    list.Add( pb ) ;
                    continue ;
                }
                // The remaining cases are between two human primaries; anything else is not listed
                // for the defender.
                if ( !pb.Primaries[1].Human || !pb.Primaries[0].Human )
                    continue;

                // A defender who has chosen, and who in PBEM chooses second, waits for the
                // attacker instead of resolving.
                if ( pb.Actions[ 1 ] != BattleAction.Undecided && pb.DeferResolution( 1 ) )
                    continue;

                if ( pb.Actions[ 1 ] == BattleAction.Undecided )
                {
                    switch (Game.MultiplayerType)
                    {
                        // Hot seat: the undecided defender is offered the battle only when the
                        // attacker comes earlier in player order. Example: attacker index 1 and
                        // defender 3 is listed; attacker 3 and defender 1 is not.
                        case Game.GameType.HotSeat:
                            if ( pb.Primaries[ 0 ].Index >= pb.Primaries[ 1 ].Index )
                                continue;
                            list.Add( pb ) ;
                            continue ;
                        // LAN: the defender waits while the attacker has decided but not yet sent
                        // orders. A defender with no ships present is also skipped.
                        case Game.GameType.LAN:
                            if ( !CampaignNetworkHandler.HasSendOrders( pb.Primaries[ 0 ] ) && pb.Actions[ 0 ] != BattleAction.Undecided )
                                continue ;
                            if ( pb.Ships[ 1 ].Count <= 0 )
                                continue ;
                            list.Add( pb ) ;
                            continue ;
                        // PBEM: an undecided defender is offered the battle only if it has ships
                        // in the square.
                        case Game.GameType.PBEM:
                            if ( pb.Ships[ 1 ].Count <= 0 )
                                continue ;
                            list.Add( pb ) ;
                            continue ;
                    }
                    continue;
                }
                // A human defender who has decided is offered the battle again only to carry out
                // its own attack.
                if ( pb.Actions[ 1 ] != BattleAction.Attack )
                    continue ;
                list.Add( pb ) ;
            }
            return list; ;
        }

        /// <summary>
        /// Rebuilds every open battle in which p is a primary, used after p's war status has
        /// changed.
        /// </summary>
        void UpdateBattles( Player p )
        {
            foreach ( PendingBattleDescription pb in battles )
            {
                if ( pb.Resolved || !pb.Valid )
                    continue ;
                if ( pb.Primaries[ 0 ] == p || pb.Primaries[ 1 ] == p )
                    pb.Update( ) ;
            }
        }
        /// <summary>
        /// Rebuilds every open battle in the square, used after a fight there has changed the ships
        /// present.
        /// </summary>
        void UpdateBattles( SPos pos )
        {
            foreach ( PendingBattleDescription pb in battles )
            {
                if ( pb.Resolved || !pb.Valid )
                    continue ;
                if ( pb.Pos == pos )
                    pb.Update( ) ;
            }
        }

        /// <summary>
        /// Collects each distinct square holding a non-retreating fleet, then builds at most one
        /// battle per square; the result is true when any battle was created.
        /// </summary>
        bool SetupBattles()
        {
            battles.Clear();

            List<SPos> usedPos = new List<SPos>( ) ;
            foreach ( Fleet f in Fleet.FleetList )
            {
                if ( f.Retreating || usedPos.Contains(f.Pos))
                    continue ;
                usedPos.Add( f.Pos ) ;
            }

            foreach ( SPos pos in usedPos )
            {
                GetBattlesInSquare( pos ) ;
            }

            return ( battles.Count != 0 ) ;
        }

        /// <summary>
        /// Builds one battle for the square from the players present. It reads fleets from the
        /// first non-retreating fleet onward along the NextFleet chain, then adds the colony
        /// controller.
        /// </summary>
        private void GetBattlesInSquare( SPos pos )
        {
            PendingBattleDescription pFirst = null;
            Fleet firstFleet = null;
            foreach ( Fleet f in Fleet.InSquare( pos ) )
            {
                if ( f.Retreating )
                    continue;

                firstFleet = f;
                break;
            }
            if ( firstFleet == null )
                return;

            List<Player> players = new List<Player>();
            players.Add(firstFleet.Player);
            // Players are collected once each, in chain order. The first fleet's player is always
            // first, so pair order and tie-breaking depend on fleet order.
            for ( Fleet nextFleet = firstFleet.NextFleet ; nextFleet != null ; nextFleet = nextFleet.NextFleet )
            {
                if ( nextFleet.Player != firstFleet.Player 
                     && !nextFleet.Retreating 
                     && !players.Contains( nextFleet.Player ) )
                {
                    players.Add( nextFleet.Player ) ;
                }
            }
            
            // A colony controller without ships still counts as a participant, so a lone fleet at
            // a foreign colony produces a pair.
            Colony colony = Colony.GetColonyAt( pos );
            if ( colony != null && !players.Contains( colony.ControllingPlayer ) )
                players.Add( colony.ControllingPlayer ) ;

            // A single player in the square has nobody to fight.
            if ( players.Count == 1 )
                return;

            // Every player present learns who controls the star, recorded for the current turn,
            // whether or not a battle is chosen.
            if ( colony != null ) 
            {
                Player cp = colony.ControllingPlayer ;
                int starIndex = Game.sMap.GetStarIndexAt( pos ) ;
                foreach ( Player p in players )
                {
                    p.SetStarKnowledge( starIndex, cp, Game.CurrentTurn, true ) ;
                }
            }

            // Tries every unordered pair. Example with A, B and C: the pairs are (A,B), (A,C) and
            // (B,C).
            for ( int i = 0 ; i < players.Count - 1 ; i++ )
            {
                for ( int l = i + 1 ; l < players.Count ; l++ )
                {
                    List<Player> side1 = new List<Player>( ) ;
                    List<Player> side2 = new List<Player>( ) ;

                    side1.Add( players[ i ] ) ;
                    side2.Add( players[ l ] ) ;
                    // Allies join only when the pair is at war. Without a war, the candidate keeps
                    // one player per side.
                    if ( Game.Diplomacy.AtWar( players[ i ], players[ l ] ) )
                    {
                        for ( int j = 0 ; j < players.Count ; j++ )
                        {
                            if ( j == i || j == l )
                                continue ;

                            // A third player joins a side when it fights together with that side's
                            // founder and is at war with the other founder. Example: A and B at
                            // war, with C allied to A and at war with B, gives {A, C} against {B}.
                            if ( Game.Diplomacy.FightTogether( players[ i ], players[ j ] ) &&
                                 Game.Diplomacy.AtWar( players[ l ], players[ j ] ) )
                            {
                                side1.Add( players[ j ] ) ;
                            }
                            if ( Game.Diplomacy.FightTogether( players[ l ], players[ j ] ) &&
                                 Game.Diplomacy.AtWar( players[ i ], players[ j ] ) )
                            {
                                side2.Add( players[ j ] ) ;
                            }
                        }
                    }

                    // Every candidate is built, which gathers ships and picks primaries, but only
                    // one is kept per square.
                    PendingBattleDescription pb = new PendingBattleDescription( battles.Count, pos, side1, side2 ) ;


                    if ( pFirst != null )
                    {
                        int priority1 = pFirst.ThreeWayRank() ;
                        int priority2 = pb.ThreeWayRank() ;

                        // The higher ThreeWayRank wins and a tie keeps the earlier pair, so later
                        // equal candidates never displace the first.
                        if ( priority1 >= priority2 )
                            continue ;
                    }
                    pFirst = pb ;
                }
            }

            if ( pFirst != null )
                battles.Add( pFirst );
        }

        /// <summary>
        /// Starts an interactive battle. It marks the battle resolved right away and switches to a
        /// loading screen whose loader, LoadBattle, builds the battle from currentBattle.
        /// </summary>
        public void Fight( PendingBattleDescription pb )
        {
            currentBattle = pb ;

            RevealTechInBattle( pb );

            // Marking it resolved before the battle loads keeps it out of every list while it is
            // being fought.
            pb.Resolved = true;

            FrontEndBackground fsb = new FrontEndBackground( );
            BattleLoadingScreen bls = new BattleLoadingScreen( "BattleLoadingScreen", fsb, new LoadingScreenLoader( LoadBattle ));
            fsb.AddCenteredControl( bls ) ;
            Game.MainGamePanel.GotoScreen( fsb, false ) ;
        }
        /// <summary>
        /// Runs the battle without display through AutoResolver and then either shows results or
        /// finishes directly.
        /// </summary>
        public void AutoResolve( PendingBattleDescription pb )
        {
            currentBattle = pb ;

            RevealTechInBattle( pb ) ;

            pb.Resolved = true ;

            NewBattle nb = SetupBattle( pb ) ;
            AutoResolver resolver = new AutoResolver( ) ;
            Battle.Battle B = new Battle.Battle( nb, resolver ) ;
            resolver.Resolve( B ) ;

            // For a local human turn player the results screen is shown. Hiding it fires the
            // visibility handler, which calls BattleOver, so BattleOver must not also be called
            // here.
            if ( Game.TurnPlayer != null && Game.TurnPlayer.LocalHuman )
            {
                BattleResultsScreen brs = Game.BattleResultsPanel ;
                brs.ResultsPanel.Results = B.Results ;
                brs.NextScreen = Game.MainGamePanel ;
                Game.MainGamePanel.GotoScreen( brs, false ) ;
                return ;
            }
            BattleOver( false ) ;
        }
        /// <summary>
        /// Finishes a battle without fighting by setting result 0 directly on a constructed battle,
        /// then forces the colony result step in BattleOver.
        /// </summary>
        public void ResolveNoDefender( PendingBattleDescription pb )
        {
            currentBattle = pb ;

            RevealTechInBattle( pb ) ;

            pb.Resolved = true ;

            NewBattle nb = SetupBattle( pb ) ;
            AutoResolver resolver = new AutoResolver( ) ;
            Battle.Battle B = new Battle.Battle( nb, resolver ) ;
            B.Results.SetResult( 0 ) ;
            BattleOver( true ) ;
        }
        /// <summary>
        /// Translates a pending battle into the battle creation parameters: location, star and
        /// planet, colony, players with the attackers marked, primaries, and all ships.
        /// </summary>
        NewBattle SetupBattle( PendingBattleDescription pb )
        {
            NewBattle nb              = new NewBattle( );
            nb.campaignBattle         = true;
            nb.pos                    = pb.Pos;
            Star s                    = Game.sMap.GetStarAt(nb.pos);
            if (s != null)
            {
                if (s.planetType.isValid)
                    nb.planetType = s.planetType;
                else
                    nb.planetType = null;
                nb.starType = s.starType;
            }
            else
            {
                nb.planetType = null;
                nb.starType = null;
            }

            // When the fight happens without the colony at a colony square, the planet type is
            // also cleared, so the planet does not appear in that fight.
            if ( pb.ColonyBattle )
                nb.colony = Colony.GetColonyAt( nb.pos ) ;
            else
            {
                nb.colony = null; 
                if ( Colony.GetColonyAt( nb.pos ) != null )
                    nb.planetType = null;
            }

            // Side 0 players are listed as both players and attackers; side 1 players only as
            // players.
            foreach ( Player p in pb.Sides[ 0 ] )
            {
                nb.players.Add( p );
                nb.attackers.Add( p ) ;
            }
            foreach ( Player p in pb.Sides[ 1 ] )
                nb.players.Add( p );

            nb.primaryAttacker = pb.Primaries[ 0 ] ;
            nb.primaryDefender = pb.Primaries[ 1 ] ;

            nb.ships.AddRange( pb.Ships[ 0 ] );
            nb.ships.AddRange( pb.Ships[ 1 ] );
            return nb ;
        }
        
        /// <summary>
        /// Loader callback for Fight. It rebuilds the parameters from currentBattle, because the
        /// loader receives only the loading screen.
        /// </summary>
        void LoadBattle( LoadingScreen ls )
        {
            NewBattle nb = SetupBattle( currentBattle ) ;

            // A null resolver gives the interactive battle driven by MainBattlePanel, instead of
            // AutoResolver.
            Battle.Battle B     = new Battle.Battle( nb, null ) ;
            MainBattlePanel mbp = new MainBattlePanel( B ) ;

            B.MainBattlePanel       = mbp ;
            mbp.NextScreen          = Game.MainGamePanel ;

            Armada.Form.TickProgress( 10.0f ) ;
            ls.FSControl.GotoScreen( mbp, true ) ;
            B.BeginBattle( ) ;
        }
        /// <summary>
        /// Applies the finished battle, which it reads through Battle.Battle.Current. It picks any
        /// colony action, records the result as an order where required, applies it, tidies up and
        /// then advances the human resolution flow.
        /// </summary>
        void BattleOver( bool forceShowResult )
        {
            // do post battle actions
            // the host and the local player in PBEM should never have their user input mixed
            // and the AI should also never be running now.
            Battle.Battle B = Battle.Battle.Current ;
            BattleAftermath ba = new BattleAftermath( B ) ;
            ba.ImplementPreChoice( );

            // Captured before any dialog is shown, to record whether this battle was started from
            // the resolution panel.
            bool cameFromResolvePanel = Game.MainGamePanel.battleResolutuionPanel.Visible ;

            // Colony options are considered only when the colony still has population, and only
            // when there are options or the caller forces the result. With no options the action
            // stays None.
            if ( B.Colony != null )
            {
                AttackerColonyOptions ato = new AttackerColonyOptions( B ) ;
                if ( ato.HasOptions || forceShowResult )
                {
                    if ( B.Colony.TotalPopulation > 0 )
                    {
                        AttackerColonyOptions.Action ca = AttackerColonyOptions.Action.None ;
                        if ( ato.HasOptions )
                            ca = ChooseColonyOptions( B, ato ) ;
                        ba.SetColonyActionChoice( ato, ca ) ;
                    }
                }
            }
            // The local human turn player records results in PBEM and LAN. Otherwise only the LAN
            // host records them, so each result is written by one machine.
            if ( Game.TurnPlayer != null && Game.TurnPlayer.LocalHuman )
            {
                if ( Game.MultiplayerType == Game.GameType.PBEM || Game.MultiplayerType == Game.GameType.LAN )
                    Order.AddBattleResult( currentBattle.Index, ba ) ;
            }
            else
            {
                if ( Game.MultiplayerType == Game.GameType.LAN && CampaignNetworkHandler.IsHost )
                    Order.AddBattleResult( currentBattle.Index, ba ) ;
            }
            // enacts the results required for the player to continue, i.e. remove defeated ship, resolve retreat
            // resolve battle
            ColonyAttackResults car = ba.ImplementChoiceAndPostChoice() ;

            // A null ColonyAttackResults means nothing happened to the colony, and no dialog is
            // shown.
            if ( car != null )
                ShowColonyAttackResults( ba.Attacker, ba.Defender, car ) ;

            
            // The battle is disposed and Current cleared before other battles in the square are
            // rebuilt from the post-battle ship state.
            B.Dispose();
            Battle.Battle.Current = null;

            UpdateBattles( currentBattle.Pos );

            // Clearing currentBattle stops a later visibility change from applying the same result
            // twice.
            currentBattle = null ;  

            // return to the main panel, and if there are no more human battles, reset to the panel first displayed
            // at the beginning of the battle resolution process and call ProcessnextPlayerBattles
            if ( cameFromResolvePanel )
            {
                // When the current human still has battles the panel list is refreshed. Otherwise
                // battle orders are saved and the flow moves on to the next human.
                List<PendingBattleDescription> playerBattles = GetPlayerBattles( Game.players[ currentPlayer ] );
                if ( playerBattles.Count == 0 )
                {
                    Game.MainGamePanel.battleResolutuionPanel.Hide();
                    Game.SaveBattleOrders();
                    ResolveNextHumanPlayerBattles();
                }
                else
                {
                    Game.MainGamePanel.battleResolutuionPanel.RefreshBattleList(playerBattles);
                }
            }

        }
        /// <summary>
        /// Returns the attacker's colony action. A local human picks it in a dialog, a remote LAN
        /// human gets None, and an AI decides through its military manager.
        /// </summary>
        AttackerColonyOptions.Action ChooseColonyOptions( Battle.Battle b, AttackerColonyOptions ato )
        {
            if ( b.CreationParams.primaryAttacker.Human )
            {
                // if LAN and human but not the local user, do something automatic
                if ( b.CreationParams.primaryAttacker != Game.UIPlayer && Game.MultiplayerType == Game.GameType.LAN )
                    return AttackerColonyOptions.Action.None ;

                Advisor.ColonyAttack( b.CreationParams.primaryAttacker, b, ato );
                AttackerColonyActionPanel acap = new AttackerColonyActionPanel( ato, b.Colony ) ;
                acap.CenterOnScreen( );
                acap.ShowDialog( ) ;
                AttackerColonyOptions.Action result = acap.Choice ;
                acap.Close( ) ;
                if ( result == AttackerColonyOptions.Action.Contaminate ) 
                {
                    // ask whether bio or nano
                    if ( ato.Infections.Count > 1 )
                    {
                        ChooseInfectionType cit = new ChooseInfectionType( ato.Infections ) ;
                        cit.ShowDialog( ) ;
                        ato.Infections = cit.GetInfectionTypes( ) ;
                        cit.Close( ) ;
                    }
                }
                return result ;
            }
            else
            {
                Player p = b.CreationParams.primaryAttacker;
                return p.AIPlayer.MilitaryManager.DecideColonyAction(b, ato);
            }
        }
        /// <summary>
        /// Sets actions for AI primaries in war battles. Attack potential sums Attack+Defence and
        /// bombardment potential sums GroundAttack+Defence over ships, assault cargo and carried
        /// craft, plus bonuses and colony defences.
        /// </summary>
        void DoAIActionChoices( )
        {
            foreach ( PendingBattleDescription pb in battles )
            {
                if ( pb.Resolved || !pb.Valid )
                    continue ;
                if ( !pb.AtWar )
                    continue ;

                int[] ap = new int[ 2 ] ;  // attack potential
                int[] bp = new int[ 2 ] ;  // bombardment potential
                for ( int i = 0 ; i < 2 ; i++ )
                {
                    foreach ( Ship s in pb.Ships[ i ] )
                    {
                        // Example: a ship with Attack 10, Defence 5 and GroundAttack 3 adds 15 to
                        // ap and 8 to bp.
                        ap[ i ] += s.Type.Attack + s.Type.Defence ;
                        bp[ i ] += s.Type.GroundAttack + s.Type.Defence ;
                        if ( s.Cargo != null && s.Cargo.CargoType == CargoItem.ItemType.GroundUnit && s.Type.Has( CapabilityType.AssaultShip ) )
                        {
                            GroundUnitType gut = s.Cargo.GroundUnit ;
                            bp[ i ] += gut.GroundAttack + gut.Defence ;
                        }

                        // These two bonuses apply only to attacking ships in a colony battle, and
                        // the infection bonus only when a usable infection exists for that colony.
                        if (i == 0 && pb.ColonyBattle)
                        {
                            if (s.Type.Has(CapabilityType.RoidRoller))
                                bp[i] += 400;
                            if (s.Type.Has(CapabilityType.ContaminationAttack) || s.Type.Has(CapabilityType.SporeAttack))
                            {
                                if (InfectionType.GetUsableInfections(s.ControlPlayer, pb.Colony, false).Count > 0)
                                   bp[i] += 200;
                            }
                        }

                        // Each carried craft type counts once per carried unit. Example: 4
                        // fighters with Attack 3 and Defence 2 add 20 to ap.
                        if ( s.CarriedShips.NumTypes > 0 )
                        {
                            foreach (ShipType st in s.CarriedShips)
                            {
                                int number = s.CarriedShips.GetCount(st);
                                ap[i] += ((st.Attack + st.Defence) * number);
                                bp[i] += ((st.GroundAttack + st.Defence) * number);
                            }
                        }
                    }
                }
                if ( pb.Colony != null )
                {
                    int fighterRack = 0 ;
                    foreach ( DefenceType dt in pb.Colony.Defences )
                    {
                        if ( dt.Has( CapabilityType.FighterCarrier ) )
                            fighterRack += ( dt.Level( CapabilityType.FighterCarrier ) + 1 ) * pb.Colony.Defences.GetCount( dt ) ;
                    }
                    if ( fighterRack > 0 )
                    {
                        ShipType defenderFighter = Ship.FindBestFighterType( pb.Primaries[ 1 ] ) ;
                        ap[ 1 ] += defenderFighter.Attack * fighterRack ;
                    }
                }     
                
                if ( pb.Primaries[ 0 ].AI )
                {
                    // add in defences
                    if ( pb.Colony != null )
                    {
                        foreach ( DefenceType dt in pb.Colony.Defences )
                        {
                            int number = pb.Colony.Defences.GetCount(dt);
                            // Colony defences are added to bp[1] only for this AI attacker's
                            // comparison; the defender's decision reads ap alone.
                            bp[ 1 ] += number * ( dt.Attack + dt.Defence ) ;
                        }
                    }
                    // Strictly greater total strength attacks, and equal or weaker blockades.
                    // Example: 40+20 against 30+30 is a Blockade.
                    if ( ap[ 0 ] + bp[ 0 ] > ap[ 1 ] + bp[ 1 ] )
                        pb.Actions[ 0 ] = BattleAction.Attack ;
                    else
                        pb.Actions[ 0 ] = BattleAction.Blockade ;
                }
                if ( pb.Primaries[ 1 ].AI )
                {
                    pb.Actions[ 1 ] = BattleAction.Wait ;
                    // An AI defender attacks only when it chooses first. It does so either with at
                    // least double the attack potential, or with more attack potential at a colony
                    // that has trade routes. Example: ap[0]=30 and ap[1]=45 attacks only in that
                    // colony case.
                    if ( !pb.AttackerChoosesFirst() )
                    {
                        if ( ap[ 1 ] >= ap[ 0 ] * 2 )
                            pb.Actions[ 1 ] = BattleAction.Attack ;
                        else if ( ap[ 1 ] > ap[ 0 ] )
                        {
                            if ( pb.ColonyBattle && ( pb.Colony.ImportTradeRoutes.Count > 0 || pb.Colony.ExportTradeRoutes.Count > 0 ) )
                                pb.Actions[ 1 ] = BattleAction.Attack ;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Lets each AI player consider war in every battle listed for it that is not yet at war.
        /// Any declaration is followed by an update of that player's battles, since the sides and
        /// validity can change.
        /// </summary>
        void DoAIDeclarationsOfWar()
        {
            foreach ( Player p in Armada2526.CoreGame.Game.players )
            {
                if ( !p.AI )
                    continue ;

                bool updateBattles = false ;

                List<PendingBattleDescription> playerBattles = GetPlayerBattles( p ) ;
                foreach ( PendingBattleDescription pb in playerBattles )
                {
                    Player defender = null ;
                    // The opponent is whichever primary is not p, so the check works whether p
                    // attacks or defends.
                    if ( pb.Primaries[ 0 ] == p )
                        defender = pb.Primaries[ 1 ] ;
                    else
                        defender = pb.Primaries[ 0 ] ;

                    if ( pb.AtWar )
                        continue ;
                    bool isWar = p.AIPlayer.Relations.ShouldAttackPlayerAt( defender, pb ) ;

                    if ( isWar )
                    {
                        WarRecord.Reason wr ;
                        Colony colony = Colony.GetColonyAt( pb.Pos ) ;
                        // The reason is AttackOnIntruder when p controls the colony in that
                        // square, and Attack otherwise.
                        if ( colony != null && colony.ControllingPlayer == p )
                            wr = WarRecord.Reason.AttackOnIntruder ;
                        else
                            wr = WarRecord.Reason.Attack ;

                        Game.Diplomacy.DeclareWar( p, defender, pb.Pos, wr ) ;
                        Game.Diplomacy.InformOtherParties( p, defender, null ) ;

                        updateBattles = true ;
                    }
                }
                // Updating once after the loop avoids rebuilding battles while playerBattles is
                // still being walked.
                if ( updateBattles )
                    UpdateBattles( p ) ;
            }
        }
        
        /// <summary>
        /// Declares war for a human or a result being applied, using the same reason rule as the AI
        /// path, then rebuilds the attacker's battles and refreshes the open panel.
        /// </summary>
        public void DeclareWar( Player attacker, Player target, SPos pos )
        {
            WarRecord.Reason wr ;
            Colony colony = Colony.GetColonyAt( pos ) ;
            if ( colony != null && colony.ControllingPlayer == attacker )
                wr = WarRecord.Reason.AttackOnIntruder ;
            else
                wr = WarRecord.Reason.Attack ;
            Game.Diplomacy.DeclareWar(attacker, target, pos, wr);

            UpdateBattles(attacker);
            if (Game.MainGamePanel.battleResolutuionPanel.Visible)
            {
                List<PendingBattleDescription> playerBattles = GetPlayerBattles(attacker);
                if (Game.UIPlayer != null)
                    Game.MainGamePanel.battleResolutuionPanel.RefreshBattleList(playerBattles);
            }
        }
        // used when calling AI to take its turn, to work out which Human players need to resolve battles afterwards
        public List<Player> GetHumanPlayersWithBattles( )
        {
            List<Player> players = new List<Player>( ) ;
            foreach ( Player p in Game.players )
            {
                if ( !p.Human )
                    continue ;
                List <PendingBattleDescription> list = GetPlayerBattles( p ) ;
                if ( list.Count > 0 )
                    players.Add( p ) ;
            }
            return players ;
        }
        /// <summary>
        /// True when a human other than the host, matched by the contact email address, still has
        /// battles to resolve.
        /// </summary>
        public bool HaveRemoteHumanBattles( )
        {
            List<Player> players = GetHumanPlayersWithBattles( ) ;
            string host = Game.HostEmail ;
            players.RemoveAll( x => x.ContactInfo.EmailAddress == host ) ;
            return ( players.Count > 0 ) ;
        }

        // called from resolve panel when the player chooses to wait
        public void SetBattleAction(int index, BattleAction ba, Player p )
        {
            // The index is a position in battles. A player who is neither primary leaves the
            // actions unchanged.
            PendingBattleDescription pb = battles[ index ] ;
            if ( p == pb.Primaries[ 0 ] )
                pb.Actions[ 0 ] = ba ;
            else if ( p == pb.Primaries[ 1 ] )
                pb.Actions[ 1 ] = ba ;
        }
        /// <summary>
        /// Applies a BattleAftermath to the battle at index without fighting it here, in the same
        /// pre-choice then choice order as BattleOver, and skips battles already invalidated.
        /// </summary>
        public void ImplementBattleResult( int index, BattleAftermath ba )
        {
            PendingBattleDescription pb = battles[ index ];
            if ( !pb.Valid )
                return ;

            bool declareWar = false ;
            // War status is read before the aftermath is applied, so a battle fought without a war
            // is followed by a declaration.
            if ( !Game.Diplomacy.AtWar( ba.Attacker, ba.Defender ) )
                declareWar = true ;

            RevealTechInBattle( pb ) ;

            ba.ImplementPreChoice( ) ;

            ba.ImplementChoiceAndPostChoice( ) ;

            pb.Resolved = true ;
            UpdateBattles( ba.Pos ) ;

            if ( declareWar )
                DeclareWar( ba.Attacker, ba.Defender, pb.Pos ) ;
        }
        /// <summary>
        /// Stores a side's action and refreshes the open panel with that side's primary's current
        /// list.
        /// </summary>
        public void SetPlayerAction( PendingBattleDescription pb, int side, BattleAction action  )
        {
            pb.Actions[ side ] = action ;
            // refresh the battle resolution panel if the player have battles that they can currently resolve
            if (Game.MainGamePanel.battleResolutuionPanel.Visible)
            {
                List<PendingBattleDescription> playerBattles = GetPlayerBattles(pb.Primaries[side]);
                if (Game.UIPlayer != null)
                    Game.MainGamePanel.battleResolutuionPanel.RefreshBattleList(playerBattles);
            }
        }
        /// <summary>
        /// Stores an action received over the network, ignoring any battle index or side that is
        /// out of range.
        /// </summary>
        public void LANBattleActionReceived(int battleIndex, int side, BattleAction choice)
        {
            if (battleIndex < 0 || battleIndex >= battles.Count) 
            {
                return ;
            }
            if (side < 0 || side > 1)
            {
                return ;
            }
            PendingBattleDescription desc = battles[battleIndex];
            // The panel is refreshed only while the other side is still undecided. Example: side 0
            // arrives, and 1-side checks side 1.
            desc.Actions[side] = choice;
	
            // refresh the battle resolution panel if the player have battles that they can currently resolve
            if (Game.MainGamePanel.battleResolutuionPanel.Visible && desc.Actions[1-side] == BattleAction.Undecided)
            {
                List<PendingBattleDescription> playerBattles = GetPlayerBattles(Game.UIPlayer);
                Game.MainGamePanel.battleResolutuionPanel.RefreshBattleList(playerBattles);
            }

        }
        /// <summary>
        /// Picks where ships of p retreat to. It tries the fastest own colony, then the fastest own
        /// fleet with a base ship, then any own fleet, then a reachable square four steps along
        /// either axis, and finally stays put.
        /// </summary>
        public static SPos FindRetreatDestination( Player p, SPos battlePos, List<Ship> ships )
        {
            SPos dest = new SPos(0,0);
            MovePath.MovementRestriction r = MovePath.MovementRestriction.None;
            MoveCaps mc = new MoveCaps( ships, p );
            
            float minTime = float.MaxValue;
            foreach ( Colony c in Colony.ColoniesOf( p ) ) 
            {
                if ( c.Pos == battlePos )
                    continue;
                // displays length in 12th's of a turn.  So >12 means it will take more than 1 turn to get there
                float landSpeedTime = PathManager.GetTime( battlePos, c.Pos, p, mc, r, 12.0f ) ;
                // A time of -1 means no route, so unreachable colonies are skipped. Example: times
                // 18 and 30 choose the first colony.
                if ( landSpeedTime < minTime && landSpeedTime != -1)
                {
                    dest = c.Pos;
                    minTime = landSpeedTime;    
                }
            }
            if ( minTime != float.MaxValue ) 
                return dest ;

            // Pass 0 considers only fleets with a base ship and pass 1 any fleet. The second pass
            // runs only if the first found nothing, because minTime carries over.
            for ( int i = 0 ; i <= 1 ; i++ )
            {
                foreach ( Fleet f in Fleet.FleetsOf( p ) ) 
                {
                    if ( f.Pos == battlePos )
                        continue;
                    if ( i == 0 && !f.HasBaseShip )
                        continue ;
                    float landSpeedTime = PathManager.GetTime( battlePos, f.Pos, p, mc, r, 12.0f ) ;
                    if ( landSpeedTime < minTime && landSpeedTime != -1)
                    {
                        dest = f.Pos ;
                        minTime = landSpeedTime ;    
                    }
                }
                if ( minTime != float.MaxValue ) 
                    return dest ;
            }

            // Tries X-4, X+4, Y-4 and Y+4 in that order, taking the first on-map square with a
            // path.
            for ( int i = 0 ; i < 4 ; i++ )
            {
                switch ( i )
                {
                    case 0 : dest = new SPos( battlePos.X - 4, battlePos.Y ) ; break ;
                    case 1 : dest = new SPos( battlePos.X + 4, battlePos.Y ) ; break ;
                    case 2 : dest = new SPos( battlePos.X, battlePos.Y - 4 ) ; break ;
                    case 3 : dest = new SPos( battlePos.X, battlePos.Y + 4 ) ; break ;
                }
                if ( Game.sMap.OnMap( dest ) )
                {
                    MovePath path = PathManager.GetPath( battlePos, dest, p, mc, r, 12.0f ) ;
                    if ( path != null )
                        return dest ;
               }
            }
            // With nowhere to go, the battle square itself is returned.
            return battlePos ;
        }
        /// <summary>
        /// When the results panel hides while a battle is pending, this finishes the battle through
        /// BattleOver.
        /// </summary>
        private void BattleResolver_VisibleChanged(object sender, EventArgs e)
        {
            Control c = (Control)sender;
            if ( !c.Visible && currentBattle != null )
            {
                BattleOver( false ) ;
            }
        }

        /// <summary>
        /// Every player on either side passes the items it exposed in this battle to its own
        /// RevealTechnologies.
        /// </summary>
        private void RevealTechInBattle( PendingBattleDescription pb )
        {
            foreach ( List<Player> list in pb.Sides )
            {
                foreach ( Player p in list )
                {
                    List<ProductionItem> tech = pb.GetTechRevealed( p );
                    p.RevealTechnologies(tech);
                }
            }
        }
        /// <summary>
        /// Only the UI player sees the dialog. The flag is true for the attacker's view and false
        /// for the defender's, and each is given the opposing player.
        /// </summary>
        public static void ShowColonyAttackResults( Player attacker, Player defender, ColonyAttackResults car )
        {
            if ( attacker == Game.UIPlayer )
            {
                ColonyAttackResultsDialog cardlg = new ColonyAttackResultsDialog();
                cardlg.Open(car, true, defender);
                cardlg.Close();
            }
            else if (defender == Game.UIPlayer)
            {
                ColonyAttackResultsDialog cardlg = new ColonyAttackResultsDialog();
                cardlg.Open(car, false, attacker);
                cardlg.Close();
            }
        }

        /// <summary>
        /// A grouping key for ship summaries. It stores the type, plus the owner and cargo when
        /// requested, and counts matching ships in Number.
        /// </summary>
        public class ShipSummaryByType
        {
            public ShipSummaryByType( Ship s, bool includePlayer, bool includeCargo )
            {
                _type = s.Type ;
                // A null owner or cargo is left when not included. A null owner then matches any
                // owner in Matches.
                if ( includePlayer )
                    _owner = s.OwningPlayer ;
                if ( includeCargo )
                    _cargo = s.Cargo ;
                Number = 1 ;
            }

            private ShipType _type;
            private Player _owner ;
            private CargoItem _cargo ;
            int _number;

            public ShipType Type
            {
                get { return _type ; }
            }
            public Player Owner
            {
                get { return _owner ; }
            }
            public CargoItem Cargo
            {
                get { return _cargo ; }
            }
            public int Number
            {
                get { return _number ; }
                set { _number = value ; }
            }
            public bool Matches( Ship s, bool matchCargo )
            {
                if ( s.Type != Type )
                    return false ;
                if ( Owner != null && Owner != s.OwningPlayer )
                    return false ;
                if ( matchCargo )
                {

                    // An entry stored without cargo matches only ships without cargo when cargo is
                    // compared. Example: an empty scout entry does not absorb a loaded scout.
                    if ( Cargo == null )
                    {
                        if ( s.Cargo != null )
                            return false ;
                    }
                    else
                        if ( !Cargo.Equals( s.Cargo ) )
                            return false ;
                }
                return true ;
            }
        }
        
        /// <summary>
        /// Snapshot of a fought battle's square and its primary attacker and defender, taken from
        /// the battle's creation parameters.
        /// </summary>
        private class ResolvedBattle
        {
            public SPos pos ;
            public Player attacker, defender ;
            public ResolvedBattle( Battle.Battle b )
            {
                pos = b.CreationParams.pos ;
                attacker = b.CreationParams.primaryAttacker ;
                defender = b.CreationParams.primaryDefender ;
            }
        }
    }
}

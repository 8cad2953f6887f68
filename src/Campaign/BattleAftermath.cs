/*
 * Records a tactical battle's outcome as ship order tags, player indices and per-type counts, then
 * applies that outcome to campaign state in two phases. The constructor reads the battle once
 * through its Store and Set helpers. ImplementPreChoice then applies unloading, losses, carrier
 * reloads, evacuation, special attacks, covert units, statistics and the battle event.
 * SetColonyActionChoice records the attacker's colony decision. ImplementChoiceAndPostChoice
 * applies that decision, then the remaining ground units, surrenders, retreats, star knowledge and
 * summary messages. Every apply step looks ships up again with Ship.GetFromOrderTag and players
 * through Game.players, so no battle objects are kept between phases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cydato;
using Armada2526.Battle;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;

namespace Armada2526.Campaign
{
    /// <summary>
    /// Serializable, so the whole record is kept between the constructor and the later apply calls;
    /// the null checks in StoreFighters, DealWithRemainingGround, DoRetreats and
    /// DealWithCovertUnits let those steps run when a list field is null.
    /// </summary>
    [Serializable]
    class BattleAftermath
    {
        /// <summary>
        /// Read by Winner, UpdateStats, UpdateWarRecords, ScoreGloryPoints and DoSurrenders; the
        /// Store helpers read b.Results directly instead.
        /// </summary>
        public readonly BattleResults Results;

        /// <summary>
        /// Set by SetColonyActionChoice; when it is Contaminate, the ships in
        /// PotentialContaminators are passed to the colony action.
        /// </summary>
        public AttackerColonyOptions.Action ColonyOptionChoice;
        /// <summary>
        /// Stays null unless ImplementChoiceAndPostChoice found colony options to apply.
        /// </summary>
        public ColonyAttackResults ColonyAttackResults;

        /// <summary>
        /// Order tags of campaign ships found dead or dying among the departed and departing
        /// objects; DestroyObjects destroys them.
        /// </summary>
        List<int> ShipsLost = new List<int>();
        /// <summary>
        /// Per-type counts of the defending team's lost ground units that were not aboard a ship;
        /// removed from the colony's garrison.
        /// </summary>
        ProductionItemCollection<GroundUnitType> DefenderGroundLost = new ProductionItemCollection<GroundUnitType>();
        /// <summary>
        /// Per-type counts of lost defences, removed from the colony by DestroyObjects.
        /// </summary>
        ProductionItemCollection<DefenceType> DefensesLost = new ProductionItemCollection<DefenceType>();

        /// <summary>
        /// Order tags of ships that put their cargo down in battle; UnloadShips clears their cargo.
        /// </summary>
        List<int> ShipsUnloaded = new List<int>();
        /// <summary>
        /// Copied from the battle's asteroid strike count; DoSpecialAttacks acts only when it is
        /// above zero.
        /// </summary>
        int NumAsteroidAttacks;

        /// <summary>
        /// Count of one player's surviving ground units of one type, filled by AddRemainingGround
        /// and later restored to the colony.
        /// </summary>
        [Serializable]
        class GURecord
        {
            public int PlayerIndex;
            public int Number;
            public GroundUnitType Type;

            public GURecord(int pi, GroundUnitType gu)
            {
                PlayerIndex = pi;
                Type = gu;
                Number = 0;
            }
        }

        /// <summary>
        /// Count of surviving fighters of one type attached to one carrier; the constructor's first
        /// argument is the carrier's order tag, not a player index.
        /// </summary>
        [Serializable]
        class FighterRecord
        {
            public int HostShipTag;
            public int Number;
            public ShipType Type;

            public FighterRecord(int pi, ShipType st)
            {
                HostShipTag = pi;
                Type = st;
                Number = 0;
            }
        }

        /// <summary>
        /// Pairs of ground unit type and the order tag of the ship that will carry it away;
        /// DoEvacuate makes each pair that ship's single cargo item.
        /// </summary>
        List<Pair<GroundUnitType, int>> Evacuated;
        /// <summary>
        /// Created empty by StoreEvacuatingUnits even for non-colony battles, so
        /// DealWithRemainingGround can iterate it.
        /// </summary>
        List<GURecord> RemainingGroundUnitList;

        /// <summary>
        /// One record per carrier tag and fighter type, built by StoreSurvivingFighters.
        /// </summary>
        List<FighterRecord> SurvivingFighterList = new List<FighterRecord>();
        /// <summary>
        /// Every surviving carrier's tag, including carriers with no fighters left, so
        /// StoreFighters can empty their fighter bays.
        /// </summary>
        List<int> Carriers = new List<int>();
        List<int> ShipsContaminating = new List<int>();

        /// <summary>
        /// Tags offered to the Contaminate colony action; built by StorePotentialContaminators
        /// without duplicates.
        /// </summary>
        List<int> PotentialContaminators;
        /// <summary>
        /// Tags of surrendered ships whose opposing team still had ships or defences; ownership is
        /// transferred in DoSurrenders.
        /// </summary>
        List<int> ShipsSurrendered;
        /// <summary>
        /// Each entry is a retreat destination and the tags of one player's ships going there;
        /// stays null when no retreat group was found.
        /// </summary>
        List<Pair<SPos, List<int>>> Retreats;

        /// <summary>
        /// Per-type counts of the attacking team's concealed covert-ops units that were on the
        /// ground; recreated as covert units after the battle.
        /// </summary>
        List<Pair<GroundUnitType, int>> Rehidden;

        /// <summary>
        /// True when the battle had a colony; StoreEvacuatingUnits does nothing otherwise, and
        /// ImplementChoiceAndPostChoice updates star knowledge only when it is set.
        /// </summary>
        bool ColonyBattle;
        /// <summary>
        /// Team 0's player is the attacker and team 1's the defender; see StorePlayerIndices.
        /// </summary>
        int attackerIndex;
        int defenderIndex;
        /// <summary>
        /// All participants; any of them not in attackerIndices is treated as a defender for stats
        /// and war records.
        /// </summary>
        List<int> playerIndices;
        List<int> attackerIndices;

        #region Constructor

        /// <summary>
        /// Pos and ColonyBattle are set first because StoreEvacuatingUnits reads ColonyBattle, and
        /// DoRetreats later uses Pos as the fleet's starting square.
        /// </summary>
        public BattleAftermath(Battle.Battle b)
        {
            Pos = b.CreationParams.pos;
            ColonyBattle = (b.Colony != null);
            StorePlayerIndices(b);
            Results = b.Results;
            SetUnloadedShips(b);
            SetDestroyedObjects(b);
            StoreSurvivingFighters(b);
            StoreSpecialAttacks(b);
            StoreEvacuatingUnits(b);
            StorePotentialContaminators(b);
            StoreSurrenderers(b);
            StoreRetreats(b);
        }

        #endregion

        #region Accessors

        /// <summary>
        /// Looked up on every call, so it returns whatever player object Game.players holds at that
        /// index now.
        /// </summary>
        public Player Attacker { get { return Game.players[attackerIndex]; } }

        public Player Defender { get { return Game.players[defenderIndex]; } }

        public SPos Pos { get; set; }

        /// <summary>
        /// Null if the battle isn't won
        /// </summary>
        public Player Winner
        {
            get
            {
                // A battle that isn't in Won status has no winner, even though Results.AttackerWon
                // may still be read elsewhere.
                if (Results.CurrentStatus != BattleResults.Status.Won) return null;
                if (Results.AttackerWon) return Attacker;
                return Defender;
            }
        }

        #endregion

        #region Public Methods
        /// <summary>
        /// Applies everything that doesn't depend on the attacker's colony choice, then fires the
        /// battle event.
        /// </summary>
        public void ImplementPreChoice()
        {
            Colony col = Colony.GetColonyAt(Pos);

            Player attacker = Game.players[attackerIndex];
            Player defender = Game.players[defenderIndex];

            // Participants are split by membership in attackerIndices; a player not listed as an
            // attacker lands in defenders.
            List<Player> defenders = new List<Player>();
            List<Player> attackers = new List<Player>();
            foreach (int pi in playerIndices)
            {
                if (attackerIndices.Contains(pi)) attackers.Add(Game.players[pi]);
                else defenders.Add(Game.players[pi]);
            }

            // UnloadShips must run before DoEvacuate: unloaded ships can be picked as evacuation
            // carriers, and clearing cargo afterwards would wipe the evacuees just loaded.
            UnloadShips();
            DestroyObjects(col);
            StoreFighters();
            DoEvacuate();
            DoSpecialAttacks(col, attacker);
            // Covert units are handled only when a colony exists at Pos, since both the
            // post-battle step and the recreated units need it.
            if (col != null) DealWithCovertUnits(col);
            UpdateStats(attackers, defenders);

            GameEventManager.BattleFought(Pos, attacker, defender, Results);
        }

        /// <summary>
        /// Null until SetColonyActionChoice supplies it; while null, ImplementChoiceAndPostChoice
        /// skips the colony action and returns null.
        /// </summary>
        AttackerColonyOptions ColonyOptions;

        /// <summary>
        /// Applies the chosen colony action if any, then the steps that come after it, and returns
        /// the colony action's results (null when no options were set).
        /// </summary>
        public ColonyAttackResults ImplementChoiceAndPostChoice()
        {
            ColonyAttackResults results = null;
            Colony col = Colony.GetColonyAt(Pos);
            Player attacker = Game.players[attackerIndex];
            Player defender = Game.players[defenderIndex];

            if (ColonyOptions != null)
            {
                List<Ship> contaminators = null;
                // Only the Contaminate action gets a ship list, rebuilt from stored tags; all
                // other actions receive null.
                if (ColonyOptionChoice == AttackerColonyOptions.Action.Contaminate)
                {
                    contaminators = new List<Ship>();
                    foreach (int tag in PotentialContaminators)
                        contaminators.Add(Ship.GetFromOrderTag(tag));
                }
                results = ColonyOptions.ImplementColonyAction(col, attacker, ColonyOptionChoice, contaminators);
                ColonyAttackResults = results;
            }

            // Runs after the colony action, so the garrison is restored for whichever player
            // controls the colony at that point.
            DealWithRemainingGround(col);
            DoSurrenders();
            DoRetreats();

           
            if (ColonyBattle)
            {
                //update star map for all players (including defender), as if they attacked themselves!
                int si = Game.sMap.GetStarIndexAt(Pos);
                // Read after the colony action and ground step, so any change of control they made
                // is what every participant records.
                Player controlling = col.ControllingPlayer;
                foreach (int pi in playerIndices)
                {
                    Game.players[pi].SetStarKnowledge(si, controlling, Game.CurrentTurn, true);
                }

            }

            // Each participant, winner or loser, gets its own summary message built from this
            // record.
            foreach (int pi in playerIndices)
            {
                Player player = Game.players[pi];
                player.AddPlayerMessage(new PMBattleSummary(player, this));
            }
            return results;
        }

        /// <summary>
        /// Must be called before ImplementChoiceAndPostChoice for the colony action to be applied.
        /// </summary>
        public void SetColonyActionChoice(AttackerColonyOptions aco, AttackerColonyOptions.Action choice)
        {
            ColonyOptions = aco;
            ColonyOptionChoice = choice;
        }

        #endregion

        #region Pre Choice methods

        /// <summary>
        /// Collects unloaded campaign ships from two sources: ships still on the field and ships
        /// that departed or are departing. The second braced block only scopes its local list.
        /// </summary>
        void SetUnloadedShips(Battle.Battle b)
        {
            foreach (BShip bs in b.Ships)
            {
                if (bs.Unloaded && bs.CampaignShip != null)
                    ShipsUnloaded.Add(bs.CampaignShip.GetOrderTag());
            }
            {
                List<MilitaryObject> allObjs = new List<MilitaryObject>(b.DepartedObjects);
                allObjs.AddRange(b.DepartingObjects);
                foreach (MilitaryObject mo in allObjs)
                {
                    BShip bs = mo as BShip;
                    if (bs != null && bs.CampaignShip != null && bs.Unloaded)
                        ShipsUnloaded.Add(bs.CampaignShip.GetOrderTag());
                }
            }
        }

        /// <summary>
        /// Empties the cargo of each recorded ship; ships that later pick up evacuees get new cargo
        /// in DoEvacuate.
        /// </summary>
        void UnloadShips()
        {
            foreach (int tag in ShipsUnloaded)
            {
                Ship ship = Ship.GetFromOrderTag(tag);
                ship.Cargo = null;
            }
        }

        /// <summary>
        /// Scans only departed and departing objects, and sorts each dead or dying one by kind:
        /// ships by tag, defences and ground units by per-type count.
        /// </summary>
        void SetDestroyedObjects(Battle.Battle b)
        {
            List<MilitaryObject> allObjs = new List<MilitaryObject>(b.DepartedObjects);
            allObjs.AddRange(b.DepartingObjects);
            foreach (MilitaryObject mo in allObjs)
            {
                if (mo.Dead || mo.Dying)
                {
                    if (mo is BShip)
                    {
                        BShip bs = mo as BShip;
                        if (bs.CampaignShip != null)
                            ShipsLost.Add(bs.CampaignShip.GetOrderTag());
                    }
                    else if (mo is BDefence)
                    {
                        DefensesLost.Add((mo as BDefence).DefenceType, 1);
                    }
                    else if (mo is BGroundUnit)
                    {
                        BGroundUnit bgu = mo as BGroundUnit;
                        // Only ground units standing on the colony and created by team 1's player
                        // count as garrison losses; units aboard ships, and attacking units, are
                        // ignored here.
                        if (bgu.ParentShip == null && bgu.CreatingPlayer == b.Teams[1].Player)
                            DefenderGroundLost.Add(bgu.GroundUnitType, 1);
                    }
                }
            }
        }

        /// <summary>
        /// Ships are destroyed by tag; defences and ground units are removed from the colony by
        /// type and count. c is dereferenced only when one of the two lost collections has entries.
        /// </summary>
        void DestroyObjects(Colony c)
        {
            foreach (int tag in ShipsLost)
            {
                Ship ship = Ship.GetFromOrderTag(tag);
                ship.Destroy();
            }

            foreach (DefenceType dt in DefensesLost)
            {
                c.Defences.Remove(dt, DefensesLost.GetCount(dt));
            }

            foreach (GroundUnitType gut in DefenderGroundLost)
            {
                c.GroundUnits.Remove(gut, DefenderGroundLost.GetCount(gut));
            }
        }

        /// <summary>
        /// Store all fighters and which ship they survived with
        /// </summary>
        /// <param name="b"></param>
        void StoreSurvivingFighters(Battle.Battle b)
        {
            // Survivors are the ships still on the field plus departed ones; departing ships are
            // not included, and the dead or dying are filtered out below.
            List<BShip> survivingShips = new List<BShip>(b.Ships);
            foreach (MilitaryObject mo in b.DepartedObjects)
            {
                BShip bs = mo as BShip;
                if (bs != null)
                    survivingShips.Add(bs);
            }

            foreach (BShip bship in survivingShips)
            {
                if (!bship.Dead && !bship.Dying && bship.Type.Has(CapabilityType.FighterCarrier) && bship.CampaignShip != null)
                {                    
                    int orderTag = bship.CampaignShip.GetOrderTag();
                    Carriers.Add(orderTag);
                    foreach (BShip fighter in bship.AttachedShips)
                    {
                        // Fighters are merged by carrier and type. For example, a carrier with tag
                        // 7 holding three type-A fighters and one type-B fighter yields two
                        // records with counts 3 and 1.
                        FighterRecord fr = SurvivingFighterList.Find(x => x.HostShipTag == orderTag && x.Type == fighter.ShipType);
                        if (fr == null)
                        {
                            fr = new FighterRecord(orderTag, fighter.ShipType);
                            SurvivingFighterList.Add(fr);
                        }
                        fr.Number++;
                    }
                }
            }
        }

        
        /// <summary>
        /// Reload carriers
        /// </summary>
        void StoreFighters()
        {
            // These two null checks keep the reload step working when the lists were not created.
            if (Carriers == null) Carriers = new List<int>(); //for compatibility
            if (SurvivingFighterList == null) SurvivingFighterList = new List<FighterRecord>(); //for compatibility

            // Every fighter-capable type is first stripped from each surviving carrier, so a
            // carrier whose fighters all died ends up with none.
            foreach (int tag in Carriers)
            {
                Ship ship = Ship.GetFromOrderTag(tag);
                // Types are collected first and removed afterwards, so CarriedShips isn't changed
                // while it is being enumerated.
                List<ShipType> toRemove = new List<ShipType>();
                foreach (ShipType st in ship.CarriedShips)
                {
                    if (st.Has(CapabilityType.Fighter))
                    {
                        toRemove.Add(st);
                    }
                }
                foreach (ShipType st in toRemove)
                {
                    ship.CarriedShips.Remove(st, ship.CarriedShips.GetCount(st));
                }
            }

            // Refills each carrier with exactly the fighters that survived on it. For example, a
            // carrier that carried 5 of a type and kept 3 has 5 removed and then 3 added.
            foreach (FighterRecord fr in SurvivingFighterList)
            {
                Ship carrier = Ship.GetFromOrderTag(fr.HostShipTag);
                carrier.CarriedShips.Add(fr.Type, fr.Number);
            }
        }

        /// <summary>
        /// Store the special attacks made by the battle (contamination and meteor impact)
        /// </summary>
        void StoreSpecialAttacks(Battle.Battle b)
        {
            // Ships that already made contamination attacks during the battle; applied in
            // DoSpecialAttacks, apart from the attacker's later colony choice.
            foreach (BShip bship in b.Contaminators)
            {
                ShipsContaminating.Add(bship.CampaignShip.GetOrderTag());
            }

            NumAsteroidAttacks = b.AsteroidStrikeCount;

        }

        /// <summary>
        /// Each special attack is applied only when recorded: contamination when there are
        /// contaminating ships, asteroid strikes when the count is positive.
        /// </summary>
        void DoSpecialAttacks(Colony c, Player attacker)
        {
            if (ShipsContaminating.Count != 0)
            {
                List<Ship> shipsCont = new List<Ship>();
                foreach (int tag in ShipsContaminating)
                    shipsCont.Add(Ship.GetFromOrderTag(tag));

                AttackerColonyOptions.DoContaminate(c, attacker, shipsCont, true, null);
            }

            if (NumAsteroidAttacks > 0)
            {
                AttackerColonyOptions.DoAsteroidAttack(c, attacker, NumAsteroidAttacks, false, false, true);
            }
        }

        void StorePlayerIndices(Battle.Battle b)
        {
            // Team 0 is the attacking side and team 1 the defending side throughout this record.
            attackerIndex = b.Teams[0].Player.Index;
            defenderIndex = b.Teams[1].Player.Index;
            playerIndices = new List<int>(b.CreationParams.players.Count);
            foreach (Player p in b.CreationParams.players)
                playerIndices.Add(p.Index);
            attackerIndices = new List<int>(b.CreationParams.attackers.Count);
            foreach (Player p in b.CreationParams.attackers)
                attackerIndices.Add(p.Index);
        }

        /// <summary>
        /// Every participant gets one battle fought. Battles won are counted only in Won status,
        /// for attackers when AttackerWon is true and for everyone else when it is false.
        /// </summary>
        void UpdateStats(List<Player> attackers, List<Player> defenders)
        {
            foreach (int pi in playerIndices)
            {
                Player player = Game.players[pi];
                player.Stats.Latest.BattlesFought++;
                if (Results.CurrentStatus == BattleResults.Status.Won)
                {
                    if (attackerIndices.Contains(pi))
                    {
                        if (Results.AttackerWon) player.Stats.Latest.BattlesWon++;
                    }
                    else
                    {
                        if (!Results.AttackerWon) player.Stats.Latest.BattlesWon++;
                    }
                }
            }

            UpdateWarRecords(attackers, defenders);
            ScoreGloryPoints();
        }

        /// <summary>
        /// Records the result for every attacker–defender pair in both directions, with true
        /// marking the attacker's own record; a pair with no war record is skipped.
        /// </summary>
        void UpdateWarRecords(List<Player> attackers, List<Player> defenders)
        {
            foreach (Player attacker in attackers)
            {
                foreach (Player defender in defenders)
                {
                    WarRecord wrAtt = Game.Diplomacy.GetWarRecord(attacker, defender);
                    if (wrAtt != null) wrAtt.RecordBattleResults(Results, true);

                    WarRecord wrDef = Game.Diplomacy.GetWarRecord(defender, attacker);
                    if (wrDef != null) wrDef.RecordBattleResults(Results, false);
                }
            }

        }

        /// <summary>
        /// Glory goes only to the attacker, scaled by the relative size of the forces. Index 0 in
        /// the summaries is the attacker and index 1 the defender.
        /// </summary>
        void ScoreGloryPoints()
        {
            if (!Results.AttackerWon) return;
            int[] totalValue = new int[2];
            int[] totalDestroyed = new int[2];
            for (int i = 0; i < 2; i++)
            {
                foreach (BattleResults.SummaryByObjectType s in Results.SummaryByType[i])
                {
                    totalValue[i] += s.type.ConstructionCost * s.initial;
                    totalDestroyed[i] += s.type.ConstructionCost * s.destroyed;
                }
            }

            float ratio = 1; //ratio of total forces (defender / attacker)
            if (totalValue[0] > 0)
                ratio = (float)totalValue[1] / (float)totalValue[0];
            // For example, attacker forces worth 200 against defender forces worth 100 give a
            // ratio of 0.5; destroying 80 of defender value then scores 40 points, truncated
            // toward zero. A smaller attacker gains a larger ratio.
            int pointsScored = (int)(ratio * totalDestroyed[1]);
            if (pointsScored > 0)
            {
                Player attacker = Game.players[attackerIndex];
                attacker.VictoryPointList.ScorePoints(VictoryPoints.Area.Glory, pointsScored);
            }

        }

        void StoreEvacuatingUnits(Battle.Battle b)
        {
            // All three lists are created before the early return, so later steps find empty lists
            // in battles without a colony.
            RemainingGroundUnitList = new List<GURecord>();
            Evacuated = new List<Pair<GroundUnitType, int>>();
            Rehidden = new List<Pair<GroundUnitType, int>>();

            if (!ColonyBattle) return;

            // Any exception ends the scan, and whatever was recorded up to that point is kept.
            try
            {
                Player controlPlayer = b.Colony.ControllingPlayer;

                //1. Get a list of all surviving ground units
                List<BGroundUnit> survivingGroundUnits = new List<BGroundUnit>();
                List<BGroundUnit> groundUnitsOnColony = new List<BGroundUnit>();
                
                foreach (BGroundUnit gu in b.GroundUnits)
                {
                    // Units that are still in action and landed are sorted three ways: those
                    // aboard a ship that survived without retreating evacuate on it; those aboard
                    // any other ship become candidates for another carrier; concealed covert-ops
                    // units of team 0 are rehidden; the rest remain on the colony.
                    if (!gu.OutOfAction && gu.Landed)
                    {
                        if (gu.ParentShip != null)
                        {
                            BShip ship = gu.ParentShip;
                            if (ship.CampaignShip != null && !ship.OutOfAction && !ship.Retreated && !ship.Retreating)
                                Evacuated.Add(new Pair<GroundUnitType, int>(gu.GroundUnitType, ship.CampaignShip.GetOrderTag()));
                            else survivingGroundUnits.Add(gu);
                        }
                        else if (gu.Team == 0 && gu.Concealed && gu.GroundUnitType.Has(CapabilityType.CovertOps))
                        {
                            Pair<GroundUnitType, int> rep = Rehidden.Find(x => x.first == gu.GroundUnitType);
                            if (rep == null)
                            {
                                rep = new Pair<GroundUnitType, int>(gu.GroundUnitType, 0);
                                Rehidden.Add(rep);
                            }
                            rep.second++;
                        }
                        else
                        {
                            AddRemainingGround(gu);
                        }
                    }
                }

                //note that survivingGroundUnits includes ground units on the ships; we need to loop over the ships
                //rather than rely on the ship GetLoadedCargo ability because we need to know exactly which ship will be used
                //and this needs to be stored as ToS data

                //order by increasing transport size
                //this arbitrary order makes no difference really!
                survivingGroundUnits.Sort(delegate(BGroundUnit x, BGroundUnit y)
                {
                    // Ascending comparison; for example, sizes 3, 1, 2 are sorted to 1, 2, 3.
                    return (x.GroundUnitType.TransportSize > y.GroundUnitType.TransportSize) ? 1 :
                        ((x.GroundUnitType.TransportSize < y.GroundUnitType.TransportSize) ? -1 : 0);
                });

                //order by arbitrary index order
                List<Ship> cargoCarriers = new List<Ship>();
                foreach (BShip bs in b.Ships)
                {
                    // A carrier must be a surviving, non-retreating campaign ship with transport
                    // capacity, and either empty or unloaded, and not already taken by an evacuee
                    // from the first pass.
                    if (bs.CampaignShip != null && !bs.OutOfAction && !bs.Retreated && !bs.Retreating && bs.CampaignShip.Type.TransportCapacity != 0)
                    {
                        if (bs.CampaignShip.Cargo == null || bs.Unloaded)
                        {
                            if (!Evacuated.Exists(x => x.second == bs.CampaignShip.GetOrderTag()))
                                cargoCarriers.Add(bs.CampaignShip);
                        }
                    }
                }

                foreach (BGroundUnit gu in survivingGroundUnits)
                {
                    // The first carrier owned by the unit's player whose capacity is at least the
                    // unit's size; for example, capacity 2 rejects a size-3 unit.
                    Ship ship = cargoCarriers.Find(x => x.ControlPlayer == gu.Player && !(x.Type.TransportCapacity < gu.GroundUnitType.TransportSize));
                    if (ship != null)
                    {
                        Evacuated.Add(new Pair<GroundUnitType, int>(gu.GroundUnitType, ship.GetOrderTag()));
                        // Removed so that each carrier takes at most one evacuee; units left
                        // without a carrier stay on the colony.
                        cargoCarriers.Remove(ship);
                    }
                    else
                    {
                        AddRemainingGround(gu);
                    }
                }
            }
            catch (Exception)
            {
                return;
            }
        }

        /// <summary>
        /// Merges the unit into the record for its player and type, creating a record on first
        /// sight.
        /// </summary>
        void AddRemainingGround(BGroundUnit gu)
        {
            int pi = gu.Player.Index;
            GURecord gur = RemainingGroundUnitList.Find(x => x.PlayerIndex == pi && x.Type == gu.GroundUnitType);
            if (gur == null)
            {
                gur = new GURecord(pi, gu.GroundUnitType);
                RemainingGroundUnitList.Add(gur);
            }
            gur.Number++;
        }
        #endregion

        #region Post choice methods
        /// <summary>
        /// Gives each chosen ship a single cargo item of the evacuated type.
        /// </summary>
        void DoEvacuate()
        {
            foreach (Pair<GroundUnitType, int> p in Evacuated)
            {
                Ship ship = Ship.GetFromOrderTag(p.second);
                ship.Cargo = new CargoItem(p.first);
            }
        }

        /// <summary>
        /// Clears the whole garrison and restores only the surviving units of the current
        /// controlling player; units of other players are dropped.
        /// </summary>
        void DealWithRemainingGround(Colony c)
        {
            if (c == null)
                return;
            //remove all surviving ground units
            //we don't need to keep track of destroyed ground units because they will have been removed
            //as described above
            c.GroundUnits.RemoveAll();
            int pi = c.ControllingPlayer.Index;
            if (RemainingGroundUnitList == null)
                RemainingGroundUnitList = new List<GURecord>();
            foreach (GURecord gur in RemainingGroundUnitList)
            {
                if (gur.PlayerIndex == pi)
                {
                    // Capacity is recomputed per record. For example, with a maximum of 10 and
                    // records of 6 and 7, the first adds 6 and the second adds min(4, 7) = 4.
                    int number = c.MaxGroundUnits - c.GroundUnits.TotalCount;
                    number = Math.Min(number, gur.Number);
                    if (number > 0)
                        c.GroundUnits.Add(gur.Type, number);
                }
            }
        }

        /// <summary>
        /// Combines the auto-resolver's contamination list with every team-0 ship able to
        /// contaminate, skipping tags already present.
        /// </summary>
        void StorePotentialContaminators(Battle.Battle b)
        {
            PotentialContaminators = new List<int>();
            if (b.AutoResolve)
            {
                foreach (BShip bs in b.AutoResolver.ContaminationAttackList)
                {
                    PotentialContaminators.Add(bs.CampaignShip.GetOrderTag());
                }
            }

            //always add ships controlled by player; even if battle was resolved interactively, the player might have chosen to switch to
            //autoresolution

            foreach (BShip ship in b.Teams[0].Ships)
            {
                if (ship.CanMakeContaminationAttack && !PotentialContaminators.Contains(ship.CampaignShip.GetOrderTag()))
                    PotentialContaminators.Add(ship.CampaignShip.GetOrderTag());
            }
        }

        void StoreSurrenderers(Battle.Battle b)
        {
            // -1 matches no team, so when the battle is not in Won status every surrendered ship
            // is considered.
            int winner = -1;
            if (b.Results.CurrentStatus == BattleResults.Status.Won)
            {
                winner = b.Results.Winner;
                Player p = b.Teams[winner].Player;
            }
            ShipsSurrendered = new List<int>();
            foreach (BShip ship in b.Ships)
            {
                if (ship.Team != winner && ship.Surrendered)
                {
                   
                    // A surrender counts only if the other team still has ships or defences to
                    // take it.
                    if (ship != null && (b.Teams[1 - ship.Team].Ships.Count > 0 || b.Teams[1 - ship.Team].Defences.Count > 0))
                    {
                        Player p2 = b.Teams[1 - ship.Team].Player;
                        ShipsSurrendered.Add(ship.CampaignShip.GetOrderTag());
                    }
                }
            }
        }

        void DoSurrenders()
        {
            // When the battle was won, surrendered ships go to the winner. Otherwise each ship
            // goes to the side opposing its controlling player.
            Player winner = (Results.Winner == 0) ? Attacker : Defender;
            // Each surrendered ship changes both controlling and owning player to the recipient
            // chosen above.
            foreach (int tag in ShipsSurrendered)
            {
                Ship ship = Ship.GetFromOrderTag(tag);
                Player to = winner;
                if (Results.CurrentStatus != BattleResults.Status.Won)
                    to = attackerIndices.Contains(ship.ControlPlayer.Index) ? Defender : Attacker;
                ship.ChangeControllingPlayer(to);
                ship.OwningPlayer = to;
            }
        }

        void StoreRetreats(Battle.Battle b)
        {
            // Retreats are recorded only for a team with no ships left on the field; its retreated
            // or retreating departed and departing ships that are not dead form the groups.
            for (int t = 0; t < 2; t++)
            {
                BattleTeam team = b.Teams[t];
                if (team.Ships.Count > 0) continue;
                List<Ship> toRetreat = new List<Ship>();
                List<MilitaryObject> mos = new List<MilitaryObject>(b.DepartedObjects);
                mos.AddRange(b.DepartingObjects);
                foreach (MilitaryObject mo in mos)
                {
                    BShip bship = mo as BShip;
                    if (bship != null)
                    {
                       
                        if (bship.Retreated || bship.Retreating)
                        {
                            if (bship.CampaignShip != null && bship.Team == t && !bship.Dead && !bship.Dying)
                                toRetreat.Add(bship.CampaignShip);
                        }
                    }
                }

                if (toRetreat.Count != 0)
                {
                    if (Retreats == null)
                        Retreats = new List<Pair<SPos, List<int>>>();
                    // One group per controlling player, so each player's ships get their own
                    // destination and fleet.
                    List<List<Ship>> toRetreatGrouped = Utils.Group<Ship>(toRetreat, delegate(Ship x, Ship y)
                    {
                        return x.ControlPlayer == y.ControlPlayer;
                    });
                    foreach (List<Ship> toRet in toRetreatGrouped)
                    {
                        Player player = toRet[0].ControlPlayer;
                        SPos fromPos = b.CreationParams.pos;
                        // The destination is chosen from the battle square for the whole group at
                        // construction time, not when the retreat is carried out.
                        SPos retreatTo = BattleResolver.FindRetreatDestination(player, fromPos, toRet);
                        List<int> ships = new List<int>(toRet.Count);
                        foreach (Ship ship in toRet)
                            ships.Add(ship.GetOrderTag());
                       
                        Pair<SPos, List<int>> p = new Pair<SPos, List<int>>(retreatTo, ships);
                        Retreats.Add(p);
                    }
                    
                }

            }
        }

        /// <summary>
        /// Each group becomes a new retreating fleet at the battle square, heading for its stored
        /// destination, and moves one square straight away.
        /// </summary>
        void DoRetreats()
        {
            if (Retreats == null) return;
            foreach (Pair<SPos, List<int>> p in Retreats)
            {
                SPos to = p.first;
                List<int> orderTags = p.second;
                List<Ship> ships = new List<Ship>(orderTags.Count);
                foreach (int tag in orderTags)
                    ships.Add(Ship.GetFromOrderTag(tag));
                // Groups are never empty, so the first ship's controller speaks for the whole
                // group.
                Player player = ships[0].ControlPlayer;

                Fleet fleet = Fleet.Create(player, Pos);
                fleet.Destination = to;
                fleet.Retreating = true;
                //remove the ship from it's parent fleet; this will remove the whole 
                //fleet if the ship is the only one in it - so we need to be careful
                //that it doesn't happen!
                foreach (Ship ship in ships)
                {
                    ship.Fleet.RemoveShip(ship);
                   
                    fleet.AddShip(ship);
                   
                }

                // No movement restriction is applied to the retreat path.
                MovePath.MovementRestriction mr = MovePath.MovementRestriction.None;
                fleet.SetPath(mr);
                fleet.MoveOneSquare();
            }
        }

        #endregion

        #region Covert operations
        /// <summary>
        /// Runs the colony's post-battle covert step for the attacker, then recreates each rehidden
        /// unit one at a time as an attacker covert unit at the colony.
        /// </summary>
        private void DealWithCovertUnits(Colony c)
        {

            CovertAgent.PostBattle(c, Attacker);
            if (Rehidden != null)
            {
                foreach (Pair<GroundUnitType, int> p in Rehidden)
                {
                    for (int i = 0; i < p.second; i++)
                        CovertAgent.CreateCovertUnit(Attacker, c, p.first);
                }
            }
        }
        #endregion
    }
}

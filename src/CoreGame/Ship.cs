/*
 * Represents one ship in play and keeps every live ship in a static list, where each ship's slot
 * number doubles as its order tag. The constructor claims a slot, reusing ones freed by
 * DestroyTaggedShips before growing the list. Destroy only marks a ship, and DestroyTaggedShips
 * later empties its slot, so InitShips or OnLoadGame must set up the list and the free stack
 * before any ship is built. Once per turn EndTurnUpdate charges each fleet ship's upkeep to its
 * owner and tops up or upgrades its carried fighters. The grouper predicates decide which ships
 * count as alike when ships are grouped.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Armada2526;
using Cydato;
using Armada2526.Campaign;
using Armada2526.CoreTypes;
using Armada2526.CoreGame;

namespace Armada2526.CoreGame
{
    [Serializable] 
    
    internal class Ship
    {
        /// <summary>
        /// Creator, owner and controller all start as p, and the destination starts at the current
        /// position so a new ship has no pending move. Carriers get their first fighter load before
        /// the ship is registered in the list.
        /// </summary>
        public Ship(ShipType type, Player p, SPos loc)
        {
            _type = type;
            this.CreatingPlayer = p;
            this.OwningPlayer = p;
            this.ControlPlayer = p;
            this.Pos = loc;
            this.Destination = this.Pos;

            this.CarriedShips = new ProductionItemCollection<ShipType>();
            if (this.Type.Has(CapabilityType.FighterCarrier))
            {
                AddFighters();
            }

            // Reuses the most recently freed slot when there is one and otherwise appends, so
            // Index always equals the ship's position in shipList.
            if (freeIndices.Count == 0)
            {
                this.Index = shipList.Count;
                shipList.Add(this);
            }
            else
            {
                int j = freeIndices.Pop();
                shipList[j] = this;
                this.Index = j;
            }
            
            // TradeShip is told about the ship only after its Index has been set.
            if (type.Has(CapabilityType.TradeShip))
            {
                TradeShip.NewShip(this);
            }
        }

        #region Ship Methods

        /// <summary>
        /// Only marks the ship: its list slot stays occupied until DestroyTaggedShips runs, and
        /// Destroyed reads the same flag. The ship leaves its fleet immediately, before the slot is
        /// freed.
        /// </summary>
        public void Destroy()
        {
            if (Fleet != null)
            {
                Fleet.RemoveShip(this);
            }
            this.TaggedToDestroy = true;

            if (_type.Has(CapabilityType.TradeShip))
            {
                TradeShip.ShipDestroyed(this);
            }
        }

        public bool HasCapability(CapabilityType ct)
        {
            return _type.Capabilities.HasCapability(ct);
        }

        public int CapabilityLevel(CapabilityType ct)
        {
            return _type.Capabilities.CapabilityLevel(ct);
        }

        /// <summary>
        /// The tag is the list slot, and slots are reused, so a tag kept past DestroyTaggedShips
        /// can resolve to null or to a different ship.
        /// </summary>
        public int GetOrderTag()
        {
            return this.Index;
        }

        /// <summary>
        /// Subtracts the owner's stealth, the type's stealth level and 2 from the scan level, with
        /// a floor of 0. It then raises the result to at least 2 when hypersense is 0, or to at
        /// least 4 when it is 1. Example: scan 5, owner stealth 0 and type stealth 1 give 5 - 3 =
        /// 2; scan 2 would give 0, or 2 with hypersense 0.
        /// </summary>
        public ScanMap.Info VisibilityLevel(Player p, ScanMap.Info scanLevel, int hypersense, int ownerStealthLevel)
        {
            int effectiveStealthLevel = ownerStealthLevel + this.Type.Level(CapabilityType.Stealth) + 2;   // +2 so +1 more stealth makes an unscanned thing not appear, not just make it appear as not having been scanned
            byte effectiveScanLevel = (byte)scanLevel;
            if (effectiveScanLevel < effectiveStealthLevel)
                effectiveScanLevel = 0;
            else
                effectiveScanLevel -= (byte)effectiveStealthLevel;
            if (hypersense == 0 && effectiveScanLevel < 2)
                effectiveScanLevel = 2;
            if (hypersense == 1 && effectiveScanLevel < 4)
                effectiveScanLevel = 4;

            return (ScanMap.Info)effectiveScanLevel;
        }

        /// <summary>
        /// Removes the ship from its current fleet and cancels any pending move by resetting the
        /// destination. Only then does it switch controller, so AssignToFleet places the ship under
        /// the new player. TradeShip gets the previous controller, which is lost once ControlPlayer
        /// is overwritten.
        /// </summary>
        internal void ChangeControllingPlayer(Player newPlayer)
        {
            Player oldPlayer = ControlPlayer;
            if (fleet != null)
            {
                fleet.RemoveShip(this, true);
            }
            this.Destination = this.Pos;
            ControlPlayer = newPlayer;
            Fleet.AssignToFleet(this);
            if (_type.Has(CapabilityType.TradeShip))
            {
                TradeShip.ControlChanged(this, oldPlayer);
            }
        }

        /// <summary>
        /// A ship qualifies only while it carries no cargo and has a non-zero TransportCapacity.
        /// </summary>
        public bool CanBeAutoControlled()
        {
            if (Cargo != null)
                return false;
            if (Type.TransportCapacity == 0)
                return false;

            return true;
        }

        #endregion
        #region Properties

        public ShipType Type { get { return _type; } }
        public Player CreatingPlayer
        {
            get { return this.creatingPlayer; }
            protected set { this.creatingPlayer = value; }
        }
        public Player OwningPlayer
        {
            get { return this.owningPlayer; }
            set { this.owningPlayer = value; }
        }
        public Player ControlPlayer
        {
            get { return this.controlPlayer; }
            private set { this.controlPlayer = value; }
        }
        public bool AutoControlled { get; set; }
            
        public Fleet Fleet
        {
            get { return this.fleet; }
            internal set { this.fleet = value; }
        }

        public SPos Pos
        {
            get { return this.pos; }
            internal set { this.pos = value; }
        }

        public SPos Destination
        {
            get { return this.destination; }
            set { this.destination = value; }
        }

        public int Speed { get { return this.Type.Speed; } }

        public Ship NextShip
        {
            get { return this.nextShip; }
            set { this.nextShip = value; }
        }

        public string Name { get { return this.Type.Name; } }
        public string PluralName { get { return this.Type.Plural; } }
        public Bitmap Icon { get { return this.Type.Icon; } }

        public CargoItem Cargo
        {
            get { return this._cargo; }
            set { this._cargo = value; }
        }

        public bool TaggedToDestroy
        {
            get { return _taggedToDestroy; }
            protected set { this._taggedToDestroy = value; }
        }

        /// <summary>
        /// Reads the same flag as TaggedToDestroy, so a ship counts as destroyed as soon as Destroy
        /// is called, before its slot is freed.
        /// </summary>
        public bool Destroyed
        {
            get
            {
                return _taggedToDestroy;
            }
        }

        public ProductionItemCollection<ShipType> CarriedShips { get; private set; }

        protected int Index
        {
            get { return this._index; }
            set { this._index = value; }
        }

        /// <summary>
        /// Slots of removed ships hold null, so callers iterating this list must skip null entries.
        /// </summary>
        public static List<Ship> ShipList
        {
            get { return shipList; }
        }
        public static Stack<int> FreeIndices
        {
            get { return freeIndices; }
        }
        public bool AIAllocated
        {
            get { return this._aiAllocated; }
            set { this._aiAllocated = value; }
        }
        public bool AIUnloading
        {
            get { return this._aiUnloading; }
            set { this._aiUnloading = value; }
        }
        #endregion

        #region Static Methods

        /// <summary>
        /// Indexes shipList directly: an emptied slot gives null, and a tag beyond the list throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static Ship GetFromOrderTag(int tag)
        {
            return shipList[tag];
        }

        /// <summary>
        /// Empties each tagged slot and pushes its index for reuse. The list never shrinks, so the
        /// indices of surviving ships stay stable.
        /// </summary>
        public static void DestroyTaggedShips()
        {
            for (int i = 0; i < shipList.Count; i++)
            {
                Ship p = shipList[i];
                if (p != null && p.TaggedToDestroy)
                {
                    shipList[i] = null;
                    freeIndices.Push(i);
                }
            }
        }

        /// <summary>
        /// Must run before the first Ship is constructed, because the constructor reads both
        /// collections. The 5000 is only an initial capacity.
        /// </summary>
        public static void InitShips()
        {
            shipList = new List<Ship>(5000);
            freeIndices = new Stack<int>();
        }

        /// <summary>
        /// Counts by owning player, not by controlling player.
        /// </summary>
        public static int Count(Player p)
        {
            int n = 0;
            foreach (Ship s in shipList)
            {
                if (s != null && s.OwningPlayer == p)
                {
                    n++;
                }
            }

            return n;
        }

        /// <summary>
        /// Upkeep is charged to the owner, but the colony and supreme-support checks use the
        /// controller. A ship whose controller holds the colony at the fleet's position pays
        /// atColony.Upkeep. Any other ship pays base upkeep, cut to 90% under supreme support: a
        /// base of 15 becomes (int)13.5 = 13.
        /// </summary>
        public static void EndTurnUpdate()
        {
            float supSupportFactor = 0.90f;

            // Per-player lookups, indexed by Player.Index, are computed once so the ship loop does
            // not rescan the ship types for every ship.
            ShipType[] bestFighter = new ShipType[Game.players.Count];
            bool[] hasSupremeSupport = new bool[Game.players.Count];

            foreach (Player p in Game.players)
            {
                bestFighter[p.Index] = Ship.FindBestFighterType(p);
                hasSupremeSupport[p.Index] = p.HasSupremeFleetHQ();
            }

            foreach (Fleet f in Fleet.FleetList)
            {
                // Fleets that are off the fleet map or have no ships pay no upkeep and regenerate
                // no fighters.
                if (!f.OnFleetMap || f.NumShips == 0)
                    continue;

                Colony atColony = Colony.GetColonyAt(f.Pos);
                Player supportingPlayer = null;
                if (atColony != null)
                {
                    supportingPlayer = atColony.ControllingPlayer;
                }

                foreach (Ship s in f)
                {
                    int expense;
                    // A controller that matches the colony's controlling player selects the
                    // colony-specific upkeep.
                    if (s.ControlPlayer == supportingPlayer)
                    {
                        expense = atColony.Upkeep(s.Type, hasSupremeSupport[s.ControlPlayer.Index]);
                    }
                    else
                    {
                        expense = s.Type.BaseUpkeep;
                        if (hasSupremeSupport[s.ControlPlayer.Index])
                            expense = (int)((float)expense * supSupportFactor);
                    }

                    s.OwningPlayer.SpendMoney(ExpenseSummary.Category.ShipUpkeep, expense);

                    // The fighter type comes from the owner's best available type, not the
                    // controller's.
                    s.RegenerateFighters(bestFighter[s.OwningPlayer.Index]);
                }
            }
        }

        internal static void OnLoadGame(List<Ship> list, Stack<int> free)
        {
            shipList = list;
            freeIndices = free;
        }

        #endregion
        #region Groupers

        /// <summary>
        /// Ships group when they share fleet and type, and either both carry nothing or x's cargo
        /// Equals y's.
        /// </summary>
        public static bool DefaultGrouper(Ship x, Ship y)
        {
            return x.Fleet == y.Fleet && x.Type == y.Type && ((x.Cargo == null && y.Cargo == null) || (x.Cargo != null && x.Cargo.Equals(y.Cargo)));
        }

        public static bool GroupIgnoreCargo(Ship x, Ship y)
        {
            return x.Fleet == y.Fleet && x.Type == y.Type;
        }

        /// <summary>
        /// Same test as DefaultGrouper, but it matches the controlling player instead of the fleet.
        /// </summary>
        public static bool CustomBattleGrouper(Ship x, Ship y)
        {
            return x.ControlPlayer == y.ControlPlayer && x.Type == y.Type && ((x.Cargo == null && y.Cargo == null) || (x.Cargo != null && x.Cargo.Equals(y.Cargo)));
        }

        public static bool FinderGrouper(Ship x, Ship y)
        {
            return x.Type == y.Type;
        }
        #endregion
        #region Starting Ship Utility Functions
        /// <summary>
        /// Starts a carrier full, with FighterCarrier level + 1 fighters of the owner's best
        /// producible type (a level-2 carrier gets 3). With no producible fighter type it starts
        /// empty.
        /// </summary>
        private void AddFighters()
        {
            // find default choice, based on available fighter types
            ShipType bestFighterType = FindBestFighterType(OwningPlayer);
            if (bestFighterType == null)
                return;

            CarriedShips.Add(bestFighterType, this.Type.Level(CapabilityType.FighterCarrier) + 1);
        }

        /// <summary>
        /// Picks the producible fighter with the highest Fighter level. Because the comparison is
        /// strict, the earliest type in ShipType.Types wins a tie. Returns null if the player can
        /// build no fighter.
        /// </summary>
        public static ShipType FindBestFighterType(Player p)
        {
            int bestFighLevel = -1;
            ShipType bestFighterType = null;
            foreach (ShipType st in ShipType.Types)
            {
                if (st.Has(CapabilityType.Fighter) && st.Level(CapabilityType.Fighter) > bestFighLevel && st.ProductionRequirements.Met(p))
                {
                    bestFighterType = st;
                    bestFighLevel = st.Level(CapabilityType.Fighter);
                }
            }
            return bestFighterType;
        }

        /// <summary>
        /// Below capacity (FighterCarrier level + 1), adds up to FighterRegeneration level + 1
        /// fighters of ft, stopping at capacity. A level-2 carrier holding 1 fighter with
        /// regeneration level 0 gains 1 per turn and is full after two turns. At capacity, each
        /// call swaps one fighter of any other type for ft, so the count stays at capacity.
        /// </summary>
        private void RegenerateFighters(ShipType ft)
        {
            if (!this.Type.Has(CapabilityType.FighterCarrier))
                return;
            if (ft == null)
                return;

            int capacity = this.Type.Level(CapabilityType.FighterCarrier) + 1;
            if (this.CarriedShips.TotalCount < capacity)
            {
                int limit = this.Type.Level(CapabilityType.FighterRegeneration) + 1;
                // ft is never null here.
                for (; limit > 0 && this.CarriedShips.TotalCount < capacity; limit--)
                {
                    this.CarriedShips.Add(ft, 1);
                }
            }
            else
            {
                // if we have maximum fighters, try to replace old ones with new type
                foreach (ShipType st in this.CarriedShips)
                {
                    if (st != ft)
                    {
                        this.CarriedShips.Add(ft, 1);
                        this.CarriedShips.Remove(st, 1);
                        break;
                    }
                }
            }
        }
        #endregion
        #region Data

        private ShipType _type;

        private Player creatingPlayer;
        private Player owningPlayer;
        private Player controlPlayer;
        private Fleet fleet;
        private SPos pos;
        private SPos destination;
        
        private Ship nextShip;
        
        private CargoItem _cargo;
        
        private bool _taggedToDestroy = false;
        private int _index;
        private bool _aiAllocated = false;
        private bool _aiUnloading = false;

        /// <summary>
        /// Null until InitShips or OnLoadGame assigns it.
        /// </summary>
        private static List<Ship> shipList = null;
        private static Stack<int> freeIndices;
        #endregion
    }

}

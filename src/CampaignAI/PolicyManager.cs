/*
 * Puts money-like values on population, cargo, ships, fleets, defences, ground units and colonies
 * for the campaign AI. Most of the ship figures come from static tables that the static
 * constructor builds once. A raw power is worked out per ship type, role category and speed band.
 * Those powers are then scaled into construction-cost units by one least-squares ratio per
 * category and band. The best value for money per role is also picked out. Callers then read these
 * tables through the Get… methods, almost always at the slow band, which applies to every speed.
 */
using System;
using System.IO;
using Cydato;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.Campaign;
using static Armada2526.CoreTypes.MilitaryProductionItem;

namespace Armada2526.CampaignAI {
    internal class PolicyManager {
        /// <summary>
        /// Runs once, before first use, and sizes every table by ShipType.Types.Count at that
        /// moment, so the ship types must already be loaded. The calls must stay in this order.
        /// Thresholds feed the raw powers, the raw powers feed both the best-value pick and the
        /// money scaling, and the money table feeds the best-in-area arrays.
        /// </summary>
        static PolicyManager() {
            SetSpeedCategories();
            CalcStaticShipPowers();
            FindBestValueShipsInCategory();
            CalcStaticShipPowerAsMoney();
            CalculateBestValueInArea();
        }
        #region Update methods
        public void DoTurn() {
            CalcShipBuildPriorities();
        }
        #endregion
        #region Population values
        /// <summary>
        /// Linear in lookahead at 10 per unit per turn, so a lookahead of 5 values each unit of
        /// population at 50.
        /// </summary>
        public static float GetValueOfPopulation(int lookAhead) {
            return GetBasePopulationValue() * lookAhead;
        }
        public static float GetBasePopulationValue() {
            return 10f;
        }
        #endregion
        #region Cargo values
        /// <summary>
        /// Population is priced through the lookahead-based population value. Ground units and
        /// defences are priced at construction cost times count, and any other cargo type counts as
        /// 0.
        /// </summary>
        public static float GetCargoValue(CargoItem ci, int num, int lookahead) {
            switch (ci.CargoType) {
                case CargoItem.ItemType.Population:
                    return num * GetValueOfPopulation(lookahead);
                case CargoItem.ItemType.GroundUnit:
                    return ci.GroundUnit.ConstructionCost * num;
                case CargoItem.ItemType.Defence:
                    return ci.Defence.ConstructionCost * num;
                default:
                    return 0f;
            }
        }
        #endregion
        #region TotalFleetPower
        /// <summary>
        /// For a ship that can carry troops, the air-to-air value is capped one below its transport
        /// value. For example, an air value of 80 with a transport value of 50 gives 49, so such a
        /// ship never ranks higher as escort than as transport.
        /// </summary>
        public static float GetValueAsEscort(Ship s) {
            ShipType st = s.Type;
            float effAir = GetValueAsAirToAir(s);
            if (st.TransportCapacity > 0) {
                float effTransport = GetValueAsTransport(s);
                if (effAir > effTransport - 1)
                    effAir = effTransport - 1;
            }

            return effAir;
        }
        /// <summary>
        /// Every transport-capable ship has a raw transport power of 1. This lookup therefore
        /// returns the same category-wide scaling ratio for all of them, and 0 for ships that
        /// cannot carry troops.
        /// </summary>
        public static float GetValueAsTransport(Ship s) {
            return shipPowerAsValue[s.Type.Index, (int)ShipCategory.Transport, (int)ShipSpeedCategory.Slow];
        }
        public static float GetValueAsAirToAir(Ship s) {
            return shipPowerAsValue[s.Type.Index, (int)ShipCategory.AirAttack, (int)ShipSpeedCategory.Slow];
        }
        /// <summary>
        /// Unlike the Get…Value methods, this is the raw sum of attack and defence, not scaled into
        /// cost units.
        /// </summary>
        public static float GetRawStrengthAirToAir(Ship s) {
            return (s.Type.Attack + s.Type.Defence);
        }
        public static float GetValueAsGroundAttack(Ship s) {
            return shipPowerAsValue[s.Type.Index, (int)ShipCategory.GroundAttack, (int)ShipSpeedCategory.Slow];
        }
        /// <summary>
        /// A ship is not counted as a warship if both its attack and its ground attack are 2 or
        /// less, or if its transport capacity is exactly 1.
        /// </summary>
        public static bool IsWarship(Ship s) {
            ShipType st = s.Type;
            if (st.Attack <= 2 && st.GroundAttack <= 2)
                return false;
            if (st.TransportCapacity == 1)
                return false;
            return true;
        }
        #endregion
        #region ShipTypeValues
        /// <summary>
        /// Raw power indexed by ship type index, category and speed band. It is zero in every band
        /// whose speed threshold the ship does not reach.
        /// </summary>
        private static float[, ,] shipCategoryPower;
        /// <summary>
        /// The locals are ints, so the averaging below uses integer division before the result is
        /// widened to float. For example, ground attack 5 with defence 4 gives (5 + 4) / 2 = 4, not
        /// 4.5. Capability-gated categories return 0 whenever the capability is absent.
        /// </summary>
        public static float GetShipTypePower(ShipType st, ShipCategory cat) {
            int groundAttack = st.GroundAttack;
            int airAttack = st.Attack;
            int defence = st.Defence;
            switch (cat) {
                case ShipCategory.GroundAttack:
                    Utils.ClampMax(ref defence, groundAttack * 2);
                    return (groundAttack + defence) / 2;
                case ShipCategory.AirAttack:
                    Utils.ClampMax(ref defence, airAttack);
                    return (3 * airAttack + defence) / 4;
                case ShipCategory.AirCombat:
                    Utils.ClampMax(ref airAttack, defence * 2);
                    Utils.ClampMax(ref defence, airAttack * 2);
                    return (airAttack + defence) / 2;
                case ShipCategory.AssaultShip:
                    if (!st.Has(CapabilityType.AssaultShip))
                        return 0;
                    return groundAttack + defence;
                case ShipCategory.AsteroidAttack:
                    if (!st.Has(CapabilityType.RoidRoller))
                        return 0;
                    return 1;
                case ShipCategory.BaseShip:
                    if (!st.Has(CapabilityType.BaseShip))
                        return 0;
                    return 1;
                case ShipCategory.Carrier:
                    if (!st.Has(CapabilityType.FighterCarrier))
                        return 0;
                    // With both levels at 0 this gives 1 + 3 * 1 = 4, so each regeneration level
                    // weighs three times as much as a carrier level.
                    return st.Level(CapabilityType.FighterCarrier) + 1 + 3 * (st.Level(CapabilityType.FighterRegeneration) + 1);
                case ShipCategory.CarrierGroundAttack:
                    return 0;
                case ShipCategory.Infector:
                    if (!st.Has(CapabilityType.ContaminationAttack))
                        return 0;
                    return defence;
                case ShipCategory.Psychic:
                    if (!st.Has(CapabilityType.PsiBoost))
                        return 0;
                    return st.Level(CapabilityType.PsiBoost) + 1;
                case ShipCategory.StandOffAirAttack:
                    // Only projectile weapons with range above 25000 count. Their attack values
                    // are summed, so a ship with none scores 0.
                    int standOffAirAttack = 0;
                    foreach (Weapon mpi in st.Weapons) {
                        ProjectileWeaponType pw = mpi.Type as ProjectileWeaponType;
                        if (pw != null && pw.Range > 25000)
                            standOffAirAttack += mpi.Attack;
                    }
                    return standOffAirAttack;
                case ShipCategory.StandOffGroundAttack:
                    int standOffGroundAttack = 0;
                    foreach (Weapon mpi in st.Weapons) {
                        ProjectileWeaponType pw = mpi.Type as ProjectileWeaponType;
                        if (pw != null && pw.Range > 25000)
                            standOffGroundAttack += mpi.GroundAttack;
                    }
                    return standOffGroundAttack;
                case ShipCategory.Transport:
                    if (st.TransportCapacity == 0)
                        return 0;
                    return 1;
                case ShipCategory.Spore:
                    if (!st.Has(CapabilityType.SporeAttack))
                        return 0;
                    return defence;
                case ShipCategory.ScanShip:
                    if (!st.Has(CapabilityType.Scan))
                        return 0;
                    return st.Level(CapabilityType.Scan) + 1;
                case ShipCategory.Jamming:
                    if (!st.Has(CapabilityType.Jamming))
                        return 0;
                    return st.Level(CapabilityType.Jamming) + 1;
                default:
                    return 0f;
            }
        }
        /// <summary>
        /// Reads the cost-scaled table. Entries stay 0 for categories and bands where no ship type
        /// had any power.
        /// </summary>
        public static float GetShipPowerValue(ShipType st, ShipCategory cat, ShipSpeedCategory sp) {
            return shipPowerAsValue[st.Index, (int)cat, (int)sp];
        }
        #endregion
        #region FleetValue
        /// <summary>
        /// The best of the air-combat, air-attack, carrier and stand-off air values in the slow
        /// band, precomputed by CalculateBestValueInArea.
        /// </summary>
        public static float GetMaxAirCombatValue(ShipType st) {
            return bestAirToAirValue[st.Index];
        }
        public static float GetMaxGroundAttackValue(ShipType st) {
            return bestGroundAttackValue[st.Index];
        }
        /// <summary>
        /// Sums construction cost only, with no adjustment for role or speed.
        /// </summary>
        public static float GetFleetValue(Fleet f) {
            float fleetValue = 0f;
            foreach (Ship ship in f)
                fleetValue += ship.Type.ConstructionCost;
            return fleetValue;
        }
        public static float GetValueAsGroundAttack(Fleet f) {
            float power = 0f;
            foreach (Ship ship in f)
                power += GetValueAsGroundAttack(ship);
            return power;
        }
        public static float GetValueAsAirToAir(Fleet f) {
            float power = 0f;
            foreach (Ship ship in f)
                power += GetValueAsAirToAir(ship);
            return power;
        }
        #endregion
        #region ColonyValue
        #region Defence
        public static float ColonyDefenceValue(Colony c) {
            float defenceValue = 0f;
            foreach (DefenceType type in c.Defences)
                defenceValue += GetValueOfDefence(type) * c.Defences.GetCount(type);
            return defenceValue;
        }
        /// <summary>
        /// Defence is weighted 5, and only the first weapon's attack counts, weighted 7. For
        /// example, defence 10 with a first weapon of attack 20 gives 50 + 140 = 190. A fighter
        /// carrier adds 1000, and jamming adds 500 per level plus one.
        /// </summary>
        public static float GetValueOfDefence(DefenceType dt) {
            float effective = dt.Defence * 5;
            if (dt.Weapons.Count > 0)
                effective += dt.Weapons[0].Attack * 7;
            if (dt.Has(CapabilityType.FighterCarrier))
                effective += 1000;
            if (dt.Has(CapabilityType.Jamming))
                effective += (dt.Level(CapabilityType.Jamming) + 1) * 500;
            return effective;
        }
        #endregion
        #region GroundUnits
        public static float ColonyGroundUnitValue(Colony c) {
            float val = 0f;
            foreach (GroundUnitType type in c.GroundUnits)
                val += GetValueOfGroundUnit(type) * c.GroundUnits.GetCount(type);
            return val;
        }
        /// <summary>
        /// Attack and defence are weighted equally. For example, ground attack 3 with defence 4
        /// gives 42.
        /// </summary>
        public static float GetValueOfGroundUnit(GroundUnitType gt) {
            return (gt.GroundAttack + gt.Defence) * 6;
        }
        #endregion
        /// <summary>
        /// For approximations we'll value the colony as the facilities + pop + build queues
        /// Everything else can be valued if and only if we KNOW it of course
        /// </summary>
        public static float ValueOfColony(Colony c) {
            // Requires a controlling player with an AI player, because the lookahead comes from
            // that AI's strategy.
            Player p = c.ControllingPlayer;
            int lookAhead = p.AIPlayer.GlobalDirector.Strategy.Lookahead;
            float val = GetValueOfPopulation(lookAhead) * c.TotalPopulation;
            // The projected growth over the lookahead is valued at half the rate of existing
            // population.
            float growth = Rules.CalcGrowthOverTime(lookAhead, c.LargestRace, c.TotalPopulation, c.GetHabitability(c.LargestRace), c.MaximumPopulation, c.Pollution, c.GetGrowthModifier(c.LargestRace));
            val += GetValueOfPopulation(lookAhead) * (growth / 2);
            foreach (Facility fac in c.Facilities)
                val += fac.TotalCostToBuild();
            // Only paid-for queue items are counted, and defence items are left out.
            foreach (ProductionQueue pq in c.ProductionQueueList)
                foreach (ProductionQueueItem pqi in pq)
                    if (pqi.PaidFor && pqi.Item.Category != ProductionItem.ProductionCategory.Defence)
                        val += pqi.Cost;
            return val;
        }
        /// <summary>
        /// The player argument is not used. The value always follows the colony's own controlling
        /// player.
        /// </summary>
        public static float ValueOfColony(Colony c, Player p) {
            return ValueOfColony(c);
        }
        #endregion

        #region ShipBuilding Decisions
        public delegate float ShipValuer(Ship s);

        void CalcShipBuildPriorities() {
            for (ShipCategory cat = ShipCategory.GroundAttack; cat < ShipCategory.Num; cat++) {
                for (int i = 0; i < 3; i++) {
                    
                }
            }
        }

        /// <summary>
        /// A ship keeps its category power in every band whose threshold its speed meets. For
        /// example, speed 5 gets slow and normal entries, and fast is 0.
        /// </summary>
        private static void CalcStaticShipPowers() {
            shipCategoryPower = new float[ShipType.Types.Count, (int)ShipCategory.Num, 3];
            foreach (ShipType st in ShipType.Types) {
                int index = st.Index;
                for (ShipCategory cat = ShipCategory.GroundAttack; cat < ShipCategory.Num; cat++) {
                    float val = GetShipTypePower(st, cat);
                    for (int j = 0; j < 3; j++) {
                        if (st.Speed >= speedThresholds[j])
                            shipCategoryPower[index, (int)cat, j] = val;
                        else
                            shipCategoryPower[index, (int)cat, j] = 0f;
                    }
                }
            }
        }

        private static float[, ,] shipPowerAsValue;
        /// <summary>
        /// For each category and band, the ratio is sum(power × cost) / sum(power²). This is the
        /// least-squares factor that best maps power onto construction cost. For example, powers 2
        /// and 4 with costs 100 and 300 give 1400 / 20 = 70, so the values become 140 and 280.
        /// </summary>
        private static void CalcStaticShipPowerAsMoney() {
            shipPowerAsValue = new float[ShipType.Types.Count, (int)ShipCategory.Num, 3];
            for (ShipCategory cat = ShipCategory.GroundAttack; cat < ShipCategory.Num; cat++) {
                for (int j = 0; j < 3; j++) {
                    float v1 = 0;
                    float v2 = 0;
                    foreach (ShipType st in ShipType.Types) {
                        float val = shipCategoryPower[st.Index, (int)cat, j];
                        v1 += val * val;
                        v2 += val * st.ConstructionCost;
                    }
                    // When no type has power here, the ratio would divide by zero. The entries are
                    // left at their default of 0 instead.
                    if (v1 != 0) {
                        float ratio = v2 / v1;
                        foreach (ShipType st in ShipType.Types) {
                            float strengthInCategory = ratio * shipCategoryPower[st.Index, (int)cat, j];
                            shipPowerAsValue[st.Index, (int)cat, j] = strengthInCategory;
                        }
                    }
                }
            }
        }
        static ShipType[,] bestValueShipTypeInCategory;
        /// <summary>
        /// Ranks ship types by raw power per unit of construction cost and skips zero-cost types.
        /// Only a strictly larger ratio replaces the current pick, so ties keep the earlier type. A
        /// slot stays null when no type has positive power.
        /// </summary>
        private static void FindBestValueShipsInCategory() {
            bestValueShipTypeInCategory = new ShipType[(int)ShipCategory.Num, 3];
            for (ShipCategory cat = ShipCategory.GroundAttack; cat < ShipCategory.Num; cat++) {
                for (int j = 0; j < 3; j++) {
                    float bestVal = 0f;
                    ShipType best = null;
                    foreach (ShipType st in ShipType.Types) {
                        if (st.ConstructionCost != 0) {
                            float val = shipCategoryPower[st.Index, (int)cat, j] / st.ConstructionCost;
                            if (val > bestVal) {
                                bestVal = val;
                                best = st;
                            }
                        }
                    }
                    bestValueShipTypeInCategory[(int)cat, j] = best;
                }
            }
        }
        static float[] bestAirToAirValue;
        static float[] bestGroundAttackValue;
        /// <summary>
        /// Indexes the tables directly by loop position, which requires each ShipType.Index to lie
        /// in 0..Count-1. All values are taken from the slow band, whose threshold is 0.
        /// </summary>
        private static void CalculateBestValueInArea() {
            bestAirToAirValue = new float[ShipType.Types.Count];
            bestGroundAttackValue = new float[ShipType.Types.Count];

            for (int i = 0; i < ShipType.Types.Count; i++) {
                // Despite its name, this first holds the air-combat value for the air-to-air
                // maximum. It is reused for ground attack further down.
                float groundAttackV = shipPowerAsValue[i, (int)ShipCategory.AirCombat, (int)ShipSpeedCategory.Slow];
                float airAttackV = shipPowerAsValue[i, (int)ShipCategory.AirAttack, (int)ShipSpeedCategory.Slow];
                float carrierV = shipPowerAsValue[i, (int)ShipCategory.Carrier, (int)ShipSpeedCategory.Slow];
                float standOffV = shipPowerAsValue[i, (int)ShipCategory.StandOffAirAttack, (int)ShipSpeedCategory.Slow];
                float best = Math.Max(groundAttackV, Math.Max(airAttackV, Math.Max(carrierV, standOffV)));
                bestAirToAirValue[i] = best;

                groundAttackV = shipPowerAsValue[i, (int)ShipCategory.GroundAttack, (int)ShipSpeedCategory.Slow];
                // The carrier ground-attack category always has raw power 0, so this term is 0.
                airAttackV = shipPowerAsValue[i, (int)ShipCategory.CarrierGroundAttack, (int)ShipSpeedCategory.Slow];
                standOffV = shipPowerAsValue[i, (int)ShipCategory.StandOffGroundAttack, (int)ShipSpeedCategory.Slow];
                best = Math.Max(groundAttackV, Math.Max(airAttackV, standOffV));
                bestGroundAttackValue[i] = best;
            }
        }
        private static int[] speedThresholds;
        /// <summary>
        /// The speed band enum values serve as indexes into a three-slot array, so they must lie in
        /// 0..2.
        /// </summary>
        private static void SetSpeedCategories() {
            speedThresholds = new int[3];
            speedThresholds[(int)ShipSpeedCategory.Slow] = 0;
            speedThresholds[(int)ShipSpeedCategory.Normal] = 4;
            speedThresholds[(int)ShipSpeedCategory.Fast] = 6;
        }
        #endregion

        #region PolicyDisclosing
        /// <summary>
        /// Writes one block per speed band, fast first, then slow. Each row is the type ID followed
        /// by one raw power per category, with one decimal place and a trailing comma.
        /// </summary>
        public static void ReportShipPowers(StreamWriter tw) {
            for (int i = 2; i >= 0; i--) {
                string cat = i == 2 ? "Fast" : (i == 1 ? "Normal" : "Slow");
                tw.WriteLine(cat);
                foreach (ShipType st in ShipType.Types) {
                    string msg = st.ID + ",";
                    for (int j = 0; j < (int)ShipCategory.Num; j++) {
                        msg += String.Format("{0:F1},", shipCategoryPower[st.Index, j, i]);
                    }
                    tw.WriteLine(msg);
                }
                tw.WriteLine("");
            }
        }
        /// <summary>
        /// Uses the same layout as ReportShipPowers but with cost-scaled values. It then adds a
        /// best-value table with one row per category and band, and the ID is left empty where no
        /// type was picked.
        /// </summary>
        public static void ReportShipPowerAsMoney(StreamWriter tw) {
            for (int i = 2; i >= 0; i--) {
                string cat = i == 2 ? "Fast" : (i == 1 ? "Normal" : "Slow");
                tw.WriteLine(cat);
                foreach (ShipType st in ShipType.Types) {
                    string msg = st.ID + ",";
                    for (int j = 0; j < (int)ShipCategory.Num; j++)
                        msg += String.Format("{0:F1},", shipPowerAsValue[st.Index, j, i]);
                    tw.WriteLine(msg);
                }
                tw.WriteLine("");
            }
            tw.WriteLine("");
            tw.WriteLine("");
            tw.WriteLine("Best Value In Category");
            for (int i = 2; i >= 0; i--) {
                string cat = i == 2 ? "Fast" : (i == 1 ? "Normal" : "Slow");
                for (int j = 0; j < (int)ShipCategory.Num; j++) {
                    string msg = ((ShipCategory)j).ToString() + "," + cat + ",";
                    ShipType st = bestValueShipTypeInCategory[j, i];
                    if (st != null)
                        msg += st.ID;
                    tw.WriteLine(msg);
                }
            }
        }
        #endregion
    }
}

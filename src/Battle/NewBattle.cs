/*
 * Loads a custom battle scenario from XML into public fields and writes the same layout back out.
 * The fields cover location, difficulty and time settings, point and tech limits, and players with
 * their ships, capabilities and technology. The constructor reads in a fixed order: the location
 * element, then optional Settings and Selection, then one Player element per side, each holding
 * Item, Capability and TechItem children. Ships are created per player as they are read, while
 * defences and ground units from all players are pooled and, once the file is closed, placed in
 * one colony owned by the primary defender. WriteToXml emits the same order, so a written file can
 * be read back by the constructor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml;

using Cydato;

using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using static Armada2526.Campaign.NewGame;

namespace Armada2526.Battle
{
    class NewBattle
    {
        // settings and scenario information
        public Player primaryAttacker;
        /// <summary>
        /// The first player read without Attacker true; it owns the colony built from the pooled
        /// defences and ground units, and is the only player under whose element those are written
        /// back.
        /// </summary>
        public Player primaryDefender;

        /// <summary>
        /// Every ship of every player, one object per unit; WritePlayer picks out a player's ships
        /// by ControlPlayer.
        /// </summary>
        public List<Ship> ships = new List<Ship>();

        /// <summary>
        /// Stays null unless the loaded file listed at least one defence or ground unit.
        /// </summary>
        public Colony colony;
        public bool campaignBattle;

        public SPos pos;
        public Star.PlanetType planetType;
        public Star.StarType starType;

        /// <summary>
        /// All players in file order; each Player is given its index in this list as it is created.
        /// </summary>
        public List<Player> players = new List<Player>();
        /// <summary>
        /// Subset of players; any player not in this list is written with Attacker False and so
        /// reloads as a defender.
        /// </summary>
        public List<Player> attackers = new List<Player>();

        /// <summary>
        /// Used unless a Selection element overrides it.
        /// </summary>
        public int TechLimit = 7;
        public int PointLimitAttacker;
        public int PointLimitDefender;

        public bool TimeLimit = true;
        public bool Deploy;

        public bool ControlAttacker;
        public Game.Difficulty Difficulty = Game.Difficulty.Normal;

        public NewBattle()
        {
        }

        /// <summary>
        /// Throws DataLoadingException for an unknown star, planet, faction, cargo or item type; a
        /// missing ForceDeploy, TimeLimit, point, TechLimit, Number or Level attribute makes
        /// bool.Parse or int.Parse throw instead.
        /// </summary>
        public NewBattle(string fileName)
        {
            ProductionItemCollection<DefenceType> defences = null;
            ProductionItemCollection<GroundUnitType> groundUnits = null;

            XmlReader xr = DataManager.OpenXMLReader(fileName);

            xr.ReadStartElement("CustomBattle");

            // Star and planet are read from the first element after the root whatever its name;
            // WriteLocation puts them on a Location element, and an empty or missing attribute
            // leaves the type null.
            DataManager.ReadToNextStartElement(xr);
            string sstar = xr.GetAttribute("Star");
            if (sstar != null && sstar != "")
            {
                Star.StarType star = Star.StarType.GetFromID(sstar);
                if (star == null)
                    throw new DataManager.DataLoadingException(StringDB.LOC[1600] + sstar, xr);
                starType = star;
            }
            string splanet = xr.GetAttribute("Planet");
            if (splanet != null && splanet != "")
            {
                Star.PlanetType planet = Star.PlanetType.Get(splanet);
                if (planet == null)
                    throw new DataManager.DataLoadingException(StringDB.LOC[1601] + splanet, xr);
                planetType = planet;
            }

            // Read steps off the location element so the next start element can be tested for
            // Settings; IsStartElement skips whitespace before testing.
            xr.Read();
            if (xr.IsStartElement("Settings"))
            {
                string s = xr.GetAttribute("Difficulty");
                // The difficulty is matched by enum name across the range Easy to VeryHard, so
                // this relies on those values being in ascending order. A missing or unknown name
                // leaves the existing value, Normal by default.
                for (Game.Difficulty di = Game.Difficulty.Easy; di <= Game.Difficulty.VeryHard; ++di)
                {
                    if (di.ToString() == s)
                    {
                        this.Difficulty = di;
                        break;
                    }
                }
                // bool.Parse accepts the True and False that WriteSettings writes, in any letter
                // case.
                Deploy = bool.Parse(xr.GetAttribute("ForceDeploy"));
                TimeLimit = bool.Parse(xr.GetAttribute("TimeLimit"));
                xr.Read();
            }

            if (xr.IsStartElement("Selection"))
            {
                PointLimitAttacker = int.Parse(xr.GetAttribute("AttackerPoints"));
                PointLimitDefender = int.Parse(xr.GetAttribute("DefenderPoints"));
                TechLimit = int.Parse(xr.GetAttribute("TechLimit"));
                xr.Read();
            }

            // Skips any other nodes up to the first Player element.
            while (!xr.IsStartElement("Player"))
                xr.Read();

            while (xr.IsStartElement("Player"))
            {
                string facName = xr.GetAttribute("Faction");
                // A faction matches by ID, FullName or ShortName; if several match, List.Find
                // returns the first in Faction.Factions.
                Faction fac = Faction.Factions.Find(delegate(Faction x) { return x.ID == facName || x.FullName == facName || x.ShortName == facName; });
                if (fac == null)
                    throw new DataManager.DataLoadingException(StringDB.LOC[1602] + facName, xr);

                // A missing Attacker or Human attribute defaults to false, making the player an
                // AI-controlled defender.
                bool attacker = false, human = false;
                string sattack = xr.GetAttribute("Attacker");
                if (sattack != null)
                    attacker = bool.Parse(sattack);
                string shuman = xr.GetAttribute("Human");
                if (shuman != null)
                    human = bool.Parse(shuman);

                // The index is the count before adding, so the first player gets 0 and the second
                // 1.
                Player p = new Player(
                    new NewPlayer() { aiPlayer = !human, faction = fac },
                    this.players.Count);
                this.players.Add(p);
                if (attacker)
                {
                    this.attackers.Add(p);
                    if (this.primaryAttacker == null)
                        this.primaryAttacker = p;
                }
                else
                {
                    if (primaryDefender == null)
                        primaryDefender = p;
                }
                bool itemProcess = DataManager.ReadToNextStartElement(xr);
                while (itemProcess)
                {
                    // Type IDs are tried as ship, then defence, then ground unit, so an ID found
                    // among ship types never reaches the other two lists.
                    if (xr.Name == "Item")
                    {
                        string iName = xr.GetAttribute("Type");
                        int number = int.Parse(xr.GetAttribute("Number"));
                        var st = ShipType.Types.Find(delegate(ShipType x) { return x.ID == iName; });
                        if (st != null)
                        {
                            GroundUnitType cargoType = null;
                            string cargoName = xr.GetAttribute("Cargo");
                            if (cargoName != null)
                            {
                                cargoType = GroundUnitType.Types.Find(delegate(GroundUnitType x) { return x.ID == cargoName; });
                                if (cargoType == null)
                                    throw new DataManager.DataLoadingException(StringDB.LOC[1603] + cargoName, xr);
                            }
                            // Number 3 creates three separate Ship objects, each with its own
                            // CargoItem when Cargo is given; zero or a negative number creates
                            // none.
                            for (int i = 0; i < number; i++)
                            {
                                Ship s = new Ship(st, p, this.pos);
                                if (cargoType != null)
                                    s.Cargo = new CargoItem(cargoType);
                                this.ships.Add(s);
                            }
                        }
                        else
                        {
                            var defence = DefenceType.Types.Find(delegate(DefenceType x) { return x.ID == iName; });
                            if (defence != null)
                            {
                                // These collections are shared across players, so a defence listed
                                // under an attacker still ends up in the primary defender's
                                // colony.
                                if (defences == null)
                                    defences = new ProductionItemCollection<DefenceType>();
                                defences.Add(defence, number);
                            }
                            else
                            {
                                var unit = GroundUnitType.Types.Find(delegate(GroundUnitType x) { return x.ID == iName; });
                                if (unit != null)
                                {
                                    if (groundUnits == null)
                                        groundUnits = new ProductionItemCollection<GroundUnitType>();
                                    groundUnits.Add(unit, number);
                                }
                                else
                                {
                                    throw new DataManager.DataLoadingException(StringDB.LOC[1604] + iName, xr);
                                }
                            }
                        }
                    }
                    else if (xr.Name == "Capability")
                    {
                        string capname = xr.GetAttribute("Name");
                        CapabilityType ct = CapabilityType.StringToType(capname);
                        // An unknown name is reported through Trace.Assert and, if execution
                        // continues, the entry is skipped.
                        Trace.Assert(ct != null, StringDB.LOC[1605] + capname);
                        if (ct != null)
                        {
                            Trace.Assert(ct.SuitableForPlayer, "Capability " + ct.Name + " not suitable for player");
                            int level = int.Parse(xr.GetAttribute("Level"));
                            p.Capabilities.Add(new Capability(ct, level));
                        }
                    }
                    else if (xr.Name == "TechItem")
                    {
                        string itemName = xr.GetAttribute("Item");
                        TechnologyItem ti = TechnologyItem.IDToItem(itemName);
                        Trace.Assert(ti != null, "Unknown tech item " + itemName);
                        if (ti != null)
                        {
                            // Technology from the file is recorded as a starting invention.
                            p.AddTechnology(ti, Player.InventionRecord.InventionMethod.Start);
                        }
                    }

                    // Read steps past the current child, and the loop continues while
                    // ReadToNextStartElement reports another start element.
                    xr.Read();
                    itemProcess = DataManager.ReadToNextStartElement(xr);
                }
                // Steps past the end of the Player element and on to the next start element; the
                // outer loop stops once that element is not a Player.
                xr.Read();
                DataManager.ReadToNextStartElement(xr);
            }

            DataManager.CloseXMLReader(xr);

            // Built only after every player is read, so pooled items from all Player elements land
            // in one colony; if no player was a defender, primaryDefender is still null here.
            if (defences != null || groundUnits != null)
            {
                colony = new Colony(primaryDefender, pos, false);
                if (defences != null)
                    foreach (DefenceType d in defences)
                        colony.Defences.Add(d, defences.GetCount(d));
                if (groundUnits != null)
                    foreach (GroundUnitType gr in groundUnits)
                        colony.GroundUnits.Add(gr, groundUnits.GetCount(gr));
                // When the file named no planet, a battle with a colony falls back to the default
                // battle planet type.
                if (planetType == null)
                    planetType = Star.PlanetType.DefaultBattlePlanetType;
            }
        }

        /// <summary>
        /// Writes in the order the constructor reads: location, Settings, Selection, then players
        /// in list order, so index and primary roles match on reload.
        /// </summary>
        public virtual void WriteToXml(XmlWriter xw)
        {
            WritePreamble(xw);
            WriteLocation(xw);
            WriteSettings(xw);
            WriteSelection(xw);

            foreach (Player p in players)
                WritePlayer(xw, p);

            WriteEndText(xw);
        }

        /// <summary>
        /// Closes the CustomBattle element opened by WritePreamble, so the two must bracket all
        /// other writes.
        /// </summary>
        private void WriteEndText(XmlWriter xw)
        {
            xw.WriteEndElement();
            xw.WriteEndDocument();
        }
        private void WritePreamble(XmlWriter xw)
        {
            xw.WriteStartDocument();
            xw.WriteStartElement("CustomBattle");
        }

        private void WritePlayer(XmlWriter xw, Player p)
        {
            xw.WriteStartElement("Player");
            xw.WriteAttributeString("Faction", p.Faction.ID);
            xw.WriteAttributeString("Attacker", attackers.Contains(p).ToString());
            xw.WriteAttributeString("Human", p.Human.ToString());

            List<Ship> psh = new List<Ship>(Utils.Filter<Ship>(
                ships, new Cydato.Predicate<Ship>(delegate(Ship x) { return x.ControlPlayer == p; })));
            // Each group becomes one Item whose Type and Cargo come from the group's first ship; a
            // group of four ships is written as Number 4 and reloads as four ships of that first
            // ship's type and cargo.
            List<List<Ship>> shi = Utils.Group<Ship>(psh, new Matches<Ship>(Ship.DefaultGrouper));
            foreach (List<Ship> ls in shi)
            {
                xw.WriteStartElement("Item");
                xw.WriteAttributeString("Type", ls[0].Type.ID);
                xw.WriteAttributeString("Number", ls.Count.ToString());
                if (ls[0].Cargo != null)
                    xw.WriteAttributeString("Cargo", ls[0].Cargo.GroundUnit.ID);
                xw.WriteEndElement();
            }
            // Colony items go under the primary defender only; players are written in list order,
            // so on reload the same player is again the first defender and the items are pooled
            // back into its colony.
            if (colony != null && primaryDefender == p)
            {
                foreach (DefenceType d in colony.Defences)
                {
                    xw.WriteStartElement("Item");
                    xw.WriteAttributeString("Type", d.ID);
                    xw.WriteAttributeString("Number", colony.Defences.GetCount(d).ToString());
                    xw.WriteEndElement();
                }
                foreach (GroundUnitType d in colony.GroundUnits)
                {
                    xw.WriteStartElement("Item");
                    xw.WriteAttributeString("Type", d.ID);
                    xw.WriteAttributeString("Number", colony.GroundUnits.GetCount(d).ToString());
                    xw.WriteEndElement();
                }
            }

            // Only technologies with at least one capability listed in CustomBattleCapabilities
            // are written; the constructor re-adds these as starting inventions.
            foreach (Player.InventionRecord i in p.Tech)
            {
                bool needsadded = false;
                foreach (Capability j in i.Item.Capabilities)
                {
                    if (CapabilityType.CustomBattleCapabilities.Contains(j.Ability))
                    {
                        needsadded = true;
                        break;
                    }
                }
                if (needsadded)
                {
                    xw.WriteStartElement("TechItem");
                    xw.WriteAttributeString("Item", i.Item.ID);
                    xw.WriteEndElement();
                }
            }

            xw.WriteEndElement();
        }

        protected void WriteLocation(XmlWriter xw)
        {
            xw.WriteStartElement("Location");
            // Null types are left out, and the constructor then leaves them null on reload.
            if (starType != null)
                xw.WriteAttributeString("Star", starType.ID);
            if (planetType != null)
                xw.WriteAttributeString("Planet", planetType.ID);
            xw.WriteEndElement();
        }

        protected void WriteSettings(XmlWriter xw)
        {
            xw.WriteStartElement("Settings");
            // Difficulty is written by enum name, which the constructor matches in its Easy to
            // VeryHard loop.
            xw.WriteAttributeString("Difficulty", Difficulty.ToString());
            xw.WriteAttributeString("TimeLimit", TimeLimit.ToString());
            xw.WriteAttributeString("ForceDeploy", Deploy.ToString());
            xw.WriteEndElement();
        }

        protected void WriteSelection(XmlWriter xw)
        {
            xw.WriteStartElement("Selection");
            xw.WriteAttributeString("AttackerPoints", PointLimitAttacker.ToString());
            xw.WriteAttributeString("DefenderPoints", PointLimitDefender.ToString());
            xw.WriteAttributeString("TechLimit", TechLimit.ToString());
            xw.WriteEndElement();
        }

        public static string defaultFileName = "Scenarios\\Battles\\CustomBattleDefault.xml";
        public static ShipType defaultShipType;
        public static int defaultShipNumber;
    }
}

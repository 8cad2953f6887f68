/*
 * Converts custom battle definitions between the NewBattle base data (players, ships, colony) and
 * an editable form made of four faction slots with per-slot item counts. Slots are 0 for the
 * primary attacker, 1 for the other attacker, 2 for the primary defender and 3 for the other
 * defender, and technologies are gathered per side. The file constructor fills the slots and lists
 * from a loaded battle. CreateNewBattle rebuilds players, ships, the colony and ship cargo from
 * them. Save writes the base data as indented XML.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Windows.Forms;

using Cydato;

using Armada2526.Campaign;
using Armada2526.CoreTypes;
using Armada2526.CoreGame;
using static Armada2526.Campaign.NewGame;
using SPos = Armada2526.CoreTypes.SPos;
using ItemType = Armada2526.CoreTypes.CargoItem.ItemType;
using Armada2526.Battle;


namespace Armada2526.FrontEnd
{
	/// <summary>
	/// Loadable data for custom battles. Only valid during parsing etc, for actual custom battles the
	/// SemiCustomBattleGame object contains this data
	/// </summary>
	class CustomBattleData : NewBattle
	{
		public string Name;
		/// <summary>
		/// Slots with no player stay null, and both CreateNewBattle loops skip or special-case
		/// them.
		/// </summary>
		public NewGame.NewPlayer[] Factions = new NewGame.NewPlayer[4];
		/// <summary>
		/// Ships, ground units carried as cargo, colony defences and colony ground units all share
		/// one list per slot, as item type plus count.
		/// </summary>
		public List<Pair<MilitaryProductionItem, int>>[] selectedItems = new List<Pair<MilitaryProductionItem, int>>[4];
		/// <summary>
		/// Index 0 holds attacker technologies and index 1 defender technologies, each listed once.
		/// </summary>
		public List<TechnologyItem>[] technologies = new List<TechnologyItem>[2];

		public CustomBattleData()
		{
		}

		public CustomBattleData(string fileName): base(fileName)
		{
			int i, j;
			for (i = 0; i < selectedItems.Length; ++i)
			{
				selectedItems[i] = new List<Pair<MilitaryProductionItem, int>>();
			}
			for (j = 0; j < technologies.Length; ++j)
			{
				technologies[j] = new List<TechnologyItem>();
			}

			foreach (Player p in players)
			{
				NewGame.NewPlayer unitPlayer = new NewGame.NewPlayer();
				unitPlayer.aiPlayer = p.AI;
				unitPlayer.faction = p.Faction;
				unitPlayer.SymbolSet = p.Symbols;

				int team = 0;
				if (attackers.Contains(p))
				{
					if (primaryAttacker == p)
						Factions[0] = unitPlayer;
					else
						Factions[1] = unitPlayer;
				}
				else
				{
					team = 1;
					if (primaryDefender == p)
						Factions[2] = unitPlayer;
					else
						Factions[3] = unitPlayer;
				}

				foreach (Player.InventionRecord inv in p.Tech)
				{
					if (!technologies[team].Contains(inv.Item))
					{
						technologies[team].Add(inv.Item);
					}
				}
			}

			// Each group becomes one entry taking its first ship's type and the group size, so
			// three grouped ships of one type give (type, 3); a carried ground unit is added with
			// the same count.
			List<List<Ship>> g = Utils.Group(ships, Ship.CustomBattleGrouper);
			foreach (List<Ship> l in g)
			{
				Player sp = l[0].ControlPlayer;
				// The slot is found by faction, so the first non-null slot with a matching faction
				// receives the items.
				int index = Array.FindIndex(Factions, delegate(NewPlayer x) { return x != null && x.faction == sp.Faction; });
				selectedItems[index].Add(new Pair<MilitaryProductionItem, int>(l[0].Type, l.Count));
				if (l[0].Cargo != null && l[0].Cargo.CargoType == ItemType.GroundUnit)
				{
					selectedItems[index].Add(new Pair<MilitaryProductionItem, int>(l[0].Cargo.GroundUnit, l.Count));
				}
			}

			// Colony defences and garrison units are credited to the primary defender's slot with
			// their stored counts.
			if (colony != null)
			{
				int index = Array.FindIndex(Factions, delegate(NewPlayer x) { return x != null && x.faction == primaryDefender.Faction; });
				foreach (DefenceType def in colony.Defences)
				{
					selectedItems[index].Add(new Pair<MilitaryProductionItem, int>(def, colony.Defences.GetCount(def)));
				}
				foreach (GroundUnitType gut in colony.GroundUnits)
				{
					selectedItems[index].Add(new Pair<MilitaryProductionItem, int>(gut, colony.GroundUnits.GetCount(gut)));
				}

			}

			ControlAttacker = primaryAttacker.Human;
			// Keeps only the bare file name, so "battles/Ambush.xml" gives "Ambush".
			Name = Path.GetFileNameWithoutExtension(fileName);
		}

		/// <summary>
		/// Used for game created by the game editor or the advanced game editor.
		/// </summary>
		/// <param name="attackerList"></param>
		/// <param name="defenderList"></param>
		public void CreateNewBattle(List<Player> attackerList, List<Player> defenderList)
		{
			// Clears all previous battle state so the battle is rebuilt only from the slots.
			ships.Clear();
			colony = null;
			primaryAttacker = primaryDefender = null;

			attackers.Clear();
			// Attackers come first in players; the first entry of each list becomes the primary
			// attacker or defender.
			int size = attackerList.Count + defenderList.Count;
			players = new List<Player>(size);
			foreach (Player p in attackerList)
			{
				players.Add(p);
				if (primaryAttacker == null)
					primaryAttacker = p;
				attackers.Add(p);
			}
			foreach (Player p in defenderList)
			{
				players.Add(p);
				if (primaryDefender == null)
					primaryDefender = p;
			}

			// Ships are all created in this first pass so the second pass can load attacker ground
			// units into them. Slots 0 and 1 index attackerList and slots 2 and 3 index
			// defenderList at slot minus two, so slot 3 uses defenderList[1].
			for (int playerCount = 0; playerCount < selectedItems.Length; playerCount++)
			{
				if (Factions[playerCount] == null)
				{
					continue;
				}
				Player p = playerCount < 2 ? attackerList[playerCount] : defenderList[playerCount - 2];
				foreach (Pair<MilitaryProductionItem, int> item in selectedItems[playerCount])
				{
					if (!(item.first is ShipType))
					{
						continue;
					}
					ShipType sType = item.first as ShipType;
					for (int shipCount = 0; shipCount < item.second; shipCount++)
					{
						Ship ship = new Ship(sType, p, new SPos(0, 0));
						ships.Add(ship);
					}
				}
			}

			for (int playerCount = 0; playerCount < selectedItems.Length; playerCount++)
			{
				// A null slot leaves p null, yet its non-ship items are still processed below.
				Player p = null;
				if (Factions[playerCount] != null)
				{
					p = playerCount < 2 ? attackerList[playerCount] : defenderList[playerCount - 2];
				}

				foreach (Pair<MilitaryProductionItem, int> item in selectedItems[playerCount])
				{
					if (item.first is ShipType)
					{
						continue;
					}
					// The colony is created only once the first non-ship item appears, owned by
					// the primary defender at pos.
					if (colony == null)
					{
						colony = new Colony(primaryDefender, pos, false);
					}
					if (item.first is DefenceType)
					{
						colony.Defences.Add(item.first as DefenceType, item.second);
					}
					else
					{
						GroundUnitType g = item.first as GroundUnitType;
						// Each attacker ground unit goes into the free ship with the smallest
						// capacity that still fits. For a unit of size 2 and free ships of
						// capacity 1, 3 and 5, the capacity-3 ship is chosen; a unit with no
						// fitting free ship is not placed.
						if (attackers.Contains(p))
						{
							for (int shipCount = 0; shipCount < item.second; shipCount++)
							{
								Ship smallest = null;
								foreach (Ship s in ships)
								{
									if (s.ControlPlayer == p && s.Cargo == null && s.Type.TransportCapacity >= g.TransportSize)
									{
										if (smallest == null || s.Type.TransportCapacity < smallest.Type.TransportCapacity)
											smallest = s;
									}
								}
								if (smallest != null)
								{
									smallest.Cargo = new CargoItem(g);
								}
							}
						}
						else
						{
							colony.GroundUnits.Add(g, item.second);
						}
					}
				}
			}

			return;
		}

		/// <summary>
		/// Save battle definition to disk as an xml file
		/// </summary>
		/// <param name="fileName"></param>
		public void Save(string fileName)
		{
			XmlWriterSettings s = new XmlWriterSettings();
			s.Indent = true;
			// Closing the writer also closes the file it created.
			s.CloseOutput = true;
			XmlWriter w = XmlWriter.Create(fileName, s);
			WriteToXml(w);
			w.Close();
		}
	}
}

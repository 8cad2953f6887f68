/*
 * Developer reports written as text files into a shared report folder. WeaponsReport groups every
 * ship, ground unit and defence by the weapon types they carry, then writes one comma-separated
 * line per weapon with attack ranges and the units at those extremes. The other methods either
 * dump fixed columns of unit data, pass an open writer to report routines elsewhere, or export
 * display text as tab-separated key and text pairs. Each method creates the folder if needed and
 * opens its own files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
namespace Armada2526.DebugAndTest
{
	class Reports
	{
		/// <summary>
		/// A relative path, so the folder is resolved against the current working directory.
		/// </summary>
		const string reportPath = @"..\Reports";
		
		static void CheckReportDir()
		{
			if(!Directory.Exists(reportPath)) Directory.CreateDirectory(reportPath);
		}
		
		static string MakeFilePath(string s)
		{
			return reportPath + @"\" + s;
		}
		
		public static void WeaponsReport()
		{
			CheckReportDir();
			string file = MakeFilePath("Weapons.txt");

			
			List<WeaponReportItem> weaponItems = new List<WeaponReportItem>();
			foreach(WeaponType wt in WeaponType.WeaponTypes)
			{
				weaponItems.Add(new WeaponReportItem(wt));
			}
			
			foreach(ShipType st in ShipType.Types)
			{
				foreach(MilitaryProductionItem.Weapon ww in st.Weapons)
				{
					// Each weapon a unit carries must have its type listed in
					// WeaponType.WeaponTypes. The lookup has no null check.
					weaponItems.Find(x => x.weapon == ww.Type).AddUser(st, ww);
				}
			}
			foreach(GroundUnitType gut in GroundUnitType.Types)
			{
				foreach(MilitaryProductionItem.Weapon ww in gut.Weapons)
				{
					weaponItems.Find(x => x.weapon == ww.Type).AddUser(gut, ww);
				}
			}
			foreach(DefenceType dt in DefenceType.Types)
			{
				foreach(MilitaryProductionItem.Weapon ww in dt.Weapons)
				{
					weaponItems.Find(x => x.weapon == ww.Type).AddUser(dt, ww);
				}
			}
			
			StreamWriter fs = new StreamWriter(file);
                		
			foreach(WeaponReportItem wri in weaponItems)
			{
				wri.Report(fs);
			}
			
			fs.Close();
                   
		}
		
		/// <summary>
		/// Collects, for one weapon type, the units that carry it and the lowest and highest attack
		/// and ground attack among them.
		/// </summary>
		class WeaponReportItem
		{
			public WeaponType weapon;
			public List<MilitaryProductionItem> users = new List<MilitaryProductionItem>();
			/// <summary>
			/// The minimums start at Int32.MaxValue so that the first user always replaces them.
			/// The maximums start at 0.
			/// </summary>
			int minAtt = Int32.MaxValue;
			int maxAtt = 0;
			int minGA = Int32.MaxValue;
			int maxGA = 0;
			MilitaryProductionItem minAttUser = null;
			MilitaryProductionItem maxAttUser = null;
			MilitaryProductionItem minGAUser = null;
			MilitaryProductionItem maxGAUser = null;

			public WeaponReportItem(WeaponType w)
			{
				weapon = w;
			}
			
			public void AddUser(MilitaryProductionItem m, MilitaryProductionItem.Weapon wt)
			{
				// A unit that mounts the same weapon more than once is counted once, and only its
				// first mount's values are used.
				if(users.Contains(m)) return;
				users.Add(m);
				
				if(wt.Attack < minAtt)
				{
					minAtt = wt.Attack;
					minAttUser = m;
				}
				if(wt.Attack > maxAtt)
				{
					maxAtt = wt.Attack;
					maxAttUser = m;
				}
				
				if(wt.GroundAttack < minGA)
				{
					minGA = wt.GroundAttack;
					minGAUser = m;
				}
				if(wt.GroundAttack > maxGA)
				{
					maxGA = wt.GroundAttack;
					maxGAUser = m;
				}
			}
			
			/// <summary>
			/// Writes one line. For example, users with attacks 5 and 8 give "Att 5 - 8,". Equal
			/// values give just "Att 5,". User IDs share a single field separated by two spaces. A
			/// weapon with no users gets "Not used".
			/// </summary>
			internal void Report(StreamWriter fs)
			{
				string line = weapon.Name + ",";
				if(users.Count > 0)
				{
					if(minAtt != maxAtt) line += "Att " + minAtt + " - " + maxAtt + ",";
					else line += "Att " + minAtt + ",";
					if(minGA != maxGA) line += "GA " + minGA + " - " + maxGA + ",";
					else line += "GA " + minGA + ",";
					
					foreach(MilitaryProductionItem mp in users)
					{
						line += mp.ID + "  ";
					}
					
					line += ",";
					if(minAttUser != null) line += "MinAtt " + minAttUser.ID;
					line += ",";
					if(maxAttUser != null) line += "MaxAtt " + maxAttUser.ID;
					line += ",";
					if(minGAUser != null) line += "MinGA " + minGAUser.ID;
					line += ",";
					if(maxGAUser != null) line += "MaxGA " + maxGAUser.ID;
					line += "\r\n";
				}
				else
				{
					line += "Not used\r\n";
				}
				fs.Write(line);
			}
		}
		
		public static void PolicyMakerReports()
		{
			CheckReportDir();
			string file = MakeFilePath("ShipsByCategory.txt");
			StreamWriter fs = new StreamWriter(file);
			CampaignAI.PolicyManager.ReportShipPowers(fs);
			fs.Close();
			
			file = MakeFilePath("ShipPowerValues.txt");
			fs = new StreamWriter(file);
			CampaignAI.PolicyManager.ReportShipPowerAsMoney(fs);
			fs.Close();
			
		}
		
		public static void TechReports()
		{
			CheckReportDir();
			string file = MakeFilePath("TechCosts.txt");
			StreamWriter fs = new StreamWriter(file);
			TechnologyItem.ReportTechCosts(fs);
			fs.Close();
			
		}
		
		public static void ShipCostReports()
		{
			CheckReportDir();
			// Columns: ID, construction cost, construction population, construction time and base
			// upkeep.
			string file = MakeFilePath("ShipCosts.txt");
			StreamWriter fs = new StreamWriter(file);
			foreach(ShipType t in ShipType.Types)
			{
				string line = t.ID + ",";
				line += t.ConstructionCost.ToString() + ",";
				line += t.ConstructionPopulation.ToString() + ",";
				line += t.ConstructionTime.ToString() + ",";
				line += t.BaseUpkeep.ToString();
				
				line += "\r\n";
                		fs.Write(line);
			}
			fs.Close();
		}
		/// <summary>
		/// Each output line is a key, a tab, then the text. Keys are built from the item ID plus a
		/// suffix such as " Desc" or " Plural".
		/// </summary>
		static public void SaveTextForLocalization()
		{
			CheckReportDir();
			string file = MakeFilePath("TechText.txt");
			StreamWriter sw = new StreamWriter(file);
			foreach(TechnologyItem t in TechnologyItem.Items)
			{
				sw.WriteLine(t.ID + " Tech" + "\t" + t.Name);
				// Only technology entries skip empty descriptions; the other types always write
				// all their lines.
				if(t.ShortDescription != "")
				{
					sw.WriteLine(t.ID + " Tech Short" + "\t" + FixText(t.ShortDescription));
				}
				if(t.Description != "")
				{
					sw.WriteLine(t.ID + " Tech Desc" + "\t" + FixText(t.Description));
				}
			}
			sw.Close();
			
			file = MakeFilePath("ShipText.txt");
			sw = new StreamWriter(file);
			
			foreach(ShipType t in ShipType.Types)
			{
				sw.WriteLine(t.ID + "\t" + t.Name);
				sw.WriteLine(t.ID + " Plural" + "\t" + t.Plural);
				sw.WriteLine(t.ID + " Desc" + "\t" + FixText(t.Description));
			}
			sw.Close();
			
			file = MakeFilePath("DefenceText.txt");
			sw = new StreamWriter(file);
			
			foreach(DefenceType t in DefenceType.Types)
			{
				sw.WriteLine(t.ID + "\t" + t.Name);
				sw.WriteLine(t.ID + " Plural" + "\t" + t.Plural);
				sw.WriteLine(t.ID + " Desc" + "\t" + FixText(t.Description));
			}
			sw.Close();
			
			file = MakeFilePath("GroundText.txt");
			sw = new StreamWriter(file);
			
			foreach(GroundUnitType t in GroundUnitType.Types)
			{
				sw.WriteLine(t.ID + "\t" + t.Name);
				sw.WriteLine(t.ID + " Plural" + "\t" + t.Plural);
				sw.WriteLine(t.ID + " Desc" + "\t" + FixText(t.Description));
			}
			sw.Close();
			
			file = MakeFilePath("FacilitiesText.txt");
			sw = new StreamWriter(file);
			
			foreach(FacilityType t in FacilityType.Types)
			{
				sw.WriteLine(t.ID + "\t" + t.Name);
				sw.WriteLine(t.ID + " Desc" + "\t" + FixText(t.Description));
			}
			sw.Close();
			
			file = MakeFilePath("Factions.txt");
			sw = new StreamWriter(file);
			
			foreach(Faction t in Faction.Factions)
			{
				sw.WriteLine(t.ShortName + " Short" + "\t" + t.ShortName);
				sw.WriteLine(t.ShortName + " Full" + "\t" + t.FullName);
				sw.WriteLine(t.ShortName + " Fleet" + "\t" + t.FleetPhrase + " Fleet");
				sw.WriteLine(t.ShortName + " Desc" + "\t" + FixText(t.Description));
			}
			sw.Close();
			
			file = MakeFilePath("Stars.txt");
			sw = new StreamWriter(file);
			foreach(Star.StarType st in Star.StarType.items)
			{
				sw.WriteLine(st.ID + "\t" + st.Name);
				sw.WriteLine(st.ID + " Desc" + "\t" + st.Description);
			}
			foreach(Star.PlanetType pt in Star.PlanetType.items)
			{
				sw.WriteLine(pt.ID + "\t" + pt.ScreenName);
				sw.WriteLine(pt.ID + " Desc" + "\t" + pt.Description);
			}
			sw.Close();
		}

		/// <summary>
		/// Tabs are removed so they can't split the key from the text. Newlines become a literal
		/// backslash-n so each entry stays on one line.
		/// </summary>
		static string FixText(string s)
		{
			return s.Replace("\t", "").Replace("\n", @"\n");
		}
	}
}

/*
 * Hands out unique colony names from named sets. The sets are read from a base XML file and then
 * from mod add files, where a set with an existing name replaces the earlier one. The shared
 * allNames dictionary keeps any name from appearing in two sets. Load creates Sets and leaves
 * every NamesFree at zero, so ClearAll or RestoreUsedNames must run before GetName can return a
 * name. Used flags are saved as per-set bit arrays alongside set names and restored by matching
 * names.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Xml;
using System.Diagnostics;
using Cydato;

namespace Armada2526.CoreGame
{
	class NameSet
	{
		class Name
		{
			public string name;
			public bool used = false;
			
			public Name(string n) { name = n; }
		}
		
		public string SetName { get; private set; }
		public int NamesFree { get; private set; }
		public static List<NameSet> Sets { get; private set; }
		
		private string nextName;
		private List<Name> names = new List<Name>();
		
		private NameSet(string name, string nextName) { SetName = name; this.nextName = nextName; }
		
		/// <summary>
		/// Returns null for an unknown set name, or when no set anywhere has a free name.
		/// </summary>
		public static string GetName(string setName)
		{
			NameSet set = Sets.Find(x => x.SetName == setName);
			if(set == null) return null;
			if(0 < set.NamesFree) return set.GetName();
			
			NameSet next = set;
			// Follows the Next chain of fallback sets. It stops at a missing set or on returning
			// to the starting set. The counter also stops chains that loop without passing the
			// start: with A→B→C→B and four sets, it gives up after five lookups.
			for(int i = 0; true; i++)
			{
				next = Sets.Find(x => x.SetName == next.nextName);
				if(next == null || next == set || Sets.Count <= i) break;
				if(0 < next.NamesFree) return next.GetName();
			}
			// Last resort: the first set in load order that still has a free name.
			foreach(NameSet ns in Sets) if(0 < ns.NamesFree) return ns.GetName();
			
			return null;
		}
		
		/// <summary>
		/// Names are unique across sets, so at most one set can match.
		/// </summary>
		public static bool MarkUsedIfName(string s)
		{
			foreach(NameSet set in Sets)
			{
				Name n = set.names.Find(x => x.name == s);
				if(n != null)
				{
					n.used = true;
					set.NamesFree--;
					return true;
				}
			}
			return false;
		}
		
		public static void Load()
		{
			Dictionary<string, string> allNames = new Dictionary<string, string>();
			
			Sets = new List<NameSet>();
			XmlReader xr = DataManager.OpenModableXMLReader("XML\\ColonyNames.xml");
			ReadDefinitionsFromFile(xr, false, allNames);
			DataManager.CloseXMLReader(xr);
			
			foreach(XmlReader xr2 in DataManager.GetModAddFiles("XML\\ColonyNames_Add.xml"))
			{
				ReadDefinitionsFromFile(xr2, true, allNames);
				DataManager.CloseXMLReader(xr2);	
			}
		}
		
		/// <summary>
		/// When reload is true, a set already loaded under the same name is removed, and its names
		/// are freed in allNames so the replacement may reuse them.
		/// </summary>
		private static void ReadDefinitionsFromFile(XmlReader xr, bool reload, Dictionary<string, string> allNames)
		{
			xr.ReadStartElement("ColonyNameSets");
			while(!xr.IsStartElement("NameSet")) xr.Read();
			
			while(xr.IsStartElement("NameSet"))//Read each NameSet:
			{
				string name = xr.GetAttribute("Name");
				string nextName = xr.GetAttribute("Next");
				
				NameSet set = new NameSet(name, nextName);
				
				if(reload)
				{
					NameSet openSet = Sets.Find(x => x.SetName == name);
					if(openSet != null)
					{
						foreach(Name n in openSet.names) allNames.Remove(n.name);
						Sets.Remove(openSet);
					}
				}
				Sets.Add(set);
				
				string names = xr.ReadElementString();
				// Entries are separated by commas and trimmed. Empty entries, such as those a
				// trailing comma produces, fail the assertion but are skipped rather than added.
				string[] nameArray = names.Split(new char[] { ',' });
				foreach(string n in nameArray)
				{
					string name2 = n.Trim();
					Trace.Assert(0 < name2.Length, StringDB.LOC[1096] + name);
					bool copy = allNames.ContainsKey(name2);
					Trace.Assert(!copy, StringDB.LOC[1097] + name2 + StringDB.LOC[1098]);
					if(0 < name2.Length && !copy)
					{
						set.names.Add(new Name(name2));
						allNames.Add(name2, name2);
					}
				}
				
				xr.Read();
				// Ends the loop when no further start element follows the closing tag just
				// consumed.
				if(!DataManager.ReadToNextStartElement(xr)) break;
			}
		}
		
		public static void ClearAll()
		{
			foreach(NameSet ns in Sets) ns.Clear();
		}
		
		private void Clear()
		{
			foreach(Name n in names) n.used = false;
			NamesFree = names.Count;
		}
		
		private string GetName()
		{
			if(NamesFree == 0) return null;
			foreach(Name n in names)
			{
				if(!n.used)
				{
					n.used = true;
					NamesFree--;
					return n.name;	
				}
			}
			return null;
		}
		
		public static List<string> GetSetNames()
		{
			List<string> ret = new List<string>();
			foreach(NameSet ns in Sets) ret.Add(ns.SetName);
			return ret;
		}
		
		public static List<BitArray> GetUsedNames()
		{
			List<BitArray> ret = new List<BitArray>();
			foreach(NameSet ns in Sets)
			{
				BitArray arr = new BitArray(ns.names.Count);
				ret.Add(arr);
				for(int i = 0; i < ns.names.Count; i++) arr[i] = ns.names[i].used;
			}
			return ret;
		}
		
		/// <summary>
		/// Matches saved bits to sets by name, so a changed set order still restores correctly.
		/// Saved sets that no longer exist are ignored, and names with no saved bit stay unused.
		/// </summary>
		public static void RestoreUsedNames(List<string> sn, List<BitArray> sets)
		{
			ClearAll();
			
			for(int i = 0; i < sn.Count; i++)
			{
				string setName = sn[i];
				NameSet ns = Sets.Find(x => x.SetName == setName);
				
				if(ns != null)
				{
					BitArray arr = sets[i];
					int used = 0;
					for(int j = 0; j < arr.Count; j++)
					{
						// Bits beyond the set's current size are dropped, which happens when a set
						// has shrunk since the save.
						if(ns.names.Count <= j) break;
						ns.names[j].used = arr[j];
						if(arr[j]) used++;
					}
					ns.NamesFree = ns.names.Count - used;
				}
			}
		}
	}
}

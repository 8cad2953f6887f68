/*
 * Loads technology definitions from a base XML file and any mod add-files into one static
 * registry, then answers research, trading and display questions about them for a given player.
 * Each item's Index is its position in Items, and the same Index selects its entry in the static
 * PlayersWithItem counts. Military items are looked up by ID while reading, so ship, defence and
 * ground unit types must be loaded first. CreateLeadsToLists builds the reverse links once all
 * techs and production types exist. Each development option names a research area and a cost
 * derived from the file's Balance values. Serialization passes only the ID to a database proxy.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using System.Drawing;

using System.Runtime.Serialization;

using Cydato;





namespace Armada2526.CoreTypes
{
	[Serializable]
	class TechnologyItem : ISerializable
	{
		/// <summary>
		/// Every collection starts empty, and the XML reader fills in text, pictures and costs
		/// later. The index must equal the item's position in Items because PlayersWithItem is
		/// indexed by it.
		/// </summary>
		public TechnologyItem(string name, int index)
		{
			this.ID = name;
			this.Index = index;
			this.Capabilities = new CapabilityList(2);
			this.StaticRequirements = new Requirements();
			this.PossessionRequirements = new List<TechnologyItem>();
			this.DevelopmentOptions = new List<DevelopmentOption>();
			this.LeadsToItem = new List<ProductionItem>(1);
			this.LeadsToTech = new List<TechnologyItem>(3);
		}


		public int Index { get; private set; }
		public String ID { get; private set; }
		public String Name { get; private set; }
		public String Description { get; private set; }
		public string ShortDescription { get; private set; }
		public CapabilityList Capabilities { get; private set; }
		public Requirements StaticRequirements { get; private set; }
		public List<TechnologyItem> PossessionRequirements { get; private set; }
		public List<DevelopmentOption> DevelopmentOptions { get; private set; }
		/// <summary>
		/// Reads and writes the shared PlayersWithItem array at this item's Index, so the array
		/// must already be allocated by ReadDefinitionData or OnLoadGame.
		/// </summary>
		public int NumberOfPlayersWithItem { get { return PlayersWithItem[Index]; } set { PlayersWithItem[Index] = value; } }
		public int AveragePoints { get; private set; }
		public int CustomBattleCost { get; private set; }
		public string PictureName { get; private set; }

		string _iconName;
		public string IconName
		{
			// An explicit icon name wins. Otherwise a tech tied to a military item uses that
			// item's production icon, and any other tech falls back to PictureName.
			get { return _iconName == null ? (MilitaryItem == null ? PictureName : MilitaryItem.ProductionIconName) : _iconName; }
			set { _iconName = value; }
		}

		Bitmap _icon;
		public Bitmap Icon
		{
			get
			{
				// The bitmap is loaded on first access and cached. If the resolved mod-aware path
				// does not exist, the default tech icon is loaded instead.
				if (_icon == null)
				{
					string fileName = Armada2526.Armada.GetLastModablePath(IconName);
					if (!File.Exists(fileName))
					{
						fileName = "Art\\UI\\DefaultTechIcon.png";
					}
					_icon = Armada.imageManager.LoadFile(fileName);
				}
				return _icon;
			}
		}
		public MilitaryProductionItem MilitaryItem { get; set; }
		public List<ProductionItem> LeadsToItem { get; private set; }
		public List<TechnologyItem> LeadsToTech { get; private set; }

		/// <summary>
		/// Global registry of every loaded tech, where each position matches that item's Index.
		/// </summary>
		static List<TechnologyItem> _items = new List<TechnologyItem>();
		public static List<TechnologyItem> Items
		{
			get { return _items; }
		}

		/// <summary>
		/// Filled by AddToSpecialTechs while reading, with techs whose capabilities include
		/// antimatter warheads.
		/// </summary>
		static List<TechnologyItem> _antimatterTechs = new List<TechnologyItem>();
		public static List<TechnologyItem> AntimatterTechs
		{
			get { return _antimatterTechs; }
		}

		static List<TechnologyItem> _cydatoTechs = new List<TechnologyItem>();
		public static List<TechnologyItem> CydatoTechs
		{
			get { return _cydatoTechs; }
		}

		/// <summary>
		/// True when at least one development option in the given area has its prerequisites met. A
		/// tech with no option in that area can never be researched there.
		/// </summary>
		public bool CanResearch(Armada2526.CoreGame.Player p, int area)
		{
			foreach (DevelopmentOption dev in DevelopmentOptions)
			{
				if (dev.AreaIndex == area && dev.PrerequisitesMet(p))
				{
					return true;
				}
			}

			return false;
		}


		/// <summary>
		/// Takes the cheapest option whose prerequisites the player meets, in the given area or in
		/// any area for the all-areas value. It then scales that cost by the difficulty modifier
		/// for a human or AI player and by the game's global tech cost modifier. Example: met
		/// options costing 400 and 250 give 250 before scaling. With no qualifying option, the
		/// float.MaxValue starting value is what gets scaled.
		/// </summary>
		public float PointsNeeded(Armada2526.CoreGame.Player p, int area)
		{
			float pointsReq = float.MaxValue;
			foreach (DevelopmentOption dev in DevelopmentOptions)
			{
				if (dev.AreaIndex == area || area == 7) // all areas
				{
					if (dev.PrerequisitesMet(p))
					{
						if (dev.PointsRequired < pointsReq)
						{
							pointsReq = dev.PointsRequired;
						}
					}
				}
			}

			pointsReq *= Armada2526.CoreGame.Rules.DifficultyTechCostModifier(Armada2526.CoreGame.Game.DifficultyLevel, p.Human);
			pointsReq *= Armada2526.CoreGame.Game.TechCostModifier;

			return pointsReq;
		}


		/// <summary>
		/// Lists, one per line, each prerequisite of the area's options that applies to the player
		/// (its static requirements are met) but is not owned. If text already exists when an
		/// option starts, a localized separator goes before that option's first unmet prerequisite,
		/// keeping groups from different options apart.
		/// </summary>
		public string GetUnmetPrerequisites(Armada2526.CoreGame.Player p, int area)
		{
			string str = "";
			foreach (DevelopmentOption dev in DevelopmentOptions)
			{
				if (dev.AreaIndex == area)
				{
					bool needSeparator = (str.Length != 0);
					foreach (TechnologyItem prereq in dev.Prerequisites)
					{
						if (prereq.StaticRequirements.Met(p))
						{
							if (!p.HasTechnology(prereq))
							{
								if (needSeparator)
								{
									str += StringDB.LOC[1308];
								}

								str += prereq.Name + "\n";
								needSeparator = false;
							}
						}
					}
				}
			}

			return str;
		}


		/// <summary>
		/// Stealing needs the static requirements met and every possession requirement owned.
		/// Unlike CanAcquire, possession items are not skipped when their own static requirements
		/// fail.
		/// </summary>
		public bool CanSteal(Armada2526.CoreGame.Player p)
		{
			if (!StaticRequirements.Met(p))
			{
				return false;
			}

			foreach (TechnologyItem prereq in PossessionRequirements)
			{
				if (!p.HasTechnology(prereq))
				{
					return false;
				}
			}

			return true;
		}


		public override string ToString()
		{
			return ID;
		}


		/// <summary>
		/// Checks each item's static requirements in registry order. The first failure is rethrown
		/// with the tech ID prefixed to its location, which stops the check.
		/// </summary>
		public static void Validate()
		{
			foreach (TechnologyItem item in _items)
			{
				try
				{
					item.StaticRequirements.ValidateAll();
				}
				catch (DataManager.ValidationException e)
				{
					e.Location = "Tech Item " + item.ID + " " + e.Location;
					throw e;
				}
			}
		}


		// Read the names and default values from DB

		protected virtual void LookUpUnsetText()
		{
			// Only text not already set from XML or ScreenName is looked up, using the ID with the
			// " Tech", " Tech Short" and " Tech Desc" suffixes.
			if (Name == null)
			{
				Name = StringDB.GetGlobal(ID + " Tech");
				if (Name == null)
				{
					// With debug localization, a missing string trips an assertion and gets a
					// visible marker; otherwise the name falls back to the ID.
					if (Armada2526.Properties.Settings.Default.DebugLocalization)
					{
						System.Diagnostics.Trace.Assert(false, "Name missing " + ID);
						Name = "### " + ID + " Name Missing";
					}
					else
					{
						Name = ID;
					}
				}
			}
			if (ShortDescription == null)
			{
				ShortDescription = StringDB.GetGlobal(ID + " Tech Short");
				if (ShortDescription == null)
				{
					if (Armada2526.Properties.Settings.Default.DebugLocalization)
					{
						System.Diagnostics.Trace.Assert(false, "Short Description missing " + ID);
						ShortDescription = "### ShortDescription Description Missing";
					}
					else
					{
						ShortDescription = "";
					}
				}
			}
			if (Description == null)
			{
				Description = StringDB.GetGlobal(ID + " Tech Desc");
				if (Description == null)
				{
					// A tech tied to a military item keeps a null Description when no string is
					// found, whereas Name and ShortDescription always end up non-null.
					if (MilitaryItem == null)
					{
						if (Armada2526.Properties.Settings.Default.DebugLocalization)
						{
							System.Diagnostics.Trace.Assert(false, "Description missing " + ID);
							Description = "### Descirption Missing ###";
						}
						else
						{
							Description = "";
						}
					}
				}
			}
		}



		// XML


		public static void ReadDefinitionData(bool reload)
		{
			// The base file is read first, honoring the reload flag. Each mod add-file is then
			// read with reload forced on, so an existing ID updates that item and a new ID is
			// appended. Afterwards PlayersWithItem is reallocated with one zero count per item.
			XmlReader xr = DataManager.OpenModableXMLReader("XML\\Technology.xml");
			ReadDefinitionsFromFile(xr, reload);
			DataManager.CloseXMLReader(xr);

			foreach (XmlReader modXr in DataManager.GetModAddFiles("XML\\Technology_Add.xml"))
			{
				ReadDefinitionsFromFile(modXr, true);
				DataManager.CloseXMLReader(modXr);
			}

			DataManager.CloseXMLReader(xr);

			// not ideal, but required for research screen - no dependance on number of ai's
			PlayersWithItem = new int[Items.Count];
		}

		/// <summary>
		/// Walks the file in a fixed order: the Balance element, then the Abbreviation entries,
		/// then the Item elements. Each section is reached by skipping nodes until its start
		/// element appears.
		/// </summary>
		private static void ReadDefinitionsFromFile(XmlReader xr, bool reload)
		{
			xr.ReadStartElement("TechnologyItems");
			while (!xr.IsStartElement("Balance"))
			{
				xr.Read();
			}

			// These statics feed every DevelopmentOption cost, so they must be set before any
			// Option is parsed, and each file read replaces them.
			power = float.Parse(xr.GetAttribute("Power"));
			baseCost = int.Parse(xr.GetAttribute("Level1Cost"));
			xr.Read();


			while (!xr.IsStartElement("Abbreviation"))
			{
				xr.Read();
			}

			// Maps the short area codes used by Option elements to full research area names. A
			// repeated Short value makes Add throw.
			Dictionary<string, string> abbreviations = new Dictionary<string, string>();
			while (xr.IsStartElement("Abbreviation"))
			{
				string shorthand = xr.GetAttribute("Short");
				string full = xr.GetAttribute("Full");
				abbreviations.Add(shorthand, full);
				xr.Read();
			}


			while (!xr.IsStartElement("Item"))
			{
				xr.Read();
			}

			while (xr.IsStartElement("Item"))
			{
				string name = xr.GetAttribute("Name");
				TechnologyItem ti = null;
				// On reload, an existing item with this ID is reused with its XML-filled lists
				// reset and its Index kept. Otherwise a new item takes the next Index.
				if (reload)
				{
					ti = IDToItem(name);
					if (ti != null)
					{
						ti.PrepareToReload();
					}
				}

				if (ti == null)
				{
					ti = new TechnologyItem(name, _items.Count);
					_items.Add(ti);
				}

				// override name can be used on several differnt techs
				string overrideName = xr.GetAttribute("ScreenName");
				if (overrideName != null)
				{
					ti.Name = overrideName;
				}
				xr.Read();


				// ShortDescription, then Description, are optional and must come in that order.
				// After them the reader is expected on the element carrying Picture and Icon
				// attributes, and an absent attribute gives null.
				DataManager.ReadToNextStartElement(xr);
				if (xr.Name == "ShortDescription")
				{
					ti.ShortDescription = xr.ReadElementString().Trim();
					xr.Read();
				}
				if (xr.Name == "Description")
				{
					ti.Description = xr.ReadElementString().Trim();
					xr.Read();
				}

				ti.PictureName = xr.GetAttribute("Picture");
				ti.IconName = xr.GetAttribute("Icon");
				xr.Read();


				DataManager.ReadToNextStartElement(xr);
				// The military item is searched among ship, then defence, then ground unit types,
				// and the first match wins. An unknown ID leaves MilitaryItem null.
				if (xr.Name == "MilitaryItem")
				{
					string muName = xr.GetAttribute("Item");
					ti.MilitaryItem = ShipType.Types.Find(delegate(ShipType x) { return x.ID == muName; });
					if (ti.MilitaryItem == null)
					{
						ti.MilitaryItem = DefenceType.Types.Find(delegate(DefenceType x) { return x.ID == muName; });
					}
					if (ti.MilitaryItem == null)
					{
						ti.MilitaryItem = GroundUnitType.Types.Find(delegate(GroundUnitType x) { return x.ID == muName; });
					}

					xr.Read();
				}



				// Option elements come first. The remaining children may follow in any order and
				// may repeat until the item ends.
				ReadOptions(xr, ti, abbreviations);


				while (DataManager.ReadToNextStartElement(xr))
				{
					if (xr.Name == "StaticRequirements")
					{
						ti.StaticRequirements.ReadXMLElement(xr);
					}
					else if (xr.Name == "Capability")
					{
						ReadCapabilities(xr, ti);
					}
					else if (xr.Name == "Possession")
					{
						ReadPossessionRequirements(xr, ti);
					}
				}


				ti.LookUpUnsetText();


				// AveragePoints is the integer mean of option costs, or 0 with no options.
				// Example: costs 400 and 251 give 651 / 2 = 325, and an unset custom battle cost
				// then becomes 200 + 3250 = 3450.
				int total = 0;
				foreach (DevelopmentOption devOpt in ti.DevelopmentOptions)
				{
					total += devOpt.PointsRequired;
				}
				ti.AveragePoints = (total != 0) ? total / ti.DevelopmentOptions.Count : 0;

				// A value already set, such as one computed on an earlier read of the same item,
				// is kept.
				if (ti.CustomBattleCost == 0)
				{
					ti.CustomBattleCost = 200 + (ti.AveragePoints * 10);
				}

				AddToSpecialTechs(ti);

				xr.Read();


				// Reading stops when no further start element follows the item.
				if (!DataManager.ReadToNextStartElement(xr))
				{
					break;
				}
			}
		}



		/// <summary>
		/// Parses consecutive Option elements into development options. Both handlers share the dev
		/// variable, so each Prerequisite is attached to the option created most recently.
		/// </summary>
		private static void ReadOptions(XmlReader xr, TechnologyItem ti, Dictionary<string, string> abbreviations)
		{
			DevelopmentOption dev = null;
			DataManager.ReadXMLElement lambdaPrerequisite = delegate(XmlReader xr1)
			{
				// Prerequisites resolve through the registry, so only techs read earlier can be
				// referenced. An unknown ID trips the assertion and is dropped.
				string name = xr.GetAttribute("Item");
				TechnologyItem item = IDToItem(name);
				if (item != null)
				{
					dev.Prerequisites.Add(item);
				}

				System.Diagnostics.Trace.Assert(item != null, StringDB.LOC[1310] + name);
				xr.Read();
			};

			DataManager.ReadXMLElement lambdaOption = delegate(XmlReader xr1)
			{
				// The Area attribute is an abbreviation, translated first to a full area name and
				// then to an area index.
				string areaShort = xr.GetAttribute("Area");
				string area;

				bool found = abbreviations.TryGetValue(areaShort, out area);
				System.Diagnostics.Trace.Assert(found, StringDB.LOC[1311] + areaShort + StringDB.LOC[1312]);

				int areaIndex = ResearchArea.GetArea(area);
				System.Diagnostics.Trace.Assert(areaIndex != -1, StringDB.LOC[1313] + area);

				int oldPoints = int.Parse(xr.GetAttribute("OldPoints"));
				float level = DataManager.ParseFloat(xr.GetAttribute("Level"));
				System.Diagnostics.Trace.Assert(level > 0, "Negative points needed for tech item " + ti.Name);

				dev = new DevelopmentOption(areaIndex, level, oldPoints);
				ti.DevelopmentOptions.Add(dev);
				xr.Read();


				// If Prerequisite children follow, all of them are read and the reader moves past
				// this Option's end tag. An empty Option only needs its end tag skipped.
				if (DataManager.ReadToNextStartElement(xr))
				{
					if (xr.IsStartElement("Prerequisite"))
					{
						DataManager.ReadMultipleElements(xr, "Prerequisite", lambdaPrerequisite);
						DataManager.ReadPastEndElement(xr, "Option");
					}
				}
				else
				{
					if (xr.Name == "Option")
					{
						xr.Read();
					}
				}
			};

			// Moves to the first Option sibling when the reader is not already on one.
			if (xr.Name != "Option")
			{
				xr.ReadToNextSibling("Option");
			}
			DataManager.ReadMultipleElements(xr, "Option", lambdaOption);
		}

		private static void ReadCapabilities(XmlReader xr, TechnologyItem ti)
		{
			DataManager.ReadXMLElement lambdaCapability = delegate(XmlReader xr1)
			{
				// An unknown capability name trips an assertion and is skipped. A known one is
				// added with its integer level.
				string name = xr.GetAttribute("Name");
				CapabilityType type = CapabilityType.StringToType(name);
				System.Diagnostics.Trace.Assert(type != null, StringDB.LOC[1314] + name);

				if (type != null)
				{
					System.Diagnostics.Trace.Assert(type.SuitableForPlayer, "Capability " + type.Name + " not suitable for player");
					int level = int.Parse(xr.GetAttribute("Level"));
					ti.Capabilities.Add(new Capability(type, level));
				}

				xr.Read();
			};

			DataManager.ReadMultipleElements(xr, "Capability", lambdaCapability);
		}

		private static void ReadPossessionRequirements(XmlReader xr, TechnologyItem ti)
		{
			DataManager.ReadXMLElement lambdaPossession = delegate(XmlReader xr1)
			{
				// Each Possession element names a tech that must be owned. An unresolved ID is
				// asserted and dropped.
				string name = xr.GetAttribute("Item");
				TechnologyItem item = IDToItem(name);
				if (item != null)
				{
					ti.PossessionRequirements.Add(item);
				}

				System.Diagnostics.Trace.Assert(item != null, StringDB.LOC[1315] + name);
				xr.Read();
			};

			DataManager.ReadMultipleElements(xr, "Possession", lambdaPossession);
		}


		/// <summary>
		/// Cydato techs are those whose military item needs cydato produced; antimatter
		/// techs are those with the warheads capability. A tech can be in both.
		/// </summary>
		private static void AddToSpecialTechs(TechnologyItem ti)
		{
			bool requiresCydato = false;
			bool isAntimatter = false;

			if (ti.MilitaryItem != null)
			{
				// Nested requirements are flattened, and only a requirement that the Cydato trade
				// item be produced, with RequireTrue set, counts.
				foreach (Requirement requirement in Requirements.AllSimpleRequirements(ti.MilitaryItem.ProductionRequirements))
				{
					RequireTradeItemProduced reqI = requirement as RequireTradeItemProduced;
					if (reqI != null && reqI.Item == Armada2526.Campaign.Trade.Cydato && reqI.RequireTrue)
					{
						requiresCydato = true;
					}
				}
			}

			if (ti.Capabilities.HasCapability(CapabilityType.AntimatterWarheads))
			{
				isAntimatter = true;
			}

			if (requiresCydato)
			{
				CydatoTechs.Add(ti);
			}
			if (isAntimatter)
			{
				AntimatterTechs.Add(ti);
			}
		}


		/// <summary>
		/// Only the collections filled from XML are replaced. Text, picture and icon names,
		/// MilitaryItem, CustomBattleCost and the LeadsTo lists are kept until the reader sets them
		/// again.
		/// </summary>
		private void PrepareToReload()
		{
			this.Capabilities = new CapabilityList(2);
			this.StaticRequirements = new Requirements();
			this.PossessionRequirements = new List<TechnologyItem>();
			this.DevelopmentOptions = new List<DevelopmentOption>();
		}


		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			// Only the ID is handed to the database proxy for serialization.
			DatabaseProxy.SerializeProxy(info, ID, DatabaseProxy.DBObject.TechnolgyItem);
		}


		/// <summary>
		/// Returns techs the player could start in this area. Each must have its static
		/// requirements met, be unowned, not be the item already being researched in this area, and
		/// have a matching option whose prerequisites are met. The break keeps each tech in the
		/// list once.
		/// </summary>
		public static List<TechnologyItem> GetItemsToDisplay(Armada2526.CoreGame.Player p, int area)
		{
			List<TechnologyItem> list = new List<TechnologyItem>();


			foreach (TechnologyItem ti in _items)
			{
				if (ti.StaticRequirements.Met(p))
				{
					ResearchArea ra = p.Research[area];
					if (ra.CurrentItem == null || ra.CurrentItem.Item != ti)
					{
						if (!p.HasTechnology(ti))
						{
							foreach (DevelopmentOption dev in ti.DevelopmentOptions)
							{
								if (dev.AreaIndex == area && dev.PrerequisitesMet(p))
								{
									list.Add(ti);
									break;
								}
							}
						}
					}
				}
			}


			return list;
		}


		/// <summary>
		/// Like GetItemsToDisplay, but it excludes a tech being researched openly in any area. A
		/// tech researched as a secret project stays listed.
		/// </summary>
		public static List<TechnologyItem> GetAvailableItems(Armada2526.CoreGame.Player p, int area)
		{
			List<TechnologyItem> list = new List<TechnologyItem>();

			foreach (TechnologyItem ti in _items)
			{
				if (ti.StaticRequirements.Met(p))
				{
					if (!Array.Exists(p.Research, delegate(ResearchArea x) { return x.CurrentItem != null && x.CurrentItem.Item == ti && !x.CurrentItem.IsSecret; }))
					{
						if (!p.HasTechnology(ti))
						{
							foreach (DevelopmentOption dev in ti.DevelopmentOptions)
							{
								if (dev.AreaIndex == area && dev.PrerequisitesMet(p))
								{
									list.Add(ti);
									break;
								}
							}
						}
					}
				}
			}


			return list;
		}


		/// <summary>
		/// Filters techList, keeping its order, to techs the player lacks, whose static
		/// requirements are met, and whose applicable possession requirements are all owned. A
		/// possession item whose own static requirements fail is ignored.
		/// </summary>
		public static List<TechnologyItem> CanAcquire(Armada2526.CoreGame.Player p, List<TechnologyItem> techList)
		{
			List<TechnologyItem> okList = new List<TechnologyItem>();

			foreach (TechnologyItem item in techList)
			{
				if (!p.HasTechnology(item))
				{
					if (item.StaticRequirements.Met(p))
					{
						bool poss = true;
						foreach (TechnologyItem possItem in item.PossessionRequirements)
						{
							if (possItem.StaticRequirements.Met(p) && !p.HasTechnology(possItem))
							{
								poss = false;
								break;
							}
						}
						if (poss)
						{
							okList.Add(item);
						}
					}
				}
			}

			return okList;
		}


		public static TechnologyItem IDToItem(string name)
		{
			// Linear search by ID that returns null when no item matches.
			return _items.Find(delegate(TechnologyItem x) { return x.ID == name; });
		}


		/// <summary>
		/// Builds reverse links after all techs and production types are loaded. Each prerequisite
		/// lists the techs it enables, without duplicates. Each required tech lists the production
		/// items whose requirements name it; LeadsToItem is not deduplicated, so an item naming the
		/// same tech twice appears twice.
		/// </summary>
		public static void CreateLeadsToLists()
		{
			foreach (TechnologyItem ti in _items)
			{
				foreach (DevelopmentOption devOption in ti.DevelopmentOptions)
				{
					foreach (TechnologyItem prereq in devOption.Prerequisites)
					{
						if (!prereq.LeadsToTech.Contains(ti))
						{
							prereq.LeadsToTech.Add(ti);
						}
					}
				}
			}



			CLLDelegate CreateLeadsToItemLists = delegate(ProductionItem pi, List<Requirement> reqList)
			{
				foreach (Requirement simpleReq in Requirements.AllSimpleRequirements(reqList))
				{
					RequireTechnology reqTech = simpleReq as RequireTechnology;
					if (reqTech != null)
					{
						reqTech.Item.LeadsToItem.Add(pi);
					}
				}
			};

			foreach (ShipType type in ShipType.Types)
			{
				CreateLeadsToItemLists(type, type.ProductionRequirements);
			}
			foreach (DefenceType type in DefenceType.Types)
			{
				CreateLeadsToItemLists(type, type.ProductionRequirements);
			}
			foreach (GroundUnitType type in GroundUnitType.Types)
			{
				CreateLeadsToItemLists(type, type.ProductionRequirements);
			}
			foreach (FacilityType type in FacilityType.Types)
			{
				CreateLeadsToItemLists(type, type.ProductionRequirements);
			}


			// Each tech's own military item must require that tech, or an assertion reports the
			// mismatch.
			foreach (TechnologyItem ti in _items)
			{
				if (ti.MilitaryItem != null)
				{
					System.Diagnostics.Trace.Assert(ti.LeadsToItem.Contains(ti.MilitaryItem), ti.MilitaryItem.Name + StringDB.LOC[1309] + ti.Name);
				}
			}
		}


		//This is supposed to be the Clear Tech Count For New Load
		internal static void OnLoadGame()
		{
			// Recounts from scratch: one entry per tech, incremented once for each invention
			// record of each player.
			PlayersWithItem = new int[Items.Count];
			foreach (Armada2526.CoreGame.Player p in Armada2526.CoreGame.Game.players)
			{
				foreach (Armada2526.CoreGame.Player.InventionRecord inv in p.Tech)
				{
					PlayersWithItem[inv.Item.Index]++;
				}
			}
		}


		/// <summary>
		/// Writes one comma-separated row per development option: tech ID, area index, level, old
		/// points and computed points.
		/// </summary>
		public static void ReportTechCosts(StreamWriter tw)
		{
			string str;
			foreach (TechnologyItem ti in Items)
			{
				foreach (DevelopmentOption opt in ti.DevelopmentOptions)
				{
					str = ti.ID + "," + opt.AreaIndex + ",Level " + opt.Level + ",";
					tw.Write(str);
					tw.WriteLine(opt.OldPoints + "," + opt.PointsRequired);
				}
			}
		}



		/// <summary>
		/// One way to research a tech: an area, a level, and the prerequisites that must be owned
		/// first.
		/// </summary>
		public class DevelopmentOption
		{
			public DevelopmentOption(int area, float level, int oldPoints)
			{
				this.AreaIndex = area;
				this.Level = level;
				this.OldPoints = oldPoints;
				// Cost grows geometrically with level as baseCost × power^(level−1), truncated to
				// int. Example: power 1.5, baseCost 100 and level 3 give 225.
				this.PointsRequired = (int)(Math.Pow(power, level - 1) * baseCost);
				this.Prerequisites = new List<TechnologyItem>();
			}

			public List<TechnologyItem> Prerequisites { get; private set; }
			public int AreaIndex { get; private set; }
			public int PointsRequired { get; private set; }
			public int OldPoints { get; private set; }
			public float Level { get; private set; }


			/// <summary>
			/// A prerequisite whose static requirements the player does not meet is treated as
			/// satisfied, and an empty list always passes.
			/// </summary>
			public bool PrerequisitesMet(Armada2526.CoreGame.Player p)
			{
				foreach (TechnologyItem item in Prerequisites)
				{
					if (item.StaticRequirements.Met(p))
					{
						if (!p.HasTechnology(item))
						{
							return false;
						}
					}
				}

				return true;
			}


			// pre-pre-requisite met
			public bool PrePreMet(Armada2526.CoreGame.Player p)
			{
				// Looks one level back. For every applicable prerequisite, every one of that
				// prerequisite's options, not just one, must have its own prerequisites met.
				foreach (TechnologyItem item in Prerequisites)
				{
					if (item.StaticRequirements.Met(p))
					{
						foreach (DevelopmentOption dev in item.DevelopmentOptions)
						{
							if (!dev.PrerequisitesMet(p))
							{
								return false;
							}
						}
					}
				}

				return true;
			}


		}



		/// <summary>
		/// Number of players owning each tech, indexed by TechnologyItem.Index and sized to
		/// Items.Count.
		/// </summary>
		public static int[] PlayersWithItem;

		/// <summary>
		/// Set from the Balance element while reading, and used by every DevelopmentOption
		/// constructor.
		/// </summary>
		private static int baseCost;
		private static float power;

		private delegate void CLLDelegate(ProductionItem pi, List<Requirement> reqList);
	}
}

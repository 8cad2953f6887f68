/*
 * Defines the shared value types for hex-map positions and the buildable items loaded from data
 * files. SPos is a grid coordinate whose row parity decides which diagonal cells touch it;
 * IsAdjacent and both Neighbours methods use the same offsets, and LocationName resolves a
 * position to a colony or star name. ProductionItem holds the cost, upkeep, naming and requirement
 * data common to all buildable items, and MilitaryProductionItem adds combat, mesh, texture and
 * weapon data. Loading goes element by element: the derived ReadXMLElement handles its own element
 * names and passes the rest to the base version, which returns false for names neither knows.
 */
using System;
using System.Collections.Generic;
using Armada2526.CoreGame;
using Cydato;

namespace Armada2526.CoreTypes {
	[Serializable]
	struct SPos {
		public int X, Y;

		public SPos(SPos n) { X = n.X; Y = n.Y; }
		public SPos(int x, int y) { X = x; Y = y; }

		public override string ToString() {
			return "x:" + X + " y:" + Y;
		}

		/// <summary>
		/// Rows are offset by parity: on a row where Y.IsEven() holds, the touching cells in the
		/// rows above and below are at X and X-1; on other rows they are at X and X+1. Example from
		/// (3,2): against (2,3), dx=1 and dy=-1, so the even-row branch returns true; against
		/// (4,3), dx=-1, so it returns false. A position compared with itself gives dx=dy=0 and
		/// counts as adjacent.
		/// </summary>
		public bool IsAdjacent(SPos s) {
			int dx = X - s.X;
			int dy = Y - s.Y;

			// Can't be adgacent if we're more than one away
			if (Math.Abs(dx) > 1 || Math.Abs(dy) > 1)
				return false;

			// If we're on the same side or row we're adjacent
			if (dy == 0 || dx == 0)
				return true;

			if (Y.IsEven()) {
				if (dx == 1)
					return true;
			} else if (dx == -1)
				return true;

			return false;
		}

		public static bool operator ==(SPos l, SPos r) {
			return l.X == r.X && l.Y == r.Y;
		}

		public static bool operator !=(SPos l, SPos r) {
			return l.X != r.X || l.Y != r.Y;
		}

		public static SPos operator -(SPos left, SPos right) {
			return new SPos(left.X - right.X, left.Y - right.Y);
		}

		public static SPos operator +(SPos left, SPos right) {
			return new SPos(left.X + right.X, left.Y + right.Y);
		}

		/// <summary>
		/// Integer division, so each component is truncated toward zero, e.g. (7,-7)/2 gives
		/// (3,-3).
		/// </summary>
		public static SPos operator /(SPos left, int n) {
			return new SPos(left.X / n, left.Y / n);
		}

		public override bool Equals(object obj) {
			if (obj.GetType() != typeof(SPos))
				return false;

			return (SPos)this == (SPos)obj;
		}

		public override int GetHashCode() {
			return base.GetHashCode();
		}

		/// <summary>
		/// A colony at this position takes precedence over a star. With neither, s stays empty and
		/// the result is " (3, 4)"; only a null name from the colony or star falls back to
		/// ToString's "x:3 y:4" form.
		/// </summary>
		public string LocationName {
			get {
				string s = "";
				Colony c = Colony.GetColonyAt(this);

				if (c != null) {
					s = c.Name;
				} else {
					Star st = Game.sMap.GetStarAt(this);
					if (st != null)
						s = st.name;
				}

				if (s == null)
					return this.ToString();
				return s + " (" + X + ", " + Y + ")";
			}
		}

		/// <summary>
		/// Yields the six surrounding cells in a fixed ring order: east, the two cells in row Y+1,
		/// west, then the two cells in row Y-1. The row offsets match IsAdjacent. The enumerable is
		/// non-generic, so callers receive boxed SPos values and must cast them. No bounds are
		/// applied, so results can fall off the map.
		/// </summary>
		public System.Collections.IEnumerable Neighbours() {
			SPos pos = this;

			yield return new SPos(pos.X + 1, pos.Y);

			if ((pos.Y & 1) == 0) {
				yield return new SPos(pos.X, pos.Y + 1);
				yield return new SPos(pos.X - 1, pos.Y + 1);
			} else {
				yield return new SPos(pos.X + 1, pos.Y + 1);
				yield return new SPos(pos.X, pos.Y + 1);
			}

			yield return new SPos(pos.X - 1, pos.Y);

			if ((pos.Y & 1) == 0) {
				yield return new SPos(pos.X - 1, pos.Y - 1);
				yield return new SPos(pos.X, pos.Y - 1);
			} else {
				yield return new SPos(pos.X, pos.Y - 1);
				yield return new SPos(pos.X + 1, pos.Y - 1);
			}
		}

		/// <summary>
		/// Same ring order as Neighbours(), but cells outside 0..w-1 by 0..h-1 are skipped. This
		/// assumes the position itself lies inside those bounds. Example on a 5x5 map from (0,0):
		/// only (1,0) and (0,1) are yielded.
		/// </summary>
		public System.Collections.IEnumerable Neighbours(int w, int h) {
			SPos pos = this;

			if (pos.X < w - 1)
				yield return new SPos(pos.X + 1, pos.Y);

			if (pos.Y < h - 1) {
				if ((pos.Y & 1) == 0) {
					yield return new SPos(pos.X, pos.Y + 1);

					if (pos.X > 0)
						yield return new SPos(pos.X - 1, pos.Y + 1);
				} else {
					if (pos.X < w - 1)
						yield return new SPos(pos.X + 1, pos.Y + 1);

					yield return new SPos(pos.X, pos.Y + 1);
				}
			}

			if (pos.X > 0)
				yield return new SPos(pos.X - 1, pos.Y);

			if (pos.Y > 0) {
				if ((pos.Y & 1) == 0) {
					if (pos.X > 0)
						yield return new SPos(pos.X - 1, pos.Y - 1);

					yield return new SPos(pos.X, pos.Y - 1);
				} else {
					yield return new SPos(pos.X, pos.Y - 1);

					if (pos.X < w - 1)
						yield return new SPos(pos.X + 1, pos.Y - 1);
				}
			}
		}
	}

	/// <summary>
	/// Common description of a buildable item, filled in from XML by ReadXMLElement and then
	/// completed by LookUpUnsetText for any text the data left unset.
	/// </summary>
	abstract class ProductionItem : System.Runtime.Serialization.ISerializable {
		string _id;
		string _name;
		string _plural;
		string _description;
		int _constructionCost;
		float _constructionTime;
		int _upkeep;
		string _productionIconName;
		System.Drawing.Bitmap _productionIcon;
		ProductionCategory _Category;
		CapabilityList _capabilities = new CapabilityList(3);
		Requirements _productionRequirements = new Requirements();
		int _productionLevel;
		Requirements _staticRequirements = new Requirements();

		/// <summary>
		/// Each category is a distinct bit. ProductionExpenseCategory maps only the four single
		/// values, so a combined value maps to Unknown.
		/// </summary>
		public enum ProductionCategory {
			Unknown = 0,
			Ship = 1 << 0,
			Defence = 1 << 1,
			Facility = 1 << 2,
			GroundUnit = 1 << 3
		}

		/// <summary>
		/// The name argument becomes the ID, which is also the key for localized text lookups. The
		/// display name is set separately from the Names element or by LookUpUnsetText.
		/// </summary>
		public ProductionItem(string name) {
			_id = name;
		}

		public string ID {
			get { return _id; }
		}

		public string Name {
			get { return _name; }
		}

		public string Plural {
			get { return _plural; }
			protected set { _plural = value; }
		}

		public string Description {
			get { return _description; }
		}

		public int ConstructionCost {
			get { return _constructionCost; }
			set { _constructionCost = value; }
		}

		public float ConstructionTime {
			get { return _constructionTime; }
			set { _constructionTime = value; }
		}

		public int ConstructionPopulation { get; set; }

		public int CustomBattleCost { get; protected set; }

		public int BaseUpkeep {
			get { return _upkeep; }
			set { _upkeep = value; }
		}

		public string ProductionIconName {
			get { return _productionIconName; }
			set { _productionIconName = value; }
		}

		public System.Drawing.Bitmap ProductionIcon {
			get { return _productionIcon; }
			set { _productionIcon = value; }
		}

		public ProductionCategory Category {
			get { return _Category; }
			set { _Category = value; }
		}

		public CapabilityList Capabilities {
			get { return _capabilities; }
			protected set { _capabilities = value; }
		}

		public Requirements ProductionRequirements {
			get { return _productionRequirements; }
		}

		public int ProductionLevel {
			get { return _productionLevel; }
			protected set { _productionLevel = value; }
		}

		public Requirements StaticRequirements {
			get { return _staticRequirements; }
		}

		public Armada2526.Campaign.ExpenseSummary.Category ProductionExpenseCategory {
			get {
				switch (Category) {
					case ProductionCategory.Defence: return Armada2526.Campaign.ExpenseSummary.Category.DefenceProduction;
					case ProductionCategory.GroundUnit: return Armada2526.Campaign.ExpenseSummary.Category.GroundUnitProduction;
					case ProductionCategory.Facility: return Armada2526.Campaign.ExpenseSummary.Category.FacilityProduction;
					case ProductionCategory.Ship: return Armada2526.Campaign.ExpenseSummary.Category.ShipProduction;
					default: return Armada2526.Campaign.ExpenseSummary.Category.Unknown;
				}
			}
		}

		public override string ToString() {
			return this.ID;
		}

		public bool Has(CapabilityType ct) {
			return Capabilities.HasCapability(ct);
		}

		public int Level(CapabilityType ct) {
			return Capabilities.CapabilityLevel(ct);
		}

		/// <summary>
		/// Handles one element at the reader's current position and returns true if the name was
		/// recognized. The caller falls back to other handling when it returns false.
		/// </summary>
		protected bool ReadXMLElement(System.Xml.XmlReader xr) {
			bool doneit = false;
			if (xr.Name == "Construction") {
				ConstructionCost = int.Parse(xr.GetAttribute("Cost"));
				ConstructionTime = DataManager.ParseFloat(xr.GetAttribute("Time"));
				ProductionIconName = xr.GetAttribute("Icon");
				
				string crewCost = xr.GetAttribute("Population");
				if (!String.IsNullOrEmpty(crewCost))
					ConstructionPopulation = int.Parse(crewCost);

				// CustomBattleCost falls back to the ConstructionCost parsed just above, so these
				// two steps must stay in this order.
				string customCost = xr.GetAttribute("CustomBattleCost");
				if (String.IsNullOrEmpty(customCost))
					CustomBattleCost = ConstructionCost;
				else
					CustomBattleCost = int.Parse(customCost);

				doneit = true;
			} else if (xr.Name == "Upkeep") {
				BaseUpkeep = int.Parse(xr.GetAttribute("Amount"));
				doneit = true;
			} else if (xr.Name == "Requirements") {
				ProductionRequirements.ReadXMLElement(xr);
				doneit = true;
			} else if (xr.Name == "StaticRequirements") {
				StaticRequirements.ReadXMLElement(xr);
				doneit = true;
			} else if (xr.Name == "Description") {
				// A Tag attribute selects a localized string. Without a tag, the element's inner
				// text is read, which also advances the reader past the element.
				string s = xr.GetAttribute("Tag");
				if (!String.IsNullOrEmpty(s)) {
					_description = StringDB.GetGlobal(s);
					System.Diagnostics.Trace.Assert(_description != null, Cydato.StringDB.LOC[1255] + s);
					if (_description == null)
						_description = "";
				} else
					_description = xr.ReadElementString().Trim();
				doneit = true;
			} else if (xr.Name == "Names") {
				// GetAttribute returns null when the attribute is absent, and null passes the !=
				// "" check. In that case _name or _plural becomes null and is filled by
				// LookUpUnsetText.
				string tname = xr.GetAttribute("ScreenName");
				if (tname != "")
					_name = tname;

				string tplural = xr.GetAttribute("Plural");
				if (tplural != "")
					_plural = tplural;
				doneit = true;
			} else
				doneit = false;

			return doneit;
		}

		/// <summary>
		/// Fills each still-null text from StringDB using keys ID, ID + " Plural" and ID + " Desc".
		/// When a key is missing, the DebugLocalization setting substitutes a visible marker;
		/// otherwise a quiet fallback is used. The name is resolved first because the plural
		/// fallback builds on it: ID "Frigate" with no entries gives name "Frigate" and plural
		/// "Frigates".
		/// </summary>
		protected virtual void LookUpUnsetText() {
			if (_name == null) {
				_name = StringDB.GetGlobal(ID);
				if (_name == null) {
					if (Properties.Settings.Default.DebugLocalization) {
						System.Diagnostics.Trace.Assert(false, "Name missing " + ID);
						_name = "### " + ID + " Name Missing";
					} else
						_name = ID;
				}
			}
			if (_plural == null) {
				_plural = StringDB.GetGlobal(ID + " Plural");
				if (_plural == null) {
					if (Properties.Settings.Default.DebugLocalization) {
						System.Diagnostics.Trace.Assert(false, "Plural missing " + ID);
						_plural = "### " + ID + " Plural Missing";
					} else
						_plural = _name + "s";
				}
			}
			if (_description == null) {
				_description = StringDB.GetGlobal(ID + " Desc");
				if (_description == null) {
					if (Properties.Settings.Default.DebugLocalization) {
						System.Diagnostics.Trace.Assert(false, "Description missing " + ID);
						_description = "### Descirption Missing ###";
					} else
						_description = "";
				}
			}
		}

		/// <summary>
		/// Swaps in empty collections so that reading the data again does not append to the
		/// previous load. The capability list keeps its previous count as the starting size.
		/// </summary>
		protected virtual void PrepareToReload() {
			_capabilities = new CapabilityList(_capabilities.Count);
			_productionRequirements = new Requirements();
			_staticRequirements = new Requirements();
		}

		public virtual void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) {
		}
	}

	/// <summary>
	/// Adds combat stats, rendering assets, movement limits and weapons to a production item. The
	/// AI strength figures are derived from the weapon list by ComputeAIValues.
	/// </summary>
	class MilitaryProductionItem : ProductionItem {
		int _attack;
		int _defence;
		int _groundAttack;
		int _lrAttack;
		int _lrGroundAttack;
		int _exterminationPower;
		string _engineMesh;
		System.Drawing.Bitmap _icon;
		protected string replacedByName;
		protected string iconName;
		D3DGraphics.LODSet _meshSet = new Armada2526.D3DGraphics.LODSet();
		D3DGraphics.TextureSet _textureSet = new Armada2526.D3DGraphics.TextureSet();
		List<Weapon> _weapons = new List<Weapon>();

		/// <summary>
		/// These movement defaults stand until a Tactical element overrides them.
		/// </summary>
		public MilitaryProductionItem(string name) : base(name) {
			MaxSpeed = 1199f;
			Acceleration = 299f;
			TurnRate = 3.1241393f;
		}

		public int Attack {
			get { return _attack; }
			set { _attack = value; }
		}

		public int Defence {
			get { return _defence; }
			set { _defence = value; }
		}

		public int GroundAttack {
			get { return _groundAttack; }
			set { _groundAttack = value; }
		}

		public int LRAttack { get { return _lrAttack; } }
		public int LRGroundAttack { get { return _lrGroundAttack; } }
		public int ExterminationPower { get { return _exterminationPower; } }

		public D3DGraphics.LODSet MeshSet {
			get { return _meshSet; }
		}

		public D3DGraphics.TextureSet TextureSet {
			get { return _textureSet; }
		}

		public List<Weapon> Weapons {
			get { return _weapons; }
		}

		public MilitaryProductionItem ReplacedBy { get; protected set; }

		/// <summary>
		/// When no Engine element supplied a mesh, a default engine mesh path is returned.
		/// </summary>
		public string EngineMesh {
			get {
				if (_engineMesh == null)
					return "Art\\Effects\\Meshes\\DefaultEngine.X";
				return _engineMesh;
			}
			set { _engineMesh = value; }
		}

		public System.Drawing.Bitmap Icon {
			get { return _icon; }
			set { _icon = value; }
		}

		public float MaxSpeed { get; private set; }
		public float Acceleration { get; private set; }
		public float TurnRate { get; private set; }

		/// <summary>
		/// Declared without override, so it hides the base method rather than overriding it.
		/// Element names not listed here are forwarded to ProductionItem.ReadXMLElement.
		/// </summary>
		protected bool ReadXMLElement(System.Xml.XmlReader xr) {
			bool doneit = false;

			if (xr.Name == "BasicCombat") {
				Defence = int.Parse(xr.GetAttribute("Defence"));
				doneit = true;
			} else if (xr.Name == "Weapon") {
				// The Weapon constructor reads Weapons.Count before the weapon is added, which is
				// what gives its default Vector.
				Weapon w = new Weapon(this, xr);
				Weapons.Add(w);
				doneit = true;
			} else if (xr.Name == "Mesh") {
				string name = xr.GetAttribute("Name");
				float distance = DataManager.ParseFloat(xr.GetAttribute("Distance"));
				string maps = xr.GetAttribute("Maps");
				MeshSet.Add(name, distance, maps);
				doneit = true;
			} else if (xr.Name == "Texture") {
				string name = xr.GetAttribute("Name");
				string type = xr.GetAttribute("Type");
				string use = xr.GetAttribute("Use");
				// When Use is "Race", use takes the Special attribute, so both use and attr then
				// carry that value.
				if (use == "Race") {
					use = xr.GetAttribute("Special");
					Race.Races.Find(x => x.Name == use);
				}
				string attr = xr.GetAttribute("Special");

				TextureSet.Add(name, type, use, attr);
				doneit = true;
			} else if (xr.Name == "Material") {
				float spec = DataManager.ParseFloat(xr.GetAttribute("Spec"));
				float spec2 = DataManager.ParseFloat(xr.GetAttribute("Spec2"));
				MeshSet.SetSpecular(spec, spec2);
				MeshSet.ShadowZBias = (float)DataManager.ParseFloat(xr.GetAttribute("ShadowZBias"));
				MeshSet.ShadowSlopeZBias = (float)DataManager.ParseFloat(xr.GetAttribute("ShadowSlopeZBias"));
				doneit = true;
			} else if (xr.Name == "ReplacedBy") {
				replacedByName = xr.GetAttribute("Type");
				doneit = true;
			} else if (xr.Name == "Engine") {
				_engineMesh = xr.GetAttribute("Mesh");
				doneit = true;
			} else if (xr.Name == "Graphics") {
				iconName = xr.GetAttribute("Icon");
				doneit = true;
			} else if (xr.Name == "Tactical") {
				// Each attribute is optional and parsed as an unsigned integer, so a negative or
				// fractional value throws.
				if (xr.GetAttribute("MaxSpeed") != null)
					MaxSpeed = (float)uint.Parse(xr.GetAttribute("MaxSpeed"));
				if (xr.GetAttribute("Acceleration") != null)
					Acceleration = (float)uint.Parse(xr.GetAttribute("Acceleration"));
				if (xr.GetAttribute("TurnRate") != null) {
					TurnRate = (float)uint.Parse(xr.GetAttribute("TurnRate"));
					// TurnRate is given in degrees and stored in radians, e.g. 90 becomes about
					// 1.5708.
					TurnRate = (float)(TurnRate * 2f * Math.PI / 360);
				}
				doneit = true;
			} else {
				doneit = base.ReadXMLElement(xr);
			}

			return doneit;
		}

		/// <summary>
		/// Must run after all Weapon elements are read, since it only sums the current Weapons
		/// list. Each weapon's attack and ground attack are weighted by its type's
		/// HintValueModifier. The sums are truncated to int at the end.
		/// </summary>
		protected void ComputeAIValues() {
			float attack = 0;
			float groundAttack = 0;
			float extPower = 0;
			float lrAtt = 0, lrGround = 0;
			foreach (Weapon w in Weapons) {
				attack += w.Attack * w.Type.HintValueModifier;
				groundAttack += w.GroundAttack * w.Type.HintValueModifier;

				// Some common "long range" weapons
				if (w.Type.Range >= 25000) {
					lrAtt += w.Attack * w.Type.HintValueModifier;
					lrGround += w.GroundAttack * w.Type.HintValueModifier;
				}

				// Projectile weapons count for less when
				// exterminating an unguarded planet by themselves
				float groundAtt = w.GroundAttack * w.Type.HintValueModifier;
				if (w.Type is ProjectileWeaponType)
					groundAtt *= 0.14f;
				extPower += groundAtt;
			}

			Attack = (int)attack;
			GroundAttack = (int)groundAttack;
			_lrAttack = (int)lrAtt;
			_lrGroundAttack = (int)lrGround;
			_exterminationPower = (int)extPower;
		}

		protected override void PrepareToReload() {
			base.PrepareToReload();
			_weapons = new List<Weapon>();
			_meshSet = new Armada2526.D3DGraphics.LODSet();
			_textureSet = new Armada2526.D3DGraphics.TextureSet();
		}

		/// <summary>
		/// Uses iconName from the Graphics element and a default production icon path when none was
		/// given. Any failure is caught and reported by assertion. A failure on the first load
		/// leaves ProductionIcon unloaded as well.
		/// </summary>
		protected void LoadItemGraphics() {
			ImageManager im = Armada.imageManager;
			try {
				string gotwhile = StringDB.LOC[1256] + Name;
				Icon = im.LoadFile(iconName, gotwhile);

				string prodfile = ProductionIconName == null ? "Art\\Ships\\Production\\Default_Prod.png" : ProductionIconName;
				gotwhile = StringDB.LOC[1257] + Name;
				ProductionIcon = im.LoadFile(prodfile, gotwhile);
			} catch {
				System.Diagnostics.Trace.Assert(false, "Error loading icon or production icon for " + ID);
			}
		}

		/// <summary>
		/// One weapon mount parsed from a Weapon element; its type must already be registered with
		/// WeaponType.
		/// </summary>
		public class Weapon {
			public Weapon(MilitaryProductionItem host, System.Xml.XmlReader xr) {
				WeaponType wt = WeaponType.GetWeaponType(xr.GetAttribute("Type"));
				if (wt == null)
					throw new DataManager.DataLoadingException(StringDB.LOC[1258] + xr.GetAttribute("Type"), xr);
				Type = wt;

				// Attack and GroundAttack are required, because int.Parse throws on a missing
				// (null) value.
				string att = xr.GetAttribute("Attack");
				Attack = int.Parse(att);

				att = xr.GetAttribute("GroundAttack");
				GroundAttack = int.Parse(att);

				att = xr.GetAttribute("Vector");
				// Without a Vector attribute, the weapon gets its 1-based position in the host's
				// list. For example, a third weapon gets 3, because it is added only after this
				// constructor returns.
				if (att != null && att != "")
					Vector = int.Parse(att);
				else
					Vector = host.Weapons.Count + 1;
			}

			public WeaponType Type { get; private set; }
			public int Attack { get; private set; }
			public int GroundAttack { get; private set; }
			public int Vector { get; private set; }
		}
	}
}

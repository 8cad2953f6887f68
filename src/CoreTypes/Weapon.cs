/*
 * Loads weapon definitions from XML into one static registry of WeaponType objects and works out
 * attack and range after technology upgrades. ReadDefinitionData reads the base file and then each
 * mod add file. ReadDefinitionsFromFile picks a subclass from the element name, registers it, and
 * passes each child start element to the virtual ReadElement chain. In that chain each subclass
 * handles its own tags and hands the rest to its base. Texture elements are looked up by name from
 * the battle image manager on first access. Model projectile meshes and textures stay unset until
 * LoadGraphics runs.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;
using System.Xml.XPath;
using SlimDX;
using System.Diagnostics;
using SlimDX.Direct3D9;
using System.IO;
using System.Drawing;
using Armada2526.CoreGame;
using Cydato;
using Armada2526.D3DGraphics;
using Armada2526.Battle;
using Armada2526.Sound;



namespace Armada2526.CoreTypes
{
	abstract class WeaponType
	{
		/// <summary>
		/// Shared registry filled by ReadDefinitionsFromFile and searched by GetWeaponType; with
		/// reload, a later entry replaces earlier entries of the same name.
		/// </summary>
		static List<WeaponType> _weaponTypes = new List<WeaponType>();
		public static List<WeaponType> WeaponTypes { get{return _weaponTypes;} }

		/// <summary>
		/// Beam and spray types return 0; projectile types return TimeBetweenShots capped at two
		/// seconds.
		/// </summary>
		public abstract float SecondsPerHit { get; }

		string _name;
		public string Name
		{
			get{return _name;}
			protected set{_name = value;}
		}
		string _description;
		public string Description
		{
			get{return _description;}
			protected set{_description = value;}
		}

		/// <summary>
		/// Filled from UpgradedBy elements; GetRange and GetTechAttackModifier apply a capability's
		/// bonus only when it is listed here.
		/// </summary>
		public List<CapabilityType> UpgradingCapabilities = new List<CapabilityType>(); // the capabilities ids that upgrade this weapon.

        /// <summary>
        /// Union of the upgrading capabilities of every loaded weapon, kept free of duplicates by
        /// the UpgradedBy case; the 7 is only the starting capacity.
        /// </summary>
        public static readonly List<CapabilityType> WeaponCapsList = new List<CapabilityType>(7);

		float _arcOfFire;
		public float ArcOfFire
		{
			get{return _arcOfFire;}
			protected set{_arcOfFire = value;}
		}


		float _range;
		public float Range
		{
			get{return _range;}
			protected set{_range = value;}
		}


		float _timeBetweenShots;
		public float TimeBetweenShots
		{
			get{return _timeBetweenShots;}
			protected set{_timeBetweenShots = value;}
		}

        public float HintValueModifier
        {
            get;
            protected set;
        }

        public string FireSoundEffect { get; private set; }
        public string ExplodeSoundEffect { get; private set; }
        public string ExplodeSoundSet { get; private set; }

        /// <summary>
        /// Returns true when the element was handled; false makes ReadDefinitionsFromFile throw a
        /// loading exception, so subclasses override this and fall back to base for names they do
        /// not know.
        /// </summary>
        protected virtual bool ReadElement(XmlReader xr)
		{
			switch (xr.Name)
			{
				case "Description":
					Description = xr.ReadElementString().Trim();
					break;
				case "Restrictions":
					ArcOfFire = DataManager.ParseFloat(xr.GetAttribute("Arc"));
					Range = DataManager.ParseFloat(xr.GetAttribute("Range"));
					TimeBetweenShots = DataManager.ParseFloat(xr.GetAttribute("TimeBetweenShots"));
					break;
				case "Hints":
					HintValueModifier = DataManager.ParseFloat(xr.GetAttribute("Value"));
					break;
				case "Sound":
					FireSoundEffect = xr.GetAttribute("Fire");
					// The fire effect must already be registered with Sound3D; a missing one fails
					// the assert.
					Trace.Assert(Sound3D.Get(FireSoundEffect) != null, "Weapon fire effect not found " + FireSoundEffect);
					if (xr.GetAttribute("Explode") != null)
					{
						ExplodeSoundEffect = xr.GetAttribute("Explode");
						// An Explode name that matches a sound set is moved to ExplodeSoundSet and
						// ExplodeSoundEffect is cleared, so at most one of the two ends up set.
						if (SoundSet.Sets.ContainsKey(ExplodeSoundEffect))
						{
							ExplodeSoundSet = ExplodeSoundEffect;
							ExplodeSoundEffect = null;
							break;
						}
						else
						{
							Trace.Assert(Sound3D.Get(ExplodeSoundEffect) != null, "Weapon explode sound effect not found " + ExplodeSoundEffect);
						}
					}
					break;
				case "UpgradedBy":
					// Each UpgradedBy element adds one capability to this weapon and, if new, to
					// the shared WeaponCapsList.
					CapabilityType cap = CapabilityType.StringToType(xr.GetAttribute("Capability"));
					Trace.Assert(cap != null, "Unknown capability type in weapon " + xr.GetAttribute("Capability"));
					UpgradingCapabilities.Add(cap);
					if (!WeaponCapsList.Contains(cap))
					{WeaponCapsList.Add(cap);}
					break;
				default:
					return false;
			}
			return true;
		}


		// note - this is only part of a weapons attack - the rest is added by products of tech.
		internal float CalculateAirAttack(MilitaryProductionItem.Weapon st, CapabilityList capList)
		{
			float ret = 0;
			ret = st.Attack;
		 	// The cast to int truncates the product toward zero, e.g. Attack 7 with modifier 1.5
		 	// gives 10.5 and returns 10.
		 	ret = (int) (ret * GetTechAttackModifier(capList));
			return ret;
		}

		internal float CalculateGroundAttack(MilitaryProductionItem.Weapon st, CapabilityList capList)
		{
			float ret = 0;
			ret = st.GroundAttack;
		 	// Same truncation as the air attack, applied to the ground attack value.
		 	ret = (int) (ret * GetTechAttackModifier(capList));
			return ret;
		}

		public float GetRange(CapabilityList capList)
		{
			float ret = Range;
			// if we have extended ranged, we use that - basic / distributed
			int extendedRange = capList == null ? -1 : capList.CapabilityLevel(CapabilityType.ExtraBeamRange);
			// Range grows only when a level is known and this weapon lists ExtraBeamRange among
			// its upgraders; otherwise the base Range is returned.
			if (extendedRange >= 0 && UpgradingCapabilities.Contains(CapabilityType.ExtraBeamRange))
			{
				ret *= Rules.BeamRangeModidier(extendedRange);
			}
			return ret;
		}
		private float GetTechAttackModifier(CapabilityList capList)
		{
			// No capabilities means no upgrades, so the neutral multiplier 1 is returned without
			// checking anything.
			if (capList == null || capList.Count == 0)
			{
				return 1.0f;
			}
			// Each applicable upgrade multiplies into ret, e.g. factors 1.2 and 1.5 give 1.8; a
			// level of -1 leaves ret unchanged.
			float ret = 1.0f;
			if (UpgradingCapabilities.Contains(CapabilityType.BrightBeams))
			{
				int brightBeamsLevel = capList.CapabilityLevel(CapabilityType.BrightBeams);
				if (brightBeamsLevel != -1)
				{
					ret *= Rules.BeamUpgradeModifier(brightBeamsLevel);
				}
			}
			if (UpgradingCapabilities.Contains(CapabilityType.PowerBeams))
			{
				int powerBeamsLevel = capList.CapabilityLevel(CapabilityType.PowerBeams);
				if (powerBeamsLevel != -1)
				{
					ret *= Rules.BeamUpgradeModifier(powerBeamsLevel);
				}
			}
			// Warheads use their own modifier table, unlike the two beam upgrades above.
			if (UpgradingCapabilities.Contains(CapabilityType.AntimatterWarheads))
			{
				int antimatterWarheadsLevel = capList.CapabilityLevel(CapabilityType.AntimatterWarheads);
				if (antimatterWarheadsLevel != -1)
				{
					ret *= Rules.WarheadUpgradeModifier(antimatterWarheadsLevel);
				}
			}
			return ret;
		}
		public static WeaponType GetWeaponType(string name)
		{
			// Linear search for an exact, case-sensitive name match; returns the first match or
			// null.
			foreach (WeaponType t in WeaponTypes)
			{
				if (t.Name == name)
				{
					return t;
				}
			}
			return null;
		}


		public static void ReadDefinitionData()
		{
			// The base file is read with reload false; each add file then uses reload true so
			// same-named weapons replace earlier ones.
			XmlReader reader = DataManager.OpenModableXMLReader("XML\\WeaponTypes.xml");
			ReadDefinitionsFromFile(reader, false);
			DataManager.CloseXMLReader(reader);
			foreach (XmlReader xr in DataManager.GetModAddFiles("XML\\WeaponTypes_Add.xml"))
			{
				ReadDefinitionsFromFile(xr, true);
				DataManager.CloseXMLReader(xr);
			}
		}

		private static void ReadDefinitionsFromFile(XmlReader xr, bool reload)
		{
			// ReadStartElement requires the root element to be WeaponTypes and throws otherwise.
			xr.ReadStartElement("WeaponTypes");
			while (xr.IsStartElement())
			{
				WeaponType weapon = null;
				// The element name picks the concrete subclass; its ReadElement override decides
				// which child tags are accepted.
				switch (xr.Name)
				{
					case "BeamWeapon":
						weapon = new BeamWeaponType();
						break;
					case "ProjectileWeapon":
						weapon = new ProjectileWeaponType();
						break;
					case "ModelProjectileWeapon":
						weapon = new ModelProjectileWeaponType();
						break;
                    case "SprayWeapon":
                        weapon = new SprayWeaponType();
                        break;

                    case "SprayBeamWeapon":
                        weapon = new SprayBeamWeaponType();
                        break;
					case "SunBeamWeapon":
						weapon = new SunBeamWeaponType();
						break;
				}
				// An element name not in the switch stops reading further weapons from this file.
				if (weapon == null)
				{ break; }

				string name = xr.GetAttribute("Name");
				// Name comes from the weapon element's attribute before its children are read, so
				// reload removal can match on it.
				weapon.Name = name;
				if (reload)
				{
					_weaponTypes.RemoveAll(x => x.Name == name);
				}
				_weaponTypes.Add(weapon);
				// The loop walks the weapon element's descendants, passing each start element to
				// ReadElement, and ends once the reader returns to the weapon's depth.
				int lineDepth = xr.Depth;
				xr.Read();
				while (xr.Depth > lineDepth)	// Take me till I reach EndElement
                {
					if (xr.IsStartElement())
					{
						if (!weapon.ReadElement(xr))
						{
							// Any child tag no override accepts aborts loading with the localized
							// message plus the element name.
							throw new DataManager.DataLoadingException(StringDB.LOC[1236] + xr.Name, xr);
						}
					}
					xr.Read();
				}
				// Skips non-element nodes until the next start element or an end element is
				// reached.
				while (!xr.IsStartElement() && xr.NodeType != XmlNodeType.EndElement)
				{ xr.Read(); }
			}
			xr.ReadEndElement();
		}
	}

	abstract class BeamWeaponBaseType : WeaponType
	{
		public override float SecondsPerHit
		{
			get
			{
				return 0;
			}
		}

		float _dischargeTime;
		public float DischargeTime
		{
			get { return _dischargeTime; }
			protected set { _dischargeTime = value; }
		}

		/// <summary>
		/// Reads the beam pulse duration; everything else goes to WeaponType.ReadElement.
		/// </summary>
		protected override bool ReadElement(XmlReader xr)
		{
			switch (xr.Name)
			{
				case "Beam":
					DischargeTime = DataManager.ParseFloat(xr.GetAttribute("PulseDuration"));
					break;
				default:
					return base.ReadElement(xr);
			}
			return true;
		}
	}

	class BeamWeaponType : BeamWeaponBaseType
	{
		/// <summary>
		/// Only the names are stored while loading; each TextureElement is fetched on first use of
		/// its getter and cached.
		/// </summary>
		TextureElement _beamStartTE, _beamMiddleTE, _beamEndTE, _impactTE;
		string nameStartTE, nameMiddleTE, nameEndTE, nameImpactTE;
		public TextureElement BeamStartTE
		{
			get
			{
				// If the lookup returns null, the getter tries again on the next access.
				if (_beamStartTE == null)
				{
					_beamStartTE = Armada2526.Battle.Battle.ImageManager.GetTextureElement(nameStartTE);
				}
				return _beamStartTE;
			}
		}
		public TextureElement BeamMiddleTE
		{
			get
			{
				if (_beamMiddleTE == null)
				{
					_beamMiddleTE = Armada2526.Battle.Battle.ImageManager.GetTextureElement(nameMiddleTE);
				}
				return _beamMiddleTE;
			}
		}
		public TextureElement BeamEndTE
		{
			get
			{
				if (_beamEndTE == null)
				{
					_beamEndTE = Armada2526.Battle.Battle.ImageManager.GetTextureElement(nameEndTE);
				}
				return _beamEndTE;
			}
		}
		public TextureElement ImpactTE
		{
			get
			{
				if (_impactTE == null)
				{
					_impactTE = Armada2526.Battle.Battle.ImageManager.GetTextureElement(nameImpactTE);
				}
				return _impactTE;
			}
		}
		public float Width { get; private set; }
		public float ImpactSize { get; private set; }
		public int LinePixel { get; private set; }

		protected override bool ReadElement(XmlReader xr)
		{
			switch (xr.Name)
			{
				// Handles Beam itself with the same parsing as the base class, then adds
				// beam-specific Effects and ImpactEffect tags.
				case "Beam":
					DischargeTime = DataManager.ParseFloat(xr.GetAttribute("PulseDuration"));
					break;
				case "Effects":
					nameStartTE = xr.GetAttribute("Start");
					nameMiddleTE = xr.GetAttribute("Middle");
					nameEndTE = xr.GetAttribute("End");
					Width = DataManager.ParseFloat(xr.GetAttribute("Width"));
					// int.Parse throws if LinePixel is missing or not an integer, so this
					// attribute is required on Effects.
					LinePixel = int.Parse(xr.GetAttribute("LinePixel"));
					break;
				case "ImpactEffect":
					nameImpactTE = xr.GetAttribute("Name");
					ImpactSize = DataManager.ParseFloat(xr.GetAttribute("Size"));
					break;
				default:
					return base.ReadElement(xr);
			}
			return true;
		}
	}

    class ProjectileWeaponType : WeaponType
    {
        public override float SecondsPerHit
        {
            get
            {
                // E.g. TimeBetweenShots 5 gives 2, and 0.5 gives 0.5.
                return Math.Min(TimeBetweenShots, 2.0f);
            }
        }
        Type _projectileType;
        public Type ProjectileType
        {
            get { return _projectileType; }
            protected set{_projectileType = value;}
        }

        float _speed;
        public float Speed
        {
            get { return _speed; }
            protected set { _speed = value; }
        }

        float _duration;
        public float Duration
        {
            get { return _duration; }
            protected set { _duration = value; }
        }

        float _explosiveRadius;
        public float ExplosiveRadius
        {
            get { return _explosiveRadius; }
            protected set { _explosiveRadius = value; }
        }
        public bool Explosive
        {
	        // Derived, not read: any positive ExplosiveRadius makes the projectile explosive.
	        get { return _explosiveRadius>0; }
        }

        float _autoResolveHitChance;
        public float AutoresolveHitChance
        {
            get { return _autoResolveHitChance; }
            protected set { _autoResolveHitChance = value; }
        }
        public bool DistributedSearch {get; protected set; }

        float _detonationRadius;
        public float DetonationRadius
        {
            get { return _detonationRadius; }
            protected set { _detonationRadius = value; }
        }


        TextureElement _initialTE, _mainTE, _endTE;
        string nameInitialTE, nameMainTE, nameEndTE;
        public TextureElement InitialTE
        {
            get
            {
                // Initial and end textures are optional: a null name skips the lookup and the
                // getter returns null, whereas MainTE always looks its name up.
                if (_initialTE == null && nameInitialTE != null)
                {
                    _initialTE = Armada2526.Battle.Battle.ImageManager.GetTextureElement(nameInitialTE);
                }
                return _initialTE;
            }
        }
        public TextureElement MainTE
        {
            get
            {
                if (_mainTE == null)
                {
                    _mainTE = Armada2526.Battle.Battle.ImageManager.GetTextureElement(nameMainTE);
                }
                return _mainTE;
            }
        }
        public TextureElement EndTE
        {
            get
            {
                if (_endTE == null && nameEndTE != null)
                {
                    _endTE = Armada2526.Battle.Battle.ImageManager.GetTextureElement(nameEndTE);
                }
                return _endTE;
            }
        }
        public float Width { get; private set; }

        protected override bool ReadElement(XmlReader xr)
        {
            switch (xr.Name)
            {
                case "Projectile":
                    Speed = DataManager.ParseFloat(xr.GetAttribute("Velocity"));
                    Duration = DataManager.ParseFloat(xr.GetAttribute("Duration"));
                    ExplosiveRadius = DataManager.ParseFloat(xr.GetAttribute("ExplosiveRadius"));
                    DetonationRadius = DataManager.ParseFloat(xr.GetAttribute("DetonationRadius"));
                    AutoresolveHitChance = DataManager.ParseFloat(xr.GetAttribute("AutoResolveHitChance"));
                    String distSearchString = xr.GetAttribute("DistributedSearch");
                    // DistributedSearch stays false unless the attribute is present and non-empty;
                    // bool.Parse accepts true or false in any case and throws on other text.
                    if (! String.IsNullOrEmpty(distSearchString))
                        DistributedSearch = bool.Parse(distSearchString);
                    String type = xr.GetAttribute("Projectile");
                    // The Projectile attribute picks the runtime projectile class; an unknown
                    // value fails the assert and returns false, which aborts loading.
                    switch (type)
                    {
                        case "Pulse":
                            ProjectileType = typeof(BeamPulseProjectile);
                            break;
                        case "Tracking Pulse":
                            ProjectileType = typeof(TrackingBeamPulseProjectile);
                            break;
                        case "Tracking Model":
                            ProjectileType = typeof(TrackingModelProjectile);
                            break;
                        default:
                            Trace.Assert(false, "Unknown projectile type " + type);
                            return false;
                    }
                    break;

                case "Effects" :
                    // Same attribute names as the beam Effects tag, but only start, middle, end
                    // and width are read here.
                    nameInitialTE = xr.GetAttribute("Start");
                    nameMainTE = xr.GetAttribute("Middle");
                    nameEndTE = xr.GetAttribute("End");
                    Width = DataManager.ParseFloat(xr.GetAttribute("Width"));
					break;
                default:
                    return base.ReadElement(xr);
            }
            return true;
        }
    }

    class ModelProjectileWeaponType : ProjectileWeaponType
    {
        public MeshRef Mesh { get; protected set; }
        public TextureRef Texture { get; protected set; }
        public Matrix ScaleMatrix { get; protected set; }
        public float Scale { get; protected set; }
        public Material Material { get; protected set; }
        public string ModelName { get; protected set; }
        public string TextureName { get; protected set; }
        public float FlyStraightTime { get; protected set; }  // The projectile is flying this time or a min. distance (MinRange)
        public float MinRange { get; protected set; }

        public void LoadGraphics()
        {
            ExtendedMaterial[] mats;
            // The mesh is loaded by ModelName, which must already have been read from the Model
            // element.
            Mesh = Armada.imageManager.LoadMesh(ModelName, false, out mats);

            // Uses the first material of the loaded mesh, so the mesh must come with at least one
            // material.
            Material mat = mats[0].MaterialD3D;
            mat.Diffuse = mats[0].MaterialD3D.Diffuse;
            mat.Ambient = mats[0].MaterialD3D.Ambient;
            mat.Specular = mats[0].MaterialD3D.Specular;
            mat.Power = mats[0].MaterialD3D.Power;
            Material = mat;
            // Texture is loaded by TextureName from the same Model element.
            Texture = Armada.imageManager.LoadTexture(TextureName);
        }

        public void Release()
        {
            // Each reference is decremented only if it was set, so Release before LoadGraphics
            // does nothing.
            if (Mesh != null)
            { Mesh.DecRefCount(); }
            if (Texture != null)
            { Texture.DecRefCount(); }
        }

        protected override bool ReadElement(XmlReader xr)
        {
            switch (xr.Name)
            {
                case "Model":
                    ModelName = xr.GetAttribute("File");
                    TextureName = xr.GetAttribute("Texture");
                    Scale = DataManager.ParseFloat(xr.GetAttribute("Scale"));
                    // The uniform scale matrix is built once at load time from Scale.
                    ScaleMatrix = Matrix.Scaling(Scale, Scale, Scale);
                    break;
                case "Details":
	                // Details here reads straight-flight time and minimum range; SunBeamWeaponType
	                // reads NumShots from an element with the same name.
	                FlyStraightTime = DataManager.ParseFloat(xr.GetAttribute("StraightTime"));
					MinRange = DataManager.ParseFloat(xr.GetAttribute("MinRange"));
					break;
                default:
                    return base.ReadElement(xr);
            }
            return true;
        }
    }

    class SprayWeaponType : WeaponType
    {
	    /// <summary>
	    /// Spray weapons add no tags of their own and accept only the base WeaponType elements.
	    /// </summary>
	    public override float SecondsPerHit
	    {
		    get { return 0; }
	    }
    }

    class SprayBeamWeaponType : BeamWeaponBaseType
    {
    	public string EffectName { get; private set; }

    	protected override bool ReadElement(XmlReader xr)
		{
    		switch (xr.Name)
			{
				// Effects here holds only a particle effect name; Beam is handled by
				// BeamWeaponBaseType.
				case "Effects":
    				EffectName = xr.GetAttribute("ParticleEffect");
					break;
				default:
					return base.ReadElement(xr);
			}
    		return true;
		}
    }

	class SunBeamWeaponType : ProjectileWeaponType
	{
		public int NumShots { get; protected set; }

		protected override bool ReadElement(XmlReader xr)
		{
			switch (xr.Name)
			{
				case "Details":
					// int.Parse throws on a missing or non-integer NumShots, so Details must carry
					// it for this type.
					NumShots = int.Parse(xr.GetAttribute("NumShots"));
					break;
				default:
					return base.ReadElement(xr);
			}
			return true;
		}
	}
}

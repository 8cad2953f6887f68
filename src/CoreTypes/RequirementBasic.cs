/*
 * Decides whether an action is allowed, checked at a map square, at a colony or for a player. Each
 * Evaluate returns null when its condition holds and otherwise a message string saying what is
 * missing. Where a class reads RequireTrue, that flag flips the test so the condition must be
 * absent instead of present. Constructors that take an XmlReader read the element's attributes and
 * then call Read to step past it. Some classes resolve names into game objects only in Validate,
 * so Validate has to run before Evaluate. RequireAll and RequirementAlternative combine child
 * requirements as "all must hold" and "any one may hold".
 */
using System;
using System.Collections.Generic;
using System.Xml;

using Cydato.Forms;
using Armada2526.Campaign;
using Armada2526.CoreGame;
using Cydato;

namespace Armada2526.CoreTypes
{
    /// <summary>
    /// Shared base for checks that count the evaluating player's ships in a square whose type
    /// reaches a minimum level of one capability. Subclasses supply the level and count and get
    /// both the test and the failure text from here.
    /// </summary>
    abstract class RequireShipsWithCapability : RequirementInSquare
    {
        public RequireShipsWithCapability(CapabilityType ct)
            : base(true)
        {
            Capability = ct;
        }

        CapabilityType _capability;
        public CapabilityType Capability
        {
            get { return _capability; }
            protected set { _capability = value; }
        }

        /// <summary>
        /// Counts p's ships in the square whose type has Capability at level or above, and succeeds
        /// once the count reaches number. The break only leaves the current fleet's loop, so later
        /// fleets can still add to the count; that cannot change the outcome because the count only
        /// grows. If number is zero or less, the result is true even with no ships.
        /// </summary>
        protected bool Evaluate(SPos pos, Player p, int level, int number)
        {
            int numShips = 0;
            foreach (Fleet fleet in Fleet.InSquare(p, pos))
                foreach (Ship s in fleet)
                    if (s.Type.Capabilities.CapabilityLevel(Capability) >= level)
                    {
                        numShips++;
                        if (numShips >= number)
                            break;
                    }
            if (numShips >= number)
                return true;
            return false;
        }

        /// <summary>
        /// Builds the failure text: the singular form when number is 1, otherwise the count
        /// formatted into the plural template. It then adds the capability name and level, and
        /// names an example ship type that can be produced with that capability. The text is
        /// wrapped at 40 characters.
        /// </summary>
        protected string ExplainRequirement(int level, int number)
        {
            string message;
            if(number == 1)
                message =  StringDB.LOC[1268];
            else
                message = string.Format(StringDB.LOC[1269], number);
            message += StringDB.LOC[1270] + Capability.Name + StringDB.LOC[1271] + level + ".\n";
            // A null example selects the alternative text in place of naming a ship type.
            ShipType s = ShipType.GetProducableExample(Capability, level);
            if (s == null)
                message += StringDB.LOC[1272];
            else
                message += StringDB.LOC[1273] + s.Plural;
            message = TaggedTextRenderer.WrapString(message, 40);
            return message;
        }
    }

    class RequireNShipsWithCapabilityLevel : RequireShipsWithCapability
    {
        public RequireNShipsWithCapabilityLevel(CapabilityType ct,
            int level, int number)
            : base(ct)
        {
            Level = level;
            Number = number;
        }

        int _level;
        public int Level
        {
            get { return _level; }
            protected set { _level = value; }
        }

        int _number;
        public int Number
        {
            get { return _number; }
            protected set { _number = value; }
        }

        /// <summary>
        /// Returns null when enough ships qualify, otherwise the explanation built from the same
        /// Level and Number.
        /// </summary>
        public override string Evaluate(SPos pos, Player p)
        {
            if (Evaluate(pos, p, Level, Number))
                return null;
            return ExplainRequirement(Level, Number);
        }
    }

    /// <summary>
    /// Passes when p has at least one ship in the square whose type's FoundColony level reaches the
    /// founding level that Rules reports for this square and player.
    /// </summary>
    class RequireColonyShip : RequirementInSquare
    {
        public RequireColonyShip()
            : base(true)
        {
        }

        public override string Evaluate(SPos pos, Player p)
        {
            // The required level depends on both position and player, so it is computed on every
            // evaluation rather than stored.
            int levelReq = Rules.FoundingLevelRequired(pos, p);
            int numReq = 1;
            int numShips = 0;
            foreach (Fleet fleet in Fleet.InSquare(p, pos))
            {
                foreach (Ship s in fleet)
                    if (ShipMeetsRequirement(s, levelReq))
                    {
                        numShips++;
                        if (numShips >= numReq)
                            break;
                    }
                // Checked after each fleet so the method returns as soon as one qualifying ship
                // has been seen.
                if (numShips >= numReq)
                    return null;
            }
            return Explanation(levelReq);
        }

        protected string Explanation(int level)
        {
            string message = StringDB.LOC[1268];
            // The level shown in the text is level + 1, while the example ship type below is
            // looked up with level itself.
            message += StringDB.LOC[1270] + CapabilityType.FoundColony.Name + StringDB.LOC[1271] + (level + 1).ToString() + ".\n";
            ShipType s = ShipType.GetProducableExample(CapabilityType.FoundColony, level);
            if (s == null)
                message += StringDB.LOC[1272];
            else
                message += StringDB.LOC[1273] + s.Plural;
            message = TaggedTextRenderer.WrapString(message, 40);
            return message;
        }

        protected bool ShipMeetsRequirement(Ship s, int level)
        {
            return s.Type.Level(CapabilityType.FoundColony) >= level;
        }

        /// <summary>
        /// Unlike Evaluate, this gathers every qualifying ship of p in the square, across all
        /// fleets, so callers can choose among them. It returns an empty list when none qualify.
        /// </summary>
        public List<Ship> GetListOfMatchingShips(SPos pos, Player p)
        {
            List<Ship> matches = new List<Ship>();
            int levelReq = Rules.FoundingLevelRequired(pos, p);
            foreach (Fleet fleet in Fleet.InSquare(p, pos))
                foreach (Ship s in fleet)
                    if (ShipMeetsRequirement(s, levelReq))
                        matches.Add(s);
            return matches;
        }
    }

    /// <summary>
    /// Decides which player may found a colony when several players have qualifying ships in the
    /// same square. It reuses ShipMeetsRequirement from RequireColonyShip. The founding level is
    /// computed for p and then applied to the ships of every player.
    /// </summary>
    class RequireNoInterferingPlayer : RequireColonyShip
    {
        public RequireNoInterferingPlayer()
        {
        }

        public override string Evaluate(SPos pos, Player p)
        {
            int levelReq = Rules.FoundingLevelRequired(pos, p);
            int numReq = 1;
            bool acceptable = false;
            // Both arrays are indexed by Player.Index, so the code expects every index to fall
            // below Game.players.Count.
            int[] numShips = new int[Game.players.Count];
            int[] totalProductionCostPerTurn = new int[Game.players.Count];
            // This overload takes no player, and each ship is tallied under its ControlPlayer.
            foreach (Fleet fleet in Fleet.InSquare(pos))
            {
                foreach (Ship s in fleet)
                {
                    if (ShipMeetsRequirement(s, levelReq))
                        numShips[s.ControlPlayer.Index]++;
                    // Construction cost is added for every ship, qualifying or not, so the
                    // production comparison weighs each player's whole presence in the square.
                    totalProductionCostPerTurn[s.ControlPlayer.Index] += s.Type.ConstructionCost;
                }
            }
            int numBidders = 0;
            int indexOfUs = -1;
            // A bidder is any player with at least one qualifying ship. indexOfUs is p's rank
            // among bidders in index order. For example, with bidders at indices 0 and 2 and p at
            // index 2, indexOfUs is 1. It stays -1 when p is not a bidder.
            for (int i = 0; i < numShips.Length; i++)
            {
                if (numShips[i] >= numReq)
                {
                    numBidders++;
                    if (i == p.Index)
                        indexOfUs = numBidders - 1;
                }
            }
            // An uncontested bid by p succeeds at once. Otherwise the square goes to the strictly
            // largest total construction cost, whether or not that player has a qualifying ship
            // here.
            if (numBidders == 1 && numShips[p.Index] >= numReq)
                acceptable = true;
            else
            {
                int winnerByForceOfProduction = -1;
                int mostProduction = 0;
                // A tie with the current maximum clears the winner, and a later, strictly larger
                // total sets a new one. Trace for totals [5, 3, 5]: index 0 becomes winner at 5,
                // index 1 is smaller, index 2 ties, so the result is -1. Because mostProduction
                // starts at 0, all-zero totals also end at -1.
                for (int i = 0; i < totalProductionCostPerTurn.Length; i++)
                {
                    if (totalProductionCostPerTurn[i] > mostProduction)
                    {
                        mostProduction = totalProductionCostPerTurn[i];
                        winnerByForceOfProduction = i;
                    }
                    else if (totalProductionCostPerTurn[i] == mostProduction)
                    {
                        winnerByForceOfProduction = -1;
                    }
                }
                if (winnerByForceOfProduction == p.Index)
                    acceptable = true;
                // With no single production winner, bidders take turns by turn number. In the
                // example above, p at rank 1 is accepted on turns where CurrentTurn % 2 == 1. The
                // numBidders > 0 guard avoids dividing by zero.
                if (winnerByForceOfProduction == -1 && numBidders > 0 && Game.CurrentTurn % numBidders == indexOfUs)
                    acceptable = true;
            }
            if (acceptable)
                return null;
            return StringDB.LOC[1274];
        }
    }

    /// <summary>
    /// Counts the colony's facilities that are FacType or an upgrade to it. With RequireTrue it
    /// demands at least NumRequired of them; with RequireTrue false it demands fewer than that.
    /// </summary>
    class RequireFacility : RequirementAtColony
    {
        public RequireFacility(string name, int num, bool requireTrue)
            : base(requireTrue)
        {
            _name = name;
            _numRequired = num;
        }

        /// <summary>
        /// The base is built with true, and then RequireTrue is replaced by the parsed Condition
        /// attribute. bool.Parse and int.Parse throw if an attribute is missing or malformed.
        /// </summary>
        public RequireFacility(XmlReader xr)
            : base(true)
        {
            _name = xr.GetAttribute("Name");
            RequireTrue = bool.Parse(xr.GetAttribute("Condition"));
            _numRequired = int.Parse(xr.GetAttribute("Number"));
            xr.Read();
        }

        string _name;
        public string Name
        {
            get { return _name; }
        }

        int _numRequired;
        public int NumRequired
        {
            get { return _numRequired; }
        }

        /// <summary>
        /// Filled in only by Validate, from Name.
        /// </summary>
        FacilityType _facType;
        public FacilityType FacType
        {
            get { return _facType; }
        }

        public override string Evaluate(Colony c)
        {
            int num = 0;
            // Counting stops at NumRequired because larger counts never change the result.
            foreach (Facility f in c.Facilities)
                if (f.FacilityType == FacType || f.FacilityType.IsUpgradeTo(FacType))
                {
                    num ++;
                    if (num >= NumRequired)
                        break;
                }
            if (num >= NumRequired)
            {
                if (RequireTrue)
                    return null;
                else
                {
                    // Failure messages use the singular template when exactly one facility is
                    // involved and the plural, count-bearing template otherwise.
                    if (NumRequired == 1)
                        return string.Format(StringDB.LOC[1275], FacType.Name);
                    return string.Format(StringDB.LOC[1276], FacType.Plural);
                }
            }
            else
            {
                if (!RequireTrue)
                    return null;
                else
                {
                    if (NumRequired == 1)
                        return string.Format(StringDB.LOC[1277], FacType.Name);
                    return string.Format(StringDB.LOC[1278], NumRequired, FacType.Plural);
                }
            }
        }

        /// <summary>
        /// Resolves Name to a FacilityType and throws a ValidationException naming the missing type
        /// when none is found, before deferring to the base check.
        /// </summary>
        public override bool Validate()
        {
            _facType = FacilityType.FindByID(Name);
            if (FacType == null)
                throw new DataManager.ValidationException("Facility Requirement", 
                    "Undefined facility type " + Name);
            return base.Validate();
        }
    };

    /// <summary>
    /// Looks for a facility with the ResearchCenter capability among those the colony has or is
    /// producing. RequireTrue chooses whether one must exist or must be absent.
    /// </summary>
    class RequireResearchCenter : RequirementAtColony
    {
        public RequireResearchCenter(XmlReader xr)
            : base(bool.Parse(xr.GetAttribute("Condition")))
        {
            xr.Read();
        }

        public override string Evaluate(Colony c)
        {
            bool found = false;
            foreach (FacilityType ft in c.FacilitiesExistingOrInProduction())
                if (ft.Capabilities.HasCapability(CapabilityType.ResearchCenter))
                {
                    found = true;
                    break;
                }
            if (found && !RequireTrue)
                return StringDB.LOC[1279];
            if (!found && RequireTrue)
                return StringDB.LOC[1280];
            return null;
        }
    }
     
    /// <summary>
    /// With RequireTrue, a missing star or an asteroid belt marked NO fails. Without it, only a
    /// star whose belt is marked YES fails. Any other TriState value passes both ways.
    /// </summary>
    class RequireAsteroidBelt : RequirementInSquare
    {
        public RequireAsteroidBelt(XmlReader xr)
            : base(bool.Parse(xr.GetAttribute("Condition")))
        {
            xr.Read();
        }

        public override string Evaluate(SPos pos, Player p)
        {
            Star star = Game.sMap.GetStarAt(pos);
            if (RequireTrue)
                { if (star == null || star.asteroidBelt == Star.TriState.NO) return StringDB.LOC[1281]; }
            else
                { if (star != null && star.asteroidBelt == Star.TriState.YES) return StringDB.LOC[1282]; }            
            return null;
        }
    } 

    /// <summary>
    /// Same rule as the asteroid-belt check, applied to the star's ortCloud state: a missing star
    /// or NO fails when required, and only YES fails when forbidden.
    /// </summary>
    class RequireOrtCloud : RequirementInSquare
    {
        public RequireOrtCloud(XmlReader xr)
            : base(bool.Parse(xr.GetAttribute("Condition")))
        {
            xr.Read();
        }

        public override string Evaluate(SPos pos, Player p)
        {
            Star star = Game.sMap.GetStarAt(pos);
            if (RequireTrue)
                {
                    if (star == null || star.ortCloud == Star.TriState.NO)
                        return StringDB.LOC[1283];
                }
            else
                {
                    if (star != null && star.ortCloud == Star.TriState.YES)
                        return StringDB.LOC[1284];
                }
            return null;
        }
    }
    
    /// <summary>
    /// A planet counts as present when the star's planetType reports isValid. A missing star fails
    /// the positive form and satisfies the negative form.
    /// </summary>
    class RequirePlanet : RequirementInSquare
    {
        public RequirePlanet(XmlReader xr)
            : base(bool.Parse(xr.GetAttribute("Condition")))
        {
            xr.Read();
        }

        public override string Evaluate(SPos pos, Player p)
        {
            Star star = Game.sMap.GetStarAt(pos);
            if (RequireTrue)
                { if (star == null || !star.planetType.isValid) return StringDB.LOC[1285]; }
            else
                { if (star != null && star.planetType.isValid) return StringDB.LOC[1286]; }
            return null;
        }
    }

  
    /// <summary>
    /// Checks only whether a star exists at the position. The bool constructor lets code build the
    /// check directly without XML.
    /// </summary>
    class RequireStar : RequirementInSquare
    {
        public RequireStar(XmlReader xr)
            : base(bool.Parse(xr.GetAttribute("Condition")))
        {
            xr.Read();
        }

        public RequireStar(bool condition)
            : base(condition)
        {
        }

        public override string Evaluate(SPos pos, Player p)
        {
            Star star = Game.sMap.GetStarAt(pos);
            if (RequireTrue)
            {
                if (star == null)
                    return StringDB.LOC[1287];
            }
            else
            {
                if (star != null)
                    return "Requires there be no star";
            }
            return null;
        }
    }   

    /// <summary>
    /// Star qualities are compared by order. When required, the star's quality must be at least the
    /// named one; when forbidden, it must be below it. qualityName is kept only for the messages.
    /// </summary>
    class RequireSystemQuality : RequirementInSquare
    {
        Star.QualityType quality;
        string qualityName;

        public RequireSystemQuality(XmlReader xr)
            : base(bool.Parse(xr.GetAttribute("Condition")))
        {
            qualityName = xr.GetAttribute("Quality");
            quality = Star.GetQualityFromName(qualityName);
            xr.Read();
        }

        public override string Evaluate(SPos pos, Player p)
        {
            Star star = Game.sMap.GetStarAt(pos);
            if (RequireTrue)
                { if (star == null || star.Quality < quality) return string.Format( StringDB.LOC[1288], qualityName); }
            else
                { if (star != null && star.Quality >= quality) return string.Format( StringDB.LOC[1289], qualityName); }
            return null;
        }
    } 
    
    /// <summary>
    /// Matches the star's starType ID against TypeName as an exact string.
    /// </summary>
    class RequireStarType : RequirementInSquare
    {
        public readonly string TypeName;

        public RequireStarType(XmlReader xr)
            : base(bool.Parse(xr.GetAttribute("Condition")))
        {
            TypeName = xr.GetAttribute("Type");
            xr.Read();
        }

        public override string Evaluate(SPos pos, Player p)
        {
            Star star = Game.sMap.GetStarAt(pos);
            if (RequireTrue)
                { if (star == null || star.starType.ID != TypeName) return string.Format(StringDB.LOC[1290], TypeName); }
            else
                { if (star != null && star.starType.ID == TypeName) return string.Format(StringDB.LOC[1291], TypeName); }
            return null;
        }

        /// <summary>
        /// Reports false, rather than throwing, when no known star type has this ID.
        /// </summary>
        public override bool Validate()
        {
            return Star.StarType.items.Exists(delegate(Star.StarType x)
            { return x.ID == TypeName; });
        }
    } 

    /// <summary>
    /// The positive form needs a star with a valid planet whose type ID equals typeName. The
    /// negative form fails only when an existing star's planetType ID matches, and it does not
    /// consult isValid.
    /// </summary>
    class RequirePlanetType : RequirementInSquare
    {
        string typeName;

        public RequirePlanetType(XmlReader xr)
            : base(bool.Parse(xr.GetAttribute("Condition")))
        {
            typeName = xr.GetAttribute("Type");
            xr.Read();
        }

        public override string Evaluate(SPos pos, Player p)
        {
            Star star = Game.sMap.GetStarAt(pos);
            if (RequireTrue)
                { if (star == null || !star.planetType.isValid || star.planetType.ID != typeName) return string.Format(StringDB.LOC[1292], typeName); }
            else
                { if (star != null && star.planetType.ID == typeName) return string.Format(StringDB.LOC[1291], typeName); }
            return null;
        }

        /// <summary>
        /// Reports false when no known planet type has this ID.
        /// </summary>
        public override bool Validate()
        {
            return Star.PlanetType.items.Exists(delegate(Star.PlanetType x)
            { return x.ID == typeName; });
        }
    } 

    /// <summary>
    /// Passes when the colony's population of its controlling player's race reaches NumRequired.
    /// Other races living in the colony are not counted.
    /// </summary>
    class RequireOwnPopulation : RequirementAtColony
    {
        public RequireOwnPopulation(int num)
            : base(true)
        {
            _numRequired = num;
        }

        public RequireOwnPopulation(XmlReader xr)
            : base(true)
        {
            _numRequired = int.Parse(xr.GetAttribute("Number"));
            xr.Read();
        }

        int _numRequired;
        public int NumRequired
        {
            get { return _numRequired; }
        }

        public override string Evaluate(Colony c)
        {
            int pop = c.GetPopulation(c.ControllingPlayer.Race.Index);
            if (pop >= NumRequired)
                return null;
            return string.Format(StringDB.LOC[1293], NumRequired);
        }
    }  
    
    
    /// <summary>
    /// Compares the colony's founding player with the evaluating player. A square with no colony
    /// fails whichever way RequireTrue is set.
    /// </summary>
    class RequireFounder : RequirementInSquare
    {
        public RequireFounder(XmlReader xr) : base(true)
        {
            RequireTrue = bool.Parse(xr.GetAttribute("Condition"));
            xr.Read();
        }

        public override string Evaluate(SPos pos, Player p)
        {
            Colony c = Colony.GetColonyAt(pos);
            if (c == null)
                return StringDB.LOC[1266];
            if (!RequireTrue)
            {
                if (c.FoundingPlayer == p)
                    return StringDB.LOC[1294];
            }
            else
            {
                if (c.FoundingPlayer != p)
                    return StringDB.LOC[1295];
            }
            return null;
        }
    }
    
    /// <summary>
    /// Looks for the item in the current trade of any route importing into the colony. The item is
    /// resolved from its ID when the XML is read.
    /// </summary>
    class RequireTradeItemAvailabe : RequirementAtColony
    {
        Trade.TradeItem item;

        public RequireTradeItemAvailabe(XmlReader xr): base(bool.Parse(xr.GetAttribute("Condition")))
        {
            string itemID = xr.GetAttribute("Item");
            item = Trade.TradeItem.IDToObject(itemID);
            xr.Read();
        }

        public override string Evaluate(Colony c)
        {
            bool found = false;
            foreach (TradeRoute tr in c.ImportTradeRoutes)
                if (tr.CurrentTrade.Exists(delegate(TradeRoute.ItemRecord x) { return x.Item == item; }))
            {
                found = true;
                break;
            }
            if (found && !RequireTrue)
                return StringDB.LOC[1800];
            if (!found && RequireTrue)
                return StringDB.LOC[1799];
            return null;
        }
    }

    /// <summary>
    /// Treats the item as produced when it is among the colony's special export items.
    /// </summary>
    class RequireTradeItemProduced : RequirementAtColony
    {
        public readonly Trade.TradeItem Item;
        public RequireTradeItemProduced(XmlReader xr)
            : base(bool.Parse(xr.GetAttribute("Condition")))
        {
            string itemID = xr.GetAttribute("Item");
            Item = Trade.TradeItem.IDToObject(itemID);
            xr.Read();
        }

        public override string Evaluate(Colony c)
        {
            bool found = (c.SpecialExportItems.Contains(Item));
            if (found && !RequireTrue)
                return StringDB.LOC[1802];
            if (!found && RequireTrue)
                return StringDB.LOC[1801];
            return null;
        }
    }

    /// <summary>
    /// Passes according to whether any discovered feature of the star at the position carries an
    /// effect of the configured type. Features not yet discovered do not count, and a square
    /// without a star counts as not found.
    /// </summary>
    class RequireSystemFeatureEffect : RequirementInSquare
    {
        string effectName;
        SystemFeature.EffectType effect;

        public RequireSystemFeatureEffect(XmlReader xr)
            : base(bool.Parse(xr.GetAttribute("Condition")))
        {
            effectName = xr.GetAttribute("Effect");
            // Enum.Parse throws when the Effect attribute names no EffectType member.
            effect = (SystemFeature.EffectType)Enum.Parse(typeof(SystemFeature.EffectType), effectName);
            xr.Read();
        }

        public override string Evaluate(SPos pos, Player p)
        {
            bool found = false;
            Star star = Game.sMap.GetStarAt(pos);
            if (star != null)
                found = star.DiscoveredFeatures.Exists(delegate(SystemFeature x)
                {
                    return x.Effects.Exists(delegate(SystemFeature.Effect y) {
                    return y.Type == effect; });
                });
            if (!found && RequireTrue)
                return StringDB.LOC[1810];
            if (found && !RequireTrue)
                return StringDB.LOC[1811];
            return null;
        }
    }

    /// <summary>
    /// Holds a nested Requirements collection and passes only when that collection reports all of
    /// its requirements fulfilled. Otherwise it returns the reason the collection gives.
    /// </summary>
    class RequireAll : Requirement
    {
        Requirements _reqList;
        public Requirements ReqList
        {
            get { return _reqList;}
        }

        /// <summary>
        /// The nested list is read from the same XML element through Requirements.ReadXMLElement.
        /// </summary>
        public RequireAll(XmlReader xr)
            : base(true)
        {
            Requirements reqlist = new Requirements();
            reqlist.ReadXMLElement(xr);
            _reqList = reqlist;
        }

        public RequireAll(Requirements req)
            : base(true)
        {
            _reqList = req;
        }

        public override bool Validate()
        {
            return ReqList.ValidateAll();
        }

        public override string Evaluate(SPos pos, Player p)
        {
            string reason;
            bool fulfilled = ReqList.Evaluate(pos, p, out reason);
            if (fulfilled)
                return null;
            return reason;
        }
    }

    /// <summary>
    /// Passes as soon as any child requirement passes, and an empty list passes. On failure it
    /// returns every child's message joined by a separator. For example, children failing with "A"
    /// and "B" give "A", the separator, then "B".
    /// </summary>
    class RequirementAlternative : Requirement
    {
        List< Requirement> _reqList = new List< Requirement>();
        public List< Requirement> ReqList
        {
            get { return _reqList; }
        }

        public RequirementAlternative( List< Requirement> list) 
            : base(true)
        {
            _reqList.AddRange(list);
        }
    
        public RequirementAlternative(XmlReader xr)
            : base(true)
        {
            // Steps into the element and reads child requirements until its end tag. The loop
            // itself advances the reader only over non-element nodes such as whitespace, so each
            // child element has to be consumed by CreateFromXmlElement.
            xr.Read();
            while (xr.NodeType != XmlNodeType.EndElement)
            {
                if (xr.NodeType != XmlNodeType.Element)
                {
                    xr.Read();
                    continue;
                }
                Requirement req = CreateFromXmlElement(xr);
                _reqList.Add(req);
            }
            xr.ReadEndElement();
        }

        public override bool Validate()
        {
            bool valid = true;
            // Uses &= rather than && so every child is validated even after one fails.
            foreach (Requirement r in ReqList)
                valid &= r.Validate();
            return valid;
        }

        public override string Evaluate(SPos pos, Player p)
        {
            string fail = null;
            foreach (Requirement r in ReqList)
            {
                string status = r.Evaluate(pos, p);
                if (status == null)
                    return null;
                if (fail == null)
                    fail = status;
                else
                    fail += StringDB.LOC[1296] + status;
            }
            return fail;
        }
    }

    /// <summary>
    /// Never passes: Evaluate ignores its arguments and always returns the same message.
    /// </summary>
    class RequirementNever : Requirement
    {
        public RequirementNever()
        {
        }

        public RequirementNever(XmlReader xr)
        {
            xr.Read();
        }

        public override string Evaluate(SPos pos, Player p)
        {
            return StringDB.LOC[1297];
        }
    }

    /// <summary>
    /// Base for checks that depend only on the player. It adapts the square-based Evaluate by
    /// discarding the position.
    /// </summary>
    abstract class RequirementOfPlayer : Requirement
    {
        public abstract string Evaluate(Player p);

        public override string Evaluate(SPos pos, Player p)
        {
            return Evaluate(p);
        }

        protected RequirementOfPlayer()
        {
        }
    }

    class RequireRace : RequirementOfPlayer
    {
        Race _race;
        public Race Race
        {
            get { return _race; }
        }

        public RequireRace(Race r)
        {
            _race = r;
        }   

        /// <summary>
        /// Looks up the race by exact Name and throws a DataLoadingException, carrying the reader,
        /// when no race matches.
        /// </summary>
        public RequireRace(XmlReader xr)
        {
            string name = xr.GetAttribute("Name");
            _race = Race.Races.Find(delegate(Race r) { return r.Name == name; });
            if (_race == null)
                throw new DataManager.DataLoadingException(StringDB.LOC[1298] + name, xr);
            RequireTrue = bool.Parse(xr.GetAttribute("Condition"));
            xr.Read();
        }
        
        public override string Evaluate(Player p)
        {
            if (RequireTrue)
            {
                if(Race != p.Race)
                    return string.Format(StringDB.LOC[1299], Race.Name );
            }
            else
            {
                if(Race == p.Race)
                    return string.Format(StringDB.LOC[1300], Race.Name );
            }
            return null;
        }
    }

    /// <summary>
    /// Passes when the player's level in the capability reaches Level. This check never reads
    /// RequireTrue.
    /// </summary>
    class RequireCapability : RequirementOfPlayer
    {
        public RequireCapability(string typeName, int l)
        {
            Level = l;
            Type = CapabilityType.StringToType(typeName);
        }

        /// <summary>
        /// Chains to the string constructor with the Name and Level attributes, then steps past the
        /// element.
        /// </summary>
        public RequireCapability(XmlReader xr)
            : this(xr.GetAttribute("Name"), int.Parse(xr.GetAttribute("Level")))
        {
            xr.Read();
        }

        public int Level
        {
            get;
            protected set;
        }

        public CapabilityType Type
        {
            get;
            protected set;
        }

        public override string Evaluate(Player p)
        {
            if (p.Capabilities.CapabilityLevel(Type) >= Level)
                return null;
            return string.Format(StringDB.LOC[1303], Type.Name, Level);
        }
    }

    /// <summary>
    /// Searches every colony of p, counting facilities in production as well as existing ones, for
    /// the ResearchNexus capability. The break leaves only the inner loop, so later colonies are
    /// still scanned, which does not change the result.
    /// </summary>
    class RequireResearchNexus : RequirementOfPlayer
    {
        public RequireResearchNexus(XmlReader xr)
        {
            RequireTrue = bool.Parse(xr.GetAttribute("Condition"));
            xr.Read();
        }

        public override string Evaluate(Player p)
        {
            bool found = false;
            foreach (Colony c in Colony.ColoniesOf(p))
                foreach (FacilityType ft in c.FacilitiesExistingOrInProduction())
                    if (ft.Capabilities.HasCapability(CapabilityType.ResearchNexus))
                    {
                        found = true;
                        break;
                    }

            if (found && !RequireTrue)
                return StringDB.LOC[1304];
            if (!found && RequireTrue)
                return StringDB.LOC[1305];
            return null;
        }
    }

    /// <summary>
    /// Same search as the research-nexus check, looking for the SupremeFleetHQ capability instead.
    /// </summary>
    class RequireSupremeFleetHQ : RequirementOfPlayer
    {
        public RequireSupremeFleetHQ(XmlReader xr)
        {
            RequireTrue = bool.Parse(xr.GetAttribute("Condition"));
            xr.Read();
        }

        public override string Evaluate(Player p)
        {
            bool found = false;
            foreach (Colony c in Colony.ColoniesOf(p))
                foreach (FacilityType ft in c.FacilitiesExistingOrInProduction())
                    if (ft.Capabilities.HasCapability(CapabilityType.SupremeFleetHQ))
                    {
                        found = true;
                        break;
                    }
            if (found && !RequireTrue)
                return StringDB.LOC[1304];
            if (!found && RequireTrue)
                return StringDB.LOC[1305];
            return null;
        }
    }  

    /// <summary>
    /// Passes according to whether the player has the technology, in the direction RequireTrue
    /// selects.
    /// </summary>
    class RequireTechnology : RequirementOfPlayer
    {
        public RequireTechnology(string itemName, bool condition)
        {
            RequireTrue = condition;
            ItemName = itemName;
        }

        public RequireTechnology(XmlReader xr)
            : this(xr.GetAttribute("Item"), bool.Parse(xr.GetAttribute("Condition")))
        {
            xr.Read();
        }

        public string ItemName
        {
            get;
            private set;
        }

        /// <summary>
        /// Set only by Validate from ItemName, so Evaluate relies on Validate having run first.
        /// </summary>
        public TechnologyItem Item
        {
            get;
            protected set;
        }

        public override string Evaluate(Player p)
        {
            if (p.HasTechnology(Item))
            {
                if (RequireTrue)
                    return null;
                return string.Format(StringDB.LOC[1306], Item.Name);
            }
            else
            {
                if (!RequireTrue)
                    return null;
                return string.Format(StringDB.LOC[1307], Item.Name);
            }
        }

        /// <summary>
        /// Resolves ItemName and reports false when no technology item has that ID. Otherwise it
        /// defers to the base check.
        /// </summary>
        public override bool Validate()
        {
            Item = TechnologyItem.IDToItem(ItemName);
            if(Item == null)
                return false;
            return base.Validate();
        }
    }
}

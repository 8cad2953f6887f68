/*
 * Models conditions, such as a colony at a square or player traits, as Requirement objects whose
 * Evaluate returns null when satisfied or a localized reason when not. Requirements holds a list
 * of them and offers several ways to check it: a full evaluation with an explanation, a
 * player-only check that skips colony-based requirements, and a check that ignores technology.
 * Colony-based requirements first look up the colony at the position and insist it is controlled
 * by the player. Lists are loaded from XML through CreateFromXmlElement, which maps element names
 * to subclasses, and AllSimpleRequirements flattens nested groups.
 */
using System.Collections.Generic;
using static Armada2526.DataManager;
using System.Xml;
using Cydato;

namespace Armada2526.CoreTypes
{
    using Campaign;

    internal class Requirements : List<Requirement>
    {
        public Requirements()
        {
        }

        /// <summary>
        /// Wraps Evaluate and drops its explanation.
        /// </summary>
        public bool Met(
            SPos pos,
            Armada2526.CoreGame.Player p)
        {
            string str;
            return this.Evaluate(pos, p, out str);
        }

        /// <summary>
        /// Checks only the requirements that don't need a colony, at a placeholder position (0, 0),
        /// so any position-based check in the list is judged at that square. An empty list is met.
        /// </summary>
        public bool Met(
            Armada2526.CoreGame.Player p)
        {
            SPos spos = new SPos(0, 0);
            bool met = true;
            foreach (Requirement requirement in this)
            {
                if (!(requirement is RequirementAtColony))
                {
                    string res = requirement.Evaluate(spos, p);
                    if (res != null)
                    {
                        met = false;
                    }
                    if (!met)
                    {
                        break;
                    }
                }
            }
            return met;
        }

        /// <summary>
        /// Same walk as Evaluate, but it skips RequireTechnology and its subclasses, since the is
        /// test also matches derived types, and it gives no explanation.
        /// </summary>
        public bool MetExcludingTech(
            SPos pos,
            Armada2526.CoreGame.Player p)
        {
            Armada2526.CoreGame.Colony col = null;
            bool met = true;
            foreach (Requirement requirement in this)
            {
                if (requirement is RequirementAtColony)
                {
                    // The colony is looked up once, on the first colony-based requirement, and
                    // reused for the rest.
                    if (col == null)
                        col = Armada2526.CoreGame.Colony.GetColonyAt(pos);
                    // A missing colony, or one controlled by another player, fails every
                    // colony-based requirement.
                    if (col == null || col.ControllingPlayer != p)
                    {
                        met = false;
                    }
                    else
                    {
                        string str = (requirement as RequirementAtColony).Evaluate(col);
                        if (str != null)
                        {
                            met = false;
                        }
                    }
                }
                else if (!(requirement is RequireTechnology))
                {
                    string str = requirement.Evaluate(pos, p);
                    if (str != null)
                    {
                        met = false;
                    }
                }
                if (!met)
                {
                    break;
                }
            }
            return met;
        }

        /// <summary>
        /// Stops at the first failing requirement, so explanation holds only that one reason; when
        /// all requirements pass it keeps the default text.
        /// </summary>
        public bool Evaluate(
            SPos pos,
            Armada2526.CoreGame.Player p,
            out string explanation)
        {
            Armada2526.CoreGame.Colony col = null;
            explanation = "All requirements are met";
            bool allMet = true;
            foreach (Requirement requirement in this)
            {
                if (requirement is RequirementAtColony)
                {
                    if (col == null)
                        col = Armada2526.CoreGame.Colony.GetColonyAt(pos);
                    if (col == null || col.ControllingPlayer != p)
                    {
                        allMet = false;
                        // Chooses between the text for a foreign colony and the text for no
                        // colony. These keys differ from the ones
                        // RequirementAtColony.Evaluate(pos, p) returns, because Evaluate(col) is
                        // called directly below.
                        explanation = col != null ? StringDB.LOC[1261] : StringDB.LOC[1260];
                    }
                    else
                    {
                        string str = (requirement as RequirementAtColony).Evaluate(col);
                        if (str != null)
                        {
                            explanation = str;
                            allMet = false;
                        }
                    }
                }
                else
                {
                    string str = requirement.Evaluate(pos, p);
                    if (str != null)
                    {
                        explanation = str;
                        allMet = false;
                    }
                }
                if (!allMet)
                {
                    break;
                }
            }
            return allMet;
        }

        /// <summary>
        /// Compares exact runtime types, so a subclass of T does not match; returns null when none
        /// is found.
        /// </summary>
        public T FirstType<T>() where T : Requirement
        {
            foreach (Requirement requirement in this)
            {
                if (requirement.GetType() == typeof(T))
                    return requirement as T;
            }
            return default(T);
        }

        /// <summary>
        /// Expects the reader on the container's start element. Non-element nodes such as
        /// whitespace are stepped over. Each child element is consumed by CreateFromXmlElement,
        /// which must move the reader past it or the loop would not advance. ReadEndElement then
        /// consumes the container's closing tag.
        /// </summary>
        internal void ReadXMLElement(XmlReader xr)
        {
            xr.Read();
            while (xr.NodeType != XmlNodeType.EndElement)
            {
                if (xr.NodeType != XmlNodeType.Element)
                {
                    xr.Read();
                }
                else
                {
                    Requirement requirement = Requirement.CreateFromXmlElement(xr);
                    this.Add(requirement);
                }
            }
            xr.ReadEndElement();
        }

        public bool ValidateAll()
        {
            bool flag = true;
            foreach (Requirement requirement in this)
                flag &= requirement.Validate();
            return flag;
        }

        /// <summary>
        /// Lazily flattens nested RequireAll and RequirementAlternative groups to their leaves,
        /// recursing to any depth. Alternatives are flattened the same way, so the result loses
        /// which requirements were either-or. Matching is by exact type.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<Requirement> AllSimpleRequirements(
            System.Collections.Generic.List<Requirement> reqList)
        {
            foreach (Requirement r in reqList)
            {
                if (r.GetType() == typeof(RequireAll))
                {
                    RequireAll ra = r as RequireAll;
                    foreach (Requirement rr in AllSimpleRequirements(ra.ReqList))
                    {
                        yield return rr;
                    }
                }
                else if (r.GetType() == typeof(RequirementAlternative))
                {
                    RequirementAlternative ra = r as RequirementAlternative;
                    foreach (Requirement rr in AllSimpleRequirements(ra.ReqList))
                    {
                        yield return rr;
                    }
                }
                else
                {
                    yield return r;
                }
            }
        }
    }

    internal abstract class Requirement
    {
        /// <summary>
        /// Sets whether the condition must hold or must not. Each subclass decides what that means,
        /// and the parameterless constructor sets it to true.
        /// </summary>
        private bool _requireTrue;

        public abstract string Evaluate(
            SPos pos,
            Armada2526.CoreGame.Player p);

        public Requirement()
        {
            this._requireTrue = true;
        }

        public Requirement(bool requireTrue)
        {
            this._requireTrue = requireTrue;
        }

        public bool RequireTrue
        {
            get
            {
                return this._requireTrue;
            }
            protected set
            {
                this._requireTrue = value;
            }
        }

        public virtual bool Validate()
        {
            return true;
        }

        /// <summary>
        /// Dispatches on the current element's name. Names not listed here throw
        /// DataLoadingException with the name appended, so a requirement type with no entry, such
        /// as RequireColony, cannot be loaded through this method.
        /// </summary>
        public static Requirement CreateFromXmlElement(XmlReader xr)
        {
            Requirement requirement = null;
            if (xr.Name == "Facility")
            {
                requirement = new RequireFacility(xr);
            }
            else if (xr.Name == "RequireAll")
            {
                requirement = new RequireAll(xr);
            }
            else if (xr.Name == "RequireEither")
            {
                requirement = new RequirementAlternative(xr);
            }
            else if (xr.Name == "Race")
            {
                requirement = new RequireRace(xr);
            }
            else if (xr.Name == "Never")
            {
                requirement = new RequirementNever(xr);
            }
            else if (xr.Name == "PlayerCapability")
            {
                requirement = new RequireCapability(xr);
            }
            else if (xr.Name == "ResearchNexus")
            {
                requirement = new RequireResearchNexus(xr);
            }
            else if (xr.Name == "SupremeFleetHQ")
            {
                requirement = new RequireSupremeFleetHQ(xr);
            }
            else if (xr.Name == "ResearchCenter")
            {
                requirement = new RequireResearchCenter(xr);
            }
            else if (xr.Name == "AsteroidBelt")
            {
                requirement = new RequireAsteroidBelt(xr);
            }
            else if (xr.Name == "OrtCloud")
            {
                requirement = new RequireOrtCloud(xr);
            }
            else if (xr.Name == "Tech")
            {
                requirement = new RequireTechnology(xr);
            }
            else if (xr.Name == "OwnPopulation")
            {
                requirement = new RequireOwnPopulation(xr);
            }
            else if (xr.Name == "Planet")
            {
                requirement = new RequirePlanet(xr);
            }
            else if (xr.Name == "System")
            {
                requirement = new RequireSystemQuality(xr);
            }
            else if (xr.Name == "StarType")
            {
                requirement = new RequireStarType(xr);
            }
            else if (xr.Name == "PlanetType")
            {
                requirement = new RequirePlanetType(xr);
            }
            else if (xr.Name == "Founder")
            {
                requirement = new RequireFounder(xr);
            }
            else if (xr.Name == "AvailableByTrade")
                requirement = new RequireTradeItemAvailabe(xr);
            else if (xr.Name == "ProducedLocally")
                requirement = new RequireTradeItemProduced(xr);
            else if (xr.Name == "SystemFeatureEffect")
                requirement = new RequireSystemFeatureEffect(xr);
            if (requirement == null)
            {
                throw new DataManager.DataLoadingException(StringDB.LOC[1262] + xr.Name, xr);
            }
            return requirement;
        }
    }

    /// <summary>
    /// Adds nothing to Requirement beyond passing requireTrue through.
    /// </summary>
    internal abstract class RequirementInSquare : Requirement
    {
        public RequirementInSquare(bool requireTrue)
            : base(requireTrue)
        {
        }
    }

    internal abstract class RequirementAtColony : Requirement
    {
        public abstract string Evaluate(Armada2526.CoreGame.Colony c);

        public RequirementAtColony(bool requireTrue)
            : base(requireTrue)
        {
        }

        /// <summary>
        /// Resolves the colony at pos and rejects a missing or foreign one before the colony-only
        /// check runs.
        /// </summary>
        public override string Evaluate(
            SPos pos,
            Armada2526.CoreGame.Player p)
        {
            Armada2526.CoreGame.Colony colony = Armada2526.CoreGame.Colony.GetColonyAt(pos);
            if (colony == null)
            {
                return StringDB.LOC[1263];
            }
            if (colony.ControllingPlayer != p)
            {
                return StringDB.LOC[1264];
            }
            return this.Evaluate(colony);
        }
    }

    internal class RequireColony : RequirementInSquare
    {
        public RequireColony(bool requireTrue)
            : base(requireTrue)
        {
        }

        /// <summary>
        /// Ignores p: with RequireTrue a colony must exist at pos; otherwise the square must hold
        /// no colony.
        /// </summary>
        public override string Evaluate(
            SPos pos,
            Armada2526.CoreGame.Player p)
        {
            Armada2526.CoreGame.Colony colonyAt = Armada2526.CoreGame.Colony.GetColonyAt(pos);
            if (!this.RequireTrue)
            {
                if (colonyAt != null)
                {
                    return StringDB.LOC[1265];
                }
            }
            else if (colonyAt == null)
            {
                return StringDB.LOC[1266];
            }
            return null;
        }
    }
    internal class RequireControlledColony : RequirementInSquare
    {
        public RequireControlledColony(bool requireTrue)
            : base(requireTrue)
        {
        }

        /// <summary>
        /// A missing colony fails in both modes. With RequireTrue the player must control the
        /// colony; without it, any colony not controlled by p passes.
        /// </summary>
        public override string Evaluate(
            SPos pos,
            Armada2526.CoreGame.Player p)
        {
            Armada2526.CoreGame.Colony colony = Armada2526.CoreGame.Colony.GetColonyAt(pos);
            if (colony == null)
            {
                return StringDB.LOC[1266];
            }
            if (!this.RequireTrue)
            {
                if (colony.ControllingPlayer == p)
                {
                    return StringDB.LOC[1267];
                }
            }
            else if (colony.ControllingPlayer != p)
            {
                return StringDB.LOC[1261];
            }
            return null;
        }
    }
}

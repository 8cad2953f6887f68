/*
 * Builds advice conditions from XML elements and evaluates them later against an
 * AdviceEnvironment. Read chooses a concrete condition class from the element name. It turns the
 * Condition attribute into a TestCondition and the Property attribute into a delegate that reads a
 * float, bool or string from the environment when the condition is evaluated. Most property
 * mappings first ask Advisor whether the trigger fills in the environment field the delegate will
 * read, such as a square, colony, fleet, battle or source. Unknown or unsupported properties raise
 * a Trace assertion and fall back to a delegate that returns 0, false or an empty string.
 */
using System;
using System.Diagnostics;
using System.Xml;
using Armada2526.Battle;
using Armada2526.Campaign;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Cydato;

namespace Armada2526.HelpAndAdvice
{
    /// <summary>
    /// Base for all advice conditions. Read builds the concrete subclasses and hands them the
    /// parameter delegates and the comparison chosen here; each subclass decides in Evaluate how
    /// these combine.
    /// </summary>
    abstract class Condition
    {
        /// <summary>
        /// Implemented by each subclass to report whether the condition holds for the current
        /// environment.
        /// </summary>
        public abstract bool Evaluate(AdviceEnvironment env);

        /// <summary>
        /// Comparison applied to the property value. False and True are produced from the literal
        /// operator texts "false" and "true", and False is also what unrecognised operator text
        /// falls back to.
        /// </summary>
        public enum TestCondition { Eq, NotEq, Lt, LtEq, Gt, GtEq, False, True };
        /// <summary>
        /// Set once by the constructor and read by subclasses when they evaluate.
        /// </summary>
        protected TestCondition test;

        public Condition(TestCondition t)
        {
            test = t;
        }

        /// <summary>
        /// Reads attributes from the element the reader is positioned on and never advances the
        /// reader. The trigger matters because it decides which AdviceEnvironment fields will be
        /// filled when the condition is evaluated, and the property mappers reject properties whose
        /// data that trigger does not supply.
        /// </summary>
        internal static Condition Read(XmlReader xr, Advisor.Triggers trigger)
        {
	        #region variables
	        string condProperty = xr.GetAttribute("Property");
            string condition = xr.GetAttribute("Condition");
            string asString = xr.GetAttribute("Value");
            string parameter = xr.GetAttribute("Parameter");
            // The operator is parsed before the element name is checked. A missing Condition
            // attribute gives null, which falls to the default case of StringToTest, asserts, and
            // yields False.
            TestCondition testCondition = StringToTest(condition);
            float value;
            FloatParamaterDelegate floatParam;
            bool boolValue;
            BoolParamaterDelegate boolParam;
            string stringValue;
            StringParamaterDelegate stringParam;
            FloatParamaterDelegate floatParam1;
            FloatParamaterDelegate floatParam2;
            #endregion
            // The element name fixes the value type: ConditionF compares a numeric property with a
            // number, ConditionB a boolean property with true or false, ConditionS a string
            // property with text, and ConditionF2 compares two numeric properties with each other.
            switch (xr.Name)
            {
                #region case paramF
                case "ConditionF":
                    value = DataManager.ParseFloat(asString);
                    floatParam = StringToFloatParamDelegate(condProperty, parameter, trigger);
                    return new ConditionSingleFloatParam(floatParam, testCondition, value);
                #endregion
                #region case paramB
                case "ConditionB":
                    // Boolean.Parse accepts only "true" or "false" (case-insensitive, surrounding
                    // whitespace allowed). Any other text throws a FormatException, and a missing
                    // Value attribute throws an ArgumentNullException, so loading stops here
                    // rather than in a later assertion.
                    boolValue = Boolean.Parse(asString);
                    boolParam = StringToBoolParamDelegate(condProperty, parameter, trigger);
                    return new ConditionSingleBoolParam(boolParam, testCondition, boolValue);
                #endregion
                #region case ParamS
                case "ConditionS":
                    // String conditions keep the raw attribute text, so a missing Value attribute
                    // is passed on as null.
                    stringValue = asString;
                    stringParam = StringToStringParamDelegate(condProperty, parameter, trigger);
                    return new ConditionSingleStringParam(stringParam, testCondition, stringValue);
                #endregion
                #region case ConditionF2
                case "ConditionF2":
                    floatParam1 = StringToFloatParamDelegate(condProperty, parameter, trigger);
                    // Property2 is mapped with an empty parameter, so only the first property sees
                    // the Parameter attribute. Both properties are checked against the same
                    // trigger.
                    floatParam2 = StringToFloatParamDelegate(xr.GetAttribute("Property2"), "", trigger);
                    return new ConditionDoubleFloatParam(floatParam1, testCondition, floatParam2);
                #endregion
                #region default
                default:
                    // Any other element name stops loading with a DataLoadingException that
                    // carries the offending name and the reader.
                    throw new DataManager.DataLoadingException(StringDB.LOC[206] + xr.Name, xr);
                #endregion
            }
        }

        /// <summary>
        /// Maps a property name to a delegate that returns a float. A case whose trigger check
        /// fails breaks out of the switch to the assertion after it, while an unknown name asserts
        /// in default. Both paths still return a delegate that always yields 0, so loading can
        /// continue past the assertion.
        /// </summary>
        private static FloatParamaterDelegate StringToFloatParamDelegate(string property, string parameter, Advisor.Triggers trigger)
        {
            // Only NumShips stores its delegate here; every other case returns directly.
            FloatParamaterDelegate floatParamater = null;

            switch (property)
            {
                case "Habitability":
                    // The Has... checks make sure the trigger fills in the environment field the
                    // delegate reads (Pos here). Without the check the delegate would read an
                    // unset position at evaluation time.
                    if (!Advisor.HasSquare(trigger)) break;
                    return delegate(AdviceEnvironment x) { return Habitability(x); };
                case "TaxRate":
                    if (!Advisor.HasColony(trigger)) break;
                    return delegate(AdviceEnvironment x) { return TaxRate(x); };
                case "PopulationState":
                    if (!Advisor.HasColony(trigger)) break;
                    return delegate(AdviceEnvironment x) { return PopulationState(x); };
                case "Turn":
                    // Turn, PlayerTotalArkShips and Money read only game or player state, so they
                    // are accepted for every trigger.
                    return delegate(AdviceEnvironment x) { return Turn(x); };
                case "NumBattles":
                    if (!Advisor.HasBattleList(trigger)) break;
                    return delegate(AdviceEnvironment x) { return NumBattles(x); };
                case "NumNeutralEncounters":
                    if (!Advisor.HasBattleList(trigger)) break;
                    return delegate(AdviceEnvironment x) { return NumNeutralEncounters(x); };
                case "NumShips":
                    if (!Advisor.HasFleet(trigger)) break;
                    // Counts ships in the trigger's fleet whose type ID equals the Parameter
                    // attribute captured at load time. For example, a fleet of three ships, two of
                    // which have a type ID matching Parameter, yields 2.
                    floatParamater = delegate(AdviceEnvironment x) 
                        {
                        float num = 0;
                        foreach (Ship s in x.Fleet)
                        {
                            if (s.Type.ID == parameter)
                                ++num;
                        }
                        return num;
                    };
                    return floatParamater;
                case "FoundingLevel":
                    if (!Advisor.HasSquare(trigger)) break;
                    return delegate(AdviceEnvironment x) { return FoundingLevel(x); } ;
                case "ArkShipLevel":
                    // Uses the trigger's own fleet when it has one; otherwise it takes the best
                    // colony-founding level over the player's fleets in the square. If neither a
                    // fleet nor a square is available, it breaks out to the unsupported-trigger
                    // assertion.
                    if (Advisor.HasFleet(trigger))
                    {
                        return delegate(AdviceEnvironment x) { return ArkShipFleetLevel(x); };
                    }
                    else if (Advisor.HasSquare(trigger))
                    {
                        return delegate(AdviceEnvironment x) { return ArkShipSquareLevel(x); };
                    }
                    break;
                case "GroundAttack":
                    // Needs both attacker colony options and a battle. The value is the sum of
                    // GroundAttack over team 0's ships; for example, ships with 3, 0 and 5 give 8.
                    if (!Advisor.HasAttackerColonyOptions(trigger)) break;
                    if (!Advisor.HasBattle(trigger)) break;
                    return MakeBattleShipCountDelegate(delegate(BShip s) { return s.ShipType.GroundAttack; }, 0);
                case "PlayerTotalArkShips":
                    return delegate(AdviceEnvironment x) { return PlayerTotalArkShips(x); };
                case "Population":
                    if (!Advisor.HasColony(trigger)) break;            
                    return delegate(AdviceEnvironment x) { return Population(x); };
                case "Money":
                    return delegate(AdviceEnvironment x) { return Money(x); };
                case "BuildingsInProduction":
                    if (!Advisor.HasColony(trigger)) break;
                    return delegate(AdviceEnvironment x) { return BuildingsInProduction(x); };
                case "DefensesInProduction":
                    if (!Advisor.HasColony(trigger)) break;
                    return delegate(AdviceEnvironment x) { return DefensesInProduction(x); };
                case "ExportLevel":
                    if (!Advisor.HasColony(trigger)) break;
                    return delegate(AdviceEnvironment x) { return ExportLevel(x); };
                case "SourceCanProduceShips":
                    if (!Advisor.HasSource(trigger)) break;
                    return delegate(AdviceEnvironment x) { return SourceCanProduceShips(x); };
                default:
                    // The assertion text is built from localized strings around the property name
                    // and the trigger.
                    Trace.Assert(false, StringDB.LOC[207] + property + StringDB.LOC[208] + trigger);
                    return delegate(AdviceEnvironment x) { return 0; } ;
            }
            // Reached only through a break, which means the property is known but the trigger
            // lacks the data it needs.
            Trace.Assert(false, string.Format("Paramter {0} not supported by trigger {1}", property, trigger));
            return delegate(AdviceEnvironment x) { return 0; } ;
        }

        /// <summary>
        /// Maps a property name to a delegate that returns a bool. It follows the same pattern as
        /// the float mapper, except that the fleet-query cases store their result in boolParamater
        /// and break. The null check after the switch then decides whether the trigger supported
        /// them.
        /// </summary>
        private static BoolParamaterDelegate StringToBoolParamDelegate(string property, string parameter, Advisor.Triggers trigger)
        {
            // Only the MakeFleetOrSquareQuery and MakeFleetOrSourceQuery results are stored here.
            // These return null when the trigger has neither a fleet nor the square or source they
            // fall back to.
            BoolParamaterDelegate boolParamater = null;

            switch (property)
            {
                case "Automanage":
                    if (!Advisor.HasColony(trigger)) break;
                    return delegate(AdviceEnvironment x) { return x.Colony.AutoManage.Enabled; };
                case "CanUseWormhole":
                    if(!Advisor.HasSquare(trigger)) break;
                    return delegate(AdviceEnvironment x) 
                    {
                        // False when the square has no wormhole. Otherwise the player's permission
                        // to enter that wormhole decides the result.
                        Wormhole wh = CoreGame.Game.sMap.GetWormholeAt(x.Pos.Value);
                        return (wh != null) && x.Player.CanEnterWormhole(wh);
                    };
                case "InMoveRange":
                    if (!Advisor.HasSquare(trigger)) break;
                    // True when the player's movement mask allows the trigger's square.
                    return delegate(AdviceEnvironment x) { return x.Player.MovementMask.Allowed(x.Pos.Value); };
                case "HasStarOrWormhole":
                    if (!Advisor.HasSquare(trigger)) break;
                    return delegate(AdviceEnvironment x)
                    {
                        return CoreGame.Game.sMap.GetStarAt(x.Pos.Value) != null || CoreGame.Game.sMap.GetWormholeAt(x.Pos.Value) != null;
                    };
                case "HasWormhole":
                    if (!Advisor.HasSquare(trigger)) break;
                    return delegate(AdviceEnvironment x) { return CoreGame.Game.sMap.GetWormholeAt(x.Pos.Value) != null; };
                case "WormholeExplored":
                    if (!Advisor.HasSquare(trigger)) break;
                    return delegate(AdviceEnvironment x)
                    {
                        Wormhole wh = CoreGame.Game.sMap.GetWormholeAt(x.Pos.Value);
                        return wh != null && x.Player.WormholeExplored(wh);
                    };
                case "HasArkShip":
                    // MakeFleetOrSquareQuery chooses the trigger's fleet if there is one,
                    // otherwise the fleets in the trigger's square. The Source variants below fall
                    // back to the source square instead.
                    boolParamater = MakeFleetOrSquareQuery(delegate(Fleet f) { return f.HasArkShip(0); }, trigger);
                    break;
                case "SourceHasArkShip":
                    boolParamater = MakeFleetOrSourceQuery(delegate(Fleet f) { return f.HasArkShip(0); }, trigger);
                    break;
                case "HasEmptyTransports":
                    boolParamater = MakeFleetOrSquareQuery(delegate(Fleet f) { return f.HasEmptyTransports(); }, trigger);
                    break;
                case "SourceHasEmptyTransports":
                    boolParamater = MakeFleetOrSourceQuery(delegate(Fleet f) { return f.HasEmptyTransports(); }, trigger);
                    break;
                case "UnloadedPopulation":
                    boolParamater = MakeFleetOrSquareQuery(delegate(Fleet f) { return f.HasUnloadedPopulation(); }, trigger);
                    break;
                case "SourceUnloadedPopulation":
                    boolParamater = MakeFleetOrSourceQuery(delegate(Fleet f) { return f.HasUnloadedPopulation(); }, trigger);
                    break;
                case "BattleAttacker":
                    if (!Advisor.HasBattle(trigger)) break;
                    // True when the environment's player is the battle's primary attacker.
                    return delegate(AdviceEnvironment x) { return x.Player == x.Battle.CreationParams.primaryAttacker; };
                case "Shown":
                    // Looks up the advice item keyed by Parameter. An unknown key counts as never
                    // shown, so the condition is simply false rather than failing.
                    return delegate(AdviceEnvironment x)
                    {
                        AdviceItem it;
                        if (Advisor.AdviceItems.TryGetValue(parameter, out it))
                        {
                            return it.Record.TimesShown > 0;
                        }
                        return false;
                    };
                case "TutorialHintsAllowed":
	                // Outside tutorial games hints are always allowed; inside a tutorial the
	                // tutorial's rule decides.
	                return delegate(AdviceEnvironment x) { return CoreGame.Game.IsTutorial ? Tutorial.AIHintsAllowed() : true;};
                case "WonBattle":
                    int playerNum;
                    int.TryParse(parameter, out playerNum);
                    if (!Advisor.HasBattle(trigger)) break;
                    // True only when the battle status is Won and the winner equals the number in
                    // Parameter. For example, Parameter "1" matches Winner 1 with status Won.
                    return delegate(AdviceEnvironment x)
                    {
                        return x.Battle.Results.Winner == Int32.Parse(parameter) && x.Battle.Results.CurrentStatus == Battle.BattleResults.Status.Won;
                    };
                case "HasGroundUnits":
                    int.TryParse(parameter, out playerNum);
                    if (!Advisor.HasBattle(trigger)) break;
                    return delegate(AdviceEnvironment x)
                    {
                        // Parameter is parsed at evaluation time and used as the team index. The
                        // result is true when that team has ground units either landed or still
                        // carried in ships.
                        int playerNumber = Int32.Parse(parameter);
                        return x.Battle.Teams[playerNumber].LandedGroundUnits.Count > 0 || x.Battle.Teams[playerNumber].GroundUnitsInShips.Count > 0;
                    };
                case "CanSubjugate":
                    if (!Advisor.HasAttackerColonyOptions(trigger)) break;
                    // This case and the five after it read one flag from the attacker's colony
                    // options for the current battle.
                    return delegate(AdviceEnvironment x) { return x.AttackerOptions.canSubjugate; };
                case "CanLiberate":
                    if (!Advisor.HasAttackerColonyOptions(trigger)) break;
                    return delegate(AdviceEnvironment x) { return x.AttackerOptions.canLiberate; };
                case "CanExterminate":
                    if (!Advisor.HasAttackerColonyOptions(trigger)) break;
                    return delegate(AdviceEnvironment x) { return x.AttackerOptions.canExterminate; };
                case "CanDevastate":
                    if (!Advisor.HasAttackerColonyOptions(trigger)) break;
                    return delegate(AdviceEnvironment x) { return x.AttackerOptions.canDevastate; };
                case "CanContaminate":
                    if (!Advisor.HasAttackerColonyOptions(trigger)) break;
                    return delegate(AdviceEnvironment x) { return x.AttackerOptions.canContaminate; };
                case "CanObliterate":
                    if (!Advisor.HasAttackerColonyOptions(trigger)) break;
                    return delegate(AdviceEnvironment x) { return x.AttackerOptions.canObliterate; };
                case "CanFoundColony":
                    if (!Advisor.HasSquare(trigger)) break;
                    // The colony-founding rule check for the player at the trigger's square
                    // decides the result.
                    return delegate(AdviceEnvironment x) { return Rules.FoundColonyRequirements.Met(x.Pos.Value, x.Player); };
                case "HasColony":
                    // Battle triggers answer from the battle's FightAtColony flag. This test comes
                    // before the square test, so a trigger that has both uses the battle.
                    if (Advisor.HasBattle(trigger))
                        return delegate(AdviceEnvironment x) { return x.Battle.FightAtColony; };
                    if (!Advisor.HasSquare(trigger)) break;
                    return delegate(AdviceEnvironment x) { return Colony.GetColonyAt(x.Pos.Value) != null; };
                case "HasAsteroidBelt":
                    if (!Advisor.HasSquare(trigger)) break;
                    return delegate(AdviceEnvironment x) 
                    {
                        Star s = CoreGame.Game.sMap.GetStarAt(x.Pos.Value);
                        // Only a star whose asteroidBelt is YES counts; a missing star or any
                        // other TriState value gives false.
                        return (s != null && s.asteroidBelt == Star.TriState.YES);
                    };
                case "HasOortCloud":
                    if (!Advisor.HasSquare(trigger)) break;
                    return delegate(AdviceEnvironment x) 
                    {
                        Star s = CoreGame.Game.sMap.GetStarAt(x.Pos.Value);
                        return (s != null && s.ortCloud == Star.TriState.YES);
                    };
                case "CanAffordItem":
                    if (!Advisor.HasProductionItem(trigger)) break;
                    return delegate(AdviceEnvironment x) 
                    { 
                        // Compares the item's construction cost with the UI player's money, not
                        // with the environment's player. A cost equal to the money counts as
                        // affordable.
                        return x.ProductionItem.ConstructionCost <= CoreGame.Game.UIPlayer.Money;
                    };
                case "HasShipAwaitingOrders":
                    if (!Advisor.HasSquare(trigger)) break;
                    return delegate(AdviceEnvironment x) 
                        {
                            // True only for the player's fleets in the square that are waiting for
                            // orders and not under automatic control.
                            foreach (Fleet f in Fleet.InSquare(x.Player, x.Pos.Value))
                            {
                                if (f.IsWaitingForOrders() && !f.Autocontrolled)
                                    return true;
                            }
                            return false;
                        };
                case "CampaignTabOpen":
                    return delegate(AdviceEnvironment x) 
                    {
                        // Reads the visibility of the main panel's campaign tab, so it needs no
                        // trigger data.
                        return CoreGame.Game.MainGamePanel.campaignTab.Visible;
                    };
                case "Retreating":
                    // This guard ensures MakeFleetOrSourceQuery returns a delegate, because the
                    // helper returns null only when both fleet and source are missing.
                    if(!Advisor.HasSource(trigger) && !Advisor.HasFleet(trigger)) break;
                    return MakeFleetOrSourceQuery(delegate(Fleet f) { return f.Retreating; }, trigger);
                case "IsFounder":
                    if (!Advisor.HasColony(trigger)) break;
                    // True when the colony's founding player is the UI player.
                    return delegate(AdviceEnvironment x) { return x.Colony.FoundingPlayer == CoreGame.Game.UIPlayer; };
                case "BuildingExists":
                    if (!Advisor.HasColony(trigger)) break;
                    return delegate(AdviceEnvironment x) 
                    {
                        // True when any facility in the colony has a type ID equal to Parameter.
                        foreach (CoreGame.Facility f in x.Colony.Facilities)
                        {
                            if (f.FacilityType.ID == parameter)
                                return true;
                        }
                        return false;
                    };
                case "OwnRaceLargest":
                    if (!Advisor.HasColony(trigger)) break;
                    // True when the colony's largest race is the UI player's race.
                    return delegate(AdviceEnvironment x) { return x.Colony.LargestRace == CoreGame.Game.UIPlayer.Race; };
                case "HaveLoadedAssaultShips":
                    if (!Advisor.HasBattle(trigger)) break;
                    // Passing true searches the environment player's side of the battle. The query
                    // matches assault ships that carry at least one attached ship.
                    return MakeBattleShipExistsQuery(delegate(BShip s) 
                    {
                        return s.ShipType.Has(CapabilityType.AssaultShip) && s.AttachedShips.Count > 0;
                    }, true);
                case "HaveSpores":
                    if (!Advisor.HasBattle(trigger)) break;
                    return MakeBattleShipExistsQuery(delegate(BShip s) 
                    {
                        // Spore and contamination ships count only while the ship reports it can
                        // still make a contamination attack.
                        return s.ShipType.Has(CapabilityType.SporeAttack) && s.CanMakeContaminationAttack;
                    }, true);
                case "HaveContamination":
                    if (!Advisor.HasBattle(trigger)) break;
                    return MakeBattleShipExistsQuery(delegate(BShip s) 
                    {
                        return s.ShipType.Has(CapabilityType.ContaminationAttack) && s.CanMakeContaminationAttack;
                    }, true);
                case "HaveAsteroid":
                    if (!Advisor.HasBattle(trigger)) break;
                    return MakeBattleShipExistsQuery(delegate(BShip s)
                    {
                        return s.ShipType.Has(CapabilityType.Asteroid);
                    }, true);
                // Passing false searches the enemy side, matching any ship that has at least one
                // long-range weapon set.
                case "EnemyHasMissileCruiser":
                    if (!Advisor.HasBattle(trigger)) break;
                    return MakeBattleShipExistsQuery(delegate(BShip s)
                    {
                        return s.WeaponSets.Exists(delegate(WeaponSet ws) { return ws.LongRange; });
                    }, false);
                case "DefenderHasSunBeam":
                    if (!Advisor.HasBattle(trigger)) break;
                    // Always inspects the defences of team 1 and matches the defence type ID "Sun
                    // Beam".
                    return MakeBattleDefenseExistsQuery(delegate(BDefence d)
                    {
                        return d.DefenceType.ID == "Sun Beam";
                    });
                case "Explored":
                    if (!Advisor.HasSquare(trigger)) break;
                    return delegate(AdviceEnvironment x)
                    {
                        Star s = CoreGame.Game.sMap.GetStarAt(x.Pos.Value);
                        if (s == null)
                            return false;
                        // A square without a star is unexplored. Otherwise the star counts as
                        // explored when TurnStarObserved returns zero or more.
                        return x.Player.TurnStarObserved(s.Index) >= 0;
                    };
                case "RecentlyConquered":
                    if (!Advisor.HasColony(trigger)) break;
                    return delegate(AdviceEnvironment x)
                    {
                        // True while the colony's RecentConquest factor is above zero.
                        return x.Colony.PoliticalFactors.RecentConquest > 0;
                    };
                case "Surveyed":
                    if (!Advisor.HasSquare(trigger)) break;
                    return delegate(AdviceEnvironment x)
                    {
                        Star s = CoreGame.Game.sMap.GetStarAt(x.Pos.Value);
                        if (s == null)
                            return false;
                        return x.Player.Surveyed(s.Index);
                    };
                case "FleetHasScout":
                    if (!Advisor.HasSquare(trigger)) break;
                    return delegate(AdviceEnvironment x) 
                    {
                        // Checks only the player's fleets in the trigger's square, whereas
                        // PlayerHasScout below checks all of the player's fleets.
                        foreach (Fleet f in Fleet.InSquare(x.Player, x.Pos.Value))
                        {
                            if (f.HasSurveyShip())
                                return true;
                        }
                        return false;
                    };
                case "PlayerHasScout":
                    return delegate(AdviceEnvironment x)
                    {
                        foreach (Fleet f in Fleet.FleetsOf(x.Player))
                        {
                            if (f.HasSurveyShip())
                                return true;
                        }
                        return false;
                    };
                case "AtWarWithOwner":
                    if (!Advisor.HasSquare(trigger)) break;
                    return delegate(AdviceEnvironment x)
                    {
                        // False when the square has no colony. Otherwise diplomacy decides whether
                        // the player is at war with the colony's controlling player.
                        Colony c = Colony.GetColonyAt(x.Pos.Value);
                        if (c == null)
                            return false;
                        return Game.Diplomacy.AtWar(x.Player, c.ControllingPlayer);
                    };
                case "PBEM":
                    // Depends only on the multiplayer type of the game.
                    return delegate(AdviceEnvironment x) { return Game.MultiplayerType == Game.GameType.PBEM; };
                case "SystemHasTradeGoods":
                    if (!Advisor.HasSquare(trigger)) break;
                    return delegate(AdviceEnvironment x)
                    {
                        Star star = Game.sMap.GetStarAt(x.Pos.Value);
                        if (star == null)
                            return false;
                        foreach (SystemFeature f in star.DiscoveredFeatures)
                        {
                            // Only discovered features count. A feature qualifies if any of its
                            // effects is a TradeItem whose target is not "Tourism";
                            // SystemHasTourism below matches exactly the "Tourism" target instead.
                            if (f.Effects.Exists(delegate(SystemFeature.Effect ef) { return ef.Type == SystemFeature.EffectType.TradeItem && ef.Target != "Tourism"; }))
                                return true;
                        }
                        return false;
                    };
                case "ColonyCanImport":
                    if (!Advisor.HasColony(trigger)) break;
                    return delegate(AdviceEnvironment x)
                    {
                        // True when any facility in the colony has the DomesticImport capability.
                        return x.Colony.Facilities.Exists(delegate(Facility f) { return f.HasCapability(CapabilityType.DomesticImport); });
                    };
                case "PlayerHasExporter":
                    return delegate(AdviceEnvironment x)
                    {
                        // True when any colony of the player reports that it can export.
                        foreach (Colony c in Colony.ColoniesOf(x.Player))
                        {
                            if (c.CanExport)
                                return true;
                        }
                        return false;
                    };
                case "SystemHasTourism":
                    if (!Advisor.HasSquare(trigger)) break;
                    return delegate(AdviceEnvironment x)
                    {
                        Star star = Game.sMap.GetStarAt(x.Pos.Value);
                        if (star == null)
                            return false;
                        foreach (SystemFeature f in star.DiscoveredFeatures)
                        {
                            if (f.Effects.Exists(delegate(SystemFeature.Effect ef) 
                            { return ef.Type == SystemFeature.EffectType.TradeItem && ef.Target == "Tourism"; }))
                                return true;
                        }
                        return false;
                    };
                case "CanCreateSpy":
                    if (!Advisor.HasColony(trigger)) break;
                    // The covert-agent rules for the player and the colony decide this and the
                    // next case.
                    return delegate(AdviceEnvironment x) { return CovertAgent.CanCreateSpy(x.Player, x.Colony); };
                case "CanLandSpecialForces":
                    if (!Advisor.HasColony(trigger)) break;
                    return delegate(AdviceEnvironment x) { return CovertAgent.CanLandCovertUnit(x.Player, x.Colony); };
                case "HasSpecialForcesOnNonInsurrgent":
                    if (!Advisor.HasSquare(trigger)) break;
                    return delegate(AdviceEnvironment x) 
                    {
                        foreach (Fleet f in Fleet.InSquare(x.Player, x.Pos.Value))
                        {
                            foreach (Ship s in f)
                            {
                                // Matches a ship whose cargo is a ground unit with CovertOps,
                                // carried by a ship type without CovertLanding, in any of the
                                // player's fleets in the square.
                                if (s.Cargo != null && s.Cargo.CargoType == CargoItem.ItemType.GroundUnit &&
                                    s.Cargo.GroundUnit.Has(CapabilityType.CovertOps) && !s.Type.Has(CapabilityType.CovertLanding))
                                    return true;
                            }
                        }
                        return false;
                    };
                case "HasCovertUnitsOnPlanet":
                    if (!Advisor.HasBattle(trigger)) break;
                    // Always checks team 0's landed ground units.
                    return delegate(AdviceEnvironment x) { return x.Battle.Teams[0].LandedGroundUnits.Count > 0; };
                case "SourceHasPlayerColony":
                    if(!Advisor.HasSource(trigger)) break;
                    return delegate(AdviceEnvironment x) 
                    {
                        // False when the source square has no colony. Otherwise it is true when
                        // the environment's player controls that colony.
                        Colony c = Colony.GetColonyAt(x.Source.Value);
                        if (c == null)
                            return false;
                        return c.ControllingPlayer == x.Player;
                    };
                default:
                    // Unknown property names assert with a localized format string and fall back
                    // to a delegate that always returns false.
                    Trace.Assert(false, string.Format(StringDB.LOC[209], property, trigger));
                    return delegate(AdviceEnvironment x) { return false; };
            }
            // Non-null only when a fleet-query case found a fleet, square or source in the
            // trigger. A null here means the trigger had none of them, which reaches the assertion
            // below.
            if (boolParamater != null)
                return boolParamater;
            Trace.Assert(false, string.Format(StringDB.LOC[210], property, trigger));
            return delegate(AdviceEnvironment x) { return false; };
        }

        /// <summary>
        /// Maps a property name to a delegate that returns a string, with the same trigger checks
        /// and fallbacks as the other mappers. Star-based properties return an empty string rather
        /// than null when the square has no star.
        /// </summary>
        private static StringParamaterDelegate StringToStringParamDelegate(string property, string parameter, Advisor.Triggers trigger)
        {
            switch (property)
            {
                case "StarName":
                    if (!Advisor.HasSquare(trigger)) break;
                    return delegate(AdviceEnvironment x) 
                    {
                        Star s = CoreGame.Game.sMap.GetStarAt(x.Pos.Value);
                        if (s == null)
                            return "";
                        else
                            return s.name;
                    };
                case "SourceStarName":
                    if (!Advisor.HasSource(trigger)) break;
                    return delegate(AdviceEnvironment x)
                    {
                        Star s = CoreGame.Game.sMap.GetStarAt(x.Source.Value);
                        if (s == null)
                            return "";
                        else
                            return s.name;
                    };
                case "LastItem":
                    // Reads the advisor's last item and needs no trigger data.
                    return delegate(AdviceEnvironment x) { return Advisor.LastItem.ID; };
                case "Button":
                    if (!Advisor.HasButton(trigger)) break;
                    // The name of the button involved in the trigger, available only for triggers
                    // that carry a button.
                    return delegate(AdviceEnvironment x) { return x.ButtonName; };
                case "Item":
                    if (!Advisor.HasProductionItem(trigger)) break;
                    return delegate(AdviceEnvironment x) { return x.ProductionItem.ID; };
                case "StarType":
                    if (!Advisor.HasSquare(trigger)) break;
                    return delegate(AdviceEnvironment x)
                    {
                        Star s = CoreGame.Game.sMap.GetStarAt(x.Pos.Value);
                        if (s == null)
                            return "";
                        else
                            return s.starType.ID;
                    };
                case "PlanetType":
                    if (!Advisor.HasSquare(trigger)) break;
                    return delegate(AdviceEnvironment x)
                    {
                        Star s = CoreGame.Game.sMap.GetStarAt(x.Pos.Value);
                        if (s == null)
                            return "";
                        else
                            return s.planetType.ID;
                    };
                case "SystemQuality":
                    if (!Advisor.HasSquare(trigger)) break;
                    return delegate(AdviceEnvironment x)
                    {
                        Star s = CoreGame.Game.sMap.GetStarAt(x.Pos.Value);
                        if (s == null)
                            return "";
                        else
                            return s.Quality.ToString();
                    };
                case "Act":
                    if (!Advisor.HasAction(trigger)) break;
                    // The action text, available only for triggers that carry an action.
                    return delegate(AdviceEnvironment x) { return x.Action; } ;
                default:
                    Trace.Assert(false, string.Format(StringDB.LOC[209], property, trigger));
                    return delegate(AdviceEnvironment x) { return ""; } ;
            }
            Trace.Assert(false, string.Format(StringDB.LOC[210], property, trigger));
            return delegate(AdviceEnvironment x) { return ""; } ;
        }

        /// <summary>
        /// Operator text must match exactly. Both "!=" and "&lt;&gt;" give NotEq, while text such
        /// as "==" or an operator with spaces falls to default, asserts, and yields False.
        /// </summary>
        private static TestCondition StringToTest(string testName)
        {
            switch (testName)
            {
                case "=":
                    return TestCondition.Eq;
                case "<":
                    return TestCondition.Lt;
                case "<=":
                    return TestCondition.LtEq;
                case ">":
                    return TestCondition.Gt;
                case ">=":
                    return TestCondition.GtEq;
                case "!=":
                    return TestCondition.NotEq;
                case "<>":
                    return TestCondition.NotEq;
                case "false":
                    return TestCondition.False;
                case "true":
                    return TestCondition.True;

                default:
                    Trace.Assert(false, string.Format(StringDB.LOC[211], testName));
                    return TestCondition.False;
            }
        }

        /// <summary>
        /// Predicate on one fleet, used by the fleet-or-square and fleet-or-source helpers.
        /// </summary>
        delegate bool FleetQueryDelegate(Fleet f);
        /// <summary>
        /// Wraps a fleet predicate. It tests the trigger's own fleet if there is one; otherwise it
        /// returns true when any fleet in the trigger's square passes. It returns null when the
        /// trigger has neither, and the caller must handle that.
        /// </summary>
        private static BoolParamaterDelegate MakeFleetOrSquareQuery(FleetQueryDelegate fq, Advisor.Triggers trigger)
        {
            if (Advisor.HasFleet(trigger))
            {
                return delegate(AdviceEnvironment x) { return fq(x.Fleet); } ;
            }
            else if (Advisor.HasSquare(trigger))
            {
                return delegate(AdviceEnvironment x)
                {
                    // Fleet.InSquare is called here without a player argument, unlike the
                    // player-specific calls elsewhere in this class.
                    foreach (Fleet f in Fleet.InSquare(x.Pos.Value))
                    {
                        if (fq(f))
                            return true;
                    }
                    return false;
                };
            }
            else
                return null;
        }

        /// <summary>
        /// Same as MakeFleetOrSquareQuery, but the fallback searches the fleets at the trigger's
        /// source square.
        /// </summary>
        private static BoolParamaterDelegate MakeFleetOrSourceQuery(FleetQueryDelegate fq, Advisor.Triggers trigger)
        {
            if (Advisor.HasFleet(trigger))
            {
                return delegate(AdviceEnvironment x) { return fq(x.Fleet); } ;
            }
            else if (Advisor.HasSource(trigger))
            {
                return delegate(AdviceEnvironment x)
                {
                    foreach (Fleet f in Fleet.InSquare(x.Source.Value))
                    {
                        if (fq(f))
                            return true;
                    }
                    return false;
                };
            }
            else
                return null;
        }

        delegate bool BattleShipQueryDelegate(BShip s);
        /// <summary>
        /// Builds a delegate that returns true when any ship on one side of the battle matches.
        /// ownSide selects PlayerSide or EnemySide, and the index is read from the environment at
        /// evaluation time.
        /// </summary>
        private static BoolParamaterDelegate MakeBattleShipExistsQuery(BattleShipQueryDelegate sq, bool ownSide)
        {
            return delegate(AdviceEnvironment x)
            {
                foreach (BShip s in x.Battle.Teams[ownSide ? x.PlayerSide : x.EnemySide].Ships)
                {
                    if (sq(s))
                        return true;
                }
                return false;
            };
        }

        delegate bool BattleDefenseQueryDelegate(BDefence s);
        /// <summary>
        /// Always searches team 1's defences, regardless of which side the environment's player is
        /// on.
        /// </summary>
        private static BoolParamaterDelegate MakeBattleDefenseExistsQuery(BattleDefenseQueryDelegate dq)
        {
            return delegate(AdviceEnvironment x)
            {
                foreach (BDefence d in x.Battle.Teams[1].Defences)
                {
                    if (dq(d))
                        return true;
                }
                return false;
            };
        }

        delegate float BattleShipCountDelegate(BShip s);
        /// <summary>
        /// Sums the per-ship value over the ships of the fixed team index side. An empty team gives
        /// 0.
        /// </summary>
        private static FloatParamaterDelegate MakeBattleShipCountDelegate(BattleShipCountDelegate d, int side)
        {
            return delegate(AdviceEnvironment x)
            {
                float total = 0;
                foreach (BShip ship in x.Battle.Teams[side].Ships)
                {
                    total += d(ship);
                }
                return total;
            };
        }

        /// <summary>
        /// An existing colony's habitability for the player's race takes precedence. Otherwise the
        /// star's planet type is rated for the player's habitat at the current turn. The result is
        /// 0 when there is no star or its planet type is not valid.
        /// </summary>
        private static float Habitability(AdviceEnvironment x)
        {
            Colony c = Colony.GetColonyAt(x.Pos.Value);
            if (c != null)
                return c.GetHabitability(x.Player.Race);
            else
            {
                Star s = CoreGame.Game.sMap.GetStarAt(x.Pos.Value);
                if (s != null && s.planetType.isValid)
                    return s.planetType.GetHabitability(x.Player.Race.Habitat, s, CoreGame.Game.CurrentTurn);
            }
            return 0;
        }

        private static float TaxRate(AdviceEnvironment x)
        {
	        // Cast through int, so the float result is always a whole number; the same holds for
	        // PopulationState below.
	        return (int) x.Colony.TaxRate;
        }

        private static float PopulationState(AdviceEnvironment x)
        {
	        return (int) x.Colony.PopulationState;
        }

        private static float Turn(AdviceEnvironment x)
        {
	        return CoreGame.Game.CurrentTurn;
        }

        private static float NumBattles(AdviceEnvironment x)
        {
	        // Counts pending battles marked AtWar. NumNeutralEncounters counts the rest, so the
	        // two together cover the whole list.
	        return x.BattleList.FindAll(delegate(Campaign.BattleResolver.PendingBattleDescription b) { return b.AtWar; }).Count;
        }

        private static float NumNeutralEncounters(AdviceEnvironment x)
        {
	        return x.BattleList.FindAll(delegate(Campaign.BattleResolver.PendingBattleDescription b) { return !b.AtWar; }).Count;
        }

        private static float FoundingLevel(AdviceEnvironment x)
        {
	        // The founding level the rules require for the player at the trigger's square.
	        return Rules.FoundingLevelRequired(x.Pos.Value, x.Player);
        }

        private static float ArkShipFleetLevel(AdviceEnvironment x)
        {
            // Starting at -1 lets any level, including 0, replace it. An empty fleet therefore
            // yields -1; for example, ships with levels 0 and 2 yield 2.
            float bestLevel = -1;
            foreach (Ship ship in x.Fleet)
            {
                if (ship.Type.Level(CapabilityType.FoundColony) > bestLevel)
                {
                    bestLevel = ship.Type.Level(CapabilityType.FoundColony);
                }
            }
            return bestLevel;
        }

        private static float ArkShipSquareLevel(AdviceEnvironment x)
        {
            float bestLevel = -1;
            // Only the player's own fleets in the square are searched. With no fleets or ships the
            // result stays -1.
            foreach (Fleet fleet in Fleet.InSquare(x.Player, x.Pos.Value))
            {
                foreach (Ship ship in fleet)
                {
                    if (ship.Type.Level(CapabilityType.FoundColony) > bestLevel)
                    {
                        bestLevel = ship.Type.Level(CapabilityType.FoundColony);
                    }
                }
            }
            return bestLevel;
        }

        private static float PlayerTotalArkShips(AdviceEnvironment x)
        {
	        // Read from the player's AI resource manager, so the value depends on that manager
	        // being present for the player.
	        return x.Player.AIPlayer.ResourceManager.TotalArkShips;
        }

        private static float Population(AdviceEnvironment x)
        {
	        return x.Colony.TotalPopulation;
        }

        private static float Money(AdviceEnvironment x)
        {
	        return x.Player.Money;
        }

        private static float BuildingsInProduction(AdviceEnvironment x)
        {
	        // Counts queued items that are facility types across all of the colony's production
	        // queues. For example, two queues holding two and one facility items give 3.
	        int num = 0;
	        foreach (ProductionQueue queue in x.Colony.ProductionQueueList)
		        foreach (ProductionQueueItem it in queue)
			        if (it.Item is FacilityType)
				        num += 1;
	        return num;
        }

        private static float DefensesInProduction(AdviceEnvironment x)
        {
	        // Same counting as BuildingsInProduction, but for defence types.
	        int num = 0;
	        foreach (ProductionQueue queue in x.Colony.ProductionQueueList)
		        foreach (ProductionQueueItem it in queue)
			        if (it.Item is DefenceType)
				        num += 1;
	        return num;
        }

        private static float ExportLevel(AdviceEnvironment x)
        {
	        // Starts at -1, so a colony without facilities yields -1. Otherwise the result is the
	        // highest Export level among its facilities; for example, levels 0, 2 and 1 give 2.
	        int num = -1;
	        foreach (Facility fac in x.Colony.Facilities) 
	        {
		        int result = fac.CapabilityLevel(CapabilityType.Export);
		        if (result > num)
			        num = result;
	        }
	        return num;
        }

        private static float SourceCanProduceShips(AdviceEnvironment x)
        {
            // Returns -1 when the source square has no colony or the colony has no facilities.
            // Otherwise it returns the highest ProduceShips level among the colony's facilities.
            Colony c = Colony.GetColonyAt(x.Source.Value);
            if (c == null)
                return -1;
            int num = -1;
            foreach(Facility fac in c.Facilities)
            {
                int result = fac.CapabilityLevel(CapabilityType.ProduceShips);
                if(result > num)
                    num = result;
            }
            return num;
        }
    }
}

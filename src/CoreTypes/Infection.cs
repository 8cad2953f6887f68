/*
 * Tracks one infection on a colony: its InfectionType, an amount on a 0–100 scale, its age in
 * updates, and the player who started it. UpdateAmount moves the amount each tick. Growth follows
 * a logistic curve that slows as the infection ages, and the colony's countermeasures push the
 * other way. DoDamage then applies the effect for the current amount and adds the results to an
 * InfectionReport. It removes population, ground units, defences and facilities, or, for
 * conversion and seed effects, converts or adds the originator's population. GetCounterMeasureRate
 * and CanAffectRace hold the defence and immunity rules both steps rely on.
 */
#region

using System;
using Armada2526.CoreGame;
using Cydato;

#endregion

namespace Armada2526.CoreTypes
{
    [Serializable]
    internal class Infection
    {
        public static float DefaultShipAmount = 2f;
        public static float DefaultSporeAmount = 4f;

        /// <summary>
        /// Age starts at 0, so the first UpdateAmount uses the full SpreadRate of the type.
        /// </summary>
        public Infection(InfectionType t, float amount, Player originator)
        {
            Type = t;
            Amount = amount;
            Age = 0;
            Originator = originator;
        }

        public InfectionType Type { get; private set; }
        public float Amount { get; set; }
        public int Age { get; set; }
        public Player Originator { get; set; }

        public void UpdateAmount(Colony c)
        {
            //calculate how much the infection should YET change
            var spreadRate = Type.SpreadRate;
            // Spread decays linearly with age, rate*(1 - Age/TimeFactor). For Xeno Plague (0.3,
            // TimeFactor 5), age 2 gives 0.3 - 0.3*2/5 = 0.18. At age 5 the rate reaches 0, and
            // after that it turns negative, so the growth term shrinks the amount.
            spreadRate -= spreadRate*Age/Type.TimeFactor;

            //do some math first for spreading
            var percentage = Amount/100f;
            // p - p*p equals p(1 - p), so growth is largest at 50% and zero at 0% and 100%.
            var deltaPercentage = percentage - percentage*percentage;
            deltaPercentage *= spreadRate;

            //and now for defence
            var resistRate = GetCounterMeasureRate(c);
            //logistic differential equation
            var deltaExtinction = percentage*resistRate;
            //apply both growth and destruction modifiers
            Amount += deltaPercentage*100f;
            // Example: Amount 50 at age 0 with rate 0.3 and resist rate 0.25 gives
            // +0.5*0.5*0.3*100 = +7.5 and -0.5*0.25*100 = -12.5, so Amount becomes 45.
            Amount -= deltaExtinction*100f;

            //floor and ceiling values
            if (Amount > 100) Amount = 100;
            // Any amount under 1 snaps to 0. A zero percentage yields zero growth in later
            // updates, so the amount stays at 0 from then on.
            if (Amount < 1) Amount = 0;

            //maintain age
            Age++;
        }

        //do some damage, as the infection 'tick' has calculated how much is there to do for each race pair
        public void DoDamage(Colony c, InfectionReport report)
        {
            // Conversion and Seed effects use their own routines and return here. Population loss,
            // ground units, defences and facilities below therefore apply only to Biological,
            // NanoAttack and BioNano.
            if (Type.Effect == InfectionType.EffectType.Conversion)
            {
                DoConversion(c, report);
                return;
            }
            if (Type.Effect == InfectionType.EffectType.Seed)
            {
                DoSeedVirus(c, report);
                return;
            }

            var killed = 0;

            //process population
            float pop;
            foreach (var r in Race.Races)
            {
                pop = c.GetExactPopulation(r.Index);
                // Amount itself, weighted by VirulenceVsPopulation, is the percentage handed to
                // RemovePopulationPercent for each race that has people and is not immune.
                if (pop != 0 && CanAffectRace(r))
                {
                    //the actual amount
                    var vpp = Amount*Type.VirulenceVsPopulation;

                    //adjust nanos based on Nanite Intelligence values on populace and originator
                    if (Type.Effect == InfectionType.EffectType.NanoAttack ||
                        Type.Effect == InfectionType.EffectType.BioNano)
                    {
                        // With no originator, the attacker's NanoIntelligence level goes to the
                        // adjustment rule as -1.
                        var origNanos = Originator == null
                            ? -1
                            : Originator.Capabilities.CapabilityLevel(CapabilityType.NanoIntelligence);

                        var targetNanos =
                            c.ControllingPlayer.Capabilities.CapabilityLevel(CapabilityType.NanoIntelligence);

                        vpp *= Rules.GetNanoIntelligenceAdjustment(origNanos, targetNanos);
                    }
                    var amt = c.RemovePopulationPercent(r, vpp);
                    // Only deaths among races other than the originator's count as kills. Nothing
                    // is counted when there is no originator.
                    if (Originator != null && r != Originator.Race) killed += amt;

                    var exact = c.GetExactPopulation(r.Index);
                    // The report takes the drop in exact population across this call, divided by
                    // 100, not the value RemovePopulationPercent returned.
                    report.population += (pop - exact)/100f;
                }
            }

            if (Originator != null)
            {
                // The kill total is narrowed to ushort when added to the latest stats.
                Originator.Stats.Latest.EnemyPopKilled += (ushort) killed;
                Originator.VictoryPointList.ScorePoints(VictoryPoints.Area.EnemyKilled, killed);
            }

            //process ground units
            if (CanAffectRace(c.ControllingPlayer.Race))
            {
                // Here Amount becomes a fraction of each unit stack, and unlike population it gets
                // no NanoIntelligence adjustment.
                var v = Amount*Type.VirulenceVsPopulation/100f;
                var toRemove = new System.Collections.Generic.List<Pair<GroundUnitType, int>>();
                foreach (GroundUnitType t in c.GroundUnits)
                {
                    var count = c.GroundUnits.GetCount(t);
                    var resultf = count*v;
                    var resultn = (int) (Math.Floor(resultf));
                    resultf -= resultn;
                    // Fractional losses are rounded at random. With 7 units and v = 0.24, 7*0.24 =
                    // 1.68 removes 1 unit for sure plus a 68% chance of a second, capped at the
                    // count.
                    if (Armada.GameRandom.NextDouble() < resultf) resultn++;
                    if (resultn > count) resultn = count;

                    report.groundUnits += resultn;
                    report.costOfDamage += t.ConstructionCost*resultn;
                    if (resultn > 0) toRemove.Add(new Pair<GroundUnitType, int>(t, resultn));
                }
                // Removals are collected first and applied after the loop, so the collection is
                // not changed while it is enumerated.
                foreach (var p in toRemove) c.GroundUnits.Remove(p.first, p.second);
            }

            //process defence
            if (Type.Effect == InfectionType.EffectType.NanoAttack ||
                Type.Effect == InfectionType.EffectType.BioNano)
            {
                // Defences use VirulenceVsThings with the same random rounding and deferred
                // removal as ground units.
                var v = Amount*Type.VirulenceVsThings/100f;
                var toRemove = new System.Collections.Generic.List<Pair<DefenceType, int>>();
                foreach (DefenceType t in c.Defences)
                {
                    var count = c.Defences.GetCount(t);
                    var resultf = count*v;
                    var resultn = (int) (Math.Floor(resultf));
                    resultf -= resultn;
                    if (Armada.GameRandom.NextDouble() < resultf) resultn++;
                    if (resultn > count) resultn = count;

                    report.defences += resultn;
                    report.costOfDamage += t.ConstructionCost*resultn;
                    if (resultn > 0) toRemove.Add(new Pair<DefenceType, int>(t, resultn));
                }
                foreach (var p in toRemove) c.Defences.Remove(p.first, p.second);
            }

            //process facilities
            if (Type.Effect == InfectionType.EffectType.NanoAttack ||
                Type.Effect == InfectionType.EffectType.BioNano)
            {
                var v = Amount*Type.VirulenceVsThings/100f;
                var ignore = new System.Collections.Generic.List<Facility>();
                foreach (var f in c.Facilities)
                {
                    // Each destructable facility is hit on its own roll with probability v.
                    if (f.FacilityType.Destructable && Armada.GameRandom.NextDouble() < v)
                    {
                        if (!f.Damaged)
                        {
                            c.DamageFacility(f);
                            // An undamaged facility becomes damaged and costs a third of its
                            // construction cost. One already damaged is set aside at full cost.
                            // Either way it counts as one hit facility.
                            report.costOfDamage += f.FacilityType.ConstructionCost/3;
                        }
                        else
                        {
                            ignore.Add(f);
                            report.costOfDamage += f.FacilityType.ConstructionCost;
                        }
                        report.facilities++;
                    }
                }
                // The facilities that were already damaged are passed on only after the loop has
                // finished enumerating Facilities.
                c.DowngradeOrDestroyFaciliteis(ignore);
            }
        }

        //special method: Seed virus
        private void DoSeedVirus(Colony c, InfectionReport report)
        {
            // Example: Amount 100 adds 5 of the originator's race and Amount 36 adds 3. Originator
            // must be set here.
            var icount = (int) (Math.Sqrt(Amount)/2);
            // Nothing is added while Amount is under 4. Once something is added and Age is above
            // 1, meaning UpdateAmount has run at least twice, the amount is cleared.
            if (icount > 0)
            {
                c.AddPopulation(Originator.Race, icount);
                report.popAdded += icount;
                //self-terminate once at least two turns has passed
                if (Age > 1) Amount = 0;
            }
        }

        //special method: Assimilation
        private void DoConversion(Colony c, InfectionReport report)
        {
            // Converted people are measured as the change in the originator's population around
            // the loop, so Originator must be non-null.
            var popStart = c.GetPopulation(Originator.Race);

            float vpp;
            float pop;
            foreach (var r in Race.Races)
            {
                pop = c.GetExactPopulation(r.Index);
                if (pop != 0 && r != Originator.Race)
                {
                    //the actual amount
                    vpp = Amount*Type.VirulenceVsPopulation/100f;
                    // The same fraction, Amount*VirulenceVsPopulation/100, is converted from every
                    // other race present.
                    c.CovertRace(r, Originator.Race, vpp);
                }
            }

            var popEnd = c.GetPopulation(Originator.Race);
            var popConverted = popEnd - popStart;
            report.converted += popConverted;
            // Assimilation points are scored only for a positive net gain.
            if (popConverted > 0) Originator.VictoryPointList.ScorePoints(VictoryPoints.Area.Assimilation, popConverted);
        }

        /// <summary>
        /// Biological effects skip races with BiologicalImmunity, and NanoAttack only harms
        /// NanoVulnerable races. BioNano, Conversion and Seed can affect every race.
        /// </summary>
        public bool CanAffectRace(Race r)
        {
            //immune races...
            if (Type.Effect == InfectionType.EffectType.Biological &&
                r.Capabilities.HasCapability(CapabilityType.BiologicalImmunity))
                return false;
            //...and those nanos can't harm
            if (Type.Effect == InfectionType.EffectType.NanoAttack &&
                !r.Capabilities.HasCapability(CapabilityType.NanoVulnerable))
                return false;
            return true;
        }

        //calculates the defence rate of the colony, going towards extinction
        //bio and nano defences counteract their respective infection, nano defence also the bio-nano one
        private float GetCounterMeasureRate(Colony c)
        {
            // -1 means no base defence. Conversion and Seed always keep it.
            var counterType = -1;
            if (Type.Effect == InfectionType.EffectType.Biological)
                counterType = c.ControllingPlayer.Capabilities.CapabilityLevel(CapabilityType.BioDefence);
            else if (Type.Effect == InfectionType.EffectType.NanoAttack)
                counterType = c.ControllingPlayer.Capabilities.CapabilityLevel(CapabilityType.NanoDefence);
            else if (Type.Effect == InfectionType.EffectType.BioNano)
                counterType = c.ControllingPlayer.Capabilities.CapabilityLevel(CapabilityType.NanoDefence);


            //base defence rule
            var defence = 0f;
            // Defence level 0 gives 0.25 and level 2 gives 0.75.
            if (counterType >= 0) defence = (counterType + 1)*0.25f;

            //facilities rule: Decontamination Lab
            var labCount = 0;
            foreach (var f in c.Facilities)
            {
                if (f.Functioning && f.FacilityType.Capabilities.HasCapability(CapabilityType.Decontamination))
                    labCount++;
            }
            if (labCount > 0)
            {
                defence += 0.15f;
                // Example: defence level 0 with 4 working labs gives (0.25 + 0.15)*2 = 0.8. One
                // lab with no matching defence capability gives 0.15.
                defence *= (float) Math.Sqrt(labCount);
            }
            return defence;
        }
    }
}

/*
 * Rolls psychic attacks in a two-team battle against ships, defences and ground units, with each
 * side's chance set by its psi tech levels. The constructor spreads each object's first check
 * across one check period and reads both teams' psi levels. Update then walks three round-robin
 * queues, and each object whose check time has come goes through ProcessItem. ProcessItem skips
 * objects that cannot be hit; for the rest, CalcPsiField turns tech, nearby forces, shields and
 * psi power into a field strength, DecideEffect rolls it into a PsiState, and ImplementEffect
 * applies it. Team indexes are 0 or 1, and 1 - team is always the opposing side.
 */
using System;
using System.Collections.Generic;
using SlimDX;

using Armada2526.Battle.UI;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.HelpAndAdvice;
using Armada2526.Sound;

namespace Armada2526.Battle
{
    // Manages psychic attacks: reads the teams' psi tech levels, periodically
    // checks each battle object in turn and resolves attacks against it.
    class PsychicAttackManager
    {
        private Battle battle;
        /// <summary>
        /// Resume position for each round-robin queue: slot 0 is ships, 1 is defences, 2 is ground
        /// units. Update keeps it between calls so the next pass starts where the last one stopped.
        /// </summary>
        private int[] moQueueIndex;
        /// <summary>
        /// Battle time summed from the Update intervals, compared with each object's
        /// NextPsiCheckTime.
        /// </summary>
        private float time;

        private Cydato.TextureElement attackTE;

        /// <summary>
        /// Every object is checked once per period; SeedStartingTimes spreads the first checks
        /// evenly inside it.
        /// </summary>
        private const float psiCheckPeriod = 5.0f;
        /// <summary>
        /// Scaled by the field strength in DecideEffect to give the roll chance at the strongest
        /// effect level.
        /// </summary>
        private const float baseEffectChance = 0.1f;

        /// <summary>
        /// Base durations, multiplied by the attacker-versus-defender psi power adjustment in
        /// ImplementEffect.
        /// </summary>
        private const float confusedTime = 7.0f;
        private const float panicTime = 10.0f;

        /// <summary>
        /// Per-team tech levels, indexed by team: 0 when the player lacks the capability, otherwise
        /// capability level + 1, so 1 to 5.
        /// </summary>
        private int[] psiAttack = new int[2];
        private int[] psiConcentration = new int[2];
        private int[] psiDefence = new int[2];
        private int[] psiPower = new int[2];

        /// <summary>
        /// Per team and per (int)PsiState flags, so each kind of advice is shown only once per
        /// team; every PsiState cast here must be below 6.
        /// </summary>
        private bool[,] adviceGiven = new bool[2, 6];

    //
    // Constructor
    //
        public PsychicAttackManager(Battle b)
        {
            battle = b;
            moQueueIndex = new int[3];

            SeedStartingTimes();
            SetTechLevels();

            // Auto-resolved battles never draw the attack animation, so attackTE is only loaded
            // for rendered battles and stays null otherwise.
            if (!b.AutoResolve)
            {
                attackTE = Battle.ImageManager.GetTextureElement("Psi Attack");
            }

        }


        //
        // Update
        //
        public void Update(float timeInterval)
        {
            // Each loop below processes every due object in list order and stops at the first one
            // not yet due. Example with 4 ships seeded at 0, 1.25, 2.5, 3.75 and time 2.6: ships 0
            // to 2 are processed and move to 5, 6.25, 7.5, then ship 3 stops the loop and index 3
            // is kept. ProcessItem pushes each processed time forward by a full period, so a loop
            // cannot run forever.
            time += timeInterval;

            if (battle.Ships.Count > 0)
            {
                int startPos = moQueueIndex[0];
                while (true)
                {
                    // Wraps to the start at the list end, and also when the stored index is past
                    // the end because the list has shrunk.
                    if (startPos >= battle.Ships.Count) startPos = 0;

                    // Stored before processing, so the object that ends the loop is the first one
                    // tried on the next Update.
                    moQueueIndex[0] = startPos;

                    if (ProcessItem(battle.Ships[startPos]))
                    {
                        startPos++;
                    }
                    else break;

                }

            }

            if (battle.Defences.Count > 0)
            {
                int startPos = moQueueIndex[1];
                while (true)
                {
                    if (startPos >= battle.Defences.Count) startPos = 0;

                    moQueueIndex[1] = startPos;

                    if (ProcessItem(battle.Defences[startPos]))
                    {
                        startPos++;
                    }
                    else break;

                }

            }

            if (battle.GroundUnits.Count > 0)
            {
                int startPos = moQueueIndex[2];
                while (true)
                {
                    if (startPos >= battle.GroundUnits.Count) startPos = 0;

                    moQueueIndex[2] = startPos;

                    if (ProcessItem(battle.GroundUnits[startPos]))
                    {
                        startPos++;
                    }
                    else break;

                }
            }
        }


        private bool ProcessItem(MilitaryObject mo)
        {

            // False tells Update's loop to stop at this object.
            if (time < mo.NextPsiCheckTime) return false;
            // Advanced by a fixed period rather than from the current time, which keeps the
            // stagger. This happens before the immunity filters, so skipped objects are
            // rescheduled too.
            mo.NextPsiCheckTime += psiCheckPeriod;

            // Check if anyone has mental powers.
            if (psiAttack[1 - mo.Team] == 0) return true;

            // Dying objects are immune to psi attacks 
            if (mo.Dying || mo.Retreating || mo.CurrentPsiState != PsiState.None) return true; // Psi is already in effect/on valid checked item

            // Attached ships and landing pods are never attacked.
            if (mo is BShip)
            {
                if ((mo as BShip).Attached || (mo as BShip).IsLandingPod) return true;
            }

            // Ground units are only eligible once they have landed.
            if (mo is BGroundUnit && !(mo as BGroundUnit).Landed) return true;

            // Ground units can only be effected when landed.

            // Calculate PSI field
            float fieldStrength = CalcPsiField(mo);

            // use field to decide if item is effected and if so - its state
            PsiState effect = DecideEffect(mo, fieldStrength);

            if (effect != PsiState.None)
            {
                // Implement
                ImplementEffect(mo, effect);
            }

            // True even when no effect was rolled, so Update goes on to the next object.
            return true;
        }

        private void ImplementEffect(MilitaryObject mo, PsiState effect)
        {
            // Ratio-like factor from the attacking team's psi power and this team's psi power; it
            // stretches or shortens the effect durations below.
            float psiPowerAdjust = Rules.GetPsiPowerAdjustment(psiPower[1 - mo.Team], psiPower[mo.Team]);

            switch (effect)
            {
                case PsiState.Confused:
                    mo.PsiEffectTime = confusedTime * psiPowerAdjust;
                    mo.CurrentPsiState = PsiState.Confused;
                    break;
                case PsiState.Panicking:
                    // DecideEffect only returns Panicking and FearRetreating for BShip objects, so
                    // these casts give a ship.
                    BShip bs1 = mo as BShip;
                    if (battle.AutoResolve)
                    {
                        // Auto-resolve has no ship panic behaviour to start, so only the duration
                        // is set, 1.5 times longer than in a rendered battle.
                        mo.PsiEffectTime = panicTime * psiPowerAdjust * 1.5f;
                    }
                    else
                    {
                        bs1.BeginPanic();
                        mo.PsiEffectTime = panicTime * psiPowerAdjust;
                    }
                    break;
                case PsiState.FearRetreating:
                    BShip bs2 = mo as BShip;
                    // Max duration means the effect never runs out by time.
                    mo.PsiEffectTime = Single.MaxValue;
                    if (battle.AutoResolve)
                    {
                        battle.AutoResolver.RetreatSingleShip(bs2);
                    }
                    else
                    {
                        bs2.BeginFearRetreat();
                    }
                    break;
                case PsiState.SelfDestruct:
                    mo.CurrentPsiState = PsiState.SelfDestruct;
                    mo.Destroy(null);
                    break;
                case PsiState.Surrendered:
                    mo.Surrender();
                    mo.PsiEffectTime = Single.MaxValue;
                    break;
                default:
                    // Reached for None or any other unhandled state; in a release build the
                    // animation, sound and advice below still run.
                    System.Diagnostics.Debug.Assert(false);
                    break;
            }

            // Psi attck anim and attack sound
            if (!battle.AutoResolve)
            {
                // Draw exlposion
                Vector3 expPos = mo.Pos3;
                // Drawn one radius along Z from the object's centre, with a billboard size equal
                // to its diameter.
                expPos.Z -= mo.Radius;

                Armada2526.D3DGraphics.BillboardExplosion be =
                    new Armada2526.D3DGraphics.BillboardExplosion(expPos, mo.Radius * 2.0f, attackTE);

                battle.VERenderer.Add(be);

                // 3D sound
                if (effect == PsiState.Surrendered || effect == PsiState.SelfDestruct)
                {
                    Sound3D.Play("MajorPsiAttack", mo.Pos3, 1f);
                }
                else
                {
                    Sound3D.Play("MinorPsiAttack", mo.Pos3, 1f);
                }

                // Advice
                if (!adviceGiven[mo.Team, (int)effect])
                {
                    adviceGiven[mo.Team, (int)effect] = true;

                    string name = "";

                    switch (effect)
                    {
                        case PsiState.Confused:
                            name = "Confusuion";
                            break;
                        case PsiState.Panicking:
                            name = "Panic";
                            break;
                        case PsiState.FearRetreating:
                            name = "Fear";
                            break;
                        case PsiState.SelfDestruct:
                            name = "Despair";
                            break;
                        case PsiState.Surrendered:
                            name = "Surrender";
                            break;
                    }

                    // When the affected object belongs to the team being viewed, the advice
                    // reports an enemy attack; otherwise the viewer's side made the attack.
                    if (mo.Team == MainBattlePanel.Current.ActiveTeam.Index)
                    {
                        Advisor.EnemyPsychicAttack(Battle.Current, MainBattlePanel.Current.ActiveTeam.Player, name);
                    }
                    else
                    {
                        Advisor.OwnPsychicAttack(Battle.Current, MainBattlePanel.Current.ActiveTeam.Player, name);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the chance multiplier used by DecideEffect; 0 means the object cannot be
        /// affected on this check. The result can exceed 1.
        /// </summary>
        private float CalcPsiField(MilitaryObject mo)
        {

            // Players with psychic immunity are never affected.
            if (mo.Player.Capabilities.HasCapability(CapabilityType.PsychicImmunity)) return 0;

            bool isShip = mo is BShip;
            bool isGroundUnit = mo is BGroundUnit;
            bool isPlanetary = false;

            // Non-orbital defences count as planetary; for planetary targets and ground units,
            // nearby ships count for half below.
            BDefence mdef = (mo as BDefence);
            if (mdef != null)
            {
                if (mdef.DefenceType.Location != DefenceType.DeploymentLocation.Orbital) isPlanetary = true;
            }

            // Check tech. TechLevel indices are 0 - 4, so each one is +1 to make it 1 - 5.
            float atkPower = psiAttack[1 - mo.Team];
            float conPower = psiConcentration[1 - mo.Team];

            // if def > atk, then completely immune
            float defense = psiDefence[mo.Team];
            // Example: defence 4 against attack 2 plus concentration 1 gives 4 > 3, so the object
            // is immune.
            if (defense > atkPower + conPower) return 0;

            // strengths
            float atkStrength = atkPower + conPower;
            float defStrength = defense;

            // Fairly arbitrary stuff here - cubing allows large differences between attack and defence
            atkStrength = atkStrength * atkStrength * atkStrength;
            defStrength = defStrength * defStrength * defStrength;

            float effectChance = atkStrength / (atkStrength + defStrength);

            if (battle.AutoResolve)
            {
                // In auto-resolve, an object needs a target group within 5000 of the centre, and
                // the chance is then halved and scaled by the attacking team's boost.
                if (mo.ARTargetGroup == null) return 0;
                if (Math.Abs(mo.ARTargetGroup.Pos) > 5000f) return 0;

                effectChance *= 0.5f; // Random positiioning somewhere in the group -> * 0.5f
                effectChance *= battle.AutoResolver.GetPsiBoost(1 - mo.Team);
            }
            else
            {
                // Count up space eunim in range 
                Int32 enemyPower = 0;
                Int32 ownPower = 0;
                Int32 maxGroundPsiLevel = -1;
                Single effectRange = 5000f;

                // Every object in the grid squares within 5000 of the target adds to one side's
                // total power.
                List<MilitaryObject> mobs = battle.MObjectGrid.GetItemsInSquares(mo.Pos3, effectRange, -1);
                foreach (MilitaryObject m in mobs)
                {
                    // Ships ignore ground units when counting.
                    if (isShip && m is BGroundUnit) continue;

                    // for comparison we use attack + defence
                    Int32 strength = m.Type.Attack + m.Defense;
                    if (isPlanetary || isGroundUnit)
                    {
                        if (m is BShip) strength /= 2; // Ships have more mobilty and can keep field going better.
                    }

                    if (mo.Team == m.Team)
                    {
                        ownPower += strength;
                    }
                    else
                    {
                        enemyPower += strength;
                        // Records the highest psi boost level found among the enemy objects in
                        // range; it stays -1 only when no enemy was counted.
                        Int32 gpVal = m.Type.Level(CapabilityType.PsiBoost);
                        if (gpVal > maxGroundPsiLevel) maxGroundPsiLevel = gpVal;
                    }

                }

                // No attack power no psi field
                if (enemyPower == 0) return 0;

                Single totPowerMod;
                // With no own forces nearby, the ratio takes its maximum of 2.
                if (ownPower == 0)
                {
                    totPowerMod = 2;
                }
                else
                {
                    // Enemy-to-own power ratio, halved for fighters, then clamped to the range 0.5
                    // to 2. Example: enemy 300 against own 100 gives 3, which a fighter halves to
                    // 1.5; any other object is clamped to 2.
                    totPowerMod = (Single)enemyPower / (Single)ownPower;
                   
                    if (isShip && (mo as BShip).IsFighter) totPowerMod *= 0.5f;// Multiattacks does not work well on effects

                    if (totPowerMod > 2) totPowerMod = 2;
                    if (totPowerMod < 0.5f) totPowerMod = 0.5f;
                }

                effectChance *= totPowerMod;


                // Ground units dragging it up
                if (maxGroundPsiLevel > -1)
                {
                    effectChance *= Rules.GetPsiBoostModifier(maxGroundPsiLevel);
                }

            }

            // conPower is level + 1, so only the two lowest concentration levels get these
            // multipliers; concentration also lowers defence in DecideEffect.
            if (conPower == 1) effectChance *= 1.2f;
            if (conPower == 2) effectChance *= 1.5f;

            // Shields
            if (mo.energyInShield > mo.Defense)
            {
                // Shield energy above the object's defence raises the chance in proportion.
                // Example: shield energy 150 against defence 100 gives ×1.5.
                effectChance *= mo.energyInShield / mo.Defense;
            }

            // Psi power
            effectChance *= Rules.GetPsiPowerAdjustment(psiPower[1 - mo.Team], psiPower[mo.Team]);

            // The result is not capped at 1; DecideEffect multiplies it by baseEffectChance.
            return effectChance;
        }

        private PsiState DecideEffect(MilitaryObject mo, float fieldStrength)
        {
            // A zero field can never produce an effect.
            if (fieldStrength == 0) return PsiState.None;

            BShip mbs = (mo as BShip);
            // Ships with no campaign ship are only affected when they are fighters.
            if (mbs != null && mbs.CampaignShip == null && !mbs.IsFighter) return PsiState.None;

            Int32 otherTeam = 1 - mo.Team;

            // Defence for shielding itself from penetration
            Int32 ownDef = psiDefence[mo.Team] - 1 - psiConcentration[otherTeam];
            // Enemy concentration lowers defence first. Example: defence 3 against concentration 1
            // gives ownDef 1, so attack 4 becomes an effective level of 3.
            if (ownDef < 0) ownDef = 0;

            // Attack for penentration to shields
            Int32 effectivePsiAttack = psiAttack[otherTeam] - ownDef;

            // A team at the top defence level 5 can suffer at most level-2 effects, which are
            // confusion or panic.
            if (effectivePsiAttack > 2 && psiDefence[mo.Team] == 5)
            {
                // Limit effect to unstability on max def
                effectivePsiAttack = 2;
            }

            // Example: field 0.9 gives a chance of 0.09.
            Single chance = fieldStrength * baseEffectChance;

            // Rolls start at the strongest effect level. Each failed roll drops one level and
            // multiplies the chance by 0.8. Example starting at level 3 with 0.09: the rolls are
            // 0.09 at level 3, 0.072 at level 2 and 0.0576 at level 1, and the result is None if
            // all three fail.
            while (effectivePsiAttack > 0)
            {
                if (battle.Rand.NextDouble() < chance)
                {
                    switch (effectivePsiAttack)
                    {
                        case 1:
                            return PsiState.Confused;
                        case 2:
                            if (mo is BShip)
                            {
                                // A ship can only panic when it has no special action and its
                                // group is not retreating; otherwise the effect falls back to
                                // confusion.
                                bool hasAction = (mo as BShip).Action == BShip.SpecialAction.None;
                                if ((mo as BShip).Group != null &&
                                    (mo as BShip).Group.IsRetreating)
                                {
                                    hasAction = false;
                                }

                                if (hasAction) return PsiState.Panicking;
                            }

                            // Panic will be changed to confused
                            return PsiState.Confused;
                        case 3:
                            if (mo is BShip)
                            {
                                bool hasAction = (mo as BShip).Action == BShip.SpecialAction.None;
                                if ((mo as BShip).Group != null &&
                                    (mo as BShip).Group.IsRetreating)
                                {
                                    hasAction = false;
                                }

                                // Fighters never get fear; like blocked ships, they are confused
                                // instead.
                                if ((mo as BShip).IsFighter) hasAction = false; // fighters never fleared.
                                if (hasAction) return PsiState.FearRetreating;
                            }

                            // Fear will be changed to confused
                            return PsiState.Confused;
                        case 4:
                            if (mo is BShip)
                            {
                                // Riviled crewmen might opt to surrender in stead of eksploding
                                if ((mo as BShip).CampaignShip != null &&
                                    battle.Rand.NextDouble() < 0.25)
                                {
                                    return PsiState.Surrendered;
                                }
                                return PsiState.SelfDestruct;
                            }
                            return PsiState.SelfDestruct;
                        case 5:
                            if (mo is BShip)
                            {
                                // Riviled crewmen might opt to surrender in stead of eksploding
                                if ((mo as BShip).CampaignShip != null &&
                                    battle.Rand.NextDouble() < 0.75)
                                {
                                    return PsiState.Surrendered;
                                }
                                return PsiState.SelfDestruct;
                            }
                            return PsiState.SelfDestruct;
                    }
                }

                effectivePsiAttack--;
                chance *= 0.8f;
            }



            return PsiState.None;
        }

        private void SetTechLevels()
        {
            // Reads both teams' players and turns each capability level into level + 1, leaving 0
            // for a missing capability.
            for (int i = 0; i <= 1; i++)
            {
                Player p = battle.Teams[i].Player;
                if (p.Capabilities.HasCapability(CapabilityType.PsychicAttack))
                {
                    psiAttack[i] = p.Capabilities.CapabilityLevel(CapabilityType.PsychicAttack) + 1;
                }
                if (p.Capabilities.HasCapability(CapabilityType.PsychicDefense))
                {
                    psiDefence[i] = p.Capabilities.CapabilityLevel(CapabilityType.PsychicDefense) + 1;
                }
                if (p.Capabilities.HasCapability(CapabilityType.Concentration))
                {
                    psiConcentration[i] = p.Capabilities.CapabilityLevel(CapabilityType.Concentration) + 1;
                }
                if (p.Capabilities.HasCapability(CapabilityType.PsiPower))
                {
                    psiPower[i] = p.Capabilities.CapabilityLevel(CapabilityType.PsiPower) + 1;
                }
            }

            // When one side's defence beats the other's attack plus concentration, that attacker
            // is zeroed, so ProcessItem skips every check against this side early. This is the
            // same test CalcPsiField applies per object.
            if (psiDefence[0] > psiAttack[1] + psiConcentration[1])
            {
                psiAttack[1] = 0;
            }

            if (psiDefence[1] > psiAttack[0] + psiConcentration[0])
            {
                psiAttack[0] = 0;
            }
        }

        private void SeedStartingTimes()
        {

            if (battle.Ships.Count > 0)
            {
                // Example with 4 ships: the first check times are 0, 1.25, 2.5 and 3.75, so
                // roughly one check falls due every period / count.
                Single period = psiCheckPeriod / battle.Ships.Count;
                Single currStart = 0;
                foreach (BShip s in battle.Ships)
                {
                    s.NextPsiCheckTime = currStart;
                    currStart += period;
                }
            }

            if (battle.Defences.Count > 0)
            {
                Single period = psiCheckPeriod / battle.Defences.Count;
                Single currStart = 0;
                foreach (BDefence s in battle.Defences)
                {
                    s.NextPsiCheckTime = currStart;
                    currStart += period;
                }
            }

            if (battle.GroundUnits.Count > 0)
            {
                Single period = psiCheckPeriod / battle.GroundUnits.Count;
                Single currStart = 0;
                foreach (BGroundUnit s in battle.GroundUnits)
                {
                    s.NextPsiCheckTime = currStart;
                    currStart += period;
                }
            }
        }

    }
}

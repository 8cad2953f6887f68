/*
 * Runs the AI's population planning. Each turn it builds a scratch set of Terminals, which stand
 * for owned colonies, other stars and idle fleets carrying an ark ship, and gives each a projected
 * population. It then creates candidate colonization and inter-colony transport plans and scores
 * them by projected growth, tax, upkeep and exploration value. The best-scoring plans are adopted
 * one at a time, and the remaining candidates that share a terminal are re-scored after each
 * adoption. After ships are allocated, PostAllocation lets plans react, records value lost for
 * want of transports or ark ships in rolling averages, and turns those shortfalls into production
 * requests. Terminals and autoPlans are per-turn scratch data and are not serialized, while
 * planList persists across saves.
 */
using System;
using System.Collections.Generic;
using Cydato;
using Armada2526.CoreTypes;
using Armada2526.CoreGame;
using Armada2526.Campaign;
using Armada2526.DebugAndTest;
using DiffLevel = Armada2526.CoreGame.Game.Difficulty;

namespace Armada2526.CampaignAI
{
  /// <summary>
  /// Serializable so that adopted plans, loss averages and production requests are saved; the two
  /// NonSerialized lists are rebuilt in OnDeserialized because field initializers do not run when a
  /// formatter deserializes the object.
  /// </summary>
  [Serializable]
  class PopulationManager
  {
    /// <summary>
    /// One slot per found-colony level: the summed priority of colonization plans aborted without
    /// an ark ship during the current PostAllocation. AnalysePlan clamps higher levels into the
    /// last slot.
    /// </summary>
    private float[] valueLostNoArks = new float[5];
    /// <summary>
    /// Summed benefit lost during the current PostAllocation because plans had too few transports;
    /// BeginAnalysis resets it to zero.
    /// </summary>
    private float valueLostNoTransport;
    /// <summary>
    /// Rebuilt on each PostAllocation and returned by reference from GetProductionRequests, so
    /// callers see it cleared at the start of the next pass.
    /// </summary>
    private List<IProductionRequest> productionRequests = new List<IProductionRequest>();
    /// <summary>
    /// Indexed by found-colony level; holds ark ships that no adopted colonize plan has assigned.
    /// It is allocated lazily with MaxLevel + 1 slots.
    /// </summary>
    private List<Ship>[] freeArkShips;
    /// <summary>
    /// Both rolling averages take one sample per PostAllocation over a window of 10; they are
    /// created only in the constructor, so they are expected to come back from serialization.
    /// </summary>
    private RollingAverageF averageLossTransport;
    private RollingAverageF[] averageLossArks;

    /// <summary>
    /// Adopted plans that persist between turns; candidate plans live only on terminal lists until
    /// one of the Decide methods moves them here.
    /// </summary>
    private List<Plan> planList = new List<Plan>();
    /// <summary>
    /// Per-turn planning nodes, searched linearly by colony, star, fleet or position, so each key
    /// gets at most one terminal per rebuild.
    /// </summary>
    [NonSerialized]
      private List<Terminal> terminals = new List<Terminal>();
    /// <summary>
    /// Transport plans generated for a human player's auto-managed colonies; they are adopted
    /// separately by DecideAutoPlansToAdopt.
    /// </summary>
    [NonSerialized]
    private List<Plan> autoPlans = new List<Plan>();


    private AIPlayer aiPlayer;
    private Player player;
    private ResourceManager resourceManager;
    private IntellManager intellManager;


    #region Initialisation and Termination
    /// <summary>
    /// Caches the player's managers once; InitAnalysis must run here because deserialization does
    /// not recreate the rolling averages.
    /// </summary>
    public PopulationManager(AIPlayer p)
    {
      this.aiPlayer = p;
      player = p.Player;
      resourceManager = p.ResourceManager;
      intellManager = p.IntellManager;
      this.InitAnalysis();
    }

    #endregion

    #region Properties

    /// <summary>
    /// Recomputed at the end of DoTurn and is stale between turns.
    /// </summary>
    public int NumColonizationPlans
    {
      get;
      private set;
    }
    #endregion

    /// <summary>
    /// The steps depend on their order. Terminals are cleared so they start from live populations.
    /// Reviewing comes before reservation so dropped plans reserve nothing, and existing plans
    /// reserve population before new candidates are scored against the remainder.
    /// </summary>
    public void DoTurn()
    {
      AIPlayer.ReportProgress(StringDB.LOC[877]);

      terminals.Clear();

      autoPlans.Clear();
      ReviewExistingPlans();

      CreateTerminalsForExistingPlans();

      MakeColonizationPlans();

      // A null list means new movement plans are only linked to terminals, where
      // DecidePlansToAdopt finds them.
      MakePopulationMovementPlans(null);

      DecidePlansToAdopt();

      DecideAutoPlansToAdopt();

      AIPlayer.ReportProgress(StringDB.LOC[878]);

      // Every plan in the list gets actions, including those adopted earlier in this call.
      foreach (Plan p in planList)
      {
        p.SetActions();
      }
      // The check is an exact type comparison, so subclasses of PlanColonize would not be counted.
      NumColonizationPlans = 0;
      foreach (Plan p in planList)
        if (p.GetType() == typeof(PlanColonize))
          ++NumColonizationPlans;

    }

    /// <summary>
    /// Called after ship allocation. Each plan reacts and is analysed, which may add production
    /// requests, before finished plans are dropped, so a finished plan is analysed and logged
    /// exactly once.
    /// </summary>
    public void PostAllocation()
    {
      InitProductionRequests();
      this.BeginAnalysis();
      foreach (Plan p in planList)
      {
        p.PostAllocation();
        this.AnalysePlan(p);
      }
      foreach (Plan p in planList) p.Monitor("PopulationManager");
      // Removing by index and stepping i back keeps the element that slides into slot i from being
      // skipped.
      for (int i =0; i < planList.Count; ++i)
        if (planList[i].Finished)
        {
          planList.RemoveAt(i);
          --i;
        }
      this.EndAnalysis();
    }

    /// <summary>
    /// Non-colonize plans score float.MinValue so any colonize plan outranks them; the as-cast
    /// yields null when the chosen plan is not a PlanColonize.
    /// </summary>
    public PlanColonize GetBestColonyPlan()
    {
      Plan p = AIUtils.FindBestMax<Plan>(planList,
        delegate(Plan p2)
        {
          return (p2 is PlanColonize) ? p2.Priority : float.MinValue;
        });
      return p as PlanColonize;
    }
    /// <summary>
    /// Relies on the Phase enum order: only a colonize plan to pos that has moved past gathering
    /// transports counts as resourced.
    /// </summary>
    internal bool HasResourcedPlanToFoundColonyAt(SPos pos)
    {
      foreach (Plan p in planList)
      {
        PlanColonize pc = p as PlanColonize;
        if (pc != null)
          if (pc.Target == pos)
            if (pc.CurrentPhase > PlanTransport.Phase.GatheringTransports) return true;
      }
      return false;
    }

    /// <summary>
    /// Counts ships with transport capacity that are not assault ships, across all non-aborted
    /// plans.
    /// </summary>
    public int GetTotalTransportsOnMission()
    {
      int n = 0;
      foreach (Plan p in planList)
      {
        if (p.Aborted) continue;
        foreach (Ship s in p.AssignedShips)
        {
          if (s.Type.TransportCapacity > 0 && !s.Type.Has(CapabilityType.AssaultShip))
            ++n;
        }
      }
      return n;
    }
    /// <summary>
    /// The break counts each non-aborted colonize plan at most once, even when it holds several ark
    /// ships.
    /// </summary>
    public int GetTotalArkShipsOnMission()
    {
      int n = 0;
      foreach (Plan p in planList)
        if (p is PlanColonize && !p.Aborted)
        {
          foreach (Ship s in p.AssignedShips)
          {
            if (s.Type.Has(CapabilityType.FoundColony)) { ++n; break; }
          }
        }

      return n;
    }
    /// <summary>
    /// Assigns newly available transports to transport plans straight away. newShips must be
    /// non-empty and its ships are treated as one group at the first ship's position. The list is
    /// consumed as ships are assigned, and ships left over when no plan wants them stay in it.
    /// Terminals and fresh movement plans are rebuilt so that existing and new plans compete
    /// together.
    /// </summary>
    public void ImmediateAssignTransports(List<Ship> newShips)
    {
      MoveCaps mCaps = new MoveCaps(newShips, this.player);
      SPos pos = newShips[0].Pos;
      this.terminals.Clear();
      this.CreateTerminalsForExistingPlans();
      List<Plan>  secondList = new List<Plan>();
      this.MakePopulationMovementPlans(secondList);
      secondList.AddRange(this.planList);
      while (newShips.Count > 0)
      {
        PlanTransport bestPlan = null;
        float bestLevel = 0;
        foreach (Plan p in secondList)
        {
          PlanTransport pt = p as PlanTransport;
          if (pt == null) continue;
          // Colonization plans are left out; only population transport plans can take these ships.
          if (p is PlanColonize) continue;
          // A plan from elsewhere qualifies only while still gathering. A plan from this position
          // also qualifies while moving, provided its first assigned ship is still here.
          if (pos != pt.Source)
          {
            if (pt.CurrentPhase != PlanTransport.Phase.GatheringTransports)
              continue;
          } else
          {
            if (pt.CurrentPhase == PlanTransport.Phase.MovingToDestination)
            {
              if (pt.AssignedShips.Count > 0 && pt.AssignedShips[0].Pos != pos)
                continue;
            } else if (pt.CurrentPhase != PlanTransport.Phase.GatheringTransports) continue;
          }
          if (pt.Amount == 0) continue;
          // Skips plans whose allocated transports already cover the amount to move.
          if (pt.MaxTransportsAllocated >= pt.Amount) continue;

          // Remote plans are discounted by travel time: priority 30 with 2 turns gives 30 / 3 =
          // 10. Local plans keep full priority, and unreachable ones (-1) are skipped.
          float level = pt.Priority;
          if (pt.Source != pos)
          {
            int turns = PathManager.GetTurns(pos, pt.Target, player, mCaps, MovePath.MovementRestriction.NoUnstableWormholes);
            if (turns == -1) continue;
            level /= turns + 1;
          }
          // bestLevel starts at 0, so a plan with non-positive priority is never chosen and the
          // loop ends.
          if (level > bestLevel)
          {
            bestPlan = pt; bestLevel = level;
          }
        }
        if (bestPlan == null) break;
        List<Ship> assignList = new List<Ship>();
        // Takes ships from the end of newShips until the plan's shortfall is met or the list runs
        // out.
        int newNeeded = bestPlan.Amount - bestPlan.MaxTransportsAllocated;
        for (int i = 0; i < newNeeded && newShips.Count > 0; ++i)
        {
          Ship s = newShips[newShips.Count - 1];
          assignList.Add(s);
          newShips.Remove(s);
        }
        bestPlan.ImmediateAssign(assignList);
        // A freshly generated movement plan joins planList only once it receives ships.
        if (!planList.Contains(bestPlan))
          planList.Add(bestPlan);
        // Same bookkeeping as adoption: population leaves the source terminal and arrives at the
        // target. Neighbouring plans are then re-scored with a null secondList. A plan that loses
        // all benefit stays in secondList with Amount 0, and the zero-amount check above then
        // skips it.
        Terminal source = GetOrCreateTerminal(bestPlan.Source);
        source.OutPlans.Remove(bestPlan);
        source.Population -= bestPlan.Amount;

        Terminal target = GetOrCreateTerminal(bestPlan.Target);
        target.InPlans.Remove(bestPlan);
        target.Population += bestPlan.Amount;
        this.ReassessPlans(source.OutPlans, null);
        this.ReassessPlans(target.InPlans, null);
      }
    }
    /// <summary>
    /// Handles cargo outside plans. Fleets that have reached one of the player's own colonies
    /// unload their cargo unless an unload there is already proposed. Every colony with population
    /// of at least 2 proposes gathering transports and ark ships at a level that scales with
    /// population, so population 20 gives 0.02.
    /// </summary>
    public void CareForStrayTransports()
    {
      List<Ship> ships = new List<Ship>();
      foreach (Fleet f in Fleet.FleetsOf(player))
      {
        // A fleet still travelling has Destination different from Pos and is left alone.
        if (f.Destination != f.Pos) continue;
        Colony c = Colony.GetColonyAt(f.Pos);
        if (c == null) continue;
        if (c.ControllingPlayer != player) continue;
        // Only one unload proposal per position, so a second fleet at the same colony waits.
        if (AIPlayer.Current.ProposedUnloadingList.Find((ProposedUnloadShipsAction ua) =>
        {
          return ua.Target == f.Pos;
        }) != null) continue;
        ships.Clear();
        foreach (Ship s in f)
        {
          if (s.Cargo != null)
            ships.Add(s);
        }
        if (ships.Count == 0) continue;
        ProposedUnloadShipsAction act = new ProposedUnloadShipsAction(.01f, f.Pos, ships);
        AIPlayer.Current.AddProposedAction(act);
      }

      foreach (Colony c in Colony.ColoniesOf(player))
      {
        if (c.TotalPopulation < 2) continue;
        float level = .001f * c.TotalPopulation;
        ProposedGatherTransportsAction act = new ProposedGatherTransportsAction(1, 1, 0, c.Pos, level);
        act.AllowLoaded = true;
        AIPlayer.Current.AddProposedAction(act);
        ProposedGatherShipsAction act2 = new ProposedGatherShipsAction(c.Pos, level, 1, 0);
        // The valuer gives ark ships their construction cost and every other ship zero, so only
        // ark ships draw value.
        act2.Valuer = (Ship x) =>
        {
          if (x.Type.Has(CapabilityType.FoundColony))
            return x.Type.ConstructionCost;
          return 0;
        };
        AIPlayer.Current.AddProposedAction(act2);
        if (player.Human)
        {
          act2 = new ProposedGatherShipsAction(c.Pos, level, 1, 0);
          act2.Valuer = (Ship x) =>
          {
            if (x.Type.Has(CapabilityType.FoundColony))
              return x.Type.ConstructionCost;
            return 0;
          };
          AIPlayer.Current.AddProposedAction(act2, true);
        }
      }
    }
    #region private

    /// <summary>
    /// Re-validates adopted transport plans. Plans that should abort, and colonize plans whose
    /// target star is now believed owned, are dropped. Plans still gathering at one of the player's
    /// colonies are re-sized and re-prioritised against live populations, because reservations are
    /// added only afterwards, and are dropped if no longer beneficial.
    /// </summary>
    private void ReviewExistingPlans()
    {
      for (int i = 0; i < planList.Count; ++i)
      {
        PlanTransport pt = planList[i] as PlanTransport;
        if (pt != null)
        {
          pt.CheckResources();
          if (pt.ShouldAbort())
          {
            // Removing by value and stepping i back keeps the loop aligned with the shrunken list.
            planList.Remove(pt);
            --i;
            continue;
          }
          if (pt is PlanColonize)
          {
            Star star = Game.sMap.GetStarAt(pt.Target);
            if (star != null)
            {
              if (player.PlayerBelievedToOwnStar(star.Index) != null)
              {
                planList.Remove(pt);
                --i;
                continue;
              }
            }
          }
          if (pt.CurrentPhase == PlanTransport.Phase.GatheringTransports)
          {
            Colony c = Colony.GetColonyAt(pt.Source);
            if (c != null && c.ControllingPlayer == player)
            {
              Terminal source = GetOrCreateTerminal(pt.Source);
              Terminal target = GetOrCreateTerminal(pt.Target);
              int idealP = IdealPopulationTransfer(source, target, pt.Cargo.Race);
              float benefit = 0;
              if (idealP > 0)
              {
                benefit = CalcColonizationBenefit(source, target, idealP, pt.Cargo.Race);
              }
              if (benefit > 0)
              {
                pt.Amount = idealP;
                // Matches the one-unit reduction applied to fleet-sourced colonize plans.
                if (pt is PlanColonize)
                  pt.Amount -= 1;
                pt.Priority = benefit;
              }
              else
              {
                planList.Remove(pt);
                --i;
                Monitor.AddAIInfo("PopulationManager", "Removed plan " + pt.PlanName);
              }
            }
          }
        }
      }
    }
    /// <summary>
    /// Reserves population for adopted plans whose source is an owned colony. Plans that have not
    /// departed are subtracted from the source, and their Amount is clamped to what remains. Every
    /// such plan adds its Amount to the target. For example, with source population 8 and two
    /// gathering plans of 5, the first leaves 3 and the second is cut to 3.
    /// </summary>
    private void CreateTerminalsForExistingPlans()
    {
      foreach (PlanTransport pt in planList)
      {
        Terminal t = null;

        Colony c = Colony.GetColonyAt(pt.Source);
        if (c != null && c.ControllingPlayer == player)
        {
          t = GetOrCreateTerminal(pt.Source);
          if (pt.CurrentPhase == PlanTransport.Phase.GatheringTransports || pt.CurrentPhase == PlanTransport.Phase.Dispatch)
          {
            if (pt.Amount > t.Population)
              pt.Amount = t.Population;
            t.Population -= pt.Amount;
          }
          t = GetOrCreateTerminal(pt.Target);
          t.Population += pt.Amount;
        }
      }

    }

    /// <summary>
    /// Greedy adoption. Every candidate is on some terminal's InPlans, so gathering those lists
    /// yields all of them. The top-priority plan is adopted, terminal populations are updated,
    /// plans sharing its source or target are re-scored, and the list is re-sorted. On Easy
    /// difficulty no further colonize plan is adopted once one exists.
    /// </summary>
    private void DecidePlansToAdopt()
    {
      int numAlreadyColonizing = 0;
      foreach (Plan p in planList)
        if (p is PlanColonize)
          ++numAlreadyColonizing;

      List<Plan> secondList = new List<Plan>();
      foreach (Terminal t in terminals)
      {
        secondList.AddRange(t.InPlans);
      }
      this.SortPlanList(secondList);
      while (secondList.Count > 0)
      {
        if (Game.DifficultyLevel == DiffLevel.Easy && numAlreadyColonizing > 0)
        {
          secondList.RemoveAll(x => x is PlanColonize);
          if (secondList.Count == 0) break;
        }
        PlanTransport pt = secondList[0] as PlanTransport;
        this.planList.Add(pt);
        secondList.Remove(pt);
        Monitor.AppendAIInfo("PopulationManager", "New Plan: From " + pt.Source.LocationName + " to " + pt.Target.LocationName + " : " + pt.Amount + "  " + pt.Cargo.Race.Name + " :benefit " + pt.Priority);

        Terminal source;
        // Fleet-based colonize plans take their population from the fleet's terminal rather than
        // the star position.
        if (pt.BaseFleet != null)
        {
          source = GetOrCreateTerminal(pt.BaseFleet);
        } else source = GetOrCreateTerminal(pt.Source);
        source.OutPlans.Remove(pt);
        source.Population -= pt.Amount;
        if (source.Fleet != null) source.Population -= 1; // for the ark ships!
        Terminal target = GetOrCreateTerminal(pt.Target);
        target.InPlans.Remove(pt);
        target.Population += pt.Amount;
        // The target is credited with one extra unit for a colonize plan, matching the unit held
        // back from Amount.
        if (pt is PlanColonize) target.Population += 1;
        // Passing secondList lets ReassessPlans drop plans that lose all benefit from the
        // candidate list too.
        this.ReassessPlans(source.OutPlans, secondList);
        this.ReassessPlans(target.InPlans, secondList);
        this.SortPlanList(secondList);
        if (pt is PlanColonize)
          ++numAlreadyColonizing;
      }
    }
    /// <summary>
    /// Adopts auto-managed transport plans independently. Terminals are reset to live populations
    /// and unlinked, so reservations made by DecidePlansToAdopt are ignored. Links are rebuilt from
    /// autoPlans alone and re-scored before the same greedy loop runs.
    /// </summary>
    private void DecideAutoPlansToAdopt()
    {
      if (this.autoPlans.Count == 0) return;
      List<Plan> secondList = new List<Plan>(this.autoPlans);
      foreach (Terminal t in this.terminals)
      {
        t.Init();
        t.InPlans.Clear();
        t.OutPlans.Clear();
      }
      foreach (Plan p in secondList)
      {
        Terminal t = GetOrCreateTerminal(p.Target);
        t.InPlans.Add(p);
        PlanTransport pt = p as PlanTransport;
        if (pt != null)
        {
          Terminal s = GetOrCreateTerminal(pt.Source);
          s.OutPlans.Add(p);
        }
      }
      foreach (Terminal t in this.terminals)
        this.ReassessPlans(t.OutPlans, secondList);
      this.SortPlanList(secondList);

      while (secondList.Count > 0)
      {

        PlanTransport pt = secondList[0] as PlanTransport;
        // Auto plans were also linked to terminals during generation and may already have been
        // adopted by DecidePlansToAdopt; the Contains check prevents a second entry.
        if (!planList.Contains(pt))
          planList.Add(pt);
        secondList.Remove(pt);
        Monitor.AppendAIInfo("PopulationManager", "New Plan: From " + pt.Source.LocationName + " to " + pt.Target.LocationName + " : " + pt.Amount + "  " + pt.Cargo.Race.Name + " :benefit " + pt.Priority);

        Terminal source;
        if (pt.BaseFleet != null)
        {
          source = GetOrCreateTerminal(pt.BaseFleet);
        }
        else source = GetOrCreateTerminal(pt.Source);
        source.OutPlans.Remove(pt);
        source.Population -= pt.Amount;
        if (source.Fleet != null) source.Population -= 1; // for the ark ships!
        Terminal target = GetOrCreateTerminal(pt.Target);
        target.InPlans.Remove(pt);
        target.Population += pt.Amount;
        this.ReassessPlans(source.OutPlans, secondList);
        this.ReassessPlans(target.InPlans, secondList);
        this.SortPlanList(secondList);
      }
    }

    /// <summary>
    /// Orders plans by descending priority and breaks ties by higher UniqueID first, so
    /// equal-priority plans sort the same way every turn.
    /// </summary>
    private void SortPlanList(List<Plan> plans)
    {
      plans.Sort(delegate(Plan p1, Plan p2)
      {
        if (p1.Priority > p2.Priority) return -1;
        if (p1.Priority < p2.Priority) return 1;
        return p1.UniqueID > p2.UniqueID ? -1 : 1;
      });
    }
    /// <summary>
    /// Re-sizes and re-scores each plan against current projected terminal populations. A plan
    /// whose benefit is not positive gets Amount 0 and is unlinked from both terminals and from
    /// secondList. plans is often one of those terminal lists, so the step back of i accounts for
    /// that removal. Every entry must be a PlanTransport.
    /// </summary>
    private void ReassessPlans(List<Plan> plans, List<Plan> secondList)
    {
      for (int i = 0; i < plans.Count; ++i)
      {
        PlanTransport pt = plans[i] as PlanTransport;
        Terminal source;
        if (pt.BaseFleet != null)
        {
          source = GetOrCreateTerminal(pt.BaseFleet);
        } else source = GetOrCreateTerminal(pt.Source);
        Terminal target = GetOrCreateTerminal(pt.Target);
        int idealP;
        float benefit = 0;
        if (source.Fleet == null)
        {
          idealP = IdealPopulationTransfer(source, target, pt.Cargo.Race);

          if (idealP > 0)
          {
            benefit = CalcColonizationBenefit(source, target, idealP, pt.Cargo.Race);
          }
        }
        else
        {
          // A fleet source sends its whole projected population. The benefit is scored on that
          // figure, and Amount is then one less, since one unit stands for the ark ship.
          idealP = source.Population;
          if (idealP > 0)
          {
            benefit = CalcColonizationBenefitF(source, target, idealP, pt.Cargo.Race);
          }
          idealP--;
        }
        // Colonize plans also gain the target's exploration value and pay the marginal bureaucracy
        // cost of one more colony.
        if (pt is PlanColonize)
        {
          float exploreLevel = aiPlayer.ExplorationManager.GetExplorationValue(target.Pos);
          benefit += exploreLevel;
          benefit -= this.NewColonyBureaucracyCost();
        }
        if (benefit > 0)
        {
          pt.Amount = idealP;
          pt.Priority = benefit;
        }
        else
        {
          pt.Amount = 0;
          plans.Remove(pt);
          source.InPlans.Remove(pt);
          source.OutPlans.Remove(pt);
          target.InPlans.Remove(pt);
          target.OutPlans.Remove(pt);
          if (secondList != null)
            secondList.Remove(pt);
          --i;
        }
      }
    }

    protected void MakeColonizationPlans()
    {
      // For example, an average transport speed of 3 gives a scan range of 24.
      int scanRange = (int)(resourceManager.AverageTransportSpeed * 8);
      foreach (Colony c in Colony.ColoniesOf(player))
      {
        // Only colonies with at least 2 of the player's own race can found colonies; each star in
        // range is considered.
        if (c.GetPopulation(player.Race) < 2)
          continue;
        Terminal source = GetOrCreateTerminal(c);
        foreach (Star s in AIHelper.StarsInRange(player, c.Pos, scanRange))
        {
          MakeColonizationPlans(source, s);
        }
      }
      foreach (Fleet qFleet in Fleet.FleetsOf(player))
      {
        // Idle fleets with an ark ship that are not at an owned colony act as sources. A star is
        // considered only when its founding requirement is within the best FoundColony level in
        // the fleet.
        if (qFleet.HasArkShip(0) && qFleet.IsWaitingForOrders())
        {
          if (Colony.GetColonyAt(qFleet.Pos) == null || Colony.GetColonyAt(qFleet.Pos).ControllingPlayer != player)
          {
            Terminal terminal = this.GetOrCreateTerminal(qFleet);
            int maxOrder = -1;
            foreach (Ship s in qFleet)
            {
              if (s.Type.Level(CapabilityType.FoundColony) > maxOrder)
                maxOrder = s.Type.Level(CapabilityType.FoundColony);
            }
            foreach (Star item2 in AIHelper.StarsInRange(player, qFleet.Pos, scanRange))
            {
              if (Rules.FoundingLevelRequired(item2.Pos, player) <= maxOrder)
              {
                this.MakeColonizationPlans(terminal, item2);
              }
            }
          }
        }
      }

    }
    /// <summary>
    /// Creates one colonization candidate from source to star s, linked only to terminals; nothing
    /// enters planList until a Decide method adopts it. Stars believed owned or suspected to be
    /// bases are skipped.
    /// </summary>
    protected void MakeColonizationPlans(Terminal source, Star s)
    {

      if (player.PlayerBelievedToOwnStar(s.Index) != null) return;
      if (intellManager.SuspectedBase(s.Pos)) return;
      Terminal target = GetOrCreateTerminal(s);

      // The exploration value net of bureaucracy cost is added to the benefit below, so a star
      // worth exploring can justify a plan with little growth gain.
      float exploreLevel = aiPlayer.ExplorationManager.GetExplorationValue(s.Pos);
      exploreLevel -= NewColonyBureaucracyCost();
      int idealP;
      if (source.Fleet == null)
      {
        idealP = IdealPopulationTransfer(source, target, player.Race);
        // Returns early only when neither a useful transfer nor net exploration value exists.
        if (idealP <= 0 && exploreLevel <= 0)
          return;// it will never be a good plan
      }
      else
      {
        // A fleet offers its whole projected population, capped at the target's maximum
        // population.
        idealP = source.Population;
        if (idealP > target.MaximumPopulation)
          idealP = target.MaximumPopulation;
      }
      // if there is an inbound plan to colonise the star - we'll not duplicate it

      Plan existingPlan = planList.Find(delegate(Plan p)
      {
        PlanColonize pc = p as PlanColonize;
        if (pc == null) return false;
        return pc.Target == s.Pos && pc.Source == source.Pos;
      });

      // Duplicates are checked only against adopted plans with the same source and target.
      if (existingPlan != null) return;

      float  benefit;
      if (source.Fleet == null)
      {
        benefit = CalcColonizationBenefit(source, target, idealP, player.Race);
      } else
      {
        benefit = CalcColonizationBenefitF(source, target, idealP, player.Race);
      }
      benefit += exploreLevel;
      if (player.AI && Game.DifficultyLevel == DiffLevel.Easy)
      {
        // For example, a benefit of 1400 becomes 200, and anything at or below 1000 is dropped.
        benefit = (benefit - 1000) * .5f;// make less colonies in easy game mode.
      }
      if (benefit <= 0) return;
      CargoItem ci = new CargoItem(player.Race);
      int amt = idealP;
      if (source.Fleet != null)
        amt--;  // the population gotten from a fleet assumes the ark ship.
      PlanColonize pl = new PlanColonize(source.Pos, s.Pos, ci, amt, benefit );
      source.OutPlans.Add(pl);
      target.InPlans.Add(pl);
      // BaseFleet makes later re-scoring and adoption use the fleet's terminal as the source.
      pl.BaseFleet = source.Fleet;
      
    }

    /// <summary>
    /// Each colony maps to at most one terminal per rebuild; a new terminal starts from the
    /// colony's live total population.
    /// </summary>
    protected Terminal GetOrCreateTerminal(Colony c)
    {
      Terminal t = terminals.Find(delegate(Terminal ter) { return ter.Colony == c; });
      if (t == null)
      {
        t = new Terminal(c);
        terminals.Add(t);
      }
      return t;

    }
    protected Terminal GetOrCreateTerminal(Star s)
    {
      Terminal t = terminals.Find(delegate(Terminal ter) { return ter.Star == s; });
      if (t == null)
      {
        t = new Terminal(s);
        terminals.Add(t);
      }
      return t;

    }
    protected Terminal GetOrCreateTerminal(Fleet f)
    {
      Terminal t = terminals.Find(delegate(Terminal ter) { return ter.Fleet == f; });
      if (t == null)
      {
        t = new Terminal(f);
        terminals.Add(t);
      }
      return t;

    }
    /// <summary>
    /// A position with an owned colony yields a colony terminal; any other position, including
    /// another player's colony, yields a star terminal with population 0.
    /// </summary>
    protected Terminal GetOrCreateTerminal(SPos s)
    {
      Terminal t = terminals.Find(delegate(Terminal ter) { return ter.Pos == s; });
      if (t == null)
      {
        Colony c = Colony.GetColonyAt(s);
        if (c != null && c.ControllingPlayer == player)
        {
          t = new Terminal(c);
        }
        else
        {
          t = new Terminal(Game.sMap.GetStarAt(s));
        }
        terminals.Add(t);
      }

      return t;
    }
    /// <summary>
    /// Scores moving pop units from an owned colony. It compares the growth of both ends over the
    /// strategy lookahead with and without the move, using cGrowth × 0.5 × lookahead, and subtracts
    /// pop-turns spent in transit. The result is scaled by base population value, then
    /// system-quality tax and upkeep differences are added. source.Colony must be non-null.
    /// </summary>
    protected float CalcColonizationBenefit(Terminal source, Terminal target, int pop, Race r)
    {
      int lookAhead = aiPlayer.GlobalDirector.Strategy.Lookahead;
      float currentGrowth = Rules.CalcGrowthOverTime(lookAhead, r,
        source.Population, source.GetHabitability(r), source.MaximumPopulation, source.Pollution, source.GetGrowthModifier(r));
      
      int popItMightLeaveBehind = source.Population - pop;
      float growthLeftBehind = Rules.CalcGrowthOverTime(lookAhead, r, 
        popItMightLeaveBehind, source.GetHabitability(r), source.MaximumPopulation, source.Pollution, source.GetGrowthModifier(r));
      float growthInPlanet = Rules.CalcGrowthOverTime(lookAhead, r, 
        target.Population, target.GetHabitability(r), target.MaximumPopulation, target.Pollution, target.GetGrowthModifier(r));
      
      int popItWouldHave = target.Population + pop;
      float growthWithNewPop = Rules.CalcGrowthOverTime(lookAhead, r,
        popItWouldHave, target.GetHabitability(r), target.MaximumPopulation, target.Pollution, target.GetGrowthModifier(r));

      // The net change in combined growth; it is positive when the move helps the target more than
      // it hurts the source.
      float cGrowth = growthLeftBehind + growthWithNewPop - currentGrowth - growthInPlanet;
      // Example: lookahead 10 and a net gain of 2 gives 10. Moving 3 pop for 4 turns costs 12,
      // leaving -2 before scaling.
      float cGrowthT = (cGrowth * .5f) * lookAhead;

      MovePath.MovementRestriction mRestriction = MovePath.MovementRestriction.NoUnstableWormholes;
      MoveCaps mCaps = new MoveCaps(
            (int)resourceManager.AverageTransportSpeed,
          player.Capabilities.CapabilityLevel(CapabilityType.DustNavigation) );
      int numTurns = PathManager.GetTurns(source.Pos, target.Pos, player,
        mCaps, mRestriction, 15);
      // A negative turn count means no path within the 15-turn limit, and the plan scores zero.
      if (numTurns < 0)
        return 0.0f;
      float popTurnsInTransport = numTurns * pop;

      float netTotal = cGrowthT - popTurnsInTransport;
      netTotal *= PolicyManager.GetBasePopulationValue();

      Star.QualityType qSource;
      qSource = source.Colony.SystemQuality;
      Star.QualityType qDest;

      qDest = target.Colony != null ? target.Colony.SystemQuality : target.Star.Quality;
      float taxDiff = Rules.SystemQualityTaxModifier(qDest) -
        Rules.SystemQualityTaxModifier(qSource);
      // For example, lookahead 10, pop 3 and a tax difference of 0.1 give 10 × 3 × 0.1 × 10 = 30.
      float taxBenefit = lookAhead *pop * taxDiff * 10;
      netTotal += taxBenefit;

      float upkeepDiff = Rules.SystemQualityProductionCostModifier(qSource) -
        Rules.SystemQualityProductionCostModifier(qDest);
      float upkeepBenefit = lookAhead * pop *upkeepDiff * 10;
      // A negative upkeep benefit is divided by 4, so moving to a system with higher upkeep costs
      // less than the same upkeep saving earns.
      if (upkeepBenefit < 0) upkeepBenefit /= 4.0f;
      netTotal += upkeepBenefit;
      return netTotal;
    }

    /// <summary>
    /// Scores colonization from a fleet. A fleet has no growth to lose, so only the target's growth
    /// gain counts. The lookahead is shortened by travel time (10 with 4 turns gives 6, never below
    /// 1), and the full destination tax modifier is added instead of a difference.
    /// </summary>
    protected float CalcColonizationBenefitF(Terminal source, Terminal target, int pop, Race r)
    {
      int lookAhead = aiPlayer.GlobalDirector.Strategy.Lookahead;

      MovePath.MovementRestriction mRestriction = MovePath.MovementRestriction.NoUnstableWormholes;
      MoveCaps mCaps = new MoveCaps(
            (int)resourceManager.AverageTransportSpeed,
          player.Capabilities.CapabilityLevel(CapabilityType.DustNavigation));
      int numTurns = PathManager.GetTurns(source.Pos, target.Pos, player,
        mCaps, mRestriction, 15);
      if (numTurns < 0)
        return 0;
      lookAhead -= numTurns; // reduce the impact of the population time in transport
      lookAhead = Math.Max(1, lookAhead);

      int popThatIMightHave = target.Population + pop;

      float growthInPlanet = Rules.CalcGrowthOverTime(lookAhead, r,
        target.Population, target.GetHabitability(r), target.MaximumPopulation, target.Pollution, target.GetGrowthModifier(r));
      float growthWithNewPopT = Rules.CalcGrowthOverTime(lookAhead, r,
        popThatIMightHave, target.GetHabitability(r), target.MaximumPopulation, target.Pollution, target.GetGrowthModifier(r));

      float cGrowth = growthWithNewPopT - growthInPlanet;
      float cGrowthT = (cGrowth * .5f) * lookAhead;

      Star.QualityType qDest;

      qDest = target.Colony != null ? target.Colony.SystemQuality : target.Star.Quality;
      
      float taxBenefit = Rules.SystemQualityTaxModifier(qDest);
      taxBenefit *= lookAhead * pop * 10;
      cGrowthT += taxBenefit;
      return cGrowthT;
    }


    /// <summary>
    /// Picks how many pop units to move. Growth rates at half of maximum population, scaled by
    /// growth-bonus features, go into IdealPopulationMix, which splits the combined population. The
    /// transfer is the smaller of the source surplus and target deficit. It is then clamped:
    /// non-negative, at least 1 left behind, no more than the race's population at the source
    /// colony, within the target's room, enough kept for facilities, and at most 10.
    /// </summary>
    protected int IdealPopulationTransfer(Terminal source, Terminal target, Race r)
    {
      int nTsfr;

      float sRate = Rules.CalcGrowthRate(r, source.MaximumPopulation / 2, source.GetHabitability(r), source.MaximumPopulation, source.Pollution);
      float tRate = Rules.CalcGrowthRate(r, target.MaximumPopulation / 2, target.GetHabitability(r), target.MaximumPopulation, target.Pollution);
      sRate *= SystemFeature.MultiplyModifiers(source.SystemFeatures, SystemFeature.EffectType.GrowthBonus);
      tRate *= SystemFeature.MultiplyModifiers(target.SystemFeatures, SystemFeature.EffectType.GrowthBonus);

      float growthAvail = sRate + tRate;
      // If neither end can grow there is no split to optimise, so nothing moves.
      if (growthAvail < .001f)
        return 0;


      int TT = source.Population + target.Population;


      // not at source or targets max:
      int S = IdealPopulationMix(TT, sRate, tRate, source.MaximumPopulation, target.MaximumPopulation);
      int T = TT - S;
      // For example, source 12 and target 2 give a total of 14; if the mix keeps S = 8 at the
      // source, T = 6 and min(12 - 8, 6 - 2) = 4.
      nTsfr = Math.Min(source.Population - S, T - target.Population);
      if (nTsfr < 0) nTsfr = 0;
      if (nTsfr > source.Population - 1) nTsfr = source.Population - 1;
      if (source.Colony != null && nTsfr > source.Colony.GetPopulation(r.Index))
        nTsfr = source.Colony.GetPopulation(r.Index);
      if (nTsfr > target.MaximumPopulation - target.Population)
        nTsfr = target.MaximumPopulation - target.Population;


      // decrease the transfer if we need to leave some pop behind to maintain facilities:
      int requiredPop = Rules.PopNeededForFacilities(source.Colony.Facilities.Count);
      if (source.Population - nTsfr < requiredPop)
        nTsfr = source.Population - requiredPop;

      if (nTsfr < 0) nTsfr = 0;
      if (nTsfr > 10)
        nTsfr = 10; // change this as needs be.

      return nTsfr;
    }

    /// <summary>
    /// Finds the fraction x of T to keep at the origin as a turning point of f(x) = (k3+k6)x³ +
    /// (k2+k5)x² + (k1+k4)x. It solves f'(x) = cdx·x² + bdx·x + c = 0 and returns the root with the
    /// larger f, times T and truncated. The result is not clamped to 0..T; the caller clamps the
    /// transfer instead.
    /// </summary>
    private int IdealPopulationMix(int T, float G, float H, int M, int N)
    {
      // T = total population of origin and destination
      // G = growth rate/turn at origin
      // H = growth rate at destination
      // M = max population at origin
      // N = max population at destination

      // the idea is to slowly build up the times and coefficients 
      //until we have some basic polynomials - we then get the x's 
      // we need by using the quadratic equation (for roots)
      // and then evaluate these values to see which is the best solution
      // equations for difference in total growth rate at each planet:


      double k1 = G * T * M * M;
      double k2 = -2 * G * M * T * T;
      double k3 = G * T * T * T;


      double k4 = -3 * H * T * T * T - H * T * N * N + 4 * H * N * T * T;
      double k5 = H * T * T * T + 2 * H * T * T * T - 2 * H * N * T * T;
      double k6 = -H * T * T * T;

      double cdx = 3 * (k3 + k6);
      double bdx = 2 * (k2 + k5);
      double c = k1 + k4;
      if (cdx != 0d)
      {
        double d = bdx * bdx - 4 * cdx * c;
        // With no real turning point the population is split evenly.
        if (d < 0)
          return T / 2;
        double sd = Math.Sqrt(d);
        double x1 = (-bdx + sd) / (2 * cdx);
        double x2 = (-bdx - sd) / (2 * cdx);
        double f1 = (k3 + k6) * (x1 * x1 * x1) + (k2 + k5) * (x1 * x1) + (k1 + k4) * x1;
        double f2 = (k3 + k6) * (x2 * x2 * x2) + (k2 + k5) * (x2 * x2) + (k1 + k4) * x2;
        if (f1 > f2)
          return (int)(x1 * T);
        else return (int)(x2 * T);
      }
      else
      {
        // When the cubic term vanishes, f' is linear and has a single root.
        double x = -c / bdx;
        return (int)(x * T);
      }
    }
    #region resource code
    /// <summary>
    /// Recreates the per-turn lists that deserialization leaves null.
    /// </summary>
    [System.Runtime.Serialization.OnDeserializedAttribute]
    void OnDeserialized(System.Runtime.Serialization.StreamingContext context)
    {
      this.terminals = new List<Terminal>();
      this.autoPlans = new List<Plan>();

    }
    /// <summary>
    /// Considers every ordered pair of distinct owned colonies and every race present at the
    /// source. For a human player, the colonies' auto-manage immigration and emigration flags for
    /// own and other races must allow the move. A candidate needs a benefit of at least 1.0. The
    /// work grows with colonies squared times races.
    /// </summary>
    protected void MakePopulationMovementPlans(List<Plan> newPlans)
    {
      foreach (Colony c1 in Colony.ColoniesOf(player))
      {
        Terminal t1 = GetOrCreateTerminal(c1);
        foreach (Colony c2 in Colony.ColoniesOf(player))
        {
          if (c1 == c2)
            continue;
          Terminal t2 = GetOrCreateTerminal(c2);
          for (int i = 0; i < Race.Races.Count; i++)
          {
            if (t1.Colony.GetPopulation(i) == 0)
              continue; // no point
            if (player.Human)
            {
              if (i != player.Race.Index)
              {
                if (!t1.Colony.AutoManage.EmmigrationOtherRace)
                  continue;
                if (!t2.Colony.AutoManage.ImmigrationOtherRace)
                  continue;
              }
              else
              {
                if (!t1.Colony.AutoManage.EmmigrationOwnRace)
                  continue;
                if (!t2.Colony.AutoManage.ImmigrationOwnRace)
                  continue;
              }
            }
            int idealP = this.IdealPopulationTransfer(t1, t2, Race.Races[i]);
            if (idealP <= 0)
              continue; // no point
            float benefit = CalcColonizationBenefit(t1, t2, idealP, Race.Races[i]);
            if (benefit < 1.0f) continue;
            bool alreadyExists = false;
            // An adopted plan between the same two colonies that is still gathering or dispatching
            // blocks a new one, whatever race it carries.
            foreach (Plan p in this.planList)
            {
              PlanTransport pt = p as PlanTransport;
              if (pt == null) continue;
              if (pt.Source != t1.Pos) continue;
              if (pt.Target != t2.Pos) continue;
              if (pt.CurrentPhase == PlanTransport.Phase.GatheringTransports ||
                pt.CurrentPhase == PlanTransport.Phase.Dispatch)
              {
                alreadyExists = true;
                break;
              }
            }
            if (alreadyExists)
              continue;
            CargoItem ci = new CargoItem(Race.Races[i]);
            PlanTransport pl = new PlanTransport(t1.Pos, t2.Pos, ci, idealP, benefit);
            t2.InPlans.Add(pl);
            t1.OutPlans.Add(pl);
            // Plans for human players are flagged as auto-managed and tracked in autoPlans for
            // DecideAutoPlansToAdopt.
            if (this.player.Human)
            {
              this.autoPlans.Add(pl);
              pl.AutoManagePlan = true;
            }
            if (newPlans != null)
              newPlans.Add(pl);

          }
        }
      }

    }

    /// <summary>
    /// Marginal bureaucracy of one more colony, times last turn's total income, times lookahead.
    /// For example, an increase of 0.02 with income 500 and lookahead 10 gives 100. It is zero with
    /// the NoBureaucracy capability or when the increase is not positive.
    /// </summary>
    private float NewColonyBureaucracyCost()
    {
      if (player.Capabilities.HasCapability(CapabilityType.NoBureaucracy))
        return 0;
      int num = Colony.Count(player);
      float bOld = Rules.CalcBureaucracy(num, Game.sMap.NumStars);
      float bNew = Rules.CalcBureaucracy(num + 1, Game.sMap.NumStars);
      float diff = bNew - bOld;
      if (diff <= 0) return 0;
      float val = player.IncomeLastTurn.Total * diff;
      val *= aiPlayer.GlobalDirector.Strategy.Lookahead;
      return val;
    }
    private void InitAnalysis()
    {
      averageLossTransport = new RollingAverageF(10);
      this.averageLossArks = new RollingAverageF[5];
      for (int i = 0; i < averageLossArks.Length; ++i)
        averageLossArks[i] = new RollingAverageF(10);
    }
    /// <summary>
    /// Resets this pass's loss totals and rebuilds the free ark ship lists that AnalysePlan checks.
    /// </summary>
    private void BeginAnalysis()
    {
      this.valueLostNoTransport = 0;
      for (int i = 0; i < valueLostNoArks.Length; ++i) valueLostNoArks[i] = 0;
      this.InitFreeArkshipList();
    }
    /// <summary>
    /// Pushes this pass's totals into the rolling averages, one sample each, and logs the averages.
    /// </summary>
    private void EndAnalysis()
    {
      this.averageLossTransport.AddValue(valueLostNoTransport);
      for (int i = 0; i < averageLossArks.Length; ++i)
        this.averageLossArks[i].AddValue(this.valueLostNoArks[i]);
      string str = "Average Loss No Transports = " + averageLossTransport.Average;
      Monitor.AppendAIInfo("PopulationManager", str);
      for (int i = 0; i < averageLossArks.Length; ++i)
      {
        str = "Average Loss Arks Level " + i + " = " + this.averageLossArks[i].Average;
        Monitor.AppendAIInfo("PopulationManager", str);
      }
    }
    /// <summary>
    /// Records why a plan fell short. A colonize plan aborted without an ark ship adds its priority
    /// to its level's loss, and requests one ark ship unless a free one of that level is near.
    /// Aborted plans that had an ark, and finished colonize or transport plans, are checked for
    /// missing transports.
    /// </summary>
    protected void AnalysePlan(Plan p)
    {
      if (p is PlanColonize)
      {
        PlanColonize pc = p as PlanColonize;
        if (pc.Aborted)
        {
          if (pc.ArkShipAllocated == false)
          {
            // The loss bucket is clamped to the last slot, but ArkShipFree below is given the
            // unclamped level.
            int level = Math.Min(pc.FoundColonyLevel, this.valueLostNoArks.Length - 1);
            this.valueLostNoArks[level] += pc.Priority;
            if (!this.ArkShipFree(pc.Source, 4, pc.FoundColonyLevel ))
            {
              RequestBuildArkShips rbs = new RequestBuildArkShips(pc.Source, 1, pc.FoundColonyLevel, pc.Priority);
              this.productionRequests.Add(rbs);
              string temp = "Col Plan " + pc.UniqueID + " Ark Ship " + 1 + "    Pri " + pc.Priority;
              Monitor.AppendAIInfo("PopulationManager\\Production", temp);
            }

 
            return;
          }
          else
          {
            this.AnalyseTransportRequirementsMet(pc);
            return;
          }
        }
        else
          if (pc.Finished)
          {
            this.AnalyseTransportRequirementsMet(pc);
            return;
          }
      }
      else
        if (p is PlanTransport)
        {
          PlanTransport pt = p as PlanTransport;
          if (pt.Finished)
          {
            this.AnalyseTransportRequirementsMet(pt);
            return;
          }
        }
    }

    /// <summary>
    /// True if any free ark ship of exactly this level can reach pos within turns + 1; GetTurns
    /// returns -1 when that limit is exceeded or there is no path.
    /// </summary>
    private bool ArkShipFree(SPos pos, int turns, int level)
    {
      foreach (Ship s in this.freeArkShips[level])
      {
        float ts = PathManager.GetTurns(s.Pos, pos, this.player, new MoveCaps(s), MovePath.MovementRestriction.NoUnstableWormholes, turns + 1);
        if (ts != -1) return true;
      }
      return false;
    }
    /// <summary>
    /// Ships whose FoundColony level is negative are skipped. The rest are filed by level unless an
    /// adopted colonize plan already holds them.
    /// </summary>
    private void InitFreeArkshipList()
    {
      if (this.freeArkShips == null)
      {
        this.freeArkShips = new List<Ship>[CapabilityType.FoundColony.MaxLevel + 1];
        for (int i = 0; i < freeArkShips.Length; ++i) freeArkShips[i] = new List<Ship>();
      }
      else
      {
        for (int i = 0; i < freeArkShips.Length; ++i) freeArkShips[i].Clear();
      }
      foreach (Ship s in this.aiPlayer.ResourceManager.Ships)
      {
        int level = s.CapabilityLevel(CapabilityType.FoundColony);
        if (level >= 0)
        {
          bool added = false;
          foreach (Plan p in this.planList)
          {
            if (p is PlanColonize && p.AssignedShips != null && p.AssignedShips.Contains(s))
            {
              added = true;
              break;
            }
          }
          if (!added) this.freeArkShips[level].Add(s); // an ark ship which is not assigned to another colonize plan..
        }
      }
    }

    /// <summary>
    /// Treats each transport as carrying 3 units. The shortfall is capped at Amount / 3 and turned
    /// into a share of the plan's priority. For example, Amount 12 with 2 transports gives 6,
    /// capped to 4, so the benefit is Priority × 4 / 12. Amount 0 returns early, which keeps the
    /// division safe.
    /// </summary>
    private void AnalyseTransportRequirementsMet(PlanTransport pt)
    {
      if (pt.MaxTransportsAllocated * 3 >= pt.Amount)
        return;
      int ship_needed = pt.Amount - pt.MaxTransportsAllocated * 3;
      if (ship_needed > pt.Amount / 3)
        ship_needed = pt.Amount / 3;
      float benefit = pt.Priority * ship_needed / pt.Amount;
      this.valueLostNoTransport += benefit;
      // Transports are requested only when none exist or the lost benefit beats the average
      // transport value. The count is benefit / average, capped at the shortfall, or the whole
      // shortfall when there are no transports.
      if (resourceManager.TotalTransports == 0 || benefit > resourceManager.AverageTransportValue)
      {
        int nShips;
        if (resourceManager.TotalTransports > 0)
        {
          nShips = (int)(benefit / resourceManager.AverageTransportValue);
          Utils.ClampMax(ref nShips, ship_needed);
        }
        else
        {
          nShips = ship_needed;
        }

        RequestBuildTransports rbs = new RequestBuildTransports(pt.Source, nShips, benefit);
        this.productionRequests.Add(rbs);
        string typ = pt is PlanColonize ? "Col Plan" : "Tr Plan ";
        string temp = typ + " " + pt.UniqueID + " Transports " + nShips + "   Pri " + benefit;
        Monitor.AppendAIInfo("PopulationManager\\Production", temp);
      }
    }
    /// <summary>
    /// Returns the live list, which the next PostAllocation clears.
    /// </summary>
    public List<IProductionRequest> GetProductionRequests()
    {
      return this.productionRequests;
    }
    void InitProductionRequests()
    {
      this.productionRequests.Clear();
 
    }
    #endregion
    #endregion

    #region terminal

    /// <summary>
    /// A planning node for a colony, a star or a fleet; each constructor sets exactly one of them.
    /// Population is a projection that adoption moves up and down, and InPlans and OutPlans link
    /// the candidate plans that arrive and leave.
    /// </summary>
    protected class Terminal
    {
      private Colony _colony;
      private Star _star;
      private SPos _pos;
      private int _population;
      public readonly float GrowthModifier;
      private List<Plan> _inPlans = new List<Plan>();
      private List<Plan> _outPlans = new List<Plan>();

      public Terminal(Colony c)
      {
        _colony = c;
        _pos = c.Pos;
        // Pollution is set only for colony terminals; star and fleet terminals leave it at 0.
        this.Pollution = this._colony.Pollution;
        this.SystemFeatures = c.SystemFeatures;
        this.GrowthModifier = c.GrowthModifier;
        Init();
      }
      public Terminal(Star s)
      {
        _star = s;
        _pos = s.Pos;
        this.SystemFeatures = s.DiscoveredFeatures;
        // A star's growth modifier is the product of the growth bonuses of its discovered
        // features.
        this.GrowthModifier = Armada2526.CoreGame.SystemFeature.MultiplyModifiers(s.DiscoveredFeatures, Armada2526.CoreGame.SystemFeature.EffectType.GrowthBonus);
        Init();
      }
      public Terminal(Fleet f)
      {
        Fleet = f;
        _pos = f.Pos;
        this.SystemFeatures = new List<SystemFeature>();
        
        // A fleet has no features and a neutral growth modifier of 1.
        this.GrowthModifier = 1.0f;
        Init();
      }
      public Colony Colony { get { return _colony; } }
      public Star Star { get { return _star; } }
      public SPos Pos { get { return _pos; } }
      public int Population
      {
        get { return _population; }
        set { _population = value; }
      }
      /// <summary>
      /// Uses the colony's maximum, else a star's valid planet type maximum, else 0 for a fleet. A
      /// star with an invalid planet type falls through to the default.
      /// </summary>
      public int MaximumPopulation
      {
        get
        {
          if (this._colony != null)
            return this._colony.MaximumPopulation;
          if (this._star != null)
            if (this._star.planetType.isValid)
              return this._star.planetType.MaximumPopulation;
          if (this.Fleet != null) return 0;
          return Colony.DefaultMaxPopulation;
        }
      }
      public string Name {
        get
        {
        if (Colony == null)
          return Star.name;
        return Colony.Name;
        }
      }
      public int Pollution { get; set; }
      /// <summary>
      /// Uses the terminal's star, or the colony's star. It returns 0 for fleets or an invalid
      /// planet type, and otherwise depends on the current turn.
      /// </summary>
      public uint GetHabitability(Race r)
      {
        Star s = _star;
        if (s == null && _colony != null)
          s = _colony.Star;
        if (s == null) return 0;
        if (!s.planetType.isValid) return 0;
        return s.planetType.GetHabitability(r.Habitat, s, Game.CurrentTurn);
      }
      /// <summary>
      /// Colonies give a race-specific modifier; stars and fleets use the fixed value set at
      /// construction.
      /// </summary>
      public float GetGrowthModifier(Race r)
      {
        if (this._colony != null)
          return this._colony.GetGrowthModifier(r);
        return this.GrowthModifier;
      }
      public List<Plan> InPlans { get { return _inPlans; } }
      public List<Plan> OutPlans { get { return _outPlans; } }
      public Fleet Fleet { get; private set; }
      public List<SystemFeature> SystemFeatures { get; private set; }
      /// <summary>
      /// Resets the projection to live figures: a colony's total population, 0 for a star, and for
      /// a fleet one per population cargo ship plus one for its first ark ship. For example, 3
      /// loaded transports and 2 ark ships give 4. DecideAutoPlansToAdopt calls it to discard
      /// earlier reservations.
      /// </summary>
      public void Init()
      {
        if (_colony != null)
        {
          _population = _colony.TotalPopulation;
          return;
        }
        if (_star != null)
        {
          _population = 0;
          return;
        }
        if (this.Fleet != null)
        {
          _population = 0;
          bool gotArkShip = false;
          foreach (Ship s in this.Fleet)
          {
            if (s.Cargo != null && s.Cargo.CargoType == CargoItem.ItemType.Population)
              this._population++;
            else
            {
              if (!gotArkShip && s.Type.Has(CapabilityType.FoundColony))
              {
                gotArkShip = true;
                _population++;
              }
            }
          }
        }
      }
    }
    #endregion
  }
}

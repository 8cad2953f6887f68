using System;
using System.Collections.Generic;
using System.Xml;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using Cydato;

using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.Campaign;
using Armada2526.Battle;
using Armada2526.HelpAndAdvice;
using Armada2526.Diplomacy;

namespace Armada2526.HelpAndAdvice
{
  // Class for managing the giving of advice.

#pragma warning restore 1591


  internal static class Advisor
    {
    const string AdviceFileName = "AdviceHistory.bin";

    #region Start and static items
    public static Dictionary<string, AdviceItem> AdviceItems;
    public static List<AdviceRecord> AdviceRecords;
    public static AdviceItem LastItem = null;
    public static List<AdviceHistoryItem> AdviceHistory;

    public static AdvisorControl Control { get; set; }
    public static AdviceWindow SpeechWindow { get; set; }

    // Must sync this list with allowable trigger types in the schema. At most one instance in the list
    // ColonyStartTurn has rectangle options
    private static Triggers[] TriggersWithColony = new Triggers[] { Triggers.ColonyStartTurn, Triggers.OpenOwnColony, 
      Triggers.ProductionBuildingSelected, Triggers.ConstructionFinished, Triggers.OpenColonyObservation, Triggers.OpenOtherPlayerColony,
      Triggers.ColonyAttack, Triggers.ProductionItemQueued, Triggers.ColonyFounded, Triggers.CreatedForeignBuilding, 
      Triggers.ForeignBuildingCreated, Triggers.TaxRateChanged
    };

    private static Triggers[] TriggersWithSquare = new Triggers[] { Triggers.AIFoundColony, Triggers.CampaignMoveFail, Triggers.WormholeExploreFail, 
      Triggers.FleetArrived, Triggers.CampaignTabClosed, Triggers.FleetMovePanelOpened, Triggers.FleetMovePanelClosed, 
      Triggers.FleetMoveLoadButton, Triggers.ReturnFromFleetLoadButton, Triggers.LoadShipsPanelClosed, 
      Triggers.FleetOrdered, Triggers.FleetOrderedDoubleClick, Triggers.StartBattle, Triggers.StarMapClicked, Triggers.OpenFleetTab };
    private static Triggers[] TriggersWithFacilty = new Triggers[] { Triggers.ProductionBuildingSelected, Triggers.ProductionItemQueued };
    private static Triggers[] TriggersWithSource = new Triggers[] { Triggers.FleetMovePanelOpened, Triggers.FleetMovePanelClosed, Triggers.FleetMoveLoadButton, 
      Triggers.ReturnFromFleetLoadButton, Triggers.FleetOrdered, Triggers.FleetOrderedDoubleClick, Triggers.CampaignMoveFail };
    private static Triggers[] TriggersWithFleet = new Triggers[] { Triggers.FleetOrdered, Triggers.FleetOrderedDoubleClick };
    private static Triggers[] TriggersWithNegotiation = new Triggers[] { Triggers.ReceiveOffer, Triggers.MakeCounterOffer };
    private static Triggers[] TriggersWithBattleList = new Triggers[] { Triggers.BattlePanelOpened, Triggers.BattlePanelRefreshed };
    private static Triggers[] TriggersWithBattle = new Triggers[] { Triggers.StartBattle, Triggers.EnemyRetreat, Triggers.AIHintRetreat, Triggers.BattleButtonPressed, 
      Triggers.ColonyAttack, Triggers.EnemyPsychicAttack,     Triggers.OwnPsychicAttack };
    private static Triggers[] TriggersWithButton = new Triggers[] { Triggers.BattleButtonPressed, Triggers.CampaignButtonPressed };
    private static Triggers[] TriggersWithProductionItem = new Triggers[] { Triggers.ProductionItemQueued, Triggers.CreatedForeignBuilding, 
      Triggers.ForeignBuildingCreated };
    private static Triggers[] TriggersWithAttackerColonyOptions = new Triggers[] { Triggers.ColonyAttack };
    private static Triggers[] TriggersToShowLocation = new Triggers[] { Triggers.AIFoundColony, Triggers.ColonyStartTurn, Triggers.FleetArrived };
    private static Triggers[] TriggersWithAction = new Triggers[] { Triggers.EnemyPsychicAttack, Triggers.OwnPsychicAttack };

    // Returns true if the given trigger is one that allows colony or screen-rectangle targeting
    public static bool HasSquare(Triggers trig)
      {
      return Array.Exists<Triggers>(TriggersWithColony, x => x == trig) || Array.Exists<Triggers>(TriggersWithSquare, x => x == trig);
      }

    // Returns true if the given trigger is one that allows colony targeting
    public static bool HasColony(Triggers trig)
      {
      return Array.Exists<Triggers>(TriggersWithColony, x => x == trig);
      }

    // Returns true if the given trigger is one that allows facility targeting
    public static bool HasFacility(Triggers trig)
      {
      return Array.Exists<Triggers>(TriggersWithFacilty, x => x == trig);
      }

    // Returns true if the given trigger is one that allows source target
    public static bool HasSource(Triggers trig)
      {
      return Array.Exists<Triggers>(TriggersWithSource, x => x == trig);
      }

    // Returns true if the given trigger is one that allows fleet target
    public static bool HasFleet(Triggers trig)
      {
      return Array.Exists<Triggers>(TriggersWithFleet, x => x == trig);
      }

    // Returns true if the given trigger is one that allows negotiation target
    public static bool HasNegotiation(Triggers trig)
      {
      return Array.Exists<Triggers>(TriggersWithNegotiation, x => x == trig);
      }

    // Returns true if the given trigger is one that allows battle list target
    public static bool HasBattleList(Triggers trig)
      {
      return Array.Exists<Triggers>(TriggersWithBattleList, x => x == trig);
      }

    // Returns true if the given trigger is one that allows battle target
    public static bool HasBattle(Triggers trig)
      {
      return Array.Exists<Triggers>(TriggersWithBattle, x => x == trig);
      }

    // Returns true if the given trigger is one that allows button targeting
    public static bool HasButton(Triggers trig)
      {
      return Array.Exists<Triggers>(TriggersWithButton, x => x == trig);
      }

    // Returns true if the given trigger is one that allows production item targeting
    public static bool HasProductionItem(Triggers trig)
      {
      return Array.Exists<Triggers>(TriggersWithProductionItem, x => x == trig);
      }

    // Returns true if the given trigger is one that allows attacker colony options targeting
    public static bool HasAttackerColonyOptions(Triggers trig)
      {
      return Array.Exists<Triggers>(TriggersWithAttackerColonyOptions, x => x == trig);
      }

    // Returns true if the given trigger is one that allows action
    public static bool HasAction(Triggers trig)
      {
      return Array.Exists<Triggers>(TriggersWithAction, x => x == trig);
      }

    // Returns true if the given trigger is one that allows display of position.
    public static bool ShowSquareForTrigger(Triggers trig)
      {
      return Array.Exists<Triggers>(TriggersToShowLocation, x => x == trig);
      }

    // Converts string to trigger, for reading data.
    public static Triggers StringToTrigger(string s)
      {
      int i = 0;
      for (; i < (int)Triggers.Num; i++)
        if (s == ((Triggers)i).ToString()) return (Triggers)i;
      Trace.Assert(i != (int)Triggers.Num, String.Format(StringDB.LOC[218], s));
      return Triggers.Num;
      }

    private static int hideCounter = 0;
    private static int nextPresentTime = 0;
    private static Queue<AdviceInstance> queuedItems = new Queue<AdviceInstance>();

    // List of all item definitions for each trigger type.
    private static List<List<AdviceItem>> triggerItems;


    // These items are in definition order
    public static List<PlayerAdviceBlocker> UserBlockers = new List<PlayerAdviceBlocker>();


    // Records saved advice
    [Serializable]
    private class AdviceSaveHelper
      {
      public List<PlayerAdviceBlocker> blockers;
      public List<AdviceRecord> records;

      public AdviceSaveHelper()
        {
        blockers = Advisor.UserBlockers;
        records = Advisor.AdviceRecords;
        }

      // The records are updated here from the saved list
      [OnDeserialized]
      internal void OnDeserialized(StreamingContext context)
        {
        // Match up the saved records to the definitions.
        foreach (AdviceRecord record in records)
          {
          AdviceItem it;
          if (AdviceItems.TryGetValue(record.ItemID, out it))
            it.Record = record;
          }

        // Make new AdviceRecords structure to be safe
        AdviceRecords = new List<AdviceRecord>();
        foreach (AdviceItem it in AdviceItems.Values)
          AdviceRecords.Add(it.Record);

        // Move the user's blocked state.  The re-definition may add or remove advice, so using only Add and Remove
        // will cause inconsistencies.
        foreach (PlayerAdviceBlocker bl in blockers)
          // find blocker in UserBlockers
          {
          PlayerAdviceBlocker found = UserBlockers.Find(x => x.Name == bl.Name);
          if (found != null)
            found.Blocked = bl.Blocked;
          }
        }
      }

    // Restricts reading of the advice file to the types it holds.
    private sealed class AdviceSaveBinder : SerializationBinder
      {
      private static readonly Type[] allowedTypes = new Type[] { typeof(AdviceSaveHelper), typeof(AdviceRecord), typeof(PlayerAdviceBlocker),
        typeof(List<AdviceRecord>), typeof(List<PlayerAdviceBlocker>), typeof(AdviceRecord[]), typeof(PlayerAdviceBlocker[]) };

      public override Type BindToType(string assemblyName, string typeName)
        {
        Type t = Type.GetType(typeName + ", " + assemblyName, false);
        if (t == null || Array.IndexOf(allowedTypes, t) < 0)
          throw new SerializationException("Unexpected type in advice file: " + typeName);
        return t;
        }
      }

    private static Dictionary<string, AdviceRecord> InstanceRecords = new Dictionary<string, AdviceRecord>();

    static Advisor()
      {
      Armada.RegularEvents.Add(new RegularCallback.Callback(Update), 1000);
      }

    public static void ResetForNewGame()
      {
      InstanceRecords.Clear();
      }
    #endregion

    #region Public static data management
    // For advice window.
    internal static void ToggleAdviceWindow()
      {
      if (SpeechWindow != null)
        {
        if (SpeechWindow.Visible)
          {
          SpeechWindow.Hide();
          Sound.Sound2D.PlayUI("AdviceDismiss");
          }
        else if (SpeechWindow.HasItem)
          {
          SpeechWindow.Show();
          Sound.Sound2D.PlayUI("AdvisorNotify");
          }
        }
      }

    public static void SpeechWindowHidden()
      {
      nextPresentTime = 3;
      }
    #endregion

    #region Triggers
    // An AdviceInstance encapsulates an advice that should be processed.
    private class AdviceInstance
      {
      public AdviceInstance(AdviceItem it, AdviceEnvironment env)
        {
        Item = it;
        Env = env;
        }
      public AdviceItem Item { get; private set; }
      public SPos? Pos { get { return Env.Pos; } }
      public AdviceEnvironment Env { get; private set; }
      }

    // Reset pending advice
    public static void PlayerTurnOver()
      {
      queuedItems.Clear();
      if (SpeechWindow != null)
        SpeechWindow.Hide();
      }

    // Reset pending advice
    public static void GameAreaChange()
      {
      queuedItems.Clear();
      if (SpeechWindow != null)
        SpeechWindow.Hide();
      if (Control != null)
        Control.Hide();
      }

    // Records an item that is shown in a dialog box.
    public static void DialogShowItem(AdviceItem it, AdviceEnvironment env)
      {
      AdviceRecord rec = it.Record;
      rec.TimesShown++;
      LastItem = it;
      AdviceHistory.Add(new AdviceHistoryItem(it, env));
      }

    #endregion

    public static string PositionDescription(SPos pos)
      {
      if (Game.IsCampaign)
        {
        if (!Game.sMap.OnMap(pos))
          return "";
        Colony colony = Colony.GetColonyAt(pos);
        if (colony != null)
          return colony.Name;
        Star star = Game.sMap.GetStarAt(pos);
        if (star != null)
          return star.name;
        return StringDB.LOC[215] + pos.X + "," + pos.Y;
        }

      return "";
      }

    // ================ Static data loading =====================
    #region Static data loading

    // Resets all advice items. This makes the advice currently displayed in the game the default if the advice
    // is loaded again. Also resets all counts.
    public static void ResetAdvice()
      {
      AdviceRecords.Clear();
      foreach (AdviceItem it in AdviceItems.Values)
        {
        AdviceRecord rec = new AdviceRecord(it.ID);
        AdviceRecords.Add(rec);
        it.Record = rec;
        }
      InstanceRecords.Clear();
      foreach (PlayerAdviceBlocker blocker in UserBlockers)
        {
        blocker.Blocked = false;
        }
      }


    /// <summary>
    /// Reads in item definitions from data file.
    /// </summary>
    /// <param name="reload">In a reload of a custom file, record marking of items is preserved.</param>
    public static void ReadDefinitionData(bool reload)
      {
      AdviceHistory = new List<AdviceHistoryItem>();

      if (AdviceItems == null)
        AdviceItems = new Dictionary<string, AdviceItem>();
      if (AdviceRecords == null)
        AdviceRecords = new List<AdviceRecord>();

      // Save the old item records
      Dictionary<string, AdviceItem> oldItems = new Dictionary<string, AdviceItem>(AdviceItems);

      AdviceItems.Clear();
      AdviceRecords.Clear();
      triggerItems = new List<List<AdviceItem>>((int)Triggers.Num);
      for (int i = 0; i < (int)Triggers.Num; i++)
        triggerItems.Add(new List<AdviceItem>());

      // absolutely required
      XmlReader xr = DataManager.OpenModableXMLReader(@"XML\Advice.xml");
      ReadDefinitionsFromFile(xr, reload, oldItems);
      DataManager.CloseXMLReader(xr);

      foreach (XmlReader xmlReader in DataManager.GetModAddFiles(@"XML\Advice_Add.xml"))
        {
        ReadDefinitionsFromFile(xmlReader, true, oldItems);
        DataManager.CloseXMLReader(xmlReader);
        }
      }

    private static void ReadDefinitionsFromFile(XmlReader xr, bool reload, Dictionary<string, AdviceItem> oldItems)
      {
      AdviceItem prior = null;
      xr.ReadStartElement("Advice");
      xr.Read();
      while (DataManager.ReadToNextStartElement(xr))
        {
        AdviceItem nu = new AdviceItem(xr);
        if (reload && oldItems.ContainsKey(nu.ID))
          {
          // preserve record
          AdviceItem oldI = oldItems[nu.ID];
          nu.Record = oldI.Record;
          AdviceItems.Remove(nu.ID);
          AdviceItems.Add(nu.ID, nu);
          }
        else
          {
          // Add to the definitions.
          if (AdviceItems.ContainsKey(nu.ID))
            Trace.Assert(false, String.Format(StringDB.LOC[216], nu.ID));
          else
            AdviceItems.Add(nu.ID, nu);

          // Create a corresponding record, default -- nothing shown.
          nu.Record = new AdviceRecord(nu.ID);
          }
        AdviceRecords.Add(nu.Record);

        // Make links.
        if (nu.Trigger == Triggers.Follows)
          {
          nu.Previous = prior;
          prior.Next = nu;
          }

        // Add to list for its type.
        triggerItems[(int)nu.Trigger].Add(nu);

        prior = nu;
        xr.ReadEndElement();
        }
      }

    // Converts string to action delegate.
    public static MakeItSoDelegate StringToAction(string s)
      {
      switch (s)
        {
        case "SetTaxRateToLowest":
          return MakeItSoSetTaxesToLowest;
        case "SetTaxRateToHighest":
          return MakeItSoSetTaxesToHighest;
        case "AutomanageOn":
          return MakeItSoAutomanageOn;
        }

      Trace.Assert(false, StringDB.LOC[217] + s);
      return null;
      }
    #endregion

    /// <summary>
    /// Adds loaded history items to the advice history.
    /// </summary>
    /// <param name="hList"></param>
    public static void OnGameLoad(List<AdviceHistoryItem> hList)
      {
      if (hList != null)
        AdviceHistory.AddRange(hList);
      }

    // Saves from game.
    public static void SaveAdviceHistory()
      {
      bool ok = true;
      AdviceSaveHelper asv = new AdviceSaveHelper();
      string altPath = Path.Combine(Armada.ConfigDataPath, "AdviceHistoryTemp.bim");
      FileStream fs = new FileStream(altPath, FileMode.Create);
      BinaryFormatter bf = new BinaryFormatter();
      try
        {
        bf.Serialize(fs, asv);
        }
      catch
        {
        ok = false;
        }
      finally
        {
        fs.Close();
        }
      if (ok)
        {
        string path = Path.Combine(Armada.ConfigDataPath, AdviceFileName);
        // Delete then move.
        if (File.Exists(path))
          File.Delete(path);
        File.Move(altPath, path);
        }
      }

    public static void LoadAdviceHistory()
      {
      #region Open file and make sure it's OK
      string file = Path.Combine(Armada.ConfigDataPath, AdviceFileName);

      // Nothing to load
      if (!File.Exists(file))
        return;

      FileStream fs = null;
      try
        {
        fs = new FileStream(file, FileMode.Open);
        BinaryFormatter bf = new BinaryFormatter();
        bf.Binder = new AdviceSaveBinder();
        AdviceSaveHelper save = (AdviceSaveHelper)bf.Deserialize(fs);
        }
      catch (Exception)
        {
#if DEBUG
        Trace.Assert(false, "Error reading advice file options: " + file);
#endif
        }
      finally
        {
        if (fs != null)
          {
          fs.Close();
          }
        }
      #endregion
      }
    #region Campaign code called in
    // These are in the order that they are called.

    // Always in campaign.
    public static void StartScenarioTrigger()
      {
      if (Game.TurnPlayer != Game.UIPlayer)
        return;

      AdviceEnvironment env = new AdviceEnvironment(Game.TurnPlayer);

      List<AdviceInstance> show = new List<AdviceInstance>();

      // Only scenario triggers now
      foreach (AdviceItem it in triggerItems[(int)Triggers.StartScenario])
        {
        if (it.TestConditions(env))
          show.Add(new AdviceInstance(it, env));
        }

      StandardProcessItems(show);
      }


    public static void OpenOwnColony(Colony c)
      {
      AdviceEnvironment env = new AdviceEnvironment(c);
      TriggerItems(Triggers.OpenOwnColony, env);
      }

    public static void OpenOtherPlayerColony(Colony c)
      {
      AdviceEnvironment env = new AdviceEnvironment(c);
      TriggerItems(Triggers.OpenOtherPlayerColony, env);
      }

     public static void OpenColonyObservation(Colony c)
      {
      AdviceEnvironment env = new AdviceEnvironment(c);
      // observer is the UI player.
      env.Player = Game.UIPlayer;
      TriggerItems(Triggers.OpenColonyObservation, env);
      }

    public static void OpenFleetTab(SPos pos)
      {
      AdviceEnvironment env = new AdviceEnvironment(pos, Game.UIPlayer);
      TriggerItems(Triggers.OpenFleetTab, env);
      }

     public static void OpenAutoControlDialog(SPos pos)
      {
      AdviceEnvironment env = new AdviceEnvironment(pos, Game.UIPlayer);
      TriggerItems(Triggers.OpenAutoControlDialog, env);
      }

     public static void OpenDiplomacyPanel()
       {
       AdviceEnvironment env = new AdviceEnvironment(Game.UIPlayer);
       TriggerItems(Triggers.OpenDiplomacyPanel, env);
       }
    /// <summary>
    /// Called from Player.FinishTurnStuff during CampaignTab startup only when the player finishes
    /// a turn.
    /// </summary>
    public static void StartTurnTrigger()
      {
      // This all works only at the start of turnl
      if (Game.TurnPlayer != Game.UIPlayer)
        return;

      List<AdviceInstance> show = new List<AdviceInstance>();

      Player p = Game.TurnPlayer;

      #region Player  advice
      AdviceEnvironment env = new AdviceEnvironment(p);
      // Only this player
      foreach (AdviceItem it in triggerItems[(int)Triggers.StartTurn])
        {
        if (it.TestConditions(env))
          show.Add(new AdviceInstance(it, env));
        }
      #endregion

      #region Colony advice
      foreach (Colony c in Colony.ColoniesOf(p))
        {
        env = new AdviceEnvironment(c);
        foreach (AdviceItem it in triggerItems[(int)Triggers.ColonyStartTurn])
          {
          if (it.TestConditions(env))
            show.Add(new AdviceInstance(it, env));
          }
        }
      #endregion

      #region fleetArrived advice
      foreach (PlayerMessageBase mb in Game.UIPlayer.Messages())
        {
        PMFleetArrivedBase arrived = mb as PMFleetArrivedBase;
        if (arrived != null)
          {
          SPos sPos = arrived.Pos.Value;
          if (Fleet.FirstFleetAt(Game.UIPlayer, sPos) != null)
            {
            env = new AdviceEnvironment(sPos, Game.UIPlayer);
            foreach (AdviceItem it in triggerItems[(int)Triggers.FleetArrived])
              {
              if (it.TestConditions(env))
                show.Add(new AdviceInstance(it, env));
              }
            }
          }
        PMConstruction con = mb as PMConstruction;
        if (con != null)
          {
          env = new AdviceEnvironment(con.Colony);
          foreach (AdviceItem it in triggerItems[(int)Triggers.ConstructionFinished])
            {
            if (it.TestConditions(env))
              show.Add(new AdviceInstance(it, env));
            }
          }
        }
      #endregion

      { // Check for AIHint trigger
        List<AdviceInstance> aiHintItems = AIHintTrigger();
        show.AddRange(aiHintItems);
        StandardProcessItems(show);
      }
      }


    private static List<AdviceInstance> AIHintTrigger()
      {
      List<AdviceInstance> items = new List<AdviceInstance>();
      CampaignAI.PlanColonize plan = Game.TurnPlayer.AIPlayer.PopulationManager.GetBestColonyPlan();
      if (plan != null && !plan.Aborted)
        {
        AdviceEnvironment env = new AdviceEnvironment(plan.Target, Game.TurnPlayer);
        foreach (AdviceItem it in triggerItems[(int)Triggers.AIFoundColony])
          {
          if (it.TestConditions(env))
            items.Add(new AdviceInstance(it, env));
          }
        }
      return items;
      }

    // You cannot really test end condition with this.
    public static void CampaignMoveFail(SPos source, SPos dest)
      {
      if (!Game.sMap.OnMap(source))
        source = new SPos(0, 0);
      if (!Game.sMap.OnMap(dest))
        dest = new SPos(0, 0);
      AdviceEnvironment env = new AdviceEnvironment(source, dest, Game.UIPlayer);
      TriggerItems(Triggers.CampaignMoveFail, env);
      }

    public static void WormholeExploreFail(SPos s)
      {
      AdviceEnvironment env = new AdviceEnvironment(s, Game.UIPlayer);
      TriggerItems(Triggers.WormholeExploreFail, env);
      }

    public static void NoFleetSelected()
      {
      AdviceEnvironment env = new AdviceEnvironment(Game.UIPlayer);
      TriggerItems(Triggers.NoFleetSelected, env);
      }

    public static void FleetArrived(SPos s)
      {
      AdviceEnvironment env = new AdviceEnvironment(s, Game.UIPlayer);
      TriggerItems(Triggers.FleetArrived, env);
      }

    public static void ProductionBuildingSelected(Facility f)
      {
      AdviceEnvironment env = new AdviceEnvironment(f);
      TriggerItems(Triggers.ProductionBuildingSelected, env);
      }

    public static void CampaignTabClosed(SPos s)
      {
      AdviceEnvironment env = new AdviceEnvironment(s, Game.UIPlayer);
      TriggerItems(Triggers.CampaignTabClosed, env);
      }

    public static void FleetMovePanelOpened(SPos source, SPos target)
      {
      AdviceEnvironment env = new AdviceEnvironment(source, target, Game.UIPlayer);
      TriggerItems(Triggers.FleetMovePanelOpened, env);
      }

    public static void FleetMovePanelClosed(SPos source, SPos target)
      {
      AdviceEnvironment env = new AdviceEnvironment(source, target, Game.UIPlayer);
      TriggerItems(Triggers.FleetMovePanelClosed, env);
      }

    public static void FleetMoveLoadButton(SPos source, SPos target)
      {
      AdviceEnvironment env = new AdviceEnvironment(source, target, Game.UIPlayer);
      TriggerItems(Triggers.FleetMoveLoadButton, env);
      }

    public static void ReturnFromFleetLoadButton(SPos source, SPos target)
      {
      AdviceEnvironment env = new AdviceEnvironment(source, target, Game.UIPlayer);
      TriggerItems(Triggers.ReturnFromFleetLoadButton, env);
      }

    public static void FleetOrdered(Fleet f)
      {
      AdviceEnvironment env = new AdviceEnvironment(f);
      TriggerItems(Triggers.FleetOrdered, env);
      }

    public static void FleetOrderedDoubleClick(Fleet f)
      {
      AdviceEnvironment env = new AdviceEnvironment(f);
      TriggerItems(Triggers.FleetOrderedDoubleClick, env);
      }

    public static void LoadShipsPanelClosed(SPos s)
      {
      AdviceEnvironment env = new AdviceEnvironment(s, Game.UIPlayer);
      TriggerItems(Triggers.LoadShipsPanelClosed, env);
      }


    public static void AttemptToEndTurn()
      {
      AdviceEnvironment env = new AdviceEnvironment(Game.UIPlayer);
      TriggerItems(Triggers.AttemptEndTurn, env);
      }

    /// <summary>
    /// Attempts to hide the advisor window and returns true if that will happen.
    /// </summary>
    public static bool AttemptToHideAdvisor()
      {
      AdviceEnvironment env = new AdviceEnvironment(Game.UIPlayer);
      return ! TriggerItems(Triggers.AttemptHideAdvisor, env);
      }



    // Negotiation panel datawhen a negotiation is opened.
    internal static void OpenNegotiation(Player other)
      {
      AdviceEnvironment env = new AdviceEnvironment(Game.UIPlayer);
      TriggerItems(Triggers.OpenNegotiation, env);
      }

    internal static void OpenNegotiation(Negotiation neg)
      {
      AdviceEnvironment env = new AdviceEnvironment(neg);
      TriggerItems(Triggers.ReceiveOffer, env);
      }

    internal static void MakeCounterOffer(Negotiation neg)
      {
      AdviceEnvironment env = new AdviceEnvironment(neg);
      TriggerItems(Triggers.MakeCounterOffer, env);
      }


    internal static void BattleResolutionOpenPanelOpen(List<BattleResolver.PendingBattleDescription> bList, bool refresh)
      {
      AdviceEnvironment env = new AdviceEnvironment(bList);
      if (!refresh)
        TriggerItems(Triggers.BattlePanelOpened, env);
      else
        TriggerItems(Triggers.BattlePanelRefreshed, env);
      }

    internal static void StartBattle(Battle.Battle b, Player p)
      {
      AdviceEnvironment env = new AdviceEnvironment(b, p);
      TriggerItems(Triggers.StartBattle, env);
      }

    // Called when enemies retreat, but before they are removed from the dictionary.
    internal static void EnemyRetreat(Battle.Battle b, Player p)
      {
      AdviceEnvironment env = new AdviceEnvironment(b, p);
      TriggerItems(Triggers.EnemyRetreat, env);
      }

    internal static void AIHintRetreat(Battle.Battle b, Player p)
      {
      AdviceEnvironment env = new AdviceEnvironment(b, p);
      TriggerItems(Triggers.AIHintRetreat, env);
      }

    internal static void ButtonPressed(Battle.Battle b, Player p, string buttonName)
      {
      AdviceEnvironment env = new AdviceEnvironment(b, p, buttonName);
      TriggerItems(Triggers.BattleButtonPressed, env);
      }

    internal static void ButtonPressed(string buttonName)
      {
      AdviceEnvironment env = new AdviceEnvironment(Game.UIPlayer, buttonName);
      TriggerItems(Triggers.CampaignButtonPressed, env);
      }

    internal static void StarMapLeftClicked(SPos sPos)
      {
      if (!Game.sMap.OnMap(sPos) || !Game.IsCampaign)
        return;

      AdviceEnvironment env = new AdviceEnvironment(sPos, Game.UIPlayer);
      TriggerItems(Triggers.StarMapClicked, env);
      }

    internal static void ShowAdviceItem(string id)
      {
      AdviceItem it;
      if (AdviceItems.TryGetValue(id, out it))
        {
        AdviceEnvironment env = new AdviceEnvironment(Game.UIPlayer);
        StandardProcessItems(new List<AdviceInstance>(1) { new AdviceInstance(it, env) });
        }
      else
        Trace.Assert(false, String.Format(StringDB.LOC[219], id));
      }
    #endregion

    #region Colony Panel Triggers
    public static void TechPanelOpened()
      {
      AdviceEnvironment env = new AdviceEnvironment(Game.UIPlayer);
      TriggerItems(Triggers.TechPanelOpened, env);
      }

    public static void ProductionItemQueued(Facility f, ProductionItem pi)
      {
      AdviceEnvironment env = new AdviceEnvironment(f, pi);
      TriggerItems(Triggers.ProductionItemQueued, env);
      }

    public static void ColonyAttack(Player attacker, Battle.Battle b, AttackerColonyOptions aco)
      {
      AdviceEnvironment env = new AdviceEnvironment(b, attacker, aco);
      TriggerItems(Triggers.ColonyAttack, env);
      }

    public static void ColonyFounded(Colony c)
      {
      AdviceEnvironment env = new AdviceEnvironment(c);
      TriggerItems(Triggers.ColonyFounded, env);
      }

    public static void CreatedForeignBuilding(Colony c, ProductionItem it)
      {
      AdviceEnvironment env = new AdviceEnvironment(c, it);
      TriggerItems(Triggers.CreatedForeignBuilding, env);
      }

    public static void ForeignBuildingCreated(Colony c, ProductionItem it)
      {
      AdviceEnvironment env = new AdviceEnvironment(c, it);
      TriggerItems(Triggers.ForeignBuildingCreated, env);
      }

    public static void TaxRateChanged(Colony c)
      {
      AdviceEnvironment env = new AdviceEnvironment(c);
      TriggerItems(Triggers.TaxRateChanged, env);
      }

    public static void UnitsGroupedOnMove(Battle.Battle b, Player p)
      {
      AdviceEnvironment env = new AdviceEnvironment(b, p);
      TriggerItems(Triggers.UnitsGroupedOnMove, env);
      }

    public static void EnemyPsychicAttack(Battle.Battle b, Player p, string action)
      {
      AdviceEnvironment env = new AdviceEnvironment(action, b, p);
      TriggerItems(Triggers.EnemyPsychicAttack, env);
      }

    public static void OwnPsychicAttack(Battle.Battle b, Player p, string action)
      {
      AdviceEnvironment env = new AdviceEnvironment(action, b, p);
      TriggerItems(Triggers.OwnPsychicAttack, env);
      }
    #endregion


    #region Processing
    public static void DialogAdviceChange(AdviceItem it)
      {
      MarkItemsForAdvice(it);
      }


    // Gathers triggered items of this type. All items are tested.  Returns true if item displayed
    private static bool TriggerItems(Triggers trig, AdviceEnvironment env)
      {
      List<AdviceInstance> show = new List<AdviceInstance>();

      foreach (AdviceItem it in triggerItems[(int)trig])
        {
        if (it.TestConditions(env))
          show.Add(new AdviceInstance(it, env));
        }

      return StandardProcessItems(show);
      }

    // Common processing for sorting candidate advice items and processing them.
    private static bool StandardProcessItems(List<AdviceInstance> items)
      {
      List<AdviceInstance> showList = GetItemsToShow(items);

      // Sort them in priority order.
      showList.Sort(

                        (AdviceInstance x, AdviceInstance y) =>
                        {
                        return x.Item.Priority > y.Item.Priority ? 1 : (x.Item.Priority == y.Item.Priority? 0 : -1);
                        }
                     );

      // Show everything else!
      bool shown = false;
      foreach (AdviceInstance adv in showList)
        shown |= ShowOrQueue(adv);

      return shown;
      }

    // Returns the items in candidates that should really be shown, taking into account prior counts.
    private static List<AdviceInstance> GetItemsToShow(List<AdviceInstance> items)
      {
      List<AdviceInstance> currentList = new List<AdviceInstance>();

      foreach (AdviceInstance inst in items)
        {
        AdviceItem it = inst.Item;
        // Known blocked: don't show.
        if (it.Blocker != null && it.Blocker.Blocked)
          continue;
        // Wrong game scope: disregard
        if (Game.IsTutorial)
          {
          if (!it.InTutorial)
            continue;
          }
        else if (it.TutorialOnly)
          {
          continue;
          }

        List<AdviceInstance> alreadyCandidate = new List<AdviceInstance>();
        // In current list.
        if (SpeechWindow != null && SpeechWindow.Visible)
          // inst works, because it's just used for item presence and instance counting.
          alreadyCandidate.Add(new AdviceInstance(SpeechWindow.CurrentItem, SpeechWindow.Env));
        alreadyCandidate.AddRange(queuedItems);

        bool queued = alreadyCandidate.Exists(delegate(AdviceInstance q)
          {
          return (q.Item == it) && (!q.Item.IsInstanceCount || q.Env.GetKey() == inst.Env.GetKey());
          });
        if (queued)
          continue;

        AdviceRecord rec;
        if (it.IsInstanceCount)
          rec = FindOrCreateInstanceRecord(inst);
        else
          rec = it.Record;

        // If it has been shown enough, skip it.
        if (it.MaxTimesToShow <= 0 || rec.TimesShown < it.MaxTimesToShow)
          {
          // Increment a point count
          rec.Points++;

          // Decide if it shows.  Points are gained each time the item is tested.
          if (rec.Points >= rec.TimesShown * it.PointsToRepeat + it.PointsToShow)
            currentList.Add(inst);
          }
        }
      return currentList;
      }

    private static AdviceRecord FindOrCreateInstanceRecord(AdviceInstance inst)
      {
      // Check on instance record
      string key = inst.Item.ID + inst.Env.GetKey();
      AdviceRecord rec;
      if (!InstanceRecords.TryGetValue(key, out rec))
        {
        rec = new AdviceRecord(inst.Item.ID);
        InstanceRecords.Add(key, rec);
        }
      return rec;
      }

    // Shows advice and returns true if an item is dwisplayed.
    private static bool ShowOrQueue(AdviceInstance it)
      {
      // This starts a dialog and the calling routine should pause.
      bool only = (it.Item.Style == AdviceItem.PresentationStyle.Dialog);
      if (only)
        {
        ShowDialog(it);
        return true;
        }

      if (SpeechWindow != null && Control.Visible)
        {
        if (SpeechWindow.Visible && !it.Item.Replace)
          {
          queuedItems.Enqueue(it);
          return true;
          }
        else if (SpeechWindow.Visible && it.Item.Replace && SpeechWindow.CurrentItem.Priority < it.Item.Priority)
          {
          return false;
          }


        Sound.Sound2D.PlayUI("AdvisorNotify");
        SpeechWindow.ShowString(it.Item, it.Env);

        AdviceRecord rec;
        if (it.Item.IsInstanceCount)
          rec = FindOrCreateInstanceRecord(it);
        else
          rec = it.Item.Record;

        rec.TimesShown++;

        if (!it.Item.TutorialOnly)
          hideCounter = 20;
        else
          hideCounter = int.MaxValue;
        nextPresentTime = 0;

        LastItem = it.Item;
        AdviceHistory.Add(new AdviceHistoryItem(it.Item, it.Env));
        MarkItemsForAdvice(it.Item);
        return true;
        }
      return false;
      }

    // Shows dialog and then suspends other operations
    private static void ShowDialog(AdviceInstance it)
      {
      // Don't have dialog and bar.
      if (SpeechWindow != null && SpeechWindow.Visible)
        SpeechWindow.Hide();
      bool fabricControlVisible = false;
      if (Control != null && Control.Visible)
        {
        fabricControlVisible = true;
        Control.Hide();
        }

      AdviceRecord rec;
      if (it.Item.IsInstanceCount)
        rec = FindOrCreateInstanceRecord(it);
      else
        rec = it.Item.Record;

      rec.TimesShown++;
      LastItem = it.Item;
      AdviceHistory.Add(new AdviceHistoryItem(it.Item, it.Env));
      MarkItemsForAdvice(it.Item);

      // Show
      AdviceDialog ad = new AdviceDialog();
      ad.ShowItem(it.Item, it.Env);
      ad.Close();

      if (fabricControlVisible)
        Control.Show();
      }
    #endregion

    #region Marking world
    static void MarkItemsForAdvice(AdviceItem item)
      {
      if (item.ItemToMark != null && item.Area == AdviceArea.Campaign)
        Game.MainGamePanel.IndicateItem(item.ItemToMark, item.MarkedItemType, item.MarkedItemAction);
      }

    #endregion

    static bool Update(int time, RegularCallback cb)
      {
      if (hideCounter > 0)
        {
        hideCounter--;
        if (hideCounter == 0)
          {
          if (SpeechWindow != null && SpeechWindow.Visible)
            SpeechWindow.Hide();
          }
        }
      // Hide quickly if no longer applies
      if (SpeechWindow != null && SpeechWindow.Visible && !SpeechWindow.CurrentItem.TestConditions(SpeechWindow.Env))
        SpeechWindow.Hide();

      // Safe decrement -- the actual timing is not vital
      if (nextPresentTime > 0)
        {
        nextPresentTime--;
        if (nextPresentTime == 0)
          {
          while (queuedItems.Count != 0)
            {
            AdviceInstance inst = queuedItems.Dequeue();
            if (inst.Item.TestConditions(inst.Env))
              {
              if (inst.Item.Blocker == null || !inst.Item.Blocker.Blocked)
                {
                ShowOrQueue(inst);
                break;
                }
              }
            }
          }
        }

      return false;
      }


    #region Make-it-sos

    static void MakeItSoAutomanageOn(AdviceEnvironment env)
      {
      Colony c = env.Colony;
      if (c == null || c.ControllingPlayer != Game.UIPlayer)
        return;

      c.AutoManage.Enabled = true;
      Order.AddSetAutoManageOrder(c, true);
      Game.MainGamePanel.campaignTab.RefreshOwnerColonyPanel();
      }

    static void MakeItSoSetTaxesToLowest(AdviceEnvironment env)
      {
      Colony c = env.Colony;
      if (c == null || c.ControllingPlayer != Game.UIPlayer)
        return;

      c.TaxRate = Colony.TaxRates.Low;
      Order.AddChangeTaxRateOrder(c, c.TaxRate);
      Game.MainGamePanel.campaignTab.RefreshOwnerColonyPanel();
      }

    static void MakeItSoSetTaxesToHighest(AdviceEnvironment env)
      {
      Colony c = env.Colony;
      if (c == null || c.ControllingPlayer != Game.UIPlayer)
        return;

      c.TaxRate = Colony.TaxRates.High;
      Order.AddChangeTaxRateOrder(c, c.TaxRate);
      Game.MainGamePanel.campaignTab.RefreshOwnerColonyPanel();
      }
    #endregion

    #region Data types
    // Counts how often an item was tested and shown.
    [Serializable]
    public class AdviceRecord
      {
      public readonly string ItemID;
      public int Points;
      public int TimesShown;

      public AdviceRecord(string item)
        {
        ItemID = item;
        }
      }

    // A user's choice to block a group of advice.
    [Serializable]
    public class PlayerAdviceBlocker
      {
      public string Name;
      public bool Blocked;

      public PlayerAdviceBlocker(string name)
        {
        Name = name;
        }
      }

    // An entry in the list of advice that has been shown.
    [Serializable]
    public class AdviceHistoryItem
      {
      public AdviceItem Item;
      public SPos? Pos;

      public AdviceHistoryItem(AdviceItem it, AdviceEnvironment env)
        {
        Item = it;
        if (it.IsInstanceCount)
          Pos = env.Pos;
        else
          Pos = null;
        }
      }

    public enum Triggers
      {
      StartScenario,
      OpenOwnColony,
      StartTurn,
      AIFoundColony,
      CampaignMoveFail,
      ColonyStartTurn,
      Follows,
      NoFleetSelected,
      WormholeExploreFail,
      FleetArrived,
      ProductionBuildingSelected,
      CampaignTabClosed,
      FleetMovePanelOpened,
      FleetMovePanelClosed,
      FleetMoveLoadButton,
      ReturnFromFleetLoadButton,
      LoadShipsPanelClosed,
      FleetOrdered,
      FleetOrderedDoubleClick,
      AttemptEndTurn,
      AttemptHideAdvisor,
      OpenNegotiation,
      ReceiveOffer,
      MakeCounterOffer,
      BattlePanelOpened,
      BattlePanelRefreshed,
      StartBattle,
      CampaignButtonPressed,
      BattleButtonPressed,
      EnemyRetreat,
      AIHintRetreat,
      Explicit,
      ConstructionFinished,
      TechPanelOpened,
      OpenColonyObservation,
      OpenOtherPlayerColony,
      OpenFleetTab,
      StarMapClicked,
      ProductionItemQueued,
      ColonyAttack,
      ColonyFounded,
      CreatedForeignBuilding,
      ForeignBuildingCreated,
      TaxRateChanged,
      UnitsGroupedOnMove,
      EnemyPsychicAttack,
      OwnPsychicAttack,
      OpenAutoControlDialog,
      OpenDiplomacyPanel,
      Num
      }
    #endregion

    }
}

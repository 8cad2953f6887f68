/*
 * Shows a player's income and expenses as two headed lists in a scroll panel, for one of three
 * periods: a projection of the current turn, the previous turn, or the whole game. The constructor
 * builds the controls, fills the panel and then selects the current-turn set. The three period
 * buttons go through SetDataSet, which refills the panel with FillScrollPanel and repaints.
 * FillScrollPanel fills both headings from the chosen summaries and, for the current turn, works
 * out the net change and projected treasury that OnPaint draws. A vertical slider sets the
 * player's auto-manager spending share and issues an order for it on each scroll.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Cydato;
using Cydato.Forms;
using Armada2526.Campaign;
using Armada2526.CoreGame;
using Armada2526.SharedUI;



namespace Armada2526.CampaignUI.Reports
{
  class FinanceSummaryReport : ArmadaTabPage
  {
    Player player;
    DescriptorScrollPanel scrollPanel;
    DetailsHeading incomeHeading;
    DetailsHeading expensesHeading;
    /// <summary>
    /// Net income less the deducted expenses, drawn by OnPaint; only the current-turn branch of
    /// FillScrollPanel assigns it.
    /// </summary>
    int change;
    /// <summary>
    /// Treasury figure drawn by OnPaint: the player's money plus change for the current turn,
    /// otherwise the money as it stands.
    /// </summary>
    int totalMoney;

    /// <summary>
    /// PreviousTurn is the zero value, so reportData holds PreviousTurn until the constructor
    /// selects CurrentTurn.
    /// </summary>
    enum ReportData { PreviousTurn, CurrentTurn, WholeGame };
    ReportData reportData;

    ImageButton thisTurnButton;   // CurrentTurn
    ImageButton lastTurnButton;   // PreviousTurn
    ImageButton wholeGameButton;  // WholeGame
    /// <summary>
    /// The slider's value runs opposite to the spending share: value 0 means a share of 1.0 and
    /// value 100 means 0.
    /// </summary>
    CustomVScrollBar amSlider;

    public FinanceSummaryReport(Player p) : base("FinanceReportTab")
    {
      this.player = p;

      // The scroll panel and period buttons must exist before FillScrollPanel and SetDataSet use
      // them.
      CreateControls();
      FillScrollPanel();
      // reportData still holds PreviousTurn at this point, so SetDataSet sees a change and fills
      // the panel a second time, now with current-turn data.
      SetDataSet(ReportData.CurrentTurn);

      ToolTipText = null;
    }

    protected override string PanelTitle
    {
      get
      {
        return Cydato.StringDB.LOC[702];
      }
    }
    #region DrawPanel

    /// <summary>
    /// Draws the labels and figures that sit outside the scroll panel: the income change, the
    /// treasury total, the period title and the slider captions. Each amount uses the positive
    /// style at zero or above and the negative style below zero, and is right-aligned in its area.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
      base.OnPaint(e);

      Graphics g = e.Graphics;

      // Draw Income headings
      CommonUI.TextStyle ts = Descriptor.GetTextStyle("IncomeLabelText");
      Point ptDraw = Descriptor.GetPoint("IncomeTextPos");
      g.DrawString(StringDB.LOC[688], ts.font, ts.brush, ptDraw);

      if (change >= 0)
        ts = Descriptor.GetTextStyle("IncomePositiveText");
      else
        ts = Descriptor.GetTextStyle("IncomeNegativeText");

      Rectangle rcDraw = Descriptor.GetArea("IncomeAmountArea");
      g.DrawString(change.ToString(), ts.font, ts.brush, rcDraw, rightFormat);

      // Draw Treasury headings
      ts = Descriptor.GetTextStyle("IncomeLabelText");
      ptDraw = Descriptor.GetPoint("TreasuryTextPos");

      String msg;
      // The treasury caption for the current-turn projection differs from the one used for the
      // other two periods.
      if (reportData == ReportData.CurrentTurn)
        msg = StringDB.LOC[703];
      else
        msg = StringDB.LOC[704];

      g.DrawString(msg, ts.font, ts.brush, ptDraw);

      if (totalMoney >= 0)
        ts = Descriptor.GetTextStyle("IncomePositiveText");
      else
        ts = Descriptor.GetTextStyle("IncomeNegativeText");

      rcDraw = Descriptor.GetArea("TreasuryTotalArea");
      g.DrawString(totalMoney.ToString(), ts.font, ts.brush, rcDraw, rightFormat);

      // Draw Report Heading
      ts = Descriptor.GetTextStyle("ReportTitleText");
      if(reportData == ReportData.PreviousTurn)
        msg = StringDB.LOC[705];
      else if(reportData == ReportData.WholeGame)
        msg = StringDB.LOC[706];
      else
        msg = StringDB.LOC[707];

      ptDraw = Descriptor.GetPoint("ReportTitlePos");
      g.DrawString(msg, ts.font, ts.brush, ptDraw);

      // Draw Slider Heading
      ts = Descriptor.GetTextStyle("AMLabelText");
      rcDraw = Descriptor.GetArea("AMLabelArea");
      g.DrawString(StringDB.LOC[708], ts.font, ts.brush, rcDraw, centredFormat);

      // Draw Slider Labels
      ts = Descriptor.GetTextStyle("SliderLabelText");
      rcDraw = Descriptor.GetArea("AMAllLabelArea");
      g.DrawString(StringDB.LOC[709], ts.font, ts.brush, rcDraw, centredFormat);
      rcDraw = Descriptor.GetArea("AMNoneLabelArea");
      g.DrawString(StringDB.LOC[710], ts.font, ts.brush, rcDraw, centredFormat);
    }
    #endregion

    /// <summary>
    /// Shared click handler for the three period buttons; the sender is matched by reference
    /// against each button field.
    /// </summary>
    private void dataButton_Click(object sender, EventArgs e)
    {
      if (sender == wholeGameButton)
        SetDataSet(ReportData.WholeGame);
      if (sender == lastTurnButton)
        SetDataSet(ReportData.PreviousTurn);
      if (sender == thisTurnButton)
        SetDataSet(ReportData.CurrentTurn);
    }
    /// <summary>
    /// Turns the slider value back into a spending fraction, stores it on the player and issues an
    /// order carrying it as a whole percentage. Example: value 25 gives (100 - 25) / 100 = 0.75, so
    /// the order carries 75.
    /// </summary>
    private void amSlider_Scroll(object sender, ScrollEventArgs e)
    {
      float newAmount = (float)(100 - amSlider.Value) / 100f;
      player.AutoManagerSpending = newAmount;
      Order.AddSetAutoManageExpensesOrder((int)(newAmount * 100));
    }
    /// <summary>
    /// Refills the panel and repaints only when the period actually changes. The button highlight
    /// is set on every call, so only the chosen button shows as selected.
    /// </summary>
    void SetDataSet(ReportData rd)
    {
      if (rd != this.reportData)
      {
        this.reportData = rd;
        FillScrollPanel();
        this.Invalidate();
      }
      thisTurnButton.Selected = (rd == ReportData.CurrentTurn);
      lastTurnButton.Selected = (rd == ReportData.PreviousTurn);
      wholeGameButton.Selected = (rd == ReportData.WholeGame);
    }

    #region Fill scroll panel

    private void CreateControls()
    {
      this.SuspendLayout();
      scrollPanel = new DescriptorScrollPanel("FinanceReportTab\\ScrollPanel");
      scrollPanel.Location = Descriptor.GetPoint("ScrollPanelPos");
      this.Controls.Add(scrollPanel);

      thisTurnButton = Descriptor.CreateButton("ThisTurnButton");
      thisTurnButton.Location = Descriptor.GetPoint("ThisTurnButtonPos");
      thisTurnButton.ToolTipText = StringDB.LOC[711];
      thisTurnButton.Click += new System.EventHandler(this.dataButton_Click);
      this.Controls.Add(thisTurnButton);

      lastTurnButton = Descriptor.CreateButton("LastTurnButton");
      lastTurnButton.Location = Descriptor.GetPoint("LastTurnButtonPos");
      lastTurnButton.ToolTipText = StringDB.LOC[712];
      lastTurnButton.Click += new System.EventHandler(this.dataButton_Click);
      this.Controls.Add(lastTurnButton);

      wholeGameButton = Descriptor.CreateButton("WholeGameButton");
      wholeGameButton.Location = Descriptor.GetPoint("WholeGameButtonPos");
      wholeGameButton.ToolTipText = StringDB.LOC[713];
      wholeGameButton.Click += new System.EventHandler(this.dataButton_Click);
      this.Controls.Add(wholeGameButton);
      
      amSlider = Descriptor.CreateVScrollBar();
      Rectangle rcSlider = Descriptor.GetArea("AMSliderArea");
      amSlider.Location = rcSlider.Location;
      // The slider keeps its own width and takes only its height from the descriptor area.
      amSlider.Size = new Size(amSlider.Width, rcSlider.Height);
      amSlider.SmallChange = 1;
      amSlider.LargeChange = 10;
      amSlider.Maximum = 110;
      // Initial position uses the inverse of the scroll handler's mapping: a spending share of 0.4
      // gives 100 - 40 = 60.
      amSlider.Value = (int)(100f - 100f * player.AutoManagerSpending);
      amSlider.Scroll += new ScrollEventHandler(amSlider_Scroll);

      this.Controls.Add(amSlider);
      this.ResumeLayout();
    }

    /// <summary>
    /// Fills the income heading from the summary that matches reportData and sets the heading's
    /// amount to that summary's total. The heading is created on the first call only and cleared on
    /// every call, so refills do not stack lines. Tax, mining, trade and diplomacy lines are always
    /// listed; loot, unknown and starting lines appear only when their total is non-zero.
    /// </summary>
    private void FillIncomeData()
    {
      PanelDescriptor incomeHeadingDesc = Descriptor.GetSubPanel("IncomeHeading");
      if (incomeHeading == null)
        incomeHeading = new DetailsHeading(scrollPanel, incomeHeadingDesc, StringDB.LOC[688]);

      incomeHeading.Clear();

      PanelDescriptor detailLineItemDesc = Descriptor.GetSubPanel("Line Item");
      IncomeSummary incomeSummary;
      if (reportData == ReportData.PreviousTurn)
        incomeSummary = player.IncomeLastTurn;
      else if (reportData == ReportData.WholeGame)
        incomeSummary = player.IncomeInWholeGame;
      else
        incomeSummary = GetIncomeSummaryForThisTurn();

      incomeHeading.Amount = incomeSummary.Total;

      DetailLineItem dli = new DetailLineItem(detailLineItemDesc, StringDB.LOC[714], incomeSummary.GetTotal(IncomeSummary.Source.Tax));
      incomeHeading.Add(dli);

      dli = new DetailLineItem(detailLineItemDesc, StringDB.LOC[715], incomeSummary.GetTotal(IncomeSummary.Source.Mining));
      incomeHeading.Add(dli);

      dli = new DetailLineItem(detailLineItemDesc, StringDB.LOC[716], incomeSummary.GetTotal(IncomeSummary.Source.Trade));
      incomeHeading.Add(dli);

      dli = new DetailLineItem(detailLineItemDesc, StringDB.LOC[717], incomeSummary.GetTotal(IncomeSummary.Source.Diplomacy));
      incomeHeading.Add(dli);

      if (incomeSummary.GetTotal(IncomeSummary.Source.Loot) != 0)
      {
        dli = new DetailLineItem(detailLineItemDesc, StringDB.LOC[718], incomeSummary.GetTotal(IncomeSummary.Source.Loot));
        incomeHeading.Add(dli);
      }

      if (incomeSummary.GetTotal(IncomeSummary.Source.Unknown) != 0)
      {
        dli = new DetailLineItem(detailLineItemDesc, StringDB.LOC[719], incomeSummary.GetTotal(IncomeSummary.Source.Unknown));
        incomeHeading.Add(dli);
      }

      if (incomeSummary.GetTotal(IncomeSummary.Source.Starting) != 0)
      {
        dli = new DetailLineItem(detailLineItemDesc, StringDB.LOC[720], incomeSummary.GetTotal(IncomeSummary.Source.Starting));
        incomeHeading.Add(dli);
      }
    }

    /// <summary>
    /// Fills the expenses heading the same way as FillIncomeData: created once, cleared on each
    /// call, amount set to the chosen summary's total. Lines are grouped as upkeep, then
    /// production, then diplomacy and the rest, with a 4-unit spacer between groups. Bureaucracy
    /// and unknown appear only when non-zero.
    /// </summary>
    private void FillExpenseData()
    {
      PanelDescriptor expensesHeadingDesc = Descriptor.GetSubPanel("ExpensesHeading");
      if (expensesHeading == null)
        expensesHeading = new DetailsHeading(scrollPanel, expensesHeadingDesc, StringDB.LOC[721]);
      expensesHeading.Clear();

      PanelDescriptor detailLineItemDesc = Descriptor.GetSubPanel("Line Item");

      ExpenseSummary expenseSummary;
      if (reportData == ReportData.PreviousTurn)
        expenseSummary = player.ExpensesLastTurn;
      else if (reportData == ReportData.WholeGame)
        expenseSummary = player.ExpensesInWholeGame;
      else
        expenseSummary = GetExpenseSummaryForThisTurn();

      expensesHeading.Amount = expenseSummary.Total;

      DetailLineItem dli = new DetailLineItem(detailLineItemDesc, StringDB.LOC[722], expenseSummary.GetTotal(ExpenseSummary.Category.FacilitiesUpkeep));
      expensesHeading.Add(dli);
      dli = new DetailLineItem(detailLineItemDesc, StringDB.LOC[723], expenseSummary.GetTotal(ExpenseSummary.Category.ShipUpkeep));
      expensesHeading.Add(dli);
      dli = new DetailLineItem(detailLineItemDesc, StringDB.LOC[724], expenseSummary.GetTotal(ExpenseSummary.Category.DefenceUpkeep));
      expensesHeading.Add(dli);
      dli = new DetailLineItem(detailLineItemDesc, StringDB.LOC[725], expenseSummary.GetTotal(ExpenseSummary.Category.GroundUnitUpkeep));
      expensesHeading.Add(dli);
      dli = new DetailLineItem(detailLineItemDesc, StringDB.LOC[2028], expenseSummary.GetTotal(ExpenseSummary.Category.CovertOps));
      expensesHeading.Add(dli);

      expensesHeading.Add(new ListViewerPanel.Spacer(4));

      dli = new DetailLineItem(detailLineItemDesc, StringDB.LOC[726], expenseSummary.GetTotal(ExpenseSummary.Category.FacilityProduction));
      expensesHeading.Add(dli);
      dli = new DetailLineItem(detailLineItemDesc, StringDB.LOC[727], expenseSummary.GetTotal(ExpenseSummary.Category.ShipProduction));
      expensesHeading.Add(dli);
      dli = new DetailLineItem(detailLineItemDesc, StringDB.LOC[728], expenseSummary.GetTotal(ExpenseSummary.Category.DefenceProduction));
      expensesHeading.Add(dli);
      dli = new DetailLineItem(detailLineItemDesc, StringDB.LOC[729], expenseSummary.GetTotal(ExpenseSummary.Category.GroundUnitProduction));
      expensesHeading.Add(dli);

      expensesHeading.Add(new ListViewerPanel.Spacer(4));

      dli = new DetailLineItem(detailLineItemDesc, StringDB.LOC[717], expenseSummary.GetTotal(ExpenseSummary.Category.Diplomacy));
      expensesHeading.Add(dli);
      if (expenseSummary.GetTotal(ExpenseSummary.Category.Bureaucracy) != 0)
      {
        dli = new DetailLineItem(detailLineItemDesc, StringDB.LOC[730], expenseSummary.GetTotal(ExpenseSummary.Category.Bureaucracy));
        expensesHeading.Add(dli);
      }
      if (expenseSummary.GetTotal(ExpenseSummary.Category.Unknown) != 0)
      {
        dli = new DetailLineItem(detailLineItemDesc, StringDB.LOC[719], expenseSummary.GetTotal(ExpenseSummary.Category.Unknown));
        expensesHeading.Add(dli);
      }
    }

    /// <summary>
    /// Both headings must be filled before the list is built, because change is computed from their
    /// amounts.
    /// </summary>
    private void FillScrollPanel()
    {
      FillIncomeData();
      FillExpenseData();
      List<IViewableListItem> itemList = new List<IViewableListItem>();

      itemList.Add(incomeHeading);
      itemList.Add(expensesHeading);

      scrollPanel.ItemList = itemList;

      // The projection takes projected expenses away from projected income, then adds back the
      // four production categories already recorded in the player's expenses for this turn, so
      // those amounts are not deducted from the treasury figure. Example: income 500, expenses 300
      // including 80 of recorded ship production, money 1000: change = 200 + 80 = 280 and
      // totalMoney = 1280.
      if (reportData == ReportData.CurrentTurn)
      {
        change = (int)(incomeHeading.Amount - expensesHeading.Amount);
        change += player.ExpensesThisTurn.GetTotal(ExpenseSummary.Category.DefenceProduction);
        change += player.ExpensesThisTurn.GetTotal(ExpenseSummary.Category.GroundUnitProduction);
        change += player.ExpensesThisTurn.GetTotal(ExpenseSummary.Category.FacilityProduction);
        change += player.ExpensesThisTurn.GetTotal(ExpenseSummary.Category.ShipProduction);
        totalMoney = player.Money + change;
      }
      else
        totalMoney = player.Money;
    }

    /// <summary>
    /// Projects this turn's income. It starts from the player's income recorded so far this turn
    /// and adds each colony's tax, mining and trade (exports plus customs). It then adds the
    /// pending trade on the export routes of the player's trade ships and the diplomatic money owed
    /// to the player.
    /// </summary>
    private IncomeSummary GetIncomeSummaryForThisTurn()
    {
      int totalExports = 0;

      IncomeSummary income = new IncomeSummary(player.IncomeThisTurn);
      foreach (Colony c in Colony.ColoniesOf(player))
      {
        int amount = (int)Rules.TaxIncome(c, player, Game.DifficultyLevel, null, c.TaxRate, 
          c.SystemQuality, c.PopulationState);
        income.Add(IncomeSummary.Source.Tax, amount);
        amount = (int)Rules.GetTotalMineIncome(c, c.ControllingPlayer, null, 
          c.PopulationState);
        income.Add(IncomeSummary.Source.Mining, amount);
        amount = Trade.TotalExportsForColony(c);
        amount += Trade.TotalCustomsForColony(c);
        totalExports += amount;
        income.Add(IncomeSummary.Source.Trade, amount);
      }

      // Add in the value of any existing trade routes which have not been run this turn
      foreach (TradeShip ts in TradeShip.ShipsOf(player))
      {
        foreach (TradeRoute tr in ts.ExportTradeRoutes)
        {
          foreach (TradeRoute.ItemRecord ir in tr.CurrentTrade)
            income.Add(IncomeSummary.Source.Trade, ir.TradeValue);
        }
      }

      income.Add(IncomeSummary.Source.Diplomacy, Game.Diplomacy.GetMoneyOwedTo(player));

      return income;
    }

    /// <summary>
    /// Projects this turn's expenses. It starts from the player's expenses recorded so far this
    /// turn and adds each colony's bureaucracy and upkeep, the expected cost of each non-empty
    /// production queue, foreign facility upkeep and fleet ship upkeep. It also adds the diplomatic
    /// money owed by the player and covert agent upkeep.
    /// </summary>
    private ExpenseSummary GetExpenseSummaryForThisTurn()
    {
      ExpenseSummary expense = new ExpenseSummary(player.ExpensesThisTurn);
      foreach (Colony c in Colony.ColoniesOf(player))
      {
        Colony.ColonyExpenses ce = new Colony.ColonyExpenses(c);
        expense.Add(ExpenseSummary.Category.Bureaucracy, ce.Bureaucracy);
        expense.Add(ExpenseSummary.Category.DefenceUpkeep, ce.DefenceUpkeep);
        expense.Add(ExpenseSummary.Category.FacilitiesUpkeep, ce.FacilityUpkeep);
        expense.Add(ExpenseSummary.Category.GroundUnitUpkeep, ce.GroundUnitUpkeep);
        foreach (ProductionQueue pq in c.ProductionQueueList)
        {
          // Empty queues are skipped, so only queues that hold items add expected production
          // costs.
          if (pq.Count > 0)
            pq.AddExpectedExpensesThisTurn(expense);
        }
      }

      // Upkeep of the player's facilities in other systems is included too
      foreach (Facility f in player.ForeignFacilities)
        expense.Add(ExpenseSummary.Category.FacilitiesUpkeep, f.Upkeep);

      int expense1 = 0;
      bool hasSBHQ = player.HasSupremeFleetHQ();
      foreach (Fleet f in Fleet.FleetsOf(player))
      {
        // A colony at the fleet's position counts only when the player controls it. Otherwise c is
        // cleared and each ship pays its type's base upkeep.
        Colony c = Colony.GetColonyAt(f.Pos);
        if (c != null && c.ControllingPlayer != player)
          c = null;
        foreach (Ship s in f)
        {
          // Ships at one of the player's own colonies use that colony's upkeep rate, which also
          // takes the result of HasSupremeFleetHQ.
          expense1 += (c == null) ? s.Type.BaseUpkeep : c.Upkeep(s.Type, hasSBHQ);
        }
      }
      expense.Add(ExpenseSummary.Category.ShipUpkeep, expense1);
      expense.Add(ExpenseSummary.Category.Diplomacy, Game.Diplomacy.GetMoneyOwedBy(player));
      expense.Add(ExpenseSummary.Category.CovertOps, 
        CovertAgent.UpkeepForPlayer(player));
      return expense;
    }
    #endregion
  }
}

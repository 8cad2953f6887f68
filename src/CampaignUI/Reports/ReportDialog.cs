/*
 * Modal dialog that hosts one report page at a time and switches between pages with a row of
 * buttons. OpenForPlayer builds the full set of buttons and pages (player, charts, finance,
 * history). OpenPlayerTabOnly builds only the close and player buttons and the player page. Both
 * then pick a starting page through SelectTab and show the dialog modally. SelectTab swaps the
 * visible page control, moves the button highlight and sets the title that OnPaint draws.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Cydato;
using Armada2526.CoreGame;
using Armada2526.SharedUI;


namespace Armada2526.CampaignUI.Reports
{
  class ReportDialog : DescriptorDialog
  {
    ImageButton closeButton;
    ImageButton playerReportButton;
    ImageButton chartsButton;
    ImageButton financeReportButton;
    ImageButton historyReportButton;

    Player player;
    PlayerScreen playerScreen;
    ChartsReport chartsReport;
    FinanceSummaryReport financeSummaryReport;
    HistoryReport historyReport;

    enum Screens { PlayerScreen, StatsScreen, MoneyScreen, HistoryScreen };
    Screens currentScreen;
    /// <summary>
    /// Title drawn by OnPaint; SelectTab sets it for each page.
    /// </summary>
    String title = "";
    /// <summary>
    /// Page control currently added to the dialog. It stays null until the first SelectTab, and
    /// while it is null OnPaint draws no title.
    /// </summary>
    ArmadaTabPage currentTab;

    public ReportDialog() : this("ReportDialog")
    {
    }

    public ReportDialog(string descriptorName) : base(descriptorName)
    {
    }


    /// <summary>
    /// Rebuilds the buttons and creates new page objects for the given player on every call. Any
    /// exception thrown while building or showing the dialog is caught and discarded, so the caller
    /// gets no error.
    /// </summary>
    public void OpenForPlayer(Player p, bool showFinance)
    {
      try
      {
        player = p;
        // Existing controls are cleared first, so reopening does not add a second set of buttons.
        Controls.Clear();
        AddControls(false);
        CreateTabPages(false);

        if (showFinance)
          SelectTab(Screens.MoneyScreen);
        else
          SelectTab(Screens.PlayerScreen);

        ShowDialog();
      }
      catch(Exception)
      {
      }
    }

    /// <summary>
    /// Works like OpenForPlayer but creates only the close and player buttons and the player page.
    /// The other screens can't be reached, because the buttons that select them are not created.
    /// </summary>
    public void OpenPlayerTabOnly(Player p)
    {
      try
      {
        player = p;
        Controls.Clear();
        AddControls(true);
        CreateTabPages(true);

        SelectTab(Screens.PlayerScreen);

        ShowDialog();
      }
      catch(Exception)
      {
      }
    }

    private void closeButton_Click(object sender, EventArgs e)
    {
      DialogResult = DialogResult.OK;
    }
    private void playerReportButton_Click(object sender, EventArgs e)
    {
      SelectTab(Screens.PlayerScreen);
    }
    private void chartReportButton_Click(object sender, EventArgs e)
    {
      SelectTab(Screens.StatsScreen);
    }
    private void financeReportButton_Click(object sender, EventArgs e)
    {
      SelectTab(Screens.MoneyScreen);
    }
    private void historyReportButton_Click(object sender, EventArgs e)
    {
      SelectTab(Screens.HistoryScreen);
    }

    /// <summary>
    /// Centres the dialog on its parent each time it becomes visible.
    /// </summary>
    protected override void OnVisibleChanged(EventArgs e)
    {
      base.OnVisibleChanged(e);

      if(this.Visible)
        CenterToParent();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
      base.OnPaint(e);

      if (currentTab != null)
      {
        CommonUI.TextStyle ts = Descriptor.GetTextStyle("TitleStyle");
        RectangleF rcArea = Descriptor.GetAreaF("TitleArea");
        e.Graphics.DrawString(title, ts.font, ts.brush, rcArea, centredFormat);
      }
    }

    /// <summary>
    /// Pressing 'r' or 'f' closes the dialog with OK, the same result as the close button.
    /// </summary>
    protected override void OnPreviewKeyPress(object sender, KeyPressEventArgs e)
    {
      base.OnPreviewKeyPress(sender, e);

      if (e.KeyChar == 'r' || e.KeyChar == 'f')
        DialogResult = DialogResult.OK;
    }

    /// <summary>
    /// When playerOnly is true, the charts, finance and history buttons are not created or assigned
    /// here.
    /// </summary>
    private void AddControls(bool playerOnly)
    {
      closeButton = Descriptor.CreateButton("CloseButton");
      closeButton.Location = Descriptor.GetPoint("CloseButtonPos");
      closeButton.ToolTipText = Cydato.StringDB.LOC[741];
      closeButton.Click += new System.EventHandler(closeButton_Click);
      this.Controls.Add(closeButton);

      playerReportButton = Descriptor.CreateButton("PlayerReoprtButton");
      playerReportButton.Location = Descriptor.GetPoint("PlayerReoprtButtonPos");
      playerReportButton.ToolTipText = Cydato.StringDB.LOC[742];
      playerReportButton.Click += new System.EventHandler(playerReportButton_Click);
      this.Controls.Add(playerReportButton);

      if (!playerOnly)
      {
        chartsButton = Descriptor.CreateButton("ChartsButton");
        chartsButton.Location = Descriptor.GetPoint("ChartsButtonPos");
        chartsButton.ToolTipText = Cydato.StringDB.LOC[743];
        chartsButton.Click += new System.EventHandler(chartReportButton_Click);
        this.Controls.Add(chartsButton);

        financeReportButton = Descriptor.CreateButton("FinanceSummaryButton");
        financeReportButton.Location = Descriptor.GetPoint("FinanceSummaryButtonPos");
        financeReportButton.ToolTipText = Cydato.StringDB.LOC[744];
        financeReportButton.Click += new System.EventHandler(financeReportButton_Click);
        this.Controls.Add(financeReportButton);

        historyReportButton = Descriptor.CreateButton("HistoryReportButton");
        historyReportButton.Location = Descriptor.GetPoint("HistoryReportButtonPos");
        historyReportButton.ToolTipText = Cydato.StringDB.LOC[745];
        historyReportButton.Click += new System.EventHandler(historyReportButton_Click);
        this.Controls.Add(historyReportButton);
      }
    }

    /// <summary>
    /// All pages share the descriptor's tab position. They are only created here, not added;
    /// SelectTab adds whichever page is current.
    /// </summary>
    private void CreateTabPages(bool playerOnly)
    {
      Point ptPosition = Descriptor.GetPoint("TabPanelPosition");

      playerScreen = new PlayerScreen(player);
      playerScreen.Location = ptPosition;

      if (!playerOnly)
      {
        chartsReport = new ChartsReport(player);
        chartsReport.Location = ptPosition;
        financeSummaryReport = new FinanceSummaryReport(player);
        financeSummaryReport.Location = ptPosition;
        historyReport = new HistoryReport(player);
        historyReport.Location = ptPosition;
      }
    }

    /// <summary>
    /// Removes the current page and clears each button's highlight. It then installs the page,
    /// title and highlight for newScreen. Only the title area is invalidated, so the new title gets
    /// drawn.
    /// </summary>
    private void SelectTab(Screens newScreen)
    {
      if (currentTab != null)
        Controls.Remove(currentTab);

      // The optional buttons are null-checked because the player-only layout may not have created
      // them.
      playerReportButton.Selected = false;
      if (chartsButton != null)
        chartsButton.Selected = false;

      if(financeReportButton != null)
        financeReportButton.Selected = false;

      if(historyReportButton != null)
        historyReportButton.Selected = false;

      currentScreen = newScreen;
      switch (newScreen)
      {
        case Screens.PlayerScreen:
          currentTab = playerScreen;
          title = Cydato.StringDB.LOC[746];
          playerReportButton.Selected = true;
          break;

        case Screens.MoneyScreen:
          currentTab = financeSummaryReport;
          title = Cydato.StringDB.LOC[702];
          financeReportButton.Selected = true;
          break;

        case Screens.StatsScreen:
          currentTab = chartsReport;
          title = Cydato.StringDB.LOC[665];
          chartsButton.Selected = true;
          break;
        case Screens.HistoryScreen:
          currentTab = historyReport;
          title =  Cydato.StringDB.LOC[731];
          historyReportButton.Selected = true;
          break;             
      }

      Controls.Add(currentTab);
      Invalidate(Descriptor.GetArea("TitleArea"));
    }
  }
}

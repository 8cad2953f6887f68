/*
 * Builds the tabbed side panel for one map square from what the UI player can see there.
 * OpenForSquare counts the pages, sizes the control with InitPages, then adds them in a fixed
 * order: colony view, colony details, production queues, then fleet, or a lone space page when
 * nothing else applies. The panels are reused on every call, and the start page is selected by
 * index at the end.
 */
using System;
using Armada2526.Campaign;
using Armada2526.CampaignUI;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.HelpAndAdvice;
using Armada2526.SharedUI;
using Cydato;
using Armada2526.Sound;

namespace Armada2526.CampaignUI;

internal class CampaignTab : DescriptorTabControl
{
    public enum Page
    {
        Colony,
        Fleet,
        Details,
        Queues,
        Previous
    }

    private SPos _pos;

    private readonly OwnerColonyPanel ownerColonyPanel = new();
    private readonly FleetViewPanel fleetViewPanel = new();
    private readonly ProductionPanel productionPanel = new();
    private readonly ColonyDetailsPanel colonyDetailsPanel = new();
    private readonly SpaceDetailsTab spaceDetailsPanel = new();

    public CampaignTab()
        : base("CampaignTabPanel")
    {
        ImageButton closeButton = Descriptor.CreateButton("CloseButton");
        closeButton.Location = Descriptor.GetPoint("CloseButtonPos");
        closeButton.ToolTipText = StringDB.LOC[258];
        closeButton.Click += closeButton_Click;
        Controls.Add(closeButton);
    }

    /// <summary>
    /// The page order fixes the indices used at the end: colony at 0, then details at 1 and queues
    /// at 2 only when the UI player controls the colony, then the fleet page, or the space page
    /// alone.
    /// </summary>
    public void OpenForSquare(SPos pos, Page startPage)
    {
        if (startPage == Page.Previous)
        {
            startPage = GetCurrentPageType();
        }
        Pos = pos;

        // The index is taken before Visible is set and written back after, so showing the tab
        // leaves it at the same place in the parent's control order.
        var myIndex = Parent.Controls.IndexOf(this);
        Visible = true;
        Parent.Controls.SetChildIndex(this, myIndex);

        int numPages = 0;
        int fleetPageIndex = -1;
        bool canSeeColony = false;
        bool fleetPresent = false;
        bool ourColony = false;
        bool colonyHere = false;
        bool spaceOnly = false;

        var colony = Colony.GetColonyAt(pos);
        if (colony != null)
        {
            // The colony counts as seen when the UI player controls it, views it directly or holds
            // an observation of it; only control adds the details and queues pages.
            if (Game.UIPlayer == colony.ControllingPlayer) canSeeColony = true;
            else if (Game.UIPlayer != null && Game.UIPlayer.HasDirectViewOf(colony)) canSeeColony = true;
            else if (Game.UIPlayer != null && Game.UIPlayer.GetObservation(colony) != null) canSeeColony = true;

            if (canSeeColony)
            {
                numPages++;
                if (Game.UIPlayer == colony.ControllingPlayer)
                {
                    colonyHere = true;
                    numPages++; // for details tab
                    ourColony = true;
                    numPages++; // for queues tab
                }
            }
        }

        var fleet = Fleet.GetFleetAt(pos);
        if (fleet != null)
        {
            var scanMapInfo = ScanMap.Info.ShowAll;
            int hypersenseLevel = 0;

            if (Game.UIPlayer != null)
            {
                scanMapInfo = Game.UIPlayerScanMap[pos];
                hypersenseLevel = Game.UIPlayerScanMap.GetHypersenseLevel(pos);
            }

            foreach (Fleet fl in Fleet.InSquare(pos))
            {
                // A fleet of the UI player's own always counts; another counts only if the square
                // is observed or has a hypersense level other than -1, and at least one of its
                // ships is visible. The first qualifying fleet is enough, so one fleet page covers
                // the square.
                if (fl.Player == Game.UIPlayer || ((scanMapInfo != ScanMap.Info.Unobserved || hypersenseLevel != -1) && fl.CountVisibleShips(Game.UIPlayer, scanMapInfo, hypersenseLevel, out _, out _) != 0))
                {
                    fleetPresent = true;
                    // The fleet page goes after the colony pages, so its index equals the number
                    // of pages counted so far. With a visible colony we own it is 3.
                    fleetPageIndex = numPages;
                    numPages++;
                    break;
                }
            }
        }

        if (numPages == 0)
        {
            spaceOnly = true;
            numPages++;
        }

        InitPages(numPages);

        if (canSeeColony)
        {
            // The colony tab takes the last-tab style only when it is the sole page, e.g. a
            // foreign colony seen with no visible fleet gives numPages 1.
            bool lastPage = numPages == 1;
            var tab = Descriptor.CreateButton(lastPage ? "ColonyTabLast" : "ColonyTab");
            tab.ToolTipText = StringDB.LOC[270];
            // The observation is passed only when the UI player neither controls nor directly
            // views the colony; otherwise null is passed.
            var observation = Game.UIPlayer == colony?.ControllingPlayer ? null : (Game.UIPlayer.HasDirectViewOf(colony) ? null : Game.UIPlayer.GetObservation(colony));
            ownerColonyPanel.OpenForColony(colony, observation);
            AddPage(ownerColonyPanel, tab);
        }

        if (colonyHere)
        {
            var tab = Descriptor.CreateButton("DetailsTab");
            tab.ToolTipText = StringDB.LOC[271];
            colonyDetailsPanel.OpenForColony(colony);
            AddPage(colonyDetailsPanel, tab);
        }
        if (ourColony)
        {
            // Queues is the last tab when the count is exactly 3, meaning an owned colony with no
            // fleet page after it.
            bool lastPage = numPages == 3;
            var tab = Descriptor.CreateButton(lastPage ? "QueuesTabLast" : "QueuesTab");
            tab.ToolTipText = StringDB.LOC[272];
            productionPanel.OpenForColony(colony);
            AddPage(productionPanel, tab);
        }

        if (fleetPresent)
        {
            var tab = Descriptor.CreateButton("FleetTabLast");
            tab.ToolTipText = StringDB.LOC[273];
            fleetViewPanel.OpenForSquare(Game.UIPlayer, pos);
            AddPage(fleetViewPanel, tab);
        }

        if (spaceOnly)
        {
            var tab = Descriptor.CreateButton("SpaceTabLast");
            tab.ToolTipText = StringDB.LOC[274];
            spaceDetailsPanel.OpenForSquare(pos);
            AddPage(spaceDetailsPanel, tab);
        }

        // Opening on the fleet page marks the square as viewed this turn; the list view is redrawn
        // only the first time.
        if (startPage == Page.Fleet && fleetPageIndex != -1)
        {
            SelectPage(fleetPageIndex);
            if (!Game.MainGamePanel.FleetsViewedThisTurn.Contains(pos))
            {
                Game.MainGamePanel.FleetsViewedThisTurn.Add(pos);
                Game.MainGamePanel.RedrawListView();
            }
        }

        if (startPage == Page.Details && colonyHere)
        {
            SelectPage(1);
        }

        if (startPage == Page.Queues && ourColony)
        {
            SelectPage(2);
            return;
        }

        // Any other start reaches here, so a colony at the square, seen or not, joins the viewed
        // set once per turn.
        if (colony != null && !Game.MainGamePanel.ColoniesViewedThisTurn.Contains(colony))
        {
            Game.MainGamePanel.ColoniesViewedThisTurn.Add(colony);
            Game.MainGamePanel.RedrawListView();
        }
    }

    public Page GetCurrentPageType()
    {
        // The panel type decides the page; the space panel and any unmatched panel map to Colony.
        if (CurrentPage.GetType() == typeof(OwnerColonyPanel))
            return Page.Colony;
        if (CurrentPage.GetType() == typeof(FleetViewPanel))
            return Page.Fleet;
        if (CurrentPage.GetType() == typeof(ColonyDetailsPanel))
            return Page.Details;
        if (CurrentPage.GetType() == typeof(SpaceDetailsTab))
            return Page.Colony;
        return Page.Colony;
    }

    public void RefreshOwnerColonyPanel()
    {
        if (Visible)
        {
            OpenForSquare(Pos, GetCurrentPageType());
        }
    }

    private void closeButton_Click(object sender, EventArgs e)
    {
        Unselect();
        Hide();
        Advisor.CampaignTabClosed(Pos);
    }

    public SPos Pos
    {
        get => _pos;
        set => _pos = value;
    }
}

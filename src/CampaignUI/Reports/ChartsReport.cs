/*
 * Lays out a statistics tab that charts per-turn player data. The constructor creates one button
 * per data source and per ranking method, a known-players tick box, three chart-style buttons and
 * the chart. Every click handler updates its button selection and then calls SetChartData, which
 * builds one series per player from that player's Stats history. SetChartData then uses
 * SelectDataSetsToShow to pick and colour the series for the current ranking method and style.
 * Button arrays, tooltip and title arrays and descriptor button names are all keyed by enum order.
 * OnPaint and SetToolTipAreas share the top-five VP ranking fetched at construction.
 */
#region Using Statements
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

using Armada2526.Campaign;
using Armada2526.CoreGame;
using Armada2526.SharedUI;

using Cydato;
#endregion

namespace Armada2526.CampaignUI.Reports
{
    /// <summary>
    /// Display a bunch of charts.
    /// 
    /// This is responsible for just the layout, not the graph content which is
    /// the responsibility of ChartControl.
    /// </summary>
    internal class ChartsReport: ArmadaTabPage, ISubControlToolTip, IAutoToolTip
    {
        #region Lifecycle
        public ChartsReport(Player p):
            base("ChartsTab")
        {
            player = p;
            // The ranking is taken once here. The rank display, the leader symbols and the Top
            // ranking method all use this snapshot rather than the charted values.
            rankedPlayers = PlayerStats.GetPlayersRankedByVp();

            // Set up the data set graph buttons.
            AddSelectionButton(DataSource.VictoryPoints);
            AddSelectionButton(DataSource.Colonies);
            AddSelectionButton(DataSource.Population);
            AddSelectionButton(DataSource.OwnPopulation);
            AddSelectionButton(DataSource.Happiness);
            AddSelectionButton(DataSource.Income);
            AddSelectionButton(DataSource.Expenditure);
            AddSelectionButton(DataSource.Trade);
            AddSelectionButton(DataSource.Tech);
            AddSelectionButton(DataSource.Ships);
            AddSelectionButton(DataSource.ShipsProduced);
            AddSelectionButton(DataSource.EnemyKilled);
            AddSelectionButton(DataSource.EnemyUnitsKilled);
            AddSelectionButton(DataSource.BattlesFought);
            AddSelectionButton(DataSource.BattlesWon);

            AddRankingButton(RankingMethod.Top);
            AddRankingButton(RankingMethod.TopInArea);
            AddRankingButton(RankingMethod.Enemies);
            AddRankingButton(RankingMethod.Allies);
            rankingMethod = RankingMethod.TopInArea;
            // Indexing by the enum works because AddRankingButton stores each button at (int)rm.
            // TopInArea is the default ranking.
            rankingButtons[(int)rankingMethod].Selected = true;

			// With no enemies or no allies, the matching ranking method would have no other
			// players to show, so its button is disabled.
			if (Game.Diplomacy.NumEnemies(player) == 0)
				rankingButtons[(int)RankingMethod.Enemies].Enabled = false;
			if (Game.Diplomacy.GetAllyList(player).Count == 0)
				rankingButtons[(int)RankingMethod.Allies].Enabled = false;

			onlyKnownPlayersButton = Descriptor.CreateTickBox("OnlyKnownPlayersButton");
			onlyKnownPlayersButton.Location = Descriptor.GetPoint("OnlyKnownPlayersButtonPos");
			onlyKnownPlayersButton.ToolTipText = StringDB.LOC[661];
			onlyKnownPlayersButton.Click += new System.EventHandler(onlyKnownPlayersButton_Click);
			// The flag is static, so the tick state carries over from the previous instance of
			// this tab and starts as true.
			onlyKnownPlayersButton.Selected = showOnlyKnowPlayers;
			Controls.Add(onlyKnownPlayersButton);

            // Set up the chart style buttons.
            lineStyleButton = Descriptor.CreateButton("LineStyleButton");
            lineStyleButton.Location = Descriptor.GetPoint("LineStyleButtonPos");
            lineStyleButton.ToolTipText = StringDB.LOC[662];
            lineStyleButton.Click += new System.EventHandler(chartStyleButton_Click);
            Controls.Add(lineStyleButton);

            stackedStyleButton = Descriptor.CreateButton("StackedStyleButton");
            stackedStyleButton.Location = Descriptor.GetPoint("StackedStyleButtonPos");
            stackedStyleButton.ToolTipText = StringDB.LOC[663];
            stackedStyleButton.Click += new System.EventHandler(chartStyleButton_Click);
            Controls.Add(stackedStyleButton);

            histogramStyleButton = Descriptor.CreateButton("HistogramStyleButton");
            histogramStyleButton.Location = Descriptor.GetPoint("HistogramStyleButtonPos");
            histogramStyleButton.ToolTipText = StringDB.LOC[664];
            histogramStyleButton.Click += new System.EventHandler(chartStyleButton_Click);
            Controls.Add(histogramStyleButton);

            // Set up the chart.
            tvChart = new TimeValueChart("ChartsTab\\ChartPanel");
			tvChart.Location = Descriptor.GetPoint("ChartPos");
            SetChartData(DataSource.VictoryPoints);
            // On the first turn SetChartData leaves the chart empty. Only the histogram style is
            // offered, and the line and stacked buttons are disabled.
            if (Game.CurrentTurn == 1)
            {
                tvChart.Style = TimeValueChart.ChartType.Histogram;
                lineStyleButton.Enabled = false;
                stackedStyleButton.Enabled = false;
                histogramStyleButton.Selected = true;
            }
            else
            {
                tvChart.Style = TimeValueChart.ChartType.Line;
                lineStyleButton.Selected = true;
            }
            Controls.Add(tvChart);

            // Index 0 is VictoryPoints, which matches the data source loaded above.
            dataSetButtons[0].Selected = true;
            SetToolTipAreas();
        }
        #endregion

        #region Properties
        protected override string PanelTitle
        {
            get { return StringDB.LOC[665]; }
        }
        #endregion

        #region Events
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            Point pos;

            // Draw the player symbols for the ranking panel.
            for (int i = 0; i < 5 && i < rankedPlayers.Count; i++)
            {
                Bitmap bm = rankedPlayers[i].Symbols.SmallSymbol;
                pos = Descriptor.GetPoint("LeadingPlayerPos" + (i + 1));
                g.DrawImageUnscaled(bm, pos);
            }

            // Draw the players ranking number. I'm not 100% sure why this isn't just set up
            // in the desc template, but it doesn't appear to be. So, meh...
            int playerRank = rankedPlayers.IndexOf(player);
            playerRank++;            
            string rankStr = playerRank.ToString();
            CommonUI.TextStyle ts = Descriptor.GetTextStyle("PlayerRankStyle");
            RectangleF r = Descriptor.GetAreaF("PlayerRankArea");
            g.DrawString(rankStr, ts.font, ts.brush, r, centredFormat);
           
            // Draw the panel labels.
            ts = Descriptor.GetTextStyle("LabelStyle");
            pos = Descriptor.GetPoint("LeadingPlayersLabelPos");
            string leadingPlayers = StringDB.LOC[666];
            g.DrawString(leadingPlayers, ts.font, ts.brush, pos);
            
            ts = Descriptor.GetTextStyle("PlayerRankLabelStyle");
            r = Descriptor.GetArea("PlayerRankLabelArea");
            leadingPlayers = StringDB.LOC[667];
            g.DrawString(leadingPlayers, ts.font, ts.brush, r, centredFormat);
        }

        private void dataSetSelector_Click(object sender, System.EventArgs e)
        {
            // The button's array position equals its DataSource value because AddSelectionButton
            // stores each button at (int)ds.
            int sourceIndex = System.Array.FindIndex(dataSetButtons, x => x == sender);
            ImageButton selectedButton = sender as ImageButton;

            // De-select all buttons.
            for (int i = 0; i < dataSetButtons.Length; i++)
                dataSetButtons[i].Selected = false;

            selectedButton.Selected = true;
            SetChartData((DataSource)sourceIndex);
            tvChart.Invalidate();
        }

		private void onlyKnownPlayersButton_Click(object sender, System.EventArgs e)
		{
			// The tick state is flipped here and copied into the static flag before the chart is
			// rebuilt with the current source.
			onlyKnownPlayersButton.Selected = !onlyKnownPlayersButton.Selected;
			showOnlyKnowPlayers = onlyKnownPlayersButton.Selected;

			SetChartData(currentDataSource);
			tvChart.Invalidate();
		}

        private void rankingMethodSelector_Click(object sender, System.EventArgs e)
        {
            int rankingIndex = System.Array.FindIndex(rankingButtons, x => x == sender);
            ImageButton selectedButton = sender as ImageButton;

            // De-select all buttons.
            for (int i = 0; i < rankingButtons.Length; i++)
                rankingButtons[i].Selected = false;

            selectedButton.Selected = true;
            rankingMethod = (RankingMethod)rankingIndex;
            // The same data source is reloaded, because the ranking method changes which series
            // SelectDataSetsToShow picks.
            SetChartData(currentDataSource);
            tvChart.Invalidate();
        }

        private void chartStyleButton_Click(object sender, System.EventArgs e)
        {
            // All three style buttons are cleared and only the sender is reselected, so exactly
            // one style stays selected.
            lineStyleButton.Selected = false;
            stackedStyleButton.Selected = false;
            histogramStyleButton.Selected = false;

            if (sender == lineStyleButton)
            {
                lineStyleButton.Selected = true;
                tvChart.Style = TimeValueChart.ChartType.Line;
            }

            if (sender == stackedStyleButton)
            {
                stackedStyleButton.Selected = true;
                tvChart.Style = TimeValueChart.ChartType.Stacked;
            }

            if (sender == histogramStyleButton)
            {
                histogramStyleButton.Selected = true;
                tvChart.Style = TimeValueChart.ChartType.Histogram;
            }

            // The data must be rebuilt after a style change, because the number of series and
            // their colours depend on the style.
            SetChartData(currentDataSource);
            tvChart.Invalidate();
        }
	#endregion

        #region Private & Protected Methods
        private void SetChartData(DataSource source)
        {
            // The source is recorded even when the method exits early, so later handlers reload
            // the same source. The chart data is cleared first, so before turn 2 or without a
            // player the chart stays empty.
            currentDataSource = source;
            tvChart.Data.Clear();
            if (Game.CurrentTurn < 2 || player == null)
                return;

            tvChart.Title = dataSetTitles[(int)source];

            // Create the data.
            List<TimeValueChart.DataSet> dataSets = new List<TimeValueChart.DataSet>();
            int numTurns = 0;
            // Each series uses every Stats entry except the last one. For example, 4 entries give
            // 3 points taken from Stats[0] to Stats[2]. numTurns tracks the longest series across
            // players.
            foreach (Player p in Game.players)
            {
                // Skip unknown players if showOnlyKnowPlayers.
                if (showOnlyKnowPlayers && p != player)
                    if (!Game.Diplomacy.IsKnown(player, p))
                        continue;

                if (p.Stats.Count < 1)
                    continue;

                if (p.Stats.Count - 1 > numTurns)
                    numTurns = p.Stats.Count - 1;

                PointF[] points = new PointF[p.Stats.Count - 1];
                // Sources that count events per turn are turned into running totals. For example,
                // ShipsProduced values of 2, 0 and 3 plot as 2, 2 and 5. All other sources plot
                // their raw per-turn value.
                float cumulative = 0f;
                for (int i = 0; i < p.Stats.Count - 1; i++)
                {
                    float x = p.Stats[i].Turn;
                    switch (source)
                    {
                        case DataSource.VictoryPoints:
                            points[i] = new PointF(x, p.Stats[i].VictoryPoints);
                            break;
                        case DataSource.Colonies:
                            points[i] = new PointF(x, p.Stats[i].TotalColonies);
                            break;
                        case DataSource.Population:
                            points[i] = new PointF(x, p.Stats[i].TotalPopulation);
                            break;
                        case DataSource.OwnPopulation:
                            points[i] = new PointF(x, p.Stats[i].OwnRacePopulation);
                            break;
                        case DataSource.Happiness:
                            points[i] = new PointF(x, p.Stats[i].Happiness);
                            break;
                        case DataSource.Income:
                            points[i] = new PointF(x, p.Stats[i].Income);
                            break;
                        case DataSource.Expenditure:
                            points[i] = new PointF(x, p.Stats[i].Spending);
                            break;
                        case DataSource.Trade:
                            points[i] = new PointF(x, p.Stats[i].TradeIncome);
                            break;
                        case DataSource.Tech:
                            points[i] = new PointF(x, p.Stats[i].Technology);
                            break;
                        case DataSource.Ships:
                            points[i] = new PointF(x, p.Stats[i].TotalShips);
                            break;
                        case DataSource.ShipsProduced:
                            cumulative += p.Stats[i].ShipsProduced;
                            points[i] = new PointF(x, cumulative);
                            break;
                        case DataSource.EnemyKilled:
                            cumulative += p.Stats[i].EnemyPopKilled;
                            points[i] = new PointF(x, cumulative);
                            break;
                        case DataSource.EnemyUnitsKilled:
                            cumulative += p.Stats[i].EnemyUnitsKilled;
                            points[i] = new PointF(x, cumulative);
                            break;
                        case DataSource.BattlesFought:
                            cumulative += p.Stats[i].BattlesFought;
                            points[i] = new PointF(x, cumulative);
                            break;
                        case DataSource.BattlesWon:
                            cumulative += p.Stats[i].BattlesWon;
                            points[i] = new PointF(x, cumulative);
                            break;
                    }
                }

                // White is only a placeholder here; the colour is set when the series is added to
                // the chart below.
                TimeValueChart.DataSet ds = new TimeValueChart.DataSet(points, Color.White, p);
                dataSets.Add(ds);
            }

            // Truncate the data to the right length, discarding dead players.
            foreach (TimeValueChart.DataSet ds in dataSets)
            {
                // Only a series as long as the longest one is ranked by its last value. With
                // numTurns 5, RankingValue is Points[4].Y, and any shorter series ranks at 0.
                if (ds.Points.Length == numTurns)
                {
                    ds.RankingValue = ds.Points[numTurns - 1].Y;
                }
                else
                {
                    // Player is dead.
                    ds.RankingValue = 0;
                }                
            }

            // A histogram may show up to the chart's bar limit, and that limit includes the
            // viewer's own bar. Line and stacked charts show up to DefaultNumLines other players,
            // and the viewer's line is added on top of those.
            int maxBarsToShow = tvChart.Style == TimeValueChart.ChartType.Histogram ?
                tvChart.MaxHistogramBars : DefaultNumLines;
            List<TimeValueChart.DataSet> dataToShow = SelectDataSetsToShow(dataSets, maxBarsToShow);
            // Add data to the chart, and set the colours.
            if (tvChart.Style == TimeValueChart.ChartType.Histogram)
            {
                for (int i = 0; i < dataToShow.Count; i++)
                {
                    TimeValueChart.DataSet ds = dataToShow[i];
                    tvChart.Data.Add(ds);
                    // The colour checks run in order: the viewer is blue, then inactive players
                    // are gray, players at war crimson, allies lime green and the rest gold.
                    if (ds.Player == player)
                        ds.Color = Color.DeepSkyBlue;
                    else if (!ds.Player.Active)
                        ds.Color = Color.Gray;
                    else if (Game.Diplomacy.AtWar(player, ds.Player))
                        ds.Color = Color.Crimson;
                    else if (Game.Diplomacy.Allied(player, ds.Player))
                        ds.Color = Color.LimeGreen;
                    else
                        ds.Color = Color.Gold;
                }
            }
            else
            {
                // Series are added in reverse rank order, but each one takes the colour at its
                // rank index. With five series, rank 0 is Crimson and rank 4 is Lavender. At most
                // five can come back here, which matches the length of lineColors.
                for (int i = dataToShow.Count - 1; i >= 0; i--)
                {
                    TimeValueChart.DataSet ds = dataToShow[i];
                    tvChart.Data.Add(ds);
                    ds.Color = lineColors[i];
                }

                // The viewer's series is appended last in blue. It is added here because
                // SelectDataSetsToShow leaves the viewer out for non-histogram styles.
                int playerIndex = dataSets.FindIndex(x => x.Player == player);
                tvChart.Data.Add(dataSets[playerIndex]);
                dataSets[playerIndex].Color = Color.DeepSkyBlue;
            }
            tvChart.SetToolTipAreas();
        }

        /// <summary>
        /// For histograms one slot is held back for the viewer, so a limit of 8 gives 7 other
        /// players plus the viewer, and the viewer never uses up a slot. Top follows the fixed VP
        /// ranking. The other methods sort the caller's list in place by RankingValue, then filter
        /// it by war or alliance.
        /// </summary>
        private List<TimeValueChart.DataSet> SelectDataSetsToShow(List<TimeValueChart.DataSet> dataSets, int numToTake)
        {
            List<TimeValueChart.DataSet> resultList = new List<TimeValueChart.DataSet>();
            bool isHistogram = tvChart.Style == TimeValueChart.ChartType.Histogram;
            bool playerProcessed = false;

            // Reduce the requested list size for a histogram, because we always show the
            // "self" player bar.
            if (isHistogram)
                numToTake--;

            if (rankingMethod == RankingMethod.Top)
            {
                // Ignore sorting and just take in overall ranking order.
                for (int i = 0; numToTake > 0 && i < rankedPlayers.Count; i++)
                {
                    // In line and stacked styles the viewer is skipped, because the caller adds
                    // the viewer's series separately.
                    if (rankedPlayers[i] == player && !isHistogram)
                        continue;

                    // A ranked player with no series, such as one hidden by the known-players
                    // filter or one with no stats, is passed over without using up a slot.
                    TimeValueChart.DataSet ds = dataSets.Find(x => x.Player == rankedPlayers[i]);
                    if (ds != null)
                    {
                        resultList.Add(ds);
                        if (ds.Player == player)
                            playerProcessed = true;
                        else
                            numToTake--;
                    }
                }

                // If the viewer was not reached within the slot limit, the viewer's bar is still
                // appended at the end.
                if (isHistogram && !playerProcessed)
                    resultList.Add(dataSets.Find(x => x.Player == player));

                return resultList;
            }

            // The other ranking methods require the list to be sorted in value order.
            dataSets.Sort(delegate(TimeValueChart.DataSet x, TimeValueChart.DataSet y)
            {
                // The sort is descending by RankingValue. List.Sort is not stable, so players with
                // equal values have no fixed order.
                if (x.RankingValue > y.RankingValue)
                    return -1;
                if (x.RankingValue == y.RankingValue)
                    return 0;
                return 1;
            });

            for (int i = 0; numToTake > 0 && i < dataSets.Count; i++)
            {
                Player p = dataSets[i].Player;
                if (p == player)
                {
                    if (!isHistogram)
                        continue;
                }
                else
                {
                    // TopInArea applies no relation filter and simply takes the highest values of
                    // the current data source.
                    if (rankingMethod == RankingMethod.Enemies && !Game.Diplomacy.AtWar(player, p))
                        continue;

                    if (rankingMethod == RankingMethod.Allies && !Game.Diplomacy.Allied(player, p))
                        continue;
                }

                resultList.Add(dataSets[i]);
                if (dataSets[i].Player == player)
                    playerProcessed = true;
                else
                    numToTake--;
            }

            if (isHistogram && !playerProcessed)
                resultList.Add(dataSets.Find(x => x.Player == player));
                
            return resultList;
        }
        #endregion

        #region Private & Protected Methods
        private void AddSelectionButton(DataSource ds)
        {
            // Descriptor names come from the enum name: DataSource.Tech gives "TechButton" and
            // "TechButtonPos". Renaming an enum member therefore changes which layout entries are
            // looked up.
            string btnName = ds.ToString() + "Button";
            string posName = btnName + "Pos";
            ImageButton btn = Descriptor.CreateButton(btnName);
			dataSetButtons[(int)ds] = btn;
            btn.Location = Descriptor.GetPoint(posName);
			btn.ToolTipText = dataSetToolTips[(int)ds];
            btn.Click += new System.EventHandler(dataSetSelector_Click);
            Controls.Add(btn);
        }

        private void AddRankingButton(RankingMethod rm)
        {
            // RankingMethod.Top, for example, gives "RankTopButton" and "RankTopButtonPos".
            string btnName = "Rank" + rm.ToString() + "Button";
            string posName = btnName + "Pos";
            ImageButton btn = Descriptor.CreateButton(btnName);
			rankingButtons[(int)rm] = btn;
            btn.Location = Descriptor.GetPoint(posName);
			btn.ToolTipText = rankingMethodToolTips[(int)rm];
            btn.Click += new System.EventHandler(rankingMethodSelector_Click);
            Controls.Add(btn);
        }

        private void SetToolTipAreas()
        {
            // The tooltip rectangles use the same positions and symbol sizes that OnPaint draws
            // with, so hovering over a leader symbol shows that player's full name.
            ttManager.Clear();
            for (int i = 0; i < 5 && i < rankedPlayers.Count; i++)
            {
                Bitmap bm = rankedPlayers[i].Symbols.SmallSymbol;
                Point pos = Descriptor.GetPoint("LeadingPlayerPos" + (i + 1));
                ttManager.Add(rankedPlayers[i].FullName, new Rectangle(pos, bm.Size));
            }
        }
        #endregion

        #region ISubControlToolTip Members
        IAutoToolTip ISubControlToolTip.GetSubArea(Point p)
        {
            // Hover lookups are handed to the tooltip manager, which holds the areas set up in
            // SetToolTipAreas.
            return ttManager.GetSubArea(p);
        }

        string IAutoToolTip.ToolTipText
        {
            // The tab itself has no tooltip text and ignores attempts to set one; tooltips come
            // from its sub-areas.
            get { return null; }
            set { }
        }
        #endregion

		#region Private Statics

        /// <summary>
        /// This is the maximum number of other players in line and stacked charts. It must not
        /// exceed the five entries in lineColors.
        /// </summary>
        private const int DefaultNumLines = 5;

        /// <summary>
        /// These entries are indexed by (int)DataSource, so their order must match that enum. There
        /// are 15 entries, equal to DataSource.Num.
        /// </summary>
        private static string[] dataSetToolTips =
        {
            StringDB.LOC[668],
            StringDB.LOC[669],
            StringDB.LOC[670],
            StringDB.LOC[671],
            StringDB.LOC[672],
            StringDB.LOC[673],
            StringDB.LOC[674],
            StringDB.LOC[675],
            StringDB.LOC[676],
            StringDB.LOC[677],
            StringDB.LOC[678],
            StringDB.LOC[679],
            StringDB.LOC[680],
            StringDB.LOC[681],
            StringDB.LOC[682]
        };

        /// <summary>
        /// Chart titles use the same DataSource indexing as the tooltips above.
        /// </summary>
        private static string[] dataSetTitles =
        {
            StringDB.LOC[683],
            StringDB.LOC[684],
            StringDB.LOC[685],
            StringDB.LOC[686],
            StringDB.LOC[687],
            StringDB.LOC[688],
            StringDB.LOC[689],
            StringDB.LOC[690],
            StringDB.LOC[691],
            StringDB.LOC[692],
            StringDB.LOC[693],
            StringDB.LOC[694],
            StringDB.LOC[695],
            StringDB.LOC[696],
            StringDB.LOC[697]
        };

        /// <summary>
        /// These entries are indexed by (int)RankingMethod, with 4 entries for its 4 methods.
        /// </summary>
        private static string[] rankingMethodToolTips =
        {
            StringDB.LOC[698],
            StringDB.LOC[699],
            StringDB.LOC[700],
            StringDB.LOC[701]
        };

        // Various fun line colours.
        private static Color[] lineColors =
        {
            Color.Crimson, Color.Gold, Color.RoyalBlue, Color.LimeGreen, Color.Lavender
        };

		/// <summary>
		/// Because this is static, every instance of the tab shares this setting.
		/// </summary>
		private static bool showOnlyKnowPlayers = true;
		#endregion

        #region Private Members
		/// <summary>
		/// The declaration order fixes the button array index, the tooltip and title indexes and
		/// the button names. Num is the member count used to size the arrays.
		/// </summary>
		private enum DataSource
		{
            VictoryPoints,
            Colonies,
            Population,
            OwnPopulation,
            Happiness,
            Income,
            Expenditure,
            Trade,
            Tech,
            Ships,
            ShipsProduced,
            EnemyKilled,
            EnemyUnitsKilled,
            BattlesFought,
            BattlesWon,
        
            Num
		}

        private enum RankingMethod
        {
            Top,
            TopInArea,
            Enemies,
            Allies,

            Num
        }

        // Member vars.
        ImageButton[] dataSetButtons = new ImageButton[(int)DataSource.Num];
		ImageButton[] rankingButtons = new ImageButton[(int)RankingMethod.Num];
        Player player;
        TimeValueChart tvChart;
        ImageButton histogramStyleButton;
        ImageButton stackedStyleButton;
        ImageButton lineStyleButton;
		ImageTickBox onlyKnownPlayersButton;

        DataSource currentDataSource;
        /// <summary>
        /// currentDataSource and rankingMethod let the ranking, tick-box and style handlers rebuild
        /// the chart without knowing which source is showing.
        /// </summary>
        RankingMethod rankingMethod;
        List<Player> rankedPlayers;
        #endregion
    }
}

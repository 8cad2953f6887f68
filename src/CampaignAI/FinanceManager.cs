/*
 * Works out a player's spending budgets each turn from last turn's income, expenses and treasury.
 * SetBudgets is the entry point: the strategic mode sets a target treasury and a savings rate, and
 * these feed the construction budget, the upkeep-increase budget and a savings mode. A rolling
 * history of surpluses gives a money-supply ratio, which OffsetForFuture uses to discount amounts
 * due in later turns. ModifyAmountForFinancialPolicy scales a value by the savings mode. Each
 * SetBudgets call adds one surplus to the history, so it is meant to run once per turn.
 */
using System;

using Cydato;
using Armada2526.DebugAndTest;
using Armada2526.CoreGame;
using Armada2526.Campaign;

namespace Armada2526.CampaignAI
{
    [Serializable]
    class FinanceManager
    {
        AIPlayer _aiPLayer;    
        Player _player;

        /// <summary>
        /// Construction money available this turn; SetConstructionBudget never leaves it below 0.
        /// </summary>
        int _constructionBudget;
        int _upkeepIncreaseBudget;

        /// <summary>
        /// Ratio of this turn's steady surplus to the recent average, capped at 1.5; 0 makes
        /// OffsetForFuture return amounts unchanged.
        /// </summary>
        float moneySupplyRatio;

        /// <summary>
        /// Both set by DecideSavingsNeeded at the start of every SetBudgets call and read by every
        /// later step.
        /// </summary>
        int targetTreasury;
        int savingsRate;

        RollingAverageF pastSurpluses = new RollingAverageF(10);

        public FinanceManager(AIPlayer ai)
        {
            _aiPLayer = ai;
            _player = ai.Player;

            // Seeds the history with three zero surpluses before any real turn is recorded, so
            // early averages are pulled toward zero.
            pastSurpluses.AddValue(0);
            pastSurpluses.AddValue(0);
            pastSurpluses.AddValue(0);
        }

        public AIPlayer AIPlayer { get { return _aiPLayer; } }
        public Player Player { get { return _player; } }

        public int ConsturctionBudget
        {
            get { return _constructionBudget; }
            protected set { _constructionBudget = value; }
        }

        public int UpkeepIncreaseBudget
        {
            get { return _upkeepIncreaseBudget; }
            set { _upkeepIncreaseBudget = value; }
        }

        public SavingTypes SavingsMode { get; protected set; }

        public void SetBudgets()
        {
            // Must run first, because the steps after it read targetTreasury and savingsRate;
            // SetSavingsMode must follow SetConstructionBudget because it tests ConsturctionBudget
            // == 0.
            DecideSavingsNeeded();

            SetConstructionBudget();
            SetUpkeepIncreaseBudget();
            SetMoneySupplyRatio();
            SetSavingsMode();

            // For a human, the AI construction figure is replaced by the cash on hand (floored at
            // 0) times the auto-manager spending fraction, and future discounting is switched off;
            // SavingsMode has already been set from the AI figures.
            if (Player.Human)
            {
                ConsturctionBudget = Math.Max(Player.Money, 0);
                ConsturctionBudget = (int)(ConsturctionBudget * Player.AutoManagerSpending);
                moneySupplyRatio = 0;
            }

            Monitor();
        }

        private void DecideSavingsNeeded()
        {
            switch (Player.AIPlayer.GlobalDirector.StrategicMode)
            {
                case GlobalDirector.StrategyMode.Opening:
                case GlobalDirector.StrategyMode.Survival:
                case GlobalDirector.StrategyMode.AllOutWar:
                    // These modes keep no reserve, so all money above zero counts as spendable.
                    targetTreasury = 0;
                    savingsRate = 0;
                    break;
                case GlobalDirector.StrategyMode.PreparingForWar:

                    if (Game.CurrentTurn < 100)
                    {
                        targetTreasury = Player.IncomeLastTurn.SteadyTotal / 2;
                    }
                    else
                    {
                        targetTreasury = Player.IncomeLastTurn.SteadyTotal;
                    }

                    if (Player.Money < targetTreasury)
                    {
                        savingsRate = Player.IncomeLastTurn.SteadyTotal / 15;
                    }
                    else
                    {
                        savingsRate = 0;
                    }

                    break;
                case GlobalDirector.StrategyMode.Normal:
                    default:

                    // Example: Normal mode on turn 50 with a steady income of 300 gives a target
                    // of 600; with 200 in hand the savings rate is 300 / 15 = 20 per turn.
                    if (Game.CurrentTurn < 100)
                    {
                        targetTreasury = Player.IncomeLastTurn.SteadyTotal * 2;
                    }
                    else
                    {
                        targetTreasury = Player.IncomeLastTurn.SteadyTotal * 3;
                    }

                    if (Player.Money < targetTreasury)
                    {
                        savingsRate = Player.IncomeLastTurn.SteadyTotal / 15;
                    }
                    else
                    {
                        savingsRate = 0;
                    }

                    break;
            }

            // A negative steady income would give a negative rate; it is clamped so that saving
            // never adds to spending.
            if (savingsRate < 0)
            {
                savingsRate = 0;
            }
        }

        private void SetConstructionBudget()
        {
            // Example: money 1000 and target 600 give a budget of 400. Below the target, the
            // budget is last turn's net income minus the savings rate, floored at 0.
            if (Player.Money >= targetTreasury)
            {
                // if we already have our target amount in the treasury, just spend all up to the savings amount to preserve it
                ConsturctionBudget = Math.Max(Player.Money - targetTreasury, 0);
            }
            else
            {
                // we want to build up some savings
                ConsturctionBudget = Player.IncomeLastTurn.Total - (Player.ExpensesLastTurn.Total);

                ConsturctionBudget -= savingsRate;

                ConsturctionBudget = Math.Max(ConsturctionBudget, 0);
            }
        }

        private void SetUpkeepIncreaseBudget()
        {
            // this will not take into account unit and building upkeep that will result from the new stuff though
            int totalUpkeep = Player.ExpensesLastTurn.GetTotal(ExpenseSummary.Category.FacilitiesUpkeep)
                 + Player.ExpensesLastTurn.GetTotal(ExpenseSummary.Category.DefenceUpkeep)
                 + Player.ExpensesLastTurn.GetTotal(ExpenseSummary.Category.GroundUnitUpkeep)
                 + Player.ExpensesLastTurn.GetTotal(ExpenseSummary.Category.ShipUpkeep)
                 + Player.ExpensesLastTurn.GetTotal(ExpenseSummary.Category.CovertOps);

            int curUpkeep = totalUpkeep + savingsRate;

            // Example: income 1000, listed upkeep 600, savings rate 20 gives (1000 - 620) * 0.9 =
            // 342; with money 900 over a target of 600, 300 / 15 = 20 more, so 362.
            UpkeepIncreaseBudget = (int)((Player.IncomeLastTurn.Total - curUpkeep) * 0.9);

            if (Player.Money > targetTreasury)
            {
                UpkeepIncreaseBudget += (Player.Money - targetTreasury) / 15; // spend a bit of wealth if we have and then some
            }
            if (UpkeepIncreaseBudget < 0)
            {
                UpkeepIncreaseBudget = 0;
            }

            // On the first turn there is no meaningful history, so the budget is simply a fifth of
            // the current money, replacing the value computed above.
            if (Game.CurrentTurn == 1)
            {
                UpkeepIncreaseBudget = Player.Money / 5;
            }
        }

        private void SetMoneySupplyRatio()
        {
            int gain = Player.IncomeLastTurn.SteadyTotal - Player.ExpensesLastTurn.Total;

            // The average is read before this turn's gain is added, so the gain is compared only
            // with earlier turns.
            float avg = pastSurpluses.Average;
            pastSurpluses.AddValue(gain);

            if (avg <= 0 || gain <= 0)
            {
                moneySupplyRatio = 0;
            }
            else
            {
                // Example: an average of 100 and a gain of 150 give 1.5; a gain of 200 gives 2,
                // which the cap below cuts to 1.5.
                moneySupplyRatio = gain / avg;
            }

            if (moneySupplyRatio > 1.5f)
            {
                moneySupplyRatio = 1.5f;
            }
        }

        private void SetSavingsMode()
        {
            int gain = Player.IncomeLastTurn.SteadyTotal - Player.ExpensesLastTurn.Total;
            float ratio;

            if (Player.IncomeLastTurn.SteadyTotal > 0)
            {
                // Treasury measured in turns of steady income; for example, money -400 with income
                // 100 gives -4.
                ratio = (float)Player.Money / Player.IncomeLastTurn.SteadyTotal;
            }
            else
            {
                // With no positive steady income, the first turn counts as very rich and later
                // turns as very poor.
                ratio = Game.CurrentTurn != 1 ? float.MinValue : float.MaxValue;
            }

            // Deep or Extreme needs both debt of more than 3 or 10 turns of income and no positive
            // gain; the -4 example with gain <= 0 gives Deep.
            if (ratio < -10 && gain <= 0)
            {
                SavingsMode = SavingTypes.Extreme;
            }
            else if (ratio < -3 && gain <= 0)
            {
                SavingsMode = SavingTypes.Deep;
            }
            else if (ratio < 2 || ConsturctionBudget == 0)
            {
                SavingsMode = SavingTypes.Moderate;
            }
            else
            {
                SavingsMode = SavingTypes.None;
            }
        }

        public int OffsetForFuture(int amount, int turns)
        {
            if (turns == 0 || moneySupplyRatio == 0)
            {
                return amount;
            }

            // Adds the ratio, then its square, then its fourth power, and so on. Example: ratio
            // 1.2 over 2 turns gives 1 + 1.2 + 1.44 = 3.64, so 100 becomes 27.
            float offset = 1;
            float curr = moneySupplyRatio;

            for (int i = 0; i < turns; i++)
            {
                offset += curr;
                curr *= curr;
            }

            return (int)(amount / offset);
        }

        internal float ModifyAmountForFinancialPolicy(float val)
        {
            // Larger multipliers for deeper saving modes; for example, 10 becomes 20 in Extreme
            // and 12 in Moderate.
            switch (SavingsMode)
            {
                case SavingTypes.Extreme:
                    return val *= 2; // be twice as conservative as usual
                case SavingTypes.Deep:
                    return val * 1.5f;
                case SavingTypes.Moderate:
                    return val * 1.2f;
                case SavingTypes.None:
                    return val;
                default:
                    return val;
            }
        }

        private void Monitor()
        {
            // Sends a text snapshot of the budgets to the debug monitor under the "Finance
            // Manager" heading.
            string s = "Starting Balance " + Player.Money
                + "\r\nConsturction Budget " + ConsturctionBudget
                + "\r\nUpkeep Increase " + UpkeepIncreaseBudget
                + "\r\nMoney Supply Ratio " + moneySupplyRatio
                + "\r\nPrevious surplus avg "+ pastSurpluses.Average;

            DebugAndTest.Monitor.AddAIInfo("Finance Manager", s);
        }

        public enum SavingTypes
        {
            None,
            Moderate,
            Deep,
            Extreme
        }
    }
}

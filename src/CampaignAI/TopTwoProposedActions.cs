using Armada2526.CoreTypes;
using Armada2526.CoreGame;
using System.Collections.Generic;

namespace Armada2526.CampaignAI
{
	/// <summary>
    /// This class allows us to record the top two most valuable proposed actions a player
    /// can take for the current turn. We works on a 'best' and 'second best' criteria, and also
    /// contains other information to convey to the AI which ships it's top two proposed actions
    /// affect, and what those actions are. There's also a helper method BiggestDifference that can
    /// find the planet whose two most promising actions differ most in utility.
	/// </summary>
	class TopTwoProposedActions
	{
        #region Members
        /// <summary>
        /// Priorities only mean something when the matching action is non-null; Clear sets them
        /// back to 0.
        /// </summary>
        public ProposedAction bestAction, secondBestAction;
        public float bestPriority, secondBestPriority;
        public List<ProposedShipAction> sharedInterests;
        public List<float> sharedInterestPriorities;

        /// <summary>
        /// Whether the source or target for one of these actions has been taken by
        /// another order, meaning that this object needs recalculated with new 
        /// planet data.
        /// </summary>
        public bool needRecalc;
        #endregion //Members

        #region Properties
        public float PriorityDifference { get { return bestPriority - secondBestPriority; } }
        #endregion //Properties

        #region Methods

        /// <summary>
        /// Records the action if it ranks among the top two seen so far.
        /// </summary>
        public bool RememberIfInTopTwo(ProposedAction pa, float priority)
        {
            // A tie with the best never replaces it, and a tie with the second best never replaces
            // that, so the earlier action wins. A pushed-down best becomes second even if a second
            // best is already held.
            if (bestAction == null)
            {
                // No best recorded so far? This is best then.
                bestAction = pa;
                bestPriority = priority;
                return true;
            }
            else
            {
                if (priority > bestPriority)
                {
                    // Better than the best we've got so far? It's best then.
                    secondBestAction = bestAction;
                    secondBestPriority = bestPriority;
                    bestAction = pa;
                    bestPriority = priority;
                    return true;
                }
                else if (secondBestAction == null)
                {
                    // No second best recorded yet? This is the second best.
                    secondBestAction = pa;
                    secondBestPriority = priority;
                    return true;
                }
                else if (priority > secondBestPriority)
                {
                    // Do we have a second best recorded? If we do, is it better than that?
                    // Then that's the new second best
                    secondBestAction = pa;
                    secondBestPriority = priority;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Forgets all recorded actions.
        /// </summary>
        public void Clear()
        {
            bestAction = secondBestAction = null;
            bestPriority = secondBestPriority = 0;
            // sharedInterestPriorities is not cleared, so it can fall out of step with
            // sharedInterests.
            sharedInterests = null;
            needRecalc = false;
        }


        /// <summary>
        /// Returns the index of the entry in the array whose best and second best proposed
        /// actions differ the most in value, or -1 if no entry has a best action.
        /// </summary>
        public static int BiggestDifference(TopTwoProposedActions[] a)
        {
            // Starting from -1 lets a zero difference still count. With only a best action the
            // second priority is 0, so the difference is the best priority itself. Entries must
            // not be null.
            int bestIndex = -1;
            float difference = -1;
            for (int x = 0; x < a.Length; x++)
            {
                if (a[x].bestAction != null && a[x].PriorityDifference > difference)
                {
                    difference = a[x].PriorityDifference;
                    bestIndex = x;
                }
            }
            return bestIndex;
        }
        #endregion //Methods
	}
}

/*
 * Base for actions that move ships from one position to another. Only ships standing at Source
 * score. The action is ready once it holds at least one ship and the minimum count. Ordering
 * issues one move to Target for all assigned ships, using their change order tags and AiTag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cydato;
using Armada2526;
using Armada2526.CoreTypes;
using Armada2526.CoreGame;
using Armada2526.Campaign;

namespace Armada2526.CampaignAI
{
    abstract class ProposedMoveShipsAction : ProposedShipAction
    {
        private SPos _source;
        public ProposedMoveShipsAction(SPos source, SPos dest, float priority, int min, int max)
            : base(priority, min, max)
        {
            Target = dest;
            _source = source;
            Timescale = int.MaxValue;
        }

        public SPos Source { get { return _source; } protected set { _source = value; } }

        public uint AiTag { get; set; }

        public override void OrderAction()
        {
            List<int> ints = GetChangeOrderTagsList(AssignedShips, Target);
            Order.AddMoveOrder(Target, ints, MoveRestrictions, AiTag);
        }

        public override bool HasSufficientResources()
        {

            // samity check -- do we have any ships at all
            if (AssignedShips.Count == 0)
                return false;

            // must have minimum number of ships needed (usually just 1)
            if (AssignedShips.Count < MinimumShipsNeeded)
                return false;

            return true;
        }

        public override float PriorityForShip(Ship s)
        {
            // Ships elsewhere score 0, and subclasses that call this base inherit the position
            // filter.
            if (s.Pos != Source)
                return 0;
            return base.PriorityForShip(s);
        }

        public override string GetMonitorString(string derivedInfo)
        {
            string s = "From " + Source.LocationName + "  To " + Target.LocationName + "\r\n";
            return base.GetMonitorString(s + derivedInfo);
        }
    }
}

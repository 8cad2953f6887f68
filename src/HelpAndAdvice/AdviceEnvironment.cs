/*
 * Bundles the context an advice lookup needs. Each constructor fills only the fields that fit one
 * situation (colony, facility, fleet, negotiation, pending battles, battle or button), so any
 * field it does not set stays null, or 0 for the side indices. Several constructors chain to
 * another and then add one field. GetKey turns the player, colony and position into a string key.
 */
using System;
using System.Collections.Generic;

using Armada2526.CoreTypes;
using Armada2526.CoreGame;
using Armada2526.Campaign;
using Armada2526.Diplomacy;
using Armada2526.Battle;
using static Armada2526.Campaign.BattleResolver;

namespace Armada2526.HelpAndAdvice
{
    internal class AdviceEnvironment
    {
        public SPos? Pos;
        public SPos? Source;
        public Colony Colony;
        public Player Player;
        public Facility Facility;
        public Fleet Fleet;
        public Negotiation Neg;
        public List<PendingBattleDescription> BattleList;
        public Battle.Battle Battle;
        public string ButtonName;
        public ProductionItem ProductionItem;
        public AttackerColonyOptions AttackerOptions;
        public string Action;
        public int EnemySide;
        public int PlayerSide;
        public AdviceEnvironment(Colony c)
        {
            Colony = c;
            Pos = c.Pos;
            Player = c.ControllingPlayer;
        }
        public AdviceEnvironment(SPos sq, Player p)
        {
            Colony = null;
            Pos = sq;
            Player = p;
        }
        public AdviceEnvironment(Player p)
        {
            Player = p;
            Colony = null;
            Pos = null;
        }
        /// <summary>
        /// Reads the colony through f.Colony, so a facility with no colony throws here.
        /// </summary>
        public AdviceEnvironment(Facility f)
        {
            Facility = f;
            Colony = f.Colony;
            Pos = Colony.Pos;
            Player = Colony.ControllingPlayer;
        }
        public AdviceEnvironment(SPos source, SPos target, Player p)
        {
            Pos = target;
            Source = source;
            Player = p;
        }
        /// <summary>
        /// Pos is where the fleet is heading and Source is where it is now.
        /// </summary>
        public AdviceEnvironment(Fleet f)
        {
            Fleet = f;
            Player = f.Player;
            Pos = f.Destination;
            Source =  f.Pos;
        }
        public AdviceEnvironment(Negotiation neg)
        {
            Player = neg.Proposer;
            Neg = neg;
        }
        /// <summary>
        /// The player comes from Game.UIPlayer, not from the battle list.
        /// </summary>
        public AdviceEnvironment(List<PendingBattleDescription> battleList)
        {
            BattleList = battleList;
            Player = Game.UIPlayer;
        }
        public AdviceEnvironment(Battle.Battle b, Player p)
        {
            this.Battle = b;
            Player = p;
            Pos = b.CreationParams.pos;
            // Side 0 belongs to the player who owns the first team, and any other player gets side
            // 1. EnemySide is the other index, so PlayerSide 1 gives EnemySide 0.
            PlayerSide = b.Teams[0].Player == Player ? 0 : 1;
            EnemySide = 1 - PlayerSide;
        }
        public AdviceEnvironment(string action, Battle.Battle b, Player p)
            : this(b, p)
        {
            Action = action;
        }
        /// <summary>
        /// This overload does not work out the sides, so PlayerSide and EnemySide both stay 0.
        /// </summary>
        public AdviceEnvironment(Battle.Battle b, Player p, string buttonName)
        {
            this.Battle = b;
            Player = p;
            Pos = b.CreationParams.pos;
            ButtonName = buttonName;
        }
        public AdviceEnvironment(Player p, string buttonName)
        {
            Player = p;
            ButtonName = buttonName;
        }
        public AdviceEnvironment(Facility f, ProductionItem it)
            : this(f)
        {
            ProductionItem = it;
        }
        /// <summary>
        /// Chains to the battle constructor so both sides are set, then takes the colony from the
        /// battle.
        /// </summary>
        public AdviceEnvironment(Battle.Battle b, Player attacker,AttackerColonyOptions aco)
            : this(b, attacker)
        {
            Colony = b.Colony;
            AttackerOptions = aco;
        }
        public AdviceEnvironment(Colony c, ProductionItem it) : this(c)
        {
            ProductionItem = it;
        }
        /// <summary>
        /// Needs a non-null Player. A missing colony or position is left out, so player "A", colony
        /// "B" at (3,4) gives "A_B_3:4", and the same player with neither gives "A".
        /// </summary>
        public string GetKey()
        {
            string s = Player.FullName;
            if (Colony != null)
                s += "_" + Colony.Name;
            if (Pos != null)
                s += "_" + Pos.Value.X + ":" + Pos.Value.Y;
            return s;
        }
    }
}

/*
 * Tracks diplomatic state between every pair of players and applies the effects of war, peace,
 * obligations and trade embargoes. A per-pair flag matrix records war, fighting together and
 * contact, while enemy lists mirror the war flag so callers get a player's enemies without
 * scanning the matrix. DeclareWar is the main path: it sets the war flags, creates a war record
 * for each side, lowers AI liking and trust by an amount chosen from the circumstances, cancels
 * obligations that war ends, and may draw the target's defensive allies into the war. Obligations,
 * war records and embargo records are plain lists that are searched linearly by giver, receiver or
 * player. EndOfTurnUpdate should run once per turn so obligations can age and expire and the
 * active enemy lists are rebuilt from the war records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Cydato;
using Armada2526.Diplomacy;
using Armada2526.CampaignAI;
using Armada2526.Campaign;
using static Armada2526.Campaign.Trade;

namespace Armada2526.CoreGame
{
    /// <summary>
    /// Serializable so the whole diplomatic state is saved with the game; the OnDeserialized
    /// handler at the end rebuilds the one field that is not saved.
    /// </summary>
    [Serializable]
    internal class DiplomacyManager
    {
        /// <summary>
        /// Bit flags held per ordered pair of players in the status matrix; a cell can hold several
        /// at once, such as Known together with AtWar.
        /// </summary>
        [Flags]
        public enum StatusFlags : short
        {
            AtWar = 1 << 0,
            FightTogether = 1 << 1,
            Known = 1 << 2,

            Initial = 0,

            /// <summary>
            /// FightTogether is the flag that war removes, matching SetToWar, which clears it for
            /// both directions of a pair.
            /// </summary>
            CancelledByWar = FightTogether,
        }

        /// <summary>
        /// Indexed [player.Index, other.Index]; AtWar and FightTogether are always written to both
        /// cells of a pair, but Known is set one direction at a time by SetKnown.
        /// </summary>
        short[,] status;
        /// <summary>
        /// One list per player index, kept in step with the AtWar flag by SetToWar and SetToPeace.
        /// </summary>
        List<Player>[] enemyLists;
        /// <summary>
        /// Not saved; OnDeserializedMethod rebuilds it from ActiveWarRecords after loading.
        /// </summary>
        [NonSerialized]
        List<Player>[] activeEnemyLists; // these are enemies with whom a state of war is or needs to be enforced
        /// <summary>
        /// Each obligation has a Giver and a Receiver; lookups filter this single list by those two
        /// players and by exact runtime type.
        /// </summary>
        List<ObligationBase> obligations = new List<ObligationBase>();
        /// <summary>
        /// Each war has two records, one from each side's point of view; SetToPeace and
        /// ResetAllForPlayer move them to InactiveWarRecords and stamp TurnFinished.
        /// </summary>
        List<WarRecord> ActiveWarRecords = new List<WarRecord>();
        List<WarRecord> InactiveWarRecords = new List<WarRecord>();
        /// <summary>
        /// RecordGeneralEmbargoChange keeps at most one record per (player, target, set-or-lifted)
        /// combination and refreshes its Turn on repeats.
        /// </summary>
        List<EmbargoRecord> embargoRecords = new List<EmbargoRecord>();
        /// <summary>
        /// Directional like status: [p, target] is p's policy toward target. Every cell starts as
        /// TradePolicy.DefaultPolicy until an embargo change gives it its own instance.
        /// </summary>
        TradePolicy[,] tradePolicies;


        [Serializable]
        class EmbargoRecord
        {
            public readonly Player Player;
            public readonly Player Target;
            public readonly bool Set;
            /// <summary>
            /// Not readonly because a repeated change of the same kind overwrites the turn instead
            /// of adding a second record.
            /// </summary>
            public int Turn;

            public EmbargoRecord(Player p, Player target, bool on)
            {
                this.Player = p;
                this.Target = target;
                this.Set = on;
                this.Turn = Game.CurrentTurn;
            }
        }

        /// <summary>
        /// Sizes every per-player array from Game.NumPlayers, so Player.Index values must lie in
        /// 0..NumPlayers-1 for all later lookups.
        /// </summary>
        public DiplomacyManager()
        {
            int numPlayers = Game.NumPlayers;
            status = new short[numPlayers, numPlayers];
            for (int outer = 0; outer < numPlayers; outer++)
            {
                for (int inner = 0; inner < numPlayers; inner++)
                {
                    status[outer, inner] = 0;
                }
            }

            enemyLists = new List<Player>[numPlayers];
            for (int i = 0; i < numPlayers; i++)
            {
                enemyLists[i] = new List<Player>();
            }

            activeEnemyLists = new List<Player>[numPlayers];
            for (int i = 0; i < numPlayers; i++)
            {
                activeEnemyLists[i] = new List<Player>();
            }

            tradePolicies = new TradePolicy[numPlayers, numPlayers];
            for (int i = 0; i < numPlayers; i++)
            {
                for (int j = 0; j < numPlayers; j++)
                {
                    // Every cell shares DefaultPolicy at this point; SetEmbargo and
                    // SetGeneralEmbargo swap in a new TradePolicy before changing a cell, so a
                    // change affects only that one pair.
                    tradePolicies[i, j] = TradePolicy.DefaultPolicy;
                }
            }
        }

        public bool AtWar(int p1, int p2)
        {
            return ((status[p1, p2] & (short)StatusFlags.AtWar) != 0);
        }

        public bool AtWar(Player p1, Player p2)
        {
            return AtWar(p1.Index, p2.Index);
        }

        public bool AtWar(Player p1, int p2)
        {
            return AtWar(p1.Index, p2);
        }

        /// <summary>
        /// Only the AtWar bit is tested, so two players who have never met also count as at peace.
        /// </summary>
        public bool AtPeace(int p1, int p2)
        {
            return ((status[p1, p2] & (short)StatusFlags.AtWar) == 0);
        }

        public bool AtPeace(Player p1, Player p2)
        {
            return AtPeace(p1.Index, p2.Index);
        }

        public bool AtPeace(Player p1, int p2)
        {
            return AtPeace(p1.Index, p2);
        }

        /// <summary>
        /// Direction matters: true when other is the giver of a defensive alliance owed to p, as
        /// built by GetAllyList.
        /// </summary>
        public bool Allied(Player p, Player other)
        {
            List<Player> allyList = GetAllyList(p);
            return allyList.Contains(other);
        }

        public bool FightTogether(int p1, int p2)
        {
            return ((status[p1, p2] & (short)StatusFlags.FightTogether) != 0);
        }

        public bool FightTogether(Player p1, int p2)
        {
            return FightTogether(p1.Index, p2);
        }

        public bool FightTogether(Player p1, Player p2)
        {
            return FightTogether(p1.Index, p2.Index);
        }

        /// <summary>
        /// The same list instance is returned each time, and SetToWar and SetToPeace change it in
        /// place.
        /// </summary>
        public List<Player> GetEnemyList(Player p)
        {
            return enemyLists[p.Index]; // cannot modify this list, only read it
        }

        public int NumEnemies(Player p)
        {
            return enemyLists[p.Index].Count;
        }

        /// <summary>
        /// Unlike GetEnemyList, this list is cleared and refilled by UpdateActiveEnemyLists, so it
        /// can be shorter than the full enemy list when a war has gone quiet.
        /// </summary>
        public List<Player> GetActiveEnemyList(Player p)
        {
            return activeEnemyLists[p.Index];
        }

        public int NumActiveEnemies(Player p)
        {
            return activeEnemyLists[p.Index].Count;
        }

        /// <summary>
        /// A player always counts as knowing itself. For two players, only the p1-to-p2 cell is
        /// checked, so knowledge can be one-sided.
        /// </summary>
        public bool IsKnown(Player p1, Player p2)
        {
            if (p1 == p2)
                return true;
            return ((status[p1.Index, p2.Index] & (short)StatusFlags.Known) != 0);
        }

        /// <summary>
        /// Builds a new list on every call from defensive-alliance obligations owed to p. The type
        /// check is exact, so subclasses of ObligationDefensiveAlliance are not counted, and the
        /// Expired flag is not tested here.
        /// </summary>
        public List<Player> GetAllyList(Player p)
        {
            List<Player> playerList = new List<Player>();

            foreach (ObligationBase ob in obligations)
            {
                if (ob.Receiver == p && ob.GetType() == typeof(ObligationDefensiveAlliance))
                    playerList.Add(ob.Giver);
            }
            return playerList;
        }

        /// <summary>
        /// Returns the largest TurnsLeft among p1's unexpired keep-peace obligations to p2, or 0
        /// when there are none; DeclareWar reads 0 as no peace promise broken.
        /// </summary>
        public int TurnsToKeepPeace(Player p1, Player p2)
        {
            int ret = 0;
            foreach (ObligationBase ob in ObligationsTo(p1, p2))
            {
                ObligationKeepPeace okp = ob as ObligationKeepPeace;
                if (okp != null)
                {
                    if (okp.TurnsLeft > ret)
                        ret = okp.TurnsLeft;
                }
            }
            return ret;
        }

        /// <summary>
        /// Finds the earliest StartTurn among p1's keep-peace obligations to p2. Returns
        /// int.MaxValue when there are none, so a caller's comparison such as "&lt; 3" is false in
        /// that case. Example: earliest start turn 40 at current turn 42 gives 2.
        /// </summary>
        public int TurnsSinceLastPeace(Player p1, Player p2)
        {
            int minStart = int.MaxValue;
            foreach (ObligationBase ob in ObligationsTo(p1, p2))
            {
                ObligationKeepPeace okp = ob as ObligationKeepPeace;
                if (okp != null)
                {
                    if (okp.StartTurn < minStart)
                        minStart = okp.StartTurn;
                }
            }
            if (minStart == int.MaxValue)
                return minStart;

            return Game.CurrentTurn - minStart;
        }

        /// <summary>
        /// Only p1's unexpired obligations toward p2 count, so this is directional; swap the
        /// arguments to ask about the other direction.
        /// </summary>
        public bool HaveDefensiveAlliance(Player p1, Player p2)
        {
            foreach (ObligationBase def in ObligationsTo(p1, p2))
            {
                if (def.GetType() == typeof(ObligationDefensiveAlliance))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Clears the war flags and enemy lists through the index overload, then retires both
        /// sides' war records. Either record may be absent, as with wars where only one record
        /// exists, so each is handled separately.
        /// </summary>
        public void SetToPeace(Player p1, Player p2)
        {
            SetToPeace(p1.Index, p2.Index);

            WarRecord wr = GetWarRecord(p1, p2);
            WarRecord wr2 = GetWarRecord(p2, p1);
            if (wr != null)
            {
                wr.TurnFinished = Game.CurrentTurn;
                InactiveWarRecords.Add(wr);
                ActiveWarRecords.Remove(wr);
            }
            if (wr2 != null)
            {
                wr2.TurnFinished = Game.CurrentTurn;
                InactiveWarRecords.Add(wr2);
                ActiveWarRecords.Remove(wr2);
            }
        }

        private void SetToPeace(int p1, int p2)
        {
            status[p1, p2] &= ~(short)StatusFlags.AtWar;
            status[p2, p1] &= ~(short)StatusFlags.AtWar;
            enemyLists[p1].Remove(Game.players[p2]);
            enemyLists[p2].Remove(Game.players[p1]);
            activeEnemyLists[p1].Remove(Game.players[p2]);
            activeEnemyLists[p2].Remove(Game.players[p1]);
        }

        /// <summary>
        /// Private: public callers go through DeclareWar or SetToWarDirect, which also create the
        /// war records.
        /// </summary>
        private void SetToWar(Player p1, Player p2)
        {
            SetToWar(p1.Index, p2.Index);
        }

        /// <summary>
        /// Adds each player to the other's full and active enemy lists at once, so the active list
        /// is correct before the next UpdateActiveEnemyLists. Allies who go to war also lose their
        /// FightTogether flag.
        /// </summary>
        private void SetToWar(int p1, int p2)
        {
            status[p1, p2] |= (short)StatusFlags.AtWar;
            status[p2, p1] |= (short)StatusFlags.AtWar;
            enemyLists[p1].Add(Game.players[p2]);
            enemyLists[p2].Add(Game.players[p1]);
            activeEnemyLists[p1].Add(Game.players[p2]);
            activeEnemyLists[p2].Add(Game.players[p1]);
            status[p1, p2] &= ~(short)StatusFlags.FightTogether;
            status[p2, p1] &= ~(short)StatusFlags.FightTogether;
        }

        /// <summary>
        /// Symmetric like the AtWar flag; it is cleared again by ResetFightTogether or by any war
        /// between the two.
        /// </summary>
        public void SetFightTogether(int p1, int p2)
        {
            status[p1, p2] |= (short)StatusFlags.FightTogether;
            status[p2, p1] |= (short)StatusFlags.FightTogether;
        }

        public void ResetFightTogether(int p1, int p2)
        {
            status[p1, p2] &= ~(short)StatusFlags.FightTogether;
            status[p2, p1] &= ~(short)StatusFlags.FightTogether;
        }

        /// <summary>
        /// The attacker's record is created with the first flag true and the target's with it
        /// false, so the two records of a war can be told apart by side.
        /// </summary>
        public void DeclareWar(Player attacker, Player target, CoreTypes.SPos? location, WarRecord.Reason cause)
        {
            SetToWar(attacker.Index, target.Index);
            WarRecord warRecordA = new WarRecord(attacker, target, true, cause);
            WarRecord warRecordD = new WarRecord(target, attacker, false, cause);
            ActiveWarRecords.Add(warRecordA);
            ActiveWarRecords.Add(warRecordD);

            bool surpriseAttack = false;

            // It counts as a surprise attack only when a location is given and the colony there is
            // controlled by the attacker itself.
            if (location != null)
            {
                Colony atColony = Colony.GetColonyAt(location.Value);
                if (atColony != null && atColony.ControllingPlayer == attacker)
                    surpriseAttack = true;
            }

            // Both values must be read before CancelObligationsForWar runs below, because that
            // call may remove the keep-peace obligations they are computed from.
            int timeKeepingPeace = TurnsToKeepPeace(attacker, target);
            int timeSincePeace = TurnsSinceLastPeace(attacker, target);

            // Penalties rise with how badly peace is broken. Surprise attacks weigh less, with
            // global trust lost only if a peace promise was still running. Otherwise the order is
            // no promise (Medium, target only), then a promise broken within 3 turns of its start
            // (Huge plus Large global), then any other broken promise (Large plus Medium global).
            // Example: a keep-peace started 2 turns ago with turns left takes the Huge branch.
            if (surpriseAttack)
            {
                if (timeKeepingPeace == 0)
                {
                    target.AIPlayer.Relations.ReduceLiking(attacker, Feeling.Small);
                    target.AIPlayer.Relations.ReduceTrust(attacker, Feeling.Small);
                }
                else
                {
                    target.AIPlayer.Relations.ReduceLiking(attacker, Feeling.Medium);
                    target.AIPlayer.Relations.ReduceTrust(attacker, Feeling.Medium);
                    ReduceGlobalTrust(attacker, Feeling.Small);
                    GameEventManager.ReputationDamaged(attacker, StringDB.LOC[1078]);
                }

            }
            else if (timeKeepingPeace == 0)
            {
                target.AIPlayer.Relations.ReduceLiking(attacker, Feeling.Medium);
                target.AIPlayer.Relations.ReduceTrust(attacker, Feeling.Medium);
            }
            else if (timeSincePeace < 3)
            {
                target.AIPlayer.Relations.ReduceLiking(attacker, Feeling.Huge);
                target.AIPlayer.Relations.ReduceTrust(attacker, Feeling.Huge);
                ReduceGlobalTrust(attacker, Feeling.Large);
                GameEventManager.ReputationDamaged(attacker, StringDB.LOC[1079] + StringDB.LOC[1080]);
            }
            else
            {
                target.AIPlayer.Relations.ReduceLiking(attacker, Feeling.Large);
                target.AIPlayer.Relations.ReduceTrust(attacker, Feeling.Large);
                ReduceGlobalTrust(attacker, Feeling.Medium);
                GameEventManager.ReputationDamaged(attacker, StringDB.LOC[1081] + StringDB.LOC[1082]);
            }

            // After the war flags are set, obligations in either direction whose CancelIfAtWar
            // returns true are dropped. Allies are called in only for declared wars, not surprise
            // attacks.
            CancelObligationsForWar(attacker, target);
            if (!surpriseAttack)
                TriggerDeclarationsOfWarByAllies(attacker, target);

            GameEventManager.WarDeclared(attacker, target);
        }

        /// <summary>
        /// Sends news to every third player who knows both parties. When message is null, a default
        /// text is built, chosen by whether p1 and p2 are currently at war.
        /// </summary>
        public void InformOtherParties(Player p1, Player p2, string message)
        {
            string header;
            if (AtWar(p1, p2))
            {
                header = StringDB.LOC[1083];
                if (message == null)
                    message = string.Format(StringDB.LOC[1084], p1.FullNameHas, p2.ShortName);
            }
            else
            {
                header = StringDB.LOC[1085];
                if (message == null)
                    message = string.Format(StringDB.LOC[1086], p1.FullNameHas, p2.ShortName);
            }
            foreach (Player player in Game.players)
            {
                if (player != p1 && player != p2 && IsKnown(player, p1) && IsKnown(player, p2))
                {
                    player.AddPlayerMessage(new PMGeneralNews(header, message));
                }
            }
        }

        /// <summary>
        /// Sets only the p1-to-p2 direction. The early return means NewPlayerDiscovered fires once
        /// per direction, however often this is called.
        /// </summary>
        public void SetKnown(Player p1, Player p2)
        {
            if (IsKnown(p1, p2))
                return;

            status[p1.Index, p2.Index] |= (short)StatusFlags.Known;
            GameEventManager.NewPlayerDiscovered(p1, p2);
        }


        /// <summary>
        /// Zeroes both directions of status, including Known, between player and everyone else. It
        /// also drops every obligation the player gives or receives and retires the player's active
        /// war records.
        /// </summary>
        internal void ResetAllForPlayer(Player player) // used in restarting game
        {
            foreach (Player p in Game.players)
            {
                if (p == player)
                    continue;
                status[p.Index, player.Index] = 0;
                status[player.Index, p.Index] = 0;
            }

            obligations.RemoveAll(x => x.Giver == player || x.Receiver == player);
            {
                // Matching records are collected first and removed afterwards, because removing
                // from ActiveWarRecords while enumerating it would throw.
                List<WarRecord> tempList = new List<WarRecord>();
                foreach (WarRecord wr in ActiveWarRecords)
                {
                    if (wr.Player == player || wr.Opponent == player)
                    {
                        tempList.Add(wr);
                    }
                }
                InactiveWarRecords.AddRange(tempList);
                foreach (WarRecord wr in tempList)
                {
                    wr.TurnFinished = Game.CurrentTurn;
                    ActiveWarRecords.Remove(wr);
                }
            }
        }

        /// <summary>
        /// Starts a war with no reputation effects, alliance triggers or events, giving both
        /// records the StartCondition reason.
        /// </summary>
        internal void SetToWarDirect(Player player1, Player player2)
        {
            SetToWar(player1, player2);
            WarRecord wr = new WarRecord(player1, player2, true, WarRecord.Reason.StartCondition);
            ActiveWarRecords.Add(wr);
            WarRecord wr2 = new WarRecord(player2, player1, false, WarRecord.Reason.StartCondition);
            ActiveWarRecords.Add(wr2);
        }

        /// <summary>
        /// Carries out a defensive-alliance decision for player, using the same steps as the AI
        /// branch in TriggerDeclarationsOfWarByAllies. Attacking declares war and links the new war
        /// record to the ally's war through SetPrimaryWar. Declining lowers the ally's opinion of
        /// player.
        /// </summary>
        public void HonorDefensiveAlliance(Player player, Player attacker, Player ally, bool attack)
        {
            if (attack)
            {
                Game.Diplomacy.DeclareWar(player, attacker, null, WarRecord.Reason.DefensiveAlliance);
                WarRecord wr = Game.Diplomacy.GetWarRecord(ally, attacker);
                if (wr != null)
                {
                    WarRecord wr2 = Game.Diplomacy.GetWarRecord(player, attacker);
                    if (wr2 != null)
                        wr2.SetPrimaryWar(wr);
                }

                string message1 = string.Format(StringDB.LOC[1089], player.FullName, ally.FullName);
                attacker.AddPlayerMessage(new PMDiplomaticNotification(StringDB.LOC[1090], message1));

                string message2 = string.Format(StringDB.LOC[1091], player.FullNameHas, attacker.ShortName, ally.FullName);
                Game.Diplomacy.InformOtherParties(player, attacker, message2);
            }
            else
            {
                ally.AIPlayer.Relations.DefensiveAllianceNotHonoured(player, attacker);
            }
        }

        public void AddObligation(ObligationBase ob)
        {
            obligations.Add(ob);
        }

        /// <summary>
        /// Each obligation is aged first, then expired ones are removed; the active enemy lists are
        /// rebuilt last, so they reflect this turn's war records.
        /// </summary>
        public void EndOfTurnUpdate()
        {
            foreach (ObligationBase ob in obligations)
            {
                ob.EndOfRoundUpdate();
            }
            obligations.RemoveAll(x => x.Expired);
            obligations.RemoveAll(x => (x.RecipricalObligation != null && x.RecipricalObligation.Expired));   // I would have thought the original expiry would cause this anyway, but this still happens, so done both ways now

            UpdateActiveEnemyLists();
        }

        /// <summary>
        /// Removes the obligation together with its reciprocal one, if it has one. Removing an item
        /// that is not in the list does nothing.
        /// </summary>
        public void CancelObligation(ObligationBase ob)
        {
            obligations.Remove(ob);
            if (ob.RecipricalObligation != null)
                obligations.Remove(ob.RecipricalObligation);
        }

        /// <summary>
        /// Copies the lazy sequence into a new list, so callers can cancel obligations while
        /// looping over the result without changing the collection being enumerated.
        /// </summary>
        public List<ObligationBase> GetObligationsTo(Player p, Player to)
        {
            List<ObligationBase> list = new List<ObligationBase>();
            list.AddRange(ObligationsTo(p, to));
            return list;
        }

        public List<ObligationBase> GetObligationsOwed(Player p, Player from)
        {
            List<ObligationBase> list = new List<ObligationBase>();
            list.AddRange(ObligationsOwed(p, from));
            return list;
        }

        /// <summary>
        /// Lazy iterator over the live list: callers must not add to or remove from obligations
        /// while enumerating it, which is why CancelObligationsForWar gathers its removals first.
        /// </summary>
        private IEnumerable<ObligationBase> ObligationsTo(Player p, Player to)
        {
            foreach (ObligationBase ob in obligations)
            {
                if (ob.Giver == p && ob.Receiver == to)
                {
                    if (!ob.Expired)
                        yield return ob;
                }
            }
        }

        private IEnumerable<ObligationBase> ObligationsOwed(Player p, Player from)
        {
            foreach (ObligationBase ob in obligations)
            {
                if (ob.Giver == from && ob.Receiver == p)
                {
                    if (!ob.Expired)
                        yield return ob;
                }
            }
        }

        /// <summary>
        /// Exact type match on t, returning the first unexpired obligation p owes p2, or null.
        /// </summary>
        public ObligationBase GetObligationTo(Player p, Player p2, Type t)
        {
            foreach (ObligationBase ob in GetObligationsTo(p, p2))
            {
                if (ob.GetType() == t)
                    return ob;
            }
            return null;
        }

        /// <summary>
        /// Mirror of GetObligationTo for obligations p2 owes p.
        /// </summary>
        public ObligationBase GetObligationFrom(Player p, Player p2, Type t)
        {
            foreach (ObligationBase ob in GetObligationsOwed(p, p2))
            {
                if (ob.GetType() == t)
                    return ob;
            }
            return null;
        }

        /// <summary>
        /// Returns the negotiation of the first unexpired obligation from p to p2 that has one and
        /// satisfies pred, or null.
        /// </summary>
        public Negotiation GetNegotiationRelatedToCondition(Player p, Player p2, System.Predicate<Armada2526.Diplomacy.Negotiation> pred)
        {
            foreach (ObligationBase ob in ObligationsTo(p, p2))
            {
                if (ob.Negotiation != null && pred(ob.Negotiation))
                    return ob.Negotiation;
            }

            return null;
        }

        public List<ObligationBase> GetObligations(Player p)
        {
            List<ObligationBase> list = new List<ObligationBase>();
            foreach (ObligationBase ob in obligations)
            {
                if (ob.Giver == p && !ob.Expired)
                    list.Add(ob);
            }
            return list;
        }

        /// <summary>
        /// Lazy like ObligationsTo, so the same rule applies: collect the results before cancelling
        /// any of them.
        /// </summary>
        public IEnumerable<ObligationBase> GetCancellableObligationsTo(Player p, Player to, Negotiation neg)
        {
            foreach (ObligationBase ob in ObligationsTo(p, to))
            {
                if (ob.Negotiation == neg && ob.CanCancel())
                    yield return ob;
            }
        }

        /// <summary>
        /// Sums Amount over every ObligationRegularPayment in the list whose receiver is player,
        /// whoever the giver is.
        /// </summary>
        internal int GetMoneyOwedTo(Player player)
        {
            int total = 0;
            foreach (ObligationBase ob in obligations)
            {
                if (ob.Receiver == player && ob is ObligationRegularPayment)
                    total += (ob as ObligationRegularPayment).Amount;
            }
            return total;
        }

        internal int GetMoneyOwedBy(Player player)
        {
            int total = 0;
            foreach (ObligationBase ob in obligations)
            {
                if (ob.Giver == player && ob is ObligationRegularPayment)
                    total += (ob as ObligationRegularPayment).Amount;
            }
            return total;
        }

        /// <summary>
        /// Returns the first attack obligation p gives that targets target, or null; the Expired
        /// flag is not tested here.
        /// </summary>
        public ObligationAttack GetObligationToAttack(Player p, Player target)
        {
            foreach (ObligationBase ob in obligations)
            {
                if (ob.Giver == p && ob is ObligationAttack)
                {
                    ObligationAttack oa = ob as ObligationAttack;
                    if (oa.Target == target)
                        return oa;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first obligation with a matching UniqueTag, or null when none matches.
        /// </summary>
        public ObligationBase GetObligationFromTag(int tag)
        {
            return obligations.Find(x => x.UniqueTag == tag);
        }

        /// <summary>
        /// Returns p1's side of a current war with p2; the matching p2-side record is looked up
        /// with the arguments swapped.
        /// </summary>
        public WarRecord GetWarRecord(Player p1, Player p2)
        {
            return ActiveWarRecords.Find(x => x.Player == p1 && x.Opponent == p2);
        }

        /// <summary>
        /// SetToPeace and ResetAllForPlayer append to InactiveWarRecords, so FindLast returns the
        /// most recently ended war between the pair.
        /// </summary>
        public WarRecord GetLastWarRecord(Player p1, Player p2)
        {
            return InactiveWarRecords.FindLast(x => x.Player == p1 && x.Opponent == p2);
        }

        /// <summary>
        /// Per-item embargo; trade is only marked dirty when the item's embargo state actually
        /// changes, so repeated calls with the same value are cheap.
        /// </summary>
        public void SetEmbargo(Player p, Player target, TradeItem ti, bool on) // means p is embargoing target
        {
            TradePolicy tp = tradePolicies[p.Index, target.Index];
            if (tp.Equals(TradePolicy.DefaultPolicy))
            {
                tp = new TradePolicy();
                tradePolicies[p.Index, target.Index] = tp;
            }
            bool before = tp.Embargoed(ti);
            tp.SetEmbargo(ti, on);

            if (before != on)
                Trade.MarkDirtyForEmbargoChanged(p, target, ti, on);
        }

        public void SetGeneralEmbargo(Player p, Player target, bool on)
        {
            SetGeneralEmbargo(p, target, on, null);
        }

        /// <summary>
        /// Shared by both overloads; reason is null from the short overload and only shown in the
        /// message when an embargo is set.
        /// </summary>
        public void SetGeneralEmbargo(Player p, Player target, bool on, string reason)
        {
            TradePolicy tp = tradePolicies[p.Index, target.Index];
            if (tp.Equals(TradePolicy.DefaultPolicy))
            {
                tp = new TradePolicy();
                tradePolicies[p.Index, target.Index] = tp;
            }
            bool before = tp.GeneralEmbargo;
            tp.SetGeneralEmbargo(on);

            // If target still embargoes p, lifting p's embargo does not change whether they can
            // trade, so before is forced equal to on and no trade refresh is done. Example: both
            // embargo each other and p lifts, so before becomes false, matches on, and nothing is
            // marked dirty.
            if (!on && this.HasGeneralEmbargo(target, p))
                before = on;

            // A general embargo blocks trade both ways, so both directions are marked dirty.
            if (before != on)
            {
                Trade.MarkDirtyForEmbargoChanged(p, target, null, on);
                Trade.MarkDirtyForEmbargoChanged(target, p, null, on);
            }

            if (on)
            {
                string message = string.Format(StringDB.LOC[2051], p.ShortName);
                target.AddPlayerMessage(new PMGeneralNews(StringDB.LOC[2050], message, reason));
            }
            else
            {
                string message = string.Format(StringDB.LOC[2088], p.ShortName);
                target.AddPlayerMessage(new PMGeneralNews(StringDB.LOC[2087], message, StringDB.LOC[2089]));
            }

            // The record is written even when the embargo state did not change, which refreshes
            // the turn of an existing record of the same kind.
            RecordGeneralEmbargoChange(p, target, on);
        }

        /// <summary>
        /// Updates the existing record for this exact (p, target, on) combination rather than
        /// adding a duplicate, so the list holds at most two records per ordered pair.
        /// </summary>
        private void RecordGeneralEmbargoChange(Player p, Player target, bool on)
        {
            EmbargoRecord first = embargoRecords.Find(x => x.Player == p && x.Target == target && x.Set == on);
            if (first != null)
            {
                first.Turn = Game.CurrentTurn;
                return;
            }

            EmbargoRecord er = new EmbargoRecord(p, target, on);
            embargoRecords.Add(er);
        }

        public bool HasGeneralEmbargo(Player p, Player target)
        {
            return tradePolicies[p.Index, target.Index].GeneralEmbargo;
        }

        /// <summary>
        /// True when either side has a general embargo against the other, which is the condition
        /// that blocks trade between them in both directions.
        /// </summary>
        public bool EitherHasGeneralEmbargo(Player p1, Player p2)
        {
            if (tradePolicies[p1.Index, p2.Index].GeneralEmbargo)
                return true;
            return tradePolicies[p2.Index, p1.Index].GeneralEmbargo;
        }

        public bool Embargoed(Player p, Player target, TradeItem ti)
        {
            return tradePolicies[p.Index, target.Index].Embargoed(ti);
        }

        /// <summary>
        /// Returns -1 when p has never set a general embargo on target; because records are
        /// refreshed in place, the turn is the latest one.
        /// </summary>
        public int TurnEmbargoLastSet(Player p, Player target) // means p is embargoing target
        {
            EmbargoRecord er = embargoRecords.Find(x => x.Player == p && x.Target == target && x.Set);
            if (er != null)
                return er.Turn;
            return -1;
        }

        public int TurnEmbargoLastLifted(Player p, Player target)
        {
            EmbargoRecord er = embargoRecords.Find(x => x.Player == p && x.Target == target && !x.Set);
            if (er != null)
                return er.Turn;
            return -1;
        }

        /// <summary>
        /// Every player except target loses trust in target by the same amount, including players
        /// target has never met.
        /// </summary>
        internal void ReduceGlobalTrust(Player target, Feeling amount)
        {
            foreach (Player player in Game.players)
            {
                if (player != target)
                    player.AIPlayer.Relations.ReduceTrust(target, amount);
            }
        }

        /// <summary>
        /// Obligations are first gathered from both directions and cancelled afterwards, because
        /// CancelObligation removes from the same list that ObligationsTo is enumerating.
        /// </summary>
        void CancelObligationsForWar(Player p1, Player p2)
        {
            List<ObligationBase> toRemove = new List<ObligationBase>();
            foreach (ObligationBase ob in ObligationsTo(p1, p2))
            {
                if (ob.CancelIfAtWar())
                    toRemove.Add(ob);
            }
            foreach (ObligationBase ob in ObligationsTo(p2, p1))
            {
                if (ob.CancelIfAtWar())
                    toRemove.Add(ob);
            }
            foreach (ObligationBase ob in toRemove)
            {
                CancelObligation(ob);
            }
        }

        void TriggerDeclarationsOfWarByAllies(Player attacker, Player target) // attacker has already been marked as at war with target here
        {
            List<Player> alliedPlayers = new List<Player>();

            // need to gather all defensive allies before doing any deceleration of wars because once at war with one, that could remove other obligations 
            foreach (ObligationBase ob in obligations)
            {
                if (ob.GetType() == typeof(ObligationDefensiveAlliance) && ob.Receiver == target)
                    alliedPlayers.Add(ob.Giver);
            }
            // Allies already at war with the attacker are skipped. AI allies in single-player
            // games decide at once, while human players and all players in multiplayer get a
            // PMHonorDefensiveAlliance message to decide later.
            foreach (Player player in alliedPlayers)
            {
                if (!AtWar(player, attacker))
                {
                    if (player.AI && !Game.MultiPlayer)
                    {
                        bool attack = player.AIPlayer.Relations.HonorDefensiveAlliance(attacker, target);
                        if (attack)
                        {
                            // This DeclareWar has no location, so it is not a surprise attack and
                            // may in turn call in the attacker's own defensive allies against this
                            // ally.
                            DeclareWar(player, attacker, null, WarRecord.Reason.DefensiveAlliance);
                            // The ally's new war record is linked to the target's war with the
                            // attacker through SetPrimaryWar.
                            WarRecord wr = GetWarRecord(target, attacker);
                            if (wr != null)
                            {
                                WarRecord wr2 = GetWarRecord(player, attacker);
                                if (wr2 != null)
                                    wr2.SetPrimaryWar(wr);
                            }
                            if (target.Human)
                            {
                                string message1 = string.Format(StringDB.LOC[1087], player.FullNameHas, attacker.ShortName);
                                target.AddPlayerMessage(new PMDiplomaticNotification(StringDB.LOC[1088], message1));
                                Game.MainGamePanel.UpdateListViewContents(false);
                            }
                            string message2 = string.Format(StringDB.LOC[1089], player.FullName, target.FullName);
                            attacker.AddPlayerMessage(new PMDiplomaticNotification(StringDB.LOC[1090], message2));

                            string message3 = string.Format(StringDB.LOC[1091], player.FullNameHas, attacker.ShortName, target.FullName);
                            InformOtherParties(player, attacker, message3);
                        }
                        else
                        {
                            if (target.Human)
                            {
                                string message1 = string.Format(StringDB.LOC[1092], player.FullNameHas, attacker.ShortName);
                                target.AddPlayerMessage(new PMDiplomaticNotification(StringDB.LOC[1093], message1));
                                Game.MainGamePanel.UpdateListViewContents(false);
                            }
                            target.AIPlayer.Relations.DefensiveAllianceNotHonoured(player, attacker);
                        }
                    }
                    else
                    {
                        player.AddPlayerMessage(new PMHonorDefensiveAlliance(player, attacker, target));
                        Game.MainGamePanel.UpdateListViewContents(false);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds every active list from scratch. An opponent is kept while its war record shows
        /// a battle within the last 10 turns or the war began within the last 5. Example: war
        /// started turn 20, last battle turn 22: at turn 30 it is kept (8 ≤ 10), and at turn 33 it
        /// is dropped (11 &gt; 10 and 13 &gt; 5).
        /// </summary>
        void UpdateActiveEnemyLists()
        {
            int currentTurn = Game.CurrentTurn;
            foreach (List<Player> list in activeEnemyLists)
                list.Clear();

            foreach (WarRecord wr in ActiveWarRecords)
            {
                if (currentTurn - wr.LastBattleTurn <= 10 || currentTurn - wr.StartTurn <= 5)
                {
                    // Each record adds only its own player's entry; the other side is covered by
                    // that side's own record.
                    activeEnemyLists[wr.Player.Index].Add(wr.Opponent);
                }
            }
        }

        /// <summary>
        /// Runs after loading: it fills in lists that come back null and recreates the
        /// non-serialized active enemy lists, sized from Game.players.
        /// </summary>
        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            if (ActiveWarRecords == null)
                ActiveWarRecords = new List<WarRecord>();
            if (InactiveWarRecords == null)
                InactiveWarRecords = new List<WarRecord>();
            // Game.players must already be loaded when this runs, because both the array size and
            // UpdateActiveEnemyLists rely on it.
            activeEnemyLists = new List<Player>[Game.players.Count];
            for (int i = 0; i < Game.players.Count; i++)
            {
                activeEnemyLists[i] = new List<Player>();
            }
            UpdateActiveEnemyLists();
            if (embargoRecords == null)
                embargoRecords = new List<EmbargoRecord>();
        }
    }
}

using System;

using Cydato;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.Diplomacy;

namespace Armada2526.CampaignAI
{
    /// <summary>
    /// Serialized with the AI state; holds one AI player's feelings toward a single target player.
    /// </summary>
    [Serializable]
    class Relationship
    {
        double _trust;
        double _likes;

        AIPlayer aiPlayer;
        RelationshipManager relations;
               
        public Relationship(AIPlayer owner, Player target)
        {
            aiPlayer = owner;
            relations = aiPlayer.Relations;

            Player = owner.Player;
            Target = target;
            Reset();
        }

        public Player Target { get; private set; } // target of this AI's expressed feelings
        public Player Player { get; private set; }

        public double Trust // amount of trust this player has in the target, between -1 and 1
        {
            get { return _trust; }
            // Clamped, so repeated adjustments saturate at -1 or 1 instead of accumulating.
            set { _trust = Utils.Clamp(value, -1, 1); }
        }

        public double Likes // amount of affection this player feels for the other, between -1 and 1
        {
            get { return _likes; }
            set { _likes = Utils.Clamp(value, -1, 1); }
        }

        public DiplomaticStance Stance { get; set; }

        public int LastFavourTurn { get; set; }

        public bool WantsPeace
        {
            get
            {
                // Only these three stances count as seeking an end to hostilities.
                return Stance == DiplomaticStance.OfferEqualPeace || Stance == DiplomaticStance.OfferTerms || Stance == DiplomaticStance.SeekTerms;
            }
        }

        public bool HasEverContacted { get; set; }

        public void AdjustLiking(double amount)
        {
            Likes += amount;
        }

        public void AdjustLiking(Feeling amount, bool subtract)
        {
            // Feeling sizes map to fixed steps; an unlisted value gives 0 and leaves the score
            // unchanged.
            double val = LikesToValue(amount);

            if (subtract)
                val = -val;

            AdjustLiking(val);
        }

        public void AdjustTrust(double amount)
        {
            Trust += amount;
        }

        public void AdjustTrust(Feeling amount, bool subtract)
        {
            // Trust uses the same scale as liking.
            double val = LikesToValue(amount);

            if (subtract)
                val = -val;

            AdjustTrust(val);
        }

        public void Reset()
        {
            Stance = DiplomaticStance.Neutral;

            // The higher xenophobia level of the two players decides the starting penalty.
            int xenophobic = Target.Capabilities.CapabilityLevel(CapabilityType.Xenophobic);
            int myXenophobic = Player.Capabilities.CapabilityLevel(CapabilityType.Xenophobic);

            // Reset subtracts from current values, so calling it again on the same object deepens
            // the penalty.
            if (myXenophobic > xenophobic)
            {
                xenophobic = myXenophobic;
            }

            if (xenophobic == 3)
            {
                // extreme xeno - auto big penalty
                Likes -= 0.5;
                Trust -= 0.5;
            }
            else
            {
                // A negative level skips the penalty; e.g. level 1 against another race gives (1 +
                // 2) * 0.1 = 0.3 off both scores.
                if (Player.Race != Target.Race && xenophobic >= 0)
                {
                    // different race and we're not IndifferentAlien
                    Likes -= (xenophobic + 2) * 0.1;
                    Trust -= (xenophobic + 2) * 0.1;
                }
            }
        }

        public static double LikesToValue(Feeling amount)
        {
            switch (amount)
            {
                case Feeling.VSmall:
                    return 0.05;
                case Feeling.Small:
                    return 0.1;
                case Feeling.Medium:
                    return 0.2;
                case Feeling.Large:
                    return 0.35;
                case Feeling.Huge:
                    return 0.6;
            }
            return 0;
        }

        public enum DiplomaticStance
        {
            ContinueWar,
            OfferTerms,     // propose truce or pact - send this first, escalate to the one below because we want this
            OfferEqualPeace,
            SeekTerms,      // don't end war but try a ceasefire or truce
            Attack,
            PrepareToAttack, // shadow them with forces but no war - precursor to attack
            Weaken, // bad relations
            Support, // good
            ImproveRelations, // bad to neutral
            Neutral,
            Crush, // like Attack but need more aggression before starting a war

            Num
        };
    }
}

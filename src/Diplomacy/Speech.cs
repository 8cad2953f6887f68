using Armada2526.CoreGame;

namespace Armada2526.Diplomacy
{
	/// <summary>This class is used by Armada to render the text on the UI that says what the player and the AI are saying to each other in the course 
	/// of negotiation.
	/// Also any other strings that have to do with negotiation, for example the reasons that may be given for accepting or refusing an offer are in this class.
	/// Most functions are just a switch statement that returns one of a number of strings, the strings being chosen to reflect the mood and character of
	/// the AI, according to the enum parameter given.
	/// All text is localized here</summary>
	static class Speech
	{
        /// <summary>defines general reasons that may be given by an AI for refusing or accepting an offer.
        /// Will be displayed if no more specific hint applies</summary>
        public enum Hint
        {
            None, 
            Favor,
            Threat, 
            Ultimatum,
            VeryFriendly,
            Friendly,
            Unfriendly,
            VeryUnfriendly, 
            Distrust, 
            Insulted,
            NoTrustThreat,
            CantHurtUs, 
            NoValue,
            DontWantToBeConstrained, 
        };

        /// <summary>A number of preset conversation response topics. When the AI is giving random
        /// conversation this is the topic that it is choosing to say something about</summary>
        public enum Opinion
        {
			NotSaying, NeverMet, AtWar, BitterEnemy, AttackSoon, AttackWhenStrongEnough, FearWillAttack, Weaken, Supporting,
			StronglyDislike, Allies, StronglyDistrust, SlightlyDistrust, SlightlyDislike, WePromisedNoAttack, TheyPromisedNoAttack,
			StronglyLike, SlightlyLike, SlightlyTrust, NoOpinion 
		};

        /// <summary>
        /// This is provides to the UI for a human player non-interactive commentary of what
        /// they are themselves sending to an AI.
        /// </summary>
        /// <param name="p">The AI player</param>
        /// <param name="status">what type of negotiation reply that the human is sending</param>
        /// <param name="offerStyle">a combination of the status and the trade list, when the status is Demand
        ///     or Offer this is more specifically Threat, Favour, Ultimatum, or a plain offer</param>
        /// <returns></returns>
		public static string GetSendText(Player p, Negotiation.StatusType status, Negotiation.OfferStyleType offerStyle)
		{
			//this function is for giving human player commentary of what the player is saying to the other player
			switch (status)
			{
				case Negotiation.StatusType.AskingForOffer:
					return Cydato.StringDB.LOC[1425];
				case Negotiation.StatusType.AskingOpinion:
					return Cydato.StringDB.LOC[1426];
				case Negotiation.StatusType.AskingPrice:
					return Cydato.StringDB.LOC[1427];
				case Negotiation.StatusType.Demand:
					// Demand and Trade share the same offer-style split; both fall back to the
					// same line for any style not listed.
					switch (offerStyle)
					{
						case Negotiation.OfferStyleType.Normal:
							return Cydato.StringDB.LOC[1428];
						case Negotiation.OfferStyleType.Favor:
							return Cydato.StringDB.LOC[1429];
						case Negotiation.OfferStyleType.Threat:
							return Cydato.StringDB.LOC[1430];
						case Negotiation.OfferStyleType.Ultimatum:
							return Cydato.StringDB.LOC[1431];
						default:
							return Cydato.StringDB.LOC[1432];
					}
				case Negotiation.StatusType.Gift:
					return Cydato.StringDB.LOC[1433];
				case Negotiation.StatusType.Trade:
					switch (offerStyle)
					{
						case Negotiation.OfferStyleType.Normal:
							return Cydato.StringDB.LOC[1434];
						case Negotiation.OfferStyleType.Favor:
							return Cydato.StringDB.LOC[1435];
						case Negotiation.OfferStyleType.Threat:
							return Cydato.StringDB.LOC[1436];
						case Negotiation.OfferStyleType.Ultimatum:
							return Cydato.StringDB.LOC[1437];
						default:
							return Cydato.StringDB.LOC[1432];
					}
                // An uninitialized negotiation yields an empty string rather than a localized
                // line, so callers can show nothing.
                case Negotiation.StatusType.Unititialized:
                    return "";
			}
			// Reached only for statuses not listed above; it is a generic fallback line shared by
			// every unhandled status.
			return Cydato.StringDB.LOC[1438];
		}
		
		/// <summary>
		/// Commentary for the human's own closing move; offerStyle and p are accepted but only the
		/// response picks the line, and any response other than Accept or Decline gets the generic
		/// closing text.
		/// </summary>
		public static string GetPlayerEndsNeg(Player p, Response.ResponseType response, Negotiation.OfferStyleType offerStyle)
		{
			switch (response)
			{
				case Response.ResponseType.Accept:
					return Cydato.StringDB.LOC[1439];
				case Response.ResponseType.Decline:
					return Cydato.StringDB.LOC[1440];
				default:
					return Cydato.StringDB.LOC[1441];
			}
		}

        /// <summary>
        /// Return the text that a player (AI) will respond to another player with 
        /// when it is ending the negotiation dialog
        /// </summary>
        /// <param name="p"></param>
        /// <param name="response"></param>
        /// <param name="offerStyle"></param>
        /// <returns></returns>
        public static string GetAIEndsNeg(Player p, Response.ResponseType response, Negotiation.OfferStyleType offerStyle)
		{
			// Accept and Decline each pick a line by offer style; any other response returns an
			// empty string.
			if (response == Response.ResponseType.Accept)
			{
				switch (offerStyle)
				{
					case Negotiation.OfferStyleType.Favor:
						return Cydato.StringDB.LOC[1442];
					case Negotiation.OfferStyleType.Normal:
						return Cydato.StringDB.LOC[1443];
					case Negotiation.OfferStyleType.Threat:
						return Cydato.StringDB.LOC[1444];
					case Negotiation.OfferStyleType.Ultimatum:
						return Cydato.StringDB.LOC[1445];
					// The default for an unlisted style on accept reuses the same generic closing
					// line as GetPlayerEndsNeg.
					default:
						return Cydato.StringDB.LOC[1441];
				}
			}
			else if (response == Response.ResponseType.Decline)
			{
				switch (offerStyle)
				{
					case Negotiation.OfferStyleType.Favor:
						return Cydato.StringDB.LOC[1446];
					case Negotiation.OfferStyleType.Normal:
						return Cydato.StringDB.LOC[1447];
					case Negotiation.OfferStyleType.Threat:
						return Cydato.StringDB.LOC[1448];
					case Negotiation.OfferStyleType.Ultimatum:
						return Cydato.StringDB.LOC[1449];
					default:
						return Cydato.StringDB.LOC[1450];
				}
			}
			return "";
		}

		/// <summary>
		/// Every hint currently produces the same counter-offer line.
		/// </summary>
		public static string GetCounterOfferText(Player p, Hint hint)
		{
			return Cydato.StringDB.LOC[1451];
		}

		public static string GetGreeting(Player p, Hint hint)
		{//AI starts the conversation

            // The checks run as separate ifs, so only the four mood hints get their own greeting;
            // every other hint, including None, falls through to the neutral greeting.
            if (hint == Hint.VeryFriendly)
            {
                return Cydato.StringDB.LOC[1452];
            }
            if (hint == Hint.Friendly)
            {
                return Cydato.StringDB.LOC[1453];
            }
            if (hint == Hint.Unfriendly)
            {
                return Cydato.StringDB.LOC[1454];
            }
            if (hint == Hint.VeryUnfriendly)
            {
                return Cydato.StringDB.LOC[1455];
            }
            else
            {
                return Cydato.StringDB.LOC[1456];
            }
		}

		public static string AcceptGift(Player p)
		{
			return Cydato.StringDB.LOC[1457];
		}

		public static string DeclineGift(Player p, Hint h)
		{
            if (h == Hint.Insulted)
            {
                return Cydato.StringDB.LOC[1458];
            }
            return Cydato.StringDB.LOC[1459];
		}

		public static string GivePrice(Player p)
		{
			return Cydato.StringDB.LOC[1460];
		}

		public static string DeclineGivePrice(Player p)
		{
			return Cydato.StringDB.LOC[1461];
		}

		public static string ImpossibleDemand(Player p)
		{
			return Cydato.StringDB.LOC[1462];
		}
		
		public static string AcceptOffer(Player p, Hint h)
		{
            if (h == Hint.Favor)
            {
                return Cydato.StringDB.LOC[1463];
            }
            return Cydato.StringDB.LOC[1464];
		}

		/// <summary>
		/// The order of checks decides the reason given; each hint matches at most one branch, and
		/// any hint not named here, such as None or Friendly, gets the general refusal.
		/// </summary>
		public static string DeclineOffer(Player p, Hint h)
		{
            if (h == Hint.Favor)
            {
                return Cydato.StringDB.LOC[1465];
            }
            if (h == Hint.NoTrustThreat)
            {
                return Cydato.StringDB.LOC[1466];
            }
            if (h == Hint.CantHurtUs)
            {
                return Cydato.StringDB.LOC[1467];
            }
            if (h == Hint.Threat)
            {
                return Cydato.StringDB.LOC[1468];
            }
            if (h == Hint.Ultimatum)
            {
                return Cydato.StringDB.LOC[1469];
            }
            if (h == Hint.NoValue)
            {
                return Cydato.StringDB.LOC[1470];
            }
            if (h == Hint.DontWantToBeConstrained)
            {
                return Cydato.StringDB.LOC[1471];
            }
            if (h == Hint.VeryUnfriendly)
            {
                return Cydato.StringDB.LOC[1472];
            }
            return Cydato.StringDB.LOC[1473];
		}

		public static string CounterOffer(Player p, Hint h)
		{
			if (h == Hint.Favor)
			{
				return Cydato.StringDB.LOC[1474];
			}
			return Cydato.StringDB.LOC[1475];
		}

		public static string NothingOfValue(Player p)
		{
			return Cydato.StringDB.LOC[1476];
		}

		public static string RespondToAskForOffer(Player p)
		{
			return Cydato.StringDB.LOC[1477];
		}

		public static string AcceptDemand(Player p, Hint h)
		{
			if (h == Hint.Favor)
			{
				return Cydato.StringDB.LOC[1478];
			}
			return Cydato.StringDB.LOC[1479];
		}

		/// <summary>
		/// Shares the reason lines of DeclineOffer for the first five hints so offers and demands
		/// read alike, but has its own general refusal and no line for NoValue,
		/// DontWantToBeConstrained or VeryUnfriendly.
		/// </summary>
		public static string DeclineDemand(Player p, Hint h)
		{
			if (h == Hint.Favor)
			{
				return Cydato.StringDB.LOC[1465];
			}
			if (h == Hint.NoTrustThreat)
			{
				return Cydato.StringDB.LOC[1466];
			}
			if (h == Hint.CantHurtUs)
			{
				return Cydato.StringDB.LOC[1467];
			}
			if (h == Hint.Threat)
			{
				return Cydato.StringDB.LOC[1468];
			}
			if (h == Hint.Ultimatum)
			{
				return Cydato.StringDB.LOC[1469];
			}
			return Cydato.StringDB.LOC[1480];
		}

		public static string CounterDemand(Player p, Hint h)
		{
			if (h == Hint.Favor)
			{
				return Cydato.StringDB.LOC[1481];
			}
			return Cydato.StringDB.LOC[1482];
		}

		/// <summary>
		/// Each Opinion member maps to its own line; the string indices do not follow the enum
		/// order, so adding a member needs both a new case and a new string.
		/// </summary>
		public static string GiveOpinion(Player p1, Player p2, Speech.Opinion opinion)
		{
			switch (opinion)
			{
				case Speech.Opinion.NotSaying:
					return Cydato.StringDB.LOC[1491];
				case Speech.Opinion.NeverMet:
					return Cydato.StringDB.LOC[1489];
				case Speech.Opinion.AtWar:
					return Cydato.StringDB.LOC[1486];
				case Speech.Opinion.BitterEnemy:
					return Cydato.StringDB.LOC[1487];
				case Speech.Opinion.AttackSoon:
					return Cydato.StringDB.LOC[1484];
				case Speech.Opinion.AttackWhenStrongEnough:
					return Cydato.StringDB.LOC[1485];
				case Speech.Opinion.FearWillAttack:
					return Cydato.StringDB.LOC[1488];
				case Speech.Opinion.Weaken:
					return Cydato.StringDB.LOC[1501];
				case Speech.Opinion.Supporting:
					return Cydato.StringDB.LOC[1499];
				case Speech.Opinion.StronglyDislike:
					return Cydato.StringDB.LOC[1496];
				case Speech.Opinion.Allies:
					return Cydato.StringDB.LOC[1483];
				case Speech.Opinion.StronglyDistrust:
					return Cydato.StringDB.LOC[1497];
				case Speech.Opinion.SlightlyDistrust:
					return Cydato.StringDB.LOC[1493];
				case Speech.Opinion.SlightlyDislike:
					return Cydato.StringDB.LOC[1492];
				case Speech.Opinion.WePromisedNoAttack:
					return Cydato.StringDB.LOC[1502];
				case Speech.Opinion.TheyPromisedNoAttack:
					return Cydato.StringDB.LOC[1500];
				case Speech.Opinion.StronglyLike:
					return Cydato.StringDB.LOC[1498];
				case Speech.Opinion.SlightlyLike:
					return Cydato.StringDB.LOC[1494];
				case Speech.Opinion.SlightlyTrust:
					return Cydato.StringDB.LOC[1495];
				case Speech.Opinion.NoOpinion:
					return Cydato.StringDB.LOC[1490];
				// Only reached for a value outside the declared Opinion members.
				default:
					return Cydato.StringDB.LOC[1503];
			}
		}
        ///<summary>
        ///General notice that this player has rejected you because there is a key item in the player's inventory and you
        ///did not include it in either side of the trade offer, because it is a key item the refusal is a guaranteed refusal 
        ///no matter the price</summary>
		internal static string KeyItemNotIncluded(Player player)
		{
			// Unlike the other refusals this takes no hint, since a missing key item means refusal
			// whatever else is offered.
			return Cydato.StringDB.LOC[1504];
		}
	}

}

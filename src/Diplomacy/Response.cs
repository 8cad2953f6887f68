using System;

namespace Armada2526.Diplomacy
{
	/// <summary>
	/// A player's answer to a Negotiation, with the line said. A counter carries the new offer in
	/// CounterOffer; an accept, decline or end has none.
	/// </summary>
	[Serializable]
	class Response
	{
		public enum ResponseType
		{
			Accept,
			Decline,
			Counter,
			End
		}

		public Response(ResponseType answer, string message)
		{
			Answer = answer;
			Message = message;
		}

		/// <summary>
		/// A counter answer: neg is the offer to be considered next.
		/// </summary>
		public Response(Negotiation neg, string message)
			: this(ResponseType.Counter, message)
		{
			CounterOffer = neg;
		}

		public ResponseType Answer { get; private set; }
		public string Message { get; private set; }
		public Negotiation CounterOffer { get; private set; }
	}
}

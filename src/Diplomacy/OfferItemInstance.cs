/*
 * Offer items for a diplomatic negotiation, where each class stands for one thing a giver hands to
 * a receiver. Each one supplies display Text, a tooltip built with MakeToolTip, a Compare against
 * another item, and usually an AllowedInOffer gate. Execute applies the item to the game when the
 * deal goes through. Items that point at colonies or ships keep the live reference as
 * NonSerialized and save only a tag. The getter looks the object up again on its first use after a
 * load. A defensive alliance depends on a non-aggression pact, either one already in force or one
 * in the same offer list.
 */
using System;
using System.Collections.Generic;
using Cydato;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.HelpAndAdvice;
using System.Runtime.Serialization;
using Armada2526.Diplomacy.UI;
using Armada2526.Sound;
using Armada2526.CampaignUI;
using Armada2526.SharedUI;
using Armada2526.Campaign;
using System.Windows.Forms;
using System.Drawing;

namespace Armada2526.Diplomacy
{
	/// <summary>
	/// An item we're defensively allied to another player
	/// Only get the obligation once we're allied
	/// </summary>
	[Serializable]
	class InstanceDefensiveAlliance : OfferItemInstance
	{
        /// <summary>
        /// Kept so that NumTurns can read the proposer, the listener and the offered items at any
        /// time after construction.
        /// </summary>
        Negotiation negotiation;

		public InstanceDefensiveAlliance(Player giver, Player receiver, Negotiation neg) : 
			base(giver, receiver)
		{
            negotiation = neg;
		}
		public override string Text
		{
			get
			{				
				return StringDB.LOC[1373];
			}
		}
		/// <summary>
		/// Builds one obligation in each direction, both lasting NumTurns, and links them as each
		/// other's reciprocal before registering both. The parties come from neg.Proposer and
		/// neg.Listener, not Giver and Receiver.
		/// </summary>
		public override void Execute(Negotiation neg)
		{
			int turns = NumTurns;			
			ObligationDefensiveAlliance o1 =
				new ObligationDefensiveAlliance(neg.Proposer, neg.Listener, turns, neg);
			ObligationDefensiveAlliance o2 =
				new ObligationDefensiveAlliance(neg.Listener, neg.Proposer, turns, neg);
			o1.RecipricalObligation = o2;
			o2.RecipricalObligation = o1;
			Game.Diplomacy.AddObligation(o1);
			Game.Diplomacy.AddObligation(o2);
			GameEventManager.DefencePact(neg.Proposer, neg.Listener);
		}
		public override bool MutualObligation
		{
			get
			{
				return true;
			}
		}
		/// <summary>
		/// Needs a non-aggression item in the offered list (exact type match) or an existing
		/// proposer-to-listener non-aggression obligation; only then are the base checks run.
		/// </summary>
		public override bool AllowedInOffer(Negotiation neg, bool isDemand)
		{
			bool found = false;
			found = neg.ItemsOffered.Exists(delegate(OfferItemInstance x) { return x.GetType() == typeof(InstanceNonAggression); });

			if (!found)
				found = Game.Diplomacy.GetObligationTo(neg.Proposer, neg.Listener, typeof(ObligationNonAggression)) != null;
			
			if (!found)
				return false;
			
			return base.AllowedInOffer(neg, isDemand);
		}
		/// <summary>
		/// Takes the larger of the turns left on an existing non-aggression obligation and the
		/// turns of a non-aggression item in this offer, or 0 if there is neither. For example, a
		/// pact with 5 turns left plus an offered pact of 10 turns gives 10.
		/// </summary>
		public int NumTurns
		{
			get
			{
				int turns = 0;
				ObligationBase o = Game.Diplomacy.GetObligationTo(negotiation.Proposer, negotiation.Listener, typeof(ObligationNonAggression));

				if (o != null)
					turns = (o as ObligationNonAggression).TurnsLeft;

				OfferItemInstance oi = negotiation.ItemsOffered.Find(delegate(OfferItemInstance x) { return x.GetType() == typeof(InstanceNonAggression); });
				if (oi != null)
				{
					int i = (oi as InstanceNonAggression).NumTurns;
					if (i > turns)
						turns = i;
				}

				return turns;
			}
		}
		/// <summary>
		/// The alliance carries no parameters of its own, so any two instances compare Equal.
		/// </summary>
		public override Comparison Compare(OfferItemInstance other)
		{
			if (other.GetType() != this.GetType())
				return Comparison.NEquiv;
			return Comparison.Equal;
		}
		protected override string GetToolTip()
		{
			return MakeToolTip(StringDB.LOC[1412], true);
		}
	}
	/// <summary>
	/// A colony we're giving up
	/// </summary>
	[Serializable]
	class InstanceGiveColony : OfferItemInstance
	{
		/// <summary>
		/// Only _colonyTag is saved. The getter looks the colony up again by tag after a load, and
		/// it may return null if no colony has that tag, which Text and Execute check for.
		/// </summary>
		[NonSerialized]
		Colony _colony;
		int _colonyTag;

		public InstanceGiveColony(Colony c, Player giver, Player receiver) : 
			base(giver, receiver)
		{
			Colony = c;
		}
		public Colony Colony
		{
			get 
			{
				if (_colony == null)
					_colony = Colony.FindColonyWithTag(_colonyTag);
				
				return _colony; 
			}
			// Reads UniqueTag from the value, so it needs a non-null colony.
			set 
			{ 
				_colony = value; 
				_colonyTag = _colony.UniqueTag;
			}
		}
		public override string Text
		{
			get
			{
				if (Colony == null)			
					return StringDB.LOC[1882];
				
				return Colony.Name + StringDB.LOC[1413] + Colony.TotalPopulation.ToString();
			}
		}
		/// <summary>
		/// Hands control to Receiver and sets RecentTransfer to 100. If the colony can no longer be
		/// found, it does nothing.
		/// </summary>
		public override void Execute(Negotiation neg)
		{
			if (Colony == null)			
				return;
			
			Colony.ControllingPlayer = Receiver;
			Colony.PoliticalFactors.RecentTransfer = 100;
			Star s = Colony.Star;
		}
		public override Comparison Compare(OfferItemInstance other)
		{
			if (other.GetType() != this.GetType())			
				return Comparison.NEquiv;
			// Equal only when both items refer to the same colony object.
			if ((other as InstanceGiveColony).Colony != Colony)
				return Comparison.NEquiv;
			return Comparison.Equal;
		}
		protected override string GetToolTip()
		{
			return MakeToolTip(StringDB.LOC[1414], false);
		}
	}
	/// <summary>
	/// A technology we're giving to the other player
	/// </summary>
	[Serializable]
	class InstanceGiveTechnology : OfferItemInstance
	{
		/// <summary>
		/// These UI fields are not saved. CreateControls rebuilds them both in the constructor and
		/// in OnDeserialized, so they exist on new and loaded instances alike.
		/// </summary>
		[NonSerialized]
		private ImageButton infoButton;

		[NonSerialized]
		List<Control> controls;
		[NonSerialized]
		Point infoButtonPos;
		[NonSerialized]
		Point textPos;
		[NonSerialized]
		int height;

		/// <summary>
		/// The reveal order is issued under Receiver when Receiver is the local human and Giver is
		/// not; otherwise it is issued under Giver. CreateControls must run last so the button
		/// exists.
		/// </summary>
		public InstanceGiveTechnology(TechnologyItem ti, Player giver, Player receiver) : 
			base(giver, receiver)
		{
			Item = ti;
			Giver.RevealTechItem(Item);
			Player offerer = Giver;
			if (Receiver.LocalHuman && !Giver.LocalHuman)
				offerer = Receiver;
			Order.AddRevealTechOrder(offerer, Giver, Item);
			CreateControls();
		}
		[OnDeserialized]
		void OnDeserialized(StreamingContext context)
		{
			CreateControls();
		}

		/// <summary>
		/// Reads the button, its offset, the text offset and the row height from the
		/// "InstanceGiveTechnology" panel descriptor, and hooks up the click handler. The Controls
		/// list holds only the info button.
		/// </summary>
		void CreateControls()
		{
			PanelDescriptor pd = PanelDescriptor.GetDescriptor("InstanceGiveTechnology");

			infoButton = pd.CreateButton("InfoButton");
			infoButtonPos = pd.GetPoint("InfoButtonPos");
			infoButton.ToolTipText = StringDB.LOC[1684];
			infoButton.Click += new EventHandler(infoButton_Click);

			controls = new List<Control>();
			controls.Add(infoButton);

			textPos = pd.GetPoint("TextPos");
			height = pd.Size.Height;
		}
		public TechnologyItem Item
		{
			get;
			private set;
		}
		public override string Text
		{
			get
			{
				return string.Format(StringDB.LOC[1415], Item.Name);
			}
		}
		public override void Execute(Negotiation neg)
		{
			Receiver.AddTechnology(Item, Player.InventionRecord.InventionMethod.Traded);
		}
		public override Comparison Compare(OfferItemInstance other)
		{
			if (other.GetType() != this.GetType())
				return Comparison.NEquiv;
			if ((other as InstanceGiveTechnology).Item != Item)
				return Comparison.NEquiv;
			return Comparison.Equal;
		}
		protected override string GetToolTip()
		{
			return MakeToolTip(StringDB.LOC[1416], false);
		}

		/// <summary>
		/// A tech with no military item opens a modal NewTechDialog, which is disposed after it
		/// closes. Otherwise the ship viewer opens with the UI player's capabilities. Exceptions
		/// from either view are caught and not rethrown.
		/// </summary>
		private void infoButton_Click(object sender, EventArgs e)
		{
			Sound2D.PlayUI("DefaultOpenPanel");
			try
			{
				if (Item.MilitaryItem == null)
				{
					NewTechDialog dialog = new NewTechDialog(Item);
					dialog.ShowDialog();
					dialog.Dispose();
				}
				else
				{
					ShipViewerPanel.Show(Item.MilitaryItem, Game.UIPlayer.Capabilities);
				}
			}
			catch
			{
			}

		}

		#region ISupportTwoColumn Members

		public override IEnumerable<Control> Controls
		{
			get { return controls; }
		}
		/// <summary>
		/// infoButtonPos is relative to the row, so it is offset by r.Location. For example,
		/// (200,4) inside a row at (10,50) puts the button at (210,54).
		/// </summary>
		public override void PositionControls(Rectangle r)
		{
			base.PositionControls(r);
			Point pos = infoButtonPos;
			pos.Offset(r.Location);
			infoButton.Location = pos;
		}

		#endregion

		#region ISupportTwoColumn Members


		public override int Height
		{
			get { return height; }
		}

		/// <summary>
		/// Shifts the rectangle by textPos and shrinks it by the same amount so that it still ends
		/// where r ends. For example, r (0,0,300,40) with textPos (24,6) becomes (24,6,276,34).
		/// </summary>
		public override void Paint(Graphics g, Rectangle r)
		{
			Rectangle rr = r;
			rr.Offset(textPos);
			rr.Width -= textPos.X;
			rr.Height -= textPos.Y;
			base.Paint(g, rr);
		}

		#endregion
	}

	/// <summary>
	/// A building constructed on a colony of the giving player
	/// </summary>
	[Serializable]
	class InstanceBuildBuilding : OfferItemInstance
	{
		[NonSerialized]
		Colony _colony;
		int _colonyTag;

		public InstanceBuildBuilding(FacilityType ft, Colony col, Player giver, Player receiver) : 
			base(giver, receiver)
		{
			BuildingType = ft;
			Colony = col;
		}

		public FacilityType BuildingType { get; private set; }

		/// <summary>
		/// Same lazy tag lookup as in InstanceGiveColony. The setter needs a non-null colony.
		/// </summary>
		public Colony Colony
		{
			get 
			{
				if (_colony == null)
					_colony = Colony.FindColonyWithTag(_colonyTag);
				
				return _colony; 
			}
			set 
			{ 
				_colony = value; 
				_colonyTag = _colony.UniqueTag;
			}
		}
		public override string Text
		{
			get
			{				
				if (Colony == null)
					return StringDB.LOC[1882];

				return string.Format(StringDB.LOC[1417], BuildingType.Name, Colony.Name);
			}
		}
		/// <summary>
		/// Adds the facility only if the colony has no facility of this type already owned by
		/// Receiver. The new facility belongs to Receiver, and Receiver pays its construction cost.
		/// The UI player is then told through the advisor if they control the colony or are the
		/// receiver.
		/// </summary>
		public override void Execute(Negotiation neg)
		{
			if (Colony == null)			
				return;
			
			if (!Colony.Facilities.Exists(delegate(Facility f) { return f.Owner == Receiver && f.FacilityType == BuildingType; }))
			{
				Colony.AddFacility(BuildingType, Receiver);
				Receiver.SpendMoney(ExpenseSummary.Category.FacilityProduction, BuildingType.ConstructionCost);

				if (Colony.ControllingPlayer == Game.UIPlayer)
					Advisor.ForeignBuildingCreated(Colony, BuildingType);
				else if (Receiver == Game.UIPlayer)
					Advisor.CreatedForeignBuilding(Colony, BuildingType);
			}
		}
		/// <summary>
		/// Giver must control the colony, and the colony must have fewer than 16 facilities.
		/// </summary>
		public override bool AllowedInOffer(Negotiation neg, bool isDemand)
		{
			if (Colony == null || Giver != Colony.ControllingPlayer)
				return false;
			if (Colony.Facilities.Count >= 16)
				return false;
			return base.AllowedInOffer(neg, isDemand);
		}
		public override bool MutualObligation
		{
			get
			{
				return true;
			}
		}
		public override Comparison Compare(OfferItemInstance other)
		{
			if (other.GetType() != this.GetType())			
				return Comparison.NEquiv;
			if ((other as InstanceBuildBuilding).Colony != Colony)
				return Comparison.NEquiv;
			if ((other as InstanceBuildBuilding).BuildingType != BuildingType)
				return Comparison.NEquiv;
			return Comparison.Equal;
		}
		/// <summary>
		/// The tooltip wording depends on whether the UI player is the one building.
		/// </summary>
		protected override string GetToolTip()
		{
			if (Giver == Game.UIPlayer)
				return MakeToolTip(StringDB.LOC[1418], false);
			return MakeToolTip(StringDB.LOC[1419], false);
		}
	}
	/// <summary>
	/// Ships we're giving
	/// </summary>
	[Serializable]
	class InstanceGiveShips : OfferItemInstance
	{
        /// <summary>
        /// Only the ship order tags are saved. The getter rebuilds the list on first access and
        /// drops destroyed ships and ships Giver no longer controls, so after a load the list can
        /// be shorter than the one first given.
        /// </summary>
        [NonSerialized]
		List<Ship> _ships;
		List<int> _shipIndices;
		public SPos Pos;

		public InstanceGiveShips(List<Ship> ships, SPos pos, Player giver, Player receiver) :
			base(giver, receiver)
		{
			Ships = ships;
			Pos = pos;
		}		
		public List<Ship> Ships
		{
			get
			{
				if (_ships == null)
				{
					_ships = new List<Ship>();

					Ship s;
					foreach (int i in _shipIndices)
					{
						s = Ship.GetFromOrderTag(i);
						if (!s.Destroyed && s.ControlPlayer == Giver)
							_ships.Add(s);			
					}
				}
				return _ships; 
			}
			// Records an order tag for each ship in the new list.
			set
			{
				_ships = value;
				_shipIndices = new List<int>(_ships.Count);
				foreach (Ship s in Ships)
					_shipIndices.Add(s.GetOrderTag());
			}
		}
		/// <summary>
		/// One ship gives "1 " plus the type name. Several ships of one type give the count plus
		/// the plural name. Mixed types give the count plus a generic string. A location suffix, as
		/// the UI player names Pos, is then appended. For example, three ships of the same type
		/// read "3 " followed by the plural.
		/// </summary>
		public override string Text
		{
			get
			{
				string s;
				if (Ships.Count == 1)
				{
					s = "1 " + Ships[0].Type.Name;
				}
				else
				{
					int i = Utils.Group(Ships, delegate(Ship x, Ship y) { return x.Type == y.Type; }).Count;
					if (i == 1)
					{
						int i1 = Ships.Count;
						s = i1.ToString() + " " + Ships[0].Type.Plural;
					}
					else
					{
						s = Ships.Count + StringDB.LOC[1420];
					}
				}

				s += StringDB.LOC[1421] + Game.UIPlayer.NameForLocation(this.Pos);

				return s;
			}
		}
		/// <summary>
		/// Each ship is checked again because it may have been destroyed or lost since the offer
		/// was made. Trade routes are recalculated only if at least one trade ship changed hands.
		/// </summary>
		public override void Execute(Negotiation neg)
		{
			bool tradeshipsTransferred = false;
			foreach (Ship s in Ships)
			{
				if (!s.Destroyed && s.ControlPlayer == Giver)
				{
					s.ChangeControllingPlayer(Receiver);
					s.OwningPlayer = Receiver;
					if (s.Type.Has(CoreTypes.CapabilityType.TradeShip))
						tradeshipsTransferred = true;
				}
			}
			if (tradeshipsTransferred)
			{
				Trade.RecalcDirtyRoutes();
				Game.MainGamePanel.sMapViewer.RefreshTradeRoutes();
			}
		}
		public override bool AllowedInOffer(Negotiation neg, bool isDemand)
		{
			//prevent two of these in the same location on the same side
			List<OfferItemInstance> items = isDemand ? neg.ItemsDemanded : neg.ItemsOffered;
			if (items.Exists(delegate (OfferItemInstance x) { return x is InstanceGiveShips && (x as InstanceGiveShips).Pos == this.Pos; }))
				return false;
			return base.AllowedInOffer(neg, isDemand);
		}
		/// <summary>
		/// The editor works in demand mode when the listener is the one giving the ships.
		/// </summary>
		public override ItemEditorDlgBase GetEditorInstance(Negotiation neg)
		{
			bool demand = neg.Listener == Giver;
			return new EditorGiveShips(neg, demand, Pos, Ships);
		}
		/// <summary>
		/// Both items must be at the same Pos. If every ship here is in the other list, the result
		/// is Equal when the counts match and Less otherwise. If instead every ship in the other
		/// list is here, the result is Greater or Equal in the same way; anything else is NEquiv.
		/// For example, {A,B} against {A,B,C} gives Less.
		/// </summary>
		public override Comparison Compare(OfferItemInstance other)
		{
			if (other.GetType() != this.GetType())			
				return Comparison.NEquiv;
			if ((other as InstanceGiveShips).Pos != Pos)
				return Comparison.NEquiv;
			List<Ship> checkList = (other as InstanceGiveShips).Ships;
			bool equal = true;
			foreach (Ship s in this.Ships)
			{
				if (!checkList.Contains(s))		
				{
					equal = false;
					break;
				}
			}
			if (equal)
			{
				if (this.Ships.Count == checkList.Count)
					return Comparison.Equal;
				return Comparison.Less;
			}

			equal = true;
			foreach (Ship s in checkList)
			{
				if (!this.Ships.Contains(s))
				{
					equal = false;
					break;
				}
			}
			if (equal)
			{
				if (this.Ships.Count == checkList.Count)
					return Comparison.Equal;
				return Comparison.Greater;
			}
			return Comparison.NEquiv;
		}
		/// <summary>
		/// Builds one line per group of ships with the same type and cargo, as "count: name",
		/// followed by the cargo when it is not null.
		/// </summary>
		protected override string GetToolTip()
		{
			string st = StringDB.LOC[1422];
			List<List<Ship>> ts = Utils.Group(Ships, delegate(Ship x, Ship y) { return x.Type == y.Type && ((x.Cargo == null) || x.Cargo.Equals(y.Cargo)); });
			string s;
			foreach (List<Ship> l in ts)
			{
				s = l.Count + ": " + (l.Count == 1 ? l[0].Type.Name : l[0].Type.Plural);
				if (l[0].Cargo != null)
					s += " " + l[0].Cargo.ToString();
				st += s + "\n";
			}			
			return MakeToolTip(st, true);
		}
	}
}

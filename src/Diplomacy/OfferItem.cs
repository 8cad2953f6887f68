/*
 * Builds the list entries a player can pick from when composing a diplomatic offer or demand, and
 * decides whether each entry may be added to a Negotiation. Every entry derives from
 * OfferItemBase. The base sets who gives and who receives from the demand flag, paints the entry's
 * text, and applies the shared add rules in Enable. Subclasses supply the text, the instance type
 * used for duplicate checks, and either a direct GetItemInstance or an editor dialog.
 * GetInstanceFromEditor is the single entry point that turns a picked entry into an
 * OfferItemInstance, or null when nothing is produced.
 */
using System;
using System.Collections.Generic;
using Cydato.Forms;
using System.Drawing;
using System.Windows.Forms;

using Armada2526.CoreGame;
using Armada2526.SharedUI;
using static Armada2526.SharedUI.CommonUI;
using StringDB = Cydato.StringDB;
using Armada2526.Diplomacy.UI;

namespace Armada2526.Diplomacy
{
	abstract class OfferItemBase : IViewableListItem
	{
		/// <summary>
		/// The styles are static, so every offer entry shares them; the first constructor call
		/// loads them.
		/// </summary>
		protected static TextStyle normalStyle;
		protected static TextStyle hiStyle;
		protected static TextStyle disabledStyle;

		public OfferItemBase( Negotiation neg, bool isDemand )
		{
			// Loads all three styles on first use; later items skip the lookup.
			if( normalStyle == null )
			{
				normalStyle = CommonUI.GetTextStyle( "DipOfferItem" );
				hiStyle = CommonUI.GetTextStyle( "DipOfferItemHighlighted" );
				disabledStyle = CommonUI.GetTextStyle( "DipOfferItemDisabled" );
			}

			this.Negotiation = neg;
			this.IsDemand = isDemand;

			// A demand means the listener hands something to the proposer; an offer runs the other
			// way.
			if( isDemand )
			{
				this.Giver = neg.Listener;
				this.Receiver = neg.Proposer;
			}
			else
			{
				this.Giver = neg.Proposer;
				this.Receiver = neg.Listener;
			}

		}

		#region IViewableListItem Members

		/// <summary>
		/// Each entry is one text line tall, measured with the normal font whatever style is used
		/// to draw it.
		/// </summary>
		public int Height
		{
			get { return normalStyle.font.Height; }
		}

		/// <summary>
		/// The entry has no child controls, so PositionControls has nothing to lay out.
		/// </summary>
		public System.Collections.Generic.IEnumerable<Control> Controls
		{
			get { return null; }
		}

		public void PositionControls(Rectangle r)
		{
			
		}

		public void Paint(Graphics g, Rectangle r)
		{
			// The disabled style wins over highlighting, so a disabled entry never shows as
			// highlighted.
			if( Enabled )
			{
				if( Highlighted )
				{
					g.DrawString( Text, hiStyle.font, hiStyle.brush, new Point( r.X, r.Y ) );
				}
				else
				{
					g.DrawString( Text, normalStyle.font, normalStyle.brush, new Point( r.X, r.Y ) );
				}
			}
			else
			{
				g.DrawString( Text, disabledStyle.font, disabledStyle.brush, new Point( r.X, r.Y ) );
			}
		}

		#endregion

		public abstract string Text { get; }
		public abstract string ToolTipText { get; }

		public Negotiation Negotiation { get; private set; }

		public bool Highlighted { get; set; }
		public bool Enabled { get; set; }

		public Player Giver { get; private set; }
		public Player Receiver { get; private set; }

		public bool IsDemand { get; private set; }

		/// <summary>
		/// gets an OfferItemInstance to add to the Negotiation
		/// </summary>
		/// <returns>an OfferItemInstance or null if failed</returns>
		public virtual OfferItemInstance GetItemInstance()
		{
			return null;
		}

		/// <summary>
		/// if editing is available runs the editor whose sub type it's for and returns the resulting item
		/// instance or null if cancelled
		/// </summary>
		/// <returns></returns>
		public OfferItemInstance GetInstanceFromEditor()
		{
			OfferItemInstance i = null;
			// The editor choice decides the path: an item with no editor builds its instance
			// directly, and one with an editor asks the user.
			ItemEditorDlgBase ledlg = GetEditorInstance();

			if (ledlg == null)
			{
				return GetItemInstance();
			}

			// Shown modally, so the result is only read once the user closes the dialog.
			DialogResult dr = ledlg.ShowDialog();

			if(dr == DialogResult.OK)
			{
				// Only OK produces an instance; Cancel or any other result leaves i null.
				i = ledlg.GetItemInstance();				
			}

			// The dialog is disposed here on every path that showed it.
			ledlg.Dispose();

			return i;
		}

		/// <summary>
		/// returns true if this an opinion
		/// </summary>
		/// <returns></returns>
		public virtual bool IsOpinion()
		{
			return false;
		}

		/// <summary>
		/// enables or disables editing
		/// based on neg
		/// </summary>
		public virtual bool Enable( Negotiation neg, bool asDemand )
		{
			 
			 // When the two sides are at war, an item that cannot normally be offered at war is
			 // allowed only if a make-peace item already sits on either side; otherwise it is
			 // refused.
			 if( Game.Diplomacy.AtWar( neg.Listener, neg.Proposer ) && !CanOfferWhileAtWar( neg ) )
			 {
				 // Checks to add the peace treaty option, all else is invalid when at war.
				 if (neg.ItemsDemanded.Exists(delegate(OfferItemInstance x) { return x.GetType() == typeof(InstanceMakePeace); })
					|| neg.ItemsOffered.Exists(delegate(OfferItemInstance x) { return x.GetType() == typeof(InstanceMakePeace); })
					)
				{
				}
				else
				{
					return false;
				}
			 
			 }

			// cannot add these items
			// other opinions already added
			// we aren't an opinion but opinions already added
			foreach( OfferItemInstance i in neg.ItemsDemanded )
			{
				if (i.IsOpinion() )
				{
					return false;
				}
			}

			foreach( OfferItemInstance i in neg.ItemsOffered )
			{
				if (i.IsOpinion())
				{
					return false;
				}
			}

			// An opinion can only be added to an empty negotiation.
			if( IsOpinion() )
			{
				if (neg.ItemsOffered.Count > 0 || neg.ItemsDemanded.Count > 0)
				{
					return false;
				}
			}

			Predicate<OfferItemInstance> samePredicate;
			// Matches on exact runtime type against InstanceType, so subclasses of that instance
			// type do not count as the same.
			samePredicate = delegate(OfferItemInstance x) { return x.GetType() == InstanceType; };

			// Items not allowed on both sides are refused when the same type is already on the
			// opposite side. When only one is allowed, they are also refused when it is already on
			// the requested side.
			if( !AllowedOnBothSides )
			{
				if( asDemand )
				{
					if (neg.ItemsOffered.Exists(samePredicate))
					{
						return false;
					}

					if( !AllowMoreThanOne )
					{
						if (neg.ItemsDemanded.Exists(samePredicate))
						{
							return false;
						}
					}
				}
				else
				{
					if (neg.ItemsDemanded.Exists(samePredicate))
					{
						return false;
					}

					if( !AllowMoreThanOne )
					{
						if (neg.ItemsOffered.Exists(samePredicate))
						{
							return false;
						}
					}
				}
			}
			else
			{
				// Items allowed on both sides only check their own side, and they pick that side
				// from the entry's IsDemand rather than from asDemand. For example, with a
				// map-info item already offered, a second map-info offer is refused but a map-info
				// demand is still allowed.
				if( !AllowMoreThanOne )
				{
					if( IsDemand )
					{
						if (neg.ItemsDemanded.Exists(samePredicate))
						{
							return false;
						}
					}
					else
					{
						if (neg.ItemsOffered.Exists(samePredicate))
						{
							return false;
						}
					}
				}
			}


			return true;
		}

		/// <summary>
		/// Defaults: one per negotiation and one side only; subclasses override these to relax the
		/// duplicate rules in Enable.
		/// </summary>
		protected virtual bool AllowedOnBothSides { get { return false; } }
		protected virtual bool AllowMoreThanOne { get { return false; } }

		/// <summary>
		/// The runtime type Enable compares against the negotiation's existing items.
		/// </summary>
		protected abstract Type InstanceType { get; }

		/// <summary>
		/// returns an ItemEditor if this item uses one
		/// or null if none
		/// </summary>
		/// <returns></returns>
		protected virtual ItemEditorDlgBase GetEditorInstance()
		{
			return null;
		}

		/// <summary>
		/// returns true if we can normally offer this InstanceType if at war
		/// </summary>
		/// <returns></returns>
		protected virtual bool CanOfferWhileAtWar( Negotiation neg )
		{
			return false;
		}
		
	}

	#region OfferMoney

	/// <summary>
	/// implements the option to make a single payment
	/// </summary>
	class OfferMoney : OfferItemBase
	{
		/// <summary>
		/// Payment amounts come from the single-payment editor, so this entry always goes through a
		/// dialog.
		/// </summary>
		public OfferMoney( Negotiation neg, bool demand ) : base( neg, demand ) { }

		public override string Text
		{
			get { return StringDB.LOC[1356]; }
		}

		public override string ToolTipText
		{
			get { return StringDB.LOC[1357]; }
		}

		protected override Type InstanceType
		{
			get { return typeof( InstanceSinglePayment ); }
		}
		protected override ItemEditorDlgBase GetEditorInstance()
		{
			return new EditorSinglePayment( this.Negotiation, this.IsDemand, null );
		}
	}
	#endregion

	#region OfferRegularPayment

	/// <summary>
	/// implements the option to make a regular payment
	/// </summary>
	class OfferRegularPayment : OfferItemBase
	{
		public OfferRegularPayment( Negotiation neg, bool demand ) : base( neg, demand ) { }

		public override string Text
		{
			get { return StringDB.LOC[1358]; }
		}

		public override string ToolTipText
		{
			get { return StringDB.LOC[1359]; }
		}

		protected override Type InstanceType
		{
			get { return typeof( InstanceRegularPayment ); }
		}
		protected override ItemEditorDlgBase GetEditorInstance()
		{
			return new EditorRegularPayment( this.Negotiation, this.IsDemand, null );
		}
	}
	#endregion

	#region OfferMapInfo

	/// <summary>
	/// implements the option to share map info
	/// </summary>
	class OfferMapInfo : OfferItemBase
	{
		public OfferMapInfo( Negotiation neg, bool demand ) : base( neg, demand ) { }

		public override string Text
		{
			get { return StringDB.LOC[1360]; }
		}

		public override string ToolTipText
		{
			get { return StringDB.LOC[1361]; }
		}

		protected override Type InstanceType
		{
			get { return typeof( InstanceMapInformation ); }
		}

		/// <summary>
		/// Needs no editor, so GetInstanceFromEditor builds this instance directly.
		/// </summary>
		public override OfferItemInstance GetItemInstance()
		{
			return new InstanceMapInformation( Giver, Receiver );
		}

		protected override bool AllowedOnBothSides
		{
			get { return true; }
		}
	}
	#endregion

	#region OfferOpinion

	/// <summary>
	/// implements the option to leave a message explaining the offer
	/// </summary>
	class OfferOpinion : OfferItemBase
	{
		public OfferOpinion( Negotiation neg, bool demand ) : base( neg, demand ) { }

		public override string Text
		{
			get { return StringDB.LOC[1362]; }
		}

		public override string ToolTipText
		{
			// Shows a different tooltip when the entry is disabled.
			get { if( !Enabled ) { return StringDB.LOC[1364]; } else { return StringDB.LOC[1363]; }
			}
		}

		protected override Type InstanceType
		{
			get { return typeof( InstancePlayerOpinion ); }
		}

		public override bool IsOpinion()
		{
			return true;
		}
	}
	#endregion

	#region OfferPeace

	/// <summary>
	/// implements the option to make peace
	/// </summary>
	class OfferPeace : OfferItemBase
	{
		public OfferPeace( Negotiation neg, bool demand ) : base( neg, demand ) { }

		public override string Text
		{
			get { return StringDB.LOC[1365]; }
		}

		public override string ToolTipText
		{
			get { return StringDB.LOC[1366]; }
		}

		protected override Type InstanceType
		{
			get { return typeof( InstanceMakePeace ); }
		}

		/// <summary>
		/// Used only if no editor is returned; this class supplies an editor, so
		/// GetInstanceFromEditor goes through the dialog.
		/// </summary>
		public override OfferItemInstance GetItemInstance()
		{
			return new InstanceMakePeace(10,Giver, Receiver );
		}

		protected override ItemEditorDlgBase GetEditorInstance()
		{
			return new EditorMakePeace( Negotiation, IsDemand, null );
		}

		/// <summary>
		/// Lets peace pass the at-war check at the top of Enable.
		/// </summary>
		protected override bool CanOfferWhileAtWar( Negotiation neg )
		{
			return true;
		}
	}
	#endregion

	#region OfferNonAggreession

	/// <summary>
	/// implements the option to start a nonaggression treaty
	/// </summary>
	class OfferNonAggression : OfferItemBase
	{
		public OfferNonAggression( Negotiation neg, bool demand ) : base( neg, demand ) { }

		public override string Text
		{
			get { return StringDB.LOC[1367]; }
		}

		public override string ToolTipText
		{
			get { return StringDB.LOC[1368]; }
		}

		protected override Type InstanceType
		{
			get { return typeof( InstanceNonAggression ); }
		}

		protected override ItemEditorDlgBase GetEditorInstance()
		{
			return new EditorNonAggression( Negotiation, IsDemand, (InstanceNonAggression)null );
		}

		/// <summary>
		/// Leaves the entry out of the list entirely while the two players are at war.
		/// </summary>
		public static bool Include( Negotiation neg )
		{
			if( Game.Diplomacy.AtWar( neg.Proposer, neg.Listener ) ) return false;

			return true;
		}
	}
	#endregion

	#region OfferLeaveTerritory

	/// <summary>
	/// implements the option to request/notify an active player to leave a player's territory
	/// </summary>
	class OfferLeaveTerritory : OfferItemBase
	{
		public OfferLeaveTerritory( Negotiation neg, bool demand ) : base( neg, demand ) { }

		public override string Text
		{
			get {
			// The wording changes with direction: asking the other side to leave, or announcing
			// that this side will leave.
			if( IsDemand )
			{
				return StringDB.LOC[1369];
			}
			return StringDB.LOC[1370];
			}
		}

		public override string ToolTipText
		{
			get {
			if( IsDemand )
			{
				return StringDB.LOC[1371];
			}
			else
			{
				return StringDB.LOC[1372];
			}
			}
		}

		protected override Type InstanceType
		{
			get { return typeof( InstanceLeaveTerritory ); }
		}

		public override OfferItemInstance GetItemInstance()
		{
			return new InstanceLeaveTerritory( Giver, Receiver );
		}

		protected override bool AllowedOnBothSides
		{
			get { return true; }
		}

		public static bool InTerriorty( Player trespaser, Player owner )
		{
			return true;
		}
	}
	#endregion

	#region OfferDefensiveAlliance

	/// <summary>
	/// implements the option to start a defensive alliance treaty
	/// </summary>
	class OfferDefensiveAlliance : OfferItemBase
	{
		public OfferDefensiveAlliance( Negotiation neg, bool demand ) : base( neg, demand ) { }

		public override string Text
		{
			get { return StringDB.LOC[1373]; }
		}

		public override string ToolTipText
		{
			get {
			// The tooltip gives the reason text while the alliance is unavailable, and the normal
			// description otherwise.
			string s = DisabledMessage();

			if( s != null ) return s;

			return StringDB.LOC[1374] +
				StringDB.LOC[1375];
			}
		}

		protected override Type InstanceType
		{
			get { return typeof( InstanceDefensiveAlliance ); }
		}

		public override OfferItemInstance GetItemInstance()
		{
			// The same giver and receiver mapping as the base constructor, worked out again from
			// the negotiation.
			Player p = IsDemand ? Negotiation.Listener : Negotiation.Proposer;
			Player e = IsDemand ? Negotiation.Proposer : Negotiation.Listener;

			return new InstanceDefensiveAlliance( p, e, Negotiation );
		}

		/// <summary>
		/// Returns null, meaning allowed, when the two players already have a non-aggression pact
		/// or a non-aggression item has been offered; otherwise it returns the reason text.
		/// </summary>
		private string DisabledMessage()
		{
			// Checks obligations from the proposer to the listener only, and for non-aggression
			// items only among those offered, not demanded.
			if( Game.Diplomacy.GetObligationsTo( Negotiation.Proposer, Negotiation.Listener ).Exists( x => x is ObligationNonAggression ) )
			{
				return null;
			}

			foreach( OfferItemInstance i in Negotiation.ItemsOffered )
			{
				if( i.GetType() == typeof( InstanceNonAggression ) )
				{
					return null;
				}
			}

			return StringDB.LOC[1376];
		}

		public override bool Enable(Negotiation neg, bool asDemand)
		{
			// Reads this entry's own Negotiation, not the neg argument, before applying the base
			// rules.
			if( DisabledMessage() != null )
			{
				return false;
			}

			return base.Enable (neg, asDemand);
		}

		public static bool Include( Negotiation neg )
		{
			// Hidden once the two players already have a defensive alliance.
			if( Game.Diplomacy.HaveDefensiveAlliance( neg.Proposer, neg.Listener ) )
			{
				return false;
			}
			return true;
		}
	}
	#endregion

	#region OfferColony

	/// <summary>
	/// implements the option to give or receive colonies
	/// </summary>
	class OfferColony : OfferItemBase
	{
		/// <summary>
		/// One entry is created per colony, and the colony decides both the text and the instance.
		/// </summary>
		public OfferColony( Negotiation neg, bool demand, Colony c ) : base( neg, demand ) { this.Colony = c; }

		public Colony Colony { get; set; }

		public override string Text
		{
			// Shows the colony name and total population through a localized format string.
			get { return string.Format( StringDB.LOC[1377], Colony.Name, Colony.TotalPopulation ); }
		}

		public override string ToolTipText
		{
			get { if( IsDemand ) { return StringDB.LOC[1378]; } else { return StringDB.LOC[1379]; } }
		}

		protected override Type InstanceType
		{
			get { return typeof( InstanceGiveColony ); }
		}

		protected override bool AllowedOnBothSides
		{
			get { return true; }
		}

		/// <summary>
		/// Several colonies may be listed on either side; the Enable override below still stops the
		/// same colony from being added twice.
		/// </summary>
		protected override bool AllowMoreThanOne
		{
			get { return true; }
		}

		public override OfferItemInstance GetItemInstance()
		{
			Player p = IsDemand ? Negotiation.Listener : Negotiation.Proposer;
			Player e = IsDemand ? Negotiation.Proposer : Negotiation.Listener;

			return new InstanceGiveColony( Colony, p, e );
		}

		public override bool Enable(Negotiation neg, bool asDemand)
		{
			List<OfferItemInstance> items = asDemand ? neg.ItemsDemanded : neg.ItemsOffered;
			// Finds an existing give-colony item for this same colony on the requested side; the
			// colony is compared by reference.
			OfferItemInstance ii = items.Find( delegate( OfferItemInstance x ) { InstanceGiveColony ic; ic = x as InstanceGiveColony; return( ic != null && ic.Colony == Colony ); } );

			if( ii != null ) return false;

			return base.Enable (neg, asDemand);
		}
	}
	#endregion

}

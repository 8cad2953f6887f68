/*
 * Draws a colony facility tile and builds its tooltip, either for a live Facility or for a bare
 * FacilityType with no instance behind it. The two constructors fill the same properties, but only
 * the first sets Facility, so every drawing and tooltip branch tests Facility for null to choose
 * between live state (damage, population, actual upkeep) and the type's base data. A
 * non-functioning icon is tinted, damage is shaded as a band rising from the bottom, and a foreign
 * owner's symbol is stamped in the corner.
 */
using System.Drawing;
using Armada2526.SharedUI;
using Cydato;
using Cydato.Forms;
using Armada2526.Campaign;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;

namespace Armada2526.CampaignUI
{
	/// <summary>
	/// A specialised FacilityViewer. It shows either an actual
	/// Facility or just a facility type for a colony.
	/// </summary>
	class FacilityViewer : ProductionItemViewer, IAutoToolTip
	{
		/// <summary>
		/// Shared by all viewers and loaded once, by the first live-facility constructor; type-only
		/// viewers never reach the code that draws it.
		/// </summary>
		private static Bitmap noPopulationBM;

		/// <summary>
		/// Constructor for a Facility created and maintained by the game.
		/// </summary>
		/// <param name="f"></param>
		public FacilityViewer(Facility f)
			: base(f.FacilityType)
		{
			this.Facility = f;
			this.Selectable = true;

			this.Owner = f.Owner;
			this.FacType = f.FacilityType;
			this.Colony = f.Colony;

			if (noPopulationBM == null)
				noPopulationBM = Armada.imageManager.LoadFile ("@FacilityNoPopulation");
		}

		/// <summary>
		/// Constructor for a facility type with no actual Facility behind it.
		/// </summary>
		public FacilityViewer(FacilityType ft, Player owner, Colony col)
			: base(ft)
		{
			this.Facility = null;
			this.Selectable = false;

			this.Owner = owner;
			this.FacType = ft;
			this.Colony = col;
		}

		#region Properties

		/// <summary>
		/// The Facility this FV is actually displaying. Null
		/// if this FV was created from a facility type only.
		/// </summary>
		public Facility Facility
		{
			get;
			private set;
		}

		public FacilityType FacType
		{
			get;
			private set;
		}

		public Player Owner
		{
			get;
			private set;
		}

		public Colony Colony
		{
			get;
			private set;
		}

		public bool ShowTrade
		{
			get;
			set;
		}

		#endregion

		#region Drawing

		protected override void DrawIcon(Graphics g)
		{
			if (Facility != null && !Facility.Functioning)
			{
				if (Facility.Damaged)
				{
					// Damaged non-functioning facilities turn red; others, such as unstaffed ones,
					// turn grey.
					UIHelper.DrawImageRedscale (g, Icon, new Point (0, 0));
				}
				else
					UIHelper.DrawImageGreyscale (g, Icon, new Point (0, 0));

				if (!Facility.PopulationAssigned)
				{
					// Places the no-population marker in the bottom-left corner, inset by 2
					// pixels.
					Point p = new Point (2, this.Height - 2 - noPopulationBM.Height);
					g.DrawImage (noPopulationBM, p);
				}
			}
			else
				base.DrawIcon (g);

			if (Owner != null && Owner != this.Colony.ControllingPlayer)
			{
				Point p = new Point (1, 1);
				g.DrawImageUnscaled (Owner.Symbols.SmallSymbol, p);
			}
		}

		// Add overlays
		protected override void DrawBackground(Graphics g)
		{
			base.DrawBackground(g);
			
			if (Facility != null && Facility.Damaged)
			{
				// Worked example: Height 60 and DamageProportion 0.25 give a 15-pixel band, moved
				// down 45 pixels so it fills from the bottom up.
				int damageHeight = (int)(this.Height * Facility.DamageProportion);
				Rectangle r = ClientRectangle;
				r.Y += this.Height - damageHeight;
				r.Height = damageHeight;

				g.FillRectangle(CommonUI.PIDamage.brush, r);
			}
		}

		#endregion

		#region IAutoToolTip Members

		public override string ToolTipText
		{
			get
			{
				FacilityType ft = this.FacType;
				string s;
				// A type-only viewer has no live upkeep, so it falls back to the type's base
				// value.
				int upkeep = Facility == null ? this.FacType.BaseUpkeep : Facility.Upkeep;

				s = "<B>" + ft.Name + "</B>\n";

				// Upkeep is shown only for unowned facilities or the UI player's own.
				if (Owner == null || Owner == Game.UIPlayer)
					s += StringDB.LOC[554] + "<B>" + upkeep + "</B>\n";

				if (Facility != null) // Do it properly
				{
					s += ft.SpecialAbilitiesToolTip (Facility.Colony, true);

					if (ft.Has (CapabilityType.TradeMission) && Owner != null && ShowTrade)
					{
						// The owner sees the mission's total trade; the colony's controller
						// instead sees the customs dues charged to that owner.
						if (Owner == Game.UIPlayer)
							s += StringDB.LOC[555] + Trade.GetTotalTradeFromMission(Owner, this.Colony) + "</B>\n";
						else if (Game.UIPlayer == this.Colony.ControllingPlayer)
							s += StringDB.LOC[556] + Trade.GetCustomDues (this.Colony, Owner) + "</B>\n";
					}
				}
				else
				{
					s += ft.SpecialAbilitiesToolTip (this.Colony, false);
				}

				s += ft.Description + "\n";

				if (Facility != null)
				{
					if (!Facility.PopulationAssigned)
					{
						// Without population, the damage warning uses a separate line and the
						// turns count is not shown.
						s += CommonUI.TagWarnOpen + (StringDB.LOC[557]) + StringDB.LOC[558] + CommonUI.TagWarnClose + "\n";

						if (Facility.Damaged)
							s += CommonUI.TagWarnOpen + StringDB.LOC[559] + CommonUI.TagWarnClose + "\n";
					}
					else if (Facility.Damaged)
					{
						// Picks the singular text when exactly one turn of damage remains.
						string turnsText = Facility.TurnsOfDamage == 1 ? StringDB.LOC[560] : StringDB.LOC[561];
						string displayText = string.Format (StringDB.LOC[562], Facility.TurnsOfDamage, turnsText);
						s += CommonUI.TagWarnOpen + displayText + CommonUI.TagWarnClose + "\n";
					}
				}

				if (Owner != null && Owner != this.Colony.ControllingPlayer)
					s += StringDB.LOC[563] + Owner.ShortName + "</B>\n";

				// The whole tagged text is rebuilt on each read and wrapped at 45.
				return TaggedTextRenderer.WrapString(s, 45);
			}
			set
			{
				// Not important.
			}
		}

		#endregion Members
	}
}

/*
 * Draws a colony's panel graphics and builds its tooltip text, placing each item through named
 * areas, points and text styles looked up on a PanelDescriptor. A static constructor loads the
 * fixed growth, quality and no-planet icons once, while planet, star, infection, status and
 * background images are loaded by name on every call. Population drawing and the population
 * tooltip share GetSortedPopulationArrays, which puts the owner's race first and the other races
 * by falling population. Feature drawing and feature tooltips walk the system features in the same
 * order with the same counters, so each tooltip sits on the rectangle its icon was drawn into.
 * Where a ColonyObservation is passed, it replaces the colony as the source of facilities and of
 * non-moon features.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.SharedUI;
using Cydato;
using Cydato.Forms;
using Armada2526.Campaign;

namespace Armada2526.CampaignUI
{
	/// <summary>
	/// Provides utility methods for displaying Colony data.  This class is designed to be shared by both ColonyPanel
	/// and ColonyEditor.
	/// </summary>
	internal static class ColonyViewHelper
	{
		static private Bitmap populationSlotBM;
		/// <summary>
		/// Growth icons picked by DrawGrowthRate from fixed rate thresholds.
		/// </summary>
		static private Bitmap	growthHighBM,
								growthMediumBM,
								growthLowBM,
								growthNoneBM;
		/// <summary>
		/// Quality icons picked from the colony's system quality; the normal icon also covers any
		/// unlisted quality value.
		/// </summary>
		static private Bitmap	normalQualityBM,
								poorQualityBM,
								richQualityBM,
								veryRichQualityBM;
		/// <summary>
		/// Drawn in the planet slot when the star's planet type is not valid.
		/// </summary>
		static private Bitmap	noPlanetBM;

		/// <summary>
		/// Runs once before the class is first used, so every cached icon is loaded before any Draw
		/// method reads it.
		/// </summary>
		static ColonyViewHelper()
		{
			ColonyViewHelper.populationSlotBM	= Armada.imageManager.LoadFile( "@Population_Slot" );
			growthHighBM = Armada.imageManager.LoadFile( "@PopulationGrowthHigh" );
			growthMediumBM = Armada.imageManager.LoadFile( "@PopulationGrowthMedium" );
			growthLowBM = Armada.imageManager.LoadFile( "@PopulationGrowthLow" );
			growthNoneBM = Armada.imageManager.LoadFile( "@PopulationGrowthNone" );
			normalQualityBM = Armada.imageManager.LoadFile( "@NormalQualityIcon" );
			poorQualityBM = Armada.imageManager.LoadFile( "@PoorQualityIcon" );
			richQualityBM = Armada.imageManager.LoadFile( "@RichQualityIcon" );
			veryRichQualityBM = Armada.imageManager.LoadFile( "@VeryRichQualityIcon" );
			noPlanetBM = Armada.imageManager.LoadFile( "@SpaceStationColony" );
		}

		/// <summary>
		/// Draws one race symbol per ten population units, owner's race first, then by falling
		/// population, with at most ten symbols across all races together. A remainder adds a final
		/// clipped symbol. For example 23 units give two full symbols and a third cut to 40% of its
		/// width. popByRace is indexed by race number and must have an entry for every race in
		/// Race.Races.
		/// </summary>
		public static void DrawPopulation( Graphics g, PanelDescriptor pd, int[] popByRace, Player owner, int maxPop )
		{
			// Get the total population
			int totalPop = 0;
			foreach( int pop in popByRace )
				totalPop += pop;

			int freeSlots;

			// Get the bounding rect for the population icons
			Rectangle popArea = pd.GetArea( "PopulationIconArea" );
			
			Point position = popArea.Location;

			int[] popArray, raceArray;

			// Get sorted lists of race numbers and populations
			GetSortedPopulationArrays( popByRace, owner, out popArray, out raceArray );

			// Symbol budget shared by all races; once it reaches zero, Math.Min gives later races
			// no symbols at all.
			freeSlots = 10;

			// Loop through the race numbers
			foreach( int raceIndex in raceArray )
			{
				// Races without population get no symbols
				int racePop = popArray[raceIndex];
				if( racePop == 0 )
					continue;

				Bitmap popSymBM = Race.Races[raceIndex].PopulationSymbol;

				// One symbol per ten population units; a remainder gets a partial symbol
				int symbolCount = racePop / 10;
				bool partialSymbol = false;
				// Example: racePop 23 gives 23 / 10 = 2, remainder 3, so the count becomes 3 and
				// the last one is partial.
				if( racePop % 10 != 0 )
				{
					symbolCount++;
					partialSymbol = true;
				}
				symbolCount = Math.Min( symbolCount, freeSlots );

				for( int symbol = 0; symbol < symbolCount; symbol++ )
				{
					if( partialSymbol && symbol == symbolCount - 1 )
					{
						// Draw only part of the symbol, but never less than 40% of it
						float fraction = racePop % 10 / 10f;
						if( fraction < 0.4 )
							fraction = 0.4f;
						// The width is truncated to whole pixels, e.g. a 20-pixel symbol at 0.7
						// gives a 14-pixel clip.
						Rectangle clipRect = new Rectangle( position, new Size( (int)( popSymBM.Width * fraction ), popSymBM.Height ) );
						// Draws the image at the rectangle's corner without scaling and cuts off
						// whatever lies past the rectangle's width.
						g.DrawImageUnscaledAndClipped( popSymBM, clipRect );
					}
					else
						g.DrawImageUnscaled( popSymBM, position );
					// Symbols run left to right from the top-left corner of PopulationIconArea.
					position.X += popSymBM.Width;
					freeSlots--;

					if( freeSlots == 10 )
					{
						position.X = popArea.X;
						position.Y += popSymBM.Height;
					}
				}
			}
		}

		/// <summary>
		/// raceArray comes back as the race indices in display order; popArray is a copy of the
		/// input still indexed by race number, not by position, so callers read
		/// popArray[raceIndex]. unsortedPops needs at least Race.Races.Count entries or the copy
		/// loop throws.
		/// </summary>
		public static void GetSortedPopulationArrays( int[] unsortedPops, Player owner, out int[] popArray, out int[] raceArray )
		{
			// Sort the populations
			raceArray = new int[ Race.Races.Count ];
			int[] localpopArray = new int[ Race.Races.Count ];
			for( int i = 0; i < Race.Races.Count; i++ )
			{
				raceArray[i] = i;
				localpopArray[i] = unsortedPops[i];
			}
			int ownerRace = owner.Race.Index;
			// Owner's race sorts ahead of every other race; the rest sort by descending
			// population, and equal populations compare as 0, so Array.Sort leaves their order
			// unspecified. Example: owner race 2 with 5, race 0 with 30, race 1 with 12 gives [2,
			// 0, 1].
			Array.Sort( raceArray, delegate( int x, int y )
																	 {
                                                                         if (x != y)
                                                                         {
                                                                             if (x == ownerRace)
                                                                                 return -1;
                                                                             else if (y == ownerRace)
                                                                                 return 1;
                                                                             else
                                                                             {
                                                                                     if ( localpopArray[ x ] > localpopArray[ y ] )
                                                                                         return -1;
                                                                                     else if ( localpopArray[ y ] > localpopArray[ x ] )
                                                                                         return 1;
                                                                                     else return 0;
                                                                             }
                                                                         }
                                                                         return 0;
																	 } );
			// Hands out the copy, so the caller's input array is never reordered or changed.
			popArray = localpopArray;
		}

		/// <summary>
		/// Builds the per-race array in the layout DrawPopulation and the population tooltip
		/// expect, one entry per race index.
		/// </summary>
		public static int[] GetPopulationByRace( Colony c )
		{
			int[] retArray = new int[Race.Races.Count];
			for( int i = 0; i < Race.Races.Count; i++ )
			{
				retArray[i] = c.GetPopulation( i );
			}
			return retArray;
		}

		/// <summary>
		/// Same layout as the Colony overload, but read from an observation of the colony.
		/// </summary>
		public static int[] GetPopulationByRace( ColonyObservation obs )
		{
			int[] retArray = new int[ Race.Races.Count ];
			for (int i = 0; i < Race.Races.Count; i++)
			{
				retArray[i] = obs.GetPopulation(i);
			}
			return retArray;
		}

		/// <summary>
		/// Rates above 0.02 are high, above 0.0125 medium, above 0.005 low; anything else,
		/// including zero and negative rates, shows the no-growth icon. The comparisons are strict,
		/// so exactly 0.0125 shows the low icon.
		/// </summary>
		public static void DrawGrowthRate( Graphics g, PanelDescriptor pd, float gr )
		{
			Bitmap grBM;

			// Determine the appropiate growth rate icon to display
			if( gr > 0.02f )
				grBM = growthHighBM;
			else if( gr > 0.0125f )
				grBM = growthMediumBM;
			else if( gr > 0.005f )
				grBM = growthLowBM;
			else grBM = growthNoneBM;

			// Draw the icon
			Rectangle grIR = pd.GetArea( "GrowthIconArea" );
			// DrawImage with a rectangle stretches the icon to fill GrowthIconArea.
			g.DrawImage( grBM, grIR );
		}

		/// <summary>
		/// Fills three areas: the quality icon from the colony's system quality, the planet icon
		/// built from the planet type's texture element name plus "_Frame0", and the star icon
		/// built the same way from the star type. The star icon is skipped when the colony has no
		/// star.
		/// </summary>
		public static void DrawStarPlanetAndQuality( Graphics g, PanelDescriptor pd, Colony colony )
		{
			// Get the appropiate quality icon
			Bitmap qualityBM;
			switch( colony.SystemQuality )
			{
			case Star.QualityType.Normal:
				qualityBM = normalQualityBM;
				break;
			case Star.QualityType.Poor:
				qualityBM = poorQualityBM;
				break;
			case Star.QualityType.Rich:
				qualityBM = richQualityBM;
				break;
			case Star.QualityType.VeryRich:
				qualityBM = veryRichQualityBM;
				break;
			default:
				qualityBM = normalQualityBM;
				break;
			}

			// Draw the quality icon
			Rectangle qualityIR = pd.GetArea("QualityIconArea");
			g.DrawImage(qualityBM, qualityIR);

			// Get the planet icon
			Star.PlanetType planetType = colony.Star.planetType;
			// An invalid planet type means no planet, so the space-station picture is shown
			// instead.
			if( planetType.isValid )
			{
				string textureElementName = planetType.TextureElementName;
				qualityBM = Armada.imageManager.LoadFile("@" + textureElementName + "_Frame0");
			}
			else
				qualityBM = noPlanetBM;

			// Draw the planet icon
			Rectangle planetIR = pd.GetArea("PlanetIconArea");
			g.DrawImage(qualityBM, planetIR);

			// Get the star icon
			if (colony.Star != null)
			{
				string starTextureElementName = colony.Star.starType.TextureElementName;
				qualityBM = Armada.imageManager.LoadFile("@" + starTextureElementName + "_Frame0");

				// Draw the star icon
				Rectangle starIR = pd.GetArea("StarIconArea");
				g.DrawImage(qualityBM, starIR);
			}
		}

		/// <summary>
		/// Income uses the StatsNumberText style and expenses use Stats2NumberText; both draw the
		/// amount as a plain integer with its top-left at the named point.
		/// </summary>
		public static void DrawIncome( Graphics g, PanelDescriptor pd, int amount )
		{
			// Get display parameters for statistics
			CommonUI.TextStyle ts = pd.GetTextStyle( "StatsNumberText" );
			Point pt = pd.GetPoint( "IncomeNumberPos" );

			// Draw the income amount
			g.DrawString( amount.ToString(), ts.font, ts.brush, pt );
		}

		public static void DrawExpenses( Graphics g, PanelDescriptor pd, int amount )
		{
			// Get display parameters for statistics
			CommonUI.TextStyle ts = pd.GetTextStyle( "Stats2NumberText" );
			Point pt = pd.GetPoint( "ExpenseNumberPos" );

			// Draw the expense amount
			g.DrawString( amount.ToString(), ts.font, ts.brush, pt );
		}

		/// <summary>
		/// Shows a single icon for the infection with the greatest Amount, in a large or small
		/// variant; a colony with no infections draws nothing.
		/// </summary>
		public static void DrawInfections( Graphics g, PanelDescriptor pd, Colony colony )
		{
			if( colony.Infections.Count == 0 )
				return;

			// Get the most severe infection
			Infection infection = AIUtils.FindBestMax<Infection>( colony.Infections,
																											new AIUtils.PriorityDelegate<Infection>( delegate( Infection inf ) { return inf.Amount; } ) );

			// Determine the appropiate icon based on severity
			bool largeInfection = infection.Amount >= 10;
			// An Amount of 10 or more picks the large variant; the image name joins the infection
			// type ID and the size word with a space.
			string bmName = "@" + infection.Type.ID + " " + ( largeInfection ? "Large" : "Small" );
			Bitmap icon = Armada.imageManager.LoadFile( bmName , false, true );

			// Get the infection icon area
			Rectangle infectionIR = pd.GetArea("InfectionIconArea");

			// Calculate the top left drawing point based on the icon
			Point pt = new Point(	infectionIR.X + ( infectionIR.Width - icon.Width ) / 2,
									infectionIR.Y + ( infectionIR.Height - icon.Height ) / 2 );

			// Draw the icon
			g.DrawImage( icon, pt );
		}

		/// <summary>
		/// Calm, Revolt and any unlisted state draw nothing; the four other states each draw their
		/// own icon centred in PopulationStatusIconArea.
		/// </summary>
		public static void DrawPopulationStatus( Graphics g, PanelDescriptor pd, Colony colony )
		{
			if( colony.PopulationState == Colony.PopulationStatus.Calm )
				return;

			string bmName = "";
			switch( colony.PopulationState )
			{
				case Colony.PopulationStatus.Unpopular: bmName = "@UnpopularIcon"; break;
				case Colony.PopulationStatus.Unrest: bmName = "@UnrestIcon"; break;
				case Colony.PopulationStatus.Turmoil: bmName = "@TurmoilIcon"; break;
				case Colony.PopulationStatus.Riot: bmName = "@RiotIcon"; break;
				
                case Colony.PopulationStatus.Revolt: return;
                default: return;
			}

			Bitmap icon = Armada.imageManager.LoadFile( bmName );

			// Get the population status icon area
			Rectangle popStatusIR = pd.GetArea("PopulationStatusIconArea");

			// Calculate the top left drawing point based on the icon
			Point pt = new Point(	popStatusIR.X + ( popStatusIR.Width - icon.Width ) / 2,
									popStatusIR.Y + ( popStatusIR.Height - icon.Height ) / 2 );

			// Draw the icon
			g.DrawImage( icon, pt );
		}

		/// <summary>
		/// Layers up to three pictures: a sky, a ground picture when there is a planet, and a tree
		/// when terraforming is present. The sky starts as the planet's ColonySky, becomes the
		/// storm picture with the Extreme Weather feature, and becomes ColonySky2 when any
		/// weather-control facility exists; later checks win. With no valid planet the star sky is
		/// used. Each path passes through GetLastModablePath before loading.
		/// </summary>
		public static void DrawBackgroundPics( Graphics g, PanelDescriptor pd, Colony colony, ColonyObservation obs )
		{
			Star.PlanetType planetType = null;
			if( colony.Star != null && colony.Star.planetType.isValid )
				planetType = colony.Star.planetType;

			// Draw the background image.  The sky is the star's unless there is a special atmosphere.
			string skyStr;
			if (planetType != null)
			{
				skyStr = planetType.ColonySky;
				if ( colony.SystemFeatures.Exists( delegate( SystemFeature x ) { return x.ID == "Extreme Weather"; } ) )
					skyStr = "Art\\UI\\ColonyPics\\Storm.jpg";
				if ( obs != null )
				{
					// With an observation, facility types come from what was observed rather than
					// the colony's own facility list.
					if ( obs.GetFacilityTypes().Exists( delegate( Pair<FacilityType, Player> fp ) { return fp.first.Has( CapabilityType.WeatherControl ); } ) )
						skyStr = planetType.ColonySky2;
				}
				else if ( colony.Facilities.Exists( delegate( Facility f ) { return f.FacilityType.Has( CapabilityType.WeatherControl ); } ) )
					skyStr = planetType.ColonySky2;
			}
			else
				skyStr = "Art\\UI\\ColonyPics\\Star.jpg";
			skyStr = Armada.GetLastModablePath( skyStr );
			Bitmap biBM = Armada.imageManager.LoadFile( skyStr );
			g.DrawImage( biBM, pd.GetArea( "SkyArea" ) );

			if ( planetType != null)
			{
				// Draw the ground image if the star system has a planet
				string landStr = planetType.ColonyPic;
				landStr = Armada.GetLastModablePath( landStr );
				Bitmap planetBM = Armada.imageManager.LoadFile( landStr );
				g.DrawImage( planetBM, pd.GetArea( "LandArea" ) );
			}

			// Draw a tree if the planet has been terraformed
			bool terraformed = false;
			// Terraforming is found with the same source rule as weather control: the observation
			// when given, otherwise the colony's facilities.
			if ( obs != null )
			{
				if ( obs.GetFacilityTypes().Exists( delegate( Pair<FacilityType, Player> fp ) { return fp.first.Has( CapabilityType.Terraforming ); } ) )
					terraformed = true;
			}
			else if ( colony.Facilities.Exists( delegate( Facility f ) { return f.FacilityType.Has( CapabilityType.Terraforming ); } ) )
				terraformed = true;
			if ( terraformed )
			{
				string treeStr = "Art\\UI\\ColonyPics\\Tree.png";
				treeStr = Armada.GetLastModablePath( treeStr );
				Bitmap treeBM = Armada.imageManager.LoadFile( treeStr );
				g.DrawImage( treeBM, pd.GetArea( "TreeArea" ) );
			}
		}

		/// <summary>
		/// Makes two passes over the features. The first uses the colony's own list: non-background
		/// moons fill MoonArea1, MoonArea2 and so on, and features with an antimatter trade-item
		/// effect take the first FeatureIconArea slots. The second uses the observed features when
		/// obs is given, otherwise the colony's, and adds non-moon, non-background features after
		/// those slots. Area names are built from the counter, so the descriptor must define as
		/// many numbered areas as there are icons.
		/// </summary>
		public static void DrawSystemFeatures( Graphics g, PanelDescriptor pd, Colony colony, ColonyObservation obs )
		{
			List<SystemFeature> features = colony.SystemFeatures ;

			int moonCount = 1 ;
			int systemFeatureCount = 1 ;
			foreach ( SystemFeature f in features )
			{
				if ( f.MoonGroup != 0 && !f.IsBackground )
				{
					Rectangle r = pd.GetArea ( "MoonArea" + moonCount ) ;
					g.DrawImage ( f.Icon, r ) ;
					moonCount ++ ;
				}
				else if ( f.Effects.Exists( delegate( SystemFeature.Effect x ) { return ( x.Type == SystemFeature.EffectType.TradeItem && x.Target == "Antimatter" ); } ) )
				{
					Rectangle ir = pd.GetArea ( "FeatureIconArea" + systemFeatureCount ) ;
					g.DrawImage ( f.Icon, ir ) ;
					systemFeatureCount ++ ;
				}
			}
			if ( obs != null )
				features = obs.GetSystemFeatures() ;
			// systemFeatureCount carries on from the first pass, so these icons follow any
			// antimatter icons.
			foreach ( SystemFeature f in features )
			{
				if ( f.MoonGroup == 0 && !f.IsBackground )
				{
					Rectangle ir = pd.GetArea ( "FeatureIconArea" + systemFeatureCount ) ;
					g.DrawImage ( f.Icon, ir ) ;
					systemFeatureCount ++ ;
				}
			}
		}

		/// <summary>
		/// Builds one line per race with people, in the same order as the drawn symbols: the count
		/// right-aligned in three characters, the race name and, if showGrowth is set, that race's
		/// growth rate. A final line gives the colony's maximum population. Growth and maximum
		/// always come from colony, even when popByRace came from an observation.
		/// </summary>
		public static string CreatePopulationToolTip( int[] popByRace, Player owner, bool showGrowth, Colony colony )
		{
			// Create the population tooltip
			int[] popArray, raceArray;

			GetSortedPopulationArrays( popByRace, owner, out popArray, out raceArray );

			string pop = null;
			string str;

			foreach( int raceIndex in raceArray )
			if( popArray[raceIndex] != 0 )
			{
				str = String.Format( "{0,3:D} {1}", popArray[raceIndex], Race.Races[raceIndex].Name );
				if( showGrowth ) // If the growth rate is to be included per race
					str += String.Format( StringDB.LOC[350], colony.GrowthRate( Race.Races[ raceIndex ] ) );
				if( pop == null )
					pop = str;
				else pop += "\n" + str;
			}
			// If no race has people, pop is still null here; concatenating null gives an empty
			// string, so the tooltip holds only the maximum line.
			pop += "\n<HS>" + StringDB.LOC[1812] + " <B>" + colony.MaximumPopulation + "</B>" ;

			return pop;
		}

		public static string CreateGrowthRateToolTip( Colony c )
		{
			return String.Format( StringDB.LOC[351], c.GrowthRate() );
		}

		public static string CreateInfectionToolTip( Colony c )
		{
			// Sorts a copy so the colony's own infection list keeps its order; negating the
			// comparison gives largest Amount first. Each line pads the name to 15 characters and
			// shows the amount with one decimal.
			List<Infection> infections = new List<Infection>( c.Infections );
			infections.Sort( delegate( Infection x, Infection y ) { return -Comparer<float>.Default.Compare( x.Amount, y.Amount ); } );

			string text;
			text = StringDB.LOC[352];
			foreach ( Infection i in infections )
				text += String.Format( "{0,15}  {1,3:F1}%\n", i.Type.Name, i.Amount );

			return text;
		}

		/// <summary>
		/// The owner view joins a headline and an explanation, and for Unrest, Turmoil and Riot a
		/// third string chosen by RecentTransfer, then wraps the whole text at 60 characters. Other
		/// viewers get one string per state, Revolt included. States without a case, such as Calm
		/// in either view or Revolt in the owner view, fall through to the placeholder text.
		/// </summary>
		public static string CreatePublicOrderToolTip( Colony colony, bool ownerView )
		{
			string toolTip = "";

			if ( ownerView )
			{
				switch ( colony.PopulationState )
				{
					case Colony.PopulationStatus.Unpopular:
						toolTip = StringDB.LOC[353];
						toolTip += StringDB.LOC[354] ;
						break;

					case Colony.PopulationStatus.Unrest:
						toolTip = StringDB.LOC[355] ;
						toolTip += StringDB.LOC[356];
						// RecentTransfer above 6 adds string 357; 6 or less adds 358.
						if ( colony.PoliticalFactors.RecentTransfer > 6 )
							toolTip += StringDB.LOC[357] ;
						else
							toolTip += StringDB.LOC[358] ;
						break;

					case Colony.PopulationStatus.Turmoil:
						toolTip = StringDB.LOC[359] ;
						toolTip += StringDB.LOC[360];
						if (colony.PoliticalFactors.RecentTransfer > 6)
							toolTip += StringDB.LOC[357];
						else
							toolTip += StringDB.LOC[358];
						break;

					case Colony.PopulationStatus.Riot:
						toolTip = StringDB.LOC[361] ;
						toolTip += StringDB.LOC[362];
						if (colony.PoliticalFactors.RecentTransfer > 6)
							toolTip += StringDB.LOC[357];
						else
							toolTip += StringDB.LOC[358];
						break;

					default:
						toolTip = "### Unknown state ###";
						break;
				}

				// Wrap the tooltip to about 60 characters per line
				toolTip = TaggedTextRenderer.WrapString( toolTip, 60 );
			}
			else // normal user
			{
				switch ( colony.PopulationState )
				{
					case Colony.PopulationStatus.Revolt:
						toolTip = StringDB.LOC[363];
						break;

					case Colony.PopulationStatus.Riot:
						toolTip = StringDB.LOC[364];
						break;

					case Colony.PopulationStatus.Turmoil:
						toolTip = StringDB.LOC[365];
						break;

					case Colony.PopulationStatus.Unpopular :
						toolTip = StringDB.LOC[366];
						break;

					case Colony.PopulationStatus.Unrest:
						toolTip = StringDB.LOC[367];
						break;
                        
					default:
						toolTip = "### Unknown state ###";
						break;
				}

			}

			return toolTip ;
		}

		/// <summary>
		/// Shows the planet name in bold and its description wrapped at 40 characters. A planet
		/// with variable habitability adds its range and its value for this star and the current
		/// turn; otherwise one habitability value is shown. Habitability is worked out for the race
		/// of Game.UIPlayer, not the colony's owner.
		/// </summary>
		public static string CreatePlanetToolTip( Colony colony )
		{
			// Create the plnaet tooltip with the planet name in big text, and normal text below
			string toolTip;
			Star star = colony.Star;

			if ( star != null && star.planetType.isValid )
			{
				toolTip = "<B>" + star.planetType.ScreenName + "</B>\n";
				toolTip += TaggedTextRenderer.WrapString( colony.Star.planetType.Description, 40 );
				if ( star.planetType.VariableHabitability )
				{
					toolTip += "\n<HS>";
					toolTip += star.planetType.GetHabitabilityRangeToolTip( Game.UIPlayer.Race.Habitat );
					toolTip += "\n";
					toolTip += star.planetType.GetVariableHabitabilityToolTip( Game.UIPlayer.Race.Habitat, star, Game.CurrentTurn );
				}
				else
				{
					toolTip += "\n<HS>";
					toolTip += StringDB.LOC[1747] + " <B>" + star.planetType.GetHabitability( Game.UIPlayer.Race.Habitat, star, Game.CurrentTurn ) + "</B>";
				}
			}
			else
				toolTip = StringDB.LOC[368] ;

			return toolTip;
		}

		/// <summary>
		/// Same shape as the planet tooltip, with the star type's name and description; with no
		/// star it shows string 368.
		/// </summary>
		public static string CreateStarToolTip( Colony colony )
		{
			// Create the star tooltip with the star name in big text, and normal text below
			string toolTip;
			Star star = colony.Star;

			if ( star != null)
			{
				toolTip = "<B>" + star.starType.Name + "</B>\n";
				toolTip += TaggedTextRenderer.WrapString( colony.Star.starType.Description, 40 );
			}
			else
				toolTip = StringDB.LOC[368] ;

			return toolTip;
		}

		/// <summary>
		/// Starts with the quality description and adds tax, mine and build-cost lines taken from
		/// Rules. Tax and mine modifiers show as a change from 1.0, so 1.25 prints as 25 and 0.9
		/// prints as a negative value picking the other string; the float is appended with default
		/// formatting. A Normal system gets a fixed mine line instead of a percentage.
		/// </summary>
		public static string CreateSystemQualityToolTip( Colony colony )
		{
			Star.QualityType qualityType = colony.Star.Quality ;
			string str ;
			switch( qualityType )
			{
			case Star.QualityType.Normal:
				str = StringDB.LOC[369];
				break;
			case Star.QualityType.Poor:
				str = StringDB.LOC[372];
				break;
			case Star.QualityType.Rich:
				str = StringDB.LOC[370];
				break;
			case Star.QualityType.VeryRich:
				str = StringDB.LOC[371];
				break;
			default:
				str = "Unknwon quality type";
				break;
			}

			// Modify tooltip to include tax modifier
			float pct = ( Rules.SystemQualityTaxModifier( qualityType ) - 1.0f ) * 100.0f ;
			str += pct >= 0 ? StringDB.LOC[373] + pct + "%\n" : StringDB.LOC[374] + pct + "%\n" ;

			// Modify tooltip to include mine modifier
			if ( qualityType != Star.QualityType.Normal )
			{
				pct = ( Rules.SystemQualityMineModifier( qualityType ) - 1.0f ) * 100.0f ;
				str += pct >= 0 ? StringDB.LOC[375] + pct + "%\n" : StringDB.LOC[376] + pct + "%\n" ;
			}
			else
			{
				str += StringDB.LOC[377];
			}

			// Modify tooltip to include build cost modifier, with a warning
			pct = Rules.SystemQualityProductionCostModifier( qualityType ) * 100.0f ;
			if ( pct > 100 )
				str += CommonUI.TagWarnOpen + StringDB.LOC[378] + pct + "%" + CommonUI.TagWarnClose ;
			else
				str += StringDB.LOC[378] + pct + "%";

			return str ;
		}

		/// <summary>
		/// Follows the same conditions, order and counters as DrawSystemFeatures, so each tooltip
		/// area lines up with its drawn icon; a change to either method needs the same change in
		/// the other.
		/// </summary>
		public static void CreateSystemFeatureTooltips( ToolTipAreaManager ttm, PanelDescriptor pd, Colony colony, ColonyObservation obs, string ttTag )
		{
			List<SystemFeature> features = colony.SystemFeatures;

			int moonCount = 1;
			int systemFeatureCount = 1;
			foreach (SystemFeature f in features)
			{
				if (f.MoonGroup != 0 && !f.IsBackground)
				{
					Rectangle r = pd.GetArea("MoonArea" + moonCount);
					CreateFeatureTT(ttm, f, r, ttTag);
					moonCount++;
				}
				else if ( f.Effects.Exists( delegate( SystemFeature.Effect x ) { return ( x.Type == SystemFeature.EffectType.TradeItem && x.Target == "Antimatter" ); } ) )
				{
					Rectangle ir = pd.GetArea("FeatureIconArea" + systemFeatureCount);
					CreateFeatureTT(ttm, f, ir, ttTag);
					systemFeatureCount++;
				}
			}
			if (obs != null)
				features = obs.GetSystemFeatures();
			foreach (SystemFeature f in features)
			{
				if (f.MoonGroup == 0 && !f.IsBackground)
				{
					Rectangle ir = pd.GetArea("FeatureIconArea" + systemFeatureCount);
					CreateFeatureTT(ttm, f, ir, ttTag);
					systemFeatureCount++;
				}
			}
		}

		/// <summary>
		/// Puts the feature name in bold above its description, wraps the text at 60 characters and
		/// registers it under ttTag for the given rectangle.
		/// </summary>
		private static void CreateFeatureTT(ToolTipAreaManager ttm, SystemFeature f, Rectangle ir, string ttTag)
		{
			string toolTip;
			toolTip = "<B>" + f.Name + "</B>\n";
			toolTip += f.Description;
			toolTip = TaggedTextRenderer.WrapString(toolTip, 60);

			ttm.Add(toolTip, ir, ttTag);
		}
	}
}

/*
 * Draws a scrollable, zoomable star map in a Windows Forms control, with every other row shifted
 * half a square, and builds tooltips for whatever lies under the cursor. Every screen position
 * comes from scrollPos and squareSz. SquareToPoint and PointToSquare convert between map squares
 * and client pixels, and OnPaint uses CalcSquaresToDraw to paint only the visible, on-map squares
 * as layers of background, stars and brackets. A one-shot 50 ms timer drives edge push-scrolling,
 * externally requested scrolling and subclass animation, and restarts itself after each tick. Zoom
 * changes reload square size and layout areas from per-level panel descriptors and keep the square
 * under the mouse in place; dragging, scrolling and zooming all pass through ValidateScrollPos and
 * notify view-area and mouse-square subscribers.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Timers;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.ComponentModel;

using Armada2526.CoreTypes;
using Armada2526.CoreGame;
using Armada2526.Campaign;
using Armada2526.SharedUI;
using Cydato.Forms;

using Cydato;

namespace Armada2526.CampaignUI
{
	/// <summary>
	/// Holds the view state (scroll, zoom, hover square, selection, display toggles) and answers
	/// tooltip queries by returning a fleet symbol, itself with ToolTipText filled in, or null.
	/// </summary>
	internal class StarMapViewer : UserControl , ISubControlToolTip ,
		IAutoToolTip
	{
		/// <summary>
		/// Payload for mouseSquareChanged: inControl mirrors mouseInControl. The square is filled
		/// in, and valid can be true, only while the mouse is over the control; valid also requires
		/// that square to lie on the map.
		/// </summary>
		public struct MSChangedEventArgs
		{
			public bool valid;
			public bool inControl;
			public Point square;
		}
		public delegate void MouseSquareChanged(MSChangedEventArgs e);
		// These methods are called when mouseSquareChanged is fired
		private MouseSquareChanged mouseSquareChangedHandler;

		/// <summary>
		/// Payload for viewAreaChanged; visibleArea is measured in whole squares, as computed by
		/// GetVisibleArea.
		/// </summary>
		public struct ViewAreaChangedArgs
		{
			public Rectangle visibleArea;
		}
		public delegate void ViewAreaChanged(ViewAreaChangedArgs e);
		// These methods are called when viewAreaChanged is fired
		private ViewAreaChanged viewAreaChangedHandler;

		/// <summary>
		/// Zoom levels select the StarSystemZoomN panel descriptors, so the ZoomLevel setter clamps
		/// any value into this 0 to 4 range before loading one.
		/// </summary>
		public const int MIN_ZOOM_LEVEL = 0;
		public const int MAX_ZOOM_LEVEL = 4;
		/// <summary>
		/// Game shows fleets and routes. GameSingleStarZoom also fixes zoom at the maximum, hides
		/// the hover bracket, turns off push-scrolling and drag, and keeps the zoom setter from
		/// moving the cursor. Editor hides fleets and routes.
		/// </summary>
		public enum ViewMode
		{
			Game, GameSingleStarZoom,
			Editor,
		};

		/// <summary>
		/// Indexed by each type's index and read in DrawStars through starTypeIndex and
		/// planetTypeIndex.
		/// </summary>
		protected Bitmap[] starImages = new Bitmap[Star.StarType.count];
		protected Bitmap[] planetImages = new Bitmap[Star.PlanetType.count];

		private bool disposed = false;
		private bool showFleets = false;
		private bool showFleetRoutes = false;
		private bool _showSelectedSquare = false;
		private bool _showScannedSpace;
		private bool _showDustDensity;
		private bool _showGrid;
		private SPos _selectedSquare;

	
		public const float SQUARE_ASPECT_RATIO = 0.866f;

		/// <summary>
		/// Map-pixel position of the client's top-left corner. It may be negative, and
		/// ValidateScrollPos clamps it to GetScrollLimits.
		/// </summary>
		protected Point scrollPos = Point.Empty;
		/// <summary>
		/// Starts at 1 unless ConfigureForMode sets another level.
		/// </summary>
		protected int _zoomLevel = 1;
		protected Player player;
		public StarMap sMap;
		
		protected ImageManager imageManager = null;
		protected Bitmap backgroundBM = null;
		protected Bitmap squareSurroundFWhiteBM = null;
		protected Bitmap squareSurroundAlphaWhiteBM = null;
		protected Bitmap squareSurroundAlphaRedBM = null;
		protected Bitmap squareSurroundAlphaGreenBM = null;
		protected Bitmap planetGasGiantBM = null;
		protected Bitmap asteroidBeltBM = null;
		protected Bitmap ortCloudBM = null;
		protected Bitmap randomBM = null;

		/// <summary>
		/// Pixel size of one square at the current zoom, loaded from the descriptor. It is a
		/// divisor in most coordinate math, so the constructor loads it before anything converts
		/// coordinates.
		/// </summary>
		public Size squareSz;
		/// <summary>
		/// These layout areas are relative to a square's top-left corner; DrawStars and
		/// GetSystemFeatureAtPoint add the square's pixel position. Each is reloaded only when the
		/// zoom level enables that feature; otherwise it keeps its earlier value.
		/// </summary>
		protected Rectangle starRect  = Rectangle.Empty;
		protected Rectangle[] moonRectangle = new Rectangle[4];
		public const int NumGasGiantPositions = 3;
		protected Rectangle[] gasGiantRect = null;
		protected Rectangle asteroidRect  = Rectangle.Empty;
		protected Rectangle cometRect = Rectangle.Empty;
		protected Rectangle ringRect  = Rectangle.Empty;
		protected Rectangle[] bgFeatureRectangle = new Rectangle[2];
		protected Rectangle planetRect  = Rectangle.Empty;
		protected bool showGasGiants = false;
		protected bool showAsteroids = false;
		protected bool showOrtCloud = false;
		protected bool showRings = false;
		protected bool showPlanets = false;
		protected bool showMoons = false;
		protected bool showBackgroundFeatures = false;

		protected bool showStarNames;
		protected Font starNameFont;
		protected PointF starNameOffset;
		protected int tradeMarkerSize;

		/// <summary>
		/// White with alpha 9 of 255: a faint tint that DrawBackground lays over space outside the
		/// map.
		/// </summary>
		protected Brush oobBrush = new SolidBrush(Color.FromArgb(9, 255, 255, 255));

		protected bool mouseInControl = false;
		/// <summary>
		/// Set to (-1,-1) while the mouse is outside the control; otherwise it is the result of
		/// PointToSquare, which can lie off the map.
		/// </summary>
		protected Point _squareUnderMouse = Point.Empty;
		protected bool _showMouseSquareBracket = true;

		protected bool _drawBlank = false;

		protected bool _pushScrollAllowed = true;
		protected bool _scrollFast = false;
		protected ScrollDirBits _scrollDir = ScrollDirBits.NONE;

		/// <summary>
		/// One-shot timer (AutoReset off) that TickHandler restarts in its finally block, so ticks
		/// never overlap and a tick that throws does not stop later ticks.
		/// </summary>
		protected System.Timers.Timer ticker = new System.Timers.Timer();
		/// <summary>
		/// Current push-scroll speed in pixels per tick. CheckPushScroll raises it toward
		/// maxScrollRate while the cursor stays at an edge and cuts it to a third otherwise.
		/// maxScrollRate and keyScrollRate come from SettingsChanged.
		/// </summary>
		private int mouseScrollRate = 12;
		private int maxScrollRate;
		private int keyScrollRate;

		/// <summary>
		/// Screen cursor position, recorded by CheckPushScroll on each tick.
		/// </summary>
		protected Point lastMousePos = Point.Empty;
		/// <summary>
		/// True from a left-button press until release or mouse leave. Dragging becomes true only
		/// after the cursor moves 3 pixels with the button held.
		/// </summary>
		private bool dragButtonDown = false;
		/// <summary>
		/// Point where mouse was clicked, in screen coords, for map drag
		/// </summary>
		private Point dragStart;
		/// <summary>
		/// ScrollPos at drag start
		/// </summary>
		private Point dragStartMapPos;
		protected ViewMode viewMode = ViewMode.Game;
		/// <summary>
		/// The screen real estate used in Draw, the area in which map squares are drawn.
		/// Used to animate within the map drawing area for, e.g., drawing a
		/// big wormhole.
		/// </summary>
		protected Rectangle mapDrawArea = Rectangle.Empty;

		/// <summary>
		/// Square size at the highest zoom, read in the constructor from the StarSystemZoom4
		/// descriptor.
		/// </summary>
		protected Size maxSquareSize;

		//used to smoothly scroll with push mouse
		private ScrollDirBits mouseScrollBits = ScrollDirBits.NONE;

		private string _toolTipText = null;

		/// <summary>
		/// Consulted by GetTradeRouteToolTip, which first converts the point into map pixels and
		/// then asks each route.
		/// </summary>
		protected List<TradeRouteVisualizer> tradeRoutes = new List<TradeRouteVisualizer>();

		public StarMapViewer(StarMap s, ViewMode v)
			: this(s, v, null)
		{
		}

		/// <summary>
		/// Order matters here. sMap and the zoom parameters must be set before ConfigureForMode,
		/// because setting ZoomLevel there divides by the old squareSz and calls sMap.OnMap.
		/// Toggles backed by settings are applied only outside single-star zoom; in that mode the
		/// field defaults stay.
		/// </summary>
		public StarMapViewer(StarMap s, ViewMode v, Player p)
		{
			viewMode = v;
			this.Player = p;
			sMap = s;
			imageManager = Armada.imageManager;

			// UserPaint, AllPaintingInWmPaint and OptimizedDoubleBuffer together make OnPaint draw
			// everything into an off-screen buffer, which avoids flicker during the 50 ms scroll
			// repaints.
			this.SetStyle(ControlStyles.UserPaint |
				ControlStyles.AllPaintingInWmPaint |
				ControlStyles.OptimizedDoubleBuffer, true);
			this.UpdateStyles();

			SetDisplayParaamsForZoom();

			// set up ticker for scrolling AND animation
			ticker.Interval = 50;
			// Raising Elapsed through this control runs TickHandler on the UI thread, so it can
			// change scroll state and Cursor directly.
			ticker.SynchronizingObject = this;
			ticker.Elapsed += new ElapsedEventHandler(TickHandler);
			ticker.AutoReset = false;

			ConfigureForMode();
			SettingsChanged();

			PanelDescriptor pd = PanelDescriptor.GetDescriptor("StarSystemZoom4");
			maxSquareSize = pd.Size;

			if (viewMode != ViewMode.GameSingleStarZoom)
			{
				// Assigning through the setters also writes ShowScan, ShowGrid and ShowMoveRange
				// back to Properties.Settings.Default; the dust and trade-route setters only store
				// the value.
				ShowScannedSpace = Properties.Settings.Default.ShowScan;
				ShowGrid = Properties.Settings.Default.ShowGrid;
				ShowMoveLimits = Properties.Settings.Default.ShowMoveRange;
				ShowDustDensity = Properties.Settings.Default.ShowDust;
				ShowTradeRoutes = Properties.Settings.Default.ShowTradeRoutes;
			}
		}

		/// <summary>
		/// The static constructor runs before any instance constructor. That way SmallSquareSize is
		/// ready when SetDisplayParaamsForZoom divides by it for SquareScaleX and SquareScaleY.
		/// </summary>
		static StarMapViewer()
		{
			PanelDescriptor pd = PanelDescriptor.GetDescriptor("StarSystemZoom0");
			SmallSquareSize = pd.Size;
		}

		/// <summary>
		/// Stops the ticker before setting disposed. TickHandler checks that flag, so a tick
		/// already queued on the UI thread returns without touching the control. Repeated calls
		/// return at once, and an exception from base disposal is only traced.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if (disposed)
				return;
			ticker.Stop();
			ticker.Dispose();
			disposed = true;
			try
			{
				base.Dispose( disposing );
			}
			catch
			{
				Trace.WriteLine("Exception caught disposing star map");
			}
		}

		/* Square shape: The map squares are arranged in rows where every
		 * odd row is shifted by half a square, resulting in a hexagonal
		 * neighbourhood for every square.
		 * 
		 *   /\  /\
		 *  /  \/  \
		 *  |  /\  |
		 *  \ /  \ /
		 *   \/  \/
		 *   Examples of shapes made up from hexagonal squares.
		 * 
		 * An imaginary rectangle can be constructed around this hexagon to get the
		 * shape & measurements of the graphic, which is the game's basic unit
		 * for the map.
		 */

		public virtual int ZoomLevel
		{
			get
			{
				return _zoomLevel;
			}
			set
			{
				// A request of 7 becomes 4 and -1 becomes 0. If the clamped value equals the
				// current level, nothing happens and no events fire.
				if (value < MIN_ZOOM_LEVEL)
					value = MIN_ZOOM_LEVEL;
				if (value > MAX_ZOOM_LEVEL)
					value = MAX_ZOOM_LEVEL;
				if (value != _zoomLevel)
				{
					// store mouse position prior to zoom change
					Point mousePos = Cursor.Position;
					// The cursor is clamped into the client area, so the square held fixed across
					// the zoom is one inside the control even when zoom is triggered with the
					// mouse outside.
					mousePos = PointToClient(mousePos);
					mousePos.X = Math.Max(0, mousePos.X);
					mousePos.Y = Math.Max(0, mousePos.Y);
					mousePos.X = Math.Min(ClientSize.Width, mousePos.X);
					mousePos.Y = Math.Min(ClientSize.Height, mousePos.Y);

					// take old square size and old zoom level
					Size origSqSz = this.squareSz;
					// origSquareTopLeft is reused to hold the cursor's offset inside that square
					// at the old size.
					Point squareBelowMouse = this.PointToSquare(mousePos);
					Point origSquareTopLeft = this.SquareToPoint(squareBelowMouse);
					origSquareTopLeft.X = mousePos.X - origSquareTopLeft.X;
					origSquareTopLeft.Y = mousePos.Y - origSquareTopLeft.Y;

					// set new zoom level, establish pixel dimension
					this._zoomLevel = value;
					this.SetDisplayParaamsForZoom();

					// set the scroll position without adjustment
					this.scrollPos.X = squareBelowMouse.X * this.squareSz.Width - mousePos.X;
					if ((squareBelowMouse.Y & 1) == 1)
						this.scrollPos.X += this.squareSz.Width / 2;
					this.scrollPos.Y = squareBelowMouse.Y * this.squareSz.Height - mousePos.Y;
					this.scrollPos.X += origSquareTopLeft.X * this.squareSz.Width / origSqSz.Width;
					this.scrollPos.Y += origSquareTopLeft.Y * this.squareSz.Height / origSqSz.Height;

					// now what if the square under the mouse isn't entirely on the board?
					if (this.sMap.OnMap(squareBelowMouse))
					{
						// If an edge of the control would cut off the zoomed square, the scroll
						// shifts by the overshoot so the square sits wholly inside. The cursor is
						// moved by the same adjustment, except in single-star zoom.
						Point sAtTopLeft = this.SquareToPoint(squareBelowMouse);
						Point adjust = Point.Empty;
						if (sAtTopLeft.X < 0)
							adjust.X = sAtTopLeft.X;
						if (sAtTopLeft.X > this.ClientRectangle.Width - this.squareSz.Width)
							adjust.X = -(this.ClientRectangle.Width - this.squareSz.Width - sAtTopLeft.X);
						if (sAtTopLeft.Y < 0)
							adjust.Y = sAtTopLeft.Y;
						if (sAtTopLeft.Y > this.ClientRectangle.Height - this.squareSz.Height)
							adjust.Y = -(this.ClientRectangle.Height - this.squareSz.Height - sAtTopLeft.Y);

						// if the mouse pos got off board, readjust
						Point newPos = new Point(mousePos.X + adjust.X, mousePos.Y + adjust.Y);
						if (adjust.X != 0)
						{
							this.scrollPos.X += adjust.X;
							if (viewMode != ViewMode.GameSingleStarZoom)
								Cursor.Position = PointToScreen(newPos);
						}
						if (adjust.Y != 0)
						{
							this.scrollPos.Y += adjust.Y;
							if (viewMode != ViewMode.GameSingleStarZoom)
								Cursor.Position = PointToScreen(newPos);
						}
					}

					// Clamping can still move the map. If the cursor then lies over a different
					// square, it is moved to the centre of the original square so the hovered
					// square stays the same through the zoom.
					this.ValidateScrollPos();
					this.UpdateSquareUnderMouse();
					if (squareBelowMouse != this.squareUnderMouse && viewMode != ViewMode.GameSingleStarZoom)
					{
						Point ourMouseScreenPos = this.SquareToPoint(squareBelowMouse);
						ourMouseScreenPos.X += squareSz.Width / 2;
						ourMouseScreenPos.Y += squareSz.Height / 2;
						Cursor.Position = PointToScreen(ourMouseScreenPos);
						UpdateSquareUnderMouse();
					}
					this.Invalidate();

					// The subclass hook runs after squareSz and scroll are final; listeners then
					// receive the new visible area.
					OnZoomLevelChanged();
					FireViewAreaChangedEvent();
				}
			}
		}

		/// <summary>
		/// While set, OnPaint fills the client with black and draws nothing else, and GetSubArea
		/// returns no tooltip.
		/// </summary>
		public bool DrawBlank
		{
			get
			{
				return _drawBlank;
			}
			set
			{
				_drawBlank = value;
				this.Invalidate();
			}
		}

		/// <summary>
		/// OnPaint reads this to decide whether DrawFleets runs; changing it does not repaint.
		/// </summary>
		public bool ShowFleets
		{
			get
			{
				return showFleets;
			}
			set
			{
				showFleets = value;
			}
		}

		public bool ShowFleetRoutes
		{
			get
			{
				return showFleetRoutes;
			}
			set
			{
				showFleetRoutes = value;
			}
		}

		bool _showMoveLimits = true;
		/// <summary>
		/// Every assignment is saved to the ShowMoveRange setting, including the one made while the
		/// constructor loads settings.
		/// </summary>
		public bool ShowMoveLimits
		{
			get
			{
				return _showMoveLimits;
			}
			set
			{
				_showMoveLimits = value;
				Properties.Settings.Default.ShowMoveRange = value;
			}
		}

		public bool showMouseSquareBracket
		{
			get
			{
				return _showMouseSquareBracket;
			}
			set
			{
				_showMouseSquareBracket = value;
			}
		}

		/// <summary>
		/// Repaints only when the value actually changes. OnPaint then draws the white bracket at
		/// SelectedSquare if that square is inside the drawn range.
		/// </summary>
		public bool ShowSelectedSquare
		{
			get
			{
				return _showSelectedSquare;
			}
			set
			{
				if (_showSelectedSquare != value)
					Invalidate();
				_showSelectedSquare = value;
			}
		}

		/// <summary>
		/// Every assignment is saved to the ShowScan setting.
		/// </summary>
		public bool ShowScannedSpace
		{
			get
			{
				return this._showScannedSpace;
			}
			set
			{
				this._showScannedSpace = value;
				Properties.Settings.Default.ShowScan = value;
			}
		}

		public bool ShowDustDensity
		{
			get { return _showDustDensity; }
			set
			{
				_showDustDensity = value;
			}
		}

		public bool ShowTradeRoutes { get; set; }

		/// <summary>
		/// Every assignment is saved to the ShowGrid setting.
		/// </summary>
		public bool ShowGrid
		{
			get
			{
				return this._showGrid;
			}
			set
			{
				this._showGrid = value;
				Properties.Settings.Default.ShowGrid = value;
			}
		}

		public bool ShowMoveAreas { get; set; }

		public bool pushScrollAllowed
		{
			get
			{
				return this._pushScrollAllowed;
			}
			set
			{
				this._pushScrollAllowed = value;
			}
		}

		public bool scrollFast
		{
			get
			{
				return this._scrollFast;
			}
			set
			{
				this._scrollFast = value;
			}
		}
		public ScrollDirBits ScrollDir
		{
			get
			{
				return this._scrollDir;
			}
			set
			{
				this._scrollDir = value;
			}
		}
		public bool Dragging { get; private set; }

		public Point squareUnderMouse
		{
			get
			{
				return this._squareUnderMouse;
			}
		}
		/// <summary>
		/// Repaints when the value changes; the bracket itself shows only while ShowSelectedSquare
		/// is true.
		/// </summary>
		public SPos SelectedSquare
		{
			get
			{
				return this._selectedSquare;
			}
			set
			{
				if (this._selectedSquare != value)
					this.Invalidate();
				this._selectedSquare = value;
			}
		}
		/// <summary>
		/// Current square size divided by the zoom-0 square size, per axis, recalculated on every
		/// zoom change. For example, if zoom-0 squares were 20 wide and current ones 40,
		/// SquareScaleX would be 2.
		/// </summary>
		public float SquareScaleX { get; private set; }
		public float SquareScaleY { get; private set; }
		public static Size SmallSquareSize { get; private set; }
		/// <summary>
		/// Changing the viewing player repaints and changes which branches the tooltip builders
		/// take; null is handled as the designer or no-player case.
		/// </summary>
		public virtual Player Player
		{
			get
			{
				return this.player;
			}
			set
			{
				if (this.player != value)
				{
					this.player = value;
					this.Invalidate();
				}
			}
		}
		public bool DrawTestMovementBorders { get; set; }

		/// <summary>
		/// Opposite bits cancel: LEFT and RIGHT together leave X unchanged. Nothing happens unless
		/// the position moved. Otherwise the new position is clamped, the hover square is
		/// recomputed and view listeners are notified; ValidateScrollPos notifies them a second
		/// time if it had to clamp.
		/// </summary>
		public void ScrollView(ScrollDirBits dirBits, int amount)
		{
			Point scroll = new Point(this.scrollPos.X, this.scrollPos.Y);
			if ((dirBits & ScrollDirBits.LEFT) != 0)
				scroll.X -= amount;
			if ((dirBits & ScrollDirBits.RIGHT) != 0)
				scroll.X += amount;
			if ((dirBits & ScrollDirBits.UP) != 0)
				scroll.Y -= amount;
			if ((dirBits & ScrollDirBits.DOWN) != 0)
				scroll.Y += amount;

			// scroll if anything has changed
			if (scroll != this.scrollPos)
			{
				this.scrollPos = scroll;
				this.ValidateScrollPos();
				this.UpdateSquareUnderMouse();
				Invalidate();
				FireViewAreaChangedEvent();
			}
		}

		/// <summary>
		/// Zeroing scrollPos first makes SquareToPoint return map pixels. The square's centre is
		/// then placed at the client centre and shifted by mapDrawArea's location. Example: square
		/// (10,4) with 40×35 squares has centre (420,157), so in an 800×600 client scrollPos
		/// becomes (20,-143) before the shift. The result is not clamped by ValidateScrollPos.
		/// </summary>
		public void CentreView(Point cp)
		{
			scrollPos = Point.Empty;
			Point p = this.SquareToPoint(cp);
			p.X += squareSz.Width / 2;
			p.Y += squareSz.Height / 2;
			scrollPos.X = p.X - ClientSize.Width / 2;
			scrollPos.Y = p.Y - ClientSize.Height / 2;
			scrollPos.Offset(mapDrawArea.Location);
			Invalidate();
			FireViewAreaChangedEvent();
		}
		/// <summary>
		/// Like CentreView, but puts the square's centre horizontally at three quarters of the
		/// control's Width when right is true, or at one quarter otherwise. mapDrawArea is not
		/// applied.
		/// </summary>
		public void CentreSqaureInHalf(SPos cp, bool right)
		{
			scrollPos = Point.Empty;
			Point p = SquareToPoint(cp);
			p.X += squareSz.Width / 2;
			p.Y += squareSz.Height / 2;
			if (right)
				scrollPos.X = p.X - 3 * Width / 4;
			else
				scrollPos.X = p.X - Width / 4;
			scrollPos.Y = p.Y - ClientSize.Height / 2;
			Invalidate();
			FireViewAreaChangedEvent();
		}

		/// <summary>
		/// Returns the square's top-left corner in client pixels, with odd rows shifted right by
		/// half a square. Example: with 40×35 squares and scrollPos (10,0), square (3,1) maps to
		/// (130,35).
		/// </summary>
		public Point SquareToPoint(Point sq)
		{
			int x = sq.X * squareSz.Width - scrollPos.X;
			if (((sq.Y & 1) == 1))
				x += squareSz.Width / 2;
			int y = sq.Y * squareSz.Height - scrollPos.Y;
			return new Point(x, y);
		}

		public Point SquareToPoint(SPos sq)
		{
			return this.SquareToPoint(new Point(sq.X, sq.Y));
		}
		/// <summary>
		/// Pulls the square toward the client centre or pushes it away: its distance from the
		/// centre is divided by depth. Depth 1 matches SquareToPoint, and depth 2 moves a square at
		/// x=500 in an 800-wide client to 450.
		/// </summary>
		public Point SquareToPoint(SPos sq, float depth)
		{
			float x = sq.X * squareSz.Width - scrollPos.X;
			if (((sq.Y & 1) == 1))
				x += squareSz.Width / 2;
			float y = sq.Y * squareSz.Height - scrollPos.Y;
			// zoom out at crosshairs
			float centredX = x - ClientSize.Width / 2;
			float centredY = y - ClientSize.Height / 2;
			centredX /= depth;
			centredY /= depth;
			centredX += ClientSize.Width / 2;
			centredY += ClientSize.Height / 2;
			return new Point((int)centredX, (int)centredY);
		}
		/// <summary>
		/// Same top-left corner as SquareToPoint but in map pixels, with scroll ignored.
		/// </summary>
		public Point SquareToWorld(SPos sq)
		{
			int x = sq.X * squareSz.Width;
			if (((sq.Y & 1) == 1))
				x += squareSz.Width / 2;
			int y = sq.Y * squareSz.Height;
			return new Point(x, y);
		}

		/// <summary>
		/// Inverse of SquareToPoint. C# integer division truncates toward zero, so a negative
		/// coordinate is first lowered by one square less a pixel to get floor division: with
		/// 35-pixel rows, y=-10 becomes -44 and then -1, not 0. The row is found before x so odd
		/// rows can have their half-square shift removed.
		/// </summary>
		public Point PointToSquare(Point p)
		{
			//0, 0 is the topleft corner of the tile under the mouse

			// calculate y first so we can use it to determine the true x
			int y = p.Y + scrollPos.Y;
			if (y < 0)
				y -= squareSz.Height - 1;
			y /= squareSz.Height;
			// add x scroll position adjust for alternate rows
			int x = p.X + scrollPos.X;
			if (((y & 1) == 1))
				x -= squareSz.Width / 2;
			if (x < 0)
				//this adjust is to make 0,0 the top left corner of that tile, 
				//instead of -width,y
				x -= squareSz.Width - 1;
			x /= squareSz.Width;

			return new Point(x, y);
		}

		/// <summary>
		/// Splits scrollPos into the first square index, that square's pixel offset, and the number
		/// of squares needed to cover the client, rounded up to include a partial one; it uses the
		/// squareSz parameter, not the field. Example: scrollPos.X 90, width 40 and client 200 give
		/// start 2, offset -10 and ext 6. For -50, truncation gives start -1 and offset 10, which
		/// OnPaint then clips.
		/// </summary>
		public void CalcSquaresToDraw(Size squareSz, out Size start, out Size ext, out Size offset)
		{
			start = Size.Empty;
			offset = Size.Empty;
			ext = Size.Empty;

			// calculate start square and pixel offset for x
			int mod = scrollPos.X % squareSz.Width;
			start.Width = scrollPos.X / squareSz.Width;
			offset.Width = -mod;
			ext.Width = (ClientRectangle.Width + mod + squareSz.Width - 1) / squareSz.Width;

			// same for y
			mod = scrollPos.Y % squareSz.Height;
			start.Height = scrollPos.Y / squareSz.Height;
			offset.Height = -mod;
			ext.Height = (ClientRectangle.Height + mod + squareSz.Height - 1) / squareSz.Height;
		}

		/// <summary>
		/// Counts whole squares only. Position and size are truncated, so partly visible edge
		/// squares are dropped and the odd-row shift is ignored.
		/// </summary>
		public Rectangle GetVisibleArea()
		{
			Rectangle area = Rectangle.Empty;
			area.X = this.scrollPos.X / this.squareSz.Width;
			area.Y = this.scrollPos.Y / this.squareSz.Height;
			area.Width = this.ClientSize.Width / this.squareSz.Width;
			area.Height = this.ClientSize.Height / this.squareSz.Height;
			return area;
		}

		public bool WholeMapVisible()
		{
			if (this.scrollPos.X > this.squareSz.Width)
				return false;
			if (this.scrollPos.Y > this.squareSz.Height)
				return false;
			if (this.scrollPos.X + this.sMap.Width * this.squareSz.Width >
				this.ClientSize.Width)
				return false;
			if (this.scrollPos.Y + this.sMap.Height * this.squareSz.Height >
				this.ClientSize.Height)
				return false;
			return true;
		}

		/// <summary>
		/// With a modifier of 1.5 this gives a push-scroll ceiling of 30 and a key rate of 15
		/// pixels per tick; results are truncated to int.
		/// </summary>
		public void SettingsChanged()
		{
			float speedMod = Properties.Settings.Default.ScrollSpeedModifier;
			this.maxScrollRate = (int)(20 * speedMod);
			this.keyScrollRate = (int)(10 * speedMod);
		}

		/// <summary>
		/// The synchronized add and remove lock on the instance, so subscriptions made from other
		/// threads do not race on the delegate field.
		/// </summary>
		public event MouseSquareChanged mouseSquareChanged
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				mouseSquareChangedHandler += value;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				mouseSquareChangedHandler -= value;
			}
		}

		public event ViewAreaChanged viewAreaChanged
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				viewAreaChangedHandler += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				viewAreaChangedHandler -= value;
			}
		}

		/// <summary>
		/// Stops the ticker without disposing it, which ends scrolling and animation ticks.
		/// </summary>
		public void OnEndGame()
		{
			ticker.Stop();
		}
		#region Event firing
		/// <summary>
		/// Fires the mouseSquareChanged event if anyone has subscribed.
		/// </summary>
		private void FireMouseSquareChangedEvent()
		{
			// valid is true only while the mouse is over the control and the square lies on the
			// map. Outside the control, square keeps its default value.
			if (this.mouseSquareChangedHandler == null)
				return;
			MSChangedEventArgs e = new MSChangedEventArgs();
			e.inControl = this.mouseInControl;
			if (this.mouseInControl)
			{
				e.valid = this.sMap.OnMap(this.squareUnderMouse);
				e.square = this.squareUnderMouse;
			}
			else
				e.valid = false;
			this.mouseSquareChangedHandler(e);
		}


		protected void FireViewAreaChangedEvent()
		{
			if (this.viewAreaChangedHandler == null)
				return;
			ViewAreaChangedArgs e = new ViewAreaChangedArgs();
			e.visibleArea = this.GetVisibleArea();
			this.viewAreaChangedHandler(e);
		}
		#endregion Event firing
		#region Overrides

		/// <summary>
		/// Paints in layers: background with the out-of-bounds tint, then stars, optional fleets,
		/// the selected-square bracket, and finally the hover bracket.
		/// </summary>
		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics g = e.Graphics;

			if (DrawBlank)
			{
				g.FillRectangle(Brushes.Black, ClientRectangle);
				return;
			}
			Size start, ext, offset;
			this.CalcSquaresToDraw(this.squareSz, out start, out ext, out offset);

			this.DrawBackground(e);

			// prevent overdraw through map edge
			if (start.Height < 0)
			{
				// Clips the range to the map's rows and columns. Each leading square skipped moves
				// the offset one square further. Example: scrollPos.X -50 with 40-pixel squares
				// gives start -1 and offset 10, and after clipping start 0 and offset 50, which is
				// exactly where SquareToPoint puts square 0.
				ext.Height += start.Height;
				offset.Height -= start.Height * this.squareSz.Height;
				start.Height = 0;
			}
			// Trims the far end so GetStarAt is never asked for a row or column past the map.
			if (start.Height + ext.Height > this.sMap.Height)
				ext.Height -= start.Height + ext.Height - this.sMap.Height;
			if (start.Width < 0)
			{
				ext.Width += start.Width;
				offset.Width -= start.Width * this.squareSz.Width;
				start.Width = 0;
			}
			if (start.Width + ext.Width > this.sMap.Width)
				ext.Width -= start.Width + ext.Width - this.sMap.Width;

			DrawStars(g, start, ext, offset);
			if (ShowFleets)
				DrawFleets(g, start, ext, offset);

			// Because planet images are drawn so big, the 'set square' brackets
			// need to be drawn after the planets

			// draw selected square
			if (ShowSelectedSquare && (SelectedSquare.X >= start.Width &&
				SelectedSquare.X < start.Width + ext.Width &&
				SelectedSquare.Y >= start.Height &&
				SelectedSquare.Y < start.Height + ext.Height))
			{
				Point p = this.SquareToPoint(new Point(SelectedSquare.X,
					SelectedSquare.Y));
				g.DrawImage(this.squareSurroundAlphaWhiteBM,
					p.X, p.Y, this.squareSz.Width, this.squareSz.Height);
			}
			DrawCursorGraphics(e);
		}

		/// <summary>
		/// A new client size changes how many squares fit, so listeners receive the new visible
		/// area.
		/// </summary>
		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			this.Invalidate();
			FireViewAreaChangedEvent();
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);
		}

		/// <summary>
		/// Takes keyboard focus so scroll keys reach this control, but returns early while the chat
		/// window has focus. In that case mouseInControl stays false, so there is no hover bracket
		/// or square tracking until the mouse enters again.
		/// </summary>
		protected override void OnMouseEnter(EventArgs e)
		{
			base.OnMouseEnter(e);
			//don't steal keyboard focus from chat window
			if (Game.MainGamePanel != null &&
				Game.MainGamePanel.chatWindow != null &&
				Game.MainGamePanel.chatWindow.HasFocus())
				return;

			Focus();
			this.mouseInControl = true;
			this.UpdateSquareUnderMouse();
			this.Invalidate();
		}

		/// <summary>
		/// Marking the mouse as outside sets the hover square to (-1,-1), fires the change event
		/// and cancels any drag.
		/// </summary>
		protected override void OnMouseLeave(EventArgs e)
		{
			base.OnMouseLeave(e);
			this.mouseInControl = false;
			this.UpdateSquareUnderMouse();
			dragButtonDown = false;
			StopDragging(); // probably redundant due to Capture
			Invalidate();
		}

		/// <summary>
		/// The map follows the cursor: the new scroll is the drag-start scroll plus the
		/// start-minus-current distance. Example: pressing at (100,100) with scroll (0,0) and
		/// moving to (130,100) sets scroll (-30,0), moving the map 30 pixels right. Moves under 3
		/// pixels do not start a drag, and the hover square updates either way.
		/// </summary>
		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			if (dragButtonDown && viewMode != ViewMode.GameSingleStarZoom)
			{//dragging map

                //drag distance from the point at which the mouse was originally depressed
				Point movDist = new Point(dragStart.X - e.Location.X, dragStart.Y - e.Location.Y);
				// Don't start dragging on every tiny mousemove
				if (!Dragging && (Math.Abs(movDist.X) >= 3 ||
					Math.Abs(movDist.Y) >= 3))//real mouse trembling
				{
					Dragging = true;
					Cursor = System.Windows.Forms.Cursors.Hand;
				}
				if (Dragging)
				{
					Point pAdjust = dragStartMapPos;
					pAdjust.Offset(movDist);
					this.scrollPos = pAdjust;
					this.ValidateScrollPos();
					this.Invalidate();
					FireViewAreaChangedEvent();
				}
			}
			UpdateSquareUnderMouse();
		}

		/// <summary>
		/// Only the left button arms a drag; it records the press point and the current scroll as
		/// the base for OnMouseMove.
		/// </summary>
		protected override void OnMouseDown(MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Left)
			{
				dragButtonDown = true;
				dragStart = e.Location;
				dragStartMapPos = scrollPos;
			}
			base.OnMouseDown(e);
		}

		/// <summary>
		/// Releasing the left button ends any drag and restores the default cursor.
		/// </summary>
		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);
			if (e.Button == MouseButtons.Left)
			{
				dragButtonDown = false;
				StopDragging();
			}
		}

		/// <summary>
		/// Losing focus ends a drag, but dragButtonDown stays set until the button is released or
		/// the mouse leaves.
		/// </summary>
		protected override void OnLeave(EventArgs e)
		{
			StopDragging();
			base.OnLeave(e);
		}

		/// <summary>
		/// Returning true for every key keeps arrows, Tab and other navigation keys from being used
		/// for focus navigation, so they reach this control's key events.
		/// </summary>
		protected override bool IsInputKey(Keys keyData)
		{
			return true;
		}

		/// <summary>
		/// Subclasses return true when their animation changed and needs repainting; TickHandler
		/// then refreshes once for that tick.
		/// </summary>
		protected virtual bool DoAnimation()
		{
			return false;
		}

		protected virtual void OnZoomLevelChanged()
		{
		}
		#endregion Overrides

		/// <summary>
		/// Setting ZoomLevel goes through its setter, which recomputes squareSz and scroll, so
		/// squareSz must already be non-zero.
		/// </summary>
		private void ConfigureForMode()
		{
			if (viewMode == ViewMode.GameSingleStarZoom)
			{
				this.ZoomLevel = MAX_ZOOM_LEVEL;
				this.showMouseSquareBracket = false;
				this.pushScrollAllowed = false;
			}
			if (viewMode == ViewMode.Game ||
				viewMode == ViewMode.GameSingleStarZoom)
			{
				ShowFleets = true;
				ShowFleetRoutes = true;
			}
			else
			{
				ShowFleets = false;
				ShowFleetRoutes = false;
			}
		}

		private void LoadGraphics()
		{
			backgroundBM = imageManager.LoadFile(@"Art\StarMap\background1.png");
			Bitmap temp;
			foreach (Star.StarType st in Star.StarType.items)
			{
				temp = imageManager.LoadFile(st.imageName);
				starImages[st.index] = temp;
			}
			foreach (Star.PlanetType pt in Star.PlanetType.items)
			{
				if (!pt.isValid)
					continue;
				temp = imageManager.LoadFile(pt.imageName);
				planetImages[pt.index] = temp;
			}

			squareSurroundFWhiteBM = imageManager.LoadFile(@"Art\StarMap\SquareSurround Full White.png");
			squareSurroundAlphaWhiteBM = imageManager.LoadFile(@"Art\StarMap\SquareSurround AlphaWhite.png");
			squareSurroundAlphaGreenBM = imageManager.LoadFile(@"Art\StarMap\SquareSurround AlphaGreem.png");
			squareSurroundAlphaRedBM = imageManager.LoadFile(@"Art\StarMap\SquareSurround AlphaRed.png");
			planetGasGiantBM = imageManager.LoadFile(@"Art\StarMap\Planet_GasGiant1.png");
			asteroidBeltBM = imageManager.LoadFile(@"Art\StarMap\AsteroidRingDust.png");
			ortCloudBM = imageManager.LoadFile(@"Art\StarMap\OrtCloud.png");
			randomBM = imageManager.LoadFile(@"Art\StarMap\QuestionMark.png");
		}

		/// <summary>
		/// Works in the main form's client coordinates and only in full-screen mode. An edge counts
		/// when the cursor is at or past it (within 3 pixels on the right, 1 at the bottom). Within
		/// 20 pixels of a corner, the neighbouring direction is added for diagonal scrolling.
		/// </summary>
		private void CheckPushScroll()
		{
			if (!pushScrollAllowed)
				return;
			// A drag controls scrolling, so push-scrolling is cleared while it lasts.
			if (this.Dragging)
			{
				this.mouseScrollBits = ScrollDirBits.NONE;
				return;
			}
			ScrollDirBits dir = ScrollDirBits.NONE;
			Point mp = Cursor.Position;
			ArmadaForm form = Armada.Form;
			mp = form.PointToClient(mp);

			// push scrolling only in full screen mode
			if (!form.FullScreen)
			{
				this.mouseScrollBits = ScrollDirBits.NONE;
				this.Cursor = System.Windows.Forms.Cursors.Default;
				return;
			}

			if (mp.X <= 0)
			{
				dir = dir | ScrollDirBits.LEFT;
				if (mp.Y < 20)
					dir = dir | ScrollDirBits.UP;
				if (mp.Y > form.Height - 20)
					dir = dir | ScrollDirBits.DOWN;
			}
			if (mp.Y <= 0)
			{
				dir = dir | ScrollDirBits.UP;
				if (mp.X < 20)
					dir = dir | ScrollDirBits.LEFT;
				if (mp.X > form.Width - 20)
					dir = dir | ScrollDirBits.RIGHT;
			}
			if (mp.X >= form.Width - 3)
			{
				dir = dir | ScrollDirBits.RIGHT;
				if (mp.Y < 20)
					dir = dir | ScrollDirBits.UP;
				if (mp.Y > form.Height - 20)
					dir = dir | ScrollDirBits.DOWN;
			}
			if (mp.Y >= form.Height - 1)
			{
				dir = dir | ScrollDirBits.DOWN;
				if (mp.X < 20)
					dir = dir | ScrollDirBits.LEFT;
				if (mp.X > form.Width - 20)
					dir = dir | ScrollDirBits.RIGHT;
			}

			lastMousePos = Cursor.Position;

			// accelerate scrolling
			if (this.mouseScrollBits != ScrollDirBits.NONE && dir != ScrollDirBits.NONE)
			{
				// Speed grows by a tenth of the maximum while the cursor stays at an edge, and
				// drops to a third otherwise. With a maximum of 20 and starting from rest, the
				// first edge tick only divides, then the rate climbs 2, 4, and so on up to 20.
				// After leaving the edge it falls 20, 6, 2, 0.
				this.mouseScrollRate += this.maxScrollRate / 10;
				if (this.mouseScrollRate > this.maxScrollRate)
					this.mouseScrollRate = this.maxScrollRate;
			}
			else
				this.mouseScrollRate /= 3;

			// The cursor image changes only when the direction changes, to the matching arrow, and
			// the default cursor returns when push-scrolling stops.
			if (dir != ScrollDirBits.NONE && this.mouseScrollBits != dir)
				switch (dir)
				{
					case ScrollDirBits.UP:
						this.Cursor = imageManager.cursors.scrollUp;
						break;
					case ScrollDirBits.DOWN:
						this.Cursor = imageManager.cursors.scrollDown;
						break;
					case ScrollDirBits.LEFT:
						this.Cursor = imageManager.cursors.scrollLeft;
						break;
					case ScrollDirBits.RIGHT:
						this.Cursor = imageManager.cursors.scrollRight;
						break;
					case (ScrollDirBits.UP | ScrollDirBits.LEFT):
						this.Cursor = imageManager.cursors.scrollUpLeft;
						break;
					case (ScrollDirBits.UP | ScrollDirBits.RIGHT):
						this.Cursor = imageManager.cursors.scrollUpRight;
						break;
					case (ScrollDirBits.DOWN | ScrollDirBits.LEFT):
						this.Cursor = imageManager.cursors.scrollDownLeft;
						break;
					case (ScrollDirBits.DOWN | ScrollDirBits.RIGHT):
						this.Cursor = imageManager.cursors.scrollDownRight;
						break;
					default:
						break;
				}
			if (dir == ScrollDirBits.NONE && this.mouseScrollBits != dir)
				this.Cursor = System.Windows.Forms.Cursors.Default;
			this.mouseScrollBits = dir;
		}

		/// <summary>
		/// Clamps scrollPos into GetScrollLimits, using Right and Bottom as the maxima; it repaints
		/// and notifies only if clamping moved the view.
		/// </summary>
		private void ValidateScrollPos()
		{
			Rectangle limits = this.GetScrollLimits();
			int xl = limits.Right, yl = limits.Bottom;
			int xc = limits.X, yc = limits.Y;

			Point scroll = this.scrollPos;
			// check limits
			if (scroll.X > xl)
				scroll.X = xl;
			if (scroll.Y > yl)
				scroll.Y = yl;
			if (scroll.X < xc)
				scroll.X = xc;
			if (scroll.Y < yc)
				scroll.Y = yc;
			// scroll if anything changed
			if (scroll != this.scrollPos)
			{
				this.scrollPos = scroll;
				this.Invalidate();
				FireViewAreaChangedEvent();
			}
		}

		/// <summary>
		/// The map may scroll until roughly half the control of empty space shows past either side.
		/// Example: a 50-column map with 40-pixel squares in an 800-wide control allows X from -440
		/// to 1560.
		/// </summary>
		private Rectangle GetScrollLimits()
		{
			// don't let the map scroll so far you can't see anything
			return new Rectangle(-(this.Width / 2 + this.squareSz.Width),
				-(this.Height / 2 + this.squareSz.Height),
				this.sMap.Width * this.squareSz.Width,
				this.sMap.Height * this.squareSz.Height);
		}

		#region DrawingRoutines
		/// <summary>
		/// The green hover bracket is drawn only while the mouse is over the control, the bracket
		/// is enabled and the square lies on the map.
		/// </summary>
		private void DrawCursorGraphics(PaintEventArgs e)
		{
			if (!mouseInControl)
				return;
			if (!_showMouseSquareBracket)
				return;

			Graphics g = e.Graphics;
			Point s = this.squareUnderMouse;
			if (sMap.OnMap(s))
			{
				Point p = this.SquareToPoint(s);
				g.DrawImage(squareSurroundAlphaGreenBM, p.X, p.Y,
					squareSz.Width, squareSz.Height);
			}
		}

		/// <summary>
		/// Tiles the background bitmap unscaled across the client, shifted by scrollPos modulo the
		/// tile size so it moves with the map, then tints space outside the map with oobBrush.
		/// </summary>
		private void DrawBackground(PaintEventArgs e)
		{
			Graphics g = e.Graphics;

			// draw background
			Size ext = Size.Empty, offset = Size.Empty;
			Size bSize = Size.Empty;
			bSize.Width = this.backgroundBM.Width;
			bSize.Height = this.backgroundBM.Height;

			// manually calculate start
			int mod = scrollPos.X % bSize.Width;
			if (mod < 0)
				mod = bSize.Width;
			offset.Width = -mod;
			ext.Width = (ClientRectangle.Width + mod + bSize.Width - 1) / bSize.Width;
			mod = scrollPos.Y % bSize.Height;
			if (mod < 0)
				mod = bSize.Height;
			offset.Height = -mod;
			ext.Height = (ClientRectangle.Height + mod + bSize.Height - 1) / bSize.Height;

			for (int y = 0; y < ext.Height; ++y)
			{
				int yPos = y * bSize.Height + offset.Height;
				for (int x = 0; x < ext.Width; ++x)
				{
					int xPos = x * bSize.Width + offset.Width;
					g.DrawImageUnscaled(this.backgroundBM, xPos, yPos);
				}
			}

			//out of bounds areas
			int fillBegX = 0;
			int fillBegY = 0;
			// Left and right bands span the full height; top and bottom bands fill only the width
			// between them, so no area is tinted twice. The right edge sits half a square past the
			// last column to leave room for shifted odd rows.
			if (scrollPos.X < 0)
			{
				fillBegX = -scrollPos.X;
				g.FillRectangle(oobBrush, 0, 0, fillBegX, ClientSize.Height);
			}

			int pastRightEdge = sMap.Width * squareSz.Width + squareSz.Width / 2; //half a square past the edge
			pastRightEdge -= scrollPos.X;
			int fillEndX = 0;
			if (pastRightEdge < ClientSize.Width)
			{
				fillEndX = ClientSize.Width - pastRightEdge;
				g.FillRectangle(oobBrush, pastRightEdge, 0, fillEndX, ClientSize.Height);
			}

			if (scrollPos.Y < 0)
			{
				//handles top;
				g.FillRectangle(oobBrush, fillBegX, 0,
					ClientSize.Width - fillBegX - fillEndX, -scrollPos.Y);
			}

			int yTop = sMap.Height * squareSz.Height;
			yTop -= scrollPos.Y;
			if (yTop < ClientSize.Height)
			{
				int h = ClientSize.Height - yTop;
				g.FillRectangle(oobBrush, fillBegX, yTop,
					ClientSize.Width - fillBegX - fillEndX, h);
			}
		}
		/// <summary>
		/// start, ext, and offset measured in Squares and Pixels
		/// </summary>
		private void DrawStars(Graphics g, Size start, Size ext, Size offset)
		{
			// For each square, draws back to front: Oort cloud, asteroid belt, star, planet and
			// name, each only when the zoom level enables it. RANDOM tri-states add a
			// question-mark image at planet size.
			Rectangle destRect = Rectangle.Empty;
			for (int y = 0; y < ext.Height; ++y)
			{
				//lets calculate the whether we're dealing with even or odd numbers
				//because they're actually rendered to slightly different places
				int yPixels = squareSz.Height * y + offset.Height;
				int halfWidthEvenRow = offset.Width;
				int squareStart = start.Width;
				int squareCountModifer = ext.Width;
				// Odd rows sit half a square to the right. If that leaves a gap at the left edge
				// and a column exists there, the row starts one square earlier and draws one more.
				// Example: an offset of -10 with 40-pixel squares becomes 10, which is then moved
				// to -30.
				if (((y + start.Height) & 1) == 1)
				{
					halfWidthEvenRow += squareSz.Width / 2;
					if (halfWidthEvenRow > 0 && squareStart > 0)
					{
						halfWidthEvenRow -= squareSz.Width;
						--squareStart;
						++squareCountModifer;
					}
				}

				for (int x = 0; x < squareCountModifer; ++x)
				{
					Star star = sMap.GetStarAt(x + squareStart, y + start.Height);
					if (star == null)
						continue;
					int xPixels = squareSz.Width * x + halfWidthEvenRow;
					if (showOrtCloud && star.ortCloud != Star.TriState.NO)
					{
						destRect.Width = squareSz.Width;
						destRect.Height = squareSz.Height;
						destRect.X = xPixels;
						destRect.Y = yPixels;
						g.DrawImage(ortCloudBM, destRect);
						if (star.ortCloud == Star.TriState.RANDOM)
						{
							destRect.Height = planetRect.Height;
							destRect.Width = planetRect.Width;
							// The question mark for a random Oort cloud sits near the square's
							// right edge, a quarter of its own height down.
							destRect.X += squareSz.Width - (5 * destRect.Width / 4);
							destRect.Y += destRect.Height / 4;
							g.DrawImage(randomBM, destRect);
						}
					}
					if (showAsteroids && star.asteroidBelt != Star.TriState.NO)
					{
						destRect = asteroidRect;
						destRect.X += xPixels;
						destRect.Y += yPixels;
						g.DrawImageUnscaled(asteroidBeltBM, destRect);
						if (star.asteroidBelt == Star.TriState.RANDOM)
						{
							destRect.Height = planetRect.Height;
							destRect.Width = planetRect.Width;
							destRect.X += destRect.Width / 3;
							destRect.Y = destRect.Y = yPixels +
								(squareSz.Height - destRect.Height) / 2;
							g.DrawImage(randomBM, destRect);
						}
					}

					destRect = starRect;
					destRect.X += xPixels;
					destRect.Y += yPixels;
					g.DrawImage(starImages[star.starTypeIndex], destRect);

					if (showPlanets && star.planetType.isValid)
					{
						destRect = planetRect;
						destRect.X += xPixels;
						destRect.Y += yPixels;
						g.DrawImage(planetImages[star.planetTypeIndex], destRect);
					}
					// draw the star's name (at a proper zoom level)
					if (showStarNames)
					{
						Brush nameBrush = Brushes.AntiqueWhite;
						PointF point = this.starNameOffset;
						point.X += xPixels;
						point.Y += yPixels;
						// Centres the name horizontally on starNameOffset, whose Y already lifts
						// the text by the font height.
						point.X -= g.MeasureString(star.name, this.starNameFont).Width / 2;
						g.DrawString(star.name, this.starNameFont,
							nameBrush, point);
					}
				}
			}
		}

		private void DrawFleets(Graphics g, Size start, Size ext, Size offset)
		{
		}
		#endregion

		/// <summary>
		/// Repaints and fires mouseSquareChanged only when the square changes, so moving within one
		/// square does neither.
		/// </summary>
		private void UpdateSquareUnderMouse()
		{
			// calculate square
			Point sAlt = this.squareUnderMouse;
			if (this.mouseInControl)
			{
				this._squareUnderMouse = this.PointToSquare(
					this.PointToClient(Cursor.Position));
			}
			else
				_squareUnderMouse = new Point(-1, -1);
			if (sAlt != this.squareUnderMouse)
			{
				this.Invalidate();
				FireMouseSquareChangedEvent();
			}
		}


		/// <summary>
		/// This handler is run when the Timer fires. The two <br />
		/// responsibilities are scrolling and animation <br />
		/// </summary>
		/// <param name="sender">Object - sender</param>
		/// <param name="e">EventArgs - storage for any info</param>
		private void TickHandler(object sender, ElapsedEventArgs e)
		{
			// A tick may already be queued when Dispose runs. Returning before the try also skips
			// the restart in finally.
			if (disposed)
				return;
			try
			{
				bool needRefresh = false;
				// are we scrolling?
				this.CheckPushScroll();
				// Key-set and edge directions are combined. The amount is the larger of the key
				// and push rates, tripled when scrollFast is set: a key rate of 10 and a push rate
				// of 6 with scrollFast give 30 pixels.
				ScrollDirBits scrollBits = this._scrollDir | this.mouseScrollBits;
				int amt = Math.Max(this.keyScrollRate, this.mouseScrollRate);
				if (this._scrollFast)
					amt *= 3;
				if (scrollBits != ScrollDirBits.NONE)
				{
					this.ScrollView(scrollBits, amt);
					needRefresh = true;
				}
				// Scrolling and animation share a single repaint per tick.
				needRefresh |= DoAnimation();
				if(needRefresh)
					RefreshInternal();
				if (viewMode == ViewMode.Game)
				{
					if (ScreenCapture.Active)
						ScreenCapture.CaptureWindow(Armada.Form);
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				// Restarted on every path through the try, including after an exception, because
				// AutoReset is off.
				ticker.Start();
			}
		}
		/// <summary>
		/// Refresh paints immediately instead of waiting for the next paint message; subclasses can
		/// override how a tick repaints.
		/// </summary>
		protected virtual void RefreshInternal()
		{
			this.Refresh();
		}

		/// <summary>
		/// Loads the layout for the current level from the descriptor named by appending the level,
		/// for example StarSystemZoom2. Each show flag is true for a nonzero value. A feature's
		/// areas are read only when it is enabled, so disabled features keep rectangles from an
		/// earlier level.
		/// </summary>
		private void SetDisplayParaamsForZoom()
		{
			string zoom = "StarSystemZoom" + _zoomLevel;
			PanelDescriptor pd = PanelDescriptor.GetDescriptor(zoom);

			squareSz = pd.Size;

			starRect = pd.GetArea("StarArea");

			showGasGiants = (pd.GetValue("ShowGasGiants") != 0);
			if (showGasGiants)
			{
				gasGiantRect = new Rectangle[3];
				gasGiantRect[0] = pd.GetArea("GasGiantArea1");
				gasGiantRect[1] = pd.GetArea("GasGiantArea2");
				gasGiantRect[2] = pd.GetArea("GasGiantArea3");
			}

			showAsteroids = (pd.GetValue("ShowAsteroids") != 0);
			if (showAsteroids)
				asteroidRect = pd.GetArea("AsteroidArea");

			showOrtCloud = (pd.GetValue("ShowComets") != 0);
			if (showOrtCloud)
				cometRect = pd.GetArea("CometArea");

			showRings = (pd.GetValue("ShowRings") != 0);
			if (showRings)
				ringRect = pd.GetArea("RingArea");

			showPlanets = (pd.GetValue("ShowPlanet") != 0);
			if (showPlanets)
				planetRect = pd.GetArea("PlanetArea");

			showMoons = (pd.GetValue("ShowMoons") != 0);
			if (showMoons)
			{
				moonRectangle[0] = pd.GetArea("MoonArea1");
				moonRectangle[1] = pd.GetArea("MoonArea2");
				moonRectangle[2] = pd.GetArea("MoonArea3");
				moonRectangle[3] = pd.GetArea("MoonArea4");
			}

			showBackgroundFeatures = (pd.GetValue("ShowBackgroundFeatures") != 0);
			if (showBackgroundFeatures)
			{
				bgFeatureRectangle[0] = pd.GetArea("BGArea1");
				bgFeatureRectangle[1] = pd.GetArea("BGArea2");
			}

			this.showStarNames = (pd.GetValue("ShowName") != 0);
			if (this.showStarNames)
			{
				Point offset = pd.GetPoint("NamePoint");
				this.starNameOffset.X = offset.X;
				this.starNameOffset.Y = offset.Y;
				// Level 1 uses the small font and level 2 the medium one; any other level that
				// shows names uses the large one.
				if (_zoomLevel == 1)
					this.starNameFont = CommonUI.StarNameSmall.font;
				else if (_zoomLevel == 2)
					this.starNameFont = CommonUI.StarNameMedium.font;
				else
					this.starNameFont = CommonUI.StarNameLarge.font;
				// Raising the name by the font height places the text above the descriptor's name
				// point.
				this.starNameOffset.Y -= this.starNameFont.Height;
			}
			else
				this.starNameOffset.Y = this.squareSz.Height / 2;

			this.tradeMarkerSize = pd.GetValue("TradeMarkerSize");

			this.SquareScaleX = (float)squareSz.Width / (float)SmallSquareSize.Width;
			this.SquareScaleY = (float)squareSz.Height / (float)SmallSquareSize.Height;
		}

		/// <summary>
		/// Only resets the cursor and the Dragging flag; callers clear dragButtonDown themselves.
		/// </summary>
		private void StopDragging()
		{
			if (Dragging)
			{
				Cursor = System.Windows.Forms.Cursors.Default;
				Dragging = false;
			}
		}

		/// <summary>
		/// Checks in this order: fleet symbols in the square, then a moon or background feature
		/// under the point, then, for empty squares, a trade route (only where there is no colony)
		/// or wormhole and dust text, then star text based on what the player knows. The point goes
		/// to PointToSquare and is compared against bounds built from SquareToPoint, so it is in
		/// this control's client coordinates. Returns null when nothing applies.
		/// </summary>
		public IAutoToolTip GetSubArea(Point screenPoint)
		{
			if (DrawBlank)
				return null;
			Point sqWithInt = this.PointToSquare(screenPoint);
			SPos sqPos = new SPos(sqWithInt.X, sqWithInt.Y);
			if (!Game.sMap.OnMap(sqPos))
				return null;

			Point p = this.SquareToPoint(sqPos);
			Rectangle bounds = new Rectangle(p.X, p.Y, squareSz.Width, squareSz.Height);
			// The fleet view is built with the viewing player and the current zoom, so its symbol
			// bounds match what the symbols cover on screen.
			SquareFleetView view = new SquareFleetView(player, sqPos, bounds, this.ZoomLevel, true);
			for (int i = 0; i < view.numSymbols; ++i)
				if (view.symbols[i].bounds.Contains(screenPoint))
					return view.symbols[i];

			SystemFeature feature = GetSystemFeatureAtPoint(screenPoint);
			if (feature != null)
			{
				string ttext = "";
				if (!feature.IsBackground)
					ttext += StringDB.LOC[1774] +"\n<HS>" ;
				ttext += "<B>" + feature.Name + "</B>\n" + feature.Description;
				// Wrapped at a width of 50, as most tooltips here are.
				ttext = TaggedTextRenderer.WrapString(ttext, 50);

				ToolTipText = ttext;
				return this;
			}

			Star sqStar = Game.sMap.GetStarAt(sqPos);
			Colony sqCol = Game.IsCampaign ? Colony.GetColonyAt(sqPos) : null;
			if (sqStar == null)
			{
				if (sqCol == null)
				{
					string tradeToolTip = this.GetTradeRouteToolTip(screenPoint);
					if (tradeToolTip != null)
					{
						this.ToolTipText = tradeToolTip;
						return this;
					}
				}
				return NoStarToolTip(sqPos, sqCol);
			}

			// familiar territory
			if (Game.FogOfWar)
			{
				// Under fog of war, no player or a star seen but not believed owned gets the
				// uninhabited text, and a star never observed (turn -1) reveals only its star
				// type; everything else gets the owned text. Without fog, any star without a
				// colony counts as uninhabited.
				if (this.player == null)
					return ExploredUninhabitedToolTip(sqPos, sqStar);
				else if (player.TurnStarObserved(sqStar.Index) == -1)
					return UnexploredSystemToolTip(sqPos, sqStar);
				else if (this.player.PlayerBelievedToOwnStar(sqStar.Index) == null)
					return ExploredUninhabitedToolTip(sqPos, sqStar);
			}
			else if (sqCol == null)
				return ExploredUninhabitedToolTip(sqPos, sqStar);

			return OwnedSystemToolTip(sqPos, sqStar, sqCol);
		}

		/// <summary>
		/// Adds scrollPos to turn the client point into map pixels. Every route under the point
		/// adds its description; the heading appears once, and each later route is preceded by a
		/// separator line.
		/// </summary>
		private string GetTradeRouteToolTip(Point screenPoint)
		{
			Point wp = screenPoint;
			wp.Offset(this.scrollPos);

			string ttipText = null;
			foreach (var route in this.tradeRoutes)
			{
				if (route.WPTriggersToolTip(wp))
				{
					if (ttipText == null)
						ttipText = StringDB.LOC[1784] + "\n<HS>";
					else
						ttipText += "\n<HS>";
					ttipText += route.Route.GetDescriptionForToolTip(this.player);
				}
			}
			return ttipText;
		}

		/// <summary>
		/// The point is made relative to its square's top-left so it can be tested against this
		/// zoom level's moon and background areas. A moon area at index i matches MoonGroup i+1,
		/// while a background area matches BackgroundGroup i directly. Background features are
		/// ignored where the star or planet area overlaps.
		/// </summary>
		private SystemFeature GetSystemFeatureAtPoint(Point screenPoint)
		{
			Point sqPos = this.PointToSquare(screenPoint);
			Star star = sMap.GetStarAt(sqPos.X, sqPos.Y);
			if (star == null)
				return null;

			Point sqOrigin = this.SquareToPoint(sqPos);
			// orbital position, not world position
			Point spot = new Point(screenPoint.X - sqOrigin.X,
				screenPoint.Y - sqOrigin.Y);

			// Every discovered feature counts if there is no UI player, the star is surveyed or
			// fog is off; otherwise only features with System visibility count.
			bool seenBefore = Game.UIPlayer == null ||
				Game.UIPlayer.Surveyed(star.Index) ||
				!Game.FogOfWar;

			//Check Moons
			if (showMoons)
			{
				int i;
				for (i = 0; i < this.moonRectangle.Length; ++i)
					if (this.moonRectangle[i].Contains(spot))
						break;
				if (i != this.moonRectangle.Length)
					foreach (SystemFeature feat in star.DiscoveredFeatures)
					{
						if (feat.MoonGroup == i + 1 &&
							(seenBefore || feat.Visibility == SystemFeature.DiscoveryType.System))
							return feat;
					}
			}

			//Check Background Features
			if (showBackgroundFeatures)
			{
				int i;
				for (i = 0; i < this.bgFeatureRectangle.Length; ++i)
					if (this.bgFeatureRectangle[i].Contains(spot))
						break;
				if (i != this.bgFeatureRectangle.Length)
				{
					if (starRect.Contains(spot) || planetRect.Contains(spot))
						return null;
					foreach (SystemFeature feat in star.DiscoveredFeatures)
					{
						if (feat.IsBackground &&
							feat.BackgroundGroup == i &&
							(seenBefore || feat.Visibility == SystemFeature.DiscoveryType.System))
							return feat;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// The headline depends on the viewer. With no player it names the controller; the owner
		/// sees population; anyone else sees the believed or actual owner, tagged as enemy or ally
		/// from diplomacy. Quality, asteroid and Oort lines, habitability and features follow.
		/// </summary>
		private IAutoToolTip OwnedSystemToolTip(SPos s, Star st, Colony col)
		{
			if (this.player == null)//account for designer here
				ToolTipText = String.Format(StringDB.LOC[613], col.ControllingPlayer.FullName);
			else if (col != null && col.ControllingPlayer == this.player)
			{
				string populationtip = StringDB.LOC[614] + col.TotalPopulation;
				ToolTipText = populationtip;
			}
			else
			{
				// Under fog the owner shown is the one the player believes in, which can differ
				// from the colony's actual controller.
				Player plMaster = Game.FogOfWar
					? player.PlayerBelievedToOwnStar(st.Index)
					: col.ControllingPlayer;
				ToolTipText = String.Format(StringDB.LOC[613], plMaster.FullName);
				if (Game.Diplomacy.AtWar(player, plMaster))
					ToolTipText += " (" + CommonUI.GetColorSet("EnemyText").
						ToColorTag(StringDB.LOC[257]) + ")";
				else if (Game.Diplomacy.Allied(player, plMaster))
					ToolTipText += " (" + CommonUI.GetColorSet("AllyText").
						ToColorTag(StringDB.LOC[615]) + ")";
			}

			//Get the facts
			string prependList = Star.GetLocQualityName(st.Quality) + ".\n";
			if (st.asteroidBelt == Star.TriState.YES)
				prependList += StringDB.LOC[620];
			if (st.ortCloud == Star.TriState.YES)
				prependList += StringDB.LOC[621];
			prependList += GetHabitabilityToolTip(st);

			if (prependList != "")
				ToolTipText += "\n<HS><HS><HS>" + prependList;
			ToolTipText += GetSystemFeatureTooltip(st);
			return this;
		}

		/// <summary>
		/// Returns empty without a valid planet or a UI player. Planets with variable habitability
		/// show a range plus the current value; others show one habitability for the UI player's
		/// race on the current turn.
		/// </summary>
		private string GetHabitabilityToolTip(Star st)
		{
			if (st == null ||
				!st.planetType.isValid ||
				Game.UIPlayer == null)
				return "";

			string ttip;
			if (st.planetType.VariableHabitability)
			{
				ttip = "\n<HS>" + st.planetType.GetHabitabilityRangeToolTip(Game.UIPlayer.Race.Habitat);
				ttip += "\n" + st.planetType.GetVariableHabitabilityToolTip(Game.UIPlayer.Race.Habitat, st, Game.CurrentTurn);
			}
			else
				ttip = "\n<HS>" + StringDB.LOC[1747] + " <B>" +
					st.planetType.GetHabitability(Game.UIPlayer.Race.Habitat, st, Game.CurrentTurn) + "</B>";
			return ttip;
		}

		/// <summary>
		/// For surveyed stars, lists every discovered feature and returns empty when there are
		/// none. For unsurveyed stars, lists only System-visibility features plus a note line, or a
		/// different line when none qualify.
		/// </summary>
		private string GetSystemFeatureTooltip(Star st)
		{
			if (st == null || Game.UIPlayer == null)
				return "";
			bool highKnownness = Game.UIPlayer.Surveyed(st.Index);
			if (highKnownness && st.DiscoveredFeatures.Count == 0)
				return "";

			List<SystemFeature> shownFeatures = new List<SystemFeature>();
			foreach (SystemFeature feature in st.DiscoveredFeatures)
			{
				if (highKnownness)
					shownFeatures.Add(feature);
				else if (feature.Visibility == SystemFeature.DiscoveryType.System)
					shownFeatures.Add(feature);
			}
			string ttipText = "\n<HS>";

			if (shownFeatures.Count > 0)
			{
				ttipText += StringDB.LOC[1771];
				foreach (SystemFeature feature in shownFeatures)
					ttipText += "\n  " + feature.Name;
				if (!highKnownness)
					ttipText += "\n" + StringDB.LOC[1772];
			}
			else if (!highKnownness)
				ttipText += StringDB.LOC[1773];

			return ttipText;
		}

		/// <summary>
		/// The planet name is bold when the planet type is valid; otherwise a fallback pair of
		/// texts is used. Quality lines exist only for Rich, VeryRich, Poor and Random, so other
		/// qualities add nothing. The body is wrapped, but the title line is not.
		/// </summary>
		private IAutoToolTip ExploredUninhabitedToolTip(SPos s, Star st)
		{
			string planetName;
			string extraInfo;
			if (st.planetType.isValid)
			{
				planetName = "<B>" + st.planetType.ScreenName + "</B>";
				extraInfo = st.planetType.Description;
			}
			else
			{
				planetName = StringDB.LOC[622];
				extraInfo = StringDB.LOC[623];
			}

			string qualityToolTip = null;
			switch (st.Quality)
			{
				case Star.QualityType.Rich:
					qualityToolTip = StringDB.LOC[624];
					break;
				case Star.QualityType.VeryRich:
					qualityToolTip = StringDB.LOC[625];
					break;
				case Star.QualityType.Poor:
					qualityToolTip = StringDB.LOC[626];
					break;
				case Star.QualityType.Random:
					qualityToolTip = StringDB.LOC[627];
					break;
			}

			if (qualityToolTip != null)
				extraInfo += "\n<HS><HS>" + qualityToolTip;

			if (st.asteroidBelt == Star.TriState.YES)
				extraInfo += StringDB.LOC[628];
			if (st.ortCloud == Star.TriState.YES)
				extraInfo += StringDB.LOC[629];

			extraInfo += GetSystemFeatureTooltip(st);
			extraInfo += GetHabitabilityToolTip(st);
			extraInfo += this.NeedTechToolTip(st);
			extraInfo = TaggedTextRenderer.WrapString(extraInfo, 50);
			ToolTipText = planetName + "\n" + extraInfo;
			return this;
		}

		// tooltip when place is uninhabitable to a player lacking colony tech
		private string NeedTechToolTip(Star st)
		{
			// Returns empty when the UI player already has a colony-ship type at the required
			// founding level, or when any ship type with that level has static and production
			// requirements the player meets; otherwise returns a warning line.
			if (Game.UIPlayer == null)
				return "";
			int neededLevel = Rules.FoundingLevelRequired(st.Pos, Game.UIPlayer);
			foreach (Player.InventionRecord ir in Game.UIPlayer.Tech)
			{
				ShipType test = ir.Item.MilitaryItem as ShipType;
				if (test != null && test.Level(CapabilityType.FoundColony) >= neededLevel)
					return ""; // we already have a suitable colony ship type
			}
			foreach (ShipType type in ShipType.Types)
				if (type.Level(CapabilityType.FoundColony) >= neededLevel)
					if (type.StaticRequirements.Met(Game.UIPlayer))
						if (type.ProductionRequirements.Met(Game.UIPlayer))
							return ""; // we can find colony ship types unaided

			return "\n<HS>" + CommonUI.TagWarnOpen +
				StringDB.LOC[1749] + CommonUI.TagWarnClose;
		}

		/// <summary>
		/// The wormhole mouth index is 0 for Mouth1 and 1 for the other mouth. With no player every
		/// wormhole is described; otherwise it is described only when fog is off or that mouth is
		/// known, and if not, the square falls through to dust. Dust levels other than None, Light
		/// and Heavy share the default text, and null means no tooltip.
		/// </summary>
		private IAutoToolTip NoStarToolTip(SPos s, Colony col)
		{
			Wormhole wh = sMap.GetWormholeAt(s);
			if (wh != null)
			{
				//Wormhole
				int mouth = (s == wh.Mouth1) ? 0 : 1;
				if (player == null)//account for designer
				{
					string tip = "<B>" + wh.GetSizeDescription() + "</B>";
					if (wh.Unstable)
						tip += StringDB.LOC[633];
					ToolTipText = tip;
					return this;
				}
				if (!Game.FogOfWar || player.WormholeMouthKnown(wh, mouth))
				{
					string tip = "<B>" + wh.GetSizeDescription() + "</B>";
					if (player.CanEnterWormhole(wh))
					{
						if (!player.WormholeExplored(wh))
							tip += StringDB.LOC[634];
					}
					else
						tip += StringDB.LOC[635];
					if (wh.Unstable)
						tip += StringDB.LOC[636];
					tip = TaggedTextRenderer.WrapString(tip, 50);
					ToolTipText = tip;
					return this;
				}
			}

			StarMap.DustLevel dl = sMap.GetDustLevel(s);
			if (dl != StarMap.DustLevel.None)
			{
				switch (dl)
				{
					case StarMap.DustLevel.Light:
						ToolTipText = StringDB.LOC[637];
						break;
					case StarMap.DustLevel.Heavy:
						ToolTipText = StringDB.LOC[638];
						break;
					default:
						ToolTipText = StringDB.LOC[639];
						break;
				}
				return this;
			}
			return null;
		}

		/// <summary>
		/// Reveals only the star type, wrapped narrower, at 40.
		/// </summary>
		private IAutoToolTip UnexploredSystemToolTip(SPos s, Star st)
		{
			ToolTipText = "<B>" + st.starType.Name + "</B>\n" +
				TaggedTextRenderer.WrapString(st.starType.Description, 40);
			return this;
		}

		/// <summary>
		/// Holds the text of the most recently built tooltip; each builder sets it just before
		/// returning this.
		/// </summary>
		public string ToolTipText
		{
			get
			{
				return this._toolTipText;
			}
			set
			{
				this._toolTipText = value;
			}
		}
	}
}

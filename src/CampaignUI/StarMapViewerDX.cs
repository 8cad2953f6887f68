/*
 * Draws a star map into a WinForms control with Direct3D 9 through SlimDX, on top of the
 * scrolling, zoom and selection logic inherited from StarMapViewer. The constructor creates one
 * VisualEffectRenderer batch per visual layer, a few four-vertex buffers and the texture elements,
 * fonts and animated textures the layers need. OnPaint recomputes the visible square range, then
 * draws every layer back to front in a single scene and presents it to this window. DoAnimation
 * advances the pulse, frame and blend counters that the draw methods read. Fleet paths, wormhole
 * links and trade routes are built ahead of time and rebuilt when the player or zoom changes.
 * Textures, animators and fonts shared by all viewers are reference counted and released in
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;

using Cydato;

using Armada2526.CoreGame;
using Armada2526.Campaign;
using Armada2526.D3DGraphics;
using Armada2526.SharedUI;
using Armada2526.CoreTypes;
using Armada2526.HelpAndAdvice;

using SD=System.Drawing;

using SlimDX;
using SlimDX.Direct3D9;
using Armada2526.SlimDX;

using D3DFont = SlimDX.Direct3D9.Font;

namespace Armada2526.CampaignUI
{
    class StarMapViewerDX : StarMapViewer
    {
        /// <summary>
        /// Number of tiled background textures drawn with parallax. CreateTextures loads stages 0
        /// and 1 into backgroundTex, and OnPaint draws stage 0 opaque and stage 1 blended over the
        /// background graphics.
        /// </summary>
        private const int numStarBackgroundStages = 2;
        /// <summary>
        /// First dimension of gasGiantTE. DrawStars picks a style from two bits of the star index,
        /// which always gives a value from 0 to 3 and so stays inside this count.
        /// </summary>
        private const int NumGasGiantStyles = 4;

        private Color clearColor = Color.Blue;

        /// <summary>
        /// ARGB value that DrawBorderRectangle casts to int and writes into every vertex of the
        /// out-of-map shading. DrawBorder selects diffuse only, so color and alpha come entirely
        /// from this value.
        /// </summary>
        private uint borderColor = 0x05AFAFFF;

        /// <summary>
        /// Set at the end of Dispose so that a second call from the finalizer returns at once.
        /// Without it the shared font count and texture reference counts would be decremented
        /// twice.
        /// </summary>
        private bool alreadyDisposed = false;

        /// <summary>
        /// Four-vertex quad rewritten every frame by DrawCursorGraphics. The two rectangles below
        /// are UV areas inside the StarMap texture set, and the Zoom variant is chosen at ZoomLevel
        /// 2 and above.
        /// </summary>
        VertexBuffer mouseSquareVB;
        RectangleF mouseBracketTexCoords;
        RectangleF mouseBracketTexCoordsZoom;
        TextureRef cursorTex;
        
        /// <summary>
        /// Same layout as the mouse bracket buffer, but filled by DrawSelectedSquare with the green
        /// bracket UVs.
        /// </summary>
        VertexBuffer selectedSquareVB;
        RectangleF selectedSquareTexCoords;
        RectangleF selectedSquareTexCoordsZoom;

        /// <summary>
        /// One quad reused for both background stages; DrawStarBackground rewrites it before each
        /// of its two draws in a frame.
        /// </summary>
        VertexBuffer backgroundVB;
        TextureRef[] backgroundTex;

        /// <summary>
        /// PositionColored quad shared by every border strip; DrawBorderRectangle overwrites and
        /// draws it up to four times per frame.
        /// </summary>
        VertexBuffer borderVB;

        /// <summary>
        /// Kept so Dispose can decrement their texture reference counts. Dispose uses a non-null
        /// fleetTES as the sign that CreateTextures ran.
        /// </summary>
        TextureElementSet starMapTES;
        TextureElementSet wormholeTES;
        TextureElementSet splineTES;
        TextureElementSet orbitRingTES;
        TextureElementSet moveBordersTES;

        TextureElementSet fleetTES;

        /// <summary>
        /// Indexed by star type index, parallel to CoreGame.Star.StarType.items, and paired with
        /// starAnimators for the current frame.
        /// </summary>
        TextureElement[] starTE;
        TextureElement[] wormholeTE;
        TextureElement[] planetTE;
        /// <summary>
        /// Indexed as [style, position], where position is which of up to three gas giants around a
        /// star is drawn and selects the matching gasGiantRect slot.
        /// </summary>
        TextureElement[,] gasGiantTE;
        TextureElement qmTE; // display "question mark", should a planet/gas giant be labeled as 'unknown/random'
        TextureElement orbitRingTE;
        TextureElement spaceStationTE;
        /// <summary>
        /// Static because they describe frames of the static asteroid and comet animated textures;
        /// CreateTextures fetches them only when it creates those textures.
        /// </summary>
        static TextureElement asteroidFrontTE;
        static TextureElement asteroidBackTE;
        static TextureElement cometTE;
        TextureElement ringTE;
        /// <summary>
        /// Entries 0 to 5 are moving trails by relation to the viewing player and entries 6 to 11
        /// are the matching stationary variants, so adding 6 to a trail index switches to the
        /// stationary form.
        /// </summary>
        TextureElement[] shipTrailsTE;
        /// <summary>
        /// Indexed by the movement distance of a straight path segment minus one, clamped by
        /// CreateStraightFleetPathSegment to 0 through 7.
        /// </summary>
        TextureElement[] movePathTE;
        /// <summary>
        /// Order matches MarkSquare: left click, right click, double left click.
        /// </summary>
        TextureElement[] starMarkers;

        /// <summary>
        /// Index of the first planet type that is both valid and random, or -1 from FindIndex when
        /// none exists; -1 turns off the placeholder planet drawn at unobserved stars.
        /// </summary>
        int unknownPlanetIndex;

        /// <summary>
        /// Frame of the shared asteroid texture seen at the previous paint. If the frame has not
        /// moved since then, DrawStars advances it itself; if another viewer already moved it, this
        /// viewer leaves it alone.
        /// </summary>
        int lastAsteroidFrame = -1;
        /// <summary>
        /// Created by the first viewer, registered with the image manager and shared by later
        /// viewers through IncRefCount; Dispose releases it and drops the reference when nothing
        /// else holds it.
        /// </summary>
        static CompressedFiledAnimatedTextureRef asteroidBeltTexture;

        int lastCometFrame = -1;
        static CompressedFiledAnimatedTextureRef cometTexture;

        /// <summary>
        /// Every renderer the constructor creates is added here so Dispose can dispose them in one
        /// loop, whatever subset the view mode created.
        /// </summary>
        protected List<VisualEffectRenderer> renderers = new List<VisualEffectRenderer>();

        /// <summary>
        /// Scratch batch shared by the grid, scanned-space, dust, movement-area and movement-limit
        /// overlays; each user renders and then clears it so the next starts empty.
        /// </summary>
        protected VisualEffectRenderer veRenderer;
        /// <summary>
        /// Created only in Game mode and kept between frames; CreateFleetPaths, UpdateFleetPath and
        /// the temp path code add and remove items, and DrawFleetPaths only renders it.
        /// </summary>
        protected VisualEffectRenderer fleetPathRenderer;
        protected VisualEffectRenderer tradeRouteRenderer;
        protected VisualEffectRenderer tradeMarkerRenderer;
        /// <summary>
        /// Null in GameSingleStarZoom, so every method touching it checks for null first.
        /// </summary>
        protected VisualEffectRenderer whConnectionRenderer;

        protected VisualEffectRenderer symbolRenderer; // only used to render colony owner symbols
        protected VisualEffectRenderer ringRenderer;   // only used to render the ring around an owned star

        protected VisualEffectRenderer fleetRenderer;
        /// <summary>
        /// Also null in GameSingleStarZoom; fleet drawing then skips trails.
        /// </summary>
        protected VisualEffectRenderer fleetTrailRenderer;

        protected VisualEffectRenderer wormholeRenderer;
        protected VisualEffectRenderer starRenderer;
        protected VisualEffectRenderer planetRenderer;
        protected VisualEffectRenderer asteroidRendererFront;
        protected VisualEffectRenderer asteroidRendererBack;
        protected VisualEffectRenderer cometRendererFront;
        protected VisualEffectRenderer cometRendererBack;
        protected VisualEffectRenderer orbitRingRenderer;
        protected VisualEffectRenderer markedStarsRenderer;
        protected VisualEffectRenderer bgFeature1Renderer;
        protected VisualEffectRenderer bgFeature2Renderer;


        /// <summary>
        /// Alpha pulse for the cursor bracket, selected square and colony rings. It only moves when
        /// enabled in Game mode; otherwise alphaPulse stays at 255.
        /// </summary>
        bool alphaPulseEnabled = false;
        bool alphaPulseDescending = true;
        int alphaPulse = 255;
        /// <summary>
        /// Shared frame counter for wormhole animation, wrapped at wormFrames by DoAnimation; each
        /// mouth adds its own offset when drawing.
        /// </summary>
        int wormFrame = 0;
        /// <summary>
        /// Static frame count taken from the first wormhole element CreateTextures loads, and used
        /// for all three wormhole levels.
        /// </summary>
        static int wormFrames = 0;
        /// <summary>
        /// Together these form a triangle wave between 0 and 1 that AnimateWHConnections uses to
        /// shift the colors along wormhole connection lines.
        /// </summary>
        bool whBlendRising = true;
        float whBlendFactor = 0.0f;

        /// <summary>
        /// Incremented once per animation tick; planets and space stations use half of it as their
        /// frame, background features the full value.
        /// </summary>
        uint planetAnimator = 0;

        /// <summary>
        /// Incremented once per tick and taken modulo each gas giant element's frame count when
        /// drawing.
        /// </summary>
        uint gasGiantFrame = 0;

        /// <summary>
        /// Built by CreateBackgroundGraphics in depth order. Each entry holds a texture reference
        /// that is released with DecRefCount whenever the lists are cleared.
        /// </summary>
        protected List<BackgroundGraphic> bgGraphicsList = new List<BackgroundGraphic>();
        protected List<BackgroundGraphic> dustGraphicsList = new List<BackgroundGraphic>();

        /// <summary>
        /// Range of map squares currently on screen, in square coordinates, clamped to the map.
        /// OnPaint recomputes it before drawing, and every per-square loop iterates over it.
        /// </summary>
        protected Rectangle visibleMapRect = Rectangle.Empty;

        /// <summary>
        /// One animation controller per star type, created once by the first viewer and shared.
        /// DoAnimation advances them only in Game mode, and DrawStars reads their current frame.
        /// </summary>
        static TEAnimationController[] starAnimators;

        /// <summary>
        /// Counts the viewers using the three static star name fonts. CreateTextures creates the
        /// fonts when they are null, and Dispose frees them when the count returns to zero.
        /// </summary>
        protected static int fontReferenceCount = 0;
        protected static D3DFont starNameSmall = null;
        protected static D3DFont starNameMedium = null;
        protected static D3DFont starNameLarge = null;

        /// <summary>
        /// Sprite batch that DrawText draws star names through; it is reference counted and handed
        /// back to the image manager in Dispose.
        /// </summary>
        protected SpriteRef textSprite;

        /// <summary>
        /// Square marked by MarkSquare, whether the marker shows, which click dismisses it and
        /// which marker texture is drawn. The mouse handlers hide the marker when that click lands
        /// on the marked square.
        /// </summary>
        SPos markedSqaure;
        bool showMarkedSquare = false;
        MarkerArrow.ActionType markedSquareAction;
        TextureElement currentStarMarker;
        /// <summary>
        /// Phase in radians for the marker's bobbing motion; DrawMarkedSquares takes its sine.
        /// </summary>
        double markedSquareAnimater;

        #region Delgates

        /// <summary>
        /// Used by ColorSquares: the first decides whether a square gets a tint, the second returns
        /// the ARGB tint for that square.
        /// </summary>
        protected delegate bool ShouldColorDel(int x, int y);
        protected delegate int GetColorDel(int x, int y);

        #endregion

        /// <summary>
        /// Order matters here: renderers first, then background graphics, vertex buffers, textures
        /// and fonts, then the shared star animators, which need texture elements that already
        /// exist. The timer starts last, after everything a draw or tick touches has been created.
        /// </summary>
        public StarMapViewerDX(StarMap sm, ViewMode vm, Player p)
            : base(sm, vm, p)
        {
            // Direct3D presents straight to the window handle, so WinForms must not erase the
            // background or paint into its own double buffer first; both would flicker against the
            // presented frame.
            SetStyle(ControlStyles.Opaque, true);
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.OptimizedDoubleBuffer, false);
            SetStyle(ControlStyles.UserPaint, true);
            UpdateStyles();
            this.BackColor = Color.BlanchedAlmond;

            // Outside Game mode alphaPulse keeps its initial 255, so brackets and rings draw fully
            // opaque.
            if (vm == ViewMode.Game)
            {
                alphaPulseEnabled = true;
            }

            // veRenderer is created in every mode because the grid and several overlays draw
            // through it.
            veRenderer = new VisualEffectRenderer(DX3D.Device);
            renderers.Add(veRenderer);

            // Matched by BackgroundGraphic.ReleaseBuffers in Dispose, once per viewer.
            BackgroundGraphic.CreateBuffers();

            // Fleet paths and trade routes exist only in Game mode; in other modes these fields
            // stay null, and CreateFleetPaths, DrawTradeRoutes and RefreshTradePathGraphics return
            // early.
            if (viewMode == ViewMode.Game)
            {
                fleetPathRenderer = new VisualEffectRenderer(DX3D.Device);
                renderers.Add(fleetPathRenderer);

                tradeRouteRenderer = new VisualEffectRenderer(DX3D.Device);
                renderers.Add(tradeRouteRenderer);

                tradeMarkerRenderer = new VisualEffectRenderer(DX3D.Device);
                renderers.Add(tradeMarkerRenderer);
            }

            // The single star zoom view has no wormhole connection lines and, below, no fleet
            // trails.
            if (viewMode != ViewMode.GameSingleStarZoom)
            {
                whConnectionRenderer = new VisualEffectRenderer(DX3D.Device);
                renderers.Add(whConnectionRenderer);
            }

            symbolRenderer = new VisualEffectRenderer(DX3D.Device);
            renderers.Add(symbolRenderer);

            ringRenderer = new VisualEffectRenderer(DX3D.Device);
            renderers.Add(ringRenderer);

            fleetRenderer = new VisualEffectRenderer(DX3D.Device);
            renderers.Add(fleetRenderer);

            if (viewMode != ViewMode.GameSingleStarZoom)
            {
                fleetTrailRenderer = new VisualEffectRenderer(DX3D.Device);
                renderers.Add(fleetTrailRenderer);
            }

            starRenderer = new VisualEffectRenderer(DX3D.Device);
            renderers.Add(starRenderer);

            wormholeRenderer = new VisualEffectRenderer(DX3D.Device);
            renderers.Add(wormholeRenderer);

            planetRenderer = new VisualEffectRenderer(DX3D.Device);
            renderers.Add(planetRenderer);

            bgFeature1Renderer = new VisualEffectRenderer(DX3D.Device);
            renderers.Add(bgFeature1Renderer);

            bgFeature2Renderer = new VisualEffectRenderer(DX3D.Device);
            renderers.Add(bgFeature2Renderer);

            asteroidRendererFront = new VisualEffectRenderer(DX3D.Device);
            renderers.Add(asteroidRendererFront);

            asteroidRendererBack = new VisualEffectRenderer(DX3D.Device);
            renderers.Add(asteroidRendererBack);

            cometRendererFront = new VisualEffectRenderer(DX3D.Device);
            renderers.Add(cometRendererFront);

            cometRendererBack = new VisualEffectRenderer(DX3D.Device);
            renderers.Add(cometRendererBack);

            orbitRingRenderer = new VisualEffectRenderer(DX3D.Device);
            renderers.Add(orbitRingRenderer);

            markedStarsRenderer = new VisualEffectRenderer(DX3D.Device);
            renderers.Add(markedStarsRenderer);

            // Loads each background item's texture set and builds the depth-sorted lists before
            // the first paint.
            CreateBackgroundGraphics();

            CreateStaticBuffers();

            CreateTextures();

            // Looked up once here; DrawStars draws this type at every unobserved star when the
            // index is not -1.
            unknownPlanetIndex = CoreGame.Star.PlanetType.items.FindIndex(x => (x.isValid && x.random));

            // Shared across viewers: only the first viewer builds the array, one controller per
            // entry of StarType.items, and later viewers reuse the same controllers.
            if (starAnimators == null)
            {
                CoreGame.Star.StarType st;
                TextureElement te;
                starAnimators = new TEAnimationController[CoreGame.Star.StarType.items.Count];
                for (int x = 0; x < CoreGame.Star.StarType.items.Count; x++)
                {
                    st = CoreGame.Star.StarType.items[x];
                    te = Armada.imageManager.GetTextureElement(st.TextureElementName);
                    starAnimators[x] = new TEAnimationController(te);
                }
            }

            UpdateStarKnowledge();

            ticker.Start();
        }

        /// <summary>
        /// Convenience constructor with no player; player-specific layers such as movement areas,
        /// fleet paths and believed ownership are then skipped.
        /// </summary>
        public StarMapViewerDX(StarMap s, ViewMode v) : this(s, v, null) { }

        /// <summary>
        /// Runs the same release work as an explicit Dispose; alreadyDisposed stops it from
        /// releasing shared references a second time.
        /// </summary>
        ~StarMapViewerDX()
        {
            Dispose(false);
        }

        /// <summary>
        /// Releases this viewer's device objects and its share of the static textures, fonts and
        /// sprite. The disposing flag is not checked, so the finalizer does the same work as an
        /// explicit call.
        /// </summary>
        protected override void Dispose(bool disposing)
        {

            if (alreadyDisposed)
            {
                return;
            }

            // Release unmanaged resources
            foreach (VisualEffectRenderer ver in renderers)
            {
                ver.Dispose();
            }

            if (mouseSquareVB != null)
            {
                mouseSquareVB.Dispose();
                mouseSquareVB = null;
            }

            if (selectedSquareVB != null)
            {
                selectedSquareVB.Dispose();
                selectedSquareVB = null;
            }

            if (backgroundVB != null)
            {
                backgroundVB.Dispose();
                backgroundVB = null;
            }

            if (borderVB != null)
            {
                borderVB.Dispose();
                borderVB = null;
            }

            // Balances the CreateBuffers call made in the constructor.
            BackgroundGraphic.ReleaseBuffers();

            // The fonts are static, so only the last viewer to go disposes them and nulls them
            // out; the next CreateTextures call then creates them again.
            --fontReferenceCount;
            if (fontReferenceCount == 0)
            {
                if (starNameSmall != null)
                {
                    starNameSmall.Dispose();
                    starNameSmall = null;
                }

                if (starNameMedium != null)
                {
                    starNameMedium.Dispose();
                    starNameMedium = null;
                }

                if (starNameLarge != null)
                {
                    starNameLarge.Dispose();
                    starNameLarge = null;
                }
            }

            // The sprite may be shared, so it is handed back to the image manager only when this
            // was the last reference.
            if (textSprite != null)
            {
                textSprite.DecRefCount();
                if (!textSprite.IsReferenced)
                {
                    Armada.imageManager.DisposeSprite(textSprite);
                }
                textSprite = null;
            }

            // A non-null fleetTES means CreateTextures completed its lookups, so all the texture
            // references it took can be dropped together.
            if (fleetTES != null)
            {
                fleetTES.TextureRef.DecRefCount();
                moveBordersTES.TextureRef.DecRefCount();
                orbitRingTES.TextureRef.DecRefCount();
                starMapTES.TextureRef.DecRefCount();
                wormholeTES.TextureRef.DecRefCount();
                splineTES.TextureRef.DecRefCount();

                // Releases this viewer's share of the static asteroid texture; once nothing
                // references it the field is nulled, so the next viewer's CreateTextures builds
                // and registers a fresh one.
                Armada.imageManager.ReleaseBuffer(asteroidBeltTexture);
                if (!asteroidBeltTexture.IsReferenced)
                {
                    asteroidBeltTexture = null;
                }

                Armada.imageManager.ReleaseBuffer(cometTexture);
                if (!cometTexture.IsReferenced)
                {
                    cometTexture = null;
                }

                // Drops the references to both parallax background textures.
                for (int x = 0; x < backgroundTex.Length; x++)
                {
                    backgroundTex[x].DecRefCount();
                }

                // Same release as CreateBackgroundGraphics performs before rebuilding; the lists
                // are cleared so nothing is released twice.
                foreach (BackgroundGraphic b in bgGraphicsList)
                {
                    b.TextureElement.Texture.DecRefCount();
                }
                bgGraphicsList.Clear();

                foreach (BackgroundGraphic b in dustGraphicsList)
                {
                    b.TextureElement.Texture.DecRefCount();
                }
                dustGraphicsList.Clear();
            }

            // Flag set before the base class runs, so a repeat call returns early even if base
            // disposal calls back into this method.
            alreadyDisposed = true;
            base.Dispose(disposing);
        }

        #region Properties

        /// <summary>
        /// Setting the player rebuilds every cached visual that depends on what that player knows:
        /// fleet paths, wormhole connections and trade routes.
        /// </summary>
        public override Player Player
        {
            get
            {
                return base.Player;
            }
            set
            {
                base.Player = value;
                CreateFleetPaths();
                UpdateWormholeConnections();
                UpdateStarKnowledge();
                CreateTradeRoutes();
            }
        }

        /// <summary>
        /// Zero means the static fleet view; any other value makes DrawFleets interpolate fleets
        /// along their animation path and makes DrawFleetPaths hide the planned paths.
        /// </summary>
        public float FleetAnimationValue { get; set; }

        #endregion

        #region Background Graphics

        /// <summary>
        /// Rebuilds both background lists from the map's background items. The old entries'
        /// textures are released first, so the method can be called again without leaking
        /// references.
        /// </summary>
        public void CreateBackgroundGraphics()
        {
            foreach (BackgroundGraphic b in bgGraphicsList)
            {
                b.TextureElement.Texture.DecRefCount();
            }
            bgGraphicsList.Clear();

            foreach (BackgroundGraphic b in dustGraphicsList)
            {
                b.TextureElement.Texture.DecRefCount();
            }
            dustGraphicsList.Clear();

            // Sorting a copy leaves the map's own list untouched while the graphics are built in
            // depth order.
            List<StarMapBackgroundItem> items = new List<StarMapBackgroundItem>(sMap.BackgroundItems);
            items.Sort(StarMapBackgroundItem.DepthComparer);
            foreach (StarMapBackgroundItem item in items)
            {
                CreateBackgroundGraphic(item);
            }
        }

        /// <summary>
        /// Loads the element's texture set, wraps the item in a BackgroundGraphic and files it as
        /// dust or as a normal background graphic. Dust is drawn later in OnPaint, above the second
        /// star background layer.
        /// </summary>
        public void CreateBackgroundGraphic(StarMapBackgroundItem bi)
        {
            TextureElement te = bi.TextureElement;
            Armada.imageManager.LoadTextureElementSet(te.ElementSet.Name);

            BackgroundGraphic bg = new BackgroundGraphic(te, bi.Pos, bi.Depth, bi.Scale, this);
            if (bi.IsDust)
            {
                dustGraphicsList.Add(bg);
                return;
            }
            bgGraphicsList.Add(bg);
        }

        #endregion
        
        #region Virtual Method Overrides

        /// <summary>
        /// mapDrawArea follows the client rectangle; OnPaint uses it for the blank fill and as the
        /// destination rectangle of Present.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            mapDrawArea = ClientRectangle;
        }

        /// <summary>
        /// Paints one frame. It sets a pixel-space orthographic projection and shared blend state,
        /// draws screen-space backgrounds and overlays, switches the view to the scroll offset for
        /// world-space lines, returns to screen space for stars, fleets, text and brackets, then
        /// presents to this window.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            // The blank case uses GDI, so it works without touching the Direct3D device.
            if (DrawBlank)
            {
                // clear area using UI device
                e.Graphics.FillRectangle(Brushes.Black, mapDrawArea);
                return;
            }

            Device dev = DX3D.Device;

            if (dev == null)
            {
                return;
            }

            // The render target surface is only needed for its size; the using block releases the
            // reference GetRenderTarget returns.
            using (Surface target = dev.GetRenderTarget(0))
            {
                if (target == null)
                {
                    return;
                }

                // Records whether BeginScene succeeded so the catch block can close the scene;
                // Direct3D 9 refuses a new BeginScene while a scene is still open.
                bool inScene = false;
                try
                {
                    // Must run before any layer draws, since every per-square loop reads
                    // visibleMapRect.
                    CreateVisibleMapRect();

                    dev.BeginScene();
                    inScene = true;

                    int width = target.Description.Width;
                    int height = target.Description.Height;

                    // portion of background to paint
                    dev.SetTransform(TransformState.Projection, Matrix.OrthoOffCenterLH(0, width, height, 0, 0, 1));
                    // With identity view and world, the projection above makes vertex coordinates
                    // equal client pixels with y pointing down.
                    dev.SetTransform(TransformState.View, Matrix.Identity);
                    dev.SetTransform(TransformState.World, Matrix.Identity);

                    // Only layers built from SquareToWorld coordinates (wormhole connections,
                    // trade routes, fleet paths) are drawn under this translation; it shifts them
                    // by the scroll position into client pixels.
                    Matrix transMatrix = Matrix.Translation(-scrollPos.X, -scrollPos.Y, 0.0f);

                    // Texture color and alpha are multiplied by the vertex diffuse, so vertex
                    // color tints textured quads and vertex alpha fades them.
                    dev.SetTextureStageState(0, TextureStage.ColorOperation, (int)TextureOperation.Modulate);
                    dev.SetTextureStageState(0, TextureStage.ColorArgument1, (int)TextureArgument.Texture);
                    dev.SetTextureStageState(0, TextureStage.ColorArgument2, (int)TextureArgument.Diffuse);

                    dev.SetTextureStageState(0, TextureStage.AlphaArgument1, (int)TextureArgument.Texture);
                    dev.SetTextureStageState(0, TextureStage.AlphaArgument2, (int)TextureArgument.Diffuse);
                    dev.SetTextureStageState(0, TextureStage.AlphaOperation, (int)TextureOperation.Modulate);

                    // Standard source-alpha blending; it only takes effect once AlphaBlendEnable
                    // is switched on after the opaque background.
                    dev.SetRenderState(RenderState.SourceBlend, (int)Blend.SourceAlpha);
                    dev.SetRenderState(RenderState.DestinationBlend, (int)Blend.InverseSourceAlpha);

                    // Linear filtering for magnification, minification and mipmaps, since sprites
                    // are drawn at zoom-dependent sizes.
                    dev.SetSamplerState(0, SamplerState.MagFilter, (int)TextureFilter.Linear);
                    dev.SetSamplerState(0, SamplerState.MinFilter, (int)TextureFilter.Linear);
                    dev.SetSamplerState(0, SamplerState.MipFilter, (int)TextureFilter.Linear);

                    // Discards texels with zero alpha, so fully transparent parts of sprites write
                    // nothing.
                    dev.SetRenderState(RenderState.AlphaTestEnable, true);
                    dev.SetRenderState(RenderState.AlphaFunc, (int)Compare.Greater);
                    dev.SetRenderState(RenderState.AlphaRef, 0x00);
                    // Culling is off so quads draw whatever their winding, and lighting is off so
                    // prelit vertex colors are used unchanged.
                    dev.SetRenderState(RenderState.CullMode, (int)Cull.None);
                    dev.SetRenderState(RenderState.Lighting, false);

                    // Stage 0 is drawn opaque and replaces the previous frame; blending is
                    // switched on right after for everything layered above it.
                    DrawStarBackground(0);
                    dev.SetRenderState(RenderState.AlphaBlendEnable, true);
                    DrawBackgroundGraphics();

                    // The second background layer goes above the background graphics, followed by
                    // dust, the out-of-map border, the grid and the square overlays, all in screen
                    // space.
                    DrawStarBackground(1);
                    DrawDust();
                    DrawBorder();
                    DrawGrid();
                    DrawDustDensity();
                    DrawMovementAreas();
                    DrawScannedSpace();
                    DrawMovementLimits();

                    // World-space lines use the scroll translation from here until the view is
                    // reset below.
                    dev.SetTransform(TransformState.View, transMatrix);

                    DrawWormholeConnections();
                    DrawTradeRoutes();
                    DrawFleetPaths();

                    // Stars, fleets and text compute screen positions through SquareToPoint, so
                    // they need the identity view again.
                    dev.SetTransform(TransformState.View, Matrix.Identity);

                    DrawStars();
                    DrawFleets();
                    DrawText(visibleMapRect);

                    // Restores the modulate setup before the bracket quads, which draw straight
                    // from vertex buffers.
                    dev.SetTextureStageState(0, TextureStage.ColorOperation, (int)TextureOperation.Modulate);
                    dev.SetTextureStageState(0, TextureStage.ColorArgument2, (int)TextureArgument.Diffuse);
                    dev.SetTextureStageState(0, TextureStage.ColorArgument1, (int)TextureArgument.Texture);
                    dev.SetTextureStageState(0, TextureStage.AlphaOperation, (int)TextureOperation.Modulate);

                    // The marker, selected square and mouse bracket are drawn from the StarMap set
                    // texture; the two bracket methods bind no texture themselves and rely on this
                    // call.
                    dev.SetTexture(0, cursorTex.Texture);

                    DrawMarkedSquares(visibleMapRect);

                    DrawSelectedSquare();
                    DrawCursorGraphics();

                    // The scene must be closed before Present.
                    dev.EndScene();
                    inScene = false;

                    // Copies the top-left region of the back buffer, sized like the draw area,
                    // into the draw area of this control's window.
                    Rectangle rect = new Rectangle(Point.Empty, mapDrawArea.Size);
                    dev.Present(rect, mapDrawArea, this.Handle);
                }
                catch (Exception ex)
                {
                    // Errors are only logged; the open scene is closed and this frame is not
                    // presented.
                    Console.WriteLine("Exception caught in StarmapViewerDX OnPaint " + ex.ToString());
                    if (inScene)
                    {
                        DX3D.Device.EndScene();
                    }
                }
            }
        }

        /// <summary>
        /// A new zoom changes the square size, so cached world-space geometry (fleet paths,
        /// wormhole lines, trade route graphics) is rebuilt.
        /// </summary>
        protected override void OnZoomLevelChanged()
        {
            base.OnZoomLevelChanged();

            CreateFleetPaths();
            UpdateWormholeConnections();
            RefreshTradePathGraphics();
        }

        /// <summary>
        /// Hides the click marker when the click named by MarkSquare lands on the marked square,
        /// and reports single left clicks to Advisor. Clicks that end a drag do nothing beyond the
        /// base handler.
        /// </summary>
        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (Dragging)
            {
                return;
            }

            if (showMarkedSquare)
            {
                bool dismiss = false;

                if (markedSqaure.X == squareUnderMouse.X)
                {
                    if (markedSqaure.Y == squareUnderMouse.Y)
                    {
                        if ((e.Button == MouseButtons.Left) && (markedSquareAction == MarkerArrow.ActionType.LeftClick))
                        {
                            dismiss = true;
                        }
                        else if ((e.Button == MouseButtons.Right) && (markedSquareAction == MarkerArrow.ActionType.RightClick))
                        {
                            dismiss = true;
                        }
                        else if ((e.Button == MouseButtons.Left) && (e.Clicks == 2) && (markedSquareAction == MarkerArrow.ActionType.DoubleLeftClick))
                        {
                            dismiss = true;
                        }

                        if (dismiss)
                        {
                            showMarkedSquare = false;
                        }
                    }
                }
            }

            // Only single left clicks go to the advisor; double clicks are left to
            // OnMouseDoubleClick.
            if ((e.Button == MouseButtons.Left) && (e.Clicks == 1))
            {
                Point pos = squareUnderMouse;
                Advisor.StarMapLeftClicked(new SPos(pos.X, squareUnderMouse.Y));
            }
        }

        /// <summary>
        /// Only dismisses a double-left-click marker on the marked square; it reports nothing to
        /// the advisor.
        /// </summary>
        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            if (Dragging)
            {
                return;
            }

            if (showMarkedSquare)
            {
                bool dismiss = false;
                if (markedSqaure.X == squareUnderMouse.X)
                {
                    if (markedSqaure.Y == squareUnderMouse.Y)
                    {
                        if ((e.Button == MouseButtons.Left) && (markedSquareAction == MarkerArrow.ActionType.DoubleLeftClick))
                        {
                            {
                                dismiss = true;
                            }
                        }
                        if (dismiss)
                        {
                            showMarkedSquare = false;
                        }
                    }
                }
            }
        }

        #endregion

        #region D3D

        /// <summary>
        /// Each buffer holds exactly four vertices, one quad drawn as a two-triangle fan. The
        /// managed pool keeps a system memory copy, so the buffers survive a lost device.
        /// </summary>
        protected void CreateStaticBuffers()
        {
            int size;

            // The three textured buffers share this size; the border buffer below uses the smaller
            // PositionColored vertex.
            size = CustomVertex.PositionColoredTextured.Size * 4;
            mouseSquareVB = new VertexBuffer(DX3D.Device, size, Usage.None, CustomVertex.PositionColoredTextured.Format, Pool.Managed);

            selectedSquareVB = new VertexBuffer(DX3D.Device, size, Usage.None, CustomVertex.PositionColoredTextured.Format, Pool.Managed);

            backgroundVB = new VertexBuffer(DX3D.Device, size, Usage.None, CustomVertex.PositionColoredTextured.Format, Pool.Managed);

            size = CustomVertex.PositionColored.Size * 4;
            borderVB = new VertexBuffer(DX3D.Device, size, Usage.None, CustomVertex.PositionColored.Format, Pool.Managed);
        }

        /// <summary>
        /// Looks up the texture sets, loads them, and fills the texture element arrays the draw
        /// methods index. Shared statics (asteroid and comet textures, fonts) are created by the
        /// first viewer and only reference counted by later ones; Dispose undoes each of these.
        /// </summary>
        protected void CreateTextures()
        {
            // find texturesets
            starMapTES = Armada.imageManager.GetTextureElementSet("StarMap");
            wormholeTES = Armada.imageManager.GetTextureElementSet("Wormholes");
            splineTES = Armada.imageManager.GetTextureElementSet("SplineGraphics");
            orbitRingTES = Armada.imageManager.GetTextureElementSet("OrbitRings");
            moveBordersTES = Armada.imageManager.GetTextureElementSet("MovementBorders");
            fleetTES = Armada.imageManager.GetTextureElementSet("FleetSymbols");

            // load my textures
            Armada.imageManager.LoadTextureElementSet("StarMap");
            Armada.imageManager.LoadTextureElementSet("StarMap2");
            Armada.imageManager.LoadTextureElementSet("Wormholes");
            Armada.imageManager.LoadTextureElementSet("MovementBorders");
            Armada.imageManager.LoadTextureElementSet("OrbitRings");
            Armada.imageManager.LoadTextureElementSet("FleetSymbols");

            // Two tiled parallax layers, matching numStarBackgroundStages.
            backgroundTex = new TextureRef[numStarBackgroundStages];
            backgroundTex[0] = Armada.imageManager.LoadTexture(@"Art\StarMap\Background1.dds");
            backgroundTex[1] = Armada.imageManager.LoadTexture(@"Art\StarMap\Background2.dds");

            // The cursor texture is the StarMap set texture, which also holds the bracket and
            // marker elements used below.
            cursorTex = Armada.imageManager.GetTextureElementSet("StarMap").TextureRef;

            // populate texture arrays
            starTE = new TextureElement[CoreGame.Star.StarType.count];
            // Filled in StarType.items order, so a star's starTypeIndex selects its element
            // directly.
            for (int x = 0; x < CoreGame.Star.StarType.count; x++)
            {
                TextureElement te = Armada.imageManager.GetTextureElement(CoreGame.Star.StarType.items[x].TextureElementName);
                starTE[x] = te;
            }

            // Entries whose planet type has no texture element name stay null; DrawStars only
            // indexes planetTE for valid types and the unknown placeholder type.
            planetTE = new TextureElement[CoreGame.Star.PlanetType.items.Count];
            for (int x = 0; x < CoreGame.Star.PlanetType.count; x++)
            {
                string name = CoreGame.Star.PlanetType.items[x].TextureElementName;
                if (name == null)
                {
                    continue;
                }
                TextureElement te = Armada.imageManager.GetTextureElement(name);
                planetTE[x] = te;
            }

            spaceStationTE = Armada.imageManager.GetTextureElement("SpaceStationColony");

            // gas giant textures: four styles, three positions each
            gasGiantTE = new TextureElement[NumGasGiantStyles, 3];
            // Column 0 holds the first gas giant position of each style, columns 1 and 2 the
            // second and third positions.
            gasGiantTE[0, 0] = Armada.imageManager.GetTextureElement("Saturn");
            gasGiantTE[1, 0] = Armada.imageManager.GetTextureElement("Neptune");
            gasGiantTE[2, 0] = Armada.imageManager.GetTextureElement("Uranus");
            gasGiantTE[3, 0] = Armada.imageManager.GetTextureElement("Jupiter");
            gasGiantTE[0, 1] = Armada.imageManager.GetTextureElement("Saturn pos2");
            gasGiantTE[1, 1] = Armada.imageManager.GetTextureElement("Neptune pos2");
            gasGiantTE[2, 1] = Armada.imageManager.GetTextureElement("Uranus pos2");
            gasGiantTE[3, 1] = Armada.imageManager.GetTextureElement("Jupiter pos2");
            gasGiantTE[0, 2] = Armada.imageManager.GetTextureElement("Saturn pos3");
            gasGiantTE[1, 2] = Armada.imageManager.GetTextureElement("Neptune pos3");
            gasGiantTE[2, 2] = Armada.imageManager.GetTextureElement("Uranus pos3");
            gasGiantTE[3, 2] = Armada.imageManager.GetTextureElement("Jupiter pos3");

            // The first viewer builds and registers the compressed animated texture and prepares
            // the static front and back elements; later viewers only add a reference, which
            // Dispose releases.
            if (asteroidBeltTexture == null)
            {
                asteroidBeltTexture = new CompressedFiledAnimatedTextureRef(Armada.GetExpansionOrBasePath(@"Art\StarMap\asteroid.cmp"),
                                                                          new Size(256, 128),
                                                                          Format.Dxt3,
                                                                          true);

                Armada.imageManager.RegisterBuffer(asteroidBeltTexture);

                // Front and back halves of the belt come from the same animated texture, and their
                // UVs are computed against its 256 by 128 frame size.
                asteroidFrontTE = Armada.imageManager.GetTextureElement("AsteroidFront");
                // convert absolute rect to uv's
                asteroidFrontTE.SetUV(256, 128, 1);

                asteroidBackTE = Armada.imageManager.GetTextureElement("AsteroidBack");
                // convert absolute rect to uv's
                asteroidBackTE.SetUV(256, 128, 1);
            }
            else
            {
                asteroidBeltTexture.IncRefCount();
            }

            // Same shared pattern as the asteroid belt, with a 512 by 256 frame.
            if (cometTexture == null)
            {
                cometTexture = new CompressedFiledAnimatedTextureRef(Armada.GetExpansionOrBasePath(@"Art\StarMap\comet.cmp"),
                                                                   new Size(512, 256),
                                                                   Format.Dxt3,
                                                                   true);

                Armada.imageManager.RegisterBuffer(cometTexture);

                cometTE = Armada.imageManager.GetTextureElement("Comet");
                // convert absolute rect to uv's
                cometTE.SetUV(512, 256, 1);
            }
            else
            {
                cometTexture.IncRefCount();
            }

            orbitRingTE = Armada.imageManager.GetTextureElement("OrbitRings");

            qmTE = Armada.imageManager.GetTextureElement("RandomIndicator");

            // One element per wormhole level, loaded as wormhole1 to wormhole3 and indexed by
            // wh.Level in DrawWormholes.
            wormholeTE = new TextureElement[3];
            for (int x = 0; x < 3; x++)
            {
                TextureElement te = Armada.imageManager.GetTextureElement("wormhole" + (x + 1).ToString());
                wormholeTE[x] = te;
                // wormFrames is static, so only the first element loaded by the first viewer sets
                // it; later elements and viewers keep that value.
                if (wormFrames == 0)
                {
                    wormFrames = te.FrameCount;
                }
            }

            // Normal and zoomed bracket UVs for the mouse and selected square; the zoomed set is
            // used from ZoomLevel 2 up.
            mouseBracketTexCoords = Armada.imageManager.GetTextureElement("SquareSurround AlphaWhite").UVRect;
            selectedSquareTexCoords = Armada.imageManager.GetTextureElement("SquareSurround AlphaGreen").UVRect;

            mouseBracketTexCoordsZoom = Armada.imageManager.GetTextureElement("SquareSurround ZoomWhite").UVRect;
            selectedSquareTexCoordsZoom = Armada.imageManager.GetTextureElement("SquareSurround ZoomGreen").UVRect;

            ringTE = Armada.imageManager.GetTextureElement("ColonyRing");

            // Relation codes used by the fleet drawing: 0 presence only, 1 own, 2 at war, 3
            // allied, 4 neutral or no player, 5 own automated or shuttle; entries 6 to 11 repeat
            // the same order for stationary fleets.
            shipTrailsTE = new TextureElement[12];

            shipTrailsTE[0] = Armada.imageManager.GetTextureElement("jet arrow_black");
            shipTrailsTE[1] = Armada.imageManager.GetTextureElement("jet arrow_blue");
            shipTrailsTE[2] = Armada.imageManager.GetTextureElement("jet arrow_red");
            shipTrailsTE[3] = Armada.imageManager.GetTextureElement("jet arrow_green");
            shipTrailsTE[4] = Armada.imageManager.GetTextureElement("jet arrow_yellow");
            shipTrailsTE[5] = Armada.imageManager.GetTextureElement("jet arrow_blue_AI");

            shipTrailsTE[6] = Armada.imageManager.GetTextureElement("jet arrow_black smal_UP");
            shipTrailsTE[7] = Armada.imageManager.GetTextureElement("jet arrow_blue small_UP");
            shipTrailsTE[8] = Armada.imageManager.GetTextureElement("jet arrow_red smal_Up");
            shipTrailsTE[9] = Armada.imageManager.GetTextureElement("jet arrow_green smal_UP");
            shipTrailsTE[10] = Armada.imageManager.GetTextureElement("jet arrow_yellow smal_UP");
            shipTrailsTE[11] = Armada.imageManager.GetTextureElement("jet arrow_blue small_UP_AI");

            // Eight move path textures, one per clamped movement distance from 1 to 8.
            movePathTE = new TextureElement[8];

            movePathTE[0] = Armada.imageManager.GetTextureElement("Fleet move path");
            movePathTE[1] = Armada.imageManager.GetTextureElement("Fleet move path2");
            movePathTE[2] = Armada.imageManager.GetTextureElement("Fleet move path3");
            movePathTE[3] = Armada.imageManager.GetTextureElement("Fleet move path4");
            movePathTE[4] = Armada.imageManager.GetTextureElement("Fleet move path5");
            movePathTE[5] = Armada.imageManager.GetTextureElement("Fleet move path6");
            movePathTE[6] = Armada.imageManager.GetTextureElement("Fleet move path7");
            movePathTE[7] = Armada.imageManager.GetTextureElement("Fleet move path8");

            // Same order as the MarkSquare switch.
            starMarkers = new TextureElement[3];
            starMarkers[0] = Armada.imageManager.GetTextureElement("Marker Left Click");
            starMarkers[1] = Armada.imageManager.GetTextureElement("Marker Right Click");
            starMarkers[2] = Armada.imageManager.GetTextureElement("Marker Double Left Click");

            // Every viewer counts itself, but only the first one after the fonts were freed
            // creates them.
            ++fontReferenceCount;
            if (starNameSmall == null)
            {
                starNameSmall = new D3DFont(DX3D.Device, SharedUI.CommonUI.StarNameSmall.font);
                starNameMedium = new D3DFont(DX3D.Device, SharedUI.CommonUI.StarNameMedium.font);
                starNameLarge = new D3DFont(DX3D.Device, SharedUI.CommonUI.StarNameLarge.font);
            }

            // Loads the texture set that holds the SplineOuter element, so its texture is resident
            // before spline paths are drawn.
            TextureElement te1 = Armada.imageManager.GetTextureElement("SplineOuter");
            Armada.imageManager.LoadTextureElementSet(te1.ElementSet.Name);

            // Sprite batch for DrawText; Dispose returns it.
            textSprite = Armada.imageManager.CreateSprite();
        }

        /// <summary>
        /// Turns the square range from CalcSquaresToDraw into visibleMapRect, clipped to the map.
        /// For example a start row of -2 with 10 rows becomes start 0 with 8 rows, and on a 50-row
        /// map a start row of 45 with 10 rows is cut to 5 rows.
        /// </summary>
        protected void CreateVisibleMapRect()
        {
            Size startDraw;
            Size numDraw;
            Size moreDraw;
            CalcSquaresToDraw(squareSz, out startDraw, out numDraw, out moreDraw);
            // Squares above or left of the map are dropped by shrinking the count and moving the
            // start to zero; moreDraw is shifted by the dropped squares' pixel size.
            if (startDraw.Height < 0)
            {
                numDraw.Height += startDraw.Height;
                moreDraw.Height -= startDraw.Height * squareSz.Height;
                startDraw.Height = 0;
            }
            if (startDraw.Height + numDraw.Height > sMap.Height)
            {
                numDraw.Height -= startDraw.Height + numDraw.Height - sMap.Height;
            }
            if (startDraw.Width < 0)
            {
                numDraw.Width += startDraw.Width;
                moreDraw.Width -= startDraw.Width * squareSz.Width;
                startDraw.Width = 0;
            }
            if (startDraw.Width + numDraw.Width > sMap.Width)
            {
                numDraw.Width -= startDraw.Width + numDraw.Width - sMap.Width;
            }

            visibleMapRect = new Rectangle(startDraw.Width, startDraw.Height, numDraw.Width, numDraw.Height);
        }

        /// <summary>
        /// Draws the pulsing bracket around the square under the mouse, only when the mouse is
        /// inside the control, the bracket is enabled and the square lies on the map.
        /// </summary>
        private void DrawCursorGraphics()
        {
            if (!mouseInControl || !_showMouseSquareBracket)
            {
                return;
            }

            Point mPos = squareUnderMouse;
            if (!sMap.OnMap(mPos))
            {
                return;
            }

            Point pos = SquareToPoint(squareUnderMouse);
            RectangleF bounds = new RectangleF(pos.X, pos.Y, squareSz.Width, squareSz.Height);
            Color color = Color.FromArgb(alphaPulse, Color.White);

            // Offset and size 0 lock the whole four-vertex buffer, which is rebuilt each frame
            // with the current position and pulse alpha.
            DataStream ds = mouseSquareVB.Lock(0, 0, LockFlags.None);
            if (ZoomLevel >= 2)
            {
                DX3D.RectangleTriFanPCT(ds, bounds, mouseBracketTexCoordsZoom, 0.0f, color);
            }
            else
            {
                DX3D.RectangleTriFanPCT(ds, bounds, mouseBracketTexCoords, 0.0f, color);
            }
            mouseSquareVB.Unlock();

            Device dev = DX3D.Device;
            dev.SetStreamSource(0, mouseSquareVB, 0, CustomVertex.PositionColoredTextured.Size);
            dev.VertexFormat = CustomVertex.PositionColoredTextured.Format;
            // Two triangles of a fan make the quad; the texture comes from the cursorTex bound in
            // OnPaint.
            dev.DrawPrimitives(PrimitiveType.TriangleFan, 0, 2);
        }

        /// <summary>
        /// Draws the green bracket on the selected square, skipped when it is hidden or outside the
        /// visible square range.
        /// </summary>
        private void DrawSelectedSquare()
        {
            if (!ShowSelectedSquare)
            {
                return;
            }

            if (!visibleMapRect.Contains(new Point(SelectedSquare.X, SelectedSquare.Y)))
            {
                return;
            }

            Point pos = SquareToPoint(SelectedSquare);
            RectangleF bounds = new RectangleF(pos.X, pos.Y, squareSz.Width, squareSz.Height);
            Color color = Color.FromArgb(alphaPulse, Color.White);

            DataStream ds = selectedSquareVB.Lock(0, 0, LockFlags.None);
            if (ZoomLevel >= 2)
            {
                DX3D.RectangleTriFanPCT(ds, bounds, selectedSquareTexCoordsZoom, 0.0f, color);
            }
            else
            {
                DX3D.RectangleTriFanPCT(ds, bounds, selectedSquareTexCoords, 0.0f, color);
            }
            selectedSquareVB.Unlock();

            Device dev = DX3D.Device;
            dev.SetStreamSource(0, selectedSquareVB, 0, CustomVertex.PositionColoredTextured.Size);
            dev.VertexFormat = CustomVertex.PositionColoredTextured.Format;
            dev.DrawPrimitives(PrimitiveType.TriangleFan, 0, 2);
        }

        /// <summary>
        /// Fills the client area with one tiled background layer whose UVs are shifted by the
        /// scroll position divided by a parallax factor, so stage 0 moves at a third of the scroll
        /// speed and stage 1 at about 0.59.
        /// </summary>
        protected void DrawStarBackground(int stage)
        {
            Device dev = DX3D.Device;

            SurfaceDescription bgSurfDesc = backgroundTex[stage].Texture.GetLevelDescription(0);

            int width = ClientRectangle.Width;
            int height = ClientRectangle.Height;

            CustomVertex.PositionColoredTextured[] verts = new CustomVertex.PositionColoredTextured[4];

            verts[0].X = 0.0f;
            verts[0].Y = 0.0f;

            verts[1].X = width;
            verts[1].Y = 0.0f;

            verts[2].X = width;
            verts[2].Y = height;

            verts[3].X = 0.0f;
            verts[3].Y = height;

            float texWidth = bgSurfDesc.Width;
            float texHeight = bgSurfDesc.Height;

            PointF texOffset = new PointF(scrollPos.X, scrollPos.Y);

            switch (stage)
            {
                case 0:
                    texOffset.X /= 3.0f;
                    texOffset.Y /= 3.0f;
                    break;
                case 1:
                    texOffset.X /= 1.7f;
                    texOffset.Y /= 1.7f;
                    break;
                case 2:
                    texOffset.X /= 1.5f;
                    texOffset.Y /= 1.5f;
                    break;
            }

            // Keeps only the fractional part of the offset in texture widths. For example a scroll
            // X of 900 at stage 0 becomes 300, and 300/256 gives tu 0.171875; a scroll X of -300
            // gives -0.390625, which the check below raises to 0.609375.
            float tu = (texOffset.X / texWidth) - (float)Math.Truncate(texOffset.X / texWidth);
            float tv = (texOffset.Y / texHeight) - (float)Math.Truncate(texOffset.Y / texHeight);

            if (tu < 0)
            {
                tu += 1;
            }
            if (tv < 0)
            {
                tv += 1;
            }

            // Spans of more than 1 mean the texture repeats at its native pixel size across the
            // control, which the Wrap addressing below allows.
            float tuSpan = ClientRectangle.Width / texWidth;
            float tvSpan = ClientRectangle.Height / texHeight;

            verts[0].Tu = tu;
            verts[0].Tv = tv;

            verts[1].Tu = tu + tuSpan;
            verts[1].Tv = tv;

            verts[2].Tu = tu + tuSpan;
            verts[2].Tv = tv + tvSpan;

            verts[3].Tu = tu;
            verts[3].Tv = tv + tvSpan;

            verts[0].Color = SD.Color.White.ToArgb();
            verts[1].Color = SD.Color.White.ToArgb();
            verts[2].Color = SD.Color.White.ToArgb();
            verts[3].Color = SD.Color.White.ToArgb();

            DataStream ds = backgroundVB.Lock(0, 0, LockFlags.None);
            ds.WriteRange(verts);
            backgroundVB.Unlock();

            // Stage 0 replaces the previous frame completely; higher stages blend over what is
            // already drawn.
            if (stage == 0)
            {
                dev.SetRenderState(RenderState.AlphaBlendEnable, false);
            }
            else
            {
                dev.SetRenderState(RenderState.AlphaBlendEnable, true);
            }


            dev.SetTexture(0, backgroundTex[stage].Texture);
            // Wrap addressing repeats the texture, since the UVs run past 1.
            dev.SetSamplerState(0, SamplerState.AddressU, (int)TextureAddress.Wrap);
            dev.SetSamplerState(0, SamplerState.AddressV, (int)TextureAddress.Wrap);
            dev.SetStreamSource(0, backgroundVB, 0, CustomVertex.PositionColoredTextured.Size);
            dev.VertexFormat = CustomVertex.PositionColoredTextured.Format;
            dev.DrawPrimitives(PrimitiveType.TriangleFan, 0, 2);
        }

        /// <summary>
        /// Shades the client area outside the map with borderColor. Left and right strips take the
        /// full height, and top and bottom strips fit between them, so corners are drawn only once
        /// and not blended twice.
        /// </summary>
        protected void DrawBorder()
        {
            Device dev = DX3D.Device;

            dev.SetStreamSource(0, borderVB, 0, CustomVertex.PositionColored.Size);
            dev.VertexFormat = CustomVertex.PositionColored.Format;
            dev.SetTexture(0, null);
            // Untextured drawing: stage 0 outputs the vertex diffuse for both color and alpha.
            dev.SetTextureStageState(0, TextureStage.ColorOperation, (int)TextureOperation.SelectArg2);
            dev.SetTextureStageState(0, TextureStage.ColorArgument2, (int)TextureArgument.Diffuse);
            dev.SetTextureStageState(0, TextureStage.AlphaOperation, (int)TextureOperation.SelectArg2);

            int leftWidth = 0;
            int rightWidth = 0;

            Rectangle outerRect;

            // A negative scroll X means the map's left edge is inside the view, so the strip left
            // of it is as wide as the negative offset.
            if (scrollPos.X < 0)
            {
                leftWidth = -scrollPos.X;

                outerRect = new Rectangle(0, 0, leftWidth, ClientSize.Height);

                DrawBorderRectangle(outerRect);
            }

            // The right map edge includes half a square beyond the last column. With 40 columns of
            // 32 pixels it is at 1296; scrolled to X 1000 in a 400-pixel view it appears at 296,
            // so the right strip is 104 pixels wide.
            int rightStart = (sMap.Width * squareSz.Width) + squareSz.Width / 2;
            rightStart -= scrollPos.X;
            if (rightStart < ClientSize.Width)
            {
                rightWidth = ClientSize.Width - rightStart;

                outerRect = new Rectangle(rightStart, 0, rightWidth, ClientSize.Height);

                DrawBorderRectangle(outerRect);
            }

            if (scrollPos.Y < 0)
            {
                // The top strip's width excludes both side strips so the overlapping corners stay
                // single-shaded.
                outerRect = new Rectangle(leftWidth, 0, ClientSize.Width - leftWidth - rightWidth, -scrollPos.Y);
                DrawBorderRectangle(outerRect);
            }

            // The bottom edge has no extra half square, unlike the right edge.
            int bottomStart = (sMap.Height * squareSz.Height);
            bottomStart -= scrollPos.Y;
            if (bottomStart < ClientSize.Height)
            {
                outerRect = new Rectangle(leftWidth, bottomStart, ClientSize.Width - leftWidth - rightWidth, ClientSize.Height - bottomStart);
                DrawBorderRectangle(outerRect);
            }

            // restore DX9 state changed
            dev.SetTextureStageState(0, TextureStage.ColorOperation, (int)TextureOperation.Modulate);
            dev.SetTextureStageState(0, TextureStage.ColorArgument1, (int)TextureArgument.Texture);
            dev.SetTextureStageState(0, TextureStage.ColorArgument2, (int)TextureArgument.Diffuse);
            dev.SetTextureStageState(0, TextureStage.AlphaOperation, (int)TextureOperation.Modulate);
        }

        /// <summary>
        /// Writes the rectangle into borderVB and draws it as a fan; it relies on DrawBorder having
        /// set the stream source, vertex format and stage states.
        /// </summary>
        protected void DrawBorderRectangle(Rectangle r)
        {
            CustomVertex.PositionColored[] verts = new CustomVertex.PositionColored[4];

            verts[0].X = r.X;
            verts[0].Y = r.Y;

            verts[1].X = r.X + r.Width;
            verts[1].Y = r.Y;

            verts[2].X = r.X + r.Width;
            verts[2].Y = r.Y + r.Height;

            verts[3].X = r.X;
            verts[3].Y = r.Y + r.Height;

            verts[0].Color = (int)borderColor;
            verts[1].Color = (int)borderColor;
            verts[2].Color = (int)borderColor;
            verts[3].Color = (int)borderColor;

            DataStream ds = borderVB.Lock(0, 0, LockFlags.None);
            ds.WriteRange(verts);
            borderVB.Unlock();

            DX3D.Device.DrawPrimitives(PrimitiveType.TriangleFan, 0, 2);
        }

        /// <summary>
        /// In Game mode, tints each visible square the UI player has scanned, with alpha rising
        /// with the scan value.
        /// </summary>
        protected void DrawScannedSpace()
        {
            if (!ShowScannedSpace || viewMode != ViewMode.Game)
            {
                return;
            }

            Vector3 size = new Vector3((float)squareSz.Width, (float)squareSz.Height, 0.0f);

            ScanMap map = Game.UIPlayerScanMap;

            Color color;
            Point pos;
            Vector3 pos3;
            int low, y, yEnd, xStart, xEnd, x, byt;
            Rectangle rect = visibleMapRect;

            for (y = rect.Y, yEnd = rect.Bottom; y < yEnd; y++)
            {
                // on odd rows, we must look at least one square further left
                xStart = rect.X;
                if (((y & 1) == 1) && (xStart > 0))
                {
                    xStart--;
                }

                xEnd = rect.Right;
                for (x = xStart; x < xEnd; x++)
                {
                    // The scan map value for the square; zero means not scanned and draws nothing.
                    byt = (int)map[x, y];
                    if (byt != 0)
                    {
                        // Integer arithmetic: a value of 1 gives 10 + 100/8 = 22, a value of 8
                        // gives 110.
                        low = 10 + 100 * byt / 8;
                        color = Color.FromArgb(low, 0, 0, 140);

                        pos = SquareToPoint(new SPos(x, y));
                        pos3 = new Vector3((float)pos.X, (float)pos.Y, 0.0f);

                        veRenderer.Add(new ColoredRectangle(pos3, size, color.ToArgb()));
                    }
                }
            }

            // The shared batch is rendered and emptied so the next overlay starts clean.
            veRenderer.Render();
            veRenderer.ClearItems();

            // Resets stage 0 to the modulate setup the textured layers that follow expect.
            Device dev = DX3D.Device;
            dev.SetTextureStageState(0, TextureStage.ColorOperation, (int)TextureOperation.Modulate);
            dev.SetTextureStageState(0, TextureStage.ColorArgument1, (int)TextureArgument.Texture);
            dev.SetTextureStageState(0, TextureStage.ColorArgument2, (int)TextureArgument.Diffuse);
            dev.SetTextureStageState(0, TextureStage.AlphaOperation, (int)TextureOperation.Modulate);
        }

        /// <summary>
        /// Tints every visible square with dust; Light dust gets one ARGB value and every heavier
        /// level the other.
        /// </summary>
        protected void DrawDustDensity()
        {
            if (!ShowDustDensity)
            {
                return;
            }

            // A square is tinted whenever its dust level is above zero.
            ShouldColorDel test = (int x, int y) =>
                {
                    StarMap.DustLevel dust = sMap.GetDustLevel(new SPos(x, y));
                    return ((int)dust > 0);
                };

            GetColorDel getColor = (int x, int y) =>
                {
                    StarMap.DustLevel density = sMap.GetDustLevel(new SPos(x, y));
                    return (density == StarMap.DustLevel.Light) ? unchecked((int)0x20A03030) : unchecked((int)0x48801010);
                };

            ColorSquares(test, getColor);
        }

        /// <summary>
        /// Draws the player's movement limit borders in Game mode through MovementBorderRenderer,
        /// using test borders when DrawTestMovementBorders is set; the shared batch is emptied
        /// afterwards.
        /// </summary>
        protected void DrawMovementLimits()
        {
            if (!ShowMoveLimits || viewMode != ViewMode.Game || player == null)
            {
                return;
            }

            if (DrawTestMovementBorders)
            {
                MovementBorderRenderer.RenderTestBorders(this, visibleMapRect, veRenderer);
            }
            else
            {
                MovementBorderRenderer.RenderBorders(this, visibleMapRect, veRenderer, player.MovementMask);
            }
            veRenderer.ClearItems();
        }

        /// <summary>
        /// For each visible square, adds a vertical line on its left side unless it is in column 0
        /// and a horizontal line on its top side unless it is in row 0, so the outer map edge gets
        /// no grid line. A 32 by 32 square at (100, 50) gives (100,50)-(100,81) and
        /// (101,50)-(131,50).
        /// </summary>
        protected void DrawGrid()
        {
            if (!ShowGrid || viewMode == ViewMode.GameSingleStarZoom)
            {
                return;
            }

            int color = CommonUI.GridLine.color.ToArgb();

            Rectangle rect = visibleMapRect;

            int x, y, xEnd, yEnd, index, sx1, sx2, sy1, sy2;
            Point sp1;
            Vector3 v1, v2;
            VESimpleLine line;

            for (y = rect.Y, yEnd = rect.Bottom; y < yEnd; y++)
            {
                // on odd rows, we must look at least one square further left
                int xStart = rect.X;
                if (((y & 1) == 1) && (xStart > 0))
                {
                    xStart--;
                }

                index = y * sMap.Width + xStart;
                xEnd = rect.Right;
                for (x = xStart; x < xEnd; x++)
                {
                    sp1 = SquareToPoint(new SPos(x, y));

                    if (x > 0)
                    {
                        sx1 = sp1.X;
                        sy1 = sp1.Y;
                        sx2 = sx1;
                        sy2 = sy1 + squareSz.Height - 1;
                        v1 = new Vector3(sx1, sy1, 0.0f);
                        v2 = new Vector3(sx2, sy2, 0.0f);
                        line = new VESimpleLine(v1, v2, color);
                        veRenderer.Add(line);
                    }

                    if (y > 0)
                    {
                        sx1 = sp1.X + 1;
                        sy1 = sp1.Y;
                        sx2 = sp1.X + squareSz.Width - 1;
                        sy2 = sy1;
                        v1 = new Vector3(sx1, sy1, 0.0f);
                        v2 = new Vector3(sx2, sy2, 0.0f);
                        line = new VESimpleLine(v1, v2, color);
                        veRenderer.Add(line);
                    }

                    index++;
                }
            }

            veRenderer.Render();
            veRenderer.ClearItems();
        }

        /// <summary>
        /// Colors every square the player's movement mask allows, with a hue chosen by its move
        /// area number.
        /// </summary>
        protected void DrawMovementAreas()
        {
            if (!ShowMoveAreas || player == null)
            {
                return;
            }

            ShouldColorDel shouldColor = (int x, int y) => player.MovementMask.Allowed(new SPos(x, y));

            GetColorDel getColor = (int x, int y) =>
                {
                    int area = player.MovementMask.GetMoveArea(new SPos(x, y));
                    int red = 0, blue = 0, green = 0;
                    // Areas 0 to 3 are red at 128, 160, 192 and 224, 4 to 7 green, 8 to 11 yellow,
                    // 12 to 15 cyan, 16 to 19 magenta, and 20 or more white; area 9, for example,
                    // gives red and green 160. Alpha is always 192.
                    if (area < 4)
                    {
                        red = 128 + 32 * area;
                    }
                    else if (area < 8)
                    {
                        green = 128 + 32 * (area - 4);
                    }
                    else if (area < 12)
                    {
                        red = green = 128 + 32 * (area - 8);
                    }
                    else if (area < 16)
                    {
                        green = blue = 128 + 32 * (area - 12);
                    }
                    else if (area < 20)
                    {
                        red = blue = 128 + 32 * (area - 16);
                    }
                    else
                    {
                        red = blue = green = 255;
                    }
                    return Color.FromArgb(192, red, green, blue).ToArgb();
                };

            ColorSquares(shouldColor, getColor);
        }

        /// <summary>
        /// Draws the depth-sorted non-dust background graphics.
        /// </summary>
        protected void DrawBackgroundGraphics()
        {
            BackgroundGraphic.RenderList(bgGraphicsList);
        }

        /// <summary>
        /// Draws the dust graphics, which OnPaint places above the second star background layer.
        /// </summary>
        protected void DrawDust()
        {
            BackgroundGraphic.RenderList(dustGraphicsList);
        }

        /// <summary>
        /// Gathers quads for every star in view into separate batches, then renders them back to
        /// front: orbit rings, rear comets and asteroid halves, first-group background features,
        /// stars and gas giants, wormholes, second-group features, front asteroid halves, planets
        /// and moons, front comets.
        /// </summary>
        protected void DrawStars()
        {
            // With fog off, or in the editor, every detail is shown; otherwise details need the
            // player to have observed the star.
            bool isKnown = !Game.FogOfWar || viewMode == ViewMode.Editor;

            // Advances the shared animated texture only when its frame has not changed since this
            // viewer's last paint, so several viewers do not each step it forward.
            if (lastAsteroidFrame == asteroidBeltTexture.CurrentFrame)
            {
                asteroidBeltTexture.GetNextFrame();
            }
            lastAsteroidFrame = asteroidBeltTexture.CurrentFrame;

            if (lastCometFrame == cometTexture.CurrentFrame)
            {
                cometTexture.GetNextFrame();
            }
            lastCometFrame = cometTexture.CurrentFrame;

            // All batches are rebuilt each frame, so they are emptied first.
            starRenderer.ClearItems();

            planetRenderer.ClearItems();
            asteroidRendererBack.ClearItems();
            asteroidRendererFront.ClearItems();
            cometRendererBack.ClearItems();
            cometRendererFront.ClearItems();
            orbitRingRenderer.ClearItems();
            bgFeature1Renderer.ClearItems();
            bgFeature2Renderer.ClearItems();

            RectangleF r;
            TextureElementVE ve;
            Rectangle rect = visibleMapRect;
            Point loc;

            for (int y = rect.Y, yEnd = rect.Bottom; y < yEnd; y++)
            {
                // on odd rows, we must look at least one square further left
                int xStart = rect.X;
                if (((y & 1) == 1) && (xStart > 0))
                {
                    xStart--;
                }

                for (int x = xStart, xEnd = rect.Right; x < xEnd; x++)
                {

                    CoreGame.Star s = Game.sMap.GetStarAt(x, y);
                    if (s != null)
                    {
                        loc = SquareToPoint(new SPos(x, y));

                        if (showRings)
                        {
                            r = new RectangleF((float)(loc.X + ringRect.X), (float)(loc.Y + ringRect.Y), (float)ringRect.Width, (float)ringRect.Height);

                            ve = new TextureElementVE(orbitRingTE, r, 0);
                            orbitRingRenderer.Add(ve);
                        }

                        if (showOrtCloud && s.ortCloud != CoreGame.Star.TriState.NO)
                        {
                            if (isKnown || PlayerHasVisited(s))
                            {
                                r = new RectangleF((float)(loc.X + cometRect.X), (float)(loc.Y + cometRect.Y), (float)cometRect.Width, (float)cometRect.Height);

                                ve = new TextureElementVE(cometTE, cometTexture, r);
                                // Comet frames below 150 draw behind the star and later frames in
                                // front of it.
                                if (lastCometFrame < 150)
                                {
                                    cometRendererBack.Add(ve);
                                }
                                else
                                {
                                    cometRendererFront.Add(ve);
                                }

                                // A RANDOM comet cloud is undetermined, so a question mark is
                                // overlaid near the top right of the square, inset by a quarter of
                                // the planet size.
                                if (s.ortCloud == CoreGame.Star.TriState.RANDOM)
                                {
                                    PointF offset = new PointF(squareSz.Width - 5 * planetRect.Width / 4, planetRect.Height / 4);
                                    RectangleF tRect = new RectangleF(loc.X + offset.X, loc.Y + offset.Y, planetRect.Width, planetRect.Height);
                                    TextureElementVE tVE = new TextureElementVE(qmTE, tRect, 0);
                                    starRenderer.Add(tVE);
                                }
                            }
                        }

                        // Poor stars have no gas giants, Rich ones two, VeryRich three, and every
                        // other quality, Random included, one.
                        if (showGasGiants && s.Quality != CoreGame.Star.QualityType.Poor)
                        {
                            if (isKnown || PlayerHasVisited(s))
                            {
                                int numGasGiants = 1;
                                if (s.Quality == CoreGame.Star.QualityType.Rich)
                                {
                                    numGasGiants = 2;
                                }
                                if (s.Quality == CoreGame.Star.QualityType.VeryRich)
                                {
                                    numGasGiants = 3;
                                }
                                for (int x2 = 0; x2 < numGasGiants; x2++)
                                {

                                    // Each giant takes its own two bits of the star index: giant 0
                                    // bits 0-1, giant 1 bits 2-3, giant 2 bits 4-5. Index 27
                                    // (binary 011011) gives styles 3, 2 and 1.
                                    int style = (s.Index >> (x2 * 2)) & 0x00000003;

                                    // The frame offset of index times position desynchronises
                                    // giants between stars; giant 0 has no offset, so first giants
                                    // of all stars animate in step.
                                    int ggFrame = (int)((gasGiantFrame + s.Index * x2) % gasGiantTE[style, x2].FrameCount);

                                    r = new RectangleF((float)(loc.X + gasGiantRect[x2].X), (float)(loc.Y + gasGiantRect[x2].Y), (float)gasGiantRect[x2].Width, (float)gasGiantRect[x2].Height);

                                    ve = new TextureElementVE(gasGiantTE[style, x2], r, ggFrame);
                                    starRenderer.Add(ve);

                                    if (s.Quality == CoreGame.Star.QualityType.Random)
                                    {
                                        TextureElementVE tVE = new TextureElementVE(qmTE, r, 0);
                                        starRenderer.Add(tVE);
                                    }
                                }
                            }
                        }

                        if (showAsteroids && s.asteroidBelt != CoreGame.Star.TriState.NO)
                        {
                            if (isKnown || PlayerHasVisited(s))
                            {
                                // The belt is split into two half-height strips: the top one is
                                // the rear half drawn behind the star, and the one shifted down by
                                // a half height is the front half drawn over it.
                                r = new RectangleF((float)(loc.X + asteroidRect.X), (float)(loc.Y + asteroidRect.Y), (float)asteroidRect.Width, (float)(asteroidRect.Height / 2));

                                ve = new TextureElementVE(asteroidBackTE, asteroidBeltTexture, r);
                                asteroidRendererBack.Add(ve);

                                r.Y += r.Height;
                                ve = new TextureElementVE(asteroidFrontTE, asteroidBeltTexture, r);
                                asteroidRendererFront.Add(ve);

                                if (s.asteroidBelt == CoreGame.Star.TriState.RANDOM)
                                {
                                    PointF offset = new PointF(asteroidRect.X + planetRect.Width / 3, squareSz.Height - planetRect.Height / 2);
                                    RectangleF tRect = new RectangleF(loc.X + offset.X, loc.Y + offset.Y, planetRect.Width, planetRect.Height);
                                    TextureElementVE tVE = new TextureElementVE(qmTE, tRect, 0);
                                    starRenderer.Add(tVE);
                                }
                            }
                        }

                        // Adding the star index staggers stars of the same type so they do not
                        // animate in lockstep.
                        int frame = (starAnimators[s.starTypeIndex].CurrentFrame + s.Index) % starTE[s.starTypeIndex].FrameCount;

                        r = new RectangleF((float)(loc.X + starRect.X), (float)(loc.Y + starRect.Y), (float)starRect.Width, (float)starRect.Height);

                        ve = new TextureElementVE(starTE[s.starTypeIndex], r, frame);
                        starRenderer.Add(ve);

                        if (showPlanets)
                        {
                            if (isKnown || PlayerHasVisited(s))
                            {
                                RectangleF pRect = new RectangleF((float)(loc.X + planetRect.X), (float)(loc.Y + planetRect.Y), (float)planetRect.Width, (float)planetRect.Height);
                                if (s.planetType.isValid)
                                {
                                    // Planets animate at half the tick rate, offset by x + y so
                                    // neighbouring planets differ.
                                    int pFrame = (int)((planetAnimator/2 + x + y) % planetTE[s.planetTypeIndex].FrameCount);
                                    TextureElementVE pVE = new TextureElementVE(planetTE[s.planetTypeIndex], pRect, pFrame);
                                    planetRenderer.Add(pVE);
                                }
                                else
                                    if (Game.IsCampaign && CoreGame.Colony.GetColonyAt(s.Pos) != null)
                                    {
                                        // A star with no valid planet type still shows a space
                                        // station in a campaign when a colony sits on it.
                                        int pFrame = (int)((planetAnimator/2 + x + y) % spaceStationTE.FrameCount);
                                        TextureElementVE pVE = new TextureElementVE(spaceStationTE, pRect, pFrame);
                                        planetRenderer.Add(pVE);
                                    }
                            }
                            else if (unknownPlanetIndex >= 0)
                            {
                                // Unobserved stars all show the random planet type as a
                                // placeholder, when such a type exists.
                                RectangleF pRect = new RectangleF((float)(loc.X + planetRect.X), (float)(loc.Y + planetRect.Y), (float)planetRect.Width, (float)planetRect.Height);
                                int pFrame = (int)((planetAnimator/2 + x + y) % planetTE[unknownPlanetIndex].FrameCount);
                                TextureElementVE pVE = new TextureElementVE(planetTE[unknownPlanetIndex], pRect, pFrame);
                                planetRenderer.Add(pVE);
                            }
                        }

                        if ((showMoons || showBackgroundFeatures))
                        {
                            if (isKnown || PlayerHasVisited(s))
                            {
                                // Without a survey (or fog off) only features with System
                                // visibility are drawn; surveyed stars show all discovered
                                // features.
                                bool discovered = (isKnown || ((player != null) && player.Surveyed(s.Index)));
                                foreach (CoreGame.SystemFeature feature in s.DiscoveredFeatures)
                                {
                                    if (discovered || feature.Visibility == CoreGame.SystemFeature.DiscoveryType.System)
                                    {
                                        if (feature.IsBackground)
                                        {
                                            if (showBackgroundFeatures)
                                            {
                                                // Background group 1 is rendered behind the star and
                                                // any other group after the wormholes; the group
                                                // number also picks the placement rectangle.
                                                Rectangle bgRect = bgFeatureRectangle[feature.BackgroundGroup];
                                                bgRect.Offset(loc);

                                                int tFrame = (int)((planetAnimator + x + y) % feature.TextureElement.FrameCount);
                                                TextureElementVE tVE = new TextureElementVE(feature.TextureElement, bgRect, tFrame);

                                                if (feature.BackgroundGroup == 1)
                                                {
                                                    bgFeature1Renderer.Add(tVE);
                                                }
                                                else
                                                {
                                                    bgFeature2Renderer.Add(tVE);
                                                }
                                            }
                                        }
                                        else if (feature.MoonGroup != 0 && showMoons)
                                        {
                                            // MoonGroup is 1-based into moonRectangle; 0 means the
                                            // feature is not a moon. Moons go into the planet
                                            // batch and draw with planets.
                                            Rectangle moonRect = moonRectangle[feature.MoonGroup - 1];
                                            moonRect.Offset(loc);

                                            TextureElementVE tVE = new TextureElementVE(feature.TextureElement, moonRect, 0);
                                            planetRenderer.Add(tVE);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            orbitRingRenderer.Render();
            cometRendererBack.Render();
            asteroidRendererBack.Render();
            bgFeature1Renderer.Render();
            starRenderer.Render();

            // Wormholes are rendered after stars and before the second feature group, asteroid
            // fronts, planets and front comets.
            DrawWormholes();

            bgFeature2Renderer.Render();
            asteroidRendererFront.Render();
            planetRenderer.Render();
            cometRendererFront.Render();
        }

        /// <summary>
        /// Draws each known wormhole mouth that lies in view, scaled by its per-mouth animation
        /// scale and centred in the star rectangle.
        /// </summary>
        private void DrawWormholes()
        {
            // Under fog in a non-editor view, mouth knowledge needs a player, so nothing is drawn
            // without one.
            if (player == null && Game.FogOfWar && viewMode != ViewMode.Editor)
            {
                return;
            }

            wormholeRenderer.ClearItems();

            bool showAll = !Game.FogOfWar || viewMode == ViewMode.Editor;

            Rectangle rect = visibleMapRect;

            foreach (Wormhole wh in sMap.Wormholes)
            {
                for (int mouth = 0; mouth < 2; mouth++)
                {
                    // Each mouth is checked separately, so a player may see one end of a wormhole
                    // but not the other.
                    if (showAll || player.WormholeMouthKnown(wh, mouth))
                    {
                        SPos pos = (mouth == 0) ? wh.Mouth1 : wh.Mouth2;

                        if (rect.Contains(pos.X, pos.Y))
                        {

                            Point loc = SquareToPoint(pos);
                            // For a 20 by 20 star rectangle and a scale of 0.5 the mouth is 10 by
                            // 10, moved 5 pixels right and down to stay centred.
                            SizeF whSize = new SizeF((starRect.Width * wh.AnimScale[mouth]), (starRect.Height * wh.AnimScale[mouth]));

                            PointF whPos = new PointF(starRect.X + (starRect.Width - whSize.Width) / 2, starRect.Y + (starRect.Height - whSize.Height) / 2);

                            RectangleF whRect = new RectangleF(loc.X + whPos.X, loc.Y + whPos.Y, whSize.Width, whSize.Height);
                            // Offsetting by wormhole index and by 10 frames for the second mouth
                            // keeps mouths from animating in step.
                            int frame = (wormFrame + wh.Index + 10 * mouth) % wormFrames;
                            TextureElementVE whve = new TextureElementVE(wormholeTE[wh.Level], whRect, frame);
                            wormholeRenderer.Add(whve);
                        }
                    }
                }
            }

            wormholeRenderer.Render();
        }

        /// <summary>
        /// Connection lines are built in UpdateWormholeConnections and recoloured in
        /// AnimateWHConnections; this only renders them.
        /// </summary>
        private void DrawWormholeConnections()
        {
            if (whConnectionRenderer != null)
            {
                whConnectionRenderer.Render();
            }
        }

        /// <summary>
        /// Draws star names colored by the viewer's relation to the owner, the pulsing colony
        /// rings, and owner symbols beside names. Rings and text share the sprite Begin/End
        /// bracket, and symbols are rendered after End.
        /// </summary>
        protected void DrawText(Rectangle sr)
        {
            // Pixel offsets for the owner symbol, larger above zoom 2.
            int botSpacer = ((ZoomLevel > 2) ? 28 : 18);
            int xSpacer = botSpacer;

            // Font by zoom: 2 or less small, 3 medium, above that large. The default name color
            // uses a separate mapping: zoom 1 small, zoom 2 medium, any other zoom the large
            // color.
            D3DFont font = (_zoomLevel <= 2) ? starNameSmall : ((_zoomLevel == 3) ? starNameMedium : starNameLarge);

            Color starColor = (_zoomLevel == 1) ? SharedUI.CommonUI.StarNameSmall.color : ((_zoomLevel == 2) ? SharedUI.CommonUI.StarNameMedium.color : SharedUI.CommonUI.StarNameLarge.color);

            textSprite.Sprite.Begin(SpriteFlags.None);
            for (int y = sr.Y, endY = sr.Bottom; y < endY; y++)
            {
                int xStart = sr.X;
                if (((y & 1) == 1) && xStart > 0)
                {
                    xStart--;
                }

                for (int x = xStart, xEnd = sr.Right; x < xEnd; x++)
                {
                    CoreGame.Star s = Game.sMap.GetStarAt(x, y);
                    if (s == null) continue;

                    Color color = starColor;
                    bool haveName = false;
                    if (player != null)
                    {

                        // Ownership as the player believes it; with fog off the colony's actual
                        // controller overrides it.
                        CoreGame.Player owner = player.PlayerBelievedToOwnStar(s.Index);

                        if (!Game.FogOfWar)
                        {

                            CoreGame.Colony colony = CoreGame.Colony.GetColonyAt(s.Pos);
                            if (colony != null)
                            {
                                owner = colony.ControllingPlayer;
                            }
                        }

                        // Own stars, enemies at war, allies and neutral owners each get their own
                        // name color, which also colors the ring.
                        if (owner != null)
                        {
                            if (owner == Player)
                            {
                                color = SharedUI.CommonUI.OwnStar.color;
                            }
                            else if (Game.Diplomacy.AtWar(Player, owner))
                            {
                                color = SharedUI.CommonUI.EnemyStar.color;
                            }
                            else if (Game.Diplomacy.Allied(Player, owner))
                            {
                                color = SharedUI.CommonUI.AllyStar.color;
                            }
                            else
                            {
                                color = SharedUI.CommonUI.NeutralStar.color;
                            }

                            // Colony rings are only drawn at zoom 2 and below.
                            if (ZoomLevel <= 2)
                            {
                                haveName = true;
                            }
                        }
                    }

                    // No ring on the selected square, where the selection bracket is drawn
                    // instead.
                    if (haveName && SelectedSquare == new SPos(x, y))
                    {
                        haveName = false;
                    }

                    if (haveName)
                    {
                        PointF pos = (PointF)SquareToPoint(new SPos(x, y));

                        RectangleF r = new RectangleF(pos.X, pos.Y, squareSz.Height, squareSz.Height);

                        // The ring grows by 3 × zoom + 6 pixels on each side; at zoom 2 that is
                        // 12, so a 32-pixel square gets a 56-pixel ring.
                        float diff = ((ZoomLevel) * 3) + 6;
                        r.Inflate(diff, diff);

                        ColoredTextureElementVE ring = new ColoredTextureElementVE(ringTE, 0);
                        ring.Size = r.Size;
                        ring.Pos = r.Location;

                        // The name color's alpha is scaled by the pulse: alpha 200 at a pulse of
                        // 100 gives 78.
                        Color c = Color.FromArgb(color.A * alphaPulse / 255, color);
                        ring.Color = c.ToArgb();
                        ringRenderer.Add(ring);
                    }

                    // Uses the colony name when the star's owner is visible. Suffixes: ? for a
                    // never observed star under fog, * for observed but not surveyed, # when the
                    // colony holds a facility of this player; they are joined after a dash, as in
                    // Name-*#.
                    if (showStarNames)
                    {
                        string name = s.name;
                        string suffix = "";

                        CoreGame.Colony col = null;
                        if (!Game.FogOfWar || (player != null) && (player.PlayerBelievedToOwnStar(s.Index) != null))
                        {
                            col = CoreGame.Colony.GetColonyAt(s.Pos);
                            if (col != null)
                            {
                                name = col.Name;
                            }
                        }
                        else
                        {
                            if ((player != null) && (player.TurnStarObserved(s.Index) == -1))
                            {
                                suffix = "?";
                            }
                        }

                        // TurnStarObserved is -1 for ? and not -1 for *, so the two never appear
                        // together.
                        if ((player != null) && (player.TurnStarObserved(s.Index) != -1) && (!player.Surveyed(s.Index)))
                        {
                            suffix += "*";
                        }

                        if ((col != null) && (player != null) && col.HasForeignFacility(player))
                        {
                            suffix += "#";
                        }

                        if (suffix.Length > 0)
                        {
                            name = name + "-" + suffix;
                        }

                        Point pos = SquareToPoint(new SPos(x, y));

                        pos.X += (int)starNameOffset.X;
                        pos.Y += (int)starNameOffset.Y;

                        // testPos tracks the left edge and a vertical reference of the drawn text,
                        // used below to place the owner symbol.
                        Point testPos = pos;

                        Rectangle gridRect;
                        DrawTextFormat textFormat = DrawTextFormat.Left;
                        gridRect = font.MeasureString(textSprite.Sprite, name, textFormat);

                        // A name wider than four times its height is split at its first space, for
                        // example "New Haven Prime" into "New" and "Haven Prime".
                        if ((gridRect.Width > 4 * gridRect.Height) && (name.Contains(" ")))
                        {
                            // If screen text is wider then 4:1 aspect, put name on two lines.
                            if (viewMode == ViewMode.GameSingleStarZoom)
                            {
                                // For the single star system map, also move up to keep text fitting well.
                                pos.Y -= 4;
                                testPos.Y = pos.Y;
                            }

                            int spacePos = name.IndexOf(" ");
                            string line1 = name.Substring(0, spacePos);
                            string line2 = name.Substring(spacePos + 1);

                            int xCenter = pos.X;

                            gridRect = font.MeasureString(textSprite.Sprite, line1, textFormat);
                            // Each line is centred on the original x position by subtracting half
                            // its measured width.
                            pos.X -= gridRect.Width / 2;
                            font.DrawString(textSprite.Sprite, line1, pos.X, pos.Y, (Color4)color);
                            testPos.X = pos.X;

                            pos.Y += gridRect.Height;

                            // Lines are pulled closer at zoom 0 and 1 because the small font's
                            // measured height leaves a large gap.
                            if (ZoomLevel == 0)
                            {
                                // backup for line 2 for small fonts
                                pos.Y -= 4;
                                testPos.Y -= 4;
                            }
                            else if (ZoomLevel == 1)
                            {
                                // backup for line 2 for small fonts
                                pos.Y -= 2;
                                testPos.Y -= 2;
                            }

                            gridRect = font.MeasureString(textSprite.Sprite, line2, textFormat);
                            pos.X = xCenter - gridRect.Width / 2;
                            font.DrawString(textSprite.Sprite, line2, pos.X, pos.Y, (Color4)color);

                            // The symbol is placed left of the wider of the two lines.
                            if (pos.X < testPos.X)
                            {
                                testPos.X = pos.X;
                            }

                            testPos.Y += gridRect.Height;
                        }
                        else
                        {
                            // A single line is centred the same way, and the symbol reference
                            // moves to half the text height.
                            pos.X -= gridRect.Width / 2;
                            font.DrawString(textSprite.Sprite, name, pos.X, pos.Y, (Color4)color);

                            testPos.X = pos.X;
                            testPos.Y += gridRect.Height / 2;
                        }

                        // now draw colony symbol
                        CoreGame.Player controller = null;
                        // Under fog the symbol shows the believed controller; without fog the
                        // colony's actual controller, or none if no colony.
                        if (!Game.FogOfWar)
                        {
                            if (col != null)
                            {
                                controller = col.ControllingPlayer;
                            }
                        }
                        else
                        {
                            controller = (player == null) ? null : player.PlayerBelievedToOwnStar(s.Index);
                        }

                        if (controller != null)
                        {
                            TextureElementVE ve;
                            if (ZoomLevel > 2)
                            {
                                ve = new TextureElementVE(controller.Symbols.SmallSymbolTE, controller.Symbols.SymbolFrame);
                            }
                            else
                            {
                                ve = new TextureElementVE(controller.Symbols.VerySmallSymbolTE, controller.Symbols.SymbolFrame);
                            }

                            // The symbol sits xSpacer left of the text and 3/8 of botSpacer above
                            // the reference; at zoom 2 or less that is 18 left and 6 up.
                            ve.Pos = new Point(testPos.X - xSpacer, testPos.Y - 3 * botSpacer / 8);
                            symbolRenderer.Add(ve);
                        }
                    }
                }
            }

            // Rings are rendered before the sprite End flushes the batched text, so names appear
            // over the rings.
            ringRenderer.Render();
            ringRenderer.ClearItems();

            textSprite.Sprite.End();

            symbolRenderer.Render();
            symbolRenderer.ClearItems();
        }

        /// <summary>
        /// Draws fleet symbols and trails per visible square from their current positions, or hands
        /// off to DrawFleetsAnimated while a movement animation is running.
        /// </summary>
        protected void DrawFleets()
        {
            if (!ShowFleets || Fleet.FleetList == null)
            {
                return;
            }

            fleetRenderer.ClearItems();
            if (fleetTrailRenderer != null)
            {
                fleetTrailRenderer.ClearItems();
            }

            if (FleetAnimationValue != 0)
            {
                DrawFleetsAnimated();
                return;
            }

            Rectangle rect = visibleMapRect;

            Rectangle baseRect = new Rectangle(0, 0, squareSz.Width, squareSz.Height);

            for (int y = rect.Y, yEnd = rect.Bottom; y < yEnd; y++)
            {
                // on odd rows, we must look at least one square further left
                int xStart = rect.X;
                if (((y & 1) == 1) && (xStart > 0))
                {
                    xStart--;
                }

                for (int x = xStart, xEnd = rect.Right; x < xEnd; x++)
                {
                    // Squares without a fleet are skipped; SquareFleetView then lays out every
                    // fleet symbol and trail for the square inside baseRect.
                    Fleet f = Fleet.GetFirstFleetAt(x, y);

                    if (f == null)
                    {
                        continue;
                    }

                    // calculate the screen pos of the square
                    SPos fleetPos = new SPos(x, y);
                    Point pos = SquareToPoint(fleetPos);

                    baseRect.X = pos.X;
                    baseRect.Y = pos.Y;
                    SquareFleetView sfv = new SquareFleetView(player, fleetPos, baseRect, ZoomLevel);

                    for (int x2 = 0; x2 < sfv.numSymbols; x2++)
                    {
                        int symFrame = sfv.symbols[x2].Frame;
                        RectangleF fleetRect = new RectangleF(sfv.symbols[x2].bounds.X, sfv.symbols[x2].bounds.Y, sfv.symbols[x2].bounds.Width, sfv.symbols[x2].bounds.Height);

                        // Each symbol is drawn twice at the same spot: once tinted with the
                        // owner's primary color, then the _NC element in white over it.
                        ColoredTextureElementVE fleetVE = new ColoredTextureElementVE(sfv.symbols[x2].symbol.FleetSymbol, symFrame);
                        fleetVE.Size = fleetRect.Size;
                        fleetVE.Pos = fleetRect.Location;
                        fleetVE.Color = sfv.symbols[x2].symbol.PrimaryColor.ToArgb();
                        fleetRenderer.Add(fleetVE);

                        fleetVE = new ColoredTextureElementVE(sfv.symbols[x2].symbol.FleetSymbol_NC, symFrame);
                        fleetVE.Size = fleetRect.Size;
                        fleetVE.Pos = fleetRect.Location;
                        fleetVE.Color = Color.White.ToArgb();
                        fleetRenderer.Add(fleetVE);
                    }

                    if (fleetTrailRenderer != null)
                    {
                        foreach (SquareFleetView.TrailData td in sfv.trails)
                        {
                            Fleet f2 = td.fleet;
                            // A fleet whose position equals its last free-space position has not
                            // moved and gets the stationary trail form.
                            bool stationary = (f2.Pos == f2.LastFreeSpacePos);

                            int trailIndex;

                            // Presence-only scans always get code 0 whatever the owner; other
                            // codes follow the relation list at shipTrailsTE.
                            if (td.scanLevel == ScanMap.Info.PresenceOnly)
                            {
                                trailIndex = 0;
                            }
                            else if (player == null)
                            {
                                trailIndex = 4;
                            }
                            else
                            {
                                if (f2.Player == player)
                                {
                                    trailIndex = 1;
                                    if (f2.Autocontrolled || (f2.ShuttleRun != null))
                                    {
                                        trailIndex = 5;
                                    }
                                }
                                else if (Game.Diplomacy.AtWar(player, f2.Player))
                                {
                                    trailIndex = 2;
                                }
                                else if (Game.Diplomacy.Allied(player, f2.Player))
                                {
                                    trailIndex = 3;
                                }
                                else
                                {
                                    trailIndex = 4;
                                }
                            }

                            if (stationary)
                            {
                                trailIndex += 6;
                                IVisualEffect vem = MakeStationaryFleetTrail(sfv.symbols[td.slotIndex].bounds, sfv.symbols[td.slotIndex].sizeModifier, trailIndex);
                                fleetTrailRenderer.Add(vem);
                            }
                            else
                            {
                                TextureElement trailTE = shipTrailsTE[trailIndex];

                                Rectangle symBounds = sfv.symbols[td.slotIndex].bounds;
                                Vector2 trailMid1 = new Vector2((symBounds.X + symBounds.Width / 2), (symBounds.Y + symBounds.Height / 2));

                                // A moving trail runs from the symbol centre back along the pixel
                                // offset between the fleet's current square and its last
                                // free-space square.
                                Point p1 = SquareToPoint(f2.Pos);
                                Point p2 = SquareToPoint(f2.LastFreeSpacePos);
                                p2.X -= p1.X;
                                p2.Y -= p1.Y;

                                Vector2 trailMid2 = new Vector2((trailMid1.X + p2.X), (trailMid1.Y + p2.Y));

                                fleetTrailRenderer.Add(new FleetTrail(trailMid1, trailMid2, td.width, trailTE));
                            }
                        }
                    }
                }
            }

            if (fleetTrailRenderer != null)
            {
                fleetTrailRenderer.Render();
            }
            fleetRenderer.Render();
        }

        /// <summary>
        /// Builds the stationary trail sprite left of and above the symbol's point at one third of
        /// its width. The size scale maps the square size relative to the maximum into 1/3 to 1, so
        /// a 24-pixel square with a 48 maximum gives (1 + 2 × 0.5) / 3 ≈ 0.67.
        /// </summary>
        private IVisualEffect MakeStationaryFleetTrail(Rectangle bounds, float sizeModifier, int trailIndex)
        {
            Rectangle symBounds = bounds;
            Vector2 trailMid1 = new Vector2((symBounds.X + symBounds.Width / 3), (symBounds.Y + symBounds.Height / 2));

            TextureElement action = shipTrailsTE[trailIndex];

            float sizeMod = sizeModifier;

            float newSizeMod = (float)squareSz.Width / (float)maxSquareSize.Width;
            newSizeMod = (1 + (2 * newSizeMod)) / 3;

            sizeMod *= newSizeMod;

            // Zooms 1 and 2 enlarge the trail by 1.5, all other zooms by 1.2.
            if (ZoomLevel == 2 || ZoomLevel == 1)
            {
                sizeMod *= 1.5f;
            }
            else
            {
                sizeMod *= 1.2f;
            }

            // The sprite is moved left and up by its full scaled size, then down by 6 × sizeMod
            // pixels.
            PointF loc = new PointF(trailMid1.X - (action.Width * sizeMod), trailMid1.Y - (action.Height * sizeMod));
            loc.Y += 6 * sizeMod;

            return new ColoredTextureElementVE(action, 0) { Size = new SizeF(action.Width * sizeMod, action.Height * sizeMod), Pos = loc };
        }

        /// <summary>
        /// Draws every visible fleet at a position interpolated between two squares of its
        /// animation path; a fleet is drawn when either end square is in view.
        /// </summary>
        protected void DrawFleetsAnimated()
        {
            Rectangle rect = visibleMapRect;

            foreach (Fleet f in Fleet.FleetList)
            {
                Fleet.AnimationData ad = f.AnimData;

                if (!ad.Visible)
                {
                    continue;
                }

                // calculate the screen pos of the square
                SPos start;
                SPos end;
                float lerpValue;
                // Gives the start and end squares of the current step and the fraction between
                // them for this animation value.
                ad.GetAnimationSector(FleetAnimationValue, out start, out end, out lerpValue);

                if ((rect.Contains(start.X, start.Y)) || (rect.Contains(end.X, end.Y)))
                {
                    // Convert to a size that the renderer will use, and that we then use to draw trails
                    Size symbolSize = SquareFleetView.FleetSymbol.CalcSymbolSizeFromIndex(ZoomLevel, ad.SizeIndex);

                    SizeF symbolSizeF = Size.Truncate(symbolSize);

                    SquareFleetView.Slot slot = (f.Player == player) ? SquareFleetView.Slot.Own : SquareFleetView.Slot.Enemy;
                    Point symbolOffset = SquareFleetView.FleetSymbol.CalcSlotLocation(slot, symbolSize, ZoomLevel);

                    int symFrame = ad.Frame;

                    Point pos1 = SquareToPoint(start);
                    Point pos2 = SquareToPoint(end);
                    // At zoom 3 and above, the player's own fleets waiting for orders end in the
                    // home slot, and also start there when the step does not move.
                    if ((slot == SquareFleetView.Slot.Own) && (f.IsWaitingForOrders()) && (ZoomLevel >= 3))
                    {
                        Point bottomSlotOffset = SquareFleetView.FleetSymbol.CalcSlotLocation(SquareFleetView.Slot.OwnHome, Size.Round(symbolSize), ZoomLevel);
                        pos2.Offset(bottomSlotOffset);
                        if (start == end)
                        {
                            pos1.Offset(bottomSlotOffset);
                        }
                        else
                        {
                            pos1.Offset(symbolOffset);
                        }

                        // Unset repair shown too if we need broken symbol in OUT OF ACTION slot
                        if (symFrame == 9)
                        {
                            symFrame = 8;
                        }
                    }
                    else
                    {
                        pos1.Offset(symbolOffset);
                        pos2.Offset(symbolOffset);
                    }

                    // Linear interpolation: from (100, 50) to (164, 50) with lerp 0.25 the symbol
                    // is drawn at (116, 50).
                    Point posDiff = new Point((int)((pos2.X - pos1.X) * lerpValue), (int)((pos2.Y - pos1.Y) * lerpValue));

                    Point posFinal = pos1;
                    posFinal.Offset(posDiff);

                    ColoredTextureElementVE fleetVE = new ColoredTextureElementVE(ad.FleetSymbol, symFrame);
                    fleetVE.Size = symbolSizeF;
                    fleetVE.Pos = (PointF)posFinal;
                    fleetVE.Color = ad.PrimaryColor.ToArgb();
                    fleetRenderer.Add(fleetVE);

                    fleetVE = new ColoredTextureElementVE(ad.FleetSymbol_NC, symFrame);
                    fleetVE.Size = symbolSizeF;
                    fleetVE.Pos = (PointF)posFinal;
                    fleetVE.Color = Color.White.ToArgb();
                    fleetRenderer.Add(fleetVE);

                    if (fleetTrailRenderer != null)
                    {
                        int trailIndex;

                        if (ad.ScanLevel == ScanMap.Info.PresenceOnly)
                        {
                            trailIndex = 0;
                        }
                        else if (player == null)
                        {
                            trailIndex = 4;
                        }
                        else
                        {
                            if (f.Player == player)
                            {
                                if (f.Autocontrolled || (f.ShuttleRun != null))
                                {
                                    trailIndex = 5;
                                }
                                else
                                {
                                    trailIndex = 1;
                                }
                            }
                            else if (Game.Diplomacy.AtWar(player, f.Player))
                            {
                                trailIndex = 2;
                            }
                            else if (Game.Diplomacy.Allied(player, f.Player))
                            {
                                trailIndex = 3;
                            }
                            else
                            {
                                trailIndex = 4;
                            }
                        }

                        // A stationary fleet uses the stationary trail at its start slot, sized
                        // with the table value for its size index and zoom.
                        if (f.Pos == f.LastFreeSpacePos)
                        {
                            trailIndex += 6;
                            float sizeModifier = SquareFleetView.FleetSymbol.sizeModifiers[ad.SizeIndex, ZoomLevel];
                            IVisualEffect vem = MakeStationaryFleetTrail(new Rectangle(pos1, symbolSize), sizeModifier, trailIndex);
                            fleetTrailRenderer.Add(vem);
                        }
                        else
                        {
                            TextureElement trailTE = shipTrailsTE[trailIndex];

                            // A moving trail is drawn from the symbol's current centre back to its
                            // centre at the start square.
                            Vector2 trailMid1 = new Vector2((posFinal.X + symbolSize.Width / 2), (posFinal.Y + symbolSize.Height / 2));
                            Vector2 trailMid2 = new Vector2((pos1.X + symbolSize.Width / 2), (pos1.Y + symbolSize.Height / 2));

                            float trailWidth = SquareFleetView.TrailData.GetTrailWidth(ZoomLevel, ad.SizeIndex);

                            fleetTrailRenderer.Add(new FleetTrail(trailMid1, trailMid2, trailWidth, trailTE));
                        }
                    }
                }
            }

            if (fleetTrailRenderer != null)
            {
                fleetTrailRenderer.Render();
            }
            fleetRenderer.Render();
        }

        /// <summary>
        /// Renders prebuilt fleet paths in Game mode when routes are shown; they are hidden while
        /// fleets are animating, since the paths would not match the moving symbols.
        /// </summary>
        protected void DrawFleetPaths()
        {
            if (viewMode != ViewMode.Game || !ShowFleetRoutes)
            {
                return;
            }

            if (FleetAnimationValue != 0.0f)
            {
                return;
            }

            fleetPathRenderer.Render();
        }

        /// <summary>
        /// Renders the prebuilt route lines, then rebuilds the moving trade markers every frame for
        /// the world-space area currently on screen.
        /// </summary>
        protected void DrawTradeRoutes()
        {
            if (tradeRouteRenderer == null || !ShowTradeRoutes)
            {
                return;
            }

            // scrollPos plus ClientSize gives the visible area in world pixels, matching the
            // scroll translation active during this draw.
            Rectangle shownArea = new Rectangle(scrollPos, ClientSize);

            tradeRouteRenderer.Render();

            tradeMarkerRenderer.ClearItems();

            foreach (TradeRouteVisualizer trv in tradeRoutes)
            {
                trv.RenderTradeMarkers(tradeMarkerRenderer, tradeMarkerSize, shownArea);
            }

            tradeMarkerRenderer.Render();
        }

        /// <summary>
        /// Adds a solid square for every visible square the predicate accepts, colored by the color
        /// delegate, then renders and empties the shared batch and resets stage 0 to modulate.
        /// </summary>
        protected void ColorSquares(ShouldColorDel shouldColor, GetColorDel getColor)
        {
            Vector3 size = new Vector3((float)squareSz.Width, (float)squareSz.Height, 0.0f);

            Rectangle rect = visibleMapRect;

            int x, y, yEnd, xEnd;
            Point pos;
            Vector3 pos3;
            for (y = rect.Y, yEnd = rect.Bottom; y < yEnd; y++)
            {
                // on odd rows, we must look at least one square further left
                int xStart = rect.X;
                if (((y & 1) == 1) && (xStart > 0))
                {
                    xStart--;
                }

                for (x = xStart, xEnd = rect.Right; x < xEnd; x++)
                {
                    if (shouldColor(x, y))
                    {
                        pos = SquareToPoint(new SPos(x, y));
                        pos3 = new Vector3((float)pos.X, (float)pos.Y, 0.0f);
                        veRenderer.Add(new ColoredRectangle(pos3, size, getColor(x, y)));
                    }
                }
            }

            veRenderer.Render();
            veRenderer.ClearItems();

            Device dev = DX3D.Device;
            dev.SetTextureStageState(0, TextureStage.ColorOperation, (int)TextureOperation.Modulate);
            dev.SetTextureStageState(0, TextureStage.ColorArgument1, (int)TextureArgument.Texture);
            dev.SetTextureStageState(0, TextureStage.ColorArgument2, (int)TextureArgument.Diffuse);
            dev.SetTextureStageState(0, TextureStage.AlphaOperation, (int)TextureOperation.Modulate);
        }

        /// <summary>
        /// Draws the click marker below and left of the marked square, bobbing diagonally with the
        /// sine of the phase.
        /// </summary>
        protected void DrawMarkedSquares(Rectangle shownArea)
        {
            if (!showMarkedSquare)
            {
                return;
            }

            if (!shownArea.Contains(new Point(markedSqaure.X, markedSqaure.Y)))
            {
                return;
            }

            markedStarsRenderer.ClearItems();

            double delta = Math.Sin(markedSquareAnimater);

            // The sine runs from -1 to 1, so the offset moves between (0, 0) at -1 and (-20, 20)
            // at 1.
            Point pos1 = new Point((int)((-10) * delta - 10), (int)(10 * delta + 10));

            Point pos = SquareToPoint(markedSqaure);
            Size size = new Size(currentStarMarker.Width, currentStarMarker.Height);
            pos.X -= size.Width;
            // The marker's top left sits one marker width left of the square, and a square plus
            // three quarters of the marker height below the square's top.
            pos.Y += (3 * size.Height) / 4;
            pos.Y += squareSz.Height;

            pos.Offset(pos1);

            TextureElementVE tve = new TextureElementVE(currentStarMarker, new Rectangle(pos, size), 0);

            markedStarsRenderer.Add(tve);

            markedStarsRenderer.Render();
        }

        #endregion

        /// <summary>
        /// Rebuilds the fleet path batch from scratch: one set of straight trails per fleet of the
        /// player that has ships, then the temporary move path again, since ClearItems removed it
        /// too.
        /// </summary>
        protected void CreateFleetPaths()
        {
            if (fleetPathRenderer == null)
            {
                return;
            }

            fleetPathRenderer.ClearItems();

            if (Player == null)
            {
                return;
            }

            foreach (Fleet fleet in Fleet.FleetsOf(player))
            {
                if (fleet.NumShips > 0)
                {
                    MakeFleetPath(fleet);
                }
            }

            if (tempFleetMovePath != null)
            {
                CreateTempFleetPath(tempFleetMovePath, tempFleetMovePathStart);
            }
        }

        /// <summary>
        /// Walks the fleet's remaining path one step at a time and splits the squares into runs of
        /// adjacent squares; each run becomes one straight trail, and seg counts runs so the first
        /// starts at the fleet symbol.
        /// </summary>
        private void MakeFleetPath(Fleet f)
        {
            if (f.Path == null)
            {
                return;
            }

            List<SPos> squareBuffer = new List<SPos>(2);

            SPos start = f.Pos;

            float timeSinceLastMove = f.TimeSinceLastMove;

            int nextStep = f.NextStep;
            int seg = 0;

            while (nextStep < f.Path.Steps.Count)
            {
                // GetPath advances nextStep, start and timeSinceLastMove by reference, and the
                // loop ends once nextStep reaches the step count.
                List<SPos> squares = f.Path.GetPath(1, ref nextStep, ref start, ref timeSinceLastMove);
                int lineStart = 0;

                int x, xEnd;
                for (x = 1, xEnd = squares.Count; x < xEnd; x++)
                {
                    // A jump between non-adjacent squares closes the current run: squares A, B, C
                    // then a jump to D, E give a trail from A to C and a later one from D to E.
                    if (!squares[x].IsAdjacent(squares[x - 1]))
                    {
                        if (x > 1)
                        {
                            CreateStraightFleetPathSegment(squares[lineStart], squares[x - 1], seg, f);
                        }
                        lineStart = x;
                        seg++;
                    }
                }

                // Emits the last run of the step when it holds at least two squares.
                if (lineStart < squares.Count - 1)
                {
                    CreateStraightFleetPathSegment(squares[lineStart], squares[x - 1], seg, f);
                    seg++;
                }
            }
        }

        public void RefreshFleetPaths()
        {
            CreateFleetPaths();
        }

        /// <summary>
        /// Removes every fleet trail tagged with this fleet, searching again after each removal,
        /// then rebuilds the fleet's path.
        /// </summary>
        public void UpdateFleetPath(Fleet f)
        {
            // Remove existing paths
            IVisualEffect ive;
            while ((ive = fleetPathRenderer.Find(x => (x is FleetTrail) ? ((x as FleetTrail).Fleet == f) : false)) != null)
            {
                fleetPathRenderer.Remove(ive);
            }

            MakeFleetPath(f);
        }

        /// <summary>
        /// For the player's fleets that have no ships or are off the fleet map, removes both spline
        /// paths and straight trails tagged with the fleet.
        /// </summary>
        public void RemoveUnneededFleetPaths()
        {
            foreach (Fleet f in Fleet.FleetsOf(Player))
            {
                if ((f.NumShips == 0) || (!f.OnFleetMap))
                {
                    // Remove existing paths
                    IVisualEffect ive;
                    while ((ive = fleetPathRenderer.Find(x => (x is FleetPath) ? ((x as FleetPath).Fleet == f) : false)) != null)
                    {
                        fleetPathRenderer.Remove(ive);
                    }

                    // Remove existing trails
                    while ((ive = fleetPathRenderer.Find(x => (x is FleetTrail) ? ((x as FleetTrail).Fleet == f) : false)) != null)
                    {
                        fleetPathRenderer.Remove(ive);
                    }
                }
            }
        }

        /// <summary>
        /// Kept so CreateFleetPaths can redraw the temporary path after it clears the batch.
        /// </summary>
        MovePath tempFleetMovePath = null;
        SPos tempFleetMovePathStart;

        /// <summary>
        /// Create the rendering of a temporary fleet move path.
        /// </summary>
        public void CreateTempFleetPath(MovePath path, SPos start)
        {
            // Remove existing temp paths
            IVisualEffect ive;
            // Temporary paths are the FleetPath items with no fleet, so only they are removed
            // here.
            while ((ive = fleetPathRenderer.Find(x => (x is FleetPath) ? ((x as FleetPath).Fleet == null) : false)) != null)
            {
                fleetPathRenderer.Remove(ive);
            }

            tempFleetMovePath = path;
            tempFleetMovePathStart = start;

            // A null path only clears the previous temporary path.
            if (path == null)
            {
                return;
            }



            float timeSinceLastMove = 0.0f;

            int nextStep = 0;

            int seg = 0;

            // Each GetPath call yields one step's squares, drawn as one spline group; seg 0 is the
            // first step, which gets a thin outer line.
            while (nextStep < path.Steps.Count)
            {
                List<SPos> squares = path.GetPath(1, ref nextStep, ref start, ref timeSinceLastMove);

                CreateFleetPathSegment(squares, seg, null);

                seg++;
            }
        }

        public void RefreshTradeRoutes()
        {
            CreateTradeRoutes();
        }

        /// <summary>
        /// Spline path tagged with the fleet it belongs to, or null for a temporary move path, so
        /// items can be found and removed by fleet.
        /// </summary>
        private class FleetPath : SplinePath
        {
            public Fleet Fleet { get; private set; }

            public FleetPath(Fleet f, Vector2 start, float width, int color, Style lineStyle)
                : base(start, width, color, lineStyle)
            {
                Fleet = f;
            }
        }

        /// <summary>
        /// Builds spline paths through the centres of consecutive squares. A path is closed when it
        /// reaches the spline's segment limit or when the next square is not adjacent, and the next
        /// path starts at the current square so consecutive pieces join.
        /// </summary>
        void CreateFleetPathSegment(List<SPos> squares, int seg, Fleet f)
        {
            if (squares.Count < 2)
            {
                return;
            }

            Vector2 squareCenter = new Vector2(squareSz.Width / 2, squareSz.Height / 2);

            int outerCol, innerCol;
            float innerWidth, outerWidth;

            // color temporary move paths differently
            if (f == null)
            {
                outerCol = CommonUI.FPCurrent1.ToArgb();
                innerCol = CommonUI.FPCurrent2.ToArgb();

                innerWidth = 6 * SquareScaleX;
                // The inner width scales with the square size; the outer width is 2 for the first
                // step and equals the inner width for later steps.
                outerWidth = (seg == 0) ? 2 : innerWidth;
            }
            else
            {
                outerCol = CommonUI.FPFriendly1.ToArgb();
                innerCol = CommonUI.FPFriendly2.ToArgb();

                innerWidth = 6 * SquareScaleX;
                outerWidth = (seg == 0) ? 2 : innerWidth;
            }

            SplinePath.Style drawStyle = SplinePath.Style.TwoColor | SplinePath.Style.ArrowEnd;

            int segments = 1;

            Point pt1 = SquareToWorld(squares[0]);

            Vector2 start = new Vector2(pt1.X + squareCenter.X, pt1.Y + squareCenter.Y);

            SplinePath path = new FleetPath(f, start, outerWidth, outerCol, drawStyle);
            path.InnerColor = innerCol;
            int maxSegments = path.MaxSegments;

            SPos previousPoint = squares[0];
            for (int x = 1; x < squares.Count; x++)
            {
                bool endSegment = (!previousPoint.IsAdjacent(squares[x]));

                Point pt = SquareToWorld(squares[x]);
                if (!endSegment)
                {
                    path.AddPoint(new Vector2(pt.X + squareCenter.X, pt.Y + squareCenter.Y), innerWidth, outerCol);

                    ++segments;
                }

                // if too many segments, or next square isn't adjacent
                if ((segments == maxSegments) || (endSegment))
                {
                    // A path holding only its start point is dropped, not added.
                    if (segments > 1)
                    {
                        path.MakeSpline();
                        fleetPathRenderer.Add(path);
                    }

                    // After a non-adjacent jump this square was not added to the old path, so it
                    // becomes the first point of the new one.
                    path = new FleetPath(f, new Vector2(pt.X + squareCenter.X, pt.Y + squareCenter.Y), innerWidth, outerCol, drawStyle);
                    path.InnerColor = innerCol;
                    segments = 1;
                }

                previousPoint = squares[x];
            }

            if (segments > 1)
            {
                path.MakeSpline();
                fleetPathRenderer.Add(path);
            }
        }

        /// <summary>
        /// Adds one textured straight trail between two squares. The first segment starts at the
        /// fleet's own symbol centre inside its square, and later ones at square centres; width
        /// comes from the fleet's size index and texture from the distance.
        /// </summary>
        void CreateStraightFleetPathSegment(SPos start, SPos end, int seg, Fleet f)
        {
            Point pt1 = SquareToWorld(start);
            Point pt2 = SquareToWorld(end);

            Vector2 pt1V, pt2V;
            if (seg == 0)
            {
                // A square rectangle at the origin gives the symbol offset relative to the
                // square's corner.
                SquareFleetView sfv = new SquareFleetView(player, f.Pos, new Rectangle(Point.Empty, squareSz), ZoomLevel);

                SquareFleetView.FleetSymbol fs = sfv.symbols[0];

                Point offset = new Point(fs.bounds.X + (fs.bounds.Width / 2), fs.bounds.Y + (fs.bounds.Height / 2));

                pt1V = new Vector2(pt1.X + offset.X, pt1.Y + offset.Y);
            }
            else
            {
                pt1V = new Vector2(pt1.X + (squareSz.Width / 2), pt1.Y + (squareSz.Height / 2));
            }

            pt2V = new Vector2(pt2.X + (squareSz.Width / 2), pt2.Y + (squareSz.Height / 2));

            int sizeIndex = SquareFleetView.GetSizeIndex(f.NumShips, ZoomLevel);
            float trailWidth = SquareFleetView.TrailData.GetTrailWidth(ZoomLevel, sizeIndex);

            // Distance 1 selects texture 0, distance 12 is clamped to 7, and 0 is raised to 0.
            int dir = sMap.MovementDistance(start, end) - 1;
            if (dir < 0)
            {
                dir = 0;
            }
            if (dir > 7)
            {
                dir = 7;
            }

            // The trail runs from the end point back to the start point.
            FleetTrail ft = new FleetTrail(pt2V, pt1V, trailWidth, movePathTE[dir]);
            ft.Fleet = f;

            fleetPathRenderer.Add(ft);
        }

        /// <summary>
        /// Collects the trade routes the player may see from colonies and trade ships, marks
        /// two-way routes, then rebuilds their graphics. In Game mode only; under fog without a
        /// player the list stays empty.
        /// </summary>
        protected void CreateTradeRoutes()
        {
            if (viewMode != ViewMode.Game)
            {
                return;
            }

            tradeRoutes.Clear();

            if (player == null && Game.FogOfWar)
            {
                return;
            }

            bool revealTrade;
            bool isEndpoint;

            // create system based trade routes
            foreach (var colony in CoreGame.Colony.Colonies)
            {
                var trStart = colony.Pos;

                // With fog off every route is shown; otherwise all of a colony's routes show when
                // the player controls it or has direct view of it.
                revealTrade = !Game.FogOfWar;
                if (!revealTrade)
                {
                    if (colony.ControllingPlayer == player)
                    {
                        revealTrade = true;
                    }
                    else if (player.HasDirectViewOf(colony))
                    {
                        revealTrade = true;
                    }
                }

                foreach (TradeRoute tr in colony.ExportTradeRoutes)
                {
                    // colony controlling player determines if trade route is revealed
                    // however, if the player sent a trade ship, the entire trade route is shown

                    TradeRoute route = tr;

                    // Without that, a single route still shows when the player is its source, sees
                    // its source colony, or sees its destination.
                    bool tradeRouteKnown = false;
                    if (revealTrade)
                    {
                        tradeRouteKnown = true;
                    }
                    else if (tr.SourcePlayer == player)
                    {
                        tradeRouteKnown = true;
                    }
                    else if (tr.SourceColony != null && player.HasDirectViewOf(tr.SourceColony) )
                    {
                        tradeRouteKnown = true;
                    }
                    else if (player.HasDirectViewOf(tr.Destination))
                    {
                        tradeRouteKnown = true;
                    }

                    if (tradeRouteKnown)
                    {
                        var routes = route.Destination.ExportTradeRoutes;
                        // True when the destination also exports back to this start square, as
                        // when colony A exports to B and B to A.
                        isEndpoint = routes.Exists(x => x.Destination.Pos == trStart);

                        tradeRoutes.Add(new TradeRouteVisualizer(route, isEndpoint));
                    }
                }
            }

            // create ship based trade routes
            foreach (TradeShip ts in TradeShip.AllShips())
            {
                // Ship routes use the ship's own square as the start and reveal all routes only
                // for the ship's owner; there is no direct-view check on the ship itself.
                var trStart = ts.Pos;

                revealTrade = !Game.FogOfWar;
                if (!revealTrade)
                {
                    if (ts.Player == player)
                    {
                        revealTrade = true;
                    }
                }

                foreach (TradeRoute tr in ts.ExportTradeRoutes)
                {
                    TradeRoute route = tr;

                    bool tradeRouteKnown = false;
                    if (revealTrade)
                    {
                        tradeRouteKnown = true;
                    }
                    else if (tr.SourcePlayer == player)
                    {
                        tradeRouteKnown = true;
                    }
                    else if (player.HasDirectViewOf(tr.Destination))
                    {
                        tradeRouteKnown = true;
                    }

                    if (tradeRouteKnown)
                    {
                        var routes = route.Destination.ExportTradeRoutes;
                        isEndpoint = routes.Exists(x => x.Destination.Pos == trStart);

                        tradeRoutes.Add(new TradeRouteVisualizer(route, isEndpoint));
                    }
                }
            }
            RefreshTradePathGraphics();
        }

        /// <summary>
        /// Rebuilds the trade route lines in world coordinates: ends sit on the planet centre when
        /// planets are shown, otherwise on the square centre; ship routes start at the ship fleet's
        /// symbol slot.
        /// </summary>
        protected void RefreshTradePathGraphics()
        {
            if (viewMode != ViewMode.Game)
            {
                return;
            }

            if (tradeRouteRenderer == null)
            {
                return;
            }

            tradeRouteRenderer.ClearItems();

            Point starOffset = new Point(squareSz.Width / 2, squareSz.Height / 2);

            Point offset;

            if (showPlanets)
            {
                offset = planetRect.Location;
                offset.X += (planetRect.Width / 2);
                offset.Y += (planetRect.Height / 2);
            }
            else
            {
                offset = starOffset;
            }

            foreach (TradeRouteVisualizer trv in tradeRoutes)
            {
                Point myOffset = offset;
                if (trv.Route.SourceShip != null)
                {
                    TradeShip ts = trv.Route.SourceShip;
                    Fleet f = ts.Ship.Fleet;
                    Rectangle rect = new Rectangle(0, 0, squareSz.Width, squareSz.Height);

                    SquareFleetView sfv = new SquareFleetView(player, f.Pos, rect, ZoomLevel);

                    // Slot choice: Enemy by default; own fleets use OwnHome when waiting and Own
                    // otherwise, falling back to Own; fleets not at war use Neutral, falling back
                    // to Enemy; an empty slot falls back to Own, and if that is empty too the
                    // plain offset stays.
                    int symbol = (int)SquareFleetView.Slot.Enemy;
                    if (f.Player == player)
                    {
                        if (f.IsWaitingForOrders())
                        {
                            symbol = (int)SquareFleetView.Slot.OwnHome;
                        }
                        else
                        {
                            symbol = (int)SquareFleetView.Slot.Own;
                        }

                        if (sfv.symbols[symbol] == null)
                        {
                            symbol = symbol = (int)SquareFleetView.Slot.Own;
                        }
                    }
                    else if (!Game.Diplomacy.AtWar(player, f.Player))
                    {
                        symbol = (int)SquareFleetView.Slot.Neutral;
                        if (sfv.symbols[symbol] == null)
                        {
                            symbol = (int)SquareFleetView.Slot.Enemy;
                        }
                    }

                    if (sfv.symbols[symbol] == null)
                    {
                        symbol = (int)SquareFleetView.Slot.Own;
                    }

                    if (sfv.symbols[symbol] != null)
                    {
                        Rectangle bounds = sfv.symbols[symbol].bounds;
                        Point pt = bounds.Location;
                        myOffset.X = pt.X + bounds.Width / 2;
                        myOffset.Y = bounds.Location.Y + bounds.Height / 2;
                    }
                }

                trv.SetRenderItemsAbsolute(this, tradeRouteRenderer, myOffset, offset, starOffset);
            }

        }

        /// <summary>
        /// Advances every animation counter by one tick. It always returns true, since the wormhole
        /// frame update sets doRefresh unconditionally.
        /// </summary>
        protected override bool DoAnimation()
        {
            bool doRefresh = false;

            if (alphaPulseEnabled)
            {
                if (alphaPulseDescending)
                {
                    // Steps of 25 run 255, 230, … 105, 80; 80 is below 100 so it rises 105 … 230,
                    // 255, is clamped at 255 and falls again.
                    alphaPulse -= 25;
                    if (alphaPulse < 100)
                    {
                        alphaPulseDescending = false;
                    }
                }
                else
                {
                    alphaPulse += 25;
                    if (alphaPulse >= 255)
                    {
                        alphaPulse = 255;
                        alphaPulseDescending = true;
                    }
                }
                doRefresh = true;
            }

            wormFrame++;
            if (wormFrame >= wormFrames)
            {
                wormFrame -= wormFrames;
            }
            doRefresh = true;

            // Updates each wormhole's own animation, including the per-mouth scale DrawWormholes
            // reads, except in the single star zoom.
            if (viewMode != ViewMode.GameSingleStarZoom)
            {
                foreach (Wormhole wh in sMap.Wormholes)
                {
                    wh.UpdateAnimation();
                }
            }

            AnimateWHConnections();

            planetAnimator++;

            gasGiantFrame++;

            if (viewMode == ViewMode.Game)
            {
                // The animators are static, so each Game-mode viewer advances the same shared
                // controllers on its tick.
                if (starAnimators != null)
                {
                    foreach (TEAnimationController tea in starAnimators)
                    {
                        tea.Update(.05f);
                    }
                }
            }

            // The phase grows by π/8 per tick; once it passes 2π it is reduced by π.
            markedSquareAnimater += 0.39269908169872414;
            if (markedSquareAnimater > 6.2831853071795862)
            {
                markedSquareAnimater -= 3.1415926535897931;
            }

            if (tradeRouteRenderer != null)
            {
                // Advances the moving markers along every trade route; DrawTradeRoutes reads their
                // positions each frame.
                foreach (TradeRouteVisualizer trv in tradeRoutes)
                {
                    trv.UpdateMarkers();
                }
            }

            return doRefresh;
        }

        /// <summary>
        /// Moves whBlendFactor up and down by the configured speed between 0 and 1, then gives
        /// every connection line a start color blended at that factor and an end color blended at
        /// one minus it, so the two ends swap colors over a cycle.
        /// </summary>
        private void AnimateWHConnections()
        {
            if (whConnectionRenderer == null)
            {
                return;
            }

            if (whBlendRising)
            {
                whBlendFactor += CommonUI.WHConnectionSpeed;
                if (whBlendFactor >= 1.0f)
                {
                    whBlendFactor = 1.0f;
                    whBlendRising = false;
                }
            }
            else
            {
                whBlendFactor -= CommonUI.WHConnectionSpeed;
                if (whBlendFactor <= 0.0f)
                {
                    whBlendFactor = 0.0f;
                    whBlendRising = true;
                }
            }

            int startCol = Utils.BlendColors(CommonUI.WHConnection1.color.ToArgb(), CommonUI.WHConnection2.color.ToArgb(), whBlendFactor);

            int endCol = Utils.BlendColors(CommonUI.WHConnection1.color.ToArgb(), CommonUI.WHConnection2.color.ToArgb(), 1.0f - whBlendFactor);

            // UpdateWormholeConnections adds only VESimpleLine items to this renderer, so the cast
            // yields a line for each item.
            foreach (IVisualEffect ive in whConnectionRenderer)
            {
                VESimpleLine line = ive as VESimpleLine;
                line.StartColor = startCol;
                line.EndColor = endCol;
            }
        }

        /// <summary>
        /// Builds one world-space line between the mouth centres of each wormhole the player has
        /// explored, or of all wormholes with fog off or in the editor. The initial color is
        /// replaced on the next animation tick.
        /// </summary>
        public void UpdateWormholeConnections()
        {
            if (whConnectionRenderer == null)
            {
                return;
            }

            bool showAll = !Game.FogOfWar || viewMode == ViewMode.Editor;

            // Under fog with no player there is no exploration knowledge, so the existing lines
            // are left unchanged.
            if (!showAll && player == null)
            {
                return;
            }

            whConnectionRenderer.ClearItems();

            foreach (Wormhole wh in sMap.Wormholes)
            {
                if (showAll || player.WormholeExplored(wh))
                {
                    Point p1 = SquareToWorld(wh.Mouth1);
                    Point p2 = SquareToWorld(wh.Mouth2);
                    p1.X += this.squareSz.Width / 2;
                    p1.Y += this.squareSz.Height / 2;
                    p2.X += this.squareSz.Width / 2;
                    p2.Y += this.squareSz.Height / 2;

                    Vector3 v1 = new Vector3((float)p1.X, (float)p1.Y, 0);
                    Vector3 v2 = new Vector3((float)p2.X, (float)p2.Y, 0);

                    int color = Color.FromArgb(24, 128, 128, 255).ToArgb();

                    VESimpleLine line = new VESimpleLine(v1, v2, color);
                    whConnectionRenderer.Add(line);
                }
            }
        }

        #region Star Knowledge

        public void UpdateStarKnowledge()
        {
        }

        public void UpdateTradeRoutes()
        {
            CreateTradeRoutes();
        }

        #endregion

        #region Static Helper Methods

        private static void ReportMissingTextureElementSet(string s)
        {
            Trace.Assert(false, StringDB.LOC[646] + s);
        }

        /// <summary>
        /// A star counts as visited once the player has an observation turn for it; without a
        /// player, never.
        /// </summary>
        private bool PlayerHasVisited(CoreGame.Star s)
        {
            if (player == null)
            {
                return false;
            }

            return (player.TurnStarObserved(s.Index) >= 0);
        }

        #endregion

        #region Public functions

        /// <summary>
        /// Shows a click marker on a square until the user performs the named click on it. None, or
        /// any other action value, hides the marker without changing the stored texture.
        /// </summary>
        public void MarkSquare(SPos pos, MarkerArrow.ActionType action)
        {
            markedSqaure = pos;
            showMarkedSquare = true;
            markedSquareAction = action;

            switch (action)
            {
                case MarkerArrow.ActionType.LeftClick:
                    currentStarMarker = starMarkers[0];
                    break;

                case MarkerArrow.ActionType.RightClick:
                    currentStarMarker = starMarkers[1];
                    break;

                case MarkerArrow.ActionType.DoubleLeftClick:
                    currentStarMarker = starMarkers[2];
                    break;

                case MarkerArrow.ActionType.None:
                    showMarkedSquare = false;
                    break;

                default:
                    showMarkedSquare = false;
                    break;
            }
        }

        #endregion

    }
}

/*
 * Runs a full-screen editor in which the user places stars, wormholes, background graphics and
 * dust areas on a star map, with the edit mode deciding which kind of object clicks and the Delete
 * key act on. The constructor builds the menu and side panels, then AttachToMap builds a fresh
 * StarMapViewerEdit on the current StarMap and points Game.sMap, the minimap and a new zoom viewer
 * at the same map; New and Open go through that same method. Key handlers change the mode, the
 * scroll flags and the cursor graphic's depth and scale, while double-clicks on the viewer go to a
 * per-mode handler that edits the map and then rebuilds the cached minimap or background bitmaps.
 * The map's Edited flag adds a trailing asterisk to the window title, which SetFormTitle
 * recomputes after changes, and maps are read and written with a BinaryFormatter.
 */
#region using directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

using Cydato;
using Armada2526.FrontEnd;
using Armada2526.Sound;
using Armada2526.Campaign;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.CampaignUI;
using Armada2526.SharedUI;
using Armada2526.Editor;

#endregion

namespace Armada2526.Editor
{
	/// <summary>
	/// Screen for editing star maps.
	/// </summary>
	internal class StarMapEditor : FEBase, IUIInterface
	{
		#region Variables

		/// <summary>
		/// Kinds of object the editor is placing; change it through Mode so that the picker and
		/// title stay in step.
		/// </summary>
		public enum EditMode
		{ Star, Background, Dust, Wormholes };
		/// <summary>
		/// Starts as Star, the enum's first value, until a key press changes it.
		/// </summary>
		private EditMode _mode;

		/// <summary>
		/// Map being edited; AttachToMap replaces it on New and Open and also publishes it as
		/// Game.sMap.
		/// </summary>
		private StarMap sMap;

		// Level-editor specific UI Elements this main window.
		private StarMapViewerEdit sMapViewer;
		private MiniMap miniMap;
		/// <summary>
		/// Unlike miniMap, which is kept and retargeted, this viewer is disposed and recreated on
		/// every AttachToMap.
		/// </summary>
		private ZoomStarMapViewerBase zoomViewer;

		private EditorButtonBar buttonBar;
		
		private GraphicPicker graphicPicker;

		/// <summary>
		/// Depth and scale given to the next placed background graphic; the setters keep them
		/// within 1..6 and 0.1..20.
		/// </summary>
		private float _graphicDepth = 1.2f;
		private float _graphicScale = 0.5f;

		// default graphics
		private ImageManager imageManager;

		// what background graphic do we have selected?
		private TextureElement textureElementSelected;

		// for connecting wormholes
		private Wormhole currentWormhole;

		/// <summary>
		/// Set by KeyDownHandler for scroll and Delete keys only, so that the KeyPress which
		/// follows is marked handled.
		/// </summary>
		private bool lastKeyHandled = false;

		#endregion

		#region Constructor And Init

		/// <summary>
		/// InitUI must run before AttachToMap, because AttachToMap disposes the zoomViewer and
		/// retargets the miniMap that InitUI creates.
		/// </summary>
		public StarMapEditor()
		{
			SuspendLayout();
			imageManager = Armada.imageManager;

			sMap = new StarMap();

			LoadGraphics();

			InitUI();
			AttachToMap(sMap);
			ResumeLayout();
		}

		private void InitUI()
		{
			Text = StringDB.LOC[164];
			this.BackColor = Color.FromArgb(0, 0, 0);

			screenMainMenu = new System.Windows.Forms.MainMenu();
			MenuItem fileMenuItem = screenMainMenu.MenuItems.Add(StringDB.LOC[165]);
			MenuItem viewMenuItem = screenMainMenu.MenuItems.Add(StringDB.LOC[166]);
			screenMainMenu.MenuItems.Add(StringDB.LOC[167]);
			fileMenuItem.MenuItems.Add(new MenuItem(StringDB.LOC[168], 
				new System.EventHandler(OnNew), Shortcut.CtrlN));
			fileMenuItem.MenuItems.Add(new MenuItem(StringDB.LOC[170], 
				new System.EventHandler(OnOpenMap), Shortcut.CtrlO));
			fileMenuItem.MenuItems.Add("-");
			fileMenuItem.MenuItems.Add(new MenuItem(StringDB.LOC[171], 
				new System.EventHandler(OnSaveMap), Shortcut.CtrlS));
			fileMenuItem.MenuItems.Add("-");
			fileMenuItem.MenuItems.Add(new MenuItem(StringDB.LOC[173], 
				new System.EventHandler(OnExit), Shortcut.CtrlE));

			viewMenuItem.MenuItems.Add(new MenuItem(StringDB.LOC[174], 
				new System.EventHandler(OnGenerateRandom), Shortcut.CtrlR));
			viewMenuItem.MenuItems.Add(new MenuItem(StringDB.LOC[175], 
				new System.EventHandler(OnSetStarNames), Shortcut.None));
			viewMenuItem.MenuItems.Add(new MenuItem(StringDB.LOC[1763], 
				new System.EventHandler(OnSetRandomFeatures), Shortcut.None));
			viewMenuItem.MenuItems.Add(new MenuItem(StringDB.LOC[1764], 
				new System.EventHandler(OnClearAllFeatures), Shortcut.None));
 
			// On first construction sMapViewer is still null here; AttachToMap attaches the
			// minimap to the real viewer afterwards.
			miniMap = new MiniMap(sMap);
			miniMap.AttachToViewer(sMapViewer);
			Controls.Add(miniMap);
			miniMap.MouseClick += new MouseEventHandler(MiniMap_MouseClick);
			
			// This zoom viewer is replaced as soon as AttachToMap runs.
			zoomViewer = new ZoomStarViewer(sMap);
			Controls.Add(zoomViewer);

			buttonBar = new EditorButtonBar();
			Controls.Add(buttonBar);

			graphicPicker = new GraphicPicker(Armada.imageManager);
			Controls.Add(graphicPicker);

		}
		#endregion

		#region Properties

		public EditMode Mode
		{
			get
			{
				return _mode;
			}
			set
			{
				// Assigning the current mode returns early, so the picker and title are not
				// touched.
				if (_mode == value)
					return;

				// Leaving Background or Dust mode drops the cursor graphic and the selected
				// texture, so a chosen graphic is not carried into star or wormhole editing.
				if (_mode == EditMode.Background || _mode == EditMode.Dust)
				{
					sMapViewer.SetCursorObject(StarMapViewerEdit.CursorObjectType.None, null);
					textureElementSelected = null;
					sMapViewer.Invalidate();
				}
				_mode = value;
				graphicPicker.Mode = _mode;
				UpdateInfo();
			}
		}

		public float GraphicDepth
		{
			get
			{
				return _graphicDepth;
			}
			set
			{
				// Out-of-range values are ignored rather than clamped: pressing + at depth 5.98
				// gives 6.03, which is rejected, leaving 5.98.
				if (value < 1 || value > 6) return;
				_graphicDepth = value;
				sMapViewer.SetCursorItemDepth(_graphicDepth);
				UpdateInfo();
			}
		}

		public float GraphicScale
		{
			get
			{
				return _graphicScale;
			}
			set
			{
				// Same rule as depth: 0.15 minus 0.1 gives 0.05, below 0.1, so the scale stays
				// 0.15.
				if (value < .1 || value > 20) return;
				_graphicScale = value;
				sMapViewer.SetCursorItemScale(value);
				UpdateInfo();
			}
		}

		#endregion

		#region Editing Functions

		/// <summary>
		/// Does nothing if the square has no star; otherwise it may ask Yes/No with the star's
		/// name, then removes it, marks the map edited and refreshes minimap, title and view.
		/// </summary>
		public void DeleteStar(Point sq, bool confirm)
		{
			if (sMap.GetStarAt(sq.X, sq.Y) == null) return;

			if (confirm)
			{
				string message = string.Format(StringDB.LOC[176],sMap.GetStarAt(sq.X, sq.Y).name);
				string caption = StringDB.LOC[177];
				MessageBoxButtons buttons = MessageBoxButtons.YesNo;
				DialogResult result = MessageBox.Show(message,caption,buttons);
				if (result == DialogResult.No)
					return;
			}
			sMap.RemoveStarAt(sq.X, sq.Y);
			sMap.Edited = true;
			miniMap.CreateBitMap();
			SetFormTitle();
			sMapViewer.Invalidate();	
		}

		/// <summary>
		/// Works from the pixel under the mouse, not a square; the true argument is what sets this
		/// lookup apart from the one in DeleteBackgroundGraphic.
		/// </summary>
		private void DeleteDustArea()
		{
			Point p = sMapViewer.PointToClient(Cursor.Position);
			StarMapBackgroundItem foundItem = sMapViewer.FindBackgroundItemAtPoint(p, true);
			if (foundItem != null)
			{
				sMap.RemoveDustArea(foundItem);
				// The cursor graphic is hidden while CreateBackgroundGraphics rebuilds the layer
				// and shown again afterwards, the same order used when placing graphics.
				sMapViewer.HideCursorGraphic();
				sMapViewer.CreateBackgroundGraphics();
				sMapViewer.ShowCursorGraphic();
				miniMap.CreateBitMap();
				miniMap.Invalidate();
			}
		}

		/// <summary>
		/// Also clears currentWormhole, so later mouse moves cannot drag the mouth of the removed
		/// wormhole.
		/// </summary>
		private void DeleteWormhole(Point sq)
		{
			if (sMap.GetWormholeAt(sq.X, sq.Y) == null) return;
			sMap.RemoveWormhole(sMap.GetWormholeAt(sq.X, sq.Y));
			sMap.Edited = true;
			miniMap.CreateBitMap();
			SetFormTitle();
			sMapViewer.UpdateWormholeConnections();
			sMapViewer.Invalidate();
			currentWormhole = null;
		}

		/// <summary>
		/// Removes the item straight from the map's BackgroundItems list and then rebuilds the
		/// background layer around the hidden cursor graphic.
		/// </summary>
		private void DeleteBackgroundGraphic()
		{
			Point p = sMapViewer.PointToClient(Cursor.Position);
			StarMapBackgroundItem foundItem = sMapViewer.FindBackgroundItemAtPoint(p, false);
			if (foundItem != null)
			{
				sMap.BackgroundItems.Remove(foundItem);
				sMapViewer.HideCursorGraphic();
				sMapViewer.CreateBackgroundGraphics();
				sMapViewer.ShowCursorGraphic();
			}
		}

		/// <summary>
		/// Receives the picker's choice; null clears the cursor graphic and selection.
		/// </summary>
		public void BackgroundGraphicSelected(TextureElement te)
		{
			// unset textureElement
			if (te == null)
			{
				textureElementSelected = null;
				sMapViewer.SetCursorObject(StarMapViewerEdit.CursorObjectType.None, null);
			}
			else
			{
				Point sq = sMapViewer.PointToSquare(sMapViewer.PointToClient(Cursor.Position));
				SPos p = new SPos(sq.X, sq.Y);
				// The cursor item starts at depth 1 and scale 0.5, the same values
				// ViewClickHandlerDustMode uses to position dust, so dust items keep them.
				StarMapBackgroundItem cursorItem = new StarMapBackgroundItem(te, p, 1, .5f);
				sMapViewer.SetCursorObject(StarMapViewerEdit.CursorObjectType.BackgroundGraphic,
					cursorItem);
				if (!cursorItem.IsDust)
				{
					// Non-dust graphics reset the scale to 0.5 through the property, which also
					// refreshes the title, then push the current depth and scale into the cursor
					// item.
					GraphicScale = .5f;
					sMapViewer.SetCursorItemDepth(GraphicDepth);
					sMapViewer.SetCursorItemScale(GraphicScale);
				}
				textureElementSelected = te;
				UpdateInfo();
			}
		}

		/// <summary>
		/// Equal values return early; outside Background and Dust modes the request is ignored, and
		/// inside them the current selection is cleared before the picker's filter changes.
		/// </summary>
		public void ChangeSizeFilter(bool newVal)
		{
			if (newVal == graphicPicker.FilterLargeItems)
				return;

			if (_mode == EditMode.Background || _mode == EditMode.Dust)
			{
				sMapViewer.SetCursorObject(StarMapViewerEdit.CursorObjectType.None, null);
				textureElementSelected = null;
				sMapViewer.Invalidate();
				graphicPicker.FilterLargeItems = newVal;
			}
		}

		#endregion

		#region Misc.

		private void AttachToMap(StarMap newMap)
		{
			sMap = newMap;
			// The old viewer is removed and the minimap detached from it before it is disposed.
			if (sMapViewer != null)
			{
				Controls.Remove(sMapViewer);
				miniMap.DetachFromViewer();
				sMapViewer.Dispose();
			}

			// Game.sMap and the fleets are set up from the new map before any viewer is built on
			// it.
			Game.sMap = sMap;
			Fleet.InitFleets(sMap);

			Controls.Remove(zoomViewer);
			zoomViewer.Dispose();
			zoomViewer = new ZoomStarViewer(sMap);
			Controls.Add(zoomViewer);

			sMapViewer = new StarMapViewerEdit(sMap);
			Controls.Add(sMapViewer);

			// Handlers are registered again on each new viewer, since the previous one has just
			// been disposed.
			sMapViewer.MouseWheel += new MouseEventHandler(MouseWheelHandler);
			sMapViewer.MouseDoubleClick += new MouseEventHandler(ViewerClickHandler);
			sMapViewer.Click += new System.EventHandler(sMapViewer_Click);

			sMapViewer.mouseSquareChanged +=
				new CampaignUI.StarMapViewer.MouseSquareChanged(MouseSquareChangedHandler);

			miniMap.StarMap = sMap;

			miniMap.AttachToViewer(sMapViewer);

			SetFormTitle();
			sMapViewer.Focus();
			sMapViewer.Invalidate();
			// Centres on the middle square using integer division: a 65 by 48 map centres on (32,
			// 24).
			sMapViewer.CentreView(new Point(sMap.Width / 2, sMap.Height / 2));
		}

		/// <summary>
		/// The null-map branch sets this control's Text, while the normal path writes
		/// Armada.Form.Text.
		/// </summary>
		private void SetFormTitle()
		{
			if (sMap == null)
			{
				Text = StringDB.LOC[178];
				return;
			}
			// Only the file name of sMap.Name is shown, so a saved map's title reads " Armada 2526
			// name.2526stm", plus "*" while Edited is true.
			string fileName = System.IO.Path.GetFileName(sMap.Name);
			string newTitle = " Armada 2526 " + fileName + (sMap.Edited ? "*" : "");
			// Background mode also shows the current scale and depth and, when one is selected,
			// the texture name.
			if (Mode == EditMode.Background )
			{
				newTitle += string.Format(StringDB.LOC[179], GraphicScale, GraphicDepth);
				if (textureElementSelected != null)
				{
					newTitle += StringDB.LOC[180]+textureElementSelected.Name;
				}

			}
			
			Armada.Form.Text = newTitle;
		}

		/// <summary>
		/// Single entry point used by property setters to refresh the title.
		/// </summary>
		private void UpdateInfo()
		{
			SetFormTitle();
		}

		private void UpdateCursorItem()
		{
			sMapViewer.UpdateCursorItem();
		}

		#endregion

		#region Event handling

		/// <summary>
		/// The map viewer fills the client area and the side panels are stacked upward from the
		/// bottom right: zoom viewer, minimap, graphic picker, button bar.
		/// </summary>
		protected override void OnLayout(LayoutEventArgs levent)
		{
			base.OnLayout(levent);
			if (sMapViewer == null) return;
			
			int vis_y, vis_x;
			int x = this.ClientSize.Width;
			sMapViewer.Location = new Point(0,0);
			sMapViewer.Size = new Size(this.ClientSize.Width,this.ClientSize.Height);
			
			vis_y = this.ClientSize.Height;

			vis_y -= zoomViewer.Height;
			zoomViewer.Location = new Point(x - zoomViewer.Width,vis_y);

			vis_y -= miniMap.Height;
			miniMap.Location = new Point(x - miniMap.Width,vis_y);

			// The picker gets whatever height is left above the minimap after the button bar: with
			// client height 800, zoom 150, minimap 200 and bar 50, the picker is 400 high at y=50
			// and the bar sits at y=0.
			vis_x = vis_y - buttonBar.Height;
			graphicPicker.Size = new Size(graphicPicker.Width, vis_x);
			vis_y -= vis_x;
			graphicPicker.Location = new Point(x - graphicPicker.Width, vis_y);

			vis_y -= buttonBar.Height;
			buttonBar.Location = new Point(x - buttonBar.Width,vis_y);
		}
		
		public void StopScrolling()
		{
			// Clears every scroll direction bit at once.
			sMapViewer.ScrollDir = ScrollDirBits.NONE;
		}

		protected override void OnLeave(EventArgs e)
		{
			// Scroll state is cleared here because the key-up that would clear it may go to
			// another control once focus leaves.
			if (sMapViewer != null )
			{
				sMapViewer.ScrollDir = ScrollDirBits.NONE;
				sMapViewer.scrollFast = false;
			}
			base.OnLeave (e);
		}


		protected override void OnScreenOpening(ArmadaFullScreenControl previous)
		{
			base.OnScreenOpening (previous);

			// Music is stopped whenever this screen opens.
			SoundManager.StopMusic(0);
		}

		#region Menu handlers

		void OnExit (object mySender, EventArgs myArgs)
		{
			GotoNextScreen(true);
		}

		void OnNew (object mySender, EventArgs myArgs)
		{
			NewStarMapForm newForm = new NewStarMapForm();
			DialogResult result = newForm.ShowDialog();
			if (result == DialogResult.OK)
			{
				// Both dimensions come from the dialog's numeric controls and are cast to ushort;
				// cancelling keeps the current map.
				sMap = new StarMap((ushort)newForm.numericUpDown1.Value,
					(ushort)newForm.numericUpDown2.Value);

				AttachToMap(sMap);
			}			
			// Focus returns to this screen whether or not a map was created.
			this.Focus();
		}

		void OnOpenMap (object mySender, EventArgs myArgs)
		{
			OpenFileDialog openFileDialog1 = new OpenFileDialog();
			string initialDir = Armada.UserMapPath;
			openFileDialog1.InitialDirectory = initialDir;

			string ext = "2526stm";
			openFileDialog1.DefaultExt = ext;
			openFileDialog1.Filter = "Star Map files (*."+ext+")|*."+ext;
			openFileDialog1.FilterIndex = 1;
			openFileDialog1.RestoreDirectory = true;
			
			if (openFileDialog1.ShowDialog() == DialogResult.OK)
			{
				Stream myStream;
				if ((myStream = openFileDialog1.OpenFile()) != null)
				{
					StarMap newMap = null;
					try
					{
						System.Runtime.Serialization.IFormatter bf =
							new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
						// The binder decides which types the stored type names resolve to during
						// deserialization.
						bf.Binder = Cydato.GameDataBinder.Instance;
						newMap = (StarMap) bf.Deserialize(myStream);
					}
					catch
					{
						newMap = null;
					}
					finally
					{
						myStream.Close();
					}

					if (newMap != null )
					{
						// A loaded map starts unedited and takes the full chosen path as its Name,
						// which the title then shortens to the file name.
						newMap.Edited = false;
						newMap.Name = openFileDialog1.FileName;

						AttachToMap(newMap);
					}
				}
			}
		}

		void OnOpenScenario (object mySender, EventArgs myArgs)
		{
		}

		/// <summary>
		/// Returns at once if there is no map; the dialog opens in the user map folder, prefilled
		/// with the map's current Name.
		/// </summary>
		void OnSaveMap (object mySender, EventArgs myArgs)
		{
			Stream myStream;
			if (sMap == null) return;
			SaveFileDialog saveFileDialog = new SaveFileDialog();
			string initialDir = Armada.UserMapPath;
			saveFileDialog.InitialDirectory = initialDir;

			string ext = "2526stm";
			saveFileDialog.DefaultExt = ext;
			saveFileDialog.Filter = "Star Map files (*."+ext+")|*."+ext;
			saveFileDialog.FilterIndex = 1;
			saveFileDialog.RestoreDirectory = true;
			saveFileDialog.FileName = sMap.Name;
			
			if (saveFileDialog.ShowDialog() == DialogResult.OK)
			{
				if ((myStream = saveFileDialog.OpenFile())!=null)
				{ 	// Code to write the stream goes here.
					System.Runtime.Serialization.IFormatter bf =
						new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
					// Written without a binder; afterwards Edited is cleared and Name updated so
					// the title drops its asterisk.
					bf.Serialize(myStream, sMap);
					myStream.Close();
					sMap.Edited = false;
					sMap.Name = saveFileDialog.FileName;
					SetFormTitle();
				}
			}
		}

		void OnSaveScenario (object mySender, EventArgs myArgs)
		{
		}

		void OnGenerateRandom (object mySender, EventArgs myArgs)
		{
			// The generator changes sMap in place, so the minimap bitmap, background layer and all
			// three views are rebuilt afterwards.
			StarMapGenerator generator = new StarMapGenerator(sMap);
			generator.ShowAndGenerate();
			miniMap.CreateBitMap();
			sMapViewer.CreateBackgroundGraphics();
			sMapViewer.Invalidate();
			miniMap.Invalidate();
			zoomViewer.Invalidate();
		}

		void OnSetStarNames (object mySender, EventArgs myArgs)
		{
			StarName.NameAllStars(sMap);
			sMapViewer.Invalidate();
			zoomViewer.Invalidate();
		}

		void OnSetRandomFeatures (object mySender, EventArgs myArgs)
		{
			// Only the feature data of the stars changes, so no view is repainted here.
			SystemFeature.SetRandomFeatures(sMap.Stars());
		}

		void OnClearAllFeatures(object mySender, EventArgs myArgs)
		{
			// Each star loses both feature lists and has featuresSet reset to false.
			foreach(Star star in sMap.Stars())
			{
				star.DiscoveredFeatures.Clear();
				star.UndiscoveredFeatures.Clear();
				star.featuresSet = false;
			}
		}

		#endregion

		/// <summary>
		/// Arrow and numpad keys add direction bits that are ORed into the viewer's ScrollDir, so
		/// holding Left and Up scrolls diagonally; Shift turns on fast scrolling until released.
		/// </summary>
		protected override void KeyDownHandler(object sender, KeyEventArgs e)
		{
			lastKeyHandled = false;
			ScrollDirBits s = ScrollDirBits.NONE;	
			Keys k = e.KeyCode ;

			switch (k)
			{
				case Keys.Left:
				case Keys.NumPad4:
					s |= ScrollDirBits.LEFT;
					lastKeyHandled = true;
					break;
				case Keys.Right:
				case Keys.NumPad6:
					s |= ScrollDirBits.RIGHT;
					lastKeyHandled = true;
					break;
				case Keys.Down:
				case Keys.NumPad2:
					s |= ScrollDirBits.DOWN;
					lastKeyHandled = true;
					break;
				case Keys.Up:
				case Keys.NumPad8:
					s |= ScrollDirBits.UP;
					lastKeyHandled = true;
					break;
				case Keys.Delete:
					// delete key deletes stuff in level editor
					DeleteKeyHandler();
					lastKeyHandled = true;
					break;
				case Keys.ShiftKey:
				case Keys.LShiftKey:
				case Keys.RShiftKey:
				case Keys.Shift:
					sMapViewer.scrollFast = true;
					break;

				case Keys.S:
					Mode = EditMode.Star;
					break;

				case Keys.B:
					Mode = EditMode.Background;
					break;

				case Keys.D:
					// Plain D switches to Dust mode, while any combination including Ctrl toggles
					// the dust density overlay; Shift+D alone does neither.
					if (e.Modifiers == 0)
					{
						Mode = EditMode.Dust;
					}
					else if ((e.Modifiers & Keys.Control) == Keys.Control)
					{
						sMapViewer.ShowDustDensity = !sMapViewer.ShowDustDensity;
						sMapViewer.Invalidate();
					}
					break;

				case Keys.Z:
					ChangeSizeFilter(!graphicPicker.FilterLargeItems);
				break;

				case Keys.G:
					if ((e.Modifiers & Keys.Control) == Keys.Control)
					{
						sMapViewer.ShowGrid = !sMapViewer.ShowGrid;
						sMapViewer.Invalidate();
					}
					break;

				// Plus and minus change depth by 0.05 only in Background mode, within the setter's
				// 1..6 range.
				case Keys.Subtract:
				case Keys.OemMinus:
					if (Mode == EditMode.Background)
					{
						GraphicDepth -= .05f;
					}
					break;
				case Keys.Add:
				case Keys.Oemplus:
					if (Mode == EditMode.Background)
					{
						GraphicDepth += .05f;
					}
					break;

				case Keys.Oemcomma:
					// Comma and period change scale by 0.1 in Background mode; comma also needs
					// the scale above 0.1 before trying.
					if (Mode == EditMode.Background && GraphicScale > .1f)
					{
						GraphicScale -= .1f;
					}
					break;

				case Keys.OemPeriod:
					if (Mode == EditMode.Background)
					{
						GraphicScale += .1f;
					}
					break;

				case Keys.W:
					Mode = EditMode.Wormholes;
					// Pressing W always ends any wormhole drag, even when already in wormhole
					// mode.
					currentWormhole = null;
					break;
			}

			if (s != ScrollDirBits.NONE && sMapViewer != null )
			{
				sMapViewer.ScrollDir |= s;
			}
		}

		/// <summary>
		/// Star and wormhole modes delete at the square under the mouse and only on the map;
		/// background and dust modes look up the item at the cursor pixel.
		/// </summary>
		private void DeleteKeyHandler()
		{
			switch (Mode)
			{
				case EditMode.Star:
					if (sMap.OnMap(sMapViewer.squareUnderMouse))
					{
						DeleteStar(sMapViewer.squareUnderMouse, true);
					}
				break;
				
				case EditMode.Background:
					DeleteBackgroundGraphic();
					break;

				case EditMode.Dust:
					DeleteDustArea();
					break;
 
				case EditMode.Wormholes:

					if (sMap.OnMap(sMapViewer.squareUnderMouse))
					{
						DeleteWormhole(sMapViewer.squareUnderMouse);
					}
				break;
				
				default:
					break;
			}
		}

		/// <summary>
		/// Only the released key's bit is removed by ANDing with its complement: with LEFT and UP
		/// held, releasing Up leaves LEFT scrolling.
		/// </summary>
		protected override void KeyUpHandler(object sender, KeyEventArgs e)
		{
			ScrollDirBits s = ScrollDirBits.NONE;	
			Keys k = e.KeyCode ;

			switch (k)
			{
				case Keys.Left:
				case Keys.NumPad4:
					s |= ScrollDirBits.LEFT;
					break;
				case Keys.Right:
				case Keys.NumPad6:
					s |= ScrollDirBits.RIGHT;
					break;
				case Keys.Down:
				case Keys.NumPad2:
					s |= ScrollDirBits.DOWN;
					break;
				case Keys.Up:
				case Keys.NumPad8:
					s |= ScrollDirBits.UP;
					break;
				case Keys.ShiftKey:
				case Keys.LShiftKey:
				case Keys.RShiftKey:
				case Keys.Shift:
					sMapViewer.scrollFast = false;
					break;
			}

			if (s != ScrollDirBits.NONE && sMapViewer != null )
			{
				s = (ScrollDirBits)~(int)s;
				sMapViewer.ScrollDir &= s;
			}
		}

		protected override void KeyPressHandler(object Sender, KeyPressEventArgs e)
		{
			// Stops the character from a scroll or Delete key being processed any further.
			if (lastKeyHandled)
			{
				e.Handled = true;
			}
		}

		protected void MouseWheelHandler(object sender, MouseEventArgs e)
		{
			// Wheel up raises ZoomLevel by one while it is below 4; wheel down lowers it by one.
			if (e.Delta > 0)
			{
				if (sMapViewer.ZoomLevel < 4)
					sMapViewer.ZoomLevel = sMapViewer.ZoomLevel + 1;
			} 
			else 
			{
				sMapViewer.ZoomLevel = sMapViewer.ZoomLevel - 1;
			}
		}

		/// <summary>
		/// A single click in wormhole mode ends dragging of the current wormhole's second mouth; a
		/// double-click raises Click first, so a wormhole confirmed by the double-click handler
		/// stays current.
		/// </summary>
		private void sMapViewer_Click(object sender, System.EventArgs e)
		{
			if (Mode == EditMode.Wormholes && currentWormhole != null)
			{
				currentWormhole = null;
			}
		}

		/// <summary>
		/// Double-clicks on the viewer are sent to the handler for the current mode.
		/// </summary>
		protected void ViewerClickHandler(object sender, MouseEventArgs e)
		{
			switch (Mode)
			{
					case EditMode.Star:
				ViewClickHandlerStarMode(sender,e);
				break;
					case EditMode.Wormholes:
				ViewClickHandlerWormholeMode(sender,e);
				break;
					case EditMode.Background:
						ViewClickHandlerBGMode(sender, e);
					break;
				case EditMode.Dust:
					ViewClickHandlerDustMode(sender, e);
					break;
			}
		}

		/// <summary>
		/// Needs a selected texture; the position uses scale 0.5 and depth 1, matching the dust
		/// cursor item, and then the background layer and minimap are rebuilt.
		/// </summary>
		private void ViewClickHandlerDustMode(object sender, MouseEventArgs e)
		{
			if (textureElementSelected == null)
				return;
			Point p = sMapViewer.PointToClient(Cursor.Position);
			SPos p2 = sMapViewer.GetPosForGraphic(textureElementSelected, p, .5f, 1.0f);
			
			if (textureElementSelected != null)
			{
				sMapViewer.HideCursorGraphic();
				sMap.AddDustArea(textureElementSelected, p2);
				sMapViewer.CreateBackgroundGraphics();
				sMapViewer.ShowCursorGraphic();
				miniMap.CreateBitMap();
				miniMap.Invalidate();
			}
			sMapViewer.Invalidate();
		}

		protected void ViewClickHandlerStarMode(object sender, MouseEventArgs e)
		{
			Point p = sMapViewer.squareUnderMouse;
			if (!sMap.OnMap(p)) return;

			// can't put stars on wormholes
			if (sMap.GetWormholeAt(p.X, p.Y) != null) return;

			// add or change star
			bool isNew = false;
			// A new star gets random orbit cloud, asteroid belt and quality, and the first planet
			// type flagged random.
			Star star = sMap.GetStarAt(p.X, p.Y);
			if (star == null)
			{
				star = sMap.CreateStarAt(p.X, p.Y);
				star.ortCloud = Star.TriState.RANDOM;
				star.asteroidBelt = Star.TriState.RANDOM;
				star.Quality = Star.QualityType.Random;
				star.planetType = Star.PlanetType.items.Find(delegate(Star.PlanetType x) { return x.random; });
				isNew = true;
			}
			
			StarSystemProperties formProps = new StarSystemProperties(star);
			DialogResult result = DialogResult.Cancel;
			try
			{
				formProps.Enabled = true;
				result = formProps.ShowDialog();
			} 
			catch
			{
			}
			formProps.Dispose();
			
			if (result == DialogResult.Cancel)
			{
				// Cancelling removes only a star created by this click; an existing star stays in
				// place.
				if (isNew)
					sMap.RemoveStarAt(p.X, p.Y);
			} 
			else 
			{
				sMap.Edited = true;
				SetFormTitle();
				miniMap.CreateBitMap();
			}

			sMapViewer.Invalidate();
		}

		protected void ViewClickHandlerWormholeMode(object sender, MouseEventArgs e)
		{
			Point p = sMapViewer.squareUnderMouse;
			if (!sMap.OnMap(p)) return;

			// can't put wormholes on stars
			if (sMap.GetStarAt(p.X, p.Y) != null) return;

			// add or change wormholes
			bool isNew = false;
			Wormhole wormhole = sMap.GetWormholeAt(p.X, p.Y);
			if (wormhole == null)
			{
				// For a new wormhole the far mouth goes on the first free on-map square in the 5
				// by 5 block around the click, scanning x then y from -2: clicking (10,10) on an
				// empty area picks (8,8).
				SPos  pos,mouth;
				pos = new SPos(p.X, p.Y);
				mouth = pos;

				// look for an empty square near the first square for the far end
				bool found = false;
				// The !found tests end both loops once a square passes, leaving mouth at that
				// square; if none passes, no wormhole is added.
				for (int x = -2; x <= 2 && !found; x ++)
				{
					for (int y = -2; y <= 2 && !found; y ++)
					{
						// stay away from first end
						mouth = new SPos(p.X + x, p.Y + y);
						if (mouth == pos || !sMap.OnMap(mouth) || // if not empty square or map square, cant put wormhole here
							sMap.GetStarAt(mouth) != null || // no stars allowed
							sMap.GetWormholeAt(mouth.X, mouth.Y) != null) // no other wormholes please
						{
							continue;
						} 					
						else
						{
							found = true;
						}
					}
				}
				if (!found)
				{
					return;
				}
				sMap.AddWormhole(pos, mouth, 0, false);
				wormhole = sMap.GetWormholeAt(p.X, p.Y);
				isNew = true;
				
			}
			
			WormholeDetails formProps = new WormholeDetails(wormhole);
			DialogResult result = DialogResult.Cancel;
			formProps.Enabled = true;
			result = formProps.ShowDialog();
			
			if (result == DialogResult.Cancel)
			{
				// Cancelling removes only a wormhole created by this click.
				if (isNew)
					sMap.RemoveWormhole(wormhole);
			} 
			else 
			{
				sMap.Edited = true;
				SetFormTitle();
				miniMap.CreateBitMap();
				// After OK the wormhole becomes current, so moving the mouse drags its second
				// mouth until a click, W or delete ends it.
				currentWormhole = wormhole;
			}
			formProps.Dispose();

			sMapViewer.Invalidate();
			sMapViewer.UpdateWormholeConnections();
		}

		/// <summary>
		/// Only acts with a texture selected; the graphic is placed at the position computed from
		/// the current scale and depth.
		/// </summary>
		protected void ViewClickHandlerBGMode(object sender, MouseEventArgs e)
		{
			Point p = sMapViewer.PointToClient(Cursor.Position);

			if (textureElementSelected != null)
			{
				sMapViewer.HideCursorGraphic();

				SPos p2 = sMapViewer.GetPosForGraphic
					(textureElementSelected, p, (float) this.GraphicScale, GraphicDepth);

				StarMapBackgroundItem newItem = new StarMapBackgroundItem(textureElementSelected,
					p2, GraphicDepth, GraphicScale);

				sMap.AddBackgroundItem(textureElementSelected, p2, GraphicDepth, GraphicScale);

				sMapViewer.CreateBackgroundGraphics();
				sMapViewer.ShowCursorGraphic();
			}

			sMapViewer.Invalidate();
		}

		protected void MouseSquareChangedHandler(CampaignUI.StarMapViewer.MSChangedEventArgs e)
		{
			// While dragging, the second mouth follows the mouse only onto on-map squares without
			// a star or another wormhole; otherwise it stays where it was.
			if (Mode == EditMode.Wormholes && currentWormhole != null)
			{
				// move mouth2 of wormhole
				// for now, ignore shortest path connections
				// also, refuse to put mouth2 on mouth1
				bool newMouthValid = false;
				Point newMouth = sMapViewer.squareUnderMouse;
				if (sMap.OnMap(newMouth) &&
					sMap.GetStarAt(newMouth.X, newMouth.Y) == null &&
					sMap.GetWormholeAt(newMouth.X, newMouth.Y) == null)
				{
					newMouthValid = true;
				}

				if (newMouthValid)
				{
					// The wormhole is taken off the map before Mouth2 changes and added back
					// afterwards, so the map registers it at its new squares.
					sMap.RemoveWormhole(currentWormhole);
					currentWormhole.Mouth2 = new SPos(newMouth.X, newMouth.Y);
					sMap.AddWormhole(currentWormhole);
					sMapViewer.UpdateWormholeConnections();
				}
			}
			// update zoom viewer
			if (e.valid)
			{
				zoomViewer.DrawBlank = false;
				zoomViewer.CentreView(e.square);
			} 
			else 
			{
				zoomViewer.DrawBlank = true;
			}
		}

		protected void MiniMap_MouseClick(object sender, MouseEventArgs e)
		{
			// A left click on the minimap centres the main view on that square if it lies on the
			// map.
			if (e.Button == MouseButtons.Left)
			{
				miniMap.PointToClient(e.Location);

				Point p = miniMap.PointToSquare( e.Location);

				if (sMap.OnMap(p))
				{
					sMapViewer.CentreView(p);
				}
			}
		}

		private void StarTypeSelected(object mySender, EventArgs myArgs)
		{
		}


		private void LoadGraphics()
		{
		}

		#endregion

		#region IUIInterface Members


		public void ShowInZoomViewer()
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public void ShowInZoomViewer(SPos pos)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public void ShowInZoomViewer(MilitaryProductionItem item)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public SPos SelectedSquare
		{
			get
			{
				throw new Exception("The method or operation is not implemented.");
			}
			set
			{
				throw new Exception("The method or operation is not implemented.");
			}
		}

		public bool SquareIsSelected
		{
			get
			{
				throw new Exception("The method or operation is not implemented.");
			}
			set
			{
				throw new Exception("The method or operation is not implemented.");
			}
		}

		public void UnselectSquare()
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public void ToggleSelected()
		{

		}

		public void ToggleMinimap()
		{

		}

		public void ToggleZoomView()
		{
		}

		public void ShowMoveLimits(bool p)
		{
		}

		public void ShowScannedRegion(bool p)
		{
		}

		public void ShowGrid(bool p)
		{
		}

		public void ToggleMoneyPanel()
		{
		}

		public void ToggleListViewer()
		{
		}


		#endregion
	}
}

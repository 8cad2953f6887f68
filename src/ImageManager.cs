/*
 * Keeps the program's graphics resources in caches keyed by name: GDI+ bitmaps, Direct3D textures,
 * meshes with their materials, sprites, effects and registered buffers, plus a set of scroll
 * cursors. Textures, meshes, effects and buffers carry reference counts: loading a cached item
 * adds a reference, and releasing it removes one. A texture descriptor XML file fills sets of
 * named elements that are rectangles on one texture sheet. A set's texture can be loaded by a
 * load-time tag, or the sheet can be cut into separate bitmaps stored under "@" names. Around a
 * lost Direct3D device, OnDeviceLost must run before OnDeviceReset: the first frees what cannot
 * survive the loss or is no longer referenced, and the second rebuilds whatever was left null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO;
using System.Xml;
using System.Runtime.InteropServices;
using Cydato;
using Armada2526.D3DGraphics;
using Armada2526.SlimDX;
using Armada2526.Editor;
using SD = SlimDX;
using SDD = SlimDX.Direct3D9;

namespace Armada2526 
{
	/// <summary>
	/// One instance owns every cache below; cache keys are the names exactly as callers pass them.
	/// </summary>
	internal class ImageManager
	{
		/// <summary>
		/// Set at the end of Dispose(bool) so that a later Dispose or the finalizer returns at
		/// once.
		/// </summary>
		private bool disposed;
		/// <summary>
		/// Keys are file base names from LoadFile, or "@"-prefixed element and frame names from
		/// CreateBitMapFromTextureElement.
		/// </summary>
		private Dictionary<string, Bitmap> imageList;
		
		/// <summary>
		/// Filled by RegisterBuffer and emptied one entry at a time by ReleaseBuffer; device loss
		/// and reset act on each entry still in the list.
		/// </summary>
		public List<DXBufferRef> buffers = new List<DXBufferRef>();

		private CursorHandler _cursors = new CursorHandler();

		/// <summary>
		/// Element sets keyed by set name; an element is also stored in textureElements under its
		/// own name, so element names must be unique across all descriptor files.
		/// </summary>
		private Dictionary<string, TextureElementSet> textureElementSets = new Dictionary<string, TextureElementSet>();
		private Dictionary<string, TextureElement> textureElements = new Dictionary<string, TextureElement>();
		/// <summary>
		/// Keyed by the name passed to LoadTexture; each TextureRef counts the callers holding it.
		/// </summary>
		private Dictionary<string, TextureRef> textures = new Dictionary<string, TextureRef>();

		/// <summary>
		/// Start at 120 and are replaced by the form's real DPI in the constructor; every bitmap
		/// made here is set to this resolution.
		/// </summary>
		public float dpX = 120f, dpY = 120f;

		private Dictionary<string, MeshRef> meshList = new Dictionary<string, MeshRef>();
		/// <summary>
		/// Shares its keys with meshList; LoadMesh counts a cache hit only when a name is in both.
		/// </summary>
		private Dictionary<string, SDD.ExtendedMaterial[]> exMaterialList = new Dictionary<string, SDD.ExtendedMaterial[]>();

		private List<SpriteRef> sprites = new List<SpriteRef>();

		private Dictionary<string, EffectRef> effectList = new Dictionary<string, EffectRef>();

		/// <summary>
		/// Filled while descriptors are parsed; these elements are also in textureElements.
		/// </summary>
		public List<BackgroundGraphicElement> backgroundElements = new List<BackgroundGraphicElement>();
		public List<TextureElement> dustElements = new List<TextureElement>();

		public ImageManager()
		{
			imageList = new Dictionary<string, Bitmap>();
			// Armada.Form must already exist when the manager is constructed.
			Graphics g = Armada.Form.CreateGraphics();
			dpX = g.DpiX;
			dpY = g.DpiY;
			g.Dispose();

		}

		~ImageManager()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
		}

		/// <summary>
		/// With disposing true, meshes and textures that still hold references are only reported to
		/// Trace first; every resource is released in both modes, whatever its count.
		/// </summary>
		public void Dispose(bool disposing)
		{
			if( disposed )
				return;

			int texAmount = 0;
			int meshAmount = 0;

			if( disposing )
			{
				foreach( MeshRef mr in meshList.Values )
				{
					if (mr.IsReferenced)
					{
						Trace.WriteLine("Referenced " + mr.FileName);
						meshAmount++;
					}
				}
				if (meshAmount > 0)
					Trace.WriteLine("Total " + meshAmount + " meshes still referenced");
				
				foreach( TextureRef tr in textures.Values )
				{
					if (tr.IsReferenced)
					{
						Trace.WriteLine("Referenced " + tr.FileName);
						texAmount++;
					}
				}
				if (texAmount > 0)
					Trace.WriteLine("Total " + texAmount + " textures still referenced");
			}

			// Releases every loaded mesh, including ones still referenced.
			foreach (MeshRef mr in meshList.Values)
			{
				if (mr.Mesh != null)
				{
					mr.DisposeResources();
				}
			}

			foreach( TextureRef surf in textures.Values )
			{
				if( surf.Texture != null )
				{
					surf.Texture.Dispose();
				}
			}

			// Each sprite is disposed without a null check.
			foreach (SpriteRef sr in sprites)
			{
				sr.Sprite.Dispose();
			}

			foreach (EffectRef effR in effectList.Values)
			{
				effR.DisposeEffect();
			}

			this.disposed = true;
		}

		/// <summary>
		/// Releases resources outside the managed and system memory pools as well as all unreferenced resources
		/// </summary>
		public void OnDeviceLost()
		{
			foreach (MeshRef mr in meshList.Values)
			{
				if (mr.Mesh != null)
				{
					// Direct3D 9 keeps managed and system-memory resources across a lost device,
					// so only resources in other pools, or ones nobody references, are freed here.
					if( (mr.Pool != SDD.Pool.Managed && mr.Pool != SDD.Pool.SystemMemory) || (!mr.IsReferenced) )
					{
						mr.DisposeResources();
					}
				}
			}

			D3DResource.RemoveUnreferenced<MeshRef>(meshList);

			foreach( TextureRef surf in textures.Values )
			{
				if( surf.Texture != null )
				{
					if( (surf.Pool != SDD.Pool.Managed && surf.Pool != SDD.Pool.SystemMemory) || (!surf.IsReferenced) )
					{
						surf.Texture.Dispose();
						// Set to null so that OnDeviceReset reloads the texture; textures that
						// were kept stay non-null and are skipped there.
						surf.Texture = null;
					}
				}
			}

			D3DResource.RemoveUnreferenced<TextureRef>(textures);

			// All sprites are disposed, referenced or not; OnDeviceReset then builds a new Sprite
			// for each one still in the list.
			foreach (SpriteRef sr in sprites)
			{
				sr.Sprite.Dispose();
			}
			sprites.RemoveAll(delegate(SpriteRef x) { return !x.IsReferenced; });

			// Buffers are freed by pool only; unreferenced buffers leave the list only through
			// ReleaseBuffer.
			foreach (DXBufferRef dbr in buffers)
			{
				if (dbr.Pool != SDD.Pool.Managed && dbr.Pool != SDD.Pool.SystemMemory)
				{
					dbr.DisposeResource();
				}
			}

			// Effects are released whatever their pool, and unreferenced ones are then dropped
			// from the dictionary.
			foreach (EffectRef effR in effectList.Values)
			{
				effR.DisposeEffect();
			}

			D3DResource.RemoveUnreferenced<EffectRef>(effectList);
		}

		/// <summary>
		/// Restores all resources which were released when the device was lost.
		/// Resources must be restored before entering rendering loop again
		/// </summary>
		public void OnDeviceReset()
		{
			// Effects come back first; meshes, textures, sprites and buffers follow.
			foreach (EffectRef effR in effectList.Values)
			{
				if (effR.Effect == null)
				{
					effR.Create();
				}
			}

			foreach( MeshRef mr in meshList.Values )
			{
				if( mr.Mesh == null )
				{
					// The mesh is reloaded with its original WholeFile setting, and its NTB
					// version is rebuilt when one was requested and is missing.
					mr.Mesh = LoadMeshInternal(mr.FileName, mr.WholeFile);
					if (mr.CreateNTBVersions && (mr.MeshNTB == null))
					{
						mr.CreateNTBMesh( Armada.GraphicsDevice );
					}
				}
			}

			foreach( TextureRef surf in textures.Values )
			{
				if( surf.Texture == null )
				{
					// On failure InternalLoadTexture asserts and returns null, which leaves the
					// entry without a texture.
					surf.Texture = InternalLoadTexture(surf.FileName);
				}
			}

			foreach( SpriteRef sr in sprites ) 
			{
				// Every remaining sprite needs a new object, because OnDeviceLost disposed all of
				// them.
				sr.Sprite = new SDD.Sprite(Armada.GraphicsDevice);
			}

			foreach( DXBufferRef dbr in this.buffers )
			{
				if( dbr.Resource == null)
				{
					dbr.Create();
				}
			}
		}

		/// <summary>
		/// Register a buffer to have it managed
		/// </summary>
		/// <param name="buffer"></param>
		public void RegisterBuffer(DXBufferRef buffer)
		{
			// Nothing checks for duplicates; a buffer registered twice appears twice in the list.
			buffers.Add(buffer);
		}

		/// <summary>
		/// Release buffer and remove it from managed resources if it is no longer referenced
		/// </summary>
		/// <param name="buffer"></param>
		public void ReleaseBuffer(DXBufferRef buffer)
		{
			// The GPU resource is released only once the count shows no holders; earlier calls
			// only decrement.
			buffer.DecRefCount();
			if (!buffer.IsReferenced)
			{
				buffers.Remove(buffer);
				buffer.DisposeResource();
			}
		}

		/// <summary>
		/// Get bitmap with the given name from image list
		/// </summary>
		/// <param name="name">name of the image</param>
		/// <returns>Bitmap with name or null if not found</returns>
		public Bitmap GetImage(string name)
		{
			Bitmap bm;
			if (!imageList.TryGetValue(name, out bm))
				return null;

			return bm;
		}

		/// <summary>
		/// Try to load the bitmap with the filename. Loaded image will be saved with filename in image list.
		/// </summary>
		/// <param name="fileName">Filename of the image</param>
		/// <param name="reload">Reload image if true, even if already in image list</param>
		/// <param name="keepExt">Keep extension in image name if true</param>
		/// <returns>Bitmap or null</returns>
		public Bitmap LoadFile(string fileName, bool reload, bool keepExt)
		{
			string baseName;

			if (keepExt)
			{
				baseName = fileName;
			}
			else
			{
				// The cut is made at the first dot, so "Menu.Back.png" is stored as "Menu"; a name
				// whose first dot is at index 0 is kept whole.
				int i = fileName.IndexOf(".");
				
				if (i >= 1)
					baseName = fileName.Remove(i);
				else
					baseName = fileName;
			}
			
			// A cached image is returned unless reload is true; a reload decodes the file again
			// and overwrites the dictionary entry.
			if( imageList.ContainsKey(baseName) && !reload )
			{
				return imageList[baseName];
			}

			try
			{
				// Any failure, such as a missing or undecodable file, returns null and leaves the
				// image list as it was.
				string foundName = Armada.GetLastModablePath(fileName);
				Bitmap originalImage = new Bitmap(foundName);
				imageList[baseName] = originalImage;
				originalImage.SetResolution(dpX, dpY);
				return originalImage;
			}
			catch
			{
				return null;
			}
		}

		public Bitmap LoadFile(string fileName, bool reload)
		{
			return LoadFile(fileName, reload, false);
		}

		public Bitmap LoadFile(string fileName)
		{
			return LoadFile(fileName, false, false);
		}

		/// <summary>
		/// Shows the localized error message when the load yields null or throws, and still returns
		/// null to the caller.
		/// </summary>
		public Bitmap LoadFile(string fileName, string errMes)
		{
			Bitmap newImg = null;
			try
			{
				newImg = LoadFile(fileName);
				if (newImg == null)
					MessageBox.Show(string.Format(StringDB.LOC[150], fileName, errMes));
			}
			catch
			{
				MessageBox.Show(string.Format(StringDB.LOC[150], fileName, errMes));
			}

			return newImg;
		}

		internal void LoadCursors()
		{
			_cursors.Load();
		}

		public CursorHandler cursors
		{
			get
			{
				return _cursors;
			}
		}
		
		public TextureElement GetTextureElement(string name)
		{
			TextureElement te;
			if (textureElements.TryGetValue(name, out te))
			{
				return te;
			}
			return null;
		}

		public TextureElementSet GetTextureElementSet(string name)
		{
			TextureElementSet tes;
			if( textureElementSets.TryGetValue(name, out tes) )
			{
				return tes;
			}
			return null;
		}

		public TextureElement GetRandomElement(TextureElementSet tes, Random rnd)
		{
			// Next(count) yields 0 to count-1; for an empty set it yields 0, so the indexing
			// throws, and a null set throws as well.
			int r = rnd.Next(tes.Elements.Count);
			return tes.Elements[r];
		}

		public TextureElement GetRandomElement(string textureSetName, Random rnd) 
		{
			// An unknown set name gives a null set to the overload above.
			return GetRandomElement(GetTextureElementSet(textureSetName), rnd);
		}

		/// <summary>
		/// Load textures and attach to element set with this name
		/// </summary>
		/// <param name="name"></param>
		/// <returns>True if set name and texture found, false otherwise</returns>
		public bool LoadTextureElementSet(string name)
		{
			TextureElementSet tes;
			if( !textureElementSets.TryGetValue(name, out tes) )
			{
				// Trace.Assert(false, ...) always fires here and reports the unknown set name
				// before returning false.
				Trace.Assert(false, string.Format(StringDB.LOC[151], name));
				return false;
			}

			// The sheet file depends on the current language, because AltTexture entries can add
			// other files.
			string fileName = Armada.GetLastModablePath(tes.GetTextureName(Armada.Language));
			// A cached texture gets one more reference on every call, so each successful call adds
			// a reference.
			TextureRef tr = LoadTexture(fileName);
			if (tr == null)
			{
				Trace.Assert(false, string.Format(StringDB.LOC[152] , fileName));
				return false;
			}
			
			// UVs are recomputed only when the set is bound to a different TextureRef.
			if( tes.TextureRef != tr )
			{
				tes.TextureRef = tr;
				tes.SetElementUVs();
			}
			return true;
		}

		/// <summary>
		/// Creates individual bitmaps from the listed textures and saves them in imageList
		/// </summary>
		/// <param name="setName">Element set name to look up</param>
		/// <param name="elements">Elements to create bitmaps from (do not use texture ref, only bitmaps!)</param>
		/// <returns>True if all named elements found, false otherwise</returns>
		public bool CreateBitmapsFromTextureElements(string setName, List<string> elements, bool allFrames)
		{
			// The whole sheet as one bitmap; it is disposed at the end, and the cut-out bitmaps
			// are separate copies drawn from it.
			Bitmap tesBM = GetBitmapForTextureElementSet(setName);
			if (tesBM == null)
				return false;

			bool elementsMissing = false;
			TextureElementSet tes = GetTextureElementSet(setName);

			foreach (string name in elements)
			{
				// A missing element is noted and skipped, and the remaining names are still
				// processed.
				TextureElement te = tes.GetTextureElement(name);
				if (te == null)
				{
					elementsMissing = true;
					continue;
				}

				if (allFrames)
				{
					// With allFrames false only frame 0 is cut, so a multi-frame element gets only
					// its "_Frame0" bitmap.
					for (int i = 0; i < te.FrameCount; i++)
					{
						CreateBitMapFromTextureElement(te, i, tesBM);
					}
				}
				else
				{
					CreateBitMapFromTextureElement(te, 0, tesBM);
				}
			}

			tesBM.Dispose();
			return !elementsMissing;
		}

		/// <summary>
		/// Creates individual bitmaps from each texture element and saves them in imageList
		/// </summary>
		/// <param name="setName">Element set name to look up</param>
		/// <returns>True if set name and texture found, false otherwise</returns>
		public bool CreateBitmapsFromTextureElementSet(string setName)
		{
			Bitmap tesBM = GetBitmapForTextureElementSet(setName);
			if (tesBM == null)
				return false;

			TextureElementSet tes = GetTextureElementSet(setName);
			foreach( TextureElement te in tes.Elements)
			{
				for (int i = 0; i < te.FrameCount; i++) 
				{
					CreateBitMapFromTextureElement(te, i, tesBM);
				}
			}

			tesBM.Dispose();
			return true;
		}

		private Bitmap GetBitmapForTextureElementSet(string setName)
		{
			TextureElementSet tes = GetTextureElementSet(setName);
			if( tes == null )
				return null;

			Bitmap tesBM;
			// Lowercasing lets ".PNG" and similar match the check below; other formats go through
			// a Direct3D texture first.
			string fileName = tes.GetTextureName(Armada.Language).ToLower();
			fileName = Armada.GetLastModablePath(fileName);
			if (fileName.EndsWith(".png") || fileName.EndsWith(".jpg") || fileName.EndsWith(".bmp"))
			{
				tesBM = new Bitmap(fileName);
			}
			else
			{
				// This path loads the set's texture and so adds a texture reference.
				if (!LoadTextureElementSet(setName))
					return null;

				// Level 0 is saved to an image file stream that GDI+ can read, and the decoded
				// image is copied so the bitmap does not depend on the stream.
				SDD.Surface sur = tes.TextureRef.Texture.GetSurfaceLevel(0);
				SD.DataStream stream = SDD.Surface.ToStream(sur, SDD.ImageFileFormat.Png);

				Image img = Image.FromStream(stream);
				tesBM = new Bitmap(img);
				img.Dispose();

				stream.Close();
				sur.Dispose();
			}
			
			tesBM.SetResolution(dpX, dpY);
			return tesBM;
		}

		private void CreateBitMapFromTextureElement(TextureElement te, int f, Bitmap tesBM)
		{
			// "Explosion" with 3 frames gives "@Explosion_Frame0" to "@Explosion_Frame2"; a
			// single-frame "Icon" gives "@Icon".
			string baseName = "@" + te.Name;
			if( te.FrameCount > 1 )
				baseName = baseName + "_Frame" + f;
			
			// An existing name is skipped, so repeated calls neither redraw nor hit a
			// duplicate-key exception from Add.
			if( imageList.ContainsKey(baseName) )
				return;

			Point p = new Point(te.X, te.Y);
			p.X += te.Width * f;
			// Frames are laid out left to right from the element's X; a frame offset past the
			// sheet width wraps to the next row, continuing from X 0. Example: X 0, width 64, frame 5
			// on a 256-wide sheet gives X 320, so the loop moves it to X 64 and one element height
			// lower.
			while(p.X >= tesBM.Width)
			{
				p.X -= tesBM.Width;
				p.Y += te.Height;
			}

			Bitmap newB = new Bitmap(te.Width, te.Height);
			newB.SetResolution(dpX, dpY);
			Graphics g = Graphics.FromImage(newB);
			Rectangle src = new Rectangle(p.X, p.Y, te.Width, te.Height);
			Rectangle dest = new Rectangle(0, 0, newB.Width, newB.Height);
			// Copies exactly one element-sized rectangle from the sheet into the new bitmap at a
			// 1:1 scale.
			g.DrawImage(tesBM, dest, src, GraphicsUnit.Pixel);

			imageList.Add(baseName, newB);
		}

		public TextureRef LoadTexture(string name)
		{
			TextureRef tr = null;

			// A cache hit adds a reference; a failed load returns null and is not cached, so a
			// later call tries again.
			if( textures.TryGetValue(name, out tr) )
			{
				tr.IncRefCount();
				return tr;
			}

			
			SDD.Texture surf = InternalLoadTexture(name);
			if( surf != null )
			{
				tr = new TextureRef(name);
				tr.Texture = surf;
				tr.Pool = SDD.Pool.Managed;

				textures.Add(name, tr);
			}
			
			return tr;
		}

		private SDD.Texture InternalLoadTexture(string name)
		{
			SDD.Texture surf = null;
			try
			{
				string fileName = Armada.GetLastModablePath(name);
				// Widths, heights and mip levels of 0 and Format.Unknown make D3DX take size and
				// format from the file and build a full mip chain; the Managed pool lets the
				// texture survive device loss.
				surf = SDD.Texture.FromFile(Armada.GraphicsDevice, fileName, 0, 0, 0, SDD.Usage.None, SDD.Format.Unknown, SDD.Pool.Managed, SDD.Filter.Default, SDD.Filter.Default, 0);
			}
			catch
			{
				// Any exception becomes an assertion and a null return.
				Trace.Assert(false, string.Format(StringDB.LOC[152], name));
			}
			return surf;
		}

		/// <summary>
		/// Load texture descriptor from xml file
		/// </summary>
		/// <param name="fileName">Filename of the xml file</param>
		public void LoadTextureDescriptorFile(string fileName)
		{
			XmlReader xmlIn = DataManager.OpenXMLReader(fileName);

			xmlIn.ReadStartElement("TextureDescriptors");

			while( xmlIn.IsStartElement("TextureDescriptor") ) 
			{
				string name = xmlIn.GetAttribute("Name");
				string file = xmlIn.GetAttribute("File");
				string ldTime = xmlIn.GetAttribute("Load");

				TextureElementSet tes;
				// When a set name already exists, the existing set is reused and this descriptor's
				// File, Load and JumpRows are ignored, but its elements are still added to that
				// set.
				if( !textureElementSets.TryGetValue(name, out tes) )
				{
					tes = new TextureElementSet(name, file);
					tes.LoadTime = ldTime;

					string jumpRowsStr = xmlIn.GetAttribute("JumpRows");
					if (!string.IsNullOrEmpty(jumpRowsStr))
						tes.JumpRows = int.Parse(jumpRowsStr);

					textureElementSets.Add(name, tes);
				}

				// Remember depth of elements in this set
				int d = xmlIn.Depth;
				// Moves into the descriptor's children; the loop ends when the reader returns to
				// the descriptor's depth or above.
				xmlIn.Read();
				while( xmlIn.Depth > d )
				{
					if (xmlIn.IsStartElement())
					{
						if (xmlIn.Name == "SubElement" || xmlIn.Name == "DustElement")
						{
							string sName = xmlIn.GetAttribute("Name");
							// X, Y, W, H and Frames are required; int.Parse throws if any of them
							// is missing or not a number.
							int x = int.Parse(xmlIn.GetAttribute("X"));
							int y = int.Parse(xmlIn.GetAttribute("Y"));
							int w = int.Parse(xmlIn.GetAttribute("W"));
							int h = int.Parse(xmlIn.GetAttribute("H"));
							int frames = int.Parse(xmlIn.GetAttribute("Frames"));
							float fr = DataManager.ParseFloat(xmlIn.GetAttribute("FrameRate"));
							string info = xmlIn.GetAttribute("Info");

							TextureElement te = new TextureElement(sName, x, y, w, h, frames, fr, info);
							tes.Add(te);
							// Dictionary.Add throws when an element name was already used in any
							// set.
							textureElements.Add(sName, te);
							if (xmlIn.Name == "DustElement")
								dustElements.Add(te);
							xmlIn.Read();
						}
						else if (xmlIn.Name == "BGElement")
						{
							string sName = xmlIn.GetAttribute("Name");
							int x = int.Parse(xmlIn.GetAttribute("X"));
							int y = int.Parse(xmlIn.GetAttribute("Y"));
							int w = int.Parse(xmlIn.GetAttribute("W"));
							int h = int.Parse(xmlIn.GetAttribute("H"));
							int frames = int.Parse(xmlIn.GetAttribute("Frames"));
							float fr = DataManager.ParseFloat(xmlIn.GetAttribute("FrameRate"));
							string info = xmlIn.GetAttribute("Info");

							BackgroundGraphicElement te = new BackgroundGraphicElement(sName, x, y, w, h, frames, fr, info);
							tes.Add(te);
							textureElements.Add(sName, te);
							backgroundElements.Add(te);

							xmlIn.Read();
							// Reads Scale and Use children until the first node that is not a
							// start element; the Read after the loop steps past the closing
							// BGElement tag.
							while (xmlIn.IsStartElement())
							{
								if (xmlIn.Name == "Scale")
								{
									string at = xmlIn.GetAttribute("Min");
									if (!string.IsNullOrEmpty(at))
									{
										te.MinScale = DataManager.ParseFloat(at);
									}
									at = xmlIn.GetAttribute("Max");
									if (!string.IsNullOrEmpty(at))
									{
										te.MaxScale = DataManager.ParseFloat(at);
									}
									at = xmlIn.GetAttribute("ScaleWithDepth");
									if (!string.IsNullOrEmpty(at))
									{
										te.ScaleWithDepth = bool.Parse(at);
									}
									xmlIn.Read();
								}
								else if (xmlIn.Name == "Use")
								{
									string at = xmlIn.GetAttribute("MinDepth");
									if (!string.IsNullOrEmpty(at))
									{
										te.MinDepth = DataManager.ParseFloat(at);
									}
									at = xmlIn.GetAttribute("MaxDepth");
									if (!string.IsNullOrEmpty(at))
									{
										te.MaxDepth = DataManager.ParseFloat(at);
									}
									at = xmlIn.GetAttribute("UseInRandom");
									if (!string.IsNullOrEmpty(at))
									{
										te.UseInRandom = bool.Parse(at);
									}
									at = xmlIn.GetAttribute("Unique");
									if (!string.IsNullOrEmpty(at))
									{
										te.Unique = bool.Parse(at);
									}
									// Pass is overwritten even when the attribute is absent, in
									// which case it becomes null.
									te.Pass = xmlIn.GetAttribute("Pass");
									xmlIn.Read();
								}
								else
								{
									throw new DataManager.DataLoadingException("Unknown child element " + xmlIn.Name, xmlIn);
								}
							}
							xmlIn.Read();
						}
						else if (xmlIn.Name == "AltTexture")
						{
							string lang = xmlIn.GetAttribute("Language");
							string file2 = xmlIn.GetAttribute("File");
							tes.AddLanguageSpecificTexture(file2, lang);
							xmlIn.Read();
						}
						else
						{
							// Any child not listed above stops loading with a
							// DataLoadingException.
							throw new DataManager.DataLoadingException("Unknown child element " + xmlIn.Name, xmlIn);
						}
					}
					else
					{
						// Text, whitespace and end tags inside a descriptor are stepped over.
						xmlIn.Read();
					}
				}

				// Moves to the next TextureDescriptor sibling; when there is none, the outer loop
				// ends and the closing TextureDescriptors tag is read.
				xmlIn.ReadToNextSibling("TextureDescriptor");
			}

			xmlIn.ReadEndElement();
			 
			DataManager.CloseXMLReader( xmlIn );
		}

		public List<TextureElement> GetMatchingElements(string match)
		{
			List<TextureElement> tes = new List<TextureElement>();

			foreach (TextureElement te in textureElements.Values)
			{
				// A case-sensitive substring test on each element's info text across all sets.
				if (te.UserInfo.Contains(match))
				{
					tes.Add(te);
				}
			}

			return tes;
		}

		public List<TextureElement> GetMatchingElements(TextureElementSet tes, string match)
		{
			List<TextureElement> list = new List<TextureElement>();

			foreach (TextureElement te in tes.Elements)
			{
				if (te.UserInfo.Contains(match))
				{
					list.Add(te);
				}
			}

			return list;
		}

		/// <summary>
		/// Sets are chosen by exact equality between their Load attribute and s.
		/// </summary>
		public void LoadTexturesForLoadSets(string s)
		{
			foreach (TextureElementSet tes in textureElementSets.Values)
			{
				if (tes.LoadTime == s)
				{
					LoadTextureElementSet(tes.Name);
				}
			}
		}

		/// <summary>
		/// Create individual bit maps for all set and texture elements with this load time
		/// </summary>
		/// <param name="s"></param>
		public void CreateBitmapsForLoadSets(string s)
		{
			foreach (TextureElementSet tes in textureElementSets.Values)
			{
				// Only sets without a texture are cut into bitmaps; sets whose sheet is not a png,
				// jpg or bmp get a texture during the cut and are skipped on later calls.
				if (tes.LoadTime == s && tes.TextureRef == null )
				{
					CreateBitmapsFromTextureElementSet(tes.Name);
				}
			}
		}

		public void ReleaseTexturesForLoadSets(string s)
		{
			foreach (TextureElementSet tes in textureElementSets.Values)
			{
				if (tes.LoadTime == s && tes.TextureRef != null)
				{
					// Only one reference is removed and TextureRef stays set; an unreferenced
					// texture is freed at the next OnDeviceLost.
					tes.TextureRef.DecRefCount();
				}
			}
		}

		public MeshRef LoadMesh(string fileName, bool wholeFile, out SDD.ExtendedMaterial[] exMaterials)
		{
			string lowerFileName = fileName;
			MeshRef retVal = null;
			exMaterials = null;

			// A hit needs both the mesh and its material array to be cached, and it adds a
			// reference.
			if (meshList.TryGetValue(lowerFileName, out retVal) && exMaterialList.TryGetValue(lowerFileName, out exMaterials))
			{
				retVal.IncRefCount();
				return retVal;
			}

			retVal = new MeshRef(fileName, wholeFile);
			retVal.Pool = SDD.Pool.Managed;
			// Load exceptions propagate; a null mesh is returned in a MeshRef that is not cached.
			retVal.Mesh = LoadMeshInternal(fileName, wholeFile);
			if (retVal.Mesh != null)
			{
				exMaterials = retVal.Mesh.GetMaterials();
			}
			if (retVal.Mesh != null)
			{
				// A leftover material entry is removed so that the Add below does not throw on a
				// duplicate key.
				if (exMaterialList.ContainsKey(lowerFileName))
				{
					exMaterialList.Remove(lowerFileName);
				}
				meshList.Add(lowerFileName, retVal);
				exMaterialList.Add(lowerFileName, exMaterials);
			}

			return retVal;
		}

		private SDD.Mesh LoadMeshInternal(string fileName, bool wholeFile)
		{
			SDD.Mesh retVal = null;
			SDD.ExtendedMaterial[] exMaterials;
			string foundName = Armada.GetLastModablePath(fileName);

			// With wholeFile the whole .x file becomes one mesh; otherwise the top-level objects
			// are searched in order and the first mesh found is used.
			if (wholeFile)
			{
				SDD.Mesh mesh = SDD.Mesh.FromFile(Armada.GraphicsDevice, foundName, SDD.MeshFlags.Managed);
				retVal = mesh;
			}
			else
			{
				SDD.XFile xFile = new SDD.XFile();
				SDD.XFileEnumerationObject enumObj = xFile.CreateEnumerationObject(foundName, CharSet.Ansi);
				for (int i = 0; i < enumObj.ChildCount; i++)
				{
					SDD.XFileData data = enumObj.GetChild(i);
					retVal = LoadMesh(data, out exMaterials);
					data.Dispose();
					if (retVal != null)
						break;
				}
				enumObj.Dispose();

				xFile.Dispose();
			}

			return retVal;
		}

		private SDD.Mesh LoadMesh(SDD.XFileData xd, out SDD.ExtendedMaterial[] exMaterials)
		{
			SDD.Mesh retVal = null;
			exMaterials = null;
			// Meshes whose name starts with "info", in any case, are skipped; any other data
			// object is searched depth-first through its children, so a frame holding "InfoPanel"
			// and then "Hull" yields "Hull".
			if (xd.Type == Guids.TemplateMesh)
			{
				string xname = xd.Name.ToLower();
				if( !xname.StartsWith("info") )
				{
					retVal = SDD.Mesh.FromXFile(Armada.GraphicsDevice, xd, SDD.MeshFlags.Managed);
					if( retVal != null)
						exMaterials = retVal.GetMaterials();
					return retVal;
				}
			}
			else
			{
				// Is a frame

				for (int i = 0; i < xd.ChildCount; i++)
				{
					SDD.XFileData data = xd.GetChild(i);
					retVal = LoadMesh(data, out exMaterials);
					data.Dispose();
					if (retVal != null)
						return retVal;
				}
			}
			return retVal;
		}

		internal void DisposeSprite(SpriteRef sr)
		{
			// Removes the sprite from the list, so that device reset no longer recreates it, and
			// disposes it.
			sprites.Remove(sr);
			sr.Sprite.Dispose();
		}

		internal SpriteRef CreateSprite()
		{
			// A registered sprite is rebuilt on device reset; the caller ends its life with
			// DisposeSprite.
			SpriteRef retVal = new SpriteRef();
			retVal.Sprite = new SDD.Sprite(Armada.GraphicsDevice);
			sprites.Add(retVal);
			return retVal;
		}

		public EffectRef GetEffect(string fileName)
		{
			EffectRef er;
			// Returns null when the file was never registered; the caller must then create the
			// effect and pass it to RegisterEffect.
			bool exists = effectList.TryGetValue(fileName, out er);
			if(exists)
			{
				er.IncRefCount();
				return er;
			}

			return null;
		}

		public void RegisterEffect(EffectRef eff)
		{
			// Dictionary.Add throws if an effect with the same filename is already registered.
			effectList.Add(eff.Filename, eff);
		}

		internal bool ReloadChangedFile(string fileName)
		{
			// fileName is compared against the lowercased full path of each key, so callers must
			// pass a full, lowercase path; the ".x" ending decides between meshes and textures.
			bool isMesh = fileName.EndsWith(".x");

			if( isMesh )
			{
				foreach( string name in meshList.Keys)
				{
					string n = Path.GetFullPath(name).ToLower();
					if( n == fileName )
					{
						MeshRef mr;
						meshList.TryGetValue(name, out mr);

						// The old mesh is released only after the new one has loaded, so a failed
						// reload keeps the old mesh.
						SDD.Mesh mesh = LoadMeshInternal(name, mr.WholeFile);
						if( mesh != null )
						{
							mr.DisposeResources();
							mr.Mesh = mesh;
							if(mr.CreateNTBVersions)
							{
								mr.CreateNTBMesh( Armada.GraphicsDevice );
							}

							return true;
						}
					}
				}
			}
			else 
			{
				foreach( string name in textures.Keys )
				{
					string n = Path.GetFullPath(name).ToLower();
					if( n == fileName )
					{
						// The texture is read from the full path that was passed in, and only the
						// first matching entry is replaced.
						SDD.Texture texture = InternalLoadTexture(fileName);
						if( texture != null)
						{
							TextureRef tr;
							textures.TryGetValue(name, out tr);
							if( tr.Texture != null )
								tr.Texture.Dispose();

							tr.Texture = texture;
							return true;
						}
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Holds eight scroll cursors found through the moddable path; each field stays null until
		/// Load runs, and a missing cursor file makes Load throw.
		/// </summary>
		public class CursorHandler
		{
			public Cursor scrollUp;
			public Cursor scrollDown;
			public Cursor scrollLeft;
			public Cursor scrollRight;
			
			public Cursor scrollUpLeft;
			public Cursor scrollUpRight;
			public Cursor scrollDownLeft;
			public Cursor scrollDownRight;

			public void Load()
			{
				scrollUp = new Cursor(Armada.GetLastModablePath("Art\\Cursors\\ScrollUp.cur"));
				scrollDown = new Cursor(Armada.GetLastModablePath("Art\\Cursors\\ScrollDown.cur"));
				scrollLeft = new Cursor(Armada.GetLastModablePath("Art\\Cursors\\ScrollLeft.cur"));
				scrollRight = new Cursor(Armada.GetLastModablePath("Art\\Cursors\\ScrollRight.cur"));

				scrollUpLeft = new Cursor(Armada.GetLastModablePath("Art\\Cursors\\ScrollUpLeft.cur"));
				scrollUpRight = new Cursor(Armada.GetLastModablePath("Art\\Cursors\\ScrollUpRight.cur"));
				scrollDownLeft = new Cursor(Armada.GetLastModablePath("Art\\Cursors\\ScrollDownLeft.cur"));
				scrollDownRight = new Cursor(Armada.GetLastModablePath("Art\\Cursors\\ScrollDownRight.cur"));
			}
		}
	}
}

// Stand-in for SlimDX (Direct3D 9 wrapper): resources (textures, surfaces, vertex/index buffers) holding their sizes, formats and bytes in memory.
using System;
using System.Drawing;
using System.IO;

namespace SlimDX.Direct3D9
{
	public abstract class Resource : ComObject
	{
		protected Resource( Device device, Pool pool ) { Device = device; Pool = pool; }

		public Device Device { get; private set; }
		public Pool Pool { get; private set; }
	}

	public struct SurfaceDescription
	{
		public int Width { get; set; }
		public int Height { get; set; }
		public Format Format { get; set; }
		public Usage Usage { get; set; }
		public Pool Pool { get; set; }
	}

	public class Surface : Resource
	{
		readonly byte[] data;
		readonly int pitch;

		internal Surface( Device device, int width, int height, Format format, Usage usage, Pool pool ) : this( device, width, height, format, usage, pool, null ) { }
		/// <summary>A surface over the given bytes (a level of a texture shares them with the texture).</summary>
		internal Surface( Device device, int width, int height, Format format, Usage usage, Pool pool, byte[] bytes ) : base( device, pool )
		{
			SurfaceDescription d = new SurfaceDescription();
			d.Width = width; d.Height = height; d.Format = format; d.Usage = usage; d.Pool = pool;
			Description = d;
			int rows;
			// Rows are packed with no padding, so the pitch is exactly the width times the bytes
			// per pixel, or per row of blocks; Direct3D drivers may report a larger pitch.
			pitch = Pitch( format, width, height, out rows );
			data = bytes ?? new byte[pitch * rows];
		}

		public SurfaceDescription Description { get; private set; }
		internal byte[] Data { get { return data; } }

		/// <summary>Bytes per row for the format; block-compressed formats count rows of 4x4 blocks.</summary>
		internal static int Pitch( Format format, int width, int height, out int rows )
		{
			rows = height;
			switch( format )
			{
				case Format.Dxt1:
					rows = Math.Max( 1, (height + 3) / 4 );
					return Math.Max( 1, (width + 3) / 4 ) * 8;
				case Format.Dxt2:
				case Format.Dxt3:
					rows = Math.Max( 1, (height + 3) / 4 );
					return Math.Max( 1, (width + 3) / 4 ) * 16;
				case Format.R8G8B8:
					return width * 3;
				case Format.R5G6B5: case Format.X1R5G5B5: case Format.A1R5G5B5: case Format.A4R4G4B4:
				case Format.A8R3G3B2: case Format.X4R4G4B4: case Format.D16: case Format.D16Lockable: case Format.D15S1:
					return width * 2;
				case Format.R3G3B2:
					return width;
				case Format.A16B16G16R16:
					return width * 8;
				default:
					return width * 4;
			}
		}

		public static Surface CreateDepthStencil( Device device, int width, int height, Format format, MultisampleType multisampleType, int multisampleQuality, bool discard )
		{
			// The multisample type, the quality and the discard flag are ignored; the depth
			// surface is only a byte array in the default pool.
			return new Surface( device, width, height, format, Usage.None, Pool.Default );
		}

		/// <summary>
		/// The lock flags are ignored here, so ReadOnly and Discard lock the same way as None, and
		/// unlocking does nothing.
		/// </summary>
		public DataRectangle LockRectangle( LockFlags flags ) { return new DataRectangle( pitch, new DataStream( data, 0, data.Length ) ); }
		public Result UnlockRectangle() { return Result.Ok; }

		/// <summary>The surface as an image file of the given format in memory.</summary>
		public static DataStream ToStream( Surface surface, ImageFileFormat format )
		{
			MemoryStream file = new MemoryStream();
			using( Bitmap b = surface.ToBitmap() )
				b.Save( file, format == ImageFileFormat.Png ? System.Drawing.Imaging.ImageFormat.Png : System.Drawing.Imaging.ImageFormat.Bmp );
			byte[] bytes = file.ToArray();
			return new DataStream( bytes, 0, bytes.Length );
		}

		/// <summary>Its pixels as read from A8R8G8B8/X8R8G8B8 bytes, else blank.</summary>
		internal Bitmap ToBitmap()
		{
			SurfaceDescription d = Description;
			Bitmap b = new Bitmap( d.Width, d.Height );
			if( d.Format == Format.A8R8G8B8 || d.Format == Format.X8R8G8B8 )
				for( int y = 0; y < d.Height; y++ )
					for( int x = 0; x < d.Width; x++ )
					{
						int argb = BitConverter.ToInt32( data, (y * d.Width + x) * 4 );
						b.SetPixel( x, y, Color.FromArgb( d.Format == Format.X8R8G8B8 ? argb | unchecked( (int)0xff000000 ) : argb ) );
					}
			return b;
		}
	}

	public abstract class BaseTexture : Resource
	{
		protected BaseTexture( Device device, int levelCount, Usage usage, Format format, Pool pool ) : base( device, pool )
		{
			LevelCount = Math.Max( 1, levelCount );
			Usage = usage;
			Format = format;
		}

		public int LevelCount { get; private set; }
		public Usage Usage { get; private set; }
		public Format Format { get; private set; }

		/// <summary>Writes the top level as an image file of the given format.</summary>
		public static Result ToFile( BaseTexture texture, string fileName, ImageFileFormat format )
		{
			// Always reports success; a top level in any format other than A8R8G8B8 or X8R8G8B8 is
			// written as a blank image, not converted.
			using( Bitmap b = texture.TopSurface.ToBitmap() )
				b.Save( fileName, format == ImageFileFormat.Png ? System.Drawing.Imaging.ImageFormat.Png : System.Drawing.Imaging.ImageFormat.Bmp );
			return Result.Ok;
		}

		internal abstract Surface TopSurface { get; }
	}

	public class Texture : BaseTexture
	{
		readonly Surface[] levels;

		public Texture( Device device, int width, int height, int levelCount, Usage usage, Format format, Pool pool )
			: base( device, levelCount == 0 ? FullChain( width, height ) : levelCount, usage, format, pool )
		{
			levels = new Surface[LevelCount];
			for( int i = 0; i < LevelCount; i++ )
				levels[i] = new Surface( device, Math.Max( 1, width >> i ), Math.Max( 1, height >> i ), format, usage, pool );
		}

		/// <summary>The image file the texture was loaded from, or null.</summary>
		public string FileName { get; private set; }

		internal override Surface TopSurface { get { return levels[0]; } }

		/// <summary>Number of levels down to 1x1.</summary>
		internal static int FullChain( int width, int height )
		{
			return 1 + (int)Math.Floor( Math.Log( Math.Max( 1, Math.Max( width, height ) ), 2 ) );
		}

		protected override void OnDispose()
		{
			foreach( Surface s in levels )
				s.Dispose();
		}

		public SurfaceDescription GetLevelDescription( int level ) { return levels[level].Description; }

		public Surface GetSurfaceLevel( int level )
		{
			SurfaceDescription d = levels[level].Description;
			// Each call gives a new Surface object over the level's own byte array, not a handle
			// to one shared surface.
			return new Surface( Device, d.Width, d.Height, d.Format, d.Usage, d.Pool, levels[level].Data );
		}

		public DataRectangle LockRectangle( int level, LockFlags flags ) { return levels[level].LockRectangle( flags ); }
		public Result UnlockRectangle( int level ) { return Result.Ok; }

		public static Texture FromFile( Device device, string fileName )
		{
			return FromFile( device, fileName, 0, 0, 0, Usage.None, Format.Unknown, Pool.Managed, Filter.Default, Filter.Default, 0 );
		}

		/// <summary>
		/// Loads the image of the file: width and height are read from it when it is an image, else 1x1 (the placeholder files);
		/// the pixels are not read. A width or height of 0 takes the file's.
		/// </summary>
		public static Texture FromFile( Device device, string fileName, int width, int height, int levelCount, Usage usage, Format format, Pool pool, Filter filter, Filter mipFilter, int colorKey )
		{
			if( !File.Exists( fileName ) )
				throw new FileNotFoundException( "Texture file not found.", fileName );
			Size size = ImageSize( fileName );
			// A level count of 0 gives one level here, while D3DX builds the full chain down to
			// 1x1; Format.Unknown becomes A8R8G8B8 instead of the file's format, and both filters
			// and the colour key are ignored.
			Texture t = new Texture( device, width > 0 ? width : size.Width, height > 0 ? height : size.Height, levelCount == 0 ? 1 : levelCount, usage,
				format == Format.Unknown ? Format.A8R8G8B8 : format, pool );
			t.FileName = fileName;
			return t;
		}

		internal static Size ImageSize( string fileName )
		{
			try
			{
				using( Image img = Image.FromFile( fileName ) )
					return img.Size;
			}
			catch( Exception )
			{
				return new Size( 1, 1 );
			}
		}
	}

	public struct CubeTextureRequirements
	{
		public int Size { get; set; }
		public int MipLevelCount { get; set; }
		public Format Format { get; set; }
	}

	public class CubeTexture : BaseTexture
	{
		readonly Surface[,] faces;

		public CubeTexture( Device device, int edgeLength, int levelCount, Usage usage, Format format, Pool pool )
			: base( device, levelCount == 0 ? Texture.FullChain( edgeLength, edgeLength ) : levelCount, usage, format, pool )
		{
			faces = new Surface[6, LevelCount];
			for( int f = 0; f < 6; f++ )
				for( int i = 0; i < LevelCount; i++ )
					faces[f, i] = new Surface( device, Math.Max( 1, edgeLength >> i ), Math.Max( 1, edgeLength >> i ), format, usage, pool );
		}

		internal override Surface TopSurface { get { return faces[0, 0]; } }

		protected override void OnDispose()
		{
			foreach( Surface s in faces )
				s.Dispose();
		}

		/// <summary>Every size and format is supported as asked.</summary>
		public static CubeTextureRequirements CheckRequirements( Device device, int size, int mipLevelCount, Usage usage, Format format, Pool pool )
		{
			CubeTextureRequirements r = new CubeTextureRequirements();
			r.Size = size; r.MipLevelCount = mipLevelCount; r.Format = format;
			return r;
		}

		public Surface GetCubeMapSurface( CubeMapFace face, int level )
		{
			Surface s = faces[(int)face, level];
			SurfaceDescription d = s.Description;
			return new Surface( Device, d.Width, d.Height, d.Format, d.Usage, d.Pool, s.Data );
		}
	}

	[Flags]
	public enum Filter { None = 1, Point = 2, Linear = 3, Default = -1 }

	/// <summary>Base of vertex and index buffers: their bytes.</summary>
	public abstract class Buffer : Resource
	{
		readonly byte[] data;

		protected Buffer( Device device, int sizeInBytes, Usage usage, Pool pool ) : base( device, pool )
		{
			data = new byte[sizeInBytes];
			Usage = usage;
		}

		public Usage Usage { get; private set; }
		public int SizeInBytes { get { return data.Length; } }

		/// <summary>The bytes from offset on; a size of 0 locks all the rest.</summary>
		public DataStream Lock( int offset, int size, LockFlags flags ) { return new DataStream( data, offset, size == 0 ? data.Length - offset : size ); }
		/// <summary>
		/// Unlock does nothing, and Lock ignores its flags, so Discard and ReadOnly behave like
		/// None.
		/// </summary>
		public Result Unlock() { return Result.Ok; }
	}

	public class VertexBuffer : Buffer
	{
		public VertexBuffer( Device device, int sizeInBytes, Usage usage, VertexFormat format, Pool pool ) : base( device, sizeInBytes, usage, pool )
		{
			Format = format;
		}

		public VertexFormat Format { get; private set; }
	}

	public class IndexBuffer : Buffer
	{
		public IndexBuffer( Device device, int sizeInBytes, Usage usage, Pool pool, bool sixteenBit ) : base( device, sizeInBytes, usage, pool )
		{
			SixteenBit = sixteenBit;
		}

		public bool SixteenBit { get; private set; }
	}

	public struct VertexElement
	{
		public VertexElement( short stream, short offset, DeclarationType type, DeclarationMethod method, DeclarationUsage usage, byte usageIndex ) : this()
		{
			Stream = stream; Offset = offset; Type = type; Method = method; Usage = usage; UsageIndex = usageIndex;
		}

		public short Stream { get; private set; }
		public short Offset { get; private set; }
		public DeclarationType Type { get; private set; }
		public DeclarationMethod Method { get; private set; }
		public DeclarationUsage Usage { get; private set; }
		public byte UsageIndex { get; private set; }

		public static VertexElement VertexDeclarationEnd { get { return new VertexElement( 255, 0, DeclarationType.Unused, DeclarationMethod.Default, 0, 0 ); } }
	}

	public class VertexDeclaration : ComObject
	{
		public VertexDeclaration( Device device, VertexElement[] elements ) { Elements = elements; }

		public VertexElement[] Elements { get; private set; }
	}
}

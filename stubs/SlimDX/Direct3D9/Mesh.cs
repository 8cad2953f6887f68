// Stand-in for SlimDX (Direct3D 9 wrapper): Mesh, X files and materials; files of any content load (placeholder art), meshes keep their vertex and index bytes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace SlimDX.Direct3D9
{
	public struct ExtendedMaterial
	{
		public Material MaterialD3D { get; set; }
		public string TextureFileName { get; set; }
	}

	public struct IntersectInformation
	{
		public int FaceIndex { get; set; }
		public float U { get; set; }
		public float V { get; set; }
		public float Distance { get; set; }
	}

	public class SkinInfo : ComObject
	{
	}

	public class Mesh : ComObject
	{
		ExtendedMaterial[] materials;

		/// <summary>A mesh of faceCount triangles over vertexCount vertices of the given layout; 16-bit indices.</summary>
		public Mesh( Device device, int faceCount, int vertexCount, MeshFlags options, VertexElement[] vertexDeclaration )
		{
			Device = device;
			FaceCount = faceCount;
			VertexCount = vertexCount;
			Options = options;
			Declaration = vertexDeclaration;
			BytesPerVertex = DeclarationSize( vertexDeclaration );
			Pool pool = (options & MeshFlags.Managed) == MeshFlags.Managed ? Pool.Managed : Pool.SystemMemory;
			VertexBuffer = new VertexBuffer( device, vertexCount * BytesPerVertex, Usage.None, VertexFormat.None, pool );
			IndexBuffer = new IndexBuffer( device, faceCount * 3 * sizeof( ushort ), Usage.None, pool, true );
			materials = new ExtendedMaterial[0];
		}

		public Device Device { get; private set; }
		public int FaceCount { get; private set; }
		public int VertexCount { get; private set; }
		public int BytesPerVertex { get; private set; }
		public MeshFlags Options { get; private set; }
		public VertexElement[] Declaration { get; private set; }
		public VertexBuffer VertexBuffer { get; private set; }
		public IndexBuffer IndexBuffer { get; private set; }
		public SkinInfo SkinInfo { get; private set; }
		/// <summary>The file the mesh was loaded from, or null.</summary>
		public string FileName { get; private set; }

		static readonly VertexElement[] positionNormalTexture =
		{
			new VertexElement( 0, 0, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.Position, 0 ),
			new VertexElement( 0, 12, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.Normal, 0 ),
			new VertexElement( 0, 24, DeclarationType.Float2, DeclarationMethod.Default, DeclarationUsage.TextureCoordinate, 0 ),
			VertexElement.VertexDeclarationEnd
		};

		static int DeclarationSize( VertexElement[] decl )
		{
			int size = 0;
			foreach( VertexElement e in decl )
			{
				if( e.Stream == 255 )
					break;
				int s = e.Type == DeclarationType.Float1 ? 4 : e.Type == DeclarationType.Float2 ? 8 : e.Type == DeclarationType.Float3 ? 12 : e.Type == DeclarationType.Float4 ? 16 : 4;
				size = Math.Max( size, e.Offset + s );
			}
			return size;
		}

		/// <summary>Half the edge of the box that stands for the geometry of an art file.</summary>
		const float PlaceholderHalfSize = 50;

		/// <summary>
		/// The mesh of an art file. The placeholder art carries no geometry: the mesh is a box of
		/// 2 * PlaceholderHalfSize around the origin (4 vertices and 2 faces on each side, outward normals), so that
		/// sizes, bounds and picking computed from the vertices are real. It has one subset, one white material and
		/// (as meshes read from files have) skin information.
		/// </summary>
		internal static Mesh FromArt( Device device, string name, MeshFlags options )
		{
			Mesh m = new Mesh( device, 12, 24, options, positionNormalTexture );
			DataStream vs = m.LockVertexBuffer( LockFlags.None ), ids = m.LockIndexBuffer( LockFlags.None );
			for( int side = 0; side < 6; side++ )
			{
				// normal along axis side / 2, sign from side % 2; u and v are the two other axes, ordered so the
				// faces wind the same way on every side
				float sign = side % 2 == 0 ? 1 : -1;
				int axis = side / 2;
				float[] nf = new float[3], uf = new float[3], vf = new float[3];
				nf[axis] = sign;
				uf[(axis + 1) % 3] = 1;
				vf[(axis + 2) % 3] = sign;
				Vector3 n = new Vector3( nf[0], nf[1], nf[2] ), u = new Vector3( uf[0], uf[1], uf[2] ), v = new Vector3( vf[0], vf[1], vf[2] );
				for( int corner = 0; corner < 4; corner++ )
				{
					float cu = corner == 1 || corner == 2 ? 1 : -1, cv = corner >= 2 ? 1 : -1;
					vs.Write( (n + u * cu + v * cv) * PlaceholderHalfSize );
					vs.Write( n );
					vs.Write( new Vector2( (cu + 1) / 2, (cv + 1) / 2 ) );
				}
				int b = side * 4;
				foreach( int i in new[] { b, b + 1, b + 2, b, b + 2, b + 3 } )
					ids.Write( (ushort)i );
			}
			Material white = new Material();
			white.Diffuse = new Color4( 1, 1, 1, 1 );
			white.Ambient = new Color4( 1, 1, 1, 1 );
			ExtendedMaterial em = new ExtendedMaterial();
			em.MaterialD3D = white;
			m.materials = new[] { em };
			m.SkinInfo = new SkinInfo();
			m.FileName = name;
			return m;
		}

		public static Mesh FromFile( Device device, string fileName, MeshFlags options )
		{
			if( !File.Exists( fileName ) )
				throw new FileNotFoundException( "Mesh file not found.", fileName );
			return FromArt( device, fileName, options );
		}

		public static Mesh FromXFile( Device device, XFileData data, MeshFlags options )
		{
			return FromArt( device, data.FileName, options );
		}

		public ExtendedMaterial[] GetMaterials() { return (ExtendedMaterial[])materials.Clone(); }

		/// <summary>A copy with the new vertex layout: indices, materials and the vertex positions are carried over.</summary>
		public Mesh Clone( Device device, MeshFlags options, VertexElement[] vertexDeclaration )
		{
			Mesh m = new Mesh( device, FaceCount, VertexCount, options, vertexDeclaration );
			m.materials = materials;
			m.FileName = FileName;
			DataStream src = LockVertexBuffer( LockFlags.ReadOnly ), dst = m.LockVertexBuffer( LockFlags.None );
			for( int i = 0; i < VertexCount; i++ )
			{
				src.Position = i * BytesPerVertex;
				dst.Position = i * m.BytesPerVertex;
				dst.Write( src.Read<Vector3>() );
			}
			DataStream si = LockIndexBuffer( LockFlags.ReadOnly ), di = m.LockIndexBuffer( LockFlags.None );
			si.CopyTo( di );
			return m;
		}

		/// <summary>The tangent frame serves only drawing, which this stand-in does not do: gives a copy of the mesh.</summary>
		public Mesh ComputeTangentFrame( int textureInSemantic, int textureInIndex, int partialOutSemanticU, int partialOutIndexU,
			int partialOutSemanticV, int partialOutIndexV, int normalOutSemantic, int normalOutIndex, TangentOptions options,
			float partialEdgeThreshold, float singularPointThreshold, float normalEdgeThreshold )
		{
			return Clone( Device, Options, Declaration );
		}

		public DataStream LockVertexBuffer( LockFlags flags ) { return VertexBuffer.Lock( 0, 0, flags ); }
		public Result UnlockVertexBuffer() { return VertexBuffer.Unlock(); }
		public DataStream LockIndexBuffer( LockFlags flags ) { return IndexBuffer.Lock( 0, 0, flags ); }
		public Result UnlockIndexBuffer() { return IndexBuffer.Unlock(); }

		public Result DrawSubset( int subset ) { return Result.Ok; }

		/// <summary>
		/// Ray against every triangle (positions are the first three floats of each vertex); hits are sorted by
		/// distance, distance is in units of the ray's direction.
		/// </summary>
		public bool Intersects( Ray ray, out float distance, out int faceIndex, out IntersectInformation[] hits )
		{
			Vector3[] pos = D3DX.GetVectors( LockVertexBuffer( LockFlags.ReadOnly ), VertexCount, BytesPerVertex );
			DataStream ids = LockIndexBuffer( LockFlags.ReadOnly );
			List<IntersectInformation> found = new List<IntersectInformation>();
			for( int f = 0; f < FaceCount; f++ )
			{
				Vector3 a = pos[ids.Read<ushort>()], b = pos[ids.Read<ushort>()], c = pos[ids.Read<ushort>()];
				Vector3 e1 = b - a, e2 = c - a;
				Vector3 p = Vector3.Cross( ray.Direction, e2 );
				float det = Vector3.Dot( e1, p );
				if( det == 0 )
					continue;
				Vector3 t = ray.Position - a;
				float u = Vector3.Dot( t, p ) / det;
				if( u < 0 || u > 1 )
					continue;
				Vector3 q = Vector3.Cross( t, e1 );
				float v = Vector3.Dot( ray.Direction, q ) / det;
				if( v < 0 || u + v > 1 )
					continue;
				float d = Vector3.Dot( e2, q ) / det;
				if( d < 0 )
					continue;
				IntersectInformation hit = new IntersectInformation();
				hit.FaceIndex = f; hit.U = u; hit.V = v; hit.Distance = d;
				found.Add( hit );
			}
			found.Sort( ( x, y ) => x.Distance.CompareTo( y.Distance ) );
			hits = found.ToArray();
			distance = hits.Length > 0 ? hits[0].Distance : 0;
			faceIndex = hits.Length > 0 ? hits[0].FaceIndex : -1;
			return hits.Length > 0;
		}

		protected override void OnDispose()
		{
			VertexBuffer.Dispose();
			IndexBuffer.Dispose();
		}
	}

	public static class D3DX
	{
		/// <summary>The first three floats (the position) of each of count vertices of the given stride.</summary>
		public static Vector3[] GetVectors( DataStream stream, int count, int stride )
		{
			Vector3[] result = new Vector3[count];
			for( int i = 0; i < count; i++ )
			{
				stream.Position = i * stride;
				result[i] = stream.Read<Vector3>();
			}
			return result;
		}
	}

	public class XFile : ComObject
	{
		/// <summary>
		/// The top-level data objects of the file. The placeholder art is not parsed: its single object is the mesh
		/// named after the file.
		/// </summary>
		public XFileEnumerationObject CreateEnumerationObject( string fileName, CharSet charSet )
		{
			if( !File.Exists( fileName ) )
				throw new FileNotFoundException( "X file not found.", fileName );
			return new XFileEnumerationObject( new[] { new XFileData( XFileData.TemplateMesh, Path.GetFileNameWithoutExtension( fileName ), fileName ) } );
		}
	}

	public class XFileEnumerationObject : ComObject
	{
		readonly XFileData[] children;

		internal XFileEnumerationObject( XFileData[] children ) { this.children = children; }

		public int ChildCount { get { return children.Length; } }
		public XFileData GetChild( int index ) { return children[index]; }
	}

	public class XFileData : ComObject
	{
		internal static readonly Guid TemplateMesh = new Guid( 0x3d82ab44, 0x62da, 0x11cf, 0xab, 0x39, 0x00, 0x20, 0xaf, 0x71, 0xe4, 0x33 );

		internal XFileData( Guid type, string name, string fileName )
		{
			Type = type;
			Name = name;
			FileName = fileName;
		}

		public Guid Type { get; private set; }
		public string Name { get; private set; }
		internal string FileName { get; private set; }
		public int ChildCount { get { return 0; } }
		public XFileData GetChild( int index ) { throw new ArgumentOutOfRangeException( "index" ); }
	}
}

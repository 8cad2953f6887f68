/*
 * Vertex structs for Direct3D 9 fixed-function drawing. Each one pairs sequentially laid-out
 * fields with a VertexFormat flag set describing them and a Size taken from Marshal.SizeOf, for
 * use as the vertex stride. The field order in each struct follows the order Direct3D reads the
 * flagged components: position, then normal or point size, then diffuse colour, then texture
 * coordinates. Reordering or adding fields without changing Format breaks the match between data
 * and declaration. Pos only copies to and from X, Y and Z.
 */
using System.Runtime.InteropServices;
using SlimDX;
using SlimDX.Direct3D9;

namespace Armada2526  .SlimDX
{
	class CustomVertex{
        public CustomVertex() {
		}

        /// <summary>
        /// Three floats plus an int give a stride of 16 bytes.
        /// </summary>
        public struct PositionColored{
            public float X, Y, Z;
            public int Color;
            public PositionColored(float x, float y, float z, int c) {
                X=x;Y=y;Z=z;
                Color = c;
            }
            public PositionColored(Vector3 p, int c){
                X = p.X; Y = p.Y; Z = p.Z;
                Color = c;
            }
            public Vector3 Pos { get { return new Vector3(X, Y, Z); } 
                set{X=value.X;Y=value.Y;Z=value.Z;}}
            /// <summary>
            /// Computed on each call from the unmanaged layout, so it tracks any field change.
            /// </summary>
            public static int Size { get { return Marshal.SizeOf(typeof(PositionColored)); } }
			public static VertexFormat Format = VertexFormat.Position | VertexFormat.Diffuse;
            }

        /// <summary>
        /// Five floats give a stride of 20 bytes.
        /// </summary>
        public struct PositionTextured{
            public float X, Y, Z;
            public float Tu, Tv;
            public PositionTextured(float x, float y, float z, float u, float v){
                X = x; Y = y; Z = z;
                Tu = u; Tv = v;
            }
            public Vector3 Pos {
                get { return new Vector3(X, Y, Z); }
                set { X = value.X; Y = value.Y; Z = value.Z; }
            }
            public static int Size { get { return Marshal.SizeOf(typeof(PositionTextured)); } }
            public static VertexFormat Format = VertexFormat.Position | VertexFormat.Texture1;
        }

        /// <summary>
        /// Colour sits between position and texture coordinates, as the Diffuse flag requires, for
        /// a stride of 24 bytes.
        /// </summary>
        public struct PositionColoredTextured{
            public float X, Y, Z;
            public int Color;
            public float Tu, Tv;
            public PositionColoredTextured(float x, float y, float z, int c,
                float u, float v){
                X = x; Y = y; Z = z;
                Tu = u; Tv = v;
                Color = c;
            }
            public PositionColoredTextured(Vector3 p, int c, float u, float v) {
                X = p.X; Y = p.Y; Z = p.Z;
                Tu = u; Tv = v;
                Color = c;
            }
             public Vector3 Pos { get { return new Vector3(X, Y, Z); } 
                set{X=value.X;Y=value.Y;Z=value.Z;}}
            public static int Size { get { return Marshal.SizeOf(typeof(PositionColoredTextured)); } }
            public static VertexFormat Format = VertexFormat.Position | VertexFormat.Diffuse | VertexFormat.Texture1;
        }

        /// <summary>
        /// Eight floats give a stride of 32 bytes. The normal must follow the position directly.
        /// </summary>
        public struct PositionNormalTextured{
            public float X, Y, Z;
            public float Nx, Ny, Nz;
            public float Tu, Tv;
            public PositionNormalTextured(Vector3 pos, Vector3 norm, float u, float v){
                X = pos.X; Y = pos.Y; Z = pos.Z;
                Nx = norm.X; Ny = norm.Y; Nz = norm.Z;
                Tu = u; Tv = v;
            }

            public Vector3 Pos {
                get { return new Vector3(X, Y, Z); }
                set { X = value.X; Y = value.Y; Z = value.Z; }
            }
            public static int Size { get { return Marshal.SizeOf(typeof(PositionNormalTextured)); } }
            public static VertexFormat Format = VertexFormat.Position | VertexFormat.Normal |VertexFormat.Texture1;
        }

        /// <summary>
        /// PointSize precedes Color because point size comes before diffuse colour in the Direct3D
        /// vertex order. The stride is 20 bytes.
        /// </summary>
        public struct PositionSizeColor {
            public float X, Y, Z;
            public float PointSize;
            public int Color;
            public PositionSizeColor(Vector3 p, int c, float sz) {
                X = p.X; Y = p.Y; Z = p.Z;
                Color = c;
                PointSize = sz;
            }
             public Vector3 Pos { get { return new Vector3(X, Y, Z); } 
                set{X=value.X;Y=value.Y;Z=value.Z;}}
            public static int Size { get { return Marshal.SizeOf(typeof(PositionSizeColor)); } }
            public static VertexFormat Format = VertexFormat.Position | VertexFormat.PointSize | VertexFormat.Diffuse;
        }
	}
}

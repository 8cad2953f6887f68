/*
 * Loads small marker meshes from DirectX .x file data and reduces them to geometric metadata used
 * by models. InfoPoint averages a mesh's vertices into a position. InfoVector takes a three-vertex
 * triangle, uses the midpoint of its shortest edge as the position, and points its direction
 * toward the opposite vertex. Both constructors load a system-memory mesh, compute from its vertex
 * buffer, and then dispose the mesh's SkinInfo and the mesh. InfoObject.Find looks up markers by
 * base name and number, accepting several spelling variants.
 */
using System;
using System.Collections.Generic;
using SlimDX;
using SlimDX.Direct3D9;
using System.Diagnostics;

namespace Armada2526.D3DGraphics
{
    internal class InfoObject
    {
        private string _name;
        public InfoObject(string name)
        {
            this.Name = name;
        }

        public string Name { get { return _name; } protected set { _name = value; } }

        /// <summary>
        /// Four spellings are tried for one number. For name "Gun" and number 1 the matches are
        /// "Gun1", "Gun01", "Gun 1" and "Gun 01". With number 12, "Gun012" would also match. The
        /// first item in list order that matches any spelling is returned, or null if none does.
        /// </summary>
        public static T Find<T>(List<T> list, string name, int number) where T : InfoObject
        {
            string fullName = name + number;
            string name0 = name + "0" + number;
            string nameSpace = name + " " + number;
            string name0space = name + " 0" + number;
            foreach (T item in list)
            {
                if (item.Name == fullName || item.Name == name0 || item.Name == nameSpace || item.Name == name0space)
                    return item;
            }
            return null;
        }

    }

    /// <summary>
    /// Allows us to put some meta data into the .x model files
    /// </summary>
    internal class InfoPoint : InfoObject
    {
        private Vector3 _pos;
        public InfoPoint(string name) : base(name) { }

        /// <summary>
        /// CreateMesh returns null only if loading throws. A mesh with the wrong vertex count is
        /// still returned, so this constructor goes on to average however many vertices it has.
        /// </summary>
        public InfoPoint(string name,XFileData xd) : this(name)
        {
            // Mesh, MeshFlags.SystemMemory should be set in the XFileData
            Mesh m = CreateMesh(xd, 3);
            if (m == null)
            {
                throw new ArgumentException("Can't create mesh, or wrong number of verts in infoPoint ");
            }
            ComputePos(m);
            m.SkinInfo.Dispose();
            m.Dispose();
        }

        public Vector3 Pos
        {
            get { return _pos; }
            protected set { _pos = value; }
        }

        /// <summary>
        /// Any exception from Mesh.FromXFile is swallowed and turned into a null return, which both
        /// constructors convert into an ArgumentException. A vertex-count mismatch only raises a
        /// Trace.Assert, and the mesh is returned anyway.
        /// </summary>
        protected Mesh CreateMesh(XFileData xd, int expectedVerts)
        {
            Mesh result = null;
            try
            {
                result = Mesh.FromXFile(Armada.GraphicsDevice, xd, MeshFlags.SystemMemory);
            }
            catch
            {
                // an exception with this particular surrogate object is OK. It just means there is nothing there!
                return null;
            }
            if (result.VertexCount != expectedVerts)
                Trace.Assert(false, "Info object " + Name + " must have " + expectedVerts + " verts");
            return result;
        }

        protected void ComputePos(Mesh m)
        {
            Vector3 result = Vector3.Zero;
            Vector3[] points = GetPointArray(m);
            foreach (Vector3 p in points)
            {
                result += p;
            }
            // The sum is scaled by 1 / vertex count to give the centroid. For example, vertices
            // (0,0,0), (3,0,0) and (0,3,0) give (1,1,0).
            result *= 1.0f/(points.Length);
            Pos = result;
        }

        /// <summary>
        /// Reads the vertex positions out of the mesh
        /// </summary>
        protected Vector3[] GetPointArray(Mesh m)
        {
            // The buffer is locked read-only, VertexCount positions are read at a stride of
            // BytesPerVertex, and the buffer is unlocked before the array is returned.
            DataStream stream = m.LockVertexBuffer(LockFlags.ReadOnly);
            Vector3[] vectors = D3DX.GetVectors(stream, m.VertexCount, m.BytesPerVertex);
            m.UnlockVertexBuffer();
            return vectors;
        }

    }

    internal class InfoVector : InfoPoint
    {
        private Vector3 _dir;

        /// <summary>
        /// This chains to the name-only base constructor, so the mesh is loaded just once, here.
        /// The InfoPoint XFileData constructor is not run.
        /// </summary>
        public InfoVector(string name,XFileData xd) : base(name)
        {
            Name = name;
            // Mesh, MeshFlags.SystemMemory should be set in the XFileData
            Mesh m = CreateMesh(xd, 3);
            if (m == null)
            {
                throw new ArgumentException("Can't create mesh, or wrong number of verts in infoPoint ");
            }
            ComputePosAndDirection(m);
            m.SkinInfo.Dispose();
            m.Dispose();
        }

        public Vector3 Dir
        {
            get { return _dir; }
            protected set { _dir = value; }
        }

        public float Width { get; protected set; }
        public float Length { get; protected set; }

        /// <summary>
        /// Vertices 0 to 2 must exist. The shortest edge is the base: Pos is its midpoint, Width is
        /// its length, and Length is the distance from Pos to the third vertex. Ties go to the
        /// earlier branch. Example: (0,0,0), (2,0,0), (1,5,0) give d01 = 4 and d02 = d12 = 26, so
        /// Pos = (1,0,0), Width = 2, Length = 5, Dir = (0,1,0).
        /// </summary>
        protected void ComputePosAndDirection(Mesh m)
        {
            Vector3[] points = GetPointArray(m);
            Vector3 pointOnOneEnd;
            float dist01_squared = Vector3.DistanceSquared(points[0],points[1]);
            float dist02_squared =  Vector3.DistanceSquared(points[0],points[2]);
            float dist12_squared = Vector3.DistanceSquared(points[1],points[2]);

            if (dist01_squared <= dist02_squared && dist01_squared <= dist12_squared)
            {
                pointOnOneEnd = points[2];
                Pos = (points[0] + points[1])*0.5f;
                Width = (points[0] - points[1]).Length();
                Length = (Pos - points[2]).Length();
            }
            else if (dist02_squared <= dist01_squared && dist02_squared <= dist12_squared)
            {
                pointOnOneEnd = points[1];
                Pos = (points[0] + points[2])*0.5f;
                Width = (points[0] - points[2]).Length();
                Length = (Pos-points[1]).Length();
            }
            else
            {
                pointOnOneEnd = points[0];
                Pos = (points[1] + points[2])*0.5f;
                Width = (points[2] - points[1]).Length();
                Length = (Pos-points[0]).Length();
            }

            // The direction is normalized to unit length, so Dir carries only orientation. The
            // marker's extent along that direction is kept separately in Length.
            Vector3 dir = pointOnOneEnd - Pos;
            dir.Normalize();
            Dir = dir;
        }

    }



}

/*
 * Stores the levels of detail for one model as parallel lists of mesh, squared switch distance,
 * file name and technique, kept in order of decreasing distance. A squared viewer distance selects
 * an entry. Load creates and loads every mesh and takes the bounding box and sphere from the last
 * entry. Named info points and vectors are read once from the last entry's .x file.
 */
using System;
using System.Collections.Generic;
using SlimDX;
using SlimDX.Direct3D9;
using SlimDX.DXGI;

namespace Armada2526.D3DGraphics
{
    class LODSet
    {
        List<MeshWithMaterial> _meshes = new List<MeshWithMaterial>();
        List<float> _distances = new List<float>();
        List<string> _names = new List<string>();
        List<string> _techniques = new List<string>();

        Vector3 _boundingBoxMax, _boundingBoxMin, _boundingBoxSize;
        Vector3 _boundingSphereCentre;
        float _boundingSphereRadius;

        bool infoObjectsLoaded;
        List<InfoPoint> _infoPoints = new List<InfoPoint>();
        List<InfoVector> _infoVectors = new List<InfoVector>();

        public LODSet()
        {
        }

        public int Count { get { return _meshes.Count; } }
        public List<MeshWithMaterial> Meshes { get { return _meshes; } }

        public List<float> Distances { get { return _distances; } }

        public List<string> Names { get { return _names; } }
        public List<string> Techniques { get { return _techniques; } }

        /// <summary>
        /// Shared by all LODs in set
        /// </summary>
        public float SpecularPower { get; private set; }
        /// <summary>
        /// Shared by all LODs in set
        /// </summary>
        public float SpecularPower2 { get; private set; }
        public float ShadowZBias { get; set; }
        public float ShadowSlopeZBias { get; set; }


        public Vector3 BoundingBoxMax { get { return _boundingBoxMax; } protected set { _boundingBoxMax = value; } }
        public Vector3 BoundingBoxMin { get { return _boundingBoxMin; } protected set { _boundingBoxMin = value; } }
        public Vector3 BoundingBoxSize { get { return _boundingBoxSize; } protected set { _boundingBoxSize = value; } }
        public Vector3 BoundingSphereCentre { get { return _boundingSphereCentre; } protected set { _boundingSphereCentre = value; } }
        public float BoundingSphereRadius { get { return _boundingSphereRadius; } protected set { _boundingSphereRadius = value; } }

        public List<InfoPoint> InfoPoints { get { return _infoPoints; } }
        public List<InfoVector> InfoVectors { get { return _infoVectors; } }

        /// <summary>
        /// The distance is squared and inserted before the first smaller entry. For example, adding
        /// 100, then 50, then 200 stores [40000, 10000, 2500]. An equal distance goes after its
        /// existing equals. The mesh slot stays null until Load.
        /// </summary>
        public void Add(string n, float d, string tech)
        {
            float d2 = d * d;
            int i = 0;
            for (i = 0; i < _distances.Count; i++)
                if (d2 > _distances[i])
                    break;

            if (i == _distances.Count)
            {
                _meshes.Add(null);
                _distances.Add(d2);
                _names.Add(n);
                _techniques.Add(tech);
                return;
            }

            _meshes.Insert(i, null);
            _distances.Insert(i, d2);
            _names.Insert(i, n);
            _techniques.Insert(i, tech);
        }

        public void SetSpecular(float spec, float spec2)
        {
            SpecularPower = spec;
            SpecularPower2 = spec2;
        }

        /// <summary>
        /// Returns the first entry whose squared distance is at or below d2. With [40000, 10000,
        /// 2500], d2 = 15000 gives index 1; values under 2500 fall through to the last index. An
        /// empty set returns -1.
        /// </summary>
        public int GetMeshIndexForDistance2(float d2)
        {
            for (int i = 0; i < _distances.Count; i++)
                if (d2 >= _distances[i])
                    return i;

            return _distances.Count - 1;
        }

        /// <summary>
        /// Stops and returns false at the first mesh that fails to load. Bounds come only from the
        /// final entry's vertices.
        /// </summary>
        public bool Load()
        {
            int i;
            bool b;

            for (i = 0; i < _names.Count; i++)
            {
                if(_meshes[i] == null)
                    _meshes[i] = new MeshWithMaterial(_names[i]);
                b = _meshes[i].Load();
                if (!b)
                    return false;
            }

            //find bounding box and sphere
            Mesh m = _meshes[_meshes.Count-1].Mesh.Mesh;
            if (m == null)
                return false;

            // Each vertex's position is read using BytesPerVertex as the stride before the sphere
            // and box are built.
            using (VertexBuffer vb = m.VertexBuffer)
            {
                DataStream ds = vb.Lock(0, 0, LockFlags.None);
                Vector3[] verts = D3DX.GetVectors(ds, m.VertexCount, m.BytesPerVertex);

                BoundingSphere bs = BoundingSphere.FromPoints(verts);
                BoundingSphereRadius = bs.Radius;
                _boundingSphereCentre = bs.Center;

                BoundingBox bb = BoundingBox.FromPoints(verts);
                BoundingBoxSize = bb.Maximum - bb.Minimum;
                BoundingBoxMin = bb.Minimum;
                BoundingBoxMax = bb.Maximum;

                vb.Unlock();
            }        

            return true;
        }

        public void LoadInfoObjects()
        {
            // The flag makes repeated calls do nothing after the first load.
            if (infoObjectsLoaded)
                return;

            LoadInfoObjects(_names[_names.Count-1]);

            infoObjectsLoaded = true;
        }

        public InfoPoint GetInfoPoint(string name, int index)
        {
            return InfoObject.Find(InfoPoints, name, index);
        }
        public InfoVector GetInfoVector(string name, int index)
        {
            return InfoObject.Find(InfoVectors, name, index);
        }

        public void Release()
        {
            // Entries never loaded are still null and are skipped; the lists themselves stay as
            // they are.
            foreach (MeshWithMaterial m in Meshes)
                if (m != null)
                    m.Release();
        }

        #region loading info objects
        /// <summary>
        /// Walks the top-level data objects of the art file and disposes each one after it has been
        /// searched.
        /// </summary>
        protected bool LoadInfoObjects(string fileName)
        {
            XFile xf = new XFile();

            XFileEnumerationObject xeo = xf.CreateEnumerationObject(Armada.GetLastModablePath("Art\\" + fileName), System.Runtime.InteropServices.CharSet.Auto);
            for (int i = 0; i < xeo.ChildCount; i++)
            {
                XFileData xd = xeo.GetChild(i);
                LoadInfoObjects(xd);
                xd.Dispose();
            }

            xeo.Dispose();
            xf.Dispose();
            return true;
        }

        /// <summary>
        /// Only mesh objects whose lower-cased names start with "info" are kept. Non-mesh nodes are
        /// searched recursively, but children of meshes are not.
        /// </summary>
        private void LoadInfoObjects(XFileData xd)
        {
            if (xd.Type == Armada2526.SlimDX.Guids.TemplateMesh)
            {
                string name = xd.Name.ToLower();
                if (name.StartsWith("info"))
                {
                    if (name.StartsWith("infovector"))
                    {
                        // The cut also drops one separator character after the prefix, for example
                        // "InfoVector_Engine" becomes "engine".
                        name = name.Substring(11);
                        InfoVector info = new InfoVector(name, xd);
                        InfoVectors.Add(info);
                        return;
                    }
                    else if (name.StartsWith("infopoint"))
                    {
                        // Likewise "InfoPoint_Gun" becomes "gun".
                        name = name.Substring(10);
                        InfoPoint info = new InfoPoint(name, xd);
                        InfoPoints.Add(info);
                        return;
                    }
                    // A mesh whose name starts with "info" but has neither known prefix triggers
                    // an assertion and is otherwise skipped.
                    System.Diagnostics.Trace.Assert(false, "Unknown info type object " + xd.Name);
                }
            }
            else
            {
                for (int i = 0; i < xd.ChildCount; i++)
                {
                    XFileData xd2 = xd.GetChild(i);
                    LoadInfoObjects(xd2);
                    xd2.Dispose();
                }
            }
        }
        #endregion


    }
}

using SlimDX.Direct3D9;
using SlimDX;

namespace Armada2526.D3DGraphics
{
    /// <summary>
    /// A mesh and the materials to use to draw it.  There is no
    /// guarantee that the materials array will be the same size
    /// as the number of subsets in the mesh, in which case the
    /// 0th material should be used as the default.
    /// </summary>
    class MeshWithMaterial
    {
        string _fileName;
        Material[] _materials;
        MeshRef _meshref;

        public MeshWithMaterial(string fileName)
        {
            FileName = fileName;
        }

        public string FileName
        {
            get { return _fileName; }
            protected set { _fileName = value; }
        }

        public Material[] Materials
        {
            get { return _materials; }
            protected set { _materials = value; }
        }

        public MeshRef Mesh
        {
            get { return _meshref; }
            protected set { _meshref = value; }
        }

        /// <summary>
        /// Loads the mesh from the Art folder. Always returns true.
        /// </summary>
        public bool Load()
        {
            Device getem = Armada.GraphicsDevice;
            ExtendedMaterial[] mat;

            Mesh = Armada.imageManager.LoadMesh("Art\\" + FileName, false, out mat);
            if (mat != null)
            {
                Materials = new Material[mat.Length];
                for (int i = 0; i < Materials.Length; i++)
                {
                    Materials[i] = mat[i].MaterialD3D;
                    // Ambient is copied from diffuse so that the ambient light tints the surface
                    // in its own colour.
                    Materials[i].Ambient = Materials[i].Diffuse;
                }
            }
            else
            {
                // With no materials in the file, one material is used: white diffuse and ambient,
                // with no specular or emissive light.
                Material basicMat = new Material();

                basicMat.Diffuse = new global::SlimDX.Color4(System.Drawing.Color.White);
                basicMat.Ambient = new global::SlimDX.Color4(System.Drawing.Color.White);
                basicMat.Specular = new global::SlimDX.Color4(System.Drawing.Color.Black);
                basicMat.Emissive = new global::SlimDX.Color4(System.Drawing.Color.Black);
                basicMat.Power = 0.0f;

                Materials = new Material[1];
                Materials[0] = basicMat;
            }    

            return true;
        }

        public void Release()
        {
            // Lowers the mesh's reference count. Load must have set Mesh before this is called.
            Mesh.DecRefCount();
        }
    }
}

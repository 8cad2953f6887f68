/*
 * Holds a loaded mesh and, on request, a copy that carries normal, tangent and binormal data.
 * CreateNTBMesh clones Mesh into a five-element layout, computes the tangent frame into a new
 * mesh, and stores that mesh as MeshNTB. DisposeResources releases both meshes along with any skin
 * info they carry.
 */
using SlimDX.Direct3D9;
using SlimDX;

namespace Armada2526.D3DGraphics
{
    class MeshRef : D3DResource
    {
        public MeshRef(string name, bool wf)
        {
            FileName = name;
            WholeFile = wf;
        }
        public Mesh Mesh { get; set; }
        public string FileName { get; private set; }
        public bool WholeFile { get; private set; }

        public bool CreateNTBVersions { get; set; }
        public Mesh MeshNTB { get; private set; }

        public bool CreateNTBMesh(Device dev)
        {
            // Five Float3 elements at offsets 0, 12, 24, 36 and 48 give 60 bytes per vertex; the
            // texture coordinate is declared Float3, not Float2.
            VertexElement[] decl =
				{
						new VertexElement(0, 0, DeclarationType.Float3,DeclarationMethod.Default,DeclarationUsage.Position,0),
                        new VertexElement(0, 12,	DeclarationType.Float3,	DeclarationMethod.Default,	DeclarationUsage.Normal,0),
                        new VertexElement(0, 24, DeclarationType.Float3,DeclarationMethod.Default,DeclarationUsage.TextureCoordinate,0),
                        new VertexElement(0, 36, DeclarationType.Float3,DeclarationMethod.Default,DeclarationUsage.Tangent,0),
                        new VertexElement(0, 48, DeclarationType.Float3,DeclarationMethod.Default,DeclarationUsage.Binormal,0),
						VertexElement.VertexDeclarationEnd
				};
            // Needs Mesh to be loaded; the clone goes to the managed pool.
            Mesh cm = this.Mesh.Clone(dev, MeshFlags.Managed, decl);
            if (cm == null)
                return false;
            // Reads texture coordinate 0 and writes tangent, binormal and normal at usage index 0,
            // returning a new mesh, so the intermediate clone is released right after.
            Mesh m2 = cm.ComputeTangentFrame((int)DeclarationUsage.TextureCoordinate, 0,
                        (int)DeclarationUsage.Tangent, 0,
                        (int)DeclarationUsage.Binormal, 0,
                        (int)DeclarationUsage.Normal, 0,
                        TangentOptions.None, 1f, 1f, 1f);
            if (cm.SkinInfo != null)
                cm.SkinInfo.Dispose();
            cm.Dispose();
            if (m2 == null)
                return false;
            // CreateNTBVersions is set only when both the clone and the tangent computation
            // succeed.
            MeshNTB = m2;
            CreateNTBVersions = true;
            return true;
        }
        /// <summary>
        /// Skin info is released before its mesh, and both properties are nulled, so a second call
        /// does nothing.
        /// </summary>
        public void DisposeResources()
        {
            if (Mesh != null)
            {
                if (Mesh.SkinInfo != null)
                    Mesh.SkinInfo.Dispose();
                Mesh.Dispose();
                Mesh = null;
            }
            if (MeshNTB != null)
            {
                if (MeshNTB.SkinInfo != null)
                    MeshNTB.SkinInfo.Dispose();
                MeshNTB.Dispose();
                MeshNTB = null;
            }
        }
    }
}

/*
 * Builds a textured unit sphere once into a pair of default-pool vertex and index buffers, and
 * draws it scaled to 10000 around the camera as a backdrop. Create builds the mesh with 40
 * latitude rings, registers it with the image manager and loads the texture. Render then sets
 * texture-only, depth-free states, places the mesh on the camera, draws it and resets texture
 * wrapping. The static mesh, tex and refCount are shared by every caller: each Create should be
 * paired with a ReleaseResources, and only the call that brings the count back to zero frees the
 * texture and buffers. Render reads mesh and tex, so Create must have run first.
 */
using System;
using SlimDX;
using SlimDX.Direct3D9;
using Armada2526.D3DGraphics;
using Armada2526.SlimDX;

namespace Armada2526.Battle.Graphix {
    /// <summary>
    /// skydome is a unit sphere of triangles, scaled up and centred on the camera when drawn.
    /// it is a static graphic, a singleton which is addressed thru the static methods of create, releaseresources, and render.
    /// Since there will only be one instance of the skydome no per-instance graphics stuff
    /// is requred only static.
    /// </summary>
    class SkyDome {

        /// <summary>
        /// Unit radius; Render supplies the real size through its scaling matrix.
        /// </summary>
        const float Radius = 1.0f;

        /// <summary>
        /// Counts Create calls not yet matched by a ReleaseResources.
        /// </summary>
        static int refCount = 0;
        private static object lockMe = new object();
        /// <summary>
        /// Mesh for one ring count. Ring n (1 to numRings-1) holds 4n vertices up to the middle
        /// ring and 4(numRings-n) after it, plus one seam vertex, so rings gain four vertices per
        /// step toward the middle and lose four per step after it.
        /// </summary>
        class LodDetails: BufferPairRef {

            public int numVerts;
            public int numTris;  
            public int numRings; // number of bands of latitude.

            /// <summary>
            /// Builds the buffers immediately through Create.
            /// </summary>
            public LodDetails(int nr) : base(Pool.Default) {
                this.numRings = nr;
                Create();
            }

            #region Vertices
            public override void Create() {

                // Two poles, the ring vertices and one seam vertex per ring. For 40 rings, rings
                // 1-20 hold 4+8+...+80 = 840 and rings 21-39 hold 76+...+4 = 760; adding 39 seam
                // vertices and 2 poles gives 1641, which must stay within the 65536 vertices that
                // 16-bit indices can address.
                this.numVerts = 2 + numRings * numRings + numRings - 1;
                // Ring pair n, n+1 in the growing half gets 8n+4 triangles, and in the shrinking
                // half 8k-4 with k = numRings-n, plus 4 at each pole; for 40 rings that is
                // 4+1596+1596+4 = 3200 = 2*40*40.
                this.numTris = 2 * numRings * numRings;
                int numIndices = numTris * 3;

                // The index buffer uses 16-bit indices, hence two bytes per index.
                IndexBuffer ib = new IndexBuffer(DX3D.Device,numIndices*2,Usage.None, Pool.Default, true);
                VertexBuffer vb = new VertexBuffer(DX3D.Device, numVerts * CustomVertex.PositionNormalTextured.Size, Usage.None,
                   CustomVertex.PositionNormalTextured.Format, Pool.Default);
                IB = ib;
                VB = vb;
                // Offset 0 and size 0 lock the whole buffer. Vertices must be written in the order
                // the index code below assumes: north pole, then rings 1 to numRings-1 each ending
                // with its seam vertex, then the south pole.
                DataStream ds = vb.Lock(0, 0, LockFlags.None);
                CustomVertex.PositionNormalTextured v; // we'll build one vertex at a time in here then write to the VB.
                Vector3 pos = Vector3.Zero;
                float tu = 0.0f;
                float tv = 0.0f;
                // north pole.
                pos = new Vector3(0.0f, 0.0f, -1f);
                Vector3 norm = pos; norm.Normalize();
                v = new CustomVertex.PositionNormalTextured(pos, norm, tu, tv);
                ds.Write<CustomVertex.PositionNormalTextured>(v);
                // the Rings
                int n;
                // The base latitude step is pi/numRings; theta_y_step is a separate small offset
                // taken from this constant and split into halfway*(halfway-1)/2 shares (190 shares
                // for 40 rings).
                double theta_y_step = 2.8274333882308138831827756707618 / (double)(numRings);
                int halfway = numRings / 2;
                theta_y_step = theta_y_step / (halfway * (halfway - 1) / 2);
                for (n = 1; n < numRings; ++n) {
                    double angle = (double)(n) * Math.PI / (double)numRings;
                    // Rings before the middle move toward the north pole by (halfway-n) steps and
                    // rings after it move toward the south pole by (n-halfway) steps; the middle
                    // ring stays put. With 40 rings, rings 1 and 39 move 19 steps each and rings
                    // 19 and 21 move one step.
                    if (n < halfway) {
                        angle -= (halfway - n) * theta_y_step;
                    }
                    else if (n > halfway) {
                        angle += (n - halfway) * theta_y_step;
                    }
                    double xy_radius = Radius * Math.Sin(angle); // same angleas sin xy as cos z.

                    // Z runs from -Radius at angle 0 to +Radius at angle pi, so the rings are
                    // written from north to south.
                    pos.Z = (float)(-Radius * Math.Cos(angle));

                    // With 40 rings, ring 3 has 12 vertices, ring 20 has 80 and ring 37 has 12.
                    int vertCount = n <= numRings / 2
                        ? n * 4
                        : (numRings - n) * 4;
                    // tv follows latitude, from 0 at the north pole to 1 at the south pole.
                    tv = (float)(angle / Math.PI);
                    for (int j = 0; j < vertCount; ++j) {
                        // project the xy_radius onto a circle.
                        double theta_x = 2.0 * Math.PI * j / vertCount;

                        pos.X = (float)(Math.Cos(theta_x) * xy_radius);
                        pos.Y = (float)(Math.Sin(theta_x) * xy_radius);
                        // tu runs from 0 up to (vertCount-1)/vertCount around the ring.
                        tu = (float)j / (float)vertCount;
                        norm = pos; norm.Normalize();
                        v = new CustomVertex.PositionNormalTextured(pos, norm, tu, tv);
                        ds.Write<CustomVertex.PositionNormalTextured>(v);
                    }
                    // The seam vertex repeats the j = 0 position with tu 1.0, so the last segment
                    // of the ring maps to the end of the texture instead of running back to 0.
                    pos.X = (float)xy_radius;
                    pos.Y = 0.0f;
                    norm = pos; norm.Normalize();
                    v = new CustomVertex.PositionNormalTextured(pos, norm, 1.0f, tv);
                    ds.Write<CustomVertex.PositionNormalTextured>(v);
                }
                tu = 0.0f;
                tv = 1.0f;
                // South pole: the last vertex, tv 1.
                pos = new Vector3(0.0f, 0.0f, 1.0f);
                norm = pos; norm.Normalize();
                v = new CustomVertex.PositionNormalTextured(pos, norm, tu, tv);
                ds.Write<CustomVertex.PositionNormalTextured>(v);
                vb.Unlock();
                // indices...
                ushort vert1 = 0;
                ushort vert2 = 0;
                ushort vert3 = 0;
                DataStream ids = ib.Lock(0, 0, LockFlags.None);
                // North cap: four triangles fan from the pole (index 0) to ring 1 at indices 1-5;
                // the last one uses seam vertex 5.
                vert1 = 0;
                vert2 = 1;
                vert3 = 2;
                ids.Write<ushort>(vert1);
                ids.Write<ushort>(vert2);
                ids.Write<ushort>(vert3);
                ++vert2;
                ++vert3;
                ids.Write<ushort>(vert1);
                ids.Write<ushort>(vert2);
                ids.Write<ushort>(vert3);
                ++vert2;
                ++vert3;
                ids.Write<ushort>(vert1);
                ids.Write<ushort>(vert2);
                ids.Write<ushort>(vert3);
                ++vert2;
                ++vert3;
                ids.Write<ushort>(vert1);
                ids.Write<ushort>(vert2);
                ids.Write<ushort>(vert3);

                // currRing is the first index of the ring being stitched from and startOfRing is
                // the first index of the next ring. Ring 1 starts at 1 and ring 2 at 6, because
                // ring 1 holds 4 + 1 vertices.
                int currRing = 1;
                int startOfRing = 1 + 5;
                // Growing half: stitches ring n to ring n+1. Here prevVertCount counts ring n
                // (4n+1) and thisVertCount counts ring n+1 (4n+5), seam included.
                for (n = 1; n < numRings / 2; ++n) {
                    int prevVertCount = n * 4 + 1;
                    int thisVertCount = prevVertCount + 4;
                    int prevRingStart = startOfRing;
                    for (int j = 0; j < prevVertCount - 1; ++j) {
                        // Before the first segment, one triangle joins ring n's seam vertex to the
                        // last two vertices of ring n+1, closing the wedge at the seam; for n = 1
                        // this is (5, 13, 14).
                        if (j == 0) {
                            vert1 = (ushort)(prevVertCount + currRing - 1);
                            vert2 = (ushort)(prevRingStart + thisVertCount - 2);
                            vert3 = (ushort)(prevRingStart + thisVertCount - 1);
                            ids.Write<ushort>(vert1);
                            ids.Write<ushort>(vert2);
                            ids.Write<ushort>(vert3);
                        }
                        // Each segment of ring n gets one triangle toward ring n+1 and one back to
                        // ring n's next vertex, and prevRingStart advances by one.
                        vert1 = (ushort)(j + currRing);
                        vert2 = (ushort)prevRingStart;
                        vert3 = (ushort)(prevRingStart + 1);
                        ids.Write<ushort>(vert1);
                        ids.Write<ushort>(vert2);
                        ids.Write<ushort>(vert3);
                        // Ring n+1 has four more vertices, one per quarter, so at j = n, 2n and 3n
                        // an extra triangle takes in the extra vertex. With the seam triangle that
                        // gives 1 + 8n + 3 = 8n+4 triangles for the pair.
                        if (j != 0 && j % n == 0) {
                            vert2 = vert3;
                            vert3 = (ushort)(prevRingStart + 2);
                            ids.Write<ushort>(vert1);
                            ids.Write<ushort>(vert2);
                            ids.Write<ushort>(vert3);
                            ++prevRingStart;
                        }
                        vert2 = vert3;
                        vert3 = (ushort)(j + 1 + currRing);
                        ids.Write<ushort>(vert1);
                        ids.Write<ushort>(vert2);
                        ids.Write<ushort>(vert3);
                        ++prevRingStart;
                    }
                    // Ring n+1 becomes the ring stitched from.
                    currRing = startOfRing;
                    startOfRing = startOfRing + thisVertCount;
                }

                // Shrinking half, continuing from n = numRings/2: ring n has 4k+1 vertices (k =
                // skipVerts = numRings-n) and ring n+1 has 4k-3.
                for (; n < numRings - 1; ++n) {
                    int skipVerts = numRings - n;
                    int prevVertCount = (numRings - n) * 4 + 1;
                    int thisVertCount = prevVertCount - 4;
                    int prevRingStart = startOfRing;
                    for (int j = 0; j < prevVertCount - 1; ++j) {
                        // Where j is not a multiple of k, an extra triangle spans two vertices of
                        // the smaller ring. It is skipped at j = 0, k, 2k and 3k, so the smaller
                        // ring advances 4k-4 times and the pair gets 8k-4 triangles; for k = 2,
                        // only j = 1, 3, 5 and 7 add the extra triangle.
                        if (j % skipVerts != 0) {
                            vert1 = (ushort)(j + currRing);
                            vert2 = (ushort)prevRingStart;
                            vert3 = (ushort)(prevRingStart + 1);
                            ids.Write<ushort>(vert1);
                            ids.Write<ushort>(vert2);
                            ids.Write<ushort>(vert3);
                            prevRingStart++;
                        }
                        vert1 = (ushort)(j + currRing);
                        vert2 = (ushort)prevRingStart;
                        vert3 = (ushort)(j + 1 + currRing);
                        ids.Write<ushort>(vert1);
                        ids.Write<ushort>(vert2);
                        ids.Write<ushort>(vert3);
                    }
                    currRing = startOfRing;
                    startOfRing = startOfRing + thisVertCount;
                   
                }
                // South cap: after the loop currRing is the last ring (4 + 1 vertices) and
                // startOfRing has moved past it onto the south pole, so four triangles fan from
                // that ring to the pole.
                vert1 = (ushort)currRing;
                vert2 = (ushort)startOfRing;
                vert3 = (ushort)(currRing + 1);
                ids.Write<ushort>(vert1);
                ids.Write<ushort>(vert2);
                ids.Write<ushort>(vert3);
                ++vert1;
                ++vert3;
                ids.Write<ushort>(vert1);
                ids.Write<ushort>(vert2);
                ids.Write<ushort>(vert3);
                ++vert1;
                ++vert3;
                ids.Write<ushort>(vert1);
                ids.Write<ushort>(vert2);
                ids.Write<ushort>(vert3);
                ++vert1;
                ++vert3;
                ids.Write<ushort>(vert1);
                ids.Write<ushort>(vert2);
                ids.Write<ushort>(vert3);
                ib.Unlock();
            }
            #endregion
        }
        /// <summary>
        /// Shared by every caller and replaced on each Create.
        /// </summary>
        static LodDetails mesh;
        static TextureRef tex = null;

        /// <summary>
        /// Each call raises the count, builds a new 40-ring mesh, registers it with the image
        /// manager and loads the named texture into tex.
        /// </summary>
        public static void Create(string textureName) {
            refCount++;
            mesh = new LodDetails(40);
            Battle.ImageManager.RegisterBuffer(mesh);
            tex = Battle.ImageManager.LoadTexture(textureName);
        }

        /// <summary>
        /// Only the call that matches the last outstanding Create frees the texture and buffers;
        /// earlier calls just lower the count.
        /// </summary>
        public static void ReleaseResources() {
            refCount--;
            if (refCount != 0) { // dont release the graphix while it is still in use
                return;
            }
            tex.DecRefCount();
            Battle.ImageManager.ReleaseBuffer(mesh);
        }
        

        /// <summary>
        /// Draws the dome centred on the camera. The states set here stay set afterwards, except
        /// Wrap0.
        /// </summary>
        public static void Render(Camera cam) {
            SetRenderStates();
            Device d = DX3D.Device;
            // Exceptions thrown in this block are caught and ignored, so the RestoreRenderState
            // call after it still runs.
            try {
                // Rotating pi/2 about X moves the pole axis from Z onto Y. With SlimDX row
                // vectors, the product applies the rotation first, then scales to radius 10000,
                // then translates to the camera, so the camera always sits at the centre.
                Matrix Rotation = Matrix.RotationX((float)Math.PI / 2.0f);
                float Scale = 10000f;
                Matrix Scaling = Matrix.Scaling(Scale, Scale, Scale);
                Matrix Pos = Matrix.Translation(cam.Pos.X,cam.Pos.Y,cam.Pos.Z);
                Matrix World = Rotation * Scaling * Pos;
                //world matrix is translated to camP
                d.SetTransform(TransformState.World, World);

                d.Indices = mesh.IB;
                d.SetStreamSource(0, mesh.VB, 0, CustomVertex.PositionNormalTextured.Size);
                // Draws all numVerts vertices as numTris triangles, starting at index 0.
                d.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, //minvert,NumVertices, 
                    mesh.numVerts, 0, mesh.numTris);
            }
            catch (Exception) {
            }
            RestoreRenderState();
        }
        private static void SetRenderStates() {
            Device d = DX3D.Device;

            // Colour comes straight from the texture; with lighting switched off below, the
            // normals stored in the vertices have no effect.
            d.SetTextureStageState(0, TextureStage.ColorOperation, (int)TextureOperation.SelectArg1);
            d.SetTextureStageState(0, TextureStage.ColorArg1, (int)TextureArgument.Texture);

            d.SetRenderState(RenderState.AlphaBlendEnable, false);
            // Triangles wound counterclockwise on screen are culled.
            d.SetRenderState(RenderState.CullMode, (int)Cull.Counterclockwise);
            // No depth test and no depth write, so the dome never hides anything drawn after it.
            d.SetRenderState(RenderState.ZEnable, false);
            d.SetRenderState(RenderState.ZWriteEnable, false);
            d.SetRenderState(RenderState.AlphaTestEnable, false);
            

            d.VertexFormat = CustomVertex.PositionNormalTextured.Format;
            d.SetTexture(0, tex.Texture);

            d.SetRenderState(RenderState.Lighting, false);
            // Turns on texture coordinate wrapping in every direction for stage 0 while the dome
            // is drawn.
            d.SetRenderState(RenderState.Wrap0, (int)TextureWrapping.All);

        }

        /// <summary>
        /// Only Wrap0 is reset; the other states set by SetRenderStates stay in place.
        /// </summary>
        private static void RestoreRenderState() {
            Device d = DX3D.Device;
            d.SetRenderState(RenderState.Wrap0, (int)TextureWrapping.None);
        }

    }
}

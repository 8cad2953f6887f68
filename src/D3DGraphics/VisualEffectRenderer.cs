/*
 * Batches visual effects for drawing by grouping them into buckets whose members share vertex
 * layout and render states. Add puts an effect in the first bucket that accepts it or opens a new
 * one; each bucket owns dynamic system-memory vertex and index buffers, and Render fills them from
 * its effects and issues one indexed draw per full batch. Update advances every effect and drops
 * finished ones; Remove and the RemoveAll overloads dispose emptied buckets, whereas ClearItems
 * keeps them for reuse. Enumerating yields each effect, bucket by bucket in insertion order.
 */
using System;
using System.Collections.Generic;
using SlimDX;
using SlimDX.Direct3D9;
using Armada2526.CoreTypes;
using static Armada2526.SlimDX.CustomVertex;
using Armada2526.CampaignUI;
using Armada2526.SlimDX;
using Cydato;

using Armada2526.CoreGame;
using Armada2526.SharedUI;
using Armada2526.Battle.UI;

namespace Armada2526.D3DGraphics
{
    class VisualEffectRenderer : IDisposable, System.Collections.IEnumerable
    {
        #region Declarations and Nested Classes

        /// <summary>
        /// Vertex capacity of one batch; indices are 16-bit and vertex offsets are passed as
        /// ushort, so this must stay within that range.
        /// </summary>
        public const int MAX_VERTS = 2000;
        /// <summary>
        /// Twice the vertex count, which covers quads at 1.5 indices per vertex: 2000 vertices hold
        /// 500 quads needing 3000 indices.
        /// </summary>
        public const int MAX_INDICES = MAX_VERTS * 2;

        #region Internal helper class

        /// <summary>
        /// One batch of effects, all drawn with the first member's render states.
        /// </summary>
        protected class RenderBucker : IDisposable, System.Collections.IEnumerable
        {
            private Device dev;
            private VertexBuffer vb;
            private int numVerts;

            private IndexBuffer ib;
            private int numIndices;

            private PrimitiveType primType;
            private Type vertexType;
            private VertexFormat vertFormat;

            private int vbStride;

            private bool disposed;

            private LinkedList<IVisualEffect> items = new LinkedList<IVisualEffect>();

            /// <summary>
            /// The first effect is stored before the buffers are made, and its vertex type sets
            /// buffer size and stride: a 20-byte vertex would give 40000 bytes for 2000 vertices.
            /// If creation throws, both buffers are left null.
            /// </summary>
            internal RenderBucker(Device d, IVisualEffect v)
            {
                numVerts = MAX_VERTS;
                numIndices = MAX_INDICES;

                dev = d;
                Add(v);

                try
                {
                    int size = System.Runtime.InteropServices.Marshal.SizeOf(v.VertexType) * numVerts;
                    vb = new VertexBuffer(dev, size, Usage.WriteOnly | Usage.Dynamic, v.VertexFormat, Pool.SystemMemory);

                    // The final true selects 16-bit indices, matching the ushort values effects
                    // write.
                    ib = new IndexBuffer(dev, numIndices * sizeof(short), Usage.WriteOnly | Usage.Dynamic, Pool.SystemMemory, true);
                    vbStride = System.Runtime.InteropServices.Marshal.SizeOf(v.VertexType);
                }
                catch
                {
                    ib = null; vb = null;
                }

                primType = v.PrimitiveType;
                vertexType = v.VertexType;
                vertFormat = v.VertexFormat;
            }

            public int Count { get { return items.Count; } }

            /// <summary>
            /// An empty bucket, as left by ClearItems, matches on vertex type, format and primitive
            /// type; otherwise the first member decides through SharesRenderState.
            /// </summary>
            internal bool CanHandleEffect(IVisualEffect v)
            {
                if (items.Count == 0) return v.VertexType == vertexType && v.VertexFormat == vertFormat && v.PrimitiveType == primType;
                return items.First.Value.SharesRenderState(v);
            }

            internal void Add(IVisualEffect v) { items.AddLast(v); }
            internal void Remove(IVisualEffect v) { items.Remove(v); }
            internal void RemoveAll() { items.Clear(); }

            /// <summary>
            /// Matches are collected first because removing from the linked list during foreach
            /// would invalidate the enumerator.
            /// </summary>
            internal void RemoveAll(System.Predicate<IVisualEffect> pred)
            {
                List<IVisualEffect> l = new List<IVisualEffect>();
                foreach (IVisualEffect v in items)
                {
                    if (pred(v)) l.Add(v);
                }

                foreach(IVisualEffect v in l)
                {
                    items.Remove(v);
                }
            }

            internal bool Contains(IVisualEffect v) { return items.Contains(v); }

            /// <summary>
            /// Only the first effect sets states, so every member must share them. Both buffers are
            /// locked whole with Discard for each batch.
            /// </summary>
            internal void Render()
            {
                if (items.Count == 0) return;

                dev.SetTransform(TransformState.World, Matrix.Identity);

                items.First.Value.SetRenderStates(dev);

                DataStream vertexStream = vb.Lock(0, 0, LockFlags.Discard);
                DataStream indexStream = ib.Lock(0, 0, LockFlags.Discard);


                int ni = 0, nv = 0;
                foreach (IVisualEffect v in items)
                {
                    // Flush before an effect that would overflow either buffer. With 2000
                    // vertices, the 500th quad brings nv to exactly 2000 and still fits; the 501st
                    // triggers a draw and restarts both counts at 0.
                    if (ni + v.NumIndices > numIndices || nv + v.NumVertices > numVerts)
                    {
                        ib.Unlock();
                        vb.Unlock();
                        RenderBuffers(nv, ni);
                        vertexStream = vb.Lock(0, 0, LockFlags.Discard);
                        indexStream = ib.Lock(0, 0, LockFlags.Discard);
                        ni = nv = 0;
                    }

                        // Passing nv makes each effect's indices point at its own vertices within
                        // the current batch.
                        v.WriteGeometry(indexStream, vertexStream, (ushort)nv);
                        ni += v.NumIndices;
                        nv += v.NumVertices;
  
                }
            
                ib.Unlock();
                vb.Unlock();
            
                // Skips the draw when no effect was written since the last flush.
                if(ni != 0)
                    RenderBuffers(nv, ni);
            }

            /// <summary>
            /// All effects advance before any is removed; removal walks the nodes by hand, taking
            /// Next before removing the current node.
            /// </summary>
            internal void Update(float time)
            {
                foreach (IVisualEffect v in items)
                {
                    v.Update(time);
                }

                LinkedListNode<IVisualEffect> cur = items.First;

                while (cur != null)
                {
                    if (cur.Value.Finished)
                    {
                        LinkedListNode<IVisualEffect> old = cur;
                        cur = cur.Next;
                        items.Remove(old);
                    }
                    else
                    {
                        cur = cur.Next;
                    }
                }
            }

            internal IVisualEffect Find(System.Predicate<IVisualEffect> match)
            {
                foreach (IVisualEffect v in items)
                {
                    if (match(v)) return v;
                }

                return null;
            }

            /// <summary>
            /// The primitive count follows from the index count, e.g. 3000 indices make 1000
            /// triangles; types other than triangle and line lists draw zero primitives.
            /// </summary>
            private void RenderBuffers(int nv, int ni)
            {
                int numPrims = 0;
                switch (primType)
                {
                    case PrimitiveType.TriangleList:
                        numPrims = ni / 3;
                        break;
                    case PrimitiveType.LineList:
                        numPrims = ni / 2;
                        break;
                }
                dev.Indices = ib;
                dev.SetStreamSource(0, vb, 0, vbStride);
                dev.DrawIndexedPrimitives(primType, 0, 0, nv, 0, numPrims);
            }

            public void Dispose()
            {
                Dispose(true);
            }

            ~RenderBucker()
            {
                Dispose(false);
            }

            /// <summary>
            /// Buffers and items are released only on the explicit Dispose path; the finalizer path
            /// just marks the bucket disposed.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (disposed) return;

                if (disposing)
                {
                    vb.Dispose(); ib.Dispose();
                    items.Clear();

                    GC.SuppressFinalize(this);
                }

                disposed = true;
            }

            #region IEnumerable Members

            public System.Collections.IEnumerator GetEnumerator()
            {
                foreach (IVisualEffect v in items)
                {
                    yield return v;
                }
            }

            #endregion
        }
        #endregion //Internal helper class
        #endregion //Declarations and Nested Classes

        #region Constructors and Destructors

        private bool disposed;
        private Device dev;
        private LinkedList<RenderBucker> buckets = new LinkedList<RenderBucker>();

        public VisualEffectRenderer(Device d)
        {
            dev = d;
        }

        #region Destruction

        public void Dispose()
        {
            Dispose(true);
        }

        ~VisualEffectRenderer()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposed) return;

            if (disposing)
            {
                foreach (RenderBucker b in buckets)
                {
                    b.Dispose();
                }

                GC.SuppressFinalize(this);
            }

            disposed = true;
        }
        #endregion //Destruction
        #endregion //Constructors and Destructors

        #region Methods

        #region Add and Remove

        public void Add(IVisualEffect v)
        {
            // added stays true while no existing bucket has taken the effect, meaning a new bucket
            // is needed.
            bool added = true;
            foreach (RenderBucker b in buckets)
            {
                if (b.CanHandleEffect(v))
                {
                    b.Add(v);
                    added = false;
                    break;
                }
            }

            if (added)
            {
                buckets.AddLast(new RenderBucker(dev, v));
            }
        }

        public void Remove(IVisualEffect v)
        {
            foreach (RenderBucker b in buckets)
            {
                if (b.Contains(v))
                {
                    b.Remove(v);
                    if (b.Count == 0)
                    {
                        buckets.Remove(b);
                        b.Dispose();
                    }
                    // Leaves the loop right after the bucket list may have changed, so enumeration
                    // doesn't resume; only the first bucket holding the effect is touched.
                    break;
                }
            }
        }

        public void RemoveAll()
        {
            foreach (RenderBucker b in buckets)
            {
                b.RemoveAll();
                b.Dispose();
            }
            buckets.Clear();
        }

        public void RemoveAll(System.Predicate<IVisualEffect> pred)
        {
            // Empty buckets are gathered and removed after the loop, since removing them inside it
            // would break the enumeration.
            List<RenderBucker> empties = null;
            foreach (RenderBucker b in buckets)
            {
                b.RemoveAll(pred);
                if (b.Count == 0)
                {
                    if (empties == null) empties = new List<RenderBucker>();
                    empties.Add(b);
                }
            }
            if (empties != null)
            {
                foreach (RenderBucker b in empties)
                {
                    b.Dispose();
                    buckets.Remove(b);
                }
            }
        }


        /// <summary>
        /// Doesn't clear Renderers, just the items to be drawn with them
        /// </summary>
        public void ClearItems()
        {
            // Emptied buckets keep their buffers and take new effects through the type and format
            // check in CanHandleEffect.
            foreach (RenderBucker b in buckets)
            {
                b.RemoveAll();
            }
        }
        #endregion //Add and Remove

        public bool Contains(IVisualEffect v)
        {
            foreach (RenderBucker b in buckets)
            {
                if (b.Contains(v)) return true;
            }
            return false;
        }

        public void Render()
        {
            foreach (RenderBucker r in buckets)
            {
                r.Render();
            }
        }

        public void Update(float time)
        {
            foreach (RenderBucker r in buckets)
            {
                r.Update(time);
            }
        }

        /// <summary>
        /// Returns the first match in bucket order, or null.
        /// </summary>
        public IVisualEffect Find(System.Predicate<IVisualEffect> match)
        {
            IVisualEffect v;
            foreach (RenderBucker b in buckets)
            {
                v = b.Find(match);
                if (v != null)
                {
                    return v;
                }
            }

            return null;
        }


        #endregion //Methods

        #region IEnumerable Members

        public System.Collections.IEnumerator GetEnumerator()
        {
            foreach (RenderBucker b in buckets)
            {
                foreach (IVisualEffect v in b)
                {
                    yield return v;
                }
            }
        }

        #endregion
    }
}

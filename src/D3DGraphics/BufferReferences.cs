/*
 * Wraps Direct3D 9 buffers and textures in reference objects derived from D3DResource so they can
 * be released and rebuilt. Create builds the underlying resource in the stored Pool.
 * DisposeResource releases it and nulls the handle. Resource exposes it as a plain SlimDX
 * Resource. Vertex, index and paired subclasses each own their buffers, and DynamicVBRef keeps its
 * size and format so Create can run again after a release.
 */
using System;
using System.IO;

using SlimDX;
using SlimDX.Direct3D9;

namespace Armada2526.D3DGraphics
{
    abstract class DXBufferRef : D3DResource
    {
        public abstract Resource Resource { get; }
        public abstract void Create();
        public abstract void DisposeResource();
        public DXBufferRef(Pool pool)
        {
            // The pool is stored so that every later Create allocates in that same pool.
            Pool = pool;
        }
    }
    abstract class VertexBufferRef : DXBufferRef
    {
        public VertexBufferRef(Pool p)
            : base(p)
        { }
        public VertexBuffer Buffer { get; protected set; }
		public override Resource Resource { get { return Buffer; } }
		public override void DisposeResource()
		{
			if(this.Buffer != null)
				this.Buffer.Dispose();
			this.Buffer = null;
		}
    }
    abstract class IndexBufferRef : DXBufferRef
    {
        public IndexBufferRef(Pool p)
            : base(p)
        { }
        public IndexBuffer Buffer { get; protected set; }
		public override Resource Resource { get { return Buffer; } }
		public override void DisposeResource()
		{
			// Like the other buffer refs, calling this when nothing is
			// held does nothing.
			if(this.Buffer != null)
				this.Buffer.Dispose();
			this.Buffer = null;
		}
    }
    abstract class BufferPairRef : DXBufferRef
    {
        public BufferPairRef(Pool p)
            : base(p)
        { }
        public IndexBuffer IB { get; protected set; }
        public VertexBuffer VB { get; protected set; }
		/// <summary>
		/// A pair reports only its vertex buffer through Resource; the index buffer is reachable
		/// only through IB.
		/// </summary>
		public override Resource Resource { get { return VB; } }
		public override void DisposeResource()
		{
			// Each buffer is checked on its own, so a pair with only one buffer allocated is still
			// released.
			if(this.VB != null)
				this.VB.Dispose();
			if(this.IB != null)
				this.IB.Dispose();
			this.VB = null;
			this.IB = null;
		}
    }
    class DynamicVBRef : VertexBufferRef
    {
        int numBytes;
        VertexFormat vf;
        /// <summary>
        /// Allocates at once, and keeps the byte count and format so Create can rebuild a buffer in
        /// the default pool, which Direct3D 9 loses on a device reset.
        /// </summary>
        public DynamicVBRef(int totalBytes, VertexFormat format)
            : base(Pool.Default)
        {
            numBytes = totalBytes;
            vf = format;
            this.Create();
        }
        public override void Create()
        {
            // Create assigns a new buffer over Buffer, so the old one is released with
            // DisposeResource before calling it again.
            Buffer = new VertexBuffer(Armada.GraphicsDevice, numBytes, Usage.Dynamic, vf, Pool);
        }
    }
    /// <summary>
    /// Always uses Pool.Default, and exposes its texture through ITextureRef as BaseTexture.
    /// </summary>
    abstract class CreatedTextureRef : DXBufferRef, ITextureRef
    {
        public CreatedTextureRef()
            : base(Pool.Default)
        { }
        public BaseTexture Texture { get; protected set; }
        public BaseTexture BaseTexture { get { return Texture; } }
    }
}

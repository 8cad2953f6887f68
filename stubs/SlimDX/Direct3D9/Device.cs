// Stand-in for SlimDX (Direct3D 9 wrapper): Direct3D, Device and its presentation settings; draws nothing, keeps the state it is given.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace SlimDX.Direct3D9
{
	public enum DeviceType { Hardware = 1, Reference = 2 }

	[Flags]
	public enum CreateFlags { None = 0, SoftwareVertexProcessing = 0x20, HardwareVertexProcessing = 0x40, MixedVertexProcessing = 0x80 }

	public enum SwapEffect { Discard = 1, Flip = 2, Copy = 3 }

	public class PresentParameters
	{
		public int BackBufferWidth;
		public int BackBufferHeight;
		public Format BackBufferFormat = Format.X8R8G8B8;
		public int BackBufferCount = 1;
		public bool Windowed = true;
		public IntPtr DeviceWindowHandle;
		public SwapEffect SwapEffect = SwapEffect.Discard;
		public bool EnableAutoDepthStencil = true;
		public Format AutoDepthStencilFormat = Format.D24S8;
		public MultisampleType Multisample = MultisampleType.None;
	}

	/// <summary>The result codes of Device.TestCooperativeLevel.</summary>
	public static class ResultCode
	{
		public static Result Success { get { return Result.Ok; } }
		public static Result DeviceLost { get { return new Result( unchecked( (int)0x88760868 ) ); } }
		public static Result DeviceNotReset { get { return new Result( unchecked( (int)0x88760869 ) ); } }
	}

	public class Direct3D : ComObject
	{
	}

	public class Device : ComObject
	{
		readonly Dictionary<RenderState, int> renderStates = new Dictionary<RenderState, int>();
		readonly Dictionary<int, int> textureStageStates = new Dictionary<int, int>();
		readonly Dictionary<int, int> samplerStates = new Dictionary<int, int>();
		readonly Dictionary<TransformState, Matrix> transforms = new Dictionary<TransformState, Matrix>();
		readonly Dictionary<int, BaseTexture> textures = new Dictionary<int, BaseTexture>();
		readonly Dictionary<int, Light> lights = new Dictionary<int, Light>();
		readonly Dictionary<int, bool> lightEnabled = new Dictionary<int, bool>();
		readonly Dictionary<int, Surface> renderTargets = new Dictionary<int, Surface>();
		readonly Dictionary<int, VertexBuffer> streams = new Dictionary<int, VertexBuffer>();
		bool inScene;
		Surface backBuffer, autoDepthStencil;

		/// <summary>
		/// adapter, deviceType, controlHandle and createFlags are ignored, so no adapter or vertex
		/// processing mode is ever refused, as Direct3D 9 refuses one it cannot provide.
		/// </summary>
		public Device( Direct3D direct3D, int adapter, DeviceType deviceType, IntPtr controlHandle, CreateFlags createFlags, params PresentParameters[] presentParameters )
		{
			Direct3D = direct3D;
			Reset( presentParameters );
		}

		public Direct3D Direct3D { get; private set; }
		public PresentParameters PresentParameters { get; private set; }
		public Viewport Viewport { get; set; }
		public VertexFormat VertexFormat { get; set; }
		public VertexDeclaration VertexDeclaration { get; set; }
		public IndexBuffer Indices { get; set; }
		public Material Material { get; set; }
		public Surface DepthStencilSurface { get; set; }
		public bool SoftwareVertexProcessing { get; set; }

		/// <summary>Makes the back buffer, depth buffer and viewport anew for the given settings.</summary>
		public Result Reset( params PresentParameters[] presentParameters )
		{
			PresentParameters = presentParameters[0];
			// A width or height of 0 gives a 1-pixel buffer here; Direct3D 9 in windowed mode
			// takes 0 to mean the size of the window's client area.
			int w = Math.Max( 1, PresentParameters.BackBufferWidth ), h = Math.Max( 1, PresentParameters.BackBufferHeight );
			// Render, stage and sampler states, transforms, textures and lights outlive a Reset
			// here, while Direct3D 9 sets the device state back to its defaults.
			ReleaseOwnSurfaces();
			renderTargets.Clear();
			backBuffer = new Surface( this, w, h, PresentParameters.BackBufferFormat, Usage.RenderTarget, Pool.Default );
			renderTargets[0] = backBuffer;
			if( PresentParameters.EnableAutoDepthStencil )
				autoDepthStencil = new Surface( this, w, h, PresentParameters.AutoDepthStencilFormat, Usage.None, Pool.Default );
			DepthStencilSurface = autoDepthStencil;
			Viewport = new Viewport( 0, 0, w, h );
			return Result.Ok;
		}

		void ReleaseOwnSurfaces()
		{
			if( backBuffer != null )
				backBuffer.Dispose();
			if( autoDepthStencil != null )
				autoDepthStencil.Dispose();
			backBuffer = autoDepthStencil = null;
		}

		protected override void OnDispose() { ReleaseOwnSurfaces(); }

		/// <summary>The device of this stand-in is never lost.</summary>
		public Result TestCooperativeLevel() { return Result.Ok; }

		public Result SetRenderState( RenderState state, int value ) { renderStates[state] = value; return Result.Ok; }
		public Result SetRenderState( RenderState state, bool value ) { return SetRenderState( state, value ? 1 : 0 ); }
		public Result SetRenderState( RenderState state, float value ) { return SetRenderState( state, BitConverter.ToInt32( BitConverter.GetBytes( value ), 0 ) ); }
		public Result SetRenderState<T>( RenderState state, T value ) where T : struct, IConvertible { return SetRenderState( state, value.ToInt32( null ) ); }
		/// <summary>
		/// A state never set gives 0 here, whereas Direct3D 9 starts each state at its own default,
		/// such as lighting on.
		/// </summary>
		public int GetRenderState( RenderState state )
		{
			int value;
			renderStates.TryGetValue( state, out value );
			return value;
		}

		public Result SetTextureStageState( int stage, TextureStage type, int value ) { textureStageStates[stage * 256 + (int)type] = value; return Result.Ok; }
		public Result SetTextureStageState( int stage, TextureStage type, TextureOperation value ) { return SetTextureStageState( stage, type, (int)value ); }
		public Result SetTextureStageState( int stage, TextureStage type, TextureArgument value ) { return SetTextureStageState( stage, type, (int)value ); }
		public Result SetTextureStageState( int stage, TextureStage type, TextureTransform value ) { return SetTextureStageState( stage, type, (int)value ); }

		public Result SetSamplerState( int sampler, SamplerState type, int value ) { samplerStates[sampler * 256 + (int)type] = value; return Result.Ok; }
		public Result SetSamplerState( int sampler, SamplerState type, TextureFilter value ) { return SetSamplerState( sampler, type, (int)value ); }
		public Result SetSamplerState( int sampler, SamplerState type, TextureAddress value ) { return SetSamplerState( sampler, type, (int)value ); }

		public Result SetTransform( TransformState state, Matrix value ) { transforms[state] = value; return Result.Ok; }
		public Matrix GetTransform( TransformState state )
		{
			Matrix m;
			return transforms.TryGetValue( state, out m ) ? m : Matrix.Identity;
		}

		public Result SetTexture( int sampler, BaseTexture texture ) { textures[sampler] = texture; return Result.Ok; }
		public Result SetLight( int index, Light light ) { lights[index] = light; return Result.Ok; }
		public Light GetLight( int index )
		{
			Light l;
			lights.TryGetValue( index, out l );
			return l;
		}
		public Result EnableLight( int index, bool enable ) { lightEnabled[index] = enable; return Result.Ok; }

		public Surface GetRenderTarget( int index )
		{
			Surface s;
			renderTargets.TryGetValue( index, out s );
			return s;
		}
		public Result SetRenderTarget( int index, Surface target ) { renderTargets[index] = target; return Result.Ok; }

		/// <summary>
		/// offsetInBytes and stride are dropped and only the buffer is kept per stream; Direct3D 9
		/// records all three for later draws.
		/// </summary>
		public Result SetStreamSource( int stream, VertexBuffer buffer, int offsetInBytes, int stride ) { streams[stream] = buffer; return Result.Ok; }

		public Result Clear( ClearFlags flags, int color, float zdepth, int stencil ) { return Result.Ok; }
		public Result Clear( ClearFlags flags, Color4 color, float zdepth, int stencil ) { return Clear( flags, color.ToArgb(), zdepth, stencil ); }

		/// <summary>
		/// BeginScene twice in a row, or EndScene without BeginScene, still gives Ok here; Direct3D
		/// 9 refuses both as an invalid call.
		/// </summary>
		public Result BeginScene() { inScene = true; return Result.Ok; }
		public Result EndScene() { inScene = false; return Result.Ok; }
		public Result Present() { return Result.Ok; }
		public Result Present( Rectangle sourceRectangle, Rectangle destinationRectangle, IntPtr windowOverride )
		{
			// Nothing was drawn, so the window is given a blank frame rather than keeping what last lay over it.
			using (Graphics g = Graphics.FromHwnd( windowOverride ))
				g.FillRectangle( Brushes.Black, destinationRectangle );
			return Result.Ok;
		}

		public Result DrawPrimitives( PrimitiveType primitiveType, int startIndex, int primitiveCount ) { return Result.Ok; }
		public Result DrawIndexedPrimitives( PrimitiveType primitiveType, int baseVertexIndex, int minimumVertexIndex, int numberOfVertices, int startIndex, int primitiveCount )
		{
			return Result.Ok;
		}
	}

	public struct Viewport
	{
		public Viewport( int x, int y, int width, int height ) : this() { X = x; Y = y; Width = width; Height = height; MinZ = 0; MaxZ = 1; }

		public int X { get; set; }
		public int Y { get; set; }
		public int Width { get; set; }
		public int Height { get; set; }
		public float MinZ { get; set; }
		public float MaxZ { get; set; }
	}

	[Serializable]
	public struct Light
	{
		public LightType Type { get; set; }
		public Color4 Diffuse { get; set; }
		public Color4 Specular { get; set; }
		public Color4 Ambient { get; set; }
		public Vector3 Position { get; set; }
		public Vector3 Direction { get; set; }
		public float Range { get; set; }
	}

	[Serializable]
	public struct Material
	{
		public Color4 Diffuse { get; set; }
		public Color4 Ambient { get; set; }
		public Color4 Specular { get; set; }
		public Color4 Emissive { get; set; }
		public float Power { get; set; }
	}
}

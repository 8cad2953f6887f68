// Stand-in for SlimDX (Direct3D 9 wrapper): the Direct3D 9 enums and flags the game names.
using System;

namespace SlimDX.Direct3D9
{
	public enum RenderState
	{
		ZEnable = 7, ZWriteEnable = 14, AlphaTestEnable = 15, SourceBlend = 19, DestinationBlend = 20, CullMode = 22,
		ZFunc = 23, AlphaRef = 24, AlphaFunc = 25, AlphaBlendEnable = 27, SpecularEnable = 29, Wrap0 = 128,
		Lighting = 137, Ambient = 139, PointSize = 154, PointSpriteEnable = 156, PointScaleEnable = 157,
		PointScaleA = 158, PointScaleB = 159, PointScaleC = 160,
	}

	public enum TextureStage
	{
		ColorOperation = 1, ColorArg1 = 2, ColorArg2 = 3, AlphaOperation = 4, AlphaArg1 = 5, AlphaArg2 = 6,
		TextureTransformFlags = 24, Constant = 32,
		ColorArgument1 = ColorArg1, ColorArgument2 = ColorArg2, AlphaArgument1 = AlphaArg1, AlphaArgument2 = AlphaArg2,
	}

	public enum TextureArgument { Diffuse = 0, Texture = 2, Constant = 6 }

	public enum TextureOperation { SelectArg1 = 2, SelectArg2 = 3, Modulate = 4 }

	/// <summary>
	/// Only part of the SlimDX Format members are here; Dxt4 and Dxt5, among others, cannot be
	/// named, and Surface.Pitch in Resources.cs gives any format it does not list 4 bytes per
	/// pixel.
	/// </summary>
	public enum Format
	{
		Unknown = 0, R8G8B8 = 20, A8R8G8B8 = 21, X8R8G8B8 = 22, R5G6B5 = 23, X1R5G5B5 = 24, A1R5G5B5 = 25,
		A4R4G4B4 = 26, R3G3B2 = 27, A8R3G3B2 = 29, X4R4G4B4 = 30, A2B10G10R10 = 31, A8B8G8R8 = 32,
		A2R10G10B10 = 35, A16B16G16R16 = 36, D16Lockable = 70, D32 = 71, D15S1 = 73, D24S8 = 75, D24X8 = 77,
		D24X4S4 = 79, D16 = 80, D32SingleLockable = 82, D24SingleS8 = 83, R32F = 114,
		Dxt1 = 0x31545844, Dxt2 = 0x32545844, Dxt3 = 0x33545844,
	}

	public enum TransformState { View = 2, Projection = 3, Texture0 = 16, World = 256 }

	[Flags]
	public enum VertexFormat
	{
		None = 0, Position = 0x002, Normal = 0x010, PointSize = 0x020, Diffuse = 0x040, Texture1 = 0x100,
	}

	public enum Blend { One = 2, SourceAlpha = 5, InverseSourceAlpha = 6 }

	[Flags]
	public enum Usage { None = 0, RenderTarget = 0x1, WriteOnly = 0x8, Points = 0x40, Dynamic = 0x200 }

	[Flags]
	public enum LockFlags { None = 0, ReadOnly = 0x10, Discard = 0x2000 }

	public enum PrimitiveType { PointList = 1, LineList = 2, TriangleList = 4, TriangleFan = 6 }

	public enum Cull { None = 1, Clockwise = 2, Counterclockwise = 3 }

	public enum SamplerState { AddressU = 1, AddressV = 2, MagFilter = 5, MinFilter = 6, MipFilter = 7 }

	public enum TextureFilter { None = 0, Point = 1, Linear = 2 }

	public enum TextureAddress { Wrap = 1 }

	public enum Pool { Default = 0, Managed = 1, SystemMemory = 2 }

	public enum DeclarationUsage { Position = 0, Normal = 3, TextureCoordinate = 5, Tangent = 6, Binormal = 7 }

	public enum DeclarationType { Float1 = 0, Float2 = 1, Float3 = 2, Float4 = 3, Unused = 17 }

	public enum DeclarationMethod { Default = 0 }

	public enum CubeMapFace { PositiveX = 0, NegativeX = 1, PositiveY = 2, NegativeY = 3, PositiveZ = 4, NegativeZ = 5 }

	public enum Compare { Less = 2, LessEqual = 4, Greater = 5 }

	[Flags]
	public enum ClearFlags { None = 0, Target = 1, ZBuffer = 2 }

	public enum LightType { Point = 1, Spot = 2, Directional = 3 }

	[Flags]
	public enum TextureWrapping { None = 0, All = 0xf }

	[Flags]
	public enum TextureTransform { Disable = 0, Count2 = 2 }

	[Flags]
	public enum ShaderFlags { None = 0 }

	public enum MultisampleType { None = 0 }

	[Flags]
	public enum MeshFlags { SystemMemory = 0x110, Managed = 0x220 }

	[Flags]
	public enum DrawTextFormat { Left = 0 }

	[Flags]
	public enum SpriteFlags { None = 0 }

	public enum ImageFileFormat { Bmp = 0, Png = 3 }

	[Flags]
	public enum TangentOptions { None = 0 }
}

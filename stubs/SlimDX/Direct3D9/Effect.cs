// Stand-in for SlimDX (Direct3D 9 wrapper): Effect, EffectPool, EffectHandle; keeps the technique and parameter values it is given, draws nothing.
using System;
using System.Collections.Generic;
using System.IO;

namespace SlimDX.Direct3D9
{
	[Flags]
	public enum FX { None = 0, DoNotSaveState = 1, DoNotSaveShaderState = 2, DoNotSaveSamplerState = 4 }

	public struct Macro
	{
		public string Name;
		public string Definition;
	}

	public interface Include
	{
	}

	public class EffectHandle
	{
		public EffectHandle( string name ) { Name = name; }

		public string Name { get; private set; }

		public static EffectHandle FromString( string name ) { return new EffectHandle( name ); }
		public static implicit operator EffectHandle( string name ) { return name == null ? null : new EffectHandle( name ); }
	}

	public class EffectPool : ComObject
	{
	}

	public class Effect : ComObject
	{
		readonly Dictionary<string, object> values = new Dictionary<string, object>();
		EffectHandle technique;
		int pass = -1;

		Effect( Device device, string fileName, EffectPool pool )
		{
			Device = device;
			FileName = fileName;
			Pool = pool;
		}

		public Device Device { get; private set; }
		public string FileName { get; private set; }
		public EffectPool Pool { get; private set; }

		/// <summary>The effect file is not compiled (placeholder files carry no shader source); it only has to exist.</summary>
		public static Effect FromFile( Device device, string fileName, Macro[] preprocessorDefines, Include includeFile, string skipConstants,
			ShaderFlags flags, EffectPool pool, out string compilationErrors )
		{
			compilationErrors = null;
			if( !File.Exists( fileName ) )
			{
				compilationErrors = "Effect file not found: " + fileName;
				return null;
			}
			return new Effect( device, fileName, pool );
		}

		public static Effect FromFile( Device device, string fileName, ShaderFlags flags )
		{
			string errors;
			Effect e = FromFile( device, fileName, null, null, null, flags, null, out errors );
			if( e == null )
				throw new FileNotFoundException( errors, fileName );
			return e;
		}

		public EffectHandle Technique
		{
			get { return technique; }
			set { technique = value; }
		}

		/// <summary>Every technique can run on the stand-in device.</summary>
		public bool ValidateTechnique( EffectHandle technique ) { return technique != null; }

		/// <summary>
		/// Any parameter name is taken, even one the effect does not declare; a Direct3D 9 effect
		/// refuses a parameter it lacks.
		/// </summary>
		public Result SetValue<T>( EffectHandle parameter, T value ) where T : struct { values[parameter.Name] = value; return Result.Ok; }
		public Result SetValue<T>( EffectHandle parameter, T[] values ) where T : struct { this.values[parameter.Name] = values.Clone(); return Result.Ok; }
		public Result SetTexture( EffectHandle parameter, BaseTexture texture ) { values[parameter.Name] = texture; return Result.Ok; }

		/// <summary>Starts the technique; gives its number of passes (one).</summary>
		public int Begin() { return Begin( FX.None ); }
		/// <summary>
		/// flags are ignored and no device state is saved; in Direct3D 9, Begin without
		/// DoNotSaveState saves the state for End to restore.
		/// </summary>
		public int Begin( FX flags ) { return 1; }
		public Result BeginPass( int pass ) { this.pass = pass; return Result.Ok; }
		public Result CommitChanges() { return Result.Ok; }
		public Result EndPass() { pass = -1; return Result.Ok; }
		public Result End() { return Result.Ok; }

		public Result OnLostDevice() { return Result.Ok; }
		public Result OnResetDevice() { return Result.Ok; }
	}
}

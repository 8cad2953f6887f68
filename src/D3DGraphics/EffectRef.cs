/*
 * Wraps a Direct3D 9 effect loaded from an expansion-or-base path. The effect is created in the
 * constructor and can be rebuilt later; subclasses map technique names and quality levels.
 */
using System;
using SlimDX;

using SlimDX.Direct3D9;
using System.Diagnostics;



namespace Armada2526.D3DGraphics
{
	abstract class EffectRef : D3DResource
	{
		public EffectRef(string fileName, EffectPool pool, ShaderFlags flags)
		{
			EffectPool = pool;
			Filename = Armada2526.Armada.GetExpansionOrBasePath(fileName);
			Flags = flags;

			Create();
		}



		public EffectPool EffectPool { get; private set; }
		public string Filename { get; private set; }
		public ShaderFlags Flags { get; private set; }
		public Effect Effect { get; private set; }





		public void DisposeEffect()
		{
			if (Effect != null)
			{
				Effect.Dispose();
				Effect = null;
			}
		}


		public void Create()
		{
			// Any previous effect is disposed first, so Create can be called again to replace it.
			if (Effect != null)
			{
				Effect.Dispose();
			}

			string error = null;


			// Names ending in fx are compiled with the shared effect pool and capture error text
			// for the assertion. Other files use the overload that takes no pool.
			if (Filename.EndsWith("fx"))
			{
				Effect = Effect.FromFile(Armada2526.Armada.GraphicsDevice, Filename, null, null, null, Flags, EffectPool, out error);
			}
			else
			{
				Effect = Effect.FromFile(Armada2526.Armada.GraphicsDevice, Filename, Flags);
			}

			Trace.Assert(Effect != null, "Error Loading Effect " + Filename + "\n" + error);
		}

		



		protected abstract void ValidateTechniques();

		public abstract string GetTechnique(string name, Quality5 quality);
	}
}

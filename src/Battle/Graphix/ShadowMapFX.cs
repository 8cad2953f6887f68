/*
 * Wraps the compiled shadow-map effect file for drawing planet shadow maps. Construction checks
 * whether the device can run the "ShadowMap" and "ShadowMapDepthBias" techniques.
 * InitPlanetSMRender sets the world-view and projection matrices, then resets the depth bias to
 * the defaults. SetZBias sends bias values to the effect only when they differ from the cached
 * pair. Get returns the effect already registered with the image manager for this file's path, or
 * creates and registers one.
 */
using SlimDX;
using SlimDX.Direct3D9;
using Armada2526.D3DGraphics;


namespace Armada2526.Battle.Graphix {
    class ShadowMapFX : EffectRef {
		const string fileName = @"Shaders\shadowmap.fxo";

		public const float DefaultZBias = -0.4f;
        public const float DefaultSlopeBasedZBias = -20f;

        /// <summary>
        /// Set by ValidateTechniques: available for "ShadowMap", available2 for
        /// "ShadowMapDepthBias".
        /// </summary>
        private bool available = false, available2 = false;

        /// <summary>
        /// Last bias pair sent to the effect; both start at 0, so a first call with (0, 0) sends
        /// nothing.
        /// </summary>
        private float cachedZBias, cachedSlopeBasedBias; 

		public ShadowMapFX() : base(fileName, null, (ShaderFlags)0)
        {
            ValidateTechniques();
		}

        protected override void ValidateTechniques()
        {
            available = true;
            available &= Effect.ValidateTechnique("ShadowMap");
            available2 = true;
            available2 &= Effect.ValidateTechnique("ShadowMapDepthBias");
        }

		/// <summary>
		/// Quality is ignored, and only two names are mapped; every other name, including
		/// "ShadowMap", yields null.
		/// </summary>
		public override string GetTechnique(string name, Quality5 quality)
		{
			if (name == "PlanetShadowMap")
			{
				return "PlanetShadowMap";
			}
            if (name == "ShadowMapDepthBias")
            {
                return "ShadowMapDepthBias";
            }
			return null;
		}

		internal void InitPlanetSMRender(Matrix mv, Matrix proj)
		{
			Effect.SetValue("g_mWorldView", mv);
			Effect.SetValue("g_mProj", proj);
			Effect.SetValue("g_mProj", proj);
            SetZBias(DefaultZBias, DefaultSlopeBasedZBias);
		}

        public void SetZBias(float staticBias, float slopeBasedBias) {
            // Exact float comparison, so any change sends both values and commits them, which lets
            // the new bias take effect mid-pass.
            if ((cachedZBias != staticBias) || (cachedSlopeBasedBias != slopeBasedBias))
            {
                cachedZBias = staticBias;
                cachedSlopeBasedBias = slopeBasedBias;
                Effect.SetValue("gMinDepthBias", staticBias);
                Effect.SetValue("gDepthBiasFactor", slopeBasedBias);
                Effect.CommitChanges();
            }
        }

		public static ShadowMapFX Get()
		{
			// An entry registered under this path that is not a ShadowMapFX makes the cast return
			// null.
			EffectRef retobj = Armada.imageManager.GetEffect(Armada.GetExpansionOrBasePath(@"Shaders\shadowmap.fxo"));
			if (retobj != null)
				return retobj as ShadowMapFX;
			
			ShadowMapFX ret = new ShadowMapFX();
			Armada.imageManager.RegisterEffect(ret);
			return ret;
		}
    }
}

/*
 * Wraps the battle model shader effect: it chooses which technique to draw with and sets the
 * effect's per-frame light, camera, shadow-map and texture parameters. The constructor lists
 * plain, shadow-mapped and debug techniques and checks each against the effect. GetTechnique then
 * walks fallback chains to a technique that validated and fits the requested quality. Get shares
 * one registered instance, and the static Need* helpers tell callers which mesh data and textures
 * a technique name uses.
 */
using System;
using System.Collections.Generic;
using SlimDX;
using SlimDX.Direct3D9;
using Armada2526.D3DGraphics;
using Buffer = SlimDX.Direct3D9.Buffer; //conflicts with System.Buffer

namespace Armada2526.Battle.Graphix
{
    class BattleModelFX : EffectRef
    {
        /// <summary>
        /// Available stays false until ValidateTechniques checks the name; a null Fallback ends the
        /// chain that GetTechnique walks.
        /// </summary>
        class TechniqueData
        {
            public string Name;
            public bool Available;
            public string Fallback;
            public Quality5 Quality;

            public TechniqueData(string name, string fb, Quality5 qual)
            {
                Name = name;
                Available = false;
                Fallback = fb;
                Quality = qual;
            }
        }

        const string fileName = @"Shaders\battlemodel.fxo";
        /// <summary>
        /// True after ValidateTechniques when at least one shadow-map technique validated.
        /// </summary>
        bool shadowMapsEnabled = false;

        /// <summary>
        /// Each Fallback names an earlier entry, so every plain chain ends at NoShaders.
        /// </summary>
        List<TechniqueData> techniques = new List<TechniqueData>(5);
        /// <summary>
        /// Named as the plain technique plus "_SM"; their chains step through other _SM entries and
        /// end at the plain NoShaders.
        /// </summary>
        List<TechniqueData> smTechniques = new List<TechniqueData>(5);

        List<TechniqueData> debugTechniques = new List<TechniqueData>(5);

        public BattleModelFX()
            : base(fileName, null, 0)
        {
            techniques.Add(new TechniqueData("NoShaders", null, Quality5.Lowest));
            techniques.Add(new TechniqueData("SpecularMap", "NoShaders", Quality5.Lowest));
            techniques.Add(new TechniqueData("EnvSpecularMap", "SpecularMap", Quality5.Low));
            techniques.Add(new TechniqueData("NormalSpecularMap", "SpecularMap", Quality5.Medium));
            techniques.Add(new TechniqueData("EnvNormalSpecularMap", "EnvSpecularMap", Quality5.Medium));

            smTechniques.Add(new TechniqueData("SpecularMap_SM", "NoShaders", Quality5.Lowest));
            smTechniques.Add(new TechniqueData("EnvSpecularMap_SM", "SpecularMap_SM", Quality5.Low));
            smTechniques.Add(new TechniqueData("NormalSpecularMap_SM", "SpecularMap_SM", Quality5.Medium));
            smTechniques.Add(new TechniqueData("EnvNormalSpecularMap_SM", "EnvSpecularMap_SM", Quality5.Medium));

            debugTechniques.Add(new TechniqueData("ShadowOrLit", null, Quality5.Highest));
            debugTechniques.Add(new TechniqueData("LightSpaceZ", null, Quality5.Highest));
            debugTechniques.Add(new TechniqueData("ShadowMapVal", null, Quality5.Highest));

            // Must run before GetTechnique is used, because every entry starts out unavailable.
            ValidateTechniques();
        }

        /// <summary>
        /// Null means no debug technique is selected; NextDebugTechnique cycles it.
        /// </summary>
        public string DebugTechnique
        {
            get;
            set;
        }
        
        public override string GetTechnique(string name, Quality5 quality)
        {
            return GetTechnique(name, quality, false);
        }

        /// <summary>
        /// With shadow maps requested, name + "_SM" is tried first, otherwise the plain name. A
        /// technique is returned when it validated and either ends its chain or its Quality
        /// compares below the requested one; otherwise its Fallback is tried, and null means
        /// nothing qualified. Example: ("EnvNormalSpecularMap", Medium, true) starts at
        /// EnvNormalSpecularMap_SM, which is skipped even if valid because Medium is not below
        /// Medium. It then returns EnvSpecularMap_SM if that validated and Low compares below
        /// Medium.
        /// </summary>
        public string GetTechnique(string name, Quality5 quality, bool withShadowMap)
        {
            TechniqueData td = null;
            if (withShadowMap)
            {
                string smName = name + "_SM";
                td = smTechniques.Find(delegate(TechniqueData x) { return x.Name == smName; });
            }
            if (td == null)
                td = techniques.Find(delegate(TechniqueData x) { return x.Name == name; });

            TechniqueData root;
            while (true)
            {
                if (td.Available)
                {
                    if (td.Fallback == null || td.Quality < quality)
                        return td.Name;
                }

                if (td.Fallback == null)
                    break;

                // Fallbacks are searched in the plain list first, then among the _SM entries, so a
                // chain can cross into plain techniques such as NoShaders.
                root = techniques.Find(delegate(TechniqueData x) { return x.Name == td.Fallback; });
                if (root == null)
                    td = smTechniques.Find(delegate(TechniqueData x) { return x.Name == td.Fallback; });
                else
                    td = root;
            }
            return null;
        }

        /// <summary>
        /// Reuses the effect registered under the shader's expansion-or-base path; the as-cast
        /// gives null if that entry is another EffectRef type. Otherwise it creates and registers a
        /// new one so later calls share it.
        /// </summary>
        public static BattleModelFX Get()
        {
            EffectRef er = Armada.imageManager.GetEffect(Armada.GetExpansionOrBasePath(fileName));
            if (er != null)
                return er as BattleModelFX;

            BattleModelFX effect = new BattleModelFX();
            Armada.imageManager.RegisterEffect(effect);
            return effect;
        }

        public void SetLightAndViewData()
        {
            Device device = Armada.GraphicsDevice;
            Vector3 lightdir;
            Color4 col;
            Vector3 lightcolor;
            Color4 col2;
            Vector3 ambiColor;

            Light light = device.GetLight(0);
            // Direct3D light directions point the way the light travels; negating gives the
            // surface-to-lamp vector the shader receives, normalised to unit length.
            lightdir = -light.Direction;
            lightdir.Normalize();
            // Only the RGB of the light's diffuse colour and of the packed ambient render state is
            // passed; alpha is dropped.
            col = (device.GetLight(0).Diffuse);
            lightcolor = new Vector3(col.Red, col.Green, col.Blue);
            col2 = (new Color4(device.GetRenderState(RenderState.Ambient)));
            ambiColor = new Vector3(col2.Red, col2.Green, col2.Blue);

            Effect.SetValue("Lamp0Direction", lightdir);
            Effect.SetValue("Lamp0Color", lightcolor);
            Effect.SetValue("AmbiColor", ambiColor);

            Matrix v = device.GetTransform(TransformState.View);
            v = Matrix.Invert(v);
            Effect.SetValue("ViewIXf", v);

            // The light view-projection is set even when shadow mapping is inactive; only the size
            // values depend on ShadowMapManager.Active.
            Matrix lpf = ShadowMapManager.LightViewMatrix * ShadowMapManager.LightProjectionMatrix;
            Effect.SetValue("g_mViewToLightProj", lpf);

            if (ShadowMapManager.Active)
            {
                Effect.SetValue("gSMTexelSize", ShadowMapManager.ShadowMapTexelSize);
                Effect.SetValue("gSMSize", ShadowMapManager.ShadowMapSize);
            }
        }

        public void SetKs(float val)
        {
            Effect.SetValue("Ks", val);
        }

        /// <summary>
        /// A null argument skips its slot and leaves the effect's previous texture there; the
        /// shadow map is bound only while shadow mapping is active.
        /// </summary>
        public void SetTextures(TextureRef diffuse, TextureRef specular, TextureRef normal, CreatedTextureRef environment)
        {
            if (diffuse != null)
                Effect.SetTexture("ColorTexture", diffuse.Texture);
            if (specular != null)
                Effect.SetTexture("SpecularTexture", specular.Texture);
            if (normal != null)
                Effect.SetTexture("NormalTexture", normal.Texture);
            if (environment != null)
                Effect.SetTexture("EnvironmentTexture", environment.Texture);
            if (ShadowMapManager.Active)
                Effect.SetTexture("ShadowMap", ShadowMapManager.ShadowMap);
        }

        /// <summary>
        /// Steps from null to each debug technique in order, then back to null. An unknown current
        /// name yields index -1, which the increment turns into 0, so the first debug technique is
        /// selected.
        /// </summary>
        public void NextDebugTechnique()
        {
            int idx;

            if (DebugTechnique == null)
            {
                DebugTechnique = debugTechniques[0].Name;
                return;
            }

            idx = debugTechniques.FindIndex(delegate(TechniqueData x) { return x.Name == DebugTechnique; });
            idx++;
            if (idx >= debugTechniques.Count)
                DebugTechnique = null;
            else
                DebugTechnique = debugTechniques[idx].Name;
        }

        /// <summary>
        /// Like the other Need* helpers, returns false for null or any name outside the nine plain
        /// and _SM techniques, debug names included; NeedNormalMap accepts the same four
        /// normal-mapped names.
        /// </summary>
        public static bool NeedNTBMesh(string tech)
        {
            if (!ValidateTechName(tech))
                return false;

            if (tech == "NormalSpecularMap" ||
                tech == "EnvNormalSpecularMap")
                return true;
            if (tech == "NormalSpecularMap_SM" ||
                tech == "EnvNormalSpecularMap_SM")
                return true;
            return false;
        }

        public static bool NeedSpecularMap(string tech)
        {
            if (!ValidateTechName(tech))
                return false;
            if (tech == "NoShaders")
                return false;
            return true;
        }
        
        public static bool NeedNormalMap(string tech)
        {
            if (!ValidateTechName(tech))
                return false;

            if (tech == "NormalSpecularMap" ||
                tech == "EnvNormalSpecularMap")
                return true;
            if (tech == "NormalSpecularMap_SM" ||
                tech == "EnvNormalSpecularMap_SM")
                return true;
            return false;
        }

        public static bool NeedEnvironmentMap(string tech)
        {
            if (!ValidateTechName(tech))
                return false;

            if (tech == "EnvSpecularMap" ||
                tech == "EnvNormalSpecularMap")
                return true;
            if (tech == "EnvSpecularMap_SM" ||
                tech == "EnvNormalSpecularMap_SM")
                return true;
            return false;
        }

        private static bool ValidateTechName(string tech)
        {
            switch (tech)
            {
                case "NoShaders":
                case "SpecularMap":
                case "EnvSpecularMap":
                case "NormalSpecularMap":
                case "EnvNormalSpecularMap":
                case "SpecularMap_SM":
                case "EnvSpecularMap_SM":
                case "NormalSpecularMap_SM":
                case "EnvNormalSpecularMap_SM":
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Recomputes every Available flag and rebuilds shadowMapsEnabled from scratch on each
        /// call.
        /// </summary>
        protected override void ValidateTechniques()
        {
            shadowMapsEnabled = false;

            foreach (TechniqueData td in techniques)
            {
                td.Available = Effect.ValidateTechnique(td.Name);
            }

            foreach (TechniqueData td in smTechniques)
            {
                td.Available = Effect.ValidateTechnique(td.Name);
                shadowMapsEnabled |= td.Available;
            }

            foreach (TechniqueData td in debugTechniques)
            {
                td.Available = Effect.ValidateTechnique(td.Name);
            }
        }
    }
}

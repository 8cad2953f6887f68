using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Armada2526.CoreTypes;
using Armada2526.CoreGame;
using Armada2526.D3DGraphics;
using Armada2526.Battle.Graphix;
using Armada2526;
using SlimDX;
using SlimDX.Direct3D9;
using Armada2526.Properties;
using Point = System.Drawing.Point;

namespace Armada2526.Battle.UI
{
    class PlayerModelRenderer
    {
        bool disposed = false;

        // The list of all models of every type and team, regardless of visibility
        List<IPlayerModel> models = new List<IPlayerModel>();

        Battle battle = null;
        BattleModelFX battleModelfx = null;  // to hold references for the life of this battle

        // groupings of models into useful collections for performance and organized rendering
        List<RenderSet> renderSets = new List<RenderSet>();

        public PlayerModelRenderer(Battle b)
        {
            this.battle = b;

            // add all ships, defences and ground units to our collection of all models
            foreach (BShip ship in battle.Ships) models.Add(ship);
            foreach (BDefence defence in battle.Defences) models.Add(defence);
            foreach (BGroundUnit gunit in battle.GroundUnits) models.Add(gunit);

            // The shared effect object is ref-counted. Dispose releases this renderer's reference
            // with DecRefCount.
            battleModelfx = BattleModelFX.Get();
            if (b.CreationParams.starType != null)
            {
                battleModelfx.SetKs(b.CreationParams.starType.SpecularAmount);
            }
            else
            {
                battleModelfx.SetKs(Star.StarType.DeepSpaceSpecularAmount);
            }


            LoadAssets();
        }

        void LoadAssets()
        {
            CreateRenderSets();

            // load all meshes, textures and effects used by the render sets
            foreach (RenderSet rs in renderSets)
            {
                rs.LoadAssets();
            }
        }



        ~PlayerModelRenderer()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            // Guards against double release, since both Dispose and the finalizer call in here.
            if (disposed) return;
            foreach (RenderSet rs in renderSets)
            {
                rs.Dispose();
            }
            this.battleModelfx.DecRefCount();

            this.disposed = true;
        }

        public void SortAndMarkVisible(Camera cam)
        {
            foreach(RenderSet rs in renderSets)
            {
                rs.AssignModelsToLodLevels(cam);
            }
        }
       

        public void Render(Camera cam)
        {
            // Each pass resets the shared device state first, because shields, engines and other
            // renderers change it between passes.
            SetRenderState();
            foreach (RenderSet rs in renderSets)
            {
                rs.Render(cam);
            }
        }
        public void RenderHighVis(Camera cam)
        {
            SetRenderState();
            SetHighVisRenderState();
            foreach (RenderSet rs in renderSets)
            {
                rs.RenderHighVis(cam);
            }
        }

        internal void RenderForShadowMap(Camera cam, ShadowMapFX smEffect, bool forPlanet)
        {            
            foreach (RenderSet rs in renderSets)
            {
                rs.RenderForShadowMap(cam, smEffect, forPlanet);
            }
        }

        public void RenderShields(BattleViewer bv)
        {
            EnergyShield.SetShieldRenderStates(bv);
            foreach (RenderSet rs in this.renderSets)
            {
                rs.RenderShields(bv);
            }
            EnergyShield.RestoreRenderState();
        }
        
        public void RenderSelectionMarker(BattleViewer bv)
        {
            EnergyShield.SetSelectionRenderStates(bv);
            foreach (RenderSet rs in this.renderSets)
            {
                rs.RenderSelected(bv);
            }
            EnergyShield.RestoreRenderState();
        }
        
    
        public void RenderEngines(BattleViewer bv)
        {
            Device device = Armada.GraphicsDevice;

            // All five stages are cleared so textures left bound by earlier passes do not blend
            // into the flares.
            device.SetTexture(0, null);
            device.SetTexture(1, null);
            device.SetTexture(2, null);
            device.SetTexture(3, null);
            device.SetTexture(4, null);
            device.SetRenderState(RenderState.AlphaBlendEnable, true);
            // Additive blending with depth writes off lets overlapping flares brighten without
            // hiding each other.
            device.SetRenderState(RenderState.SourceBlend, (int)Blend.SourceAlpha);
            device.SetRenderState(RenderState.DestinationBlend, (int)Blend.One);
            device.SetRenderState(RenderState.ZWriteEnable, false);
            device.SetRenderState(RenderState.Lighting, false);
            device.SetTextureStageState(0, TextureStage.ColorArg1, (int)TextureArgument.Texture);
            device.SetTextureStageState(0, TextureStage.ColorOperation, (int)TextureOperation.SelectArg1);
            device.SetTextureStageState(0, TextureStage.AlphaArg1, (int)TextureArgument.Texture);
            device.SetTextureStageState(0, TextureStage.AlphaOperation, (int)TextureOperation.SelectArg1);
            device.SetTextureStageState(0, TextureStage.TextureTransformFlags, (int)TextureTransform.Count2);
            
            foreach (RenderSet rs in this.renderSets)
            {
                rs.RenderEngines(bv);
            }

            // Only the state the flare pass changed and later passes rely on is restored here;
            // blending and lighting are reset by SetRenderState.
            device.SetTextureStageState(0, TextureStage.TextureTransformFlags, (int)TextureTransform.Disable);
            device.SetRenderState(RenderState.ZWriteEnable, true);
        }



        public void RemoveModel(IPlayerModel pm)
        {
            foreach (RenderSet rs in this.renderSets)
            {
                // A model belongs to exactly one set, so the search stops at the first match.
                if (rs.Models.Contains(pm))
                {
                    rs.RemoveModel(pm);
                    break;
                }
            }
        }


        public void Update(float time)
        {
            foreach (RenderSet rs in renderSets)
            {
                rs.Update(time);
            }
        }

        public List<MilitaryObject> GetItemsForCloseShadowMap()
        {
            List<MilitaryObject> items = new List<MilitaryObject>();
            foreach(RenderSet rs in renderSets)
            {
                items.AddRange(rs.GetItemsForCloseShadowMap());
            }
            return items;
        }


        // renderstate shared by DefaultRenderSet 0,1 and 2
        void SetRenderState()
        {
            Device dev = DX3D.Device;

            dev.SetRenderState(RenderState.SourceBlend, (int)Blend.SourceAlpha);
            dev.SetRenderState(RenderState.DestinationBlend, (int)Blend.InverseSourceAlpha);
            dev.SetRenderState(RenderState.CullMode, (int)Cull.Counterclockwise);
            dev.SetRenderState(RenderState.Lighting, true);
            dev.SetTextureStageState(0, TextureStage.ColorOperation, (int)TextureOperation.Modulate);
            dev.SetTextureStageState(0, TextureStage.ColorArg1, (int)TextureArgument.Texture);
            dev.SetTextureStageState(0, TextureStage.ColorArg2, (int)TextureArgument.Diffuse);
            dev.SetTextureStageState(0, TextureStage.AlphaOperation, (int)TextureOperation.Modulate);
            dev.SetRenderState(RenderState.ZEnable, true);
            dev.SetRenderState(RenderState.ZFunc, (int)Compare.LessEqual);
            dev.SetRenderState(RenderState.ZWriteEnable, true);
            dev.SetRenderState(RenderState.AlphaBlendEnable, false);

            battleModelfx.SetLightAndViewData();
        }

        void SetHighVisRenderState()
        {
            Device device = DX3D.Device;
            device.SetRenderState(RenderState.Lighting, true);
            device.SetRenderState(RenderState.SpecularEnable, true);

            // Light 0 is changed on the device itself and stays modified after this pass;
            // SetLightAndViewData in SetRenderState is what prepares lighting for normal
            // rendering.
            Light light = device.GetLight(0);
            light.Diffuse = new Color4(1f, 1f, 1f, 1f);
            light.Ambient = new Color4(1f, 0.3f, 0.3f, 0.3f);
            device.SetLight(0, light);
            device.EnableLight(0, true);

            device.SetTexture(0, null);
            device.SetTexture(1, null);
            device.SetTextureStageState(0, TextureStage.ColorOperation, (int)TextureOperation.SelectArg2);
            device.SetTextureStageState(0, TextureStage.ColorArg2, (int)TextureArgument.Diffuse);
            device.SetTextureStageState(0, TextureStage.AlphaArg2, (int)TextureOperation.SelectArg2);
            device.SetTextureStageState(0, TextureStage.AlphaOperation, (int)TextureOperation.SelectArg2);
        }

        // Allocate renderSets, one for each combo of custom ModelType and Texture.
        // it doesn't matter if two very similar ship classes use the same texture, if the mixed texture
        // is increasing the amount of batching done and avoiding a texture change, it is a plus.
        //     via precedence, certain ships use eachothers meshes w different textures, which will batch well together
        void CreateRenderSets()
        {
            foreach (IPlayerModel pm in models)
            {
                MilitaryProductionItem type = pm.ProductionType;
                string textureName = GetTextureNameForModel(pm);
                // Sets are keyed by production type plus texture name, so the same type in
                // different team skins makes separate sets. The linear search is quadratic in the
                // number of sets, and this runs once per battle.
                RenderSet rs = renderSets.Find(x => (x.ModelType == type && x.TextureName == textureName));
                if (rs == null)
                {
                    rs = new RenderSet(type, textureName, battleModelfx);
                    renderSets.Add(rs);
                }
                rs.AddModel(pm);
            }

        }


      

        string GetTextureNameForModel(IPlayerModel pm)
        {
            string name = null;

            TextureSet ts = pm.ProductionType.TextureSet;
            string cname = ts.GetTextureNameFor("Diffuse", pm.OwningPlayer.Race.Name);
            bool useCName = false;

            Player owner = pm.OwningPlayer;
            // Team 0's player may be human or not. The race's own skin is used for the team's
            // original owner, or for objects from a race neither team plays, such as captured
            // ships.
            if (pm.Team == 0)
            {
                // the first team may not always be the human. 

                if (owner == Battle.Current.Teams[0].Player)
                {
                    useCName = true; // belongs to original owner, its own race
                }
                else if(owner.Race != Battle.Current.Teams[0].Player.Race && owner.Race != Battle.Current.Teams[1].Player.Race)
                {
                    // Not the owner of this team's object, but not from either shared team race either
                    // must be bribes, a rescue or captured ship ( if an enemy ship exists, need its texture)
                    useCName = true;
                }
            }
            else // team1
            {
                // On team 1, the owner's own race skin is skipped when it matches team 0's race,
                // so the two sides stay visually distinct.
                if (owner == Battle.Current.Teams[1].Player && owner.Race != Battle.Current.Teams[0].Player.Race)
                {
                    useCName = true; // belongs to original owner, its own race
                }
                else if (owner.Race != Battle.Current.Teams[0].Player.Race && owner.Race != Battle.Current.Teams[1].Player.Race)
                {
                    // Not the owner of this team's object, but not from either shared team race either
                    // must be bribes, a rescue or captured ship ( if an enemy ship exists, need its texture)
                    useCName = true;
                }
            }
            if (useCName && cname != null) return cname;



            // if its a defense on a planet, see if there is a special defense skin specific to this planet type we can use
            string planetType, textPlanetType;
            // Defences at a colony can use a skin specific to the planet type; if none is defined,
            // the relation-based skin below is used.
            if (pm.ProductionType is DefenceType && Battle.Current.FightAtColony)
            {
                planetType = Battle.Current.CreationParams.planetType.ID;
                textPlanetType = ts.GetSpecialTextureNameFor("Diffuse", "Own", planetType);
                if (textPlanetType != null)
                {
                    return textPlanetType;
                }
            }


            int humanTeam = 0;
            if (battle.Teams[0].Player.Human) humanTeam++;
            if (battle.Teams[1].Player.Human) humanTeam++;

         

            //if battle vs bot, team 0 = own, 1 = enemy, doesnt matter which player objects belong to if bribed/captured
            // in MP battle - who knows which team is on top and which is bottom - doesnt matter anyway
            if((humanTeam != 1 && pm.Team == 0) ||
            (humanTeam == 1 && battle.Teams[pm.Team].Player.Human))
            {
                // player essentially owns this type of ship - do the relation thing
                if (pm.OwningPlayer == Battle.Current.Teams[pm.Team].Player)
                {
                    name = ts.GetTextureNameFor("Diffuse", "Own");
                }
                else
                {
                    // Ally
                    name = ts.GetTextureNameFor("Diffuse", "Ally");
                    if (name == null) name = ts.GetTextureNameFor("Diffuse", "Own");
                }
            }
            else
            {
                // Enemy !
                if (pm.OwningPlayer == Battle.Current.Teams[pm.Team].Player)
                {
                    name = ts.GetTextureNameFor("Diffuse", "Enemy");
                }
                else
                {
                    name = ts.GetTextureNameFor("Diffuse", "EnemyAlly");
                    if (name == null) name = ts.GetTextureNameFor("Diffuse", "Enemy");
                }
                // Not all races have enemy sets, just use singleplayer skin as a fallback.
                if (name == null) name = ts.GetTextureNameFor("Diffuse", "Own");

            }


            return name;
        }

        

      

        class RenderSet
        {
            bool disposed = false;
            List<IPlayerModel> _models = new List<IPlayerModel>();

            // for a given renderSet, each object should be drawn in the first mesh that currently
            // holds it.  check its visible and used LOD levels in ModelType and shadow version if needed
            LinkedList<IPlayerModel>[] _lodLists;

            CoreTypes.MilitaryProductionItem _modelType;

            string _textureName;
            D3DGraphics.TextureRef _texture;
            D3DGraphics.TextureRef _specularTexture = null;
            D3DGraphics.TextureRef _normalTexture = null;

            MeshRef engineMesh = null;
            ExtendedMaterial[] engineMaterials;
            Material highVisMat;
            Cydato.TextureElement engineTE = null;
            Cydato.TEAnimationController engineAnim = null;
            float engineWidth;  // unscaled    

            string[] techniques;
      
            BattleModelFX effectRef;  

            bool[] hasVisible;

            float engineCutOffDist;


            int maxMeshLod = 0;

            public RenderSet(MilitaryProductionItem mt, string texName, BattleModelFX eff)
            {
                this.effectRef = eff;
                this._modelType = mt;
                this._textureName = texName;

                // MeshSet.Count + 2 lists: one per mesh, one for the close "stab" level at
                // maxMeshLod + 1, and one trailing list where AddModel first places models. The
                // sizes of techniques and hasVisible in LoadAssets must stay in step with this.
                _lodLists = new LinkedList<IPlayerModel>[mt.MeshSet.Count + 2]; // include start at end
                for (int i = 0; i < (this._lodLists.Length); i++)
                {
                    _lodLists[i] = new LinkedList<IPlayerModel>();
                }

                // Squared cut-off distances, so RenderEngines can compare against squared camera
                // distance. 0 means no flares; any other value means no limit.
                switch (Settings.Default.EngineQuality)
                {
                    case 0:
                        engineCutOffDist = 0; // none
                        break;
                    case 1:
                        engineCutOffDist = 1.0E4F * 1.0E4F;
                        break;
                    case 2:
                        engineCutOffDist = 2.0E4F * 2.0E4F;
                        break;
                    case 3:
                        engineCutOffDist = 3.0E4F * 3.0E4F;
                        break;
                    default:
                        engineCutOffDist = float.MaxValue;
                        break;
                }
            }

            ~RenderSet()
            {
                Dispose(false);
            }

            public void Dispose()
            {
                Dispose(true);
            }

            private void Dispose(bool disposing)
            {
                if (disposed) return;
                this.ModelType.MeshSet.Release();
                Texture.DecRefCount();
                if (engineMesh != null) engineMesh.DecRefCount();

                this.disposed = true;
            }


            public CoreTypes.MilitaryProductionItem ModelType
            {
                get { return _modelType; }
            }

            public string TextureName
            {
                get { return _textureName; }
            }

            public TextureRef Texture
            {
                get { return _texture; }
            }

            public TextureRef SpecularTexture
            {
                get { return _specularTexture; }
                private set { _specularTexture = value; }
            }

            public TextureRef NormalTexture
            {
                get { return _normalTexture; }
                private set { _normalTexture = value; }
            }

            public List<IPlayerModel> Models
            {
                get { return _models; }
            }
            internal void AddModel(IPlayerModel s)
            {
                this.Models.Add(s);
                // New models start in the last list. The first AssignModelsToLodLevels call moves
                // them to their real level, so models added after construction are not drawn until
                // that call has run.
                this.LODLists[LODLists.Length - 1].AddFirst(s); // initially add them all to furthest lod level
            }

            public LinkedList<IPlayerModel>[] LODLists
            {
                get { return _lodLists; }
            }
            internal void RemoveModel(IPlayerModel s)
            {
                // The model is removed from the first LOD list that holds it; a model appears in
                // only one list at a time.
                Models.Remove(s);
                bool found = false;
                for (int i = 0; i < LODLists.Length; i++)
                {
                    LinkedListNode<IPlayerModel> node = LODLists[i].First;
                    while (node != null)
                    {
                        if (node.Value == s)
                        {
                            LODLists[i].Remove(node);
                            found = true;
                            break;
                        }
                        node = node.Next;
                    }
                    if (found) break; // done
                }

            }


            internal void LoadAssets()
            {
                string path = "Art\\" + TextureName;
                this._texture = Battle.ImageManager.LoadTexture(path);

                this.ModelType.MeshSet.Load(); // possible ememory wasteage, loaded once for each modeltype + texture combo

                List<MeshWithMaterial> meshes = this.ModelType.MeshSet.Meshes;
                int meshCount = meshes.Count;
                this.maxMeshLod = meshCount - 1;

                this.techniques = new string[meshCount + 1];

                var quality = (Quality5)Settings.Default.TextureEffectQuality;

                for (int i = 0; i < meshCount; i++)
                {
                    string path1 = this.ModelType.MeshSet.Names[i];
                    string tName = this.ModelType.MeshSet.Techniques[i];
                    tName = effectRef.GetTechnique(tName, quality, false);
                    techniques[i] = tName;
                    // Only the last mesh fills the close-level technique slot. Its "stab" variant
                    // is used only when shadow maps are active at the highest quality; otherwise
                    // the normal technique is used.
                    if (i == this.maxMeshLod)
                    {
                        // register stab" technique. Wont use this for real ship types 100% as
                        // it will depend on distance
                        if (ShadowMapManager.Quality == Quality5.Highest && ShadowMapManager.Active)
                        {
                            string stabTech = effectRef.GetTechnique(tName, quality, true);
                            if (stabTech != null)
                            {
                                this.techniques[this.maxMeshLod + 1] = stabTech;
                            }
                            else
                            {
                                // stabled vers not available for this one. this will be happen for ships and shipSpec
                                this.techniques[this.maxMeshLod + 1] = tName;
                            }
                        }
                        else
                        {
                            this.techniques[this.maxMeshLod + 1] = tName;
                        }
                    }


                    // Specular and normal maps are loaded at most once per set, for the first
                    // technique that needs them, using the "All" variant.
                    if (BattleModelFX.NeedSpecularMap(tName) && this._specularTexture == null)
                    {
                        // ALL is used by default. must override for backwards compat
                        string sPath = this.ModelType.TextureSet.GetTextureNameFor("Specular","All");
                        SpecularTexture = Battle.ImageManager.LoadTexture("Art\\" + sPath);
                    }

                    if (BattleModelFX.NeedNormalMap(tName) && this._normalTexture == null)
                    {
                        string nPath = this.ModelType.TextureSet.GetTextureNameFor("Normal", "All");
                        NormalTexture = Battle.ImageManager.LoadTexture("Art\\" + nPath);
                    }

                    if (BattleModelFX.NeedNTBMesh(tName))
                    {
                        if (meshes[i].Mesh.MeshNTB == null)
                        {                          
                            meshes[i].Mesh.CreateNTBMesh(Armada.GraphicsDevice);
                        }
                    }       
                  
                }

                // engine is definitely unique per renderSet, models don't share engine types across ModelTypes
                string engineMeshName = this.ModelType.EngineMesh;
                this.engineMesh = Battle.ImageManager.LoadMesh(engineMeshName, true, out this.engineMaterials);

                string engineTEName = Path.GetFileNameWithoutExtension(engineMeshName);
                this.engineTE = Battle.ImageManager.GetTextureElement("engine " + engineTEName);
                this.engineAnim = new Cydato.TEAnimationController(this.engineTE);
                // The vertex buffer reference is disposed here after reading; the mesh itself
                // keeps its buffer.
                using (VertexBuffer vb = this.engineMesh.Mesh.VertexBuffer)
                {
                    DataStream ds = vb.Lock(0, 0, LockFlags.None);
                    Vector3[] vertices = D3DX.GetVectors(ds, engineMesh.Mesh.VertexCount, engineMesh.Mesh.BytesPerVertex);
                    BoundingBox box = BoundingBox.FromPoints(vertices);
                    // The width of the unscaled engine mesh, used in RenderEngines to fit each
                    // flare to the width of its engine point.
                    this.engineWidth = (float)Math.Abs(box.Maximum.X - box.Minimum.X);
                    vb.Unlock();
                }


                this.hasVisible = new bool[meshCount + 2];

                // get high vis color
                this.highVisMat = meshes[0].Materials[0];
                this.highVisMat.Power = this.ModelType.MeshSet.SpecularPower;
                this.highVisMat.Ambient = new Color4(0);
                this.highVisMat.Diffuse = new Color4(0);
                {
                    int selectMode = 0;
                    {
                        // The highlight colour depends only on the first model, so every model in
                        // the set must share team and owner relation, which the texture-based
                        // grouping normally gives. A set always has at least one model when this
                        // runs.
                        BattleTeam bt = Battle.Current.Teams[this.Models[0].Team];

                        if (bt.Player.Human)
                        {
                            if (this.Models[0].OwningPlayer == bt.Player) selectMode = 0; // your own, psi-owned or bribed ships
                            else selectMode = 1; // other skins due to bribery
                        }
                        else
                        {
                            if (this.Models[0].OwningPlayer == bt.Player) selectMode = 2; // not possible in either human vs bot
                            else selectMode = 3;
                        }

                        switch (selectMode)
                        {
                            case 0: highVisMat.Diffuse = new Color4(1F, 0.35F, 0.54F, 1F); break;
                            case 1: highVisMat.Diffuse = new Color4(1F, 0.56F, 0.86F, 0.20F); break;
                            case 2: highVisMat.Diffuse = new Color4(1F, 0.90F, 0.25F, 0.36F); break;
                            case 3: highVisMat.Diffuse = new Color4(1F, 0.80F, 0.38F, 0.056F); break;
                        }

                        // Ambient gets the same colour as diffuse, packed and unpacked through a
                        // 32-bit ARGB value.
                        Color4 c4 = new Color4((int)this.highVisMat.Diffuse);
                        highVisMat.Ambient = c4;
                    }
                }
            }




            internal void Render(Camera cam)
            {
                Effect effect = effectRef.Effect;  // prevent long deref chain
                try
                {
                    Device device = DX3D.Device;

                    string currentTech = null;

                    effect.SetValue("SpecExpon", this.ModelType.MeshSet.SpecularPower); // same handle being written, but different value depending on actual ship type.
                    effect.SetValue("SpecExpon2", this.ModelType.MeshSet.SpecularPower2);
                    effectRef.SetTextures(Texture, SpecularTexture, NormalTexture, Battle.Current.BackgroundEnvMap);

                    Matrix wvXf = device.GetTransform(TransformState.View) * device.GetTransform(TransformState.Projection);  // used for const ops


                    Mesh curMesh = null;
                    int passCount = 0;

                    Matrix worldXf = Matrix.Identity; // init to prevent warning
                    Matrix wvpXf = Matrix.Identity;
                    Matrix worldITXf = Matrix.Identity;
                    bool useFFP = true; // not entirely sure why I'm using FFP pipeline at all, extract this and use shadermehs for all, but for now, might provide good debug and fallback features.
                    bool softShadowsOnShip = false;
                    for (int lodLvl = 0; lodLvl < (LODLists.Length - 1); lodLvl++) // skip nearest stab list, since there's less than two in there, call it void if none used depending on render state
                    {

                        // The loop bound skips the trailing list, which holds only newly added
                        // models. Levels with no technique are skipped too, and in LoadAssets the
                        // techniques array never fills that slot.
                        if (LODLists[lodLvl].Count == 0 || !hasVisible[lodLvl] || this.techniques[lodLvl] == null) continue; // nothing to draw this time around for this meshNum or LOD levl

                        // unlike stab list, each mesh supported by default, effect techniques are used only if available       
                        int meshIndex = (lodLvl <= maxMeshLod) ? lodLvl : maxMeshLod;
                        // A debug technique set on the shared effect overrides every set's
                        // per-level technique.
                        string thisTech = effectRef.DebugTechnique == null ? this.techniques[lodLvl] : effectRef.DebugTechnique;


                        if (thisTech != currentTech)
                        {
                            // Ends whatever technique the previous level started before the next
                            // one is switched in. On the first pass nothing has begun yet, and
                            // this relies on the effect tolerating that.
                            effect.EndPass();
                            effect.End();
                            // Names not listed here leave useFFP, passCount and softShadowsOnShip
                            // as they were set for the previous technique, yet currentTech still
                            // changes. Any new shader technique therefore needs a case here.
                            switch (thisTech)
                            {
                                case "NoShaders":
                                    {
                                        softShadowsOnShip = false;
                                        passCount = 0;
                                        // The fixed-function path reads the diffuse texture from
                                        // stage 0 directly; the effect textures set above are not
                                        // used by it.
                                        device.SetTexture(0, Texture.Texture); // used directly in no shaders pass
                                        useFFP = true;
                                    }
                                    break;
                                case "SpecularMap":
                                case "EnvSpecularMap":
                                case "NormalSpecularMap":
                                case "EnvNormalSpecularMap":
                                case "SpecularMap_SM":
                                case "EnvSpecularMap_SM":
                                case "NormalSpecularMap_SM":
                                case "EnvNormalSpecularMap_SM":                      
                                case "ShadowOrLit":
                                case "LightSpaceZ":
                                case "ShadowMapVal":
                                    {
                                        // Shaders that need tangent-frame data must draw the NTB
                                        // mesh, which LoadAssets only creates when NeedNTBMesh is
                                        // true for that technique.
                                        softShadowsOnShip = BattleModelFX.NeedNTBMesh(this.techniques[lodLvl]);
                                        passCount = 1;
                                        useFFP = false;
                                    }
                                    break;
                                default:
                                    break;
                            }


                            currentTech = thisTech;
                            if (!useFFP)
                            {
                                effect.Technique = currentTech;
                                effect.Begin();
                                effect.BeginPass(0);
                            }
                        }

                        // pick the mesh
                        if (softShadowsOnShip)
                        {
                            curMesh = this.ModelType.MeshSet.Meshes[meshIndex].Mesh.MeshNTB;
                        }
                        else
                        {
                            curMesh = this.ModelType.MeshSet.Meshes[meshIndex].Mesh.Mesh;
                        }


                        // for ffp pipeline
                        if (useFFP)
                        {
                            // This writes into the shared mesh set's material, so every render set
                            // using this mesh set sees the change.
                            ModelType.MeshSet.Meshes[meshIndex].Materials[0].Power = this.ModelType.MeshSet.SpecularPower;
                            device.Material = this.ModelType.MeshSet.Meshes[meshIndex].Materials[0];
                        }

                        for (LinkedListNode<IPlayerModel> node = LODLists[lodLvl].First; node != null; node = node.Next)
                        {
                            IPlayerModel model = node.Value;
                            if (!model.Hidden)
                                if (model.InView)
                                {
                                    worldXf = model.ToWorldMatrix;


                                    if (passCount > 0)
                                    {
                                        // Shader paths need the world-view-projection matrix and
                                        // the inverse-transpose world matrix, used for normals.
                                        // Both are computed per model only when a shader pass is
                                        // active.
                                        wvpXf = worldXf * wvXf;
                                        worldITXf = Matrix.Invert(worldXf);
                                        worldITXf = Matrix.Transpose(worldITXf);
                                    }

                                    if(useFFP)
                                    {
                                        device.SetTransform(TransformState.World, worldXf);
                                        curMesh.DrawSubset(0);
                                    }
                                    else
                                    {
                                        effect.SetValue("WorldXf", worldXf);

                                        if (passCount > 0)
                                        {
                                            effect.SetValue("WvpXf", wvpXf);
                                            effect.SetValue("WorldITXf", worldITXf);
                                        }

                                        effect.CommitChanges();
                                        curMesh.DrawSubset(0);
                                    }
                                }
                        }
                    }
                }
                catch (Exception) { }// bullet shouldn't be showing in some error case


                // Runs after the try block, so an exception in the draw loop still closes any open
                // pass before the next render set begins its own.
                effect.EndPass();
                effect.End();
            }

       

            internal void RenderForShadowMap(Camera cam, ShadowMapFX smEffect, bool forPlanet)
            {

                smEffect.SetZBias(this.ModelType.MeshSet.ShadowZBias, this.ModelType.MeshSet.ShadowSlopeZBias);

                Effect effect = smEffect.Effect; // prevent long deref chain


                try
                {
                    Device device = DX3D.Device;

                    Matrix wvXf = device.GetTransform(TransformState.View) ; // used for const ops


                    // Planet shadows take every level from 0 up to the close level. Ship shadows
                    // take only the close level (maxMeshLod + 1), so only models within 2500 units
                    // cast onto ships. The trailing new-model list is never included.
                    int iMin = forPlanet ? 0 : this.maxMeshLod + 1;
                    int iMax = forPlanet ? (this.LODLists.Length - 1) : this.maxMeshLod + 1;

                    
                    for (int lodLvl = iMin; lodLvl <= iMax; lodLvl++) // inc stab list
                    {
                        if (!hasVisible[lodLvl]) continue;
                        if (LODLists[lodLvl].Count == 0 ) continue; // nothing to draw this time around for this lod levl
                        int meshIndex = (lodLvl <= maxMeshLod) ? lodLvl : maxMeshLod;

                        Mesh curMesh = this.ModelType.MeshSet.Meshes[meshIndex].Mesh.Mesh;
                        
                        // For the stab list, just use the default current code, it'll prolly work.  Or later careful review here
                        Matrix worldXf, worldViewXf;
                        for (LinkedListNode<IPlayerModel> node = LODLists[lodLvl].First; node != null; node = node.Next)
                        {
                            IPlayerModel model = node.Value;
                            if (!model.Hidden)                              
                                if (model.InView)
                                {
                                    // Ships in view still fill the lists, but only defences and
                                    // ground units are drawn into the planet shadow map.
                                    if (forPlanet && !(model is BDefence || model is BGroundUnit)) continue; // only defences and ground units cast shadows on planets

                                    worldXf = model.ToWorldMatrix;
                                    worldViewXf = worldXf * wvXf;
                                    effect.SetValue("g_mWorldView", worldViewXf);
                                   

                                    effect.CommitChanges();
                                    curMesh.DrawSubset(0);

                                }

                        }

                    }
                }
                catch (Exception) { }// bullet shouldn't be showing in some error case
            }










            internal void RenderHighVis(Camera cam)
            {
                try
                {
                    // The scale is taken once from the first model and applied to the whole set,
                    // which assumes all models in a set share HighVisScale. Until it is set,
                    // highVisScale stays 0, which also affects shield and selection scale.
                    if (!scaleMatrixSet)
                    {
                        if (Models.Count > 0)
                        {
                            this.highVisScale = this.Models[0].HighVisScale;
                            this.scaleMatrix = Matrix.Scaling(this.highVisScale, this.highVisScale, this.highVisScale);
                            this.scaleMatrixSet = true;
                        }
                    }

                    Device device = DX3D.Device;

              

                    int meshIndex = 0;
                
                    // High-visibility mode always draws the coarsest-detail mesh index 0 for every
                    // LOD level, so one mesh is bound for the whole pass.
                    Mesh curMesh = this.ModelType.MeshSet.Meshes[meshIndex].Mesh.Mesh;
                  
                    device.Material = highVisMat;

                    // This loop includes the trailing new-model list, unlike the main render pass.
                    for (int lodLvl = 0; lodLvl < LODLists.Length; lodLvl++)
                    {
                        if (LODLists[lodLvl].Count == 0 || !hasVisible[lodLvl]) continue; // nothing to draw this time around for this meshNum or LOD levl

                        Matrix worldXf;
                        for (LinkedListNode<IPlayerModel> node = LODLists[lodLvl].First; node != null; node = node.Next)
                        {
                            
                            IPlayerModel model = node.Value;
                            if(!model.Hidden)
                            if (model.InView)
                            {
                                worldXf = model.ToWorldMatrix;
                                // Scale is applied in model space, before the world transform, so
                                // models grow about their own origin.
                                worldXf = scaleMatrix * worldXf;

                               
                                device.SetTransform(TransformState.World, worldXf);
                                curMesh.DrawSubset(0);
                            }

                        }

                    }
                }
                catch (Exception) { }// bullet shouldn't be showing in some error case
            }


            internal void RenderShields(BattleViewer bv)
            {
                for (int lodLvl = 0; lodLvl < LODLists.Length; lodLvl++)
                {
                    if (LODLists[lodLvl].Count == 0 || !hasVisible[lodLvl]) continue; // nothing to draw this time around for this meshNum or LOD levl
                   
                  
                    MilitaryObject mo;
                    foreach(IPlayerModel model in LODLists[lodLvl])
                    {
                        // not just visible, but all of them: the idea is to make something that looks cool, but then us that 
                        // same color to mark target when selected, like any good game
                        if (model.InView)
                        {
                            mo = model as MilitaryObject;
                            if (mo != null)
                            {
                                // allows damaged drones + psi affected objs to still show a shieldcolor or select indicator/choose to have none
                                int shieldColor = mo.GetShieldColor();
                                if (shieldColor != 0)
                                {
                                    // Shields match the enlarged model size when high-visibility
                                    // mode is on.
                                    float scale = (bv.UseHighVisMode()) ? this.highVisScale : 1;
                                    EnergyShield.RenderShield(mo, bv, shieldColor, scale);
                                }
                            }

                        }


                    }
                }

            }


            internal void RenderSelected(BattleViewer bv)
            {
                bool marked;
                Color markColor;
                float angleDegrees;

                Vector3 camPos = bv.CameraPos;

                for (int lodLvl = 0; lodLvl < LODLists.Length; lodLvl++)
                {
                    if (LODLists[lodLvl].Count == 0 || !hasVisible[lodLvl]) continue; // nothing to draw this time around for this meshNum or LOD levl

                    MilitaryObject mo;
                    foreach (IPlayerModel model in LODLists[lodLvl])
                    {
                        // not just visible, but all of them: the idea is to make something that looks cool, but then us that 
                        // same color to mark target when selected, like any good game
                        if (model.InView)
                        {

                            mo = model as MilitaryObject;
                            if (mo != null)
                            {
                                // allows damaged drones + psi affected objs to still show a shieldcolor or select indicator/choose to have none
                                marked = false;
                                markColor = Color.Black;
                                // Psi states take precedence over the selection colour; a
                                // selected, panicking object shows gold.
                                if (mo.CurrentPsiState != PsiState.None)
                                {
                                    if (mo.CurrentPsiState == PsiState.Panicking)
                                    {
                                        marked = true;
                                        markColor = Color.Gold;
                                    }
                                    else if (mo.CurrentPsiState == PsiState.FearRetreating)
                                    {
                                        marked = true;
                                        markColor = Color.LightYellow;
                                    }
                                    else if (mo.CurrentPsiState == PsiState.Surrendered)
                                    {
                                        marked = true;
                                        markColor = Color.White;
                                    }
                                }
                                if (!marked)
                                {
                                    if (mo.Selected)
                                    {
                                        marked = true;
                                        markColor = model.SelectionColor;
                                    }
                                }

                                if (marked)
                                {
                                    {
                                        // dont show dots in your face at close distance
                                        float distFromCam = (camPos - mo.Pos3).Length();
                                        // Alpha grows with distance relative to radius and is
                                        // clamped to 96..255. For example, a distance of 2000 and
                                        // a radius of 100 give 15*20 = 300, clamped to 255; at a
                                        // distance of 300 the value is 45, raised to 96.
                                        float markAlpha = 15 * distFromCam / mo.Radius;

                                        if (markAlpha > 255) markAlpha = 255;
                                        if (markAlpha < 96) markAlpha = 96;  // slightly off better shows selected attacking groups/wings too anyway

                                        int markColorCode = Color.FromArgb((int)markAlpha, markColor).ToArgb();

                                        float scale = (bv.UseHighVisMode()) ? this.highVisScale : 1;
                                        EnergyShield.RenderShield(mo, bv, markColorCode, scale);
                                    }

                                }
                            }

                        }


                    }
                }
            }



            internal void RenderEngines(BattleViewer bv)
            {
                // Engine quality 0 sets the cut-off to 0, which disables flares entirely for this
                // set.
                if (this.engineCutOffDist == 0) return;

                Vector3 camPos = bv.CameraPos;

                Device device = DX3D.Device;
              
                // single exhaust simple particle typs
                device.SetTexture(0, this.engineTE.Texture.Texture);
                for (int lodLvl = 0; lodLvl < LODLists.Length; lodLvl++)
                {
                    if (LODLists[lodLvl].Count == 0 || !hasVisible[lodLvl]) continue; // nothing to draw this time around for this meshNum or LOD levl
                   
                    MilitaryObject mo;
                    foreach(IPlayerModel model in LODLists[lodLvl])
                    {
                        // engines will be visible for ships that are close to, but slighly offscreen                        
                        if (!model.Hidden)
                        if (model.InView)
                       {
                        try
                        {
                            mo = model as MilitaryObject;
                            if (mo == null) continue; // only esssential ships, not drones or defences

                            float len = mo.EngineFlareLength;
                            if (len == 0) continue;


                            // Compared squared against squared cut-off distances, e.g. quality 1
                            // hides flares beyond 10000 units.
                            if ((mo.Pos3 - camPos).LengthSquared() > this.engineCutOffDist) continue;  // non-tiny ships at least will always show engines. TinyShips will register no engines ever.

                            MeshRef engine = this.engineMesh;

                            // if more than one engine mode is defined, we can render more than once
                            int count = 1;
                            InfoVector v;
                            // Draws one flare per consecutive "engine" info vector, starting at 1,
                            // and stops at the first missing index. A gap in the numbering hides
                            // all later engines.
                            while (true)
                            {
                                v = model.ProductionType.MeshSet.GetInfoVector("engine", count);
                                if (v == null) break; // not defined

                                Vector3 pos = v.Pos;

                                Vector3 dir = v.Dir;
                                // The flare is scaled so the mesh's unscaled X width matches the
                                // engine width. The Y axis is stretched by flare length.
                                float scale = v.Width / this.engineWidth;

                                Matrix localXf = Matrix.Scaling(scale, scale * len, scale);

                                // in this case, the end is now the start, and the end is inserted above the object.
                                Vector3 axis = new Vector3(0, 0, 1);
                                // A half turn about Z reverses the flare's Y direction so it
                                // trails behind the engine.
                                Matrix flipXf = Matrix.RotationAxis(axis, (float)Math.PI);
                                localXf *= flipXf;


                                Matrix xf = localXf * BattleObject.ToWorldShip(pos, dir, model.UpDir3);
                                xf *= model.ToWorldMatrix;

                                device.SetTransform(TransformState.World, xf);


                                // Offsetting by count puts each engine on a different frame of the
                                // same animation.
                                int curFrame = (engineAnim.CurrentFrame + count) % engineTE.FrameCount;
                                PointF baseUV = this.engineTE.GetFrameUV(0);
                                PointF uv = this.engineTE.GetFrameUV(curFrame);
                                Matrix textXf = Matrix.Identity;
                                // A translation-only texture matrix shifts the UVs from frame 0 to
                                // the current frame. This relies on the two-component texture
                                // transform the outer RenderEngines sets for stage 0.
                                textXf.M31 = uv.X - baseUV.X;
                                textXf.M32 = uv.Y- baseUV.Y;
                                device.SetTransform(TransformState.Texture0, textXf);

                                engine.Mesh.DrawSubset(0);
                               
                                count++;
                            }
                        }
                        catch (Exception) { } // dont want un-enginey thigs like the normal render crashing the game
                       }

                    }

                }
            }


            bool scaleMatrixSet = false;
            float highVisScale;
            Matrix scaleMatrix;


            public void Update(float time)
            {
                engineAnim.Update(time);
            }


            /// <summary>
            /// Squared distance (2500²), compared with squared camera distance in
            /// AssignModelsToLodLevels.
            /// </summary>
            const float superCloseDetailRange2 = 6.25E6F;

            public List<MilitaryObject> GetItemsForCloseShadowMap()
            {
                List<MilitaryObject> mos = new List<MilitaryObject>();
                MilitaryObject mo;
                // The close level at maxMeshLod + 1 holds the models within 2500 units at the
                // coarsest mesh index, filled in AssignModelsToLodLevels.
                foreach (IPlayerModel model in LODLists[maxMeshLod+1])
                {
                    mo = model as MilitaryObject;
                    if (mo != null) mos.Add(mo);
                }
                return mos;
            }

            /// <summary>
            /// Re-buckets every model into a LOD list each frame and sets hasVisible per list.
            /// Lists are walked in index order, so a model moved to a higher list may be visited
            /// again in the same call; it is then recomputed and normally stays put.
            /// </summary>
            public void AssignModelsToLodLevels(Camera cam)
            {
                // An empty set keeps last frame's hasVisible flags. No list can then hold models,
                // so the draw loops still skip every level.
                if (Models.Count == 0) return;

             

                for (int origLod = 0; origLod < (this.LODLists.Length); origLod++)
                {
                    this.hasVisible[origLod] = false;
                    LinkedListNode<IPlayerModel> node = LODLists[origLod].First;
                    while (node != null)
                    {
                        IPlayerModel model = node.Value;
                        int newLod;
                        float d2;
                        // Culling is by bounding sphere, so a model partly on screen still counts
                        // as in view.
                        if (cam.SphereInFrustum(model.Pos3, model.Radius))
                        {
                            // distances calculated between object and camera position are figured each frame
                            // ignoring the camera target, locking to the object, or centering on the screen, etc.
                            d2 = (model.Pos3 - cam.Pos).LengthSquared();

                            // The mesh set maps squared distance to a mesh index in 0..maxMeshLod,
                            // so no square root is taken per model.
                            newLod = this.ModelType.MeshSet.GetMeshIndexForDistance2(d2);
                            // special case for close camera, so high detail models are seen when zoomed in
                            if (newLod == maxMeshLod && d2 < (superCloseDetailRange2))
                            {
                                newLod += 1; // includes shadowmap + full hi resolution models
                            }
                            model.InView = true;
                            // Set only for lists that actually received an in-view model this
                            // frame. The render passes skip any list whose flag is false.
                            hasVisible[newLod] = true;
                        }
                        else
                        {
                            // Culled models are parked in list 0 with InView false. hasVisible[0]
                            // is left alone, so list 0 can hold a mix of visible and culled models
                            // and every draw loop must still test InView.
                            newLod = 0;
                            model.InView = false;
                        }
                        
                        

                        if (newLod != origLod)
                        {
                            // object was moved lod_old lists to lod_new's.
                            LinkedListNode<IPlayerModel> nextNode = node;
                            // Advance before the move: once the node is relinked into another
                            // list, its Next points into that list and the walk would continue
                            // there instead.
                            node = node.Next; // before invalidating node reference
                            LODLists[origLod].Remove(nextNode);
                            // The same node object is relinked rather than copied, so moving a
                            // model never allocates.
                            LODLists[newLod].AddFirst(nextNode);
                        }
                        else
                        {
                            node = node.Next;
                        }                       
                    }

                }


            }
        }
    }
}

/*
 * Windows Forms control that draws one military model with Direct3D 9 on the game's shared
 * graphics device and presents the frame straight into its own window. Assigning ModelType loads
 * the model's mesh set, selects its first texture and its highest-detail mesh, and loads optional
 * specular and normal maps. LOD and Quality together choose the shader technique, while Rotation,
 * Tilt and ViewDistance only move the model or camera and ask for a repaint. OnPaint sets up
 * projection, view and light, then RenderScene draws one mesh subset either through the shared
 * effect or through fixed-function state. Textures, the mesh set, the effect and the environment
 * map are reference-counted and released in Dispose.
 */
namespace Armada2526.SharedUI
{
    using System.Drawing;
    using System.Windows.Forms;

    using global::SlimDX;
    using global::SlimDX.Direct3D9;
    using Armada2526.Battle.Graphix;
    using Armada2526.CoreTypes;
    using Armada2526.D3DGraphics;


    /// <devdoc>
    /// Implements a control that displays a battle model
    /// </devdoc>
    /// 
    internal class MilitaryModelViewer : System.Windows.Forms.UserControl
    {
        #region Data members
        /// <summary>
        /// Guards Dispose so that reference counts are decremented only once, even if Dispose runs
        /// again.
        /// </summary>
        private bool alreadyDisposed;
        private MilitaryProductionItem _modelType;

        /// <summary>
        /// distance from 0,0,0 to camera
        /// </summary>
        private float _viewDistance;

#region Rotation
        private double _rotation;
        private double _tilt;
#endregion

        #region LODs
        /// <summary>
        /// 0 (lowest detail) to Meshes.Length-1 (highest detail)
        /// </summary>
        private int _lod;

        /// <summary>
        /// Diffuse texture chosen by TextureNumber; the specular and normal maps below come from
        /// the model's texture set and may be null.
        /// </summary>
        private TextureRef texture;
        private TextureRef specular;
        private TextureRef normal;
        private CreatedTextureRef envMap;
        private int _textureNumber;
        /// <summary>
        /// DirectX FX Handle
        /// </summary>
        private string technique;
        private bool _useTexture = true;
        
        /// <summary>
        /// References the shared BattleModelFX wrapper for the
        /// DirectX effects
        /// </summary>
        private BattleModelFX effectRef;

        /// <summary>
        /// Used when UseTexture is false
        /// </summary>
        private SingleColorTexture whiteTexture;
        #endregion

        private Quality5 _quality;

        #endregion

        public MilitaryModelViewer()
        {
            // Direct3D presents the finished frame straight into the window handle, so WinForms
            // background erasing and double buffering are turned off and all drawing happens in
            // OnPaint.
            SetStyle(ControlStyles.Opaque, true);
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.OptimizedDoubleBuffer, false);
            SetStyle(ControlStyles.UserPaint, true);
            UpdateStyles();

            BackColor = Color.DarkBlue;
            // Takes a reference on the shared effect wrapper; the matching DecRefCount is in
            // Dispose.
            effectRef = BattleModelFX.Get();
            // The sky dome is created before the environment map that is registered below; both
            // are released in Dispose.
            SkyDome.Create(Armada.GetExpansionOrBasePath(@"Art\Battle\DeepSpaceBackground.dds"));
            envMap = new SkyDomeEnvironmentMap();
            Armada.imageManager.RegisterBuffer(envMap);

            _quality = Quality5.Highest;
            // No model is set yet, so this call only applies the default camera distance and
            // angles.
            ResetView();
        }
        protected override void Dispose(bool disposing)
        {
            // Without this guard, a second Dispose would decrement the shared texture and effect
            // counts twice.
            if (alreadyDisposed) { return; }

            if (texture != null)
            {
                texture.DecRefCount();
            }
            if (specular != null)
            {
                specular.DecRefCount();
            }
            if (normal != null)
            {
                normal.DecRefCount();
            }
            if (whiteTexture != null)
            {
                whiteTexture = null;
            }
            // Balances the MeshSet.Load that was done when ModelType was assigned.
            if (ModelType != null)
            {
                ModelType.MeshSet.Release();
            }
            effectRef.DecRefCount();
            Armada.imageManager.ReleaseBuffer(envMap);
            SkyDome.ReleaseResources();

            base.Dispose(disposing);

            alreadyDisposed = true;
        }

        #region Properties

        /// <summary>
        /// When true, control displays as black.  
        /// This can be set to prevent thhe control from
        /// drawing when the text is changing.
        /// </summary>
        public bool DrawBlank
        {
            get;
            set;
        }


        public MilitaryProductionItem ModelType
        {
            get
            {
                return _modelType;
            }
            set
            {
                // Releases the previous model's meshes first so that each Load is matched by one
                // Release; assigning the same model again releases it and then reloads it.
                if (_modelType != null)
                {
                    _modelType.MeshSet.Release();
                }
                _modelType = value;
                if (_modelType != null)
                {
                    _modelType.MeshSet.Load();
                    // Resets to the new model's first texture; that setter loads it and drops the
                    // reference to the old one.
                    TextureNumber = 0;

                    // Selects the highest-detail mesh; the LOD setter also chooses the technique
                    // again and builds the NTB mesh if it is needed.
                    LOD = _modelType.MeshSet.Count - 1;

                    // Old maps are released before the lookup, so a model without a specular or
                    // normal entry ends up with null and not with the previous model's map.
                    if (specular != null)
                    {
                        specular.DecRefCount();
                    }
                    if (normal != null)
                    {
                        normal.DecRefCount();
                    }
                    // The texture set is asked for its Specular entry under the All key, and a
                    // null name means there is no such map; the returned names are made relative
                    // to the Art folder.
                    string specularFileName = _modelType.TextureSet.GetTextureNameFor("Specular", "All");
                    if (specularFileName != null)
                    {
                        specularFileName = "Art\\" + specularFileName;
                        specular = Armada.imageManager.LoadTexture(specularFileName);
                    }
                    else
                    {
                        specular = null;
                    }
                    string normalFileName = _modelType.TextureSet.GetTextureNameFor("Normal", "All");
                    if (normalFileName != null)
                    {
                        normalFileName = "Art\\" + normalFileName;
                        normal = Armada.imageManager.LoadTexture(normalFileName);
                    }
                    else
                    {
                        normal = null;
                    }
                }
            }
        }
        /// <summary>
        /// Distance from 0,0,0 to camera
        /// </summary>
        public float ViewDistance
        {
            get
            {
                return _viewDistance;
            }
            set
            {
                _viewDistance = value;
                // Clamped to the range 200 to 5000: 150 becomes 200 and 8000 becomes 5000.
                if (_viewDistance < 200)
                {
                    _viewDistance = 200;
                }
                if (_viewDistance > 5000)
                {
                    _viewDistance = 5000;
                }
                Invalidate();
            }
        }

        /// <summary>
        /// In radians.  Rotation of the model around its -y axis.
        /// </summary>
        public double Rotation
        {
            get
            {
                return _rotation;
            }
            set
            {
                _rotation = value;
                Invalidate();
            }
        }

        /// <summary>
        /// In Radians.  Tilt of the model around its own x-axis.
        /// </summary>
        public double Tilt
        {
            get
            {
                return _tilt;
            }
            set
            {
                _tilt = value;
                Invalidate();
            }
        }

        /// <summary>
        /// Index into Meshes
        /// </summary>
        public int LOD
        {
            get
            {
                return _lod;
            }
            set
            {
                _lod = value;
                // Clamps to a valid mesh index: 7 with three meshes becomes 2, and a negative
                // value or no model gives 0.
                if (_lod < 0 || ModelType == null)
                {
                    _lod = 0;
                }
                else if (_lod >= ModelType.MeshSet.Meshes.Count)
                {
                    _lod = ModelType.MeshSet.Meshes.Count - 1;
                }
                // The technique depends on the LOD, so it must be chosen again before checking
                // whether that technique needs the NTB mesh.
                SetTechnique();

                // The NTB variant of the mesh is built lazily, the first time a technique needs
                // it, and then stays on the mesh for later selections.
                if (BattleModelFX.NeedNTBMesh(technique))
                {
                    if (ModelType.MeshSet.Meshes[_lod].Mesh.MeshNTB == null)
                    {
                        ModelType.MeshSet.Meshes[_lod].Mesh.CreateNTBMesh(Armada.GraphicsDevice);
                    }
                }

                Invalidate();
            }
        }

        public int TextureNumber
        {
            get
            {
                return _textureNumber;
            }
            set
            {
                // Releases the current texture before loading another, so each LoadTexture is
                // balanced by one DecRefCount.
                if (texture != null)
                {
                    texture.DecRefCount();
                }
                _textureNumber = value;
                // Clamped to the texture set's range: -1 becomes 0, and an index past the end
                // becomes the last texture.
                if (_textureNumber < 0 || ModelType == null)
                {
                    _textureNumber = 0;
                }
                else if (_textureNumber >= ModelType.TextureSet.Textures.Count)
                {
                    _textureNumber = ModelType.TextureSet.Textures.Count - 1;
                }

                string textureFileName = "Art\\" + _modelType.TextureSet.Textures[_textureNumber].FileName;
                texture = Armada.imageManager.LoadTexture(textureFileName);

                Invalidate();
            }
        }

        public bool UseTexture
        {
            get
            {
                return _useTexture;
            }
            set
            {
                _useTexture = value;
                // The white substitute is created once, the first time it is needed, and is kept
                // even when textures are turned back on.
                if (!_useTexture && whiteTexture == null)
                {
                    whiteTexture = new SingleColorTexture(Color.White);
                }
                Invalidate();
            }
        }

        public Quality5 Quality
        {
            get
            {
                return _quality;
            }
            set
            {
                _quality = value;
                // The technique name combines the current LOD's base technique with the quality,
                // so a change of quality needs a new lookup.
                SetTechnique();
                Invalidate();
            }
        }

        #endregion

        public void ResetView()
        {
            // Default camera: 1500 units away, tilted by 0.1π radians and turned by 0.3π radians.
            ViewDistance = 1500;
            Tilt = (float)(.1 * System.Math.PI);
            Rotation = (float)(.3 * System.Math.PI);
            if (ModelType != null)
            {
                LOD = ModelType.MeshSet.Count - 1;
                // Scales the distance to the model size and the control width: a bounding box
                // diagonal of 400 on a control 300 pixels wide gives 750 * 400 / 300 = 1000, which
                // the setter then clamps to the range 200 to 5000.
                ViewDistance = 750 * ModelType.MeshSet.BoundingBoxSize.Length() / Width;
            }
        }

        #region Paint

        protected override void OnPaint(PaintEventArgs e)
        {
            // Paints with GDI instead of Direct3D while blanked or before a model is assigned.
            if (DrawBlank || ModelType == null)
            {
                e.Graphics.FillRectangle(Brushes.Black, ClientRectangle);
                return;
            }

            Device device = Armada.GraphicsDevice;
            if (device == null)
            {
                return;
            }
            
            // Render target 0 is fetched here so that it can be disposed in finally, releasing the
            // surface reference taken by this call.
            Surface backBuffer = device.GetRenderTarget(0);
            try
            {
                // The colour target and the depth buffer are cleared separately, with depth set to
                // 1.0 so that drawn pixels pass the LessEqual test configured in SetRenderState.
                device.Clear(ClearFlags.Target, 20, 1.0f, 0);
                device.Clear(ClearFlags.ZBuffer, 0, 1.0f, 0);

                device.BeginScene();
                int screenWidth, screenHeight;
                SurfaceDescription d = device.GetRenderTarget(0).Description;
                screenWidth = d.Width;
                screenHeight = device.GetRenderTarget(0).Description.Height;

                float aspect = (float)screenWidth / (float)screenHeight;
                float fov = (float)System.Math.PI / 3.0f;
                // The near plane follows the camera to keep depth precision: at distance 1500 it
                // is 10, and at 5000 it is 3500; the far plane stays 20000 beyond the camera.
                float nearPlane = System.Math.Max(10, ViewDistance - 1500);
                float farPlane = ViewDistance + 20000;
                Matrix projMatrix = Matrix.PerspectiveFovLH(fov, aspect, nearPlane, farPlane);
                device.SetTransform(TransformState.Projection, projMatrix);

                // The camera sits on the negative z axis looking at the origin with y up, in a
                // left-handed system to match PerspectiveFovLH.
                Vector3 cameraPos = new Vector3(0, 0, -ViewDistance);
                Vector3 lookAtPoint = new Vector3(0, 0, 0);
                Matrix viewXf = Matrix.LookAtLH(cameraPos, lookAtPoint, new Vector3(0, 1, 0));
                device.SetTransform(TransformState.View, viewXf);

                device.SetTransform(TransformState.World, Matrix.Identity);

                CreateLights();

                RenderScene();
                device.EndScene();
                // The shared render target can be larger than this control, so a centred region
                // the size of the control is copied: a 1024x768 target and a 400x300 control give
                // a source rectangle at (312, 234).
                Rectangle sourceRect = new Rectangle(
                    (screenWidth - Width) / 2, (screenHeight - Height) / 2, Width, Height);
                device.Present(sourceRect, ClientRectangle, Handle);
            }
            catch (System.Exception)
            {
                // ignore all errors
            }
            finally
            {
                // Runs whether or not rendering finished; exceptions inside the try are swallowed,
                // so a failed frame is not presented and no error reaches the caller.
                backBuffer.Dispose();
            }
        }

        private void RenderScene()
        {
            SetRenderState();

            Device device = Armada.GraphicsDevice;
            device.SetTexture(0, texture.Texture);
            // Writes the model's specular power into the mesh's shared material before assigning
            // that material to the device for fixed-function lighting.
            ModelType.MeshSet.Meshes[LOD].Materials[0].Power = ModelType.MeshSet.SpecularPower;
            device.Material = ModelType.MeshSet.Meshes[LOD].Materials[0];

            // Matrices are applied in row-vector order: first the flip about Z by π, then the tilt
            // about X offset by π/2, then the spin about Y, then a vertical shift equal to the
            // bounding sphere centre's Z.
            Matrix worldXf = Matrix.RotationZ((float)System.Math.PI);
            worldXf *= Matrix.RotationX((float)(Tilt + .5 * System.Math.PI));
            worldXf *= Matrix.RotationAxis(new Vector3(0, 1, 0), (float)Rotation);
            Vector3 center = new Vector3(0, ModelType.MeshSet.BoundingSphereCentre.Z, 0);
            worldXf *= Matrix.Translation(center);
            device.SetTransform(TransformState.World, worldXf);

            Matrix WVPXf = Matrix.Identity;
            Matrix ITWorldXf = Matrix.Identity;

            // "NoShaders" selects the fixed-function path, which relies on the device transforms,
            // material, light and texture stage states set elsewhere; every other technique goes
            // through the shared effect.
            if (technique != "NoShaders")
            {
                effectRef.Effect.Technique = technique;
                effectRef.SetLightAndViewData();
                effectRef.SetTextures(texture, specular, normal, envMap);
                if (!UseTexture)
                {
                    // Overrides the colour texture bound by SetTextures just above, so the model
                    // is drawn with its lighting and maps but with a plain white base colour.
                    effectRef.Effect.SetTexture("ColorTexture", whiteTexture.Texture);
                }

                Effect effect = effectRef.Effect;
                effect.SetValue("SpecExpon", ModelType.MeshSet.SpecularPower);
                effect.SetValue("SpecExpon2", ModelType.MeshSet.SpecularPower2);
                effect.SetValue<float>("Ks", 1);

                Matrix viewXf = device.GetTransform(TransformState.View);
                Matrix projXf = device.GetTransform(TransformState.Projection);
                Matrix WVXf = Matrix.Identity;

                // Despite its name, WVXf holds view times projection; multiplying worldXf by it
                // gives the full world-view-projection matrix.
                WVXf = viewXf * projXf;

                WVPXf = worldXf * WVXf;
                // The inverse transpose of the world matrix is the standard transform for normals,
                // passed to the shader as WorldITXf.
                ITWorldXf = Matrix.Invert(worldXf);
                ITWorldXf = Matrix.Transpose(ITWorldXf);

                effect.SetValue("WorldXf", worldXf);
                effect.SetValue("WvpXf", WVPXf);
                effect.SetValue("WorldITXf", ITWorldXf);

                // Only pass 0 is run, and only subset 0 of the mesh is drawn, with material 0.
                effect.Begin();
                effect.BeginPass(0);
            }
            ModelType.MeshSet.Meshes[LOD].Mesh.Mesh.DrawSubset(0);
            if (technique != "NoShaders")
            {
                effectRef.Effect.EndPass();
                effectRef.Effect.End();
            }
        }

        private void CreateLights()
        {
            Device device = Armada.GraphicsDevice;

            // Sets the device's ambient colour and a single directional light in slot 0, which
            // fixed-function lighting uses.
            int lightColor = Color.FromArgb(0x404040).ToArgb();
            device.SetRenderState(RenderState.Ambient, lightColor);

            Light light = new Light();
            light.Type = LightType.Directional;
            light.Diffuse = Color.LightBlue;
            light.Specular = Color.White;
            light.Direction = new Vector3(5000, -3000, 1500);
            device.SetLight(0, light);
            device.EnableLight(0, true);
        }
        #endregion

        #region Set Render State
        private void SetRenderState()
        {
            Device device = Armada.GraphicsDevice;
            device.SetRenderState(RenderState.SourceBlend, Blend.SourceAlpha);
            device.SetRenderState(RenderState.DestinationBlend, Blend.InverseSourceAlpha);
            // Back faces are culled by counter-clockwise winding; the blend factors are set, but
            // alpha blending itself is switched off at the end.
            device.SetRenderState<Cull>(RenderState.CullMode, Cull.Counterclockwise);
            device.SetRenderState(RenderState.Lighting, true);
            device.SetRenderState(RenderState.SpecularEnable, true);

            // Modulate multiplies the texture by the lit diffuse colour, while SelectArg2 uses the
            // diffuse colour alone, which is how UseTexture = false takes effect without shaders.
            if (UseTexture)
            {
                device.SetTextureStageState(0, TextureStage.ColorOperation, TextureOperation.Modulate);
            }
            else
            {
                device.SetTextureStageState(0, TextureStage.ColorOperation, TextureOperation.SelectArg2);
            }
            device.SetTextureStageState(0, TextureStage.ColorArg1, TextureArgument.Texture);
            device.SetTextureStageState(0, TextureStage.ColorArg2, TextureArgument.Diffuse);
            device.SetRenderState(RenderState.ZEnable, true);
            device.SetRenderState<Compare>(RenderState.ZFunc, Compare.LessEqual);
            device.SetRenderState(RenderState.ZWriteEnable, true);
            device.SetRenderState(RenderState.AlphaBlendEnable, false);
        }

        private void SetTechnique()
        {
            // Techniques holds one base name per LOD, so ModelType must be non-null and LOD must
            // be a valid index before this runs.
            string techniqueBase = ModelType.MeshSet.Techniques[LOD];
            string newTechnique = effectRef.GetTechnique(techniqueBase, Quality);
            // Stored in a field so that RenderScene and the LOD setter can test the current
            // technique without reading it back from the effect.
            technique = newTechnique;
            effectRef.Effect.Technique = newTechnique;
        }
        #endregion

    }
}

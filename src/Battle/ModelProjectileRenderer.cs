/*
 * Keeps model projectiles grouped in one list per weapon type and draws them each frame. Each list
 * sits at its type's position in WeaponType.WeaponTypes, so InitForBattle must run before any
 * AddMissile to size the array. AddMissile and RemoveMissile keep the lists and a running total in
 * step, and the first missile of a type loads that type's graphics. Render sets shared device
 * state once, then binds each type's texture and material before drawing that type's missiles.
 * AfterBattle releases graphics for every type that was given a list.
 */
using System;
using System.Collections.Generic;
using Armada2526.CoreTypes;
using SlimDX.Direct3D9;
using SlimDX;
using Armada2526.Battle.UI;
using Armada2526.D3DGraphics;
using Armada2526.SlimDX;

namespace Armada2526.Battle
{
    /// <summary>
    /// Draws model projectiles in the world
    /// </summary>
    static class ModelProjectileRenderer
    {
        /// <summary>
        /// A slot stays null until a missile of that type arrives, so a non-null slot also marks a
        /// type whose graphics were loaded.
        /// </summary>
        private static List<IModelProjectile>[] missiles;
        private static int totalMissiles;

        static public void InitForBattle()
        {
            int numWeaponType = WeaponType.WeaponTypes.Count;
            missiles = new List<IModelProjectile>[numWeaponType];
            totalMissiles = 0;
        }
        static public void AfterBattle()
        {
            int numWeaponType = WeaponType.WeaponTypes.Count;
            for (int i = 0; i < numWeaponType; i++)
            {
                if (missiles[i] != null)
                {
                    ModelProjectileWeaponType modelPWT = WeaponType.WeaponTypes[i] as ModelProjectileWeaponType;
                    modelPWT.Release();
                }
            }
        }
        static public void Render(BattleViewer bv)
        {
            // Skips all render-state setup when nothing is registered.
            if (totalMissiles == 0) return;
            SetRenderStates();
            Device d = DX3D.Device;

            for (int j = 0; j < WeaponType.WeaponTypes.Count; j++)
            {
                if (missiles[j] == null || missiles[j].Count == 0) continue;

                ModelProjectileWeaponType modelPWt = WeaponType.WeaponTypes[j] as ModelProjectileWeaponType;
                d.SetTexture(0, modelPWt.Texture.Texture);
                d.Material = modelPWt.Material;

                foreach (IModelProjectile item in missiles[j])
                {
                    Vector3 dir = item.Dir;
                    dir.Normalize();
                    Vector3 temp = new Vector3(0, 0, 1);
                    // Builds an up vector perpendicular to the flight direction by removing temp's
                    // component along dir. +Y replaces +Z when dir is exactly +Z, since +Z would
                    // then cancel to zero. For dir (1,0,0) the dot with (0,0,1) is 0, so up stays
                    // (0,0,1).
                    if (temp == dir)
                    {
                        temp = new Vector3(0, 1, 0);
                    }
                    Vector3 up = temp - dir * Vector3.Dot(temp, dir);
                    up.Normalize();
                    Vector3 xvect = dir;
                    Vector3 yvect = -up;
                    Vector3 zvect = Vector3.Cross(-yvect, xvect);
                    Matrix mat = Helper.FromVectors(zvect, xvect, yvect, item.Pos);
                    // The scale is multiplied on the left, so under SlimDX's row-vector order the
                    // mesh is scaled in model space before being oriented and placed.
                    mat = modelPWt.ScaleMatrix * mat;
                    d.SetTransform(TransformState.World, mat);
                    modelPWt.Mesh.Mesh.DrawSubset(0);
                }
            }
        }
        public static void AddMissile(IModelProjectile m)
        {
            int index = WeaponType.WeaponTypes.IndexOf(m.MPWT);
            if (missiles[index] == null)
            {
                missiles[index] = new List<IModelProjectile>();
                // Graphics load only once per type, when its list is created.
                m.MPWT.LoadGraphics();
            }
            missiles[index].Add(m);
            totalMissiles++;
        }
        public static void RemoveMissile(IModelProjectile m)
        {
            int index = WeaponType.WeaponTypes.IndexOf(m.MPWT);
            missiles[index].Remove(m);
            totalMissiles--;
        }
        private static void SetRenderStates()
        {
            Device device = DX3D.Device;
            device.SetRenderState(RenderState.CullMode, Cull.Counterclockwise);
            device.SetRenderState(RenderState.Lighting, true);
            device.SetRenderState(RenderState.SpecularEnable, true);

            device.SetTextureStageState(0, TextureStage.ColorOperation, (int)TextureOperation.Modulate);
            device.SetTextureStageState(0, TextureStage.ColorArgument1, (int)TextureArgument.Texture);
            device.SetTextureStageState(0, TextureStage.ColorArgument2, (int)TextureArgument.Diffuse);

            device.SetRenderState(RenderState.ZEnable, true);
            device.SetRenderState(RenderState.ZFunc, Compare.LessEqual);
            device.SetRenderState(RenderState.ZWriteEnable, true);

            device.SetRenderState(RenderState.AlphaBlendEnable, false);
        }
    }
}

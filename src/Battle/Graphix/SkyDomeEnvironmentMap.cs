/*
 * Fills the cube texture from EnvironmentMap by drawing the sky dome into each of its six faces.
 * The base constructor calls the virtual Create, so this override runs while the object is being
 * constructed. It first allocates the texture, then loops over the faces. For each face it points
 * a camera at the origin along that face's axis, makes the face the render target and draws. The
 * previous render target is restored afterwards, but the projection and view transforms stay as
 * set here.
 */
using System;
using SlimDX;
using SlimDX.Direct3D9;

using Armada2526.D3DGraphics;

using Cydato;

namespace Armada2526.Battle.Graphix
{
    class SkyDomeEnvironmentMap : EnvironmentMap
    {
        public override void Create()
        {
            base.Create();

            Device device = Armada.GraphicsDevice;
            Surface oldTarget = device.GetRenderTarget(0);

            // A 90 degree field of view with aspect 1 makes each face's frustum cover exactly one
            // side of the cube.
            Matrix oldProj = Matrix.PerspectiveFovLH((float)(Math.PI / 2), 1, 1, 10000);
            device.SetTransform(TransformState.Projection, oldProj);

            for (int i = 0; i < 6; i++)
            {
                Camera cam = new Camera(Vector3.Zero, Vector3.Zero, Vector3.Zero);

                switch ((CubeMapFace)i)
                {
                    case CubeMapFace.PositiveX:
                        cam.LookAt = new Vector3(1, 0, 0);
                        cam.Up = new Vector3(0, 1, 0);
                        break;

                    case CubeMapFace.NegativeX:
                        cam.LookAt = new Vector3(-1, 0, 0);
                        cam.Up = new Vector3(0, 1, 0);
                        break;

                    // Faces looking along Y take a Z up vector, because a Y up vector would be
                    // parallel to the view direction and leave LookAtLH undefined; the signs
                    // follow the Direct3D cube face layout.
                    case CubeMapFace.PositiveY:
                        cam.LookAt = new Vector3(0, 1, 0);
                        cam.Up = new Vector3(0, 0, -1);
                        break;

                    case CubeMapFace.NegativeY:
                        cam.LookAt = new Vector3(0, -1, 0);
                        cam.Up = new Vector3(0, 0, 1);
                        break;

                    case CubeMapFace.PositiveZ:
                        cam.LookAt = new Vector3(0, 0, 1);
                        cam.Up = new Vector3(0, 1, 0);
                        break;

                    case CubeMapFace.NegativeZ:
                        cam.LookAt = new Vector3(0, 0, -1);
                        cam.Up = new Vector3(0, 1, 0);
                        break;
                }

                Matrix newView = Matrix.LookAtLH(cam.Pos, cam.LookAt, cam.Up);
                device.SetTransform(TransformState.View, newView);

                Surface newFace = CubeMap.GetCubeMapSurface((CubeMapFace)i, 0);
                device.SetRenderTarget(0, newFace);

                RenderScene(cam);

                // The surfaces from GetCubeMapSurface and GetRenderTarget hold references, so each
                // is disposed once it has been used.
                newFace.Dispose();
            }

            device.SetRenderTarget(0, oldTarget);
            oldTarget.Dispose();
        }

        /// <summary>
        /// Each face gets its own BeginScene/EndScene pair; subclasses may override this to draw
        /// other content into the map.
        /// </summary>
        protected virtual void RenderScene(Camera cam)
        {
            Device device = Armada.GraphicsDevice;

            device.BeginScene();
            SkyDome.Render(cam);
            device.EndScene();
        }
    }
}

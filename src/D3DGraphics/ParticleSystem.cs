/*
 * Runs one particle effect made of several emitters placed relative to a system position and
 * orientation. The constructor builds an orientation matrix from Dir and Up, starts the emitters
 * whose descriptor StartTime is 0, and queues the rest. Update advances the system clock, starts
 * queued emitters once their time arrives, then updates every active emitter. Moving or turning
 * the system re-derives emitter positions or directions from the descriptors through the same
 * matrix. Render draws only emitters whose bounding sphere passes the camera's frustum test.
 */
using System;
using System.Collections.Generic;

namespace Armada2526.D3DGraphics
{
    using global::SlimDX.Direct3D9;
    using global::SlimDX;

    class ParticleSystem
    {
        private Vector3 _pos;
        private Vector3 _dir;
        private Vector3 _up;
        /// <summary>
        /// Maps descriptor offsets and directions into the system's orientation; rebuilt by
        /// UpdateEmitterDirections whenever Dir or Up changes.
        /// </summary>
        Matrix rotationMatrix;

        /// <summary>
        /// Uses +y as the up vector.
        /// </summary>
        public ParticleSystem(ParticleSystemDescriptor d, Vector3 pos, Vector3 dir)
            : this(d, pos, dir, new Vector3(0, 1, 0))
        {
        }

        public List<ParticleEmitter> Emitters = new List<ParticleEmitter>();
        /// <summary>
        /// Emitter descriptors with a StartTime other than 0 wait here until Update's clock reaches
        /// it.
        /// </summary>
        private List<EmitterDescriptor> notYetStarted = new List<EmitterDescriptor>();
        Vector3 defaultUp = new Vector3(0, 1, 0);

        /// <summary>
        /// Constructor with up vector that does not match direction vector
        /// </summary>
        public ParticleSystem(ParticleSystemDescriptor d, Vector3 pos, Vector3 dir, Vector3 up)
        {
            Descriptor = d;
            // Pos is set while Emitters is still empty, so its setter moves nothing;
            // UpdateEmitterDirections then builds rotationMatrix, which CreateEmitter needs.
            Pos = pos;
            _dir = dir;
            _up = up;

            UpdateEmitterDirections();

            foreach (EmitterDescriptor ed in d.Emitters)
            {
                if (ed.StartTime == 0)
                {
                    CreateEmitter(ed);
                }
                else
                {
                    notYetStarted.Add(ed);
                }
            }
        }

        public ParticleSystemDescriptor Descriptor { get; private set; }

        public Vector3 Pos
        {
            get
            {
                return _pos;
            }
            set
            {
                _pos = value;
                foreach (ParticleEmitter pe in Emitters)
                {
                    // Each emitter sits at its descriptor offset rotated into the system's
                    // orientation, plus the system position.
                    pe.Pos = Vector3.TransformCoordinate(pe.Descriptor.Offset, rotationMatrix) + _pos;
                }
            }
        }

        public Vector3 Dir
        {
            get
            {
                return _dir;
            }
            set
            {
                _dir = value;
                UpdateEmitterDirections();
            }
        }

        public Vector3 Up
        {
            get
            {
                return _up;
            }
            set
            {
                _up = value;
                UpdateEmitterDirections();
            }
        }

        public float Time { get; private set; }

        /// <summary>
        /// True only when no emitter is still queued and every started emitter reports Finished; a
        /// descriptor with no emitters counts as finished at once.
        /// </summary>
        public bool Finished
        {
            get
            {
                foreach (ParticleEmitter pe in Emitters)
                {
                    if (!pe.Finished)
                        return false;
                }
                if (notYetStarted.Count > 0)
                    return false;
                return true;
            }
        }

        public void Update(float timeInterval)
        {
            Time += timeInterval;
            // Emitters whose start time has arrived are created first and removed from the queue
            // afterwards with the same test, because the list cannot change while it is being
            // enumerated.
            foreach (EmitterDescriptor ed in notYetStarted)
            {
                if (Time >= ed.StartTime)
                {
                    CreateEmitter(ed);
                }
            }
            notYetStarted.RemoveAll(x => Time >= x.StartTime);

            // Emitters started in this call are also updated with the full interval.
            foreach (ParticleEmitter pe in Emitters)
                pe.Update(timeInterval);
        }

        public void Render(Camera c)
        {
            foreach (ParticleEmitter pe in Emitters)
            {
                global::SlimDX.BoundingSphere sphere = pe.BoundingSphere;
                // The camera's frustum must already be built; emitters whose bounding sphere lies
                // wholly outside it are skipped, and render state is set and restored around each
                // draw.
                if (c.SphereInFrustum(sphere.Center, sphere.Radius))
                {
                    pe.SetRenderState();
                    pe.Render(c);
                    pe.RestoreRenderState();
                }
            }
        }

        public void Stop()
        {
            foreach (ParticleEmitter pe in Emitters)
            {
                // Only started emitters are flagged; emitters still queued can start later in
                // Update.
                pe.EmissionFinished = true;
            }
        }

        private void CreateEmitter(EmitterDescriptor ed)
        {
            // Offset, direction and the default up are rotated into the system's orientation, and
            // the emitter is placed at the rotated offset plus Pos.
            Vector3 offset = Vector3.TransformCoordinate(ed.Offset, rotationMatrix);
            Vector3 dir = Vector3.TransformCoordinate(ed.Direction, rotationMatrix);
            Vector3 up = Vector3.TransformCoordinate(defaultUp, rotationMatrix);

            ParticleEmitter pe = null;
            // Exact type comparison, so a subclass of ColorEmitterDescriptor does not match.
            if (ed.GetType() == typeof(ColorEmitterDescriptor))
            {
                pe = new ColoredPointParticleEmitter(ed, offset + Pos, dir);
            }

            pe.Up = up;

            Emitters.Add(pe);
        }

        private void UpdateEmitterDirections()
        {
            Vector3 upV = _up;
            upV.Normalize();
            Vector3 dirN = _dir;
            dirN.Normalize();
            if (upV == dirN || upV == -dirN)
                upV = new Vector3(0, 0, 1);  // don't believe this ever happens but protect against crash
            // Removes the part of Up that lies along Dir so u is perpendicular to it; right = u ×
            // dir completes the basis. With dir (0,0,1) and up (0,1,0), u stays (0,1,0) and right
            // is (1,0,0).
            Vector3 u = upV - dirN * Vector3.Dot(upV, dirN);
            u.Normalize();
            Vector3 right = Vector3.Cross(u, dirN);
            right.Normalize();
            rotationMatrix = SlimDX.Helper.FromVectors(right, u, dirN, Vector3.Zero);

            // Existing emitters get their descriptor direction and the default up rotated again
            // through the new matrix.
            foreach (ParticleEmitter pe in Emitters)
            {
                pe.Dir = Vector3.TransformCoordinate(pe.Descriptor.Direction, rotationMatrix);
                pe.Up = Vector3.TransformCoordinate(defaultUp, rotationMatrix);
            }
        }
    }
}

/*
 * Holds an object's position, facing direction and up vector, and lazily builds the matching world
 * matrix and its inverse. Every setter of these three vectors marks the cached world matrix dirty.
 * ToWorldMatrix rebuilds it through the overridable CalcToWorldMatrix only when it is next read,
 * and ToModelMatrix inverts that cached matrix.
 */
using System;
using SlimDX;

namespace Armada2526.Battle {
    class BattleObject {
        public BattleObject() {
            _pos = new Vector3(0, 0, 0);
            _dir = new Vector3(0, 0, 0);
            // Default up is negative Z, so ToWorldShip's z axis (the negated up) points along +Z.
            _upDir3 = new Vector3(0, 0, -1);
            // Starting OldPos at the position makes CurrentSpeed zero until the position changes.
            OldPos = _pos;
        }

        private Vector3 _pos;
        public Vector3 Pos3 {
            get { return _pos; }
            set {
                _pos = value;
                worldMatrixDirty = true;
            }
        }
        public Vector4 Pos {
            // w is 1 because this is a point, so translation applies to it; Dir uses w 0 for a
            // direction.
            get { return new Vector4(_pos.X, _pos.Y, _pos.Z, 1); }
            set {
                Pos3 = new Vector3(value.X, value.Y, value.Z);
            }
        }

        private Vector3 _dir;
        public Vector3 Dir3 {
            get { return _dir; }
            set {
                _dir = value;
                worldMatrixDirty = true;
            }
        }
        public Vector4 Dir {
            get { return new Vector4(_dir.X, _dir.Y, _dir.Z, 0); }
            set {
                Dir3 = new Vector3(value.X, value.Y, value.Z);
            }
        }

        private Vector3 _upDir3;
        public Vector3 UpDir3 { 
            get { return _upDir3; }
            set {
                _upDir3 = value;
                worldMatrixDirty = true;
            }
        }
        public Vector3 OldPos { get; protected set; }

        /// <summary>
        /// in u/sec (has time factor of .04 sec)
        /// </summary>
        public float CurrentSpeed {
            // Scales the distance from OldPos to units per second over a 40 ms step, e.g. 2 units
            // moved gives 2 * 1000 / 40 = 50.
            get { return (Pos3 - OldPos).Length() * 1000f / 40f; }
        }
        
        protected bool worldMatrixDirty = true;
        private Matrix worldMatrix;
        public Matrix ToWorldMatrix {
            get {

                // The flag is protected, so derived classes can force a rebuild when their own
                // inputs to CalcToWorldMatrix change.
                if (worldMatrixDirty) {
                    worldMatrixDirty = false;
                    worldMatrix = CalcToWorldMatrix();
                }

                return worldMatrix;
            }
        }
        
        public Matrix ToModelMatrix { 
            get {

                return ToModel(this.ToWorldMatrix, Pos3);
            } 
        }

        public bool Hidden { get; set; }
        public bool InView { get; set; }

        public virtual bool ShouldBeHidden() {
            return false;
        }

        public virtual Matrix CalcToWorldMatrix() {
            return ToWorldShip(_pos, _dir, _upDir3);
        }

        public static Matrix ToWorldShip(Vector3 pos, Vector3 dir, Vector3 upDir) {
            Vector3 x = dir;
            Vector3 z = -upDir;

            x.Normalize();
            z.Normalize();

            // Cross(up, dir) gives the third axis, but dir is only normalized and not made
            // perpendicular to up, so the rotation is orthonormal only when dir is already
            // perpendicular to up.
            Vector3 y = Vector3.Cross(-z, x);
            y.Normalize();

            Matrix m = Armada2526.SlimDX.Helper.FromVectors(y, x, z, pos);

            return m;
        }

        public static Matrix ToModelShip(Vector3 pos, Vector3 dir, Vector3 upDir) {
            return ToModel(ToWorldShip(pos, dir, upDir), pos);
        }

        /// <summary>
        /// The inverse of a world matrix of rotation and translation to pos.
        /// </summary>
        static Matrix ToModel(Matrix m, Vector3 pos) {
            // Clears the translation row, transposes the rotation (its inverse when orthonormal),
            // then sets the translation to minus pos projected on each axis, e.g. identity
            // rotation with pos (3,0,0) gives M41 = -3.
            m.M41 = m.M42 = m.M43 = 0;
            m = Matrix.Transpose(m);
            m.M41 = -(pos.X * m.M11) - (pos.Y * m.M21) - (pos.Z * m.M31);
            m.M42 = -(pos.X * m.M12) - (pos.Y * m.M22) - (pos.Z * m.M32);
            m.M43 = -(pos.X * m.M13) - (pos.Y * m.M23) - (pos.Z * m.M33);

            return m;
        }
    }
}

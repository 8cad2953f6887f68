// Stand-in for SlimDX (Direct3D 9 wrapper): 4x4 Matrix in the row-vector convention of Direct3D (v' = v * M), real arithmetic.
using System;

namespace SlimDX
{
	[Serializable]
	public struct Matrix : IEquatable<Matrix>
	{
		public float M11, M12, M13, M14;
		public float M21, M22, M23, M24;
		public float M31, M32, M33, M34;
		public float M41, M42, M43, M44;

		public static Matrix Identity
		{
			get { Matrix m = new Matrix(); m.M11 = 1; m.M22 = 1; m.M33 = 1; m.M44 = 1; return m; }
		}

		internal float this[int row, int column]
		{
			get
			{
				// Both accessors fold row and column into one index, row * 4 + column, so only
				// that sum is range-checked: (0, 5) reaches M22 here, whereas SlimDX's public
				// Matrix indexer throws ArgumentOutOfRangeException for any row or column outside
				// 0 to 3.
				switch( row * 4 + column )
				{
					case 0: return M11; case 1: return M12; case 2: return M13; case 3: return M14;
					case 4: return M21; case 5: return M22; case 6: return M23; case 7: return M24;
					case 8: return M31; case 9: return M32; case 10: return M33; case 11: return M34;
					case 12: return M41; case 13: return M42; case 14: return M43; case 15: return M44;
				}
				throw new ArgumentOutOfRangeException();
			}
			set
			{
				switch( row * 4 + column )
				{
					case 0: M11 = value; break; case 1: M12 = value; break; case 2: M13 = value; break; case 3: M14 = value; break;
					case 4: M21 = value; break; case 5: M22 = value; break; case 6: M23 = value; break; case 7: M24 = value; break;
					case 8: M31 = value; break; case 9: M32 = value; break; case 10: M33 = value; break; case 11: M34 = value; break;
					case 12: M41 = value; break; case 13: M42 = value; break; case 14: M43 = value; break; case 15: M44 = value; break;
					default: throw new ArgumentOutOfRangeException();
				}
			}
		}

		public void Invert() { this = Invert( this ); }

		public static Matrix Multiply( Matrix a, Matrix b )
		{
			Matrix r = new Matrix();
			for( int i = 0; i < 4; i++ )
				for( int j = 0; j < 4; j++ )
					r[i, j] = a[i, 0] * b[0, j] + a[i, 1] * b[1, j] + a[i, 2] * b[2, j] + a[i, 3] * b[3, j];
			return r;
		}
		public static Matrix operator *( Matrix a, Matrix b ) { return Multiply( a, b ); }

		public static Matrix Transpose( Matrix m )
		{
			Matrix r = new Matrix();
			for( int i = 0; i < 4; i++ )
				for( int j = 0; j < 4; j++ )
					r[i, j] = m[j, i];
			return r;
		}

		/// <summary>Inverse by cofactors; a singular matrix gives the zero matrix.</summary>
		public static Matrix Invert( Matrix m )
		{
			float[] a = new float[16];
			for( int i = 0; i < 16; i++ )
				a[i] = m[i / 4, i % 4];
			float[] inv = new float[16];
			inv[0] = a[5] * a[10] * a[15] - a[5] * a[11] * a[14] - a[9] * a[6] * a[15] + a[9] * a[7] * a[14] + a[13] * a[6] * a[11] - a[13] * a[7] * a[10];
			inv[4] = -a[4] * a[10] * a[15] + a[4] * a[11] * a[14] + a[8] * a[6] * a[15] - a[8] * a[7] * a[14] - a[12] * a[6] * a[11] + a[12] * a[7] * a[10];
			inv[8] = a[4] * a[9] * a[15] - a[4] * a[11] * a[13] - a[8] * a[5] * a[15] + a[8] * a[7] * a[13] + a[12] * a[5] * a[11] - a[12] * a[7] * a[9];
			inv[12] = -a[4] * a[9] * a[14] + a[4] * a[10] * a[13] + a[8] * a[5] * a[14] - a[8] * a[6] * a[13] - a[12] * a[5] * a[10] + a[12] * a[6] * a[9];
			inv[1] = -a[1] * a[10] * a[15] + a[1] * a[11] * a[14] + a[9] * a[2] * a[15] - a[9] * a[3] * a[14] - a[13] * a[2] * a[11] + a[13] * a[3] * a[10];
			inv[5] = a[0] * a[10] * a[15] - a[0] * a[11] * a[14] - a[8] * a[2] * a[15] + a[8] * a[3] * a[14] + a[12] * a[2] * a[11] - a[12] * a[3] * a[10];
			inv[9] = -a[0] * a[9] * a[15] + a[0] * a[11] * a[13] + a[8] * a[1] * a[15] - a[8] * a[3] * a[13] - a[12] * a[1] * a[11] + a[12] * a[3] * a[9];
			inv[13] = a[0] * a[9] * a[14] - a[0] * a[10] * a[13] - a[8] * a[1] * a[14] + a[8] * a[2] * a[13] + a[12] * a[1] * a[10] - a[12] * a[2] * a[9];
			inv[2] = a[1] * a[6] * a[15] - a[1] * a[7] * a[14] - a[5] * a[2] * a[15] + a[5] * a[3] * a[14] + a[13] * a[2] * a[7] - a[13] * a[3] * a[6];
			inv[6] = -a[0] * a[6] * a[15] + a[0] * a[7] * a[14] + a[4] * a[2] * a[15] - a[4] * a[3] * a[14] - a[12] * a[2] * a[7] + a[12] * a[3] * a[6];
			inv[10] = a[0] * a[5] * a[15] - a[0] * a[7] * a[13] - a[4] * a[1] * a[15] + a[4] * a[3] * a[13] + a[12] * a[1] * a[7] - a[12] * a[3] * a[5];
			inv[14] = -a[0] * a[5] * a[14] + a[0] * a[6] * a[13] + a[4] * a[1] * a[14] - a[4] * a[2] * a[13] - a[12] * a[1] * a[6] + a[12] * a[2] * a[5];
			inv[3] = -a[1] * a[6] * a[11] + a[1] * a[7] * a[10] + a[5] * a[2] * a[11] - a[5] * a[3] * a[10] - a[9] * a[2] * a[7] + a[9] * a[3] * a[6];
			inv[7] = a[0] * a[6] * a[11] - a[0] * a[7] * a[10] - a[4] * a[2] * a[11] + a[4] * a[3] * a[10] + a[8] * a[2] * a[7] - a[8] * a[3] * a[6];
			inv[11] = -a[0] * a[5] * a[11] + a[0] * a[7] * a[9] + a[4] * a[1] * a[11] - a[4] * a[3] * a[9] - a[8] * a[1] * a[7] + a[8] * a[3] * a[5];
			inv[15] = a[0] * a[5] * a[10] - a[0] * a[6] * a[9] - a[4] * a[1] * a[10] + a[4] * a[2] * a[9] + a[8] * a[1] * a[6] - a[8] * a[2] * a[5];
			float det = a[0] * inv[0] + a[1] * inv[4] + a[2] * inv[8] + a[3] * inv[12];
			Matrix r = new Matrix();
			if( det == 0 )
				return r;
			for( int i = 0; i < 16; i++ )
				r[i / 4, i % 4] = inv[i] / det;
			return r;
		}

		public static Matrix Translation( float x, float y, float z )
		{
			Matrix m = Identity;
			m.M41 = x; m.M42 = y; m.M43 = z;
			return m;
		}
		public static Matrix Translation( Vector3 v ) { return Translation( v.X, v.Y, v.Z ); }

		public static Matrix Scaling( float x, float y, float z )
		{
			Matrix m = Identity;
			m.M11 = x; m.M22 = y; m.M33 = z;
			return m;
		}
		public static Matrix Scaling( Vector3 v ) { return Scaling( v.X, v.Y, v.Z ); }

		public static Matrix RotationX( float angle )
		{
			float c = (float)Math.Cos( angle ), s = (float)Math.Sin( angle );
			Matrix m = Identity;
			m.M22 = c; m.M23 = s; m.M32 = -s; m.M33 = c;
			return m;
		}
		public static Matrix RotationY( float angle )
		{
			float c = (float)Math.Cos( angle ), s = (float)Math.Sin( angle );
			Matrix m = Identity;
			m.M11 = c; m.M13 = -s; m.M31 = s; m.M33 = c;
			return m;
		}
		public static Matrix RotationZ( float angle )
		{
			float c = (float)Math.Cos( angle ), s = (float)Math.Sin( angle );
			Matrix m = Identity;
			m.M11 = c; m.M12 = s; m.M21 = -s; m.M22 = c;
			return m;
		}
		/// <summary>Rotation by angle about the axis through the origin (clockwise looking along the axis, left-handed).</summary>
		public static Matrix RotationAxis( Vector3 axis, float angle )
		{
			Vector3 n = Vector3.Normalize( axis );
			float x = n.X, y = n.Y, z = n.Z;
			float c = (float)Math.Cos( angle ), s = (float)Math.Sin( angle ), t = 1f - c;
			Matrix m = Identity;
			m.M11 = t * x * x + c; m.M12 = t * x * y + s * z; m.M13 = t * x * z - s * y;
			m.M21 = t * x * y - s * z; m.M22 = t * y * y + c; m.M23 = t * y * z + s * x;
			m.M31 = t * x * z + s * y; m.M32 = t * y * z - s * x; m.M33 = t * z * z + c;
			return m;
		}
		/// <summary>Roll about Z first, then pitch about X, then yaw about Y.</summary>
		public static Matrix RotationYawPitchRoll( float yaw, float pitch, float roll )
		{
			return RotationZ( roll ) * RotationX( pitch ) * RotationY( yaw );
		}

		public static Matrix LookAtLH( Vector3 eye, Vector3 target, Vector3 up )
		{
			Vector3 zaxis = Vector3.Normalize( target - eye );
			Vector3 xaxis = Vector3.Normalize( Vector3.Cross( up, zaxis ) );
			Vector3 yaxis = Vector3.Cross( zaxis, xaxis );
			Matrix m = Identity;
			m.M11 = xaxis.X; m.M12 = yaxis.X; m.M13 = zaxis.X;
			m.M21 = xaxis.Y; m.M22 = yaxis.Y; m.M23 = zaxis.Y;
			m.M31 = xaxis.Z; m.M32 = yaxis.Z; m.M33 = zaxis.Z;
			m.M41 = -Vector3.Dot( xaxis, eye );
			m.M42 = -Vector3.Dot( yaxis, eye );
			m.M43 = -Vector3.Dot( zaxis, eye );
			return m;
		}

		public static Matrix PerspectiveFovLH( float fov, float aspect, float znear, float zfar )
		{
			float yScale = 1f / (float)Math.Tan( fov / 2f );
			Matrix m = new Matrix();
			m.M11 = yScale / aspect;
			m.M22 = yScale;
			m.M33 = zfar / (zfar - znear);
			m.M34 = 1;
			m.M43 = -znear * zfar / (zfar - znear);
			return m;
		}

		public static Matrix OrthoLH( float width, float height, float znear, float zfar )
		{
			Matrix m = Identity;
			m.M11 = 2f / width;
			m.M22 = 2f / height;
			m.M33 = 1f / (zfar - znear);
			m.M43 = znear / (znear - zfar);
			return m;
		}

		public static Matrix OrthoOffCenterLH( float left, float right, float bottom, float top, float znear, float zfar )
		{
			Matrix m = Identity;
			m.M11 = 2f / (right - left);
			m.M22 = 2f / (top - bottom);
			m.M33 = 1f / (zfar - znear);
			m.M41 = (left + right) / (left - right);
			m.M42 = (top + bottom) / (bottom - top);
			m.M43 = znear / (znear - zfar);
			return m;
		}

		public static bool operator ==( Matrix a, Matrix b )
		{
			for( int i = 0; i < 16; i++ )
				if( a[i / 4, i % 4] != b[i / 4, i % 4] )
					return false;
			return true;
		}
		public static bool operator !=( Matrix a, Matrix b ) { return !(a == b); }
		public bool Equals( Matrix other ) { return this == other; }
		public override bool Equals( object obj ) { return obj is Matrix && this == (Matrix)obj; }
		public override int GetHashCode()
		{
			int h = 0;
			for( int i = 0; i < 16; i++ )
				h = h * 31 + this[i / 4, i % 4].GetHashCode();
			return h;
		}
	}
}

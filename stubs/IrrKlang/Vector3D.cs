// Stand-in for irrKlang's Vector3D: a position, direction or velocity in sound space.
namespace IrrKlang
{
	public class Vector3D
	{
		public float X;
		public float Y;
		public float Z;

		public Vector3D(float x, float y, float z)
		{
			X = x;
			Y = y;
			Z = z;
		}
	}
}

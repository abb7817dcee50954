// Stand-in for Siemens NX's NXOpen.Vector3d.
namespace NXOpen
{
    public struct Vector3d
    {
        public double X;
        public double Y;
        public double Z;

        public Vector3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }
}

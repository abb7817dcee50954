// Stand-in for Siemens NX's NXOpen.Point3d.
namespace NXOpen
{
    public struct Point3d
    {
        public double X;
        public double Y;
        public double Z;

        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }
}

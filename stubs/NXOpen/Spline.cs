// Stand-in for Siemens NX's NXOpen.Spline: a spline of a degree through its defining points.
namespace NXOpen
{
    public class Spline : Curve
    {
        internal Spline(int degree, Point3d[] points)
        {
            Degree = degree;
            Points = points;
        }

        internal int Degree { get; }

        internal Point3d[] Points { get; }
    }
}

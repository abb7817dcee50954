// Stand-in for Siemens NX's NXOpen.Line: a straight line between two points.
namespace NXOpen
{
    public class Line : Curve
    {
        internal Line(Point3d startPoint, Point3d endPoint)
        {
            StartPoint = startPoint;
            EndPoint = endPoint;
        }

        public Point3d StartPoint { get; }

        public Point3d EndPoint { get; }
    }
}

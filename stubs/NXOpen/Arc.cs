// Stand-in for Siemens NX's NXOpen.Arc: an arc or circle about its centre, in the plane of its X and Y axes, from its
// start to its end angle (radians, measured from the X axis towards the Y axis).
namespace NXOpen
{
    public class Arc : Curve
    {
        internal Arc(Point3d centerPoint, Vector3d xDirection, Vector3d yDirection, double radius, double startAngle, double endAngle)
        {
            CenterPoint = centerPoint;
            XDirection = xDirection;
            YDirection = yDirection;
            Radius = radius;
            StartAngle = startAngle;
            EndAngle = endAngle;
        }

        public Point3d CenterPoint { get; }

        internal double Radius { get; }

        public double StartAngle { get; }

        public double EndAngle { get; }

        internal Vector3d XDirection { get; }

        internal Vector3d YDirection { get; }
    }
}

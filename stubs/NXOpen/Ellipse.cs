// Stand-in for Siemens NX's NXOpen.Ellipse: an ellipse or elliptical arc about its centre, its major radius along
// its X axis and its minor radius along its Y axis, from its start to its end angle (radians).
namespace NXOpen
{
    public class Ellipse : Curve
    {
        internal Ellipse(Point3d centerPoint, Vector3d xDirection, Vector3d yDirection, double majorRadius, double minorRadius,
            double startAngle, double endAngle)
        {
            CenterPoint = centerPoint;
            XDirection = xDirection;
            YDirection = yDirection;
            MajorRadius = majorRadius;
            MinorRadius = minorRadius;
            StartAngle = startAngle;
            EndAngle = endAngle;
        }

        internal Point3d CenterPoint { get; }

        internal double MajorRadius { get; }

        internal double MinorRadius { get; }

        internal double StartAngle { get; }

        internal double EndAngle { get; }

        internal Vector3d XDirection { get; }

        internal Vector3d YDirection { get; }
    }
}

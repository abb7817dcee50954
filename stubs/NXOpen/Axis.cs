// Stand-in for Siemens NX's NXOpen.Axis: a smart axis through a point along a direction.
namespace NXOpen
{
    public class Axis : SmartObject
    {
        internal Axis(Point3d origin, Vector3d direction)
        {
            Origin = origin;
            Direction = direction;
        }

        internal Point3d Origin { get; }

        internal Vector3d Direction { get; }
    }
}

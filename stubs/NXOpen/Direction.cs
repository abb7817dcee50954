// Stand-in for Siemens NX's NXOpen.Direction: a smart direction from a point.
namespace NXOpen
{
    public class Direction : SmartObject
    {
        internal Direction(Point3d origin, Vector3d vector)
        {
            Origin = origin;
            Vector = vector;
        }

        internal Point3d Origin { get; }

        internal Vector3d Vector { get; }
    }
}

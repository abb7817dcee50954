// Stand-in for Siemens NX's NXOpen.CoordinateSystem: an origin with its X and Y axes.
namespace NXOpen
{
    public class CoordinateSystem : SmartObject
    {
        internal CoordinateSystem(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            Origin = origin;
            XDirection = xDirection;
            YDirection = yDirection;
        }

        internal Point3d Origin { get; }

        internal Vector3d XDirection { get; }

        internal Vector3d YDirection { get; }

        /// <summary>The point at (x, y) in this coordinate system's plane.</summary>
        internal Point3d Place(double x, double y)
        {
            return new Point3d(Origin.X + x * XDirection.X + y * YDirection.X, Origin.Y + x * XDirection.Y + y * YDirection.Y,
                Origin.Z + x * XDirection.Z + y * YDirection.Z);
        }
    }
}

// Stand-in for Siemens NX's NXOpen.Plane: a smart plane through a point, with its normal.
namespace NXOpen
{
    public class Plane : SmartObject
    {
        internal Plane(Point3d origin, Vector3d normal)
        {
            Origin = origin;
            Normal = normal;
        }

        internal Point3d Origin { get; }

        internal Vector3d Normal { get; }
    }
}

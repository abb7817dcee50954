// Stand-in for Siemens NX's NXOpen.CartesianCoordinateSystem: a coordinate system of right-angled axes.
namespace NXOpen
{
    public class CartesianCoordinateSystem : CoordinateSystem
    {
        internal CartesianCoordinateSystem(Point3d origin, Vector3d xDirection, Vector3d yDirection)
            : base(origin, xDirection, yDirection)
        {
        }
    }
}

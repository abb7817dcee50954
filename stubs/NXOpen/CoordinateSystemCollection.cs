// Stand-in for Siemens NX's NXOpen.CoordinateSystemCollection: makes coordinate systems, the inputs of builders.
namespace NXOpen
{
    public class CoordinateSystemCollection
    {
        public CartesianCoordinateSystem CreateCoordinateSystem(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            return new CartesianCoordinateSystem(origin, xDirection, yDirection);
        }
    }
}

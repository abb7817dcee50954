// Stand-in for Siemens NX's NXOpen.PlaneCollection: makes smart planes, the inputs of builders.
namespace NXOpen
{
    public class PlaneCollection
    {
        public Plane CreatePlane(Point3d origin, Vector3d normal, SmartObject.UpdateOption update)
        {
            return new Plane(origin, normal);
        }
    }
}

// Stand-in for Siemens NX's NXOpen.AxisCollection: makes smart axes, the inputs of builders.
namespace NXOpen
{
    public class AxisCollection
    {
        public Axis CreateAxis(Point3d origin, Vector3d direction, SmartObject.UpdateOption update)
        {
            return new Axis(origin, direction);
        }
    }
}

// Stand-in for Siemens NX's NXOpen.DirectionCollection: makes smart directions, the inputs of builders.
namespace NXOpen
{
    public class DirectionCollection
    {
        public Direction CreateDirection(Point3d origin, Vector3d vector, SmartObject.UpdateOption update)
        {
            return new Direction(origin, vector);
        }
    }
}

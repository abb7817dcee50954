// Stand-in for Siemens NX's NXOpen.Direction: a smart direction from a point.
namespace NXOpen
{
    public class Direction : SmartObject
    {
        internal Direction(Vector3d vector)
        {
            Vector = vector;
        }

        internal Vector3d Vector { get; }
    }
}

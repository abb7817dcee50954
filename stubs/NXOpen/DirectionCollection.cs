// Stand-in for Siemens NX's NXOpen.DirectionCollection: makes smart directions, the inputs of builders.
namespace NXOpen
{
    public class DirectionCollection
    {
        public Direction CreateDirection(Point3d origin, Vector3d vector, SmartObject.UpdateOption update)
        {
            return new Direction(vector);
        }

        /// <summary>The sketch's normal from its origin, or against it.</summary>
        public Direction CreateDirection(Sketch sketch, Sense sense, SmartObject.UpdateOption update)
        {
            Matrix3x3 m = sketch.Orientation.Element;
            double s = sense == Sense.Reverse ? -1 : 1;
            return new Direction(new Vector3d(m.Zx * s, m.Zy * s, m.Zz * s));
        }
    }
}

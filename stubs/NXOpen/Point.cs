// Stand-in for Siemens NX's NXOpen.Point: a point at coordinates in part units.
namespace NXOpen
{
    public class Point : SmartObject
    {
        internal Point(Point3d coordinates)
        {
            Coordinates = coordinates;
        }

        public Point3d Coordinates { get; }
    }
}

// Stand-in for Siemens NX's NXOpen.PointCollection: the part's points that no sketch holds.
using System.Collections.Generic;

namespace NXOpen
{
    public class PointCollection
    {
        internal readonly List<Point> Points = new List<Point>();

        public Point CreatePoint(Point3d coordinates)
        {
            var point = new Point(coordinates);
            Points.Add(point);
            return point;
        }
    }
}

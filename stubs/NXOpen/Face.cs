// Stand-in for Siemens NX's NXOpen.Face: a face of a body, kept as the polygon of its boundary points.
using System.Collections.Generic;

namespace NXOpen
{
    public class Face : NXObject
    {
        internal Face(IEnumerable<Point3d> points)
        {
            Points = new List<Point3d>(points);
        }

        internal List<Point3d> Points { get; }
    }
}

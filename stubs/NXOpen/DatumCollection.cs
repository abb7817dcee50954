// Stand-in for Siemens NX's NXOpen.DatumCollection: a part's datum planes.
using System.Collections.Generic;

namespace NXOpen
{
    public class DatumCollection
    {
        internal readonly List<DatumPlane> Planes = new List<DatumPlane>();

        public DisplayableObject[] ToArray()
        {
            return Planes.ToArray();
        }

        /// <summary>A fixed datum plane through the origin, its normal the matrix's Z row.</summary>
        public DatumPlane CreateFixedDatumPlane(Point3d origin, Matrix3x3 matrix)
        {
            var plane = new DatumPlane(origin, new Vector3d(matrix.Zx, matrix.Zy, matrix.Zz));
            Planes.Add(plane);
            return plane;
        }
    }
}

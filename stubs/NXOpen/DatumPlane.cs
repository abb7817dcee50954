// Stand-in for Siemens NX's NXOpen.DatumPlane: a datum plane through a point, with its normal; a datum plane
// feature's own, or a fixed one.
using NXOpen.Features;

namespace NXOpen
{
    public class DatumPlane : DisplayableObject
    {
        internal DatumPlane(Point3d origin, Vector3d normal)
        {
            Origin = origin;
            Normal = normal;
        }

        public Point3d Origin { get; }

        public Vector3d Normal { get; }

        /// <summary>The datum plane feature the plane is of; null for a fixed plane.</summary>
        internal Feature Feature { get; set; }
    }
}

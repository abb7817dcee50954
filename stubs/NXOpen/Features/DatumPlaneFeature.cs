// Stand-in for Siemens NX's NXOpen.Features.DatumPlaneFeature: a datum plane feature and its plane, kept in the
// model text as the plane's origin and normal.
namespace NXOpen.Features
{
    public class DatumPlaneFeature : Feature
    {
        internal DatumPlaneFeature(Part part, string featureName, double[] plane)
            : base(part, featureName)
        {
            DatumPlane = new DatumPlane(new Point3d(plane[0], plane[1], plane[2]), new Vector3d(plane[3], plane[4], plane[5])) { Feature = this };
            part.Datums.Planes.Add(DatumPlane);
        }

        public DatumPlane DatumPlane { get; }

        internal override string Data =>
            BasePart.Format(DatumPlane.Origin.X, DatumPlane.Origin.Y, DatumPlane.Origin.Z, DatumPlane.Normal.X, DatumPlane.Normal.Y, DatumPlane.Normal.Z);
    }
}

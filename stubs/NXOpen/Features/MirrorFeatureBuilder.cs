// Stand-in for Siemens NX's NXOpen.Features.MirrorFeatureBuilder: copies the faces of features mirrored in a plane
// (an existing datum plane, or a new plane), in the bodies they belong to.
using System;

namespace NXOpen.Features
{
    public class MirrorFeatureBuilder : FeatureBuilder
    {
        internal MirrorFeatureBuilder(Part part)
            : base(part)
        {
        }

        public enum PlaneOptions
        {
            Existing,
            New
        }

        public SelectFeatureList FeatureSet { get; } = new SelectFeatureList();

        public PlaneOptions PlaneOption { get; set; }

        public SelectDatumPlane Plane { get; } = new SelectDatumPlane();

        public NXOpen.Plane PlaneConstructor { get; set; }

        internal override NXObject Build()
        {
            Feature[] seeds = FeatureSet.GetArray();
            bool existing = PlaneOption == PlaneOptions.Existing;
            if (seeds.Length == 0 || (existing ? (object)Plane.Value : PlaneConstructor) == null)
            {
                throw new InvalidOperationException("NX needs features and a plane to mirror them in.");
            }
            var mirror = Mirror(existing ? Plane.Value.Origin : PlaneConstructor.Origin, existing ? Plane.Value.Normal : PlaneConstructor.Normal);
            Feature feature = Part.Features.Add("Mirror Feature", seeds);
            PatternFeatureBuilder.Copy(seeds, new[] { mirror }, feature.GetFeatureName(), true);
            return feature;
        }

        /// <summary>Placing in a mirror through the point with the normal.</summary>
        internal static (Func<Point3d, Point3d> Place, Func<Point3d, Point3d> Turn) Mirror(Point3d origin, Vector3d normal)
        {
            Point3d n = Solid.Unit(Solid.Of(normal));
            return (p => Solid.Plus(origin, Solid.Reflect(Solid.Minus(p, origin), n)), v => Solid.Reflect(v, n));
        }
    }
}

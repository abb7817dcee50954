// Stand-in for Siemens NX's NXOpen.Features.PatternFeatureBuilder: copies the faces of features to each further
// instance of a linear (pitches in part units) or circular (pitch in degrees) layout, in the bodies they belong to.
using System;
using System.Collections.Generic;
using System.Linq;
using NXOpen.GeometricUtilities;

namespace NXOpen.Features
{
    public class PatternFeatureBuilder : FeatureBuilder
    {
        internal PatternFeatureBuilder(Part part)
            : base(part)
        {
            PatternService = new PatternDefinition(part);
        }

        public SelectFeatureList FeatureList { get; } = new SelectFeatureList();

        public PatternDefinition PatternService { get; }

        internal override NXObject Build()
        {
            var places = new List<(Func<Point3d, Point3d> Place, Func<Point3d, Point3d> Turn)>();
            // Every pattern type but Linear is built as circular here; NX's other layouts, such as
            // polygon or spiral, place their instances differently.
            if (PatternService.PatternType == PatternDefinition.PatternEnum.Linear)
            {
                RectangularPattern r = PatternService.RectangularDefinition;
                Point3d x = Step(r.XDirection, r.XSpacing), y = r.UseYDirectionToggle ? Step(r.YDirection, r.YSpacing) : new Point3d();
                // The count is taken as copies and the pitch as the step, whatever spacing type is
                // set; NX can also derive one from a span.
                int columns = (int)r.XSpacing.NCopies.Value, rows = r.UseYDirectionToggle ? (int)r.YSpacing.NCopies.Value : 1;
                for (int i = 0; i < columns * rows; i++)
                {
                    Point3d offset = Solid.Plus(Solid.Times(x, i % columns), Solid.Times(y, i / columns));
                    places.Add((p => Solid.Plus(p, offset), v => v));
                }
            }
            else
            {
                CircularPattern c = PatternService.CircularDefinition;
                Point3d axis = Solid.Unit(Solid.Of(c.RotationAxis.Direction)), origin = c.RotationAxis.Origin;
                for (int k = 0; k < (int)c.AngularSpacing.NCopies.Value; k++)
                {
                    double angle = k * c.AngularSpacing.PitchAngle.Value * Math.PI / 180;
                    places.Add((p => Solid.Plus(origin, Solid.Turn(Solid.Minus(p, origin), axis, angle)), v => Solid.Turn(v, axis, angle)));
                }
            }
            Feature[] seeds = FeatureList.GetArray();
            if (seeds.Length == 0 || places.Count < 2)
            {
                throw new InvalidOperationException("NX needs features and at least two instances to pattern.");
            }
            var feature = Part.Features.Add(new PatternFeature(Part, Part.Features.NextName("Pattern Feature")), seeds);
            Copy(seeds, places.Skip(1), feature.GetFeatureName(), false);
            return feature;
        }

        /// <summary>Adds copies of the features' faces, placed each way, to the bodies those faces are in.</summary>
        internal static void Copy(IEnumerable<Feature> features, IEnumerable<(Func<Point3d, Point3d> Place, Func<Point3d, Point3d> Turn)> places,
            string featureName, bool reverse)
        {
            foreach (Face face in features.SelectMany(f => f.GetFaces()).ToList())
            {
                // The copied faces are only added to the seed's body, with no boolean or volume
                // change, whereas NX unites or cuts each instance as its seed does.
                face.Body.Add(places.Select(p => face.Copy(p.Place, p.Turn, featureName, reverse)).ToList());
            }
        }

        private static Point3d Step(Direction direction, DistancePatternSpacing spacing)
        {
            return Solid.Times(Solid.Unit(Solid.Of(direction.Vector)), spacing.PitchDistance.Value);
        }
    }
}

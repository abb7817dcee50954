// Stand-in for Siemens NX's NXOpen.Features.MirrorBodyBuilder: a new body for each body, its mirror image in a
// datum plane.
using System;
using System.Linq;

namespace NXOpen.Features
{
    public class MirrorBodyBuilder : FeatureBuilder
    {
        internal MirrorBodyBuilder(Part part)
            : base(part)
        {
        }

        /// <summary>
        /// Associative is never read in this stub, so every image is made the same way; in NX it
        /// decides whether the mirrored body stays linked to its source.
        /// </summary>
        public bool Associative { get; set; }

        public ScCollector MirrorBodyCollector { get; } = new ScCollector();

        public SelectDatumPlane Plane { get; } = new SelectDatumPlane();

        internal override NXObject Build()
        {
            Body[] bodies = MirrorBodyCollector.Objects.OfType<Body>().ToArray();
            if (bodies.Length == 0 || Plane.Value == null)
            {
                throw new InvalidOperationException("NX needs bodies and a datum plane to mirror them in.");
            }
            var mirror = MirrorFeatureBuilder.Mirror(Plane.Value.Origin, Plane.Value.Normal);
            Feature feature = Part.Features.Add("Mirror Body", Part.Features.Of(bodies.SelectMany(b => b.Faces)));
            foreach (Body body in bodies)
            {
                var image = new Body(BasePart.FirstFree("Body({0})", Part.Bodies.Bodies.Select(b => b.Name), 1))
                {
                    IsSheet = body.IsSheet,
                    Volume = body.Volume,
                    Area = body.Area
                };
                image.Add(body.Faces.Select(f => f.Copy(mirror.Place, mirror.Turn, feature.GetFeatureName(), true)).ToList());
                Part.Bodies.Bodies.Add(image);
            }
            return feature;
        }
    }
}

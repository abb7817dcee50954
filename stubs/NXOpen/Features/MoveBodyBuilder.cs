// Stand-in for Siemens NX's NXOpen.Features.MoveBodyBuilder: turns bodies by an angle (degrees) about an axis.
using System;
using System.Collections.Generic;
using System.Linq;
using NXOpen.GeometricUtilities;

namespace NXOpen.Features
{
    public class MoveBodyBuilder : FeatureBuilder
    {
        internal MoveBodyBuilder(Part part)
            : base(part)
        {
            Motion = new ModlMotion(part);
        }

        public ScCollector BodyToMove { get; } = new ScCollector();

        public ModlMotion Motion { get; }

        internal override NXObject Build()
        {
            // Only a turn by Motion.Angle about Motion.AngularAxis is applied here, whatever kind
            // of motion is set; NX's motion also offers others, such as a distance along a vector.
            List<Body> bodies = BodyToMove.Objects.OfType<Body>().ToList();
            Axis axis = Motion.AngularAxis;
            if (bodies.Count == 0 || axis == null || Solid.Length(Solid.Of(axis.Direction)) == 0)
            {
                throw new InvalidOperationException("NX needs a body and an axis to move it about.");
            }
            Point3d along = Solid.Unit(Solid.Of(axis.Direction));
            double angle = Motion.Angle.Value * Math.PI / 180;
            Feature feature = Part.Features.Add("Move Body", Part.Features.Of(bodies.SelectMany(b => b.Faces)));
            bodies.ForEach(b => b.Replace(f => f.Copy(p => Solid.Plus(axis.Origin, Solid.Turn(Solid.Minus(p, axis.Origin), along, angle)),
                v => Solid.Turn(v, along, angle), f.FeatureName)));
            return feature;
        }
    }
}

// Stand-in for Siemens NX's NXOpen.Features.ThreadBuilder: a symbolic thread on a cylindrical face, along all of it
// or a length (part units) from its lower end: a cylindrical face over the threaded part, added to the face's body.
using System;
using System.Linq;

namespace NXOpen.Features
{
    public class ThreadBuilder : FeatureBuilder
    {
        internal ThreadBuilder(Part part)
            : base(part)
        {
            ThreadLength = part.Expressions.Loose();
        }

        public enum Type
        {
            Symbolic
        }

        public enum LimitOption
        {
            Full,
            Length
        }

        public Type ThreadType { get; set; }

        public string ThreadSize { get; set; }

        public LimitOption ThreadLimit { get; set; }

        public Expression ThreadLength { get; }

        public SelectFace CylindricalFace { get; } = new SelectFace();

        /// <summary>True when the face is the inside of a hole.</summary>
        public bool IsInternalThread => CylindricalFace.Value?.Inner ?? false;

        internal override NXObject Build()
        {
            Face face = CylindricalFace.Value;
            if (face?.SolidFaceType != Face.FaceType.Cylindrical || (ThreadLimit == LimitOption.Length && ThreadLength.Value <= 0))
            {
                throw new InvalidOperationException("NX needs a cylindrical face, and a positive length unless the thread is full, to thread.");
            }
            Func<Point3d, double> height = p => Solid.Dot(Solid.Minus(p, face.AxisOrigin), face.AxisDirection);
            double low = face.Points.Min(height), high = ThreadLimit == LimitOption.Full ? double.MaxValue : low + ThreadLength.Value;
            Feature feature = Part.Features.Add("Thread", Part.Features.Of(new[] { face }));
            face.Body.Add(new[] { face.Copy(p => Solid.Plus(p, Solid.Times(face.AxisDirection, Math.Min(0, high - height(p)))), v => v, feature.GetFeatureName()) });
            return feature;
        }
    }
}

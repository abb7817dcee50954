// Stand-in for Siemens NX's NXOpen.Features.ChamferBuilder: bevels edges by offsets (part units) into the faces on
// either side, equal, two, or one and an angle (degrees): a planar face along each edge, added to the edge's body.
using System;
using System.Globalization;
using System.Linq;

namespace NXOpen.Features
{
    public class ChamferBuilder : FeatureBuilder
    {
        internal ChamferBuilder(Part part)
            : base(part)
        {
        }

        public enum ChamferOption
        {
            SymmetricOffsets,
            TwoOffsets,
            OffsetAndAngle
        }

        public ChamferOption Option { get; set; }

        public double Tolerance { get; set; }

        public ScCollector SmartCollector { get; set; }

        public string FirstOffset { get; set; }

        public string SecondOffset { get; set; }

        public string Angle { get; set; }

        internal override NXObject Build()
        {
            double first = Number(FirstOffset);
            double second = Option == ChamferOption.TwoOffsets ? Number(SecondOffset)
                : Option == ChamferOption.OffsetAndAngle ? first * Math.Tan(Number(Angle) * Math.PI / 180) : first;
            Edge[] edges = SmartCollector?.Objects.OfType<Edge>().ToArray() ?? new Edge[0];
            if (edges.Length == 0 || first <= 0 || second <= 0)
            {
                throw new InvalidOperationException("NX needs edges and positive offsets to chamfer.");
            }
            return EdgeBlendBuilder.EdgeFaces(Part, "Chamfer", edges.Select(e => (e, e.Across(first, second, Face.FaceType.Planar))));
        }

        private static double Number(string text)
        {
            return double.Parse(text ?? "0", CultureInfo.InvariantCulture);
        }
    }
}

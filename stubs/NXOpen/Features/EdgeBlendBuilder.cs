// Stand-in for Siemens NX's NXOpen.Features.EdgeBlendBuilder: blends edges at a radius (part units): a blending face
// along each edge, the radius into either face, added to the edge's body.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace NXOpen.Features
{
    public class EdgeBlendBuilder : FeatureBuilder
    {
        private readonly List<(ScCollector Edges, string Radius)> _chainsets = new List<(ScCollector, string)>();

        internal EdgeBlendBuilder(Part part)
            : base(part)
        {
        }

        public double Tolerance { get; set; }

        public int AddChainset(ScCollector collector, string radius)
        {
            _chainsets.Add((collector, radius));
            return _chainsets.Count - 1;
        }

        internal override NXObject Build()
        {
            var faces = _chainsets.SelectMany(c => c.Edges.Objects.OfType<Edge>().Select(e => (Edge: e, Radius: double.Parse(c.Radius, CultureInfo.InvariantCulture)))).ToList();
            if (faces.Count == 0 || faces.Any(f => f.Radius <= 0))
            {
                throw new InvalidOperationException("NX needs edges and a positive radius to blend.");
            }
            return EdgeFaces(Part, "Edge Blend", faces.Select(f => (f.Edge, f.Edge.Across(f.Radius, f.Radius, Face.FaceType.Blending))));
        }

        /// <summary>A feature of the kind whose faces, each across its edge, go to the edges' bodies.</summary>
        internal static Feature EdgeFaces(Part part, string kind, IEnumerable<(Edge Edge, Face Face)> faces)
        {
            var made = faces.ToList();
            Feature feature = part.Features.Add(kind, part.Features.Of(made.SelectMany(m => m.Edge.Faces)));
            foreach (var group in made.GroupBy(m => m.Edge.Faces[0].Body))
            {
                group.Key.Add(group.Select(m => m.Face).Select(f => { f.FeatureName = feature.GetFeatureName(); return f; }).ToList());
            }
            return feature;
        }
    }
}

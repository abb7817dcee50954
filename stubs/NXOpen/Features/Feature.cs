// Stand-in for Siemens NX's NXOpen.Features.Feature: the base of every modelling feature. A feature knows the
// features it was made from (its parents); its children are the part's features made from it. Its faces are the
// faces of the part's bodies that it made; its type is its kind in NX's feature name, e.g. "EXTRUDE" for "Extrude(1)".
using System.Collections.Generic;
using System.Linq;

namespace NXOpen.Features
{
    public class Feature : NXObject
    {
        private readonly Part _part;
        private readonly string _featureName;

        internal Feature(Part part, string featureName)
        {
            _part = part;
            _featureName = featureName;
        }

        internal List<Feature> Parents { get; } = new List<Feature>();

        public bool Suppressed { get; internal set; }

        public string FeatureType => _featureName.Split('(')[0].Trim().ToUpperInvariant().Replace(' ', '_');

        /// <summary>What the model text holds of the feature beside its names, state and parents.</summary>
        internal virtual string Data => string.Empty;

        /// <summary>NX's name of the feature, its type and number, e.g. "Text(1)".</summary>
        public string GetFeatureName()
        {
            return _featureName;
        }

        public Feature[] GetChildren()
        {
            return _part.Features.Features.Where(f => f.Parents.Contains(this)).ToArray();
        }

        public Face[] GetFaces()
        {
            return _part.Bodies.Bodies.SelectMany(b => b.Faces).Where(f => f.FeatureName == _featureName).ToArray();
        }

        public Body[] GetBodies()
        {
            return _part.Bodies.Bodies.Where(b => b.Faces.Any(f => f.FeatureName == _featureName)).ToArray();
        }

        /// <summary>Adds the feature's line to the part's model text: its names, state, data and parents (a sketch's as "sketch:name").</summary>
        internal virtual void WriteModel(List<string> lines)
        {
            lines.Add(BasePart.Line(new[] { "feature", _featureName, Name, Suppressed.ToString(), Data }
                .Concat(Parents.Select(p => p is SketchFeature s ? "sketch:" + s.Sketch.Name : p.GetFeatureName())).ToArray()));
        }
    }
}

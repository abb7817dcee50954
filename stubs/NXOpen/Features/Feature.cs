// Stand-in for Siemens NX's NXOpen.Features.Feature: the base of every modelling feature. A feature knows the
// features it was made from (its parents); its children are the part's features made from it.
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

        /// <summary>NX's name of the feature, its type and number, e.g. "Text(1)".</summary>
        public string GetFeatureName()
        {
            return _featureName;
        }

        public Feature[] GetChildren()
        {
            return _part.Features.Features.Where(f => f.Parents.Contains(this)).ToArray();
        }

        /// <summary>Adds the feature's lines to the part's model text.</summary>
        internal virtual void WriteModel(List<string> lines)
        {
        }
    }
}

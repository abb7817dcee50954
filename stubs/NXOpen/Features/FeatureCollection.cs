// Stand-in for Siemens NX's NXOpen.Features.FeatureCollection: a part's features, and the builders that make them.
using System.Collections.Generic;
using System.Linq;

namespace NXOpen.Features
{
    public class FeatureCollection
    {
        internal readonly List<Feature> Features = new List<Feature>();
        private readonly Part _part;

        internal FeatureCollection(Part part)
        {
            _part = part;
        }

        public Feature[] ToArray()
        {
            return Features.ToArray();
        }

        /// <summary>A builder of a new text feature (<paramref name="text"/> is null).</summary>
        public TextBuilder CreateTextBuilder(Text text)
        {
            return new TextBuilder(_part);
        }

        /// <summary>The feature name the next feature of the type gets, e.g. "Text(2)".</summary>
        internal string NextName(string type)
        {
            return BasePart.FirstFree(type + "({0})", Features.Select(f => f.GetFeatureName()), 1);
        }
    }
}

// Stand-in for Siemens NX's NXOpen.SelectFeatureList: a builder's selected features.
using System.Collections.Generic;
using NXOpen.Features;

namespace NXOpen
{
    public class SelectFeatureList
    {
        private readonly List<Feature> _features = new List<Feature>();

        public bool Add(Feature[] features)
        {
            _features.AddRange(features);
            return true;
        }

        public Feature[] GetArray()
        {
            return _features.ToArray();
        }
    }
}

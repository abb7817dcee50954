// Stand-in for Siemens NX's NXOpen.Features.RuledBuilder: a new body ruled straight between two sections.
using NXOpen.GeometricUtilities;

namespace NXOpen.Features
{
    public class RuledBuilder : FeatureBuilder
    {
        internal RuledBuilder(Part part)
            : base(part)
        {
        }

        public Section FirstSection { get; set; }

        public Section SecondSection { get; set; }

        public FeatureOptions BodyPreference { get; } = new FeatureOptions();

        internal override NXObject Build()
        {
            return ThroughCurvesBuilder.Loft(Part, "Ruled", new[] { FirstSection, SecondSection });
        }
    }
}

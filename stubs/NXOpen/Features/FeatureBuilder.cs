// Stand-in for Siemens NX's NXOpen.Features.FeatureBuilder: a builder whose commit makes a feature of the part.
namespace NXOpen.Features
{
    public abstract class FeatureBuilder : Builder
    {
        internal FeatureBuilder(Part part)
        {
            Part = part;
        }

        internal Part Part { get; }

        public Feature CommitFeature()
        {
            return (Feature)Commit();
        }
    }
}

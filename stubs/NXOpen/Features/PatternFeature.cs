// Stand-in for Siemens NX's NXOpen.Features.PatternFeature: a pattern of features, its instances' faces added to
// the bodies of the features patterned.
namespace NXOpen.Features
{
    public class PatternFeature : Feature
    {
        internal PatternFeature(Part part, string featureName)
            : base(part, featureName)
        {
        }

        public Body[] GetAssociatedBodies()
        {
            return GetBodies();
        }
    }
}

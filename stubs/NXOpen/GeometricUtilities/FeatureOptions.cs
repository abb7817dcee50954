// Stand-in for Siemens NX's NXOpen.GeometricUtilities.FeatureOptions: the kind of body a feature makes.
namespace NXOpen.GeometricUtilities
{
    public class FeatureOptions
    {
        public enum BodyStyle
        {
            Solid
        }

        public BodyStyle BodyType { get; set; }
    }
}

// Stand-in for Siemens NX's NXOpen.GeometricUtilities.PatternSpacing: how many instances a pattern direction has
// (the first one included).
namespace NXOpen.GeometricUtilities
{
    public abstract class PatternSpacing
    {
        internal PatternSpacing(Part part)
        {
            NCopies = part.Expressions.Loose("1");
        }

        public enum SpacingType
        {
            Offset
        }

        public SpacingType SpaceType { get; set; }

        public Expression NCopies { get; }
    }
}

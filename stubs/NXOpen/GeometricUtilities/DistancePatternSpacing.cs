// Stand-in for Siemens NX's NXOpen.GeometricUtilities.DistancePatternSpacing: instances a pitch (part units) apart.
namespace NXOpen.GeometricUtilities
{
    public class DistancePatternSpacing : PatternSpacing
    {
        internal DistancePatternSpacing(Part part)
            : base(part)
        {
            PitchDistance = part.Expressions.Loose();
        }

        public Expression PitchDistance { get; }
    }
}

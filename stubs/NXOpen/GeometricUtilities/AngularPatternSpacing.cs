// Stand-in for Siemens NX's NXOpen.GeometricUtilities.AngularPatternSpacing: instances a pitch angle (degrees) apart.
namespace NXOpen.GeometricUtilities
{
    public class AngularPatternSpacing : PatternSpacing
    {
        internal AngularPatternSpacing(Part part)
            : base(part)
        {
            PitchAngle = part.Expressions.Loose();
        }

        public enum UsePitchOptions
        {
            Angle
        }

        public UsePitchOptions UsePitchOption { get; set; }

        public Expression PitchAngle { get; }
    }
}

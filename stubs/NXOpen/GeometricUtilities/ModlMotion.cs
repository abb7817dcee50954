// Stand-in for Siemens NX's NXOpen.GeometricUtilities.ModlMotion: how a body is moved, here by an angle (degrees)
// about an axis.
namespace NXOpen.GeometricUtilities
{
    public class ModlMotion
    {
        internal ModlMotion(Part part)
        {
            Angle = part.Expressions.Loose();
        }

        public enum Options
        {
            Angle
        }

        public Options Option { get; set; }

        public Axis AngularAxis { get; set; }

        public Expression Angle { get; }
    }
}

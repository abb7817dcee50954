// Stand-in for Siemens NX's NXOpen.GeometricUtilities.CircularPattern: instances turned about an axis.
namespace NXOpen.GeometricUtilities
{
    public class CircularPattern
    {
        internal CircularPattern(Part part)
        {
            AngularSpacing = new AngularPatternSpacing(part);
        }

        public Axis RotationAxis { get; set; }

        public AngularPatternSpacing AngularSpacing { get; }
    }
}

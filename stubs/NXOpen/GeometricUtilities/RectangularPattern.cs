// Stand-in for Siemens NX's NXOpen.GeometricUtilities.RectangularPattern: instances along an X direction and, when
// asked, a Y direction.
namespace NXOpen.GeometricUtilities
{
    public class RectangularPattern
    {
        internal RectangularPattern(Part part)
        {
            XSpacing = new DistancePatternSpacing(part);
            YSpacing = new DistancePatternSpacing(part);
        }

        public Direction XDirection { get; set; }

        public Direction YDirection { get; set; }

        public DistancePatternSpacing XSpacing { get; }

        public DistancePatternSpacing YSpacing { get; }

        public bool UseYDirectionToggle { get; set; }
    }
}

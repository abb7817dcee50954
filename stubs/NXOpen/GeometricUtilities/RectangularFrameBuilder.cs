// Stand-in for Siemens NX's NXOpen.GeometricUtilities.RectangularFrameBuilder: the frame planar text is laid in:
// a coordinate system, the text's height, and which point of the text sits at the coordinate system's origin.
namespace NXOpen.GeometricUtilities
{
    public class RectangularFrameBuilder : TaggedObject
    {
        internal RectangularFrameBuilder(Part part)
        {
            Height = new Expression(part.Expressions, "Height", "0");
        }

        public enum AnchorLocationType
        {
            TopLeft,
            TopCenter,
            TopRight,
            MiddleLeft,
            MiddleCenter,
            MiddleRight,
            BottomLeft,
            BottomCenter,
            BottomRight
        }

        public AnchorLocationType AnchorLocation { get; set; } = AnchorLocationType.BottomLeft;

        public CoordinateSystem CoordinateSystem { get; set; }

        public Expression Height { get; }
    }
}

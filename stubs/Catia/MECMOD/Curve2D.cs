// Stand-in for CATIA V5's MECMOD.Curve2D automation interface: only the members CallaZo calls.
namespace MECMOD
{
    public interface Curve2D : Geometry2D
    {
        Point2D StartPoint { get; set; }
        Point2D EndPoint { get; set; }
    }
}

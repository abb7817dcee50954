// Stand-in for CATIA V5's MECMOD.Point2D automation interface: only the members CallaZo calls.
namespace MECMOD
{
    public interface Point2D : Geometry2D
    {
    }
}

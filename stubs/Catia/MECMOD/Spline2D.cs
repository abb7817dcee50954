// Stand-in for CATIA V5's MECMOD.Spline2D automation interface: only the members CallaZo calls.
namespace MECMOD
{
    public interface Spline2D : Curve2D
    {
    }
}

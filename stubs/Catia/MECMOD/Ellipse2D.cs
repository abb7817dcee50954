// Stand-in for CATIA V5's MECMOD.Ellipse2D automation interface: only the members CallaZo calls.
namespace MECMOD
{
    public interface Ellipse2D : Curve2D
    {
    }
}

// Stand-in for CATIA V5's MECMOD.Line2D automation interface: only the members CallaZo calls.
namespace MECMOD
{
    public interface Line2D : Curve2D
    {
    }
}

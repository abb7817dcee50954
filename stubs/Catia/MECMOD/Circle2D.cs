// Stand-in for CATIA V5's MECMOD.Circle2D automation interface: only the members CallaZo calls.
namespace MECMOD
{
    public interface Circle2D : Curve2D
    {
    }
}

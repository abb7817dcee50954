// Stand-in for CATIA V5's MECMOD.Geometry2D automation interface: only the members CallaZo calls.
namespace MECMOD
{
    public interface Geometry2D : GeometricElement
    {
        bool Construction { get; set; }
    }
}

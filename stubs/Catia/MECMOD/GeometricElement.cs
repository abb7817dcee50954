// Stand-in for CATIA V5's MECMOD.GeometricElement automation interface: only the members CallaZo calls.
namespace MECMOD
{
    public interface GeometricElement : INFITF.AnyObject
    {
        CatGeometricType GeometricType { get; }
    }
}

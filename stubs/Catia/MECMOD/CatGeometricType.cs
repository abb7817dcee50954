// Stand-in for CATIA V5's MECMOD.CatGeometricType enumeration: only the members CallaZo calls.
namespace MECMOD
{
    public enum CatGeometricType
    {
        catGeoTypePoint2D
    }
}

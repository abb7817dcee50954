// Stand-in for CATIA V5's MECMOD.CatGeometricType enumeration: only the members CallaZo calls.
namespace MECMOD
{
    public enum CatGeometricType
    {
        catGeoTypePoint2D,
        catGeoTypeControlPoint2D,
        catGeoTypeLine2D,
        catGeoTypeCircle2D,
        catGeoTypeEllipse2D,
        catGeoTypeSpline2D,
        catGeoTypeAxis2D
    }
}

// Stand-in for CATIA V5's Ellipse2D (MECMOD.Ellipse2D): an ellipse or elliptical arc of a sketch.
namespace Catia
{
    /// <summary>
    /// An ellipse or elliptical arc; a parameter t gives the point centre + major radius cos t along the major
    /// direction + minor radius sin t across it. Data: <c>centre x, centre y, major direction x, y, major radius,
    /// minor radius, start parameter, end parameter</c>.
    /// </summary>
    public class CatiaEllipse2D : CatiaCurve2D, MECMOD.Ellipse2D
    {
        public CatiaEllipse2D(double[] data) : base(data)
        {
        }

        public override MECMOD.CatGeometricType GeometricType => MECMOD.CatGeometricType.catGeoTypeEllipse2D;
    }
}

// Stand-in for CATIA V5's Point2D (MECMOD.Point2D): a point of a sketch, or a control point of a spline.
namespace Catia
{
    /// <summary>
    /// A point of a sketch. Data: <c>x, y</c>.
    /// </summary>
    public class CatiaPoint2D : CatiaGeometry2D, MECMOD.Point2D
    {
        public CatiaPoint2D(double[] data, bool controlPoint = false) : base(data)
        {
            ControlPoint = controlPoint;
        }

        /// <summary>True for a control point of a spline.</summary>
        internal bool ControlPoint { get; }

        public override MECMOD.CatGeometricType GeometricType =>
            ControlPoint ? MECMOD.CatGeometricType.catGeoTypeControlPoint2D : MECMOD.CatGeometricType.catGeoTypePoint2D;

        public override string TypeName => ControlPoint ? "ControlPoint2D" : "Point2D";
    }
}

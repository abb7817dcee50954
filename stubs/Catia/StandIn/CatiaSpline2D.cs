// Stand-in for CATIA V5's Spline2D (MECMOD.Spline2D): a spline of a sketch through its control points.
using System.Collections.Generic;
using System.Linq;

namespace Catia
{
    /// <summary>
    /// A spline through its control points, in order; it has no numbers of its own.
    /// </summary>
    public class CatiaSpline2D : CatiaCurve2D, MECMOD.Spline2D
    {
        public CatiaSpline2D() : base(new double[0])
        {
        }

        internal List<CatiaPoint2D> ControlPoints { get; } = new List<CatiaPoint2D>();

        public override MECMOD.CatGeometricType GeometricType => MECMOD.CatGeometricType.catGeoTypeSpline2D;

        internal override IEnumerable<CatiaPoint2D> Points => base.Points.Concat(ControlPoints);

        internal override void Link(IList<CatiaPoint2D> points)
        {
            base.Link(points);
            ControlPoints.AddRange(points.Skip(2));
        }
    }
}

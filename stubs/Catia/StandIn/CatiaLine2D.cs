// Stand-in for CATIA V5's Line2D (MECMOD.Line2D): a line segment of a sketch.
namespace Catia
{
    /// <summary>
    /// A line segment. Data: <c>start x, start y, end x, end y</c>.
    /// </summary>
    public class CatiaLine2D : CatiaCurve2D, MECMOD.Line2D
    {
        public CatiaLine2D(double[] data) : base(data)
        {
        }

        public override MECMOD.CatGeometricType GeometricType => MECMOD.CatGeometricType.catGeoTypeLine2D;
    }
}
